/*
 * The settings job: DriverSettings saved to the Profile stand-in and loaded back, Load's one-time
 * upgrade of the serial timeouts, and the settings dialog that edits them (needs a display).
 */
using System;
using System.Threading;
using ASCOM.Utilities;
using BELLELIX.Ascom.Telescope;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BELLELIX.Tests
{
    /// <summary>
    /// Checks that DriverSettings values survive a Save and Load through the ASCOM Profile, that
    /// Load raises a stored ReadTimeoutMs of 2000 to 4000 only the first time, and that the setup
    /// dialog stores its fields on OK but not on Cancel. DriverSettings is static and every test
    /// writes the same driver profile. So each test loads first, remembers ComPort, and saves
    /// restored values in finally. Test parallelization is disabled for the assembly so that no two
    /// tests write the profile at once.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Mono's registry writes each changed key to disk on a timer three seconds after the
        /// change. Waiting that long when the test domain unloads lets those timers run first, so
        /// the unload does not abort the timer thread while it sorts them, which can hang the run.
        /// </summary>
        static SettingsTests()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Thread.Sleep(3500);
        }

        [Fact]
        public void SavedValuesAreWhatTheNextLoadGives()
        {
            DriverSettings.Load();
            string port = DriverSettings.ComPort;
            try
            {
                DriverSettings.ComPort = "/dev/ttyUSB7";
                DriverSettings.SiteLongitude = -75.123456789;
                DriverSettings.Save();
                // The in-memory values are overwritten before loading, so the assertions can pass
                // only if Load read the saved values back from the profile.
                DriverSettings.ComPort = "COM9";
                DriverSettings.SiteLongitude = 0;

                DriverSettings.Load();

                Assert.Equal("/dev/ttyUSB7", DriverSettings.ComPort);
                // Exact double equality: all nine decimals of the longitude must come back
                // unchanged.
                Assert.Equal(-75.123456789, DriverSettings.SiteLongitude);
            }
            finally
            {
                DriverSettings.ComPort = port;
                DriverSettings.SiteLongitude = 0;
                DriverSettings.Save();
            }
        }

        [Fact]
        public void TimeoutUpgradeRunsOnce()
        {
            DriverSettings.Load();
            string port = DriverSettings.ComPort;
            try
            {
                using (var p = new Profile { DeviceType = "Telescope" })
                {
                    // Unregistering clears the driver's stored values, leaving a profile that
                    // holds only ReadTimeoutMs = 2000 for Load to upgrade.
                    p.Unregister(DriverSettings.DriverId);
                    p.WriteValue(DriverSettings.DriverId, "ReadTimeoutMs", "2000");
                }

                DriverSettings.Load();
                // Load turned the stored 2000 into 4000.
                Assert.Equal(4000, DriverSettings.ReadTimeoutMs);

                DriverSettings.ReadTimeoutMs = 2000;
                // 2000 is saved again after the upgrade, so the next Load must keep 2000 and not
                // raise it a second time.
                DriverSettings.Save();
                DriverSettings.Load();
                Assert.Equal(2000, DriverSettings.ReadTimeoutMs);
            }
            finally
            {
                // 4000 is saved so later tests start from the upgraded timeout.
                DriverSettings.ReadTimeoutMs = 4000;
                DriverSettings.ComPort = port;
                DriverSettings.Save();
            }
        }

        [Fact]
        public void SetupDialogOkStoresWhatWasTypedAndCancelStoresNothing()
        {
            DriverSettings.Load();
            string port = DriverSettings.ComPort;
            try
            {
                DriverSettings.ComPort = "/dev/ttyS0";
                DriverSettings.LaunchControlPanelOnConnect = false;
                DriverSettings.Save();

                using (var form = new SetupDialogForm())
                {
                    form.Show();
                    // Show fills the fields from the current DriverSettings.
                    Assert.Equal("/dev/ttyS0", form._comPort.Text);
                    form._comPort.Text = "/tmp/mount";
                    form._launchControlPanelOnConnect.Checked = true;
                    form._ok.PerformClick();
                }
                // ComPort is set to something else in memory, so the next assertion can pass only
                // if OK saved the typed path to the profile.
                DriverSettings.ComPort = "COM9";
                DriverSettings.Load();
                Assert.Equal("/tmp/mount", DriverSettings.ComPort);
                Assert.True(DriverSettings.LaunchControlPanelOnConnect);

                using (var form = new SetupDialogForm())
                {
                    form.Show();
                    form._comPort.Text = "/dev/other";
                    form._launchControlPanelOnConnect.Checked = false;
                    form._cancel.PerformClick();
                }
                // The profile must still hold the values from OK, since Cancel stores nothing.
                DriverSettings.Load();
                Assert.Equal("/tmp/mount", DriverSettings.ComPort);
                Assert.True(DriverSettings.LaunchControlPanelOnConnect);
            }
            finally
            {
                DriverSettings.ComPort = port;
                DriverSettings.LaunchControlPanelOnConnect = false;
                DriverSettings.Save();
            }
        }
    }
}

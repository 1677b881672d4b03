/*
 * The in-process driver Telescope, in the parts that run without COM: its settings and trace at
 * creation, its identity, and the gate that refuses calls while no server telescope is reached.
 */
using System;
using System.IO;
using System.Linq;
using ASCOM;
using BELLELIX.Ascom.Telescope;
using Xunit;

namespace BELLELIX.Tests
{
    public class TelescopeShimTests
    {
        [Fact]
        public void ShimTracesWhenEnabledAndRefusesCallsBeforeConnecting()
        {
            DriverSettings.Load();
            DriverSettings.TraceEnabled = true;
            DriverSettings.Save();
            string traceDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELLELIX", "ASCOMTrace", DateTime.Now.ToString("yyyy-MM-dd"));
            try
            {
                DriverSettings.TraceEnabled = false;
                using (var t = new Telescope())
                {
                    Assert.True(DriverSettings.TraceEnabled);
                    Assert.Equal("2.0.11", t.DriverVersion);
                    Assert.Contains("ShowControlPanel", t.SupportedActions.Cast<string>());
                    Assert.False(t.Connected);
                    Assert.Throws<NotConnectedException>(() => t.RightAscension);
                    Assert.Throws<NotConnectedException>(() => t.Park());
                }

                Assert.Contains(Directory.GetFiles(traceDir, "ASCOM.BELLELIX.TelescopeShim.*"), f => File.ReadAllText(f).Contains("Starting (shim)"));
            }
            finally
            {
                DriverSettings.TraceEnabled = false;
                DriverSettings.Save();
            }
        }
    }
}

/*
 * The driver's jobs through the code as the local server joins it: ServerActivator hands out a
 * TelescopeServer, which drives SharedHardware, TelescopeHardware and its SerialPort on a
 * pseudo-terminal whose other end the mount stand-in (stubs/MountSim) serves. The fixture starts
 * the stand-in, with shortened motion times, and points the settings' ComPort at it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using ASCOM;
using ASCOM.BELLELIX.Def;
using ASCOM.DeviceInterface;
using BELLELIX.Ascom.Telescope;
using Xunit;

namespace BELLELIX.Tests
{
    public sealed class MountFixture : IDisposable
    {
        private readonly Process _mount;

        public MountFixture()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MountSim.exe");
            _mount = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --slew-ms 3000 --park-ms 1500 --home-ms 1500 --exit-on-eof") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            DriverSettings.Load();
            DriverSettings.ComPort = _mount.StandardOutput.ReadLine();
            // Saved so the port persists for the driver code that loads the settings later.
            DriverSettings.Save();
        }

        public void Dispose()
        {
            try { _mount.Kill(); } catch { }
            _mount.Dispose();
        }
    }

    public class MountTests : IClassFixture<MountFixture>
    {
        /// <summary>
        /// Both constants are 1/3600: a second of RA in hours and an arcsecond in degrees, used as
        /// tolerance bands.
        /// </summary>
        private const double OneSecondOfRa = 1.0 / 3600.0;
        private const double OneArcSecond = 1.0 / 3600.0;

        private static ITelescopeV3 NewTelescope()
        {
            // Each call makes a separate client; clients share one hardware connection counted in
            // SharedHardware.ConnectionRefCount.
            return (ITelescopeV3)new ServerActivator().CreateTelescopeServer();
        }

        /// <summary>
        /// Runs the body with a connected telescope, then disconnects it.
        /// </summary>
        private static void WithConnected(Action<ITelescopeV3> body)
        {
            ITelescopeV3 t = NewTelescope();
            // The finally disposes the client even when the body's asserts throw, so its
            // connection never leaks into the next test.
            try
            {
                t.Connected = true;
                // A mount left parked would make the body's motions throw ParkedException, so it
                // is unparked first.
                if (t.AtPark)
                {
                    t.Unpark();
                }
                body(t);
            }
            finally
            {
                ((IDisposable)t).Dispose();
            }
        }

        private static void WaitUntil(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            // The condition is checked before each 100 ms sleep, so one already true returns at
            // once; past timeoutMs the assert fails with "timed out".
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The stand-in's own position, read with the raw get commands.
        /// </summary>
        private static (double ra, double dec) MountPosition(ITelescopeV3 t)
        {
            // The RA reply is "HH:MM:SS"; "12:30:30" gives 12 + 30/60 + 30/3600 = 12.508333 hours.
            double[] ra = t.CommandString(":GR#", false).Split(':').Select(double.Parse).ToArray();
            string decText = t.CommandString(":GD#", false);
            // The first character is the sign, so Substring(1) drops it and the rest splits on '*'
            // and ':'; "-33*30:00" gives 33, 30, 0.
            double[] dec = decText.Substring(1).Split('*', ':').Select(double.Parse).ToArray();
            // The sign multiplies the whole sum, so "-00*30:00" still yields -0.5 even though "00"
            // parses to zero and carries no sign.
            return (ra[0] + ra[1] / 60 + ra[2] / 3600, (decText[0] == '-' ? -1 : 1) * (dec[0] + dec[1] / 60 + dec[2] / 3600));
        }

        [Fact]
        public void ClientsShareOnePortAndTheLastDisconnectClosesIt()
        {
            // Client b connects twice but counts once, so the count is 2, not 3.
            ITelescopeV3 a = NewTelescope();
            ITelescopeV3 b = NewTelescope();
            a.Connected = true;
            b.Connected = true;
            b.Connected = true;
            Assert.Equal(2, SharedHardware.ConnectionRefCount);
            Assert.Equal("2", a.Action("GetConnectedClientCount", ""));
            Assert.True(LocalServerState.HadAnyConnections);

            a.Connected = false;
            Assert.Equal(1, SharedHardware.ConnectionRefCount);
            Assert.InRange(b.RightAscension, 0, 24);
            // Once a disconnects it throws NotConnectedException even though the port stays open
            // for b.
            Assert.Throws<NotConnectedException>(() => a.RightAscension);

            b.Connected = false;
            Assert.Equal(0, SharedHardware.ConnectionRefCount);
            // Only the last disconnect, taking the count to 0, closes the port.
            Assert.False(SharedHardware.Hardware.IsConnected);
        }

        [Fact]
        public void LeaseOfAClientWhoseProcessDiedIsReaped()
        {
            int deadPid;
            // The process "true" exits at once, so its recorded pid names a process that has
            // ended.
            using (Process p = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
            {
                p.WaitForExit();
                deadPid = p.Id;
            }
            ITelescopeV3 live = NewTelescope();
            ITelescopeV3 dead = NewTelescope();
            // RegisterClient takes "pid,name"; the pid is what ReapDeadClients checks.
            live.Action("RegisterClient", Process.GetCurrentProcess().Id + ",live");
            dead.Action("RegisterClient", deadPid + ",dead");
            live.Connected = true;
            dead.Connected = true;
            Assert.Equal(2, SharedHardware.ConnectionRefCount);

            // Reaping drops only the dead client's lease: the count goes from 2 to 1 and the port
            // stays open for the live one.
            SharedHardware.ReapDeadClients();
            Assert.Equal(1, SharedHardware.ConnectionRefCount);
            Assert.True(SharedHardware.Hardware.IsConnected);

            live.Connected = false;
            Assert.False(SharedHardware.Hardware.IsConnected);
        }

        [Fact]
        public void ConnectFailsCleanlyWhenThePortIsMissing()
        {
            string port = DriverSettings.ComPort;
            ITelescopeV3 t = NewTelescope();
            try
            {
                // The port is changed after the client was made, so the connect reads it from the
                // settings when it runs; the finally restores it for the other tests.
                DriverSettings.ComPort = "/dev/no-such-port";
                // A failed connect leaves the client disconnected, no count and no open port.
                Assert.ThrowsAny<Exception>(() => t.Connected = true);
                Assert.False(t.Connected);
                Assert.Equal(0, SharedHardware.ConnectionRefCount);
                Assert.False(SharedHardware.Hardware.IsConnected);
            }
            finally
            {
                DriverSettings.ComPort = port;
            }
        }

        [Fact]
        public void CallsBeforeConnectingThrowNotConnected()
        {
            ITelescopeV3 t = NewTelescope();
            // Reads, motions, raw commands and guiding all check the connection first.
            Assert.Throws<NotConnectedException>(() => t.RightAscension);
            Assert.Throws<NotConnectedException>(() => t.SlewToCoordinates(1, 1));
            Assert.Throws<NotConnectedException>(() => t.CommandString(":GR#", false));
            Assert.Throws<NotConnectedException>(() => t.PulseGuide(GuideDirections.guideNorth, 100));
        }

        [Fact]
        public void PositionIsTheMountsAndAltAzSiderealTimeAndPierSideFollowFromIt()
        {
            WithConnected(t =>
            {
                // Sync sets the mount's own position, which the driver must report to six decimal
                // places.
                t.SyncToCoordinates(4.25, 30.5);
                var mount = MountPosition(t);
                Assert.Equal(mount.ra, t.RightAscension, 6);
                Assert.Equal(mount.dec, t.Declination, 6);

                // At latitude 90 an object's altitude equals its declination, so 30.5.
                t.SiteLatitude = 90;
                Assert.Equal(30.5, t.Altitude, 3);

                // Greenwich mean sidereal time from the days since J2000.0, plus the longitude.
                t.SiteLongitude = 30;
                double days = (DateTime.UtcNow - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
                // The +2 hours is longitude 30 divided by 15; the double modulo keeps a negative
                // sum in [0, 24), and two decimal places allow about 36 s of difference.
                double lst = ((18.697374558 + 24.06570982441908 * days + 2) % 24 + 24) % 24;
                Assert.Equal(lst, t.SiderealTime, 2);

                // At latitude 0, an object at the sidereal time and declination 0 is on the
                // meridian overhead, so its altitude is close to 90.
                t.SiteLatitude = 0;
                double meridian = t.SiderealTime;
                t.SyncToCoordinates(meridian, 0);
                Assert.InRange(t.Altitude, 89.9, 90);
                // RA one hour less than the sidereal time gives hour angle +1 h, west of the
                // meridian: azimuth 180 to 360 and pierEast; % 24 keeps the RA below 24, which
                // sync requires.
                t.SyncToCoordinates((meridian + 23) % 24, 0);
                Assert.Equal(PierSide.pierEast, t.SideOfPier);
                Assert.InRange(t.Azimuth, 180, 360);
                // RA one hour more gives hour angle -1 h, east of the meridian: azimuth 0 to 180
                // and pierWest.
                t.SyncToCoordinates((meridian + 1) % 24, 0);
                Assert.Equal(PierSide.pierWest, t.SideOfPier);
                Assert.InRange(t.Azimuth, 0, 180);
                // DestinationSideOfPier for the same coordinates agrees with SideOfPier after the
                // sync.
                Assert.Equal(PierSide.pierWest, t.DestinationSideOfPier((meridian + 1) % 24, 0));
            });
        }

        [Fact]
        public void SlewArrivesAndAsyncSlewReportsSlewingUntilArrival()
        {
            WithConnected(t =>
            {
                // The synchronous slew returns only on arrival, so the position is checked at
                // once.
                t.SlewToCoordinates(5.5, 20);
                Assert.Equal(5.5, t.RightAscension, 3);
                Assert.Equal(20, t.Declination, 3);

                // The async slew returns while the mount moves, so Slewing is already true.
                t.SlewToCoordinatesAsync(7.25, -10);
                Assert.True(t.Slewing);
                WaitUntil(() => !t.Slewing, 30000);
                Thread.Sleep(2500);
                // After a 2.5 s pause the position must lie within one second of RA and one
                // arcsecond of the target.
                Assert.InRange(t.RightAscension, 7.25 - OneSecondOfRa, 7.25 + OneSecondOfRa);
                Assert.InRange(t.Declination, -10 - OneArcSecond, -10 + OneArcSecond);

                // SlewToTarget uses the target properties set just before it.
                t.TargetRightAscension = 5.5;
                t.TargetDeclination = 20;
                t.SlewToTarget();
                Assert.Equal(5.5, t.RightAscension, 3);
            });
        }

        [Fact]
        public void AbortSlewStopsASlewUnderWay()
        {
            WithConnected(t =>
            {
                // Starting at RA 1, Dec 0 makes the slew to RA 13, Dec 60 long enough to abort;
                // the wait for slewing=1 in the decoded status ensures the mount is moving when
                // AbortSlew is sent.
                t.SyncToCoordinates(1, 0);
                t.SlewToCoordinatesAsync(13, 60);
                WaitUntil(() => t.Action("GetStatusDecoded", "").Contains("slewing=1"), 5000);
                t.AbortSlew();
                WaitUntil(() => !t.Slewing, 10000);
                Thread.Sleep(2500);
                var stoppedAt = (t.RightAscension, t.Declination);
                // A declination not equal to 60 at one decimal shows the slew stopped short.
                Assert.NotEqual(60, stoppedAt.Item2, 1);
                Thread.Sleep(2500);
                // A second 2.5 s pause with no change to six places shows the axes stay stopped.
                Assert.Equal(stoppedAt.Item2, t.Declination, 6);
            });
        }

        [Fact]
        public void SyncMakesTheGivenCoordinatesThePositionAndFormatsRoundTrip()
        {
            WithConnected(t =>
            {
                // 12.5083333333 h is 12 h 30 m 30 s and -33.5 degrees is -33 30' 00", matching the
                // mount's "HH:MM:SS" and "sDD*MM:SS" formats.
                t.SyncToCoordinates(12.5083333333, -33.5);
                Assert.Equal("12:30:30", t.CommandString(":GR#", false));
                Assert.Equal("-33*30:00", t.CommandString(":GD#", false));
                Assert.Equal(12.5083333333, t.RightAscension, 5);
                Assert.Equal(-33.5, t.Declination, 5);

                // 23.9999999 h is 0.00036 s short of 24 h; whole-second rounding gives 24:00:00,
                // which wraps to RA 0.
                t.SyncToCoordinates(23.9999999, -0.5);
                Assert.Equal(0, t.RightAscension, 5);
                Assert.Equal(-0.5, t.Declination, 5);

                t.TargetRightAscension = 2;
                t.TargetDeclination = 45.123456;
                t.SyncToTarget();
                Assert.Equal(2, t.RightAscension, 5);
                // 45.123456 degrees is 45 7' 24.44"; whole arcseconds keep 45 7' 24", so 45 + 7/60
                // + 24/3600.
                Assert.Equal(45 + 7 / 60.0 + 24 / 3600.0, t.Declination, 5);

                // The mount refuses a sync while it moves: the caller is told.
                t.MoveAxis(TelescopeAxes.axisSecondary, t.AxisRates(TelescopeAxes.axisSecondary)[1].Minimum);
                // The rate is the second entry of the secondary axis's AxisRates; the axis is
                // stopped afterwards so later steps start from rest.
                Assert.Throws<DriverException>(() => t.SyncToCoordinates(3, 3));
                t.MoveAxis(TelescopeAxes.axisSecondary, 0);
            });
        }

        [Fact]
        public void ParkBlocksMotionUntilUnparkAndFindHomeEndsAtHome()
        {
            WithConnected(t =>
            {
                // Parking follows a slew so the park is a real motion; once parked, tracking is
                // off.
                t.SlewToCoordinates(3, 10);
                t.Park();
                Assert.True(t.AtPark);
                Assert.False(t.Tracking);
                // Every motion is refused while parked, including the custom PulseGuideTest
                // action.
                Assert.Throws<ParkedException>(() => t.SlewToCoordinates(5, 5));
                Assert.Throws<ParkedException>(() => t.MoveAxis(TelescopeAxes.axisPrimary, 1));
                Assert.Throws<ParkedException>(() => t.PulseGuide(GuideDirections.guideEast, 100));
                Assert.Throws<ParkedException>(() => t.Tracking = true);
                Assert.Throws<ParkedException>(() => t.Action("PulseGuideTest", "N,100"));

                // After unpark the mount reports both AtHome and tracking on.
                t.Unpark();
                Assert.False(t.AtPark);
                Assert.True(t.AtHome);
                Assert.True(t.Tracking);

                t.SlewToCoordinates(3, 10);
                Assert.False(t.AtHome);
                // FindHome returns only once the mount is at home.
                t.FindHome();
                Assert.True(t.AtHome);

                // A park aborted on its way is no park.
                var park = System.Threading.Tasks.Task.Run(() => t.Park());
                // Park blocks, so it runs on a task; the abort comes once status shows slewing,
                // and Wait then throws, the task's failure wrapped in an exception.
                WaitUntil(() => t.Action("GetStatusDecoded", "").Contains("slewing=1"), 5000);
                t.AbortSlew();
                Assert.ThrowsAny<Exception>(() => park.Wait());
                Assert.False(t.AtPark);
            });
        }

        [Fact]
        public void TrackingAndTrackingRateAreSetOnTheMount()
        {
            WithConnected(t =>
            {
                // Bit 0 of status byte 0 is the tracking flag.
                t.Tracking = true;
                Assert.True(t.Tracking);
                Assert.Equal(1, StatusByte(t, 0) & 0x01);
                t.TrackingRate = DriveRates.driveSolar;
                Assert.Equal(DriveRates.driveSolar, t.TrackingRate);
                // Bits 2 and 3 of byte 0 hold the rate; solar is 1.
                Assert.Equal(1, (StatusByte(t, 0) >> 2) & 0x03);
                // Only sidereal, solar and lunar are offered, in that order.
                Assert.Equal(new[] { DriveRates.driveSidereal, DriveRates.driveSolar, DriveRates.driveLunar }, t.TrackingRates.Cast<DriveRates>().ToArray());
                // King is refused and the previous rate, solar, is kept.
                Assert.Throws<InvalidValueException>(() => t.TrackingRate = DriveRates.driveKing);
                Assert.Equal(DriveRates.driveSolar, t.TrackingRate);

                t.Tracking = false;
                Assert.False(t.Tracking);
                Assert.Equal(0, StatusByte(t, 0) & 0x01);
            });
        }

        /// <summary>
        /// One of the three status bytes, polled anew: the driver serves a poll under a second old
        /// from its cache.
        /// </summary>
        private static int StatusByte(ITelescopeV3 t, int index)
        {
            // 1100 ms gives 100 ms of margin over the driver's one-second cache.
            Thread.Sleep(1100);
            // The reply is three hex bytes separated by spaces; index picks one of 0 to 2.
            return int.Parse(t.Action("GetStatusBytes", "").Split(' ')[index], NumberStyles.HexNumber);
        }

        [Fact]
        public void MoveAxisMovesAtARateFromAxisRatesAndZeroStopsIt()
        {
            WithConnected(t =>
            {
                // Dec 0 is the start from which the move's distance is measured.
                t.SyncToCoordinates(6, 0);
                Assert.True(t.CanMoveAxis(TelescopeAxes.axisSecondary));
                Assert.False(t.CanMoveAxis(TelescopeAxes.axisTertiary));
                // The fifth entry of the secondary axis's AxisRates is used; the tertiary axis has
                // none.
                IRate fastest = t.AxisRates(TelescopeAxes.axisSecondary)[4];
                Assert.Equal(0, t.AxisRates(TelescopeAxes.axisTertiary).Count);

                // One second at the chosen rate, then rate 0 and a pause, must move Dec between
                // 0.05 and 10 degrees, and it must then stay put.
                t.MoveAxis(TelescopeAxes.axisSecondary, fastest.Minimum);
                Thread.Sleep(1000);
                t.MoveAxis(TelescopeAxes.axisSecondary, 0);
                Thread.Sleep(2500);
                double stopped = t.Declination;
                Assert.InRange(stopped, 0.05, 10);
                Thread.Sleep(2500);
                Assert.Equal(stopped, t.Declination, 6);

                // A rate outside AxisRates, or any rate on the tertiary axis, throws
                // InvalidValueException.
                Assert.Throws<InvalidValueException>(() => t.MoveAxis(TelescopeAxes.axisPrimary, 10));
                Assert.Throws<InvalidValueException>(() => t.MoveAxis(TelescopeAxes.axisTertiary, 1));
            });
        }

        [Fact]
        public void PulseGuideIsUnderWayUntilThePulseEnds()
        {
            WithConnected(t =>
            {
                t.SyncToCoordinates(6, 0);
                // IsPulseGuiding is true as soon as PulseGuide returns; the 2 s north pulse must
                // raise Dec by 1.5 to 60 arcseconds.
                t.PulseGuide(GuideDirections.guideNorth, 2000);
                Assert.True(t.IsPulseGuiding);
                WaitUntil(() => !t.IsPulseGuiding, 5000);
                Thread.Sleep(2500);
                Assert.InRange(t.Declination, 1.5 * OneArcSecond, 60 * OneArcSecond);

                // A short RA pulse ending stops RA alone: the Dec pulse runs its full 3 s.
                t.SyncToCoordinates(6, 0);
                t.PulseGuide(GuideDirections.guideNorth, 3000);
                t.PulseGuide(GuideDirections.guideEast, 300);
                WaitUntil(() => !t.IsPulseGuiding, 6000);
                Thread.Sleep(2500);
                // At least 15 arcseconds shows the 3 s north pulse ran on after the 300 ms east
                // pulse ended.
                Assert.InRange(t.Declination, 15 * OneArcSecond, 60 * OneArcSecond);

                // PulseGuideTest takes "direction,ms": a bad letter or a missing duration throws
                // InvalidValueException, and a non-numeric duration throws FormatException.
                Assert.Equal("OK", t.Action("PulseGuideTest", "S,500"));
                Assert.True(t.IsPulseGuiding);
                Assert.Throws<InvalidValueException>(() => t.Action("PulseGuideTest", "X,500"));
                Assert.Throws<InvalidValueException>(() => t.Action("PulseGuideTest", "N"));
                Assert.Throws<FormatException>(() => t.Action("PulseGuideTest", "N,soon"));
            });
        }

        [Fact]
        public void SiteAndTimeAreReadFromAndWrittenToTheMount()
        {
            // A client that connects a while after it was made gives the mount the time now.
            ITelescopeV3 late = NewTelescope();
            // The client waits 3 s before connecting; a time taken when it was made would then be
            // about 3 s off, outside the ±1.5 s allowed.
            Thread.Sleep(3000);
            late.Connected = true;
            TimeSpan mountTime = TimeSpan.Parse(late.CommandString(":GL#", false), CultureInfo.InvariantCulture);
            ((IDisposable)late).Dispose();
            Assert.InRange((DateTime.Now.TimeOfDay - mountTime).TotalSeconds, -1.5, 1.5);

            WithConnected(t =>
            {
                // The raw set commands store latitude -33 30' and longitude 075 15' on the mount.
                Assert.True(t.CommandBool(":St -33*30#", false));
                Assert.True(t.CommandBool(":Sg +075*15#", false));
            });

            // With no site stored, connecting reads the mount's site into the settings.
            DriverSettings.SiteLatitude = 0;
            // Latitude and longitude both 0 count as no site stored, so the next connect copies
            // the mount's site into the settings.
            DriverSettings.SiteLongitude = 0;
            DriverSettings.Save();
            WithConnected(t =>
            {
                Assert.Equal(-33.5, DriverSettings.SiteLatitude, 6);
                // The mount's +075*15 becomes -75.25: the driver negates the mount's longitude.
                Assert.Equal(-75.25, t.SiteLongitude, 6);

                t.SiteLatitude = 45.5;
                t.SiteLongitude = 10.5;
                Assert.Equal("+45*30", t.CommandString(":Gt#", false));
                // Longitude 10.5 is sent as 360 - 10.5 = 349.5, so "+349*30", the same negation
                // taken modulo 360.
                Assert.Equal("+349*30", t.CommandString(":Gg#", false));
                Assert.Equal(45.5, t.SiteLatitude, 6);

                var utc = new DateTime(2025, 3, 5, 21, 5, 9, DateTimeKind.Utc);
                // The mount's clock runs on, so a second later the read-back is 1 to 3 s past the
                // value set.
                t.UTCDate = utc;
                Thread.Sleep(1000);
                Assert.InRange(t.UTCDate - utc, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));
                DateTime local = utc.ToLocalTime();
                // The mount holds local date and time, "MM/dd/yy" and "HH:mm...", from the UTC
                // value set.
                Assert.Equal(local.ToString("MM/dd/yy", CultureInfo.InvariantCulture), t.CommandString(":GC#", false));
                Assert.StartsWith(local.ToString("HH:mm", CultureInfo.InvariantCulture), t.CommandString(":GL#", false));

                // Latitude past 90, longitude below -180 and elevation 20000 are refused.
                Assert.Throws<InvalidValueException>(() => t.SiteLatitude = 91);
                Assert.Throws<InvalidValueException>(() => t.SiteLongitude = -181);
                Assert.Throws<InvalidValueException>(() => t.SiteElevation = 20000);
            });
        }

        [Fact]
        public void RawCommandsAndStatusActionsReachTheMount()
        {
            WithConnected(t =>
            {
                t.SyncToCoordinates(8, 8);
                // The raw :Sr and :Sd commands set a target and :CM#, sent blind, syncs to it, so
                // :GR# then reads 09:00:00.
                Assert.True(t.CommandBool(":Sr 09:00:00#", false));
                Assert.True(t.CommandBool(":Sd +09*00:00", false));
                t.CommandBlind(":CM#", false);
                Assert.Equal("09:00:00", t.CommandString(":GR#", false));
                Assert.Equal("1", t.CommandString(":GXCC#", false));

                string[] bytes = t.Action("GetStatusBytes", "").Split(' ');
                Assert.Equal(3, bytes.Length);
                // Byte 1 is the voltage in tenths: 0x7C is 124, reported as "12.4".
                int volts = int.Parse(bytes[1], NumberStyles.HexNumber);
                Assert.Equal((volts / 10.0).ToString("0.0", CultureInfo.InvariantCulture), t.Action("GetVoltageVolts", ""));
                Assert.Equal("1", t.Action("GetClampClosed", ""));
                Assert.Contains("clamp=1", t.Action("GetStatusDecoded", ""));
                // AbortInProgress reads "0" while no abort is running.
                Assert.Equal("0", t.Action("AbortInProgress", ""));
                Assert.Equal(DriverSettings.ComPort, t.Action("GetComPort", ""));
                // An unknown action name throws ActionNotImplementedException.
                Assert.Throws<ActionNotImplementedException>(() => t.Action("NoSuchAction", ""));
            });
        }

        [Fact]
        public void OutOfRangeCoordinatesAndRatesAreRefused()
        {
            WithConnected(t =>
            {
                // RA 24.5 or -1 and Dec beyond ±90 are refused, as is a negative guide rate.
                Assert.Throws<InvalidValueException>(() => t.SlewToCoordinates(24.5, 0));
                Assert.Throws<InvalidValueException>(() => t.SlewToCoordinatesAsync(1, 90.5));
                Assert.Throws<InvalidValueException>(() => t.SyncToCoordinates(-1, 0));
                Assert.Throws<InvalidValueException>(() => t.TargetDeclination = -91);
                Assert.Throws<InvalidValueException>(() => t.GuideRateRightAscension = -1);
                // A new client's TargetRightAscension, never set, throws ValueNotSetException,
                // even though that client is not connected.
                Assert.Throws<ValueNotSetException>(() => NewTelescope().TargetRightAscension);
            });
        }
    }
}

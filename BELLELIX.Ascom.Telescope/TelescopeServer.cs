/*
 * Implements the ASCOM telescope interface as a COM-visible server that forwards client calls to
 * one mount connection shared through SharedHardware, using the command strings and site values
 * held in DriverSettings. Each instance keeps its own client identity (process id and instance
 * id), its connected flag, targets, guide rates and a cached UTC date, while the hardware object
 * and the settings are shared by every instance in the process. A client must set Connected to
 * true before any member that calls EnsureConnected, and motion calls also check the park state
 * through a fresh status read. Altitude, azimuth, sidereal time and pier side are computed locally
 * from the mount's RA/Dec, the clock and the stored site latitude and longitude. Optional trace
 * logging writes to a per-process file under the local application data folder.
 */
using System;
using System.Threading.Tasks;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

namespace BELLELIX.Ascom.Telescope
{
    /// <summary>
    /// ASCOM Telescope LocalServer host (COM local server).
    /// Provides COM registration via ASCOM Profile.
    /// </summary>
    [ComVisible(true)]
    [Guid("7D3C9C4A-29C0-4B85-8A2F-0B7F31D1AA1D")]
    [ProgId("ASCOM.BELLELIX.Telescope.Server")]
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class TelescopeServer : ITelescopeV3, IDisposable
    {
        /// <summary>
        /// Null when tracing is off or the log file could not be created; every use is written as
        /// _logger?. or checked first, so null is the normal disabled state rather than an error.
        /// </summary>
        private TraceLogger _logger;

        /// <summary>
        /// Resolved on each access from the process-wide SharedHardware, so every server instance
        /// in the process drives the same mount object; this instance holds no hardware reference
        /// of its own.
        /// </summary>
        private TelescopeHardware _hardware => SharedHardware.Hardware;

        /// <summary>
        /// True only between a Connect and the matching Disconnect issued by this instance;
        /// SharedHardware reports its own connection count across instances through
        /// ConnectionRefCount.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Client identity passed to SharedHardware on connect, touch and disconnect; the pid stays
        /// 0 until the RegisterClient action sets it, and the instance id is generated on first
        /// connect if RegisterClient never supplied one.
        /// </summary>
        private int _clientPid;
        private string _clientInstanceId;

        /// <summary>
        /// The client's UTCDate as an offset from the system clock: zero until the UTCDate setter
        /// changes it, so UTCDate always advances with the clock from the value last set.
        /// </summary>
        private TimeSpan _utcDateOffset = TimeSpan.Zero;
        private bool _doesRefraction;
        /// <summary>
        /// 7.5 / 3600 = 0.0020833 degrees per second, that is 7.5 arcseconds per second, about half
        /// the sidereal rate of roughly 15 arcseconds per second.
        /// </summary>
        private double _guideRateRaDegPerSec = 7.5 / 3600.0;    // degrees/sec
        private double _guideRateDecDegPerSec = 7.5 / 3600.0;   // degrees/sec

        /// <summary>
        /// Cached client-facing value that the TrackingRate getter returns without asking the
        /// mount.
        /// </summary>
        private DriveRates _trackingRate = DriveRates.driveSidereal;
        private double _declinationRateDegPerSec = 0.0;
        private double _rightAscensionRateDegPerSec = 0.0;
        private short _slewSettleTimeSeconds = 0;
        private double _targetDeclinationDegrees = 0.0;
        private double _targetRightAscensionHours = 0.0;
        /// <summary>
        /// Targets start unset; reading TargetRightAscension or TargetDeclination before a set,
        /// slew or sync throws ValueNotSetException.
        /// </summary>
        private bool _hasTargetDeclination;
        private bool _hasTargetRightAscension;

        /// <summary>
        /// Evaluated once per process when the type initializes; a true value makes AxisRates
        /// return an empty collection for every axis.
        /// </summary>
        private static readonly bool _isStellaNavigatorHost = DetectStellaNavigatorHost();

        /// <summary>
        /// Writes one Call line only when a logger exists and is enabled, appending details after a
        /// space, e.g. ("MoveAxis", "axisPrimary rate=1.5") logs "MoveAxis axisPrimary rate=1.5";
        /// any logging exception is swallowed so tracing can never break an ASCOM call.
        /// </summary>
        void LogCall(string member, string details = null)
        {
            try
            {
                if (_logger != null && _logger.Enabled)
                {
                    _logger.LogMessage("Call", details == null ? member : member + " " + details);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Matches the current process name case-insensitively against the prefix stlnav, so
        /// "StlNav" and "stlnav64" both count; any failure reading the process reports false.
        /// </summary>
        private static bool DetectStellaNavigatorHost()
        {
            try
            {
                string processName = Process.GetCurrentProcess()?.ProcessName ?? string.Empty;
                return processName.StartsWith("stlnav", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Avoid ASCOM.Utilities.TraceLogger temp-file-name collisions.
        /// </summary>
        private static TraceLogger CreateTraceLogger(string traceType)
        {
            // Returns null instead of throwing when no path can be built or the TraceLogger
            // constructor fails; the constructor checks for null before enabling the result.
            try
            {
                string filePath = BuildTraceLogFilePath(traceType);
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    try
                    {
                        return new TraceLogger(filePath, traceType);
                    }
                    catch
                    {
                        // fallback below
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Builds LocalAppData\BELLELIX\ASCOMTrace\&lt;local
        /// yyyy-MM-dd&gt;\ASCOM.&lt;type&gt;.&lt;pid&gt;.&lt;HHmmssfff&gt;; for type
        /// BELLELIX.Telescope, pid 4321 and local time 21:07:03.045 the file name is
        /// ASCOM.BELLELIX.Telescope.4321.210703045. The process id plus millisecond stamp keeps
        /// servers in different processes, and instances created at different milliseconds, from
        /// sharing a file. Any IO failure yields null.
        /// </summary>
        private static string BuildTraceLogFilePath(string traceType)
        {
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData))
                {
                    return null;
                }

                string root = Path.Combine(localAppData, "BELLELIX", "ASCOMTrace");
                // Local time, not UTC, names both the day folder and the stamp.
                string dayFolder = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd"));
                // CreateDirectory also creates missing parent folders and does nothing when the
                // folder already exists.
                Directory.CreateDirectory(dayFolder);

                // Separator characters in the type would create subfolders, so each one becomes an
                // underscore; a null type becomes Trace.
                string safeType = (traceType ?? "Trace").Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_');
                int pid = Process.GetCurrentProcess().Id;
                string stamp = DateTime.Now.ToString("HHmmssfff");
                return Path.Combine(dayFolder, string.Format("ASCOM.{0}.{1}.{2}", safeType, pid, stamp));
            }
            catch
            {
                return null;
            }
        }

        # region Initialization and Dispose

        public TelescopeServer()
        {
            try
            {
                // Settings are loaded first because TraceEnabled, read next, comes from them; a
                // failed load is ignored and the constructor continues with whatever
                // DriverSettings already holds.
                DriverSettings.Load();
            }
            catch
            {
                // ignore
            }

            try
            {
                // Tracing is decided once, here; changing TraceEnabled later does not affect an
                // instance that already exists.
                if (DriverSettings.TraceEnabled)
                {
                    _logger = CreateTraceLogger("BELLELIX.Telescope");
                    if (_logger != null)
                    {
                        _logger.Enabled = true;
                        _logger.LogMessage("Telescope", "Starting");

                        // Log runtime version + process so users can confirm which bitness/host is actually running.
                        try
                        {
                            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                            string version = asm.GetName().Version?.ToString() ?? "?";
                            string location = asm.Location ?? "?";

                            var proc = Process.GetCurrentProcess();
                            string info = string.Format(
                                "AssemblyVersion={0} Location={1} Process={2}({3}) TraceEnabled={4} IsStellaHost={5}",
                                version,
                                location,
                                proc.ProcessName,
                                proc.Id,
                                _logger.Enabled,
                                _isStellaNavigatorHost);
                            _logger.LogMessage("Build", info);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogMessage("Build", "Build info unavailable: " + ex.GetType().Name + ": " + ex.Message);
                        }
                    }
                }
            }
            catch
            {
                // Logging must not prevent initialization.
                _logger = null;
            }
        }

        /// <summary>
        /// Releases this instance's share of the hardware connection when the object is collected
        /// while still connected. It passes no logger and swallows every exception, since an
        /// exception escaping a finalizer terminates the process.
        /// </summary>
        ~TelescopeServer()
        {
            try
            {
                if (_connected)
                {
                    try
                    {
                        SharedHardware.Disconnect(null, _clientPid, _clientInstanceId);
                    }
                    catch
                    {
                        // ignore
                    }
                    _connected = false;
                }
            }
            catch
            {
                // swallow
            }
        }

        /// <summary>
        /// Called by COM registration with the registered type; the type argument is ignored and
        /// all profile work is done by DriverSettings.Register.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            // Write settings into ASCOM Profile.
            DriverSettings.Register();
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            DriverSettings.Unregister();
        }

        /// <summary>
        /// Goes through the Connected setter rather than calling SharedHardware directly, so the
        /// disconnect is logged while the logger still exists; the logger is disposed only
        /// afterwards. A second call finds _connected false and _logger null and does nothing, and
        /// a later finalizer run also finds nothing to release.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_connected)
                {
                    Connected = false;
                }
            }
            catch
            {
                // ignore
            }

            if (_logger != null)
            {
                _logger.Enabled = false;
                _logger.Dispose();
                _logger = null;
            }
        }
        #endregion

        #region Common ASCOM methods

        /// <summary>
        /// Matches action names case-insensitively in a fixed order and throws
        /// ActionNotImplementedException for any other name. RegisterClient, TouchClient and
        /// GetComPort work without a connection; the Get diagnostics refresh status through the
        /// shared hardware without EnsureConnected, while PulseGuideTest checks connection and park
        /// state first.
        /// </summary>
        public string Action(string actionName, string actionParameters)
        {
            _logger?.LogMessage("Action", actionName + "(" + actionParameters + ")");

            // Lets the hub/driver track multiple co-located clients by (pid, instanceId).
            if (string.Equals(actionName, "RegisterClient", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Expect "<pid>,<instanceId>" (also accept ';' or whitespace separators).
                    string[] parts = (actionParameters ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 1)
                    {
                        // For "1234,abc" the pid becomes 1234 and the instance id abc; a
                        // non-numeric first part such as "x" sets the pid to 0 because TryParse
                        // writes zero on failure, and a single part leaves the instance id
                        // unchanged.
                        int.TryParse(parts[0].Trim(), out _clientPid);
                    }
                    if (parts.Length >= 2)
                    {
                        _clientInstanceId = parts[1].Trim();
                    }
                }
                catch
                {
                    // ignore
                }

                // Returns OK in every case, including when parsing failed.
                return "OK";
            }

            if (string.Equals(actionName, "TouchClient", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Uses the identity registered above; without registration the pid is 0 and
                    // the instance id is the one Connected generated, or null before the first
                    // connect.
                    SharedHardware.Touch(_clientPid, _clientInstanceId);
                }
                catch
                {
                    // ignore
                }
                return "OK";
            }

            if (string.Equals(actionName, "GetComPort", StringComparison.OrdinalIgnoreCase))
            {
                // An empty string, not null, when no port is configured.
                return DriverSettings.ComPort ?? string.Empty;
            }

            // Diagnostics
            if (string.Equals(actionName, "GetStatusBytes", StringComparison.OrdinalIgnoreCase))
            {
                // Each diagnostic sends a fresh status command before reading the cached values,
                // so the reply reflects the mount now rather than an earlier poll.
                _hardware.RefreshStatus(DriverSettings.CmdStatus, _logger);
                var s = _hardware.LastStatusBytes;
                // Three bytes as two-digit upper-case hex, e.g. 0x01, 0xA0 and 0xC0 give "01 A0
                // C0".
                return string.Format("{0:X2} {1:X2} {2:X2}", s.b1, s.b2, s.b3);
            }

            if (string.Equals(actionName, "GetVoltageVolts", StringComparison.OrdinalIgnoreCase))
            {
                _hardware.RefreshStatus(DriverSettings.CmdStatus, _logger);
                return _hardware.VoltageVolts.ToString("0.0", CultureInfo.InvariantCulture);
            }

            if (string.Equals(actionName, "GetClampClosed", StringComparison.OrdinalIgnoreCase))
            {
                _hardware.RefreshStatus(DriverSettings.CmdStatus, _logger);
                return _hardware.ClampClosed ? "1" : "0";
            }

            if (string.Equals(actionName, "GetStatusDecoded", StringComparison.OrdinalIgnoreCase))
            {
                _hardware.RefreshStatus(DriverSettings.CmdStatus, _logger);
                var s = _hardware.LastStatusBytes;
                // Bit 0x80 of b3 is printed as homing and bit 0x40 as slewing, e.g. b3 = 0xC0
                // gives homing=1 slewing=1 and b3 = 0x40 gives homing=0 slewing=1. PierSideBit 1
                // prints W, 0 prints E and any other value prints ?.
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "b1=0x{0:X2} b2=0x{1:X2} b3=0x{2:X2} volts={3:0.0} clamp={4} pier={5} homing={6} slewing={7}",
                    s.b1,
                    s.b2,
                    s.b3,
                    _hardware.VoltageVolts,
                    _hardware.ClampClosed ? 1 : 0,
                    _hardware.PierSideBit == 1 ? "W" : (_hardware.PierSideBit == 0 ? "E" : "?"),
                    (s.b3 & 0x80) != 0 ? 1 : 0,
                    (s.b3 & 0x40) != 0 ? 1 : 0);
            }

            if (string.Equals(actionName, "PulseGuideTest", StringComparison.OrdinalIgnoreCase))
            {
                EnsureConnected();
                EnsureNotParked();

                // Allow spaces or commas: "N,2000" or " N 2000".
                string[] parts = (actionParameters ?? string.Empty).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    throw new InvalidValueException("PulseGuideTest requires parameters: <N|S|E|W>,<durationMs>.");
                }

                string dir = parts[0].Trim();
                // int.Parse with the invariant culture throws FormatException for a non-numeric
                // duration and OverflowException for one beyond int range; these reach the caller
                // as they are, not as InvalidValueException.
                int durationMs = int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
                GuideDirections guide;
                // Upper-casing makes lower-case n, s, e and w acceptable.
                switch (dir.ToUpperInvariant())
                {
                    case "N":
                        guide = GuideDirections.guideNorth;
                        break;
                    case "S":
                        guide = GuideDirections.guideSouth;
                        break;
                    case "E":
                        guide = GuideDirections.guideEast;
                        break;
                    case "W":
                        guide = GuideDirections.guideWest;
                        break;
                    default:
                        throw new InvalidValueException("Invalid direction. Use N/S/E/W.");
                }

                _hardware.PulseGuide(guide, durationMs, _logger);
                return "OK";
            }

            if (string.Equals(actionName, "ShowControlPanel", StringComparison.OrdinalIgnoreCase))
            {
                // The launch result is not checked; OK is returned whatever TryLaunch does.
                ControlPanelLauncher.TryLaunch(_logger);
                return "OK";
            }

            if (string.Equals(actionName, "AbortInProgress", StringComparison.OrdinalIgnoreCase))
            {
                // Reads the flag without a status refresh or connection check.
                return _hardware.AbortInProgress ? "1" : "0";
            }

            if (string.Equals(actionName, "GetConnectedClientCount", StringComparison.OrdinalIgnoreCase))
            {
                // Read from the process-wide SharedHardware, so it counts connections from every
                // server instance in the process, not just this one.
                return SharedHardware.ConnectionRefCount.ToString(CultureInfo.InvariantCulture);
            }

            throw new ActionNotImplementedException(actionName);
        }

        /// <summary>
        /// Raw pass-through to the shared hardware after the connection check; no park check is
        /// made.
        /// </summary>
        public void CommandBlind(string command, bool raw)
        {
            _logger?.LogMessage("CommandBlind", string.Format("{0} raw={1}", command, raw));
            EnsureConnected();
            _hardware.CommandBlind(command, raw, _logger);
        }

        public bool CommandBool(string command, bool raw)
        {
            _logger?.LogMessage("CommandBool", string.Format("{0} raw={1}", command, raw));
            EnsureConnected();
            return _hardware.CommandBool(command, raw, _logger);
        }

        public string CommandString(string command, bool raw)
        {
            _logger?.LogMessage("CommandString", string.Format("{0} raw={1}", command, raw));
            EnsureConnected();

            // Optional: exposed for local diagnostics. Harmless if unused.
            // :GXCC# -> returns active client count.
            if (string.Equals(command, ":GXCC#", StringComparison.OrdinalIgnoreCase))
            {
                return SharedHardware.ConnectionRefCount.ToString(CultureInfo.InvariantCulture);
            }

            return _hardware.CommandString(command, raw, _logger);
        }

        public bool Connected
        {
            get => _connected;
            set
            {
                LogCall("Connected", value ? "set True" : "set False");
                // Setting the current value again is a no-op, so a repeated set True never adds a
                // second Connect for this instance.
                if (value == _connected)
                {
                    return;
                }

                if (value)
                {
                    if (string.IsNullOrWhiteSpace(_clientInstanceId))
                    {
                        // 32 hex digits without dashes ("N" format); the id is kept after
                        // disconnect, so a reconnect reuses the same identity.
                        _clientInstanceId = Guid.NewGuid().ToString("N");
                    }
                    SharedHardware.Connect(_logger, _clientPid, _clientInstanceId);
                    // Set only after Connect returns, so a throwing Connect leaves this instance
                    // disconnected.
                    _connected = true;

                    // Best-effort: if the client has already configured UTCDate and site coordinates, apply them now.
                    // Many apps set these before connecting.
                    try
                    {
                        // Pushes the client's current UTC date and the stored site to the mount; a
                        // failure here is logged and the connection stays up.
                        _hardware.ApplyUtcDate(DateTime.UtcNow + _utcDateOffset, DriverSettings.SiteLatitude, DriverSettings.SiteLongitude, _logger);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogMessage("Connected.ApplyUtcDate", "Failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
                else
                {
                    // If Disconnect throws, _connected stays true and the client can set False
                    // again.
                    SharedHardware.Disconnect(_logger, _clientPid, _clientInstanceId);
                    _connected = false;
                }

                _logger?.LogMessage("Connected", _connected.ToString());
            }
        }

        public string Description
        {
            get
            {
                LogCall("Description", null);
                return "GOTO MX-HD series";
            }
        }

        public string DriverInfo
        {
            get
            {
                LogCall("DriverInfo", null);
                return "ASCOM driver for GOTO MX-HD series telescope mounts.";
            }
        }

        public string DriverVersion
        {
            get
            {
                LogCall("DriverVersion", null);
                return "2.0.11";
            }
        }

        public short InterfaceVersion
        {
            get
            {
                LogCall("InterfaceVersion", null);
                // 3 reports ITelescopeV3, the interface this class implements.
                return 3;
            }
        }

        public string Name
        {
            get
            {
                LogCall("Name", null);
                return "MX-HD series Driver";
            }
        }

        public ArrayList SupportedActions
        {
            get
            {
                LogCall("SupportedActions", null);
                // A new list on each read; RegisterClient and TouchClient are handled by Action
                // but not listed here.
                return new ArrayList
                {
                    "GetComPort",
                    "GetStatusBytes",
                    "GetStatusDecoded",
                    "GetVoltageVolts",
                    "GetClampClosed",
                    "AbortInProgress",
                    "GetConnectedClientCount",
                    "PulseGuideTest",
                    "ShowControlPanel"
                };
            }
        }

        public void SetupDialog()
        {
            LogCall("SetupDialog", null);
            // While this instance is connected the dialog is not opened; the user gets a message
            // and the method returns.
            if (Connected)
            {
                MessageBox.Show("Please disconnect before configuring the driver.", "MX-HD Telescope", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var setup = new SetupDialogForm())
            {
                // If PHD2 can't provide a window handle, ASCOM's dialog helpers may pick an unexpected owner.
                // Make the dialog a normal TopLevel window when hosted by LocalServer.
                try
                {
                    string processName = Process.GetCurrentProcess()?.ProcessName ?? string.Empty;
                    // Only hosts whose process name contains LocalServer get a centred,
                    // taskbar-visible, top-most dialog; other hosts keep the form's own settings.
                    if (processName.IndexOf("LocalServer", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        setup.StartPosition = FormStartPosition.CenterScreen;
                        setup.ShowInTaskbar = true;
                        setup.TopMost = true;
                    }
                }
                catch
                {
                    // ignore
                }

                try
                {
                    setup.BringToFront();
                    setup.Activate();
                }
                catch
                {
                    // ignore
                }
                // Modal: the call blocks until the form closes, and the using block disposes it
                // afterwards.
                setup.ShowDialog();
            }
        }

        #endregion

        #region ITelescope Implementation

        /// <summary>
        /// Fixed German equatorial mode, reported without asking the mount.
        /// </summary>
        public AlignmentModes AlignmentMode => AlignmentModes.algGermanPolar;

        public double Altitude
        {
            get
            {
                LogCall("Altitude", null);
                try
                {
                    EnsureConnected();
                    (double ra, double dec) = _hardware.QueryEquatorialPosition(DriverSettings.CmdGetRa, DriverSettings.CmdGetDec, _logger);
                    // Uses DateTime.UtcNow rather than the client-set UTCDate, together with the
                    // site values held in DriverSettings.
                    var altAz = ComputeAltAzDegrees(ra, dec, DateTime.UtcNow, DriverSettings.SiteLatitude, DriverSettings.SiteLongitude);
                    // Avoid returning NaN/Infinity to clients that can mis-handle them (e.g., some ALPACA update paths).
                    if (double.IsNaN(altAz.altitudeDegrees) || double.IsInfinity(altAz.altitudeDegrees))
                    {
                        return 0.0;
                    }
                    return altAz.altitudeDegrees;
                }
                catch (Exception ex)
                {
                    // Every failure, including not being connected, is logged and rethrown.
                    _logger?.LogMessage("Altitude", "Failed: " + ex.GetType().Name + ": " + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Optical sizes are not known to the driver and are reported as 0.
        /// </summary>
        public double ApertureArea => 0.0;
        public double ApertureDiameter => 0.0;

        public bool AtHome
        {
            get
            {
                // Each read sends a status command and returns the home flag decoded from that
                // reply.
                _hardware.RefreshStatus(DriverSettings.CmdStatus, _logger);
                return _hardware.IsAtHome;
            }
        }

        public bool AtPark
        {
            get
            {
                // Also the basis of EnsureNotParked, so every guarded motion call costs one status
                // round trip.
                _hardware.RefreshStatus(DriverSettings.CmdStatus, _logger);
                return _hardware.IsAtPark;
            }
        }

        public IAxisRates AxisRates(TelescopeAxes axis)
        {
            LogCall("AxisRates", axis.ToString());

            _logger?.LogMessage(
                "Compat",
                string.Format(
                    "AxisRates hostDetect={0} process={1}",
                    _isStellaNavigatorHost,
                    SafeProcessName()));

            // For a host whose process name starts with stlnav, every axis gets an empty
            // collection, even before the axis check below.
            if (_isStellaNavigatorHost)
            {
                _logger?.LogMessage("Compat", "StellaNavigator detected; returning empty AxisRates.");
                return new AxisRatesCollection(Array.Empty<IRate>());
            }

            if (axis != TelescopeAxes.axisPrimary && axis != TelescopeAxes.axisSecondary)
            {
                // A tertiary axis gets no rates, which matches CanMoveAxis returning false for it.
                return new AxisRatesCollection(Array.Empty<IRate>());
            }

            // Four bands in degrees per second shared by both axes; e.g. a rate of 0.1 lies in the
            // third band (0.008 to 0.132999) and 4.16 is the highest rate offered.
            return new AxisRatesCollection(
                new IRate[]
                {
                    new Rate(TelescopeHardware.AxisRateMin, TelescopeHardware.AxisRateGuideUpperBound),
                    new Rate(TelescopeHardware.AxisRateCenterLowerBound, TelescopeHardware.AxisRateCenterUpperBound),
                    new Rate(TelescopeHardware.AxisRateFindLowerBound, TelescopeHardware.AxisRateFindUpperBound),
                    new Rate(TelescopeHardware.AxisRateSlewLowerBound, TelescopeHardware.AxisRateMax)
                });
        }

        /// <summary>
        /// Name lookup for the trace line only; returns ? instead of throwing.
        /// </summary>
        private static string SafeProcessName()
        {
            try
            {
                return Process.GetCurrentProcess()?.ProcessName ?? "?";
            }
            catch
            {
                return "?";
            }
        }

        public double Azimuth
        {
            get
            {
                LogCall("Azimuth", null);
                try
                {
                    EnsureConnected();
                    (double ra, double dec) = _hardware.QueryEquatorialPosition(DriverSettings.CmdGetRa, DriverSettings.CmdGetDec, _logger);
                    // Same path as Altitude; near the zenith or at a polar site
                    // ComputeAltAzDegrees reports azimuth 0 (north).
                    var altAz = ComputeAltAzDegrees(ra, dec, DateTime.UtcNow, DriverSettings.SiteLatitude, DriverSettings.SiteLongitude);
                    // Avoid returning NaN/Infinity to clients that can mis-handle them (e.g., some ALPACA update paths).
                    if (double.IsNaN(altAz.azimuthDegrees) || double.IsInfinity(altAz.azimuthDegrees))
                    {
                        return 0.0;
                    }
                    return altAz.azimuthDegrees;
                }
                catch (Exception ex)
                {
                    _logger?.LogMessage("Azimuth", "Failed: " + ex.GetType().Name + ": " + ex.Message);
                    throw;
                }
            }
        }

        public bool CanFindHome => true;

        public bool CanPark => true;

        public bool CanPulseGuide => true;

        /// <summary>
        /// The DeclinationRate, RightAscensionRate and SideOfPier setters throw
        /// PropertyNotImplementedException, which agrees with these false flags.
        /// </summary>
        public bool CanSetDeclinationRate => false;

        public bool CanSetGuideRates => true;

        public bool CanSetPark => false;

        public bool CanSetPierSide => false;

        public bool CanSetRightAscensionRate => false;

        public bool CanSetTracking => true;

        public bool CanSlew => true;

        /// <summary>
        /// SlewToAltAz, SlewToAltAzAsync and SyncToAltAz throw MethodNotImplementedException, which
        /// agrees with these false flags.
        /// </summary>
        public bool CanSlewAltAz => false;

        public bool CanSlewAltAzAsync => false;

        public bool CanSlewAsync => true;

        public bool CanSync => true;

        public bool CanSyncAltAz => false;

        public bool CanUnpark => true;

        public bool CanMoveAxis(TelescopeAxes axis)
        {
            // Primary and secondary only; the tertiary axis returns false.
            return axis == TelescopeAxes.axisPrimary || axis == TelescopeAxes.axisSecondary;
        }

        public double Declination
        {
            get
            {
                LogCall("Declination", null);
                EnsureConnected();
                (double ra, double dec) = _hardware.QueryEquatorialPosition(DriverSettings.CmdGetRa, DriverSettings.CmdGetDec, _logger);
                // Each read queries both RA and Dec from the mount and discards RA; nothing is
                // cached between calls.
                return dec;
            }
        }

        public double DeclinationRate
        {
            // The getter always reports the initial 0.0 and the setter always throws.
            get => _declinationRateDegPerSec;
            set => throw new PropertyNotImplementedException("DeclinationRate", true);
        }

        /// <summary>
        /// The destination pier side for the given equatorial coordinates (ASCOM ITelescopeV3).
        /// This does NOT move the mount. It predicts what side of pier a slew/sync would require,
        /// using the same hour-angle convention used for SideOfPier in this driver:
        ///   pierWest when hourAngle = ComputeLocalSiderealTimeHours(now) - rightAscension is negative;
        ///   pierEast otherwise.
        /// Implemented for integrators; actual control remains unsupported (CanSetPierSide=false).
        /// </summary>
        public PierSide DestinationSideOfPier(double rightAscension, double declination)
        {
            // Out-of-range input throws InvalidValueException before any time is computed; this
            // path needs no connection.
            ValidateRightAscensionHours(rightAscension, "rightAscension");
            ValidateDeclinationDegrees(declination, "declination");

            // Uses DateTime.UtcNow and the stored longitude. Example: LST 1 h and RA 3 h give -2
            // h, so pierWest; LST 1 h and RA 23 h give -22 h, normalized to +2 h, so pierEast.
            double localSiderealTimeHours = ComputeLocalSiderealTimeHours(DateTime.UtcNow, DriverSettings.SiteLongitude);
            double hourAngleHours = NormalizeHourAngleHours(localSiderealTimeHours - rightAscension);

            return hourAngleHours < 0.0 ? PierSide.pierWest : PierSide.pierEast;
        }

        public bool DoesRefraction
        {
            // Stored and returned as set; the value is not sent to the mount.
            get => _doesRefraction;
            set => _doesRefraction = value;
        }

        /// <summary>
        /// Reported as J2000 without asking the mount.
        /// </summary>
        public EquatorialCoordinateType EquatorialSystem => EquatorialCoordinateType.equJ2000;

        public void FindHome()
        {
            LogCall("FindHome", null);
            EnsureConnected();
            EnsureNotParked();
            // Needs a connection and an unparked mount; both the home and the status commands are
            // passed to the hardware layer.
            _hardware.FindHome(DriverSettings.CmdFindHome, DriverSettings.CmdStatus, _logger);
        }

        public double FocalLength => 0.0;

        public double GuideRateDeclination
        {
            get => _guideRateDecDegPerSec;
            set
            {
                // Any finite value of 0 or more is accepted, including 0; NaN, infinity and
                // negatives throw InvalidValueException.
                if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
                {
                    throw new InvalidValueException("GuideRateDeclination", value.ToString(CultureInfo.InvariantCulture), ">= 0");
                }

                // NOTE: no disk I/O here. Announcing guide rates can trigger this from arbitrary threads.
                _guideRateDecDegPerSec = value;
                // The R format writes every digit, so the default 7.5/3600 appears in full in the
                // trace.
                _logger?.LogMessage("GuideRateDec", value.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        public double GuideRateRightAscension
        {
            get => _guideRateRaDegPerSec;
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value) || value < 0.0)
                {
                    throw new InvalidValueException("GuideRateRightAscension", value.ToString(CultureInfo.InvariantCulture), ">= 0");
                }

                _guideRateRaDegPerSec = value;
                _logger?.LogMessage("GuideRateRA", value.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        public bool IsPulseGuiding
        {
            get
            {
                LogCall("IsPulseGuiding", null);
                EnsureConnected();
                // Read from the shared hardware without a status refresh.
                return _hardware.IsPulseGuiding;
            }
        }

        public void MoveAxis(TelescopeAxes axis, double rate)
        {
            LogCall("MoveAxis", string.Format("{0} rate={1:0.###}", axis, rate));
            EnsureConnected();
            EnsureNotParked();
            // The rate goes to the hardware unchanged, in degrees per second; this method does not
            // check it against the AxisRates bands.
            _hardware.MoveAxis(axis, rate, _logger);
        }

        public void Park()
        {
            LogCall("Park", null);
            EnsureConnected();
            // No park check, so parking an already parked mount sends the park command again.
            _hardware.Park(DriverSettings.CmdPark, _logger);
        }

        public void PulseGuide(GuideDirections direction, int duration)
        {
            LogCall("PulseGuide", string.Format("{0} durationMs={1}", direction, duration));
            EnsureConnected();
            EnsureNotParked();
            // The duration in milliseconds is passed unchanged after the connection and park
            // checks.
            _hardware.PulseGuide(direction, duration, _logger);
        }

        public double RightAscension
        {
            get
            {
                LogCall("RightAscension", null);
                EnsureConnected();
                (double ra, double dec) = _hardware.QueryEquatorialPosition(DriverSettings.CmdGetRa, DriverSettings.CmdGetDec, _logger);
                // Like Declination, each read queries both axes from the mount.
                return ra;
            }
        }

        public double RightAscensionRate
        {
            get => _rightAscensionRateDegPerSec;
            set => throw new PropertyNotImplementedException("RightAscensionRate", true);
        }

        public void SetPark()
        {
            // Accepts the call and only logs, matching CanSetPark false; no exception is thrown.
            _logger?.LogMessage("SetPark", "Ignored (not supported).");
        }

        public PierSide SideOfPier
        {
            get
            {
                LogCall("SideOfPier", null);
                EnsureConnected();
                (double ra, double dec) = _hardware.QueryEquatorialPosition(DriverSettings.CmdGetRa, DriverSettings.CmdGetDec, _logger);
                // Derived from the mount's current RA and the local sidereal time through
                // DestinationSideOfPier, not from the status pier bit that GetStatusDecoded
                // prints.
                return DestinationSideOfPier(ra, dec);
            }
            set => throw new PropertyNotImplementedException("SideOfPier", true);
        }

        public double SiderealTime
        {
            get
            {
                LogCall("SiderealTime", null);
                // Works without a connection, since it uses only the clock and the stored
                // longitude.
                double sidereal = ComputeLocalSiderealTimeHours(DateTime.UtcNow, DriverSettings.SiteLongitude);
                // Avoid returning NaN/Infinity to clients that can mis-handle them.
                if (double.IsNaN(sidereal) || double.IsInfinity(sidereal))
                {
                    return 0.0;
                }
                return sidereal;
            }
        }

        /// <summary>
        /// Approx Local Sidereal Time in hours for the given UTC time and east-positive longitude.
        /// </summary>
        private static double ComputeLocalSiderealTimeHours(DateTime utcDate, double siteLongitudeDegrees)
        {
            // Unspecified kinds are treated as UTC and local kinds converted, so a caller passing
            // DateTime.Now still gets the right instant.
            DateTime utc = NormalizeToUtc(utcDate);

            // Julian Day (UTC)
            // NOTE: Must be computed in double precision. Any accidental int division truncates the
            // fractional-day term and produces a non-rotating LST expression (appears LST "freezes").
            int year = utc.Year;
            int month = utc.Month;
            // The fractional day adds the time of day, e.g. 18:00:00.000 UTC adds 0.75 to the day
            // number.
            double day = utc.Day + (utc.Hour / 24.0) + (utc.Minute / 1440.0) + ((utc.Second + utc.Millisecond / 1000.0) / 86400.0);

            // January and February count as months 13 and 14 of the previous year, so the leap day
            // falls at the end of the year the Julian-day formula counts.
            if (month <= 2)
            {
                year -= 1;
                month += 12;
            }

            // Gregorian calendar correction using integer division: for a year in the 2000s, a =
            // 20 and b = 2 - 20 + 5 = -13.
            int a = year / 100;
            int b = 2 - a + (a / 4);
            double jd = Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;

            // Meeus, "Astronomical Algorithms" (Greenwich sidereal time).
            // Convert to Julian centuries from J2000.0
            double t = (jd - 2451545.0) / 36525.0;

            // Greenwich mean sidereal time (IAU 1982 variant).
            double gst = 280.46061837 + 360.98564736629 * (jd - 2451545.0) + 0.000387933 * (t * t) - (t * t * t) / 38710000.0;
            // C# % keeps the sign of the dividend, e.g. -30 % 360 is -30, so negatives are lifted
            // by 360 into [0, 360).
            gst %= 360.0;
            if (gst < 0)
            {
                gst += 360.0;
            }

            // LST = GST + east-positive longitude.
            double lst = gst + siteLongitudeDegrees;
            // Example: GST 350 degrees plus longitude +20 is 370, reduced to 10 degrees, returned
            // as 10 / 15 = 0.667 h; a longitude of -20 gives 330 degrees, or 22 h.
            lst %= 360.0;
            if (lst < 0)
            {
                lst += 360.0;
            }

            return lst / 15.0; // hours
        }

        /// <summary>
        /// Returns (altitudeDegrees, azimuthDegrees) where azimuth is compass: 0=N, 90=E, 180=S, 270=W.
        /// Input RA is hours, Dec is degrees, longitude is east-positive degrees.
        /// </summary>
        private static (double altitudeDegrees, double azimuthDegrees) ComputeAltAzDegrees(
            double rightAscensionHours,
            double declinationDegrees,
            DateTime utcDate,
            double siteLatitudeDegrees,
            double siteLongitudeDegrees)
        {
            // The LST comes from the supplied utcDate; the callers here pass DateTime.UtcNow.
            double lstHours = ComputeLocalSiderealTimeHours(utcDate, siteLongitudeDegrees);

            // Hour angle in hours (-12..12)
            double hourAngleHours = lstHours - rightAscensionHours;
            // Example: LST 1 h and RA 23 h give -22 h, which becomes +2 h; LST 23 h and RA 1 h
            // give 22 h, which becomes -2 h.
            hourAngleHours %= 24.0;
            if (hourAngleHours >= 12.0) hourAngleHours -= 24.0;
            if (hourAngleHours < -12.0) hourAngleHours += 24.0;

            double hourAngleRad = hourAngleHours * 15.0 * Math.PI / 180.0;
            double decRad = declinationDegrees * Math.PI / 180.0;
            double latRad = siteLatitudeDegrees * Math.PI / 180.0;

            // Standard altitude formula; rounding can push the result slightly past 1 or -1, which
            // Asin would turn into NaN, so it is clamped first.
            double sinAlt = Math.Sin(decRad) * Math.Sin(latRad) + Math.Cos(decRad) * Math.Cos(latRad) * Math.Cos(hourAngleRad);
            if (sinAlt > 1.0) sinAlt = 1.0;
            if (sinAlt < -1.0) sinAlt = -1.0;

            double altRad = Math.Asin(sinAlt);

            // Guard against near-zenith/near-horizon/near-pole numeric instability.
            // Near these singular geometries the atan2 argument can both be ~0, which yields NaN.
            double cosAlt = Math.Cos(altRad);
            double cosLat = Math.Cos(latRad);
            double azRad;
            // Example: latitude 45, declination 45 and hour angle 0 put the object at the zenith,
            // sinAlt = 0.5 + 0.5 = 1 and cosAlt is about 0, so azimuth is reported as 0 (north); a
            // site at a pole has cosLat about 0 and also gets 0.
            if (Math.Abs(cosAlt) < 1e-12 || Math.Abs(cosLat) < 1e-12)
            {
                azRad = 0.0;
            }
            else
            {
                // Compass azimuth (0=N, 90=E)
                double numerator = -Math.Cos(decRad) * Math.Sin(hourAngleRad) / cosAlt;
                double denominator = (Math.Sin(decRad) - Math.Sin(altRad) * Math.Sin(latRad)) / (cosAlt * cosLat);
                // Example: latitude 0, declination 0 and hour angle -6 h give altitude 0,
                // numerator 1 and denominator 0, so Atan2 returns 90 degrees, due east for a
                // rising object.
                azRad = Math.Atan2(numerator, denominator);
                // Atan2 returns values in (-pi, pi]; adding 2 pi maps western azimuths into 180 to
                // 360 degrees.
                if (azRad < 0)
                {
                    azRad += 2.0 * Math.PI;
                }
            }

            return (altRad * 180.0 / Math.PI, azRad * 180.0 / Math.PI);
        }

        /// <summary>
        /// Converts compass azimuth/altitude (degrees) to equatorial RA (hours) and Dec (degrees).
        /// Assumes azimuth is compass (0=N, 90=E) and altitude is degrees above horizon.
        /// </summary>
        private static (double raHours, double decDegrees) ComputeRaDecFromAltAzDegrees(
            double azimuthDegrees,
            double altitudeDegrees,
            DateTime utcDate,
            double siteLatitudeDegrees,
            double siteLongitudeDegrees)
        {
            double az = azimuthDegrees * Math.PI / 180.0;
            double alt = altitudeDegrees * Math.PI / 180.0;
            double lat = siteLatitudeDegrees * Math.PI / 180.0;

            // Standard transform from (Alt, Az, Lat) to (Dec, HA)
            double sinDec = Math.Sin(alt) * Math.Sin(lat) + Math.Cos(alt) * Math.Cos(lat) * Math.Cos(az);
            // Clamped for the same Asin reason as in ComputeAltAzDegrees.
            if (sinDec > 1.0) sinDec = 1.0;
            if (sinDec < -1.0) sinDec = -1.0;
            double decRad = Math.Asin(sinDec);

            double cosDec = Math.Cos(decRad);
            double cosLat = Math.Cos(lat);
            double haRad;
            // For an object at a celestial pole (cosDec about 0) or a site at a pole the hour
            // angle is undefined and set to 0, so RA becomes the local sidereal time.
            if (Math.Abs(cosDec) < 1e-12 || Math.Abs(cosLat) < 1e-12)
            {
                haRad = 0.0;
            }
            else
            {
                double numerator = -Math.Sin(az) * Math.Cos(alt) / cosDec;
                double denominator = (Math.Sin(alt) - Math.Sin(decRad) * Math.Sin(lat)) / (cosDec * cosLat);
                // Example: azimuth 180, altitude 45 and latitude 45 give sinDec = 0.5 - 0.5 = 0,
                // numerator 0 and denominator 1, so hour angle 0 and RA equals LST: an object due
                // south at that height is on the equator at the meridian.
                haRad = Math.Atan2(numerator, denominator);
            }

            double haHours = haRad * 180.0 / Math.PI / 15.0;
            double lstHours = ComputeLocalSiderealTimeHours(utcDate, siteLongitudeDegrees);
            double raHours = lstHours - haHours;
            // Normalize RA into [0, 24)
            raHours %= 24.0;
            // RA = LST - HA may be negative, e.g. LST 1 h and HA 3 h give -2 h, which becomes 22
            // h.
            if (raHours < 0) raHours += 24.0;

            double decDeg = decRad * 180.0 / Math.PI;
            return (raHours, decDeg);
        }

        public double SiteElevation
        {
            get => DriverSettings.SiteElevation;
            set
            {
                // The range -300 to 10000 is checked before storing; the value is saved to
                // settings but not sent to the mount, and a failed save is ignored so the
                // in-memory value still changes.
                if (double.IsNaN(value) || double.IsInfinity(value) || value < -300 || value > 10000)
                {
                    throw new InvalidValueException("SiteElevation", value.ToString(CultureInfo.InvariantCulture), "-300 to 10000");
                }
                DriverSettings.SiteElevation = value;
                try
                {
                    DriverSettings.Save();
                }
                catch
                {
                    // ignore
                }
            }
        }

        public double SiteLatitude
        {
            get
            {
                // When connected, each read asks the mount for its latitude, overwrites the stored
                // setting and saves it, so the mount's value replaces whatever the client set
                // earlier; when disconnected the stored value is returned.
                if (Connected && _hardware.IsConnected)
                {
                    DriverSettings.SiteLatitude = _hardware.GetSiteLatitude(DriverSettings.CmdGetSiteLatitude, _logger);
                    try
                    {
                        DriverSettings.Save();
                    }
                    catch
                    {
                        // ignore
                    }
                }
                return DriverSettings.SiteLatitude;
            }
            set
            {
                // Stored and saved even when disconnected, so a site set before connecting reaches
                // the mount through the ApplyUtcDate call in the Connected setter.
                if (double.IsNaN(value) || double.IsInfinity(value) || value < -90 || value > 90)
                {
                    throw new InvalidValueException("SiteLatitude", value.ToString(CultureInfo.InvariantCulture), "-90 to 90");
                }
                DriverSettings.SiteLatitude = value;
                try
                {
                    DriverSettings.Save();
                }
                catch
                {
                    // ignore
                }

                // Best-effort: push updated site to mount if connected.
                if (Connected && _hardware.IsConnected)
                {
                    try
                    {
                        // The currently stored longitude is passed along with the new latitude; a
                        // failure is logged and the stored value is kept.
                        _hardware.SetSiteLatitude(DriverSettings.SiteLatitude, DriverSettings.CmdSetSiteLatitude, DriverSettings.SiteLongitude, _logger);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogMessage("SiteLatitude.Set", "Apply to mount failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        public double SiteLongitude
        {
            get
            {
                // Same read-through as SiteLatitude: when connected the mount's longitude
                // overwrites and saves the stored setting on every read.
                if (Connected && _hardware.IsConnected)
                {
                    DriverSettings.SiteLongitude = _hardware.GetSiteLongitude(DriverSettings.CmdGetSiteLongitude, _logger);
                    try
                    {
                        DriverSettings.Save();
                    }
                    catch
                    {
                        // ignore
                    }
                }
                return DriverSettings.SiteLongitude;
            }
            set
            {
                // East-positive degrees, the convention ComputeLocalSiderealTimeHours adds to GST;
                // a site 20 degrees west is -20.
                if (double.IsNaN(value) || double.IsInfinity(value) || value < -180 || value > 180)
                {
                    throw new InvalidValueException("SiteLongitude", value.ToString(CultureInfo.InvariantCulture), "-180 to 180");
                }
                DriverSettings.SiteLongitude = value;
                try
                {
                    DriverSettings.Save();
                }
                catch
                {
                    // ignore
                }

                // Best-effort: push updated site to mount if connected.
                if (Connected && _hardware.IsConnected)
                {
                    try
                    {
                        _hardware.SetSiteLongitude(DriverSettings.SiteLongitude, DriverSettings.CmdSetSiteLongitude, DriverSettings.SiteLatitude, _logger);
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogMessage("SiteLongitude.Set", "Apply to mount failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        public bool Slewing
        {
            get
            {
                // Each read sends a status command before returning the slewing flag.
                _hardware.RefreshStatus(DriverSettings.CmdStatus, _logger);
                return _hardware.IsSlewing;
            }
        }

        public short SlewSettleTime
        {
            get => _slewSettleTimeSeconds;
            set
            {
                // Negative values throw; 0 and above are stored.
                if (value < 0)
                {
                    throw new InvalidValueException("SlewSettleTime", value.ToString(CultureInfo.InvariantCulture), ">= 0");
                }
                _slewSettleTimeSeconds = value;
            }
        }

        public void SlewToAltAz(double azimuth, double altitude)
        {
            throw new MethodNotImplementedException("SlewToAltAz");
        }

        public void SlewToAltAzAsync(double azimuth, double altitude)
        {
            throw new MethodNotImplementedException("SlewToAltAzAsync");
        }

        public void SlewToCoordinates(double rightAscension, double declination)
        {
            // Order is connection, park check, range check, then the target is stored before the
            // slew starts, so a failing slew still leaves TargetRightAscension and
            // TargetDeclination updated.
            EnsureConnected();
            EnsureNotParked();
            ValidateEquatorialCoordinates(rightAscension, declination);
            SetTargetCoordinates(rightAscension, declination);
            // Blocks until the hardware layer returns; the timeout comes from settings but is
            // never below 1 second, e.g. a setting of 0 gives 1 s and 120 gives 120 s.
            _hardware.SlewToLx200(
                DriverSettings.CmdSetRa,
                DriverSettings.CmdSetDec,
                DriverSettings.CmdSlew,
                DriverSettings.CmdGetRa,
                DriverSettings.CmdGetDec,
                DriverSettings.CmdStatus,
                rightAscension,
                declination,
                TimeSpan.FromSeconds(Math.Max(1, DriverSettings.SlewTimeoutSec)),
                _logger);
        }

        public void SlewToCoordinatesAsync(double rightAscension, double declination)
        {
            // All checks run on the caller's thread, so bad input, a parked mount or no connection
            // throw to the client; the slew runs on a thread-pool task that repeats the same
            // checks through SlewToCoordinates.
            EnsureConnected();
            EnsureNotParked();
            ValidateEquatorialCoordinates(rightAscension, declination);
            SetTargetCoordinates(rightAscension, declination);
            // ASCOM contract: when returning from Async, Slewing must already be True while
            // the slew is (in principle) already running. GOTO atomic commands can return faster
            // than a follow-up Slewing poll, so arm the hint synchronously before scheduling.
            _hardware.MarkSlewStarted();
            // Exceptions in the task are logged and the slew hint cleared, so Slewing falls back
            // to the mount's status; no exception reaches the client from here.
            Task.Run(() =>
            {
                try
                {
                    SlewToCoordinates(rightAscension, declination);
                }
                catch (Exception ex)
                {
                    _logger?.LogMessage("SlewAsync.Error", ex.ToString());
                    _hardware.ClearSlewStartedHint();
                }
            });
        }

        public void SlewToTarget()
        {
            EnsureConnected();
            // Reading the target properties throws ValueNotSetException when either was never set;
            // the park check runs inside SlewToCoordinates.
            SlewToCoordinates(TargetRightAscension, TargetDeclination);
        }

        public void SlewToTargetAsync()
        {
            EnsureConnected();
            EnsureNotParked();
            // The park check runs here and again inside SlewToCoordinatesAsync.
            SlewToCoordinatesAsync(TargetRightAscension, TargetDeclination);
        }

        public void SyncToAltAz(double azimuth, double altitude)
        {
            throw new MethodNotImplementedException("SyncToAltAz");
        }

        public void SyncToCoordinates(double rightAscension, double declination)
        {
            EnsureConnected();
            EnsureNotParked();
            // Same order as SlewToCoordinates; a sync also stores its coordinates as the new
            // target.
            ValidateEquatorialCoordinates(rightAscension, declination);
            SetTargetCoordinates(rightAscension, declination);
            _hardware.SyncToLx200(
                DriverSettings.CmdSetRa,
                DriverSettings.CmdSetDec,
                DriverSettings.CmdSync,
                DriverSettings.CmdGetRa,
                DriverSettings.CmdGetDec,
                rightAscension,
                declination,
                _logger);
        }

        public void SyncToTarget()
        {
            EnsureConnected();
            SyncToCoordinates(TargetRightAscension, TargetDeclination);
        }

        public double TargetDeclination
        {
            get
            {
                if (!_hasTargetDeclination)
                {
                    throw new ValueNotSetException("TargetDeclination has not been set.");
                }
                return _targetDeclinationDegrees;
            }
            set
            {
                // Range-checked before storing; only a valid set marks the declination as present.
                ValidateDeclinationDegrees(value, "TargetDeclination");
                _targetDeclinationDegrees = value;
                _hasTargetDeclination = true;
            }
        }

        public double TargetRightAscension
        {
            get
            {
                if (!_hasTargetRightAscension)
                {
                    throw new ValueNotSetException("TargetRightAscension has not been set.");
                }
                return _targetRightAscensionHours;
            }
            set
            {
                // 0 to 24 hours inclusive; only a valid set marks the right ascension as present.
                ValidateRightAscensionHours(value, "TargetRightAscension");
                _targetRightAscensionHours = value;
                _hasTargetRightAscension = true;
            }
        }

        public bool Tracking
        {
            get
            {
                LogCall("Tracking", null);
                EnsureConnected();
                try
                {
                    return _hardware.IsTracking;
                }
                catch
                {
                    // If the hardware state cannot be read, report tracking as off.
                    return false;
                }
            }
            set
            {
                LogCall("Tracking", value ? "On" : "Off");
                EnsureConnected();
                EnsureNotParked();
                // Needs a connection and an unparked mount; both tracking commands are passed and
                // the hardware layer receives the wanted state with them.
                _hardware.SetTracking(value, DriverSettings.CmdTrackingOn, DriverSettings.CmdTrackingOff, _logger);
            }
        }

        public DriveRates TrackingRate
        {
            get
            {
                LogCall("TrackingRate", null);
                return _trackingRate;
            }
            set
            {
                LogCall("TrackingRate", value.ToString());

                // Only sidereal, solar and lunar pass; driveKing throws InvalidValueException.
                switch (value)
                {
                    case DriveRates.driveSidereal:
                    case DriveRates.driveSolar:
                    case DriveRates.driveLunar:
                        break;
                    default:
                        throw new InvalidValueException("TrackingRate", value.ToString(), "driveSidereal, driveSolar, driveLunar");
                }

                // ASCOM semantics: setter should always accept valid enum values even if communication fails.
                // Therefore, only send hardware commands if we appear to be connected.
                _logger?.LogMessage("TrackingRate.Set", value.ToString());
                if (Connected && _hardware.IsConnected)
                {
                    // Don't talk to hardware when disconnected.
                    EnsureNotParked();
                    _hardware.SetTrackingRate(
                        value,
                        DriverSettings.CmdSetTrackingRateSidereal,
                        DriverSettings.CmdSetTrackingRateSolar,
                        DriverSettings.CmdSetTrackingRateLunar,
                        _logger);
                }

                // The cached value changes only after the hardware call returns, so a throwing
                // EnsureNotParked or SetTrackingRate leaves the old rate reported; when
                // disconnected the value is simply stored.
                _trackingRate = value;
            }
        }

        public ITrackingRates TrackingRates
        {
            get
            {
                LogCall("TrackingRates", null);
                // A new collection on each read, listing the same three rates the TrackingRate
                // setter accepts.
                return new TrackingRatesCollection(new[]
                {
                    DriveRates.driveSidereal,
                    DriveRates.driveSolar,
                    DriveRates.driveLunar
                });
            }
        }

        public DateTime UTCDate
        {
            get
            {
                LogCall("UTCDate", null);
                return DateTime.UtcNow + _utcDateOffset;
            }
            set
            {
                LogCall("UTCDate", value.ToString("o"));
                // Normalized first so the mount always receives a UTC value, e.g. a local 22:00 at
                // UTC+2 is taken as 20:00 UTC.
                DateTime utcDate = NormalizeToUtc(value);
                _utcDateOffset = utcDate - DateTime.UtcNow;
                if (Connected && _hardware.IsConnected)
                {
                    try
                    {
                        _hardware.ApplyUtcDate(utcDate, DriverSettings.SiteLatitude, DriverSettings.SiteLongitude, _logger);
                    }
                    catch (Exception ex)
                    {
                        // Keep the software value even if hardware IO fails.
                        _logger?.LogMessage("UTCDate.Set", "Apply to mount failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Utc is kept, Unspecified is relabelled without shifting the clock (22:00 stays 22:00),
        /// and Local is converted using the machine's time zone.
        /// </summary>
        private static DateTime NormalizeToUtc(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
            {
                return value;
            }

            // ASCOM says UTC; treat unspecified as UTC.
            if (value.Kind == DateTimeKind.Unspecified)
            {
                return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }

            return value.ToUniversalTime();
        }

        /// <summary>
        /// Validates coordinates against ASCOM ranges: RA [0,24] hours, Dec [-90,90] degrees.
        /// </summary>
        private static void ValidateEquatorialCoordinates(double rightAscensionHours, double declinationDegrees)
        {
            // The names in the exception are fixed strings, not the caller's own argument names.
            ValidateRightAscensionHours(rightAscensionHours, "rightAscensionHours");
            ValidateDeclinationDegrees(declinationDegrees, "declinationDegrees");
        }

        private static void ValidateRightAscensionHours(double rightAscensionHours, string propertyOrArgumentName)
        {
            // Both ends are inclusive, so 24.0 passes; NaN is rejected explicitly because every
            // comparison with it is false and it would pass the range test.
            if (double.IsNaN(rightAscensionHours) || double.IsInfinity(rightAscensionHours) || rightAscensionHours < 0.0 || rightAscensionHours > 24.0)
            {
                throw new InvalidValueException(propertyOrArgumentName, rightAscensionHours.ToString(CultureInfo.InvariantCulture), "0 to 24");
            }
        }

        private static void ValidateDeclinationDegrees(double declinationDegrees, string propertyOrArgumentName)
        {
            // Inclusive range, so exactly -90 and 90 pass.
            if (double.IsNaN(declinationDegrees) || double.IsInfinity(declinationDegrees) || declinationDegrees < -90.0 || declinationDegrees > 90.0)
            {
                throw new InvalidValueException(propertyOrArgumentName, declinationDegrees.ToString(CultureInfo.InvariantCulture), "-90 to 90");
            }
        }

        /// <summary>
        /// Hour angle (h) = LST - RA, normalized to [-12..12) hours. h &lt; 0 → pierWest, h &gt;= 0 → pierEast,
        /// matching the SideOfPier semantics used by DestinationSideOfPier.
        /// </summary>
        private static double NormalizeHourAngleHours(double hourAngleHours)
        {
            // Same reduction as the inline one in ComputeAltAzDegrees, giving [-12, 12): 12
            // becomes -12, -13 becomes 11 and 30 becomes 6.
            double h = hourAngleHours % 24.0;
            if (h >= 12.0)
            {
                h -= 24.0;
            }
            if (h < -12.0)
            {
                h += 24.0;
            }
            return h;
        }

        /// <summary>
        /// Stores target coords only; does NOT send them to the mount.
        /// </summary>
        private void SetTargetCoordinates(double rightAscensionHours, double declinationDegrees)
        {
            // Both values and both flags are set together, so a slew or sync always leaves a
            // complete target.
            _targetRightAscensionHours = rightAscensionHours;
            _targetDeclinationDegrees = declinationDegrees;
            _hasTargetRightAscension = true;
            _hasTargetDeclination = true;
        }

        public void Unpark()
        {
            LogCall("Unpark", null);
            EnsureConnected();
            // No park check, since unparking is the way out of the state EnsureNotParked blocks
            // on.
            _hardware.Unpark(DriverSettings.CmdUnpark, DriverSettings.CmdStatus, _logger);
        }

        public void AbortSlew()
        {
            LogCall("AbortSlew", null);
            EnsureConnected();
            EnsureNotParked();
            // Blocked while parked by EnsureNotParked, which refreshes status first.
            _hardware.AbortSlew(DriverSettings.CmdAbortSlew, _logger);
        }

        private void EnsureConnected()
        {
            // Requires both this instance's flag and the shared hardware's own state, so a
            // hardware layer that reports disconnected makes calls throw even while _connected is
            // still true.
            if (!Connected || !_hardware.IsConnected)
            {
                throw new NotConnectedException("Telescope is not connected.");
            }
        }

        private void EnsureNotParked()
        {
            // Goes through AtPark, so each check sends a status command and reflects the mount
            // now.
            if (AtPark)
            {
                throw new ParkedException("Telescope is parked.");
            }
        }

        #endregion
    }
}

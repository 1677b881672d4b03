/*
 * Exposes an in-process ASCOM telescope that holds no mount logic: every property and method
 * forwards to an ITelescopeV3 object living in a separate LocalServer process, reached through the
 * private Remote property. Connecting, or the first Action call, runs EnsureRemoteCreated. It
 * looks the server up in the Running Object Table or creates it by ProgID, and for up to 30
 * seconds it re-registers or launches the server executable and waits on a readiness event. Each
 * shim instance then registers itself once with the server, sending its process id and a
 * per-instance id. Starting and re-registering the server are serialized across processes by one
 * named mutex, and trace logging exists only when DriverSettings enables it.
 */
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BELLELIX.Ascom.Telescope
{
    /// <summary>
    /// COM-visible driver class; clients create it by this Guid and ProgId, so changing either
    /// breaks existing registrations. State is per instance: one remote reference, a connected flag
    /// and a one-time client registration flag.
    /// </summary>
    [Guid("836e1924-a67e-43ba-be16-d9f89ce6e48b")]
    [ProgId("ASCOM.BELLELIX.Telescope")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class Telescope : ITelescopeV3, IDisposable
    {
        /// <summary>
        /// Machine-wide mutex name (the Global prefix spans all sessions). StartLocalServerIfNeeded
        /// and EnsureLocalServerRegistered share it, so only one process at a time launches or
        /// registers the server.
        /// </summary>
        private const string LocalServerStartupMutexName = "Global\\BELLELIX.Ascom.Telescope.LocalServer.Startup";
        /// <summary>
        /// Returns a TraceLogger writing to a fresh per-process file, or null when the path cannot
        /// be built or the logger cannot be created. Callers therefore always use null-conditional
        /// calls, and a logging problem never stops the driver.
        /// </summary>
        private static TraceLogger CreateTraceLogger(string traceType)
        {
            try
            {
                string fileName = BuildTraceLogFilePath(traceType);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    try
                    {
                        return new TraceLogger(fileName, traceType);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Builds a unique trace file path under the local application data folder, with one
        /// subfolder per day. Returns null instead of throwing on any failure.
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

                // CreateDirectory does nothing when the folder already exists, so repeated calls
                // on the same day reuse it.
                string dir = Path.Combine(localAppData, "BELLELIX", "ASCOMTrace", DateTime.Now.ToString("yyyy-MM-dd"));
                Directory.CreateDirectory(dir);

                // Directory separators in the trace type become underscores so it stays a single
                // file-name segment; a null type becomes Trace.
                string sanitized = (traceType ?? "Trace").Replace(Path.DirectorySeparatorChar, '_').Replace(Path.AltDirectorySeparatorChar, '_');
                int pid = Process.GetCurrentProcess().Id;
                string stamp = DateTime.Now.ToString("HHmmssfff");
                // Example: trace type BELLELIX.TelescopeShim, process 4242 and local time
                // 09:30:15.123 give ASCOM.BELLELIX.TelescopeShim.4242.093015123 inside that day's
                // folder. The pid and millisecond stamp keep several clients and instances apart.
                return Path.Combine(dir, $"ASCOM.{sanitized}.{pid}.{stamp}");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// These fields identify this client in the RegisterClient action: the host process id,
        /// plus a 32-hex-digit GUID in N format that tells apart several driver instances loaded
        /// into the same process.
        /// </summary>
        private readonly int _clientPid = Process.GetCurrentProcess().Id;
        private readonly string _clientInstanceId = Guid.NewGuid().ToString("N");

        private TraceLogger _logger;
        /// <summary>
        /// Server-side telescope reference. It is null until EnsureRemoteCreated succeeds and again
        /// after ReleaseRemote, and every pass-through member reads it through Remote.
        /// </summary>
        private ITelescopeV3 _remote;
        /// <summary>
        /// Local connected state. It becomes true only after the server accepted Connected = true,
        /// and the getter reports this flag without asking the server.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Keeps RegisterClient to one successful send per instance; failed attempts leave it false
        /// so a later call retries.
        /// </summary>
        private bool _clientRegistered;

        /// <summary>
        /// Loads settings and optionally starts tracing. Each step swallows its exceptions, so
        /// creating the COM object never fails because of settings or log files; tracing simply
        /// stays off in that case.
        /// </summary>
        public Telescope()
        {
            try
            {
                DriverSettings.Load();
            }
            catch
            {
            }

            try
            {
                if (DriverSettings.TraceEnabled)
                {
                    // The logger is enabled explicitly after creation; a null result leaves
                    // tracing off without any message.
                    _logger = CreateTraceLogger("BELLELIX.TelescopeShim");
                    if (_logger != null)
                    {
                        _logger.Enabled = true;
                        _logger.LogMessage("Telescope", "Starting (shim)");
                    }
                }
            }
            catch
            {
                _logger = null;
            }
        }

        /// <summary>
        /// Called during COM registration of this assembly and delegates everything to
        /// DriverSettings.Register; the Type argument is not used.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            DriverSettings.Register();
        }

        /// <summary>
        /// Counterpart called during COM unregistration, delegating to DriverSettings.Unregister;
        /// the Type argument is again unused.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            DriverSettings.Unregister();
        }

        public bool Connected
        {
            get { return _connected; }
            set
            {
                // Setting the current value again does nothing, so repeated connects or
                // disconnects never reach the server.
                if (value == _connected)
                {
                    return;
                }

                if (value)
                {
                    // The connect order matters: get or create the remote, register this client (a
                    // no-op if creation already registered it), then connect the server. If any
                    // step throws, _connected stays false and the exception reaches the client.
                    EnsureRemoteCreated();
                    TryRegisterClientWithRemote();
                    _remote.Connected = true;
                    _connected = true;
                }
                else
                {
                    // Disconnect is best effort: errors from the server are swallowed, and the
                    // finally block always drops the COM reference and clears the flag, so the
                    // next connect builds a new remote.
                    try
                    {
                        if (_remote != null)
                        {
                            _remote.Connected = false;
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        ReleaseRemote();
                        _connected = false;
                    }
                }

                // Logs the resulting state; the guard keeps a logging failure from breaking
                // Connected.
                try { _logger?.LogMessage("Connected", _connected.ToString()); } catch { }
            }
        }

        public string Description { get { return "GOTO MX-HD series"; } }
        public string DriverInfo { get { return "ASCOM driver for GOTO MX-HD series telescope mounts."; } }
        public string DriverVersion { get { return "2.0.11"; } }
        public short InterfaceVersion { get { return 3; } }
        public string Name { get { return "MX-HD series Driver"; } }

        /// <summary>
        /// Builds a new list on every call, so a caller can modify it without affecting the driver.
        /// Action passes the names through to the server unchanged.
        /// </summary>
        public ArrayList SupportedActions
        {
            get
            {
                return new ArrayList
                {
                    "GetComPort",
                    "GetStatusBytes",
                    "GetStatusDecoded",
                    "GetVoltageVolts",
                    "GetClampClosed",
                    "AbortInProgress",
                    "PulseGuideTest",
                    "ShowControlPanel",
                };
            }
        }

        /// <summary>
        /// Refuses to open while connected, judged by the local flag. The form is modal and is
        /// disposed after it closes.
        /// </summary>
        public void SetupDialog()
        {
            if (Connected)
            {
                MessageBox.Show("Please disconnect before configuring the driver.", "MX-HD Telescope", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var f = new SetupDialogForm())
            {
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Makes _remote usable, or throws DriverException after about 30 seconds. It first does
        /// one quick lookup of a running server, then falls back to the retry loop; each call
        /// attempts at most one registration repair and one extra start.
        /// </summary>
        private void EnsureRemoteCreated()
        {
            if (_remote != null)
            {
                return;
            }

            try
            {
                // Looks up the running server in the Running Object Table by its ProgID. This
                // throws when no server is registered there, and the empty catch below then sends
                // control to the retry loop.
                object active = Marshal.GetActiveObject("ASCOM.BELLELIX.Telescope.Server");
                // Two shapes are accepted, with the activator tried first: an activator that hands
                // out a telescope object, or an active object that is the telescope itself.
                if (active is IMXHDServerActivator activator)
                {
                    object instance = activator.CreateTelescopeServer();
                    if (instance is ITelescopeV3 telescope)
                    {
                        _remote = telescope;
                        TryRegisterClientWithRemote();
                        try { _logger?.LogMessage("LocalServer", "Connected via ROT activator."); } catch { }
                        return;
                    }
                }

                if (active is ITelescopeV3 remoteTelescope)
                {
                    _remote = remoteTelescope;
                    TryRegisterClientWithRemote();
                    try { _logger?.LogMessage("LocalServer", "Connected via ROT active object."); } catch { }
                    return;
                }
            }
            catch
            {
            }

            // lastPhase, lastHr and lastException describe the latest failure for the final error
            // message. didTryStart and didTryRepair limit the costly recovery steps to once each
            // per call.
            Stopwatch sw = Stopwatch.StartNew();
            Exception lastException = null;
            string lastPhase = null;
            int lastHr = 0;
            bool didTryStart = false;
            bool didTryRepair = false;

            // Each pass tries the Running Object Table, then creation by ProgID, then recovery,
            // and then sleeps 200 ms. With instant failures that is about 150 passes in 30
            // seconds, and fewer when the waits inside recovery run.
            while (sw.ElapsedMilliseconds < 30000)
            {
                try
                {
                    lastPhase = "GetActiveObject(ROT)";
                    object active = Marshal.GetActiveObject("ASCOM.BELLELIX.Telescope.Server");
                    try
                    {
                        // Errors from the activator are swallowed here so the direct ITelescopeV3
                        // check below still runs on the same object.
                        if (active is IMXHDServerActivator activator)
                        {
                            object instance = activator.CreateTelescopeServer();
                            if (instance is ITelescopeV3 telescope)
                            {
                                _remote = telescope;
                                TryRegisterClientWithRemote();
                                try { _logger?.LogMessage("LocalServer", "Connected via ROT activator (retry loop)."); } catch { }
                                return;
                            }
                        }
                    }
                    catch
                    {
                    }

                    if (active is ITelescopeV3 remoteTelescope)
                    {
                        _remote = remoteTelescope;
                        TryRegisterClientWithRemote();
                        try { _logger?.LogMessage("LocalServer", "Connected via ROT active object (retry loop)."); } catch { }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Reached mainly when no server is in the Running Object Table. The HRESULT is
                    // kept for the checks further down.
                    lastException = ex;
                    try { lastHr = Marshal.GetHRForException(ex); } catch { }
                }

                try
                {
                    lastPhase = "TypeFromProgID";
                    // Passing false makes this return null instead of throwing when the ProgID is
                    // not registered, which selects the repair branch below.
                    Type serverType = Type.GetTypeFromProgID("ASCOM.BELLELIX.Telescope.Server", false);
                    if (serverType != null)
                    {
                        try
                        {
                            lastPhase = "CreateInstance";
                            // Activator.CreateInstance asks COM to activate the class, and COM may
                            // launch the server process to do so.
                            object instance = Activator.CreateInstance(serverType);
                            lastPhase = "QueryInterface(ITelescopeV3)";
                            // A created object without ITelescopeV3 leaves _remote null and is
                            // recorded as an InvalidCastException, so the loop tries again on the
                            // next pass.
                            _remote = instance as ITelescopeV3;
                            if (_remote == null)
                            {
                                var qiEx = new InvalidCastException("Created COM object does not support ITelescopeV3 (IID=" + typeof(ITelescopeV3).GUID.ToString("B") + ").");
                                lastException = qiEx;
                                try { _logger?.LogMessage("LocalServer", "QI failed: " + qiEx.Message); } catch { }
                            }
                            else
                            {
                                TryRegisterClientWithRemote();
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            lastException = ex;
                            try { lastHr = Marshal.GetHRForException(ex); } catch { }

                            // Repair runs at most once, and only when creation failed with
                            // 0x80040154 (class not registered). It re-registers the server,
                            // starts it and waits for it, then continues straight to the next pass
                            // without the 200 ms sleep.
                            if (!didTryRepair && lastHr == unchecked((int)0x80040154))
                            {
                                didTryRepair = true;
                                try
                                {
                                    EnsureLocalServerRegistered();
                                    StartLocalServerIfNeeded();
                                    WaitForLocalServerReady();
                                    try { _logger?.LogMessage("LocalServer", "Repaired LocalServer registration and started server after CreateInstance class-not-registered."); } catch { }
                                    continue;
                                }
                                catch (Exception repairEx)
                                {
                                    lastException = repairEx;
                                    try { lastHr = Marshal.GetHRForException(repairEx); } catch { }
                                }
                            }

                            // Any other creation failure, or a failed repair, is rethrown into the
                            // outer catch, which logs it with its phase and lets the loop go on.
                            throw;
                        }
                    }
                    else if (!didTryRepair)
                    {
                        didTryRepair = true;
                        try
                        {
                            EnsureLocalServerRegistered();
                            StartLocalServerIfNeeded();
                            WaitForLocalServerReady();
                            try { _logger?.LogMessage("LocalServer", "Repaired missing LocalServer COM registration."); } catch { }
                            continue;
                        }
                        catch (Exception repairEx)
                        {
                            lastException = repairEx;
                            try { lastHr = Marshal.GetHRForException(repairEx); } catch { }
                        }
                    }
                    else
                    {
                        // Reached when the ProgID is still missing after the single repair, so the
                        // final error names the unregistered ProgID.
                        lastException = new Exception("ProgID not registered: ASCOM.BELLELIX.Telescope.Server");
                    }
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    try
                    {
                        lastHr = Marshal.GetHRForException(ex);
                        _logger?.LogMessage("LocalServer", $"Create failed phase={lastPhase} hr=0x{lastHr:X8} {ex.GetType().Name}: {ex.Message}");
                    }
                    catch { }
                }

                // A single extra start attempt, made only after 2 seconds and only when the latest
                // recorded HRESULT is 0x80080005. Its errors are ignored, so the loop keeps
                // retrying until the deadline.
                if (!didTryStart && sw.ElapsedMilliseconds >= 2000 && lastHr == unchecked((int)0x80080005))
                {
                    didTryStart = true;
                    try
                    {
                        StartLocalServerIfNeeded();
                        WaitForLocalServerReady();
                    }
                    catch { }
                }

                Thread.Sleep(200);
            }

            // Process bitness goes into the error so a failure can be matched to the 32-bit or
            // 64-bit client that hit it.
            string bitness = Environment.Is64BitProcess ? "x64" : "x86";
            try
            {
                if (lastException != null)
                {
                    lastHr = Marshal.GetHRForException(lastException);
                }
            }
            catch { }

            // The message carries the phase, the HRESULT in hex and the last exception, which is
            // also attached as the inner exception.
            throw new DriverException($"Failed to connect to LocalServer (internal COM class not available). bitness={bitness} waitMs={30000} phase={lastPhase} hr=0x{lastHr:X8} last={(lastException == null ? "(null)" : lastException.GetType().Name + ": " + lastException.Message)}", lastException);
        }

        /// <summary>
        /// Sends RegisterClient with text such as 4242,&lt;32 hex digits&gt;, which is the pid
        /// followed by the instance id. The reply is ignored, and a failure is swallowed and
        /// retried on the next call because the flag stays false.
        /// </summary>
        private void TryRegisterClientWithRemote()
        {
            if (_clientRegistered)
            {
                return;
            }

            if (_remote == null)
            {
                return;
            }

            try
            {
                _remote.Action("RegisterClient", _clientPid.ToString() + "," + _clientInstanceId);
                _clientRegistered = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Launches the server executable in the background unless a process with its name is
        /// already running. The launch is not awaited; WaitForLocalServerReady handles readiness.
        /// </summary>
        private void StartLocalServerIfNeeded()
        {
            // Ensure only one process at a time tries to start the LocalServer.
            Mutex startupMutex = null;
            // The mutex is released only when this flag is true, because releasing a mutex this
            // thread does not own throws.
            bool hasStartupLock = false;
            try
            {
                startupMutex = new Mutex(false, LocalServerStartupMutexName);
                // Waits up to 15 seconds for whichever process holds the lock; a timeout or an
                // exception leaves the flag false.
                try { hasStartupLock = startupMutex.WaitOne(15000); } catch { hasStartupLock = false; }
            }
            catch
            {
            }

            try
            {
                // Without the lock the method returns quietly without starting anything, and the
                // caller's loop retries creation.
                if (!hasStartupLock)
                {
                    return;
                }

                // Best-effort de-dup: if already running, don't start again.
                try
                {
                    // The name is matched without the .exe extension, and a matching process in
                    // any session counts as already running.
                    Process[] existing = Process.GetProcessesByName("BELLELIX.Ascom.Telescope.LocalServer");
                    if (existing != null && existing.Length > 0)
                    {
                        foreach (Process p in existing)
                        {
                            p.Dispose();
                        }
                        return;
                    }
                }
                catch
                {
                }

                string exePath = GetLocalServerExePath();
                // A missing executable next to this assembly becomes a DriverException, which the
                // catch below wraps again.
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    throw new DriverException("LocalServer executable not found: " + (exePath ?? "(null)"));
                }

                // The -Embedding argument is the COM convention for a server started for
                // activation. No shell and no window are used, and the working directory is the
                // executable's folder.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "-Embedding",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
                };

                Process.Start(startInfo)?.Dispose();
                _logger?.LogMessage("LocalServer", "Started: " + exePath);
            }
            catch (Exception ex)
            {
                // Every failure, including the not-found case, surfaces as a DriverException
                // prefixed with Failed to start LocalServer.
                throw new DriverException("Failed to start LocalServer: " + ex.Message, ex);
            }
            finally
            {
                // Release comes before Dispose, and only when the lock was obtained. Both are
                // guarded so cleanup never replaces the original exception.
                try { if (hasStartupLock) startupMutex?.ReleaseMutex(); } catch { }
                try { startupMutex?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Runs the server executable with /regserver and waits for it, holding the same startup
        /// mutex so it cannot overlap a launch from another process. A launch failure, a 15-second
        /// timeout or a non-zero exit code becomes a DriverException.
        /// </summary>
        private void EnsureLocalServerRegistered()
        {
            Mutex startupMutex = null;
            bool hasStartupLock = false;
            try
            {
                startupMutex = new Mutex(false, LocalServerStartupMutexName);
                try { hasStartupLock = startupMutex.WaitOne(15000); } catch { hasStartupLock = false; }
            }
            catch
            {
            }

            try
            {
                // Without the lock this returns without error, and the caller carries on with its
                // start and wait steps.
                if (!hasStartupLock)
                {
                    return;
                }

                string exePath = GetLocalServerExePath();
                if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                {
                    throw new DriverException("LocalServer executable not found: " + (exePath ?? "(null)"));
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "/regserver",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                startInfo.WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty;
                using (Process regProcess = Process.Start(startInfo))
                {
                    if (regProcess == null)
                    {
                        throw new DriverException("Failed to launch LocalServer registration process.");
                    }

                    // WaitForExit(15000) returns false on timeout; the process is then killed,
                    // best effort, before throwing.
                    if (!regProcess.WaitForExit(15000))
                    {
                        try { regProcess.Kill(); } catch { }
                        throw new DriverException("Timed out while waiting for LocalServer registration to finish.");
                    }

                    // ExitCode is read only after the process has exited, and zero is taken as
                    // success.
                    if (regProcess.ExitCode != 0)
                    {
                        throw new DriverException("LocalServer registration exited with code " + regProcess.ExitCode + ".");
                    }
                }
            }
            catch (DriverException)
            {
                // DriverExceptions thrown above pass through unchanged; anything else is wrapped
                // once.
                throw;
            }
            catch (Exception ex)
            {
                throw new DriverException("Failed to repair LocalServer registration: " + ex.Message, ex);
            }
            finally
            {
                try { if (hasStartupLock) startupMutex?.ReleaseMutex(); } catch { }
                try { startupMutex?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Waits on a named manual-reset event that the server sets when ready. It opens the event
        /// if it exists, otherwise creates it unsignaled, and every error is swallowed.
        /// </summary>
        private void WaitForLocalServerReady()
        {
            try
            {
                bool createdNew;
                // The Local prefix puts the event in the current session's namespace, unlike the
                // Global mutex. createdNew true means nobody had opened the event yet, so the wait
                // is 3 seconds; an existing event gets up to 10 seconds. The WaitOne result is
                // ignored.
                using (var ev = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\BELLELIX.Ascom.Telescope.LocalServer.Ready", out createdNew))
                {
                    // Best-effort: wait briefly for the LocalServer to signal readiness.
                    // If it doesn't exist or isn't signaled, we'll still retry CreateInstance in the caller loop.
                    ev.WaitOne(createdNew ? 3000 : 10000);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The server executable is expected in the same folder as this assembly; returns null when
        /// that location cannot be read.
        /// </summary>
        private static string GetLocalServerExePath()
        {
            try
            {
                string shimDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrWhiteSpace(shimDir))
                {
                    return Path.Combine(shimDir, "BELLELIX.Ascom.Telescope.LocalServer.exe");
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Drops the COM reference. FinalReleaseComObject sets the runtime-callable wrapper's
        /// reference count to zero, so any other managed copy of this wrapper becomes unusable.
        /// _remote is cleared in finally whatever happens.
        /// </summary>
        private void ReleaseRemote()
        {
            try
            {
                if (_remote != null && Marshal.IsComObject(_remote))
                {
                    try
                    {
                        Marshal.FinalReleaseComObject(_remote);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _remote = null;
            }
        }

        /// <summary>
        /// Disconnects through the Connected setter only when connected, releases a remote that
        /// Action created without a connect, then disposes the logger. All errors are swallowed so
        /// Dispose does not throw.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_connected)
                {
                    try { Connected = false; } catch { }
                }
            }
            catch
            {
            }

            ReleaseRemote();

            try { _logger?.Dispose(); } catch { }
            _logger = null;
        }

        /// <summary>
        /// Single gate for the pass-through members. It throws NotConnectedException while no
        /// remote exists, so they fail until Connected is set true or Action has created the
        /// remote.
        /// </summary>
        private ITelescopeV3 Remote
        {
            get { return _remote ?? throw new NotConnectedException("LocalServer is not connected."); }
        }

        /// <summary>
        /// Each member from here on forwards to the server unchanged. Validation, units and
        /// exceptions all come from the server side, and COM errors reach the caller as raised.
        /// </summary>
        public AlignmentModes AlignmentMode => Remote.AlignmentMode;
        public double Altitude => Remote.Altitude;
        public double ApertureArea => Remote.ApertureArea;
        public double ApertureDiameter => Remote.ApertureDiameter;
        public bool AtHome => Remote.AtHome;
        public bool AtPark => Remote.AtPark;
        public double Azimuth => Remote.Azimuth;
        public bool CanFindHome => Remote.CanFindHome;
        public bool CanPark => Remote.CanPark;
        public bool CanPulseGuide => Remote.CanPulseGuide;
        public bool CanSetDeclinationRate => Remote.CanSetDeclinationRate;
        public bool CanSetGuideRates => Remote.CanSetGuideRates;
        public bool CanSetPark => Remote.CanSetPark;
        public bool CanSetPierSide => Remote.CanSetPierSide;
        public bool CanSetRightAscensionRate => Remote.CanSetRightAscensionRate;
        public bool CanSetTracking => Remote.CanSetTracking;
        public bool CanSlew => Remote.CanSlew;
        public bool CanSlewAltAz => Remote.CanSlewAltAz;
        public bool CanSlewAltAzAsync => Remote.CanSlewAltAzAsync;
        public bool CanSlewAsync => Remote.CanSlewAsync;
        public bool CanSync => Remote.CanSync;
        public bool CanSyncAltAz => Remote.CanSyncAltAz;
        public bool CanUnpark => Remote.CanUnpark;
        public double Declination => Remote.Declination;

        public double DeclinationRate
        {
            get => Remote.DeclinationRate;
            set => Remote.DeclinationRate = value;
        }

        public bool DoesRefraction
        {
            get => Remote.DoesRefraction;
            set => Remote.DoesRefraction = value;
        }

        public EquatorialCoordinateType EquatorialSystem => Remote.EquatorialSystem;
        public double FocalLength => Remote.FocalLength;

        public double GuideRateDeclination
        {
            get => Remote.GuideRateDeclination;
            set => Remote.GuideRateDeclination = value;
        }

        public double GuideRateRightAscension
        {
            get => Remote.GuideRateRightAscension;
            set => Remote.GuideRateRightAscension = value;
        }

        public bool IsPulseGuiding => Remote.IsPulseGuiding;
        public double RightAscension => Remote.RightAscension;

        public double RightAscensionRate
        {
            get => Remote.RightAscensionRate;
            set => Remote.RightAscensionRate = value;
        }

        public PierSide SideOfPier
        {
            get => Remote.SideOfPier;
            set => Remote.SideOfPier = value;
        }

        public double SiderealTime => Remote.SiderealTime;

        public double SiteElevation
        {
            get => Remote.SiteElevation;
            set => Remote.SiteElevation = value;
        }

        public double SiteLatitude
        {
            get => Remote.SiteLatitude;
            set => Remote.SiteLatitude = value;
        }

        public double SiteLongitude
        {
            get => Remote.SiteLongitude;
            set => Remote.SiteLongitude = value;
        }

        public bool Slewing => Remote.Slewing;

        public short SlewSettleTime
        {
            get => Remote.SlewSettleTime;
            set => Remote.SlewSettleTime = value;
        }

        public double TargetDeclination
        {
            get => Remote.TargetDeclination;
            set => Remote.TargetDeclination = value;
        }

        public double TargetRightAscension
        {
            get => Remote.TargetRightAscension;
            set => Remote.TargetRightAscension = value;
        }

        public bool Tracking
        {
            get => Remote.Tracking;
            set => Remote.Tracking = value;
        }

        public DriveRates TrackingRate
        {
            get => Remote.TrackingRate;
            set => Remote.TrackingRate = value;
        }

        public ITrackingRates TrackingRates => Remote.TrackingRates;

        public DateTime UTCDate
        {
            get => Remote.UTCDate;
            set => Remote.UTCDate = value;
        }

        /// <summary>
        /// Unlike the other members, Action creates the remote on demand, so actions can be sent
        /// before Connected is set. Creation also registers the client, and a creation failure
        /// throws DriverException.
        /// </summary>
        public string Action(string ActionName, string ActionParameters)
        {
            if (_remote == null)
            {
                EnsureRemoteCreated();
            }

            return Remote.Action(ActionName, ActionParameters);
        }

        /// <summary>
        /// The CommandBlind, CommandBool and CommandString methods pass the command text and Raw
        /// flag to the server unchanged.
        /// </summary>
        public void CommandBlind(string Command, bool Raw)
        {
            Remote.CommandBlind(Command, Raw);
        }

        public bool CommandBool(string Command, bool Raw)
        {
            return Remote.CommandBool(Command, Raw);
        }

        public string CommandString(string Command, bool Raw)
        {
            return Remote.CommandString(Command, Raw);
        }

        public void AbortSlew()
        {
            Remote.AbortSlew();
        }

        public IAxisRates AxisRates(TelescopeAxes Axis)
        {
            return Remote.AxisRates(Axis);
        }

        public bool CanMoveAxis(TelescopeAxes Axis)
        {
            return Remote.CanMoveAxis(Axis);
        }

        public PierSide DestinationSideOfPier(double RightAscension, double Declination)
        {
            return Remote.DestinationSideOfPier(RightAscension, Declination);
        }

        public void FindHome()
        {
            Remote.FindHome();
        }

        public void MoveAxis(TelescopeAxes Axis, double Rate)
        {
            Remote.MoveAxis(Axis, Rate);
        }

        public void Park()
        {
            Remote.Park();
        }

        public void PulseGuide(GuideDirections Direction, int Duration)
        {
            Remote.PulseGuide(Direction, Duration);
        }

        public void SetPark()
        {
            Remote.SetPark();
        }

        public void SlewToAltAz(double Azimuth, double Altitude)
        {
            Remote.SlewToAltAz(Azimuth, Altitude);
        }

        public void SlewToAltAzAsync(double Azimuth, double Altitude)
        {
            Remote.SlewToAltAzAsync(Azimuth, Altitude);
        }

        public void SlewToCoordinates(double RightAscension, double Declination)
        {
            Remote.SlewToCoordinates(RightAscension, Declination);
        }

        public void SlewToCoordinatesAsync(double RightAscension, double Declination)
        {
            Remote.SlewToCoordinatesAsync(RightAscension, Declination);
        }

        public void SlewToTarget()
        {
            Remote.SlewToTarget();
        }

        public void SlewToTargetAsync()
        {
            Remote.SlewToTargetAsync();
        }

        public void SyncToAltAz(double Azimuth, double Altitude)
        {
            Remote.SyncToAltAz(Azimuth, Altitude);
        }

        public void SyncToCoordinates(double RightAscension, double Declination)
        {
            Remote.SyncToCoordinates(RightAscension, Declination);
        }

        public void SyncToTarget()
        {
            Remote.SyncToTarget();
        }

        public void Unpark()
        {
            Remote.Unpark();
        }
    }

    /// <summary>
    /// COM interface the server can place in the Running Object Table to hand out telescope
    /// objects. Its Guid must equal the server's, or the is-check in EnsureRemoteCreated fails. It
    /// is IUnknown-based, so calls bind through the vtable in declaration order.
    /// </summary>
    [ComVisible(true)]
    [Guid("C2A91680-56C6-4AD0-9B47-9A94A7A0A89D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMXHDServerActivator
    {
        /// <summary>
        /// The result is marshalled as IDispatch and returned as object, which the caller then
        /// tests for ITelescopeV3.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateTelescopeServer();
    }
}

/*
 * Hosts the out-of-process telescope driver and also maintains its registry entries. Main loads
 * the trace flag first, then either runs one registration mode chosen by the first argument and
 * exits, or calls RunServer. RunServer initializes a single-threaded COM apartment, registers the
 * shared TelescopeClassFactory, signals a named ready event, and publishes an activator in the
 * running object table. It then pumps a Windows Forms message loop until an idle timer finds no
 * connected clients for long enough. Its finally block undoes those steps, guided by the static
 * cookies, before uninitializing COM.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ASCOM.BELLELIX.Def;
using Microsoft.Win32;
using Timer = System.Threading.Timer;

namespace BELLELIX.Ascom.Telescope.LocalServer
{
    internal static class Program
    {
        /// <summary>
        /// The class IDs come from the Guid attributes on the types, so the registry keys,
        /// CoRegisterClassObject and the running object table all use the same values as the
        /// compiled classes.
        /// </summary>
        private static readonly Guid CLSID_SharedShim = typeof(Telescope).GUID;
        private static readonly Guid CLSID_Telescope = typeof(TelescopeServer).GUID;
        private static readonly Guid CLSID_Activator = typeof(ServerActivator).GUID;
        /// <summary>
        /// Serializes log appends, since Log is called from the main thread, timer thread-pool
        /// callbacks and COM calls into the factory.
        /// </summary>
        private static readonly object _logSync = new object();

        private static readonly string ProgId_SharedShim = "ASCOM.BELLELIX.Telescope";
        private static readonly string ProgId_Telescope = "ASCOM.BELLELIX.Telescope.Server";
        private static readonly string FriendlyName_SharedShim = "GOTO MX-HD series";
        private static readonly string FriendlyName = "MX-HD series Driver (LocalServer)";

        /// <summary>
        /// Written as an empty subkey under the shim's Implemented Categories key in WriteShimKeys.
        /// </summary>
        private const string ManagedCategoryGuid = "{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}";
        /// <summary>
        /// Held for the server's lifetime so the named event stays open and signaled; disposed in
        /// RunServer's finally.
        /// </summary>
        private static EventWaitHandle s_readyEvent;
        private static object s_rotObject;
        /// <summary>
        /// Zero means nothing is registered in the running object table, which RevokeRotObject
        /// checks before revoking.
        /// </summary>
        private static int s_rotCookie;
        /// <summary>
        /// Set only after CoRegisterClassObject succeeds; zero tells the cleanup in RunServer that
        /// there is nothing to revoke.
        /// </summary>
        private static uint s_classObjectCookie;
        private static TelescopeClassFactory s_factory;
        /// <summary>
        /// Read once at startup; when false, Log returns before touching the file system.
        /// </summary>
        private static bool s_localServerTraceEnabled;
        /// <summary>
        /// Starts at -1 so the first idle tick always logs the count, because no real count can
        /// equal it.
        /// </summary>
        private static int s_lastConnectedClientCount = -1;
        /// <summary>
        /// When the client count was first seen at zero; null while clients are connected or before
        /// any zero tick.
        /// </summary>
        private static DateTime? s_zeroSinceUtc;

        // Production-safe idle handling:
        // - Keep short delay when we've seen connections.
        // - Keep longer window at startup to survive brief lifetime gaps if an EXE is reused.
        private const int IdleShutdownSeconds = 10;
        /// <summary>
        /// Applied while LocalServerState.HadAnyConnections is false, so a late first client gets
        /// sixty seconds instead of ten.
        /// </summary>
        private const int StartupIdleShutdownSeconds = 60;

        /// <summary>
        /// Matches the apartment-threaded CoInitializeEx in RunServer and the Windows Forms message
        /// loop, both of which need a single-threaded apartment on this thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Must come first: until the flag is loaded, Log drops every message, including the
            // start line below.
            InitializeLocalServerTraceSetting();
            SetupExceptionLogging();
            // A null argument array is logged as an empty list.
            Log("Start args=" + string.Join(" ", args ?? Array.Empty<string>()));

            // Self-diagnostic: write the exe path, version, and session id so deployments can be verified quickly.
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                string ver = asm.GetName().Version?.ToString() ?? "?";
                System.Diagnostics.Process proc = System.Diagnostics.Process.GetCurrentProcess();
                Log("Build ver=" + ver
                    + " location=" + asm.Location
                    + " pid=" + proc.Id.ToString()
                    + " session=" + proc.SessionId.ToString()
                    + " user=" + Environment.UserName
                    + " interactive=" + Environment.UserInteractive.ToString());
            }
            catch
            {
            }

            // Only the first argument is inspected, case-insensitively, with a slash or dash
            // prefix, so "-RegServer" registers, while a bare "regserver" or any other argument
            // falls through to run the server.
            if (args != null && args.Length > 0)
            {
                string arg = (args[0] ?? string.Empty).Trim();
                if (string.Equals(arg, "/regserver", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "-regserver", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Mode=regserver");
                    RegisterLocalServer();
                    return;
                }

                if (string.Equals(arg, "/regshim", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "-regshim", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Mode=regshim");
                    RegisterShimServer();
                    return;
                }

                if (string.Equals(arg, "/unregserver", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "-unregserver", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Mode=unregserver");
                    UnregisterLocalServer();
                    return;
                }

                if (string.Equals(arg, "/unregshim", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "-unregshim", StringComparison.OrdinalIgnoreCase))
                {
                    Log("Mode=unregshim");
                    UnregisterShimServer();
                    return;
                }
            }

            Log("Mode=runserver");
            RunServer();
        }

        /// <summary>
        /// Any failure loading DriverSettings leaves tracing off rather than stopping startup.
        /// </summary>
        private static void InitializeLocalServerTraceSetting()
        {
            try
            {
                DriverSettings.Load();
                s_localServerTraceEnabled = DriverSettings.TraceEnabled;
            }
            catch
            {
                s_localServerTraceEnabled = false;
            }
        }

        private static void RunServer()
        {
            Log("CoInitializeEx...");
            // Only negative HRESULTs abort; non-negative results, including the one reported when
            // the thread's apartment is already initialized, are accepted.
            int hrInit = CoInitializeEx(IntPtr.Zero, COINIT_APARTMENTTHREADED);
            if (hrInit < 0)
            {
                Marshal.ThrowExceptionForHR(hrInit);
            }

            // Declared outside the try so the finally can dispose them; the idle callback captures
            // them, creating hardExitTimer and clearing idleTimer.
            Timer idleTimer = null;
            Timer hardExitTimer = null;
            Timer proactiveGCTimer = null;
            try
            {
                // Enable Windows Forms rendering/styles early (before any UI is shown).
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                }
                catch
                {
                }

                try
                {
                    // The class factory is registered before the ready event is signaled, so a
                    // process waiting on that event can activate at once; the running object table
                    // entry comes last and its failure is only logged.
                    RegisterComClassObjects();
                    SignalReady();
                    RegisterRotObject();
                }
                catch (Exception ex)
                {
                    // Rethrown after logging, so RunServer's finally still revokes whatever was
                    // registered and uninitializes COM before the process ends with an unhandled
                    // exception.
                    try { Log("RegisterComClassObjects fatal: " + ex?.ToString()); } catch { }
                    throw;
                }
                Log("Server running, entering message loop.");

                // Keep the message loop after ACP closes. Exit only after a delay when no client remains connected.
                ApplicationContext ctx = new ApplicationContext();

                // Symmetric idle exit behavior between x86/x64.
                try
                {
                    // Runs on thread-pool threads once a second after a one-second delay; every
                    // step is wrapped so no exception can escape from a timer thread.
                    idleTimer = new Timer(_ =>
                        {
                            try
                            {
                                // If a client crashed/killed ACP without Disconnect(), clear stale leases.
                                try { SharedHardware.ReapDeadClients(); } catch { }

                                int connected = 0;
                                try { connected = LocalServerState.ConnectedClientCount; } catch { connected = 0; }

                                // If we've never had a single client connect, be patient (startup race).
                                bool hadAny = false;
                                try { hadAny = LocalServerState.HadAnyConnections; } catch { hadAny = false; }

                                // Recomputed on every tick, so once any client has connected the
                                // required idle time drops from 60 to 10 seconds.
                                int delaySec = hadAny ? IdleShutdownSeconds : StartupIdleShutdownSeconds;

                                // Logs only when the count changes, giving one line per transition
                                // instead of one per second.
                                if (connected != s_lastConnectedClientCount)
                                {
                                    s_lastConnectedClientCount = connected;
                                    Log("ConnectedClientCount=" + connected.ToString());
                                }

                                if (connected > 0)
                                {
                                    // Any connected client clears the idle start, so a later zero
                                    // count restarts the full delay.
                                    s_zeroSinceUtc = null;
                                    return;
                                }

                                // The first zero tick only records the time. Example: zero first
                                // seen at t=5 s with hadAny true, so shutdown begins on the first
                                // tick where at least 10 s have elapsed, around t=15 s.
                                if (s_zeroSinceUtc == null)
                                {
                                    s_zeroSinceUtc = DateTime.UtcNow;
                                    Log("IdleExit begin (ConnectedClientCount=0).");
                                    return;
                                }

                                // Fractional seconds count: 9.9 s elapsed against a 10 s delay
                                // still returns and waits for the next tick.
                                if ((DateTime.UtcNow - s_zeroSinceUtc.Value).TotalSeconds < delaySec)
                                {
                                    return;
                                }

                                Log("IdleExit now (no connected clients for " + delaySec.ToString() + "s). hadAnyConnections=" + (hadAny ? "1" : "0"));
                                // Disposing the idle timer stops further ticks, so the shutdown
                                // steps below start only once.
                                try { idleTimer?.Dispose(); } catch { }
                                idleTimer = null;

                                // First try a clean shutdown.
                                try { Application.Exit(); } catch { }

                                // If the UI thread is stuck (e.g., inside a long exception loop), do a hard exit as a last resort.
                                try
                                {
                                    // Created once as a one-shot firing 3000 ms later; it rechecks
                                    // the client count, so a client that connected in those three
                                    // seconds prevents the forced exit.
                                    if (hardExitTimer == null)
                                    {
                                        hardExitTimer = new Timer(__ =>
                                        {
                                            try
                                            {
                                                int c = 0;
                                                try { c = LocalServerState.ConnectedClientCount; } catch { c = 0; }
                                                if (c == 0)
                                                {
                                                    // Ends the process whether or not the message loop
                                                    // has returned.
                                                    Environment.Exit(0);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }, null, 3000, Timeout.Infinite);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            catch
                            {
                            }
                        },
                        null,
                        1000,
                        1000);
                }
                catch
                {
                }

                // Periodic GC every 60 seconds while clients are connected.
                try
                {
                    // Fires first 60 s after start, then every 60 s, and does nothing while no
                    // client is connected; waiting for pending finalizers lets objects found
                    // unreachable by the collection finish finalizing before the callback ends.
                    proactiveGCTimer = new Timer(_ =>
                    {
                        try
                        {
                            int c = 0;
                            try { c = LocalServerState.ConnectedClientCount; } catch { c = 0; }
                            if (c > 0)
                            {
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                            }
                        }
                        catch { }
                    }, null, 60000, 60000);
                }
                catch { }

                // Blocks until Application.Exit ends the loop; the finally runs after that.
                Application.Run(ctx);
            }
            finally
            {
                // Timers are disposed first so no callback races the teardown; COM registrations
                // are revoked next, and CoUninitialize comes last because the revoke calls need
                // the apartment still initialized.
                try { idleTimer?.Dispose(); } catch { }
                try { hardExitTimer?.Dispose(); } catch { }
                try { proactiveGCTimer?.Dispose(); } catch { }
                try { s_readyEvent?.Dispose(); } catch { }
                s_readyEvent = null;

                try { RevokeRotObject(); } catch { }

                try
                {
                    if (s_classObjectCookie != 0)
                    {
                        try
                        {
                            int hrRevoke = CoRevokeClassObject(s_classObjectCookie);
                            Log("CoRevokeClassObject hr=0x" + hrRevoke.ToString("X8") + " cookie=" + s_classObjectCookie.ToString());
                        }
                        catch
                        {
                        }
                        // Zeroed so the cookie is never treated as a live registration again.
                        s_classObjectCookie = 0;
                    }
                }
                catch
                {
                }

                try { CoUninitialize(); } catch { }
            }
        }

        /// <summary>
        /// Publishes a ServerActivator in the running object table under the telescope class ID. A
        /// failed HRESULT is only logged, and the returned cookie is stored as-is for
        /// RevokeRotObject; s_rotObject keeps the managed object referenced.
        /// </summary>
        private static void RegisterRotObject()
        {
            try
            {
                s_rotObject = new ServerActivator();
                IntPtr pUnk = Marshal.GetIUnknownForObject(s_rotObject);
                try
                {
                    Guid clsid = CLSID_Telescope;
                    int hr = RegisterActiveObject(pUnk, ref clsid, ACTIVEOBJECT_STRONG, out s_rotCookie);
                    Log("ROT RegisterActiveObject hr=0x" + hr.ToString("X8") + " cookie=" + s_rotCookie.ToString());
                }
                finally
                {
                    // The pointer from GetIUnknownForObject carries a reference owned by this
                    // method; the running object table keeps the one it took during registration.
                    try { Marshal.Release(pUnk); } catch { }
                }
            }
            catch (Exception ex)
            {
                Log("ROT registration failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Revokes only when a cookie was recorded, then zeroes it; s_rotObject is dropped in the
        /// finally even if revocation throws.
        /// </summary>
        private static void RevokeRotObject()
        {
            try
            {
                if (s_rotCookie != 0)
                {
                    int hr = RevokeActiveObject(s_rotCookie, IntPtr.Zero);
                    Log("ROT RevokeActiveObject hr=0x" + hr.ToString("X8") + " cookie=" + s_rotCookie.ToString());
                    s_rotCookie = 0;
                }
            }
            catch
            {
            }
            finally
            {
                s_rotObject = null;
            }
        }

        /// <summary>
        /// Creates or opens a manual-reset event in the session-local namespace and sets it, so it
        /// stays signaled for every waiter until the handle is closed at shutdown. createdNew is
        /// false when another process created it first. Failure is logged but does not stop the
        /// server.
        /// </summary>
        private static void SignalReady()
        {
            try
            {
                bool createdNew;
                s_readyEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\BELLELIX.Ascom.Telescope.LocalServer.Ready", out createdNew);
                s_readyEvent.Set();
                Log("ReadyEvent signaled (createdNew=" + (createdNew ? "1" : "0") + ").");
            }
            catch (Exception ex)
            {
                Log("ReadyEvent failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Registers s_factory as the multiple-use class object for CLSID_Telescope in the
        /// local-server context, so one registration serves every activation while the process
        /// runs. Failures are logged and rethrown, which aborts RunServer.
        /// </summary>
        private static void RegisterComClassObjects()
        {
            Log("Registering COM class object (CoRegisterClassObject)...");

            try
            {
                Log("Server bitness=" + (Environment.Is64BitProcess ? "x64" : "x86") + " thread=" + Thread.CurrentThread.ManagedThreadId.ToString() + " clsid=" + CLSID_Telescope.ToString("B") + " progid=" + ProgId_Telescope);
            }
            catch
            {
            }

            // Keep the factory alive. If the factory gets GC'ed, the CF pointer can become stale
            // and ACP will show an access violation without any managed log.
            try
            {
                if (s_factory == null)
                {
                    s_factory = new TelescopeClassFactory();
                }

                // The interface pointer returned here holds a reference owned by this method;
                // CoRegisterClassObject takes its own, so the local one is released in the
                // finally.
                IntPtr pFactory = Marshal.GetComInterfaceForObject(s_factory, typeof(IClassFactory));
                try
                {
                    uint cookie;
                    Guid clsid = CLSID_Telescope;
                    int hr = CoRegisterClassObject(ref clsid, pFactory, CLSCTX_LOCAL_SERVER, REGCLS_MULTIPLEUSE, out cookie);
                    Log("CoRegisterClassObject hr=0x" + hr.ToString("X8") + " cookie=" + cookie.ToString());
                    if (hr < 0)
                    {
                        // Throwing before the cookie is stored leaves s_classObjectCookie at zero,
                        // so cleanup will not try to revoke.
                        Marshal.ThrowExceptionForHR(hr);
                    }
                    s_classObjectCookie = cookie;
                }
                finally
                {
                    try { Marshal.Release(pFactory); } catch { }
                }
            }
            catch (Exception ex)
            {
                Log("CoRegisterClassObject exception: " + ex.GetType().Name + ": " + ex.Message);
                throw;
            }

            Log("COM class object registered.");
        }

        /// <summary>
        /// Registers the out-of-process server in both the 32-bit and 64-bit registry views, so
        /// clients of either bitness resolve the same LocalServer32 entry; a DriverSettings
        /// registration failure is ignored.
        /// </summary>
        private static void RegisterLocalServer()
        {
            // Ensure the per-driver Settings key exists (Choose COM Port + behavior toggles).
            try
            {
                BELLELIX.Ascom.Telescope.DriverSettings.Register();
            }
            catch
            {
            }

            // Quoted so a path containing spaces stays a single command in LocalServer32.
            string exePath = Quote(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Log("Register exe=" + exePath);
            RegisterComForView(RegistryView.Registry32, exePath);
            RegisterComForView(RegistryView.Registry64, exePath);
        }

        /// <summary>
        /// Writes the in-process entries for the companion assembly into both registry views, after
        /// the same settings-key attempt as RegisterLocalServer.
        /// </summary>
        private static void RegisterShimServer()
        {
            // Ensure the per-driver Settings key exists (Choose COM Port + behavior toggles).
            try
            {
                BELLELIX.Ascom.Telescope.DriverSettings.Register();
            }
            catch
            {
            }

            Log("Register shim");
            RegisterShimForView(RegistryView.Registry32);
            RegisterShimForView(RegistryView.Registry64);
        }

        /// <summary>
        /// Unlike UnregisterShimServer, this also removes the driver settings through
        /// DriverSettings.Unregister.
        /// </summary>
        private static void UnregisterLocalServer()
        {
            try
            {
                BELLELIX.Ascom.Telescope.DriverSettings.Unregister();
            }
            catch
            {
            }

            Log("Unregister");
            UnregisterComForView(RegistryView.Registry32);
            UnregisterComForView(RegistryView.Registry64);
        }

        private static void UnregisterShimServer()
        {
            Log("Unregister shim");
            UnregisterShimForView(RegistryView.Registry32);
            UnregisterShimForView(RegistryView.Registry64);
        }

        /// <summary>
        /// Tries machine-wide Software\Classes first and moves to the current user's classes only
        /// when an exception is thrown; a null subkey from the machine hive ends the method with
        /// nothing written. An exception partway through WriteComKeys also leads to the per-user
        /// write, whose own failure is logged and sets the exit code to 1.
        /// </summary>
        private static void RegisterComForView(RegistryView view, string exePathQuoted)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey classes = hklm.OpenSubKey(@"Software\Classes", true))
                {
                    if (classes == null)
                    {
                        return;
                    }
                    WriteComKeys(classes, exePathQuoted);
                }
            }
            catch
            {
                try
                {
                    using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    using (RegistryKey classes = hkcu.CreateSubKey(@"Software\Classes"))
                    {
                        if (classes == null)
                        {
                            return;
                        }
                        WriteComKeys(classes, exePathQuoted);
                    }
                }
                catch (Exception ex)
                {
                    // Neither hive took the keys: logged, and the process exits with failure.
                    Log("Register failed: " + ex.Message);
                    Environment.ExitCode = 1;
                }
            }
        }

        /// <summary>
        /// Same machine-then-user order as RegisterComForView, applied to the shim keys.
        /// </summary>
        private static void RegisterShimForView(RegistryView view)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey classes = hklm.OpenSubKey(@"Software\Classes", true))
                {
                    if (classes == null)
                    {
                        return;
                    }
                    WriteShimKeys(classes);
                }
            }
            catch
            {
                try
                {
                    using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    using (RegistryKey classes = hkcu.CreateSubKey(@"Software\Classes"))
                    {
                        if (classes == null)
                        {
                            return;
                        }
                        WriteShimKeys(classes);
                    }
                }
                catch (Exception ex)
                {
                    // Neither hive took the keys: logged, and the process exits with failure.
                    Log("Register shim failed: " + ex.Message);
                    Environment.ExitCode = 1;
                }
            }
        }

        /// <summary>
        /// Deletes from the machine-wide classes key; the current user's key is tried only when
        /// that throws.
        /// </summary>
        private static void UnregisterComForView(RegistryView view)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey classes = hklm.OpenSubKey(@"Software\Classes", true))
                {
                    if (classes != null)
                    {
                        DeleteComKeys(classes);
                    }
                }
            }
            catch
            {
                try
                {
                    using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    using (RegistryKey classes = hkcu.OpenSubKey(@"Software\Classes", true))
                    {
                        if (classes != null)
                        {
                            DeleteComKeys(classes);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Mirrors UnregisterComForView for the shim keys.
        /// </summary>
        private static void UnregisterShimForView(RegistryView view)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey classes = hklm.OpenSubKey(@"Software\Classes", true))
                {
                    if (classes != null)
                    {
                        DeleteShimKeys(classes);
                    }
                }
            }
            catch
            {
                try
                {
                    using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                    using (RegistryKey classes = hkcu.OpenSubKey(@"Software\Classes", true))
                    {
                        if (classes != null)
                        {
                            DeleteShimKeys(classes);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes the ProgID pointing to the class ID, the class ID with its LocalServer32 command
        /// line, and two AppID entries: one keyed by the class ID and one keyed by the executable's
        /// file name pointing back to it. The class ID is braced and upper-cased, the form used in
        /// every key name and value here.
        /// </summary>
        private static void WriteComKeys(RegistryKey classesRoot, string exePathQuoted)
        {
            string clsid = "{" + CLSID_Telescope.ToString().ToUpperInvariant() + "}";
            // File name only, without directory, used as the key name under AppID.
            string exeName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // The ProgID, CLSID and LocalServer32 writes are unguarded, so a failure propagates to
            // the caller and triggers its per-user attempt; the AppID writes below swallow their
            // errors.
            using (RegistryKey progIdKey = classesRoot.CreateSubKey(ProgId_Telescope))
            {
                progIdKey.SetValue(null, FriendlyName);
                using (RegistryKey progIdClsid = progIdKey.CreateSubKey("CLSID"))
                {
                    progIdClsid.SetValue(null, clsid);
                }
            }

            using (RegistryKey clsidKey = classesRoot.CreateSubKey("CLSID\\" + clsid))
            {
                clsidKey.SetValue(null, FriendlyName);

                // Use AppID + RunAs to avoid DCOM activation surprises in interactive sessions.
                try { clsidKey.SetValue("AppID", clsid); } catch { }

                using (RegistryKey progIdKey = clsidKey.CreateSubKey("ProgID"))
                {
                    progIdKey.SetValue(null, ProgId_Telescope);
                }

                // Avoid InprocServer32 to prevent ACP from preferring an older in-process factory.
                try { clsidKey.DeleteSubKeyTree("InprocServer32", false); } catch { }

                using (RegistryKey localServerKey = clsidKey.CreateSubKey("LocalServer32"))
                {
                    localServerKey.SetValue(null, exePathQuoted);
                }
            }

            try
            {
                using (RegistryKey appIdKey = classesRoot.CreateSubKey("AppID\\" + clsid))
                {
                    appIdKey.SetValue(null, FriendlyName);
                    appIdKey.SetValue("RunAs", "Interactive User");
                }
            }
            catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(exeName))
                {
                    using (RegistryKey exeApp = classesRoot.CreateSubKey("AppID\\" + exeName))
                    {
                        exeApp.SetValue("AppID", clsid);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Registers the companion assembly as a managed in-process COM server: mscoree.dll is the
        /// InprocServer32 entry, and Class, Assembly, RuntimeVersion and CodeBase tell the runtime
        /// which type to load and from where. Nothing is written when the DLL is absent from the
        /// executable's directory.
        /// </summary>
        private static void WriteShimKeys(RegistryKey classesRoot)
        {
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BELLELIX.Ascom.Telescope.dll");
            if (!System.IO.File.Exists(path))
            {
                Log("WriteShimKeys skipped: DLL missing at " + path);
                return;
            }

            // The shim registration must stay aligned with the referenced assembly that the shim loads.
            var shimAsm = typeof(Telescope).Assembly;
            string version = shimAsm.GetName().Version?.ToString() ?? "1.0.0.0";
            string clsid = "{" + CLSID_SharedShim.ToString().ToUpperInvariant() + "}";
            // A file URI built from the absolute path, the form the CodeBase value takes.
            string codebase = new Uri(path).AbsoluteUri;
            string assemblyName = "BELLELIX.Ascom.Telescope, Version=" + version + ", Culture=neutral, PublicKeyToken=null";
            string className = typeof(Telescope).FullName;
            // The runtime version string recorded in the shim assembly's metadata.
            string runtimeVersion = shimAsm.ImageRuntimeVersion;

            using (RegistryKey progIdKey = classesRoot.CreateSubKey(ProgId_SharedShim))
            {
                progIdKey.SetValue(null, FriendlyName_SharedShim);
                using (RegistryKey progIdClsid = progIdKey.CreateSubKey("CLSID"))
                {
                    progIdClsid.SetValue(null, clsid);
                }
            }

            using (RegistryKey clsidKey = classesRoot.CreateSubKey("CLSID\\" + clsid))
            {
                clsidKey.SetValue(null, FriendlyName_SharedShim);
                using (RegistryKey progIdKey = clsidKey.CreateSubKey("ProgId"))
                {
                    progIdKey.SetValue(null, ProgId_SharedShim);
                }

                // ACP/Platform recognizes "managed ASCOM driver" entries via this category.
                using (RegistryKey cat = clsidKey.CreateSubKey("Implemented Categories\\" + ManagedCategoryGuid))
                {
                }

                // ThreadingModel Both lets the object be created in either apartment type.
                using (RegistryKey inprocKey = clsidKey.CreateSubKey("InprocServer32"))
                {
                    inprocKey.SetValue(null, "mscoree.dll");
                    inprocKey.SetValue("ThreadingModel", "Both");
                    inprocKey.SetValue("Class", className);
                    inprocKey.SetValue("Assembly", assemblyName);
                    inprocKey.SetValue("RuntimeVersion", runtimeVersion);
                    inprocKey.SetValue("CodeBase", codebase);

                    // Version-specific values help leftover CLR launch bits avoid version ambiguity.
                    using (RegistryKey verKey = inprocKey.CreateSubKey(version))
                    {
                        verKey.SetValue("Class", className);
                        verKey.SetValue("Assembly", assemblyName);
                        verKey.SetValue("RuntimeVersion", runtimeVersion);
                        verKey.SetValue("CodeBase", codebase);
                    }
                }
            }
        }

        /// <summary>
        /// Each deletion is independent and ignores a missing key, so unregistering twice, or after
        /// a partial registration, removes whatever remains without failing.
        /// </summary>
        private static void DeleteComKeys(RegistryKey classesRoot)
        {
            string clsid = "{" + CLSID_Telescope.ToString().ToUpperInvariant() + "}";
            string exeName = System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            try { classesRoot.DeleteSubKeyTree(ProgId_Telescope, false); } catch { }
            try { classesRoot.DeleteSubKeyTree("CLSID\\" + clsid, false); } catch { }
            try { classesRoot.DeleteSubKeyTree("AppID\\" + clsid, false); } catch { }
            try { if (!string.IsNullOrWhiteSpace(exeName)) classesRoot.DeleteSubKeyTree("AppID\\" + exeName, false); } catch { }
        }

        /// <summary>
        /// Removes only the ProgID and CLSID trees, which together hold every key WriteShimKeys
        /// creates.
        /// </summary>
        private static void DeleteShimKeys(RegistryKey classesRoot)
        {
            string clsid = "{" + CLSID_SharedShim.ToString().ToUpperInvariant() + "}";
            try { classesRoot.DeleteSubKeyTree(ProgId_SharedShim, false); } catch { }
            try { classesRoot.DeleteSubKeyTree("CLSID\\" + clsid, false); } catch { }
        }

        /// <summary>
        /// Wraps a path in double quotes unless it already starts and ends with one; null or
        /// whitespace yields a pair of empty quotes. Example: C:\Program Files\x.exe becomes
        /// "C:\Program Files\x.exe".
        /// </summary>
        private static string Quote(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "\"\"";
            }
            if (path.StartsWith("\"", StringComparison.Ordinal) && path.EndsWith("\"", StringComparison.Ordinal))
            {
                return path;
            }
            return "\"" + path + "\"";
        }

        /// <summary>
        /// Evaluated on every Log call. Uses a folder under local application data, falls back to
        /// the temp folder when that cannot be created, and returns null when both fail, which
        /// makes Log skip writing.
        /// </summary>
        private static string LogPath
        {
            get
            {
                try
                {
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELLELIX");
                    System.IO.Directory.CreateDirectory(dir);
                    return System.IO.Path.Combine(dir, "LocalServer.log");
                }
                catch
                {
                    try
                    {
                        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BELLELIX");
                        System.IO.Directory.CreateDirectory(dir);
                        return System.IO.Path.Combine(dir, "LocalServer.log");
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Routes unhandled exceptions and process exit to the log; both handlers go through Log,
        /// so they write only when tracing is on.
        /// </summary>
        private static void SetupExceptionLogging()
        {
            try
            {
                AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e)
                {
                    try
                    {
                        Log("UnhandledException: " + (e.ExceptionObject as Exception)?.ToString());
                    }
                    catch
                    {
                    }
                };

                AppDomain.CurrentDomain.ProcessExit += delegate (object sender, EventArgs e)
                {
                    try
                    {
                        Log("ProcessExit");
                    }
                    catch
                    {
                    }
                };
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lets other classes, such as the class factory, use the private logger under the same
        /// tracing gate.
        /// </summary>
        internal static void LogPublic(string message)
        {
            Log(message);
        }

        /// <summary>
        /// Appends one line per message, prefixed with a local timestamp to the millisecond; the
        /// lock keeps concurrent lines from interleaving, and I/O errors are swallowed so logging
        /// never breaks a caller.
        /// </summary>
        private static void Log(string message)
        {
            if (!s_localServerTraceEnabled)
            {
                return;
            }

            string path = LogPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            lock (_logSync)
            {
                try
                {
                    System.IO.File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Flag values passed to the ole32 calls: apartment-threaded initialization, local-server
        /// activation context and multiple-use registration.
        /// </summary>
        private const uint COINIT_APARTMENTTHREADED = 0x2;
        private const uint CLSCTX_LOCAL_SERVER = 0x4;
        private const uint REGCLS_MULTIPLEUSE = 0x1;

        [DllImport("ole32.dll")]
        private static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);

        [DllImport("ole32.dll")]
        private static extern void CoUninitialize();

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid rclsid, IntPtr pUnk, uint dwClsContext, uint flags, out uint lpdwRegister);

        [DllImport("ole32.dll")]
        private static extern int CoRevokeClassObject(uint dwRegister);

        // Running Object Table (ROT) registration.
        // For LocalServer32 activations, ACP may rely on ROT even if class objects are registered.
        private const int ACTIVEOBJECT_STRONG = 0;

        [DllImport("oleaut32.dll")]
        private static extern int RegisterActiveObject(IntPtr pUnk, ref Guid rclsid, int dwFlags, out int pdwRegister);

        [DllImport("oleaut32.dll")]
        private static extern int RevokeActiveObject(int dwRegister, IntPtr pvReserved);
        
    }
}

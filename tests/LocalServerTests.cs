/*
 * The local server program run as a process, as an installer or COM would run it: the four
 * registration modes and a server run that ends by itself after its idle time.
 */
using System;
using System.Diagnostics;
using System.IO;
using BELLELIX.Ascom.Telescope;
using Microsoft.Win32;
using Xunit;

namespace BELLELIX.Tests
{
    public class LocalServerTests
    {
        /// <summary>
        /// The CLSID that /regserver writes under the ProgID, LocalServer32 and both AppID keys,
        /// and that /unregserver removes; ShimClsid below is the one /regshim writes under
        /// InprocServer32.
        /// </summary>
        private const string ServerClsid = "{7D3C9C4A-29C0-4B85-8A2F-0B7F31D1AA1D}";
        private const string ShimClsid = "{836E1924-A67E-43BA-BE16-D9F89CE6E48B}";
        /// <summary>
        /// The driver's profile key lives only under the current user, so the tests open it there
        /// directly and not through OpenClasses.
        /// </summary>
        private const string ProfileKey = @"Software\ASCOM\Telescope Drivers\" + DriverSettings.DriverId;

        /// <summary>
        /// The server exe is expected beside the test assembly; this exact path, in quotes, is also
        /// the value LocalServer32 must hold.
        /// </summary>
        private static readonly string ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BELLELIX.Ascom.Telescope.LocalServer.exe");

        /// <summary>
        /// Runs the server exe under Mono and returns its exit code, or -1 when it has not ended in time.
        /// </summary>
        internal static int RunServer(string args, int timeoutMs)
        {
            // The exe path is quoted so a base directory with spaces stays one argument to mono.
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + ExePath + "\" " + args) { UseShellExecute = false }))
            {
                // A run that outlives timeoutMs is killed so it cannot linger after the test, and
                // -1 never matches the expected exit code 0.
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    return -1;
                }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// The machine's classes key, or the current user's where the server fell back to it.
        /// </summary>
        private static RegistryKey OpenClasses(string subKey)
        {
            // Falls back to the current user's hive only when the machine key is absent; a null
            // from both hives is what the unregister asserts expect.
            return Registry.LocalMachine.OpenSubKey(@"Software\Classes\" + subKey) ?? Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + subKey);
        }

        [Fact]
        public void RegServerWritesTheServerKeysAndUnregServerRemovesThem()
        {
            // Registration must exit with 0 within 30 s before any key is checked.
            Assert.Equal(0, RunServer("/regserver", 30000));
            using (RegistryKey progId = OpenClasses(@"ASCOM.BELLELIX.Telescope.Server\CLSID"))
            using (RegistryKey localServer = OpenClasses(@"CLSID\" + ServerClsid + @"\LocalServer32"))
            using (RegistryKey appId = OpenClasses(@"AppID\" + ServerClsid))
            using (RegistryKey exeAppId = OpenClasses(@"AppID\BELLELIX.Ascom.Telescope.LocalServer.exe"))
            using (RegistryKey profile = Registry.CurrentUser.OpenSubKey(ProfileKey))
            {
                // A null value name reads the key's default value.
                Assert.Equal(ServerClsid, progId.GetValue(null));
                Assert.Equal("\"" + ExePath + "\"", localServer.GetValue(null));
                Assert.Equal("Interactive User", appId.GetValue("RunAs"));
                Assert.Equal(ServerClsid, exeAppId.GetValue("AppID"));
                Assert.Equal(DriverSettings.DriverDescription, profile.GetValue(null));
            }

            Assert.Equal(0, RunServer("/unregserver", 30000));
            // After /unregserver every key is gone from both hives, since OpenClasses looks in
            // each.
            Assert.Null(OpenClasses("ASCOM.BELLELIX.Telescope.Server"));
            Assert.Null(OpenClasses(@"CLSID\" + ServerClsid));
            Assert.Null(OpenClasses(@"AppID\" + ServerClsid));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ProfileKey));
        }

        [Fact]
        public void RegShimWritesTheInprocKeysAndUnregShimRemovesThem()
        {
            Assert.Equal(0, RunServer("/regshim", 30000));
            using (RegistryKey inproc = OpenClasses(@"CLSID\" + ShimClsid + @"\InprocServer32"))
            using (RegistryKey progId = OpenClasses(@"ASCOM.BELLELIX.Telescope\CLSID"))
            {
                Assert.Equal("BELLELIX.Ascom.Telescope.Telescope", inproc.GetValue("Class"));
                // CodeBase must be the file URI of the driver dll in the same folder.
                Assert.Equal(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BELLELIX.Ascom.Telescope.dll")).AbsoluteUri, inproc.GetValue("CodeBase"));
                Assert.Equal(ShimClsid, progId.GetValue(null));
            }

            Assert.Equal(0, RunServer("/unregshim", 30000));
            Assert.Null(OpenClasses(@"CLSID\" + ShimClsid));
            Assert.Null(OpenClasses("ASCOM.BELLELIX.Telescope"));
        }

        [Fact]
        public void ServerWithNoClientEndsByItselfAfterItsIdleTime()
        {
            // Tracing is switched on and saved before the run so the separate server process
            // writes the log lines asserted below.
            DriverSettings.Load();
            DriverSettings.TraceEnabled = true;
            DriverSettings.Save();
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELLELIX", "LocalServer.log");
            try
            {
                // Removing the old log means every line checked afterwards comes from this run.
                File.Delete(log);
                var sw = Stopwatch.StartNew();

                // An empty argument string is a plain server run; it must exit with 0 by itself
                // within 90 s.
                Assert.Equal(0, RunServer(string.Empty, 90000));

                // A run shorter than 60 s would mean it quit before its 60 s idle time, as the log
                // line below also names.
                Assert.InRange(sw.Elapsed.TotalSeconds, 60, 90);
                string text = File.ReadAllText(log);
                Assert.Contains("CoRegisterClassObject hr=0x00000000", text);
                Assert.Contains("ROT RegisterActiveObject hr=0x00000000", text);
                Assert.Contains("Server running, entering message loop.", text);
                Assert.Contains("IdleExit now (no connected clients for 60s)", text);
            }
            finally
            {
                // The finally restores tracing off even when an assert fails, so later runs stay
                // quiet.
                DriverSettings.TraceEnabled = false;
                DriverSettings.Save();
            }
        }
    }
}

/*
 * The control panel: the ShowControlPanel action starts the control-panel program found beside the
 * driver. Mono reports every program it runs under the name mono-sgen, so the panel's process is
 * found here by its command line.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ASCOM.BELLELIX.Def;
using ASCOM.DeviceInterface;
using Xunit;

namespace BELLELIX.Tests
{
    public class ControlPanelTests
    {
        private static int[] PanelProcesses()
        {
            return Directory.GetDirectories("/proc")
                .Select(d => int.TryParse(Path.GetFileName(d), out int pid) ? pid : 0)
                .Where(pid => pid > 0 && ReadCommandLine(pid).Contains("BELLELIX.ControlPanel.exe"))
                .ToArray();
        }

        private static string ReadCommandLine(int pid)
        {
            try { return File.ReadAllText("/proc/" + pid + "/cmdline"); } catch { return string.Empty; }
        }

        [Fact]
        public void ShowControlPanelStartsThePanel()
        {
            var t = (ITelescopeV3)new ServerActivator().CreateTelescopeServer();
            int[] before = PanelProcesses();

            Assert.Equal("OK", t.Action("ShowControlPanel", ""));

            int[] started = null;
            for (int i = 0; i < 50 && (started == null || started.Length == 0); i++)
            {
                Thread.Sleep(100);
                started = PanelProcesses().Except(before).ToArray();
            }
            foreach (int pid in started)
            {
                try { Process.GetProcessById(pid).Kill(); } catch { }
            }
            Assert.Single(started);
        }
    }
}

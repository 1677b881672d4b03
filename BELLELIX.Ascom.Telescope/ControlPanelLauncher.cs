/*
 * Starts the control panel executable or, when a process with its name is already running, brings
 * that process's main window to the front instead of starting a second copy; it can also close
 * every running copy. TryLaunch first looks for running processes and hands them to
 * TryActivateExisting, polling for up to two seconds while a new panel has no main window yet.
 * Only when no process exists does it search a fixed list of folders for the executable, start it
 * through the shell, and fall back to a direct start. TryClose asks each copy to close and kills
 * it after a timeout. Process lookups and starts are wrapped so their failures are logged or
 * ignored, and the logger may be null throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ASCOM.Utilities;

namespace BELLELIX.Ascom.Telescope
{
    internal static class ControlPanelLauncher
    {
        /// <summary>
        /// ExeName is the file searched for on disk; ProcessName is the same name without the
        /// extension, because GetProcessesByName matches process names without ".exe".
        /// </summary>
        private const string ExeName = "BELLELIX.ControlPanel.exe";
        private const string ProcessName = "BELLELIX.ControlPanel";
        private const int SW_HIDE = 0;
        /// <summary>
        /// Win32 show-window command codes passed to ShowWindowAsync: 5 shows the window in its
        /// current size and position, and 9 restores it from minimized or maximized.
        /// </summary>
        private const int SW_SHOW = 5;
        private const int SW_RESTORE = 9;

        /// <summary>
        /// ShowWindowAsync posts the request to the thread that owns the window, so this call does
        /// not wait on the panel's UI thread.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void TryLaunch(ASCOM.Utilities.TraceLogger logger)
        {
            try
            {
                // An empty array means no panel is running, and control falls through to the
                // launch path below.
                var existing = Process.GetProcessesByName(ProcessName);
                if (existing != null && existing.Length > 0)
                {
                    // TryActivateExisting disposes each Process it examines, so this array is not
                    // used again; later attempts fetch a fresh list.
                    if (TryActivateExisting(existing, logger))
                    {
                        return;
                    }

                    // Panel 进程可能仍在启动中（主窗口句柄尚未创建）—— 给一点时间再试。
                    var deadline = DateTime.UtcNow.AddSeconds(2);
                    // Polls about every 100 ms, roughly 20 rounds in two seconds, with a fresh
                    // process list each round so a window created in the meantime is found.
                    while (DateTime.UtcNow < deadline)
                    {
                        Thread.Sleep(100);
                        var again = Process.GetProcessesByName(ProcessName);
                        if (TryActivateExisting(again, logger))
                        {
                            return;
                        }
                        // Disposes this round's Process objects before the next lookup; each call
                        // is wrapped so disposing an object a second time cannot break the loop.
                        foreach (var p in again)
                        {
                            try { p?.Dispose(); } catch { }
                        }
                    }

                    // A process that shows no main window within two seconds still counts as
                    // running, so no second copy is started while it lives.
                    logger?.LogMessage("ControlPanel", "Existing process detected; skip launching duplicate instance.");
                    return;
                }
            }
            catch
            {
            }

            // Reached when no panel process exists, or when the lookup above threw; in that case a
            // launch is attempted anyway.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            string processDir = string.Empty;
            try
            {
                // If reading the main module fails, processDir stays empty and Path.Combine yields
                // the bare file name, which File.Exists resolves against the current working
                // directory.
                processDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty) ?? string.Empty;
            }
            catch
            {
            }

            // Shared install folder under Common Files (x86), in ASCOM\Telescope\BELLELIX, checked
            // after the folders next to the running code.
            var commonDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                "ASCOM",
                "Telescope",
                "BELLELIX");

            // List order is search priority: the first entry whose file exists is launched, and
            // any later copies are ignored.
            var candidates = new List<string>
            {
                Path.Combine(baseDir, ExeName),
                Path.Combine(baseDir, "ControlPanel", ExeName),
                Path.Combine(processDir, ExeName),
                Path.Combine(commonDir, ExeName),
                Path.Combine(commonDir, "ControlPanel", ExeName)
            };

            // Drops blank entries and collapses duplicates case-insensitively, for example when
            // baseDir and processDir name the same folder, so each path is checked and logged
            // once.
            var searched = candidates.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var exe = searched.FirstOrDefault(File.Exists);
            if (string.IsNullOrWhiteSpace(exe))
            {
                logger?.LogMessage("ControlPanel", "Not found. Looked in: " + string.Join(";", searched));
                return;
            }

            // The working directory is set to the executable's own folder, so relative paths the
            // panel uses resolve beside it rather than in the driver's folder.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? baseDir
            };

            try
            {
                logger?.LogMessage("ControlPanel", "Launching: " + exe);
                // The returned Process is not kept; TryClose later finds the panel by name
                // instead.
                Process.Start(psi);
            }
            catch (Exception exShell)
            {
                logger?.LogMessage("ControlPanel", "Launch failed (shell): " + exShell.GetType().Name + ": " + exShell.Message);

                try
                {
                    // Second attempt without the shell, using the same file and working directory;
                    // a failure here is only logged.
                    var psi2 = new ProcessStartInfo
                    {
                        FileName = exe,
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(exe) ?? baseDir
                    };
                    Process.Start(psi2);
                }
                catch (Exception exDirect)
                {
                    logger?.LogMessage("ControlPanel", "Launch failed (direct): " + exDirect.GetType().Name + ": " + exDirect.Message);
                }
            }
        }

        /// <summary>
        /// Returns true as soon as one live process with a main window has been shown and brought
        /// forward; processes that have exited or have no window are skipped, and any exception
        /// moves on to the next process.
        /// </summary>
        private static bool TryActivateExisting(Process[] processes, ASCOM.Utilities.TraceLogger logger)
        {
            if (processes == null || processes.Length == 0)
            {
                return false;
            }

            foreach (var p in processes)
            {
                try
                {
                    if (p == null || p.HasExited)
                    {
                        continue;
                    }

                    // Refresh drops cached process information so MainWindowHandle is read anew
                    // rather than taken from an earlier snapshot.
                    p.Refresh();
                    var hwnd = p.MainWindowHandle;
                    // The handle is zero while the panel has not yet created a visible main
                    // window, which is the case the polling in TryLaunch waits out.
                    if (hwnd == IntPtr.Zero)
                    {
                        continue;
                    }

                    // 先恢复显示以便前置，再尝试把窗口拉到前台。
                    ShowWindowAsync(hwnd, SW_SHOW);
                    ShowWindowAsync(hwnd, SW_RESTORE);
                    // The result is not checked, so the method reports success once a handle
                    // exists even if Windows declines to change the foreground window.
                    SetForegroundWindow(hwnd);

                    logger?.LogMessage("ControlPanel", string.Format("Activated existing panel (pid={0}).", p.Id));
                    return true;
                }
                catch
                {
                    // ignore and try next
                }
                finally
                {
                    // Runs on every path, including the successful return, so each Process
                    // examined is disposed once the loop leaves it.
                    try { p?.Dispose(); } catch { }
                }
            }

            return false;
        }

        /// <summary>
        /// Closes every process named like the panel, one after another; a process is first asked
        /// to close its main window, and is killed only if it has not exited within two seconds.
        /// </summary>
        public static void TryClose(ASCOM.Utilities.TraceLogger logger)
        {
            Process[] processes = null;
            try
            {
                processes = Process.GetProcessesByName(ProcessName);
            }
            catch
            {
            }

            // Nothing to close when the lookup failed or found no processes.
            if (processes == null || processes.Length == 0)
            {
                return;
            }

            foreach (var p in processes)
            {
                try
                {
                    if (p == null || p.HasExited)
                    {
                        continue;
                    }

                    // Best-effort graceful close; fall back to Kill after a timeout.
                    p.Refresh();
                    if (p.MainWindowHandle != IntPtr.Zero)
                    {
                        // CloseMainWindow posts a close message to the window and returns whether
                        // it was sent; the process may still be running when it returns.
                        var ok = p.CloseMainWindow();
                        logger?.LogMessage("ControlPanel", string.Format("Close requested pid={0} sent={1}", p.Id, ok));
                        // Worst case per process: 2 s for a graceful exit, then Kill and up to 2 s
                        // more, so three stuck panels could take about 12 s in total.
                        if (!p.WaitForExit(2000))
                        {
                            try
                            {
                                p.Kill();
                                p.WaitForExit(2000);
                                logger?.LogMessage("ControlPanel", string.Format("Killed pid={0} after close timeout.", p.Id));
                            }
                            catch (Exception exKill)
                            {
                                logger?.LogMessage("ControlPanel", string.Format("Kill failed pid={0}: {1}: {2}", p.Id, exKill.GetType().Name, exKill.Message));
                            }
                        }
                    }
                    else
                    {
                        // A process with no visible main window is left running; only the log
                        // records it.
                        logger?.LogMessage("ControlPanel", string.Format("No main window to close (pid={0}).", p.Id));
                    }
                }
                catch (Exception ex)
                {
                    logger?.LogMessage("ControlPanel", "Close failed: " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    try { p?.Dispose(); } catch { }
                }
            }
        }
    }
}

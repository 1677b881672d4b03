/*
 * Holds the one TelescopeHardware of the process and the leases of the clients that use it. Every
 * TelescopeServer drives the mount through Hardware; Connect takes a lease per client (pid and
 * instance id) and the first lease opens the port and pushes site and time, Disconnect drops a
 * lease and the last one closes the port. ReapDeadClients drops the leases of client processes
 * that have exited, for the local server's idle timer. The lease table and the opening and closing
 * of the port are kept under one lock, since calls come from COM threads, timers and finalizers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ASCOM.Utilities;

namespace BELLELIX.Ascom.Telescope
{
    internal static class SharedHardware
    {
        private static readonly object _sync = new object();
        /// <summary>
        /// One lease per client, keyed by "pid/instanceId"; the value is the pid, kept for
        /// ReapDeadClients.
        /// </summary>
        private static readonly Dictionary<string, int> _leases = new Dictionary<string, int>();

        /// <summary>
        /// The mount connection shared by every server object in the process.
        /// </summary>
        public static TelescopeHardware Hardware { get; } = new TelescopeHardware();

        public static int ConnectionRefCount
        {
            get
            {
                lock (_sync)
                {
                    return _leases.Count;
                }
            }
        }

        private static string LeaseKey(int clientPid, string clientInstanceId)
        {
            return clientPid.ToString() + "/" + (clientInstanceId ?? string.Empty);
        }

        /// <summary>
        /// Takes a lease for the client; the first lease opens the port and runs the connect-time
        /// site and time push. If either fails the port is closed again, no lease is kept and the
        /// exception reaches the caller.
        /// </summary>
        public static void Connect(TraceLogger logger, int clientPid, string clientInstanceId)
        {
            LocalServerState.MarkHadAnyConnections();
            bool opened = false;
            lock (_sync)
            {
                string key = LeaseKey(clientPid, clientInstanceId);
                if (_leases.ContainsKey(key))
                {
                    return;
                }

                if (_leases.Count == 0)
                {
                    try
                    {
                        Hardware.Connect(DriverSettings.ComPort, DriverSettings.BaudRate, DriverSettings.ReadTimeoutMs, DriverSettings.WriteTimeoutMs, logger);
                        Hardware.InitializeSiteTimeOnConnect(logger);
                    }
                    catch
                    {
                        try { Hardware.Disconnect(logger); } catch { }
                        throw;
                    }
                    opened = true;
                }

                _leases[key] = clientPid;
                logger?.LogMessage("SharedHardware", "Connect pid=" + clientPid + " leases=" + _leases.Count);
            }

            if (opened && DriverSettings.LaunchControlPanelOnConnect)
            {
                ControlPanelLauncher.TryLaunch(logger);
            }
        }

        /// <summary>
        /// Drops the client's lease; dropping the last one closes the port and the control panel.
        /// </summary>
        public static void Disconnect(TraceLogger logger, int clientPid, string clientInstanceId)
        {
            LocalServerState.MarkHadAnyConnections();
            bool closed;
            lock (_sync)
            {
                if (!_leases.Remove(LeaseKey(clientPid, clientInstanceId)))
                {
                    return;
                }

                logger?.LogMessage("SharedHardware", "Disconnect pid=" + clientPid + " leases=" + _leases.Count);
                closed = CloseIfUnused(logger);
            }

            if (closed && DriverSettings.LaunchControlPanelOnConnect)
            {
                ControlPanelLauncher.TryClose(logger);
            }
        }

        /// <summary>
        /// Refreshes an existing lease and creates none. Leases do not expire with time (they end
        /// with Disconnect or with the client's process), so a touch leaves the table as it is.
        /// </summary>
        public static void Touch(int clientPid, string clientInstanceId)
        {
        }

        /// <summary>
        /// If a client crashed or was killed without Disconnect(), drops its leases (those with a
        /// known pid above 0 whose process has exited) and closes the port when none is left.
        /// </summary>
        public static void ReapDeadClients()
        {
            bool closed = false;
            lock (_sync)
            {
                var dead = new List<string>();
                foreach (var lease in _leases)
                {
                    if (lease.Value > 0 && !IsProcessAlive(lease.Value))
                    {
                        dead.Add(lease.Key);
                    }
                }

                if (dead.Count == 0)
                {
                    return;
                }

                foreach (string key in dead)
                {
                    _leases.Remove(key);
                }
                closed = CloseIfUnused(null);
            }

            if (closed && DriverSettings.LaunchControlPanelOnConnect)
            {
                ControlPanelLauncher.TryClose(null);
            }
        }

        /// <summary>
        /// Closes the port when no lease is left; called under the lock.
        /// </summary>
        private static bool CloseIfUnused(TraceLogger logger)
        {
            if (_leases.Count > 0)
            {
                return false;
            }

            Hardware.Disconnect(logger);
            return true;
        }

        private static bool IsProcessAlive(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    return !p.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }
    }
}

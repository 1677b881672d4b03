/*
 * Exposes read-only server status for the local server host: the live client count, taken from
 * SharedHardware.ConnectionRefCount, and a flag that is set once and never cleared within the
 * process. MarkHadAnyConnections is its only writer.
 */
using System.Runtime.InteropServices;

namespace BELLELIX.Ascom.Telescope
{
    /// <summary>
    /// Observability for LocalServer hosting (best-effort).
    /// </summary>
    [ComVisible(false)]
    public static class LocalServerState
    {
        // Track whether the server has sent any client connect/disconnect event.
        // Used by the long-lived LocalServer to decide whether to auto-exit after connections reach zero.
        private static volatile bool _hadAnyConnections = false;

        /// <summary>
        /// Number of active connection references (from ClientConnect/ClientDisconnect).
        /// This is what SharedHardware.ConnectionRefCount already tracks.
        /// </summary>
        public static int ConnectedClientCount
        {
            get { return SharedHardware.ConnectionRefCount; }
        }

        /// <summary>
        /// True if the server ever received at least one connect or disconnect event.
        /// </summary>
        public static bool HadAnyConnections
        {
            get { return _hadAnyConnections; }
        }

        internal static void MarkHadAnyConnections()
        {
            // Calling it more than once has no further effect.
            _hadAnyConnections = true;
        }
    }
}

/*
 * Drives a motorised mount over a serial port by sending short text commands and parsing the
 * replies, and keeps a cached picture of the mount's state for callers to read. Every exchange
 * goes through three helpers that hold one I/O lock: a fire-and-forget send, a query that returns
 * the first reply character, and a query that reads up to a '#'. State flags live under a separate
 * lock that is released before any serial I/O. A three-byte status reply, polled at most once a
 * second unless forced, feeds the slewing, homing, pier, clamp and voltage values. Slew, park,
 * unpark and homing send a command and then poll until the mount looks idle, checking an abort
 * counter that AbortSlew increments. Connect must succeed first, because the command methods begin
 * with EnsureConnected, and pulse guiding runs on one-shot timers whose generation numbers let a
 * newer pulse, an abort or a disconnect silence an older timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

namespace BELLELIX.Ascom.Telescope
{
    /// <summary>
    /// Holds one serial connection and all cached mount state for use from several threads. Mutable
    /// state is guarded by one of three locks, and the abort and finalize counters use Volatile and
    /// Interlocked operations instead.
    /// </summary>
    internal sealed class TelescopeHardware
    {
        /// <summary>
        /// MoveAxis rates are in degrees per second, the ASCOM MoveAxis unit. A non-zero |rate|
        /// below this minimum is rejected. MoveAxis picks the rate band only from the upper bounds,
        /// tested with &lt;= in order, so a rate such as 0.0039995, which lies between the guide
        /// and center bounds, falls into the center band.
        /// </summary>
        internal const double AxisRateMin = 0.0004;
        internal const double AxisRateGuideUpperBound = 0.003999;
        internal const double AxisRateCenterLowerBound = 0.004;
        internal const double AxisRateCenterUpperBound = 0.007999;
        internal const double AxisRateFindLowerBound = 0.008;
        internal const double AxisRateFindUpperBound = 0.132999;
        internal const double AxisRateSlewLowerBound = 0.133;
        /// <summary>
        /// Any |rate| above this is rejected by MoveAxis with an InvalidValueException that names
        /// the allowed range.
        /// </summary>
        internal const double AxisRateMax = 4.160;
        internal const double AxisRateStopThreshold = 0.000001; // treat effectively 0.0 as stop to avoid double rounding issues

        /// <summary>
        /// WaitForOgPreconditions makes at most this many forced status polls, one second apart, so
        /// it gives up after about nine seconds plus the serial time of ten polls.
        /// </summary>
        private const int OgPrecheckMaxPolls = 10;

        /// <summary>
        /// Guards the status bytes, the motion and park flags, the timestamps, the pulse-guide
        /// timers and their generations, and the long-operation kind. Every method here releases it
        /// before talking to the port.
        /// </summary>
        private readonly object _stateSync = new object();
        /// <summary>
        /// Serialises whole request/response exchanges, so a reply is always read by the thread
        /// that sent the request.
        /// </summary>
        private readonly object _ioSync = new object();
        /// <summary>
        /// Guards the site latitude and longitude cache. It is held across the whole get or set
        /// exchange with the mount, so concurrent site calls queue behind each other.
        /// </summary>
        private readonly object _siteCoordinateSync = new object();
        /// <summary>
        /// After MarkSlewStarted, IsSlewing reports true for up to this long. A status poll that
        /// reports idle ends the hold early, and so do ClearSlewStartedHint and SetSlewing(false).
        /// </summary>
        private static readonly TimeSpan AsyncSlewingVisibleHold = TimeSpan.FromMilliseconds(1500);

        private bool _isConnected;
        /// <summary>
        /// True while this driver has started a motion it has not yet seen finish. IsSlewing uses
        /// it only when no status reply is under a second old.
        /// </summary>
        private bool _commandSlewing;
        /// <summary>
        /// Taken from the last status reply: the slewing bit or the homing bit. Homing therefore
        /// counts as busy for every wait loop.
        /// </summary>
        private bool _statusSlewing;
        private DateTime _asyncSlewingVisibleUntilUtc = DateTime.MinValue;
        private bool _isTracking;
        private bool _isAtPark;
        private bool _isAtHome;

        private double _rightAscensionHours;
        private double _declinationDegrees;
        /// <summary>
        /// MinValue means the position was never read or has been invalidated.
        /// QueryEquatorialPosition serves the cached RA/Dec while this is under two seconds old.
        /// </summary>
        private DateTime _lastPositionUtc = DateTime.MinValue;

        private SerialPort _serial;
        /// <summary>
        /// Incremented by every AbortSlew. Each waiting loop snapshots it at the start and throws
        /// once it differs, so an abort ends the wait without a flag that someone has to reset.
        /// </summary>
        private int _abortCounter;
        private double _raOffsetHours;
        private double _decOffsetDegrees;

        /// <summary>
        /// Time of the last status poll, used for the one-second throttle in RefreshStatus. Setting
        /// it to MinValue makes the next RefreshStatus go to the port.
        /// </summary>
        private DateTime _lastStatusUtc = DateTime.MinValue;
        /// <summary>
        /// Homing bit from the previous poll, kept to detect the 1 to 0 transition that marks
        /// homing as finished.
        /// </summary>
        private bool _lastHoming;
        /// <summary>
        /// Raw status bytes as last read. They stay zero until the first poll, and several methods
        /// decode bits 6 and 7 of the third byte directly from here.
        /// </summary>
        private byte _statusByte1;
        private byte _statusByte2;
        private byte _statusByte3;
        private double _voltageVolts;
        private bool _clampClosed;

        /// <summary>
        /// Last manual move direction per axis: +1 for east or north, -1 for west or south, 0 for
        /// none. A later stop uses it to pick the matching directional stop command.
        /// </summary>
        private int _lastRaMoveDir;
        private int _lastDecMoveDir;
        /// <summary>
        /// Bit value 1 marks the primary axis moving and bit value 2 the secondary axis. Any
        /// non-zero value keeps IsSlewing true.
        /// </summary>
        private int _manualMoveAxisMask;
        /// <summary>
        /// Set two seconds ahead when a manual move is stopped, so IsSlewing stays true while the
        /// axis coasts to a halt.
        /// </summary>
        private DateTime _manualMoveSettlingUntilUtc = DateTime.MinValue;

        /// <summary>
        /// +1 or -1 while a pulse is active on that axis, 0 when idle. A non-zero value alone makes
        /// IsPulseGuiding true, whatever the deadline fields say.
        /// </summary>
        private int _pulseGuideRaDirection;
        private int _pulseGuideDecDirection;
        /// <summary>
        /// Incremented whenever a pulse starts, is cancelled, or state is reset by Connect,
        /// Disconnect or AbortSlew. A timer callback carrying an older generation returns without
        /// touching anything.
        /// </summary>
        private int _pulseGuideRaGeneration;
        private int _pulseGuideDecGeneration;
        /// <summary>
        /// One-shot timers that end the current pulse on each axis. They are swapped out under
        /// _stateSync and disposed after the lock is released.
        /// </summary>
        private Timer _pulseGuideRaTimer;
        private Timer _pulseGuideDecTimer;
        private DateTime _pulseGuidingUntilUtc = DateTime.MinValue;
        private DateTime _pulseGuideRaUntilUtc = DateTime.MinValue;
        private DateTime _pulseGuideDecUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Set by Park and FindHome while they wait. AbortSlew reads it to choose its abort mode,
        /// and each operation clears it on exit only if it still holds its own kind, because
        /// AbortSlew may already have reset it.
        /// </summary>
        private LongOperationKind _longOperation = LongOperationKind.None;
        /// <summary>
        /// Whether the cached site values are valid. They become valid after a successful read or
        /// an accepted set, and are cleared on Connect, Disconnect and a failed set.
        /// </summary>
        private bool _hasCachedSiteLatitude;
        private bool _hasCachedSiteLongitude;
        private double _cachedSiteLatitudeDegrees;
        private double _cachedSiteLongitudeDegrees;

        /// <summary>
        /// Number of background abort-finalize tasks still running. While it is above zero,
        /// AbortInProgress is true and IsSlewing reports true before it checks anything else.
        /// </summary>
        private int _abortFinalizeInProgress;
        /// <summary>
        /// Abort command waiting to be sent, with its expiry. TryFirePendingAbortIfPossible sends
        /// it only while the status shows slewing without homing; once expired it is discarded.
        /// </summary>
        private string _pendingAbortCmd;
        private DateTime _pendingAbortUntilUtc = DateTime.MinValue;
        private int _pierSideBit = -1; // -1 unknown, 0 East, 1 West

        /// <summary>
        /// Kinds of long operation recorded in _longOperation; AbortSlew treats Home and Park
        /// differently from a plain slew.
        /// </summary>
        private enum LongOperationKind
        {
            None = 0,
            Home = 1,
            Park = 2,
            Unpark = 3,
            Slew = 4
        }

        private enum PulseGuideAxis
        {
            RightAscension,
            Declination
        }

        /// <summary>
        /// State object handed to the static timer callback. It carries the owning instance, the
        /// axis and the generation at start, so the callback can find its owner and tell whether
        /// its pulse has already been replaced or cancelled.
        /// </summary>
        private sealed class PulseGuideTimerState
        {
            public PulseGuideTimerState(TelescopeHardware owner, PulseGuideAxis axis, int generation, TraceLogger logger)
            {
                Owner = owner;
                Axis = axis;
                Generation = generation;
                Logger = logger;
            }

            public TelescopeHardware Owner { get; }
            public PulseGuideAxis Axis { get; }
            public int Generation { get; }
            public TraceLogger Logger { get; }
        }

        /// <summary>
        /// Opens the port and resets the session state. A second call while connected returns at
        /// once and keeps the existing port and settings. Negative timeouts are raised to zero.
        /// </summary>
        public void Connect(string comPort, int baudRate, int readTimeoutMs, int writeTimeoutMs, TraceLogger logger)
        {
            Timer raTimerToClose = null;
            Timer decTimerToClose = null;

            // Setup and reset happen under _stateSync, so a reader never sees _isConnected true
            // with stale motion or pulse state.
            lock (_stateSync)
            {
                if (_isConnected)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(comPort))
                {
                    throw new ArgumentException("COM port is empty.", nameof(comPort));
                }

                // The port is built and opened in a local variable first, so if Open throws (port
                // missing or in use) no field has changed and the driver stays disconnected.
                var serial = new SerialPort(comPort.Trim(), baudRate)
                {
                    DataBits = 8,
                    Parity = Parity.None,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    ReadTimeout = Math.Max(0, readTimeoutMs),
                    WriteTimeout = Math.Max(0, writeTimeoutMs),
                    NewLine = "\n",
                    Encoding = Encoding.ASCII
                };
                serial.Open();
                _serial = serial;
                _isConnected = true;
                _raOffsetHours = 0;
                _decOffsetDegrees = 0;
                _lastPositionUtc = DateTime.MinValue;
                _lastStatusUtc = DateTime.MinValue;
                _pierSideBit = -1;
                _commandSlewing = false;
                _statusSlewing = false;
                _asyncSlewingVisibleUntilUtc = DateTime.MinValue;
                _lastHoming = false;
                _manualMoveAxisMask = 0;
                _manualMoveSettlingUntilUtc = DateTime.MinValue;
                _pulseGuidingUntilUtc = DateTime.MinValue;
                _pulseGuideRaUntilUtc = DateTime.MinValue;
                _pulseGuideDecUntilUtc = DateTime.MinValue;
                _pulseGuideRaDirection = 0;
                _pulseGuideDecDirection = 0;
                // Bumping the generations makes any pulse-guide timer callback left over from an
                // earlier session return without acting.
                _pulseGuideRaGeneration++;
                _pulseGuideDecGeneration++;
                // The old timers are detached here and disposed after the lock is released,
                // keeping the locked section short.
                raTimerToClose = _pulseGuideRaTimer;
                decTimerToClose = _pulseGuideDecTimer;
                _pulseGuideRaTimer = null;
                _pulseGuideDecTimer = null;
                _lastRaMoveDir = 0;
                _lastDecMoveDir = 0;
                _pendingAbortCmd = null;
                _pendingAbortUntilUtc = DateTime.MinValue;
                logger?.LogMessage("Hardware.Connect", $"Connected (port={comPort})");
            }

            DisposeTimerQuiet(raTimerToClose);
            DisposeTimerQuiet(decTimerToClose);
            // Clearing the site cache means the first GetSiteLatitude or GetSiteLongitude after
            // connecting asks the mount again.
            InvalidateSiteCoordinateCache();
        }

        /// <summary>
        /// Resets the same state as Connect, also clears tracking, and closes and disposes the
        /// port. It can be called when already disconnected; it then only resets the fields.
        /// </summary>
        public void Disconnect(TraceLogger logger)
        {
            Timer raTimerToClose = null;
            Timer decTimerToClose = null;

            lock (_stateSync)
            {
                _isConnected = false;
                _commandSlewing = false;
                _statusSlewing = false;
                _asyncSlewingVisibleUntilUtc = DateTime.MinValue;
                _isTracking = false;
                _raOffsetHours = 0;
                _decOffsetDegrees = 0;
                _lastPositionUtc = DateTime.MinValue;
                _lastStatusUtc = DateTime.MinValue;
                _pierSideBit = -1;
                _lastHoming = false;
                _manualMoveAxisMask = 0;
                _manualMoveSettlingUntilUtc = DateTime.MinValue;
                _pulseGuidingUntilUtc = DateTime.MinValue;
                _pulseGuideRaUntilUtc = DateTime.MinValue;
                _pulseGuideDecUntilUtc = DateTime.MinValue;
                _pulseGuideRaDirection = 0;
                _pulseGuideDecDirection = 0;
                _pulseGuideRaGeneration++;
                _pulseGuideDecGeneration++;
                raTimerToClose = _pulseGuideRaTimer;
                decTimerToClose = _pulseGuideDecTimer;
                _pulseGuideRaTimer = null;
                _pulseGuideDecTimer = null;
                _lastRaMoveDir = 0;
                _lastDecMoveDir = 0;
                _pendingAbortCmd = null;
                _pendingAbortUntilUtc = DateTime.MinValue;
                // Errors from Close or Dispose are swallowed so that the flags above stay reset
                // even when the port has already vanished.
                try
                {
                    if (_serial != null)
                    {
                        if (_serial.IsOpen)
                        {
                            _serial.Close();
                        }
                        _serial.Dispose();
                        _serial = null;
                    }
                }
                catch
                {
                    // Ignore disconnect errors.
                }
                logger?.LogMessage("Hardware.Disconnect", "Disconnected");
            }

            DisposeTimerQuiet(raTimerToClose);
            DisposeTimerQuiet(decTimerToClose);
            InvalidateSiteCoordinateCache();
        }

        public bool IsConnected
        {
            get
            {
                lock (_stateSync)
                {
                    return _isConnected;
                }
            }
        }

        /// <summary>
        /// Combines several sources in priority order: a running abort finalize, a manual move or
        /// its settle time or a pulse, the async-start hold, a status reply under one second old,
        /// and finally the command flag.
        /// </summary>
        public bool IsSlewing
        {
            get
            {
                lock (_stateSync)
                {
                    // A background abort finalize means the motors are still being handled, so the
                    // mount is reported as moving.
                    if (AbortInProgress)
                    {
                        return true;
                    }

                    var nowUtc = DateTime.UtcNow;
                    // Manual moves, their two-second settle after a stop, and active guide pulses
                    // all count as slewing, whatever the status bits say.
                    if (_manualMoveAxisMask != 0 || nowUtc < _manualMoveSettlingUntilUtc || IsPulseGuidingLocked(nowUtc))
                    {
                        return true;
                    }

                    // Covers the gap between MarkSlewStarted and the first status poll that sees
                    // the slewing bit.
                    if (nowUtc < _asyncSlewingVisibleUntilUtc)
                    {
                        return true;
                    }

                    // A status reply under one second old is trusted over the command flag.
                    // Example: _commandSlewing true but a poll 400 ms ago showed idle gives false.
                    if (nowUtc - _lastStatusUtc < TimeSpan.FromSeconds(1))
                    {
                        return _statusSlewing;
                    }

                    // Without fresh status, falls back to whether this driver still believes it
                    // started a motion.
                    return _commandSlewing;
                }
            }
        }

        /// <summary>
        /// For callers that start a slew without waiting: sets the command flag, clears park and
        /// home, and starts the 1.5-second visibility hold.
        /// </summary>
        public void MarkSlewStarted()
        {
            lock (_stateSync)
            {
                _commandSlewing = true;
                _isAtPark = false;
                _isAtHome = false;
                _asyncSlewingVisibleUntilUtc = DateTime.UtcNow + AsyncSlewingVisibleHold;
            }
        }

        /// <summary>
        /// Undoes MarkSlewStarted, for example when the asynchronous start fails.
        /// </summary>
        public void ClearSlewStartedHint()
        {
            lock (_stateSync)
            {
                _commandSlewing = false;
                _asyncSlewingVisibleUntilUtc = DateTime.MinValue;
            }
        }

        public bool IsTracking
        {
            get
            {
                lock (_stateSync)
                {
                    return _isTracking;
                }
            }
            set
            {
                lock (_stateSync)
                {
                    _isTracking = value;
                }
            }
        }

        public bool IsAtPark
        {
            get
            {
                lock (_stateSync)
                {
                    return _isAtPark;
                }
            }
            set
            {
                lock (_stateSync)
                {
                    _isAtPark = value;
                }
            }
        }
        public bool IsAtHome
        {
            get
            {
                lock (_stateSync)
                {
                    return _isAtHome;
                }
            }
            set
            {
                lock (_stateSync)
                {
                    _isAtHome = value;
                }
            }
        }

        /// <summary>
        /// Lock-free read of the finalize counter; true while any AbortSlew background task is
        /// still running.
        /// </summary>
        public bool AbortInProgress
        {
            get { return Volatile.Read(ref _abortFinalizeInProgress) > 0; }
        }

        /// <summary>
        /// The caller must hold _stateSync. Ages of -1 mean "never read", and remaining times of 0
        /// mean the deadline has passed or was never set. AbortInProgress is read without a lock
        /// inside.
        /// </summary>
        private string BuildStateSnapshotUnsafe(DateTime nowUtc)
        {
            var homingBit = (_statusByte3 >> 7 & 1) == 1;
            var slewingBit = (_statusByte3 >> 6 & 1) == 1;
            // Example: a status poll 1234.6 ms ago gives statusAgeMs=1235.
            var statusAgeMs = _lastStatusUtc == DateTime.MinValue
                ? -1
                : (int)Math.Max(0, Math.Round((nowUtc - _lastStatusUtc).TotalMilliseconds));
            var positionAgeMs = _lastPositionUtc == DateTime.MinValue
                ? -1
                : (int)Math.Max(0, Math.Round((nowUtc - _lastPositionUtc).TotalMilliseconds));
            var manualSettleMs = _manualMoveSettlingUntilUtc <= nowUtc
                ? 0
                : (int)Math.Max(0, Math.Round((_manualMoveSettlingUntilUtc - nowUtc).TotalMilliseconds));
            var pulseRaMs = _pulseGuideRaUntilUtc <= nowUtc
                ? 0
                : (int)Math.Max(0, Math.Round((_pulseGuideRaUntilUtc - nowUtc).TotalMilliseconds));
            var pulseDecMs = _pulseGuideDecUntilUtc <= nowUtc
                ? 0
                : (int)Math.Max(0, Math.Round((_pulseGuideDecUntilUtc - nowUtc).TotalMilliseconds));
            var pendingAbortMs = _pendingAbortUntilUtc <= nowUtc
                ? 0
                : (int)Math.Max(0, Math.Round((_pendingAbortUntilUtc - nowUtc).TotalMilliseconds));
            var pendingAbortCmd = string.IsNullOrWhiteSpace(_pendingAbortCmd) ? "-" : _pendingAbortCmd.Trim();

            return $"op={_longOperation} atPark={_isAtPark} atHome={_isAtHome} tracking={_isTracking} abortFinalize={AbortInProgress} "
                   + $"cmdSlew={_commandSlewing} statusSlew={_statusSlewing} homingBit={homingBit} slewBit={slewingBit} "
                   + $"manualMask=0x{_manualMoveAxisMask:X} raDir={_lastRaMoveDir} decDir={_lastDecMoveDir} manualSettleMs={manualSettleMs} "
                   + $"pulseRaMs={pulseRaMs} pulseDecMs={pulseDecMs} pendingAbortMs={pendingAbortMs} pendingAbortCmd={pendingAbortCmd} "
                   + $"statusAgeMs={statusAgeMs} posAgeMs={positionAgeMs} statusBytes={_statusByte1:X2}/{_statusByte2:X2}/{_statusByte3:X2} "
                   + $"pierBit={_pierSideBit} ra={_rightAscensionHours:0.######} dec={_declinationDegrees:0.######}";
        }

        /// <summary>
        /// Does nothing without a logger, so no lock is taken in that case. The snapshot is built
        /// under _stateSync and written out after the lock is released, so slow logging never
        /// blocks state readers.
        /// </summary>
        private void LogStateSnapshot(TraceLogger logger, string tag, string prefix = null)
        {
            if (logger == null)
            {
                return;
            }

            // One timestamp is taken before the lock so every age in the snapshot is measured from
            // the same instant.
            var nowUtc = DateTime.UtcNow;
            string snapshot;
            lock (_stateSync)
            {
                snapshot = BuildStateSnapshotUnsafe(nowUtc);
            }

            if (string.IsNullOrWhiteSpace(prefix))
            {
                logger.LogMessage(tag, snapshot);
            }
            else
            {
                logger.LogMessage(tag, prefix + " | " + snapshot);
            }
        }

        /// <summary>
        /// Reports true while either axis has a non-zero pulse direction; this also refreshes
        /// _pulseGuidingUntilUtc as a side effect.
        /// </summary>
        public bool IsPulseGuiding
        {
            get
            {
                lock (_stateSync)
                {
                    return IsPulseGuidingLocked(DateTime.UtcNow);
                }
            }
        }

        public int PierSideBit
        {
            get
            {
                lock (_stateSync)
                {
                    return _pierSideBit;
                }
            }
        }

        /// <summary>
        /// The three raw bytes of the last status reply, all zero before the first poll since
        /// connecting the object.
        /// </summary>
        public (byte b1, byte b2, byte b3) LastStatusBytes
        {
            get
            {
                lock (_stateSync)
                {
                    return (_statusByte1, _statusByte2, _statusByte3);
                }
            }
        }

        public double VoltageVolts
        {
            get
            {
                lock (_stateSync)
                {
                    return _voltageVolts;
                }
            }
        }

        public bool ClampClosed
        {
            get
            {
                lock (_stateSync)
                {
                    return _clampClosed;
                }
            }
        }

        /// <summary>
        /// Returns the last RA/Dec exactly as parsed, without any query, normalising or clamping.
        /// </summary>
        public (double raHours, double decDegrees) GetEquatorialPosition()
        {
            lock (_stateSync)
            {
                return (_rightAscensionHours, _declinationDegrees);
            }
        }

        /// <summary>
        /// Public entry point that always respects the one-second throttle.
        /// </summary>
        public void RefreshStatus(string cmdStatus, TraceLogger logger)
        {
            RefreshStatus(cmdStatus, logger, false);
        }

        /// <summary>
        /// forcePoll bypasses the throttle, and WaitForOgPreconditions relies on it so that each
        /// attempt sees a fresh reply. A blank status command does nothing and leaves the cached
        /// state as it was.
        /// </summary>
        private void RefreshStatus(string cmdStatus, TraceLogger logger, bool forcePoll)
        {
            if (string.IsNullOrWhiteSpace(cmdStatus))
            {
                return;
            }

            lock (_stateSync)
            {
                // The throttle check and the later timestamp update are separate locked sections,
                // so two threads may both poll; _ioSync still keeps their exchanges from
                // interleaving.
                if (!forcePoll && DateTime.UtcNow - _lastStatusUtc < TimeSpan.FromMilliseconds(1000))
                {
                    return;
                }
            }

            // Throws InvalidOperationException when the port is not open, before any byte is
            // written.
            EnsureConnected();
            byte[] resp;
            lock (_ioSync)
            {
                // Drops leftover bytes, such as a '#' that QueryFirstChar did not consume, so the
                // three bytes read next belong to this command.
                _serial.DiscardInBuffer();
                logger?.LogMessage("Hardware.Tx", cmdStatus);
                _serial.Write(cmdStatus);
                // The reply is three raw bytes with no terminator; ReadExactBytes throws
                // TimeoutException if fewer arrive within the read timeout.
                resp = ReadExactBytes(3);
                logger?.LogMessage("Hardware.Rx3", $"{resp[0]:X2} {resp[1]:X2} {resp[2]:X2}");
            }

            var b1 = resp[0];
            var b2 = resp[1];
            var b3 = resp[2];
            // Bit decoding: byte1 bit 4 is the clamp and bit 5 the pier side (1 = west); byte3 bit
            // 7 is homing and bit 6 slewing. Example: b1=0x30 sets both clamp and pierWest, and
            // b3=0xC0 sets both homing and slewing.
            var clamp = (b1 >> 4 & 1) == 1;
            var pierWest = (b1 >> 5 & 1) == 1;
            var homing = (b3 >> 7 & 1) == 1;
            var slewing = (b3 >> 6 & 1) == 1;

            lock (_stateSync)
            {
                // The timestamp is stored only after a full reply, so a read timeout leaves the
                // previous status and its age in place.
                _lastStatusUtc = DateTime.UtcNow;
                _statusByte1 = b1;
                _statusByte2 = b2;
                _statusByte3 = b3;
                // LX200/Vix status byte2 stores voltage*10 (e.g. 134 => 13.4V).
                _voltageVolts = b2 / 10.0;
                _clampClosed = clamp;
                _pierSideBit = pierWest ? 1 : 0;
                // Homing counts as busy. An idle reply ends both the command flag and the async
                // hold, so a finished or never-started slew stops being reported.
                _statusSlewing = slewing || homing;
                if (!_statusSlewing)
                {
                    _commandSlewing = false;
                    _asyncSlewingVisibleUntilUtc = DateTime.MinValue;
                }
                else
                {
                    // Any reported motion means the mount has left its park position.
                    _isAtPark = false;
                }

                // If homing transitions from 1 -> 0, treat hardware callback as completed.
                if (_lastHoming && !homing)
                {
                    // Unpark seeds _lastHoming with true, so its first idle reply also lands here
                    // and marks the mount at home.
                    _isAtHome = true;
                    _commandSlewing = false;
                    _asyncSlewingVisibleUntilUtc = DateTime.MinValue;
                }
                // While the homing bit is set, the mount is not considered at home yet.
                if (homing)
                {
                    _isAtHome = false;
                }
                _lastHoming = homing;
                logger?.LogMessage("Hardware.Status", $"clamp={(clamp ? 1 : 0)} pierWest={(pierWest ? 1 : 0)} homing={(homing ? 1 : 0)} slewing={(slewing ? 1 : 0)} v={_voltageVolts:0.0}V");
            }
        }

        /// <summary>
        /// Serves the cache if it is under two seconds old; otherwise sends the RA command and then
        /// the Dec command as two separate exchanges. RA is wrapped into [0, 24) and Dec clamped to
        /// ±90 in both paths.
        /// </summary>
        public (double raHours, double decDegrees) QueryEquatorialPosition(string cmdGetRa, string cmdGetDec, TraceLogger logger)
        {
            lock (_stateSync)
            {
                // Example: a read 1.5 s ago returns the cached values with no serial traffic, and
                // a read 2.1 s ago queries the mount.
                if (DateTime.UtcNow - _lastPositionUtc < TimeSpan.FromMilliseconds(2000))
                {
                    var raSoft = ApplyRaOffset(_rightAscensionHours, 0);
                    var decSoft = ClampDec(_declinationDegrees);
                    return (raSoft, decSoft);
                }
            }

            // Any timeout or parse failure throws here and leaves the cache and its timestamp
            // unchanged.
            var raRaw = QueryHashTerminated(cmdGetRa, logger);
            var decRaw = QueryHashTerminated(cmdGetDec, logger);

            var ra = ParseRaHours(raRaw);
            var dec = ParseDecDegrees(decRaw);

            // The cache is replaced and timestamped together under the lock, so readers never see
            // a new RA with an old Dec.
            lock (_stateSync)
            {
                _rightAscensionHours = ra;
                _declinationDegrees = dec;
                _lastPositionUtc = DateTime.UtcNow;
                return (ApplyRaOffset(ra, 0), ClampDec(dec));
            }
        }

        /// <summary>
        /// Reads both site values straight from the mount, without reading or writing the site
        /// cache. Blank commands are rejected before anything is sent.
        /// </summary>
        public (double siteLatitudeDeg, double siteLongitudeDeg) QuerySiteCoordinates(string cmdGetSiteLat, string cmdGetSiteLon, TraceLogger logger)
        {
            if (string.IsNullOrWhiteSpace(cmdGetSiteLat) || string.IsNullOrWhiteSpace(cmdGetSiteLon))
            {
                throw new DriverException("GetSiteLatitude/GetSiteLongitude commands are not configured.");
            }

            var latRaw = QueryHashTerminated(cmdGetSiteLat, logger);
            var lonRaw = QueryHashTerminated(cmdGetSiteLon, logger);
            var latitude = ParseLatitudeDegrees(latRaw);
            var longitude = ParseLongitudeDegrees(lonRaw);
            return (latitude, longitude);
        }

        /// <summary>
        /// Returns the cached value when valid; otherwise queries the mount once and caches the
        /// result until Connect, Disconnect or a rejected set clears it.
        /// </summary>
        public double GetSiteLatitude(string cmdGetSiteLat, TraceLogger logger)
        {
            EnsureConnected();
            lock (_siteCoordinateSync)
            {
                // A cached value is returned even when the command argument is blank, because that
                // check comes only before a real query.
                if (_hasCachedSiteLatitude)
                {
                    return _cachedSiteLatitudeDegrees;
                }

                if (string.IsNullOrWhiteSpace(cmdGetSiteLat))
                {
                    throw new DriverException("GetSiteLatitude command is not configured.");
                }

                // A timeout or parse error throws here and leaves the cache invalid, so the next
                // call tries the mount again.
                var latRaw = QueryHashTerminated(cmdGetSiteLat, logger);
                var latitude = ParseLatitudeDegrees(latRaw);
                _cachedSiteLatitudeDegrees = latitude;
                _hasCachedSiteLatitude = true;
                return latitude;
            }
        }

        /// <summary>
        /// Same caching rules as GetSiteLatitude, applied to longitude.
        /// </summary>
        public double GetSiteLongitude(string cmdGetSiteLon, TraceLogger logger)
        {
            EnsureConnected();
            lock (_siteCoordinateSync)
            {
                if (_hasCachedSiteLongitude)
                {
                    return _cachedSiteLongitudeDegrees;
                }

                if (string.IsNullOrWhiteSpace(cmdGetSiteLon))
                {
                    throw new DriverException("GetSiteLongitude command is not configured.");
                }

                var lonRaw = QueryHashTerminated(cmdGetSiteLon, logger);
                var longitude = ParseLongitudeDegrees(lonRaw);
                _cachedSiteLongitudeDegrees = longitude;
                _hasCachedSiteLongitude = true;
                return longitude;
            }
        }

        /// <summary>
        /// Sends the latitude using a template that may contain any init placeholder, which is why
        /// the longitude and the current local time are passed in too. The mount must answer '1';
        /// otherwise this throws a DriverException.
        /// </summary>
        public void SetSiteLatitude(double siteLatitudeDeg, string cmdSetSiteLat, double siteLongitudeDeg, TraceLogger logger)
        {
            EnsureConnected();
            if (string.IsNullOrWhiteSpace(cmdSetSiteLat))
            {
                throw new DriverException("SetSiteLatitude command is not configured.");
            }

            // The lock covers the read-timeout change, the exchange and the cache update, so two
            // site writes cannot interleave.
            lock (_siteCoordinateSync)
            {
                var localNow = DateTime.Now;
                var utcOffset = TimeZoneInfo.Local.GetUtcOffset(localNow);
                // The UTC offset is rounded to whole hours, away from zero; example: +5:30 gives
                // 5.5 and then 6.
                var utcOffsetHours = (int)Math.Round(utcOffset.TotalHours, MidpointRounding.AwayFromZero);
                var cmd = ApplyInitPlaceholders(cmdSetSiteLat, utcOffsetHours, siteLatitudeDeg, siteLongitudeDeg, localNow);
                if (string.IsNullOrWhiteSpace(cmd))
                {
                    throw new DriverException("SetSiteLatitude command is empty after placeholder expansion.");
                }

                // The port's read timeout is raised to at least ten seconds for this single
                // acknowledgement and restored in finally. Example: 2000 ms becomes 10000 ms, and
                // 15000 ms stays as it is.
                var prevRt = _serial.ReadTimeout;
                var accepted = false;
                try
                {
                    _serial.ReadTimeout = Math.Max(prevRt, 10000);
                    var ack = QueryFirstChar(cmd, logger);
                    // Only '1' counts as accepted; any other first character, or a timeout, leaves
                    // accepted false.
                    accepted = ack == '1';
                    if (!accepted)
                    {
                        throw new DriverException($"Site latitude rejected (ack='{ack}').");
                    }
                }
                finally
                {
                    // Restoring the timeout can fail if the port closed meanwhile; that error is
                    // ignored so the original exception still surfaces.
                    try { _serial.ReadTimeout = prevRt; } catch { }
                    // On acceptance the cache takes the new value. On rejection or failure the
                    // cache is cleared, so the next get reads the mount instead of trusting a
                    // guess.
                    if (accepted)
                    {
                        _cachedSiteLatitudeDegrees = siteLatitudeDeg;
                        _hasCachedSiteLatitude = true;
                    }
                    else
                    {
                        _hasCachedSiteLatitude = false;
                    }
                }
            }
        }

        /// <summary>
        /// Same sequence as SetSiteLatitude: placeholders filled from both coordinates and local
        /// time, ack '1' required, read timeout raised to at least ten seconds, cache updated only
        /// when accepted.
        /// </summary>
        public void SetSiteLongitude(double siteLongitudeDeg, string cmdSetSiteLon, double siteLatitudeDeg, TraceLogger logger)
        {
            EnsureConnected();
            if (string.IsNullOrWhiteSpace(cmdSetSiteLon))
            {
                throw new DriverException("SetSiteLongitude command is not configured.");
            }

            lock (_siteCoordinateSync)
            {
                var localNow = DateTime.Now;
                var utcOffset = TimeZoneInfo.Local.GetUtcOffset(localNow);
                var utcOffsetHours = (int)Math.Round(utcOffset.TotalHours, MidpointRounding.AwayFromZero);
                var cmd = ApplyInitPlaceholders(cmdSetSiteLon, utcOffsetHours, siteLatitudeDeg, siteLongitudeDeg, localNow);
                if (string.IsNullOrWhiteSpace(cmd))
                {
                    throw new DriverException("SetSiteLongitude command is empty after placeholder expansion.");
                }

                var prevRt = _serial.ReadTimeout;
                var accepted = false;
                try
                {
                    _serial.ReadTimeout = Math.Max(prevRt, 10000);
                    var ack = QueryFirstChar(cmd, logger);
                    accepted = ack == '1';
                    if (!accepted)
                    {
                        throw new DriverException($"Site longitude rejected (ack='{ack}').");
                    }
                }
                finally
                {
                    try { _serial.ReadTimeout = prevRt; } catch { }
                    if (accepted)
                    {
                        _cachedSiteLongitudeDegrees = siteLongitudeDeg;
                        _hasCachedSiteLongitude = true;
                    }
                    else
                    {
                        _hasCachedSiteLongitude = false;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the target RA and Dec, then the slew command, and blocks until the mount reports
        /// it has finished, the position matches, the timeout passes, or an abort arrives. Every
        /// exit path clears the slewing flag in finally.
        /// </summary>
        public void SlewToLx200(
            string cmdSetRaTemplate,
            string cmdSetDecTemplate,
            string cmdSlew,
            string cmdGetRa,
            string cmdGetDec,
            string cmdStatus,
            double rightAscensionHours,
            double declinationDegrees,
            TimeSpan timeout,
            TraceLogger logger)
        {
            EnsureConnected();
            // The abort snapshot is taken before any command is sent, so an abort during the set
            // or slew exchanges still ends the wait.
            var abortSnapshot = Volatile.Read(ref _abortCounter);
            // Marks slewing before the commands go out, so IsSlewing is true for the whole call.
            SetSlewing(true);
            try
            {
                logger?.LogMessage("Hardware.SlewTo", $"RA={rightAscensionHours}h Dec={declinationDegrees}deg");
                double raVal;
                double decVal;
                lock (_stateSync)
                {
                    // RA is wrapped into [0, 24) and Dec clamped to ±90; example: RA -1 becomes 23
                    // h and Dec 95 becomes 90.
                    raVal = NormalizeHours(rightAscensionHours);
                    decVal = Math.Max(-90, Math.Min(90, declinationDegrees));
                }

                var raHms = FormatRaHms(raVal);
                var decDms = FormatDecDms(decVal);
                // Both templates get both values, so either template may use {ra_hms} or
                // {dec_dms}.
                var raCmd = ApplyPlaceholders(cmdSetRaTemplate, raHms, decDms);
                var decCmd = ApplyPlaceholders(cmdSetDecTemplate, raHms, decDms);
                var raAck = QueryFirstChar(raCmd, logger);
                var decAck = QueryFirstChar(decCmd, logger);
                // Both set commands must answer '1'; the slew command is sent only after that.
                if (raAck != '1' || decAck != '1')
                {
                    throw new InvalidValueException("RA/Dec rejected by mount (expected '1' ack).");
                }

                // The slew command is accepted only when it answers '0'; any other first character
                // throws, and the finally block then clears the slewing flag.
                var slewAck = QueryFirstChar(cmdSlew, logger);
                if (slewAck != '0')
                {
                    throw new DriverException($"Slew command rejected (MS result='{slewAck}').");
                }
                // Forces the next RefreshStatus to poll, so the first wait pass sees the mount's
                // state after the slew command.
                lock (_stateSync)
                {
                    _isAtPark = false;
                    _isAtHome = false;
                    _lastStatusUtc = DateTime.MinValue;
                }

                // targetRa and targetDec repeat the normalising above, outside the lock, for the
                // arrival test.
                var deadline = DateTime.UtcNow + timeout;
                var targetRa = NormalizeHours(rightAscensionHours);
                var targetDec = Math.Max(-90, Math.Min(90, declinationDegrees));
                var confirmCount = 0;
                var lastPollUtc = DateTime.MinValue;
                // Stays false until a status reply shows busy. Before that, an idle reply alone is
                // not taken as arrival.
                var sawSlewingBusy = false;
                while (DateTime.UtcNow < deadline)
                {
                    // Another thread's AbortSlew changes the counter; the throw ends the wait and
                    // the finally clears the slewing flag.
                    if (Volatile.Read(ref _abortCounter) != abortSnapshot)
                    {
                        throw new DriverException("Slew aborted.");
                    }

                    // With a status command, the status bits decide when the slew is over and the
                    // position is only refreshed; without one, the position test below decides.
                    if (!string.IsNullOrWhiteSpace(cmdStatus))
                    {
                        RefreshStatus(cmdStatus, logger);
                        bool busy;
                        lock (_stateSync)
                        {
                            busy = _statusSlewing;
                        }
                        if (!busy)
                        {
                            // Until the mount has reported busy, idle means either a very short
                            // slew that has already arrived, which is checked against the
                            // 30-arcsec tolerance, or a mount that has not started yet, which is
                            // polled again after 200 ms.
                            if (!sawSlewingBusy)
                            {
                                var fastPos = QueryEquatorialPosition(cmdGetRa, cmdGetDec, logger);
                                if (IsCloseEnough(fastPos.raHours, fastPos.decDegrees, targetRa, targetDec))
                                {
                                    return;
                                }

                                Thread.Sleep(200);
                                continue;
                            }

                            // After busy has been seen, two idle passes in a row finish the slew.
                            // Because RefreshStatus polls at most once a second and this loop runs
                            // every 200 ms, both passes can read the same status sample.
                            confirmCount++;
                            if (confirmCount >= 2)
                            {
                                // Refreshes the cached position on exit, so a read right after
                                // the slew gives the arrived position, not one from mid-slew.
                                lock (_stateSync)
                                {
                                    _lastPositionUtc = DateTime.MinValue;
                                }
                                QueryEquatorialPosition(cmdGetRa, cmdGetDec, logger);
                                return;
                            }
                        }
                        else
                        {
                            // Any busy reply resets the idle count, so idle must be seen twice in
                            // a row after the last busy reply.
                            sawSlewingBusy = true;
                            confirmCount = 0;
                        }

                        // While status polling is in use, the position is queried at most every
                        // two seconds, and the loop just sleeps 200 ms in between.
                        if (DateTime.UtcNow - lastPollUtc < TimeSpan.FromSeconds(2))
                        {
                            Thread.Sleep(200);
                            continue;
                        }
                        lastPollUtc = DateTime.UtcNow;
                    }

                    // QueryEquatorialPosition caches for two seconds, so in the no-status path,
                    // which loops every 500 ms, only about one pass in four reads the mount.
                    var pos = QueryEquatorialPosition(cmdGetRa, cmdGetDec, logger);
                    // The arrival test applies only without a status command; with one, this query
                    // merely refreshes the cached position.
                    if (string.IsNullOrWhiteSpace(cmdStatus) && IsCloseEnough(pos.raHours, pos.decDegrees, targetRa, targetDec))
                    {
                        return;
                    }
                    Thread.Sleep(500);
                }

                // Reached after the full timeout with neither idle confirmation nor position
                // match; the finally still clears the slewing flag.
                throw new DriverException("Slew timeout waiting for target.");
            }
            finally
            {
                SetSlewing(false);
            }
        }

        /// <summary>
        /// Sends the new RA and Dec, then the sync command, and reads its '#'-terminated reply.
        /// Failures inside the try are logged and rethrown, so the caller learns that the mount
        /// was not synced.
        /// </summary>
        public void SyncToLx200(
            string cmdSetRaTemplate,
            string cmdSetDecTemplate,
            string cmdSync,
            string cmdGetRa,
            string cmdGetDec,
            double rightAscensionHours,
            double declinationDegrees,
            TraceLogger logger)
        {
            EnsureConnected();
            logger?.LogMessage("Hardware.SyncTo", $"RA={rightAscensionHours}h Dec={declinationDegrees}deg");
            // Refreshes the cached position from the mount before the sync and discards the
            // result; a timeout here propagates to the caller.
            _ = QueryRawEquatorialPosition(cmdGetRa, cmdGetDec, logger);
            // Everything from here on is caught below, so a rejected RA/Dec or a sync reply that
            // reads as an error is logged before it reaches the caller.
            try
            {
                var raHms = FormatRaHms(rightAscensionHours);
                var decDms = FormatDecDms(declinationDegrees);
                var raCmd = ApplyPlaceholders(cmdSetRaTemplate, raHms, decDms);
                var decCmd = ApplyPlaceholders(cmdSetDecTemplate, raHms, decDms);
                var raAck = QueryFirstChar(raCmd, logger);
                var decAck = QueryFirstChar(decCmd, logger);
                if (raAck != '1' || decAck != '1')
                {
                    throw new InvalidValueException("RA/Dec rejected by mount (expected '1' ack).");
                }

                // Optional :CM#/:CMR# response may not be '1' on some mounts.
                var syncReply = QueryHashTerminated(cmdSync, logger);
                // Any text the mount sends back is logged before it is checked.
                if (!string.IsNullOrWhiteSpace(syncReply))
                {
                    logger?.LogMessage("Hardware.SyncMsg", syncReply);
                }

                // Reply text containing error-like words (see LooksLikeUnsupportedCommand) becomes
                // an exception, which the catch below logs and rethrows.
                if (LooksLikeUnsupportedCommand(syncReply))
                {
                    throw new DriverException("Mount sync command not supported: " + syncReply);
                }

                // The position cache is invalidated so the next read asks the mount for its synced
                // coordinates.
                lock (_stateSync)
                {
                    // Mount driver cannot apply meaningful Sync; software offsets only skew tracking/reporting.
                    _raOffsetHours = 0;
                    _decOffsetDegrees = 0;
                    _lastPositionUtc = DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                // The failure path also invalidates the position cache, so nothing read before the
                // sync attempt is served afterwards.
                lock (_stateSync)
                {
                    // Do not skew RA/Dec reporting with offsets when using software sync.
                    _lastPositionUtc = DateTime.MinValue;
                }
                logger?.LogMessage("Hardware.SyncFallback", "Sync failed. " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends the park command, waits for the mount to go idle when a status command is
        /// configured, then marks the mount parked and turns tracking off. If the wait throws, or an
        /// AbortSlew comes during it, the mount is left not parked with tracking cleared.
        /// </summary>
        public void Park(string cmdPark, TraceLogger logger)
        {
            EnsureConnected();
            var abortSnapshot = Volatile.Read(ref _abortCounter);
            logger?.LogMessage("Hardware.Park", cmdPark ?? string.Empty);
            // The command is sent before any state changes, so a write failure leaves the state
            // untouched; a blank command sends nothing and the method still continues.
            SendBlindAllowEmpty(cmdPark, logger);

            try
            {
                // Recording Park as the long operation lets an AbortSlew from another thread
                // choose its park-specific abort path.
                lock (_stateSync)
                {
                    _isAtPark = false;
                    _isAtHome = false;
                    _isTracking = false;
                    _commandSlewing = true;
                    _longOperation = LongOperationKind.Park;
                }

                // The status command, which is also the source of the timeout, comes from
                // DriverSettings rather than a parameter; without a status command the mount is
                // marked parked right after sending.
                var statusCmd = DriverSettings.CmdStatus;
                if (!string.IsNullOrWhiteSpace(statusCmd))
                {
                    var timeout = TimeSpan.FromSeconds(Math.Max(1, DriverSettings.SlewTimeoutSec));
                    // The timeout is at least one second; idle must hold for three seconds before
                    // park counts as done.
                    WaitForIdle(statusCmd, timeout, TimeSpan.FromSeconds(3), logger);
                }

                // An AbortSlew from another thread during the wait leaves the mount not parked.
                if (Volatile.Read(ref _abortCounter) != abortSnapshot)
                {
                    throw new DriverException("Park aborted.");
                }

                // Reached only when the wait succeeded without an abort or no status command is
                // configured.
                lock (_stateSync)
                {
                    _isAtPark = true;
                    _isAtHome = false;
                    _commandSlewing = false;
                }
                // Sends the configured tracking-off command; a failure there is only logged and
                // the flag is cleared anyway.
                ApplyTrackingStateAfterOperation(false, logger);
            }
            finally
            {
                // Clears Park only if it is still the current kind, since AbortSlew may already
                // have reset it to None.
                lock (_stateSync)
                {
                    _commandSlewing = false;
                    if (_longOperation == LongOperationKind.Park)
                    {
                        _longOperation = LongOperationKind.None;
                    }
                }
            }
        }

        /// <summary>
        /// Compared case-insensitively in CommandString, which answers this command with three raw
        /// bytes instead of '#'-terminated text.
        /// </summary>
        private const string Cmd_ST = "@ST#";
        /// <summary>
        /// When Unpark or FindHome is given exactly this command, trimmed and case-insensitive,
        /// they first wait for the homing and slewing bits to clear.
        /// </summary>
        private const string Cmd_OG = "@OG#";
        /// <summary>
        /// One second between forced polls, followed by a half-second pause once the mount is idle.
        /// </summary>
        private static readonly TimeSpan OgPrecheckPollInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan OgPrecheckSettleDelay = TimeSpan.FromMilliseconds(500);

        private static bool IsOgCommand(string command)
        {
            return string.Equals((command ?? string.Empty).Trim(), Cmd_OG, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires a status command, because idleness cannot be checked otherwise. Polls with
        /// forcePoll so each attempt gets a fresh reply, and returns half a second after the first
        /// reply with both homing and slewing clear.
        /// </summary>
        private void WaitForOgPreconditions(string cmdStatus, TraceLogger logger, string context)
        {
            if (string.IsNullOrWhiteSpace(cmdStatus))
            {
                throw new DriverException(context + ": status command is required before sending @OG#.");
            }

            // Example: busy on attempts 1 to 3 and idle on 4 returns after about 3 s of waiting
            // plus the 0.5 s settle.
            for (var attempt = 1; attempt <= OgPrecheckMaxPolls; attempt++)
            {
                // Bypasses the one-second throttle; without it, attempts would re-read one stale
                // sample.
                RefreshStatus(cmdStatus, logger, true);
                bool homing;
                bool slewing;
                lock (_stateSync)
                {
                    homing = (_statusByte3 >> 7 & 1) == 1;
                    slewing = (_statusByte3 >> 6 & 1) == 1;
                }

                LogStateSnapshot(logger, "Hardware.OgPrecheck",
                    $"context={context} attempt={attempt}/{OgPrecheckMaxPolls} homingNow={homing} slewingNow={slewing}");

                // Both bits must be clear in the same reply; homing without slewing still counts
                // as busy.
                if (!homing && !slewing)
                {
                    Thread.Sleep(OgPrecheckSettleDelay);
                    return;
                }

                // No sleep after the final attempt, so the timeout is reported without an extra
                // second's delay.
                if (attempt < OgPrecheckMaxPolls)
                {
                    Thread.Sleep(OgPrecheckPollInterval);
                }
            }

            // The state is logged before throwing, to show which bit stayed set.
            LogStateSnapshot(logger, "Hardware.OgPrecheck.Timeout",
                $"context={context} attempts={OgPrecheckMaxPolls}");
            throw new DriverException("Cannot send @OG#: mount is not idle (homing/slewing did not clear).");
        }

        /// <summary>
        /// Sends the unpark command. With a status command it waits for homing to start and finish,
        /// or for a stretch of idle readings, then marks the mount at home, waits for idle and
        /// enables tracking. Without a status command it marks the mount at home at once.
        /// </summary>
        public void Unpark(string cmdUnpark, string cmdStatus, TraceLogger logger)
        {
            EnsureConnected();
            var abortSnapshot = Volatile.Read(ref _abortCounter);
            logger?.LogMessage("Hardware.Unpark", cmdUnpark ?? string.Empty);
            // The idle precheck applies only when the unpark command is the one stored in Cmd_OG.
            if (IsOgCommand(cmdUnpark))
            {
                WaitForOgPreconditions(cmdStatus, logger, "Unpark");
            }
            // A blank command sends nothing, but the wait below still runs if a status command is
            // set.
            SendBlindAllowEmpty(cmdUnpark, logger);

            // Without a status command the method skips straight to the at-home and tracking-on
            // steps at the end.
            if (!string.IsNullOrWhiteSpace(cmdStatus))
            {
                // Marks the mount as moving so that IsSlewing is true until a status reply
                // confirms the state.
                lock (_stateSync)
                {
                    _isAtPark = false;
                    _isAtHome = false;
                    // Count Unpark as an in-progress movement until status confirms it.
                    _commandSlewing = true;
                    // Seeding the previous homing bit as set makes RefreshStatus mark the mount at
                    // home on the first idle reply, through its 1 to 0 transition rule; the
                    // MinValue timestamp forces that reply to be fresh.
                    _lastHoming = true;
                    _lastStatusUtc = DateTime.MinValue;
                }

                // The unpark wait uses the home timeout from DriverSettings, with a minimum of one
                // second.
                var timeoutSec = Math.Max(1, DriverSettings.HomeTimeoutSec);
                var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(timeoutSec);
                // sawHomingBusy records that the homing bit was seen. The two counters count
                // consecutive loop passes; they are not separate status polls.
                var sawHomingBusy = false;
                var stableIdle = 0;
                var stableNotHoming = 0;
                var nextWaitLogAtUtc = DateTime.UtcNow;
                try
                {
                    while (DateTime.UtcNow < deadline)
                    {
                        // An AbortSlew from another thread ends the wait here, and the finally
                        // clears the command flag.
                        if (Volatile.Read(ref _abortCounter) != abortSnapshot)
                        {
                            throw new DriverException("Unpark aborted.");
                        }

                        // The status is throttled, so at the 200 ms loop rate most passes re-read
                        // the same sample.
                        RefreshStatus(cmdStatus, logger);
                        // Gives a pending abort command its chance to go out while the wait is
                        // still running.
                        TryFirePendingAbortIfPossible(cmdStatus, logger);
                        bool homingNow;
                        bool slewingNow;
                        lock (_stateSync)
                        {
                            homingNow = (_statusByte3 >> 7 & 1) == 1;
                            slewingNow = _statusSlewing;
                        }

                        // Any homing reply resets both counters, so completion requires readings
                        // after the last homing reply.
                        if (homingNow)
                        {
                            sawHomingBusy = true;
                            stableIdle = 0;
                            stableNotHoming = 0;
                        }
                        else if (sawHomingBusy)
                        {
                            // Once homing has been seen, two passes without it count as
                            // completion; these can be the same status sample read twice.
                            stableNotHoming++;
                            if (stableNotHoming >= 2)
                            {
                                lock (_stateSync)
                                {
                                    _isAtHome = true;
                                    _isAtPark = false;
                                    _commandSlewing = false;
                                }

                                // Gives the final idle wait the rest of the deadline, but at least
                                // one second so its one-second idle hold can be met.
                                var remaining = deadline - DateTime.UtcNow;
                                if (remaining < TimeSpan.FromSeconds(1))
                                {
                                    remaining = TimeSpan.FromSeconds(1);
                                }
                                // Tracking is turned on only after this idle wait; a timeout here
                                // throws and skips tracking.
                                WaitForIdle(cmdStatus, remaining, TimeSpan.FromSeconds(1), logger);
                                if (Volatile.Read(ref _abortCounter) != abortSnapshot)
                                {
                                    throw new DriverException("Unpark aborted.");
                                }
                                ApplyTrackingStateAfterOperation(true, logger);
                                return;
                            }
                        }
                        else if (!slewingNow)
                        {
                            // Some mounts may not assert homing breakout quickly/reliably; if idle for a while, accept completion.
                            stableIdle++;
                            // Five idle passes, about one second at 200 ms each, without homing
                            // ever being seen also count as completion.
                            if (stableIdle >= 5)
                            {
                                lock (_stateSync)
                                {
                                    _isAtHome = true;
                                    _isAtPark = false;
                                    _commandSlewing = false;
                                }

                                var remaining = deadline - DateTime.UtcNow;
                                if (remaining < TimeSpan.FromSeconds(1))
                                {
                                    remaining = TimeSpan.FromSeconds(1);
                                }
                                WaitForIdle(cmdStatus, remaining, TimeSpan.FromSeconds(1), logger);
                                if (Volatile.Read(ref _abortCounter) != abortSnapshot)
                                {
                                    throw new DriverException("Unpark aborted.");
                                }
                                ApplyTrackingStateAfterOperation(true, logger);
                                return;
                            }
                        }
                        else
                        {
                            // Slewing without homing resets only the idle count, and sawHomingBusy
                            // stays false.
                            stableIdle = 0;
                        }

                        var logNow = DateTime.UtcNow;
                        // The wait state is logged at most once a second.
                        if (logger != null && logNow >= nextWaitLogAtUtc)
                        {
                            var remainingMs = (int)Math.Max(0, Math.Round((deadline - logNow).TotalMilliseconds));
                            LogStateSnapshot(logger, "Hardware.Unpark.Wait",
                                $"sawHoming={sawHomingBusy} homingNow={homingNow} busyNow={slewingNow} stableNotHoming={stableNotHoming} stableIdle={stableIdle} remainingMs={remainingMs}");
                            nextWaitLogAtUtc = logNow.AddSeconds(1);
                        }

                        Thread.Sleep(200);
                    }

                    LogStateSnapshot(logger, "Hardware.Unpark.Timeout", "homing-wait-timeout");
                    throw new DriverException("Unpark timeout waiting for homing to complete.");
                }
                finally
                {
                    // Runs on success, timeout and abort alike, so IsSlewing stops relying on the
                    // command flag.
                    lock (_stateSync)
                    {
                        _commandSlewing = false;
                    }
                }
            }

            // Without a status command the mount is assumed at home as soon as the command has
            // been sent.
            lock (_stateSync)
            {
                _isAtPark = false;
                _isAtHome = true;
            }

            ApplyTrackingStateAfterOperation(true, logger);
        }

        /// <summary>
        /// A blank command sends nothing, but the tracking flag is still set to the requested
        /// value.
        /// </summary>
        public void SetTracking(bool enabled, string cmdOn, string cmdOff, TraceLogger logger)
        {
            EnsureConnected();
            var cmd = enabled ? cmdOn : cmdOff;
            logger?.LogMessage("Hardware.Tracking", $"{enabled} cmd={cmd}");
            // Sends with no reply expected; any bytes that arrive within 50 ms are logged and
            // dropped.
            SendBlindAllowEmpty(cmd, logger);
            lock (_stateSync)
            {
                _isTracking = enabled;
            }
        }

        /// <summary>
        /// Maps an ASCOM drive rate to its configured command and sends it. No rate is stored, so
        /// nothing here reports the current rate.
        /// </summary>
        public void SetTrackingRate(DriveRates rate, string cmdSidereal, string cmdSolar, string cmdLunar, TraceLogger logger)
        {
            EnsureConnected();
            string cmd;
            switch (rate)
            {
                case DriveRates.driveSidereal:
                    cmd = cmdSidereal;
                    break;
                case DriveRates.driveSolar:
                    cmd = cmdSolar;
                    break;
                case DriveRates.driveLunar:
                    cmd = cmdLunar;
                    break;
                // Drive rates other than sidereal, solar and lunar are rejected before anything is
                // sent.
                default:
                    throw new DriverException("Unsupported TrackingRate: " + rate);
            }

            // A known rate without a configured command throws instead of being skipped silently.
            if (string.IsNullOrWhiteSpace(cmd))
            {
                throw new DriverException("Tracking rate command is not configured for: " + rate);
            }

            logger?.LogMessage("Hardware.TrackingRate", $"{rate} cmd={cmd}");
            SendBlindAllowEmpty(cmd, logger);
        }

        /// <summary>
        /// Sends the home command, waits for idle when a status command is set, then marks the
        /// mount at home and enables tracking. Failures are logged with a state snapshot and
        /// rethrown.
        /// </summary>
        public void FindHome(string cmdHome, string cmdStatus, TraceLogger logger)
        {
            EnsureConnected();
            var abortSnapshot = Volatile.Read(ref _abortCounter);
            logger?.LogMessage("Hardware.FindHome", cmdHome ?? string.Empty);
            LogStateSnapshot(logger, "Hardware.FindHome.State", "before-send");
            // The idle precheck applies only when the home command is the one stored in Cmd_OG.
            if (IsOgCommand(cmdHome))
            {
                WaitForOgPreconditions(cmdStatus, logger, "FindHome");
            }
            // The command is sent before the state changes, so a write failure leaves the home and
            // park flags as they were.
            SendBlindAllowEmpty(cmdHome, logger);

            try
            {
                // Forces a fresh first poll and records Home so that AbortSlew picks its homing
                // path.
                lock (_stateSync)
                {
                    _isAtHome = false;
                    _commandSlewing = true;
                    _lastStatusUtc = DateTime.MinValue;
                    _longOperation = LongOperationKind.Home;
                }
                LogStateSnapshot(logger, "Hardware.FindHome.State", "after-send");

                if (!string.IsNullOrWhiteSpace(cmdStatus))
                {
                    // Same home timeout as Unpark, with a minimum of one second; idle must hold
                    // for one second.
                    var timeout = TimeSpan.FromSeconds(Math.Max(1, DriverSettings.HomeTimeoutSec));
                    WaitForIdle(cmdStatus, timeout, TimeSpan.FromSeconds(1), logger);
                }

                // An AbortSlew from another thread during the wait leaves the mount not at home.
                if (Volatile.Read(ref _abortCounter) != abortSnapshot)
                {
                    throw new DriverException("FindHome aborted.");
                }

                // Without a status command the mount is treated as homed immediately after
                // sending.
                lock (_stateSync)
                {
                    _isAtHome = true;
                    _isAtPark = false;
                    _commandSlewing = false;
                }

                // The tracking-on command follows the at-home marking; its failure is only logged.
                ApplyTrackingStateAfterOperation(true, logger);
            }
            catch (Exception ex)
            {
                // A timeout or abort leaves _isAtHome false, as set after sending.
                LogStateSnapshot(logger, "Hardware.FindHome.Error", ex.GetType().Name + ": " + ex.Message);
                throw;
            }
            finally
            {
                // Clears Home only if it is still the current kind, since AbortSlew may already
                // have reset it.
                lock (_stateSync)
                {
                    _commandSlewing = false;
                    if (_longOperation == LongOperationKind.Home)
                    {
                        _longOperation = LongOperationKind.None;
                    }
                }
                LogStateSnapshot(logger, "Hardware.FindHome.State", "finally");
            }
        }

        /// <summary>
        /// Waits until the RA and Dec drift rates stay under fixed limits for stableHold, sampling
        /// about every 500 ms, and throws on abort or timeout. Each sample queries the mount
        /// directly and bypasses the two-second cache.
        /// </summary>
        private void WaitForPositionStable(string cmdGetRa, string cmdGetDec, TimeSpan timeout, TimeSpan stableHold, int abortSnapshot,
            TraceLogger logger)
        {
            if (string.IsNullOrWhiteSpace(cmdGetRa) || string.IsNullOrWhiteSpace(cmdGetDec))
            {
                throw new DriverException("GetRA/GetDec commands are not configured.");
            }

            // Requires both position commands, checked before any query is sent.
            var deadline = DateTime.UtcNow + timeout;
            (double raHours, double decDegrees)? prev = null;
            DateTime? prevAt = null;
            DateTime? stableSince = null;

            while (DateTime.UtcNow < deadline)
            {
                // The same abort check as the other abortable waits, against the caller's
                // snapshot.
                if (Volatile.Read(ref _abortCounter) != abortSnapshot)
                {
                    throw new DriverException("Operation aborted.");
                }

                var now = DateTime.UtcNow;
                // Two serial exchanges per sample; a timeout or parse error propagates out of the
                // wait.
                var cur = QueryRawEquatorialPosition(cmdGetRa, cmdGetDec, logger);
                if (prev.HasValue && prevAt.HasValue)
                {
                    // The time step is floored at 1 ms so two samples with equal timestamps cannot
                    // divide by zero.
                    var dtSec = Math.Max(0.001, (now - prevAt.Value).TotalSeconds);
                    var raDeltaHours = DiffRaHours(prev.Value.raHours, cur.raHours);
                    var decDeltaDeg = Math.Abs(cur.decDegrees - prev.Value.decDegrees);
                    // RA drift is in seconds of time per second, and Dec drift in arcseconds per
                    // second. Example: an RA change of 0.0005 h over 0.5 s is 1.8 s/s, which is
                    // stable; a Dec change of 0.01 degrees over 0.5 s is 72 arcsec/s, which is
                    // not.
                    var raRateSecPerSec = (raDeltaHours * 3600.0) / dtSec;
                    var decRateArcsecPerSec = (decDeltaDeg * 3600.0) / dtSec;
                    // Practically "stopped" when drift is tiny.
                    const double StablePosEpsRaSecPerSec = 2.5;
                    const double StablePosEpsDecArcsecPerSec = 60.0; // 1.0 arcmin/sec
                    // Both rates must be under their limits; stableSince keeps the time of the
                    // first stable pair.
                    if (raRateSecPerSec <= StablePosEpsRaSecPerSec && decRateArcsecPerSec <= StablePosEpsDecArcsecPerSec)
                    {
                        if (!stableSince.HasValue)
                        {
                            stableSince = now;
                        }
                    }
                    else
                    {
                        // Any fast pair restarts the stable period from scratch.
                        stableSince = null;
                    }
                }

                // The first sample only seeds the previous value, so stability needs at least two
                // samples.
                prev = cur;
                prevAt = now;

                // Example: with stableHold of 3 s and samples every 0.5 s, this returns about 3 s
                // after the first stable pair if every later pair stays stable.
                if (stableSince.HasValue && DateTime.UtcNow - stableSince.Value >= stableHold)
                {
                    return;
                }

                Thread.Sleep(500);
            }

            throw new DriverException("Timeout waiting for position to become stable.");
        }

        /// <summary>
        /// Returns the shorter angular distance between two RA values, in hours, across the 0/24
        /// wrap. Example: 23.9 h and 0.1 h give 358.5 and 1.5 degrees, so a 357-degree gap becomes
        /// 3 degrees, which is 0.2 h.
        /// </summary>
        private static double DiffRaHours(double aHours, double bHours)
        {
            var aDeg = NormalizeHours(aHours) * 15.0;
            var bDeg = NormalizeHours(bHours) * 15.0;
            // Inputs are normalised first, so the difference is at most 360 before the fold below.
            var diffDeg = Math.Abs(aDeg - bDeg) % 360.0;
            if (diffDeg > 180.0)
            {
                diffDeg = 360.0 - diffDeg;
            }
            return diffDeg / 15.0;
        }

        /// <summary>
        /// Polls the status roughly every 200 ms and returns once it has read idle continuously for
        /// idleHold, whether or not busy was seen; throws on timeout. It does not check the abort
        /// counter, but it does give a pending abort command its chance to fire.
        /// </summary>
        private void WaitForIdle(string cmdStatus, TimeSpan timeout, TimeSpan idleHold, TraceLogger logger)
        {
            var deadline = DateTime.UtcNow + timeout;
            var sawBusy = false;
            DateTime? idleSince = null;
            var nextWaitLogAtUtc = DateTime.UtcNow;
            // A throttled first read; a fresh reply is fetched only if the last one is at least a
            // second old.
            RefreshStatus(cmdStatus, logger);
            while (DateTime.UtcNow < deadline)
            {
                RefreshStatus(cmdStatus, logger);
                TryFirePendingAbortIfPossible(cmdStatus, logger);
                bool busy;
                lock (_stateSync)
                {
                    busy = _statusSlewing;
                }
                // A busy reply restarts the idle period. Example: with a 3 s idleHold, idle from
                // t=0, busy at t=2 and idle again from t=2.2 returns at about t=5.2.
                if (busy)
                {
                    sawBusy = true;
                    idleSince = null;
                }
                else
                {
                    // The first idle pass only starts the timer, so a return needs at least two
                    // passes spanning idleHold.
                    if (!idleSince.HasValue)
                    {
                        idleSince = DateTime.UtcNow;
                    }
                    else if (DateTime.UtcNow - idleSince.Value >= idleHold)
                    {
                        if (sawBusy || !busy)
                        {
                            return;
                        }
                    }
                }

                // Logged at most once a second while waiting.
                var nowUtc = DateTime.UtcNow;
                if (logger != null && nowUtc >= nextWaitLogAtUtc)
                {
                    var idleMs = idleSince.HasValue ? (int)Math.Max(0, Math.Round((nowUtc - idleSince.Value).TotalMilliseconds)) : 0;
                    var remainingMs = (int)Math.Max(0, Math.Round((deadline - nowUtc).TotalMilliseconds));
                    LogStateSnapshot(logger, "Hardware.WaitForIdle",
                        $"busy={busy} sawBusy={sawBusy} idleMs={idleMs} remainingMs={remainingMs}");
                    nextWaitLogAtUtc = nowUtc.AddSeconds(1);
                }

                Thread.Sleep(200);
            }

            LogStateSnapshot(logger, "Hardware.WaitForIdle.Timeout", "deadline-reached");
            throw new DriverException("Timeout waiting for mount to become idle.");
        }

        /// <summary>
        /// Like WaitForIdle but abortable. If the mount never went busy, it returns after idleHold
        /// of idle. If busy was seen, it waits a further postIdleWatch after idleHold, and any busy
        /// reply restarts the whole sequence. Example: idleHold 1 s and postIdleWatch 2 s need
        /// about 3 s of unbroken idle.
        /// </summary>
        private void WaitForIdleStable(string cmdStatus, TimeSpan timeout, TimeSpan idleHold, TimeSpan postIdleWatch, int abortSnapshot,
            TraceLogger logger)
        {
            var deadline = DateTime.UtcNow + timeout;
            var sawBusy = false;
            DateTime? idleSince = null;
            DateTime? finishAt = null;
            RefreshStatus(cmdStatus, logger);
            while (DateTime.UtcNow < deadline)
            {
                if (Volatile.Read(ref _abortCounter) != abortSnapshot)
                {
                    throw new DriverException("Operation aborted.");
                }

                RefreshStatus(cmdStatus, logger);
                bool busy;
                lock (_stateSync)
                {
                    busy = _statusSlewing;
                }
                // Busy clears both the idle start and the finish time.
                if (busy)
                {
                    sawBusy = true;
                    idleSince = null;
                    finishAt = null;
                }
                else
                {
                    if (!idleSince.HasValue)
                    {
                        idleSince = DateTime.UtcNow;
                    }
                    if (!sawBusy && DateTime.UtcNow - idleSince.Value >= idleHold)
                    {
                        // Already idle and never observed the axis busy: done.
                        return;
                    }
                    // The finish time is fixed once, at the moment idleHold is first met after the
                    // last busy reply.
                    if (!finishAt.HasValue && DateTime.UtcNow - idleSince.Value >= idleHold)
                    {
                        finishAt = DateTime.UtcNow + postIdleWatch;
                    }
                    // Returns only once the post-idle watch has passed without a busy reply.
                    if (finishAt.HasValue && DateTime.UtcNow >= finishAt.Value)
                    {
                        return;
                    }
                }

                Thread.Sleep(200);
            }

            throw new DriverException("Timeout waiting for mount to become stably idle.");
        }

        /// <summary>
        /// Stops motion in a way chosen from the current status bits and the recorded long
        /// operation, then always clears manual-move and pulse-guide state. If connected it talks
        /// to the mount; if not, it only resets local state.
        /// </summary>
        public void AbortSlew(string cmdAbort, TraceLogger logger)
        {
            // Incremented first, so any slew, unpark or position wait on another thread throws on
            // its next pass.
            Interlocked.Increment(ref _abortCounter);

            Timer raTimerToClose = null;
            Timer decTimerToClose = null;

            // Manual-move and pulse-guide state is still cleared below when disconnected.
            if (IsConnected)
            {
                logger?.LogMessage("Hardware.AbortSlew", cmdAbort ?? string.Empty);
                var abortCmd = cmdAbort ?? string.Empty;
                // All abort-related commands come from DriverSettings; only the plain abort
                // command is a parameter.
                var statusCmd = DriverSettings.CmdStatus;
                var stopMotorCmd = DriverSettings.CmdMotorEnableOff;
                var motorOnCmd = DriverSettings.CmdMotorEnableOn;
                var trackingOffCmd = DriverSettings.CmdTrackingOff;

                LongOperationKind op;
                // The operation kind is read once, before any command is sent, so later changes by
                // other threads do not alter the branch taken.
                lock (_stateSync)
                {
                    op = _longOperation;
                }

                var homingNow = false;
                var manualSlewNow = false;
                // RefreshStatus is not forced here, so a status reply up to a second old may
                // decide the mode.
                if (!string.IsNullOrWhiteSpace(statusCmd))
                {
                    try
                    {
                        // A failed poll leaves both bits false, and the mode is then chosen from
                        // the operation kind alone.
                        RefreshStatus(statusCmd, logger);
                        lock (_stateSync)
                        {
                            homingNow = (_statusByte3 >> 7 & 1) == 1;
                            manualSlewNow = (_statusByte3 >> 6 & 1) == 1;
                        }
                    }
                    catch
                    {
                        // If status polling fails, continue with best-effort abort below.
                    }
                }

                // Logs the inputs that decide the branch below.
                LogStateSnapshot(logger, "Hardware.AbortSlew.State",
                    $"op={op} homingBit={homingNow} slewBit={manualSlewNow}");

                // Manual v1 can only be aborted by ':Q#' while Vix slewing bit is set.
                if (!homingNow && manualSlewNow)
                {
                    logger?.LogMessage("Hardware.AbortSlew.Mode", $"':Q#' abort (op={op}, slewingBit=1)");
                    // State is cleared before the abort command is sent, so IsSlewing drops at
                    // once and pending aborts are cancelled.
                    lock (_stateSync)
                    {
                        _pendingAbortCmd = null;
                        _pendingAbortUntilUtc = DateTime.MinValue;
                        _longOperation = LongOperationKind.None;
                        _commandSlewing = false;
                        _isAtPark = false;
                        _isAtHome = false;
                    }
                    // A blank abort command clears the state but sends nothing.
                    if (!string.IsNullOrWhiteSpace(abortCmd))
                    {
                        SendBlindAllowEmpty(abortCmd, logger);
                    }
                }
                else if (homingNow || op == LongOperationKind.Home || op == LongOperationKind.Park)
                {
                    // This branch covers homing in progress and any Park or Home operation without
                    // the slewing-only condition above.
                    logger?.LogMessage("Hardware.AbortSlew.Mode", $"ME abort (op={op}, homing={homingNow})");
                    // The start time anchors the fixed finalize delays below, so time spent
                    // waiting for the home bit counts toward them.
                    var abortStartUtc = DateTime.UtcNow;
                    lock (_stateSync)
                    {
                        _pendingAbortCmd = null;
                        _pendingAbortUntilUtc = DateTime.MinValue;
                        _longOperation = LongOperationKind.None;
                        _commandSlewing = false;
                        _isAtHome = false;
                        _isAtPark = false;
                        _isTracking = false;
                    }
                    // The motor-enable-off command goes out straight away; restoring the motors is
                    // left to the background task.
                    SendBlindAllowEmpty(stopMotorCmd, logger);

                    var timeout = TimeSpan.FromSeconds(Math.Max(1, DriverSettings.HomeTimeoutSec));
                    // Homing or a Home operation: wait for the home bit to clear, then until a
                    // fixed delay after the abort start, then send tracking-off, pause one second,
                    // and send motor-on.
                    if (!string.IsNullOrWhiteSpace(statusCmd) && (homingNow || op == LongOperationKind.Home))
                    {
                        // The delay is 270 s when a park was interrupted while the homing bit was
                        // set, otherwise 180 s. Example: if the home bit clears 40 s after the
                        // abort, the task then sleeps about 140 s of a 180 s delay.
                        var delaySeconds = (op == LongOperationKind.Park && homingNow) ? 270 : 180;
                        Interlocked.Increment(ref _abortFinalizeInProgress);
                        // Runs on the thread pool, so AbortSlew returns at once; errors are only
                        // logged, and the counter is decremented in finally so AbortInProgress
                        // cannot stay stuck.
                        Task.Run(() =>
                        {
                            try
                            {
                                WaitForHomeBitClearNoAbort(statusCmd, timeout, logger);
                                // If the home-bit wait already took longer than the delay, the
                                // sleep is skipped.
                                var finalizeUtc = abortStartUtc.AddSeconds(delaySeconds);
                                var utcNow = DateTime.UtcNow;
                                if (utcNow < finalizeUtc)
                                {
                                    var delayMs = (int)Math.Min(int.MaxValue, Math.Max(0, (finalizeUtc - utcNow).TotalMilliseconds));
                                    logger?.LogMessage("Hardware.AbortSlew.HomeFinalize", $"Waiting {delayMs}ms (delaySec={delaySeconds}) before FD0/ME1.");
                                    Thread.Sleep(delayMs);
                                }
                                // Tracking-off first, then one second, then motor-on.
                                SendBlindAllowEmpty(trackingOffCmd, logger);
                                Thread.Sleep(1000);
                                SendBlindAllowEmpty(motorOnCmd, logger);
                            }
                            catch (Exception ex)
                            {
                                logger?.LogMessage("Hardware.AbortSlew.HomeFinalizeError", ex.ToString());
                            }
                            finally
                            {
                                Interlocked.Decrement(ref _abortFinalizeInProgress);
                            }
                        });
                    }
                    else if (!string.IsNullOrWhiteSpace(statusCmd) && op == LongOperationKind.Park && !homingNow && !manualSlewNow)
                    {
                        // A Park interrupted with neither bit set follows the same pattern with a
                        // fixed 90-second delay.
                        Interlocked.Increment(ref _abortFinalizeInProgress);
                        Task.Run(() =>
                        {
                            try
                            {
                                WaitForHomeBitClearNoAbort(statusCmd, timeout, logger);
                                // Example: if the home bit is already clear, the task sleeps about
                                // 90 s from the abort before sending the two commands.
                                var finalizeUtc = abortStartUtc.AddSeconds(90);
                                var utcNow = DateTime.UtcNow;
                                if (utcNow < finalizeUtc)
                                {
                                    var delayMs = (int)Math.Min(int.MaxValue, Math.Max(0, (finalizeUtc - utcNow).TotalMilliseconds));
                                    logger?.LogMessage("Hardware.AbortSlew.ParkFinalize", $"Waiting {delayMs}ms (delaySec={90}) before FD0/ME1.");
                                    Thread.Sleep(delayMs);
                                }
                                SendBlindAllowEmpty(trackingOffCmd, logger);
                                Thread.Sleep(1000);
                                SendBlindAllowEmpty(motorOnCmd, logger);
                            }
                            catch (Exception ex)
                            {
                                logger?.LogMessage("Hardware.AbortSlew.ParkFinalizeError", ex.ToString());
                            }
                            finally
                            {
                                Interlocked.Decrement(ref _abortFinalizeInProgress);
                            }
                        });
                    }
                    else
                    {
                        // Reached only when no status command is configured, since every case with
                        // one is handled by the two branches above. It waits for the position to
                        // hold still for three seconds, then sends motor-on followed by
                        // tracking-off.
                        Interlocked.Increment(ref _abortFinalizeInProgress);
                        Task.Run(() =>
                        {
                            const int StableHoldSec = 3;
                            try
                            {
                                // Uses position drift instead of status bits and the home timeout
                                // as its limit; a timeout is logged, and then motor-on and
                                // tracking-off are not sent.
                                WaitForPositionStableNoAbort(DriverSettings.CmdGetRa, DriverSettings.CmdGetDec, timeout, TimeSpan.FromSeconds(StableHoldSec), logger);
                                SendBlindAllowEmpty(motorOnCmd, logger);
                                SendBlindAllowEmpty(trackingOffCmd, logger);
                            }
                            catch (Exception exInner)
                            {
                                logger?.LogMessage("Hardware.AbortSlew.ParkFinalizeError", exInner.ToString());
                            }
                            finally
                            {
                                Interlocked.Decrement(ref _abortFinalizeInProgress);
                            }
                        });
                    }
                }
                else if (!string.IsNullOrWhiteSpace(abortCmd))
                {
                    // Neither slewing nor homing nor a Park or Home operation: only the plain
                    // abort command is sent.
                    SendBlindAllowEmpty(abortCmd, logger);
                }
            }

            // Runs whether or not the mount was reached: stops manual-move tracking, cancels both
            // pulse axes by bumping their generations, and detaches their timers.
            lock (_stateSync)
            {
                _manualMoveAxisMask = 0;
                _manualMoveSettlingUntilUtc = DateTime.MinValue;
                _pulseGuidingUntilUtc = DateTime.MinValue;
                _pulseGuideRaUntilUtc = DateTime.MinValue;
                _pulseGuideDecUntilUtc = DateTime.MinValue;
                _pulseGuideRaDirection = 0;
                _pulseGuideDecDirection = 0;
                _pulseGuideRaGeneration++;
                _pulseGuideDecGeneration++;
                raTimerToClose = _pulseGuideRaTimer;
                decTimerToClose = _pulseGuideDecTimer;
                _pulseGuideRaTimer = null;
                _pulseGuideDecTimer = null;
                _lastRaMoveDir = 0;
                _lastDecMoveDir = 0;
            }

            // Timers are disposed outside the lock; a callback already queued finds a newer
            // generation and returns.
            DisposeTimerQuiet(raTimerToClose);
            DisposeTimerQuiet(decTimerToClose);
            // Also clears the command flag and the async hold, so IsSlewing only reflects status,
            // settle time and finalize tasks.
            SetSlewing(false);
        }

        /// <summary>
        /// Polls until two consecutive passes show the homing bit clear, or throws on timeout. It
        /// ignores the abort counter because it runs inside AbortSlew's own finalize task, after
        /// the counter has already changed.
        /// </summary>
        private void WaitForHomeBitClearNoAbort(string cmdStatus, TimeSpan timeout, TraceLogger logger)
        {
            if (string.IsNullOrWhiteSpace(cmdStatus))
            {
                throw new DriverException("Status command is not configured.");
            }

            var deadline = DateTime.UtcNow + timeout;
            var stable = 0;
            var nextWaitLogAtUtc = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline)
            {
                RefreshStatus(cmdStatus, logger);
                bool homing;
                lock (_stateSync)
                {
                    homing = (_statusByte3 >> 7 & 1) == 1;
                }
                // Example: readings of homing, clear, homing, clear, clear return on the fifth
                // pass; each homing reading resets the count.
                if (!homing)
                {
                    stable++;
                    if (stable >= 2)
                    {
                        return;
                    }
                }
                else
                {
                    stable = 0;
                }

                var nowUtc = DateTime.UtcNow;
                if (logger != null && nowUtc >= nextWaitLogAtUtc)
                {
                    var remainingMs = (int)Math.Max(0, Math.Round((deadline - nowUtc).TotalMilliseconds));
                    LogStateSnapshot(logger, "Hardware.WaitForHomeBitClear", $"homingNow={homing} stableNotHoming={stable} remainingMs={remainingMs}");
                    nextWaitLogAtUtc = nowUtc.AddSeconds(1);
                }

                Thread.Sleep(200);
            }

            LogStateSnapshot(logger, "Hardware.WaitForHomeBitClear.Timeout", "deadline-reached");
            throw new DriverException("Timeout waiting for Home bit to clear.");
        }

        /// <summary>
        /// Same drift test as WaitForPositionStable, without the abort check, and with the last
        /// measured rates logged once a second. AbortSlew's background task uses it after the
        /// counter has changed.
        /// </summary>
        private void WaitForPositionStableNoAbort(string cmdGetRa, string cmdGetDec, TimeSpan timeout, TimeSpan stableHold, TraceLogger logger)
        {
            if (string.IsNullOrWhiteSpace(cmdGetRa) || string.IsNullOrWhiteSpace(cmdGetDec))
            {
                throw new DriverException("GetRA/GetDec commands are not configured.");
            }

            var deadline = DateTime.UtcNow + timeout;
            (double raHours, double decDegrees)? prev = null;
            DateTime? prevAt = null;
            DateTime? stableSince = null;
            var lastRaRate = -1.0;
            var lastDecRate = -1.0;
            var nextWaitLogAtUtc = DateTime.UtcNow;

            while (DateTime.UtcNow < deadline)
            {
                var now = DateTime.UtcNow;
                var cur = QueryRawEquatorialPosition(cmdGetRa, cmdGetDec, logger);
                if (prev.HasValue && prevAt.HasValue)
                {
                    var dtSec = Math.Max(0.001, (now - prevAt.Value).TotalSeconds);
                    var raDeltaHours = DiffRaHours(prev.Value.raHours, cur.raHours);
                    var decDeltaDeg = Math.Abs(cur.decDegrees - prev.Value.decDegrees);
                    var raRateSecPerSec = (raDeltaHours * 3600.0) / dtSec;
                    var decRateArcsecPerSec = (decDeltaDeg * 3600.0) / dtSec;
                    // The rates are kept for logging; -1 means no pair of samples has been taken
                    // yet.
                    lastRaRate = raRateSecPerSec;
                    lastDecRate = decRateArcsecPerSec;
                    const double StablePosEpsRaSecPerSec = 2.5;
                    const double StablePosEpsDecArcsecPerSec = 60.0;
                    if (raRateSecPerSec <= StablePosEpsRaSecPerSec && decRateArcsecPerSec <= StablePosEpsDecArcsecPerSec)
                    {
                        if (!stableSince.HasValue)
                        {
                            stableSince = now;
                        }
                    }
                    else
                    {
                        stableSince = null;
                    }
                }

                prev = cur;
                prevAt = now;

                if (stableSince.HasValue && DateTime.UtcNow - stableSince.Value >= stableHold)
                {
                    return;
                }

                if (logger != null && now >= nextWaitLogAtUtc)
                {
                    var stableMs = stableSince.HasValue ? (int)Math.Max(0, Math.Round((now - stableSince.Value).TotalMilliseconds)) : 0;
                    var remainingMs = (int)Math.Max(0, Math.Round((deadline - now).TotalMilliseconds));
                    LogStateSnapshot(logger, "Hardware.WaitForPositionStable",
                        $"raRate={lastRaRate:0.###}sec/s decRate={lastDecRate:0.###}arcsec/s stableMs={stableMs} remainingMs={remainingMs}");
                    nextWaitLogAtUtc = now.AddSeconds(1);
                }

                Thread.Sleep(500);
            }

            LogStateSnapshot(logger, "Hardware.WaitForPositionStable.Timeout", "deadline-reached");
            throw new DriverException("Timeout waiting for position to become stable.");
        }

        /// <summary>
        /// Sends the pending abort command once, and only while the last status shows slewing
        /// without homing. An expired or blank entry is discarded.
        /// </summary>
        private void TryFirePendingAbortIfPossible(string statusCmd, TraceLogger logger)
        {
            string pending;
            lock (_stateSync)
            {
                // The status bytes used below are whatever the caller's last RefreshStatus stored.
                if (DateTime.UtcNow >= _pendingAbortUntilUtc || string.IsNullOrWhiteSpace(_pendingAbortCmd))
                {
                    _pendingAbortCmd = null;
                    _pendingAbortUntilUtc = DateTime.MinValue;
                    return;
                }

                // Homing or not slewing keeps the command pending until it expires.
                var slewingBit = (_statusByte3 >> 6 & 1) == 1;
                var homingBit = (_statusByte3 >> 7 & 1) == 1;
                if (!slewingBit || homingBit)
                {
                    return;
                }

                // Taken and cleared under the lock, so only one caller can send it; the send
                // happens after the lock is released.
                pending = _pendingAbortCmd;
                _pendingAbortCmd = null;
                _pendingAbortUntilUtc = DateTime.MinValue;
            }

            logger?.LogMessage("Hardware.AbortSlewPendingFire", pending);
            SendBlindAllowEmpty(pending, logger);
        }

        /// <summary>
        /// Sends the configured tracking-on or tracking-off command and records the flag. A send
        /// failure is logged and the flag is set anyway; a blank command sends nothing.
        /// </summary>
        private void ApplyTrackingStateAfterOperation(bool enabled, TraceLogger logger)
        {
            var cmd = enabled ? DriverSettings.CmdTrackingOn : DriverSettings.CmdTrackingOff;
            try
            {
                SendBlindAllowEmpty(cmd, logger);
            }
            catch (Exception ex)
            {
                logger?.LogMessage("Hardware.TrackingPostOp",
                    $"Command failed (enabled={enabled}): {ex.GetType().Name}: {ex.Message}");
            }

            // The flag follows the intent rather than confirmation from the mount.
            lock (_stateSync)
            {
                _isTracking = enabled;
            }
        }

        /// <summary>
        /// Starts a guide pulse of durationMs on one axis and returns at once; a one-shot timer
        /// ends it. Non-positive durations return without doing anything. The direction commands
        /// are fixed strings, not settings.
        /// </summary>
        public void PulseGuide(GuideDirections direction, int durationMs, TraceLogger logger)
        {
            EnsureConnected();
            // A zero or negative duration neither throws nor changes state.
            if (durationMs <= 0)
            {
                return;
            }

            string directionCommand;
            PulseGuideAxis axis;
            int directionSign;

            // North and east map to +1, south and west to -1; the sign is compared with the
            // running pulse to detect a reversal.
            switch (direction)
            {
                case GuideDirections.guideNorth:
                    directionCommand = "@mN#";
                    axis = PulseGuideAxis.Declination;
                    directionSign = 1;
                    break;
                case GuideDirections.guideSouth:
                    directionCommand = "@mS#";
                    axis = PulseGuideAxis.Declination;
                    directionSign = -1;
                    break;
                case GuideDirections.guideEast:
                    directionCommand = "@mE#";
                    axis = PulseGuideAxis.RightAscension;
                    directionSign = 1;
                    break;
                case GuideDirections.guideWest:
                    directionCommand = "@mW#";
                    axis = PulseGuideAxis.RightAscension;
                    directionSign = -1;
                    break;
                default:
                    throw new InvalidValueException("Unsupported guide direction.");
            }

            var durationMillis = Math.Max(1, durationMs);
            Timer timerToDispose = null;
            string pendingStopCommand = null;
            int generation;

            // All bookkeeping and timer creation happen under one lock; serial I/O comes after.
            lock (_stateSync)
            {
                var nowUtc = DateTime.UtcNow;
                if (axis == PulseGuideAxis.RightAscension)
                {
                    // A reversal on the same axis first sends the stop for the old direction; a
                    // pulse in the same direction replaces the old one without a stop.
                    if (_pulseGuideRaDirection != 0 && _pulseGuideRaDirection != directionSign)
                    {
                        pendingStopCommand = GetPulseGuideStopCommand(axis, _pulseGuideRaDirection);
                    }

                    // The old timer is detached for disposal after the lock is released.
                    timerToDispose = _pulseGuideRaTimer;
                    _pulseGuideRaTimer = null;
                    // The new generation makes the detached timer's callback do nothing if it is
                    // already queued.
                    _pulseGuideRaGeneration++;
                    generation = _pulseGuideRaGeneration;
                    _pulseGuideRaDirection = directionSign;
                    // The deadline runs from now, so overlapping pulses replace rather than add
                    // up. Example: a 500 ms pulse, then a 300 ms pulse 100 ms later, ends 400 ms
                    // after the first started.
                    _pulseGuideRaUntilUtc = nowUtc.AddMilliseconds(durationMillis);
                }
                else
                {
                    if (_pulseGuideDecDirection != 0 && _pulseGuideDecDirection != directionSign)
                    {
                        pendingStopCommand = GetPulseGuideStopCommand(axis, _pulseGuideDecDirection);
                    }

                    timerToDispose = _pulseGuideDecTimer;
                    _pulseGuideDecTimer = null;
                    _pulseGuideDecGeneration++;
                    generation = _pulseGuideDecGeneration;
                    _pulseGuideDecDirection = directionSign;
                    _pulseGuideDecUntilUtc = nowUtc.AddMilliseconds(durationMillis);
                }

                // Recomputed from both axes, so the overall deadline is the later of the two
                // active pulses.
                _pulseGuidingUntilUtc = MaxPulseGuideUntilUtcLocked();
                _isAtPark = false;
                _isAtHome = false;

                // The logger travels with the timer so the stop can be logged on the timer thread.
                var timerState = new PulseGuideTimerState(this, axis, generation, logger);
                // A period of Timeout.Infinite makes the timer fire once. Its callback takes
                // _stateSync, so it cannot act before this lock is released and the timer field is
                // stored.
                var newTimer = new Timer(PulseGuideTimerElapsed, timerState, durationMillis, Timeout.Infinite);
                if (axis == PulseGuideAxis.RightAscension)
                {
                    _pulseGuideRaTimer = newTimer;
                }
                else
                {
                    _pulseGuideDecTimer = newTimer;
                }
            }

            // Disposes the replaced timer, if any, outside the lock.
            DisposeTimerQuiet(timerToDispose);

            try
            {
                // The stop for a reversal goes out before the new direction command, on the same
                // I/O lock.
                if (!string.IsNullOrWhiteSpace(pendingStopCommand))
                {
                    SendBlindAllowEmpty(pendingStopCommand, logger);
                }

                SendBlindAllowEmpty(directionCommand, logger);
            }
            catch
            {
                // If either send fails, the pulse is cancelled without a stop command and the
                // error rethrown, so IsPulseGuiding does not report a pulse the mount never
                // received.
                CancelPulseGuideAxis(axis, generation, false, logger);
                throw;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the pulse time ends; a state of any other type is
        /// ignored.
        /// </summary>
        private static void PulseGuideTimerElapsed(object state)
        {
            var timerState = state as PulseGuideTimerState;
            if (timerState == null)
            {
                return;
            }

            // sendStop is true here, so an expiring pulse sends its axis's stop command.
            timerState.Owner.CancelPulseGuideAxis(timerState.Axis, timerState.Generation, true, timerState.Logger);
        }

        /// <summary>
        /// Ends the pulse on one axis if the generation still matches: clears its direction and
        /// deadline, bumps its generation, and optionally sends the axis's stop command outside the
        /// lock. A stale generation returns without any change.
        /// </summary>
        private void CancelPulseGuideAxis(PulseGuideAxis axis, int generation, bool sendStop, TraceLogger logger)
        {
            Timer timerToDispose = null;
            string stopCommand = null;
            var shouldStop = false;

            lock (_stateSync)
            {
                if (axis == PulseGuideAxis.RightAscension)
                {
                    // A newer pulse, an abort or a reconnect has already replaced this one.
                    if (generation != _pulseGuideRaGeneration)
                    {
                        return;
                    }

                    timerToDispose = _pulseGuideRaTimer;
                    _pulseGuideRaTimer = null;
                    // The direction is captured before it is cleared, so the stop is sent only if
                    // the axis was actually moving.
                    var directionSign = _pulseGuideRaDirection;
                    _pulseGuideRaDirection = 0;
                    _pulseGuideRaUntilUtc = DateTime.MinValue;
                    _pulseGuideRaGeneration++;
                    // The stop needs a caller that asked for it, an active axis, a live connection
                    // and a configured stop command; it stops this axis only, so a pulse on the
                    // other axis runs on.
                    if (sendStop && directionSign != 0 && _isConnected)
                    {
                        stopCommand = GetPulseGuideStopCommand(axis, directionSign);
                        shouldStop = !string.IsNullOrWhiteSpace(stopCommand);
                    }
                }
                else
                {
                    if (generation != _pulseGuideDecGeneration)
                    {
                        return;
                    }

                    timerToDispose = _pulseGuideDecTimer;
                    _pulseGuideDecTimer = null;
                    var directionSign = _pulseGuideDecDirection;
                    _pulseGuideDecDirection = 0;
                    _pulseGuideDecUntilUtc = DateTime.MinValue;
                    _pulseGuideDecGeneration++;
                    if (sendStop && directionSign != 0 && _isConnected)
                    {
                        stopCommand = GetPulseGuideStopCommand(axis, directionSign);
                        shouldStop = !string.IsNullOrWhiteSpace(stopCommand);
                    }
                }

                // Recomputed so the overall deadline now covers only the other axis, or is
                // MinValue if neither axis is active.
                _pulseGuidingUntilUtc = MaxPulseGuideUntilUtcLocked();
            }

            // Disposing from inside the timer's own callback is allowed; any error is swallowed.
            DisposeTimerQuiet(timerToDispose);

            // A failed stop is logged, not thrown, because this usually runs on a timer thread
            // with no caller to receive it.
            if (shouldStop)
            {
                try
                {
                    SendBlindAllowEmpty(stopCommand, logger);
                }
                catch (Exception ex)
                {
                    logger?.LogMessage("Hardware.PulseGuideStop", "Stop command failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Disposes a timer, ignoring null and any exception, so the cleanup paths never throw.
        /// </summary>
        private static void DisposeTimerQuiet(Timer timer)
        {
            if (timer == null)
            {
                return;
            }

            try
            {
                timer.Dispose();
            }
            catch
            {
                // Ignore timer cleanup races.
            }
        }

        /// <summary>
        /// Maps an axis and a direction sign to the configured directional stop: RA +1 to east, RA
        /// -1 to west, Dec +1 to north, Dec -1 to south, and 0 to stop-all.
        /// </summary>
        private static string GetPulseGuideStopCommand(PulseGuideAxis axis, int direction)
        {
            if (axis == PulseGuideAxis.RightAscension)
            {
                if (direction > 0)
                {
                    return DriverSettings.CmdStopEast;
                }
                if (direction < 0)
                {
                    return DriverSettings.CmdStopWest;
                }
            }
            else
            {
                if (direction > 0)
                {
                    return DriverSettings.CmdStopNorth;
                }
                if (direction < 0)
                {
                    return DriverSettings.CmdStopSouth;
                }
            }

            return DriverSettings.CmdStopAll;
        }

        /// <summary>
        /// The caller must hold _stateSync. Returns the later deadline among the axes with a
        /// non-zero direction, or MinValue when none is active. Example: RA ending at t+200 ms and
        /// Dec at t+350 ms give t+350 ms.
        /// </summary>
        private DateTime MaxPulseGuideUntilUtcLocked()
        {
            if (_pulseGuideRaDirection != 0 && _pulseGuideDecDirection != 0)
            {
                return _pulseGuideRaUntilUtc >= _pulseGuideDecUntilUtc ? _pulseGuideRaUntilUtc : _pulseGuideDecUntilUtc;
            }
            if (_pulseGuideRaDirection != 0)
            {
                return _pulseGuideRaUntilUtc;
            }
            if (_pulseGuideDecDirection != 0)
            {
                return _pulseGuideDecUntilUtc;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// The caller must hold _stateSync. Activity is decided by the direction fields alone, so
        /// it stays true until the timer callback clears them, even after the deadline has passed.
        /// </summary>
        private bool IsPulseGuidingLocked(DateTime nowUtc)
        {
            var hasPulseGuide = _pulseGuideRaDirection != 0 || _pulseGuideDecDirection != 0;
            _pulseGuidingUntilUtc = hasPulseGuide ? MaxPulseGuideUntilUtcLocked() : DateTime.MinValue;
            return hasPulseGuide;
        }

        /// <summary>
        /// Checks the flag under its lock and then the port itself, so a port closed from outside
        /// also counts as not connected.
        /// </summary>
        private void EnsureConnected()
        {
            if (!IsConnected || _serial == null || !_serial.IsOpen)
            {
                throw new InvalidOperationException("Not connected.");
            }
        }

        /// <summary>
        /// Sets or clears the command flag; clearing also ends the async hold started by
        /// MarkSlewStarted.
        /// </summary>
        private void SetSlewing(bool slewing)
        {
            lock (_stateSync)
            {
                _commandSlewing = slewing;
                if (!slewing)
                {
                    _asyncSlewingVisibleUntilUtc = DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Literal, case-sensitive substitution; a null template gives an empty string. Example:
        /// "X{ra_hms}#" with "05:30:00" gives "X05:30:00#".
        /// </summary>
        private string ApplyPlaceholders(string template, string raHms, string decDms)
        {
            return (template ?? string.Empty)
                .Replace("{ra_hms}", raHms ?? string.Empty)
                .Replace("{dec_dms}", decDms ?? string.Empty);
        }

        /// <summary>
        /// Sends a command and returns the reply text up to, but not including, the first '#'.
        /// There is no length limit, and a blank command throws before anything is sent.
        /// </summary>
        private string QueryHashTerminated(string command, TraceLogger logger)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new InvalidOperationException("Command is empty.");
            }

            lock (_ioSync)
            {
                // Clears stale bytes so the reply read next belongs to this command.
                _serial.DiscardInBuffer();
                logger?.LogMessage("Hardware.Tx", command);
                _serial.Write(command);

                var sb = new StringBuilder();
                while (true)
                {
                    // SerialPort.ReadChar throws TimeoutException once the read timeout passes
                    // with no character; the -1 check adds a second guard.
                    var ch = _serial.ReadChar();
                    if (ch < 0)
                    {
                        throw new TimeoutException("Serial read timeout.");
                    }

                    if (ch == '#')
                    {
                        break;
                    }

                    sb.Append((char)ch);
                }

                // Example: the bytes "12:34:56#" return "12:34:56".
                var response = sb.ToString();
                logger?.LogMessage("Hardware.Rx", response);
                return response;
            }
        }

        /// <summary>
        /// When enabled in DriverSettings, pushes the UTC offset, the site coordinates and the
        /// local date and time to the mount after connecting. Rejections are only logged, but
        /// timeouts propagate.
        /// </summary>
        public void InitializeSiteTimeOnConnect(TraceLogger logger)
        {
            if (!DriverSettings.SendSiteTimeOnConnect)
            {
                return;
            }
            EnsureConnected();

            var latDeg = DriverSettings.SiteLatitude;
            var lonDeg = DriverSettings.SiteLongitude;
            // Coordinates within 1e-9 of 0/0 count as unset.
            var siteCoordsAreZero = Math.Abs(latDeg) <= 1e-9 && Math.Abs(lonDeg) <= 1e-9;

            // When site coordinates are still 0/0, read them from the mount and persist them to
            // DriverSettings; St/Sg are then skipped on this connect.
            if (siteCoordsAreZero)
            {
                // A failed read is logged and the method goes on with 0/0, which are never sent
                // because the site step is skipped.
                try
                {
                    var site = QuerySiteCoordinates(DriverSettings.CmdGetSiteLatitude, DriverSettings.CmdGetSiteLongitude, logger);
                    latDeg = site.siteLatitudeDeg;
                    lonDeg = site.siteLongitudeDeg;
                    DriverSettings.SiteLatitude = latDeg;
                    DriverSettings.SiteLongitude = lonDeg;
                    // Failing to persist the settings does not stop the time push.
                    try { DriverSettings.Save(); } catch { }
                    logger?.LogMessage("Hardware.InitSiteTime", $"Site coordinates were 0/0; loaded from mount (lat={latDeg:0.######}, lon={lonDeg:0.######}). Skipping St/Sg on this connect.");
                }
                catch (Exception ex)
                {
                    logger?.LogMessage("Hardware.InitSiteTime", "Site coordinates were 0/0 and read from mount failed: " + ex.GetType().Name + ": " + ex.Message + ". Skipping St/Sg on this connect.");
                }
            }

            // Local time and its offset are read once, so the offset, date and time all describe
            // the same instant.
            var localNow = DateTime.Now;
            var utcOffset = TimeZoneInfo.Local.GetUtcOffset(localNow);
            var utcOffsetHours = (int)Math.Round(utcOffset.TotalHours, MidpointRounding.AwayFromZero);
            // Example: an offset of +5:45 is logged as rounded to 6.
            if (Math.Abs(utcOffset.TotalHours - utcOffsetHours) > 0.01)
            {
                logger?.LogMessage("Hardware.InitSiteTime", $"UTC offset is fractional ({utcOffset.TotalHours:0.###}h); rounded to {utcOffsetHours}h for LX200 :SG.");
            }

            // All templates receive every value, so each can use any of the init placeholders;
            // blank templates become empty strings and are skipped when sent.
            var cmdSetUtcOffset = ApplyInitPlaceholders(DriverSettings.CmdSetUtcOffset, utcOffsetHours, latDeg, lonDeg, localNow);
            var cmdSetSiteLatitude = ApplyInitPlaceholders(DriverSettings.CmdSetSiteLatitude, utcOffsetHours, latDeg, lonDeg, localNow);
            var cmdSetSiteLongitude = ApplyInitPlaceholders(DriverSettings.CmdSetSiteLongitude, utcOffsetHours, latDeg, lonDeg, localNow);
            var cmdSetLocalDate = ApplyInitPlaceholders(DriverSettings.CmdSetLocalDate, utcOffsetHours, latDeg, lonDeg, localNow);
            var cmdSetLocalTime = ApplyInitPlaceholders(DriverSettings.CmdSetLocalTime, utcOffsetHours, latDeg, lonDeg, localNow);

            // Use a generous read timeout for this sequence; the connect-time ReadTimeout may be too short.
            var savedReadTimeout = _serial.ReadTimeout;
            try
            {
                // Raised to at least ten seconds for the whole sequence and restored in finally,
                // even if a step throws.
                _serial.ReadTimeout = Math.Max(savedReadTimeout, 10000);

                // The UTC offset is sent first, then the site, then date and time.
                SendInitCommandExpectAck1(cmdSetUtcOffset, "SG", logger);

                // The site is skipped when it was 0/0, because it was just read from the mount or
                // could not be read.
                if (!siteCoordsAreZero)
                {
                    // Site is sent before the local date/time.
                    SendInitCommandExpectAck1(cmdSetSiteLatitude, "St", logger);
                    SendInitCommandExpectAck1(cmdSetSiteLongitude, "Sg", logger);
                }

                // Local date/time push is last.
                SendInitCommandExpectAck1(cmdSetLocalDate, "SC", logger);
                SendInitCommandExpectAck1(cmdSetLocalTime, "SL", logger);
            }
            finally
            {
                try { _serial.ReadTimeout = savedReadTimeout; } catch { }
            }
        }

        /// <summary>
        /// Pushes the UTC offset, local date and local time for a given instant, leaving the site
        /// on the mount alone. The site values only fill placeholders, in case these templates use
        /// them.
        /// </summary>
        public void ApplyUtcDate(DateTime utcDate, double siteLatitudeDeg, double siteLongitudeDeg, TraceLogger logger)
        {
            EnsureConnected();

            // Push the UTC offset and local date/time to the mount WITHOUT touching site coordinates.
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(
                utcDate.Kind == DateTimeKind.Utc ? utcDate : (utcDate.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(utcDate, DateTimeKind.Utc) : utcDate.ToUniversalTime()),
                TimeZoneInfo.Local);
            // The offset is the local zone's offset at that instant, so a date in the other
            // daylight-saving season gets its own offset.
            var offset = TimeZoneInfo.Local.GetUtcOffset(localTime);
            var utcOffsetHours = (int)Math.Round(offset.TotalHours, MidpointRounding.AwayFromZero);
            if (Math.Abs(offset.TotalHours - utcOffsetHours) > 0.01)
            {
                logger?.LogMessage("Hardware.ApplyUtcDate", $"UTC offset is fractional ({offset.TotalHours:0.###}h); rounded to {utcOffsetHours}h for LX200 :SG.");
            }

            // The kind handling above treats Utc as is, Unspecified as UTC, and Local by
            // converting it to UTC first.
            var cmdSetUtcOffset = ApplyInitPlaceholders(DriverSettings.CmdSetUtcOffset, utcOffsetHours, siteLatitudeDeg, siteLongitudeDeg, localTime);
            var cmdSetLocalDate = ApplyInitPlaceholders(DriverSettings.CmdSetLocalDate, utcOffsetHours, siteLatitudeDeg, siteLongitudeDeg, localTime);
            var cmdSetLocalTime = ApplyInitPlaceholders(DriverSettings.CmdSetLocalTime, utcOffsetHours, siteLatitudeDeg, siteLongitudeDeg, localTime);

            var savedReadTimeout = _serial.ReadTimeout;
            try
            {
                _serial.ReadTimeout = Math.Max(savedReadTimeout, 10000);

                SendInitCommandExpectAck1(cmdSetUtcOffset, "SG", logger);
                SendInitCommandExpectAck1(cmdSetLocalDate, "SC", logger);
                SendInitCommandExpectAck1(cmdSetLocalTime, "SL", logger);
            }
            finally
            {
                try { _serial.ReadTimeout = savedReadTimeout; } catch { }
            }
        }

        /// <summary>
        /// Push site latitude + longitude to the mount (St then Sg) WITHOUT touching local
        /// time/date or the UTC offset (SG). A rejected coordinate write is logged, not thrown.
        /// </summary>
        public void ApplySiteCoordinates(double siteLatitudeDeg, double siteLongitudeDeg, TraceLogger logger)
        {
            EnsureConnected();

            // The local offset is computed only because the site templates may also contain
            // {utc_offset}; it is not sent on its own.
            var localNow = DateTime.Now;
            var offset = TimeZoneInfo.Local.GetUtcOffset(localNow);
            var utcOffsetHours = (int)Math.Round(offset.TotalHours, MidpointRounding.AwayFromZero);

            var cmdSetSiteLatitude = ApplyInitPlaceholders(DriverSettings.CmdSetSiteLatitude, utcOffsetHours, siteLatitudeDeg, siteLongitudeDeg, localNow);
            var cmdSetSiteLongitude = ApplyInitPlaceholders(DriverSettings.CmdSetSiteLongitude, utcOffsetHours, siteLatitudeDeg, siteLongitudeDeg, localNow);

            var savedReadTimeout = _serial.ReadTimeout;
            try
            {
                _serial.ReadTimeout = Math.Max(savedReadTimeout, 10000);

                SendInitCommandExpectAck1(cmdSetSiteLatitude, "St", logger);
                SendInitCommandExpectAck1(cmdSetSiteLongitude, "Sg", logger);
            }
            finally
            {
                try { _serial.ReadTimeout = savedReadTimeout; } catch { }
            }
        }

        /// <summary>
        /// Loops because SerialPort.Read may return fewer bytes than asked; each call fills from
        /// the current offset until count bytes are in.
        /// </summary>
        private byte[] ReadExactBytes(int count)
        {
            var buf = new byte[count];
            var total = 0;
            while (total < count)
            {
                // On timeout SerialPort.Read throws TimeoutException itself; the zero check guards
                // a read that returns nothing.
                var read = _serial.Read(buf, total, count - total);
                if (read <= 0)
                {
                    throw new TimeoutException("Serial read timeout.");
                }
                total += read;
            }
            return buf;
        }

        /// <summary>
        /// Sends a command that needs no reply. Blank commands are skipped without error. Any reply
        /// that shows up is logged and discarded; write errors propagate, read errors are
        /// swallowed.
        /// </summary>
        private void SendBlindAllowEmpty(string command, TraceLogger logger)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            // Move and stop commands skip the 50 ms wait, so a stop or direction change reaches
            // the mount without delay.
            var lowLatencyMove = IsLowLatencyBlindCommand(command);
            lock (_ioSync)
            {
                // Clears stale input so any reply logged below belongs to this command.
                _serial.DiscardInBuffer();
                logger?.LogMessage("Hardware.Tx", command);
                _serial.Write(command);
                try
                {
                    // Other commands wait 50 ms to collect an optional short reply, which also
                    // paces consecutive commands.
                    if (!lowLatencyMove)
                    {
                        Thread.Sleep(50);
                    }
                    // Only bytes that have already arrived are read, so a command with no reply
                    // never blocks here.
                    if (_serial.BytesToRead > 0)
                    {
                        var resp = _serial.ReadExisting();
                        if (!string.IsNullOrEmpty(resp))
                        {
                            logger?.LogMessage("Hardware.Rx", resp.Replace("\r", "\\r").Replace("\n", "\\n"));
                        }
                    }
                }
                catch
                {
                    // optional ack mode
                }
            }
        }

        /// <summary>
        /// True for the fixed set of move, stop and rate commands that skip the post-send delay.
        /// Matching is exact and case-sensitive after trimming and adding a missing '#'. Example:
        /// ":Q" matches, ":q#" does not.
        /// </summary>
        private static bool IsLowLatencyBlindCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            // Normalising means templates with or without the trailing '#' are treated alike.
            var cmd = command.Trim();
            if (!cmd.EndsWith("#", StringComparison.Ordinal))
            {
                cmd += "#";
            }

            switch (cmd)
            {
                case ":RC#":
                case ":RG#":
                case ":RM#":
                case ":RS#":
                case "@mS#":
                case ":Qe#":
                case ":Me#":
                case ":Qw#":
                case ":Mw#":
                case ":Qn#":
                case ":Mn#":
                case ":Qs#":
                case ":Ms#":
                case "@mE#":
                case "@mW#":
                case "@mN#":
                case ":Q#":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sends a command and returns only the first reply character. A trailing '#' is consumed
        /// if it has already arrived; otherwise the next command's DiscardInBuffer drops it.
        /// </summary>
        private char QueryFirstChar(string command, TraceLogger logger)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                throw new InvalidOperationException("Command is empty.");
            }

            lock (_ioSync)
            {
                _serial.DiscardInBuffer();
                logger?.LogMessage("Hardware.Tx", command);
                _serial.Write(command);
                // Blocks up to the port's read timeout for the first character; raising
                // ReadTimeout beforehand is how the site and time methods allow slow
                // acknowledgements.
                var ch = _serial.ReadChar();
                if (ch < 0)
                {
                    throw new TimeoutException("Serial read timeout.");
                }

                // Any extra character that is not '#' is logged and dropped, so it cannot be
                // mistaken for the next reply.
                TryConsumeHash(logger);
                var ack = (char)ch;
                logger?.LogMessage("Hardware.Rx1", ack.ToString());
                return ack;
            }
        }

        /// <summary>
        /// Sends one init command and logs whether it answered '1'. A blank command is skipped; a
        /// rejection is logged, not thrown, while a timeout throws.
        /// </summary>
        private void SendInitCommandExpectAck1(string command, string tag, TraceLogger logger)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            var ack = QueryFirstChar(command, logger);
            if (ack != '1')
            {
                logger?.LogMessage("Hardware.InitSiteTime", $"{tag} rejected (ack='{ack}') cmd='{command}'");
            }
            else
            {
                logger?.LogMessage("Hardware.InitSiteTime", $"{tag} ok");
            }
        }

        /// <summary>
        /// Fills every init placeholder in a trimmed template; a blank template returns empty so
        /// the caller skips it. Date and time use invariant culture as month/day/two-digit-year and
        /// 24-hour hours:minutes:seconds.
        /// </summary>
        private static string ApplyInitPlaceholders(string template, int utcOffsetHours, double siteLatitudeDeg, double siteLongitudeDeg, DateTime localNow)
        {
            // Trimming here means whitespace around a stored template never reaches the mount.
            var cmd = (template ?? string.Empty).Trim();
            if (cmd.Length == 0)
            {
                return string.Empty;
            }

            return cmd
                .Replace("{utc_offset}", FormatUtcOffsetHours(utcOffsetHours))
                .Replace("{lat_dmm}", FormatLatDmm(siteLatitudeDeg))
                .Replace("{lon_dmm}", FormatLonDmm(siteLongitudeDeg))
                .Replace("{date_mdy}", localNow.ToString("MM'/'dd'/'yy", CultureInfo.InvariantCulture))
                .Replace("{time_hms}", localNow.ToString("HH':'mm':'ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Negates the offset, clamps it to ±14 and formats it as a sign plus two digits. Examples:
        /// +2 gives "-02", -5 gives "+05", 0 gives "+00".
        /// </summary>
        private static string FormatUtcOffsetHours(int hours)
        {
            var clamped = Math.Max(-14, Math.Min(14, -hours));
            var sign = clamped >= 0 ? "+" : "-";
            return sign + Math.Abs(clamped).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats latitude as sign, two-digit degrees, '*', two-digit minutes, rounding to the
        /// nearest minute. Example: 45.9999 gives 45 degrees and 59.994 minutes, which rounds to
        /// 60, carries over and gives "+46*00"; -33.5 gives "-33*30".
        /// </summary>
        private static string FormatLatDmm(double latitudeDegrees)
        {
            var clamped = Math.Max(-90.0, Math.Min(90.0, latitudeDegrees));
            var sign = clamped >= 0 ? "+" : "-";
            var absLat = Math.Abs(clamped);
            var deg = (int)Math.Floor(absLat);
            // Rounding can reach 60 minutes, which is carried into the degrees; the degree cap
            // keeps the result at 90 or below.
            var min = (int)Math.Round((absLat - deg) * 60.0, MidpointRounding.AwayFromZero);
            if (min >= 60)
            {
                deg++;
                min = 0;
            }

            if (deg > 90)
            {
                deg = 90;
            }

            return sign + deg.ToString("00", CultureInfo.InvariantCulture) + "*" + min.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts an east-positive longitude to a west-positive 0–360 value and formats it as
        /// "+DDD*MM". Examples: 10.5 E gives 349.5 W, which is "+349*30"; -75 gives "+075*00"; 0
        /// gives "+000*00".
        /// </summary>
        private static string FormatLonDmm(double longitudeDegreesEastPositive)
        {
            var west = (360.0 - longitudeDegreesEastPositive) % 360.0;
            if (west < 0)
            {
                west += 360.0;
            }

            // Rounding to whole minutes can reach 21600, which wraps back to zero; example:
            // 359.9999 W gives "+000*00".
            var totalMin = (int)Math.Round(west * 60.0, MidpointRounding.AwayFromZero);
            totalMin %= 21600; // 360 * 60
            if (totalMin < 0)
            {
                totalMin += 21600;
            }

            var deg = totalMin / 60;
            var min = totalMin % 60;
            return "+" + deg.ToString("000", CultureInfo.InvariantCulture) + "*" + min.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Starts or stops manual motion on one axis: a near-zero rate stops it, otherwise a rate
        /// band command and a direction command are sent and the move is recorded. Only the primary
        /// and secondary axes are accepted.
        /// </summary>
        public void MoveAxis(TelescopeAxes axis, double rate, TraceLogger logger)
        {
            EnsureConnected();
            LogStateSnapshot(logger, "Hardware.MoveAxis.State", $"axis={axis} rate={rate:0.######} begin");

            // The tertiary axis, or any other value, is rejected before anything is sent.
            if (axis != TelescopeAxes.axisPrimary && axis != TelescopeAxes.axisSecondary)
            {
                throw new InvalidValueException("Unsupported axis.");
            }

            // |rate| under 1e-6 is a stop. The axis leaves the mask and IsSlewing stays true for a
            // two-second settle time.
            if (Math.Abs(rate) < AxisRateStopThreshold)
            {
                int prevDir;
                lock (_stateSync)
                {
                    if (axis == TelescopeAxes.axisPrimary)
                    {
                        prevDir = _lastRaMoveDir;
                        _lastRaMoveDir = 0;
                        _manualMoveAxisMask &= ~1;
                        _manualMoveSettlingUntilUtc = DateTime.UtcNow.AddSeconds(2);
                    }
                    else
                    {
                        prevDir = _lastDecMoveDir;
                        _lastDecMoveDir = 0;
                        _manualMoveAxisMask &= ~2;
                        _manualMoveSettlingUntilUtc = DateTime.UtcNow.AddSeconds(2);
                    }
                }

                // The stop matches the last direction: after an eastward move, CmdStopEast; after
                // a southward move, CmdStopSouth; with no recorded direction, stop-all.
                if (axis == TelescopeAxes.axisPrimary)
                {
                    if (prevDir > 0)
                    {
                        SendBlindAllowEmpty(DriverSettings.CmdStopEast, logger);
                    }
                    else if (prevDir < 0)
                    {
                        SendBlindAllowEmpty(DriverSettings.CmdStopWest, logger);
                    }
                    else
                    {
                        SendBlindAllowEmpty(DriverSettings.CmdStopAll, logger);
                    }
                }
                else
                {
                    if (prevDir > 0)
                    {
                        SendBlindAllowEmpty(DriverSettings.CmdStopNorth, logger);
                    }
                    else if (prevDir < 0)
                    {
                        SendBlindAllowEmpty(DriverSettings.CmdStopSouth, logger);
                    }
                    else
                    {
                        SendBlindAllowEmpty(DriverSettings.CmdStopAll, logger);
                    }
                }

                LogStateSnapshot(logger, "Hardware.MoveAxis.State", $"axis={axis} stop dir={prevDir}");
                return;
            }

            // The checks run on the absolute value because the sign only picks the direction.
            var absRate = Math.Abs(rate);
            // NaN needs its own check, because every comparison with NaN is false and it would
            // otherwise pass both range tests.
            if (double.IsNaN(absRate) || double.IsInfinity(absRate) || absRate < AxisRateMin || absRate > AxisRateMax)
            {
                throw new InvalidValueException(
                    "MoveAxis.Rate",
                    rate.ToString(CultureInfo.InvariantCulture),
                    AxisRateMin.ToString(CultureInfo.InvariantCulture) +
                    " to " +
                    AxisRateMax.ToString(CultureInfo.InvariantCulture) +
                    " (or 0 to stop)");
            }

            // Bands by |rate| in degrees per second: up to 0.003999 guide, up to 0.007999 center,
            // up to 0.132999 find, and above that slew. Example: 0.005 selects center and 0.2
            // selects slew.
            string setRate;
            if (absRate <= AxisRateGuideUpperBound)
            {
                setRate = DriverSettings.CmdSetRateGuide;
            }
            else if (absRate <= AxisRateCenterUpperBound)
            {
                setRate = DriverSettings.CmdSetRateCenter;
            }
            else if (absRate <= AxisRateFindUpperBound)
            {
                setRate = DriverSettings.CmdSetRateFind;
            }
            else
            {
                setRate = DriverSettings.CmdSetRateSlew;
            }

            // The rate command goes out before the direction command, so the mount moves at the
            // new band.
            SendBlindAllowEmpty(setRate, logger);

            if (axis == TelescopeAxes.axisPrimary)
            {
                // A positive rate moves east, a negative one west. Example: -0.5 on the primary
                // axis sends the slew rate, then the west move, and records direction -1.
                var plus = rate > 0;
                SendBlindAllowEmpty(plus ? DriverSettings.CmdMoveEast : DriverSettings.CmdMoveWest, logger);
                lock (_stateSync)
                {
                    _lastRaMoveDir = plus ? 1 : -1;
                    _manualMoveAxisMask |= 1;
                    _manualMoveSettlingUntilUtc = DateTime.MinValue;
                    _isAtPark = false;
                    _isAtHome = false;
                }
            }
            else
            {
                var plus = rate > 0;
                SendBlindAllowEmpty(plus ? DriverSettings.CmdMoveNorth : DriverSettings.CmdMoveSouth, logger);
                lock (_stateSync)
                {
                    _lastDecMoveDir = plus ? 1 : -1;
                    _manualMoveAxisMask |= 2;
                    _manualMoveSettlingUntilUtc = DateTime.MinValue;
                    _isAtPark = false;
                    _isAtHome = false;
                }
            }

            LogStateSnapshot(logger, "Hardware.MoveAxis.State", $"axis={axis} rate={rate:0.######} sent");
        }

        /// <summary>
        /// Sends a caller-supplied command with no reply expected; without raw, a missing '#' is
        /// appended.
        /// </summary>
        public void CommandBlind(string command, bool raw, TraceLogger logger)
        {
            EnsureConnected();
            var cmd = NormalizeCommand(command, raw);
            SendBlindAllowEmpty(cmd, logger);
        }

        /// <summary>
        /// Returns true when the first reply character is '1', 'T', 't', 'Y' or 'y'; anything else,
        /// including '0', is false.
        /// </summary>
        public bool CommandBool(string command, bool raw, TraceLogger logger)
        {
            EnsureConnected();
            var cmd = NormalizeCommand(command, raw);
            var ack = QueryFirstChar(cmd, logger);
            // Only the first character is checked; a trailing '#' is consumed if present.
            return ack == '1' || ack == 'T' || ack == 't' || ack == 'Y' || ack == 'y';
        }

        /// <summary>
        /// Returns the reply text. Cmd_ST returns its three raw bytes as hex, and replies to ":GG"
        /// have their sign flipped.
        /// </summary>
        public string CommandString(string command, bool raw, TraceLogger logger)
        {
            EnsureConnected();
            var cmd = NormalizeCommand(command, raw);
            // This reply has no terminator, so three bytes are read and formatted; example: bytes
            // 0x0A, 0x86, 0x40 give "0A 86 40".
            if (string.Equals(cmd, Cmd_ST, StringComparison.OrdinalIgnoreCase))
            {
                lock (_ioSync)
                {
                    _serial.DiscardInBuffer();
                    logger?.LogMessage("Hardware.Tx", cmd);
                    _serial.Write(cmd);
                    var resp = ReadExactBytes(3);
                    var hex = $"{resp[0]:X2} {resp[1]:X2} {resp[2]:X2}";
                    logger?.LogMessage("Hardware.Rx3", hex);
                    return hex;
                }
            }

            var rawResponse = QueryHashTerminated(cmd, logger);
            // The sign flip mirrors the negation in FormatUtcOffsetHours, so callers read back the
            // sign convention they wrote. Example: "+05" is returned as "-05".
            if (IsUtcOffsetReadCommand(cmd))
            {
                var adjusted = InvertSignedResponse(rawResponse);
                logger?.LogMessage("Hardware.RxAdjusted", adjusted);
                return adjusted;
            }

            return rawResponse;
        }

        /// <summary>
        /// Trims the command; unless raw is set, also appends '#' when it is missing. Example:
        /// ":GR" becomes ":GR#", and with raw it stays ":GR".
        /// </summary>
        private static string NormalizeCommand(string command, bool raw)
        {
            var cmd = (command ?? string.Empty).Trim();
            if (raw)
            {
                return cmd;
            }
            if (!cmd.EndsWith("#", StringComparison.Ordinal))
            {
                cmd += "#";
            }
            return cmd;
        }

        /// <summary>
        /// Matches ":GG#" or ":GG" after trimming, case-sensitively: ":Gg#" is the site longitude.
        /// </summary>
        private static bool IsUtcOffsetReadCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }
            var normalized = command.Trim();
            return string.Equals(normalized, ":GG#", StringComparison.Ordinal) ||
                   string.Equals(normalized, ":GG", StringComparison.Ordinal);
        }

        /// <summary>
        /// Flips a leading sign on the trimmed text, and treats an unsigned value as positive,
        /// returning it negative. Examples: "+05" gives "-05", "-03" gives "+03", "05" gives "-05".
        /// Blank input is returned unchanged.
        /// </summary>
        private static string InvertSignedResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return response;
            }

            var trimmed = response.Trim();
            if (trimmed.Length == 0)
            {
                return response;
            }

            if (trimmed[0] == '+')
            {
                return "-" + trimmed.Substring(1);
            }
            if (trimmed[0] == '-')
            {
                return "+" + trimmed.Substring(1);
            }

            // Some mounts may omit explicit sign for positive values; normalize to explicit negative.
            return "-" + trimmed;
        }

        /// <summary>
        /// Reads one more character only if it is already buffered, so it never waits. A '#' is
        /// dropped silently; anything else is logged; errors are ignored.
        /// </summary>
        private void TryConsumeHash(TraceLogger logger)
        {
            try
            {
                if (_serial.BytesToRead <= 0)
                {
                    return;
                }
                var ch = _serial.ReadChar();
                if (ch != '#')
                {
                    logger?.LogMessage("Hardware.RxExtra", ((char)ch).ToString());
                }
            }
            catch
            {
                // Optional trailing '#'
            }
        }

        /// <summary>
        /// C#'s % keeps the sign of the dividend, so negatives are shifted up. Examples: -1 gives
        /// 23, 25 gives 1, 24 gives 0.
        /// </summary>
        private static double NormalizeHours(double hours)
        {
            var v = hours % 24.0;
            if (v < 0)
            {
                v += 24.0;
            }
            return v;
        }

        /// <summary>
        /// Every call here passes an offset of 0, so it only wraps RA into [0, 24).
        /// </summary>
        private static double ApplyRaOffset(double rawRaHours, double offsetHours)
        {
            return NormalizeHours(rawRaHours + offsetHours);
        }

        /// <summary>
        /// Limits declination to the range -90 to +90 degrees.
        /// </summary>
        private static double ClampDec(double declinationDegrees)
        {
            return Math.Max(-90.0, Math.Min(90.0, declinationDegrees));
        }

        /// <summary>
        /// Rounds RA to whole seconds of time and formats it as "HH:MM:SS". Example: 5.5 h gives
        /// "05:30:00".
        /// </summary>
        private static string FormatRaHms(double rightAscensionHours)
        {
            var totalSeconds = (int)Math.Round(NormalizeHours(rightAscensionHours) * 3600.0, MidpointRounding.AwayFromZero);
            // Rounding can reach 86400 s, which wraps back; example: 23.99999 h gives 86399.964 s,
            // rounded to 86400, then "00:00:00".
            totalSeconds %= (24 * 3600);
            var hh = totalSeconds / 3600;
            var mm = (totalSeconds % 3600) / 60;
            var ss = totalSeconds % 60;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", hh, mm, ss);
        }

        /// <summary>
        /// Clamps to ±90 and formats sign, degrees, '*', minutes, ':' and seconds, rounded to whole
        /// arcseconds. Example: -12.5 gives "-12*30:00". The sign comes from the unrounded value,
        /// so -0.0001 gives "-00*00:00".
        /// </summary>
        private static string FormatDecDms(double declinationDegrees)
        {
            var dec = Math.Max(-90.0, Math.Min(90.0, declinationDegrees));
            var sign = dec >= 0 ? "+" : "-";
            var absSeconds = (int)Math.Round(Math.Abs(dec) * 3600.0, MidpointRounding.AwayFromZero);
            var dd = absSeconds / 3600;
            var mm = (absSeconds % 3600) / 60;
            var ss = absSeconds % 60;
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00}*{2:00}:{3:00}", sign, dd, mm, ss);
        }

        /// <summary>
        /// Extracts the numbers from the reply and reads them as hours, minutes and optional
        /// seconds; a single number is taken as decimal hours. Example: "12:34:56" gives 12 + 34/60
        /// + 56/3600, about 12.5822 h.
        /// </summary>
        private static double ParseRaHours(string ra)
        {
            if (string.IsNullOrWhiteSpace(ra))
            {
                throw new DriverException("Empty RA response.");
            }

            var nums = ExtractNumbers(ra);
            if (nums.Count == 0)
            {
                throw new DriverException("Invalid RA response: " + ra);
            }

            // One number is taken as hours; example: "5.5" gives 5.5 h. Any sign is kept and the
            // result wrapped into [0, 24).
            if (nums.Count == 1)
            {
                return NormalizeHours(nums[0]); // fallback: treat as H.H or HH form
            }

            var h = nums[0];
            var m = nums[1];
            var s = nums.Count >= 3 ? nums[2] : 0.0;
            var hours = h + (m / 60.0) + (s / 3600.0);
            return NormalizeHours(hours);
        }

        /// <summary>
        /// Strips a leading sign first, then reads degrees, minutes and optional seconds, and
        /// clamps to ±90. Example: "-05*30:00" gives -5.5.
        /// </summary>
        private static double ParseDecDegrees(string dec)
        {
            if (string.IsNullOrWhiteSpace(dec))
            {
                throw new DriverException("Empty Dec response.");
            }

            // The sign is removed from the text before number extraction because "-00" would parse
            // as 0 and lose it; example: "-00*30" gives -0.5, not +0.5.
            var text = dec.Trim();
            var sign = 1.0;
            if (text.StartsWith("-", StringComparison.Ordinal))
            {
                sign = -1.0;
                text = text.Substring(1);
            }
            else if (text.StartsWith("+", StringComparison.Ordinal))
            {
                text = text.Substring(1);
            }

            var nums = ExtractNumbers(text);
            if (nums.Count == 0)
            {
                throw new DriverException("Invalid Dec response: " + dec);
            }

            double absDeg;
            if (nums.Count == 1)
            {
                absDeg = nums[0];
            }
            else
            {
                var d = nums[0];
                var m = nums[1];
                var s = nums.Count >= 3 ? nums[2] : 0.0;
                absDeg = d + (m / 60.0) + (s / 3600.0);
            }

            return ClampDec(sign * absDeg);
        }

        /// <summary>
        /// Latitude uses the same parsing and ±90 clamp as declination.
        /// </summary>
        private static double ParseLatitudeDegrees(string lat)
        {
            return ParseDecDegrees(lat);
        }

        /// <summary>
        /// Parses a signed, west-positive longitude reply and returns it east-positive in (-180,
        /// 180]. Example: "+075*00" gives 75 W, then 285 E, normalised to -75; "-010*30" gives
        /// -10.5 W, so 349.5 W, then 10.5 E.
        /// </summary>
        private static double ParseLongitudeDegrees(string lon)
        {
            if (string.IsNullOrWhiteSpace(lon))
            {
                throw new DriverException("Empty longitude response.");
            }

            var text = lon.Trim();
            var sign = 1.0;
            if (text.StartsWith("-", StringComparison.Ordinal))
            {
                sign = -1.0;
                text = text.Substring(1);
            }
            else if (text.StartsWith("+", StringComparison.Ordinal))
            {
                text = text.Substring(1);
            }

            var nums = ExtractNumbers(text);
            if (nums.Count == 0)
            {
                throw new DriverException("Invalid longitude response: " + lon);
            }

            double magnitude;
            if (nums.Count == 1)
            {
                magnitude = nums[0];
            }
            else
            {
                var d = nums[0];
                var m = nums[1];
                var s = nums.Count >= 3 ? nums[2] : 0.0;
                magnitude = d + (m / 60.0) + (s / 3600.0);
            }

            // The sign is applied to the whole degrees-minutes-seconds value, not only the
            // degrees.
            magnitude *= sign;

            // LX200 uses west-positive. Convert to east-positive and normalize.
            var lonWest = magnitude % 360.0;
            // Folding into [0, 360) before flipping the sign convention also absorbs negative west
            // values.
            if (lonWest < 0)
            {
                lonWest += 360.0;
            }
            var lonEast = 360.0 - lonWest;
            return NormalizeLongitudeDegrees(lonEast);
        }

        /// <summary>
        /// C#'s % keeps the sign, so both ends are folded. Examples: 285 gives -75, 360 gives 0,
        /// -190 gives 170, 180 stays 180.
        /// </summary>
        private static double NormalizeLongitudeDegrees(double longitudeDegreesEastPositive)
        {
            var v = longitudeDegreesEastPositive % 360.0;
            if (v > 180.0)
            {
                v -= 360.0;
            }
            if (v <= -180.0)
            {
                v += 360.0;
            }
            return v;
        }

        /// <summary>
        /// True when both RA and Dec are within 30 arcseconds of the target, with RA compared as an
        /// angle across the 0/24 wrap. Example: 0.0005 h of RA is 0.0075 degrees, or 27 arcseconds,
        /// which passes.
        /// </summary>
        private static bool IsCloseEnough(double raHours, double decDegrees, double targetRaHours, double targetDecDegrees)
        {
            const double raTolDeg = 30.0 / 3600.0;  // 30 arcsec
            const double decTolDeg = 30.0 / 3600.0; // 30 arcsec
            var raCur = NormalizeHours(raHours) * 15.0;
            var raTarget = NormalizeHours(targetRaHours) * 15.0;
            var raDiff = Math.Abs(raCur - raTarget) % 360.0;
            if (raDiff > 180.0)
            {
                raDiff = 360.0 - raDiff;
            }

            var decDiff = Math.Abs(decDegrees - targetDecDegrees);
            return raDiff <= raTolDeg && decDiff <= decTolDeg;
        }

        /// <summary>
        /// Always sends both queries, bypassing the two-second cache, and stores the result as the
        /// new cache with a fresh timestamp. Returns the parsed values as they are.
        /// </summary>
        private (double raHours, double decDegrees) QueryRawEquatorialPosition(string cmdGetRa, string cmdGetDec, TraceLogger logger)
        {
            var raRaw = QueryHashTerminated(cmdGetRa, logger);
            var decRaw = QueryHashTerminated(cmdGetDec, logger);
            var ra = ParseRaHours(raRaw);
            var dec = ParseDecDegrees(decRaw);
            lock (_stateSync)
            {
                _rightAscensionHours = ra;
                _declinationDegrees = dec;
                _lastPositionUtc = DateTime.UtcNow;
            }
            return (ra, dec);
        }

        /// <summary>
        /// Treats a reply as an error when it contains "unknown" or "unkown" together with
        /// "command", "cmd" or "syntax", or on its own contains "error", "invalid" or
        /// "unrecognized", all case-insensitive. Example: "Unknown command" and "Error" match, "OK"
        /// does not.
        /// </summary>
        private static bool LooksLikeUnsupportedCommand(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            var text = message.Trim();
            var hasUnknown =
                text.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("unkown", StringComparison.OrdinalIgnoreCase) >= 0;
            var hasCommand =
                text.IndexOf("command", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("cmd", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("syntax", StringComparison.OrdinalIgnoreCase) >= 0;
            if (hasUnknown && hasCommand)
            {
                return true;
            }

            return
                text.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("invalid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("unrecognized", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns every signed decimal number found in the text, in order, using invariant culture
        /// so '.' is always the decimal point. Examples: "12:34:56" gives [12, 34, 56], "12:34.5"
        /// gives [12, 34.5], and "+45*30" gives [45, 30].
        /// </summary>
        private static List<double> ExtractNumbers(string input)
        {
            var list = new List<double>();
            if (string.IsNullOrEmpty(input))
            {
                return list;
            }

            // The pattern allows an optional sign, digits and an optional fraction; separators
            // such as ':' and '*' just split the matches.
            foreach (Match match in Regex.Matches(input, @"[-+]?\d+(\.\d+)?"))
            {
                double v;
                if (double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    list.Add(v);
                }
            }
            return list;
        }

        /// <summary>
        /// Marks both cached site values invalid so the next get queries the mount again.
        /// </summary>
        private void InvalidateSiteCoordinateCache()
        {
            lock (_siteCoordinateSync)
            {
                _hasCachedSiteLatitude = false;
                _hasCachedSiteLongitude = false;
            }
        }
    }
}

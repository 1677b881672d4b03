/*
 * The simulated mount: its state (position, goto, manual and guide motion, tracking, park and home,
 * motors, site, clock, supply) and the reply to each command frame, computed from that state and
 * the command's text (see shared/MOUNT.md). State moves with a stopwatch and is brought up to date
 * at each command, so one thread drives it and no timer is needed.
 *
 * Motion: a goto (:MS#), park (@Hm#) or home (@OG#) runs for a fixed time and then stands exactly
 * at its target; home is RA 00:00:00 Dec +90*00:00 (where the mount starts), park RA 00:00:00 Dec
 * +85*00:00. A goto or sync sets the pier side from the hour angle (the mount's clock and :Sg
 * longitude); :CM# is refused while moving. Manual moves (:Me# :Mw# :Mn# :Ms#) run at the rate picked by :RG# :RC# :RM# :RS#,
 * guide pulses (@mN# @mS# @mE# @mW#) at half sidereal, both until a stop (:Q#, :Qe# ...). East and
 * north raise RA and Dec. Tracking holds RA; when not tracking RA and Dec also stay put, so replies
 * only change when the mount is told to move.
 *
 * Status (@ST#, 3 bytes): b1 bit0 tracking, bit1 motors on, bits2-3 rate (0 sidereal, 1 solar,
 * 2 lunar), bit4 clamp closed, bit5 pier west; b2 volts x 10 (0.3 V lower while moving); b3 bit7
 * homing, bit6 slewing (goto, park or manual move; never tracking or guiding), bit2 guiding,
 * bit1 at home, bit0 parked. While parked or with motors off, gotos (:MS# answers 1), moves and
 * pulses are refused; @OG# unparks.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BELLELIX.MountSim
{
    /// <summary>
    /// The settings the simulator is started with.
    /// </summary>
    internal sealed class MountOptions
    {
        public int SlewMs { get; set; } = 3000;
        public int ParkMs { get; set; } = 3000;
        public int HomeMs { get; set; } = 3000;
    }

    internal sealed class SimulatedMount
    {
        private enum Goto { None, Slew, Park, Home }

        /// <summary>Sidereal rate in degrees per second.</summary>
        private const double SiderealDegPerSec = 360.0 / 86164.0905;
        private const double GuideDegPerSec = 0.5 * SiderealDegPerSec;
        private const double HomeRaHours = 0.0;
        private const double HomeDecDegrees = 90.0;
        private const double ParkRaHours = 0.0;
        private const double ParkDecDegrees = 85.0;

        private static readonly Regex _numbers = new Regex(@"\d+(\.\d+)?", RegexOptions.CultureInvariant);

        private readonly MountOptions _options;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _lastTick;

        private double _raHours = HomeRaHours;
        private double _decDegrees = HomeDecDegrees;
        private double _targetRaHours;
        private double _targetDecDegrees;

        private Goto _goto = Goto.None;
        private double _gotoStart;
        private double _gotoSeconds;
        private double _gotoFromRa;
        private double _gotoFromDec;
        private double _gotoToRa;
        private double _gotoToDec;

        /// <summary>Manual move per axis: +1 east/north, -1 west/south, 0 none.</summary>
        private int _moveRa;
        private int _moveDec;
        private double _moveDegPerSec = 2.0;
        /// <summary>Guide pulse per axis, same signs as the manual move.</summary>
        private int _guideRa;
        private int _guideDec;

        private bool _tracking;
        private int _trackingRate;
        private bool _motorsOn = true;
        private bool _atPark;
        private bool _atHome = true;
        private bool _pierWest;

        private string _latitudeText = "+00*00";
        private string _longitudeText = "+000*00";
        private double _westLongitude;
        private string _utcOffsetText = "+00";
        private double _utcOffsetHours;
        private DateTime _localClockBase = DateTime.UtcNow;
        private double _localClockSetAt;

        public SimulatedMount(MountOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// The reply to one frame (with or without its '#'), or null for none (blind and unknown
        /// commands).
        /// </summary>
        public byte[] Execute(string frame)
        {
            double now = _clock.Elapsed.TotalSeconds;
            Advance(now);

            string text = frame.Trim();
            if (text.EndsWith("#", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - 1);
            }
            int end = 1;
            while (end < text.Length && char.IsLetter(text[end]))
            {
                end++;
            }
            if (text.Length < 2 || end == 1 || (text[0] != ':' && text[0] != '@'))
            {
                return null;
            }
            string key = text.Substring(0, end);
            string arg = text.Substring(end).Trim();

            switch (key)
            {
                case "@ST": return Status();
                case ":GR": return Hash(FormatRa(_raHours));
                case ":GD": return Hash(FormatDec(_decDegrees));
                case ":Sr": return Ack(TryParseRa(arg, ref _targetRaHours));
                case ":Sd": return Ack(TryParseSigned(arg, 90, ref _targetDecDegrees));
                case ":MS": return Char(StartSlew(now) ? '0' : '1');
                case ":CM": return Sync();
                case ":Q": StopAll(); return null;
                case ":Qe": StopRa(1); return null;
                case ":Qw": StopRa(-1); return null;
                case ":Qn": StopDec(1); return null;
                case ":Qs": StopDec(-1); return null;
                case ":Me": StartMove(ref _moveRa, 1); return null;
                case ":Mw": StartMove(ref _moveRa, -1); return null;
                case ":Mn": StartMove(ref _moveDec, 1); return null;
                case ":Ms": StartMove(ref _moveDec, -1); return null;
                case ":RG": _moveDegPerSec = GuideDegPerSec; return null;
                case ":RC": _moveDegPerSec = 1.5 * SiderealDegPerSec; return null;
                case ":RM": _moveDegPerSec = 0.1; return null;
                case ":RS": _moveDegPerSec = 2.0; return null;
                case "@mN": StartMove(ref _guideDec, 1); return null;
                case "@mS": StartMove(ref _guideDec, -1); return null;
                case "@mE": StartMove(ref _guideRa, 1); return null;
                case "@mW": StartMove(ref _guideRa, -1); return null;
                case "@Hm": StartGoto(Goto.Park, ParkRaHours, ParkDecDegrees, _options.ParkMs, now); return null;
                case "@OG": StartHome(now); return null;
                case "@FD": SetTracking(arg); return null;
                case "@CE": SetRate(arg == "0", 0); return null;
                case "@LP": SetRate(arg == "1" || arg == "4", arg == "4" ? 2 : 1); return null;
                case "@ME": SetMotors(arg); return null;
                case ":St": return SetSite(arg, 90, ref _latitudeText, out double _);
                case ":Sg": return SetSite(arg, 360, ref _longitudeText, out _westLongitude);
                case ":Gt": return Hash(_latitudeText);
                case ":Gg": return Hash(_longitudeText);
                case ":SG": return SetUtcOffset(arg);
                case ":GG": return Hash(_utcOffsetText);
                case ":SC": return SetLocalClock(arg, "MM/dd/yy", now);
                case ":SL": return SetLocalClock(arg, "HH:mm:ss", now);
                case ":GC": return Hash(LocalNow(now).ToString("MM/dd/yy", CultureInfo.InvariantCulture));
                case ":GL": return Hash(LocalNow(now).ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                default: return null;
            }
        }

        private bool Moving => _goto != Goto.None || _moveRa != 0 || _moveDec != 0;

        private bool CanMove => _motorsOn && !_atPark;

        /// <summary>
        /// Moves the state on to now: a goto towards its end (then exactly onto its target), and
        /// manual and guide motion by their rates.
        /// </summary>
        private void Advance(double now)
        {
            double dt = now - _lastTick;
            _lastTick = now;
            if (_goto != Goto.None)
            {
                double f = (now - _gotoStart) / _gotoSeconds;
                if (f < 1)
                {
                    _raHours = WrapHours(_gotoFromRa + f * SignedHours(_gotoToRa - _gotoFromRa));
                    _decDegrees = _gotoFromDec + f * (_gotoToDec - _gotoFromDec);
                    return;
                }
                _raHours = _gotoToRa;
                _decDegrees = _gotoToDec;
                switch (_goto)
                {
                    case Goto.Slew: _pierWest = HourAngle(now) < 0; break;
                    case Goto.Park: _atPark = true; _tracking = false; _pierWest = false; break;
                    case Goto.Home: _atHome = true; _pierWest = false; break;
                }
                _goto = Goto.None;
                return;
            }
            double raDegPerSec = _moveRa * _moveDegPerSec + _guideRa * GuideDegPerSec;
            double decDegPerSec = _moveDec * _moveDegPerSec + _guideDec * GuideDegPerSec;
            _raHours = WrapHours(_raHours + raDegPerSec * dt / 15.0);
            _decDegrees = Math.Max(-90, Math.Min(90, _decDegrees + decDegPerSec * dt));
        }

        private byte[] Status()
        {
            int b1 = (_tracking && _motorsOn ? 0x01 : 0) | (_motorsOn ? 0x02 : 0) | (_trackingRate << 2)
                | 0x10 | (_pierWest ? 0x20 : 0);
            double volts = 12.6 - (Moving ? 0.3 : 0);
            int b2 = (int)Math.Max(0, Math.Min(255, Math.Round(volts * 10)));
            bool guiding = _guideRa != 0 || _guideDec != 0;
            int b3 = (_goto == Goto.Home ? 0x80 : 0) | (_goto == Goto.Slew || _goto == Goto.Park || _moveRa != 0 || _moveDec != 0 ? 0x40 : 0)
                | (guiding ? 0x04 : 0) | (_atHome ? 0x02 : 0) | (_atPark ? 0x01 : 0);
            return new[] { (byte)b1, (byte)b2, (byte)b3 };
        }

        private bool StartSlew(double now)
        {
            if (!CanMove || _goto == Goto.Park || _goto == Goto.Home)
            {
                return false;
            }
            StartGoto(Goto.Slew, _targetRaHours, _targetDecDegrees, _options.SlewMs, now);
            return true;
        }

        private void StartHome(double now)
        {
            if (!_motorsOn)
            {
                return;
            }
            _atPark = false;
            StartGoto(Goto.Home, HomeRaHours, HomeDecDegrees, _options.HomeMs, now);
        }

        private void StartGoto(Goto kind, double raHours, double decDegrees, int ms, double now)
        {
            if (!CanMove)
            {
                return;
            }
            _moveRa = _moveDec = _guideRa = _guideDec = 0;
            _atHome = false;
            _goto = kind;
            _gotoStart = now;
            _gotoSeconds = Math.Max(1, ms) / 1000.0;
            _gotoFromRa = _raHours;
            _gotoFromDec = _decDegrees;
            _gotoToRa = raHours;
            _gotoToDec = decDegrees;
        }

        /// <summary>
        /// Starts a manual move or guide pulse on one axis (a field of _moveRa, _moveDec, _guideRa,
        /// _guideDec); ignored while parked, with motors off or during a goto.
        /// </summary>
        private void StartMove(ref int axis, int direction)
        {
            if (CanMove && _goto == Goto.None)
            {
                axis = direction;
                _atHome = false;
            }
        }

        private void StopAll()
        {
            _goto = Goto.None;
            _moveRa = _moveDec = _guideRa = _guideDec = 0;
        }

        private void StopRa(int direction)
        {
            if (_moveRa == direction) _moveRa = 0;
            if (_guideRa == direction) _guideRa = 0;
        }

        private void StopDec(int direction)
        {
            if (_moveDec == direction) _moveDec = 0;
            if (_guideDec == direction) _guideDec = 0;
        }

        /// <summary>
        /// :CM# makes the target the position; refused (with text the driver reads as an error)
        /// while a goto or move runs.
        /// </summary>
        private byte[] Sync()
        {
            if (Moving)
            {
                return Hash("Error: mount is moving");
            }
            _raHours = _targetRaHours;
            _decDegrees = _targetDecDegrees;
            _pierWest = HourAngle(_clock.Elapsed.TotalSeconds) < 0;
            _atHome = false;
            return Hash("Coordinates matched");
        }

        private void SetTracking(string arg)
        {
            if (arg == "1" && !_atPark)
            {
                _tracking = true;
            }
            else if (arg == "0")
            {
                _tracking = false;
            }
        }

        private void SetRate(bool known, int rate)
        {
            if (known)
            {
                _trackingRate = rate;
            }
        }

        /// <summary>
        /// @ME0# stops every motion and turns the motors off; @ME1# turns them on.
        /// </summary>
        private void SetMotors(string arg)
        {
            if (arg == "0")
            {
                StopAll();
                _motorsOn = false;
            }
            else if (arg == "1")
            {
                _motorsOn = true;
            }
        }

        /// <summary>
        /// :St/:Sg store the text exactly as sent (for :Gt#/:Gg#) when it is a valid sDD*MM within
        /// ±limit; the reply is 1, or 0 for text that is not.
        /// </summary>
        private byte[] SetSite(string arg, double limit, ref string text, out double degrees)
        {
            degrees = 0;
            if (!TryParseSigned(arg, limit, ref degrees))
            {
                return Char('0');
            }
            text = arg;
            return Char('1');
        }

        private byte[] SetUtcOffset(string arg)
        {
            double hours = 0;
            if (!TryParseSigned(arg, 14, ref hours))
            {
                return Char('0');
            }
            _utcOffsetText = arg;
            _utcOffsetHours = hours;
            return Char('1');
        }

        /// <summary>
        /// :SC sets the date and :SL the time of the mount's local clock, which then runs on.
        /// </summary>
        private byte[] SetLocalClock(string arg, string format, double now)
        {
            if (!DateTime.TryParseExact(arg, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
            {
                return Char('0');
            }
            DateTime current = LocalNow(now);
            _localClockBase = format.StartsWith("MM", StringComparison.Ordinal) ? value.Date + current.TimeOfDay : current.Date + value.TimeOfDay;
            _localClockSetAt = now;
            return Char('1');
        }

        private DateTime LocalNow(double now)
        {
            return _localClockBase.AddSeconds(now - _localClockSetAt);
        }

        /// <summary>
        /// Hour angle (-12, 12] of the position, from the mount's clock (UTC = local + :SG offset)
        /// and its longitude; negative means east of the meridian, so the tube is west of the pier.
        /// </summary>
        private double HourAngle(double now)
        {
            DateTime utc = LocalNow(now).AddHours(_utcOffsetHours);
            double days = (utc - new DateTime(2000, 1, 1, 12, 0, 0)).TotalDays;
            double lst = 18.697374558 + 24.06570982441908 * days - _westLongitude / 15.0;
            return SignedHours(lst - _raHours);
        }

        /// <summary>
        /// Hours, or H:M, or H:M:S (any separators) within [0, 24).
        /// </summary>
        private static bool TryParseRa(string text, ref double hours)
        {
            double value = 0;
            if (!TryParseSigned(text, 24, ref value) || value < 0 || value >= 24)
            {
                return false;
            }
            hours = value;
            return true;
        }

        /// <summary>
        /// An optional sign, then degrees (or hours) alone or with minutes and seconds, any
        /// separators; minutes and seconds below 60 and the value within ±limit.
        /// </summary>
        private static bool TryParseSigned(string text, double limit, ref double value)
        {
            text = text.Trim();
            bool negative = text.StartsWith("-", StringComparison.Ordinal);
            MatchCollection parts = _numbers.Matches(text);
            if (parts.Count == 0 || parts.Count > 3)
            {
                return false;
            }
            double result = 0;
            double scale = 1;
            for (int i = 0; i < parts.Count; i++)
            {
                double part = double.Parse(parts[i].Value, CultureInfo.InvariantCulture);
                if (i > 0 && part >= 60)
                {
                    return false;
                }
                result += part / scale;
                scale *= 60;
            }
            if (result > limit)
            {
                return false;
            }
            value = negative ? -result : result;
            return true;
        }

        private static string FormatRa(double hours)
        {
            long seconds = (long)Math.Round(WrapHours(hours) * 3600) % 86400;
            return string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", seconds / 3600, seconds / 60 % 60, seconds % 60);
        }

        private static string FormatDec(double degrees)
        {
            long seconds = (long)Math.Round(Math.Abs(degrees) * 3600);
            char sign = degrees < 0 && seconds > 0 ? '-' : '+';
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00}*{2:00}:{3:00}", sign, seconds / 3600, seconds / 60 % 60, seconds % 60);
        }

        private static double WrapHours(double hours)
        {
            hours %= 24;
            return hours < 0 ? hours + 24 : hours;
        }

        /// <summary>
        /// Wraps an hour difference to (-12, 12], the short way round.
        /// </summary>
        private static double SignedHours(double hours)
        {
            hours = WrapHours(hours);
            return hours > 12 ? hours - 24 : hours;
        }

        private static byte[] Hash(string text)
        {
            return Encoding.ASCII.GetBytes(text + "#");
        }

        private static byte[] Char(char c)
        {
            return new[] { (byte)c };
        }

        private static byte[] Ack(bool accepted)
        {
            return Char(accepted ? '1' : '0');
        }
    }
}

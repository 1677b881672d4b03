/*
 * Holds the driver's settings as static properties with built-in defaults, and copies them to and
 * from the ASCOM Profile store under the Telescope device type and the DriverId key. Load reads
 * each value, keeping the current property value when an entry is missing or does not parse. It
 * then upgrades the two serial timeouts once and rewrites a few exact command strings. Save writes
 * every property back as text, and Register and Unregister add or remove the driver's Profile
 * entry. Because all state is static, the values are shared by everything in the process, and they
 * reflect what a user stored only after Load has run.
 */
using ASCOM.Utilities;

namespace BELLELIX.Ascom.Telescope
{
    /// <summary>
    /// 驱动侧设置：读取/保存串口参数和“可配置指令模板”。
    /// 使用 Windows 注册表（ASCOM Profile）保存。
    /// </summary>
    public static class DriverSettings
    {
        /// <summary>
        /// The two version constants differ only by the added fourth part of the assembly form.
        /// </summary>
        public const string DriverVersion = "2.0.11";
        public const string DriverAssemblyVersion = "2.0.11.0";
        /// <summary>
        /// DriverId is the Profile key under which every setting here is read and written and under
        /// which Register adds the driver.
        /// </summary>
        public const string DriverId = "ASCOM.BELLELIX.Telescope";
        public const string ServerDriverId = "ASCOM.BELLELIX.Telescope.Server";
        /// <summary>
        /// Text that Register stores with the driver entry.
        /// </summary>
        public const string DriverDescription = "GOTO MX-HD series";

        /// <summary>
        /// Assigned to each Profile instance before use, so every key below lives in the Telescope
        /// branch under DriverId.
        /// </summary>
        private const string ProfileDeviceType = "Telescope";

        /// <summary>
        /// These are the Profile value names; renaming one makes Load miss the stored value and
        /// keep the built-in default.
        /// </summary>
        private const string KeyComPort = "ComPort";
        private const string KeyBaudRate = "BaudRate";
        private const string KeyReadTimeoutMs = "ReadTimeoutMs";
        private const string KeyWriteTimeoutMs = "WriteTimeoutMs";
        /// <summary>
        /// Set to True after the one-time timeout upgrade in Load; while it is absent or
        /// unparsable, the upgrade runs on each Load.
        /// </summary>
        private const string KeyTimeoutDefaultMigratedTo4s = "TimeoutDefaultMigratedTo4s";
        /// <summary>
        /// The slew and home timeouts are stored in seconds, while the serial timeouts above are in
        /// milliseconds.
        /// </summary>
        private const string KeySlewTimeoutSec = "SlewTimeoutSec";
        private const string KeyHomeTimeoutSec = "HomeTimeoutSec";
        private const string KeyTraceEnabled = "TraceEnabled";

        private const string KeySiteLatitude = "SiteLatitude";
        private const string KeySiteLongitude = "SiteLongitude";
        private const string KeySiteElevation = "SiteElevation";
        private const string KeySendSiteTimeOnConnect = "SendSiteTimeOnConnect";
        /// <summary>
        /// The Cmd* keys each hold one mount command string, stored and returned as plain text.
        /// </summary>
        private const string KeyCmdSetUtcOffset = "CmdSetUtcOffset";
        private const string KeyCmdSetSiteLatitude = "CmdSetSiteLatitude";
        private const string KeyCmdSetSiteLongitude = "CmdSetSiteLongitude";
        private const string KeyCmdGetSiteLatitude = "CmdGetSiteLatitude";
        private const string KeyCmdGetSiteLongitude = "CmdGetSiteLongitude";
        private const string KeyCmdSetLocalDate = "CmdSetLocalDate";
        private const string KeyCmdSetLocalTime = "CmdSetLocalTime";
        private const string KeyLaunchControlPanelOnConnect = "LaunchControlPanelOnConnect";

        private const string KeyCmdSlew = "CmdSlew";
        private const string KeyCmdSync = "CmdSync";
        private const string KeyCmdPark = "CmdPark";
        private const string KeyCmdUnpark = "CmdUnpark";
        private const string KeyCmdTrackingOn = "CmdTrackingOn";
        private const string KeyCmdTrackingOff = "CmdTrackingOff";
        private const string KeyCmdSetTrackingRateSidereal = "CmdSetTrackingRateSidereal";
        private const string KeyCmdSetTrackingRateSolar = "CmdSetTrackingRateSolar";
        private const string KeyCmdSetTrackingRateLunar = "CmdSetTrackingRateLunar";
        private const string KeyCmdMotorEnableOff = "CmdMotorEnableOff";
        private const string KeyCmdMotorEnableOn = "CmdMotorEnableOn";
        private const string KeyCmdFindHome = "CmdFindHome";
        private const string KeyCmdAbortSlew = "CmdAbortSlew";
        private const string KeyCmdIsSlewing = "CmdIsSlewing";
        private const string KeyCmdIsAtHome = "CmdIsAtHome";
        private const string KeyCmdIsAtPark = "CmdIsAtPark";
        private const string KeyCmdGetRa = "CmdGetRa";
        private const string KeyCmdGetDec = "CmdGetDec";
        private const string KeyCmdSetRa = "CmdSetRa";
        private const string KeyCmdSetDec = "CmdSetDec";

        private const string KeyCmdStatus = "CmdStatus";

        private const string KeyCmdMoveEast = "CmdMoveEast";
        private const string KeyCmdMoveWest = "CmdMoveWest";
        private const string KeyCmdMoveNorth = "CmdMoveNorth";
        private const string KeyCmdMoveSouth = "CmdMoveSouth";
        private const string KeyCmdStopAll = "CmdStopAll";
        private const string KeyCmdStopEast = "CmdStopEast";
        private const string KeyCmdStopWest = "CmdStopWest";
        private const string KeyCmdStopNorth = "CmdStopNorth";
        private const string KeyCmdStopSouth = "CmdStopSouth";

        private const string KeyCmdSetRateGuide = "CmdSetRateGuide";
        private const string KeyCmdSetRateCenter = "CmdSetRateCenter";
        private const string KeyCmdSetRateFind = "CmdSetRateFind";
        private const string KeyCmdSetRateSlew = "CmdSetRateSlew";

        /// <summary>
        /// These defaults apply until Load runs, and also stay in place for any entry that is
        /// missing or does not parse, because Load passes the current value as the fallback.
        /// </summary>
        public static string ComPort { get; set; } = "COM1";
        public static int BaudRate { get; set; } = 9600;
        /// <summary>
        /// Both serial timeouts are in milliseconds; Load raises a stored 2000 to 4000 only during
        /// the one-time upgrade.
        /// </summary>
        public static int ReadTimeoutMs { get; set; } = 4000;
        public static int WriteTimeoutMs { get; set; } = 4000;
        /// <summary>
        /// Seconds, unlike the millisecond serial timeouts.
        /// </summary>
        public static int SlewTimeoutSec { get; set; } = 300;
        public static int HomeTimeoutSec { get; set; } = 180;

        public static bool TraceEnabled { get; set; } = false;

        // ASCOM Site fallback (used by control panel buttons)
        public static double SiteLatitude { get; set; } = 0.0;
        /// <summary>
        /// Site values are saved with the "R" format so that reloading them gives back the same
        /// double.
        /// </summary>
        public static double SiteLongitude { get; set; } = 0.0;
        public static double SiteElevation { get; set; } = 0.0;

        // Keep device local time / offset / site coords aligned with PC when connecting.
        public static bool SendSiteTimeOnConnect { get; set; } = true;

        // UTC offset command (mount-specific).
        public static string CmdSetUtcOffset { get; set; } = ":SG {utc_offset}#";
        // Site coordinate commands (mount-specific). Use placeholders for lat/lon parts.
        public static string CmdSetSiteLatitude { get; set; } = ":St {lat_dmm}#";
        /// <summary>
        /// Text in braces, such as {lon_dmm}, is a placeholder that this class stores unchanged;
        /// nothing here substitutes it.
        /// </summary>
        public static string CmdSetSiteLongitude { get; set; } = ":Sg {lon_dmm}#";
        /// <summary>
        /// Query commands with no placeholders; the values are kept exactly as stored.
        /// </summary>
        public static string CmdGetSiteLatitude { get; set; } = ":Gt#";
        public static string CmdGetSiteLongitude { get; set; } = ":Gg#";

        // If true, driver will try launching BELLELIX.ControlPanel.exe on Connect and close it on Disconnect.
        public static bool LaunchControlPanelOnConnect { get; set; } = false;

        public static string CmdSetRa { get; set; } = ":Sr {ra_hms}#";
        public static string CmdSetDec { get; set; } = ":Sd {dec_dms}#";
        public static string CmdSetLocalDate { get; set; } = ":SC {date_mdy}#";
        public static string CmdSetLocalTime { get; set; } = ":SL {time_hms}#";
        public static string CmdSlew { get; set; } = ":MS#";
        public static string CmdSync { get; set; } = ":CM#";

        public static string CmdGetRa { get; set; } = ":GR#";
        public static string CmdGetDec { get; set; } = ":GD#";

        /// <summary>
        /// CmdPark has its own default, distinct from the shared default of CmdFindHome and
        /// CmdUnpark below.
        /// </summary>
        public static string CmdPark { get; set; } = "@Hm#";
        // PARK/UNPARK: command-driven parking
        // If your mount listens on a different string, change these in config.
        public static string CmdFindHome { get; set; } = "@OG#"; // Go to HOME position
        /// <summary>
        /// CmdUnpark and CmdFindHome share the same default string, so both send the same command
        /// unless one of them is changed in the profile.
        /// </summary>
        public static string CmdUnpark { get; set; } = "@OG#";
        public static string CmdTrackingOn { get; set; } = "@FD1#"; // 常用二选一：@TR1# 或 @FD1#
        public static string CmdTrackingOff { get; set; } = "@FD0#";        // 常用二选一：@TR0# 或 @FD0#
        public static string CmdSetTrackingRateSidereal { get; set; } = "@CE0#"; // @CE0 Clock sidereal
        public static string CmdSetTrackingRateSolar { get; set; } = "@LP1#";    // @LP1 Solar
        public static string CmdSetTrackingRateLunar { get; set; } = "@LP4#";    // @LP4 Lunar

        // 电机使能：OFF 常用 @ME0，ON 常用 @ME1（按你的机型定制）
        public static string CmdMotorEnableOff { get; set; } = "@ME0#"; // 电机锁定/休眠（关断使能）
        /// <summary>
        /// Each motor-enable state has its own key, so either one can be changed alone.
        /// </summary>
        public static string CmdMotorEnableOn { get; set; } = "@ME1#";  // 电机解锁（开启使能）

        /// <summary>
        /// CmdAbortSlew and CmdStopAll share the ":Q#" default but are stored under separate keys
        /// and can differ.
        /// </summary>
        public static string CmdAbortSlew { get; set; } = ":Q#";

        /// <summary>
        /// Status query string, loaded and saved like the others with no placeholder.
        /// </summary>
        public static string CmdStatus { get; set; } = "@ST#";

        // Jog/Move axis (mount-specific). Defaults use MX/LX200 adjust.
        // East/West are axis jog commands; North/South are DEC direction jogs.
        public static string CmdMoveEast { get; set; } = ":Me#";
        /// <summary>
        /// Each jog direction has a matching stop command below, and CmdStopAll stops them all at
        /// once.
        /// </summary>
        public static string CmdMoveWest { get; set; } = ":Mw#";
        public static string CmdMoveNorth { get; set; } = ":Mn#";
        public static string CmdMoveSouth { get; set; } = ":Ms#";
        public static string CmdStopAll { get; set; } = ":Q#";
        public static string CmdStopEast { get; set; } = ":Qe#";
        public static string CmdStopWest { get; set; } = ":Qw#";
        public static string CmdStopNorth { get; set; } = ":Qn#";
        public static string CmdStopSouth { get; set; } = ":Qs#";

        // Slew rate selection (mount-specific). Defaults use MX/LX200 rate select.
        public static string CmdSetRateGuide { get; set; } = ":RG#";
        /// <summary>
        /// One command per rate level; they share no keys with the jog commands.
        /// </summary>
        public static string CmdSetRateCenter { get; set; } = ":RC#";
        public static string CmdSetRateFind { get; set; } = ":RM#";
        public static string CmdSetRateSlew { get; set; } = ":RS#";

        // 可选：定制查询指令及其期望返回（如果为空，Driver 用默认解释）
        public static string CmdIsSlewing { get; set; } = "";   // 比如 :isSlewing#
        /// <summary>
        /// An empty string means the query is not set; Load keeps it empty unless the profile holds
        /// a value, and Save writes the empty string back.
        /// </summary>
        public static string CmdIsAtHome { get; set; } = "";    // 比如 :isHome# 或 :isParked#
        public static string CmdIsAtPark { get; set; } = "";    // 比如 :isPark#

        /// <summary>
        /// Reads every setting from the profile into the static properties, runs the one-time
        /// timeout upgrade, then rewrites the listed '@' command forms in memory.
        /// </summary>
        public static void Load()
        {
            // One Profile instance serves all the reads and the upgrade writes, and it is disposed
            // when the block ends, before the command rewrites below.
            using (var p = new Profile())
            {
                // Set before any read, so every lookup targets the Telescope branch.
                p.DeviceType = ProfileDeviceType;

                // String values are taken as stored: an empty stored string replaces the default,
                // and only a missing entry falls back to the current value.
                ComPort = p.GetValue(DriverId, KeyComPort, string.Empty, ComPort);
                // Numeric and boolean values go through the Read* helpers; for example, a stored
                // "abc" for BaudRate leaves it at 9600.
                BaudRate = ReadInt(p, DriverId, KeyBaudRate, BaudRate);
                ReadTimeoutMs = ReadInt(p, DriverId, KeyReadTimeoutMs, ReadTimeoutMs);
                WriteTimeoutMs = ReadInt(p, DriverId, KeyWriteTimeoutMs, WriteTimeoutMs);
                SlewTimeoutSec = ReadInt(p, DriverId, KeySlewTimeoutSec, SlewTimeoutSec);
                HomeTimeoutSec = ReadInt(p, DriverId, KeyHomeTimeoutSec, HomeTimeoutSec);
                TraceEnabled = ReadBool(p, DriverId, KeyTraceEnabled, TraceEnabled);

                // A value that does not parse as a double keeps the current value, which is 0.0
                // before the first successful Load.
                SiteLatitude = ReadDouble(p, DriverId, KeySiteLatitude, SiteLatitude);
                SiteLongitude = ReadDouble(p, DriverId, KeySiteLongitude, SiteLongitude);
                SiteElevation = ReadDouble(p, DriverId, KeySiteElevation, SiteElevation);
                SendSiteTimeOnConnect = ReadBool(p, DriverId, KeySendSiteTimeOnConnect, SendSiteTimeOnConnect);
                CmdSetUtcOffset = p.GetValue(DriverId, KeyCmdSetUtcOffset, string.Empty, CmdSetUtcOffset);
                CmdSetSiteLatitude = p.GetValue(DriverId, KeyCmdSetSiteLatitude, string.Empty, CmdSetSiteLatitude);
                CmdSetSiteLongitude = p.GetValue(DriverId, KeyCmdSetSiteLongitude, string.Empty, CmdSetSiteLongitude);
                CmdGetSiteLatitude = p.GetValue(DriverId, KeyCmdGetSiteLatitude, string.Empty, CmdGetSiteLatitude);
                CmdGetSiteLongitude = p.GetValue(DriverId, KeyCmdGetSiteLongitude, string.Empty, CmdGetSiteLongitude);
                CmdSetLocalDate = p.GetValue(DriverId, KeyCmdSetLocalDate, string.Empty, CmdSetLocalDate);
                CmdSetLocalTime = p.GetValue(DriverId, KeyCmdSetLocalTime, string.Empty, CmdSetLocalTime);
                LaunchControlPanelOnConnect = ReadBool(p, DriverId, KeyLaunchControlPanelOnConnect, LaunchControlPanelOnConnect);

                CmdSlew = p.GetValue(DriverId, KeyCmdSlew, string.Empty, CmdSlew);
                CmdSync = p.GetValue(DriverId, KeyCmdSync, string.Empty, CmdSync);
                CmdPark = p.GetValue(DriverId, KeyCmdPark, string.Empty, CmdPark);
                CmdUnpark = p.GetValue(DriverId, KeyCmdUnpark, string.Empty, CmdUnpark);

                CmdTrackingOn = p.GetValue(DriverId, KeyCmdTrackingOn, string.Empty, CmdTrackingOn);
                CmdTrackingOff = p.GetValue(DriverId, KeyCmdTrackingOff, string.Empty, CmdTrackingOff);
                CmdSetTrackingRateSidereal = p.GetValue(DriverId, KeyCmdSetTrackingRateSidereal, string.Empty, CmdSetTrackingRateSidereal);
                CmdSetTrackingRateSolar = p.GetValue(DriverId, KeyCmdSetTrackingRateSolar, string.Empty, CmdSetTrackingRateSolar);
                CmdSetTrackingRateLunar = p.GetValue(DriverId, KeyCmdSetTrackingRateLunar, string.Empty, CmdSetTrackingRateLunar);
                CmdMotorEnableOff = p.GetValue(DriverId, KeyCmdMotorEnableOff, string.Empty, CmdMotorEnableOff);
                CmdMotorEnableOn = p.GetValue(DriverId, KeyCmdMotorEnableOn, string.Empty, CmdMotorEnableOn);

                CmdFindHome = p.GetValue(DriverId, KeyCmdFindHome, string.Empty, CmdFindHome);
                CmdAbortSlew = p.GetValue(DriverId, KeyCmdAbortSlew, string.Empty, CmdAbortSlew);
                CmdIsSlewing = p.GetValue(DriverId, KeyCmdIsSlewing, string.Empty, CmdIsSlewing);
                CmdIsAtHome = p.GetValue(DriverId, KeyCmdIsAtHome, string.Empty, CmdIsAtHome);
                CmdIsAtPark = p.GetValue(DriverId, KeyCmdIsAtPark, string.Empty, CmdIsAtPark);
                CmdGetRa = p.GetValue(DriverId, KeyCmdGetRa, string.Empty, CmdGetRa);
                CmdGetDec = p.GetValue(DriverId, KeyCmdGetDec, string.Empty, CmdGetDec);
                CmdSetRa = p.GetValue(DriverId, KeyCmdSetRa, string.Empty, CmdSetRa);
                CmdSetDec = p.GetValue(DriverId, KeyCmdSetDec, string.Empty, CmdSetDec);

                CmdStatus = p.GetValue(DriverId, KeyCmdStatus, string.Empty, CmdStatus);

                CmdMoveEast = p.GetValue(DriverId, KeyCmdMoveEast, string.Empty, CmdMoveEast);
                CmdMoveWest = p.GetValue(DriverId, KeyCmdMoveWest, string.Empty, CmdMoveWest);
                CmdMoveNorth = p.GetValue(DriverId, KeyCmdMoveNorth, string.Empty, CmdMoveNorth);
                CmdMoveSouth = p.GetValue(DriverId, KeyCmdMoveSouth, string.Empty, CmdMoveSouth);
                CmdStopAll = p.GetValue(DriverId, KeyCmdStopAll, string.Empty, CmdStopAll);
                CmdStopEast = p.GetValue(DriverId, KeyCmdStopEast, string.Empty, CmdStopEast);
                CmdStopWest = p.GetValue(DriverId, KeyCmdStopWest, string.Empty, CmdStopWest);
                CmdStopNorth = p.GetValue(DriverId, KeyCmdStopNorth, string.Empty, CmdStopNorth);
                CmdStopSouth = p.GetValue(DriverId, KeyCmdStopSouth, string.Empty, CmdStopSouth);

                CmdSetRateGuide = p.GetValue(DriverId, KeyCmdSetRateGuide, string.Empty, CmdSetRateGuide);
                CmdSetRateCenter = p.GetValue(DriverId, KeyCmdSetRateCenter, string.Empty, CmdSetRateCenter);
                CmdSetRateFind = p.GetValue(DriverId, KeyCmdSetRateFind, string.Empty, CmdSetRateFind);
                CmdSetRateSlew = p.GetValue(DriverId, KeyCmdSetRateSlew, string.Empty, CmdSetRateSlew);

                // One-time upgrade. Example: stored ReadTimeoutMs 2000 and WriteTimeoutMs 3000
                // become 4000 and 3000, both are written back, and the flag is set, so a 2000
                // chosen later survives every following Load.
                if (!ReadBool(p, DriverId, KeyTimeoutDefaultMigratedTo4s, false))
                {
                    if (ReadTimeoutMs == 2000)
                    {
                        ReadTimeoutMs = 4000;
                    }
                    if (WriteTimeoutMs == 2000)
                    {
                        WriteTimeoutMs = 4000;
                    }

                    // Both timeouts are written even when neither changed, so they are persisted
                    // together with the flag.
                    p.WriteValue(DriverId, KeyReadTimeoutMs, ReadTimeoutMs.ToString());
                    p.WriteValue(DriverId, KeyWriteTimeoutMs, WriteTimeoutMs.ToString());
                    // true.ToString() gives "True", which ReadBool parses back as true on the next
                    // Load.
                    p.WriteValue(DriverId, KeyTimeoutDefaultMigratedTo4s, true.ToString());
                }
            }

            // Exact ordinal matches only, so "@ms#" or a string with extra spaces stays as it is.
            // The change is in memory: the profile keeps "@MS#" until Save writes ":MS#".
            if (string.Equals(CmdSetRa, "@Sr {ra_hms}#", System.StringComparison.Ordinal)) CmdSetRa = ":Sr {ra_hms}#";
            if (string.Equals(CmdSetDec, "@Sd {dec_dms}#", System.StringComparison.Ordinal)) CmdSetDec = ":Sd {dec_dms}#";
            if (string.Equals(CmdSlew, "@MS#", System.StringComparison.Ordinal)) CmdSlew = ":MS#";
            if (string.Equals(CmdSync, "@CM#", System.StringComparison.Ordinal)) CmdSync = ":CM#";
            if (string.Equals(CmdGetRa, "@GR#", System.StringComparison.Ordinal)) CmdGetRa = ":GR#";
            if (string.Equals(CmdGetDec, "@GD#", System.StringComparison.Ordinal)) CmdGetDec = ":GD#";
            if (string.Equals(CmdAbortSlew, "@Q#", System.StringComparison.Ordinal)) CmdAbortSlew = ":Q#";
        }

        /// <summary>
        /// Writes every property to the profile as text; null strings are saved as empty strings,
        /// ints and bools with ToString(), and doubles with "R".
        /// </summary>
        public static void Save()
        {
            using (var p = new Profile())
            {
                p.DeviceType = ProfileDeviceType;

                // A null ComPort is saved as "", which Load then reads back as an empty port name
                // rather than "COM1".
                p.WriteValue(DriverId, KeyComPort, ComPort ?? string.Empty);
                // Bools are saved as "True" or "False", the forms ReadBool parses.
                p.WriteValue(DriverId, KeyBaudRate, BaudRate.ToString());
                p.WriteValue(DriverId, KeyReadTimeoutMs, ReadTimeoutMs.ToString());
                p.WriteValue(DriverId, KeyWriteTimeoutMs, WriteTimeoutMs.ToString());
                p.WriteValue(DriverId, KeySlewTimeoutSec, SlewTimeoutSec.ToString());
                p.WriteValue(DriverId, KeyHomeTimeoutSec, HomeTimeoutSec.ToString());
                p.WriteValue(DriverId, KeyTraceEnabled, TraceEnabled.ToString());

                // The "R" format keeps every significant digit, so Load's double.TryParse gives
                // back the same value.
                p.WriteValue(DriverId, KeySiteLatitude, SiteLatitude.ToString("R"));
                p.WriteValue(DriverId, KeySiteLongitude, SiteLongitude.ToString("R"));
                p.WriteValue(DriverId, KeySiteElevation, SiteElevation.ToString("R"));
                p.WriteValue(DriverId, KeySendSiteTimeOnConnect, SendSiteTimeOnConnect.ToString());
                p.WriteValue(DriverId, KeyCmdSetUtcOffset, CmdSetUtcOffset ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetSiteLatitude, CmdSetSiteLatitude ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetSiteLongitude, CmdSetSiteLongitude ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdGetSiteLatitude, CmdGetSiteLatitude ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdGetSiteLongitude, CmdGetSiteLongitude ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetLocalDate, CmdSetLocalDate ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetLocalTime, CmdSetLocalTime ?? string.Empty);
                p.WriteValue(DriverId, KeyLaunchControlPanelOnConnect, LaunchControlPanelOnConnect.ToString());

                // Command strings are written exactly as held, including any placeholders and any
                // '@' forms not covered by Load's rewrite.
                p.WriteValue(DriverId, KeyCmdSlew, CmdSlew ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSync, CmdSync ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdPark, CmdPark ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdUnpark, CmdUnpark ?? string.Empty);

                p.WriteValue(DriverId, KeyCmdTrackingOn, CmdTrackingOn ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdTrackingOff, CmdTrackingOff ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetTrackingRateSidereal, CmdSetTrackingRateSidereal ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetTrackingRateSolar, CmdSetTrackingRateSolar ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetTrackingRateLunar, CmdSetTrackingRateLunar ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdMotorEnableOff, CmdMotorEnableOff ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdMotorEnableOn, CmdMotorEnableOn ?? string.Empty);

                p.WriteValue(DriverId, KeyCmdFindHome, CmdFindHome ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdAbortSlew, CmdAbortSlew ?? string.Empty);
                // An empty query command is saved as an empty value, and Load reads it back as
                // empty.
                p.WriteValue(DriverId, KeyCmdIsSlewing, CmdIsSlewing ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdIsAtHome, CmdIsAtHome ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdIsAtPark, CmdIsAtPark ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdGetRa, CmdGetRa ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdGetDec, CmdGetDec ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetRa, CmdSetRa ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetDec, CmdSetDec ?? string.Empty);

                p.WriteValue(DriverId, KeyCmdStatus, CmdStatus ?? string.Empty);

                p.WriteValue(DriverId, KeyCmdMoveEast, CmdMoveEast ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdMoveWest, CmdMoveWest ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdMoveNorth, CmdMoveNorth ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdMoveSouth, CmdMoveSouth ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdStopAll, CmdStopAll ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdStopEast, CmdStopEast ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdStopWest, CmdStopWest ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdStopNorth, CmdStopNorth ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdStopSouth, CmdStopSouth ?? string.Empty);

                p.WriteValue(DriverId, KeyCmdSetRateGuide, CmdSetRateGuide ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetRateCenter, CmdSetRateCenter ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetRateFind, CmdSetRateFind ?? string.Empty);
                p.WriteValue(DriverId, KeyCmdSetRateSlew, CmdSetRateSlew ?? string.Empty);
            }
        }

        /// <summary>
        /// Adds DriverId with DriverDescription under the Telescope device type, which is what
        /// makes the driver selectable in the ASCOM Chooser.
        /// </summary>
        public static void Register()
        {
            using (var p = new Profile())
            {
                p.DeviceType = ProfileDeviceType;
                p.Register(DriverId, DriverDescription);
            }
        }

        /// <summary>
        /// Removes the DriverId entry from the Telescope device type in the profile.
        /// </summary>
        public static void Unregister()
        {
            using (var p = new Profile())
            {
                p.DeviceType = ProfileDeviceType;
                p.Unregister(DriverId);
            }
        }

        /// <summary>
        /// bool.TryParse accepts "True" or "false" in any case, with surrounding spaces; values
        /// such as "1" or "yes" fail and return defaultValue.
        /// </summary>
        private static bool ReadBool(Profile profile, string driverId, string key, bool defaultValue)
        {
            bool parsed;
            if (!bool.TryParse(profile.GetValue(driverId, key, string.Empty, defaultValue.ToString()), out parsed))
            {
                return defaultValue;
            }

            return parsed;
        }

        /// <summary>
        /// The fallback is formatted with "R", so a missing entry parses back to exactly
        /// defaultValue.
        /// </summary>
        private static double ReadDouble(Profile profile, string driverId, string key, double defaultValue)
        {
            double parsed;
            if (!double.TryParse(profile.GetValue(driverId, key, string.Empty, defaultValue.ToString("R")), out parsed))
            {
                return defaultValue;
            }

            return parsed;
        }

        /// <summary>
        /// An empty string, "4000.0" or a number outside the Int32 range fails to parse and returns
        /// defaultValue.
        /// </summary>
        private static int ReadInt(Profile profile, string driverId, string key, int defaultValue)
        {
            int parsed;
            if (!int.TryParse(profile.GetValue(driverId, key, string.Empty, defaultValue.ToString()), out parsed))
            {
                return defaultValue;
            }

            return parsed;
        }
    }

}

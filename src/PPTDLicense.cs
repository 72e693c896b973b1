/*
 * Enforces a per-machine license for the PPTD plugin: a trial clock kept in the current user's
 * registry, and signed keys bound to a hardware-derived machine id. The machine id is a SHA-256 of
 * WMI hardware serials. A key reads "PPTD|machineId|type|date|sig", where sig is the first 24
 * bytes of an HMAC-SHA256 over the first four fields. TouchOnLoad records the trial start and the
 * latest time seen. IsActivated, GetLicenseType and DaysLeft each reread and re-verify the stored
 * key on every call. TryActivate normalizes pasted text, verifies it against this machine and
 * stores it DPAPI-encrypted; the MakeKey methods sign through the same path.
 */
using Autodesk.AutoCAD.Runtime;
using System;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Registry = Autodesk.AutoCAD.Runtime.Registry;

namespace OBRENIX
{
    internal static class PPTDLicense
    {
        /// <summary>
        /// Must equal the first key field, compared case-insensitively.
        /// </summary>
        private const string AppCode = "PPTD";
        /// <summary>
        /// Counted in UTC calendar days from the stored trial start.
        /// </summary>
        public const int TrialDays = 7;
        /// <summary>
        /// Added to the start date to get a Y1 expiry date.
        /// </summary>
        public const int YearDays = 365;

        private const string RegRoot = @"Software\OBRENIX\PPTD\LicenseV1";
        /// <summary>
        /// Timestamp values are stored as round-trip "o" strings, while the license value is stored
        /// as DPAPI-protected Base64.
        /// </summary>
        private const string RegTrialStart = "TrialStartUtc";
        private const string RegMaxSeen = "MaxSeenUtc";
        private const string RegLicense = "LicenseText";

        public enum LicenseType
        {
            None = 0,
            Trial,
            Year1,
            Permanent
        }

        /// <summary>
        /// Yields "PPTD-" plus four five-character groups, and keys must carry exactly this id in
        /// their second field. Because it is recomputed from WMI on every call, a hardware change
        /// produces a different id and invalidates a stored key.
        /// </summary>
        public static string GetMachineId() => "PPTD-" + GetHWCore20();

        public static void TouchOnLoad()
        {
            var now = DateTime.UtcNow;
            var trialStart = ReadUtc(RegTrialStart);
            var maxSeen = ReadUtc(RegMaxSeen);

            // On the first run the start is today's UTC midnight, so the trial counts calendar
            // days rather than elapsed hours.
            if (trialStart == default) trialStart = now.Date;
            if (maxSeen == default) maxSeen = now;

            // A clock more than 5 minutes behind the latest recorded time freezes the state. For
            // example, with maxSeen at 10:00, a time of 09:54 returns here, while 09:57 passes but
            // leaves maxSeen at 10:00.
            if (now < maxSeen.AddMinutes(-5))
            {
                WriteUtc(RegMaxSeen, maxSeen);
                return;
            }

            if (now > maxSeen) maxSeen = now;

            // Both values are written even when unchanged, so first-run defaults become persisted.
            WriteUtc(RegTrialStart, trialStart);
            WriteUtc(RegMaxSeen, maxSeen);
        }


        /// <summary>
        /// Pulls a key out of pasted text that may include other words. The full form is tried
        /// first, then the tail form, and with several matches the last one wins.
        /// </summary>
        private static string NormalizeUserKeyInput(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";
            // Line breaks become spaces so multi-line pastes are searched as one line.
            string s = input.Trim().Replace("\r", " ").Replace("\n", " ");

            // Ưu tiên bắt key đầy đủ PPTD|MACHINE_ID|TYPE|YYYYMMDD|HEXSIG
            var reFull = new Regex(@"\bPPTD\|PPTD-[A-Z0-9\-]+\|(Y1\|\d{8}|PERM\|0)\|[0-9A-F]+\b", RegexOptions.IgnoreCase);
            var mFull = reFull.Matches(s);
            if (mFull.Count > 0) return mFull[mFull.Count - 1].Value.Trim();

            // Nếu admin chỉ gửi TYPE|YYYYMMDD|HEXSIG thì dán vừa đủ, không thêm machine id khác
            var reTail = new Regex(@"\b(Y1\|\d{8}|PERM\|0)\|[0-9A-F]+\b", RegexOptions.IgnoreCase);
            var mTail = reTail.Matches(s);
            if (mTail.Count > 0) return mTail[mTail.Count - 1].Value.Trim();

            // With no match, the trimmed input goes on unchanged and validation decides its fate.
            return input.Trim();
        }

        /// <summary>
        /// The trial does not count here; only a verified stored key that is permanent or not yet
        /// past its expiry returns true.
        /// </summary>
        public static bool IsActivated()
        {
            var k = ReadText(RegLicense);
            if (string.IsNullOrWhiteSpace(k)) return false;

            if (TryParseAndValidate(k, GetMachineId(), out var lt, out var exp))
            {
                if (lt == LicenseType.Permanent) return true;
                // The expiry day itself still counts as active, because the comparison is against
                // today's UTC date.
                if (exp.HasValue) return exp.Value >= DateTime.UtcNow.Date;
            }
            return false;
        }

        public static LicenseType GetLicenseType()
        {
            if (TryParseAndValidate(ReadText(RegLicense), GetMachineId(), out var lt, out var exp))
            {
                if (lt == LicenseType.Permanent) return LicenseType.Permanent;
                if (exp.HasValue && exp.Value >= DateTime.UtcNow.Date) return lt;
            }

            // An expired Y1 key makes DaysLeft return 0 before the trial is consulted, so that
            // case yields None even inside the trial window.
            return (DaysLeft() > 0) ? LicenseType.Trial : LicenseType.None;
        }

        /// <summary>
        /// Returns 9999 for a permanent key, or the days until expiry for Y1. On the expiry day
        /// this is 0 even though IsActivated is still true.
        /// </summary>
        public static int DaysLeft()
        {
            if (TryParseAndValidate(ReadText(RegLicense), GetMachineId(), out var lt, out var exp))
            {
                if (lt == LicenseType.Permanent) return 9999;
                if (exp.HasValue) return Math.Max(0, (exp.Value - DateTime.UtcNow.Date).Days);
            }

            var now = DateTime.UtcNow;
            var start = ReadUtc(RegTrialStart);
            var maxSeen = ReadUtc(RegMaxSeen);

            if (start == default) start = now.Date;
            if (maxSeen == default) maxSeen = now;

            // A clock set back more than 5 minutes reports no trial days, without writing
            // anything.
            if (now < maxSeen.AddMinutes(-5)) return 0;

            // Counts UTC date boundaries crossed since the start: 7 left on the start day, 1 six
            // days later and 0 from day seven.
            var used = (int)(now.Date - start.Date).TotalDays;
            var left = TrialDays - used;
            return Math.Max(0, left);
        }

        public static bool TryActivate(string keyText, out string err)
        {
            err = "";
            keyText = NormalizeUserKeyInput(keyText);
            if (string.IsNullOrWhiteSpace(keyText)) { err = "Bạn chưa nhập key."; return false; }

            // A tail key is prefixed with this machine's id, so it can only validate here.
            if (!keyText.StartsWith("PPTD|", StringComparison.OrdinalIgnoreCase))
                keyText = $"PPTD|{GetMachineId()}|{keyText}";

            if (!TryParseAndValidate(keyText, GetMachineId(), out var lt, out var exp))
            {
                err = "Sai key.";
                return false;
            }

            // An expired Y1 key is rejected and nothing is stored.
            if (lt != LicenseType.Permanent && (!exp.HasValue || exp.Value < DateTime.UtcNow.Date))
            {
                err = "Key đã hết hạn.";
                return false;
            }

            // The normalized full key is what gets persisted, never the tail form.
            WriteText(RegLicense, keyText);
            return true;
        }

        /// <summary>
        /// The expiry is start plus 365 days, with the start defaulting to today's UTC date; only
        /// the date part survives the yyyyMMdd formatting.
        /// </summary>
        public static string MakeKey_Year1(string machineId, DateTime? startUtcDate = null)
        {
            var s = startUtcDate ?? DateTime.UtcNow.Date;
            var exp = s.AddDays(YearDays);
            return MakeKey(machineId, "Y1", exp);
        }

        public static string MakeKey_Permanent(string machineId)
            => MakeKey(machineId, "PERM", null);

        /// <summary>
        /// A tail key drops the app code and machine id, and TryActivate adds them back on this
        /// machine.
        /// </summary>
        public static string MakeTailKey_Year1(string machineId, DateTime? startUtcDate = null)
            => ToTailKey(MakeKey_Year1(machineId, startUtcDate));

        public static string MakeTailKey_Permanent(string machineId)
            => ToTailKey(MakeKey_Permanent(machineId));

        /// <summary>
        /// Returns fields three to five of a five-field key; any other shape is returned unchanged.
        /// </summary>
        public static string ToTailKey(string fullKey)
        {
            if (string.IsNullOrWhiteSpace(fullKey)) return "";
            var p = fullKey.Split('|');
            return p.Length == 5 ? $"{p[2]}|{p[3]}|{p[4]}" : fullKey;
        }

        private static string MakeKey(string machineId, string type, DateTime? expUtcDate)
        {
            string ymd;
            // A PERM key carries "0" in the date field, which TryParseAndValidate requires.
            if (string.Equals(type, "PERM", StringComparison.OrdinalIgnoreCase)) ymd = "0";
            else
            {
                if (!expUtcDate.HasValue) throw new ArgumentException("expUtcDate is required for non-permanent keys.");
                ymd = expUtcDate.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }

            // This payload text must match the one rebuilt in TryParseAndValidate exactly, since
            // the signature covers it.
            var payload = $"PPTD|{machineId}|{type}|{ymd}";
            // 24 bytes become 48 hex characters.
            var sig = HmacHex(payload, 24);
            return $"{payload}|{sig}";
        }

        /// <summary>
        /// Checks, in order, five fields, app code, machine id, signature and then the
        /// type-specific date field. The out values mean nothing when it returns false.
        /// </summary>
        private static bool TryParseAndValidate(string key, string machineId, out LicenseType lt, out DateTime? expUtcDate)
        {
            lt = LicenseType.None;
            expUtcDate = null;

            if (string.IsNullOrWhiteSpace(key)) return false;

            var p = key.Split('|');
            if (p.Length != 5) return false;

            string app = p[0].Trim();
            string mid = p[1].Trim();
            string type = p[2].Trim().ToUpperInvariant();
            string ymd = p[3].Trim();
            string sig = p[4].Trim();

            if (!string.Equals(app, AppCode, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(mid, machineId, StringComparison.OrdinalIgnoreCase)) return false;

            // The payload is rebuilt from the trimmed fields with the type uppercased, so the
            // signature is checked against that form.
            var payload = $"PPTD|{mid}|{type}|{ymd}";
            var expected = HmacHex(payload, 24);
            // NormHex drops non-hex characters on both sides, so spaces or dashes inside a pasted
            // signature are tolerated.
            if (!string.Equals(NormHex(sig), NormHex(expected), StringComparison.OrdinalIgnoreCase)) return false;

            if (type == "PERM")
            {
                lt = LicenseType.Permanent;
                expUtcDate = null;
                return ymd == "0";
            }

            if (type == "Y1")
            {
                lt = LicenseType.Year1;
                // Exactly eight digits in yyyyMMdd form, taken as UTC midnight.
                if (DateTime.TryParseExact(ymd, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var exp))
                {
                    expUtcDate = exp.Date;
                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// The HMAC key is the uppercase hex SHA-256 of a fixed seed, recomputed on each call.
        /// Generation and validation share it, so keys verify only where the seed is the same.
        /// </summary>
        private static string BuildSecret()
        {
            const string seed = "PPTD_SECRET_PLACEHOLDER";
            using (var sha = SHA256.Create())
            {
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                return BitConverter.ToString(b).Replace("-", "");
            }
        }

        private static string HmacHex(string payload, int takeBytes)
        {
            var keyBytes = Encoding.UTF8.GetBytes(BuildSecret());
            var payloadBytes = Encoding.UTF8.GetBytes(payload ?? "");

            using (var h = new HMACSHA256(keyBytes))
            {
                var mac = h.ComputeHash(payloadBytes);
                // The length is clamped to 8 through 32 bytes of the 32-byte MAC.
                int take = Math.Max(8, Math.Min(takeBytes, mac.Length));
                return BitConverter.ToString(mac, 0, take).Replace("-", "");
            }
        }

        private static string NormHex(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (var ch in s)
            {
                if ((ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F'))
                    sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The 64-character SHA-256 hex is cut to 20 characters and grouped 5-5-5-5.
        /// </summary>
        private static string GetHWCore20()
        {
            var raw = NormalizeAlnum(GetStableHardwareFingerprint());
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var hex = NormalizeAlnum(BitConverter.ToString(bytes).Replace("-", ""));
                if (hex.Length < 20) hex = (hex + "A1B2C3D4E5F6G7H8J9K0").PadRight(20, 'X');
                hex = hex.Substring(0, 20);
                return $"{hex.Substring(0, 5)}-{hex.Substring(5, 5)}-{hex.Substring(10, 5)}-{hex.Substring(15, 5)}";
            }
        }

        /// <summary>
        /// Serials are taken in a fixed order: board, BIOS, CPU, then product UUID. When none are
        /// usable the constant "NOHWID" is used, so such machines share one id.
        /// </summary>
        private static string GetStableHardwareFingerprint()
        {
            var parts = new System.Collections.Generic.List<string>();
            AddIfValid(parts, "MB", GetWmiValue("Win32_BaseBoard", "SerialNumber"));
            AddIfValid(parts, "BIOS", GetWmiValue("Win32_BIOS", "SerialNumber"));
            AddIfValid(parts, "CPU", GetWmiValue("Win32_Processor", "ProcessorId"));
            AddIfValid(parts, "UUID", GetWmiValue("Win32_ComputerSystemProduct", "UUID"));
            if (parts.Count == 0) parts.Add("NOHWID");
            return string.Join("|", parts);
        }

        /// <summary>
        /// Vendor filler strings are rejected case-insensitively, while accepted values keep their
        /// original case.
        /// </summary>
        private static void AddIfValid(System.Collections.Generic.List<string> parts, string key, string value)
        {
            string v = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(v)) return;
            string u = v.ToUpperInvariant();
            if (u == "TO BE FILLED BY O.E.M." || u == "DEFAULT STRING" || u == "SYSTEM SERIAL NUMBER" ||
                u == "UNKNOWN" || u == "NONE" || u == "INVALID" || u == "NOT SPECIFIED" || u == "N/A")
                return;
            parts.Add(key + "=" + v);
        }

        /// <summary>
        /// Returns the first non-empty value among the instances. Any WMI error yields an empty
        /// string, which drops that part and so changes the machine id.
        /// </summary>
        private static string GetWmiValue(string className, string propertyName)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + className))
                    foreach (ManagementObject mo in s.Get())
                    {
                        var v = mo[propertyName];
                        if (v != null)
                        {
                            string str = v.ToString().Trim();
                            if (!string.IsNullOrWhiteSpace(str)) return str;
                        }
                    }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// char.IsLetterOrDigit also keeps non-ASCII letters.
        /// </summary>
        private static string NormalizeAlnum(string s)
        {
            if (s == null) return "";
            s = s.Trim().ToUpperInvariant();
            var sb = new StringBuilder();
            foreach (char ch in s)
                if (char.IsLetterOrDigit(ch))
                    sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// LocalMachine scope ties the ciphertext to this computer rather than to the user account.
        /// Any failure returns an empty string, which the caller then stores.
        /// </summary>
        private static string ProtectString(string s)
        {
            try
            {
                var bytes = Encoding.UTF8.GetBytes(s ?? "");
                var entropy = Encoding.UTF8.GetBytes("OBRENIX|PPTD|LICENSEV1|2027");
                var protectedBytes = ProtectedData.Protect(bytes, entropy, DataProtectionScope.LocalMachine);
                return Convert.ToBase64String(protectedBytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// An empty, malformed or foreign value returns an empty string, which callers treat as no
        /// license.
        /// </summary>
        private static string UnprotectString(string b64)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(b64)) return "";
                var protectedBytes = Convert.FromBase64String(b64);
                var entropy = Encoding.UTF8.GetBytes("OBRENIX|PPTD|LICENSEV1|2027");
                var bytes = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(bytes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// A missing key, missing value or unparseable value returns default(DateTime), which
        /// callers read as not yet set.
        /// </summary>
        private static DateTime ReadUtc(string name)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegRoot, false))
                {
                    var s = k == null ? "" : k.GetValue(name, "") as string;
                    if (string.IsNullOrWhiteSpace(s)) return default;
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
                        return dt.ToUniversalTime();
                }
            }
            catch { }
            return default;
        }

        /// <summary>
        /// The "o" format round-trips the exact UTC instant for ReadUtc. Write errors are ignored.
        /// </summary>
        private static void WriteUtc(string name, DateTime utc)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegRoot))
                {
                    if (k != null) k.SetValue(name, utc.ToString("o", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch { }
        }

        /// <summary>
        /// The stored Base64 is decrypted here; any failure yields an empty string.
        /// </summary>
        private static string ReadText(string name)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegRoot, false))
                {
                    string protectedBase64 = k == null ? "" : k.GetValue(name, "") as string;
                    return UnprotectString(protectedBase64);
                }
            }
            catch { return ""; }
        }

        private static void WriteText(string name, string value)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegRoot))
                {
                    if (k != null) k.SetValue(name, ProtectString(value ?? ""), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch { }
        }
    }
}

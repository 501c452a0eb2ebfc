/*
 * Verifies signed activation tokens and reads fields from the server's flat JSON replies. TryRead
 * splits a token into body and signature and checks the signature via Ed25519.Verify. It then
 * pulls fields with regexes into a TokenInfo and checks device and expiry, with reason naming the
 * step that stopped it. JsonField is the lighter lookup used for status, token, code and message.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BazaarCombatSpeedLicensing
{
    /// <summary>
    /// Filled from the token's sub, dev, max, tier, iat and exp fields; Note is null when note is
    /// absent.
    /// </summary>
    public sealed class TokenInfo
    {
        public string PatreonId;
        public string Device;
        public float MaxSpeed;
        public string Tier;
        public DateTime IssuedUtc;
        public DateTime ExpiresUtc;
        public string Note;
    }

    public static class ServerToken
    {
        /// <summary>Префикс, подписываемый вместе с телом токена.</summary>
        private const string Domain = "BZCS-T1.";
        /// <summary>
        /// iat and exp are seconds counted from this UTC epoch.
        /// </summary>
        private static readonly DateTime Unix = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Токен: &lt;base64url(JSON с полями sub, dev, max, tier, iat, exp и необязательным note)&gt;.&lt;base64url(Ed25519)&gt;,
        /// подписывается строка Domain + первая часть.
        /// Подпись проверяется открытым ключом сборки; без валидной подписи токен не принимается.
        /// Открытый ключ передаётся аргументом.
        /// reason: none | ok | bad | expired | device.
        /// </summary>
        public static bool TryRead(string token, string publicKeyB64, string deviceHex, out TokenInfo info, out string reason)
        {
            info = null;
            reason = "none";
            // reason stays "none" only for an empty token; every later failure starts as "bad".
            if (string.IsNullOrEmpty(token)) return false;

            reason = "bad";
            // Exactly one dot is required: body and signature.
            string[] parts = token.Trim().Split('.');
            if (parts.Length != 2) return false;

            byte[] body, signature;
            try
            {
                body = B64U(parts[0]);
                signature = B64U(parts[1]);
            }
            catch
            {
                return false;
            }

            // The signature covers the prefix plus the still-encoded first part, not the decoded
            // bytes.
            byte[] signed = Encoding.ASCII.GetBytes(Domain + parts[0]);
            if (!Ed25519.Verify(Convert.FromBase64String(publicKeyB64), signed, signature)) return false;

            string json = Encoding.UTF8.GetString(body);
            try
            {
                // A missing required field or an unparsable number throws, and the token is
                // rejected as "bad".
                info = new TokenInfo
                {
                    PatreonId = Str(json, "sub"),
                    Device = Str(json, "dev"),
                    MaxSpeed = (float)Num(json, "max"),
                    Tier = Str(json, "tier"),
                    IssuedUtc = Unix.AddSeconds(Num(json, "iat")),
                    ExpiresUtc = Unix.AddSeconds(Num(json, "exp")),
                    Note = OptStr(json, "note")
                };
            }
            catch
            {
                info = null;
                return false;
            }

            // Device is checked before expiry, so an expired token from another device reports
            // "device", which Start does not refresh.
            if (!String.Equals(info.Device, deviceHex, StringComparison.OrdinalIgnoreCase)) { reason = "device"; return false; }
            if (DateTime.UtcNow > info.ExpiresUtc) { reason = "expired"; return false; }
            reason = "ok";
            return true;
        }

        private static string Str(string json, string key)
        {
            // Matches the first "key": "..." pair anywhere in the text, allowing backslash escapes
            // inside the value, which Regex.Unescape then turns back into characters.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) throw new FormatException(key);
            return Regex.Unescape(m.Groups[1].Value);
        }
        private static string OptStr(string json, string key)
        {
            try { return Str(json, key); }
            catch (FormatException) { return null; }
        }
        private static double Num(string json, string key)
        {
            // Takes an optional minus followed by digits and dots, e.g. "max": 4.5 gives 4.5.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?[0-9.]+)");
            if (!m.Success) throw new FormatException(key);
            return double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        public static byte[] B64U(string s)
        {
            // Restores standard base64 and its padding, e.g. "ab" becomes "ab==".
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        /// <summary>Примитивный разбор плоского ответа сервера.</summary>
        public static string JsonField(string json, string key)
        {
            // String values come back unescaped from group 2, while numbers, true, false and null
            // come back as raw text, e.g. "code": 500 gives "500". A missing key gives null.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|-?[0-9.]+|true|false|null)");
            if (!m.Success) return null;
            return m.Groups[2].Success ? Regex.Unescape(m.Groups[2].Value) : m.Groups[1].Value;
        }
    }
}

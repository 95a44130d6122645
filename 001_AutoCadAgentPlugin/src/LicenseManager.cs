/*
 * Stores a signed license on the local machine and checks it against this machine. The license is
 * JSON with a payload and a Base64 RSA signature, pasted either as plain JSON or as Base64 of that
 * JSON. ValidateAndSave decodes and verifies the license before writing it under the user's
 * roaming application data folder. IsLicensed reloads and re-verifies that file on every call.
 * Verification ties the license to a SHA-256 fingerprint built from registry, environment and
 * system-volume values, and to the embedded public key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace AutoCadAgentPlugin
{
    public static class LicenseManager
    {
        /// <summary>
        /// Assigned once by the static constructor and read by every load and save.
        /// </summary>
        private static readonly string LicenseFilePath;

        /// <summary>
        /// Holds only a modulus and exponent, so this key can verify signatures but cannot create
        /// them.
        /// </summary>
        private const string PublicKeyXml =
@"<RSAKeyValue><Modulus>uGnLmDh/aEOej+uQ2iOVVd6hif/KTlTLsvjVPlyQTtaFEsQCucUssOlLHE35cSvlen49yi9RJp6tD63Z4ZneybJMZ+xfM4pp2nQGWba1cz2jCiDQd9mKjtVGjQ8Jvv+7emXR/suzdHC9DooglnC7/sA8ZIFqlLljVsoLolFAzUcGD/zZL5bqxePlW4DTUb6CWrC0slFVwFuWm7LmN674JtqQxW8JqsZ9XJywOlLrxjEqQTSZC82rJNHBt2T9Ts1rl5B9Ma/Vfc7QyvJDji1xEEvYsXihm5N5s+JRkLW2e/sQRqknxiXXUNfbLKAIONx94aaY8L/E2VZdV8AGIXyCeQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The same public key, for the install integrity check's manifest signature.
        /// </summary>
        internal static string SigningPublicKeyXml => PublicKeyXml;

        /// <summary>
        /// Runs before the first member access, so the folder exists before any path is handed out
        /// or written.
        /// </summary>
        static LicenseManager()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AutoCadAgentPlugin");

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            LicenseFilePath = Path.Combine(folder, "license.json");
        }

        public static string GetLicenseFilePath()
        {
            return LicenseFilePath;
        }

        /// <summary>
        /// Shortens the 64-character fingerprint to its first 16 characters for display, such as a
        /// 64-char hash giving 16 uppercase hex digits; a failed fingerprint yields "UNKNOWN".
        /// </summary>
        public static string GetMachineCode()
        {
            string fingerprint = GetMachineFingerprint();

            if (string.IsNullOrEmpty(fingerprint))
                return "UNKNOWN";

            if (fingerprint.Length <= 16)
                return fingerprint;

            return fingerprint.Substring(0, 16).ToUpperInvariant();
        }

        /// <summary>
        /// New signed-license validation.
        /// authCode 支持：
        /// 1. 直接粘贴 license JSON
        /// 2. Base64 编码后的 license JSON
        /// </summary>
        public static (bool success, string error) ValidateAndSave(string machineCode, string authCode)
        {
            if (string.IsNullOrWhiteSpace(authCode))
                return (false, "授权内容为空。\n\n请粘贴完整 license 内容（JSON 或 Base64(JSON)）。");

            try
            {
                // Yields raw JSON whatever the input form; unrecognised text passes through and
                // fails in deserialization below, landing in the catch.
                string rawJson = DecodeLicenseInput(authCode);

                SignedLicense license = JsonConvert.DeserializeObject<SignedLicense>(rawJson);
                if (license == null)
                    return (false, "授权内容不是有效的 license JSON。");

                var verifyResult = VerifyLicense(license);
                if (!verifyResult.success)
                    return (false, verifyResult.error);

                // Writes the decoded text as entered, not a re-serialization, so later loads
                // re-verify the same content.
                SaveLicense(rawJson);
                return (true, "");
            }
            catch (Exception ex)
            {
                return (false, "授权内容解析失败：\n" + ex.Message);
            }
        }

        /// <summary>
        /// 兼容旧代码接口：仍返回 bool；失败详情请改用带 error 的重载。
        /// </summary>
        public static bool ValidateAndSave(string machineCode, string authCode, bool _compat)
        {
            var result = ValidateAndSave(machineCode, authCode);
            return result.success;
        }

        /// <summary>
        /// Re-verifies on each call, so expiry and machine changes take effect without re-entering
        /// the license; any load or parse failure counts as unlicensed.
        /// </summary>
        public static bool IsLicensed()
        {
            try
            {
                var local = LoadLicense();
                if (local == null)
                    return false;

                var verify = VerifyLicense(local);
                return verify.success;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the registry MachineGuid, machine name, user domain, system-volume text and the
        /// product name with "|" and hashes the result.
        /// </summary>
        public static string GetMachineFingerprint()
        {
            try
            {
                string machineGuid = ReadRegistryString(
                    RegistryHive.LocalMachine,
                    @"SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid");

                string machineName = Environment.MachineName ?? "";
                string userDomain = Environment.UserDomainName ?? "";
                // Falls back to "C:" when SystemDrive is unset.
                string drive = GetVolumeSerialSafe(Environment.GetEnvironmentVariable("SystemDrive") ?? "C:");

                // Missing parts become empty strings but keep their separators, e.g.
                // "guid|PC1|DOMAIN|Label|NTFS|AutoCadAgentPlugin", so the field count stays fixed.
                string raw = string.Join("|", new string[]
                {
                    machineGuid ?? "",
                    machineName,
                    userDomain,
                    drive,
                    "AutoCadAgentPlugin"
                });

                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                    // 32 hash bytes become 64 uppercase hex characters with the dashes removed.
                    return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                }
            }
            catch
            {
                // An empty result is treated by VerifyLicense as "fingerprint unavailable" and by
                // GetMachineCode as "UNKNOWN".
                return "";
            }
        }

        /// <summary>
        /// Runs cheap structural checks first, then product, machine and expiry, and the RSA
        /// signature last; the first failure returns its message.
        /// </summary>
        private static (bool success, string error) VerifyLicense(SignedLicense license)
        {
            if (license == null)
                return (false, "许可证为空。");

            if (license.Payload == null)
                return (false, "许可证缺少 payload。");

            if (string.IsNullOrWhiteSpace(license.Signature))
                return (false, "许可证缺少 signature。");

            if (!string.Equals(license.Payload.Product, "AutoCadAgentPlugin", StringComparison.Ordinal))
                return (false, "许可证产品标识不匹配。");

            string localFingerprint = GetMachineFingerprint();
            if (string.IsNullOrWhiteSpace(localFingerprint))
                return (false, "无法获取当前机器指纹。");

            // The stored fingerprint is trimmed and compared case-insensitively, so lower-case hex
            // from the issuer still matches.
            if (!string.Equals(
                    (license.Payload.MachineFingerprint ?? "").Trim(),
                    localFingerprint,
                    StringComparison.OrdinalIgnoreCase))
            {
                return (false, "许可证与当前机器不匹配。");
            }

            // A missing or unparseable ExpireAt means no expiry check at all.
            DateTime expireAt;
            if (!string.IsNullOrWhiteSpace(license.Payload.ExpireAt) &&
                DateTime.TryParse(license.Payload.ExpireAt, out expireAt))
            {
                // Compares against local time, so an ExpireAt without a zone is read as local.
                if (DateTime.Now > expireAt)
                    return (false, "许可证已过期。");
            }

            // The signature is checked against the payload re-serialized compactly by Newtonsoft,
            // not the original text. Property order and names therefore come from LicensePayload,
            // and the issuer must sign that same compact form.
            string payloadJson = JsonConvert.SerializeObject(license.Payload, Formatting.None);
            bool signOk = VerifySignature(payloadJson, license.Signature);

            if (!signOk)
                return (false, "许可证签名校验失败。");

            return (true, "");
        }

        private static bool VerifySignature(string payloadJson, string signatureBase64)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(payloadJson);
                // Malformed Base64 throws here and is reported as a failed signature by the catch.
                byte[] signature = Convert.FromBase64String(signatureBase64);

                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the
                    // SHA-256 hash of the payload bytes.
                    return rsa.VerifyData(data, new SHA256CryptoServiceProvider(), signature);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recognises JSON by a leading "{" plus a "payload" key, first on the trimmed input and
        /// then on its Base64-decoded UTF-8 form.
        /// </summary>
        private static string DecodeLicenseInput(string input)
        {
            string trimmed = (input ?? "").Trim();

            // 直接是 JSON
            if (trimmed.StartsWith("{") && trimmed.Contains("\"payload\""))
                return trimmed;

            // 尝试 Base64 -> UTF8 JSON
            try
            {
                byte[] bytes = Convert.FromBase64String(trimmed);
                string decoded = Encoding.UTF8.GetString(bytes);
                if (decoded.StartsWith("{") && decoded.Contains("\"payload\""))
                    return decoded;
            }
            catch
            {
            }

            // Returned unchanged when neither form matched, leaving the error to the JSON parser.
            return trimmed;
        }

        private static void SaveLicense(string rawJson)
        {
            // Recreates the folder in case it was removed after the static constructor ran.
            string dir = Path.GetDirectoryName(LicenseFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Overwrites any previous license.
            File.WriteAllText(LicenseFilePath, rawJson, Encoding.UTF8);
        }

        private static SignedLicense LoadLicense()
        {
            if (!File.Exists(LicenseFilePath))
                return null;

            string json = File.ReadAllText(LicenseFilePath, Encoding.UTF8);
            // Malformed JSON throws here; IsLicensed turns that into false.
            return JsonConvert.DeserializeObject<SignedLicense>(json);
        }

        private static string ReadRegistryString(RegistryHive hive, string subKey, string valueName)
        {
            try
            {
                // Uses the 64-bit registry view so a 32-bit process reads the same MachineGuid as
                // a 64-bit one.
                using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(subKey))
                {
                    return key?.GetValue(valueName)?.ToString() ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        private static string GetVolumeSerialSafe(string driveRoot)
        {
            try
            {
                string root = driveRoot;
                if (string.IsNullOrWhiteSpace(root))
                    root = "C:";

                if (!root.EndsWith("\\"))
                    root += "\\";

                var di = new DriveInfo(root);
                // A ready drive contributes its label and file-system name; a drive not ready
                // contributes only its root, such as "C:\", which changes the fingerprint.
                return di.IsReady ? di.VolumeLabel + "|" + di.DriveFormat : root;
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Matches JSON of the form {"payload": {...}, "signature": "..."}.
    /// </summary>
    public class SignedLicense
    {
        [JsonProperty("payload")]
        public LicensePayload Payload { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }
    }

    /// <summary>
    /// Declaration order here fixes the serialized order used in signature checking, so reordering,
    /// renaming or adding properties changes the verified bytes.
    /// </summary>
    public class LicensePayload
    {
        [JsonProperty("licenseId")]
        public string LicenseId { get; set; }

        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("customer")]
        public string Customer { get; set; }

        [JsonProperty("machineFingerprint")]
        public string MachineFingerprint { get; set; }

        [JsonProperty("features")]
        public string[] Features { get; set; }

        [JsonProperty("issuedAt")]
        public string IssuedAt { get; set; }

        [JsonProperty("expireAt")]
        public string ExpireAt { get; set; }
    }
}

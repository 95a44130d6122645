/*
 * Verifies the installed files against a signed JSON manifest in the assembly's own folder before
 * protected actions run. VerifyCurrentInstallCore checks the manifest's presence, content and
 * product name, then its RSA signature over a canonical text, then the SHA-256 of every listed
 * file. VerifyCurrentInstall caches the first outcome in static fields, so the disk is read only
 * once per process. DemandValidForProtectedAction wraps the check and reports failures to the
 * editor and a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// Mirrors the manifest JSON. Signature covers the other fields through BuildCanonicalText, not
    /// the raw JSON.
    /// </summary>
    internal sealed class IntegrityManifest
    {
        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("generatedAtUtc")]
        public string GeneratedAtUtc { get; set; }

        [JsonProperty("files")]
        public List<IntegrityFileEntry> Files { get; set; }

        [JsonProperty("signature")]
        public string Signature { get; set; }
    }

    internal sealed class IntegrityFileEntry
    {
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }

    internal static class IntegrityManager
    {
        private const string ManifestFileName = "integrity.manifest.json";
        private const string ProductName = "AutoCadAgentPlugin";
        /// <summary>
        /// Null until the first check; after that, the stored result and error are returned without
        /// checking the files again.
        /// </summary>
        private static bool? _cachedResult;
        private static string _cachedError;

        public static bool VerifyCurrentInstall(out string error)
        {
            if (_cachedResult.HasValue)
            {
                error = _cachedError ?? string.Empty;
                return _cachedResult.Value;
            }

            bool ok = VerifyCurrentInstallCore(out error);
            _cachedResult = ok;
            _cachedError = error ?? string.Empty;
            return ok;
        }

        public static bool DemandValidForProtectedAction(string actionName)
        {
            if (VerifyCurrentInstall(out var error))
                return true;

            // Uses a generic action label when actionName is blank.
            var message = $"插件文件完整性校验失败，已停止执行{(string.IsNullOrWhiteSpace(actionName) ? "受保护功能" : actionName)}。\n\n{error}\n\n请重新安装官方发布版本。";
            try
            {
                // Both reports are wrapped in empty catches, so a failure to show them still
                // returns false. Newlines become spaces to keep the editor output on one line.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\n[Auto批量打印] {message.Replace("\n", " ")}");
            }
            catch { }
            try
            {
                System.Windows.MessageBox.Show(message, "完整性校验失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            catch { }
            return false;
        }

        private static bool VerifyCurrentInstallCore(out string error)
        {
            error = string.Empty;
            // An empty assembly location yields no directory and fails the check.
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(dir))
            {
                error = "无法定位插件安装目录。";
                return false;
            }

            string manifestPath = Path.Combine(dir, ManifestFileName);
            if (!File.Exists(manifestPath))
            {
                error = "缺少完整性清单文件: " + manifestPath;
                return false;
            }

            IntegrityManifest manifest;
            try
            {
                manifest = JsonConvert.DeserializeObject<IntegrityManifest>(File.ReadAllText(manifestPath, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                error = "完整性清单读取失败: " + ex.Message;
                return false;
            }

            // A manifest with no file entries is rejected, so it can never pass on an empty list.
            if (manifest == null || manifest.Files == null || manifest.Files.Count == 0)
            {
                error = "完整性清单内容为空。";
                return false;
            }

            if (!string.Equals(manifest.Product, ProductName, StringComparison.Ordinal))
            {
                error = "完整性清单产品标识不匹配。";
                return false;
            }

            if (string.IsNullOrWhiteSpace(manifest.Signature))
            {
                error = "完整性清单缺少签名。";
                return false;
            }

            // The signature is checked before any file is hashed, so the paths and hashes are used
            // only after they are verified.
            if (!VerifyManifestSignature(manifest))
            {
                error = "完整性清单签名校验失败。";
                return false;
            }

            foreach (var entry in manifest.Files)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.Path) || string.IsNullOrWhiteSpace(entry.Sha256))
                {
                    error = "完整性清单包含无效文件项。";
                    return false;
                }

                // Keeps entries under the install folder. The substring test also rejects names
                // such as "a..b".
                if (Path.IsPathRooted(entry.Path) || entry.Path.Contains(".."))
                {
                    error = "完整性清单包含不安全路径: " + entry.Path;
                    return false;
                }

                string fullPath = Path.Combine(dir, entry.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(fullPath))
                {
                    error = "受保护文件不存在: " + entry.Path;
                    return false;
                }

                string actual = ComputeSha256(fullPath);
                // Compared case-insensitively because ComputeSha256 always returns uppercase,
                // while the manifest may use either case.
                if (!string.Equals(actual, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    error = "受保护文件已被修改或损坏: " + entry.Path;
                    return false;
                }
            }

            return true;
        }

        private static bool VerifyManifestSignature(IntegrityManifest manifest)
        {
            try
            {
                // Any failure, such as bad Base64 or a key that cannot be read, is caught and
                // treated as an invalid signature.
                byte[] data = Encoding.UTF8.GetBytes(BuildCanonicalText(manifest));
                byte[] signature = Convert.FromBase64String(manifest.Signature);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(LicenseManager.SigningPublicKeyXml);
                    return rsa.VerifyData(data, new SHA256CryptoServiceProvider(), signature);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the signed text from three header lines, then one "path|HASH" line per file,
        /// sorted by path case-insensitively, with backslashes turned into forward slashes and the
        /// hash uppercased. For example, {"path":"bin\\A.dll","sha256":"ab12"} becomes
        /// "bin/A.dll|AB12\n", so JSON order, slash style and hash case do not change the result.
        /// </summary>
        private static string BuildCanonicalText(IntegrityManifest manifest)
        {
            var sb = new StringBuilder();
            sb.Append(manifest.Product ?? "").Append('\n');
            sb.Append(manifest.Version ?? "").Append('\n');
            sb.Append(manifest.GeneratedAtUtc ?? "").Append('\n');

            foreach (var entry in manifest.Files.OrderBy(x => x.Path ?? "", StringComparer.OrdinalIgnoreCase))
            {
                sb.Append((entry.Path ?? "").Replace('\\', '/')).Append('|').Append((entry.Sha256 ?? "").ToUpperInvariant()).Append('\n');
            }

            return sb.ToString();
        }

        private static string ComputeSha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Produces 64 uppercase hex characters with no dashes. FileShare.ReadWrite lets
                // files that are open elsewhere still be read.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToUpperInvariant();
            }
        }
    }
}

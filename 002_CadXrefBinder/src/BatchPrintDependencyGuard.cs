/*
 * Decides whether the companion batch-print plugin is present and produces a token for the worker
 * process. IsAvailable first looks through the assemblies already loaded in the AppDomain, then
 * falls back to scanning a fixed set of folders for a matching DLL. Both checks rely on the same
 * decoded name key. ApplySidecarToken writes a hash of that key and a salt into a child process's
 * environment. Every failure inside the probes is swallowed, so each probe only ever answers yes
 * or no.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CadXrefBinder
{
    internal static class BatchPrintDependencyGuard
    {
        /// <summary>
        /// Stored as bytes and turned into text by Decode. The decoded key is also the file-name
        /// prefix that the folder scan searches for.
        /// </summary>
        private static readonly byte[] NameKeyBytes = { 81, 101, 100, 127, 83, 113, 116, 81, 119, 117, 126, 100, 64, 124, 101, 119, 121, 126 };
        private static readonly byte[] SidecarTypeBytes = { 93, 101, 124, 100, 121, 86, 121, 124, 117, 95, 96, 117, 126, 84, 121, 113, 124, 127, 119 };
        /// <summary>
        /// Mixed into the hash in BuildHostToken, so changing it changes every token the worker
        /// receives.
        /// </summary>
        private const string HostTokenSalt = "HOST_TOKEN_SALT_PLACEHOLDER";
        private const string TokenVariable = "CADXREFBINDER_HOST_TOKEN";

        /// <summary>
        /// Returns true with an empty message when either probe succeeds. Otherwise the message
        /// holds the user-facing text and the result is false. The loaded-assembly check runs first
        /// because it needs no disk access.
        /// </summary>
        public static bool IsAvailable(out string message)
        {
            if (IsBatchPrintAssemblyLoaded())
            {
                message = string.Empty;
                return true;
            }

            if (FindBatchPrintPluginFile())
            {
                message = string.Empty;
                return true;
            }

            message = "未检测到批量打印插件，参照绑定功能不可单独使用。请先安装并加载批量打印插件。";
            return false;
        }

        /// <summary>
        /// A null dictionary is ignored. Otherwise the token variable is set, replacing any value
        /// inherited from the current process.
        /// </summary>
        public static void ApplySidecarToken(StringDictionary environment)
        {
            if (environment == null)
            {
                return;
            }

            environment[TokenVariable] = BuildHostToken();
        }

        /// <summary>
        /// An assembly qualifies if its name matches the key and it exposes the sidecar type. The
        /// type is looked up first by its namespace-qualified name, then by simple name across all
        /// types. GetTypes can throw on a partly loadable assembly; the empty catch skips that
        /// assembly and moves on.
        /// </summary>
        private static bool IsBatchPrintAssemblyLoaded()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (Assembly assembly in assemblies)
            {
                try
                {
                    if (!LooksLikeBatchPrintAssemblyName(assembly.GetName().Name ?? string.Empty))
                    {
                        continue;
                    }

                    if (assembly.GetType(Decode(NameKeyBytes) + "." + Decode(SidecarTypeBytes), false) != null)
                    {
                        return true;
                    }

                    Type[] types = assembly.GetTypes();
                    if (types.Any(t => string.Equals(t.Name, Decode(SidecarTypeBytes), StringComparison.Ordinal)))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Search roots are the add-in folder, the host base folder, its parents and sibling
        /// cadfiles folders, the Program Files locations and the Autodesk ApplicationPlugins
        /// folders. Blank and duplicate roots are dropped, case-insensitively, before scanning.
        /// </summary>
        private static bool FindBatchPrintPluginFile()
        {
            string nameKey = Decode(NameKeyBytes);

            string[] candidates =
            {
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                AppDomain.CurrentDomain.BaseDirectory ?? string.Empty,
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, ".."),
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "..", ".."),
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "..", "cadfiles"),
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "..", "..", "cadfiles"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CAD批量打印插件"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CAD批量打印插件"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "ApplicationPlugins"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "ApplicationPlugins"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Autodesk", "ApplicationPlugins")
            };

            string pattern = nameKey + "*.dll";
            foreach (string candidate in candidates.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(candidate))
                    {
                        continue;
                    }

                    // Searches recursively. An access error anywhere below a root abandons only
                    // that root, through the catch below.
                    if (Directory.EnumerateFiles(candidate, pattern, SearchOption.AllDirectories).Any())
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Matches the exact key or the key followed by a dot, case-insensitively. A name that
        /// merely begins with the key text, without the dot, does not qualify.
        /// </summary>
        private static bool LooksLikeBatchPrintAssemblyName(string name)
        {
            string key = Decode(NameKeyBytes);
            return string.Equals(name, key, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(key + ".", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Computes a 32-bit FNV-1a hash over the key, a pipe and the salt, printed as eight
        /// uppercase hex digits. The uint arithmetic wraps on overflow because unchecked is the
        /// default. The input is built only from constants, so every call returns the same token.
        /// </summary>
        private static string BuildHostToken()
        {
            string source = Decode(NameKeyBytes) + "|" + HostTokenSalt;
            uint hash = 2166136261;
            foreach (char c in source)
            {
                hash ^= c;
                hash *= 16777619;
            }

            return hash.ToString("X8");
        }

        /// <summary>
        /// XORs each byte with 0x10 and widens it to a char. Applying the same XOR again gives back
        /// the stored bytes.
        /// </summary>
        private static string Decode(params byte[] bytes)
        {
            char[] chars = new char[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                chars[i] = (char)(bytes[i] ^ 0x10);
            }

            return new string(chars);
        }
    }
}

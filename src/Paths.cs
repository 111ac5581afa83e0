/*
 * Computes the launcher's fixed locations: the executable and its folder, the engine folder
 * beneath it with its version stamp file, and a per-user data folder. ManifestUrl lets a
 * launcher.ini file beside the executable redirect where the manifest is fetched from.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace LanteTix
{
    /// <summary>Paths, so every component agrees on where things live.</summary>
    static class Paths
    {
        public static readonly string ExePath   = Process.GetCurrentProcess().MainModule.FileName;
        public static readonly string AppDir    = Path.GetDirectoryName(ExePath);
        public static readonly string EngineDir = Path.Combine(AppDir, "byond", "bin");
        public static readonly string EngineStamp = Path.Combine(EngineDir, "engine.json");
        public static readonly string DataDir   =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         "LANVATIA Launcher");

        /// <summary>
        /// Creates the data folder on every call, so callers such as Settings can write without
        /// checking first.
        /// </summary>
        public static string Data(string name)
        {
            Directory.CreateDirectory(DataDir);
            return Path.Combine(DataDir, name);
        }

        /// <summary>Where to fetch the manifest. launcher.ini next to the exe can
        /// override this.</summary>
        public static string ManifestUrl
        {
            // The ini is re-read on each access. The first line starting with manifest= (in any
            // case) wins, and the text after it is trimmed.
            get
            {
                var ini = Path.Combine(AppDir, "launcher.ini");
                try
                {
                    if (File.Exists(ini))
                        foreach (var line in File.ReadAllLines(ini))
                        {
                            var t = line.Trim();
                            if (t.StartsWith("manifest=", StringComparison.OrdinalIgnoreCase))
                                return t.Substring(9).Trim();
                        }
                }
                catch { }
                // Used when there is no ini, no matching line, or a read error.
                return "https://game.example/launcher/manifest.json";
            }
        }
    }
}

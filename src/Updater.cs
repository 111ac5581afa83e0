/*
 * Brings the local engine files and the launcher executable up to the manifest's versions.
 * EngineFilesNeeded picks the engine files to fetch and uses a version stamp to skip hashing.
 * UpdateEngine downloads them all into a staging folder before moving any into place, then writes
 * the stamp last. UpdateLauncher swaps the running executable by renaming it aside, and
 * CleanupOldFiles removes that leftover later. Status and Progress are optional reporting
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteTix
{
    class Updater
    {
        public Action<string> Status;
        public Action<double> Progress;   // 0..1, or -1 when length unknown

        /// <summary>
        /// A missing or unreadable stamp yields an empty version, so against any non-empty manifest
        /// version every present file falls through to hashing.
        /// </summary>
        public static string LocalEngineVersion()
        {
            try
            {
                return File.Exists(Paths.EngineStamp)
                    ? Json.Str(Json.Parse(File.ReadAllText(Paths.EngineStamp)), "version") : "";
            }
            catch { return ""; }
        }

        /// <summary>Files that are missing or fail their checksum. When the version stamp
        /// matches, files of the expected size are trusted without hashing.</summary>
        public static List<FileEntry> EngineFilesNeeded(Manifest m)
        {
            var need = new List<FileEntry>();
            bool stamped = LocalEngineVersion() == m.EngineVersion;
            foreach (var f in m.EngineFiles)
            {
                var p = Path.Combine(Paths.EngineDir, f.Name);
                if (!File.Exists(p)) { need.Add(f); continue; }
                if (stamped && (f.Size <= 0 || new FileInfo(p).Length == f.Size)) continue;   // trust the stamp
                // Without an expected hash, a present file that the stamp does not vouch for is
                // always fetched again.
                if (string.IsNullOrEmpty(f.Sha256) || Net.FileSha256(p) != f.Sha256) need.Add(f);
            }
            return need;
        }

        public static bool EngineRunning()
        {
            try
            {
                // Matches processes by name, then keeps only those whose executable sits in the
                // engine folder. Processes whose module cannot be read are skipped.
                foreach (var p in Process.GetProcessesByName("dreamseeker"))
                {
                    // only our copy counts, someone playing from BYOND's own install dir
                    // must not block our update
                    try
                    {
                        if (string.Equals(Path.GetDirectoryName(p.MainModule.FileName),
                                          Paths.EngineDir, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <returns>true if the engine is now at manifest version</returns>
        public async Task<bool> UpdateEngine(Manifest m, List<FileEntry> need, CancellationToken ct)
        {
            var staging = Path.Combine(Paths.EngineDir, ".staging");
            // Downloading everything before installing anything means a failed or cancelled
            // download throws here and leaves the installed files and stamp untouched.
            Directory.CreateDirectory(staging);

            // Files of unknown size count as 1 byte. Example: sizes 300 and 100 give a total of
            // 400, and 50 bytes into the second file progress is (300 + 50) / 400 = 0.875.
            long total = Math.Max(1, need.Sum(f => Math.Max(f.Size, 1)));
            long done = 0;
            foreach (var f in need)
            {
                Status?.Invoke("Downloading " + f.Name + "…");
                var tmp = Path.Combine(staging, f.Name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                long before = done;
                await Net.Download(f.Url, tmp, f.Sha256,
                    got => Progress?.Invoke(Math.Min(1, (double)(before + got) / total)), ct);
                done += Math.Max(f.Size, 1);
            }

            Status?.Invoke("Installing engine " + m.EngineVersion + "…");
            foreach (var f in need)
            {
                var tmp = Path.Combine(staging, f.Name.Replace('/', Path.DirectorySeparatorChar));
                var dest = Path.Combine(Paths.EngineDir, f.Name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // The existing file is renamed to .old before the new one takes its name, so the
                // swap works even while the old copy is locked.
                if (File.Exists(dest))
                {
                    var o = dest + ".old";
                    if (File.Exists(o)) File.Delete(o);
                    File.Move(dest, o);
                    File.Move(tmp, dest);
                    try { File.Delete(o); } catch { /* in use, cleaned up later */ }
                }
                else File.Move(tmp, dest);
            }
            try { Directory.Delete(staging, true); } catch { }

            // The stamp is written only after every file is in place, so an interrupted install
            // leaves a mismatched stamp and the next check hashes the files.
            File.WriteAllText(Paths.EngineStamp, Json.Write(new Dictionary<string, object>
            {
                ["version"] = m.EngineVersion,
                ["updated"] = DateTime.UtcNow.ToString("o"),
            }));
            Progress?.Invoke(-1);
            return true;
        }

        /// <summary>
        /// True only when the manifest gives a download URL and a parseable version greater than
        /// the running assembly's version.
        /// </summary>
        public static bool LauncherOutdated(Manifest m) =>
            !string.IsNullOrEmpty(m.LauncherVersion) && !string.IsNullOrEmpty(m.LauncherUrl) &&
            Version.TryParse(m.LauncherVersion, out var v) && v > App.VersionObj;

        /// <returns>true if a new launcher was started and this one should exit</returns>
        public async Task<bool> UpdateLauncher(Manifest m, CancellationToken ct)
        {
            Status?.Invoke("Updating launcher to " + m.LauncherVersion + "…");
            var exe = Paths.ExePath;
            var fresh = exe + ".new";
            // Progress is reported as -1 because the launcher download has no size to measure
            // against.
            await Net.Download(m.LauncherUrl, fresh, m.LauncherSha256,
                got => Progress?.Invoke(-1), ct);
            // a running exe can be renamed even though it can't be overwritten
            var aside = exe + ".old";
            if (File.Exists(aside)) File.Delete(aside);
            // The order matters: the current executable must move aside before the verified .new
            // file can take its name.
            File.Move(exe, aside);
            File.Move(fresh, exe);
            // The new copy starts with --updated, and returning true tells the caller to exit this
            // process.
            Process.Start(new ProcessStartInfo(exe, "--updated") { UseShellExecute = false,
                                                                  WorkingDirectory = Paths.AppDir });
            return true;
        }

        /// <summary>
        /// Deletes the .old executable left by UpdateLauncher. Errors are ignored, so a
        /// still-locked file is simply tried again on a later call.
        /// </summary>
        public static void CleanupOldFiles()
        {
            try
            {
                var aside = Paths.ExePath + ".old";
                if (File.Exists(aside)) File.Delete(aside);
            }
            catch { }
        }
    }
}

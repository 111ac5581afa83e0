/*
 * Shares one HttpClient for fetching text and downloading files, with gzip/deflate decompression,
 * a 20-second timeout and a user agent that carries the launcher version. GetText adds a
 * minute-based query value to each request. Download streams into a .part file while hashing and
 * replaces the destination only after the SHA-256 matches. Hex and FileSha256 produce the
 * lowercase hex form that manifest hashes are compared against.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LanteTix
{
    static class Net
    {
        // One client for everything.
        static readonly HttpClient Http;

        static Net()
        {
            // Adds TLS 1.2 to the protocols already enabled rather than replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            });
            Http.Timeout = TimeSpan.FromSeconds(20);
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("LANVATIA-Launcher/" + App.Version);
        }

        public static async Task<string> GetText(string url, CancellationToken ct = default)
        {
            // per-minute query value so caches between us and the server don't serve stale text
            var u = url + (url.Contains("?") ? "&" : "?") + "t=" + (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute);
            using (var r = await Http.GetAsync(u, ct))
            {
                r.EnsureSuccessStatusCode();
                return await r.Content.ReadAsStringAsync();
            }
        }

        /// <summary>Stream to disk, hash as we go, verify, then move into place,
        /// so a half-downloaded file never replaces a working one.</summary>
        public static async Task Download(string url, string dest, string sha256,
                                          Action<long> progress, CancellationToken ct)
        {
            string tmp = dest + ".part";
            // ResponseHeadersRead returns before the body arrives, so large files are streamed
            // instead of buffered in memory.
            using (var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                r.EnsureSuccessStatusCode();
                using (var src = await r.Content.ReadAsStreamAsync())
                using (var dst = File.Create(tmp))
                using (var sha = SHA256.Create())
                {
                    var buf = new byte[81920];
                    long total = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, n, ct);
                        // Hashing the same bytes as they are written avoids reading the file back
                        // afterwards.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        total += n;
                        // progress receives the running byte count, not a fraction.
                        progress?.Invoke(total);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    var got = Hex(sha.Hash);
                    // An empty expected hash skips verification. On a mismatch, the exception
                    // leaves the .part file behind and dest untouched.
                    if (!string.IsNullOrEmpty(sha256) && got != sha256)
                        throw new IOException("Download of " + Path.GetFileName(dest) + " was corrupted (checksum mismatch).");
                }
            }
            // File.Move cannot overwrite, so any existing destination is deleted first.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static string FileSha256(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(fs));
        }
    }
}

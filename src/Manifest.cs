/*
 * Holds the launcher's local settings and parses the remote manifest into typed entries for the
 * launcher, engine files, servers, patch notes and links. Settings round-trips one value through a
 * JSON file in the data folder and ignores every I/O or parse error. Manifest.FromJson resolves
 * relative URLs against the manifest's own URL. It drops unsafe engine file names and hidden
 * servers, and fills in defaults through the Json helpers, so missing keys yield defaults instead
 * of errors.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LanteTix
{
    class Settings
    {
        public string LastServer = "";
        static string FilePath => Paths.Data("settings.json");

        /// <summary>
        /// A missing, unreadable or malformed file yields an empty LastServer instead of an error.
        /// </summary>
        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (File.Exists(FilePath))
                    s.LastServer = Json.Str(Json.Parse(File.ReadAllText(FilePath)), "last_server");
            }
            catch { }
            return s;
        }

        /// <summary>
        /// Write failures are ignored, so the selection is simply not remembered.
        /// </summary>
        public void Save()
        {
            try
            {
                File.WriteAllText(FilePath, Json.Write(new Dictionary<string, object>
                { ["last_server"] = LastServer }));
            }
            catch { }
        }
    }

    class ServerEntry
    {
        public string Id, Name, Address, Description, Region, Tag;
        public bool IsDefault, QuickPlay = true;
        public int MaxPlayers;

        public string Host => AddressParts().Item1;
        public int Port => AddressParts().Item2;

        Tuple<string, int> AddressParts()
        {
            var a = Address ?? "";
            if (a.StartsWith("byond://", StringComparison.OrdinalIgnoreCase)) a = a.Substring(8);
            a = a.TrimEnd('/');
            int colon = a.LastIndexOf(':');
            if (colon > 0 && int.TryParse(a.Substring(colon + 1), out int port))
                return Tuple.Create(a.Substring(0, colon), port);
            return Tuple.Create(a, 0);
        }
    }

    class FileEntry
    {
        public string Name, Sha256, Url;
        public long Size;
    }

    class Manifest
    {
        public string LauncherVersion = "", LauncherUrl = "", LauncherSha256 = "";
        public string EngineVersion = "", EngineBaseUrl = "";
        public List<FileEntry> EngineFiles = new List<FileEntry>();
        public string LaunchArgs = "{address}";
        public List<ServerEntry> Servers = new List<ServerEntry>();
        public string PatchNotesUrl = "", Motd = "";
        public List<Tuple<string, string>> Links = new List<Tuple<string, string>>();

        /// <summary>
        /// Throws if manifestUrl is not an absolute URI or the text is not JSON the serializer
        /// accepts.
        /// </summary>
        public static Manifest FromJson(string text, string manifestUrl)
        {
            var root = Json.Parse(text);
            var m = new Manifest();
            var baseUri = new Uri(manifestUrl);
            // Relative values such as "files/a.dll" are resolved against the manifest's location,
            // and empty values stay empty.
            string Abs(string s) => string.IsNullOrEmpty(s) ? "" : new Uri(baseUri, s).ToString();

            var lau = Json.Obj(root, "launcher");
            m.LauncherVersion = Json.Str(lau, "version");
            m.LauncherUrl = Abs(Json.Str(lau, "url"));
            // Hashes are lowercased to match the lowercase hex that Net.Hex produces.
            m.LauncherSha256 = Json.Str(lau, "sha256").ToLowerInvariant();

            var eng = Json.Obj(root, "engine");
            m.EngineVersion = Json.Str(eng, "version");
            m.EngineBaseUrl = Abs(Json.Str(eng, "base_url"));
            m.LaunchArgs = Json.Str(eng, "launch_args", "{address}");
            foreach (var f in Json.Arr(eng, "files"))
            {
                var name = Json.Str(f, "name").Replace('\\', '/');
                // Names that are empty, contain .., or are absolute are skipped, because Updater
                // combines each name with the engine folder.
                if (name.Length == 0 || name.Contains("..") || Path.IsPathRooted(name)) continue;
                var url = Json.Str(f, "url");
                m.EngineFiles.Add(new FileEntry
                {
                    Name = name, Size = Json.Num(f, "size"),
                    Sha256 = Json.Str(f, "sha256").ToLowerInvariant(),
                    // url defaults to base_url + name, so mirrors and CDNs can differ per file
                    Url = url.Length > 0 ? Abs(url)
                        : new Uri(new Uri(m.EngineBaseUrl.EndsWith("/") ? m.EngineBaseUrl
                                                                        : m.EngineBaseUrl + "/"),
                                  Uri.EscapeUriString(name)).ToString(),
                });
            }

            // Servers without their own max_players inherit this value. If it is also absent, the
            // cap is 0, which ServerVM reads as no fixed cap.
            int defMax = (int)Json.Num(root, "default_max_players");
            foreach (var s in Json.Arr(root, "servers"))
            {
                // Hidden servers are dropped entirely, not just flagged.
                if (Json.Bool(s, "hidden")) continue;
                // Id falls back to the address when absent, and quick_play defaults to true.
                m.Servers.Add(new ServerEntry
                {
                    Id = Json.Str(s, "id", Json.Str(s, "address")),
                    Name = Json.Str(s, "name", "Server"),
                    Address = Json.Str(s, "address"),
                    Description = Json.Str(s, "description"),
                    Region = Json.Str(s, "region"),
                    Tag = Json.Str(s, "tag"),
                    IsDefault = Json.Bool(s, "default"),
                    MaxPlayers = (int)Json.Num(s, "max_players", defMax),
                    QuickPlay = Json.Bool(s, "quick_play", true),
                });
            }
            m.PatchNotesUrl = Abs(Json.Str(root, "patch_notes_url"));
            m.Motd = Json.Str(root, "motd");
            // Link labels and URLs are kept as given, unlike the other URLs, which are made
            // absolute.
            foreach (var l in Json.Arr(root, "links"))
                m.Links.Add(Tuple.Create(Json.Str(l, "label"), Json.Str(l, "url")));
            return m;
        }
    }
}

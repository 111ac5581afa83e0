/*
 * Checks that Manifest.FromJson resolves relative launcher, engine and notes URLs against the
 * manifest URL, lowercases hashes, and drops engine file names that are empty, rooted or climb
 * with "..". It also checks that server entries get defaults, that only a boolean hidden flag
 * removes a server, and that ServerEntry splits an address into host and port.
 */
using System.Linq;
using Xunit;

namespace LanteTix.Tests
{
    public class ManifestTests
    {
        const string Url = "https://updates.test/launcher/manifest.json";

        [Fact]
        public void EngineFilesAreResolvedAndUnsafeNamesDropped()
        {
            // Of the six engine entries only two should survive, and the backslash in
            // "sub\byond.dll" comes back as a forward slash.
            var m = Manifest.FromJson(@"{
                ""launcher"": { ""version"": ""2.0.0"", ""url"": ""LanteTix.exe"", ""sha256"": ""ABC"" },
                ""engine"": { ""version"": ""515"", ""base_url"": ""engine/"", ""files"": [
                    { ""name"": ""dreamseeker.exe"", ""size"": 10, ""sha256"": ""DEF"" },
                    { ""name"": ""sub\\byond.dll"", ""url"": ""/cdn/byond.dll"" },
                    { ""name"": ""../evil.dll"" }, { ""name"": ""..\\evil.dll"" },
                    { ""name"": ""/etc/evil"" }, { ""name"": """" } ] },
                ""patch_notes_url"": ""notes.json"" }", Url);

            Assert.Equal("https://updates.test/launcher/LanteTix.exe", m.LauncherUrl);
            // Hashes are compared in lowercase, so "ABC" is read as "abc".
            Assert.Equal("abc", m.LauncherSha256);
            Assert.Equal("https://updates.test/launcher/notes.json", m.PatchNotesUrl);
            // The manifest gives no launch arguments, so the default "{address}" is expected.
            Assert.Equal("{address}", m.LaunchArgs);
            Assert.Equal(new[] { "dreamseeker.exe", "sub/byond.dll" }, m.EngineFiles.Select(f => f.Name));
            // A file with no url of its own is found under base_url: "engine/" plus
            // "dreamseeker.exe", both under the manifest directory.
            Assert.Equal("https://updates.test/launcher/engine/dreamseeker.exe", m.EngineFiles[0].Url);
            Assert.Equal(10, m.EngineFiles[0].Size);
            Assert.Equal("def", m.EngineFiles[0].Sha256);
            Assert.Equal("https://updates.test/cdn/byond.dll", m.EngineFiles[1].Url);
        }

        [Fact]
        public void ServersAndLinks()
        {
            var m = Manifest.FromJson(@"{
                ""default_max_players"": 40,
                ""servers"": [
                    { ""id"": ""main"", ""name"": ""Main"", ""address"": ""127.0.0.1:5001"", ""default"": true, ""max_players"": 80 },
                    { ""address"": ""127.0.0.1:5002"", ""quick_play"": false },
                    { ""id"": ""gone"", ""address"": ""127.0.0.1:5003"", ""hidden"": true },
                    { ""id"": ""str"", ""address"": ""127.0.0.1:5004"", ""hidden"": ""true"" } ],
                ""links"": [ { ""label"": ""Wiki"", ""url"": ""https://wiki.test/"" } ] }", Url);

            // The second server has no id, so its address stands in; the server with "hidden" as
            // the string "true" stays listed.
            Assert.Equal(new[] { "main", "127.0.0.1:5002", "str" }, m.Servers.Select(s => s.Id));
            // Only "main" sets max_players, so the other two take default_max_players 40;
            // quick_play is true unless set false.
            Assert.Equal(new[] { 80, 40, 40 }, m.Servers.Select(s => s.MaxPlayers));
            Assert.Equal(new[] { true, false, true }, m.Servers.Select(s => s.QuickPlay));
            Assert.True(m.Servers[0].IsDefault);
            Assert.Equal("Server", m.Servers[1].Name);
            Assert.Equal("Wiki", m.Links.Single().Item1);
            Assert.Equal("https://wiki.test/", m.Links.Single().Item2);
        }

        [Fact]
        public void AddressSplitsIntoHostAndPort()
        {
            // The scheme is stripped regardless of case, and so is the trailing slash; an address
            // with no port gives port 0.
            var e = new ServerEntry { Address = "BYOND://play.test:5001/" };
            Assert.Equal("play.test", e.Host);
            Assert.Equal(5001, e.Port);
            Assert.Equal(0, new ServerEntry { Address = "play.test" }.Port);
        }
    }
}

/*
 * Round-trips Settings through Save and Load, checking that an empty LastServer replaces the
 * earlier "main".
 */
using Xunit;

namespace LanteTix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SaveThenLoadKeepsLastServer()
        {
            new Settings { LastServer = "main" }.Save();
            Assert.Equal("main", Settings.Load().LastServer);
            new Settings { LastServer = "" }.Save();
            Assert.Equal("", Settings.Load().LastServer);
        }
    }
}

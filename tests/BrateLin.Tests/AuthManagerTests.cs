/*
 * Checks where AuthManager finds the API key: Settings come first, and an empty setting falls back
 * to config.txt and copies that key into Settings. The finally block writes TestHost.ApiKey back
 * to both places so later tests start signed in.
 */
using System.IO;
using Xunit;

namespace BrateLin.Tests
{
    public class AuthManagerTests
    {
        private static readonly string ConfigFile = Path.Combine(TestHost.AppData, "BrateLinRhino", "config.txt");

        [Fact]
        public void KeyComesFromSettingsElseFromTheConfigFileAndLogoutClearsBoth()
        {
            var settings = TestHost.Ui(() => BrateLinPlugin.Instance.Settings);
            try
            {
                File.WriteAllText(ConfigFile, "file-key");
                settings.SetString("ApiKey", "settings-key");
                Assert.Equal("settings-key", new AuthManager().ApiKey);

                settings.SetString("ApiKey", "");
                Assert.Equal("file-key", new AuthManager().ApiKey);
                Assert.Equal("file-key", settings.GetString("ApiKey", ""));

                var auth = new AuthManager();
                // After Logout both stores are empty, so a new manager finds no key and returns
                // null, not "".
                auth.Logout();
                Assert.False(auth.IsAuthenticated);
                Assert.Equal("", File.ReadAllText(ConfigFile));
                Assert.Equal("", settings.GetString("ApiKey", null));
                Assert.Null(new AuthManager().ApiKey);
            }
            finally
            {
                File.WriteAllText(ConfigFile, TestHost.ApiKey);
                settings.SetString("ApiKey", TestHost.ApiKey);
            }
        }
    }
}

/*
 * Checks loading settings from an ordered list of JSON files plus an environment lookup. Later
 * files override earlier ones key by key, environment variables override every file, and bad input
 * raises a settings exception whose message names the file or setting. The installed text is
 * shared by both tests and written to a temporary folder, so every load reads real files.
 */
using GameScan.Core.Configuration;

namespace GameScan.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// This text carries a comment, so the loader must accept commented JSON. It is the baseline
    /// that every load below starts from.
    /// </summary>
    private const string Installed = """
        {
          // The installed file allows comments.
          "ApiBaseUrl": "https://api.alvilia.com",
          "WebBaseUrl": "https://alvilia.com/",
          "UpdateFeedUrl": "https://downloads.alvilia.com/gamescan/",
          "SignInMethod": "CaldeTor",
          "CaldeTor": { "Authority": "https://id.caldetor.com/", "ClientId": "gamescan", "RedirectUri": "http://127.0.0.1:47821/callback", "Scope": "openid offline_access" }
        }
        """;

    [Fact]
    public void Local_file_overrides_the_installed_one_and_the_environment_overrides_both()
    {
        using var folder = new TempFolder();
        var installed = folder.Write("appsettings.json", Installed);
        // Overrides only some keys. The update feed is left out so the test can see it fall
        // through from the installed file.
        var local = folder.Write("appsettings.Local.json", """
            { "ApiBaseUrl": "http://127.0.0.1:5080/api-root", "WebBaseUrl": "http://127.0.0.1:5080/", "AllowInsecureHttp": true,
              "CaldeTor": { "Authority": "http://127.0.0.1:5080/", "ClientId": "local", "RedirectUri": "http://127.0.0.1:47821/callback", "Scope": "openid" } }
            """);
        // Variables use GAMESCAN_ names in upper snake case. The method value here is lower case,
        // yet the test expects it to become Account.
        var environment = new Dictionary<string, string> { ["GAMESCAN_WEB_BASE_URL"] = "http://localhost:9000/web", ["GAMESCAN_SIGN_IN_METHOD"] = "account" };

        // A missing second file is not an error here, while the next test shows that a missing
        // sole file is. A lookup that returns null for every name overrides nothing.
        var production = GameScanSettings.Load([installed, Path.Combine(folder.Path, "absent.json")], _ => null);
        var settings = GameScanSettings.Load([installed, local], environment.GetValueOrDefault);

        Assert.True(production.IsProductionApi);
        Assert.Equal(new Uri("https://api.alvilia.com/"), production.ApiBaseUrl);
        Assert.False(production.AllowInsecureHttp);
        Assert.Equal(SignInMethod.CaldeTor, production.SignInMethod);

        Assert.False(settings.IsProductionApi);
        // The base address gains a trailing slash, so api-root stays a folder: a relative path v1
        // then resolves under api-root/ rather than replacing it.
        Assert.Equal(new Uri("http://127.0.0.1:5080/api-root/"), settings.ApiBaseUrl);
        Assert.Equal(new Uri("http://localhost:9000/web/"), settings.WebBaseUrl);
        Assert.Equal(new Uri("https://downloads.alvilia.com/gamescan/"), settings.UpdateFeedUrl);
        Assert.Equal(SignInMethod.Account, settings.SignInMethod);
        Assert.True(settings.AllowInsecureHttp);
        // The provider section is compared by value, so all four fields must come from the local
        // file.
        Assert.Equal(new CaldeTorSettings(new Uri("http://127.0.0.1:5080/"), "local", new Uri("http://127.0.0.1:47821/callback"), "openid"), settings.CaldeTor);
    }

    [Fact]
    public void Bad_settings_raise_a_settings_exception_that_names_the_file_or_setting()
    {
        using var folder = new TempFolder();
        var installed = folder.Write("appsettings.json", Installed);

        // Each call writes its own local.json over the last, or points at a file that does not
        // exist when local is null. It returns the message from loading the installed file plus
        // that one.
        string Problem(string? local, params (string Name, string Value)[] environment)
        {
            var localPath = local is null ? Path.Combine(folder.Path, "none.json") : folder.Write("local.json", local);
            var variables = environment.ToDictionary(variable => variable.Name, variable => variable.Value);
            return Assert.Throws<SettingsException>(() => GameScanSettings.Load([installed, localPath], variables.GetValueOrDefault)).Message;
        }

        Assert.Contains("missing.json", Assert.Throws<SettingsException>(() => GameScanSettings.Load([Path.Combine(folder.Path, "missing.json")], _ => null)).Message);
        // Truncated JSON must be reported by file name. The later cases are well-formed but give a
        // relative address, a null, an unparseable address, an unknown method, a non-boolean flag,
        // or a provider section without its redirect and scope.
        Assert.Contains("local.json", Problem("{ \"ApiBaseUrl\": "));
        Assert.Contains("ApiBaseUrl", Problem("""{ "ApiBaseUrl": "api.alvilia.com/v1" }"""));
        Assert.Contains("WebBaseUrl", Problem("""{ "WebBaseUrl": null }"""));
        Assert.Contains("UpdateFeedUrl", Problem(null, ("GAMESCAN_UPDATE_FEED_URL", "not an address")));
        Assert.Contains("SignInMethod", Problem(null, ("GAMESCAN_SIGN_IN_METHOD", "Passkey")));
        Assert.Contains("AllowInsecureHttp", Problem(null, ("GAMESCAN_ALLOW_INSECURE_HTTP", "sometimes")));
        Assert.Contains("CaldeTor", Problem("""{ "CaldeTor": { "Authority": "https://id.caldetor.com/", "ClientId": "gamescan" } }"""));
    }
}

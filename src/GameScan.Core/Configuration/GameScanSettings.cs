using System.Text.Json;

namespace GameScan.Core.Configuration;

/// <summary>
/// Where GameScan talks to and how people sign in: the installed <c>appsettings.json</c>, an
/// optional local file over it, then <c>GAMESCAN_*</c> environment variables over both.
/// </summary>
public sealed class GameScanSettings
{
    /// <summary>The environment variables and the settings they replace.</summary>
    private static readonly (string Variable, string Setting)[] EnvironmentSettings =
    [
        ("GAMESCAN_API_BASE_URL", "ApiBaseUrl"),
        ("GAMESCAN_WEB_BASE_URL", "WebBaseUrl"),
        ("GAMESCAN_UPDATE_FEED_URL", "UpdateFeedUrl"),
        ("GAMESCAN_SIGN_IN_METHOD", "SignInMethod"),
        ("GAMESCAN_ALLOW_INSECURE_HTTP", "AllowInsecureHttp"),
    ];

    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private GameScanSettings(Uri apiBaseUrl, Uri webBaseUrl, Uri updateFeedUrl, SignInMethod signInMethod, bool allowInsecureHttp, CaldeTorSettings? caldeTor, bool isProductionApi)
    {
        ApiBaseUrl = apiBaseUrl;
        WebBaseUrl = webBaseUrl;
        UpdateFeedUrl = updateFeedUrl;
        SignInMethod = signInMethod;
        AllowInsecureHttp = allowInsecureHttp;
        CaldeTor = caldeTor;
        IsProductionApi = isProductionApi;
    }

    /// <summary>The AlviLia API, ending in "/" so the paths joined to it stay under it.</summary>
    public Uri ApiBaseUrl { get; }

    /// <summary>The AlviLia website, ending in "/".</summary>
    public Uri WebBaseUrl { get; }

    /// <summary>Velopack's feed: a web address or a folder.</summary>
    public Uri UpdateFeedUrl { get; }

    public SignInMethod SignInMethod { get; }

    /// <summary>Lets a development issuer use plain HTTP. False unless a setting says otherwise.</summary>
    public bool AllowInsecureHttp { get; }

    /// <summary>The CaldeTor app registration; null when the settings have none.</summary>
    public CaldeTorSettings? CaldeTor { get; }

    /// <summary>True when the API is the one the installed settings file names.</summary>
    public bool IsProductionApi { get; }

    /// <param name="paths">The installed settings file, which must exist, then any files that may override it.</param>
    /// <param name="environment">Looks up an environment variable; null when it isn't set.</param>
    public static GameScanSettings Load(IReadOnlyList<string> paths, Func<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(environment);

        var values = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        ReadFile(paths[0], values);
        var installedApi = values.TryGetValue("ApiBaseUrl", out var api) ? TextOf(api) : null;
        // Only the installed file has to be there; the others are optional.
        foreach (var path in paths.Skip(1).Where(File.Exists))
        {
            ReadFile(path, values);
        }

        var text = values.ToDictionary(pair => pair.Key, pair => TextOf(pair.Value), StringComparer.OrdinalIgnoreCase);
        foreach (var (variable, setting) in EnvironmentSettings)
        {
            if (environment(variable) is { Length: > 0 } value)
            {
                text[setting] = value;
            }
        }

        var apiBaseUrl = FolderAddress(text, "ApiBaseUrl");
        var webBaseUrl = FolderAddress(text, "WebBaseUrl");
        var updateFeedUrl = Address(text, "UpdateFeedUrl");

        var methodText = text.GetValueOrDefault("SignInMethod");
        var method = Enum.GetValues<SignInMethod>()
            .Where(candidate => string.Equals(candidate.ToString(), methodText, StringComparison.OrdinalIgnoreCase))
            .Select(candidate => (SignInMethod?)candidate)
            .FirstOrDefault()
            ?? throw new SettingsException($"The setting SignInMethod is \"{methodText}\"; it must be CaldeTor or Account.");

        var insecureText = text.GetValueOrDefault("AllowInsecureHttp");
        var allowInsecureHttp = false;
        if (insecureText is not null && !bool.TryParse(insecureText, out allowInsecureHttp))
        {
            throw new SettingsException($"The setting AllowInsecureHttp is \"{insecureText}\"; it must be true or false.");
        }

        var caldeTor = values.TryGetValue("CaldeTor", out var caldeTorValue) ? ReadCaldeTor(caldeTorValue) : null;
        // App builds the CaldeTor session from these without looking again.
        if (method == SignInMethod.CaldeTor && caldeTor is null)
        {
            throw new SettingsException("The CaldeTor settings are missing or incomplete: they need an absolute Authority and RedirectUri, a ClientId and a Scope.");
        }

        var isProductionApi = Uri.TryCreate(installedApi, UriKind.Absolute, out var production)
            && AsFolder(production) == apiBaseUrl;

        return new GameScanSettings(apiBaseUrl, webBaseUrl, updateFeedUrl, method, allowInsecureHttp, caldeTor, isProductionApi);
    }

    /// <summary>Puts one file's top-level settings over those read before it.</summary>
    private static void ReadFile(string path, Dictionary<string, JsonElement> values)
    {
        string json;
        try
        {
            json = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SettingsException($"GameScan's settings file {path} is missing or can't be read. ({ex.Message})", ex);
        }

        try
        {
            using var document = JsonDocument.Parse(json, ReadOptions);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new SettingsException($"The settings file {path} must hold one JSON object.");
            }

            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Cloned, so the value outlives the document.
                values[property.Name] = property.Value.Clone();
            }
        }
        catch (JsonException ex)
        {
            throw new SettingsException($"The settings file {path} isn't valid JSON. ({ex.Message})", ex);
        }
    }

    /// <summary>A setting's text: strings as they are, true, false and numbers as written, null otherwise.</summary>
    private static string? TextOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number => value.GetRawText(),
        _ => null,
    };

    private static Uri Address(Dictionary<string, string?> text, string setting)
    {
        var value = text.GetValueOrDefault(setting);
        return value is not null && Uri.TryCreate(value, UriKind.Absolute, out var address)
            ? address
            : throw new SettingsException($"The setting {setting} must be an absolute address; it is \"{value}\".");
    }

    /// <summary>An address that relative paths are joined to, so it ends in "/".</summary>
    private static Uri FolderAddress(Dictionary<string, string?> text, string setting) => AsFolder(Address(text, setting));

    private static Uri AsFolder(Uri address) =>
        address.AbsoluteUri.EndsWith('/') ? address : new Uri(address.AbsoluteUri + "/");

    /// <summary>The CaldeTor object, or null when it lacks a part or an address isn't absolute.</summary>
    private static CaldeTorSettings? ReadCaldeTor(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string? Part(string name) =>
            value.EnumerateObject()
                .Where(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(property => TextOf(property.Value))
                .LastOrDefault(text => !string.IsNullOrWhiteSpace(text));

        return Uri.TryCreate(Part("Authority"), UriKind.Absolute, out var authority)
            && Uri.TryCreate(Part("RedirectUri"), UriKind.Absolute, out var redirectUri)
            && Part("ClientId") is { } clientId
            && Part("Scope") is { } scope
                ? new CaldeTorSettings(authority, clientId, redirectUri, scope)
                : null;
    }
}

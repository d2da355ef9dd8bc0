namespace GameScan.Core.Detection;

/// <summary>
/// Decides whether an uninstall entry is a game.
/// Registry-derived games have no store to ask, so the uninstall entry's own
/// name and publisher are all the evidence there is.
/// </summary>
public static partial class InstalledProgramClassifier
{
    /// <summary>
    /// Launchers appear in the uninstall registry but must not count as games;
    /// adding another launcher name keeps them from polluting registry results.
    /// </summary>
    private static readonly string[] LauncherNames =
    [
        "steam", "epic games launcher", "origin", "ea app", "uplay", "ubisoft connect",
        "battle.net", "gog galaxy", "xbox", "amazon games",
    ];

    /// <summary>
    /// Names that can never be games no matter what else they say.
    /// </summary>
    private static readonly string[] NeverGamePhrases =
    [
        "epic online services", "steamworks common redistributables", "battleye",
        "easy anti-cheat", "easyanticheat", "riot client", "riot vanguard", "social club",
        "rockstar games launcher", "bethesda.net launcher", "ea desktop",
        "ubisoft game launcher", "gog galaxy", "battle.net", "game center", "anticheat",
    ];

    /// <summary>Whole-word infrastructure. These never appear inside a game's title.</summary>
    private static readonly string[] HardNonGameWords =
    [
        "sdk", "runtime", "redistributable", "hotfix", "security update",
        "language pack", "service pack", "visual c++", "microsoft .net", "java update",
        "silverlight", "documentation", "dedicated server", "launcher", "installer",
        "setup", "wizard", "prerequisites", "anti-cheat",
    ];

    /// <summary>
    /// Whole-word tooling terms.
    /// </summary>
    private static readonly string[] SoftNonGameWords =
    [
        "update", "tools", "utility", "helper", "service", "provider", "connector", "module", "framework",
        "library", "component", "package", "support", "interface", "client", "server", "agent", "monitor",
        "manager", "host", "plugin", "add-in", "extension", "viewer", "editor", "designer", "compiler",
        "debugger", "api", "protocol", "codec", "filter", "booster", "overlay", "controller", "optimizer",
        "companion", "trainer", "hub", "center", "centre", "software", "updater", "benchmark", "bar",
        "input", "capture", "recorder", "mode", "pass", "ready",
    ];

    /// <summary>
    /// Words that mark a known publisher's program as tooling rather than a game.
    /// </summary>
    private static readonly string[] PublisherExceptions = ["sdk", "tool", "editor", "support", "server"];

    /// <summary>
    /// Game studios and publishers whose programs count as games.
    /// </summary>
    private static readonly string[] GamePublishers =
    [
        "valve", "epic games", "blizzard", "electronic arts", "ubisoft", "gog.com", "rockstar games",
        "bethesda", "sega", "bandai namco", "capcom", "square enix", "activision", "2k games",
        "riot games", "nintendo", "xbox game studios", "playstation studios", "cd projekt red",
        "microsoft game studios", "mojang", "warner bros", "wb games", "paradox", "devolver",
        "thq nordic", "focus entertainment", "505 games", "konami", "koei tecmo", "take-two",
        "private division", "annapurna", "team17", "deep silver", "sports interactive", "bungie",
        "cd projekt", "larian", "fromsoftware", "hello games", "re-logic", "innersloth", "wargaming",
        "gaijin", "digital extremes", "grinding gear games", "mihoyo", "hoyoverse", "cognosphere",
        "krafton", "nexon", "ncsoft", "pearl abyss", "frontier developments", "kalypso", "nacon",
        "codemasters", "psyonix", "respawn", "bioware", "obsidian", "inxile", "double fine",
        "ninja theory", "playground games", "343 industries", "id software", "arkane",
        "machinegames", "zenimax",
    ];

    /// <summary>
    /// Gaming terms strong enough to carry a program on their own, even by an
    /// unknown publisher.
    /// </summary>
    private static readonly string[] StrongGameKeywords =
    [
        "football manager", "flight simulator", "adventures of", "tales of", "chronicles of",
        "legends of", "heroes of", "age of", "dawn of", "rise of", "fall of", "world of",
        "star wars", "final fantasy", "call of duty", "battlefield", "assassin's creed",
        "grand theft auto", "elder scrolls", "gears of war",
        "game", "simulator", "fantasy", "battle", "warfare", "combat", "racing", "sports",
        "doom", "minecraft", "forza", "halo", "civilization", "diablo", "warcraft", "starcraft",
    ];

    public static bool IsLikelyGame(string? displayName, string? publisher)
    {
        if (string.IsNullOrWhiteSpace(displayName) || IsNeverGame(displayName, publisher))
        {
            return false;
        }

        string name = displayName.Trim();

        // Gaming wording is decided first; the publisher test below uses it too.
        bool gamingByOurList = StrongGameKeywords.Any(keyword => Phrase.IsIn(name, keyword));

        // A known game publisher is the strongest single signal available.
        if (IsGamePublisher(publisher))
        {
            // Unless the name marks it as the publisher's tooling, or an engine with no gaming wording.
            return !(PublisherExceptions.Any(word => Phrase.IsIn(name, word))
                || (Phrase.IsIn(name, "engine") && !gamingByOurList));
        }

        // Without a known publisher, only a strong gaming term can qualify a program.
        if (!gamingByOurList)
        {
            return false;
        }

        // With the gaming terms taken out, any tooling word left marks a utility.
        string remainder = Phrase.Remove(name, StrongGameKeywords);
        // Example: "Game Center Mode" leaves "Center Mode", which holds soft tooling words, so it
        // is not a game.
        return !SoftNonGameWords.Any(word => Phrase.IsIn(remainder, word));
    }

    /// <summary>
    /// Launchers, anti-cheat and infrastructure: never a game, whoever publishes it. A blank name
    /// counts as never a game.
    /// </summary>
    public static bool IsNeverGame(string? displayName, string? publisher)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return true;
        }

        string name = displayName.Trim();
        return LauncherNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            || NeverGamePhrases.Concat(HardNonGameWords).Any(phrase => Phrase.IsIn(name, phrase))
            || (publisher is not null && NeverGamePhrases.Any(phrase => Phrase.IsIn(publisher, phrase)));
    }

    /// <summary>
    /// Publisher matching is whole-word, so "sega" does not match inside a longer word.
    /// </summary>
    public static bool IsGamePublisher(string? publisher) =>
        !string.IsNullOrWhiteSpace(publisher) && GamePublishers.Any(keyword => Phrase.IsIn(publisher, keyword));
}

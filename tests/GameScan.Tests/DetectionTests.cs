/*
 * Tests game detection over fake inputs: temporary folders for Steam and Epic files, FakeRegistry
 * for the registry, and FakeCatalog for store packages. Each source's FindGames is checked alone,
 * along with GameDeduplicator.Merge, InstalledProgramClassifier and the ValveDataFile parser. Two
 * tests run a full scan through LibraryViewModel on UiThread via TestApp, over the fixture that
 * ScannerOverThisPc builds from the five real sources. Helpers at the end write Steam and Epic
 * manifest text and build DetectedGame and InstalledPackage values.
 */
using GameScan.App.ViewModels;
using GameScan.Core.Detection;

namespace GameScan.Tests;

public sealed class DetectionTests
{
    /// <summary>
    /// Installed-program entries are placed under this key in FakeRegistry, where
    /// RegistryGameSource reads them.
    /// </summary>
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public void Scan_groups_every_stores_games_and_says_which_source_it_couldnt_read()
    {
        using var folder = new TempFolder();
        // The view model work runs on UiThread. Run returns only after the async body finishes, so
        // asserts inside it see the completed scan.
        UiThread.Run(async () =>
        {
            using var app = new TestApp(scanner: ScannerOverThisPc(folder));
            var library = app.CreateLibrary(_ => { });

            await library.ScanCommand.ExecuteAsync();

            Assert.True(library.IsResults);
            Assert.Equal(100, library.ScanProgress);
            // Trace of the fixture: Half-Life 2 and Portal come from the two Steam libraries.
            // Fortnite comes from its Epic manifest, and its uninstall entry shares the install
            // location, so it merges away. The Witcher comes from GOG, and Far Cry 3 from a "Uplay
            // Install" key, counted as Ubisoft Connect. DOOM is left as Other. That makes 6 games
            // in all.
            Assert.Equal(
                ["Steam 2", "Epic Games 1", "GOG 1", "Ubisoft Connect 1", "Other 1"],
                library.Stores.Select(store => store.Store + " " + store.Games.Count));
            Assert.Equal("6 games found on this PC", library.ResultsHeading);
            Assert.Equal("Sync 6 games to AlviLia", library.SyncButtonText);
            // Sources are listed in the order they were given to GameScanner. Installed programs
            // counts its own 3 entries (Far Cry 3, Fortnite, DOOM) before merging. The Microsoft
            // Store fails because its FakeCatalog throws.
            Assert.Equal(
                ["Steam: 2 games", "Epic Games: 1 game", "GOG: 1 game", "Microsoft Store: Couldn't read", "Installed programs: 3 games"],
                library.Sources.Select(source => source.Name + ": " + source.StatusText));
            Assert.Equal("GameScan couldn't read Microsoft Store, so games from there may be missing.", library.ScanNote);
        });
    }

    [Fact]
    public void Save_list_writes_every_game_with_its_tick()
    {
        using var folder = new TempFolder();
        var path = Path.Combine(folder.Path, "games.txt");
        UiThread.Run(async () =>
        {
            using var app = new TestApp(scanner: ScannerOverThisPc(folder), savePath: path);
            var library = app.CreateLibrary(_ => { });
            await library.ScanCommand.ExecuteAsync();
            // Stores[0] is Steam. Unticking Portal should give it a "[ ]" mark in the saved file.
            library.Stores[0].Games.Single(game => game.Name == "Portal").IsSelected = false;

            library.SaveListCommand.Execute(null);

            Assert.Equal("List saved to " + path + ".", library.StatusMessage);
        });

        // The file is read after UiThread.Run has returned, so the save has finished.
        var lines = File.ReadAllLines(path);
        Assert.StartsWith("Games found on this PC by GameScan, scanned ", lines[0]);
        // Seven lines: one heading plus the 6 merged games.
        Assert.Equal(7, lines.Length);
        Assert.Contains("[x] Half-Life 2 | Steam | " + Path.Combine(folder.Path, "Steam", "steamapps", "common", "Half-Life 2"), lines);
        Assert.Contains("[ ] Portal | Steam | " + Path.Combine(folder.Path, "Library2", "steamapps", "common", "Portal"), lines);
        // Far Cry 3 has no install location, so its line ends after the store.
        Assert.Contains("[x] Far Cry 3 | Ubisoft Connect", lines);
    }

    [Fact]
    public void Epic_lists_one_complete_game_per_app_and_skips_add_ons_unfinished_installs_apps_and_bad_files()
    {
        using var folder = new TempFolder();
        // A second manifest for the same AppName must not produce a second game. This one's
        // location ends in a slash, which the result drops.
        folder.Write("sugar.item", EpicManifest("Sugar", "Sugar Rush", "/games/Sugar Rush/", launch: "Bin/Sugar.exe", size: 2048));
        folder.Write("sugar-copy.item", EpicManifest("Sugar", "Sugar Rush", "/games/Sugar Rush/", launch: "Bin/Sugar.exe", size: 2048));
        // Its MainGameAppName names another app, so it counts as an add-on and is skipped.
        folder.Write("sugar-dlc.item", EpicManifest("SugarDlc", "Sugar Rush: Extra Sprinkles", "/games/Sugar Rush", main: "Sugar"));
        folder.Write("half.item", EpicManifest("Half", "Half Done", "/games/Half", incomplete: true));
        // Its categories lack "games", so it is treated as an app, not a game.
        folder.Write("editor.item", EpicManifest("Editor", "Unreal Editor", "/games/Editor", categories: """["engines"]"""));
        // The truncated JSON and, on the next line, a string InstallSize are both skipped without
        // failing the whole source.
        folder.Write("broken.item", """{ "AppName": "Broken", """);
        folder.Write("wrong-type.item", """{ "AppName": "Typed", "DisplayName": "Typed", "InstallSize": "big", "AppCategories": ["games"] }""");

        var game = Assert.Single(new EpicGameSource(folder.Path).FindGames(CancellationToken.None));

        // The icon path is the install location joined with LaunchExecutable. Version and size
        // come straight from AppVersionString and InstallSize.
        Assert.Equal(
            new DetectedGame
            {
                Name = "Sugar Rush",
                Store = GameStores.Epic,
                DetectionSource = DetectionSources.EpicManifest,
                StoreGameId = "Sugar",
                InstallLocation = "/games/Sugar Rush",
                Version = "1.0.0",
                SizeInBytes = 2048,
                IconPath = "/games/Sugar Rush/Bin/Sugar.exe",
            },
            game);
        // A folder that doesn't exist yields no games rather than an error.
        Assert.Empty(new EpicGameSource(Path.Combine(folder.Path, "missing")).FindGames(CancellationToken.None));
    }

    [Fact]
    public void Merge_keeps_the_first_of_games_sharing_an_install_location_or_a_store_and_name()
    {
        var portal = Game("Portal", GameStores.Steam, "/games/Portal");

        // Trace: the uninstall entry matches Portal's location, ignoring case and trailing slash,
        // so it is dropped. "PORTAL" on Steam matches store and name, ignoring case, so it is
        // dropped. Epic Portal has another store and location, so it is kept. The second Doom
        // repeats store and name, so it is dropped.
        var merged = GameDeduplicator.Merge(
        [
            portal,
            Game("Portal (uninstall entry)", GameStores.Other, "/GAMES/portal/"),
            Game("PORTAL", GameStores.Steam, null),
            Game("Portal", GameStores.Epic, "/epic/Portal"),
            Game("Doom", GameStores.Other, null),
            Game("Doom", GameStores.Other, null),
        ]);

        // Same, not Equal: the first instance itself survives the merge.
        Assert.Same(portal, merged[0]);
        Assert.Equal(["Portal Steam", "Portal Epic Games", "Doom Other"], merged.Select(game => game.Name + " " + game.Store));
    }

    [Fact]
    public void Classifier_rejects_launchers_infrastructure_and_tooling_and_matches_whole_words()
    {
        // A blank name after trimming counts as never a game.
        Assert.True(InstalledProgramClassifier.IsNeverGame("  ", null));
        // A name that is only a launcher's name, after trimming and ignoring case, is rejected.
        Assert.True(InstalledProgramClassifier.IsNeverGame(" STEAM ", null));
        Assert.True(InstalledProgramClassifier.IsNeverGame("BattlEye for Arma 3", null));
        Assert.True(InstalledProgramClassifier.IsNeverGame("Game Framework SDKs", null));
        // The publisher is checked too: the name alone would not reject this one.
        Assert.True(InstalledProgramClassifier.IsNeverGame("Valorant", "Riot Vanguard Team"));
        // These two show the whole-word rule. A launcher name inside a longer title isn't
        // rejected, and "Setupper" isn't matched as a setup tool.
        Assert.False(InstalledProgramClassifier.IsNeverGame("Steam Punk Racer", null));
        Assert.False(InstalledProgramClassifier.IsNeverGame("Setupper", null));

        Assert.True(InstalledProgramClassifier.IsLikelyGame("Half-Life", "Valve"));
        // Launchers, editors and engines are refused even when a game publisher made them.
        Assert.False(InstalledProgramClassifier.IsLikelyGame("Epic Games Launcher", "Epic Games"));
        Assert.False(InstalledProgramClassifier.IsLikelyGame("Ubisoft Editor", "Ubisoft"));
        Assert.False(InstalledProgramClassifier.IsLikelyGame("Unreal Engine", "Epic Games"));
        Assert.True(InstalledProgramClassifier.IsLikelyGame("Forza Horizon 5", "Playground"));
        Assert.False(InstalledProgramClassifier.IsLikelyGame("Racing Wheel Overlay", "Wheelco"));
        // "game" inside "Endgame" doesn't count, and "Segasoft" on the next line doesn't match a
        // game publisher, because matching is by whole word.
        Assert.False(InstalledProgramClassifier.IsLikelyGame("Endgame Notes", "Notely"));
        Assert.False(InstalledProgramClassifier.IsGamePublisher("Segasoft Utilities"));
    }

    [Fact]
    public void Steam_lists_fully_installed_games_only_and_never_the_redistributables()
    {
        using var folder = new TempFolder();
        var steam = Path.Combine(folder.Path, "Steam");
        // StateFlags decide installation: the "4" manifest counts, the "1026" one is still
        // updating and is left out, and one with no StateFlags at all is kept.
        folder.Write("Steam/steamapps/appmanifest_1.acf", SteamManifest("1", "Installed", "Installed", flags: "4"));
        folder.Write("Steam/steamapps/appmanifest_2.acf", SteamManifest("2", "Updating", "Updating", flags: "1026"));
        folder.Write("Steam/steamapps/appmanifest_3.acf", SteamManifest("3", "No Flags", "NoFlags", flags: null));
        // The Steamworks Common and DirectX Redistributable manifests are left out, though fully
        // installed.
        folder.Write("Steam/steamapps/appmanifest_228980.acf", SteamManifest("228980", "Steamworks Common", "Common"));
        folder.Write("Steam/steamapps/appmanifest_4.acf", SteamManifest("4", "DirectX Redistributable", "DirectX"));
        // A truncated manifest is skipped, and the rest of the folder is still read.
        folder.Write("Steam/steamapps/appmanifest_5.acf", "\"AppState\" { \"appid\" \"5\"");
        var registry = new FakeRegistry();
        // This reads Steam's location from InstallPath under SOFTWARE\Valve\Steam.
        // ScannerOverThisPc uses SteamPath under Software\Valve\Steam, so together they cover both
        // lookups.
        registry.Strings[(@"SOFTWARE\Valve\Steam", "InstallPath")] = steam;

        var games = new SteamGameSource(registry).FindGames(CancellationToken.None);

        Assert.Equal(["Installed", "No Flags"], games.Select(game => game.Name).Order());
        // SizeOnDisk "1000" from the manifest becomes SizeInBytes.
        Assert.Equal(1000, games.First().SizeInBytes);
        // When the registry points at a folder that doesn't exist, the source returns no games
        // instead of failing.
        registry.Strings[(@"SOFTWARE\Valve\Steam", "InstallPath")] = Path.Combine(folder.Path, "Gone");
        Assert.Empty(new SteamGameSource(registry).FindGames(CancellationToken.None));
    }

    [Fact]
    public void Installed_programs_skip_components_updates_and_other_stores_and_guess_the_store()
    {
        var registry = new FakeRegistry();
        // Expected trace: Battlefield 1 and Diablo IV get their store from the publisher. DOOM
        // stays Other. Anno 1800 gets Ubisoft Connect from its "Uplay Install" key without a
        // publisher. The Ubisoft Connect launcher is rejected. The SystemComponent, ParentKeyName
        // and ReleaseType entries are skipped. The Steam App and GOG keys belong to other sources.
        // Spreadsheet Pro isn't a game. The results keep the registry order.
        registry.SubKeys[UninstallKey] =
        [
            FakeRegistry.Entry("{A}", ("DisplayName", "Battlefield 1"), ("Publisher", "Electronic Arts")),
            FakeRegistry.Entry("{B}", ("DisplayName", "Diablo IV"), ("Publisher", "Blizzard Entertainment")),
            FakeRegistry.Entry("{C}", ("DisplayName", "DOOM"), ("Publisher", "id Software")),
            FakeRegistry.Entry("Uplay Install 5", ("DisplayName", "Anno 1800")),
            FakeRegistry.Entry("Uplay Install 6", ("DisplayName", "Ubisoft Connect")),
            FakeRegistry.Entry("{D}", ("DisplayName", "Halo Helper"), ("Publisher", "Xbox Game Studios"), ("SystemComponent", "1")),
            FakeRegistry.Entry("{E}", ("DisplayName", "Halo DLC"), ("Publisher", "Xbox Game Studios"), ("ParentKeyName", "{F}")),
            FakeRegistry.Entry("{G}", ("DisplayName", "Halo Fix"), ("Publisher", "Xbox Game Studios"), ("ReleaseType", "Security Update")),
            FakeRegistry.Entry("Steam App 400", ("DisplayName", "Portal"), ("Publisher", "Valve")),
            FakeRegistry.Entry("1207658924", ("DisplayName", "The Witcher"), ("Publisher", "GOG.com")),
            FakeRegistry.Entry("{H}", ("DisplayName", "Spreadsheet Pro"), ("Publisher", "Numbers Inc")),
        ];

        var games = new RegistryGameSource(registry).FindGames(CancellationToken.None);

        Assert.Equal(
            ["Battlefield 1 EA app", "Diablo IV Battle.net", "DOOM Other", "Anno 1800 Ubisoft Connect"],
            games.Select(game => game.Name + " " + game.Store));
    }

    [Fact]
    public void Store_packages_count_as_games_by_their_config_file_name_or_publisher()
    {
        using var folder = new TempFolder();
        // A MicrosoftGame.config file in the package folder marks it as a game, whatever its name.
        folder.Write("Calculator/MicrosoftGame.config", "<Game />");

        Assert.True(MicrosoftStoreGameSource.IsGame(Package("Contoso.Calculator", installLocation: Path.Combine(folder.Path, "Calculator"))));
        // The three package checks that follow use no install location: GamingApp is refused,
        // MinecraftUWP is accepted by name, and Patience is accepted by its publisher.
        Assert.False(MicrosoftStoreGameSource.IsGame(Package("Microsoft.GamingApp")));
        Assert.True(MicrosoftStoreGameSource.IsGame(Package("Microsoft.MinecraftUWP")));
        Assert.True(MicrosoftStoreGameSource.IsGame(Package("Contoso.Patience", publisher: "Gameloft SE")));
        Assert.False(MicrosoftStoreGameSource.IsGame(Package("Contoso.Notes")));
    }

    [Theory]
    [InlineData("\"AppState\" {")]
    [InlineData("}")]
    [InlineData("{")]
    [InlineData("\"appid\"")]
    [InlineData("\"name\" \"unclosed")]
    public void Valve_data_file_rejects_a_damaged_file(string text)
    {
        // Each input is damaged in its own way: an unclosed block, a stray close, a bare open, a
        // key with no value, and an unterminated string.
        Assert.Throws<FormatException>(() => ValveDataFile.Parse(text));
    }

    [Fact]
    public void Valve_data_file_rejects_nesting_past_its_limit()
    {
        // 66 nested blocks, all properly closed, so the only fault is depth past the parser's
        // limit.
        var text = string.Concat(Enumerable.Repeat("\"a\" {", 66)) + new string('}', 66);

        Assert.Throws<FormatException>(() => ValveDataFile.Parse(text));
    }

    /// <summary>
    /// The real sources over a Steam folder with two libraries, Epic manifests, a GOG game and
    /// installed programs, and a package catalog that can't be read.
    /// </summary>
    private static GameScanner ScannerOverThisPc(TempFolder folder)
    {
        // Both Steam libraries sit under the temp folder. libraryfolders.vdf lists the main folder
        // and Library2, so Portal is found only through the second library.
        var steam = Path.Combine(folder.Path, "Steam");
        var fortnite = Path.Combine(folder.Path, "Epic Games", "Fortnite");
        folder.Write("Steam/steamapps/libraryfolders.vdf", $$"""
            "libraryfolders"
            {
                "0" { "path" "{{steam}}" }
                "1" { "path" "{{Path.Combine(folder.Path, "Library2")}}" }
            }
            """);
        folder.Write("Steam/steamapps/appmanifest_220.acf", SteamManifest("220", "Half-Life 2", "Half-Life 2"));
        folder.Write("Library2/steamapps/appmanifest_400.acf", SteamManifest("400", "Portal", "Portal"));
        folder.Write("Epic/Fortnite.item", EpicManifest("Fortnite", "Fortnite", fortnite));

        var registry = new FakeRegistry();
        // Only the uninstall entry for Fortnite shares its Epic location, with a trailing slash,
        // which exercises the location merge.
        registry.Strings[(@"Software\Valve\Steam", "SteamPath")] = steam;
        registry.SubKeys[@"SOFTWARE\GOG.com\Games"] = [FakeRegistry.Entry("1207658924", ("gameName", "The Witcher"), ("gameID", "1207658924"))];
        registry.SubKeys[UninstallKey] =
        [
            FakeRegistry.Entry("Uplay Install 46", ("DisplayName", "Far Cry 3"), ("Publisher", "Ubisoft")),
            FakeRegistry.Entry("Fortnite", ("DisplayName", "Fortnite"), ("Publisher", "Epic Games, Inc."), ("InstallLocation", fortnite + "/")),
            FakeRegistry.Entry("{DOOM}", ("DisplayName", "DOOM"), ("Publisher", "id Software")),
        ];

        return new GameScanner(
        [
            new SteamGameSource(registry),
            new EpicGameSource(Path.Combine(folder.Path, "Epic")),
            new GogGameSource(registry),
            new MicrosoftStoreGameSource(new FakeCatalog { Failure = new InvalidOperationException("The package catalog isn't available.") }),
            new RegistryGameSource(registry),
        ]);
    }

    /// <summary>
    /// With flags null, the StateFlags line is left out entirely. SizeOnDisk is always 1000.
    /// </summary>
    private static string SteamManifest(string appId, string name, string installDir, string? flags = "4") => $$"""
        "AppState"
        {
            "appid"        "{{appId}}"
            "name"         "{{name}}"
            "installdir"   "{{installDir}}"
            "SizeOnDisk"   "1000"
            {{(flags is null ? string.Empty : "\"StateFlags\" \"" + flags + "\"")}}
        }
        """;

    /// <summary>
    /// main defaults to appName, so a manifest is its own main game unless a test names another.
    /// The default categories include "games".
    /// </summary>
    private static string EpicManifest(
        string appName, string name, string location, string? main = null, bool incomplete = false,
        string categories = """["public", "games", "applications"]""", string launch = "Game.exe", long size = 0) => $$"""
        {
            "AppName": "{{appName}}",
            "DisplayName": "{{name}}",
            "MainGameAppName": "{{main ?? appName}}",
            "InstallLocation": "{{location}}",
            "LaunchExecutable": "{{launch}}",
            "AppVersionString": "1.0.0",
            "InstallSize": {{size}},
            "bIsIncompleteInstall": {{(incomplete ? "true" : "false")}},
            "AppCategories": {{categories}}
        }
        """;

    /// <summary>
    /// Only name, store and location are set, because these are what Merge compares.
    /// </summary>
    private static DetectedGame Game(string name, string store, string? location) =>
        new() { Name = name, Store = store, InstallLocation = location };

    /// <summary>
    /// FamilyName is the name with a fixed suffix appended.
    /// </summary>
    private static InstalledPackage Package(string name, string? publisher = null, string? installLocation = null) =>
        new() { FamilyName = name + "_8wekyb3d8bbwe", Name = name, PublisherDisplayName = publisher, InstallLocation = installLocation };
}

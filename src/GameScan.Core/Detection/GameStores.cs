/*
 * Holds the store display names and their fixed display order. OrderOf gives a store's rank for
 * sorting and matches names case-insensitively, so "gog" gives 2 and any unlisted name such as
 * "itch" gives 8, placing it after Other.
 */
namespace GameScan.Core.Detection;

public static class GameStores
{
    public const string Steam = "Steam";
    public const string Epic = "Epic Games";
    public const string Gog = "GOG";
    public const string MicrosoftStore = "Microsoft Store";
    public const string Ubisoft = "Ubisoft Connect";
    public const string Ea = "EA app";
    public const string BattleNet = "Battle.net";
    public const string Other = "Other";

    public static int OrderOf(string store)
    {
        for (int index = 0; index < DisplayOrder.Count; index++)
        {
            if (string.Equals(DisplayOrder[index], store, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return DisplayOrder.Count;
    }

    public static IReadOnlyList<string> DisplayOrder { get; } =
        [Steam, Epic, Gog, MicrosoftStore, Ubisoft, Ea, BattleNet, Other];
}

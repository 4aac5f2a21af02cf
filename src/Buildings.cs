using DiceKingdoms.Game;

namespace MelsaNex.IslandTools;

/// <summary>
/// The building types the game has now. A type the editor's built-in table knows takes its tier,
/// hit points and shape from there; any other comes from a mod and covers only its anchor.
/// </summary>
internal static class Buildings
{
    private static readonly BuildingTable BuiltIn = new EditorModel().Table;
    private static (int id, string name)[] _read = [];

    /// <summary>Never null: the built-in table until the game's types have been read.</summary>
    internal static BuildingTable Table { get; private set; } = BuiltIn;

    /// <summary>
    /// Reads the game's types. The table is replaced only when they differ from the last ones read,
    /// since the editor compares tables by identity; while the game has none, the table stays.
    /// </summary>
    internal static void Refresh()
    {
        var read = BuildingType.All.Select(t => (t.Id, t.DisplayName)).ToArray();
        if (read.Length == 0 || read.SequenceEqual(_read)) return;
        _read = read;
        var table = new BuildingTable();
        foreach (var (id, name) in read)
        {
            var known = BuiltIn.Get(id);
            table.ById[id] = known == null
                ? new BuildingInfo { Name = name, FromMod = true }
                : new BuildingInfo { Name = name, Tier = known.Tier, Hp = known.Hp, Shape = known.Shape };
        }
        Table = table;
    }
}

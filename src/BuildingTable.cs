using System.Text.Json;

namespace MelsaNex.IslandTools;

/// <summary>One building type: its name, tier, default hit points and the cells it covers.</summary>
internal sealed class BuildingInfo
{
    public string Name = "";
    public int Tier;
    public int Hp;                                                 // 0 = none known
    public int[][] Shape = [];                                     // [dx, dy] offsets from the anchor
    public bool FromMod;                                           // a type the built-in table does not know
}

/// <summary>Building types by id.</summary>
internal sealed class BuildingTable
{
    public readonly SortedDictionary<int, BuildingInfo> ById = new();

    /// <summary>The type with this id; null when unknown.</summary>
    public BuildingInfo? Get(int id) => ById.TryGetValue(id, out var b) ? b : null;

    /// <summary>The type's name; "#id" when unknown, as unknown ground is written.</summary>
    public string NameOf(int id) => Get(id)?.Name ?? "#" + id;

    /// <summary>
    /// Reads one type a line: <c>id: Name | tier=T hp=H | [[dx,dy],...]</c>. Blank lines are
    /// skipped; a line that does not read throws FormatException.
    /// </summary>
    public static BuildingTable Parse(string text)
    {
        var t = new BuildingTable();
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            string[] parts = line.Split('|');
            int colon = parts[0].IndexOf(':');
            if (parts.Length != 3 || colon < 0) throw new FormatException("bad building line: " + line);
            var b = new BuildingInfo { Name = parts[0][(colon + 1)..].Trim() };
            foreach (string kv in parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = kv.Split('=');
                if (p[0] == "tier") b.Tier = int.Parse(p[1]);
                else if (p[0] == "hp") b.Hp = int.Parse(p[1]);
            }
            b.Shape = JsonSerializer.Deserialize<int[][]>(parts[2]) ?? [];
            t.ById[int.Parse(parts[0][..colon])] = b;
        }
        return t;
    }
}

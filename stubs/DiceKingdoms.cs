// Stand-in for the game (a host program, not rebuilt): a match of players, each with an island grid
// that exports and imports island codes, the game's building types, its placement check and its
// language. Plain C#; islands are generated, not loaded.
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public sealed class BuildingType(int id, string displayName)
    {
        public int Id { get; } = id;
        public string DisplayName { get; } = displayName;

        private static readonly List<BuildingType> _all = new();
        /// <summary>The building types the game has, by id.</summary>
        public static IReadOnlyList<BuildingType> All => _all;
        /// <summary>Adds a type, as a mod that brings its own building does.</summary>
        public static void Add(BuildingType t) => _all.Add(t);

        static BuildingType()
        {
            string[] names = ["Archery Range", "Barracks", "Castle", "Cathedral", "Church", "Cottage", "Dock", "Farm",
                "Guard Tower", "Guard Tower Up", "Hospital", "House", "Lumber Camp", "Market", "Sorcerer Tower", "Stone Quarry",
                "Storage", "University", "Wall", "Windmill", "Wonder", "Fishing Ship", "Lighthouse", "Land Camp"];
            for (int i = 0; i < names.Length; i++) _all.Add(new BuildingType(i, names[i]));
        }

        public static BuildingType? Find(int id) => _all.FirstOrDefault(t => t.Id == id);
    }

    /// <summary>A placed building. Its anchor and turn live in its native block (x at 24, y at 28, turn at 32).</summary>
    public sealed class Building : Il2CppObjectBase
    {
        public BuildingType? type;
        public int typeId, orient, mirror, health;
        public ulong? disaster;
        public int x { get => Marshal.ReadInt32(Pointer, 24); set => Marshal.WriteInt32(Pointer, 24, value); }
        public int y { get => Marshal.ReadInt32(Pointer, 28); set => Marshal.WriteInt32(Pointer, 28, value); }
        public int turn { get => Marshal.ReadInt32(Pointer, 32); set => Marshal.WriteInt32(Pointer, 32, value); }
    }

    public sealed class InnerCliff
    {
        public int kind, w, h, x, y, orient, mirror;
    }

    /// <summary>
    /// One island: ground and nature per cell (row by row), buildings, ruins and hill pieces. Its
    /// code is raw deflate of: buildings, ruins (count, then per building type, x, y, orient, mirror,
    /// health, disaster flag [, disaster], turn), ground and nature (cell count, then runs of
    /// (length, value)), hill pieces (count, then kind, w, h, x, y, orient, mirror); numbers are
    /// zigzag variable-length integers.
    /// </summary>
    public sealed class IslandGrid : Il2CppObjectBase
    {
        public Vector2Int size;
        public int[] ground, nature;
        public List<Building> buildings = new(), remains = new();
        public List<InnerCliff> innerCliffs = new();

        public IslandGrid(int side)
        {
            size = new Vector2Int(side, side);
            ground = new int[side * side];
            nature = Enumerable.Repeat(-1, side * side).ToArray();
        }

        public void RemoveInnerCliff(int index) => innerCliffs.RemoveAt(index);

        /// <summary>The game's placement test: the anchor must be on the grid and not on water (ground 0 or 1).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlaceBuilding(Building b)
        {
            if (b.x < 0 || b.y < 0 || b.x >= size.x || b.y >= size.y) return false;
            int g = ground[b.y * size.x + b.x];
            return g != 0 && g != 1;
        }

        public Il2CppStructArray<byte> ExportIsland()
        {
            var w = new Codes.Writer();
            foreach (var list in new[] { buildings, remains })
            {
                w.Int(list.Count);
                foreach (var b in list)
                {
                    w.Ints(b.typeId, b.x, b.y, b.orient, b.mirror, b.health);
                    w.Num(b.disaster == null ? 0UL : 1UL);
                    if (b.disaster != null) w.Num(b.disaster.Value);
                    w.Int(b.turn);
                }
            }
            w.Runs(ground);
            w.Runs(nature);
            w.Int(innerCliffs.Count);
            foreach (var c in innerCliffs) w.Ints(c.kind, c.w, c.h, c.x, c.y, c.orient, c.mirror);
            return new Il2CppStructArray<byte>(Codes.Deflate(w.Bytes.ToArray()));
        }

        /// <summary>
        /// Writes the code's ground and nature, then places its buildings one by one through
        /// CanPlaceBuilding: a refusal throws and leaves the island half written. The code's hill
        /// pieces are added to the ones already there.
        /// </summary>
        public void ImportIsland(Il2CppStructArray<byte> code)
        {
            var r = new Codes.Reader(Codes.Inflate(code.ToArray()));
            var lists = new List<Building>[2];
            for (int k = 0; k < 2; k++)
            {
                lists[k] = new List<Building>();
                for (int n = r.Count(); n > 0; n--)
                {
                    var b = new Building { typeId = r.Int(), x = r.Int(), y = r.Int(), orient = r.Int(), mirror = r.Int(), health = r.Int() };
                    if (r.Num() != 0) b.disaster = r.Num();
                    b.turn = r.Int();
                    b.type = BuildingType.Find(b.typeId);
                    lists[k].Add(b);
                }
            }
            int[] g = r.Runs(), nat = r.Runs();
            int cells = size.x * size.y;
            if (g.Length != cells || nat.Length != cells) throw new FormatException($"island has {g.Length} cells, the grid {cells}");
            var cliffs = new List<InnerCliff>();
            for (int n = r.Count(); n > 0; n--)
                cliffs.Add(new InnerCliff { kind = r.Int(), w = r.Int(), h = r.Int(), x = r.Int(), y = r.Int(), orient = r.Int(), mirror = r.Int() });

            ground = g;
            nature = nat;
            buildings.Clear();
            remains.Clear();
            foreach (var b in lists[0])
            {
                if (!CanPlaceBuilding(b))
                    throw new InvalidOperationException($"IslandGrid.CanPlaceBuilding refused {b.type?.DisplayName ?? "#" + b.typeId} at {b.x},{b.y}\n  at ImportIsland");
                buildings.Add(b);
            }
            remains.AddRange(lists[1]);
            innerCliffs.AddRange(cliffs);
        }

        /// <summary>A player's starting island: round land with a sand coast, a forest, a castle in the middle and a hill.</summary>
        public static IslandGrid Generate(int side)
        {
            var grid = new IslandGrid(side);
            int c = side / 2;
            double radius = side * 0.3;
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                {
                    double d = Math.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    grid.ground[y * side + x] = d <= radius - 1.5 ? 2 : d <= radius ? 3 : d <= radius + 2 ? 1 : 0;
                    if (d <= radius - 2 && x < c - 4 && y > c + 2) grid.nature[y * side + x] = 0;
                }
            grid.buildings.Add(new Building { typeId = 2, type = BuildingType.Find(2), x = c, y = c, health = 200 });
            int hx = c + 4, hy = c - 7;
            for (int y = hy; y < hy + 3; y++)
                for (int x = hx; x < hx + 3; x++) grid.ground[y * side + x] = 4;
            grid.innerCliffs.Add(new InnerCliff { kind = 0, w = 3, h = 3, x = hx, y = hy });
            return grid;
        }
    }

    /// <summary>The island codes' number format and compression.</summary>
    internal static class Codes
    {
        public static byte[] Deflate(byte[] raw)
        {
            using var o = new MemoryStream();
            using (var d = new DeflateStream(o, CompressionLevel.Fastest, true)) d.Write(raw);
            return o.ToArray();
        }

        public static byte[] Inflate(byte[] code)
        {
            using var d = new DeflateStream(new MemoryStream(code), CompressionMode.Decompress);
            using var o = new MemoryStream();
            d.CopyTo(o);
            return o.ToArray();
        }

        public sealed class Writer
        {
            public readonly List<byte> Bytes = new();

            /// <summary>0..240 in one byte; up to 2287 and 67823 with a header byte of 241..248 or 249; else 250..255 and 3..8 bytes, low first.</summary>
            public void Num(ulong v)
            {
                if (v <= 240) { Bytes.Add((byte)v); return; }
                if (v <= 2287) { Bytes.Add((byte)(241 + (v - 240) / 256)); Bytes.Add((byte)((v - 240) % 256)); return; }
                if (v <= 67823) { Bytes.Add(249); Bytes.Add((byte)((v - 2288) >> 8)); Bytes.Add((byte)(v - 2288)); return; }
                int len = 3;
                while (len < 8 && v >> (8 * len) != 0) len++;
                Bytes.Add((byte)(247 + len));
                for (int i = 0; i < len; i++) Bytes.Add((byte)(v >> (8 * i)));
            }

            public void Int(int v) => Num(v < 0 ? (ulong)(-(long)v) * 2 - 1 : (ulong)v * 2);
            public void Ints(params int[] vs) { foreach (int v in vs) Int(v); }

            public void Runs(int[] cells)
            {
                Int(cells.Length);
                for (int i = 0, j; i < cells.Length; i = j)
                {
                    for (j = i; j < cells.Length && cells[j] == cells[i]; j++) { }
                    Ints(j - i, cells[i]);
                }
            }
        }

        public sealed class Reader(byte[] data)
        {
            private int _at;
            private byte Next() => _at < data.Length ? data[_at++] : throw new FormatException("the island code ends early");

            public ulong Num()
            {
                int h = Next();
                if (h <= 240) return (ulong)h;
                if (h <= 248) return 240 + (ulong)(h - 241) * 256 + Next();
                if (h == 249) { ulong hi = Next(); return 2288 + (hi << 8) + Next(); }
                ulong v = 0;
                for (int i = 0; i < h - 247; i++) v |= (ulong)Next() << (8 * i);
                return v;
            }

            public int Int() { ulong z = Num(); return (z & 1) == 0 ? (int)(z >> 1) : -(int)((z + 1) >> 1); }

            public int Count() { int n = Int(); return n >= 0 && n <= 100_000 ? n : throw new FormatException("bad count " + n); }

            public int[] Runs()
            {
                int n = Int();
                if (n < 0 || n > 4_000_000) throw new FormatException("bad cell count " + n);
                var cells = new int[n];
                for (int i = 0; i < n;)
                {
                    int run = Int(), v = Int();
                    if (run <= 0 || run > n - i) throw new FormatException("bad run " + run);
                    while (run-- > 0) cells[i++] = v;
                }
                return cells;
            }
        }
    }

    public sealed class PlayerIsland : Il2CppObjectBase
    {
        public IslandGrid grid = null!;
    }

    public sealed class Player : Il2CppObjectBase
    {
        public string name = "";
        public bool isLocal;
        public PlayerIsland island = null!;
    }

    /// <summary>The match in progress, if any. The host starts and ends it.</summary>
    public static class Match
    {
        public const int IslandSide = 49;
        private static readonly List<Player> _players = new();
        private static string[] _names = [];

        public static IReadOnlyList<Player> Players => _players;
        public static bool Running { get; private set; }
        public static event Action? Started, Ended, WasReset;

        /// <summary>Starts a match; the first name is the local player. Each gets a new island.</summary>
        public static void Start(params string[] names)
        {
            _names = names;
            _players.Clear();
            for (int i = 0; i < names.Length; i++)
                _players.Add(new Player { name = names[i], isLocal = i == 0, island = new PlayerIsland { grid = IslandGrid.Generate(IslandSide) } });
            Running = true;
            Started?.Invoke();
        }

        public static void End()
        {
            if (!Running) return;
            Running = false;
            _players.Clear();
            Ended?.Invoke();
        }

        /// <summary>Starts the same match over: the same players, new objects and new islands.</summary>
        public static void Reset()
        {
            Running = false;
            _players.Clear();
            WasReset?.Invoke();
            Start(_names);
        }
    }

    /// <summary>The game's language (a two-letter code).</summary>
    public static class Localization
    {
        private static string _language = "en";
        public static event Action? Changed;
        public static string Language
        {
            get => _language;
            set { if (value == _language) return; _language = value; Changed?.Invoke(); }
        }
    }
}

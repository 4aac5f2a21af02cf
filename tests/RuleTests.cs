using MelsaNex.IslandTools;
using MelsaNex.UiKit.Custom;
using UnityEngine;
using Xunit;

namespace IslandTools.Tests;

/// <summary>The rules the jobs rest on, through the model, the code, Islands and MapView.</summary>
public class RuleTests : HostTest
{
    /// <summary>A model holding a blank island of this side, all of one ground.</summary>
    private static EditorModel Model(int side, int ground = 0)
    {
        var m = new EditorModel();
        m.Load(IslandData.Blank(side));
        Array.Fill(m.Data!.Ground, ground);
        return m;
    }

    private static void Set(EditorModel m, int x, int y, int ground) => m.Data!.Ground[m.Cell(x, y)] = ground;

    private static int Count(EditorModel m, Func<int, bool> ground) => m.Data!.Ground.Count(ground);

    // Each row is a boundary of the number forms: a disaster id, the int zigzagged to it, its bytes.
    [Theory]
    [InlineData(0UL, 0, new byte[] { 0 })]
    [InlineData(240UL, 120, new byte[] { 240 })]
    [InlineData(241UL, -121, new byte[] { 241, 1 })]
    [InlineData(2287UL, -1144, new byte[] { 248, 255 })]
    [InlineData(2288UL, 1144, new byte[] { 249, 0, 0 })]
    [InlineData(2544UL, 1272, new byte[] { 249, 1, 0 })]
    [InlineData(67823UL, -33912, new byte[] { 249, 255, 255 })]
    [InlineData(67824UL, 33912, new byte[] { 250, 0xF0, 0x08, 0x01 })]
    [InlineData(1UL << 40, int.MaxValue, new byte[] { 251, 0xFE, 255, 255, 255 })]
    [InlineData(ulong.MaxValue, int.MinValue, new byte[] { 251, 255, 255, 255, 255 })]
    public void NumbersKeepTheirFormAndRoundTrip(ulong id, int v, byte[] form)
    {
        var one = new IslandData { Cliffs = { new IslandCliff { Kind = v } } };
        Assert.Equal(new byte[] { 0, 0, 0, 0, 2 }.Concat(form).Concat(new byte[6]), one.Encode());
        var back = IslandData.Parse([.. one.Encode(), 9, 9]); // bytes past the end are counted
        Assert.Equal((v, 2), (back.Cliffs[0].Kind, back.TrailingBytes));
        var d = IslandData.Blank(2);
        d.Ground[3] = v;
        d.Buildings.Add(new IslandBuilding { Type = v, X = v, Y = v, Orient = v, Mirror = v, Health = v, Disaster = id, Turn = v });
        d.Cliffs.Add(new IslandCliff { Kind = v, W = v, H = v, X = v, Y = v, Orient = v, Mirror = v });
        Assert.Equal(d.Encode(), IslandCodec.FromCodeBytes(IslandCodec.ToCodeBytes(d)).Encode());
    }

    [Theory]
    [InlineData(new byte[0])] // nothing
    [InlineData(new byte[] { 2, 0 })] // one building, cut short
    [InlineData(new byte[] { 1, 0, 0, 0, 0 })] // building count -1
    [InlineData(new byte[] { 0, 0, 3 })] // tile count -2
    [InlineData(new byte[] { 0, 0, 4, 6, 2 })] // a run of 3 in 2 cells
    [InlineData(new byte[] { 0, 0, 4, 0, 2 })] // a run of 0
    [InlineData(new byte[] { 0, 0, 0, 0, 1 })] // cliff count -1
    [InlineData(new byte[] { 0, 0, 0, 0, 2, 0 })] // one cliff, cut short
    [InlineData(new byte[] { 252, 0, 0, 0, 0, 1 })] // 2^31
    [InlineData(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 0 })] // -2^63
    public void CorruptDataThrows(byte[] raw) => Assert.Throws<FormatException>(() => IslandData.Parse(raw));

    // Every cell holds a building, a ruin and a 3x3 hill (kept if its X,Y is).
    [Theory]
    [InlineData(20, 30, 5)] // centred
    [InlineData(30, 20, -5)] // cut
    [InlineData(4, 7, 1)] // odd: the extra row on the far side
    [InlineData(7, 4, -1)]
    public void FittedCentresOrCrops(int from, int to, int shift)
    {
        var d = IslandData.Blank(from);
        for (int i = 0; i < from * from; i++)
        {
            d.Ground[i] = i + 1;
            d.Nature[i] = i;
            var b = new IslandBuilding { X = i % from, Y = i / from, Health = i + 1 };
            d.Buildings.Add(b);
            d.Remains.Add(b.Clone());
            d.Cliffs.Add(new IslandCliff { X = i % from, Y = i / from, W = 3, H = 3, Kind = i + 1 });
        }
        var r = d.Fitted(to, out int dropped);
        int kept = 0;
        for (int i = 0; i < to * to; i++)
        {
            int ox = i % to - shift, oy = i / to - shift, o = oy * from + ox;
            bool had = ox >= 0 && oy >= 0 && ox < from && oy < from;
            if (had) kept++;
            Assert.Equal(had ? (o + 1, o) : (0, -1), (r.Ground[i], r.Nature[i]));
        }
        Assert.Equal(3 * (from * from - kept), dropped);
        Assert.Equal(kept, r.Buildings.Count);
        Assert.All(r.Buildings.Concat(r.Remains), b => Assert.Equal(b.Health, r.Ground[b.Y * to + b.X]));
        Assert.All(r.Cliffs, c => Assert.Equal(c.Kind, r.Ground[c.Y * to + c.X]));
        Assert.Equal(0, d.Buildings[0].X); // the source stays
    }

    // Ground 2 on a 16-side island with a sand wall at x 8: how many cells become 2, and one that
    // must. sym: 1 SymX, 2 SymY. Shapes are dragged to (15,0) first.
    [Theory]
    [InlineData(0, 2, true, 0, 5, 5, 5, 5, 5, 5, 6)] // BrushSize 2: a plus
    [InlineData(0, 3, true, 0, 5, 5, 5, 5, 21, 7, 6)] // 3: (2,1) in, (2,2) out
    [InlineData(0, 1, true, 3, 2, 3, 2, 3, 4, 13, 12)] // four stamps
    [InlineData(1, 1, true, 0, 2, 2, 7, 4, 6, 7, 4)] // a line, both ends
    [InlineData(3, 1, true, 0, 2, 2, 5, 3, 16, 5, 5)] // a square of the longer span
    [InlineData(2, 3, true, 0, 2, 2, 5, 5, 16, 3, 3)] // filled: the brush adds nothing
    [InlineData(2, 1, false, 0, 2, 2, 5, 5, 12, 5, 2)] // outline
    [InlineData(2, 2, false, 0, 2, 2, 5, 5, 32, 6, 3)] // outline, widened by the brush
    [InlineData(4, 2, false, 0, 12, 11, 14, 13, 28, 12, 14)] // circle: radius 2.83 is 3; 2 thick
    [InlineData(6, 3, true, 1, 0, 0, 0, 0, 128, 7, 15)] // fill: to the wall, a cell a step
    public void PaintsCells(int tool, int size, bool fill, int sym, int x0, int y0, int x1, int y1, int count, int px, int py)
    {
        var m = Model(16);
        for (int y = 0; y < 16; y++) Set(m, 8, y, 3);
        (m.Tool, m.BrushSize, m.FillShapes, m.SymX, m.SymY) = ((EditTool)tool, size, fill, (sym & 1) != 0, (sym & 2) != 0);
        m.PointerDown(x0, y0);
        if (tool is >= 1 and <= 5) { m.PointerDrag(15, 0); m.PointerDrag(x1, y1); }
        m.PointerUp();
        Assert.Equal(count, Count(m, g => g == 2));
        Assert.Equal(2, m.Data!.Ground[m.Cell(px, py)]);
        Assert.Equal(16, Count(m, g => g == 3)); // the detour left no trail
    }

    // A 3x3 square of grass on a 7-side island, the ground brush 5.
    [Theory]
    [InlineData("grow", 0, 21, 1, 3, 5)]
    [InlineData("grow", 1, 21, 1, 3, 2)] // off the ground layer: grass
    [InlineData("outline", 0, 9, 2, 2, 5)]
    [InlineData("outline", 1, 9, 2, 2, 3)] // ... and sand
    [InlineData("shrink", 0, 1, 2, 2, 0)]
    public void MorphMovesTheCoastByOne(string mode, int layer, int land, int x, int y, int ground)
    {
        var m = Model(7);
        for (int i = 2; i <= 4; i++) for (int j = 2; j <= 4; j++) Set(m, i, j, 2);
        (m.GroundBrush, m.Layer) = (5, (EditLayer)layer);
        m.Morph(mode);
        Assert.Equal(land, Count(m, g => g > 1));
        Assert.Equal((ground, 2), (m.Data!.Ground[m.Cell(x, y)], m.Data.Ground[m.Cell(3, 3)]));
        m.Undo();
        Assert.Equal(9, Count(m, g => g > 1));
    }

    // A 3x3 hill clicked at (4,4) on grass with something on its far corner (6,6), or at (8,8).
    [Theory]
    [InlineData(6, -1, false, 4, "hill.needLand")] // dirt, as water
    [InlineData(2, 18, false, 4, "hill.building")]
    [InlineData(4, -1, true, 4, "hill.covered")]
    [InlineData(2, -1, false, 8, "hill.noFit")]
    public void HillRefusalsChangeNothing(int ground, int building, bool hill, int at, string key)
    {
        var m = Model(10, 2);
        m.Layer = EditLayer.Hills;
        Set(m, 6, 6, ground);
        if (building >= 0) m.Data!.Buildings.Add(new IslandBuilding { Type = building, X = 6, Y = 6 });
        if (hill) m.Data!.Cliffs.Add(new IslandCliff { Kind = 1, W = 1, H = 1, X = 6, Y = 6 });
        int cliffs = m.Data!.Cliffs.Count;
        m.PointerDown(at, at);
        Assert.Equal(Tx.T(key, 6, 6, EditorModel.GroundNames[ground].ToLowerInvariant()), m.HillMessage);
        Assert.Equal((cliffs, 2, false), (m.Data.Cliffs.Count, m.Data.Ground[m.Cell(at, at)], m.CanUndo));
    }

    [Fact]
    public void RemovingAHillKeepsGroundAnotherCovers()
    {
        var m = Model(10, 2);
        m.Layer = EditLayer.Hills;
        m.PointerDown(2, 2); // a 3x3 hill on 2..4
        var other = new IslandCliff { Kind = 0, W = 2, H = 2, X = 4, Y = 4 };
        m.Data!.Cliffs.Add(other);
        Set(m, 5, 4, 4); Set(m, 4, 5, 4); Set(m, 5, 5, 4);
        m.RightClick(3, 3);
        Assert.Same(other, Assert.Single(m.Data.Cliffs));
        Assert.Equal((4, 0), (Count(m, g => g == 4), m.InvisibleHillTiles()));
    }

    [Theory]
    [InlineData(2, 1, 1)] // a row of two: the 1x2 piece turned once
    [InlineData(4, 3, 3)] // a 3x3, a 1x2 and a 1x1
    public void MakeHillsVisibleCoversEachTileOnce(int w, int h, int pieces)
    {
        var m = Model(10, 2);
        for (int x = 3; x < 3 + w; x++) for (int y = 3; y < 3 + h; y++) Set(m, x, y, 4);
        Assert.Equal(pieces, m.MakeHillsVisible());
        Assert.Equal(pieces, m.Data!.Cliffs.Count);
        Assert.Empty(m.Check()); // on hill ground, no overlaps, none left
    }

    [Fact]
    public void CheckNamesEachRule()
    {
        var m = Model(12, 2);
        var d = m.Data!;
        void B(int type, int x, int y) => d.Buildings.Add(new IslandBuilding { Type = type, X = x, Y = y });
        void C(int w, int x, int y) => d.Cliffs.Add(new IslandCliff { Kind = w == 1 ? 1 : 0, W = w, H = w, X = x, Y = y });
        B(11, 0, 5); // a House reaching off the island
        B(18, 2, 2); d.Nature[m.Cell(2, 2)] = 0; // a Wall on forest
        B(18, 3, 3); Set(m, 3, 3, 1); // ... in water
        B(21, 8, 2); Set(m, 8, 2, 0); Set(m, 8, 3, 0); // a Fishing Ship may be
        B(18, 5, 5); Set(m, 5, 5, 4); // ... on bare hill ground
        B(18, 6, 6); B(5, 6, 5); // a Cottage over a Wall
        B(99, 9, 9); B(99, 10, 10); // an unknown type, twice
        C(1, 1, 9); // a hill on grass
        C(2, 3, 9); C(1, 4, 10); // a hill on a hill
        for (int i = 0; i < 4; i++) Set(m, 3 + i % 2, 9 + i / 2, 4);
        string h1 = Tx.T("check.hill", 1, 1);
        Assert.Equal(new[]
        {
            Tx.T("check.outside", "House", 0, 5),
            Tx.T("check.nature", "Wall", 2, 2, 2, 2),
            Tx.T("check.water", "Wall", 3, 3, 3, 3),
            Tx.T("check.onHill", "Wall", 5, 5, 5, 5),
            Tx.T("check.overlapsBuilding", "Cottage", 6, 5, "Wall", 6, 6),
            Tx.T("check.unknownBuilding", 99, 2),
            Tx.T("check.notHillGround", h1, 1, 9, 1, 9, EditorModel.GroundNames[2].ToLowerInvariant()),
            Tx.T("check.overlapHill", h1, 4, 10, 4, 10),
            Tx.T("check.invisible", 1),
        }, m.Check());
        Assert.Equal((7, 1), (m.Problems.Count, m.Notes));
    }

    // A Cottage and a 1x2 hill at (5,5) cover it and (5,6); turned and mirrored, (x,y).
    [Theory]
    [InlineData(0, 0, 5, 6)]
    [InlineData(1, 0, 4, 5)]
    [InlineData(-2, 0, 5, 4)] // -2 is turn 2
    [InlineData(3, 0, 6, 5)]
    [InlineData(5, 1, 6, 5)] // 5 is turn 1, then mirrored
    public void FootprintsTurnAndMirror(int orient, int mirror, int x, int y)
    {
        var m = new EditorModel();
        var cells = new[] { (5, 5), (x, y) };
        Assert.Equal(cells, m.Footprint(5, 5, 5, orient, mirror));
        Assert.Equal(cells.OrderBy(c => (c.Item2, c.Item1)), m.CliffFootprint(1, 2, 5, 5, orient, mirror));
    }

    [Fact]
    public void BuildingTablesAndHealth()
    {
        var builtIn = new EditorModel().Table;
        var castle = builtIn.Get(2)!;
        Assert.Equal((24, "Castle", 1, 200, 16), (builtIn.ById.Count, castle.Name, castle.Tier, castle.Hp, castle.Shape.Length));
        Assert.Equal("#99", builtIn.NameOf(99));
        Assert.Throws<FormatException>(() => BuildingTable.Parse("7 Farm | hp=15 | []"));

        Buildings.Refresh();
        var game = Buildings.Table;
        Buildings.Refresh();
        Assert.Same(game, Buildings.Table); // compared by identity
        Assert.True(game.Get(24)!.FromMod);
        Assert.Equal(castle.Shape, game.Get(2)!.Shape);

        var m = Model(10, 2);
        m.Table = game;
        Assert.Equal(new[] { (3, 4) }, m.Footprint(24, 3, 4, 1, 1)); // a mod's type
        Assert.Equal(new[] { 200, 7, 100, 100 }, new[] { (2, 0), (2, 7), (24, 0), (99, 0) }
            .Select(t => { (m.BType, m.BHealth) = t; return m.CurrentBuilding(0, 0).hp; }));
        m.Data!.Buildings.AddRange(new[] { 2, 24, 99 }.Select(t => new IslandBuilding { Type = t, Health = 9 }));
        m.SetAllHpToDefault();
        Assert.Equal(new[] { 200, 9, 9 }, m.Data.Buildings.Select(b => b.Health));
    }

    [Fact]
    public void ApplyAtTheSameSizeLeavesOutUnknownTypes()
    {
        var p = Islands.Players[1];
        var d = IslandOf(1);
        d.Buildings.Add(new IslandBuilding { Type = 99, X = 20, Y = 20 });
        d.Remains.AddRange([new IslandBuilding { Type = 99 }, new IslandBuilding { Type = 2 }]);
        Assert.True(Islands.Import(p, IslandCodec.ToCodeBytes(d), out string msg));
        Assert.Equal(Tx.T("apply.done", p.Name) + Tx.T("fit.unknownBuildings", 2) + ".", msg);
        var now = IslandOf(1);
        Assert.Equal((2, 2), (now.Buildings.Single().Type, now.Remains.Single().Type));
    }

    [Fact]
    public void ApplyOfACodeThatDoesNotDecodePutsTheIslandBack()
    {
        var before = IslandOf(1).Encode();
        Assert.False(Islands.Import(Islands.Players[1], [1, 2, 3], out string msg));
        Assert.EndsWith(" " + Tx.T("apply.restored"), msg);
        Assert.DoesNotContain(Tx.T("apply.refused"), msg); // rejected, not refused
        Assert.Equal(before, IslandOf(1).Encode());
    }

    // A 21-side island fits the 600-pixel map at 28 pixels a tile, 6 in. Each pixel must show the
    // tile TileAt names, after a zoom about (137,411), a pan, and a new fit.
    [Theory]
    [InlineData(false, 0f, 0f, 0f, false)]
    [InlineData(true, 0f, 0f, 0f, false)]
    [InlineData(true, 2f, -33.4f, 17.6f, false)]
    [InlineData(false, -1f, 5.5f, -250.25f, false)]
    [InlineData(true, 3f, 40f, 40f, true)]
    public void TileAtFindsTheTileDrawnThere(bool yUp, float zoom, float panX, float panY, bool refit)
    {
        var m = Model(21);
        for (int i = 0; i < 441; i++) m.Data!.Ground[i] = (i % 21 + 3 * (i / 21)) % 7; // neighbours differ
        var map = new UiImage();
        MapView.Release();
        try
        {
            MapView.Render(m, yUp);
            MapView.Zoom(zoom, new Vector2(137, 411));
            MapView.Pan(new Vector2(panX, panY));
            if (refit) MapView.Fit();
            if (zoom == 0 || refit)
            {
                // The bottom-left pixel lies in the margin.
                MapView.TileAt(new Vector2(0, 599), yUp, false, out int x, out int y);
                Assert.Equal((-1, yUp ? -1 : 21), (x, y));
                MapView.TileAt(new Vector2(0, 599), yUp, true, out x, out y);
                Assert.Equal((0, yUp ? 0 : 20), (x, y));
            }
            MapView.Render(m, yUp);
            MapView.Upload(null, default, 0f, 21, yUp, map);
            var px = map.Texture!.GetPixels32();
            var g = EditorWindow.GroundColors;
            int wrong = 0;
            for (int i = 0; i < px.Length; i++)
            {
                MapView.TileAt(new Vector2(i % 600, 599 - i / 600), yUp, false, out int tx, out int ty);
                if (m.InBounds(tx, ty) ? !px[i].Equals(g[m.Data!.Ground[m.Cell(tx, ty)]]) : g.Contains(px[i])) wrong++;
            }
            Assert.Equal(0, wrong);
        }
        finally { MapView.Release(); }
    }
}

using MelsaNex.IslandTools;
using UnityEngine;
using Xunit;
using Kit = MelsaNex.UiKit.UiKit;
using static MelsaNex.UiKit.Custom.UiPointerKind;

namespace IslandTools.Tests;

/// <summary>
/// The editor's jobs through its buttons, its hot keys and pointer events on its map, on the local
/// player's island ("You"; side 49, Castle at 24,24, a 3x3 hill at 28,17, forest at x &lt; 20, y &gt; 26).
/// </summary>
public class EditorTests : HostTest
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ApplyToMineSendsTheEditOrPutsTheOldIslandBack(bool bypass)
    {
        Options.BypassPlacement.Value = bypass;
        byte[] old = Islands.Export(Islands.Players[0]);
        var d = IslandOf(0);
        d.Buildings.Add(new IslandBuilding { Type = 6, X = 24, Y = 9, Health = 50 });   // a Dock, its anchor on water
        Click("bar.editor");
        Paste(d);
        Click("layer.0");
        Click("tool.0");
        Click("ground.5");
        Tap(5, 5);
        Click("editor.applyMine");
        var now = IslandOf(0);
        if (bypass)
        {
            Assert.Contains(Tx.T("apply.done", Islands.Players[0].Name) + " (" + Tx.T("apply.allowed", 1) + ").", Screen);
            Assert.Equal(5, now.Ground[At(5, 5)]);
            Assert.Contains(now.Buildings, b => b.Type == 6);
            Assert.Single(now.Cliffs);      // the old hill made way for the island's own
        }
        else
        {
            Assert.Contains(Tx.T("apply.refused") + " " + Tx.T("apply.restored"), Screen);
            Assert.Equal(old, Islands.Export(Islands.Players[0]));
        }
    }

    [Theory]
    [InlineData(49, 2, 1)]      // the match's size: only what the game lacks is left out
    [InlineData(21, 0, 15)]     // centred, water around it
    [InlineData(61, 2, -1)]     // cut: six rows and columns off each side, the Cottage with them
    public void ApplyFitsTheIslandToTheMatch(int side, int groundAt13, int cottageAt)
    {
        int c = side / 2;
        var d = IslandData.Blank(side);
        Array.Fill(d.Ground, 2);
        d.Ground[(c + 3) * side + c] = 4;
        d.Cliffs.Add(new IslandCliff { Kind = 5, W = 1, H = 1, X = c, Y = c + 3 });       // a kind the game lacks
        d.Buildings.Add(new IslandBuilding { Type = 11, X = c, Y = c, Health = 15 });     // a House in the middle
        d.Buildings.Add(new IslandBuilding { Type = 99, X = c + 2, Y = c });              // a type the game lacks
        d.Buildings.Add(new IslandBuilding { Type = 5, X = 1, Y = 1, Health = 10 });      // a Cottage near the corner
        Click("bar.editor");
        Paste(d);
        Click("editor.applyMine");
        string fit = side == 49 ? "" : Tx.T("fit.placed", side, 49) + (side > 49 ? Tx.T("fit.dropped", 1) : "") + ")";
        Assert.Contains(Tx.T("fit.unknownHills", 1) + Tx.T("fit.unknownBuildings", 1) + fit + ".", Screen);
        var g = IslandOf(0);
        var expected = new List<(int, int, int)> { (11, 24, 24) };
        if (cottageAt >= 0) expected.Add((5, cottageAt, cottageAt));
        Assert.Equal(expected, g.Buildings.Select(b => (b.Type, b.X, b.Y)));
        Assert.Empty(g.Cliffs);
        Assert.Equal(groundAt13, g.Ground[At(13, 13)]);
    }

    [Theory]
    [InlineData("not an island!", "clipboard.notCode")]
    [InlineData("AAAA", "editor.badCode")]
    public void NewBlankCopyAndPaste(string bad, string why)
    {
        OpenMine();
        Click("editor.copy");
        string mine = GUIUtility.systemCopyBuffer;
        Click("editor.newBlank");
        Assert.Contains(Tx.T("editor.blank"), Screen);
        Assert.Equal(new int[49 * 49], Ed.Ground);
        string blank = Code;
        GUIUtility.systemCopyBuffer = bad;
        Click("editor.paste");
        Assert.Contains(Tx.T(why, ""), Screen);
        Assert.Equal(blank, Code);
        GUIUtility.systemCopyBuffer = mine;
        Click("editor.paste");
        Assert.Equal(IslandOf(0).Encode(), Ed.Encode());
    }

    [Theory]
    [InlineData(8, 2, 8)]       // the line follows the pointer: the first drag's cells are put back
    [InlineData(-3, 0, 2)]      // off the island the drag stays in the edge column
    public void LineDragPaintsItsCellsAndRightClickPicksTheBrush(int toX, int fromX, int tillX)
    {
        OpenMine();
        Paint("tool.1", "ground.5");
        var before = Ed.Ground;
        Map(Down, 2, 3);
        Map(Drag, 8, 9);
        Map(Drag, toX, 3);
        Map(Up, toX, 3);
        var after = Ed.Ground;
        Assert.Equal(Enumerable.Range(fromX, tillX - fromX + 1).Select(x => At(x, 3)), Enumerable.Range(0, after.Length).Where(i => after[i] != before[i]));
        Assert.Equal(5, after[At(fromX, 3)]);
        Tap(24, 20, 1);         // grass
        Assert.Contains($"[{Tx.T("ground.2")}]*", Screen);
    }

    [Theory]    // a Lumber Camp at 20,20: its far tile (-2, 1) turned and mirrored
    [InlineData(0, false, 18, 21)]
    [InlineData(1, false, 19, 18)]
    [InlineData(1, true, 21, 18)]
    [InlineData(2, false, 22, 19)]
    [InlineData(3, true, 19, 22)]
    public void BuildingsLayerPlacesTurnedPiecesAndRemovesThem(int orient, bool mirror, int farX, int farY)
    {
        OpenMine();
        Piece(12, orient, mirror);
        Tap(20, 20);
        var b = Ed.Buildings[^1];
        Assert.Equal((12, 20, 20, orient, mirror ? 1 : 0), (b.Type, b.X, b.Y, b.Orient, b.Mirror));
        Tap(farX, farY, 1);
        Assert.Single(Ed.Buildings);
        Tap(20, 20);
        Tap(farX, farY);
        Assert.Single(Ed.Buildings);
    }

    [Fact]
    public void HillsLayerPlacesRefusesRemovesAndCoversBareHillGround()
    {
        var d = IslandOf(0);
        d.Cliffs.Clear();       // its hill ground is bare now
        d.Ground[At(10, 20)] = 4;
        Click("bar.editor");
        Paste(d);
        Click("layer.3");
        Click("hill.h22");
        Turn(0, false);
        Tap(20, 20);
        Assert.Equal(4, Ed.Ground[At(21, 21)]);
        Assert.Contains(Ed.Cliffs, c => (c.X, c.Y, c.W, c.H) == (20, 20, 2, 2));
        Tap(5, 5);
        Assert.Contains(Tx.T("hill.needLand", 5, 5, Tx.T("ground.0").ToLowerInvariant()), Screen);
        Assert.Single(Ed.Cliffs);
        Tap(21, 21);
        Assert.Empty(Ed.Cliffs);
        Assert.Equal(2, Ed.Ground[At(21, 21)]);
        Click("editor.hillsVisible");
        Assert.Contains(Tx.T("editor.hillsAdded", 2), Screen);
        Assert.Equal([(0, 3, 3, 28, 17), (1, 1, 1, 10, 20)], Ed.Cliffs.Select(c => (c.Kind, c.W, c.H, c.X, c.Y)));
    }

    [Fact]
    public void UndoAndRedoByButtonsAndKeysOnlyWhileOpen()
    {
        OpenMine();
        Click("layer.2");
        string mine = Code;
        Tap(20, 20);
        string placed = Code;
        Click("editor.undo");
        Assert.Equal(mine, Code);
        Click("editor.redo");
        Assert.Equal(placed, Code);
        Assert.Equal(1, Press("Ctrl+Z"));
        Assert.Equal(mine, Code);
        Assert.Equal(1, Press("Ctrl+Y"));
        Assert.Equal(placed, Code);
        Click("bar.editor");
        Assert.Equal(0, Press("Ctrl+Z") + Press("Ctrl+Y") + Press("R") + Press("T"));
        Assert.Equal(placed, Code);
    }

    [Fact]
    public void UndoKeepsTheLastSixtySteps()
    {
        OpenMine();
        Click("layer.2");
        for (int i = 0; i < 61; i++) Tap(20, 20);       // place, remove, place...
        for (int i = 0; i < 61; i++) Click("editor.undo");
        Assert.Equal(2, Ed.Buildings.Count);            // after the first step, not before it
    }

    [Fact]
    public void CheckListsThreeProblemsMarksThemAndTakesAModBuildingAsANote()
    {
        var d = IslandOf(0);
        d.Buildings.Add(new IslandBuilding { Type = 11, X = 0, Y = 0 });    // a House on water, reaching off twice
        d.Buildings.Add(new IslandBuilding { Type = 18, X = 5, Y = 10 });   // a Wall on water
        d.Buildings.Add(new IslandBuilding { Type = 24, X = 20, Y = 20 });  // the mod's Tavern
        Click("bar.editor");
        Paste(d);
        Click("editor.check");
        Assert.Contains(Tx.T("editor.checkBad", 4), Screen);
        Assert.Contains(Tx.T("check.water", Buildings.Table.NameOf(18), 5, 10, 5, 10) + "\n" + Tx.T("check.more", 1), Screen);
        Assert.True(Red(0, 0) && Red(5, 10));
        Assert.False(Red(6, 5));
        Click("layer.2");
        Tap(0, 0, 1);
        Tap(5, 10, 1);
        Click("editor.check");
        Assert.Contains(Tx.T("editor.checkGood"), Screen);
        Assert.Contains(Tx.T("check.modBuilding", Buildings.Table.NameOf(24), 1), Screen);
        Assert.False(Red(5, 10));
    }

    [Fact]
    public void ClearNatureUnderBuildingsAndDefaultHp()
    {
        var d = IslandOf(0);
        d.Buildings[0].Health = 7;                                                         // the Castle
        d.Buildings.Add(new IslandBuilding { Type = 11, X = 15, Y = 30, Health = 3 });     // a House in the forest
        d.Buildings.Add(new IslandBuilding { Type = 24, X = 20, Y = 20, Health = 9 });     // the Tavern: no default
        Click("bar.editor");
        Paste(d);
        Click("editor.clearNature");
        Assert.Contains(Tx.T("editor.natureCleared"), Screen);
        var n = Ed.Nature;
        Assert.Equal([-1, -1, -1, 0], new[] { n[At(15, 30)], n[At(14, 30)], n[At(15, 29)], n[At(13, 30)] });
        Click("editor.hpDefault");
        Assert.Contains(Tx.T("editor.hpDone"), Screen);
        Assert.Equal([200, 15, 9], Ed.Buildings.Select(b => b.Health));
    }

    [Theory]
    [InlineData(3, 0, 24)]      // a right click that jitters less than 4 pixels still removes the Castle
    [InlineData(40, 1, 20)]     // a right drag pans the map 40 pixels and removes nothing
    public void RightDragPansAndRightClickRemoves(int moved, int buildings, int tileX)
    {
        OpenMine();
        Click("layer.2");
        Kit.Pointer(Down, 296, 300, 1);     // tile 24,24, 2 pixels from its left side
        Kit.Pointer(Drag, 296 + moved, 300, 1);
        Kit.Pointer(Up, 296 + moved, 300, 1);
        Assert.Equal(buildings, Ed.Buildings.Count);
        Kit.Pointer(Move, 296, 300);
        Assert.Contains(Tx.T("tile.info", tileX, 24, ""), Screen);
    }

    [Fact]
    public void ZoomKeepsTheTileUnderThePointer()
    {
        OpenMine();
        Map(Move, 10, 30);
        Assert.True(Kit.Scroll(2));
        Map(Move, 10, 30);
        Assert.Contains(Tx.T("tile.info", 10, 30, ""), Screen);
        Map(Move, 24, 24);
        Assert.DoesNotContain(Tx.T("tile.info", 24, 24, ""), Screen);
    }

    [Fact]
    public void YUpOffCountsRowsFromTheTop()
    {
        OpenMine();
        Flip("editor.yUp");
        try
        {
            Map(Move, 10, 30);
            Assert.Contains(Tx.T("tile.info", 10, 18, ""), Screen);
        }
        finally { Flip("editor.yUp"); }
        Map(Move, 10, 30);
        Assert.Contains(Tx.T("tile.info", 10, 30, ""), Screen);
    }

    /// <summary>The editor's island now.</summary>
    private static IslandData Ed => IslandCodec.FromCodeBytes(EditorWindow.CurrentCode()!);

    private static string Code => Convert.ToBase64String(EditorWindow.CurrentCode()!);

    private static int At(int x, int y) => y * 49 + x;

    private static int Press(string keys) => MelsaNex.ModCore.ModCore.Hotkeys.Press(keys);

    /// <summary>A click on tile (x, y) of the map.</summary>
    private static void Tap(int x, int y, int button = 0)
    {
        Map(Down, x, y, button);
        Map(Up, x, y, button);
    }

    /// <summary>True when the map shows tile (x, y) marked as a problem.</summary>
    private static bool Red(int x, int y)
    {
        var p = Kit.Image!.Texture!.GetPixels32()[(12 * y + 12) * 600 + 12 * x + 12];
        return p.r > 200 && p.g < 80 && p.b < 80;
    }

    /// <summary>The Ground layer with this tool and ground, a one-tile brush and no mirroring.</summary>
    private static void Paint(string tool, string ground)
    {
        Click("layer.0");
        Click(tool);
        Click(ground);
        for (int i = 0; i < 8; i++) Kit.Click("-", 2);      // the brush size's (the first is the title bar's)
        foreach (var k in new[] { "editor.symX", "editor.symY" })
            if (Screen.Contains("[x] " + Tx.T(k))) Flip(k);
    }

    /// <summary>The Buildings layer with this building, turned and mirrored by the R and T keys.</summary>
    private static void Piece(int type, int orient, bool mirror)
    {
        Click("layer.2");
        for (int i = 0; i < 30 && !Screen.Contains($"{type}: {Buildings.Table.NameOf(type)}  [>]"); i++) Kit.Click(">");
        Turn(orient, mirror);
    }

    private static void Turn(int orient, bool mirror)
    {
        for (int i = 0; i < 4 && !Screen.Contains(Tx.T("editor.rotateN", orient)); i++) Press("R");
        if (Screen.Contains("[x] " + Tx.T("editor.mirrored")) != mirror) Press("T");
    }
}

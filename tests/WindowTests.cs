using DiceKingdoms.Game;
using MelsaNex.IslandTools;
using MelsaNex.UiKit.Native;
using UnityEngine;
using Xunit;
using Kit = MelsaNex.UiKit.UiKit;

namespace IslandTools.Tests;

/// <summary>The switch, the top-bar button, the settings block, the tutorial and the players.</summary>
public class WindowTests : HostTest
{
    /// <summary>The top bar's line of the screen.</summary>
    private static string Bar => Screen.Split('\n')[0];

    private static int WindowCount => Screen.Split('\n').Count(l => l.StartsWith("== "));

    /// <summary>A title as the screen shows it (the editor's may end in " *").</summary>
    private static string Title(string key) => "== " + Tx.T(key);

    /// <summary>Tile (x, y) of the map's texture, fitted as Map() assumes (texture row 0 at the bottom).</summary>
    private static Color32 Pixel(int x, int y) => Kit.Image!.Texture!.GetPixels32()[(11 + 12 * y) * 600 + 12 * x + 12];

    /// <summary>Clicks the settings block's three window buttons (its editor button is the nth "Island Editor").</summary>
    private static void OpenAll(int editor)
    {
        Click("settings.editor", editor);
        Click("settings.players");
        Click("settings.tutorial");
    }

    [Fact]
    public void SwitchGatesWindowsAndButton()
    {
        SetOn(false);
        OpenAll(1);
        Assert.Equal(0, WindowCount);
        Assert.DoesNotContain("[", Bar);
        SetOn(true);
        OpenAll(2);
        Assert.Equal(3, WindowCount);
        Assert.Contains($"[{Tx.T("bar.editor")}]", Bar);
        SetOn(false);
        Assert.Equal(0, WindowCount);
        Assert.DoesNotContain("[", Bar);
    }

    [Fact]
    public void TopBarButtonTogglesEditor()
    {
        Click("bar.editor");
        Assert.Contains(Title("editor.title"), Screen);
        Assert.EndsWith($"[{Tx.T("bar.editor")}]*", Bar);
        Click("bar.editor");
        Assert.Equal(0, WindowCount);
        Assert.EndsWith($"[{Tx.T("bar.editor")}]", Bar);
    }

    [Theory]
    [InlineData(false, false, true, false)]  // ShowButton off hides it
    [InlineData(false, true, false, false)]  // even with ButtonAlways
    [InlineData(true, false, false, false)]  // a match's end hides it
    [InlineData(true, true, false, true)]    // unless ButtonAlways
    public void ButtonRule(bool show, bool always, bool inMatch, bool shown)
    {
        if (!inMatch) Match.End();
        Options.ShowButton.Value = show;
        Options.ButtonAlways.Value = always;
        Assert.Equal(shown, Bar.Contains(Tx.T("bar.editor")));
        Match.End();
        Match.Start("You", "Ada", "Bo");
        Assert.Equal(show, Bar.Contains(Tx.T("bar.editor")));
    }

    [Fact]
    public void SettingsBlockOpensWritesFollows()
    {
        Localization.Language = "xx";
        Localization.Language = "yy";         // a second change must drop the second block, not the first again
        Assert.Single(Screen.Split('\n'), l => l.StartsWith("settings (") && l.EndsWith(Tx.T("settings.title")));
        Options.ShowButton.Value = false;     // elsewhere; it also hides the top bar's "Island Editor"
        Assert.Contains("[ ] " + Tx.T("settings.button"), Screen);
        OpenAll(1);
        foreach (var key in new[] { "editor.title", "players.title", "help.title" }) Assert.Contains(Title(key), Screen);
        Flip("settings.bypass");
        Assert.False(Options.BypassPlacement.Value);
        Assert.Contains("[ ] " + Tx.T("settings.bypass"), Screen);
        var block = Tx.Block(Kit.CreateScope("t"), () => new SettingsBlockSpec { Title = "Gone" });
        Localization.Language = "xx";
        block.Dispose();                      // takes out the block now in place, and no later one comes
        Localization.Language = "en";
        Assert.DoesNotContain("Gone", Screen);
    }

    [Theory]
    [InlineData("<>", 2)]              // Previous on the first page stays there
    [InlineData(">>>>>>>>><", 7)]      // Next on the last page stays there
    public void TutorialPagesClamp(string clicks, int page)
    {
        Click("settings.tutorial");
        foreach (char c in clicks) Click(c == '<' ? "help.previous" : "help.next");
        Assert.Contains($"{page}/8  {Tx.T($"help.t{page}")}", Screen);
        Assert.Contains(Tx.T($"help.p{page}").Split('\n')[0], Screen);
    }

    [Fact]
    public void LoadMineShowsPlayerSummaryAndMap()
    {
        Click("bar.editor");
        Click("editor.newBlank");
        Click("editor.loadMine");
        var d = IslandOf(0);
        int land = d.Ground.Count(g => g is not (0 or 1));
        Assert.Contains(Tx.T("editor.loaded", "You") + ": " + Tx.T("summary", d.Side, land, d.Buildings.Count, d.Cliffs.Count) + ".", Screen);
        var image = Kit.Image!;
        Assert.NotNull(image.Texture);
        Assert.Equal(((int)image.Size.x, (int)image.Size.y), (image.Texture.width, image.Texture.height));
        Assert.Equal(EditorWindow.BuildingColor(2), Pixel(24, 24));    // the castle
    }

    [Fact]
    public void EditorPlayersNextLoadApply()
    {
        Click("bar.editor");
        Click("editor.loadSelected");
        Assert.Contains(Tx.T("editor.noPlayer"), Screen);
        Click("editor.nextPlayer");
        Assert.Contains(Tx.T("editor.selected", "You"), Screen);
        Click("editor.nextPlayer");
        Assert.Contains(Tx.T("editor.selected", "Ada"), Screen);
        Click("editor.loadSelected");
        Assert.Contains(Tx.T("editor.loaded", "Ada") + ":", Screen);
        Click("editor.newBlank");
        Click("editor.applySelected");
        Assert.Contains(Tx.T("apply.done", "Ada") + ".", Screen);
        Assert.DoesNotContain(IslandOf(1).Ground, g => g > 1);
        Assert.Contains(IslandOf(0).Ground, g => g > 1);
    }

    [Theory]
    [InlineData("nnnn", "You")]   // Next wraps after the last player
    [InlineData("nnr", null)]     // a match reset drops the selection
    [InlineData("nne", null)]     // so does a match's end
    public void SelectionRules(string steps, string? name)
    {
        Click("bar.editor");
        foreach (char c in steps)
            if (c == 'n') Click("editor.nextPlayer");
            else if (c == 'r') Match.Reset();
            else Match.End();
        Assert.Contains(Tx.T("editor.selected", name ?? Tx.T("editor.pressNext")), Screen);
    }

    [Fact]
    public void PlayersWindowSelectLoadApply()
    {
        Click("bar.editor");
        Click("editor.newBlank");
        Click("settings.players");
        string you = "You " + Tx.T("players.you"), sel = " " + Tx.T("players.selected");
        foreach (var n in new[] { you, "Ada", "Bo" }) Assert.Contains($"{n}  [{Tx.T("players.select")}]", Screen);
        Click("players.select");
        Assert.Contains(you + sel, Screen);
        Click("players.select", 2);
        Assert.Contains("Ada" + sel, Screen);
        Assert.DoesNotContain(you + sel, Screen);
        Assert.Contains(Tx.T("editor.selected", "Ada"), Screen);
        Click("players.apply", 3);
        Assert.Contains(Tx.T("apply.done", "Bo") + ".", Screen);
        Click("players.load", 3);
        Assert.Contains(Tx.T("players.loaded", "Bo"), Screen);
        Assert.Contains(Tx.T("editor.loaded", "Bo") + ": " + Tx.T("summary", 49, 0, 0, 0), Screen);
        Match.End();
        Assert.Contains(Tx.T("players.none"), Screen);
        Match.Start("You", "Ada", "Bo");
        Assert.Contains($"Bo  [{Tx.T("players.select")}]", Screen);
    }
}

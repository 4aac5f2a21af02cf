using BepInEx.Configuration;
using DiceKingdoms.Game;
using MelsaNex.IslandTools;
using MelsaNex.UiKit.Custom;
using Xunit;
using Kit = MelsaNex.UiKit.UiKit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IslandTools.Tests;

/// <summary>
/// The plug-in loaded once, as the mod loader does, in a match of the game stand-in ("You", the
/// local player, "Ada" and "Bo"; the game also has a mod's building type, 24). Each test starts
/// with a new match, the options at their defaults, every window closed and the plug-in on.
/// </summary>
public abstract class HostTest
{
    private static readonly ConfigEntry<bool> Enabled;

    static HostTest()
    {
        Match.Start("You", "Ada", "Bo");
        BuildingType.Add(new BuildingType(24, "Tavern"));
        var plugin = new Plugin();
        plugin.Load();
        Enabled = plugin.Config.Bind("Mod", "Enabled", false, "");
    }

    protected HostTest()
    {
        SetOn(false);
        Options.ShowButton.Value = true;
        Options.ButtonAlways.Value = false;
        Options.BypassPlacement.Value = true;
        Localization.Language = "en";
        UnityEngine.GUIUtility.systemCopyBuffer = "";
        Match.End();
        Match.Start("You", "Ada", "Bo");
        SetOn(true);
    }

    protected static void SetOn(bool on) => Enabled.Value = on;

    /// <summary>All that is visible: top bar, settings blocks, open windows.</summary>
    protected static string Screen => Kit.Describe();

    /// <summary>Clicks the button whose text is this key's.</summary>
    protected static void Click(string key, int n = 1) => Assert.True(Kit.Click(Tx.T(key), n), "no button " + Tx.T(key));

    /// <summary>Flips the toggle whose label is this key's.</summary>
    protected static void Flip(string key) => Assert.True(Kit.Flip(Tx.T(key)), "no toggle " + Tx.T(key));

    /// <summary>
    /// A pointer event at the middle of tile (x, y) of a 49-side island as the editor first shows
    /// it: fitted into the 600 x 600 map at 12 pixels a tile, 6 pixels in, row 0 at the bottom.
    /// </summary>
    protected static void Map(UiPointerKind kind, int x, int y, int button = 0) =>
        Assert.True(Kit.Pointer(kind, 12 * x + 12, 588 - 12 * y, button), "no map");

    /// <summary>Opens the editor and loads the local player's island.</summary>
    protected static void OpenMine()
    {
        Click("bar.editor");
        Click("editor.loadMine");
    }

    /// <summary>A player's island as the game exports it now.</summary>
    internal static IslandData IslandOf(int player) => IslandCodec.FromCodeBytes(Islands.Export(Islands.Players[player]));

    /// <summary>Pastes this island into the open editor.</summary>
    internal static void Paste(IslandData d)
    {
        UnityEngine.GUIUtility.systemCopyBuffer = Convert.ToBase64String(IslandCodec.ToCodeBytes(d));
        Click("editor.paste");
    }
}

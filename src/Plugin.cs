/*
 * BepInEx entry point: Load reads the texts, binds the settings and registers the import placement
 * patch. It then hands a UiKit scope to the windows and the game settings and adds the editor
 * hotkeys. The final mod switch sets On and refreshes the windows whenever the user turns the
 * tools on or off.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using MelsaNex.ModCore.Tools;
using MelsaNex.UiKit;

namespace MelsaNex.IslandTools;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("MelsaNex.ModCore", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("MelsaNex.UiKit", BepInDependency.DependencyFlags.HardDependency)]
[BepInProcess("Dice-Kingdoms.exe")]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "org.melsanex.dicekingdoms.islandtools";
    public const string Name = "DiceKingdoms Island Tools";
    public const string Version = "1.0.2";

    internal static ManualLogSource Logger;
    internal static bool On;

    public override void Load()
    {
        Tx.Load();
        // Logger is set before the installs that log through it.
        Logger = Log;
        Options.Bind(Config);
        // The import guard's switch is registered on this patcher before Summary is called.
        var patcher = new Patcher(Guid, Log);
        ImportGuard.Install(patcher);
        patcher.Summary();
        Islands.Install();
        UiScope ui = UiKit.UiKit.CreateScope(Guid);
        Windows.Install(ui);
        EditorWindow.Install();
        PlayersWindow.Install();
        GameSettings.Install(ui);
        EditorKeys.Install(Config);
        ModCore.ModCore.Mods.Switch(Config, false, false, "Turns the island editor and the players window on or off.").WhenOn(
            () => { On = true; Windows.Refresh(); },
            () => { On = false; Windows.Refresh(); });
    }
}

/*
 * Registers a block on the game's Modding settings page. Its build callback adds buttons that
 * toggle the editor, players and tutorial windows, three checkboxes bound to config entries, and
 * an info line. Toggle writes each checkbox change back to its entry. When a row was created, it
 * also follows the entry's change event, so edits made elsewhere refresh the checkbox.
 */
using BepInEx.Configuration;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Native;

namespace MelsaNex.IslandTools;

/// <summary>The mod's slice of the game's own Settings window (Modding tab).</summary>
internal static class GameSettings
{
    internal static void Install(UiScope ui)
    {
        Tx.Block(ui, () => new SettingsBlockSpec
        {
            Id = "org.melsanex.dicekingdoms.islandtools.settings",
            Page = SettingsPage.Modding,
            Title = Tx.T("settings.title"),
            Order = 20,
            Build = block =>
            {
                block.AddButtons(Tx.T("settings.windows"),
                    (Tx.T("settings.editor"), EditorWindow.Toggle),
                    (Tx.T("settings.players"), PlayersWindow.Toggle),
                    (Tx.T("settings.tutorial"), HelpWindow.Toggle));
                Toggle(block, Tx.T("settings.button"), Options.ShowButton);
                Toggle(block, Tx.T("settings.buttonAlways"), Options.ButtonAlways);
                Toggle(block, Tx.T("settings.bypass"), Options.BypassPlacement);
                block.AddInfo(Tx.T("settings.bypassInfo"));
            }
        });
    }

    private static void Toggle(SettingsBlockHandle block, string label, ConfigEntry<bool> entry)
    {
        var row = block.AddToggle(label, entry.Value, v => entry.Value = v);
        // If no row came back, there is no control to keep in step, so no change handler is
        // attached.
        if (row == null) return;
        // Each call adds a handler that re-reads the entry, so the checkbox shows the stored value
        // even after the entry is changed outside this window.
        entry.SettingChanged += (_, _) => row.SetValue(entry.Value);
    }
}

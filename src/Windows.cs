using MelsaNex.UiKit;
using MelsaNex.UiKit.Native;

namespace MelsaNex.IslandTools;

/// <summary>
/// How the plug-in's on/off switch reaches the UI: the scope the windows open through, and the
/// editor's button in the game's top bar.
/// </summary>
internal static class Windows
{
    private static UiScope? _ui;
    private static TopBarButton? _button;

    /// <summary>The scope while the plug-in is on; null while it is off, so no window opens then.</summary>
    internal static UiScope? Ui => Plugin.On ? _ui : null;

    internal static void Install(UiScope ui)
    {
        _ui = ui;
        _button = ui.Native.TopBar.AddButton(Tx.T("bar.editor"), EditorWindow.Toggle);
        Options.ShowButton.SettingChanged += (_, _) => Refresh();
        Options.ButtonAlways.SettingChanged += (_, _) => Refresh();
        ModCore.ModCore.Match.Started += Refresh;
        ModCore.ModCore.Match.Ended += Refresh;
        Refresh();
    }

    /// <summary>Closes the windows while off; shows the button while on (during a match, or always with ButtonAlways), marked while the editor is open.</summary>
    internal static void Refresh()
    {
        if (!Plugin.On)
        {
            EditorWindow.Close();
            PlayersWindow.Close();
            HelpWindow.Close();
        }
        if (_button == null) return;
        _button.Visible = Plugin.On && Options.ShowButton.Value && (ModCore.ModCore.Match.InMatch || Options.ButtonAlways.Value);
        _button.Selected = EditorWindow.IsOpen;
    }
}

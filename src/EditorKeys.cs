using System;
using BepInEx.Configuration;
using DiceKingdoms.Game;
using MelsaNex.ModCore.Tools;
using MelsaNex.UiKit;

namespace MelsaNex.IslandTools;

/// <summary>Rebindable editor keys through ModCore's hotkey registry (R rotate, T mirror, Ctrl+Z / Ctrl+Y).</summary>
internal static class EditorKeys
{
    internal static void Install(ConfigFile config)
    {
        // Each key gets a condition that is true only while the editor window is open. The first
        // string is the key's setting name; the quoted key is its default binding.
        ModCore.ModCore.Hotkeys.Add(config, "editorRotate", "Editor: rotate", "R", EditorWindow.KeyRotate, () => EditorWindow.IsOpen);
        ModCore.ModCore.Hotkeys.Add(config, "editorMirror", "Editor: mirror", "T", EditorWindow.KeyMirror, () => EditorWindow.IsOpen);
        ModCore.ModCore.Hotkeys.Add(config, "editorUndo", "Editor: undo", "Ctrl+Z", EditorWindow.KeyUndo, () => EditorWindow.IsOpen);
        ModCore.ModCore.Hotkeys.Add(config, "editorRedo", "Editor: redo", "Ctrl+Y", EditorWindow.KeyRedo, () => EditorWindow.IsOpen);
    }
}

/// <summary>
/// Texts from texts.json, with optional {0} {1} placeholders; the key itself when a text
/// is missing or the file isn't there.
/// </summary>
internal static class Tx
{
    internal static ModCore.TextSet Set;

    /// <summary>
    /// Until Load runs, Set is null and every T call returns the key.
    /// </summary>
    internal static void Load() => Set = ModCore.ModCore.Texts.Load("texts.json", null);

    /// <summary>Text for a key (the key itself when the key or the file is missing).</summary>
    internal static string T(string key) => Set?.Get(key) ?? key;

    /// <summary>With {0} {1} ... placeholders filled in positionally.</summary>
    internal static string T(string key, params object[] values) => Set?.Get(key, values) ?? key;

    /// <summary>
    /// A settings block that re-reads its texts whenever the game's language changes: the old
    /// block goes and a fresh one from <paramref name="spec"/> goes in. Null when the scope is;
    /// disposing the result takes out the current block and stops following the language.
    /// </summary>
    internal static IDisposable Block(UiScope ui, Func<UiKit.Native.SettingsBlockSpec> spec)
    {
        if (ui == null) return null;
        var h = ui.Native.Settings.AddBlock(spec());
        // Each language change disposes the current block and adds a fresh one from spec.
        Action changed = () => { h?.Dispose(); h = ui.Native.Settings.AddBlock(spec()); };
        ModCore.ModCore.Texts.LanguageChanged += changed;
        return new Release(() => { ModCore.ModCore.Texts.LanguageChanged -= changed; h?.Dispose(); });
    }

    private sealed class Release(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}

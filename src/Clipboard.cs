using UnityEngine;

namespace MelsaNex.IslandTools;

/// <summary>The system clipboard, where island codes travel as Base64 text.</summary>
internal static class Clipboard
{
    /// <summary>The clipboard's code bytes; null, with the reason in <paramref name="why"/>, when it is empty or not Base64.</summary>
    internal static byte[]? ReadIslandCode(out string why)
    {
        string text = (GUIUtility.systemCopyBuffer ?? "").Trim();
        why = "";
        if (text.Length == 0) { why = Tx.T("clipboard.empty"); return null; }
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { why = Tx.T("clipboard.notCode"); return null; }
    }

    /// <summary>Puts text on the clipboard; false (and logged) when that fails.</summary>
    internal static bool SetText(string text)
    {
        try { GUIUtility.systemCopyBuffer = text; return true; }
        catch (Exception e) { Plugin.Logger.LogError("[clipboard] " + e.Message); return false; }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using DiceKingdoms.Game;
using MelsaNex.ModCore;

namespace MelsaNex.IslandTools;

/// <summary>
/// The players of the current match, the editor's selected one, and exporting and importing
/// a player's island through the game's own ExportIsland/ImportIsland.
/// </summary>
internal static class Islands
{
    internal static event Action Changed;
    internal static event Action SelectionChanged;
    internal static IReadOnlyList<MatchPlayer> Players => ModCore.ModCore.Players.All;
    internal static MatchPlayer Local => ModCore.ModCore.Players.Local;

    /// <summary>Clears the selection whenever a match ends or is reset.</summary>
    internal static void Install()
    {
        // The selection's object would linger into the next match; drop it with the match so a reused address can't masquerade as "still selected".
        ModCore.ModCore.Match.Ended += ClearSelection;
        ModCore.ModCore.Match.Reset += ClearSelection;
    }

    /// <summary>
    /// Fires SelectionChanged only when something was selected.
    /// </summary>
    private static void ClearSelection() { if (_selected == IntPtr.Zero) return; _selected = IntPtr.Zero; SelectionChanged?.Invoke(); }

    /// <summary>True when <paramref name="p"/> is the local player.</summary>
    internal static bool IsLocal(MatchPlayer p) => p is not null && p.IsLocal;

    /// <summary>True when both records point at the same game object.</summary>
    internal static bool Same(MatchPlayer a, MatchPlayer b) => a is not null && b is not null && a.Game.Pointer == b.Game.Pointer;

    // ---- selection (the editor's subject) ------------------------------

    private static IntPtr _selected;            // the selected record, compared by pointer

    /// <summary>The record still carrying the remembered pointer; null when there is none.</summary>
    internal static MatchPlayer Selected => Players.FirstOrDefault(p => p.Game.Pointer == _selected);

    /// <summary>Sets the selected record (null clears it). Fires SelectionChanged.</summary>
    internal static void Select(MatchPlayer p) { _selected = p is null ? IntPtr.Zero : p.Game.Pointer; SelectionChanged?.Invoke(); }

    /// <summary>Advances the selection to the next record in the ring (wraps).</summary>
    internal static void SelectNext() { var all = Players; if (all.Count == 0) return; int i = -1; for (int k = 0; k < all.Count; k++) if (all[k].Game.Pointer == _selected) i = k; Select(all[(i + 1) % all.Count]); }

    // ---- island machinery -----------------------------------------------

    /// <summary>A player's IslandGrid; null when there is none or it can't be read.</summary>
    internal static IslandGrid GridOf(MatchPlayer p)
    {
        // Reading IL2CPP objects can throw once the game object is gone; callers only ever see
        // null.
        try { return p?.Island?.grid; }
        catch (Exception) { return null; }
    }

    /// <summary>The side length of a player's island grid; 0 when there is none.</summary>
    internal static int SideOf(MatchPlayer p)
    {
        var g = GridOf(p);
        // Only size.x is read; the grid is taken as square.
        try { return g == null ? 0 : g.size.x; }
        catch (Exception) { return 0; }
    }

    // ---- import / export ------------------------------------------------

    /// <summary>A player's island as the game exports it; null when absent (and logged on failure).</summary>
    internal static byte[] Export(MatchPlayer p)
    {
        var g = GridOf(p);
        if (g == null) return null;
        try { var buf = g.ExportIsland(); return buf?.ToArray(); }
        catch (Exception e) { Plugin.Logger.LogError("[island] export: " + e.Message); return null; }
    }

    /// <summary>Applies an island code to one player's island via ImportIsland, after fitting it to the match's island size and removing the old hills; on failure the previous island is put back. The message says what happened.</summary>
    internal static bool Import(MatchPlayer p, byte[] code, out string message)
    {
        var g = GridOf(p);
        if (g == null) { message = Tx.T("apply.noIsland"); return false; }
        // Refreshed before Fit, which checks building types against Buildings.Table.
        Buildings.Refresh();
        // The island's size is the MATCH's, not the file's: a bigger island is cut off, a smaller one is placed in the middle of the grid.
        string scaled = Fit(ref code, SideOf(p));
        // Taken from the live grid before anything changes it. A null backup makes Restore report
        // failure.
        byte[] backup = Export(p);
        // Begin sits before the try and End in finally, so refusals are overridden only during
        // this import, even when it throws. Note() is read inside the try, before End logs.
        ImportGuard.Begin();
        try
        {
            RemoveHills(g);                     // islands lay their own
            g.ImportIsland(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(code));
            message = Tx.T("apply.done", p.Name) + scaled + ImportGuard.Note() + ".";
            return true;
        }
        catch (Exception e)
        {
            // A failed import can already have overwritten part of the island, so the previous island goes back first; the result then says whether the game's placement check stopped it.
            string detail = (e.Message ?? "").Split('\n')[0].Trim();
            // Only the first line of the message goes to the log and the user text.
            Plugin.Logger.LogError("[island] import: " + e.GetType().Name + ": " + detail);
            bool back = Restore(g, backup);
            string half = " " + (back ? Tx.T("apply.restored") : Tx.T("apply.half"));
            // A refused placement is recognised only by the test's name appearing in the exception
            // message.
            message = (e.Message ?? "").Contains("CanPlaceBuilding")
                ? Tx.T("apply.refused") + half + " " + Tx.T("apply.fixHint")
                : Tx.T("apply.rejected", detail) + half;
            return false;
        }
        finally { ImportGuard.End(); Changed?.Invoke(); }
    }

    /// <summary>Makes the island decoded from <paramref name="code"/> fit a grid of the given side (centred or cropped), leaving out hills and buildings the game does not have.</summary>
    private static string Fit(ref byte[] code, int side)
    {
        // With no known grid size the code is left as given.
        if (side <= 0) return "";
        IslandData d;
        try { d = IslandCodec.FromCodeBytes(code); } catch (Exception) { return ""; }   // not one of theirs: the game sorts it
        // Non-square or mismatched grids pass on unchanged and unpruned.
        if (!d.SideIsExact) return "";
        // hill pieces of a kind the game does not have are left out
        int hillsGone = d.Cliffs.RemoveAll(c => !KnownHill(c));
        if (hillsGone > 0) Plugin.Logger.LogWarning($"[island] {hillsGone} hill piece(s) of a kind the game does not have were left out");
        string note = hillsGone > 0 ? Tx.T("fit.unknownHills", hillsGone) : "";
        // buildings of a type the game does not have are left out too
        var have = Buildings.Table;
        // Ruins are pruned with the same table as standing buildings.
        int gone = d.Buildings.RemoveAll(b => have.Get(b.Type) == null) + d.Remains.RemoveAll(b => have.Get(b.Type) == null);
        if (gone > 0) { Plugin.Logger.LogWarning($"[island] {gone} building(s) of a type the game does not have (a mod's building?) were left out"); note += Tx.T("fit.unknownBuildings", gone); }
        bool pruned = hillsGone > 0 || gone > 0;
        if (d.Side == side)   // size already matches: leave the other settings as the file gave them
        {
            if (pruned) code = IslandCodec.ToCodeBytes(d);   // re-encode so the pruned file is what goes in
            return note;
        }
        // Pieces pushed off the grid are counted in dropped and reported.
        code = IslandCodec.ToCodeBytes(d.Fitted(side, out int dropped));
        return note + Tx.T("fit.placed", d.Side, side) + (dropped > 0 ? Tx.T("fit.dropped", dropped) : "") + ")";
    }

    private static bool KnownHill(IslandCliff c)
    {
        // A hill is known only when kind, width and height all match one entry.
        foreach (var (w, h, kind, _) in EditorModel.HillShapes)
            if (kind == c.Kind && w == c.W && h == c.H) return true;
        return false;
    }

    /// <summary>Removes every placed hill from a grid, without ever throwing (failures are logged and skipped).</summary>
    private static void RemoveHills(IslandGrid grid)
    {
        int n;
        // If the count can't be read, nothing is removed and the import goes on.
        try { n = grid.innerCliffs?.Count ?? 0; }
        catch (Exception e) { Plugin.Logger.LogWarning("[island] reading the old hills: " + e.Message); return; }
        for (int i = n - 1; i >= 0; i--) // from the end, so each removal leaves the lower indices in place
        {
            // A failed removal is logged, and the remaining hills are still tried.
            try { grid.RemoveInnerCliff(i); }
            catch (Exception e) { Plugin.Logger.LogWarning($"[island] removing old hill {i}: " + e.Message); }
        }
    }

    /// <summary>Puts a backup back (best effort); false when there is none or it fails.</summary>
    private static bool Restore(IslandGrid grid, byte[] backup)
    {
        // Without a backup, the partly written island stays as it is.
        if (backup == null || backup.Length == 0) return false;
        try
        {
            // Hills are cleared first, as in Import, because the code lays its own.
            RemoveHills(grid);
            grid.ImportIsland(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(backup));
            Plugin.Logger.LogInfo("[island] failed import: the island was put back from its backup");
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError("[island] putting the island back failed: " + e.Message);
            return false;
        }
    }
}

using System;
using BepInEx.Logging;
using DiceKingdoms.Game;
using MelsaNex.ModCore.Tools;

namespace MelsaNex.IslandTools;

/// <summary>
/// While an island IMPORT is running (and only then) every refused placement test is logged and,
/// when the matching option is on, answered "true", so buildings the game refuses on the current
/// terrain (typically docks, or an editor-made castle) do not stop the import halfway.
/// A plugin patch (ModCore PatchSwitch, a postfix on the one test the import uses), switched off
/// again once the import is over, so everything the game refuses stays refused outside an import.
/// </summary>
internal static class ImportGuard
{
    private static bool _active;                                   // the only thing the switch checks
    private static int _checks, _refused, _allowed;                // this attempt, for the log and the message
    private static long _started;
    private static PatchSwitch _patch;

    internal static void Install(Patcher patcher)
    {
        _patch = patcher.Switch(typeof(IslandGrid), nameof(IslandGrid.CanPlaceBuilding),
            typeof(ImportGuard), null, nameof(CanPlacePostfix));
    }

    internal static void Begin()
    {
        // Counters restart per attempt, so the log line and Note() describe only this import.
        _allowed = _refused = _checks = 0;
        _started = Environment.TickCount64;
        _active = true;
        if (_patch != null) _patch.On = true;
    }

    internal static void End()
    {
        _active = false;
        if (_patch != null) _patch.On = false;
        Plugin.Logger.LogInfo($"[import] {_checks} placement check(s), {_refused} refused, {_allowed} allowed anyway; {Environment.TickCount64 - _started} ms");
    }

    /// <summary>The " (N placements the game refused were allowed anyway)" note for the result, when it matters.</summary>
    internal static string Note() => _allowed > 0 ? " (" + Tx.T("apply.allowed", _allowed) + ")" : "";

    internal static void CanPlacePostfix(Building __0, ref bool __result)
    {
        // Outside an import the game's answer passes through untouched, even while the patch is
        // still on.
        if (!_active) return;
        _checks++;
        // Accepted tests and null buildings count as checks but never as refusals.
        if (__result || __0 == null) return;
        _refused++;
        IntPtr b = __0.Pointer;
        string what = (__0.type?.DisplayName ?? "?") + " at x=" + Mem.ReadInt(b, 24) + " y=" + Mem.ReadInt(b, 28) + " rot=" + Mem.ReadInt(b, 32);
        // Read on every refusal, so changing the option takes effect in the middle of an import.
        if (Options.BypassPlacement.Value)
        {
            __result = true;
            _allowed++;
            what += " -> allowed";
        }
        Plugin.Logger.LogWarning("[import] placement refused: " + what);
    }
}

using MelsaNex.ModCore;
using MelsaNex.UiKit.Custom;

namespace MelsaNex.IslandTools;

/// <summary>The match's players in our own UIKit window: select one for the editor, load their
/// island into the editor, or apply the editor's island to them.</summary>
internal static class PlayersWindow
{
    private static UiWindow? _win;
    private static UiText? _status;
    private static readonly List<UiText?> _names = [];
    private static int _rows;                  // the players the rows were built for

    internal static bool IsOpen => _win != null;

    internal static void Install()
    {
        Islands.Changed += Refresh;
        Islands.SelectionChanged += Refresh;
        // A finished match's players go, and a new match's come.
        ModCore.ModCore.Match.Started += Refresh;
        ModCore.ModCore.Match.Ended += Refresh;
    }

    internal static void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    internal static void Close() => _win?.Close();

    internal static void Open()
    {
        if (IsOpen) { _win!.BringToFront(); return; }
        var players = Islands.Players;
        _names.Clear();
        _rows = players.Count;
        // If Windows.Ui is null, _win stays null and IsOpen remains false.
        _win = Windows.Ui?.Custom.Window(w =>
        {
            w.Title(Tx.T("players.title")).Size(640, 400).Position(200, 120).Draggable(true).Closable(true);
            w.OnClose(() => { _win = null; _status = null; _names.Clear(); });
            if (players.Count == 0) w.Body.Text(Tx.T("players.none"));
            for (int i = 0; i < players.Count; i++)
            {
                // Each row acts on the player at its place when clicked, not on the record it was built with.
                int idx = i;
                w.Body.Row(r =>
                {
                    _names.Add(r.Text("")?.WeightW(2f));
                    r.Button(Tx.T("players.select"), () => Islands.Select(At(idx)))?.FillWidth();
                    r.Button(Tx.T("players.load"), () => Load(At(idx)))?.FillWidth();
                    r.Button(Tx.T("players.apply"), () => Apply(At(idx)))?.FillWidth();
                })?.Height(34f);
            }
            _status = w.Body.Paragraph(Tx.T("players.start"));
        });
        Refresh();
    }

    private static MatchPlayer? At(int i) { var all = Islands.Players; return i < all.Count ? all[i] : null; }

    /// <summary>Names and marks anew; when the number of players changed, the rows are built anew.</summary>
    private static void Refresh()
    {
        if (!IsOpen) return;
        var players = Islands.Players;
        if (players.Count != _rows)
        {
            string? status = _status?.Value;
            Close();
            Open();
            if (_status != null && status != null) _status.Value = status;
            return;
        }
        var selected = Islands.Selected;
        for (int i = 0; i < _names.Count; i++)
        {
            if (_names[i] is not { } name) continue;
            var p = players[i];
            name.Value = p.Name + (Islands.IsLocal(p) ? " " + Tx.T("players.you") : "") + (Islands.Same(p, selected) ? " " + Tx.T("players.selected") : "");
        }
    }

    private static void SetStatus(string s) { if (_status != null) _status.Value = s; }

    private static void Load(MatchPlayer? p)
    {
        EditorWindow.LoadFrom(p);
        SetStatus(p == null ? Tx.T("editor.noPlayer") : Tx.T("players.loaded", p.Name));
    }

    private static void Apply(MatchPlayer? p)
    {
        var code = EditorWindow.CurrentCode();
        if (code == null) { SetStatus(Tx.T("players.nothing")); return; }
        if (p == null) { SetStatus(Tx.T("editor.noPlayer")); return; }
        Islands.Import(p, code, out string message);
        SetStatus(message);
    }
}

using BepInEx.Logging;
using MelsaNex.ModCore;
using MelsaNex.UiKit.Custom;
using TMPro;
using UnityEngine;

namespace MelsaNex.IslandTools;

/// <summary>
/// The island editor: the paint settings in a scrollable column on the left, the map on the
/// right, status, what is under the pointer and the checker's problems along the bottom.
/// Everything is bought from UI-Kit: the window draws itself, the map is a <see cref="UiImage"/>
/// with its pointer and scroll events, the scroller scrolls.
/// </summary>
internal static class EditorWindow
{
    private static UiWindow? _win;
    private static readonly EditorModel M = new();
    private static string? _titleShown;
    private static bool _yUp = true;
    private static bool _painting;      // a stroke is in progress (left button)
    private static bool _texDirty;
    private static bool _uiDirty;
    private static bool _viewDirty;
    private static bool _refreshing;    // suppresses change callbacks while the panel pulls its values in
    private static string _hoverKey = "";   // what the preview was last drawn for
    private static (int X, int Y)? _hoverTile;
    private static readonly List<string> _checkLines = [];

    private static UiImage? _map;
    private static UiText? _noData;
    private static UiText? _status;
    private static UiText? _hover;
    private static UiText? _checks;
    private static UiText? _playerLbl;
    private static UiText? _bName, _bInfo;

    // buttons whose look / enabled state depends on the current tool or layer
    private static readonly List<UiButton> _layerBtn = [], _toolBtn = [], _groundBtn = [], _natureBtn = [], _hillBtn = [];
    private static readonly List<Action> _steppers = [];
    private static UiContainer? _paintGroup, _groundGroup, _natureGroup, _sprayGroup, _buildGroup, _hillGroup;
    private static UiButton? _rotateBtn, _hillRotateBtn;
    private static UiToggle? _symX, _symY, _fill, _yUpTog, _mirrorTog, _hillMirrorTog;
    private static UiScroll? _left;
    private static Vector2 _pointerAt;          // the pointer's last position, for zooming
    private static int _dragButton = -1;        // middle / right drags pan the map
    private static float _dragMoved;            // how far it has gone: a press that does not move is still a tile click
    private static string[] ToolNames => [Tx.T("tool.0"), Tx.T("tool.1"), Tx.T("tool.2"), Tx.T("tool.3"), Tx.T("tool.4"), Tx.T("tool.5"), Tx.T("tool.6"), Tx.T("tool.7")];
    private static string[] LayerNames => [Tx.T("layer.0"), Tx.T("layer.1"), Tx.T("layer.2"), Tx.T("layer.3")];

    internal static bool IsOpen => _win != null;

    /// <summary>The raw DICEISLAND code of what is on the editor right now - to apply to a
    /// player from somewhere other than this window.</summary>
    internal static byte[]? CurrentCode() => M.HasData ? IslandCodec.ToCodeBytes(M.Data!) : null;

    // ---------------------------------------------------------------- open / close

    internal static void Install()
    {
        // Rebuild the player line whenever the selected island changes.
        Islands.SelectionChanged += () => { _uiDirty = true; Flush(); };
    }

    internal static void Toggle() { if (IsOpen) Close(); else Open(); }

    /// <summary>The hot keys: a building can be turned, mirrored or undone without reaching
    /// for the buttons.</summary>
    internal static void KeyRotate() => Run(() => { M.BOrient = (M.BOrient + 1) % 4; _hoverKey = ""; _uiDirty = true; });
    internal static void KeyMirror() => Run(() => { M.BMirror = !M.BMirror; _hoverKey = ""; _uiDirty = true; });
    internal static void KeyUndo() => Run(() => { if (M.CanUndo) { M.Undo(); AfterEdit(true); } });
    internal static void KeyRedo() => Run(() => { if (M.CanRedo) { M.Redo(); AfterEdit(true); } });

    internal static void Close() => _win?.Close();

    internal static void Open()
    {
        if (IsOpen) { _win!.BringToFront(); return; }
        Buildings.Refresh();
        // Btn and Pairs append to these lists on every build. Without clearing, the lists would
        // still hold the closed window's buttons, and index i would no longer match button i.
        _layerBtn.Clear(); _toolBtn.Clear(); _groundBtn.Clear(); _natureBtn.Clear(); _hillBtn.Clear(); _steppers.Clear();

        _win = Windows.Ui?.Custom.Window(w =>
        {
            w.Title(Tx.T("editor.title"))
             .Size(Options.WindowWidth.Value, Options.WindowHeight.Value)
             .Position(60, 40).Draggable(true).Closable(true).Fullscreenable(true).FullscreenButton(true);
            w.OnClose(Closed);
            // Help and resizing live in the title bar, out of the way.
            w.TitleBar?.Button(Tx.T("editor.help"), HelpWindow.Toggle);
            w.TitleBar?.Button("-", () => Resize(0.9f));
            w.TitleBar?.Button("+", () => Resize(1.1f));

            var body = w.Body;
            body.Spacing(6f);

            // Row 1: the island in front of you, and what to do with it.
            body.Row(r =>
            {
                Btn(r, Tx.T("editor.loadMine"), () => LoadFrom(Islands.Local));
                Btn(r, Tx.T("editor.applyMine"), () => ApplyTo(Islands.Local));
                Btn(r, Tx.T("editor.newBlank"), NewBlank);
                Btn(r, Tx.T("editor.paste"), PasteCode);
                Btn(r, Tx.T("editor.copy"), CopyCode);
            })?.Height(34f);

            // Row 2: the islands in the room itself.
            body.Row(r =>
            {
                _playerLbl = r.Text("")?.WeightW(2f);
                Btn(r, Tx.T("editor.players"), PlayersWindow.Toggle);
                Btn(r, Tx.T("editor.nextPlayer"), Islands.SelectNext);
                Btn(r, Tx.T("editor.loadSelected"), () => LoadFrom(Islands.Selected));
                Btn(r, Tx.T("editor.applySelected"), () => ApplyTo(Islands.Selected));
            })?.Height(34f);

            // Row 3: the paint settings and the map.
            body.Row(main =>
            {
                main.Spacing(10f);

                // Left: the paint settings, scrolling on their own.
                _left = main.Scroll(BuildLeftPanel)?.FixedW(LeftWidth()).FillHeight();

                // Right: the map.
                main.Column(col =>
                {
                    _noData = col.Paragraph(Tx.T("editor.noData"));
                    _map = col.Image(null)?.KeepAspect(false).FillWidth().FillHeight();
                    _map?.OnPointer(OnPointer);
                    // The zoom centres on the pointer's last position, which only OnPointer
                    // records; scroll events do not update it.
                    _map?.OnScroll(n => Run(() => { MapView.Zoom(n, _pointerAt); _texDirty = true; }));
                    _map?.OnResize(_ => Run(() => _texDirty = true)); // re-fit after the window is resized
                })?.FillWidth().FillHeight();
            })?.FillHeight();

            // Actions on the whole island.
            body.Row(r =>
            {
                Btn(r, Tx.T("editor.undo"), () => { if (M.CanUndo) { M.Undo(); AfterEdit(true); } });
                Btn(r, Tx.T("editor.redo"), () => { if (M.CanRedo) { M.Redo(); AfterEdit(true); } });
                Btn(r, Tx.T("editor.check"), RunCheck);
                Btn(r, Tx.T("editor.clearNature"), () =>
                {
                    M.ClearNatureUnderBuildings();
                    SetStatus(Tx.T("editor.natureCleared")); AfterEdit(true);
                });
                Btn(r, Tx.T("editor.hpDefault"), () =>
                {
                    M.SetAllHpToDefault();
                    SetStatus(Tx.T("editor.hpDone")); AfterEdit(false);
                });
            })?.Height(34f);

            // Coast edits, and how the coordinates are read.
            body.Row(r =>
            {
                Btn(r, Tx.T("editor.coastOutline"), () => { M.Morph("outline"); AfterEdit(true); });
                Btn(r, Tx.T("editor.coastGrow"), () => { M.Morph("grow"); AfterEdit(true); });
                Btn(r, Tx.T("editor.coastShrink"), () => { M.Morph("shrink"); AfterEdit(true); });
                Btn(r, Tx.T("editor.fit"), () => { MapView.Fit(); _texDirty = true; });
                _yUpTog = r.Toggle(Tx.T("editor.yUp"), _yUp, v => Changed(() => { _yUp = v; AfterEdit(true); }))?.WeightW(2f);
            })?.Height(34f);

            _status = body.Text(Tx.T("editor.start"));
            _hover = body.Text("")?.Color(new Color(0.75f, 0.80f, 0.90f));
            _checks = body.Paragraph("")?.Color(new Color(1f, 0.55f, 0.50f));
        });
        // No UI-Kit or no window means nothing was built; nothing is flushed, and IsOpen stays
        // false.
        if (_win == null) return;

        // Everything is marked stale so the first Flush draws the panel, the texture and the view
        // together.
        _viewDirty = _texDirty = _uiDirty = true;
        Flush();
        Windows.Refresh();
    }

    private static void Closed()
    {
        // Every widget reference is dropped, so the null checks in SetStatus, RefreshUi and Flush
        // turn into no-ops until the next Open.
        _win = null;
        _map = null; _left = null;
        _bInfo = _bName = _playerLbl = _checks = _hover = _status = _noData = null;
        _painting = false;
        _hoverTile = null;
        _hoverKey = "";
        _titleShown = null;
        _dragButton = -1;
        MapView.Release();
        Windows.Refresh();
    }

    private static UiButton? Btn(UiContainer row, string text, Action click) =>
        row.Button(text, () => Run(click))?.FillWidth();

    /// <summary>Called when a checkbox or slider moves, so that changing it here does not
    /// read as the user having set it again.</summary>
    private static void Changed(Action change) { if (!_refreshing) Run(change); }

    /// <summary>Every button handler goes through here, so that an exception does not tear
    /// the UI down, and so the screen is redrawn afterwards.</summary>
    private static void Run(Action action)
    {
        // Flush runs even after an exception, so whatever the action changed before failing is
        // still shown.
        try { action(); }
        catch (Exception ex) { Plugin.Logger.LogError("[editor] " + ex); }
        Flush();
    }

    // ---------------------------------------------------------------- the left panel

    private static float LeftWidth() => Mathf.Clamp(Options.WindowWidth.Value * 0.30f, 240f, 340f);

    /// <summary>Grow or shrink the whole window.</summary>
    private static void Resize(float factor)
    {
        if (!IsOpen) return;
        // The new size is stored in the options, so the next Open uses it. A 1000 x 700 window at
        // 1.1 becomes 1100 x 770.
        int w = Mathf.Clamp(Mathf.RoundToInt(Options.WindowWidth.Value * factor), 720, 2400);
        int h = Mathf.Clamp(Mathf.RoundToInt(Options.WindowHeight.Value * factor), 560, 1400);
        Options.WindowWidth.Value = w;
        Options.WindowHeight.Value = h;

        // Keep it where it is.
        var root = _win!.Root.anchoredPosition;
        _win.Size(w, h);
        // The y of anchoredPosition is handed back negated, the same sign Position was given at
        // (60, 40). Without the flip a resize would move the window vertically.
        _win.Position(root.x, -root.y);

        _left?.FixedW(LeftWidth());
        SetStatus(Tx.T("editor.windowSize", w, h));
    }

    private static void Stepper(UiContainer parent, string text, Func<int> get, Action<int> set, int min, int max, int step)
    {
        UiText? value = null;
        parent.Row(r =>
        {
            r.Spacing(4f);
            r.Text(text)?.FillWidth();
            // The value is clamped at min and max rather than wrapped. Density stops at 5 and 100
            // in steps of 5.
            r.Button("-", () => Run(() => { set(Mathf.Max(min, get() - step)); _uiDirty = true; }))?.FixedW(38f);
            value = r.Text("")?.Align(TextAlignmentOptions.Center).FixedW(48f);
            r.Button("+", () => Run(() => { set(Mathf.Min(max, get() + step)); _uiDirty = true; }))?.FixedW(38f);
        })?.Height(32f);
        // The number beside the buttons is refreshed only here, from RefreshUi; the buttons
        // themselves only mark the UI stale.
        _steppers.Add(() => { if (value != null) value.Value = get().ToString(); });
    }

    private static void BuildLeftPanel(UiContainer c)
    {
        c.Spacing(4);

        // idx is copied per pass so each lambda keeps its own layer. A captured i would hold the
        // final count by the time of the click.
        c.Row(r => { for (int i = 0; i < LayerNames.Length; i++) { int idx = i; _layerBtn.Add(Btn(r, LayerNames[i], () => { M.Layer = (EditLayer)idx; _hoverKey = ""; _uiDirty = true; })); } })?.Height(32f);

        // Shows paint settings: the terrain layers.
        _paintGroup = c.Column(p =>
        {
            p.Spacing(4f);
            Pairs(p, ToolNames, _toolBtn, i => { M.Tool = (EditTool)i; _uiDirty = true; });

            p.Text(Tx.T("editor.brush"));
            _groundGroup = p.Column(g =>
            {
                g.Spacing(4f);
                Pairs(g, EditorModel.GroundNames, _groundBtn, i => { M.GroundBrush = i; _uiDirty = true; });
            });
            _natureGroup = p.Column(g =>
            {
                g.Spacing(4f);
                var names = new List<string> { Tx.T("editor.erase") };
                names.AddRange(EditorModel.NatureNames);
                // Button 0 is the eraser, so the brush index is shifted down by one. Erase becomes
                // -1, the value DescribeTile treats as no nature.
                Pairs(g, [.. names], _natureBtn, i => { M.NatureBrush = i - 1; _uiDirty = true; });
            });

            Stepper(p, Tx.T("editor.brushSize"), () => M.BrushSize, v => M.BrushSize = v, 1, 9, 1);
            _symX = p.Toggle(Tx.T("editor.symX"), M.SymX, v => Changed(() => M.SymX = v));
            _symY = p.Toggle(Tx.T("editor.symY"), M.SymY, v => Changed(() => M.SymY = v));
            _fill = p.Toggle(Tx.T("editor.filled"), M.FillShapes, v => Changed(() => M.FillShapes = v));

            _sprayGroup = p.Column(s =>
            {
                s.Spacing(4f);
                Stepper(s, Tx.T("editor.sprayRadius"), () => M.SprayRadius, v => M.SprayRadius = v, 1, 15, 1);
                Stepper(s, Tx.T("editor.sprayDensity"), () => M.SprayDensity, v => M.SprayDensity = v, 5, 100, 5);
            });
        });

        // Shows building settings: pick the building, then click on the map. Starts hidden.
        _buildGroup = c.Column(g =>
        {
            g.Spacing(4f);
            g.Paragraph(Tx.T("editor.bldgHelp"));

            g.Row(r =>
            {
                r.Button("<", () => Run(() => CycleBuilding(-1)))?.FixedW(44f);
                _bName = r.Text("")?.Align(TextAlignmentOptions.Center).FillWidth();
                r.Button(">", () => Run(() => CycleBuilding(1)))?.FixedW(44f);
            })?.Height(32f);

            _bInfo = g.Text("");

            g.Row(r =>
            {
                // Buildings and hills share BOrient and BMirror, so turning one turns the other
                // too.
                _rotateBtn = Btn(r, Tx.T("editor.rotate"), () => { M.BOrient = (M.BOrient + 1) % 4; _hoverKey = ""; _uiDirty = true; });
                _mirrorTog = r.Toggle(Tx.T("editor.mirrored"), M.BMirror, v => Changed(() => { M.BMirror = v; _hoverKey = ""; _uiDirty = true; }))?.FillWidth();
            })?.Height(32f);

            Stepper(g, Tx.T("editor.hp"), () => M.BHealth, v => M.BHealth = v, 0, 1000, 5);

            g.Paragraph(Tx.T("editor.bldgPreview"));
        });

        // Hills: pick a piece's shape, then click on the map. Starts hidden, like the building tools.
        _hillGroup = c.Column(g =>
        {
            g.Spacing(4f);
            g.Paragraph(Tx.T("editor.hillHelp"));
            var labels = new string[EditorModel.HillShapes.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = EditorModel.HillShapes[i].name;
            Pairs(g, labels, _hillBtn, i => { M.HillShape = i; _hoverKey = ""; _uiDirty = true; });
            g.Row(r =>
            {
                _hillRotateBtn = Btn(r, Tx.T("editor.rotate"), () => { M.BOrient = (M.BOrient + 1) % 4; _hoverKey = ""; _uiDirty = true; });
                _hillMirrorTog = r.Toggle(Tx.T("editor.mirrored"), M.BMirror, v => Changed(() => { M.BMirror = v; _hoverKey = ""; _uiDirty = true; }))?.FillWidth();
            })?.Height(32f);
            g.Row(r => { Btn(r, Tx.T("editor.hillsVisible"), MakeHillsVisible); })?.Height(32f);
            g.Paragraph(Tx.T("editor.hillsInfo") ?? "");
        });
    }

    private static void MakeHillsVisible()
    {
        var n = M.MakeHillsVisible();
        SetStatus(n > 0 ? Tx.T("editor.hillsAdded", n) : Tx.T("editor.hillsNone"));
        AfterEdit(true);
    }

    private static void Pairs(UiContainer parent, string[] names, List<UiButton> store, Action<int> click)
    {
        // Buttons are laid out two to a row. An odd last name gets a blank filler so its button
        // keeps half the width.
        for (int i = 0; i < names.Length; i += 2)
        {
            // These are copies per row for the same reason; the closures run long after the loop
            // has finished.
            int a = i, b = i + 1;
            parent.Row(r =>
            {
                r.Spacing(4f);
                // Btn's result is stored even when null, so store[i] always belongs to names[i].
                // The selection loops in RefreshUi rely on that index.
                store.Add(Btn(r, names[a], () => click(a)));
                if (b < names.Length) store.Add(Btn(r, names[b], () => click(b)));
                else r.Text("")?.FillWidth();
            })?.Height(32f);
        }
    }

    // ---------------------------------------------------------------- drawing

    private static void Flush()
    {
        if (!IsOpen) return;
        try
        {
            // The order matters here. RefreshUi may swap the building table; RenderTexture clears
            // _hoverKey and marks the view stale; UpdatePreview then rebuilds the key; Upload
            // comes last, so it sends the current marks.
            if (_uiDirty) RefreshUi();
            if (_texDirty) RenderTexture();
            UpdatePreview();
            if (_viewDirty) Upload();
        }
        catch (Exception ex) { Plugin.Logger.LogError("[editor] redraw: " + ex); }
    }

    private static void SetStatus(string s) { if (_status != null) _status.Value = s; }

    /// <summary>Called after every edit: repaint, and drop stale checker output.</summary>
    private static void AfterEdit(bool redraw)
    {
        _uiDirty = true;
        if (redraw) _texDirty = true;
        _checkLines.Clear();     // the old problems may not be anywhere near where you are working now
    }

    /// <summary>Show or hide a UI element by its root object.</summary>
    private static void Show(UiElement? e, bool on)
    {
        var go = e?.Root != null ? e.Root.gameObject : null;
        if (go != null && go.activeSelf != on) go.SetActive(on);
    }

    private static void RefreshUi()
    {
        _uiDirty = false;
        _refreshing = true;
        try
        {
            // The building table can change under us. Keep the same building type if it
            // still exists; otherwise take the first one.
            var table = Buildings.Table;
            // The table is compared by identity: a new table object means it was replaced, even if
            // its contents match.
            if (!ReferenceEquals(M.Table, table))
            {
                M.Table = table;
                if (M.Table.Get(M.BType) == null)
                    foreach (int id in M.Table.ById.Keys) { M.BType = id; break; }
            }

            string title = Tx.T("editor.title") + (M.Dirty ? " *" : "");
            // The title is only set when the text changes; unchanged text is not sent again.
            if (title != _titleShown) { _titleShown = title; _win!.Title(title); }
            if (_playerLbl != null) _playerLbl.Value = Tx.T("editor.selected", Islands.Selected?.Name ?? Tx.T("editor.pressNext"));

            // The right screen for what you are doing: paint settings in the two terrain
            // layers, building settings in the building layer.
            bool paint = M.Layer == EditLayer.Ground || M.Layer == EditLayer.Nature;
            Show(_paintGroup, paint);
            Show(_buildGroup, M.Layer == EditLayer.Buildings);
            Show(_hillGroup, M.Layer == EditLayer.Hills);
            for (int i = 0; i < _hillBtn.Count; i++) _hillBtn[i]?.Selected(M.HillShape == i);
            Show(_groundGroup, M.Layer == EditLayer.Ground);
            Show(_natureGroup, M.Layer == EditLayer.Nature);
            Show(_sprayGroup, paint && M.Tool == EditTool.Spray);

            for (int i = 0; i < _layerBtn.Count; i++) _layerBtn[i]?.Selected((int)M.Layer == i);
            for (int i = 0; i < _toolBtn.Count; i++) _toolBtn[i]?.Selected((int)M.Tool == i);
            for (int i = 0; i < _groundBtn.Count; i++) _groundBtn[i]?.Selected(M.GroundBrush == i);
            // This uses the same shift by one as the nature buttons, so button 0 lights up for
            // brush -1.
            for (int i = 0; i < _natureBtn.Count; i++) _natureBtn[i]?.Selected(M.NatureBrush == i - 1);
            foreach (var s in _steppers) s();
            _symX?.Set(M.SymX);
            _symY?.Set(M.SymY);
            _fill?.Set(M.FillShapes);
            _yUpTog?.Set(_yUp);

            var info = M.Table.Get(M.BType);
            if (_bName != null) _bName.Value = M.BType + ": " + M.Table.NameOf(M.BType);
            if (_bInfo != null) _bInfo.Value = info == null ? Tx.T("editor.unknownType") : Tx.T("editor.bInfo", info.Tier, info.Hp, info.Shape.Length);
            // This normalises an orientation that has gone negative or past 3 into 0..3. For
            // example, -1 gives (-1 + 4) % 4 = 3.
            _rotateBtn?.Text(Tx.T("editor.rotateN", (M.BOrient % 4 + 4) % 4));
            _mirrorTog?.Set(M.BMirror);
            _hillRotateBtn?.Text(Tx.T("editor.rotateN", (M.BOrient % 4 + 4) % 4));
            _hillMirrorTog?.Set(M.BMirror);

            if (_checks != null) _checks.Value = string.Join("\n", _checkLines);

            Show(_noData, !M.HasData);
            Show(_map, M.HasData);
            // While a tile is hovered, UpdatePreview owns this line; the summary is shown only
            // when nothing is under the pointer.
            if (_hoverTile == null && _hover != null) _hover.Value = M.HasData ? M.Summary() : "";
        }
        finally { _refreshing = false; }
    }

    private static void CycleBuilding(int dir)
    {
        var list = new List<int>(M.Table.ById.Keys);
        if (list.Count == 0) return;
        // IndexOf gives -1 when the current type is not in the table; clamping it to 0 makes
        // cycling start from the first type.
        int at = Math.Max(0, list.IndexOf(M.BType));
        // C#'s % keeps the sign of the left side, so the count is added and the result reduced
        // again. With 5 types, at 0 and dir -1: (-1 % 5 + 5) % 5 = 4, the last type.
        M.BType = list[((at + dir) % list.Count + list.Count) % list.Count];
        _hoverKey = "";           // the preview is of the piece, not only of where it is
        _uiDirty = true;
    }

    internal static readonly Color32[] GroundColors =
    [
        Rgb(0x1F6F8B), Rgb(0x5B6B73), Rgb(0x4A8F3C), Rgb(0xE8D5A8), Rgb(0x8A7A63), Rgb(0x9A9A9A), Rgb(0xB98A4D)
    ];
    internal static readonly Color32[] NatureColors =
    [
        Rgb(0x1C5E2A), Rgb(0x6B6B6B), Rgb(0x5A3D1F), Rgb(0xC1572B), Rgb(0xD43F7A), Rgb(0x2EA3C7)
    ];
    /// <summary>
    /// Unpacks 0xRRGGBB into an opaque Color32.
    /// </summary>
    private static Color32 Rgb(int rgb) => new((byte)(rgb >> 16 & 0xFF), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF), 255);

    /// <summary>A stable colour for any building type, including ones we don't know the name of.</summary>
    internal static Color32 BuildingColor(int type)
    {
        // The hue steps 47 degrees per type and is reduced into one of six 60-degree sectors. The
        // colour depends only on the type number, so it is the same in every session. Type 3: 141
        // degrees, h = 2.35, c = 0.56, x = 0.196, q = 0.12, giving (30, 173, 80).
        float h = type * 47f % 360f / 60f, s = 0.70f, l = 0.40f;
        float c = (1 - Mathf.Abs(2 * l - 1)) * s, x = c * (1 - Mathf.Abs(h % 2 - 1));
        float r, g, b;
        if (h < 1) { r = c; g = x; b = 0; }
        else if (h < 2) { r = x; g = c; b = 0; }
        else if (h < 3) { r = 0; g = c; b = x; }
        else if (h < 4) { r = 0; g = x; b = c; }
        else if (h < 5) { r = x; g = 0; b = c; }
        else { r = c; g = 0; b = x; }
        // q lifts all three channels so the colour reaches lightness l.
        float q = l - c / 2;
        return new Color32((byte)((r + q) * 255), (byte)((g + q) * 255), (byte)((b + q) * 255), 255);
    }

    private static void RenderTexture()
    {
        _texDirty = false;
        _viewDirty = true;
        _hoverKey = "";     // the preview is drawn again over the new texture
        // Fit from the panel's size, which is only known now - not when the window was built.
        if (_map != null) MapView.Measure(_map);
        MapView.Render(M, _yUp);
    }

    private static void Upload()
    {
        _viewDirty = false;
        if (!MapView.Ready) return;

        IEnumerable<(int, int)>? marks = null;
        Color32 outline = new(255, 255, 255, 255);
        float fill = 0.35f;
        if (M.HasData && _hoverTile is { } h)
        {
            int hx = h.X, hy = h.Y;
            if (M.Layer == EditLayer.Buildings)
            {
                var (type, orient, mirror, _) = M.CurrentBuilding(hx, hy);
                marks = M.Footprint(type, hx, hy, orient, mirror);
                outline = new Color32(255, 255, 0, 255);
                fill = 0.5f;
            }
            else if (M.Layer == EditLayer.Hills)
            {
                int hit = M.HitCliff(hx, hy);
                // Over an existing hill piece, that piece is outlined in red. Elsewhere, the piece
                // that would be placed is outlined in orange.
                marks = hit >= 0 ? M.CliffFootprint(M.Data!.Cliffs[hit]) : M.CliffFootprint(M.CurrentHill(hx, hy));
                outline = hit >= 0 ? new Color32(255, 80, 60, 255) : new Color32(255, 200, 120, 255);
                fill = 0.5f;
            }
            else marks = [(hx, hy)];
        }
        // A side of 0 is passed when there is no island loaded.
        MapView.Upload(marks, outline, fill, M.HasData ? M.Side : 0, _yUp, _map);
    }

    /// <summary>The tile under a point given in the map's local pixels. <paramref name="clamp"/>
    /// keeps a drag that wanders off the island in the edge row instead of stopping.</summary>
    private static (int X, int Y) TileAt(Vector2 at, bool clamp)
    {
        MapView.TileAt(at, _yUp, clamp, out int x, out int y);
        return (x, y);
    }

    private static void OnPointer(UiPointerEvent e)
    {
        if (!M.HasData) return;
        _pointerAt = e.Position;
        switch (e.Kind)
        {
            case UiPointerKind.Down:
                // Middle or right: drag the map instead of painting.
                if (e.Button == 1 || e.Button == 2) { _dragButton = e.Button; _dragMoved = 0; return; }
                if (e.Button != 0) return;
                var (bx, by) = TileAt(e.Position, clamp: false);
                // The press is not clamped, so a click beside the island does nothing. Drags are
                // clamped so a stroke keeps going along the edge.
                if (!M.InBounds(bx, by)) return;
                M.PointerDown(bx, by);
                _painting = M.Layer != EditLayer.Hills;     // a hill is placed on press, not dragged
                _checkLines.Clear();        // what the checker said is about a map that is changing
                if (M.Layer == EditLayer.Hills && M.HillMessage != null) SetStatus(M.HillMessage);
                _texDirty = true;
                _uiDirty = true;
                break;
            case UiPointerKind.Drag:
                if (_dragButton >= 0 && e.Button == _dragButton)
                {
                    _dragMoved += e.Delta.magnitude;
                    // The movement is summed across events, so several small jitters together can
                    // still start a pan once they pass 4 pixels.
                    if (_dragMoved < 4f) return;   // a click's own jitter, not a pan
                    MapView.Pan(e.Delta);
                    _texDirty = true;
                }
                else
                {
                    if (_painting) { var (px, py) = TileAt(e.Position, clamp: true); M.PointerDrag(px, py); _texDirty = true; }
                    SetHover(TileAt(e.Position, clamp: true));
                }
                break;
            case UiPointerKind.Up:
                if (_dragButton >= 0 && e.Button == _dragButton)
                {
                    // A press that did not move is a click on that tile: a right-click erase. A
                    // press that did becomes a pan and does not erase whatever it passed over.
                    bool click = _dragButton == 1 && _dragMoved < 4f;
                    _dragButton = -1;
                    if (!click) return;
                    var (rx, ry) = TileAt(e.Position, clamp: false);
                    if (!M.InBounds(rx, ry)) return;
                    M.RightClick(rx, ry);
                    _texDirty = true;
                    _uiDirty = true;
                }
                else if (_painting) { M.PointerUp(); _painting = false; _uiDirty = true; }
                break;
            case UiPointerKind.Move:
            case UiPointerKind.Enter:
                SetHover(TileAt(e.Position, clamp: false));
                break;
            case UiPointerKind.Exit:
                // During a stroke the last hovered tile is kept when the pointer leaves, so the
                // preview does not vanish mid-drag.
                if (!_painting) SetHover(null);
                break;
            default:
                return;     // a scroll: nothing of ours to redraw
        }
        Flush();
    }

    private static void SetHover((int X, int Y)? tile)
    {
        // A tile outside the island counts as no tile.
        if (tile is { } t && !M.InBounds(t.X, t.Y)) tile = null;
        _hoverTile = tile;
    }

    private static void UpdatePreview()
    {
        var tile = _hoverTile;
        // The preview depends on more than the tile: the layer, the piece, its turn and mirror,
        // the y direction and the buildings already placed.
        string key = tile is { } t
            ? $"{t.X},{t.Y}|{M.Layer}|{M.BType}|{M.HillShape}|{M.BOrient}|{M.BMirror}|{_yUp}|{(M.HasData ? M.Data!.Buildings.Count : 0)}"
            : "";
        // An empty key means no tile. Clearing _hoverKey elsewhere forces a redraw only while a
        // tile is hovered; with none, both keys are empty and nothing is redrawn.
        if (key == _hoverKey) return;
        _hoverKey = key;
        _viewDirty = true;
        if (_hover != null) _hover.Value = tile is { } at ? DescribeTile(at.X, at.Y) : (M.HasData ? M.Summary() : "");
    }

    private static string DescribeTile(int x, int y)
    {
        if (!M.InBounds(x, y)) return "";
        int g = M.Data!.Ground[M.Cell(x, y)];
        int n = M.Data.Nature[M.Cell(x, y)];
        // Ground and nature values outside the known names are shown as "#" plus the number, never
        // thrown on.
        var s = new System.Text.StringBuilder(Tx.T("tile.info", x, y, g >= 0 && g < EditorModel.GroundNames.Length ? EditorModel.GroundNames[g] : "#" + g));
        if (n != -1) s.Append(", ").Append(n >= 0 && n < EditorModel.NatureNames.Length ? EditorModel.NatureNames[n] : "#" + n);

        // For this ground value the hill piece under the tile is looked up. Ground of that value
        // with no piece over it is reported as invisible.
        if (g == 4)
        {
            int hit = M.HitCliff(x, y);
            if (hit < 0) s.Append(" (" + Tx.T("tile.invisible") + ")");
            else
            {
                var c = M.Data.Cliffs[hit];
                string kind = Tx.T("tile.hillPiece");
                // The last matching shape wins. A piece matching no known shape keeps the generic
                // label.
                foreach (var (w, h, k, name) in EditorModel.HillShapes) if (w == c.W && h == c.H && k == c.Kind) kind = name;
                s.Append(Tx.T("tile.hill", kind, c.X, c.Y, c.Orient, c.Mirror != 0 ? Tx.T("tile.mirrored") : ""));
            }
        }
        int b = M.HitBuilding(x, y);
        if (b >= 0)
        {
            var bl = M.Data.Buildings[b];
            s.Append($", {M.Table.NameOf(bl.Type)} (HP {bl.Health}, orient {bl.Orient}, mirror {bl.Mirror})");
        }
        return s.ToString();
    }

    // ---------------------------------------------------------------- checker / file actions

    private static void RunCheck()
    {
        var probs = M.Check();
        _checkLines.Clear();
        if (probs.Count == 0) _checkLines.Add(Tx.T("editor.checkOk"));
        else
        {
            // Each kind of problem once, and no more than three, so that the panel shows the
            // picture and not a scroll of the same sentence twenty times.
            var seen = new HashSet<string>();
            foreach (var p in probs)
                if (seen.Add(p)) _checkLines.Add(p);
            // Duplicates are dropped by exact text, then only three lines are kept. Five distinct
            // lines become three plus a line saying 2 more.
            if (_checkLines.Count > 3) { int more = _checkLines.Count - 3; _checkLines.RemoveRange(3, more); _checkLines.Add(Tx.T("check.more", more)); }
        }
        // M.Notes of the problems are only notes, so only the rest count as bad.
        int bad = probs.Count - M.Notes;
        SetStatus(bad <= 0 ? Tx.T("editor.checkGood") : Tx.T("editor.checkBad", bad));
        _texDirty = true;
        _uiDirty = true;    // show the new lines
    }

    private static void NewBlank()
    {
        int side = Islands.SideOf(Islands.Local);
        // The new island's side is, in order: the local player's island, the one on the editor,
        // then 49.
        M.NewBlank(side > 0 ? side : (M.HasData ? M.Side : 49));
        _checkLines.Clear();
        SetStatus(Tx.T("editor.blank"));
        _texDirty = true;
        _uiDirty = true;
    }

    /// <summary>Load the island of a player.</summary>
    internal static void LoadFrom(MatchPlayer? player)
    {
        if (player == null) { SetStatus(Tx.T("editor.noPlayer")); Flush(); return; }
        var bytes = Islands.Export(player);
        if (bytes == null || bytes.Length == 0) { SetStatus(Tx.T("editor.noIsland")); Flush(); return; }
        Load(bytes, dirty: false, Tx.T("editor.loaded", player.Name));
        Flush();
    }

    private static bool Load(byte[] code, bool dirty, string what)
    {
        try
        {
            var data = IslandCodec.FromCodeBytes(code);
            // A layout with an inexact side is rejected before M.Load, so the island on the editor
            // is left as it was.
            if (!data.SideIsExact)
            {
                SetStatus(Tx.T("editor.badLayout")); return false;
            }
            M.Load(data);
            // An island loaded from a player matches that player. A pasted one is on no player
            // yet, so it starts as unsaved.
            M.Dirty = dirty;
            if (data.Cliffs.Count > 0)
            {
                // Log what kinds of hill piece came in, and how many of each.
                var kinds = new SortedDictionary<string, int>();
                foreach (var c in data.Cliffs)
                {
                    string k = $"{(c.Kind == 0 ? "main" : "extension")} {c.W}x{c.H}";
                    kinds[k] = kinds.TryGetValue(k, out int v) ? v + 1 : 1;
                }
                Plugin.Logger.LogInfo("[editor] hill pieces: " + string.Join(", ", kinds.Select(p => $"{p.Key} x{p.Value}")));
            }
            _checkLines.Clear();
            // Bytes left over after decoding are only reported in the status; they are not kept in
            // the island.
            SetStatus(what + ": " + M.Summary() + (data.TrailingBytes > 0 ? Tx.T("summary.unread", data.TrailingBytes) : "") + ".");
            _texDirty = true;
            _uiDirty = true;
            return true;
        }
        catch (Exception ex)
        {
            // A code that fails to decode only sets the status; the exception is not passed on.
            SetStatus(Tx.T("editor.badCode", ex.Message));
            return false;
        }
    }

    private static void ApplyTo(MatchPlayer? player)
    {
        if (!M.HasData) { SetStatus(Tx.T("editor.nothingToApply")); return; }
        if (player == null) { SetStatus(Tx.T("editor.noPlayer")); return; }

        // Problems are counted before applying, but they do not block it; they are only added to
        // the status.
        int bad = M.Check().Count - M.Notes;
        bool ok = Islands.Import(player, IslandCodec.ToCodeBytes(M.Data!), out string what);
        // Unsaved changes are cleared only when the import succeeded.
        if (ok) M.Dirty = false;
        SetStatus(what + (ok && bad > 0 ? $" {bad} placement problem(s) were present." : ""));
        _uiDirty = true;     // the title no longer shows unsaved changes
    }

    private static void PasteCode()
    {
        var bytes = Clipboard.ReadIslandCode(out string why);
        if (bytes == null) { SetStatus(why); return; }
        // A failed load has already set its own status, so the result is not needed here.
        Load(bytes, dirty: true, Tx.T("editor.pasted"));
    }

    private static void CopyCode()
    {
        if (!M.HasData) { SetStatus(Tx.T("editor.nothingToCopy")); return; }
        string text = Convert.ToBase64String(IslandCodec.ToCodeBytes(M.Data!));
        // The status reports the length of the Base64 text, not of the raw code bytes.
        SetStatus(Clipboard.SetText(text) ? Tx.T("editor.copied", text.Length) : Tx.T("clipboard.failed"));
    }
}

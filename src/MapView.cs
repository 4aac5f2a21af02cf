using MelsaNex.UiKit.Custom;
using UnityEngine;

namespace MelsaNex.IslandTools;

/// <summary>
/// The editor's map: draws the island into a texture the size of the panel, zooms and pans it,
/// and turns a point on the panel back into the tile drawn there. A tile covers a square of
/// <c>_cell</c> pixels; the island's top-left corner sits at <c>_origin</c>, in the image's pixels
/// from its top-left corner, y down, the same frame the pointer events use.
/// </summary>
internal static class MapView
{
    private const int MaxCell = 64;             // zooming in stops here, unless the fit is already larger
    private const float ZoomStep = 1.25f;       // one scroll step scales the cells by this much
    private static readonly Color32 Background = new(18, 20, 26, 255);
    private static readonly Color32 HillPiece = new(120, 88, 56, 255);     // darker than bare hill ground
    private static readonly Color32 Problem = new(230, 40, 40, 255);
    private static readonly Color32 Unknown = new(255, 0, 255, 255);       // a value no colour is known for

    private static Texture2D? _tex;
    private static Color32[]? _pixels;          // the island as last drawn, before the marks
    private static int _w, _h;                  // the panel's size as last measured; 0 until then
    private static int _side;                   // the side the view was fitted to; 0 = no view yet
    private static int _cell = 1;
    private static Vector2 _origin;             // kept as a float so that slow pans add up

    /// <summary>True once an island was drawn, so <see cref="Upload"/> has pixels to start from.</summary>
    internal static bool Ready => _pixels != null;

    // Before the panel has been measured, the map's default size stands in.
    private static int W => _w > 0 ? _w : 600;
    private static int H => _h > 0 ? _h : 600;

    /// <summary>Reads the panel's size; a new size fits the view anew.</summary>
    internal static void Measure(UiImage map)
    {
        int w = Mathf.RoundToInt(map.Size.x), h = Mathf.RoundToInt(map.Size.y);
        if (w == _w && h == _h) return;
        _w = w; _h = h;
        Fit();
    }

    /// <summary>The largest whole cell size that shows the whole island, the island centred.</summary>
    internal static void Fit()
    {
        // Nothing drawn yet: Render fits once it knows the side.
        if (_side <= 0) return;
        _cell = Mathf.Max(1, Mathf.Min(W, H) / _side);
        int span = _cell * _side;
        _origin = new Vector2((W - span) / 2, (H - span) / 2);
    }

    /// <summary>Scales the cells by <paramref name="steps"/> scroll steps, keeping the point under
    /// <paramref name="at"/> where it is.</summary>
    internal static void Zoom(float steps, Vector2 at)
    {
        int before = _cell;
        var under = (at - Origin) / before;     // the pointer's place on the island, in cells
        int next = Mathf.RoundToInt(before * MathF.Pow(ZoomStep, steps));
        // Small cells round back to themselves; every step moves them by at least a pixel.
        if (next == before) next += Math.Sign(steps);
        _cell = Mathf.Clamp(next, 1, Mathf.Max(MaxCell, before));
        _origin = at - under * _cell;
    }

    /// <summary>Moves the island with the pointer.</summary>
    internal static void Pan(Vector2 delta) => _origin += delta;

    /// <summary>Draws the island into pixels the size of the panel, kept for <see cref="Upload"/>.
    /// With <paramref name="yUp"/> tile row 0 is at the bottom of the picture.</summary>
    internal static void Render(EditorModel m, bool yUp)
    {
        if (!m.HasData) return;
        var d = m.Data!;
        int side = m.Side;
        // A new island, or the first since Open, gets a view fitted to it.
        if (side != _side) { _side = side; Fit(); }

        // One colour per cell, the layers in the order they cover each other.
        var cells = new Color32[side * side];
        for (int i = 0; i < cells.Length; i++) cells[i] = Pick(EditorWindow.GroundColors, d.Ground[i]);
        foreach (var c in d.Cliffs) Mark(m, cells, m.CliffFootprint(c), HillPiece);
        for (int i = 0; i < cells.Length; i++)
            if (d.Nature[i] != -1) cells[i] = Pick(EditorWindow.NatureColors, d.Nature[i]);
        foreach (var b in d.Buildings) Mark(m, cells, m.Footprint(b), EditorWindow.BuildingColor(b.Type));
        Mark(m, cells, m.Problems, Problem);

        if (_tex == null || _tex.width != W || _tex.height != H) _tex = new Texture2D(W, H);
        var px = new Color32[W * H];
        Array.Fill(px, Background);
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
            {
                var colour = cells[y * side + x];
                var (l, t) = Corner(x, Row(y, side, yUp));
                Rect(px, l, t, _cell, _cell, _ => colour);
            }
        _pixels = px;
    }

    /// <summary>Shows the drawn island on the map with the marked cells tinted and outlined.
    /// A side of 0 (no island) leaves the map empty.</summary>
    internal static void Upload(IEnumerable<(int, int)>? marks, Color32 outline, float fill, int side, bool yUp, UiImage? map)
    {
        if (map == null) return;
        if (side <= 0 || _pixels == null || _tex == null) { map.Texture = null; return; }
        var px = (Color32[])_pixels.Clone();
        if (marks != null)
        {
            // The marks in the picture's columns and rows, so the neighbour above is row - 1
            // whichever way y runs.
            var shown = new HashSet<(int, int)>();
            foreach (var (x, y) in marks) shown.Add((x, Row(y, side, yUp)));
            int c = _cell;
            foreach (var (col, row) in shown)
            {
                var (l, t) = Corner(col, row);
                Rect(px, l, t, c, c, p => Blend(p, outline, fill));
                // The outline runs inside the cell, along each side that borders an unmarked cell.
                if (!shown.Contains((col - 1, row))) Rect(px, l, t, 1, c, _ => outline);
                if (!shown.Contains((col + 1, row))) Rect(px, l + c - 1, t, 1, c, _ => outline);
                if (!shown.Contains((col, row - 1))) Rect(px, l, t, c, 1, _ => outline);
                if (!shown.Contains((col, row + 1))) Rect(px, l, t + c - 1, c, 1, _ => outline);
            }
        }
        _tex.SetPixels32(px);
        _tex.Apply();
        map.Texture = _tex;
    }

    /// <summary>The tile drawn under a point in the image's pixels (from the top-left, y down).
    /// <paramref name="clamp"/> gives the nearest edge tile for a point off the island.</summary>
    internal static void TileAt(Vector2 at, bool yUp, bool clamp, out int x, out int y)
    {
        var o = Origin;
        // Floor, not truncation, so points left of or above the island give negative tiles.
        x = Mathf.FloorToInt((at.x - o.x) / _cell);
        y = Row(Mathf.FloorToInt((at.y - o.y) / _cell), _side, yUp);
        if (!clamp) return;
        x = Mathf.Clamp(x, 0, _side - 1);
        y = Mathf.Clamp(y, 0, _side - 1);
    }

    /// <summary>Drops the texture and the view, so the next Open measures and fits anew.</summary>
    internal static void Release()
    {
        _tex = null;
        _pixels = null;
        _w = _h = _side = 0;
        _cell = 1;
        _origin = Vector2.zero;
    }

    // Drawing and TileAt both read the corner in whole pixels, so every pixel belongs to exactly
    // one tile and TileAt finds the tile drawn there.
    private static Vector2 Origin => new(Mathf.FloorToInt(_origin.x), Mathf.FloorToInt(_origin.y));

    /// <summary>A tile row's row in the picture, counted from the top; the flip is its own inverse.</summary>
    private static int Row(int y, int side, bool yUp) => yUp ? side - 1 - y : y;

    /// <summary>The top-left pixel of a picture cell, in the image's pixels.</summary>
    private static (int L, int T) Corner(int col, int row) => ((int)Origin.x + col * _cell, (int)Origin.y + row * _cell);

    /// <summary>Paints a rectangle given from the image's top-left, clipped to the texture.</summary>
    private static void Rect(Color32[] px, int left, int top, int w, int h, Func<Color32, Color32> paint)
    {
        int tw = _tex!.width, th = _tex.height;
        int x0 = Mathf.Max(left, 0), x1 = Mathf.Min(left + w, tw);
        for (int y = Mathf.Max(top, 0); y < Mathf.Min(top + h, th); y++)
        {
            int row = (th - 1 - y) * tw;    // texture row 0 is the bottom of the image
            for (int x = x0; x < x1; x++) px[row + x] = paint(px[row + x]);
        }
    }

    private static void Mark(EditorModel m, Color32[] cells, IEnumerable<(int x, int y)> at, Color32 colour)
    {
        // Footprints and problems may reach past the edge; only cells on the grid are coloured.
        foreach (var (x, y) in at)
            if (m.InBounds(x, y)) cells[m.Cell(x, y)] = colour;
    }

    /// <summary>A ground or nature value out of the colour table is drawn, not thrown on.</summary>
    private static Color32 Pick(Color32[] colours, int i) => i >= 0 && i < colours.Length ? colours[i] : Unknown;

    private static Color32 Blend(Color32 a, Color32 b, float t) => new(
        (byte)Mathf.RoundToInt(a.r + (b.r - a.r) * t),
        (byte)Mathf.RoundToInt(a.g + (b.g - a.g) * t),
        (byte)Mathf.RoundToInt(a.b + (b.b - a.b) * t),
        255);
}

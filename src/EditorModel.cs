/*
 * Holds an island map being edited and applies every change to it: brush strokes and shapes on the
 * ground or nature array, building placement, hills, land growing and shrinking, undo/redo, and a
 * check before saving. Pointer input arrives one cell at a time through PointerDown, PointerDrag
 * and PointerUp. PointerDown takes one snapshot, so a whole drag undoes as one step, and shape
 * tools restore the layer saved at drag start before each redraw. Snapshots deep-copy ground,
 * nature, buildings and cliffs into a capped undo list, and any new snapshot empties redo. Hills
 * exist both as ground value 4 and as cliff entries, so placing, removing, auto-filling and
 * checking all compare the two.
 */
namespace MelsaNex.IslandTools;

/// <summary>
/// Everything the editor does that isn't drawing: the brush
/// math, the layers, the selected item, undo/redo, and the checks you
/// run before saving.
/// </summary>
internal sealed class EditorModel
{
    /// <summary>
    /// Built anew on every read, so the labels follow whatever Tx returns at that moment. The index
    /// is the ground value itself: ClickHill and Check look up a cell's terrain name with it.
    /// </summary>
    public static string[] GroundNames { get { return new string[] { Tx.T("ground.0"), Tx.T("ground.1"), Tx.T("ground.2"), Tx.T("ground.3"), Tx.T("ground.4"), Tx.T("ground.5"), Tx.T("ground.6") }; } }
    /// <summary>
    /// Also rebuilt on every read, like GroundNames.
    /// </summary>
    public static string[] NatureNames { get { return new string[] { Tx.T("nature.0"), Tx.T("nature.1"), Tx.T("nature.2"), Tx.T("nature.3"), Tx.T("nature.4"), Tx.T("nature.5") }; } }

    // Tool settings, kept while switching tools.
    public int GroundBrush = 2;
    public int NatureBrush = 0;
    /// <summary>
    /// StampBrush uses BrushSize - 1 as a radius, so any value of 1 or less stamps just the one
    /// cell. DrawBoxEllipse also uses it as the outline thickness.
    /// </summary>
    public int BrushSize = 1;                      // 1 = a single cell
    public bool FillShapes = true;
    /// <summary>
    /// Put mirrors each stamp across the vertical centre line (SymX), the horizontal one (SymY), or
    /// both, which gives four cells.
    /// </summary>
    public bool SymX, SymY;
    public int BType;                              // building type being placed
    /// <summary>
    /// Every reader normalises it with ((o % 4) + 4) % 4, so a negative value wraps: -1 becomes 3.
    /// </summary>
    public int BOrient;                            // quarter turns, 0..3
    public bool BMirror;
    public int BHealth;                            // 0 = the table default
    public int HillShape;                          // index into HillShapes
    /// <summary>
    /// SprayRadius is in cells; SprayDensity is the percent chance that each cell in the disc gets
    /// a stamp.
    /// </summary>
    public int SprayRadius = 3, SprayDensity = 35;

    /// <summary>The hill pieces you can place.</summary>
    public static (int w, int h, int kind, string name)[] HillShapes { get { return new (int w, int h, int kind, string name)[] { (3, 3, 0, Tx.T("hill.h33")), (2, 2, 0, Tx.T("hill.h22")), (2, 2, 1, Tx.T("hill.s22")), (1, 2, 1, Tx.T("hill.s12")), (1, 1, 1, Tx.T("hill.s11")) }; } }

    /// <summary>
    /// Parsed once for each model. Every entry lists cell offsets relative to the anchor, and
    /// Footprint rotates and mirrors those offsets. Hp is the default that CurrentBuilding and
    /// SetAllHpToDefault fall back on.
    /// </summary>
    public BuildingTable Table = BuildingTable.Parse(
        "0: Archery Range | tier=2 hp=60 | [[0,0],[-1,0],[0,-1],[-1,-1],[-1,-2]]\n1: Barracks | tier=1 hp=60 | [[-1,1],[0,1],[0,0],[0,-1],[1,0],[1,-1]]\n2: Castle | tier=1 hp=200 | [[-1,-1],[-1,0],[-1,1],[-1,2],[0,-1],[0,0],[0,1],[0,2],[1,-1],[1,0],[1,1],[1,2],[2,-1],[2,0],[2,1],[2,2]]\n3: Cathedral | tier=2 hp=40 | [[1,0],[0,0],[-1,0],[-2,0],[0,1],[0,-1]]\n4: Church | tier=1 hp=15 | [[0,0],[-1,0],[-2,0]]\n5: Cottage | tier=1 hp=10 | [[0,0],[0,1]]\n6: Dock | tier=1 hp=50 | [[0,0],[1,0],[2,0],[2,1],[3,0],[3,1],[4,-1],[4,0],[4,1],[5,-1],[5,0],[5,1]]\n7: Farm | tier=1 hp=15 | [[0,1],[0,0],[0,-1],[0,-2],[1,1],[1,0],[1,-1],[1,-2]]\n8: Guard Tower | tier=2 hp=40 | [[0,0],[-1,0],[0,-1],[-1,-1]]\n9: Guard Tower Up | tier=2 hp=40 | [[0,0],[-1,0],[0,-1],[-1,-1]]\n10: Hospital | tier=2 hp=40 | [[0,0],[-1,0],[1,0],[0,-1],[0,1]]\n11: House | tier=1 hp=15 | [[0,0],[-1,0],[0,-1]]\n12: Lumber Camp | tier=3 hp=20 | [[0,0],[-1,0],[-1,1],[-2,1]]\n13: Market | tier=3 hp=10 | [[0,0],[1,0],[1,1],[0,1]]\n14: Sorcerer Tower | tier=2 hp=20 | [[0,0],[1,0],[0,1]]\n15: Stone Quarry | tier=3 hp=20 | [[0,0],[0,1],[1,0]]\n16: Storage | tier=2 hp=20 | [[0,0],[1,0],[0,-1],[1,-1],[0,1],[1,1]]\n17: University | tier=1 hp=50 | [[0,1],[0,0],[0,-1],[1,1],[1,-1],[2,1],[2,-1]]\n18: Wall | tier=1 hp=50 | [[0,0]]\n19: Windmill | tier=2 hp=20 | [[0,0],[-1,0],[-1,1],[0,1]]\n20: Wonder | tier=3 hp=150 | [[3,-1],[3,0],[3,1],[2,-1],[2,0],[2,1],[1,-1],[1,0],[1,1],[0,-1],[0,0],[0,1],[-1,-1],[-1,0],[-1,1]]\n21: Fishing Ship | tier=2 hp=30 | [[0,0],[0,1]]\n22: Lighthouse | tier=3 hp=50 | [[0,0],[-1,0],[0,-1],[-1,-1]]\n23: Land Camp | tier=3 hp=20 | [[0,0],[1,1],[0,1],[-1,1]]");

    /// <summary>
    /// Used only by Spray. It has no fixed seed, so the same spray gives a different pattern each
    /// time.
    /// </summary>
    private readonly System.Random _rng = new System.Random();

    /// <summary>
    /// Null until Load. Members that write through Data! first check HasData, or are reached only
    /// from methods that do.
    /// </summary>
    public IslandData? Data;
    public EditLayer Layer;
    public EditTool Tool;

    /// <summary>
    /// Filled by Check and cleared by Load, Apply, Check and ClearNatureUnderBuildings. It can hold
    /// coordinates outside the grid when a footprint runs off the edge.
    /// </summary>
    public List<(int x, int y)> Problems = new List<(int x, int y)>();
    /// <summary>What the last hill click did, or null. Shown back to you.</summary>
    public string? HillMessage;

    /// <summary>
    /// The oldest snapshot is at index 0. PushUndo drops it once the list passes 60 entries.
    /// </summary>
    private readonly List<Snapshot> _undo = new List<Snapshot>();
    private readonly List<Snapshot> _redo = new List<Snapshot>();

    /// <summary>
    /// Set only for the drag-shape tools (line, rect, square, circle, oval).
    /// </summary>
    private (int x, int y)? _dragStart;                 // drag tools
    /// <summary>
    /// A copy of the active layer from PointerDown. PointerDrag copies it back before each redraw,
    /// so only the latest shape preview stays.
    /// </summary>
    private int[]? _baseLayer;                          // layer state when the drag started
    /// <summary>
    /// Open for Point and Spray strokes. PointerDrag keeps stamping only while it is set.
    /// </summary>
    private bool _strokeOpen;                           // a brush/spray stroke in progress

    /// <summary>
    /// Needs a side that is both exact and positive. Edits, undo and checks do nothing without it.
    /// </summary>
    public bool HasData { get { return Data != null && Data.SideIsExact && Data.Side > 0; } }
    public int Side { get { return Data != null ? Data.Side : 0; } }
    public bool Dirty;
    public bool CanUndo { get { return _undo.Count > 0; } }
    public bool CanRedo { get { return _redo.Count > 0; } }

    /// <summary>
    /// Reads and writes the active layer's brush. Any layer other than Nature, including Buildings
    /// and Hills, uses GroundBrush.
    /// </summary>
    public int Brush
    {
        get { return Layer == EditLayer.Nature ? NatureBrush : GroundBrush; }
        set { if (Layer == EditLayer.Nature) NatureBrush = value; else GroundBrush = value; }
    }

    /// <summary>
    /// Returns the live array, not a copy, so writes through it change Data directly. Every layer
    /// except Nature maps to Ground.
    /// </summary>
    private int[] LayerArray
    {
        get { return Layer == EditLayer.Nature ? Data!.Nature : Data!.Ground; }
    }

    /// <summary>Flat index of a cell, row by row.</summary>
    public int Cell(int x, int y) { return y * Side + x; }

    /// <summary>
    /// With no data Side is 0, so every cell counts as out of bounds.
    /// </summary>
    public bool InBounds(int x, int y)
    {
        return x >= 0 && y >= 0 && x < Side && y < Side;
    }

    // --- document ---------------------------------------------------------

    public void Load(IslandData d)
    {
        // History, drag state and problem marks all refer to the previous island, so they are
        // dropped here.
        Data = d;
        _undo.Clear();
        _redo.Clear();
        _dragStart = null;
        _baseLayer = null;
        Problems.Clear();
        Dirty = false;
    }

    /// <summary>A fresh, water only island of that side, ready to paint.</summary>
    public void NewBlank(int side) { Load(IslandData.Blank(side)); }

    /// <summary>
    /// Clones both arrays and every building and cliff. Later edits to the live data therefore
    /// cannot reach the stored state.
    /// </summary>
    private Snapshot Snap()
    {
        return new Snapshot
        {
            Ground = (int[])Data!.Ground.Clone(),
            Nature = (int[])Data.Nature.Clone(),
            Buildings = Data.Buildings.ConvertAll(b => b.Clone()),
            Cliffs = Data.Cliffs.ConvertAll(c => c.Clone()),
        };
    }

    /// <summary>
    /// Call this before the change, because it records the state to go back to. A new edit clears
    /// redo, since those states no longer follow from the current one.
    /// </summary>
    public void PushUndo()
    {
        _undo.Add(Snap());
        if (_undo.Count > 60) _undo.RemoveAt(0);
        _redo.Clear();
    }

    /// <summary>
    /// Installs the snapshot's own objects without copying. The caller has already removed the
    /// snapshot from its list, so nothing else holds it. This always marks Dirty, even when it
    /// returns to the saved state.
    /// </summary>
    private void Apply(Snapshot s)
    {
        var d = Data!;
        d.Ground = s.Ground;
        d.Nature = s.Nature;
        d.Buildings = s.Buildings;
        d.Cliffs = s.Cliffs;
        Dirty = true;
        Problems.Clear();
    }

    /// <summary>
    /// The current state goes onto redo first, so Redo can bring it back.
    /// </summary>
    public void Undo()
    {
        if (!HasData || _undo.Count == 0) return;
        _redo.Add(Snap());
        var s = _undo[_undo.Count - 1];
        _undo.RemoveAt(_undo.Count - 1);
        Apply(s);
    }

    public void Redo()
    {
        // Mirrors Undo: the current state is pushed to undo before the redo state is applied.
        if (!HasData || _redo.Count == 0) return;
        _undo.Add(Snap());
        var s = _redo[_redo.Count - 1];
        _redo.RemoveAt(_redo.Count - 1);
        Apply(s);
    }

    // --- drawing ----------------------------------------------------------

    /// <summary>Stamp the current brush at a cell, mirrored if symmetry is on.</summary>
    private void Put(int x, int y)
    {
        // With side 10, a click at (2,3) with both symmetries on sets (2,3), (7,3), (2,6) and
        // (7,6). Cells off the grid are skipped without notice. On an odd side, a cell on the
        // centre line mirrors onto itself.
        int side = Side;
        var arr = LayerArray;
        int brush = Brush;
        void Set(int px, int py)
        {
            if (px < 0 || py < 0 || px >= side || py >= side) return;
            arr[py * side + px] = brush;
        }
        Set(x, y);
        if (SymX) Set(side - 1 - x, y);
        if (SymY) Set(x, side - 1 - y);
        if (SymX && SymY) Set(side - 1 - x, side - 1 - y);
    }

    /// <summary>One brush step out from a point: a disc of BrushSize cells.</summary>
    private void StampBrush(int x, int y)
    {
        // Uses radius r = BrushSize - 1 and keeps offsets where dx²+dy² <= r² + r/2. For BrushSize
        // 3, r = 2 and the limit is 5. That keeps (2,1) but not (2,2), so the stamp is a 5x5
        // square minus its four corners: 21 cells, each passed through Put for symmetry.
        int r = BrushSize - 1;
        if (r <= 0) { Put(x, y); return; }
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
                if (dx * dx + dy * dy <= r * r + r * 0.5)
                    Put(x + dx, y + dy);
    }

    /// <summary>
    /// Does a 4-connected fill of the region that shares the start cell's value. It uses an
    /// explicit stack rather than recursion and writes the array directly, so symmetry and brush
    /// size do not apply. If the region already has the brush value, nothing would change and it
    /// returns at once.
    /// </summary>
    private void FloodFill(int x0, int y0)
    {
        var arr = LayerArray;
        int target = arr[Cell(x0, y0)];
        int brush = Brush;
        if (target == brush) return;
        var stack = new Stack<(int x, int y)>();
        var seen = new bool[arr.Length];
        stack.Push((x0, y0));
        while (stack.Count > 0)
        {
            var (x, y) = stack.Pop();
            if (!InBounds(x, y)) continue;
            int c = Cell(x, y);
            if (seen[c] || arr[c] != target) continue;
            seen[c] = true;
            arr[c] = Brush;
            stack.Push((x + 1, y)); stack.Push((x - 1, y));
            stack.Push((x, y + 1)); stack.Push((x, y - 1));
        }
    }

    /// <summary>
    /// Bresenham's line in all directions, with a brush stamp at every visited cell. From (0,0) to
    /// (3,1) it visits (0,0), (1,0), (2,1) and (3,1).
    /// </summary>
    private void DrawLine(int x0, int y0, int x1, int y1)
    {
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        int err = dx + dy;
        while (true)
        {
            StampBrush(x0, y0);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    /// <summary>
    /// Sorts the corners first, so it does not matter which way the drag went. A filled rectangle
    /// puts single cells and ignores brush size; an outline draws four brushed lines.
    /// </summary>
    private void DrawRect(int x0, int y0, int x1, int y1)
    {
        int left = Math.Min(x0, x1), right = Math.Max(x0, x1);
        int top = Math.Min(y0, y1), bot = Math.Max(y0, y1);
        if (FillShapes)
        {
            for (int y = top; y <= bot; y++)
                for (int x = left; x <= right; x++)
                    Put(x, y);
        }
        else
        {
            DrawLine(left, top, right, top);
            DrawLine(right, top, right, bot);
            DrawLine(right, bot, left, bot);
            DrawLine(left, bot, left, top);
        }
    }

    /// <summary>
    /// The side is the larger of the two drag extents, laid out in the drag's direction. Dragging
    /// from (5,5) to (2,7) gives s = 3 and the far corner (2,8).
    /// </summary>
    private void DrawSquare(int x0, int y0, int x1, int y1)
    {
        int s = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
        DrawRect(x0, y0, x0 + (x1 >= x0 ? s : -s), y0 + (y1 >= y0 ? s : -s));
    }

    /// <summary>
    /// Draws the ellipse inside the inclusive box. The radii are half the box width counting both
    /// end cells. For a box from 0 to 4, cx = 2 and rx = 2.5, so cell 4 gives 0.8 and lies inside.
    /// Only cells on the grid are scanned.
    /// </summary>
    private void DrawBoxEllipse(int xa, int ya, int xb, int yb)
    {
        if (xa > xb) { int t = xb; xb = xa; xa = t; }
        if (ya > yb) { int t = yb; yb = ya; ya = t; }
        double cx = (xa + xb) / 2.0, cy = (ya + yb) / 2.0;
        double rx = (xb - xa + 1) / 2.0, ry = (yb - ya + 1) / 2.0;
        bool Inside(int x, int y)
        {
            double px = (x - cx) / rx, py = (y - cy) / ry;
            return px * px + py * py <= 1.0;
        }
        for (int y = Math.Max(ya, 0); y <= Math.Min(yb, Side - 1); y++)
            for (int x = Math.Max(xa, 0); x <= Math.Min(xb, Side - 1); x++)
            {
                if (!Inside(x, y)) continue;
                if (FillShapes) { Put(x, y); continue; }
                // Outline: keep a pixel when some neighbour is outside.
                bool edge = false;
                // A cell is an edge if a point up to BrushSize steps away along either axis falls
                // outside, so the outline is about BrushSize cells thick.
                for (int r = 1; r <= BrushSize && !edge; r++)
                    edge = !Inside(x + r, y) || !Inside(x - r, y) || !Inside(x, y + r) || !Inside(x, y - r);
                if (edge) Put(x, y);
            }
    }

    private void DrawCircle(int cx, int cy, int x1, int y1)
    {
        // The radius is the rounded distance to the pointer. An offset of (3,4) gives r = 5, which
        // becomes an 11x11 box.
        int r = (int)Math.Round(Math.Sqrt((x1 - cx) * (double)(x1 - cx) + (y1 - cy) * (double)(y1 - cy)));
        DrawBoxEllipse(cx - r, cy - r, cx + r, cy + r);
    }

    /// <summary>
    /// Picks each cell of a disc of radius SprayRadius with chance SprayDensity/100, and gives each
    /// picked cell a full brush stamp. A density of 0 paints nothing; 100 or more paints every
    /// cell.
    /// </summary>
    private void Spray(int cx, int cy)
    {
        int r = SprayRadius;
        double p = SprayDensity / 100.0;
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                if (dx * dx + dy * dy > r * r) continue;
                if (_rng.NextDouble() >= p) continue;
                StampBrush(cx + dx, cy + dy);
            }
    }

    // --- land shape ---------------------------------------------------------

    private static bool IsLand(int g) { return g != 0 && g != 1; }

    /// <summary>True when one of the four neighbours' ground passes the test.</summary>
    private bool Neigh4(int x, int y, Func<int, bool> test)
    {
        // Always reads Data.Ground, whatever the active layer. Neighbours off the grid never pass
        // the test, so the map edge does not count as water.
        foreach (var (dx, dy) in new (int, int)[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            int nx = x + dx, ny = y + dy;
            if (InBounds(nx, ny) && test(Data!.Ground[Cell(nx, ny)])) return true;
        }
        return false;
    }

    /// <summary>
    /// Outlines, grows or shrinks the land by one cell ("outline", "grow",
    /// "shrink"), as one undo step.
    /// </summary>
    public void Morph(string mode)
    {
        // Reads from src and writes to dst, so a cell changed in this pass cannot affect its
        // neighbours. Grow and shrink therefore move the coast by exactly one cell. Outline and
        // grow use the ground brush on the Ground layer and a fixed value on other layers; shrink
        // writes 0. The undo step is pushed before any of this.
        if (!HasData) return;
        PushUndo();
        int[] src = Data!.Ground;
        int[] dst = (int[])src.Clone();
        bool useBrush = Layer == EditLayer.Ground;
        for (int y = 0; y < Side; y++)
            for (int x = 0; x < Side; x++)
            {
                bool land = IsLand(src[Cell(x, y)]);
                if (mode == "outline" && land && Neigh4(x, y, v => !IsLand(v)))
                    dst[Cell(x, y)] = useBrush ? GroundBrush : 3;
                if (mode == "grow" && !land && Neigh4(x, y, IsLand))
                    dst[Cell(x, y)] = useBrush ? GroundBrush : 2;
                if (mode == "shrink" && land && Neigh4(x, y, v => !IsLand(v)))
                    dst[Cell(x, y)] = 0;
            }
        Data.Ground = dst;
        Dirty = true;
    }

    // --- pointer -----------------------------------------------------------
    // Fed one cell at a time; PointerDown pushes the undo step, so one drag
    // is one undo step.

    public bool StrokeActive { get { return _dragStart.HasValue || _strokeOpen; } }

    public void PointerDown(int x, int y)
    {
        if (!HasData || !InBounds(x, y)) return;
        // ClickHill handles its own undo step and only pushes one when something changes.
        if (Layer == EditLayer.Hills) { ClickHill(x, y); return; }
        PushUndo();
        Dirty = true;
        _strokeOpen = true;
        // A building click is complete in itself: it removes the building under the cell, or else
        // places the current one. The stroke is closed right away so a drag does nothing more.
        if (Layer == EditLayer.Buildings)
        {
            int hit = HitBuilding(x, y);
            if (hit >= 0) Data!.Buildings.RemoveAt(hit);
            else
            {
                var (type, orient, mirror, hp) = CurrentBuilding(x, y);
                Data!.Buildings.Add(new IslandBuilding { Type = type, X = x, Y = y, Orient = orient, Mirror = mirror, Health = hp, Turn = 0 });
            }
            _strokeOpen = false;
            return;
        }
        switch (Tool)
        {
            case EditTool.Point:
                StampBrush(x, y);
                break;
            // Fill is a single action, so its stroke closes at once.
            case EditTool.Fill:
                FloodFill(x, y);
                _strokeOpen = false;
                break;
            case EditTool.Spray:
                Spray(x, y);
                break;
            default:
                // The drag shapes draw nothing until the first PointerDrag.
                _dragStart = (x, y);
                _baseLayer = (int[])LayerArray.Clone();
                break;
        }
    }

    /// <summary>Move with the button still down. Shapes redraw from the cells the drag started on.</summary>
    public void PointerDrag(int x, int y)
    {
        // Point and Spray stamp at each cell reported. Shapes start from the saved layer and
        // redraw from the start cell to the current one.
        if (!HasData || !InBounds(x, y) || Layer == EditLayer.Buildings || Layer == EditLayer.Hills) return;
        if (Tool == EditTool.Point && _strokeOpen) { StampBrush(x, y); return; }
        if (Tool == EditTool.Spray && _strokeOpen) { Spray(x, y); return; }
        if (_dragStart == null) return;
        // Puts back the layer as it was when the drag began, which wipes the previous preview.
        Array.Copy(_baseLayer!, LayerArray, _baseLayer!.Length);
        var (x0, y0) = _dragStart.Value;
        switch (Tool)
        {
            case EditTool.Line: DrawLine(x0, y0, x, y); break;
            case EditTool.Rect: DrawRect(x0, y0, x, y); break;
            case EditTool.Square: DrawSquare(x0, y0, x, y); break;
            case EditTool.Circle: DrawCircle(x0, y0, x, y); break;
            case EditTool.Oval: DrawBoxEllipse(x0, y0, x, y); break;
        }
    }

    /// <summary>
    /// Leaves whatever was drawn in place. The undo step pushed on PointerDown already covers it.
    /// </summary>
    public void PointerUp()
    {
        _dragStart = null;
        _baseLayer = null;
        _strokeOpen = false;
    }

    /// <summary>
    /// Right click removes the building or hill under the cursor, or on a
    /// paint layer picks that cell's value as the brush.
    /// </summary>
    public void RightClick(int x, int y)
    {
        // Removing something pushes an undo step. Picking a colour changes no map data, so it
        // pushes none.
        if (!HasData || !InBounds(x, y)) return;
        if (Layer == EditLayer.Buildings)
        {
            int hit = HitBuilding(x, y);
            if (hit >= 0) { PushUndo(); Data!.Buildings.RemoveAt(hit); Dirty = true; }
            return;
        }
        if (Layer == EditLayer.Hills)
        {
            int hit = HitCliff(x, y);
            if (hit >= 0) { PushUndo(); RemoveCliff(hit); }
            return;
        }
        // Acts as an eyedropper on the Ground or Nature layer.
        Brush = LayerArray[Cell(x, y)];
    }

    // --- hills --------------------------------------------------------------
    //
    // A hill is two things at once: terrain 4 in the ground layer and an
    // entry in the cliff list. Placing one sets both. Removing one clears
    // both, and puts plain ground back where no other hill still covers.

    /// <summary>Cosine and sine of a quarter-turn orientation.</summary>
    private static (int c, int s) CosSin(int orient)
    {
        // Normalises negative orientations. It returns exact integers, so rotated offsets stay on
        // the grid.
        switch (((orient % 4) + 4) % 4)
        {
            case 0: return (1, 0);
            case 1: return (0, 1);
            case 2: return (-1, 0);
            default: return (0, -1);
        }
    }

    /// <summary>
    /// Every cell of the hill's bounding square, after rotating and mirroring
    /// its far corner about the anchor.
    /// </summary>
    public IEnumerable<(int x, int y)> CliffFootprint(int w, int h, int x, int y, int orient, int mirror)
    {
        // Maps only the anchor and the far corner, then lists every cell of the box between them.
        // The rotation sends (dx,dy) to (dx·c − dy·s, dx·s + dy·c), and mirror then flips x. For a
        // 1x2 piece at orient 1, the far corner (0,1) goes to (-1,0), giving cells (x-1,y) and
        // (x,y).
        var (c, s) = CosSin(orient);
        (int x, int y) Map(int dx, int dy)
        {
            int rx = dx * c - dy * s;
            int ry = dx * s + dy * c;
            if (mirror != 0) rx = -rx;
            return (x + rx, y + ry);
        }
        var a = Map(0, 0);
        var b = Map(w - 1, h - 1);
        for (int yy = Math.Min(a.y, b.y); yy <= Math.Max(a.y, b.y); yy++)
            for (int xx = Math.Min(a.x, b.x); xx <= Math.Max(a.x, b.x); xx++)
                yield return (xx, yy);
    }

    public IEnumerable<(int x, int y)> CliffFootprint(IslandCliff c)
    {
        return CliffFootprint(c.W, c.H, c.X, c.Y, c.Orient, c.Mirror);
    }

    /// <summary>The hill you would place at this cell right now.</summary>
    public IslandCliff CurrentHill(int x, int y)
    {
        // Clamps HillShape, so an index out of range picks the first or last piece. Hills share
        // BOrient and BMirror with the building tool.
        var s = HillShapes[Math.Clamp(HillShape, 0, HillShapes.Length - 1)];
        return new IslandCliff { Kind = s.kind, W = s.w, H = s.h, X = x, Y = y, Orient = ((BOrient % 4) + 4) % 4, Mirror = BMirror ? 1 : 0 };
    }

    /// <summary>The cliff entry whose footprint covers this cell, or -1.</summary>
    public int HitCliff(int x, int y)
    {
        // Scans every cliff's footprint in list order, and the first match wins.
        for (int i = 0; i < Data!.Cliffs.Count; i++)
            foreach (var (a, b) in CliffFootprint(Data.Cliffs[i]))
                if (a == x && b == y) return i;
        return -1;
    }

    /// <summary>A click on a free spot places a hill; a click on an existing one takes it away.</summary>
    private void ClickHill(int x, int y)
    {
        // The message is cleared first, so a successful placement leaves it null.
        HillMessage = null;
        int hit = HitCliff(x, y);
        if (hit >= 0) { PushUndo(); RemoveCliff(hit); return; }

        var c = CurrentHill(x, y);
        // Every footprint cell is checked before PushUndo. A rejected click records no undo step
        // and changes nothing, and the first cell that fails sets the message.
        foreach (var (a, b) in CliffFootprint(c))
        {
            if (!InBounds(a, b)) { HillMessage = Tx.T("hill.noFit"); return; }
            int g = Data!.Ground[Cell(a, b)];
            // g is 0, 1 or 6 here, all within GroundNames.
            if (g == 0 || g == 1 || g == 6)
            {
                HillMessage = Tx.T("hill.needLand", a, b, GroundNames[g].ToLowerInvariant());
                return;
            }
            if (HitBuilding(a, b) >= 0) { HillMessage = Tx.T("hill.building", a, b); return; }
            if (HitCliff(a, b) >= 0) { HillMessage = Tx.T("hill.covered", a, b); return; }
        }
        PushUndo();
        Data!.Cliffs.Add(c);
        // Sets ground to 4 and clears the nature on each cell, so the ground layer and the cliff
        // list agree.
        foreach (var (a, b) in CliffFootprint(c))
        {
            Data.Ground[Cell(a, b)] = 4;
            Data.Nature[Cell(a, b)] = -1;
        }
        Dirty = true;
    }

    /// <summary>
    /// Puts a hill on every ground-4 tile that no cliff covers, trying a 3x3
    /// first and settling for smaller pieces where the spot is tight.
    /// Returns how many went in.
    /// </summary>
    public int MakeHillsVisible()
    {
        if (!HasData) return 0;
        int side = Side;
        // Nothing is recorded when there is nothing to cover.
        bool[] invisible = UncoveredHillTiles(out int uncovered);
        if (uncovered == 0) return 0;

        // For each piece and orientation, the offset that puts the low corner
        // of its bounding square on the cell being filled.
        var pieces = new List<(int shape, int orient, int lx, int ly)>();
        // The order is the preference, since the first piece that fits wins: the 3x3, the 2x2, the
        // 1x2 upright, the 1x2 turned, then the 1x1. Hill shape 2 is not tried.
        foreach (var (i, o) in new (int, int)[] { (0, 0), (1, 0), (3, 0), (3, 1), (4, 0) })
        {
            var (w, h, _, _) = HillShapes[i];
            int minX = int.MaxValue, minY = int.MaxValue;
            foreach (var (dx, dy) in CliffFootprint(w, h, 0, 0, o, 0))
            { if (dx < minX) minX = dx; if (dy < minY) minY = dy; }
            // The offset moves the anchor so the box starts at the scanned cell. The turned 1x2
            // covers x-1..x from its anchor, so lx = 1.
            pieces.Add((i, o, -minX, -minY));
        }

        PushUndo();
        int count = 0;
        // The scan runs row by row. The 1x1 piece always fits on an uncovered cell, so every cell
        // found uncovered ends up under some hill, and count is the number of hills added.
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
            {
                if (!invisible[Cell(x, y)]) continue;
                foreach (var (shape, orient, lx, ly) in pieces)
                {
                    var (w, h, k, _) = HillShapes[shape];
                    var hill = new IslandCliff { Kind = k, W = w, H = h, X = x + lx, Y = y + ly, Orient = orient, Mirror = 0 };
                    bool fits = true;
                    foreach (var (a, b) in CliffFootprint(hill))
                        if (!InBounds(a, b) || !invisible[Cell(a, b)]) { fits = false; break; }
                    if (!fits) continue;
                    foreach (var (a, b) in CliffFootprint(hill))
                    {
                        // Marks cells as covered so later pieces cannot overlap this one. Ground
                        // is already 4, so only nature is cleared.
                        invisible[Cell(a, b)] = false;
                        Data!.Nature[Cell(a, b)] = -1;
                    }
                    Data!.Cliffs.Add(hill);
                    count++;
                    break;
                }
            }
        Dirty = true;
        return count;
    }

    /// <summary>How many ground-4 tiles no cliff covers. Zero is the healthy state.</summary>
    public int InvisibleHillTiles()
    {
        if (!HasData) return 0;
        UncoveredHillTiles(out int n);
        return n;
    }

    /// <summary>
    /// Starts with every ground-4 cell marked and unmarks any cell under a cliff. Footprint cells
    /// off the grid are ignored.
    /// </summary>
    private bool[] UncoveredHillTiles(out int count)
    {
        int side = Side;
        var marked = new bool[side * side];
        for (int i = 0; i < marked.Length; i++) marked[i] = Data!.Ground[i] == 4;
        foreach (var c in Data!.Cliffs)
            foreach (var (a, b) in CliffFootprint(c))
                if (InBounds(a, b)) marked[Cell(a, b)] = false;
        count = 0;
        for (int i = 0; i < marked.Length; i++) if (marked[i]) count++;
        return marked;
    }

    /// <summary>
    /// The cliff leaves the list first, so HitCliff below sees only the cliffs that remain. Freed
    /// hill cells become ground 2 whatever they were before, and their nature stays cleared.
    /// </summary>
    private void RemoveCliff(int index)
    {
        var c = Data!.Cliffs[index];
        Data.Cliffs.RemoveAt(index);
        foreach (var (x, y) in CliffFootprint(c))
        {
            if (!InBounds(x, y)) continue;
            // Only take the hill off a hill cell that no other cliff still covers.
            if (Data.Ground[Cell(x, y)] == 4 && HitCliff(x, y) < 0)
                Data.Ground[Cell(x, y)] = 2;
        }
        Dirty = true;
    }

    /// <summary>The (type, orient, mirror, health) the building tool would place now.</summary>
    public (int type, int orient, int mirror, int hp) CurrentBuilding(int x, int y)
    {
        // Uses an explicit BHealth, else the table's positive Hp, else 100. With BHealth 0, a type
        // listed with hp=200 gets 200, and a type missing from the table gets 100.
        int hp = BHealth > 0 ? BHealth : (Table.Get(BType)?.Hp is int def && def > 0 ? def : 100);
        return (BType, ((BOrient % 4) + 4) % 4, BMirror ? 1 : 0, hp);
    }

    /// <summary>
    /// Every cell a building covers, rotated and mirrored about its anchor. A
    /// building with no known shape uses its anchor cell.
    /// </summary>
    public IEnumerable<(int x, int y)> Footprint(int type, int x, int y, int orient, int mirror)
    {
        // Lists each table offset after the same rotation and mirror as CliffFootprint. For the
        // entry with offsets (0,0), (-1,0), (0,-1) at orient 1, the cells become the anchor,
        // (0,-1) and (1,0).
        var shape = Table.Get(type)?.Shape;
        if (shape == null || shape.Length == 0) { yield return (x, y); yield break; }
        var (c, s) = CosSin(orient);
        foreach (var b in shape)
        {
            int rx = b[0] * c - b[1] * s;
            int ry = b[0] * s + b[1] * c;
            if (mirror != 0) rx = -rx;
            yield return (x + rx, y + ry);
        }
    }

    public IEnumerable<(int x, int y)> Footprint(IslandBuilding b)
    {
        return Footprint(b.Type, b.X, b.Y, b.Orient, b.Mirror);
    }

    /// <summary>The building whose footprint covers this cell, or -1.</summary>
    public int HitBuilding(int x, int y)
    {
        // Scans in list order and returns the first building whose footprint includes the cell.
        for (int i = 0; i < Data!.Buildings.Count; i++)
            foreach (var (bx, by) in Footprint(Data.Buildings[i]))
                if (bx == x && by == y) return i;
        return -1;
    }

    // --- checks -----------------------------------------------------------

    /// <summary>
    /// Flags problems before you save. Returns a line per problem; Problems
    /// holds the cells to mark.
    /// </summary>
    public List<string> Check()
    {
        // Problems and Notes are reset first, so stale marks vanish even when there is no data.
        Problems.Clear();
        Notes = 0;
        var msgs = new List<string>();
        if (!HasData) return msgs;
        // Maps each cell to the last building index that covered it, so an overlap is reported
        // against the most recent earlier building there.
        var owner = new Dictionary<(int, int), int>(); // cell -> building idx
        for (int i = 0; i < Data!.Buildings.Count; i++)
        {
            var b = Data.Buildings[i];
            string name = Table.NameOf(b.Type);
            foreach (var (bx, by) in Footprint(b))
            {
                // A cell off the grid is reported and skips the other tests, which would index
                // outside the arrays.
                if (!InBounds(bx, by))
                {
                    Problems.Add((bx, by));
                    msgs.Add(Tx.T("check.outside", name, b.X, b.Y));
                    continue;
                }
                // A building's cells must have nature -1, the value that ClearNatureUnderBuildings
                // writes.
                if (Data.Nature[Cell(bx, by)] != -1)
                {
                    Problems.Add((bx, by));
                    msgs.Add(Tx.T("check.nature", name, b.X, b.Y, bx, by));
                }
                int ground = Data.Ground[Cell(bx, by)];
                if ((ground == 0 || ground == 1) && b.Type != 6 && b.Type != 21 && b.Type != 22)
                {
                    // Only docks, fishing ships and lighthouses belong in water.
                    Problems.Add((bx, by));
                    msgs.Add(Tx.T("check.water", name, b.X, b.Y, bx, by));
                }
                if (ground == 4)
                {
                    Problems.Add((bx, by));
                    msgs.Add(Tx.T("check.onHill", name, b.X, b.Y, bx, by));
                }
                // The other != i test stops a building from clashing with itself if its shape
                // lists the same cell twice.
                if (owner.TryGetValue((bx, by), out int other) && other != i)
                {
                    Problems.Add((bx, by));
                    msgs.Add(Tx.T("check.overlapsBuilding", name, b.X, b.Y, Table.NameOf(Data.Buildings[other].Type), bx, by));
                }
                owner[(bx, by)] = i;
            }
        }
        // Buildings that come from mods, or that the table doesn't know,
        // are counted per type and reported as notes.
        var unknown = new SortedDictionary<int, int>();
        // Types missing from the table or marked FromMod are counted by type. The sorted
        // dictionary keeps the messages in ascending type order.
        foreach (var b in Data.Buildings)
        {
            var info = Table.Get(b.Type);
            if (info == null || info.FromMod)
                unknown[b.Type] = unknown.TryGetValue(b.Type, out int n) ? n + 1 : 1;
        }
        foreach (var (id, n) in unknown)
            msgs.Add(Table.Get(id) != null
                ? Tx.T("check.modBuilding", Table.NameOf(id), n)
                : Tx.T("check.unknownBuilding", id, n));
        // These notes add no cells to Problems. Notes holds the number of distinct types reported.
        Notes = unknown.Count;

        var cliffOwner = new Dictionary<(int, int), int>();
        // Each cell of a hill's footprint must be ground 4 and belong to no other hill. Ground
        // values outside GroundNames are shown as "#" plus the number.
        for (int i = 0; i < Data.Cliffs.Count; i++)
        {
            var c = Data.Cliffs[i];
            string what = Tx.T("check.hill", c.W, c.H);
            foreach (var (a, b) in CliffFootprint(c))
            {
                if (!InBounds(a, b)) { Problems.Add((a, b)); msgs.Add(Tx.T("check.outside", what, c.X, c.Y)); continue; }
                int g = Data.Ground[Cell(a, b)];
                if (g != 4)
                {
                    Problems.Add((a, b));
                    msgs.Add(Tx.T("check.notHillGround", what, c.X, c.Y, a, b, g >= 0 && g < GroundNames.Length ? GroundNames[g].ToLowerInvariant() : "#" + g));
                }
                if (cliffOwner.TryGetValue((a, b), out int other) && other != i)
                {
                    Problems.Add((a, b));
                    msgs.Add(Tx.T("check.overlapHill", what, c.X, c.Y, a, b));
                }
                cliffOwner[(a, b)] = i;
            }
        }
        // Uncovered hill tiles give a single count line, and their cells are not marked.
        int stranded = InvisibleHillTiles();
        if (stranded > 0) msgs.Add(Tx.T("check.invisible", stranded));
        return msgs;
    }

    /// <summary>Wipes the nature every building stands on.</summary>
    public void ClearNatureUnderBuildings()
    {
        // Footprint cells off the grid are skipped. Problems is cleared because nature marks from
        // the last check may no longer apply.
        if (!HasData) return;
        PushUndo();
        foreach (var b in Data!.Buildings)
            foreach (var (x, y) in Footprint(b))
                if (InBounds(x, y)) Data.Nature[Cell(x, y)] = -1;
        Problems.Clear();
        Dirty = true;
    }

    /// <summary>
    /// Only buildings whose type has a positive table Hp change; the rest keep their health. The
    /// undo step is pushed even if nothing changes.
    /// </summary>
    public void SetAllHpToDefault()
    {
        if (!HasData) return;
        PushUndo();
        foreach (var b in Data!.Buildings)
        {
            var info = Table.Get(b.Type);
            if (info != null && info.Hp > 0) b.Health = info.Hp;
        }
        Dirty = true;
    }

    /// <summary>Counts of what's on the island, for the footer.</summary>
    public string Summary()
    {
        // Land is any ground other than 0 and 1, so hill cells count as land.
        if (!HasData) return Tx.T("summary.none");
        int land = 0;
        foreach (int t in Data!.Ground) if (t != 0 && t != 1) land++;
        return Tx.T("summary", Side, land, Data.Buildings.Count, Data.Cliffs.Count);
    }

    /// <summary>
    /// Set by Check to the number of mod or unknown building types it reported.
    /// </summary>
    public int Notes;

    /// <summary>
    /// Snap always fills every field; null! only satisfies the nullability rules.
    /// </summary>
    private sealed class Snapshot
    {
        public int[] Ground = null!;
        public int[] Nature = null!;
        public List<IslandBuilding> Buildings = null!;
        public List<IslandCliff> Cliffs = null!;
    }
}

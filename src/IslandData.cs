/*
 * Decodes and encodes the island byte format: two building lists (buildings, then ruins), two
 * run-length tile grids (ground, then nature) and a hill list, in that order, with every number
 * written in a variable-length form. Parse walks a Reader cursor through the fields and Encode
 * writes them back through a Writer in the same order, so a change to one side must be mirrored in
 * the other. Fitted and Clone build deep copies, so edits to their result never reach the source
 * island.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace MelsaNex.IslandTools;

/// <summary>One building on an island.</summary>
internal sealed class IslandBuilding
{
    public int Type;                                               // index in the building table
    public int X, Y;
    public int Orient;
    public int Mirror;
    public int Health;
    /// <summary>
    /// In the bytes this is a flag number (0 for none, 1 otherwise) followed by the id when the
    /// flag is non-zero.
    /// </summary>
    public ulong? Disaster;                                        // the stored disaster id, null for none
    public int Turn;
    /// <summary>A copy, so edits to it do not write through.</summary>
    public IslandBuilding Clone() => (IslandBuilding)MemberwiseClone();
}

/// <summary>A hill or a cliff piece (shape, kind and place).</summary>
internal sealed class IslandCliff
{
    public int Kind, W, H, X, Y, Orient, Mirror;
    public IslandCliff Clone() => (IslandCliff)MemberwiseClone();
}

/// <summary>One island, decoded: both grids, the buildings, the ruins and the hills.</summary>
internal sealed class IslandData
{
    public List<IslandBuilding> Buildings = new List<IslandBuilding>();
    public List<IslandBuilding> Remains = new List<IslandBuilding>();
    public int[] Ground = new int[0];
    public int[] Nature = new int[0];
    public List<IslandCliff> Cliffs = new List<IslandCliff>();
    /// <summary>
    /// Parse records the bytes its Reader had not consumed; Encode writes nothing for them.
    /// </summary>
    public int TrailingBytes;                                      // bytes left over after parsing

    /// <summary>Side length of the ground grid (square root, rounded).</summary>
    public int Side => (int)Math.Round(Math.Sqrt(Ground.Length));

    /// <summary>
    /// False when the tile count is not a perfect square or the two grids differ: with 30 tiles,
    /// Side rounds to 5 and 5 * 5 is not 30.
    /// </summary>
    public bool SideIsExact => Side * Side == Ground.Length && Nature.Length == Ground.Length;

    /// <summary>An empty island of the given size (no buildings, everything plain).</summary>
    public static IslandData Blank(int side)
    {
        int n = side * side;
        var d = new IslandData { Ground = new int[n], Nature = new int[n] };
        for (int i = 0; i < n; i++) d.Nature[i] = -1;              // "no nature here"
        return d;
    }

    /// <summary>A copy of this island on a <paramref name="side"/>-square grid (centred when smaller, cut off when bigger).</summary>
    public IslandData Fitted(int side, out int dropped)
    {
        bool In(int x, int y) => x >= 0 && y >= 0 && x < side && y < side;

        int oldSide = Side;
        // Integer division truncates toward zero: growing from 20 to 30 gives a shift of 5, and
        // shrinking from 30 to 21 gives (21 - 30) / 2 = -4, so source column 4 lands on column 0.
        int shift = (side - oldSide) / 2;                       // may be negative (cropping)

        var r = Blank(side);
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
            {
                int ox = x - shift, oy = y - shift;
                // Destination cells with no source tile keep Blank's plain values.
                if (ox < 0 || oy < 0 || ox >= oldSide || oy >= oldSide) continue;
                r.Ground[y * side + x] = Ground[oy * oldSide + ox];
                r.Nature[y * side + x] = Nature[oy * oldSide + ox];
            }
        dropped = 0;
        foreach (var (list, dest) in new[] { (Buildings, r.Buildings), (Remains, r.Remains) })
            foreach (var b in list)
            {
                var m = b.Clone();
                m.X += shift; m.Y += shift;
                // Only the anchor position X,Y decides whether a piece is kept; dropped counts
                // buildings, ruins and hills together.
                if (In(m.X, m.Y)) dest.Add(m); else dropped++;
            }
        foreach (var c in Cliffs)
        {
            var m = c.Clone();
            m.X += shift; m.Y += shift;
            if (In(m.X, m.Y)) r.Cliffs.Add(m); else dropped++;
        }
        return r;
    }

    public IslandData Clone()
    {
        // The arrays and every list element are copied, so the clone shares no mutable state with
        // this island.
        var c = new IslandData { Ground = (int[])Ground.Clone(), Nature = (int[])Nature.Clone(), TrailingBytes = TrailingBytes };
        foreach (var b in Buildings) c.Buildings.Add(b.Clone());
        foreach (var b in Remains) c.Remains.Add(b.Clone());
        foreach (var x in Cliffs) c.Cliffs.Add(x.Clone());
        return c;
    }

    // ---- parse ------------------------------------------------------------------

    private static List<IslandBuilding> ReadBuildings(Reader r)
    {
        int n = r.I32();
        // The cap stops corrupt input with a FormatException before a huge list is allocated.
        if (n < 0 || n > 100_000) throw new FormatException("bad building count " + n);
        var list = new List<IslandBuilding>(n);
        for (int i = 0; i < n; i++)
        {
            var b = new IslandBuilding { Type = r.I32(), X = r.I32(), Y = r.I32(), Orient = r.I32(), Mirror = r.I32(), Health = r.I32() };
            // A zero flag means no disaster; any other flag is followed by the id itself, which
            // the second U64 call reads.
            b.Disaster = r.U64() == 0 ? null : r.U64();
            b.Turn = r.I32();
            list.Add(b);
        }
        return list;
    }

    private static int[] ReadRle(Reader r)
    {
        int n = r.I32();
        if (n < 0 || n > 4_000_000) throw new FormatException("bad tile count " + n);
        var arr = new int[n];
        int i = 0;
        while (i < n)
        {
            int run = r.I32(), v = r.I32();
            // A run of zero, or one reaching past n, throws instead of looping forever or writing
            // past the array.
            if (run <= 0 || run > n - i) throw new FormatException("bad run length " + run);
            for (int k = 0; k < run; k++) arr[i++] = v;
        }
        return arr;
    }

    public static IslandData Parse(byte[] raw)
    {
        var r = new Reader(raw);
        var d = new IslandData();
        d.Buildings = ReadBuildings(r);
        d.Remains = ReadBuildings(r);
        d.Ground = ReadRle(r);
        d.Nature = ReadRle(r);
        int n = r.I32();
        if (n < 0 || n > 100_000) throw new FormatException("bad cliff count " + n);
        for (int i = 0; i < n; i++)
            d.Cliffs.Add(new IslandCliff { Kind = r.I32(), W = r.I32(), H = r.I32(), X = r.I32(), Y = r.I32(), Orient = r.I32(), Mirror = r.I32() });
        d.TrailingBytes = r.Left;
        return d;
    }

    // ---- encode -------------------------------------------------------------------

    private static void WriteBuildings(Writer w, List<IslandBuilding> list)
    {
        w.I32(list.Count);
        foreach (var b in list)
        {
            w.I32(b.Type); w.I32(b.X); w.I32(b.Y); w.I32(b.Orient); w.I32(b.Mirror); w.I32(b.Health);
            // Mirrors ReadBuildings: 0 alone for none, otherwise 1 and then the id.
            if (b.Disaster == null) w.U64(0); else { w.U64(1); w.U64(b.Disaster.Value); }
            w.I32(b.Turn);
        }
    }

    private static void WriteRle(Writer w, int[] arr)
    {
        w.I32(arr.Length);
        int i = 0;
        while (i < arr.Length)
        {
            int j = i;
            while (j < arr.Length && arr[j] == arr[i]) j++;
            // Example: [7, 7, 7, 2] is written as count 4, then the runs (3, 7) and (1, 2).
            w.I32(j - i); w.I32(arr[i]);
            i = j;
        }
    }

    public byte[] Encode()
    {
        var w = new Writer();
        WriteBuildings(w, Buildings);
        WriteBuildings(w, Remains);
        WriteRle(w, Ground);
        WriteRle(w, Nature);
        w.I32(Cliffs.Count);
        foreach (var c in Cliffs) { w.I32(c.Kind); w.I32(c.W); w.I32(c.H); w.I32(c.X); w.I32(c.Y); w.I32(c.Orient); w.I32(c.Mirror); }
        return w.Bytes.ToArray();
    }

    /// <summary>A cursor over the bytes.</summary>
    private sealed class Reader
    {
        private readonly byte[] _b;
        public int Pos;
        public Reader(byte[] b) => _b = b;
        public int Left => _b.Length - Pos;
        /// <summary>
        /// Every read goes through here, so truncated input always ends in a FormatException rather
        /// than an index error.
        /// </summary>
        private int Byte() => Pos < _b.Length ? _b[Pos++] : throw new FormatException("unexpected end of the island data");
        public ulong U64()
        {
            int h = Byte();
            if (h <= 240) return (ulong)h;
            // Headers 241 to 248 carry one more byte: 300 is written as 241, 60 and read back as
            // (241 - 241) * 256 + 60 + 240 = 300; the range tops out at 7 * 256 + 255 + 240 =
            // 2287.
            if (h < 249) return (ulong)((h - 241) * 256 + Byte()) + 240;
            // Header 249 is followed by two big-endian bytes covering 2288 to 67823.
            if (h == 249) return ((ulong)(Byte() * 256 + Byte())) + 2288;
            // Headers 250 to 255 give 3 to 8 little-endian bytes holding the value unshifted.
            int count = h - 247;
            ulong v = 0;
            for (int i = 0; i < count; i++) v |= (ulong)Byte() << (8 * i);
            return v;
        }
        public int I32()
        {
            ulong z = U64();
            // Zigzag decoding: even values are non-negative halves and odd ones are negative, so
            // 0, 1, 2, 3 become 0, -1, 1, -2.
            long v = (z & 1) == 0 ? (long)(z >> 1) : -(long)(z >> 1) - 1;
            if (v < int.MinValue || v > int.MaxValue) throw new FormatException("number out of range in the island data");
            return (int)v;
        }
    }

    private sealed class Writer
    {
        public readonly List<byte> Bytes = new List<byte>();
        public void U64(ulong v)
        {
            if (v <= 240) Bytes.Add((byte)v);
            else if (v <= 2287) { v -= 240; Bytes.Add((byte)(v / 256 + 241)); Bytes.Add((byte)(v % 256)); }
            else if (v <= 67823) { v -= 2288; Bytes.Add(249); Bytes.Add((byte)(v / 256)); Bytes.Add((byte)(v % 256)); }
            else
            {
                int bits = 64 - BitOperations.LeadingZeroCount(v);
                // At least three bytes, matching the reader, where headers of 250 and up mean
                // three or more; 67824 needs 17 bits and so takes 3 bytes after header 250.
                int count = Math.Max(3, (bits + 7) / 8);
                Bytes.Add((byte)(247 + count));
                for (int i = 0; i < count; i++) { Bytes.Add((byte)(v & 255)); v >>= 8; }
            }
        }
        /// <summary>
        /// Zigzag encoding in 64-bit arithmetic, so int.MinValue does not overflow: -3 becomes 5
        /// and 3 becomes 6.
        /// </summary>
        public void I32(int v) => U64((ulong)(v >= 0 ? 2L * v : -2L * v - 1));
    }
}

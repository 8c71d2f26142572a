using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>
/// Ray traversal over a uniform XZ cell grid.
///
/// Every box is inserted into each XZ cell its footprint intersects, keyed by an integer. A ray walks
/// cell-by-cell (Amanatides–Woo DDA) and only boxes sitting in the cells the ray passes through are
/// tested. Lag compensation re-walks the same line against the rewound world every time a shot is
/// resolved, so the cost of a single cast matters.
///
/// Boxes here never move after they are added, so the grid needs no removal or relocation, just Add.
/// </summary>
public class BoxGrid
{
    private const float CellSize = 8f;

    private readonly List<Box> _boxes;
    private readonly Dictionary<long, List<int>> _cells = new();
    /// <summary>
    /// Per-box mark of the last query that tested it. A box spanning several cells is tested once
    /// per cast, and bumping _query makes old marks stale without clearing the array.
    /// </summary>
    private int[] _stamp;
    private float _maxY;
    private int _query;

    /// <summary>
    /// The terrain height-field, or <c>null</c> when there is none. Held here so a ray asks one object
    /// for both the terrain and the boxes. <see cref="Clone"/> shares it rather than copying it.
    /// </summary>
    public HeightField? Terrain;

    public BoxGrid(List<Box> boxes)
    {
        // The list is kept, not copied, and Add reads boxes appended to it later.
        _boxes = boxes;
        _stamp = new int[boxes.Count];

        // With no boxes, maxY stays at MinValue, so any climbing ray stops at the sky test.
        float maxY = float.MinValue;
        for (int i = 0; i < boxes.Count; i++)
        {
            Box b = boxes[i];
            if (b.Max.Y > maxY)
                maxY = b.Max.Y;

            int x0 = CellOf(b.Min.X), x1 = CellOf(b.Max.X);
            int z0 = CellOf(b.Min.Z), z1 = CellOf(b.Max.Z);
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    long k = Key(x, z);
                    if (!_cells.TryGetValue(k, out List<int> cell))
                    {
                        cell = new List<int>();
                        _cells[k] = cell;
                    }
                    cell.Add(i);
                }
        }

        _maxY = maxY;
    }

    /// <summary>Copy for a rewind. Boxes, cells and terrain are shared; only the query stamps are new.</summary>
    private BoxGrid(BoxGrid src)
    {
        _boxes = src._boxes;
        _cells = src._cells;
        _maxY = src._maxY;
        // Each copy needs its own marks, so casts on one copy never make the other skip a box.
        _stamp = new int[src._stamp.Length];
        Terrain = src.Terrain;
    }

    /// <summary>Copy that shares the world data and has its own query stamps.</summary>
    public BoxGrid Clone() => new(this);

    /// <summary>
    /// Floor rather than a plain cast, so negative coordinates land in the cell below: -0.5 / 8
    /// gives cell -1, where truncation would give 0 and merge two cells.
    /// </summary>
    private static int CellOf(float v) => (int)Math.Floor(v / CellSize);
    /// <summary>
    /// x fills the high 32 bits; z is cast to uint first so a negative z doesn't sign-extend over
    /// them. With z = -1, the low half becomes 0xFFFFFFFF and x stays intact.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) | (uint)z;

    /// <summary>Inserts the box at <paramref name="index"/> into every cell its footprint covers — the same rule the build uses.</summary>
    /// <remarks>
    /// For boxes appended to the list after the grid is built. Existing boxes keep their indices, so
    /// anything that refers to a box by index stays valid.
    /// </remarks>
    public void Add(int index)
    {
        Box b = _boxes[index];
        if (b.Max.Y > _maxY)
            _maxY = b.Max.Y;
        int x0 = CellOf(b.Min.X), x1 = CellOf(b.Max.X);
        int z0 = CellOf(b.Min.Z), z1 = CellOf(b.Max.Z);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                long k = Key(x, z);
                if (!_cells.TryGetValue(k, out List<int> cell))
                {
                    cell = new List<int>();
                    _cells[k] = cell;
                }
                cell.Add(index);
            }
    }

    /// <summary>The boxes indexed into one cell — the same lookup <see cref="Cast"/> walks, on its own.</summary>
    public List<int> BoxesAt(float x, float z)
        => _cells.TryGetValue(Key(CellOf(x), CellOf(z)), out List<int>? cell) ? cell : Empty;

    /// <summary>
    /// Nearest hit along the ray within <paramref name="maxT"/>, or none. The search distance shrinks as
    /// candidates are found, which is what turns this from "any hit" into "nearest hit".
    /// </summary>
    public bool Cast(Vector3 o, Vector3 d, float maxT, out float hit)
    {
        float best = maxT;
        bool didHit = false;

        // The terrain is tested first; a hit there shortens the walk through the grid.
        if (Terrain is not null && Terrain.Raycast(o, d, maxT, out float tH))
        {
            best = tH;
            didHit = true;
        }

        // Everything above the tallest box is empty space, so a climbing ray is cut off at that plane.
        if (d.Y > 1e-6f)
        {
            float tSky = (_maxY - o.Y) / d.Y;
            // The origin is already above every box and the ray climbs, so only the terrain result
            // can stand.
            if (tSky < 0f)
            {
                hit = best;
                return didHit;
            }
            if (tSky < best)
                best = tSky;
        }

        int x = CellOf(o.X);
        int z = CellOf(o.Z);
        int stepX = d.X > 0 ? 1 : -1;
        int stepZ = d.Z > 0 ? 1 : -1;

        bool xFlat = MathF.Abs(d.X) < 1e-8f;
        bool zFlat = MathF.Abs(d.Z) < 1e-8f;

        // Distance to the first cell boundary. With o.X = 3 and d.X = 1 in cell 0, tX = (8 - 3) /
        // 1 = 5, then dX = 8 per further cell.
        float tX = xFlat ? float.MaxValue : ((d.X > 0 ? (x + 1) * CellSize : x * CellSize) - o.X) / d.X;
        float tZ = zFlat ? float.MaxValue : ((d.Z > 0 ? (z + 1) * CellSize : z * CellSize) - o.Z) / d.Z;
        float dX = xFlat ? float.MaxValue : CellSize / MathF.Abs(d.X);
        float dZ = zFlat ? float.MaxValue : CellSize / MathF.Abs(d.Z);

        _query++;

        // Loop bound is a cell count, not a distance: a vertical ray never advances in t, since both
        // t's stay at MaxValue, and would otherwise never exit.
        const int maxSteps = 4096;
        for (int steps = 0; steps < maxSteps; steps++)
        {
            long k = Key(x, z);
            if (_cells.TryGetValue(k, out List<int> cell))
            {
                for (int c = 0; c < cell.Count; c++)
                {
                    int idx = cell[c];
                    // Boxes added through Add after the build can have indices past the array. The
                    // extra 256 slots spare a resize on each later addition.
                    if (idx >= _stamp.Length)
                        Array.Resize(ref _stamp, _boxes.Count + 256);

                    if (_stamp[idx] == _query)
                        continue;
                    _stamp[idx] = _query;

                    Box b = _boxes[idx];
                    if (Raycast.RayAabb(o, d, b.Min, b.Max, out float t) && t < best)
                    {
                        best = t;
                        didHit = true;
                    }
                }
            }

            // Boxes met only in later cells are entered at or after the next boundary, so none can
            // beat best.
            if (Math.Min(tX, tZ) >= best)
                break;

            if (tX < tZ)
            {
                x += stepX;
                tX += dX;
            }
            else
            {
                z += stepZ;
                tZ += dZ;
            }
        }

        hit = best;
        return didHit;
    }

    private static readonly List<int> Empty = new();
}

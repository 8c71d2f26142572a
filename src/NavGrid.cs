using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>Where soldiers stand and walk: ground heights from the boxes and the terrain, steps, and paths on a 1 m lattice
/// searched within a per-frame budget.</summary>
public class NavGrid
{
    /// <summary>
    /// StepUp is the highest climb, Drop the deepest fall a step allows, Radius the body's
    /// half-width.
    /// </summary>
    public const float StepUp = 0.5f, Drop = 3f, Radius = 0.3f, BodyHeight = 1.7f;
    /// <summary>
    /// Boxes are sorted into 4 m square buckets by their XZ footprint.
    /// </summary>
    const float Bucket = 4f;
    /// <summary>
    /// This caps the node expansions of one search, whatever budget is left.
    /// </summary>
    const int MaxNodes = 1200;
    public int FrameBudget = 1500;      // lattice nodes expanded per frame, all searches together
    readonly List<Box> _boxes;
    readonly HeightField _terrain;
    readonly Dictionary<long, List<int>> _cells = new();
    int _budget;
    static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 }, Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

    public NavGrid(List<Box> boxes, HeightField terrain)
    {
        _boxes = boxes; _terrain = terrain;
        for (int i = 0; i < boxes.Count; i++)
        {
            var b = boxes[i];
            // A box is listed in every bucket its footprint touches, edges included, so a
            // single-bucket lookup at a point finds it.
            for (int x = C(b.Min.X); x <= C(b.Max.X); x++)
                for (int z = C(b.Min.Z); z <= C(b.Max.Z); z++)
                {
                    if (!_cells.TryGetValue(Key(x, z), out var l)) _cells[Key(x, z)] = l = new List<int>();
                    l.Add(i);
                }
        }
        _budget = FrameBudget;
    }

    /// <summary>
    /// Floor keeps negative coordinates in the right bucket: −0.5 gives −1, not 0.
    /// </summary>
    static int C(float v) => (int)MathF.Floor(v / Bucket);
    /// <summary>
    /// z goes in as unsigned, so a negative z can't overwrite x's bits; the key is decoded with
    /// &gt;&gt; 32 and an (int) cast.
    /// </summary>
    static long Key(int x, int z) => ((long)x << 32) | (uint)z;

    public void BeginFrame() => _budget = FrameBudget;

    /// <summary>The highest box top or terrain at (x, z) not above y; NegativeInfinity where there is none.</summary>
    public float GroundHeight(float x, float z, float y)
    {
        float best = float.NegativeInfinity;
        if (_terrain != null && _terrain.Inside(x, z)) { float h = _terrain.Height(x, z); if (h <= y) best = h; }
        if (_cells.TryGetValue(Key(C(x), C(z)), out var ids))
            foreach (int i in ids)
            {
                var b = _boxes[i];
                // Box edges count as inside; only tops at or below y are ground.
                if (x >= b.Min.X && x <= b.Max.X && z >= b.Min.Z && z <= b.Max.Z && b.Max.Y <= y && b.Max.Y > best) best = b.Max.Y;
            }
        return best;
    }

    /// <summary>Whether a box stands in a body's room over ground g at (x, z).</summary>
    public bool Blocked(float x, float z, float g)
    {
        for (int cx = C(x - Radius); cx <= C(x + Radius); cx++)
            for (int cz = C(z - Radius); cz <= C(z + Radius); cz++)
                if (_cells.TryGetValue(Key(cx, cz), out var ids))
                    foreach (int i in ids)
                    {
                        var b = _boxes[i];
                        if (x + Radius > b.Min.X && x - Radius < b.Max.X && z + Radius > b.Min.Z && z - Radius < b.Max.Z
                            && b.Max.Y > g + StepUp && b.Min.Y < g + BodyHeight) return true;
                    }
        return false;
    }

    /// <summary>Pushes a body (feet p, height h) sideways out of the level's boxes; those within a step up are ground.</summary>
    public void PushOut(ref Vector3 p, float h)
    {
        for (int cx = C(p.X - Radius); cx <= C(p.X + Radius); cx++)
            for (int cz = C(p.Z - Radius); cz <= C(p.Z + Radius); cz++)
                if (_cells.TryGetValue(Key(cx, cz), out var ids))
                    foreach (int i in ids) Push(ref p, h, _boxes[i]);
    }

    public static void Push(ref Vector3 p, float h, Box b)
    {
        // By the same rule as Blocked, a box within a step up is ground, not a wall.
        if (b.Max.Y <= p.Y + StepUp || b.Min.Y >= p.Y + h) return;
        // These are the overlap depths on each axis, and the push goes along the smaller one, away
        // from the box centre. For example, p.X = 0.1 against a box from 0 to 4: ox = 0.4 and the
        // centre is at 2, so p.X becomes −0.3.
        float ox = MathF.Min(p.X + Radius - b.Min.X, b.Max.X - p.X + Radius), oz = MathF.Min(p.Z + Radius - b.Min.Z, b.Max.Z - p.Z + Radius);
        if (ox <= 0f || oz <= 0f) return;
        if (ox < oz) p.X += p.X < (b.Min.X + b.Max.X) * 0.5f ? -ox : ox;
        else p.Z += p.Z < (b.Min.Z + b.Max.Z) * 0.5f ? -oz : oz;
    }

    /// <summary>Whether a soldier standing at <paramref name="from"/> can step to (x, z): ground within a step up or a drop,
    /// not under water, with room for the body. <paramref name="y"/> is the ground there.</summary>
    public bool Step(Vector3 from, float x, float z, out float y)
    {
        // Capping the search at a step above the feet keeps taller tops from counting as ground.
        y = GroundHeight(x, z, from.Y + StepUp);
        // NegativeInfinity fails the drop test too, so a spot with no ground is never a step.
        return y > from.Y - Drop && !(_terrain != null && _terrain.Water && y < _terrain.WaterLevel) && !Blocked(x, z, y);
    }

    /// <summary>A* over the 1 m lattice from a point to another; the waypoints after the start, ending at <paramref name="to"/>.
    /// False when there is no way within the search's reach or the frame's budget is spent.</summary>
    public bool FindPath(Vector3 from, Vector3 to, List<Vector3> path)
    {
        path.Clear();
        if (_budget <= 0) return false;
        // Lattice cells are the floors of the coordinates; node positions are the cell centres at
        // +0.5.
        int gx = (int)MathF.Floor(to.X), gz = (int)MathF.Floor(to.Z);
        long s = Key((int)MathF.Floor(from.X), (int)MathF.Floor(from.Z));
        var open = new PriorityQueue<long, float>();
        // The start is its own prev, which is where the path walk-back stops.
        var node = new Dictionary<long, (float cost, float y, long prev)> { [s] = (0f, from.Y, s) };
        var closed = new HashSet<long>();
        open.Enqueue(s, 0f);
        for (int n = 0; open.Count > 0 && n < MaxNodes && _budget > 0; n++)
        {
            long k = open.Dequeue();
            // Stale queue entries of cells already closed are skipped without using the budget.
            if (!closed.Add(k)) continue;
            // The budget is shared by all searches until the next BeginFrame.
            _budget--;
            int x = (int)(k >> 32), z = (int)k;
            var (c, y, _) = node[k];
            if (x == gx && z == gz)
            {
                // The path holds the exact target, then cell centres back to the start, without
                // the start itself, and is then reversed.
                path.Add(to);
                for (long p = node[k].prev; p != s; p = node[p].prev) path.Add(new Vector3((int)(p >> 32) + 0.5f, node[p].y, (int)p + 0.5f));
                path.Reverse();
                return true;
            }
            for (int d = 0; d < 8; d++)
            {
                int nx = x + Dx[d], nz = z + Dz[d];
                long nk = Key(nx, nz);
                // Diagonal moves cost √2.
                float nc = c + (d < 4 ? 1f : 1.4142f);
                if (closed.Contains(nk) || node.TryGetValue(nk, out var o) && o.cost <= nc) continue;
                if (!Step(new Vector3(x + 0.5f, y, z + 0.5f), nx + 0.5f, nz + 0.5f, out float ny)) continue;
                node[nk] = (nc, ny, k);
                // The heuristic is the straight-line distance in cells to the goal cell.
                open.Enqueue(nk, nc + MathF.Sqrt((nx - gx) * (nx - gx) + (nz - gz) * (nz - gz)));
            }
        }
        return false;
    }

    /// <summary>A walkable point within <paramref name="radius"/> of <paramref name="near"/>, about its level.</summary>
    public bool RandomPoint(Vector3 near, float radius, Random rng, out Vector3 p)
    {
        for (int i = 0; i < 8; i++)
        {
            // Taking the square root of the radius spreads the points evenly over the disc's area,
            // not bunched at the centre.
            float a = (float)rng.NextDouble() * MathHelper.TwoPi, r = radius * MathF.Sqrt((float)rng.NextDouble());
            p = new Vector3(near.X + MathF.Cos(a) * r, near.Y, near.Z + MathF.Sin(a) * r);
            if (Step(p, p.X, p.Z, out p.Y) && p.Y > near.Y - Drop) return true;
        }
        // After 8 failed tries the result is near itself.
        p = near;
        return false;
    }
}

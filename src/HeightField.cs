/*
 * Terrain is stored as (W+1)·(D+1) vertex heights in rows along X, with a type byte per vertex and
 * a colour palette. Height clamps a point onto the grid and blends the four corners of its cell;
 * Normal takes differences of Height. Raycast clips the ray to the field's box below MaxHeight,
 * then walks cell by cell, solving each bilinear patch as a quadratic. MaxHeight is only refreshed
 * by UpdateRange, so it must be called after heights change. Noise hashes lattice points to values
 * in 0..1 and sums octaves of them.
 */
using System;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>Terrain: a grid of vertex heights with strata, bilinear between vertices.</summary>
public class HeightField
{
    /// <summary>
    /// MaxHeight is the ceiling Raycast clips to, and it goes stale if heights change without
    /// UpdateRange.
    /// </summary>
    public float OriginX, OriginZ, Cell, WaterLevel, MaxHeight;
    public int W, D;
    public float[] Heights;
    public byte[] Types;
    public Color[] Palette = { new Color(110, 140, 80) };
    public bool Water;

    public HeightField(float originX, float originZ, float cell, int w, int d)
    {
        OriginX = originX; OriginZ = originZ; Cell = cell; W = w; D = d;
        // One height per vertex: w = 4, d = 2 gives 5·3 = 15.
        Heights = new float[(w + 1) * (d + 1)];
        Types = new byte[Heights.Length];
    }

    /// <summary>
    /// Rows run along X with a stride of W+1 vertices.
    /// </summary>
    public int Index(int ix, int iz) => iz * (W + 1) + ix;

    public bool Inside(float x, float z) => x >= OriginX && z >= OriginZ && x <= OriginX + W * Cell && z <= OriginZ + D * Cell;

    public void UpdateRange()
    {
        MaxHeight = float.MinValue;
        foreach (float h in Heights) MaxHeight = Math.Max(MaxHeight, h);
    }

    /// <summary>Bilinear height; points outside take the nearest edge.</summary>
    public float Height(float x, float z)
    {
        float u = Math.Clamp((x - OriginX) / Cell, 0f, W), v = Math.Clamp((z - OriginZ) / Cell, 0f, D);
        // Capping at W-1 lets a point on the far edge use the last cell with u = 1. With W = 4 and
        // u = 4, ix = 3 and u becomes 1.
        int ix = Math.Min((int)u, W - 1), iz = Math.Min((int)v, D - 1);
        u -= ix; v -= iz;
        int i = Index(ix, iz);
        float h0 = MathHelper.Lerp(Heights[i], Heights[i + 1], u);
        // Adding W+1 moves to the same vertex one row further in Z.
        float h1 = MathHelper.Lerp(Heights[i + W + 1], Heights[i + W + 2], u);
        return MathHelper.Lerp(h0, h1, v);
    }

    public Vector3 Normal(float x, float z)
    {
        float e = Cell * 0.5f;
        // Central differences half a cell each side, with 2e as Y, give the slope normal (-dh/dx,
        // 1, -dh/dz) before normalising.
        return Vector3.Normalize(new Vector3(Height(x - e, z) - Height(x + e, z), 2 * e, Height(x, z - e) - Height(x, z + e)));
    }

    /// <summary>First hit of o + t*d on the surface within maxT: walks the cells the ray crosses and solves the bilinear patch of each exactly.</summary>
    public bool Raycast(Vector3 o, Vector3 d, float maxT, out float t)
    {
        t = 0f;
        float t0 = 0f, t1 = maxT;
        // Clipping leaves t0..t1 as the span inside the field's XZ rectangle and below MaxHeight;
        // a miss of any slab means no hit.
        if (!Clip(o.X, d.X, OriginX, OriginX + W * Cell, ref t0, ref t1) || !Clip(o.Z, d.Z, OriginZ, OriginZ + D * Cell, ref t0, ref t1)
            || !Clip(o.Y, d.Y, float.MinValue, MaxHeight, ref t0, ref t1)) return false;
        Vector3 p = o + d * t0;
        // A ray that enters at or under the ground hits at its entry point.
        if (p.Y <= Height(p.X, p.Z)) { t = t0; return true; }
        int ix = Math.Clamp((int)((p.X - OriginX) / Cell), 0, W - 1), iz = Math.Clamp((int)((p.Z - OriginZ) / Cell), 0, D - 1);
        // A zero direction component still gets a step, but its crossing time below is MaxValue,
        // so that step is never taken.
        int sx = d.X > 0 ? 1 : -1, sz = d.Z > 0 ? 1 : -1;
        float ts = t0;
        while (ts <= t1 && ix >= 0 && iz >= 0 && ix < W && iz < D)
        {
            float cx = OriginX + ix * Cell, cz = OriginZ + iz * Cell;
            // tx and tz are when the ray leaves this cell through its X or Z side.
            float tx = Math.Abs(d.X) < 1e-9f ? float.MaxValue : (cx + (sx > 0 ? Cell : 0) - o.X) / d.X;
            float tz = Math.Abs(d.Z) < 1e-9f ? float.MaxValue : (cz + (sz > 0 ? Cell : 0) - o.Z) / d.Z;
            float te = Math.Min(Math.Min(tx, tz), t1);
            int i = Index(ix, iz);
            // The cell surface is h00 + a·u + b·v + e·u·v in cell-local u and v.
            float h00 = Heights[i], a = Heights[i + 1] - h00, b = Heights[i + W + 1] - h00, e = Heights[i + W + 2] - Heights[i + 1] - b;
            float u0 = (o.X - cx) / Cell, v0 = (o.Z - cz) / Cell, du = d.X / Cell, dv = d.Z / Cell;
            // o.Y + s*d.Y - h(u0 + s*du, v0 + s*dv) = A s^2 + B s + C
            float qa = -e * du * dv, qb = d.Y - a * du - b * dv - e * (u0 * dv + v0 * du), qc = o.Y - h00 - a * u0 - b * v0 - e * u0 * v0;
            // The window is padded by 1e-4 so roots on a cell border are not lost, and the result
            // is never before entry.
            if (Root(qa, qb, qc, ts - 1e-4f, te + 1e-4f, out t)) { t = Math.Max(t, t0); return true; }
            // Moves into the neighbour whose border the ray crosses first.
            if (tx < tz) ix += sx; else iz += sz;
            ts = te;
            if (te >= t1) break;
        }
        return false;
    }

    private static bool Clip(float o, float d, float lo, float hi, ref float t0, ref float t1)
    {
        // A ray parallel to the slab either lies inside it for all t or never does.
        if (Math.Abs(d) < 1e-9f) return o >= lo && o <= hi;
        // a and b are where the ray crosses the two slab planes, ordered so a is the entry.
        float a = (lo - o) / d, b = (hi - o) / d;
        if (a > b) (a, b) = (b, a);
        t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
        return t0 <= t1;
    }

    private static bool Root(float a, float b, float c, float lo, float hi, out float t)
    {
        t = float.MaxValue;
        if (Math.Abs(a) < 1e-9f)
        {
            // With no quadratic term the equation is linear; if b is also near zero, t stays
            // MaxValue and fails the range test.
            if (Math.Abs(b) > 1e-12f) t = -c / b;
        }
        else
        {
            float disc = b * b - 4 * a * c;
            if (disc < 0) return false;
            // This form avoids subtracting nearly equal numbers; the second root comes from c/q.
            float q = -0.5f * (b + (b < 0 ? -1 : 1) * MathF.Sqrt(disc));
            float r0 = q / a, r1 = q != 0 ? c / q : r0;
            if (r0 > r1) (r0, r1) = (r1, r0);
            // Takes the smaller root if it lies at or after lo, otherwise the larger.
            t = r0 >= lo ? r0 : r1;
        }
        return t >= lo && t <= hi;
    }

    public HeightmapData ToData()
    {
        var pal = new int[Palette.Length][];
        for (int i = 0; i < pal.Length; i++) pal[i] = new int[] { Palette[i].R, Palette[i].G, Palette[i].B };
        // The arrays are shared by reference, not copied.
        return new HeightmapData { OriginX = OriginX, OriginZ = OriginZ, Cell = Cell, W = W, D = D, Heights = Heights, Types = Types,
            Palette = pal, Water = Water, WaterLevel = WaterLevel };
    }

    public static HeightField FromData(HeightmapData m)
    {
        var f = new HeightField(m.OriginX, m.OriginZ, m.Cell, m.W, m.D) { Water = m.Water, WaterLevel = m.WaterLevel };
        // Arrays of the wrong length are ignored, leaving the zeroed ones from the constructor.
        if (m.Heights?.Length == f.Heights.Length) f.Heights = m.Heights;
        if (m.Types?.Length == f.Types.Length) f.Types = m.Types;
        if (m.Palette?.Length > 0) f.Palette = Array.ConvertAll(m.Palette, c => new Color(c[0], c[1], c[2]));
        // Refreshes MaxHeight from the loaded heights, which Raycast needs.
        f.UpdateRange();
        return f;
    }
}

/// <summary>Value noise on the unit lattice, smoothly interpolated; both outputs in 0..1.</summary>
public class Noise
{
    private readonly uint _seed;

    public Noise(int seed) { _seed = (uint)seed * 0x9E3779B9u + 0x85EBCA6Bu; }

    private float Hash(int x, int z)
    {
        // Mixes the seed with both coordinates, then scrambles the bits. The low 24 bits divided
        // by 2^24-1 give 0..1.
        uint h = _seed ^ (uint)x * 0x27D4EB2Du ^ (uint)z * 0x165667B1u;
        h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
        return (h & 0xFFFFFF) / 16777215f;
    }

    public float Value(float x, float z)
    {
        // Floor rather than a cast keeps negative coordinates in the right cell.
        int ix = (int)MathF.Floor(x), iz = (int)MathF.Floor(z);
        float u = x - ix, v = z - iz;
        // Smoothstep makes the blend ease in and out of each lattice point.
        u = u * u * (3 - 2 * u); v = v * v * (3 - 2 * v);
        return MathHelper.Lerp(MathHelper.Lerp(Hash(ix, iz), Hash(ix + 1, iz), u), MathHelper.Lerp(Hash(ix, iz + 1), Hash(ix + 1, iz + 1), u), v);
    }

    public float Fbm(float x, float z, int octaves)
    {
        float sum = 0, amp = 1, total = 0;
        // Each octave doubles frequency, halves amplitude and shifts the lattice, so octaves do
        // not line up at the origin.
        for (int i = 0; i < octaves; i++, amp *= 0.5f, x = x * 2 + 17.3f, z = z * 2 - 9.1f)
        {
            sum += Value(x, z) * amp; total += amp;
        }
        // Dividing by the total amplitude keeps the result in 0..1 (3 octaves: 1 + 0.5 + 0.25 =
        // 1.75). Zero octaves return 0.
        return total > 0 ? sum / total : 0f;
    }
}

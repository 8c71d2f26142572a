using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>An axis-aligned coloured box: the building block of the world, the bodies and the guns.</summary>
public struct Box
{
    public Vector3 Min, Max;
    public Color Color;

    public Box(Vector3 min, Vector3 max, Color color)
    {
        Min = min;
        Max = max;
        Color = color;
    }
}

/// <summary>A list of boxes whose indexer hands out a reference, so a box is read in place.</summary>
public sealed class BoxList : List<Box>
{
    public new ref Box this[int i] => ref CollectionsMarshal.AsSpan(this)[i];
}

public static class Raycast
{
    /// <summary>Slab test: entry distance along <paramref name="d"/>, 0 when the origin is inside.</summary>
    public static bool RayAabb(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
    {
        float t0 = 0f, t1 = float.MaxValue;
        for (int a = 0; a < 3; a++)
        {
            float oa = a == 0 ? o.X : a == 1 ? o.Y : o.Z;
            float da = a == 0 ? d.X : a == 1 ? d.Y : d.Z;
            float lo = a == 0 ? min.X : a == 1 ? min.Y : min.Z;
            float hi = a == 0 ? max.X : a == 1 ? max.Y : max.Z;
            if (System.MathF.Abs(da) < 1e-9f)
            {
                if (oa < lo || oa > hi) { t = 0f; return false; }
                continue;
            }
            float inv = 1f / da;
            float n = (lo - oa) * inv, f = (hi - oa) * inv;
            if (n > f) (n, f) = (f, n);
            if (n > t0) t0 = n;
            if (f < t1) t1 = f;
            if (t0 > t1) { t = 0f; return false; }
        }
        t = t0;
        return true;
    }
}

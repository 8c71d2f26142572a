/*
 * Collects coloured triangles in a vertex array that doubles as it fills and is reused after
 * Clear, which only resets Count. AddBox turns eight transformed corners into six faces of two
 * triangles each, with a fixed brightness per face. Draw applies each pass of the effect and
 * submits the vertices in batches.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FpsBase;

/// <summary>A growing list of coloured triangles, drawn in one call with a BasicEffect.</summary>
public class MeshBuilder
{
    /// <summary>
    /// The starting capacity is 4096 vertices, and it doubles whenever a triangle would not fit.
    /// </summary>
    private VertexPositionColor[] _v = new VertexPositionColor[4096];

    public int Count { get; private set; }

    public void Clear() => Count = 0;

    /// <summary>The colour scaled by <paramref name="k"/> (alpha kept).</summary>
    public static Color Shade(Color c, float k)
        => new((int)Math.Clamp(c.R * k, 0f, 255f), (int)Math.Clamp(c.G * k, 0f, 255f), (int)Math.Clamp(c.B * k, 0f, 255f), c.A);

    public void AddTri(Vector3 a, Vector3 b, Vector3 c, Color col)
    {
        if (Count + 3 > _v.Length) Array.Resize(ref _v, _v.Length * 2);
        _v[Count++] = new VertexPositionColor(a, col);
        _v[Count++] = new VertexPositionColor(b, col);
        _v[Count++] = new VertexPositionColor(c, col);
    }

    public void AddBox(Vector3 min, Vector3 max, Color c) => AddBox(min, max, c, Matrix.Identity);

    /// <summary>A box in local space placed by <paramref name="world"/>; faces shaded by their direction.</summary>
    public void AddBox(Vector3 min, Vector3 max, Color c, Matrix world)
    {
        Span<Vector3> p = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
            p[i] = Vector3.Transform(new Vector3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z), world);
        // Shading is set by the face's local direction: top brightest, bottom darkest.
        Quad(p[2], p[6], p[7], p[3], Shade(c, 1.0f));   // top
        Quad(p[0], p[1], p[5], p[4], Shade(c, 0.5f));   // bottom
        Quad(p[0], p[2], p[3], p[1], Shade(c, 0.8f));   // -Z
        Quad(p[4], p[5], p[7], p[6], Shade(c, 0.8f));   // +Z
        Quad(p[0], p[4], p[6], p[2], Shade(c, 0.65f));  // -X
        Quad(p[1], p[3], p[7], p[5], Shade(c, 0.9f));   // +X
    }

    private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col)
    {
        AddTri(a, b, c, col);
        AddTri(a, c, d, col);
    }

    public void Draw(GraphicsDevice gd, BasicEffect fx)
    {
        if (Count == 0) return;
        foreach (var pass in fx.CurrentTechnique.Passes)
        {
            pass.Apply();
            // Each call submits at most 65535 triangles. For 300000 vertices, the first call draws
            // 65535 and the second draws (300000 − 196605)/3 = 34465.
            for (int start = 0; start < Count; start += 3 * 65535)
                gd.DrawUserPrimitives(PrimitiveType.TriangleList, _v, start, Math.Min(65535, (Count - start) / 3));
        }
    }
}

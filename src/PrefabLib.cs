/*
 * Builds a set of prefabs in code. Each prefab is a list of axis-aligned boxes in local
 * coordinates, with colors, optional prop tags, and loot spots that carry a tier. House builds a
 * shell with door and window openings from a half width, half depth and height. Fallback adds
 * extra pieces to two houses and defines a tower, trees and rocks under fixed keys.
 */
using System.Collections.Generic;

namespace FpsBase;

/// <summary>The built-in prefabs the generator falls back on. Buildings face +Z (their door side).</summary>
public static class PrefabLib
{
    /// <summary>
    /// Takes a box's two corners, minimum first.
    /// </summary>
    private static BoxData B(float x0, float y0, float z0, float x1, float y1, float z1, int[] c, string prop = null, bool detail = false)
        => new() { Min = new[] { x0, y0, z0 }, Max = new[] { x1, y1, z1 }, Color = c, Prop = prop, Detail = detail };

    private static LootSpot L(float x, float y, float z, int tier) => new() { Pos = new[] { x, y, z }, Tier = tier };

    // Floor, three walls, a front wall with a door and a glass window, and a roof.
    private static PrefabData House(float hw, float hd, float h, int[] wall, int[] roof)
    {
        // t is the wall thickness, and f is the inner face of the front and back walls, so the
        // side walls fit between them.
        float t = 0.2f, f = hd - t;
        int[] wood = { 120, 82, 50 }, floor = { 110, 100, 92 };
        // The front wall at +Z is built in pieces around two gaps: a door gap at x −0.5 to 0.5 up
        // to height 2.1, and a window gap at x 1.2 to 2.2 between heights 1 and 2. The door and
        // glass boxes then fill those gaps, which requires hw above 2.2. The roof overhangs by
        // 0.2, and loot sits in the two back corners with tiers 0 and 1.
        return new PrefabData
        {
            Kind = "house",
            Boxes = new()
            {
                B(-hw, 0, -hd, hw, 0.15f, hd, floor),
                B(-hw, 0, -hd, hw, h, -f, wall), B(-hw, 0, -f, -hw + t, h, f, wall), B(hw - t, 0, -f, hw, h, f, wall),
                B(-hw, 0, f, -0.5f, h, hd, wall), B(-0.5f, 2.1f, f, 0.5f, h, hd, wall), B(0.5f, 0, f, 1.2f, h, hd, wall),
                B(1.2f, 0, f, 2.2f, 1, hd, wall), B(1.2f, 2, f, 2.2f, h, hd, wall), B(2.2f, 0, f, hw, h, hd, wall),
                B(-0.5f, 0.15f, f + 0.05f, 0.5f, 2.1f, hd - 0.05f, wood, "door"),
                B(1.2f, 1, f + 0.07f, 2.2f, 2, hd - 0.07f, new[] { 170, 210, 235 }, "glass"),
                B(-hw - 0.2f, h, -hd - 0.2f, hw + 0.2f, h + 0.25f, hd + 0.2f, roof),
            },
            LootSpots = new() { L(-hw + 1, 0.2f, -hd + 1, 0), L(hw - 1, 0.2f, -hd + 1, 1) },
        };
    }

    /// <summary>
    /// A prefab with no loot spots.
    /// </summary>
    private static PrefabData P(string kind, params BoxData[] boxes) => new() { Kind = kind, Boxes = new(boxes) };

    public static Dictionary<string, PrefabData> Fallback()
    {
        int[] bark = { 96, 70, 46 }, leaf = { 60, 120, 56 }, pine = { 40, 96, 60 }, stone = { 128, 124, 118 }, grey = { 112, 110, 104 };
        // A 6 by 6 house, 3 high, with a third loot spot of tier 2 in the middle.
        var small = House(3, 3, 3, new[] { 200, 186, 160 }, new[] { 150, 70, 56 });
        small.LootSpots.Add(L(0, 0.2f, 0, 2));
        // Two storeys: an upper floor reached by two blocks stacked as steps along the right wall.
        var big = House(5, 4, 6.4f, new[] { 176, 170, 164 }, new[] { 90, 90, 96 });
        // The upper floor, from 3.1 to 3.3, stops at x 2.8, leaving an opening above two blocks
        // between x 2.8 and 4.8 with tops at 1.1 and 2.2, each a rise of 1.1.
        big.Boxes.AddRange(new[] { B(-4.8f, 3.1f, -3.8f, 2.8f, 3.3f, 3.8f, grey), B(2.8f, 0, -3.8f, 4.8f, 1.1f, -2.4f, grey), B(2.8f, 0, -2.4f, 4.8f, 2.2f, -1, grey) });
        // This loot spot sits just above the upper floor's top at 3.3.
        big.LootSpots.Add(L(-3.5f, 3.35f, -2.5f, 2));
        // Four posts, 0.3 thick and 8 high, hold a platform 3.6 wide, with rails 1 high on the
        // back, front and −X sides; the +X side is left open.
        var tower = new PrefabData
        {
            Kind = "tower",
            Boxes = new() { B(-1.6f, 0, -1.6f, -1.3f, 8, -1.3f, bark), B(1.3f, 0, -1.6f, 1.6f, 8, -1.3f, bark), B(-1.6f, 0, 1.3f, -1.3f, 8, 1.6f, bark),
                B(1.3f, 0, 1.3f, 1.6f, 8, 1.6f, bark), B(-1.8f, 8, -1.8f, 1.8f, 8.2f, 1.8f, grey), B(-1.8f, 8.2f, -1.8f, 1.8f, 9.2f, -1.7f, grey),
                B(-1.8f, 8.2f, 1.7f, 1.8f, 9.2f, 1.8f, grey), B(-1.8f, 8.2f, -1.7f, -1.7f, 9.2f, 1.7f, grey) },
            LootSpots = new() { L(0, 0.05f, 0, 1), L(0.5f, 0.05f, -0.5f, 2) },
        };
        // Several keys share one kind, such as the two trees.
        return new Dictionary<string, PrefabData>
        {
            ["casa_chica"] = small,
            ["casa_grande"] = big,
            ["torre"] = tower,
            ["arbol"] = P("tree", B(-0.2f, 0, -0.2f, 0.2f, 3, 0.2f, bark), B(-1.5f, 2.4f, -1.5f, 1.5f, 5, 1.5f, leaf, null, true)),
            ["pino"] = P("tree", B(-0.25f, 0, -0.25f, 0.25f, 4, 0.25f, bark), B(-1.8f, 2, -1.8f, 1.8f, 4, 1.8f, pine, null, true),
                B(-1, 4, -1, 1, 6.5f, 1, pine, null, true)),
            ["roca"] = P("rock", B(-1, 0, -0.8f, 1, 0.9f, 0.8f, stone), B(-0.6f, 0.8f, -0.5f, 0.5f, 1.3f, 0.4f, stone)),
            ["pena"] = P("rock", B(-2, 0, -1.5f, 2, 2, 1.5f, grey), B(-1.2f, 1.8f, -1, 1.4f, 2.8f, 1.2f, stone)),
        };
    }
}

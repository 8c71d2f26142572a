using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>A map placed in the world: solid boxes, drawn-only detail, doors and glass, terrain, loot and map labels.</summary>
public class Level
{
    private const float PropCell = 8f, DeadY = -10000f;
    private static readonly string[] TownNames = { "SAN MARTIN", "LOS ALAMOS", "VILLA NUEVA", "EL MOLINO", "SANTA ROSA", "LA CRUZ",
        "PUERTO VIEJO", "LAS PIEDRAS", "EL ROBLE", "SAN JOSE", "LA ESPERANZA", "LOS PINOS" };
    private static readonly string[] BaseNames = { "BASE ALFA", "BASE BRAVO", "BASE CHARLIE", "BASE DELTA", "BASE ECO", "BASE FOXTROT" };

    public readonly BoxList Boxes = new();
    public readonly List<Box> Detail = new();
    public readonly HeightField Field;
    public readonly BoxGrid Grid;
    public readonly List<Prop> Props = new(), AwakeProps = new();
    public readonly List<LootItem> Loot = new();
    public readonly List<(string Name, Vector2 Pos, string Kind)> Labels = new();
    public readonly Vector3 SpawnPoint;
    public readonly float SpawnYaw;        // radians (MapData holds degrees)
    private readonly Dictionary<long, List<Prop>> _propCells = new();

    public Level(MapData map)
    {
        if (map.Heightmap != null) Field = HeightField.FromData(map.Heightmap);
        var houses = new List<Vector2>();
        int bases = 0;
        foreach (var inst in map.Instances)
        {
            if (inst?.Prefab == null || !(inst.Pos?.Length >= 3) || !map.Prefabs.TryGetValue(inst.Prefab, out var pf) || pf?.Boxes == null) continue;
            var at = new Vector3(inst.Pos[0], inst.Pos[1], inst.Pos[2]);
            int k = (int)MathF.Round(inst.Rot / 90f);
            foreach (var bd in pf.Boxes)
            {
                if (!(bd?.Min?.Length >= 3 && bd.Max?.Length >= 3)) continue;
                Vector3 a = at + RotPoint(new Vector3(bd.Min[0], bd.Min[1], bd.Min[2]), k), b = at + RotPoint(new Vector3(bd.Max[0], bd.Max[1], bd.Max[2]), k);
                var col = bd.Color?.Length >= 3 ? new Color(bd.Color[0], bd.Color[1], bd.Color[2]) : Color.Gray;
                var box = new Box(Vector3.Min(a, b), Vector3.Max(a, b), col);
                string prop = bd.Prop?.ToLowerInvariant();
                if (prop is "door" or "glass") AddProp(new Prop(box.Min, box.Max, col, prop == "glass"));
                else (bd.Detail ? Detail : Boxes).Add(box);
            }
            string kind = pf.Kind?.ToLowerInvariant();
            if (kind == "house") houses.Add(new Vector2(at.X, at.Z));
            else if (kind == "tower") Labels.Add((Named(BaseNames, bases++), new Vector2(at.X, at.Z), "militar"));
        }
        Towns(houses);
        Grid = new BoxGrid(Boxes) { Terrain = Field };
        foreach (var d in map.Loot)
        {
            var it = LootItem.FromData(d);
            if (it != null) Loot.Add(it);
        }
        if (map.Spawn?.Length >= 3) SpawnPoint = new Vector3(map.Spawn[0], map.Spawn[1], map.Spawn[2]);
        SpawnYaw = MathHelper.ToRadians(map.SpawnYaw);
    }

    /// <summary>Rotates p about Y by k quarter turns (k = 1 turns +Z to -X).</summary>
    public static Vector3 RotPoint(Vector3 p, int k) => (((k % 4) + 4) % 4) switch
    {
        1 => new Vector3(-p.Z, p.Y, p.X),
        2 => new Vector3(-p.X, p.Y, -p.Z),
        3 => new Vector3(p.Z, p.Y, -p.X),
        _ => p,
    };

    /// <summary>Whether the box was knocked out (see <see cref="Knock"/>).</summary>
    public static bool Dead(in Box b) => b.Max.Y <= DeadY;

    /// <summary>Knocks a box out: it sinks, flat, far below the world, so rays, feet and the grid's cells no longer meet it.</summary>
    public void Knock(int i)
    {
        ref var b = ref Boxes[i];
        b.Min.Y = b.Max.Y = DeadY;
    }

    /// <summary>Knocks out the live box that p lies in or on (within margin), as an explosion at a hit point does; its index or -1.</summary>
    public int KnockAt(Vector3 p, float margin = 0.1f)
    {
        var ids = Grid.BoxesAt(p.X, p.Z);
        foreach (int i in ids)
        {
            ref readonly var b = ref Boxes[i];
            if (Dead(in b) || p.X < b.Min.X - margin || p.X > b.Max.X + margin || p.Y < b.Min.Y - margin || p.Y > b.Max.Y + margin
                || p.Z < b.Min.Z - margin || p.Z > b.Max.Z + margin) continue;
            Knock(i);
            return i;
        }
        return -1;
    }

    /// <summary>Opens or closes a door, swinging away from <paramref name="from"/>, and sets it ticking.</summary>
    public void SetDoor(Prop pr, bool open, Vector3 from)
    {
        if (open && !pr.Open && pr.Anim <= 0f) pr.SwingFrom(from);
        pr.Open = open;
        Wake(pr);
    }

    /// <summary>Puts a prop on <see cref="AwakeProps"/> until it settles.</summary>
    public void Wake(Prop pr)
    {
        if (pr.IsAwake) return;
        pr.IsAwake = true;
        AwakeProps.Add(pr);
    }

    public void PropsNear(float x0, float z0, float x1, float z1, List<Prop> into)
    {
        into.Clear();
        for (int cz = Cell(z0); cz <= Cell(z1); cz++)
            for (int cx = Cell(x0); cx <= Cell(x1); cx++)
                if (_propCells.TryGetValue(Key(cx, cz), out var list))
                    foreach (var p in list)
                    {
                        Vector3 mn = p.Min, mx = p.Max;
                        if (mn.X <= x1 && mx.X >= x0 && mn.Z <= z1 && mx.Z >= z0 && !into.Contains(p)) into.Add(p);
                    }
    }

    public void LootNear(float x0, float z0, float x1, float z1, List<LootItem> into)
    {
        into.Clear();
        foreach (var it in Loot)
            if (it.Pos.X >= x0 && it.Pos.X <= x1 && it.Pos.Z >= z0 && it.Pos.Z <= z1) into.Add(it);
    }

    private static int Cell(float v) => (int)MathF.Floor(v / PropCell);
    private static long Key(int x, int z) => ((long)x << 32) | (uint)z;
    private static string Named(string[] names, int i) => names[i % names.Length] + (i < names.Length ? "" : " " + (i / names.Length + 1));

    // Filed under every cell its swing can reach.
    private void AddProp(Prop p)
    {
        Props.Add(p);
        Vector3 mn = p.Min, mx = p.Max;
        float r = Math.Max(mx.X - mn.X, mx.Z - mn.Z);
        for (int cz = Cell(mn.Z - r); cz <= Cell(mx.Z + r); cz++)
            for (int cx = Cell(mn.X - r); cx <= Cell(mx.X + r); cx++)
            {
                if (!_propCells.TryGetValue(Key(cx, cz), out var list)) _propCells[Key(cx, cz)] = list = new List<Prop>();
                list.Add(p);
            }
    }

    // Houses within 40 m of each other form a town (3 or more); the biggest is the city.
    private void Towns(List<Vector2> h)
    {
        var seen = new bool[h.Count];
        var towns = new List<(Vector2 C, int N)>();
        for (int i = 0; i < h.Count; i++)
        {
            if (seen[i]) continue;
            seen[i] = true;
            var q = new List<int> { i };
            var sum = Vector2.Zero;
            for (int j = 0; j < q.Count; j++)
            {
                sum += h[q[j]];
                for (int m = 0; m < h.Count; m++)
                    if (!seen[m] && Vector2.DistanceSquared(h[q[j]], h[m]) < 40f * 40f) { seen[m] = true; q.Add(m); }
            }
            if (q.Count >= 3) towns.Add((sum / q.Count, q.Count));
        }
        int big = 0, n = 0;
        for (int t = 1; t < towns.Count; t++) if (towns[t].N > towns[big].N) big = t;
        for (int t = 0; t < towns.Count; t++)
            Labels.Add(t == big ? ("CIUDAD CENTRAL", towns[t].C, "ciudad") : (Named(TownNames, n++), towns[t].C, "pueblo"));
    }
}

/// <summary>A door (swings open about the low end of its long side) or a glass pane (breaks).</summary>
public class Prop
{
    public bool Alive = true, IsGlass, Open, IsAwake;
    public float Anim, Flash;              // Anim: 0 closed .. 1 swung open
    public float Swing = 1f;               // +1 or -1: which side the door swings to
    public Color Color;
    private readonly Vector3 _min, _max;   // closed

    public Prop(Vector3 min, Vector3 max, Color color, bool glass)
    {
        _min = min; _max = max; Color = color; IsGlass = glass;
    }

    public bool Settled => Flash <= 0f && Anim == (Open ? 1f : 0f);
    public Vector3 Min { get { Bounds(out var mn, out _); return mn; } }
    public Vector3 Max { get { Bounds(out _, out var mx); return mx; } }

    public bool Overlaps(Vector3 min, Vector3 max)
    {
        Bounds(out var mn, out var mx);
        return mn.X < max.X && mx.X > min.X && mn.Y < max.Y && mx.Y > min.Y && mn.Z < max.Z && mx.Z > min.Z;
    }

    private bool AlongX => _max.X - _min.X >= _max.Z - _min.Z;

    internal void SwingFrom(Vector3 from)
    {
        float across = AlongX ? (_min.Z + _max.Z) * 0.5f - from.Z : (_min.X + _max.X) * 0.5f - from.X;
        Swing = across >= 0 ? 1f : -1f;
    }

    // The panel turned by Anim * 90 degrees about its hinge, as a world AABB.
    private void Bounds(out Vector3 mn, out Vector3 mx)
    {
        mn = _min; mx = _max;
        if (IsGlass || Anim <= 0f) return;
        bool ax = AlongX;
        float len = ax ? _max.X - _min.X : _max.Z - _min.Z, th = (ax ? _max.Z - _min.Z : _max.X - _min.X) * 0.5f;
        float hu = ax ? _min.X : _min.Z, hn = ax ? (_min.Z + _max.Z) * 0.5f : (_min.X + _max.X) * 0.5f;
        float a = Anim * MathHelper.PiOver2 * Swing, c = MathF.Cos(a), s = MathF.Sin(a);
        float u0 = hu + Math.Min(0, len * c) - th * Math.Abs(s), u1 = hu + Math.Max(0, len * c) + th * Math.Abs(s);
        float n0 = hn + Math.Min(0, len * s) - th * c, n1 = hn + Math.Max(0, len * s) + th * c;
        if (ax) { mn.X = u0; mx.X = u1; mn.Z = n0; mx.Z = n1; }
        else { mn.Z = u0; mx.Z = u1; mn.X = n0; mx.X = n1; }
    }
}

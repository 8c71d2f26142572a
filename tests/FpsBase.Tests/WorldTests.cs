/*
 * Tests check one generated world, built lazily and shared by every test that reads World.Value,
 * alongside small hand-built fields, grids and maps. They cover level contents and spawn, and the
 * terrain raycast compared against a brute-force march. Further checks cover BoxGrid casts over
 * boxes and terrain, loot parsing, armour absorption by zone, door swings and knocking boxes down.
 */
using System;
using System.Collections.Generic;
using FpsBase;
using Microsoft.Xna.Framework;
using Xunit;

public class WorldTests
{
    /// <summary>
    /// Lazy builds the map only on first use; because the Level is shared, the door test puts its
    /// door back when done.
    /// </summary>
    private static readonly Lazy<(MapData Map, Level Level)> World = new(() =>
    {
        var map = WorldGen.Generate(new GeneratorData { Biome = "verde", Seed = 1, Size = 500 }, null);
        return (map, new Level(map));
    });

    [Fact]
    public void GeneratedWorldLoadsWithBuildingsLootLabelsAndADrySpawn()
    {
        var (map, lv) = World.Value;
        Assert.NotEmpty(lv.Boxes);
        Assert.Contains(lv.Props, p => p.IsGlass);
        Assert.Contains(lv.Props, p => !p.IsGlass);
        Assert.NotEmpty(lv.Loot);
        Assert.Single(lv.Labels, l => l.Kind == "ciudad");
        Assert.Contains(lv.Labels, l => l.Kind == "pueblo");
        Assert.Contains(lv.Labels, l => l.Kind == "militar");
        var f = lv.Field;
        // The spawn is on dry land and at most 0.2 m above the ground.
        Assert.True(f.Height(lv.SpawnPoint.X, lv.SpawnPoint.Z) > f.WaterLevel);
        Assert.InRange(lv.SpawnPoint.Y - f.Height(lv.SpawnPoint.X, lv.SpawnPoint.Z), 0f, 0.2f);
        Assert.Equal(map.Loot.Count, lv.Loot.Count);
    }

    [Fact]
    public void TerrainRaycastAgreesWithMarchingTheSurface()
    {
        var f = World.Value.Level.Field;
        var rng = new Random(3);
        for (int n = 0; n < 200; n++)
        {
            var o = new Vector3(rng.Next(-200, 200), f.MaxHeight + 5, rng.Next(-200, 200));
            // Rays start above the highest terrain and always point down, with Y between -0.05 and
            // -0.35 before normalising.
            var d = Vector3.Normalize(new Vector3((float)rng.NextDouble() - 0.5f, -0.05f - (float)rng.NextDouble() * 0.3f, (float)rng.NextDouble() - 0.5f));
            float march = -1;
            // Reference: 1 cm steps along the ray while it is over the field, stopping at the
            // first point at or under the surface.
            for (float s = 0; s < 300 && f.Inside(o.X + d.X * s, o.Z + d.Z * s); s += 0.01f)
                if (o.Y + d.Y * s <= f.Height(o.X + d.X * s, o.Z + d.Z * s)) { march = s; break; }
            bool hit = f.Raycast(o, d, 300, out float t);
            Assert.Equal(march >= 0, hit);
            // Raycast may land up to 2 cm (two march steps) before the marched hit and at most 1
            // mm past it.
            if (hit) Assert.InRange(t, march - 0.02f, march + 0.001f);
        }
    }

    [Fact]
    public void GridCastHitsTheNearestOfBoxesAndTerrainWithinRange()
    {
        var field = new HeightField(-50, -50, 2, 50, 50);
        for (int i = 0; i < field.Heights.Length; i++) field.Heights[i] = 1f;
        field.UpdateRange();
        var boxes = new List<Box> { new(new(10, 0, -1), new(11, 3, 1), Color.Red), new(new(5, 0, -1), new(6, 3, 1), Color.Red) };
        var grid = new BoxGrid(boxes) { Terrain = field };
        // The box at x=5 is nearer than the one at x=10, and a range of 4.5 stops short of it.
        Assert.True(grid.Cast(new Vector3(0, 2, 0), Vector3.UnitX, 100, out float t));
        Assert.Equal(5f, t, 3);
        Assert.False(grid.Cast(new Vector3(0, 2, 0), Vector3.UnitX, 4.5f, out _));
        // At 45° down from y=2, the ray meets the flat ground at y=1 after 1 m across, a distance
        // of √2.
        Assert.True(grid.Cast(new Vector3(0, 2, 0), Vector3.Normalize(new Vector3(1, -1, 0)), 100, out t));
        Assert.Equal(MathF.Sqrt(2), t, 3);
        boxes.Add(new(new(-1, 0, 20), new(1, 9, 21), Color.Red));   // taller than the rest, added after the build
        grid.Add(boxes.Count - 1);
        // After grid.Add, the ray climbing from y=2 meets the late box's face at z=20 at y=8,
        // under its 9 m top, √436 ≈ 20.88 away.
        Assert.True(grid.Cast(new Vector3(0, 2, 0), Vector3.Normalize(new Vector3(0, 6, 20)), 100, out t));
        Assert.Equal(MathF.Sqrt(36 + 400), t, 3);
    }

    [Fact]
    public void LootFromDataCoversEachType()
    {
        LootItem Of(string type, string id = null, float amount = 0) => LootItem.FromData(new LootData { Type = type, Id = id, Amount = amount, Pos = new float[] { 1, 2, 3 } });
        Assert.Equal(LootKind.Health, Of("health").Kind);
        var ammo = Of("ammo", "rifle");
        // Zero Amount gives ammo the Gear.AmmoBox count for its type; with no Id the type is None.
        Assert.Equal((AmmoType.Rifle, (float)Gear.AmmoBox[(int)AmmoType.Rifle]), (ammo.Ammo, ammo.Amount));
        Assert.Equal(AmmoType.None, Of("ammo").Ammo);
        var vest = Of("vest", null, 2);
        // For gear, Amount becomes the level, and Hp is that level's Gear.Life.
        Assert.Equal((GearSlot.Vest, 2, Gear.Life(GearSlot.Vest, 2)), (vest.Slot, vest.Level, vest.Hp));
        Assert.Equal(GearSlot.Helmet, Of("helmet").Slot);
        Assert.Equal(GearSlot.Pack, Of("backpack", null, 1).Slot);
        Assert.Equal(LootKind.Gear, Of("gear").Kind);
        Assert.Same(WeaponDefs.Sniper, Of("weapon", "sniper").Def);
        Assert.NotNull(Of("weapon", "random"));
        Assert.Null(Of("weapon", "nada"));
        // Without Pos, even a health item yields null.
        Assert.Null(LootItem.FromData(new LootData { Type = "health" }));
        Assert.Equal(new Vector3(1, 2, 3), Of("health").Pos);
    }

    [Fact]
    public void KitAbsorbsByZone()
    {
        var k = new Kit();
        k.Set(GearSlot.Helmet, 1); k.Set(GearSlot.Vest, 2);
        // Zone 0 is covered by the helmet at its level-1 reduction, which uses the helmet up, so
        // the next head hit passes whole.
        Assert.Equal(100f * (1 - Gear.Reduction[1]), k.Absorb(0, 100f), 3);
        Assert.Equal(0, k.Helmet);
        Assert.Equal(100f, k.Absorb(0, 100f));
        // Zone -2 gets half the vest's level-2 reduction and costs the vest 20 hp; zone 1 gets the
        // full reduction, and zone 2 none.
        Assert.Equal(40f * (1 - Gear.Reduction[2] * 0.5f), k.Absorb(-2, 40f), 3);
        Assert.Equal(Gear.Life(GearSlot.Vest, 2) - 20f, k.VestHp, 3);
        Assert.Equal(40f * (1 - Gear.Reduction[2]), k.Absorb(1, 40f), 3);
        Assert.Equal(30f, k.Absorb(2, 30f));
    }

    [Fact]
    public void DoorSwingsAwayFromTheOpenerAndSettles()
    {
        var lv = World.Value.Level;
        var door = lv.Props.Find(p => !p.IsGlass);
        Vector3 mn = door.Min, mx = door.Max, c = (mn + mx) / 2;
        bool alongX = mx.X - mn.X > mx.Z - mn.Z;
        // The opener stands 2 m from the centre, across the door's long side, on the -Z or -X
        // side.
        var from = c - (alongX ? Vector3.UnitZ : Vector3.UnitX) * 2;
        lv.SetDoor(door, true, from);
        Assert.Contains(door, lv.AwakeProps);
        Assert.False(door.Settled);
        door.Anim = 1f;
        Assert.True(door.Settled);
        Vector3 omn = door.Min, omx = door.Max, oc = (omn + omx) / 2;
        // The door has swung to the far side from the opener: its centre moved over 0.4 m away,
        // and its extent along the old long side shrank under 0.2 m.
        if (alongX) Assert.True(oc.Z > c.Z + 0.4f && omx.X - omn.X < 0.2f);
        else Assert.True(oc.X > c.X + 0.4f && omx.Z - omn.Z < 0.2f);
        var near = new List<Prop>();
        lv.PropsNear(omn.X - 0.1f, omn.Z - 0.1f, omx.X + 0.1f, omx.Z + 0.1f, near);
        Assert.Contains(door, near);
        door.Anim = 0f; door.Open = false;
    }

    [Fact]
    public void KnockedBoxIsDeadAndNoLongerBlocksRays()
    {
        var map = new MapData { Prefabs = PrefabLib.Fallback(), Instances = { new InstanceData { Prefab = "roca", Pos = new float[] { 0, 0, 0 }, Rot = 90 } } };
        var lv = new Level(map);
        var o = new Vector3(-5, 0.5f, 0);
        Assert.True(lv.Grid.Cast(o, Vector3.UnitX, 20, out float t));
        Assert.Equal(4.2f, t, 3);                  // rotated a quarter turn: the rock's 0.8 half depth faces -X
        // Knocking at the hit point returns that box's index; a dead box no longer stops rays and
        // cannot be knocked again.
        int i = lv.KnockAt(o + Vector3.UnitX * t);
        Assert.True(Level.Dead(in lv.Boxes[i]));
        Assert.False(lv.Grid.Cast(o, Vector3.UnitX, 20, out _));
        Assert.Equal(-1, lv.KnockAt(o + Vector3.UnitX * t));
    }
}

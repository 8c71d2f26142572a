using System.Collections.Generic;

namespace FpsBase;

// The map in its data form: plain fields, fit for JSON (System.Text.Json with IncludeFields).
public class MapData
{
    public string Name, Author;
    public float[] Spawn;
    public float SpawnYaw;                 // degrees
    public List<string> Loadout = new();
    public int MaxSlots = 3;
    public HeightmapData Heightmap;
    public List<InstanceData> Instances = new();
    public List<LootData> Loot = new();
    public Dictionary<string, PrefabData> Prefabs = new();
}

public class HeightmapData
{
    public float OriginX, OriginZ, Cell, WaterLevel;
    public int W, D;
    public float[] Heights;
    public byte[] Types;
    public int[][] Palette;                // RGB per stratum
    public bool Water;
}

public class PrefabData
{
    public string Kind;                    // house, tower, tree, rock
    public List<string> Biomes;            // null or empty: every biome
    public List<BoxData> Boxes = new();
    public List<LootSpot> LootSpots = new();
}

public class BoxData
{
    public float[] Min, Max;
    public int[] Color;                    // RGB
    public bool Detail;                    // drawn, not solid
    public string Prop;                    // "door" or "glass" makes it a Prop
}

public class LootSpot
{
    public float[] Pos;
    public int Tier;
}

public class InstanceData
{
    public string Prefab;
    public float[] Pos;
    public float Rot;                      // degrees about Y, taken in quarter turns
}

public class LootData
{
    public string Type, Id;
    public float[] Pos;
    public float Amount;
}

public class GeneratorData
{
    public string Biome;
    public int Seed, Size;
}

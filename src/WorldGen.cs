/*
 * Builds a playable MapData from a seed and a generator description. It picks biome parameters and
 * sorts the prefab library into houses, towers, trees and rocks. It then fills a square
 * heightfield with island terrain whose coastline is a wobbled circle, and flattens round town
 * pads into it. Next it joins each town to its two nearest neighbours with road strata and assigns
 * strata by shore, road and height. Last it places buildings, towers, vegetation, loot and a spawn
 * point. One Random seeded from g.Seed is drawn in a fixed sequence throughout, so reordering any
 * step changes the layout a given seed produces; the local helpers all share the field, the
 * occupancy grid and the instance, loot and used collections built inside Generate.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase
{
    /// <summary>
    /// Generates a procedural map from a seed and biome parameters. The output is just MapData, so it
    /// plays exactly like a hand-built map; the only difference is that the heightfield comes from
    /// Noise rather than a painted grid.
    /// </summary>
    public static class WorldGen
    {
        /// <summary>
        /// Per-biome tuning: Relief scales both the terrain height and the strata height
        /// thresholds, Colors becomes the field palette indexed by strata byte, and the two
        /// densities are per-slot probabilities in the decoration pass.
        /// </summary>
        private class Biome
        {
            public string Id;
            public string Label;
            public float Relief;          // vertical exaggeration of the base terrain
            public int[][] Colors;        // 7 strata RGB
            public float TreeDensity;
            public float RockDensity;
        }

        /// <summary>
        /// The ids GetBiome matches by name; anything else resolves to the default biome.
        /// </summary>
        public static readonly string[] BiomeIds = { "verde", "desierto", "nieve", "jungla" };

        private static Biome GetBiome(string id)
        {
            // Null becomes empty and the key is lower-cased, so "NIEVE" matches; an unmatched id,
            // including null, gets the verde biome from the default branch.
            string key = (id ?? "").ToLowerInvariant();
            switch (key)
            {
                case "desierto":
                    // Each call builds a fresh Biome, so no caller can alter another's parameters.
                    return new Biome { Id = "desierto", Label = "DESIERTO", Relief = 10, TreeDensity = 0.012f, RockDensity = 0.030f,
                        Colors = new int[][] { new[] { 222, 190, 130 }, new[] { 214, 180, 120 }, new[] { 228, 198, 142 }, new[] { 236, 218, 176 }, new[] { 184, 146, 100 }, new[] { 176, 128, 98 }, new[] { 196, 150, 112 } } };
                case "nieve":
                    // Relieve suave nevado: un poco mas de elevacion y rocas altas blancas.
                    return new Biome { Id = "nieve", Label = "NIEVE", Relief = 14, TreeDensity = 0.09f, RockDensity = 0.025f,
                        Colors = new int[][] { new[] { 236, 240, 246 }, new[] { 226, 232, 240 }, new[] { 240, 244, 250 }, new[] { 200, 222, 238 }, new[] { 170, 160, 150 }, new[] { 140, 146, 156 }, new[] { 250, 250, 252 } } };
                case "jungla":
                    return new Biome { Id = "jungla", Label = "JUNGLA", Relief = 11, TreeDensity = 0.20f, RockDensity = 0.020f,
                        Colors = new int[][] { new[] { 62, 112, 66 }, new[] { 54, 102, 60 }, new[] { 70, 122, 72 }, new[] { 206, 186, 136 }, new[] { 130, 98, 70 }, new[] { 112, 120, 104 }, new[] { 150, 160, 140 } } };
                default:
                    return new Biome { Id = "verde", Label = "VERDE", Relief = 9, TreeDensity = 0.10f, RockDensity = 0.020f,
                        Colors = new int[][] { new[] { 112, 150, 82 }, new[] { 104, 142, 76 }, new[] { 120, 156, 88 }, new[] { 214, 192, 140 }, new[] { 168, 130, 94 }, new[] { 150, 140, 132 }, new[] { 226, 224, 218 } } };
            }
        }

        /// <summary>
        /// Unknown ids return the default biome's label rather than failing.
        /// </summary>
        public static string BiomeLabel(string id) { return GetBiome(id).Label; }

        /// <summary>A prefab's footprint, in world units, around its own origin.</summary>
        private class Info
        {
            public string Name;
            public PrefabData Prefab;
            public float Hw, Hd;      // half width (x) / half depth (z)
            public float Height;      // top of the tallest solid block
            public bool Big;          // taller than 5.5 units

            /// <summary>
            /// The footprint is the largest absolute x and z coordinate over the solid boxes, so it
            /// is symmetric about the origin even when the boxes are not: boxes spanning x from -2
            /// to 5 give Hw 5. A prefab with only detail or malformed boxes keeps zero size and
            /// height.
            /// </summary>
            public static Info Of(string name, PrefabData pf)
            {
                var info = new Info { Name = name, Prefab = pf };
                foreach (var b in pf.Boxes)
                {
                    // Detail boxes may overhang without widening the footprint that RoomFor and
                    // Flatten clear.
                    if (b.Detail || b.Min == null || b.Max == null || b.Min.Length < 3 || b.Max.Length < 3) continue;
                    info.Hw = Math.Max(info.Hw, Math.Max(Math.Abs(b.Min[0]), Math.Abs(b.Max[0])));
                    info.Hd = Math.Max(info.Hd, Math.Max(Math.Abs(b.Min[2]), Math.Abs(b.Max[2])));
                    info.Height = Math.Max(info.Height, Math.Max(b.Min[1], b.Max[1]));
                }
                // Big only routes houses into the small or big pool; a height of exactly 5.5 is
                // not Big.
                info.Big = info.Height > 5.5f;
                return info;
            }
        }

        public static MapData Generate(GeneratorData g, Dictionary<string, PrefabData> lib)
        {
            var biome = GetBiome(g.Biome);
            // The map is a square of side 500 to 4000 centred on the origin, so ox is the grid
            // origin on both x and z.
            int size = Math.Clamp(g.Size, 500, 4000);
            float half = size * 0.5f;
            float ox = -half;
            // rng and noise are both seeded from g.Seed; rng is then shared by every later random
            // choice.
            var rng = new Random(g.Seed);
            var noise = new Noise(g.Seed);
            // Map side in kilometres: 2000 gives 2, which scales the town, tower and loot counts.
            float scale = size / 1000f;

            // ---- Prefabs: the library, or the built-in set when the library is empty ---------
            // The generator places nothing but houses, towers, trees and rocks taken from the
            // prefab library it is given.
            if (lib == null || lib.Count == 0) lib = PrefabLib.Fallback();

            var housesSmall = new List<Info>();
            var housesBig = new List<Info>();
            var towers = new List<Info>();
            var trees = new List<Info>();
            var rocks = new List<Info>();
            // With checkBiome true, any kind is read but prefabs whose non-empty Biomes list lacks
            // the current id are skipped; a null or empty list means all biomes. With checkBiome
            // false only houses are taken and biome lists are ignored. Kinds outside the four
            // cases are dropped.
            void index(Dictionary<string, PrefabData> source, bool checkBiome)
            {
                if (source == null) return;
                foreach (var kv in source)
                {
                    var pf = kv.Value;
                    if (pf == null || pf.Boxes == null || pf.Boxes.Count == 0) continue;
                    if (!checkBiome && !string.Equals(pf.Kind, "house", StringComparison.OrdinalIgnoreCase)) continue;
                    if (checkBiome && pf.Biomes != null && pf.Biomes.Count > 0 && !pf.Biomes.Exists(b =>
                        string.Equals(b, biome.Id, StringComparison.OrdinalIgnoreCase))) continue;
                    var info = Info.Of(kv.Key, pf);
                    switch ((pf.Kind ?? "").ToLowerInvariant())
                    {
                        // Big decides whether a house joins the high-rise pool used for every
                        // fifth lot.
                        case "house": (info.Big ? housesBig : housesSmall).Add(info); break;
                        case "tower": towers.Add(info); break;
                        case "tree": trees.Add(info); break;
                        case "rock": rocks.Add(info); break;
                    }
                }
            }
            // The fallback pass below adds houses only, so the tower, tree and rock lists may
            // still be empty; each later pass checks its list's count before using it.
            index(lib, true);
            // A biome with no buildings of its own would leave the towns empty, so that falls
            // back to the built-in set regardless of biome. Nothing else does.
            if (housesSmall.Count + housesBig.Count == 0) index(PrefabLib.Fallback(), false);

            // ---- Towns: rejection sampling against a noise-distorted boundary -----------------
            float p1 = (float)(rng.NextDouble() * Math.PI * 2), p2 = (float)(rng.NextDouble() * Math.PI * 2), p3 = (float)(rng.NextDouble() * Math.PI * 2);
            // For a 4000 map baseR is 1520. The three harmonics have amplitudes summing to 0.25,
            // so the coast radius stays between 0.75 and 1.25 of baseR, at most 0.475 of the side,
            // which keeps the whole coast inside the square.
            float baseR = size * 0.38f;
            Func<float, float, float> boundary = (x, z) =>
            {
                // The radius depends only on the bearing, so the island is star-shaped around the
                // origin.
                float a = MathF.Atan2(z, x);
                return baseR * (1f + 0.12f * MathF.Sin(3 * a + p1) + 0.08f * MathF.Sin(5 * a + p2) + 0.05f * MathF.Sin(9 * a + p3));
            };
            // Ridge field: 1 on narrow ridge lines, 0 in the valleys. Squaring pushes most of the
            // map down to the floor and leaves sharp raised lines.
            Func<float, float, float> ridge = (x, z) =>
            {
                float f = noise.Fbm(x, z, 4);
                // The fold makes 1 where f is 0.5 and 0 where f is 0 or 1; f = 0.25 folds to 0.5
                // and squares to 0.25.
                float r = 1f - MathF.Abs(2f * f - 1f);
                return r * r;
            };
            // coast > 0 is dry land, coast < 0 is underwater by |coast|.
            // The land gets a gentle base everywhere plus ridges, and the ridges are gated by a
            // very low-frequency mask: so most of the ground is walkable and only some zones are
            // the big mountains.
            float terrain(float x, float z, out float coast)
            {
                float dist = MathF.Sqrt(x * x + z * z);
                coast = boundary(x, z) - dist;
                // Underwater depth grows from -0.15 at the coast to -1.3 thirty units out and
                // stays there; coast -15 gives -0.725.
                if (coast < 0f) return -0.15f - 1.15f * Math.Clamp(-coast / 30f, 0f, 1f);
                // Relief ramps from none at the coastline to full strength 80 units inland, so
                // beaches sit near 0.35.
                float shore = SmoothStep(0f, 80f, coast);
                // Only Fbm above 0.32 makes hills, doubled.
                float hills = MathF.Max(0f, noise.Fbm(x * 0.006f, z * 0.006f, 4) - 0.32f) * 2f;
                // The offsets sample a different part of the noise than the other layers; below
                // 0.4 the mask is zero and mountains and detail vanish.
                float mask = SmoothStep(0.4f, 0.68f, noise.Fbm(x * 0.0017f + 77f, z * 0.0017f + 31f, 2));
                float rg = ridge(x * 0.0075f + 13f, z * 0.0075f + 5f);
                // Sharp ridges weighted by 0.55 plus 0.45 of a broader ridge sample, so big ranges
                // vary along their length.
                float peaks = rg * MathF.Sqrt(rg) * (0.55f + 0.45f * ridge(x * 0.003f + 40f, z * 0.003f + 9f));
                float detail = (noise.Fbm(x * 0.035f + 3f, z * 0.035f + 8f, 2) - 0.5f) * 2.4f * mask;
                // Example with verde's Relief 9, hills 0.2, peaks 0 and detail 0 at full shore:
                // 0.35 + 9 × 0.15 = 1.7.
                return 0.35f + shore * (biome.Relief * (0.75f * hills + 3.6f * peaks * mask) + detail);
            }

            // Cell size is size/340 clamped to 3..10: a 1000 map gets 3 and n = 334, a 4000 map
            // gets 10 and n = 400. The grid has n + 1 vertices per side, the length coastDist and
            // road are sized for.
            float cell = Math.Clamp(size / 340f, 3f, 10f);
            int n = (int)MathF.Ceiling(size / cell);
            var field = new HeightField(ox, ox, cell, n, n);
            // Water sits at 0, so the negative underwater heights from terrain lie below it.
            field.Water = true; field.WaterLevel = 0f;
            var palette = new Color[biome.Colors.Length];
            // Each biome colour triple becomes one palette entry, in strata order.
            for (int i = 0; i < palette.Length; i++) palette[i] = new Color(biome.Colors[i][0], biome.Colors[i][1], biome.Colors[i][2]);
            field.Palette = palette;
            // Keeps each vertex's signed coast distance for the strata pass, since the field
            // stores only heights.
            var coastDist = new float[(n + 1) * (n + 1)];

            // Towns: one near the centre, then a handful of flat round sites scattered over the
            // land, kept apart from each other and inside the coastline.
            var towns = new List<(float X, float Z, float R)>();
            // The central town sits within 7.5% of the side from the origin with radius 52.
            towns.Add((((float)rng.NextDouble() - 0.5f) * size * 0.15f, ((float)rng.NextDouble() - 0.5f) * size * 0.15f, 52f));
            // 5 × scale^1.5 with a floor of 4, central town included: a 4000 map aims for 40
            // towns, a 1000 map for 5, a 500 map for 4.
            int target = Math.Max(4, (int)(5 * Math.Pow(scale, 1.5)));
            // At most 6000 attempts, so crowded maps simply end with fewer towns.
            for (int tries = 0; tries < 6000 && towns.Count < target; tries++)
            {
                float a = (float)(rng.NextDouble() * Math.PI * 2);
                // The square root of a uniform draw spreads candidates evenly by area over a disc
                // of 0.85 baseR.
                float f = MathF.Sqrt((float)rng.NextDouble()) * baseR * 0.85f;
                float x = MathF.Cos(a) * f, z = MathF.Sin(a) * f;
                // Candidate radii range from 22 to 48.
                float rr = 22f + (float)rng.NextDouble() * 26f;
                // Stay at least rr-ish inside the boundary: a town is a compact parcel of land and
                // a street bending round an invisible border reads as a gap in the map.
                if (MathF.Sqrt(x * x + z * z) > boundary(x, z) - rr - 60f) continue;
                bool ok = true;
                foreach (var t in towns)
                {
                    float dx = x - t.X, dz = z - t.Z;
                    // Neighbouring towns keep a 90-unit gap between their edges.
                    float need = t.R + rr + 90f;
                    if (dx * dx + dz * dz < need * need) { ok = false; break; }
                }
                if (ok) towns.Add((x, z, rr));
            }

            // Heights: coastal falloff, then the town platforms are imposed after so the buildings
            // really are on flat ground.
            for (int gz = 0; gz <= n; gz++)
            {
                // Vertex world positions are ox + index × cell on both axes.
                float z = ox + gz * cell;
                for (int gx = 0; gx <= n; gx++)
                {
                    float x = ox + gx * cell;
                    int i = field.Index(gx, gz);
                    field.Heights[i] = terrain(x, z, out float coast);
                    coastDist[i] = coast;
                }
            }
            foreach (var t in towns)
            {
                // The pad is at least 1.2 high, above the 0.9 sand cut and the 0.8 DryLand cut, so
                // a town never reads as shore or water.
                float y = MathF.Max(1.2f, terrain(t.X, t.Z, out _));
                // Flat inside R, blended back to the terrain over the next 40 units.
                float feather = t.R + 40f;
                int gx0 = Math.Max(0, (int)((t.X - feather - ox) / cell));
                int gx1 = Math.Min(n, (int)((t.X + feather - ox) / cell) + 1);
                int gz0 = Math.Max(0, (int)((t.Z - feather - ox) / cell));
                int gz1 = Math.Min(n, (int)((t.Z + feather - ox) / cell) + 1);
                for (int gz = gz0; gz <= gz1; gz++)
                    for (int gx = gx0; gx <= gx1; gx++)
                    {
                        float dx = ox + gx * cell - t.X, dz = ox + gz * cell - t.Z;
                        float r = MathF.Sqrt(dx * dx + dz * dz);
                        if (r >= feather) continue;
                        // k is 0 inside R, so the pad height wins, and 1 at feather; at r = R +
                        // 20, k is 0.5 and the height lands halfway.
                        float k = SmoothStep(t.R, feather, r);
                        int i = field.Index(gx, gz);
                        field.Heights[i] = MathHelper.Lerp(y, field.Heights[i], k);
                    }
            }

            // ---- Roads: each town to its two nearest neighbours, marked for the strata pass
            var road = new bool[(n + 1) * (n + 1)];
            // Keys pack the smaller town index times 100000 plus the larger, so A-B and B-A share
            // one key and draw one road.
            var routes = new HashSet<long>();
            for (int a = 0; a < towns.Count; a++)
            {
                var near = new List<int>();
                for (int b = 0; b < towns.Count; b++) if (b != a) near.Add(b);
                near.Sort((p, q) => Dist2(towns[a], towns[p]).CompareTo(Dist2(towns[a], towns[q])));
                // Two nearest neighbours; with two towns one road is drawn, with a single town
                // none.
                for (int r = 0; r < Math.Min(2, near.Count); r++)
                {
                    int b = near[r];
                    long key = a < b ? a * 100000L + b : b * 100000L + a;
                    if (!routes.Add(key)) continue;
                    DrawRoad(road, n + 1, ox, cell, towns[a], towns[b]);
                }
            }

            // ---- Strata: shore, roads, height bands, and noise-mixed ground elsewhere -------
            byte ground = 0, groundDark = 1, groundLight = 2, sand = 3, dirt = 4, rock = 5, peak = 6;
            // Snow lowers the bands: verde (Relief 9) puts groundTop at 21.6 and rockTop at 30.6,
            // nieve (14) puts them at 22.4 and 28.
            bool snowy = biome.Id == "nieve";
            float groundTop = biome.Relief * (snowy ? 1.6f : 2.4f);
            float rockTop = biome.Relief * (snowy ? 2.0f : 3.4f);
            for (int gz = 0; gz <= n; gz++)
            {
                float z = ox + gz * cell;
                for (int gx = 0; gx <= n; gx++)
                {
                    int i = field.Index(gx, gz);
                    float x = ox + gx * cell;
                    float h = field.Heights[i];
                    byte t;
                    // The order sets priority: shore and low ground beat roads, roads beat the
                    // height bands, so a road over a ridge stays dirt.
                    if (coastDist[i] < 12f || h < 0.9f) t = sand;          // shore and below the waterline
                    else if (road[i]) t = dirt;                            // packed road
                    else if (h > rockTop) t = peak;                        // the high peaks
                    else if (h > groundTop) t = rock;                      // mid-height ridges
                    else
                    {
                        // Value noise picks one of three ground tones at the 0.38 and 0.66
                        // thresholds.
                        float m = noise.Value(x * 0.015f + 50, z * 0.015f + 50);
                        t = m < 0.38f ? ground : m < 0.66f ? groundDark : groundLight;
                    }
                    field.Types[i] = t;
                }
            }

            // ---- Buildings inside each town + decoration everywhere -------------------
            var instances = new List<InstanceData>();
            var loot = new List<LootData>();
            var used = new Dictionary<string, PrefabData>();
            // An occupancy grid of 4-unit slots over the square, shared by towns, towers and
            // decoration.
            int cells = (int)MathF.Ceiling(size / 4f);
            var occupied = new bool[cells * cells];
            // Each town reserves its radius plus 8 so towers and decoration stay out of it.
            foreach (var t in towns) BlockSlots(ox, cells, occupied, t.X, t.Z, t.R + 8f);

            // First pass: buildings, so trees and looting are judged against them.
            foreach (var t in towns)
            {
                // Each town draws its own lot spacing of 13 to 18 units.
                float spacing = 13f + (float)rng.NextDouble() * 5f;
                int lot = 0;
                for (float ax = -t.R; ax <= t.R; ax += spacing)
                    for (float az = -t.R; az <= t.R; az += spacing)
                    {
                        // Lots keep 6 units inside the town radius.
                        if (ax * ax + az * az >= (t.R - 6f) * (t.R - 6f)) continue;
                        if (rng.NextDouble() < 0.12) continue;       // open court here and there
                        // lot counts only lots that passed the court roll, so lots 3, 8, 13 and so
                        // on are tall.
                        bool tall = (lot++ % 5) == 3;                // one in five is the high-rise
                        var pool = tall ? housesBig : housesSmall;
                        if (pool.Count == 0) pool = tall ? housesSmall : housesBig;   // library may only hold one
                        if (pool.Count == 0) continue;               // a library with no buildings: empty lots
                        var pf = pool[rng.Next(pool.Count)];
                        // Jitter of up to 1.5 units breaks up the grid.
                        float px = t.X + ax + ((float)rng.NextDouble() * 2 - 1) * 1.5f;
                        float pz = t.Z + az + ((float)rng.NextDouble() * 2 - 1) * 1.5f;
                        // A refused lot is left empty; the town slots were already reserved above.
                        PlaceBuilding(pf, px, pz, t.X, t.Z);
                    }
            }
            // Towers, scattered over the whole island.
            if (towers.Count > 0)
            {
                // 3 × scale² with a floor of 2: a 1000 map wants 3 towers, a 4000 map 48.
                int want = Math.Max(2, (int)(3 * scale * scale));
                for (int made = 0, tries = 0; tries < 3000 && made < want; tries++)
                {
                    float a = (float)(rng.NextDouble() * Math.PI * 2);
                    float f = MathF.Sqrt((float)rng.NextDouble()) * baseR * 0.8f;
                    float px = MathF.Cos(a) * f, pz = MathF.Sin(a) * f;
                    int sx = (int)MathF.Floor((px - ox) / 4), sz = (int)MathF.Floor((pz - ox) / 4);
                    if (sx < 0 || sz < 0 || sx >= cells || sz >= cells || occupied[sz * cells + sx]) continue;
                    var pf = towers[rng.Next(towers.Count)];
                    // The first 1500 tries demand at most 1.2 height spread under the footprint,
                    // later tries accept 2.5.
                    if (!RoomFor(px, pz, pf.Hw + 1f, pf.Hd + 1f, tries < 1500 ? 1.2f : 2.5f, out float y)) continue;
                    Flatten(px, pz, pf.Hw + 1f, pf.Hd + 1f, y);
                    Emit(pf, px, y, pz, 0);
                    SpawnLoot(pf, px, y, pz, 0);
                    // Reserves a 10-unit radius so towers don't stack and no decoration grows in
                    // them.
                    BlockSlots(ox, cells, occupied, px, pz, 10f);
                    made++;
                }
            }
            // Trees and rocks: a cheap noise mask decides where copses are; dry land only.
            if (trees.Count > 0 || rocks.Count > 0)
                for (int sz = 0; sz < cells; sz++)
                {
                    // Slot centres, matching the cells BlockSlots marks.
                    float pz = ox + (sz + 0.5f) * 4;
                    for (int sx = 0; sx < cells; sx++)
                    {
                        if (occupied[sz * cells + sx]) continue;
                        float px = ox + (sx + 0.5f) * 4;
                        if (!DryLand(px, pz)) continue;
                        // Each placement is jittered up to 1.5 units within its slot; its height
                        // is sampled at the jittered point.
                        float cx = px + Jit(rng), cz = pz + Jit(rng);
                        float py = field.Height(cx, cz);
                        // Strata come from the nearest grid vertex, clamped to the grid.
                        int gx = Math.Clamp((int)MathF.Round((cx - ox) / cell), 0, n);
                        int gz = Math.Clamp((int)MathF.Round((cz - ox) / cell), 0, n);
                        byte t = field.Types[field.Index(gx, gz)];
                        if (t == sand || t == dirt || t == peak) continue;       // bare strata stay bare
                        double roll = rng.NextDouble();
                        bool steep = field.Normal(cx, cz).Y < 0.78f;       // ~38 deg or more: bare rock
                        // Decoration sits 0.12 below the surface so its base doesn't show a gap on
                        // slopes.
                        float sink = py - 0.12f;
                        if ((t == rock) || steep)
                        {
                            // Rocky strata and steep ground get only rocks, at 7% per slot.
                            if (roll < 0.07 && rocks.Count > 0) Emit(rocks[rng.Next(rocks.Count)], cx, sink, cz, rng.Next(360));
                        }
                        else
                        {
                            float m = noise.Fbm(px * 0.01f + 200, pz * 0.01f + 200, 2);
                            // The copse mask maps Fbm 0.30 to 0 and 0.80 to 1. With jungla's 0.20,
                            // pTree peaks at 0.40; a roll in the next RockDensity band places a
                            // rock instead.
                            m = Math.Clamp((m - 0.30f) / 0.50f, 0f, 1f);
                            float pTree = biome.TreeDensity * m * 2.0f;
                            if (roll < pTree && trees.Count > 0) Emit(trees[rng.Next(trees.Count)], cx, sink, cz, rng.Next(360));
                            else if (roll < pTree + biome.RockDensity && rocks.Count > 0) Emit(rocks[rng.Next(rocks.Count)], cx, sink, cz, rng.Next(360));
                        }
                    }
                }

            // ---- World loot: ground strewn around the open ground, well spread out --------
            int lootCount = (int)(70f * scale * scale);
            for (int i = 0; i < lootCount; i++)
            {
                float a = (float)(rng.NextDouble() * Math.PI * 2);
                float f = MathF.Sqrt((float)rng.NextDouble()) * baseR * 0.9f;
                float x = MathF.Cos(a) * f, z = MathF.Sin(a) * f;
                if (!DryLand(x, z)) continue;
                // 40% ammo, otherwise health, lifted 0.02 above the ground.
                loot.Add(new LootData { Type = rng.NextDouble() < 0.40 ? "ammo" : "health", Pos = new[] { x, field.Height(x, z) + 0.02f, z } });
            }

            // ---- Spawn spot: first level patch of land walking inward from a random bearing.
            float ang = (float)(rng.NextDouble() * Math.PI * 2);
            // If no level patch is found, the spawn stays at the origin at height 2.
            float spawnX = 0, spawnZ = 0, spawnY = 2f;
            // Starts 20 units inside the coast on the chosen bearing and steps inward 4 units at a
            // time, stopping 20 units from the centre.
            for (float along = boundary(MathF.Cos(ang) * baseR, MathF.Sin(ang) * baseR) - 20f; along > 20f; along -= 4f)
            {
                float x = MathF.Cos(ang) * along, z = MathF.Sin(ang) * along;
                if (!RoomFor(x, z, 1f, 1f, 0.6f, out _)) continue;
                spawnX = x; spawnZ = z; spawnY = field.Height(x, z) + 0.05f;
                break;
            }
            // The yaw comes from the spawn's bearing from the origin, in degrees; the default
            // origin spawn gives 0.
            float spawnYaw = MathHelper.ToDegrees(MathF.Atan2(spawnX, spawnZ));

            // Runs after the last height edit, including the pads Flatten cut during placement.
            field.UpdateRange();
            var map = new MapData
            {
                Name = $"Mundo {g.Seed} - {biome.Label} {(size / 1000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} KM",
                Author = "Generador",
                Spawn = new[] { spawnX, spawnY, spawnZ }, SpawnYaw = spawnYaw,
                Loadout = new List<string> { "pistol" }, MaxSlots = 3,
                Heightmap = field.ToData(),
                Instances = instances, Loot = loot,
            };
            // Only prefabs actually placed are embedded in the map.
            foreach (var kv in used) map.Prefabs[kv.Key] = kv.Value;
            return map;

            // ---- local helpers ----------------------------------------------------------
            bool DryLand(float x, float z)
            {
                // Points outside the field, underwater, or no higher than 0.8 don't count as land.
                if (!field.Inside(x, z) || field.Height(x, z) <= 0.8f) return false;
                return true;
            }
            bool RoomFor(float cx, float cz, float hw, float hd, float maxDiff, out float y)
            {
                y = 0f;
                // Nine samples: corners, edge midpoints and centre of the footprint widened by
                // 0.6.
                float lo = float.MaxValue, hi = float.MinValue, sum = 0; int taken = 0;
                // Sample the slightly widened footprint at its corners, edge midpoints and centre;
                // bail on any water.
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                    {
                        float x = cx + a * (hw + 0.6f), z = cz + b * (hd + 0.6f);
                        if (!DryLand(x, z)) return false;
                        float hh = field.Height(x, z);
                        lo = Math.Min(lo, hh); hi = Math.Max(hi, hh); sum += hh; taken++;
                    }
                // y is the mean of the nine samples; samples from 2.0 to 3.0 pass a tolerance of
                // 1.2 but fail 0.6.
                if (hi - lo > maxDiff) return false;
                y = sum / taken; return true;
            }
            void Flatten(float cx, float cz, float hw, float hd, float y)
            {
                // Blend back to the noise over the footprint plus a ring, so the pad meets the
                // surrounding ground instead of ending in a wall.
                float ring = 1.2f, feather = cell * 2.5f;
                // The edited box covers footprint, ring and feather, clamped to the grid.
                int x0 = Math.Max(0, (int)((cx - hw - ring - feather - ox) / cell));
                int x1 = Math.Min(n, (int)((cx + hw + ring + feather - ox) / cell) + 1);
                int z0 = Math.Max(0, (int)((cz - hd - ring - feather - ox) / cell));
                int z1 = Math.Min(n, (int)((cz + hd + ring + feather - ox) / cell) + 1);
                for (int gz = z0; gz <= z1; gz++)
                    for (int gx = x0; gx <= x1; gx++)
                    {
                        // Distance from the vertex to the footprint-plus-ring rectangle, zero
                        // inside it.
                        float dx = Math.Max(0, Math.Abs(ox + gx * cell - cx) - hw - ring);
                        float dz = Math.Max(0, Math.Abs(ox + gz * cell - cz) - hd - ring);
                        float r = MathF.Sqrt(dx * dx + dz * dz);
                        if (r >= feather) continue;
                        int i = field.Index(gx, gz);
                        // Inside the rectangle the ground becomes y - 0.02, easing back to the
                        // existing height over 2.5 cells.
                        field.Heights[i] = MathHelper.Lerp(y - 0.02f, field.Heights[i], SmoothStep(0f, feather, r));
                    }
            }
            void BlockSlots(float o, int nn, bool[] grid, float cx, float cz, float radius)
            {
                // Extra slot margin for the search box: a radius of 10 scans 4 slots each way.
                int rr = (int)MathF.Ceiling(radius / 4f) + 1;
                int sx = (int)MathF.Floor((cx - o) / 4f), sz = (int)MathF.Floor((cz - o) / 4f);
                for (int z = Math.Max(0, sz - rr); z <= Math.Min(nn - 1, sz + rr); z++)
                    for (int x = Math.Max(0, sx - rr); x <= Math.Min(nn - 1, sx + rr); x++)
                    {
                        float dx = o + (x + 0.5f) * 4 - cx, dz = o + (z + 0.5f) * 4 - cz;
                        // A slot is blocked when its centre lies within the radius.
                        if (dx * dx + dz * dz <= radius * radius) grid[z * nn + x] = true;
                    }
            }
            void Emit(Info pf, float x, float y, float z, int rotDeg)
            {
                // Keyed by name, so repeated placements store the definition once.
                used[pf.Name] = pf.Prefab;
                instances.Add(new InstanceData { Prefab = pf.Name, Pos = new[] { x, y, z }, Rot = rotDeg });
            }
            // Rolls each of the prefab's loot spots and places the result, rotated with the building.
            void SpawnLoot(Info pf, float x, float y, float z, int k)
            {
                foreach (var s in pf.Prefab.LootSpots)
                {
                    if (s.Pos == null || s.Pos.Length < 3) continue;
                    // Spot offsets are rotated with the same quarter-turn index as the building,
                    // then added to its position.
                    var q = Level.RotPoint(new Vector3(s.Pos[0], s.Pos[1], s.Pos[2]), k);
                    // A null roll leaves that spot empty.
                    var item = RollLoot(rng, s.Tier);
                    if (item == null) continue;
                    item.Pos = new[] { x + q.X, y + q.Y, z + q.Z };
                    loot.Add(item);
                }
            }
            bool PlaceBuilding(Info pf, float x, float z, float toX, float toZ)
            {
                float dx = toX - x, dz = toZ - z;
                int k;
                // k picks the quarter turn toward the town centre: a building east of it with
                // larger |dx| has dx < 0, so k = 1 and 90 degrees.
                if (MathF.Abs(dx) > MathF.Abs(dz)) k = dx > 0 ? 3 : 1;
                else k = dz > 0 ? 0 : 2;
                // Odd k swaps half-width and half-depth, since a quarter turn swaps the
                // footprint's axes.
                float hw = (k % 2 == 0) ? pf.Hw : pf.Hd, hd = (k % 2 == 0) ? pf.Hd : pf.Hw;
                if (!RoomFor(x, z, hw, hd, 1.6f, out float y)) return false;
                Flatten(x, z, hw, hd, y);
                Emit(pf, x, y, z, 90 * k);
                SpawnLoot(pf, x, y, z, k);
                return true;
            }
        }

        /// <summary>
        /// Uniform offset between -1.5 and 1.5.
        /// </summary>
        private static float Jit(Random rng) { return ((float)rng.NextDouble() * 2 - 1) * 1.5f; }
        /// <summary>
        /// Squared centre distance; the radii are ignored.
        /// </summary>
        private static float Dist2((float X, float Z, float R) a, (float X, float Z, float R) b)
        {
            float dx = a.X - b.X, dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }

        // Marks the grid vertices within 4.5 units of the straight line between two towns; the
        // strata pass colours them as road.
        private static void DrawRoad(bool[] road, int verts, float ox, float cell,
                                     (float X, float Z, float R) a, (float X, float Z, float R) b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            float len = MathF.Sqrt(dx * dx + dz * dz);
            // A sample roughly every 2 units along the line, at least one.
            int steps = Math.Max(1, (int)(len / 2f));
            // A 3-unit cell scans 2 vertices each way, a 10-unit cell 1.
            int band = (int)MathF.Ceiling(4.5f / cell);    // cells covered by the half width
            for (int i = 0; i <= steps; i++)
            {
                float px = a.X + dx * i / steps, pz = a.Z + dz * i / steps;
                int cx = (int)MathF.Round((px - ox) / cell), cz = (int)MathF.Round((pz - ox) / cell);
                for (int z = cz - band; z <= cz + band; z++)
                    for (int x = cx - band; x <= cx + band; x++)
                    {
                        if (x < 0 || z < 0 || x >= verts || z >= verts) continue;
                        float ddx = ox + x * cell - px, ddz = ox + z * cell - pz;
                        if (ddx * ddx + ddz * ddz > 4.5f * 4.5f) continue;
                        road[z * verts + x] = true;
                    }
            }
        }

        private static float SmoothStep(float a, float b, float x)
        {
            // Cubic ease, 0 at a and 1 at b; x midway gives 0.5.
            float t = Math.Clamp((x - a) / (b - a), 0f, 1f); return t * t * (3 - 2 * t);
        }

        // Tier 0 rolls mostly sidearms and supplies and may roll nothing, tier 1 mostly rifles,
        // and any higher tier the heavy weapons or ammo.
        private static LootData RollLoot(Random rng, int tier)
        {
            // One draw picks the category; Pick draws again for the item.
            double r = rng.NextDouble();
            if (tier <= 0)
            {
                // Tier 0 odds: 30% firearm, 25% ammo, 20% health, 10% throwable, 15% nothing.
                if (r < 0.30) return Weapon(Pick(rng, "revolver", "smg", "shotgun", "pistol"));
                if (r < 0.55) return new LootData { Type = "ammo" };
                if (r < 0.75) return new LootData { Type = "health" };
                if (r < 0.85) return Weapon(Pick(rng, "he", "smoke", "flash", "fire"));
                return null;
            }
            if (tier == 1)
            {
                // Tier 1 odds: 55% firearm, 20% ammo, 12% throwable, 13% health.
                if (r < 0.55) return Weapon(Pick(rng, "rifle", "shotgun", "smg", "lmg"));
                if (r < 0.75) return new LootData { Type = "ammo" };
                if (r < 0.87) return Weapon(Pick(rng, "he", "smoke", "flash", "fire"));
                return new LootData { Type = "health" };
            }
            // Higher tiers: 70% heavy weapon, 30% ammo.
            if (r < 0.70) return Weapon(Pick(rng, "sniper", "rifle", "lmg"));
            return new LootData { Type = "ammo" };
        }

        /// <summary>
        /// Only weapon loot carries an Id.
        /// </summary>
        private static LootData Weapon(string id) { return new LootData { Type = "weapon", Id = id }; }
        /// <summary>
        /// Each id is equally likely.
        /// </summary>
        private static string Pick(Random rng, params string[] ids) { return ids[rng.Next(ids.Length)]; }
    }
}

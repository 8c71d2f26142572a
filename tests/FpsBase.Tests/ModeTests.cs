/*
 * Drives battle royale and the shooting range by reflection. Start picks a mode by setting the
 * named bool field, seeds _rng with 3 and starts the seed-7 map. Land forces the royale stage to
 * Ground and stacks the player and every bot at the zone centre, so zone and survival rules are
 * tested without the air drop. Br steps UpdateBR with an optional keyboard state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FpsBase;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

// Battle royale and the shooting range through Game1's own members, without a window.
public class ModeTests
{
    /// <summary>
    /// Static is included so static members resolve through the same Get, Set and Call helpers.
    /// </summary>
    const BindingFlags F = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    static T Get<T>(object o, string n) => (T)(o.GetType().GetField(n, F)?.GetValue(o) ?? o.GetType().GetProperty(n, F).GetValue(o));
    static void Set(object o, string n, object v) => o.GetType().GetField(n, F).SetValue(o, v);
    static object Call(object o, string n, params object[] a) => o.GetType().GetMethod(n, F).Invoke(o, a);
    static void Br(Game1 g, float dt, KeyboardState k = default) => Call(g, "UpdateBR", dt, k);

    static Game1 Start(string mode)
    {
        var g = Games.New();
        typeof(Game1).GetField("_rng", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(g, new Random(3));   // placements repeat run to run
        Set(g, mode, true);
        Call(g, "StartGame", WorldGen.Generate(new GeneratorData { Biome = "verde", Seed = 7, Size = 500 }, null));
        return g;
    }

    // Everyone down at the zone's centre.
    static (Player, List<Bot>) Land(Game1 g)
    {
        // The Ground value is parsed from the runtime type of the field's current value, so the
        // test never names the enum type.
        Set(g, "_brStage", Enum.Parse(Get<object>(g, "_brStage").GetType(), "Ground"));
        var (c, p) = (Get<Vector2>(g, "_zoneC"), Get<Player>(g, "_player"));
        p.Pos = new Vector3(c.X, 0f, c.Y);
        var bots = Get<List<Bot>>(g, "_bots");
        foreach (var b in bots) { b.Air = 0; b.Pos = p.Pos; }
        return (p, bots);
    }

    [Fact]
    public void BR_TheZoneShrinksPhaseByPhaseAndHurtsOnlyOutside()
    {
        var g = Start("_br");
        var (p, bots) = Land(g);
        var size = Get<float[]>(g, "ZoneSize");
        float half = Get<float>(g, "BrHalf");
        for (int ph = 0; ph < size.Length; ph++)
        {
            float r0 = Get<float>(g, "_zoneR");
            Set(g, "_zoneTime", 0f); Br(g, 0.01f); Br(g, 1f);   // the wait cut short, a second of closing
            // The radius must end up between its phase target plus 1 and 0.1 below where it
            // started. Zeroing _zoneTime again then finishes the phase exactly at BrHalf ×
            // ZoneSize[ph].
            Assert.InRange(Get<float>(g, "_zoneR"), half * size[ph] + 1f, r0 - 0.1f);
            Set(g, "_zoneTime", 0f); Br(g, 0.01f);
            Assert.Equal(half * size[ph], Get<float>(g, "_zoneR"), 3);
        }

        var (c, o) = (Get<Vector2>(g, "_zoneC"), bots[4]);
        p.Pos = new Vector3(c.X, 0f, c.Y);
        // bots[4] stands 30 m beyond the final radius. Zeroing _zoneTick makes the next one-second
        // step deal exactly one tick, hurting only that bot. Moving the player there hurts the
        // player too.
        o.Pos = p.Pos + Vector3.UnitX * (half * size[^1] + 30f);
        o.Health = g._playerHealth = 100f;
        Set(g, "_zoneTick", 0f);
        Br(g, 1f);   // one second: one tick of the zone's damage
        Assert.True(g._playerHealth == 100f && o.Health < 100f);
        p.Pos = o.Pos;
        Br(g, 1f);
        Assert.True(g._playerHealth < 100f);
    }

    [Fact]
    public void BR_JumpOpensTheChuteOnlyPastChuteMinDrop()
    {
        var g = Start("_br");
        var s = Get<Settings>(g, "_settings");
        var jump = new KeyboardState(s.Key("jump"));
        s.AutoChute = false;
        var p = Get<Player>(g, "_player");
        string stage() => Get<object>(g, "_brStage").ToString();
        Br(g, 0.02f, jump);
        float y0 = Get<float>(g, "_brJumpY");
        while (stage() == "Fall") Call(g, "UpdateBrPlayerAir", 0.02f, jump);
        Assert.Equal("Chute", stage());
        Assert.InRange(y0 - p.Pos.Y, 30f, 32f);
        while (Get<bool>(g, "BrAir")) Call(g, "UpdateBrPlayerAir", 0.02f, default(KeyboardState));
        Assert.Equal(p.Pos.Y, (float)Call(g, "SurfaceAt", p.Pos.X, p.Pos.Z), 3);
    }

    [Fact]
    public void BR_TheLastSurvivorWinsAndADeathGivesThePlace()
    {
        var g = Start("_br");
        var (p, bots) = Land(g);
        int left = 0;
        // The post-increment spares the first three enemy bots in list order and kills the rest.
        // The player's death alone does not end the match.
        foreach (var b in bots) if (b.Team != 0 && left++ >= 3) b.Damage(1000f, 1, Vector3.Zero);
        Call(g, "HurtPlayer", 500f, p.Pos, -1);
        Br(g, 0.02f);
        Assert.False(Get<bool>(g, "_brOver"));   // two mates live on: the player spectates
        foreach (var b in bots) if (b.Team == 0) b.Damage(1000f, 1, Vector3.Zero);
        Br(g, 0.02f);
        Assert.Equal((false, 4), (Get<bool>(g, "_brWon"), Get<int>(g, "_brPlace")));   // three enemies outlive the squad

        var w = Start("_br");
        // A second match in which every enemy dies, so the squad takes first place.
        foreach (var b in Land(w).Item2) if (b.Team != 0) b.Damage(1000f, 1, Vector3.Zero);
        Br(w, 0.02f);
        Assert.Equal((true, 1), (Get<bool>(w, "_brWon"), Get<int>(w, "_brPlace")));
    }

    [Fact]
    public void Range_AShotTargetFallsCountsAndStandsUpAgain()
    {
        var g = Start("_range");
        // The range starts with no bots.
        Assert.Empty(Get<List<Bot>>(g, "_bots"));
        var p = Get<Player>(g, "_player");
        Vector3 D(object t) => Get<Vector3>(t, "Pos") + Vector3.Up * 1.25f - p.EyePosition;
        // Picks the first target whose point 1.25 m up has no level box between it and the eye.
        var tg = Get<IList>(g, "_targets").Cast<object>().First(t => !Get<Level>(g, "_level").Grid.Cast(p.EyePosition, Vector3.Normalize(D(t)), D(t).Length(), out _));
        var d = D(tg);
        p.Yaw = MathF.Atan2(-d.X, -d.Z);
        p.Pitch = MathF.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
        Call(g, "Shoot", WeaponDefs.Awp);
        Assert.Equal((1, 1), (Get<int>(g, "_rangeHits"), Get<int>(g, "_rangeShots")));
        // 140 updates of 0.02 s (2.8 s) must leave the hit target down; 60 more (1.2 s) bring its
        // tilt back to 0.
        for (int i = 0; i < 140; i++) Call(tg, "Update", 0.02f);
        Assert.True(Get<float>(tg, "Down") > 0f);
        for (int i = 0; i < 60; i++) Call(tg, "Update", 0.02f);
        Assert.Equal(0f, Get<float>(tg, "Tilt"));
    }
}

/*
 * Runs bots, their navigation grid and their model with no window. World builds one context around
 * a 120 m floor slab plus any extra boxes. Run steps a bot at 60 frames a second and counts shots
 * through the Fired callback. Each test builds its own context. BotModel.Ground, a static, is
 * assigned in the foot test.
 */
using System;
using System.Collections.Generic;
using FpsBase;
using Microsoft.Xna.Framework;
using Xunit;

public class BotTests
{
    static readonly Color C = Color.Gray;

    static (BotContext ctx, List<Box> boxes) World(params Box[] extra)
    {
        // The slab spans -60 to 60 on X and Z with its top at y 0, so everything placed at y 0
        // stands on it; extra boxes go after it in the list.
        var boxes = new List<Box> { new(new Vector3(-60, -1, -60), new Vector3(60, 0, 60), C) };
        boxes.AddRange(extra);
        // Random(1) makes the bot's choices repeat run to run. The player stands 20 m down -Z from
        // the origin, alive and on team 0.
        var ctx = new BotContext
        {
            Nav = new NavGrid(boxes, null), Grid = new BoxGrid(boxes), Boxes = boxes, Bots = new List<Bot>(), Rng = new Random(1),
            PlayerPos = new Vector3(0, 0, -20), PlayerAlive = true, PlayerTeam = 0,
        };
        return (ctx, boxes);
    }

    static int Run(Bot b, BotContext ctx, float secs) => Run(b, ctx, secs, out _);

    static int Run(Bot b, BotContext ctx, float secs, out Vector3 last)
    {
        int shots = 0;
        Vector3 l = default;
        // This replaces any earlier Fired callback; only the count and the last direction are
        // kept, and the shooter and third argument are ignored.
        ctx.Fired = (_, d, _) => { shots++; l = d; };
        // Steps of 1/60 s while t < secs, so 2 s is about 120 updates (float rounding can add
        // one). BeginFrame before each update gives path searches a fresh per-frame budget, which
        // the last test shows is otherwise used up.
        for (float t = 0; t < secs; t += 1 / 60f) { ctx.Nav?.BeginFrame(); b.Update(1 / 60f, ctx); }
        last = l;
        return shots;
    }

    [Fact]
    public void SeesThePlayerTurnsAndFires()
    {
        var (ctx, _) = World();
        var b = new Bot(Vector3.Zero, MathHelper.Pi, 1, WeaponDefs.Rifle, 3);   // back to the player
        Assert.True(Run(b, ctx, 2f, out var dir) > 0);
        // Yaw must end within 0.1 rad of 0 and the last shot must point mostly along -Z, toward
        // the player at z -20.
        Assert.True(MathF.Abs(MathHelper.WrapAngle(b.Yaw)) < 0.1f);
        Assert.True(dir.Z < -0.9f);
    }

    [Theory]
    [InlineData("wall")]
    [InlineData("smoke")]
    [InlineData("door")]
    [InlineData("mate")]
    public void DoesNotFireAtWhatItCannotSee(string cover)
    {
        // The wall spans x -5 to 5, z -8 to -7 and 3 m up, squarely between the bot at the origin
        // and the player at z -20.
        var (ctx, _) = cover == "wall" ? World(new Box(new Vector3(-5, 0, -8), new Vector3(5, 3, -7), C)) : World();
        if (cover == "smoke") ctx.Smokes.Add(new Vector4(0, 1.5f, 0, 6f));   // the bot stands in it, and stays in it as it roams
        // The door check reports blocked for every origin, direction and distance.
        if (cover == "door") ctx.DoorsBlock = (o, d, t) => true;
        // The bots here are built on team 1, so this makes the player a mate rather than a target.
        if (cover == "mate") ctx.PlayerTeam = 1;
        var b = new Bot(Vector3.Zero, 0, 1, WeaponDefs.Rifle, 3);
        // Zero shots in the same 2 s in which the open case fires.
        Assert.Equal(0, Run(b, ctx, 2f));
    }

    [Fact]
    public void FiresAtAnEnemyBot()
    {
        var (ctx, _) = World();
        ctx.PlayerAlive = false;
        var b = new Bot(Vector3.Zero, 0, 1, WeaponDefs.Rifle, 3);
        ctx.Bots.Add(b);
        // The second bot stands 15 m along +X on team 0. With the player dead, it is the only
        // target. Only b is updated, so the first recorded shooter must be b.
        ctx.Bots.Add(new Bot(new Vector3(15, 0, 0), 0, 0, WeaponDefs.Rifle, 4));
        Bot shooter = null;
        ctx.Fired = (s, _, _) => shooter ??= s;
        for (int i = 0; i < 150; i++) b.Update(1 / 60f, ctx);
        Assert.Same(b, shooter);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KilledBotLeavesABodyAndRespawnsOnlyWhenAsked(bool respawn)
    {
        var (ctx, _) = World();
        ctx.PlayerAlive = false; ctx.Respawn = respawn;
        int back = 0;
        ctx.Respawning = _ => back++;
        var b = new Bot(Vector3.Zero, 0, 1, WeaponDefs.Rifle, 3);
        Assert.False(b.Damage(60, 2, Vector3.Zero));
        // The first 60-point hit returns false and the second returns true, so only the hit that
        // ends the bot reports the kill.
        Assert.True(b.Damage(60, 2, Vector3.UnitX));
        // Half a second past RespawnDelay. One ragdoll must remain either way, and Respawning is
        // called only when ctx.Respawn is set.
        Run(b, ctx, Bot.RespawnDelay + 0.5f);
        Assert.Single(ctx.Ragdolls);
        Assert.Equal(respawn, b.Alive);
        Assert.Equal(respawn ? 1 : 0, back);
    }

    [Fact]
    public void FeetSwingAndLandWhileWalkingAndRestStanding()
    {
        var (ctx, _) = World();
        ctx.PlayerAlive = false;
        var b = new Bot(Vector3.Zero, 0, 1, WeaponDefs.Rifle, 3);
        BotModel.Ground = ctx.Nav;
        // lo and hi start outside any real height. They track the Y of the rig's first output
        // point after the first second (i > 60).
        float lo = 9, hi = -9;
        for (int i = 0; i < 240; i++)
        {
            // The bot is moved by hand at 2.2 m/s toward -Z and only Animate runs. The point must
            // rise above 0.03 and come back below 0.01, near the floor at 0.
            b.Pos.Z -= 2.2f / 60f; b.Animate(1 / 60f);
            if (i > 60) { lo = MathF.Min(lo, b.Rig.OutPos[0].Y); hi = MathF.Max(hi, b.Rig.OutPos[0].Y); }
        }
        Assert.True(hi > 0.03f && lo < 0.01f, $"{lo} {hi}");
        // After two seconds standing still, the point must move less than 1 mm over a further half
        // second and rest within 1 cm of the floor.
        for (int i = 0; i < 120; i++) b.Animate(1 / 60f);
        var rest = b.Rig.OutPos[0];
        for (int i = 0; i < 30; i++) b.Animate(1 / 60f);
        Assert.True(Vector3.Distance(rest, b.Rig.OutPos[0]) < 1e-3f && MathF.Abs(rest.Y) < 0.01f);
        var mb = new MeshBuilder();
        BotModel.Build(mb, b);
        Assert.True(mb.Count > 0);
        Assert.InRange(BotModel.EyeWorld(b).Y, 1.45f, 1.75f);
    }

    [Fact]
    public void GroundHeightOnBoxTopAndTerrain()
    {
        var hf = new HeightField(0, 0, 1, 10, 10);
        // Each row holds 11 samples, so the height at column x is 0.1·x; for example, column 3 is
        // 0.3.
        for (int i = 0; i < hf.Heights.Length; i++) hf.Heights[i] = (i % 11) * 0.1f;   // rises 0.1 per metre along X
        var nav = new NavGrid(new List<Box> { new(new Vector3(2, 0, 2), new Vector3(4, 1.5f, 4), C) }, hf);
        // With the third argument 5 above the box top, the top 1.5 counts. With 1, below the top,
        // the terrain's 0.3 at x 3 is returned. At x 7.5 the answer 0.75 lies between columns 7
        // and 8. At x -3, off both the box and the terrain, the answer is negative infinity.
        Assert.Equal(1.5f, nav.GroundHeight(3, 3, 5));
        Assert.Equal(0.3f, nav.GroundHeight(3, 3, 1), 3);
        Assert.Equal(0.75f, nav.GroundHeight(7.5f, 3, 5), 3);
        Assert.Equal(float.NegativeInfinity, nav.GroundHeight(-3, 3, 5));
    }

    [Fact]
    public void PathGoesAroundAWallWithinTheBudget()
    {
        // The first wall crosses x -4 to 4 around z 0, directly between a and z; the second box is
        // a solid block from 20 to 30.
        var (ctx, _) = World(new Box(new Vector3(-4, 0, -0.5f), new Vector3(4, 3, 0.5f), C),
            new Box(new Vector3(20, 0, 20), new Vector3(30, 3, 30), C));   // a closed block
        var nav = ctx.Nav;
        var path = new List<Vector3>();
        Vector3 a = new(0.5f, 0, 4), z = new(0.5f, 0, -4);
        Assert.True(nav.FindPath(a, z, path));
        // The path must leave the wall's span (|x| > 4) and end exactly at the goal.
        Assert.Contains(path, p => MathF.Abs(p.X) > 4);
        Assert.Equal(z, path[^1]);
        Assert.True(nav.RandomPoint(a, 10f, new Random(2), out var r));   // level ground
        Assert.Equal(0f, r.Y);
        // Goals inside the block fail. The far goal at z -30 is reachable, as the search after
        // BeginFrame shows, so its failure comes from the searches already made this frame.
        Assert.False(nav.FindPath(a, new Vector3(25, 0, 25), path));   // inside the block: no way
        Assert.False(nav.FindPath(a, new Vector3(25, 0, 25), path));
        Assert.False(nav.FindPath(a, new Vector3(0.5f, 0, -30), path)); // the frame's budget is spent
        nav.BeginFrame();
        Assert.True(nav.FindPath(a, new Vector3(0.5f, 0, -30), path));
    }
}

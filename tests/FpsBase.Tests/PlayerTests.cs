/*
 * Tests step a Player at 60 Hz over box lists or a height field and check walking, stepping,
 * falling, jumping, climbing, swimming, stance changes, respawn, aiming and weapon timing. Run
 * repeats Update for a span of seconds with fixed inputs, always passing (0,10,0) as the last
 * argument; the fall test shows that is where the player comes back. With lays a ground slab
 * topped at y=0 under any extra boxes, and At builds a 10 m wide block between given Z and Y
 * bounds.
 */
using System.Collections.Generic;
using FpsBase;
using Microsoft.Xna.Framework;
using Xunit;

public class PlayerTests
{
    const float Dt = 1f / 60f;
    static readonly Vector2 Fwd = new(0, 1);

    static Player Run(Player p, List<Box> boxes, float secs, Vector2 move, bool jump = false, bool crouch = false, bool prone = false)
    {
        // t starts at 0, so a span of Dt runs exactly one frame.
        for (float t = 0; t < secs; t += Dt) p.Update(Dt, move, jump, false, crouch, prone, boxes, new Vector3(0, 10, 0));
        return p;
    }

    static List<Box> With(params Box[] extra) => new(extra) { new(new Vector3(-50, -1, -50), new Vector3(50, 0, 50), Color.Gray) };
    static Box At(float z0, float z1, float y0, float top) => new(new Vector3(-5, y0, z0), new Vector3(5, top, z1), Color.Red);

    [Fact]
    public void WalksIntoWallAndStopsButStepsOntoALowStep()
    {
        // Forward input moves toward -Z; the player stops about 0.3 m short of the wall face at
        // z=-3 with no Z speed left.
        var p = Run(new Player(), With(At(-3.2f, -3f, 0, 3f)), 2f, Fwd);
        Assert.InRange(p.Pos.Z, -2.71f, -2.69f);
        Assert.Equal(0f, p.Vel.Z);
        // A 0.3 m step is walked onto: the player ends exactly on its top, past the near edge.
        p = Run(new Player(), With(At(-6f, -1f, 0, 0.3f)), 0.6f, Fwd);
        Assert.True(p.Pos.Y == 0.3f && p.Pos.Z < -1f);
    }

    [Fact]
    public void FallsLandsAndJumps()
    {
        var boxes = With();
        var p = Run(new Player { Pos = new Vector3(0, 5, 0) }, boxes, 1.5f, Vector2.Zero);
        Assert.True(p.OnGround && p.Pos.Y == 0);
        Run(p, boxes, Dt, Vector2.Zero, jump: true);
        Assert.False(p.OnGround);
        float peak = 0;
        // 90 frames are 1.5 s, enough for the whole arc; the peak must lie between 0.8 and 1.2 m,
        // and the player lands again.
        for (int i = 0; i < 90; i++) peak = MathHelper.Max(peak, Run(p, boxes, Dt, Vector2.Zero).Pos.Y);
        Assert.InRange(peak, 0.8f, 1.2f);
        Assert.True(p.OnGround);
    }

    [Fact]
    public void ClimbsALowBoxButNotAWallOutOfReach()
    {
        var boxes = With(At(-4f, -1f, 0, 1f));
        var p = Run(new Player { Pos = new Vector3(0, 0, -0.7f) }, boxes, Dt, Vector2.Zero);
        Run(p, boxes, Dt, Fwd, jump: true);
        Assert.True(p.Climbed && p.Climbing);
        // Climbed only marks the frame a climb starts; Climbing stays on until the player stands
        // on top.
        Run(p, boxes, Dt, Fwd, jump: true);
        Assert.False(p.Climbed);
        Run(p, boxes, 1f, Vector2.Zero);
        Assert.True(!p.Climbing && p.Pos.Y == 1f && p.Pos.Z < -1f);
        // A 3 m wall is out of reach: jumping at it for a second never starts a climb.
        p = Run(new Player(), With(At(-4f, -1f, 0, 3f)), 1f, Fwd, jump: true);
        Assert.True(!p.Climbing && p.Pos.Y < 1.5f && p.Pos.Z > -1f);
    }

    [Fact]
    public void SwimsInWaterDivesAndStandsOnTerrain()
    {
        var field = new HeightField(-50, -50, 10, 10, 10) { Water = true, WaterLevel = 0 };
        for (int i = 0; i < field.Heights.Length; i++) field.Heights[i] = -4;
        // Floor at -4 under water at 0; starting at -3, the player floats up to between -1.2 and
        // -1.
        var p = Run(new Player { Terrain = field, Pos = new Vector3(0, -3, 0) }, new(), 3f, Vector2.Zero);
        Assert.True(p.Swimming);
        Assert.InRange(p.Pos.Y, -1.2f, -1.0f);
        // Crouching while swimming dives to the floor without counting as Crouching.
        Run(p, new(), 3f, Vector2.Zero, crouch: true);
        Assert.True(p.Pos.Y == -4f && !p.Crouching);
        field.Water = false;
        Run(p, new(), 0.5f, Vector2.Zero);
        Assert.True(!p.Swimming && p.OnGround && p.Pos.Y == -4f);
    }

    [Fact]
    public void ProneNeedsRoomAndStandingNeedsHeadroom()
    {
        // A 0.5 m block half a metre ahead leaves no room to lie down.
        var p = Run(new Player(), With(At(-1f, -0.5f, 0, 0.5f)), 0.1f, Vector2.Zero, prone: true);
        Assert.True(p.ProneBlocked && !p.Prone);
        var roof = With(At(-5, 5, 1.4f, 2));
        p = Run(new Player { Height = Player.ProneHeight }, roof, 0.1f, Vector2.Zero, prone: true);
        Assert.True(p.Prone && !p.ProneBlocked);
        // Letting go of prone under a roof at 1.4 m only reaches a crouch.
        Run(p, roof, 0.1f, Vector2.Zero);
        Assert.True(p.Crouching && p.Height == Player.CrouchHeight);
    }

    [Fact]
    public void ComesBackAtSpawnWhenFallingOutOfTheWorld()
    {
        var p = Run(new Player { Pos = new Vector3(3, -101, 3) }, new(), Dt, Vector2.Zero);
        Assert.True(p.Pos.X == 0 && p.Pos.Z == 0 && p.Pos.Y > 9.9f);
    }

    [Fact]
    public void LookTurnsClampsAndPunchDecays()
    {
        var p = new Player { MouseSensitivity = 0.01f };
        // 50 × 0.01 turns 0.5 rad, enough to swing the aim's X above 0.4.
        p.Look(50, 0);
        Assert.True(p.AimForward.X > 0.4f);
        p.Look(0, 1000);
        Assert.Equal(-1.5f, p.Pitch);
        p.PunchPitch = 0.2f;
        float y = p.AimForward.Y;
        Run(p, With(), 0.5f, Vector2.Zero);
        // The kick decays within half a second, lowering the aim below where it stood with the
        // kick.
        Assert.True(p.PunchPitch < 0.002f && p.AimForward.Y < y);
    }

    [Fact]
    public void WeaponFiresUntilEmptyReloadsFromReserveAndKeepsItsRate()
    {
        var w = new Weapon(WeaponDefs.Pistol);
        int shots = 0;
        // Polled every 10 ms for 1.75 s, the pistol fires only 10 times, so its rate keeps shots
        // apart.
        for (float t = 0; t < 1.75f; t += 0.01f) { if (w.TryFire()) shots++; w.Update(0.01f); }
        Assert.Equal(10, shots);
        while (w.Mag > 0) { w.Update(1f); Assert.True(w.TryFire()); }
        w.Update(1f);
        Assert.False(w.TryFire());
        w.StartReload();
        w.Update(0.7f);
        Assert.True(w.Reloading && !w.TryFire());
        w.CancelReload();
        w.Update(5f);
        Assert.Equal(0, w.Mag);
        w.StartReload();
        w.Update(1.5f);
        // A full reload refills the magazine to 12 from the reserve, leaving 24.
        Assert.Equal((12, 24, false), (w.Mag, w.Reserve, w.Reloading));
    }

    [Fact]
    public void KickJumpsOnAShotAndDecaysAndMeleeNeedsNoRounds()
    {
        var w = new Weapon(WeaponDefs.Knife);
        // The knife fires five times without rounds, each swing setting Kick to 1; half a second
        // after the last swing it is back to 0.
        for (int i = 0; i < 5; i++) { Assert.True(w.TryFire() && w.Kick == 1f); w.Update(0.5f); }
        Assert.Equal(0f, w.Kick);
    }
}

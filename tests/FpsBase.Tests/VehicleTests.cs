/*
 * Tests drive a Jeep and a Tank at 60 Hz over height field ramps and check throttle, steering,
 * braking, slope following, blocking boxes, turret laying, door animation and hull ray hits. Field
 * builds the ramp. Run steps a vehicle n frames with fixed controls, using an empty box list
 * unless one is given.
 */
using System;
using System.Collections.Generic;
using FpsBase;
using Microsoft.Xna.Framework;
using Xunit;

public class VehicleTests
{
    const float Dt = 1f / 60f;
    static readonly List<Box> None = new();

    // 200 m square around the origin; the ground rises by `slope` per metre toward -Z.
    static HeightField Field(float slope)
    {
        var f = new HeightField(-100f, -100f, 4f, 50, 50);
        for (int z = 0; z <= 50; z++)
            for (int x = 0; x <= 50; x++) f.Heights[f.Index(x, z)] = (50 - z) * 4f * slope;
        return f;
    }

    static void Run(Vehicle v, HeightField f, int n, float thr, float steer = 0f, bool brake = false, List<Box> boxes = null)
    {
        for (int i = 0; i < n; i++) v.Update(Dt, thr, steer, brake, f, boxes ?? None);
    }

    [Fact]
    public void JeepAcceleratesAlongForwardSteersAndBrakesToAStop()
    {
        var f = Field(0f);
        var j = new Jeep(Vector3.Zero, 0f) { Driven = true };
        Run(j, f, 60, 1f);
        Assert.True(j.Speed > 5f);
        // The ground distance travelled from the origin lines up with Forward to a dot product
        // above 0.99.
        Assert.True(Vector3.Dot(Vector3.Normalize(j.Pos with { Y = 0 }), j.Forward) > 0.99f);
        Run(j, f, 30, 1f, 1f);
        Assert.True(j.Yaw > 0.2f);
        Run(j, f, 120, 0f, 0f, true);
        Assert.Equal(0f, j.Speed);
    }

    [Fact]
    public void JeepClimbsASlopeNoseUp()
    {
        // A rise of 0.2 per metre is atan(0.2) ≈ 0.197 rad, inside the pitch range checked.
        var f = Field(0.2f);
        var j = new Jeep(new Vector3(0f, f.Height(0f, 0f), 0f), 0f) { Driven = true };
        float y0 = j.Pos.Y;
        Run(j, f, 120, 1f);
        Assert.True(j.Pos.Y > y0 + 1f);
        Assert.InRange(j.Pitch, 0.15f, 0.25f);
        Assert.InRange(j.Pos.Y - f.Height(j.Pos.X, j.Pos.Z), -0.2f, 0.2f);
    }

    [Fact]
    public void BurntOrDriverlessHullDoesNotDrive()
    {
        var f = Field(0f);
        var a = new Jeep(Vector3.Zero, 0f);
        var b = new Tank(Vector3.Zero, 0f) { Driven = true, Burnt = true };
        Run(a, f, 60, 1f, 1f);
        Run(b, f, 60, 1f, 1f);
        // Neither a driverless jeep nor a driven burnt tank gains speed or turns.
        Assert.Equal(0f, a.Speed + b.Speed + a.Yaw + b.Yaw);
    }

    [Fact]
    public void BoxAheadStopsTheJeepButAKerbDoesNot()
    {
        var f = Field(0f);
        var wall = new List<Box> { new(new Vector3(-3f, 0f, -12f), new Vector3(3f, 3f, -10f), Color.Gray) };
        var j = new Jeep(Vector3.Zero, 0f) { Driven = true };
        Run(j, f, 180, 1f, 0f, false, wall);
        // The wall face is at z=-10, so the jeep stops with its centre between 1.6 and 2.5 m
        // short; the 0.3 m kerb is driven over.
        Assert.InRange(j.Pos.Z, -10f + 1.6f, -7.5f);
        var kerb = new List<Box> { new(new Vector3(-3f, 0f, -12f), new Vector3(3f, 0.3f, -10f), Color.Gray) };
        j = new Jeep(Vector3.Zero, 0f) { Driven = true };
        Run(j, f, 180, 1f, 0f, false, kerb);
        Assert.True(j.Pos.Z < -20f);
    }

    [Fact]
    public void TankLaysTheBarrelOnTheTarget()
    {
        var f = Field(0.1f);
        var t = new Tank(new Vector3(0f, f.Height(0f, 0f), 0f), 0.3f) { Driven = true };
        Run(t, f, 60, 0f);
        var target = new Vector3(30f, 6f, 25f);
        for (int i = 0; i < 400; i++)
        {
            // AimAt is asked again every frame and its yaw and pitch become the turret and gun
            // targets; a dot above 0.9999 means within about 0.8° of the target.
            t.AimAt(target, out float yaw, out float pitch);
            t.TurretTarget = yaw; t.GunTarget = pitch;
            Run(t, f, 1, 0f);
        }
        Assert.True(Vector3.Dot(Vector3.Normalize(target - t.Muzzle), t.BarrelDir) > 0.9999f);
    }

    [Fact]
    public void DoorOpensToOneAndSwingsOutward()
    {
        var j = new Jeep(Vector3.Zero, 0f);
        // The door's far corner in world space, taken while the door is shut.
        var shut = Vector3.Transform(j.DoorMax(0), j.DoorMatrix(0));
        j.DoorTarget[0] = 1f;
        Run(j, Field(0f), 30, 0f);
        Assert.Equal(1f, j.Door[0]);
        // After half a second the door is fully open, and that corner has moved over 0.5 m toward
        // -X.
        Assert.True(Vector3.Transform(j.DoorMax(0), j.DoorMatrix(0)).X < shut.X - 0.5f);
    }

    [Fact]
    public void RayHitsTheHullAndMissesBesideIt()
    {
        var t = new Tank(new Vector3(10f, 0f, 0f), MathHelper.PiOver2);
        // The tank sits at x=10, turned a quarter turn; a ray down -Z from z=20 meets it 18 to
        // 18.5 m away, while one 4 m to the side misses.
        Assert.True(t.RayHit(new Vector3(10f, 1f, 20f), -Vector3.UnitZ, out float d));
        Assert.InRange(d, 18f, 18.5f);
        Assert.True(t.RayHit(new Vector3(10f, 2f, 20f), -Vector3.UnitZ, out d));   // the turret
        Assert.False(t.RayHit(new Vector3(14f, 1f, 20f), -Vector3.UnitZ, out _));
    }
}

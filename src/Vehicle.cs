// Vehicles: driving over the terrain, doors and seats, the tank's turret and gun, and their box models.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>A hull on the terrain. Local frame: origin at the ground under the middle, -Z forward, +X right.</summary>
public abstract class Vehicle
{
    public Vector3 Pos;
    public float Yaw, Pitch, Roll, Speed, Throttle, Steer, SuspV;
    public bool Burnt, Driven;
    /// <summary>How open each door is (0 shut, 1 open), eased toward DoorTarget; door i is the way to seat i.</summary>
    public readonly float[] Door, DoorTarget;
    /// <summary>Who sits in each seat (-1 free).</summary>
    public readonly int[] SeatSlot;
    public int DoorCount => Door.Length;
    private readonly float _accel, _top, _back, _brake, _halfLen, _halfWid, _height;
    protected readonly Color _paint;
    protected abstract (Vector3 Min, Vector3 Max)[] Hull { get; }

    protected Vehicle(Vector3 pos, float yaw, int doors, Color paint, float accel, float top, float back, float brake,
        float halfLen, float halfWid, float height)
    {
        Pos = pos; Yaw = yaw; _paint = paint;
        Door = new float[doors]; DoorTarget = new float[doors];
        SeatSlot = new int[doors]; Array.Fill(SeatSlot, -1);
        (_accel, _top, _back, _brake, _halfLen, _halfWid, _height) = (accel, top, back, brake, halfLen, halfWid, height);
    }

    public Matrix Rot => Matrix.CreateRotationX(Pitch) * Matrix.CreateRotationZ(Roll) * Matrix.CreateRotationY(Yaw);
    public Matrix World => Rot * Matrix.CreateTranslation(Pos);
    public Vector3 Forward => Vector3.TransformNormal(-Vector3.UnitZ, Rot);
    public Vector3 Center => Vector3.Transform(new Vector3(0f, _height * 0.5f, 0f), World);
    public Vector3 ToLocal(Vector3 p) => Vector3.Transform(p, Matrix.Invert(World));
    protected Vector3 At(float x, float y, float z) => Vector3.Transform(new Vector3(x, y, z), World);

    public abstract Matrix DoorMatrix(int i);
    public abstract Vector3 DoorMin(int i);
    public abstract Vector3 DoorMax(int i);
    /// <summary>The ground point beside the door of a seat (world; Y is the hull's, the caller finds the ground).</summary>
    public abstract Vector3 StandPoint(int seat);
    public abstract Matrix SeatMatrix(int seat);
    protected virtual float TurnRate => Steer * Math.Clamp(Speed * 0.3f, -1.4f, 1.4f);

    /// <summary>
    /// One step of driving (throttle -1..1, steer +1 left) over the terrain, stopped by boxes that stand higher
    /// than a kerb. Without a driver, or burnt, the hull only brakes and settles. Doors ease toward their targets.
    /// </summary>
    public virtual void Update(float dt, float throttle, float steer, bool brake, HeightField field, List<Box> boxes)
    {
        if (Burnt || !Driven) { throttle = steer = 0f; brake = true; }
        float k = Math.Min(1f, dt * 5f);
        Throttle += (MathF.Abs(throttle) - Throttle) * k;
        Steer += (steer - Steer) * k;
        Speed += (throttle * Speed < 0f ? throttle * _brake : throttle * _accel) * dt - 9.8f * Forward.Y * dt;
        if (brake || throttle == 0f)
        {
            float slow = (brake ? _brake : _accel * 0.25f) * dt;
            Speed = MathF.Abs(Speed) <= slow ? 0f : Speed - MathF.Sign(Speed) * slow;
        }
        Speed = Math.Clamp(Speed, -_back, _top);
        var (p0, y0) = (Pos, Yaw);
        Yaw = MathHelper.WrapAngle(Yaw + TurnRate * dt);
        var f = new Vector3(-MathF.Sin(Yaw), 0f, -MathF.Cos(Yaw));
        var r = new Vector3(-f.Z, 0f, f.X);
        Pos += f * (Speed * dt);
        if (!field.Inside(Pos.X, Pos.Z) || Blocked(boxes, f, r)) { Pos = p0; Yaw = y0; Speed = 0f; f = new(-MathF.Sin(Yaw), 0f, -MathF.Cos(Yaw)); r = new(-f.Z, 0f, f.X); }
        float H(Vector3 o) => field.Height(Pos.X + o.X, Pos.Z + o.Z);
        float hf = H(f * _halfLen), hb = H(-f * _halfLen), hr = H(r * _halfWid), hl = H(-r * _halfWid);
        k = Math.Min(1f, dt * 10f);
        Pitch += (MathF.Atan2(hf - hb, 2f * _halfLen) - Pitch) * k;
        Roll += (MathF.Atan2(hr - hl, 2f * _halfWid) - Roll) * k;
        float ground = (hf + hb + hr + hl) * 0.25f;
        SuspV += (-60f * (Pos.Y - ground) - 9f * SuspV) * dt;      // the springs
        Pos.Y += SuspV * dt;
        if (Pos.Y < ground - 0.15f) { Pos.Y = ground - 0.15f; SuspV = Math.Max(SuspV, 0f); }
        for (int i = 0; i < Door.Length; i++)
            Door[i] += Math.Clamp(DoorTarget[i] - Door[i], -dt * 3f, dt * 3f);
    }

    /// <summary>The footprint (a turned rectangle) overlaps a box that rises above kerb height.</summary>
    private bool Blocked(List<Box> boxes, Vector3 f, Vector3 r)
    {
        foreach (var b in boxes)
        {
            if (b.Max.Y < Pos.Y + 0.5f || b.Min.Y > Pos.Y + _height) continue;
            var c = (b.Min + b.Max) * 0.5f - Pos;
            var e = (b.Max - b.Min) * 0.5f;
            if (MathF.Abs(c.X) < e.X + _halfWid * MathF.Abs(r.X) + _halfLen * MathF.Abs(f.X)
                && MathF.Abs(c.Z) < e.Z + _halfWid * MathF.Abs(r.Z) + _halfLen * MathF.Abs(f.Z)
                && MathF.Abs(c.X * r.X + c.Z * r.Z) < _halfWid + e.X * MathF.Abs(r.X) + e.Z * MathF.Abs(r.Z)
                && MathF.Abs(c.X * f.X + c.Z * f.Z) < _halfLen + e.X * MathF.Abs(f.X) + e.Z * MathF.Abs(f.Z)) return true;
        }
        return false;
    }

    /// <summary>Nearest hit of the ray on the solid hull (t along d).</summary>
    public virtual bool RayHit(Vector3 o, Vector3 d, out float t) => Hit(o, d, World, Hull, out t);

    protected static bool Hit(Vector3 o, Vector3 d, Matrix m, (Vector3 Min, Vector3 Max)[] parts, out float t)
    {
        var inv = Matrix.Invert(m);
        var (lo, ld) = (Vector3.Transform(o, inv), Vector3.TransformNormal(d, inv));
        t = float.MaxValue;
        foreach (var (mn, mx) in parts)
            if (Raycast.RayAabb(lo, ld, mn, mx, out float bt) && bt < t) t = bt;
        return t < float.MaxValue;
    }

    /// <summary>World boxes around the solid parts, for walking against and standing on the hull.</summary>
    public virtual void AddSolids(List<Box> to) => Solids(to, World, Hull);

    protected void Solids(List<Box> to, Matrix m, (Vector3 Min, Vector3 Max)[] parts)
    {
        foreach (var (mn, mx) in parts)
        {
            var (lo, hi) = (new Vector3(float.MaxValue), new Vector3(float.MinValue));
            for (int i = 0; i < 8; i++)
            {
                var p = Vector3.Transform(new Vector3((i & 1) == 0 ? mn.X : mx.X, (i & 2) == 0 ? mn.Y : mx.Y, (i & 4) == 0 ? mn.Z : mx.Z), m);
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
            to.Add(new Box(lo, hi, _paint));
        }
    }

    /// <summary>The model at its pose, doors at their swing, into the builder.</summary>
    public abstract void AddMesh(MeshBuilder mb);

    protected void Part(MeshBuilder mb, Vector3 min, Vector3 max, Color c, Matrix m)
        => mb.AddBox(min, max, Burnt ? Color.Lerp(c, new Color(28, 26, 24), 0.8f) : c, m);

    protected void HullMesh(MeshBuilder mb)
    {
        var w = World;
        foreach (var (mn, mx) in Hull) Part(mb, mn, mx, _paint, w);
    }
}

/// <summary>Four doors and four seats; seat 0 (front left) drives.</summary>
public sealed class Jeep : Vehicle
{
    private static readonly (Vector3, Vector3)[] _hull =
    {
        (new(-0.9f, 0.35f, -2f), new(0.9f, 0.6f, 2f)),        // floor
        (new(-0.9f, 0.6f, -2f), new(0.9f, 1.1f, -0.8f)),      // bonnet
        (new(-0.9f, 0.6f, 1f), new(0.9f, 1.1f, 2f)),          // rear tub
    };
    protected override (Vector3 Min, Vector3 Max)[] Hull => _hull;
    private static readonly Color Seat = new(60, 45, 35), Tyre = new(25, 25, 25);

    public Jeep(Vector3 pos, float yaw) : base(pos, yaw, 4, new Color(95, 105, 65), 7f, 24f, 7f, 14f, 2f, 0.95f, 1.55f) { }

    /// <summary>Seat surface in the hull frame (the rider's body stands 0.45 below).</summary>
    public static Vector3 SeatLocal(int seat) => new((seat & 1) == 0 ? -0.42f : 0.42f, 0.9f, seat < 2 ? -0.3f : 0.55f);

    public override Matrix SeatMatrix(int seat) => Matrix.CreateTranslation(SeatLocal(seat)) * World;
    public override Vector3 StandPoint(int seat) => At((seat & 1) == 0 ? -1.7f : 1.7f, 0f, seat < 2 ? -0.35f : 0.55f);

    /// <summary>Hinge at the door's front edge; left doors swing out to -X, right doors to +X.</summary>
    public override Matrix DoorMatrix(int i) => Matrix.CreateRotationY(((i & 1) == 0 ? -1.2f : 1.2f) * Door[i])
        * Matrix.CreateTranslation((i & 1) == 0 ? -0.95f : 0.95f, 0f, i < 2 ? -0.8f : 0.12f) * World;
    public override Vector3 DoorMin(int i) => new(-0.04f, 0.6f, 0f);
    public override Vector3 DoorMax(int i) => new(0.04f, 1.1f, 0.85f);

    /// <summary>The steering wheel in front of the driver, turned with the steering.</summary>
    private Matrix WheelFrame => Matrix.CreateRotationZ(Steer * 1.5f) * Matrix.CreateTranslation(-0.42f, 1.2f, -0.72f) * World;

    /// <summary>World points on the wheel rim for the driver's left and right hands.</summary>
    public void WheelGrips(out Vector3 left, out Vector3 right)
    {
        var m = WheelFrame;
        left = Vector3.Transform(new Vector3(-0.17f, 0f, 0f), m);
        right = Vector3.Transform(new Vector3(0.17f, 0f, 0f), m);
    }

    public override void AddMesh(MeshBuilder mb)
    {
        HullMesh(mb);
        var w = World;
        Part(mb, new(-0.9f, 1.1f, -0.85f), new(0.9f, 1.55f, -0.8f), new Color(150, 185, 205), w);   // windscreen
        Part(mb, new(-0.18f, -0.03f, -0.02f), new(0.18f, 0.03f, 0.02f), Tyre, WheelFrame);
        for (int i = 0; i < 4; i++)
        {
            var s = SeatLocal(i);
            Part(mb, s + new Vector3(-0.22f, -0.3f, -0.2f), s + new Vector3(0.22f, -0.05f, 0.25f), Seat, w);
            Part(mb, s + new Vector3(-0.22f, -0.05f, 0.2f), s + new Vector3(0.22f, 0.45f, 0.28f), Seat, w);
            Part(mb, DoorMin(i), DoorMax(i), _paint, DoorMatrix(i));
            var hub = Matrix.CreateTranslation((i & 1) == 0 ? -0.92f : 0.92f, 0.38f, i < 2 ? -1.35f : 1.35f);
            Part(mb, new(-0.13f, -0.38f, -0.38f), new(0.13f, 0.38f, 0.38f), Tyre,
                (i < 2 ? Matrix.CreateRotationY(Steer * 0.5f) : Matrix.Identity) * hub * w);
        }
    }
}

/// <summary>One hatch (door 0) and one seat: the crew sits under the turret hatch, drives, aims and fires.</summary>
public sealed class Tank : Vehicle
{
    private static readonly (Vector3, Vector3)[] _hull =
    {
        (new(-1.25f, 0.35f, -3.1f), new(1.25f, 1.35f, 3f)),
        (new(-1.7f, 0f, -3.3f), new(-1.25f, 1f, 3.2f)),       // tracks under the fenders
        (new(1.25f, 0f, -3.3f), new(1.7f, 1f, 3.2f)),
    };
    private static readonly (Vector3, Vector3)[] _turret = { (new(-0.95f, 0f, -1.1f), new(0.95f, 0.75f, 1.1f)) },
        _turretCore = { (new(-0.75f, 0f, -0.85f), new(0.75f, 0.75f, 0.85f)) };   // kept small: its world box grows as it turns
    protected override (Vector3 Min, Vector3 Max)[] Hull => _hull;
    private static readonly Vector3 Pivot = new(0f, 1.35f, 0.3f), Hatch = new(0.4f, 0.75f, 0.45f), Trunnion = new(0f, 0.4f, -1.1f);
    private const float BarrelLen = 3.4f;
    /// <summary>Turret yaw on the hull and gun elevation (radians), eased toward their targets.</summary>
    public float TurretYaw, TurretTarget, Gun = 0.07f, GunTarget = 0.07f;
    /// <summary>Seconds until the next shell; Recoil 1 on firing, springing back to 0.</summary>
    public float Reload, Recoil;
    public float DeckHeight => 1.35f;

    public Tank(Vector3 pos, float yaw) : base(pos, yaw, 1, new Color(75, 88, 58), 3.5f, 11f, 4f, 10f, 3.1f, 1.6f, 2.2f) { }

    protected override float TurnRate => Steer * 0.8f;          // tracks turn on the spot
    private Matrix TurretFrame => Matrix.CreateRotationY(TurretYaw) * Matrix.CreateTranslation(Pivot) * World;
    private Matrix GunFrame => Matrix.CreateRotationX(Gun) * Matrix.CreateTranslation(Trunnion) * TurretFrame;
    public Vector3 HatchCenter => Vector3.Transform(Hatch, TurretFrame);
    public Vector3 RoofPoint => Vector3.Transform(new Vector3(-0.45f, 0.75f, 0.5f), TurretFrame);
    public Vector3 FenderPoint => At(-1.47f, 1f, 0.6f);
    public Vector3 SightPoint => Vector3.Transform(new Vector3(-0.5f, 0.95f, -0.6f), TurretFrame);
    public Vector3 BarrelDir => Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitZ, GunFrame));
    public Vector3 Muzzle => Vector3.Transform(new Vector3(0f, 0f, -BarrelLen), GunFrame);
    public override Vector3 StandPoint(int seat) => At(-2.3f, 0f, 0.6f);
    public override Matrix SeatMatrix(int seat) => CrewFrame(Yaw + TurretYaw, 0f);

    /// <summary>The crew's seat frame under the hatch, facing yaw (world), sunk (rise 0) or standing out (rise 1).</summary>
    public Matrix CrewFrame(float yaw, float rise)
        => Matrix.CreateRotationY(yaw - Yaw) * Rot * Matrix.CreateTranslation(HatchCenter + new Vector3(0f, rise - 1.45f, 0f));

    /// <summary>World points on the hatch rim for the hands of a body facing yaw.</summary>
    public void RimGrips(float yaw, out Vector3 left, out Vector3 right)
    {
        var m = Matrix.CreateRotationY(yaw);
        left = HatchCenter + Vector3.TransformNormal(new Vector3(-0.3f, 0.06f, -0.18f), m);
        right = HatchCenter + Vector3.TransformNormal(new Vector3(0.3f, 0.06f, -0.18f), m);
    }

    /// <summary>Hinge at the back edge of the hatch; the lid lifts forward-up as it opens.</summary>
    public override Matrix DoorMatrix(int i) => Matrix.CreateRotationX(1.8f * Door[0])
        * Matrix.CreateTranslation(Hatch + new Vector3(0f, 0f, 0.32f)) * TurretFrame;
    public override Vector3 DoorMin(int i) => new(-0.32f, 0f, -0.64f);
    public override Vector3 DoorMax(int i) => new(0.32f, 0.07f, 0f);

    /// <summary>Turret yaw (on the hull) and gun pitch that lay the barrel on a world point.</summary>
    public void AimAt(Vector3 target, out float yaw, out float pitch)
    {
        var l = ToLocal(target) - Pivot;
        yaw = MathF.Atan2(-l.X, -l.Z);
        pitch = MathF.Atan2(l.Y - Trunnion.Y, MathF.Sqrt(l.X * l.X + l.Z * l.Z) + Trunnion.Z);
    }

    public override void Update(float dt, float throttle, float steer, bool brake, HeightField field, List<Box> boxes)
    {
        base.Update(dt, throttle, steer, brake, field, boxes);
        TurretYaw = MathHelper.WrapAngle(TurretYaw + Math.Clamp(MathHelper.WrapAngle(TurretTarget - TurretYaw), -0.9f * dt, 0.9f * dt));
        Gun += Math.Clamp(GunTarget - Gun, -0.5f * dt, 0.5f * dt);
        Reload = Math.Max(0f, Reload - dt);
        Recoil = Math.Max(0f, Recoil - dt * 2f);
    }

    public override bool RayHit(Vector3 o, Vector3 d, out float t)
    {
        bool h = base.RayHit(o, d, out t);
        if (!Hit(o, d, TurretFrame, _turret, out float tt) || (h && t <= tt)) return h;
        t = tt;
        return true;
    }

    public override void AddSolids(List<Box> to)
    {
        base.AddSolids(to);
        Solids(to, TurretFrame, _turretCore);
    }

    public override void AddMesh(MeshBuilder mb)
    {
        var w = World;
        Part(mb, _hull[0].Item1, _hull[0].Item2, _paint, w);
        var track = new Color(35, 35, 32);
        Part(mb, _hull[1].Item1, _hull[1].Item2 - new Vector3(0f, 0.1f, 0f), track, w);
        Part(mb, _hull[2].Item1, _hull[2].Item2 - new Vector3(0f, 0.1f, 0f), track, w);
        Part(mb, new(-1.75f, 0.9f, -3.2f), new(1.75f, 1f, 3.1f), _paint, w);                         // fenders
        var tf = TurretFrame;
        Part(mb, _turret[0].Item1, _turret[0].Item2, _paint, tf);
        Part(mb, new(-0.62f, 0.75f, -0.72f), new(-0.38f, 0.88f, -0.48f), track, tf);                   // sight
        Part(mb, DoorMin(0), DoorMax(0), _paint, DoorMatrix(0));
        var gf = GunFrame;
        float back = Recoil * 0.4f;
        Part(mb, new(-0.3f, -0.22f, -0.25f), new(0.3f, 0.22f, 0.1f), _paint, gf);                      // mantlet
        Part(mb, new(-0.08f, -0.08f, back - BarrelLen), new(0.08f, 0.08f, back - 0.2f), _paint, gf);
    }
}

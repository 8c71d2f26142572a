using System;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>One foot of the rig: where it stands and its swing from one plant to the next.</summary>
public struct Foot
{
    public Vector3 Pos, Normal, From, To, FromN;
    public float Yaw, FromYaw, ToYaw, T, Dur, Lift, Stride;
    public bool Swing;
}

/// <summary>The procedural rig that BotModel.AdvanceRig moves and the body build reads.</summary>
public sealed class Rig
{
    /// <summary>
    /// Time NaN marks an unset rig, which Upper replaces with one snapped to the bot.
    /// </summary>
    public float Time = float.NaN, RootVY, SmallWalk, CarryK, AimYaw, AimYawV, AimPitch, AimPitchV, AirTime, AirVY, Phase, PelvisY, PelvisVY, Land,
        Lean, LeanV, Side, SideV, SinceStep, AirBlend, PelvisYaw, Gait, MoveBlend, CycleYaw, CycleCounter, BaseY, Roll, Look, LookV;
    public Vector3 Root, Vel, Accel, ChestOff, ChestOffV;
    public Vector2 Shift, ShiftV;
    public bool WasAir, Jumped, Turning;
    public int Lead, Last;
    public Foot[] Feet = new Foot[2];
    public float[] FootGround = new float[2], CyclePh = new float[2], OutYaw = new float[2], OutPitch = new float[2];
    public Vector3[] CycleNormal = { Vector3.Up, Vector3.Up }, OutPos = new Vector3[2], OutNormal = { Vector3.Up, Vector3.Up };
}

/// <summary>How a carry style moves the body: hip width and bob (m), leans (rad).</summary>
public sealed class AnimProfile
{
    public float HipWidth = 0.1f, HipBob = 0.02f, LeanWalk = 0.06f, LeanRun = 0.22f, LeanCrouch = 0.25f, LeanAim = 0.05f;
}

public static class AnimLibrary
{
    static readonly AnimProfile Bare = new() { LeanRun = 0.18f, LeanAim = 0f }, Light = new(),
        Heavy = new() { HipWidth = 0.11f, HipBob = 0.03f, LeanWalk = 0.08f, LeanRun = 0.26f, LeanAim = 0.1f };

    /// <summary>
    /// No gun or a non-gun gives Bare, light ammo gives Light, and everything else gives Heavy.
    /// </summary>
    public static AnimProfile For(WeaponDef gun) => gun == null || !gun.IsGun ? Bare : gun.Ammo == AmmoType.Light ? Light : Heavy;
}

/// <summary>Landing: hip drop per m/s of fall (soft part, past 14 m/s) and its recovery rates.</summary>
public static class FallTune
{
    /// <summary>
    /// These are static fields, not constants, so they can be tuned while running.
    /// </summary>
    public static float LandFlex = 0.02f, LandFlexBig = 0.01f, LandRecover = 6f, LandRecoverBig = 2.5f;
}

public static partial class BotModel
{
    // AnkleHeight: the ankle above the sole; ShinLen: half the leg (0.755 m, squared 0.57002497)
    public const float AnkleHeight = 0.1f, ShinLen = 0.3775f, Shoulder = 0.55f, AimRaise = 0.18f, CrouchWalkBend = 0.7f, CrouchWalkLean = 0.2f;

    /// <summary>The ground the feet read; Bot.Update sets it from BotContext.Nav.</summary>
    [ThreadStatic] public static NavGrid Ground;

    /// <summary>
    /// This is a smoothstep with its input clamped to 0 to 1.
    /// </summary>
    static float Smooth(float x) { x = MathHelper.Clamp(x, 0f, 1f); return x * x * (3f - 2f * x); }

    // damped spring of frequency f (Hz) and damping ratio z, implicit so it never blows up
    static float Den(float f, float z, float dt, out float w2) { float w = MathHelper.TwoPi * f; w2 = w * w; return 1f + 2f * z * w * dt + w2 * dt * dt; }
    /// <summary>
    /// The velocity is solved with this denominator, which stays above 1, so large steps damp
    /// rather than grow. For example, f 2, z 1 and dt 1/60 give d ≈ 1.463.
    /// </summary>
    static void Spring(ref float x, ref float v, float to, float f, float z, float dt) { float d = Den(f, z, dt, out float w2); v = (v + dt * w2 * (to - x)) / d; x += v * dt; }
    static void Spring(ref Vector2 x, ref Vector2 v, Vector2 to, float f, float z, float dt) { float d = Den(f, z, dt, out float w2); v = (v + dt * w2 * (to - x)) / d; x += v * dt; }
    static void Spring(ref Vector3 x, ref Vector3 v, Vector3 to, float f, float z, float dt) { float d = Den(f, z, dt, out float w2); v = (v + dt * w2 * (to - x)) / d; x += v * dt; }

    /// <summary>Walkable height under p near y; y itself where the ground is missing or far below.</summary>
    static float GroundY(Vector3 p, float y)
    {
        // The search starts StepUp above y.
        float g = Ground?.GroundHeight(p.X, p.Z, y + NavGrid.StepUp) ?? y;
        // Ground more than 0.7 m below, or none at all, counts as level with y.
        return g > y - 0.7f ? g : y;
    }

    static Vector3 GroundNormal(Vector3 p, float y)
    {
        const float e = 0.2f;
        // Central differences 0.4 m apart are used. Clamping the rise caps the tilt at atan(0.5),
        // about 27°, on each axis.
        float dx = GroundY(p - Vector3.UnitX * e, y) - GroundY(p + Vector3.UnitX * e, y), dz = GroundY(p - Vector3.UnitZ * e, y) - GroundY(p + Vector3.UnitZ * e, y);
        return Vector3.Normalize(new Vector3(MathHelper.Clamp(dx, -e, e), 2f * e, MathHelper.Clamp(dz, -e, e)));
    }

    /// <summary>Where a foot rests: under its hip, led along the velocity while moving.</summary>
    static Vector3 Home(Bot b, Rig K, AnimProfile P, int side, float speed)
    {
        // The foot is set sideways by hip width plus 0.02 along the pelvis right, and leads by
        // 0.18 s of velocity while moving faster than 0.05 m/s.
        var p = b.Pos + new Vector3(MathF.Cos(K.PelvisYaw), 0, -MathF.Sin(K.PelvisYaw)) * (side * (P.HipWidth + 0.02f))
              + (speed > 0.05f ? new Vector3(K.Vel.X, 0, K.Vel.Z) * 0.18f : Vector3.Zero);
        p.Y = GroundY(p, b.Pos.Y);
        return p;
    }

    /// <summary>
    /// A step takes 0.34 s at rest down to 0.2 s at 4 m/s, and 30% longer fully crouched.
    /// </summary>
    static float StepTime(Bot b, float speed) => MathHelper.Lerp(0.34f, 0.2f, MathHelper.Clamp(speed / 4f, 0f, 1f)) * (1f + 0.3f * b.CrouchAmount);
    /// <summary>
    /// The gun is carried only when the hands are not on seat grips.
    /// </summary>
    static float Carry(Bot b) => !b.SeatHands && b.Gun != null && b.Gun.IsGun ? 1f : 0f;
    static float Twist(Bot b, AnimProfile P) => -0.45f * b.Rig.CarryK * (1f - 0.6f * b.RunAmount);   // rifle stance: pelvis turned right of the aim
    /// <summary>
    /// This reaches 1 when crouched and moving at 1.5 m/s.
    /// </summary>
    static float CrouchMove(Bot b) => b.CrouchAmount * MathHelper.Clamp(new Vector2(b.Rig.Vel.X, b.Rig.Vel.Z).Length() / 1.5f, 0f, 1f);
    /// <summary>Thigh angle from vertical (rad).</summary>
    static float LegBend(Bot b, AnimProfile P) => MathHelper.Lerp(0.1f + 0.06f * b.AimAmount, MathHelper.Lerp(0.95f, CrouchWalkBend, CrouchMove(b)), b.CrouchAmount);
    /// <summary>
    /// Two ShinLen segments at angle bend from vertical, for example bend 0.95 gives about 0.539 m.
    /// </summary>
    static float HipHeight(float bend) => AnkleHeight + 2f * ShinLen * MathF.Cos(bend);

    /// <summary>Upper body at the hip (leaning, facing the aim; the seat's frame when seated), and the head at the neck.</summary>
    static Matrix RigUpper(Bot b, Rig K, AnimProfile P, Vector3 hip, out Matrix head)
    {
        // Yaw adds half the rifle twist and the cycle counter to the aim; lean tips the body
        // forward and Side rolls it.
        var q = Quaternion.CreateFromYawPitchRoll(K.AimYaw + 0.5f * Twist(b, P) + K.CycleCounter, -K.Lean, K.Roll - K.Side);
        // When seated, the body slerps toward the seat frame turned by 0.4 of SeatLook.
        if (b.Seat > 0f) q = Quaternion.Slerp(q, Quaternion.CreateFromRotationMatrix(Matrix.CreateRotationY(0.4f * b.SeatLook) * b.SeatFrame), b.Seat);
        var u = Matrix.CreateFromQuaternion(q) * Matrix.CreateTranslation(hip);
        // The head takes 70% of the aim pitch and sits Shoulder + 0.04 up the upper body.
        head = Matrix.CreateRotationX(K.AimPitch * 0.7f) * Matrix.CreateRotationY(K.AimYaw + K.Look) * Matrix.CreateTranslation(Vector3.Transform(new Vector3(0, Shoulder + 0.04f, 0), u));
        return u;
    }

    static void ResetRig(Bot b)
    {
        // The new rig starts at the current pose and time, so no spring velocity carries over.
        var K = b.Rig = new Rig { Time = b.AnimTime, Root = b.Pos, AimYaw = b.Yaw, PelvisYaw = b.Yaw, AimPitch = b.AimPitch, BaseY = b.Pos.Y, WasAir = b.InAir, CarryK = Carry(b) };
        var P = AnimLibrary.For(b.Gun);
        K.PelvisY = b.Pos.Y + HipHeight(LegBend(b, P));
        for (int i = 0; i < 2; i++)
        {
            var p = Home(b, K, P, i * 2 - 1, 0f);
            K.Feet[i] = new Foot { Pos = p, Normal = GroundNormal(p, b.Pos.Y), Yaw = b.Yaw + (i * 2 - 1) * 0.1f };
            K.FootGround[i] = p.Y; K.OutPos[i] = p; K.OutNormal[i] = K.Feet[i].Normal; K.OutYaw[i] = K.Feet[i].Yaw;
        }
        // ChestOff is the rest offset from the feet to the shoulder, against which Upper measures
        // the lag.
        K.ChestOff = Vector3.Transform(new Vector3(0, Shoulder, 0), RigUpper(b, K, P, new Vector3(b.Pos.X, K.PelvisY, b.Pos.Z), out _)) - b.Pos;
    }

    /// <summary>Pelvis point (seat-blended, carried by the chest's lag) and the upper body and head there.</summary>
    static Matrix Upper(Bot b, out Matrix head, out Vector3 hip)
    {
        var K = b.Rig;
        // ResetRig replaces b.Rig, so K is read again.
        if (float.IsNaN(K.Time)) { ResetRig(b); K = b.Rig; }
        var P = AnimLibrary.For(b.Gun);
        hip = new Vector3(b.Pos.X + K.Shift.X, K.PelvisY, b.Pos.Z + K.Shift.Y);
        // Lag is the gap between the rest shoulder point, at BaseY, and where the shoulder sits
        // now; it is added to the hip.
        var lag = new Vector3(b.Pos.X, K.BaseY, b.Pos.Z) + K.ChestOff - Vector3.Transform(new Vector3(0, Shoulder, 0), RigUpper(b, K, P, hip, out _));
        // When seated, the hip blends to the seat frame's origin.
        hip = Vector3.Lerp(hip + lag, b.SeatFrame.Translation, b.Seat);
        return RigUpper(b, K, P, hip, out head);
    }

    /// <summary>The eyes of the body as the build places its head.</summary>
    public static Vector3 EyeWorld(Bot b)
    {
        Upper(b, out Matrix head, out _);
        return Vector3.Transform(new Vector3(0, 0.17f, -0.1f), head);
    }
}

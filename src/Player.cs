/*
 * Simulates the local player's body each frame. Update reads the input and the box list, sets the
 * stance, and may start a ledge climb. It then moves horizontally one axis at a time with
 * step-ups, applies gravity or swimming, resolves vertical contact with boxes, and finally snaps
 * the body to the terrain. The body is an axis-aligned box of half-width Radius and current Height
 * standing on Pos, so every collision test is a box overlap. Stance, the climb target and the
 * recoil offsets carry over from one call to the next.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

// The first-person body: stances, jump, ledge climb, swimming, collision with boxes and terrain, mouse look, recoil punch.
public class Player
{
    /// <summary>
    /// Lengths are in world units and speeds per second. StepUp is the highest rise walked onto
    /// without climbing, ClimbReach the highest ledge that can be climbed, and falling below
    /// FallOut sends the body back to spawn.
    /// </summary>
    public const float Radius = 0.3f, StandHeight = 1.8f, CrouchHeight = 1.2f, ProneHeight = 0.6f, Gravity = 18f,
        JumpSpeed = 6f, StepUp = 0.45f, ClimbReach = 2.1f, ClimbSpeed = 3f, SwimDepth = 1f, SwimSpeed = 3f, FallOut = -100f;
    public Vector3 Pos, Vel;
    /// <summary>
    /// PunchPitch and PunchYaw offset only the aim, and Update decays them toward zero.
    /// </summary>
    public float Yaw, Pitch, PunchPitch, PunchYaw, MouseSensitivity = 0.0025f;
    public float Height = StandHeight, EyeHeight = 1.65f, WalkSpeed = 4.5f;
    /// <summary>Cap on the next Update's move speed; Update uses it once and lifts it.</summary>
    public float MaxSpeed = float.MaxValue;
    public bool OnGround, Crouching, Prone, ProneBlocked, Swimming, Climbing, Climbed;
    /// <summary>The level's terrain, set by the game when it builds the level (null: none).</summary>
    public HeightField Terrain;
    private List<Box> _boxes;
    private Vector3 _climbTo;

    public Vector3 EyePosition => Pos + new Vector3(0f, EyeHeight, 0f);
    /// <summary>
    /// Pitch plus punch is clamped again, so recoil cannot push the aim past ±1.5 radians.
    /// </summary>
    public Vector3 AimForward => Vector3.Transform(Vector3.Forward,
        Matrix.CreateFromYawPitchRoll(Yaw + PunchYaw, MathHelper.Clamp(Pitch + PunchPitch, -1.5f, 1.5f), 0f));

    public void Look(float dx, float dy)
    {
        // Moving the mouse right lowers yaw; yaw stays within −π to π.
        Yaw = MathHelper.WrapAngle(Yaw - dx * MouseSensitivity);
        Pitch = MathHelper.Clamp(Pitch - dy * MouseSensitivity, -1.5f, 1.5f);
    }

    /// <summary>move: X right, Y forward. While swimming, jump rises and crouch dives.</summary>
    public void Update(float dt, Vector2 move, bool jump, bool sprint, bool crouch, bool prone, List<Box> boxes, Vector3 spawn)
    {
        // Stored for Slide, Stance, Ledge and Blocked, which all test this frame's list.
        _boxes = boxes;
        Climbed = ProneBlocked = false;
        // At 60 fps decay is about 0.85 per frame, so a punch falls to roughly a fifth of its size
        // in ten frames.
        float cap = MaxSpeed, decay = MathF.Exp(-10f * dt);
        // The cap applies only to this call; the caller must set it again on each frame it wants
        // it.
        MaxSpeed = float.MaxValue;
        PunchPitch *= decay; PunchYaw *= decay;
        if (Pos.Y < FallOut) { Pos = spawn; Vel = Vector3.Zero; Climbing = false; }
        // Yaw 0 faces −Z, matching Vector3.Forward in AimForward, and right is then +X.
        var fwd = new Vector3(-MathF.Sin(Yaw), 0f, -MathF.Cos(Yaw));
        var right = new Vector3(-fwd.Z, 0f, fwd.X);
        // The body only counts as swimming when it is more than SwimDepth below the water level.
        Swimming = Terrain != null && Terrain.Water && Pos.Y < Terrain.WaterLevel - SwimDepth;
        // Stance is frozen while climbing, and crouch is ignored in water, where it makes the body
        // dive instead.
        if (!Climbing) Stance(crouch && !Swimming, prone, fwd);
        float eye = Prone ? 0.4f : Crouching ? 1.05f : 1.65f;
        // The eye eases toward the stance's eye height at a rate of 12 per second, so stance
        // changes do not snap the camera.
        EyeHeight += (eye - EyeHeight) * MathF.Min(1f, dt * 12f);
        // A climb needs jump while pushing forward, a stance other than prone, ground or water
        // underneath, and a valid ledge ahead.
        if (!Climbing && jump && move.Y > 0 && !Prone && (OnGround || Swimming) && Ledge(fwd))
        {
            Climbing = Climbed = true;
            OnGround = false;
        }
        if (Climbing && new Vector2(_climbTo.X - Pos.X, _climbTo.Z - Pos.Z).LengthSquared() > 1f) Climbing = false;  // moved by the game
        // While climbing, movement and gravity are skipped entirely.
        if (Climbing) { Climb(dt); return; }

        // Diagonal input is normalized, so moving diagonally is no faster than moving straight.
        if (move.LengthSquared() > 1f) move.Normalize();
        // Sprint only applies when moving forward. With the default walk speed of 4.5, sprint is
        // 6.75, crouch 2.25, prone 1.125, and swimming is 3.
        float speed = Swimming ? SwimSpeed : Prone ? WalkSpeed * 0.25f : Crouching ? WalkSpeed * 0.5f
            : sprint && move.Y > 0 ? WalkSpeed * 1.5f : WalkSpeed;
        var want = (right * move.X + fwd * move.Y) * MathF.Min(speed, cap);
        // Velocity eases toward the wanted velocity. At 60 fps k is 0.2 on the ground or in water
        // and about 0.033 in the air, so control in the air is weak.
        float k = MathF.Min(1f, dt * (OnGround || Swimming ? 12f : 2f));
        Vel.X += (want.X - Vel.X) * k;
        Vel.Z += (want.Z - Vel.Z) * k;
        if (Swimming)
        {
            // With no input, the body floats toward 0.1 below the swim line, moving at twice the
            // remaining gap per second.
            float up = jump ? SwimSpeed : crouch ? -SwimSpeed : (Terrain.WaterLevel - SwimDepth - 0.1f - Pos.Y) * 2f;
            Vel.Y += (up - Vel.Y) * MathF.Min(1f, dt * 4f);
        }
        else if (jump && OnGround && !Prone) Vel.Y = JumpSpeed;
        else Vel.Y -= Gravity * dt;

        // Decided before vertical motion; it enables step-ups and sticking to the terrain this
        // frame.
        bool wasGround = OnGround && Vel.Y <= 0;
        // X and Z are resolved separately, so a wall on one axis still lets the body slide along
        // the other.
        Slide(new Vector3(Vel.X * dt, 0f, 0f), wasGround);
        Slide(new Vector3(0f, 0f, Vel.Z * dt), wasGround);
        float y0 = Pos.Y;
        Pos.Y += Vel.Y * dt;
        OnGround = false;
        // The test box covers the whole vertical path from y0 to the new Y, so a fast fall cannot
        // pass through a thin box.
        var lo = new Vector3(Pos.X - Radius, MathF.Min(y0, Pos.Y), Pos.Z - Radius);
        var hi = new Vector3(Pos.X + Radius, MathF.Max(y0, Pos.Y) + Height, Pos.Z + Radius);
        float top = float.MinValue, bottom = float.MaxValue;
        foreach (var b in _boxes)
            if (Overlaps(b, lo, hi)) { top = MathF.Max(top, b.Max.Y); bottom = MathF.Min(bottom, b.Min.Y); }
        if (top > float.MinValue)
        {
            // A falling body lands on the highest top touched; a rising one stops with its head at
            // the lowest bottom.
            if (Vel.Y <= 0) { Pos.Y = top; OnGround = true; }
            else Pos.Y = bottom - Height;
            Vel.Y = 0f;
        }
        if (Terrain != null && Terrain.Inside(Pos.X, Pos.Z))
        {
            float g = Terrain.Height(Pos.X, Pos.Z);
            // Snaps when the body is below the ground, or when it walks down a slope by less than
            // StepUp, so it stays on the ground instead of hopping down.
            if (Pos.Y <= g || (!OnGround && wasGround && !Swimming && Pos.Y - g < StepUp))
            {
                Pos.Y = g;
                Vel.Y = MathF.Max(Vel.Y, 0f);
                OnGround = true;
            }
        }
    }

    // Horizontal move along one axis: a box low enough is stepped onto, any other stops the body at its face.
    private void Slide(Vector3 d, bool ground)
    {
        Pos += d;
        foreach (var b in _boxes)
        {
            if (!Overlaps(b, Lo(Pos), Hi(Pos, Height))) continue;
            var up = new Vector3(Pos.X, b.Max.Y, Pos.Z);
            if (ground && b.Max.Y - Pos.Y <= StepUp && !Blocked(Lo(up), Hi(up, Height))) { Pos.Y = b.Max.Y; continue; }
            // Push-back leaves the body 0.001 clear of the face it moved into, so the next test
            // does not find the same box overlapping.
            if (d.X != 0) { Pos.X = d.X > 0 ? b.Min.X - Radius - 0.001f : b.Max.X + Radius + 0.001f; Vel.X = 0f; }
            else { Pos.Z = d.Z > 0 ? b.Min.Z - Radius - 0.001f : b.Max.Z + Radius + 0.001f; Vel.Z = 0f; }
        }
    }

    private void Stance(bool crouch, bool prone, Vector3 fwd)
    {
        if (prone && !Prone)
        {
            // Going prone needs a strip 1.8 long along the facing, widened by Radius on every
            // side, and starting 0.02 above the feet so the floor itself does not count.
            var a = Pos - fwd * 0.9f;
            var c = Pos + fwd * 0.9f;
            var lo = Vector3.Min(a, c) - new Vector3(Radius, -0.02f, Radius);
            var hi = Vector3.Max(a, c) + new Vector3(Radius, ProneHeight, Radius);
            if (Swimming || Blocked(lo, hi)) { ProneBlocked = true; prone = false; }
        }
        float h = prone ? ProneHeight : crouch ? CrouchHeight : StandHeight;
        // Only an increase in height is tested. Standing up under a low box falls back to
        // crouching if that fits and is taller than the current height; otherwise the current
        // height is kept.
        if (h > Height && Blocked(Lo(Pos), Hi(Pos, h)))
            h = CrouchHeight > Height && !Blocked(Lo(Pos), Hi(Pos, CrouchHeight)) ? CrouchHeight : Height;
        Height = h;
        // Both flags follow from the height alone.
        Prone = h == ProneHeight;
        Crouching = h == CrouchHeight;
    }

    // A box ahead whose top is above a step and within reach, with room for the body on it and above us.
    private bool Ledge(Vector3 fwd)
    {
        // The probe sits one radius plus 0.25 ahead and spans from step height up to reach, so low
        // steps do not count as ledges.
        var c = Pos + fwd * (Radius + 0.25f);
        var lo = new Vector3(c.X - Radius, Pos.Y + StepUp, c.Z - Radius);
        var hi = new Vector3(c.X + Radius, Pos.Y + ClimbReach, c.Z + Radius);
        float top = float.MinValue;
        foreach (var b in _boxes)
            if (Overlaps(b, lo, hi)) top = MathF.Max(top, b.Max.Y);
        // A box whose top is above reach is rejected, even if its lower part was touched.
        if (top == float.MinValue || top > Pos.Y + ClimbReach) return false;
        // The target stands 0.65 ahead, on the top surface of the ledge.
        _climbTo = new Vector3(Pos.X + fwd.X * (Radius + 0.35f), top, Pos.Z + fwd.Z * (Radius + 0.35f));
        var rise = new Vector3(Pos.X, top, Pos.Z);
        // Needs room for the body at the target, and a clear column from the current feet up to a
        // full body height above the ledge top, so the rise does not pass through a ceiling.
        return !Blocked(Lo(_climbTo), Hi(_climbTo, Height)) && !Blocked(Lo(Pos) + Vector3.UnitY * 0.02f, Hi(rise, Height));
    }

    // Rise to the ledge's top, then move onto it.
    private void Climb(float dt)
    {
        // There are two phases: straight up at ClimbSpeed, then horizontally onto the ledge.
        if (Pos.Y < _climbTo.Y)
        {
            Pos.Y = MathF.Min(Pos.Y + ClimbSpeed * dt, _climbTo.Y);
            Vel = new Vector3(0f, ClimbSpeed, 0f);
            return;
        }
        var d = new Vector3(_climbTo.X - Pos.X, 0f, _climbTo.Z - Pos.Z);
        float len = d.Length(), step = ClimbSpeed * dt;
        // Within one step of the target, the body snaps onto it to avoid overshooting, and the
        // climb ends on the ground.
        if (len <= step)
        {
            Pos = _climbTo;
            Vel = Vector3.Zero;
            Climbing = false;
            OnGround = true;
            return;
        }
        Vel = d / len * ClimbSpeed;
        Pos += Vel * dt;
    }

    private static Vector3 Lo(Vector3 p) => new(p.X - Radius, p.Y, p.Z - Radius);
    private static Vector3 Hi(Vector3 p, float h) => new(p.X + Radius, p.Y + h, p.Z + Radius);

    /// <summary>
    /// The comparisons are strict, so boxes that only share a face do not overlap; a body resting
    /// exactly on a top is clear of that box.
    /// </summary>
    private static bool Overlaps(in Box b, Vector3 lo, Vector3 hi)
        => lo.X < b.Max.X && hi.X > b.Min.X && lo.Y < b.Max.Y && hi.Y > b.Min.Y && lo.Z < b.Max.Z && hi.Z > b.Min.Z;

    private bool Blocked(Vector3 lo, Vector3 hi)
    {
        foreach (var b in _boxes)
            if (Overlaps(b, lo, hi)) return true;
        return false;
    }
}

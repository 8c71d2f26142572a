/*
 * Turns soldiers and corpses into coloured boxes. CharacterLook picks colours by team and seed.
 * Ragdoll tips a corpse over like a falling pole and lets it slide to rest. Each Build overload
 * works out hip, ankle, foot and hand positions, from the animation rig through Upper for a live
 * bot or from the fall pose for a ragdoll. Both then hand them to the shared Body method, which
 * uses Joint to solve knees and elbows and Limb to stretch a box between joints, then adds torso,
 * kit and head.
 */
using System;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>The colours of a soldier.</summary>
public sealed class CharacterLook
{
    public Color Skin, Hair, Shirt, Pants, Boots;

    /// <summary>
    /// Four entries each: shirts and trousers are chosen by team, skin and hair by seed.
    /// </summary>
    static readonly Color[] Skins = { new(236, 196, 160), new(205, 160, 120), new(160, 110, 75), new(105, 70, 50) },
        Hairs = { new(40, 30, 24), new(90, 60, 35), new(170, 130, 70), new(30, 30, 30) },
        Shirts = { new(70, 90, 130), new(140, 70, 55), new(90, 110, 70), new(150, 130, 90) },
        Trousers = { new(50, 60, 85), new(85, 60, 45), new(70, 80, 55), new(110, 95, 70) };

    /// <summary>A look of the team's colours, skin and hair picked by the seed.</summary>
    public static CharacterLook For(int team, int seed)
    {
        // The team wraps into 0..3 even when negative, so −1 gives 3. Skin is the masked seed's
        // lowest base-4 digit and hair the next, so seed 6 gives skin 2 and hair 1.
        int t = ((team % 4) + 4) % 4, s = seed & 0x7fffffff;
        return new CharacterLook { Skin = Skins[s % 4], Hair = Hairs[s / 4 % 4], Shirt = Shirts[t], Pants = Trousers[t], Boots = new Color(45, 40, 36) };
    }
}

/// <summary>A dead body: it tips over from where it stood, slides a little and lies.</summary>
public class Ragdoll
{
    public Vector3 Pos, Vel;
    /// <summary>
    /// Tilt is the fall angle from upright and starts at 0.05 so the sin(Tilt) push is not zero.
    /// Age is seconds since death.
    /// </summary>
    public float Yaw, Tilt = 0.05f, TiltV, Age;
    /// <summary>
    /// Which way it falls, as the value's own comment gives.
    /// </summary>
    public int Dir;                      // +1 falls on the back, -1 on the face
    public CharacterLook Look;
    /// <summary>
    /// Filled from the dead bot's kit through CopyFrom in the constructor.
    /// </summary>
    public readonly Kit Kit = new();

    public Ragdoll(Vector3 pos, float yaw, CharacterLook look, Kit kit, Vector3 push)
    {
        Pos = pos; Yaw = yaw; Look = look; Vel = push;
        if (kit != null) Kit.CopyFrom(kit);
        // A push along the facing direction (yaw 0 faces −Z) tips the body onto its face; any
        // other push tips it onto its back.
        Dir = Vector3.Dot(push, new Vector3(-MathF.Sin(yaw), 0, -MathF.Cos(yaw))) > 0f ? -1 : 1;
        // The fall starts faster with a harder horizontal push: 0.5 rad/s plus 0.3 per unit of
        // push, so a push of 5 gives 2.
        TiltV = 0.5f + 0.3f * new Vector2(push.X, push.Z).Length();
    }

    /// <summary>
    /// A quarter turn is the end of the fall.
    /// </summary>
    public bool Lying => Tilt >= MathHelper.PiOver2;

    public void Update(float dt, NavGrid nav)
    {
        Age += dt;
        // The falling speed grows by 9.8·sin(Tilt) per second, and tilt stops at π/2, after which
        // it is no longer updated.
        if (!Lying) { TiltV += 9.8f * MathF.Sin(Tilt) * dt; Tilt = MathF.Min(MathHelper.PiOver2, Tilt + TiltV * dt); }
        // Ground is sought up to 0.5 above the body; where none is found, the current height
        // stands in.
        float g = nav?.GroundHeight(Pos.X, Pos.Z, Pos.Y + 0.5f) ?? Pos.Y;
        if (float.IsNegativeInfinity(g)) g = Pos.Y;
        // Gravity acts only while above ground; resting on it, vertical speed is zeroed.
        Vel.Y = Pos.Y > g ? Vel.Y - 9.8f * dt : 0f;
        Pos += Vel * dt;
        // The slide fades by e^(−4·dt) each step, to about 2% after one second.
        float k = MathF.Exp(-4f * dt); Vel.X *= k; Vel.Z *= k;
        if (Pos.Y < g) Pos.Y = g;
    }

    /// <summary>Body space (feet at the origin, facing -Z) to world: turned, tipped over the feet, lifted by the body's thickness.</summary>
    public Matrix World => Matrix.CreateRotationX(Tilt * Dir) * Matrix.CreateRotationY(Yaw) * Matrix.CreateTranslation(Pos + Vector3.Up * (0.12f * MathF.Sin(Tilt)));
}

public static partial class BotModel
{
    /// <summary>
    /// Tints for kit levels; entry 0 is never drawn because kit boxes need a level above 0, and
    /// levels beyond 3 use entry 3.
    /// </summary>
    static readonly Color[] KitCol = { Color.Black, new(105, 115, 80), new(75, 85, 65), new(45, 50, 48) };
    static readonly Color Eye = new(25, 25, 30), PackCol = new(120, 100, 70);

    /// <summary>A soldier's boxes from its rig: legs to the placed feet, pelvis, torso, head, arms to the gun or the seat grips, and its kit.</summary>
    public static void Build(MeshBuilder mb, Bot b)
    {
        // Upper resets a fresh rig if needed and returns the upper-body frame at the hip, along
        // with the head frame and the hip point.
        var u = Upper(b, out Matrix head, out Vector3 hip);
        var K = b.Rig;
        var P = AnimLibrary.For(b.Gun);
        // Seated hips face the seat's forward; otherwise they follow the rig's pelvis yaw.
        float yaw = b.Seat > 0.5f ? MathF.Atan2(-b.SeatFrame.Forward.X, -b.SeatFrame.Forward.Z) : K.PelvisYaw;
        var pel = Matrix.CreateRotationY(yaw) * Matrix.CreateTranslation(hip);
        Span<Vector3> ank = stackalloc Vector3[2], hand = stackalloc Vector3[2];
        Span<Matrix> foot = stackalloc Matrix[2];
        var fwdA = new Vector3(-MathF.Sin(K.AimYaw), 0, -MathF.Cos(K.AimYaw));
        // Arm swing grows with gait and with speed up to 2 m/s, and is larger in small walk.
        float aim = b.AimAmount, swing = 0.12f * K.Gait * MathHelper.Clamp(K.Vel.Length() / 2f, 0f, 1f) * (1f + K.SmallWalk);
        for (int i = 0; i < 2; i++)
        {
            int side = i * 2 - 1;
            // The ankle sits AnkleHeight above the rig's foot point along its ground normal.
            ank[i] = K.OutPos[i] + K.OutNormal[i] * AnkleHeight;
            float fy = K.OutYaw[i], fp = K.OutPitch[i];
            if (b.Seat > 0f)
            {
                // Seat blends the ankles toward fixed spots in the seat frame, turns the feet to
                // the hips' yaw and flattens their pitch.
                ank[i] = Vector3.Lerp(ank[i], Vector3.Transform(new Vector3(side * 0.13f, -0.42f, -0.4f), b.SeatFrame), b.Seat);
                fy += MathHelper.WrapAngle(yaw - fy) * b.Seat; fp *= 1f - b.Seat;
            }
            foot[i] = Matrix.CreateRotationX(fp) * Matrix.CreateRotationY(fy) * Matrix.CreateTranslation(ank[i] - Vector3.Up * AnkleHeight);
            var sh = Vector3.Transform(new Vector3(side * 0.24f, Shoulder - 0.05f, 0), u);
            // A resting hand hangs 0.55 below its shoulder, with the two sides swinging opposite.
            hand[i] = sh + Vector3.Down * 0.55f + new Vector3(-MathF.Sin(yaw), 0, -MathF.Cos(yaw)) * (swing * -side) + u.Right * (side * 0.06f);
        }
        // the gun: lowered at rest and on the run, raised to the eyes when aiming, tipped down while reloading
        float rel = MathF.Sin(MathF.PI * MathHelper.Clamp(b.Reload, 0f, 1f));
        // Gun pitch at rest is −0.5, and down to −0.8 when running, blended toward the aim pitch.
        // Even aim 0 blends 35% of the way, and running cancels the raise. Reload dips it by up to
        // 0.6, deepest at half-way where the sine peaks.
        float gp = MathHelper.Lerp(-0.5f - 0.3f * b.RunAmount, K.AimPitch, MathHelper.Clamp(aim + 0.35f, 0f, 1f) * (1f - b.RunAmount)) - 0.6f * rel;
        var grip = Vector3.Transform(new Vector3(0.1f, Shoulder - 0.22f + AimRaise * aim, 0), u) + fwdA * 0.3f;
        // CarryK blends the gun from the hanging right hand to the shouldered grip.
        var gun = Matrix.CreateRotationX(gp) * Matrix.CreateRotationY(K.AimYaw + 0.1f * (1f - aim)) * Matrix.CreateTranslation(Vector3.Lerp(hand[1], grip, K.CarryK));
        var parts = b.Gun?.Parts ?? Array.Empty<Box>();
        // Left-hand reach is 65% of how far the first part extends forward (−Z), capped at 0.32.
        // For example, Min.Z −0.4 gives 0.26; a gun without parts gives 0.1.
        float reach = parts.Length > 0 ? MathF.Min(0.32f, -parts[0].Min.Z * 0.65f) : 0.1f;
        hand[1] = gun.Translation;
        // The right hand takes the gun's origin. The left goes to the fore grip, sliding back and
        // down as a reload peaks.
        hand[0] = Vector3.Lerp(hand[0], Vector3.Transform(Vector3.Lerp(new Vector3(0, -0.03f, -reach), new Vector3(0, -0.12f, -reach * 0.5f), rel), gun), K.CarryK);
        // Seat grips override both hands, and the gun's boxes are skipped.
        if (b.SeatHands) { hand[0] = b.SeatHandL; hand[1] = b.SeatHandR; }
        else foreach (var p in parts) mb.AddBox(p.Min, p.Max, p.Color, gun);
        // A null head tells Body to stop after torso and kit.
        Body(mb, b.Look, b.Kit, P.HipWidth, pel, u, b.HideHead ? null : head, b.Mouth, ank, foot, hand);
    }

    /// <summary>A ragdoll's body lying where it fell.</summary>
    public static void Build(MeshBuilder mb, Ragdoll r)
    {
        var w = r.World;
        // Hip height with a nearly straight leg: 0.1+0.755·cos(0.05) ≈ 0.854.
        float hy = HipHeight(0.05f);
        Span<Vector3> ank = stackalloc Vector3[2], hand = stackalloc Vector3[2];
        Span<Matrix> foot = stackalloc Matrix[2];
        for (int i = 0; i < 2; i++)
        {
            int side = i * 2 - 1;
            ank[i] = Vector3.Transform(new Vector3(side * 0.12f, AnkleHeight, 0), w);
            // The pose is set in body space and carried by World, so the whole body tips as one
            // piece.
            foot[i] = Matrix.CreateTranslation(side * 0.12f, 0, 0) * w;
            hand[i] = Vector3.Transform(new Vector3(side * 0.38f, hy + 0.05f, -0.05f), w);
        }
        var pel = Matrix.CreateTranslation(0, hy, 0) * w;
        // Pelvis and upper body share one frame, so a corpse does not bend at the waist.
        Body(mb, r.Look, r.Kit, 0.1f, pel, pel, Matrix.CreateTranslation(0, hy + Shoulder + 0.04f, 0) * w, 0f, ank, foot, hand);
    }

    static void Body(MeshBuilder mb, CharacterLook L, Kit kit, float hipW, Matrix pel, Matrix u, Matrix? head, float mouth,
        Span<Vector3> ank, Span<Matrix> foot, Span<Vector3> hand)
    {
        // A missing look falls back to the colours of team 0, seed 0.
        L ??= CharacterLook.For(0, 0);
        for (int i = 0; i < 2; i++)
        {
            int side = i * 2 - 1;
            var hp = Vector3.Transform(new Vector3(side * hipW, 0, 0), pel);
            // Thigh and shin both use ShinLen, and the knee bends toward the pelvis's forward.
            var knee = Joint(hp, ank[i], ShinLen, ShinLen, pel.Forward);
            Limb(mb, hp, knee, 0.15f, L.Pants); Limb(mb, knee, ank[i], 0.12f, L.Pants);
            mb.AddBox(new Vector3(-0.055f, 0, -0.17f), new Vector3(0.055f, 0.1f, 0.06f), L.Boots, foot[i]);
            var sh = Vector3.Transform(new Vector3(side * 0.24f, Shoulder - 0.05f, 0), u);
            // Elbows bend down, back and outward on each side.
            var elbow = Joint(sh, hand[i], 0.29f, 0.28f, u.Down + u.Backward * 0.4f + u.Right * (side * 0.6f));
            Limb(mb, sh, elbow, 0.1f, L.Shirt); Limb(mb, elbow, hand[i], 0.085f, L.Shirt);
            mb.AddBox(hand[i] - new Vector3(0.04f), hand[i] + new Vector3(0.04f), L.Skin);
        }
        mb.AddBox(new Vector3(-0.17f, -0.08f, -0.1f), new Vector3(0.17f, 0.14f, 0.1f), L.Pants, pel);
        mb.AddBox(new Vector3(-0.19f, 0.1f, -0.11f), new Vector3(0.19f, Shoulder + 0.02f, 0.11f), L.Shirt, u);
        // Without a kit every level reads 0. The pack grows with its level: 0.07 taller and 0.04
        // deeper per level.
        int v = kit?.Vest ?? 0, pk = kit?.Pack ?? 0, hl = kit?.Helmet ?? 0;
        if (v > 0) mb.AddBox(new Vector3(-0.21f, 0.2f, -0.135f), new Vector3(0.21f, Shoulder - 0.04f, 0.135f), KitCol[Math.Min(v, 3)], u);
        if (pk > 0) mb.AddBox(new Vector3(-0.15f, 0.16f, 0.11f), new Vector3(0.15f, 0.3f + 0.07f * pk, 0.2f + 0.04f * pk), PackCol, u);
        // With no head frame, it stops before the neck and face.
        if (head is not Matrix h) return;
        mb.AddBox(new Vector3(-0.045f, -0.02f, -0.045f), new Vector3(0.045f, 0.05f, 0.045f), L.Skin, h);     // neck
        mb.AddBox(new Vector3(-0.1f, 0.04f, -0.11f), new Vector3(0.1f, 0.28f, 0.1f), L.Skin, h);
        // A helmet replaces the hair box.
        if (hl > 0) mb.AddBox(new Vector3(-0.12f, 0.2f, -0.13f), new Vector3(0.12f, 0.33f, 0.12f), KitCol[Math.Min(hl, 3)], h);
        else mb.AddBox(new Vector3(-0.105f, 0.24f, -0.09f), new Vector3(0.105f, 0.3f, 0.105f), L.Hair, h);
        mb.AddBox(new Vector3(-0.07f, 0.16f, -0.115f), new Vector3(-0.03f, 0.19f, -0.105f), Eye, h);
        mb.AddBox(new Vector3(0.03f, 0.16f, -0.115f), new Vector3(0.07f, 0.19f, -0.105f), Eye, h);
        // The mouth box grows downward by up to 0.04 as mouth goes from 0 to 1.
        mb.AddBox(new Vector3(-0.035f, 0.085f - 0.04f * mouth, -0.115f), new Vector3(0.035f, 0.095f, -0.105f), Eye, h);
    }

    /// <summary>The middle joint of a two-bone limb from a to c, bent toward <paramref name="bend"/>.</summary>
    static Vector3 Joint(Vector3 a, Vector3 c, float l1, float l2, Vector3 bend)
    {
        var d = c - a; float len = d.Length();
        // When the ends coincide, the joint is placed l1 along the bend direction.
        if (len < 1e-4f) return a + Vector3.Normalize(bend) * l1;
        // The reach is clamped just short of full length so the square root below stays real.
        d /= len; len = MathF.Min(len, l1 + l2 - 1e-3f);
        // x is how far the joint projects along a→c and h its sideways offset. For equal legs of
        // 0.3775 and len 0.6: x=0.3 and h=√(0.1425−0.09) ≈ 0.229.
        float x = (l1 * l1 - l2 * l2 + len * len) / (2f * len), h = MathF.Sqrt(MathF.Max(0f, l1 * l1 - x * x));
        // The bend is projected off the limb axis; a bend parallel to the limb leaves the joint on
        // the straight line.
        var n = bend - d * Vector3.Dot(bend, d);
        return a + d * x + (n.LengthSquared() < 1e-6f ? Vector3.Zero : Vector3.Normalize(n) * h);
    }

    /// <summary>A box of width w from a to b.</summary>
    static void Limb(MeshBuilder mb, Vector3 a, Vector3 b, float w, Color c)
    {
        var f = b - a; float len = f.Length();
        // Zero-length limbs add nothing.
        if (len < 1e-4f) return;
        f /= len;
        // Builds a frame with Z along the limb; the helper axis switches to X near vertical so the
        // cross product does not vanish.
        var r = Vector3.Normalize(Vector3.Cross(MathF.Abs(f.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY, f));
        var up = Vector3.Cross(f, r);
        mb.AddBox(new Vector3(-w / 2, -w / 2, 0), new Vector3(w / 2, w / 2, len), c,
            new Matrix(r.X, r.Y, r.Z, 0, up.X, up.Y, up.Z, 0, f.X, f.Y, f.Z, 0, a.X, a.Y, a.Z, 1));
    }
}

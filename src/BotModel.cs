using System;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>
/// Per-bot clip-free animation. Drives the SAME Rig the third-person view uses
/// (transforms in world space around bot.Pos+{shift,base}; body built hip-origin then translated),
/// advanced once per bot's AnimTime per sim frame in Bot.Animate(). Root bone == the capsule position.
/// </summary>
public static partial class BotModel
{
    /// <summary>
    /// Step order matters. Pelvis yaw is settled before the feet because the foot targets and plant
    /// yaw read it. Foot outputs are written before the pelvis height because the reach test reads
    /// OutPos and OutNormal.
    /// </summary>
    internal static void AdvanceRig(Bot b)   // ticked inside Bot.Animate so rewound sim time replays the same pose
    {
        var K = b.Rig;
        // Resets instead of blending when the rig has no time yet, when more than 0.25 s of anim
        // time was skipped, when time ran backwards, or when the capsule moved more than 1.5 m
        // since the last tick (4 * 0.75 * 0.75 = 2.25 is that distance squared).
        bool reset = float.IsNaN(K.Time) || b.AnimTime - K.Time > 0.25f || b.AnimTime < K.Time
                   || Vector3.DistanceSquared(K.Root, b.Pos) > 4f * 0.75f * 0.75f;
        if (reset) { ResetRig(b); return; }
        float dt = b.AnimTime - K.Time;
        // Runs after the reset test, so a repeated AnimTime changes nothing; it also keeps the
        // divisions by dt below from seeing zero.
        if (dt <= 0f) return;
        K.Time = b.AnimTime;

        AnimProfile P = AnimLibrary.For(b.Gun);
        float aimK = b.AimAmount, crouchK = b.CrouchAmount;

        Vector3 disp = b.Pos - K.Root; K.Root = b.Pos;
        // Frame-rate independent smoothing: 1 - exp(-dt*k) is the blend for this dt. At 60 Hz with
        // k = 10 that is about 0.15 per frame.
        var ve0 = K.Vel; K.Vel += (new Vector3(disp.X, 0, disp.Z) / dt - K.Vel) * (1f - MathF.Exp(-dt * 10f));
        // Acceleration is the filtered velocity change divided by dt, so it relies on the dt > 0
        // guard above.
        K.Accel += ((K.Vel - ve0) / dt - K.Accel) * (1f - MathF.Exp(-dt * 3f));
        K.RootVY += (disp.Y / dt - K.RootVY) * (1f - MathF.Exp(-dt * 6));
        float speed = new Vector2(K.Vel.X, K.Vel.Z).Length();
        float s = MathHelper.Clamp(speed / 2.5f, 0f, 1.4f);
        K.SmallWalk += ((speed > 0.6f ? 1f : 0f) - K.SmallWalk) * (1f - MathF.Exp(-dt * 3.5f));   // walk-in stronger arm swing
        K.CarryK += (Carry(b) - K.CarryK) * (1f - MathF.Exp(-dt * 5f));   // gun style eases over ~0.2 s

        // ===== head: critically-damped tracking of aim direction =====
        Spring(ref K.AimYaw, ref K.AimYawV, K.AimYaw + MathHelper.WrapAngle(b.Yaw - K.AimYaw), 6f, 1f, dt);
        K.AimYaw = MathHelper.WrapAngle(K.AimYaw);
        Spring(ref K.AimPitch, ref K.AimPitchV, b.AimPitch, 6f, 1f, dt);

        // ---------- airborne ----------
        bool air = b.InAir;
        if (air)
        {
            if (!K.WasAir) { K.AirTime = 0f; K.Jumped = b.VelY > 1f; K.Lead = MathF.Sin(K.Phase * MathHelper.TwoPi) > 0 ? 0 : 1; }
            K.AirTime += dt; K.AirVY = b.VelY;
        }
        else if (K.WasAir)
        {
            // two FOOT impacts at touchdown; impact force scales with fall distance
            float fall = MathHelper.Clamp(-K.AirVY, 0f, 24f);
            float softFall = Math.Min(fall, 14f);
            K.PelvisVY = -0.6f * softFall;
            K.Land = Math.Max(K.Land, FallTune.LandFlex * softFall + FallTune.LandFlexBig * (fall - softFall));
            K.LeanV += 0.1f * softFall + 0.05f * (fall - softFall);
            // Both feet are parked at their standing home on touchdown with swing cleared, so no
            // in-air pose survives into ground stepping.
            for (int i = 0; i < 2; i++)
            {
                ref var F = ref K.Feet[i];
                F.Pos = Home(b, K, P, i == 0 ? -1 : 1, 0f);
                F.Normal = GroundNormal(F.Pos, b.Pos.Y); F.Swing = false;
                K.FootGround[i] = F.Pos.Y;
            }
            K.SinceStep = 0f;
        }
        K.WasAir = air;
        K.Land *= MathF.Exp(-dt * (K.Land > 0.3f ? FallTune.LandRecoverBig : FallTune.LandRecover));
        K.AirBlend += ((air ? 1f : 0f) - K.AirBlend) * (1f - MathF.Exp(-dt * (air ? 14f : 30f)));


        float twistTarget = K.AimYaw + Twist(b, P);
        if (speed > 0.4f)
        {
            // move-behind-aim turn: pelvis leads towards the velocity direction, sidestep-limited
            float a = MathHelper.WrapAngle(MathF.Atan2(-K.Vel.X, -K.Vel.Z) - K.AimYaw);
            // Folds the heading into ±90° of aim, so backpedalling turns the pelvis toward the
            // reversed direction instead of around. Moving straight back gives a = π, which folds
            // to 0.
            if (a > MathHelper.PiOver2) a -= MathHelper.Pi; else if (a < -MathHelper.PiOver2) a += MathHelper.Pi;
            float goal = twistTarget + MathHelper.Clamp(a * 0.55f, -0.75f, 0.75f);
            K.PelvisYaw += MathHelper.WrapAngle(goal - K.PelvisYaw) * (1f - MathF.Exp(-dt * 6f));
            K.Turning = false;
        }
        else
        {
            float d = MathHelper.WrapAngle(twistTarget - K.PelvisYaw);
            // Hysteresis: an idle turn starts only past 0.5 rad of error and stops below 0.06 rad,
            // so small aim jitter never shuffles the pelvis.
            if (Math.Abs(d) > 0.5f) K.Turning = true;
            if (K.Turning) { K.PelvisYaw += d * (1f - MathF.Exp(-dt * 7f)); if (Math.Abs(d) < 0.06f) K.Turning = false; }
        }
        float tw = MathHelper.WrapAngle(K.PelvisYaw - twistTarget);
        // Hard limit: the pelvis never ends more than 0.9 rad from the twist target, whatever the
        // smoothing did.
        if (Math.Abs(tw) > 0.9f) K.PelvisYaw = twistTarget + Math.Sign(tw) * 0.9f;
        K.PelvisYaw = MathHelper.WrapAngle(K.PelvisYaw);
        Vector3 fwd = new(-MathF.Sin(K.PelvisYaw), 0, -MathF.Cos(K.PelvisYaw));
        Vector3 lat = new(MathF.Cos(K.PelvisYaw), 0, -MathF.Sin(K.PelvisYaw));

        // ---------- ground: gait phase + two feet ----------
        float stepTime = StepTime(b, speed);
        Vector3 hipL = Home(b, K, P, -1, speed), hipR = Home(b, K, P, 1, speed);
        K.SinceStep += dt;
        // release + ground track: feet stay world-parked, lift AND plant from where each foot IS
        // (so the swing never drags or jumps), and the centre softens to the world meanwhile.
        for (int i = 0; i < 2; i++)
        {
            ref var F = ref K.Feet[i];
            if (!F.Swing) continue;
            int side = i == 0 ? -1 : 1;
            // The step rate uses the shorter of the planned duration and StepTime, so a faster
            // gait can shorten a step already under way.
            F.T += dt / Math.Min(F.Dur, stepTime);
            if (F.T < 0.75f) { F.To = i == 0 ? hipL : hipR; F.ToYaw = K.PelvisYaw + side * 0.1f; }   // re-target until near plant
            if (F.T >= 1f) { F.Swing = false; F.Pos = F.To; F.Yaw = F.ToYaw; F.Normal = GroundNormal(F.To, b.Pos.Y); K.Last = i; K.SinceStep = 0f;
                K.PelvisVY -= 0.12f * s; K.LeanV += 0.1f * s; }   // footfall compliance -> pelvis settles, body dips
            else
            {
                float e = Smooth(F.T);
                Vector3 p = Vector3.Lerp(F.From, F.To, e);
                // Stepping up compresses the height curve by 1.8 so the foot rises early. Stepping
                // down holds the height until T = 0.3, then settles over the remaining 0.7.
                float hE = F.To.Y > F.From.Y ? Smooth(F.T * 1.8f) : Smooth((F.T - 0.3f) / 0.7f);   // stairs: rise first, settle late
                p.Y = MathHelper.Lerp(F.From.Y, F.To.Y, hE) + MathF.Sin(MathF.PI * F.T) * F.Lift;
                F.Pos = p;
                F.Yaw = F.FromYaw + MathHelper.WrapAngle(F.ToYaw - F.FromYaw) * e;
                F.Normal = Vector3.Normalize(Vector3.Lerp(F.FromN, Vector3.Up, MathF.Sin(MathF.PI * F.T)));
            }
        }
        // gait phase in [-1,1]: drives the hip sway and arm swing (negative while a left step is in progress)
        float gait = K.Gait;
        // The swing with the lower T drives gait, negative for foot 0 and positive for foot 1.
        // With no swing and little speed, gait decays toward zero.
        if (K.Feet[0].Swing && (!K.Feet[1].Swing || K.Feet[0].T < K.Feet[1].T)) gait = -MathF.Cos(MathF.PI * K.Feet[0].T);
        else if (K.Feet[1].Swing) gait = MathF.Cos(MathF.PI * K.Feet[1].T);
        else if (speed < 0.3f) gait *= 1f - Math.Min(1f, dt * 3f);
        int plant = -1; float pScore = 0f;
        // Plants are chosen only on the ground and while MoveBlend < 0.1; otherwise the procedural
        // cycle owns the feet.
        for (int i = 0; i < 2 && K.MoveBlend < 0.1f && !air; i++)   // no plant while centre lock is active (start/stop)
        {
            ref var F = ref K.Feet[i]; if (F.Swing) continue;      // a swinging foot is already stepping
            ref var Sw = ref K.Feet[1 - i];
            int side = i == 0 ? -1 : 1; Vector3 own = i == 0 ? hipL : hipR;
            float d = new Vector2(F.Pos.X - own.X, F.Pos.Z - own.Z).Length();                       // near where it normally stands
            bool dirty = new Vector2(F.Pos.X - b.Pos.X, F.Pos.Z - b.Pos.Z).Length() > 0.55f;         // stranded beside the body
            if (Sw.Swing && !dirty) continue;                      // teammate swings, we're clean: defer
            float yr = Math.Abs(MathHelper.WrapAngle(F.Yaw - (K.PelvisYaw + side * 0.1f)));       // yawed away from its forward pose
            // The drift tolerance tightens from 0.16 to 0.07 m once 0.35 s have passed since the
            // last step, so standing feet tidy up late but precisely.
            float dz = K.SinceStep > 0.35f ? 0.07f : 0.16f;
            bool bad = Math.Abs(F.Pos.Y - b.Pos.Y) > 0.45f || d > 1.4f;
            if (d < dz && yr < 0.45f && !bad) continue;
            // Example: drift 0.14 with dz 0.07 and yaw error 0.2 scores 2.2, and any bad foot adds
            // 10. The highest score wins, and a score of 0 never plants.
            float score = d / dz + yr + (bad ? 10f : 0f);          // worst of (drift, yaw, badness)
            if (i == K.Last) score *= 0.6f;                        // prefer the foot that didn't step last
            if (score > pScore) { pScore = score; plant = i; }
        }
        if (plant >= 0)
        {
            ref var F = ref K.Feet[plant]; Vector3 p = plant == 0 ? hipL : hipR;
            F.From = F.Pos; F.FromYaw = F.Yaw; F.FromN = F.Normal; F.To = p; F.ToYaw = K.PelvisYaw + (plant == 0 ? -0.1f : 0.1f);
            F.Stride = new Vector2(p.X - F.Pos.X, p.Z - F.Pos.Z).Length(); F.Dur = 0.24f;
            // Example: a 0.3 m stride rising 0.1 m lifts 0.04 + 0.045 + 0.05 = 0.135 m at
            // mid-swing. The stride share caps at 0.06.
            F.Lift = 0.04f + Math.Min(0.06f, F.Stride * 0.15f) + MathF.Max(0f, p.Y - F.Pos.Y) * 0.5f;
            F.T = 0f; F.Swing = true;
        }
        float mvTgt = speed > 0.35f ? 1f : 0f;                       // ground: home-target vs gait lock
        K.MoveBlend += (mvTgt - K.MoveBlend) * (1f - MathF.Exp(-dt * (mvTgt > K.MoveBlend ? 8f : 5f)));   // start fade-in fast (one swing), linger to settle
        // one gait for walk and run: stance sweeps back at nearly the root's speed, a low fast
        // arc carries the foot over a straight-line touchdown — stride tracks speed, cadence eases up.
        float wr = Smooth((speed - 1.9f) / 1.1f);
        float cadence = MathHelper.Lerp(0.75f + 0.38f * speed, 1.25f + 0.12f * speed, wr) * (1f - 0.15f * crouchK);
        float duty = MathHelper.Lerp(0.62f, 0.28f, wr);
        // Phase advances only while moving and wraps into [0,1), so a stop freezes the cycle where
        // it was.
        if (speed > 0.05f) K.Phase = (K.Phase + cadence * dt) % 1f;
        Vector3 ft = speed > 0.05f ? new Vector3(K.Vel.X, 0f, K.Vel.Z) / speed : fwd;
        float vSpdFwd = Vector3.Dot(ft, fwd);
        // Stance sweep length is the distance the body covers during stance: speed * duty /
        // cadence. With wr = 0 at 1 m/s, cadence 1.13 and duty 0.62 give about 0.55 m. Pure
        // sideways motion shortens it by 35%.
        float aStr = speed * duty / cadence * (1f - 0.35f * Math.Abs(Vector3.Dot(ft, lat)));   // planted-foot slip per legwork
        float reachZ = MathHelper.Lerp(0.1f, 0.18f + 0.02f * speed, wr) * MathHelper.Clamp(speed / 1.2f, 0f, 1f) * (1f - 0.4f * crouchK);
        float halfW = P.HipWidth + 0.01f - 0.03f * wr + 0.06f * crouchK;
        float gAmt = MathHelper.Clamp(speed / 1.5f, 0f, 1f);

        for (int i = 0; i < 2; i++)
        {
            int side = i == 0 ? -1 : 1;
            float legPh = (K.Phase + (i == 0 ? 0.5f : 0f)) % 1f;        // foot 1 at 0; foot 0 half a cycle later
            float p, hump, v;
            if (legPh < duty)                                            // stance: same shape as walking, top out front
            {
                float u = legPh / duty;
                p = aStr * (0.5f - u);                                   // planted: sweeps back under the body
                hump = 0f;
                v = u > 0.65f ? -0.55f * (u - 0.65f) / 0.35f * (1f - 0.5f * wr) : 0f;
                // The stored phase was still in swing last tick, so stance begins now. This is the
                // one tick that samples a fresh ground normal and adds the landing dip.
                if (K.CyclePh[i] >= duty)                                  // just planted: new anchor + walking landing
                {
                    K.CycleNormal[i] = GroundNormal(b.Pos + lat * (side * halfW) + ft * p, b.Pos.Y);
                    K.PelvisVY -= 0.07f * gAmt * K.MoveBlend; K.LeanV += 0.04f * gAmt * K.MoveBlend;   // shock in / recover through the cycle
                }
            }
            else                                                         // swing: unwind back to the line, forward arc
            {
                float e = (legPh - duty) / (1f - duty);
                // Cycloid: t2 runs 0→1 with zero slope at both ends, so the foot leaves and lands
                // with no speed jump.
                float t2 = e - MathF.Sin(MathF.Tau * e) / MathF.Tau;                                       // cycloid over-step: speed control, not tiptoe
                p = aStr * (-0.5f + t2);
                hump = reachZ * MathF.Sin(MathF.PI * MathF.Pow(e, 0.75f));
                float endV = MathHelper.Lerp(0.25f, 0.05f, wr);
                // Quadratic Bezier in e: pitch goes from -0.6 through a control of -0.15 to endV
                // at touchdown.
                v = (1f - e) * (1f - e) * -0.6f + 2f * e * (1f - e) * -0.15f + e * e * endV;
            }
            K.CyclePh[i] = legPh;
            v *= vSpdFwd * gAmt;                                         // world-stand: clips don't rotate with movement
            if (v < 0f) hump += 0.13f * MathF.Sin(-v) * (legPh < duty ? 1f : 1f - Smooth((legPh - duty) / (1f - duty) * 3f));

            Vector3 p0 = b.Pos + lat * (side * halfW) + ft * (p - 0.12f * wr * gAmt * Math.Max(0f, vSpdFwd));
            float srf = GroundY(p0, b.Pos.Y);                            // stairs carved into floors read as floor
            if (K.MoveBlend <= 0.001f) K.FootGround[i] = srf;            // (re)anchor while world-stand; further changes lag
            // FootGround chases the surface at rate 20 but never strays more than 0.1 m from it,
            // so step edges lag without the foot sinking or floating.
            K.FootGround[i] = MathHelper.Clamp(K.FootGround[i] + (srf - K.FootGround[i]) * (1f - MathF.Exp(-dt * 20f)), srf - 0.1f, srf + 0.1f);
            p0.Y = K.FootGround[i] + hump;
            // The foot normal is fully Up once hump reaches 1/6 m, about 0.17.
            Vector3 pn = Vector3.Normalize(Vector3.Lerp(K.CycleNormal[i], Vector3.Up, MathHelper.Clamp(hump * 6, 0, 1)));
            float pYaw = K.PelvisYaw + side * 0.1f;
            ref var Q = ref K.Feet[i];
            float wp = 0f;
            if (Q.Swing) { float k = MathHelper.Clamp(Q.Stride / 0.4f, 0.3f, 1f); wp = Q.T < 0.5f ? -0.5f * MathF.Sin(MathF.PI * Q.T * 2) * k : 0.3f * MathF.Sin(MathF.PI * (Q.T - 0.5f) * 2) * k; }
            float lr = K.MoveBlend;
            K.OutPos[i] = Vector3.Lerp(Q.Pos, p0, lr); K.OutNormal[i] = Vector3.Normalize(Vector3.Lerp(Q.Normal, pn, lr));
            K.OutYaw[i] = Q.Yaw + MathHelper.WrapAngle(pYaw - Q.Yaw) * lr;
            K.OutPitch[i] = MathHelper.Lerp(wp, v, lr);
            // Once the cycle dominates, the parked foot state is overwritten with the cycle
            // result, so fading back to stepping starts from where the foot is drawn.
            if (lr > 0.9f) { Q.Swing = false; Q.Pos = new Vector3(p0.X, K.FootGround[i], p0.Z); Q.Normal = K.CycleNormal[i]; Q.Yaw = pYaw; }
        }

        float walkPh = K.Phase * MathF.Tau;
        float swayAmt = 1f - 0.4f * wr;
        float cycBob = MathHelper.Lerp(-0.01f * MathF.Cos(2 * walkPh), -0.03f * MathF.Cos(2 * (walkPh - duty * MathF.PI)), wr) * gAmt;
        float cycSway = 0.05f * swayAmt * MathF.Sin(walkPh) * gAmt;
        float cycRoll = 0.025f * (1f - 0.6f * wr) * MathF.Sin(walkPh) * gAmt;
        K.CycleYaw = MathHelper.Lerp(0.07f, 0.1f, wr) * MathF.Cos(walkPh) * gAmt * K.MoveBlend;
        K.CycleCounter = -1.3f * K.CycleYaw;
        K.Gait = MathHelper.Lerp(gait, -MathF.Cos(walkPh - 0.25f), K.MoveBlend);

        // pelvis target: blend of the planted feet heights and the capsule height
        var F0 = K.Feet[0]; var F1 = K.Feet[1];
        // Both pelvis references sit 35% of the way from the lower foot to the higher one, then
        // take 35% from the capsule height.
        float planted = MathHelper.Lerp(Math.Min(F0.Pos.Y, F1.Pos.Y), Math.Max(F0.Pos.Y, F1.Pos.Y), 0.35f);
        float plantedGround = MathHelper.Lerp(Math.Min(K.FootGround[0], K.FootGround[1]), Math.Max(K.FootGround[0], K.FootGround[1]), 0.35f);
        float bt = MathHelper.Lerp(MathHelper.Lerp(planted, plantedGround, K.MoveBlend), b.Pos.Y, 0.35f);
        K.BaseY += (bt - K.BaseY) * (1f - MathF.Exp(-dt * 8f));
        float swAmt = F0.Swing ? MathF.Sin(MathF.PI * F0.T) : F1.Swing ? MathF.Sin(MathF.PI * F1.T) : 0f;
        float pelBob = MathHelper.Lerp(-P.HipBob * (1f - swAmt) * (F0.Swing || F1.Swing ? 1f : 0f), cycBob, K.MoveBlend);
        float bend = crouchK > 0.01f ? LegBend(b, P) : MathHelper.Lerp(LegBend(b, P), 0.04f, wr * K.MoveBlend);
        float want = bt + HipHeight(bend) + pelBob - K.Land;
        float reach = float.MaxValue;
        for (int i = 0; i < 2; i++)   // common standing height: both feet reach the hip, the far one shortest
        {
            Vector3 hip = new(b.Pos.X + K.Shift.X, 0f, b.Pos.Z + K.Shift.Y);
            hip += lat * ((i == 0 ? -1 : 1) * P.HipWidth);
            Vector3 ank = K.OutPos[i] + K.OutNormal[i] * AnkleHeight;
            float dh = new Vector2(ank.X - hip.X, ank.Z - hip.Z).Length();
            // Pythagoras on the hip-to-ankle offset: vertical room left after the horizontal
            // distance dh. The 0.01 floor keeps the square root defined when a foot is far out.
            reach = Math.Min(reach, ank.Y + MathF.Sqrt(MathF.Max(0.01f, 0.57002497f - dh * dh)));
        }
        // Reach may lower the target by at most 0.12 below want.
        reach = Math.Max(reach, want - 0.12f);   // grounded feet lengthen the stance (slopes); no stance pull-up on steps
        Spring(ref K.PelvisY, ref K.PelvisVY, Math.Min(want, reach), 3.8f, 0.7f, dt);
        if (air)   // airborne: pose toward the falling endpose, pelvis drifts down at the body's speed
        {
            float aerial = b.Pos.Y + MathHelper.Lerp(HipHeight(0.08f), 0.3f, b.Vault);
            K.PelvisY = MathHelper.Lerp(K.PelvisY, aerial, K.AirBlend); K.PelvisVY = MathHelper.Lerp(K.PelvisVY, b.VelY, K.AirBlend);
            K.BaseY = MathHelper.Lerp(K.BaseY, b.Pos.Y, K.AirBlend);
        }
        else
        {
            // Clamping the pelvis to reach also removes upward velocity, so the spring does not
            // push back into the limit next tick.
            if (K.PelvisY > reach) { K.PelvisY = reach; K.PelvisVY = Math.Min(K.PelvisVY, 0f); }
            float floor = bt + HipHeight(1.33f);
            if (K.PelvisY < floor) { K.PelvisY = floor; K.PelvisVY = Math.Max(K.PelvisVY, 0f); }   // pelvis never sinks below the deepest-bend hip height
        }

        // ---------- airborne overlay: fire-ready stance, leading leg unfolds with up-velocity ----------
        if (K.AirBlend > 0.001f)
        {
            float ak = K.AirBlend;
            // hop (small takeoff) keeps mid-air bend to stay clear of wide asymmetric obstacles; full jump uncoils.
            float legPhi = K.AirVY > 0f ? MathHelper.Lerp(1f, 0.25f, Smooth(K.AirTime / 0.22f)) : MathHelper.Lerp(K.Jumped ? 0.25f : 0.6f, 0.7f, Smooth(-K.AirVY / 5f));
            legPhi = MathHelper.Lerp(legPhi, 0.05f, b.Vault);
            Vector3 pel = new(b.Pos.X + K.Shift.X, K.PelvisY, b.Pos.Z + K.Shift.Y);
            Vector3 fd = speed > 0.3f ? new Vector3(K.Vel.X, 0, K.Vel.Z) / speed : fwd;
            float sp = MathHelper.Clamp(speed / 3f, 0f, 1f);
            for (int i = 0; i < 2; i++)
            {
                int side = i == 0 ? -1 : 1;
                Vector3 hip = pel + lat * (side * P.HipWidth);
                float shin = MathHelper.Lerp(ShinLen, 0.735f, legPhi);
                float stepZ = (i == K.Lead ? 0.18f : -0.16f) * sp * (1f - 0.5f * legPhi) - 0.07f * (1f - legPhi) * (1f - sp);
                // Keeping stepZ within 80% of the shin keeps the vertical square root below
                // positive.
                stepZ = MathHelper.Clamp(stepZ, -shin * 0.8f, shin * 0.8f);
                Vector3 ankle = hip + fd * stepZ + Vector3.Down * MathF.Sqrt(shin * shin - stepZ * stepZ);
                ankle += (lat * 0.3f + fd * 0.08f + Vector3.Up * AnkleHeight) * b.Vault;   // knee clears the top edge mid-vault
                if (!air) ankle.Y = Math.Max(ankle.Y, K.Feet[i].Pos.Y + AnkleHeight);         // never below where that foot stands: no dive through steps
                float aPitch = K.AirVY > 0f ? -0.7f * (1f - Smooth(K.AirTime / 0.3f)) - 0.25f : -0.3f + 0.18f * legPhi;
                K.OutPos[i] = Vector3.Lerp(K.OutPos[i], ankle - Vector3.Up * AnkleHeight, ak);
                K.OutNormal[i] = Vector3.Normalize(Vector3.Lerp(K.OutNormal[i], Vector3.Up, ak));
                K.OutPitch[i] = MathHelper.Lerp(K.OutPitch[i], aPitch, ak);
            }
        }

        // chest sway: the required lateral skeleton shift is exactly where the feet are relative to the body
        float cyc = MathHelper.Clamp(Vector3.Dot((F0.Swing && !F1.Swing ? F1.Pos : F1.Swing && !F0.Swing ? F0.Pos : (F0.Pos + F1.Pos) * 0.5f) - b.Pos, lat) * 0.4f, -0.07f, 0.07f);
        // The idle sway fades out fully once s reaches 1, which is 2.5 m/s.
        cyc += 0.022f * MathF.Sin(b.AnimTime * 0.45f + b.Seed) * (1f - MathHelper.Clamp(s, 0f, 1f));
        cyc = MathHelper.Lerp(cyc, cycRoll, K.MoveBlend);
        Vector3 shift = lat * cyc - fwd * (0.07f * crouchK);
        Spring(ref K.Shift, ref K.ShiftV, new Vector2(shift.X, shift.Z), 3f, 0.8f, dt);

        // ---------- gait roll: cross-support dip ----------
        float rollTgt = 0f;   // counterweight; the body roll's stance dip feeds back cross-support for free
        if (F0.Swing) rollTgt += 0.06f * MathF.Sin(MathF.PI * F0.T);
        if (F1.Swing) rollTgt -= 0.06f * MathF.Sin(MathF.PI * F1.T);
        if (!F0.Swing && !F1.Swing) rollTgt += MathHelper.Clamp((F1.Pos.Y - F0.Pos.Y) * 1.2f, -0.15f, 0.15f);
        rollTgt = MathHelper.Lerp(rollTgt, cycSway, K.MoveBlend);
        K.Roll += (rollTgt - K.Roll) * (1f - MathF.Exp(-dt * 12f));

        // ---------- lean: motion — body forward speed, aim share of lateral — smoothed; RAW pitch ----------
        Vector3 fwdA = new(-MathF.Sin(K.AimYaw), 0, -MathF.Cos(K.AimYaw));   // aim direction
        Vector3 latA = new(MathF.Cos(K.AimYaw), 0, -MathF.Sin(K.AimYaw));
        float runStyle = b.RunAmount * MathHelper.Clamp(s, 0f, 1f);   // run style scales with ground speed
        // Dividing by at least 1 keeps slow vertical motion from pitching the body hard. The term
        // is dropped while airborne.
        float airPitch = MathHelper.Clamp(K.RootVY / MathF.Max(speed, 1f), -0.6f, 0.6f) * (1f - K.AirBlend);   // rise forward, fall back
        float bwd = speed > 0.3f ? Vector3.Dot(K.Vel / speed, fwdA) : 0f;                                      // +1 running along aim, -1 backpedaling
        float strafe = speed * (bwd > 0f ? 0.028f * bwd : 0.012f * bwd);                   // moving along aim leans forward, backpedaling leans back
        float leanFwd = P.LeanWalk * MathHelper.Clamp(s, 0f, 1f) * Math.Max(0f, bwd) + P.LeanRun * runStyle + strafe + P.LeanCrouch * crouchK + CrouchWalkLean * crouchK * CrouchMove(b) + P.LeanAim * aimK
                      + MathHelper.Clamp(0.03f * Vector3.Dot(K.Accel, fwdA), -0.12f, 0.12f)
                      + 0.25f * airPitch + 0.42f * b.ActionAmount + 0.12f * K.AirBlend;
        float leanSid = MathHelper.Clamp(-0.03f * Vector3.Dot(K.Accel, latA), -0.1f, 0.1f) + 0.05f * K.AimYawV * MathHelper.Clamp(speed, 0f, 4f)
                      - MathHelper.Clamp(0.03f * Vector3.Dot(K.Vel, latA), -0.12f, 0.12f);
        // The forward lean target is limited to -0.35..0.75 and the side lean to ±0.3 before the
        // springs.
        Spring(ref K.Lean, ref K.LeanV, MathHelper.Clamp(leanFwd, -0.35f, 0.75f), 2.2f, 0.45f, dt);
        Spring(ref K.Side, ref K.SideV, MathHelper.Clamp(leanSid, -0.3f, 0.3f), 2.2f, 0.45f, dt);
        if (b.Vault > 0f)   // a vault overpowers all locomotion lean: folded over, shoulder down, head and gun look up
        {
            K.Lean = MathHelper.Lerp(K.Lean, 0.7f, b.Vault);
            K.Side = MathHelper.Lerp(K.Side, 0.32f, b.Vault);
        }
        // ---------- look: spring toward aimed direction, relative to the body ----------
        float lookT = 0f;   // body-relative target
        if (speed > 0.5f)
        {
            float a = MathHelper.WrapAngle(MathF.Atan2(-K.Vel.X, -K.Vel.Z) - K.AimYaw);
            if (Math.Abs(a) < MathHelper.PiOver2) lookT = MathHelper.Clamp(a, -0.6f, 0.6f) * 0.6f;   // sidestepping leads the turn
        }
        else
        {
            // idle micro-behaviors: overlapping slow sine pairs at Seed-offset frequencies = occasional
            // visible glances that never read as mechanical — breath before any scan, never on the move
            lookT = 0.35f * MathF.Sin(b.AnimTime * 0.31f + b.Seed * 1.7f) * MathF.Max(0f, MathF.Sin(b.AnimTime * 0.13f + b.Seed));
        }
        // A NaN LookYaw means no investigate target, and the motion or idle glance is kept.
        if (!float.IsNaN(b.LookYaw))
            lookT = MathHelper.Clamp(MathHelper.WrapAngle(b.LookYaw - K.AimYaw), -1.1f, 1.1f);   // investigate: track the noise on the swivel
        lookT *= 1f - aimK;   // aiming absorbs the glance
        Spring(ref K.Look, ref K.LookV, lookT, 2.5f, 0.6f, dt);

        // chest holds rotation like every other bone: a critically-damped follower of the skin
        // offset the Spine pivot produces, started on free rails (no snap from where it sat)
        Vector3 pelvis = new(b.Pos.X + K.Shift.X, K.PelvisY, b.Pos.Z + K.Shift.Y);
        Vector3 spSkin = Vector3.Transform(new Vector3(0, Shoulder, 0), RigUpper(b, K, P, pelvis, out Matrix _)) - new Vector3(b.Pos.X, K.BaseY, b.Pos.Z);
        Spring(ref K.ChestOff, ref K.ChestOffV, spSkin, MathHelper.Lerp(7f, 3.5f, aimK), 1f, dt);
        Vector3 miss = K.ChestOff - spSkin;   // clamp AFTER the spring: a hard overwrite would zero the velocity against the wall
        // ChestOff stays within 0.12 of the skin offset; only the position moves, and the spring
        // velocity is left as it was.
        if (miss.LengthSquared() > 0.12f * 0.12f) K.ChestOff = spSkin + Vector3.Normalize(miss) * 0.12f;
    }
}

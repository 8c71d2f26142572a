/*
 * Runs one AI soldier per frame and takes its hits. Update counts down timers, finishes or starts
 * reloads, and every few tenths of a second uses Spot and Sees to choose the nearest visible
 * enemy. With an enemy it turns, closes in or strafes, then throws or shoots; without one it roams
 * a nav path. Every live path ends in Move for collision and gravity and Animate for the rig.
 * Damage can leave the soldier downed with a bleed-out timer or kill it. Dead then hands one
 * Ragdoll to the context and waits for the match to allow a respawn.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>A soldier run by the AI (or posed by Game1 as the player's rider body), with what the body model reads.</summary>
public class Bot
{
    /// <summary>
    /// Speeds are world units per second and TurnRate is radians per second. RespawnDelay and
    /// Reaction are seconds; Reaction is the least wait before the first shot after an enemy is
    /// newly spotted.
    /// </summary>
    public const float SightRange = 80f, WalkSpeed = 2.2f, RunSpeed = 4.5f, TurnRate = 5f, RespawnDelay = 5f, Reaction = 0.4f;
    public Vector3 Pos, SeatHandL, SeatHandR;
    /// <summary>
    /// RunAmount, AimAmount and CrouchAmount are 0–1 blends eased in Update. ActionAmount jumps to
    /// 1 on a throw and fades at 2 per second. Reload climbs from just above 0 to 1 over
    /// Gun.ReloadTime, and 0 means idle.
    /// </summary>
    public float Yaw, AimPitch, AnimTime, VelY, Vault, RunAmount, AimAmount, CrouchAmount, ActionAmount, LookYaw = float.NaN,
        Mouth, MouthHold, MouthTarget, Seat, SeatLook, Reload, Health = 100f, Down, Revive;
    /// <summary>
    /// SeatHands puts the hands on SeatHandL/SeatHandR and leaves the gun undrawn in the build.
    /// HideHead drops the neck and face boxes.
    /// </summary>
    public bool Alive = true, InAir, SeatHands, HideHead;
    /// <summary>
    /// Spot skips a bot whose Air is nonzero, so other bots do not target it. Mag is the rounds
    /// left in the current magazine.
    /// </summary>
    public int Air, Team, Seed, Mag, Nades = 2;
    public Matrix SeatFrame = Matrix.Identity;
    public WeaponDef Gun;
    public GrenadeKind Nade = GrenadeKind.He;
    /// <summary>
    /// Dead replaces the rig with a fresh one on respawn; its NaN Time makes the body build reset
    /// it from the bot.
    /// </summary>
    public Rig Rig = new();
    public CharacterLook Look;
    public Kit Kit = new();

    /// <summary>
    /// Seeded from seed, so the bot's own random choices repeat for the same seed; Update swaps in
    /// ctx.Rng when the context supplies one.
    /// </summary>
    readonly Random _rng;
    readonly List<Vector3> _path = new();
    Bot _target;
    /// <summary>
    /// At most one of _player and _target is set, and Engaged is true when either is. _corpse marks
    /// a body not yet handed to ctx.Ragdolls. _hasSeen says _seen holds the enemy's last engaged
    /// position.
    /// </summary>
    bool _player, _corpse, _crouch, _hasSeen;
    int _pathIndex;
    /// <summary>
    /// _think is the time to the next Spot and _wait the pause before a new roam path. _strafe is
    /// the ±1 strafing side, and _stuck counts seconds of blocked movement.
    /// </summary>
    float _think, _fireCd, _nadeCd, _wait, _respawn, _strafe = 1f, _stuck;
    Vector3 _push, _seen;

    public Bot(Vector3 pos, float yaw, int team, WeaponDef gun, int seed)
    {
        // Starts with a full magazine, or 0 rounds when no gun is given.
        Pos = pos; Yaw = yaw; Team = team; Gun = gun; Seed = seed; Mag = gun?.MagSize ?? 0;
        Look = CharacterLook.For(team, seed);
        _rng = new Random(seed);
        // The first grenade is allowed 5 to 15 seconds after creation, spread by the seed.
        _nadeCd = 5f + 10f * (float)_rng.NextDouble();
    }

    /// <summary>
    /// Gives 1.8 standing and 1.3 fully crouched; the body box, eye and chest all follow it.
    /// </summary>
    public float Height => 1.8f - 0.5f * CrouchAmount;
    public Vector3 BodyMin => Pos - new Vector3(NavGrid.Radius, 0f, NavGrid.Radius);
    public Vector3 BodyMax => Pos + new Vector3(NavGrid.Radius, Height, NavGrid.Radius);
    /// <summary>Alive and not downed (Down: seconds left to bleed out).</summary>
    public bool Up => Alive && Down <= 0f;
    /// <summary>Where it sees and shoots from.</summary>
    public Vector3 Eye => Pos + Vector3.Up * (Height - 0.2f);
    /// <summary>
    /// Other bots aim at this point: 0.45 below the top, so 1.35 above the feet when standing.
    /// </summary>
    Vector3 Chest => Pos + Vector3.Up * (Height - 0.45f);
    bool Engaged => _player || _target != null;

    /// <summary>A hit in a zone (0 head, 1 body, 2 legs) taken through its kit; lethal downs it when it may go down, a hit while down kills; true when this one kills it.</summary>
    public bool Damage(float amount, int zone, Vector3 push, bool mayDown = false)
    {
        if (!Alive) return false;
        // Only a bot that is not downed takes the hit through its kit. If health stays above 0 it
        // returns here; for example, 100 health with 40 absorbed leaves 60. A downed bot skips
        // this and goes straight to death.
        if (Down <= 0f && (Health -= Kit.Absorb(zone, amount)) > 0f) return false;
        Health = 0f;
        // The first lethal hit with mayDown gives 30 seconds to bleed out, clears revive progress
        // and drops the path. It returns false because the bot is not dead yet.
        if (Down <= 0f && mayDown) { Down = 30f; Revive = 0f; _path.Clear(); return false; }
        // _corpse and _push are read by Dead on the next Update to spawn the ragdoll.
        Alive = false; Down = 0f; _corpse = true; _push = push;
        return true;
    }

    /// <summary>Advances the body's clock and its rig (feet, lean, head) by dt.</summary>
    public void Animate(float dt)
    {
        AnimTime += dt;
        BotModel.AdvanceRig(this);
    }

    /// <summary>
    /// The order matters: timers and reload first, then the target search, then the wish velocity,
    /// the blends, Move and finally Animate, so the rig sees this frame's position.
    /// </summary>
    public void Update(float dt, BotContext ctx)
    {
        // The rig reads ground through this static, so it must be set before Animate runs.
        BotModel.Ground = ctx.Nav;
        var r = ctx.Rng ?? _rng;
        if (!Alive) { Dead(dt, ctx); return; }
        // While downed, the bleed-out timer counts down and at zero the bot dies with a corpse
        // pending. It stays fully crouched, not aiming or running, and a zero-wish Move still
        // applies gravity and collision.
        if (Down > 0f) { if ((Down -= dt) <= 0f) Alive = !(_corpse = true); CrouchAmount = 1f; AimAmount = RunAmount = 0f; Move(Vector3.Zero, dt, ctx); Animate(dt); return; }
        _think -= dt; _fireCd -= dt; _nadeCd -= dt;
        ActionAmount = MathF.Max(0f, ActionAmount - dt * 2f);
        // Progress rises by dt/ReloadTime, so a 2 s reload refills the magazine after 2 s. An
        // empty magazine starts a reload at 1e-3 because 0 means idle. A gun with MagSize 0 never
        // reloads.
        if (Reload > 0f && (Reload += dt / Gun.ReloadTime) >= 1f) { Reload = 0f; Mag = Gun.MagSize; }
        else if (Reload <= 0f && Gun.MagSize > 0 && Mag <= 0) Reload = 1e-3f;
        // The search runs every 0.2–0.3 s; between searches, a target that has died is dropped at
        // once.
        if (_think <= 0f) { _think = 0.2f + 0.1f * (float)r.NextDouble(); Spot(ctx); }
        else if (_player ? !ctx.PlayerAlive : _target != null && !_target.Alive) { _player = false; _target = null; }

        Vector3 wish;
        bool run = false;
        if (Engaged)
        {
            // The remembered spot is where grenades land and where the bot walks after losing
            // sight.
            _seen = _player ? ctx.PlayerPos : _target.Pos; _hasSeen = true;
            var to = (_player ? PlayerAim(ctx) : _target.Chest) - Eye;
            float dist = to.Length(), flat = MathF.Max(new Vector2(to.X, to.Z).Length(), 0.01f);
            // err is the yaw still left to turn. Atan2(-x, -z) gives the yaw facing along to, with
            // yaw 0 facing -Z.
            float err = Turn(MathF.Atan2(-to.X, -to.Z), dt);
            AimPitch = MathF.Atan2(to.Y, flat);
            var dir = new Vector3(to.X, 0f, to.Z) / flat;
            // Preferred distance: for a gun with range 50 it is min(14, 20) = 14. The bot runs
            // beyond 26, walks between 14 and 26, and strafes within 14. Melee keeps 60% of its
            // range.
            float keep = Gun.Melee ? Gun.Range * 0.6f : MathF.Min(14f, Gun.Range * 0.4f);
            if (dist > keep) { run = dist > keep + 12f; wish = dir * (run ? RunSpeed : WalkSpeed); }
            else { if (r.NextDouble() < dt * 0.7) _strafe = -_strafe; wish = new Vector3(-dir.Z, 0f, dir.X) * (_strafe * 1.2f); }
            // A throw needs the grenade cooldown done, a grenade left, the enemy 8–28 away and a
            // yaw error under 0.3. It wins over a shot that frame and blocks firing for at least
            // 0.6 s.
            if (_nadeCd <= 0f && Nades > 0 && Nade != GrenadeKind.None && dist > 8f && dist < 28f && err < 0.3f)
            {
                _nadeCd = 10f + 10f * (float)r.NextDouble(); Nades--; ActionAmount = 1f; _fireCd = MathF.Max(_fireCd, 0.6f);
                ctx.Throw?.Invoke(this, Nade, _seen);
            }
            else if (Reload <= 0f && _fireCd <= 0f && err < 0.12f && dist <= Gun.Range) Shoot(ctx, r, to / dist, wish.Length());
        }
        else wish = Roam(dt, ctx, r);
        // Aim and crouch ease at 4 per second (0.25 s end to end) and run at 3. Crouch is held
        // only while engaged and not running, so a bot that chose to crouch when spotting does so
        // only while fighting close.
        AimAmount = MathHelper.Clamp(AimAmount + (Engaged ? dt : -dt) * 4f, 0f, 1f);
        RunAmount = MathHelper.Clamp(RunAmount + (run ? dt : -dt) * 3f, 0f, 1f);
        CrouchAmount = MathHelper.Clamp(CrouchAmount + (_crouch && Engaged && !run ? dt : -dt) * 4f, 0f, 1f);
        var before = Pos;
        // Movement is halved at full crouch.
        wish *= 1f - 0.5f * CrouchAmount;
        Move(wish, dt, ctx);
        float want = wish.Length() * dt;
        // Counts as stuck when it covered under 30% of the wanted distance. After 1.5 s of that it
        // drops the path, so Roam plans anew, and flips the strafing side.
        if (want > 0f && new Vector2(Pos.X - before.X, Pos.Z - before.Z).Length() < 0.3f * want)
        {
            if ((_stuck += dt) > 1.5f) { _stuck = 0f; _path.Clear(); _strafe = -_strafe; }
        }
        else _stuck = 0f;
        Animate(dt);
    }

    /// <summary>
    /// Aims 0.3 below the player's eye height above their feet.
    /// </summary>
    Vector3 PlayerAim(BotContext ctx) => ctx.PlayerPos + Vector3.Up * (ctx.PlayerEye - 0.3f);

    /// <summary>Picks the nearest enemy in sight: the player or a bot of another team.</summary>
    void Spot(BotContext ctx)
    {
        // Remembers whether it was engaged, so gaining or losing an enemy can be told apart below.
        bool had = Engaged;
        float best = SightRange;
        var eye = Eye;
        _player = false; _target = null;
        if (ctx.PlayerAlive && ctx.PlayerTeam != Team)
        {
            var p = PlayerAim(ctx); float d = Vector3.Distance(eye, p);
            // A crouching player is only seen within 60% of the range (48 units). Any visible bot
            // nearer than the player replaces it.
            if (d < best * (ctx.PlayerCrouch ? 0.6f : 1f) && Sees(eye, p, ctx)) { best = d; _player = true; }
        }
        if (ctx.Bots != null)
            foreach (var o in ctx.Bots)
            {
                // Skips itself, dead bots, bots with Air set and teammates. Downed bots are still
                // Alive and can be chosen.
                if (o == this || !o.Alive || o.Air != 0 || o.Team == Team) continue;
                float d = Vector3.Distance(eye, o.Chest);
                if (d < best && Sees(eye, o.Chest, ctx)) { best = d; _target = o; _player = false; }
            }
        // Newly engaged: it waits at least Reaction before firing, has a 35% chance to fight
        // crouched and drops its roam path. Newly disengaged: it plans a path to the last seen
        // spot for Roam to walk.
        if (Engaged && !had) { _fireCd = MathF.Max(_fireCd, Reaction); _crouch = _rng.NextDouble() < 0.35; _path.Clear(); }
        else if (!Engaged && had && _hasSeen && ctx.Nav != null && ctx.Nav.FindPath(Pos, _seen, _path)) _pathIndex = 0;   // go where it was last seen
    }

    /// <summary>A clear line: no box or terrain (Grid), no closed door, no smoke ball (x, y, z, radius) across it.</summary>
    static bool Sees(Vector3 o, Vector3 p, BotContext ctx)
    {
        var d = p - o; float len = d.Length();
        // Points under 1 mm apart count as seen, which also avoids dividing by zero.
        if (len < 1e-3f) return true;
        d /= len;
        if (ctx.Grid != null && ctx.Grid.Cast(o, d, len, out _)) return false;
        if (ctx.DoorsBlock != null && ctx.DoorsBlock(o, d, len)) return false;
        if (ctx.Smokes != null)
            foreach (var s in ctx.Smokes)
            {
                var c = new Vector3(s.X, s.Y, s.Z);
                // Finds the segment point closest to the smoke centre by clamping the projection
                // to 0..len; within radius W, the line is blocked.
                if (Vector3.DistanceSquared(o + d * MathHelper.Clamp(Vector3.Dot(c - o, d), 0f, len), c) < s.W * s.W) return false;
            }
        return true;
    }

    float Turn(float want, float dt)
    {
        // WrapAngle keeps the difference in −π..π so it turns the short way. The returned error is
        // measured before this frame's turn.
        float d = MathHelper.WrapAngle(want - Yaw);
        Yaw = MathHelper.WrapAngle(Yaw + MathHelper.Clamp(d, -TurnRate * dt, TurnRate * dt));
        return MathF.Abs(d);
    }

    /// <summary>One shot (one call per pellet) through ctx.Fired, spread by the gun, its own motion and the player's.</summary>
    void Shoot(BotContext ctx, Random r, Vector3 dir, float moving)
    {
        // The bot fires slower than the gun's interval: at least 0.12, ×1.6 for automatics and
        // ×1.2 otherwise, plus up to 0.2 s at random. For example, a 0.1 automatic gives 0.192
        // plus jitter.
        _fireCd = MathF.Max(Gun.FireInterval, 0.12f) * (Gun.Automatic ? 1.6f : 1.2f) + 0.2f * (float)r.NextDouble();
        if (Gun.MagSize > 0) Mag--;
        // Spread grows with the bot's own speed and the player's. For example, a gun spread of
        // 0.02 while walking at 2.2 gives 0.02+0.015+0.022=0.057.
        float spread = Gun.Spread + 0.015f + 0.01f * moving + (_player ? 0.004f * ctx.PlayerVel.Length() : 0f);
        // One callback per pellet, at least one; each pellet moves the unit direction by up to
        // ±spread on every axis before normalising.
        for (int i = 0; i < Math.Max(1, Gun.Pellets); i++)
        {
            var d = dir + new Vector3((float)r.NextDouble() - 0.5f, (float)r.NextDouble() - 0.5f, (float)r.NextDouble() - 0.5f) * (2f * spread);
            ctx.Fired?.Invoke(this, Vector3.Normalize(d), Gun.Damage);
        }
    }

    /// <summary>Walks a nav path to a random point nearby, pausing between them.</summary>
    Vector3 Roam(float dt, BotContext ctx, Random r)
    {
        // Levels the pitch back out at up to 3 per second while no enemy is engaged.
        AimPitch -= AimPitch * MathF.Min(1f, dt * 3f);
        while (true)
        {
            if (_pathIndex >= _path.Count)
            {
                // When the path is done, it waits out the pause (standing still without nav), then
                // picks a point within 25 and plans to it. A failed pick or plan returns zero, and
                // the pause just reset delays the next try.
                if ((_wait -= dt) > 0f || ctx.Nav == null) return Vector3.Zero;
                _wait = 0.5f + 2f * (float)r.NextDouble(); _pathIndex = 0;
                if (!ctx.Nav.RandomPoint(Pos, 25f, r, out var goal) || !ctx.Nav.FindPath(Pos, goal, _path)) return Vector3.Zero;
            }
            var d = _path[_pathIndex] - Pos; d.Y = 0f;
            float len = d.Length();
            // Waypoints within 0.4 count as reached; the loop can pass several in one frame.
            if (len < 0.4f) { _pathIndex++; continue; }
            Turn(MathF.Atan2(-d.X, -d.Z), dt);
            // Roaming moves at WalkSpeed, and run stays false on this branch.
            return d / len * WalkSpeed;
        }
    }

    /// <summary>Steps out of the level's boxes, ctx.Boxes and the doors, up steps onto the nav ground, falling where it is lower.</summary>
    void Move(Vector3 wish, float dt, BotContext ctx)
    {
        var p = Pos + wish * dt;
        // With nav, PushOut resolves the level geometry; without it, the level boxes are pushed
        // against directly.
        if (ctx.Nav != null) ctx.Nav.PushOut(ref p, Height); else Push(ref p, ctx.LevelBoxes);   // the level's boxes
        Push(ref p, ctx.Boxes); Push(ref p, ctx.Doors);                                            // and the props'
        // Ground is looked up no higher than StepUp above the current feet, so taller ledges
        // block. Without nav the height is kept.
        float g = ctx.Nav?.GroundHeight(p.X, p.Z, Pos.Y + NavGrid.StepUp) ?? Pos.Y;
        // Negative infinity means no ground at the new spot, so the horizontal move is cancelled.
        if (float.IsNegativeInfinity(g)) { p = Pos; g = Pos.Y; }   // no ground there: stay
        VelY -= Player.Gravity * dt;
        p.Y = Pos.Y + VelY * dt;
        // It lands when below the ground. When grounded and not rising, it also snaps to ground
        // within 0.3 below, so small steps down are walked rather than fallen.
        if (p.Y <= g || !InAir && VelY <= 0f && p.Y - g < 0.3f) { p.Y = g; VelY = 0f; InAir = false; }
        else InAir = true;
        Pos = p;
    }

    void Push(ref Vector3 p, List<Box> boxes)
    {
        if (boxes != null) foreach (var b in boxes) NavGrid.Push(ref p, Height, b);
    }

    /// <summary>Leaves its body on the first dead update; comes back after a delay only when the match respawns.</summary>
    void Dead(float dt, BotContext ctx)
    {
        // The ragdoll is spawned once, on the first dead update, which also starts the respawn
        // timer.
        if (_corpse) { _corpse = false; _respawn = RespawnDelay; ctx.Ragdolls?.Add(new Ragdoll(Pos, Yaw, Look, Kit, _push)); }
        // Without ctx.Respawn the timer does not even tick down.
        if (!ctx.Respawn || (_respawn -= dt) > 0f) return;
        // Resets health, ammo, grenades, motion and targets and starts a fresh rig; position is
        // left as it was.
        Alive = true; Health = 100f; Mag = Gun?.MagSize ?? 0; Reload = 0f; Nades = 2; VelY = 0f; InAir = false;
        _target = null; _player = false; _hasSeen = false; _path.Clear(); Rig = new Rig();
        ctx.Respawning?.Invoke(this);
    }
}

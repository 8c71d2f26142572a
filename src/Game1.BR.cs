/*
 * Runs a battle-royale match on top of the shared game state. StartBR frames a square around the
 * island, lays the plane's line across it and puts 23 bots aboard in squads. UpdateBR then runs
 * each frame: it moves the plane, starts jumps, flies airborne bots through BotAir, shrinks the
 * zone through UpdateZone, deals zone damage once a second and decides the end. The player's own
 * fall and chute run in UpdateBrPlayerAir, which hands the landing speed to fall damage. _planeT
 * and _brStage are shared by all of these: the plane flies while _planeT is below 1, and the mates
 * leave it exactly when the player's stage leaves Plane.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// Battle royale: squads in the plane over the island, the jump, freefall and chute, the closing zone, the end and the spectator.
public partial class Game1
{
    /// <summary>
    /// Plane rides the aircraft, Fall is freefall, Chute has the canopy open, and Ground is normal
    /// play; every stage other than Ground counts as airborne.
    /// </summary>
    private enum BrStage { Plane, Fall, Chute, Ground }
    /// <summary>
    /// ChuteMinDrop and AutoChuteAt are heights in metres, the speeds are in metres per second, and
    /// FarBot is the distance beyond which a bot is animated here instead of by its own update.
    /// </summary>
    private const float ChuteMinDrop = 30f, AutoChuteAt = 90f, PlaneSpeed = 60f, FallSpeed = 30f, DiveSpeed = 50f, ChuteSpeed = 5f, FarBot = 160f;
    /// <summary>
    /// Target zone radius for each phase as a fraction of BrHalf; the length of this array is the
    /// number of shrinking phases.
    /// </summary>
    private static readonly float[] ZoneSize = { 0.6f, 0.35f, 0.18f, 0.06f };
    private bool _br, _brMapOpen, _brOver, _brWon, _brMapDirty, _zoneClosing;
    private BrStage _brStage = BrStage.Ground;
    /// <summary>
    /// _planeT is the plane's progress along its line, from 0 to 1; its starting value of 1 means
    /// no plane is flying.
    /// </summary>
    private float _brJumpY, _planeT = 1f, _planeLen, _zoneR, _zoneToR, _zoneTime, _zoneTick;
    private Vector2 _brMin, _brMax, _zoneC, _zoneToC;
    private Vector3 _planeStart, _planeDir, _planePos, _brVel;
    private int _brPlace, _zonePhase;
    private Texture2D _brMapTex;
    private float[] _brJumpAt = Array.Empty<float>();
    private Vector3[] _brSpot = Array.Empty<Vector3>();
    private Bot _spec;

    private float BrHalf => (_brMax.X - _brMin.X) * 0.5f;
    private bool BrAir => _br && _brStage != BrStage.Ground;
    /// <summary>
    /// The wait before a phase starts closing: 90 s for phase 0, then 75, 60 and 45 s.
    /// </summary>
    private float ZoneWait => 90f - 15f * _zonePhase;
    private bool InZone(Vector3 p) => Vector2.Distance(new Vector2(p.X, p.Z), _zoneC) <= _zoneR;
    /// <summary>
    /// Rounds up and clamps at zero, so 75.2 s becomes 76 s and reads "1:16".
    /// </summary>
    private static string ClockText(string prefix, float t) { int s = Math.Max(0, (int)MathF.Ceiling(t)); return prefix + s / 60 + ":" + (s % 60).ToString("00"); }
    /// <summary>
    /// Counts the player if alive, every living bot, and the living networked players.
    /// </summary>
    private int BrAlive() => (_playerDead ? 0 : 1) + _bots.FindAll(b => b.Alive).Count + NetAlive();
    /// <summary>
    /// Distance is measured from the followed bot while the player is dead and spectating,
    /// otherwise from the player.
    /// </summary>
    private bool BrFar(Bot b) => Vector3.DistanceSquared(b.Pos, _playerDead && _spec != null ? _spec.Pos : _player.Pos) > FarBot * FarBot;

    /// <summary>Dry ground at (x, z): above the water on the terrain, or on a box where there is no terrain.</summary>
    private bool IsLand(float x, float z)
    {
        var f = _level.Field;
        // With a terrain field, land means inside the field and not under the water level, when
        // the field has water.
        if (f != null) return f.Inside(x, z) && !(f.Water && f.Height(x, z) < f.WaterLevel);
        // Without a field, land is anywhere a downward ray cast from 5000 m hits a box.
        return _level.Grid.Cast(new Vector3(x, 5000f, z), Vector3.Down, 1e4f, out _);
    }

    /// <summary>The top of what is under (x, z): a box, the ground or the water.</summary>
    private float SurfaceAt(float x, float z)
    {
        var f = _level.Field;
        // A box hit from 5000 m down gives its top at 5000 − t; otherwise the terrain height is
        // used, or 0 when there is no field.
        float y = _level.Grid.Cast(new Vector3(x, 5000f, z), Vector3.Down, 1e4f, out float t) ? 5000f - t : f?.Height(x, z) ?? 0f;
        // Water raises the surface to the water level, so airborne bodies land on it instead of
        // sinking.
        return f != null && f.Water ? MathF.Max(y, f.WaterLevel) : y;
    }

    /// <summary>After StartGame: the island's square, the plane's line, the first zone, the squads aboard.</summary>
    private void StartBR()
    {
        var f = _level.Field;
        // With no field the bounds start inverted, at max and min float, so the first box sets
        // them.
        Vector2 lo = f != null ? new(f.OriginX, f.OriginZ) : new(float.MaxValue), hi = f != null ? lo + new Vector2(f.W, f.D) * f.Cell : new(float.MinValue);
        float top = f?.MaxHeight ?? 0f;
        foreach (var b in _level.Boxes)
        {
            // Boxes that Level.Dead reports are skipped for both the flight height and the bounds.
            if (Level.Dead(in b)) continue;
            top = MathF.Max(top, b.Max.Y);
            if (f == null) { lo = Vector2.Min(lo, new(b.Min.X, b.Min.Z)); hi = Vector2.Max(hi, new(b.Max.X, b.Max.Z)); }
        }
        var c = (lo + hi) * 0.5f;
        // h is half the longer side, so the play area is a square of side 2h around the centre; a
        // is a random heading for the flight.
        float h = MathF.Max(hi.X - lo.X, hi.Y - lo.Y) * 0.5f, a = (float)_rng.NextDouble() * MathHelper.TwoPi;
        _brMin = c - new Vector2(h); _brMax = c + new Vector2(h);
        _planeDir = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a));
        float off = Rand() * 0.3f * h;   // a chord of the island's circle
        _planeLen = 2f * MathF.Sqrt(h * h - off * off);
        // The plane flies 150 m above the highest terrain or box, offset sideways by off and
        // starting half a chord before the centre. For example, h = 100 and off = 30 give a line
        // about 190.8 m long.
        _planeStart = new Vector3(c.X, top + 150f, c.Y) + new Vector3(-_planeDir.Z, 0f, _planeDir.X) * off - _planeDir * (_planeLen * 0.5f);
        _planeT = 0f; _planePos = _planeStart;
        _brStage = BrStage.Plane; _brOver = _brWon = _brMapOpen = _zoneClosing = false; _brMapDirty = true; _brPlace = _zonePhase = 0;
        _zoneC = c; _zoneR = h; _zoneTime = ZoneWait; _zoneTick = 0f; _spec = null;
        // The player looks along the flight direction, since forward is (−sin yaw, −cos yaw), and
        // is tilted down a little.
        _player.Yaw = MathF.Atan2(-_planeDir.X, -_planeDir.Z); _player.Pitch = -0.3f;
        _bots.Clear();
        // There are 23 bots. Entries 0 and 1 are the player's mates, and each later trio forms a
        // squad.
        _brJumpAt = new float[23]; _brSpot = new Vector3[23];
        float at = 0f; var spot = Vector3.Zero;
        for (int i = 0; i < 23; i++)
        {
            // i = 0 and 1 give team 0; i = 2, 3 and 4 give team 1; and so on up to i = 20 to 22,
            // which give team 7.
            int team = (i + 1) / 3;   // two mates with the player, then squads of three
            // The first member of each enemy squad picks that squad's jump point, between 10% and
            // 85% of the line, and a landing area near the ground under it.
            if (i % 3 == 2)
            {
                at = 0.1f + 0.75f * (float)_rng.NextDouble();
                var p = _planeStart + _planeDir * (_planeLen * at);
                spot = LandSpot(new Vector3(p.X, 0f, p.Z), 0f, 0.3f * h, 0f);
            }
            _bots.Add(new Bot(_planePos, 0f, team, WeaponDefs.All[_rng.Next(WeaponDefs.All.Length)], _rng.Next()) { Air = 1 });
            // Squad members jump 0.01 of the line apart. The mates keep at = 0 and spot = zero,
            // but BotAir sends them with the player instead.
            _brJumpAt[i] = at + 0.01f * (i % 3);
            _brSpot[i] = LandSpot(spot, 1f, 12f, 0f);
        }
    }

    /// <summary>The map key, the plane and the jumps, the bots in the air, the zone and its damage, the end.</summary>
    private void UpdateBR(float dt, KeyboardState keys)
    {
        bool hit(Keys k) => keys.IsKeyDown(k) && _prevKeys.IsKeyUp(k);
        // The map texture is rebuilt lazily, only once a graphics device exists.
        if (_brMapDirty && GraphicsDevice != null) { BuildBrMap(); _brMapDirty = false; }
        if (hit(_settings.Key("map"))) _brMapOpen = !_brMapOpen;
        // After the end, Enter or a fresh touch tap goes back to the main menu.
        if (_brOver && (hit(Keys.Enter) || _touchMode && _uiMouse.LeftButton == ButtonState.Pressed && _uiPrevMouse.LeftButton == ButtonState.Released))
        { GoMain(); return; }
        if (_planeT < 1f)
        {
            // Advances PlaneSpeed metres a second along the line, as a fraction of its length, and
            // stops at 1.
            _planeT = MathF.Min(1f, _planeT + PlaneSpeed * dt / _planeLen);
            _planePos = _planeStart + _planeDir * (_planeLen * _planeT);
        }
        if (_brStage == BrStage.Plane)
        {
            // Seen from behind the tail: the player is held 22 m back and 4 m up while aboard.
            _player.Pos = _planePos - _planeDir * 22f + Vector3.Up * 4f;   // seen from behind the tail
            // Reaching the end of the line forces the jump.
            if (hit(_settings.Key("jump")) || _planeT >= 1f)
            {
                // The jump height is recorded for ChuteMinDrop, and freefall starts with 20 m/s of
                // the plane's forward speed.
                _brStage = BrStage.Fall; _brJumpY = _player.Pos.Y; _brVel = _planeDir * 20f; _player.OnGround = false;
            }
        }
        for (int i = 0; i < _bots.Count; i++) if (_bots[i].Air != 0) BotAir(_bots[i], i, dt);
        UpdateZone(dt);
        // The tick fires once a second and keeps the remainder, so damage keeps pace with real
        // time.
        bool tick = (_zoneTick += dt) >= 1f;
        if (tick) _zoneTick -= 1f;
        // Damage per tick is 2, 5, 8 and 11 for phases 0 to 3, and 14 once all phases are done.
        float dmg = 2f + 3f * _zonePhase;
        // Anyone still airborne takes no zone damage.
        if (tick && !_playerDead && !BrAir && !InZone(_player.Pos)) HurtPlayer(dmg, _player.Pos, -1);
        foreach (var b in _bots)
        {
            if (!b.Alive || b.Air != 0 || InZone(b.Pos)) continue;
            if (tick) HurtBot(b, dmg, Vector3.Up, b.Pos + Vector3.Up, false, 2);
            var d = Vector2.Normalize(_zoneC - new Vector2(b.Pos.X, b.Pos.Z)) * (Bot.RunSpeed * dt);   // out of the zone: head in
            // If the nav step refuses the move, the bot stays where it is this frame.
            if (!_nav.Step(b.Pos, b.Pos.X + d.X, b.Pos.Z + d.Y, out float y)) continue;
            b.Pos = new Vector3(b.Pos.X + d.X, y, b.Pos.Z + d.Y);
            if (BrFar(b)) b.Animate(dt);   // the near ones animate in their own update
        }
        if (_brOver) return;
        // A loss means the player is dead and either this is a network match or no mate lives; the
        // place is the number still alive plus one. A win needs a match without network and no
        // enemy bots left.
        if (_playerDead && (_netMatch != null || !_bots.Exists(b => b.Alive && b.Team == PlayerTeam))) { _brOver = true; _brPlace = BrAlive() + 1; }
        else if (_netMatch == null && !_bots.Exists(b => b.Alive && b.Team != PlayerTeam)) { _brOver = _brWon = true; _brPlace = 1; }
    }

    /// <summary>Rides the plane to its squad's point (mates jump with the player), falls to its spot, opens at 90 m, lands.</summary>
    private void BotAir(Bot b, int i, float dt)
    {
        bool mate = b.Team == PlayerTeam;
        // Air is 1 aboard, 2 in freefall, 3 under the chute and 0 once landed.
        if (b.Air == 1)
        {
            // Mates stay aboard while the player does. Other bots stay until the plane passes
            // their jump fraction. All leave when the plane's line ends.
            if (_planeT < 1f && (mate ? _brStage == BrStage.Plane : _planeT < _brJumpAt[i]))
            {
                // Aboard bots are spread along the plane's axis by i % 8 and face the way the
                // player does.
                b.Pos = _planePos + _planeDir * (i % 8 * 0.8f - 3f); b.Yaw = _player.Yaw; b.InAir = true;
                b.Animate(dt);
                return;
            }
            b.Air = 2; b.Pos = _planePos - _planeDir * 20f;
        }
        // Mates steer to a point beside the player, which keeps them near the player all the way
        // down.
        var spot = mate ? _player.Pos + new Vector3(i * 3f - 1.5f, 0f, 2f) : _brSpot[i];
        // The chute opens automatically under 90 m above the surface.
        if (b.Air == 2 && b.Pos.Y - SurfaceAt(b.Pos.X, b.Pos.Z) < AutoChuteAt) b.Air = 3;
        var to = new Vector2(spot.X - b.Pos.X, spot.Z - b.Pos.Z);
        // Horizontal speed is 25 m/s in freefall and 8 m/s under the chute. The step is capped at
        // the remaining distance so the bot does not overshoot, and within 0.5 m it stops
        // steering.
        float len = to.Length(), step = (b.Air == 2 ? 25f : 8f) * dt;
        if (len > 0.5f) { b.Yaw = MathF.Atan2(-to.X, -to.Y); to *= MathF.Min(len, step) / len; }
        b.Pos += new Vector3(to.X, -(b.Air == 2 ? FallSpeed : ChuteSpeed) * dt, to.Y);
        float g = SurfaceAt(b.Pos.X, b.Pos.Z);
        if (b.Pos.Y <= g) { b.Pos.Y = g; b.Air = 0; b.InAir = false; b.VelY = 0f; }
        b.Animate(dt);
    }

    /// <summary>Freefall (FORWARD dives) and chute, steered by the keys where the mouse looks, to the landing.</summary>
    private void UpdateBrPlayerAir(float dt, KeyboardState keys)
    {
        if (_brStage == BrStage.Plane) return;
        bool down(string a) => keys.IsKeyDown(_settings.Key(a));
        var jump = _settings.Key("jump");
        var fwd = new Vector3(-MathF.Sin(_player.Yaw), 0f, -MathF.Cos(_player.Yaw));
        var right = new Vector3(-fwd.Z, 0f, fwd.X);
        // The chute opens on a fresh jump press once the player is at least 30 m below the jump
        // height, or with AutoChute at 90 m above the surface.
        if (_brStage == BrStage.Fall && (keys.IsKeyDown(jump) && _prevKeys.IsKeyUp(jump) && _brJumpY - _player.Pos.Y >= ChuteMinDrop
            || _settings.AutoChute && _player.Pos.Y - SurfaceAt(_player.Pos.X, _player.Pos.Z) <= AutoChuteAt))
            _brStage = BrStage.Chute;
        var move = new Vector2((down("right") ? 1 : 0) - (down("left") ? 1 : 0), (down("forward") ? 1 : 0) - (down("back") ? 1 : 0));
        // Touch input replaces the keys whenever the touch stick is moved.
        if (_touchMode && _touchMove != Vector2.Zero) move = _touchMove;
        Vector3 want;
        // Freefall targets are 35 m/s forward and 50 m/s down when diving, 5 m/s forward when
        // holding back, and 15 m/s otherwise, with 10 m/s strafe. The chute targets 7 ± 4 m/s
        // forward, 5 m/s strafe and 5 m/s down, or 7 m/s down when pushing forward.
        if (_brStage == BrStage.Fall)
        {
            bool dive = move.Y > 0.5f;
            want = fwd * (dive ? 35f : move.Y < 0 ? 5f : 15f) + right * (move.X * 10f) - Vector3.Up * (dive ? DiveSpeed : FallSpeed);
        }
        else want = fwd * (7f + 4f * move.Y) + right * (move.X * 5f) - Vector3.Up * (ChuteSpeed + (move.Y > 0.5f ? 2f : 0f));
        // Velocity eases toward the target at a rate of 2 per second; a frame of 0.5 s or more
        // snaps straight to it.
        _brVel += (want - _brVel) * MathF.Min(1f, dt * 2f);
        _player.Pos += _brVel * dt;
        _player.Vel = _brVel;
        float g = SurfaceAt(_player.Pos.X, _player.Pos.Z);
        if (_player.Pos.Y > g) return;
        _player.Pos.Y = g;
        // A landing still in freefall keeps its high speed, which fall damage then judges.
        _fallVy = _brVel.Y;   // FallDamage judges the landing: a closed chute is deadly
        _brStage = BrStage.Ground;
    }

    /// <summary>Each phase waits, then closes to its ZoneSize around a new centre inside the old circle.</summary>
    private void UpdateZone(float dt)
    {
        // Once every phase has closed, the zone stays fixed.
        if (_zonePhase >= ZoneSize.Length) return;
        _zoneTime -= dt;
        if (_zoneClosing)
        {
            // k is dt over the time left before this frame's decrement, so each frame covers that
            // share of the remaining gap and the circle moves at a steady speed. For example, with
            // 10 s left and dt = 0.1, it covers 1%.
            float k = MathF.Min(1f, dt / MathF.Max(_zoneTime + dt, 1e-4f));
            _zoneC += (_zoneToC - _zoneC) * k; _zoneR += (_zoneToR - _zoneR) * k;
        }
        if (_zoneTime > 0f) return;
        if (_zoneClosing)
        {
            _zoneC = _zoneToC; _zoneR = _zoneToR; _zoneClosing = false;
            // After the last phase no new wait is set, so the guard at the top stops all further
            // updates.
            if (++_zonePhase < ZoneSize.Length) _zoneTime = ZoneWait;
            return;
        }
        // A phase starting to close picks its target: the radius is a ZoneSize fraction of BrHalf.
        _zoneToR = BrHalf * ZoneSize[_zonePhase];
        for (int i = 0; i < 20; i++)
        {
            // Taking the square root of the random value spreads centres evenly over the disc of
            // radius (current − target), so the new circle lies inside the old one.
            float a = (float)_rng.NextDouble() * MathHelper.TwoPi, r = MathF.Sqrt((float)_rng.NextDouble()) * (_zoneR - _zoneToR);
            _zoneToC = _zoneC + new Vector2(MathF.Cos(a), MathF.Sin(a)) * r;
            if (IsLand(_zoneToC.X, _zoneToC.Y)) break;
            // If none of the 20 tries lands on land, the centre stays where it is.
            _zoneToC = _zoneC;
        }
        _zoneClosing = true;
        // Closing takes 45 s in phase 0, then 40, 35 and 30 s.
        _zoneTime = 45f - 5f * _zonePhase;
    }

    /// <summary>Dead: look around your body a moment, then follow a living soldier (click: the next one).</summary>
    private void UpdateSpectator(float dt, KeyboardState keys, MouseState mouse, int dx, int dy)
    {
        _player.Look(dx, dy * (_settings.InvertY ? -1 : 1));
        // Only battle royale and defuse count the timer down here; the other modes count it down
        // elsewhere.
        if (_br || _defuse) _respawnTimer -= dt;
        // While more than 3.5 s remain, the camera stays on the player's own body.
        if (_respawnTimer > 3.5f) { _spec = null; return; }
        if (_spec == null || !_spec.Alive || mouse.LeftButton == ButtonState.Pressed && _prevMouse.LeftButton == ButtonState.Released)
        {
            // IndexOf gives −1 when nothing is followed, so the search starts at bot 0. Otherwise
            // it starts after the current bot and wraps around, and it may pick the same bot again
            // if that is the only one alive.
            int k = _bots.IndexOf(_spec);
            _spec = null;
            for (int i = 1; i <= _bots.Count && _spec == null; i++)
                if (_bots[(k + i) % _bots.Count].Alive) _spec = _bots[(k + i) % _bots.Count];
        }
        // The followed bot's position is copied into _deathPos each frame.
        if (_spec != null) _deathPos = _spec.Pos;
    }

    /// <summary>
    /// Battle royale and defuse show an elimination notice; the other modes show a respawn
    /// countdown of at least 1 s.
    /// </summary>
    private string SpectatorHint() => (_br || _defuse ? "ELIMINADO" : "REAPARECES EN " + Math.Max(1, (int)MathF.Ceiling(_respawnTimer)))
        + (_spec != null ? "   MIRANDO A " + BotName(_spec) + "   CLICK: SIGUIENTE" : "   MOUSE: MIRAR");

    private void DrawMatesOnMap(Func<float, float, Vector2> toMap, Action<Vector2, int, Color> dot, int sm, bool big)
    {
        // Living mates are drawn as dots, larger on the big map, and the one being followed is
        // drawn in white.
        foreach (var b in _bots)
            if (b.Team == PlayerTeam && b.Alive) dot(toMap(b.Pos.X, b.Pos.Z), (big ? 3 : 2) * sm, b == _spec ? Color.White : new Color(90, 200, 255));
    }

    /// <summary>The plane while it flies and the open chutes (the bots' and the player's own overhead).</summary>
    private void AddBrScene()
    {
        if (_planeT < 1f)
        {
            // In the plane's frame, local −Z points along the flight. The dark block at z −12.5 is
            // therefore the nose, the fin and tailplane at z 6 to 9 are the tail, and the two dark
            // blocks at x ±6 hang under the wing.
            var w = Matrix.CreateWorld(_planePos, _planeDir, Vector3.Up);
            Color body = new(200, 204, 210), dark = new(80, 86, 96);
            _dyn.AddBox(new Vector3(-1.7f, -0.4f, -11f), new Vector3(1.7f, 2.9f, 9f), body, w);
            _dyn.AddBox(new Vector3(-1.2f, 0f, -12.5f), new Vector3(1.2f, 2.3f, -11f), dark, w);
            _dyn.AddBox(new Vector3(-15f, 1.6f, -3f), new Vector3(15f, 1.9f, 1f), body, w);
            _dyn.AddBox(new Vector3(-0.15f, 2.9f, 6f), new Vector3(0.15f, 6f, 9f), body, w);
            _dyn.AddBox(new Vector3(-5f, 2.5f, 6.5f), new Vector3(5f, 2.8f, 9f), body, w);
            for (int k = -1; k <= 1; k += 2)
                _dyn.AddBox(new Vector3(6f * k - 0.7f, 0.6f, -4.5f), new Vector3(6f * k + 0.7f, 1.6f, -1f), dark, w);
        }
        // Canopies are drawn only for bots in stage 3 and for the player in the Chute stage.
        foreach (var b in _bots) if (b.Air == 3) Canopy(b.Pos, b.Yaw);
        if (_brStage == BrStage.Chute) Canopy(_player.Pos, _player.Yaw);
    }

    private void Canopy(Vector3 p, float yaw)
    {
        // The canopy rotates with the body's yaw around its feet.
        var w = Matrix.CreateRotationY(yaw) * Matrix.CreateTranslation(p);
        _dyn.AddBox(new Vector3(-2.4f, 5.2f, -1.2f), new Vector3(2.4f, 5.6f, 1.2f), new Color(230, 120, 40), w);
        for (int k = 0; k < 4; k++)
        {
            // Each of the four lines runs from a canopy corner down to a shoulder point 1.5 m up.
            // It is drawn as a thin triangle because the mesh takes only boxes and triangles.
            var top = Vector3.Transform(new Vector3(k < 2 ? -2.3f : 2.3f, 5.2f, k % 2 == 0 ? -1.1f : 1.1f), w);
            var sh = Vector3.Transform(new Vector3(k < 2 ? -0.2f : 0.2f, 1.5f, 0f), w);
            _dyn.AddTri(sh, top, top + Vector3.Up * 0.05f + Vector3.UnitX * 0.04f, new Color(40, 40, 40));
        }
    }
}

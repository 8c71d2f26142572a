using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// The player in a vehicle: doors and boarding, getting out, driving and the tank's gun, the seated body and the seated view.
public partial class Game1
{
    /// <summary>
    /// Use/door keys. Seated, use gets out and door makes the tank gunner
    /// stand out of the hatch or sink back. On foot, door opens or closes the
    /// aimed door and use boards through it.
    /// </summary>
    private bool VehicleUse(bool use, bool door)
    {
        if (InVehicle)
        {
            _nearLoot = null;                    // no rifles while you sit down
            if (use && _vehState == VehState.Seated) TryExit();
            else if (door && _vehState == VehState.Seated && _veh is Tank) _tankOut = !_tankOut;
            return true;
        }
        AimedDoor(out _aimVeh, out _aimDoor, out _aimNear);
        if (_aimVeh is null) return false;
        if (door)
        {
            // Toggling follows the last target, so a door still moving reverses cleanly.
            bool opening = _aimVeh.DoorTarget[_aimDoor] < 0.5f;
            SetDoor(_aimVeh, _aimDoor, opening ? 1f : 0f);
            if (opening) PlayAt(Sfx.CarOpen, DoorCenter(_aimVeh, _aimDoor), 40f, 0.6f);
            return true;
        }
        if (!use) return false;
        if (!_aimNear)
            Toast(_aimVeh is Tank ? "SUBITE AL TANQUE Y ACERCATE A LA ESCOTILLA" : "ACERCATE A LA PUERTA");
        else if (_aimVeh.SeatSlot[_aimDoor] >= 0 && _aimVeh.SeatSlot[_aimDoor] != MySlotId)
            Toast("ESE ASIENTO ESTA OCUPADO");
        else if (_netMatch is null)               // offline: take the seat locally
            StartEnter(_aimVeh, _aimDoor);
        else                                      // networked: ask for the seat
            RequestSeat(_aimVeh, _aimDoor);
        // A use aimed at a door is consumed even when refused.
        return true;
    }

    /// <summary>
    /// Which door or hatch sits under the crosshair, and whether we're close
    /// enough to use it. The ray is taken into each door's own frame and
    /// tested against its box there.
    /// </summary>
    private void AimedDoor(out Vehicle? veh, out int door, out bool near)
    {
        veh = null; door = -1; near = false;
        if (_playerDead || BrAir || _vehicles.Count == 0) return;
        Vector3 o = _player.EyePosition, d = _player.AimForward;
        // Reach is 3 m, cut short by the first wall hit.
        float best = 3.0f;
        if (_level.Grid.Cast(o, d, best, out float wt)) best = wt;
        foreach (var v in _vehicles)
        {
            // Burnt vehicles, and those more than 8 m away (64 is 8 squared), are skipped.
            if (v.Burnt || Vector3.DistanceSquared(v.Pos, o) > 64f) continue;
            if (v is Tank tk)
            {
                // Standing at the hatch wins at once over any aimed door.
                if (OnTankHatch(tk)) { veh = v; door = 0; near = true; return; }
                // otherwise the hull itself, allowed up to a metre past the nearest wall hit
                if (!v.RayHit(o, d, out float ht) || ht >= best + 1f) continue;
                best = ht; veh = v; door = 0;
                continue;
            }
            for (int i = 0; i < v.DoorCount; i++)
            {
                var m = v.DoorMatrix(i);
                // The ray goes into the door's own frame, so the door box can be tested
                // axis-aligned there.
                Matrix inv = Matrix.Invert(m);
                var lo = Vector3.Transform(o, inv);
                var ld = Vector3.TransformNormal(d, inv);
                // The box is padded by 0.15 on the door's local X and 0.05 on Y, so its edges are
                // easier to hit.
                var (mn, mx) = (v.DoorMin(i) - new Vector3(0.15f, 0.05f, 0f),
                    v.DoorMax(i) + new Vector3(0.15f, 0.05f, 0f));
                if (Raycast.RayAabb(lo, ld, mn, mx, out float t) && t < best)
                { best = t; veh = v; door = i; }
            }
        }
        if (veh is null) return;
        var pos = _player.Pos;
        if (veh is Tank) return;      // hull hit: only standing at the hatch counts as near
        var lead = veh.StandPoint(door);
        // Near means within DoorReach of the stand point across the ground and within 1.2 of the
        // hull's height.
        near = new Vector2(pos.X - lead.X, pos.Z - lead.Z).Length() < DoorReach
            && MathF.Abs(pos.Y - veh.Pos.Y) < 1.2f;
    }

    /// <summary>
    /// You are standing on the deck, close to the hatch.
    /// </summary>
    private bool OnTankHatch(Tank t)
    {
        var fp = _player.Pos;
        // Feet must be on the ground and no more than 0.3 below the deck, measured in the tank's
        // frame.
        if (!_player.OnGround || t.ToLocal(fp).Y < t.DeckHeight - 0.3f) return false;
        var h = t.HatchCenter;
        return new Vector2(fp.X - h.X, fp.Z - h.Z).Length() < 1.3f
            && fp.Y > h.Y - 1.2f;
    }

    /// <summary>Centre of the door box in world space, for the door sound.</summary>
    private Vector3 DoorCenter(Vehicle v, int d)
        => Vector3.Transform((v.DoorMin(d) + v.DoorMax(d)) * .5f, v.DoorMatrix(d));
    private void StartEnter(Vehicle v, int seat)
    {
        EnsureBody();
        v.SeatSlot[seat] = MySlotId;            // claim before the animation starts
        _veh = v; _vehSeat = seat;
        _vehState = VehState.Entering; _vehT = 0;
        // Start pose for the ease in UpdateSeat.
        _vehFrom = _player.Pos; _vehFromYaw = _tpBody.Yaw;
        _vehPrevYaw = v.Yaw; _leanYaw = v.Yaw; _leanSpeed = v.Speed; _leanR = _leanP = 0f;
        _zoom = false;
        CancelGrenadeHold();
        _player.Vel = Vector3.Zero;
        _crouchToggle = _proneToggle = false;
        _aimVeh = null;
        // The tank's hatch is not opened here; the clamber animation opens it.
        if (v is Tank) return;
        // The door sound plays only when the door was closed.
        if (v.DoorTarget[seat] < 0.5f) PlayAt(Sfx.CarOpen, DoorCenter(v, seat), 40, 0.6f);
        SetDoor(v, seat, 1f);
    }
    private void TryExit()
    {
        var v = _veh!;
        // The vehicle must be below 3 m/s to get out.
        if (MathF.Abs(v.Speed) > 3f) { Toast("FRENA PARA BAJAR"); return; }
        var stand = v.StandPoint(_vehSeat);
        // Ground is probed from 1.2 above the stand point, so a kerb or step is found.
        stand.Y = GroundAt(stand + new Vector3(0, 1.2f, 0));
        // Refuse to step out into a box: the body is placed at the stand
        // point and would end up inside it.
        for (float y = 0.4f; y <= 1.7f; y += 0.4f)
            if (PointInBox(stand + new Vector3(0, y, 0)))
            {
                Toast(v is Tank ? "NO HAY LUGAR PARA BAJAR" : "LA PUERTA ESTA TAPADA");
                return;
            }
        _vehState = VehState.Exiting; _vehT = 0;
        if (v.DoorTarget[_vehSeat] < 0.5f) PlayAt(Sfx.CarOpen, DoorCenter(v, _vehSeat), 40, 0.6f);
        SetDoor(v, _vehSeat, 1f);
    }

    /// <summary>Live (not dead) box containing p, for exit clearance.</summary>
    private bool PointInBox(Vector3 p)
    {
        var ids = _level.Grid.BoxesAt(p.X, p.Z);
        for (int i = 0; i < ids.Count; i++)
        {
            ref readonly var b = ref _level.Boxes[ids[i]];
            // The tests are strict, so a point on a face is not inside. Dead boxes are ignored.
            if (p.X > b.Min.X && p.X < b.Max.X && p.Y > b.Min.Y && p.Y < b.Max.Y
                && p.Z > b.Min.Z && p.Z < b.Max.Z && !Level.Dead(in b)) return true;
        }
        return false;
    }
    private void LeaveVehicleNow()
    {
        if (_veh is null) { _vehState = VehState.None; return; }
        // The seat may already be -1, so 0 is used instead.
        var stand = _veh.StandPoint(Math.Max(0, _vehSeat));
        stand.Y = GroundAt(stand + new Vector3(0, 1.2f, 0));
        // A dead player stays where it fell. Only the riding body is moved.
        if (!_playerDead) _player.Pos = stand;
        _player.Vel = Vector3.Zero;
        _veh.Driven = false;
        SetDoor(_veh, Math.Max(0, _vehSeat), 0f);
        ReleaseSeat(_veh, Math.Max(0, _vehSeat));
        if (_tpBody is not null) { _tpBody.Seat = 0f; _tpBody.HideHead = false; _tpBody.SeatHands = false; _tpBody.InAir = false; _tpBody.Pos = stand; }
        _vehState = VehState.None;
        _veh = null; _vehSeat = -1;
    }
    /// <summary>A body for riding, made the first time one is needed.</summary>
    private void EnsureBody()
    {
        if (_tpBody is not null) return;
        _tpBody = NewPlayerBody(_player.Pos, _player.Yaw);
    }
    /// Driver input. W/S throttle, A/D steer, jump brakes; in a tank the
    /// turret and gun follow the crosshair, right button zooms, left click fires.
    private void UpdateVehiclePlayer(KeyboardState keys, MouseState mouse)
    {
        bool Down(string action) => keys.IsKeyDown(_settings.Key(action));
        // Cleared every frame, so passengers and people on foot give no input.
        _vehThrottle = _vehSteerIn = 0;
        _vehBrake = false;
        if (!Driving) { _tankZoom = false; return; }              // only the driver steers and fires
        _tankZoom = _veh is Tank && mouse.RightButton == ButtonState.Pressed;
        if (_veh is Tank tk)
        {
            tk.AimAt(TankAimPoint(tk), out float wn, out float gd);
            tk.TurretTarget = wn;
            // Gun elevation is limited to -0.14..0.5 rad.
            tk.GunTarget = MathHelper.Clamp(gd, -0.14f, 0.5f);
            bool fire = mouse.LeftButton == ButtonState.Pressed
                && _prevMouse.LeftButton == ButtonState.Released;
            if (fire && tk.Reload <= 0f && !_invOpen) FireShell(tk);
            else if (fire) Sfx.Play(Sfx.DryFire);
        }
        if (Down("forward")) _vehThrottle += 1f;
        if (Down("back")) _vehThrottle -= 1f;
        if (Down("left")) _vehSteerIn += 1f;
        if (Down("right")) _vehSteerIn -= 1f;
        if (_touchMode && _touchMove != Vector2.Zero)
        {
            // Touch input replaces the keys when the stick is off centre.
            _vehThrottle = _touchMove.Y;
            _vehSteerIn = -_touchMove.X;
        }
        _vehBrake = Down("jump");
    }

    /// <summary>
    /// Rigid body and head while a vehicle state is active; called at the
    /// end of Update after the model hierarchy exists.
    /// </summary>
    private void UpdateSeat(float dt)
    {
        if (!InVehicle) return;
        _vehT += dt;
        // The tank does its own clamber; the jeep keeps the path below.
        if (_veh is Tank tkv) { UpdateTankSeat(tkv, dt); return; }
        var veh = (Jeep)_veh!;
        var body = _tpBody;
        var stand = veh.StandPoint(_vehSeat);
        stand.Y = GroundAt(stand + new Vector3(0, 1.2f, 0));
        if (_vehState == VehState.Entering)
        {
            // Smoothstep over 0.35 s: 25% of the time gives 0.156 of the way, 50% gives 0.5.
            float p = MathHelper.Clamp(_vehT / 0.35f, 0f, 1f);
            p = p * p * (3f - 2f * p);
            // Ease from where you stood to the door's stand point, turning to
            // the hull's heading.
            body.Pos = Vector3.Lerp(_vehFrom, stand, p);
            // The wrap makes the body turn the short way round.
            body.Yaw = _vehFromYaw + MathHelper.WrapAngle(veh.Yaw - _vehFromYaw) * p;
            // Sitting blends in from 0.3 s to 1.1 s. The door shuts at 1 s.
            body.Seat = MathHelper.Clamp((_vehT - 0.3f) / 0.8f, 0f, 1f);
            if (_vehT > 1f) SetDoor(veh, _vehSeat, 0f);
            if (_vehT >= EnterTime) _vehState = VehState.Seated;
        }
        else if (_vehState == VehState.Exiting)
        {
            body.Pos = stand;
            body.Yaw = veh.Yaw;
            // Standing up blends from 0.25 s to 1.05 s.
            body.Seat = 1f - MathHelper.Clamp((_vehT - 0.25f) / 0.8f, 0f, 1f);
            if (_vehT >= ExitOutAt)
            {
                SetDoor(veh, _vehSeat, 0f);
                ReleaseSeat(veh, _vehSeat);
                body.Seat = 0f; body.HideHead = false; body.SeatHands = false;
                _player.Pos = stand; _player.Vel = Vector3.Zero;
                _vehState = VehState.None; _veh = null; _vehSeat = -1;
                _skipMouse = true;
                return;
            }
        }
        else
        {
            body.Seat = 1f;
            body.Pos = Vector3.Transform(Jeep.SeatLocal(_vehSeat)
                - new Vector3(0, 0.45f, 0), veh.World);
            body.Yaw = veh.Yaw;
        }
        // Inside the cab the hull swivels underneath: carry the body and look with it
        _player.Yaw += MathHelper.WrapAngle(veh.Yaw - _vehPrevYaw);
        _vehPrevYaw = veh.Yaw;
        // Looking further round than the limit is eased back toward it.
        if (_vehState == VehState.Seated)
        {
            float d = MathHelper.WrapAngle(_player.Yaw - veh.Yaw);
            if (MathF.Abs(d) > 2f)
                d = MathF.Sign(d) * Math.Max(2f, MathF.Abs(d) - 3f * dt);
            _player.Yaw = veh.Yaw + d;
        }
        body.SeatFrame = veh.SeatMatrix(_vehSeat);
        body.SeatLook = MathHelper.WrapAngle(_player.Yaw - veh.Yaw);
        body.LookYaw = _player.Yaw;
        // The driver's hands grip the wheel rim.
        body.AimPitch = MathHelper.Clamp(_player.Pitch, -1.2f, 1.2f);
        // Hands go to the wheel only for the driver, once more than 0.6 seated.
        body.SeatHands = _vehSeat == 0 && body.Seat > 0.6f;
        if (body.SeatHands) { veh.WheelGrips(out var a, out var b); body.SeatHandL = a; body.SeatHandR = b; }
        body.Gun = WeaponDefs.Fists;
        body.Reload = 0f; body.RunAmount = 0f;
        body.Animate(dt);
        // The camera rides the body's eyes.
        var cam = BotModel.EyeWorld(body);
        // The player is placed from the eyes down, so the camera sits in the body's head.
        _player.Pos = cam - new Vector3(0f, _player.EyeHeight, 0f);
        _player.Vel = veh.Forward * veh.Speed;
    }

    /// <summary>
    /// The gunner's clamber: up onto the roof, in through the hatch and down
    /// into the seat; out again, a step down to the fender and down to the
    /// ground. The hatch is open while the body passes through it.
    /// </summary>
    private void UpdateTankSeat(Tank t, float dt)
    {
        // A hop: eased along the line, plus an arc
        Vector3 Hop(Vector3 a, Vector3 b, float p, float arc)
            => Vector3.Lerp(a, b, p * p * (3f - 2f * p)) + Vector3.Up * (MathF.Sin(MathHelper.Pi * p) * arc);
        var body = _tpBody;
        var below = t.StandPoint(0);
        below.Y = GroundAt(below + new Vector3(0f, 1.2f, 0f));
        var ring = t.FenderPoint;                       // top of the lower hull
        var dish = t.RoofPoint;                         // top of the turret
        var plate = t.HatchCenter;
        // 1.9 below the hatch plate, where the entry slide ends.
        var atHatch = plate - new Vector3(0f, 0.5f + 1.4f, 0f);
        void Open(float v)                              // hatch noise only when it really opens
        { if (v > 0.5f && t.DoorTarget[0] < 0.5f) PlayAt(Sfx.CarOpen, plate, 40, 0.6f); SetDoor(t, 0, v); }
        var fl = plate - ring;
        // The body faces from the fender toward the hatch.
        float yaw = MathF.Atan2(-fl.X, -fl.Z);
        float t0 = _vehT;
        body.Seat = 0f; body.InAir = false;
        if (_vehState == VehState.Entering)
        {
            _tankOut = false; _tankRise = 0f;
            float rise = dish.Y - _vehFrom.Y;
            yaw = MathF.Atan2(-(plate.X - _vehFrom.X), -(plate.Z - _vehFrom.Z));
            // The hop to the roof arcs 0.35 when rising over 0.3, else 0.08.
            if (t0 < 0.45f) { float p = t0 / 0.45f; body.Pos = Hop(_vehFrom, dish, p, rise > 0.3f ? 0.35f : 0.08f); body.InAir = rise > 0.3f && p < 0.6f; }
            else if (t0 < 0.7f) { body.Pos = dish; Open(1f); }   // a moment on the roof while the hatch opens
            else if (t0 < 1.4f)
            {
                float p = (t0 - 0.7f) / 0.7f;
                // The slide reaches the plate at p = 0.4 and sinks 1.9 by p = 1, so it ends on
                // atHatch.
                body.Pos = Vector3.Lerp(dish, plate, Math.Min(1f, p * 2.5f)) - Vector3.Up * (1.9f * p * p);
            }
            else
            {
                body.Pos = atHatch; Open(0f);
                if (t0 >= 1.75f)
                {
                    _vehState = VehState.Seated;
                    // The turret target is set to the current yaw so the turret does not swing at
                    // the moment you sit.
                    t.TurretTarget = t.TurretYaw;
                }
            }
        }
        else if (_vehState == VehState.Exiting)
        {
            var from = _tankRise > 0.01f
                ? Vector3.Lerp(atHatch, plate - new Vector3(0f, 0.9f, 0f), _tankRise) : atHatch;
            if (t0 < 0.3f) { body.Pos = from; Open(1f); }
            else if (t0 < 0.95f)
            {
                float p = (t0 - 0.3f) / 0.65f;
                var step = plate + new Vector3(0f, 0.02f, 0f);
                // The first 70% eases to the plate; the rest runs straight to the roof.
                body.Pos = p < 0.7f ? Vector3.Lerp(from, step, p / 0.7f * (p / 0.7f) * (3f - 2f * p / 0.7f))
                    : Vector3.Lerp(step, dish, (p - 0.7f) / 0.3f);
            }
            else if (t0 < 1.4f)
            {
                float p = (t0 - 0.95f) / 0.45f;
                body.Pos = Hop(dish, ring, p, 0.4f); body.InAir = p < 0.6f;   // one step down
            }
            else if (t0 < 1.9f)
            {
                float p = (t0 - 1.4f) / 0.5f;
                body.Pos = Hop(ring, below, p, 0.45f); body.InAir = p < 0.6f; // fender down to the ground
            }
            else
            {
                Open(0f); ReleaseSeat(t, 0);
                t.GunTarget = 0.07f;        // tube back to rest while nobody sights
                body.Pos = below; body.HideHead = false;
                _tankOut = false; _tankRise = 0f;
                _player.Pos = below; _player.Vel = Vector3.Zero;
                _vehState = VehState.None; _veh = null; _vehSeat = -1;
                _skipMouse = true;
                return;
            }
        }
        else
        {
            // Standing out waits for the hatch to open first
            if (_tankOut && t.Door[0] < .95f) Open(1f);
            else _tankRise += MathHelper.Clamp((_tankOut ? 1f : 0f) - _tankRise,
                -dt * 1.8f, dt * 1.8f);
            // The hatch shuts only once the gunner has fully sunk.
            if (!_tankOut && _tankRise <= .001f) Open(0f);
            float r = _tankRise * _tankRise * (3f - 2f * _tankRise);
            // The body turns with your look.
            yaw = _player.Yaw;
            body.Seat = 1f;
            body.SeatFrame = t.CrewFrame(yaw, r);
            body.SeatLook = 0f;
            t.RimGrips(yaw, out var a, out var b);      // both hands on the hatch rim
            body.SeatHands = true; body.SeatHandL = a; body.SeatHandR = b;
            body.Pos = body.SeatFrame.Translation - new Vector3(0f, 0.45f, 0f);
        }
        body.Yaw = yaw;
        body.LookYaw = _player.Yaw;
        body.AimPitch = MathHelper.Clamp(_player.Pitch, -1.2f, 1.2f);
        if (_vehState != VehState.Seated) body.SeatHands = false;
        body.Gun = WeaponDefs.Fists;
        body.Reload = 0f; body.RunAmount = 0f;
        body.Animate(dt);
        var cam = _vehState == VehState.Seated && (_tankRise < .5f || _tankZoom)
            ? t.SightPoint : BotModel.EyeWorld(body);                 // the gun sight while sunk or zoomed, else the body's eyes
        _player.Pos = cam - new Vector3(0f, _player.EyeHeight, 0f);
        _player.Vel = t.Forward * t.Speed;
        _vehPrevYaw = t.Yaw;
    }

    /// <summary>
    /// The crosshair ray's far end: against terrain or a box, that surface,
    /// but never nearer than the hull plus 6 m; into open air, a point 600 m
    /// out along the same line.
    /// </summary>
    private Vector3 TankAimPoint(Tank t)
    {
        var dir = _player.AimForward;
        var o = _camEye;
        // The aim point is kept past the hull, so the gun never sights on its own chassis.
        float minT = Vector3.Distance(o, t.Center) + 6f;         // past any chassis surface along the camera ray
        // Open air gives a point 600 m out.
        float dist = _level.Grid.Cast(o, dir, 600f, out float tt) ? Math.Max(tt, minT) : 600f;
        return o + dir * dist;
    }

    /// <summary>
    /// Main gun: smoke and sparks at the muzzle and a flying shell.
    /// </summary>
    private void FireShell(Tank t)
    {
        var origin = t.Muzzle;
        var dir = t.BarrelDir;
        _rockets.Add(new Rocket { Pos = origin, Vel = dir * ShellSpeed, Owner = null, Team = _botCtx.PlayerTeam, Life = 5f, Puff = 1f, Shell = true, Ignore = t });
        // The shell's Owner is null locally. Other members set it from the Fire message.
        t.Reload = 3f;                   // one shell a few seconds
        t.Recoil = 1f;
        NetVehicleFire(t, origin, dir);          // crew gun: everyone sees the round
        t.SuspV -= 1.2f;                         // kick on the suspension
        _player.PunchPitch += 0.035f;
        for (int i = 0; i < 18; i++)             // fat white smoke bursting round the muzzle
            AddSmoke(origin + dir * (0.2f + (float)_rng.NextDouble() * 0.8f),
                dir * (3f + (float)_rng.NextDouble() * 5f)
                + new Vector3(Rand(), Rand(), Rand()) * 1.5f,
                1.2f + (float)_rng.NextDouble(), 0.12f + (float)_rng.NextDouble() * 0.1f);
        for (int i = 0; i < 14; i++)             // orange sparks out the muzzle
            _debris.Add(new Debris {
                Pos = origin + dir * 0.3f, Vel = dir * (8 + (float)_rng.NextDouble() * 10)
                    + new Vector3(Rand(), Rand(), Rand()) * 3f,
                Life = 0.12f + (float)_rng.NextDouble() * 0.15f, Size = 0.08f + (float)_rng.NextDouble() * 0.08f,
                Color = new Color(255, 170 + _rng.Next(70), 60) });
        PlayAt(Sfx.Explosion, origin, 250f, 0.75f);
        Sfx.Shot(WeaponDefs.Rpg, 0.6f);
    }

    /// <summary>
    /// Hull yaw and speed change this frame become a small throw of the seated
    /// body against the hull. _leanR/_leanP are read by the camera.
    /// </summary>
    private void UpdateLean(float dt)
    {
        // Also guards the divide by dt below.
        if (!InVehicle || dt <= 0f) { _leanR = _leanP = 0f; return; }
        var v = _veh!;
        float yawRate = MathHelper.WrapAngle(v.Yaw - _leanYaw) / dt;
        float accel = (v.Speed - _leanSpeed) / dt;
        _leanYaw = v.Yaw; _leanSpeed = v.Speed;
        float f = v is Tank ? .5f : 1f;                    // a tank's mass barely throws the body
        // At 10 m/s turning 0.5 rad/s, a jeep leans 0.06 rad and a tank 0.03. Either way it is
        // capped at 0.07.
        float rt = MathHelper.Clamp(v.Speed * yawRate * .012f * f, -.07f, .07f);
        // Braking (negative accel) gives a positive pitch. Braking at 10 m/s² gives 0.06, capped
        // to 0.05.
        float pt = MathHelper.Clamp(-accel * .006f * f, -.05f, .05f);
        // Exponential easing that does not depend on frame rate; at 60 fps k is about 0.095.
        float k = 1f - MathF.Exp(-dt * 6f);
        _leanR += (rt - _leanR) * k;
        _leanP += (pt - _leanP) * k;
    }

    /// <summary>
    /// First-person camera while seated: in the jeep your look is taken
    /// relative to the hull and tilted with it and the weight throw; in the
    /// tank only the up vector and a rumble are applied.
    /// </summary>
    private void VehicleView(ref Vector3 eye, ref Vector3 forward, ref Vector3 up)
    {
        if (ThirdPersonView || _playerDead || _vehState != VehState.Seated) return;
        var v = _veh!;
        // The rumble is at most about 0.004, scaled by 0.35 plus throttle.
        float bump = (MathF.Sin(_clock * 47f) * .0025f + MathF.Sin(_clock * 31f + 1f) * .0015f)
            * (.35f + v.Throttle) * (v is Tank ? 2f : 1f);   // stronger rumble on a tank
        if (v is Tank)
        {
            if (TankSight) { eye += Vector3.Up * bump * .3f; return; }    // the sight view shakes less
            var mTk = Matrix.CreateRotationX(v.Pitch * .6f + _leanP) * Matrix.CreateRotationZ(v.Roll * .6f + _leanR)
                * Matrix.CreateRotationY(v.Yaw);
            // Undoing the yaw, then applying the matrix that ends in it, leaves Up tilted only by
            // the damped pitch and roll.
            up = Vector3.TransformNormal(Vector3.TransformNormal(Vector3.Up,
                Matrix.CreateRotationY(-v.Yaw)), mTk);     // damped hull pitch and roll
            eye += up * bump;
            return;
        }
        // Look is taken relative to the hull, so turning the jeep turns the view with it.
        float lr = MathHelper.WrapAngle(_player.Yaw + _player.PunchYaw - v.Yaw);
        float lp = MathHelper.Clamp(_player.Pitch + _player.PunchPitch, -1.4f, 1.4f);
        var relDir = new Vector3(-MathF.Sin(lr) * MathF.Cos(lp), MathF.Sin(lp), -MathF.Cos(lr) * MathF.Cos(lp));
        var m = Matrix.CreateRotationX(_leanP) * Matrix.CreateRotationZ(_leanR)
            * Matrix.CreateRotationX(v.Pitch) * Matrix.CreateRotationZ(v.Roll) * Matrix.CreateRotationY(v.Yaw);
        forward = Vector3.Normalize(Vector3.TransformNormal(relDir, m));
        up = Vector3.TransformNormal(Vector3.Up, m);
        eye += up * bump;
    }
}

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace FpsBase;

// The game's side of the jeep and the tank: seats and doors, driving them, their hulls as walls, their wrecks; and ground and sound helpers.
public partial class Game1
{
    private enum VehState { None, Entering, Seated, Exiting }
    // Reach to a door's stand point (m).
    private const float DoorReach = 1f;
    private const float EnterTime = 1.2f, ExitOutAt = 1.1f, ShellSpeed = 150f, VehicleLife = 300f;
    // A fire's burning radius (m).
    private const float FireRadius = 3f;
    // Delay of a voice's mouth (s).
    private const float MouthDelay = 0.15f;
    private Vehicle _veh, _aimVeh;
    private VehState _vehState;
    private int _vehSeat = -1, _aimDoor;
    private bool _aimNear, _tankOut, _tankZoom, _vehBrake;
    private float _vehT, _vehFromYaw, _vehPrevYaw, _leanYaw, _leanSpeed, _leanR, _leanP, _tankRise, _vehThrottle, _vehSteerIn;
    private Vector3 _vehFrom;
    private Bot _tpBody;
    private readonly Dictionary<Vehicle, float> _vehDamage = new();
    private readonly List<Box> _vehBoxes = new();

    /// <summary>
    /// This is also true while entering or exiting, not only when seated.
    /// </summary>
    private bool InVehicle => _vehState != VehState.None;
    /// <summary>
    /// Seat 0 is the driver's seat.
    /// </summary>
    private bool Driving => _vehState == VehState.Seated && _vehSeat == 0;
    private bool TankSight => _vehState == VehState.Seated && _veh is Tank && (_tankRise < 0.5f || _tankZoom);
    /// <summary>
    /// This is the listener's right-hand axis, +X at yaw 0, used to pan sounds.
    /// </summary>
    private Vector3 EarRight => new(MathF.Cos(_player.Yaw), 0f, -MathF.Sin(_player.Yaw));

    private void SetDoor(Vehicle v, int door, float target) => v.DoorTarget[door] = target;
    private void PlayAt(SoundEffect s, Vector3 at, float range, float volume) => Sfx.PlayAt(s, at, _camEye, EarRight, range, volume);
    private float EarsAt(Vector3 src, float range, out float gain) => Sfx.Ears(src, _camEye, EarRight, range, out gain);

    // Highest surface (box or terrain) under p.
    internal float GroundAt(Vector3 p)
    {
        // The cast only finds surfaces at or below p. When nothing is hit it uses the terrain
        // height, or 0 outside the field.
        if (_level.Grid.Cast(p, Vector3.Down, 300f, out float t)) return p.Y - t;
        var f = _level.Field;
        return f != null && f.Inside(p.X, p.Z) ? f.Height(p.X, p.Z) : 0f;
    }

    private void AddVehicleBoxes(List<Box> to, Vector3 p)
    {
        foreach (var v in _vehicles)
            if (Vector3.DistanceSquared(v.Pos, p) < 144f) v.AddSolids(to);
    }

    // The body that rides, and that third person shows.
    private Bot NewPlayerBody(Vector3 pos, float yaw) => new(pos, yaw, _botCtx.PlayerTeam, WeaponDefs.Fists, 1);

    private void UpdateVehicles(float dt)
    {
        foreach (var v in _vehicles)
        {
            // Only the vehicle the player drives gets input; every other one coasts with the brake
            // held.
            bool mine = v == _veh && Driving;
            v.Driven = mine;
            _vehBoxes.Clear();
            // A 3x3 grid of points 8 m apart around the vehicle gathers nearby level boxes.
            for (float dz = -8f; dz <= 8f; dz += 8f)
                for (float dx = -8f; dx <= 8f; dx += 8f)
                    foreach (int id in _level.Grid.BoxesAt(v.Pos.X + dx, v.Pos.Z + dz)) _vehBoxes.Add(_level.Boxes[id]);
            // Other vehicles within 20 m (400 = 20²) also act as walls.
            foreach (var o in _vehicles) if (o != v && Vector3.DistanceSquared(o.Pos, v.Pos) < 400f) o.AddSolids(_vehBoxes);
            v.Update(dt, mine ? _vehThrottle : 0f, mine ? _vehSteerIn : 0f, !mine || _vehBrake, _level.Field, _vehBoxes);
        }
        // A burning vehicle ejects the player at once and hurts them.
        if (_veh != null && _veh.Burnt) { LeaveVehicleNow(); HurtPlayer(60f, _player.Pos + Vector3.Up, 1); }
        UpdateSeat(dt);
        UpdateLean(dt);
    }

    // Blast or shell damage to a hull; enough of it burns the vehicle out.
    private void HurtVehicle(Vehicle v, float dmg)
    {
        if (v.Burnt) return;
        // Damage adds up per vehicle; at VehicleLife (300) the vehicle burns out, and after that
        // further damage is ignored.
        _vehDamage[v] = _vehDamage.GetValueOrDefault(v) + dmg;
        if (_vehDamage[v] < VehicleLife) return;
        v.Burnt = true;
        for (int i = 0; i < 20; i++)
            AddSmoke(v.Center + new Vector3(Rand(), Rand(), Rand()), new Vector3(Rand(), 2f + Rand(), Rand()), 3f, 0.4f);
        PlayAt(Sfx.Explosion, v.Center, 250f, 1f);
    }
}

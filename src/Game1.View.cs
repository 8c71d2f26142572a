/*
 * Turns the player's state into the camera and the first-person arms, using blend values that are
 * eased toward their targets each frame: aim, third person, action, sprint and landing dip. The
 * update methods only move these floats and pose the third-person body. CameraPose then derives
 * the eye, direction and field of view from them. HandsMatrix uses the same blends, plus sway and
 * weapon kick, to place the held model. BareArm and HeldModel add boxes to _dyn in whatever matrix
 * they are given.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// The camera and the view model: sights, zoom, sway, bob, landing dip, third person, spectating, and the arms in view.
public partial class Game1
{
    // The eye's height off the ground while knocked down (m).
    private const float KnockedEyeHeight = 0.3f;
    // Third-person camera distance (m).
    private const float TpDistance = 2f;
    // Tracer streak length (m).
    private const float StreakLength = 3f;
    /// <summary>
    /// Vertical field of view in degrees.
    /// </summary>
    private const float Fov = 70f;
    private static readonly Vector3 Hold = new(0.1275f, -0.225f, -0.29f);   // the knife's hold (its grip in view space)
    private bool _ads, _zoom, _thirdPerson, _crouchToggle, _proneToggle, _jumpBlock, _ignoreFire;
    private float _aimBlend, _tpBlend, _actionBlend, _landDip, _landSpeed, _sprintLock, _sprintBlend, _sprintBob, _fireBuffer;
    private Vector2 _sway;

    /// <summary>
    /// Past the halfway point of the blend, the view counts as aiming.
    /// </summary>
    private bool Aiming => _aimBlend > 0.5f;
    /// <summary>
    /// Sensitivity runs from 1 at the hip down to 0.7 when fully aimed.
    /// </summary>
    private float AimSensitivity => 1f - 0.3f * _aimBlend;
    private bool ThirdPersonView => _thirdPerson && !_playerDead;
    private void ToggleView() => _thirdPerson = !_thirdPerson;
    /// <summary>
    /// Smoothstep over a clamped t, e.g. Ease(0.25) = 0.0625 · 2.5 = 0.15625.
    /// </summary>
    private static float Ease(float t) { t = MathHelper.Clamp(t, 0f, 1f); return t * t * (3f - 2f * t); }
    /// <summary>
    /// Moves v toward the target by at most step, e.g. Toward(0.2, 1, 0.1) = 0.3, and never
    /// overshoots.
    /// </summary>
    private static float Toward(float v, float to, float step) => v + MathHelper.Clamp(to - v, -step, step);

    private void UpdateViewMotion(float dt, int dx, int dy)
    {
        // The sway target opposes the mouse motion: dx = 100 gives -0.08, clamped to -0.06
        // radians.
        var want = Vector2.Clamp(new Vector2(-dx, -dy) * 0.0008f, new Vector2(-0.06f), new Vector2(0.06f));
        // Eases toward the target at a rate of 8 per second; the Min keeps a long frame from
        // overshooting.
        _sway += (want - _sway) * MathF.Min(1f, dt * 8f);
    }

    private void UpdateAim(float dt, MouseState mouse, WeaponDef def, bool sprintHit, bool sprintFwd)
    {
        _ads = mouse.RightButton == ButtonState.Pressed && def.IsGun && !_weapons[_cur].Reloading && !sprintHit && !sprintFwd && !_invOpen;
        // The blend takes a sixth of a second to go fully in or out.
        _aimBlend = Toward(_aimBlend, _ads ? 1f : 0f, dt * 6f);
    }

    private void UpdateJumpView(float dt)
    {
        // Only landings faster than 2 dip the view, e.g. a speed of 10 gives 0.12 m; _landSpeed is
        // then zeroed so each landing applies once, and a 0.12 m dip recovers in 0.24 s.
        if (_landSpeed > 2f) _landDip = MathF.Min(0.15f, _landSpeed * 0.012f);
        _landSpeed = 0f;
        _landDip = Toward(_landDip, 0f, dt * 0.5f);
    }

    private void UpdateActionView(float dt)
        => _actionBlend = Toward(_actionBlend, _downed || Swimming || _playerActing || _invOpen ? 1f : 0f, dt * 5f);

    private void UpdateThirdPerson(float dt, bool rmb)
    {
        // Holding the right button while in third person brings the camera halfway in; without it
        // the camera goes fully out.
        _tpBlend = Toward(_tpBlend, ThirdPersonView ? (rmb ? 0.5f : 1f) : 0f, dt * 4f);
        if (!ThirdPersonView) return;
        // EnsureBody runs before _tpBody is read; the body then copies the player's pose each
        // frame so its animation matches.
        EnsureBody();
        var b = _tpBody;
        b.Pos = _player.Pos; b.Yaw = b.LookYaw = _player.Yaw; b.AimPitch = _player.Pitch;
        b.Gun = _weapons[_cur].Def;
        b.InAir = !_player.OnGround && !_player.Swimming; b.VelY = _player.Vel.Y;
        b.RunAmount = _sprintBlend; b.AimAmount = _aimBlend;
        b.CrouchAmount = _player.Crouching || _player.Prone ? 1f : 0f;
        b.Reload = _weapons[_cur].Reloading ? 1f : 0f;
        b.Animate(dt);
    }

    // Camera for Draw: eye, forward, up and the vertical field of view in degrees.
    internal void CameraPose(out Vector3 eye, out Vector3 fwd, out Vector3 up, out float fovDeg)
    {
        eye = _player.EyePosition; fwd = _player.AimForward; up = Vector3.Up;
        fovDeg = Fov;
        float back = 0f;
        // When dead, the camera looks from 1.2 m above the death point and pulls 4 m back along
        // the aim.
        if (_playerDead) { eye = _deathPos + new Vector3(0f, 1.2f, 0f); back = TpDistance * 2f; }
        else if (InVehicle)
        {
            VehicleView(ref eye, ref fwd, ref up);
            // Vehicle third person orbits 1.5 m above the hull centre at 8 m; a zoomed tank sight
            // cuts the view to 17.5 degrees.
            if (ThirdPersonView) { eye = _veh.Center + Vector3.Up * 1.5f; back = TpDistance * 4f; }
            else if (TankSight && _tankZoom) fovDeg = Fov / 4f;
        }
        else
        {
            if (_knocked) eye = _player.Pos + new Vector3(0f, KnockedEyeHeight, 0f);
            // Bob scales with horizontal speed up to 6 m/s and is zero in the air.
            float move = MathF.Min(1f, new Vector2(_player.Vel.X, _player.Vel.Z).Length() / 6f) * (_player.OnGround ? 1f : 0f);
            eye.Y += MathF.Abs(MathF.Sin(_sprintBob * 1.6f)) * 0.05f * move - _landDip;
            var w = _weapons[_cur];
            if (_zoom) fovDeg = Fov * w.Def.Zoom;
            else fovDeg = Fov - 12f * _aimBlend;
            if (_tpBlend > 0f)
            {
                var right = Vector3.Normalize(Vector3.Cross(fwd, Vector3.Up));
                eye += right * 0.45f * _tpBlend;
                back = TpDistance * _tpBlend;
            }
        }
        if (back > 0f)
        {
            // Stops 0.3 m short of any wall behind the eye: with back = 2 and a hit at t = 1, back
            // becomes 0.7.
            if (_level.Grid.Cast(eye, -fwd, back + 0.3f, out float t)) back = MathF.Max(0f, t - 0.3f);
            eye -= fwd * back;
        }
    }

    // Hand space to world for AddHandsView; false when no hands are shown.
    internal bool HandsMatrix(Vector3 eye, Vector3 fwd, Vector3 up, out Matrix vm)
    {
        vm = Matrix.Identity;
        // No arms in third person, when dead, in a vehicle, when knocked, while BrAir holds, or
        // with no weapon.
        if (ThirdPersonView || _playerDead || InVehicle || _knocked || BrAir || _weapons.Count == 0) return false;
        var w = _weapons[_cur];
        float move = MathF.Min(1f, new Vector2(_player.Vel.X, _player.Vel.Z).Length() / 6f) * (_player.OnGround ? 1f : 0f);
        var bob = new Vector3(MathF.Sin(_sprintBob * 0.8f) * 0.012f, -MathF.Abs(MathF.Cos(_sprintBob * 0.8f)) * 0.01f, 0f) * move;
        // Swapping lowers the arms by up to 0.3 m, actions by 0.25 m and sprinting by 0.05 m.
        var off = bob + new Vector3(0f, -0.3f * (_swapT / SwapTime) - 0.25f * _actionBlend - 0.05f * _sprintBlend, 0f);
        if (w.Def.IsGun)
            off += Vector3.Lerp(new Vector3(0.14f, -0.16f, -0.4f), new Vector3(0f, -0.065f, -0.42f), _aimBlend) + new Vector3(0f, 0f, 0.06f * w.Kick);
        float pitch = _sway.Y + (w.Def.IsGun ? 0.08f * w.Kick : 0f) - 0.35f * _sprintBlend;
        // The rotation applies in hand space first, then the offset, then the camera's world
        // matrix.
        vm = Matrix.CreateFromYawPitchRoll(_sway.X + 0.3f * _sprintBlend, pitch, 0f) * Matrix.CreateTranslation(off)
            * Matrix.CreateWorld(eye, fwd, up);
        return true;
    }

    private void ArmColors(out Color sleeve, out Color skin)
    {
        sleeve = _botCtx.PlayerTeam == 0 ? new Color(72, 86, 60) : new Color(120, 60, 52);
        skin = new Color(212, 168, 128);
    }

    // An arm from the shoulder to a hand at at turned by r; the fist when hand.
    private void BareArm(Vector3 at, Vector3 shoulder, Matrix r, Color sleeve, Color skin, bool hand)
    {
        // The elbow sits midway, 6 cm lower, and the forearm stops at 85% of the way to the hand,
        // where the fist begins.
        var elbow = (at + shoulder) * 0.5f + Vector3.Down * 0.06f;
        Stick(_dyn, shoulder, elbow, 0.045f, sleeve);
        Stick(_dyn, elbow, Vector3.Lerp(elbow, at, 0.85f), 0.035f, sleeve);
        if (!hand) return;
        // r is a copy, so setting its translation places only this fist.
        r.Translation = at;
        _dyn.AddBox(new Vector3(-0.035f, -0.04f, -0.05f), new Vector3(0.035f, 0.03f, 0.03f), skin, r);
    }

    // A model in the hand with its grip at m's origin; a knife's grip is given in view space, where held models sit at Hold.
    private void HeldModel(WeaponDef d, Vector3 grip, Matrix m)
    {
        // Melee parts are modelled around Hold, so subtracting it turns a view-space grip into a
        // model-space one.
        if (d.Melee) grip -= Hold;
        m = Matrix.CreateTranslation(-grip) * m;
        foreach (var b in d.Parts) _dyn.AddBox(b.Min, b.Max, b.Color, m);
    }
}

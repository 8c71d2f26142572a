using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FpsBase;

// Shooting range: targets at several distances in front of the spawn fall when hit and stand up again; hits and shots on the HUD.
public partial class Game1
{
    private sealed class RangeTarget
    {
        public const float Delay = 3f;
        public Vector3 Pos;
        public float Yaw, Down, Tilt;   // Down: seconds left lying; Tilt: 0 standing .. 1 flat
        public void Update(float dt)
        {
            Down = MathF.Max(0f, Down - dt);
            Tilt = MathHelper.Clamp(Tilt + (Down > 0f ? 6f : -2f) * dt, 0f, 1f);
        }
    }

    private bool _range;
    private readonly List<RangeTarget> _targets = new();
    private int _rangeHits, _rangeShots;
    private float _rangeStamp = float.NaN;

    /// <summary>Rows of three targets from 8 to 90 m in front of the spawn, facing it.</summary>
    private void StartRange()
    {
        _targets.Clear();
        _rangeHits = _rangeShots = 0;
        float yaw = _player.Yaw;
        var fwd = new Vector3(-MathF.Sin(yaw), 0f, -MathF.Cos(yaw));
        foreach (float d in new[] { 8f, 15f, 25f, 40f, 60f, 90f })
            for (int k = -1; k <= 1; k++)
            {
                var at = _player.Pos + fwd * d + new Vector3(-fwd.Z, 0f, fwd.X) * (k * (1.5f + d * 0.1f));
                at.Y = SurfaceAt(at.X, at.Z);
                _targets.Add(new RangeTarget { Pos = at, Yaw = yaw });
            }
    }

    /// <summary>A range has no ammo limit: the gun in hand keeps its reserve full.</summary>
    private void UpdateRange(float dt)
    {
        var a = _weapons.Count > 0 ? _weapons[_cur].Def.Ammo : AmmoType.None;
        if (a != AmmoType.None) _ammo[(int)a] = AmmoCap(a);
    }

    /// <summary>The player's shot (one ray of it) up to the world at <paramref name="range"/>: counts the shot once a frame and drops the nearest standing target it crosses.</summary>
    private void RangeHit(Vector3 o, Vector3 d, float range)
    {
        if (_rangeStamp != _clock) { _rangeStamp = _clock; _rangeShots++; }
        RangeTarget hit = null;
        foreach (var tg in _targets)
            if (tg.Down <= 0f && Raycast.RayAabb(o, d, tg.Pos - new Vector3(0.35f, 0f, 0.35f), tg.Pos + new Vector3(0.35f, 1.8f, 0.35f), out float t) && t < range)
            { range = t; hit = tg; }
        if (hit == null) return;
        hit.Down = RangeTarget.Delay;
        _rangeHits++;
        _hitMarker = 0.25f;
        Sfx.Play(Sfx.Hit, 0.5f);
    }

    private void AddTargets()
    {
        foreach (var tg in _targets)
        {
            var w = Matrix.CreateRotationX(-tg.Tilt * MathHelper.PiOver2) * Matrix.CreateRotationY(tg.Yaw) * Matrix.CreateTranslation(tg.Pos);
            _dyn.AddBox(new Vector3(-0.04f, 0f, -0.04f), new Vector3(0.04f, 0.5f, 0.04f), new Color(70, 60, 50), w);
            _dyn.AddBox(new Vector3(-0.35f, 0.5f, -0.03f), new Vector3(0.35f, 1.8f, 0.03f), new Color(235, 230, 215), w);
            _dyn.AddBox(new Vector3(-0.22f, 1.03f, -0.04f), new Vector3(0.22f, 1.47f, 0.04f), new Color(200, 40, 35), w);
            _dyn.AddBox(new Vector3(-0.13f, 1.12f, -0.05f), new Vector3(0.13f, 1.38f, 0.05f), new Color(235, 230, 215), w);
            _dyn.AddBox(new Vector3(-0.05f, 1.2f, -0.06f), new Vector3(0.05f, 1.3f, 0.06f), new Color(200, 40, 35), w);
        }
    }

    private void DrawRangeHud(int s, int sm, int m)
    {
        int y = m + PixelFont.Height(s) + 2 * sm;
        PixelFont.DrawShadow(_sb, _px, "POLIGONO", m, m, s, Color.White);
        PixelFont.DrawShadow(_sb, _px, HudText.Of("BLANCOS: ", _rangeHits), m, y, sm, new Color(255, 200, 60));
        PixelFont.DrawShadow(_sb, _px, HudText.Of("DISPAROS: ", _rangeShots), m, y + PixelFont.Height(sm) + 2 * sm, sm, Color.White);
    }
}

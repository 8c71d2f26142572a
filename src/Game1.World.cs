/*
 * Lets the player open or shut the nearest door along the aim ray, then rebuilds collision so
 * movement meets the panel where it now stands. Door and glass lookups fill reused lists from the
 * level's prop cells and then run exact ray-box or box-overlap tests. Smoke is capped at 400
 * entries. Footsteps and the reload sound fire on edges: enough ground distance walked, or the
 * reload flag turning on. AddWorldEffects turns each live tracer, rocket, grenade, impact, smoke
 * puff, fire cloud and debris piece into boxes in one of three mesh builders.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

// Doors and glass in play, the collision lists, blood, debris and smoke, the player's foley, and the effects drawn into the meshes.
public partial class Game1
{
    private sealed class Debris { public Vector3 Pos, Vel; public float Life, Size; public Color Color; }
    private sealed class BloodDrop { public Vector3 Pos, Vel; public float Size, Life; }
    private sealed class Stain { public Vector3 Pos, N, U, V; public float Size, Stretch, Age; public int Seed; }
    private sealed class Smoke { public Vector3 Pos, Vel; public float Age, Life, Size; }

    private const int MaxStains = 300;
    private static readonly Color DropColor = new(120, 10, 12), FreshBlood = new(130, 12, 14), DryBlood = new(70, 18, 16);
    private readonly List<Debris> _debris = new();
    private readonly List<BloodDrop> _bloodDrops = new();
    private readonly List<Stain> _stains = new();
    private readonly List<Smoke> _smokes = new();
    private readonly List<Box> _nearBoxes = new(), _collBoxes = new(), _doorBoxes = new();
    private readonly List<Prop> _propsNear = new(), _doorNear = new();
    private int[] _nearSeen = new int[256];
    private int _nearStamp;
    /// <summary>
    /// Horizontal distance walked on the ground since the last footstep sound.
    /// </summary>
    private float _stepDist;
    /// <summary>
    /// Last frame's reload flag, so the reload sound plays once, when a reload starts.
    /// </summary>
    private bool _wasReloading;

    private void AddSmoke(Vector3 pos, Vector3 vel, float life, float size)
    {
        // Size is floored at 0.05 so a puff never collapses to nothing.
        _smokes.Add(new Smoke { Pos = pos, Vel = vel, Life = life, Size = MathF.Max(0.05f, size) });
        // Drops the oldest puffs from the front: with 401 entries, one is removed.
        if (_smokes.Count > 400) _smokes.RemoveRange(0, _smokes.Count - 400);
    }

    private void OpenDoor(Prop pr, Vector3 from)
    {
        // A door that is already open causes no swing and no collision rebuild.
        if (pr.Open) return;
        _level.SetDoor(pr, true, from);
        RebuildCollision();
    }

    // While doors swing, the walls the bots walk against follow them.
    private void UpdateNavRegion(float dt)
    {
        // A full rebuild runs on each call while any prop is on the awake list.
        if (_level.AwakeProps.Count > 0) RebuildCollision();
    }

    // The door under the crosshair within reach swings open or shut.
    private void ToggleDoorInView()
    {
        var o = _player.EyePosition;
        var d = _player.AimForward;
        // Reach ends 0.1 past the first grid hit, so a door set in that wall can still be picked;
        // with no hit it is 2.5.
        float reach = _level.Grid.Cast(o, d, 2.5f, out float wt) ? wt + 0.1f : 2.5f;
        _level.PropsNear(o.X - 2.5f, o.Z - 2.5f, o.X + 2.5f, o.Z + 2.5f, _propsNear);
        Prop door = null;
        foreach (var pr in _propsNear)
            if (pr.Alive && !pr.IsGlass && Raycast.RayAabb(o, d, pr.Min, pr.Max, out float t) && t < reach) { reach = t; door = pr; }
        if (door == null) return;
        // The door swings away from the player's position.
        _level.SetDoor(door, !door.Open, _player.Pos);
        RebuildCollision();
        PlayAt(Sfx.CarOpen, (door.Min + door.Max) * 0.5f, 30f, 0.6f);
    }

    // BotContext.DoorsBlock: a closed door across the ray from o along d within len.
    private bool DoorsBlock(Vector3 o, Vector3 d, float len)
    {
        var e = o + d * len;
        // The query rectangle is the XZ bounding box of the segment from o to e.
        _level.PropsNear(MathF.Min(o.X, e.X), MathF.Min(o.Z, e.Z), MathF.Max(o.X, e.X), MathF.Max(o.Z, e.Z), _doorNear);
        foreach (var pr in _doorNear)
            if (pr.Alive && !pr.IsGlass && !pr.Open && Raycast.RayAabb(o, d, pr.Min, pr.Max, out float t) && t < len) return true;
        return false;
    }

    private void BreakGlassAround()
    {
        var p = _player.Pos;
        _level.PropsNear(p.X - 1f, p.Z - 1f, p.X + 1f, p.Z + 1f, _propsNear);
        foreach (var pr in _propsNear.ToArray())
            if (pr.Alive && pr.IsGlass && pr.Overlaps(p - new Vector3(0.6f, 0f, 0.6f), p + new Vector3(0.6f, _player.Height + 0.3f, 0.6f))) BreakProp(pr);
    }

    private void PlayerSounds(Vector3 before)
    {
        // Landing faster than 4 plays a thud whose volume reaches 1 at speed 15; at 7.5 it is 0.5.
        if (_landSpeed > 4f) Sfx.Play(Sfx.Jump, MathF.Min(1f, _landSpeed / 15f), -0.3f);
        if (!_player.OnGround) return;
        bool low = _player.Crouching || _player.Prone;
        // Only horizontal travel counts, so falling adds nothing.
        _stepDist += new Vector2(_player.Pos.X - before.X, _player.Pos.Z - before.Z).Length();
        // Crouched or prone, a step comes every 1.2 of travel instead of 1.8, and it is quieter.
        if (_stepDist < (low ? 1.2f : 1.8f)) return;
        // Resetting to zero drops any overshoot past the step length.
        _stepDist = 0f;
        Sfx.Play(Sfx.Step, low ? 0.15f : 0.4f, Rand() * 0.1f);
    }

    private void ReloadSounds()
    {
        bool r = _weapons[_cur].Reloading;
        if (r && !_wasReloading) Sfx.Play(Sfx.Reload, 0.6f);
        _wasReloading = r;
    }

    /// <summary>
    /// Draws a square rod of half-width w from a to b.
    /// </summary>
    private static void Stick(MeshBuilder mb, Vector3 a, Vector3 b, float w, Color c)
    {
        var d = b - a;
        float len = d.Length();
        // A near-zero length is skipped, so d is never divided by zero.
        if (len < 1e-4f) return;
        d /= len;
        // The local box spans -len to 0 in Z, which CreateWorld maps from b back to a. Up switches
        // to Forward when d is almost vertical, so the basis does not degenerate.
        mb.AddBox(new Vector3(-w, -w, -len), new Vector3(w, w, 0f), c, Matrix.CreateWorld(a, d, MathF.Abs(d.Y) > 0.95f ? Vector3.Forward : Vector3.Up));
    }

    /// <summary>
    /// A cube centred at c with half-size h.
    /// </summary>
    private static void Cube(MeshBuilder mb, Vector3 c, float h, Color col) => mb.AddBox(c - new Vector3(h), c + new Vector3(h), col);

    // Tracers, rockets, grenades, impacts, smoke, fire and debris into _dyn (solid), _glow (self-lit) and _haze (see-through).
    internal void AddWorldEffects()
    {
        foreach (var t in _tracers)
        {
            var d = t.B - t.A;
            float len = d.Length();
            if (len < 0.1f) continue;
            // The head moves from A toward B as Life falls: 0.07 puts it at A, 0.035 halfway, 0 at
            // B.
            var head = t.A + d * (1f - t.Life / 0.07f);
            // The streak trails behind the head and is capped by StreakLength and by the head's
            // distance from A, so it never reaches behind A.
            Stick(_glow, head - d / len * MathF.Min(StreakLength, Vector3.Distance(head, t.A)), head, 0.008f, new Color(255, 230, 150));
        }
        foreach (var r in _rockets)
        {
            var d = Vector3.Normalize(r.Vel);
            Stick(_dyn, r.Pos - d * 0.5f, r.Pos, 0.05f, r.Shell ? new Color(90, 80, 50) : new Color(70, 80, 55));
            // The exhaust glow sits 0.6 behind the rocket and pulses in size with the clock.
            Cube(_glow, r.Pos - d * 0.6f, 0.07f + 0.03f * MathF.Sin(_clock * 60f), new Color(255, 170, 60));
        }
        // Each grenade part tumbles about X at a rate tied to the fuse, then moves to the grenade.
        foreach (var g in _grenades) foreach (var b in g.Def.Parts) _dyn.AddBox(b.Min, b.Max, b.Color, Matrix.CreateRotationX(g.Fuse * 9f) * Matrix.CreateTranslation(g.Pos));
        foreach (var i in _impacts)
            if (i.Life < 0.3f) Cube(_glow, i.Pos, i.Color.G > 200 ? 0.12f : 0.3f + (0.25f - i.Life) * 3f, i.Color);
            else Cube(_dyn, i.Pos, 0.025f, i.Color);
        foreach (var s in _smokes)
        {
            // k runs 0 to 1 over the puff's life, so alpha fades from 0.55 to 0 while the size
            // doubles.
            float k = s.Age / s.Life, a = (1f - k) * 0.55f;
            Cube(_haze, s.Pos, s.Size * (1f + k), new Color(200, 200, 200, (int)(255 * a)));
        }
        foreach (var c in _clouds)
            if (c.Fire)
                for (int i = 0; i < 10; i++)
                {
                    // Ten flames circle the cloud, with angle stepping by 2.4. (i·37 % 10) visits
                    // each tenth once for i 0..9 (i = 1 gives 0.7 of the radius). f flickers
                    // between 0 and 1.
                    float a = i * 2.4f + c.Age, r = FireRadius * 0.8f * ((i * 37 % 10) / 10f), f = 0.5f + 0.5f * MathF.Sin(_clock * 13f + i * 1.7f);
                    var p = c.Pos + new Vector3(MathF.Cos(a) * r, 0.2f + 0.3f * f, MathF.Sin(a) * r);
                    // Even and odd flames alternate between two colours.
                    Cube(_glow, p, 0.12f + 0.12f * f, i % 2 == 0 ? new Color(255, 120, 30) : new Color(255, 210, 80));
                }
        foreach (var d in _debris) Cube(_dyn, d.Pos, d.Size, d.Color);
    }
}

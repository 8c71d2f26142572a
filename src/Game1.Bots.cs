/*
 * Handles the game side of the bots: respawn placement, corpses, keeping bots from overlapping,
 * footstep sounds and the kill feed. SeparateBodies moves the ragdolls the bot context reports
 * into _corpses, which UpdateCorpses then ages and trims. _stepFrom remembers where each bot last
 * stepped; BotSteps fills it and BotRespawning clears a bot's entry after a teleport.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FpsBase;

// The game's side of the bots: their respawn, bodies left behind, keeping apart, footsteps, and the kill feed.
public partial class Game1
{
    /// <summary>
    /// Life is in seconds; below 1 it also sets the line's opacity when drawn.
    /// </summary>
    private sealed class FeedLine { public string Text; public float Life; }
    private readonly List<Ragdoll> _corpses = new();
    private readonly List<FeedLine> _feed = new();
    /// <summary>
    /// The position of each bot's last footstep, used to measure the distance walked.
    /// </summary>
    private readonly Dictionary<Bot, Vector3> _stepFrom = new();

    private IEnumerable<Ragdoll> Bodies() => _corpses;
    /// <summary>
    /// Bots are numbered from 1 by their place in _bots.
    /// </summary>
    private string BotName(Bot b) => (b.Team == PlayerTeam ? "ALIADO " : "ENEMIGO ") + (_bots.IndexOf(b) + 1);

    private void Feed(string text)
    {
        _feed.Add(new FeedLine { Text = text.Trim(), Life = 5f });
        // Only the five newest lines are kept, and the oldest goes first.
        if (_feed.Count > 5) _feed.RemoveAt(0);
    }

    // BotContext.Respawning: the bot comes back on open ground near its team's spawn.
    private void BotRespawning(Bot b)
    {
        // Bots go to one of the two team spawns, chosen by the low bit of the team number.
        b.Pos = LandSpot(_teamSpawn[b.Team & 1], 3f, 20f, 0f);
        // Forgets the old step position, so the teleport does not count as a footstep.
        _stepFrom.Remove(b);
    }

    private void UpdateCorpses(float dt)
    {
        foreach (var r in _corpses) r.Update(dt, _nav);
        // Bodies are removed after 120 s, and beyond 40 the oldest are dropped first.
        _corpses.RemoveAll(r => r.Age > 120f);
        if (_corpses.Count > 40) _corpses.RemoveRange(0, _corpses.Count - 40);
    }

    // Bodies the bots left this frame join the corpses; living bots standing in each other are pushed apart.
    private void SeparateBodies()
    {
        // Contains keeps a ragdoll reported again on a later frame from being added twice.
        foreach (var r in _botCtx.Ragdolls) if (!_corpses.Contains(r)) _corpses.Add(r);
        for (int i = 0; i < _bots.Count; i++)
            for (int j = i + 1; j < _bots.Count; j++)
            {
                Bot a = _bots[i], b = _bots[j];
                // Bots more than 1.5 m apart in height, such as on different floors, are left
                // alone.
                if (!a.Alive || !b.Alive || MathF.Abs(a.Pos.Y - b.Pos.Y) > 1.5f) continue;
                var d = new Vector2(b.Pos.X - a.Pos.X, b.Pos.Z - a.Pos.Z);
                float len = d.Length();
                if (len >= 0.6f) continue;
                // Two bots on exactly the same spot are split along X.
                d = len > 1e-4f ? d / len : Vector2.UnitX;
                // Each bot moves half the overlap, which restores the 0.6 m spacing. For example,
                // bots 0.2 m apart each move 0.2 m.
                var push = new Vector3(d.X, 0f, d.Y) * ((0.6f - len) * 0.5f);
                a.Pos -= push; b.Pos += push;
            }
    }

    private void BotSteps()
    {
        foreach (var b in _bots)
        {
            if (!b.Alive || b.InAir) continue;
            // The first sighting only records a starting point, with no sound.
            if (!_stepFrom.TryGetValue(b, out var last)) { _stepFrom[b] = b.Pos; continue; }
            float d = new Vector2(b.Pos.X - last.X, b.Pos.Z - last.Z).Length();
            // Less than 1.7 m walked makes no sound. 1.7 to 5 m plays a step. 5 m or more is a
            // jump, and the origin resets silently.
            if (d < 1.7f) continue;
            if (d < 5f) PlayAt(Sfx.Step, b.Pos, 25f, 0.5f);
            _stepFrom[b] = b.Pos;
        }
    }

    private void DrawKillFeed(int sm, int m, Viewport vp)
    {
        int h = PixelFont.Height(sm) + 2 * sm;
        for (int i = 0; i < _feed.Count; i++)
            PixelFont.DrawRight(_sb, _px, _feed[i].Text, vp.Width - m, m + i * h, sm, Color.White * MathF.Min(1f, _feed[i].Life));
    }
}

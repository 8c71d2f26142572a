/*
 * Runs defuse rounds: StartDefuse places two bomb sites between the spawns, StartRound resets the
 * field and spawns bots, and UpdateDefuse moves each round through Setup, Live and Over. Offline
 * or on the host, UpdateDefuse decides plants, defuses, wipes, the bomb's fuse and the clock. A
 * member only runs its USE bar and kill pay and copies the rest from the host through TakeDefuse.
 * Earn caps every payment. AddDefuseScene keeps the frame's view and projection, which
 * DrawDefuseHud needs to place its labels, so it must run first.
 */
using System;
using System.Collections.Generic;
using FpsBase.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// Defuse: attackers (team 0) against defenders (team 1) in rounds: buy time, the bomb at one of two sites, money for kills and rounds.
public partial class Game1
{
    internal enum Phase { Setup, Live, Over }
    /// <summary>
    /// Times are in seconds and distances in world units.
    /// </summary>
    internal const float SetupTime = 15f, RoundTime = 115f, BombTime = 40f, PlantTime = 3f, DefuseTime = 10f, SiteRadius = 5f, Reach = 1.5f,
        BuyRadius = 20f, EndTime = 6f;
    internal const int WinRounds = 5, KillPay = 300, WinPay = 3000, LosePay = 1400, PlantPay = 300, MaxMoney = 16000;
    /// <summary>
    /// In the first round bots draw only the first two entries, the pistols.
    /// </summary>
    private static readonly WeaponDef[] BotGuns = { WeaponDefs.Glock, WeaponDefs.Usp, WeaponDefs.Ak47, WeaponDefs.M4a4, WeaponDefs.Smg, WeaponDefs.Shotgun };
    internal bool _defuse, _bombSet;
    private bool _playerActing;
    internal int _defuseTeam, _winner;
    private int _site, _paidKills, _rounds;
    internal Phase _phase;
    private float _phaseTime, _bombTime, _actTime, _botActTime, _beep;
    internal readonly int[] _score = new int[2];
    internal readonly Vector3[] _sites = new Vector3[2];
    private Vector3 _bombPos;
    private Bot _actor;   // the bot planting or defusing
    internal string _why;
    private Matrix _defView, _defProj;
    /// <summary>
    /// Where each bot stood after the last SteerBots pass; a steered bot moves from here, so any
    /// movement since then is thrown away.
    /// </summary>
    private readonly Dictionary<Bot, Vector3> _botFrom = new();

    private bool MatchOver => Math.Max(_score[0], _score[1]) >= WinRounds;
    /// <summary>
    /// The beep gap follows the fuse left: 40 s gives 1 s, 10 s gives 0.25 s, and it never drops
    /// below 0.12 s.
    /// </summary>
    private float BeepLen => MathHelper.Clamp(_bombTime / BombTime, 0.12f, 1f);
    /// <summary>
    /// Planting takes 3 s, defusing 10 s, or 5 s with the kit.
    /// </summary>
    private float NeedTime(bool plant, bool kit) => plant ? PlantTime : kit ? DefuseTime / 2f : DefuseTime;

    /// <summary>A new defuse match on the built level: the team from the menu, two sites near the defenders, the first round.</summary>
    private void StartDefuse()
    {
        _botCtx.PlayerTeam = _defuseTeam;
        _score[0] = _score[1] = _rounds = 0;
        _money = 800;
        // Flat unit direction from the defenders' spawn toward the attackers'.
        var d = Vector3.Normalize(new Vector3(_teamSpawn[0].X - _teamSpawn[1].X, 0f, _teamSpawn[0].Z - _teamSpawn[1].Z));
        for (int i = 0; i < 2; i++)
            _sites[i] = LandSpot(_teamSpawn[1] + d * 25f + new Vector3(-d.Z, 0f, d.X) * (i == 0 ? 30f : -30f), 0f, 6f, 2f);
        StartRound(true);
    }

    /// <summary>Both teams at their spawns for the buy time; the dead start again with the map's loadout.</summary>
    private void StartRound(bool fresh)
    {
        // Fresh or dead players respawn with the loadout and lose the kit; survivors keep their
        // gear at full health.
        if (fresh || _playerDead) { RespawnPlayer(); _kit = false; }
        else
        {
            _player.Pos = LandSpot(_teamSpawn[PlayerTeam], 1f, 10f, 0f); _player.Vel = Vector3.Zero;
            _playerHealth = MaxHealth; _downed = _knocked = false;
        }
        _bots.Clear(); _botFrom.Clear(); _corpses.Clear(); _grenades.Clear(); _clouds.Clear(); _stepFrom.Clear();
        ClearBlood();
        // On a network match every member is marked spawned at full health.
        if (_netMatch != null) foreach (var m in _room.Members) { _netSpawned.Add(m.Slot); _netHp[m.Slot] = MaxHealth; }
        // Members spawn no bots; otherwise 9, with 4 on the player's side and 5 against.
        for (int i = 0; i < (_netMatch?.IsHost == false ? 0 : 9); i++)
        {
            int t = i < 4 ? PlayerTeam : 1 - PlayerTeam;
            _bots.Add(new Bot(LandSpot(_teamSpawn[t], 2f, 12f, 0f), 0f, t, BotGuns[_rng.Next(_rounds == 0 ? 2 : BotGuns.Length)], _rng.Next()));
        }
        _rounds++;
        _phase = Phase.Setup; _phaseTime = SetupTime;
        _bombSet = _playerActing = false; _actTime = _botActTime = 0f; _actor = null;
        // Resetting _paidKills stops kills from earlier rounds from being paid again.
        _site = _rng.Next(2); _paidKills = _kills;
    }

    private int TeamAlive(int t)
    {
        // The player counts only while up.
        int n = t == PlayerTeam && !_playerDead && !_downed ? 1 : 0;
        foreach (var b in AllBots) if (b.Up && b.Team == t) n++;
        return n;
    }

    private bool ActDone => _playerActing && _actTime >= NeedTime(PlayerTeam == 0, _kit);

    // A member's full USE bar (flag 32 of its state): the host plants or defuses for it.
    private void NetActDone(Bot b)
    {
        // The act counts only while live and the bot's team has the job: attackers before the
        // plant, defenders after.
        if (!_defuse || _phase != Phase.Live || (b.Team == 0) == _bombSet) return;
        if (_bombSet) EndRound(1, "BOMBA DESACTIVADA");
        else Plant(b.Pos);
    }

    // The host's bomb and rounds on a member: a new round starts as offline, the blast is seen and heard, the round pays.
    private void TakeDefuse(NetReader r, Phase ph, float pt)
    {
        // Fields are read in a fixed order, and that order must match what the host writes.
        bool set = r.Bool();
        var at = r.Vec();
        float left = r.Float();
        int rounds = r.Int();
        _score[0] = r.Byte(); _score[1] = r.Byte(); _winner = r.Byte(); _why = r.Str(24);
        if (!_defuse) return;
        // A new round from the host runs StartRound, then takes the host's count, since StartRound
        // adds one.
        if (rounds != _rounds) { StartRound(false); _rounds = rounds; }
        // A full local bar, with the bomb's state changed or the round over, means this player's
        // act went through, so it pays.
        if (ActDone && (set != _bombSet || ph == Phase.Over)) Earn(PlantPay);
        // The round's pay comes once, on entering Over.
        if (ph == Phase.Over && _phase != Phase.Over) Earn(_winner == PlayerTeam ? WinPay : LosePay);
        if (set && !_bombSet) Toast("BOMBA PLANTADA");
        // When the host's fuse hits zero, the member sees and hears the blast with zero damage.
        if (_bombSet && _bombTime > 0f && left <= 0f) Explode(at, 30f, 0f, null, -1, true);
        _bombSet = set; _bombPos = at; _bombTime = left; _phase = ph; _phaseTime = pt;
    }

    /// <summary>
    /// Attackers act within 5 m (flat) of either site before the plant; defenders act within 1.5 m
    /// of the bomb.
    /// </summary>
    private bool CanAct => !_playerDead && !_downed && !_knocked && !InVehicle && (PlayerTeam == 0
        ? !_bombSet && (Flat(_player.Pos, _sites[0]) < SiteRadius || Flat(_player.Pos, _sites[1]) < SiteRadius) : _bombSet && Flat(_player.Pos, _bombPos) < Reach);

    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();
    private void Earn(int n) => _money = Math.Min(MaxMoney, _money + n);

    /// <summary>Buy time, the live round (plant, defuse, wipes, the fuse, the clock), the result, then the next round or ENTER to the menu.</summary>
    internal void UpdateDefuse(float dt, KeyboardState keys)
    {
        if (_netMatch?.IsHost == false)   // a member's rounds and bomb come from the host, which plants or defuses when its USE bar is full
        {
            // Each new kill pays 300.
            if (_kills > _paidKills) { Earn((_kills - _paidKills) * KillPay); _paidKills = _kills; }
            _playerActing = _phase == Phase.Live && keys.IsKeyDown(_settings.Key("use")) && CanAct;
            // The bar stops at full and stays there until the host's state changes the phase or
            // the bomb.
            _actTime = _playerActing ? MathF.Min(_actTime + dt, NeedTime(PlayerTeam == 0, _kit)) : 0f;
            if (_phase == Phase.Live && _bombSet && (_beep -= dt) <= 0f) { _beep = BeepLen; PlayAt(Sfx.DryFire, _bombPos, 40f, 0.8f); }
            if (_phase == Phase.Over && MatchOver && keys.IsKeyDown(Keys.Enter) && _prevKeys.IsKeyUp(Keys.Enter)) GoMain();
            return;
        }
        if (_phase == Phase.Over)
        {
            // Between rounds the next starts after 6 s; once the match is over, only ENTER leaves.
            if (!MatchOver) { if ((_phaseTime -= dt) <= 0f) StartRound(false); }
            else if (keys.IsKeyDown(Keys.Enter) && _prevKeys.IsKeyUp(Keys.Enter)) GoMain();
            return;
        }
        if (_phase == Phase.Setup)
        {
            if ((_phaseTime -= dt) <= 0f) { _phase = Phase.Live; _phaseTime = RoundTime; }
            return;
        }
        if (_kills > _paidKills) { Earn((_kills - _paidKills) * KillPay); _paidKills = _kills; }
        PlayerAct(dt, keys.IsKeyDown(_settings.Key("use")));
        // PlayerAct or SteerBots may have ended the round, hence the check.
        SteerBots(dt);
        if (_phase != Phase.Live) return;
        // A defender wipe is checked first; an attacker wipe and the clock count only before the
        // plant, and after it only the fuse or a defuse ends the round.
        if (TeamAlive(1) == 0) EndRound(0, "DEFENSA ELIMINADA");
        else if (!_bombSet && TeamAlive(0) == 0) EndRound(1, "ATAQUE ELIMINADO");
        else if (_bombSet && (_bombTime -= dt) <= 0f) { Explode(_bombPos, 30f, 400f, null, -1, true); EndRound(0, "LA BOMBA EXPLOTO"); }
        else if (!_bombSet && (_phaseTime -= dt) <= 0f) EndRound(1, "SE ACABO EL TIEMPO");
        else if (_bombSet && (_beep -= dt) <= 0f)
        {
            _beep = BeepLen;
            PlayAt(Sfx.DryFire, _bombPos, 40f, 0.8f);
        }
    }

    private void EndRound(int winner, string why)
    {
        _phase = Phase.Over; _phaseTime = EndTime; _playerActing = false;
        _winner = winner; _why = why; _score[winner]++;
        // The player is paid 3000 for a round their team wins and 1400 for one it loses.
        Earn(winner == PlayerTeam ? WinPay : LosePay);
        if (MatchOver && _netMatch != null) OnOver(winner);
    }

    internal void Plant(Vector3 p)
    {
        // _beep at zero makes the first beep sound on the next frame.
        _bombSet = true; _bombPos = p; _bombTime = BombTime; _beep = 0f;
        Toast("BOMBA PLANTADA");
    }

    /// <summary>USE held: an attacker plants at a site, a defender defuses the bomb (faster with the kit).</summary>
    private void PlayerAct(float dt, bool use)
    {
        bool atk = PlayerTeam == 0;
        _playerActing = use && CanAct;
        if (!_playerActing) { _actTime = 0f; return; }
        if ((_actTime += dt) < NeedTime(atk, _kit)) return;
        _playerActing = false; _actTime = 0f;
        // Defusing pays the same PlantPay as planting.
        Earn(PlantPay);
        if (atk) Plant(_player.Pos);
        else EndRound(1, "BOMBA DESACTIVADA");
    }

    /// <summary>Bots not fighting go to the target site (or the bomb) in place of their roaming step; the first there plants or defuses.</summary>
    private void SteerBots(float dt)
    {
        Bot actor = null;
        for (int i = 0; i < _bots.Count; i++)
        {
            var b = _bots[i];
            // Bots that are down, aiming or seen for the first time only record where they stand.
            if (!b.Up || b.AimAmount > 0f || !_botFrom.TryGetValue(b, out var from)) { _botFrom[b] = b.Pos; continue; }
            bool task = (b.Team == 0) != _bombSet;
            // Without a bomb, defenders split over the sites by the parity of their index;
            // attackers all head for this round's site.
            var goal = _bombSet ? _bombPos : b.Team == 0 ? _sites[_site] : _sites[i & 1];
            float dist = Flat(goal, from);
            // The first bot in list order within reach becomes the actor and is held in place.
            if (task && dist < Reach) { actor ??= b; b.Pos = from; b.ActionAmount = 1f; continue; }
            // Bots with the job close to within 0.75; the rest stop within 8.
            if (dist > (task ? Reach * 0.5f : 8f))
            {
                var to = new Vector3(goal.X - from.X, 0f, goal.Z - from.Z) / dist;
                for (int k = 0; k < 5; k++)
                {
                    // Headings are tried straight, then −0.8, +0.8, −1.6 and +1.6 radians, until
                    // _nav.Step allows one.
                    var d = Vector3.Transform(to, Matrix.CreateRotationY((k + 1) / 2 * (k % 2 == 0 ? 0.8f : -0.8f)));
                    var q = from + d * Bot.RunSpeed * dt;
                    if (!_nav.Step(from, q.X, q.Z, out float y)) continue;
                    b.Pos = new Vector3(q.X, y, q.Z); b.Yaw = MathF.Atan2(-d.X, -d.Z); b.RunAmount = 1f;
                    break;
                }
            }
            _botFrom[b] = b.Pos;
        }
        // A new actor, or none, restarts the count.
        if (actor != _actor) { _actor = actor; _botActTime = 0f; }
        // Bots never have the kit.
        if (actor == null || (_botActTime += dt) < NeedTime(!_bombSet, false)) return;
        _actor = null;
        if (_bombSet) EndRound(1, "BOMBA DESACTIVADA");
        else Plant(actor.Pos);
    }

    /// <summary>The sites' corner posts and the planted bomb with its blinking light.</summary>
    private void AddDefuseScene()
    {
        // Kept for DrawDefuseHud's labels.
        _defView = _fx.View; _defProj = _fx.Projection;
        for (int i = 0; i < 2; i++)
            for (int k = 0; k < 4; k++)
            {
                // Posts stand at the corners of a square 0.7 of the radius out, at ±3.5.
                var p = _sites[i] + new Vector3((k & 1) == 0 ? -SiteRadius : SiteRadius, 0f, (k & 2) == 0 ? -SiteRadius : SiteRadius) * 0.7f;
                // Ground is looked up from 3 above the post.
                p.Y = GroundAt(p + Vector3.Up * 3f);
                var c = i == 0 ? new Color(220, 70, 40) : new Color(50, 110, 230);
                _dyn.AddBox(p + new Vector3(-0.06f, -0.3f, -0.06f), p + new Vector3(0.06f, 1.2f, 0.06f), c);
                _glow.AddBox(p + new Vector3(-0.1f, 1.2f, -0.1f), p + new Vector3(0.1f, 1.4f, 0.1f), c);
            }
        if (!_bombSet || _bombTime <= 0f) return;
        var b = _bombPos;
        _dyn.AddBox(b + new Vector3(-0.18f, 0f, -0.12f), b + new Vector3(0.18f, 0.14f, 0.12f), new Color(70, 64, 40));
        _dyn.AddBox(b + new Vector3(-0.12f, 0.14f, -0.08f), b + new Vector3(0.04f, 0.17f, 0.08f), new Color(30, 30, 30));
        // The light is on for the first half of each beep gap.
        if (_beep > BeepLen * 0.5f) _glow.AddBox(b + new Vector3(0.07f, 0.14f, -0.03f), b + new Vector3(0.13f, 0.2f, 0.03f), new Color(255, 40, 30));
    }

    /// <summary>Score, clock, money, site and bomb labels, the plant/defuse bar and hints, the round's and match's result.</summary>
    private void DrawDefuseHud(int s, int sm, int m, Viewport vp)
    {
        int cx = vp.Width / 2, cy = vp.Height / 2, lh = PixelFont.Height(sm) + 2 * sm;
        var red = new Color(255, 90, 70);
        void Label(string t, Vector3 p, Color c)
        {
            var q = vp.Project(p, _defProj, _defView, Matrix.Identity);
            // Only points in front of the camera, with depth between 0 and 1, get a label.
            if (q.Z > 0f && q.Z < 1f) PixelFont.DrawCentered(_sb, _px, t, (int)q.X, (int)q.Y, s, c);
        }
        Label("A", _sites[0] + Vector3.Up * 2.5f, new Color(255, 120, 90));
        Label("B", _sites[1] + Vector3.Up * 2.5f, new Color(120, 170, 255));
        if (_bombSet && _bombTime > 0f) Label("BOMBA", _bombPos + Vector3.Up * 0.6f, red);
        PixelFont.DrawCentered(_sb, _px, "ATAQUE " + _score[0] + "  -  " + _score[1] + " DEFENSA", cx, m, sm, Color.White);
        string clock = _phase == Phase.Setup ? ClockText("COMPRA ", _phaseTime) : _bombSet ? ClockText("BOMBA ", Math.Max(0f, _bombTime)) : ClockText("", _phaseTime);
        PixelFont.DrawCentered(_sb, _px, clock, cx, m + lh, s, _bombSet ? red : Color.White);
        PixelFont.DrawShadow(_sb, _px, "$" + _money, m, m, s, new Color(120, 230, 120));
        PixelFont.DrawShadow(_sb, _px, (PlayerTeam == 0 ? "ATAQUE" : "DEFENSA") + (_armor > 0f ? "  BLINDAJE " + (int)_armor : "") + (_kit ? "  KIT" : ""),
            m, m + PixelFont.Height(s) + 2 * s, sm, Menu.TextDim);
        string use = KeyName(_settings.Key("use")), hint = null;
        bool atk = PlayerTeam == 0;
        if (_playerActing)
        {
            var bar = new Rectangle(cx - 50 * s, cy + 40 * s, 100 * s, 4 * s);
            Panel(bar, 0.7f);
            // The fill is the share of the needed time done so far.
            _sb.Draw(_px, new Rectangle(bar.X, bar.Y, (int)(bar.Width * _actTime / NeedTime(atk, _kit)), bar.Height), atk ? red : new Color(90, 160, 255));
            hint = atk ? "PLANTANDO" : "DESACTIVANDO";
        }
        else if (_phase == Phase.Setup && CanBuy) hint = KeyName(_settings.Key("buy")) + ": COMPRAR";
        else if (_phase == Phase.Live && CanAct) hint = "MANTENE " + use + (atk ? " PARA PLANTAR" : " PARA DESACTIVAR");
        if (hint != null) PixelFont.DrawCentered(_sb, _px, hint, cx, cy + 32 * s, sm, Color.White);
        // On a finished network match the result band is left to DrawNetHud.
        if (_phase != Phase.Over || _netMatch is { Over: true }) return;   // a network match's end: DrawNetHud's band
        string title = MatchOver ? (_winner == PlayerTeam ? "VICTORIA" : "DERROTA") : _winner == 0 ? "GANA EL ATAQUE" : "GANA LA DEFENSA";
        PixelFont.DrawCentered(_sb, _px, title, cx, cy - 40 * s, s * 3, _winner == PlayerTeam ? new Color(120, 230, 120) : red);
        PixelFont.DrawCentered(_sb, _px, _why, cx, cy - 22 * s, s, Color.White);
        if (MatchOver) PixelFont.DrawCentered(_sb, _px, "ENTER: VOLVER AL MENU", cx, cy - 10 * s, sm, Menu.TextDim);
    }
}

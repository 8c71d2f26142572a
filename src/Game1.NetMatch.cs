/*
 * Runs a networked match on top of the single-player game. UpdateNetwork advances _netClock each
 * frame, updates the room and calls NetSync while the match is live. The host is the authority:
 * NetJudge finds deaths, due respawns and the battle royale winner, and the host broadcasts the
 * mode clock and relays hits and shells. Each member sends Msg.State 20 times a second: a client
 * sends its own soldier and any vehicle it drives, and the host sends itself, the members and its
 * bots. Other soldiers are Bot bodies in NetMatch.Bodies, keyed by member slot below BotIds or by
 * BotIds plus the host's bot index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FpsBase.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FpsBase;

// The network match: soldiers and the host's bots as NetAnim poses, hits judged by the host, deaths and respawns,
// vehicle seats and shells, the mode's clock from the host, the end; and the room's voice.
public partial class Game1
{
    /// <summary>
    /// Ids below BotIds are member slots; from BotIds up they are the host's bots by index, so host
    /// bot 2 is id 102.
    /// </summary>
    private const int NetMapSize = 1000, BotIds = 100;
    private NetMatch _netMatch;
    private Room _room;
    private VoiceChat _voice;
    private double _netClock, _netStart;
    private bool _netIdle, _talking, _voiceBlockedSaid, _netWasDead;
    private float _voiceHang, _netSend, _netModeSend;
    private byte _voiceSeq;
    private int _netWinner = -1, _netLastHit = -1;
    private readonly Dictionary<int, Queue<(double, float)>> _mouthQueue = new();
    /// <summary>
    /// Last received position of each soldier; NetSync eases each body toward it.
    /// </summary>
    private readonly Dictionary<int, Vector3> _netGoal = new();
    private readonly Dictionary<int, NetAnim> _netAnim = new();
    /// <summary>
    /// Host only: its own record of each member's health, the time of its last hit on them and when
    /// their respawn is due.
    /// </summary>
    private readonly Dictionary<int, float> _netHp = new();
    private readonly Dictionary<int, double> _netHitAt = new(), _netRespawn = new();
    /// <summary>
    /// The slot credited with the last hit on each local bot; -1 when no member is credited.
    /// </summary>
    private readonly Dictionary<Bot, int> _netHitBy = new();
    /// <summary>
    /// Members that the host has told to respawn and whose alive state it will now accept.
    /// </summary>
    private readonly HashSet<int> _netSpawned = new();
    private readonly List<Bot> _netTargets = new();
    /// <summary>
    /// Each host bot's alive flag from the previous NetJudge, used to detect deaths.
    /// </summary>
    private bool[] _netBotAlive = Array.Empty<bool>();

    private int MySlotId => _netMatch?.MySlot ?? 0;
    /// <summary>
    /// Respawns happen only in the practice mode.
    /// </summary>
    private bool NetRespawns => !_br && !_defuse;
    private IEnumerable<Bot> AllBots => _netMatch == null ? _bots : _bots.Concat(_netMatch.Bodies.Values);

    private void UpdateNetwork(float dt)
    {
        // The clock runs even without a room, because SearchRooms times its searches with it.
        _netClock += dt;
        SearchRooms();
        if (_room == null) return;
        _room.Update();
        // A rejection before the match starts drops the room and shows the reason. During a match
        // the reason is kept for the HUD and NetToLobby.
        if (_room.Reason != RejectReason.None && _netMatch == null)
        {
            var why = RejectText.Of(_room.Reason);
            _room = null;
            if (_screen == Screen.Lobby) MGo(_mBack);
            _netMsg = why;
        }
        else if (NetLive) NetSync(dt);
    }

    // Every member builds the room's map; the seeded _rng also puts the bots, vehicles and team spawns in the same places.
    private void BeginNetMatch()
    {
        var c = _room.Config;
        _br = c.Mode == 1; _defuse = c.Mode == 2; _range = false;
        _netMatch = new NetMatch(_room);
        _netGoal.Clear(); _netAnim.Clear(); _netHp.Clear(); _netHitAt.Clear(); _netRespawn.Clear(); _netHitBy.Clear(); _netSpawned.Clear();
        _netBotAlive = Array.Empty<bool>();
        _netWinner = _netLastHit = -1; _netWasDead = false;
        // The shared MapSeed makes every member generate the same map and placements.
        _rng = new Random(c.MapSeed);
        _pendingMap = WorldGen.Generate(new GeneratorData { Biome = c.Biome, Seed = c.MapSeed, Size = NetMapSize }, null);
        _pendingFrames = 0;
    }

    // Called at the end of StartGame: my team, the host's bots hunt the members too, clients keep no bots of their own.
    private void NetSetup()
    {
        int team = _room.Me?.Team ?? 0;
        _botCtx.PlayerTeam = team;
        if (_netMatch.IsHost) _botCtx.Bots = _netTargets;
        else _bots.Clear();
        _rng = new Random();
        // team & 1 picks between the two team spawns; battle royale keeps its own start.
        if (!_br) _player.Pos = LandSpot(_teamSpawn[team & 1], 1f, 10f, 0f);
        // NetJudge waits 5 seconds from this moment before checking for a battle royale winner.
        _netStart = _netClock;
    }

    // Back to the lobby when the match ended (or a member is out of it for good) and the room lives; else out of the room.
    private bool NetToLobby => _room?.Reason == RejectReason.None && (_netMatch.Over || !_room.IsHost && _playerDead && !NetRespawns);

    // Leaving the match (GoMain); the host leaving mid-match closes the room.
    private Screen NetQuit()
    {
        // Evaluated before _netMatch is cleared, because NetToLobby reads _netMatch.
        bool lobby = _netMatch != null && NetToLobby;
        _netMatch = null;
        if (lobby)
        {
            // The host sets the room back to Lobby, so it admits members again.
            if (_room.IsHost) _room.Authority.State = RoomState.Lobby;
            _mSel = 0;
            return Screen.Lobby;
        }
        _room?.Leave();
        _room = null;
        return Screen.Main;
    }

    private string NetReturnHint() => NetToLobby ? "ENTER: VOLVER A LA SALA" : _room?.Reason == RejectReason.None ? "ENTER: CERRAR LA SALA" : "ENTER: VOLVER AL MENU";

    private void NetSync(float dt)
    {
        var net = _netMatch;
        bool host = net.IsHost;
        if (host)
        {
            // Rebuilt every frame, so the host's bots see its own bots and the current member
            // bodies.
            _netTargets.Clear();
            _netTargets.AddRange(_bots);
            _netTargets.AddRange(net.Bodies.Values);
            NetJudge();
        }
        else _bots.Clear();
        foreach (var kv in net.Bodies)
        {
            var b = kv.Value;
            // A body more than 4 units from its target (squared distance 16) snaps to it.
            // Otherwise it moves dt*12 of the gap each frame, about 0.2 at 60 frames per second.
            if (_netGoal.TryGetValue(kv.Key, out var g)) b.Pos = Vector3.DistanceSquared(b.Pos, g) > 16f ? g : Vector3.Lerp(b.Pos, g, MathF.Min(1f, dt * 12f));
            b.Animate(dt);
        }
        if (host && (_netModeSend -= dt) <= 0f)
        {
            // The mode state goes out 4 times a second. OnNetMessage reads these fields in the
            // same order.
            _netModeSend = 0.25f;
            _room.SendToAll(new NetWriter(Msg.Mode).Float(_planeT).Vec(new Vector3(_zoneC, _zoneR)).Vec(new Vector3(_zoneToC, _zoneToR))
                .Float(_zoneTime).Int(_zonePhase).Bool(_zoneClosing).Byte((byte)_phase).Float(_phaseTime)
                .Bool(_bombSet).Vec(_bombPos).Float(_bombTime).Int(_rounds).Byte((byte)_score[0]).Byte((byte)_score[1]).Byte((byte)_winner).Str(_why).ToArray(), false);
        }
        if ((_netSend -= dt) > 0f) return;
        // State is sent every 0.05 seconds, 20 times a second; the sender's own slot always comes
        // first.
        _netSend = 0.05f;
        var ids = new List<int> { net.MySlot };
        if (host)
        {
            // Members are relayed only once a pose has arrived from them.
            foreach (int id in net.Bodies.Keys) if (id < BotIds && _netAnim.ContainsKey(id)) ids.Add(id);
            for (int i = 0; i < _bots.Count; i++) ids.Add(BotIds + i);
        }
        for (int at = 0; at < ids.Count; at += 16)   // a datagram holds about 20 soldiers: battle royale's squads take several
        {
            // For example, 37 ids go out as batches of 16, 16 and 5.
            int n = Math.Min(16, ids.Count - at);
            // The header carries the host's bot count, so clients can drop bodies of bots that no
            // longer exist.
            var w = new NetWriter(Msg.State).Int(host ? _bots.Count : 0).Byte((byte)n);
            for (int k = at; k < at + n; k++) PutId(w, ids[k]);
            // Vehicles ride only in the last batch. The host sends all of them; a client sends
            // only those where it holds seat 0.
            var mine = _vehicles.FindAll(v => at + n >= ids.Count && (host || v.SeatSlot[0] == net.MySlot));
            w.Byte((byte)mine.Count);
            foreach (var v in mine)
                w.Byte((byte)_vehicles.IndexOf(v)).Vec(v.Pos).Float(v.Yaw).Float(v.Pitch).Float(v.Roll).Float(v.Speed).Float(v is Tank t ? t.TurretYaw : 0f).Bool(v.Burnt);
            if (host) _room.SendToAll(w.ToArray(), false);
            else _room.SendToHost(w.ToArray(), false);
        }
    }

    // One soldier into the state: mine, a member's relayed by the host, or one of the host's bots.
    private void PutId(NetWriter w, int id)
    {
        var net = _netMatch;
        if (id == net.MySlot)
        {
            var me = new NetAnim
            {
                BodyYaw = _player.Yaw, AimPitch = _player.Pitch, Run = new Vector2(_player.Vel.X, _player.Vel.Z).Length() / 5f, Aim = Aiming ? 1f : 0f,
                Crouch = _player.Crouching || _player.Prone ? 1f : 0f, Reload = _cur < _weapons.Count && _weapons[_cur].Reloading ? 0.5f : 0f,
                InAir = !_player.OnGround, Downed = _downed, Seed = id * 7919 + 3, VehId = _veh == null ? -1 : _vehicles.IndexOf(_veh), SeatIdx = Math.Max(0, _vehSeat),
            };
            // Flag bits: 1 alive, 8 in the plane and 16 otherwise airborne in battle royale, 32
            // ActDone. Put adds 2 and 4.
            Put(w, id, _player.Pos, me, (_playerDead ? 0 : 1) | (BrAir ? _brStage == BrStage.Plane ? 8 : 16 : 0) | (ActDone ? 32 : 0), PlayerTeam,
                _cur < _weapons.Count ? _weapons[_cur].Def : null, _playerHealth);
        }
        else if (id < BotIds)
        {
            var b = net.Bodies[id];
            // A relayed member uses the last received target and pose, and the host's health
            // figure, defaulting to MaxHealth.
            Put(w, id, _netGoal[id], _netAnim[id], (b.Alive ? 1 : 0) | b.Air << 3, b.Team, b.Gun, _netHp.GetValueOrDefault(id, MaxHealth));
        }
        else
        {
            var b = _bots[id - BotIds];
            Put(w, id, b.Pos, new NetAnim { BodyYaw = b.Yaw, AimPitch = b.AimPitch, Run = b.RunAmount, Aim = b.AimAmount, Crouch = b.CrouchAmount,
                Reload = b.Reload, InAir = b.InAir, Downed = b.Down > 0f, Seed = b.Seed, VehId = -1 }, (b.Alive ? 1 : 0) | b.Air << 3, b.Team, b.Gun, b.Health);
        }
    }

    /// <summary>
    /// Clamps to 0..1 and scales to a byte; 0.5 becomes 127.
    /// </summary>
    private static byte U8(float v) => (byte)(MathHelper.Clamp(v, 0f, 1f) * 255f);

    private static void Put(NetWriter w, int id, Vector3 pos, NetAnim a, int flags, int team, WeaponDef gun, float hp)
    {
        flags |= (a.InAir ? 2 : 0) | (a.Downed ? 4 : 0);
        // The field order must match Take exactly. Health is clamped to a byte, and the vehicle
        // index is sent plus 1, so no vehicle (-1) becomes 0.
        w.Int(id).Vec(pos).Float(a.BodyYaw).Float(a.AimPitch).Byte((byte)flags).Byte((byte)team).Byte(U8(a.Run)).Byte(U8(a.Aim)).Byte(U8(a.Crouch))
            .Byte(U8(a.Reload)).Byte((byte)MathHelper.Clamp(hp, 0f, 255f)).Int(a.Seed).Byte((byte)(a.VehId + 1)).Byte((byte)a.SeatIdx).Str(gun?.Id);
    }

    private void TakeState(NetReader r, RoomMember from)
    {
        var net = _netMatch;
        int bots = r.Int();
        for (int n = r.Byte(); n > 0; n--) Take(r, from);
        if (!net.IsHost)
            foreach (int id in new List<int>(net.Bodies.Keys))
                if (id >= BotIds + bots) net.Bodies.Remove(id);
        for (int n = r.Byte(); n > 0; n--)
        {
            int i = r.Byte();
            var p = r.Vec();
            float yaw = r.Float(), pitch = r.Float(), roll = r.Float(), speed = r.Float(), turret = r.Float();
            bool burnt = r.Bool();
            // Every field is read before the skip, so the reader stays aligned for the next
            // vehicle.
            if (i >= _vehicles.Count) continue;
            var v = _vehicles[i];
            // A client also ignores updates for the vehicle it is driving itself.
            if (net.IsHost ? v.SeatSlot[0] != from.Slot : v == _veh && _vehSeat == 0) continue;   // only the driver (or the host) says where it is
            v.Pos = p; v.Yaw = yaw; v.Pitch = pitch; v.Roll = roll; v.Speed = speed; v.Burnt = burnt;
            // Setting the target too keeps local turret motion from pulling it back.
            if (v is Tank t) t.TurretYaw = t.TurretTarget = turret;
        }
    }

    // One soldier's state; the host only takes each member's own.
    private void Take(NetReader r, RoomMember from)
    {
        var net = _netMatch;
        int id = r.Int();
        var pos = r.Vec();
        var a = new NetAnim { BodyYaw = r.Float(), AimPitch = r.Float() };
        int flags = r.Byte(), team = r.Byte();
        a.Run = r.Byte() / 255f; a.Aim = r.Byte() / 255f; a.Crouch = r.Byte() / 255f; a.Reload = r.Byte() / 255f;
        a.InAir = (flags & 2) != 0; a.Downed = (flags & 4) != 0;
        if (a.Downed) { a.Crouch = 1f; a.Run = a.Aim = 0f; }   // downed: crouched and still, as a downed bot is drawn
        float hp = r.Byte();
        a.Seed = r.Int(); a.VehId = r.Byte() - 1; a.SeatIdx = r.Byte();
        // An unknown gun id falls back to fists.
        var gun = WeaponDefs.ById(r.Str(16)) ?? WeaponDefs.Fists;
        // All fields were read before these early returns. Each member ignores its own echo, and
        // the host ignores a member's reports about other soldiers.
        if (id == net.MySlot || net.IsHost && id != from.Slot) return;
        bool alive = (flags & 1) != 0;
        // A body is created the first time its id is seen.
        if (!net.Bodies.TryGetValue(id, out var b)) net.Bodies[id] = b = new Bot(pos, a.BodyYaw, team, gun, a.Seed) { Alive = alive };
        if (b.Team != team) { b.Team = team; b.Look = CharacterLook.For(team, a.Seed); }
        if (net.IsHost)
        {
            _netAnim[id] = a;
            // Flag 32 reports ActDone. A return to life is accepted only after the host granted it
            // through NetJudge's respawn.
            if (!alive && b.Alive) NetKill(id, -1);                               // died on its own side: a fall, a fire
            else if ((flags & 32) != 0 && b.Alive) NetActDone(b);
            else if (alive && !b.Alive && _netSpawned.Remove(id)) { b.Alive = true; b.Pos = pos; }
            // For 1 second after its own hit, the host keeps its figure over the member's report.
            // A hit at 10.0 s ignores a report at 10.5 s.
            if (_netClock - _netHitAt.GetValueOrDefault(id, -9) > 1) _netHp[id] = hp;
        }
        else if (alive != b.Alive)
        {
            if (alive) { b.Alive = true; b.Pos = pos; }
            else BodyDown(b);
        }
        b.Yaw = a.BodyYaw; b.AimPitch = a.AimPitch; b.RunAmount = a.Run; b.AimAmount = a.Aim; b.CrouchAmount = a.Crouch;
        // Bits 3 and 4 of the flags give the Air stage.
        b.Reload = a.Reload; b.InAir = a.InAir; b.Gun = gun; b.Air = flags >> 3 & 3; b.Seat = 0f;
        if (a.VehId >= 0 && a.VehId < _vehicles.Count)
        {
            var v = _vehicles[a.VehId];
            b.Seat = 1f; b.SeatFrame = v.SeatMatrix(a.SeatIdx); b.Yaw = v.Yaw;
            // A seated soldier is placed from the seat's frame, 0.45 below it.
            pos = b.SeatFrame.Translation - new Vector3(0f, 0.45f, 0f);
        }
        _netGoal[id] = pos;
        // Only members' positions go into NetMatch.Pos.
        if (id < BotIds) net.Pos[id] = pos;
    }

    private int NetAlive() => _netMatch?.Bodies.Values.Count(b => b.Alive) ?? 0;

    private void BodyDown(Bot b)
    {
        b.Alive = false;
        _corpses.Add(new Ragdoll(b.Pos, b.Yaw, b.Look, b.Kit, Vector3.Zero));
    }

    private void AddNetBodies()
    {
        if (_netMatch != null)
            foreach (var b in _netMatch.Bodies.Values) if (b.Alive && b.Air != 1) BotModel.Build(_dyn, b);
    }

    // Trace's hook: the members' and the host's soldiers stand in the way of shots too.
    private void NetTrace(Vector3 o, Vector3 d, ref float best, ref Bot bot, ref Vehicle veh)
    {
        if (_netMatch == null) return;
        // Only living bodies on the ground (Air 0) block shots.
        foreach (var b in _netMatch.Bodies.Values)
            if (b.Alive && b.Air == 0 && Raycast.RayAabb(o, d, b.BodyMin, b.BodyMax, out float t) && t < best) { best = t; bot = b; veh = null; }
    }

    // HurtBot's hook: a hit on a networked soldier goes to the host, who judges it; true when it was one.
    private bool NetHurt(Bot b, float dmg, Vector3 dir, Vector3 at, bool byPlayer, int zone)
    {
        var net = _netMatch;
        if (net == null) return false;
        int id = -1;
        foreach (var kv in net.Bodies) if (kv.Value == b) id = kv.Key;
        // A body not in Bodies is a local bot. Its hitter is recorded for kill credit, and false
        // lets the normal damage go on.
        if (id < 0) { _netHitBy[b] = byPlayer ? net.MySlot : -1; return false; }
        // A dead networked body absorbs the shot with no effect.
        if (!b.Alive) return true;
        SpillBlood(at, dir, dmg);
        if (byPlayer) { _hitMarker = 0.25f; Sfx.Play(Sfx.Hit, 0.5f); }
        if (net.IsHost) NetDamage(id, dmg, zone, at, dir, byPlayer ? net.MySlot : -1);
        else if (byPlayer) _room.SendToHost(new NetWriter(Msg.Hit).Int(id).Float(dmg).Byte((byte)zone).Vec(at).Vec(dir).ToArray());
        return true;
    }

    // The host's word on a hit: its own player and bots take it as usual; a member's health drops and at zero it dies.
    private void NetDamage(int victim, float dmg, int zone, Vector3 at, Vector3 dir, int by)
    {
        var net = _netMatch;
        // The host's own player is hurt with the source placed 5 units back along the shot.
        if (victim == net.MySlot) { _netLastHit = by; HurtPlayer(dmg, at - dir * 5f, zone); return; }
        if (victim >= BotIds)
        {
            if (victim - BotIds >= _bots.Count) return;
            var bot = _bots[victim - BotIds];
            // Passed as not by the player; the credit comes from _netHitBy instead.
            HurtBot(bot, dmg, dir, at, false, zone);
            _netHitBy[bot] = by;
            return;
        }
        if (!net.Bodies.TryGetValue(victim, out var b) || !b.Alive) return;
        float hp = _netHp.GetValueOrDefault(victim, MaxHealth) - dmg;
        _netHp[victim] = hp; _netHitAt[victim] = _netClock;
        var m = _room.Members.Find(x => x.Slot == victim);
        // The member learns its new health, floored at 0.
        if (m != null) _room.SendTo(m, new NetWriter(Msg.Hurt).Float(MathF.Max(0f, hp)).ToArray());
        if (hp <= 0f) NetKill(victim, by);
    }

    private void NetKill(int victim, int killer)
    {
        _room.SendToAll(new NetWriter(Msg.Kill).Int(victim).Int(killer).ToArray());
        OnKill(victim, killer);
        // In practice, the victim comes back 5 seconds later through NetJudge.
        if (NetRespawns) _netRespawn[victim] = _netClock + 5;
    }

    private void OnKill(int victim, int killer)
    {
        var net = _netMatch;
        // A kill on oneself gives no credit.
        if (killer == net.MySlot && victim != killer) _kills++;
        if (victim == net.MySlot) { if (!_playerDead) Die(); return; }
        if (net.Bodies.TryGetValue(victim, out var b) && b.Alive) BodyDown(b);
        // The feed reads "killer > victim", or "> victim" when no one is credited.
        Feed((killer >= 0 ? NetName(killer) + " " : "") + "> " + NetName(victim));
    }

    private string NetName(int id) => id == _netMatch.MySlot ? "TU"
        : id >= BotIds ? (_netMatch.Bodies.TryGetValue(id, out var b) && b.Team == PlayerTeam ? "ALIADO " : "ENEMIGO ") + (id - BotIds + 1)
        : _room.Members.Find(m => m.Slot == id)?.Name ?? "?";

    // Host, each frame: its own death and its bots' go to everyone, respawns fall due, and in battle royale the last team standing wins.
    private void NetJudge()
    {
        var net = _netMatch;
        // The assignment inside the test makes this true only on the frame the host newly dies;
        // the last hitter gets the credit.
        if (_playerDead != _netWasDead && (_netWasDead = _playerDead)) NetKill(net.MySlot, _netLastHit);
        // The array is rebuilt when the bot count changes, so indexes stay aligned.
        if (_netBotAlive.Length != _bots.Count) _netBotAlive = _bots.ConvertAll(b => b.Alive).ToArray();
        for (int i = 0; i < _bots.Count; i++)
        {
            if (_netBotAlive[i] && !_bots[i].Alive)
                _room.SendToAll(new NetWriter(Msg.Kill).Int(BotIds + i).Int(_netHitBy.GetValueOrDefault(_bots[i], -1)).ToArray());
            _netBotAlive[i] = _bots[i].Alive;
        }
        // Loops over a copy, because due entries are removed inside the loop.
        foreach (var kv in new List<KeyValuePair<int, double>>(_netRespawn))
        {
            if (kv.Value > _netClock) continue;
            _netRespawn.Remove(kv.Key);
            if (kv.Key == net.MySlot) { RespawnPlayer(); _netLastHit = -1; continue; }
            var m = _room.Members.Find(x => x.Slot == kv.Key);
            // A member that has left is dropped with no respawn.
            if (m == null) continue;
            _netSpawned.Add(m.Slot); _netHp[m.Slot] = MaxHealth;
            _room.SendTo(m, new NetWriter(Msg.Spawn).ToArray());
        }
        if (!_br || net.Over || _netClock - _netStart < 5) return;
        // One bit per team still alive; teams 0 and 2 give binary 101.
        int alive = _playerDead ? 0 : 1 << PlayerTeam;
        foreach (var b in net.Bodies.Values) if (b.Alive) alive |= 1 << b.Team;
        foreach (var b in _bots) if (b.Alive) alive |= 1 << b.Team;
        // Returns while more than one bit is set, meaning at least two teams remain.
        if ((alive & (alive - 1)) != 0) return;
        // With one bit set, Log2 gives that team; with none alive the result is -1.
        int win = alive == 0 ? -1 : System.Numerics.BitOperations.Log2((uint)alive);
        OnOver(win);
    }

    // The match is over (battle royale's last team, defuse's last round): the host tells the members.
    private void OnOver(int win)
    {
        if (_netMatch.IsHost) _room.SendToAll(new NetWriter(Msg.Over).Int(win).ToArray());
        _netMatch.Over = true;
        _netWinner = win;
        // A loss places the player 2nd or lower.
        if (_br) { _brOver = true; _brWon = win == PlayerTeam; _brPlace = _brWon ? 1 : Math.Max(2, _brPlace); }
    }

    private void RequestSeat(Vehicle v, int seat)
    {
        int i = _vehicles.IndexOf(v);
        // A client asks the host. The host takes a free seat itself and announces it.
        if (!_netMatch.IsHost) _room.SendToHost(new NetWriter(Msg.Seat).Byte((byte)i).Byte((byte)seat).Int(MySlotId).ToArray());
        else if (v.SeatSlot[seat] < 0) { StartEnter(v, seat); SeatSay(i, seat, MySlotId); }
    }

    private void ReleaseSeat(Vehicle v, int seat)
    {
        if (seat == 0) v.Driven = false;
        if (v.SeatSlot[seat] != MySlotId) return;
        v.SeatSlot[seat] = -1;
        if (_netMatch == null) return;
        var d = new NetWriter(Msg.Seat).Byte((byte)_vehicles.IndexOf(v)).Byte((byte)seat).Int(-1).ToArray();
        if (_netMatch.IsHost) _room.SendToAll(d); else _room.SendToHost(d);
    }

    private void SeatSay(int i, int seat, int slot) => _room.SendToAll(new NetWriter(Msg.Seat).Byte((byte)i).Byte((byte)seat).Int(slot).ToArray());

    // A seat asked for or left: the host grants a free seat and tells everyone; a member enters the seat granted to it.
    private void OnSeat(NetReader r, RoomMember from)
    {
        int i = r.Byte(), seat = r.Byte(), slot = r.Int();
        if (i >= _vehicles.Count || seat >= _vehicles[i].SeatSlot.Length) return;
        var v = _vehicles[i];
        if (_netMatch.IsHost)
        {
            // A claim needs a free seat, and a release needs the sender to hold that seat.
            if (slot >= 0 ? v.SeatSlot[seat] >= 0 : v.SeatSlot[seat] != from.Slot) return;
            // The seat goes to the sender's slot, whatever slot the message names.
            v.SeatSlot[seat] = slot < 0 ? -1 : from.Slot;
            SeatSay(i, seat, v.SeatSlot[seat]);
        }
        else if (slot == MySlotId && _veh == null && !_playerDead) StartEnter(v, seat);
        else if (slot != MySlotId) v.SeatSlot[seat] = slot;
    }

    // The crew gun's round: sent to the host, who passes it on; everyone else flies the same shell.
    private void NetVehicleFire(Tank t, Vector3 origin, Vector3 dir)
    {
        if (_netMatch == null) return;
        var d = new NetWriter(Msg.Fire).Int(MySlotId).Byte((byte)_vehicles.IndexOf(t)).Vec(origin).Vec(dir).Byte((byte)PlayerTeam).ToArray();
        if (_netMatch.IsHost) _room.SendToAll(d); else _room.SendToHost(d);
    }

    private void OnFire(NetReader r, RoomMember from)
    {
        int slot = r.Int(), i = r.Byte();
        Vector3 o = r.Vec(), dir = r.Vec();
        int team = r.Byte();
        if (_netMatch.IsHost)
            foreach (var m in _room.Members)
                if (m != from) _room.SendTo(m, new NetWriter(Msg.Fire).Int(from.Slot).Byte((byte)i).Vec(o).Vec(dir).Byte((byte)team).ToArray());
        // A member skips its own shell, which it already fired locally.
        if (slot == MySlotId || i >= _vehicles.Count || _vehicles[i] is not Tank t) return;
        // Ignore keeps the shell from striking the tank that fired it.
        _rockets.Add(new Rocket { Pos = o, Vel = dir * ShellSpeed, Team = team, Life = 5f, Puff = 1f, Shell = true, Ignore = t, Owner = _netMatch.Bodies.GetValueOrDefault(slot) });
        t.Recoil = 1f;
        PlayAt(Sfx.Explosion, o, 300f, 0.8f);
    }

    // Everything the room says during the match; Start and Team also in the lobby.
    private bool OnNetMessage(NetReader r, RoomMember from)
    {
        bool host = _room.IsHost;
        if (r.Type == Msg.Start) { if (!host) BeginNetMatch(); return true; }
        if (r.Type == Msg.Team) { if (host) SetTeam(from, r.Int()); return true; }
        // Messages other than Start and Team are dropped outside a live match.
        if (_netMatch == null || !NetLive) return true;
        switch (r.Type)
        {
            case Msg.Voice: return OnVoiceMessage(r, from);
            case Msg.State: TakeState(r, from); break;
            case Msg.Seat: OnSeat(r, from); break;
            case Msg.Fire: OnFire(r, from); break;
            // Damage is capped at 500 and credited to the sending member's slot.
            case Msg.Hit: if (host) NetDamage(r.Int(), MathF.Min(r.Float(), 500f), r.Byte(), r.Vec(), r.Vec(), from.Slot); break;
            case Msg.Hurt when !host: _playerHealth = r.Float(); _damageFlash = 0.35f; Sfx.Play(Sfx.Hurt, 0.6f); break;
            case Msg.Kill when !host: OnKill(r.Int(), r.Int()); break;
            case Msg.Spawn when !host: RespawnPlayer(); break;
            case Msg.Over when !host: OnOver(r.Int()); break;
            // Fields are read in the order the host wrote them in NetSync. The plane's position is
            // rebuilt from the received fraction of its path.
            case Msg.Mode when !host:
                _planeT = r.Float();
                var z = r.Vec(); var zt = r.Vec();
                _zoneC = new Vector2(z.X, z.Y); _zoneR = z.Z; _zoneToC = new Vector2(zt.X, zt.Y); _zoneToR = zt.Z;
                _zoneTime = r.Float(); _zonePhase = r.Int(); _zoneClosing = r.Bool();
                if (_br) _planePos = _planeStart + _planeDir * (_planeLen * _planeT);
                TakeDefuse(r, (Phase)r.Byte(), r.Float());
                break;
        }
        return true;
    }

    private void DrawNetHud(int s, int sm, Viewport vp)
    {
        // Battle royale shows its own result, so this banner is for the other modes.
        if (_netMatch is not { Over: true } || _br) return;
        var band = new Rectangle(0, vp.Height / 2 - 30 * s, vp.Width, 40 * s);
        _sb.Draw(_px, band, Color.Black * 0.6f);
        _sb.Draw(_px, new Rectangle(0, band.Y, vp.Width, s), Menu.Accent);
        string title = _room.Reason != RejectReason.None ? RejectText.Of(_room.Reason)
            : _netWinner < 0 ? "NADIE QUEDO EN PIE" : _netWinner == PlayerTeam ? "GANO TU EQUIPO" : "GANO EL EQUIPO " + (_netWinner + 1);
        PixelFont.DrawCentered(_sb, _px, title, vp.Width / 2, band.Y + 8 * s, s * 2, Color.White);
        PixelFont.DrawCentered(_sb, _px, NetReturnHint(), vp.Width / 2, band.Bottom - 10 * s, sm, Menu.Accent);
    }
}

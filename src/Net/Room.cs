/*
 * Runs a game room over an ITransport. On the host, RoomAuthority decides who may join and keeps
 * the member list that every roster is built from. On both sides, Room pumps transport events,
 * handles the join handshake and the roster, and passes every other message to Handlers. A client
 * connects, sends Hello, and then receives either Welcome with its slot and the roster, or Reject
 * with a reason. While the room lives, the host resends the roster every second, which also tells
 * clients the host is still there. Once Reason is set, the transport is stopped and the room is
 * over for this side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FpsBase.Net;

// La sala: quien entra (RoomAuthority, en el anfitrion) y el ida y vuelta de mensajes (Room).
public sealed class RoomConfig
{
    /// <summary>
    /// Compared against the protocol a client sends in Hello; a mismatch is rejected with Version.
    /// </summary>
    public const int CurrentProtocol = 9;
    public int Protocol = CurrentProtocol;
    public int Capacity = 8, TeamCount = 2, Mode, MapSeed;
    public string Biome = "verde", Password = "";
    public bool Locked; // leido de la red: la sala pide contrasena (la contrasena no viaja)

    /// <summary>
    /// Ceiling division, so the seats per team cover the whole capacity: 8 seats over 2 teams gives
    /// 4, and 7 over 3 gives 3. With one team, the whole capacity is the limit.
    /// </summary>
    public int TeamCapacity => TeamCount > 1 ? (Capacity + TeamCount - 1) / TeamCount : Capacity;

    public void Write(NetWriter w)
    {
        // The password itself is never written; readers only learn that one is set, through the
        // final bool. The field order must match Read.
        w.Int(Protocol).Int(Capacity).Int(TeamCount).Int(Mode).Int(MapSeed).Str(Biome)
            .Bool(Locked || !string.IsNullOrEmpty(Password));
    }

    public static RoomConfig Read(NetReader r)
    {
        // Password stays empty here, so a client's copy of the config never holds the host's
        // password.
        return new RoomConfig
        {
            Protocol = r.Int(), Capacity = r.Int(), TeamCount = r.Int(), Mode = r.Int(), MapSeed = r.Int(),
            Biome = r.Str(16), Locked = r.Bool()
        };
    }
}

public sealed class RoomMember
{
    public int Slot, Team;
    public object Peer; // null = el anfitrion en su propia sala
    public string Name, Id;
}

/// <summary>
/// Exists only on the host. The constructor seats the host in slot 0, with a null peer.
/// </summary>
public sealed class RoomAuthority
{
    /// <summary>
    /// The first 12 hex digits of a fresh GUID.
    /// </summary>
    public readonly string RoomId = Guid.NewGuid().ToString("N").Substring(0, 12);
    public readonly RoomConfig Config;
    public RoomState State;
    public readonly List<RoomMember> Members = new List<RoomMember>();
    private readonly HashSet<string> _banned = new HashSet<string>();

    public RoomAuthority(RoomConfig config, string name, string id, int team)
    {
        Config = config;
        Members.Add(new RoomMember { Slot = 0, Name = ServerAddress.CleanName(name), Id = id, Team = PickTeam(team) });
    }

    public int TeamMembers(int team)
    {
        return Members.FindAll(m => m.Team == team).Count;
    }

    // Fuera de rango = el equipo con menos gente.
    private int PickTeam(int team)
    {
        if (Config.TeamCount <= 1)
        {
            return 0;
        }

        if (team >= 0 && team < Config.TeamCount)
        {
            return team;
        }

        // Ties go to the lower team number, since only a strictly smaller count replaces best:
        // with teams at 2, 1 and 1 members, the pick is team 1.
        int best = 0;
        for (int t = 1; t < Config.TeamCount; t++)
        {
            if (TeamMembers(t) < TeamMembers(best))
            {
                best = t;
            }
        }

        return best;
    }

    /// <summary>
    /// The order of the checks decides which reason a client sees: a wrong version is reported
    /// before a ban, and a started room before a wrong password. On success, member holds the new
    /// seat and is already in Members.
    /// </summary>
    public RejectReason Admit(object peer, int protocol, string id, string name, string password, int team,
        out RoomMember member)
    {
        member = null;
        if (protocol != Config.Protocol) return RejectReason.Version;
        if (_banned.Contains(id)) return RejectReason.Banned;
        // Ids must be unique among members, so a second connection with the same id is refused.
        if (Members.Exists(m => m.Id == id)) return RejectReason.Duplicate;
        if (State != RoomState.Lobby) return RejectReason.Started;
        if (!string.IsNullOrEmpty(Config.Password) && password != Config.Password) return RejectReason.Password;
        if (Members.Count >= Config.Capacity) return RejectReason.Full;
        // An out-of-range team request becomes the emptiest team before the per-team limit is
        // checked.
        team = PickTeam(team);
        if (TeamMembers(team) >= Config.TeamCapacity) return RejectReason.TeamFull;
        // Takes the lowest free slot, so slots freed by leavers are reused: with slots 0, 1 and 3
        // taken, the newcomer gets 2.
        int slot = 0;
        while (Members.Exists(m => m.Slot == slot))
        {
            slot++;
        }

        member = new RoomMember { Slot = slot, Peer = peer, Id = id, Name = ServerAddress.CleanName(name), Team = team };
        Members.Add(member);
        return RejectReason.None;
    }

    public RoomMember Of(object peer)
    {
        // A null peer would otherwise match the host's own member, whose Peer is null, so it
        // yields null instead.
        return peer == null ? null : Members.Find(m => m.Peer == peer);
    }

    // Sacado por el anfitrion: no vuelve a entrar.
    public void Ban(RoomMember m)
    {
        // The id stays banned for the life of this authority, so any later Admit with it returns
        // Banned.
        _banned.Add(m.Id);
        Members.Remove(m);
    }
}

/// <summary>
/// The same class serves host and client; whether Authority is present (IsHost) picks the branch in
/// each member.
/// </summary>
public sealed class Room
{
    public readonly ITransport Transport;
    public readonly RoomAuthority Authority; // solo en el anfitrion
    /// <summary>
    /// Stays -1 on a client until Welcome arrives; Open sets it to 0 on the host.
    /// </summary>
    public int MySlot = -1;
    public RejectReason Reason; // por que la sala termino para este lado; None mientras sigue
    // Los mensajes que no son de la sala; el primero que devuelve true se lo queda.
    public readonly List<Func<NetReader, RoomMember, bool>> Handlers = new List<Func<NetReader, RoomMember, bool>>();
    public event Action<RoomMember> Left;

    /// <summary>
    /// These are sent once, in Hello, when the connection comes up.
    /// </summary>
    private readonly string _id, _name, _password;
    private readonly int _team;
    private readonly List<NetEvent> _events = new List<NetEvent>();
    /// <summary>
    /// Each rejected peer is paired with the time at which its connection will be cut.
    /// </summary>
    private readonly List<(object Peer, double At)> _drop = new List<(object, double)>();
    private List<RoomMember> _members = new List<RoomMember>();
    private RoomConfig _config;
    private RoomState _state;
    private object _host;
    /// <summary>
    /// _heard is the last time anything arrived from the host, on the client side; _beat is when
    /// the host's next roster is due.
    /// </summary>
    private double _heard, _beat;

    private Room(ITransport t, RoomAuthority a, string id, string name, string password, int team)
    {
        Transport = t;
        Authority = a;
        _id = id ?? Guid.NewGuid().ToString("N");
        _name = name;
        _password = password;
        _team = team;
    }

    public static Room Open(ITransport t, RoomConfig config, string name, string id, int team)
    {
        if (t == null)
        {
            return null;
        }

        // The host is a member of its own room with a null Peer, so SendTo and SendToAll skip it.
        var room = new Room(t, new RoomAuthority(config, name, id, team), id, name, null, team) { MySlot = 0 };
        if (t is LanTransport lan)
        {
            // The LAN announce is built from the live authority at the time it is called, so it
            // reflects the current members and state.
            lan.Announce = _ => LanDiscovery.WriteAnnounce(room.Authority, lan.Port);
        }

        return room;
    }

    public static Room Join(ITransport t, string name, string id, string password, int team)
    {
        // A client starts with no config and no members; both arrive with Welcome.
        return t == null ? null : new Room(t, null, id, name, password, team);
    }

    public bool IsHost => Authority != null;
    public bool Joined => MySlot >= 0 && Reason == RejectReason.None;
    /// <summary>
    /// The host reads the authoritative list; a client reads the copy rebuilt from each roster.
    /// </summary>
    public List<RoomMember> Members => IsHost ? Authority.Members : _members;
    public RoomConfig Config => IsHost ? Authority.Config : _config;
    public RoomState State => IsHost ? Authority.State : _state;
    /// <summary>
    /// Null until this side appears in the member list.
    /// </summary>
    public RoomMember Me => Members.Find(m => m.Slot == MySlot);

    private static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    public void SendToHost(byte[] data, bool reliable = true)
    {
        // _host is null until the Connected event arrives.
        Transport.Send(_host, data, reliable);
    }

    public void SendTo(RoomMember m, byte[] data, bool reliable = true)
    {
        // Members without a peer are skipped: on the host that is the host itself, and on a client
        // it is everyone except the host.
        if (m.Peer != null)
        {
            Transport.Send(m.Peer, data, reliable);
        }
    }

    public void SendToAll(byte[] data, bool reliable = true)
    {
        foreach (RoomMember m in Members)
        {
            SendTo(m, data, reliable);
        }
    }

    public void Update()
    {
        double now = Now;
        _events.Clear();
        Transport.Poll(_events);
        foreach (NetEvent e in _events)
        {
            if (e.Kind == NetEventKind.Data)
            {
                Receive(e.Peer, e.Data, now);
            }
            else if (IsHost)
            {
                // On the host, only disconnects matter. A new connection gets no reply until its
                // Hello arrives, and a peer that never joined is ignored.
                RoomMember m = e.Kind == NetEventKind.Disconnected ? Authority.Of(e.Peer) : null;
                if (m != null)
                {
                    Authority.Members.Remove(m);
                    Left?.Invoke(m);
                    // Remaining members learn of the departure at once, instead of at the next
                    // heartbeat.
                    SendRoster();
                }
            }
            else if (e.Kind == NetEventKind.Connected)
            {
                _host = e.Peer;
                // The field order must match the reads in the host's Admit call: protocol, id,
                // name, password, team.
                Transport.Send(_host, new NetWriter(Msg.Hello).Int(RoomConfig.CurrentProtocol).Str(_id).Str(_name)
                    .Str(_password).Int(_team).ToArray(), true);
            }
            else if (Reason == RejectReason.None)
            {
                // Sin aviso: si la sala venia hablando se fue el anfitrion, si no se corto la conexion.
                End(MySlot < 0 || now - _heard > 3 ? RejectReason.Timeout : RejectReason.HostLeft);
            }
        }

        // Only the host, and only while the room lives, sends heartbeats and cuts rejected peers.
        if (IsHost && Reason == RejectReason.None)
        {
            if (now >= _beat)
            {
                _beat = now + 1; // la lista cada segundo: tambien le dice al otro que seguimos aca
                SendRoster();
            }

            // Each entry is removed once its time has passed, so each peer is disconnected once.
            _drop.RemoveAll(d =>
            {
                if (now < d.At) return false;
                Transport.Disconnect(d.Peer);
                return true;
            });
        }
    }

    private void Receive(object peer, byte[] data, double now)
    {
        try
        {
            var r = new NetReader(data);
            RoomMember from;
            if (IsHost)
            {
                from = Authority.Of(peer);
                // A Hello from a peer that is already seated is not admitted again; it falls
                // through to Handlers like any other message.
                if (r.Type == Msg.Hello && from == null)
                {
                    // Arguments are evaluated left to right, so the reads follow the Hello layout.
                    RejectReason why = Authority.Admit(peer, r.Int(), r.Str(), r.Str(), r.Str(), r.Int(), out RoomMember m);
                    if (why == RejectReason.None)
                    {
                        // Welcome carries the slot followed by the same layout as Roster, so
                        // ReadRoster parses both.
                        var w = new NetWriter(Msg.Welcome).Int(m.Slot);
                        WriteRoster(w);
                        SendTo(m, w.ToArray());
                        // Everyone, the newcomer included, then gets the updated roster.
                        SendRoster();
                    }
                    else
                    {
                        Reject(peer, why, now);
                    }

                    return;
                }
            }
            else
            {
                // Any message from the host counts as a sign of life; on disconnect it is used to
                // tell HostLeft from Timeout.
                _heard = now;
                switch (r.Type)
                {
                    case Msg.Welcome:
                        MySlot = r.Int();
                        ReadRoster(r);
                        return;
                    case Msg.Roster:
                        ReadRoster(r);
                        return;
                    case Msg.Reject:
                        End((RejectReason)r.Byte());
                        return;
                }

                // On a client, every other message is credited to the host's member in slot 0, and
                // is dropped before Welcome.
                from = MySlot < 0 ? null : _members.Find(m => m.Slot == 0);
            }

            // On the host, messages from peers that were not admitted end here.
            if (from == null)
            {
                return;
            }

            foreach (Func<NetReader, RoomMember, bool> h in Handlers)
            {
                // Each handler gets a fresh reader at the start of the data, so a handler that
                // reads and then declines consumes nothing for the next one.
                if (h(new NetReader(data), from))
                {
                    break;
                }
            }
        }
        catch (IOException)
        {
            // mensaje roto o cortado: se descarta
        }
    }

    // El rechazado se va solo al leerlo; si no, se lo corta un rato despues (cortar ya perderia el aviso).
    private void Reject(object peer, RejectReason why, double now)
    {
        Transport.Send(peer, new NetWriter(Msg.Reject).Byte((byte)why).ToArray(), true);
        // Two seconds for the reject to arrive; the host's Update performs the cut, so it needs
        // Update to keep running.
        _drop.Add((peer, now + 2));
    }

    private void WriteRoster(NetWriter w)
    {
        // Layout: a state byte, the config, the member count, then slot, name and team for each
        // member; ReadRoster reads them in the same order.
        w.Byte((byte)Authority.State);
        Authority.Config.Write(w);
        w.Int(Authority.Members.Count);
        foreach (RoomMember m in Authority.Members)
        {
            w.Int(m.Slot).Str(m.Name).Int(m.Team);
        }
    }

    private void SendRoster()
    {
        var w = new NetWriter(Msg.Roster);
        WriteRoster(w);
        SendToAll(w.ToArray());
    }

    private void ReadRoster(NetReader r)
    {
        _state = (RoomState)r.Byte();
        _config = RoomConfig.Read(r);
        var list = new List<RoomMember>();
        // The loop stops at the count read first; a count of zero or less yields an empty list.
        for (int n = r.Int(); list.Count < n;)
        {
            var m = new RoomMember { Slot = r.Int(), Name = r.Str(ServerAddress.MaxNameLength), Team = r.Int() };
            // Only the host's entry gets a peer, so SendTo on a client reaches no one else.
            m.Peer = m.Slot == 0 ? _host : null;
            list.Add(m);
        }

        // The old list is kept to find slots that vanished; Left fires for each of them after the
        // swap.
        List<RoomMember> old = _members;
        _members = list;
        foreach (RoomMember m in old)
        {
            if (!list.Exists(x => x.Slot == m.Slot))
            {
                Left?.Invoke(m);
            }
        }
    }

    private void End(RejectReason why)
    {
        // A non-None Reason makes Joined false and stops the client's disconnect branch from
        // overwriting it.
        Reason = why;
        Transport.Stop();
    }

    // Anfitrion: la partida empieza y la sala ya no admite a nadie.
    public void Start()
    {
        // From now on, Admit answers Started to new Hellos.
        Authority.State = RoomState.Playing;
        SendRoster();
    }

    public void Kick(RoomMember m)
    {
        // Ban removes the member, so it is gone from the roster sent below.
        Authority.Ban(m);
        // Uses the delayed cut, so the kicked peer can read Banned before its connection closes.
        Reject(m.Peer, RejectReason.Banned, Now);
        Left?.Invoke(m);
        SendRoster();
    }

    // El anfitrion avisa que cierra y espera un momento a que se vayan; el cliente solo se va.
    public void Leave()
    {
        if (IsHost && Reason == RejectReason.None)
        {
            SendToAll(new NetWriter(Msg.Reject).Byte((byte)RejectReason.Closed).ToArray());
            // Pumps the transport for up to half a second. Clients that leave produce Disconnected
            // events that shrink Members, and the loop ends early once only the host remains.
            for (double end = Now + 0.5; Authority.Members.Count > 1 && Now < end;)
            {
                Thread.Sleep(10);
                Update();
            }
        }

        // A client keeps whatever reason it already had.
        End(IsHost ? RejectReason.Closed : Reason);
        MySlot = IsHost ? 0 : -1;
    }
}

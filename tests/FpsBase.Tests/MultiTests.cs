/*
 * Tests play two Game1 instances against each other through a loopback LAN room, or feed one
 * game's handlers directly, reading and writing private state by reflection. Match calls NetHost
 * with a four-seat config and joins the second game to the host's bound port. It then pumps both
 * games' UpdateNetwork until the member is listed and the map has arrived, and starts each game on
 * its own pending map. Close leaves both rooms afterwards. The seat and voice tests skip the
 * network: they open a Room on Wire, admit members by hand and call OnSeat or RelayVoice
 * themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using FpsBase;
using FpsBase.Net;
using Microsoft.Xna.Framework;
using Xunit;

// The network match between two headless games over loopback, the seats the host grants, and the voice relay.
public class MultiTests
{
    /// <summary>
    /// Covers instance members of any visibility, so the helpers reach private fields such as
    /// _netMatch.
    /// </summary>
    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    static object Get(object o, string n) => o.GetType().GetField(n, F)?.GetValue(o) ?? o.GetType().GetProperty(n, F).GetValue(o);
    static void Set(object o, string n, object v) => o.GetType().GetField(n, F).SetValue(o, v);
    /// <summary>
    /// Looks methods up by name only, so an overloaded name would make GetMethod throw
    /// AmbiguousMatchException.
    /// </summary>
    static object Call(object o, string n, params object[] a) => o.GetType().GetMethod(n, F).Invoke(o, a);
    static NetMatch Net(Game1 g) => (NetMatch)Get(g, "_netMatch");
    static IEnumerable<string> Feed(Game1 g) => ((IEnumerable)Get(g, "_feed")).Cast<object>().Select(l => (string)Get(l, "Text"));

    /// <summary>
    /// Host-side transport that delivers nothing and only records the peer of each Send, so a test
    /// can see exactly which members a relay addressed.
    /// </summary>
    sealed class Wire : ITransport
    {
        public readonly List<object> Sent = new();
        public bool IsHost => true;
        public void Poll(List<NetEvent> into) { }
        public void Send(object peer, byte[] data, bool reliable) => Sent.Add(peer);
        public void SendToAll(byte[] data, bool reliable) { }
        public void Disconnect(object peer) { }
        public void Stop() { }
    }

    /// <summary>
    /// Ticks every game by 0.05 s, checks done after each round and sleeps 2 ms between rounds;
    /// after 4 s of wall time it returns false, so the caller's Assert fails instead of hanging.
    /// </summary>
    static bool Pump(Func<bool> done, params Game1[] games)
    {
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 4000; Thread.Sleep(2))
        {
            foreach (var g in games) Call(g, "UpdateNetwork", 0.05f);
            if (done()) return true;
        }
        return false;
    }

    // A host and a member through the lobby into a started practice match.
    static (Game1, Game1) Match(int mode = 0)
    {
        Game1 host = Games.New(), client = Games.New();
        Call(host, "NetHost", new RoomConfig { Capacity = 4, MapSeed = 3, Mode = mode });
        var room = (Room)Get(host, "_room");
        Call(client, "NetJoin", "127.0.0.1", ((LanTransport)room.Transport).Port);
        Assert.True(Pump(() => room.Members.Count == 2, host, client));
        Call(host, "NetStart");
        Assert.True(Pump(() => Get(client, "_pendingMap") != null, host, client));
        foreach (var g in new[] { host, client })
        {
            // Each game takes its own pending map, clears the field and starts on that map.
            var map = Get(g, "_pendingMap");
            Set(g, "_pendingMap", null);
            Call(g, "StartGame", map);
        }
        return (host, client);
    }

    static void Close(Game1 host, Game1 client)
    {
        ((Room)Get(client, "_room")).Leave();
        ((Room)Get(host, "_room")).Leave();
    }

    [Fact]
    public void AMembersStateReachesTheHostAndTheHostsReachesTheMember()
    {
        var (host, client) = Match();
        var p = (Player)Get(client, "_player");
        p.Pos += new Vector3(2f, 0f, 1f);
        p.Yaw = 1.2f; p.OnGround = false;
        Set(client, "_downed", true);
        // The host keeps the member under slot 1 and must mirror its position, yaw and airborne
        // flag; with _downed set, the check also waits for a CrouchAmount of 1.
        Assert.True(Pump(() => Net(host).Pos.GetValueOrDefault(1) == p.Pos && Net(host).Bodies[1].Yaw == 1.2f
            && Net(host).Bodies[1].InAir && Net(host).Bodies[1].CrouchAmount == 1f, host, client));
        // Traffic flows back too: the member must hold bodies under keys 0 and 100, while running
        // no bots of its own.
        Assert.True(Pump(() => Net(client).Bodies.ContainsKey(0) && Net(client).Bodies.ContainsKey(100), host, client));
        Assert.Empty((List<Bot>)Get(client, "_bots"));
        Close(host, client);
    }

    [Fact]
    public void TheHostsHitKillsAMemberTellsBothAndRespawnsIt()
    {
        var (host, client) = Match();
        Assert.True(Pump(() => Net(host).Bodies.ContainsKey(1), host, client));
        var body = Net(host).Bodies[1];
        // 60 of damage leaves the body alive and the member's own health at 40; the second
        // identical hit kills it.
        Call(host, "NetHurt", body, 60f, Vector3.UnitX, body.Pos + Vector3.Up, true, 1);
        Assert.True(body.Alive);
        Assert.True(Pump(() => (float)Get(client, "_playerHealth") == 40f, host, client));
        Call(host, "NetHurt", body, 60f, Vector3.UnitX, body.Pos + Vector3.Up, true, 1);
        Assert.False(body.Alive);
        Assert.Contains(Feed(host), l => l.StartsWith("TU > JUGADOR"));
        Assert.True(Pump(() => (bool)Get(client, "_playerDead"), host, client));
        Assert.Contains("> TU", Feed(client));
        // The kill reaches the member as _playerDead, then it respawns: the flag clears there and
        // the host's body is alive again.
        Assert.True(Pump(() => !(bool)Get(client, "_playerDead") && body.Alive, host, client));
        Close(host, client);
    }

    [Fact]
    public void TheHostsPlantedBombAndMatchEndReachTheMember()
    {
        var (host, client) = Match(2);
        var at = new Vector3(5f, 2f, 7f);
        host.Plant(at);
        Assert.True(Pump(() => client._bombSet && (Vector3)Get(client, "_bombPos") == at && (float)Get(client, "_bombTime") > 0f, host, client));
        // One round short of WinRounds, so ending this round for team 0 finishes the match on the
        // host at once and, after relay, on the member with winner 0.
        host._score[0] = Game1.WinRounds - 1;
        Call(host, "EndRound", 0, "LA BOMBA EXPLOTO");
        Assert.True(Net(host).Over && Pump(() => Net(client).Over && (int)Get(client, "_netWinner") == 0, host, client));
        Close(host, client);
    }

    [Fact]
    public void TheHostGrantsAFreeSeatOnceAndFreesItOnlyForItsHolder()
    {
        var room = Room.Open(new Wire(), new RoomConfig(), "A", "a", -1);
        foreach (var id in new[] { "b", "c" }) room.Authority.Admit(new object(), RoomConfig.CurrentProtocol, id, id, "", -1, out _);
        var g = Games.New();
        Set(g, "_room", room);
        Set(g, "_netMatch", new NetMatch(room));
        var jeep = new Jeep(Vector3.Zero, 0f);
        ((List<Vehicle>)Get(g, "_vehicles")).Add(jeep);
        // Feeds OnSeat a Seat message as if sent by room.Members[member], each member asking with
        // its own slot or with -1 to leave. Seat 0 goes to the first asker, a second asker is
        // ignored, and only the holder's release sets it back to -1.
        void Ask(int member, int slot) => Call(g, "OnSeat", new NetReader(new NetWriter(Msg.Seat).Byte(0).Byte(0).Int(slot).ToArray()), room.Members[member]);
        Ask(1, 1);
        Ask(2, 2);
        Assert.Equal(1, jeep.SeatSlot[0]);
        Ask(2, -1);
        Assert.Equal(1, jeep.SeatSlot[0]);
        Ask(1, -1);
        Assert.Equal(-1, jeep.SeatSlot[0]);
    }

    [Fact]
    public void VoiceGoesToMembersInRangeOnlyNeverBackToTheSpeaker()
    {
        var wire = new Wire();
        var room = Room.Open(wire, new RoomConfig(), "A", "a", -1);
        object near = new(), far = new(), speaker = new();
        foreach (var (peer, id) in new[] { (near, "n"), (far, "f"), (speaker, "s") })
            room.Authority.Admit(peer, RoomConfig.CurrentProtocol, id, id, "", -1, out _);
        var net = new NetMatch(room);
        // Pos keys 1 to 3 are the three admitted peers in order: near at 10 m, far at 80 m,
        // speaker at the origin.
        net.Pos[1] = new Vector3(10f, 0f, 0f);
        net.Pos[2] = new Vector3(80f, 0f, 0f);
        net.Pos[3] = Vector3.Zero;
        var g = Games.New();
        Set(g, "_room", room);
        Set(g, "_netMatch", net);
        Call(g, "RelayVoice", 3, Vector3.Zero, new byte[] { 1, 2 }, null);
        // Only the near member is sent to; the far one is out of range and the speaker itself is
        // skipped.
        Assert.Equal(new[] { near }, wire.Sent);
    }
}

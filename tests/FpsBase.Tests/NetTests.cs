/*
 * Tests run Room over real LanTransport sockets on loopback, and check RoomAuthority admission,
 * the community server store and address parsing without a network. LanDiscovery is exercised both
 * by address search and by a direct endpoint query. Until calls Update on each given room every 5
 * ms until done holds or 2 s pass. Host opens a room with the given or a default config, and Join
 * connects a new room to the host's bound port. Tests whose host outlives the checks leave it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using FpsBase.Net;
using Xunit;

namespace FpsBase.Tests;

public class NetTests
{
    private static bool Until(Func<bool> done, params Room[] rooms)
    {
        for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 2000; Thread.Sleep(5))
        {
            foreach (Room r in rooms) r.Update();
            if (done()) return true;
        }
        return false;
    }

    private static Room Host(RoomConfig c = null) => Room.Open(LanTransport.Host(), c ?? new RoomConfig(), "ANFI", "h", -1);
    private static Room Join(Room host, string id, string password = "") =>
        Room.Join(LanTransport.Join("127.0.0.1", ((LanTransport)host.Transport).Port), "JUGADOR", id, password, -1);

    [Fact]
    public void HostAndClientTalkBothWaysThenLeave()
    {
        Room host = Host(), client = Join(host, "c1");
        try
        {
            // The host holds slot 0, so the first joiner gets 1.
            Assert.True(Until(() => client.Joined && client.Members.Count == 2, host, client));
            Assert.Equal(1, client.MySlot);
            RoomMember atHost = null, atClient = null;
            // The host's handler answers only Voice messages and returns false for other types,
            // while the client's claims everything; each records the member the message came from.
            host.Handlers.Add((r, from) => { if (r.Type != Msg.Voice) return false; Assert.Equal(7, r.Int()); atHost = from; return true; });
            client.Handlers.Add((r, from) => { Assert.Equal(8, r.Int()); atClient = from; return true; });
            client.SendToHost(new NetWriter(Msg.Voice).Int(7).ToArray());
            host.SendTo(host.Members[1], new NetWriter(Msg.Voice).Int(8).ToArray());
            Assert.True(Until(() => atHost != null && atClient != null, host, client));
            // The sender arrives as the handler's member: slot 1 at the host, the host's slot 0 at
            // the client.
            Assert.Equal(1, atHost.Slot);
            Assert.Equal(0, atClient.Slot);

            RoomMember left = null;
            host.Left += m => left = m;
            // A voluntary leave raises the host's Left event, drops the member from the host's
            // list and leaves the client's Reason at None.
            client.Leave();
            Assert.True(Until(() => left != null, host));
            Assert.Single(host.Members);
            Assert.Equal(RejectReason.None, client.Reason);
        }
        finally { host.Leave(); }
    }

    [Fact]
    public void RejectedKickedAndClosedLearnWhy()
    {
        Room host = Host(new RoomConfig { Password = "clave" });
        Room wrong = Join(host, "w", "otra"), a = Join(host, "a", "clave"), b = Join(host, "b", "clave");
        // The wrong password is refused while the two right ones join; every room is updated so
        // the replies get through.
        Assert.True(Until(() => wrong.Reason != RejectReason.None && a.Joined && b.Joined, host, wrong, a, b));
        Assert.Equal("CONTRASENA INCORRECTA", RejectText.Of(wrong.Reason));
        Assert.True(b.Config.Locked);

        // Kicking leaves a with the reason Banned; b then lists only itself and the host.
        host.Kick(host.Members.Find(m => m.Id == "a"));
        Assert.True(Until(() => a.Reason == RejectReason.Banned && b.Members.Count == 2, host, a, b));
        host.Leave();
        Assert.True(Until(() => b.Reason == RejectReason.Closed, b));
        Assert.Equal(RejectReason.Closed, host.Reason);
    }

    [Fact]
    public void HostVanishingIsHostLeft()
    {
        Room host = Host(), client = Join(host, "c");
        Assert.True(Until(() => client.Joined, host, client));
        // Stopping the transport instead of leaving makes the client report HostLeft, not Closed.
        host.Transport.Stop();
        Assert.True(Until(() => client.Reason == RejectReason.HostLeft, client));
    }

    [Fact]
    public void DiscoveryFindsTheRoomOnLoopback()
    {
        Room host = Host(new RoomConfig { MapSeed = 42, Biome = "nieve" });
        int port = ((LanTransport)host.Transport).Port;
        try
        {
            using var byAddress = new LanDiscovery();
            Assert.True(byAddress.SearchAddress("127.0.0.1"));
            RoomInfo info = null;
            // Update(0) is polled each tick until the room appears under the host authority's
            // RoomId.
            Assert.True(Until(() => { byAddress.Update(0); return byAddress.Rooms.TryGetValue(host.Authority.RoomId, out info); }, host));
            // The answer carries the bound port, a single player (the host), the Lobby state and
            // the config's seed and biome.
            Assert.Equal((port, 1, RoomState.Lobby, 42, "nieve"), (info.Port, info.Players, info.State, info.Config.MapSeed, info.Config.Biome));
            Assert.True(info.Joinable);

            using var byEndpoint = new LanDiscovery();
            // QueryEndpoint asks one host and port directly and must find the same room.
            byEndpoint.QueryEndpoint(new IPEndPoint(IPAddress.Loopback, port));
            Assert.True(Until(() => { byEndpoint.Update(0); return byEndpoint.Rooms.ContainsKey(host.Authority.RoomId); }, host));
        }
        finally { host.Leave(); }
    }

    [Fact]
    public void AdmissionAnswersEachReason()
    {
        // Admit is called in sequence, so each answer depends on who got in before: the host "h"
        // counts from the start, capacity is 3 and there are 2 teams. Try passes the right
        // password, no team and the current protocol unless told otherwise.
        var a = new RoomAuthority(new RoomConfig { Capacity = 3, TeamCount = 2, Password = "x" }, "ANFI", "h", 0);
        RejectReason Try(string id, int team = -1, string pw = "x", int protocol = RoomConfig.CurrentProtocol) =>
            a.Admit(new object(), protocol, id, id, pw, team, out _);
        Assert.Equal(RejectReason.Version, Try("p", protocol: 8));
        Assert.Equal(RejectReason.Password, Try("p", pw: "y"));
        Assert.Equal(RejectReason.Duplicate, Try("h"));
        Assert.Equal(RejectReason.None, Try("p", 0));
        // Team 0 is full once p has joined it; q with no choice ends up on team 1.
        Assert.Equal(RejectReason.TeamFull, Try("q", 0));
        Assert.Equal(RejectReason.None, Try("q"));
        Assert.Equal(1, a.TeamMembers(1));
        Assert.Equal(RejectReason.Full, Try("r"));
        a.Ban(a.Members.Find(m => m.Id == "p"));
        Assert.Equal(RejectReason.Banned, Try("p"));
        // Once playing, r gets Started even though the room is also full, so that check is
        // answered first.
        a.State = RoomState.Playing;
        Assert.Equal(RejectReason.Started, Try("r"));
    }

    [Fact]
    public void CommunityServersSaveLoadAndValidate()
    {
        // A fresh temp folder behind OverridePath keeps the store off its usual file; finally
        // resets the path and deletes the folder.
        string dir = Path.Combine(Path.GetTempPath(), "fpsbase-" + Guid.NewGuid().ToString("N"));
        CommunityServerStore.OverridePath = Path.Combine(dir, "servidores.json");
        try
        {
            var list = new List<CommunityServer>();
            // Null means valid; the built server comes out with its name trimmed to "Casa", as the
            // load check confirms.
            Assert.Null(CommunityServerStore.Validate(" Casa ", "127.0.0.1", "27777", list, -1, out CommunityServer s));
            list.Add(s);
            // The same endpoint is a duplicate when adding (index -1) but accepted when editing
            // entry 0 itself.
            Assert.Equal("ESE SERVIDOR YA ESTA EN LA LISTA", CommunityServerStore.Validate("", "127.0.0.1", "27777", list, -1, out _));
            Assert.Null(CommunityServerStore.Validate("", "127.0.0.1", "27777", list, 0, out _));
            Assert.Null(CommunityServerStore.Save(list));
            CommunityServer back = Assert.Single(CommunityServerStore.Load());
            Assert.Equal(("Casa", "127.0.0.1:27777"), (back.Name, back.Endpoint));

            // Adds entries up to MaxServers, so one more is refused.
            for (int i = 1; i < CommunityServerStore.MaxServers; i++) list.Add(new CommunityServer { Address = "127.0.0.1", Port = i });
            Assert.Equal("COMO MAXIMO 50 SERVIDORES", CommunityServerStore.Validate("", "127.0.0.2", "1", list, -1, out _));

            // A corrupt file loads as empty, and a file with ".roto" appended to its name exists
            // afterwards.
            File.WriteAllText(CommunityServerStore.FilePath, "{ roto");
            Assert.Empty(CommunityServerStore.Load());
            Assert.True(File.Exists(CommunityServerStore.FilePath + ".roto"));
        }
        finally
        {
            CommunityServerStore.OverridePath = null;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AddressAndPortChecks()
    {
        Assert.Null(ServerAddress.CheckAddress("192.168.0.10"));
        Assert.Null(ServerAddress.CheckAddress("::1"));
        Assert.Null(ServerAddress.CheckAddress("sala.example.com"));
        Assert.Equal("FALTA LA DIRECCION (IP O DOMINIO)", ServerAddress.CheckAddress("  "));
        Assert.StartsWith("ESA IP NO PUEDE", ServerAddress.CheckAddress("239.1.1.1"));
        Assert.StartsWith("IP INVALIDA", ServerAddress.CheckAddress("300.1.1.1"));
        Assert.Equal("LA DIRECCION NO PUEDE TENER ESPACIOS", ServerAddress.CheckAddress("a b"));
        Assert.StartsWith("DOMINIO INVALIDO", ServerAddress.CheckAddress("-mal.com"));
        // Leading zeros parse; an out-of-range port is rejected with port set to 0.
        Assert.Null(ServerAddress.CheckPort("08042", out int port));
        Assert.Equal(8042, port);
        Assert.Equal("EL PUERTO ES UN NUMERO (1 A 65535)", ServerAddress.CheckPort("80a", out _));
        Assert.Equal("EL PUERTO VA DE 1 A 65535", ServerAddress.CheckPort("70000", out port));
        Assert.Equal(0, port);
    }
}

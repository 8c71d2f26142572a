/*
 * Wraps a LiteNetLib NetManager as an ITransport for LAN play. A host accepts keyed connections
 * and answers discovery queries; a client connects to one address. LiteNetLib callbacks run inside
 * PollEvents and only append to a pending list, so events reach the game in arrival order and only
 * when Poll is called. Host and Join are the only factories, and both return null when the socket
 * cannot start.
 */
using System;
using System.Collections.Generic;
using LiteNetLib;
using LiteNetLib.Utils;

namespace FpsBase.Net;

// Transporte sobre LiteNetLib: sabe de paquetes y direcciones, y nada más.
public sealed class LanTransport : ITransport
{
    // Se puede mover con la variable FPSBASE_LAN_PORT. Solo mueve la sala LAN.
    public static readonly int BasePort = PortFromEnvironment();
    public const int PortRange = 20; // tantas salas a la vez en una misma maquina
    /// <summary>
    /// Join sends this key and the host accepts only requests that carry it.
    /// </summary>
    private const string ConnectKey = "fpsbase-lan-1";

    /// <summary>
    /// Anything missing, non-numeric or outside 1024..65515 gives 27777; the upper bound keeps the
    /// last scanned port, BasePort + 19, below 65535.
    /// </summary>
    private static int PortFromEnvironment()
    {
        return int.TryParse(Environment.GetEnvironmentVariable("FPSBASE_LAN_PORT"), out int p)
               && p >= 1024 && p <= 65515
            ? p
            : 27777;
    }

    private readonly NetManager _net;
    private readonly EventBasedNetListener _listener = new EventBasedNetListener();
    /// <summary>
    /// The listener callbacks fill this during PollEvents, and Poll empties it right after.
    /// </summary>
    private readonly List<NetEvent> _pending = new List<NetEvent>();

    public bool IsHost { get; }
    public bool Running => _net.IsRunning;
    public int Port => _net.LocalPort;

    static LanTransport()
    {
        NetDebug.Logger = new QuietLog(); // LiteNetLib es muy hablador
    }

    private LanTransport(bool host, bool ipv6Enabled)
    {
        IsHost = host;
        _net = new NetManager(_listener)
        {
            UnconnectedMessagesEnabled = true, // para encontrar salas antes de conectarse
            BroadcastReceiveEnabled = host, // el anfitrion oye la pregunta por broadcast
            DisconnectTimeout = 6000,
            AutoRecycle = true,
            IPv6Enabled = ipv6Enabled
        };

        // A client rejects every incoming request, and the host takes only those with ConnectKey.
        _listener.ConnectionRequestEvent += req =>
        {
            if (IsHost)
            {
                req.AcceptIfKey(ConnectKey);
            }
            else
            {
                req.Reject();
            }
        };

        _listener.PeerConnectedEvent += p => _pending.Add(new NetEvent { Kind = NetEventKind.Connected, Peer = p });
        _listener.PeerDisconnectedEvent += (p, info) =>
            _pending.Add(new NetEvent { Kind = NetEventKind.Disconnected, Peer = p });
        _listener.NetworkReceiveEvent += (p, reader, channel, method) =>
            _pending.Add(new NetEvent { Kind = NetEventKind.Data, Peer = p, Data = reader.GetRemainingBytes() });
        _listener.NetworkReceiveUnconnectedEvent += (ep, reader, type) =>
        {
            byte[] d = reader.GetRemainingBytes();
            // Only a host replies, only to a discovery query, and only when Announce is set; a
            // null announcement means no reply.
            if (IsHost && Announce != null && LanDiscovery.IsQuery(d))
            {
                byte[] ann = Announce(type == UnconnectedMessageType.Broadcast);
                if (ann != null)
                {
                    _net.SendUnconnectedMessage(ann, ep);
                }
            }
        };
    }

    // Arma el anuncio de la sala; el bool dice si la pregunta llego por broadcast.
    public Func<bool, byte[]> Announce;

    public static LanTransport Host()
    {
        // First try a socket with IPv6 enabled, and fall back to IPv4 only if that cannot bind at
        // all.
        return StartHost(true) ?? StartHost(false);
    }

    private static LanTransport StartHost(bool ipv6Enabled)
    {
        var host = new LanTransport(true, ipv6Enabled);
        // Scans BasePort upward, so with 27777 taken a second host on the machine gets 27778. Port
        // 0 is the last resort.
        for (int i = 0; i < PortRange; i++)
        {
            if (host._net.Start(BasePort + i))
            {
                return host;
            }
        }

        if (host._net.Start(0))
        {
            host.OutsideRange = true;
            return host;
        }

        return null;
    }

    // No entro en ninguno de los PortRange puertos publicos: el puerto lo eligio el sistema.
    public bool OutsideRange { get; private set; }

    public static LanTransport Join(string address, int port)
    {
        var client = new LanTransport(false, ServerAddress.IsIPv6(address));
        if (!client._net.Start())
        {
            return null;
        }

        // The connection is asynchronous: success or failure comes back later as a Connected or
        // Disconnected event through Poll.
        client._net.Connect(address, port, ConnectKey);
        return client;
    }

    public void Poll(List<NetEvent> into)
    {
        if (!_net.IsRunning)
        {
            return;
        }

        _net.PollEvents();
        into.AddRange(_pending);
        _pending.Clear();
    }

    public void Send(object peer, byte[] data, bool reliable)
    {
        if (peer is NetPeer np)
        {
            np.Send(data, reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable);
        }
    }

    public void SendToAll(byte[] data, bool reliable)
    {
        _net.SendToAll(data, reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable);
    }

    public void Disconnect(object peer)
    {
        if (peer is NetPeer np)
        {
            _net.DisconnectPeer(np);
        }
    }

    public void Stop()
    {
        if (_net.IsRunning)
        {
            // Disconnect messages let peers notice now rather than after the 6000 ms timeout.
            _net.Stop(sendDisconnectMessages: true);
        }
    }

    private sealed class QuietLog : INetLogger
    {
        public void WriteNet(NetLogLevel level, string str, params object[] args)
        {
            // nada
        }
    }
}

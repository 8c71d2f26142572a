using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using LiteNetLib;
using LiteNetLib.Utils;

namespace FpsBase.Net;

// Lo que se ve en la pantalla: una sala encontrada en la red.
public sealed class RoomInfo
{
    public string Key; // el id de la sala
    public RoomConfig Config;
    public RoomState State;
    public int Players;
    public int TeamsUsed;
    public string Address;
    public int Port;
    public string RoomId;
    public ulong SteamOwner; // 0 = sala que se anuncia por LAN

    public bool Compatible => Config.Protocol == RoomConfig.CurrentProtocol;
    public bool HasRoom => Players < Config.Capacity;
    /// <summary>
    /// A room is joinable only in the lobby, with the same protocol, and with at least one free
    /// place.
    /// </summary>
    public bool Joinable => State == RoomState.Lobby && Compatible && HasRoom;

    public double SeenAt;
}

// Encuentra las salas que hay en la red. Manda un mensaje UDP a los puertos publicos
// y escucha las respuestas: cada anfitrion abierto contesta con lo suyo.
public sealed class LanDiscovery : IDisposable
{
    private static readonly byte[] Query = Encoding.ASCII.GetBytes("FPSBASE?");

    private readonly NetManager _net;
    private readonly EventBasedNetListener _listener = new EventBasedNetListener();
    public readonly Dictionary<string, RoomInfo> Rooms = new Dictionary<string, RoomInfo>();
    private double _clock;
    private Task<IPAddress[]> _dns;

    internal static byte[] QueryBytes => Query;

    /// <summary>
    /// The bytes must match exactly. Null or any other length is rejected.
    /// </summary>
    public static bool IsQuery(byte[] d)
    {
        if (d == null || d.Length != Query.Length)
        {
            return false;
        }

        for (int i = 0; i < d.Length; i++)
        {
            if (d[i] != Query[i])
            {
                return false;
            }
        }

        return true;
    }

    private NetManager _net6; // socket IPv6 por separado (no entra al canal broadcast)

    public LanDiscovery()
    {
        // IPv6 stays off on this manager because IPv6 targets go through _net6, which is opened on
        // first use.
        _net = new NetManager(_listener) { UnconnectedMessagesEnabled = true, AutoRecycle = true, IPv6Enabled = false };
        _listener.NetworkReceiveUnconnectedEvent += (ep, reader, _) =>
        {
            try
            {
                RoomInfo info = ReadAnnounce(reader.GetRemainingBytes(), ep.Address.ToString());
                if (info == null)
                {
                    return;
                }

                info.SeenAt = _clock;

                // Si la sala ya se vio por otra direccion, la de loopback no la pisa.
                if (Rooms.TryGetValue(info.Key, out RoomInfo previous) && previous.Address != info.Address
                    && IPAddress.IsLoopback(IPAddress.Parse(info.Address)))
                {
                    info.Address = previous.Address;
                }

                Rooms[info.Key] = info;
            }
            catch
            {
                // una respuesta de algo que no es el juego
            }
        };

        if (!_net.Start())
        {
            throw new InvalidOperationException("No se pudo iniciar el buscador de salas");
        }
    }

    private void SendQuery(IPEndPoint ep)
    {
        try
        {
            if (ep.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                _net.SendUnconnectedMessage(Query, ep);
                return;
            }

            if (_net6 == null)
            {
                // El socket IPv6 se abre solo cuando hace falta; si no arranca, la pregunta no sale.
                _net6 = new NetManager(_listener) { UnconnectedMessagesEnabled = true, AutoRecycle = true, IPv6Enabled = true };
                if (!_net6.Start())
                {
                    // On a failed start the field goes back to null, so the next IPv6 query tries
                    // to open the socket again.
                    _net6 = null;
                    return;
                }
            }

            _net6.SendUnconnectedMessage(Query, ep);
        }
        catch
        {
            // esta máquina no tiene esa red o el sistema no deja armar el paquete
        }
    }

    public void Search()
    {
        for (int i = 0; i < LanTransport.PortRange; i++)
        {
            int port = LanTransport.BasePort + i;
            try
            {
                _net.SendBroadcast(Query, port);
            }
            catch
            {
                // interfaces locales cerradas o sin mascara: no se puede mandar broadcast por ahi
            }

            // Each port gets both a broadcast and a loopback query, so a host on this same machine
            // is also found.
            SendQuery(new IPEndPoint(IPAddress.Loopback, port));
        }
    }

    // La casilla de la partida personalizada. Devuelve si sirve para buscar: false = dominio malo.
    public bool SearchAddress(string address)
    {
        if (IPAddress.TryParse(address, out IPAddress ip))
        {
            QueryPorts(ip);
            return true;
        }

        if (!ServerAddress.IsHostName(address))
        {
            return false;
        }

        // La resolucion va en una Task que Update revisa.
        if (_dns == null || _dns.IsCompleted)
        {
            // While a lookup is still running, a new name is ignored, yet true is still returned.
            _dns = Dns.GetHostAddressesAsync(address);
        }

        return true;
    }

    // Pregunta en todos los puertos de la banda publica de esa direccion.
    private void QueryPorts(IPAddress ip)
    {
        for (int i = 0; i < LanTransport.PortRange; i++)
        {
            SendQuery(new IPEndPoint(ip, LanTransport.BasePort + i));
        }
    }

    // La misma pregunta, a una direccion y puerto exactos.
    public void QueryEndpoint(IPEndPoint ep)
    {
        SendQuery(ep);
    }

    public void Update(double clock)
    {
        // The clock is stored before PollEvents, so every reply handled in this poll is stamped
        // with the current time.
        _clock = clock;

        if (_dns != null && _dns.IsCompleted)
        {
            if (_dns.Status == TaskStatus.RanToCompletion)
            {
                // The first IPv4 result is preferred, and IPv6 is used only when there is none.
                // Only that one address is queried.
                IPAddress ip = Array.Find(_dns.Result, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                               ?? Array.Find(_dns.Result, a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                if (ip != null)
                {
                    QueryPorts(ip);
                }
            }

            // The task is cleared on failure or cancellation too, so a failed lookup simply yields
            // no rooms.
            _dns = null;
        }

        _net.PollEvents();
        _net6?.PollEvents();

        var stale = new List<string>();
        // Stale keys are collected first because removing from a Dictionary while enumerating it
        // throws. A room seen at 10.0 is dropped at the first Update whose clock passes 16.0.
        foreach (KeyValuePair<string, RoomInfo> kv in Rooms)
        {
            if (clock - kv.Value.SeenAt > 6.0)
            {
                stale.Add(kv.Key);
            }
        }

        foreach (string key in stale)
        {
            Rooms.Remove(key);
        }
    }

    public void Dispose()
    {
        _net.Stop();
        _net6?.Stop();
    }

    // ----- anuncio -----

    public static byte[] WriteAnnounce(RoomAuthority room, int port)
    {
        // The field order here must match ReadAnnounce exactly: marker, port, room id, state byte,
        // member count, teams in use, then the config.
        var w = new NetWriter(Msg.Roster);
        w.Str("FPSB");
        w.Int(port);
        w.Str(room.RoomId);
        w.Byte((byte)room.State);
        w.Int(room.Members.Count);
        // This counts only teams among the first TeamCount that have at least one member.
        int used = 0;
        for (int t = 0; t < room.Config.TeamCount; t++)
        {
            if (room.TeamMembers(t) > 0)
            {
                used++;
            }
        }

        w.Int(used);
        room.Config.Write(w);
        return w.ToArray();
    }

    internal static RoomInfo ReadAnnounce(byte[] data, string address)
    {
        var r = new NetReader(data);
        if (r.Str(8) != "FPSB")
        {
            return null;
        }

        // This port is the one the announcer wrote, not the UDP source port. The address comes
        // from the packet's sender.
        int port = r.Int();
        var info = new RoomInfo
        {
            Address = address, Port = port,
            RoomId = r.Str(64),
            State = (RoomState)r.Byte(),
            Players = r.Int(),
            TeamsUsed = r.Int(),
            Config = RoomConfig.Read(r)
        };
        // Keying by room id makes replies for the same room from different addresses collapse into
        // one entry.
        info.Key = info.RoomId;
        return info;
    }
}

using System.Collections.Generic;

namespace FpsBase.Net;

// Lo que la sala necesita de un transporte: paquetes a pares, sin saber de que red.
public interface ITransport
{
    bool IsHost { get; }
    void Poll(List<NetEvent> into);
    void Send(object peer, byte[] data, bool reliable);
    void SendToAll(byte[] data, bool reliable);
    void Disconnect(object peer);
    void Stop();
}

public enum NetEventKind { Connected, Disconnected, Data }

public struct NetEvent
{
    public NetEventKind Kind;
    public object Peer;
    public byte[] Data;
}

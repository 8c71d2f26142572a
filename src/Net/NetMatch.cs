using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase.Net;

// La partida en red sobre una sala: los soldados de los demas, por su numero de lugar.
public sealed class NetMatch
{
    public readonly Room Room;
    public readonly Dictionary<int, Bot> Bodies = new Dictionary<int, Bot>();
    public readonly Dictionary<int, Vector3> Pos = new Dictionary<int, Vector3>();
    private bool _over;

    public NetMatch(Room room)
    {
        Room = room;
        room.Left += m =>
        {
            Bodies.Remove(m.Slot);
            Pos.Remove(m.Slot);
        };
    }

    public bool IsHost => Room.IsHost;
    public int MySlot => Room.MySlot;

    // Termino la partida, o la sala se perdio.
    public bool Over
    {
        get => _over || Room.Reason != RejectReason.None;
        set => _over = value;
    }
}

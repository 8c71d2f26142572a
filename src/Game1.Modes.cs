using System;
using System.Collections.Generic;
using FpsBase.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// What battle royale, defuse, the range and the network match hold that the other partials name; their play comes with their own issues.
public partial class Game1
{
    private bool _netIdle, _talking, _voiceBlockedSaid;
    private float _voiceHang;
    private byte _voiceSeq;
    private NetMatch _netMatch;
    private Room _room;
    private VoiceChat _voice;
    private double _netClock;
    private readonly Dictionary<int, Queue<(double, float)>> _mouthQueue = new();
    private int MySlotId => _netMatch?.MySlot ?? 0;

    private void UpdateNetwork(float dt) { _netClock += dt; _room?.Update(); }
    private void NetVehicleFire(Tank t, Vector3 origin, Vector3 dir) { }   // offline nobody else sees it; the network match sends it
    private void RequestSeat(Vehicle v, int seat) => StartEnter(v, seat);
    private string NetReturnHint() => "ENTER: VOLVER AL MENU";
}

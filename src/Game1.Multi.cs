/*
 * Drives the multiplayer menus: the room list found on the LAN, the saved community servers, room
 * creation, the password prompt and the lobby. UpdateMulti only stores input, and DrawMulti
 * consumes it. Rows are laid out while drawing: each MRow, MStep or MField call draws a row,
 * checks its input and advances _mRow. The count of rows from the last frame makes the arrow keys
 * wrap. NetHost and NetJoin open a Room, and HookRoom moves to the lobby. NetLeaveRoom closes the
 * room and goes back to the screen stored in _mBack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FpsBase.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// MULTIJUGADOR: the rooms found on the LAN and through the community servers, creating a room, joining and the lobby.
public partial class Game1
{
    /// <summary>
    /// Indexed by RoomConfig.Mode; BeginNetMatch reads mode 1 as battle royale and mode 2 as
    /// defuse.
    /// </summary>
    private static readonly string[] NetModes = { "PRACTICA", "BATTLE ROYALE", "DESACTIVACION" };
    private LanDiscovery _disc;
    private List<CommunityServer> _servers;
    /// <summary>
    /// The seed keeps only the low 16 bits of the tick count, so it starts between 0 and 65535.
    /// </summary>
    private readonly RoomConfig _newRoom = new() { Capacity = 8, MapSeed = Environment.TickCount & 0xFFFF };
    private readonly string _netId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// While _joinAddr is non-null, DrawMulti shows the password prompt in place of the current
    /// screen.
    /// </summary>
    private string _netName = "JUGADOR " + Random.Shared.Next(10, 100), _netMsg = "", _pw = "", _fName = "", _fAddr = "", _fPort = "", _joinAddr;
    private Screen _mBack = Screen.Rooms;
    /// <summary>
    /// _edit is -2 when no form is open, -1 when adding a server and a list index when editing one.
    /// _srv is -1 when no server is selected. _mRows holds the previous frame's row count, _mRow
    /// counts rows while drawing, and _ms is the pixel scale.
    /// </summary>
    private int _mSel, _mRows, _mRow, _ms, _srv = -1, _edit = -2, _biomeIx, _joinPort;
    /// <summary>
    /// Set by UpdateMulti and cleared by DrawMulti; it tells DrawMulti whether new input arrived
    /// since the last draw.
    /// </summary>
    private bool _mFresh;
    private double _searchAt;
    private KeyboardState _mk, _mpk;
    private MouseState _mm, _mpm;
    private Rectangle _mArea;

    private void OpenMulti()
    {
        MGo(Screen.Rooms);
        // Discovery is created once. If the constructor throws, _disc stays null and SearchRooms
        // then does nothing.
        try { _disc ??= new LanDiscovery(); }
        catch (InvalidOperationException) { _netMsg = "NO SE PUDO BUSCAR SALAS EN LA RED"; }
        _servers ??= CommunityServerStore.Load();
        // Zero makes the next SearchRooms call search at once.
        _searchAt = 0;
    }

    private void MGo(Screen s) { _screen = s; _mSel = 0; _netMsg = ""; _edit = -2; _joinAddr = null; }

    private void UpdateMulti(KeyboardState k, MouseState m)
    {
        if (!_mFresh) { _mpk = _prevKeys; _mpm = _uiPrevMouse; }   // the oldest state not yet drawn: no press is lost between frames
        _mk = k; _mm = m; _mFresh = true;
    }

    // Asks the LAN and every community server for their rooms now and then.
    private void SearchRooms()
    {
        // Polling happens only while a list that shows the results is on screen.
        if (_disc == null || _screen is not (Screen.Rooms or Screen.Servers)) return;
        if (_netClock >= _searchAt)
        {
            // A new search runs every 2 seconds of _netClock. _disc.Update below still runs every
            // frame.
            _searchAt = _netClock + 2;
            _disc.Search();
            foreach (var c in _servers)
                if (IPAddress.TryParse(c.Address, out var ip)) _disc.QueryEndpoint(new IPEndPoint(ip, c.Port));
                else _disc.SearchAddress(c.Address);
        }
        _disc.Update(_netClock);
    }

    private RoomInfo ServerRoom(CommunityServer c) => _disc?.Rooms.Values.FirstOrDefault(r => r.Port == c.Port
        && (r.Address == c.Address || !IPAddress.TryParse(c.Address, out var ip) || IPAddress.IsLoopback(ip)));

    /// <summary>
    /// The mode is clamped so that an out-of-range value sent by a remote room cannot index past
    /// NetModes. The status checks version first, then whether the game has started, then whether
    /// the room is full.
    /// </summary>
    private static string RoomLine(RoomInfo r) => NetModes[Math.Clamp(r.Config.Mode, 0, NetModes.Length - 1)] + "  " + r.Players + "/" + r.Config.Capacity
        + (r.Config.Locked ? "  CLAVE" : "") + "  " + (!r.Compatible ? "OTRA VERSION" : r.State != RoomState.Lobby ? "EN JUEGO" : !r.HasRoom ? "LLENA" : "ABIERTA");

    /// <summary>
    /// The row's Y comes from the row counter times Menu.Row. Its height is shortened by 2*_ms to
    /// leave a gap between rows.
    /// </summary>
    private Rectangle MRect() => new(_mArea.X, _mArea.Y + _mRow * Menu.Row, _mArea.Width, Menu.Row - 2 * _ms);

    // One row of the screen being drawn, picked with the arrows or the mouse; true when pressed (ENTER or a click).
    private bool MRow(string label, string value = null, bool dim = false)
    {
        var r = MRect();
        // The row is compared before the counter advances, so the first row has index 0.
        bool lit = _mRow++ == _mSel;
        // Hovering selects a row only when the mouse has moved, so a still cursor does not undo
        // selection made with the keys.
        if (r.Contains(_mm.Position) && _mm.Position != _mpm.Position) _mSel = _mRow - 1;
        Menu.Item(r, label, lit);
        if (value != null)
            PixelFont.DrawRight(_sb, _px, value, r.Right - 4 * _ms, r.Center.Y - PixelFont.Height(_ms) / 2, _ms, dim ? Menu.TextDim : lit ? Menu.Accent : Color.White);
        return Menu.Clicked(r) || lit && Menu.Hit(Keys.Enter);
    }

    // A value changed with LEFT/RIGHT, ENTER or a click (the left half steps back).
    private int MStep(string label, string value)
    {
        // Both values are taken before MRow advances _mRow, so they refer to this row.
        bool lit = _mRow == _mSel;
        var r = MRect();
        // A click on the left half steps back; a click on the right half or ENTER steps forward.
        if (MRow(label, "< " + value + " >")) return Menu.Clicked(r) && _mm.X < r.Center.X ? -1 : 1;
        // The arrow keys step the value only while this row is selected.
        return !lit ? 0 : Menu.Hit(Keys.Right) ? 1 : Menu.Hit(Keys.Left) ? -1 : 0;
    }

    private void MField(string label, ref string text, int max)
    {
        var r = MRect();
        if (r.Contains(_mm.Position) && _mm.Position != _mpm.Position) _mSel = _mRow;
        Menu.TextField(r, label, ref text, max, _mRow++ == _mSel);
    }

    private void DrawMulti(Viewport vp)
    {
        // The scale is one step per 240 lines of height, never below 2; a 1080-line viewport gives
        // 4.
        _ms = Math.Max(2, vp.Height / 240);
        // With no new input since the last draw, the previous state is set equal to the current
        // one, so a press is never counted twice.
        Menu.Begin(_sb, _px, _ms, _mm, _mFresh ? _mpm : _mm, _mk, _mFresh ? _mpk : _mk);
        _mFresh = false;
        int w = Math.Min(vp.Width - 8 * _ms, 250 * _ms);
        // The height is 0 because rows are placed from _mArea.Y through MRect and never clipped.
        _mArea = new Rectangle((vp.Width - w) / 2, vp.Height / 5, w, 0);
        // Wrapping uses the previous frame's row count; with 5 rows, UP on row 0 selects row 4.
        if (_mRows > 0 && Menu.Hit(Keys.Down)) _mSel = (_mSel + 1) % _mRows;
        if (_mRows > 0 && Menu.Hit(Keys.Up)) _mSel = (_mSel + _mRows - 1) % _mRows;
        Menu.Title(_screen switch { Screen.Rooms => "MULTIJUGADOR", Screen.Servers => "SERVIDORES", Screen.CreateRoom => "CREAR SALA", _ => "SALA" },
            vp.Width / 2, _mArea.Y - PixelFont.Height(_ms * 3) - 10 * _ms);
        _mRow = 0;
        bool esc = Menu.Hit(Keys.Escape);
        if (_joinAddr != null) DrawPassword(esc);
        else if (_screen == Screen.Rooms) DrawRooms(esc);
        else if (_screen == Screen.Servers) DrawServers(esc);
        else if (_screen == Screen.CreateRoom) DrawCreate(esc);
        else DrawLobby(esc, vp);
        // Stored for the next frame's arrow wrapping.
        _mRows = _mRow;
        if (_netMsg.Length > 0)
            PixelFont.DrawCentered(_sb, _px, _netMsg, vp.Width / 2, vp.Height - PixelFont.Height(_ms) - 8 * _ms, _ms, new Color(255, 120, 90));
    }

    private void DrawPassword(bool esc)
    {
        MField("CONTRASENA", ref _pw, 16);
        // NetJoin sends the _pw typed above.
        if (MRow("ENTRAR")) NetJoin(_joinAddr, _joinPort);
        if (MRow("CANCELAR") || esc) _joinAddr = null;
    }

    private void DrawRooms(bool esc)
    {
        // This name is what NetHost and NetJoin give the room.
        MField("TU NOMBRE", ref _netName, ServerAddress.MaxNameLength);
        // At most 6 rooms are listed, ordered by Key so the rows keep their order between
        // searches.
        var rooms = _disc?.Rooms.Values.OrderBy(r => r.Key).Take(6).ToList() ?? new List<RoomInfo>();
        foreach (var r in rooms)
            if (MRow("SALA " + r.RoomId.ToUpperInvariant()[..Math.Min(6, r.RoomId.Length)], RoomLine(r), !r.Joinable))
                TryJoin(r, r.Address, r.Port);
        if (rooms.Count == 0) MRow("BUSCANDO SALAS EN LA RED...", null, true);
        if (MRow("CREAR SALA")) MGo(Screen.CreateRoom);
        if (MRow("SERVIDORES DE LA COMUNIDAD")) MGo(Screen.Servers);
        // This sets _screen directly rather than through MGo, so the message and selection are not
        // reset.
        if (MRow("VOLVER") || esc) _screen = Screen.Main;
    }

    // A room that cannot be joined says why; one with a password asks for it first.
    private void TryJoin(RoomInfo r, string addr, int port)
    {
        // A null room (a server that did not answer) skips these checks and is joined directly.
        if (r != null && !r.Joinable)
            _netMsg = RejectText.Of(!r.Compatible ? RejectReason.Version : r.State != RoomState.Lobby ? RejectReason.Started : RejectReason.Full);
        else if (r?.Config.Locked == true) { _joinAddr = addr; _joinPort = port; _pw = ""; _mSel = 0; }
        else { _pw = ""; NetJoin(addr, port); }
    }

    private void DrawServers(bool esc)
    {
        if (_edit > -2)
        {
            MField("NOMBRE", ref _fName, ServerAddress.MaxNameLength);
            MField("DIRECCION", ref _fAddr, 64);
            MField("PUERTO", ref _fPort, 5);
            if (MRow("GUARDAR"))
            {
                // Validate returns a message or null; c is null when the input is rejected, and
                // the form then stays open.
                _netMsg = CommunityServerStore.Validate(_fName, _fAddr, _fPort, _servers, _edit, out var c) ?? "";
                if (c == null) return;
                // A negative _edit appends a new server; otherwise the edited entry is replaced.
                if (_edit < 0) _servers.Add(c); else _servers[_edit] = c;
                _netMsg = CommunityServerStore.Save(_servers) ?? "";
                _edit = -2; _mSel = 0;
            }
            if (MRow("CANCELAR") || esc) { _edit = -2; _mSel = 0; }
            return;
        }
        for (int i = 0; i < _servers.Count; i++)
        {
            var up = ServerRoom(_servers[i]);
            // Clicking a server only selects it, and the "> " prefix marks the selection.
            if (MRow((i == _srv ? "> " : "") + _servers[i].Title, up == null ? "SIN RESPUESTA" : RoomLine(up), up == null)) _srv = i;
        }
        // The bounds check guards against a selection left over after the list shrank.
        if (_srv >= 0 && _srv < _servers.Count)
        {
            var c = _servers[_srv];
            if (MRow("ENTRAR A " + c.Title)) TryJoin(ServerRoom(c), c.Address, c.Port);
            if (MRow("EDITAR")) { _edit = _srv; _fName = c.Name; _fAddr = c.Address; _fPort = c.Port.ToString(); _mSel = 0; }
            if (MRow("BORRAR")) { _servers.RemoveAt(_srv); _srv = -1; _netMsg = CommunityServerStore.Save(_servers) ?? ""; }
        }
        // A new entry starts at the default LAN port.
        if (MRow("AGREGAR SERVIDOR")) { _edit = -1; _fName = _fAddr = ""; _fPort = LanTransport.BasePort.ToString(); _mSel = 0; }
        if (MRow("VOLVER") || esc) MGo(Screen.Rooms);
    }

    private void DrawCreate(bool esc)
    {
        var c = _newRoom;
        int d, n = WorldGen.BiomeIds.Length;
        // Adding the length keeps a -1 step from going negative: from mode 0, LEFT gives mode 2.
        if ((d = MStep("MODO", NetModes[c.Mode])) != 0) c.Mode = (c.Mode + d + NetModes.Length) % NetModes.Length;
        if ((d = MStep("MAPA", WorldGen.BiomeLabel(WorldGen.BiomeIds[_biomeIx]))) != 0) _biomeIx = (_biomeIx + d + n) % n;
        // The seed is floored at 0 and has no upper limit.
        if ((d = MStep("SEMILLA", c.MapSeed.ToString())) != 0) c.MapSeed = Math.Max(0, c.MapSeed + d);
        // The room capacity is kept between 2 and 8 players.
        if ((d = MStep("JUGADORES", c.Capacity.ToString())) != 0) c.Capacity = Math.Clamp(c.Capacity + d, 2, 8);
        // Direction is ignored; 3 - x swaps the team count between 1 and 2.
        if (MStep("EQUIPOS", c.TeamCount.ToString()) != 0) c.TeamCount = 3 - c.TeamCount;
        MField("CONTRASENA", ref c.Password, 16);
        // The biome is written into the config only when the room is created.
        if (MRow("CREAR")) { c.Biome = WorldGen.BiomeIds[_biomeIx]; NetHost(c); }
        if (MRow("VOLVER") || esc) MGo(Screen.Rooms);
    }

    private void DrawLobby(bool esc, Viewport vp)
    {
        var room = _room;
        // The lobby shows only a connecting row until the room reports it has joined.
        if (room == null || !room.Joined)
        {
            MRow("CONECTANDO...", null, true);
            if (MRow("CANCELAR") || esc) NetLeaveRoom();
            return;
        }
        var c = room.Config;
        // The password is reported as on when the room is locked or has a non-empty password.
        PixelFont.DrawCentered(_sb, _px, NetModes[Math.Clamp(c.Mode, 0, NetModes.Length - 1)] + "   " + WorldGen.BiomeLabel(c.Biome) + "   SEMILLA " + c.MapSeed
            + "   " + room.Members.Count + "/" + c.Capacity + (c.Locked || c.Password.Length > 0 ? "   CON CLAVE" : ""),
            vp.Width / 2, _mArea.Y, _ms, Menu.TextDim);
        // Moves the row area down one row, so member rows start below the summary line.
        _mArea.Y += Menu.Row;
        // Members are ordered by team, then slot, into a separate list that the loop goes through
        // while Kick runs.
        foreach (var m in room.Members.OrderBy(m => m.Team).ThenBy(m => m.Slot).ToList())
        {
            // Only the host may kick, and never itself; slot 0 is labelled as the host.
            bool kick = room.IsHost && m.Slot != room.MySlot, lit = _mRow == _mSel;
            if (MRow(m.Name + (m.Slot == room.MySlot ? " (TU)" : ""), (c.TeamCount > 1 ? "EQUIPO " + (m.Team + 1) : "")
                + (m.Slot == 0 ? "  ANFITRION" : kick && lit ? "  ENTER: SACAR" : "")) && kick)
                room.Kick(m);
        }
        if (c.TeamCount > 1 && MRow("CAMBIAR DE EQUIPO"))
        {
            // Picks the next team in turn. The host applies it directly; a client sends Msg.Team,
            // and the host's OnNetMessage passes it to SetTeam.
            int t = (room.Me.Team + 1) % c.TeamCount;
            if (room.IsHost) SetTeam(room.Me, t);
            else room.SendToHost(new NetWriter(Msg.Team).Int(t).ToArray());
        }
        if (room.IsHost && MRow("EMPEZAR")) NetStart();
        if (!room.IsHost) MRow("ESPERANDO AL ANFITRION", null, true);
        if (MRow("SALIR") || esc) NetLeaveRoom();
    }

    private void SetTeam(RoomMember m, int t)
    {
        var a = _room.Authority;
        // The change is refused for a null member, a team index out of range or a team already at
        // TeamCapacity.
        if (m != null && t >= 0 && t < a.Config.TeamCount && a.TeamMembers(t) < a.Config.TeamCapacity) m.Team = t;
    }

    private void NetHost(RoomConfig c)
    {
        // A host that leaves its room returns to the room list.
        _mBack = Screen.Rooms;
        var t = LanTransport.Host();
        if (t == null) { _netMsg = "NO SE PUDO ABRIR LA SALA"; return; }
        _room = Room.Open(t, c, _netName, _netId, -1);
        HookRoom();
    }

    private void NetJoin(string addr, int port)
    {
        var t = LanTransport.Join(addr, port);
        // If either the transport or the room join fails, _room is null and an error is shown.
        _room = t == null ? null : Room.Join(t, _netName, _netId, _pw, -1);
        if (_room == null) { _netMsg = "NO SE PUDO CONECTAR"; return; }
        // Leaving later returns to the list the player joined from, the rooms or the servers.
        _mBack = _screen;
        HookRoom();
    }

    private void HookRoom()
    {
        // Every room message during the lobby and the match goes through OnNetMessage.
        _room.Handlers.Add(OnNetMessage);
        // When a member leaves, its smoothing target and pose are dropped, and any vehicle seat it
        // held is freed.
        _room.Left += m =>
        {
            _netGoal.Remove(m.Slot); _netAnim.Remove(m.Slot);
            foreach (var v in _vehicles)
                for (int i = 0; i < v.SeatSlot.Length; i++) if (v.SeatSlot[i] == m.Slot) v.SeatSlot[i] = -1;
        };
        MGo(Screen.Lobby);
    }

    private void NetLeaveRoom()
    {
        _room?.Leave();
        _room = null;
        MGo(_mBack);
    }

    // Host's EMPEZAR: the room stops admitting (later joins get Started) and everyone builds the map.
    private void NetStart()
    {
        // Clients begin their match when Msg.Start reaches them; the host begins it locally right
        // after sending.
        _room.Start();
        _room.SendToAll(new NetWriter(Msg.Start).ToArray());
        BeginNetMatch();
    }
}

namespace FpsBase.Net;

// El primer byte de cada mensaje. Roster es tambien el del anuncio de la sala.
public enum Msg : byte { Roster, Hello, Welcome, Reject, Voice, Start, State, Hit, Hurt, Kill, Spawn, Seat, Fire, Mode, Over, Team }

public enum RoomState : byte { Lobby, Playing }

public enum RejectReason : byte { None, Started, Full, Version, Password, Duplicate, Banned, TeamFull, Closed, HostLeft, Timeout }

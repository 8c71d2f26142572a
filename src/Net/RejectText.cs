/*
 * Maps each RejectReason to the uppercase message shown to the player.
 */
namespace FpsBase.Net;

public static class RejectText
{
    public static string Of(RejectReason r)
    {
        switch (r)
        {
            case RejectReason.Started: return "LA PARTIDA YA COMENZO. BUSCA OTRA SALA";
            case RejectReason.Full: return "LA SALA ESTA LLENA";
            case RejectReason.Version: return "OTRA VERSION DEL JUEGO";
            case RejectReason.Password: return "CONTRASENA INCORRECTA";
            case RejectReason.Closed: return "LA SALA SE CERRO";
            case RejectReason.Duplicate: return "YA ESTAS EN ESA SALA";
            case RejectReason.Banned: return "EL ANFITRION TE SACO DE LA SALA";
            case RejectReason.TeamFull: return "ESE EQUIPO ESTA COMPLETO";
            case RejectReason.HostLeft: return "EL ANFITRION SE FUE. LA SALA SE CERRO";
            case RejectReason.Timeout: return "SE PERDIO LA CONEXION";
            // Also covers any number cast to RejectReason that no case names.
            default: return "NO SE PUDO ENTRAR";
        }
    }
}

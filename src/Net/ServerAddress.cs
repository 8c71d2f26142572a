/*
 * Validates and tidies the address, port and name that a player types before joining. CheckAddress
 * and CheckPort return null when the input is acceptable, and otherwise an uppercase message for
 * the interface. CheckPort also hands back the parsed port, set to 0 on every failure.
 * CheckAddress tries IPv4, then IPv6, then hostname, in that order, with the Is helpers.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FpsBase.Net;

public static class ServerAddress
{
    public const int MaxNameLength = 24;
    public const int MaxAddressLength = 253;

    // Comprobadores a mano, sin regex.
    public static bool IsIPv4(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return false;
        }

        string[] parts = s.Split('.');
        if (parts.Length != 4)
        {
            return false;
        }

        foreach (string part in parts)
        {
            if (part.Length == 0 || part.Length > 3)
            {
                return false;
            }

            foreach (char c in part)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }

            if (int.Parse(part, CultureInfo.InvariantCulture) > 255)
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsIPv6(string s)
    {
        return IPAddress.TryParse(s, out IPAddress address)
               && address.AddressFamily == AddressFamily.InterNetworkV6;
    }

    public static bool IsHostName(string s)
    {
        // Allows one trailing dot. Each label is 1 to 63 ASCII letters, digits or hyphens, with no
        // hyphen at either end.
        if (string.IsNullOrEmpty(s) || s.Length > MaxAddressLength)
        {
            return false;
        }

        if (s.EndsWith("."))
        {
            s = s.Substring(0, s.Length - 1);
        }

        string[] labels = s.Split('.');
        foreach (string label in labels)
        {
            if (label.Length == 0 || label.Length > 63 || label[0] == '-' || label[label.Length - 1] == '-')
            {
                return false;
            }

            foreach (char c in label)
            {
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-';
                if (!ok)
                {
                    return false;
                }
            }
        }

        bool allNumeric = true;
        string last = labels[labels.Length - 1];
        for (int i = 0; i < last.Length; i++)
        {
            if (last[i] < '0' || last[i] > '9')
            {
                allNumeric = false;
                break;
            }
        }

        return !allNumeric;
    }

    // null = valida. Si no, el mensaje ya esta en mayusculas, como toda la interfaz.
    public static string CheckAddress(string address)
    {
        // Only the trimmed copy is checked; the caller's string is left as it was.
        address = (address ?? "").Trim();
        if (address.Length == 0)
        {
            return "FALTA LA DIRECCION (IP O DOMINIO)";
        }

        if (address.Length > MaxAddressLength)
        {
            return "LA DIRECCION ES DEMASIADO LARGA";
        }

        if (IsIPv4(address))
        {
            int first = int.Parse(address.Split('.')[0], CultureInfo.InvariantCulture);
            if (first == 0 || first >= 224 || address == "255.255.255.255")
            {
                return "ESA IP NO PUEDE SER UN SERVIDOR (0.X, MULTICAST O BROADCAST)";
            }

            return null;
        }

        if (IPAddress.TryParse(address, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6Multicast)
            {
                return "ESA IPV6 NO PUEDE SER UN SERVIDOR";
            }

            return null;
        }

        // Reached when text with a colon did not parse as IPv6, such as "myhost:8080".
        if (address.Contains(":"))
        {
            return "IPV6 INVALIDA";
        }

        if (address.Contains(" "))
        {
            return "LA DIRECCION NO PUEDE TENER ESPACIOS";
        }

        if (!IsHostName(address))
        {
            bool allDigits = true;
            foreach (char c in address)
            {
                if (c != '.' && (c < '0' || c > '9'))
                {
                    allDigits = false;
                    break;
                }
            }

            return allDigits
                ? "IP INVALIDA: SON 4 NUMEROS DE 0 A 255 (EJ. 203.0.113.10)"
                : "DOMINIO INVALIDO (LETRAS, NUMEROS, GUIONES Y PUNTOS)";
        }

        return null;
    }

    public static string CheckPort(string text, out int port)
    {
        // Set before any return so that the out value is defined on every error path.
        port = 0;
        text = (text ?? "").Trim();
        if (text.Length == 0)
        {
            return "FALTA EL PUERTO";
        }

        foreach (char c in text)
        {
            if (c < '0' || c > '9')
            {
                return "EL PUERTO ES UN NUMERO (1 A 65535)";
            }
        }

        // El largo va aparte: el usuario puede poner ceros de mas ("08042").
        if (text.Length > 5 || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)
        {
            // TryParse may already have stored an out-of-range value such as 70000, so it is reset
            // here.
            port = 0;
            return "EL PUERTO VA DE 1 A 65535";
        }

        return null;
    }

    // Recortar aqui evita un cartel de error por algo invisible.
    public static string CleanName(string name)
    {
        // Trims, drops control characters, and stops at 24 kept chars, then trims again because
        // the cut can leave a trailing space; "  a\tb  " gives "ab", and null gives "".
        var sb = new StringBuilder();
        string source = (name ?? "").Trim();
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            if (sb.Length >= MaxNameLength)
            {
                break;
            }

            if (!char.IsControl(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Trim();
    }
}

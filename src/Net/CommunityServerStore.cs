/*
 * Keeps the user's community server list in a JSON file, by default under the application data
 * folder. Load reads that file leniently: it deserializes each entry on its own, cleans and checks
 * it, and skips entries that fail. If the file cannot be parsed at all, Load renames it aside.
 * Save writes the whole list through a temp file. Validate applies the same address and port
 * rules, plus duplicate and size checks, before an entry joins the list.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FpsBase.Net;

public sealed class CommunityServer
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }

    public string Endpoint => (ServerAddress.IsIPv6(Address) ? "[" + Address + "]" : Address)
                              + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string Title => Name.Length > 0 ? Name : Endpoint;
}

public static class CommunityServerStore
{
    public const int MaxServers = 50;

    // Si se fija, reemplaza la ruta en AppData.
    public static string OverridePath;

    public static string FilePath => OverridePath ?? Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "FpsBase", "servidores.json");

    /// <summary>
    /// Only Save uses this wrapper. Load reads just the "Servers" key, so Version is written but
    /// never checked.
    /// </summary>
    private sealed class FileData
    {
        public int Version { get; set; } = 1;
        public List<CommunityServer> Servers { get; set; } = new List<CommunityServer>();
    }

    // Lee como si el archivo fuera del enemigo: una entrada rota se salta, no tumba la lista.
    public static List<CommunityServer> Load()
    {
        var result = new List<CommunityServer>();
        string path = FilePath;
        try
        {
            if (!File.Exists(path))
            {
                return result;
            }

            // Reading into JsonElements lets one malformed entry fail alone at the per-entry
            // deserialize. A non-object root or a non-array "Servers" throws here instead, sending
            // the whole file to the outer catch.
            Dictionary<string, JsonElement> data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
            List<JsonElement> list = data != null && data.TryGetValue("Servers", out JsonElement servers)
                ? servers.Deserialize<List<JsonElement>>() ?? new List<JsonElement>() : new List<JsonElement>();
            foreach (JsonElement e in list)
            {
                CommunityServer s;
                try
                {
                    // A type mismatch, such as Port written as a string, throws JsonException and
                    // skips only this entry. A JSON null entry yields null, which is handled next.
                    s = e.Deserialize<CommunityServer>();
                }
                catch (JsonException)
                {
                    continue;
                }

                if (s == null)
                {
                    continue;
                }

                s.Name = ServerAddress.CleanName(s.Name);
                s.Address = (s.Address ?? "").Trim();
                if (ServerAddress.CheckAddress(s.Address) != null || s.Port < 1 || s.Port > 65535)
                {
                    continue;
                }

                result.Add(s);
                // Loading stops at the cap: a file with 60 valid entries loads only the first 50.
                if (result.Count >= MaxServers)
                {
                    break;
                }
            }
        }
        catch
        {
            // Archivo sin sentido: se aparta, asi no vuelve a romperse y el original se conserva para mirarlo.
            try
            {
                // This overwrites any earlier ".roto" file, so the next Load finds no file and
                // returns an empty list. Entries accepted before the failure are still returned.
                File.Move(path, path + ".roto", true);
            }
            catch
            {
                // ignorado: no poder apartarlo no impide seguir
            }
        }

        return result;
    }

    // Devuelve null si salvo bien, o el porque.
    public static string Save(List<CommunityServer> servers)
    {
        string path = FilePath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new FileData { Servers = servers },
                new JsonSerializerOptions { WriteIndented = true }));
            // The list is fully written to the temp file before the move replaces the old one, so
            // a failed write leaves the old list intact.
            File.Move(tmp, path, true);
            return null;
        }
        catch (System.Exception e)
        {
            return "NO SE PUDO GUARDAR LA LISTA (" + e.GetType().Name.ToUpperInvariant() + ")";
        }
    }

    // Comprueba una entrada nueva o editada (skip = indice que se edita, o negativo si es nueva).
    public static string Validate(string name, string address, string portText, List<CommunityServer> existing, int skip,
        out CommunityServer server)
    {
        server = null;
        address = (address ?? "").Trim();
        string error = ServerAddress.CheckAddress(address);
        if (error != null)
        {
            return error;
        }

        if ((error = ServerAddress.CheckPort(portText, out int port)) != null)
        {
            return error;
        }

        for (int i = 0; i < existing.Count; i++)
        {
            // The address comparison ignores case, and index skip is excluded so an entry being
            // edited does not clash with itself.
            if (i != skip && string.Equals(existing[i].Address, address, System.StringComparison.OrdinalIgnoreCase)
                          && existing[i].Port == port)
            {
                return "ESE SERVIDOR YA ESTA EN LA LISTA";
            }
        }

        // The cap applies only to new entries. Because the duplicate check runs first, a duplicate
        // on a full list reports the duplicate.
        if (skip < 0 && existing.Count >= MaxServers)
        {
            return "COMO MAXIMO " + MaxServers + " SERVIDORES";
        }

        server = new CommunityServer { Name = ServerAddress.CleanName(name), Address = address, Port = port };
        return null;
    }
}

/*
 * Holds the player's options and saves them as indented JSON, storing keys by name. Each action's
 * binding comes from Binds when present, and otherwise from the default table, whose entries line
 * up with Actions by index. Load falls back to defaults when the file is missing, unreadable or
 * invalid; Save creates the folder and lets write errors propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

/// <summary>Las opciones del jugador (teclas, mouse, voz), en ajustes.json junto a servidores.json.</summary>
public sealed class Settings
{
    /// <summary>
    /// Kept in the same order as Defaults, so adding an action needs a default at the same index.
    /// </summary>
    public static readonly string[] Actions =
        { "forward", "back", "left", "right", "jump", "crouch", "prone", "sprint", "use", "vdoor", "reload",
          "drop", "holster", "grenade", "inventory", "view", "buy", "map", "voice" };
    private static readonly Keys[] Defaults =
        { Keys.W, Keys.S, Keys.A, Keys.D, Keys.Space, Keys.LeftControl, Keys.Z, Keys.LeftShift, Keys.E, Keys.F, Keys.R,
          Keys.X, Keys.H, Keys.G, Keys.Tab, Keys.V, Keys.B, Keys.M, Keys.K };

    // La carpeta de ajustes.json y tactil.json, la misma que la de servidores.json; se puede cambiar (pruebas).
    public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FpsBase");
    public static string FilePath => Path.Combine(Folder, "ajustes.json");
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public Dictionary<string, Keys> Binds { get; set; } = new();
    public float Sensitivity { get; set; } = 1f;
    public float ZoomSensitivity { get; set; } = 1f;
    public bool InvertY { get; set; }
    public int VoiceMode { get; set; }
    public float VoiceVolume { get; set; } = 100f;
    public bool AutoChute { get; set; }

    /// <summary>
    /// An action not in Actions gives an index of −1, and the lookup throws.
    /// </summary>
    public static Keys DefaultKey(string action) => Defaults[Array.IndexOf(Actions, action)];

    /// <summary>
    /// Binds can come back null from a file that says so; missing entries use the default.
    /// </summary>
    public Keys Key(string action) => Binds != null && Binds.TryGetValue(action, out var k) ? k : DefaultKey(action);

    public static Settings Load()
    {
        try
        {
            // A file holding just null deserializes to null, which also becomes the defaults.
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new Settings();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
        return new Settings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        // Overwrites the whole file each time.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}

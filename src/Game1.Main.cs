/*
 * Sets up the graphics device and shared drawing objects, builds a match from map data and tears
 * it down, and turns keyboard, mouse and touch into one KeyboardState and MouseState per frame.
 * StartGame fills the level, navigation grid, bots, vehicles and BotContext before switching to
 * Screen.Playing, and frees the world mesh so the draw code rebakes it for the new level; GoMain
 * clears the same state. Touch pads are laid out as fractions of the viewport and can be loaded
 * from and saved to a JSON file. In ReadInput each touch stays bound to the pad it first landed on
 * until it is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace FpsBase;

// Game1's start: devices, the match build, leaving it, pause and the input (keyboard, mouse, touch).
public partial class Game1 : Game
{
    public static Action RequestMicPermission;

    private readonly GraphicsDeviceManager _graphics;
    private SpriteBatch _sb;
    private Texture2D _px;
    private MeshBuilder _dyn = new(), _glow = new();
    private BasicEffect _fx;
    private RenderTarget2D _sceneRt, _bloomA, _bloomB, _bloomC;
    private Screen _screen = Screen.Main, _optionsReturn = Screen.Main;
    private ScreenManager _screenManager = new();
    private MapData _pendingMap, _map;
    private int _pendingFrames;
    private KeyboardState _prevKeys;
    private MouseState _prevMouse, _uiMouse, _uiPrevMouse;
    private Settings _settings = Settings.Load();
    private bool _touchMode, _skipMouse, _cull = true;
    private Vector2 _touchMove;
    private float _clock;
    private Random _rng = new();
    private Vector3 _camEye;
    private Level _level;
    private Player _player;
    private List<Bot> _bots = new();
    private List<Vehicle> _vehicles = new();
    private NavGrid _nav;
    private BotContext _botCtx;
    private readonly Vector3[] _teamSpawn = new Vector3[2];
    internal bool Night { get; set; }

    public Game1()
    {
        _graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = 1280, PreferredBackBufferHeight = 720 };
        Window.AllowUserResizing = true;
        // Frames run at a variable rate instead of a fixed step.
        IsFixedTimeStep = false;
        IsMouseVisible = true;
        LoadTouch();
    }

    protected override void LoadContent()
    {
        Window.Title = "FPSBASE";
        _sb = new SpriteBatch(GraphicsDevice);
        _px = new Texture2D(GraphicsDevice, 1, 1);
        // A single white pixel, tinted and stretched for every flat rectangle the HUD and bloom
        // draw.
        _px.SetData(new[] { Color.White });
        _fx = new BasicEffect(GraphicsDevice) { VertexColorEnabled = true, FogEnabled = true };
    }

    /// <summary>Builds the match on <paramref name="map"/>: level, player at the spawn, bots of both teams, a jeep and a tank.</summary>
    private void StartGame(MapData map)
    {
        _map = map;
        _level = new Level(map);
        _nav = new NavGrid(_level.Boxes, _level.Field);
        var spawn = _level.SpawnPoint;
        _player = new Player { Pos = spawn, Yaw = _level.SpawnYaw, Terrain = _level.Field };
        _teamSpawn[0] = spawn;
        // The second team spawns 90 to 160 units from the player's spawn.
        _teamSpawn[1] = LandSpot(spawn, 90f, 160f, 0f);
        _bots = new List<Bot>();
        _vehicles = new List<Vehicle>();
        _botCtx = new BotContext
        {
            Nav = _nav, Boxes = _collBoxes, Doors = _doorBoxes, Grid = _level.Grid, LevelBoxes = _level.Boxes,
            DoorsBlock = DoorsBlock, Bots = _bots, Rng = _rng, PlayerTeam = 0, Respawn = !_br && !_defuse,
            Fired = BotFired, Throw = BotThrow, Respawning = BotRespawning,
        };
        // The range mode has no bots. Otherwise i = 0 to 2 join team 0 and i = 3 to 8 join team 1,
        // so there are three and six. Each bot gets a random quarter-turn facing and a random
        // weapon.
        if (!_range)
            for (int i = 0; i < 9; i++)
            {
                int team = i < 3 ? 0 : 1;
                _bots.Add(new Bot(LandSpot(_teamSpawn[team], 3f, 14f, 0f), _rng.Next(4) * MathHelper.PiOver2, team,
                    WeaponDefs.All[_rng.Next(WeaponDefs.All.Length)], _rng.Next()));
            }
        float yaw = _player.Yaw;
        // The third argument leaves clear ground around each vehicle's footprint: 2.5 for the jeep
        // and 4 for the tank.
        _vehicles.Add(new Jeep(LandSpot(spawn, 8f, 16f, 2.5f), yaw));
        _vehicles.Add(new Tank(LandSpot(spawn, 14f, 26f, 4f), yaw));
        // Dropping the mesh makes DrawWorld rebake chunks from the new level.
        FreeWorldMesh();
        RebuildCollision();
        ResetMatch();
        if (_defuse) StartDefuse();
        if (_br) StartBR(); else if (_range) StartRange();
        if (_netMatch != null) NetSetup();
        _screen = Screen.Playing;
        _skipMouse = true;
    }

    /// <summary>A dry spot between r0 and r1 from c with nothing built over it (and over its corners at ±foot).</summary>
    private Vector3 LandSpot(Vector3 c, float r0, float r1, float foot)
    {
        // Up to 200 random tries. The upper radius grows by 0.5 per try (up to r1 + 99.5), so
        // crowded spots widen the search. If no try succeeds, the centre itself is returned.
        for (int i = 0; i < 200; i++)
        {
            float a = (float)_rng.NextDouble() * MathHelper.TwoPi, r = MathHelper.Lerp(r0, r1 + i * 0.5f, (float)_rng.NextDouble());
            float x = c.X + MathF.Cos(a) * r, z = c.Z + MathF.Sin(a) * r;
            // With foot > 0 the four corners of a 2 × foot square must also be open, not just the
            // centre.
            if (Open(x, z, out float y) && (foot <= 0f || Open(x - foot, z - foot, out _) && Open(x + foot, z - foot, out _)
                && Open(x - foot, z + foot, out _) && Open(x + foot, z + foot, out _)))
                return new Vector3(x, y, z);
        }
        return c;
    }

    private bool Open(float x, float z, out float y)
    {
        var f = _level.Field;
        y = f?.Height(x, z) ?? 0f;
        // A point is rejected outside the field or less than 0.4 above the water level; without a
        // field, the height is 0 and only the cast below applies.
        if (f != null && (!f.Inside(x, z) || f.Water && y < f.WaterLevel + 0.4f)) return false;
        // The ray drops from 40 above the ground over 39.6 units, ending 0.4 above it; any hit
        // means something is built over the spot.
        return !_level.Grid.Cast(new Vector3(x, y + 40f, z), Vector3.Down, 39.6f, out _);
    }

    /// <summary>Leaves the match for the main menu.</summary>
    private void GoMain()
    {
        StopVoice();
        // Clearing _level or _player makes Draw stop drawing the world from the next frame.
        _level = null; _player = null; _map = null;
        _bots.Clear(); _vehicles.Clear();
        FreeWorldMesh();
        _screen = NetQuit();
    }

    private void Pause()
    {
        _screen = Screen.Paused;
        _screenManager.Select(0);
    }

    private void Resume()
    {
        _screen = Screen.Playing;
        _skipMouse = true;
    }

    /// <summary>
    /// Uniform in [-1, 1).
    /// </summary>
    private float Rand() => (float)_rng.NextDouble() * 2f - 1f;

    private void Panel(Rectangle r, float alpha) => _sb.Draw(_px, r, new Color(12, 14, 20) * alpha);

    private void Frame(Rectangle r, Color c, int t)
    {
        _sb.Draw(_px, new Rectangle(r.X, r.Y, r.Width, t), c);
        _sb.Draw(_px, new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
        // The side strips skip the top and bottom t pixels, so translucent colours are not drawn
        // twice at the corners.
        _sb.Draw(_px, new Rectangle(r.X, r.Y + t, t, r.Height - 2 * t), c);
        _sb.Draw(_px, new Rectangle(r.Right - t, r.Y + t, t, r.Height - 2 * t), c);
    }

    private static string KeyName(Keys k) => k switch
    {
        Keys.Space => "ESPACIO", Keys.LeftShift or Keys.RightShift => "SHIFT", Keys.LeftControl or Keys.RightControl => "CTRL",
        Keys.LeftAlt or Keys.RightAlt => "ALT", Keys.Escape => "ESC", Keys.Back => "BORRAR", Keys.Up => "ARRIBA",
        Keys.Down => "ABAJO", Keys.Left => "IZQUIERDA", Keys.Right => "DERECHA",
        >= Keys.D0 and <= Keys.D9 => ((char)('0' + (k - Keys.D0))).ToString(),
        >= Keys.NumPad0 and <= Keys.NumPad9 => "NUM" + (k - Keys.NumPad0),
        _ => k.ToString().ToUpperInvariant()
    };

    // ---- touch controls: name, what they press, default centre (screen fraction), size (height fraction) ----
    private static readonly (string Name, string Act, float X, float Y, float Size)[] TouchPads =
    {
        ("MOVER", "stick", 0.13f, 0.72f, 0.32f), ("FUEGO", "fire", 0.88f, 0.6f, 0.17f), ("APUNTAR", "aim", 0.75f, 0.74f, 0.12f),
        ("SALTAR", "jump", 0.91f, 0.86f, 0.12f), ("AGACHAR", "crouch", 0.79f, 0.9f, 0.1f), ("RECARGAR", "reload", 0.67f, 0.9f, 0.1f),
        ("USAR", "use", 0.67f, 0.58f, 0.1f), ("ARMA", "weapon", 0.91f, 0.38f, 0.1f), ("GRANADA", "grenade", 0.8f, 0.4f, 0.1f),
        ("VISTA", "view", 0.94f, 0.18f, 0.08f), ("MOCHILA", "inventory", 0.84f, 0.18f, 0.08f), ("PAUSA", "pause", 0.05f, 0.07f, 0.08f),
    };
    /// <summary>
    /// Two entries per pad, x then y, as fractions of the viewport width and height; laid out the
    /// same way as the JSON file.
    /// </summary>
    private float[] _touchAt;                                           // x, y of each pad (screen fractions)
    /// <summary>
    /// Keyed by touch id, holding the pad the touch first landed on and its last position; pad -1
    /// means it landed on no pad and steers the camera.
    /// </summary>
    private readonly Dictionary<int, (int Pad, Vector2 Last)> _touches = new();   // pad -1: a look drag
    private readonly List<Keys> _touchKeys = new();
    /// <summary>
    /// Keeps growing by 120 for each new touch on the weapon pad and is added to the real scroll
    /// value, so it reads as one wheel step per tap.
    /// </summary>
    private int _touchWheel;
    private static string TouchFile => Path.Combine(Settings.Folder, "tactil.json");

    private void LoadTouch(bool saved = true)
    {
        _touchAt = new float[TouchPads.Length * 2];
        for (int i = 0; i < TouchPads.Length; i++) (_touchAt[2 * i], _touchAt[2 * i + 1]) = (TouchPads[i].X, TouchPads[i].Y);
        if (saved)
            try
            {
                var a = JsonSerializer.Deserialize<float[]>(File.ReadAllText(TouchFile));
                // A saved layout is used only if it has exactly one x,y pair per pad; a missing or
                // broken file keeps the defaults.
                if (a?.Length == _touchAt.Length) _touchAt = a;
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private void SaveTouch()
    {
        Directory.CreateDirectory(Settings.Folder);
        File.WriteAllText(TouchFile, JsonSerializer.Serialize(_touchAt));
    }

    private Rectangle TouchRect(int i, Viewport vp)
    {
        // Pads are square, sized from the viewport height only, and centred on their stored
        // fraction.
        int d = (int)(TouchPads[i].Size * vp.Height);
        return new Rectangle((int)(_touchAt[2 * i] * vp.Width) - d / 2, (int)(_touchAt[2 * i + 1] * vp.Height) - d / 2, d, d);
    }

    /// <summary>This frame's keyboard and mouse; in touch mode the touches become keys, buttons, the look drag and the stick.</summary>
    private void ReadInput(out KeyboardState keys, out MouseState mouse)
    {
        keys = Keyboard.GetState();
        mouse = Mouse.GetState();
        var touches = TouchPanel.GetState();
        // Any touch turns touch mode on and any pressed key turns it off; with neither, the mode
        // stays as it was.
        if (touches.Count > 0) _touchMode = true;
        else if (keys.GetPressedKeyCount() > 0) _touchMode = false;
        // Reset every frame, so the stick reads zero when no finger is on it.
        _touchMove = Vector2.Zero;
        if (!_touchMode) return;
        var vp = GraphicsDevice.Viewport;
        bool play = _screen == Screen.Playing && _pendingMap == null, left = false, right = false;
        _touchKeys.Clear();
        _touchKeys.AddRange(keys.GetPressedKeys());
        var look = Vector2.Zero;
        var at = mouse.Position;
        foreach (var t in touches)
        {
            if (t.State == TouchLocationState.Released) { _touches.Remove(t.Id); continue; }
            at = t.Position.ToPoint();
            // Outside play every touch is a left click at its own position, which the menus use.
            if (!play) { left = true; continue; }
            if (!_touches.TryGetValue(t.Id, out var own))
            {
                own = (-1, t.Position);
                // A touch takes the last pad in the array that contains it, since the loop does
                // not stop at the first match.
                for (int i = 0; i < TouchPads.Length; i++) if (TouchRect(i, vp).Contains(at)) own.Pad = i;
                if (own.Pad >= 0 && TouchPads[own.Pad].Act == "weapon") _touchWheel += 120;
            }
            // Only pad-less touches steer the view; their movement since last frame is summed into
            // look.
            look += own.Pad < 0 ? t.Position - own.Last : Vector2.Zero;
            _touches[t.Id] = (own.Pad, t.Position);
            switch (own.Pad < 0 ? "" : TouchPads[own.Pad].Act)
            {
                case "stick":
                    var r = TouchRect(own.Pad, vp);
                    // The offset from the pad centre is scaled so the pad edge reads as 1, clamped
                    // to the unit circle, then Y is flipped so up is positive.
                    var v = (t.Position - r.Center.ToVector2()) / (r.Width * 0.5f);
                    if (v.LengthSquared() > 1f) v.Normalize();
                    _touchMove = new Vector2(v.X, -v.Y);
                    break;
                case "fire": left = true; break;
                case "aim": right = true; break;
                case "pause": _touchKeys.Add(Keys.Escape); break;
                case "" or "weapon": break;
                // The other pads press whatever key the settings bind to their action name.
                default: _touchKeys.Add(_settings.Key(TouchPads[own.Pad].Act)); break;
            }
        }
        // In play the mouse is placed at the viewport centre plus twice this frame's look drag, so
        // the offset from the centre carries the drag.
        if (play) at = new Point(vp.Width / 2 + (int)(look.X * 2f), vp.Height / 2 + (int)(look.Y * 2f));
        mouse = new MouseState(at.X, at.Y, mouse.ScrollWheelValue + _touchWheel, left ? ButtonState.Pressed : ButtonState.Released,
            ButtonState.Released, right ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released);
        // Physical keys still held are kept alongside the keys pressed by pads.
        keys = new KeyboardState(_touchKeys.ToArray());
    }
}

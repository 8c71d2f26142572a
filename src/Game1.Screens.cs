/*
 * Drives every screen outside the match through one ScreenManager. Each frame Update reads key
 * presses and mouse clicks as edges against the current Screen, and Draw renders the same item
 * list with the same Row layout, so pointer hits line up with what is on screen. A menu is an
 * array of Item records, built lazily per screen and then cached: a row shows an optional Value,
 * runs Press on Enter or a click, and runs Step with -1 or +1 for left and right. Play and the
 * multiplayer screens are handed to other Game1 methods, while key capture and the touch-pad
 * editor take over all input until they finish.
 */
using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// The screens besides the match: main menu, pause, options, key binding and the touch layout.
public partial class Game1
{
    /// <summary>
    /// Order matters: Update and Draw treat every value from Rooms onward as a multiplayer screen,
    /// so a new menu screen must be declared before Rooms.
    /// </summary>
    internal enum Screen { Main, Playing, Paused, Options, Controls, TouchLayout, Rooms, Servers, CreateRoom, Lobby }

    private sealed class ScreenManager
    {
        /// <summary>
        /// A null Value hides the value column, and a null Press makes Enter or a click call
        /// Step(1) instead, which is how toggles such as NOCHE work.
        /// </summary>
        private sealed record Item(string Label, Func<string> Value = null, Action Press = null, Action<int> Step = null);

        /// <summary>
        /// Play reads these by index: 0 sets no mode flag, 1 sets _br, 2 sets _defuse and 3 sets
        /// _range.
        /// </summary>
        private static readonly string[] Modes = { "PRACTICA", "BATTLE ROYALE", "DESACTIVACION", "POLIGONO" };
        private static readonly string[] Voice = { "TECLA", "ABIERTO", "APAGADO" };
        /// <summary>
        /// Indexed in step with Settings.Actions by ControlItems, so this list needs at least as
        /// many entries or building the Controls menu throws.
        /// </summary>
        private static readonly string[] ActionNames =
        {
            "AVANZAR", "RETROCEDER", "IZQUIERDA", "DERECHA", "SALTAR", "AGACHARSE", "CUERPO A TIERRA", "CORRER", "USAR",
            "PUERTA DEL VEHICULO", "RECARGAR", "SOLTAR ARMA", "ENFUNDAR", "GRANADA", "INVENTARIO", "VISTA", "COMPRAR",
            "MAPA", "HABLAR"
        };
        /// <summary>
        /// _bind is the Settings.Actions index waiting for a key and _drag the touch pad being
        /// dragged, both -1 when idle; _size is in metres (shown divided by 1000 as KM) and _seed
        /// starts from the low 16 bits of the tick count.
        /// </summary>
        private int _sel, _mode, _biome, _size = 1000, _seed = Environment.TickCount & 0xFFFF, _bind = -1, _drag = -1;
        private bool _night;
        /// <summary>
        /// Built on first use and kept from then on, so their lambdas keep the Game1 and the
        /// settings object they first captured.
        /// </summary>
        private Item[] _main, _pause, _options, _controls;

        /// <summary>
        /// Clearing _bind here means a pending key capture never carries over into another row or
        /// screen.
        /// </summary>
        public void Select(int i) { _sel = i; _bind = -1; }

        private static string Yes(bool b) => b ? "SI" : "NO";
        /// <summary>
        /// Adding n keeps the sum non-negative for d down to -n, e.g. Wrap(0, -1, 4) = (0 - 1 + 4)
        /// % 4 = 3.
        /// </summary>
        private static int Wrap(int v, int d, int n) => (v + d + n) % n;
        private static string Num(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);

        private void Go(Game1 g, Screen s) { g._screen = s; Select(0); }

        private Item[] Items(Game1 g, Screen s)
        {
            var st = g._settings;
            // Back depends on row positions: OPCIONES must stay at index 8 in the main menu and 1
            // in pause, and CONTROLES and CONTROLES TACTILES at 6 and 7 in Options.
            return s switch
            {
                Screen.Main => _main ??= new Item[]
                {
                    new("JUGAR", null, () => Play(g)),
                    new("MODO", () => Modes[_mode], null, d => _mode = Wrap(_mode, d, Modes.Length)),
                    new("EQUIPO", () => g._defuseTeam == 0 ? "ATAQUE" : "DEFENSA", null, _ => g._defuseTeam ^= 1),
                    new("MAPA", () => WorldGen.BiomeLabel(WorldGen.BiomeIds[_biome]),
                        Step: d => _biome = Wrap(_biome, d, WorldGen.BiomeIds.Length)),
                    new("SEMILLA", () => _seed.ToString(), () => _seed = g._rng.Next(100000),
                        Step: d => _seed = Math.Max(0, _seed + d)),
                    new("TAMANO", () => (_size / 1000f).ToString("0.#", CultureInfo.InvariantCulture) + " KM",
                        Step: d => _size = Math.Clamp(_size + d * 500, 500, 4000)),
                    new("NOCHE", () => Yes(_night), null, _ => _night = !_night),
                    new("MULTIJUGADOR", null, g.OpenMulti),
                    new("OPCIONES", null, () => { g._optionsReturn = Screen.Main; Go(g, Screen.Options); }),
                    new("SALIR", null, g.Exit),
                },
                Screen.Paused => _pause ??= new Item[]
                {
                    new("CONTINUAR", null, g.Resume),
                    new("OPCIONES", null, () => { g._optionsReturn = Screen.Paused; Go(g, Screen.Options); }),
                    new("MENU PRINCIPAL", null, g.GoMain),
                },
                Screen.Options => _options ??= new Item[]
                {
                    new("SENSIBILIDAD", () => Num(st.Sensitivity),
                        Step: d => st.Sensitivity = Math.Clamp(st.Sensitivity + d * 0.1f, 0.1f, 5f)),
                    new("SENSIBILIDAD CON ZOOM", () => Num(st.ZoomSensitivity),
                        Step: d => st.ZoomSensitivity = Math.Clamp(st.ZoomSensitivity + d * 0.1f, 0.1f, 3f)),
                    new("INVERTIR Y", () => Yes(st.InvertY), null, _ => st.InvertY = !st.InvertY),
                    new("CHAT DE VOZ", () => Voice[st.VoiceMode],
                        Step: d => st.VoiceMode = Wrap(st.VoiceMode, d, Voice.Length)),
                    new("VOLUMEN DE VOZ", () => ((int)st.VoiceVolume).ToString(),
                        Step: d => st.VoiceVolume = Math.Clamp(st.VoiceVolume + d * 10f, 0f, 100f)),
                    new("PARACAIDAS AUTOMATICO", () => Yes(st.AutoChute), null, _ => st.AutoChute = !st.AutoChute),
                    new("CONTROLES", null, () => Go(g, Screen.Controls)),
                    new("CONTROLES TACTILES", null, () => Go(g, Screen.TouchLayout)),
                    new("VOLVER", null, () => Back(g, Screen.Options)),
                },
                _ => _controls ??= ControlItems(g),
            };
        }

        /// <summary>
        /// One row per action, then RESTABLECER and VOLVER as the last two, which a[^2] and a[^1]
        /// fill.
        /// </summary>
        private Item[] ControlItems(Game1 g)
        {
            var a = new Item[Settings.Actions.Length + 2];
            for (int i = 0; i < Settings.Actions.Length; i++)
            {
                // A fresh copy per pass, so each row's lambdas keep their own index instead of
                // sharing the loop variable.
                int k = i;
                a[i] = new(ActionNames[i], () => _bind == k ? "PULSA UNA TECLA" : KeyName(g._settings.Key(Settings.Actions[k])),
                    Press: () => _bind = k);
            }
            a[^2] = new("RESTABLECER", null, () => g._settings.Binds.Clear());
            a[^1] = new("VOLVER", null, () => Back(g, Screen.Controls));
            return a;
        }

        private void Play(Game1 g)
        {
            // The three flags are set together, so picking PRACTICA (index 0) clears all of them.
            g._br = _mode == 1; g._defuse = _mode == 2; g._range = _mode == 3;
            g.Night = _night;
            // Play generates the map and stores it in _pendingMap with _pendingFrames at zero; it
            // does not change _screen itself.
            g._pendingMap = WorldGen.Generate(new GeneratorData { Biome = WorldGen.BiomeIds[_biome], Seed = _seed, Size = _size }, null);
            g._pendingFrames = 0;
        }

        private void Back(Game1 g, Screen s)
        {
            // Escape in Main ends in the second return and does nothing; only the other screens
            // save settings.
            if (s == Screen.Paused) { g.Resume(); return; }
            if (s == Screen.Main) return;
            g._settings.Save();
            // Returning from Options reselects its own entry in whichever menu opened it;
            // returning from Controls or TouchLayout goes back to Options with CONTROLES (6) or
            // CONTROLES TACTILES (7) selected, after Go has reset the selection to 0.
            if (s == Screen.Options) { g._screen = g._optionsReturn; Select(g._optionsReturn == Screen.Main ? 8 : 1); }
            else { Go(g, Screen.Options); _sel = s == Screen.Controls ? 6 : 7; }
        }

        private static Rectangle Row(int i, int n, Viewport vp, out int ts)
        {
            // Text scale s grows by one for every 240 px of height, with a floor of 2, and the
            // list starts a quarter of the way down.
            int s = Math.Max(2, vp.Height / 240), top = vp.Height / 4, rh = PixelFont.Height(s) + 5 * s;
            ts = s;
            // Shrinks the scale and tightens the spacing until all n rows fit above a 6·s margin:
            // at 720 px, s = 3, top = 180 and 522 px remain, so 21 rows must get rh down to 24 or
            // ts must reach 1.
            while (ts > 1 && rh * n > vp.Height - top - 6 * s) { ts--; rh = PixelFont.Height(ts) + 3 * ts; }
            int w = Math.Min(vp.Width - 8 * s, 200 * s);
            // Rows are centred, at most 200·s wide, and lose max(1, ts/2) pixels at the bottom as
            // a gap between them.
            return new Rectangle((vp.Width - w) / 2, top + i * rh, w, rh - Math.Max(1, ts / 2));
        }

        public void Update(Game1 g, Screen s, float dt, KeyboardState k, MouseState m)
        {
            if (s == Screen.Playing) { g.UpdatePlaying(dt, k, m); return; }
            // Playing and the multiplayer screens run their own input, so the code below handles
            // only the menu screens.
            if (s >= Screen.Rooms) { g.UpdateMulti(k, m); return; }
            // The clock keeps running in menus, unlike the playing screens that return above.
            g._clock += dt;
            bool Hit(Keys key) => k.IsKeyDown(key) && g._prevKeys.IsKeyUp(key);
            bool click = m.LeftButton == ButtonState.Pressed && g._uiPrevMouse.LeftButton == ButtonState.Released;
            var vp = g.GraphicsDevice.Viewport;
            if (s == Screen.TouchLayout) { UpdateTouch(g, m, click, Hit(Keys.Escape), vp); return; }
            // While a key is awaited, the first newly pressed key is bound and saved, Escape
            // cancels, and no other menu input is handled that frame.
            if (_bind >= 0)
            {
                foreach (var key in k.GetPressedKeys())
                    if (g._prevKeys.IsKeyUp(key))
                    {
                        if (key != Keys.Escape) { g._settings.Binds[Settings.Actions[_bind]] = key; g._settings.Save(); }
                        _bind = -1;
                        break;
                    }
                return;
            }
            var items = Items(g, s);
            if (Hit(Keys.Escape)) { Back(g, s); return; }
            // Clamped first because _sel may still point past the end of a shorter list after a
            // screen change.
            _sel = Math.Clamp(_sel, 0, items.Length - 1);
            if (Hit(Keys.Up) || Hit(Keys.W)) _sel = (_sel + items.Length - 1) % items.Length;
            if (Hit(Keys.Down) || Hit(Keys.S)) _sel = (_sel + 1) % items.Length;
            // Right minus left, so pressing both cancels out to 0.
            int step = (Hit(Keys.Right) || Hit(Keys.D) ? 1 : 0) - (Hit(Keys.Left) || Hit(Keys.A) ? 1 : 0);
            bool onRow = false;
            for (int i = 0; i < items.Length; i++)
            {
                var r = Row(i, items.Length, vp, out _);
                if (!r.Contains(m.X, m.Y)) continue;
                // Hovering selects a row only when the mouse has moved, so a still pointer does
                // not override keyboard navigation.
                if (m.X != g._uiPrevMouse.X || m.Y != g._uiPrevMouse.Y || click) _sel = i;
                // A click on the left half of a row counts as a step of -1; a click on the right
                // half falls through to the Press branch, which calls Step(1) when the item has no
                // Press.
                if (click && i == _sel) { onRow = true; if (m.X < r.Center.X) step = -1; }
            }
            var it = items[_sel];
            // A step wins over pressing: clicking the left half of SEMILLA lowers the seed by one,
            // while clicking its right half or pressing Enter runs its Press and rolls a random
            // seed.
            if (step != 0 && it.Step != null) it.Step(step);
            else if (Hit(Keys.Enter) || Hit(Keys.Space) || onRow)
            {
                if (it.Press != null) it.Press();
                else it.Step?.Invoke(1);
            }
        }

        private void UpdateTouch(Game1 g, MouseState m, bool click, bool esc, Viewport vp)
        {
            int s = Math.Max(2, vp.Height / 240);
            var done = new Rectangle(vp.Width / 2 + 4 * s, 4 * s, 80 * s, 14 * s);
            var reset = new Rectangle(vp.Width / 2 - 84 * s, 4 * s, 80 * s, 14 * s);
            // Leaving this screen saves the touch layout and then goes through Back, which also
            // saves the settings.
            if (esc || click && done.Contains(m.X, m.Y)) { g.SaveTouch(); Back(g, Screen.TouchLayout); return; }
            if (click && reset.Contains(m.X, m.Y)) { g.LoadTouch(false); return; }
            if (click)
                for (int i = 0; i < TouchPads.Length; i++) if (g.TouchRect(i, vp).Contains(m.X, m.Y)) _drag = i;
            if (m.LeftButton == ButtonState.Released) _drag = -1;
            else if (_drag >= 0)
                (g._touchAt[2 * _drag], g._touchAt[2 * _drag + 1]) = (Math.Clamp(m.X / (float)vp.Width, 0f, 1f), Math.Clamp(m.Y / (float)vp.Height, 0f, 1f));
        }

        public void Draw(Game1 g, Screen s, Viewport vp)
        {
            if (s == Screen.Playing) return;
            var sb = g._sb;
            int sc = Math.Max(2, vp.Height / 240);
            // An opaque backdrop when no level is loaded; otherwise the game shows through at 40%.
            if (g._level == null) sb.Draw(g._px, vp.Bounds, new Color(16, 20, 28));
            else sb.Draw(g._px, vp.Bounds, Color.Black * 0.6f);
            if (s >= Screen.Rooms) { g.DrawMulti(vp); return; }
            if (s == Screen.TouchLayout) { DrawTouch(g, vp, sc); return; }
            var items = Items(g, s);
            // Called only for ts, so the title and items use the same shrunken scale as the rows.
            Row(0, items.Length, vp, out int ts);
            Menu.Begin(sb, g._px, ts, g._uiMouse, g._uiPrevMouse, default, default);
            Menu.Title(s switch { Screen.Main => "FPSBASE", Screen.Paused => "PAUSA", Screen.Options => "OPCIONES", _ => "CONTROLES" },
                vp.Width / 2, vp.Height / 4 - PixelFont.Height(ts * 3) - 8 * ts);
            for (int i = 0; i < items.Length; i++)
            {
                var r = Row(i, items.Length, vp, out _);
                bool sel = i == _sel;
                Menu.Item(r, items[i].Label, sel);
                if (items[i].Value == null) continue;
                var v = items[i].Value();
                // Arrows around the value mark a selected row that left and right can change.
                PixelFont.DrawRight(sb, g._px, items[i].Step != null && sel ? "< " + v + " >" : v, r.Right - 4 * ts,
                    r.Center.Y - PixelFont.Height(ts) / 2, ts, sel ? Menu.Accent : Color.White);
            }
            if (s == Screen.Main)
                PixelFont.DrawCentered(sb, g._px, "FLECHAS: ELEGIR   ENTER: ACEPTAR   IZQ/DER: CAMBIAR", vp.Width / 2,
                    vp.Height - PixelFont.Height(sc) - 4 * sc, Math.Max(1, sc - 1), Menu.TextDim);
        }

        private void DrawTouch(Game1 g, Viewport vp, int s)
        {
            g.DrawTouchPads(vp, true);
            // These rectangles must match the ones in UpdateTouch, or the buttons drawn would not
            // be the ones that respond to clicks.
            var done = new Rectangle(vp.Width / 2 + 4 * s, 4 * s, 80 * s, 14 * s);
            var reset = new Rectangle(vp.Width / 2 - 84 * s, 4 * s, 80 * s, 14 * s);
            foreach (var (r, t) in new[] { (done, "LISTO"), (reset, "RESTABLECER") })
            {
                g.Panel(r, 0.9f);
                g.Frame(r, Menu.Accent, Math.Max(1, s / 2));
                PixelFont.DrawCentered(g._sb, g._px, t, r.Center.X, r.Center.Y - PixelFont.Height(s) / 2, s, Color.White);
            }
            PixelFont.DrawCentered(g._sb, g._px, "ARRASTRA CADA CONTROL A SU LUGAR", vp.Width / 2, 22 * s, s, Menu.TextDim);
        }
    }
}

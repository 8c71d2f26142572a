/*
 * Builds a 256×256 top-down texture of the battle royale area and draws it as both a minimap and a
 * full-screen map, with the zone circles, the plane route, place labels, mates and the player's
 * marker. DrawBrHud also draws the alive count, kills, zone timer, the hints and altitude while in
 * the air, and the end banner. SpillBlood spawns drops, UpdateBlood moves them and turns each drop
 * that hits level geometry into a stain through AddStain and SurfaceNormal, and AddBloodMeshes
 * emits their geometry into _dyn every frame. BeginBloom resizes the bloom render targets to the
 * back buffer and redirects scene drawing when bloom is on.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FpsBase;

// Battle royale's map and HUD, blood drops and stains, and the start of the night bloom.
public partial class Game1 : Game
{
    /// <summary>
    /// Bloom depends only on Night, so BeginBloom returns false in daytime.
    /// </summary>
    private bool BloomOn => Night;

    /// <summary>
    /// The texture is created once and rewritten on each call. Every pixel samples the world at its
    /// cell centre between _brMin and _brMax, where the Vector2's Y component holds world Z.
    /// </summary>
    private void BuildBrMap()
    {
        _brMapTex ??= new Texture2D(GraphicsDevice, 256, 256);
        var pixels = new Color[256 * 256];
        var field = _level.Field;
        // Gives world units per pixel, e.g. an area 4000 wide gives 15.625.
        var cellX = (_brMax.X - _brMin.X) / 256f;
        var cellZ = (_brMax.Y - _brMin.Y) / 256f;
        for (var row = 0; row < 256; row++)
            for (var col = 0; col < 256; col++)
            {
                // The +0.5 samples the cell centre, e.g. col 0 at _brMin.X + 7.8 when a cell is
                // 15.625 wide.
                var x = _brMin.X + (col + 0.5f) * cellX;
                var z = _brMin.Y + (row + 0.5f) * cellZ;
                Color c;
                if (field == null)
                {
                    // With no height field, the colour comes only from IsLand: green for land,
                    // blue for water.
                    c = IsLand(x, z) ? new Color(90, 130, 70) : new Color(40, 70, 100);
                }
                else
                {
                    var h = field.Height(x, z);
                    if (field.Water && h < field.WaterLevel)
                    {
                        // Water darkens over the first 6 units of depth: 3 units below the water
                        // level lerps halfway.
                        c = Color.Lerp(new Color(64, 116, 156), new Color(30, 58, 96), MathHelper.Clamp((field.WaterLevel - h) / 6f, 0f, 1f));
                    }
                    else
                    {
                        // Rounds to the nearest grid vertex, clamped into 0..W and 0..D, to look
                        // up the ground type.
                        var ix = Math.Clamp((int)MathF.Round((x - field.OriginX) / field.Cell), 0, field.W);
                        var iz = Math.Clamp((int)MathF.Round((z - field.OriginZ) / field.Cell), 0, field.D);
                        // A type index past the end of the palette uses the last palette colour.
                        c = field.Palette[Math.Min(field.Types[field.Index(ix, iz)], field.Palette.Length - 1)];
                        // Combines the drop toward the diagonal neighbour one pixel away with the
                        // height itself. E.g. h=50 and neighbour 48 give 2×0.06 + 0.2 = 0.32, so
                        // shade is 1.17; the clamp keeps shade within 0.6..1.2.
                        var shade = 0.85f + MathHelper.Clamp((h - field.Height(x + cellX, z + cellZ)) * 0.06f + h / 250f, -0.25f, 0.35f);
                        // Shade can exceed 1, so each channel is capped at 255.
                        c = new Color(Math.Min(255, (int)(c.R * shade)), Math.Min(255, (int)(c.G * shade)), Math.Min(255, (int)(c.B * shade)));
                    }
                }
                pixels[row * 256 + col] = c;
            }
        foreach (var box in _level.Boxes)
        {
            // Skips boxes under 2.2 tall or with a footprint under 6 square units; e.g. a 2×2 box
            // (area 4) is skipped.
            if (box.Max.Y - box.Min.Y < 2.2f || (box.Max.X - box.Min.X) * (box.Max.Z - box.Min.Z) < 6f) continue;
            // Skips boxes whose top is less than 2 units above the terrain at their centre.
            if (field != null && box.Max.Y < field.Height((box.Min.X + box.Max.X) * 0.5f, (box.Min.Z + box.Max.Z) * 0.5f) + 2f) continue;
            // The footprint becomes an inclusive pixel range clamped to 0..255, so even a box
            // narrower than one pixel fills one. A box wholly outside the area gives an empty
            // range.
            var x0 = Math.Max(0, (int)((box.Min.X - _brMin.X) / cellX));
            var x1 = Math.Min(255, (int)((box.Max.X - _brMin.X) / cellX));
            var z0 = Math.Max(0, (int)((box.Min.Z - _brMin.Y) / cellZ));
            var z1 = Math.Min(255, (int)((box.Max.Z - _brMin.Y) / cellZ));
            for (var zz = z0; zz <= z1; zz++)
                for (var xx = x0; xx <= x1; xx++)
                    pixels[zz * 256 + xx] = new Color(70, 62, 58);
        }
        _brMapTex.SetData(pixels);
    }

    /// <summary>
    /// Returns without drawing until BuildBrMap has made the texture. The map is a centred square
    /// as large as the smaller screen side allows after the margins.
    /// </summary>
    private void DrawBrBigMap(int s, int sm, int m, Viewport vp)
    {
        if (_brMapTex == null) return;
        // Shifting the square down by 4*sm leaves room for the title drawn above it.
        var size = Math.Min(vp.Width, vp.Height) - 2 * m - 12 * sm;
        var r = new Rectangle((vp.Width - size) / 2, (vp.Height - size) / 2 + 4 * sm, size, size);

        // Linear projection of world X/Z into the square: _brMin lands at the top-left corner.
        Vector2 ToMap(float x, float z) => new(
            r.X + (x - _brMin.X) / (_brMax.X - _brMin.X) * r.Width,
            r.Y + (z - _brMin.Y) / (_brMax.Y - _brMin.Y) * r.Height);

        // Draws a d×d square centred on p.
        void Dot(Vector2 p, int d, Color col) =>
            _sb.Draw(_px, new Rectangle((int)p.X - d / 2, (int)p.Y - d / 2, d, d), col);

        Panel(new Rectangle(r.X - 3 * sm, r.Y - 3 * sm, r.Width + 6 * sm, r.Height + 6 * sm), 0.85f);
        _sb.Draw(_brMapTex, r, Color.White);
        Frame(r, Color.White * 0.35f, 1);
        // Grid lines sit every 500 world units, starting at the first multiple inside the area;
        // e.g. _brMin.X = -1200 gives lines at -1000, -500, 0 and so on.
        var step = 500f;
        for (var gx = MathF.Ceiling(_brMin.X / step) * step; gx < _brMax.X; gx += step)
            _sb.Draw(_px, new Rectangle((int)ToMap(gx, 0f).X, r.Y, 1, r.Height), Color.White * 0.12f);
        for (var gz = MathF.Ceiling(_brMin.Y / step) * step; gz < _brMax.Y; gz += step)
            _sb.Draw(_px, new Rectangle(r.X, (int)ToMap(0f, gz).Y, r.Width, 1), Color.White * 0.12f);
        // While _planeT < 1 the route is 81 dots along the path. Dots whose fraction is below
        // _planeT, the part already flown, are dimmed.
        if (_planeT < 1f)
            for (var i = 0; i <= 80; i++)
            {
                var p = _planeStart + _planeDir * (_planeLen * i / 80f);
                Dot(ToMap(p.X, p.Z), Math.Max(2, sm), i / 80f < _planeT ? Color.White * 0.3f : Color.White * 0.85f);
            }
        // The current zone is a solid blue ring of 160 dots. The target ring is drawn in white on
        // every other dot, and only while the zone is closing.
        const int segments = 160;
        for (var i = 0; i < segments; i++)
        {
            var ang = i * MathHelper.TwoPi / segments;
            Dot(ToMap(_zoneC.X + MathF.Cos(ang) * _zoneR, _zoneC.Y + MathF.Sin(ang) * _zoneR), Math.Max(2, sm), new Color(90, 150, 255));
            if (_zoneClosing && i % 2 == 0)
                Dot(ToMap(_zoneToC.X + MathF.Cos(ang) * _zoneToR, _zoneToC.Y + MathF.Sin(ang) * _zoneToR), Math.Max(2, sm), Color.White);
        }
        // The kind string picks colour and size: "ciudad" gets a larger dot and text, and any
        // unrecognised kind is light blue.
        foreach (var (name, pos, kind) in _level.Labels)
        {
            var at = ToMap(pos.X, pos.Y);
            var city = kind == "ciudad";
            var scale = city ? sm + 1 : sm;
            var col = city ? new Color(255, 232, 140)
                : kind == "militar" ? new Color(255, 150, 130)
                : kind == "pueblo" ? Color.White
                : new Color(180, 220, 255);
            Dot(at, city ? 3 * sm : 2 * sm, col);
            var w = PixelFont.Width(name, scale);
            // Clamps the text horizontally so the label stays inside the map.
            var tx = Math.Clamp((int)at.X - w / 2, r.X + sm, r.Right - w - sm);
            PixelFont.DrawShadow(_sb, _px, name, tx, (int)at.Y + 2 * sm, scale, col);
        }
        if (_planeT < 1f)
            Dot(ToMap(_planePos.X, _planePos.Z), 4 * sm, Color.White);
        // Mates are drawn after the labels and before the player, so the player's marker stays on
        // top; true marks the big map.
        DrawMatesOnMap(ToMap, Dot, sm, true);
        if (!_playerDead)
        {
            var me = ToMap(_player.Pos.X, _player.Pos.Z);
            Dot(me, 4 * sm, new Color(255, 200, 60));
            // Facing from yaw: yaw 0 points toward -Z, which is up on the map. A second dot 5*sm
            // pixels ahead shows the direction.
            var look = new Vector2(-MathF.Sin(_player.Yaw), -MathF.Cos(_player.Yaw));
            Dot(me + look * 5f * sm, 3 * sm, new Color(255, 200, 60));
        }
        PixelFont.DrawShadow(_sb, _px, "MAPA", r.X, r.Y - PixelFont.Height(s) - 4 * sm, s, Color.White);
    }

    /// <summary>
    /// The big map is drawn after the minimap and kill feed so it covers them. The air hints and
    /// end banner come after it and stay visible.
    /// </summary>
    private void DrawBrHud(int s, int sm, int m, Viewport vp)
    {
        var cx = vp.Width / 2;
        var line = PixelFont.Height(sm) + 2 * sm;
        PixelFont.DrawShadow(_sb, _px, HudText.Of("VIVOS: ", BrAlive()), m, m, s, Color.White);
        PixelFont.DrawShadow(_sb, _px, HudText.Of("BAJAS: ", _kills), m, m + PixelFont.Height(s) + 2 * sm, sm, new Color(255, 200, 60));
        // A phase past the end of ZoneSize means the final zone. Otherwise the closing and waiting
        // states use different prefixes around the same _zoneTime clock.
        var zoneText = _zonePhase >= ZoneSize.Length ? "ZONA FINAL"
            : _zoneClosing ? ClockText("LA ZONA SE CIERRA  ", _zoneTime)
            : ClockText("LA ZONA SE CIERRA EN ", _zoneTime);
        // Rows are stacked below the alive and kill lines, one line height apart.
        var zy = m + PixelFont.Height(s) + 3 * sm + line;
        PixelFont.DrawShadow(_sb, _px, zoneText, m, zy, sm, _zoneClosing ? new Color(255, 120, 90) : new Color(170, 200, 255));
        // The minimap is a 52*s square under the zone text, drawn with the same projection as the
        // big map.
        var mapSize = 52 * s;
        var mr = new Rectangle(m, zy + line + 2 * sm, mapSize, mapSize);

        Vector2 ToMini(float x, float z) => new(
            mr.X + (x - _brMin.X) / (_brMax.X - _brMin.X) * mr.Width,
            mr.Y + (z - _brMin.Y) / (_brMax.Y - _brMin.Y) * mr.Height);

        void MiniDot(Vector2 p, int d, Color col) =>
            _sb.Draw(_px, new Rectangle((int)p.X - d / 2, (int)p.Y - d / 2, d, d), col);

        Panel(mr, 0.55f);
        Frame(mr, Color.White * 0.25f, 1);
        if (_brMapTex != null)
            _sb.Draw(_brMapTex, mr, Color.White * 0.8f);
        // The plane route uses 41 dots here, half the big map's density.
        if (_planeT < 1f)
            for (var i = 0; i <= 40; i++)
            {
                var p = _planeStart + _planeDir * (_planeLen * i / 40f);
                MiniDot(ToMini(p.X, p.Z), Math.Max(1, sm), i / 40f < _planeT ? Color.White * 0.3f : Color.White * 0.8f);
            }
        for (var i = 0; i < 64; i++)
        {
            var ang = i * MathHelper.TwoPi / 64f;
            MiniDot(ToMini(_zoneC.X + MathF.Cos(ang) * _zoneR, _zoneC.Y + MathF.Sin(ang) * _zoneR), Math.Max(2, sm), new Color(90, 150, 255));
            // As on the big map, the target ring shows as a dashed white circle only while the
            // zone is closing.
            if (_zoneClosing || _zonePhase < ZoneSize.Length)
            {
                var nc = _zoneClosing ? _zoneToC : _zoneC;
                var nr = _zoneClosing ? _zoneToR : _zonePhase < ZoneSize.Length ? BrHalf * ZoneSize[_zonePhase] : 0f;
                if (_zoneClosing && i % 2 == 0)
                    MiniDot(ToMini(nc.X + MathF.Cos(ang) * nr, nc.Y + MathF.Sin(ang) * nr), Math.Max(1, sm), Color.White);
            }
        }
        if (_planeT < 1f)
            MiniDot(ToMini(_planePos.X, _planePos.Z), 3 * sm, new Color(255, 255, 255));
        DrawMatesOnMap(ToMini, MiniDot, sm, false);
        if (!_playerDead)
        {
            var me = ToMini(_player.Pos.X, _player.Pos.Z);
            MiniDot(me, 3 * sm, new Color(255, 200, 60));
            var look = new Vector2(-MathF.Sin(_player.Yaw), -MathF.Cos(_player.Yaw));
            MiniDot(me + look * 4f * sm, 2 * sm, new Color(255, 200, 60));
        }
        // The hint names whatever key is currently bound to "map".
        var mapHint = HudText.Join(KeyName(_settings.Key("map")), ": MAPA");
        PixelFont.DrawShadow(_sb, _px, mapHint, mr.X, mr.Bottom + sm, sm, Color.White * 0.7f);
        DrawKillFeed(sm, m, vp);
        if (_brMapOpen)
            DrawBrBigMap(s, sm, m, vp);
        // In the air, the hint follows the stage: Plane prompts the jump, Fall prompts the chute
        // or dive, and any other stage shows the steering keys.
        if (BrAir)
        {
            var jump = KeyName(_settings.Key("jump"));
            string hint;
            if (_brStage == BrStage.Plane)
            {
                hint = jump + ": SALTAR DEL AVION";
            }
            else if (_brStage == BrStage.Fall)
            {
                // The chute can open only after falling at least ChuteMinDrop below the jump
                // height _brJumpY.
                var canOpen = _brJumpY - _player.Pos.Y >= ChuteMinDrop;
                // With AutoChute on, the opening prompt is replaced by the automatic-opening
                // notice.
                hint = _settings.AutoChute ? "EL PARACAIDAS SE ABRE SOLO A 90 M" : canOpen ? jump + ": ABRIR PARACAIDAS" : "CAYENDO...";
                hint = hint + "   " + KeyName(_settings.Key("forward")) + ": EN PICADA";
            }
            else
            {
                hint = KeyName(_settings.Key("forward")) + KeyName(_settings.Key("left")) + KeyName(_settings.Key("back")) + KeyName(_settings.Key("right")) + ": DIRIGIR   MOUSE: GIRAR";
            }
            // Touch mode replaces every keyboard hint with its touch wording, using the same stage
            // and ChuteMinDrop tests.
            if (_touchMode)
                hint = _brStage == BrStage.Plane ? "TOCA SALTAR PARA TIRARTE"
                    : _brStage == BrStage.Chute ? "JOYSTICK: DIRIGIR   ARRASTRA: GIRAR"
                    : (_settings.AutoChute ? "SE ABRE SOLO A 90 M" : _brJumpY - _player.Pos.Y >= ChuteMinDrop ? "TOCA PARACAIDAS" : "CAYENDO...") + "   JOYSTICK ADELANTE: EN PICADA";
            PixelFont.DrawCentered(_sb, _px, hint, cx, vp.Height - 22 * s, s, new Color(255, 230, 120));
            if (_brStage != BrStage.Plane)
            {
                // Altitude is height above SurfaceAt, floored at 0; speed is the length of _brVel
                // truncated to whole units.
                var alt = Math.Max(0, (int)(_player.Pos.Y - SurfaceAt(_player.Pos.X, _player.Pos.Z)));
                var speed = (int)_brVel.Length();
                var box = new Rectangle(vp.Width - m - 46 * s, vp.Height / 2 - 14 * s, 46 * s, 28 * s);
                Panel(box, 0.55f);
                // Altitude turns red below 90 only while falling, matching the 90 M auto-chute
                // height in the hint.
                PixelFont.DrawRight(_sb, _px, alt + " M", box.Right - 4 * s, box.Y + 3 * s, s * 2,
                    alt < 90f && _brStage == BrStage.Fall ? new Color(255, 120, 90) : Color.White);
                PixelFont.DrawRight(_sb, _px, speed + " M/S", box.Right - 4 * s, box.Bottom - PixelFont.Height(sm) - 3 * s, sm, Menu.TextDim);
            }
        }
        else if (!_playerDead && !InZone(_player.Pos))
        {
            PixelFont.DrawCentered(_sb, _px, "ESTAS FUERA DE LA ZONA", cx, m + 26 * s, s, new Color(255, 90, 70));
        }
        // The end banner returns early, so the spectator hint never draws on top of it.
        if (_brOver)
        {
            var bigH = PixelFont.Height(s * 4);
            var midH = PixelFont.Height(s);
            var smallH = PixelFont.Height(sm);
            // Band height is the three text heights plus 22*s of padding; the band starts 30*s
            // above the screen middle.
            var band = new Rectangle(0, vp.Height / 2 - 30 * s, vp.Width, bigH + midH + smallH + 22 * s);
            _sb.Draw(_px, band, Color.Black * 0.6f);
            _sb.Draw(_px, new Rectangle(0, band.Y, vp.Width, s), _brWon ? new Color(255, 210, 60) : Menu.Accent);
            var title = _brWon ? "GANASTE" : "PUESTO " + _brPlace;
            var titleCol = _brWon ? new Color(255, 210, 60) : Color.White;
            var y = band.Y + 6 * s;
            PixelFont.DrawCentered(_sb, _px, title, cx, y, s * 4, titleCol);
            y += bigH + 5 * s;
            var sub = (_brWon ? "ULTIMO EN PIE" : "TE ELIMINARON") + "   -   BAJAS: " + _kills;
            PixelFont.DrawCentered(_sb, _px, sub, cx, y, s, Menu.TextDim);
            y += midH + 5 * s;
            // A net match uses NetReturnHint; otherwise the wording depends on touch mode.
            PixelFont.DrawCentered(_sb, _px, _netMatch != null ? NetReturnHint() : _touchMode ? "TOCA PARA VOLVER AL MENU" : "ENTER: VOLVER AL MENU", cx, y, sm, Menu.Accent);
            return;
        }
        if (_playerDead)
            PixelFont.DrawCentered(_sb, _px, SpectatorHint(), cx, vp.Height - 24 * s, sm, new Color(200, 205, 215));
    }

    private void ClearBlood()
    {
        _bloodDrops.Clear();
        _stains.Clear();
    }

    /// <summary>
    /// A near-zero direction spawns nothing. Forward drops are clamp(1 + damage/30, 1, 3)
    /// truncated, plus 1 if fatal; e.g. 45 damage gives 2, or 3 when fatal. Damage of 30 or more
    /// has a one-in-two chance of one extra drop going backwards.
    /// </summary>
    private void SpillBlood(Vector3 point, Vector3 dir, float damage, bool fatal = false)
    {
        if (dir.LengthSquared() < 1e-06f) return;
        dir.Normalize();
        var forward = (int)MathHelper.Clamp(1f + damage / 30f, 1f, 3f) + (fatal ? 1 : 0);
        var back = damage >= 30f && _rng.Next(2) == 0 ? 1 : 0;
        for (var i = 0; i < forward + back; i++)
        {
            var front = i < forward;
            // Forward drops leave at 3.5–8 units per second, backward ones at 1.2–2.8.
            var speed = front ? 3.5f + (float)_rng.NextDouble() * 4.5f : 1.2f + (float)_rng.NextDouble() * 1.6f;
            // Adds random jitter whose vertical part is shifted up by 0.35, scaled 1.4 for forward
            // drops and 1.1 for backward ones.
            var vel = (front ? dir : -dir) * speed + new Vector3(Rand(), Rand() * 0.6f + 0.35f, Rand()) * (front ? 1.4f : 1.1f);
            _bloodDrops.Add(new BloodDrop
            {
                Pos = point + (front ? dir : -dir) * 0.04f,
                Vel = vel,
                Size = 0.011f + (float)_rng.NextDouble() * 0.012f,
                Life = 3f,
            });
        }
        // Caps the list at 400 by removing from the front, where the oldest drops sit.
        if (_bloodDrops.Count > 400)
            _bloodDrops.RemoveRange(0, _bloodDrops.Count - 400);
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip the next element.
    /// </summary>
    private void UpdateBlood(float dt)
    {
        for (var i = _bloodDrops.Count - 1; i >= 0; i--)
        {
            var drop = _bloodDrops[i];
            drop.Life -= dt;
            // Gravity is 9.8 per second squared, plus linear drag removing 40% of velocity per
            // second.
            drop.Vel.Y -= 9.8f * dt;
            drop.Vel *= 1f - 0.4f * dt;
            var step = drop.Vel * dt;
            var len = step.Length();
            // A drop dies after its 3-second life or once it falls below Y = -60.
            if (drop.Life <= 0f || drop.Pos.Y < -60f)
            {
                _bloodDrops.RemoveAt(i);
                continue;
            }
            // Casts along this frame's step plus a 0.01 margin. On a hit, a stain goes at the hit
            // distance and the drop is removed instead of moved.
            if (len > 1e-05f)
            {
                var d = step / len;
                if (_level.Grid.Cast(drop.Pos, d, len + 0.01f, out var hit))
                {
                    AddStain(drop.Pos + d * hit, d, drop.Vel, drop.Size);
                    _bloodDrops.RemoveAt(i);
                    continue;
                }
            }
            drop.Pos += step;
        }
        // Stains are removed at age 60 seconds.
        for (var i = _stains.Count - 1; i >= 0; i--)
        {
            _stains[i].Age += dt;
            if (_stains[i].Age >= 60f)
                _stains.RemoveAt(i);
        }
    }

    /// <summary>
    /// Orients the stain on the hit surface, stretched along the velocity that slides across it.
    /// </summary>
    private void AddStain(Vector3 p, Vector3 dir, Vector3 vel, float dropSize)
    {
        var n = SurfaceNormal(p, dir);
        // Removes the normal component of velocity, leaving the part along the surface.
        var along = vel - n * Vector3.Dot(vel, n);
        var slide = along.Length();
        // When sliding is under 0.05, any axis perpendicular to n serves: UnitX for
        // near-horizontal surfaces, otherwise UnitY.
        var u = slide > 0.05f
            ? along / slide
            : Vector3.Normalize(Vector3.Cross(n, Math.Abs(n.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY));
        if (slide <= 0.05f)
        {
            var ang = (float)_rng.NextDouble() * MathHelper.TwoPi;
            // Rotates that axis by a random angle about n, so still stains have varied
            // orientations.
            u = Vector3.Normalize(u * MathF.Cos(ang) + Vector3.Cross(n, u) * MathF.Sin(ang));
        }
        _stains.Add(new Stain
        {
            Pos = p + n * (0.004f + (float)_rng.NextDouble() * 0.003f),
            N = n,
            U = u,
            V = Vector3.Cross(n, u),
            Size = dropSize * (2.2f + (float)_rng.NextDouble() * 1.8f),
            Stretch = 1f + Math.Min(2.2f, slide * 0.3f),
            Seed = _rng.Next(),
        });
        // Oldest stains are dropped first once the count passes MaxStains.
        if (_stains.Count > MaxStains)
            _stains.RemoveRange(0, _stains.Count - MaxStains);
    }

    /// <summary>
    /// Among the grid's boxes near p, each expanded by 0.03, picks the face plane closest to p,
    /// within 0.03, that faces against dir. If none qualifies, it uses the terrain normal when p is
    /// within 0.1 of the ground; otherwise it returns -dir.
    /// </summary>
    private Vector3 SurfaceNormal(Vector3 p, Vector3 dir)
    {
        var best = 0.03f;
        var n = Vector3.Zero;

        void Face(float dist, Vector3 fn)
        {
            // A negative dot means the face points back toward where the drop came from. best
            // starts at 0.03, so farther faces never win.
            if (Vector3.Dot(fn, dir) < 0f && Math.Abs(dist) < best)
            {
                best = Math.Abs(dist);
                n = fn;
            }
        }

        var ids = _level.Grid.BoxesAt(p.X, p.Z);
        for (var i = 0; i < ids.Count; i++)
        {
            var box = _level.Boxes[ids[i]];
            if (p.X < box.Min.X - 0.03f || p.X > box.Max.X + 0.03f
                || p.Y < box.Min.Y - 0.03f || p.Y > box.Max.Y + 0.03f
                || p.Z < box.Min.Z - 0.03f || p.Z > box.Max.Z + 0.03f) continue;
            // Each distance is signed from the face plane; only its absolute value is compared.
            Face(p.Y - box.Max.Y, Vector3.Up);
            Face(box.Min.Y - p.Y, Vector3.Down);
            Face(p.X - box.Max.X, Vector3.UnitX);
            Face(box.Min.X - p.X, -Vector3.UnitX);
            Face(p.Z - box.Max.Z, Vector3.UnitZ);
            Face(box.Min.Z - p.Z, -Vector3.UnitZ);
        }
        if (n != Vector3.Zero) return n;
        var field = _level.Field;
        if (field != null && field.Inside(p.X, p.Z) && Math.Abs(field.Height(p.X, p.Z) - p.Y) < 0.1f)
            return field.Normal(p.X, p.Z);
        return -dir;
    }

    /// <summary>
    /// Called per frame: each drop becomes a small cube of half-size drop.Size, and each stain a
    /// main quad plus three satellite splats.
    /// </summary>
    private void AddBloodMeshes()
    {
        foreach (var drop in _bloodDrops)
        {
            var half = new Vector3(drop.Size);
            _dyn.AddBox(drop.Pos - half, drop.Pos + half, DropColor);
        }
        foreach (var stain in _stains)
        {
            // Colour dries from FreshBlood to DryBlood over 20 seconds. Size shrinks over the last
            // 3 seconds before removal at 60; e.g. age 58.5 gives fade 0.5.
            var dry = Math.Min(1f, stain.Age / 20f);
            var col = Color.Lerp(FreshBlood, DryBlood, dry);
            var fade = Math.Min(1f, (60f - stain.Age) / 3f);
            var size = stain.Size * fade;
            if (size < 0.002f) continue;
            StainQuad(stain, stain.Pos, size * stain.Stretch, size, col);
            // The satellites come from the stored seed, so they stay in the same places every
            // frame.
            var h = (uint)stain.Seed;
            for (var i = 0; i < 3; i++)
            {
                // Each step of this linear congruential update gives one satellite. Bits 8–23 set
                // its angle, the top byte its distance of 1.1–2.4 sizes, and the low byte its
                // radius of 0.22–0.42 sizes.
                h = h * 1664525u + 1013904223u;
                var ang = (h >> 8 & 65535u) / 65535f * MathHelper.TwoPi;
                var dist = 1.1f + (h >> 24) / 255f * 1.3f;
                var at = stain.Pos + (stain.U * MathF.Cos(ang) * stain.Stretch * 1.3f + stain.V * MathF.Sin(ang)) * size * dist;
                var r = size * (0.22f + (h & 255u) / 255f * 0.2f);
                StainQuad(stain, at, r, r, col);
            }
        }
    }

    /// <summary>
    /// Two triangles cover a rectangle centred on c, with half-extents ru along U and rv along V.
    /// </summary>
    private void StainQuad(Stain s, Vector3 c, float ru, float rv, Color col)
    {
        var u = s.U * ru;
        var v = s.V * rv;
        var p0 = c - u - v;
        var p1 = c + u - v;
        var p2 = c + u + v;
        var p3 = c - u + v;
        _dyn.AddTri(p0, p3, p2, col);
        _dyn.AddTri(p0, p2, p1, col);
    }

    /// <summary>
    /// Returns false when bloom is off or the back buffer is under 16 pixels on a side; the caller
    /// then renders without bloom.
    /// </summary>
    private bool BeginBloom()
    {
        if (!BloomOn) return false;
        var pp = GraphicsDevice.PresentationParameters;
        var w = pp.BackBufferWidth;
        var h = pp.BackBufferHeight;
        if (w < 16 || h < 16) return false;
        // Rebuilt only when the back buffer size changes. The scene target is full size with
        // depth; the others are 1/4, 1/8 and 1/16 size, each at least 1 pixel, e.g. 1920×1080
        // gives 480×270, 240×135 and 120×67.
        if (_sceneRt == null || _sceneRt.Width != w || _sceneRt.Height != h)
        {
            _sceneRt?.Dispose();
            _bloomA?.Dispose();
            _bloomB?.Dispose();
            _bloomC?.Dispose();
            _sceneRt = new RenderTarget2D(GraphicsDevice, w, h, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            _bloomA = new RenderTarget2D(GraphicsDevice, Math.Max(1, w / 4), Math.Max(1, h / 4));
            _bloomB = new RenderTarget2D(GraphicsDevice, Math.Max(1, w / 8), Math.Max(1, h / 8));
            _bloomC = new RenderTarget2D(GraphicsDevice, Math.Max(1, w / 16), Math.Max(1, h / 16));
        }
        // Scene drawing after this call goes into _sceneRt instead of the back buffer.
        GraphicsDevice.SetRenderTarget(_sceneRt);
        return true;
    }
}

/*
 * Renders each frame: the 3-D world whenever a match is loaded and the main menu is not up, then
 * sprites for the loading card, the HUD and the current screen. Static geometry (terrain cells,
 * level boxes and detail boxes) is baked once into per-chunk vertex buffers on a ChunkSize grid
 * over X and Z. A chunk is rebaked only when its count of dead level boxes changes. Everything
 * that moves is rebuilt each frame into the _dyn, _glow and _haze builders and drawn after the
 * opaque chunks, with water and haze last under read-only depth. The hands get a cleared depth
 * buffer and their own projection, and bloom, when BeginBloom enables it, is composed onto the
 * back buffer at the end.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FpsBase;

// Drawing: the world (terrain and boxes in static chunks, then all that moves), the night bloom, the HUD and the screens.
public partial class Game1
{
    /// <summary>
    /// Edge of a square chunk on X and Z, in world units; DrawWorld also adds it to the far
    /// distance as slack so chunks whose centre is just past the fog are still drawn.
    /// </summary>
    private const float ChunkSize = 48f;

    /// <summary>
    /// One chunk's baked static mesh: the terrain cells and boxes whose centres fall in it, plus
    /// its vertex buffers and counts.
    /// </summary>
    private sealed class Chunk
    {
        public readonly List<int> Cells = new(), Boxes = new();   // boxes: level box i, or ~j for detail box j
        public BoundingBox Bounds;
        /// <summary>
        /// Dead is the number of dead level boxes when the chunk was last baked (-1 until then);
        /// Solid and Water are vertex counts of the two buffers, always multiples of 3 since Quad
        /// adds six.
        /// </summary>
        public int Dead = -1, Solid, Water;
        /// <summary>
        /// Set by the culling test each frame, and reused by the water pass so both passes skip the
        /// same chunks.
        /// </summary>
        public bool Seen;
        /// <summary>
        /// Null when the matching list was empty (see Upload); DrawVb never binds them then,
        /// because the count is 0.
        /// </summary>
        public VertexBuffer SolidVb, WaterVb;
    }

    /// <summary>
    /// Direction towards the light, used only to shade terrain corners in Corner.
    /// </summary>
    private static readonly Vector3 Sun = Vector3.Normalize(new Vector3(0.45f, 1f, 0.3f));
    /// <summary>
    /// Four corner indexes per box face, using StaticBox's corner numbering (bit 0 picks max X, bit
    /// 1 max Y, bit 2 max Z). For example, the first group 2,6,7,3 all have bit 1 set, so it is the
    /// top face, shaded by FaceShade[0] = 1.
    /// </summary>
    private static readonly int[] Faces = { 2, 6, 7, 3, 0, 1, 5, 4, 0, 2, 3, 1, 4, 5, 7, 6, 0, 4, 6, 2, 1, 3, 7, 5 };
    private static readonly float[] FaceShade = { 1f, 0.5f, 0.8f, 0.8f, 0.65f, 0.9f };
    /// <summary>
    /// Result = destination - source per colour channel, clamped at zero, with alpha left as the
    /// destination's; ComposeBloom uses it to cut dark pixels out of the bloom.
    /// </summary>
    private static readonly BlendState Subtract = new()
    {
        ColorBlendFunction = BlendFunction.ReverseSubtract, ColorSourceBlend = Blend.One, ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.Zero, AlphaDestinationBlend = Blend.One,
    };
    private Chunk[] _worldMesh;
    private readonly MeshBuilder _haze = new();
    /// <summary>
    /// Scratch vertex lists shared by every BuildChunk call, so only one chunk can be baked at a
    /// time.
    /// </summary>
    private readonly List<VertexPositionColor> _verts = new(), _waterVerts = new();
    private readonly Vector3[] _corner = new Vector3[8];
    private readonly List<Prop> _drawProps = new();
    private readonly List<LootItem> _drawLoot = new();

    protected override void Draw(GameTime gameTime)
    {
        var gd = GraphicsDevice;
        var vp = gd.Viewport;
        // UI scale from the window height. At 720 px, s = 3, the smaller text scale sm = 2 and the
        // margin m = 12; below 480 px s stays at 2.
        int s = Math.Max(2, vp.Height / 240), sm = Math.Max(1, s - 1), m = 4 * s;
        // The 3-D world is drawn only with a level and player loaded, no map still pending and any
        // screen but the main menu; otherwise the frame is just cleared.
        bool world = _level != null && _player != null && _pendingMap == null && _screen != Screen.Main;
        IsMouseVisible = _screen != Screen.Playing || _touchMode || _invOpen || _buyOpen;
        if (world) DrawWorld(vp);
        else gd.Clear(new Color(16, 20, 28));
        _sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        if (_pendingMap != null)
        {
            _sb.Draw(_px, vp.Bounds, new Color(16, 20, 28));
            PixelFont.DrawCentered(_sb, _px, "CARGANDO", vp.Width / 2, vp.Height / 2 - 12 * s, s * 3, Color.White);
            PixelFont.DrawCentered(_sb, _px, _pendingMap.Name ?? "", vp.Width / 2, vp.Height / 2 + 14 * s, s, Menu.TextDim);
        }
        else
        {
            if (world) DrawHud(s, sm, m, vp);
            _screenManager.Draw(this, _screen, vp);
        }
        _sb.End();
        // Runs after _sb.End, so it does not draw inside the HUD's sprite batch.
        if (world && _buyOpen) DrawBuyModels();
        base.Draw(gameTime);
    }

    // ---- the 3-D world ----
    private void DrawWorld(Viewport vp)
    {
        var gd = GraphicsDevice;
        CameraPose(out var eye, out var fwd, out var up, out float fov);
        _camEye = eye;
        // Must come before the Clear below so that, when bloom is on, the sky is cleared into
        // whatever target BeginBloom set.
        bool bloom = BeginBloom();
        var sky = Night ? new Color(8, 10, 22) : new Color(150, 188, 226);
        float far = Night ? 170f : 380f;
        gd.Clear(sky);
        _fx.View = Matrix.CreateLookAt(eye, eye + fwd, up);
        // The near plane is 0.05 and the far plane matches the fog end, so geometry fades fully
        // into the sky colour before it is clipped.
        _fx.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(fov), vp.AspectRatio, 0.05f, far);
        _fx.World = Matrix.Identity;
        _fx.FogEnabled = true;
        _fx.FogColor = sky.ToVector3();
        _fx.FogStart = Night ? 12f : 90f;
        _fx.FogEnd = far;
        var light = Night ? new Vector3(0.32f, 0.38f, 0.55f) : Vector3.One;
        _fx.DiffuseColor = light;
        gd.BlendState = BlendState.Opaque;
        gd.DepthStencilState = DepthStencilState.Default;
        // CullNone means Quad's triangle winding never hides a face.
        gd.RasterizerState = RasterizerState.CullNone;

        // Baked lazily on the first drawn frame after StartGame or FreeWorldMesh has cleared it.
        if (_worldMesh == null) BuildWorldMesh();
        var frustum = new BoundingFrustum(_fx.View * _fx.Projection);
        foreach (var c in _worldMesh)
        {
            // Parsed as !_cull || (in frustum && near). With culling off every chunk is drawn.
            // Otherwise it must touch the frustum and have its X/Z centre within far + ChunkSize
            // of the eye; at night that is 170 + 48 = 218.
            c.Seen = !_cull || frustum.Contains(c.Bounds) != ContainmentType.Disjoint && Vector2.Distance(new Vector2(eye.X, eye.Z),
                new Vector2(c.Bounds.Min.X + c.Bounds.Max.X, c.Bounds.Min.Z + c.Bounds.Max.Z) * 0.5f) < far + ChunkSize;
            if (!c.Seen) continue;
            int dead = 0;
            // Only level boxes (i >= 0) can die; detail boxes (~j) are always baked in. The count
            // is compared with the count from the last bake, and only a change triggers a rebake.
            foreach (int i in c.Boxes) if (i >= 0 && Level.Dead(in _level.Boxes[i])) dead++;
            if (dead != c.Dead) BuildChunk(c, dead);
            DrawVb(c.SolidVb, c.Solid);
        }

        _dyn.Clear(); _glow.Clear(); _haze.Clear();
        AddScene(eye, far);
        _dyn.Draw(gd, _fx);
        // Glow geometry is drawn at full colour, so night lighting does not darken it.
        _fx.DiffuseColor = Vector3.One;
        _glow.Draw(gd, _fx);

        // Translucent water and haze (glass) go last, blended over the opaque scene; DepthRead
        // tests against it without writing depth, so translucent layers do not hide each other.
        gd.BlendState = BlendState.NonPremultiplied;
        gd.DepthStencilState = DepthStencilState.DepthRead;
        // Restores the night-tinted light that was overridden for glow.
        _fx.DiffuseColor = light;
        foreach (var c in _worldMesh) if (c.Seen) DrawVb(c.WaterVb, c.Water);
        _haze.Draw(gd, _fx);

        if (_weapons.Count > 0 && HandsMatrix(eye, fwd, up, out var vm))
        {
            gd.BlendState = BlendState.Opaque;
            gd.DepthStencilState = DepthStencilState.Default;
            // Clearing depth lets the hands draw over anything in front of the camera; the new
            // projection uses a 0.02 to 10 range and never a wider field of view than Fov.
            gd.Clear(ClearOptions.DepthBuffer, Color.Black, 1f, 0);
            _fx.Projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.ToRadians(Math.Min(fov, Fov)), vp.AspectRatio, 0.02f, 10f);
            _dyn.Clear();
            AddHandsView(_weapons[_cur], vm);
            _dyn.Draw(gd, _fx);
        }
        gd.BlendState = BlendState.AlphaBlend;
        gd.DepthStencilState = DepthStencilState.None;
        // Depth is off and the blend state is set to AlphaBlend first, which the sprite passes
        // that follow rely on.
        if (bloom) ComposeBloom();
    }

    private void DrawVb(VertexBuffer vb, int n)
    {
        // An empty chunk has a null buffer and n = 0, so this return also keeps a null buffer from
        // being set.
        if (n == 0) return;
        GraphicsDevice.SetVertexBuffer(vb);
        _fx.CurrentTechnique.Passes[0].Apply();
        // n is a vertex count; n / 3 is the number of triangles in the list.
        GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, n / 3);
    }

    /// <summary>Everything that moves or changes: doors and glass, loot, soldiers, bodies, vehicles, blood and the effects.</summary>
    private void AddScene(Vector3 eye, float far)
    {
        // Props are gathered only within a 90-unit square around the eye, and loot (below) within
        // 60.
        _level.PropsNear(eye.X - 90f, eye.Z - 90f, eye.X + 90f, eye.Z + 90f, _drawProps);
        foreach (var pr in _drawProps)
        {
            if (!pr.Alive) continue;
            var col = pr.Flash > 0 ? Color.White : pr.Color;
            // Glass goes to _haze so it is drawn in the translucent pass after water; a prop with
            // Flash > 0 draws white for that frame.
            if (pr.IsGlass) _haze.AddBox(pr.Min, pr.Max, new Color(170, 210, 235, 90));
            else _dyn.AddBox(pr.Min, pr.Max, col);
        }
        _level.LootNear(eye.X - 60f, eye.Z - 60f, eye.X + 60f, eye.Z + 60f, _drawLoot);
        foreach (var it in _drawLoot) if (!it.Taken) AddLoot(it);
        // Distances are compared squared, so no square root is taken per bot, body or vehicle.
        float far2 = far * far;
        foreach (var b in _bots)
            if (b.Alive && Vector3.DistanceSquared(b.Pos, eye) < far2) BotModel.Build(_dyn, b);
        AddNetBodies();
        foreach (var r in Bodies())
            if (Vector3.DistanceSquared(r.Pos, eye) < far2) BotModel.Build(_dyn, r);
        foreach (var v in _vehicles)
            if (Vector3.DistanceSquared(v.Pos, eye) < far2) v.AddMesh(_dyn);
        if (_tpBody != null && !_playerDead && (ThirdPersonView || InVehicle)) BotModel.Build(_dyn, _tpBody);
        AddBloodMeshes();
        AddWorldEffects();
        if (_defuse) AddDefuseScene();
        if (_br) AddBrScene(); else if (_range) AddTargets();
    }

    private void AddLoot(LootItem it)
    {
        // Spins at 1.5 rad per clock unit and bobs 0.05 up and down around 0.25 above its
        // position; the phase comes from the item's X and Z, so items close together do not move
        // in step.
        var at = Matrix.CreateRotationY(_clock * 1.5f + it.Pos.X) * Matrix.CreateTranslation(it.Pos + new Vector3(0f, 0.25f + 0.05f * MathF.Sin(_clock * 2f + it.Pos.Z), 0f));
        // A weapon shows its own part boxes at 1.3 times size; every other kind is a small box
        // with a band across it.
        if (it.Kind == LootKind.Weapon) { foreach (var b in it.Def.Parts) _dyn.AddBox(b.Min * 1.3f, b.Max * 1.3f, b.Color, at); return; }
        var c = it.Kind == LootKind.Health ? Color.White : it.Kind == LootKind.Ammo ? new Color(90, 100, 55) : new Color(60, 70, 80);
        _dyn.AddBox(new Vector3(-0.16f, -0.1f, -0.1f), new Vector3(0.16f, 0.1f, 0.1f), c, at);
        _dyn.AddBox(new Vector3(-0.04f, -0.101f, -0.101f), new Vector3(0.04f, 0.101f, 0.101f),
            it.Kind == LootKind.Health ? new Color(200, 30, 30) : new Color(230, 190, 70), at);   // the kit's cross, the box's band
    }

    private void BuildWorldMesh()
    {
        // Chunks are keyed by their integer cell on X and Z; only cells that hold something get a
        // chunk.
        var map = new Dictionary<long, Chunk>();
        Chunk At(float x, float z)
        {
            // The X cell goes in the high 32 bits and the Z cell in the low 32. Casting Z to uint
            // stops a negative value from sign-extending over the X half. For example, x = -10, z
            // = 100 gives cells -1 and 2, so the key is (-1L << 32) | 2.
            long k = ((long)(int)MathF.Floor(x / ChunkSize) << 32) | (uint)(int)MathF.Floor(z / ChunkSize);
            if (!map.TryGetValue(k, out var c)) map[k] = c = new Chunk();
            return c;
        }
        var f = _level.Field;
        if (f != null)
            for (int iz = 0; iz < f.D; iz++)
                for (int ix = 0; ix < f.W; ix++)
                    At(f.OriginX + (ix + 0.5f) * f.Cell, f.OriginZ + (iz + 0.5f) * f.Cell).Cells.Add(f.Index(ix, iz));
        // Detail boxes get negative ids: i = -Detail.Count maps to ~i = Detail.Count - 1, and i =
        // -1 maps to detail box 0; level boxes keep i >= 0.
        for (int i = -_level.Detail.Count; i < _level.Boxes.Count; i++)
        {
            var b = i < 0 ? _level.Detail[~i] : _level.Boxes[i];
            At((b.Min.X + b.Max.X) * 0.5f, (b.Min.Z + b.Max.Z) * 0.5f).Boxes.Add(i);
        }
        // Frees the old buffers before the array is replaced.
        FreeWorldMesh();
        _worldMesh = new Chunk[map.Count];
        map.Values.CopyTo(_worldMesh, 0);
        // Every chunk is baked with dead = 0, so a level that already has dead boxes rebakes those
        // chunks on the first culling pass.
        foreach (var c in _worldMesh) BuildChunk(c, 0);
    }

    private void FreeWorldMesh()
    {
        // The ?? lets this run before any mesh exists.
        foreach (var c in _worldMesh ?? Array.Empty<Chunk>()) { c.SolidVb?.Dispose(); c.WaterVb?.Dispose(); }
        _worldMesh = null;
    }

    private void BuildChunk(Chunk c, int dead)
    {
        _verts.Clear(); _waterVerts.Clear();
        var f = _level.Field;
        foreach (int i in c.Cells)
        {
            // Splits the cell index back into ix and iz using a row stride of W + 1, the corner
            // grid's width, so corners at ix + 1 and iz + 1 stay addressable.
            int ix = i % (f.W + 1), iz = i / (f.W + 1);
            VertexPositionColor a = Corner(f, ix, iz), b = Corner(f, ix + 1, iz), cc = Corner(f, ix + 1, iz + 1), d = Corner(f, ix, iz + 1);
            Quad(_verts, a, b, cc, d);
            VertexPositionColor W(VertexPositionColor v) => new(new Vector3(v.Position.X, f.WaterLevel, v.Position.Z), new Color(40, 95, 140, 170));
            // A water quad is laid flat at WaterLevel over any cell with at least one corner below
            // it, and it keeps the cell's X/Z corners.
            if (f.Water && Math.Min(Math.Min(a.Position.Y, b.Position.Y), Math.Min(cc.Position.Y, d.Position.Y)) < f.WaterLevel)
                Quad(_waterVerts, W(a), W(b), W(cc), W(d));
        }
        foreach (int i in c.Boxes)
            if (i < 0) StaticBox(_level.Detail[~i]);
            else if (!Level.Dead(in _level.Boxes[i])) StaticBox(_level.Boxes[i]);
        c.Dead = dead;
        // The old buffers are disposed before new ones are uploaded, so a rebake does not leak GPU
        // memory.
        c.SolidVb?.Dispose(); c.WaterVb?.Dispose();
        c.SolidVb = Upload(_verts, out c.Solid);
        c.WaterVb = Upload(_waterVerts, out c.Water);
        var mn = new Vector3(float.MaxValue);
        var mx = new Vector3(float.MinValue);
        // The bounds cover only solid vertices, since culling happens before either pass draws. An
        // empty chunk ends with an inverted box, but its Solid and Water counts are 0.
        foreach (var v in _verts) { mn = Vector3.Min(mn, v.Position); mx = Vector3.Max(mx, v.Position); }
        c.Bounds = new BoundingBox(mn, mx);
    }

    private VertexBuffer Upload(List<VertexPositionColor> v, out int n)
    {
        n = v.Count;
        // No buffer is made for an empty list; callers rely on n = 0 to skip drawing.
        if (n == 0) return null;
        var vb = new VertexBuffer(GraphicsDevice, typeof(VertexPositionColor), n, BufferUsage.WriteOnly);
        vb.SetData(v.ToArray());
        return vb;
    }

    private static VertexPositionColor Corner(HeightField f, int ix, int iz)
    {
        int i = f.Index(ix, iz);
        float x = f.OriginX + ix * f.Cell, z = f.OriginZ + iz * f.Cell;
        // Brightness is 0.58 plus up to 0.45 for how directly the slope faces Sun, plus 0 to 0.048
        // of grid-based noise. For example, a slope facing the sun fully at ix = 1, iz = 0 gives
        // 0.58 + 0.45 + 2 × 0.012 = 1.054.
        float k = 0.58f + 0.45f * Math.Max(0f, Vector3.Dot(f.Normal(x, z), Sun)) + (ix * 7 + iz * 13) % 5 * 0.012f;
        // The cell type is clamped to the last palette entry, so an out-of-range type still gets a
        // colour.
        return new VertexPositionColor(new Vector3(x, f.Heights[i], z), MeshBuilder.Shade(f.Palette[Math.Min(f.Types[i], f.Palette.Length - 1)], k));
    }

    private void StaticBox(in Box b)
    {
        // Corner i takes max X when bit 0 is set, max Y for bit 1 and max Z for bit 2; Faces
        // indexes corners in this order.
        for (int i = 0; i < 8; i++)
            _corner[i] = new Vector3((i & 1) == 0 ? b.Min.X : b.Max.X, (i & 2) == 0 ? b.Min.Y : b.Max.Y, (i & 4) == 0 ? b.Min.Z : b.Max.Z);
        for (int q = 0; q < 6; q++)
        {
            var col = MeshBuilder.Shade(b.Color, FaceShade[q]);
            int o = q * 4;
            Quad(_verts, new(_corner[Faces[o]], col), new(_corner[Faces[o + 1]], col), new(_corner[Faces[o + 2]], col), new(_corner[Faces[o + 3]], col));
        }
    }

    private static void Quad(List<VertexPositionColor> l, VertexPositionColor a, VertexPositionColor b, VertexPositionColor c, VertexPositionColor d)
    {
        // The quad a-b-c-d is split into triangles a-b-c and a-c-d.
        l.Add(a); l.Add(b); l.Add(c);
        l.Add(a); l.Add(c); l.Add(d);
    }

    /// <summary>Night bloom: the scene shrunk to a quarter, less a threshold, shrunk twice more, and the three added back over the scene.</summary>
    private void ComposeBloom()
    {
        var gd = GraphicsDevice;
        void Shrink(RenderTarget2D to, Texture2D from, bool cut)
        {
            gd.SetRenderTarget(to);
            // Copying the source into the smaller target with linear sampling does the downscale.
            _sb.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
            _sb.Draw(from, to.Bounds, Color.White);
            _sb.End();
            if (!cut) return;
            // Subtracts 120/255 from every channel, so only bright pixels survive. A channel at
            // 200 becomes 80, and one at 100 becomes 0.
            _sb.Begin(SpriteSortMode.Immediate, Subtract, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
            _sb.Draw(_px, to.Bounds, new Color(120, 120, 120));
            _sb.End();
        }
        Shrink(_bloomA, _sceneRt, true);
        Shrink(_bloomB, _bloomA, false);
        Shrink(_bloomC, _bloomB, false);
        // Back to the back buffer: the scene is drawn there opaque, then the three blurred layers
        // are added on top, with the first at 0.8 strength.
        gd.SetRenderTarget(null);
        var all = gd.Viewport.Bounds;
        _sb.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
        _sb.Draw(_sceneRt, all, Color.White);
        _sb.End();
        _sb.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
        _sb.Draw(_bloomA, all, Color.White * 0.8f);
        _sb.Draw(_bloomB, all, Color.White);
        _sb.Draw(_bloomC, all, Color.White);
        _sb.End();
    }

    // ---- HUD ----
    private void DrawHud(int s, int sm, int m, Viewport vp)
    {
        // With the buy panel open, it replaces the whole HUD.
        if (_buyOpen) { DrawBuyPanel(s, sm); return; }
        int cx = vp.Width / 2, cy = vp.Height / 2, lh = PixelFont.Height(sm) + 2 * sm;
        if (_damageFlash > 0) _sb.Draw(_px, vp.Bounds, new Color(160, 0, 0) * Math.Min(0.45f, _damageFlash));
        if (_daze > 0) _sb.Draw(_px, vp.Bounds, Color.White * Math.Min(1f, _daze));
        var w = _cur < _weapons.Count ? _weapons[_cur] : null;
        if (_zoom)   // scope: black round the sight, with its cross
        {
            // Half the side of the clear sight square: 324 px at 720 px height. The four fills
            // black out everything outside it, and the last two draw a 1-px cross through the
            // centre.
            int r = vp.Height * 9 / 20;
            Fill(0, 0, cx - r, vp.Height, Color.Black); Fill(cx + r, 0, cx, vp.Height, Color.Black);
            Fill(cx - r, 0, 2 * r, cy - r, Color.Black); Fill(cx - r, cy + r, 2 * r, cy, Color.Black);
            Fill(cx - r, cy, 2 * r, 1, Color.Black); Fill(cx, cy - r, 1, 2 * r, Color.Black);
        }
        else if (!_playerDead && !_invOpen && (!InVehicle || TankSight))
            for (int i = 0, g = 3 * s + (int)(w?.Kick * 4 * s ?? 0), t = s / 2 + 1; i < 4; i++)
            {
                // i = 0, 1 give left and right arms (dx = -1, +1); i = 2, 3 give up and down (dy =
                // -1, +1). The gap g widens with the weapon's Kick. Arms on the negative side are
                // shifted back by their length so every arm points away from the centre; with s =
                // 3 and no kick, each arm is 9 px long, 2 px thick and 9 px out.
                int dx = i < 2 ? 2 * i - 1 : 0, dy = i < 2 ? 0 : 2 * i - 5;
                Fill(cx + dx * g - (dx < 0 ? 3 * s : 0), cy + dy * g - (dy < 0 ? 3 * s : 0), dx != 0 ? 3 * s : t, dy != 0 ? 3 * s : t, Color.White * 0.85f);
            }
        if (_hitMarker > 0)
            for (int i = 0; i < 12; i++)
                Fill(cx + ((i & 1) * 2 - 1) * (i / 4 + 2) * s - s / 2, cy + ((i & 2) - 1) * (i / 4 + 2) * s - s / 2, s, s, Color.White);

        // health, armour and ammo
        var bar = new Rectangle(m, vp.Height - m - 6 * s, 70 * s, 6 * s);
        Panel(new Rectangle(bar.X - s, bar.Y - s, bar.Width + 2 * s, bar.Height + 2 * s), 0.6f);
        float hp = MathHelper.Clamp(_playerHealth / MaxHealth, 0f, 1f);
        // The bar turns red at 30% health or below.
        Fill(bar.X, bar.Y, (int)(bar.Width * hp), bar.Height, hp > 0.3f ? new Color(90, 210, 100) : new Color(230, 70, 60));
        PixelFont.DrawShadow(_sb, _px, HudText.Of("VIDA ", (int)Math.Ceiling(_playerHealth)), bar.X, bar.Y - lh - s, sm, Color.White);
        if (_gear.Vest + _gear.Helmet > 0)
            PixelFont.DrawShadow(_sb, _px, HudText.Join(HudText.Of("CASCO ", _gear.Helmet), HudText.Of("  CHALECO ", _gear.Vest)), bar.X, bar.Y - 2 * lh - s, sm, new Color(150, 190, 255));
        if (w != null && !InVehicle)
        {
            if (w.Def.IsGun)
            {
                // In defuse mode each weapon keeps its own Reserve; otherwise the spare ammo is a
                // shared pool per ammo type.
                int reserve = _defuse ? w.Reserve : _ammo[(int)w.Def.Ammo];
                string res = HudText.Of(" / ", reserve);
                // The magazine count is drawn at double size, right-aligned just left of the " /
                // reserve" text, and turns red at zero.
                PixelFont.DrawRight(_sb, _px, HudText.Of("", w.Mag), vp.Width - m - PixelFont.Width(res, s), vp.Height - m - PixelFont.Height(s * 2), s * 2,
                    w.Mag == 0 ? new Color(230, 80, 70) : Color.White);
                PixelFont.DrawRight(_sb, _px, res, vp.Width - m, vp.Height - m - PixelFont.Height(s), s, Menu.TextDim);
            }
            else if (w.Def.Grenade != GrenadeKind.None)
                PixelFont.DrawRight(_sb, _px, HudText.Of("X", w.Mag), vp.Width - m, vp.Height - m - PixelFont.Height(s * 2), s * 2, Color.White);
            if (w.Reloading) PixelFont.DrawCentered(_sb, _px, "RECARGANDO", cx, cy + 12 * s, sm, new Color(255, 220, 120));
            // The weapon list starts high enough that its last line ends 4 × s above the ammo
            // count; the current slot is drawn in Accent.
            int y = vp.Height - m - PixelFont.Height(s * 2) - 4 * s - _weapons.Count * lh;
            for (int i = 0; i < _weapons.Count; i++, y += lh)
                PixelFont.DrawRight(_sb, _px, HudText.Of(_weapons[i].Def.Name + "  ", i + 1), vp.Width - m, y, sm, i == _cur ? Menu.Accent : Color.White * 0.55f);
        }

        // hints and messages
        int hy = cy + 24 * s;
        string use = KeyName(_settings.Key("use")), door = KeyName(_settings.Key("vdoor"));
        string hint = null;
        if (InVehicle) hint = _veh is Tank ? use + ": BAJAR   " + door + ": ASOMARSE   CLICK: DISPARAR" : use + ": BAJAR";
        else if (_aimVeh != null) hint = (_aimNear ? use + (_aimVeh is Tank ? ": SUBIR AL TANQUE   " : ": SUBIR   ") : "") + (_aimVeh is Tank ? "" : door + ": PUERTA");
        else if (_nearLoot != null) hint = use + ": " + _nearLoot.Label();
        // Reviving takes over any other hint. The percent reaches 100 when _reviveT is 3 (3 × 33.4
        // = 100.2).
        if (_reviveNear >= 0) hint = _reviveT > 0f ? "REVIVIENDO " + (int)(_reviveT * 33.4f) + "%" : use + ": REVIVIR";
        if (!string.IsNullOrEmpty(hint) && !_playerDead) PixelFont.DrawCentered(_sb, _px, hint, cx, hy, sm, Color.White);
        if (_toastTime > 0 && _toast != null)
            PixelFont.DrawCentered(_sb, _px, _toast, cx, hy + lh + 2 * s, s, new Color(255, 230, 140) * Math.Min(1f, _toastTime * 2f));
        if (_downed && !_playerDead) PixelFont.DrawCentered(_sb, _px, "CAIDO: ESPERA QUE UN COMPANERO TE REANIME", cx, m + 30 * s, s, new Color(255, 120, 90));
        if (_range) DrawRangeHud(s, sm, m);
        if (_br) DrawBrHud(s, sm, m, vp);
        else
        {
            DrawKillFeed(sm, m, vp);
            if (_playerDead) PixelFont.DrawCentered(_sb, _px, SpectatorHint(), cx, vp.Height - 24 * s, sm, new Color(200, 205, 215));
        }
        if (_defuse) DrawDefuseHud(s, sm, m, vp);
        DrawVoiceHud(s, sm, vp);
        DrawNetHud(s, sm, vp);
        if (_invOpen) DrawInventory(s, sm, vp);
        if (_touchMode) DrawTouchPads(vp, false);
    }

    private void Fill(int x, int y, int w, int h, Color c) => _sb.Draw(_px, new Rectangle(x, y, w, h), c);

    /// <summary>The on-screen controls of the touch mode; <paramref name="edit"/> draws them solid with their names for the layout screen.</summary>
    private void DrawTouchPads(Viewport vp, bool edit)
    {
        // Its own scale, from a 360-px base height, which is separate from the HUD's s.
        int s = Math.Max(1, vp.Height / 360);
        for (int i = 0; i < TouchPads.Length; i++)
        {
            var r = TouchRect(i, vp);
            _sb.Draw(_px, r, Color.Black * (edit ? 0.5f : 0.2f));
            Frame(r, Color.White * (edit ? 0.9f : 0.4f), Math.Max(1, s));
            if (TouchPads[i].Act == "stick")
            {
                // The knob moves by the stick value up to half the pad size. Y is negated because
                // ReadInput stores _touchMove with up as positive.
                var k = r.Center + new Point((int)(_touchMove.X * r.Width / 2), (int)(-_touchMove.Y * r.Height / 2));
                Fill(k.X - r.Width / 6, k.Y - r.Height / 6, r.Width / 3, r.Height / 3, Color.White * 0.35f);
            }
            PixelFont.DrawCentered(_sb, _px, TouchPads[i].Name, r.Center.X, r.Center.Y - PixelFont.Height(s) / 2, s, Color.White * (edit ? 1f : 0.6f));
        }
    }
}

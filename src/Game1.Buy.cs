/*
 * Buys equipment and draws the buy cards' models. Every Buy method goes through Pay, which charges
 * only when its condition holds and the money covers the price. DrawBuyModels lays out the cards,
 * then renders each card's parts into that card's own viewport. It uses an orthographic camera
 * sized from the parts' bounds and restores the full viewport at the end.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FpsBase;

// Buying in defuse: what each card sells, the money checks, and the cards' models.
public partial class Game1
{
    private sealed class BuyEntry
    {
        /// <summary>
        /// Parts are the boxes drawn as the card's model; Buy is the action run for the card.
        /// </summary>
        public string Name; public int Price, Column; public Box[] Parts;
        /// <summary>
        /// Model is the screen rectangle DrawBuyModels uses as the viewport for this card.
        /// </summary>
        public Func<bool> Owned, Allowed; public Action Buy; public Rectangle Card, Model;
    }
    internal const int ArmorPrice = 650, KitPrice = 400;
    private static readonly string[] BuyColumns = { "PISTOLAS", "SUBFUSILES", "FUSILES", "PRECISION", "EQUIPO", "GRANADAS" };
    private static readonly Box[] VestParts =
    {
        new(new Vector3(-0.16f, -0.2f, -0.06f), new Vector3(0.16f, 0.18f, 0.06f), new Color(70, 80, 58)),
        new(new Vector3(-0.12f, 0.18f, -0.05f), new Vector3(0.12f, 0.26f, 0.05f), new Color(50, 56, 42)),
    }, KitParts =
    {
        new(new Vector3(-0.1f, -0.04f, -0.07f), new Vector3(0.1f, 0.04f, 0.07f), new Color(40, 60, 120)),
        new(new Vector3(-0.06f, 0.04f, -0.03f), new Vector3(0.06f, 0.07f, 0.03f), new Color(200, 40, 30)),
    };
    internal bool _buyOpen, _kit;
    internal int _money;
    private int _buySel, _buyLayoutW, _buyLayoutH;
    private float _buyFlash;
    private BuyEntry _buyFlashEntry;
    private readonly List<BuyEntry> _buyEntries = new();

    /// <summary>
    /// Buying needs defuse mode, the setup phase, a living player and a spot within BuyRadius of
    /// the team's spawn as measured by Flat.
    /// </summary>
    internal bool CanBuy => _defuse && _phase == Phase.Setup && !_playerDead && Flat(_player.Pos, _teamSpawn[PlayerTeam]) < BuyRadius;

    /// <summary>
    /// The entries are rebuilt on each opening, and the selection is clamped into the new list.
    /// </summary>
    private void OpenBuy() { BuildBuyEntries(); _buySel = Math.Clamp(_buySel, 0, _buyEntries.Count - 1); _buyOpen = true; }
    private void CloseBuy() { _buyOpen = false; _skipMouse = true; }
    /// <summary>
    /// A grenade kind is full when any held entry of it has GrenadeCap or more.
    /// </summary>
    private bool GrenadeFull(WeaponDef d) => _weapons.Exists(w => w.Def == d && w.Mag >= GrenadeCap);

    private bool Pay(int price, bool can)
    {
        // A refused buy leaves the money untouched.
        if (!can || _money < price) return false;
        _money -= price;
        return true;
    }

    /// <summary>
    /// Each buy fails without a charge when already owned: weapon held, grenade at cap, armour at
    /// MaxHealth, or kit owned. The kit is also refused off team 1.
    /// </summary>
    internal void BuyWeapon(WeaponDef d) { if (Pay(d.Price, !HasWeapon(d))) PickWeapon(LootItem.ForWeapon(d, _player.Pos)); }
    private void BuyGrenade(WeaponDef d) { if (Pay(d.Price, !GrenadeFull(d))) AddGrenade(d); }
    /// <summary>
    /// Armour is refilled to MaxHealth at full price, however much is left.
    /// </summary>
    internal void BuyArmor() { if (Pay(ArmorPrice, _armor < MaxHealth)) _armor = MaxHealth; }
    internal void BuyKit() { if (Pay(KitPrice, !_kit && PlayerTeam == 1)) _kit = true; }

    /// <summary>Each card's model in its box, turning on the selected card (drawn over the buy panel).</summary>
    private void DrawBuyModels()
    {
        var gd = GraphicsDevice;
        var vp = gd.Viewport;
        LayoutBuy(vp);
        gd.DepthStencilState = DepthStencilState.Default;
        gd.BlendState = BlendState.Opaque;
        gd.RasterizerState = RasterizerState.CullNone;
        _fx.FogEnabled = false; _fx.World = Matrix.Identity; _fx.DiffuseColor = Vector3.One;
        for (int i = 0; i < _buyEntries.Count; i++)
        {
            var e = _buyEntries[i];
            // The bounds start inverted at ±9 so the first part sets them.
            Vector3 mn = new(9f), mx = -mn;
            foreach (var b in e.Parts) { mn = Vector3.Min(mn, b.Min); mx = Vector3.Max(mx, b.Max); }
            var size = mx - mn;
            // The view height fits the larger of the parts' height and their wider horizontal side
            // divided by the aspect, plus 30%. For example, parts 0.8 long and 0.2 tall in a 2:1
            // card give max(0.4, 0.2)×1.3 = 0.52.
            float aspect = e.Model.Width / (float)e.Model.Height, h = Math.Max(Math.Max(size.X, size.Z) / aspect, size.Y) * 1.3f;
            // The parts are centred on the origin and turned so their longer horizontal side runs
            // across the view; the selected card also spins with the clock.
            var world = Matrix.CreateTranslation(-(mn + mx) * 0.5f)
                * Matrix.CreateRotationY((size.Z > size.X ? -MathHelper.PiOver2 : 0f) + (i == _buySel ? _clock : 0f));
            _dyn.Clear();
            foreach (var b in e.Parts) _dyn.AddBox(b.Min, b.Max, b.Color, world);
            gd.Viewport = new Viewport(e.Model);
            _fx.View = Matrix.CreateLookAt(new Vector3(0f, 0.6f, 2f), Vector3.Zero, Vector3.Up);
            _fx.Projection = Matrix.CreateOrthographic(h * aspect, h, 0.01f, 10f);
            _dyn.Draw(gd, _fx);
        }
        // Puts back the full-screen viewport after the per-card ones.
        gd.Viewport = vp;
    }
}

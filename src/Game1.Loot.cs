/*
 * Holds the player's weapons, the shared ammo pools per type and the gear kit, and handles drops,
 * pickups and the inventory screen. _weapons stays ordered by rank, and _cur indexes the weapon in
 * hand, so every insert and removal shifts _cur to keep the same weapon held. Guns keep no ammo of
 * their own: UpdateSwap copies the pool into the held gun's Reserve each frame and charges back
 * whatever a reload used. Dropped items are marked so they are not picked up again automatically.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// The weapons carried, ammo pools, kit, drops and pickups, and the inventory screen.
public partial class Game1
{
    private const int GrenadeCap = 2;
    private const float SwapTime = 0.4f;
    internal readonly List<Weapon> _weapons = new();
    /// <summary>
    /// The index of the weapon in hand within _weapons.
    /// </summary>
    internal int _cur;
    /// <summary>
    /// One pool per AmmoType; index 0 is None and is not drawn.
    /// </summary>
    internal readonly int[] _ammo = new int[5];
    internal readonly Kit _gear = new();
    private bool _invOpen;
    private float _swapT, _toastTime;
    private string _toast;
    private LootItem _nearLoot;
    private Weapon _resW;
    private int _resLast;
    private readonly List<LootItem> _noAutoLoot = new(), _lootNear = new();

    /// <summary>
    /// The first half of the swap time counts as swapping, and the whole time counts as raising.
    /// </summary>
    private bool Swapping => _swapT > SwapTime * 0.5f;
    private bool GunRaising => _swapT > 0f;
    private void CancelSwap() => _swapT = 0f;
    private int FistsIndex() => _weapons.FindIndex(w => w.Def == WeaponDefs.Fists);
    /// <summary>
    /// Guns rank 0, knife and fists rank 1, and grenades rank 2.
    /// </summary>
    private static int Rank(WeaponDef d) => d.IsGun ? 0 : d.Grenade == GrenadeKind.None ? 1 : 2;
    /// <summary>
    /// The pool cap is the type's AmmoBox size times (4 + 2 × Pack); for example, Pack 1 gives six
    /// boxes.
    /// </summary>
    internal int AmmoCap(AmmoType t) => Gear.AmmoBox[(int)t] * (4 + 2 * _gear.Pack);
    /// <summary>
    /// New weapons start with no reserve, because the pools feed them.
    /// </summary>
    private Weapon NewWeapon(WeaponDef def) => new(def) { Reserve = 0 };

    internal bool UsesAmmo(AmmoType t) => _weapons.Exists(w => w.Def.Ammo == t);

    // Up to n rounds into the pool, within the carry cap; how many went in.
    internal int AddAmmo(AmmoType t, int n)
    {
        if (t == AmmoType.None) return 0;
        // For example, a cap of 120 with 100 held takes 20 of 30 offered. A pool already above its
        // cap takes nothing.
        int k = Math.Max(0, Math.Min(n, AmmoCap(t) - _ammo[(int)t]));
        _ammo[(int)t] += k;
        return k;
    }

    internal bool AddGrenade(WeaponDef def)
    {
        var w = _weapons.Find(x => x.Def == def);
        // An existing stack grows by one only while under GrenadeCap, and the result reports
        // whether it did.
        if (w != null) return w.Mag < GrenadeCap && ++w.Mag > 0;
        int pos = InsertIndexFor(def);
        _weapons.Insert(pos, NewWeapon(def));
        // Inserting at or before the held slot shifts it, so _cur moves up to keep the same weapon
        // in hand. With a list that was empty, _cur stays 0.
        if (pos <= _cur && _weapons.Count > 1) _cur++;
        return true;
    }

    // Guns first, then knife and fists, then grenades.
    private int InsertIndexFor(WeaponDef def)
    {
        // The new weapon goes before the first weapon of a higher rank, which puts it at the end
        // of its own group.
        int i = _weapons.FindIndex(w => Rank(w.Def) > Rank(def));
        return i < 0 ? _weapons.Count : i;
    }

    // Once the map's gun slots are full a new gun takes the place of the one in hand, else of the last.
    private Weapon WouldReplace(WeaponDef def)
    {
        // MaxSlots falls back to 3 gun slots when there is no map.
        if (!def.IsGun || _weapons.FindAll(w => w.Def.IsGun).Count < (_map?.MaxSlots ?? 3)) return null;
        // With fists or a grenade in hand, the replaced gun is the last gun in the list.
        return _weapons[_cur].Def.IsGun ? _weapons[_cur] : _weapons.FindLast(w => w.Def.IsGun);
    }

    private Vector3 DropSpot(Vector3 p, int i)
    {
        // Each drop index turns another 0.9 rad from the facing direction, so several drops land
        // 0.9 m from the player without stacking.
        float a = _player.Yaw + i * 0.9f;
        var at = p + new Vector3(-MathF.Sin(a), 0f, -MathF.Cos(a)) * 0.9f;
        // The ground is probed from 1.2 m above the spot, and the item sits 0.02 m over it.
        at.Y = GroundAt(at + new Vector3(0f, 1.2f, 0f)) + 0.02f;
        return at;
    }

    private void AddDrop(LootKind kind, WeaponDef def, Vector3 pos) => Drop(new LootItem { Kind = kind, Def = def, Pos = pos });

    private void Drop(LootItem it)
    {
        // Player drops are flagged and listed so auto pickup passes them over.
        it.Dropped = it.NoAuto = true;
        _level.Loot.Add(it);
        _noAutoLoot.Add(it);
    }

    internal void TakeLoot(LootItem it)
    {
        switch (it.Kind)
        {
            case LootKind.Weapon: PickWeapon(it); break;
            case LootKind.Gear:
                int old = _gear.Level(it.Slot);
                // The old piece of gear is dropped with its remaining hp before the new one is put
                // on.
                if (old > 0) Drop(LootItem.ForGear(it.Slot, old, DropSpot(_player.Pos, 1), _gear.Hp(it.Slot)));
                _gear.Set(it.Slot, it.Level, it.Hp);
                it.Taken = true;
                Toast("EQUIPADO: " + Gear.SlotName[(int)it.Slot] + " NIVEL " + it.Level);
                break;
            default:
                if (it.Kind == LootKind.Ammo && it.Ammo != AmmoType.None)
                {
                    int k = AddAmmo(it.Ammo, (int)it.Amount);
                    // A partial take leaves the rest of the stack on the ground.
                    if (k > 0) { it.Amount -= k; it.Taken = it.Amount <= 0; Toast("+" + k + " " + Gear.AmmoName[(int)it.Ammo]); }
                    else Toast("NO TENES LUGAR EN LA MOCHILA");
                }
                else if (!TryPickupAuto(it)) Toast("NO TE HACE FALTA");
                break;
        }
    }

    internal void SwitchWeapon(int i)
    {
        if (i == _cur || i < 0 || i >= _weapons.Count) return;
        // Switching cancels a reload, a held grenade and aiming, and starts the swap timer.
        _weapons[_cur].CancelReload();
        CancelGrenadeHold();
        _cur = i;
        _swapT = SwapTime;
        _ads = _zoom = false;
    }

    private void NextGrenade()
    {
        for (int k = 1; k <= _weapons.Count; k++)
        {
            // Searches forward from the weapon in hand and wraps around, so repeated presses cycle
            // through the grenade kinds.
            int j = (_cur + k) % _weapons.Count;
            if (_weapons[j].Def.Grenade != GrenadeKind.None) { SwitchWeapon(j); return; }
        }
    }

    private void DropHeld() => DropAt(_cur);

    // One grenade of a stack, or the weapon; fists stay.
    private void DropAt(int i)
    {
        var w = _weapons[i];
        // Fists can never be dropped.
        if (w.Def == WeaponDefs.Fists) return;
        w.CancelReload();
        AddDrop(LootKind.Weapon, w.Def, DropSpot(_player.Pos, 0));
        // A grenade stack drops one grenade at a time and is removed only when empty.
        if (w.Def.Grenade != GrenadeKind.None && --w.Mag > 0) return;
        RemoveWeapon(i);
    }

    private void RemoveWeapon(int i)
    {
        bool held = i == _cur;
        _weapons.RemoveAt(i);
        // Removing an entry before the held one, or the last one while it is held, steps _cur
        // down, never below 0.
        if (i < _cur || _cur >= _weapons.Count) _cur = Math.Max(0, _cur - 1);
        // Losing the weapon in hand starts a fresh swap to whatever is now at _cur.
        if (held) { _swapT = SwapTime; _ads = _zoom = false; CancelGrenadeHold(); }
    }

    // Swap timer; spent grenade stacks leave once the throw is over; the pool feeds the gun in hand.
    private void UpdateSwap(float dt)
    {
        if (_swapT > 0f) _swapT -= dt;
        var w = _weapons[_cur];
        // An empty grenade stack stays until its throw animation (Kick) ends, then leaves.
        if (w.Def.Grenade != GrenadeKind.None && w.Mag <= 0 && w.Kick <= 0f) { RemoveWeapon(_cur); w = _weapons[_cur]; }
        if (_defuse || w.Def.Ammo == AmmoType.None) return;
        int t = (int)w.Def.Ammo;
        // Reserve fell by whatever a reload moved into the magazine since the last frame, and the
        // same amount is taken from the pool. For example, a pool of 60 with Reserve dropping to
        // 40 leaves 40. The charge applies only when the same weapon was held last frame.
        if (_resW == w) _ammo[t] = Math.Max(0, _ammo[t] - (_resLast - w.Reserve));
        // Mirrors the pool back into the gun, so a switch or a pickup shows up at once.
        w.Reserve = _resLast = _ammo[t];
        _resW = w;
    }

    private void OpenInventory() { _invOpen = true; _ads = _zoom = false; CancelGrenadeHold(); }
    private void CloseInventory() { _invOpen = false; _skipMouse = true; }

    // Inventory rows: weapons on the left, drops within reach on the right.
    private static Rectangle InvRow(Viewport vp, int s, int col, int i)
    {
        // Rows scale with s and are two-fifths of the screen wide.
        int h = PixelFont.Height(s) + 6 * s, w = vp.Width * 2 / 5;
        // Column 0 is centred at a quarter of the width and column 1 at three quarters, with rows
        // starting two rows below the top fifth.
        return new Rectangle(vp.Width * (col == 0 ? 1 : 3) / 4 - w / 2, vp.Height / 5 + (i + 2) * h, w, h - 2 * s);
    }

    private void NearDrops()
    {
        var p = _player.Pos;
        _level.LootNear(p.X - 2.5f, p.Z - 2.5f, p.X + 2.5f, p.Z + 2.5f, _lootNear);
        // The search is a 5 m square around the player, minus items already taken or more than 2 m
        // higher or lower.
        _lootNear.RemoveAll(it => it.Taken || MathF.Abs(it.Pos.Y - p.Y) > 2f);
    }

    private void UpdateInventory(MouseState mouse)
    {
        // Acts only on a fresh left click.
        if (mouse.LeftButton != ButtonState.Pressed || _prevMouse.LeftButton != ButtonState.Released) return;
        var vp = GraphicsDevice.Viewport;
        // The same scale as DrawInventory, so the clicks match the drawn rows.
        int s = Math.Max(2, vp.Height / 240);
        NearDrops();
        for (int i = 0; i < _weapons.Count; i++)
            if (InvRow(vp, s, 0, i).Contains(mouse.X, mouse.Y)) { DropAt(i); return; }
        for (int i = 0; i < _lootNear.Count; i++)
            if (InvRow(vp, s, 1, i).Contains(mouse.X, mouse.Y)) { TakeLoot(_lootNear[i]); return; }
    }

    private void InvItem(Viewport vp, int s, int col, int i, string text, bool lit)
    {
        var r = InvRow(vp, s, col, i);
        // The row under the mouse is lit as well as the held one.
        lit |= r.Contains(_uiMouse.X, _uiMouse.Y);
        Panel(r, lit ? 0.9f : 0.6f);
        if (lit) Frame(r, Menu.Accent, Math.Max(1, s / 2));
        PixelFont.DrawShadow(_sb, _px, text, r.X + 3 * s, r.Y + 2 * s, s, lit ? Menu.Accent : Color.White);
    }

    private void DrawInventory(int s, int sm, Viewport vp)
    {
        _sb.Draw(_px, new Rectangle(0, 0, vp.Width, vp.Height), Color.Black * 0.6f);
        PixelFont.DrawCentered(_sb, _px, "INVENTARIO", vp.Width / 2, vp.Height / 12, s * 2, Color.White);
        NearDrops();
        int top = vp.Height / 5;
        PixelFont.DrawCentered(_sb, _px, "TUS ARMAS (CLICK: SOLTAR)", vp.Width / 4, top, sm, Menu.TextDim);
        PixelFont.DrawCentered(_sb, _px, "CERCA (CLICK: RECOGER)", vp.Width * 3 / 4, top, sm, Menu.TextDim);
        for (int i = 0; i < _weapons.Count; i++)
        {
            var d = _weapons[i].Def;
            // A gun row shows magazine / pool, or its own reserve in defuse. Grenades show the
            // stack count.
            InvItem(vp, s, 0, i, d.IsGun ? d.Name + "  " + _weapons[i].Mag + "/" + (_defuse ? _weapons[i].Reserve : _ammo[(int)d.Ammo])
                : d.Grenade != GrenadeKind.None ? d.Name + " X" + _weapons[i].Mag : d.Name, i == _cur);
        }
        for (int i = 0; i < _lootNear.Count; i++) InvItem(vp, s, 1, i, _lootNear[i].Label(), false);
        int lh = PixelFont.Height(sm) * 3 / 2, y = vp.Height * 3 / 4 - 4 * lh;
        // The three gear slots, with their level or NO.
        for (int g = 0; g < 3; g++)
        {
            int lv = _gear.Level((GearSlot)g);
            PixelFont.DrawShadow(_sb, _px, Gear.SlotName[g] + (lv > 0 ? " NIVEL " + lv : ": NO"), vp.Width / 12, y + g * lh, sm, Color.White);
        }
        // Ammo types 1 to 4 with pool / cap; types no carried weapon uses are dimmed.
        for (int t = 1; t < 5; t++)
            PixelFont.DrawRight(_sb, _px, Gear.AmmoName[t] + ": " + _ammo[t] + "/" + AmmoCap((AmmoType)t), vp.Width * 11 / 12, y + (t - 1) * lh, sm,
                UsesAmmo((AmmoType)t) ? Color.White : Menu.TextDim);
    }
}

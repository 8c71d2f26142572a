using System;
using System.Collections.Generic;
using FpsBase.Net;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FpsBase;

// What battle royale, defuse, the range and the network match hold that the other partials name; their play comes with their own issues.
public partial class Game1
{
    private enum Phase { Setup, Live, Over }
    private sealed class BuyEntry
    {
        public string Name; public int Price, Column; public Box[] Parts;
        public Func<bool> Owned, Allowed; public Action Buy; public Rectangle Card, Model;
    }

    private bool _defuse, _buyOpen, _playerActing, _kit;
    private Phase _phase;
    private float _phaseTime, _buyFlash;
    private int _money, _buySel, _buyLayoutW, _buyLayoutH;
    private BuyEntry _buyFlashEntry;
    private readonly List<BuyEntry> _buyEntries = new();
    private static readonly string[] BuyColumns = { "PISTOLAS", "SUBFUSILES", "FUSILES", "PRECISION", "EQUIPO", "GRANADAS" };
    private const int ArmorPrice = 650, KitPrice = 400;
    private static readonly Box[] VestParts = { new(new Vector3(-0.12f, -0.16f, -0.05f), new Vector3(0.12f, 0.16f, 0.05f), new Color(70, 80, 60)) },
        KitParts = { new(new Vector3(-0.1f, -0.03f, -0.06f), new Vector3(0.1f, 0.03f, 0.06f), new Color(60, 60, 66)) };

    private int _playerTeam => _botCtx.PlayerTeam;
    private bool CanBuy => _defuse && _phase == Phase.Setup;

    private void UpdateDefuse(float dt, KeyboardState keys) => _phaseTime = Math.Max(0f, _phaseTime - dt);

    private void OpenBuy() { BuildBuyEntries(); _buySel = 0; _buyOpen = true; }
    private void CloseBuy() => _buyOpen = false;
    private bool OwnsWeapon(WeaponDef d) => HasWeapon(d);
    private bool GrenadeFull(WeaponDef d) => _weapons.Find(w => w.Def == d)?.Mag >= GrenadeCap;

    private bool Pay(int price, bool can)
    {
        if (!can || _money < price) return false;
        _money -= price;
        return true;
    }

    private void BuyWeapon(WeaponDef d) { if (Pay(d.Price, !HasWeapon(d))) PickWeapon(LootItem.ForWeapon(d, _player.Pos)); }
    private void BuyGrenade(WeaponDef d) { if (Pay(d.Price, !GrenadeFull(d))) AddGrenade(d); }
    private void BuyArmor() { if (Pay(ArmorPrice, _armor < DownMax)) _armor = DownMax; }
    private void BuyKit() { if (Pay(KitPrice, !_kit)) _kit = true; }
}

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
    private enum BrStage { Plane, Fall, Chute, Ground }
    private sealed class BuyEntry
    {
        public string Name; public int Price, Column; public Box[] Parts;
        public Func<bool> Owned, Allowed; public Action Buy; public Rectangle Card, Model;
    }
    private sealed class RangeTarget { public float Down; public void Update(float dt) => Down = Math.Max(0f, Down - dt); }

    private bool _br, _defuse, _range, _buyOpen, _playerActing, _kit, _brMapOpen, _brOver, _brWon, _zoneClosing;
    private Phase _phase;
    private BrStage _brStage = BrStage.Ground;
    private float _phaseTime, _buyFlash, _brJumpY, _planeT = 1f, _planeLen, _zoneR, _zoneToR, _zoneTime;
    private Vector2 _brMin, _brMax, _zoneC, _zoneToC;
    private Vector3 _planeStart, _planeDir, _planePos, _brVel;
    private int _brPlace, _zonePhase, _money, _buySel, _buyLayoutW, _buyLayoutH;
    private Texture2D _brMapTex;
    private BuyEntry _buyFlashEntry;
    private readonly List<BuyEntry> _buyEntries = new();
    private readonly List<RangeTarget> _targets = new();
    private static readonly float[] ZoneSize = { 0.7f, 0.45f, 0.25f, 0.1f };
    private static readonly string[] BuyColumns = { "PISTOLAS", "SUBFUSILES", "FUSILES", "PRECISION", "EQUIPO", "GRANADAS" };
    private const float ChuteMinDrop = 30f;
    private const int ArmorPrice = 650, KitPrice = 400;
    private static readonly Box[] VestParts = { new(new Vector3(-0.12f, -0.16f, -0.05f), new Vector3(0.12f, 0.16f, 0.05f), new Color(70, 80, 60)) },
        KitParts = { new(new Vector3(-0.1f, -0.03f, -0.06f), new Vector3(0.1f, 0.03f, 0.06f), new Color(60, 60, 66)) };

    private int _playerTeam => _botCtx.PlayerTeam;
    private float BrHalf => (_brMax.X - _brMin.X) * 0.5f;
    private bool BrAir => _br && _brStage != BrStage.Ground;
    private bool CanBuy => _defuse && _phase == Phase.Setup;

    private void UpdateDefuse(float dt, KeyboardState keys) => _phaseTime = Math.Max(0f, _phaseTime - dt);
    private void UpdateRange(float dt) => _phaseTime += dt;
    private void UpdateBR(float dt, KeyboardState keys) => _brMapOpen = keys.IsKeyDown(_settings.Key("map"));
    private void UpdateBrPlayerAir(float dt, KeyboardState keys) => _brStage = BrStage.Ground;
    private bool BrFar(Bot b) => Vector3.DistanceSquared(b.Pos, _player.Pos) > 200f * 200f;
    private bool InZone(Vector3 p) => Vector2.Distance(new Vector2(p.X, p.Z), _zoneC) <= _zoneR;
    private static string ClockText(string prefix, float t) => prefix + (int)t / 60 + ":" + ((int)t % 60).ToString("00");

    private int BrAlive()
    {
        int n = _playerDead ? 0 : 1;
        foreach (var b in _bots) if (b.Alive) n++;
        return n;
    }

    private void DrawMatesOnMap(Func<float, float, Vector2> toMap, Action<Vector2, int, Color> dot, int sm, bool big)
    {
        foreach (var b in _bots)
            if (b.Alive && b.Team == _playerTeam) dot(toMap(b.Pos.X, b.Pos.Z), (big ? 3 : 2) * sm, new Color(90, 200, 255));
    }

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

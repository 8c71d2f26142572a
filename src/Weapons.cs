/*
 * Defines the item enums, the gear tables and every weapon definition as static data. Gun builds a
 * firearm's box model from its receiver length, barrel, magazine, stock and scope and fills in its
 * stats. Nade builds a one-box grenade, and the knife and fists are written out in full. All,
 * Grenades and the private Every list group the definitions, and ById looks one up across Every.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

public enum GrenadeKind { None, He, Smoke, Flash, Fire }
public enum AmmoType { None, Light, Rifle, Sniper, Rocket }
public enum LootKind { Weapon, Health, Ammo, Gear }
public enum GearSlot { Helmet, Vest, Pack }

/// <summary>Ammo boxes and the three kit slots (levels 1..3).</summary>
public static class Gear
{
    /// <summary>
    /// The five entries line up with the five AmmoType values in order, so None gets 0, Light and
    /// Rifle 30, Sniper 10 and Rocket 2; AmmoName lines up the same way.
    /// </summary>
    public static readonly int[] AmmoBox = { 0, 30, 30, 10, 2 };
    public static readonly string[] AmmoName = { "MUNICION", "BALAS LIGERAS", "BALAS DE FUSIL", "BALAS DE FRANCOTIRADOR", "COHETES" };
    public static readonly string[] SlotName = { "CASCO", "CHALECO", "MOCHILA" };
    /// <summary>Share of a hit that a helmet or vest of each level takes off.</summary>
    public static readonly float[] Reduction = { 0f, 0.3f, 0.45f, 0.6f };

    /// <summary>
    /// A pack, or any level of 0 or below, yields 1. A helmet gives 40 and a vest 60 times level
    /// plus one, so a level 2 helmet has 120 and a level 3 vest has 240.
    /// </summary>
    public static float Life(GearSlot s, int level) => s == GearSlot.Pack || level <= 0 ? 1f : (s == GearSlot.Helmet ? 40f : 60f) * (1 + level);
}

public class WeaponDef
{
    public string Id, Name;
    public int Price;
    public Box[] Parts;                  // model boxes in hand space, barrel along -Z
    public float Zoom;                   // scope: field of view (and look speed) times this; 0 = no scope
    public bool Automatic, IsGun, Melee;
    public GrenadeKind Grenade;
    public AmmoType Ammo;
    public int MagSize, ReserveAmmo;
    public float Damage, FireInterval, Spread, ReloadTime, Range, Recoil;
    /// <summary>
    /// This defaults to 1 and only the two shotguns set more; Sfx.For picks the shotgun sound
    /// whenever it exceeds 1.
    /// </summary>
    public int Pellets = 1;
}

public static class WeaponDefs
{
    private static readonly Color Black = new(40, 40, 44), Steel = new(96, 100, 108), Wood = new(120, 80, 48), Olive = new(86, 96, 62), Tan = new(178, 150, 104);

    /// <summary>
    /// Stats come first, then the model. len is the receiver's length ahead of the grip, barrel is
    /// the extra length beyond it, and stock adds a box behind the grip.
    /// </summary>
    private static WeaponDef Gun(string id, string name, int price, AmmoType ammo, float dmg, float interval, float spread, int mag, int reserve,
        float reload, float range, float recoil, bool auto, float len, float barrel, bool stock, Color body, float zoom = 0f, int pellets = 1)
    {
        var parts = new List<Box>
        {
            new(new Vector3(-0.02f, -0.02f, -len), new Vector3(0.02f, 0.035f, 0.04f), body),                 // receiver
            new(new Vector3(-0.012f, 0f, -len - barrel), new Vector3(0.012f, 0.022f, -len), Black),          // barrel
            new(new Vector3(-0.016f, -0.11f, -0.01f), new Vector3(0.016f, -0.02f, 0.035f), Black),           // grip
        };
        // The magazine box hangs at 55% of the receiver length and is left off single-round
        // weapons such as the RPG.
        if (mag > 1) parts.Add(new(new Vector3(-0.014f, -0.12f, -len * 0.55f), new Vector3(0.014f, -0.02f, -len * 0.55f + 0.04f), Black));
        if (stock) parts.Add(new(new Vector3(-0.018f, -0.06f, 0.04f), new Vector3(0.018f, 0.03f, 0.26f), body));
        // Whenever zoom is set, a scope sits on top of the receiver between 70% and 20% of its
        // length.
        if (zoom > 0f) parts.Add(new(new Vector3(-0.02f, 0.035f, -len * 0.7f), new Vector3(0.02f, 0.075f, -len * 0.2f), Black));
        // IsGun is always true here, so Weapon.TryFire spends rounds from Mag and StartReload can
        // refill it.
        return new WeaponDef
        {
            Id = id, Name = name, Price = price, Parts = parts.ToArray(), Zoom = zoom, Automatic = auto, IsGun = true, Ammo = ammo,
            MagSize = mag, ReserveAmmo = reserve, Damage = dmg, FireInterval = interval, Spread = spread, ReloadTime = reload,
            Range = range, Recoil = recoil, Pellets = pellets,
        };
    }

    /// <summary>
    /// IsGun stays false and Ammo stays None, so Weapon.TryFire fires without spending Mag and
    /// StartReload returns at once.
    /// </summary>
    private static WeaponDef Nade(string id, string name, int price, GrenadeKind kind, Color c) => new()
    {
        Id = id, Name = name, Price = price, Grenade = kind, MagSize = 1, Range = 30f,
        Parts = new[] { new Box(new Vector3(-0.035f, -0.045f, -0.035f), new Vector3(0.035f, 0.045f, 0.035f), c) },
    };

    /// <summary>
    /// Reading the arguments: 26 damage, 0.18 s between shots, 0.012 spread, 12 rounds with 36 in
    /// reserve, a 1.4 s reload, range 90, recoil 0.03, semi-automatic, a 0.16 receiver and 0.02
    /// barrel, no stock, and a steel body.
    /// </summary>
    public static readonly WeaponDef Pistol = Gun("pistol", "PISTOLA", 200, AmmoType.Light, 26, 0.18f, 0.012f, 12, 36, 1.4f, 90, 0.03f, false, 0.16f, 0.02f, false, Steel);
    public static readonly WeaponDef Glock = Gun("glock", "GLOCK", 200, AmmoType.Light, 24, 0.15f, 0.014f, 20, 60, 1.3f, 80, 0.025f, false, 0.15f, 0.02f, false, Black);
    public static readonly WeaponDef Usp = Gun("usp", "USP", 200, AmmoType.Light, 30, 0.18f, 0.01f, 12, 36, 1.4f, 100, 0.03f, false, 0.17f, 0.06f, false, Black);
    public static readonly WeaponDef Revolver = Gun("revolver", "REVOLVER", 600, AmmoType.Light, 55, 0.5f, 0.01f, 6, 24, 2.2f, 110, 0.08f, false, 0.18f, 0.08f, false, Steel);
    public static readonly WeaponDef Deagle = Gun("deagle", "DEAGLE", 700, AmmoType.Light, 60, 0.4f, 0.012f, 7, 35, 2.0f, 120, 0.09f, false, 0.2f, 0.05f, false, Steel);
    public static readonly WeaponDef Smg = Gun("smg", "SUBFUSIL", 1200, AmmoType.Light, 20, 0.075f, 0.03f, 30, 120, 2.0f, 70, 0.02f, true, 0.3f, 0.06f, true, Black);
    public static readonly WeaponDef Mac10 = Gun("mac10", "MAC-10", 1050, AmmoType.Light, 18, 0.065f, 0.04f, 30, 100, 1.8f, 60, 0.02f, true, 0.22f, 0.04f, false, Steel);
    public static readonly WeaponDef P90 = Gun("p90", "P90", 2350, AmmoType.Light, 21, 0.07f, 0.03f, 50, 100, 2.8f, 75, 0.018f, true, 0.34f, 0.04f, true, Olive);
    /// <summary>
    /// Nine pellets of 14 damage each; the 0f keeps the scope off so that the pellet count can
    /// follow it.
    /// </summary>
    public static readonly WeaponDef Shotgun = Gun("shotgun", "ESCOPETA", 1100, AmmoType.Light, 14, 0.9f, 0.08f, 6, 24, 2.6f, 30, 0.1f, false, 0.45f, 0.2f, true, Wood, 0f, 9);
    public static readonly WeaponDef Xm1014 = Gun("xm1014", "XM1014", 2000, AmmoType.Light, 12, 0.35f, 0.09f, 7, 28, 2.6f, 30, 0.08f, true, 0.45f, 0.18f, true, Black, 0f, 8);
    public static readonly WeaponDef Rifle = Gun("rifle", "FUSIL", 2700, AmmoType.Rifle, 30, 0.1f, 0.018f, 30, 90, 2.4f, 200, 0.03f, true, 0.45f, 0.16f, true, Olive);
    public static readonly WeaponDef Ak47 = Gun("ak47", "AK-47", 2700, AmmoType.Rifle, 34, 0.1f, 0.02f, 30, 90, 2.5f, 200, 0.035f, true, 0.45f, 0.16f, true, Wood);
    public static readonly WeaponDef M4a4 = Gun("m4a4", "M4A4", 3100, AmmoType.Rifle, 31, 0.09f, 0.016f, 30, 90, 2.3f, 200, 0.028f, true, 0.44f, 0.15f, true, Black);
    public static readonly WeaponDef Lmg = Gun("lmg", "AMETRALLADORA", 5200, AmmoType.Rifle, 30, 0.08f, 0.035f, 100, 200, 4.5f, 180, 0.03f, true, 0.55f, 0.2f, true, Olive);
    /// <summary>
    /// Zoom 0.33 cuts the scoped field of view to a third, while the AWP and the sniper use 0.25, a
    /// quarter.
    /// </summary>
    public static readonly WeaponDef Ssg08 = Gun("ssg08", "SSG 08", 1700, AmmoType.Sniper, 88, 1.1f, 0.004f, 10, 30, 3.0f, 400, 0.1f, false, 0.5f, 0.22f, true, Steel, 0.33f);
    public static readonly WeaponDef Awp = Gun("awp", "AWP", 4750, AmmoType.Sniper, 115, 1.5f, 0.002f, 5, 20, 3.6f, 500, 0.14f, false, 0.55f, 0.25f, true, Olive, 0.25f);
    public static readonly WeaponDef Sniper = Gun("sniper", "FRANCOTIRADOR", 4000, AmmoType.Sniper, 100, 1.3f, 0.003f, 5, 20, 3.2f, 500, 0.12f, false, 0.55f, 0.25f, true, Tan, 0.25f);
    /// <summary>
    /// With one round in the magazine and three in reserve, each shot empties it and a 3 s reload
    /// refills it from reserve.
    /// </summary>
    public static readonly WeaponDef Rpg = Gun("rpg", "RPG", 4500, AmmoType.Rocket, 120, 1.5f, 0.005f, 1, 3, 3.0f, 300, 0.15f, false, 0.6f, 0.3f, false, Olive);
    public static readonly WeaponDef Knife = new()
    {
        Id = "knife", Name = "CUCHILLO", Melee = true, Damage = 55, FireInterval = 0.5f, Range = 2f,
        Parts = new[] { new Box(new Vector3(-0.012f, -0.1f, -0.01f), new Vector3(0.012f, 0f, 0.02f), Black), new Box(new Vector3(-0.004f, -0.005f, -0.2f), new Vector3(0.004f, 0.02f, 0f), Steel) },
    };
    /// <summary>
    /// Parts is empty, so the fists add no model boxes.
    /// </summary>
    public static readonly WeaponDef Fists = new() { Id = "fists", Name = "PUNOS", Melee = true, Damage = 25, FireInterval = 0.45f, Range = 1.6f, Parts = Array.Empty<Box>() };
    public static readonly WeaponDef He = Nade("he", "GRANADA", 300, GrenadeKind.He, Olive);
    public static readonly WeaponDef Smoke = Nade("smoke", "HUMO", 300, GrenadeKind.Smoke, new Color(150, 150, 150));
    public static readonly WeaponDef Flash = Nade("flash", "CEGADORA", 200, GrenadeKind.Flash, new Color(200, 200, 190));
    public static readonly WeaponDef Fire = Nade("fire", "INCENDIARIA", 400, GrenadeKind.Fire, new Color(190, 70, 40));

    /// <summary>The guns that random loot rolls.</summary>
    public static readonly WeaponDef[] All = { Pistol, Revolver, Smg, Shotgun, Rifle, Lmg, Sniper };
    public static readonly WeaponDef[] Grenades = { He, Smoke, Flash, Fire };
    /// <summary>
    /// Every definition, melee and grenades included, is listed here so that ById can search it.
    /// </summary>
    private static readonly WeaponDef[] Every = { Pistol, Glock, Usp, Revolver, Deagle, Smg, Mac10, P90, Shotgun, Xm1014, Rifle, Ak47, M4a4, Lmg, Rpg, Ssg08, Awp, Sniper, Knife, Fists, He, Smoke, Flash, Fire };

    /// <summary>
    /// Ids are matched ignoring case, so "AWP" finds Awp, and an unknown id returns null because
    /// Array.Find yields the default.
    /// </summary>
    public static WeaponDef ById(string id) => Array.Find(Every, d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase));
}

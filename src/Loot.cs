/*
 * Models equipped armour and the pickups lying in the world. Kit holds helmet, vest and pack
 * levels, plus helmet and vest durability, and Absorb reduces hits landing on covered zones.
 * LootItem turns LootData records or random rolls into pickups through the ForWeapon, ForAmmo and
 * ForGear factories, and Label formats their on-screen text. Defaults such as durability,
 * reductions and ammo box sizes come from the Gear tables.
 */
using System;
using Microsoft.Xna.Framework;

namespace FpsBase;

public class Kit
{
    public int Helmet, Vest, Pack;     // nivel equipado (0 = ninguno)
    public float HelmetHp, VestHp;
    /// <summary>
    /// Any slot other than Vest or Helmet reads as Pack.
    /// </summary>
    public int Level(GearSlot s) => s == GearSlot.Vest ? Vest : s == GearSlot.Helmet ? Helmet : Pack;
    /// <summary>
    /// Packs have no durability, so their Hp is always 1.
    /// </summary>
    public float Hp(GearSlot s) => s == GearSlot.Vest ? VestHp : s == GearSlot.Helmet ? HelmetHp : 1f;
    /// <summary>
    /// A negative hp means full durability from Gear.Life. Level 0 stores hp as 0, and Pack ignores
    /// hp entirely.
    /// </summary>
    public void Set(GearSlot s, int level, float hp = -1f)
    {
        if (hp < 0) hp = Gear.Life(s, level);
        switch (s)
        {
            case GearSlot.Helmet: Helmet = level; HelmetHp = level > 0 ? hp : 0f; break;
            case GearSlot.Vest: Vest = level; VestHp = level > 0 ? hp : 0f; break;
            default: Pack = level; break;
        }
    }
    public void Clear() { Helmet = Vest = Pack = 0; HelmetHp = VestHp = 0f; }
    public void CopyFrom(Kit k) { Helmet = k.Helmet; Vest = k.Vest; Pack = k.Pack; HelmetHp = k.HelmetHp; VestHp = k.VestHp; }
    /// <summary>Absorbe daño del equipo y devuelve el daño pasado al cuerpo.</summary>
    public float Absorb(int zone, float damage)
    {
        // The helmet wears by the whole damage, but the reduction is worked out first. So the hit
        // that breaks it is still fully reduced. For example, with a reduction of 0.3, 40 damage
        // returns 28.
        if (zone == 0 && Helmet > 0)
        {
            float red = damage * Gear.Reduction[Helmet];
            HelmetHp -= damage;
            if (HelmetHp <= 0f) { Helmet = 0; HelmetHp = 0f; }
            return damage - red;
        }
        // Zone -2 halves both the reduction and the vest wear. For example, with a reduction of
        // 0.4, 40 damage wears 20 and returns 32.
        if ((zone == 1 || zone == -2) && Vest > 0)
        {
            float red = damage * Gear.Reduction[Vest] * (zone == -2 ? 0.5f : 1f);
            VestHp -= damage * (zone == -2 ? 0.5f : 1f);
            if (VestHp <= 0f) { Vest = 0; VestHp = 0f; }
            return damage - red;
        }
        // Other zones, or an empty slot, pass the damage through unchanged.
        return damage;
    }
    /// <summary>Equipo aleatorio (sesgado hacia niveles bajos).</summary>
    public void Randomize(Random rng)
    {
        // Gives level 1 at 50%, level 2 at 35% and level 3 at 15%.
        int Lvl() { double r = rng.NextDouble(); return r < 0.5 ? 1 : r < 0.85 ? 2 : 3; }
        // Each slot is rolled on its own. Set without hp gives full durability.
        Set(GearSlot.Helmet, rng.NextDouble() < 0.55 ? Lvl() : 0);
        Set(GearSlot.Vest, rng.NextDouble() < 0.60 ? Lvl() : 0);
        Set(GearSlot.Pack, rng.NextDouble() < 0.45 ? Lvl() : 0);
    }
}

public class LootItem
{
    private static readonly Random Rng = new();
    public LootKind Kind;
    public WeaponDef Def;                 // si Kind == Weapon
    public Vector3 Pos;
    public float Amount;                  // munición: balas · salud: % restaurado
    public AmmoType Ammo;                 // si Kind == Ammo
    public GearSlot Slot;                 // si Kind == Gear
    public int Level;                     // nivel de equipo (1..3)
    public float Hp;                      // durabilidad actual del equipo
    public bool Taken;
    public bool Dropped = false;      // soltado por un jugador
    public bool NoAuto = false;       // recoger SOLO con la tecla interactuar

    /// <summary>Ítem a partir de datos de loot.</summary>
    public static LootItem FromData(LootData d)
    {
        // Callers must handle null for missing data or fewer than three coordinates.
        if (d == null || d.Pos == null || d.Pos.Length < 3) return null;
        var pos = new Vector3(d.Pos[0], d.Pos[1], d.Pos[2]);
        // A missing Type counts as weapon. Unknown types fall through to the Id lookup below.
        switch ((d.Type ?? "weapon").ToLowerInvariant())
        {
            case "health": return new LootItem { Kind = LootKind.Health, Pos = pos, Amount = d.Amount > 0 ? d.Amount : 40f };
            case "ammo":
                var ammo = ParseAmmo(d.Id);
                // An unrecognised ammo id gives a generic item with Ammo None and a default Amount
                // of 1. Known kinds with no Amount get a full Gear.AmmoBox.
                return ammo == AmmoType.None ? new LootItem { Kind = LootKind.Ammo, Pos = pos, Amount = d.Amount > 0 ? d.Amount : 1f }
                                             : ForAmmo(ammo, d.Amount > 0 ? (int)d.Amount : Gear.AmmoBox[(int)ammo], pos);
            case "helmet": return ForGear(GearSlot.Helmet, LevelOr(d.Amount), pos);
            case "vest": return ForGear(GearSlot.Vest, LevelOr(d.Amount), pos);
            case "backpack": return ForGear(GearSlot.Pack, LevelOr(d.Amount), pos);
            case "gear": return RandomGear(pos);
        }
        // For a weapon, the RPG comes first at 1 in 30. Otherwise the knife comes at 1 in 25, and
        // otherwise a uniform pick from WeaponDefs.All.
        if (string.Equals(d.Id, "random", StringComparison.OrdinalIgnoreCase))
        {
            double r = Rng.NextDouble(); // 22% equipo, 16% munición, 62% arma
            if (r < 0.22) return RandomGear(pos);
            if (r < 0.38) return RandomAmmo(pos);
            return ForWeapon(Rng.Next(30) == 0 ? WeaponDefs.Rpg : Rng.Next(25) == 0 ? WeaponDefs.Knife : WeaponDefs.All[Rng.Next(WeaponDefs.All.Length)], pos);
        }
        // An unknown weapon id yields null.
        var def = WeaponDefs.ById(d.Id);
        return def == null ? null : ForWeapon(def, pos);
    }
    /// <summary>Nivel desde un LootData (Amount); sin nivel → aleatorio.</summary>
    private static int LevelOr(float amount) => amount >= 1f ? Math.Clamp((int)amount, 1, 3) : RandomLevel();
    private static int RandomLevel() { double r = Rng.NextDouble(); return r < 0.5 ? 1 : r < 0.85 ? 2 : 3; }
    public static AmmoType ParseAmmo(string id) => (id ?? "").ToLowerInvariant() switch
    { "light" or "pistol" or "pistola" => AmmoType.Light, "rifle" => AmmoType.Rifle, "sniper" or "francotirador" => AmmoType.Sniper, "rocket" or "cohete" or "rpg" => AmmoType.Rocket, _ => AmmoType.None };
    /// <summary>
    /// Rng.Next(3) yields 0 to 2, cast straight to GearSlot.
    /// </summary>
    public static LootItem RandomGear(Vector3 pos) => ForGear((GearSlot)Rng.Next(3), RandomLevel(), pos);
    public static LootItem RandomAmmo(Vector3 pos)
    {
        double r = Rng.NextDouble();
        // Light at 42%, Rifle at 38%, Sniper at 15% and Rocket at 5%.
        AmmoType t = r < 0.42 ? AmmoType.Light : r < 0.80 ? AmmoType.Rifle : r < 0.95 ? AmmoType.Sniper : AmmoType.Rocket;
        return ForAmmo(t, Gear.AmmoBox[(int)t], pos);
    }
    public static LootItem ForWeapon(WeaponDef def, Vector3 pos) => new() { Kind = LootKind.Weapon, Def = def, Pos = pos };
    public static LootItem ForAmmo(AmmoType t, int count, Vector3 pos) => new() { Kind = LootKind.Ammo, Ammo = t, Amount = count, Pos = pos };
    public static LootItem ForGear(GearSlot slot, int level, Vector3 pos, float hp = -1f) => new() { Kind = LootKind.Gear, Slot = slot, Level = level, Hp = hp < 0 ? Gear.Life(slot, level) : hp, Pos = pos };

    /// <summary>
    /// For helmets and vests the percentage is Hp over full durability, rounded. For example, 45 of
    /// 60 shows 75%.
    /// </summary>
    public string Label() => Kind switch
    {
        LootKind.Weapon => Def.Name,
        LootKind.Health => "BOTIQUIN",
        LootKind.Ammo => Ammo != AmmoType.None ? $"{Gear.AmmoName[(int)Ammo]} X{(int)Amount}" : "MUNICION",
        _ => $"{Gear.SlotName[(int)Slot]} NIVEL {Level}" + (Slot == GearSlot.Pack ? "" : $"  {(int)Math.Round(100f * Hp / Gear.Life(Slot, Level))}%")
    };
}

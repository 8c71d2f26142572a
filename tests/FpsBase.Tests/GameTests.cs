/*
 * Exercises Game1's match logic with no window. Start makes a game, seeds _rng with 3 and starts
 * the seed-7 generated map. Get, Call and Spot reach private members by reflection. Alone empties
 * the bot and vehicle lists, so only bots a test adds through Enemy are in play. Each test then
 * drives one system by calling its update or action directly and checks the resulting fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FpsBase;
using Microsoft.Xna.Framework;
using Xunit;

// MonoGame's native start-up (SDL, OpenAL) is not safe from several threads at once: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Every test's game stays referenced to the end of the run, so no game's finalizer shuts SDL down under the next one.
public static class Games
{
    static readonly List<Game1> Alive = new();
    public static Game1 New() { var g = new Game1(); Alive.Add(g); return g; }
}

// Game1's match without a window: StartGame on a generated map, then its gameplay members called directly.
public class GameTests
{
    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    const float Dt = 1f / 60f;

    /// <summary>
    /// Falls back to a property when no field has the name.
    /// </summary>
    static T Get<T>(Game1 g, string n) => (T)(typeof(Game1).GetField(n, F)?.GetValue(g) ?? typeof(Game1).GetProperty(n, F).GetValue(g));
    static object Call(Game1 g, string n, params object[] a) => typeof(Game1).GetMethod(n, F).Invoke(g, a);
    /// <summary>
    /// Spot calls LandSpot with a centre, two distances and 0 for the fourth argument.
    /// </summary>
    static Vector3 Spot(Game1 g, Vector3 c, float r0, float r1) => (Vector3)Call(g, "LandSpot", c, r0, r1, 0f);

    static Game1 Start()
    {
        var g = Games.New();
        typeof(Game1).GetField("_rng", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(g, new Random(3));   // placements repeat run to run
        Call(g, "StartGame", WorldGen.Generate(new GeneratorData { Biome = "verde", Seed = 7, Size = 500 }, null));
        return g;
    }

    static void Aim(Player p, Vector3 at)
    {
        var d = at - p.EyePosition;
        // Yaw atan2(-x, -z) makes yaw 0 look down -Z; pitch is the rise over the horizontal
        // distance. For example, a point 5 m down -Z and 1 m up gives yaw 0 and pitch atan2(1, 5)
        // ≈ 0.197.
        p.Yaw = MathF.Atan2(-d.X, -d.Z);
        p.Pitch = MathF.Atan2(d.Y, new Vector2(d.X, d.Z).Length());
    }

    // The match's bots and vehicles cleared away; one enemy placed at pos.
    static Bot Enemy(Game1 g, Vector3 pos)
    {
        // Team 1 with a rifle, added to the game's live _bots list so shots and grenades in the
        // tests reach it.
        var b = new Bot(pos, 0f, 1, WeaponDefs.Rifle, 5);
        Get<List<Bot>>(g, "_bots").Add(b);
        return b;
    }

    static Player Alone(Game1 g)
    {
        Get<List<Bot>>(g, "_bots").Clear();
        Get<List<Vehicle>>(g, "_vehicles").Clear();
        return Get<Player>(g, "_player");
    }

    [Fact]
    public void StartGamePutsThePlayerOnLandWithTheLoadoutBotsAndVehicles()
    {
        var g = Start();
        var p = Get<Player>(g, "_player");
        Assert.True((bool)Call(g, "IsLand", p.Pos.X, p.Pos.Z));
        // Ground is sampled from 1 m above the feet, and the player must be within 5 cm of it.
        Assert.InRange(p.Pos.Y - g.GroundAt(p.Pos + Vector3.Up), -0.05f, 0.05f);
        // The loadout is the pistol then fists, and the light-ammo pool holds exactly the pistol's
        // reserve.
        Assert.Equal(new[] { WeaponDefs.Pistol, WeaponDefs.Fists }, g._weapons.Select(w => w.Def));
        Assert.Equal(WeaponDefs.Pistol.ReserveAmmo, g._ammo[(int)AmmoType.Light]);
        Assert.Equal(100f, g._playerHealth);
        var bots = Get<List<Bot>>(g, "_bots");
        Assert.Contains(bots, b => b.Team == 0);
        Assert.Contains(bots, b => b.Team == 1);
        var v = Get<List<Vehicle>>(g, "_vehicles");
        Assert.Single(v.OfType<Jeep>());
        Assert.Single(v.OfType<Tank>());
    }

    [Fact]
    public void AShotKillsABotInTheOpenButNotOneBehindAWall()
    {
        var g = Start();
        var p = Alone(g);
        var open = Enemy(g, Spot(g, p.Pos, 6f, 7f));
        // The AWP shot aimed 1.2 m up kills a bot 6 to 7 m away in one hit and counts one kill.
        Aim(p, open.Pos + Vector3.Up * 1.2f);
        Call(g, "Shoot", WeaponDefs.Awp);
        Assert.False(open.Alive);
        Assert.Equal(1, Get<int>(g, "_kills"));

        var hid = Enemy(g, Spot(g, p.Pos, 6f, 7f));
        var mid = (p.Pos + hid.Pos) * 0.5f;
        var level = Get<Level>(g, "_level");
        // The 2 m-wide box spans from 1 m below to 3 m above the midpoint. Its index goes into the
        // level's Grid as Count - 1, because it was just appended to Boxes.
        level.Boxes.Add(new Box(mid - new Vector3(1f, 1f, 1f), mid + new Vector3(1f, 3f, 1f), Color.Gray));
        level.Grid.Add(level.Boxes.Count - 1);
        Aim(p, hid.Pos + Vector3.Up * 1.2f);
        Call(g, "Shoot", WeaponDefs.Awp);
        Assert.True(hid.Alive);
        // The blocked shot must do no damage at all, not merely fail to kill.
        Assert.Equal(100f, hid.Health);
    }

    [Fact]
    public void AutoPickupTakesHealthOnlyWhenHurtAndAmmoOnlyUpToTheCap()
    {
        var g = Start();
        var kit = new LootItem { Kind = LootKind.Health, Amount = 40f };
        // At full health the 40-point kit is refused. From 80 it is taken, and health stops at 100
        // rather than reaching 120.
        Assert.False(g.TryPickupAuto(kit));
        g._playerHealth = 80f;
        Assert.True(g.TryPickupAuto(kit));
        Assert.Equal(100f, g._playerHealth);

        var box = LootItem.ForAmmo(AmmoType.Light, 100, Vector3.Zero);
        Assert.False(g.TryPickupAuto(box));
        Assert.Equal(g.AmmoCap(AmmoType.Light), g._ammo[(int)AmmoType.Light]);
        // The pool starts at the pistol's reserve, so the box gives cap minus reserve rounds. The
        // rest stays in the box, which is reported not taken.
        Assert.Equal(100 - (g.AmmoCap(AmmoType.Light) - WeaponDefs.Pistol.ReserveAmmo), (int)box.Amount);
        Assert.False(box.Taken);

        var crate = new LootItem { Kind = LootKind.Ammo, Amount = 1f };
        // A crate with no ammo type set fills only the pools of guns carried. With light at 0 it
        // adds one AmmoBox of light rounds, and rifle stays at 0.
        Assert.False(g.TryPickupAuto(crate));          // every pool in use is full
        g._ammo[(int)AmmoType.Light] = 0;
        Assert.True(g.TryPickupAuto(crate));
        Assert.Equal(Gear.AmmoBox[(int)AmmoType.Light], g._ammo[(int)AmmoType.Light]);
        Assert.Equal(0, g._ammo[(int)AmmoType.Rifle]);  // no rifle carried
    }

    [Fact]
    public void PickWeaponStacksGrenadesToTheCapAddsAmmoForAGunHeldAndSwapsTheGunInHandWhenFull()
    {
        var g = Start();
        void Pick(WeaponDef d, bool taken)
        {
            var it = LootItem.ForWeapon(d, Vector3.Zero);
            g.PickWeapon(it);
            Assert.Equal(taken, it.Taken);
        }
        // Two HE grenades are taken and the third refused. Two rifles add one magazine each to
        // rifle ammo.
        Pick(WeaponDefs.He, true);
        Pick(WeaponDefs.He, true);
        Pick(WeaponDefs.He, false);
        Assert.Equal("NO TENES LUGAR PARA MAS GRANADAS", Get<string>(g, "_toast"));
        Pick(WeaponDefs.Rifle, true);
        Pick(WeaponDefs.Rifle, true);
        Assert.Equal(2 * WeaponDefs.Rifle.MagSize, g._ammo[(int)AmmoType.Rifle]);
        Pick(WeaponDefs.Smg, true);
        // With three guns held, picking the sniper drops the SMG in hand into the level as Dropped
        // loot.
        Pick(WeaponDefs.Sniper, true);                  // three guns carried: the SMG in hand goes to the floor
        Assert.Equal(WeaponDefs.Sniper, g._weapons[g._cur].Def);
        Assert.DoesNotContain(g._weapons, w => w.Def == WeaponDefs.Smg);
        Assert.Contains(Get<Level>(g, "_level").Loot, it => it.Dropped && it.Def == WeaponDefs.Smg);
        Pick(WeaponDefs.Knife, true);
        // Guns come first, then the knife, fists and grenade; _cur 3 is the knife just picked.
        Assert.Equal(new[] { WeaponDefs.Pistol, WeaponDefs.Rifle, WeaponDefs.Sniper, WeaponDefs.Knife, WeaponDefs.Fists, WeaponDefs.He },
            g._weapons.Select(w => w.Def));
        Assert.Equal(3, g._cur);
    }

    [Fact]
    public void AGrenadeHurtsWithinItsRadiusOnly()
    {
        var g = Start();
        var p = Alone(g);
        // The blast point is 25 to 30 m from the player. The near bot stands 2.5 to 3 m from it
        // and the far one 10 to 11 m.
        var c = Spot(g, p.Pos, 25f, 30f);
        var near = Enemy(g, Spot(g, c, 2.5f, 3f));
        var far = Enemy(g, Spot(g, c, 10f, 11f));
        // The grenade is thrown with zero velocity 0.3 m above the centre, then given three
        // seconds of grenade updates. Near takes partial damage, while far and the player take
        // none.
        Call(g, "ThrowGrenade", WeaponDefs.He, c + Vector3.Up * 0.3f, Vector3.Zero, null, 0);
        for (int i = 0; i < 180; i++) Call(g, "UpdateGrenades", Dt);
        Assert.InRange(near.Health, 1f, 99f);
        Assert.Equal(100f, far.Health);
        Assert.Equal(100f, g._playerHealth);
    }

    [Fact]
    public void ThePlayerBoardsTheJeepThroughItsDoorAndGetsOutBesideIt()
    {
        var g = Start();
        var p = Get<Player>(g, "_player");
        var jeep = Get<List<Vehicle>>(g, "_vehicles").OfType<Jeep>().Single();
        for (int i = 0; i < 60; i++) Call(g, "UpdateVehicles", Dt);
        var stand = jeep.StandPoint(0);
        // The stand point's height is set to the ground sampled 1.2 m above it.
        stand.Y = g.GroundAt(stand + Vector3.Up * 1.2f);
        p.Pos = stand;
        Aim(p, (Vector3)Call(g, "DoorCenter", jeep, 0));
        // The same VehicleUse(true, false) call boards and then leaves. Two seconds of vehicle
        // updates follow each call.
        Call(g, "VehicleUse", true, false);
        for (int i = 0; i < 120; i++) Call(g, "UpdateVehicles", Dt);
        Assert.True(Get<bool>(g, "Driving"));
        // Seat 0 holds slot 0, the player, and becomes -1 once empty. The eye must be within 1 m
        // of the seat placed by jeep.World.
        Assert.Equal(0, jeep.SeatSlot[0]);
        Assert.True(Vector3.Distance(p.EyePosition, Vector3.Transform(Jeep.SeatLocal(0), jeep.World)) < 1f);

        Call(g, "VehicleUse", true, false);
        for (int i = 0; i < 120; i++) Call(g, "UpdateVehicles", Dt);
        Assert.False(Get<bool>(g, "InVehicle"));
        Assert.Equal(-1, jeep.SeatSlot[0]);
        // Leaving sets the player back within 30 cm of the stand point.
        Assert.True(Vector3.Distance(p.Pos, stand) < 0.3f);
    }

    [Fact]
    public void ALongFallHurtsAndAShortOneDoesNot()
    {
        var g = Start();
        var p = Alone(g);
        var ground = p.Pos;
        // Drop resets health and velocity, lifts the player h metres, and steps physics with no
        // input. FallDamage is called each frame until landing or 300 frames. A 1 m drop costs
        // nothing; 8 m leaves 35 to 60 health.
        float Drop(float h)
        {
            g._playerHealth = 100f;
            p.Pos = ground + Vector3.Up * h;
            p.Vel = Vector3.Zero;
            for (int i = 0; i < 300; i++)
            {
                p.Update(Dt, Vector2.Zero, false, false, false, false, g.NearBoxes(), ground);
                Call(g, "FallDamage");
                if (p.OnGround) break;
            }
            return g._playerHealth;
        }
        Assert.Equal(100f, Drop(1f));
        Assert.InRange(Drop(8f), 35f, 60f);
    }

    [Fact]
    public void LethalDamageDownsThePlayerWhileAMateLivesAndTheMateRevivesThem()
    {
        var g = Start();
        var p = Alone(g);
        var mate = new Bot(Spot(g, p.Pos, 5f, 6f), 0f, 0, WeaponDefs.Rifle, 3);
        Get<List<Bot>>(g, "_bots").Add(mate);
        // 150 damage exceeds full health. With a mate alive the player is downed, and 100 steps of
        // 0.1 s (10 s) see the player revived at 30 health. Once the mate is dead, the same hit
        // kills outright.
        Call(g, "HurtPlayer", 150f, p.Pos, 1);
        Assert.True(g._downed);
        for (int i = 0; i < 100; i++) Call(g, "UpdateDowned", 0.1f);
        Assert.False(g._downed);
        Assert.Equal(30f, g._playerHealth);

        mate.Alive = false;
        Call(g, "HurtPlayer", 150f, p.Pos, 1);
        Assert.True(g._playerDead);
    }

    [Fact]
    public void AMateBotDownedByLethalDamageIsRevivedWithUseAndDiesWithNoMateAlive()
    {
        var g = Start();
        var p = Alone(g);
        var mate = new Bot(p.Pos + Vector3.UnitX, 0f, 0, WeaponDefs.Rifle, 3);
        Get<List<Bot>>(g, "_bots").Add(mate);
        // The lethal hit downs the mate rather than killing it. UpdateRevive with use held returns
        // true each step until the mate is up, within 40 steps of 0.1 s. With _playerDead set, the
        // next lethal hit kills.
        Call(g, "HurtBot", mate, 150f, Vector3.UnitX, mate.Pos, false, 1);
        Assert.True(mate.Alive && mate.Down > 0f);
        for (int i = 0; i < 40 && !mate.Up; i++) Assert.True((bool)Call(g, "UpdateRevive", 0.1f, true));
        Assert.True(mate.Up && mate.Health > 0f);

        g._playerDead = true;
        Call(g, "HurtBot", mate, 150f, Vector3.UnitX, mate.Pos, false, 1);
        Assert.False(mate.Alive);
    }
}

/*
 * Plays defuse rounds with no window, reaching Game1's private fields and methods by reflection.
 * Start makes a game, sets defuse mode and the player's team, and starts a seed-7 map. When live,
 * Start also skips setup with a single update just past SetupTime. Hold steps UpdateDefuse in 0.05
 * s ticks with only the use key down, which planting and defusing need.
 */
using System.Collections.Generic;
using System.Reflection;
using FpsBase;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

// Defuse without a window: a match on a generated map, its rounds driven through UpdateDefuse.
public class DefuseTests
{
    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    static T Get<T>(Game1 g, string n) => (T)typeof(Game1).GetField(n, F).GetValue(g);
    static object Call(Game1 g, string n, params object[] a) => typeof(Game1).GetMethod(n, F).Invoke(g, a);

    static Game1 Start(int team, bool live = true)
    {
        var g = Games.New();
        g._defuse = true; g._defuseTeam = team;
        Call(g, "StartGame", WorldGen.Generate(new GeneratorData { Biome = "verde", Seed = 7, Size = 500 }, null));
        if (live) g.UpdateDefuse(Game1.SetupTime + 0.1f, default);
        return g;
    }

    static void Hold(Game1 g, float t)
    {
        var use = new KeyboardState(Get<Settings>(g, "_settings").Key("use"));
        // Roughly t / 0.05 ticks are run, so PlantTime - 0.3 stops short of planting and a further
        // 0.4 crosses it.
        for (float x = 0; x < t; x += 0.05f) g.UpdateDefuse(0.05f, use);
    }

    [Fact]
    public void BuyingTakesMoneyAndRefusesWhatCannotBeHad()
    {
        var g = Start(0, false);
        // The game is left in setup, where buying is open. From 3000, the Ak47 plus armor leaves
        // 300. At 5000, a second Ak47 is refused because one is held, and team 0 cannot buy the
        // kit, so the money stays. Team 1 starts with 800, and only the first kit is charged.
        Assert.True(g.CanBuy);
        g._money = 3000;
        g.BuyWeapon(WeaponDefs.Ak47);
        g.BuyArmor();
        Assert.Equal(300, g._money);
        Assert.True(g.HasWeapon(WeaponDefs.Ak47));
        g._money = 5000;
        g.BuyWeapon(WeaponDefs.Ak47);
        g.BuyKit();
        Assert.Equal(5000, g._money);
        var d = Start(1, false);
        d.BuyKit();
        d.BuyKit();
        Assert.True(d._kit);
        Assert.Equal(800 - Game1.KitPrice, d._money);
    }

    [Fact]
    public void PlantedBombExplodesWhenItsTimerEnds()
    {
        var g = Start(0);
        Get<Player>(g, "_player").Pos = g._sites[1];
        // The true flag downs one team-0 bot. Holding use for almost PlantTime must leave the bomb
        // unset and that bot where it lay.
        var downed = Get<List<Bot>>(g, "_bots").Find(b => b.Team == 0);
        downed.Damage(999f, 1, Vector3.Zero, true);
        var still = downed.Pos;
        Hold(g, Game1.PlantTime - 0.3f);
        Assert.Equal((false, still), (g._bombSet, downed.Pos));
        Hold(g, 0.4f);
        Assert.True(g._bombSet);
        // Just under BombTime keeps the round live; the next 1.1 s passes it.
        g.UpdateDefuse(Game1.BombTime - 1f, default);
        Assert.Equal(Game1.Phase.Live, g._phase);
        g.UpdateDefuse(1.1f, default);
        Assert.Equal(Game1.Phase.Over, g._phase);
        Assert.Equal("LA BOMBA EXPLOTO", g._why);
    }

    [Fact]
    public void DefuseTakesItsTimeShorterWithTheKit()
    {
        var g = Start(1);
        // With every bot down, nothing else can end the round, and the bomb is planted at the
        // player's feet.
        foreach (var b in Get<List<Bot>>(g, "_bots")) b.Damage(999f, 1, Vector3.Zero);
        g.Plant(Get<Player>(g, "_player").Pos);
        // Holding for 60% of DefuseTime and then a tick without use leaves the round live. With
        // the kit, just over half of DefuseTime of holding ends it with team 1 winning.
        Hold(g, Game1.DefuseTime * 0.6f);
        g.UpdateDefuse(0.01f, default);
        Assert.Equal(Game1.Phase.Live, g._phase);
        g._kit = true;
        Hold(g, Game1.DefuseTime * 0.5f + 0.1f);
        Assert.Equal(Game1.Phase.Over, g._phase);
        Assert.Equal(1, g._winner);
    }

    [Fact]
    public void WipedTeamEndsTheRoundAndPays()
    {
        var g = Start(0);
        int money = g._money;
        foreach (var b in Get<List<Bot>>(g, "_bots").ToArray())
            if (b.Team == 1) Call(g, "HurtBot", b, 999f, Vector3.UnitX, b.Pos, true, 1);
        g.UpdateDefuse(0.05f, default);
        Assert.Equal(Game1.Phase.Over, g._phase);
        Assert.Equal(1, g._score[0]);
        // The expected pay is five kills plus one win, so the other side starts with five bots.
        Assert.Equal(money + 5 * Game1.KillPay + Game1.WinPay, g._money);
    }
}

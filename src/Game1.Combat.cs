/*
 * Runs every kind of harm in the game: shots, rockets and shells, grenades, fire and smoke clouds,
 * blasts, falls, and the player's way from hurt through downed to dead and back. Player and bot
 * shots meet in Trace, which picks the nearest thing hit. ShotRay turns that hit into zone damage
 * through HurtBot or HurtPlayer, or leaves an impact mark. Grenades and rockets live in their own
 * lists, are moved each frame, and end in Explode, FlashAt or a Cloud. HurtPlayer drains gear,
 * then armour, then health; at zero the player goes down if a mate is up, and UpdateDowned and
 * Tend bring the mate over. Die, RespawnPlayer and ResetMatch clear this shared state.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

// Shots, rockets and shells, grenades, blasts, damage and armour, downed, knocked, falls, death, respawn and the match reset.
public partial class Game1
{
    /// <summary>
    /// A short line from A to B; UpdateBullets counts Life down and drops it at zero.
    /// </summary>
    private sealed class Tracer { public Vector3 A, B; public float Life; }
    /// <summary>
    /// Owner is null for the player's rockets. Shell switches gravity (4 against 1.5), blast radius
    /// (8 against 6) and damage (180 against 130). Ignore is a vehicle that Trace skips, and Puff
    /// times the smoke trail.
    /// </summary>
    private sealed class Rocket { public Vector3 Pos, Vel; public Bot Owner; public int Team; public float Life, Puff; public bool Shell; public Vehicle Ignore; }
    /// <summary>
    /// Fuse is set by ThrowGrenade: 2.2 s for HE, 1.6 s for every other kind.
    /// </summary>
    private sealed class Grenade { public Vector3 Pos, Vel; public WeaponDef Def; public Bot Owner; public int Team; public float Fuse; }
    private sealed class Impact { public Vector3 Pos; public Color Color; public float Life; }
    /// <summary>
    /// A smoke or fire cloud that lives until Age reaches Life; a null Owner counts its burns as
    /// the player's.
    /// </summary>
    private sealed class Cloud { public Vector3 Pos; public float Age, Life; public bool Fire; public Bot Owner; public int Team; }

    /// <summary>
    /// SafeFall is the landing speed above which FallDamage starts to hurt.
    /// </summary>
    private const float MaxHealth = 100f, SafeFall = 11f;
    internal float _playerHealth = MaxHealth, _armor;
    internal bool _playerDead, _downed, _knocked;
    private bool _punchLeft, _nadeHold, _nadeLong;
    /// <summary>
    /// _fallVy keeps the last vertical speed seen in the air, so FallDamage can read it on the
    /// frame the player lands.
    /// </summary>
    private float _respawnTimer, _hitMarker, _damageFlash, _daze, _downHp, _downT, _knockT, _reviveT, _fallVy, _nadeHoldBlend;
    /// <summary>
    /// _reviveNear is an index into _bots, or -1 when no downed mate is close.
    /// </summary>
    private int _reviveNear = -1, _kills;
    private Vector3 _deathPos;
    private readonly List<Tracer> _tracers = new();
    private readonly List<Rocket> _rockets = new();
    private readonly List<Grenade> _grenades = new();
    private readonly List<Impact> _impacts = new();
    private readonly List<Cloud> _clouds = new();

    private bool Swimming => _player.Swimming;
    private bool DownSettling => _downed && _downT < DownTune.SettleTime;
    private int PlayerTeam => _botCtx.PlayerTeam;
    private Vector3 PlayerChest => _player.Pos + new Vector3(0f, _player.Height * 0.6f, 0f);
    /// <summary>
    /// 0 is the head (within 0.3 of the top), 2 the legs (below feet + 0.8), 1 the body; feet 0 and
    /// top 1.8 put y 1.6 in zone 0 and y 0.5 in zone 2.
    /// </summary>
    private static int Zone(float y, float feet, float top) => y > top - 0.3f ? 0 : y < feet + 0.8f ? 2 : 1;
    /// <summary>
    /// Head hits double and leg hits take three quarters: 40 becomes 80 in zone 0 and 30 in zone 2.
    /// </summary>
    private static float ZoneDamage(float d, int zone) => d * (zone == 0 ? 2f : zone == 2 ? 0.75f : 1f);

    private void Shoot(WeaponDef def)
    {
        var o = _player.EyePosition;
        var aim = _player.AimForward;
        Sfx.Shot(def, def.Melee ? 0.5f : 1f);
        // Melee flips the punching hand and casts one ray with no tracer, and it skips recoil.
        if (def.Melee) { _punchLeft = !_punchLeft; ShotRay(o, aim, def.Range, def.Damage, null, PlayerTeam, false); return; }
        _player.PunchPitch += def.Recoil;
        _player.PunchYaw += Rand() * def.Recoil * 0.3f;
        // The rocket starts 0.8 ahead of the eye at speed 45 and lives 6 s.
        if (def.Ammo == AmmoType.Rocket) { _rockets.Add(new Rocket { Pos = o + aim * 0.8f, Vel = aim * 45f, Team = PlayerTeam, Life = 6f }); return; }
        // Spread grows 2.5 times in the air and by 0.004 for each unit of horizontal speed, then
        // aiming cuts it to 30%; a spread of 0.02 on the ground at speed 5 gives 0.04, or 0.012
        // while aiming.
        float spread = (def.Spread * (_player.OnGround ? 1f : 2.5f) + 0.004f * new Vector2(_player.Vel.X, _player.Vel.Z).Length()) * (Aiming ? 0.3f : 1f);
        // At least one ray, even when Pellets is zero; each ray is jittered on its own.
        for (int i = 0; i < Math.Max(1, def.Pellets); i++)
            ShotRay(o, Vector3.Normalize(aim + new Vector3(Rand(), Rand(), Rand()) * spread), def.Range, def.Damage, null, PlayerTeam, true);
    }

    // BotContext.Fired: a rocket for the RPG, else one hitscan ray.
    private void BotFired(Bot b, Vector3 dir, float dmg)
    {
        // The shot starts 0.4 ahead of the bot's eye.
        var o = b.Eye + dir * 0.4f;
        PlayAt(Sfx.For(b.Gun), o, 160f, 0.9f);
        // A bot with no gun falls through to hitscan with a range of 100.
        if (b.Gun?.Ammo == AmmoType.Rocket) _rockets.Add(new Rocket { Pos = o, Vel = dir * 45f, Owner = b, Team = b.Team, Life = 6f });
        else ShotRay(o, dir, b.Gun?.Range ?? 100f, dmg, b, b.Team, true);
    }

    // Nearest thing on the ray: the world, a closed door, a vehicle, a soldier (never the shooter; the player only to others). Glass on the way breaks.
    private float Trace(Vector3 o, Vector3 d, float range, Bot shooter, Vehicle skip, out Bot bot, out bool player, out Vehicle veh)
    {
        // Steps run in order, and each only takes a hit closer than the best so far; a bot or the
        // player found later clears veh.
        bot = null; player = false; veh = null;
        // With no world hit, best stays at range, which ShotRay reads as a miss.
        float best = _level.Grid.Cast(o, d, range, out float t) ? t : range;
        var e = o + d * best;
        _level.PropsNear(MathF.Min(o.X, e.X), MathF.Min(o.Z, e.Z), MathF.Max(o.X, e.X), MathF.Max(o.Z, e.Z), _propsNear);
        // Glass is broken but does not stop the ray; other closed, live props cut it short.
        foreach (var pr in _propsNear.ToArray())
            if (pr.Alive && !pr.Open && Raycast.RayAabb(o, d, pr.Min, pr.Max, out t) && t < best)
                if (pr.IsGlass) BreakProp(pr); else best = t;
        foreach (var v in _vehicles)
            if (v != skip && v.RayHit(o, d, out t) && t < best) { best = t; veh = v; }
        foreach (var b in _bots)
            if (b != shooter && b.Alive && Raycast.RayAabb(o, d, b.BodyMin, b.BodyMax, out t) && t < best) { best = t; bot = b; veh = null; }
        NetTrace(o, d, ref best, ref bot, ref veh);
        // The player can only be hit by a bot's ray, and not while dead, in a vehicle or in BrAir.
        if (shooter != null && !_playerDead && !InVehicle && !BrAir
            && Raycast.RayAabb(o, d, _player.Pos - new Vector3(Player.Radius, 0f, Player.Radius), _player.Pos + new Vector3(Player.Radius, _player.Height, Player.Radius), out t) && t < best)
        { best = t; bot = null; veh = null; player = true; }
        return best;
    }

    private void ShotRay(Vector3 o, Vector3 d, float range, float dmg, Bot shooter, int team, bool tracer)
    {
        float t = Trace(o, d, range, shooter, null, out var bot, out bool player, out var veh);
        // Player shots on the range are passed on to RangeHit with the distance they went.
        if (shooter == null && _range) RangeHit(o, d, t);
        var p = o + d * t;
        // The tracer starts 0.7 along the ray, and 0.12 lower for the player's own shots, and
        // shows for 0.07 s.
        if (tracer) _tracers.Add(new Tracer { A = o + d * 0.7f - new Vector3(0f, shooter == null ? 0.12f : 0f, 0f), B = p, Life = 0.07f });
        if (bot != null)
        {
            int z = Zone(p.Y, bot.Pos.Y, bot.BodyMax.Y);
            // A team mate stops the ray but takes no damage.
            if (bot.Team != team) HurtBot(bot, ZoneDamage(dmg, z), d, p, shooter == null, z);
        }
        else if (player)
        {
            int z = Zone(p.Y, _player.Pos.Y, _player.Pos.Y + _player.Height);
            if (team != PlayerTeam) HurtPlayer(ZoneDamage(dmg, z), o, z);
        }
        else if (t < range)
        {
            // Vehicles take 5% of the damage and get a short, bright spark; the world keeps a dark
            // mark for 6 s. A ray that reaches full range leaves nothing.
            if (veh != null) HurtVehicle(veh, dmg * 0.05f);
            _impacts.Add(new Impact { Pos = p - d * 0.02f, Color = veh != null ? new Color(255, 220, 120) : new Color(40, 36, 32), Life = veh != null ? 0.15f : 6f });
        }
    }

    private void HurtBot(Bot b, float dmg, Vector3 dir, Vector3 at, bool byPlayer, int zone)
    {
        // NetHurt handles the hit first; when it returns true, nothing else is done here.
        if (NetHurt(b, dmg, dir, at, byPlayer, zone)) return;
        if (!b.Alive) return;
        // The last argument tells SpillBlood whether this hit will kill.
        SpillBlood(at, dir, dmg, b.Health <= dmg);
        if (byPlayer) { _hitMarker = 0.25f; Sfx.Play(Sfx.Hit, 0.5f); }
        // Damage returning true ends in a kill; the flag passed is true only for the player's team
        // outside _br, while the player is standing or another mate of the player's team is up.
        if (!b.Damage(dmg, zone, dir * 2f, b.Team == PlayerTeam && !_br && (!_playerDead && !_downed || _bots.Exists(o => o.Up && o != b && o.Team == PlayerTeam)))) return;
        // Only the player's kills of enemies count toward _kills.
        if (byPlayer && b.Team != PlayerTeam) _kills++;
        Feed((byPlayer ? "TU > " : "> ") + BotName(b));
    }

    // Through kit and armour (zone -1, a fall or fire, goes straight through); at zero downed while a mate lives, else dead.
    private void HurtPlayer(float dmg, Vector3 from, int zone)
    {
        if (_playerDead || dmg <= 0f) return;
        if (zone >= 0)
        {
            // Gear absorbs first, then armour takes up to half of what is left: 40 against 10
            // armour costs all 10 and leaves 30; against 50 armour it takes 20 and leaves 20.
            dmg = _gear.Absorb(zone, dmg);
            float a = MathF.Min(_armor, dmg * 0.5f);
            _armor -= a; dmg -= a;
            SpillBlood(PlayerChest, PlayerChest - from, dmg);
        }
        _damageFlash = 0.35f;
        Sfx.Play(Sfx.Hurt, 0.6f);
        // While downed, damage drains _downHp instead, and reaching zero kills.
        if (_downed) { if ((_downHp -= dmg) <= 0f) Die(); return; }
        if ((_playerHealth -= dmg) > 0f) return;
        _playerHealth = 0f;
        // With no chance of a revive (in _br, or no mate up) the player dies at once.
        if (_br || !_bots.Exists(b => b.Up && b.Team == PlayerTeam)) { Die(); return; }
        if (InVehicle) LeaveVehicleNow();
        // Going down gives 100 down-health, which UpdateDowned bleeds away.
        _downed = true; _downHp = MaxHealth; _downT = _reviveT = 0f;
        CancelGrenadeHold();
        _ads = _zoom = false;
    }

    private void Die()
    {
        // The vehicle is left before the flags are cleared and the body is placed.
        if (InVehicle) LeaveVehicleNow();
        _playerDead = true; _downed = _knocked = _invOpen = _ads = _zoom = false;
        _playerHealth = 0f; _respawnTimer = 5f;
        _deathPos = _player.Pos;
        CancelGrenadeHold();
        // EnsureBody runs first because the ragdoll reads _tpBody.Look.
        EnsureBody();
        _corpses.Add(new Ragdoll(_player.Pos, _player.Yaw, _tpBody.Look, _gear, _player.Vel));
        Feed("> TU");
    }

    // Back at the team's spawn with the map's loadout (reserve in the pools; in defuse on the gun) and the fists.
    private void RespawnPlayer()
    {
        _player.Pos = LandSpot(_teamSpawn[PlayerTeam], 1f, 10f, 0f);
        _player.Vel = Vector3.Zero; _player.Yaw = _level.SpawnYaw; _player.Pitch = 0f;
        _playerDead = _downed = _knocked = false;
        _playerHealth = MaxHealth; _armor = 0f;
        // Gear, armour, ammo pools and weapons all go; the loadout below is the only kit that
        // returns.
        _gear.Clear();
        Array.Clear(_ammo);
        _weapons.Clear();
        _cur = 0; _swapT = 0f; _resW = null;
        foreach (var id in _map.Loadout)
        {
            var def = WeaponDefs.ById(id);
            // Unknown ids and weapons already held are skipped; a grenade goes on only when
            // AddGrenade returns true.
            if (def == null || def.Grenade != GrenadeKind.None && !AddGrenade(def) || HasWeapon(def)) continue;
            var w = NewWeapon(def);
            _weapons.Insert(InsertIndexFor(def), w);
            // In defuse the reserve sits on the weapon; otherwise it goes into the shared pool for
            // that ammo type.
            if (_defuse) w.Reserve = def.ReserveAmmo; else AddAmmo(def.Ammo, def.ReserveAmmo);
        }
        // Fists are added after the loadout on every respawn.
        _weapons.Insert(InsertIndexFor(WeaponDefs.Fists), NewWeapon(WeaponDefs.Fists));
    }

    // Called by StartGame once the level, player, bots and vehicles exist.
    private void ResetMatch()
    {
        _tracers.Clear(); _rockets.Clear(); _grenades.Clear(); _impacts.Clear(); _clouds.Clear(); _smokes.Clear(); _corpses.Clear();
        _debris.Clear(); _feed.Clear(); _noAutoLoot.Clear(); _vehDamage.Clear(); _stepFrom.Clear(); _botCtx.Smokes.Clear();
        ClearBlood();
        _vehState = VehState.None; _veh = _aimVeh = null; _vehSeat = -1; _tpBody = null;
        _tankOut = _tankZoom = _invOpen = _buyOpen = _thirdPerson = _nadeHold = false;
        _kills = 0; _money = 800; _phase = Phase.Setup;
        _phaseTime = _daze = _hitMarker = _damageFlash = _fallVy = _landDip = _aimBlend = _tpBlend = _sprintLock = _fireBuffer = _toastTime = 0f;
        // RespawnPlayer runs last, once every list and flag above is clear.
        RespawnPlayer();
    }

    // Downed (you or a mate bot): bleeding out, while the nearest mate comes over and kneels by you until you are up.
    private void UpdateDowned(float dt)
    {
        // Downed bots of the player's team are tended by the nearest mate and stand again with 30
        // health; this runs even while the player is dead.
        foreach (var b in _bots) if (b.Down > 0f && b.Team == PlayerTeam && Tend(b.Pos, ref b.Revive, dt)) { b.Down = 0f; b.Health = 30f; }
        if (!_downed || _playerDead) return;
        _downT += dt;
        // Bleeding takes 4 a second, so 100 down-health lasts 25 s if nothing else hits.
        if ((_downHp -= dt * 4f) <= 0f) { Die(); return; }
        if (!Tend(_player.Pos, ref _reviveT, dt)) return;
        _downed = false;
        _playerHealth = 30f;
        Toast("TE LEVANTARON");
    }

    // The nearest mate on its feet within 30 m runs to `at` and kneels there; true once it has knelt for 3 s (t).
    private bool Tend(Vector3 at, ref float t, float dt)
    {
        Bot mate = null;
        // Only mates within 30 m are searched.
        float best = 30f;
        foreach (var b in _bots)
            if (b.Up && b.Team == PlayerTeam && Vector3.Distance(b.Pos, at) < best) { best = Vector3.Distance(b.Pos, at); mate = b; }
        if (mate == null) return false;
        var to = at - mate.Pos; to.Y = 0f;
        mate.Yaw = MathF.Atan2(-to.X, -to.Z);
        if (best > 1f)
        {
            // The mate moves at most RunSpeed·dt a frame and stops 1 m short; it keeps its place
            // when no ground is found there.
            var p = mate.Pos + Vector3.Normalize(to) * MathF.Min(best - 1f, Bot.RunSpeed * dt);
            float g = _nav.GroundHeight(p.X, p.Z, mate.Pos.Y + NavGrid.StepUp);
            if (!float.IsNegativeInfinity(g)) mate.Pos = new Vector3(p.X, g, p.Z);
        }
        // Beyond 1.2 m the progress restarts, so the 3 s count only builds while the mate is right
        // by the target.
        if (best > 1.2f) { t = 0f; return false; }
        mate.ActionAmount = 1f;
        return (t += dt) >= 3f;
    }

    // Holding USE by the nearest downed mate bot (within 1.5 m) for 3 s revives it; true while reviving.
    private bool UpdateRevive(float dt, bool use)
    {
        _reviveNear = -1;
        // Returning here without resetting _reviveT leaves that timer to Tend while the player is
        // downed.
        if (_downed || _playerDead) return false;
        float best = 1.5f;
        for (int i = 0; i < _bots.Count; i++)
            if (_bots[i].Down > 0f && _bots[i].Team == PlayerTeam && Vector3.Distance(_bots[i].Pos, _player.Pos) < best) { best = Vector3.Distance(_bots[i].Pos, _player.Pos); _reviveNear = i; }
        // Letting go of USE, or having no mate within 1.5 m, starts the count again.
        if (_reviveNear < 0 || !use) { _reviveT = 0f; return false; }
        if ((_reviveT += dt) < 3f) return true;
        _bots[_reviveNear].Down = _reviveT = 0f; _bots[_reviveNear].Health = 30f;
        Toast("COMPANERO REVIVIDO");
        return true;
    }

    private void Knock(Vector3 push)
    {
        // A knock already under way, death or a vehicle ignores the push.
        if (_knocked || _playerDead || InVehicle) return;
        _knocked = true; _knockT = 0f;
        _player.Vel += push;
        CancelGrenadeHold();
        _ads = _zoom = false;
    }

    private void UpdatePlayerKnock(float dt)
    {
        // While knocked the player gets no input and only moves from the push and gravity.
        _player.Update(dt, Vector2.Zero, false, false, false, true, NearBoxes(), _level.SpawnPoint);
        // The knock ends once 2.2 s have passed and the player is on the ground; the prone toggle
        // is dropped with it.
        if ((_knockT += dt) >= 2.2f && _player.OnGround) _knocked = _proneToggle = false;
    }

    // Landing faster than a safe fall hurts; called after each move.
    private void FallDamage()
    {
        // In the air, vertical speed is kept; swimming or climbing sets it to zero, so no fall
        // damage follows.
        if (!_player.OnGround || _player.Swimming || _player.Climbing) { _fallVy = _player.Swimming || _player.Climbing ? 0f : _player.Vel.Y; return; }
        _landSpeed = -_fallVy;
        // Landing at 15 costs (15 − 11)·9 = 36; zone -1 goes past gear and armour.
        if (_landSpeed > SafeFall) HurtPlayer((_landSpeed - SafeFall) * 9f, _player.Pos, -1);
        _fallVy = 0f;
    }

    private void UpdateSwimming(float dt)
    {
        if (!Swimming) return;
        _ads = _zoom = false;
        CancelGrenadeHold();
        // Swimming also stops any reload of the current weapon.
        _weapons[_cur].CancelReload();
    }

    private void CancelGrenadeHold() => _nadeHold = false;
    /// <summary>
    /// The blend moves toward 1 while holding and toward 0 otherwise, with a step of dt·5.
    /// </summary>
    private void UpdateNadeHoldBlend(float dt) => _nadeHoldBlend = Toward(_nadeHoldBlend, _nadeHold ? 1f : 0f, dt * 5f);

    // Fire held pulls the pin for a long throw, right button turns it short (or back) while held; release throws. Right button alone lobs short.
    private void UpdateGrenadeHold(Weapon w, float dt, bool pressedFire, bool shooting, bool pressedRmb, bool canFire)
    {
        // Losing the right to fire drops the hold; fire starts a long hold, and the right button
        // alone throws short at once.
        if (!canFire) CancelGrenadeHold();
        else if (!_nadeHold) { if (pressedFire) _nadeHold = _nadeLong = true; else if (pressedRmb) ThrowHeld(w, false); }
        else if (pressedRmb) _nadeLong = !_nadeLong;
        else if (!shooting) ThrowHeld(w, _nadeLong);
    }

    private void ThrowHeld(Weapon w, bool far)
    {
        _nadeHold = false;
        // The hold ends even when the mag is empty or TryFire refuses.
        if (w.Mag <= 0 || !w.TryFire()) return;
        w.Mag--;
        var d = _player.AimForward;
        // A long throw goes 17 forward and 2.5 up, a short one 7 and 1.5, and both add half the
        // player's velocity.
        ThrowGrenade(w.Def, _player.EyePosition + d * 0.4f, d * (far ? 17f : 7f) + Vector3.Up * (far ? 2.5f : 1.5f) + _player.Vel * 0.5f, null, PlayerTeam);
        Sfx.Play(Sfx.Throw, 0.6f);
    }

    private void ThrowGrenade(WeaponDef def, Vector3 from, Vector3 vel, Bot owner, int team)
        => _grenades.Add(new Grenade { Pos = from, Vel = vel, Def = def, Owner = owner, Team = team, Fuse = def.Grenade == GrenadeKind.He ? 2.2f : 1.6f });

    // BotContext.Throw: a lob timed to land on the target.
    private void BotThrow(Bot b, GrenadeKind k, Vector3 target)
    {
        // Flight time is distance/14, clamped to 0.6–1.6 s. The 6·time upward speed makes up for
        // the 0.5·12·time² drop from UpdateGrenades' gravity of 12, so the grenade reaches the
        // target's height at that time; 14 m gives 1 s.
        float time = MathHelper.Clamp(Vector3.Distance(b.Eye, target) / 14f, 0.6f, 1.6f);
        // Grenades is indexed by kind minus one.
        ThrowGrenade(WeaponDefs.Grenades[(int)k - 1], b.Eye, (target - b.Eye) / time + Vector3.Up * (6f * time), b, b.Team);
    }

    private void UpdateGrenades(float dt)
    {
        for (int i = _grenades.Count - 1; i >= 0; i--)
        {
            var g = _grenades[i];
            g.Vel.Y -= 12f * dt;
            var step = g.Vel * dt;
            float len = step.Length();
            // The cast covers this step plus 0.05 of margin.
            if (len > 1e-5f && _level.Grid.Cast(g.Pos, step / len, len + 0.05f, out float t))
            {
                // The grenade stops 0.05 short of the surface and bounces off it, keeping 35% of
                // its speed.
                g.Pos += step / len * MathF.Max(0f, t - 0.05f);
                g.Vel = Vector3.Reflect(g.Vel, SurfaceNormal(g.Pos + step / len * 0.05f, step / len)) * 0.35f;
            }
            else g.Pos += step;
            if ((g.Fuse -= dt) > 0f) continue;
            _grenades.RemoveAt(i);
            var k = g.Def.Grenade;
            // HE blasts at radius 7 for 110 and does not knock boxes.
            if (k == GrenadeKind.He) Explode(g.Pos, 7f, 110f, g.Owner, g.Team, false);
            else if (k == GrenadeKind.Flash) FlashAt(g.Pos);
            else _clouds.Add(new Cloud { Pos = g.Pos, Life = k == GrenadeKind.Fire ? 7f : 15f, Fire = k == GrenadeKind.Fire, Owner = g.Owner, Team = g.Team });
        }
        // smoke hides from the bots, fire burns who stands in it
        _botCtx.Smokes.Clear();
        for (int i = _clouds.Count - 1; i >= 0; i--)
        {
            var c = _clouds[i];
            if ((c.Age += dt) >= c.Life) { _clouds.RemoveAt(i); continue; }
            // The radius grows over the first 1.5 s and shrinks over the last 2 s; smoke at age
            // 0.75 has radius 2.5, and so does smoke at age 14 of 15.
            float r = (c.Fire ? FireRadius : 5f) * MathF.Min(1f, c.Age / 1.5f) * MathF.Min(1f, (c.Life - c.Age) * 0.5f);
            if (!c.Fire)
            {
                // Bots see each smoke cloud as a sphere raised by half its radius, with the radius
                // in W.
                _botCtx.Smokes.Add(new Vector4(c.Pos + Vector3.Up * r * 0.5f, r));
                // About 12 puffs a second.
                if (_rng.NextDouble() < dt * 12) AddSmoke(c.Pos + new Vector3(Rand(), Rand() * 0.5f + 0.5f, Rand()) * r, new Vector3(Rand(), 0.3f, Rand()) * 0.3f, 3f, r * 0.5f);
                continue;
            }
            // Fire burns 14 a second within r and 1.5 vertically, past gear and armour.
            if (Vector3.Distance(_player.Pos, c.Pos) < r && MathF.Abs(_player.Pos.Y - c.Pos.Y) < 1.5f) HurtPlayer(14f * dt, c.Pos, -1);
            foreach (var b in _bots)
                if (b.Alive && b.Team != c.Team && Vector3.Distance(b.Pos, c.Pos) < r) HurtBot(b, 14f * dt, Vector3.Up, b.Pos + Vector3.Up, c.Owner == null, 2);
        }
    }

    private bool Clear(Vector3 a, Vector3 b)
    {
        float len = Vector3.Distance(a, b);
        // The last 0.1 is left out, so a surface right at b does not block; points under 0.1 apart
        // are always clear.
        return len < 0.1f || !_level.Grid.Cast(a, (b - a) / len, len - 0.1f, out _);
    }

    // Hurts soldiers (not through walls) and vehicles in the radius, falling off with distance; knocks the player down when close;
    // breaks glass; a rocket or shell also knocks out the box it hit.
    private void Explode(Vector3 p, float radius, float dmg, Bot owner, int team, bool knockBox)
    {
        PlayAt(Sfx.Explosion, p, 300f, 1f);
        var c = p + Vector3.Up * 0.3f;
        _impacts.Add(new Impact { Pos = c, Color = new Color(255, 190, 80), Life = 0.25f });
        for (int i = 0; i < 14; i++) AddSmoke(c + new Vector3(Rand(), Rand(), Rand()) * 0.8f, new Vector3(Rand(), 1f + Rand(), Rand()) * 2f, 2.5f, 0.5f + 0.3f * Rand());
        // When the knocked box changes the level, collision is rebuilt.
        if (knockBox && _level.KnockAt(p, 0.3f) >= 0) RebuildCollision();
        _level.PropsNear(p.X - radius, p.Z - radius, p.X + radius, p.Z + radius, _propsNear);
        foreach (var pr in _propsNear.ToArray())
            if (pr.Alive && pr.IsGlass && Vector3.Distance((pr.Min + pr.Max) * 0.5f, p) < radius * 0.6f) BreakProp(pr);
        foreach (var v in _vehicles)
        {
            float d = Vector3.Distance(v.Center, c);
            // Vehicles feel the blast 2 further out, at double damage: radius 6 and 130 damage
            // give 260·(1 − 4/8) = 130 at 4 m.
            if (d < radius + 2f) HurtVehicle(v, dmg * 2f * (1f - d / (radius + 2f)));
        }
        // With zero damage, as in a member's copy of the bomb, only sight, sound and vehicles are
        // touched.
        if (dmg <= 0f || _netMatch?.Bodies.ContainsValue(owner) == true) return;   // another machine's blast: it judges the soldiers
        foreach (var b in AllBots)
        {
            var at = b.Pos + Vector3.Up * 0.9f;
            float d = Vector3.Distance(at, c);
            // Soldiers behind a wall are spared, and the owner is hurt by its own blast: 110 at
            // 3.5 m in radius 7 costs 55.
            if (b.Alive && d < radius && (b.Team != team || b == owner) && Clear(c, at)) HurtBot(b, dmg * (1f - d / radius), at - c, at, owner == null && team == PlayerTeam, 1);
        }
        float dp = Vector3.Distance(PlayerChest, c);
        // A player in a vehicle is not hurt by the blast.
        if (InVehicle || dp >= radius || !Clear(c, PlayerChest)) return;
        HurtPlayer(dmg * (1f - dp / radius), c, 1);
        // Within half the radius the player is knocked: 6 away from the blast and 3 up.
        if (dp < radius * 0.5f) Knock(Vector3.Normalize(PlayerChest - c) * 6f + Vector3.Up * 3f);
    }

    private void FlashAt(Vector3 p)
    {
        PlayAt(Sfx.Explosion, p, 200f, 0.6f);
        _impacts.Add(new Impact { Pos = p, Color = Color.White, Life = 0.2f });
        var eye = _player.EyePosition;
        float d = Vector3.Distance(eye, p);
        // Flashes only reach a living player within 30 m with a clear line.
        if (_playerDead || d > 30f || !Clear(p, eye)) return;
        float facing = MathF.Max(0f, Vector3.Dot(_player.AimForward, (p - eye) / MathF.Max(d, 0.01f)));
        // Looking straight at a flash 15 m away dazes for 4·1·0.5 = 2 s, and facing away for 0.5
        // s; a stronger daze already running is kept.
        _daze = MathF.Max(_daze, 4f * (0.25f + 0.75f * facing) * (1f - d / 30f));
    }

    /// <summary>
    /// Daze wears off at 1 a second.
    /// </summary>
    private void UpdateDaze(float dt) => _daze = MathF.Max(0f, _daze - dt);

    private void UpdateRockets(float dt)
    {
        for (int i = _rockets.Count - 1; i >= 0; i--)
        {
            var r = _rockets[i];
            r.Vel.Y -= (r.Shell ? 4f : 1.5f) * dt;
            var step = r.Vel * dt;
            float len = step.Length();
            var d = step / len;
            if ((r.Puff -= dt) <= 0f) { r.Puff = 0.03f; AddSmoke(r.Pos, -d + new Vector3(Rand(), Rand(), Rand()) * 0.3f, 1.2f, 0.15f); }
            // Each frame the rocket's own step is traced, skipping its owner and its Ignore
            // vehicle.
            float t = Trace(r.Pos, d, len, r.Owner, r.Ignore, out _, out _, out _);
            // It flies on while nothing is hit and Life remains; running out of Life blows it up
            // in the air.
            if (t >= len && (r.Life -= dt) > 0f) { r.Pos += step; continue; }
            _rockets.RemoveAt(i);
            // The blast goes off 0.05 before the hit point and knocks boxes.
            Explode(r.Pos + d * MathF.Max(0f, t - 0.05f), r.Shell ? 8f : 6f, r.Shell ? 180f : 130f, r.Owner, r.Team, true);
        }
    }

    // Tracers, smoke puffs and the kill feed age.
    private void UpdateBullets(float dt)
    {
        _tracers.RemoveAll(t => (t.Life -= dt) <= 0f);
        _feed.RemoveAll(f => (f.Life -= dt) <= 0f);
        _smokes.RemoveAll(s => (s.Age += dt) >= s.Life);
        // Smoke slows by a factor of exp(-2·dt) each frame.
        foreach (var s in _smokes) { s.Pos += s.Vel * dt; s.Vel *= MathF.Exp(-2f * dt); }
    }
}

/*
 * Builds one effect per game sound in the static constructor and plays them either flat through
 * Play and Shot, or placed in the world through PlayAt. If building throws
 * NoAudioHardwareException, All and any sound not yet built stay null, and Play, Shot and PlayAt
 * do nothing for a null sound. For and ShotPitch choose a weapon's effect and pitch, Ears turns
 * source and listener positions into pan and gain, and PlayAt draws instances from a per-effect
 * pool that WarmPool3D can fill ahead of time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace FpsBase;

/// <summary>Los sonidos. Sus datos son marcadores en blanco (silencio de la duración de cada uno);
/// la reproducción, el volumen, el tono, el paneo y la caída con la distancia son reales.
/// Sin placa de sonido (NoAudioHardwareException al crearlos) quedan en null y no suenan.</summary>
public static class Sfx
{
    public static readonly SoundEffect Jump, DryFire, CarOpen, Explosion, Buy, Step, Reload, Hit, Hurt,
        Pistol, Smg, Rifle, Shotgun, SniperShot, Rocket, Swing, Throw;
    private static readonly SoundEffect[] All;
    private const int PoolSize = 6;
    /// <summary>
    /// Each effect gets PoolSize instances, created on its first PlayAt or by WarmPool3D; _steal
    /// counts round-robin reuse when every instance is busy.
    /// </summary>
    private static readonly Dictionary<SoundEffect, SoundEffectInstance[]> _pool = new();
    private static int _steal;
    private static readonly Random _rng = new();

    static Sfx()
    {
        try
        {
            All = new[]
            {
                Jump = Blank(0.2f), DryFire = Blank(0.08f), CarOpen = Blank(0.5f), Explosion = Blank(1.6f), Buy = Blank(0.25f),
                Step = Blank(0.12f), Reload = Blank(0.6f), Hit = Blank(0.1f), Hurt = Blank(0.3f), Pistol = Blank(0.3f), Smg = Blank(0.2f), Rifle = Blank(0.35f), Shotgun = Blank(0.6f),
                SniperShot = Blank(0.9f), Rocket = Blank(1f), Swing = Blank(0.2f), Throw = Blank(0.25f),
            };
        }
        catch (NoAudioHardwareException) { }
    }

    /// <summary>
    /// The buffer is zeroed 16-bit mono PCM at 22050 Hz, two bytes per sample: 0.2 s gives 4410
    /// samples, which is 8820 bytes.
    /// </summary>
    private static SoundEffect Blank(float seconds) => new(new byte[(int)(22050 * seconds) * 2], 22050, AudioChannels.Mono);

    public static void Play(SoundEffect sound, float volume = 1f, float pitch = 0f, float pan = 0f)
        => sound?.Play(Math.Clamp(volume, 0f, 1f), Math.Clamp(pitch, -1f, 1f), Math.Clamp(pan, -1f, 1f));

    /// <summary>
    /// Checks run in order: melee, then grenade, then more than one pellet, then ammo type. The
    /// XM1014 has 8 pellets, so it gets Shotgun even though its ammo is Light, and a Light
    /// automatic such as the MAC-10 gets Smg.
    /// </summary>
    public static SoundEffect For(WeaponDef def) =>
        def.Melee ? Swing : def.Grenade != GrenadeKind.None ? Throw : def.Pellets > 1 ? Shotgun : def.Ammo switch
        {
            AmmoType.Rocket => Rocket,
            AmmoType.Sniper => SniperShot,
            AmmoType.Rifle => Rifle,
            _ => def.Automatic ? Smg : Pistol,
        };

    /// <summary>
    /// Heavier hits sound lower. The AWP's 115 damage gives (30-115)/120 = -0.71, which clamps to
    /// -0.5, and the MAC-10's 18 gives +0.1. Up to ±0.04 of random jitter is added after that.
    /// </summary>
    private static float ShotPitch(WeaponDef def) => Math.Clamp((30f - def.Damage) / 120f, -0.5f, 0.3f) + (float)(_rng.NextDouble() - 0.5) * 0.08f;

    public static void Shot(WeaponDef def, float volume) => Play(For(def), volume, ShotPitch(def));

    // Paneo (-1..1 según right) y en gain la caída: 1 encima, 0 desde range
    public static float Ears(Vector3 src, Vector3 ear, Vector3 right, float range, out float gain)
    {
        var d = src - ear;
        float dist = d.Length();
        // Falloff is squared: 10 units away with range 40 gives (1 - 0.25)^2 = 0.5625.
        gain = MathF.Max(0f, 1f - dist / range);
        gain *= gain;
        // Under half a unit the pan is forced to 0, which also keeps the division by dist away
        // from zero. Otherwise the pan is the dot of the unit direction with right, clamped and
        // scaled to at most ±0.8.
        return dist < 0.5f ? 0f : Math.Clamp(Vector3.Dot(d / dist, right), -1f, 1f) * 0.8f;
    }

    public static void PlayAt(SoundEffect sound, Vector3 src, Vector3 ear, Vector3 right, float range, float volume, float pitch = 0f)
    {
        float pan = Ears(src, ear, right, range, out float gain);
        if (sound == null || gain * volume < 0.01f) return;
        var pool = Pool(sound);
        // A stopped instance is preferred; when all six are busy, one is taken in round-robin
        // order.
        var inst = Array.Find(pool, i => i.State == SoundState.Stopped) ?? pool[_steal++ % PoolSize];
        inst.Stop();
        inst.Volume = Math.Min(gain * volume, 1f);
        inst.Pitch = Math.Clamp(pitch, -1f, 1f);
        inst.Pan = pan;
        try { inst.Play(); }
        catch (InstancePlayLimitException) { }
    }

    private static SoundEffectInstance[] Pool(SoundEffect sound)
    {
        if (!_pool.TryGetValue(sound, out var pool))
        {
            _pool[sound] = pool = new SoundEffectInstance[PoolSize];
            for (int i = 0; i < PoolSize; i++) pool[i] = sound.CreateInstance();
        }
        return pool;
    }

    public static void WarmPool3D()
    {
        if (All != null) foreach (var s in All) Pool(s);
    }
}

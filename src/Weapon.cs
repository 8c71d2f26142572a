using System;

namespace FpsBase;

// A weapon in the hand: its def, the rounds in the magazine and in reserve, fire rate, reload and the kick of a shot.
public class Weapon
{
    public readonly WeaponDef Def;
    public int Mag, Reserve;
    public bool Reloading;
    /// <summary>1 on a shot, falling to 0 over the shot's cycle (at most 0.6 s).</summary>
    public float Kick;
    private float _cool, _reload;

    public Weapon(WeaponDef def)
    {
        Def = def;
        Mag = def.MagSize;
        Reserve = def.ReserveAmmo;
    }

    public void Update(float dt)
    {
        if (_cool > 0) _cool -= dt;
        if (Kick > 0) Kick = MathF.Max(0f, Kick - dt / Math.Clamp(Def.FireInterval, 0.15f, 0.6f));
        if (Reloading && (_reload -= dt) <= 0)
        {
            int n = Math.Min(Def.MagSize - Mag, Reserve);
            Mag += n;
            Reserve -= n;
            Reloading = false;
        }
    }

    /// <summary>Fires when the last shot's interval has passed, not reloading, and (for guns) a round is in the magazine.</summary>
    public bool TryFire()
    {
        if (_cool > 0 || Reloading || (Def.IsGun && Mag <= 0)) return false;
        if (Def.IsGun) Mag--;
        _cool += Def.FireInterval;
        Kick = 1f;
        return true;
    }

    public void StartReload()
    {
        if (Reloading || !Def.IsGun || Mag >= Def.MagSize || Reserve <= 0) return;
        Reloading = true;
        _reload = Def.ReloadTime;
    }

    public void CancelReload()
    {
        Reloading = false;
        _reload = 0;
    }
}

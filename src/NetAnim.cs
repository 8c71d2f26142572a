/*
 * Plain data holder with no methods: pose blend amounts, state flags, worn kit, look and
 * held-weapon values for a remote soldier, with starting values set only by field initializers.
 */
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>Everything remote soldiers need to draw a rig + held weapon.</summary>
public sealed class NetAnim
{
	public float BodyYaw, AimPitch, Run, Aim, Ads, HoldAim, Crouch, Prone, Guard, Swing, NadeReady, Reload, SwapK, ClimbHand, Vault, ActionAmount, ChuteOpen, Daze;
	public int Action;
	public bool InAir, NadeLong, TubeEmpty;
	public float VelY, Roll;
	public Vector3 ClimbLedge;
	// ── On-body kit (synced) ──
	public int Helmet, Vest, Pack;
	public CharacterLook Look;
	public int SeatIdx, SeatK255;
	public int Rise255;
	public int KnockStage;
	public int Swim;
	public bool Downed, HangOver;
	public Vector3 KnockImpulse;
	/// <summary>
	/// Seed, HeldSlot, VehId and HangT start at -1 rather than zero.
	/// </summary>
	public int Seed = -1;
	public int ReloadShells = 4;
	public int HeldSlot = -1;
	public bool ReloadPump = true;
	public float SinceShot = 99f;
	public float Tilt = 0.2f;
	/// <summary>
	/// Allocated with four slots up front, so indexes 0 to 3 need no null check on the array
	/// itself.
	/// </summary>
	public WeaponDef[] Back = new WeaponDef[4];
	public int VehId = -1;
	public float DownHP = 1f;
	public float HangT = -1f;
}

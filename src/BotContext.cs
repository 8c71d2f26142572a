/*
 * Bundles level geometry, player state, the bot list, active effects and callback delegates into
 * one object of public fields that outside code fills and reads.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FpsBase;

/// <summary>The host-owned knobs handed to bot-AI hooks.</summary>
public class BotContext
{
	/// <summary>
	/// Fields without an initializer, including every delegate and Rng, stay null until assigned.
	/// </summary>
	public NavGrid Nav;
	public List<Box> Boxes, Doors;
	public BoxGrid Grid;
	public List<Box> LevelBoxes;
	public Func<Vector3, Vector3, float, bool> DoorsBlock;
	public Vector3 PlayerPos, PlayerVel;
	public float PlayerEye = 1.65f;
	public bool PlayerAlive, PlayerCrouch;
	public int PlayerTeam;
	public List<Bot> Bots;
	/// <summary>
	/// Smokes and Ragdolls start as empty lists, so they can be read before anything is added.
	/// </summary>
	public List<Vector4> Smokes = new();
	public List<Ragdoll> Ragdolls = new();
	public Action<Bot> Respawning;
	public bool Respawn = true;
	public Random Rng;
	public Action<Bot, GrenadeKind, Vector3> Throw;
	public Action<Bot, Vector3, float> Fired;
}

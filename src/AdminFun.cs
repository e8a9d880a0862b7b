/*
 * Scales the local player's jump force and body size by admin-set percentages, and adds moon
 * gravity, auto-bouncing and boosted knockback, all only while AdminNetworkAccess.Allowed is true.
 * Slider values live in static fields. SetPercent clamps them and, for size, calls UpdateSize at
 * once, which records the player's scale before changing it so RestoreSize can put it back.
 * Motion, jump and hit hooks go through JumpForce, AfterMotion, BodyDimension and
 * PrepareCreatureHit, which re-check the local player before acting. Reset returns both sliders to
 * 100 and clears the bounce and scale state.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace ValheimAdminTool;

internal static class AdminFun
{
	internal const int MinimumPercent = 25;

	private static int jumpPercent = 100;
	private static int sizePercent = 100;
	/// <summary>
	/// Both reflection lookups run once, during static initialization. If either method is missing,
	/// the exception surfaces the first time the class is initialized.
	/// </summary>
	private static readonly Func<Character, bool> InSwimDepth = (Func<Character, bool>)(typeof(Character)
		.GetMethod("InLiquidSwimDepth", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)
		?? throw new MissingMethodException(nameof(Character), "InLiquidSwimDepth"))
		.CreateDelegate(typeof(Func<Character, bool>));
	private static readonly Func<Character, bool> TakeInput = (Func<Character, bool>)(typeof(Character)
		.GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)
		?? throw new MissingMethodException(nameof(Character), "TakeInput"))
		.CreateDelegate(typeof(Func<Character, bool>));
	/// <summary>
	/// Bounce state: the player whose landings are tracked, and whether that player was off the
	/// ground on the previous AfterMotion call.
	/// </summary>
	private static Player bouncePlayer;
	private static bool airborne;
	/// <summary>
	/// Size state: the transform that was scaled, its scale before scaling, the scale written to
	/// it, and the factor BodyDimension multiplies by.
	/// </summary>
	private static Transform scaledPlayer;
	private static Vector3 originalScale;
	private static Vector3 appliedScale;
	private static float appliedFactor = 1f;

	internal static int MaximumPercent(AdminFunSlider slider) => slider == AdminFunSlider.SuperJump ? 500 : 300;
	/// <summary>
	/// Every slider reads as 100 (no change) while access is off, so stored percents only take
	/// effect while access is allowed.
	/// </summary>
	internal static int GetPercent(AdminFunSlider slider) => AdminNetworkAccess.Allowed ? slider switch {
		AdminFunSlider.Size => sizePercent,
		AdminFunSlider.SuperJump => jumpPercent,
		_ => 100
	} : 100;

	internal static void SetPercent(AdminFunSlider slider, int value)
	{
		if (!AdminNetworkAccess.Allowed) return;
		// Clamping examples: SuperJump 800 becomes 500, Size 10 becomes 25, and Size 250 stays
		// 250.
		int clamped = Math.Max(MinimumPercent, Math.Min(MaximumPercent(slider), value));
		switch (slider)
		{
			case AdminFunSlider.SuperJump:
				jumpPercent = clamped;
				break;
			case AdminFunSlider.Size:
				sizePercent = clamped;
				UpdateSize();
				break;
		}
	}

	private static bool IsLocal(Character character)
		=> AdminNetworkAccess.Allowed
		   && character != null && character == Player.m_localPlayer && character.IsOwner() && !character.IsDead();

	private static bool CanMove(Character character)
		=> IsLocal(character) && !character.IsAttached() && !character.IsDebugFlying() && !character.InIntro()
		   && !character.IsTeleporting() && !InSwimDepth(character) && GrapplingPoint.m_localGrappler == null;

	/// <summary>
	/// For example, a force of 8 at 250% returns 20.
	/// </summary>
	internal static float JumpForce(float force, Character character)
		=> !CanMove(character) || jumpPercent == 100 ? force : force * (GetPercent(AdminFunSlider.SuperJump) / 100f);

	internal static void AfterMotion(Character character)
	{
		if (character == null || character != Player.m_localPlayer) return;
		if (!CanMove(character)) { ResetBounce(); return; }
		Rigidbody body = character.GetComponent<Rigidbody>();
		if (body == null || body.isKinematic) { ResetBounce(); return; }
		// This adds 0.8 of gravity upward, which leaves a net 20% of Physics.gravity on a body
		// that uses Unity gravity.
		if (AdminActions.MoonGravity && body.useGravity) body.AddForce(-Physics.gravity * 0.8f, ForceMode.Acceleration);
		Player player = Player.m_localPlayer;
		if (!AdminActions.BouncyMode || !Application.isFocused || Hud.instance == null || !TakeInput(player)) { ResetBounce(); return; }
		// Switching to a new player clears airborne, so a stale flag cannot trigger a jump.
		if (bouncePlayer != player) { bouncePlayer = player; airborne = false; }
		bool grounded = player.IsOnGround();
		// The player jumps on the first grounded frame after being airborne, which keeps them
		// bouncing continuously.
		if (airborne && grounded) player.Jump(false);
		airborne = !grounded;
	}

	internal static void ResetBounce() { bouncePlayer = null; airborne = false; }

	internal static void UpdateSize()
	{
		Player player = Player.m_localPlayer;
		Transform target = player != null && IsLocal(player) && CanScaleAttachment(player) && !player.InCutscene() && !player.IsTeleporting()
			? player.transform : null;
		int percent = GetPercent(AdminFunSlider.Size);
		// The old target is restored when the target changes or the size returns to 100, so a
		// previous transform never keeps a scale.
		if (target != scaledPlayer || percent == 100) RestoreSize();
		if (target == null || percent == 100) return;
		// The original scale is captured only when nothing is scaled, so scales do not compound.
		// For example, 150% and then 200% of (1,1,1) gives (2,2,2), not (3,3,3).
		if (scaledPlayer == null) { scaledPlayer = target; originalScale = target.localScale; }
		appliedFactor = percent / 100f;
		appliedScale = originalScale * appliedFactor;
		target.localScale = appliedScale;
	}

	private static bool CanScaleAttachment(Player player)
	{
		if (!player.IsAttached()) return true;
		// While attached, scaling is allowed only on a chair whose own attach point holds the
		// player and that is not on a ship.
		if (player.IsAttachedToShip() || player.IsRiding() || player.InBed()) return false;
		Transform point = player.GetAttachPoint();
		Chair chair = point != null ? point.GetComponentInParent<Chair>() : null;
		return chair != null && chair.m_attachPoint == point && !chair.m_inShip;
	}

	internal static float BodyDimension(float value, Character character)
		=> IsLocal(character) && scaledPlayer != null && character.transform == scaledPlayer ? value * appliedFactor : value;

	internal static void RestoreSize()
	{
		// The scale is restored only if it still equals what was applied, so a scale changed
		// elsewhere is left alone. The state is cleared either way.
		if (scaledPlayer != null && scaledPlayer.localScale == appliedScale) scaledPlayer.localScale = originalScale;
		scaledPlayer = null;
		appliedFactor = 1f;
	}

	internal static void PrepareCreatureHit(Character target, ref HitData hit)
	{
		// This applies only to living non-player creatures with a BaseAI.
		if ((!AdminActions.SuperKnockback && !AdminActions.PartyHits) || hit == null || target == null || target is Player || target.GetBaseAI() == null || target.IsDead()) return;
		Player player = Player.m_localPlayer;
		if (player == null || !IsLocal(player) || hit.GetAttacker() != player || hit.m_damage.GetTotalDamage() <= 0f) return;
		if (AdminActions.SuperKnockback && hit.m_pushForce > 0f && !float.IsInfinity(hit.m_pushForce))
		{
			// The boost goes on a clone that is reassigned through ref, so the caller's original
			// HitData object is not modified. The push becomes 12x, capped at 1000 but never below
			// the original: 50 becomes 600, 100 becomes 1000, and 2000 stays 2000.
			HitData boosted = hit.Clone();
			boosted.m_pushForce = Math.Max(hit.m_pushForce, Math.Min(1000f, hit.m_pushForce * 12f));
			hit = boosted;
		}
		if (AdminActions.PartyHits) AdminPartyHits.Burst(hit.m_point);
	}

	internal static void Reset() { jumpPercent = sizePercent = 100; ResetBounce(); RestoreSize(); }
}

internal enum AdminFunSlider { SuperJump, Size }

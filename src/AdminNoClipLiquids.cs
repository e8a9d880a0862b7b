/*
 * Keeps characters in admin noclip out of water and tar. Detach purges the player from the
 * in-water lists of every liquid surface and water volume, active or not. It then clears the
 * player's liquid counts, levels and cached depth. Harmony prefixes stop trigger entry for noclip
 * characters and force their liquid level down. On exit, the original runs for the detached local
 * player only while a volume still lists them.
 */
namespace ValheimAdminTool {
  using System;
  using System.Collections.Generic;
  using HarmonyLib;
  using UnityEngine;

  internal static class AdminNoClipLiquids {
    private static readonly AccessTools.FieldRef<LiquidSurface, List<IWaterInteractable>> TarMembers =
      AccessTools.FieldRefAccess<LiquidSurface, List<IWaterInteractable>>("m_inWater");
    private static readonly AccessTools.FieldRef<WaterVolume, List<IWaterInteractable>> WaterMembers =
      AccessTools.FieldRefAccess<WaterVolume, List<IWaterInteractable>>("m_inWater");
    private static readonly AccessTools.FieldRef<Character, int[]> LiquidCounts =
      AccessTools.FieldRefAccess<Character, int[]>("m_liquids");
    private static readonly AccessTools.FieldRef<Character, float> CachedDepth =
      AccessTools.FieldRefAccess<Character, float>("m_cashedInLiquidDepth");
    /// <summary>
    /// The player last passed to Detach; Exit uses it to recognise that player.
    /// </summary>
    private static Player? detachedPlayer;

    internal static void Detach (Player player) {
      detachedPlayer = player;
      foreach (var surface in UnityEngine.Object.FindObjectsByType<LiquidSurface>(FindObjectsInactive.Include,
        FindObjectsSortMode.None)) TarMembers(surface).RemoveAll(member => ReferenceEquals(member, player));
      foreach (var volume in UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsInactive.Include,
        FindObjectsSortMode.None)) WaterMembers(volume).RemoveAll(member => ReferenceEquals(member, player));
      // Clears every liquid counter in place; the array itself is kept.
      Array.Clear(LiquidCounts(player), 0, LiquidCounts(player).Length);
      // The same -10000 level the SetLiquidLevel prefix forces, so the level set here is not
      // raised again.
      player.SetLiquidLevel(-10000f, LiquidType.Water, null);
      player.SetLiquidLevel(-10000f, LiquidType.Tar, null);
      CachedDepth(player) = 0f;
    }

    /// <summary>
    /// A null collider gives null. Otherwise the attached rigidbody's Character is preferred, and
    /// the parent chain is searched only when there is no rigidbody.
    /// </summary>
    internal static Character? CharacterFor (Collider collider) => collider == null ? null
      : collider.attachedRigidbody != null ? collider.attachedRigidbody.GetComponent<Character>()
      : collider.GetComponentInParent<Character>();

    internal static bool Enter (Collider collider) {
      var character = CharacterFor(collider);
      // Returning false makes Harmony skip the original OnTriggerEnter, so a noclip character is
      // never added to a volume.
      return character == null || !AdminActions.NoClipActiveFor(character);
    }

    internal static bool Exit (Component surface, Collider collider) {
      var character = CharacterFor(collider);
      // Any collider other than the detached local player lets the original exit run unchanged.
      if (character == null || !ReferenceEquals(character, Player.m_localPlayer) || !ReferenceEquals(character, detachedPlayer)) return true;
      // The original exit runs only if the player is still listed, so a volume Detach already
      // emptied is left alone.
      return surface is LiquidSurface tar ? TarMembers(tar).Contains(character)
        : WaterMembers((WaterVolume)surface).Contains(character);
    }
  }

  [HarmonyPatch]
  internal static class AdminNoClipLiquidEnterPatch {
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods () {
      yield return AccessTools.Method(typeof(LiquidSurface), "OnTriggerEnter");
      yield return AccessTools.Method(typeof(WaterVolume), "OnTriggerEnter");
    }
    /// <summary>
    /// __0 is the trigger method's first argument, the collider.
    /// </summary>
    private static bool Prefix (Collider __0) => AdminNoClipLiquids.Enter(__0);
  }

  [HarmonyPatch]
  internal static class AdminNoClipLiquidExitPatch {
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods () {
      yield return AccessTools.Method(typeof(LiquidSurface), "OnTriggerExit");
      yield return AccessTools.Method(typeof(WaterVolume), "OnTriggerExit");
    }
    private static bool Prefix (Component __instance, Collider __0) => AdminNoClipLiquids.Exit(__instance, __0);
  }

  [HarmonyPatch(typeof(Character), nameof(Character.SetLiquidLevel))]
  internal static class AdminNoClipLiquidLevelPatch {
    private static void Prefix (Character __instance, ref float level) {
      // Overwrites the level before the original runs, whatever liquid or volume asked.
      if (AdminActions.NoClipActiveFor(__instance)) level = -10000f;
    }
  }
}

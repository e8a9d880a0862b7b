namespace ValheimAdminTool {
  using System;
  using Protocol;
  using UnityEngine;

  internal static class AdminPickup {
    internal static int? SelectedRadius { get; private set; }

    internal static void SetRadius (int? radius) {
      if (!AdminNetworkAccess.ServerTools) return;
      // Clamped to 1 to 10; example: 0 becomes 1, 25 becomes 10, null clears the override.
      SelectedRadius = radius.HasValue ? Math.Max(1, Math.Min(10, radius.Value)) : null;
    }

    internal static void Reset () => SelectedRadius = null;

    // Radius affects only the local interaction query; other players keep their
    // own radius and server legality remains unchanged.
    internal static float Range (float original, Player player) =>
      AdminNetworkAccess.ServerTools && SelectedRadius.HasValue && player != null &&
        ReferenceEquals(player, Player.m_localPlayer) && player.IsOwner()
        ? SelectedRadius.Value : original;
  }
}

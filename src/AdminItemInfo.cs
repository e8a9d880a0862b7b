/*
 * Holds the display data for one item prefab and keeps its quality values in range.
 */
using System;
using UnityEngine;

namespace ValheimAdminTool
{
    internal sealed class AdminItemInfo
    {
        public AdminItemInfo(string prefabName, string displayName, AdminItemCategory category, Sprite icon, int maxQuality = 1)
        {
            PrefabName = prefabName;
            DisplayName = displayName;
            Category = category;
            Icon = icon;
            // Values below 1 become 1, so MaxQuality is always at least 1.
            MaxQuality = Math.Max(1, maxQuality);
        }

        public string PrefabName { get; private set; }
        public string DisplayName { get; private set; }
        public AdminItemCategory Category { get; private set; }
        public Sprite Icon { get; private set; }
        public int MaxQuality { get; private set; }
        /// <summary>
        /// Clamps into 1..MaxQuality; with MaxQuality 4, a quality of 0 gives 1 and 7 gives 4.
        /// </summary>
        public int ClampQuality(int quality) { return Math.Max(1, Math.Min(MaxQuality, quality)); }
    }

    internal enum AdminItemCategory { Ammo, Weapons, Bows, Armor, Shields, Tools, Food, Materials, Trophies, Accessories, Other }
}

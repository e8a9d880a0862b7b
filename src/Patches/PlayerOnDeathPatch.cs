using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace ValheimAdminTool.Patches
{
    [HarmonyPatch(typeof(Player), "OnDeath", new Type[] { })]
    internal static class PlayerOnDeathPatch
    {
        private static List<ItemDrop.ItemData> items;
        private static List<Player.Food> foods;
        private static List<StatusEffect> effects;
        private static List<(Skills.Skill Skill, float Level, float Accumulator)> skills;

        /// <summary>
        /// Before the local player's death takes them, each enabled toggle sets its part aside. The
        /// inventory is emptied, so the game makes no tombstone.
        /// </summary>
        internal static void Prefix(Player __instance)
        {
            ClearSnapshots();
            if (__instance != Player.m_localPlayer) return;
            if (AdminActions.DisableItemLoss)
            {
                items = __instance.GetInventory().GetAllItems().ToList();
                __instance.GetInventory().RemoveAll();
            }
            if (AdminActions.DisableFoodLoss) foods = __instance.GetFoods().ToList();
            if (AdminActions.DisableStatusLoss) effects = __instance.GetSEMan().GetStatusEffects().ToList();
            if (AdminActions.DisableSkillLoss)
                skills = __instance.GetSkills().GetSkillList().Select(skill => (skill, skill.m_level, skill.m_accumulator)).ToList();
        }

        /// <summary>
        /// Gives back what the prefix set aside, in the same slots and at the same levels.
        /// </summary>
        internal static void Postfix(Player __instance)
        {
            if (items != null)
            {
                __instance.GetInventory().GetAllItems().AddRange(items);
                __instance.GetInventory().Changed();
            }
            if (foods != null)
            {
                __instance.GetFoods().AddRange(foods);
                __instance.UpdateFood(0f, true);
            }
            if (effects != null) __instance.GetSEMan().GetStatusEffects().AddRange(effects);
            skills?.ForEach(saved => { saved.Skill.m_level = saved.Level; saved.Skill.m_accumulator = saved.Accumulator; });
            ClearSnapshots();
        }

        internal static void ClearSnapshots()
        {
            items = null;
            foods = null;
            effects = null;
            skills = null;
        }
    }
}

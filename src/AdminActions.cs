/*
 * Holds the actions behind an in-game admin panel: cheat toggles, one-shot quick actions, skill
 * setters, creature and item spawning, and requests forwarded to AdminToolRpcs. Most toggles only
 * store a requested flag, and a getter ANDs it with AdminNetworkAccess.Allowed, so losing access
 * turns the effect off when read without erasing the request. Toggles that change the game's own
 * state (god, debug, fly, noclip, free cam, ghost, no build cost) also set an owned flag, and
 * ResetActiveCheats uses those flags to undo only what this class switched on. CreateCheatCommands
 * pairs each action with an id, label, group and state reader. Non-public skill members are
 * reached through Harmony's AccessTools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;
using ValheimAdminTool.Protocol;
using ValheimAdminTool.Patches;

namespace ValheimAdminTool;

internal static class AdminActions
{
    /// <summary>
    /// Cached once, when the type initializes, as a handle to Skills.GetSkill(SkillType).
    /// AccessTools finds it whatever its visibility. GetSkill below invokes it for both reading and
    /// writing a skill level.
    /// </summary>
    private static readonly MethodInfo GetSkillMethod = AccessTools.Method(
        typeof(Skills),
        "GetSkill",
        new[] { typeof(Skills.SkillType) });

    /// <summary>
    /// Invoked by SetSkill only when the skills object has its skill-cap flag set. It receives the
    /// skill type that was just changed.
    /// </summary>
    private static readonly MethodInfo RebalanceSkillsMethod = AccessTools.Method(
        typeof(Skills),
        "RebalanceSkills",
        new[] { typeof(Skills.SkillType) });

    /// <summary>
    /// Looked up by name alone, with no parameter list. SpawnCreature invokes it with no arguments
    /// on the spawned object's Tameable.
    /// </summary>
    private static readonly MethodInfo TameMethod = AccessTools.Method(
        typeof(Tameable),
        "Tame");

    /// <summary>
    /// FieldRef delegates return the field by reference. An assignment such as SkillLevelRef(skill)
    /// = x therefore writes straight into the instance's field, while a plain call reads it.
    /// </summary>
    private static readonly AccessTools.FieldRef<Skills.Skill, float> SkillLevelRef =
        AccessTools.FieldRefAccess<Skills.Skill, float>("m_level");
    private static readonly AccessTools.FieldRef<Skills.Skill, float> SkillAccumulatorRef =
        AccessTools.FieldRefAccess<Skills.Skill, float>("m_accumulator");
    /// <summary>
    /// Only read here. SetSkill checks it to decide whether to invoke RebalanceSkills.
    /// </summary>
    private static readonly AccessTools.FieldRef<Skills, bool> UseSkillCapRef =
        AccessTools.FieldRefAccess<Skills, bool>("m_useSkillCap");
    /// <summary>
    /// Used only by OnGiveOneHourRestedClicked, which swaps the comfort level around a single
    /// AddStatusEffect call.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, int> ComfortLevelRef =
        AccessTools.FieldRefAccess<Player, int>("m_comfortLevel");

    /// <summary>
    /// Found with both public and non-public static binding flags. If the field is missing, the
    /// static initializer throws MissingFieldException. That surfaces as a
    /// TypeInitializationException on the first use of AdminActions, so the whole class fails at
    /// once rather than later inside OnDebugModeToggled.
    /// </summary>
    private static readonly FieldInfo DevCommandsField = typeof(Terminal).GetField(
            "m_cheat",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
        ?? throw new MissingFieldException(nameof(Terminal), "m_cheat");

    /// <summary>
    /// Maps each collider on the local player to the enabled state it had just before NoClip
    /// switched it off. RestoreColliders writes those states back and empties the map. A destroyed
    /// collider stays as a key until the map is cleared; it then compares equal to null and is
    /// skipped.
    /// </summary>
    private static readonly Dictionary<Collider, bool> SavedNoClipColliderStates = new();

    /// <summary>
    /// The requested fields hold what the user asked for. Each getter ANDs its field with
    /// AdminNetworkAccess.Allowed, so while access is denied the effect reads false. The field
    /// keeps its value, so the effect reads true again once access returns, unless
    /// ResetActiveCheats has cleared it in between.
    /// </summary>
    private static bool requestedInstantCrafting;
    private static bool requestedUnlimitedStamina;
    private static bool requestedUnlimitedEitr;
    private static bool requestedNoCarryLimit;
    private static bool requestedBuildEverywhere;
    private static bool requestedNoStructuralDamage;
    private static bool requestedDisableItemLoss;
    private static bool requestedDisableFoodLoss;
    private static bool requestedDisableStatusLoss;
    private static bool requestedDisableSkillLoss;
    private static bool requestedEnableWindInBack;
    private static bool requestedEnableShipSpeedHack;
    /// <summary>
    /// Each owned field means this class itself switched that native mode on. ResetActiveCheats
    /// turns a mode off only when its owned flag is set. ownedFlyMode and ownedNoBuildCost can also
    /// be set by TrackNativeDebugFly and TrackNativeDebugBuild.
    /// </summary>
    private static bool ownedGodMode;
    private static bool ownedDebugMode;
    private static bool ownedFlyMode;
    private static bool ownedNoClipMode;
    private static bool ownedFreeCamMode;
    private static bool ownedGhostMode;
    private static bool ownedNoBuildCost;
    /// <summary>
    /// Narrower than ownedDebugMode. It is set only when OnDebugModeToggled found Terminal.m_cheat
    /// false and set it true, so disabling debug mode clears m_cheat only in that case.
    /// </summary>
    private static bool ownedDevCommands;

    /// <summary>
    /// Later flags follow the same gated-getter pattern. Each also has its own Reset method, and
    /// ResetActiveCheats calls those Reset methods.
    /// </summary>
    private static bool requestedDisableDurabilityLoss;
    private static bool requestedDisableFoodDegradation;
    private static bool requestedForgeAlwaysSucceed;
    private static bool requestedMoonGravity;
    private static bool requestedSuperKnockback;
    private static bool requestedBouncyMode;
    private static bool requestedPartyHits;
    private static bool requestedInfiniteJumps;
    private static bool requestedMapTeleport;
    private static bool requestedUnrestrictedPortals;

    /// <summary>
    /// True only while access is allowed and the request stands. A false gate hides the request
    /// without clearing it.
    /// </summary>
    internal static bool InstantCrafting => AdminNetworkAccess.Allowed && requestedInstantCrafting;

    /// <summary>
    /// Enabling is refused while access is not allowed, but disabling always goes through, so an
    /// effect can still be switched off after access is lost. Every On...Toggled handler in this
    /// class starts with this same check.
    /// </summary>
    public static void OnInstantCraftingToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedInstantCrafting = enabled;
    }

    /// <summary>
    /// Clears the request with no access check. ResetActiveCheats calls it.
    /// </summary>
    internal static void ResetInstantCrafting()
    {
        requestedInstantCrafting = false;
    }

    /// <summary>
    /// The private setter ANDs with Allowed too, so a request made without access is stored as
    /// false rather than held for later. The handler's early return already refuses that case, so
    /// this is a second check. The same holds for each of the properties below.
    /// </summary>
    internal static bool UnlimitedStamina
    {
        get => AdminNetworkAccess.Allowed && requestedUnlimitedStamina;
        private set => requestedUnlimitedStamina = value && AdminNetworkAccess.Allowed;
    }

    internal static bool UnlimitedEitr
    {
        get => AdminNetworkAccess.Allowed && requestedUnlimitedEitr;
        private set => requestedUnlimitedEitr = value && AdminNetworkAccess.Allowed;
    }

    internal static bool NoCarryLimit
    {
        get => AdminNetworkAccess.Allowed && requestedNoCarryLimit;
        private set => requestedNoCarryLimit = value && AdminNetworkAccess.Allowed;
    }

    internal static bool BuildEverywhere
    {
        get => AdminNetworkAccess.Allowed && requestedBuildEverywhere;
        private set => requestedBuildEverywhere = value && AdminNetworkAccess.Allowed;
    }

    internal static bool NoStructuralDamage
    {
        get => AdminNetworkAccess.Allowed && requestedNoStructuralDamage;
        private set => requestedNoStructuralDamage = value && AdminNetworkAccess.Allowed;
    }

    internal static bool DisableItemLoss
    {
        get => AdminNetworkAccess.Allowed && requestedDisableItemLoss;
        private set => requestedDisableItemLoss = value && AdminNetworkAccess.Allowed;
    }

    internal static bool DisableFoodLoss
    {
        get => AdminNetworkAccess.Allowed && requestedDisableFoodLoss;
        private set => requestedDisableFoodLoss = value && AdminNetworkAccess.Allowed;
    }

    internal static bool DisableStatusLoss
    {
        get => AdminNetworkAccess.Allowed && requestedDisableStatusLoss;
        private set => requestedDisableStatusLoss = value && AdminNetworkAccess.Allowed;
    }

    internal static bool DisableSkillLoss
    {
        get => AdminNetworkAccess.Allowed && requestedDisableSkillLoss;
        private set => requestedDisableSkillLoss = value && AdminNetworkAccess.Allowed;
    }

    internal static bool EnableWindInBack
    {
        get => AdminNetworkAccess.Allowed && requestedEnableWindInBack;
        private set => requestedEnableWindInBack = value && AdminNetworkAccess.Allowed;
    }

    internal static bool EnableShipSpeedHack
    {
        get => AdminNetworkAccess.Allowed && requestedEnableShipSpeedHack;
        private set => requestedEnableShipSpeedHack = value && AdminNetworkAccess.Allowed;
    }

    /// <summary>
    /// NoClip counts only for the local player, and only where IsOwner() is true. Any other
    /// character gets false even while NoClip is owned.
    /// </summary>
    internal static bool NoClipActiveFor(Character character) =>
        ownedNoClipMode &&
        AdminNetworkAccess.Allowed &&
        character == Player.m_localPlayer &&
        character.IsOwner();

    /// <summary>
    /// Turns everything off in three steps. First it resets helper modules and the simple request
    /// flags through their Reset methods. Then, for each native mode whose owned flag is set, it
    /// calls that mode's own handler with false; disabling is never blocked by the access gate.
    /// Last, it clears the remaining request flags, restores saved colliders, restores ship forces
    /// and clears death snapshots.
    /// </summary>
    internal static void ResetActiveCheats()
    {
        AdminWardOverride.Reset();
        ResetMapTeleport();
        ResetUnrestrictedPortals();
        AdminPoi.Reset();
        ResetInstantCrafting();
        ResetForgeAlwaysSucceed();
        AdminEnvironment.ResetLocal();
        ResetFoodDegradation();
        ResetDurabilityLoss();
        ResetInfiniteJumps();
        ResetFun();
        AdminSpeeds.Reset();
        AdminCarryWeight.Reset();
        // Going through the handlers, rather than just clearing the flags, also switches the
        // game-side state back: god mode on the player, debug fly, camera free fly and colliders.
        if (ownedGodMode)
        {
            OnGodModeToggled(false);
        }

        if (ownedDebugMode)
        {
            OnDebugModeToggled(false);
        }

        if (ownedFlyMode)
        {
            OnFlyModeToggled(false);
        }

        if (ownedNoClipMode)
        {
            OnNoClipModeToggled(false);
        }

        if (ownedFreeCamMode)
        {
            OnFreeCamModeToggled(false);
        }

        if (ownedGhostMode)
        {
            OnGhostModeToggled(false);
        }

        if (ownedNoBuildCost)
        {
            OnNoBuildCostToggled(false);
        }

        // Cleared directly rather than through the private setters, since clearing needs no access
        // check.
        requestedUnlimitedStamina = false;
        requestedUnlimitedEitr = false;
        requestedNoCarryLimit = false;
        requestedBuildEverywhere = false;
        requestedNoStructuralDamage = false;
        requestedDisableItemLoss = false;
        requestedDisableFoodLoss = false;
        requestedDisableStatusLoss = false;
        requestedDisableSkillLoss = false;
        requestedEnableWindInBack = false;
        requestedEnableShipSpeedHack = false;
        // Needed even after OnNoClipModeToggled(false), because that handler returns before
        // restoring when no local player exists. Colliders saved earlier are then put back here;
        // keys that were destroyed are skipped.
        RestoreColliders();
        EnvManSetTargetWindPatch.RestoreAllShipForces();
        PlayerOnDeathPatch.ClearSnapshots();
    }

    /// <summary>
    /// The owned flag is recorded before the player lookup, so it changes even when no local player
    /// exists yet. In that case SetGodMode is skipped and nothing here applies it later.
    /// </summary>
    public static void OnGodModeToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        ownedGodMode = enabled;
        GetLocalPlayer()?.SetGodMode(enabled);
    }

    public static void OnUnlimitedStaminaToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        UnlimitedStamina = enabled;
    }

    public static void OnUnlimitedEitrToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        UnlimitedEitr = enabled;
    }

    /// <summary>
    /// Fly and NoClip both drive the one debug-fly state through SetDebugFly, so disabling either
    /// one stops debug flying.
    /// </summary>
    public static void OnFlyModeToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        ownedFlyMode = enabled;
        SetDebugFly(enabled);
    }

    public static void OnNoClipModeToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        // wasActive is the state before this call. Enabling while already active returns early,
        // because re-saving would record the already-disabled colliders as false. A later restore
        // would then leave every collider off.
        var wasActive = ownedNoClipMode;
        if (enabled && wasActive)
        {
            return;
        }

        // Ownership is set before the null check, so with no local player the flag changes but
        // nothing is applied or restored. ResetActiveCheats calls RestoreColliders separately to
        // cover the restore side.
        ownedNoClipMode = enabled;
        var player = GetLocalPlayer();
        if (player == null)
        {
            return;
        }

        SetDebugFly(enabled);
        if (enabled)
        {
            AdminNoClipLiquids.Detach(player);
            // The map is cleared, then every child collider's state is snapshotted before it is
            // disabled. Example: three colliders that were true, true, false are stored as true,
            // true, false and all turned off. RestoreColliders later sets them back to true, true,
            // false rather than enabling all three.
            SavedNoClipColliderStates.Clear();
            foreach (var collider in player.GetComponentsInChildren<Collider>())
            {
                SavedNoClipColliderStates[collider] = collider.enabled;
                collider.enabled = false;
            }
        }
        else
        {
            // Detach is repeated on disable only when NoClip had actually been active before this
            // call.
            if (wasActive)
            {
                AdminNoClipLiquids.Detach(player);
            }

            RestoreColliders();
        }
    }

    /// <summary>
    /// Calling this twice is harmless, because the map is emptied at the end and a second call
    /// finds nothing.
    /// </summary>
    private static void RestoreColliders()
    {
        foreach (var saved in SavedNoClipColliderStates)
        {
            // Unity's overloaded equality makes a destroyed collider equal null, so stale entries
            // are skipped instead of throwing.
            if (saved.Key != null)
            {
                saved.Key.enabled = saved.Value;
            }
        }

        SavedNoClipColliderStates.Clear();
    }

    public static void OnFreeCamModeToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        // Ownership is stored even when no camera exists. The camera's free-fly state is then left
        // unchanged.
        ownedFreeCamMode = enabled;
        if (GameCamera.instance == null)
        {
            return;
        }

        // ToggleFreeFly flips the state rather than setting it. It is called only when the current
        // state differs, so repeated calls with the same value change nothing.
        if (GameCamera.InFreeFly() != enabled)
        {
            GameCamera.instance.ToggleFreeFly();
        }
    }

    public static void OnGhostModeToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        // With no local player the flag still changes but SetGhostMode is skipped.
        ownedGhostMode = enabled;
        GetLocalPlayer()?.SetGhostMode(enabled);
    }

    public static void OnNoCarryLimitToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        NoCarryLimit = enabled;
    }

    public static void OnNoBuildCostToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        // TrackNativeDebugBuild can also change ownedNoBuildCost, which is what the NoBuildCost
        // command reports as its state.
        ownedNoBuildCost = enabled;
        GetLocalPlayer()?.SetNoPlacementCost(enabled);
    }

    public static void OnBuildEverywhereToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        BuildEverywhere = enabled;
    }

    public static void OnNoStructuralDamageToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        NoStructuralDamage = enabled;
    }

    public static void OnDisableItemLossToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        DisableItemLoss = enabled;
    }

    public static void OnDisableFoodLossToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        DisableFoodLoss = enabled;
    }

    public static void OnDisableStatusLossToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        DisableStatusLoss = enabled;
    }

    public static void OnDisableSkillLossToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        DisableSkillLoss = enabled;
    }

    public static void OnEnableWindInBackToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        EnableWindInBack = enabled;
    }

    public static void OnEnableShipSpeedHackToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        EnableShipSpeedHack = enabled;
        // Disabling restores every raised ship's sail force immediately, also one the player has
        // left. Enabling leaves the force to the patch.
        if (!enabled)
        {
            EnvManSetTargetWindPatch.RestoreAllShipForces();
        }
    }

    /// <summary>
    /// Button actions check Allowed with no enabled argument, so they do nothing at all without
    /// access. The null-conditional skips SetHealth when no local player exists; otherwise health
    /// is set to GetMaxHealth().
    /// </summary>
    public static void OnQuickHealClicked()
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        var player = GetLocalPlayer();
        player?.SetHealth(player.GetMaxHealth());
    }

    public static void OnGiveOneHourRestedClicked()
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        var player = GetLocalPlayer();
        if (player == null)
        {
            return;
        }

        // The comfort level is read, replaced with a fixed value for the single AddStatusEffect
        // call, then written back. The player's stored comfort is unchanged afterwards, and the
        // Rested effect added in between is what remains.
        var comfortLevel = ComfortLevelRef(player);
        ComfortLevelRef(player) = 53;
        player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
        ComfortLevelRef(player) = comfortLevel;
    }

    public static void OnExploreMapClicked()
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        // Nothing happens when no minimap instance exists.
        Minimap.instance?.ExploreAll();
    }

    public static void OnShowWorldSeedClicked()
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        // Without a ZNet instance, a world, or a non-empty seed name, the user gets a message
        // instead of the seed.
        var world = ZNet.instance != null ? ZNet.instance.GetWorld() : null;
        if (world == null || string.IsNullOrEmpty(world.m_seedName))
        {
            AdminNetworkAccess.ShowMessage("World seed is not available. Enter a world first.");
            return;
        }

        AdminNetworkAccess.ShowMessage("World seed: " + world.m_seedName);
    }

    public static void OnResetMapClicked()
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        // The AdminPoi state is reset together with the minimap. ResetActiveCheats resets AdminPoi
        // as well.
        AdminPoi.Reset();
        Minimap.instance?.Reset();
    }

    public static void OnRevealPoiClicked()
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        AdminPoi.Toggle();
    }

    /// <summary>
    /// The effect name is turned into the game's stable hash and added through the local player's
    /// status-effect manager. The CreateCheatCommands entries pass a fixed name for each boss.
    /// </summary>
    public static void OnBossPowerClicked(string statusEffectName)
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        var player = GetLocalPlayer();
        if (player == null)
        {
            ShowCenterMessage("Player is not ready yet.");
            return;
        }

        player.GetSEMan().AddStatusEffect(statusEffectName.GetStableHashCode(), true);
        ShowCenterMessage("Boss power activated.");
    }

    /// <summary>
    /// Each slider handler fixes one SkillType and widens the int to float for SetSkill(SkillType,
    /// float). The Fists slider maps to SkillType.Unarmed.
    /// </summary>
    public static void OnRunSkillChanged(int value) => SetSkill(Skills.SkillType.Run, value);
    public static void OnBowsSkillChanged(int value) => SetSkill(Skills.SkillType.Bows, value);
    public static void OnSwordsSkillChanged(int value) => SetSkill(Skills.SkillType.Swords, value);
    public static void OnCraftingSkillChanged(int value) => SetSkill(Skills.SkillType.Crafting, value);
    public static void OnFistsSkillChanged(int value) => SetSkill(Skills.SkillType.Unarmed, value);
    public static void OnAxesSkillChanged(int value) => SetSkill(Skills.SkillType.Axes, value);
    public static void OnBlockingSkillChanged(int value) => SetSkill(Skills.SkillType.Blocking, value);
    public static void OnClubsSkillChanged(int value) => SetSkill(Skills.SkillType.Clubs, value);
    public static void OnFarmingSkillChanged(int value) => SetSkill(Skills.SkillType.Farming, value);
    public static void OnSneakSkillChanged(int value) => SetSkill(Skills.SkillType.Sneak, value);
    public static void OnJumpSkillChanged(int value) => SetSkill(Skills.SkillType.Jump, value);
    public static void OnWoodCuttingSkillChanged(int value) => SetSkill(Skills.SkillType.WoodCutting, value);
    public static void OnCookingSkillChanged(int value) => SetSkill(Skills.SkillType.Cooking, value);
    public static void OnSwimSkillChanged(int value) => SetSkill(Skills.SkillType.Swim, value);
    public static void OnKnivesSkillChanged(int value) => SetSkill(Skills.SkillType.Knives, value);
    public static void OnPickaxesSkillChanged(int value) => SetSkill(Skills.SkillType.Pickaxes, value);
    public static void OnPolearmsSkillChanged(int value) => SetSkill(Skills.SkillType.Polearms, value);
    public static void OnCrossbowsSkillChanged(int value) => SetSkill(Skills.SkillType.Crossbows, value);

    /// <summary>
    /// World resets and the player actions below are only requests sent through AdminToolRpcs.
    /// Unlike the other buttons, these handlers do not check AdminNetworkAccess.Allowed themselves.
    /// </summary>
    public static void OnResetDungeonsClicked()
    {
        AdminToolRpcs.RequestWorldReset(AdminToolRpcs.WorldResetKind.Dungeons);
    }

    public static void OnResetResourcesClicked()
    {
        AdminToolRpcs.RequestWorldReset(AdminToolRpcs.WorldResetKind.Resources);
    }

    public static void OnRegenerateNatureClicked()
    {
        AdminToolRpcs.RequestWorldReset(AdminToolRpcs.WorldResetKind.Nature);
    }

    /// <summary>
    /// The player name is passed on as given, together with the action code.
    /// </summary>
    public static void OnTeleportToPlayerClicked(string playerName)
    {
        AdminToolRpcs.RequestTool(ServerToolAction.TeleportToPlayer, playerName);
    }

    public static void OnTeleportPlayerToMeClicked(string playerName)
    {
        AdminToolRpcs.RequestTool(ServerToolAction.TeleportPlayerHere, playerName);
    }

    public static void OnKickPlayerClicked(string playerName)
    {
        AdminToolRpcs.RequestTool(ServerToolAction.KickPlayer, playerName);
    }

    public static void OnBanPlayerClicked(string playerName)
    {
        AdminToolRpcs.RequestTool(ServerToolAction.BanPlayer, playerName);
    }

    /// <summary>
    /// Empty list when ZNet is missing. Otherwise blank names are dropped, duplicates removed and
    /// the rest sorted with the default comparer. Example: Bo, Al, empty, Bo gives Al, Bo.
    /// </summary>
    public static List<string> GetOnlinePlayerNames()
    {
        var names = new List<string>();
        if (ZNet.instance == null)
        {
            return names;
        }

        foreach (var playerInfo in ZNet.instance.GetPlayerList())
        {
            if (!string.IsNullOrWhiteSpace(playerInfo.m_name))
            {
                names.Add(playerInfo.m_name);
            }
        }

        return names.Distinct().OrderBy(name => name).ToList();
    }

    public static List<AdminCreatureInfo> GetSpawnableCreatures()
    {
        return AdminCatalog.GetCreatures();
    }

    /// <summary>
    /// Spawns one creature in front of the local player. It reports each refusal as a centre
    /// message and spawns nothing when the player, creature, scene or prefab is missing.
    /// </summary>
    public static void SpawnCreature(AdminCreatureInfo creature, int level, bool tamed)
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        var player = GetLocalPlayer();
        if (player == null || creature == null)
        {
            ShowCenterMessage("Select a creature first.");
            return;
        }

        if (ZNetScene.instance == null)
        {
            ShowCenterMessage("Creature database is not ready yet.");
            return;
        }

        var prefab = ZNetScene.instance.GetPrefab(creature.PrefabName);
        if (prefab == null)
        {
            ShowCenterMessage("Creature prefab was not found.");
            return;
        }

        // Tameability is checked on the prefab before anything is instantiated, so a request to
        // tame a creature that cannot be tamed spawns nothing.
        if (tamed && prefab.GetComponent<Tameable>() == null)
        {
            ShowCenterMessage($"{creature.DisplayName} cannot be spawned as tamed.");
            return;
        }

        // The level is clamped to 1..3: 0 becomes 1 and 5 becomes 3. The clamped value is both
        // applied and shown in the message.
        var clampedLevel = Mathf.Clamp(level, 1, 3);
        var playerTransform = player.transform;
        // The spawn point is 3 units ahead along the player's facing and half a unit up. The
        // creature is rotated to face the same way as the player.
        var spawnPosition = playerTransform.position + playerTransform.forward * 3f + Vector3.up * 0.5f;
        var spawnedObject = UnityEngine.Object.Instantiate(
            prefab,
            spawnPosition,
            Quaternion.LookRotation(playerTransform.forward));

        var spawnedCharacter = spawnedObject.GetComponent<Character>();
        if (spawnedCharacter != null)
        {
            // Objects without a Character component are still spawned, just without a level set.
            spawnedCharacter.SetLevel(clampedLevel);
        }

        if (tamed)
        {
            var tameable = spawnedObject.GetComponent<Tameable>();
            if (tameable != null)
            {
                TameMethod.Invoke(tameable, null);
            }
        }

        ShowCenterMessage($"Spawned level {clampedLevel} {creature.DisplayName}.");
    }

    /// <summary>
    /// None and All are rejected before lookup, as is a missing local player. The stored level is
    /// clamped to 0..100 and rounded: 45.6 gives 46. Mathf.RoundToInt rounds halves to even, so
    /// 42.5 gives 42.
    /// </summary>
    public static bool TryGetSkillLevel(Skills.SkillType skillType, out int level)
    {
        level = 0;

        var skills = GetLocalSkills();
        if (skills == null || skillType == Skills.SkillType.None || skillType == Skills.SkillType.All)
        {
            return false;
        }

        var skill = GetSkill(skills, skillType);
        if (skill == null)
        {
            return false;
        }

        level = Mathf.RoundToInt(Mathf.Clamp(SkillLevelRef(skill), 0f, 100f));
        return true;
    }

    /// <summary>
    /// Spaces are removed and Fists is aliased to Unarmed. The first SkillType whose name matches,
    /// ignoring case, is then set. Example: wood cutting becomes woodcutting and matches
    /// WoodCutting. A name that matches nothing returns without any message.
    /// </summary>
    public static void SetSkill(string name, float value)
    {
        var normalizedName = name.Replace(" ", string.Empty);
        if (normalizedName.Equals("Fists", StringComparison.OrdinalIgnoreCase))
        {
            normalizedName = "Unarmed";
        }

        foreach (Skills.SkillType skillType in Enum.GetValues(typeof(Skills.SkillType)))
        {
            if (skillType.ToString().Equals(normalizedName, StringComparison.OrdinalIgnoreCase))
            {
                SetSkill(skillType, value);
                return;
            }
        }
    }

    public static void LogPlaceholder(string actionName)
    {
        Plugin.Instance.Log.LogInfo($"{actionName} clicked.");
    }

    private static bool TryGetOnlinePlayer(string playerName, out ZNet.PlayerInfo playerInfo)
    {
        playerInfo = default;
        if (ZNet.instance == null || string.IsNullOrWhiteSpace(playerName))
        {
            return false;
        }

        foreach (var candidate in ZNet.instance.GetPlayerList())
        {
            if (candidate.m_name.Equals(playerName, StringComparison.OrdinalIgnoreCase))
            {
                playerInfo = candidate;
                return true;
            }
        }

        return false;
    }

    private static Player GetLoadedPlayerByName(string playerName)
    {
        foreach (var candidate in Player.GetAllPlayers())
        {
            if (candidate.GetPlayerName().Equals(playerName, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The level is clamped to 0..100, so 150 becomes 100 and -5 becomes 0. The accumulator is
    /// reset to 0 along with it. When the skill-cap flag is set, RebalanceSkills is then invoked
    /// with the changed type.
    /// </summary>
    public static void SetSkill(Skills.SkillType skillType, float value)
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        var skills = GetLocalSkills();
        if (skills == null || skillType == Skills.SkillType.None || skillType == Skills.SkillType.All)
        {
            return;
        }

        var skill = GetSkill(skills, skillType);
        if (skill == null)
        {
            return;
        }

        SkillLevelRef(skill) = Mathf.Clamp(value, 0f, 100f);
        SkillAccumulatorRef(skill) = 0f;
        if (UseSkillCapRef(skills))
        {
            RebalanceSkillsMethod.Invoke(skills, new object[] { skillType });
        }
    }

    private static Skills.Skill GetSkill(Skills skills, Skills.SkillType skillType)
    {
        // The as cast yields null when the invoke returns null or another type. Callers treat null
        // as no skill and stop.
        return GetSkillMethod.Invoke(skills, new object[] { skillType }) as Skills.Skill;
    }

    /// <summary>
    /// Null before a local player exists. Every caller here handles that case.
    /// </summary>
    private static Player GetLocalPlayer()
    {
        return Player.m_localPlayer;
    }

    /// <summary>
    /// Maps game item types to panel categories, with several types sharing one: Ammo and
    /// AmmoNonEquipable go to Ammo, Consumable and Fish to Food, Utility and Trinket to
    /// Accessories. Any type not listed falls into Other.
    /// </summary>
    private static bool TryGetItemCategory(ItemDrop.ItemData.ItemType itemType, out AdminItemCategory category)
    {
        switch (itemType)
        {
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                category = AdminItemCategory.Ammo;
                return true;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                category = AdminItemCategory.Weapons;
                return true;
            case ItemDrop.ItemData.ItemType.Bow:
                category = AdminItemCategory.Bows;
                return true;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Shoulder:
                category = AdminItemCategory.Armor;
                return true;
            case ItemDrop.ItemData.ItemType.Shield:
                category = AdminItemCategory.Shields;
                return true;
            case ItemDrop.ItemData.ItemType.Tool:
                category = AdminItemCategory.Tools;
                return true;
            case ItemDrop.ItemData.ItemType.Consumable:
            case ItemDrop.ItemData.ItemType.Fish:
                category = AdminItemCategory.Food;
                return true;
            case ItemDrop.ItemData.ItemType.Material:
                category = AdminItemCategory.Materials;
                return true;
            case ItemDrop.ItemData.ItemType.Trophy:
                category = AdminItemCategory.Trophies;
                return true;
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.Trinket:
                category = AdminItemCategory.Accessories;
                return true;
            default:
                category = AdminItemCategory.Other;
                return true;
        }
    }

    /// <summary>
    /// The icon is chosen by the item's variant. An out-of-range variant, such as -1 or 3 with two
    /// icons, falls back to the first icon. No icons gives null.
    /// </summary>
    private static Sprite TryGetItemIcon(ItemDrop.ItemData itemData)
    {
        var icons = itemData.m_shared.m_icons;
        var variant = itemData.m_variant;
        if (icons == null || icons.Length == 0)
        {
            return null;
        }

        if (variant < 0 || variant >= icons.Length)
        {
            return icons[0];
        }

        return icons[variant];
    }

    /// <summary>
    /// Shown as a centre message to the local player, or written to the plugin log when there is
    /// none, so messages during loading are not lost.
    /// </summary>
    private static void ShowCenterMessage(string message)
    {
        var player = GetLocalPlayer();
        if (player != null)
        {
            player.Message(MessageHud.MessageType.Center, message);
            return;
        }

        Plugin.Instance.Log.LogInfo(message);
    }

    private static Skills GetLocalSkills()
    {
        return GetLocalPlayer()?.GetSkills();
    }

    /// <summary>
    /// ToggleDebugFly flips the state, so it is called only when the current state differs. This
    /// makes SetDebugFly idempotent: calling it twice with true leaves flying on.
    /// </summary>
    private static void SetDebugFly(bool enabled)
    {
        var player = GetLocalPlayer();
        if (player == null)
        {
            return;
        }

        if (player.IsDebugFlying() != enabled)
        {
            player.ToggleDebugFly();
        }
    }

    /// <summary>
    /// Enabling sets Terminal.m_cheat only if it was off, and records that in ownedDevCommands.
    /// Disabling clears m_cheat only when this class set it. Player.m_debugMode is static and
    /// follows enabled in both directions.
    /// </summary>
    public static void OnDebugModeToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        if (enabled)
        {
            if (!(bool)DevCommandsField.GetValue(null))
            {
                DevCommandsField.SetValue(null, true);
                ownedDevCommands = true;
            }
        }
        else if (ownedDevCommands)
        {
            DevCommandsField.SetValue(null, false);
            ownedDevCommands = false;
        }

        ownedDebugMode = enabled;
        Player.m_debugMode = enabled;
    }

    /// <summary>
    /// While debug mode is owned here and access is allowed, fly changes reported for the local
    /// player are taken as owned. ResetActiveCheats will then turn that fly off as well. Reports
    /// for any other player are ignored.
    /// </summary>
    internal static void TrackNativeDebugFly(Player player, bool enabled)
    {
        if (player == Player.m_localPlayer && ownedDebugMode && AdminNetworkAccess.Allowed)
        {
            ownedFlyMode = enabled;
        }
    }

    /// <summary>
    /// Same rule as TrackNativeDebugFly, applied to the no-build-cost ownership.
    /// </summary>
    internal static void TrackNativeDebugBuild(Player player, bool enabled)
    {
        if (player == Player.m_localPlayer && ownedDebugMode && AdminNetworkAccess.Allowed)
        {
            ownedNoBuildCost = enabled;
        }
    }

    /// <summary>
    /// Gated like the others. ResetDurabilityLoss clears the request.
    /// </summary>
    internal static bool DisableDurabilityLoss => AdminNetworkAccess.Allowed && requestedDisableDurabilityLoss;

    public static void OnDisableDurabilityLossToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedDisableDurabilityLoss = enabled;
    }

    internal static void ResetDurabilityLoss()
    {
        requestedDisableDurabilityLoss = false;
    }

    /// <summary>
    /// Gated like the others. ResetFoodDegradation clears the request.
    /// </summary>
    internal static bool DisableFoodDegradation => AdminNetworkAccess.Allowed && requestedDisableFoodDegradation;

    public static void OnDisableFoodDegradationToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedDisableFoodDegradation = enabled;
    }

    internal static void ResetFoodDegradation()
    {
        requestedDisableFoodDegradation = false;
    }

    /// <summary>
    /// Gated like the others. ResetForgeAlwaysSucceed clears the request.
    /// </summary>
    internal static bool ForgeAlwaysSucceed => AdminNetworkAccess.Allowed && requestedForgeAlwaysSucceed;

    public static void OnForgeAlwaysSucceedToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedForgeAlwaysSucceed = enabled;
    }

    internal static void ResetForgeAlwaysSucceed()
    {
        requestedForgeAlwaysSucceed = false;
    }

    /// <summary>
    /// The four fun flags share one reset, ResetFun, which clears them together.
    /// </summary>
    internal static bool MoonGravity => AdminNetworkAccess.Allowed && requestedMoonGravity;
    internal static bool SuperKnockback => AdminNetworkAccess.Allowed && requestedSuperKnockback;
    internal static bool BouncyMode => AdminNetworkAccess.Allowed && requestedBouncyMode;
    internal static bool PartyHits => AdminNetworkAccess.Allowed && requestedPartyHits;

    public static void OnMoonGravityToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedMoonGravity = enabled;
    }

    public static void OnSuperKnockbackToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedSuperKnockback = enabled;
    }

    /// <summary>
    /// AdminFun.ResetBounce runs on both enable and disable.
    /// </summary>
    public static void OnBouncyModeToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedBouncyMode = enabled;
        AdminFun.ResetBounce();
    }

    /// <summary>
    /// Disabling also clears AdminPartyHits; enabling leaves its state as it is.
    /// </summary>
    public static void OnPartyHitsToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedPartyHits = enabled;
        if (!enabled)
        {
            AdminPartyHits.Clear();
        }
    }

    internal static void ResetFun()
    {
        // The chained assignment sets all four fun requests to false in one statement.
        requestedPartyHits = requestedBouncyMode = requestedSuperKnockback = requestedMoonGravity = false;
        AdminFun.Reset();
        AdminPartyHits.Clear();
    }

    /// <summary>
    /// Each entry carries an id, a label and a group. Toggles add a state reader and a handler
    /// taking bool; buttons give a single action. Some readers query live game state (InGodMode,
    /// m_debugMode, InDebugFlyMode, InFreeFly, InGhostMode), so the reported state follows the game
    /// even when changed elsewhere. Others read the gated getters or owned flags.
    /// </summary>
    internal static List<AdminCheatCommand> CreateCheatCommands()
    {
        var commands = new List<AdminCheatCommand>
        {
            new AdminCheatCommand(
                "GodMode",
                "God Mode",
                "Cheats",
                () => Player.m_localPlayer != null && Player.m_localPlayer.InGodMode(),
                OnGodModeToggled),
            new AdminCheatCommand(
                "DebugMode",
                "Debug Mode",
                "Cheats",
                () => Player.m_debugMode,
                OnDebugModeToggled),
            new AdminCheatCommand(
                "UnlimitedStamina",
                "Unlimited Stamina",
                "Cheats",
                () => UnlimitedStamina,
                OnUnlimitedStaminaToggled),
            new AdminCheatCommand(
                "UnlimitedEitr",
                "Unlimited Eitr",
                "Cheats",
                () => UnlimitedEitr,
                OnUnlimitedEitrToggled),
            new AdminCheatCommand(
                "FlyMode",
                "Fly Mode",
                "Cheats",
                () => Player.m_localPlayer != null && Player.m_localPlayer.InDebugFlyMode(),
                OnFlyModeToggled),
            new AdminCheatCommand(
                "InfiniteJumps",
                "Infinite Jumps",
                "Cheats",
                () => InfiniteJumps,
                OnInfiniteJumpsToggled),
            new AdminCheatCommand(
                "NoClipMode",
                "NoClip Mode",
                "Cheats",
                () => ownedNoClipMode,
                OnNoClipModeToggled),
            new AdminCheatCommand(
                "FreeCamMode",
                "FreeCam Mode",
                "Cheats",
                () => GameCamera.InFreeFly(),
                OnFreeCamModeToggled),
            new AdminCheatCommand(
                "GhostMode",
                "Ghost Mode",
                "Cheats",
                () => Player.m_localPlayer != null && Player.m_localPlayer.InGhostMode(),
                OnGhostModeToggled),
            new AdminCheatCommand(
                "NoCarryLimit",
                "No Carry Limit",
                "Cheats",
                () => NoCarryLimit,
                OnNoCarryLimitToggled),
            new AdminCheatCommand(
                "NoBuildCost",
                "No Build Cost",
                "Cheats",
                () => ownedNoBuildCost,
                OnNoBuildCostToggled),
            new AdminCheatCommand(
                "BuildEverywhere",
                "Build Everywhere",
                "Cheats",
                () => BuildEverywhere,
                OnBuildEverywhereToggled),
            new AdminCheatCommand(
                "NoStructuralDamage",
                "No Structural Damage",
                "Cheats",
                () => NoStructuralDamage,
                OnNoStructuralDamageToggled),
            new AdminCheatCommand(
                "MapTeleport",
                "Map Teleport",
                "Cheats",
                () => MapTeleport,
                OnMapTeleportToggled),
            new AdminCheatCommand(
                "UnrestrictedPortals",
                "Unrestricted Portals",
                "Cheats",
                () => UnrestrictedPortals,
                OnUnrestrictedPortalsToggled),
            new AdminCheatCommand(
                "ForgeAlwaysSucceed",
                "Forge: Always Succeed",
                "Cheats",
                () => ForgeAlwaysSucceed,
                OnForgeAlwaysSucceedToggled),
            new AdminCheatCommand(
                "InstantCrafting",
                "Instant Crafting",
                "Cheats",
                () => InstantCrafting,
                OnInstantCraftingToggled),
            new AdminCheatCommand(
                "DisableFoodDegradation",
                "Disable Food Degradation",
                "Cheats",
                () => DisableFoodDegradation,
                OnDisableFoodDegradationToggled),
            new AdminCheatCommand(
                "DisableDurabilityLoss",
                "Disable Durability Loss",
                "Cheats",
                () => DisableDurabilityLoss,
                OnDisableDurabilityLossToggled),

            new AdminCheatCommand(
                "DisableItemLoss",
                "Disable Item Loss",
                "Death protection",
                () => DisableItemLoss,
                OnDisableItemLossToggled),
            new AdminCheatCommand(
                "DisableFoodLoss",
                "Disable Food Loss",
                "Death protection",
                () => DisableFoodLoss,
                OnDisableFoodLossToggled),
            new AdminCheatCommand(
                "DisableStatusLoss",
                "Disable Status Loss",
                "Death protection",
                () => DisableStatusLoss,
                OnDisableStatusLossToggled),
            new AdminCheatCommand(
                "DisableSkillLoss",
                "Disable Skill Loss",
                "Death protection",
                () => DisableSkillLoss,
                OnDisableSkillLossToggled),
            new AdminCheatCommand(
                "MoonGravity",
                "Moon Gravity",
                "Fun",
                () => MoonGravity,
                OnMoonGravityToggled),
            new AdminCheatCommand(
                "SuperKnockback",
                "Super Knockback",
                "Fun",
                () => SuperKnockback,
                OnSuperKnockbackToggled),
            new AdminCheatCommand(
                "BouncyMode",
                "Bouncy Mode",
                "Fun",
                () => BouncyMode,
                OnBouncyModeToggled),
            new AdminCheatCommand(
                "PartyHits",
                "Party Hits",
                "Fun",
                () => PartyHits,
                OnPartyHitsToggled),

            new AdminCheatCommand(
                "WindInBack",
                "Wind in back",
                "Ship",
                () => EnableWindInBack,
                OnEnableWindInBackToggled),
            new AdminCheatCommand(
                "ShipSpeed",
                "Speed hack",
                "Ship",
                () => EnableShipSpeedHack,
                OnEnableShipSpeedHackToggled),

            new AdminCheatCommand("QuickHeal", "Quick Heal", "Quick actions", OnQuickHealClicked),
            new AdminCheatCommand("Rested", "Give 1H Rested", "Quick actions", OnGiveOneHourRestedClicked),
            new AdminCheatCommand("ExploreMap", "Explore Map", "Quick actions", OnExploreMapClicked),
            new AdminCheatCommand("RevealPoi", "Reveal / Hide POI", "Quick actions", OnRevealPoiClicked),
            new AdminCheatCommand("ShowWorldSeed", "Show World Seed", "Quick actions", OnShowWorldSeedClicked),
            new AdminCheatCommand("ResetMap", "Reset Map", "Quick actions", OnResetMapClicked),
            new AdminCheatCommand("BossPowerEikthyr", "Eikthyr", "Boss powers", () => OnBossPowerClicked("GP_Eikthyr")),
            new AdminCheatCommand("BossPowerElder", "The Elder", "Boss powers", () => OnBossPowerClicked("GP_TheElder")),
            new AdminCheatCommand("BossPowerBonemass", "Bonemass", "Boss powers", () => OnBossPowerClicked("GP_Bonemass")),
            new AdminCheatCommand("BossPowerModer", "Moder", "Boss powers", () => OnBossPowerClicked("GP_Moder")),
            new AdminCheatCommand("BossPowerYagluth", "Yagluth", "Boss powers", () => OnBossPowerClicked("GP_Yagluth")),
            new AdminCheatCommand("BossPowerQueen", "The Queen", "Boss powers", () => OnBossPowerClicked("GP_Queen")),
            new AdminCheatCommand("BossPowerFader", "Fader", "Boss powers", () => OnBossPowerClicked("GP_Fader")),
            new AdminCheatCommand("WardOverride", "Ward override", "Admin functions",
                () => AdminWardOverride.Set(!AdminWardOverride.Active)),
            new AdminCheatCommand("RemoveDrops", "Remove Drops", "Tools",
                AdminToolRpcs.RequestRemoveDrops),
            new AdminCheatCommand("SpawnProtection", "Show spawn protection", "Tools",
                () => AdminSpawnOverlay.Set(!AdminSpawnOverlay.Active)),
        };

        // The invisibility command is added only when its module is loaded, so the number of
        // commands can differ between sessions.
        if (AdminInvisibilityModule.Loaded)
        {
            commands.Add(new AdminCheatCommand(
                "AdminInvisibility",
                "Invisible to players",
                "Admin functions",
                () => AdminInvisibilityModule.Set(!AdminInvisibilityModule.Active)));
        }

        return commands;
    }

    /// <summary>
    /// Returns an empty list without ObjectDB. ObjectDB items come first, followed by every
    /// ZNetScene prefab when a scene exists. Distinct drops the same GameObject seen twice. Prefabs
    /// without ItemDrop are skipped. GroupBy then keeps the first entry per prefab name, and the
    /// result is sorted by display name.
    /// </summary>
    public static List<AdminItemInfo> GetSpawnableItems()
    {
        var items = new List<AdminItemInfo>();
        if (ObjectDB.instance == null)
        {
            return items;
        }

        var prefabsToInspect = ObjectDB.instance.m_items.AsEnumerable();
        if (ZNetScene.instance != null)
        {
            // A name whose GetPrefab returns null is dropped by the null check in the loop.
            prefabsToInspect = prefabsToInspect.Concat(ZNetScene.instance.GetPrefabNames().Select(name => ZNetScene.instance.GetPrefab(name)));
        }

        foreach (var prefab in prefabsToInspect.Distinct())
        {
            if (prefab == null)
            {
                continue;
            }

            var itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                continue;
            }

            if (!TryGetItemCategory(itemDrop.m_itemData.m_shared.m_itemType, out var category))
            {
                continue;
            }

            // AdminCatalog builds the display name from the shared item name, with the prefab name
            // passed as well.
            var displayName = AdminCatalog.DisplayName(itemDrop.m_itemData.m_shared.m_name, prefab.name);
            var icon = TryGetItemIcon(itemDrop.m_itemData);
            items.Add(new AdminItemInfo(prefab.name, displayName, category, icon, itemDrop.m_itemData.m_shared.m_maxQuality));
        }

        return items
            .GroupBy(item => item.PrefabName)
            .Select(group => group.First())
            .OrderBy(item => item.DisplayName)
            .ToList();
    }

    /// <summary>
    /// The amount is clamped to 1..100 and split into drops of at most the maximum stack size,
    /// which is treated as at least 1. Example: 100 with a stack size of 50 gives two drops of 50,
    /// and 7 with a stack size of 1 gives seven drops.
    /// </summary>
    public static void SpawnItemInWorld(AdminItemInfo item, int amount, int quality = 1)
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        var player = GetLocalPlayer();
        if (player == null || item == null)
        {
            ShowCenterMessage("Select an item first.");
            return;
        }

        if (ObjectDB.instance == null)
        {
            ShowCenterMessage("Item database is not ready yet.");
            return;
        }

        // The prefab is taken from ObjectDB first and from ZNetScene second. It must carry an
        // ItemDrop, otherwise nothing spawns.
        var prefab = ObjectDB.instance.GetItemPrefab(item.PrefabName) ?? ZNetScene.instance?.GetPrefab(item.PrefabName);
        var prefabItemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (prefab == null || prefabItemDrop == null)
        {
            ShowCenterMessage("Item prefab was not found.");
            return;
        }

        var clampedAmount = Mathf.Clamp(amount, 1, 100);
        var remainingAmount = clampedAmount;
        // Quality is clamped to 1..maxQuality, with maxQuality treated as at least 1. Quality 5
        // with maxQuality 4 gives 4, and maxQuality 0 gives 1.
        var clampedQuality = ClampItemQuality(prefabItemDrop.m_itemData, quality);
        var maxStackSize = Mathf.Max(1, prefabItemDrop.m_itemData.m_shared.m_maxStackSize);
        var playerTransform = player.transform;
        // Each drop is scattered within 0.35 of a point 2 units ahead and 1 up. Its height is
        // reset so all drops share one y.
        var spawnPosition = playerTransform.position + playerTransform.forward * 2f + Vector3.up;
        while (remainingAmount > 0)
        {
            var stackAmount = Mathf.Min(remainingAmount, maxStackSize);
            var scatteredPosition = spawnPosition + UnityEngine.Random.insideUnitSphere * 0.35f;
            scatteredPosition.y = spawnPosition.y;
            var spawnedObject = UnityEngine.Object.Instantiate(prefab, scatteredPosition, Quaternion.identity);
            var spawnedItemDrop = spawnedObject.GetComponent<ItemDrop>();
            if (spawnedItemDrop != null)
            {
                spawnedItemDrop.SetQuality(clampedQuality);
                spawnedItemDrop.SetStack(stackAmount);
                // The world level is cast to byte to fit the item field.
                spawnedItemDrop.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                RepairItem(spawnedItemDrop.m_itemData);
                // Save runs after quality, stack, world level and durability are set, so it sees
                // the final values.
                spawnedItemDrop.Save();
            }

            remainingAmount -= stackAmount;
        }

        ShowCenterMessage($"Spawned {clampedAmount} x {item.DisplayName} (quality {clampedQuality}).");
    }

    /// <summary>
    /// Builds one template item from the prefab data, with drop prefab, clamped quality, world
    /// level and full durability. Fit is checked for the whole amount before anything is added, so
    /// a request that cannot fit adds nothing. Stacks are then inserted; if AddItem fails midway,
    /// stacks already added stay and a message is shown.
    /// </summary>
    public static void SpawnItemInInventory(AdminItemInfo item, int amount, int quality = 1)
    {
        if (!AdminNetworkAccess.Allowed)
        {
            return;
        }

        var player = GetLocalPlayer();
        if (player == null || item == null)
        {
            ShowCenterMessage("Select an item first.");
            return;
        }

        if (ObjectDB.instance == null)
        {
            ShowCenterMessage("Item database is not ready yet.");
            return;
        }

        var prefab = ObjectDB.instance.GetItemPrefab(item.PrefabName) ?? ZNetScene.instance?.GetPrefab(item.PrefabName);
        var prefabItemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (prefab == null || prefabItemDrop == null)
        {
            ShowCenterMessage("Item prefab was not found.");
            return;
        }

        var clampedAmount = Mathf.Clamp(amount, 1, 100);
        // Clone keeps edits off the prefab's own ItemData.
        var itemToAdd = prefabItemDrop.m_itemData.Clone();
        itemToAdd.m_dropPrefab = prefab;
        itemToAdd.m_quality = ClampItemQuality(itemToAdd, quality);
        itemToAdd.m_worldLevel = (byte)Game.m_worldLevel;
        RepairItem(itemToAdd);

        var inventory = player.GetInventory();
        if (!CanFitItemQuality(inventory, itemToAdd, clampedAmount))
        {
            ShowCenterMessage("Not enough inventory space.");
            return;
        }

        var remainingAmount = clampedAmount;
        while (remainingAmount > 0)
        {
            // Each stack gets a fresh clone, so no two inserted items share one ItemData.
            var itemToInsert = itemToAdd.Clone();
            itemToInsert.m_stack = Mathf.Min(remainingAmount, Mathf.Max(1, itemToInsert.m_shared.m_maxStackSize));
            var stackAmount = itemToInsert.m_stack;
            if (!inventory.AddItem(itemToInsert))
            {
                ShowCenterMessage("Could not add all items to inventory.");
                return;
            }

            remainingAmount -= stackAmount;
        }

        ShowCenterMessage($"Added {clampedAmount} x {item.DisplayName} (quality {itemToAdd.m_quality}).");
    }

    private static int ClampItemQuality(ItemDrop.ItemData item, int quality)
    {
        return Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
    }

    /// <summary>
    /// The inventory's own CanAddItem must pass first, then a separate estimate is made. That
    /// estimate is empty slots times maximum stack, plus the free room in existing stacks with the
    /// same name, quality and world level. Example: 2 empty slots, stack size 50 and one matching
    /// stack of 30 give 100 + 20 = 120, enough for 100.
    /// </summary>
    private static bool CanFitItemQuality(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (!inventory.CanAddItem(item, amount))
        {
            return false;
        }

        // The product is computed in long, so many slots times a large stack size cannot overflow
        // int.
        var capacity = (long)Mathf.Max(0, inventory.GetEmptySlots()) * Mathf.Max(1, item.m_shared.m_maxStackSize);
        // Existing stacks are counted only for stackable items; with a stack size of 1, only empty
        // slots hold more.
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (var existing in inventory.GetAllItems())
            {
                if (existing.m_shared.m_name == item.m_shared.m_name
                    && existing.m_quality == item.m_quality
                    && existing.m_worldLevel == item.m_worldLevel)
                {
                    capacity += Mathf.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
                }
            }
        }

        return capacity >= amount;
    }

    // Restore an item to full durability so it does not arrive already broken.
    private static void RepairItem(ItemDrop.ItemData itemData)
    {
        // Items that do not use durability are left unchanged.
        if (itemData.m_shared.m_useDurability)
        {
            itemData.m_durability = itemData.GetMaxDurability();
        }
    }

    /// <summary>
    /// Gated like the others. ResetInfiniteJumps clears the request.
    /// </summary>
    internal static bool InfiniteJumps => AdminNetworkAccess.Allowed && requestedInfiniteJumps;

    public static void OnInfiniteJumpsToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedInfiniteJumps = enabled;
    }

    internal static void ResetInfiniteJumps()
    {
        requestedInfiniteJumps = false;
    }

    internal static bool MapTeleport => AdminNetworkAccess.Allowed && requestedMapTeleport;

    /// <summary>
    /// AdminMapTeleport.ResetClick runs on every toggle, enable or disable, as well as on reset.
    /// </summary>
    public static void OnMapTeleportToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedMapTeleport = enabled;
        AdminMapTeleport.ResetClick();
    }

    /// <summary>
    /// Private, because only ResetActiveCheats uses it. It also resets the map-click state.
    /// </summary>
    private static void ResetMapTeleport()
    {
        requestedMapTeleport = false;
        AdminMapTeleport.ResetClick();
    }

    /// <summary>
    /// Gated like the others. ResetUnrestrictedPortals clears the request.
    /// </summary>
    internal static bool UnrestrictedPortals => AdminNetworkAccess.Allowed && requestedUnrestrictedPortals;

    public static void OnUnrestrictedPortalsToggled(bool enabled)
    {
        if (enabled && !AdminNetworkAccess.Allowed)
        {
            return;
        }

        requestedUnrestrictedPortals = enabled;
    }

    internal static void ResetUnrestrictedPortals()
    {
        requestedUnrestrictedPortals = false;
    }
}

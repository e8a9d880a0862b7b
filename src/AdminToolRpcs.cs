/*
 * Implements admin tools that remove loose item drops, reset terrain edits, and regenerate
 * dungeons, resource nodes or vegetation zone by zone. It also implements kick, ban and teleport
 * actions. On a server, UpdateRegistration registers one tool RPC per ready peer. Incoming
 * requests pass OnToolRequest's admin, input and rate checks, and ExecuteTool then dispatches
 * them; the host and client paths enter through the Request methods. Long jobs run as coroutines
 * on the plugin and share static state (worldResetInProgress, resetNetwork, resetRequester,
 * resetIsLocal, resetCoroutine), which ResetAllowed or ValidateTerrainRequest re-checks between
 * frames so that a changed connection or permission stops the work. Game internals are reached
 * through reflected members cached once in static fields, and results return through Reply or
 * BroadcastMessage.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ValheimAdminTool.Protocol;
using UnityEngine;

namespace ValheimAdminTool
{
    internal static class AdminToolRpcs
    {
        /// <summary>
        /// Radius in metres shared by both drop removals. IsRemovableDrop compares squared 3D
        /// distances, so a drop exactly 50 m away (offset 30, 0, 40 gives 2500 = 50²) still counts.
        /// </summary>
        internal const float RemoveDropsRadius = 50f;
        /// <summary>
        /// Height that separates the dungeon layer from the surface. Resets skip or refuse
        /// positions above it, and terrain reset refuses at or above it.
        /// </summary>
        private const float DungeonLayerMinY = 1000f;
        public enum WorldResetKind { Dungeons, Resources, Nature }
        /// <summary>
        /// LoadZone stops poking after this many frames. Callers then count a zone that is still
        /// unloaded as failed.
        /// </summary>
        private const int ZoneLoadTimeoutFrames = 600;
        private const int SafeZoneSize = 2;
        /// <summary>
        /// Stable hash of the "creator" ZDO key. A nonzero value marks a player-built object, which
        /// local resets skip and base detection requires for items in SafeZoneItemNames.
        /// </summary>
        private static readonly int CreatorHash = StringExtensionMethods.GetStableHashCode("creator");
        /// <summary>
        /// Location prefab names treated as dungeons, matched case-insensitively against the
        /// location's soft-reference name by IsDungeonLocation.
        /// </summary>
        private static readonly HashSet<string> DungeonLocationNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Crypt2",
            "Crypt3",
            "Crypt4",
            "SunkenCrypt4",
            "MountainCave02",
            "TrollCave02"
        };

        /// <summary>
        /// Seed list of resource vegetation. GetResourceVegetationNames adds every vegetation
        /// prefab that IsResourcePrefab accepts.
        /// </summary>
        private static readonly HashSet<string> ResourceVegetationNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CopperDeposit", "CopperDeposit_frac", "rock4_copper", "rock4_copper_frac",
            "Tin", "TinOre", "silvervein", "silvervein_frac",
            "mudpile", "mudpile_frac", "giant_brain", "giant_brain_frac",
            "MineRock_Copper", "MineRock_Tin", "MineRock_Iron", "MineRock_Meteorite",
            "MineRock_Obsidian", "MineRock_Stone"
        };

        /// <summary>
        /// Substrings matched case-insensitively against prefab and item names by
        /// NameLooksLikeResource. For example, "MineRock_Copper" matches "copper".
        /// </summary>
        private static readonly string[] ResourceNameTokens =
        {
            "copper", "tin", "iron", "silver", "mudpile", "meteorite", "flametal",
            "obsidian", "giant_brain", "softtissue", "soft_tissue", "chitin"
        };

        /// <summary>
        /// Built pieces that mark a player base, but only when their ZDO carries a nonzero creator.
        /// Each one protects its zone and the eight around it.
        /// </summary>
        private static readonly HashSet<string> SafeZoneItemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "blastfurnace", "bonfire", "charcoal_kiln", "fermenter", "fire_pit", "forge",
            "guard_stone", "hearth", "piece_artisanstation", "piece_bed02", "piece_brazierceiling01",
            "piece_groundtorch", "piece_groundtorch_blue", "piece_groundtorch_green",
            "piece_groundtorch_wood", "piece_oven", "piece_spinningwheel", "piece_stonecutter",
            "piece_walltorch", "piece_workbench", "portal", "portal_wood", "smelter",
            "windmill",
            "piece_chest", "piece_chest_blackmetal", "piece_chest_private",
            "piece_chest_treasure", "piece_chest_wood"
        };

        /// <summary>
        /// Objects that protect their surrounding zones whether or not they have a creator.
        /// </summary>
        private static readonly HashSet<string> SafeZoneObjectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Player_tombstone"
        };

        /// <summary>
        /// Set while any reset coroutine owns the shared reset fields. Every start path refuses
        /// while it is set, so only one reset runs at a time.
        /// </summary>
        private static bool worldResetInProgress;
        /// <summary>
        /// registeredNetwork is the ZNet whose peers carry the tool RPC; a different instance
        /// triggers full re-registration. resetNetwork is the ZNet the running reset started on,
        /// and ResetAllowed requires it to still be current.
        /// </summary>
        private static ZNet registeredNetwork, resetNetwork;
        /// <summary>
        /// Peer that asked for the running server reset, or null for the host or a local reset.
        /// ResetAllowed re-checks its admin right.
        /// </summary>
        private static ZRpc resetRequester;
        /// <summary>
        /// Handle kept so CancelReset can stop the running reset coroutine.
        /// </summary>
        private static Coroutine resetCoroutine;
        /// <summary>
        /// Chooses which permission ResetAllowed checks: the client-side local-reset right or the
        /// server-side admin path.
        /// </summary>
        private static bool resetIsLocal;
        /// <summary>
        /// Reflected handles to game members, resolved once when the class loads. GetSessionId
        /// tolerates a missing method by returning 0; the other handles are used directly.
        /// </summary>
        private static readonly MethodInfo GetSessionIdMethod = AccessTools.Method(typeof(ZDOMan), "GetSessionID");
        private static readonly MethodInfo DestroyZdoMethod = AccessTools.Method(typeof(ZDOMan), "DestroyZDO", new[] { typeof(ZDO) });
        private static readonly MethodInfo SetZdoOwnerMethod = AccessTools.Method(typeof(ZDO), "SetOwner", new[] { typeof(long) });
        private static readonly MethodInfo GetZdoPositionMethod = AccessTools.Method(typeof(ZDO), "GetPosition");
        private static readonly MethodInfo GetConnectionZdoIdMethod = AccessTools.Method(typeof(ZDO), "GetConnectionZDOID", new[] { typeof(ZDOExtraData.ConnectionType) });
        private static readonly MethodInfo PokeLocalZoneMethod = AccessTools.Method(typeof(ZoneSystem), "PokeLocalZone", new[] { typeof(Vector2s) });
        private static readonly MethodInfo IsZoneLoadedMethod = AccessTools.Method(typeof(ZoneSystem), "IsZoneLoaded", new[] { typeof(Vector2s) });
        private static readonly MethodInfo PlaceLocationsMethod = AccessTools.Method(typeof(ZoneSystem), "PlaceLocations");
        private static readonly MethodInfo PlaceVegetationMethod = AccessTools.Method(typeof(ZoneSystem), "PlaceVegetation");
        private static readonly ConstructorInfo ClearAreaConstructor = AccessTools.Constructor(typeof(ZoneSystem.ClearArea), new[] { typeof(Vector3), typeof(float) });
        private static readonly FieldInfo ZdoUidField = AccessTools.Field(typeof(ZDO), "m_uid");
        private static readonly FieldInfo ZdoManObjectsByIdField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly FieldInfo ZoneSystemGeneratedZonesField = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
        private static readonly FieldInfo ZoneSystemZonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");
        private static readonly FieldInfo ZoneSystemLocationInstancesField = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances");
        private static readonly FieldInfo ZoneSystemTempClearAreasField = AccessTools.Field(typeof(ZoneSystem), "m_tempClearAreas");
        private static readonly FieldInfo ZoneSystemTempSpawnedObjectsField = AccessTools.Field(typeof(ZoneSystem), "m_tempSpawnedObjects");
        private static readonly FieldInfo ZoneSystemVegetationField = AccessTools.Field(typeof(ZoneSystem), "m_vegetation");
        private static readonly FieldInfo ZoneDataRootField = AccessTools.Field(typeof(ZoneSystem.ZoneData), "m_root");
        private static readonly FieldInfo LocationInstanceLocationField = AccessTools.Field(typeof(ZoneSystem.LocationInstance), "m_location");
        private static readonly FieldInfo LocationInstancePositionField = AccessTools.Field(typeof(ZoneSystem.LocationInstance), "m_position");
        private static readonly FieldInfo LocationInstancePlacedField = AccessTools.Field(typeof(ZoneSystem.LocationInstance), "m_placed");
        private static readonly FieldInfo ZoneLocationPrefabField = AccessTools.Field(typeof(ZoneSystem.ZoneLocation), "m_prefab");
        private static readonly FieldInfo ZoneLocationClearAreaField = AccessTools.Field(typeof(ZoneSystem.ZoneLocation), "m_clearArea");
        private static readonly FieldInfo ZoneLocationExteriorRadiusField = AccessTools.Field(typeof(ZoneSystem.ZoneLocation), "m_exteriorRadius");
        private static readonly FieldInfo ZoneVegetationPrefabField = AccessTools.Field(typeof(ZoneSystem.ZoneVegetation), "m_prefab");
        private static readonly FieldInfo ZoneVegetationEnableField = AccessTools.Field(typeof(ZoneSystem.ZoneVegetation), "m_enable");
        private static readonly FieldInfo ZNetPeersField = AccessTools.Field(typeof(ZNet), "m_peers");
        private static readonly FieldInfo ZNetPeerCharacterIdField = AccessTools.Field(typeof(ZNetPeer), "m_characterID");
        private static readonly FieldInfo ZNetSceneInstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");
        private static readonly FieldInfo ZNetSceneNamedPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        /// <summary>
        /// Zones that LoadZone had to poke. ReleaseZone tears down only zones in this set, so zones
        /// that were already loaded by normal play stay loaded.
        /// </summary>
        private static readonly HashSet<Vector2s> ManuallyLoadedZones = new HashSet<Vector2s>();
        /// <summary>
        /// Peers whose ZRpc already has the tool handler. HashSet.Add keeps registration to once
        /// per peer.
        /// </summary>
        private static readonly HashSet<ZRpc> RegisteredPeers = new HashSet<ZRpc>();
        /// <summary>
        /// Unscaled time of each peer's last accepted tool request, used for the 0.5 s throttle in
        /// OnToolRequest.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> LastRequest = new Dictionary<ZRpc, float>();

        /// <summary>
        /// Conditions for a client-side drop removal: VAT permission, the given object is the local
        /// player and owns itself, is alive, is not teleporting, has a ZDOID and has a finite
        /// position. The check runs before the loop and again inside it through Current.
        /// </summary>
        private static bool LocalDropPlayerReady(Player player)
        {
            return AdminNetworkAccess.Allowed &&
                player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() &&
                !player.IsTeleporting() && player.GetZDOID() != ZDOID.None && FiniteDropPosition(player.transform.position);
        }

        /// <summary>
        /// Client-side removal that only sees ItemDrop objects loaded in the scene. It snapshots
        /// the network managers, the character ZDOID and the permission generation, and the centre
        /// stays fixed where the player stood at the start.
        /// </summary>
        private static void RemoveLocalDrops()
        {
            var player = Player.m_localPlayer;
            if (!LocalDropPlayerReady(player) || ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
            { Reply(null, "Remove Drops requires a ready character and permission to use VAT."); return; }
            var network = ZNet.instance; var manager = ZDOMan.instance; var scene = ZNetScene.instance;
            var characterId = player.GetZDOID(); var center = player.transform.position;
            var generation = AdminNetworkAccess.Generation;
            // True while nothing captured above has changed. A reconnect, a new character or a
            // permission update bumps one of these and aborts the loop.
            bool Current() => generation == AdminNetworkAccess.Generation && ReferenceEquals(ZNet.instance, network) &&
                ReferenceEquals(ZDOMan.instance, manager) && ReferenceEquals(ZNetScene.instance, scene) &&
                LocalDropPlayerReady(player) && player.GetZDOID() == characterId;
            var removed = 0;
            try
            {
                foreach (var item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                {
                    // Throwing ends the whole pass. The catch below reports how many stacks were
                    // already removed.
                    if (!Current()) throw new InvalidOperationException("Connection, character or permission changed.");
                    if (item == null) continue;
                    var view = item.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) continue;
                    // IsRemovableDrop returns the scene's instance for this ZDO. Requiring that it
                    // is this very view skips unloaded ZDOs (view null) and any stray second view
                    // of the same ZDO.
                    var zdo = view.GetZDO(); if (!IsRemovableDrop(zdo, center, scene, out var sharedView) || sharedView != view) continue;
                    // After the claim, ownership, removability and the state snapshot are all
                    // checked again. A drop that could not be claimed or no longer qualifies is
                    // skipped rather than destroyed.
                    view.ClaimOwnership();
                    if (!Current()) throw new InvalidOperationException("Connection, character or permission changed.");
                    if (!view.IsOwner() || !IsRemovableDrop(zdo, center, scene, out sharedView) || sharedView != view) continue;
                    view.Destroy(); removed++;
                }
                Reply(null, "Removed " + removed + " loaded item stack(s) within " + RemoveDropsRadius.ToString("0") + " m.");
            }
            catch (Exception error)
            {
                // The full exception goes to the log, while the player only sees the partial
                // count.
                Plugin.Instance.Log.LogError("Local Remove Drops stopped after " + removed + " item stack(s): " + error);
                Reply(null, "Remove Drops stopped after " + removed + " item stack(s). See Open log messages for details.");
            }
        }

        /// <summary>
        /// Client-side resources or nature reset limited to zones loaded around the player.
        /// Dungeons are refused here, and so is any call made while another reset runs or without
        /// the local-reset right.
        /// </summary>
        private static void StartLocalReset(WorldResetKind kind)
        {
            if (!AdminNetworkAccess.LocalResets || kind == WorldResetKind.Dungeons || worldResetInProgress || Player.m_localPlayer == null || ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                ShowLocalMessage("Local reset is not available or another reset is running.");
                return;
            }
            // Local resets work on surface zones only, so a player standing in the dungeon layer
            // is turned away.
            if (Player.m_localPlayer.transform.position.y > DungeonLayerMinY)
            {
                ShowLocalMessage("Leave the dungeon before resetting nearby resources or nature.");
                return;
            }
            // resetRequester is null and resetIsLocal is true, so ResetAllowed checks the
            // local-reset right instead of admin status. The flags are set before the coroutine
            // starts because it reads them on its first step.
            resetNetwork = ZNet.instance;
            resetRequester = null;
            resetIsLocal = true;
            worldResetInProgress = true;
            resetCoroutine = Plugin.Instance.StartCoroutine(RunLocalReset(kind));
        }

        /// <summary>
        /// A zone qualifies only if it is loaded, has a zone root, and all nine sample points lie
        /// inside the active area around the player's zone. The scene must also report its centre
        /// as inside and ready. With a hypothetical zone size of 64, half is 32 and the samples sit
        /// at offsets -32, 0 and 32 on each axis.
        /// </summary>
        private static bool IsLoadedLocalZone(Vector2s zone)
        {
            if (Player.m_localPlayer == null || ZNetScene.instance == null || !IsZoneLoaded(zone) || !GetZoneRoots().ContainsKey(zone))
                return false;
            var activeZone = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
            var center = ZoneSystem.GetZonePos(zone);
            var half = ZoneSystem.instance.m_zoneSize / 2f;
            // Corners, edge midpoints and the centre are tested, so a zone only partly inside the
            // active area is rejected.
            foreach (var x in new[] { -half, 0f, half })
                foreach (var z in new[] { -half, 0f, half })
                    if (ZNetScene.OutsideActiveArea(center + new Vector3(x, 0f, z), activeZone)) return false;
            return !ZNetScene.instance.OutsideActiveArea(center) && ZNetScene.instance.IsAreaReady(center);
        }

        /// <summary>
        /// Builds the enabled vegetation prefab names that have a ZNetView, restricted to resource
        /// names for Resources, and hashes them with their _frac variants. It then picks the loaded
        /// zones that lie outside player bases. One zone is handled per frame: matching unbuilt
        /// surface objects are destroyed, then vegetation for that zone is placed again.
        /// </summary>
        private static IEnumerator RunLocalReset(WorldResetKind kind)
        {
            var processed = 0; var removed = 0;
            var label = kind == WorldResetKind.Resources ? "resources" : "nature";
            try
            {
                // Null means no name filter, so every enabled vegetation entry takes part in a
                // nature reset.
                HashSet<string> allowedNames = kind == WorldResetKind.Resources ? GetResourceVegetationNames() : null;
                var names = new HashSet<string>(GetVegetation().Where(v => v.m_enable && v.m_prefab != null && v.m_prefab.GetComponent<ZNetView>() != null && (allowedNames == null || allowedNames.Contains(v.m_prefab.name))).Select(v => v.m_prefab.name), StringComparer.OrdinalIgnoreCase);
                var hashes = GetVegetationPrefabHashes(names);
                var safeZones = CalculatePlayerBaseSafeZones();
                // The target list is a snapshot taken once; each zone is re-checked when its turn
                // comes.
                var targets = GetZoneRoots().Keys.Where(IsLoadedLocalZone).Where(zone => !safeZones.Contains(zone)).ToList();
                ShowLocalMessage("Local " + label + " reset: " + targets.Count + " loaded zone(s), excluding player bases.");
                foreach (var zone in targets)
                {
                    if (!ResetAllowed) break;
                    // The player may move or build between frames, so loading and base protection
                    // are evaluated again per zone.
                    if (!IsLoadedLocalZone(zone) || CalculatePlayerBaseSafeZones().Contains(zone)) continue;
#pragma warning disable CA1031
                    try
                    {
                        // Loaded Location components are re-read per zone, because the set of
                        // loaded objects can change between frames.
                        var locations = UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None).Where(location => location.m_clearArea).ToArray();
                        foreach (var zdo in GetZoneZdos(zone).ToArray())
                        {
                            // Only objects matching the hashes, with no creator, below the dungeon
                            // layer and with a live scene instance are replaced here.
                            if (zdo == null || !zdo.IsValid() || !hashes.Contains(zdo.GetPrefab()) || zdo.GetLong(CreatorHash, 0L) != 0L || zdo.GetPosition().y > DungeonLayerMinY || !GetNetSceneInstances().TryGetValue(zdo, out ZNetView view) || view == null) continue;
                            // Objects inside a location's clear area belong to the location and are
                            // kept too: new vegetation is never placed there.
                            if (locations.Any(location => new Vector2(zdo.GetPosition().x - location.transform.position.x, zdo.GetPosition().z - location.transform.position.z).magnitude < location.m_exteriorRadius)) continue;
                            // Ownership is claimed before the object is disabled and destroyed
                            // through ZNetScene.
                            view.ClaimOwnership();
                            view.gameObject.SetActive(false);
                            ZNetScene.instance.Destroy(view.gameObject);
                            removed++;
                        }
                        // localOnly adds the clear areas of loaded locations, so new vegetation
                        // avoids the same areas that removal just protected. The spawn count is
                        // not used here.
                        SpawnVegetation(zone, names, true);
                        processed++;
                    } catch (Exception error)
                    {
                        Plugin.Instance.Log.LogError("Local " + label + " reset failed in zone " + zone + ": " + error);
                        ShowLocalMessage("Local reset stopped after an error. See the log for details.");
                        // One failing zone ends the whole run. The outer finally still clears the
                        // shared reset state.
                        yield break;
                    }
#pragma warning restore CA1031
                    // This yield sits outside the inner try because C# forbids yield return inside
                    // a try block that has a catch clause.
                    yield return null;
                }
                // "stopped" means ResetAllowed turned false partway through, for example after a
                // permission change.
                ShowLocalMessage("Local " + label + " reset " + (ResetAllowed ? "complete" : "stopped") + ": " + processed + " zone(s), " + removed + " object(s) replaced.");
            }
            finally { worldResetInProgress = false; resetCoroutine = null; }
        }

        /// <summary>
        /// Always runs the client-side variant on the caller. The server-side RemoveDrops is only
        /// reached through ExecuteTool.
        /// </summary>
        internal static void RequestRemoveDrops() { RemoveLocalDrops(); }

        /// <summary>
        /// Finds the centre and character for a server-side drop removal. The host needs the
        /// server-tools right and a ready, living, non-teleporting player. A remote requester must
        /// be an admin with a ready peer whose character ZDO it owns and which carries a player ID.
        /// Fails when the position is not finite.
        /// </summary>
        private static bool TryGetDropCenter(ZRpc requester, out Vector3 center, out ZDOID characterId)
        {
            center = default; characterId = ZDOID.None;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return false;
            if (requester == null)
            {
                var player = Player.m_localPlayer;
                if (!AdminNetworkAccess.ServerTools || player == null || !player.IsOwner() || player.IsDead() || player.IsTeleporting()) return false;
                center = player.transform.position; characterId = player.GetZDOID();
            }
            else
            {
                if (!ServerPolicyEndpoint.IsAdmin(requester) || !requester.IsConnected()) return false;
                var peer = ZNet.instance.GetPeers().FirstOrDefault(p => ReferenceEquals(p.m_rpc, requester) && p.IsReady());
                if (peer == null || peer.m_characterID == ZDOID.None) return false;
                var characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                // The owner check ties the ZDO to this peer's own session, and the player ID check
                // requires a real player character.
                if (characterZdo == null || !characterZdo.IsValid() || characterZdo.GetOwner() != peer.m_uid || characterZdo.GetLong(ZDOVars.s_playerID, 0L) == 0L) return false;
                center = characterZdo.GetPosition(); characterId = peer.m_characterID;
            }
            return characterId != ZDOID.None && FiniteDropPosition(center);
        }

        /// <summary>
        /// All three components must be neither NaN nor infinite. A single bad axis rejects the
        /// position.
        /// </summary>
        private static bool FiniteDropPosition(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) && !float.IsNaN(value.y) &&
                !float.IsInfinity(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        // Server-side only. Loaded objects are claimed and destroyed through their view; others are claimed and
        // destroyed through ZDOMan.
        private static void RemoveDrops(ZRpc requester)
        {
            // The same check runs again for every candidate below, so a requester who loses admin
            // status or swaps characters halfway stops the loop.
            if (!TryGetDropCenter(requester, out var center, out var characterId) || ZNetScene.instance == null)
            {
                Reply(requester, "Remove Drops requires a ready character and current admin / host permission.");
                return;
            }
            var network = ZNet.instance; var manager = ZDOMan.instance; var scene = ZNetScene.instance;
            var removed = 0;
            try
            {
                // Zones covering the square from centre minus 50 m to centre plus 50 m on X and Z.
                // The exact circular cut is applied later by IsRemovableDrop.
                var minZone = ZoneSystem.GetZone(center - new Vector3(RemoveDropsRadius, 0f, RemoveDropsRadius));
                var maxZone = ZoneSystem.GetZone(center + new Vector3(RemoveDropsRadius, 0f, RemoveDropsRadius));
                // A set, so a ZDO listed under more than one zone is handled once.
                var candidates = new HashSet<ZDO>();
                for (var x = minZone.x; x <= maxZone.x; x++)
                    for (var z = minZone.y; z <= maxZone.y; z++)
                        foreach (var zdo in GetZoneZdos(new Vector2s(x, z))) candidates.Add(zdo);
                foreach (var zdo in candidates)
                {
                    // The managers must be the same instances and the requester must still resolve
                    // to the same character. Otherwise the loop aborts and reports a partial
                    // count.
                    if (!ReferenceEquals(ZNet.instance, network) || !ReferenceEquals(ZDOMan.instance, manager) || !ReferenceEquals(ZNetScene.instance, scene) ||
                        !TryGetDropCenter(requester, out _, out var currentCharacterId) || currentCharacterId != characterId)
                    { throw new InvalidOperationException("Connection, character or permission changed."); }
                    if (!IsRemovableDrop(zdo, center, scene, out ZNetView view)) continue;

                    // Loaded drops are claimed and destroyed through their view. Unloaded ones are
                    // claimed by setting the server session as owner and destroyed through ZDOMan.
                    // Either is skipped when ownership did not take.
                    if (view != null) { view.ClaimOwnership(); if (!view.IsOwner()) continue; view.Destroy(); }
                    else { zdo.SetOwner(ZDOMan.GetSessionID()); if (!zdo.IsOwner()) continue; manager.DestroyZDO(zdo); }
                    removed++;
                }
                Reply(requester, "Removed " + removed + " dropped item stack(s) within " + RemoveDropsRadius.ToString("0") + " m.");
            }
            catch (Exception error)
            {
                Plugin.Instance.Log.LogError("Remove Drops stopped after " + removed + " item stack(s): " + error);
                Reply(requester, "Remove Drops stopped after " + removed + " item stack(s). See Open log messages for details.");
            }
        }

        // Only loose item drops qualify: pieces, characters, containers, tombstones and fish still in water are kept.
        private static bool IsRemovableDrop(ZDO zdo, Vector3 center, ZNetScene scene, out ZNetView view)
        {
            // The view stays null when the drop has no loaded instance. Callers use that to choose
            // between view and ZDO removal.
            view = null;
            // The distance test is 3D and inclusive at exactly the radius. Built items flagged as
            // pieces are rejected here from ZDO data alone.
            if (zdo == null || !zdo.IsValid() || !FiniteDropPosition(zdo.GetPosition()) ||
                (zdo.GetPosition() - center).sqrMagnitude > RemoveDropsRadius * RemoveDropsRadius || zdo.GetBool(ZDOVars.s_piece, false)) return false;
            var prefab = scene.GetPrefab(zdo.GetPrefab());
            // The prefab must be an ItemDrop and must not be a character, container or tombstone.
            // A Piece prefab passes only if it also has a Rigidbody.
            if (prefab == null || prefab.GetComponent<ItemDrop>() == null || prefab.GetComponent<Character>() != null || prefab.GetComponent<Container>() != null ||
                prefab.GetComponent<TombStone>() != null || (prefab.GetComponent<Piece>() != null && prefab.GetComponent<Rigidbody>() == null)) return false;
            // When an instance is loaded, it must be a non-piece ItemDrop whose valid view points
            // back to this very ZDO.
            var instance = scene.FindInstance(zdo.m_uid);
            if (instance != null)
            {
                var item = instance.GetComponent<ItemDrop>(); view = instance.GetComponent<ZNetView>();
                if (item == null || item.IsPiece() || view == null || !view.IsValid() || view.GetZDO() != zdo) return false;
            }
            // Fish are only removed when loaded and out of water. An unloaded fish has no instance
            // and is always kept.
            if (prefab.GetComponent<Fish>() != null)
            {
                var fish = instance != null ? instance.GetComponent<Fish>() : null;
                if (fish == null || !fish.IsOutOfWater()) return false;
            }
            return true;
        }

        /// <summary>
        /// Snapshot of who asked for a terrain reset and where they stood. ValidateTerrainRequest
        /// compares live state against it before every step. Rpc is null for host or local
        /// requests, Player is set only for those, and Character/CharacterZdo only for remote ones.
        /// CharacterId is the player ID.
        /// </summary>
        private sealed class TerrainRequest
        {
            internal ZNet Network; internal ZRpc Rpc; internal string Nonce;
            internal Player Player; internal ZDO Character; internal ZDOID CharacterZdo;
            internal long CharacterId; internal bool Admin; internal bool Local; internal int Generation;
            internal Vector3 Center;
        }

        /// <summary>
        /// Radii outside 1..MaximumRadius are ignored without a message. The host or a client in
        /// local terrain mode runs the reset directly; other clients send the radius to the server.
        /// </summary>
        internal static void RequestTerrainReset(int radius)
        {
            if (radius < 1 || radius > AdminTerrainData.MaximumRadius) return;
            if (!AdminNetworkAccess.TerrainAvailable) { ShowLocalMessage(AdminNetworkAccess.TerrainStatus); return; }
            if (ZNet.instance.IsServer() || AdminNetworkAccess.LocalTerrain) StartCheckedTerrainReset(null, null, radius);
            else AdminNetworkAccess.SendTerrainRequest(radius);
        }

        /// <summary>
        /// Entry point for the tool RPC. NumberStyles.None accepts digits only, so "20" parses
        /// while "-5", "+5" and " 20" are rejected with the range message.
        /// </summary>
        private static void StartTerrainReset(ZRpc requester, string argument)
        {
            if (requester != null && !ServerPolicyEndpoint.IsAdmin(requester)) return;
            if (!int.TryParse(argument, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var radius))
            { Reply(requester, "Terrain radius must be a whole number from 1 to 50 metres."); return; }
            StartCheckedTerrainReset(requester, null, radius);
        }
        /// <summary>
        /// Checks radius and world readiness, reads the terrain grid from the zone prefab, builds
        /// and validates the request, then claims the shared reset state and starts the coroutine.
        /// Any failure before the coroutine starts releases the state and reports the reason.
        /// </summary>
        internal static void StartCheckedTerrainReset(ZRpc requester, string nonce, int radius)
        {
            if (radius < 1 || radius > AdminTerrainData.MaximumRadius) { Reply(requester, "Terrain radius must be a whole number from 1 to 50 metres."); return; }
            if (worldResetInProgress || ZNet.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
            { Reply(requester, "A reset is already running or world data is not ready."); return; }
            try
            {
                // Capture the terrain grid before the first yield.
                var heightmap = ZoneSystem.instance.m_zonePrefab?.GetComponentInChildren<Heightmap>();
                // The grid width must be 2..256 samples and the scale must be finite and positive.
                // Width times scale becomes the tile size used to map samples to world positions.
                if (heightmap == null || heightmap.m_width < 2 || heightmap.m_width > 256 || !AdminTerrainData.Finite(heightmap.m_scale) || heightmap.m_scale <= 0f)
                    throw new InvalidOperationException("Unsupported terrain grid; reset cancelled.");
                var request = CreateTerrainRequest(requester, nonce); ValidateTerrainRequest(request);
                // The state is claimed only after validation succeeded, so a rejected request
                // never blocks other resets.
                resetNetwork = ZNet.instance; resetRequester = requester; resetIsLocal = request.Local; worldResetInProgress = true;
                Reply(requester, "Checking terrain and building ownership within " + radius + " m...");
                var coroutine = Plugin.Instance.StartCoroutine(RunTerrainReset(request, radius, heightmap.m_width, heightmap.m_width * heightmap.m_scale));
                // StartCoroutine runs the first step at once, and that step may already have ended
                // and called EndTerrainReset. The handle is kept only if the reset is still
                // running.
                if (worldResetInProgress) resetCoroutine = coroutine;
            }
            catch (Exception error)
            { EndTerrainReset(); TerrainFailure(requester, error); }
        }
        /// <summary>
        /// For a local request the player must exist, and Local is true only on a non-server
        /// client. Admin is granted only to a host with the server-tools right. For a remote
        /// request the data comes from the ready peer's character ZDO; a missing player ID leaves
        /// CharacterId at 0, which validation rejects.
        /// </summary>
        private static TerrainRequest CreateTerrainRequest(ZRpc rpc, string nonce)
        {
            var request = new TerrainRequest { Network = ZNet.instance, Rpc = rpc, Nonce = nonce, Generation = AdminNetworkAccess.Generation };
            if (rpc == null)
            {
                request.Player = Player.m_localPlayer ?? throw new InvalidOperationException("Your character is not ready yet.");
                request.CharacterId = request.Player.GetPlayerID(); request.Center = request.Player.transform.position;
                request.Local = !ZNet.instance.IsServer();
                request.Admin = !request.Local && AdminNetworkAccess.ServerTools;
            }
            else
            {
                var peer = ZNet.instance.GetPeers().FirstOrDefault(p => ReferenceEquals(p.m_rpc, rpc) && p.IsReady());
                request.CharacterZdo = peer?.m_characterID ?? ZDOID.None;
                request.Character = request.CharacterZdo == ZDOID.None ? null : ZDOMan.instance.GetZDO(request.CharacterZdo);
                if (request.Character == null) throw new InvalidOperationException("Your character is not ready yet.");
                request.CharacterId = request.Character.GetLong(ZDOVars.s_playerID, 0L); request.Center = request.Character.GetPosition();
                request.Admin = ServerPolicyEndpoint.IsAdmin(rpc);
            }
            return request;
        }
        /// <summary>
        /// Throws unless everything captured in the request still holds. Local requests need the
        /// same player object, alive, not teleporting or in the intro, the same player ID and
        /// generation, and the right for the chosen mode. Remote requests need a connected ready
        /// peer on the server with the same owned character ZDO, a passing guard, unchanged admin
        /// status, and either a valid nonce or admin when no nonce was given.
        /// </summary>
        private static void ValidateTerrainRequest(TerrainRequest request)
        {
            if (!ReferenceEquals(ZNet.instance, request.Network) || request.CharacterId == 0L)
                throw new InvalidOperationException("Connection or character changed; reset cancelled.");
            Vector3 position;
            if (request.Rpc == null)
            {
                var player = Player.m_localPlayer;
                if (!ReferenceEquals(request.Player, player) || player == null || !player.IsOwner() || player.IsDead() || player.IsTeleporting() ||
                    player.InIntro() || player.GetPlayerID() != request.CharacterId || AdminNetworkAccess.Generation != request.Generation || (request.Local ? !AdminNetworkAccess.LocalTerrain : !AdminNetworkAccess.ServerTools))
                    throw new InvalidOperationException("Connection, character or permission changed; reset cancelled.");
                position = player.transform.position;
            }
            else
            {
                var peer = ZNet.instance.GetPeers().FirstOrDefault(p => ReferenceEquals(p.m_rpc, request.Rpc) && p.IsReady() && p.m_rpc.IsConnected());
                var character = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (!ZNet.instance.IsServer() || peer == null || peer.m_characterID != request.CharacterZdo || !ReferenceEquals(character, request.Character) ||
                    character == null || !character.IsValid() || character.GetOwner() != peer.m_uid || character.GetLong(ZDOVars.s_playerID, 0L) != request.CharacterId ||
                    !AdminTerrainServer.GuardAllows(request.Rpc) || (request.Admin && !ServerPolicyEndpoint.IsAdmin(request.Rpc)) ||
                    (request.Nonce == null ? !ServerPolicyEndpoint.IsAdmin(request.Rpc) : !AdminTerrainServer.Allows(request.Rpc, request.Nonce)))
                    throw new InvalidOperationException("Connection, character or admin permission changed; reset cancelled.");
                position = character.GetPosition();
            }
            // Terrain under the dungeon layer only. A non-finite position is treated the same way.
            if (!AdminTerrainData.Finite(position.x) || !AdminTerrainData.Finite(position.y) || !AdminTerrainData.Finite(position.z) || position.y >= DungeonLayerMinY)
                throw new InvalidOperationException("Leave the dungeon before resetting terrain.");
            // Squared distances are compared: moving 0.3 m gives 0.09, which exceeds 0.0625, so
            // the check fails and nothing is written.
            if ((position - request.Center).sqrMagnitude > .25f * .25f)
                throw new InvalidOperationException("Your character moved during the check. Stand still and try again.");
        }
        /// <summary>
        /// One planned change for a terrain ZDO, together with the identity, revisions and position
        /// seen when it was planned. These are compared again before anything is committed.
        /// </summary>
        private sealed class TerrainWrite
        {
            internal ZDO Zdo; internal ZDOID Id; internal uint Revision; internal ushort OwnerRevision;
            internal Vector3 Position; internal byte[] Payload; internal bool Delete; internal int Samples;
        }
        /// <summary>
        /// Drives PrepareAndResetTerrain step by step so that an exception from any step is
        /// reported through TerrainFailure instead of escaping Unity's coroutine runner. The
        /// finally disposes the inner iterator and always releases the shared reset state.
        /// </summary>
        private static IEnumerator RunTerrainReset(TerrainRequest request, int radius, int width, float tileSize)
        {
            var operation = PrepareAndResetTerrain(request, radius, width, tileSize);
            try
            {
                for (;;)
                {
                    object step;
                    try { if (!operation.MoveNext()) break; step = operation.Current; }
                    catch (Exception error) { TerrainFailure(request.Rpc, error); break; }
                    yield return step;
                }
            }
            finally
            {
                try { (operation as IDisposable)?.Dispose(); } finally { EndTerrainReset(); }
            }
        }
        /// <summary>
        /// Works in two phases. It captures the pieces and terrain within the radius, validates
        /// building ownership, and plans a write for each terrain ZDO, one per frame with
        /// revalidation. It then captures again and requires an identical terrain set with
        /// unchanged revisions, owners and positions. Only then does it take ownership and apply
        /// every write in a single frame, so either nothing or everything is written.
        /// </summary>
        private static IEnumerator PrepareAndResetTerrain(TerrainRequest request, int radius, int width, float tileSize)
        {
            // The first yield moves all work out of the request call. Validation runs first after
            // it.
            yield return null; ValidateTerrainRequest(request);
            var scene = new AdminTerrainScene(tileSize);
            var initial = scene.Capture(request.Center, radius, request.Local);
            AdminTerrainOwnership.Validate(initial.Pieces, request.CharacterId, request.Admin, request.Center.x, request.Center.z, radius);
            var writes = new List<TerrainWrite>(); var boundary = 0;
            foreach (var zdo in initial.Terrain)
            {
                ValidateTerrainRequest(request);
                var write = new TerrainWrite { Zdo = zdo, Id = zdo.m_uid, Revision = zdo.DataRevision, OwnerRevision = zdo.OwnerRevision, Position = zdo.GetPosition() };
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab()) ?? throw new InvalidOperationException("Terrain prefab disappeared.");
                // Terrain compiler tiles hold their edits as a compressed blob, which is
                // decompressed, reset within the radius on a copy, and recompressed only if
                // samples changed.
                if (prefab.GetComponent<TerrainComp>() != null)
                {
                    // Work on a copy and write only if something really intersects. Neighbouring tiles therefore keep
                    // their bytes, while partially covered tiles keep native defaults elsewhere.
                    if (zdo.GetByteArray(ZDOVars.s_TCData) is { } blob)
                    {
                        var copy = AdminTerrainData.Reset(Utils.Decompress(blob), write.Position.x, write.Position.z, tileSize,
                            request.Center.x, request.Center.y, request.Center.z, radius, out var changed, width);
                        if (changed > 0) { write.Payload = Utils.Compress(copy); write.Samples = changed; }
                    }
                }
                else if (prefab.GetComponent<TerrainModifier>() is { } modifier && modifier.m_playerModifiction && prefab.GetComponent<Piece>() == null)
                {
                    var distance = new Vector2(write.Position.x - request.Center.x, write.Position.z - request.Center.z).magnitude;
                    var reach = modifier.GetRadius() * (modifier.m_square ? Mathf.Sqrt(2f) : 1f) + 2f;
                    if (distance + reach <= radius) write.Delete = true;
                    else if (distance - reach <= radius) boundary++;
                }
                // Every terrain ZDO gets an entry, even without a change, so the final revision
                // check covers all of them.
                writes.Add(write); yield return null;
            }
            ValidateTerrainRequest(request);
            var final = scene.Capture(request.Center, radius, request.Local);
            AdminTerrainOwnership.Validate(final.Pieces, request.CharacterId, request.Admin, request.Center.x, request.Center.z, radius);
            // Any added, removed or modified terrain object since the first capture cancels the
            // reset before anything is written.
            if (!new HashSet<ZDO>(initial.Terrain).SetEquals(final.Terrain) ||
                writes.Any(w => !w.Zdo.IsValid() || w.Id != w.Zdo.m_uid || w.Revision != w.Zdo.DataRevision || w.OwnerRevision != w.Zdo.OwnerRevision || w.Position != w.Zdo.GetPosition()))
                throw new InvalidOperationException("Terrain changed during the check. Nothing was reset; try again.");
            // A session ID of 0 means ownership cannot be taken, so the reset stops before any
            // write.
            var session = GetSessionId(); if (session == 0L) throw new InvalidOperationException("Network ownership is not ready; reset cancelled.");
            // No yield happens inside this loop, so the commit cannot interleave with other
            // frames.
            foreach (var write in writes) if (write.Payload != null || write.Delete)
            {
                SetZdoOwner(write.Zdo, session);
                if (write.Delete) DestroyZdo(write.Zdo);
                else { write.Zdo.Set(ZDOVars.s_TCData, write.Payload); ZDOMan.instance.ForceSendZDO(write.Id); }
            }
            Reply(request.Rpc, "Terrain reset (" + radius + " m): " + writes.Count(w => w.Payload != null) + " tiles, " + writes.Sum(w => w.Samples) + " samples, " + writes.Count(w => w.Delete) + " old edits restored." +
                (boundary == 0 ? "" : " " + boundary + " old edits overlap the boundary and were retained."));
        }
        /// <summary>
        /// The log gets the full exception, while the requester only receives its message.
        /// </summary>
        private static void TerrainFailure(ZRpc requester, Exception error)
        {
            Plugin.Instance.Log.LogError("Terrain reset cancelled: " + error);
            Reply(requester, "Terrain reset cancelled: " + error.Message);
        }
        /// <summary>
        /// Clears every shared reset field, including resetIsLocal, which the world-reset paths
        /// leave as they are.
        /// </summary>
        private static void EndTerrainReset() { worldResetInProgress = false; resetCoroutine = null; resetRequester = null; resetNetwork = null; resetIsLocal = false; }
        /// <summary>
        /// Server-side reset. It broadcasts the start message, picks the operation for the kind,
        /// and lets the operation report its outcome through the completion callback. It drives the
        /// operation manually so that an exception ends it with a logged failure message. If
        /// ResetAllowed turned false, the result is replaced with a "stopped" message before the
        /// final broadcast.
        /// </summary>
        private static IEnumerator RunWorldReset(WorldResetKind kind)
        {
            var result = "World reset finished.";
            BroadcastMessage(GetWorldResetStartMessage(kind));

            IEnumerator operation;
            switch (kind)
            {
                case WorldResetKind.Dungeons:
                    operation = ResetDungeonsAsync(message => result = message);
                    break;

                case WorldResetKind.Resources:
                    operation = ResetVegetationAsync(GetResourceVegetationNames(), "resources", message => result = message);
                    break;

                case WorldResetKind.Nature:
                    operation = ResetVegetationAsync(null, "nature", message => result = message);
                    break;

                default:
                    // A kind outside the enum completes at once with a failure message.
                    operation = FailAsync("Unknown world reset request.", message => result = message);
                    break;
            }
            for (;;)
            {
                object step;
                // The operation checks ResetAllowed after each yield, so a lost connection or admin
                // right stops it there and it releases the zone it was loading.
                try { if (!operation.MoveNext()) break; step = operation.Current; }
                catch (Exception error) { result = "World reset failed: " + error.GetBaseException().Message; Plugin.Instance.Log.LogError(error); break; }
                yield return step;
            }
            if (!ResetAllowed) result = "World reset stopped: connection or admin permission changed.";
            BroadcastMessage(result);
            worldResetInProgress = false;
        }

        private static string GetWorldResetStartMessage(WorldResetKind kind)
        {
            switch (kind)
            {
                case WorldResetKind.Dungeons:
                    return "Dungeon reset started. Do not enter dungeon portals until it finishes.";

                case WorldResetKind.Resources:
                    return "Resource reset started. Resource nodes will be refreshed zone by zone.";

                case WorldResetKind.Nature:
                    return "Nature regeneration started. Vegetation will be refreshed zone by zone.";

                default:
                    return "World reset started.";
            }
        }

        /// <summary>
        /// Reports the message and ends without yielding, so the driver loop stops on its first
        /// MoveNext.
        /// </summary>
        private static IEnumerator FailAsync(string message, Action<string> complete)
        {
            complete(message);
            yield break;
        }

        /// <summary>
        /// Refuses to start while any player stands in the dungeon layer. Otherwise it resets each
        /// placed dungeon location outside player bases, loading and releasing its zone one at a
        /// time. Progress is broadcast every ten resets, so 25 locations give messages at 10 and
        /// 20.
        /// </summary>
        private static IEnumerator ResetDungeonsAsync(Action<string> complete)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                complete("Dungeon reset failed: world data is not ready yet.");
                yield break;
            }
            var playerInDungeon = GetPlayerInDungeonLayer();
            if (!string.IsNullOrEmpty(playerInDungeon))
            {
                complete("Dungeon reset cancelled: " + playerInDungeon + " appears to be inside a dungeon.");
                yield break;
            }
            // ToList takes a snapshot, so the loop does not enumerate the dictionary that
            // ResetLocation writes into.
            var dungeonLocations = GetLocationInstances()
                .Where(pair => IsPlacedLocation(pair.Value) && IsDungeonLocation(pair.Value))
                .ToList();
            var safeZones = CalculatePlayerBaseSafeZones();
            var regenerated = 0; var skippedSafeZones = 0; var failed = 0;
            foreach (var pair in dungeonLocations)
            {
                if (safeZones.Contains(pair.Key)) { skippedSafeZones++; continue; }
                // Checked before loading and again after, so lost permission stops the run without
                // leaving a zone in the manual set.
                if (!ResetAllowed) yield break;
                yield return LoadZone(pair.Key);
                if (!ResetAllowed)
                {
                    ReleaseZone(pair.Key);
                    yield break;
                }
                // A zone still not loaded after the timeout is counted as failed and released.
                if (!IsZoneLoaded(pair.Key) || !GetZoneRoots().ContainsKey(pair.Key)) { failed++; ReleaseZone(pair.Key); continue; }
                ResetLocation(pair.Key, pair.Value);
                ReleaseZone(pair.Key);
                regenerated++;
                if (regenerated % 10 == 0) BroadcastMessage("Dungeon reset: " + regenerated + "/" + dungeonLocations.Count + " locations reset.");
                yield return null;
            }
            complete("Dungeon reset complete. Reset " + regenerated + " dungeon location(s)." +
                (skippedSafeZones > 0 ? " Skipped " + skippedSafeZones + " location(s) near player bases." : "") +
                (failed > 0 ? " " + failed + " zone(s) failed to load." : ""));
        }

        /// <summary>
        /// The label "resources" selects the broader hash set that includes every registered
        /// resource prefab. Any other label uses vegetation entries only. For each generated zone
        /// outside player bases it loads the zone, removes matching objects, places vegetation
        /// again and releases the zone. Progress is broadcast every 50 zones.
        /// </summary>
        private static IEnumerator ResetVegetationAsync(HashSet<string> allowedNames, string label, Action<string> complete)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                complete(label + " reset failed: world data is not ready yet.");
                yield break;
            }

            var prefabHashes = label.Equals("resources", StringComparison.OrdinalIgnoreCase)
                ? GetResourcePrefabHashes(allowedNames)
                : GetVegetationPrefabHashes(allowedNames);
            // An empty set would remove nothing, so the reset reports a failure instead of walking
            // every zone.
            if (prefabHashes.Count == 0)
            {
                complete(label + " reset failed: no matching vegetation prefabs were found.");
                yield break;
            }

            var safeZones = CalculatePlayerBaseSafeZones();
            var generatedZones = GetGeneratedZones();
            // ToList copies the live generated-zone set before the loop loads and releases zones.
            var zones = GetGeneratedZones().Where(zone => !safeZones.Contains(zone)).ToList();
            var skippedSafeZones = GetGeneratedZones().Count - zones.Count;
            // Build the prefab cache in one generated-zone pass before any generated zone is replaced.
            var resettableZdosByZone = GetResettableZdosByZone(prefabHashes, generatedZones, safeZones);
            var removed = 0;
            var spawned = 0;
            var processed = 0;
            var failed = 0;

            foreach (var zone in zones)
            {
                if (!ResetAllowed) yield break;
                yield return LoadZone(zone);
                if (!ResetAllowed)
                {
                    ReleaseZone(zone);
                    yield break;
                }
                if (!IsZoneLoaded(zone) || !GetZoneRoots().ContainsKey(zone))
                {
                    failed++;
                    ReleaseZone(zone);
                    continue;
                }

                // The cached list from the earlier pass catches objects that the live zone list
                // may not show.
                removed += RemoveZdos(zone, prefabHashes, resettableZdosByZone);
                // allowedNames null places all enabled vegetation; otherwise only the allowed
                // entries.
                spawned += SpawnVegetation(zone, allowedNames);
                ReleaseZone(zone);
                processed++;

                if (processed % 50 == 0)
                    BroadcastMessage(label + " reset: " + processed + "/" + zones.Count + " zones processed.");

                yield return null;
            }

            complete(label + " reset complete. Processed " + processed + " zone(s), removed " + removed + " object(s), spawned " + spawned + " object(s)." +
                (skippedSafeZones > 0 ? " Skipped " + skippedSafeZones + " zone(s) near player bases." : "") +
                (failed > 0 ? " " + failed + " zone(s) failed to load." : ""));
        }

        /// <summary>
        /// Scans every ZDO for base markers: items from SafeZoneItemNames that have a creator, or
        /// any object from SafeZoneObjectNames. Each marker protects its zone and all eight
        /// neighbours. For example, a creator-owned chest in zone (4,-2) protects x 3..5 and y
        /// -3..-1. Returns an empty set when ZDOMan is missing.
        /// </summary>
        private static HashSet<Vector2s> CalculatePlayerBaseSafeZones()
        {
            var safeZones = new HashSet<Vector2s>();
            if (ZDOMan.instance == null) return safeZones;

            const int safeZoneSize = 1;
            var itemHashes = GetStableHashes(SafeZoneItemNames);
            var objectHashes = GetStableHashes(SafeZoneObjectNames);
            foreach (var zdo in GetAllZdos())
            {
                var prefab = zdo.GetPrefab();
                if (!objectHashes.Contains(prefab) && !(itemHashes.Contains(prefab) && zdo.GetLong(CreatorHash, 0L) != 0L)) continue;
                var zone = ZoneSystem.GetZone(GetZdoPosition(zdo));
                for (var x = -safeZoneSize; x <= safeZoneSize; x++)
                    for (var z = -safeZoneSize; z <= safeZoneSize; z++)
                        safeZones.Add(new Vector2s(zone.x + x, zone.y + z));
            }
            return safeZones;
        }

        private static HashSet<int> GetStableHashes(IEnumerable<string> names)
        {
            return new HashSet<int>(names.Select(name => name.GetStableHashCode()));
        }

        /// <summary>
        /// Pokes the zone once per frame until it loads, permission is lost or 600 frames pass. A
        /// zone that is already loaded is never added to ManuallyLoadedZones, so ReleaseZone later
        /// leaves it alone.
        /// </summary>
        private static IEnumerator LoadZone(Vector2s zone)
        {
            var frames = 0;
            while (ResetAllowed && !IsZoneLoaded(zone) && frames < ZoneLoadTimeoutFrames)
            {
                PokeLocalZoneMethod.Invoke(ZoneSystem.instance, new object[] { zone });
                ManuallyLoadedZones.Add(zone);
                frames++;
                yield return null;
            }
        }

        private static bool IsZoneLoaded(Vector2s zone)
        {
            return ZoneSystem.instance != null && Convert.ToBoolean(IsZoneLoadedMethod.Invoke(ZoneSystem.instance, new object[] { zone }));
        }

        /// <summary>
        /// The instance is boxed into an object so that FieldInfo.SetValue changes that box, and
        /// the box is written back into the dictionary. With a value type, setting the field on the
        /// local copy would not persist. Clearing m_placed lets placement run again; the location's
        /// surroundings are cleared first.
        /// </summary>
        private static void ResetLocation(Vector2s zone, ZoneSystem.LocationInstance location)
        {
            var locationData = LocationInstanceLocationField.GetValue(location);
            if (locationData == null) return;

            var position = (Vector3)LocationInstancePositionField.GetValue(location);
            var exteriorRadius = Convert.ToSingle(ZoneLocationExteriorRadiusField.GetValue(locationData));

            object updatedLocation = location;
            LocationInstancePlacedField.SetValue(updatedLocation, false);
            GetLocationInstances()[zone] = (ZoneSystem.LocationInstance)updatedLocation;

            ClearZdosWithinDistance(zone, position, exteriorRadius);
            SpawnLocation(zone);
        }

        /// <summary>
        /// Needs the zone root and its heightmap, and returns quietly when either is missing. The
        /// ZoneSystem's shared temp lists are emptied before PlaceLocations is called in Ghost
        /// mode, and the GameObjects it reports are destroyed afterwards.
        /// </summary>
        private static void SpawnLocation(Vector2s zone)
        {
            var zoneSystem = ZoneSystem.instance;
            ZoneSystem.ZoneData zoneData;
            if (!GetZoneRoots().TryGetValue(zone, out zoneData)) return;

            var root = (GameObject)ZoneDataRootField.GetValue(zoneData);
            if (root == null) return;

            var heightmap = root.GetComponentInChildren<Heightmap>();
            if (heightmap == null) return;

            var clearAreas = GetTempClearAreas();
            var spawnedObjects = GetTempSpawnedObjects();
            clearAreas.Clear();
            spawnedObjects.Clear();

            PlaceLocationsMethod.Invoke(zoneSystem, new object[]
            {
                zone,
                ZoneSystem.GetZonePos(zone),
                root.transform,
                heightmap,
                clearAreas,
                ZoneSystem.SpawnMode.Ghost,
                spawnedObjects
            });

            DestroyGhostObjects(spawnedObjects);
        }

        /// <summary>
        /// When allowedNames is given, the ZoneSystem's vegetation list is swapped for clones whose
        /// enable flag stays on only for allowed, enabled entries. The finally restores the
        /// original list even if placement throws. Returns how many objects placement reported.
        /// </summary>
        private static int SpawnVegetation(Vector2s zone, HashSet<string> allowedNames, bool localOnly = false)
        {
            var zoneSystem = ZoneSystem.instance;
            ZoneSystem.ZoneData zoneData;
            if (!GetZoneRoots().TryGetValue(zone, out zoneData)) return 0;

            var root = (GameObject)ZoneDataRootField.GetValue(zoneData);
            if (root == null) return 0;

            var heightmap = root.GetComponentInChildren<Heightmap>();
            if (heightmap == null) return 0;

            var vegetation = GetVegetation();
            List<ZoneSystem.ZoneVegetation> temporaryVegetation = null;
            if (allowedNames != null)
            {
                temporaryVegetation = new List<ZoneSystem.ZoneVegetation>(vegetation.Count);
                foreach (var entry in vegetation)
                {
                    // Clones are edited so the game's own entries keep their enable flags.
                    var clone = entry.Clone();
                    ZoneVegetationEnableField.SetValue(clone, entry.m_enable && allowedNames.Contains(GetVegetationPrefabName(entry)));
                    temporaryVegetation.Add(clone);
                }
                ZoneSystemVegetationField.SetValue(zoneSystem, temporaryVegetation);
            }
            // GetClearAreas returns the ZoneSystem's shared temp list. localOnly appends the clear
            // areas of loaded locations to it.
            var clearAreas = GetClearAreas(zone);
            if (localOnly)
                foreach (var location in UnityEngine.Object.FindObjectsByType<Location>(FindObjectsSortMode.None))
                    if (location.m_clearArea) clearAreas.Add((ZoneSystem.ClearArea)ClearAreaConstructor.Invoke(new object[] { location.transform.position, location.m_exteriorRadius }));
            var spawnedObjects = GetTempSpawnedObjects();
            spawnedObjects.Clear();

            try
            {
                PlaceVegetationMethod.Invoke(zoneSystem, new object[]
                {
                    zone,
                    ZoneSystem.GetZonePos(zone),
                    root.transform,
                    heightmap,
                    clearAreas,
                    ZoneSystem.SpawnMode.Ghost,
                    spawnedObjects
                });
            }
            finally
            {
                if (temporaryVegetation != null)
                    ZoneSystemVegetationField.SetValue(zoneSystem, vegetation);
            }

            // The count is taken before DestroyGhostObjects empties the list.
            var spawned = spawnedObjects.Count;
            DestroyGhostObjects(spawnedObjects);
            return spawned;
        }

        private static void DestroyGhostObjects(List<GameObject> spawnedObjects)
        {
            foreach (var spawnedObject in spawnedObjects)
                if (spawnedObject != null) UnityEngine.Object.Destroy(spawnedObject);
            spawnedObjects.Clear();
        }

        /// <summary>
        /// Reuses and clears the ZoneSystem's shared temp list. It adds one area for the zone's
        /// location only when that location has clear-area enabled, so the list holds zero or one
        /// entry.
        /// </summary>
        private static List<ZoneSystem.ClearArea> GetClearAreas(Vector2s zone)
        {
            var clearAreas = GetTempClearAreas();
            clearAreas.Clear();

            ZoneSystem.LocationInstance location;
            if (!GetLocationInstances().TryGetValue(zone, out location)) return clearAreas;

            var locationData = LocationInstanceLocationField.GetValue(location);
            if (locationData == null || !Convert.ToBoolean(ZoneLocationClearAreaField.GetValue(locationData))) return clearAreas;

            var position = (Vector3)LocationInstancePositionField.GetValue(location);
            var exteriorRadius = Convert.ToSingle(ZoneLocationExteriorRadiusField.GetValue(locationData));
            var clearArea = ClearAreaConstructor.Invoke(new object[] { position, exteriorRadius });
            clearAreas.Add((ZoneSystem.ClearArea)clearArea);

            return clearAreas;
        }

        /// <summary>
        /// Only zones this class loaded itself are released. Each loaded instance in the zone has
        /// its ZDO link reset, its GameObject destroyed and its scene mapping removed, then the
        /// zone root is destroyed and dropped from the zone table.
        /// </summary>
        private static void ReleaseZone(Vector2s zone)
        {
            if (!ManuallyLoadedZones.Remove(zone)) return;

            var zdos = GetZoneZdos(zone);
            if (zdos != null && ZNetScene.instance != null)
            {
                foreach (var zdo in zdos.ToList())
                {
                    var instances = GetNetSceneInstances();
                    ZNetView view;
                    if (instances.TryGetValue(zdo, out view))
                    {
                        view.ResetZDO();
                        UnityEngine.Object.Destroy(view.gameObject);
                        instances.Remove(zdo);
                    }
                }
            }

            var zoneRoots = GetZoneRoots();
            ZoneSystem.ZoneData root;
            if (zoneRoots.TryGetValue(zone, out root))
            {
                var rootObject = (GameObject)ZoneDataRootField.GetValue(root);
                if (rootObject != null) UnityEngine.Object.Destroy(rootObject);
                zoneRoots.Remove(zone);
            }
        }

        /// <summary>
        /// Removes matching objects from the zone. Each candidate is re-checked against the prefab
        /// hashes and its current position at removal time.
        /// </summary>
        private static int RemoveZdos(Vector2s zone, HashSet<int> prefabHashes, Dictionary<Vector2s, List<ZDO>> resettableZdosByZone)
        {
            var removed = 0;
            var zdosToRemove = new HashSet<ZDO>();
            List<ZDO> cachedZdos;
            if (resettableZdosByZone.TryGetValue(zone, out cachedZdos))
                foreach (var zdo in cachedZdos) zdosToRemove.Add(zdo);

            var zdos = GetZoneZdos(zone);
            if (zdos != null)
                foreach (var zdo in zdos) zdosToRemove.Add(zdo);

            // Cached and currently listed ZDOs are merged so that each is removed at most once.
            // Objects above y 1000 and inside the location's clear area are kept: neither is placed
            // again here.
            var clearAreas = GetClearAreas(zone);
            foreach (var zdo in zdosToRemove.ToList())
            {
                if (zdo == null || !zdo.IsValid() || !prefabHashes.Contains(zdo.GetPrefab())) continue;
                var position = GetZdoPosition(zdo);
                if (position.y > DungeonLayerMinY || clearAreas.Any(area => new Vector2(position.x - area.m_center.x, position.z - area.m_center.z).magnitude < area.m_radius)) continue;
                RemoveZdo(zdo);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// A single pass over all ZDOs groups objects with matching prefabs by the zone of their
        /// position. Objects outside generated zones or inside safe zones are left out.
        /// </summary>
        private static Dictionary<Vector2s, List<ZDO>> GetResettableZdosByZone(HashSet<int> prefabHashes, HashSet<Vector2s> generatedZones, HashSet<Vector2s> safeZones)
        {
            var zdosByZone = new Dictionary<Vector2s, List<ZDO>>();
            foreach (var zdo in GetAllZdos())
            {
                if (zdo == null || !prefabHashes.Contains(zdo.GetPrefab())) continue;

                var zone = ZoneSystem.GetZone(GetZdoPosition(zdo));
                if (!generatedZones.Contains(zone) || safeZones.Contains(zone)) continue;

                List<ZDO> zdos;
                if (!zdosByZone.TryGetValue(zone, out zdos))
                {
                    zdos = new List<ZDO>();
                    zdosByZone[zone] = zdos;
                }
                zdos.Add(zdo);
            }
            return zdosByZone;
        }

        /// <summary>
        /// Distance is horizontal only. An object above the dungeon layer is removed regardless of
        /// distance. With distance 20, an object 25 m away at y 30 is kept, while one at y 5000 is
        /// removed. A distance of zero or less removes nothing.
        /// </summary>
        private static void ClearZdosWithinDistance(Vector2s zone, Vector3 center, float distance)
        {
            if (distance <= 0f) return;
            var zdos = GetZoneZdos(zone);
            if (zdos == null) return;

            foreach (var zdo in zdos.ToList())
            {
                if (zdo == null) continue;
                // The zone controller and the terrain compiler stand at the zone centre and serve the
                // whole zone, so they stay even when the location lies that close to the centre.
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null && (prefab == ZoneSystem.instance.m_zoneCtrlPrefab || prefab.GetComponent<TerrainComp>() != null)) continue;
                var position = GetZdoPosition(zdo);
                var offset = center - position;
                offset.y = 0f;
                if (position.y <= DungeonLayerMinY && offset.magnitude >= distance) continue;
                RemoveZdo(zdo);
            }
        }

        /// <summary>
        /// Starts a new visited set for each top-level removal.
        /// </summary>
        private static void RemoveZdo(ZDO zdo)
        {
            RemoveZdo(zdo, new HashSet<ZDOID>());
        }

        /// <summary>
        /// Skips invalid or already visited ZDOs and never removes the local player's or any peer's
        /// character. It takes ownership, first removes the object recorded as spawned by this one,
        /// then destroys the object through its scene instance or directly through ZDOMan. The
        /// visited set stops loops between linked objects.
        /// </summary>
        private static void RemoveZdo(ZDO zdo, HashSet<ZDOID> visited)
        {
            if (zdo == null || !zdo.IsValid()) return;

            var uid = (ZDOID)ZdoUidField.GetValue(zdo);
            if (!visited.Add(uid)) return;

            if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == uid) return;
            if (IsPeerCharacterZdo(uid)) return;

            SetZdoOwner(zdo, GetSessionId());

            var connectedUid = (ZDOID)GetConnectionZdoIdMethod.Invoke(zdo, new object[] { ZDOExtraData.ConnectionType.Spawned });
            ZDO connectedZdo;
            if (connectedUid != ZDOID.None && TryGetZdo(connectedUid, out connectedZdo) && !ReferenceEquals(connectedZdo, zdo)) RemoveZdo(connectedZdo, visited);

            ZNetView instance;
            if (ZNetScene.instance != null && GetNetSceneInstances().TryGetValue(zdo, out instance))
                ZNetScene.instance.Destroy(instance.gameObject);
            else DestroyZdo(zdo);
        }

        /// <summary>
        /// Hashes each vegetation prefab name (filtered by allowedNames when given) plus its _frac
        /// variant when such a prefab exists. It then adds every allowed name even if no vegetation
        /// entry uses it. Null allowedNames covers all vegetation.
        /// </summary>
        private static HashSet<int> GetVegetationPrefabHashes(HashSet<string> allowedNames)
        {
            var hashes = new HashSet<int>();
            foreach (var veg in GetVegetation())
            {
                var prefabName = GetVegetationPrefabName(veg);
                if (string.IsNullOrEmpty(prefabName)) continue;
                if (allowedNames != null && !allowedNames.Contains(prefabName)) continue;

                hashes.Add(prefabName.GetStableHashCode());

                var fracturedName = prefabName + "_frac";
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(fracturedName) != null)
                    hashes.Add(fracturedName.GetStableHashCode());
            }

            if (allowedNames != null)
            {
                foreach (var name in allowedNames)
                    hashes.Add(name.GetStableHashCode());
            }

            return hashes;
        }

        /// <summary>
        /// Extends the vegetation hashes with every registered prefab that IsResourcePrefab
        /// accepts, plus its _frac variant.
        /// </summary>
        private static HashSet<int> GetResourcePrefabHashes(HashSet<string> allowedNames)
        {
            var hashes = GetVegetationPrefabHashes(allowedNames);

            if (ZNetScene.instance == null) return hashes;

            // Distinct visits each GameObject once even if several keys map to it.
            foreach (var prefab in GetNamedPrefabs().Values.Distinct())
            {
                if (prefab == null) continue;
                if (!IsResourcePrefab(prefab)) continue;

                AddPrefabHashWithFracturedVariant(hashes, prefab.name);
            }

            return hashes;
        }

        /// <summary>
        /// Copies the seed names so the static set is never modified, then adds vegetation prefabs
        /// that look like resources.
        /// </summary>
        private static HashSet<string> GetResourceVegetationNames()
        {
            var names = new HashSet<string>(ResourceVegetationNames, StringComparer.OrdinalIgnoreCase);

            var vegetation = GetVegetation();
            foreach (var veg in vegetation)
            {
                var prefab = (GameObject)ZoneVegetationPrefabField.GetValue(veg);
                if (prefab == null || !IsResourcePrefab(prefab)) continue;

                names.Add(prefab.name);
            }

            return names;
        }

        /// <summary>
        /// Only rocks with MineRock or MineRock5 qualify. After that, a resource-like name or a
        /// drop table with a resource-like item decides.
        /// </summary>
        private static bool IsResourcePrefab(GameObject prefab)
        {
            if (prefab.GetComponent<MineRock>() == null && prefab.GetComponent<MineRock5>() == null) return false;

            return NameLooksLikeResource(prefab.name) || MineRockDropsResource(prefab);
        }

        private static bool NameLooksLikeResource(string prefabName)
        {
            return ResourceNameTokens.Any(token => prefabName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool MineRockDropsResource(GameObject prefab)
        {
            var mineRock = prefab.GetComponent<MineRock>();
            if (mineRock != null && DropTableHasResource(mineRock.m_dropItems)) return true;

            var mineRock5 = prefab.GetComponent<MineRock5>();
            return mineRock5 != null && DropTableHasResource(mineRock5.m_dropItems);
        }

        /// <summary>
        /// Checks both the item's prefab name and its shared display name, so either form can match
        /// a token.
        /// </summary>
        private static bool DropTableHasResource(DropTable dropTable)
        {
            if (dropTable == null) return false;

            foreach (var drop in dropTable.m_drops)
            {
                if (drop.m_item == null) continue;

                var itemPrefabName = drop.m_item.name;
                var itemDrop = drop.m_item.GetComponent<ItemDrop>();
                var itemDisplayName = itemDrop != null ? itemDrop.m_itemData.m_shared.m_name : string.Empty;
                if (NameLooksLikeResource(itemPrefabName) || NameLooksLikeResource(itemDisplayName)) return true;
            }

            return false;
        }

        private static void AddPrefabHashWithFracturedVariant(HashSet<int> hashes, string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return;

            hashes.Add(prefabName.GetStableHashCode());

            var fracturedName = prefabName + "_frac";
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(fracturedName) != null)
                hashes.Add(fracturedName.GetStableHashCode());
        }

        private static bool IsDungeonLocation(ZoneSystem.LocationInstance location)
        {
            var prefabName = GetLocationPrefabName(location);
            return !string.IsNullOrEmpty(prefabName) && DungeonLocationNames.Contains(prefabName);
        }

        private static bool IsPlacedLocation(ZoneSystem.LocationInstance location)
        {
            return Convert.ToBoolean(LocationInstancePlacedField.GetValue(location));
        }

        /// <summary>
        /// The location's prefab field is read as a soft reference, and its name comes from a
        /// reflected Name property.
        /// </summary>
        private static string GetLocationPrefabName(ZoneSystem.LocationInstance location)
        {
            var locationData = LocationInstanceLocationField.GetValue(location);
            if (locationData == null) return string.Empty;

            return GetSoftReferenceName(ZoneLocationPrefabField.GetValue(locationData));
        }

        private static string GetVegetationPrefabName(ZoneSystem.ZoneVegetation vegetation)
        {
            var prefab = (GameObject)ZoneVegetationPrefabField.GetValue(vegetation);
            return prefab != null ? prefab.name : string.Empty;
        }

        /// <summary>
        /// Works for any object exposing a Name property. Returns an empty string when there is
        /// none or it is null.
        /// </summary>
        private static string GetSoftReferenceName(object softReference)
        {
            if (softReference == null) return string.Empty;

            var nameProperty = softReference.GetType().GetProperty("Name");
            return Convert.ToString(nameProperty != null ? nameProperty.GetValue(softReference) : null) ?? string.Empty;
        }

        /// <summary>
        /// These accessors return the game's live collections rather than copies, so changes made
        /// through them affect the game directly.
        /// </summary>
        private static HashSet<Vector2s> GetGeneratedZones()
        {
            return (HashSet<Vector2s>)ZoneSystemGeneratedZonesField.GetValue(ZoneSystem.instance);
        }

        private static Dictionary<Vector2s, ZoneSystem.ZoneData> GetZoneRoots()
        {
            return (Dictionary<Vector2s, ZoneSystem.ZoneData>)ZoneSystemZonesField.GetValue(ZoneSystem.instance);
        }

        private static Dictionary<Vector2s, ZoneSystem.LocationInstance> GetLocationInstances()
        {
            return (Dictionary<Vector2s, ZoneSystem.LocationInstance>)ZoneSystemLocationInstancesField.GetValue(ZoneSystem.instance);
        }

        private static List<ZoneSystem.ClearArea> GetTempClearAreas()
        {
            return (List<ZoneSystem.ClearArea>)ZoneSystemTempClearAreasField.GetValue(ZoneSystem.instance);
        }

        private static List<GameObject> GetTempSpawnedObjects()
        {
            return (List<GameObject>)ZoneSystemTempSpawnedObjectsField.GetValue(ZoneSystem.instance);
        }

        private static List<ZoneSystem.ZoneVegetation> GetVegetation()
        {
            return (List<ZoneSystem.ZoneVegetation>)ZoneSystemVegetationField.GetValue(ZoneSystem.instance);
        }

        private static Dictionary<ZDO, ZNetView> GetNetSceneInstances()
        {
            return (Dictionary<ZDO, ZNetView>)ZNetSceneInstancesField.GetValue(ZNetScene.instance);
        }

        private static Dictionary<int, GameObject> GetNamedPrefabs()
        {
            return (Dictionary<int, GameObject>)ZNetSceneNamedPrefabsField.GetValue(ZNetScene.instance);
        }

        /// <summary>
        /// Reads the peer list and character IDs by reflection. A match means the ZDO is some
        /// connected player's character.
        /// </summary>
        private static bool IsPeerCharacterZdo(ZDOID uid)
        {
            if (ZNet.instance == null) return false;

            var peers = (System.Collections.IList)ZNetPeersField.GetValue(ZNet.instance);
            foreach (var peer in peers)
            {
                if (peer == null) continue;
                if ((ZDOID)ZNetPeerCharacterIdField.GetValue(peer) == uid) return true;
            }

            return false;
        }

        private static List<ZDO> GetZoneZdos(Vector2s zone)
        {
            return AdminZoneObjects.Get(zone);
        }

        /// <summary>
        /// Copies the values into a new list, so callers can destroy ZDOs while iterating.
        /// </summary>
        private static List<ZDO> GetAllZdos()
        {
            if (ZDOMan.instance == null) return new List<ZDO>();

            var objectsById = (System.Collections.IDictionary)ZdoManObjectsByIdField.GetValue(ZDOMan.instance);
            return objectsById.Values.Cast<ZDO>().ToList();
        }

        /// <summary>
        /// Checks loaded Player objects first, then the network player list, which also covers
        /// players not loaded here. Returns the first name found at or above the dungeon layer, or
        /// null.
        /// </summary>
        private static string GetPlayerInDungeonLayer()
        {
            foreach (var player in Player.GetAllPlayers())
            {
                if (player != null && player.transform.position.y >= DungeonLayerMinY) return player.GetPlayerName();
            }

            if (ZNet.instance == null) return null;
            foreach (var info in ZNet.instance.GetPlayerList())
            {
                if (info.m_position.y >= DungeonLayerMinY) return info.m_name;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 when the manager or the reflected method is missing. Terrain reset treats 0 as
        /// ownership not ready.
        /// </summary>
        private static long GetSessionId()
        {
            return ZDOMan.instance != null && GetSessionIdMethod != null ? Convert.ToInt64(GetSessionIdMethod.Invoke(null, null)) : 0L;
        }

        private static void DestroyZdo(ZDO zdo)
        {
            DestroyZdoMethod.Invoke(ZDOMan.instance, new object[] { zdo });
        }

        private static bool TryGetZdo(ZDOID uid, out ZDO zdo)
        {
            var objectsById = (System.Collections.Generic.Dictionary<ZDOID, ZDO>)ZdoManObjectsByIdField.GetValue(ZDOMan.instance);
            return objectsById.TryGetValue(uid, out zdo);
        }

        private static void SetZdoOwner(ZDO zdo, long ownerId)
        {
            SetZdoOwnerMethod.Invoke(zdo, new object[] { ownerId });
        }

        private static Vector3 GetZdoPosition(ZDO zdo)
        {
            return (Vector3)GetZdoPositionMethod.Invoke(zdo, null);
        }

        /// <summary>
        /// On a server, each ready peer receives the message, and it is always shown locally as
        /// well.
        /// </summary>
        private static void BroadcastMessage(string message)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (var peer in ZNet.instance.GetPeers().Where(peer => peer.IsReady()))
                    peer.m_rpc.Invoke("VAT_Message_v1", message);
            }

            ShowLocalMessage(message);
        }

        private static void ShowLocalMessage(string message) { AdminNetworkAccess.ShowMessage(message); }

        /// <summary>
        /// True only while a reset runs on the same ZNet it started on. Local resets also need the
        /// local-reset right. Server resets need the instance to still be the server and a remote
        /// requester, if any, to still be an admin.
        /// </summary>
        private static bool ResetAllowed {
            get {
                return worldResetInProgress && ZNet.instance != null && ReferenceEquals(ZNet.instance, resetNetwork) &&
                    (resetIsLocal ? AdminNetworkAccess.LocalResets : ZNet.instance.IsServer() && (resetRequester == null || ServerPolicyEndpoint.IsAdmin(resetRequester)));
            }
        }

        /// <summary>
        /// Stops the coroutine and clears the shared state directly. It also forgets the manually
        /// loaded zone set, so ReleaseZone no longer tears those zones down.
        /// </summary>
        internal static void CancelReset()
        {
            if (resetCoroutine != null && Plugin.Instance != null) Plugin.Instance.StopCoroutine(resetCoroutine);
            resetCoroutine = null; worldResetInProgress = false; resetRequester = null; resetNetwork = null;
            ManuallyLoadedZones.Clear();
        }

        /// <summary>
        /// Cancels any reset, shuts down the terrain server, and unregisters the tool RPC from
        /// every peer that had it.
        /// </summary>
        internal static void Dispose()
        {
            CancelReset();
            AdminTerrainServer.Dispose();
            foreach (var rpc in RegisteredPeers) rpc.Unregister("VAT_ToolAction_v1");
            RegisteredPeers.Clear();
            LastRequest.Clear();
            registeredNetwork = null;
        }

        /// <summary>
        /// When ZNet.instance differs from the registered one (a new session or none), it drops all
        /// registrations and throttle entries and cancels any reset. On a server it then matches
        /// registrations to the ready peers: departed peers are unregistered and new ones get the
        /// handler once.
        /// </summary>
        public static void UpdateRegistration()
        {
            AdminTerrainServer.Update();
            if (!ReferenceEquals(registeredNetwork, ZNet.instance))
            {
                foreach (var rpc in RegisteredPeers) rpc.Unregister("VAT_ToolAction_v1");
                RegisteredPeers.Clear();
                LastRequest.Clear();
                CancelReset();
                registeredNetwork = ZNet.instance;
            }
            if (registeredNetwork == null || !registeredNetwork.IsServer()) return;
            var current = new HashSet<ZRpc>(registeredNetwork.GetPeers().Where(p => p.IsReady()).Select(p => p.m_rpc));
            foreach (var rpc in RegisteredPeers.Where(rpc => !current.Contains(rpc)).ToArray())
            { rpc.Unregister("VAT_ToolAction_v1"); RegisteredPeers.Remove(rpc); LastRequest.Remove(rpc); }
            foreach (var rpc in current)
                if (RegisteredPeers.Add(rpc)) rpc.Register<int, string>("VAT_ToolAction_v1", (sender, action, target) => OnToolRequest(sender, action, target));
        }

        /// <summary>
        /// The cast relies on the first three ServerToolAction values matching the reset kinds.
        /// Clients with the local-reset right reset nearby zones themselves; otherwise the request
        /// goes through RequestTool.
        /// </summary>
        public static void RequestWorldReset(WorldResetKind kind)
        {
            if (!Enum.IsDefined(typeof(WorldResetKind), kind)) return;
            var action = (ServerToolAction)kind;
            if (!AdminNetworkAccess.RequireTool(action)) return;
            if (AdminNetworkAccess.LocalResets) StartLocalReset(kind);
            else RequestTool(action, string.Empty);
        }

        /// <summary>
        /// On the host the tool runs directly with a null requester. A client sends the action as
        /// an int plus the target to the server.
        /// </summary>
        internal static void RequestTool(ServerToolAction action, string target)
        {
            if (!AdminNetworkAccess.RequireTool(action)) return;
            if (ZNet.instance.IsServer()) ExecuteTool(null, action, target);
            else ZNet.instance.GetServerRPC()?.Invoke("VAT_ToolAction_v1", (int)action, target);
        }

        /// <summary>
        /// Non-admins get a reply. Undefined actions, a null target or one over 128 characters are
        /// dropped silently. Requests within 0.5 s of the last accepted one from the same peer are
        /// also dropped: with acceptance at 10.0, a request at 10.3 is ignored and one at 10.6
        /// accepted.
        /// </summary>
        private static void OnToolRequest(ZRpc rpc, int action, string target)
        {
            if (!ServerPolicyEndpoint.IsAdmin(rpc)) { Reply(rpc, "Server tools require admin permission."); return; }
            if (!Enum.IsDefined(typeof(ServerToolAction), action) || target == null || target.Length > 128) return;
            if (LastRequest.TryGetValue(rpc, out var last) && Time.unscaledTime - last < 0.5f) return;
            LastRequest[rpc] = Time.unscaledTime;
            ExecuteTool(rpc, (ServerToolAction)action, target);
        }

        /// <summary>
        /// Dispatches by enum order. Actions up to RegenerateNature are world resets, and
        /// everything after ResetTerrain needs a player name. Kick and ban pass the name straight
        /// to ZNet, while teleports resolve the target as a peer or as the host's own player.
        /// </summary>
        private static void ExecuteTool(ZRpc requester, ServerToolAction action, string target)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (requester != null && !ServerPolicyEndpoint.IsAdmin(requester)) return;
            if (action == ServerToolAction.RemoveDrops) { RemoveDrops(requester); return; }
            if (action == ServerToolAction.ResetTerrain) { StartTerrainReset(requester, target); return; }
            if (action <= ServerToolAction.RegenerateNature)
            {
                if (!TryStartWorldReset((WorldResetKind)action, "Admin request", requester)) Reply(requester, "A reset is already running or world data is not ready.");
                return;
            }

            if (string.IsNullOrWhiteSpace(target)) { Reply(requester, "Select an online player first."); return; }
            if (action == ServerToolAction.KickPlayer) { ZNet.instance.Kick(target); return; }
            if (action == ServerToolAction.BanPlayer) { ZNet.instance.Ban(target); return; }

            var peer = ZNet.instance.GetPeerByPlayerName(target);
            var localPlayer = Player.m_localPlayer;
            var targetIsLocal = localPlayer != null && localPlayer.GetPlayerName().Equals(target, StringComparison.OrdinalIgnoreCase);
            if (peer == null && !targetIsLocal) { Reply(requester, "That player is no longer online."); return; }

            // Null for the host, who is then represented by the local player.
            var requesterPeer = requester != null ? ZNet.instance.GetPeers().FirstOrDefault(p => ReferenceEquals(p.m_rpc, requester)) : null;
            if (requester == null && localPlayer == null) return;
            // Moves the requester, peer or host, to the target's position.
            if (action == ServerToolAction.TeleportToPlayer)
            {
                var position = targetIsLocal ? localPlayer.transform.position : GetPlayerPosition(peer);
                TeleportPlayer(requesterPeer, position);
            }
            else if (action == ServerToolAction.TeleportPlayerHere)
            {
                var position = requesterPeer != null ? GetPlayerPosition(requesterPeer) : localPlayer.transform.position;
                TeleportPlayer(targetIsLocal ? null : peer, position);
            }
        }

        /// <summary>
        /// Uses the character ZDO position when available, otherwise the peer's reference position.
        /// </summary>
        private static Vector3 GetPlayerPosition(ZNetPeer peer)
        {
            var characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return characterZdo != null ? characterZdo.GetPosition() : peer.GetRefPos();
        }

        /// <summary>
        /// A null peer means the local player. Remote players are moved by a routed RPC to their
        /// character, and nothing happens when they have no character.
        /// </summary>
        private static void TeleportPlayer(ZNetPeer peer, Vector3 position)
        {
            if (peer == null)
            {
                Player.m_localPlayer?.TeleportTo(position, Quaternion.identity, true);
                return;
            }
            if (peer.m_characterID == ZDOID.None) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, peer.m_characterID, "RPC_TeleportTo", position, Quaternion.identity, true);
        }

        /// <summary>
        /// Returns false without side effects when the kind is undefined, a reset is running, this
        /// is not a ready server, or a given requester is not an admin. Otherwise it claims the
        /// shared state as a non-local reset and starts RunWorldReset.
        /// </summary>
        public static bool TryStartWorldReset(WorldResetKind kind, string source, ZRpc requester = null)
        {
            if (!Enum.IsDefined(typeof(WorldResetKind), kind) || worldResetInProgress || Plugin.Instance == null || ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                ZoneSystem.instance == null || (requester != null && !ServerPolicyEndpoint.IsAdmin(requester))) return false;
            resetNetwork = ZNet.instance; resetRequester = requester;
            resetIsLocal = false; worldResetInProgress = true;
            Plugin.Instance.Log.LogInfo(source + ": starting " + kind + " reset.");
            resetCoroutine = Plugin.Instance.StartCoroutine(RunWorldReset(kind));
            return true;
        }

        /// <summary>
        /// A null rpc means the host or local player, who sees the message directly.
        /// </summary>
        private static void Reply(ZRpc rpc, string message)
        {
            if (rpc == null) ShowLocalMessage(message);
            else rpc.Invoke("VAT_Message_v1", message);
        }
    }

    // The first three values match AdminToolRpcs.WorldResetKind, which is cast to this type.
    internal enum ServerToolAction { ResetDungeons, ResetResources, RegenerateNature, RemoveDrops, ResetTerrain, TeleportToPlayer, TeleportPlayerHere, KickPlayer, BanPlayer }
}

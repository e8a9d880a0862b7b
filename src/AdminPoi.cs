/*
 * Shows boss and trader locations as minimap pins for an allowed admin. Reveal binds the current
 * minimap, zone system, world generator and local player. A server then reads the locations
 * straight from its zone system, while a client asks the server for them. Update is called
 * repeatedly: it resets everything as soon as any bound object or the access generation changes.
 * On a client with no server answer after two seconds, it steps an AdminPoiPrediction over many
 * calls and shows those seed estimates until a server result replaces them.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimAdminTool
{
    internal static class AdminPoi
    {
        /// <summary>
        /// Each pin created by RefreshPins, paired with the tint ColorPins applies to it; ClearPins
        /// removes all of them from the bound map.
        /// </summary>
        private static readonly List<(Minimap.PinData pin, Color color)> Pins = new();
        /// <summary>
        /// Objects bound at Reveal. Update resets when any of them no longer matches the live
        /// instance, so pins never outlive the world or player they were made for.
        /// </summary>
        private static Minimap map;
        private static ZoneSystem zones;
        private static WorldGenerator generator;
        private static Player player;
        /// <summary>
        /// Access generation captured at Reveal; a change in AdminNetworkAccess.Generation makes
        /// Update reset.
        /// </summary>
        private static int generation;
        private static bool visible;
        /// <summary>
        /// True once locations came from the zone system or a server reply rather than a seed
        /// estimate; it changes pin labels and is part of the signature.
        /// </summary>
        private static bool authoritative;
        /// <summary>
        /// Unscaled time until which a client waits for a server reply before Update starts seed
        /// prediction.
        /// </summary>
        private static float waitingUntil;
        /// <summary>
        /// Time of the next periodic re-reconcile, every two seconds while locations are known.
        /// </summary>
        private static float nextRefresh;
        private static float nextProgress;
        private static AdminPoiPrediction prediction;
        private static List<AdminPoiLocation> locations;
        /// <summary>
        /// Server result already adopted; it is compared by reference, so the same list is applied
        /// only once.
        /// </summary>
        private static List<AdminPoiLocation> lastResponse;
        /// <summary>
        /// Prefab, position and placed state of the drawn set plus the authoritative flag; an equal
        /// signature leaves the existing pins untouched.
        /// </summary>
        private static string signature = string.Empty;

        internal static string ButtonLabel => visible ? "Hide POI" : "Reveal POI";

        /// <summary>
        /// Hides and clears pins when they are visible, otherwise starts a reveal; does nothing
        /// without admin access.
        /// </summary>
        internal static void Toggle()
        {
            if (!AdminNetworkAccess.Allowed) return;
            if (visible)
            {
                Reset();
                AdminNetworkAccess.ShowMessage("POI markers hidden.");
                return;
            }

            Reveal();
        }

        internal static void Reveal()
        {
            if (!AdminNetworkAccess.Allowed) return;
            // Already revealing for the same map and access generation, so this call refreshes
            // instead of rebinding.
            if (visible && map == Minimap.instance && generation == AdminNetworkAccess.Generation)
            {
                if (!ZNet.instance.IsServer()) AdminPoiNetwork.Request();
                // Reveal is safe for every player. Request refreshed secondary
                // data but returning the in-flight primary generation would
                // abandon its multi-second result and never recreate the pins.
                nextRefresh = 0;
                if (locations != null) { RefreshPins(); Report(); }
                else AdminNetworkAccess.ShowMessage("POI lookup is still running...");
                return;
            }

            // Reset first so a binding from another world or generation leaves no pins or
            // prediction behind.
            Reset();
            if (!Minimap.instance || !ZoneSystem.instance || WorldGenerator.instance is null || !Player.m_localPlayer)
            {
                AdminNetworkAccess.ShowMessage("Enter a world before revealing POI.");
                return;
            }

            map = Minimap.instance;
            zones = ZoneSystem.instance;
            generator = WorldGenerator.instance;
            player = Player.m_localPlayer;
            generation = AdminNetworkAccess.Generation;
            visible = true;
            if (ZNet.instance.IsServer())
            {
                // The zone system's list is only usable after location generation has finished;
                // Reset undoes the binding set just above.
                if (!zones.LocationsGenerated)
                {
                    Reset();
                    AdminNetworkAccess.ShowMessage("World locations are still being prepared. Try Reveal POI again shortly.");
                    return;
                }
                locations = AdminPoiCatalog.Read(zones);
                authoritative = true;
                RefreshPins();
                Report();
                return;
            }
            AdminPoiNetwork.Request();
            // The client waits two seconds for the server before Update falls back to seed
            // prediction.
            waitingUntil = Time.unscaledTime + 2f;
            AdminNetworkAccess.ShowMessage("Looking up boss and trader locations...");
        }

        /// <summary>
        /// Checks run in order: bindings, then denial, then adopting a new server result or
        /// stepping the prediction, then the two-second refresh. Any exception resets and logs
        /// rather than leaving half-built pins.
        /// </summary>
        internal static void Update()
        {
            if (!visible) return;
            if (!AdminNetworkAccess.Allowed || generation != AdminNetworkAccess.Generation || map != Minimap.instance || zones != ZoneSystem.instance || !ReferenceEquals(generator, WorldGenerator.instance) || player != Player.m_localPlayer)
            {
                Reset();
                return;
            }
            // AdminPoiNetwork sets Denied when the server's reply refuses access.
            if (AdminPoiNetwork.Denied && !ZNet.instance.IsServer())
            {
                Reset();
                AdminNetworkAccess.ShowMessage("This server does not permit Reveal POI for your connection.");
                return;
            }

            try
            {
                // A new server result wins over an estimate in progress, and the prediction is
                // disposed so it stops generating.
                if (!ZNet.instance.IsServer() && AdminPoiNetwork.Result != null && !ReferenceEquals(lastResponse, AdminPoiNetwork.Result))
                {
                    lastResponse = AdminPoiNetwork.Result;
                    locations = lastResponse;
                    authoritative = true;
                    prediction?.Dispose();
                    prediction = null;
                    RefreshPins();
                    Report();
                }
                else if (locations is null && Time.unscaledTime >= waitingUntil)
                {
                    // The prediction is created lazily. Its constructor can throw, which the catch
                    // below turns into a reset.
                    if (prediction is null)
                    {
                        prediction = new AdminPoiPrediction(zones);
                        AdminNetworkAccess.ShowMessage("Calculating POI from the seed. These are estimates for a fresh world...");
                        nextProgress = Time.unscaledTime + 10f;
                    }
                    // Each Step generates for about four milliseconds, so the estimate completes
                    // over many calls.
                    prediction.Step();
                    if (prediction.Complete)
                    {
                        locations = prediction.Results;
                        prediction.Dispose();
                        prediction = null;
                        RefreshPins();
                        Report();
                    }
                    else if (Time.unscaledTime >= nextProgress)
                    {
                        nextProgress = Time.unscaledTime + 10f;
                        AdminNetworkAccess.ShowMessage($"Calculating POI: {prediction.Progress}%...");
                    }
                }
                if (locations != null && Time.unscaledTime >= nextRefresh)
                {
                    nextRefresh = Time.unscaledTime + 2f;
                    // A server re-reads its list so changes in placed state show up; a client
                    // keeps its list and only re-reconciles it with the loaded icons.
                    if (ZNet.instance.IsServer()) locations = AdminPoiCatalog.Read(zones);
                    RefreshPins();
                }
            }
            catch (Exception error)
            {
                Reset();
                Plugin.Instance.Log.LogError("Reveal POI failed: " + error);
                AdminNetworkAccess.ShowMessage("Could not reveal POI. See Open log messages for details.");
            }
        }

        /// <summary>
        /// Merges the location list with the icons the zone system reports, then rebuilds every pin
        /// only when the signature changed. Example: a placed trader gets "confirmed" and green; an
        /// unplaced one is gold, labelled "possible" on authoritative data and "seed estimate"
        /// otherwise; bosses are red.
        /// </summary>
        private static void RefreshPins()
        {
            if (!map || !zones || locations is null || !AdminNetworkAccess.Allowed) return;
            var known = new Dictionary<Vector3, string>();
            zones.GetLocationIcons(known);
            var current = AdminPoiCatalog.Reconcile(locations, known);
            var next = string.Join("|", current.Select(p => $"{p.Prefab}:{p.Position:F2}:{p.Placed}")) + ":" + authoritative;
            if (signature == next) return;
            ClearPins();
            signature = next;
            foreach (var poi in current)
            {
                var trader = AdminPoiCatalog.Trader(poi.Prefab);
                var label = AdminPoiCatalog.Name(poi.Prefab);
                var status = trader
                    ? poi.Placed
                        ? "confirmed"
                        : authoritative ? "possible" : "seed estimate"
                    : authoritative || poi.Placed ? "boss" : "boss, seed estimate";
                var pin = map.AddPin(poi.Position, trader ? Minimap.PinType.Icon3 : Minimap.PinType.Boss,
                    $"{label} ({status})", false, false);
                if (trader)
                {
                    // Trader pins take the sprite the minimap lists under the same prefab name.
                    var sprite = map.m_locationIcons.FirstOrDefault(p => p.m_name == poi.Prefab).m_icon;
                    if (sprite) pin.m_icon = sprite;
                }
                var color = trader
                    ? poi.Placed ? new Color(0.30f, 1.00f, 0.45f) : new Color(1.00f, 0.75f, 0.20f)
                    : new Color(1.00f, 0.40f, 0.35f);
                Pins.Add((pin, color));
            }
        }

        /// <summary>
        /// Applies the stored colours to each pin's icon and name text, only for the bound minimap,
        /// since another instance holds other pins.
        /// </summary>
        internal static void ColorPins(Minimap instance)
        {
            if (!visible || instance != map || !AdminNetworkAccess.Allowed) return;
            foreach (var item in Pins)
            {
                if (item.pin.m_iconElement) item.pin.m_iconElement.color = item.color;
                if (item.pin.m_NamePinData?.PinNameText)
                    item.pin.m_NamePinData.PinNameText.color = item.color;
            }
        }

        /// <summary>
        /// Clearing the signature and refresh time makes the next Update rebuild every pin.
        /// </summary>
        internal static void InvalidateLabels()
        {
            signature = string.Empty;
            nextRefresh = 0;
        }

        private static void Report()
        {
            AdminNetworkAccess.ShowMessage($"Revealed {Pins.Count} POI. Red: bosses. Gold: trader candidates. Green: confirmed traders." +
                (authoritative ? "" : " Seed estimates can differ in older or modified worlds."));
        }

        private static void ClearPins()
        {
            if (map) foreach (var item in Pins) map.RemovePin(item.pin);
            Pins.Clear();
        }

        /// <summary>
        /// Disposes the prediction, removes pins from the old map before dropping the reference,
        /// and clears the cached data. nextProgress is left alone because it is reassigned whenever
        /// a prediction starts.
        /// </summary>
        internal static void Reset()
        {
            visible = false;
            prediction?.Dispose();
            prediction = null;
            ClearPins();
            map = null;
            zones = null;
            generator = null;
            player = null;
            locations = null;
            lastResponse = null;
            authoritative = false;
            signature = string.Empty;
            waitingUntil = 0;
            nextRefresh = 0;
        }
    }
}

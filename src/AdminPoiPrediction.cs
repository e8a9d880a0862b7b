/*
 * Estimates POI positions from the world seed by running the game's own time-sliced location
 * generation on a private, inactive ZoneSystem. The constructor clones the live enabled location
 * definitions, trims them after the last supported one, and sets a small time budget. Step
 * advances the generator for a few milliseconds per call and sets Complete once every definition
 * has run. Results reads the private zone system through the catalog, and Dispose stops the
 * generator and destroys the hidden object.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimAdminTool
{
    internal sealed class AdminPoiPrediction : IDisposable
    {
        /// <summary>
        /// Roots of prediction objects, so Private can recognize a prediction's zone system by its
        /// game object; destroyed entries are pruned on each construction.
        /// </summary>
        private static readonly HashSet<GameObject> PrivateRoots = new();
        /// <summary>
        /// Reflected generator method and budget field; if either is null, the constructor throws.
        /// </summary>
        private static readonly MethodInfo Generate = AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
            new[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) });
        private static readonly FieldInfo Budget = AccessTools.Field(typeof(ZoneSystem), "m_timeSlicedGenerationTimeBudget");
        private readonly GameObject root;
        private readonly ZoneSystem isolated;
        private readonly List<ZoneSystem.ZoneLocation> locations;
        private readonly Stopwatch slice = new();
        private IEnumerator current;
        private int index;
        private bool disposed;
        internal bool Complete { get; private set; }
        /// <summary>
        /// Percentage of definitions finished: index 3 of 12 gives 25, and an empty list reports
        /// 100.
        /// </summary>
        internal int Progress => locations.Count == 0 ? 100 : index * 100 / locations.Count;
        internal List<AdminPoiLocation> Results => AdminPoiCatalog.Read(isolated);

        internal static bool Private(ZoneSystem instance) => instance && PrivateRoots.Contains(instance.gameObject);

        internal AdminPoiPrediction(ZoneSystem live)
        {
            if (WorldGenerator.instance is null || ZNet.World == null || ZNet.World.m_biomeData == null ||
                Generate == null || Budget == null)
                throw new InvalidOperationException("Seed prediction is not ready for this world.");
            PrivateRoots.RemoveWhere(item => item == null);
            root = new GameObject("VAT POI prediction");
            // The object is inactive before AddComponent, and Unity does not call Awake on a
            // component of an inactive object.
            root.SetActive(false);
            root.hideFlags = HideFlags.HideAndDontSave;
            PrivateRoots.Add(root);
            try
            {
                isolated = root.AddComponent<ZoneSystem>();
                isolated.enabled = false;
                Budget.SetValue(isolated, 0.004f);
                // The local deterministic pass uses deliberately small slices.
                // A two-second name lookup can therefore need hundreds of
                // generated frames, even though each individual frame is tiny.
                locations = live.m_locations
                    .Where(p => p.m_enable && p.m_quantity > 0)
                    .OrderByDescending(p => p.m_prioritized)
                    .Select(p => p.Clone())
                    .ToList();
                // Index of the last supported definition in the list, which is ordered with
                // prioritised definitions first.
                var retain = locations.FindLastIndex(p => AdminPoiCatalog.Recognized(p.m_prefabName));
                if (retain < 0) throw new InvalidOperationException("No supported POI definitions are available.");
                // The vanilla prioritised list is evaluated in order. Bosses are
                // earlier than traders; once every supported POI has waited, the
                // remaining scenery cannot add pins or affect their coordinates.
                locations.RemoveRange(retain + 1, locations.Count - retain - 1);
                // Confirms the copy has its own location instance collection and did not replace
                // the live singleton; otherwise generation could touch the real world's data.
                if (ReferenceEquals(isolated.m_locationInstances, live.m_locationInstances) || ZoneSystem.instance != live)
                    throw new InvalidOperationException("Could not isolate POI generation.");
            }
            catch
            {
                // A failed construction destroys its root before rethrowing; the stale
                // PrivateRoots entry is pruned on a later construction.
                UnityEngine.Object.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Runs generator iterations until one yields or about four milliseconds pass. After a
        /// yield it returns and keeps the enumerator for the next call; a finished enumerator moves
        /// on to the next definition. UnityEngine.Random's global state is saved and restored, so
        /// seeded generation leaves the game's random sequence unchanged.
        /// </summary>
        internal void Step()
        {
            if (disposed || Complete) return;
            var seedScope = UnityEngine.Random.state;
            slice.Restart();
            try
            {
                do
                {
                    if (current == null)
                    {
                        if (index >= locations.Count) { Complete = true; return; }
                        // Each definition gets a fresh ZPackage and the shared stopwatch that the
                        // generator checks against its budget.
                        current = (IEnumerator)Generate.Invoke(isolated, new object[] { locations[index], slice, new ZPackage() });
                    }
                    if (current.MoveNext()) return;
                    (current as IDisposable)?.Dispose();
                    current = null; index++;
                } while (slice.Elapsed.TotalMilliseconds < 4d);
            }
            finally { UnityEngine.Random.state = seedScope; }
        }

        /// <summary>
        /// Repeated calls do nothing. It stops the current enumerator and destroys the root, and
        /// later Step calls return immediately.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            (current as IDisposable)?.Dispose();
            current = null;
            UnityEngine.Object.Destroy(root);
        }
    }
}

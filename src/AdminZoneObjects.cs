/*
 * Returns the ZDOs in a zone by reading ZDOMan's per-sector lists through reflection and keeping
 * only objects whose current position falls in that zone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace ValheimAdminTool {
    /// Lists native and modded ZDOs by their authoritative zone from the zone sector.
    internal static class AdminZoneObjects {
        /// <summary>
        /// The field lookup runs in the static initializer, so a missing field makes the first use
        /// of this class throw instead of failing later on a null.
        /// </summary>
        private static readonly FieldInfo ObjectsBySector = typeof(ZDOMan).GetField("m_objectsBySector", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
            ?? throw new System.MissingFieldException(nameof(ZDOMan), "m_objectsBySector");
        internal static List<ZDO> Get(Vector2s zone) {
            ZoneSystem.SectorIndex sector = ZoneSystem.SectorToIndex(zone); List<ZDO>[] objects = (List<ZDO>[])ObjectsBySector.GetValue(ZDOMan.instance);
            if (objects == null || sector.Sector >= (uint)objects.Length) throw new System.InvalidOperationException("World sector data is not ready.");
            // An empty sector slot yields an empty list; the zone filter drops objects stored
            // under this sector whose position now lies in another zone.
            return (objects[sector.Sector] ?? new List<ZDO>()).Where(zdo => zdo != null && ZoneSystem.GetZone(zdo.GetPosition()) == zone).ToList();
        }
    }
}

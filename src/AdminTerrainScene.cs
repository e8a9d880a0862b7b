/*
 * Builds an AdminTerrainSnapshot for a circular area from the client's own world data. It reads
 * the ZDO table and the named-prefab table from ZDOMan and ZNetScene by reflection. For each
 * building piece it records an XZ footprint and creator ID, and it keeps terrain-modifying ZDOs
 * whose padded footprint reaches the circle. Prefab classification and local piece bounds are
 * cached per prefab hash, and boxes move between spaces by transforming all eight corners. In
 * local mode the largest piece radius widens the area RequireLoaded checks zone by zone, and
 * unknown prefabs or non-finite data throw instead of yielding a partial snapshot.
 */
namespace ValheimAdminTool;

using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Verified local world/prefab snapshot for exact terrain preview.</summary>
internal sealed class AdminTerrainScene
{
    /// <summary>
    /// Resolved once when the type initializes, so a missing field fails here rather than partway
    /// through a capture.
    /// </summary>
    private static readonly FieldInfo Objects = typeof(ZDOMan).GetField("m_objectsByID",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
        throw new MissingFieldException(nameof(ZDOMan), "m_objectsByID");

    /// <summary>
    /// Prefab table keyed by prefab hash; Capture scans all of it in local mode to find the largest
    /// piece footprint.
    /// </summary>
    private static readonly FieldInfo Prefabs = typeof(ZNetScene).GetField("m_namedPrefabs",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ??
        throw new MissingFieldException(nameof(ZNetScene), "m_namedPrefabs");
    /// <summary>
    /// Only used as the fallback footprint for terrain ZDOs whose prefab has no TerrainModifier:
    /// half a tile plus 2.
    /// </summary>
    private readonly float tileSize;
    /// <summary>
    /// Cache from prefab hash to classification and local bounds; GetShape revalidates each hit by
    /// comparing the GameObject reference.
    /// </summary>
    private readonly Dictionary<int, Shape> shapes = new Dictionary<int, Shape>();

    internal AdminTerrainScene(float tileSize)
    {
        this.tileSize = tileSize;
    }

    /// <summary>
    /// Pieces are collected wherever they are in the world, but terrain ZDOs only when they touch
    /// the circle. Null ZDO or prefab tables throw, as do valid ZDOs with unknown prefabs and
    /// non-finite geometry.
    /// </summary>
    internal AdminTerrainSnapshot Capture(Vector3 center, int radius, bool local)
    {
        var objects = (Dictionary<ZDOID, ZDO>)Objects.GetValue(ZDOMan.instance) ??
            throw new InvalidOperationException("World object data is not ready.");
        var prefabsData = (Dictionary<int, GameObject>)Prefabs.GetValue(ZNetScene.instance) ??
            throw new InvalidOperationException("World prefab data is not ready.");
        // Margin added to the radius for the load check; it starts at 2 and only grows. In local
        // mode every piece prefab contributes its own scale first, so pieces not yet seen as ZDOs
        // are still covered.
        var extent = 2f;
        if (local)
            foreach (var entry in prefabsData)
            {
                var candidate = GetShape(entry.Key, entry.Value);
                if (candidate.Piece)
                    extent = Mathf.Max(extent, Radius(candidate.Bounds, entry.Value.transform.localScale));
            }

        var snapshot = new AdminTerrainSnapshot();
        foreach (var zdo in objects.Values)
        {
            // Null and invalid ZDOs are skipped rather than treated as errors.
            if (zdo == null || !zdo.IsValid())
                continue;
            var prefab = zdo.GetPrefab();
            var gameObject = ZNetScene.instance.GetPrefab(prefab);
            // Aborts the whole capture instead of dropping an object whose ownership could not be
            // determined.
            if (gameObject == null)
                throw new InvalidOperationException($"Unknown world prefab ({prefab}); building ownership cannot be checked safely.");
            var shape = GetShape(prefab, gameObject);
            var position = zdo.GetPosition();
            if (shape.Piece)
            {
                var scale = Scale(zdo, gameObject);
                // Carries the cached prefab-local box into world space using the ZDO's stored
                // position, rotation and resolved scale.
                var bounds = TransformBounds(shape.Bounds, Matrix4x4.TRS(position, zdo.GetRotation(), scale));
                var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                // When the object is instantiated, its live collider layout is merged in, so the
                // footprint covers both the stored transform and the loaded object.
                if (instance != null)
                    bounds.Encapsulate(TransformBounds(PieceBounds(instance), instance.transform.localToWorldMatrix));
                // The footprint keeps only the X and Z extents plus the creator ID, which is 0
                // when the ZDO has none.
                snapshot.Pieces.Add(new AdminTerrainFootprint(bounds.min.x, bounds.max.x,
                    bounds.min.z, bounds.max.z, zdo.GetLong(ZDOVars.s_creator, 0L)));
                // Grows the margin with the actual stored scale, which may exceed the prefab's
                // default scale.
                if (local)
                    extent = Mathf.Max(extent, Radius(shape.Bounds, scale));
            }

            // A prefab can be both a piece and terrain, so pieces fall through to the terrain test
            // as well.
            if (!shape.Terrain)
                continue;
            if (!Finite(position))
                throw new InvalidOperationException("Terrain position data is invalid.");
            var modifier = gameObject.GetComponent<TerrainModifier>();
            // Square modifiers are widened by √2 to cover their corners. For radius 3 that gives
            // 3·1.414+2 ≈ 6.24 when square, and 5 when round.
            var modifierRadius = modifier != null
                ? modifier.GetRadius() * (modifier.m_square ? Mathf.Sqrt(2f) : 1f) + 2f
                : tileSize * .5f + 2f;
            if (!AdminTerrainData.Finite(modifierRadius) || modifierRadius < 0f)
                throw new InvalidOperationException("Terrain footprint data is invalid.");
            // Tests the padded square around the ZDO against the capture circle; only matches are
            // added to Terrain.
            if (AdminTerrainOwnership.Intersects(
                position.x - modifierRadius, position.x + modifierRadius,
                position.z - modifierRadius, position.z + modifierRadius,
                center.x, center.z, radius))
                snapshot.Terrain.Add(zdo);
        }
        // Runs after the loop so the margin includes every piece ZDO's scale. For radius 20 and
        // extent 8, zones within 30 units of center must be loaded.
        if (local)
            RequireLoaded(center, radius + extent + 2f);
        return snapshot;
    }

    /// <summary>
    /// On a cache miss, Piece means any Piece component in the hierarchy, including inactive ones.
    /// Terrain means a TerrainComp on the root, or a TerrainModifier flagged as a player
    /// modification.
    /// </summary>
    private Shape GetShape(int hash, GameObject prefab)
    {
        if (shapes.TryGetValue(hash, out var found) && found.Prefab == prefab)
            return found;
        var result = new Shape
        {
            Prefab = prefab,
            Piece = prefab.GetComponentsInChildren<Piece>(true).Length > 0,
            Terrain = prefab.GetComponent<TerrainComp>() != null ||
                      prefab.GetComponent<TerrainModifier>()?.m_playerModifiction == true
        };
        if (result.Piece)
            result.Bounds = PieceBounds(prefab);
        // Stored only after PieceBounds succeeds, so a prefab that throws is retried on the next
        // call.
        shapes[hash] = result;
        return result;
    }

    /// <summary>
    /// Returns bounds in the prefab root's local space. The found flag keeps the first box from
    /// being merged with a default Bounds, which would wrongly include the origin.
    /// </summary>
    private static Bounds PieceBounds(GameObject prefab)
    {
        var found = false;
        var result = new Bounds();
        void Add(Bounds bounds, Transform child)
        {
            // Maps the child's local box into root space via worldToLocal × child localToWorld.
            var transformed = TransformBounds(bounds,
                prefab.transform.worldToLocalMatrix * child.localToWorldMatrix);
            if (found)
                result.Encapsulate(transformed);
            else
            {
                result = transformed;
                found = true;
            }
        }

        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
        {
            // Trigger colliders and colliders under an EffectArea are left out of the footprint.
            if (collider.isTrigger || collider.GetComponentInParent<EffectArea>(true) != null)
                continue;
            Bounds bounds;
            switch (collider)
            {
                case BoxCollider box:
                    bounds = new Bounds(box.center, box.size); break;
                case SphereCollider sphere:
                    bounds = new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f)); break;
                case CapsuleCollider capsule:
                    var capsuleSize = Vector3.one * (capsule.radius * 2f);
                    // The axis given by direction takes the larger of height and diameter: radius
                    // 0.5, height 3 along direction 1 gives size (1, 3, 1).
                    capsuleSize[capsule.direction] = Mathf.Max(capsuleSize[capsule.direction], capsule.height);
                    bounds = new Bounds(capsule.center, capsuleSize); break;
                // A mesh collider without a mesh is skipped, while any collider type not listed
                // aborts the reset.
                case MeshCollider mesh when mesh.sharedMesh == null: continue;
                case MeshCollider mesh:
                    bounds = mesh.sharedMesh.bounds; break;
                default:
                    throw new InvalidOperationException("Unsupported building collider on " + prefab.name + "; reset cancelled.");
            }
            Add(bounds, collider.transform);
        }
        // Render meshes are used only when no usable collider contributed.
        if (!found)
            foreach (var mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
                if (mesh.sharedMesh != null)
                    Add(mesh.sharedMesh.bounds, mesh.transform);
        var modifier = prefab.GetComponent<TerrainModifier>();
        if (modifier != null)
        {
            var radius = modifier.GetRadius() + 2f;
            if (!AdminTerrainData.Finite(radius) || radius < 0f)
                throw new InvalidOperationException("Invalid terrain footprint.");
            // Adds a flat square of side 2·(radius+2) at the root origin, even when colliders were
            // already found.
            Add(new Bounds(Vector3.zero, new Vector3(radius * 2f, 0f, radius * 2f)), prefab.transform);
        }
        if (!found)
            throw new InvalidOperationException("Building footprint unavailable for " + prefab.name + "; reset cancelled.");
        return result;
    }

    /// <summary>
    /// Uses the prefab's local scale unless its ZNetView syncs initial scale. In that case a
    /// non-zero stored vector wins; otherwise the stored scalar, defaulting to the prefab's x, is
    /// applied to all axes (scalar 1.5 gives (1.5, 1.5, 1.5)).
    /// </summary>
    private static Vector3 Scale(ZDO zdo, GameObject prefab)
    {
        var scale = prefab.transform.localScale;
        if (prefab.GetComponent<ZNetView>()?.m_syncInitialScale == true)
        {
            var storedVector = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            scale = storedVector != Vector3.zero
                ? storedVector
                : Vector3.one * zdo.GetFloat(ZDOVars.s_scaleScalarHash, scale.x);
        }
        if (!Finite(scale))
            throw new InvalidOperationException("Building scale data is invalid.");
        return scale;
    }

    /// <summary>
    /// Conservative distance from the origin to the farthest corner. For min (-1, 0, -2), max (3,
    /// 1, 2) at unit scale the half extents are (3, 1, 2) and the radius is √14 ≈ 3.74, height
    /// included.
    /// </summary>
    private static float Radius(Bounds bounds, Vector3 scale)
    {
        var halfExtents = new Vector3(
            Mathf.Max(Mathf.Abs(bounds.min.x), Mathf.Abs(bounds.max.x)),
            Mathf.Max(Mathf.Abs(bounds.min.y), Mathf.Abs(bounds.max.y)),
            Mathf.Max(Mathf.Abs(bounds.min.z), Mathf.Abs(bounds.max.z)));
        var radius = Vector3.Scale(halfExtents, scale).magnitude;
        if (!AdminTerrainData.Finite(radius))
            throw new InvalidOperationException("Building footprint data is invalid.");
        return radius;
    }

    private static bool Finite(Vector3 value) =>
        AdminTerrainData.Finite(value.x) && AdminTerrainData.Finite(value.y) &&
        AdminTerrainData.Finite(value.z);

    private static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
    {
        var result = new Bounds();
        // Index bits 0, 1 and 2 select min or max for x, y and z, giving all eight corners; the
        // first corner seeds the result so the origin is not included.
        for (var index = 0; index < 8; ++index)
        {
            var point = matrix.MultiplyPoint3x4(new Vector3(
                (index & 1) == 0 ? bounds.min.x : bounds.max.x,
                (index & 2) == 0 ? bounds.min.y : bounds.max.y,
                (index & 4) == 0 ? bounds.min.z : bounds.max.z));
            if (!Finite(point))
                throw new InvalidOperationException("Building transform data is invalid.");
            if (index == 0)
                result = new Bounds(point, Vector3.zero);
            else
                result.Encapsulate(point);
        }
        return result;
    }

    /// <summary>
    /// Bounds is only filled in when Piece is true.
    /// </summary>
    private sealed class Shape
    {
        internal GameObject Prefab;
        internal bool Piece, Terrain;
        internal Bounds Bounds;
    }

    private static void RequireLoaded(Vector3 center, float extent)
    {
        // Extents above 512 are refused outright rather than checking a very large grid of zones.
        if (!AdminTerrainData.Finite(extent) || extent > 512f)
            throw new InvalidOperationException("Building footprints are too large to verify locally. Server support is required.");
        var minimum = ZoneSystem.GetZone(center - new Vector3(extent, 0f, extent));
        var maximum = ZoneSystem.GetZone(center + new Vector3(extent, 0f, extent));
        var central = ZoneSystem.GetZone(center);
        for (var y = minimum.y; y <= maximum.y; ++y)
            for (var x = minimum.x; x <= maximum.x; ++x)
            {
                var position = ZoneSystem.GetZonePos(new Vector2s(x, y));
                // Every zone in the square must be inside the active area around the center zone,
                // loaded, and area-ready; the first one that fails throws.
                if (ZNetScene.OutsideActiveArea(position, central) ||
                    !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(position)) ||
                    !ZNetScene.instance.IsAreaReady(position))
                    throw new InvalidOperationException("The full terrain/building area is not loaded. Wait for loading or reduce the radius.");
            }
    }
}

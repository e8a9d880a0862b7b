/*
 * Saves and restores the local player's cheat state, draws a settings icon, drives a slider with
 * single-pointer dragging, and splits a spawn triangle against spheres. Cheat state moves from
 * live game values into a snapshot, then into a versioned config file written through a temporary
 * copy. On later sessions it moves back from the file into the game, once per network-access
 * generation. The geometry code cuts each sphere's cross-section out of a triangle as a many-sided
 * polygon and passes the pieces to a callback, marked inside or outside.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValheimAdminTool;

/// <summary>
/// Holds the last snapshot read from or written to disk. UpdateSession only restores that in-memory
/// copy and never rereads the file.
/// </summary>
internal sealed class AdminSavedCheats
{
    private readonly string path;
    /// <summary>
    /// Only toggle commands are persisted. Reading, writing and restoring all walk this same array,
    /// so any other command is never saved.
    /// </summary>
    private readonly AdminCheatCommand[] toggles;
    private readonly BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// Null when the file is missing, unreadable or of an unknown version; UpdateSession then
    /// restores nothing.
    /// </summary>
    private Snapshot? saved;
    private bool applied;
    /// <summary>
    /// Starts at -1 so the first UpdateSession call with any other generation is treated as a new
    /// session.
    /// </summary>
    private int generation = -1;

    internal AdminSavedCheats(string path, IEnumerable<AdminCheatCommand> commands, BepInEx.Logging.ManualLogSource log)
    {
        this.path = path;
        this.log = log;
        // Must be filled before Reload, which binds one key per toggle.
        toggles = commands.Where(command => command.IsToggle).ToArray();
        Reload();
    }

    internal void Reload()
    {
        // Cleared first so a failed load leaves no snapshot rather than an older one.
        saved = null;
        if (!System.IO.File.Exists(path)) return;
        try
        {
            // With SaveOnConfigSet off, binding missing keys while reading does not write them
            // back into the file.
            BepInEx.Configuration.ConfigFile config = new BepInEx.Configuration.ConfigFile(path, false) { SaveOnConfigSet = false };
            // A missing key reads as 0, which fails the version check and lands in the catch
            // below, so saved stays null.
            int version = config.Bind("Profile", "FormatVersion", 0).Value;
            if (version != 1 && version != 2) throw new System.IO.InvalidDataException("Unsupported saved-cheat format.");
            Snapshot snapshot = new Snapshot();
            foreach (AdminCheatCommand toggle in toggles)
                if (config.Bind("Cheats", toggle.Id, false).Value) snapshot.Enabled.Add(toggle.Id);
            // A missing value reads as 100; out-of-range values are pulled to the nearest limit
            // rather than rejected.
            snapshot.Jump = Clamp(config.Bind("Fun", "SuperJump", 100).Value, AdminFunSlider.SuperJump);
            snapshot.Size = Clamp(config.Bind("Fun", "Size", 100).Value, AdminFunSlider.Size);
            // Version 1 files have no inventory section, so Rows and CarryWeight stay null and
            // restore leaves both untouched.
            if (version >= 2)
            {
                int rows = config.Bind("Inventory", "Rows", 0).Value;
                // The missing-key default of 0 falls outside the range too, so it also leaves Rows
                // null.
                if (rows >= AdminInventory.MinimumRows && rows <= AdminInventory.MaximumRows) snapshot.Rows = rows;
                else log.LogWarning("Invalid saved inventory rows; keeping the character's current size.");
                float carry = config.Bind("Inventory", "CarryWeight", 0f).Value;
                // 0 is kept as the "use game calculation" marker; otherwise only 1 to 99999 is
                // accepted. For example, 0.5 or NaN leaves CarryWeight null.
                if (!float.IsNaN(carry) && !float.IsInfinity(carry) && (carry == 0f || (carry >= 1f && carry <= 99999f)))
                    snapshot.CarryWeight = carry;
                else log.LogWarning("Invalid saved carry weight; keeping the current setting.");
            }
            // Published only after every field parsed, so a half-read file never becomes the
            // snapshot.
            saved = snapshot;
        }
        catch (System.Exception ex) { log.LogError($"Could not load saved cheats: {ex}"); }
    }

    internal bool TrySave(out string message)
    {
        Player? player = Player.m_localPlayer;
        // Generation is captured before any state is read, so the later comparison detects access
        // changing mid-save.
        int start = AdminNetworkAccess.Generation;
        if (!AdminInventory.Ready(player)) { message = "Saving requires VAT access\nand a ready character."; return false; }
        // A unique temporary name in the same folder lets the final Replace or Move swap files
        // within one directory.
        string temporaryPath = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // No custom carry weight is stored as 0, the value restore turns into a reset.
            Snapshot snapshot = new Snapshot
            {
                Jump = AdminFun.GetPercent(AdminFunSlider.SuperJump),
                Size = AdminFun.GetPercent(AdminFunSlider.Size),
                Rows = AdminInventory.GetRows(player!),
                CarryWeight = AdminCarryWeight.GetCustom(player!) ?? 0f
            };
            // Uses the same range Reload accepts, so a saved file always reloads with a usable
            // Rows value.
            if (snapshot.Rows < AdminInventory.MinimumRows || snapshot.Rows > AdminInventory.MaximumRows)
            {
                message = "Inventory size is unsupported.\nChoose 1–9 rows before saving."; return false;
            }
            foreach (AdminCheatCommand toggle in toggles) if (toggle.Enabled) snapshot.Enabled.Add(toggle.Id);
            // Checked again after the toggles are read. If access dropped or its generation
            // changed, the snapshot may mix two sessions and nothing is written.
            if (!AdminInventory.Ready(player) || start != AdminNetworkAccess.Generation) { message = "Cheats cannot be saved without VAT access."; return false; }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            BepInEx.Configuration.ConfigFile config = new BepInEx.Configuration.ConfigFile(temporaryPath, false) { SaveOnConfigSet = false };
            // Always version 2, so the inventory keys below are read back by Reload.
            config.Bind("Profile", "FormatVersion", 2);
            // Every toggle gets a key, enabled or not, with the command name as its description.
            foreach (AdminCheatCommand toggle in toggles) config.Bind("Cheats", toggle.Id, snapshot.Enabled.Contains(toggle.Id), toggle.Name);
            config.Bind("Fun", "SuperJump", snapshot.Jump, "Jump power percentage; 100 is normal.");
            config.Bind("Fun", "Size", snapshot.Size, "Player size percentage; 100 is normal.");
            // Rows was range-checked above and CarryWeight was filled by the ?? fallback, so
            // neither is null here.
            config.Bind("Inventory", "Rows", snapshot.Rows!.Value, "Inventory rows, 1–9. Occupied rows are never removed during restore.");
            config.Bind("Inventory", "CarryWeight", snapshot.CarryWeight!.Value, "Exact custom maximum weight; 0 restores normal game calculation. No Carry Limit takes priority.");
            config.Save();
            // Replace swaps the finished temporary file over the existing one without a backup;
            // Move covers the first save.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(temporaryPath, path, null);
            else System.IO.File.Move(temporaryPath, path);
            // The in-memory copy changes only once the file is in place, so UpdateSession restores
            // what is on disk.
            saved = snapshot;
            message = "Cheats + jump + size\n+ inventory saved.\nRestored next session.";
            log.LogInfo("Cheat selection, Super Jump, Giant / Tiny, inventory rows and carry limit saved.");
            return true;
        }
        catch (System.Exception ex)
        {
            log.LogError($"Could not save cheats: {ex}");
            message = "Could not save cheats.\nOpen the log for details.";
            return false;
        }
        finally
        {
            // After a successful swap the temporary file is gone and nothing is deleted. A failed
            // delete is only logged so it cannot change the result.
            try { if (System.IO.File.Exists(temporaryPath)) System.IO.File.Delete(temporaryPath); }
            catch (System.Exception ex) { log.LogWarning("Could not remove temporary cheat settings: " + ex.Message); }
        }
    }

    /// <summary>
    /// Returns true only when a restore actually ran. Calls that must wait return false and leave
    /// applied unset, so a later call retries.
    /// </summary>
    internal bool UpdateSession(int currentGeneration, bool playerReady)
    {
        if (generation != currentGeneration)
        {
            generation = currentGeneration;
            // A new generation means a new access session, so the snapshot is applied again.
            applied = false;
        }
        // Losing access also clears applied, so regaining it within the same generation restores
        // again.
        if (!AdminNetworkAccess.Allowed) { applied = false; return false; }
        if (applied || !playerReady) return false;
        // When inventory values are saved, restore waits until the inventory is ready and its
        // window is closed.
        if (saved is not null && (saved.Rows is not null || saved.CarryWeight is not null) &&
            (!AdminInventory.Ready(Player.m_localPlayer) || InventoryGui.IsVisible()))
            return false;
        // Set before the null check so a missing snapshot is not retried on every call.
        applied = true;
        Snapshot? restored = saved;
        if (restored == null) return false;
        bool success = true;
        // Two passes: saved-off toggles are disabled first, then saved-on toggles are enabled.
        foreach (bool desired in new[] { false, true })
            foreach (AdminCheatCommand toggle in toggles)
                if (restored.Enabled.Contains(toggle.Id) == desired)
                {
                    // Stopping here keeps applied true, but the next call without access clears
                    // it, so the whole restore reruns once access returns.
                    if (!AdminNetworkAccess.Allowed) return false;
                    // A failing toggle is logged and marks the result partial; the remaining
                    // toggles still run.
                    try { toggle.ApplySavedState(desired); }
                    catch (System.Exception ex) { success = false; log.LogError($"Could not restore {toggle.Name}: {ex}"); }
                }
        if (!AdminNetworkAccess.Allowed) return false;
        AdminFun.SetPercent(AdminFunSlider.SuperJump, restored.Jump);
        AdminFun.SetPercent(AdminFunSlider.Size, restored.Size);
        if (restored.Rows is not null)
            try
            {
                Player? localPlayer = Player.m_localPlayer;
                // Resizing is skipped when the character already has the saved row count.
                if (localPlayer == null || AdminInventory.GetRows(localPlayer) != restored.Rows.Value)
                    if (!AdminInventory.TryResize(localPlayer, restored.Rows.Value, out string resizeMessage))
                    {
                        success = false;
                        log.LogWarning("Saved inventory size was not restored: " + resizeMessage);
                        // Unlike a carry-weight failure, a resize failure is also shown to the
                        // player.
                        AdminNetworkAccess.ShowMessage("Saved inventory size was not restored. " + resizeMessage);
                    }
            }
            catch (System.Exception ex) { success = false; log.LogError($"Could not restore inventory size: {ex}"); }
        if (!AdminNetworkAccess.Allowed) return false;
        if (restored.CarryWeight is not null)
            try
            {
                // 0 resets to the game's own calculation. Other values are passed as
                // invariant-culture text, so 1234.5 becomes "1234.5" whatever the locale.
                if (restored.CarryWeight.Value == 0f) AdminCarryWeight.Reset();
                else if (!AdminCarryWeight.TrySet(Player.m_localPlayer, restored.CarryWeight.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), out string carryMessage))
                {
                    success = false;
                    log.LogWarning("Saved carry weight was not restored: " + carryMessage);
                }
            }
            catch (System.Exception ex) { success = false; log.LogError($"Could not restore carry weight: {ex}"); }
        if (success) log.LogInfo("Saved cheat settings loaded for the current session.");
        else log.LogWarning("Some saved cheats could not be restored. See the errors above.");
        // True even after partial failure; the failures appear only in the log.
        return true;
    }

    /// <summary>
    /// Min applies the upper limit first and Max the lower one, so if the minimum ever exceeded the
    /// maximum, the minimum would win.
    /// </summary>
    private static int Clamp(int value, AdminFunSlider kind) => System.Math.Max(AdminFun.MinimumPercent, System.Math.Min(AdminFun.MaximumPercent(kind), value));

    /// <summary>
    /// Jump and Size default to 100 (normal). A null Rows or CarryWeight means leave that setting
    /// as it is.
    /// </summary>
    private sealed class Snapshot
    {
        /// <summary>
        /// Ordinal comparison, so ids match case-sensitively.
        /// </summary>
        internal readonly System.Collections.Generic.HashSet<string> Enabled = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        internal int Jump = 100;
        internal int Size = 100;
        internal int? Rows;
        internal float? CarryWeight;
    }
}

/// <summary>
/// Builds a ring with eight teeth from 64 quad slices covering the full circle.
/// </summary>
internal sealed class AdminSettingsIcon : UnityEngine.UI.MaskableGraphic
{
    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper helper)
    {
        helper.Clear();
        UnityEngine.Rect bounds = GetPixelAdjustedRect();
        UnityEngine.Vector2 center = bounds.center;
        // Half the shorter side, so the shape fits inside the rect.
        float outer = UnityEngine.Mathf.Min(bounds.width, bounds.height) * 0.5f;
        for (int index = 0; index < 64; index++)
        {
            for (int ring = 0; ring < 4; ring++)
            {
                // Rings 0 and 1 sit on this slice's start angle and rings 2 and 3 on the next,
                // making a wedge between them.
                int spoke = index + (ring >= 2 ? 1 : 0);
                // The hole radius is 0.35. The outer edge is 1 for spokes 2–5 of every 8 and 0.76
                // otherwise. At index 1, ring 0 gets 0.76 but ring 3 gets 1, giving a sloped tooth
                // flank.
                float radius = ring == 1 || ring == 2 ? 0.35f : (spoke % 8 >= 2 && spoke % 8 <= 5 ? 1f : 0.76f);
                float angle = spoke * UnityEngine.Mathf.PI / 32f;
                helper.AddVert(new UnityEngine.Vector3(center.x + UnityEngine.Mathf.Cos(angle) * radius * outer,
                    center.y + UnityEngine.Mathf.Sin(angle) * radius * outer, 0f), color, UnityEngine.Vector2.zero);
            }
            // Four vertices per slice, so the triangles 0-1-2 and 0-2-3 fill the quad.
            int first = index * 4;
            helper.AddTriangle(first, first + 1, first + 2);
            helper.AddTriangle(first, first + 2, first + 3);
        }
    }
}

/// <summary>
/// Slider that tracks one pointer and keeps the handle under the spot where it was grabbed. Only
/// the horizontal axis is used.
/// </summary>
internal sealed class AdminSkillSlider : UnityEngine.UI.Slider, UnityEngine.EventSystems.IEndDragHandler
{
    private int? activePointer;
    private float grabOffset;
    private UnityEngine.Camera? dragCamera;

    internal bool IsPointerHeld => activePointer.HasValue;

    /// <summary>
    /// Base OnPointerDown is not called, so the value is set here through SetFromPoint with the
    /// grab offset.
    /// </summary>
    public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
    {
        // A second pointer or a non-left button is ignored while one press is held.
        if (activePointer.HasValue || !IsActive() || !IsInteractable() ||
            eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            return;
        UnityEngine.RectTransform handle = handleRect;
        // The handle's parent is the track whose rect maps positions to values.
        UnityEngine.RectTransform? area = handle != null ? handle.parent as UnityEngine.RectTransform : null;
        if (handle == null || area == null || area.rect.width <= 0f ||
            !UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out UnityEngine.Vector2 localPoint))
            return;
        activePointer = eventData.pointerId;
        dragCamera = eventData.pressEventCamera;
        // The handle's current x in the track. For example, with a track from -50 to 50 and value
        // 0.25, it is -25.
        float currentX = UnityEngine.Mathf.Lerp(area.rect.xMin, area.rect.xMax, normalizedValue);
        float pointerOffset = localPoint.x - currentX;
        // The offset is kept only when the press lands on the handle. With handle width 20 and the
        // handle at -25, a press at -20 keeps 5, while a press at 10 gives 35 > 10 and the value
        // jumps to the pointer.
        grabOffset = UnityEngine.Mathf.Abs(pointerOffset) <= handle.rect.width * 0.5f ? pointerOffset : 0f;
        // Selects the slider as Selectable does when navigation is enabled.
        if (navigation.mode != UnityEngine.UI.Navigation.Mode.None && UnityEngine.EventSystems.EventSystem.current != null)
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        DoStateTransition(UnityEngine.UI.Selectable.SelectionState.Pressed, false);
        SetFromPoint(area, localPoint);
    }

    public override void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (activePointer != eventData.pointerId || eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left) return;
        // If the slider becomes inactive or non-interactable mid-drag, the drag ends.
        if (!IsActive() || !IsInteractable()) { ReleasePointer(); return; }
        UnityEngine.RectTransform area = handleRect != null ? handleRect.parent as UnityEngine.RectTransform : null;
        // Uses the camera stored at press time.
        if (area != null && area.rect.width > 0f && UnityEngine.RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, dragCamera, out UnityEngine.Vector2 localPoint))
            SetFromPoint(area, localPoint);
    }

    /// <summary>
    /// With track -50..50 (width 100), point 0 and offset 5, this gives (0 - 5 + 50) / 100 = 0.45,
    /// then clamps to 0–1.
    /// </summary>
    private void SetFromPoint(UnityEngine.RectTransform area, UnityEngine.Vector2 point) =>
        normalizedValue = UnityEngine.Mathf.Clamp01((point.x - grabOffset - area.rect.xMin) / area.rect.width);

    public override void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
    {
        if (activePointer != eventData.pointerId || eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left) return;
        ReleasePointer();
        base.OnPointerUp(eventData);
    }

    public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData)
    {
        // Ends the drag even if no matching pointer-up arrives.
        if (activePointer == eventData.pointerId) ReleasePointer();
    }

    public override void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
        // Keeps the pressed look while dragging, overriding the state the base call just set.
        if (activePointer.HasValue) DoStateTransition(UnityEngine.UI.Selectable.SelectionState.Pressed, false);
    }

    public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        if (activePointer.HasValue) DoStateTransition(UnityEngine.UI.Selectable.SelectionState.Pressed, false);
    }

    protected override void OnDisable()
    {
        // Clears the drag without a state transition because the object is being disabled.
        activePointer = null;
        dragCamera = null;
        base.OnDisable();
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        // Losing application focus ends the drag.
        if (!hasFocus) ReleasePointer();
    }

    private void ReleasePointer()
    {
        activePointer = null;
        dragCamera = null;
        // Returns to whatever state the Selectable currently computes.
        DoStateTransition(currentSelectionState, false);
    }
}

/// <summary>
/// Splits a triangle into pieces inside the given spheres and pieces outside all of them.
/// </summary>
internal static class AdminSpawnGeometry
{
    /// <summary>
    /// Largest allowed gap, in vertex units, between a cross-section circle and the polygon side
    /// replacing it.
    /// </summary>
    internal const float ChordError = 0.005f;

    internal readonly struct Sphere
    {
        internal readonly UnityEngine.Vector3 Center;
        internal readonly float Radius;
        internal Sphere(UnityEngine.Vector3 center, float radius) { Center = center; Radius = radius; }
    }

    /// <summary>
    /// Pieces may be polygons, not only triangles. Emitted lists may be shared with internal state,
    /// so callers should not modify them.
    /// </summary>
    internal static void Partition(UnityEngine.Vector3 a, UnityEngine.Vector3 b, UnityEngine.Vector3 c,
        System.Collections.Generic.IReadOnlyList<Sphere> spheres, System.Action<System.Collections.Generic.List<UnityEngine.Vector3>, bool> emit)
    {
        System.Collections.Generic.List<System.Collections.Generic.List<UnityEngine.Vector3>> pending =
            new System.Collections.Generic.List<System.Collections.Generic.List<UnityEngine.Vector3>> { new System.Collections.Generic.List<UnityEngine.Vector3> { a, b, c } };
        // Flipped to point upward so the plane distance has a consistent sign whatever the
        // winding.
        UnityEngine.Vector3 normal = UnityEngine.Vector3.Cross(b - a, c - a).normalized;
        if (normal.y < 0f) normal = -normal;
        foreach (Sphere sphere in spheres)
        {
            System.Collections.Generic.List<System.Collections.Generic.List<UnityEngine.Vector3>> nextPending = new System.Collections.Generic.List<System.Collections.Generic.List<UnityEngine.Vector3>>();
            foreach (System.Collections.Generic.List<UnityEngine.Vector3> triangle in pending)
            {
                bool fullyInside = true;
                // All vertices strictly inside a convex sphere means the whole piece is inside.
                foreach (UnityEngine.Vector3 vertex in triangle) fullyInside &= (vertex - sphere.Center).sqrMagnitude < sphere.Radius * sphere.Radius;
                if (fullyInside) { emit(triangle, true); continue; }
                UnityEngine.Bounds bounds = new UnityEngine.Bounds(triangle[0], UnityEngine.Vector3.zero);
                foreach (UnityEngine.Vector3 vertex in triangle) bounds.Encapsulate(vertex);
                // If the bounding box misses the sphere, the piece cannot overlap it and waits for
                // the next sphere.
                if (bounds.SqrDistance(sphere.Center) >= sphere.Radius * sphere.Radius) { nextPending.Add(triangle); continue; }
                // Every piece lies in the original triangle's plane, so measuring from a is valid
                // for all of them.
                float planeDistance = UnityEngine.Vector3.Dot(sphere.Center - a, normal);
                float squaredCap = sphere.Radius * sphere.Radius - planeDistance * planeDistance;
                if (squaredCap <= 0f) { nextPending.Add(triangle); continue; }
                float capRadius = UnityEngine.Mathf.Sqrt(squaredCap);
                UnityEngine.Vector3 capCenter = sphere.Center - normal * planeDistance;
                // In-plane axes for placing polygon sides. When the normal is near the right axis,
                // its projection shrinks toward zero and forward is used instead.
                UnityEngine.Vector3 primaryAxis = UnityEngine.Vector3.ProjectOnPlane(UnityEngine.Vector3.right, normal).normalized;
                if (primaryAxis.sqrMagnitude < 0.5f) primaryAxis = UnityEngine.Vector3.ProjectOnPlane(UnityEngine.Vector3.forward, normal).normalized;
                UnityEngine.Vector3 secondaryAxis = UnityEngine.Vector3.Cross(normal, primaryAxis);
                // Sides satisfy r(1 - cos(π/n)) ≤ ChordError, with at least 16. For r = 1,
                // acos(0.995) ≈ 0.1, giving 32 sides. The Max(-1) guards a tiny radius, where 1 -
                // e/r would fall below -1.
                int sides = System.Math.Max(16, (int)System.Math.Ceiling(System.Math.PI / System.Math.Acos(System.Math.Max(-1f, 1f - ChordError / capRadius))));
                // Side lines at this distance make a polygon inscribed in the circle, so inside
                // pieces lie within the circle.
                float apothem = capRadius * UnityEngine.Mathf.Cos(UnityEngine.Mathf.PI / sides);
                System.Collections.Generic.List<UnityEngine.Vector3> remaining = triangle;
                // Each side cuts off the part beyond it as a pending piece for later spheres; what
                // survives every side lies inside the polygon.
                for (int side = 0; side < sides && remaining.Count >= 3; side++)
                {
                    float angle = (side + .5f) * UnityEngine.Mathf.PI * 2f / sides;
                    UnityEngine.Vector3 outward = primaryAxis * UnityEngine.Mathf.Cos(angle) + secondaryAxis * UnityEngine.Mathf.Sin(angle);
                    System.Collections.Generic.List<UnityEngine.Vector3> overlap = Clip(remaining, capCenter, outward, apothem, false);
                    if (overlap.Count >= 3) nextPending.Add(overlap);
                    remaining = Clip(remaining, capCenter, outward, apothem, true);
                }
                if (remaining.Count >= 3) emit(remaining, true);
            }
            pending = nextPending;
            // Stops early once every piece has been emitted as inside.
            if (pending.Count == 0) break;
        }
        // Whatever remains missed every sphere and is emitted as outside.
        foreach (System.Collections.Generic.List<UnityEngine.Vector3> triangle in pending) emit(triangle, false);
    }

    private static readonly System.Collections.Generic.List<UnityEngine.Vector3> Empty = new System.Collections.Generic.List<UnityEngine.Vector3>();
    /// <summary>
    /// Clips a convex polygon against one side line, keeping the inner or outer half. Points
    /// exactly on the line count for both halves.
    /// </summary>
    private static System.Collections.Generic.List<UnityEngine.Vector3> Clip(System.Collections.Generic.List<UnityEngine.Vector3> polygon,
        UnityEngine.Vector3 center, UnityEngine.Vector3 outward, float apothem, bool inside)
    {
        int inCount = 0;
        foreach (UnityEngine.Vector3 vertex in polygon)
        {
            float distance = UnityEngine.Vector3.Dot(vertex - center, outward) - apothem;
            if (inside ? distance <= 0f : distance >= 0f) inCount++;
        }
        // Returns the shared Empty or the input itself when nothing needs cutting, avoiding a new
        // list.
        if (inCount == 0) return Empty;
        if (inCount == polygon.Count) return polygon;
        System.Collections.Generic.List<UnityEngine.Vector3> clipped = new System.Collections.Generic.List<UnityEngine.Vector3>();
        UnityEngine.Vector3 previous = polygon[polygon.Count - 1];
        float previousDistance = UnityEngine.Vector3.Dot(previous - center, outward) - apothem;
        bool previousIn = inside ? previousDistance <= 0f : previousDistance >= 0f;
        foreach (UnityEngine.Vector3 current in polygon)
        {
            float currentDistance = UnityEngine.Vector3.Dot(current - center, outward) - apothem;
            bool currentIn = inside ? currentDistance <= 0f : currentDistance >= 0f;
            // The line crossing is found by linear interpolation. For example, distances -1 then 3
            // give t = 0.25.
            if (currentIn != previousIn) clipped.Add(UnityEngine.Vector3.LerpUnclamped(previous, current, previousDistance / (previousDistance - currentDistance)));
            if (currentIn) clipped.Add(current);
            previous = current; previousDistance = currentDistance; previousIn = currentIn;
        }
        return clipped;
    }
}

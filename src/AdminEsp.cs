/*
 * Draws on-screen labels, and boxes for characters, marking world objects in the enabled
 * categories. Update rebuilds the cached Targets at most every 1.5 seconds through RefreshTargets,
 * which scans characters and scene components, keeps those within range of the local player and
 * stores cleaned labels with normalized search keys. Draw then re-checks each cached target
 * against the search and the current distance and projects it onto the screen with IMGUI calls.
 * Toggling a category empties the cache so the next Update rescans at once, and nothing is active
 * unless AdminNetworkAccess.Allowed.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimAdminTool
{
    internal static class AdminEsp
    {
        /// <summary>
        /// Every category starts disabled.
        /// </summary>
        private static readonly Dictionary<AdminEspCategory, bool> CategoryStates =
            new Dictionary<AdminEspCategory, bool>
            {
                [AdminEspCategory.Players] = false,
                [AdminEspCategory.Creatures] = false,
                [AdminEspCategory.DroppedItems] = false,
                [AdminEspCategory.Resources] = false,
                [AdminEspCategory.Pickables] = false,
                [AdminEspCategory.Dungeons] = false
            };

        private const float RefreshInterval = 1.5f;
        private const float MinDrawDistance = 2.0f;
        private static readonly List<EspTarget> Targets = new List<EspTarget>();
        private static string searchText = string.Empty;
        private static string searchQuery = string.Empty;
        /// <summary>
        /// Fast accessor for LocationProxy's m_instance, the spawned location object whose name
        /// identifies dungeons.
        /// </summary>
        private static readonly AccessTools.FieldRef<LocationProxy, GameObject>
            LocationInstanceRef = AccessTools.FieldRefAccess<LocationProxy, GameObject>("m_instance");
        /// <summary>
        /// Meters; applied both when targets are collected and again when they are drawn.
        /// </summary>
        public static int MaxDistance { get; set; } = 300;
        public static string SearchText
        {
            get => searchText;
            // The query is normalized once here so Draw only compares prepared strings.
            set { searchText = value ?? string.Empty; searchQuery = AdminEspNames.NormalizeSearch(searchText); }
        }
        private static Texture2D pixelTexture;
        private static GUIStyle labelStyle;
        private static float nextRefreshTime;

        public static bool IsEnabled
        {
            get { return AdminNetworkAccess.Allowed && CategoryStates.Values.Any(enabled => enabled); }
        }

        public static bool GetCategoryEnabled(AdminEspCategory category)
        {
            return CategoryStates.TryGetValue(category, out bool enabled) && enabled;
        }
        public static void SetCategoryEnabled(AdminEspCategory category, bool enabled)
        {
            // Enabling is ignored while access is not allowed.
            CategoryStates[category] = enabled && AdminNetworkAccess.Allowed;
            InvalidateTargets();
        }

        internal static void Reset()
        {
            foreach (AdminEspCategory category in CategoryStates.Keys.ToArray()) CategoryStates[category] = false;
            InvalidateTargets();
        }
        internal static void InvalidateTargets()
        {
            Targets.Clear();
            // A zero deadline makes the next Update rescan immediately.
            nextRefreshTime = 0f;
        }

        /// <summary>
        /// Scans scene objects only at a modest interval.
        /// </summary>
        public static void Update()
        {
            if (!IsEnabled || Time.time < nextRefreshTime)
                return;

            nextRefreshTime = Time.time + RefreshInterval;
            RefreshTargets();
        }

        /// <summary>
        /// Draws simple screen-space boxes and labels for the active ESP categories.
        /// This does not patch or modify game logic.
        /// </summary>
        public static void Draw()
        {
            if (!IsEnabled || Camera.main == null || Player.m_localPlayer == null)
                return;

            EnsureGuiResources();
            Camera camera = Camera.main;
            // Iterates a copy of the cache.
            foreach (var target in Targets.ToArray())
            {
                if (target.Target == null || !target.MatchesSearch(searchQuery)) continue;

                // Distance is re-checked because the player keeps moving between refreshes.
                float distance = Vector3.Distance(Player.m_localPlayer.transform.position, target.Target.position);
                if (distance < MinDrawDistance || distance > MaxDistance)
                    continue;

                Vector3 screenPoint = camera.WorldToScreenPoint(target.Target.position);
                // A non-positive depth means the point is behind the camera.
                if (screenPoint.z <= 0.0f)
                    continue;

                // Produces text such as "Troll [42m]".
                string distanceText = string.Format("{0} [{1}m]", target.Label, Mathf.RoundToInt(distance));
                DrawLabel(screenPoint, distanceText, target.Color);
                if (target.DrawBox)
                    DrawBox(camera, target.Target, target.Color);
            }
        }

        /// <summary>
        /// Rebuilds the cached target list for all enabled ESP categories.
        /// </summary>
        private static void RefreshTargets()
        {
            Targets.Clear();
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
                return;

            Vector3 playerPosition = localPlayer.transform.position;

            if (GetCategoryEnabled(AdminEspCategory.Players) ||
                GetCategoryEnabled(AdminEspCategory.Creatures))
            {
                foreach (Character character in Character.GetAllCharacters())
                {
                    if (character == null)
                        continue;

                    if (character.IsPlayer())
                    {
                        // The local player is never marked.
                        if (GetCategoryEnabled(AdminEspCategory.Players) && character != localPlayer)
                            AddTarget(character.transform, character.GetHoverName(), playerPosition, Color.magenta, drawBox: true);
                    }
                    else if (GetCategoryEnabled(AdminEspCategory.Creatures))
                    {
                        // Tamed creatures are orange, all others red.
                        Color creatureColor = character.IsTamed() ? new Color(1.0f, 0.45f, 0.0f, 1.0f) : Color.red;
                        // The raw m_name is passed so search also matches the internal name token.
                        AddTarget(character.transform, character.GetHoverName(), playerPosition, creatureColor, drawBox: true, rawName: character.m_name);
                    }
                }
            }

            if (GetCategoryEnabled(AdminEspCategory.DroppedItems))
            {
                foreach (ItemDrop itemDrop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    AddTarget(itemDrop.transform, itemDrop.GetHoverName(), playerPosition, new Color(0.13f, 0.72f, 0.11f, 1.0f), drawBox: false);
            }

            if (GetCategoryEnabled(AdminEspCategory.Resources))
            {
                foreach (MineRock5 rock in Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                {
                    string label = rock.GetHoverName();
                    if (AdminEspNames.IsMineResource(label)) AddTarget(rock.transform, label, playerPosition, Color.yellow, drawBox: false);
                }
                foreach (MineRock mineRock in Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                {
                    string label = mineRock.GetHoverName();
                    if (AdminEspNames.IsMineResource(label)) AddTarget(mineRock.transform, label, playerPosition, Color.yellow, drawBox: false);
                }
                foreach (Destructible destructible in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
                {
                    // Destructibles without HoverText are skipped; their label comes from the
                    // HoverText text.
                    HoverText hoverText = destructible.GetComponent<HoverText>();
                    if (hoverText == null) continue;

                    string label = hoverText.m_text;
                    if (!AdminEspNames.IsDeposit(label, destructible.gameObject.name)) continue;
                    AddTarget(destructible.transform, label, playerPosition, Color.yellow, drawBox: false);
                }
            }

            if (GetCategoryEnabled(AdminEspCategory.Pickables))
            {
                foreach (Pickable pickable in Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                    AddTarget(pickable.transform, pickable.GetHoverName(), playerPosition, new Color(0.13f, 0.58f, 0.89f, 1.0f), drawBox: false);

                foreach (PickableItem pickableItem in Object.FindObjectsByType<PickableItem>(FindObjectsSortMode.None))
                    AddTarget(pickableItem.transform, pickableItem.GetHoverName(), playerPosition, new Color(0.13f, 0.58f, 0.89f, 1.0f), drawBox: false);
            }

            if (GetCategoryEnabled(AdminEspCategory.Dungeons))
            {
                foreach (LocationProxy locationProxy in Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None))
                {
                    string rawName = GetLocationName(locationProxy);
                    // The raw location name becomes the prefab search key, so searching "crypt"
                    // matches even after renaming to a display name.
                    if (IsDungeonName(rawName)) AddTarget(locationProxy.transform, GetDungeonDisplayName(rawName), playerPosition, Color.cyan, drawBox: false, prefabName: rawName);
                }
            }
        }

        /// <summary>
        /// Adds a valid world target into the cached ESP list.
        /// </summary>
        private static void AddTarget(Transform transform, string rawLabel, Vector3 playerPosition, Color color, bool drawBox, string rawName = null, string prefabName = null)
        {
            if (transform == null)
                return;

            // Out-of-range objects never enter the cache.
            float distance = Vector3.Distance(playerPosition, transform.position);
            if (distance < MinDrawDistance || distance > MaxDistance)
                return;

            string prefab = (prefabName ?? transform.gameObject.name).Replace("(Clone)", string.Empty);
            string label = CleanLabel(rawLabel ?? string.Empty);
            // Falls back to the prefab name when localization leaves nothing visible.
            if (string.IsNullOrWhiteSpace(label)) label = prefab;
            // The search name is the explicit raw name if given, else the unlocalized label.
            Targets.Add(new EspTarget(transform, label, color, drawBox, rawName ?? rawLabel ?? string.Empty, prefab));
        }

        /// <summary>
        /// Localizes the label and strips the internal tokens some HoverText values include,
        /// leaving only the user-facing name of the object.
        /// </summary>
        private static string CleanLabel(string value)
        {
            string label = value;
            if (Localization.instance != null) label = Localization.instance.Localize(label);
            // Removes the clone suffix and the common localization prefixes left when a token is
            // not translated.
            return label.Replace("(Clone)", string.Empty).Replace("$enemy_", string.Empty).Replace("$item_", string.Empty).Replace("$piece_", string.Empty).Trim();
        }

        private static string GetLocationName(LocationProxy proxy)
        {
            GameObject location = LocationInstanceRef.Invoke(proxy);
            // Before the location has spawned, the proxy's own name is used.
            return location != null ? location.name : proxy.gameObject.name;
        }

        private static bool IsDungeonName(string name)
        {
            var value = name.ToLowerInvariant();
            return value.Contains("crypt") || value.Contains("cave") || value.Contains("dungeon");
        }

        private static string GetDungeonDisplayName(string name)
        {
            var value = name.Replace("(Clone)", string.Empty);
            // Order matters: a name like "SunkenCrypt" must be caught here before the generic
            // "crypt" test would label it "Crypt".
            if (value.IndexOf("sunken", System.StringComparison.OrdinalIgnoreCase) >= 0) return "Sunken Crypt";
            if (value.IndexOf("troll", System.StringComparison.OrdinalIgnoreCase) >= 0) return "Troll Cave";
            if (value.IndexOf("mountain", System.StringComparison.OrdinalIgnoreCase) >= 0) return "Mountain Cave";
            if (value.IndexOf("crypt", System.StringComparison.OrdinalIgnoreCase) >= 0) return "Crypt";
            if (value.IndexOf("cave", System.StringComparison.OrdinalIgnoreCase) >= 0) return "Cave";
            return value;
        }

        /// <summary>
        /// Lazily creates the GUI resources used to render ESP overlays.
        /// </summary>
        private static void EnsureGuiResources()
        {
            if (pixelTexture == null)
            {
                // A single white pixel that DrawRect stretches and GUI.color tints.
                pixelTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                pixelTexture.SetPixel(0, 0, Color.white);
                pixelTexture.Apply();
                Object.DontDestroyOnLoad(pixelTexture);
            }

            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft
                };
            }
        }

        /// <summary>
        /// Draws a readable label shadow and colored text at a world position.
        /// </summary>
        private static void DrawLabel(Vector3 screenPoint, string text, Color color)
        {
            if (labelStyle == null)
                return;

            float x = screenPoint.x + 6f;
            // Screen coordinates grow upward while GUI coordinates grow downward, so y is flipped;
            // on a 1080 px screen a point at y 500 gives 1080 − 500 − 11 = 569, centering the 24
            // px label.
            float y = Screen.height - screenPoint.y - 11f;
            Rect shadowRect = new Rect(x + 1f, y + 1f, 260f, 24f);
            Rect labelRect = new Rect(x, y, 260f, 24f);

            // The black copy drawn 1 px down-right acts as a shadow behind the colored text.
            labelStyle.normal.textColor = Color.black;
            GUI.Label(shadowRect, text, labelStyle);

            labelStyle.normal.textColor = color;
            GUI.Label(labelRect, text, labelStyle);
        }

        /// <summary>
        /// Draws a lightweight 2D box around the target using its head height in screen space.
        /// </summary>
        private static void DrawBox(Camera camera, Transform target, Color color)
        {
            if (pixelTexture == null)
                return;

            Character character = target.GetComponent<Character>();
            Vector3 basePoint = camera.WorldToScreenPoint(target.position);
            // Characters use their eye point as the top; other objects use a point 2 m above their
            // origin.
            Vector3 headPoint = camera.WorldToScreenPoint(character != null ? character.GetEyePoint() : target.position + (Vector3.up * 2.0f));
            if (basePoint.z <= 0.0f || headPoint.z <= 0.0f)
                return;

            float height = Mathf.Abs(headPoint.y - basePoint.y);
            // Boxes under 18 px tall are skipped as too small to read.
            if (height < 18f)
                return;

            // Width is 55% of height; a 100 px tall box is 55 px wide and starts 27.5 px left of
            // the base point.
            float width = height * 0.55f;
            float x = basePoint.x - (width / 2f);
            float y = Screen.height - headPoint.y;

            // GUI.color is restored so later GUI drawing keeps its tint.
            Color previousColor = GUI.color;
            GUI.color = color;
            DrawRect(x, y, width, 1f);
            DrawRect(x, y + height, width, 1f);
            DrawRect(x, y, 1f, height);
            DrawRect(x + width, y, 1f, height);
            GUI.color = previousColor;
        }

        /// <summary>
        /// Draws a simple 1px-wide or 1px-tall rectangle using the shared white texture.
        /// </summary>
        private static void DrawRect(float x, float y, float width, float height)
        {
            GUI.DrawTexture(new Rect(x, y, width, height), pixelTexture);
        }

        /// <summary>
        /// One cached overlay entry with its search keys normalized once at creation.
        /// </summary>
        private readonly struct EspTarget
        {
            private readonly string searchLabel;
            private readonly string searchPrefab;
            private readonly string searchName;

            public EspTarget(Transform target, string label, Color color, bool drawBox, string rawName, string prefabName)
            {
                Target = target; Label = label; Color = color; DrawBox = drawBox;
                searchLabel = AdminEspNames.NormalizeSearch(label);
                searchPrefab = AdminEspNames.NormalizeSearch(prefabName);
                searchName = AdminEspNames.NormalizeSearch(rawName);
            }
            public Transform Target { get; }
            public string Label { get; }
            public Color Color { get; }
            public bool DrawBox { get; }
            /// <summary>
            /// An empty query matches every target; otherwise any of the label, prefab or raw name
            /// may contain it.
            /// </summary>
            internal bool MatchesSearch(string query) => query.Length == 0 || AdminEspNames.Contains(searchLabel, query) || AdminEspNames.Contains(searchPrefab, query) || AdminEspNames.Contains(searchName, query);
        }
    }

    internal enum AdminEspCategory { Players, Creatures, DroppedItems, Resources, Pickables, Dungeons }
}

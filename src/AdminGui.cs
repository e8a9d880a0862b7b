/*
 * Builds a screen-space overlay canvas and Valheim-styled uGUI widgets, and frees or recaptures
 * the cursor as input blocking changes. EnsureCanvas must return true before widgets are parented
 * to CustomGUIFront. It creates the canvas once and keeps it across scene loads until Dispose
 * destroys it. The panel, text, button and toggle builders all start from Rect for anchoring and
 * sizing, then add images, text or controls and hand them to OptionalAuga.AugaTheme for restyling.
 * AdminPanelDrag sits on a panel's header and moves that header's parent panel with the pointer.
 */
using System.Linq;
using OptionalAuga;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimAdminTool;

internal sealed class AdminGui
{
	internal static AdminGui Instance { get; } = new();
	internal static GameObject CustomGUIFront { get; private set; }
	internal static bool InputBlocked { get; private set; }
	private Font regularFont, boldFont;
	/// <summary>
	/// Fonts are found lazily and cached. Unity's overloaded null check makes the lookup run again
	/// if a cached font has been destroyed.
	/// </summary>
	internal Font AveriaSerif => regularFont != null ? regularFont : regularFont = FindFont(false);
	internal Font AveriaSerifBold => boldFont != null ? boldFont : boldFont = FindFont(true);
	internal Color ValheimOrange => OptionalAuga.AugaTheme.Enabled
		? OptionalAuga.AugaTheme.Accent
		: new Color(1f, 0.63f, 0.15f, 1f);

	internal static bool EnsureCanvas()
	{
		// Returns false until a local player, the HUD and an EventSystem exist. If the canvas
		// already exists, it returns true without rebuilding it.
		if (Player.m_localPlayer == null || Hud.instance == null || EventSystem.current == null) return false;
		if (CustomGUIFront != null) return true;
		CustomGUIFront = new GameObject("ValheimAdminToolUI", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
		Object.DontDestroyOnLoad(CustomGUIFront);
		Canvas canvas = CustomGUIFront.GetComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = 2500;
		CanvasScaler scaler = CustomGUIFront.GetComponent<CanvasScaler>();
		// The canvas scales from a 1920x1080 reference, weighting width and height equally. At
		// 3840x2160, for example, the UI draws at twice its reference size.
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920f, 1080f);
		scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
		scaler.matchWidthOrHeight = 0.5f;
		return true;
	}

	internal static void BlockInput(bool blocked)
	{
		// Calls that repeat the current state do nothing, so cursor settings are not reapplied
		// each time.
		if (InputBlocked == blocked) return;
		InputBlocked = blocked;
		// Clearing the selection stops a previously focused widget from keeping keyboard focus.
		if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
		// Blocking unlocks and shows the cursor. Unblocking lets the game camera decide mouse
		// capture again.
		if (blocked) { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); }
		else if (GameCamera.instance != null) GameCamera.instance.UpdateMouseCapture();
	}

	internal static void Dispose()
	{
		// Input is unblocked before the canvas is destroyed, so the cursor is handed back to the
		// game.
		BlockInput(false);
		if (CustomGUIFront != null) Object.Destroy(CustomGUIFront);
		CustomGUIFront = null;
	}

	private static Font FindFont(bool bold)
	{
		Font[] fonts = Resources.FindObjectsOfTypeAll<Font>();
		// The Averia name check is case-sensitive, but the bold or regular check is made on the
		// lowercased name. The built-in font is the last fallback.
		return fonts.FirstOrDefault(font => font.name.Contains("Averia") && font.name.ToLowerInvariant().Contains(bold ? "bold" : "regular"))
		       ?? fonts.FirstOrDefault(font => font.name.Contains("Averia"))
		       ?? Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
	}

	private static GameObject Rect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
	{
		GameObject go = new(name, typeof(RectTransform));
		go.transform.SetParent(parent, false);
		RectTransform rect = go.GetComponent<RectTransform>();
		rect.anchorMin = anchorMin;
		rect.anchorMax = anchorMax;
		// With a centered pivot, position offsets the element's center from its anchor. sizeDelta
		// equals the final width and height only when anchorMin equals anchorMax.
		rect.pivot = new Vector2(0.5f, 0.5f);
		rect.anchoredPosition = position;
		rect.sizeDelta = new Vector2(width, height);
		return go;
	}

	internal GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
	{
		GameObject panel = Rect("AdminPanel", parent, anchorMin, anchorMax, position, width, height);
		panel.AddComponent<Image>().color = new Color(0.13f, 0.10f, 0.07f, 0.98f);
		Outline outline = panel.AddComponent<Outline>();
		outline.effectColor = new Color(0.6f, 0.38f, 0.16f, 1f);
		outline.effectDistance = new Vector2(2f, -2f);
		OptionalAuga.AugaTheme.Panel(panel.transform as RectTransform);
		// AugaTheme.Panel may restyle the panel, and the custom outline is hidden whenever the
		// Auga theme is active.
		if (OptionalAuga.AugaTheme.Enabled) outline.enabled = false;
		if (draggable)
		{
			// The header is a strip 60 high, centered 30 below the panel's top edge, so it covers
			// exactly the top 60 units. Its clear Image lets it receive the pointer raycasts that
			// dragging needs.
			GameObject header = Rect("DragHeader", panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -30f), width, 60f);
			header.AddComponent<Image>().color = Color.clear;
			header.AddComponent<AdminPanelDrag>();
		}
		return panel;
	}

	internal GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
	{
		GameObject go = Rect("Text", parent, anchorMin, anchorMax, position, width, height);
		Text label = go.AddComponent<Text>();
		label.text = text;
		label.font = font;
		label.fontSize = fontSize;
		label.color = color;
		label.alignment = TextAnchor.MiddleCenter;
		// Labels do not catch raycasts, so clicks reach the button or panel underneath.
		label.raycastTarget = false;
		// The theme is told whether the label uses the accent color.
		OptionalAuga.AugaTheme.LegacyText(label, color == ValheimOrange);
		if (outline)
		{
			Outline shadow = go.AddComponent<Outline>();
			shadow.effectColor = outlineColor;
			shadow.effectDistance = new Vector2(1f, -1f);
		}
		if (addContentSizeFitter)
		{
			go.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
		}
		return go;
	}

	internal GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
	{
		GameObject button = Rect("Button", parent, anchorMin, anchorMax, position, width, height);
		Image image = button.AddComponent<Image>();
		image.color = new Color(0.35f, 0.26f, 0.15f, 1f);
		Button component = button.AddComponent<Button>();
		component.targetGraphic = image;
		ColorBlock colors = component.colors;
		// Unity multiplies the tint by the graphic's color. A hover tint above 1 lightens the
		// brown base, and a pressed tint below 1 darkens it.
		colors.highlightedColor = new Color(1.3f, 1.2f, 1.1f);
		colors.pressedColor = new Color(0.65f, 0.65f, 0.65f);
		component.colors = colors;
		// The label is 8 narrower than the button, leaving a 4-unit margin on each side.
		CreateText(text, button.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, AveriaSerifBold, 16, Color.white, true, Color.black, width - 8f, height, false);
		OptionalAuga.AugaTheme.LegacyButton(component);
		return button;
	}

	internal GameObject CreateToggle(Transform parent, float width, float height)
	{
		// The toggle is anchored to the parent's bottom-left corner with zero offset, so its
		// center sits on that corner until it is repositioned.
		GameObject toggle = Rect("Toggle", parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height);
		Image background = toggle.AddComponent<Image>();
		background.color = new Color(0.3f, 0.25f, 0.2f, 1f);
		// The checkmark is inset 5 units on each side of the background.
		GameObject mark = Rect("Checkmark", toggle.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width - 10f, height - 10f);
		Image markImage = mark.AddComponent<Image>();
		markImage.color = ValheimOrange;
		markImage.raycastTarget = false;
		Toggle component = toggle.AddComponent<Toggle>();
		component.targetGraphic = background;
		component.graphic = markImage;
		component.isOn = false;
		OptionalAuga.AugaTheme.Toggle(component);
		return toggle;
	}
}

internal sealed class AdminPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
{
	private Vector2 grabOffset;

	public void OnBeginDrag(PointerEventData eventData)
	{
		// The handler lives on the header, so its parent is the panel being moved.
		RectTransform panel = (RectTransform)transform.parent;
		RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)panel.parent, eventData.position, eventData.pressEventCamera, out Vector2 local);
		// Keeping the offset between the panel and the grab point stops the panel from jumping to
		// center on the cursor.
		grabOffset = panel.anchoredPosition - local;
	}

	public void OnDrag(PointerEventData eventData)
	{
		RectTransform panel = (RectTransform)transform.parent;
		// The move is skipped when the pointer cannot be mapped onto the parent rectangle's plane.
		if (RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)panel.parent, eventData.position, eventData.pressEventCamera, out Vector2 local))
		{
			panel.anchoredPosition = local + grabOffset;
		}
	}
}

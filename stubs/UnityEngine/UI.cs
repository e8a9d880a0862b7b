// Stand-in for Unity UI (UnityEngine.UI controls, Canvas, RectTransformUtility): real control state, no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        float scale = 1f;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor
        {
            get
            {
                UI.CanvasScaler s = GetComponent<UI.CanvasScaler>();
                if (s == null || !s.enabled) return scale;
                // Under ConstantPhysicalSize this stub returns the scaler's own scaleFactor. Unity
                // instead derives the factor from the screen DPI and the scaler's physical unit
                // settings.
                if (s.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize) return s.scaleFactor;
                Vector2 r = s.referenceResolution;
                float lw = Mathf.Log(Screen.width / r.x) / Mathf.Log(2f), lh = Mathf.Log(Screen.height / r.y) / Mathf.Log(2f);
                return s.screenMatchMode switch
                {
                    UI.CanvasScaler.ScreenMatchMode.Expand => Mathf.Min(Screen.width / r.x, Screen.height / r.y),
                    UI.CanvasScaler.ScreenMatchMode.Shrink => Mathf.Max(Screen.width / r.x, Screen.height / r.y),
                    _ => Mathf.Pow(2f, Mathf.Lerp(lw, lh, s.matchWidthOrHeight)),
                };
            }
            set => scale = value;
        }
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay canvases: world position is the screen pixel, so the camera is not needed.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            // The camera is ignored, and the result is true for any non-null rect. Unity differs:
            // with a camera it casts a ray onto the rect's plane and returns false when the ray
            // misses that plane.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout, Layout, PostLayout, PreRender, LatePreRender }

    public struct UIVertex { public Vector3 position; public Vector3 normal; public Color32 color; public Vector4 uv0; }

    public class VertexHelper : IDisposable
    {
        internal readonly List<UIVertex> verts = new List<UIVertex>();
        internal readonly List<int> indices = new List<int>();
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back });
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void Dispose() { }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        internal static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        internal VertexHelper mesh = new VertexHelper();
        Color col = Color.white;
        public Color color { get => col; set { if (col == value) return; col = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Rect GetPixelAdjustedRect() => rectTransform != null ? rectTransform.rect : default;
        public virtual void SetVerticesDirty() => dirty.Add(this);
        public virtual void SetAllDirty() => SetVerticesDirty();
        // The mesh is built by OnPopulateMesh when the graphic is dirty and active (at the end of each frame, or when asked).
        public virtual void Rebuild(CanvasUpdate update)
        {
            dirty.Remove(this);
            if (destroyed) return;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            mesh = vh;
        }
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect(); Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector2.zero); vh.AddVert(new Vector3(r.xMin, r.yMax), c, Vector2.up);
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, Vector2.one); vh.AddVert(new Vector3(r.xMax, r.yMin), c, Vector2.right);
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
        protected override void OnEnable() => SetAllDirty();
        protected override void OnDisable() => dirty.Remove(this);
        internal static void RebuildDirty() { foreach (Graphic g in dirty.ToArray()) if (g.IsActive()) g.Rebuild(CanvasUpdate.PreRender); }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public class Text : MaskableGraphic
    {
        string txt = "";
        public string text { get => txt; set { value ??= ""; if (txt == value) return; txt = value; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        // Plain text metrics: a character is half the font size wide, a line 1.15 font sizes high.
        string Plain => supportRichText ? Regex.Replace(txt, "<[^>]+>", "") : txt;
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f, charW = fontSize * 0.5f;
                int lines = 0;
                foreach (string l in Plain.Split('\n'))
                    lines += horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f ? Math.Max(1, Mathf.CeilToInt(l.Length * charW / width)) : 1;
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
    }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }
    public class Outline : Shadow { }

    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
    }

    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
        };
    }

    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }
        bool inter = true, pointerInside, pointerDown, hasSelection;
        internal int lastState;
        public bool interactable { get => inter; set { if (inter == value) return; inter = value; if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null); Evaluate(); } }
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// Only the control's own flag counts here. In Unity a control also becomes
        /// non-interactable when a parent CanvasGroup disallows interaction.
        /// </summary>
        public virtual bool IsInteractable() => inter;
        protected SelectionState currentSelectionState =>
            !IsInteractable() ? SelectionState.Disabled : pointerDown ? SelectionState.Pressed : hasSelection ? SelectionState.Selected : pointerInside ? SelectionState.Highlighted : SelectionState.Normal;
        // The look of a state is only recorded (no rendering).
        protected virtual void DoStateTransition(SelectionState state, bool instant) => lastState = (int)state;
        void Evaluate() { if (IsActive()) DoStateTransition(currentSelectionState, false); }
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            pointerDown = true; Evaluate();
        }
        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; pointerDown = false; Evaluate(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { pointerInside = true; Evaluate(); }
        public virtual void OnPointerExit(PointerEventData eventData) { pointerInside = false; Evaluate(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; Evaluate(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; Evaluate(); }
        protected override void OnEnable() => Evaluate();
        protected override void OnDisable() { pointerInside = pointerDown = hasSelection = false; lastState = 0; }
    }

    /// <summary>
    /// This stub has no submit handler. In Unity a Submit event from the EventSystem also presses
    /// the button and fires onClick.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;
        bool on;
        public bool isOn { get => on; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        /// <summary>
        /// Changing the value leaves graphic untouched and knows no toggle group. Unity fades the
        /// graphic in or out and lets a group switch the other toggles off.
        /// </summary>
        internal void Set(bool value, bool send)
        {
            if (on == value) return;
            on = value;
            if (send) onValueChanged.Invoke(on);
        }
        void Press() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
    }

    public class Slider : Selectable, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        float min, max = 1f, val;
        bool whole;
        Direction dir;
        RectTransform fill, handle;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform fillRect { get => fill; set { fill = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => handle; set { handle = value; UpdateVisuals(); } }
        public Direction direction { get => dir; set { dir = value; UpdateVisuals(); } }
        public float minValue { get => min; set { if (min == value) return; min = value; Set(val, true); UpdateVisuals(); } }
        public float maxValue { get => max; set { if (max == value) return; max = value; Set(val, true); UpdateVisuals(); } }
        public bool wholeNumbers { get => whole; set { if (whole == value) return; whole = value; Set(val, true); UpdateVisuals(); } }
        public virtual float value { get => whole ? Mathf.Round(val) : val; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(min, max) ? 0f : Mathf.InverseLerp(min, max, value);
            set => this.value = Mathf.Lerp(min, max, value);
        }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        protected virtual void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Math.Min(min, max), Math.Max(min, max));
            if (whole) v = Mathf.Round(v);
            if (val == v) return;
            val = v;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(v);
        }
        bool Vertical => dir == Direction.BottomToTop || dir == Direction.TopToBottom;
        bool Reversed => dir == Direction.RightToLeft || dir == Direction.TopToBottom;
        // Fill and handle follow the value through their anchors, as in Unity.
        void UpdateVisuals()
        {
            int axis = Vertical ? 1 : 0; float n = Reversed ? 1f - normalizedValue : normalizedValue;
            if (fill != null) { Vector2 a = Vector2.zero, b = Vector2.one; if (Reversed) a[axis] = n; else b[axis] = n; fill.anchorMin = a; fill.anchorMax = b; }
            if (handle != null) { Vector2 a = Vector2.zero, b = Vector2.one; a[axis] = b[axis] = n; handle.anchorMin = a; handle.anchorMax = b; }
        }
        bool MayDrag(PointerEventData e) => IsActive() && IsInteractable() && e.button == PointerEventData.InputButton.Left;
        /// <summary>
        /// The value jumps so the handle centres on the pointer. In Unity, when the press lands on
        /// the handle, the offset between pointer and handle centre is kept for the whole drag.
        /// </summary>
        void UpdateDrag(PointerEventData e, Camera cam)
        {
            RectTransform area = (handle != null ? handle.parent : fill != null ? fill.parent : null) as RectTransform;
            if (area == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(area, e.position, cam, out Vector2 p)) return;
            int axis = Vertical ? 1 : 0; Rect r = area.rect;
            if (r.size[axis] <= 0f) return;
            float n = Mathf.Clamp01((p[axis] - r.position[axis]) / r.size[axis]);
            normalizedValue = Reversed ? 1f - n : n;
        }
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            base.OnPointerDown(eventData);
            UpdateDrag(eventData, eventData.pressEventCamera);
        }
        public virtual void OnDrag(PointerEventData eventData) { if (MayDrag(eventData)) UpdateDrag(eventData, eventData.pressEventCamera); }
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
        protected override void OnEnable() { base.OnEnable(); Set(val, false); UpdateVisuals(); }
        protected override void OnDisable() => base.OnDisable();
    }

    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        float val;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public int numberOfSteps { get; set; }
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool send)
        {
            float v = Mathf.Clamp01(input);
            if (numberOfSteps > 1) v = Mathf.Round(v * (numberOfSteps - 1)) / (numberOfSteps - 1);
            if (val == v) return;
            val = v;
            if (send) onValueChanged.Invoke(v);
        }
        /// <summary>
        /// Both drag handlers are empty and handleRect is never moved. In Unity, dragging moves the
        /// value with the pointer and the handle follows the value.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public void StopMovement() => velocity = Vector2.zero;
        // Content is taken as top-aligned: anchoredPosition.y 0 shows the top (1), the full hidden height shows the bottom (0).
        float Hidden => content == null ? 0f : content.rect.height - (viewport != null ? viewport : (RectTransform)transform).rect.height;
        public float verticalNormalizedPosition
        {
            get => content == null || Hidden <= 0f ? (content != null && content.anchoredPosition.y > 0f ? 0f : 1f) : 1f - Mathf.Clamp01(content.anchoredPosition.y / Hidden);
            set
            {
                if (content == null) return;
                Vector2 p = content.anchoredPosition; p.y = (1f - Mathf.Clamp01(value)) * Mathf.Max(Hidden, 0f);
                if (p == content.anchoredPosition) return;
                content.anchoredPosition = p;
                verticalScrollbar?.SetValueWithoutNotify(verticalNormalizedPosition);
                onValueChanged.Invoke(normalizedPosition);
            }
        }
        /// <summary>
        /// This value is only stored: setting it neither moves content nor fires onValueChanged. In
        /// Unity it scrolls the content horizontally.
        /// </summary>
        public float horizontalNormalizedPosition { get; set; }
        public Vector2 normalizedPosition { get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; } }
        /// <summary>
        /// The drag handlers are empty, and velocity is never applied. So dragging, inertia and
        /// elastic movement never move content here, unlike in Unity.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
    }

    /// <summary>
    /// No click handler opens a list here, and template is never shown. In Unity, clicking the
    /// dropdown builds and shows the option list from the template.
    /// </summary>
    public class Dropdown : Selectable
    {
        public class DropdownEvent : UnityEvent<int> { }
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }
        int val;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public Text captionText { get; set; }
        public Image captionImage { get; set; }
        public Text itemText { get; set; }
        public RectTransform template { get; set; }
        public int value { get => val; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        void Set(int input, bool send)
        {
            if (input == val || options.Count == 0) return;
            val = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (send) onValueChanged.Invoke(val);
        }
        public void RefreshShownValue()
        {
            OptionData o = val >= 0 && val < options.Count ? options[val] : null;
            if (captionText != null) captionText.text = o?.text ?? "";
            if (captionImage != null) { captionImage.sprite = o?.image; captionImage.enabled = o?.image != null; }
        }
    }

    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        string txt = "";
        bool focused;
        int limit;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get => limit; set { limit = Math.Max(0, value); if (limit > 0 && txt.Length > limit) SetText(txt, true); } }
        public string text { get => txt; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        // The host focuses the field through isFocused; losing focus ends the edit (onEndEdit with the text).
        public bool isFocused
        {
            get => focused;
            set { if (focused == value) return; focused = value; if (!value) onEndEdit.Invoke(txt); }
        }
        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        void SetText(string value, bool send)
        {
            // Only the number types are filtered. Alphanumeric, Name and EmailAddress text passes
            // through unchanged here, while Unity drops characters those content types do not
            // allow.
            string v = InputText.Filter(value, contentType == ContentType.IntegerNumber || contentType == ContentType.Pin, contentType == ContentType.DecimalNumber, limit);
            if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "");
            if (v == txt) return;
            txt = v;
            if (textComponent != null) textComponent.text = contentType == ContentType.Password || contentType == ContentType.Pin ? new string('*', v.Length) : v;
            if (placeholder != null) placeholder.enabled = v.Length == 0;
            if (send) onValueChanged.Invoke(v);
        }
        /// <summary>
        /// Any mouse button activates the field here. Unity ignores clicks from buttons other than
        /// the left one.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        protected override void OnDisable() { focused = false; base.OnDisable(); }
    }

    internal static class InputText
    {
        internal static string Filter(string value, bool integer, bool decimalNumber, int limit)
        {
            string v = value ?? "";
            if (integer || decimalNumber)
            {
                var sb = new System.Text.StringBuilder();
                foreach (char c in v)
                    if (char.IsDigit(c) || (c == '-' && sb.Length == 0) || (decimalNumber && (c == '.' || c == ',') && !sb.ToString().Contains('.') && !sb.ToString().Contains(','))) sb.Append(c);
                v = sb.ToString();
            }
            return limit > 0 && v.Length > limit ? v.Substring(0, limit) : v;
        }
    }
}

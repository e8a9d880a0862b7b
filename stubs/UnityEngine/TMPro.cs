// Stand-in for TextMeshPro (TMPro): text and input field components as state holders.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Justified, Midline, Baseline }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public Font sourceFontFile { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string txt = "";
        public virtual string text { get => txt; set { value ??= ""; if (txt == value) return; txt = value; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        string txt = "";
        bool focused;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public string text { get => txt; set => SetText(value, true); }
        // The host focuses the field through isFocused; losing focus ends the edit (onEndEdit with the text).
        public bool isFocused
        {
            // TextMeshPro's own isFocused is read-only; the setter here exists only in this stub.
            get => focused;
            set { if (focused == value) return; focused = value; if (!value) onEndEdit.Invoke(txt); }
        }
        /// <summary>
        /// In TextMeshPro, ActivateInputField only marks the field to be focused on the next
        /// update, but this stub focuses it at once.
        /// </summary>
        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        void SetText(string value, bool send)
        {
            string v = InputText.Filter(value, contentType == ContentType.IntegerNumber || contentType == ContentType.Pin, contentType == ContentType.DecimalNumber, characterLimit);
            if (v == txt) return;
            txt = v;
            if (textComponent != null) textComponent.text = v;
            if (placeholder != null) placeholder.enabled = v.Length == 0;
            if (send) onValueChanged.Invoke(v);
        }
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        protected override void OnDisable() { focused = false; base.OnDisable(); }
    }
}

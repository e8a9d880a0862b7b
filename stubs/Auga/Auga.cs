// Stand-in for the Auga UI plug-in: its panel and button decorations, fonts and in-place restyling of toggles and sliders.
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Auga
{
    /// <summary>
    /// The plug-in class here has an empty body, so adding it loads none of Auga's assets or
    /// patches, unlike the real Auga plug-in, which does both when it starts.
    /// </summary>
    [BepInPlugin("randyknapp.mods.auga", "Auga", "1.0.0")]
    public class AugaPlugin : BaseUnityPlugin { }

    public class RestyleOptions
    {
        public float TitleFontSize = 24f;
    }

    public static class API
    {
        internal static readonly Color Frame = new(.20f, .17f, .14f, .97f), Field = new(.09f, .08f, .07f, .95f), Gold = new(.85f, .62f, .12f);

        // A dark framed panel of the given size under the parent, with gold corner pieces when asked.
        public static GameObject Panel_Create(RectTransform parent, Vector2 size, string name, bool withCornerDecoration)
        {
            GameObject panel = Child(name, parent, Frame);
            ((RectTransform)panel.transform).sizeDelta = size;
            if (withCornerDecoration)
                foreach (Vector2 corner in new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right })
                {
                    var rect = (RectTransform)Child("Corner", panel.transform, Gold).transform;
                    rect.anchorMin = rect.anchorMax = rect.pivot = corner;
                    rect.sizeDelta = new Vector2(18f, 18f);
                }
            return panel;
        }

        // A small button with Auga's tints and a TextMeshPro label.
        public static Button SmallButton_Create(Transform parent, string name, string labelText)
        {
            GameObject go = Child(name, parent, Frame);
            ((RectTransform)go.transform).sizeDelta = new Vector2(120f, 32f);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            button.colors = new ColorBlock
            {
                highlightedColor = new Color(1.25f, 1.15f, 1f), pressedColor = new Color(.7f, .6f, .5f),
            };
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(go.transform, false);
            label.text = labelText;
            label.font = AugaPanelRestyler.BoldFont;
            return button;
        }

        internal static GameObject Child(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = color;
            return go;
        }
    }

    public static class AugaPanelRestyler
    {
        private static TMP_FontAsset regular, bold;
        public static TMP_FontAsset RegularFont => regular = regular ? regular : Font("Auga Regular");
        public static TMP_FontAsset BoldFont => bold = bold ? bold : Font("Auga Bold");

        private static TMP_FontAsset Font(string name)
        {
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = name;
            font.sourceFontFile = new Font(name);
            return font;
        }

        public static void StyleTitle(TMP_Text text, RestyleOptions options)
        {
            text.font = BoldFont;
            text.fontSize = options.TitleFontSize;
            text.color = API.Gold;
        }

        public static void RestyleToggleInPlace(Toggle toggle)
        {
            if (toggle.targetGraphic) toggle.targetGraphic.color = API.Field;
            if (toggle.graphic) toggle.graphic.color = API.Gold;
        }

        public static void RestyleSliderInPlace(Slider slider)
        {
            if (slider.GetComponent<Image>() is { } track && track) track.color = API.Field;
            foreach (RectTransform part in new[] { slider.fillRect, slider.handleRect })
                if (part && part.GetComponent<Image>() is { } image && image) image.color = API.Gold;
        }
    }
}

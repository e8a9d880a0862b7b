/*
 * Restyles Unity UI panels, TMP texts, buttons, toggles and sliders to match Auga when that plugin
 * is loaded, reaching its API only through reflection. Enabled looks the plugin up in the BepInEx
 * chainloader and caches the three Auga types it finds. Each styling method checks Enabled first,
 * so the caches are filled before use. Most reflective calls run inside Try, which swallows
 * exceptions and logs only the first failure.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OptionalAuga;

// Optional soft dependency: this facade never imports Auga and checks for it at runtime.
internal static class AugaTheme
{
    /// <summary>
    /// The ??= lookups in Enabled retry on every call while a type is still null.
    /// </summary>
    private static Type _api;
    private static Type _restyler;
    private static Type _options;
    private static bool _warned;

    internal static bool Enabled
    {
        get
        {
            if (!Chainloader.PluginInfos.TryGetValue("randyknapp.mods.auga", out var info)) return false;
            var assembly = info.Instance.GetType().Assembly;
            _api ??= assembly.GetType("Auga.API");
            _restyler ??= assembly.GetType("Auga.AugaPanelRestyler");
            _options ??= assembly.GetType("Auga.RestyleOptions");
            // Only the API type decides Enabled; the restyler and options types may be missing, so
            // methods needing them check them separately.
            return _api != null;
        }
    }

    internal static Color Body => new(.918f, .882f, .851f);
    internal static Color Muted => new(.639f, .588f, .537f);
    internal static Color Surface => new(.180f, .149f, .125f, .96f);
    internal static Color Input => new(.094f, .078f, .063f, .95f);
    internal static Color Accent => new(.914f, .659f, 0f);

    private static void Try(Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            if (_warned) return;
            _warned = true;
            Debug.LogWarning("[OptionalAugaUI] Native decoration unavailable: " + exception.GetType().Name);
        }
    }

    internal static void Panel(RectTransform root)
    {
        if (!Enabled) return;
        Try(() =>
        {
            // Creates the Auga panel under root at root's current size, then stretches it to fill
            // root and moves it behind the existing children.
            var decoration = (GameObject)_api.GetMethod("Panel_Create").Invoke(null, new object[] { root, root.rect.size, "Auga decoration", true });
            if (!decoration) return;
            var rect = (RectTransform)decoration.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.SetAsFirstSibling();
            // Decoration graphics ignore raycasts so clicks reach the controls above; root's own
            // image is cleared so only the decoration shows.
            foreach (var graphic in decoration.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            var image = root.GetComponent<Image>();
            if (image) image.color = Color.clear;
        });
    }

    internal static void Text(TMP_Text text, bool title = false)
    {
        if (!Enabled || _restyler == null) return;
        Try(() =>
        {
            text.alignment = TextAlignmentOptions.Center;
            if (title && _options != null)
            {
                // Title styling copies the text's current font size into a new options object
                // before calling StyleTitle.
                var options = Activator.CreateInstance(_options);
                _options.GetField("TitleFontSize").SetValue(options, text.fontSize);
                _restyler.GetMethod("StyleTitle").Invoke(null, new[] { text, options });
            }
            else if ((TMP_FontAsset)_restyler.GetProperty("RegularFont").GetValue(null) is { } font && font)
            {
                text.font = font;
                text.fontSharedMaterial = font.material;
            }
        });
    }

    internal static void Button(Button button, TMP_Text label)
    {
        if (!Enabled) return;
        Try(() =>
        {
            // The created Auga button serves only as a disabled visual layer: its listeners are
            // removed and its labels hidden, while the real button takes over its target graphic
            // and colour transitions.
            var decoration = (Button)_api.GetMethod("SmallButton_Create").Invoke(null, new object[] { button.transform, "Auga button decoration", "" });
            if (!decoration) return;
            decoration.onClick.RemoveAllListeners();
            decoration.enabled = false;
            var rect = (RectTransform)decoration.transform;
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.SetAsFirstSibling();
            foreach (var text in decoration.GetComponentsInChildren<TMP_Text>(true)) text.gameObject.SetActive(false);
            foreach (var graphic in decoration.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            var image = button.GetComponent<Image>();
            if (image) image.color = Color.clear;
            if (decoration.targetGraphic) button.targetGraphic = decoration.targetGraphic;
            button.colors = decoration.colors;
            if (label)
            {
                label.color = Body;
                label.fontStyle = FontStyles.UpperCase;
                label.alignment = TextAlignmentOptions.Center;
                if (_restyler?.GetProperty("BoldFont")?.GetValue(null) is TMP_FontAsset bold && bold)
                {
                    label.font = bold; label.fontSharedMaterial = bold.material;
                }
                // Moving the label last keeps it drawn above the decoration, which was placed
                // first.
                label.transform.SetAsLastSibling();
            }
        });
    }

    internal static void Toggle(Toggle toggle)
    {
        if (!Enabled || _restyler == null) return;
        Try(() => _restyler.GetMethod("RestyleToggleInPlace").Invoke(null, new object[] { toggle }));
    }

    internal static void LegacyText(UnityEngine.UI.Text text, bool heading = false)
    {
        if (!Enabled) return;
        text.alignment = TextAnchor.MiddleCenter;
        // Headings take the accent colour; other text gets Body but keeps its existing alpha.
        text.color = heading ? Accent : new(Body.r, Body.g, Body.b, text.color.a);
        // Legacy Text needs a Font, so the TMP asset's source font file is used when present.
        if (_restyler?.GetProperty(heading ? "BoldFont" : "RegularFont")?.GetValue(null) is TMP_FontAsset font && font && font.sourceFontFile)
            text.font = font.sourceFontFile;
    }

    internal static void LegacyButton(Button button)
    {
        if (!Enabled) return;
        // With no label, the TMP label styling is skipped; legacy Text children are restyled
        // afterwards and moved to the front.
        Button(button, null);
        foreach (var text in button.GetComponentsInChildren<UnityEngine.UI.Text>(true))
        {
            LegacyText(text);
            text.transform.SetAsLastSibling();
        }
    }

    internal static void Slider(Slider slider)
    {
        if (!Enabled || _restyler == null) return;
        Try(() => _restyler.GetMethod("RestyleSliderInPlace").Invoke(null, new object[] { slider }));
    }
}

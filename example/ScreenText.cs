using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Example;

/// <summary>Reads the visible uGUI as text and finds controls by their label, as a person looking at the screen would.</summary>
public static class ScreenText
{
    /// <summary>A visible control with the text a person reads beside it.</summary>
    public sealed record Control(Component Component, string Label, string Line);

    public static List<Control> Controls()
    {
        var controls = new List<Control>();
        var roots = Host.Objects.Where(go => go.transform.parent == null && go.activeInHierarchy && go.GetComponent<Canvas>() != null);
        foreach (GameObject root in roots)
        {
            var all = root.GetComponentsInChildren<Transform>().Select(t => t.gameObject).ToList();
            var selectables = all.Select(go => go.GetComponent<Selectable>()).Where(s => s != null).ToList();
            // Texts inside a control are its own; the others are plain texts or labels beside a control.
            var free = all.Select(go => go.GetComponent<Text>())
                .Where(t => t != null && t.enabled && !string.IsNullOrEmpty(t.text) && t.GetComponentInParent<Selectable>() == null).ToList();
            var used = new HashSet<Text>();
            var labels = new Dictionary<Selectable, string>();
            foreach (Selectable control in selectables)
            {
                Text own = control is Button ? control.GetComponentInChildren<Text>() : null;
                Text beside = own == null ? Nearest(control, free) : null;
                if (beside != null) used.Add(beside);
                labels[control] = (own ?? beside)?.text ?? control.name;
            }
            foreach (GameObject go in all)
            {
                Selectable control = go.GetComponent<Selectable>();
                Text text = go.GetComponent<Text>();
                if (control != null) controls.Add(new Control(control, labels[control], Describe(control, labels[control])));
                else if (text != null && free.Contains(text) && !used.Contains(text)) controls.Add(new Control(text, text.text, text.text));
            }
        }
        return controls;
    }

    private static string Describe(Selectable control, string label)
    {
        string state = control.IsInteractable() && control.enabled ? "" : " (disabled)";
        return control switch
        {
            Button => $"[{label}]{state}",
            Toggle toggle => $"[{(toggle.isOn ? "x" : " ")}] {label}{state}",
            Slider slider => $"{label}: <{slider.value.ToString(CultureInfo.InvariantCulture)}>{state}",
            Dropdown dropdown => $"{label}: {{{(dropdown.options.Count > dropdown.value ? dropdown.options[dropdown.value].text : "")}}}{state}",
            InputField input => $"{label}: \"{input.text}\"{state}",
            TMPro.TMP_InputField input => $"{label}: \"{input.text}\"{state}",
            _ => $"{label}{state}",
        };
    }

    // The label of a toggle is the plain text nearest to it on its row; that of a slider, dropdown or field is
    // the nearest one on its left.
    private static Text Nearest(Selectable control, List<Text> texts)
    {
        Vector3 at = Center(control.transform);
        return texts.Where(t => t.transform.parent == control.transform.parent).Select(t => (text: t, d: Center(t.transform) - at))
            .Where(p => Mathf.Abs(p.d.y) < 30f && (control is Toggle || p.d.x < 0f))
            .OrderBy(p => Mathf.Abs(p.d.y) * 3f + Mathf.Abs(p.d.x)).Select(p => p.text).FirstOrDefault();
    }

    private static Vector3 Center(Transform transform) =>
        transform is RectTransform rect ? rect.TransformPoint(rect.rect.center) : transform.position;

    // "LABEL#N" is the N-th control called LABEL in screen order. Otherwise an interactable control first, and one whose
    // visible label matches before one matched by its object name.
    public static Control Find(string label)
    {
        int hash = label.LastIndexOf('#'), n = 0;
        bool numbered = hash > 0 && int.TryParse(label[(hash + 1)..], out n);
        var found = Controls().Where(c => c.Component is Selectable && Matches(c, numbered ? label[..hash] : label));
        if (numbered) return found.ElementAtOrDefault(n - 1);
        return found
            .OrderBy(c => ((Selectable)c.Component).IsInteractable() ? 0 : 1).ThenBy(c => string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase) ? 0 : 1).FirstOrDefault();
    }

    /// <summary>Where a person presses the control: its middle, or a slider's handle.</summary>
    public static Vector2 At(Component control) =>
        Center(control is Slider slider && slider.handleRect != null ? slider.handleRect : control.transform);

    // By label, by object name, or by the line `screen` prints for it (e.g. "[ ] Creatures" is the toggle, not the tab).
    private static bool Matches(Control control, string label) =>
        string.Equals(control.Label, label, StringComparison.OrdinalIgnoreCase) || string.Equals(control.Component.name, label, StringComparison.OrdinalIgnoreCase)
        || string.Equals(control.Line, label, StringComparison.OrdinalIgnoreCase);

    /// <summary>Clicks the button or toggle with that label: a pointer press and release on it.</summary>
    public static bool Click(string label)
    {
        if (Find(label)?.Component is not Selectable control || !control.IsInteractable()) return false;
        Vector2 at = At(control);
        Host.PointerDown(control.gameObject, at);
        Host.PointerUp(control.gameObject, at);
        return true;
    }

    /// <summary>Sets a slider, dropdown or input field by its label; a dropdown takes the option that shows the value, or
    /// else the first that begins with it.</summary>
    public static bool Set(string label, string value)
    {
        switch (Find(label)?.Component)
        {
            case Slider slider when float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number): slider.value = number; return true;
            case Dropdown dropdown:
                int index = dropdown.options.FindIndex(o => string.Equals(o.text, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0) index = dropdown.options.FindIndex(o => o.text.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return false;
                dropdown.value = index; return true;
            case InputField input: input.isFocused = true; input.text = value; input.isFocused = false; return true;
            case TMPro.TMP_InputField input: input.isFocused = true; input.text = value; input.isFocused = false; return true;
            default: return false;
        }
    }
}

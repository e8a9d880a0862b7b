/*
 * Normalizes, compares, matches and formats BepInEx KeyboardShortcut values, so that left and
 * right modifier keys count as one key, and so do the Windows and Command keys. Canonical folds
 * each variant to its left-hand key for storage and comparison. Family expands it back to every
 * physical key for input checks. Key polling goes through IAdminKeyInput, and AdminKeyInput reads
 * UnityInput.Current.
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace ValheimAdminTool;

/// <summary>
/// Matching reads key state only through this interface.
/// </summary>
internal interface IAdminKeyInput
{
	bool Down(KeyCode key);
	bool Held(KeyCode key);
}

internal sealed class AdminKeyInput : IAdminKeyInput
{
	internal static readonly AdminKeyInput Instance = new();
	public bool Down(KeyCode key) => UnityInput.Current.GetKeyDown(key);
	public bool Held(KeyCode key) => UnityInput.Current.GetKey(key);
}

internal static class AdminHotkeyRules
{
	internal static readonly KeyCode[] ModifierKeys = { KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.LeftAlt, KeyCode.LeftCommand };

	internal static KeyCode Canonical(KeyCode key) => key switch
	{
		KeyCode.RightControl => KeyCode.LeftControl,
		KeyCode.RightShift => KeyCode.LeftShift,
		KeyCode.RightAlt => KeyCode.LeftAlt,
		KeyCode.RightCommand or KeyCode.LeftWindows or KeyCode.RightWindows => KeyCode.LeftCommand,
		_ => key
	};
	internal static bool IsModifier(KeyCode key) => ModifierKeys.Contains(Canonical(key));
	/// <summary>
	/// None and Escape are excluded. Variants that fold to the same key appear once, and the list
	/// is sorted by numeric key code.
	/// </summary>
	internal static KeyCode[] SupportedKeys() => UnityInput.Current.SupportedKeyCodes
		.Where(k => k != KeyCode.None && k != KeyCode.Escape)
		.Select(Canonical).Distinct().OrderBy(k => (int)k).ToArray();

	internal static KeyboardShortcut Normalize(KeyboardShortcut shortcut)
	{
		if (shortcut.MainKey == KeyCode.None) return KeyboardShortcut.Empty;
		KeyCode main = Canonical(shortcut.MainKey);
		// For example, main key RightShift with modifiers RightControl, LeftControl and RightShift
		// becomes LeftShift with the single modifier LeftControl.
		KeyCode[] modifiers = shortcut.Modifiers.Select(Canonical).Where(k => k != KeyCode.None && k != main).Distinct().OrderBy(k => (int)k).ToArray();
		return new KeyboardShortcut(main, modifiers);
	}

	/// <summary>
	/// Comparison works on the normalized forms, so right-hand and left-hand variants compare as
	/// equal.
	/// </summary>
	internal static bool Equivalent(KeyboardShortcut first, KeyboardShortcut second) { first = Normalize(first); second = Normalize(second); return first.MainKey == second.MainKey && first.Modifiers.SequenceEqual(second.Modifiers); }
	private static IEnumerable<KeyCode> Family(KeyCode key) => Canonical(key) switch
	{
		KeyCode.LeftControl => new[] { KeyCode.LeftControl, KeyCode.RightControl },
		KeyCode.LeftShift => new[] { KeyCode.LeftShift, KeyCode.RightShift },
		KeyCode.LeftAlt => new[] { KeyCode.LeftAlt, KeyCode.RightAlt },
		KeyCode.LeftCommand => new[] { KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.LeftWindows, KeyCode.RightWindows },
		_ => new[] { key }
	};
	internal static bool Held(KeyCode key, IAdminKeyInput input) => Family(key).Any(input.Held);
    
	internal static bool Matches(KeyboardShortcut shortcut, IAdminKeyInput input)
	{
		if (shortcut.MainKey == KeyCode.None) return false;
		shortcut = Normalize(shortcut);
		KeyCode main = shortcut.MainKey;
		// Escape can never trigger a shortcut, and pressing any physical key in the main key's
		// family counts as pressing it.
		if (main == KeyCode.None || main == KeyCode.Escape || !Family(main).Any(input.Down)) return false;
		KeyCode[] modifiers = shortcut.Modifiers.ToArray();
		// Every listed modifier must be held, and no other modifier may be held, so a Ctrl+K
		// shortcut does not fire on Ctrl+Shift+K. The main key is exempt, so a modifier used as
		// the main key still matches.
		return modifiers.All(k => Held(k, input)) && ModifierKeys.All(k => k == main || modifiers.Contains(k) || !Held(k, input));
	}

	internal static string KeyName(KeyCode key) => Canonical(key) switch
	{
		KeyCode.LeftControl => "Ctrl", KeyCode.LeftShift => "Shift", KeyCode.LeftAlt => "Alt", KeyCode.LeftCommand => "Meta / Windows", KeyCode.Mouse0 => "Mouse 1 (left)", KeyCode.Mouse1 => "Mouse 2 (right)", KeyCode.Mouse2 => "Mouse 3 (middle)", KeyCode.Mouse3 => "Mouse 4", KeyCode.Mouse4 => "Mouse 5", KeyCode.Mouse5 => "Mouse 6", KeyCode.Mouse6 => "Mouse 7", KeyCode.None => "Unassigned",
		_ => key.ToString().StartsWith("Alpha", System.StringComparison.Ordinal) ? key.ToString().Substring(5) : key.ToString()
	};
	/// <summary>
	/// Modifiers are listed in key-code order before the main key, joined with " + ".
	/// </summary>
	internal static string Format(KeyboardShortcut shortcut) { shortcut = Normalize(shortcut); return shortcut.MainKey == KeyCode.None ? "Unassigned" : string.Join(" + ", shortcut.Modifiers.Select(KeyName).Concat(new[] { KeyName(shortcut.MainKey) })); }
}

// Stand-in for BepInEx 5's UnityInput/IInputSystem and KeyboardShortcut (read from the UnityEngine.Input stand-in).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    public interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
        bool GetKeyUp(KeyCode key);
        IEnumerable<KeyCode> SupportedKeyCodes { get; }
    }

    public static class UnityInput
    {
        public static IInputSystem Current { get; } = new LegacyInput();

        private sealed class LegacyInput : IInputSystem
        {
            private static readonly KeyCode[] keys = Enum.GetValues<KeyCode>().Distinct().ToArray();
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
            public bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);
            public IEnumerable<KeyCode> SupportedKeyCodes => keys;
        }
    }
}

namespace BepInEx.Configuration
{
    // A main key plus held modifiers; text form "Main + Mod1 + Mod2", "None" when empty.
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private static readonly KeyCode[] modifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftCommand, KeyCode.RightCommand, KeyCode.LeftWindows, KeyCode.RightWindows
        };
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = mainKey == KeyCode.None ? null
                : new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();
        }

        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        public bool IsDown() => MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && ModifiersOk();
        public bool IsPressed() => MainKey != KeyCode.None && UnityInput.Current.GetKey(MainKey) && ModifiersOk();
        public bool IsUp() => MainKey != KeyCode.None && UnityInput.Current.GetKeyUp(MainKey) && ModifiersOk();
        // Every modifier held, and no other modifier key held.
        private bool ModifiersOk()
        {
            KeyCode[] own = keys;
            return own.Skip(1).All(UnityInput.Current.GetKey)
                && modifierKeys.All(k => Array.IndexOf(own, k) >= 0 || !UnityInput.Current.GetKey(k));
        }

        public override string ToString() => keys == null ? "None" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] parts = text.Split('+').Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
            return new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}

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
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            // A None main key gives Empty here even when modifiers are passed, whereas BepInEx's
            // constructor throws an ArgumentException in that case.
            keys = mainKey == KeyCode.None ? null
                : new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();
        }

        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);

        public override string ToString() => keys == null ? "None" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, whereas BepInEx's Deserialize catches the failure,
            // logs an error and returns Empty.
            KeyCode[] parts = text.Split('+').Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p.Trim(), true)).ToArray();
            return new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}

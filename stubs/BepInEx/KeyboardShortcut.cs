// Stand-in for BepInEx's KeyboardShortcut: a main key and its modifiers, written to the settings file as text
// ("P", "LeftControl + P") and read back from it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public static readonly KeyboardShortcut Empty = new();

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public override string ToString() =>
            MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Append(MainKey));

        internal static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(Enum.Parse<KeyCode>).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[^1], keys[..^1]);
        }
    }
}

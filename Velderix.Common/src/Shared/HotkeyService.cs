using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Common.Classes;
using Shared.Common.Enums;

namespace Shared.Common.Services
{
    public interface IHotkeyService
    {
        void Register(VelderixHotkeys hotkey, string key);
        void SetEnabled(VelderixHotkeys hotkey, bool enabled);
        void SetHandler(VelderixHotkeys hotkey, Action<VelderixHotkeys> handler);
        string GetKeyStringFriendly(VelderixHotkeys hotkey);

        /// <summary>
        /// Called by the keyboard hook for each key-down, with the virtual-key code and the MOD_
        /// flags held (Alt 1, Control 2, Shift 4). True when a hotkey fired, and the key is to be
        /// swallowed.
        /// </summary>
        bool KeyDown(int virtualKey, int modifiers);
    }

    /// <summary>
    /// The table of hotkeys and the decision, for each key-down, whether one fires. The hook that
    /// feeds it lives in the program.
    /// </summary>
    public class HotkeyService : IHotkeyService
    {
        private const int ModAlt = 1;
        private const int ModControl = 2;
        private const int ModShift = 4;
        private const int VkC = 0x43;
        private const int VkSpace = 0x20;
        private const int VkEscape = 0x1B;

        private class Entry
        {
            public int? Key;
            public int Modifiers;
            public bool Enabled;
            public Action<VelderixHotkeys> Handler;
        }

        private readonly Dictionary<VelderixHotkeys, Entry> _table = new Dictionary<VelderixHotkeys, Entry>();
        private readonly int _doublePressDelayMs;
        private DateTime? _lastCopy;

        public HotkeyService(int doublePressDelayMs, IEnumerable<HotkeyDefinition> fixedHotkeys)
        {
            _doublePressDelayMs = doublePressDelayMs;
            // The fixed keys (the popup's) fire only while enabled, and start disabled.
            foreach (var definition in fixedHotkeys ?? Enumerable.Empty<HotkeyDefinition>())
            {
                var entry = GetEntry(definition.Hotkey);
                Parse(definition.Key, out entry.Key, out entry.Modifiers);
            }
        }

        private Entry GetEntry(VelderixHotkeys hotkey)
        {
            lock (_table)
            {
                if (!_table.TryGetValue(hotkey, out var entry))
                {
                    _table[hotkey] = entry = new Entry();
                }
                return entry;
            }
        }

        /// <summary>
        /// An empty key unregisters. A combination without a modifier is refused.
        /// </summary>
        public void Register(VelderixHotkeys hotkey, string key)
        {
            var entry = GetEntry(hotkey);
            if (string.IsNullOrEmpty(key))
            {
                entry.Key = null;
                return;
            }

            Parse(key, out int? virtualKey, out int modifiers);
            if (modifiers == 0 || virtualKey == null)
            {
                throw new ArgumentException("invalid key combination");
            }
            entry.Key = virtualKey;
            entry.Modifiers = modifiers;
            entry.Enabled = true;
        }

        public void SetEnabled(VelderixHotkeys hotkey, bool enabled)
        {
            GetEntry(hotkey).Enabled = enabled;
        }

        public void SetHandler(VelderixHotkeys hotkey, Action<VelderixHotkeys> handler)
        {
            GetEntry(hotkey).Handler = handler;
        }

        public string GetKeyStringFriendly(VelderixHotkeys hotkey)
        {
            var entry = GetEntry(hotkey);
            if (entry.Key == null)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            if ((entry.Modifiers & ModControl) != 0) parts.Add("Ctrl");
            if ((entry.Modifiers & ModAlt) != 0) parts.Add("Alt");
            if ((entry.Modifiers & ModShift) != 0) parts.Add("Shift");
            parts.Add(entry.Key == VkSpace ? "Space" : entry.Key == VkEscape ? "Esc" : ((char)entry.Key).ToString());
            return string.Join("+", parts);
        }

        public bool KeyDown(int virtualKey, int modifiers)
        {
            var now = DateTime.Now;
            lock (_table)
            {
                foreach (var item in _table)
                {
                    var entry = item.Value;
                    if (!entry.Enabled || entry.Key == null)
                    {
                        continue;
                    }
                    if (item.Key != VelderixHotkeys.Standard)
                    {
                        if (entry.Key == virtualKey && entry.Modifiers == modifiers)
                        {
                            return Fire(item.Key, entry);
                        }
                        continue;
                    }

                    // Standard is a double press: Ctrl+C, then the combination within the delay.
                    // The second press is swallowed and clears the state, so a third starts over.
                    if (_lastCopy != null && (now - _lastCopy.Value).TotalMilliseconds < _doublePressDelayMs &&
                        virtualKey == entry.Key && modifiers == entry.Modifiers)
                    {
                        _lastCopy = null;
                        return Fire(item.Key, entry);
                    }
                    if (virtualKey == VkC && modifiers == ModControl)
                    {
                        _lastCopy = now;
                    }
                }
            }
            return false;
        }

        private static bool Fire(VelderixHotkeys hotkey, Entry entry)
        {
            var handler = entry.Handler;
            // The handler runs off the hook thread, so the hook returns at once.
            Task.Factory.StartNew(() => handler?.Invoke(hotkey));
            return true;
        }

        /// <summary>
        /// Reads "ctrl+alt+shift+x": the modifiers are lower case, the key is one letter or digit,
        /// "space" or "esc".
        /// </summary>
        private static void Parse(string key, out int? virtualKey, out int modifiers)
        {
            virtualKey = null;
            modifiers = 0;
            foreach (var token in key.Split('+'))
            {
                if (token == "ctrl")
                    modifiers |= ModControl;
                else if (token == "alt")
                    modifiers |= ModAlt;
                else if (token == "shift")
                    modifiers |= ModShift;
                else if (token == "space")
                    virtualKey = virtualKey ?? VkSpace;
                else if (token == "esc")
                    virtualKey = virtualKey ?? VkEscape;
                else if (token.Length == 1 && char.IsLetterOrDigit(token[0]) && token[0] < 128)
                    virtualKey = virtualKey ?? char.ToUpperInvariant(token[0]);
            }
        }
    }
}

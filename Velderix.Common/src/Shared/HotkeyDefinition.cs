using Shared.Common.Enums;

namespace Shared.Common.Classes
{
    public class HotkeyDefinition
    {
        public HotkeyDefinition(VelderixHotkeys hotkey, string key)
        {
            Hotkey = hotkey;
            Key = key;
        }

        public VelderixHotkeys Hotkey { get; }

        /// <summary>
        /// The key string, in the form the page sends: "ctrl+alt+shift+x", "space", "esc".
        /// </summary>
        public string Key { get; }
    }
}

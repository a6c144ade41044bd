using System.Collections.Generic;
using System.Linq;
using Shared.Common.Classes;
using Shared.Common.Enums;

namespace QuickSearchCore
{
    /// <summary>
    /// The keys the popup takes while it is shown.
    /// </summary>
    public static class QuickSearchHotkeyDefinition
    {
        public static IEnumerable<HotkeyDefinition> QSHotkeys { get; } = new[]
        {
            new HotkeyDefinition(VelderixHotkeys.QuickSearchEsc, "esc"),
            new HotkeyDefinition(VelderixHotkeys.QuickSearchSpace, "space")
        };

        /// <summary>
        /// The keys the page handles (velderixShortcut); Esc, which hides the popup, is not one.
        /// </summary>
        public static IEnumerable<HotkeyDefinition> GetQuickSearchHotkeys()
        {
            return QSHotkeys.Where(x => x.Hotkey != VelderixHotkeys.QuickSearchEsc);
        }
    }

    public static class QuickSearchConsts
    {
        /// <summary>
        /// Programs that show their own toolbar above a selection, so the icon goes below it.
        /// </summary>
        public static IEnumerable<string> QuickSearchAlwaysBottomIconApps { get; } = new[] { "WINWORD", "OUTLOOK", "POWERPNT" };
    }
}

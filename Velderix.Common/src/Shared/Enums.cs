namespace Shared.Common.Enums
{
    public enum VelderixHotkeys
    {
        /// <summary>
        /// The global hotkey: Ctrl+C, then the user's combination.
        /// </summary>
        Standard,
        VelderixApp = Standard,
        QuickSearchEsc,
        VelderixHotkey_QuickSearchEscape = QuickSearchEsc,
        QuickSearchSpace
    }

    /// <summary>
    /// What the popup page's "disableQuickSearch" turns quick search off for.
    /// </summary>
    public enum QuickSearchModeEnum
    {
        App = 0,
        Domain = 1
    }
}

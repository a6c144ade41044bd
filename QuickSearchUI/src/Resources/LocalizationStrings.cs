/*
 * Exposes the quick search's localized strings through one lazily created ResourceManager. Each
 * static property looks up its key in this assembly's embedded resources for the current UI
 * culture.
 */
namespace QuickSearchUI.Resources
{
    /// <summary>
    /// The quick search's own strings, from LocalizationStrings.resx.
    /// </summary>
    public class LocalizationStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The manager is built on first access and then reused. GetString returns null for
                // a key that is absent from the resources.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("QuickSearchUI.Resources.LocalizationStrings", typeof(LocalizationStrings).Assembly);
                }
                return resourceMan;
            }
        }

        public static string TrayMenu_Open => ResourceManager.GetString("TrayMenu_Open");

        public static string TooltipIconSettings => ResourceManager.GetString("TooltipIconSettings");

        public static string QUICK_SEARCH_TOOLTIP_CORRECT => ResourceManager.GetString("QUICK_SEARCH_TOOLTIP_CORRECT");
    }
}

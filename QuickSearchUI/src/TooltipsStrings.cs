/*
 * Provides the icon window's tooltip texts through a single shared instance and raises
 * PropertyChanged so bound tooltips refresh. The texts are computed on every read. IconTooltip
 * joins a localized label with the friendly hotkey string from the HotkeyService that
 * QuickSearchIcon assigns. UpdateTooltips, called each time the icon is shown, raises a change for
 * all three texts so bindings read current values.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuickSearchUI.Resources;
using Shared.Common.Enums;
using Shared.Common.Services;

namespace QuickSearchUI;
public class TooltipsStrings : INotifyPropertyChanged
{
    public static TooltipsStrings Instance { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    static TooltipsStrings()
    {
        // Created once by the static constructor, before first use of the type.
        Instance = new TooltipsStrings();
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void UpdateTooltips()
    {
        OnPropertyChanged(nameof(IconTooltip));
        OnPropertyChanged(nameof(SettingsTooltip));
        OnPropertyChanged(nameof(QuillTooltip));
    }

    public IHotkeyService? HotkeyService { get; set; }

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values leave the field unchanged, raise nothing and return false.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    public string IconTooltip
    {
        get
        {
            // With no service, or no string returned for the hotkey, the text ends with the
            // separator and nothing after it.
            var hotkey = HotkeyService?.GetKeyStringFriendly(VelderixHotkeys.VelderixApp) ?? string.Empty;
            return $"{LocalizationStrings.TrayMenu_Open}: {hotkey}";
        }
    }
    /// <summary>
    /// A null localized resource becomes an empty tooltip instead of null.
    /// </summary>
    public string SettingsTooltip => LocalizationStrings.TooltipIconSettings ?? string.Empty;
    public string QuillTooltip => LocalizationStrings.QUICK_SEARCH_TOOLTIP_CORRECT ?? string.Empty;
}

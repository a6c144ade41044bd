namespace Velderix.Services
{
   /// <summary>
   /// Contains details about a system-wide hotkey
   /// </summary>
   public class HotkeyInfo
   {
      public Keys Key { get; private set; }
      public KeyModifiers Modifier { get; private set; }

      /// <summary>
      /// The key code sits in the high word of lParam and the modifier flags in the low word.
      /// </summary>
      public HotkeyInfo(System.IntPtr lParam)
      {
         int i = (int)lParam;
         // For example, 0x00430002 gives key 0x43 and modifiers 0x0002.
         Key = (Keys)((i >> 16) & 0xFFFF);
         Modifier = (KeyModifiers)(i & 0xFFFF);
      }

      /// <summary>
      /// Gets a HotkeyInfo instance that parses all the required data from the windows message.
      /// This method expects you to make sure that the message is indeed a hotkey message by via <see cref="HotkeyInfo.IsHotkeyMessage"/>
      /// </summary>
      /// <param name="msg">Message from windows containin details about a hotkey</param>
      /// <param name="lParam"><see cref="System.Windows.Interop.HwndSourceHook"/></param>
      /// <returns>The Hotkey or null if <paramref name="msg"/> does not describe a HotkeyInfo</returns>
      public static HotkeyInfo GetFromMessage(int msg, System.IntPtr lParam)
      {
         bool isHotkey = IsHotkeyMessage(msg);
         return isHotkey ? new HotkeyInfo(lParam) : null;
      }

      /// <summary>
      /// Determines whether the message is describing a hotkey. (This check is very simple so it would be a good idea to not use this method to distinguish HotkeyInfos)
      /// </summary>
      /// <param name="m">Message identifier</param>
      /// <returns>True if the message is a hotkey message otherwise false.</returns>
      public static bool IsHotkeyMessage(int m)
      {
         // Only the message id is compared, so any message with that id is accepted.
         return m == HotKeyManager.WM_HOTKEY;
      }
   }
}

/*
 * Installs a global low-level keyboard hook through Win32 and raises HotKeyPressed when a
 * configured key combination is pressed. Every key-down reaches HookProc, which first offers it to
 * the hotkey service if one was given. Otherwise it matches the key against one combination, or a
 * two-step sequence of two combinations pressed within a delay. SetHook installs the hook and sets
 * the combinations, so UnHook must run before SetHook is called again. Matched keys are swallowed
 * and the event is raised on a thread-pool thread.
 */
using NLog;
using Shared.Common.Services;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;

namespace Velderix.Services
{
   public class HotKeyEventArgs : EventArgs
   {

   }

   /// <summary>
   /// Handles registration and deregistration of hotkeys.
   /// </summary>
   public class HotKeyManager : IDisposable
   {
      /// <summary>
      /// A code below zero means the hook must pass the event on without handling it.
      /// </summary>
      private delegate IntPtr KeyboardHookProc(int code, IntPtr wParam, IntPtr lParam);

      [DllImport("kernel32.dll")]
      private static extern IntPtr LoadLibrary(string lpFileName);

      [DllImport("user32.dll")]
      private static extern IntPtr SetWindowsHookEx(int idHook, KeyboardHookProc callback, IntPtr hInstance, uint threadId);

      [DllImport("user32.dll")]
      private static extern IntPtr CallNextHookEx(IntPtr idHook, int nCode, int wParam, IntPtr lParam);

      [DllImport("user32.dll")]
      private static extern bool UnhookWindowsHookEx(IntPtr hInstance);

      [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
      public static extern short GetKeyState(int keyCode);

      public const int WM_HOTKEY = 0x0312;

      private const int WH_KEYBOARD_LL = 13;
      private const int WM_KEYDOWN = 0x100;
      private const int WM_SYSKEYDOWN = 0x104;

      /// <summary>
      /// Held in a field so the garbage collector keeps the delegate alive while native code still
      /// calls it.
      /// </summary>
      private KeyboardHookProc _proc;

      // modifier key codes
      private const int VK_SHIFT = 0x10;
      private const int VK_CONTROL = 0x11;
      private const int VK_MENU = 0x12;
      private const int VK_CAPITAL = 0x14;

      private static ILogger Logger { get { return LogManager.GetCurrentClassLogger(); } }

      private IntPtr _hHook = IntPtr.Zero;

      private readonly Window _wnd;
      private readonly int _doublePressDelayMs;
      private readonly IHotkeyService _hotkeyService;

      private Keys _hookedKey;
      private KeyModifiers _hookedKeyMods;
      private Keys? _hookedKey2;
      private KeyModifiers? _hookedKeyMods2;
      private DateTime? _lastPress = null;
      private Keys? _lastPressKey = null;
      private KeyModifiers? _lastPressMods = null;
      private bool _doublePressMode = false;

      public event EventHandler<HotKeyEventArgs> HotKeyPressed;

      /// <summary>
      /// This constructor only prepares the callback, and no hook is active until SetHook runs.
      /// </summary>
      public HotKeyManager(Window wndHost, int doublePressDelayMs)
      {
         _wnd = wndHost;
         _doublePressDelayMs = doublePressDelayMs;

         _proc = HookProc;
      }

      /// <summary>
      /// Installs the keyboard hook at once and hands each key-down to the hotkey service, which
      /// decides whether a hotkey fires.
      /// </summary>
      public HotKeyManager(Window wndHost, IHotkeyService hotkeyService) : this(wndHost, 0)
      {
         _hotkeyService = hotkeyService;
         _hHook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, LoadLibrary("User32"), 0);
      }

      /// <summary>
      /// Each call installs a new hook and overwrites _hHook, so an earlier hook must be removed
      /// first or it stays installed. A non-null k2 switches on two-step mode, where k/mods is the
      /// first step.
      /// </summary>
      internal void SetHook(Keys k, KeyModifiers mods, Keys? k2, KeyModifiers? mods2)
      {
         var handle = LoadLibrary("User32");
         _hHook = SetWindowsHookEx(WH_KEYBOARD_LL, _proc, handle, 0);
         _hookedKey = k;
         _hookedKeyMods = mods;
         _hookedKey2 = k2;
         _hookedKeyMods2 = mods2;
         _doublePressMode = k2 != null;
         Logger.Log(LogLevel.Debug, "SetHook");
      }

      public void UnHook()
      {
         UnhookWindowsHookEx(_hHook);
         Logger.Log(LogLevel.Debug, "UnHook");
      }

      public void Dispose()
      {
         UnHook();
      }

      private KeyModifiers GetModifiers(Keys key)
      {
         KeyModifiers m = KeyModifiers.none;
         // The high bit of GetKeyState is set while a key is held, so holding Ctrl and Shift gives
         // Control|Shift.
         if ((GetKeyState(VK_SHIFT) & 0x8000) != 0)
            m |= KeyModifiers.Shift;
         if ((GetKeyState(VK_CONTROL) & 0x8000) != 0)
            m |= KeyModifiers.Control;
         if ((GetKeyState(VK_MENU) & 0x8000) != 0)
            m |= KeyModifiers.Alt;

         return m;
      }

      internal IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
      {
         if (code >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
         {
            // lParam points to the hook's key data, whose first 32-bit field is the virtual-key
            // code.
            Keys key = (Keys)Marshal.ReadInt32(lParam);

            KeyModifiers m = GetModifiers(key);
            // A hotkey the service fires is swallowed; its handler already runs off this thread.
            if (_hotkeyService?.KeyDown((int)key, (int)m) == true)
            {
               return (IntPtr)1;
            }
            bool handle = false;
            // Second step: with a 300 ms delay, a first press at t=0 and the second combination at
            // t=200 fires and clears the stored press. At t=400 it falls through and is not
            // handled.
            if (_doublePressMode && _lastPress != null && (DateTime.Now - _lastPress).Value.TotalMilliseconds < _doublePressDelayMs && key == _hookedKey2 && m == _hookedKeyMods2)
            {
               handle = true;
               _lastPress = null;
               _lastPressKey = null;
               _lastPressMods = null;
            }
            else if (key == _hookedKey && m == _hookedKeyMods)
            {
               // First step of a sequence: it only records the time, and a repeat press restarts
               // the window.
               if (_doublePressMode)
               {
                  _lastPress = DateTime.Now;
                  _lastPressKey = key;
                  _lastPressMods = m;
               }
               else
                  handle = true;
            }

            if (handle)
            {
               // The handlers run off the hook thread, so they must dispatch to the UI thread
               // before touching WPF objects.
               Task.Factory.StartNew(() =>
               {
                  HotKeyPressed?.Invoke(this, new HotKeyEventArgs());
               });
               // Returning non-zero stops the key from reaching other hooks and applications.
               return (IntPtr)1;
            }
         }
         // Unmatched keys and non-key-down messages go on to the next hook unchanged.
         return CallNextHookEx(_hHook, code, (int)wParam, lParam);
      }
   }
}

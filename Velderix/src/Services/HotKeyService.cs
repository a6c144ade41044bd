/*
 * Turns a text combination such as "ctrl+shift+5" into modifiers and a key, then reinstalls the
 * keyboard hook on the application's HotKeyManager. Calls go through a singleton instance. A null
 * or empty string removes the hook and returns false. A registered combination returns true.
 */
using NLog;
using Velderix.Common.Helpers;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Velderix.Services
{
   class HotKeyService
   {
      private static ILogger Logger { get { return LogManager.GetCurrentClassLogger(); } }

      private static HotKeyService _Instance => Singleton<HotKeyService>.Instance;

      public static bool Register(string key)
      {
         if (string.IsNullOrEmpty(key))
         {
            _Instance.UnregisterHotKey();
         }
         else
         {
            return _Instance.RegisterHotKey(key);
         }
         return false;
      }

      private void UnregisterHotKey()
      {
         Logger.Log(LogLevel.Debug, "HotKeyService UnregisterHotKey");
         App.Current.HotKeyManager.UnHook();
      }


      bool RegisterHotKey(string key)
      {
         Logger.Log(LogLevel.Debug, "HotKeyService RegisterHotKey " + key);
         // Modifier tokens must be exactly lower-case "ctrl", "alt" or "shift". Other tokens add
         // no modifier.
         var split = key.Split(new[] { '+' });

         KeyModifiers mods = KeyModifiers.none;

         foreach (var t in split)
         {
            if (t == "ctrl")
            {
               mods |= KeyModifiers.Control;
            }
            if (t == "alt")
            {
               mods |= KeyModifiers.Alt;
            }
            if (t == "shift")
            {
               mods |= KeyModifiers.Shift;
            }
         }

         // At least one modifier is required, so "a" alone throws.
         if (mods == KeyModifiers.none)
         {
            throw new ArgumentException("invalid key combination");
         }

         // The first single-character token is parsed as the key, a digit as its D0-D9 key;
         // Enum.Parse throws on characters that are not Keys names.
         var k = split.Where(x => x.Length == 1).Select(x => (Keys?)Enum.Parse(typeof(Keys), char.IsDigit(x[0]) ? "D" + x : x, true)).FirstOrDefault();

         // Null when no token is one character long, as in "ctrl+f5", which then throws.
         if (k == null)
         {
            throw new ArgumentException("invalid key combination");
         }

         // Removed first because SetHook overwrites the stored hook handle.
         App.Current.HotKeyManager.UnHook();
         if (mods == KeyModifiers.Control && k == Keys.C)
         {
            // Installs a two-step hook: Ctrl+C first, then the parsed combination within the
            // manager's double-press delay.
            App.Current.HotKeyManager.SetHook(Keys.C, KeyModifiers.Control, k.Value, mods);
         }
         else
         {
            App.Current.HotKeyManager.SetHook(Keys.C, KeyModifiers.Control, k.Value, mods);
         }

         return true;
      }
   }
}

using System;

namespace Velderix.Services
{
   /// <summary>
   /// Windows virtual-key codes, named so that a single letter parses to its key.
   /// </summary>
   public enum Keys
   {
      Escape = 0x1B,
      Space = 0x20,
      A = 0x41, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
   }

   /// <summary>
   /// The MOD_ flags of RegisterHotKey and WM_HOTKEY.
   /// </summary>
   [Flags]
   public enum KeyModifiers
   {
      none = 0,
      Alt = 1,
      Control = 2,
      Shift = 4
   }
}

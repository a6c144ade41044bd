/*
 * Exception for hotkey errors, carrying a message and optionally the inner exception that caused
 * it.
 */
using System;

namespace Velderix.Services
{
   #region Custom Exceptions

   /// <summary>
   /// Exceptions thrown by the HotkeyManager
   /// </summary>
   public class HotkeyException : Exception
   {
      public HotkeyException(string message)
        : base(message) { }

      public HotkeyException(string message, Exception inner)
        : base(message, inner) { }
   }

   #endregion
}

using System;
using System.Windows;
using Microsoft.Win32;

namespace Velderix.Services
{
   /// <summary>
   /// The size factor of the main window and the popup: Windows' text size setting
   /// (Accessibility, TextScaleFactor), no larger than lets the doubled window fit the screen.
   /// </summary>
   public class ScalingService
   {
      public static ScalingService Instance { get; private set; }

      public double CurrentScaling { get; private set; } = 1.0;

      public static void Init(double baseWidth)
      {
         double textScale = 1.0;
         using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility"))
         {
            if (key?.GetValue("TextScaleFactor") is int percent)
            {
               textScale = percent / 100.0;
            }
         }
         var fitting = SystemParameters.WorkArea.Width / (2 * baseWidth);
         Instance = new ScalingService { CurrentScaling = Math.Max(1.0, Math.Min(textScale, fitting)) };
      }
   }
}

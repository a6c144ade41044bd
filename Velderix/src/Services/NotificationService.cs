/*
 * Builds each toast in code and keeps at most one open, since a new call first closes the previous
 * toast. The toast closes itself after 15 seconds or when its search button is clicked. Its Closed
 * handler stops the timer. It clears _toast only while _toast still points at that toast, so an
 * older toast closing late does not drop a newer one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Velderix.Resources;

namespace Velderix.Services
{
   /// <summary>
   /// The word-of-the-week toast: a small window in the corner of the screen whose search button
   /// looks the word up in the main window.
   /// </summary>
   public class NotificationService
   {
      private Window _toast;

      public void ShowWOWToast(string title, string word, string message, string lang, string langName)
      {
         _toast?.Close();
         var search = new Button { Content = LocalizationStrings.Notification_Button_Search, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(8, 2, 8, 2) };
         var panel = new StackPanel { Margin = new Thickness(12) };
         panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold });
         panel.Children.Add(new TextBlock { Text = $"{word} ({langName})", Margin = new Thickness(0, 4, 0, 0) });
         panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 8) });
         panel.Children.Add(search);

         // The local copy lets the handlers keep referring to this toast after _toast has moved on
         // to a newer one. ShowActivated false keeps the toast from taking focus.
         var toast = _toast = new Window
         {
            Title = LocalizationStrings.AppTitle,
            Content = panel,
            Width = 320,
            SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.ToolWindow,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Topmost = true
         };
         search.Click += (s, e) =>
         {
            toast.Close();
            App.Current.OnWOWSearch(word, lang);
         };
         var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
         closeTimer.Tick += (s, e) => toast.Close();
         toast.Closed += (s, e) =>
         {
            closeTimer.Stop();
            if (_toast == toast)
            {
               _toast = null;
            }
         };
         // Placement waits for Loaded because ActualWidth and ActualHeight are only known once the
         // content has been measured. The 8-unit gap keeps the toast off the work area's edge,
         // which excludes the taskbar.
         toast.Loaded += (s, e) =>
         {
            toast.Left = SystemParameters.WorkArea.Right - toast.ActualWidth - 8;
            toast.Top = SystemParameters.WorkArea.Bottom - toast.ActualHeight - 8;
         };
         toast.Show();
         closeTimer.Start();
      }
   }
}

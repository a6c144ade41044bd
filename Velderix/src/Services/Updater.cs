using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using Velderix.Common;
using Velderix.Helpers;
using Velderix.Resources;

namespace Velderix.Services
{
   /// <summary>
   /// The update feed's manifest: {"version": "1.2.0.0", "url": "...installer...", "mandatory": false}.
   /// </summary>
   public class UpdateManifest
   {
      public Version Version { get; set; }

      public string Url { get; set; }

      public bool Mandatory { get; set; }
   }

   /// <summary>
   /// Checks the update feed (the UpdateFeedUrl setting: an address, or a path in the program's
   /// folder) now and every CheckForUpdatesEveryMinutes, and offers a newer version.
   /// </summary>
   public class Updater
   {
      public static Updater Instance { get; } = new Updater();

      private static ILogger Logger => LogManager.GetCurrentClassLogger();

      private CancellationTokenSource _cts;

      public Task Start()
      {
         Stop();
         var cts = _cts = new CancellationTokenSource();
         Task.Run(async () =>
         {
            while (!cts.IsCancellationRequested)
            {
               await CheckUpdates();
               await Task.Delay(TimeSpan.FromMinutes(Math.Max(1, AppConfig.CheckForUpdatesEveryMinutes)), cts.Token).ContinueWith(_ => { });
            }
         });
         return Task.CompletedTask;
      }

      public Task Stop()
      {
         _cts?.Cancel();
         return Task.CompletedTask;
      }

      public async Task CheckUpdates()
      {
         var update = FindUpdate(await ReadFeed(), typeof(Updater).Assembly.GetName().Version);
         if (update != null)
         {
            App.Current.Dispatcher.Invoke(() => Offer(update));
         }
      }

      /// <summary>
      /// The feed's manifest when it names a newer version than the program's; null when it does
      /// not, or when the feed is missing or broken.
      /// </summary>
      public static UpdateManifest FindUpdate(string feed, Version currentVersion)
      {
         try
         {
            var manifest = string.IsNullOrWhiteSpace(feed) ? null : JsonConvert.DeserializeObject<UpdateManifest>(feed);
            return manifest?.Version != null && manifest.Version > currentVersion ? manifest : null;
         }
         catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is OverflowException)
         {
            Logger.Error(ex, "Broken update feed");
            return null;
         }
      }

      private static async Task<string> ReadFeed()
      {
         var feedUrl = AppConfig.UpdateFeedUrl;
         if (string.IsNullOrWhiteSpace(feedUrl))
         {
            return null;
         }
         try
         {
            var uri = feedUrl.StartsWith("http") ? new Uri(feedUrl) : new Uri(Path.Combine(Consts.AppExeFolder, feedUrl));
            using (var client = new WebClient())
            {
               return await client.DownloadStringTaskAsync(uri);
            }
         }
         catch (Exception ex) when (ex is WebException || ex is IOException || ex is UriFormatException)
         {
            Logger.Error(ex, "Update feed not read");
            return null;
         }
      }

      /// <summary>
      /// Asks with the Updater strings. "Update now" runs the installer and restarts the program
      /// once it has finished; a mandatory update that is refused ends the program.
      /// </summary>
      private void Offer(UpdateManifest update)
      {
         var message = string.Format(LocalizationStrings.Updater_Message_NewVersion, update.Version) + Environment.NewLine +
                    (update.Mandatory ? LocalizationStrings.Updater_Message_MandatoryUpdate : LocalizationStrings.Updater_Message_UpdateNow);
         var dialog = new MessageWindow(LocalizationStrings.Updater_Title_UpdateAvailable, message,
            LocalizationStrings.Updater_Button_UpdateNow, update.Mandatory ? null : LocalizationStrings.Updater_Button_Remind);
         if (dialog.ShowDialog() == true)
         {
            Task.Run(() => Install(update));
         }
         else if (update.Mandatory)
         {
            App.Current.ShutdownApp();
         }
      }

      private void Install(UpdateManifest update)
      {
         try
         {
            var installer = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(update.Url).LocalPath));
            using (var client = new WebClient())
            {
               client.DownloadFile(update.Url, installer);
            }
            using (var process = Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true }))
            {
               process.WaitForExit();
               if (process.ExitCode == 0)
               {
                  App.Current.Restart();
               }
            }
         }
         catch (Exception ex)
         {
            Logger.Error(ex, "Update not installed");
         }
      }
   }
}

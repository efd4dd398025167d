/*
 * Android foreground service that polls every 10 seconds. While the app is in the background, the
 * config is active and the update interval has passed, it takes a position, sends it as a
 * BackgroundMessage through WeakReferenceMessenger, and refreshes surge pins. It pushes a
 * notification when either multiplier reaches its threshold, then checks alerts at that position.
 * The isStarted flag is shared by OnStartCommand, the timer and OnDestroy. Together they keep a
 * single timer alive and let OnDestroy end it.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Maui.GoogleMaps;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolsaTo.Data;
using SolsaTo.DependencyServices;
using SolsaTo.Droid;
using SolsaTo.Helpers;
using CommunityToolkit.Mvvm.Messaging;

namespace SolsaTo.Droid
{
    /// <summary>
    /// The declared foreground types cover the location read and the data refresh that the timer
    /// performs while the app is in the background.
    /// </summary>
    [Service(ForegroundServiceType = global::Android.Content.PM.ForegroundService.TypeDataSync | global::Android.Content.PM.ForegroundService.TypeLocation, Enabled = true)]
    public class SurgeNotificationService : Service
    {
        /// <summary>
        /// Set by the first OnStartCommand and cleared by OnDestroy. The timer returns it, so
        /// clearing it ends the polling on the next tick.
        /// </summary>
        bool isStarted;

        public override void OnCreate()
        {
            isStarted = false;
            base.OnCreate();
        }

        /// <summary>
        /// From API 26 (O) a background start must go through StartForegroundService, and the
        /// service must then call StartForeground shortly after, which OnStartCommand does.
        /// </summary>
        public void StartService()
        {
            var intent = new Intent(global::Android.App.Application.Context, typeof(SurgeNotificationService));
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                global::Android.App.Application.Context.StartForegroundService(intent);
            }
            else
            {
                global::Android.App.Application.Context.StartService(intent);
            }
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                // A repeat start request returns here, so there is never a second timer and
                // StartForeground is not called again.
                if (isStarted) return StartCommandResult.Sticky;

                isStarted = true;

                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    var lang = DependencyService.Get<ILocalize>();
                    var notificationBuilder = new Notification.Builder(this, "Default");

                    var starting = lang.GetString("SERVICE_STARTING");

                    var notification = notificationBuilder
                           .SetContentText(starting)
                           .SetSmallIcon(Resource.Drawable.tiny)
                           .SetOngoing(true)
                           .Build();

                    // 10000 is the id of this ongoing notification. StartForeground ties it to the
                    // service for as long as the service runs in the foreground.
                    StartForeground(10000, notification);
                }

                // Returning true from the callback keeps the 10-second timer running, and
                // returning false stops it.
                Dispatcher.GetForCurrentThread().StartTimer(new TimeSpan(0, 0, 0, 10), () =>
                {
                    if (App.InBackground && App.Config.IsActive)
                    {
                        if (!isStarted) return false;
                        var lastUpdate = App.Config.LastUpdateTime;
                        if ((System.DateTime.Now - lastUpdate).TotalMinutes > App.Config.MyUpdateInterval)
                        {
                            // Stamped before the work starts, so ticks 10 seconds later skip while
                            // this refresh runs, and a failed refresh still waits a full interval.
                            // With an interval of 5 and a last update 6 minutes ago, this branch
                            // runs.
                            App.Config.LastUpdateTime = System.DateTime.Now;
                            // The Task<Task> from an async lambda is not awaited, so any error
                            // must be caught inside.
                            Task.Factory.StartNew(async () =>
                            {
                                try
                                {
                                    var update = new SurgeUpdater();

                                    var p = await update.GetMyPosition(10);
                                    var loc = new BackgroundMessage() { Lat = p.Latitude, Long = p.Longitude };
                                    // The position is sent before the surge refresh, so listeners
                                    // get it even if the refresh throws.
                                    CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(loc);
                                    var pins = update.RefreshSurge(p.Latitude, p.Longitude);
                                    
                                    // A null or empty pin list skips only the notification. The
                                    // alert check below still runs.
                                    if (pins != null && pins.Count > 0)
                                    {
                                        var content = update.GetNotificationText(pins);
                                        if (update.HighestSurgeX >= App.Config.NotificationThreshold
                                           || update.HighestSurgeB >= App.Config.NotificationThresholdB
                                           )
                                        {
                                            var now = System.DateTime.Now;
                                            // Seconds since 1 January of this year, e.g. 2 January
                                            // 00:00:10 gives 86410. A full year stays near 31.6
                                            // million, well within int, and each push gets its own
                                            // id.
                                            var ts = (int)(now.Subtract(new DateTime(DateTime.Now.Year, 1, 1)).TotalSeconds);
                                            Utils.SendPush(ts, content.Title, content.Text);
                                        }
                                    }
                                    update.CheckAlertAndPush(p.Latitude, p.Longitude);
                                }
                                catch (Exception e)
                                {
                                    Utils.TrackError(e);
                                }
                            });
                        }
                    }

                    return isStarted;
                });
            }
            catch (Exception e)
            {
                Utils.TrackError(e);
            }

            // Sticky is returned on every path, including after an exception, so Android may
            // recreate the service after killing it.
            return StartCommandResult.Sticky;
        }

        void CreateNotificationChannel()
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                // Notification channels are new in API 26 (and not a part of the
                // support library). There is no need to create a notification
                // channel on older versions of Android.
                return;
            }

            var channelName = "Background Push";
            var channelDescription = "For push when detecting surge in background";

            // The channel id "10111" names this channel, and its importance is Default.
            var channel = new NotificationChannel("10111", channelName, NotificationImportance.Default)
            {
                Description = channelDescription
            };

            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(channel);
        }

        /// <summary>
        /// Sends a fixed-text push using the same seconds-of-year id as real surge notifications.
        /// </summary>
        void TestPush()
        {
            var now = System.DateTime.Now;
            var ts = (int)(now.Subtract(new DateTime(DateTime.Now.Year, 1, 1)).TotalSeconds);
            Utils.SendPush(ts, "from background", "hi!!!");
        }

        public override void OnDestroy()
        {
            // Cleared first, so the next timer tick returns false and the polling ends.
            isStarted = false;
            base.OnDestroy();

            try
            {
                // API 24 (N) and later take the Remove flag; older versions use the boolean
                // overload, where true also removes the notification.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.N) StopForeground(StopForegroundFlags.Remove);
                else StopForeground(true);
                StopSelf();
            }
            catch (Exception e)
            {
                Utils.TrackError(e);
            }
        }

        public override IBinder OnBind(Intent intent)
        {
            // A null binder means clients can only start this service, not bind to it.
            return null;
        }
    }
}

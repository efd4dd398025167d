/*
 * Runs an Android background service that, once started, polls every 10 seconds. While the app is
 * in the background and its config is active, it refreshes surge data near the device whenever the
 * last update is older than the configured interval. When the highest surge values reach either
 * notification threshold, it shows a local notification. The isStarted flag is set on the first
 * start and cleared on destroy; it limits each service instance to one timer and also ends that
 * timer.
 */
using System;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using SolsaTo.Helpers;

using Microsoft.AppCenter.Crashes;
using Plugin.LocalNotifications;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;

namespace SolsaTo.Droid
{
    [Service]
    public class SurgeNotificationService : Service
    {
        bool isStarted;

        public override void OnCreate()
        {
            isStarted = false;
            base.OnCreate();
        }
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            try
            {
                // Only the first start request adds the 10-second timer; a later one while it runs
                // adds none. The timer stops once OnDestroy clears the flag.
                if (!isStarted)
                {
                    isStarted = true;
                    Device.StartTimer(new TimeSpan(0, 0, 0, 10), () => {

                        // Both conditions are checked on every tick, so polling pauses without
                        // stopping the timer while the app is in the foreground or inactive.
                        if (App.InBackground && App.Config.IsActive)
                        {
                            DateTime value = App.Config.LastUpdateTime;
                            // The interval is in minutes: with MyUpdateInterval 15 and a last
                            // update 20 minutes ago, 20 > 15 and a refresh starts.
                            if ((DateTime.Now - value).TotalMinutes > App.Config.MyUpdateInterval)
                            {
                                // The refresh runs apart from the tick, so the tick returns at
                                // once. The tick does not await it, so errors are caught and
                                // reported inside.
                                Task.Factory.StartNew(async () =>
                                {
                                    try
                                    {
                                        SurgeUpdater updater = new SurgeUpdater();
                                            Position pos = await updater.GetMyPosition(10);

                                            var savedPins = updater.RefreshSurge(pos.Latitude, pos.Longitude);

                                            if (savedPins != null && savedPins.Count>0)
                                            {
                                                var t = updater.GetNotificationText(savedPins);

                                                // Either value reaching its own threshold is enough
                                                // to notify.
                                                if (updater.HighestSurgeX >= App.Config.NotificationThreshold ||
                                                    updater.HighestSurgeB >= App.Config.NotificationThresholdB)
                                                {
                                                    LocalNotificationsImplementation.NotificationIconId = Resource.Drawable.tiny;
                                                    // The id is the number of seconds since the current
                                                    // year began. One day into the year gives 86400, so
                                                    // notifications a second or more apart get different
                                                    // ids.
                                                    int id = (int)DateTime.Now.Subtract(new DateTime(DateTime.Now.Year, 1, 1)).TotalSeconds;
                                                    CrossLocalNotifications.Current.Show(t.Title, t.Text,id);                                                    
                                                }

                                            }

                                    }
                                    catch (Exception ex)
                                    {
                                        Crashes.TrackError(ex);
                                    }
                                });
                            }
                        }
                        return isStarted; });
                }

                // Sticky asks Android to recreate the service after killing it; when the config is
                // inactive, the service is allowed to stay stopped.
                if (App.Config.IsActive)
                {
                    return StartCommandResult.Sticky;
                }
                else
                {
                    return StartCommandResult.NotSticky;
                }
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // On failure, the service still asks Android to restart it.
                return StartCommandResult.Sticky;
            }
        }

        public override void OnDestroy()
        {
            isStarted = false;
            base.OnDestroy();
        }

        public override IBinder OnBind(Intent intent)
        {
            // Returning null means the service can only be started, never bound.
            return null;
        }

    }
}

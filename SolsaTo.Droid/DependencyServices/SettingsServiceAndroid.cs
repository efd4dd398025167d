/*
 * Opens the system app-details settings screen for this app, where the user can change its
 * permissions.
 */
using Android.Content;

using Android.Net;
using Microsoft.AppCenter.Crashes;
using SolsaTo.DependencyServices;

namespace SolsaTo.Droid.DependencyServices
{
    public class SettingsServiceAndroid : ISettingsService
    {
        public void OpenSettings()
        {
            Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings, Uri.Parse("package:" + Android.App.Application.Context.PackageName));
            // The Application context is not an Activity, so Android requires NewTask to start an
            // activity from it.
            intent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(intent);
        }
    }
}

/*
 * Android implementations of three small platform services. They read the app's version name and
 * build number from the package manager, clear all web-view cookies, and toggle the fullscreen
 * window flag on the current activity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using SolsaTo.Data;
using Android.Webkit;
using Application = Android.App.Application;

namespace SolsaTo.DependencyServices
{
    public class AppVersion : IAppVersion
    {
        public string GetVersion()
        {
            // Each call fetches the package info again; flags 0 asks for no extra data.
            var context = Application.Context;
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
        }

        public string GetBuild()
        {
            var context = Application.Context;
            // VersionCode is the integer build number, returned here as text.
            return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode.ToString();
        }
    }

    public class ClearCookies : IClearCookies
    {
        public void ClearAllCookies()
        {
            CookieManager cookieManager = CookieManager.Instance;
            cookieManager.RemoveAllCookie();
        }
    }

    public class FullScreen : IFullScreen
    {
        public void EnterFullScreen()
        {
            // When there is no current activity or window, the null-conditional calls do nothing.
            var mainActivity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            WindowManagerFlags fullScreenFlag = WindowManagerFlags.Fullscreen;
            mainActivity?.Window?.AddFlags(fullScreenFlag);
        }

        public void ExitFullScreen()
        {
            var mainActivity = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;
            WindowManagerFlags fullScreenFlag = WindowManagerFlags.Fullscreen;
            mainActivity?.Window?.ClearFlags(fullScreenFlag);
        }
    }
}

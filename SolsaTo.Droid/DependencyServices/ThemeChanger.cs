/*
 * Recolours the Android status bar to match the app theme. "dark" gives a black bar with light
 * icons, "light" gives a white bar with dark icons, and any other value is ignored. Nothing
 * changes on API levels below 23. Window changes are posted to the main thread, and any exception
 * thrown there is discarded.
 */
using Android.Graphics;
using Android.Views;
using Microsoft.AppCenter.Crashes;
using SolsaTo.DependencyServices;

namespace SolsaTo.Droid.DependencyServices
{
    public class ThemeChanger : IThemeChanger
    {
        public void ApplyTheme(string newTheme)
        {
            switch (newTheme)
            {
                case "dark":
                    // API 23 is the first level that has the light status bar flag.
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                var currentWindow = GetCurrentWindow();
                                // Zero clears LightStatusBar, so icons draw light on the black
                                // bar.
                                currentWindow.DecorView.SystemUiVisibility = 0;
                                currentWindow.SetStatusBarColor(Color.Black);
                            }
                            catch (System.Exception) { }
                        });
                    break;
                case "light":
                    if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                var currentWindow = GetCurrentWindow();
                                // LightStatusBar makes the icons dark so they stay visible on
                                // white.
                                currentWindow.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                                currentWindow.SetStatusBarColor(Color.White);
                            }
                            catch (System.Exception) { }
                        });
                    break;
            }
        }

        /// <summary>
        /// Android draws a SetStatusBarColor colour only when DrawsSystemBarBackgrounds is set and
        /// TranslucentStatus is clear, so both flags are adjusted before each colour change. The
        /// window belongs to the activity that the CurrentActivity plugin is tracking.
        /// </summary>
        private Window GetCurrentWindow()
        {
            var currentWindow = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window;
            currentWindow.ClearFlags(WindowManagerFlags.TranslucentStatus);
            currentWindow.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            return currentWindow;
        }
    }
}

/*
 * Removes every cookie held by the Android WebView cookie store, for all sites at once.
 */
using Android.Webkit;
using SolsaTo.DependencyServices;

namespace SolsaTo.Droid.DependencyServices
{
    public class ClearCookies : IClearCookies
    {
        public void ClearAllCookies()
        {
            var cookieManager = CookieManager.Instance;
            cookieManager.RemoveAllCookie();
        }
    }
}

// Stand-in for the phone's web view engine: loads an address over HTTP with the app's cookie store,
// follows no redirect by itself but raises Navigating for each one, as a real web view does.
using System.Net;
using Microsoft.Maui.Controls;

namespace DeviceStandIn;

public static class Browser
{
    static CookieContainer cookies = new();
    static HttpClient client = NewClient();

    static HttpClient NewClient() => new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = cookies, UseCookies = true }) { Timeout = TimeSpan.FromSeconds(15) };

    public static void ClearCookies()
    {
        cookies = new CookieContainer();
        client = NewClient();
    }

    internal static void Load(WebView webView)
    {
        if (webView.Source is not UrlWebViewSource source || string.IsNullOrEmpty(source.Url)) return;
        _ = Navigate(webView, source.Url);
    }

    static async Task Navigate(WebView webView, string url)
    {
        try
        {
            for (int hops = 0; hops < 10; hops++)
            {
                // Addresses not starting with http end the load with nothing shown, while a real
                // web view also loads schemes such as file or about.
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
                var response = await client.GetAsync(url);
                var body = await response.Content.ReadAsStringAsync();
                var location = response.Headers.Location;
                if ((int)response.StatusCode is >= 300 and < 400 && location != null)
                {
                    var next = location.IsAbsoluteUri ? location.OriginalString : new Uri(new Uri(url), location).ToString();
                    var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = next }, next);
                    UiThread.Current.Invoke(() => ((IWebViewController)webView).SendNavigating(args));
                    if (args.Cancel) return;
                    url = next;
                    continue;
                }
                // The page is not rendered: its status and body become one line on the text
                // screen.
                Screen.Show("web", $"{url} {(int)response.StatusCode} {body.Trim().Replace('\n', ' ')}");
                return;
            }
        }
        catch (Exception ex)
        {
            Screen.Show("web", $"{url} failed: {ex.Message}");
        }
    }
}

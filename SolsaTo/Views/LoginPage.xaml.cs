/*
 * When the page appears it first asks Ghost whether ghost mode applies and, if so, opens the main
 * page with no sign-in. Otherwise the web view's navigations are watched for the redirect address.
 */
using SolsaTo.Helpers;
using SolsaTo.ViewModels;

namespace SolsaTo.Views;

/// <summary>
/// Signs the driver in on the ride-hailing service's own page. The authorization code arrives on
/// the redirect address, is exchanged for tokens, and the main page opens.
/// </summary>
public partial class LoginPage : ContentPage
{
    readonly LoginViewModel vm = new LoginViewModel();

    public LoginPage()
    {
        InitializeComponent();
        BindingContext = vm;
        // Both query values are escaped, so reserved characters in the client id or the redirect
        // address can't break the query.
        webView.Source = $"{App.Config.UberLoginBaseUrl}/oauth/v2/authorize?client_id={AppConfig.client_id.EscapeDataString()}&response_type=code&redirect_uri={AppConfig.redirectUri.EscapeDataString()}";
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            if (await new Ghost().GhostMode())
            {
                App.RuntimeConfig.IsGhost = true;
                (Application.Current as App).SetMainPage();
            }
        }
        catch (Exception ex)
        {
            vm.SilentErrorHandling(ex);
        }
    }

    async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
    {
        if (!e.Url.SafeStartsWith(AppConfig.redirectUri)) return;

        e.Cancel = true;
        try
        {
            var query = new Uri(e.Url).Query.TrimStart('?').Split('&');
            // Substring(5) drops the "code=" prefix: a redirect ending in ?code=a%2Fb&state=x
            // gives a%2Fb, which is unescaped below to a/b.
            var code = query.FirstOrDefault(x => x.StartsWith("code="))?.Substring(5);
            if (code.IsNullOrEmpty()) return;

            App.Config.AccessToken = Uri.UnescapeDataString(code);
            // HasLogOn is set and the main page opened only if this call returns without throwing;
            // an error leaves the user on this page.
            await vm.GetNewUserToken();
            App.Config.HasLogOn = true;
            vm.RefreshProfile();
            (Application.Current as App).SetMainPage();
        }
        catch (Exception ex)
        {
            vm.ErrorHandling(ex);
        }
    }
}

// Stand-in for the phone's platform handlers: each shown window, page and web view gets one, so
// that MAUI treats it as on screen. Stack navigation finishes at once; a web view loads its address.
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace DeviceStandIn;

public sealed class DeviceHandler : IViewHandler
{
    public DeviceHandler(IMauiContext context) { MauiContext = context; }

    public IMauiContext MauiContext { get; private set; }
    public IElement VirtualView { get; private set; }
    IView IViewHandler.VirtualView => VirtualView as IView;
    public object PlatformView => VirtualView;
    public bool HasContainer { get; set; }
    public object ContainerView => null;

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

    public void SetVirtualView(IElement view)
    {
        VirtualView = view;
        if (view is WebView webView) Browser.Load(webView);
    }

    public void UpdateValue(string property)
    {
        if (property == nameof(WebView.Source) && VirtualView is WebView webView) Browser.Load(webView);
    }

    public void Invoke(string command, object args = null)
    {
        if (command == "RequestNavigation" && args is NavigationRequest request && VirtualView is IStackNavigationView stack)
            UiThread.Current.Post(() => stack.NavigationFinished(request.NavigationStack));
    }

    public void DisconnectHandler() => VirtualView = null;

    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => new Size(widthConstraint, heightConstraint);

    public void PlatformArrange(Rect frame) { }
}

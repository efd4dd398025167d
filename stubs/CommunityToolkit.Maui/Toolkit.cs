// Stand-in for CommunityToolkit.Maui: toasts and status-bar changes go to the device stand-in's
// screen; a Popup is shown as a modal page, and Close pops it and raises Closed.
using DeviceStandIn;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Core")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Registers nothing and returns the builder unchanged, whereas the toolkit's own method
        /// sets up its handlers and services.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        Task Show(CancellationToken token = default);
        Task Dismiss(CancellationToken token = default);
    }

    public class PopupOpenedEventArgs : EventArgs { }

    public class PopupClosedEventArgs : EventArgs
    {
        public PopupClosedEventArgs(object result, bool wasDismissedByTappingOutsideOfPopup)
        {
            Result = result;
            WasDismissedByTappingOutsideOfPopup = wasDismissedByTappingOutsideOfPopup;
        }
        public object Result { get; }
        public bool WasDismissedByTappingOutsideOfPopup { get; }
    }
}

namespace CommunityToolkit.Maui.Core.Platform
{
    public enum StatusBarStyle { Default, LightContent, DarkContent }

    public static class StatusBar
    {
        public static void SetColor(Color color) => Screen.Show("status bar", $"color {color.ToArgbHex()}");
        public static void SetStyle(StatusBarStyle statusBarStyle) => Screen.Show("status bar", $"style {statusBarStyle}");
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast : IToast
    {
        public string Text { get; init; }
        public ToastDuration Duration { get; init; }
        public double TextSize { get; init; }

        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14)
            => new Toast { Text = message, Duration = duration, TextSize = textSize };

        public Task Show(CancellationToken token = default)
        {
            Screen.Show("toast", Text);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Duration and TextSize are never read and Dismiss does nothing, where the toolkit shows
        /// and hides a native toast.
        /// </summary>
        public Task Dismiss(CancellationToken token = default) => Task.CompletedTask;
    }
}

namespace CommunityToolkit.Maui.Views
{
    using CommunityToolkit.Maui.Core;

    public class Popup : ContentView
    {
        public static readonly BindableProperty ColorProperty = BindableProperty.Create(nameof(Color), typeof(Color), typeof(Popup), Colors.LightGray);
        public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(Size), typeof(Popup), default(Size));

        public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

        [System.ComponentModel.TypeConverter(typeof(Microsoft.Maui.Graphics.Converters.SizeTypeConverter))]
        public Size Size { get => (Size)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

        /// <summary>
        /// Nothing in this stub reads this flag, and Size is never applied to the host page, unlike
        /// the toolkit's popups.
        /// </summary>
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;

        public event EventHandler<PopupOpenedEventArgs> Opened;
        public event EventHandler<PopupClosedEventArgs> Closed;

        /// <summary>The modal page that shows this popup while it is open.</summary>
        public ContentPage Host { get; private set; }

        internal async Task Open(Page page)
        {
            Host = new ContentPage { Content = this, BackgroundColor = Color };
            await page.Navigation.PushModalAsync(Host, false);
            Opened?.Invoke(this, new PopupOpenedEventArgs());
        }

        public void Close(object result = null) => _ = CloseAsync(result);

        public async Task CloseAsync(object result = null, bool wasDismissedByTappingOutside = false)
        {
            var host = Host;
            if (host == null) return;
            Host = null;
            var navigation = host.Navigation;
            if (navigation.ModalStack.Contains(host))
            {
                if (navigation.ModalStack[^1] == host) await navigation.PopModalAsync(false);
                else navigation.RemovePage(host);
            }
            host.Content = null;
            Closed?.Invoke(this, new PopupClosedEventArgs(result, wasDismissedByTappingOutside));
        }
    }

    public static class PopupExtensions
    {
        public static void ShowPopup(this Page page, Popup popup) => page.Dispatcher.Dispatch(async () => await popup.Open(page));
    }
}

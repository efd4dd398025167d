/*
 * Builds the MAUI app object, with App as the root, after the community toolkit, Google Maps and
 * Syncfusion core extension methods are called on the builder.
 */
using CommunityToolkit.Maui;
using Maui.GoogleMaps.Hosting;
using Syncfusion.Maui.Core.Hosting;

namespace SolsaTo
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .UseGoogleMaps()
                .ConfigureSyncfusionCore();
            return builder.Build();
        }
    }
}

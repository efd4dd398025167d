/*
 * Starts the app and routes it between login and main screens, driven by the shared static config
 * and a runtime config that is created on first use. The constructor registers platform services,
 * initialises the file cache and applies the culture before choosing the root page. The lifecycle
 * hooks toggle InBackground, mark the demo user as ghost again, restore purchases silently and
 * save the request count on sleep. ApplyLanguage must run after the localize service is
 * registered, because it resolves that service through DependencyService.
 */
using Acr.UserDialogs;
using CommunityToolkit.Mvvm.Messaging;
using SolsaTo.Data;
using SolsaTo.Views;
using SolsaTo.Helpers;

namespace SolsaTo
{
    public partial class App : Application
    {
        private static RuntimeConfig runtimeConfig;
        /// <summary>
        /// ResetConfig swaps in a new instance, so code that kept a reference obtained from Config
        /// still holds the old object.
        /// </summary>
        static AppConfig _config = new AppConfig();
        public static AppConfig Config => _config;
        public static void ResetConfig()
        {
            _config = new AppConfig();
        }

        /// <summary>
        /// Created on first read and then reused, because this getter is the only place that
        /// assigns the field.
        /// </summary>
        public static RuntimeConfig RuntimeConfig
        {
            get
            {
                if(runtimeConfig == null)
                {
                    runtimeConfig = new RuntimeConfig();
                }
                return runtimeConfig;
            }
        }
        public App()
        {
            try
            {
                Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

                InitializeComponent();
                // These registrations must come before ApplyLanguage, which resolves ILocalize
                // through DependencyService.
                DependencyService.Register<DependencyServices.Localize>();
                DependencyService.Register<DependencyServices.AppVersion>();
                DependencyService.Register<DependencyServices.ClearCookies>();
                DependencyService.Register<DependencyServices.FullScreen>();
                FileCache.Barrel.Init();
                // The culture is set before SetMainPage, so the first page is built with the
                // chosen resource culture.
                ApplyLanguage();

                SetMainPage();
            }
            catch (Exception ex)
            {
                Utils.TrackError(ex);
            }
        }

        /// <summary>
        /// Picks the root page. A stored logon with a non-empty token opens MainPage, and so does
        /// the ghost flag set for the "demo" user name; anything else opens LoginPage. The ghost
        /// flag is only ever set to true here, never cleared.
        /// </summary>
        public void SetMainPage()
        {
            if (Config.UserName.SafeEquals("demo", true))
            {
                RuntimeConfig.IsGhost = true;
            }

            if (Config.HasLogOn && !Config.AccessToken.IsNullOrEmpty())
            {
                MainPage = new NavigationPage(new MainPage());
            }
            else if (RuntimeConfig.IsGhost)
            {
                MainPage = new NavigationPage(new MainPage());

            }
            else
            {
                MainPage =new NavigationPage(new Views.LoginPage());
            }
        }
        /// <summary>
        /// Set to false in OnStart and OnResume and to true in OnSleep.
        /// </summary>
        public static bool InBackground { get; internal set; }
        protected override async void OnStart()
        {
            App.InBackground = false;
            try
            {
                base.OnStart();
                if (!Config.DisableBackgroundJob)
                {
                    // The background service starts only when the config does not disable
                    // background jobs.
                    new Droid.SurgeNotificationService().StartService();
                }
                if (Config.UserName.SafeEquals("demo", true))
                {
                    RuntimeConfig.IsGhost = true;
                }

                await PurchaseHelper.RestorePurchaseInSilentV2();

            }
            catch (Exception)
            {

            }
        }

        protected override void OnSleep()
        {
            App.InBackground = true;
            try
            {
                base.OnSleep();

                // Persists the request count each time the app goes to the background.
                App.Config.SaveRequestCount();
            }
            catch (Exception ex)
            {
                Utils.TrackError(ex);
            }
        }

        protected override async void OnResume()
        {
            App.InBackground = false;
            try
            {
                base.OnResume();
                if (Config.UserName.SafeEquals("demo", true))
                {
                    RuntimeConfig.IsGhost = true;
                }

                // Subscribers are told about the resume before purchases are restored.
                WeakReferenceMessenger.Default.Send(new ResumeMessage());

                await PurchaseHelper.RestorePurchaseInSilentV2();

            }
            catch (Exception)
            {

            }

        }
        /// <summary>
        /// An empty language code takes the device culture from ILocalize, and any other value is
        /// used as a culture name. If either path throws, for example an unknown name raising
        /// CultureNotFoundException, both the resources and the locale fall back to "en".
        /// </summary>
        internal static void ApplyLanguage()
        {
            try
            {
                if (Config.LanguageCode.IsNullOrEmpty())
                {
                    var culture = DependencyService.Get<DependencyServices.ILocalize>().GetCurrentCultureInfo();
                    Resx.AppResources.Culture = culture;
                    DependencyService.Get<DependencyServices.ILocalize>().SetLocale(culture);
                }
                else
                {
                    var culture = new System.Globalization.CultureInfo(Config.LanguageCode);
                    Resx.AppResources.Culture = culture;
                    DependencyService.Get<DependencyServices.ILocalize>().SetLocale(culture);
                }
            }
            catch (Exception)
            {
                var culture = new System.Globalization.CultureInfo("en");
                Resx.AppResources.Culture = culture;
                DependencyService.Get<DependencyServices.ILocalize>().SetLocale(culture);
            }
        }
        /// <summary>
        /// Rebuilds the root as a fresh MainPage on the dispatcher, so the pages read their
        /// resources again under the new culture. This always opens MainPage, whatever the login
        /// state.
        /// </summary>
        internal static void ResetUILanguage()
        {

            var app = Application.Current as App;
            app.MainPage.Dispatcher.Dispatch(() => {
                (Application.Current as App).MainPage = new NavigationPage(new MainPage());
            });

        }
    }
}

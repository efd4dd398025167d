// Stand-in for the Android host (Mono.Android): only the members the app's Android files call.
// Services started through the context are created and run as Android runs them; bitmaps hand
// on to SkiaSharp.
using DeviceStandIn;

namespace Android
{
    namespace Runtime
    {
        public static class ResourceIdManager
        {
            /// <summary>
            /// Does nothing here, while the real call refreshes the app's generated resource ids.
            /// </summary>
            public static void UpdateIdValues() { }
        }
    }

    namespace OS
    {
        public enum BuildVersionCodes { N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33, UpsideDownCake = 34 }

        public static class Build
        {
            public static class VERSION
            {
                /// <summary>
                /// Settable and set to Android 14 by default, whereas Android reads the device's
                /// level and offers no setter.
                /// </summary>
                public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake;
            }
        }

        public interface IBinder { }
    }

    namespace Content.PM
    {
        [Flags]
        public enum ForegroundService { TypeDataSync = 1, TypeLocation = 8 }

        public class PackageInfo
        {
            public string VersionName { get; set; }
            public int VersionCode { get; set; }
        }

        public class PackageManager
        {
            /// <summary>
            /// The name and flags are ignored. Any name gives the running app assembly's version,
            /// or 1.0.0 with code 1 when there is none, where Android throws for a package that is
            /// not installed.
            /// </summary>
            public PackageInfo GetPackageInfo(string packageName, int flags)
            {
                // The installed package is the running MAUI app.
                var assembly = (Microsoft.Maui.Controls.Application.Current?.GetType().Assembly ?? System.Reflection.Assembly.GetEntryAssembly())?.GetName();
                var version = assembly?.Version ?? new Version(1, 0, 0, 0);
                return new PackageInfo { VersionName = $"{version.Major}.{version.Minor}.{version.Build}", VersionCode = Math.Max(version.Revision, 1) };
            }
        }
    }

    namespace Content
    {
        using Android.App;

        public class Intent
        {
            public Intent(Context context, Type type) { Context = context; Type = type; }
            public Context Context { get; }
            public Type Type { get; }
        }

        public class Context
        {
            public const string NotificationService = "notification";
            readonly Dictionary<Type, Service> running = new();

            public string PackageName => "com.solsato.app";
            public Content.PM.PackageManager PackageManager { get; } = new();

            /// <summary>
            /// Only the notification service is known, each call makes a new manager, and any other
            /// name gives null.
            /// </summary>
            public object GetSystemService(string name) => name == NotificationService ? new NotificationManager() : null;

            public void StartService(Intent intent) => Start(intent);

            public void StartForegroundService(Intent intent) => Start(intent);

            /// <summary>As Android does: one instance per service class, OnCreate once, then OnStartCommand.</summary>
            void Start(Intent intent)
            {
                Service service;
                lock (running)
                {
                    if (!running.TryGetValue(intent.Type, out service))
                    {
                        service = (Service)Activator.CreateInstance(intent.Type);
                        running[intent.Type] = service;
                        service.OnCreate();
                    }
                }
                // Unlike Android, this runs at once on the caller's thread and passes no flags.
                // Its start id is the count of running services rather than a fresh id per
                // request, and nothing checks that a foreground service calls StartForeground.
                service.OnStartCommand(intent, 0, running.Count);
            }

            public IReadOnlyCollection<Service> RunningServices { get { lock (running) return running.Values.ToList(); } }

            internal void Stopped(Service service) { lock (running) running.Remove(service.GetType()); }

            /// <summary>Ends every running service, as Android does when the app's process is killed.</summary>
            public void StopAllServices()
            {
                foreach (var service in RunningServices) service.OnDestroy();
                lock (running) running.Clear();
            }
        }
    }

    namespace App
    {
        using Android.Content;
        using Android.OS;
        using Android.Views;

        [AttributeUsage(AttributeTargets.Class)]
        public class ServiceAttribute : Attribute
        {
            public Content.PM.ForegroundService ForegroundServiceType { get; set; }
            public bool Enabled { get; set; }
        }

        public static class Application
        {
            public static Context Context { get; } = new Context();
        }

        public class Activity : Context
        {
            public static Activity Current { get; set; } = new Activity();
            public Window Window { get; } = new Window();
        }

        public enum StartCommandResult { NotSticky = 2, Sticky = 1, RedeliverIntent = 3 }

        [Flags]
        public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

        public enum StopForegroundFlags { Remove = 1, Detach = 2 }

        public enum NotificationImportance { Default = 3, High = 4, Low = 2 }

        public abstract class Service : Context
        {
            public Notification ForegroundNotification { get; private set; }
            public virtual void OnCreate() { }
            public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
            public virtual void OnDestroy() { }
            public abstract IBinder OnBind(Intent intent);

            public void StartForeground(int id, Notification notification)
            {
                ForegroundNotification = notification;
                Screen.Show("notification", notification.ContentText);
            }

            public void StopForeground(StopForegroundFlags flags) => ForegroundNotification = null;
            public void StopForeground(bool removeNotification) => ForegroundNotification = null;
            /// <summary>
            /// Only drops the service from the app context's list; unlike Android, OnDestroy is not
            /// called.
            /// </summary>
            public void StopSelf() => Application.Context.Stopped(this);
        }

        public class Notification
        {
            public string ContentText { get; private set; }
            public int SmallIcon { get; private set; }
            public bool Ongoing { get; private set; }

            public class Builder
            {
                readonly Notification notification = new();
                public Builder(Context context, string channelId) { }
                public Builder SetContentText(string text) { notification.ContentText = text; return this; }
                public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
                public Builder SetOngoing(bool ongoing) { notification.Ongoing = ongoing; return this; }
                public Notification Build() => notification;
            }
        }

        public class NotificationChannel
        {
            public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; }
            public string Id { get; }
            public string Name { get; }
            public string Description { get; set; }
        }

        public class NotificationManager
        {
            public void CreateNotificationChannel(NotificationChannel channel) { }
        }
    }

    namespace Views
    {
        [Flags]
        public enum WindowManagerFlags { Fullscreen = 1024, KeepScreenOn = 128 }

        public class Window
        {
            public WindowManagerFlags Flags { get; private set; }
            public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
            public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
        }
    }

    namespace Webkit
    {
        /// <summary>The WebView cookie store, shared by every WebView of the app.</summary>
        public class CookieManager
        {
            public static CookieManager Instance { get; } = new CookieManager();
            public void RemoveAllCookie() => DeviceStandIn.Browser.ClearCookies();
        }
    }

    namespace Graphics
    {
        using SkiaSharp;

        public class Bitmap : Java.Lang.Object
        {
            internal SKBitmap Skia { get; }
            internal Bitmap(SKBitmap skia) { Skia = skia; }
            public override void Dispose() => Skia.Dispose();
            public int Width => Skia.Width;
            public int Height => Skia.Height;

            public enum CompressFormat { Jpeg, Png, Webp }

            public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
                => new Bitmap(src.Skia.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest)));

            /// <summary>
            /// Returns true whenever it returns, where Android's Compress reports a failed
            /// compression by returning false.
            /// </summary>
            public bool Compress(CompressFormat format, int quality, Stream stream)
            {
                var skFormat = format switch { CompressFormat.Png => SKEncodedImageFormat.Png, CompressFormat.Webp => SKEncodedImageFormat.Webp, _ => SKEncodedImageFormat.Jpeg };
                using var data = SKImage.FromBitmap(Skia).Encode(skFormat, quality);
                data.SaveTo(stream);
                return true;
            }
        }

        public static class BitmapFactory
        {
            public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
            {
                var bitmap = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
                return bitmap == null ? null : new Bitmap(bitmap);
            }
        }
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose() { }
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        readonly string tag;
        Locale(string tag) { this.tag = tag; }

        /// <summary>The device's locale, from the machine's culture, written the Android way ("en_US").</summary>
        public static Locale Default => new Locale(string.IsNullOrEmpty(System.Globalization.CultureInfo.CurrentUICulture.Name) ? "en" : System.Globalization.CultureInfo.CurrentUICulture.Name.Replace('-', '_'));

        public override string ToString() => tag;
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class PlatformCurrentActivity
    {
        extension(Platform)
        {
            public static Android.App.Activity CurrentActivity => Android.App.Activity.Current;
        }
    }
}

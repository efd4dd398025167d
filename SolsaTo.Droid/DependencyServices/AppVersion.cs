/*
 * Reads the installed package's version fields for the shared code. GetVersion returns the
 * user-facing version name, and GetBuild returns the integer version code as text. Each call
 * queries the package manager afresh.
 */
using SolsaTo.DependencyServices;

using Android.Content.PM;

namespace SolsaTo.Droid.DependencyServices
{
    public class AppVersion : IAppVersion
    {
        public string GetVersion()
        {
            var context = global::Android.App.Application.Context;
            PackageManager manager = context.PackageManager;
            PackageInfo info = manager.GetPackageInfo(context.PackageName, 0);
            return info.VersionName;
        }

        public string GetBuild()
        {
            var context = global::Android.App.Application.Context;
            PackageManager manager = context.PackageManager;
            PackageInfo info = manager.GetPackageInfo(context.PackageName, 0);
            return info.VersionCode.ToString();
        }
    }
}

using B = Android.Content;
using SolsaTo.DependencyServices;

using A = Android.Content.PM;

namespace SolsaTo.Droid.DependencyServices
{
    /// <summary>
    /// Reads the installed package's version data; flag 0 requests no extra package details.
    /// </summary>
    public class AppVersion : IAppVersion
    {
        public string GetVersion()
        {
            var _context = global::Android.App.Application.Context;
            A.PackageManager manager = _context.PackageManager;
            A.PackageInfo info = manager.GetPackageInfo(_context.PackageName, 0);
            return info.VersionName;
        }

        public string GetBuild()
        {
            var _context = global::Android.App.Application.Context;
            A.PackageManager manager = _context.PackageManager;
            A.PackageInfo info = manager.GetPackageInfo(_context.PackageName, 0);
            // The integer build number, returned as text.
            return info.VersionCode.ToString();
        }
    }
}

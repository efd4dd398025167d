/*
 * Contracts that platform classes implement and pages fetch through DependencyService, plus a
 * parser for platform culture strings. MainPage reads IAppVersion for its support mail subject,
 * and the Android service reads ILocalize for its foreground notification text.
 */
using System.Globalization;

namespace SolsaTo.DependencyServices
{
    public interface IAppVersion
    {
        string GetVersion();
        string GetBuild();
    }

    public interface IClearCookies
    {
        void ClearAllCookies();
    }

    public interface IFullScreen
    {
        void EnterFullScreen();
        void ExitFullScreen();
    }

    public interface ILocalize
    {
        string GetString(string key);
        void SetLocale(CultureInfo ci);
        CultureInfo GetCurrentCultureInfo();
    }

    /// <summary>
    /// Splits a platform language tag such as "de-CH" into its language code "de" and locale code
    /// "CH".
    /// </summary>
    public class PlatformCulture
    {
        public PlatformCulture(string platformCultureString)
        {
            // An underscore form such as "pt_BR" is first turned into "pt-BR", so both separators
            // split the same way. A null argument throws here.
            PlatformString = platformCultureString.Replace("_", "-");
            var dashIndex = PlatformString.IndexOf("-", StringComparison.Ordinal);
            // Only the first dash splits, so "zh-Hant-TW" gives language "zh" and locale
            // "Hant-TW". No dash, or a dash at index 0, keeps the whole string as the language
            // with an empty locale.
            if (dashIndex > 0)
            {
                LanguageCode = PlatformString.Substring(0, dashIndex);
                LocaleCode = PlatformString.Substring(dashIndex + 1);
            }
            else
            {
                LanguageCode = PlatformString;
                LocaleCode = "";
            }
        }

        public string PlatformString { get; }
        public string LanguageCode { get; }
        public string LocaleCode { get; }
    }
}

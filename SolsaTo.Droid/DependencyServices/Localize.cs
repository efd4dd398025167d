using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

[assembly: Xamarin.Forms.Dependency(typeof(SolsaTo.Droid.DependencyServices.Localize))]
namespace SolsaTo.Droid.DependencyServices
{

    public class Localize : SolsaTo.DependencyServices.ILocalize
    {
        /// <summary>
        /// Only the calling thread's cultures change; other threads keep theirs.
        /// </summary>
        public void SetLocale(CultureInfo ci)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        public CultureInfo GetCurrentCultureInfo()
        {
            try
            {
                var netLanguage = "en";

                var androidLocale = Java.Util.Locale.Default;
                CultureInfo ci = null;

                // The key is the Java locale's own string, such as "en_US", so each distinct
                // device locale is converted only once.
                if (_cache.ContainsKey(androidLocale.ToString()))
                {
                    _cache.TryGetValue(androidLocale.ToString(), out ci);
                    return ci;
                }

                {
                    // Java joins locale parts with underscores while .NET tags use hyphens, so
                    // "in_ID" becomes "in-ID" before mapping.
                    netLanguage = AndroidToDotnetLanguage(androidLocale.ToString().Replace("_", "-"));
                }

                try
                {
                    ci = new CultureInfo(netLanguage);
                }
                catch (CultureNotFoundException exc1)
                {
                    // Iteration2: if Android failed, let .NET try its own conversion routines
                    try
                    {
                        // The second attempt uses only the language code that PlatformCulture
                        // extracts, passed through the app's own short mapping.
                        var dotnetFallbackLanguage = ToDotnetFallbackLanguage(
                            new SolsaTo.DependencyServices.PlatformCulture(netLanguage));
                        System.Console.WriteLine(netLanguage + " failed, trying " + dotnetFallbackLanguage + " (" + exc1.Message + ")");
                        ci = new CultureInfo(dotnetFallbackLanguage);
                    }
                    catch (CultureNotFoundException exc2)
                    {
                        // Iteration 3: if .NET Fallback failed (Android as source), last resort: 
                        System.Console.WriteLine(netLanguage + " couldn't be set, using 'en' (" + exc2.Message + ")");
                        // Neither tag was accepted, so English is used, and it is cached under
                        // this locale name like any other result.
                        ci = new CultureInfo("en");
                    }
                }

                // TryAdd returns false when another call already cached this locale, so the
                // analytics event is sent at most once per locale name per instance.
                bool result = _cache.TryAdd(androidLocale.ToString(), ci);
                if (result)
                {
                    Analytics.TrackEvent($"ANDROID_LOCALE_{androidLocale.ToString()}");
                }
                return ci;
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
                // This English culture is not cached, so the next call retries the full
                // conversion.
                return new CultureInfo("en");
            }
        }

        /// <summary>
        /// Maps a hyphenated Android tag to the tag .NET expects, and returns it unchanged when no
        /// rule matches. For example, "zh-TW-#Hant" starts with "zh-" and contains "Hant", so it
        /// becomes "zh-Hant".
        /// </summary>
        string AndroidToDotnetLanguage(string androidLanguage)
        {
            System.Console.WriteLine("Android Language:" + androidLanguage);
            var netLanguage = androidLanguage; //use as default
                                               //On Android we need to convert from Android's language identifiers
                                               //('in', 'gsw') to .NET ('id', 'gsw-CH'); Android uses deprecated
                                               //lanuage identifiers due to its support for API Level 10, that's why
            switch (androidLanguage)
            {
                case "in-ID":
                    netLanguage = "id-ID"; //Indonesian
                    break;
                case "gsw-CH":
                    netLanguage = "de-CH"; //Schwiizerduetsch (Swiss German) is known to .NET as "de-CH"
                    break;
            }

            // The script checks run after the switch and override its result for Chinese, reducing
            // region-specific tags to the script-only .NET cultures.
            if (androidLanguage.StartsWith("zh-") && androidLanguage.Contains("Hans"))
            {
                netLanguage = "zh-Hans";
            }
            else if (androidLanguage.StartsWith("zh-") && androidLanguage.Contains("Hant"))
            {
                netLanguage = "zh-Hant";
            }
            System.Console.WriteLine(".NET Language/Locale:" + netLanguage);
            return netLanguage;
        }

        /// <summary>
        /// Receives only tags that .NET has already rejected, and returns the bare language code
        /// unless that code is "gsw".
        /// </summary>
        string ToDotnetFallbackLanguage(SolsaTo.DependencyServices.PlatformCulture platCulture)
        {
            System.Console.WriteLine(".NET Fallback Language:" + platCulture.LanguageCode);
            var netLanguage = platCulture.LanguageCode; //use as default

            // Fallback: 3-letter code was sent and not resolved by Android

            switch (platCulture.LanguageCode)
            {
                case "gsw":
                    netLanguage = "de-CH"; //Swiss German is known to .NET as "de-CH"
                    break;
            }

            System.Console.WriteLine(".NET Fallback Language/Locale:" + netLanguage + " (application-specific)");
            return netLanguage;
        }

        /// <summary>
        /// A concurrent dictionary lets GetCurrentCultureInfo run on several threads at once;
        /// entries are never removed while the instance lives.
        /// </summary>
        readonly ConcurrentDictionary<string, CultureInfo> _cache = new ConcurrentDictionary<string, CultureInfo>();

    }
}

/*
 * Android localization service. GetString reads strings from the AppResources resource manager in
 * the current thread culture. SetLocale applies a culture to the current thread and makes it the
 * default for threads created later. GetCurrentCultureInfo maps the Android default locale to a
 * .NET culture: it replaces underscores with hyphens, remaps a few codes, falls back to the bare
 * language code and finally to English, and caches each result by Android locale string. Failures
 * are passed to Utils.TrackError and answered with an empty string or English.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using SolsaTo.Helpers;
using SolsaTo.Resx;
using Microsoft.Maui.Controls;

namespace SolsaTo.DependencyServices
{
    public class Localize : ILocalize
    {
        public string GetString(string key)
        {
            try
            {
                // A missing key returns null instead of throwing; only lookup failures, such as
                // absent resources, reach the catch.
                return ResMgr.Value.GetString(key, Thread.CurrentThread.CurrentCulture);
            }
            catch (Exception exc)
            {
                Utils.TrackError(exc);
                return "";
            }
        }

        /// <summary>
        /// Created on first use and shared by all instances, with AppResources' full name as the
        /// base name and TranslateExtension's assembly as the source.
        /// </summary>
        private static readonly Lazy<ResourceManager> ResMgr = new Lazy<ResourceManager>(() =>
            new ResourceManager(typeof(SolsaTo.Resx.AppResources).FullName, typeof(TranslateExtension).GetTypeInfo().Assembly));

        public void SetLocale(CultureInfo ci)
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
                // The Default properties make threads started after this call pick up ci as well.
                CultureInfo.DefaultThreadCurrentCulture = ci;
                CultureInfo.DefaultThreadCurrentUICulture = ci;
            }
            catch (Exception exc)
            {
                Utils.TrackError(exc);
            }
        }

        public CultureInfo GetCurrentCultureInfo()
        {
            try
            {
                string netLanguage = "en";
                var androidLocale = Java.Util.Locale.Default;
                CultureInfo ci = null;

                // The cache key is the raw Android locale string, such as en_US, taken before any
                // remapping.
                if (_cache.ContainsKey(androidLocale.ToString()))
                {
                    _cache.TryGetValue(androidLocale.ToString(), out ci);
                    return ci;
                }

                // For example, in_ID becomes in-ID and is then remapped to id-ID.
                netLanguage = AndroidToDotnetLanguage(androidLocale.ToString().Replace("_", "-")); // get the right locale for CultureInfo which has "-" instead of "_"

                try
                {
                    ci = new CultureInfo(netLanguage);
                }
                catch (CultureNotFoundException ex1)
                {
                    try
                    {
                        // Retries with the language code from PlatformCulture, where gsw is mapped
                        // to de-CH.
                        var fallbackLanguage = ToDotnetFallbackLanguage(new PlatformCulture(netLanguage));
                        Console.WriteLine(netLanguage + " failed, trying " + fallbackLanguage + " (" + ex1.Message + ")");
                        ci = new CultureInfo(fallbackLanguage);
                    }
                    catch (CultureNotFoundException ex2)
                    {
                        Console.WriteLine(netLanguage + " couldn't be set, using 'en' (" + ex2.Message + ")");
                        ci = new CultureInfo("en");
                    }
                }

                // TryAdd fails if another caller cached this locale first, so the event is tracked
                // once per locale string per instance, while ci is returned either way.
                if (_cache.TryAdd(androidLocale.ToString(), ci))
                {
                    Utils.TrackEvent("ANDROID_LOCALE", androidLocale.ToString());
                }
                return ci;
            }
            catch (Exception ex)
            {
                Utils.TrackError(ex);
                return new CultureInfo("en");
            }

        }

        /// <summary>
        /// Per-instance cache keyed by Android locale string; it is concurrent so parallel callers
        /// can read and add without locking.
        /// </summary>
        readonly ConcurrentDictionary<string, CultureInfo> _cache = new ConcurrentDictionary<string, CultureInfo>();

        string AndroidToDotnetLanguage(string androidLanguage)
        {
            Console.WriteLine("Android Language:" + androidLanguage);

            var netLanguage = androidLanguage;
            switch (androidLanguage)
            {
                case "in-ID": // Indonesian has different code in Android ("in-ID") and iOS/.NET ("id-ID")
                    netLanguage = "id-ID";
                    break;
                //add more application-specific cases here (if required) ONLY IF did not work in the code further below already!!
                case "gsw-CH": // German language (Switzerland)
                    netLanguage = "de-CH";
                    break;
                default:
                    // Script-tagged Chinese locales such as zh-CN-#Hans map to the neutral zh-Hans
                    // or zh-Hant culture; all other strings pass through unchanged.
                    if (androidLanguage.StartsWith("zh-") && androidLanguage.Contains("Hans"))
                        netLanguage = "zh-Hans";
                    else if (androidLanguage.StartsWith("zh-") && androidLanguage.Contains("Hant"))
                        netLanguage = "zh-Hant";
                    break;
            }
            Console.WriteLine(".NET Language/Locale:" + netLanguage);
            return netLanguage;
        }

        string ToDotnetFallbackLanguage(PlatformCulture platCulture)
        {
            Console.WriteLine(".NET Fallback Language:" + platCulture.LanguageCode);
            // Uses only the language code, so a region .NET does not know still resolves to its
            // language culture.
            var netLanguage = platCulture.LanguageCode;
            //get the right fall back for some countries
            if (platCulture.LanguageCode == "gsw")
            {
                netLanguage = "de-CH";
            }
            Console.WriteLine(".NET Fallback Language/Locale:" + netLanguage + " (application-specific)");
            return netLanguage;
        }
    }
}

/*
 * Parses URL query strings into key/value maps and derives two smaller maps from them. One holds
 * push keys: those starting "velvonix_" or "w$_", kept only when "velvonix_id" is present. The
 * other condenses campaign keys into "us", "um" and "uc". Each string overload runs UrlParams and
 * then its dictionary overload, turning exceptions into null. Separately, the root frame is
 * navigated to a page type named by a deep-link string, and all members are static with no shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace DalneTro.Managers
{
    class PushNotificationManager
    {

        internal static Dictionary<string, string> UrlParams(string url)
        {
            Dictionary<string, string> queryParam = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(url))
            {
                url = url.Substring(url.IndexOf("?") + 1);
                var parts = url.Split('&');
                foreach (var part in parts)
                {
                    if (part.Contains("="))
                    {
                        // Split at the first '=' only, so "a=b=c" yields key "a" and value "b=c";
                        // a repeated key makes Add throw, which the string overloads catch and
                        // turn into null.
                        var items = part.Split(new[] { '=' }, 2);
                        queryParam.Add(items[0], items[1]);
                    }
                }
            }
            return queryParam;
        }

        /// <summary>
        /// Returns an empty map for null input and null if anything throws. For example
        /// {velvonix_id:7, w$_t:1, foo:2} gives {velvonix_id:7, w$_t:1}.
        /// </summary>
        internal static Dictionary<string, string> ExtractPushKeys(Dictionary<string, string> pushDictionary)
        {
            try
            {
                Dictionary<string, string> pushKeys = new Dictionary<string, string>();
                if (pushDictionary == null)
                {
                    return pushKeys;
                }
                // Keys are copied only when "velvonix_id" is present; without it the result is empty
                // even if other "velvonix_" or "w$_" keys exist.
                if (pushDictionary.ContainsKey("velvonix_id"))
                {
                    foreach (KeyValuePair<string, string> entry in pushDictionary)
                    {
                        if (entry.Key.StartsWith("velvonix_") || entry.Key.StartsWith("w$_"))
                        {
                            pushKeys.Add(entry.Key, entry.Value);
                        }
                    }
                }
                return pushKeys;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Parses with UrlParams, then filters with the dictionary overload, so a query lacking
        /// velvonix_id yields an empty map rather than null.
        /// </summary>
        internal static Dictionary<string, string> ExtractPushKeys(string queryString)
        {
            try
            {
                Dictionary<string, string> query = UrlParams(queryString);
                return ExtractPushKeys(query);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// There is no null check here: a null query throws, and only the string overload catches
        /// it. The else-if chain maps each key at most once, testing medium, then source, then
        /// campaign.
        /// </summary>
        internal static Dictionary<string, string> ExtractUTMKeys(Dictionary<string, string> query)
        {
            Dictionary<string, string> utmKeys = new Dictionary<string, string>();
            // The velvonix_ values are collected first so the utm_ pass below can replace them; e.g.
            // velvonix_source=a with utm_source=b gives "us" = "b".
            foreach (KeyValuePair<string, string> entry in query)
            {
                // Contains, not equality, so any key holding "velvonix_medium" as a substring matches;
                // two such keys make Add throw.
                if (entry.Key.Contains("velvonix_medium"))
                {
                    utmKeys.Add("um", entry.Value);
                }
                else if (entry.Key.Contains("velvonix_source"))
                {
                    utmKeys.Add("us", entry.Value);
                }
                else if (entry.Key.Contains("velvonix_campaign"))
                {
                    utmKeys.Add("uc", entry.Value);
                }
            }

            // Remove is a no-op when the key is absent, and pairing it with Add lets a utm_ value
            // overwrite. Repeated utm_source keys therefore leave whichever was enumerated last.
            foreach (KeyValuePair<string, string> entry in query)
            {
                if (entry.Key.Contains("utm_source"))
                {
                    utmKeys.Remove("us");
                    utmKeys.Add("us", entry.Value);
                }
                else if (entry.Key.Contains("utm_medium"))
                {
                    utmKeys.Remove("um");
                    utmKeys.Add("um", entry.Value);
                }
                else if (entry.Key.Contains("utm_campaign"))
                {
                    utmKeys.Remove("uc");
                    utmKeys.Add("uc", entry.Value);
                }
            }

            return utmKeys;
        }

        /// <summary>
        /// Unlike ExtractPushKeys, failures are logged through EvvaDorApi.Log before null is
        /// returned. For example "?utm_medium=mail" gives {um: mail}.
        /// </summary>
        internal static Dictionary<string, string> ExtractUTMKeys(string queryString)
        {
            try
            {
                Dictionary<string, string> query = UrlParams(queryString);
                return ExtractUTMKeys(query);
            }
            catch (Exception e)
            {
                EvvaDorApi.Log("UTM exception", e);
                return null;
            }
        }

        /// <summary>
        /// launchUri is a type name relative to the namespace of the running Application subclass.
        /// param reaches the page as its navigation parameter, and an empty launchUri does nothing.
        /// </summary>
        internal static void NavigateToDeepLink(string launchUri, Dictionary<string, string> param)
        {
            try
            {
                if (!String.IsNullOrEmpty(launchUri))
                {
                    Window window = Window.Current;
                    Frame rootFrame = window.Content as Frame;
                    // A window whose content is not a Frame gets a new Frame caching one page,
                    // installed as the window content before navigating.
                    if (rootFrame == null)
                    {

                        rootFrame = new Frame();
                        rootFrame.CacheSize = 1;
                        window.Content = rootFrame;
                    }
                    var nameSpace = Application.Current.GetType().Namespace;
                    // Only the assembly that holds the Application type is searched; for example
                    // "Pages.Detail" resolves to "<app namespace>.Pages.Detail".
                    var launchType = Application.Current.GetType().GetTypeInfo().Assembly.GetType(nameSpace + "." + launchUri);
                    rootFrame.Navigate(launchType, param);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so callers get no signal that navigation
                // failed.
                EvvaDorApi.Log(" EvvaDor error navigating to page ", e);
            }
        }
    }
}

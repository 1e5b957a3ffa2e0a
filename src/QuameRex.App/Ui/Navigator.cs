/*
 * Keeps an in-app route history as a list of route strings. The bottom entry is "home" unless
 * Replace leaves a single other route. Go pushes and Back pops, while SwitchTab and Open
 * rebuild the list so that a tab sits right above "home" and a detail route sits above the tab
 * that TabOf picks for it. Each change fires Changed once. FromUrl turns app-scheme and website
 * links into the same route strings.
 */
using QuameRex.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuameRex.App.Ui
{
    // Keeps the route history; tabs sit directly above "home".
    public sealed class Navigator
    {
        readonly List<string> stack = new() { "home" };

        public static readonly string[] Tabs = { "home", "surahs", "mushaf", "reciters", "library" };

        public string Current => stack[stack.Count - 1];
        public string Tab => TabOf(Current);
        public bool CanGoBack => stack.Count > 1 || Current != "home";
        public int Depth => stack.Count;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true for a lone entry, or for a tab route
        /// at depth two or less.
        /// </summary>
        public bool IsRoot => stack.Count == 1 || Tabs.Contains(Current) && stack.Count <= 2;

        public event Action? Changed;

        public void Go(string route)
        {
            // Ignoring the current route keeps repeated requests from stacking duplicate entries.
            if (route == Current) return;
            stack.Add(route);
            Changed?.Invoke();
        }

        public void Replace(string route)
        {
            stack[stack.Count - 1] = route;
            Changed?.Invoke();
        }

        public bool Back()
        {
            // At depth one, a non-home route is swapped for "home" rather than removed, so the
            // list never empties and Back returns false only at a lone "home".
            if (stack.Count > 1) stack.RemoveAt(stack.Count - 1);
            else if (Current != "home") stack[0] = "home";
            else return false;
            Changed?.Invoke();
            return true;
        }

        public void SwitchTab(string route)
        {
            // Returns without change only when that route is already shown at depth two or less;
            // otherwise any deeper history is dropped. SwitchTab("home") leaves just [home].
            if (Current == route && stack.Count <= 2) return;
            stack.Clear();
            if (route != "home") stack.Add("home");
            stack.Add(route);
            Changed?.Invoke();
        }

        public void Open(string route)
        {
            // Open("surah/2") gives [home, surahs, surah/2]. Open("surahs") gives [home, surahs]
            // because the tab equals the route. Open("article/x") maps to the home tab and gives
            // [home, article/x], with home pushed once.
            var tab = TabOf(route);
            stack.Clear();
            if (tab != "home") stack.Add("home");
            if (tab != route && Tabs.Contains(tab)) stack.Add(tab);
            stack.Add(route);
            Changed?.Invoke();
        }

        public static string TabOf(string route) => route.Split('/')[0] switch
        {
            "surahs" or "surah" or "hifdh" => "surahs",
            "mushaf" => "mushaf",
            "radio" or "reciters" or "reciter" => "reciters",
            "playlist" or "library" => "library",
            _ => "home",
        };

        // Maps an app link or a website link to a route; null when it is neither.
        public static string? FromUrl(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return null;
            if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)) return null;

            List<string> parts;
            if (uri.Scheme == "quamerex")
                parts = [uri.Host, .. uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)];
            else if (uri.Scheme == "https" && uri.Host.Replace("www.", "") == new Uri(Content.Site).Host)
                parts = [.. uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries)];
            else
                return null;

            parts = parts.Where(p => p.Length > 0).Select(Uri.UnescapeDataString).ToList();
            // A leading segment found in Languages.Codes is dropped, so a path with that prefix
            // maps the same as one without it.
            if (parts.Count > 0 && Languages.Codes.Contains(parts[0])) parts.RemoveAt(0);

            // The verse comes from a "#verse-N" fragment. The number is the second segment up to
            // its first '-', so "18-al-kahf" gives 18.
            int? verse = uri.Fragment.StartsWith("#verse-") && int.TryParse(uri.Fragment.Substring(7), out var v) ? v : null;
            int? number = parts.Count > 1 && int.TryParse(parts[1].Split('-')[0], out var n) ? n : null;

            if (parts.Count == 0) return "home";
            switch (parts[0])
            {
                case "surahs":
                case "surah":
                    // A missing surah number, or one outside 1 to 114, falls back to the surah
                    // list. For example, [surah, 18-al-kahf] with #verse-10 gives "surah/18/10",
                    // because the fragment wins over a numeric third segment.
                    if (number is not (>= 1 and <= 114)) return "surahs";
                    string suffix;
                    if (verse.HasValue) suffix = $"/{verse}";
                    else if (parts.Count > 2 && int.TryParse(parts[2], out var r)) suffix = $"/{r}";
                    else suffix = "";
                    return $"surah/{number}" + suffix;
                case "hifdh":
                    return "hifdh";
                case "reciters":
                case "reciter":
                    return number.HasValue ? $"reciter/{number}" : "reciters";
                case "mushaf":
                case "browse-quran":
                case "read":
                    return number is >= 1 and <= 604 ? $"mushaf/{number}" : "mushaf";
                case "radio":
                    return "radio";
                case "learn":
                    return parts.Count > 1 ? "article/" + parts[1] : "learn";
                case "account":
                    return "library/journey";
                case "about":
                case "sources":
                case "contact":
                case "privacy":
                case "app-privacy":
                    return "page/" + parts[0];
                case "report-error":
                    return "report";
                default:
                    return "home";
            }
        }
    }
}

/*
 * Central logging helpers over a BepInEx ManualLogSource that keep repeated messages from flooding
 * the log. Once writes a key only the first time, and Throttled writes a key at most once per
 * interval of unscaled Unity time. Site counts exceptions per site and exception type: it logs the
 * first one in full, repeats through a 300 s throttle, and at 40 marks the whole site as tripped
 * so Guard stops running it. All of this state is static and shared by every caller, and nothing
 * here removes entries. Site, Where and Write catch their own exceptions.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    // Modyfikator 293.C – centralne logi moda.
    internal static class MagiaLog
    {
        /// <summary>
        /// Count of one site-and-exception-type pair at which the whole site trips. Counts are kept
        /// per type, so a site throwing alternating types needs 40 of a single type.
        /// </summary>
        internal const int SiteTripAfter = 40;
        /// <summary>
        /// Number of site-and-type pairs seen for the first time; only incremented here.
        /// </summary>
        internal static int SiteFirsts;
        internal static int SiteTrips;

        public static void Once(ManualLogSource log, string key, string msg,
            LogLevel level = LogLevel.Warning)
        {
            if (log == null || string.IsNullOrEmpty(key)) return;
            // HashSet.Add returns false for a key already present, so each key is written at most
            // once for the life of the process.
            if (!s_once.Add(key)) return;
            Write(log, level, msg);
        }

        public static void Once(string key, string msg,
            LogLevel level = LogLevel.Warning)
        {
            Once(MagiaRunicznaPlugin.Log, key, msg, level);
        }

        public static void Throttled(ManualLogSource log, string key, string msg,
            float intervalSec = 10f, LogLevel level = LogLevel.Warning)
        {
            if (log == null || string.IsNullOrEmpty(key)) return;
            float now = Time.unscaledTime;
            float next;
            // Example with an interval of 10: a call at t=5 writes and sets the next allowed time
            // to 15. Calls before 15 are dropped and do not push the window forward.
            if (s_next.TryGetValue(key, out next) && now < next) return;
            // Max clamps zero or negative intervals to 0.5 s.
            s_next[key] = now + Mathf.Max(0.5f, intervalSec);
            Write(log, level, msg);
        }

        public static void Throttled(string key, string msg,
            float intervalSec = 10f, LogLevel level = LogLevel.Warning)
        {
            Throttled(MagiaRunicznaPlugin.Log, key, msg, intervalSec, level);
        }

        public static bool Tripped(string site)
        {
            // A null or empty site is never reported as tripped, so Guard still runs it.
            return !string.IsNullOrEmpty(site) && s_tripped.Contains(site);
        }

        public static bool ShouldRun(string site)
        {
            return !Tripped(site);
        }

        public static void Site(string site, Exception e)
        {
            try
            {
                if (string.IsNullOrEmpty(site)) return;
                // Once a site has tripped, its further exceptions are ignored and no longer
                // counted.
                if (s_tripped.Contains(site)) return;

                // A null exception is counted under the tag "?".
                string tag = e != null ? e.GetType().Name : "?";
                string key = site + "|" + tag;
                int n;
                // TryGetValue leaves n at 0 for a new key, so the first occurrence becomes 1.
                s_siteCount.TryGetValue(key, out n);
                n++;
                s_siteCount[key] = n;
                if (n == 1)
                {
                    SiteFirsts++;
                    Write(MagiaRunicznaPlugin.Log, LogLevel.Warning,
                        "Błąd w " + site + ": "
                        + (e != null ? e.GetType().Name + ": " + e.Message : "?") + Where(e));
                }
                else if (n >= SiteTripAfter)
                {
                    // HashSet.Add returns true only on the first trip, so the error line is
                    // written once per site.
                    if (s_tripped.Add(site))
                    {
                        SiteTrips++;
                        Write(MagiaRunicznaPlugin.Log, LogLevel.Error,
                            "Błąd w " + site + " – circuit-breaker po " + n + " (" + tag + ")");
                    }
                }
                else
                {
                    // Occurrences 2 to 39 share a throttle key per site and type and are written
                    // at most once every 300 s.
                    Throttled("site." + key,
                        "Błąd w " + site + " powtarza się (" + n + " razy): " + tag,
                        300f, LogLevel.Warning);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the body ran without throwing. It returns false when the site has
        /// tripped, the body is null, or the body threw, in which case Site records the exception.
        /// Exceptions from the body never escape.
        /// </summary>
        public static bool Guard(string site, Action body)
        {
            if (!ShouldRun(site) || body == null) return false;
            try { body(); return true; }
            catch (Exception e) { Site(site, e); return false; }
        }

        internal static string Where(Exception e)
        {
            try
            {
                string st = e != null ? e.StackTrace : null;
                if (string.IsNullOrEmpty(st)) return "";
                // Example: a trace starting "at A.B()" then "at C.D()" yields " [at A.B() < at
                // C.D()]". The top two frames are trimmed, joined and cut to 300 characters, and a
                // missing trace yields "".
                string[] lines = st.Split(new char[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                string top = lines[0].Trim();
                if (lines.Length > 1)
                    top = top + " < " + lines[1].Trim();
                if (top.Length > 300) top = top.Substring(0, 300);
                return " [" + top + "]";
            }
            catch { return ""; }
        }

        private static void Write(ManualLogSource log, LogLevel level, string msg)
        {
            try
            {
                // Any level other than Error, Info or Debug, such as Fatal or Message, is written
                // as a warning.
                switch (level)
                {
                    case LogLevel.Error: log.LogError(msg); break;
                    case LogLevel.Info: log.LogInfo(msg); break;
                    case LogLevel.Debug: log.LogDebug(msg); break;
                    default: log.LogWarning(msg); break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Keys already written by Once.
        /// </summary>
        private static readonly HashSet<string> s_once = new HashSet<string>();
        /// <summary>
        /// Per key, the earliest unscaled time at which Throttled may write again.
        /// </summary>
        private static readonly Dictionary<string, float> s_next = new Dictionary<string, float>(64);
        /// <summary>
        /// Occurrence counts keyed by "site|ExceptionTypeName".
        /// </summary>
        private static readonly Dictionary<string, int> s_siteCount = new Dictionary<string, int>(128);
        /// <summary>
        /// Sites whose exceptions are ignored and whose Guard calls are skipped.
        /// </summary>
        private static readonly HashSet<string> s_tripped = new HashSet<string>();
    }

    internal static class MagiaLogGuardRules
    {
        /// <summary>
        /// Exercises Guard with three site names: a body that must run exactly once and return
        /// true, a null body that must return false, and a throwing body that must be caught and
        /// return false without tripping its site. The outer catch only runs if Guard lets an
        /// exception escape, and it forces a failure. Running this adds a count for the throwing
        /// site to the shared static state.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            detail = "";
            int ran = 0;
            if (!MagiaLog.Guard("selftest818.guard.ok", delegate { ran++; })
                || ran != 1)
            { detail = "Guard nie wykonał ciała"; return false; }
            if (MagiaLog.Guard("selftest818.guard.null", null))
            { detail = "Guard(null) zwrócił true"; return false; }
            bool threw = false;
            bool ret;
            try { ret = MagiaLog.Guard("selftest818.guard.throw",
                delegate { throw new InvalidOperationException("test 818"); }); }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaLogGuardRules#L13", e);
                threw = true; ret = true;
            }
            if (threw || ret)
            { detail = "Guard przepuścił wyjątek albo zwrócił true"; return false; }
            if (MagiaLog.Tripped("selftest818.guard.throw"))
            { detail = "trip po jednym błędzie"; return false; }
            detail = "ok818 MagiaLog.Guard: wykonuje ciało, łapie wyjątek, null = false";
            return true;
        }
    }
}

/*
 * Sits on the game's mouse-wheel read through a Harmony postfix: while any owner holds a claim,
 * the first scroll step is latched as +1 or -1 and the game sees zero until that step is consumed.
 * Callers get the direction either by consuming the latch (Take) or through ReadSign, which calls
 * the patched method itself with s_reading set so the postfix only records the raw value. The
 * building check, the book's wheel steal and MagiaBindrune.ZnakStealsWheel are checked first, in
 * that order. Named filters then run on the value the latch left. Nothing reaches the game until
 * Ensure has patched with a Harmony instance; Filter calls Ensure too.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna {
    /// <summary>
    /// Jedna zasada na zwojach: jedna runda rolki = jedno zagranie.
    /// Postfix na ZInput.GetMouseScrollWheel zatrzaskuje kierunek rundy, póki ktoś
    /// trzyma koło, i zeruje wynik dla gry. Przy budowaniu nie rusza niczego.
    /// </summary>
    internal static class MagiaScrollLatch {
        /// <summary>
        /// Ids of current wheel owners; a non-empty set is what turns latching on. Being a set,
        /// repeated claims by one id collapse, so a single Set(id, false) releases it.
        /// </summary>
        private static readonly HashSet<string> s_claims = new HashSet<string>();
        /// <summary>
        /// Latched direction: 0 for none, otherwise 1 or -1. It stays until Take, Clear or a steal
        /// resets it.
        /// </summary>
        private static int s_notch = 0;
        /// <summary>
        /// Becomes true only after Patch returns, so a failed attempt leaves it false and a later
        /// Ensure tries again.
        /// </summary>
        private static bool s_patched = false;
        /// <summary>
        /// True only while ReadSign runs the raw call; Core then copies the result into s_seen
        /// without latching or zeroing it.
        /// </summary>
        private static bool s_reading;  // nie zjadaj swojej rundy, kiedy ją samo czytasz
        private static float s_seen;
        /// <summary>
        /// Delegate to ZInput.GetMouseScrollWheel, built lazily by EnsureReader. Because the patch
        /// applies to that method, calling it runs Core, which is the only place s_seen gets
        /// filled.
        /// </summary>
        private static Func<float> s_raw;

        /// <summary>
        /// Does nothing with a null Harmony, when already patched, or when the method is not found.
        /// Priority 800 is Harmony's Priority.First, so this postfix runs ahead of postfixes with
        /// lower priority.
        /// </summary>
        internal static void Ensure(Harmony harmony) {
            if (s_patched || harmony == null) {
                return;
            }
            try {
                var m = AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
                if (m == null) {
                    return;
                }
                var post = new HarmonyMethod(typeof(MagiaScrollLatch).GetMethod(nameof(Postfix),
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)) {
                    priority = 800
                };
                harmony.Patch(m, postfix: post);
                s_patched = true;
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollLatch.Ensure", e);
            }
        }

        // Kto trzyma koło. Każdy właściciel sam przełącza swoją flagę.
        internal static void Set(string id, bool on) {
            // Null or empty ids are ignored, so they can never hold the wheel.
            if (string.IsNullOrEmpty(id)) {
                return;
            }
            if (on) {
                s_claims.Add(id);
            } else {
                s_claims.Remove(id);
            }
        }

        // Kasuje zatrzaśniętą rundę.
        internal static void Clear() {
            // Resets only the latched step; claims stay in place.
            s_notch = 0;
        }

        // Kierunek rundy, chyba że koło zabiera książka.
        internal static int LatchedNotch() {
            // A throwing steal check is logged and treated as no steal, so reading falls through
            // to ReadSign.
            try {
                if (MagiaBookExtras.ShouldStealWheel()) {
                    Clear();
                    return 0;
                }
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollLatch.LatchedNotch#1", e);
            }
            return ReadSign();
        }

        // Surowa runda z Unity, z pominięciem zatrzasku.
        internal static int UnityNotch() {
            // Reads Unity input directly and never passes through the patch or the latch. Example:
            // mouseScrollDelta.y of 0.005 is below 0.01, so the axis is tried; an axis value of
            // -0.1 then gives -1.
            try {
                if (MagiaBookExtras.ShouldStealWheel()) {
                    return 0;
                }
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollLatch.UnityNotch#1", e);
            }
            float d = 0f;
            try {
                d = Input.mouseScrollDelta.y;
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollLatch.UnityNotch#2", e);
            }
            if (Mathf.Abs(d) < 0.01f) {  // delta.y milczy – spróbuj osi gry
                try {
                    d = Input.GetAxis("Mouse ScrollWheel");
                } catch (Exception e) {
                    MagiaLog.Site("MagiaScrollLatch.UnityNotch#3", e);
                }
            }
            if (Mathf.Abs(d) < 0.01f) {
                return 0;
            }
            return d > 0f ? 1 : -1;
        }

        // Jedno zagranie rolki: zwraca zatrzaśniętą rundę i ją kasuje,
        // inaczej jedna runda zagrałaby dwa razy.
        internal static int Take() {
            // Read-and-reset in one step, so a second Take in the same round returns 0.
            int r = s_notch;
            s_notch = 0;
            return r;
        }

        // Kierunek rundy odczytany wprost z gry (Postfix tylko podgląda);
        // bez czytnika zostaje zatrzask.
        internal static int ReadSign() {
            // Without a reader this falls back to Take and consumes the latch. With one, it sees
            // what Core saw; during building Core returns before touching s_seen, so the result is
            // 0. The finally block clears s_reading even when the call throws, so later game reads
            // latch normally again.
            try {
                if (MagiaBookExtras.ShouldStealWheel()) {
                    s_notch = 0;
                    return 0;
                }
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollLatch.ReadSign#1", e);
            }
            EnsureReader();
            if (s_raw == null) {
                return Take();
            }
            s_seen = 0f;
            s_reading = true;
            try {
                s_raw();
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollLatch.ReadSign#2", e);
            } finally {
                s_reading = false;
            }
            if (Mathf.Abs(s_seen) < 0.01f) {
                return 0;
            }
            return s_seen > 0f ? 1 : -1;
        }

        /// <summary>
        /// Retries on every call until a delegate exists; a failure is logged and leaves s_raw
        /// null.
        /// </summary>
        private static void EnsureReader() {
            if (s_raw != null) {
                return;
            }
            try {
                var m = AccessTools.Method(typeof(ZInput), "GetMouseScrollWheel");
                if (m == null) {
                    return;
                }
                // CreateDelegate throws if the method does not match a parameterless
                // float-returning static signature; that is logged, and ReadSign keeps using Take.
                s_raw = (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), m);
            } catch (Exception e) {
                MagiaLog.Site("MagiaScrollLatch.EnsureReader#1", e);
            }
        }

        /// <summary>
        /// Run order is registration order. Keys are compared with ordinary string equality, so a
        /// null name is a key like any other.
        /// </summary>
        private static readonly List<KeyValuePair<string, WheelFilter>> s_filters =
            new List<KeyValuePair<string, WheelFilter>>();

        // Dodatkowe filtry koła, wołane po kolei w Postfixie, po zatrzasku.
        // Każda nazwa rejestruje się tylko raz.
        internal delegate void WheelFilter(ref float value);

        internal static int FilterCount { get { return s_filters.Count; } }

        internal static bool HasFilter(string name) {
            var n = name;
            for (int k = 0; k < s_filters.Count; k++) {
                if (s_filters[k].Key == n) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first filter registered under a name wins; a later one with the same name is
        /// ignored, not swapped in. The filter is added before patching, so it stays listed even if
        /// Ensure fails.
        /// </summary>
        internal static void Filter(Harmony harmony, string name, WheelFilter f) {
            if (f == null) {
                return;
            }
            var n = name;
            for (int k = 0; k < s_filters.Count; k++) {
                if (s_filters[k].Key == n) {
                    return;
                }
            }
            s_filters.Add(new KeyValuePair<string, WheelFilter>(n, f));
            Ensure(harmony);
        }

        /// <summary>
        /// Removes every entry with this name; an unknown name changes nothing.
        /// </summary>
        internal static void Unfilter(string name) {
            string n = name;
            s_filters.RemoveAll(x => x.Key == n);
        }

        /// <summary>
        /// Core runs first, so filters see 0 while the wheel is claimed or stolen by the bindrune
        /// check, and the raw value otherwise.
        /// </summary>
        private static void Postfix(ref float __result) {
            Core(ref __result);
            RunFilters(ref __result);
        }

        // Wszystkie filtry po kolei na wspólnej wartości; błąd jednego
        // nie zatrzymuje reszty.
        internal static void RunFilters(ref float v) {
            RunFilters(s_filters, true, ref v);
        }

        // Rdzeń z jawną listą i logowaniem do wyboru.
        internal static void RunFilters(List<KeyValuePair<string, WheelFilter>> filters, bool log, ref float v) {
            // Each filter gets its own try, so one that throws is logged under its name and the
            // rest still run. Any change it made to v before throwing stays.
            for (int k = 0; k < filters.Count; k++) {
                try {
                    filters[k].Value(ref v);
                } catch (Exception e) {
                    if (log) {
                        MagiaLog.Site("MagiaScrollLatch." + filters[k].Key, e);
                    }
                }
            }
        }

        /// <summary>
        /// Order matters. Building returns before anything, even the peek. A book steal clears the
        /// latch but leaves the result for the game. The bindrune steal clears it and zeroes the
        /// result. With no claims the value passes through. Example: with a claim held, frames
        /// reading 0.1, -0.1, 0 give s_notch 1 after the first and still 1 after the second; the
        /// game sees 0 each time, then Take returns 1 and afterwards 0.
        /// </summary>
        private static void Core(ref float __result) {
            if (MagiaBuildGuard.Building()) {
                return;
            }
            if (s_reading) {
                s_seen = __result;  // tylko zaglądamy – zatrzask stoi
                return;
            }
            bool steal = false;
            try {
                steal = MagiaBookExtras.ShouldStealWheel();
            } catch (Exception e) {
                MagiaLog.Site("MagiaRuniczna/MagiaScrollLatch.Postfix#1", e);
            }
            if (steal) {
                s_notch = 0;
                return;
            }
            bool znak = false;
            try {
                znak = MagiaBindrune.ZnakStealsWheel();
            } catch (Exception e) {
                MagiaLog.Site("MagiaRuniczna/MagiaScrollLatch.Postfix#2", e);
            }
            if (znak) {
                s_notch = 0;
                __result = 0f;
                return;
            }
            if (s_claims.Count == 0) {
                return;
            }
            // Najbliższa runda przegrywa z tą już złapaną – do czasu odczytu.
            if (s_notch == 0 && Mathf.Abs(__result) > 0.0001f) {
                s_notch = __result > 0f ? 1 : -1;
            }
            __result = 0f;
        }
    }
}

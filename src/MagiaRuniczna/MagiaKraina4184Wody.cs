/*
 * Places the plateau's lakes and streams through the RiversAndLakes plugin, reached only by
 * reflection, so the rest of the mod still runs when that plugin is missing. Hook looks for the
 * API type among the loaded assemblies, checks its version and its Ready event, then subscribes
 * OnReady. OnReady runs only on the server. It turns a seeded plan into a list of lake and stream
 * specs and starts PlaceAllAsync with Done as the callback. The world global key FlagKey marks the
 * work as finished, and s_busy blocks a second request while one is still pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Jeziora i potoki Płaskowyżu Jotunów stawia API pluginu RiversAndLakes
    /// (RiversAndLakesApi.PlaceAllAsync). Dzieje się to po gotowości świata,
    /// tylko na hoście i raz na świat. Hook idzie przez refleksję i jest miękki:
    /// bez pluginu nie ma wody, a reszta krainy działa dalej.
    /// </summary>
    internal static class MagiaKraina4184Wody
    {
        /// <summary>
        /// World global key, set once placement has finished or there was nothing to place; while
        /// it is set, OnReady returns at once, so the water is not placed again for this world.
        /// </summary>
        internal const string FlagKey = "mr_kraina_wody_v1";
        internal const string NamePrefix = "Płaskowyż Jotunów";
        /// <summary>
        /// Set before the search, so Hook does its lookup only once, even when the lookup fails or
        /// finds no plugin.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// True from the PlaceAllAsync call until Done runs or the call throws; a second Ready
        /// event in that window cannot queue duplicate bodies.
        /// </summary>
        private static bool s_busy;
        /// <summary>
        /// Holds the API type, stored only after the version and event checks pass; while it is
        /// null, OnReady and IsReady do nothing.
        /// </summary>
        private static Type s_api;

        internal static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            try
            {
                Type api = null;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string n = a.FullName;
                    // The trailing comma ends the simple name inside FullName, so only an assembly
                    // named exactly RiversAndLakes matches, not one whose name merely starts with
                    // it.
                    if (n != null && n.StartsWith("RiversAndLakes,", StringComparison.Ordinal))
                    {
                        api = a.GetType("RiversAndLakes.Api.RiversAndLakesApi", false);
                        break;
                    }
                }
                if (api == null) return;
                PropertyInfo vp = api.GetProperty("ApiVersion", BindingFlags.Public | BindingFlags.Static);
                // A missing ApiVersion property counts as version 0 and so fails the check below.
                int ver = vp != null ? (int)vp.GetValue(null, null) : 0;
                EventInfo ready = api.GetEvent("Ready", BindingFlags.Public | BindingFlags.Static);
                // Needs version 2 or higher and a static Ready event whose handler type is exactly
                // Action, because OnReady is attached as an Action.
                if (ver < 2 || ready == null || ready.EventHandlerType != typeof(Action))
                {
                    if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] biom: RiversAndLakes bez zgodnego API (wersja " + ver + ") – jeziora krainy pominięte");
                    return;
                }
                s_api = api;
                ready.AddEventHandler(null, (Action)OnReady);
                if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] biom: RiversAndLakes API " + ver + " – jeziora i wodospady krainy po gotowości świata (tylko host, raz na świat)");
                // If the API already reports ready, the event may already be past, so OnReady is
                // called directly; its own guards make a later Ready call harmless.
                if (IsReady()) OnReady();
            }
            catch (Exception e) { MagiaLog.Site("Kraina4184.Hook", e); }
        }

        private static bool IsReady()
        {
            PropertyInfo p = s_api != null ? s_api.GetProperty("IsReady", BindingFlags.Public | BindingFlags.Static) : null;
            // False when no API is stored or it has no IsReady property.
            return p != null && (bool)p.GetValue(null, null);
        }

        private static void OnReady()
        {
            try
            {
                // Returns while a placement is pending or when the biome is inactive.
                if (s_api == null || s_busy || !MagiaKraina4178Biom.Active) return;
                ZNet net = ZNet.instance;
                ZoneSystem zs = ZoneSystem.instance;
                // Only the server places water; clients, and a world without these systems, leave
                // it for a later call.
                if (net == null || !net.IsServer() || zs == null) return;
                if (zs.GetGlobalKey(FlagKey) || !IsReady()) return;
                MagiaKraina4184WodyRules.Plan plan = MagiaKraina4184WodyRules.Build(MagiaKraina4178Biom.Seed);
                // With no lake sites the flag is still set, so the empty plan is not rebuilt on
                // every Ready.
                if (plan.Lakes.Count == 0) { zs.SetGlobalKey(FlagKey); if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] biom: brak miejsc na jeziora krainy"); return; }

                Assembly asm = s_api.Assembly;
                Type bodySpec = asm.GetType("RiversAndLakes.Api.BodySpec");
                Type lakeSpec = asm.GetType("RiversAndLakes.Api.LakeSpec");
                Type lakeKnot = asm.GetType("RiversAndLakes.Api.LakeKnotSpec");
                Type riverSpec = asm.GetType("RiversAndLakes.Api.RiverSpec");
                Type riverKnot = asm.GetType("RiversAndLakes.Api.RiverKnotSpec");
                Type placeResult = asm.GetType("RiversAndLakes.Api.PlaceResult");
                MethodInfo place = s_api.GetMethod("PlaceAllAsync", BindingFlags.Public | BindingFlags.Static);
                // Any missing API type or method stops here without setting the flag, so a later
                // Ready can try again.
                if (bodySpec == null || lakeSpec == null || lakeKnot == null || riverSpec == null || riverKnot == null || placeResult == null || place == null)
                {
                    if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] biom: RiversAndLakes – brak typów API, jeziora krainy pominięte");
                    return;
                }
                // The list is typed with the API's own BodySpec through MakeGenericType, so
                // PlaceAllAsync gets the element type it expects.
                Type listBody = typeof(List<>).MakeGenericType(bodySpec);
                IList bodies = (IList)Activator.CreateInstance(listBody);
                for (int i = 0; i < plan.Lakes.Count; i++)
                {
                    MagiaKraina4184WodyRules.Lake lk = plan.Lakes[i];
                    // Rivers are read by the lake's index, so the plan must hold at least as many
                    // rivers as lakes; the body list then alternates lake 1, stream 1, lake 2,
                    // stream 2 and so on.
                    MagiaKraina4184WodyRules.River rv = plan.Rivers[i];
                    object lake = Activator.CreateInstance(lakeSpec);
                    Set(lake, "Name", "Płaskowyż Jotunów – jezioro " + (i + 1));
                    Set(lake, "Level", (float)lk.Level);
                    Set(lake, "CarveShore", true);
                    IList lks = (IList)lakeSpec.GetProperty("Knots").GetValue(lake, null);
                    // Shore knots are horizontal (x, z) points taken from Px and Pz at the same
                    // index, so Pz must be at least as long as Px.
                    for (int k = 0; k < lk.Px.Length; k++) lks.Add(Activator.CreateInstance(lakeKnot, new object[] { new Vector2((float)lk.Px[k], (float)lk.Pz[k]) }));
                    bodies.Add(lake);

                    object river = Activator.CreateInstance(riverSpec);
                    Set(river, "Name", "Płaskowyż Jotunów – potok " + (i + 1));
                    Set(river, "HalfWidth", 2.5f);
                    Set(river, "CarveShore", true);
                    IList rks = (IList)riverSpec.GetProperty("Knots").GetValue(river, null);
                    // Stream knots also carry height, taken from the X, Y and Z lists at the same
                    // index.
                    for (int k = 0; k < rv.X.Count; k++) rks.Add(Activator.CreateInstance(riverKnot, new object[] { new Vector3((float)rv.X[k], (float)rv.Y[k], (float)rv.Z[k]) }));
                    bodies.Add(river);
                }
                Type resultList = typeof(IReadOnlyList<>).MakeGenericType(placeResult);
                // Done is closed over IReadOnlyList of PlaceResult, so the delegate matches Action
                // of that list type, the callback shape PlaceAllAsync takes.
                MethodInfo done = typeof(MagiaKraina4184Wody).GetMethod("Done", BindingFlags.Static | BindingFlags.NonPublic).MakeGenericMethod(resultList);
                Delegate cb = Delegate.CreateDelegate(typeof(Action<>).MakeGenericType(resultList), done);
                // Set before Invoke; Done clears it on completion, and the catch below clears it
                // if Invoke throws.
                s_busy = true;
                place.Invoke(null, new object[] { bodies, cb });
                if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] biom: RiversAndLakes – zlecono " + plan.Lakes.Count + " jezior i potoków z wodospadami");
            }
            catch (Exception e) { s_busy = false; MagiaLog.Site("Kraina4184.Place", e); }
        }

        private static void Set(object o, string prop, object v)
        {
            PropertyInfo p = o.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
            // Missing or read-only properties are skipped silently, and the spec keeps its default
            // value for that field.
            if (p != null && p.CanWrite) p.SetValue(o, v, null);
        }

        /// <summary>
        /// Results are walked as a plain IEnumerable and their fields read by reflection, so this
        /// callback needs no API type at compile time.
        /// </summary>
        private static void Done<T>(T results)
        {
            try
            {
                s_busy = false;
                int okN = 0, total = 0;
                List<string> bad = new List<string>();
                System.Collections.IEnumerable items = results as System.Collections.IEnumerable;
                if (items != null)
                    foreach (object r in items)
                    {
                        // Null entries are skipped and left out of the total.
                        if (r == null) continue;
                        total++;
                        Type rt = r.GetType();
                        bool placed = (bool)rt.GetProperty("Placed").GetValue(r, null);
                        // Each rejected body is recorded as a "Status: Reason" pair, and the pairs
                        // are joined with semicolons in the log line.
                        if (placed) okN++;
                        else bad.Add(Convert.ToString(rt.GetProperty("Status").GetValue(r, null)) + ": " + Convert.ToString(rt.GetProperty("Reason").GetValue(r, null)));
                    }
                // The flag is set even when some bodies were rejected, so a partly placed world is
                // not tried again.
                ZoneSystem.instance?.SetGlobalKey(FlagKey);
                if (MagiaRunicznaPlugin.Log != null) MagiaRunicznaPlugin.Log.LogInfo("[Kraina 4177] biom: RiversAndLakes – postawiono " + okN + "/" + total + (bad.Count > 0 ? " (odrzucone: " + string.Join("; ", bad) + ")" : ""));
            }
            catch (Exception e) { MagiaLog.Site("Kraina4184.Done", e); }
        }
    }
}

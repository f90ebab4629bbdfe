/*
 * Runs the mod's in-game checks and reports them. Register adds the mr_test and mr_testpas console
 * commands once. The first time Tick sees both ZNet and ZNetScene, it logs the graphics mode and a
 * light pass of the rule self-tests. Reguly finds rule types by reflection and calls their
 * SelfTest, and Prefaby inspects the mod's prefabs in ZNetScene; both return Wynik lists that
 * MagiaTestGraRules.Raport turns into text. The mr_test command runs Grafika, the full rule pass,
 * the prefab pass and two further reports in turn, sending each to the log and the console, while
 * each Tick call also drives MagiaTestPas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Mod tester. `mr_test` in the game console checks everything that can go
    /// wrong without anyone watching: the mod's own rules (every Rules class),
    /// the prefabs the mod ships (shader on every material), the spear and the
    /// graphics mode. The result goes to the console and to the log, so it can
    /// be read afterwards.
    /// Nothing here changes a prefab: it only looks and reports.
    /// </summary>
    internal static class MagiaTestGra
    {
        /// <summary>
        /// Guarded by s_cmd, so repeated calls register the commands only once. Each registration
        /// has its own try, so if one fails the other is still added.
        /// </summary>
        internal static void Register()
        {
            if (s_cmd) return;
            s_cmd = true;
            try { CommandManager.Instance.AddConsoleCommand(new Cmd()); }
            catch (Exception e) { MagiaLog.Site("TestGra.Cmd", e); }
            try { CommandManager.Instance.AddConsoleCommand(new MagiaTestPas.Cmd()); }
            catch (Exception e) { MagiaLog.Site("TestPas.Cmd", e); }
        }

        /// <summary>
        /// Pilnuje testu Pasa i raz, gdy swiat juz stoi, pisze do logu raport
        /// startowy (tryb grafiki i lekkie reguly).
        /// </summary>
        internal static void Tick()
        {
            // The belt test is ticked before the start-report guard, so it keeps running after the
            // one-time report is done.
            MagiaTestPas.Tick();
            if (s_startDone) return;
            // Waits until both network singletons exist; until then every call returns here and
            // the report stays pending.
            if (ZNet.instance == null || ZNetScene.instance == null) return;
            // Set before the work, so an exception in the report is logged once and not retried on
            // every later tick.
            s_startDone = true;
            try
            {
                Log(Grafika());
                Stopwatch sw = Stopwatch.StartNew();
                List<string> slow = new List<string>();
                // With light set to true the types named in HeavyAtStart are skipped, and any rule
                // taking over 100 ms is added to slow.
                List<MagiaTestGraRules.Wynik> w = Reguly(true, slow);
                Log(MagiaTestGraRules.Raport("Reguły (lekkie, przy starcie; pełne: mr_test)", w)
                    + " – " + sw.ElapsedMilliseconds + " ms, pominięte ciężkie " + MagiaTestGraRules.HeavyAtStart.Length);
                // Warns only when at least one rule went over the threshold.
                if (slow.Count > 0) MagiaRunicznaPlugin.Log?.LogWarning("[mr_test] reguły przy starcie powyżej " + 100.0 + " ms: " + string.Join(", ", slow.ToArray()));
            }
            catch (Exception e) { MagiaLog.Site("TestGra.Start", e); }
        }

        private static void Log(string s)
        {
            try { MagiaRunicznaPlugin.Log?.LogInfo("[mr_test] " + s); }
            catch (Exception e) { MagiaLog.Site("TestGra.Log", e); }
        }

        /// <summary>
        /// Reports whether a dedicated server runs without a graphics device
        /// (null device or batch mode) and whether a client has one. Reads only.
        /// </summary>
        internal static string Grafika()
        {
            // Each probe defaults to false and is read in its own try, so one failing query does
            // not hide the others.
            bool nullDevice = false;
            bool batch = false;
            bool dedicated = false;
            try { nullDevice = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch (Exception e) { MagiaLog.Site("TestGra.Gfx", e); }
            try { batch = Application.isBatchMode; } catch (Exception e) { MagiaLog.Site("TestGra.Batch", e); }
            try { dedicated = ZNet.instance != null && ZNet.instance.IsDedicated(); }
            catch (Exception e) { MagiaLog.Site("TestGra.Ded", e); }
            // On a dedicated server either a null device or batch mode counts as headless, and the
            // error line appears only when both are absent. Example: dedicated, a real device and
            // no batch mode gives the error line.
            if (dedicated)
            {
                if (!nullDevice && !batch)
                    return "Serwer: BŁĄD – serwer ma urządzenie graficzne, podglądy mogą się renderować";
                return "Serwer: start bez grafiki – dobrze";
            }
            // Clients are expected to have a device, so a Null device there is reported as odd.
            return "Klient: grafika " + (nullDevice ? "BRAK (dziwne)" : "jest");
        }

        /// <summary>
        /// Calls the static SelfTest method returning bool of every type whose
        /// name contains Rules. A rule that throws is a failure, not silence:
        /// the exception goes to the log and the rule is reported.
        /// </summary>
        internal static List<MagiaTestGraRules.Wynik> Reguly()
        {
            // Full pass: no heavy types are skipped and no timing list is kept.
            return Reguly(false, null);
        }

        internal static List<MagiaTestGraRules.Wynik> Reguly(bool light, List<string> slow)
        {
            List<MagiaTestGraRules.Wynik> res = new List<MagiaTestGraRules.Wynik>();
            Type[] types;
            // GetTypes throws when some types fail to load. The exception still carries the
            // loadable ones, with nulls for the rest, and these are filtered out so the pass can
            // go on.
            try { types = typeof(MagiaTestGra).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e)
            {
                types = Array.FindAll(e.Types, (Type t) => { return t != null; });
                MagiaLog.Site("TestGra.Types", e);
            }
            foreach (Type ty in types)
            {
                if (ty == null) continue;
                // Ordinal substring match, so any type with Rules anywhere in its name is checked,
                // MagiaTestGraRules and MagiaTestPasRules included.
                if (ty.Name.IndexOf("Rules", StringComparison.Ordinal) < 0) continue;
                if (light && !MagiaTestGraRules.LightAtStart(ty.Name)) continue;
                MethodInfo m;
                try
                {
                    // First looks for a parameterless static SelfTest, public or not.
                    m = ty.GetMethod("SelfTest", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                }
                catch (Exception e) { MagiaLog.Site("TestGra.M0", e); m = null; }
                MethodInfo m1 = null;
                MethodInfo m2 = null;
                // The overloads are scanned only when no parameterless one exists. m1 takes one
                // out string, m2 takes two out parameters with a string first, and a later match
                // of the same shape overwrites an earlier one.
                if (m == null)
                {
                    foreach (MethodInfo mi in ty.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        if (mi.Name != "SelfTest" || mi.ReturnType != typeof(bool)) continue;
                        ParameterInfo[] pa = mi.GetParameters();
                        if (pa.Length == 1 && pa[0].IsOut && pa[0].ParameterType.GetElementType() == typeof(string)) m1 = mi;
                        else if (pa.Length == 2 && pa[0].IsOut && pa[1].IsOut && pa[0].ParameterType.GetElementType() == typeof(string)) m2 = mi;
                    }
                }
                else if (m.ReturnType != typeof(bool)) m = null;
                // Types without a matching SelfTest produce no result row at all.
                if (m == null && m1 == null && m2 == null) continue;
                MagiaTestGraRules.Wynik w = new MagiaTestGraRules.Wynik { Nazwa = ty.Name };
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    // Priority is m, then m1, then m2. For the out overloads Invoke writes the out
                    // values back into the argument array, so the description is read from a[0]
                    // after the call.
                    if (m != null) { w.Ok = (bool)m.Invoke(null, null); w.Opis = ""; }
                    else if (m1 != null) { object[] a = new object[1]; w.Ok = (bool)m1.Invoke(null, a); w.Opis = a[0] as string; }
                    else { object[] a = new object[2]; w.Ok = (bool)m2.Invoke(null, a); w.Opis = a[0] as string; }
                }
                catch (Exception e) { w.Ok = false; w.Opis = "wyjątek: " + (e.InnerException ?? e).Message; }
                // Timed across the call and its error handling, and recorded only when a list was
                // passed in.
                if (slow != null && sw.Elapsed.TotalMilliseconds > 100.0) slow.Add(ty.Name + " " + sw.ElapsedMilliseconds + " ms");
                // The log gets the full type name, while the row keeps only the short one.
                if (!w.Ok) Log("BŁĄD reguły " + ty.FullName + ": " + w.Opis);
                res.Add(w);
            }
            return res;
        }

        /// <summary>
        /// The summoned spear prefab has an ItemDrop, and no mod prefab has an
        /// empty material or one of our materials on a forbidden shader
        /// (Snow, StaticRock). Only our own prefabs are checked.
        /// </summary>
        internal static List<MagiaTestGraRules.Wynik> Prefaby()
        {
            List<MagiaTestGraRules.Wynik> res = new List<MagiaTestGraRules.Wynik>();
            ZNetScene zs = ZNetScene.instance;
            if (zs == null) return res;
            // The spear row is always added first, before the graphics check.
            MagiaTestGraRules.Wynik sp = new MagiaTestGraRules.Wynik { Nazwa = "włócznia MR_WloczniaPrzyzwana" };
            GameObject spear = zs.GetPrefab("MR_WloczniaPrzyzwana");
            sp.Ok = spear != null && spear.GetComponent<ItemDrop>() != null;
            sp.Opis = sp.Ok ? "" : "brak prefabu albo ItemDrop";
            res.Add(sp);
            // Without a graphics device the material pass is skipped and only the spear row is
            // returned.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return res;
            foreach (GameObject pr in zs.m_prefabs)
            {
                if (pr == null) continue;
                string nm = pr.name ?? "";
                // Only prefabs named with the MagiaRuniczna_ or MR_ prefix are checked. Each gets
                // one row, which stays ok unless a problem is found.
                if (!nm.StartsWith("MagiaRuniczna_") && !nm.StartsWith("MR_")) continue;
                MagiaTestGraRules.Wynik w = new MagiaTestGraRules.Wynik { Nazwa = nm, Ok = true, Opis = "" };
                try
                {
                    // Passing true includes renderers on inactive children.
                    Renderer[] rs = pr.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < rs.Length; i++)
                    {
                        // Particle renderers are left out of the material check.
                        if (rs[i] is ParticleSystemRenderer) continue;
                        // sharedMaterials reads the material assets without creating per-renderer
                        // instances.
                        Material[] ms = rs[i].sharedMaterials;
                        for (int j = 0; j < ms.Length; j++)
                        {
                            Material m = ms[j];
                            // A null material slot fails the prefab. The break stops at the first
                            // problem, and the check after this loop carries it out of the
                            // renderer loop too, so a row holds only the first fault found.
                            if (m == null) { w.Ok = false; w.Opis = "pusty materiał na " + rs[i].name; break; }
                            string sh = m.shader != null ? m.shader.name : "";
                            // Only the mod's own materials are tested against forbidden shaders; a
                            // material without a shader gives an empty name, which is never
                            // forbidden.
                            if (MagiaTestGraRules.NaszMaterial(m.name) && MagiaTestGraRules.ZakazanyDlaNaszego(sh))
                            { w.Ok = false; w.Opis = "zakazany shader " + sh + " (" + m.name + ") na " + rs[i].name; break; }
                        }
                        if (!w.Ok) break;
                    }
                }
                catch (Exception e) { w.Ok = false; w.Opis = "wyjątek: " + e.Message; }
                if (!w.Ok) Log("BŁĄD prefabu " + nm + ": " + w.Opis);
                res.Add(w);
            }
            return res;
        }

        /// <summary>
        /// s_cmd guards Register, and s_startDone makes the start report run once for the lifetime
        /// of the static class.
        /// </summary>
        private static bool s_cmd;
        private static bool s_startDone;

        private sealed class Cmd : ConsoleCommand
        {
            public override string Name { get { return "mr_test"; } }

            public override string Help
            {
                get { return "Rune World: mr_test – sprawdza reguły moda, prefaby (materiały), włócznię i tryb grafiki. Wynik w konsoli i w LogOutput.log."; }
            }

            public override void Run(string[] args)
            {
                try
                {
                    // Sections print in this order; a throw in any of them stops the rest and
                    // prints the message.
                    Print(MagiaTestGra.Grafika());
                    Print(MagiaTestGraRules.Raport("Reguły", MagiaTestGra.Reguly()));
                    Print(MagiaTestGraRules.Raport("Prefaby moda", MagiaTestGra.Prefaby()));
                    Print(MagiaPomiar.Teraz());
                    Print(MagiaConfigPorzadek.Raport());
                    Print("Krąg (E / PPM / kółko) i rzut włóczni sprawdzisz tylko ręką: każda próba zapisuje się w LogOutput.log (MagiaCircleDiag).");
                }
                catch (Exception e)
                {
                    MagiaLog.Site("TestGra.Run", e);
                    Print("Test przerwany: " + e.Message);
                }
            }

            private static void Print(string msg)
            {
                // Logged first, so the text reaches LogOutput.log even when no console is present.
                MagiaTestGra.Log(msg);
                try { if (Console.instance != null) Console.instance.Print(msg); }
                catch (Exception e) { MagiaLog.Site("TestGra.Print", e); }
            }
        }
    }
}

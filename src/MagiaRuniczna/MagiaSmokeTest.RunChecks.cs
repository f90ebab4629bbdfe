using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Smoke autotest – przebieg: grupy sprawdzeń z kawałków MagiaSmokeTest, jedna grupa na klatkę,
    /// każda w osobnym try, na końcu jedno podsumowanie w dzienniku.
    /// </summary>
    internal static partial class MagiaSmokeTest
    {
        /// <summary>
        /// A group is one holder of checks: the static methods of the test class itself, or one
        /// nested holder class. A check is a bool method with no parameters, or one that takes the
        /// report StringBuilder for its own detail lines.
        /// </summary>
        private sealed class SmokeGroup
        {
            internal string Name;
            internal Type Holder;          // null = statyczne sprawdzenia samej klasy
            internal readonly List<MethodInfo> Checks = new List<MethodInfo>();
        }

        // Nazwy sprawdzeń, które potrzebują grafiki albo dźwięku: na serwerze bez nich SKIP, nie FAIL.
        private static readonly string[] s_gfxWords = { "Gfx", "Icon", "Ikon", "Tex", "Mesh", "Look", "Particle", "Light", "Shader", "Sfx", "Audio", "Render", "Model" };

        private static bool IsGfxName(string name)
        {
            foreach (string w in s_gfxWords)
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool IsCheck(MethodInfo m)
        {
            if (m.ReturnType != typeof(bool) || m.IsGenericMethodDefinition || m.IsSpecialName) return false;
            // Compiler-made lambdas and local functions carry '<' in the name and are not checks.
            if (m.Name.IndexOf('<') >= 0 || m.Name == "KeyOk" || m.Name == "PatchedBy") return false;
            ParameterInfo[] ps = m.GetParameters();
            return ps.Length == 0 || (ps.Length == 1 && ps[0].ParameterType == typeof(StringBuilder));
        }

        /// <summary>
        /// Collects the groups once per run, ordered by name so two runs report in the same order.
        /// Coroutine shells (IEnumerator holders) and holders without a parameterless constructor
        /// are left out.
        /// </summary>
        private static List<SmokeGroup> SmokeGroups()
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            var groups = new List<SmokeGroup>();
            var own = new SmokeGroup { Name = "MagiaSmokeTest" };
            foreach (MethodInfo m in typeof(MagiaSmokeTest).GetMethods(all | BindingFlags.Static))
                if (IsCheck(m)) own.Checks.Add(m);
            own.Checks.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            groups.Add(own);
            Type[] nested = typeof(MagiaSmokeTest).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic);
            Array.Sort(nested, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            foreach (Type t in nested)
            {
                if (t == typeof(SmokeGroup) || t.IsAbstract || t.IsEnum || t.IsValueType || t.IsGenericTypeDefinition) continue;
                if (typeof(IEnumerator).IsAssignableFrom(t) || t.GetConstructor(all | BindingFlags.Instance, null, Type.EmptyTypes, null) == null) continue;
                var g = new SmokeGroup { Name = t.Name, Holder = t };
                foreach (MethodInfo m in t.GetMethods(all | BindingFlags.Instance))
                    if (IsCheck(m)) g.Checks.Add(m);
                if (g.Checks.Count == 0) continue;
                g.Checks.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                groups.Add(g);
            }
            return groups;
        }

        /// <summary>
        /// Runs one group into sb and returns its failure count. A holder's public StringBuilder
        /// fields get the report, so its detail lines land under its own checks.
        /// </summary>
        private static int RunGroup(SmokeGroup g, StringBuilder sb)
        {
            int fails = 0;
            object holder = null;
            if (g.Holder != null)
            {
                holder = Activator.CreateInstance(g.Holder, true);
                foreach (FieldInfo f in g.Holder.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (f.FieldType == typeof(StringBuilder) && f.Name == "sb") f.SetValue(holder, sb);
            }
            foreach (MethodInfo m in g.Checks)
            {
                string name = g.Holder == null ? m.Name : g.Name + "." + m.Name;
                bool ok;
                string thrown = null;
                try
                {
                    object r = m.GetParameters().Length == 0 ? m.Invoke(holder, null) : m.Invoke(holder, new object[] { sb });
                    ok = r is bool b && b;
                }
                catch (TargetInvocationException tie)
                {
                    Exception ex = tie.InnerException ?? tie;
                    ok = false;
                    thrown = ex.GetType().Name + ": " + ex.Message;
                }
                fails += IsGfxName(m.Name) ? CheckGfx(name, ok, sb) : Check(name, ok, sb);
                if (thrown != null) sb.AppendLine("    wyjątek: " + thrown);
                // A failed holder check leaves its reasons in its public string fields (the rules'
                // SelfTest out texts); they go under the failure line.
                if (!ok && holder != null)
                    foreach (FieldInfo f in g.Holder.GetFields(BindingFlags.Public | BindingFlags.Instance))
                        if (f.FieldType == typeof(string) && f.GetValue(holder) is string why && why.Length > 0)
                            sb.AppendLine("    " + f.Name + ": " + why);
            }
            return fails;
        }

        /// <summary>
        /// The start-up smoke test. s_ran is set first, so TickReady does not start it again while
        /// it runs; each group runs on its own frame and a throwing group counts as one failure.
        /// </summary>
        private static IEnumerator RunChecks()
        {
            s_ran = true;
            s_checks = 0; s_skipped = 0; s_skippedLang = 0;
            s_failed.Clear();
            var sb = new StringBuilder();
            var total = Stopwatch.StartNew();
            int fails = 0, groupsRun = 0;
            List<SmokeGroup> groups = null;
            try { groups = SmokeGroups(); }
            catch (Exception ex) { fails += SmokeCrash(sb, "lista grup", ex); }
            sb.AppendLine("SMOKE " + MagiaRunicznaPlugin.PluginVersion + (Headless ? " (serwer dedykowany)" : "") + ":");
            if (groups != null)
            {
                foreach (SmokeGroup g in groups)
                {
                    var sw = Stopwatch.StartNew();
                    try { fails += RunGroup(g, sb); }
                    catch (Exception ex) { fails += SmokeCrash(sb, g.Name, ex); }
                    groupsRun++;
                    sw.Stop();
                    // A slow group is named, so a start-up hitch can be traced to it.
                    if (sw.ElapsedMilliseconds > 250)
                        sb.AppendLine("    (grupa " + g.Name + ": " + sw.ElapsedMilliseconds + " ms)");
                    yield return null;
                }
            }
            total.Stop();
            string skip = SkipNote();
            string head = "SMOKE: " + (s_checks - s_skipped - fails) + " dobrze, " + fails + " błędów"
                          + (s_skipped > 0 ? ", pominięte " + s_skipped + " (" + skip + ")" : "")
                          + " – " + groupsRun + " grup, " + total.ElapsedMilliseconds + " ms";
            MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString());
            if (fails == 0) MagiaRunicznaPlugin.Log?.LogInfo(head);
            else
            {
                var fl = new StringBuilder(head);
                int shown = Math.Min(s_failed.Count, 20);
                for (int i = 0; i < shown; i++) fl.Append("\n  BŁĄD ").Append(s_failed[i]);
                if (s_failed.Count > shown) fl.Append("\n  … i ").Append(s_failed.Count - shown).Append(" więcej");
                MagiaRunicznaPlugin.Log?.LogWarning(fl.ToString());
            }
        }
    }
}

/*
 * Test helpers for the smoke test. apb runs the Uruz self-tests and checks plugin defaults, a
 * drain-list name, a type lookup and required effect methods. apc captures the full grimoire text.
 * apd and ape record calls and values. api and apj are handler sets that log their call order into
 * a shared StringBuilder. apl holds enumerator state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private sealed partial class apb
        {
            // Szczegóły obu samobadań Uruza (wypełnia hgw).
            public string d595sz;
            /// <summary>
            /// Stays at its prior value when the frenzy self-test fails, because the &amp;&amp;
            /// short-circuit skips SelfTest530.
            /// </summary>
            public string d530sz;

            internal bool hgw()
            {
                // Each later stage ANDs with the one before it, so the first failing check stops
                // all later ones.
                var cre = UruzFrenzyRules.SelfTest(out d595sz) && UruzStaminaRules.SelfTest530(out d530sz);

                // DefaultValue is an object, so each cast unboxes and requires a stored float.
                // Expected defaults are 20 and 5 for the damage settings, 0.5 and 2 for the HP
                // settings, and 60 from FrenzySeconds.
                var rf = cre && RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxDmgCfg != null
                      && (float)RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxDmgCfg.DefaultValue == 20f
                      && (float)RuneOfUruz.RuneOfUruzPlugin.FrenzyMinDmgCfg.DefaultValue == 5f
                      && (float)RuneOfUruz.RuneOfUruzPlugin.FrenzyMinHpCfg.DefaultValue == 0.5f
                      && (float)RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxHpCfg.DefaultValue == 2f
                      && RuneOfUruz.RuneOfUruzPlugin.FrenzySeconds() == 60f;

                // Also requires that the plugin's assembly has no type named
                // RuneOfUruz.UruzStaminaBonus.
                var dr = rf && DrainListRules.Name("uruz:szal") == "Uruz – szał"
                      && typeof(RuneOfUruz.RuneOfUruzPlugin).Assembly.GetType("RuneOfUruz.UruzStaminaBonus") == null;

                // Passes UruzEffects and three method names to HasMethods as the last condition.
                return dr && MagiaSmokeTest.HasMethods(
                    typeof(RuneOfUruz.UruzEffects), new[] { "FrenzyAdd", "StartFrenzy", "FrenzyTick" });
            }
        }

        private sealed class apc
        {
            public string bk;

            internal bool hgx()
            {
                // Always reports success, because only the captured text matters here.
                bk = GrimuarUI.AllBookText();
                return true;
            }
        }

        private sealed class apd
        {
            public int hits;

            /// <summary>
            /// Counts how many times it was invoked.
            /// </summary>
            internal void hgy() { hits++; }
        }

        private sealed class ape
        {
            public float got;

            /// <summary>
            /// Keeps only the most recent value passed in.
            /// </summary>
            internal void hgz(float v) { got = v; }
        }

        private sealed class api
        {
            public StringBuilder seen;

            /// <summary>
            /// Run in order on one shared v starting positive, with the throw contained, these give
            /// "1234". '4' appears only if hhf's zeroing reached hhg.
            /// </summary>
            internal void hhd(ref float v) { seen.Append(v > 0f ? '1' : '0'); }

            internal void hhe(ref float v) { seen.Append('2'); throw new InvalidOperationException("test"); }

            internal void hhf(ref float v) { seen.Append('3'); v = 0f; }

            internal void hhg(ref float v) { seen.Append(v == 0f ? '4' : 'x'); }
        }

        private sealed class apj
        {
            public StringBuilder order;

            /// <summary>
            /// Run in order with the throw contained, these give "ABCD". C and D appear only if the
            /// earlier handlers' cleared flags reach later ones.
            /// </summary>
            internal void hhh(Player p,
                ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j)
            {
                order.Append('A');
                a = false;
            }

            internal void hhj(Player p,
                ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j)
            {
                order.Append('B');
                throw new InvalidOperationException("test");
            }

            internal void hhk(Player p,
                ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j)
            {
                order.Append(a ? 'x' : 'C');
                b = false;
                j = false;
            }

            internal void hhl(Player p, ref Vector3 md,
                ref bool a, ref bool ah, ref bool s, ref bool sh, ref bool b, ref bool bh, ref bool j,
                ref bool cr, ref bool rn, ref bool ar, ref bool dg)
            {
                order.Append(b ? 'x' : 'D');
                md = Vector3.zero;
                dg = false;
            }
        }

        private sealed partial class apl : IEnumerator<object>, IDisposable, IEnumerator
        {
            private int hhq;
            private object hhr;
            private MagiaSmokeTest.aoy hhs;
            private Stopwatch hht;
            private int hhu;
            private float hhv;

            /// <summary>
            /// Stores the initial state integer. Dispose does nothing.
            /// </summary>
            [DebuggerHidden]
            public apl(int a) { this.hhq = a; }
            [DebuggerHidden]
            void IDisposable.Dispose() { }
        }
    }
}

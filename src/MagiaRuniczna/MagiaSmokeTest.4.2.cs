/*
 * Private helper classes for the smoke test. Most of them run one group of checks against mod
 * subsystems (enchant and amulet naming, rune station panel layout, summon energy, Ulv, bind flow,
 * burden, Pertho recognition, Eihwaz light step and Uruz frenzy) and return a single bool built
 * from short-circuited conditions. `li` appends failure diagnostics to a `StringBuilder` that the
 * caller assigns. `lk` and `ll` expose self-test messages through public string fields. `ln`,
 * `lq`, `lw` and `ma` are callback targets that record a call count, the last value received, or
 * the order of calls through shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RuneOfAlgiz;
using RuneOfDanceMacabre;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        private sealed partial class lh
        {
            internal bool cvr()
            {
                // `d` is 40 characters, and `d + "X"` is 41. The test expects the weapon name to
                // keep the 41st character while the amulet drops it.
                string d = new string('a', 39) + "b";
                var sw = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_sword_iron", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon }, m_stack = 1 };
                int cost = -1;
                // Picks the first index in 0..23 for which `CostFor` returns non-null. If none
                // exists the check fails early instead of engraving with an invalid cost.
                for (int k = 0; k < 24 && cost < 0; k++)
                    if (MagiaEnchant.CostFor(k) != null) cost = k;
                if (cost < 0) return false;
                // Engraves the sword with that index, so the naming calls below run on an engraved
                // weapon.
                MagiaEnchant.Engrave(sw, cost);
                MagiaEnchant.SetName(sw, d + "X", "Miecz");
                var am = new ItemDrop.ItemData
                {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_magiaruniczna_amulet" }
                };
                MagiaAmulet.Stamp(am, 0, d + "X", 10f);
                // Fake width measure of 9 units per character. Under the 150-unit limit at most 16
                // characters fit, so the 40-character `d` (360 units) must be shortened, while
                // "krótka" (54 units) must come back unchanged.
                Func<string, float> nar = s => s.Length * 9f;
                string long1 = MagiaRuneStationPanel.Ellipsis(d, nar, 150f);
                // The weapon keeps all 41 characters, the amulet stores only the first 40,
                // cleaning `d` changes nothing, and both tooltips show the name. The ellipsized
                // text ends in "…", fits in 150 units and keeps more than five characters.
                return MagiaEnchant.NameOf(sw) == d + "X" // X prześwituje
                    && MagiaAmulet.NameOf(am) == d
                    && MagiaAmulet.CleanName(d) == d          // i tu znak nie przecieka
                    && MagiaEnchant.TooltipLine(sw).Contains(d)
                    && MagiaAmulet.TooltipLines(am).Contains(d)
                    && long1.EndsWith("…") && nar(long1) <= 150f
                    && long1.Length > 5
                    && MagiaRuneStationPanel.Ellipsis("krótka", nar, 150f) == "krótka";
            }

            /// <summary>Nazwa broni: 60 znaków bez znaczników, widoczna w etykiecie i tooltipie,
            /// zapisana w danych przedmiotu; zmiana i czyszczenie nazwy.</summary>
            internal bool cvt()
            {
                // Same setup as `cvr`: an iron one-handed sword engraved with the first index that
                // has a cost.
                var sw = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_sword_iron", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon }, m_stack = 1 };
                int cost = -1;
                for (int k = 0; k < 24 && cost < 0; k++)
                    if (MagiaEnchant.CostFor(k) != null) cost = k;
                if (cost < 0) return false;
                MagiaEnchant.Engrave(sw, cost);

                // Nazwa po SetName: 60 znaków, bez znaczników.
                bool stored = MagiaEnchant.SetName(sw, "Ostrze Północy <b>bardzo długa nazwa tu i jeszcze dalej, a potem jeszcze dalej i dalej", "Miecz")
                           && MagiaEnchant.NameOf(sw).Length == 60
                           && !MagiaEnchant.NameOf(sw).Contains("<")
                           && MagiaChargeable.Label(sw) == MagiaEnchant.NameOf(sw)
                           && MagiaEnchant.TooltipLine(sw).Contains("Nazwa:")
                           && sw.m_shared.m_name == "$item_sword_iron"
                           && sw.m_customData.ContainsKey("MR_Ench_Name");

                // The panel's translation-name path must overwrite the stored name with the short
                // value "Kieł".
                bool transLimit = MagiaRuneStationPanel.ApplyTransName(sw, "Kieł")
                               && MagiaEnchant.NameOf(sw) == "Kieł";
                // An empty name succeeds and removes the key. A name equal to the second argument
                // ("Miecz") must return false.
                bool cleared = MagiaEnchant.SetName(sw, "", "Miecz") && !sw.m_customData.ContainsKey("MR_Ench_Name")
                             && !MagiaEnchant.SetName(sw, "Miecz", "Miecz");

                return stored && transLimit && cleared;
            }

            /// <summary>Układ panelu dla trzech rozdzielczości: pole tłumaczenia mieści się
            /// w prawej karcie, a tekstura łuku ma mipmapy i nie jest punktowa.</summary>
            internal bool cvu()
            {
                // Three screen sizes, width and height paired by index.
                float[] ws = { 1024f, 1920f, 2560f };
                float[] hs = { 737f, 1080f, 1440f };
                bool ok = true;
                for (int ai = 0; ai < 3; ai++)
                {
                    // UI scale is height / 1080, clamped to 1..1.55. 737 gives 1 (clamped up),
                    // 1080 gives 1, and 1440 gives about 1.333.
                    float s = Mathf.Clamp(hs[ai] / 1080f, 1f, 1.55f);
                    var ly = MagiaRuneStationPanel.Compute(ws[ai], hs[ai], s);
                    // From the checks below, `t[0]` holds the ring, `t[1]` is the translation row
                    // and `t[2]` lies inside that row.
                    var t = MagiaRuneStationPanel.TransLayout(ly.Right, s);
                    float ringR = MagiaRuneStationPanel.RingR(t[0], s);
                    float ringIcon = MagiaRuneStationPanel.RingIcon(t[0], s);
                    // `Rect.Contains` excludes the max edge, so the far corners are tested 1 unit
                    // inward. The checks also require that the ring's bottom plus three quarters
                    // of an icon clears the row's top within 1 unit, and that the ring radius
                    // stays at least 80% of the radius for the full right card.
                    ok &= ly.Right.Contains(new Vector2(t[1].xMin, t[1].yMin))
                       && ly.Right.Contains(new Vector2(t[1].xMax - 1f, t[1].yMax - 1f))
                       && t[1].Contains(t[2].min) && t[1].Contains(t[2].max - Vector2.one)
                       && t[2].width >= 150f * s && t[2].x - t[1].x >= 110f * s
                       && t[0].center.y + ringR + ringIcon * 0.75f <= t[1].y + 1f
                       && ringR >= 0.8f * MagiaRuneStationPanel.RingR(ly.Right, s)
                       && t[1].height <= 70f * s;
                }

                // The arc texture must be at least 1024 wide, carry more than one mip level, use
                // non-point filtering and clamp its edges.
                var tex = MagiaRuneStationPanel.TransArcTex();
                ok &= tex.width >= 1024 && tex.mipmapCount > 1
                   && tex.filterMode != FilterMode.Point
                   && tex.wrapMode == TextureWrapMode.Clamp;
                // An item with only an empty custom-data dictionary must be rejected by
                // `ApplyTransName`.
                return ok && !MagiaRuneStationPanel.ApplyTransName(
                    new ItemDrop.ItemData { m_customData = new Dictionary<string, string>() },
                    "X");
            }
        }

        // --- energia stworów, Ulv, przepływ wiązania, obciążenie i rozpoznawanie Pertho ---
        private sealed class li
        {
            /// <summary>
            /// Receives failure lines from every check in this class. The caller must assign it
            /// before any check can fail.
            /// </summary>
            public StringBuilder sb;

            internal bool cwd()
            {
                string d526sx;
                // `d526sx` is the rules self-test message and is only printed when a check fails.
                bool steps = MagiaEnergySummonRules.SelfTest(out d526sx);
                // Config defaults: scaling on, min 1, max 5, reference 350.
                bool keys = MagiaEnergySummons.ScaleCfg != null
                         && (bool)MagiaEnergySummons.ScaleCfg.DefaultValue
                         && (float)MagiaEnergySummons.MinYCfg.DefaultValue == 1f
                         && (float)MagiaEnergySummons.MaxYCfg.DefaultValue == 5f
                         && (float)MagiaEnergySummons.RefCfg.DefaultValue == 350f;
                // Checked only when scaling is on. The rate for a golem's reserve must not exceed
                // the configured max, and a zero reserve costs nothing.
                bool rate = !MagiaEnergySummons.ScaleOn
                         || (MagiaEnergySummons.RateFor(RuneOfAlgiz.SummonTypes.Reserve(RuneOfAlgiz.SummonKind.Golem))
                                 <= MagiaEnergySummons.MaxYCfg.Value
                             && MagiaEnergySummons.RateFor(0f) == 0f);
                // A burden registered under a summon id must be found by its "stwor:" prefix,
                // while an empty burden set must not match.
                var b = new EnergyBurdens();
                b.Set(MagiaEnergySummonRules.Id(1L, 2), 2f, GraceMode.Decay);
                bool prefix = b.HasPrefix("stwor:") && !new EnergyBurdens().HasPrefix("stwor:");
                bool ok = steps && keys && rate && prefix;
                if (!ok) sb.AppendLine("    502 stwory: reguły=" + steps + " (" + d526sx + ") klucze=" + keys + " stawka=" + rate + " prefiks=" + prefix);
                return ok;
            }

            internal bool cwe()
            {
                bool key = MagiaEnergySummons.UlvCfg != null
                        && (float)MagiaEnergySummons.UlvCfg.DefaultValue == 3f;
                // Ulv drains only when summon energy is on and the energy scope is at least 5.
                // Otherwise the live rate must be exactly 0.
                bool flow = MagiaEnergySummons.On && MagiaEnergy.Scope >= 5;
                float ulv = MagiaEnergySummons.UlvRate;
                bool rate = flow
                    ? ulv == MagiaEnergySummonRules.UlvRate(true, MagiaEnergySummons.UlvCfg.Value)
                    : ulv == 0f;
                bool rules = MagiaEnergySummonRules.UlvRate(true, 3f) == 3f
                          && MagiaEnergySummonRules.UlvRate(false, 3f) == 0f;
                // Summoning Ulv itself must reserve no energy.
                bool cost = RuneOfDanceMacabre.SummonTypes.Reserve(RuneOfDanceMacabre.SummonKind.Ulv) == 0f;
                bool ok = key && rate && rules && cost;
                if (!ok) sb.AppendLine("    503 Ulv: klucz=" + key + " stawka=" + rate
                    + " (" + ulv + ", przepływ=" + flow + ") reguły=" + rules + " cena=" + cost);
                return ok;
            }

            internal bool cwf()
            {
                string d526sw;
                bool rules = BindFlowRules.SelfTest(out d526sw);
                // Scope 4 of 5 is inactive and 5 of 5 is active.
                bool active = !BindFlowRules.Active(true, 4, 5)
                           && BindFlowRules.Active(true, 5, 5);
                // Firing on release needs the charge to reach the full value: 400 of 400 fires,
                // 399 does not.
                bool fire = BindFlowRules.FireOnRelease(400f, 400f)
                         && !BindFlowRules.FireOnRelease(399f, 400f);
                string bar = BindFlowRules.Bar(50f, 100f);
                // 50 of 100 must render as five filled and five empty cells out of ten, followed
                // by "50%".
                bool ok = rules && active && fire && bar == "[█████░░░░░] 50%";
                if (!ok) sb.AppendLine("       diag 0.40.306: SelfTest " + rules + " (" + d526sw
                    + "), zakres " + active + ", odpalenie " + fire + ", pasek \"" + bar + "\"");
                return ok;
            }

            internal bool cwg()
            {
                string d526sv;
                float before = MagiaEnergy.Burden;
                // True when the burden is switched off. In that state a hold attempt must fail and
                // the burden total must not move.
                bool wasOn = !MagiaEnergy.BurdenOn;
                bool probeOn = wasOn && MagiaEnergy.BurdenHold("smoke-forma", 50f);
                bool rules = MagiaEnergyBurdenRules.SelfTest(out d526sv);
                // Scopes 4 and 5 must pass through normalization unchanged and not be reported as
                // clamped.
                bool clamp = MagiaEnergyRules.NormalizeScope(4, out bool clamped4) == 4 && !clamped4
                          && MagiaEnergyRules.NormalizeScope(5, out bool clamped5) == 5 && !clamped5;
                // Vacuously true when burden is on, because the inertness probe only runs while it
                // is off.
                bool inert = !wasOn || (!probeOn && MagiaEnergy.Burden == before);
                // Defaults: burden enabled and a grace period of 5.
                bool keys = MagiaEnergy.BurdenCfg != null
                         && (bool)MagiaEnergy.BurdenCfg.DefaultValue
                         && MagiaEnergy.BurdenGraceCfg != null
                         && (float)MagiaEnergy.BurdenGraceCfg.DefaultValue == 5f;
                bool ok = rules && clamp && inert && keys;
                if (!ok) sb.AppendLine("       diag 0.40.276: SelfTest " + rules + " (" + d526sv
                    + "), zakres " + clamp + ", wyłączony klucz " + inert + ", klucze " + keys);
                return ok;
            }

            internal bool cwh()
            {
                string d526so, d526sp;
                // `MagiaGlyphRecognizer.SelfTest` must return 0, and the recognizer's Pertho
                // tolerance must equal the live config value.
                bool recognizer = MagiaGlyphPertho.Smoke(out d526so)
                               && MagiaGlyphRecognizer.SelfTest(out d526sp) == 0
                               && MagiaRuneDraw.PerthoTolerance != null
                               && MagiaGlyphRecognizer.PerthoTolerance
                                    == MagiaRuneDraw.PerthoTolerance.Value;
                // Only the Pertho smoke message is appended, followed by a space as a separator.
                if (!recognizer) sb.Append(d526so).Append(' ');
                return recognizer;
            }
        }

        // --- Eihwaz zwinny krok: reguły, klucze cfg i patche ---
        private sealed class lk
        {
            /// <summary>
            /// Self-test message from the light-step rules, readable by the caller after `cwi`.
            /// </summary>
            public string d595ls;

            internal bool cwi()
            {
                bool rules = EihwazLightStepRules.SelfTest(out d595ls);
                // Defaults are 60 s, a 150 s cap, 30 eitr and Y 20. The load key name must be
                // exact, the old carry key must appear in `OldKeys`, and `MagiaLmbExtras` must
                // have no static `CarryBuff`, public or not.
                bool keys = rules
                         && MagiaEihwazLightStep.SecondsCfg != null
                         && (float)MagiaEihwazLightStep.SecondsCfg.DefaultValue == 60f
                         && MagiaEihwazLightStep.MaxSecondsCfg != null
                         && (float)MagiaEihwazLightStep.MaxSecondsCfg.DefaultValue == 150f
                         && MagiaEihwazLightStep.EitrCfg != null
                         && (float)MagiaEihwazLightStep.EitrCfg.DefaultValue == 30f
                         && MagiaEihwazLightStep.YCfg != null
                         && (float)MagiaEihwazLightStep.YCfg.DefaultValue == 20f
                         && MagiaGrowLoad.EihwazCfg != null
                         && MagiaGrowLoad.EihwazCfg.Definition.Key
                                == "ObciazenieEihwazZwinnyKrokYnaSekundeV1"
                         && DrainListRules.Name("utrzymanie:eihwaz-zwinny-krok")
                                .Contains("zwinny krok")
                         && HasMethods(typeof(MagiaEihwazLightStep), new[] { "JumpPost", "RunPost" })
                         && HasMethods(typeof(MagiaLmbExtras), new[] { "LightStepCast" })
                         && Array.IndexOf(EihwazLightStepRules.OldKeys,
                                "ObciazenieEihwazUdzwigYnaPoziomV1") >= 0
                         && typeof(MagiaLmbExtras).GetMethod("CarryBuff",
                                System.Reflection.BindingFlags.Public |
                                System.Reflection.BindingFlags.Static |
                                System.Reflection.BindingFlags.NonPublic) == null;
                return keys;
            }
        }

        // --- Uruz: szał, klucze cfg i wycofany bonus staminy ---
        private sealed class ll
        {
            /// <summary>
            /// Self-test messages. `d530sz` is assigned only if the frenzy self-test passes first,
            /// because `&amp;&amp;` skips the second call.
            /// </summary>
            public string d595sz;
            public string d530sz;

            internal bool cwj()
            {
                bool rules = UruzFrenzyRules.SelfTest(out d595sz)
                          && UruzStaminaRules.SelfTest530(out d530sz);
                // Frenzy defaults are damage 5..20 and HP factor 0.5..2, the duration is 60 s, and
                // the drain list shows "Uruz – szał".
                bool keys = rules
                         && RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxDmgCfg != null
                         && (float)RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxDmgCfg.DefaultValue == 20f
                         && (float)RuneOfUruz.RuneOfUruzPlugin.FrenzyMinDmgCfg.DefaultValue == 5f
                         && (float)RuneOfUruz.RuneOfUruzPlugin.FrenzyMinHpCfg.DefaultValue == 0.5f
                         && (float)RuneOfUruz.RuneOfUruzPlugin.FrenzyMaxHpCfg.DefaultValue == 2f
                         && RuneOfUruz.RuneOfUruzPlugin.FrenzySeconds() == 60f
                         && DrainListRules.Name("uruz:szal") == "Uruz – szał";
                // Stary typ UruzStaminaBonus jest wycofany.
                bool retired = keys
                            && typeof(RuneOfUruz.RuneOfUruzPlugin).Assembly
                                   .GetType("RuneOfUruz.UruzStaminaBonus") == null;
                // Szał obsługuje UruzEffects.
                bool host = retired
                         && HasMethods(typeof(RuneOfUruz.UruzEffects),
                               new[] { "FrenzyAdd", "StartFrenzy", "FrenzyTick" });
                bool ok = host;
                return ok;
            }
        }

        /// <summary>Pełny tekst grimuaru.</summary>
        private sealed class lm
        {
            /// <summary>
            /// Holds the whole grimoire text after `cwk`. The method itself always returns true.
            /// </summary>
            public string bk;

            internal bool cwk()
            {
                bk = GrimuarUI.AllBookText();
                return true;
            }
        }

        private sealed class ln
        {
            /// <summary>
            /// Number of times `cwl` was invoked.
            /// </summary>
            public int hits;

            internal void cwl()
            {
                hits++;
            }
        }

        private sealed class lq
        {
            /// <summary>
            /// Last value passed to `cwm`. Earlier values are overwritten.
            /// </summary>
            public float got;

            internal void cwm(float v)
            {
                got = v;
            }
        }

        /// <summary>Kolejność wywołań z wyjątkiem w środku i zerowaniem wartości.</summary>
        private sealed class lw
        {
            /// <summary>
            /// If every handler runs despite the exception in `cwr` and sees the zeroing from
            /// `cws`, the sequence is "1234" for a positive input. An 'x' means `cwt` did not see
            /// the zeroed value.
            /// </summary>
            public StringBuilder seen;

            internal void cwq(ref float v)
            {
                // Writes '1' only for a positive starting value, so a zero or negative input
                // yields '0'.
                seen.Append(v > 0f ? '1' : '0');
            }

            internal void cwr(ref float v)
            {
                seen.Append('2');
                // Throws after recording itself, so the log shows whether later handlers still
                // run.
                throw new InvalidOperationException("test");
            }

            internal void cws(ref float v)
            {
                seen.Append('3');
                // Zeroes the shared value. `cwt` relies on this.
                v = 0f;
            }

            internal void cwt(ref float v)
            {
                seen.Append(v == 0f ? '4' : 'x');
            }
        }

        /// <summary>Kolejność wywołań bramek wejścia z wyjątkiem w środku.</summary>
        private sealed class ma
        {
            public StringBuilder order;

            /// <summary>
            /// Expected order "ABCD". Each later gate writes 'x' instead of its letter if it sees a
            /// flag that an earlier gate should have cleared.
            /// </summary>
            internal void cwu(Player p, ref bool a, ref bool ah, ref bool s, ref bool sh,
                ref bool b, ref bool bh, ref bool j)
            {
                order.Append('A');
                a = false;
            }

            internal void cwv(Player p, ref bool a, ref bool ah, ref bool s, ref bool sh,
                ref bool b, ref bool bh, ref bool j)
            {
                order.Append('B');
                // Records 'B' and then throws, to test that `cww` and `cwx` still run.
                throw new InvalidOperationException("test");
            }

            internal void cww(Player p, ref bool a, ref bool ah, ref bool s, ref bool sh,
                ref bool b, ref bool bh, ref bool j)
            {
                // Sees `a` already cleared by `cwu`. It then clears block and jump for `cwx` to
                // observe.
                order.Append(a ? 'x' : 'C');
                b = false;
                j = false;
            }

            internal void cwx(Player p, ref Vector3 md, ref bool a, ref bool ah, ref bool s,
                ref bool sh, ref bool b, ref bool bh, ref bool j, ref bool cr, ref bool rn,
                ref bool ar, ref bool dg)
            {
                order.Append(b ? 'x' : 'D');
                // Also zeroes the movement vector and clears the last flag.
                md = Vector3.zero;
                dg = false;
            }
        }

        private sealed partial class mc : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Enumerator state, set from the constructor argument.
            /// </summary>
            private int cxc;

            private object cxd;

            private li cxe;

            private System.Diagnostics.Stopwatch cxf;

            private int cxg;

            private float cxh;

            [DebuggerHidden]
            public mc(int a)
            {
                // Only the state is set here, and `Dispose` does nothing.
                cxc = a;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }
        }
    }
}

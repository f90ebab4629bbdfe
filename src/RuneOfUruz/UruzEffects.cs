/*
 * Runs the local player's Uruz status effect. It registers the effect and applies or refreshes it
 * from the player's own cast or from a sponsor. It ends the effect either at once or after a
 * three-second soft landing, and a per-frame Tick pays energy for weight carried above the
 * player's limit. Tick takes one branch per frame (no buff, soft landing, sponsored, below level
 * 4, or full carry). In the full-carry branch it sums the local and linked allies' excess weight,
 * charges it through one of several energy paths, and turns the resulting coverage into a
 * carry-weight addition and a smoothed speed multiplier. Static state shared across calls includes
 * the linked ally ids, a full-payment hysteresis flag, and a HUD text cache that limits rebuilds
 * to one per 0.2 s per display mode. Frenzy state lives on the SE_Uruz instance and is advanced
 * from Tick, with optional stamina flow and periodic health drain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using MagiaRuniczna;
using UnityEngine;



namespace RuneOfUruz
{
    /// <summary>
    /// Static only, so the link list, hysteresis flag and HUD cache are process-wide and describe
    /// the single local player that Tick serves.
    /// </summary>
    internal static class UruzEffects
    {
        /// <summary>
        /// Matches the name given to the effect in Register. Every lookup, addition and removal of
        /// the Uruz effect in this class goes through this hash.
        /// </summary>
        public static readonly int BuffHash = "SE_RuneOfUruz".GetStableHashCode();

        
        /// <summary>
        /// Player ids of allies whose excess weight the local caster carries. TryAddLink rejects
        /// ids already present, so entries are unique. The capacity of 2 is only an initial size;
        /// the real limit is LinkMax().
        /// </summary>
        private static readonly List<long> s_linkedPids = new List<long>(2);
        /// <summary>
        /// Exposes the live list itself, so readers see additions and removals immediately.
        /// </summary>
        public static IReadOnlyList<long> LinkedPids => s_linkedPids;

               private static Sprite s_icon;
        /// <summary>
        /// Hysteresis flag for the reservoir payment path in Tick. It is set true by a fully paid
        /// frame or by ApplyOrRefresh, and false by a frame with zero coverage. While it is false,
        /// full payment waits until the reservoir holds about two seconds of drain.
        /// </summary>
        private static bool s_wasFullySupporting;

               /// <summary>
               /// Index into s_hudIds from which slots are routed to MagiaLowStatusHud instead of
               /// MagiaHintHud. "Uruz.res" sits above it but is intercepted earlier, so reordering
               /// s_hudIds changes where each line is shown.
               /// </summary>
               private const int FirstLowSlot = 3;
        /// <summary>
        /// Breakpoints of a piecewise-linear coverage-to-speed curve paired index by index with
        /// s_coverageSpeed; both arrays must keep the same length.
        /// </summary>
        private static readonly float[] s_coverageX = { 0f, 0.25f, 0.50f, 0.75f, 1f };
        /// <summary>
        /// Speed multiplier at each coverage breakpoint. For example, coverage 0.6 lies 40% of the
        /// way from 0.5 to 0.75, giving 0.60 + 0.4 × 0.20 = 0.68.
        /// </summary>
        private static readonly float[] s_coverageSpeed = { 0.20f, 0.40f, 0.60f, 0.80f, 1.00f };
        /// <summary>
        /// Lines of the full (rune selected) view that ClearCentre removes when the compact
        /// low-status line takes over.
        /// </summary>
        private static readonly string[] s_centreIds =
        {
            "Uruz.hud", "Uruz.res", "Uruz.carry", "Uruz.warn",
        };

        /// <summary>
        /// Minimum unscaled time between HUD text rebuilds while the display mode stays the same.
        /// </summary>
        private const float HudRebuildSeconds = 0.2f;
        /// <summary>
        /// Slot order fixes the indices used in s_hudText and s_hudPrio, which are sized to match
        /// its six entries.
        /// </summary>
        private static readonly string[] s_hudIds =
        {
            "Uruz.hud", "Uruz.carry", "Uruz.warn", "Uruz.low", "Uruz.lowWarn", "Uruz.res",
        };
        /// <summary>
        /// Last text per slot, with null meaning cleared; throttled frames replay only non-null
        /// slots.
        /// </summary>
        private static readonly string[] s_hudText = new string[6];
        private static readonly float[] s_hudPrio = new float[6];
        /// <summary>
        /// Unscaled time after which the next HUD call rebuilds instead of replaying.
        /// </summary>
        private static float s_nextHudBuild;
        /// <summary>
        /// Display mode of the last rebuild. Callers use 1–4, so the reset value 0 forces a rebuild
        /// on the next call.
        /// </summary>
        private static int s_hudMode;

               /// <summary>
               /// Creates the SE_Uruz template and registers it through Jotunn, which must happen
               /// before AddStatusEffect(BuffHash) in ApplyOrRefresh can create an instance.
               /// </summary>
               public static void Register(Sprite icon)
        {
            s_icon = icon;

            var se = ScriptableObject.CreateInstance<SE_Uruz>();
            se.name = "SE_RuneOfUruz";
            se.m_name = "$se_runeofuruz";
            se.m_tooltip = "$se_runeofuruz_tooltip";
            se.m_icon = icon;
            // Default lifetime only. ApplyOrRefresh overwrites m_ttl on every new instance: 0 for
            // an own cast, or the sponsor's duration.
            se.m_ttl = 60f;
            se.m_hidden = false;   // widoczna ikona
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            RuneOfUruzPlugin.Log.LogInfo("SE Uruz zarejestrowane.");
        }

               /// <summary>
               /// True when any status effect with BuffHash is present, whatever its type. Unlike
               /// Get, it does not require SE_Uruz. A throwing lookup is logged and counts as
               /// absent.
               /// </summary>
               public static bool PlayerHasBuff(Player p)
        {
            if (p == null) return false;
            try
            {
                SEMan seMan = p.GetSEMan();
                return seMan != null && seMan.GetStatusEffect(BuffHash) != null;
            }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.L208", e); return false; }
        }

               /// <summary>
               /// Returns null when the player is null, the effect is missing or of another type,
               /// or the lookup throws. Most methods here treat null as "no Uruz".
               /// </summary>
               public static SE_Uruz Get(Player p)
        {
            if (p == null) return null;
            try { return p.GetSEMan()?.GetStatusEffect(BuffHash) as SE_Uruz; }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.L215", e); return null; }
        }

                        /// <summary>
                        /// A duration of zero or less marks an own cast; a positive duration marks
                        /// a sponsored Uruz that expires after that time. An existing instance is
                        /// updated in place, otherwise a new one is added and initialised. In both
                        /// cases the level is clamped and, on refresh, merged by MergeLevel. Any
                        /// refresh cancels a running soft landing and restores carry support.
                        /// </summary>
                        public static void ApplyOrRefresh(Player p, int level, float duration)
        {
            if (p == null) return;
            SEMan seMan = p.GetSEMan();
            if (seMan == null) return;

            bool incOwn = duration <= 0f;              // własne rzucenie ma czas 0, sponsorowane ma czas trwania
            int newLevel = RuneOfUruzPlugin.ClampLevel(level);
            var existing = seMan.GetStatusEffect(BuffHash) as SE_Uruz;
            // Captured before the branches below overwrite m_ownCast and m_runeLevel, because
            // MergeLevel needs the previous state.
            bool wasOwn = existing != null && existing.m_ownCast;
            int prevLevel = existing != null ? existing.m_runeLevel : 0;

            if (existing != null)
            {
                if (incOwn)
                {
                    // Ponowne własne rzucenie zachowuje wlew; wlew sprzed odsypki lub z cudzego Uruza zaczyna się od zera
                    if (!existing.m_ownCast || existing.m_softLanding)
                        existing.m_resPoured = 0f;
                    existing.m_ownCast = true;
                    existing.m_ttl = 0f;                // własne rzucenie: TTL 0
                }
                else if (!existing.m_ownCast)
                {
                    // Sponsorowany Uruz wygasa sam po czasie trwania
                    existing.m_ttl = duration;
                }
                // The clock restarts on every refresh. A sponsored refresh of an own-cast Uruz
                // leaves its TTL at 0 and only gets this reset.
                existing.ResetTime();
                // For example, an own level-4 Uruz refreshed by a sponsor at level 2 stays at 4. A
                // sponsored level-4 Uruz recast by the player at level 2 becomes 2, because it was
                // not own before.
                existing.m_runeLevel = MergeLevel(wasOwn, incOwn, prevLevel, newLevel);
                // PourCapEitr is read after the level merge, so the poured amount is trimmed to
                // the cap the instance reports for its new level.
                if (existing.m_resPoured > existing.PourCapEitr) existing.m_resPoured = existing.PourCapEitr;

                // Cancelling the landing and zeroing the countdown and the zero-coverage window
                // lets a refresh during a landing resume normal carrying on the next Tick.
                existing.m_softLanding = false;
                existing.m_softLandLeft = 0f;
                existing.m_carrySupport = true;
                existing.m_zeroCoverageFor = 0f;
            }
            else
            {
                // The effect is added and then fetched again, because fields can only be set on
                // the instance SEMan holds. If that instance is not an SE_Uruz, the fields stay
                // untouched.
                seMan.AddStatusEffect(BuffHash, resetTime: true);
                var fresh = seMan.GetStatusEffect(BuffHash) as SE_Uruz;
                if (fresh != null)
                {
                    fresh.m_ownCast = incOwn;
                    fresh.m_resPoured = 0f;
                    fresh.m_ttl = incOwn ? 0f : duration;
                    fresh.ResetTime();
                    fresh.m_runeLevel = newLevel;
                    // Starts at full coverage and full speed, so the first frames do not slow the
                    // player before any payment has run.
                    fresh.m_coverage = 1f;
                    fresh.m_speedMulTarget = 1f;
                    fresh.m_speedMulApplied = 1f;
                    fresh.m_carrySupport = true;
                    // Zero means no sponsor. SetSponsored and RefreshSponsored fill it in when a
                    // sponsor links.
                    fresh.m_sponsorPid = 0;
                }
            }

            // This lets the reservoir branch of Tick pay in full on the first frame instead of
            // first waiting for two seconds of stock.
            s_wasFullySupporting = true;  // nowy Uruz startuje z pełnym opłacaniem
        }

                               /// <summary>
                               /// Example: own level 3 recast at level 5 gives 5, and recast at
                               /// level 2 keeps 3.
                               /// </summary>
                               internal static int MergeLevel(bool wasOwn, bool own, int prevLevel, int newLevel)
        {
            if (wasOwn && !own) return prevLevel;         // sponsorowanie nie psuje mocy własnego Uruza
            if (wasOwn && own) return Mathf.Max(prevLevel, newLevel);   // ponowne rzucenie: wyższa moc, nigdy niższa
            return newLevel;                              // sponsorowany Uruz bierze cudzą moc dosłownie
        }

               /// <summary>
               /// Reports the end in the top-left message area rather than the centre.
               /// </summary>
               public static void RequestEndLocal(Player p)
        {
            EndUruz(p, "przytrzymano prawy przycisk myszy", center: false);
        }

                                        /// <summary>
                                        /// Ends Uruz in a fixed order. It reports the lost
                                        /// resistance while m_resPoured still holds it, then zeroes
                                        /// the pour and drops every link. A level-4+ Uruz that was
                                        /// adding carry weight enters the three-second soft
                                        /// landing; Tick removes the effect when it finishes.
                                        /// Otherwise the effect is removed at once. Setting
                                        /// m_softLanding before removal makes any further EndUruz
                                        /// on the same instance stop at the guard.
                                        /// </summary>
                                        public static void EndUruz(Player p, string reason, bool center)
        {
            var se = Get(p);
            if (p == null || se == null || se.m_softLanding) return;   // zejście już trwa; drugi koniec ucinałby mu ogon
            // Zanim wlew zniknie: komunikat mówi, ile odporności przepadło.
            float lost = se.TotalResistPct;
            // For example, 0.4% lost ends the message with a plain full stop, while 12.6% lost
            // adds "13%" through the {0:0} format.
            string txt = "Uruz zdjęta — " + reason
                         + (lost > 0.5f ? string.Format(". Utracono odporność {0:0}%.", lost) : ".");
            try { p.Message(center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, txt); }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.EndUruz#1", e); }
            se.m_resPoured = 0f;                                        // odporność z wlewów gaśnie razem z runą
            ClearAllLinks(p, "koniec Uruz");

            // Odsypka ciężaru tylko wtedy, gdy Uruz z mocą ostateczną dodawał udźwig.
            if (se.m_runeLevel >= 4 && se.m_addMaxCarryWeight > 0.01f)
            {
                BeginSoftLand(se);
                return;
            }

            se.m_softLanding = true;
            try { p.GetSEMan()?.RemoveStatusEffect(BuffHash, true); }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.EndUruz#2", e); }
        }

                                        /// <summary>
                                        /// Adds resistance from energy for an own, non-landing Uruz
                                        /// and returns the amount added this call. atCap reports
                                        /// that the room left under the cap is at most 0.001.
                                        /// noEitr reports that energy gave nothing. When
                                        /// MagiaEnergyUruzCost.On is set, the pour goes through its
                                        /// grant. Otherwise it goes through a reservoir check and
                                        /// Pay.
                                        /// </summary>
                                        public static float PourResistance(Player p, SE_Uruz se, float dt,
                                            out bool atCap, out bool noEitr)
        {
            atCap = false; noEitr = false;
            if (p == null || se == null || !se.m_ownCast || se.m_softLanding) return 0f;
            float cap = se.PourCapEitr;
            // A level drop can leave the pour above the current cap, so it is trimmed before the
            // room is measured.
            if (se.m_resPoured > cap) se.m_resPoured = cap;
            float room = cap - se.m_resPoured;
            if (room <= 0.001f) { atCap = true; return 0f; }

            // For example, a pour rate of 5 per second and dt 0.1 give 0.5, but with only 0.3 room
            // left the request is 0.3. Negative dt counts as zero.
            float want = Mathf.Min(RuneOfUruzPlugin.PourRateFor(se.m_runeLevel) * Mathf.Max(0f, dt), room);

            if (MagiaEnergyUruzCost.On)
            {
                // Gdy reguła mocy jest włączona, wlew biegnie przez dławik i tworzy odporności dokładnie tyle, ile reguła zaksięgowała.
                float grantU = want > 0.0001f ? MagiaEnergyUruzCost.PourGrant(want) : 0f;
                // The granted amount, not the request, is what gets poured and recorded, so a
                // partial grant yields partial resistance.
                if (grantU <= 0.0001f) { noEitr = true; MagiaEnergyUruzCost.Note("wlew w odporność: brak wolnego przepływu"); return 0f; }
                se.m_resPoured = Mathf.Min(cap, se.m_resPoured + grantU);
                try { MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, grantU); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.PourResistance#3", e); }
                return grantU;
            }

            // Reservoir path. Peek is divided by the rate to compare it with want. For example,
            // Peek 2 at rate 4 gives 0.5 available, which covers a want of 0.3. When Rate() is
            // zero or near zero, nothing is paid and the full want is poured.
            float rate = 1f;
            try { rate = Mathf.Max(0f, MagiaEnergy.Rate()); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.PourResistance#1", e); }
            if (rate > 0.0001f)
            {
                float avail = MagiaEnergy.Peek(p) / rate;   // eitr w jednostkach żetonów
                if (avail < want) want = Mathf.Max(0f, avail);   // klasyczny wlew zużywa to, co jest — nigdy nie schodzi poniżej zera
                if (want <= 0.0001f) { noEitr = true; return 0f; }
                MagiaEnergy.Pay(p, want, EnergyUse.Reserve);
            }

            se.m_resPoured = Mathf.Min(cap, se.m_resPoured + want);
            try { MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, want); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.PourResistance#2", e); }
            return want;
        }

               /// <summary>
               /// Clears links, every Uruz hint line and the low-status lines, then resets the HUD
               /// cache so the next HUD call rebuilds from scratch.
               /// </summary>
               public static void OnBuffStoppedLocal(Player p)
        {
            ClearAllLinks(p, "wygaśnięcie");   // link bez Uruza nie ma nad czym trzymać ciężaru
            try { MagiaHintHud.Clear("Uruz.hud"); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.OnBuffStoppedLocal#1", e); }
            try { MagiaHintHud.Clear("Uruz.warn"); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.OnBuffStoppedLocal#2", e); }
            try { MagiaHintHud.Clear("Uruz.link"); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.OnBuffStoppedLocal#3", e); }
            try { MagiaHintHud.Clear("Uruz.carry"); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.OnBuffStoppedLocal#4", e); }
            ClearLow();
            ResetHudCache();
        }

               /// <summary>
               /// Starts a three-second landing and sets the speed target to the zero-coverage
               /// value 0.20. Tick's landing branch counts m_softLandLeft down and removes the
               /// effect at zero.
               /// </summary>
               private static void BeginSoftLand(SE_Uruz se)
        {
            if (se == null) return;
            se.m_softLanding = true;
            se.m_softLandLeft = 3f;
            se.m_speedMulTarget = CoverageToSpeedMul(0f);
        }

                                        /// <summary>
                                        /// Returns inventory weight above the player's carry limit
                                        /// without Uruz's own addition, floored at zero. It returns
                                        /// 0 for a null player or when the inventory cannot be
                                        /// read.
                                        /// </summary>
                                        public static float ComputeExcess(Player p, SE_Uruz selfSe)
        {
            if (p == null) return 0f;
            float invWeight = 0f;
            try { invWeight = p.GetInventory().GetTotalWeight(); }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.L342", e); return 0f; }   // bez odczytu stanu nie ma nadmiaru do wyliczenia

            float rate = 1f;
            try { rate = Mathf.Max(0.01f, Game.m_carryWeightRate); }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.ComputeExcess#1", e); }   // ustawienie świata brak → neutralny przelicznik

            // Własny dodatek Uruza podnosi udźwig, więc nadmiar liczy się od udźwigu bez tego dodatku,
            // a ciężar zawsze bieżąco z GetTotalWeight().
            float selfAdd = selfSe != null ? selfSe.m_addMaxCarryWeight : 0f;
            // ApplyCarryAdd divides by the same rate, so multiplying here undoes it. Example:
            // weight 350, max 330 including an addition of 30.5 at rate 1, gives a base of 299.5
            // and an excess of 50.5. Without removing the addition, it would hide the very excess
            // it was sized from.
            float baseMax = p.GetMaxCarryWeight() - selfAdd * rate;
            // The 1-unit floor keeps the base positive when modifiers push the maximum very low.
            if (baseMax < 1f) baseMax = 1f;
            return Mathf.Max(0f, invWeight - baseMax);
        }

               /// <summary>
               /// Clamps coverage to 0..1 and returns 0.20 for no coverage. Otherwise it
               /// interpolates the table segment that contains the value, forcing the last segment
               /// when the loop reaches it. Examples: 0 gives 0.20, 0.25 gives 0.40, 0.6 gives
               /// 0.68, and 1 gives 1.00.
               /// </summary>
               public static float CoverageToSpeedMul(float coverage01)
        {
            float c = Mathf.Clamp01(coverage01);
            if (c <= 0.0001f) return 0.20f;
            for (int i = 0; i < s_coverageX.Length - 1; i++)
            {
                if (c <= s_coverageX[i + 1] || i == s_coverageX.Length - 2)
                {
                    float f = (c - s_coverageX[i]) / Mathf.Max(0.0001f, s_coverageX[i + 1] - s_coverageX[i]);
                    return Mathf.Lerp(s_coverageSpeed[i], s_coverageSpeed[i + 1], Mathf.Clamp01(f));
                }
            }
            return 1f;
        }

               /// <summary>
               /// Returns the landing text during a soft landing. Otherwise it returns the short
               /// resistance line from MagiaUruzHudRules, with the poured amount shown no higher
               /// than the cap.
               /// </summary>
               internal static string ResistLine(SE_Uruz se)
        {
            var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
            if (se.m_softLanding) return "Uruz: wygasa — ciężar osiada";
            float cap = se.PourCapEitr;
            var st = MagiaRuniczna.MagiaUruzHudRules.Short(se.TotalResistPct,
                                                      Mathf.Min(se.m_resPoured, cap), cap);
            return st;
        }
               /// <summary>
               /// True when RuneCaster reports any equipped rune. A throwing check returns true, so
               /// the HUD falls back to the full view.
               /// </summary>
               internal static bool IsUruzSelected(Player p)
        {
            try { return RuneCaster.GetEquippedRune(p) != null; }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.L718", e); return true; }
        }

               /// <summary>
               /// Linear search over six ids. Ids not in the table return -1, are not cached, and
               /// are routed to MagiaHintHud, since -1 is below FirstLowSlot.
               /// </summary>
               private static int HudSlot(string id)
        {
            for (int i = 0; i < s_hudIds.Length; i++) if (s_hudIds[i] == id) return i;
            return -1;
        }

               /// <summary>
               /// Caches text and priority for throttled replay, then routes the line: "Uruz.res"
               /// goes to MagiaUruzHud, slots from FirstLowSlot up go to the low-status HUD, and
               /// the rest go to the hint HUD.
               /// </summary>
               private static void HudSet(string id, string text, float priority)
        {
            int i = HudSlot(id);
            if (i >= 0) { s_hudText[i] = text; s_hudPrio[i] = priority; }
            var main = id == "Uruz.res";
            if (main) { MagiaUruzHud.Set(text); return; }
            if (i >= FirstLowSlot) MagiaLowStatusHud.Set(id, text, priority, false);
            else MagiaHintHud.Set(id, text, priority);
        }

               /// <summary>
               /// Mirrors HudSet's routing, so a line is cleared on the same HUD that showed it.
               /// Nulling the slot keeps throttled frames from bringing it back.
               /// </summary>
               private static void HudClear(string id)
        {
            int i = HudSlot(id);
            if (i >= 0) s_hudText[i] = null;
            var main = id == "Uruz.res";
            if (main) { MagiaUruzHud.Clear(); return; }
            if (i >= FirstLowSlot) MagiaLowStatusHud.Clear(id);
            else MagiaHintHud.Clear(id);
        }

               /// <summary>
               /// Returns true within 0.2 s of the last rebuild when the mode is unchanged, after
               /// re-setting every cached line and ticking both HUDs. Otherwise it records the
               /// mode, schedules the next rebuild and returns false so the caller rebuilds.
               /// Example: a mode-1 rebuild at t = 10.00 is replayed at 10.05 and rebuilt at 10.20,
               /// while a switch to mode 2 at 10.07 rebuilds at once.
               /// </summary>
               private static bool HudThrottled(int mode)
        {
            float now = Time.unscaledTime;
            if (mode == s_hudMode && now < s_nextHudBuild)
            {
                for (int i = 0; i < s_hudIds.Length; i++)   // podtrzymanie widoczności bez przebudowy
                {
                    if (s_hudText[i] == null) continue;
                    if (s_hudIds[i] == "Uruz.res") MagiaUruzHud.Set(s_hudText[i]);
                    else if (i >= FirstLowSlot) MagiaLowStatusHud.Set(s_hudIds[i], s_hudText[i], s_hudPrio[i], false);
                    else MagiaHintHud.Set(s_hudIds[i], s_hudText[i], s_hudPrio[i]);
                }
                MagiaLowStatusHud.Tick();
                MagiaHintHud.Tick();
                return true;
            }
            s_hudMode = mode;
            s_nextHudBuild = now + HudRebuildSeconds;
            // The cache is wiped before a rebuild, so only lines the caller sets again in this
            // rebuild are replayed on later frames.
            for (int i = 0; i < s_hudText.Length; i++) s_hudText[i] = null;
            return false;
        }

               /// <summary>
               /// Mode 0 is never passed by a caller, so the next HUD call always rebuilds.
               /// </summary>
               private static void ResetHudCache()
        {
            s_hudMode = 0;
            for (int i = 0; i < s_hudText.Length; i++) s_hudText[i] = null;
        }

               /// <summary>
               /// Each id is cleared in its own try, so a failure on one line still clears the
               /// others.
               /// </summary>
               private static void ClearCentre()
        {
            for (int i = 0; i < s_centreIds.Length; i++)
                try { HudClear(s_centreIds[i]); }
                catch (Exception e) { MagiaLog.Site("UruzCarryEffect.ClearCentre#1", e); }
        }

               internal static void ClearLow()
        {
            try { HudClear("Uruz.low"); HudClear("Uruz.lowWarn"); }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.ClearLow#1", e); }
        }

               /// <summary>
               /// Compact view used when no rune is selected. It builds one line from the current
               /// state (landing, frenzy, might, shared carry or carry cost) and adds a warning
               /// line. For an unsponsored Uruz, the warning is either a countdown during zero
               /// coverage or, in the classic energy mode, a low-eitr notice. Finally it removes
               /// the full-view lines.
               /// </summary>
               private static void UpdateLow(Player p, SE_Uruz se, float drainPerSec, bool partial)
        {
            var pl = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
            string baseLine;
            if (se.m_ownCast && se.m_softLanding)
                baseLine = "Uruz: wygasa — ciężar osiada";
            else if (se.m_ownCast)
            {
                if (se.FrenzyActive)
                    baseLine = string.Format(pl, "Uruz: Szał +{0}% · {1} · PPM – koniec", UruzFrenzyRules.Pct(FrenzyDmg(se)), UruzStaminaRules.Clock(se.FrenzyLeft));
                else if (se.IsMightActive)
                    baseLine = "Uruz: +5% obrażeń";
                else
                    baseLine = "Uruz";
                // A sponsor link takes precedence, so the carry speed and cost figures appear only
                // for an unsponsored level-4+ Uruz that is draining.
                if (se.m_sponsorPid != 0)
                    baseLine += se.m_carrySupport ? " · Wspólny ciężar" : " · Wspólny ciężar bez wsparcia";
                else if (se.m_runeLevel >= 4 && se.m_lastExcess > 0.01f && drainPerSec > 0.05f)
                {
                    // Under partial coverage the line shows the applied speed, for example 0.68 as
                    // "68%". Otherwise it shows the drain per second with the unit that matches
                    // the energy mode.
                    baseLine += partial && se.m_coverage < 0.999f
                        ? string.Format(pl, " · ciężar: prędkość {0:0}%", se.m_speedMulApplied * 100f)
                        : string.Format(pl, MagiaEnergyUruz.On ? " · ciężar: {0:0.#} Y na sekundę" : " · ciężar: {0:0.#} eitru na sekundę", drainPerSec);
                }
            }
            else
                baseLine = se.m_carrySupport ? "Uruz: Wspólny ciężar" : "Uruz: Wspólny ciężar bez wsparcia";

            HudSet("Uruz.low", "<color=#E8C86A>" + baseLine + "</color>", 40f);

            // Po 3 sekundach braku pokrycia Uruz gaśnie, więc ostrzeżenie pokazuje odliczanie
            string hint = null;
            if (se.m_sponsorPid == 0 && se.m_zeroCoverageFor > 0.01f && drainPerSec > 0.05f)
            {
                // Counts down the three-second grace before Uruz ends. After 1.2 s without
                // coverage it shows 2.8 s.
                float left = Mathf.Max(0f, 3f - se.m_zeroCoverageFor);
                hint = string.Format(pl, MagiaEnergyUruz.On ? "<color=#FF8A6A>Uruz: brak przepływu na ciężar — zgaśnie za {0:0.#} s</color>" : "<color=#FF8A6A>Uruz: brak eitru na ciężar — zgaśnie za {0:0.#} s</color>", left);
            }
            else if (se.m_sponsorPid == 0 && drainPerSec > 0.05f && !MagiaEnergyUruz.On)
            {
                float rate = 1f;
                try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); }
                catch (Exception e) { MagiaLog.Site("UruzCarryEffect.UpdateLow#1", e); }   // ustawienie świata brak → neutralny przelicznik
                // Warns when the reservoir holds less than five seconds of drain. For example, a
                // drain of 2 per second at rate 1.5 warns below 15.
                if (MagiaEnergy.Peek(p) < drainPerSec * 5f * rate)
                    hint = "<color=#E8A84A>Uruz: mało eitru na ciężar</color>";
            }

            if (hint != null) HudSet("Uruz.lowWarn", hint, 41f);
            else HudClear("Uruz.lowWarn");

            // The full view's lines would otherwise stay on screen next to the compact line.
            ClearCentre();
            MagiaLowStatusHud.Tick();
            MagiaHintHud.Tick();
        }

               /// <summary>
               /// Mode 1 is the full view with a rune selected; mode 2 switches to UpdateLow. The
               /// full view shows a carry line only at level 4+ with excess, plus either a
               /// zero-coverage countdown or, in the classic mode, a low-energy warning. The
               /// countdown has priority 34 and the low-energy warning 35.
               /// </summary>
               private static void UpdateHud(Player p, SE_Uruz se, float ownExcess, float drainPerSec, bool partial)
        {
            bool sel = IsUruzSelected(p);
            if (HudThrottled(sel ? 1 : 2)) return;   // bez przebudowy w każdej klatce
            if (!sel) { try { UpdateLow(p, se, drainPerSec, partial); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.UpdateHud#1", e); } return; }
            // Leaving the compact view clears its lines before the full lines are set.
            ClearLow();
            MagiaLowStatusHud.Tick();
            try
            {
                var pl = CultureInfo.GetCultureInfo("pl-PL");   // nadmiar i zużycie w jednej linii
                string info = null;
                if (se.m_runeLevel >= 4 && se.m_lastExcess > 0.01f)
                {
                    if (partial && se.m_coverage < 0.999f)
                    {
                        // Example: coverage 0.374 and applied speed 0.748 show as 37% and 75%.
                        int cov = Mathf.RoundToInt(se.m_coverage * 100f);
                        int spd = Mathf.RoundToInt(se.m_speedMulApplied * 100f);
                        info = string.Format("Uruz: podtrzymanie ciężaru {0}% · prędkość {1}%", cov, spd);
                    }
                    else
                    {
                        info = string.Format(pl, MagiaEnergyUruz.On ? "Uruz: ciężar ponad udźwig +{0:0.#} · {1:0.#} Y na sekundę" : "Uruz: ciężar ponad udźwig +{0:0.#} · {1:0.#} eitru na sekundę", se.m_lastExcess, drainPerSec);
                        if (se.m_eihwazBond) info += " · Więź z Eihwaz (30% taniej)";
                        if (se.m_linkedCount > 0) info += string.Format(pl, " · połączeni sojusznicy: {0}", se.m_linkedCount);
                    }
                }

                // Only "Uruz.carry" and "Uruz.warn" carry text in this view, so the other
                // full-view lines are cleared on every rebuild.
                HudClear("Uruz.res");
                HudClear("Uruz.hud");
                if (info != null) HudSet("Uruz.carry", "<color=#E8C86A>" + info + "</color>", 41f);
                else HudClear("Uruz.carry");

                float rate = 1f;
                try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); }
                catch (Exception e) { MagiaLog.Site("UruzCarryEffect.UpdateHud#2", e); }   // ustawienie świata brak → neutralny przelicznik
                float have = MagiaEnergy.Peek(p);
                if (se.m_zeroCoverageFor > 0.01f && drainPerSec > 0.05f)
                {
                    float left = Mathf.Max(0f, 3f - se.m_zeroCoverageFor);
                    HudSet("Uruz.warn", string.Format(pl, MagiaEnergyUruz.On ? "<color=#FF8A6A>Uruz: brak przepływu na ciężar ponad udźwig — Uruz zgaśnie za {0:0.#} s</color>" : "<color=#FF8A6A>Uruz: brak eitru na ciężar ponad udźwig — Uruz zgaśnie za {0:0.#} s</color>", left), 34f);
                }
                else if (!MagiaEnergyUruz.On && drainPerSec > 0.05f && have < drainPerSec * 5f * rate)
                {
                    HudSet("Uruz.warn", "<color=#E8A84A>Uruz: mało eitru na noszenie ciężaru ponad udźwig</color>", 35f);
                }
                else HudClear("Uruz.warn");

                MagiaHintHud.Tick();
            }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.HudSet#1", e); }
        }

               /// <summary>
               /// Uses modes 3 and 4, distinct from UpdateHud's, so moving between the sponsored
               /// and own branches of Tick forces an immediate rebuild. An own-cast Uruz puts the
               /// text on "Uruz.carry" at priority 41; a purely sponsored one uses "Uruz.hud" at
               /// 40.
               /// </summary>
               private static void UpdateHudSponsored(Player p, SE_Uruz se)
        {
            bool sel = IsUruzSelected(p);
            if (HudThrottled(sel ? 3 : 4)) return;
            if (!sel) { try { UpdateLow(p, se, 0f, false); } catch (Exception e) { MagiaLog.Site("UruzCarryEffect.UpdateHudSponsored#1", e); } return; }
            ClearLow();
            MagiaLowStatusHud.Tick();
            try
            {
                string info = se.m_carrySupport
                    ? "Uruz: Wspólny ciężar — sojusznik niesie twój nadmiar ciężaru"
                    : "Uruz: Wspólny ciężar — brak wsparcia";
                HudClear("Uruz.res");
                HudSet(se.m_ownCast ? "Uruz.carry" : "Uruz.hud", "<color=#E8C86A>" + info + "</color>",
                       se.m_ownCast ? 41f : 40f);
                MagiaHintHud.Tick();
            }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.UpdateHudSponsored#2", e); }
        }

                        /// <summary>
                        /// Applies only to the local player and a nonzero sponsor. If there is no
                        /// Uruz, or only a sponsored one that is landing, it creates a level-1
                        /// sponsored Uruz for 30 s and links it. Otherwise it records the sponsor
                        /// only when none is set, so the first sponsor is kept, and restarts the
                        /// clock of a sponsored Uruz.
                        /// </summary>
                        internal static void RefreshSponsored(Player target, long sponsorPid)
        {
            if (target == null || target != Player.m_localPlayer || sponsorPid == 0) return;
            var se = Get(target);
            if (se == null || (!se.m_ownCast && se.m_softLanding))
            {
                ApplyOrRefresh(target, 1, 30f);
                SetSponsored(target, sponsorPid, linked: true);
                return;
            }
            if (se.m_sponsorPid == 0) se.m_sponsorPid = sponsorPid;
            if (!se.m_ownCast) se.ResetTime();  // sponsorowany Uruz odnawia się przy każdym odświeżeniu
        }

               /// <summary>
               /// When linking, it ensures an Uruz exists, records the sponsor and extends a
               /// sponsored Uruz to at least 15 s; a fresh one made here keeps its 30 s. When
               /// unlinking, it clears the sponsor and starts a soft landing only for a Uruz the
               /// player did not cast.
               /// </summary>
               public static void SetSponsored(Player target, long sponsorPid, bool linked)
        {
            if (target == null || target != Player.m_localPlayer) return;
            var se = Get(target);
            if (linked)
            {
                if (se == null)
                {
                    ApplyOrRefresh(target, 1, 30f);
                    se = Get(target);
                }
                if (se != null)
                {
                    se.m_sponsorPid = sponsorPid;
                    if (!se.m_ownCast) { se.m_ttl = Mathf.Max(se.m_ttl, 15f); se.ResetTime(); }
                }
            }
            else if (se != null)
            {
                se.m_sponsorPid = 0;
                if (se.m_ownCast) return;     // własny Uruz nie odsypuje nadmiaru, ma własny ciężar
                BeginSoftLand(se);
            }
        }

               /// <summary>
               /// Returns false, with no message, unless all of these hold: the players differ, the
               /// caster has Uruz at level 4 or more, the ally is not yet linked, the list is below
               /// LinkMax(), and the ally is within LinkRange() + 0.5 m. For example, a range of 10
               /// allows linking up to 10.5 m. The id is stored before the offer is sent.
               /// </summary>
               public static bool TryAddLink(Player mage, Player ally)
        {
            if (mage == null || ally == null || mage == ally) return false;
            var se = Get(mage);
            if (se == null || se.m_runeLevel < 4) return false;   // link wymaga mocy ostatecznej
            long pid = ally.GetPlayerID();
            if (s_linkedPids.Contains(pid)) return false;
            if (s_linkedPids.Count >= RuneOfUruzPlugin.LinkMax()) return false;
            if (Vector3.Distance(mage.transform.position, ally.transform.position) > RuneOfUruzPlugin.LinkRange() + 0.5f) return false;   // dystans za duży już przy stawianiu
            s_linkedPids.Add(pid);
            UruzSync.SendLinkOfferAccept(mage, ally, true);
            return true;
        }

               /// <summary>
               /// Removing an id that is absent does nothing to the list, but the unlink is still
               /// sent and the message still shown.
               /// </summary>
               public static void RemoveLink(Player mage, long allyPid, string reason)
        {
            s_linkedPids.Remove(allyPid);
            UruzSync.SendUnlink(mage, allyPid);
            try
            {
                if (mage != null) mage.Message(MessageHud.MessageType.TopLeft, "Uruz: zerwano Wspólny ciężar (" + reason + ")");
            }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.RemoveLink#1", e); }   // RPC rozesłane powyżej i tak zerwie link u sojusznika
        }

               /// <summary>
               /// The list is emptied before any unlink is sent, so LinkedPids is already empty
               /// while the sends run.
               /// </summary>
               public static void ClearAllLinks(Player mage, string reason)
        {
            if (s_linkedPids.Count == 0) return;
            var copy = new List<long>(s_linkedPids);
            s_linkedPids.Clear();
            for (int i = 0; i < copy.Count; i++)
                UruzSync.SendUnlink(mage, copy[i]);
        }

               /// <summary>
               /// Walks backwards because RemoveAt and RemoveLink shift later entries. With range
               /// 10, links are made up to 10.5 m and pruned beyond 10.75 m, leaving a 0.25 m band
               /// where an ally at the edge does not flicker in and out.
               /// </summary>
               private static void PruneLinksOutOfRange(Player mage)
        {
            if (s_linkedPids.Count == 0) return;
            float maxD = RuneOfUruzPlugin.LinkRange();
            for (int i = s_linkedPids.Count - 1; i >= 0; i--)
            {
                var ally = FindPlayerByPid(s_linkedPids[i]);
                if (ally == null) { s_linkedPids.RemoveAt(i); continue; }   // wyszedł z gry — usunięcie bez komunikatu
                if (Vector3.Distance(mage.transform.position, ally.transform.position) > maxD + 0.75f)
                    RemoveLink(mage, s_linkedPids[i], "poza zasięgiem");   // +0,75 m luzu ponad próg przy stawianiu
            }
        }

               /// <summary>
               /// Linear scan of GetAllPlayers(). Returns null when no player matches or the scan
               /// throws.
               /// </summary>
               public static Player FindPlayerByPid(long pid)
        {
            try
            {
                var all = Player.GetAllPlayers();
                if (all == null) return null;
                for (int i = 0; i < all.Count; i++)
                {
                    var pl = all[i];
                    if (pl != null && pl.GetPlayerID() == pid) return pl;
                }
            }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.FindPlayerByPid#1", e); }
            return null;
        }

               /// <summary>
               /// Prefers the camera position and forward direction over the player's eye and look
               /// direction, so aiming follows the view. Candidates must be alive, other than the
               /// source, between 0.4 m and maxDist away, and within 18° of the aim. The lowest
               /// angle + 0.15 × distance wins. For example, 5° at 20 m scores 8 and beats 9° at 4
               /// m, which scores 9.6.
               /// </summary>
               public static Player FindAimPlayer(Player from, float maxDist)
        {
            if (from == null) return null;
            try
            {
                Vector3 eye = from.GetEyePoint();
                Vector3 look = from.GetLookDir();
                try
                {
                    if (GameCamera.instance != null)
                    {
                        eye = GameCamera.instance.transform.position;
                        look = GameCamera.instance.transform.forward;
                    }
                }
                catch (Exception e) { MagiaLog.Site("UruzCarryEffect.FindAimPlayer#1", e); }

                Player best = null;
                float bestScore = 999f;
                var all = Player.GetAllPlayers();
                if (all == null) return null;
                for (int i = 0; i < all.Count; i++)
                {
                    var pl = all[i];
                    if (pl == null || pl == from) continue;
                    if (pl.IsDead()) continue;
                    Vector3 to = pl.GetCenterPoint() - eye;
                    float d = to.magnitude;
                    if (d > maxDist || d < 0.4f) continue;
                    float ang = Vector3.Angle(look, to);
                    if (ang > 18f) continue;
                    float score = ang + d * 0.15f;
                    if (score < bestScore) { bestScore = score; best = pl; }
                }
                return best;
            }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.L692", e); return null; }
        }

               /// <summary>
               /// Publishes this player's excess without their own Uruz addition. A caster reads
               /// this value through ExcessOfOther.
               /// </summary>
               public static void PublishLocalExcessForPeers(Player p)
        {
            var se = Get(p);
            float ex = ComputeExcess(p, se);
            UruzSync.PublishExcess(p, ex);
        }

               /// <summary>
               /// The telekinetic effort tick runs for any caller before the local-player check.
               /// Then the aura is synced and exactly one branch runs: no Uruz, soft landing,
               /// sponsored, no level-4 own cast, or full carry. Every branch that keeps the effect
               /// ends by updating the HUD.
               /// </summary>
               public static void Tick(Player p)
        {
            try { TickTkThrowEffort(); }
            catch (Exception e) { MagiaLog.Site("UruzEffects.TickTkThrowEffort", e); }
            if (p == null || p != Player.m_localPlayer) return;

            var se = Get(p);
            // The aura shows only for an own cast that is not landing.
            UruzAura.Sync(p, se != null && se.m_ownCast && !se.m_softLanding);

            // Uruz zdjęty albo minął: przepływ puszcza natychmiast
            if (se == null)
            {
                // Releases any energy flow and frenzy hold and clears every Uruz HUD line, so
                // nothing lingers after the effect is gone.
                MagiaEnergyUruz.Release();
                FrenzyRelease();
                try
                {
                    MagiaHintHud.Clear("Uruz.hud");
                    MagiaHintHud.Clear("Uruz.warn");
                    MagiaHintHud.Clear("Uruz.link");
                    MagiaHintHud.Clear("Uruz.carry");
                }
                catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#1", e); }
                ClearLow();
                ResetHudCache();
                return;
            }

            float dt = Time.deltaTime;
            // A zero, negative or long frame counts as 0.02 s. For example, a 0.8 s hitch adds
            // 0.02 s to the zero-coverage timer instead of nearly ending Uruz.
            if (dt <= 0f || dt > 0.5f) dt = 0.02f;

            // Frenzy runs before the branches, so it keeps ticking during landing and sponsored
            // states.
            FrenzyTick(p, se);

            MagiaEnergyUruzCost.BankTick(2f);
            // The carry addition drops at once while the speed falls toward 0.20 with the slow
            // three-second time constant. After three seconds the effect is removed and links are
            // cleared.
            if (se.m_softLanding)
            {
                MagiaEnergyUruz.Release();
                se.m_softLandLeft -= dt;
                se.m_carrySupport = false;
                se.m_addMaxCarryWeight = 0f;
                se.m_speedMulTarget = CoverageToSpeedMul(0f);
                SmoothSpeed(se, dt, rising: false);
                UpdateHud(p, se, 0f, 0f, partial: true);
                if (se.m_softLandLeft <= 0f)
                {
                    try { p.GetSEMan()?.RemoveStatusEffect(BuffHash, true); }
                    catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#2", e); }
                    ClearAllLinks(p, "osiadanie");
                }
                return;
            }

            // 3 s bez sygnału sponsora: własny Uruz znowu dźwiga sam
            if (se.m_sponsorPid != 0 && se.m_ownCast && UruzSync.SponsorSignalLostFor(3f))
            {
                // Clearing the sponsor lets this same frame fall through to the own-cast branches
                // below.
                se.m_sponsorPid = 0;
                se.m_zeroCoverageFor = 0f;
            }

            // Sponsored branch. The local player pays nothing: support comes from UruzSync, the
            // carry addition covers only the player's own excess, and coverage is either 1 or 0.
            if (se.m_sponsorPid != 0)
            {
                MagiaEnergyUruz.Release();
                bool supporting = UruzSync.IsSponsoredSupportActive(p, se.m_sponsorPid);
                se.m_carrySupport = supporting;
                float ownExcess = ComputeExcess(p, se);
                ApplyCarryAdd(p, se, ownExcess, supporting);
                se.m_coverage = supporting ? 1f : 0f;
                se.m_speedMulTarget = supporting ? 1f : CoverageToSpeedMul(0f);
                if (!supporting)
                {
                    // Okno bez wsparcia: 3,0 s
                    se.m_zeroCoverageFor += dt;
                    if (se.m_zeroCoverageFor >= 3f) se.m_carrySupport = false;
                }
                else
                {
                    se.m_zeroCoverageFor = 0f;
                }
                SmoothSpeed(se, dt, supporting);
                // Drain and link figures are zeroed so the HUD does not show costs this player is
                // not paying.
                se.m_lastExcess = ownExcess;
                se.m_lastDrainPerSec = 0f;
                se.m_eihwazBond = false;
                se.m_linkedCount = 0;
                UpdateHudSponsored(p, se);
                return;
            }

            // Bez mocy ostatecznej dodatek udźwigu i połączenia znikają natychmiast
            if (!se.m_ownCast || se.m_runeLevel < 4)
            {
                // Covers an unsponsored Uruz the player did not cast, and an own cast below level
                // 4. Carry state returns to neutral, the speed returns to full with the fast time
                // constant, and any links are dropped.
                se.m_addMaxCarryWeight = 0f;
                se.m_carrySupport = false;
                se.m_coverage = 1f;
                se.m_lastExcess = 0f;
                se.m_lastDrainPerSec = 0f;
                se.m_linkedCount = 0;
                se.m_eihwazBond = false;
                se.m_zeroCoverageFor = 0f;
                se.m_speedMulTarget = 1f;   // poziom 1–3 Uruza nie zwalnia
                SmoothSpeed(se, dt, rising: true);
                if (s_linkedPids.Count > 0) ClearAllLinks(p, "Uruz bez mocy ostatecznej");
                // Time is recorded here and in the full-carry branch, not while landing or
                // sponsored.
                try { MagiaRuneStats.AddSpec(MagiaRuneId.Uruz, dt); } catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#3", e); }
                UpdateHud(p, se, 0f, 0f, false);
                return;
            }

            // Full-carry branch: the caster pays for their own excess plus the published excess of
            // each linked ally still found.
            float ownXs = ComputeExcess(p, se);
            float othersXs = 0f;
            int linkedCount = 0;
            // Pruning first keeps allies who moved out of range from being charged this frame.
            PruneLinksOutOfRange(p);
            for (int i = 0; i < s_linkedPids.Count; i++)
            {
                var ally = FindPlayerByPid(s_linkedPids[i]);
                if (ally == null) continue;   // chwilowo niewidoczny nie gubi połączenia
                float ex = ExcessOfOther(ally);
                othersXs += ex;
                linkedCount++;
            }

            se.m_linkedCount = linkedCount;
            float totalHeld = ownXs + othersXs;
            se.m_lastExcess = totalHeld;

            bool eihwaz = MagiaSynergy.PlayerHasActiveEihwaz(p) && MagiaSynergy.UruzEihwazEnabled();
            se.m_eihwazBond = eihwaz;
            float drainMul = eihwaz ? MagiaSynergy.UruzEihwazDrainMultiplier() : 1f;
            // Example: 50 units held, 0.04 drain per unit and an Eihwaz multiplier of 0.7 give 1.4
            // per second. When MagiaEnergyUruz is on, YPerSec replaces this figure.
            float drainPerSec = totalHeld * RuneOfUruzPlugin.DrainPerExcess() * drainMul;
            bool energyOn = MagiaEnergyUruz.On;
            if (energyOn) drainPerSec = MagiaEnergyUruz.YPerSec(totalHeld, drainMul);
            se.m_lastDrainPerSec = drainPerSec;

            float rate = 1f;
            try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); }
            catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#4", e); }   // ustawienie świata brak → neutralny przelicznik
            // Example: 1.4 per second at dt 0.02 is 0.028 this frame. At rate 1.5 the reservoir
            // must hold 0.042.
            float drainThisFrame = drainPerSec * dt;
            bool satFlow = MagiaEnergy.SatStreamUruzOn;
            float reservoirNeed = drainThisFrame * rate;
            float peek = 0f;
            try { peek = MagiaEnergy.Peek(p); }
            catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#5", e); }
            float avail = 1f;
            const float stockSeconds = 2f;

            // Payment paths are tried in order: the MagiaEnergyUruz hold, the satellite stream
            // grant, no drain, negligible need, a reservoir that covers the frame, and finally a
            // shortfall. Each sets coverage avail in 0..1 and advances or resets the zero-coverage
            // timer.
            if (energyOn)
            {
                if (drainPerSec > 0.0001f)
                {
                    // Hold reports starvation as a yes or no, so coverage in this mode is either
                    // full or none.
                    bool starved = MagiaEnergyUruz.Hold(drainPerSec, totalHeld);
                    avail = starved ? 0f : 1f;
                    if (starved) { se.m_zeroCoverageFor += dt; s_wasFullySupporting = false; }
                    else { se.m_zeroCoverageFor = 0f; s_wasFullySupporting = true; }
                }
                else
                {
                    // Bez nadmiaru nie ma drenażu: przepływ wraca
                    MagiaEnergyUruz.Release();
                    avail = 1f;
                    se.m_zeroCoverageFor = 0f;
                }
            }
            else if (satFlow && drainPerSec > 0.0001f && drainThisFrame > 0.0001f)
            {
                float streamCost = MagiaEnergy.SatStreamCost(drainThisFrame);
                float granted = MagiaEnergy.FlowGrant("strumien:Uruz", streamCost);
                // Coverage is the granted fraction. For example, a cost of 0.05 granted 0.02 gives
                // 0.4. Any nonzero grant resets the zero-coverage timer.
                avail = Mathf.Clamp01(granted / streamCost);
                if (avail > 0.0001f)
                {
                    if (granted > 0.0001f)
                    {
                        try { MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, granted); }
                        catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#9", e); }
                    }
                    se.m_zeroCoverageFor = 0f;
                    s_wasFullySupporting = true;
                }
                else
                {
                    se.m_zeroCoverageFor += dt;
                    s_wasFullySupporting = false;
                }
            }
            else if (drainPerSec <= 0.0001f)
            {
                avail = 1f;
                se.m_zeroCoverageFor = 0f;
            }
            else if (reservoirNeed <= 0.0001f)
            {
                // A need this small is treated as paid without charging, and the timer is left
                // unchanged.
                avail = 1f;
            }
            else if (peek >= reservoirNeed - 0.001f)
            {
                // Po niedoborze pełne opłacanie wraca dopiero, gdy zapas wystarcza na kilka sekund
                float nominalWant = drainPerSec * stockSeconds * rate;
                // Hysteresis: after any shortfall, full payment resumes only once the reservoir
                // holds about 2 s of drain. For example, drain 4/s at rate 1.5 needs a peek of at
                // least 12. Below that, only this frame's drain is paid and full support is not yet
                // restored, so the stock can rebuild. This
                // keeps coverage from flickering between full and empty on a barely refilling
                // pool.
                bool transient = !s_wasFullySupporting && peek < nominalWant - 0.01f;
                if (transient)
                {
                    // Because this branch requires peek ≥ reservoirNeed, avail normally clamps to
                    // 1 here. The transient path pays at most one frame of drain, so regeneration
                    // above the drain rebuilds the stock.
                    avail = Mathf.Clamp01(peek / Mathf.Max(0.0001f, reservoirNeed));
                    // At most this frame's drain is charged, and no more than the reservoir holds.
                    float covFlow = Mathf.Min(peek / rate, drainThisFrame);
                    if (covFlow > 0.0001f)
                    {
                        MagiaEnergy.Pay(p, covFlow, EnergyUse.Reserve);
                        try { MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, covFlow); }
                        catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#6", e); }
                    }
                }
                else
                {
                    // Full payment of this frame's drain restores the flag, so later frames pay in
                    // full without waiting for stock.
                    MagiaEnergy.Pay(p, drainThisFrame, EnergyUse.Reserve);
                    try { MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, drainThisFrame); }
                    catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#7", e); }
                    avail = 1f;
                    s_wasFullySupporting = true;
                }
                // Pełne pokrycie zeruje okno braku
                if (avail >= 0.999f) se.m_zeroCoverageFor = 0f;
            }
            else
            {
                // Za mało eitru: pobieramy ile jest i nie schodzimy poniżej zera
                float covFlow = peek / rate;
                // Example: Peek 0.021 at rate 1.5 gives 0.014 against a need of 0.028, so coverage
                // is 0.5. Any partial payment resets the timer; only frames with zero coverage
                // accumulate toward the three seconds.
                if (covFlow > 0.0001f)
                {
                    MagiaEnergy.Pay(p, covFlow, EnergyUse.Reserve);
                    try { MagiaRuneStats.AddEitr(MagiaRuneId.Uruz, covFlow); }
                    catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#8", e); }
                }
                avail = Mathf.Clamp01(covFlow / Mathf.Max(0.0001f, drainThisFrame));
                if (avail <= 0.0001f)
                {
                    se.m_zeroCoverageFor += dt;
                    s_wasFullySupporting = false;
                }
                else
                {
                    se.m_zeroCoverageFor = 0f;
                }
            }

            // The coverage of this frame drives the carry decision, the broadcast to allies and
            // the speed target below.
            se.m_coverage = avail;
            // Uruz gaśnie dopiero po 3 s zerowego pokrycia
            bool energyShortfall = avail <= 0.0001f && se.m_zeroCoverageFor >= 3f;
            // During the three-second grace, support continues even at zero coverage, so the carry
            // addition is kept until the timer runs out.
            bool stillSupport = !energyShortfall && (avail > 0.0001f || se.m_zeroCoverageFor < 3f);
            // Uruz is ended only when it is actually holding weight. With nothing held, zero
            // coverage keeps the effect without support.
            if (energyShortfall && totalHeld > 0.01f)
            {
                EndUruz(p, "zabrakło eitru na noszenie ciężaru ponad udźwig", center: true);
                return;
            }
            se.m_carrySupport = stillSupport;
            // The addition covers only the caster's own excess; linked allies learn of support
            // through the broadcast that follows.
            ApplyCarryAdd(p, se, ownXs, stillSupport);
            // The flag expression is true exactly when stillSupport is, since stillSupport already
            // requires coverage above 0.0001 or a timer under 3 s.
            UruzSync.BroadcastSponsorState(p, s_linkedPids, stillSupport && avail > 0.0001f || (stillSupport && se.m_zeroCoverageFor < 3f), avail);
            se.m_speedMulTarget = CoverageToSpeedMul(avail);
            // Choosing the time constant by direction means speed recovers in about 1 s and falls
            // in about 3 s.
            bool rising = se.m_speedMulTarget > se.m_speedMulApplied + 0.01f;
            SmoothSpeed(se, dt, rising);

            try { MagiaRuneStats.AddSpec(MagiaRuneId.Uruz, dt); } catch (Exception e) { MagiaLog.Site("RuneOfUruz/UruzCarryEffect.Tick#9", e); }
            // Coverage below 0.999 switches the HUD to the coverage and speed view.
            UpdateHud(p, se, ownXs, drainPerSec, avail < 0.999f);
        }

                        /// <summary>
                        /// Sets the addition to excess / rate + 0.5, or to zero without support or
                        /// with excess of 0.01 or less. Example: excess 40 at rate 2 gives 20.5.
                        /// The extra half unit keeps the player just under the limit.
                        /// </summary>
                        private static void ApplyCarryAdd(Player p, SE_Uruz se, float excess, bool support)
        {
            if (!support || excess <= 0.01f)
            {
                se.m_addMaxCarryWeight = 0f;
                return;
            }
            float rate = 1f;
            try { rate = Mathf.Max(0.01f, Game.m_carryWeightRate); }
            catch (Exception e) { MagiaLog.Site("UruzCarryEffect.ApplyCarryAdd#1", e); }
            se.m_addMaxCarryWeight = excess / rate + 0.5f;
        }

               /// <summary>
               /// Exponential approach toward the target. With dt 0.02 and tau 1, f is about
               /// 0.0198, so a gap from 0.2 to 1.0 closes by about 0.016 in that frame and by about
               /// 63% after one tau.
               /// </summary>
               private static void SmoothSpeed(SE_Uruz se, float dt, bool rising)
        {
            // w górę 1 s, w dół 3 s
            float tau = rising ? 1f : 3f;
            float f = 1f - Mathf.Exp(-dt / Mathf.Max(0.05f, tau));
            se.m_speedMulApplied = Mathf.Lerp(se.m_speedMulApplied, se.m_speedMulTarget, f);
        }

               /// <summary>
               /// A published value of zero or more is used as is; a negative reading falls back to
               /// computing the ally's excess locally.
               /// </summary>
               private static float ExcessOfOther(Player ally)
        {
            if (ally == null) return 0f;
            float pub = UruzSync.ReadPublishedExcess(ally);
            if (pub >= 0f) return pub;
            var se = Get(ally);
            return ComputeExcess(ally, se);
        }

               /// <summary>
               /// Frenzy damage bonus from the stored strength fraction and the plugin's limits, or
               /// 0 without the effect.
               /// </summary>
               internal static float FrenzyDmg(SE_Uruz se)
        {
            if (se == null) return 0f;
            return UruzFrenzyRules.DmgAdd(se.m_frenzyFrac, RuneOfUruzPlugin.FrenzyMinDmg(), RuneOfUruzPlugin.FrenzyMaxDmg());
        }

               /// <summary>
               /// Health fraction for the frenzy drain from the stored strength fraction and the
               /// plugin's limits, or 0 without the effect.
               /// </summary>
               internal static float FrenzyHp(SE_Uruz se)
        {
            if (se == null) return 0f;
            return UruzFrenzyRules.HpFrac(se.m_frenzyFrac, RuneOfUruzPlugin.FrenzyMinHp(), RuneOfUruzPlugin.FrenzyMaxHp());
        }

               /// <summary>
               /// Returns the push-rule carry value for the current frenzy state, counting each
               /// call with a positive result in SatCarryFrames. Returns 0 without Uruz or when the
               /// calculation throws.
               /// </summary>
               internal static float SatCarry(Player p)
        {
            try
            {
                var se = p != null ? Get(p) : null;
                float v = se != null ? UruzPushRules.SatCarry(se.FrenzyActive, se.m_frenzyFrac, RuneOfUruzPlugin.SatCarryFrom(), RuneOfUruzPlugin.SatCarry()) : 0f;
                if (v > 0f) SatCarryFrames++;
                return v;
            }
            catch (Exception e) { MagiaLog.Site("UruzEffects.SatCarry", e); return 0f; }
        }

        /// <summary>
        /// A separate status effect that acts as the visible marker of frenzy. The actual frenzy
        /// state lives on the SE_Uruz instance.
        /// </summary>
        internal static readonly int FrenzyHash = "MagiaUruzSzal".GetStableHashCode();
        /// <summary>
        /// True while this class holds a stamina flow for frenzy, so FrenzyRelease releases only a
        /// hold it took.
        /// </summary>
        private static bool s_frenzyLoad;
        /// <summary>
        /// Counters incremented in StartFrenzy, FrenzyAdd and FrenzyTick; nothing in this class
        /// reads or resets them.
        /// </summary>
        internal static int FrenzyCasts, FrenzyHits, FrenzyDrains;
        internal static int SatCarryFrames;

               /// <summary>
               /// Registers the marker as a plain SE_Stats with a name, tooltip and 60 s default
               /// lifetime; StartFrenzy sets the lifetime for each cast.
               /// </summary>
               internal static void RegisterFrenzy()
        {
            try
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "MagiaUruzSzal";
                se.m_name = "Uruz – Szał";
                se.m_tooltip = "Więcej obrażeń bronią (bez łuków, kusz i magii); zdrowie powoli ucieka, ale nie spada poniżej 5.";
                se.m_ttl = 60f;
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
            }
            catch (Exception e) { MagiaLog.Site("UruzEffects.RegisterFrenzy", e); }
        }

               /// <summary>
               /// Gives bonus damage for a weapon only while the local player's frenzy is active
               /// and UruzFrenzyRules.Counts accepts its ranged or magic type. Each qualifying call
               /// counts as a hit. Exceptions return 0.
               /// </summary>
               internal static float FrenzyAdd(ItemDrop.ItemData w)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || w == null || w.m_shared == null) return 0f;
                var se = Get(p);
                if (se == null || !se.FrenzyActive) return 0f;
                var st = w.m_shared.m_skillType;
                bool magic = st == Skills.SkillType.ElementalMagic || st == Skills.SkillType.BloodMagic;
                bool missile = st == Skills.SkillType.Bows || st == Skills.SkillType.Crossbows;
                if (!UruzFrenzyRules.Counts(missile, magic)) return 0f;
                FrenzyHits++;
                return FrenzyDmg(se);
            }
            catch (Exception e) { MagiaLog.Site("UruzEffects.FrenzyAdd", e); return 0f; }
        }

                        /// <summary>
                        /// Returns whether frenzy was already active. A recast renews the strength
                        /// and end time but keeps the health-drain schedule, while a first start
                        /// delays the first drain by two seconds. The marker effect is added with
                        /// the same duration.
                        /// </summary>
                        internal static bool StartFrenzy(Player p, float sat)
        {
            var se = Get(p);
            if (se == null) return false;
            bool was = se.FrenzyActive;
            float dur = RuneOfUruzPlugin.FrenzySeconds();
            se.m_frenzyOn = true;
            se.m_frenzyFrac = UruzFrenzyRules.Frac(sat);
            se.m_frenzyUntil = Time.time + dur;
            if (!was)
                se.m_frenzyNext = Time.time + 2f;
            se.m_frenzyLoaded = MagiaEnergyUruzStamina.Loaded;
            FrenzyCasts++;
            try
            {
                var snap = p.GetSEMan()?.AddStatusEffect(FrenzyHash, true);
                if (snap != null) { snap.m_ttl = dur; snap.ResetTime(); }
            }
            catch (Exception e) { MagiaLog.Site("UruzEffects.StartFrenzy", e); }
            return was;
        }

               /// <summary>
               /// Runs in a fixed order. Frenzy off releases any hold; past its end time it
               /// switches off. When stamina loading is on, the hold is renewed and a starved hold
               /// ends frenzy. Every two seconds of game time, health is drained.
               /// </summary>
               private static void FrenzyTick(Player p, SE_Uruz se)
        {
            if (!se.m_frenzyOn) { FrenzyRelease(); return; }
            if (Time.time >= se.m_frenzyUntil) { FrenzyOff(p, se, "Uruz: Szał minął"); return; }

            bool loaded = MagiaEnergyUruzStamina.Loaded;
            se.m_frenzyLoaded = loaded;
            if (loaded)
            {
                s_frenzyLoad = true;
                if (MagiaEnergyUruzStamina.Hold(UruzFrenzyRules.Load(se.m_frenzyFrac)))
                { FrenzyOff(p, se, "Uruz: brak przepływu – Szał wygasł"); return; }
            }
            else FrenzyRelease();

            if (Time.time < se.m_frenzyNext) return;
            se.m_frenzyNext = Time.time + 2f;
            // The amount comes from the current health, maximum health and frenzy health fraction;
            // a result of zero or less drains nothing.
            float drain = UruzFrenzyRules.Drain(p.GetHealth(), p.GetMaxHealth(), FrenzyHp(se));
            if (drain > 0f) { p.UseHealth(drain); FrenzyDrains++; }
        }

               /// <summary>
               /// Clears the frenzy fields, releases the stamina hold and removes the marker. A
               /// null message skips the notice.
               /// </summary>
               private static void FrenzyOff(Player p, SE_Uruz se, string msg)
        {
            se.m_frenzyOn = false;
            se.m_frenzyFrac = 0f;
            se.m_frenzyUntil = 0f;
            FrenzyRelease();
            try { p.GetSEMan()?.RemoveStatusEffect(FrenzyHash, true); }
            catch (Exception e) { MagiaLog.Site("UruzEffects.FrenzyOff#se", e); }
            if (msg != null) { try { p.Message(MessageHud.MessageType.TopLeft, msg); } catch (Exception e) { MagiaLog.Site("UruzEffects.FrenzyOff", e); } }
        }

               /// <summary>
               /// Returns true only when an active frenzy was ended.
               /// </summary>
               internal static bool EndFrenzyLocal(Player p, string msg = "Uruz: Szał przerwany")
        {
            try
            {
                var se = p != null ? Get(p) : null;
                if (se == null || !se.FrenzyActive) return false;
                FrenzyOff(p, se, msg);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("UruzEffects.EndFrenzyLocal", e); return false; }
        }

               /// <summary>
               /// Removes the marker only when the local player no longer has Uruz, then releases
               /// the stamina hold if this class took one. FrenzyTick calls this every frame while
               /// frenzy is off, and the flag keeps it from releasing repeatedly.
               /// </summary>
               internal static void FrenzyRelease()
        {
            try
            {
                var me = Player.m_localPlayer;
                if (me != null && Get(me) == null)
                    me.GetSEMan()?.RemoveStatusEffect(FrenzyHash, true);
            }
            catch (Exception e) { MagiaLog.Site("UruzEffects.FrenzyRelease#se", e); }
            if (!s_frenzyLoad) return;
            s_frenzyLoad = false;
            MagiaEnergyUruzStamina.Release();
        }

               /// <summary>
               /// Starts the telekinetic throw effort; its per-frame counterpart runs at the start
               /// of Tick.
               /// </summary>
               internal static void BeginTkThrowEffort() { MagiaEnergyUruzTkEffort.Begin(); }

               internal static void TickTkThrowEffort() { MagiaEnergyUruzTkEffort.Tick(); }   // wołane raz na klatkę z Tick
    }
}

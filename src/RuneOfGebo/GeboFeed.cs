// RUNA GEBO — KRĄG DAWCY.
// Dawca (z ręki lub ze słupa) zasila runy w swoim kręgu: Kenaz, Fehu, Jeran,
// Healing, Tiwaz, Thurisaz, Laguz, Dagaz, Ingwaz, a także Othalę, amulety
// i stacje run. Każda runa ma własne pole `Poured`, które podnosi się o wolumen
// oddany, a nie zeruje.
using System;
using System.Collections.Generic;
using System.Linq;
using RuneOfKenaz;
using RuneOfFehu;
using RuneOfJeran;
using RuneOfHealing;
using RuneOfTiwaz;
using RuneOfThurisaz;
using RuneOfDagaz;
using RuneOfIngwaz;
using RuneOfLaguz;
using UnityEngine;
using BepInEx.Configuration;
using MagiaRuniczna;
using RuneOfShelter;

namespace RuneOfGebo
{
    /// <summary>
    /// Static helpers that move Gebo eitr from a giver into runes, amulets and rune stations. A
    /// hand-held GeboZone tops up the least filled rune near it every half second. A pillar spreads
    /// a budget over every rune within a radius. Amulets fill runes up to their caps, and stations
    /// draw from whichever source is nearest. All state is static and shared: the per-giver tick
    /// schedule, a one-rescue-per-frame marker, the amulet dry and quiet flags, and the log
    /// throttles.
    /// </summary>
    internal static class GeboFeed
    {
        /// <summary>
        /// AmuletGift uses this as the charge rate per second, so with dt 0.5 at most 1.5 units
        /// move per call.
        /// </summary>
        internal const float AmuletPerSec = 3f;                                          // amulet ładuje się 3 j./s
        /// <summary>
        /// Keyed by the giver's instance ID. The value is the earliest Time.time at which TickDue
        /// lets that giver feed again.
        /// </summary>
        static readonly Dictionary<int, float> s_next = new Dictionary<int, float>();   // dawca -> czas next (co 0.5 s)
        /// <summary>
        /// Frame number and position of the last successful rescue. Rescue refuses a second rescue
        /// in the same frame within 0.5 m, which is a squared distance of 0.25.
        /// </summary>
        static int s_rescuedFrame = -1; static Vector3 s_rescuedPos;                    // jedno ratowanie na klatke
        /// <summary>
        /// Set only while AmuletRoom(Vector3, ...) runs, so that AmuletFeed works out how much it
        /// would give without calling set or RequestExtend.
        /// </summary>
        static bool s_amuletDry;                                                         // tylko licz, nic nie zapisuj
        /// <summary>
        /// While set, AmuletFeed skips the Gebo stats increment. Both AmuletRoom and
        /// AmuletFeedQuiet set it and clear it again in their finally blocks.
        /// </summary>
        static bool s_amuletQuiet;                                                       // bez statystyki Gebo
        /// <summary>
        /// Tops up a nearly empty rune from the best giver at pos and returns the new poured value.
        /// For example, poured 0.5 with cap 2 and a giver holding 10 gives 2 and returns 2.5. The
        /// giver pays through TakeReal in supply mode, or otherwise by lowering its own Poured.
        /// </summary>
        internal static float Rescue(Vector3 pos, float poured)
        {
            // Above roughly one unit there is nothing to rescue, so the value comes back unchanged
            // before any lookup.
            if (poured > 1.01f) return poured; // jest w czym gmerac - hot path, zero alokacji
            if (s_rescuedFrame == Time.frameCount && (s_rescuedPos - pos).sqrMagnitude < 0.25f) return poured; // <50 cm: te sama runa juz zratowana w tej klatce
            GeboZone giver = GeboZone.BestGiver(pos);
            if (giver == null) return poured;
            // The default cap of 2 stays in force if RescueCap throws.
            float cap = 2f;
            try { cap = MagiaBeltFG.RescueCap(giver); } catch (Exception e) { MagiaLog.Site("GeboFeed.RescuePas", e); }
            // In supply mode the giver's credit counts as available; otherwise only its stored
            // Poured does.
            float much = Mathf.Min(cap, giver.Poured + (MagiaGeboSupply.On ? giver.Credit : 0f));
            // Rescues under 0.05 are not worth doing, so poured is returned unchanged.
            if (much < 0.05f) return poured;
            if (MagiaGeboSupply.On)
            {
                // TakeReal may hand back less than was asked. The rescue uses the amount it
                // returned, and a result of zero or less aborts without changing anything.
                much = giver.TakeReal(much);
                if (much <= 0f) return poured;
            }
            else giver.AddPoured(-much); // dawca płaci z własnego magazynu
            // The marker is recorded only after the giver has paid, so a failed attempt does not
            // block another rescue in this frame.
            s_rescuedFrame = Time.frameCount; s_rescuedPos = pos;
            try { MagiaRuneStats.AddSpec2(MagiaRuneId.Gebo, 1f); }
            catch (Exception e) { MagiaLog.Site("GeboFeed.Rescue#1", e); }
            return poured + much;
        }

        // Dawca zasila co 0.5 s; słownik czyszczony, gdy urośnie ponad 64 wpisy.
        internal static bool TickDue(int giverKey, float now)
        {
            float next;
            // A giver that has a schedule entry and is not yet due returns false without touching
            // the dictionary.
            if (s_next.TryGetValue(giverKey, out next) && now < next) return false;
            // Clearing drops every giver's schedule, so each giver may feed once straight away.
            // The clear happens before the insert, so the current key survives it.
            if (s_next.Count > 64) s_next.Clear();
            // Example: a giver that feeds at now = 10 is next due at 10.5.
            s_next[giverKey] = now + 0.5f;
            return true;
        }

        internal static bool TargetAllowed(bool valid, bool owner)
        {
            return valid;
        }

        // Dawca z ręki: co tyk oddaje porcję najmniej wypełnionej runie w swoim kręgu.
        internal static void Steady(GeboZone giver)
        {
            // Logs why a placed giver is idle. These are exactly the level-below-4 and
            // stock-below-0.2 cases that the next line rejects.
            if (giver != null && giver.IsGiver && (giver.Level < 4 || giver.Poured < 0.2f)) ShelterWatchIdle(giver);
            if (giver == null || !giver.IsGiver || giver.Level < 4 || giver.Poured < 0.2f) return;
            if (!TickDue(giver.GetInstanceID(), Time.time)) return;
            // Sets the threshold below which a rune counts as hungry. The V2 setting wins, then
            // the older setting, and otherwise 40.
            float line = RuneOfGeboPlugin.FeedBelowV2 != null ? RuneOfGeboPlugin.FeedBelowV2.Value
                : RuneOfGeboPlugin.FeedBelow != null ? RuneOfGeboPlugin.FeedBelow.Value : 40f;
            float perSec = RuneOfGeboPlugin.FeedPerSec != null ? RuneOfGeboPlugin.FeedPerSec.Value : 2f;
            // GiverBoost may raise both values through ref. If it throws, the configured values
            // remain.
            try { MagiaBeltFG.GiverBoost(giver, ref line, ref perSec); } catch (Exception e) { MagiaLog.Site("GeboFeed.GiverPas", e); }
            // The portion is half a second of flow, capped by what the giver holds. For example,
            // perSec 2 gives a portion of 1, or 0.3 if only 0.3 is stored.
            float portion = Mathf.Min(perSec * 0.5f, giver.Poured);
            if (portion < 0.05f) return;
            ShelterWatch(giver, line);
            // Lowest picks a single target. cap is the line, or the Othala-specific line when a
            // shelter wins.
            if (!Lowest(giver, line, out float poured, out Action<float> write, out float cap)) return;
            float room = Mathf.Max(0f, cap - poured);
            float give = Mathf.Min(portion, room);
            if (give < 0.05f) return;
            if (MagiaGeboSupply.On)
            {
                // In supply mode the giver pays through TakeReal and only the amount it returns is
                // written; otherwise Poured drops by give.
                give = giver.TakeReal(give);
                if (give <= 0f) return;
            }
            else giver.SetPoured(giver.Poured - give);
            // write receives the target's new absolute value. For an Othala that value is turned
            // into extra seconds rather than stored.
            write(poured + give);
            try { MagiaRuneStats.AddSpec2(MagiaRuneId.Gebo, 1f); }
            catch (Exception e) { MagiaLog.Site("GeboFeed.Steady#1", e); }
        }

        // Słup: szybko do 60, potem powoli do 100, wyżej nic.
        internal static float PillarGift(float have, float dt)
        {
            // Below 60 the fill rate is 20 per second, capped at reaching 60. For example, have 55
            // with dt 0.5 gives min(5, 10) = 5.
            if (have < 60f) return Mathf.Min(60f - have, 20f * dt);
            // Between 60 and 100 the fill rate is 3 per second, capped at reaching 100. For
            // example, have 98 with dt 1 gives min(2, 3) = 2.
            if (have < 100f) return Mathf.Min(100f - have, 3f * dt);
            return 0f;
        }

        /// <summary>
        /// Used by Feed and FeedCap. A rune needs a valid network view with a ZDO and must not be
        /// pillar-anchored.
        /// </summary>
        internal static bool PillarTargetAllowed(bool valid, bool pillarAnchored)
        {
            return valid && !pillarAnchored;
        }

        // Słup zasila po kolei wszystkie runy w promieniu; zwraca ile oddał.
        internal static float PillarFeed(Vector3 at, float radius, float budget, float dt)
        {
            // Budgets at or below 0.01 return 0 with no scan and no stats increment.
            if (budget <= 0.01f) return 0f;
            float left = budget;
            float r2 = radius * radius;
            // The order is fixed. Each list takes what it wants from left before the next is
            // visited, so later kinds only get what earlier kinds leave. Offset 0 walks each list
            // from its start.
            Feed(at, r2, dt, FireZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, 0);
            Feed(at, r2, dt, WorkZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, 0);
            Feed(at, r2, dt, GrowthZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, 0);
            Feed(at, r2, dt, HealZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, 0);
            Feed(at, r2, dt, SealZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, 0);
            Feed(at, r2, dt, PressureWall.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, 0);
            // These three kinds expose only Poured and AddPoured, so the absolute target value is
            // turned into a delta.
            Feed(at, r2, dt, LaguzZone.All, (z) => z.Poured, (z, v) => z.AddPoured(v - z.Poured), ref left, 0);
            Feed(at, r2, dt, DagazZone.All, (z) => z.Poured, (z, v) => z.AddPoured(v - z.Poured), ref left, 0);
            Feed(at, r2, dt, IngwazZone.All, (z) => z.Poured, (z, v) => z.AddPoured(v - z.Poured), ref left, 0);
            // The Othala comes last and gets whatever budget remains.
            FeedShelter(at, r2, dt, ref left);
            float given = budget - left;
            if (given > 0.01f)
            {
                try { MagiaRuneStats.AddSpec2(MagiaRuneId.Gebo, 1f); }
                catch (Exception e) { MagiaLog.Site("GeboFeed.PillarFeed#1", e); }
            }
            // The amount actually given is budget minus what is left.
            return given;
        }

        private static float s_watchAt = -99f;
        private static int s_watchN = 0;
        private static float s_shelterDiagAt = -99f;
        private static int s_shelterDiagN = 0;

        /// <summary>
        /// Shared gate for both watch logs: at least 10 s since the last log and fewer than 40 in
        /// total. s_watchN only ever grows in this class, so after 40 lines these logs stop.
        /// </summary>
        private static bool WatchDue()
        {
            return Time.time - s_watchAt >= 10f && s_watchN < 40;
        }

        private static string GiverText(GeboZone g)
        {
            return "postawiony, magazyn " + g.Poured.ToString("0.0") + ", zasięg " + g.Radius.ToString("0.0") + " m";
        }

        // Dawca sam nie zasila Othali — mówimy, dlaczego.
        private static void ShelterWatchIdle(GeboZone giver)
        {
            // The try keeps a logging failure from reaching Steady.
            try
            {
                // Nothing is logged while no Othala exists, and the throttle is not used up in
                // that case.
                if (!WatchDue() || RuneOfShelter.ShelterZone.s_all == null || RuneOfShelter.ShelterZone.s_all.Count == 0) return;
                s_watchAt = Time.time; s_watchN++;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.285: Gebo dawca (" + GiverText(giver)
                    + ") nie zasila: " + (giver.Level < 4
                        ? "poziom poniżej 4 (dawca zasila od poziomu 4)"
                        : "magazyn pusty (poniżej 0,2)")
                    + ", Othal w świecie " + RuneOfShelter.ShelterZone.s_all.Count + " (" + s_watchN + "/40)");
            }
            catch (Exception e) { MagiaLog.Site("GeboFeed.ShelterWatchIdle", e); }
        }

        // Co 10 s (najwyżej 40 razy) opisuje w logu najbliższą Othalę i decyzję dawcy.
        private static void ShelterWatch(GeboZone giver, float line)
        {
            try
            {
                if (!WatchDue()) return;
                List<RuneOfShelter.ShelterZone> list = RuneOfShelter.ShelterZone.s_all;
                if (list == null || list.Count == 0) return;
                // Looks for the nearest Othala by horizontal distance, since y is zeroed below.
                RuneOfShelter.ShelterZone best = null; float bd = float.MaxValue;
                for (int i = 0; i < list.Count; i++)
                {
                    RuneOfShelter.ShelterZone o = list[i];
                    if (o == null) continue;
                    Vector3 dd = ((Component)o).transform.position - ((Component)giver).transform.position; dd.y = 0f;
                    if (dd.sqrMagnitude < bd) { bd = dd.sqrMagnitude; best = o; }
                }
                if (best == null) return;
                // The throttle is used up only once a nearest Othala has been found.
                s_watchAt = Time.time; s_watchN++;
                // ZNetView tylko do diagnozy
                ShelterEligible(best, out ZNetView nv);
                bool valid = nv != null && nv.IsValid() && nv.GetZDO() != null;
                // bd is a squared horizontal distance, so it is compared with the squared radius.
                bool inGiving = bd <= giver.Radius * giver.Radius;
                float full = ShelterFull(best.Level);
                float dur = best.DurationSeconds;
                // Have converts the remaining seconds into an eitr equivalent on the scale of
                // full.
                float have = GeboShelterFeedRules.Have(best.RemainingSeconds, dur, full);
                float need = GeboShelterFeedRules.Line(line, full);
                // Takes the inputs that ShelterEligible and ConsiderShelter work from, with the
                // same floor of 1 that ConsiderShelter passes to Better.
                string decision = GeboShelterFeedRules.Decide(ShelterOn, best.IsActive, best.IsDispelling, valid,
                    valid && CircleLifetime.IsPillarAnchored(nv.GetZDO()), inGiving, have, need, 1f);
                string who = valid && nv.IsOwner() ? "własna" : "cudza (RPC do właściciela)";
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.285: Gebo dawca (" + GiverText(giver) + ") "
                    + (inGiving ? "widzi Othalę w zasięgu" : "najbliższa Othala jest poza zasięgiem")
                    + " (" + who + ", poziom " + best.Level + ", odl. " + Mathf.Sqrt(bd).ToString("0.0")
                    + " m): czas " + best.RemainingSeconds.ToString("0.0") + " z " + dur.ToString("0")
                    + " s, równoważnik " + have.ToString("0.0") + " z " + full.ToString("0")
                    + " eitru, próg " + need.ToString("0") + ", decyzja: " + decision
                    + ", klucz ZasilanieOthalaV1 = " + (ShelterOn ? "włączony" : "wyłączony")
                    + ", Othal w świecie " + list.Count + " (" + s_watchN + "/40)");
            }
            catch (Exception e) { MagiaLog.Site("GeboFeed.ShelterWatch", e); }
        }

        // Dowód w logu po zasileniu Othali — test czyta jeden wiersz.
        private static void ShelterDiag(GeboZone giver, RuneOfShelter.ShelterZone z, float eitr, float sec, float dur, float full)
        {
            try
            {
                // This throttle is independent of WatchDue and is shared by hand-giver and pillar
                // calls.
                if (Time.time - s_shelterDiagAt < 10f || s_shelterDiagN >= 40) return; // co 10 s, najwyżej 40 razy
                s_shelterDiagAt = Time.time; s_shelterDiagN++;
                ZNetView nv = ((Component)z).GetComponent<ZNetView>();
                string who = nv != null && nv.IsValid() && nv.IsOwner() ? "własna" : "cudza (RPC do właściciela)";
                // A null giver means the call came from FeedShelter, that is, from a pillar.
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.273: Gebo dawca (" + (giver != null ? "z ręki, magazyn " + giver.Poured.ToString("0.0") : "w słupie") + ") zasila Othalę (" + who + "): +" + sec.ToString("0.00") + " s za " + eitr.ToString("0.00") + " eitru, zostało " + z.RemainingSeconds.ToString("0.0") + " z " + dur.ToString("0") + " s, pełne odnowienie " + full.ToString("0") + ", klucz ZasilanieOthalaV1 = " + (ShelterOn ? "włączony" : "wyłączony") + " (" + s_shelterDiagN + "/40)");
            }
            catch (Exception e) { MagiaLog.Site("GeboFeed.ShelterDiag", e); }
        }

        // Namierza najmniej wypełnioną runę (albo Othalę) w kręgu dawcy.
        // Zwraca jej stan, wypełniacz write i próg cap.
        private static bool Lowest(GeboZone giver, float line, out float poured, out Action<float> write, out float cap)
        {
            // Starting best at MaxValue lets the first eligible rune win. cap starts at line and
            // changes only if an Othala is chosen.
            poured = float.MaxValue; write = null; cap = line;
            Vector3 at = ((Component)giver).transform.position;
            float r2 = giver.Radius * giver.Radius;
            // Each Consider call may replace poured and write, so after all scans write targets
            // the least filled candidate overall. On a tie the earlier candidate stays, because a
            // strictly lower value is required.
            Consider(giver, at, r2, line,
                FireZone.s_all, (z) => z.PouredEitr, (z) => ((Component)z).transform.position, (z, v) => z.SetPouredLocal(v),
                ref poured, ref write);
            Consider(giver, at, r2, line,
                WorkZone.s_all, (z) => z.PouredEitr, (z) => ((Component)z).transform.position, (z, v) => z.SetPouredLocal(v),
                ref poured, ref write);
            Consider(giver, at, r2, line,
                GrowthZone.s_all, (z) => z.PouredEitr, (z) => ((Component)z).transform.position, (z, v) => z.SetPouredLocal(v),
                ref poured, ref write);
            Consider(giver, at, r2, line,
                HealZone.s_all, (z) => z.PouredEitr, (z) => ((Component)z).transform.position, (z, v) => z.SetPouredLocal(v),
                ref poured, ref write);
            Consider(giver, at, r2, line,
                SealZone.s_all, (z) => z.PouredEitr, (z) => ((Component)z).transform.position, (z, v) => z.SetPouredLocal(v),
                ref poured, ref write);
            Consider(giver, at, r2, line,
                PressureWall.s_all, (z) => z.PouredEitr, (z) => ((Component)z).transform.position, (z, v) => z.SetPouredLocal(v),
                ref poured, ref write);
            Consider(giver, at, r2, line,
                LaguzZone.All, (z) => z.Poured, (z) => ((Component)z).transform.position, (z, v) => z.AddPoured(v - z.Poured),
                ref poured, ref write);
            Consider(giver, at, r2, line,
                DagazZone.All, (z) => z.Poured, (z) => ((Component)z).transform.position, (z, v) => z.AddPoured(v - z.Poured),
                ref poured, ref write);
            Consider(giver, at, r2, line,
                IngwazZone.All, (z) => z.Poured, (z) => ((Component)z).transform.position, (z, v) => z.AddPoured(v - z.Poured),
                ref poured, ref write);
            // Othala candidates are judged against the best value left by the nine rune lists.
            ConsiderShelter(giver, at, r2, line, ref poured, ref write, ref cap);
            // Returns false when no candidate qualified.
            return write != null;
        }

        // Kandydat: ważny, powyżej 1 j., poniżej progu, mniej niż dotychczasowy najlepszy, w kręgu.
        private static void Consider<T>(GeboZone giver, Vector3 at, float r2, float line, List<T> all, Func<T, float> read, Func<T, Vector3> pos, Action<T, float> set, ref float best, ref Action<float> write) where T : Component
        {
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                T z = all[i];
                if (z == null) continue;
                ZNetView nv = z.GetComponent<ZNetView>();
                // Runes whose network view is missing or not accepted by TargetAllowed are
                // skipped.
                if (nv == null || !TargetAllowed(nv.IsValid(), nv.IsOwner())) continue;
                float have = read(z);
                if (have <= 1f || have >= line || have >= best) continue;
                // Distance is flat, so any height difference is ignored.
                Vector3 dp = pos(z) - at; dp.y = 0f;
                if (dp.sqrMagnitude > r2) continue;
                // sam dawca nie jest swoim celem
                if (giver != null && (pos(z) - ((Component)giver).transform.position).sqrMagnitude < 0.01f && z.GetComponent<GeboZone>() != null) continue;
                best = have;
                T t = z;
                // The closure captures t, so calling write later sets this rune.
                write = (v) => set(t, v);
            }
        }

        // Othala jest celem Gebo: dawca przedłuża jej czas o równoważnik oddanego eitru.
        private static void ConsiderShelter(GeboZone giver, Vector3 at, float r2, float line, ref float best, ref Action<float> write, ref float cap)
        {
            List<RuneOfShelter.ShelterZone> all = RuneOfShelter.ShelterZone.s_all;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                RuneOfShelter.ShelterZone z = all[i];
                // Eligibility covers the setting, active and dispelling state, network validity
                // and pillar anchoring.
                if (!ShelterEligible(z, out ZNetView nv)) continue;
                float full = ShelterFull(z.Level), dur = z.DurationSeconds;
                float have = GeboShelterFeedRules.Have(z.RemainingSeconds, dur, full);
                // Line scales the giver's threshold into the Othala's eitr scale.
                float line2 = GeboShelterFeedRules.Line(line, full);
                if (!GeboShelterFeedRules.Better(have, line2, best, 1f)) continue;
                Vector3 dp = ((Component)z).transform.position - at; dp.y = 0f;
                if (dp.sqrMagnitude > r2) continue;
                // cap is replaced so that Steady measures room against the Othala's own line.
                best = have; cap = line2;
                // h0 freezes the eitr equivalent at selection time. For example, with h0 10,
                // Steady writes 11, so add is 1, and Seconds(1, dur, full) seconds are requested.
                RuneOfShelter.ShelterZone t = z; float h0 = have;
                write = (v) =>
                {
                    float add = v - h0, tsec = GeboShelterFeedRules.Seconds(add, dur, full);
                    t.RequestExtend(tsec);
                    // Logged after the extend request, through ShelterDiag's own throttle.
                    ShelterDiag(giver, t, add, tsec, dur, full);
                };
            }
        }

        // Słup zasila Othalę w kręgu.
        private static void FeedShelter(Vector3 at, float r2, float dt, ref float left)
        {
            List<RuneOfShelter.ShelterZone> all = RuneOfShelter.ShelterZone.s_all;
            if (all == null) return;
            // The loop stops as soon as left is at or below 0.01.
            for (int i = 0; i < all.Count && left > 0.01f; i++)
            {
                RuneOfShelter.ShelterZone z = all[i];
                if (!ShelterEligible(z, out ZNetView _)) continue;
                Vector3 dp = ((Component)z).transform.position - at; dp.y = 0f;
                if (dp.sqrMagnitude > r2) continue;
                float full = ShelterFull(z.Level), dur = z.DurationSeconds;
                float have = GeboShelterFeedRules.Have(z.RemainingSeconds, dur, full);
                // PillarGive combines PillarGift's curve for this dt with the remaining budget.
                float give = GeboShelterFeedRules.PillarGive(have, full, PillarGift(have, dt), left);
                if (give < 0.01f) continue;
                // Converts eitr into seconds of duration on the Othala's scale.
                float sec = GeboShelterFeedRules.Seconds(give, dur, full);
                try
                {
                    // left is reduced only after RequestExtend returns, so if it throws the budget
                    // is kept.
                    z.RequestExtend(sec);
                    left -= give;
                    ShelterDiag(null, z, give, sec, dur, full);
                }
                catch (Exception e) { MagiaLog.Site("GeboFeed.FeedShelter", e); }
            }
        }

        // Amulet zasila Othalę w kręgu (w trybie "dry" tylko liczy).
        private static void FeedShelterAmulet(Vector3 at, float r2, ref float left)
        {
            List<RuneOfShelter.ShelterZone> all = RuneOfShelter.ShelterZone.s_all;
            if (all == null) return;
            for (int i = 0; i < all.Count && left > 0.01f; i++)
            {
                RuneOfShelter.ShelterZone z = all[i];
                if (!ShelterEligible(z, out ZNetView _)) continue;
                Vector3 dp = ((Component)z).transform.position - at; dp.y = 0f;
                if (dp.sqrMagnitude > r2) continue;
                float full = ShelterFull(z.Level), dur = z.DurationSeconds;
                // Unlike the pillar, the amulet has no per-second curve; only the rules and the
                // budget limit the amount.
                float give = GeboShelterFeedRules.AmuletGive(GeboShelterFeedRules.Have(z.RemainingSeconds, dur, full), full, left);
                if (give < 0.01f) continue;
                float sec = GeboShelterFeedRules.Seconds(give, dur, full);
                try
                {
                    // In dry mode nothing is extended, but the budget is still debited, so
                    // AmuletRoom sees the amount that would have been given.
                    if (!s_amuletDry) z.RequestExtend(sec);
                    left -= give;
                }
                catch (Exception e) { MagiaLog.Site("GeboFeed.FeedShelterAmulet", e); }
            }
        }

        // Pełne odnowienie Othali w eitrze: koszt odświeżenia × mnożnik (domyślnie 2, min. 0.5).
        internal static float ShelterFull(int level)
        {
            // The multiplier comes from the Shelter setting, floored at 0.5, with a default of 2
            // when the setting is unset. A setting of 0.2 becomes 0.5.
            float m = RuneOfShelter.RuneOfShelterPlugin.ExtendCostMulV3 != null ? Mathf.Max(0.5f, RuneOfShelter.RuneOfShelterPlugin.ExtendCostMulV3.Value) : 2f;
            return RuneCircleCore.FullRefreshCost(RuneOfShelter.RuneOfShelterPlugin.EitrBaseFor(level)) * m;
        }

        // reguły żyją w GeboShelterFeedRules — tu tylko Unity.
        internal static bool ShelterOn { get { return RuneOfGeboPlugin.FeedShelterV1 == null || RuneOfGeboPlugin.FeedShelterV1.Value; } }

        // Out parameter → wołane w gorącej pętli bez alokacji.
        private static bool ShelterEligible(RuneOfShelter.ShelterZone z, out ZNetView nv)
        {
            // A null zone yields a null nv and is passed to Eligible as inactive and invalid.
            nv = z == null ? null : ((Component)z).GetComponent<ZNetView>();
            bool valid = nv != null && nv.IsValid() && nv.GetZDO() != null;
            return GeboShelterFeedRules.Eligible(ShelterOn, z != null && z.IsActive, z != null && z.IsDispelling,
                valid, valid && CircleLifetime.IsPillarAnchored(nv.GetZDO()));
        }

        // ── SZYBKI WYPEŁNIACZ: wspólny rdzeń Kenaz→Fehu→Jeran→Healing→Tiwaz→
        // Thurisaz→Laguz→Dagaz→Ingwaz→Othala; kolejność przesuwa się co tyk (`turn`). ──
        internal static float PillarFeedFair(Vector3 at, float radius, float budget, float dt, int turn)
        {
            float left = budget;
            float r2 = radius * radius;
            // Ten slots, one per kind. MagiaSupplyOrder.Index maps the turn and the slot to a
            // kind, and the loop ends early once the budget is spent.
            for (int i = 0; i < 10 && left > 0.01f; i++)
            {
                switch (MagiaSupplyOrder.Index(turn, i, 10))
                {
                    // turn is also passed as the offset inside each list, so the starting rune
                    // within a kind shifts too.
                    case 0: Feed(at, r2, dt, FireZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, turn); break;
                    case 1: Feed(at, r2, dt, WorkZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, turn); break;
                    case 2: Feed(at, r2, dt, GrowthZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, turn); break;
                    case 3: Feed(at, r2, dt, HealZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, turn); break;
                    case 4: Feed(at, r2, dt, SealZone.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, turn); break;
                    case 5: Feed(at, r2, dt, PressureWall.s_all, (z) => z.PouredEitr, (z, v) => z.SetPouredLocal(v), ref left, turn); break;
                    case 6: Feed(at, r2, dt, LaguzZone.All, (z) => z.Poured, (z, v) => z.AddPoured(v - z.Poured), ref left, turn); break;
                    case 7: Feed(at, r2, dt, DagazZone.All, (z) => z.Poured, (z, v) => z.AddPoured(v - z.Poured), ref left, turn); break;
                    case 8: Feed(at, r2, dt, IngwazZone.All, (z) => z.Poured, (z, v) => z.AddPoured(v - z.Poured), ref left, turn); break;
                    case 9: FeedShelter(at, r2, dt, ref left); break;
                }
            }
            // Returns the amount given. Unlike PillarFeed, this method does not increment the
            // stats.
            return budget - left;
        }

        // ── amulety ──
        internal static float AmuletGift(float charge, float cap, float dt, float giverPoured)
        {
            // The gift is the smallest of rate times dt, the room left to cap and the giver's
            // pool, floored at 0. For example, charge 9, cap 10, dt 0.5 and pool 5 give min(1.5,
            // min(1, 5)) = 1.
            return Mathf.Max(0f, Mathf.Min(AmuletPerSec * dt, Mathf.Min(cap - charge, giverPoured)));
        }

        // Najbliższy dawca z ręki, który ma co dać i obejmuje punkt swoim kręgiem.
        internal static GeboZone GiverCovering(Vector3 at)
        {
            GeboZone best = null;
            float bd = float.MaxValue;
            foreach (GeboZone g in GeboZone.All)
            {
                if (g == null || !g.IsGiver) continue;
                // Credit counts toward the pool only in supply mode, and givers with less than
                // 0.05 are ignored.
                if (g.Poured + (MagiaGeboSupply.On ? g.Credit : 0f) < 0.05f) continue;
                Vector3 dp = at - ((Component)g).transform.position; dp.y = 0f;
                float d2 = dp.sqrMagnitude;
                // The d2 >= bd check keeps the first of two equally close givers.
                if (d2 > g.Radius * g.Radius || d2 >= bd) continue;
                bd = d2; best = g;
            }
            return best;
        }

        internal static float ChargeAmulet(Vector3 at, float charge, float cap, float dt)
        {
            // An amulet already full to within 0.001 is returned unchanged.
            if (charge >= cap - 0.001f) return charge;
            GeboZone giver = GiverCovering(at);
            if (giver == null) return charge;
            // Here credit is counted whether or not supply mode is on, and TakeReal decides the
            // amount actually taken.
            float much = AmuletGift(charge, cap, dt, giver.Poured + giver.Credit);
            if (much < 0.01f) return charge;
            return charge + giver.TakeReal(much);
        }

        // ── stacje: źródło 0 = brak, 1 = dawca z ręki, 2 = słup ──
        internal static int PickSource(float handPool, float handDist, float pillarPool, float pillarDist)
        {
            // A source holding less than 0.05 counts as empty. With both sources present the
            // nearer one wins, and a tie goes to the hand giver, so 5 m against 5 m returns 1.
            bool hand = handPool >= 0.05f;
            bool pillar = pillarPool >= 0.05f;
            if (hand && pillar) return handDist <= pillarDist ? 1 : 2;
            if (hand) return 1;
            return pillar ? 2 : 0;
        }

        internal static float FromGebo(float want, float geboLeft)
        {
            return Mathf.Max(0f, Mathf.Min(want, geboLeft));
        }

        internal static int StationSource(Vector3 at, out float pool, out GeboZone hand, out MagiaPillarPiece pillar)
        {
            // handDist stays at MaxValue when there is no hand giver, so PickSource chooses the
            // pillar if it has stock.
            hand = GiverCovering(at);
            float handDist = float.MaxValue;
            if (hand != null)
            {
                Vector3 dp = at - ((Component)hand).transform.position; dp.y = 0f;
                // Horizontal distance, the same measure GiverCovering uses.
                handDist = dp.magnitude;
            }
            pillar = MagiaPillarPiece.GeboGiverCovering(at, out float pillarDist);
            float handPool = hand != null ? hand.Poured + (MagiaGeboSupply.On ? hand.Credit : 0f) : 0f;
            float pillarPool = pillar != null ? pillar.Pool + (MagiaGeboSupply.On ? pillar.Credit : 0f) : 0f;
            int src = PickSource(handPool, handDist, pillarPool, pillarDist);
            // The pool of the chosen source, or 0 when neither qualifies.
            pool = src == 2 ? pillar.Pool + (MagiaGeboSupply.On ? pillar.Credit : 0f)
                : src == 1 ? hand.Poured + (MagiaGeboSupply.On ? hand.Credit : 0f) : 0f;
            return src;
        }

        internal static void ReturnForStation(Vector3 at, float amount)
        {
            // Returns of 0.001 or less are ignored.
            if (amount <= 0.001f) return;
            int src = StationSource(at, out float pool, out GeboZone hand, out MagiaPillarPiece pillar);
            // The return goes to whichever source StationSource picks now, which need not be the
            // source the eitr was drawn from.
            if (src == 1 && hand != null) { hand.AddPoured(amount); return; }
            if (src == 2 && pillar != null) pillar.RequestReturn(amount);
        }

        internal static float DrawForStation(Vector3 at, float amount)
        {
            // The source ID is discarded.
            return DrawForStation(at, amount, out ZDOID _);
        }

        internal static float DrawForStation(Vector3 at, float amount, out ZDOID source)
        {
            // source is set as soon as a source is picked, even if the draw then yields nothing.
            source = ZDOID.None;
            if (amount <= 0.001f) return 0f;
            int src = StationSource(at, out float pool, out GeboZone hand, out MagiaPillarPiece pillar);
            source = src == 2 ? ((Component)pillar).GetComponent<ZNetView>().GetZDO().m_uid
                : src == 1 ? ((Component)hand).GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
            // The request is clamped to the chosen pool.
            float take = FromGebo(amount, pool);
            if (take <= 0.001f) return 0f;
            if (src == 1)
            {
                take = hand.TakeReal(take);
                if (take <= 0.001f) return 0f;
            }
            else if (src == 2)
            {
                // When either relay mode or supply mode is on, the pillar pays at once through
                // TakeReal. Otherwise RequestDraw is called and the full take is reported.
                if (MagiaTxRelay.On || MagiaGeboSupply.On)
                {
                    take = pillar.TakeReal(take);
                    if (take <= 0.001f) return 0f;
                }
                else pillar.RequestDraw(take);
            }
            else return 0f;
            // Stats are incremented only after a successful draw.
            try { MagiaRuneStats.AddSpec2(MagiaRuneId.Gebo, 1f); }
            catch (Exception e) { MagiaLog.Site("GeboFeed.DrawForStation", e); }
            return take;
        }

        // Słup ładuje amulety leżące w jego kręgu.
        internal static float PillarAmulets(Vector3 at, float radius, float budget, float dt, int offset = 0)
        {
            float left = budget;
            float r2 = radius * radius;
            // ToArray copies the current set, so the loop works over a fixed array even if the
            // collection changes meanwhile.
            MagiaAmuletGround[] all = MagiaAmuletGround.All.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                // offset shifts which amulet is served first when the budget is short.
                MagiaAmuletGround a = all[MagiaSupplyOrder.Index(offset, i, all.Length)];
                if (left <= 0.01f) break;
                if (a == null || !a.Valid) continue;
                Vector3 dp = ((Component)a).transform.position - at; dp.y = 0f;
                if (dp.sqrMagnitude > r2) continue;
                // The pillar's remaining budget takes the place of the giver pool, so one amulet
                // cannot take more than is left.
                float give = AmuletGift(a.Charge, a.Cap, dt, left);
                if (give < 0.01f) continue;
                try
                {
                    a.AddCharge(give);
                    left -= give;
                }
                catch (Exception e) { MagiaLog.Site("GeboFeed.PillarAmulets", e); }
            }
            return budget - left;
        }

        // Słup ładuje stacje run, które czekają na runę.
        internal static float PillarStations(Vector3 at, float radius, float budget, float dt, int offset = 0)
        {
            float left = budget;
            float r2 = radius * radius;
            MagiaRuneStationPiece[] all = MagiaRuneStationPiece.All.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                MagiaRuneStationPiece s = all[MagiaSupplyOrder.Index(offset, i, all.Length)];
                if (left <= 0.01f) break;
                // Stations whose PendingRune is below 0 are not waiting for a rune and are
                // skipped.
                if (s == null || !s.Valid || s.PendingRune < 0) continue;
                Vector3 dp = ((Component)s).transform.position - at; dp.y = 0f;
                if (dp.sqrMagnitude > r2) continue;
                // Charges against the pending rune's charge and cap.
                float give = AmuletGift(s.PendingCharge, s.PendingCap, dt, left);
                if (give < 0.01f) continue;
                try
                {
                    s.AddGebo(give);
                    left -= give;
                }
                catch (Exception e) { MagiaLog.Site("GeboFeed.PillarStations", e); }
            }
            return budget - left;
        }

        // Brak pojemności (cap <= 0) = bez limitu.
        internal static float AmuletRoom(float have, float cap)
        {
            // !(cap > 0) also catches NaN. Cap 0 gives MaxValue; cap 10 with have 7 gives 3.
            if (!(cap > 0f)) return float.MaxValue;
            return Mathf.Max(0f, cap - have);
        }

        // Amulet zasila runy w kręgu do ich pojemności.
        internal static float AmuletFeed(Vector3 at, float radius, float budget)
        {
            if (budget <= 0.01f) return 0f;
            float left = budget;
            float r2 = radius * radius;
            // Each kind has its own cap source: Kenaz, Healing and Tiwaz go through GeboCap of the
            // level's full-radius pool, Fehu and Jeran share one cap, the pressure wall uses a
            // fixed 400, and Laguz, Dagaz and Ingwaz go through MagiaHandLimits. Runes are filled
            // straight to the cap, limited only by the budget.
            FeedCap(at, r2, FireZone.s_all, (z) => z.PouredEitr,
                (z) => MagiaLimits.GeboCap(RuneOfKenazPlugin.PoolForFullRadius(z.Level)),
                (z, v) => z.SetPouredLocal(v), ref left, 0);
            FeedCap(at, r2, WorkZone.s_all, (z) => z.PouredEitr,
                (z) => MagiaLimits.FehuJeranGeboCap(),
                (z, v) => z.SetPouredLocal(v), ref left, 0);
            FeedCap(at, r2, GrowthZone.s_all, (z) => z.PouredEitr,
                (z) => MagiaLimits.FehuJeranGeboCap(),
                (z, v) => z.SetPouredLocal(v), ref left, 0);
            FeedCap(at, r2, HealZone.s_all, (z) => z.PouredEitr,
                (z) => MagiaLimits.GeboCap(RuneOfHealingPlugin.PoolForFullRadius(z.Level)),
                (z, v) => z.SetPouredLocal(v), ref left, 0);
            FeedCap(at, r2, SealZone.s_all, (z) => z.PouredEitr,
                (z) => MagiaLimits.GeboCap(RuneOfTiwazPlugin.PoolForFullRadius(z.Level)),
                (z, v) => z.SetPouredLocal(v), ref left, 0);
            FeedCap(at, r2, PressureWall.s_all, (z) => z.PouredEitr,
                (z) => 400f,
                (z, v) => z.SetPouredLocal(v), ref left, 0);
            FeedCap(at, r2, LaguzZone.All, (z) => z.Poured,
                (z) => MagiaHandLimits.Cap(MagiaRuneId.Laguz, z, RuneOfLaguzPlugin.PoolCap()),
                (z, v) => z.AddPoured(v - z.Poured), ref left, 0);
            FeedCap(at, r2, DagazZone.All, (z) => z.Poured,
                (z) => MagiaHandLimits.Cap(MagiaRuneId.Dagaz, z, RuneOfDagazPlugin.PoolCap()),
                (z, v) => z.AddPoured(v - z.Poured), ref left, 0);
            FeedCap(at, r2, IngwazZone.All, (z) => z.Poured,
                (z) => MagiaHandLimits.Cap(MagiaRuneId.Ingwaz, z, RuneOfIngwazPlugin.PoolCap()),
                (z, v) => z.AddPoured(v - z.Poured), ref left, 0);
            // The Othala comes last and gets what the nine lists leave.
            FeedShelterAmulet(at, r2, ref left);
            float given = budget - left;
            if (given > 0.01f && !s_amuletQuiet)
            {
                try { MagiaRuneStats.AddSpec2(MagiaRuneId.Gebo, 1f); }
                catch (Exception e) { MagiaLog.Site("GeboFeed.AmuletFeed#1", e); }
            }
            return given;
        }

        // Ile amulet mógłby oddać w kręgu — liczy bez zapisu.
        internal static float AmuletRoom(Vector3 at, float radius, float want)
        {
            if (want <= 0f) return 0f;
            s_amuletDry = true;
            s_amuletQuiet = true;
            // The budget is at least 0.05 so that a tiny want still passes AmuletFeed's 0.01 gate,
            // and the result is cut back to want. For example, want 0.02 gives a budget of 0.05
            // and a result of at most 0.02.
            try { return Mathf.Min(want, AmuletFeed(at, radius, Mathf.Max(want, 0.05f))); }
            finally
            {
                // The finally block restores both flags even if AmuletFeed throws.
                s_amuletDry = false;
                s_amuletQuiet = false;
            }
        }

        internal static float AmuletFeedQuiet(Vector3 at, float radius, float budget)
        {
            s_amuletQuiet = true;
            try { return AmuletFeed(at, radius, budget); }
            finally { s_amuletQuiet = false; }
        }

        /// <summary>
        /// Works like Feed, but fills each rune up to its cap in one step instead of following the
        /// PillarGift curve.
        /// </summary>
        private static void FeedCap<T>(Vector3 at, float r2, List<T> all, Func<T, float> read, Func<T, float> cap, Action<T, float> set, ref float left, int offset = 0) where T : Component
        {
            if (all == null) return;
            for (int i = 0; i < all.Count && left > 0.01f; i++)
            {
                T z = all[MagiaSupplyOrder.Index(offset, i, all.Count)];
                if (z == null) continue;
                ZNetView nv = z.GetComponent<ZNetView>();
                bool valid = nv != null && nv.IsValid() && nv.GetZDO() != null;
                // Applies the same validity and pillar-anchor filter as Feed.
                if (!PillarTargetAllowed(valid, valid && CircleLifetime.IsPillarAnchored(nv.GetZDO()))) continue;
                Vector3 dp = z.transform.position - at; dp.y = 0f;
                if (dp.sqrMagnitude > r2) continue;
                float have = read(z);
                float give = Mathf.Min(AmuletRoom(have, cap(z)), left);
                if (give < 0.01f) continue;
                try
                {
                    // In dry mode nothing is written, but left is still reduced so the caller gets
                    // the would-be total.
                    if (!s_amuletDry) set(z, have + give);
                    left -= give;
                }
                catch (Exception e) { MagiaLog.Site("GeboFeed.FeedCap", e); }
            }
        }

        /// <summary>
        /// Gives each rune in range its PillarGift share, walking the list from offset, until the
        /// budget falls to 0.01 or less.
        /// </summary>
        private static void Feed<T>(Vector3 at, float r2, float dt, List<T> all, Func<T, float> read, Action<T, float> set, ref float left, int offset = 0) where T : Component
        {
            if (all == null) return;
            for (int i = 0; i < all.Count && left > 0.01f; i++)
            {
                T z = all[MagiaSupplyOrder.Index(offset, i, all.Count)];
                if (z == null) continue;
                ZNetView nv = z.GetComponent<ZNetView>();
                bool valid = nv != null && nv.IsValid() && nv.GetZDO() != null;
                if (!PillarTargetAllowed(valid, valid && CircleLifetime.IsPillarAnchored(nv.GetZDO()))) continue;
                Vector3 dp = z.transform.position - at; dp.y = 0f;
                if (dp.sqrMagnitude > r2) continue;
                float have = read(z);
                // The gift follows the 60/100 curve and is bounded by the remaining budget.
                float give = Mathf.Min(PillarGift(have, dt), left);
                if (give < 0.01f) continue;
                try
                {
                    set(z, have + give);
                    // left is reduced only after set succeeds. If set throws, the budget stays
                    // available for the next rune.
                    left -= give;
                }
                catch (Exception e) { MagiaLog.Site("GeboFeed.Feed", e); }
            }
        }
    }
}

/*
 * Tracks effects whose flow load grows the longer they run without a break, one entry per id. Each
 * entry point (OnGrant, Summon, Ehwaz, Uruz, Raven, Eihwaz) calls Touch to get the length of the
 * current run, turns that into extra load with GrowRules, and passes it to Store. Store pushes the
 * extra load to MagiaEnergy under a hold id. Sweep ends entries that have not been touched within
 * their allowed gap. End releases the hold and forgets the entry, and Clear ends every entry. All
 * growth is gated on MagiaCircleUpkeep.On.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
namespace MagiaRuniczna
{
    internal static class MagiaGrowLoad
    {
        /// <summary>
        /// Since is when the unbroken run began, and Seen is the last touch. Gap is how long the
        /// entry may go untouched before Sweep ends it. Extra is the load last stored, and Steps is
        /// the full-step count at that time. Hold is the MagiaEnergy hold name, or null when none
        /// is used.
        /// </summary>
        private struct E { public float Since; public float Seen; public float Gap; public float Extra; public int Steps; public string Hold; }
        private static readonly System.Collections.Generic.Dictionary<string, E> s_map = new System.Collections.Generic.Dictionary<string, E>(32);
        /// <summary>
        /// Scratch list of ids to end, filled first because End removes entries from s_map and the
        /// dictionary cannot change during a foreach.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> s_tmp = new System.Collections.Generic.List<string>(8);
        internal static ConfigEntry<float> NaudizCfg, StreamCfg, SummonCfg, EihwazCfg, UruzCfg, EhwazCfg, RavenCfg;
        private static float s_sweepAt;
        internal static float NaudizFrac;
        /// <summary>
        /// Store sets this to true when it stores a positive extra. Sweep recomputes it from the
        /// surviving entries, and Clear resets it to false.
        /// </summary>
        internal static bool AnyGrowing { get; private set; }
        internal static int Count { get { return s_map.Count; } }
        internal static void Bind(ConfigFile cfg, string sec)
        {
            // Local helper that binds an admin-only float limited to the range 0..max.
            ConfigEntry<float> B(string key, float def, float max, string d)
            {
                return cfg.Bind<float>(sec, key, def, new ConfigDescription(d, new AcceptableValueRange<float>(0f, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            NaudizCfg = B("ObciazenieNaudizYna10sV1", 0.5f, 20f,
                "0.40.517: trzymana kula Naudiz – za każde pełne 10 s obciążenie przepływu rośnie o tyle Y/s (domyślnie 0,5). Zeruje się, gdy efekt się kończy. Tylko zakres przepływu przy ObciazenieV1 i ObciazenieKregowV1. 0 = bez wzrostu.");
            StreamCfg = B("ObciazenieStrumieniYna15sV1", 0.5f, 20f,
                "0.40.517: strumienie Berkano, Othala, Jeran i Fehu – za każde pełne 15 s ciągłego strumienia obciążenie rośnie o tyle Y/s (domyślnie 0,5). Zeruje się, gdy efekt się kończy. Tylko zakres przepływu przy ObciazenieV1 i ObciazenieKregowV1. 0 = bez wzrostu.");
            SummonCfg = B("ObciazeniePrzywolanYna2minV1", 0.5f, 20f,
                "0.40.517: przywołańce Algiz i Hagalaz – za każde pełne 2 minuty życia stwora jego obciążenie rośnie o tyle Y/s (domyślnie 0,5), najwyżej do podwójnej stawki stwora. Czas liczony od pojawienia się stwora w tej sesji gry. Zeruje się, gdy efekt się kończy. Tylko zakres przepływu przy ObciazenieV1 i ObciazenieKregowV1. 0 = bez wzrostu.");
            EihwazCfg = B("ObciazenieEihwazZwinnyKrokYnaSekundeV1", 0.05f, 1f,
                "0.40.595 (Telnoza 21:41–21:45): Zwinny krok Eihwaz (przytrzymane E) – obciążenie przepływu rośnie o tyle Y/s za każdą sekundę działania (domyślnie 0,05: po 60 s 3 Y/s, razem z wejściem ok. 110 Y na minutę). Zastępuje dawny klucz udźwigu ObciazenieEihwazPo90sV1. Zeruje się, gdy efekt się kończy. Tylko zakres przepływu przy ObciazenieV1 i ObciazenieKregowV1. 0 = bez wzrostu.");
            MagiaConfigCleanup.Rename(cfg, EihwazCfg,
                MagiaRuniczna.EihwazLightStepRules.OldKeyOf("ObciazenieEihwazZwinnyKrokYnaSekundeV1"));
            UruzCfg = B("ObciazenieUruzProcentNaMinuteV1", 10f, 100f,
                "0.40.517: Uruz – za każdą pełną minutę ciągłego przeciążenia obciążenie rośnie o tyle procent stawki (domyślnie 10). Zeruje się, gdy efekt się kończy. Tylko zakres przepływu przy ObciazenieV1 i ObciazenieKregowV1. 0 = bez wzrostu.");
            EhwazCfg = B("ObciazenieWieziEhwazYna5minV1", 0.5f, 20f,
                "0.40.517: więź Ehwaz – za każde pełne 5 minut więzi obciążenie rośnie o tyle Y/s (domyślnie 0,5), osobno dla każdej więzi. Zeruje się, gdy efekt się kończy. Tylko zakres przepływu przy ObciazenieV1 i ObciazenieKregowV1. 0 = bez wzrostu.");
            RavenCfg = B("ObciazenieKrukShiftYna20sV1", 0.5f, 20f,
                "0.40.517: lot kruka Ansuz – za każde pełne 20 s ciągle trzymanego Shift (przyspieszenie) obciążenie rośnie o tyle Y/s (domyślnie 0,5); puszczenie Shift zeruje. Dodatkowo do wzrostu za czas w postaci. Zeruje się, gdy efekt się kończy. Tylko zakres przepływu przy ObciazenieV1 i ObciazenieKregowV1. 0 = bez wzrostu.");
        }
        /// <summary>
        /// Returns the default when the config entry was never bound.
        /// </summary>
        private static float V(ConfigEntry<float> c, float d) { return c == null ? d : c.Value; }
        private static bool On
        {
            // If the check throws, the error is logged and growth is disabled.
            get { try { return MagiaCircleUpkeep.On; } catch (Exception e) { MagiaLog.Site("MagiaGrowLoad.On", e); return false; } }
        }
        private static float Touch(string id, float gap)
        {
            float now = Time.time;
            E e; bool had = s_map.TryGetValue(id, out e);
            // When GrowRules.Restart reports a broken run, any positive hold is released and the
            // entry starts fresh from now. Only the hold name is kept, while Extra and Steps go
            // back to 0.
            if (GrowRules.Restart(had, e.Seen, now, gap))
            {
                if (had && e.Hold != null && e.Extra > 0f) MagiaEnergy.Release(e.Hold);
                e = new E { Since = now, Hold = had ? e.Hold : null };
            }
            e.Seen = now; e.Gap = gap;
            s_map[id] = e;
            // Returns the seconds of unbroken run. For example, if an entry is first touched at
            // 100 s and touched every second, a touch at 131 s returns 31.
            return now - e.Since;
        }
        private static float Store(string id, float extra, int steps, string hold)
        {
            E e;
            // Store only updates entries that Touch has already created, so an unknown id returns
            // 0.
            if (!s_map.TryGetValue(id, out e)) return 0f;
            // NaN or negative extra is treated as 0.
            if (float.IsNaN(extra) || extra < 0f) extra = 0f;
            bool tick = steps != e.Steps;
            if (hold != null)
            {
                // MagiaEnergy is called only when the step count changed, when no hold is recorded
                // yet, or when extra moved by more than 0.01. Small frame-to-frame drift therefore
                // does not re-hold. Zero extra releases the hold.
                if (tick || e.Hold == null || Math.Abs(extra - e.Extra) > 0.01f)
                {
                    if (extra > 0f) MagiaEnergy.Hold(hold, extra, GraceMode.None); else MagiaEnergy.Release(hold);
                }
            }
            e.Extra = extra; e.Steps = steps;
            if (hold != null) e.Hold = hold;
            s_map[id] = e;
            if (extra > 0f) AnyGrowing = true;
            // Logs once per new full step, and only for positive step counts.
            if (tick && steps > 0)
            {
                try { MagiaRunicznaPlugin.Log.LogInfo("0.40.517: obciążenie rośnie z czasem – " + id + ": +" + extra.ToString("0.##") + " Y/s po " + (Time.time - e.Since).ToString("0") + " s"); }
                catch (Exception ex) { MagiaLog.Site("MagiaGrowLoad.Store", ex); }
            }
            return extra;
        }
        internal static void End(string id)
        {
            E e;
            if (id == null || !s_map.TryGetValue(id, out e)) return;
            if (e.Hold != null) MagiaEnergy.Release(e.Hold);
            s_map.Remove(id);
        }
        internal static void OnGrant(string id, float want, float got)
        {
            // Only grants that are fully met count: got must be at least 99.9% of want. For
            // example, want 10 with got 9.995 counts, but 9.98 does not. Ungranted frames leave
            // the entry untouched, and Sweep ends it after its 1 s gap.
            if (id == null || !(want > 0f) || got < want * 0.999f) return;
            float step = GrowRules.StreamStepOf(id);
            // Ids with no stream step are ignored, as are all ids while upkeep is off.
            if (step <= 0f || !On) return;
            float d = Touch(id, 1f);
            // A step of exactly 10 s selects the Naudiz smoothing with NaudizFrac. Every other
            // step uses the stream formula with StreamCfg.
            float extra = step == 10f ? GrowRules.NaudizSmooth(d, NaudizFrac) : GrowRules.Stream(d, V(StreamCfg, 0.5f));
            Store(id, extra, GrowRules.Steps(d, step), HoldId(id));
        }
        private static readonly System.Collections.Generic.Dictionary<string, string> s_holdIds = new System.Collections.Generic.Dictionary<string, string>(8);
        private static string HoldId(string id)
        {
            string r;
            if (s_holdIds.TryGetValue(id, out r)) return r;
            // The cache is bounded: once it holds more than 256 ids, it is emptied wholesale.
            if (s_holdIds.Count > 256) s_holdIds.Clear();
            // An id that already starts with "wzrost:" is used as is. Any other id gets the
            // prefix, for example "fehu" → "wzrost:fehu".
            s_holdIds[id] = r = id.StartsWith("wzrost:", StringComparison.Ordinal) ? id : "wzrost:" + id;
            return r;
        }
        internal static float Summon(string id, float baseRate)
        {
            if (id == null || !On) return 0f;
            float d = Touch(id, 1.5f);
            // Summons tolerate a 1.5 s touch gap and count steps every 120 s, and baseRate feeds
            // the growth formula.
            return Store(id, GrowRules.Summon(d, V(SummonCfg, 0.5f), baseRate), GrowRules.Steps(d, 120f), HoldId(id));
        }
        internal static float Ehwaz(string id)
        {
            if (id == null || !On) return 0f;
            float d = Touch(id, 1.5f);
            return Store(id, GrowRules.Ehwaz(d, V(EhwazCfg, 0.5f)), GrowRules.Steps(d, 300f), HoldId(id));
        }
        internal static float Uruz(float baseRate)
        {
            if (!On) return 0f;
            float d = Touch(UruzKey, 1f);
            // UruzKey serves as both the entry id and the hold id, with steps counted every 60 s.
            return Store(UruzKey, GrowRules.Uruz(d, V(UruzCfg, 10f), baseRate), GrowRules.Steps(d, 60f), UruzKey);
        }
        internal static float Raven(bool shiftHeld)
        {
            // Releasing Shift, or upkeep being off, ends the entry at once. Growth therefore
            // resets immediately instead of waiting for Sweep.
            if (!shiftHeld || !On) { End(RavenKey); return 0f; }
            float d = Touch(RavenKey, 0.5f);
            return Store(RavenKey, GrowRules.Raven(d, V(RavenCfg, 0.5f)), GrowRules.Steps(d, 20f), RavenKey);
        }
        internal static float Eihwaz(bool active)
        {
            if (!active || !On) { End(EihwazKey); return 0f; }
            float d = Touch(EihwazKey, 3f);
            float extra = GrowRules.Eihwaz(d, V(EihwazCfg, 0.05f));
            // A null hold means Store and End never hold or release energy for Eihwaz. The extra
            // is only returned to the caller.
            return Store(EihwazKey, extra, GrowRules.Steps(d, 10f), null);
        }
        internal static void Sweep()
        {
            if (s_map.Count == 0) { AnyGrowing = false; return; }
            float now = Time.time;
            // Throttled, so the scan runs at most every 0.25 s.
            if (now < s_sweepAt) return;
            s_sweepAt = now + 0.25f;
            s_tmp.Clear();
            bool growing = false;
            foreach (var kv in s_map)
            {
                // An entry is ended when it has been silent longer than its Gap or when Seen lies
                // ahead of now. For example, the raven entry (gap 0.5) last seen at 10.0 s is
                // ended by a sweep at 10.6 s.
                if (now - kv.Value.Seen > kv.Value.Gap || now < kv.Value.Seen) s_tmp.Add(kv.Key);
                else if (kv.Value.Extra > 0f) growing = true;
            }
            for (var i = 0; i < s_tmp.Count; i++) End(s_tmp[i]);
            AnyGrowing = growing;
        }
        internal static void Clear()
        {
            if (s_map.Count == 0) { AnyGrowing = false; return; }
            s_tmp.Clear();
            // Keys are copied first because End removes them from s_map.
            foreach (string id in s_map.Keys) s_tmp.Add(id);
            for (var i = 0; i < s_tmp.Count; i++) End(s_tmp[i]);
            AnyGrowing = false;
        }
        internal const string UruzKey = "wzrost:uruz";
        internal const string RavenKey = "wzrost:kruk-shift";
        internal const string EihwazKey = "wzrost:eihwaz";
    }
}

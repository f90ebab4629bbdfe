/*
 * Charges living Algiz and Hagalaz summons against their owner's flow instead of reserving part of
 * the eitr maximum. Creature code calls Adopt when a summon appears and ReleaseUid when it goes.
 * Tick, run for the local owner, restores saved entries once per Player object, drops entries
 * whose world object no longer qualifies and re-holds each rate. It dismisses or condemns a summon
 * once BurdenHold reports overload. State lives in two stores keyed alike: s_book holds rates,
 * expiry and condemnation, while s_handles holds the world id, marker keys and dismiss callback.
 * Save writes the list to the player's customData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Przywołańcy Algiz i Hagalaz jako obciążenie przepływu zamiast zajętości maksimum eitru (ObciazenieStworyV1).
    // Stawka: dawna rezerwa × ObciazenieStworyMnoznikV1, a w pełnym przepływie skala siły (MinY..MaxY wg rezerwy).
    // Gdy obciążenie przekracza przepływ, po łasce stwór jest odprawiany albo skazany.
    internal static class MagiaEnergySummons
    {
        /// <summary>
        /// Master switch. On also requires the global burden mode.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;
        /// <summary>
        /// Per-point multiplier for the linear rate, used only when ScaleOn is false.
        /// </summary>
        internal static ConfigEntry<float> MultCfg;
        // 0.40.502: skala siły przywołańców w pełnym przepływie. Wyłączona = dawna stawka liniowa rezerwa × mnożnik.
        internal static ConfigEntry<bool> ScaleCfg;
        /// <summary>
        /// Minimum, maximum and reference reserve feed MagiaEnergySummonRules.Scaled. Each has a
        /// fallback default when read before Bind.
        /// </summary>
        internal static ConfigEntry<float> MinYCfg;
        internal static ConfigEntry<float> MaxYCfg;
        internal static ConfigEntry<float> RefCfg;
        internal static ConfigEntry<float> UlvCfg;
        /// <summary>
        /// customData key under which Save writes the whole list and Restore reads it.
        /// </summary>
        internal const string SaveKey = "mr_stwory_obc_v1";

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieStworyV1", true,
                new ConfigDescription("0.40.277: stwory jako obciążenie. Gdy włączone (i ObciazenieV1, i EnergiaZakresV1 = 2 albo więcej – zakresy 2–4 działają jak pełny przepływ 5), przywołańcy Algiz i Hagalaz nie zajmują już części maksimum eitru, tylko zajmują przepływ Y (stawka = dawna rezerwa × ObciazenieStworyMnoznikV1). Wejście (przywołanie) nadal kosztuje eitr. Gdy obciążenie przekracza przepływ, po łasce najnowszy stwór ginie. Domyślnie włączone od 0.40.441 (administrator może wyłączyć; wartość zapisana już w pliku konfiguracji zostaje).",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MultCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieStworyMnoznikV1", 0.01f,
                new ConfigDescription("0.40.277: ile Y na sekundę zajmuje jeden punkt dawnej rezerwy stwora (Nyks 45, Dzik 70, Wilk 130, Wyvern 220, Golem 350, Hagalaz jak w ustawieniach rezerw). " +
                    "Domyślnie 0,01 (propozycja, do potwierdzenia): Wilk 1,3 Y/s. 0 = stwory nic nie ważą. " +
                    "Działa tylko przy włączonych obciążeniach stworów.", new AcceptableValueRange<float>(0f, 1f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ScaleCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieStworySkalaV1", true,
                new ConfigDescription("0.40.502: w pełnym przepływie (EnergiaZakresV1 = 5 albo 6) każdy żywy przywołaniec stale obciąża przepływ właściciela wg siły: od ObciazenieStworyMinYV1 (najsłabszy) do ObciazenieStworyMaxYV1 (Golem). Siła = rezerwa stwora (Rezerwa* w konfiguracji Algiz i Hagalaz): stawka = MaxY × rezerwa / ObciazenieStworyRezerwaMaxV1, zaokrąglona do 0,5. Wyłączone = dawna stawka rezerwa × ObciazenieStworyMnoznikV1. Rój nietoperzy i Ulv (bez rezerwy) nic nie ważą.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MinYCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieStworyMinYV1", 1.0f,
                new ConfigDescription("0.40.502: obciążenie najsłabszego przywołańca w Y/s (domyślnie 1).",
                    new AcceptableValueRange<float>(0f, 50f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MaxYCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieStworyMaxYV1", 5.0f,
                new ConfigDescription("0.40.502: obciążenie najsilniejszego przywołańca w Y/s (domyślnie 5 = Golem).",
                    new AcceptableValueRange<float>(0f, 50f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            RefCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieStworyRezerwaMaxV1", 350f,
                new ConfigDescription("0.40.502: rezerwa stwora, która daje pełne ObciazenieStworyMaxYV1 (domyślnie 350 = rezerwa Golema).",
                    new AcceptableValueRange<float>(1f, 5000f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // 0.40.503: Ulv stale obciąża przepływ (cena przywołania bez zmian).
            UlvCfg = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "ObciazenieUlvYV1", 3f,
                new ConfigDescription("0.40.503: w pełnym przepływie (EnergiaZakresV1 = 5 albo 6, włączone ObciazenieStworyV1) żywy Ulv (Hagalaz) stale obciąża przepływ właściciela tą liczbą Y/s (domyślnie 3). Jednorazowa cena przywołania bez zmian. 0 = Ulv nic nie waży.",
                    new AcceptableValueRange<float>(0f, 20f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        internal static float UlvRate
        {
            // Passes the enable condition (On and scope at least 5) and the configured value,
            // falling back to 3 before Bind.
            get { return MagiaEnergySummonRules.UlvRate(On && !(MagiaEnergy.Scope < 5), UlvCfg != null ? UlvCfg.Value : 3f); }
        }

        internal static bool ScaleOn
        {
            get { return MagiaEnergy.Scope >= 5 && ScaleCfg != null && ScaleCfg.Value; }
        }

        internal static bool On
        {
            get
            {
                // While this is false, Adopt returns false and Tick empties the book.
                return MagiaEnergy.BurdenOn && Cfg != null && Cfg.Value;
            }
        }

        // Stawka obciążenia stwora, Y/s. Skala: siła rezerwy. Wyłączona skala: dawna rezerwa × mnożnik.
        internal static float RateFor(float reserve)
        {
            // The linear path uses Mult, which falls back to 0.01 before Bind.
            if (!ScaleOn) return MagiaEnergySummonRules.Rate(reserve, Mult);
            // The scaled path ignores Mult and uses the three bound values, with 1, 5 and 350 as
            // fallbacks.
            return MagiaEnergySummonRules.Scaled(reserve,
                MinYCfg != null ? MinYCfg.Value : 1f,
                MaxYCfg != null ? MaxYCfg.Value : 5f,
                RefCfg != null ? RefCfg.Value : 350f);
        }

        private static float Mult
        {
            get
            {
                if (MultCfg == null) return 0.01f;
                float v = MultCfg.Value;
                return v;
            }
        }

        // ===== Księga w pamięci (właściciel) =====
        private static readonly SummonBurdenBook s_book = new SummonBurdenBook();
        /// <summary>
        /// Keyed by the same id as s_book. A book id without a handle is dropped on the next Tick
        /// and skipped by Save.
        /// </summary>
        private static readonly Dictionary<string, Handle> s_handles = new Dictionary<string, Handle>();
        /// <summary>
        /// Shared scratch list filled by s_book.Ids in Tick, Save and ClearAll. Tick calls Save
        /// only after its loop, so the list it walks is not overwritten mid-loop.
        /// </summary>
        private static readonly List<string> s_tmp = new List<string>();

        private sealed class Handle
        {
            internal ZDOID Uid;
            internal string MarkerKey;
            internal string ExpireKey;
            /// <summary>
            /// Null for entries rebuilt by Restore, so when overloaded such entries can only be
            /// condemned, not dismissed.
            /// </summary>
            internal Func<bool> Dismiss; // obciążenie przekracza przepływ: odprawa wg właściwego typu
        }

        // ===== API dla typów stworów =====

        // Suma obciążeń stworów, Y/s.
        internal static float TotalY { get { return s_book.Total; } }

        // Co pokazać w Rezerwie: brak przy włączonym obciążeniu, reszta jak dotąd.
        internal static float Shown(float reserve) { return MagiaEnergySummonRules.Shown(reserve, On); }

        // Przyjmuje stwora do księgi obciążeń. Zwraca true, gdy stwór jest już skazany (obciążenie przekroczyło przepływ).
        // fixedRate: stała stawka Y/s niezależna od rezerwy i skali (–1 = stawka wg rezerwy).
        internal static bool Adopt(ZDOID uid, long ownerPid, float reserve, string markerKey, string expireKey,
            long expireMs, Func<bool> dismissLoaded, float fixedRate = -1f)
        {
            // Disabled burdens and a missing local player both end here, with false meaning "not
            // condemned".
            if (!On) return false;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            // Built from the ZDOID's user and id parts, so one summon always maps to one book key.
            string id = MagiaEnergySummonRules.Id(uid.UserID, uid.ID);
            // Any non-negative fixedRate, including 0, overrides the reserve-based rate. Only the
            // default –1 falls through to RateFor.
            float rate = fixedRate >= 0f ? fixedRate : RateFor(reserve);
            SummonAdopt ad = s_book.Adopt(id, ownerPid, p.GetPlayerID(), rate, expireMs);
            // Ignored adoptions touch neither the handles nor the burden.
            if (ad == SummonAdopt.Ignored) return false;
            // The handle is replaced on every adoption that is not ignored. This refreshes the
            // callback and keys for an entry already in the book.
            s_handles[id] = new Handle { Uid = uid, MarkerKey = markerKey, ExpireKey = expireKey, Dismiss = dismissLoaded };
            // Only the Added and Held outcomes trigger a save here.
            if (ad == SummonAdopt.Added || ad == SummonAdopt.Held) Save();
            if (ad == SummonAdopt.Added)
            {
                // The flow burden is opened only for a newly added entry. Repeat adoptions of a
                // known summon leave the held rate alone.
                MagiaEnergy.BurdenHold(id, rate);
                try { MagiaRunicznaPlugin.Log.LogInfo("0.40.277: stwór " + id + " zajmuje przepływ " + rate.ToString("0.##") +
                    " Y/s (" + (fixedRate >= 0f ? "stała stawka" : "rezerwa " + reserve.ToString("0") + (ScaleOn ? ", skala siły" : " × " + Mult.ToString("0.###"))) + ")"); } catch (Exception ex) { MagiaLog.Site("MagiaEnergySummons.Adopt#1", ex); }
            }
            // True tells the creature code that the summon is already condemned in the book.
            return ad == SummonAdopt.Condemned;
        }

        // Stwór odprawiony lub zabity: obciążenia już nie ma.
        internal static void ReleaseUid(ZDOID uid)
        {
            string id = MagiaEnergySummonRules.Id(uid.UserID, uid.ID);
            // An unknown id changes nothing and writes nothing, so a second release of the same
            // summon has no effect.
            if (s_book.Remove(id))
            {
                s_handles.Remove(id);
                MagiaEnergy.BurdenRelease(id);
                Save();
            }
        }

        // Tick właściciela: przywrócenie po wejściu, wygaśnięcie, łaska, zapis.
        internal static void Tick()
        {
            // Turning the feature off releases every burden and empties the book. Through
            // ClearAll's save, it also removes the saved list.
            if (!On) { if (s_book.Count > 0) ClearAll(); return; }
            if (Player.m_localPlayer == null) return;
            // Server time in milliseconds, matching the expiry values in the book and the save.
            // Without ZNet it is 0, which postpones the restore.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() * 1000.0 : 0;
            // Compares by reference, so the restore runs once for each new local Player object,
            // such as after re-entering the world.
            if (s_restoredFor != Player.m_localPlayer && now > 0)
            {
                s_restoredFor = Player.m_localPlayer;
                Restore(Player.m_localPlayer, (long)now);
            }
            if (s_book.Count == 0) return;
            bool changed = false;
            s_book.Ids(s_tmp);
            for (int i = 0; i < s_tmp.Count; i++)
            {
                string id = s_tmp[i];
                Handle h;
                // Book entries without a handle are removed along with their burden.
                if (!s_handles.TryGetValue(id, out h)) { s_book.Remove(id); MagiaEnergy.BurdenRelease(id); changed = true; continue; }
                ZDO z = null;
                // A failed lookup is logged and treated like a missing object.
                try { if (ZDOMan.instance != null) z = ZDOMan.instance.GetZDO(h.Uid); } catch (Exception ex) { MagiaLog.Site("MagiaEnergySummons.Tick#1", ex); }
                // Keep receives whether the object exists, its marker flag, its dead flag, the
                // stored expiry and the current time. A false result removes the entry from both
                // stores and releases its burden.
                if (!MagiaEnergySummonRules.Keep(z != null, z != null && z.GetBool(h.MarkerKey, false), z != null && z.GetBool(ZDOVars.s_dead, false),
                    s_book.ExpireOf(id), now))
                {
                    s_book.Remove(id); s_handles.Remove(id); MagiaEnergy.BurdenRelease(id);
                    changed = true; continue;
                }
                // Condemned entries hold no burden and stay in the book until Keep drops them.
                if (s_book.IsCondemned(id)) continue;
                MagiaGrowLoad.Summon(id, s_book.RateOf(id));
                // Each rate is reported to MagiaGrowLoad and then held. A true result means the
                // load is over the flow after grace.
                if (MagiaEnergy.BurdenHold(id, s_book.RateOf(id)))
                {
                    bool dismissed = false;
                    // A null or throwing callback counts as not dismissed.
                    try { dismissed = h.Dismiss != null && h.Dismiss(); } catch (Exception ex) { MagiaLog.Site("MagiaEnergySummons.Tick#2", ex); }
                    // A dismissed summon leaves both stores. One that could not be dismissed stays
                    // as condemned, so it is not charged again.
                    if (dismissed) { s_book.Remove(id); s_handles.Remove(id); }
                    else s_book.Condemn(id);
                    changed = true;
                    // The burden is released in both cases, so the overloaded entry stops counting
                    // against the remaining summons.
                    MagiaEnergy.BurdenRelease(id);
                    try { MagiaRunicznaPlugin.Log.LogInfo("0.40.277: obciążenie przekracza przepływ po łasce – stwór " + id + (dismissed ? " odprawiony" : " skazany (wyładowany, zginie po wczytaniu)")); } catch (Exception ex) { MagiaLog.Site("MagiaEnergySummons.Tick#3", ex); }
                }
            }
            // One save after the loop covers all removals and condemnations made in this tick.
            if (changed) Save();
        }

        // ===== Zapis w customData właściciela =====
        internal const long RestoreNoLifeMs = 1800000L;
        private static Player s_restoredFor;

        private static void Save()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.m_customData == null) return;
                s_book.Ids(s_tmp);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < s_tmp.Count; i++)
                {
                    string id = s_tmp[i];
                    Handle h;
                    // Only entries with a handle can be encoded, because the world id and keys are
                    // stored there.
                    if (!s_handles.TryGetValue(id, out h)) continue;
                    if (sb.Length > 0) sb.Append('|');
                    sb.Append(SummonBurdenSave818.Encode(h.Uid.UserID, h.Uid.ID, s_book.RateOf(id), s_book.ExpireOf(id), s_book.IsCondemned(id), h.MarkerKey, h.ExpireKey));
                }
                // An empty book removes the key instead of storing an empty string.
                if (sb.Length == 0) p.m_customData.Remove(SaveKey);
                else p.m_customData[SaveKey] = sb.ToString();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergySummons.Save", ex); }
        }

        // Po wejściu do gry: wpis bez wygaśnięcia dostaje okno RestoreNoLifeMs, wpis wygasły jest pomijany.
        private static void Restore(Player p, long nowMs)
        {
            try
            {
                if (p == null || p.m_customData == null) return;
                string raw;
                if (!p.m_customData.TryGetValue(SaveKey, out raw) || string.IsNullOrEmpty(raw)) return;
                // The current player's id is passed as both owner and local id, so saved entries
                // are adopted as the local player's own.
                long pid = p.GetPlayerID();
                int n = 0;
                foreach (string part in raw.Split('|'))
                {
                    long user; uint id; float rate; long expireMs; bool condemned; string marker; string expireKey;
                    if (!SummonBurdenSave818.Decode(part, out user, out id, out rate, out expireMs, out condemned, out marker, out expireKey)) continue;
                    // Example: a saved expiry of 0 at now 1,000,000 ms becomes 2,800,000 ms, a
                    // 30-minute window. A positive saved expiry is kept unchanged.
                    expireMs = SummonBurdenSave818.RestoredExpire(expireMs, nowMs, RestoreNoLifeMs);
                    if (expireMs > 0 && nowMs >= expireMs) continue; // wygasłe
                    string key = MagiaEnergySummonRules.Id(user, id);
                    // An entry already adopted in this session takes precedence over its saved
                    // copy.
                    if (s_book.Contains(key)) continue;
                    if (s_book.Adopt(key, pid, pid, rate, expireMs) != SummonAdopt.Added) continue;
                    s_handles[key] = new Handle { Uid = new ZDOID(user, id), MarkerKey = marker, ExpireKey = expireKey, Dismiss = null };
                    // Condemned entries return to the book without a burden. Others resume holding
                    // their saved rate.
                    if (condemned) s_book.Condemn(key); else MagiaEnergy.BurdenHold(key, rate);
                    n++;
                }
                if (n > 0) { try { MagiaRunicznaPlugin.Log.LogInfo("0.40.818: przywrócono obciążenie " + n + " przywołańców po wejściu do gry"); } catch (Exception ex) { MagiaLog.Site("MagiaEnergySummons.Restore#log", ex); } }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaEnergySummons.Restore", ex); }
        }

        private static void ClearAll()
        {
            s_book.Ids(s_tmp);
            // Burdens are released for every id before the book is emptied. Both passes walk the
            // same snapshot in s_tmp.
            for (int i = 0; i < s_tmp.Count; i++) MagiaEnergy.BurdenRelease(s_tmp[i]);
            for (int i = 0; i < s_tmp.Count; i++) s_book.Remove(s_tmp[i]);
            s_handles.Clear();
            // Writes an empty list, which removes the key from customData.
            Save();
        }
    }

    // Format wpisu: user;id;stawka;wygaśnięcie;skazany;znacznik;klucz wygaśnięcia – wpisy rozdzielone '|'.
    internal static class SummonBurdenSave818
    {
        internal static string Encode(long user, uint id, float rate, long expireMs, bool condemned, string marker, string expireKey)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The "R" format lets Decode get the same float back. The invariant culture keeps the
            // decimal point independent of the player's locale.
            return user.ToString(inv) + ";" + id.ToString(inv) + ";" + rate.ToString("R", inv) + ";" + expireMs.ToString(inv) + ";" +
                (condemned ? "1" : "0") + ";" + Clean(marker) + ";" + Clean(expireKey);
        }

        /// <summary>
        /// Strips both separators so a key cannot split an entry or a field. Null becomes an empty
        /// string.
        /// </summary>
        private static string Clean(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace(";", "").Replace("|", ""); }

        internal static bool Decode(string s,
            out long user, out uint id, out float rate, out long expireMs, out bool condemned, out string marker, out string expireKey)
        {
            user = 0; id = 0; rate = 0f; expireMs = 0; condemned = false; marker = ""; expireKey = "";
            if (string.IsNullOrEmpty(s)) return false;
            string[] f = s.Split(';');
            // Fewer than seven fields rejects the entry. Extra fields are ignored.
            if (f.Length < 7) return false;
            CultureInfo inv = CultureInfo.InvariantCulture; NumberStyles ns = NumberStyles.Any;
            if (!long.TryParse(f[0], ns, inv, out user) || !uint.TryParse(f[1], ns, inv, out id) ||
                !float.TryParse(f[2], ns, inv, out rate) || !long.TryParse(f[3], ns, inv, out expireMs)) return false;
            // Any value other than "1" reads as not condemned.
            condemned = f[4] == "1"; marker = f[5]; expireKey = f[6];
            // A parsed entry still fails when user is 0 or the rate is not positive, so zero-rate
            // summons are never restored or counted.
            return user != 0 && rate > 0f;
        }

        internal static long RestoredExpire(long expireMs, long nowMs, long graceMs)
        {
            // An expiry of zero or less means none was set, so it becomes now plus the grace
            // window.
            return expireMs <= 0 ? nowMs + graceMs : expireMs;
        }

        internal static float BurdenAfterRelog_OLD(float before) { return 0f; }

        // Suma stawek z zapisu: tylko wpisy niewygasłe i nieskazane.
        internal static float BurdenAfterRelog(string saved, long nowMs)
        {
            float total = 0f;
            if (string.IsNullOrEmpty(saved)) return 0f;
            foreach (string part in saved.Split('|'))
            {
                long user; uint id; float rate; long expireMs; bool condemned; string marker; string expireKey;
                if (!Decode(part, out user, out id, out rate, out expireMs, out condemned, out marker, out expireKey)) continue;
                // Unlike Restore, no grace window is applied here: an entry with expiry 0 passes
                // this check and is counted.
                if (expireMs > 0 && nowMs >= expireMs) continue;
                // Example: a live 1.3, a condemned 2.2 and an expired 3.5 sum to 1.3.
                if (!condemned) total += rate;
            }
            return total;
        }
    }
}

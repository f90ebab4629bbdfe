/*
 * Runs the Mannaz scan and keeps its marks in one shared MagiaMarkSet. TryActivate checks and
 * takes Eitr, unless MannazFlow already paid during Replay. It then drops the previous marks and
 * marks creatures or places within a radius set by the charge. Finally it starts the set's timer,
 * reports the cooldown and broadcasts the marks. For the creature type, full charge marks each
 * creature exactly, while lower charge turns creatures into fuzzed ground points through
 * CreatureZones. MarkFromPoint adds only unmarked creatures and extends the set. IsMarkable
 * filters every creature loop. ClearOwn lets the caster remove their own marks, and
 * ApplyRemotePackage loads marks sent by others.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using MagiaRuniczna;
using BepInEx.Configuration;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace RuneOfMannaz
{
    /// <summary>
    /// Oznaczenia runy Mannaz: adapter nad wspólnym zbiorem marek (MagiaMarkSet),
    /// skan celów i miejsc w zasięgu, rozsyłanie aktywnych marek do innych graczy.
    /// </summary>
    internal static class MannazMark
    {
        // Wspólny serwis w MagiaMarkSet; tu zostaje adapter Mannaza.
        static readonly MagiaRuniczna.MagiaMarkSet s_set = new MagiaRuniczna.MagiaMarkSet();

        public static bool IsActive { get { return s_set.IsActive; } }
        public static float Remaining { get { return s_set.Remaining; } }
        /// <summary>
        /// Small is set on every call before Tick, so it holds even after other code changes it.
        /// </summary>
        public static void TickVisuals() { s_set.Small = true; s_set.Tick(); }

        public static void ClearAll()
        {
            s_set.ClearAll();
            // Any clear, local or from elsewhere, also drops the own-cast flag, so OwnActive goes
            // false.
            s_ownCast = false;
        }

        // Czy aktywne oznaczenie pochodzi z mojego rzutu – pozwala je ręcznie zdjąć.
        static bool s_ownCast;
        /// <summary>
        /// Needs both an own cast and a set that is still active, so expiry ends it without a
        /// clear.
        /// </summary>
        public static bool OwnActive { get { return s_ownCast && IsActive; } }
        public static void ClearOwn()
        {
            if (!OwnActive) return;
            ClearAll();
            // The clear goes out through the same MannazSync channel as the mark packages. A
            // failed send is logged and the local clear still stands.
            try { var p = new ZPackage(); p.Write(0.1f); p.Write(0);
                MannazSync.Broadcast(p); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.ClearOwn#1", _e); }
            Msg("Mannaz: oznaczenia zdjęte");
            try { MagiaHintHud.Clear("Mannaz.mark"); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.ClearOwn#2", _e); }
        }

        public static void TryActivate(Player p, int level, float charge01 = 1f)
        {
            // Only the local player can cast. Calls for any other player return with no message.
            if (p == null || p != Player.m_localPlayer) return;
            level = RuneOfMannazPlugin.ClampLevel(level);
            float cost0 = RuneOfMannazPlugin.EitrCostFor(level);
            // Rate is floored at 0.01 and stays 1 if MagiaEnergy.Rate throws.
            float rate = 1f; try { rate = Mathf.Max(0.01f, MagiaEnergy.Rate()); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#1", _e); }
            float cost = cost0 * rate;
            if (MagiaCastFlow.MannazOn)
            { if (!MannazFlow.Replay) return; cost = 0f; }   // Replay zapłacony w przepływie
            // The 0.01 threshold treats a replay or near-zero cost as free, so neither the check
            // nor the payment runs.
            if (cost > 0.01f && !MagiaEnergy.Have(p, cost))
            { Msg("Mannaz: za mało Eitru"); return; }
            if (cost > 0.01f)
            {
                MagiaEnergy.Pay(p, cost0, EnergyUse.Cast);
                try { MagiaRuneStats.AddEitr(MagiaRuneId.Mannaz, cost0); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#2", _e); }
            }
            float dur = RuneOfMannazPlugin.DurationFor(level);
            float radius = RuneOfMannazPlugin.RadiusForCharge(charge01);
            float cd = RuneOfMannazPlugin.CooldownFor(level);
            // Each cast replaces all earlier marks. ClearAll also resets s_ownCast, which is set
            // again after marking.
            ClearAll();
            int n = 0;
            int placeKind = MannazPlaces.Current;
            // During Replay the scan centres on the position captured at Begin.
            Vector3 origin = MannazFlow.Replay ? MannazFlow.Origin : p.transform.position;
            int gradeStep = MannazPlaceRules.Step(charge01);
            float fuzz = MannazPlaceRules.Fuzz(charge01);
            int zones = 0;
            // Typ „istoty” + pełne nasycenie = czyste punkty na każdym stworze;
            // przy niepełnym nasyceniu stwory idą przez strefy z rozmyciem.
            if (placeKind == 0)
            {
                // Exact here means full charge. Each markable creature in range gets its own mark.
                if (MannazPlaceRules.Exact(charge01))
                {
                    foreach (var ch in Character.GetAllCharacters())
                    {
                        if (!IsMarkable(ch)) continue;
                        if (Vector3.Distance(origin, ch.transform.position) > radius) continue;
                        s_set.Add(ch, dur, MagiaRuniczna.MagiaMarkSet.KindFor(ch, 4));
                        n++;
                    }
                }
                else
                {
                    // A failure in the zone path is logged, and the cast still completes with the
                    // zone count at 0.
                    try { zones = CreatureZones(origin, radius, charge01, dur, out n); }
                    catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#zones", _e); }
                }
                try { MagiaRuniczna.MagiaRunicznaPlugin.Log?.LogInfo("[Mannaz] Stwory (0.40.582): " + n + " w " + radius.ToString("0") + " m, nasycenie " + (charge01*100f).ToString("0") + "% – stopień „" + MannazPlaceRules.StepName(gradeStep) + "”, " + (zones>0 ? zones + " stref ±" + fuzz.ToString("0") + " m" : "dokładnie")); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#log", _e); }
            }
            // Place types are scanned by MannazPlaces.Scan, which adds to the same set and returns
            // how many it added.
            if (placeKind != 0)
            {
                try { n += MannazPlaces.Scan(s_set, origin, radius, charge01, dur, placeKind); }
                catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#places", _e); }
            }
            // Activated only after all adds, with the level's duration.
            s_set.SetActive(dur);
            s_ownCast = true;
            try { MagiaRuneStats.AddCast(MagiaRuneId.Mannaz); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#3", _e); }
            try { MagiaRuneStats.AddSpec(MagiaRuneId.Mannaz, n); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#4", _e); }
            // The cooldown reaches the RuneCaster on the plugin object when one exists. Otherwise
            // it is skipped.
            try { var rc = RuneOfMannazPlugin.Instance != null ? RuneOfMannazPlugin.Instance.GetComponent<RuneCaster>() : null;
                if (rc != null) rc.NotifyCooldown(cd); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#5", _e); }
            try { BroadcastActiveMarks(dur); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#6", _e); }
            try { RuneSounds.PlayAt(RuneSounds.Kind.Cast, p.transform.position, 0.7f, 25f, 1f); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#7", _e); }
            string what = placeKind == 0 ? "celów" : MannazPlaceRules.Name(placeKind).ToLowerInvariant();
            try { MagiaRuniczna.MagiaBeltPas684.MannazAfterScan(origin, radius); }
            catch (System.Exception _e6) { MagiaRuniczna.MagiaLog.Site("MannazMark.PasWall", _e6); }
            string gradeHint = MannazPlaceRules.StepName(gradeStep)
                             + (fuzz > 0f ? " (±" + fuzz.ToString("0") + " m)" : "");
            // Zero results still count as a cast: the set is active, stats are recorded and the
            // cooldown has started.
            if (n <= 0)
                Msg(placeKind == 0 ? $"Mannaz: brak celów w {radius:0} m"
                                   : $"Mannaz: brak – {what} w {radius:0} m");
            else if (placeKind == 0)
                Msg($"Mannaz: {gradeHint} – stworów {n}  ({dur:0} s)");
            else
                Msg($"Mannaz: {what} – {n}, {gradeHint} ({dur:0} s)");
            // The hint tells the player that the right mouse button removes the marks, which is
            // the ClearOwn path.
            try { MagiaHintHud.Set("Mannaz.mark",
                      placeKind == 0
                      ? $"<color=#9EC8FF>Mannaz</color> {n} celów · {gradeHint} · {dur:0} sekund · {radius:0} m · [prawy przycisk myszy] zdejmij"
                      : $"<color=#9EC8FF>Mannaz</color> {what}: {n} · {gradeHint} · {dur:0} sekund · {radius:0} m · [prawy przycisk myszy] zdejmij",
                      3f); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.TryActivate#8", _e); }
        }

        // Dokłada w zasięgu nowe cele do istniejącego oznaczenia i przedłuża je;
        // już oznaczone zostają bez zmian.
        public static int MarkFromPoint(Vector3 origin, float radius, int level)
        {
            level = RuneOfMannazPlugin.ClampLevel(level);
            float dur = RuneOfMannazPlugin.DurationFor(level);
            int n = 0;
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!IsMarkable(ch)) continue;
                if (Vector3.Distance(origin, ch.transform.position) > radius) continue;
                // Creatures that are already marked keep their existing entry and duration.
                if (s_set.Has(ch)) continue;                         // branych zostawia
                s_set.Add(ch, dur, MagiaRuniczna.MagiaMarkSet.KindFor(ch, level));
                n++;
            }
            // The set is extended and broadcast only when something new was added. A scan that
            // finds nothing leaves the timer alone.
            if (n > 0) { s_set.Extend(dur); try { BroadcastActiveMarks(dur); } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.MarkFromPoint#1", _e); } }
            return n;
        }

        // Rozproszenie stworów na strefy: zebranie pozycji w zasięgu, wybór punktów
        // przez MannazPlaceRules, losowe przesunięcie o `fuzz` i osadzenie na gruncie.
        static int CreatureZones(UnityEngine.Vector3 origin, float radius, float charge01, float dur, out int n)
        {
            n = 0;
            // These are parallel lists: index i refers to the same creature in poz, xs, zs and ks.
            // Pick returns such indices.
            var poz = new List<Vector3>(32);
            var xs = new List<float>(32); var zs = new List<float>(32);
            var ks = new List<string>(32);
            foreach (var ch in Character.GetAllCharacters())
            {
                if (!IsMarkable(ch)) continue;
                Vector3 cp = ch.transform.position;
                if (Vector3.Distance(origin, cp) > radius) continue;
                poz.Add(cp); xs.Add(cp.x); zs.Add(cp.z); ks.Add("s"); n++;
            }
            float fuzz = MannazPlaceRules.Fuzz(charge01);
            string step = MannazPlaceRules.StepName(MannazPlaceRules.Step(charge01));
            var pick = MannazPlaceRules.Pick(xs, zs, ks, origin.x, origin.z, radius, 32, fuzz);
            // A new seed on each cast makes the offsets differ between casts. Within one cast each
            // offset depends only on the creature's position and this seed.
            int runseed = UnityEngine.Random.Range(1, int.MaxValue);
            int zones = 0;
            foreach (int i in pick)
            {
                MannazPlaceRules.Offset(MannazPlaceRules.Seed(poz[i].x, poz[i].z, runseed),
                                        fuzz, out float dx, out float dz);
                Vector3 at = new Vector3(poz[i].x + dx, poz[i].y, poz[i].z + dz);
                // The shifted point is put on the ground height at its new x and z. Without this
                // it could sit below or above the terrain.
                try // rozmyta pozycja nie dryfuje w glebe
                {
                    if (ZoneSystem.instance != null
                        && ZoneSystem.instance.GetGroundHeight(at, out var gh))
                        at.y = gh;
                } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.CreatureZones", _e); }
                // Picked creatures become fixed points, not character marks, so the markers do not
                // follow the creatures as they move.
                s_set.AddPoint(at, fuzz, 0, step, dur);
                zones++;
            }
            return zones;
        }

        internal static bool IsMarked(Character ch)
        {
            // Null is treated as not marked.
            return ch != null && s_set.Has(ch);
        }

        // Gracze, rzeczy noszone przez gracza, oswojone stwory, przywołańcy i ptaki
        // nie są celem; jelenie, dziki i greylingi zawsze są.
        internal static bool IsMarkable(Character ch)
        {
            // Exclusions run first, then the name allow-list, then the hostility and faction
            // tests. A deer that is tamed therefore stays unmarked.
            if (ch == null || ch.IsDead()) return false;
            try { if (ch.IsPlayer()) return false; } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.IsMarkable#1", _e); }
            if (WornByPlayer(ch)) return false;
            try { if (ch.IsTamed()) return false; } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.IsMarkable#2", _e); }
            try { if (ch.GetComponent<RuneOfDanceMacabre.DanceMinion>() != null) return false; } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.IsMarkable#3", _e); }
            string pfb = ""; try { pfb = Utils.GetPrefabName(ch.gameObject) ?? ""; } catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.IsMarkable#4", _e); }
            if (IsBirdPrefab(pfb)) return false;
            // The prefab name is matched as a case-insensitive substring, so any prefab containing
            // Deer counts.
            if (pfb.IndexOf("Deer", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (pfb.IndexOf("Boar", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (pfb.IndexOf("Greyling", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            try
            {
                // Creatures outside the hostile filter are still markable unless they belong to
                // Players or AnimalsVeg. An exception also makes them markable.
                if (MagiaHostileFilter.IsValidEnemy(ch, 0)) return true;
                var fac = ch.GetFaction();
                if (fac == Character.Faction.Players) return false;
                if (fac == Character.Faction.AnimalsVeg) return false;
                return true;
            }
            catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.L170", _e); }
            return true;
        }

        static bool WornByPlayer(Character ch)
        {
            // Walks every ancestor, so a character nested at any depth under a player is excluded.
            for (Transform t = ch.transform.parent; t != null; t = t.parent)
                if (t.GetComponent<Player>() != null) return true;
            return false;
        }

        // Wykaz ptaków wyłączonych ze znaczenia.
        internal static bool IsBirdPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            // bird1 and bird2 must match exactly, while the other names match anywhere in the
            // lowercased prefab.
            string p = prefab.ToLowerInvariant();
            return p.Contains("crow") || p.Contains("seagull")
                || p == "bird1" || p == "bird2" || p.Contains("chicken");
        }

        /// <summary>
        /// Sends the whole current set, with the given duration, to other players.
        /// </summary>
        private static void BroadcastActiveMarks(float dur) { MannazSync.Broadcast(s_set.Package(dur)); }

        internal static void ApplyRemotePackage(ZPackage pkg) { s_set.ApplyRemote(pkg); }

        static void Msg(string t)
        {
            // Does nothing when no local player exists.
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, t); }
            catch (System.Exception _e) { MagiaRuniczna.MagiaLog.Site("MannazMark.Msg#1", _e); }
        }
    }
}

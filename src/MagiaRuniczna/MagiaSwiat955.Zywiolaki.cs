/*
 * Scripted in-world test scenarios check two features: the rainbow trees (world counts, four
 * variants, which tools can chop them, staged growth) and the four elemental creatures
 * (registration, summon list, behaviour phases, damage dealt). InWorld970z waits for the local
 * player, picks a dry flat start point and stores the start position and facing directions in
 * shared statics. It then runs Zyw970, which patches Character.Damage once with DmgPre970 and
 * steps through one scenario coroutine per element. DmgPre970 fills static per-kind arrays that
 * the scenarios reset and read. Each check reports through OK970 or BAD970, and the s_ok970 and
 * s_bad970 totals are printed before Finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
        /// <summary>
        /// Reads all world ZDOs, then inspects the nearest wild mature tree, spawns and checks four
        /// variants, chops one, and forces growth on a sprout and a young tree.
        /// </summary>
        static IEnumerator Jotun970(Player pl, Vector3 P, Vector3 f, Vector3 right)
        {
            // --- Jotunowe Drzewa w ZDO i wizualnie
            int hT = "MagiaRuniczna_TeczoweDrzewo".GetStableHashCode();
            int hM = "MagiaRuniczna_TeczoweDrzewoMlode".GetStableHashCode();
            int hK = "MagiaRuniczna_TeczoweDrzewoKiel".GetStableHashCode();
            int nT = 0, nM = 0, nK = 0;
            // Slots 0 to 4 hold counts of the clamped mr966_var value; 0 is the default when
            // nothing is stored, and a stored 7 would be counted in slot 4, a -1 in slot 0.
            int[] nV = new int[5];
            var wild = new System.Collections.Generic.List<Vector3>();
            foreach (var kv in AllZ970())
            {
                ZDO z = kv.Value; if (z == null) continue;
                int pf = z.GetPrefab();
                // Only mature trees are counted by variant and collected as wild positions; young
                // trees and sprouts are only counted.
                if (pf == hT) { nT++; nV[Mathf.Clamp(z.GetInt("mr966_var", 0), 0, 4)]++; wild.Add(z.GetPosition()); }
                else if (pf == hM) nM++;
                else if (pf == hK) nK++;
            }
            string varInfo = "bez zapisu " + nV[0] + ", w1 " + nV[1] + ", w2 " + nV[2] + ", w3 " + nV[3] + ", w4 " + nV[4];
            // The threshold of 3 mature trees is the whole pass condition; young and sprout counts
            // are reported only.
            if (nT >= 3) OK970("Jotunowe Drzewa w świecie (ZDO): dojrzałe " + nT + ", młode " + nM
                + ", kiełki " + nK + "; warianty: " + varInfo);
            else BAD970("Jotunowe Drzewa w świecie: tylko " + nT + " dojrzałych (oczekiwane ≥ 3 z dosadzania)");
            if (wild.Count > 0)
            {
                // Ranks by horizontal XZ distance, so height is ignored; First cannot throw
                // because the list was checked to be non-empty.
                Vector3 near = wild.OrderBy(w => Utils.DistanceXZ(w, P)).First();
                R("najbliższe dzikie Jotunowe Drzewo " + Utils.DistanceXZ(near, P).ToString("0")
                    + " m w " + near.ToString("F0") + " biom " + Biome961(near));
                // podejście po suchym miejscu
                Park(pl, FindDry970(near + f * 16f, 2f, 2f) + Vector3.up * 0.3f);
                // The pause gives the area around the parked player time to load before the scan
                // below looks for a live object.
                yield return new WaitForSeconds(6f);
                Vector3 o = Ground961(near);
                Cam(o - f * 20f + right * 5f + Vector3.up * 6f, o + Vector3.up * 6f);
                yield return new WaitForSeconds(1.0f);
                yield return Shot("j01_dzikie_drzewo");
                s_camOn = false;
                bool dozyl = false;
                // Scans only instantiated net views: the name prefix plus the Mlode/Kiel
                // exclusions keep mature trees only, and the 1 m XZ match ties one of them to the
                // ZDO position found earlier.
                foreach (var zn in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                    if (zn != null && zn.name.StartsWith("MagiaRuniczna_TeczoweDrzewo")
                        && !zn.name.Contains("Mlode") && !zn.name.Contains("Kiel")
                        && Utils.DistanceXZ(zn.transform.position, near) < 1f) dozyl = true;
                if (dozyl) OK970("dzikie drzewo z dosadzania wczytuje się jako obiekt");
                else BAD970("dzikie drzewo z dosadzania: brak obiektu po podejściu");
                // Returns the player to the start point before the variant section moves them
                // elsewhere.
                Park(pl, P); yield return new WaitForSeconds(4f);
            }
            // --- pogoda: bezchmurne południe
            SkyClearNoon962();
            // --- odmiany drzewa: 4 obiekty obok siebie (var 1..4)
            Vector3 tp = FindDry970(P + right * 70f, 16f, 16f);
            R("odmiany drzewa: miejsce " + DryInfo970(tp));
            // Parks the player 14 m behind the site so they are nearby but not on top of the trees
            // being spawned.
            Park(pl, Ground961(tp - f * 14f) + Vector3.up * 0.5f);
            yield return new WaitForSeconds(5f);
            tp = Ground961(tp);
            List<GameObject> trees = new List<GameObject>();
            for (int i = 0; i < 4; i++)
            {
                // The offset (i - 1.5) * 9 places the four trees at -13.5, -4.5, 4.5 and 13.5 m
                // along right, centred on tp.
                GameObject t = Tmp(MagiaTeczoweDrzewo960.SpawnAt(Ground961(tp + right * ((i - 1.5f) * 9f)), 2, true));
                // Writes variants 1 to 4; a failure is logged per tree so the loop continues, and
                // the tree is still added so list index and variant stay aligned.
                try { if (t != null) t.GetComponent<ZNetView>().GetZDO().Set("mr966_var", i + 1); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Var", e); }
                trees.Add(t);
            }
            yield return new WaitForSeconds(1.5f);
            // A missing tree or missing variant component becomes -9, which fails the x >= 0 test
            // below.
            int[] vars = trees.Select(t => t != null ? t.GetComponent<MagiaTeczoweWariant966>() as MagiaTeczoweWariant966 : null)
                .Select(c => c != null ? c.Variant : -9).ToArray();
            // Passes only for four distinct non-negative values: 1,2,3,4 passes, while 1,1,3,4
            // fails on Distinct.
            if (vars.Distinct().Count() == 4 && vars.All(x => x >= 0))
                OK970("4 warianty drzewa: " + string.Join(",", vars.Select(x => x.ToString()).ToArray()));
            else BAD970("warianty drzewa: " + string.Join(",", vars.Select(x => x.ToString()).ToArray()));
            Park(pl, tp - f * 30f);
            Cam(tp - f * 30f + Vector3.up * 5f, tp + Vector3.up * 6f);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("j02_cztery_warianty");
            s_camOn = false;
            // --- ścinanie: brąz i żelazo nie ranią, czarny metal tnie
            GameObject tg = trees[0];
            if (tg != null)
            {
                var tzap = tg.GetComponent<ZNetView>().GetZDO();
                var tb = tg.GetComponent<TreeBase>();
                // The ZDO health falls back to the TreeBase default, or -1 without a TreeBase, so
                // the before and after readings use the same rule.
                float h0 = tzap.GetFloat(ZDOVars.s_health, tb != null ? tb.m_health : -1f);
                // The numbers 2, 3 and 4 go to HitTree960 as the tool level for the bronze, iron
                // and black metal labels.
                yield return HitTree960(tg, f, 2, "brąz");
                yield return new WaitForSeconds(0.4f);
                yield return HitTree960(tg, f, 3, "żelazo");
                yield return new WaitForSeconds(0.4f);
                float h1 = tzap.GetFloat(ZDOVars.s_health, tb != null ? tb.m_health : -1f);
                yield return HitTree960(tg, f, 4, "czarny metal");
                yield return new WaitForSeconds(0.6f);
                // If the tree was destroyed, Unity's overloaded null check or the invalid ZDO
                // yields -1, which is below h1 and still counts as damage.
                float h2 = tg != null && tzap.IsValid() ? tzap.GetFloat(ZDOVars.s_health, tb != null ? tb.m_health : -1f) : -1f;
                string cs = "ścinanie: zdrowie " + h0.ToString("0") + " → po brązie/żelazie " + h1.ToString("0")
                    + " → po czarnym metalu " + h2.ToString("0");
                // Expects health unchanged within 0.01 after bronze and iron, then strictly lower
                // after black metal.
                if (Mathf.Abs(h1 - h0) < 0.01f && h2 < h1) OK970(cs); else BAD970(cs);
            }
            // --- wzrost kiełka i młodego (etap 1800 s)
            Vector3 gp = FindDry970(tp + f * 18f, 3f, 9f);
            // The stage arguments 0 and 1 give a sprout and a young tree; the check below expects
            // each to advance one stage.
            GameObject kiel = Tmp(MagiaTeczoweDrzewo960.SpawnAt(gp, 0, false));
            GameObject mlodeG = Tmp(MagiaTeczoweDrzewo960.SpawnAt(Ground961(gp + right * 8f), 1, false));
            yield return new WaitForSeconds(4f);
            double now = ZNet.instance.GetTimeSeconds();
            try {
                // Backdating the start time by 1805 s puts both plants just past the 1800 s stage;
                // the cast to long drops the fraction.
                if (kiel != null) kiel.GetComponent<ZNetView>().GetZDO().Set("mr966_t0", (long)(now - 1805d));
                if (mlodeG != null) mlodeG.GetComponent<ZNetView>().GetZDO().Set("mr966_t0", (long)(now - 1805d));
            } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.GrowSet", e); }
            // Gives the growth logic time to notice the backdated time and swap the objects.
            yield return new WaitForSeconds(9f);
            string kielNa = RainbowTreeAt(gp), mlodeNa = RainbowTreeAt(Ground961(gp + right * 8f));
            string wzr = "wzrost po etapie: kiełek → " + kielNa + ", młode → " + mlodeNa;
            // Requires exact prefab names: sprout to young, young to mature.
            if (kielNa == "MagiaRuniczna_TeczoweDrzewoMlode" && mlodeNa == "MagiaRuniczna_TeczoweDrzewo")
                OK970(wzr);
            else BAD970(wzr);
            // posprzątaj drzewa w miejscach wzrostu
            foreach (var zn in UnityEngine.Object.FindObjectsOfType<ZNetView>())
                if (zn != null && zn.IsValid() && zn.name.StartsWith("MagiaRuniczna_TeczoweDrzewo")
                    && (Utils.DistanceXZ(zn.transform.position, gp) < 0.8f
                        || Utils.DistanceXZ(zn.transform.position, Ground961(gp + right * 8f)) < 0.8f))
                    Kill(zn.gameObject);
        }

        // ===================== ŻYWIOŁAKI 0.40.970 =====================

        internal static bool ZywiolakiTest970()
        {
            // The flag file lives in the BepInEx config folder; the test is enabled only when its
            // trimmed content is exactly 970z.
            string fp = Path.Combine(Paths.ConfigPath, FlagFile);
            return File.Exists(fp) && File.ReadAllText(fp).Trim() == "970z";
        }

        // trafienia gracza z atakiem Żywiołaka
        static void DmgPre970(Character __instance, HitData hit)
        {
            try
            {
                // Harmony prefix on Character.Damage; it returns void, so the original damage
                // always runs. Only hits on a Player from an attacker with MagiaZywiolak970 are
                // counted.
                if (hit == null || !(__instance is Player)) return;
                Character att = hit.GetAttacker();
                var z = att != null ? att.GetComponent<MagiaZywiolak970>() : null;
                if (z == null) return;
                // KindId indexes the four-slot statistics arrays, so any value outside 0 to 3 is
                // ignored.
                int k = z.KindId; if (k < 0 || k > 3) return;
                s_zHits[k]++;
                s_zFire[k] += hit.m_damage.m_fire;
                s_zFrost[k] += hit.m_damage.m_frost;
                s_zPierce[k] += hit.m_damage.m_pierce;
                s_zLight[k] += hit.m_damage.m_lightning;
                s_zBlunt[k] += hit.m_damage.m_blunt;
                // Push force keeps the largest single value, while the damage types are summed
                // across hits.
                s_zPush[k] = Mathf.Max(s_zPush[k], hit.m_pushForce);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970z.Dmg", e); }
        }

        /// <summary>
        /// Entry coroutine for the elemental test run.
        /// </summary>
        static IEnumerator InWorld970z()
        {
            // --- czekaj na postać i scenę (maks. 300 s)
            float t0 = UnityEngine.Time.realtimeSinceStartup;
            // Uses realtimeSinceStartup so the 300 s limit holds whatever the game time scale; on
            // timeout it reports and still calls Finish.
            while (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                if (UnityEngine.Time.realtimeSinceStartup - t0 > 300f) { R("BRAK postaci po 300 s"); Finish(); yield break; }
                yield return null;
            }
            Player pl = Player.m_localPlayer;
            CamPatch();
            // The fixed wait before setup lets the freshly loaded world settle.
            yield return new WaitForSeconds(12f);
            Setup956(pl); SkyClearNoon962();
            R("0.40.970z test Żywiołaków (v3): wersja 0.42.218, włączone " + MagiaZywiolaki970Rules.Enabled);
            s_zPre = "v3_"; MagiaZywiolak970.Trace = true;
            ClearInv970(pl);
            Vector3 P = FindDry970(pl.transform.position, 14f, 10f);
            // Flattens the view direction to the horizontal plane; when looking straight up or
            // down the result is near zero, so world forward is used instead.
            Vector3 f = pl.transform.forward; f.y = 0; if (f.sqrMagnitude < 1e-4f) f = Vector3.forward; f.Normalize();
            // Cross(up, f) gives the horizontal direction 90 degrees to the right of f, used for
            // side-by-side placement.
            Vector3 right = Vector3.Cross(Vector3.up, f);
            // Start point and directions are kept in statics for the camera and helper code shared
            // by the scenarios.
            s_P = P; s_platOn = false; s_f = f; s_right = right;
            s_back = Quaternion.LookRotation(f);
            Park(pl, P + Vector3.up * 1.5f); yield return new WaitForSeconds(6f);
            // Grounding after parking, once terrain is loaded, gives the real surface height.
            P = Ground961(P);
            if (!DryFlat970(P, 6f))
            {   // stromo: szukaj płaskiego suchego miejsca
                Vector3 q = FindDry970(P, 14f, 10f);
                // The player is re-parked and regrounded only when the search returned a different
                // point; otherwise the steep start is kept.
                if (q != P) { P = q; Park(pl, P + Vector3.up * 1.5f); yield return new WaitForSeconds(5f); P = Ground961(P); }
            }
            R("start po wczytaniu: " + DryInfo970(P));
            // Refreshes the stored start point after any relocation.
            s_P = P;
            Leftovers(P);
            Park(pl, P);
            yield return Zyw970(pl, P, f, right);
            s_camOn = false;

            // Printed after all scenarios have finished, since Zyw970 is awaited to completion.
            R("WYNIK 970: OK " + s_ok970 + ", BŁĘDY " + s_bad970);
            Finish();
        }

        /// <summary>
        /// Returns -1 for a missing or invalid object, which keeps it distinct from phase 0.
        /// </summary>
        static int ZFaza970(GameObject g)
        {
            var zn = g != null ? g.GetComponent<ZNetView>() : null;
            return zn != null && zn.IsValid() ? zn.GetZDO().GetInt("mr970_faza", 0) : -1;
        }

        static ZDO ZZdo970(GameObject g)
        {
            var zn = g != null ? g.GetComponent<ZNetView>() : null;
            return zn != null && zn.IsValid() ? zn.GetZDO() : null;
        }

        /// <summary>
        /// Casts to Character so the base health and stamina methods are called.
        /// </summary>
        static void Heal970(Player pl)
        {   // test: pełne zdrowie i wytrzymałość na czas sceny
            try { ((Character)pl).SetHealth(((Character)pl).GetMaxHealth()); ((Character)pl).AddStamina(999f); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970z.Heal", e); }
        }

        static void Ghost970(Player pl, bool on)
        {
            try { pl.SetGhostMode(on); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970z.Ghost", e); }
        }

        /// <summary>
        /// Ends when the predicate matches, the object is gone, or max seconds of scaled game time
        /// pass; callers re-read the phase themselves.
        /// </summary>
        static IEnumerator WaitFaza970(GameObject g, Func<int, bool> ok, float max)
        {
            float t = Time.time;
            while (g != null && !ok(ZFaza970(g)) && Time.time - t < max) yield return null;
        }

        static IEnumerator Zyw970(Player pl, Vector3 P, Vector3 f, Vector3 right)
        {
            // Patches Character.Damage once, checks registrations and the summon list, then runs
            // the four element scenarios in a fixed order.
            R("--- Żywiołaki ---");
            // --- rejestracja: komponent, łup, bryła
            if (!s_zPatched)
            {
                // The Harmony instance is created lazily and reused; if patching throws,
                // s_zPatched stays false so a later run tries again.
                try
                {
                    (s_h970 ?? (s_h970 = new Harmony("magiaruniczna.swiat970")))
                        .Patch(AccessTools.Method(typeof(Character), "Damage", new Type[] { typeof(HitData) }),
                            prefix: new HarmonyMethod(typeof(MagiaSwiat955), nameof(DmgPre970)));
                    s_zPatched = true;
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat970z.Patch", e); }
            }
            // A kind passes registration only with a prefab carrying MagiaZywiolak970 and
            // MonsterAI, a drop item whose first icon is set, and at least one mesh part.
            foreach (var s in MagiaZywiolaki970Rules.All)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(s.Prefab);
                GameObject drop = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(s.DropPrefab) : null;
                var ds = drop != null ? drop.GetComponent<ItemDrop>() : null;
                bool icon = ds != null && ds.m_itemData.m_shared.m_icons != null
                    && ds.m_itemData.m_shared.m_icons.Length > 0 && ds.m_itemData.m_shared.m_icons[0] != null;
                int parts = MagiaZywiolaki970.Meshes.TryGetValue(s.Prefab, out var ms) ? ms.Count : 0;
                bool rej = prefab != null && prefab.GetComponent<MagiaZywiolak970>() != null
                    && prefab.GetComponent<MonsterAI>() != null && drop != null && icon && parts > 0;
                string nm = prefab != null ? Localization.instance.Localize(prefab.GetComponent<Character>().m_name) : "?";
                string dn = ds != null ? Localization.instance.Localize(ds.m_itemData.m_shared.m_name) : "?";
                (rej ? (Action<string>)OK970 : BAD970)("rejestracja " + s.Prefab + ": prefab " + (prefab != null)
                    + ", nazwa „" + nm + "”, bryła " + parts + " części, łup " + s.DropPrefab + " „" + dn + "” ikona " + icon);
            }
            // --- przywołanie w Studni: lista zdarzeń
            int nz = MagiaStudnia963Rules.Summons.Count(e => e.Prefab != null && e.Prefab.StartsWith("MagiaRuniczna_Zywiolak"));
            (nz == 4 ? (Action<string>)OK970 : BAD970)("Studnia: Żywiołaki w Przywołaniu = " + nz);

            // --- kolejno: Ogień, Woda, Powietrze, Ziemia
            int idx = 0;
            foreach (var kind in new[] { MagiaZywiolaki970Rules.Kind.Fire, MagiaZywiolaki970Rules.Kind.Water,
                                          MagiaZywiolaki970Rules.Kind.Air, MagiaZywiolaki970Rules.Kind.Earth })
            {
                SkyClearNoon962();
                // idx 0 to 3 gives side offsets of -67.5, -22.5, 22.5 and 67.5 m, 40 m ahead, so
                // the four arenas are 45 m apart.
                Vector3 spot = FindDry970(P + f * 40f + right * ((idx - 1.5f) * 45f), 6f, 8f);
                idx++;
                // Reports whether the spot is more than 1.5 m above the level returned by Wl970.
                R(MagiaZywiolaki970Rules.Get(kind).Pl + ": miejsce " + DryInfo970(spot) + ", nad wodą " + (spot.y > Wl970() + 1.5f));
                // Ghost mode is on during placement; individual scenarios turn it off when the
                // creature should notice the player.
                Ghost970(pl, true);
                Park(pl, spot + Vector3.up * 0.3f);
                yield return new WaitForSeconds(3f);
                spot = Ground961(spot);
                // Any kind that is not Fire, Water or Air falls through to the Earth scenario.
                IEnumerator ph = kind == MagiaZywiolaki970Rules.Kind.Fire ? Fire970z(pl, spot, f, right)
                    : kind == MagiaZywiolaki970Rules.Kind.Water ? Water970z(pl, spot, f, right)
                    : kind == MagiaZywiolaki970Rules.Kind.Air ? Air970z(pl, spot, f, right)
                    : Earth970z(pl, spot, f, right);
                yield return ph;
                s_camOn = false;
                // After each kind: ghost off, full heal, and temporary objects cleared, so one
                // arena's leftovers and injuries do not carry into the next.
                Ghost970(pl, false);
                Heal970(pl);
                ClearTmp();
                yield return new WaitForSeconds(1f);
            }
            Ghost970(pl, false);
        }

        static UnityEngine.GameObject SpawnZ970(MagiaZywiolaki970Rules.Kind k, Vector3 at)
        {
            // Spawns 0.2 m above the ground and registers the object through Tmp so ClearTmp
            // removes it; on failure it reports and returns null, which callers check.
            var g = Tmp(Spawn(MagiaZywiolaki970Rules.Get(k).Prefab, Ground961(at) + Vector3.up * 0.2f, Quaternion.identity));
            if (g == null) BAD970("spawn " + MagiaZywiolaki970Rules.Get(k).Prefab);
            return g;
        }

        static void HitsReport970(int k, string label)
        {
            R(label + ": trafienia gracza " + s_zHits[k] + " (ogień " + s_zFire[k].ToString("0")
                + ", mróz " + s_zFrost[k].ToString("0") + ", przebicie " + s_zPierce[k].ToString("0")
                + ", błyskawica " + s_zLight[k].ToString("0") + ", obuch " + s_zBlunt[k].ToString("0")
                + ", odrzut maks. " + s_zPush[k].ToString("0") + ")");
        }

        /// <summary>
        /// Index 0 selects the fire slots in the hit statistics arrays.
        /// </summary>
        static IEnumerator Fire970z(Player pl, Vector3 spot, Vector3 f, Vector3 right)
        {
            int k = 0;
            GameObject go = SpawnZ970(MagiaZywiolaki970Rules.Kind.Fire, spot + f * 8f);
            if (go == null) yield break;
            yield return new WaitForSeconds(2.5f);
            CamAuto(go.transform.position + Vector3.up * 1.3f, -f + right * 0.5f, 6f, 1.6f);
            yield return new WaitForSeconds(0.5f);
            yield return Shot(MagiaSwiat955.s_zPre + "ogien_spokoj");
            (ZFaza970(go) == 0 ? (Action<string>)OK970 : BAD970)("Ogień w spoczynku (gracz niewidoczny): faza " + ZFaza970(go));

            // przesuwany Ogień powinien zostawić węgiel
            ZDO z = ZZdo970(go);
            // Coal is counted before the creature is moved, including stack sizes.
            int c0 = CountNear970("Coal", go.transform.position, 40f);
            // Five 4 m steps move the creature 20 m to the right; the Rigidbody position is set
            // too, so physics uses the new position.
            for (int i = 0; i < 5; i++)
            {
                Vector3 n = go.transform.position + right * 4f;
                n = Ground961(n) + Vector3.up * 0.3f;
                go.transform.position = n;
                var rb = go.GetComponent<Rigidbody>();
                if (rb != null) rb.position = n;
                yield return new WaitForSeconds(0.25f);
            }
            yield return new WaitForSeconds(1f);
            // The 40 m radius around the end point still covers the whole 20 m path.
            int c1 = CountNear970("Coal", go.transform.position, 40f);
            int wez = z != null ? z.GetInt("mr970_wegiel", 0) : -1;
            (wez >= 1 && c1 > c0 ? OK970 : (Action<string>)BAD970)("Ogień zostawia węgiel: ZDO " + wez + ", Coal w 40 m " + c0 + " → " + c1);
            // Only the hit counts are reset here; the damage sums keep accumulating.
            System.Array.Clear(s_zHits, 0, 4);

            // gracz widoczny tuż obok → faza 1 lub 2
            Vector3 dir = go.transform.forward; dir.y = 0f;
            // If the creature's forward is nearly vertical, -f is used so the player still lands
            // on a horizontal offset.
            if (dir.sqrMagnitude < 0.01f) dir = -f;
            dir.Normalize();
            // Puts the now visible player 3 m in front of the creature to trigger it.
            Park(pl, Ground961(go.transform.position + dir * 3f) + Vector3.up * 0.2f);
            Ghost970(pl, false);
            Heal970(pl);
            float tw = Time.time;
            // Allows up to 20 s for phase 1 or 2 and measures how long the reaction took.
            yield return WaitFaza970(go, x => x == 1 || x == 2, 20f);
            int f12 = ZFaza970(go);
            (f12 == 1 || f12 == 2 ? (Action<string>)OK970 : BAD970)("Ogień: wybuch przy zauważeniu gracza po "
                + (Time.time - tw).ToString("0.0") + " s (faza " + f12 + ")");
            yield return new WaitForSeconds(1.45f);
            CamAuto(go.transform.position + Vector3.up * 2.5f, -f + right, 10f, 3f);
            yield return new WaitForSeconds(0.1f);
            yield return Shot(MagiaSwiat955.s_zPre + "ogien_slup");
            // Waits at most 5 s more for the creature to reach phase 2.
            yield return WaitFaza970(go, x => x == 2, 5f);

            // ściany: drewno płonie, kamień nie — obok siebie
            Vector3 e = go.transform.position;
            // Both walls stand 1.2 m either side of the creature, so they get the same exposure
            // and only the material differs.
            var wood = Tmp(Spawn("woodwall", Ground961(e + right * 1.2f), Quaternion.LookRotation(right)));
            var stone = Tmp(Spawn("stone_wall_1x1", Ground961(e - right * 1.2f), Quaternion.LookRotation(right)));
            float w0 = Hp970(wood), s0 = Hp970(stone);
            Park(pl, Ground961(e + f * 1f) + Vector3.up * 0.2f);
            yield return new WaitForSeconds(1.2f);
            CamAuto(go.transform.position + Vector3.up * 1.4f, -f + right * 0.3f, 7f, 2f);
            yield return new WaitForSeconds(0.3f);
            yield return Shot(MagiaSwiat955.s_zPre + "ogien_plaszcz");
            yield return new WaitForSeconds(5f);
            float w1 = Hp970(wood), s1 = Hp970(stone);
            (ZFaza970(go) == 2 ? (Action<string>)OK970 : BAD970)("Ogień: płaszcz ognia po wybuchu (faza " + ZFaza970(go) + ")");
            (s_zHits[k] > 0 && s_zFire[k] > 0f ? (Action<string>)OK970 : BAD970)("Ogień rani gracza ogniem");
            // Burning is reported only; it does not count as a pass or a failure.
            bool burn = ((Character)pl).GetSEMan().HaveStatusEffect("Burning".GetStableHashCode());
            R("gracz płonie (SE Burning): " + burn);
            (wood != null && w1 < w0 - 0.01f ? (Action<string>)OK970 : BAD970)("Ogień pali drewno: ściana z drewna " + w0.ToString("0.00") + " → " + w1.ToString("0.00"));
            (stone != null && Mathf.Abs(s1 - s0) < 0.001f ? (Action<string>)OK970 : BAD970)("Ogień nie rusza kamienia: ściana z kamienia " + s0.ToString("0.00") + " → " + s1.ToString("0.00"));
            HitsReport970(k, "Ogień");
        }

        /// <summary>
        /// Returns the WearNTear health percentage, or -1 when the object or component is missing.
        /// </summary>
        static float Hp970(GameObject g)
        {
            var w = g != null ? g.GetComponent<WearNTear>() : null;
            return w != null ? w.GetHealthPercentage() : -1f;
        }

        /// <summary>
        /// Scans every world ZDO for the prefab hash within a 3D radius, not the XZ distance used
        /// elsewhere.
        /// </summary>
        static int CountNear970(string prefab, Vector3 c, float r)
        {
            int n = 0, h = prefab.GetStableHashCode();
            foreach (var kv in AllZ970())
            {
                var zz = kv.Value;
                if (zz == null || zz.GetPrefab() != h) continue;
                // Adds the stack size, so a stack of 3 coal counts as 3; a missing or zero stack
                // still counts as 1.
                if (Vector3.Distance(zz.GetPosition(), c) <= r) n += Mathf.Max(1, zz.GetInt(ZDOVars.s_stack, 1));
            }
            return n;
        }
    }
}

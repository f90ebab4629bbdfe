/*
 * Runs a scripted in-game test of the well piece as a coroutine, reporting each check through
 * OK970 or BAD970. It places a well on dry ground ahead of the player. It then checks that
 * catalogue rows are Locked while the boss global keys are absent, and that every cost item and
 * prefab in the catalogue exists. It opens and scrolls the [E] panel and fires each event and
 * summon, by day and then at night. Later stages check refusals: a cooldown, an empty inventory
 * and a dense ring of guard-stone ZDOs. The static flags s_msgLog and s_forceReady970 are raised
 * only around single requests, and the boss keys are removed again at the end.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
        /// <summary>
        /// f is the forward direction and right the sideways axis; both place the well and the
        /// parked player and are passed on to the beam and well screenshot helpers. Only a failure
        /// to set up the well ends the coroutine early; every later failure is logged and the test
        /// moves on.
        /// </summary>
        private static System.Collections.IEnumerator Studnia970(Player pl, Vector3 P, Vector3 f, Vector3 right)
        {
            Vector3 at = P;
            // These locals are declared outside the try because C# forbids yield return inside a
            // try that has a catch, and the well must outlive that block.
            GameObject well;
            MagiaStudnia963Piece piece;
            ZDO wz;
            try
            {
                // Searches for a dry spot starting 60 m in front of the player.
                at = FindDry970(P + f * 60f, 5.5f, 6f);
                R("studnia: miejsce " + DryInfo970(at));
                well = Tmp(MagiaStudnia963.SpawnAt(at, Quaternion.identity));
                piece = well != null ? well.GetComponent<MagiaStudnia963Piece>() : null;
                ZNetView m = well != null ? well.GetComponent<ZNetView>() : null;
                wz = m != null ? m.GetZDO() : null;
                // Every later step needs both the piece, for Eval, Interact and RequestSummon, and
                // the ZDO, for writing cooldown and event fields, so the test stops if either is
                // absent.
                if (piece == null || wz == null) { BAD970("studnia: brak prefabu/komponentu/ZDO"); yield break; }
                OK970("studnia postawiona " + at.ToString("F0") + " biom " + Biome961(at).ToString());
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Well", e); BAD970("studnia wyjątek " + e.Message); yield break; }

            yield return new WaitForSeconds(2f);
            // Snapshot of the characters present before any summon; the night cleanup compares
            // against it.
            s_base970 = SnapChars970();
            // From here on, distances and spawn rings are measured from where the well actually
            // stands, not from the searched point.
            at = well.transform.position;
            // Parks the player 2.8 m from the well on the side facing the starting point, raised
            // 0.2 m.
            Park(pl, at - f * 2.8f + Vector3.up * 0.2f);
            yield return new WaitForSeconds(1.5f);

            // --- 1. wszytkie zdarzenia zablokowane bez klucza (brak klucza na starcie testu) ---
            List<string> keys = MagiaStudnia963Rules.Events.Select((MagiaStudnia963Rules.EventSpec e) => e.BossKey)
                .Concat(MagiaStudnia963Rules.Summons.Select((MagiaStudnia963Rules.EventSpec e) => e.BossKey))
                .Where((string k) => !string.IsNullOrEmpty(k)).Distinct().ToList();
            // Removing every boss key means each row gated on a key has to evaluate as Locked in
            // the check below.
            try { foreach (string k in keys) ZoneSystem.instance.RemoveGlobalKey(k); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.RemKeys", e); }
            yield return new WaitForSeconds(0.5f);
            int locked = 0, checkd = 0;
            // Event rows use codes 0 to 16 and summon rows use 1000 plus their index; this offset
            // is how Eval and RequestSummon tell the two lists apart.
            for (int w = 0; w < 17; w++) { checkd++; if (St970(piece, pl, w) == MagiaStudnia963Rules.RowState.Locked) locked++; }
            for (int s = 0; s < MagiaStudnia963Rules.SummonCount; s++) { checkd++; if (St970(piece, pl, 1000 + s) == MagiaStudnia963Rules.RowState.Locked) locked++; }
            // The expected count is per row, not per distinct key: two events sharing one key both
            // count. Rows without a key must not be Locked. For example, 12 keyed events plus 3
            // keyed summons must give exactly 15 locked rows.
            int needKeys = MagiaStudnia963Rules.Events.Count((MagiaStudnia963Rules.EventSpec e) => !string.IsNullOrEmpty(e.BossKey)) +
                           MagiaStudnia963Rules.Summons.Count((MagiaStudnia963Rules.EventSpec e) => !string.IsNullOrEmpty(e.BossKey));
            if (locked == needKeys) OK970("bez władców zablokowane " + locked + "/" + checkd + " (zgodnie z katalogiem)");
            else BAD970("bez władców zablokowane " + locked + ", oczekiwane " + needKeys);

            // The keys are restored so the remaining steps see every row unlocked by boss
            // progress.
            try { foreach (string k in keys) ZoneSystem.instance.SetGlobalKey(k); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.SetKeys", e); }
            yield return new WaitForSeconds(0.5f);
            R("klucze władców ustawione: " + string.Join(",", keys.ToArray()));

            // --- 2. każde wydarzenie/przywołanie dostępne gdy spełnione (dzień, pusty plecak) ---
            System.Text.StringBuilder st = new System.Text.StringBuilder();
            // This only logs the daytime, empty-inventory states for inspection; no pass or fail
            // is decided from it.
            for (int w = 0; w < 17; w++) st.Append(MagiaStudnia963Rules.Events[w].Pl + "=" + St970(piece, pl, w).ToString() + "; ");
            R("stany wydarzeń (dzień, pusty plecak): " + st.ToString());
            // Clearing Length reuses the same builder for the summon list.
            st.Length = 0;
            for (int s = 0; s < MagiaStudnia963Rules.SummonCount; s++) st.Append(MagiaStudnia963Rules.Summons[s].Pl + "=" + St970(piece, pl, 1000 + s).ToString() + "; ");
            R("stany przywołań: " + st.ToString());
            List<string> missing = new List<string>();
            // An AnyTrophy cost has no fixed item, so only its Alt is looked up. Each missing name
            // is recorded as "Id:name" so one message lists all of them.
            foreach (MagiaStudnia963Rules.EventSpec e in MagiaStudnia963Rules.Events.Concat(MagiaStudnia963Rules.Summons))
            {
                foreach (MagiaStudnia963Rules.Cost c in e.Costs)
                {
                    if (!c.AnyTrophy && ObjectDB.instance.GetItemPrefab(c.Item) == null) missing.Add(e.Id + ":" + c.Item);
                    if (!string.IsNullOrEmpty(c.Alt) && ObjectDB.instance.GetItemPrefab(c.Alt) == null) missing.Add(e.Id + ":" + c.Alt);
                }
                if (!string.IsNullOrEmpty(e.Prefab) && ZNetScene.instance.GetPrefab(e.Prefab) == null) missing.Add(e.Id + ":" + e.Prefab);
            }
            // The host prefab names returned by MagiaStudnia968Rules.Host are checked for every
            // value of Kind, each prefixed with that kind.
            foreach (MagiaStudnia963Rules.Kind k in (MagiaStudnia963Rules.Kind[])System.Enum.GetValues(typeof(MagiaStudnia963Rules.Kind)))
                foreach (KeyValuePair<string, int> h in MagiaStudnia968Rules.Host(k))
                    if (ZNetScene.instance.GetPrefab(h.Key) == null) missing.Add(k.ToString() + ":" + h.Key);
            if (missing.Count == 0) OK970("wszystkie prefaby i koszty katalogu istnieją w grze");
            else BAD970("brakujące prefaby/przedmioty: " + string.Join(", ", missing.ToArray()));

            // --- 3. panel [E], jedna dolna krawędź, przewijania ---
            try { piece.Interact(pl, false, false); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Interact", e); }
            // Interact is called the way a player's [E] press would call it, so the panel's open
            // state is the result under test.
            yield return new WaitForSeconds(0.8f);
            if (MagiaStudnia963Panel.IsOpen) OK970("panel E otwarty przez Interact"); else BAD970("panel E NIE otwarty");

            s_camOn = false;
            yield return Shot("s01_panel_wydarzenia");
            // The panel instance and its scroll offset are private, so Traverse reflection is
            // used. A y offset of 100000 asks for a position far past the end of the list.
            object inst = null;
            try { inst = Traverse.Create(typeof(MagiaStudnia963Panel)).Field("s_inst").GetValue(); if (inst != null) Traverse.Create(inst).Field("_scroll").SetValue(new Vector2(0f, 100000f)); }
            catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Scroll", e); }
            yield return new WaitForSeconds(0.5f);
            yield return Shot("s02_panel_wydarzenia_dol");
            float sy = -1f;
            try { if (inst != null) sy = Traverse.Create(inst).Field("_scroll").GetValue<Vector2>().y; }
            catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.ScrollRd", e); }
            // A read-back value between 10 and 99999 is taken as the panel having clamped the
            // oversized offset to the real list height. Any other value is only logged, to be
            // checked on screenshot s02, and does not fail the test.
            if (sy > 10f && sy < 99999f) OK970("lista przewija się (przesunięcie po ograniczeniu " + sy.ToString("0") + " px)");
            else R("przewijanie: przesunięcie " + sy.ToString("0") + " (sprawdź zrzut s02)");
            // Switches to the summon tab, selects the first summon (code 1000) and resets the
            // scroll to the top before the next screenshot.
            try { if (inst != null) { Traverse.Create(inst).Field("_summonTab").SetValue(true); Traverse.Create(inst).Field("_sel").SetValue(1000); Traverse.Create(inst).Field("_scroll").SetValue(Vector2.zero); } }
            catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Tab", e); }
            yield return new WaitForSeconds(0.5f);
            yield return Shot("s03_panel_przywolanie");
            try { if (inst != null) Traverse.Create(inst).Field("_scroll").SetValue(new Vector2(0f, 100000f)); }
            catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Scroll2", e); }
            yield return new WaitForSeconds(0.5f);
            yield return Shot("s04_panel_przywolanie_dol");
            try { MagiaStudnia963Panel.Close(); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Close", e); }
            yield return new WaitForSeconds(0.4f);

            // These lists are shared by every Fire970 call. They stay empty until the test base
            // and the ring below fill them.
            List<Vector3> bases = new List<Vector3>(); List<Vector3> wards = new List<Vector3>();
            // Fate is fired twice with different trophies; only this first call passes true as the
            // last argument.
            yield return Fire970(pl, piece, wz, MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Fate), "TrophyWolf", "Rzut Losu (wilk)", at, wards, bases, true);
            yield return BeamShot970(well, f, right);
            yield return Fire970(pl, piece, wz, MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Fate), "TrophySerpent", "Rzut Losu (wąż)", at, wards, bases, false);
            yield return Fire970(pl, piece, wz, MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Raid), "TrophyDraugr", "Zastęp Trofeum (draugr)", at, wards, bases, false);
            // Together with Fate, Raid and the two night kinds below, this list names 17 kinds,
            // matching the 17 event rows checked earlier.
            foreach (MagiaStudnia963Rules.Kind k in new MagiaStudnia963Rules.Kind[] { MagiaStudnia963Rules.Kind.Eikthyr, MagiaStudnia963Rules.Kind.Forest, MagiaStudnia963Rules.Kind.Tremor, MagiaStudnia963Rules.Kind.Bear, MagiaStudnia963Rules.Kind.Bones, MagiaStudnia963Rules.Kind.Niflhel, MagiaStudnia963Rules.Kind.Sea, MagiaStudnia963Rules.Kind.Drakes, MagiaStudnia963Rules.Kind.Ulv, MagiaStudnia963Rules.Kind.Giant, MagiaStudnia963Rules.Kind.Yagluth, MagiaStudnia963Rules.Kind.Seekers, MagiaStudnia963Rules.Kind.Ashen })
            { int ix = MagiaStudnia963Rules.IndexOf(k); yield return Fire970(pl, piece, wz, ix, null, MagiaStudnia963Rules.Events[ix].Pl, at, wards, bases, false); }
            // Fires every summon from code 1000 to 1000 + SummonCount - 1.
            for (int i = 0; i < MagiaStudnia963Rules.SummonCount; i++) yield return Fire970(pl, piece, wz, 1000 + i, null, "przywołanie " + MagiaStudnia963Rules.Summons[i].Pl, at, wards, bases, false);

            yield return BeamTimer970(pl, piece, wz, at, wards, bases);
            yield return WellShots970(well, f, right);

            // --- 5. Fenrir i Gon tylko w nocy ---
            SkyNight962();
            // EnvMan.IsNight is only logged, so whether the night kinds really ran at night is
            // read from the report.
            yield return new WaitForSeconds(2f);
            R("noc: EnvMan.IsNight=" + EnvMan.IsNight());
            yield return Fire970(pl, piece, wz, MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Wolf), null, "Dzieci Fenrira (noc)", at, wards, bases, false);
            yield return Fire970(pl, piece, wz, MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Gon), null, "Upiorny Gon (noc)", at, wards, bases, false);
            yield return new WaitForSeconds(3f);
            // Gon is cancelled after 3 s, and 4 s more pass before leftovers are counted.
            try { UpiornyGonStop970(); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.GonStop", e); }
            yield return new WaitForSeconds(4f);
            int gonLeft = 0;
            // Each character that NewChars970 reports against the s_base970 snapshot is killed and
            // counted.
            foreach (ZDO nz in NewChars970(s_base970)) { KillZ970(nz); gonLeft++; }
            R("sprzątanie po Gonie: usunięto " + gonLeft.ToString() + " stworów");
            SkyClearNoon962();
            yield return new WaitForSeconds(1.5f);

            // --- 6. odmowa serwera (odnowienie) zwraca ofiarę ---
            int tremor = MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Tremor);
            ClearInv970(pl);
            // Clearing mr963_ev and mr963_until leaves no event active. The Tremor cooldown is
            // then pushed 5000 s ahead, so the only reason left to refuse is that cooldown.
            wz.Set("mr963_ev", -1); wz.Set("mr963_until", 0L);
            wz.Set(MagiaStudnia963Rules.CdKey(tremor), (long)(ZNet.instance.GetTimeSeconds() + 5000));
            GiveCosts970(pl, MagiaStudnia963Rules.Events[tremor], null);
            int before0 = CostCount970(pl, MagiaStudnia963Rules.Events[tremor]);
            // s_forceReady970 is held only for the synchronous RequestSummon call, while s_msgLog
            // stays on through the 1.5 s wait so the reply is logged too.
            s_forceReady970 = true; s_msgLog = true;
            try { piece.RequestSummon(tremor); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Deny", e); }
            s_forceReady970 = false;
            yield return new WaitForSeconds(1.5f);
            s_msgLog = false;
            int after0 = CostCount970(pl, MagiaStudnia963Rules.Events[tremor]);
            // A pass needs items to have been given and then handed back in full: before0 = 3
            // passes only with after0 = 3, and before0 = 0 always fails.
            if (before0 > 0 && after0 == before0) OK970("odmowa serwera (odnowienie) – ofiara wróciła: " + before0 + " → " + after0);
            else BAD970("odmowa serwera – ofiara " + before0 + " → " + after0);
            // Clears the cooldown so Tremor is not blocked for later steps.
            wz.Set(MagiaStudnia963Rules.CdKey(tremor), 0L);

            // --- 7. brak ofiary odmawia ---
            ClearInv970(pl);
            int raid2 = MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Raid);
            // With no event active, no cooldown and an emptied inventory, a missing offering is
            // the only thing that can stop the Raid.
            wz.Set("mr963_ev", -1); wz.Set("mr963_until", 0L); wz.Set(MagiaStudnia963Rules.CdKey(raid2), 0L);
            HashSet<ZDOID> before = SnapChars970();
            s_msgLog = true;
            try { piece.RequestSummon(raid2); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.NoOff", e); }
            s_msgLog = false;
            yield return new WaitForSeconds(1.5f);
            List<ZDO> nw = NewChars970(before);
            if (nw.Count == 0) OK970("bez ofiary – nic się nie pojawiło"); else BAD970("bez ofiary pojawiło się " + nw.Count);
            // Anything that did appear is removed so it does not skew later counts.
            foreach (ZDO z in nw) KillZ970(z);

            List<GameObject> placed = new List<GameObject>();
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    // The four cardinal directions, 0°, 90°, 180° and 270°, each give a guard
                    // stone 90 m out.
                    Vector3 nrm = Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward;
                    Vector3 gp = G970(at + nrm * 90f);
                    // If the ground there is below Wl970() + 0.5, the direction is turned in 7°
                    // steps, at most 11 times (up to 77°), looking for land.
                    for (int a = 1; a < 12 && gp.y < Wl970() + 0.5f; a++) gp = G970(at + Quaternion.Euler(0f, a * 7f, 0f) * nrm * 90f);
                    if (gp.y < Wl970() + 0.5f) { R("Strażnik " + i.ToString() + ": tylko woda – pomijam"); continue; }
                    GameObject my968 = Spawn("guard_stone", gp, Quaternion.identity);
                    if (my968 != null) { placed.Add(my968); wards.Add(gp); Creator970(my968, pl); }
                    GameObject my968b;
                    // Walls go on the diagonals, 45° from each guard, at 160, 172 and 184 m.
                    // Points under water are skipped individually.
                    Vector3 nb = Quaternion.Euler(0f, 45f + i * 90f, 0f) * Vector3.forward;
                    for (int b = 0; b < 3; b++)
                    {
                        Vector3 bp = G970(at + nb * (160f + b * 12f));
                        if (bp.y < Wl970() + 0.5f) continue;
                        my968b = Spawn("woodwall", bp, Quaternion.identity);
                        if (my968b != null) { placed.Add(my968b); bases.Add(bp); Creator970(my968b, pl); }
                    }
                }
                R("baza testowa: Strażniki " + wards.Count + " (90 m), budowle " + bases.Count + " (160–184 m)");
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Base", e); BAD970("baza testowa wyjątek " + e.Message); }
            yield return new WaitForSeconds(2f);

            // Summon 1000 is fired ten times, then Drakes and summon 1015, all while the test base
            // is standing.
            for (int i = 0; i < 10; i++)
                yield return Fire970(pl, piece, wz, 1000, null, "baza: dzik #" + (i + 1), at, wards, bases, false);
            yield return Fire970(pl, piece, wz, MagiaStudnia963Rules.IndexOf(MagiaStudnia963Rules.Kind.Drakes), null, "baza: Skrzydła Moder", at, wards, bases, false);
            yield return Fire970(pl, piece, wz, 1015, null, "baza: wąż (woda)", at, wards, bases, false);

            // --- 10. pierścień Strażników 60–540 m: brak miejsca odmawia ---
            List<GameObject> ringG = new List<GameObject>();
            try
            {
                // The radii run 60, 115, and so on up to 500 m; 555 exceeds 540, giving nine
                // rings. n = max(6, ceil(2πr/60)) keeps about 60 m of arc between stones: 7 on the
                // 60 m ring and 53 on the 500 m ring.
                for (float r = 60f; r <= 540f; r += 55f)
                {
                    int n = Mathf.Max(6, Mathf.CeilToInt(2f * Mathf.PI * r / 60f));
                    for (int a = 0; a < n; a++)
                    {
                        Vector3 q = at + Quaternion.Euler(0f, a * 360f / n, 0f) * Vector3.forward * r;
                        q.y = MagiaZjawy.Height(q.x, q.z);
                        // The stones are created only as persistent ZDOs at terrain height, with
                        // the player recorded as creator. Each is kept in s_ringZ970 so it can be
                        // destroyed afterwards.
                        ZDO z = ZDOMan.instance.CreateNewZDO(q, "guard_stone".GetStableHashCode());
                        z.SetPrefab("guard_stone".GetStableHashCode());
                        z.Persistent = true;
                        z.Set(ZDOVars.s_creator, (long)pl.GetPlayerID());
                        ringG.Add(null); wards.Add(q); s_ringZ970.Add(z);
                    }
                }
                R("baza dookoła: " + s_ringZ970.Count.ToString() + " Strażników (ZDO) 60–540 m");
            }
            catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Ring", e); BAD970("pierścień baz wyjątek " + e.Message); }
            ClearInv970(pl);
            // Code 1000 is the first summon. It gets a full offering and a cleared cooldown, so
            // only the lack of free space can refuse it.
            int full = 1000;
            wz.Set(MagiaStudnia963Rules.CdKey(full), 0L);
            GiveCosts970(pl, MagiaStudnia963Rules.Summons[0], null);
            int before2 = CostCount970(pl, MagiaStudnia963Rules.Summons[0]);
            before = SnapChars970();
            s_msgLog = true;
            try { piece.RequestSummon(full); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.Full", e); }
            yield return new WaitForSeconds(2f);
            s_msgLog = false;
            nw = NewChars970(before);
            int after2 = CostCount970(pl, MagiaStudnia963Rules.Summons[0]);
            // A pass needs no new characters and an unchanged offering count. On failure, Where970
            // adds the prefab and horizontal distance of up to six spawns.
            if (nw.Count == 0 && after2 == before2) OK970("brak miejsca poza bazą do 500 m – odmowa, ofiara wróciła (" + before2 + " → " + after2 + ")");
            else { BAD970("brak miejsca: stworów " + nw.Count + ", ofiara " + before2 + " → " + after2 + Where970(nw, at, wards, bases));
                foreach (ZDO z in nw) KillZ970(z); }
            wz.Set(MagiaStudnia963Rules.CdKey(full), 0L);
            // Ownership is taken for this session before each ring ZDO is destroyed; a failure on
            // one is logged and the loop continues.
            foreach (ZDO z in s_ringZ970) { try { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.RingDel", e); } }
            s_ringZ970.Clear();
            foreach (GameObject g in placed) Kill(g);
            ClearInv970(pl);

            // The boss keys are removed again, leaving them absent as at the start of the first
            // check.
            try { foreach (string k in keys) ZoneSystem.instance.RemoveGlobalKey(k); } catch (System.Exception e) { MagiaLog.Site("MagiaSwiat970.RemKeys2", e); }
        }

        private static void UpiornyGonStop970()
        {
            // Logs the value UpiornyGon.Cancel returns.
            R("Upiorny Gon przerwany: " + UpiornyGon.Cancel());
        }

        private static MagiaStudnia963Rules.RowState St970(MagiaStudnia963Piece piece, Player pl, int code)
        {
            int a, b;
            string c, d;
            // Eval's four out values are discarded; only the row state is returned.
            return piece.Eval(code, pl, out a, out b, out c, out d);
        }

        private static string Where970(List<ZDO> nw, Vector3 well, List<Vector3> wards, List<Vector3> bases)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            // Lists at most six spawns, each with its prefab name and horizontal distance in
            // metres from the well.
            foreach (ZDO z in nw.Take(6)) s.Append(" [" + PrefabName970(z) + " " + Utils.DistanceXZ(z.GetPosition(), well).ToString("0") + " m]");
            return s.ToString();
        }

        /// <summary>
        /// Measures one summon's beam. It waits up to 20 s for older beams to vanish, then fires
        /// summon 1000 and reads _born from the first beam. It polls every 0.1 s for up to 25 s,
        /// recording the most beams seen at once and the time the last one disappears.
        /// </summary>
        private static System.Collections.IEnumerator BeamTimer970(Player pl, MagiaStudnia963Piece piece, ZDO wz, Vector3 at, List<Vector3> wards, List<Vector3> bases)
        {
            // Czekaj aż poprzednie słupy znikną, dopiero potem pomiar
            float wEnd = UnityEngine.Time.time + 20f;
            while (UnityEngine.Time.time < wEnd && UnityEngine.Object.FindObjectsOfType<MagiaStudnia968Beam>().Length > 0)
                yield return new WaitForSeconds(0.2f);
            R("słup: przed pomiarem obiektów " + UnityEngine.Object.FindObjectsOfType<MagiaStudnia968Beam>().Length);
            yield return Fire970(pl, piece, wz, 1000, null, "słup – pomiar (dzik)", at, wards, bases, false);
            MagiaStudnia968Beam[] arr = UnityEngine.Object.FindObjectsOfType<MagiaStudnia968Beam>();
            if (arr.Length == 0) { BAD970("słup: brak obiektu po przywołaniu"); yield break; }
            // life subtracts _born from Time.time, so the result is only meaningful if _born is
            // stored on that same clock.
            float born = HarmonyLib.Traverse.Create(arr[0]).Field("_born").GetValue<float>();
            int maxCount = arr.Length;
            float gone = -1f;
            float stop = UnityEngine.Time.time + 25f;
            while (UnityEngine.Time.time < stop)
            {
                int n = UnityEngine.Object.FindObjectsOfType<MagiaStudnia968Beam>().Length;
                if (n > maxCount) maxCount = n;
                if (n == 0) { gone = UnityEngine.Time.time; break; }
                yield return new WaitForSeconds(0.1f);
            }
            yield return new WaitForSeconds(3f);
            int after = UnityEngine.Object.FindObjectsOfType<MagiaStudnia968Beam>().Length;
            // For example, _born = 100.0 and disappearance at 109.8 give life 9.8 s. If the beam
            // never vanishes within 25 s, life stays -1 and is reported as "> 25 s".
            float life = gone > 0f ? gone - born : -1f;
            string d = "słup: czas życia " + (life >= 0f ? life.ToString("0.0") + " s" : "> 25 s") + " (limit 10 s z gaśnięciem: " + 8.5f.ToString() + " + " + 1.5f.ToString() + " s), obiektów naraz maks. " + maxCount.ToString() + ", wrócił po zgaśnięciu " + after.ToString();
            // A pass needs life of at most 10.05 s, never more than one beam at once, and none
            // back 3 s after it went out.
            if (life >= 0f && life <= 10.05f && maxCount == 1 && after == 0) OK970(d); else BAD970(d);
        }
    }
}

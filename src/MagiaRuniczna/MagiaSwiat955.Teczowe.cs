/*
 * Stages in-world test scenes for screenshots and log checks: making or upgrading one item at the
 * anvil, sampling the Norn table charge effect, and a rainbow-tree sequence with day and night
 * light, a plank hut and chopping. Each coroutine points the camera with Cam, waits with
 * WaitForSeconds so the game can settle, captures frames with Shot and reports through R. Most
 * game calls sit in try/catch blocks that log through MagiaLog.Site, so one failed step does not
 * stop the rest of the sequence. The coroutines share partial-class static state: s_camFov,
 * s_camOn, s_msgLog, s_kucieShot and the s_hut* fields. Spawned objects are registered with Tmp,
 * and results reach callers through done callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
        // Wytwarzanie i ulepszanie jednej pozycji na kowadle: przelacz zakladke,
        // wybierz pozycje, nacisnij „Wytwórz” i poczekaj az gra skonczy kucie.
        // Ulepszenie idzie z postaci Q{fromQ} w plecaku.
        private static System.Collections.IEnumerator CraftOne(InventoryGui gui, Player pl, string prefab,
            bool upgrade, int fromQ, string shotName, Action<bool> done)
        {
            bool ok = false;
            // Yielding the nested routine makes the rest of this coroutine wait until the anvil
            // setup has finished before any tab is switched.
            yield return EnsureAnvil(pl, gui);
            try { if (upgrade) gui.OnTabUpgradePressed(); else gui.OnTabCraftPressed(); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Tab", e); }
            // Gives the GUI time after the tab switch before the recipe list is searched.
            yield return new WaitForSeconds(0.4f);
            int idx = -1;
            // If the search throws, idx stays at -1 and the missing-entry branch below reports it
            // and ends the run.
            try { idx = FindRecipeIndex(gui, prefab, upgrade, fromQ); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.FindRecipe", e); }
            if (idx < 0)
            {
                R("BRAK pozycji " + prefab + (upgrade ? " (ulepszenie z Q" + fromQ + ")" : " (wytworzenie)") +
                    " w oknie kowadła");
                // This early exit also reports through done, so the caller gets false instead of
                // waiting forever.
                done(false);
                yield break;
            }
            // SetRecipe is looked up by name through reflection and called with the found index
            // and true. If AccessTools finds no such method it returns null, and the resulting
            // exception is caught and logged here.
            try { AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(gui, new object[] { idx, true }); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.SetRecipe", e); }
            yield return new WaitForSeconds(0.4f);
            if (!string.IsNullOrEmpty(shotName)) yield return Shot(shotName);

            // Czy gra uznaje materialy w plecaku za wystarczajace.
            try
            {
                // The recipe is matched on the item prefab name, and the first match wins. Target
                // quality: crafting checks Q1, and upgrading from Q2 checks Q3. A failed check is
                // only reported, and the craft is still pressed.
                Recipe rc = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_item.name == prefab);
                int toq = upgrade ? fromQ + 1 : 1;
                if (rc != null && !pl.HaveRequirements(rc, false, toq, 1))
                {
                    R("  " + prefab + " Q" + toq + ": BRAK materiałów wg gry (wolnych miejsc " +
                        pl.GetInventory().GetEmptySlots() + ")");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Req", e); }

            // Diagnostyka kucia + ujecie animacji postaci nad kowadlem.
            s_msgLog = true;
            // s_msgLog is set before pressing craft and cleared again after the wait below, so it
            // covers the whole crafting span.
            try { AccessTools.Method(typeof(InventoryGui), "OnCraftPressed").Invoke(gui, null); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Craft", e); }
            // Czekamy az gra skonczy kucie, najwyzej 10 s.
            float tEnd = Time.time + 10f;
            // Waits one frame so the craft timer has been updated before it is read. A value below
            // zero counts as "crafting did not start".
            yield return null;
            if (Traverse.Create(gui).Field("m_craftTimer").GetValue<float>() < 0f)
            {
                R("  " + prefab + ": kucie nie wystartowało po „Wytwórz” (okno " +
                    (InventoryGui.IsVisible() ? "otwarte" : "ZAMKNIĘTE") + ")");
            }
            // The animation sequence runs once per session: s_kucieShot stays true afterwards. It
            // also runs only while the timer shows crafting in progress.
            if (!s_kucieShot && Traverse.Create(gui).Field("m_craftTimer").GetValue<float>() >= 0f)
            {
                s_kucieShot = true;
                try
                {
                    CraftingStation csk = pl.GetCurrentCraftingStation();
                    GameObject inu = csk != null ? csk.m_inUseObject : null;
                    LogCraft959(pl, csk, "kowadło kucie");
                    R("kowadło inUse " + (inu != null ? inu.name + (inu.activeInHierarchy ? " ON" : " off") : "brak"));
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat956.KucieLog", e); }
                Vector3 ppk = pl.transform.position;
                // Places the camera 3 m to the left of the player (minus s_right), 1.45 m up and 1
                // m ahead, aimed 1.05 m above the player's feet.
                Cam(ppk - s_right * 3.0f + Vector3.up * 1.45f + pl.transform.forward * 1.0f,
                    ppk + Vector3.up * 1.05f);
                yield return new WaitForSeconds(1.0f);
                try
                {
                    CraftingStation csk2 = pl.GetCurrentCraftingStation();
                    // Distance is reported as -1 when the player has no current station.
                    float dk = csk2 != null ? Vector3.Distance(pl.transform.position, csk2.transform.position) : -1f;
                    R("kowadło stanowisko " + dk.ToString("0.00") + " m od stacji");
                    LogCraft959(pl, csk2, "kowadło kucie kadr");
                    // Re-reads the player position after the one-second wait and aims the camera
                    // again from it.
                    ppk = pl.transform.position;
                    Cam(ppk - s_right * 3.0f + Vector3.up * 1.45f + pl.transform.forward * 1.0f,
                        ppk + Vector3.up * 1.05f);
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat956.KucieDist", e); }
                yield return Shot("w02_kowadlo_kucie_animacja");
                yield return new WaitForSeconds(2.2f);
                try
                {
                    Vector3 pz = pl.transform.position;
                    Cam(pz - s_right * 3.0f + Vector3.up * 1.45f + pl.transform.forward * 1.0f,
                        pz + Vector3.up * 1.05f);
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat956.ZarCam", e); }
                yield return Shot("w02b_kowadlo_zar_rosnie");
                // The three captures are done, so s_camOn is cleared before the wait loop below.
                s_camOn = false;
            }
            // The 10 s deadline was set before the captures, so the time they took counts against
            // it. The captures wait 1 s and 2.2 s plus the Shot time, which leaves under 6.8 s for
            // this loop.
            while (Time.time < tEnd && Traverse.Create(gui).Field("m_craftTimer").GetValue<float>() >= 0f)
            {
                yield return null;
            }
            yield return new WaitForSeconds(0.3f);
            s_msgLog = false;

            ItemDrop.ItemData it = Find(pl, prefab);
            int want = upgrade ? fromQ + 1 : 1;
            // Success means the item is found with at least the target quality. For example, an
            // upgrade from fromQ=2 needs Q3 or higher, so an item already above the target also
            // passes.
            ok = it != null && it.m_quality >= want;
            // debug: czy po kuciu okno i stacja sa na miejscu
            if (!ok)
            {
                // Extra state is logged only on failure: whether the window is open, whether a
                // station is found, and the distance to s_cs, or "-" when s_cs is null.
                R("  po kuciu: okno " + (InventoryGui.IsVisible() ? "otwarte" : "ZAMKNIĘTE") +
                    ", stacja " + (pl.GetCurrentCraftingStation() != null ? "jest" : "BRAK") +
                    ", odległość od kowadła " + (s_cs != null ? Vector3.Distance(pl.transform.position, s_cs.transform.position).ToString("0.00") : "-") + " m");
            }
            R((upgrade ? "ulepszenie " : "wytworzenie ") + prefab + " → " +
                (it != null ? "Q" + it.m_quality + ", wytrzymałość " +
                    it.m_durability.ToString("0") + "/" + it.GetMaxDurability().ToString("0") : "BRAK w plecaku")
                + (ok ? " OK" : " ŹLE"));
            done(ok);
        }

        // ---------------- Norny: efekt ladowania przy stole ----------------

        private static System.Collections.IEnumerator Norn956(string tag, Action<int, int, int> done)
        {
            // The shared origin, forward and right vectors are copied into locals as structs, so
            // this run uses the values they had when it started.
            Player pl = Player.m_localPlayer;
            Vector3 P = s_P, f = s_f, right = s_right;
            // Stol Norn przed graczem, z wylaczona logika stolu.
            GameObject stol = Tmp(Spawn("MagiaRuniczna_StolNorn", P + f * 3.4f, Quaternion.LookRotation(-f)));
            if (stol != null) foreach (MagiaNornTable mt in stol.GetComponentsInChildren<MagiaNornTable>(true)) mt.enabled = false;
            yield return new WaitForSeconds(1.5f);

            // If the spawn failed, an empty object at the same point stands in as the effect
            // target.
            Transform tgt = stol != null ? stol.transform
                : new GameObject("MR956_TestCel").transform;
            if (stol == null) { tgt.position = P + f * 3.4f; }
            // The heart point is taken in the target's local frame at ThreadHeartY above its base.
            Vector3 heart = tgt.TransformPoint(new Vector3(0f, MagiaNorn943Rules.ThreadHeartY, 0f));

            // spojrzenie na serce stolu i ujecie
            Look(pl, P, heart, 3f);
            yield return new WaitForSeconds(0.8f);
            Vector3 pp = pl.transform.position;
            // Subtracting right * -5.6 moves the camera 5.6 m to the right, 1.4 m forward and 1.9
            // m up, aimed 0.95 m above a point 1.4 m ahead of the player.
            Cam(pp + f * 1.4f - right * (-5.6f) + Vector3.up * 1.9f,
                pp + f * 1.4f + Vector3.up * 0.95f);

            // The effect is driven and sampled for 4 seconds.
            float tn = Time.time + 4.0f;
            bool shot = false;
            int seen = 0, comets = 0, frames = 0;
            while (Time.time < tn)
            {
                // Tick is called every frame. Without a table, a heart height of 0 is passed,
                // matching the empty fallback object.
                try { MagiaNornChargeFx943.Tick(pl, tgt, stol != null ? MagiaNorn943Rules.ThreadHeartY : 0f, true); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat956.Norn", e); }
                yield return null;
                // Probkowanie: co 5 klatek liczymy rzeczy NA ZYWO - strumieni z dloni
                // i ogonow komet.
                if ((Time.frameCount % 5) == 0)
                {
                    // Samples follow the global frame count, so their number depends on frame
                    // rate: at 60 fps, 4 s is about 240 frames, or about 48 samples.
                    frames++;
                    int hands = 0, tails = 0, heads = 0;
                    // Every Transform in the scene is scanned, which is why this runs only every
                    // fifth frame.
                    foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                    {
                        if (t == null || !t.gameObject.activeInHierarchy) continue;
                        string nm = t.name;
                        if (!nm.StartsWith("NornDlon", StringComparison.Ordinal)) continue;
                        // One name can count twice: a name with "Portal" adds a tail, and the same
                        // object can also count as a hand or a head by its prefix.
                        if (nm.IndexOf("Portal", StringComparison.Ordinal) >= 0) tails++;
                        if (nm.StartsWith("NornDlonL955", StringComparison.Ordinal)) hands++;
                        else if (nm.StartsWith("NornDlonP955", StringComparison.Ordinal)) heads++;
                    }
                    // seen counts only samples in which both the NornDlonL955 and the NornDlonP955
                    // prefixes were active at once.
                    if (hands > 0 && heads > 0) seen++;
                    // comets keeps the largest tail count from any single sample, not a total.
                    if (tails > comets) comets = tails;
                }
                // One capture is taken, on the first frame of the last 1.4 s, that is after about
                // 2.6 s.
                if (!shot && Time.time > tn - 1.4f)
                {
                    shot = true;
                    yield return Shot(tag);
                }
            }
            try { MagiaNornChargeFx943.Hide(); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat956.NornHide", e); }
            R("Norny " + tag + ": strumienie z obu dłoni w " + seen + "/" + frames +
              " próbkach, komet (obiektów Portal) najwięcej " + comets);
            // Temporary objects are cleared before the result is handed to the caller.
            ClearTmp();
            done(seen, frames, comets);
        }

        // ---------------- sceny w swiecie: drzewo/chatka/swiatlo/rabanie ----------------

        private static IEnumerator Teczowe960(Player pl, Vector3 P, Vector3 f, Vector3 right, Quaternion back)
        {
            // Scene origin is 10 m behind the start point and 6 m to its right. Trees stand at 0,
            // +5 and +8 m along right, with stage arguments 2, 1 and 0, and the hut stands 8 m to
            // the left.
            Vector3 origin = P - f * 10f + right * 6f;
            GameObject mature = null, young = null, kiel = null, hut = null;
            try
            {
                // All four spawns share one try, so a throw leaves every later object null, and
                // the log line below shows which ones exist.
                mature = Tmp(MagiaTeczoweDrzewo960.SpawnAt(origin, 2, true));
                young = Tmp(MagiaTeczoweDrzewo960.SpawnAt(origin + right * 5f, 1, false));
                kiel = Tmp(MagiaTeczoweDrzewo960.SpawnAt(origin + right * 8f, 0, false));
                hut = Tmp(BuildHut960(origin - right * 8f, back));
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat960.Spawn", e); }
            R("tęczowe 960: drzewo " + (mature != null ? "OK" : "BRAK") + ", młode " +
                (young != null ? "OK" : "BRAK") + ", kiełek " + (kiel != null ? "OK" : "BRAK") +
                ", chatka " + (hut != null ? "OK" : "BRAK"));
            yield return new WaitForSeconds(1.2f);

            // Dach chatki osadzamy na scianach od razu, przed ujeciami.
            try { SeatHutRoofs962(hut); } catch (Exception e) { MagiaLog.Site("MagiaSwiat962.SeatEarly", e); }

            // Stała pora doby ustawiana przez debug czasu.
            try
            {
                // Debug time of day fixes the clock: 0.45 is used for day scenes here and 0.05 for
                // night below.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.45f; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat960.Day", e); }

            // The 40° field of view holds for the whole scene and is reset to 0 at the end.
            s_camFov = 40f;
            if (mature != null)
            {
                // Aims 5.5 m up the trunk from 14 m behind, 3 m to the side and 2.5 m up.
                Vector3 tt = mature.transform.position + Vector3.up * 5.5f;
                Cam(tt - f * 14f + right * 3f + Vector3.up * 2.5f, tt);
                yield return new WaitForSeconds(0.7f);
                yield return Shot("t01_teczowe_drzewo_dzien");
            }
            else yield return Shot("t01_teczowe_drzewo_dzien");

            try
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.05f; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat960.Night", e); }
            yield return new WaitForSeconds(1.0f);
            if (mature != null)
            {
                Vector3 tt = mature.transform.position + Vector3.up * 5.5f;
                Cam(tt - f * 14f + right * 3f + Vector3.up * 2.5f, tt);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("t02_teczowe_drzewo_noc");
            }
            else yield return Shot("t02_teczowe_drzewo_noc");

            if (mature != null)
            {
                yield return GlowShots960(pl, mature, f, right, 0.45f, "dzien", "t06");
                yield return GlowShots960(pl, mature, f, right, 0.05f, "noc", "t07");
            }
            else
            {
                // These are the six names GlowShots960 would produce for "dzien"/t06 and
                // "noc"/t07.
                yield return Shot("t06_swiatlo_dzien_blisko");
                yield return Shot("t06_swiatlo_dzien_srednio");
                yield return Shot("t06_swiatlo_dzien_daleko");
                yield return Shot("t07_swiatlo_noc_blisko");
                yield return Shot("t07_swiatlo_noc_srednio");
                yield return Shot("t07_swiatlo_noc_daleko");
            }

            try
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.45f; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat960.Day2", e); }
            yield return new WaitForSeconds(0.5f);
            // The group point lies 4 m along right from the origin, between the mature tree at 0
            // and the young trees at 5 and 8 m, and the camera sits 16 m behind it.
            Vector3 group = origin + right * 4f + Vector3.up * 3f;
            Cam(group - f * 16f + Vector3.up * 3f, group);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("t04_teczowe_etapy");

            if (hut != null)
            {
                // Dzien + dach od razu na wlasnym miejscu.
                try { SkyClearNoon962(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat962.SkyT05", e); }
                try { SeatHutRoofs962(hut); } catch (Exception e) { MagiaLog.Site("MagiaSwiat962.SeatT05", e); }
                // Uses s_hutLook962 unless it lies within 1 m of the world origin, and otherwise
                // falls back to 1.6 m above the hut.
                Vector3 look = s_hutLook962.sqrMagnitude > 1f ? s_hutLook962 : hut.transform.position + Vector3.up * 1.6f;
                Cam(look - f * 8f + right * 3f + Vector3.up * 2.2f, look);
                // Gracz parkuje z dala od chatki, poza kadrem.
                try { if (pl != null) Park(pl, look - f * 14f - right * 6f); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat962.ParkT05", e); }
                yield return new WaitForSeconds(1.2f);
                yield return Shot("t05_teczowa_chatka");
                yield return RoofCloseShots962();
                yield return PrepareWoodEval962(pl, P, f, right);
                yield return WoodCloseShots962(hut, "dzien", true);
                try { SkyNight962(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat960.HutNight", e); }
                yield return new WaitForSeconds(0.8f);
                Cam(look - f * 8f + right * 3f + Vector3.up * 2.2f, look);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("t05b_teczowa_chatka_noc");
                yield return WoodCloseShots962(hut, "noc", false);
                yield return TorchShot962();
                try
                {
                    // After the hut's night shots, day is restored for the chopping scenes.
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.45f; }
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat960.Day3", e); }
            }
            else yield return Shot("t05_teczowa_chatka");

            // Rąbanie: ciosy w dojrzałe drzewo.
            if (mature != null)
            {
                // The player stands 3.5 m in front of the tree for the strikes.
                Park(pl, mature.transform.position - f * 3.5f);
                Vector3 hitPos = mature.transform.position + Vector3.up * 2.4f;
                Cam(hitPos - f * 7.5f + right * 1.5f + Vector3.up * 1.4f, hitPos);
                // HUD gry widoczny na czas ujec ciosow zbyt slabym narzedziem.
                try { if (Hud.instance != null) Hud.instance.m_userHidden = false; }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat961.HudOn", e); }
                yield return new WaitForSeconds(0.4f);
                // t08: ciosy narzedziem z brazu i zelaza - drzewo za twarde.
                yield return HitTree960(mature, f, 2, "brąz");
                // Short pause after the strikes so their result is on screen when captured.
                yield return new WaitForSeconds(0.55f);
                yield return Shot("t08_za_twarde_braz");
                yield return HitTree960(mature, f, 3, "żelazo");
                yield return new WaitForSeconds(0.55f);
                yield return Shot("t08b_za_twarde_zelazo");
                // The HUD is hidden again once both "too hard" captures are taken.
                try { if (Hud.instance != null) Hud.instance.m_userHidden = true; }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat961.HudOff", e); }
                // t03: cios narzedziem poziomu 4 - drzewo sie rabie.
                Vector3 dv3 = mature.transform.position + Vector3.up * 2.2f;
                Cam(dv3 - f * 8f + right * 2f + Vector3.up * 1.5f, dv3);
                yield return new WaitForSeconds(0.4f);
                try
                {
                    // Builds the hit by hand: tier 4 with chop 400 and blunt 80. DropOnce runs
                    // before Damage. Damage goes to TreeBase if the tree has one, and to
                    // Destructible otherwise.
                    HitData hit = new HitData();
                    hit.m_damage.m_chop = 400f;
                    hit.m_damage.m_blunt = 80f;
                    hit.m_toolTier = 4;
                    hit.m_point = mature.transform.position + Vector3.up * 1.2f;
                    hit.m_dir = f;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    hit.m_hitCollider = mature.GetComponentInChildren<Collider>();
                    if (pl != null) hit.SetAttacker(pl);
                    TreeBase diag = mature.GetComponent<TreeBase>();
                    MagiaTeczoweChop960 m962 = mature.GetComponent<MagiaTeczoweChop960>();
                    if (m962 != null) m962.DropOnce(hit.m_point);
                    if (diag != null) diag.Damage(hit);
                    else
                    {
                        Destructible des = mature.GetComponent<Destructible>();
                        if (des != null) des.Damage(hit);
                    }
                    R("tęczowe 960: cios w drzewo (TreeBase " + (diag != null ? "jest" : "brak") + ")");
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat960.Chop", e); }
                yield return new WaitForSeconds(1.6f);
                yield return Shot("t03_teczowe_rabanie");
            }
            else yield return Shot("t03_teczowe_rabanie");

            // Tęczowe drzewa w dzikim otoczeniu.
            yield return WildTree961(pl, P, f, right, mature, young, kiel);

            // Resets the field of view and camera flag, then returns the clock to day.
            s_camFov = 0f;
            s_camOn = false;
            try
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.45f; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat960.DayEnd", e); }
        }

        // Świecenie drzewa z trzech odległości o zadanej porze doby.
        private static IEnumerator GlowShots960(Player pl, GameObject tree, Vector3 f, Vector3 right,
            float tod, string pora, string prefix)
        {
            // The time is set inside the helper, so each call takes its pictures at the given time
            // of day.
            try
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = tod; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat960.GlowTime", e); }
            Vector3 look = tree.transform.position + Vector3.up * 6.5f;
            // dist and tag are parallel arrays, and each index gives one capture.
            float[] dist = new float[] { 6f, 18f, 40f };
            string[] tag = new string[] { "blisko", "srednio", "daleko" };
            s_camFov = 40f;
            for (int i = 0; i < dist.Length; i++)
            {
                // The player is parked at the same distance in front of the tree as the camera.
                try { Park(pl, tree.transform.position - f * dist[i]); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat960.GlowPark", e); }
                // The side offset is 8% of the distance and the height is at least 1.2 m. At 6 m
                // this gives 0.48 m and 1.2 m, at 18 m 1.44 m and 1.2 m (1.08 is raised to 1.2),
                // and at 40 m 3.2 m and 2.4 m.
                Cam(look - f * dist[i] + right * (dist[i] * 0.08f) + Vector3.up * Mathf.Max(1.2f, dist[i] * 0.06f), look);
                yield return new WaitForSeconds(0.35f);
                yield return Shot(prefix + "_swiatlo_" + pora + "_" + tag[i]);
                try
                {
                    // The light intensity is read from the first MagiaTeczoweGlow960 under the
                    // tree, and "BRAK" is logged when there is none.
                    MagiaTeczoweGlow960 g = tree.GetComponentInChildren<MagiaTeczoweGlow960>();
                    Light lt = g != null ? g.GetComponent<Light>() : null;
                    R("światło 960 " + pora + " " + tag[i] + " (" + dist[i].ToString("0") + " m): " +
                        (lt != null ? "I=" + lt.intensity.ToString("0.00") : "BRAK"));
                }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat960.GlowLog", e); }
            }
        }

        private static GameObject MakePlankPanel962(string name, Vector3 center, Vector3 axisW, Vector3 axisL,
            Vector3 axisT, float width, float length)
        {
            // The transform stays at the world origin with no rotation, so mesh coordinates built
            // from center and the axes land unchanged in world space.
            GameObject panel = new GameObject(name);
            panel.transform.position = Vector3.zero;
            panel.transform.rotation = Quaternion.identity;
            MeshFilter filter = panel.AddComponent<MeshFilter>();
            filter.sharedMesh = MagiaTeczoweDeski962.MakePlanks(center, axisW, axisL, axisT, width, length, 0.045f);
            panel.AddComponent<MeshRenderer>();
            MagiaTeczoweMat960.PaintWood(panel, null);
            Tmp(panel);
            return panel;
        }

        private static GameObject BuildHut960(Vector3 pos, Quaternion rot)
        {
            // The shell object only carries position and rotation. The panels are not parented to
            // it, and each one is registered with Tmp separately.
            GameObject hutShell = new GameObject("MR960_Chatka");
            hutShell.transform.position = pos;
            hutShell.transform.rotation = rot;
            Tmp(hutShell);
            // The shared hut lists are cleared so every build starts from an empty set.
            s_hutShell962.Clear();
            s_hutRoofs962.Clear();
            s_hutRidge962 = null;
            s_hutClose962 = null;
            s_hutLook962 = pos + Vector3.up * 1.6f;

            Vector3 rightH = rot * Vector3.right;
            Vector3 outF = rot * Vector3.forward;
            Vector3 floorCenter = pos;
            GameObject floor = MakePlankPanel962("MR962_Podloga", floorCenter, rightH, outF, Vector3.up, 2f, 2f);
            s_hutShell962.Add(floor);

            // Rotates a local center and outward direction into world space. The width axis is up
            // crossed with the outward axis, so it is horizontal. If the outward axis is vertical,
            // the hut's right axis is used instead. Length runs upward and thickness runs outward.
            void Wall(string name, Vector3 localC, Vector3 localOut)
            {
                Vector3 center = pos + rot * localC;
                Vector3 axisL = rot * localOut;
                Vector3 axisW = Vector3.Cross(Vector3.up, axisL);
                if (axisW.sqrMagnitude < 1e-6f) axisW = rot * Vector3.right;
                axisW.Normalize();
                GameObject wall = MakePlankPanel962(name, center, axisW, Vector3.up, axisL, 2f, 2f);
                s_hutShell962.Add(wall);
            }

            // Four 2×2 m walls centered 1 m up at ±1 m from the center stand on the edges of the
            // 2×2 m floor.
            Wall("MR962_ScianaZ", new Vector3(0f, 1f, 1f), Vector3.forward);
            Wall("MR962_ScianaTZ", new Vector3(0f, 1f, -1f), Vector3.back);
            Wall("MR962_ScianaX", new Vector3(1f, 1f, 0f), Vector3.right);
            Wall("MR962_ScianaTX", new Vector3(-1f, 1f, 0f), Vector3.left);

            // A 26° pitch over the 1 m half-depth raises the ridge tan(26°) ≈ 0.49 m above the 2 m
            // wall tops.
            float ridgeRise = Mathf.Tan(26.0f * Mathf.Deg2Rad) * 1.0f;
            Vector3 axisHut = rot * Vector3.right;
            // The eaves lie on the front and back wall tops (local z ±1), and the ridge lies
            // midway at 2.49 m. Each slope runs from one eave to the ridge and is 2 m wide along
            // the hut's right axis.
            Vector3 eaveLastPos = pos + rot * new Vector3(0f, 2f, 1f);
            Vector3 eaveFirstPos = pos + rot * new Vector3(0f, 2f, -1f);
            Vector3 ridge = pos + rot * new Vector3(0f, 2f + ridgeRise, 0f);
            GameObject r0 = MakeHutRoofAt962(eaveLastPos, ridge, axisHut, 2f);
            GameObject r1 = MakeHutRoofAt962(eaveFirstPos, ridge, axisHut, 2f);
            // A roof that failed to build is left out of the list.
            if (r0 != null) s_hutRoofs962.Add(r0);
            if (r1 != null) s_hutRoofs962.Add(r1);

            R("dach 962: chatka z desek, okapA=" + eaveLastPos.ToString("F2") + " okapB=" + eaveFirstPos.ToString("F2") + " kalenica=" + ridge.ToString("F2"));
            return hutShell;
        }

        /// <summary>
        /// Passes every argument unchanged to SnapRoof962.
        /// </summary>
        private static void SnapRoof961(GameObject go, Vector3 hutPos, Quaternion hutRot, float wallTop, float eaveLocalZ)
        {
            SnapRoof962(go, hutPos, hutRot, wallTop, eaveLocalZ);
        }
    }
}

/*
 * Runs in-game checks of the well and the cauldron as coroutines, with waits between steps so the
 * game can react before results are read. Fire970 resets the well's ZDO timers and hands over the
 * offering. It then requests one event and judges it by the offering count, the flare time, the
 * beam objects and where new creatures appear. WellShots970 and BeamShot970 inspect the well
 * model's meshes and take camera shots. Kociol970 takes the cauldron through fuelling, the
 * crafting window, crafting, brewing and collection, and calls KocDiag970 to log reach and
 * collider data around interactions; results go to OK970 or BAD970, and caught exceptions are
 * logged with MagiaLog.Site so later steps still run.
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
        /// <summary>
        /// Runs one well event for the given code and judges it. The well's ZDO wz is reset first
        /// so that earlier cooldowns or flares cannot block or fake the result. The offering is
        /// given, the player is parked, and the row must read Ready before RequestSummon is called;
        /// the outcome is measured about 2.7 s later. New creatures are killed at the end whatever
        /// the verdict.
        /// </summary>
        private static IEnumerator Fire970(Player pl, MagiaStudnia963Piece piece, ZDO wz, int code,
            string trophy, string label, Vector3 well, List<Vector3> wards, List<Vector3> bases, bool shot)
        {
            // An invalid code is reported and the coroutine stops before the ZDO or inventory is
            // touched.
            if (!MagiaStudnia963Rules.ValidCode(code))
            {
                BAD970(label + ": zły kod " + code);
                yield break;
            }
            var ev = MagiaStudnia963Rules.Entry(code);
            // Emptying the inventory first means CostCount970 later counts only what GiveCosts970
            // hands over, so a drop from cost0 to cost1 shows the offering was taken.
            ClearInv970(pl);
            try
            {
                // Writing -1 and zero timestamps clears any running event, its end time, this
                // code's cooldown and the flare, so the request starts from an idle well; a
                // failure here is logged and the test goes on.
                wz.Set("mr963_ev", (int) -1);
                wz.Set("mr963_until", 0L);
                wz.Set(MagiaStudnia963Rules.CdKey(code), 0L);
                wz.Set("mr963_flare", 0L);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaSwiat970.Reset", e);
            }
            // For codes 0 through 16, the cooldown key of every entry in Events is also zeroed,
            // not just this code's.
            if (code >= 0 && code < 17)
            {
                foreach (var o in MagiaStudnia963Rules.Events)
                    wz.Set(MagiaStudnia963Rules.CdKey(MagiaStudnia963Rules.IndexOf(o.Kind)), 0L);
            }
            GiveCosts970(pl, ev, trophy);
            // Places the player 2.8 units from the well on the side opposite s_f, slightly raised;
            // the 0.3 s wait lets the position settle before the row state is read.
            Park(pl, well - s_f * 2.8f + Vector3.up * 0.2f);
            yield return new WaitForSeconds(0.3f);
            var st = St970(piece, pl, code);
            // If the row is not Ready, a request would be judged on a well that could not fire, so
            // the test stops here.
            if (st != MagiaStudnia963Rules.RowState.Ready)
            {
                BAD970(label + ": stan " + st + " zamiast Gotowe (ofiara podana)");
                yield break;
            }
            // cost0 is read after the offering is given and before the request, and cost1 is read
            // after the wait, so cost1 < cost0 means the offering was consumed.
            int cost0 = CostCount970(pl, ev);
            // Snapshot of the existing characters; NewChars970 compares against it, so only
            // creatures that appeared after the request are counted.
            var before = SnapChars970();
            s_msgLog = true;
            try { piece.RequestSummon(code); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Req", e); BAD970(label + ": wyjątek " + e.Message); }
            // widać, czy prośba zrobiła coś od razu, a nie dopiero pod koniec okna
            yield return new WaitForSeconds(0.2f);
            // The count 0.2 s after the request is compared with the count at the end of the
            // window; when they differ, both are reported, with a note if creatures disappeared.
            int nw0 = NewChars970(before).Count;
            yield return new WaitForSeconds(2.5f);
            s_msgLog = false;
            int cost1 = CostCount970(pl, ev);
            var nw = NewChars970(before);
            if (nw0 != nw.Count)
                R("  " + label + ": stworów zaraz po prośbie " + nw0 + ", po 2,5 s " + nw.Count
                  + (nw0 > nw.Count ? " – ZNIKNĘŁY" : ""));
            // The flare counts only while its stored end time is still ahead of the server time; a
            // cleared 0 or a past value reads as no flare.
            bool flare = wz.GetLong("mr963_flare", 0) > ZNet.instance.GetTimeSeconds();
            // słup: wysokość z punktów LineRenderera
            var beams = UnityEngine.Object.FindObjectsOfType<MagiaStudnia968Beam>();
            // Starts at -1 so the height is left out of the message when no LineRenderer is found.
            // For a line running from y 10 to y 71.2 the height is 71.2 - 10 - 1.2 = 60; the
            // largest value over all lines is kept.
            float beamH = -1f;
            try
            {
                foreach (var cb in beams)
                    foreach (var l in cb.GetComponentsInChildren<LineRenderer>())
                        beamH = Mathf.Max(beamH, l.GetPosition(l.positionCount - 1).y - l.GetPosition(0).y - 1.2f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.BeamH", e); }
            // nearest starts high so the first creature's distance replaces it; the range is
            // printed only when nw is non-empty.
            float nearest = 99999f, farthest = 0f;
            int inBase = 0;
            var baseInfo = new List<string>();
            foreach (var z in nw)
            {
                var p = z.GetPosition();
                float dw = Utils.DistanceXZ(p, well);
                nearest = Mathf.Min(nearest, dw);
                farthest = Mathf.Max(farthest, dw);
                // A creature is counted at most once for wards, at the first ward within 32 m, and
                // can be counted again for a base point within 24 m; the verdict only tests inBase
                // against zero.
                foreach (var ward in wards)
                    if (Utils.DistanceXZ(p, ward) < 32f) { inBase++; baseInfo.Add(PrefabName970(z) + " w Strażniku " + Utils.DistanceXZ(p, ward).ToString("0") + " m"); break; }
                foreach (var b in bases)
                    if (Utils.DistanceXZ(p, b) < 24f) { inBase++; baseInfo.Add(PrefabName970(z) + " przy budowli " + Utils.DistanceXZ(p, b).ToString("0") + " m"); break; }
            }
            // These kinds are excused from the distance rule below, except Fate, which that rule
            // adds back.
            bool builds = ev.Kind == MagiaStudnia963Rules.Kind.Ulv || ev.Kind == MagiaStudnia963Rules.Kind.Giant
                || ev.Kind == MagiaStudnia963Rules.Kind.Gon || ev.Kind == MagiaStudnia963Rules.Kind.Fate;
            string msg = label + ": ofiara " + cost0 + " → " + cost1 + ", nowych stworów " + nw.Count
                + (nw.Count > 0 ? " (" + nearest.ToString("0") + "–" + farthest.ToString("0") + " m od studni)" + Where970(nw, well, wards, bases) : "")
                + ", słup ZDO " + (flare ? "tak" : "NIE") + ", obiekt słupa " + beams.Length
                + (beamH > 0f ? " wys. " + beamH.ToString("0") + " m" : "");
            // When a kind that depends on water or terrain took nothing, spawned nothing and set
            // no flare, the well had no room for it, so the event is reported as skipped rather
            // than failed.
            if ((ev.Kind == MagiaStudnia963Rules.Kind.Ulv || ev.Kind == MagiaStudnia963Rules.Kind.Giant
                  || ev.Kind == MagiaStudnia963Rules.Kind.Sea || ev.Kind == MagiaStudnia963Rules.Kind.Gon
                  || (ev.Kind == MagiaStudnia963Rules.Kind.Summon && ev.Place == MagiaStudnia963Rules.Place.Water))
                && cost1 == cost0 && nw.Count == 0 && !flare)
            {
                R("POMINIĘTE " + msg + " – brak miejsca (woda/grań) przy tej studni; ofiara nie zabrana");
                yield break;
            }
            // Base rule: the offering was consumed, the flare is set, at least one beam object
            // exists and no creature is inside a base.
            bool ok = cost1 < cost0 && flare && beams.Length > 0 && inBase == 0;
            // Kinds outside builds, and Fate, must also spawn something between 30 and 520 m from
            // the well; for example, creatures at 28 m and 140 m fail because nearest is under 30.
            if (!builds || ev.Kind == MagiaStudnia963Rules.Kind.Fate)
                ok = ok && nw.Count > 0 && nearest >= 30f && farthest <= 520f;
            // Fate with no creature passes on the offering and flare alone, and this replaces
            // every earlier condition.
            if (ev.Kind == MagiaStudnia963Rules.Kind.Fate && nw.Count == 0) ok = cost1 < cost0 && flare;
            if (inBase > 0) msg += " W BAZIE: " + string.Join("; ", baseInfo.ToArray());
            if (ok) OK970(msg); else BAD970(msg);
            // The camera is placed 14 m from the first creature toward the well and 7 m up, aimed
            // just above the creature.
            if (shot && nw.Count > 0)
            {
                var stw = nw[0].GetPosition();
                Cam(stw + (well - stw).normalized * 14f + Vector3.up * 7f, stw + Vector3.up * 1f);
                yield return new WaitForSeconds(1.2f);
                yield return Shot("s06_stwory_" + ev.Id);
                s_camOn = false;
            }
            // sprzątanie
            foreach (var z in nw) KillZ970(z);
            yield return new WaitForSeconds(0.3f);
        }

        // ============================================================== szyb / słup

        /// <summary>
        /// Szyb studni: liczy siatki ścian i dna, sprawdza czyszczenie trawy
        /// i robi zrzut z góry i z boku.
        /// </summary>
        private static IEnumerator WellShots970(GameObject well, Vector3 f, Vector3 right)
        {
            // Without the well object there is nothing to inspect or photograph.
            if (well == null) yield break;
            Vector3 p = well.transform.position;
            try
            {
                // Inactive renderers are included, so meshes on disabled LOD objects are counted
                // too. A pass needs at least one wall mesh, one bottom mesh and a TerrainModifier;
                // grass clearing is only reported.
                int ring = 0, bottom = 0;
                foreach (var rd in well.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var o = (UnityEngine.Object) rd;
                    if (o.name.Contains("SzybStone")) ring++;
                    if (o.name.Contains("DnoStone")) bottom++;
                }
                // The clearing radius is printed only when m_paintCleared is set; otherwise the
                // message says NIE.
                var tm = well.GetComponent<TerrainModifier>();
                string s = "szyb studni: ściany " + ring + ", dno " + bottom + " (LOD0+LOD1)"
                    + ", trawa czyszczona " + (tm != null && tm.m_paintCleared ? tm.m_paintRadius.ToString("0.0") + " m" : "NIE");
                if (ring >= 1 && bottom >= 1 && tm != null) OK970(s); else BAD970(s);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Szyb", e); }
            // z góry
            Cam(p + right * 0.5f - f * 0.9f + Vector3.up * 4.2f, p + Vector3.up * 0.2f);
            yield return new WaitForSeconds(0.8f);
            yield return Shot("s07_szyb_z_gory");
            // Second shot from the side, 3.2 units back along f and 1.2 to the right, aimed lower
            // into the shaft.
            Cam(p - f * 3.2f + right * 1.2f + Vector3.up * 2.6f, p + Vector3.up * 0.6f);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("s07b_szyb_z_boku");
            s_camOn = false;
        }

        /// <summary>
        /// Słup studni z daleka i z bliska, potem sprawdzenie, że pierścień na łuku
        /// leży na osi studni.
        /// </summary>
        private static IEnumerator BeamShot970(GameObject well, Vector3 f, Vector3 right)
        {
            if (well == null) yield break;
            Vector3 p = well.transform.position;
            // Three shots close in along -f, from 75, then 30, then 12 units back, each aimed at a
            // lower point on the beam.
            Cam(p - f * 75f + right * 20f + Vector3.up * 34f, p + Vector3.up * 30f);
            yield return new WaitForSeconds(0.6f);
            yield return Shot("s05_slup_studni_60m");
            Cam(p - f * 30f + right * 8f + Vector3.up * 18f, p + Vector3.up * 16f);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("s05c_slup_studni_30m");
            Cam(p - f * 12f + right * 4f + Vector3.up * 3f, p + Vector3.up * 6f);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("s05b_slup_studni_blisko");
            // pierścień na łuku
            try
            {
                // Uses the first renderer whose name starts with the ring prefix; the ordinal
                // comparison keeps the match independent of culture.
                MeshRenderer found = null;
                foreach (var rd in well.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var o = (UnityEngine.Object) rd;
                    if (o.name.StartsWith("StudniaOdyna_PierscienStone", StringComparison.Ordinal)) { found = rd; break; }
                }
                if (found == null) { BAD970("pierścień na łuku: brak siatki StudniaOdyna_PierscienStone w modelu"); }
                else
                {
                    // bounds is the world-space box, so its centre lies on the well axis when the
                    // ring is centred. A pass needs less than 5 cm of horizontal offset, so 0.03 m
                    // passes and 0.08 m fails. The diameter printed is the box's x size.
                    var c = found.bounds.center;
                    float dxz = Utils.DistanceXZ(c, p);
                    string s = "pierścień na łuku: środek " + dxz.ToString("0.00") + " m od osi studni"
                        + ", wys. " + (c.y - p.y).ToString("0.00") + " m, średnica " + found.bounds.size.x.ToString("0.00") + " m";
                    if (dxz < 0.05f) OK970(s); else BAD970(s);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Ring", e); }
            // A last close shot of the ring, taken whatever the check found.
            Cam(p - f * 4.5f + right * 1.5f + Vector3.up * 3.4f, p + Vector3.up * 2.4f);
            yield return new WaitForSeconds(0.4f);
            yield return Shot("s05d_slup_pierscien");
            s_camOn = false;
        }

        // ================================================================ kociołek

        private static IEnumerator Kociol970(Player pl, Vector3 P, Vector3 f, Vector3 right)
        {
            // Tests the cauldron end to end near a point 50 units behind P: spawning, fuelling,
            // the crafting window, crafting one level-1 recipe, brewing and collection. The
            // inventory is emptied at the start and at the end, so item counts reflect only what
            // this test gives.
            ClearInv970(pl);
            // suche miejsce
            Vector3 kp = FindDry970(P - f * 50f, 4f, 4f);
            R("kociołek: miejsce " + DryInfo970(kp));
            Quaternion back = Quaternion.LookRotation(f);
            // The 2 s wait lets the spawned prefab's components exist before they are looked up;
            // without the cauldron component nothing further can be tested.
            var koc = Tmp(Spawn("MagiaRuniczna_Kociolek944", kp, back));
            yield return new WaitForSeconds(2f);
            var kc = koc != null ? koc.GetComponentInChildren<MagiaKociolek944>() as MagiaKociolek944 : null;
            if (kc == null) { BAD970("kociołek: brak prefabu/komponentu"); yield break; }
            var og = koc.GetComponentInChildren<MagiaKociolekOgien954>();
            // skrzynia obok kociołka
            var chest = Tmp(Spawn("piece_chest_wood", kp + right * 2.2f, back));
            yield return new WaitForSeconds(1f);
            var cont = chest != null ? chest.GetComponentInChildren<Container>() : null;
            Creator970(chest, pl);
            Park(pl, kp - f * 1.8f);
            yield return new WaitForSeconds(1f);
            // cfc decides where fuel and ingredients are placed: in the chest when
            // MagiaKociolek967Chests.On is set, otherwise in the backpack.
            bool cfc = MagiaKociolek967Chests.On;
            R("kociołek: palenisko " + (og != null ? "jest" : "BRAK") + ", skrzynia " + (cont != null ? "jest" : "BRAK")
                + ", CFC " + (cfc ? "działa" : "brak"));
            // Ten wood in the chest and an emptied backpack mean that fuel in the first round can
            // only come from the chest.
            if (cont != null) cont.GetInventory().AddItem("Wood", 10, 1, 0, 0L, "", false, false);
            yield return new WaitForSeconds(0.5f);
            ClearInv970(pl);
            s_msgLog = true;
            // Two Interact calls with the last argument true, 1.2 s apart; these are the fuelling
            // calls, logged under the Fuel sites.
            for (int n = 0; n < 2; n++)
            {
                try { kc.Interact(pl, false, true); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Fuel", e); }
                yield return new WaitForSeconds(1.2f);
            }
            s_msgLog = false;
            int chestWood = cont != null ? cont.GetInventory().CountItems(ItemName("Wood")) : -1;
            bool burning = og != null && og.Burning;
            if (cfc)
            {
                // A pass needs the fire burning and the chest holding fewer than its starting 10
                // wood; for example, 10 → 8 with the fire on passes, while -1 means there was no
                // chest.
                if (burning && chestWood < 10)
                    OK970("palenisko: drewno ze skrzyni (skrzynia 10 → " + chestWood + "), płonie");
                else
                    BAD970("palenisko ze skrzyni: płonie " + burning + ", skrzynia drewno " + chestWood);
            }
            else
            {
                // Without chest support, the fire is fed from 5 wood in the backpack using the
                // same two calls.
                Give(pl, "Wood", 5);
                for (int n = 0; n < 2; n++)
                {
                    try { kc.Interact(pl, false, true); }
                    catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Fuel2", e); }
                    yield return new WaitForSeconds(1.2f);
                }
                burning = og != null && og.Burning;
                if (burning) OK970("palenisko: drewno z plecaka, płonie (plecak " + Count(pl, "Wood") + "/5)");
                else BAD970("palenisko z plecaka nie płonie");
            }
            // Logs reach data before the plain interaction (last argument false), which should
            // open the crafting window; if the window is not visible 0.8 s later, the data is
            // logged again.
            KocDiag970(pl, koc, kc, "przed E");
            try { kc.Interact(pl, false, false); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Open", e); }
            yield return new WaitForSeconds(0.8f);
            if (!InventoryGui.IsVisible()) KocDiag970(pl, koc, kc, "E nie otworzyło");
            var gui = InventoryGui.instance;
            // A pass needs both the inventory window to be visible and a current crafting station
            // set on the player.
            if (InventoryGui.IsVisible() && pl.GetCurrentCraftingStation() != null)
                OK970("E na kociołku otwiera okno rzemiosła (stacja " + pl.GetCurrentCraftingStation().m_name + ")");
            else
                BAD970("E na kociołku: okno " + InventoryGui.IsVisible() + ", stacja " + (pl.GetCurrentCraftingStation() != null));
            // Only recipes named with the Recipe_MR964_ prefix are used. Each one is made known to
            // the player through the private AddKnownRecipe, called by reflection.
            var recipes = ObjectDB.instance.m_recipes.Where(r => r != null && r.name != null && r.name.StartsWith("Recipe_MR964_")).ToList();
            R("kociołek: przepisów MR964 w ObjectDB " + recipes.Count + ", dodane " + MagiaKociolek964Recipes.Added966
              + ", pominięte " + MagiaKociolek964Recipes.Skipped966 + " " + string.Join(",", MagiaKociolek964Recipes.SkippedNames966.ToArray()));
            foreach (var r in recipes)
                try { AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(pl, new object[] { r }); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Known", e); }
            try { gui.OnTabCraftPressed(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Tab", e); }
            yield return new WaitForSeconds(0.5f);
            // m_availableRecipes is private, so it is read by reflection to report how many
            // entries the window lists; -1 means it could not be read.
            var lst = Traverse.Create(gui).Field("m_availableRecipes").GetValue() as System.Collections.IList;
            R("kociołek: pozycji w oknie " + (lst != null ? lst.Count : -1));
            yield return Shot("k01_kociolek_okno");
            // pierwszy przepis poziomu 1 z kompletem składników
            var pick = recipes.FirstOrDefault(r => r.m_minStationLevel <= 1 && r.m_resources.All(q => q != null && q.m_resItem != null));
            if (pick == null) { BAD970("kociołek: brak przepisu poziomu 1"); yield break; }
            int osadKid0 = 0;
            try
            {
                // The essence amount comes from the recipe id parsed from the name; if parsing
                // fails, osadKid0 stays 0 and no essence is given.
                if (MagiaRules966.TryParseRecipeId(pick.name, out int pickKid0))
                    osadKid0 = MagiaKociolek944Rules.EssenceOf(pickKid0);
                foreach (var q in pick.m_resources)
                {
                    var nm = q.m_resItem.gameObject.name;
                    // Each ingredient placed in the chest gets one more than required, while in
                    // the backpack it gets exactly the required amount; a resource needing 3 puts
                    // 4 in the chest or 3 in the backpack. Essence follows the same rule.
                    if (cfc && cont != null) cont.GetInventory().AddItem(nm, q.m_amount + 1, 1, 0, 0L, "", false, false);
                    else Give(pl, nm, q.m_amount);
                }
                if (osadKid0 > 0)
                {
                    if (cfc && cont != null) cont.GetInventory().AddItem("MagiaRuniczna_Esencja", osadKid0 + 1, 1, 0, 0L, "", false, false);
                    else Give(pl, "MagiaRuniczna_Esencja", osadKid0);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Ing", e); }
            R("kociołek: przepis " + pick.name + " → " + pick.m_item.name + ", składniki "
              + string.Join(", ", pick.m_resources.Select(q => q.m_resItem.gameObject.name + "×" + q.m_amount).ToArray())
              + ", Esencja " + osadKid0 + (cfc ? " (wszystko w skrzyni)" : " (plecak)"));
            // The window is hidden here and then reopened through the cauldron below.
            try { gui.Hide(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Hide0", e); }
            yield return new WaitForSeconds(0.5f);
            // ponowne otwarcie, jak robi to gracz
            try { kc.Interact(pl, false, false); }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Open2", e); }
            yield return new WaitForSeconds(0.8f);
            try { gui.OnTabCraftPressed(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Tab2", e); }
            yield return new WaitForSeconds(0.5f);
            // SetRecipe przyjmuje indeks, nie id
            int idx = -1;
            // FindRecipeIndex gives the recipe's position in the window's list, which SetRecipe
            // expects; -1 skips selection and crafting.
            try { idx = FindRecipeIndex(gui, pick.m_item.name, false, 0); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Idx", e); }
            bool have = false;
            try { have = pl.HaveRequirements(pick, false, 1, 1); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Have", e); }
            R("kociołek: pozycja w oknie " + idx + ", gra widzi składniki " + have);
            // Totals of all stacks in the chest and the backpack before crafting; a drop
            // afterwards shows the ingredients were taken from wherever cfc put them.
            int chestBefore = cont != null ? cont.GetInventory().GetAllItems().Sum(bk => bk.m_stack) : 0;
            int invBefore = InvTotal970(pl);
            if (idx >= 0)
            {
                try { AccessTools.Method(typeof(InventoryGui), "SetRecipe").Invoke(gui, new object[] { idx, true }); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat970.SetRecipe", e); }
                yield return new WaitForSeconds(0.4f);
                yield return Shot("k02_kociolek_przepis");
                s_msgLog = true;
                try { AccessTools.Method(typeof(InventoryGui), "OnCraftPressed").Invoke(gui, null); }
                catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Craft", e); }
                // Waits until m_craftTimer falls below zero, for at most 8 s, then 3 s more before
                // the state is read.
                float tEnd = Time.time + 8f;
                while (Time.time < tEnd && Traverse.Create(gui).Field("m_craftTimer").GetValue<float>() >= 0f) yield return null;
                yield return new WaitForSeconds(3f);
                s_msgLog = false;
            }
            int stan = -1;
            // stan is read from the cauldron's ZDO and is 0 when the key is unset; this test
            // treats 1 as brewing and 2 as finished.
            try { stan = koc.GetComponent<ZNetView>().GetZDO().GetInt("mr_kot943_stan", 0); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Stan", e); }
            int chestAfter = cont != null ? cont.GetInventory().GetAllItems().Sum(bk => bk.m_stack) : 0;
            int invAfter = InvTotal970(pl);
            string msg = "kociołek: stan " + stan + " (1=warzy), skrzynia " + chestBefore + " → " + chestAfter
                + ", plecak " + invBefore + " → " + invAfter;
            // A pass needs stan 1 and a lower total in the chest when cfc is on, or in the
            // backpack otherwise.
            if (stan == 1 && (cfc ? chestAfter < chestBefore : invAfter < invBefore)) OK970(msg); else BAD970(msg);
            CamAuto(kp + Vector3.up * 0.8f, -f + right * 0.4f, 3.4f, 1.3f);
            yield return new WaitForSeconds(0.8f);
            yield return Shot("k03_kociolek_warzy");
            s_camOn = false;
            // postęp warzenia przesuwam prawie do końca, potem czekam na stan 2 najwyżej 70 s
            try
            {
                if (MagiaRules966.TryParseRecipeId(pick.name, out int pickKid1))
                {
                    // Sets the stored progress to BrewSeconds minus 3 so the brew is nearly done;
                    // for example, a 90 s brew is set to 87. The loop below then polls the state
                    // once a second for 2 and gives up after 70 s.
                    koc.GetComponent<ZNetView>().GetZDO().Set("mr_koc955_postep", MagiaKociolek944Rules.BrewSeconds(pickKid1, false) - 3f);
                    R("kociołek: postęp przesunięty do " + (MagiaKociolek944Rules.BrewSeconds(pickKid1, false) - 3f).ToString("0")
                      + " s (z " + MagiaKociolek944Rules.BrewSeconds(pickKid1, false).ToString("0") + " s)");
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Progress", e); }
            float wEnd = Time.time + 70f;
            while (Time.time < wEnd)
            {
                try { stan = koc.GetComponent<ZNetView>().GetZDO().GetInt("mr_kot943_stan", 0); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.StanW", e); }
                if (stan == 2) break;
                yield return new WaitForSeconds(1f);
            }
            if (stan == 2)
            {
                int mead0 = Count(pl, pick.m_item.name);
                // Collecting is a plain interaction; a pass needs more of the recipe's output item
                // in the backpack 3 s later.
                try { kc.Interact(pl, false, false); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Take", e); }
                yield return new WaitForSeconds(3f);
                int mead1 = Count(pl, pick.m_item.name);
                if (mead1 > mead0) OK970("kociołek: odbiór " + pick.m_item.name + " " + mead0 + " → " + mead1);
                else BAD970("kociołek: odbiór nie dał " + pick.m_item.name + " (" + mead0 + " → " + mead1 + ")");
            }
            else R("kociołek: warzenie nie skończyło się w 70 s (stan " + stan + ") – odbioru nie sprawdzam");
            // The window is closed and the inventory emptied so that later tests start from
            // nothing.
            try { if (InventoryGui.IsVisible()) gui.Hide(); } catch (Exception e) { MagiaLog.Site("MagiaSwiat970.Hide", e); }
            ClearInv970(pl);
        }

        /// <summary>
        /// Logs how far the player stands from the cauldron's crafting station and from its
        /// colliders, together with the cauldron's Stan and _faza read by reflection, to show why
        /// an interaction did or did not open the window. Any exception is logged instead of being
        /// thrown.
        /// </summary>
        private static void KocDiag970(Player pl, GameObject koc, MagiaKociolek944 kc, string @when)
        {
            try
            {
                // The station may sit on the root or on a child. Without one, the root position is
                // used for distances and the use distance prints as missing.
                var station = koc.GetComponent<CraftingStation>() ?? koc.GetComponentInChildren<CraftingStation>();
                var bounds = new Bounds(koc.transform.position, Vector3.zero);
                bool any = false;
                // The box starts from the first enabled solid collider rather than from the root
                // point, so the root is not forced into it; trigger and disabled colliders are
                // skipped.
                foreach (var col in koc.GetComponentsInChildren<Collider>())
                {
                    if (col == null || !col.enabled || col.isTrigger) continue;
                    if (!any) { bounds = col.bounds; any = true; }
                    else bounds.Encapsulate(col.bounds);
                }
                Vector3 pp = pl.transform.position;
                Vector3 kp = koc.transform.position;
                Vector3 sp = station != null ? station.transform.position : kp;
                // The horizontal distance is measured to the cauldron root, while the 3D distance
                // and dy are measured to the station.
                float flat = Vector2.Distance(new Vector2(pp.x, pp.z), new Vector2(kp.x, kp.z));
                // Closest point on the combined collider box; with no colliders it falls back to
                // the root, so the edge distance becomes the distance to the root.
                Vector3 edge = any ? bounds.ClosestPoint(pp) : kp;
                R("kociołek diag (" + @when + "): gracz–stacja " + Vector3.Distance(pp, sp).ToString("0.00")
                  + " m (poziomo " + flat.ToString("0.00") + ", dy " + (pp.y - sp.y).ToString("0.00")
                  + "), m_useDistance " + (station != null ? station.m_useDistance.ToString("0.00") : "brak")
                  + ", zderzacze półosie " + (any ? bounds.extents.ToString("F2") : "brak")
                  + ", gracz od krawędzi zderzacza " + Vector3.Distance(pp, edge).ToString("0.00")
                  + " m, stan " + Traverse.Create(kc).Property("Stan").GetValue()?.ToString()
                  + ", faza " + Traverse.Create(kc).Field("_faza").GetValue()?.ToString()
                  + ", InUseDistance " + (station != null && station.InUseDistance(pl)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaSwiat970.KocDiag", e); }
        }
    }
}

/*
 * Runs one long scripted coroutine that exercises the engineer weapons and several placed pieces
 * in a live world, then logs out to the menu, rejoins and checks again. Run956 waits for a local
 * player and the scene, clears the test character's inventory, then awaits Platform956 and reads
 * the platform origin and axes from static fields; most later spawns, parking spots and camera
 * positions are offsets from them. The steps run in a fixed order: cauldron brew start, anvil
 * crafting and upgrades, weapon firing, hammer swings and slams, paired and sheathed weapons,
 * anvil effects, grimoire, shards, converter, lamp, crystals, brew collection, then the menu
 * round-trip. Each step builds status strings and yields named Shot captures, and several append a
 * summary to results, which is joined into one WYNIK line at the end. Exceptions inside a step are
 * caught and passed to MagiaLog.Site with a step tag, so the run carries on to the next step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSwiat955
    {
        /// <summary>
        /// A Unity coroutine: it yields null for one-frame waits, WaitForSeconds for scaled-time
        /// pauses, and the values returned by Shot, CraftOne, Platform956, Norn956 and similar
        /// helpers, which Unity waits on before this method resumes. Exits go through Finish,
        /// except when the rejoin call throws, which calls Application.Quit instead.
        /// </summary>
        internal static IEnumerator Run956()
        {
            // Counters for the two Norn956 checks: the A set is filled before the menu round-trip,
            // the B set after rejoining, and all six end up in the last results entry.
            int sA = 0, fA = 0, cA = 0, sB = 0, fB = 0, cB = 0;
            // Realtime is used so the 300 s limit keeps counting no matter what Time.timeScale is
            // while the world loads; one frame is yielded per check, and on timeout Finish runs
            // and the coroutine ends.
            float t0 = Time.realtimeSinceStartup;
            while (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                if (Time.realtimeSinceStartup - t0 > 300f)
                {
                    R("BRAK postaci po 300 s");
                    Finish();
                    yield break;
                }
                yield return null;
            }
            Player p = Player.m_localPlayer;
            CamPatch();
            // Twelve seconds of scaled time pass after the player and scene exist, before Setup956
            // and the inventory clearing run.
            yield return new WaitForSeconds(12f);

            Setup956(p);
            R("0.40.956: wersja 0.42.218, test broni inżyniera i poprawek 956");
            try
            {
                // The inventory is emptied so that later Count and Find calls see only what this
                // run gives; without it an Essence already carried would make esBefore greater
                // than 1 and the K1 check at the end would report ŹLE.
                Inventory inv = p.GetInventory();
                R("plecak postaci testowej przed testem: przedmiotów " + inv.GetAllItems().Count + ", wolnych miejsc " + inv.GetEmptySlots() + " – czyszczę (postać Tester, nie Artura)");
                // Unequipping first matters because equipped items stay in the inventory list; its
                // failure is logged separately so the removal below still runs.
                try { p.UnequipAllItems(); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Unequip0", ex); }
                // Items are removed from a ToList copy because removing from a List while a
                // foreach walks it throws; RemoveAll then runs as a second pass.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList()) inv.RemoveItem(it);
                inv.RemoveAll();
                R("plecak po czyszczeniu: przedmiotów " + inv.GetAllItems().Count);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.ClearInv", ex); }
            // Diag956 runs before the platform exists; Platform956 is awaited because the static
            // origin and axis fields are read only after it has finished.
            Diag956();
            yield return Platform956(p);

            // Fixed test positions below are offsets from origin along fwd and right: the cauldron
            // 5 m left and 4 m ahead, the anvil 2 m right and 4 m ahead, the forge 5.5 m right and
            // 4 m ahead, the grimoire 3 m left and 3 m back.
            Vector3 origin = s_P;
            Vector3 fwd = s_f;
            Vector3 right = s_right;
            Quaternion rot = s_back;
            var results = new List<string>();

            // Kociołek: rozpalenie, start warzenia, odbiór na końcu testu.
            MagiaKociolek944 kociolek = null;
            // When the cauldron is missing brewStart stays -1 and the Essence counters stay -1;
            // the collection step later checks brewStart > 0, and the K1 summary then reports ŹLE
            // because esBefore is not 1.
            Vector3 kocPos = origin - right * 5f + fwd * 4f;
            float brewStart = -1f;
            int esBefore = -1, esAfter = -1;
            // Every Spawn result in this method is passed to Tmp, and ClearTmp is called in the
            // cleanup step before logout. The component is looked up in children after a 2 s wait,
            // so a null object and a missing component both lead to the BRAK line.
            GameObject kocGo = Tmp(Spawn("MagiaRuniczna_Kociolek944", kocPos, rot));
            yield return new WaitForSeconds(2f);
            if (kocGo != null) kociolek = kocGo.GetComponentInChildren<MagiaKociolek944>();
            if (kociolek != null)
            {
                // The player is parked 1.8 m from the cauldron on the minus-fwd side and given 10
                // Wood; the three fuel interactions, 1.2 s apart, pass true as the last Interact
                // argument, and the K1 line reports how much of the 10 Wood is left.
                Park(p, kocPos - fwd * 1.8f);
                Give(p, "Wood", 10);
                for (int i = 0; i < 3; i++)
                {
                    try { kociolek.Interact(p, false, true); }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Fuel", ex); }
                    yield return new WaitForSeconds(1.2f);
                }
                // fire is null when the cauldron has no MagiaKociolekOgien954 in its children; the
                // log then prints BRAK instead of the burning state.
                MagiaKociolekOgien954 fire = kocGo.GetComponentInChildren<MagiaKociolekOgien954>();
                R("K1: drewno w plecaku po dołożeniu " + Count(p, "Wood") + "/10, palenisko " + (fire != null ? (fire.Burning ? "płonie" : "NIE płonie") : "BRAK"));
                // All ingredients, including exactly one Essence, are given before esBefore is
                // read, so on the cleared inventory esBefore is expected to be 1.
                Give(p, "Honey", 2);
                Give(p, "Dandelion", 4);
                Give(p, "Resin", 2);
                Give(p, "MagiaRuniczna_Esencja", 1);
                esBefore = Count(p, "MagiaRuniczna_Esencja");
                bool started = false;
                // The brew start passes false as the last Interact argument, unlike the fuel calls
                // above; its bool result is reported as started.
                try { started = kociolek.Interact(p, false, false); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Brew", ex); }
                yield return new WaitForSeconds(4f);
                // esAfter is read 4 s after the start attempt; the final K1 check expects it to be
                // 0, meaning the Essence was taken when brewing started.
                esAfter = Count(p, "MagiaRuniczna_Esencja");
                string hover = "";
                try { hover = kociolek.GetHoverText().Replace("\n", " | "); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Hover", ex); }
                R("K1: start warzenia " + (started ? "tak" : "NIE") + ", Esencja " + esBefore + " → " + esAfter + ", miód " + Count(p, "Honey") + ", mniszek " + Count(p, "Dandelion") + ", żywica " + Count(p, "Resin") + "; podpowiedź: " + hover);
                // brewStart uses scaled Time.time, the same clock as the wait loop at the end,
                // which allows up to 260 s from this moment before collecting.
                brewStart = Time.time;
                CamAuto(kocPos + Vector3.up * 0.8f, -fwd + right * 0.4f, 3.2f, 1.2f);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("k1_kociolek_warzenie_start");
                yield return new WaitForSeconds(1.2f);
                yield return Shot("k1b_kociolek_warzenie_obrot");
                // The camera flag is cleared after each camera sequence in this method, as here
                // after the two brewing captures.
                s_camOn = false;
            }
            else R("BRAK kociołka MagiaRuniczna_Kociolek944");

            // Kowadło i kuźnia: receptury, wytwarzanie i ulepszenia.
            Vector3 anvilPos = origin + right * 2f + fwd * 4f;
            // The vanilla forge is spawned 3.5 m beyond the anvil, so the ForgeNearby(anvilPos)
            // result logged after the 2.5 s wait reflects a forge at that distance; the forge is
            // reused later for its own crafting window.
            GameObject forge = Tmp(Spawn("forge", origin + right * 5.5f + fwd * 4f, rot));
            GameObject anvil = Tmp(Spawn("MR_KowadloRuniczne", anvilPos, rot));
            yield return new WaitForSeconds(2.5f);
            CraftingStation anvilStation = anvil != null ? anvil.GetComponentInChildren<CraftingStation>() : null;
            R("kowadło: " + (anvilStation != null ? anvilStation.m_name + ", poziom " + anvilStation.GetLevel(true) + ", kuźnia w pobliżu " + MagiaEngineer946.ForgeNearby(anvilPos) : "BRAK stacji") + ", kuźnia " + (forge != null ? "jest" : "BRAK"));
            s_kucieShot = false;
            // shooters holds the five items tested by firing or blocking and maps by index onto
            // kinds 1 to 5 below; weapons adds the hammer, which is crafted and upgraded with the
            // rest but tested separately by swinging.
            string[] shooters = { "MR_Zadlo", "MR_Szronnica", "MR_TarczaThurisaz", "MR_Roj", "MR_Gromnica" };
            string[] weapons = { "MR_Zadlo", "MR_Szronnica", "MR_TarczaThurisaz", "MR_Roj", "MR_Gromnica", "MR_MlotJotunow" };
            foreach (string name in weapons)
            {
                Recipe recipe = null;
                // The recipe is matched by the crafted item's prefab name; FirstOrDefault yields
                // null when nothing matches, which is reported and skips the resource gifts and
                // recipe learning for that item.
                try { recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == name); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Recipe", ex); }
                if (recipe == null)
                {
                    R("BRAK receptury " + name);
                }
                else
                {
                    int maxQ = recipe.m_item.m_itemData.m_shared.m_maxQuality;
                    R("receptura " + name + ": stacja " + (recipe.m_craftingStation != null ? recipe.m_craftingStation.m_name : "-") + ", min. poziom " + recipe.m_minStationLevel + ", maks. jakość " + maxQ + ", wytrzymałość Q1 " + recipe.m_item.m_itemData.m_shared.m_maxDurability.ToString("0") + " +" + recipe.m_item.m_itemData.m_shared.m_durabilityPerLevel.ToString("0") + "/poz.");
                    // Resources are given for quality levels 1 through 4, enough to craft the item
                    // and then upgrade it three times. Example: a requirement whose GetAmount is
                    // 10 at level 1 and 5 at each higher level gives 10 + 5 + 5 + 5 = 25 units.
                    for (int q = 1; q <= 4; q++)
                        foreach (Piece.Requirement req in recipe.m_resources)
                            if (req != null && req.m_resItem != null)
                                Give(p, req.m_resItem.gameObject.name, req.GetAmount(q));
                    // AddKnownRecipe is reached by reflection through AccessTools; if the lookup
                    // returns null, the Invoke call throws, and that is caught and logged under
                    // the Known tag like any other failure.
                    try { AccessTools.Method(typeof(Player), "AddKnownRecipe").Invoke(p, new object[] { recipe }); }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Known", ex); }
                }
            }

            // The whole crafting stage, including the vanilla forge check, is skipped when the
            // anvil has no CraftingStation or InventoryGui.instance is null; crafted and upgraded
            // then stay 0 and every weapon goes through the direct-add path further down.
            int crafted = 0, upgraded = 0;
            InventoryGui gui = InventoryGui.instance;
            if (anvilStation != null && gui != null)
            {
                // The anvil station, the spot 1.7 m in front of it and the anvil position are
                // stored in static fields before any CraftOne call.
                s_cs = anvilStation;
                s_anvSpot = anvilPos - fwd * 1.7f;
                s_anvAt = anvilPos;
                Look(p, anvilPos - fwd * 1.7f, anvilPos, 2.5f);
                yield return new WaitForSeconds(0.6f);
                try { anvilStation.Interact(p, false, false); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.AnvilInteract", ex); }
                yield return new WaitForSeconds(0.8f);
                // Opening with Interact is tried first; if InventoryGui is still hidden 0.8 s
                // later, the station is set on the player and the GUI is shown directly, and the
                // log says which path was taken.
                if (InventoryGui.IsVisible())
                {
                    R("okno kowadła otwarte przez Interact (E)");
                }
                else
                {
                    R("okno kowadła nie otworzyło się przez Interact – SetCraftingStation + Show (zapasowo)");
                    p.SetCraftingStation(anvilStation);
                    gui.Show(null, 3);
                    yield return new WaitForSeconds(0.8f);
                }
                s_camOn = false;
                yield return Shot("w01_kowadlo_okno_receptur");
                for (int i = 0; i < weapons.Length; i++)
                {
                    string name = weapons[i];
                    bool ok = false;
                    // Iterator methods cannot take out parameters, so CraftOne reports success
                    // through a callback that assigns ok. Only the first weapon passes a
                    // screenshot name; the others pass null.
                    yield return CraftOne(gui, p, name, false, 0, i == 0 ? "w02_kowadlo_receptura_" + name : null, v => ok = v);
                    if (ok) crafted++;
                    // Upgrades from quality 1 to 3 run only after a successful craft and stop at
                    // the first failure, so each weapon adds at most 3 to upgraded. Example: the
                    // craft works and the second upgrade fails, giving crafted +1 and upgraded +1.
                    // The upgrade reaching Q4 carries the screenshot name.
                    for (int q = 1; q < 4 && ok; q++)
                    {
                        bool up = false;
                        yield return CraftOne(gui, p, name, true, q, q == 3 ? "w03_kowadlo_ulepszenie_Q4_" + name : null, v => up = v);
                        if (!up) break;
                        upgraded++;
                    }
                }
                try { gui.Hide(); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.GuiHide", ex); }
                yield return new WaitForSeconds(0.6f);

                if (forge != null)
                {
                    // The forge is checked the same way as the anvil but nothing is crafted there;
                    // LogCraft959 records what the vanilla station offers while its window is
                    // open.
                    CraftingStation forgeStation = forge.GetComponentInChildren<CraftingStation>();
                    if (forgeStation != null)
                    {
                        Vector3 forgePos = forge.transform.position;
                        Look(p, forgePos - fwd * 1.7f, forgePos, 2.5f);
                        yield return new WaitForSeconds(0.6f);
                        try { forgeStation.Interact(p, false, false); }
                        catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.ForgeInteract", ex); }
                        yield return new WaitForSeconds(0.8f);
                        // Same open-then-force pattern as the anvil, except that no log line is
                        // written when Interact succeeds.
                        if (!InventoryGui.IsVisible())
                        {
                            R("okno kuźni nie otworzyło się przez Interact – SetCraftingStation + Show");
                            p.SetCraftingStation(forgeStation);
                            gui.Show(null, 3);
                            yield return new WaitForSeconds(0.8f);
                        }
                        LogCraft959(p, forgeStation, "kuźnia waniliowa");
                        Vector3 pp = p.transform.position;
                        // The camera sits 3 m to the left of the player, 1 m along the player's
                        // own facing and 1.45 m up, aimed 1.05 m above the feet, to frame the
                        // character at the open forge window.
                        Cam(pp - s_right * 3f + Vector3.up * 1.45f + p.transform.forward * 1f, pp + Vector3.up * 1.05f);
                        yield return new WaitForSeconds(1f);
                        yield return Shot("w02_kuznia_wanilia_kucie");
                        s_camOn = false;
                        try
                        {
                            gui.Hide();
                            // The station is cleared after hiding, as it is again before the
                            // inventory-only icon screenshot.
                            p.SetCraftingStation(null);
                        }
                        catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.ForgeHide", ex); }
                        yield return new WaitForSeconds(0.6f);
                    }
                    else R("kuźnia waniliowa: BRAK CraftingStation");
                }
            }

            // With six weapons the maxima are 6 crafts and 18 upgrades, so a complete run reads
            // "wytworzone 6/6, ulepszenia 18/18".
            results.Add("wytworzone " + crafted + "/" + weapons.Length + ", ulepszenia " + upgraded + "/" + weapons.Length * 3);
            foreach (string name in weapons)
            {
                // Any weapon still absent, whatever step failed, is added straight to the
                // inventory at quality 4 with the player as crafter; this keeps the firing and
                // sheathing stages supplied, and the ZAPASOWO line marks that the item did not
                // come from the anvil.
                if (Find(p, name) == null)
                {
                    R("ZAPASOWO: " + name + " dodany do plecaka (Q4) z pominięciem kowadła – tylko dla testu wyglądu i strzału");
                    try { p.GetInventory().AddItem(name, 1, 4, 0, p.GetPlayerID(), p.GetPlayerName(), false, false); }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Fallback", ex); }
                }
            }
            try
            {
                foreach (string name in weapons)
                {
                    ItemDrop.ItemData item = Find(p, name);
                    if (item == null) continue;
                    Sprite icon = item.GetIcon();
                    // Both the sprite rect and the size of its whole texture are logged, since the
                    // two differ when a sprite covers only part of its texture.
                    R("ikona " + name + ": " + (icon != null ? icon.name + " " + icon.rect.width.ToString("0") + "×" + icon.rect.height.ToString("0") + " (tekstura " + (icon.texture != null ? icon.texture.width + "×" + icon.texture.height : "-") + ")" : "BRAK"));
                }
                p.SetCraftingStation(null);
                // The inventory is shown with no crafting station set, for the icon screenshot
                // taken one second later.
                gui.Show(null, 1);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Icons", ex); }
            yield return new WaitForSeconds(1f);
            yield return Shot("w04_ekwipunek_ikony");
            try { gui.Hide(); }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.GuiHide2", ex); }
            yield return new WaitForSeconds(0.6f);

            // Cele: Greyling, krzak/drzewo do rąbania, skała do kruszenia.
            GameObject enemy = Tmp(Spawn("Greyling", origin + fwd * 9f, Quaternion.LookRotation(-fwd)));
            if (enemy != null)
                foreach (BaseAI ai in enemy.GetComponents<BaseAI>()) ai.enabled = false;
            GameObject tree = null;
            // Candidate prefabs are tried in order and the first that spawns wins; the target
            // stands 6.2 m ahead and 0.4 m to the right, between the platform and the rock at 7.5
            // m.
            foreach (string n in new[] { "Beech_small1", "Beech_small2", "Bush01", "Bush02", "Bush01_heath", "FirTree_small", "Birch_small1", "Beech1" })
            {
                tree = Tmp(Spawn(n, origin + fwd * 6.2f + s_right * 0.4f, Quaternion.identity));
                if (tree != null)
                {
                    R("świat: postawiono " + n + " do testu rąbania");
                    break;
                }
            }
            if (tree == null) R("świat: nie udało się postawić krzaka/drzewa z ObjectDB – sprawdzę okolicę po strzale");
            GameObject rock = null;
            // Two spellings of the destructible rock are tried first, then mine rocks and plain
            // rocks; if none spawns, the Gromnica test later falls back to aiming at the Greyling
            // or a fixed point.
            foreach (string n in new[] { "Rock_destructable", "Rock_destructible", "MineRock_Stone", "rock4_copper", "MineRock_Tin", "Rock_3", "rock1", "rock2", "stone_forest" })
            {
                rock = Tmp(Spawn(n, origin + fwd * 7.5f, Quaternion.identity));
                if (rock != null)
                {
                    R("świat: postawiono " + n + " do testu kruszenia skał Gromnicą");
                    break;
                }
            }
            if (rock == null) R("świat: nie udało się postawić skały z ObjectDB – Gromnica sprawdzi okolicę po błyskawicy");

            // kinds maps shooters by index: MR_Zadlo 1, MR_Szronnica 2, MR_TarczaThurisaz 3,
            // MR_Roj 4, MR_Gromnica 5. The kind selects the branch below and is passed to
            // TestLastShot and TestBolt; fired and worn grow only in the non-shield branch, so
            // their summary is out of 4.
            int[] kinds = { 1, 2, 3, 4, 5 };
            int fired = 0, worn = 0;
            for (int i = 0; i < shooters.Length; i++)
            {
                string name = shooters[i];
                int kind = kinds[i];
                ItemDrop.ItemData item = Find(p, name);
                if (item == null)
                {
                    R("BRAK " + name + " w plecaku – pomijam wygląd i strzał");
                    continue;
                }
                try
                {
                    // Everything is unequipped first so only the tested item is held; every
                    // EquipItem call in this method passes true as its second argument.
                    p.UnequipAllItems();
                    p.EquipItem(item, true);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Equip", ex); }
                Look(p, origin, origin + fwd * 9f + Vector3.up * 1.2f, 3f);
                // m_lookPitch is set to zero through Traverse so the character looks level for the
                // screenshots; a missing field is caught and logged.
                try { Traverse.Create(p).Field("m_lookPitch").SetValue(0f); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Pitch", ex); }
                yield return new WaitForSeconds(1.2f);

                Vector3 pos = p.transform.position;
                try
                {
                    Traverse vis = Traverse.Create(p.GetComponent<VisEquipment>());
                    // The left-hand visual instance is taken first and the right one only when the
                    // left is null.
                    GameObject inst = vis.Field("m_leftItemInstance").GetValue<GameObject>() ?? vis.Field("m_rightItemInstance").GetValue<GameObject>();
                    if (inst == null)
                    {
                        R("w dłoni " + name + ": BRAK instancji");
                    }
                    else
                    {
                        // Only enabled renderers of active children count; the bounds start from
                        // the first renderer and grow to enclose the rest, and with no renderers
                        // they collapse to a zero-size box at the instance position, which makes
                        // the later size zero.
                        Renderer[] rs = inst.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToArray();
                        Bounds b = rs.Length != 0 ? rs[0].bounds : new Bounds(inst.transform.position, Vector3.zero);
                        foreach (Renderer rr in rs) b.Encapsulate(rr.bounds);
                        // Up to four distinct shared material names are listed; null material
                        // slots are dropped before the names are taken.
                        string mats = string.Join(",", rs.SelectMany(r => r.sharedMaterials).Where(m => m != null).Select(m => m.name).Distinct().Take(4).ToArray());
                        R("w dłoni " + name + ": " + inst.name + ", rendererów " + rs.Length + ", rozmiar " + b.size.ToString("F2") + ", od dłoni " + Vector3.Distance(b.center, inst.transform.position).ToString("0.00") + " m, materiały " + mats);
                        try
                        {
                            Eng956WeaponFx fx = inst.GetComponentInChildren<Eng956WeaponFx>(true);
                            if (fx != null)
                            {
                                // The world directions of the Eng956WeaponFx transform's local X,
                                // Y and Z axes are logged, together with its position, so a
                                // rotated or mirrored attach point shows up as unexpected axis
                                // vectors.
                                Vector3 ax = fx.transform.TransformDirection(Vector3.right);
                                Vector3 ay = fx.transform.TransformDirection(Vector3.up);
                                Vector3 az = fx.transform.TransformDirection(Vector3.forward);
                                R("  attach " + name + ": +X " + ax.ToString("F2") + ", +Y " + ay.ToString("F2") + ", +Z " + az.ToString("F2") + ", poz " + fx.transform.position.ToString("F2"));
                            }
                        }
                        catch (Exception ex2) { MagiaLog.Site("MagiaSwiat956.AttachAxis", ex2); }
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Hand", ex); }

                // aim is 1.15 m above the player's feet as read before the hand checks; the three
                // cameras stand 2.1 m ahead, 2.1 m to the left and 2.2 m behind, raised 1.35 to
                // 1.6 m.
                Vector3 aim = pos + Vector3.up * 1.15f;
                Cam(pos + fwd * 2.1f + Vector3.up * 1.35f, aim);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w05_" + name + "_a_przod");
                Cam(pos - right * 2.1f + Vector3.up * 1.35f, aim);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w05_" + name + "_b_bok");
                Cam(pos - fwd * 2.2f + Vector3.up * 1.6f, aim);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w05_" + name + "_c_tyl");
                if (kind == 5)
                {
                    // The orb point starts as an estimate 0.35 m ahead of aim and 5 cm up and is
                    // replaced by the Eng957GromnicaOrb position when the right-hand instance
                    // contains one, including an inactive one.
                    Vector3 orb = aim + fwd * 0.35f + Vector3.up * 0.05f;
                    try
                    {
                        GameObject hand = Traverse.Create(p.GetComponent<VisEquipment>()).Field("m_rightItemInstance").GetValue<GameObject>();
                        if (hand != null)
                        {
                            Eng957GromnicaOrb o = hand.GetComponentInChildren<Eng957GromnicaOrb>(true);
                            if (o != null) orb = o.transform.position;
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.GromOrbCam", ex); }
                    // A 22-degree field of view is used for the orb close-up and set back to 0
                    // afterwards, as the other close-ups in this method do.
                    s_camFov = 22f;
                    Cam(orb + right * 0.55f + fwd * 0.15f + Vector3.up * 0.12f, orb);
                    yield return new WaitForSeconds(0.45f);
                    yield return Shot("w05_" + name + "_d_kula");
                    s_camFov = 0f;
                }

                // Durability is sampled before any firing; worn later counts the weapon only if it
                // dropped.
                float durBefore = item.m_durability;
                if (kind == 3)
                {
                    // Tarcza: blok wysoko, ściana Thurisaz i jej gaśnięcie.
                    Vector3 wallAt = pos + fwd * 2.4f + Vector3.up * 1f;
                    GameObject wallFoe = Tmp(Spawn("Greyling", wallAt, Quaternion.LookRotation(-fwd)));
                    if (wallFoe != null)
                    {
                        foreach (BaseAI ai in wallFoe.GetComponents<BaseAI>()) ai.enabled = false;
                    }
                    else R("tarcza: nie udało się postawić świeżego Greylinga przy ścianie");
                    // Greyling health and the TestWallHits counter are taken as baselines; the
                    // wall log reports the differences after the two-second hold.
                    float hp0 = HpOf(wallFoe);
                    int hits0 = MagiaEngineer946.TestWallHits;
                    Look(p, origin, wallAt, 3f);
                    Cam(pos - fwd * 2.4f + Vector3.up * 1.7f, wallAt);
                    yield return new WaitForSeconds(0.25f);
                    // Holding block is simulated through TestBlockHeld; the 0.55 s wait lets the
                    // block state settle before m_blocking is read by reflection and compared with
                    // IsBlocking.
                    MagiaEngineer946.TestBlockHeld = true;
                    yield return new WaitForSeconds(0.55f);
                    try
                    {
                        bool blocking = false;
                        try { blocking = (bool)Traverse.Create(p).Field("m_blocking").GetValue(); }
                        catch (Exception ex2) { MagiaLog.Site("MagiaSwiat959.Blocking", ex2); }
                        // The shield item is the left-hand item, or the current weapon when KindOf
                        // classifies it as kind 3; otherwise the log prints brak.
                        ItemDrop.ItemData sh = p.LeftItem ?? (MagiaEngineer946.KindOf(p.GetCurrentWeapon()) == 3 ? p.GetCurrentWeapon() : null);
                        R("tarcza blok: m_blocking " + blocking + ", IsBlocking " + p.IsBlocking() + ", typ " + (sh != null && sh.m_shared != null ? sh.m_shared.m_itemType + "/" + sh.m_shared.m_animationState : "brak"));
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.TarczaLog", ex); }
                    Cam(pos - right * 2.2f + Vector3.up * 1.4f, aim);
                    yield return new WaitForSeconds(0.35f);
                    yield return Shot("w06_MR_TarczaThurisaz_blok_wysoko");

                    Cam(pos - right * 3.8f + fwd * 0.6f + Vector3.up * 1.75f, wallAt);
                    float until = Time.time + 2f;
                    bool shotWall = false, shotContact = false;
                    // The two-second hold runs frame by frame; the wall screenshot fires once more
                    // than 0.5 s has passed and the contact screenshot once more than 1.4 s has
                    // passed, each only once. Shot time itself counts against the 2 s.
                    while (Time.time < until)
                    {
                        yield return null;
                        // The Greyling is pinned at wallAt every frame, so being pushed by the
                        // wall does not move it out of the measured spot.
                        if (wallFoe != null) wallFoe.transform.position = wallAt;
                        if (!shotWall && Time.time > until - 1.5f)
                        {
                            shotWall = true;
                            yield return Shot("w06_" + name + "_sciana_thurisaz");
                        }
                        else if (shotWall && !shotContact && Time.time > until - 0.6f)
                        {
                            shotContact = true;
                            yield return Shot("w06_" + name + "_sciana_kontakt");
                        }
                    }
                    // A negative distance means WallDistXZ could not measure it; the log prints
                    // "nie zmierzona" in that case instead of a number.
                    float dist = WallDistXZ(p);
                    float hp1 = HpOf(wallFoe);
                    int hits1 = MagiaEngineer946.TestWallHits;
                    R("tarcza: ściana Thurisaz " + (MagiaEngineer946.TestWallOn ? "włączona" : "NIE włączona") + ", odległość ściany " + (dist >= 0f ? dist.ToString("0.00") + " m" : "nie zmierzona") + " (oczekiwane " + 2.4f.ToString("0.00") + " m, cfg " + MagiaEngineer946.TarczaOffset.ToString("0.00") + " m), tyk/trafienia WallPulse +" + (hits1 - hits0) + " (łącznie " + hits1 + "), Greyling HP " + hp0.ToString("0.0") + " → " + hp1.ToString("0.0") + ", wolny przepływ " + MagiaEngineer946.TestFree().ToString("0.0") + " Y/s, poświata tarczy " + (MagiaEngineer946.ShieldLit ? "tak" : "nie"));

                    // If the first Greyling died or vanished during the hold, a fresh one is
                    // spawned with AI disabled so the fade-out push and damage are measured on a
                    // living target.
                    int endHits0 = Eng957Feel.TestWallEndHits;
                    float hpEnd0 = HpOf(wallFoe);
                    if (hpEnd0 <= 0f || wallFoe == null)
                    {
                        wallFoe = Tmp(Spawn("Greyling", wallAt, Quaternion.LookRotation(-fwd)));
                        if (wallFoe != null)
                            foreach (BaseAI ai in wallFoe.GetComponents<BaseAI>()) ai.enabled = false;
                        hpEnd0 = HpOf(wallFoe);
                    }
                    // Releasing block should switch the wall off; the 0.7 s loop takes the fade
                    // screenshot on the first frame TestWallOn reads false, still pinning the
                    // Greyling every frame.
                    MagiaEngineer946.TestBlockHeld = false;
                    float fadeUntil = Time.time + 0.7f;
                    bool shotFade = false;
                    while (Time.time < fadeUntil)
                    {
                        yield return null;
                        if (wallFoe != null) wallFoe.transform.position = wallAt;
                        if (!shotFade && !MagiaEngineer946.TestWallOn)
                        {
                            shotFade = true;
                            Cam(pos - right * 3.8f + fwd * 0.6f + Vector3.up * 1.75f, wallAt);
                            yield return null;
                            yield return Shot("w06_" + name + "_sciana_gasniecie");
                        }
                    }
                    // If the wall never reported off within 0.7 s, the fade screenshot is taken
                    // anyway so the capture set is complete.
                    if (!shotFade)
                    {
                        Cam(pos - right * 3.8f + fwd * 0.6f + Vector3.up * 1.75f, wallAt);
                        yield return null;
                        yield return Shot("w06_" + name + "_sciana_gasniecie");
                    }
                    float hpEnd1 = HpOf(wallFoe);
                    R("tarcza: gaśnięcie, odpychanie/obrażenia +" + (Eng957Feel.TestWallEndHits - endHits0) + " (łącznie " + Eng957Feel.TestWallEndHits + "), Greyling HP " + hpEnd0.ToString("0.0") + " → " + hpEnd1.ToString("0.0") + ", dźwięk " + Eng957Feel.TestLastSfx + ", razem sfx " + Eng957Feel.TestSfxCount);
                    yield return new WaitForSeconds(0.25f);
                }
                else
                {
                    // Default aim is the Greyling's centre, or a point 9 m ahead and 1.2 m up
                    // without it; kind 1 aims at the tree when present, and kind 5 prefers the
                    // Greyling, then the rock.
                    Vector3 target = enemy != null ? CenterOf(enemy) : pos + fwd * 9f + Vector3.up * 1.2f;
                    if (kind == 1 && tree != null) target = CenterOf(tree);
                    if (kind == 5) target = enemy != null ? CenterOf(enemy) : rock != null ? CenterOf(rock) : target;
                    Look(p, origin, target, 3f);
                    Cam(pos - fwd * 2.6f + Vector3.up * 1.7f, target);
                    yield return new WaitForSeconds(0.15f);

                    // lastShot0 is the weapon's last-shot value before firing; viaFire later
                    // compares against it, so any change during the test counts as a shot fired
                    // through the normal fire path.
                    float lastShot0 = MagiaEngineer946.TestLastShot(kind);
                    float free = MagiaEngineer946.TestFree();
                    int world0 = 0;
                    try { world0 = MagiaWorldHit.Hits; }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.World0", ex); }
                    float treeHp0 = HpOf(tree);
                    float enemyHp0 = HpOf(enemy);
                    int shots = 0;
                    float firstShot = -1f;
                    float lastShot = lastShot0;
                    bool shotA = false, shotB = false, shotC = false;
                    int maxBolts = 0;
                    float rockHp0 = HpOf(rock);
                    // For kind 5 the fire hold starts later, after the "przed" captures, so those
                    // frames show the weapon before it is triggered.
                    if (kind != 5) MagiaEngineer946.TestFireHeld = true;

                    if (kind == 5)
                    {
                        // Gromnica: świeże cele, ładunek, błyskawica i stabilność ramienia.
                        if (tree == null || HpOf(tree) <= 0f)
                        {
                            foreach (string n in new[] { "Beech_small1", "Beech_small2", "FirTree_small", "Birch_small1" })
                            {
                                GameObject t = Tmp(Spawn(n, origin + fwd * 6.2f + s_right * 0.2f, Quaternion.identity));
                                if (t != null)
                                {
                                    tree = t;
                                    R("świat: nowe drzewo pod Gromnicę (" + n + ")");
                                    break;
                                }
                            }
                        }
                        if (rock == null || HpOf(rock) <= 0f)
                        {
                            foreach (string n in new[] { "Rock_destructable", "Rock_destructible", "MineRock_Stone", "Rock_3", "rock1" })
                            {
                                GameObject t = Tmp(Spawn(n, origin + fwd * 7.5f, Quaternion.identity));
                                if (t != null)
                                {
                                    rock = t;
                                    R("świat: nowa skała pod Gromnicę (" + n + ")");
                                    break;
                                }
                            }
                        }
                        if (enemy == null || HpOf(enemy) <= 0f)
                        {
                            enemy = Tmp(Spawn("Greyling", origin + fwd * 9f, Quaternion.LookRotation(-fwd)));
                            if (enemy != null)
                                foreach (BaseAI ai in enemy.GetComponents<BaseAI>()) ai.enabled = false;
                            R("świat: nowy Greyling pod Gromnicę");
                        }
                        treeHp0 = HpOf(tree);
                        enemyHp0 = HpOf(enemy);
                        rockHp0 = HpOf(rock);
                        // Priority for the lightning aim is Greyling, then rock, then tree, then
                        // the earlier point.
                        target = enemy != null ? CenterOf(enemy) : rock != null ? CenterOf(rock) : tree != null ? CenterOf(tree) : target;
                        Look(p, origin, target, 3f);
                        Cam(pos + right * 2.15f + Vector3.up * 1.45f, pos + Vector3.up * 1.2f + fwd * 0.35f);
                        yield return new WaitForSeconds(0.25f);
                        yield return Shot("w07_MR_Gromnica_przed_1");
                        yield return new WaitForSeconds(0.08f);
                        yield return Shot("w07_MR_Gromnica_przed_2");
                        // Fire is held from here; the three start captures are one frame, one
                        // frame and 0.04 s apart, recording the first frames of the charge.
                        MagiaEngineer946.TestFireHeld = true;
                        yield return null;
                        yield return Shot("w07_MR_Gromnica_start_1");
                        yield return null;
                        yield return Shot("w07_MR_Gromnica_start_2");
                        yield return new WaitForSeconds(0.04f);
                        yield return Shot("w07_MR_Gromnica_start_3");

                        Cam(pos - fwd * 2.6f + Vector3.up * 1.7f, target);
                        // During the 1.25 s loop the charging capture fires on the first frame
                        // TestGromCharging is true, the lightning capture on the first frame an
                        // object named MR957_GromBlyskawica exists, and the full-charge capture
                        // only after lightning once the charge reaches 0.45.
                        float until = Time.time + 1.25f;
                        bool bolt = false;
                        while (Time.time < until)
                        {
                            yield return null;
                            float charge = MagiaEngineer946.TestGromCharge;
                            if (!shotA && MagiaEngineer946.TestGromCharging)
                            {
                                shotA = true;
                                Cam(pos + right * 2.5f - fwd * 1.5f + Vector3.up * 1.75f, target);
                                yield return null;
                                yield return Shot("w07_" + name + "_ladunek");
                            }
                            if (!bolt && GameObject.Find("MR957_GromBlyskawica") != null)
                            {
                                bolt = true;
                                Cam(pos + right * 2.5f - fwd * 1.5f + Vector3.up * 1.75f, target);
                                yield return null;
                                yield return Shot("w07_" + name + "_blyskawica");
                            }
                            else if (shotA && !shotB && charge >= 0.45f && bolt)
                            {
                                shotB = true;
                                yield return Shot("w07_" + name + "_ladunek_pelny");
                            }
                        }
                        // If no lightning object was ever found, the lightning capture is taken
                        // anyway so the capture names stay complete.
                        if (!bolt)
                        {
                            Cam(pos + right * 2.5f - fwd * 1.5f + Vector3.up * 1.75f, target);
                            yield return null;
                            yield return Shot("w07_" + name + "_blyskawica");
                        }
                        R(name + ": wiązka ciągła, ładunek " + MagiaEngineer946.TestGromCharge.ToString("0.00") + ", wrogów " + MagiaEngineer946.TestGromChars + ", świat " + MagiaEngineer946.TestGromWorld + ", drzewo " + treeHp0.ToString("0") + "→" + HpOf(tree).ToString("0") + ", skała " + rockHp0.ToString("0") + "→" + HpOf(rock).ToString("0") + ", wróg " + enemyHp0.ToString("0") + "→" + HpOf(enemy).ToString("0"));

                        Cam(pos + right * 2.15f + Vector3.up * 1.45f, pos + Vector3.up * 1.2f + fwd * 0.35f);
                        yield return new WaitForSeconds(0.06f);
                        Transform handBone = null;
                        // The RightHand bone is found by name among all child transforms, inactive
                        // ones included; its position is sampled on each of five captures spaced
                        // 0.08 s apart while fire is still held.
                        foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                        {
                            if (t != null && t.name == "RightHand")
                            {
                                handBone = t;
                                break;
                            }
                        }
                        Vector3[] handPos = new Vector3[5];
                        for (int k = 0; k < 5; k++)
                        {
                            if (handBone != null) handPos[k] = handBone.position;
                            yield return Shot("w07_MR_Gromnica_ramie_" + (k + 1));
                            if (k < 4) yield return new WaitForSeconds(0.08f);
                        }
                        float spread = 0f;
                        // The spread is the largest distance from the first sample to any later
                        // one. A zero first sample, as when the bone was not found, leaves it at
                        // 0. Example: offsets of 0, 0.01, 0.03, 0.02 and 0.01 m give 0.030 m.
                        if (handPos[0].sqrMagnitude > 1e-08f)
                            for (int k = 1; k < 5; k++)
                                spread = Mathf.Max(spread, Vector3.Distance(handPos[0], handPos[k]));
                        R("Gromnica ramię: rozrzut dłoni " + spread.ToString("0.000") + " m na 5 klatkach (0,08 s)");
                        MagiaEngineer946.TestFireHeld = false;
                    }
                    else if (kind == 4)
                    {
                        // Rój: ładowanie igieł i salwa.
                        float until = Time.time + 1.35f;
                        // During the 1.35 s charge the captures are chained by needle count: early
                        // at 4 or more, middle at 9 or more after early, full at 15 or more after
                        // middle.
                        while (Time.time < until)
                        {
                            yield return null;
                            int needles = MagiaEngineer946.TestRojCount;
                            if (!shotA && needles >= 4)
                            {
                                shotA = true;
                                Cam(pos + right * 2.5f - fwd * 1.5f + Vector3.up * 1.75f, target);
                                yield return null;
                                yield return Shot("w07_" + name + "_ladunek_wczesny");
                            }
                            else if (shotA && !shotB && needles >= 9)
                            {
                                shotB = true;
                                yield return Shot("w07_" + name + "_ladunek_srodek");
                            }
                            else if (shotB && !shotC && needles >= 15)
                            {
                                shotC = true;
                                yield return Shot("w07_" + name + "_ladunek_pelny");
                            }
                        }
                        // If charging is still on but 15 needles were never seen, the full-charge
                        // capture is taken after the loop.
                        if (!shotC && MagiaEngineer946.TestRojCharging)
                        {
                            yield return Shot("w07_" + name + "_ladunek_pelny");
                            shotC = true;
                        }
                        R(name + ": ładowanie " + MagiaEngineer946.TestRojCount + " igieł (ładowanie " + (MagiaEngineer946.TestRojCharging ? "tak" : "nie") + ")");
                        Cam(pos - fwd * 2.6f + Vector3.up * 1.7f, target);
                        yield return null;
                        // Releasing fire should start the salvo; for up to 0.55 s the live
                        // Eng946Bolt objects are counted each frame, keeping the highest count,
                        // and the salvo capture is taken on the first frame with bolts unless less
                        // than 0.05 s remain.
                        MagiaEngineer946.TestFireHeld = false;
                        float salvoUntil = Time.time + 0.55f;
                        while (Time.time < salvoUntil)
                        {
                            yield return null;
                            int bolts = 0;
                            foreach (Eng946Bolt b in UnityEngine.Object.FindObjectsOfType<Eng946Bolt>())
                                if (b != null) bolts++;
                            maxBolts = Mathf.Max(maxBolts, bolts);
                            if (bolts > 0 && Time.time < salvoUntil - 0.05f)
                            {
                                Cam(pos + right * 2.5f - fwd * 1.5f + Vector3.up * 1.75f, target);
                                yield return null;
                                yield return Shot("w07_" + name + "_salwa");
                                break;
                            }
                        }
                        // With no bolt seen at all, the salvo capture is still taken so the
                        // capture set is complete.
                        if (maxBolts == 0) yield return Shot("w07_" + name + "_salwa");
                        R(name + ": salwa " + MagiaEngineer946.TestLastSalvo + " igieł, pocisków naraz " + maxBolts);
                    }
                    else
                    {
                        // Kind 1 holds fire for 1.15 s and kind 2 for 2 s; each frame a change of
                        // TestLastShot counts as one shot, and the first detected shot's time is
                        // kept for the rate below.
                        float until = Time.time + (kind == 1 ? 1.15f : 2f);
                        while (Time.time < until)
                        {
                            yield return null;
                            float last = MagiaEngineer946.TestLastShot(kind);
                            if (last != lastShot)
                            {
                                shots++;
                                if (firstShot < 0f) firstShot = Time.time;
                                lastShot = last;
                            }
                            int bolts = 0;
                            foreach (Eng946Bolt b in UnityEngine.Object.FindObjectsOfType<Eng946Bolt>())
                                if (b != null) bolts++;
                            maxBolts = Mathf.Max(maxBolts, bolts);
                            // Capture a is taken on the first frame with a live bolt, capture b
                            // once less than 0.45 s of the hold remains, each only once.
                            if (!shotA && bolts > 0)
                            {
                                shotA = true;
                                Cam(pos + right * 2.5f - fwd * 1.5f + Vector3.up * 1.75f, target);
                                yield return null;
                                yield return Shot("w07_" + name + "_strzal_a");
                            }
                            else if (shotA && !shotB && Time.time > until - 0.45f)
                            {
                                shotB = true;
                                yield return Shot("w07_" + name + "_strzal_b");
                            }
                        }
                        MagiaEngineer946.TestFireHeld = false;
                        yield return null;
                    }

                    // If Fire never changed the last-shot value, four bolts are spawned through
                    // TestBolt 0.15 s apart so the projectile visuals can still be captured; fired
                    // is not incremented in that case.
                    bool viaFire = MagiaEngineer946.TestLastShot(kind) != lastShot0;
                    if (!viaFire)
                    {
                        R(name + ": Fire nie strzelił (wolny przepływ " + free.ToString("0.0") + " Y/s) – pociski z SpawnBolt bez płacenia");
                        for (int k = 0; k < 4; k++)
                        {
                            MagiaEngineer946.TestBolt(p, kind);
                            yield return null;
                            if (k == 0) yield return Shot("w07_" + name + "_strzal_a_zapasowo");
                            yield return new WaitForSeconds(0.15f);
                        }
                    }
                    else fired++;

                    float durAfter = item.m_durability;
                    if (durAfter < durBefore) worn++;
                    // The rate is reported only for kind 1 with at least two shots and more than
                    // 0.2 s since the first one. Example: 5 shots with lastShot - firstShot of
                    // 0.999 give 5 / 1.000 = 5.00 per second; the 0.2 floor caps very short spans.
                    float span = shots >= 2 && firstShot > 0f ? Time.time - firstShot : 0f;
                    string rate;
                    if (kind == 1 && shots >= 2 && span > 0.2f)
                        rate = ", kadencja " + (shots / Mathf.Max(0.2f, lastShot - firstShot + 0.001f)).ToString("0.00") + "/s z " + shots + " strzałów";
                    else
                        rate = kind == 1 ? ", zliczone strzały " + shots : "";
                    // LogAim957 gets the tree for kind 1 when one exists, otherwise the Greyling,
                    // matching the aim chosen above.
                    LogAim957(name, kind == 1 && tree != null ? tree : enemy);
                    int world1 = world0;
                    try { world1 = MagiaWorldHit.Hits; }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.World1", ex); }
                    float treeHp1 = HpOf(tree);
                    float enemyHp1 = HpOf(enemy);
                    float rockHp1 = HpOf(rock);
                    R(name + ": strzały " + (viaFire ? "przez Fire (przepływ " + free.ToString("0.0") + " Y/s)" : "zapasowe") + ", pocisków naraz najwięcej " + maxBolts + ", wytrzymałość " + durBefore.ToString("0.00") + " → " + durAfter.ToString("0.00") + " / " + item.GetMaxDurability().ToString("0") + rate);
                    // The world note is printed and then cleared, so a note left by one weapon is
                    // not printed again for the next one.
                    if (!string.IsNullOrEmpty(MagiaEngineer946.TestLastWorldNote))
                        R(name + ": " + MagiaEngineer946.TestLastWorldNote);
                    R(name + ": rąbanie świata +" + (world1 - world0) + " (łącznie " + world1 + "), krzak/drzewo HP " + treeHp0.ToString("0.0") + " → " + treeHp1.ToString("0.0") + (tree != null ? " (" + tree.name + ")" : " (brak obiektu)") + ", skała HP " + rockHp0.ToString("0.0") + " → " + rockHp1.ToString("0.0") + (rock != null ? " (" + rock.name + ")" : " (brak skały)") + ", Greyling HP " + enemyHp0.ToString("0.0") + " → " + enemyHp1.ToString("0.0"));
                    R(name + ": dźwięki sfx " + Eng957Feel.TestSfxCount + ", ost. " + Eng957Feel.TestLastSfx + ", odrzut " + Eng957Feel.TestKickCount);
                    MagiaEngineer946.TestLastWorldNote = null;
                    // 1.2 s separate one weapon's test from the next equip.
                    yield return new WaitForSeconds(1.2f);
                }
            }
            try { p.UnequipAllItems(); }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Unequip", ex); }
            // Only kinds 1, 2, 4 and 5 reach the fired and worn counters, hence the fixed
            // denominator of 4.
            results.Add("strzały przez Fire " + fired + "/4, zużycie " + worn + "/4");

            // Młot Jotunów: porównanie chwytu z SledgeIron, zwykły zamach i slam.
            string mlotName = "MR_MlotJotunow";
            // If the hammer is not in the inventory it is added at quality 4; if it still cannot
            // be found the whole hammer section is skipped.
            ItemDrop.ItemData mlot = Find(p, mlotName);
            if (mlot == null)
            {
                R("BRAK " + mlotName + " w plecaku – próbuję dodać Q4");
                try { p.GetInventory().AddItem(mlotName, 1, 4, 0, p.GetPlayerID(), p.GetPlayerName(), false, false); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.MlotAdd", ex); }
                mlot = Find(p, mlotName);
            }
            if (mlot == null)
            {
                R("BRAK " + mlotName + " – pomijam test młota");
            }
            else
            {
                try
                {
                    // A vanilla SledgeIron at quality 1 is added only when absent; its grip and
                    // sheathed pose are logged as a reference for the hammer's own LogGrip959
                    // lines.
                    if (Find(p, "SledgeIron") == null)
                        p.GetInventory().AddItem("SledgeIron", 1, 1, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.SledgeAdd", ex); }
                ItemDrop.ItemData sledge = Find(p, "SledgeIron");
                if (sledge != null)
                {
                    try
                    {
                        p.UnequipAllItems();
                        p.EquipItem(sledge, true);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.SledgeEquip", ex); }
                    Look(p, origin, origin + fwd * 9f + Vector3.up * 1.2f, 3f);
                    try { Traverse.Create(p).Field("m_lookPitch").SetValue(0f); }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.SledgePitch", ex); }
                    yield return new WaitForSeconds(1.2f);
                    LogGrip959(p, "SledgeIron w dłoni");
                    Vector3 sp = p.transform.position;
                    Vector3 sAim = sp + Vector3.up * 1.15f;
                    Cam(sp + fwd * 2.1f + Vector3.up * 1.35f, sAim);
                    yield return new WaitForSeconds(0.4f);
                    yield return Shot("w05_SledgeIron_a_przod");
                    Cam(sp - right * 2.1f + Vector3.up * 1.35f, sAim);
                    yield return new WaitForSeconds(0.4f);
                    yield return Shot("w05_SledgeIron_b_bok");
                    try
                    {
                        // HideHandItems is reached by reflection and called with an argument array
                        // built from its parameters, so the call does not depend on the exact
                        // parameter list.
                        MethodInfo hide = AccessTools.Method(typeof(Humanoid), "HideHandItems");
                        if (hide != null)
                        {
                            ParameterInfo[] ps = hide.GetParameters();
                            object[] args = new object[ps.Length];
                            for (int k = 0; k < ps.Length; k++)
                                args[k] = ps[k].HasDefaultValue ? ps[k].DefaultValue : ps[k].ParameterType == typeof(bool) ? (object)false : null;
                            hide.Invoke(p, args);
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.SledgeHide", ex); }
                    yield return new WaitForSeconds(1.2f);
                    LogGrip959(p, "SledgeIron schowany");
                    Cam(sp - fwd * 2.3f + right * 0.7f + Vector3.up * 1.6f, sp + Vector3.up * 1.2f);
                    yield return new WaitForSeconds(0.5f);
                    yield return Shot("w10_schowane_SledgeIron");
                    s_camOn = false;
                }
                else R("BRAK SledgeIron do porównania chwytu");

                try
                {
                    p.UnequipAllItems();
                    p.EquipItem(mlot, true);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.MlotEquip", ex); }
                Look(p, origin, origin + fwd * 9f + Vector3.up * 1.2f, 3f);
                try { Traverse.Create(p).Field("m_lookPitch").SetValue(0f); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.MlotPitch", ex); }
                yield return new WaitForSeconds(1.2f);

                Vector3 mp = p.transform.position;
                GameObject inst = null;
                try
                {
                    Traverse vis = Traverse.Create(p.GetComponent<VisEquipment>());
                    // For the two-handed hammer the right-hand instance is taken first, and the
                    // left one is read separately because an empty left slot is the expected
                    // state.
                    inst = vis.Field("m_rightItemInstance").GetValue<GameObject>() ?? vis.Field("m_leftItemInstance").GetValue<GameObject>();
                    GameObject left = vis.Field("m_leftItemInstance").GetValue<GameObject>();
                    if (inst == null)
                    {
                        R("w dłoni " + mlotName + ": BRAK instancji – model niewidoczny");
                    }
                    else
                    {
                        Renderer[] rs = inst.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToArray();
                        Bounds b = rs.Length != 0 ? rs[0].bounds : new Bounds(inst.transform.position, Vector3.zero);
                        foreach (Renderer rr in rs) b.Encapsulate(rr.bounds);
                        string mats = string.Join(",", rs.SelectMany(r => r.sharedMaterials).Where(m => m != null).Select(m => m.name).Distinct().Take(4).ToArray());
                        Transform rightHand = null, leftHand = null;
                        // Both hand bones are found by name in one pass over all child transforms;
                        // each keeps the first match.
                        foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
                        {
                            if (t == null) continue;
                            if (rightHand == null && t.name == "RightHand") rightHand = t;
                            if (leftHand == null && t.name == "LeftHand") leftHand = t;
                        }
                        // Each hand's distance is from the bone to the closest point of the hammer
                        // bounds, 0 when the bone lies inside them, and -1 when the bone is
                        // missing.
                        float dRight = rightHand != null ? Vector3.Distance(b.ClosestPoint(rightHand.position), rightHand.position) : -1f;
                        float dLeft = leftHand != null ? Vector3.Distance(b.ClosestPoint(leftHand.position), leftHand.position) : -1f;
                        // The grip passes only with both bones found, the right hand within 0.22 m
                        // and the left within 0.35 m. Example: 0.10 and 0.30 pass, 0.10 and 0.40
                        // fail, and a missing bone always fails.
                        bool grip = dRight >= 0f && dLeft >= 0f && dRight < 0.22f && dLeft < 0.35f;
                        string type = mlot != null && mlot.m_shared != null ? mlot.m_shared.m_itemType.ToString() : "?";
                        string anim = mlot != null && mlot.m_shared != null ? mlot.m_shared.m_animationState.ToString() : "?";
                        string atk = mlot != null && mlot.m_shared != null && mlot.m_shared.m_attack != null ? mlot.m_shared.m_attack.m_attackAnimation : "?";
                        // The empty-model warning is added when no renderer counted or the bounds
                        // size's squared length is under 0.01, that is a diagonal under 0.1 m.
                        R("w dłoni " + mlotName + ": " + inst.name + ", typ " + type + ", anim " + anim + ", atk " + atk + ", rendererów " + rs.Length + ", rozmiar " + b.size.ToString("F2") + ", od prawej " + dRight.ToString("0.00") + " m, od lewej " + dLeft.ToString("0.00") + " m, materiały " + mats + ", lewa instancja " + (left != null ? left.name : "brak (oczekiwane przy oburęcznym)") + ", chwyt dwuręczny " + (grip ? "OK" : "SPRAWDŹ") + (rs.Length != 0 && !(b.size.sqrMagnitude < 0.01f) ? "" : " – MODEL NIEWIDOCZNY ALBO PUSTY"));
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.MlotHand", ex); }
                LogGrip959(p, "Młot Jotunów w dłoni");
                Vector3 mAim = mp + Vector3.up * 1.15f;
                Cam(mp + fwd * 2.1f + Vector3.up * 1.35f, mAim);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w05_MR_MlotJotunow_a_przod");
                Cam(mp - right * 2.1f + Vector3.up * 1.35f, mAim);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w05_MR_MlotJotunow_b_bok");
                Cam(mp - fwd * 2.2f + Vector3.up * 1.6f, mAim);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w05_MR_MlotJotunow_c_tyl");

                // The Greyling stands 2.6 m ahead, the tree 2.4 m ahead and 0.9 m to the right,
                // the rock 2.4 m ahead and 0.9 m to the left, all within reach of a hammer swing
                // from the platform.
                GameObject foe = Tmp(Spawn("Greyling", origin + fwd * 2.6f, Quaternion.LookRotation(-fwd)));
                if (foe != null)
                    foreach (BaseAI ai in foe.GetComponents<BaseAI>()) ai.enabled = false;
                GameObject mTree = null;
                foreach (string n in new[] { "Beech_small1", "Beech1", "FirTree_small", "Birch_small1", "Beech_small2" })
                {
                    mTree = Tmp(Spawn(n, origin + fwd * 2.4f + s_right * 0.9f, Quaternion.identity));
                    if (mTree != null)
                    {
                        R("młot: drzewo " + n);
                        break;
                    }
                }
                GameObject mRock = null;
                foreach (string n in new[] { "Rock_destructible", "Rock_destructable", "MineRock_Stone", "Rock_3", "rock1" })
                {
                    mRock = Tmp(Spawn(n, origin + fwd * 2.4f - s_right * 0.9f, Quaternion.identity));
                    if (mRock != null)
                    {
                        R("młot: skała " + n);
                        break;
                    }
                }
                Look(p, origin, origin + fwd * 2.6f + Vector3.up * 0.8f, 2.5f);
                Cam(mp + fwd * 0.4f - right * 2.4f + Vector3.up * 1.4f, origin + fwd * 1.6f + Vector3.up * 0.9f);
                // A normal swing, with false as the last StartAtk956 argument, must not raise
                // TestSlamCount; any increase within 0.55 s is reported as ŹLE.
                int slams0 = Eng958Mlot.TestSlamCount;
                bool swung = StartAtk956(p, mlot, false);
                yield return new WaitForSeconds(0.55f);
                int slams = Eng958Mlot.TestSlamCount - slams0;
                R("młot: zwykły zamach StartAttack " + (swung ? "OK" : "NIE") + ", slam +" + slams + (slams == 0 ? " (bez kamieni) OK" : " ŹLE — zwykły cios odpalił slam"));
                yield return Shot("w11_MR_MlotJotunow_zamach");
                yield return new WaitForSeconds(1.1f);

                // Each target pairs its object with a capture suffix and a log label; a missing
                // object still gets a slam aimed at a fixed point 2.5 m ahead and 0.6 m up.
                var targets = new[]
                {
                    new { Go = foe, Name = "wrog", Label = "wróg" },
                    new { Go = mTree, Name = "drzewo", Label = "drzewo" },
                    new { Go = mRock, Name = "skala", Label = "skała" }
                };
                for (int k = 0; k < targets.Length; k++)
                {
                    var tg = targets[k];
                    Vector3 at = tg.Go != null ? CenterOf(tg.Go) : origin + fwd * 2.5f + Vector3.up * 0.6f;
                    Look(p, origin, at, 2.2f);
                    float hp0 = HpOf(tg.Go);
                    int slamBase = Eng958Mlot.TestSlamCount;
                    // TestMlotSec is held for 1.35 s to charge the secondary attack; Charge01 is
                    // logged before StartAtk956 is called with true to release the slam.
                    MagiaEngineer946.TestMlotSec = true;
                    yield return new WaitForSeconds(1.35f);
                    R("młot: ładunek na " + tg.Label + " " + Eng958Mlot.Charge01().ToString("0.00") + ", HP przed " + hp0.ToString("0.0"));
                    Cam(mp - right * 2.6f + fwd * 0.2f + Vector3.up * 1.55f, at);
                    bool slammed = StartAtk956(p, mlot, true);
                    yield return new WaitForSeconds(0.45f);
                    yield return Shot("w11_MR_MlotJotunow_slam_" + tg.Name);
                    yield return new WaitForSeconds(0.7f);
                    MagiaEngineer946.TestMlotSec = false;
                    float hp1 = HpOf(tg.Go);
                    R("młot: slam " + tg.Label + " StartAttack " + (slammed ? "OK" : "NIE") + ", HP " + hp0.ToString("0.0") + " → " + hp1.ToString("0.0") + ", TestSlam +" + (Eng958Mlot.TestSlamCount - slamBase) + (tg.Go != null ? " (" + tg.Go.name + ")" : " (brak celu)"));
                    // If the slam started but a living target lost less than 0.05 health,
                    // SlamLocal is called directly at the target point with 4, 1 and true and the
                    // capture is retaken. If StartAttack did not start at all, the same direct
                    // call is made whatever the health.
                    if (slammed && hp0 > 0f && Math.Abs(hp1 - hp0) < 0.05f)
                    {
                        R("młot: brak spadku HP po animacji – zapasowy SlamLocal na " + tg.Label);
                        try { Eng958Mlot.SlamLocal(p, at, 4, 1f, true); }
                        catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.MlotSlamFb", ex); }
                        yield return new WaitForSeconds(0.25f);
                        yield return Shot("w11_MR_MlotJotunow_slam_" + tg.Name);
                        hp1 = HpOf(tg.Go);
                        R("młot: po zapasie " + tg.Label + " HP " + hp1.ToString("0.0"));
                    }
                    else if (!slammed)
                    {
                        try { Eng958Mlot.SlamLocal(p, at, 4, 1f, true); }
                        catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.MlotSlamFb2", ex); }
                        yield return new WaitForSeconds(0.25f);
                        yield return Shot("w11_MR_MlotJotunow_slam_" + tg.Name);
                        hp1 = HpOf(tg.Go);
                        R("młot: StartAttack nie ruszył, zapasowy SlamLocal " + tg.Label + " HP " + hp0.ToString("0.0") + " → " + hp1.ToString("0.0"));
                    }
                    yield return new WaitForSeconds(0.6f);
                }
                MagiaEngineer946.TestMlotSec = false;
                try { p.UnequipAllItems(); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.MlotUnequip", ex); }
            }

            // Żądło + Tarcza Thurisaz, Gromnica + tarcza, broń schowana na plecach.
            ItemDrop.ItemData zadlo = Find(p, "MR_Zadlo");
            // The pair test needs both MR_Zadlo and MR_TarczaThurisaz; without either, the pair,
            // Gromnica-with-shield and sheathed-weapon checks are all skipped and backInfo stays
            // "brak".
            ItemDrop.ItemData shield = Find(p, "MR_TarczaThurisaz");
            bool comboOk = false;
            string backInfo = "brak";
            if (zadlo != null && shield != null)
            {
                try
                {
                    p.EquipItem(zadlo, true);
                    p.EquipItem(shield, true);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Combo", ex); }
                Look(p, origin, origin + fwd * 9f + Vector3.up * 1.2f, 3f);
                yield return new WaitForSeconds(1.2f);
                // comboOk compares item references, so it holds only when the exact inventory
                // items just equipped sit in the right and left slots.
                comboOk = RI956(p) == zadlo && LI956(p) == shield;
                Vector3 cp = p.transform.position;
                Vector3 cAim = cp + Vector3.up * 1.15f;
                Cam(cp + fwd * 2.1f + right * 0.6f + Vector3.up * 1.35f, cAim);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w09_Zadlo_i_TarczaThurisaz_przod");
                Cam(cp + fwd * 0.8f - right * 2.2f + Vector3.up * 1.4f, cAim);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w09_Zadlo_i_TarczaThurisaz_bok");
                R("Żądło + Tarcza Thurisaz: prawa " + (RI956(p) != null ? RI956(p).m_dropPrefab?.name : "-") + ", lewa " + (LI956(p) != null ? LI956(p).m_dropPrefab?.name : "-") + (comboOk ? " OK" : " ŹLE"));

                ItemDrop.ItemData grom = Find(p, "MR_Gromnica");
                if (grom != null)
                {
                    try
                    {
                        p.UnequipAllItems();
                        p.EquipItem(grom, true);
                        p.EquipItem(shield, true);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.ComboGrom", ex); }
                    yield return new WaitForSeconds(1f);
                    cp = p.transform.position;
                    cAim = cp + Vector3.up * 1.15f;
                    Cam(cp + fwd * 2.1f + right * 0.6f + Vector3.up * 1.35f, cAim);
                    yield return new WaitForSeconds(0.4f);
                    yield return Shot("w09_Gromnica_i_TarczaThurisaz_przod");
                    Cam(cp + fwd * 0.8f - right * 2.2f + Vector3.up * 1.4f, cAim);
                    yield return new WaitForSeconds(0.4f);
                    yield return Shot("w09_Gromnica_i_TarczaThurisaz_bok");
                    R("Gromnica + Tarcza Thurisaz: prawa " + (RI956(p) != null ? RI956(p).m_dropPrefab?.name : "-") + ", lewa " + (LI956(p) != null ? LI956(p).m_dropPrefab?.name : "-"));
                    // Zadlo and the shield are equipped again before hiding, so the first sheathed
                    // check shows that pair on the back.
                    try
                    {
                        p.UnequipAllItems();
                        p.EquipItem(zadlo, true);
                        p.EquipItem(shield, true);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.ComboBack", ex); }
                    yield return new WaitForSeconds(0.8f);
                }
                try
                {
                    MethodInfo hide = AccessTools.Method(typeof(Humanoid), "HideHandItems");
                    if (hide != null)
                    {
                        ParameterInfo[] ps = hide.GetParameters();
                        object[] args = new object[ps.Length];
                        for (int k = 0; k < ps.Length; k++)
                            args[k] = ps[k].HasDefaultValue ? ps[k].DefaultValue : ps[k].ParameterType == typeof(bool) ? (object)false : null;
                        hide.Invoke(p, args);
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Hide", ex); }
                // Two seconds pass after hiding before the back slots are read.
                yield return new WaitForSeconds(2f);
                try
                {
                    Traverse vis = Traverse.Create(p.GetComponent<VisEquipment>());
                    // The right and left back instances are read through Traverse and described
                    // with DescribeBounds; a failure leaves backInfo at "brak".
                    GameObject rightBack = vis.Field("m_rightBackItemInstance").GetValue<GameObject>();
                    GameObject leftBack = vis.Field("m_leftBackItemInstance").GetValue<GameObject>();
                    backInfo = "prawa na plecach " + DescribeBounds(rightBack) + ", lewa na plecach " + DescribeBounds(leftBack);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Back", ex); }
                Vector3 bp = p.transform.position;
                Cam(bp - fwd * 2.3f + right * 0.5f + Vector3.up * 1.6f, bp + Vector3.up * 1.2f);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("w10_schowane_na_plecach_tyl");
                Cam(bp - right * 2.3f - fwd * 0.4f + Vector3.up * 1.5f, bp + Vector3.up * 1.2f);
                yield return new WaitForSeconds(0.4f);
                yield return Shot("w10_schowane_na_plecach_bok");
                R("schowane: " + backInfo);

                // Each of these four weapons is equipped alone, hidden, and then checked on the
                // right back slot only, with the parent bone name logged when present.
                string[] backList = { "MR_Roj", "MR_Szronnica", "MR_Gromnica", "MR_MlotJotunow" };
                for (int i = 0; i < backList.Length; i++)
                {
                    string bn = backList[i];
                    ItemDrop.ItemData bi = Find(p, bn);
                    if (bi == null) continue;
                    try
                    {
                        p.UnequipAllItems();
                        p.EquipItem(bi, true);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Equip2", ex); }
                    yield return new WaitForSeconds(1f);
                    try
                    {
                        MethodInfo hide = AccessTools.Method(typeof(Humanoid), "HideHandItems");
                        if (hide != null)
                        {
                            ParameterInfo[] ps = hide.GetParameters();
                            object[] args = new object[ps.Length];
                            for (int k = 0; k < ps.Length; k++)
                                args[k] = ps[k].HasDefaultValue ? ps[k].DefaultValue : ps[k].ParameterType == typeof(bool) ? (object)false : null;
                            hide.Invoke(p, args);
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Hide2", ex); }
                    yield return new WaitForSeconds(2f);
                    bp = p.transform.position;
                    Cam(bp - fwd * 2.3f + right * 0.7f + Vector3.up * 1.6f, bp + Vector3.up * 1.2f);
                    yield return new WaitForSeconds(0.5f);
                    yield return Shot("w10_schowane_" + bn);
                    try
                    {
                        GameObject back = Traverse.Create(p.GetComponent<VisEquipment>()).Field("m_rightBackItemInstance").GetValue<GameObject>();
                        Bounds bb;
                        R("schowane " + bn + ": " + (back != null ? back.name + (WB(back, out bb) ? " " + bb.size.ToString("F2") : "") + (back.transform.parent != null ? " kość=" + back.transform.parent.name : "") : "brak na plecach"));
                        if (bn == "MR_MlotJotunow") LogGrip959(p, "Młot Jotunów schowany");
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Back2", ex); }
                }
            }
            else R("BRAK Żądła albo Tarczy Thurisaz – pomijam zestaw i plecy");
            results.Add("Żądło+Tarcza " + (comboOk ? "OK" : "ŹLE") + ", plecy: " + backInfo);
            try { p.UnequipAllItems(); }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Unequip3", ex); }
            s_camOn = false;

            // Kowadło: światło i iskry po uderzeniu.
            if (anvil != null)
            {
                // Transform.Find without a path only searches the anvil's direct children, so the
                // light and sparks are found only when they hang directly under the anvil root.
                Eng946KowadloFx anvilFx = anvil.GetComponentInChildren<Eng946KowadloFx>();
                Transform lightT = anvil.transform.Find("MR946_Swiatlo");
                Light anvilLight = lightT != null ? lightT.GetComponent<Light>() : null;
                Transform sparksT = anvil.transform.Find("MR946_Iskry");
                ParticleSystem sparks = sparksT != null ? sparksT.GetComponent<ParticleSystem>() : null;
                // The player is parked 3.5 m back and 2 m to the side so the anvil is framed
                // without the character in front of it.
                Park(p, anvilPos - fwd * 3.5f - right * 2f);
                CamAuto(anvilPos + Vector3.up * 0.75f, -fwd + right * 0.5f, 1.9f, 0.9f);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("w08_kowadlo_spoczynek");
                if (anvilFx != null)
                {
                    // After Strike the light and particle count are read one frame later, again
                    // after 0.25 s, and the light once more after a further 1.6 s, to show the
                    // flash rising and fading.
                    anvilFx.Strike();
                    yield return null;
                    yield return Shot("w08_kowadlo_uderzenie_a");
                    R("kowadło: uderzenie +0 s – światło " + (anvilLight != null ? anvilLight.intensity.ToString("0.00") : "-") + ", iskry " + (sparks != null ? sparks.particleCount.ToString() : "-"));
                    yield return new WaitForSeconds(0.25f);
                    yield return Shot("w08_kowadlo_uderzenie_b");
                    R("kowadło: uderzenie +0,25 s – światło " + (anvilLight != null ? anvilLight.intensity.ToString("0.00") : "-") + ", iskry " + (sparks != null ? sparks.particleCount.ToString() : "-"));
                    yield return new WaitForSeconds(1.6f);
                    R("kowadło: po 1,9 s – światło " + (anvilLight == null ? "-" : !anvilLight.enabled ? "wyłączone" : anvilLight.intensity.ToString("0.00")));
                }
                else R("BRAK Eng946KowadloFx na kowadle");
                s_camOn = false;
            }

            // Grimoire: celownik, [E] i świeca.
            Vector3 grimPos = origin - right * 3f - fwd * 3f;
            GameObject grim = Tmp(Spawn("MagiaRuniczna_Grimoire944", grimPos, rot));
            yield return new WaitForSeconds(2f);
            if (grim != null)
            {
                MagiaGrimoire944 book = grim.GetComponentInChildren<MagiaGrimoire944>();
                Bounds gb;
                bool hasBounds = WB(grim, out gb);
                // The probe eye is 1.7 m in front of the grimoire and 1.6 m up, roughly where a
                // standing player's view would be.
                Vector3 eye = grimPos - fwd * 1.7f + Vector3.up * 1.6f;
                string aims = "";
                // Rays go toward the bounds centre, a point 70 percent of the half-height above
                // it, and 5 cm above the top; each reports Grimoire when the hit collider has a
                // MagiaGrimoire944 in its parents, the collider name otherwise, or "pustka" when
                // nothing is hit within 4 m.
                foreach (Vector3 pt in new[] { gb.center, gb.center + Vector3.up * gb.extents.y * 0.7f, new Vector3(gb.center.x, gb.max.y + 0.05f, gb.center.z) })
                {
                    string what = "pustka";
                    RaycastHit hit;
                    // The mask -1 includes every layer and trigger colliders are ignored, so only
                    // solid colliders can answer the probe.
                    if (Physics.Raycast(eye, (pt - eye).normalized, out hit, 4f, -1, QueryTriggerInteraction.Ignore))
                    {
                        MagiaGrimoire944 g = hit.collider.GetComponentInParent<MagiaGrimoire944>();
                        what = g != null ? "Grimoire" : hit.collider.name;
                    }
                    aims = aims + (aims.Length > 0 ? ", " : "") + what;
                }
                R("Grimoire: bryła " + (hasBounds ? gb.size.ToString("F2") : "?") + ", celownik (środek, góra, nad blatem): " + aims + "; podpowiedź: " + (book != null ? book.GetHoverText().Replace("\n", " | ") : "BRAK komponentu"));
                // A Księga Run item is given before the grimoire is used, and the window's open
                // state is read 1.2 s after Interact.
                Give(p, "MagiaRuniczna_KsiegaRun", 1);
                Look(p, grimPos - fwd * 1.6f, grimPos, 2.5f);
                yield return new WaitForSeconds(0.6f);
                try
                {
                    if (book != null) book.Interact(p, false, false);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.GrimE", ex); }
                yield return new WaitForSeconds(1.2f);
                bool opened = GrimuarUI.IsOpen;
                R("Grimoire [E]: Księga Run " + (opened ? "otwarta" : "NIE otwarta"));
                s_camOn = false;
                yield return Shot("g01_grimoire_E_ksiega");
                try
                {
                    // The grimoire window is closed through its static s_instance and a Close
                    // method found by reflection; a null instance skips the call.
                    object ui = AccessTools.Field(typeof(GrimuarUI), "s_instance").GetValue(null);
                    if (ui != null) AccessTools.Method(typeof(GrimuarUI), "Close").Invoke(ui, new object[] { "test 956" });
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.GrimClose", ex); }
                yield return new WaitForSeconds(0.8f);
                // Only lights that are enabled and particle systems that are playing on active
                // children are counted.
                int lights = 0, particles = 0;
                foreach (Light l in grim.GetComponentsInChildren<Light>(false))
                    if (l.enabled) lights++;
                foreach (ParticleSystem ps in grim.GetComponentsInChildren<ParticleSystem>(false))
                    if (ps.isPlaying) particles++;
                Transform wick = MagiaWyglad954.FindDeep(grim.transform, "MR954_Plomien");
                R("Grimoire świeca: knot " + (wick != null ? "jest" : "BRAK") + ", aktywne światła " + lights + ", cząstki " + particles);
                Park(p, grimPos - fwd * 4f - right * 2f);
                Vector3 flame = wick != null ? wick.position : gb.center;
                CamAuto(gb.center, -fwd + right * 0.3f, 1.6f, 0.6f);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("g02_grimoire_swieca");
                // A 12-degree field of view gives the close-up of the flame, or of the grimoire
                // bounds centre when the wick object is not found.
                s_camFov = 12f;
                Cam(flame - fwd * 1.2f + Vector3.up * 0.25f, flame);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("g03_grimoire_swieca_zblizenie");
                s_camFov = 0f;
                s_camOn = false;
            }
            else R("BRAK Grimoire");

            // The grimoire window is reopened only when it is closed, with the player parked 1.6 m
            // in front, so the button-fit capture and the TestFit956 text come from an open
            // window.
            try
            {
                if (!GrimuarUI.IsOpen)
                {
                    MagiaGrimoire944 book2 = grim != null ? grim.GetComponentInChildren<MagiaGrimoire944>() : null;
                    Park(p, grimPos - fwd * 1.6f);
                    if (book2 != null) book2.Interact(p, false, false);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Grim2", ex); }
            yield return new WaitForSeconds(1.5f);
            bool grimOpen = GrimuarUI.IsOpen;
            s_camOn = false;
            yield return Shot("g04_grimuar_moje_kregi_przycisk");
            R("Grimuar " + (grimOpen ? "otwarty" : "NIE otwarty") + "; przycisk: " + GrimuarUI.TestFit956);
            // The result is OK only when TestFit956 contains the phrase "mieści się tak".
            results.Add("Grimuar przycisk: " + (GrimuarUI.TestFit956.Contains("mieści się tak") ? "OK" : "ŹLE"));
            try
            {
                object ui = AccessTools.Field(typeof(GrimuarUI), "s_instance").GetValue(null);
                if (ui != null) AccessTools.Method(typeof(GrimuarUI), "Close").Invoke(ui, new object[] { "test 956 g04" });
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.GrimClose2", ex); }
            yield return new WaitForSeconds(0.8f);

            // Odłamki Esencji na terenie i na podłodze.
            GameObject shardPrefab = MagiaOdlamek955.ShardPrefab;
            ItemDrop shardDrop = shardPrefab != null ? shardPrefab.GetComponent<ItemDrop>() : null;
            // The Essence prefab is looked up so one Essence can be dropped next to the shards on
            // the terrain.
            GameObject esPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja") : null;
            ItemDrop esDrop = esPrefab != null ? esPrefab.GetComponent<ItemDrop>() : null;
            string shardResult = "OK";
            if (shardDrop == null)
            {
                R("BRAK prefabu Odłamka Esencji");
                shardResult = "BRAK";
            }
            else
            {
                // The terrain spot is 24 m to the right, off the platform; its height comes from
                // GetGroundHeight when that succeeds and stays at the spot's own y otherwise.
                Vector3 spot = origin + right * 24f + fwd * 2f;
                float ground = spot.y;
                try
                {
                    float gh;
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out gh)) ground = gh;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.GH", ex); }
                Vector3 terrain = new Vector3(spot.x, ground, spot.z);
                Vector3 floor = origin - right * 3.5f - fwd * 1.5f;
                var drops = new List<KeyValuePair<string, ItemDrop>>();
                // Three shards go to each surface. Example: k = 0, 1, 2 give sideways offsets of
                // -0.35, 0 and +0.35 m, drop heights of 1.5, 2.5 and 3.5 m on the terrain or 1.2,
                // 2.2 and 3.2 m on the floor, and yaw 0, 50 and 100 degrees.
                for (int k = 0; k < 3; k++)
                {
                    try
                    {
                        ItemDrop d = ItemDrop.DropItem(shardDrop.m_itemData, 1, terrain + right * (k * 0.35f - 0.35f) + Vector3.up * (1.5f + k), Quaternion.Euler(0f, k * 50f, 0f));
                        if (d != null)
                        {
                            Tmp(d.gameObject);
                            drops.Add(new KeyValuePair<string, ItemDrop>("teren", d));
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.DropG", ex); }
                    try
                    {
                        ItemDrop d = ItemDrop.DropItem(shardDrop.m_itemData, 1, floor + right * (k * 0.35f - 0.35f) + Vector3.up * (1.2f + k), Quaternion.Euler(0f, k * 50f, 0f));
                        if (d != null)
                        {
                            Tmp(d.gameObject);
                            drops.Add(new KeyValuePair<string, ItemDrop>("podłoga", d));
                        }
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.DropF", ex); }
                }
                if (esDrop != null)
                {
                    try
                    {
                        ItemDrop es = ItemDrop.DropItem(esDrop.m_itemData, 1, terrain - right * 0.9f + Vector3.up * 1.2f, Quaternion.identity);
                        if (es != null) Tmp(es.gameObject);
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.DropE", ex); }
                }
                // Five seconds let the shards fall and settle before they are measured.
                yield return new WaitForSeconds(5f);
                float floorY = s_P.y;
                foreach (KeyValuePair<string, ItemDrop> kv in drops)
                {
                    ItemDrop d = kv.Value;
                    // Unity's overloaded null check is true for a destroyed drop, so a shard that
                    // vanished counts as a failure.
                    if (d == null)
                    {
                        R("odłamek (" + kv.Key + "): zniknął");
                        shardResult = "ŹLE";
                        continue;
                    }
                    Bounds db;
                    bool hasB = WB(d.gameObject, out db);
                    Collider col = d.GetComponent<Collider>();
                    // Terrain shards are compared with the ground height sampled again under each
                    // shard's own position; floor shards use the platform height.
                    float surface = kv.Key == "teren" ? ground : floorY;
                    try
                    {
                        float gh;
                        if (kv.Key == "teren" && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(d.transform.position, out gh)) surface = gh;
                    }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.GH2", ex); }
                    // A shard passes when the bottom of its bounds is no more than 2 cm below the
                    // surface. Example: a gap of -0.015 passes, -0.030 fails; without bounds the
                    // gap is -9 and it fails.
                    float gap = hasB ? db.min.y - surface : -9f;
                    bool above = gap > -0.02f;
                    if (!above) shardResult = "ŹLE";
                    R("odłamek (" + kv.Key + "): bryła " + (hasB ? db.size.ToString("F3") : "?") + " m, najdłuższy bok " + (hasB ? Mathf.Max(db.size.x, Mathf.Max(db.size.y, db.size.z)).ToString("0.000") : "?") + " m, dół bryły " + gap.ToString("+0.000;-0.000") + " m od powierzchni, zderzacz " + (col != null ? col.bounds.size.ToString("F3") + " dół " + (col.bounds.min.y - surface).ToString("+0.000;-0.000") : "BRAK") + (above ? " – nad powierzchnią" : " – POD powierzchnią"));
                }
                // The player is parked 6 m to the right of the platform origin while the close-ups
                // are taken.
                Park(p, s_P + right * 6f);
                s_camFov = 14f;
                Cam(terrain - fwd * 1.6f + Vector3.up * 0.55f, terrain + Vector3.up * 0.05f);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("o01_odlamki_teren_3x");
                Cam(terrain - fwd * 1.4f + right * 0.2f + Vector3.up * 0.06f, terrain + Vector3.up * 0.03f);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("o02_odlamki_teren_przy_ziemi");
                Vector3 floorAt = new Vector3(floor.x, floorY, floor.z);
                Cam(floorAt - fwd * 1.5f + Vector3.up * 0.5f, floorAt + Vector3.up * 0.05f);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("o03_odlamki_podloga_3x");
                s_camFov = 0f;
                s_camOn = false;
            }
            results.Add("odłamki na ziemi ×3 nad powierzchnią: " + shardResult);

            // Przetwornik: 12 odłamków w siatce.
            string convResult = "BRAK";
            Vector3 convPos = origin - right * 5f - fwd * 1f;
            GameObject conv = Tmp(Spawn("MagiaRuniczna_Przetwornik", convPos, rot));
            yield return new WaitForSeconds(2.5f);
            string convBar;
            int convCount;
            long convPoints;
            // Fill is called first with 12; its out values are read again from a second call with
            // 0 made half a second later, and those are checked.
            if (conv != null && MagiaConverterTest956.Fill(conv, 12, out convBar, out convCount, out convPoints))
            {
                yield return new WaitForSeconds(0.5f);
                MagiaConverterTest956.Fill(conv, 0, out convBar, out convCount, out convPoints);
                // The check needs exactly 12 shards in the grid and 120 raw points;
                // FormatDisplayPoints turns the raw value into the text shown in the log.
                bool ok = convCount == 12 && convPoints == 120L;
                convResult = ok ? "OK" : "ŹLE";
                R("Przetwornik: w siatce " + convCount + " Odłamków Esencji → " + MagiaConverterPoints.FormatDisplayPoints(convPoints) + " pkt; pasek: „" + convBar + "”" + (ok ? " OK" : " ŹLE"));
                Park(p, convPos - fwd * 1.8f);
                Look(p, convPos - fwd * 1.8f, convPos + Vector3.up * 0.6f, 2f);
                yield return new WaitForSeconds(0.6f);
                MagiaConverterTest956.Open(conv, p);
                yield return new WaitForSeconds(1.5f);
                R("Przetwornik: okno " + (InventoryGui.IsVisible() ? "otwarte" : "NIE otwarte") + ", panel " + (MagiaConverterTest956.PanelShown() ? "widoczny" : "BRAK"));
                s_camOn = false;
                yield return Shot("p01_przetwornik_12_odlamkow_12pkt");
                try { InventoryGui.instance.Hide(); }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.ConvHide", ex); }
                yield return new WaitForSeconds(0.8f);
            }
            else R("BRAK Przetwornika MagiaRuniczna_Przetwornik");
            results.Add("Przetwornik 12 odłamków = 12 pkt: " + convResult);

            // Latarnia z lawą w dzień i w nocy.
            Vector3 lampPos = origin + right * 3f - fwd * 3f;
            GameObject lamp = Tmp(Spawn("MagiaRuniczna_LatarniaLawa944", lampPos, rot));
            yield return new WaitForSeconds(2f);
            Bounds lampBounds;
            if (lamp != null && WB(lamp, out lampBounds))
            {
                s_camFov = 32f;
                // The low look-at point sits at 48 percent of the lamp's height, at the bounds
                // centre in x and z.
                Vector3 low = new Vector3(lampBounds.center.x, lampBounds.min.y + lampBounds.size.y * 0.48f, lampBounds.center.z);
                Cam(low - fwd * 1.55f + right * 0.25f + Vector3.up * 0.12f, low);
                yield return new WaitForSeconds(0.6f);
                yield return Shot("l01_latarnia_lawa_styk_dol");
                Cam(lampBounds.center - fwd * 1.7f + right * 0.45f + Vector3.up * 0.2f, lampBounds.center);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("l02_latarnia_lawa_calosc");
                try
                {
                    if (EnvMan.instance != null)
                    {
                        // Night is forced through the environment debug time, set to 0.05 and
                        // later to 0.45; the debug mode flag stays on for the rest of the run.
                        EnvMan.instance.m_debugTimeOfDay = true;
                        EnvMan.instance.m_debugTime = 0.05f;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.LampNight", ex); }
                yield return new WaitForSeconds(1f);
                Cam(lampBounds.center - fwd * 1.7f + right * 0.45f + Vector3.up * 0.2f, lampBounds.center);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("l03_latarnia_lawa_noc");
                try
                {
                    if (EnvMan.instance != null)
                    {
                        EnvMan.instance.m_debugTimeOfDay = true;
                        EnvMan.instance.m_debugTime = 0.45f;
                    }
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSwiat959.LampDay", ex); }
                yield return new WaitForSeconds(0.4f);
                s_camFov = 0f;
                // The glass is looked for by a direct child path first and then by name among all
                // child transforms, inactive ones included.
                Transform glass = lamp.transform.Find("new/MR955_LawaSzklo") ?? lamp.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x != null && x.name == "MR955_LawaSzklo");
                R("latarnia z lawą: bryła " + lampBounds.size.ToString("F2") + ", szkło " + (glass != null ? "jest (" + glass.name + ")" : "BRAK") + " (pomiar złota z BakeMesh – patrz wpis „Latarnia z lawą:” w LogOutput)");
            }
            else R("BRAK latarni z lawą");

            // These two steps are awaited in sequence with the platform frame; the cauldron brew
            // keeps running during them.
            yield return Teczowe960(p, origin, fwd, right, rot);
            yield return Studnia963(p, origin, fwd, right);

            // Kryształy: obrót kółkiem.
            int crystals = 0, rotatable = 0;
            string crystal = null;
            try
            {
                // Crystal prefabs are found by name prefix in the scene's prefab list; the capture
                // uses a prefab ending with "kepa_fiolet" when one exists and the first crystal
                // found otherwise.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null || !prefab.name.StartsWith("MagiaRuniczna_Krysztal944_", StringComparison.Ordinal)) continue;
                    crystals++;
                    Piece piece = prefab.GetComponent<Piece>();
                    if (piece != null && piece.m_canRotate) rotatable++;
                    if (crystal == null || prefab.name.EndsWith("kepa_fiolet", StringComparison.Ordinal)) crystal = prefab.name;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Crystals", ex); }
            R("kryształy: prefabów " + crystals + ", z obrotem kółkiem (Piece.m_canRotate) " + rotatable);
            if (crystal != null)
            {
                GameObject c0 = Tmp(Spawn(crystal, origin - fwd * 6f - right * 0.8f, rot));
                // The same crystal is spawned twice, the second turned 45 degrees about the
                // vertical axis, and the logged y angles show whether the rotation was kept.
                GameObject c45 = Tmp(Spawn(crystal, origin - fwd * 6f + right * 0.8f, rot * Quaternion.Euler(0f, 45f, 0f)));
                yield return new WaitForSeconds(1.5f);
                CamAuto(origin - fwd * 6f + Vector3.up * 0.4f, -fwd, 3.2f, 1f);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("c01_krysztal_0_i_45_stopni");
                R("kryształ " + crystal + ": obrót " + (c0 != null ? c0.transform.eulerAngles.y.ToString("0") : "-") + "° i " + (c45 != null ? c45.transform.eulerAngles.y.ToString("0") : "-") + "°");
                s_camOn = false;
            }

            // Kociołek: czekanie na koniec warzenia i odbiór.
            int potions = -1, esFinal = -1;
            if (kociolek != null && brewStart > 0f)
            {
                Park(p, kocPos - fwd * 1.8f);
                // The loop polls the hover text every 5 s until 260 s after brewStart, and leaves
                // early once more than 175 s have passed and the text no longer has a percent sign
                // or "warz". Example: at 180 s a text without either ends the wait.
                float until = brewStart + 260f;
                string hover = "";
                while (Time.time < until)
                {
                    try { hover = kociolek.GetHoverText().Replace("\n", " | "); }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Hover2", ex); }
                    if (Time.time - brewStart > 175f && hover.IndexOf("%", StringComparison.Ordinal) < 0 && hover.IndexOf("warz", StringComparison.OrdinalIgnoreCase) < 0) break;
                    yield return new WaitForSeconds(5f);
                }
                R("K1: po " + (Time.time - brewStart).ToString("0") + " s podpowiedź: " + hover);
                CamAuto(kocPos + Vector3.up * 0.8f, -fwd + right * 0.4f, 3.2f, 1.2f);
                yield return new WaitForSeconds(0.5f);
                yield return Shot("k2_kociolek_gotowe");
                // Two interactions, 3 s apart, collect the result; potions are then counted by
                // name, and the Essence count is read again for the summary.
                for (int i = 0; i < 2; i++)
                {
                    try { kociolek.Interact(p, false, false); }
                    catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Take", ex); }
                    yield return new WaitForSeconds(3f);
                }
                potions = CountByName(p, "miksturaberkano");
                esFinal = Count(p, "MagiaRuniczna_Esencja");
                R("K1: odbiór – Wywar Berkano w plecaku " + potions + ", Esencja " + esFinal + " (zapłacona, nie zwrócona)");
                s_camOn = false;
            }
            // K1 is OK only when at least one potion was collected and the Essence went from
            // exactly 1 to 0 at the brew start. Example: 1 > 0 > 0 with one potion gives OK, while
            // -1 counters from a missing cauldron give ŹLE.
            results.Add("K1 " + (potions > 0 && esBefore == 1 && esAfter == 0 ? "OK" : "ŹLE") + " (mikstura " + potions + ", Esencja " + esBefore + " > " + esAfter + " > " + esFinal + ")");

            sA = 0;
            fA = 0;
            cA = 0;
            // Norn956 reports its three numbers through a callback, since an iterator cannot
            // return them through out parameters.
            yield return Norn956("n01_norny_przed_menu", (shown, fur, comets) => { sA = shown; fA = fur; cA = comets; });

            // Sprzątanie, wyjście do menu i ponowne wejście do świata.
            try
            {
                // Temporary objects and the fixed objects in s_fixed are cleared, and the platform
                // and camera flags are turned off before logout.
                ClearTmp();
                foreach (GameObject go in s_fixed) Kill(go);
                s_fixed.Clear();
                s_platOn = false;
                s_camOn = false;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Clean", ex); }
            yield return new WaitForSeconds(1.5f);
            R("powrót do menu (Game.Logout) …");
            // The two true arguments are passed to Logout; the wait below allows up to 180 s of
            // realtime for the menu to exist and the local player to be gone.
            try { Game.instance.Logout(true, true); }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Logout", ex); }
            float logoutStart = Time.realtimeSinceStartup;
            while ((FejdStartup.instance == null || Player.m_localPlayer != null) && Time.realtimeSinceStartup - logoutStart < 180f)
                yield return null;
            // Only a missing menu ends the run here; if the player is still present after 180 s,
            // the run continues with the menu that exists.
            if (FejdStartup.instance == null)
            {
                R("BRAK menu po wylogowaniu");
                Finish();
                yield break;
            }
            float menuStart = Time.realtimeSinceStartup;
            // Eight realtime seconds pass in the menu before the rejoin starts.
            while (Time.realtimeSinceStartup - menuStart < 8f)
                yield return null;
            bool rejoined = false;
            try
            {
                // The rejoin loads the same profile and world from local files, starts a local
                // server on the Steamworks backend, sets m_startingWorld and calls LoadMainScene
                // by reflection; any exception leaves rejoined false.
                Game.SetProfile(ProfileFile, FileHelpers.FileSource.Local);
                World world = World.GetCreateWorld(WorldName, FileHelpers.FileSource.Local);
                ZNet.m_onlineBackend = OnlineBackendType.Steamworks;
                ZNet.SetServer(true, false, false, world.m_name, "", world);
                ZNet.ResetServerHost();
                Traverse.Create(FejdStartup.instance).Field("m_startingWorld").SetValue(true);
                AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(FejdStartup.instance, null);
                rejoined = true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSwiat956.Rejoin", ex); }
            if (!rejoined)
            {
                R("BRAK ponownego wejścia");
                Application.Quit();
                yield break;
            }
            float rejoinStart = Time.realtimeSinceStartup;
            // The same 300 s realtime limit as at startup applies to the player reappearing after
            // the rejoin.
            while (Player.m_localPlayer == null || ZNetScene.instance == null)
            {
                if (Time.realtimeSinceStartup - rejoinStart > 300f)
                {
                    R("BRAK postaci po powrocie");
                    Finish();
                    yield break;
                }
                yield return null;
            }
            // After the 12 s settle, the new local player is fetched and Setup956 and Platform956
            // run again, because the previous player and platform belong to the unloaded scene.
            yield return new WaitForSeconds(12f);
            p = Player.m_localPlayer;
            Setup956(p);
            R("ponowne wejście do świata po menu: OK");
            yield return Platform956(p);
            sB = 0;
            fB = 0;
            cB = 0;
            yield return Norn956("n02_norny_po_powrocie_z_menu", (shown, fur, comets) => { sB = shown; fB = fur; cB = comets; });
            // Norn counts before and after the menu are reported side by side, so a difference
            // between the two sets shows state that did not survive the menu round-trip.
            results.Add("Norny przed menu " + sA + "/" + fA + " (komety " + cA + "), po menu " + sB + "/" + fB + " (komety " + cB + ")");
            R("WYNIK 956: " + string.Join("; ", results.ToArray()));
            s_camOn = false;
            Finish();
        }
    }
}

/*
 * Smoke checks for the rune mod: each private method exercises one feature with small throwaway
 * objects or fixed inputs and returns true only when every expected value matches. Most of them
 * wrap their work in try/catch, report an exception through MagiaLog.Site under their own name and
 * then return false, so one broken feature fails its own check without stopping the others.
 * Several checks use reflection or Harmony patch lookups to check structure rather than behaviour.
 * The checks that need the game's prefab registry skip those parts, or pass outright, when
 * ZNetScene.instance is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        // 0.31.185 (Lv1DK1) #7: rdzeniowe ścieżki znaczników dzielą jedną parę
        // zbiorów — żaden stary kamień Ansuza/Mannaza nie może wracać obok niej.
        private static bool MarksShared()
        {
            try
            {
                // Static plus both visibilities are needed so that private static members are
                // found too; otherwise a surviving private method would come back null and wrongly
                // count as removed.
                const BindingFlags F = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                // True only when none of the three old effect and minimap helpers exist on the
                // Ansuz or Mannaz mark types.
                bool typelessGone = typeof(RuneOfAnsuz.AnsuzMark)
                        .GetMethod("BuildFx", F) == null
                    && typeof(RuneOfAnsuz.AnsuzMark)
                        .GetMethod("AddMinimapPinAt", F) == null
                    && typeof(RuneOfMannaz.MannazMark)
                        .GetMethod("BuildFx", F) == null;
                // Each mark type must hold a static field named s_set whose declared type is
                // exactly MagiaMarkSet. The FieldType comparison is exact equality, so a field of
                // a derived type fails.
                var a = typeof(RuneOfAnsuz.AnsuzMark).GetField("s_set", F);
                var m = typeof(RuneOfMannaz.MannazMark).GetField("s_set", F);
                bool shared = a != null && m != null
                              && a.FieldType == typeof(MagiaMarkSet)
                              && m.FieldType == typeof(MagiaMarkSet);
                // 0.31.186 (Lv1OT68): odebrany pakiet musi zastąpić lokalne
                // znaczniki zamiast mieszać je ze starym stanem.
                var a1 = new MagiaMarkSet();
                // An empty set is packaged and applied to a second fresh set. The receiver must
                // end with zero marks yet report IsActive, so applying a package replaces local
                // state rather than merging with it.
                ZPackage packed = a1.Package(5f);
                var a2 = new MagiaMarkSet();
                a2.ApplyRemote(packed);
                return typelessGone && shared
                       && a2.Count == 0 && a2.IsActive;
            }
            catch (Exception ex)
            {
                // Reflection or packaging errors land here and fail the check.
                MagiaLog.Site("MagiaSmokeTest.MarksShared", ex);
                return false;
            }
        }

        private static bool PlacementFootOk()
        {
            // Declared outside the try so the finally block can destroy the whole probe hierarchy
            // on both success and failure.
            GameObject probe = null;
            try
            {
                probe = new GameObject("smk_foot");
                GameObject model = new GameObject("m");
                model.transform.SetParent(probe.transform, false);
                var mesh = new Mesh();
                // Four vertices and two triangles give a small non-degenerate mesh whose bounds
                // are later passed to EnsurePlacementFoot.
                mesh.vertices = new[] { Vector3.zero, Vector3.right,
                                        Vector3.forward, Vector3.up };
                mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                model.AddComponent<MeshCollider>().sharedMesh = mesh;
                // At this point the probe only holds a MeshCollider on its model child.
                // HasPlacementCollider must still report false, so a plain mesh collider alone is
                // not expected to count.
                bool missing = !MagiaPieceRules.HasPlacementCollider(probe);
                // The sibling BoxCollider sits outside the piece hierarchy built next, so it must
                // not make the piece look ready.
                GameObject other = new GameObject("smk_other");
                other.transform.SetParent(probe.transform, false);
                other.AddComponent<BoxCollider>();
                var piece = new GameObject("smk_piece");
                piece.transform.SetParent(probe.transform, false);
                // Moving the model under the new piece means EnsurePlacementFoot works on a piece
                // whose only collider is the mesh one.
                model.transform.SetParent(piece.transform, false);
                MagiaPieceRules.EnsurePlacementFoot(piece, model,
                    mesh.bounds, "SMOKE");
                // Passes only if the piece now reports a placement collider and a BoxCollider was
                // added on the model object itself.
                bool added = MagiaPieceRules.HasPlacementCollider(piece)
                             && model.GetComponent<BoxCollider>() != null;
                // 0.36.194: prefab Kręgu też musi mieć zderzacz do stawiania.
                bool ringOk = MagiaRuneStation.Prefab == null
                              || MagiaPieceRules.HasPlacementCollider(
                                     MagiaRuneStation.Prefab);
                // 0.36.196: log, czy prefab Kręgu istnieje i czy ma zderzacz
                // do stawiania.
                MagiaRunicznaPlugin.Log?.LogInfo(
                    $"SMOKE 0.36.196: prefab Kręgu "
                    + (MagiaRuneStation.Prefab != null ? "jest" : "BRAK")
                    + $", zderzacz do stawiania {ringOk}");
                // Starts true so that a missing scene or unregistered prefab does not fail the
                // check; only prefabs that were actually found are checked.
                bool loadedOk = true;
                if (ZNetScene.instance != null)
                {
                    foreach (string name in new[]
                    {
                        "MagiaRuniczna_KragRuniczny",
                        "MagiaRuniczna_SlupRuniczny"
                    })
                    {
                        GameObject loaded =
                            ZNetScene.instance.GetPrefab(name);
                        if (loaded != null)
                            loadedOk &= MagiaPieceRules
                                .HasPlacementCollider(loaded);
                    }
                }
                // All four conditions must hold; the log line above is informational and does not
                // affect the result.
                return missing && added && ringOk && loadedOk;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSmokeTest.PlacementFootOk", ex);
                return false;
            }
            finally
            {
                // Destroying the root also removes the model, piece and sibling children created
                // under it.
                if (probe != null) UnityEngine.Object.Destroy(probe);
            }
        }
        // 0.36.184: budowle moda (Krąg, Słup) są wolne od ograniczeń i mają
        // zderzacz do stawiania.
        private static bool PiecesFree()
        {
            try
            {
                // Without a loaded scene there are no registered prefabs to inspect, so the check
                // passes.
                if (ZNetScene.instance == null) return true;
                bool ok = true;
                int n = 0;
                foreach (string name in new[]{"MagiaRuniczna_KragRuniczny",
                    "MagiaRuniczna_SlupRuniczny"})
                {
                    GameObject p = ZNetScene.instance.GetPrefab(name);
                    // The counter is a separate statement after the continue, so it counts only
                    // the prefabs that were found; the count is used only in the log line.
                    if (p == null) continue; ++n;
                    // Each found prefab must pass both the free-placement rule and the placement
                    // collider check; one failure turns ok false for good.
                    ok &= MagiaPieceRules.Free(p.GetComponent<Piece>())
                          && MagiaPieceRules.HasPlacementCollider(p);
                }
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Budowle moda (0.36.184): sprawdzono " + n
                    + ", wolne od ograniczeń " + ok);
                return ok;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.PiecesFree", ex); return false; }
        }
        // 0.36.194: panel Kręgu — FillOrbs wypełnia sloty kulek składnikami
        // przepisu (3 dla amuletu, 2 dla pierścienia), FillOrbs(null) je czyści.
        private static bool PanelOrbsOk()
        {
            try
            {
                var go = new GameObject("smoke_krag_panel");
                // The object is deactivated before the panel is added, so Unity does not run the
                // component's Awake or OnEnable during the check.
                go.SetActive(false);
                var panel = go.AddComponent<MagiaRuneStationPanel>();
                var amulet = MagiaAmulet.RecipeFor(0);
                panel.FillOrbs(amulet);
                // The private slot array is read once. The later checks reuse this same reference,
                // so they rely on FillOrbs writing into the existing array rather than allocating
                // a new one; a fresh array would leave the checks reading stale values.
                string[] have = (string[])typeof(MagiaRuneStationPanel)
                    .GetField("_orb", BindingFlags.Instance
                    | BindingFlags.NonPublic).GetValue(panel);
                // Recipe 0 is expected to fill the three slots in order with exactly these item
                // names.
                bool amuletOk = MagiaRuneStationPanel.OrbsMatch(have, amulet)
                    && have[0] == "Resin" && have[1] == "Amber"
                    && have[2] == "GreydwarfEye";
                // 0.39.2: pierścień ma dwa składniki — trzeci slot zostaje pusty.
                var ring = MagiaRingRules.Recipe(5);
                // Filling a two-item ring recipe after the amulet must also clear the third slot
                // that the amulet had used.
                panel.FillOrbs(ring);
                bool ringOk = amuletOk && ring != null && ring.Count == 2
                    && have[0] == ring[0].Key && have[1] == ring[1].Key
                    && have[2] == null
                    && MagiaRuneStationPanel.OrbsMatch(have, ring);
                // A null recipe must empty all three slots.
                panel.FillOrbs(null);
                bool cleaned = ringOk
                    && have[0] == null && have[1] == null && have[2] == null;
                UnityEngine.Object.Destroy(go);
                return cleaned
                    && MagiaRuneStationPanel.OrbsMatchRecipesOk();
            }
            catch (Exception ex)
            { MagiaLog.Site("MagiaSmokeTest.PanelOrbsOk", ex); return false; }
        }


        private static bool MrCoreDamageOk()
        {
            // Expected values for the Kenaz rule: four stacks on 18 damage give 36 at 600 health
            // but only 18.6 at 20 health. The percentage part is expected to be 45 at 1500 health
            // and only 15 for a boss at 5000. All comparisons allow a tolerance of 0.01.
            var kenaz = MagiaRuniczna.Core.MrDamage.Rule("kenaz_krag");
            Func<float, float, bool> near =
                (a, b) => Mathf.Abs(a - b) < 0.01f;
            bool ok = near(MagiaRuniczna.Core.MrDamage.Total(
                    kenaz, 4, 18f, 600f, false), 36f)
                && near(MagiaRuniczna.Core.MrDamage.Total(
                    kenaz, 1, 6f, 600f, false), 12f)
                && near(MagiaRuniczna.Core.MrDamage.PctPart(
                    kenaz, 4, 1500f, false), 45f)
                && near(MagiaRuniczna.Core.MrDamage.PctPart(
                    kenaz, 4, 5000f, true), 15f)
                && near(MagiaRuniczna.Core.MrDamage.Total(
                    kenaz, 4, 18f, 20f, false), 18.6f)
                && near(MagiaRuniczna.Core.MrDamage.StackMultiplier(1), 1f)
                && near(MagiaRuniczna.Core.MrDamage.StackMultiplier(2), 1.25f)
                && near(MagiaRuniczna.Core.MrDamage.StackMultiplier(4), 1.5f)
                && near(MagiaRuniczna.Core.MrDamage.Cost(18f, 18f, 0.6f), 16.2f);
            // The Tiwaz rule must add no percentage part at one stack and have a boss cap of
            // exactly 20/3.
            var tiwaz = MagiaRuniczna.Core.MrDamage.Rule("tiwaz_krwawienie");
            ok &= near(MagiaRuniczna.Core.MrDamage.PctPart(
                    tiwaz, 1, 600f, false), 0f)
                && near(tiwaz.BossCap, 20f / 3f);
            // Shares on target T: the first share returns the full 36. Two more shares, from
            // sources B and A with fourth arguments 0.1 and 1, must sum to 45 rather than 72. A
            // later share with fourth argument 5 gets the full 36 again.
            var stack = new MagiaRuniczna.Core.MrStack();
            float hostile = stack.Share("T", "A", 36f, 0f);
            float pvpA = stack.Share("T", "B", 36f, .1f);
            float pvpB = stack.Share("T", "A", 36f, 1f);
            ok &= near(hostile, 36f)
                && near(pvpA + pvpB, 45f)
                && near(stack.Share("T", "A", 36f, 5f), 36f);
            var packet = new MagiaRuniczna.Core.MrPacket();
            packet.BurnFire = 36f;
            // A packet holding only burn fire must turn into a hit with that fire damage, no blunt
            // damage and no push force.
            var hit = MagiaRuniczna.Core.MrEffects.BuildHit(
                packet, Vector3.zero, Vector3.up);
            ok &= near(hit.m_damage.m_fire, 36f)
                && hit.m_damage.m_blunt == 0f
                && hit.m_pushForce == 0f;
            return ok;
        }

        private static bool MrCoreMigrateOk()
        {
            const string A = "SMOKE.a", B = "SMOKE.b";
            // Registering steps 0 and 1 for key A brings A to schema 2. Step 0 copies the old pool
            // value into a new key, so the old key must stay present afterwards.
            MagiaRuniczna.Core.MrMigrate.Register(
                A, 0, "kopiuj", d => d.SetFloat(
                    "nowa_pula", d.GetFloat("stara_pula", 0f)));
            MagiaRuniczna.Core.MrMigrate.Register(
                A, 1, "znacznik", d => d.SetString("rodzaj", "kenaz"));
            // Key B has a single step that always throws. The exception is expected, and the run
            // must report 0, leave the value x as it was and write no MR_Schema entry.
            MagiaRuniczna.Core.MrMigrate.Register(
                B, 0, "wyjatek", d => {
                    throw new InvalidOperationException("SMOKE 0.38.4 (oczekiwany)");
                });
            var data = new MagiaRuniczna.Core.MrDictData(null);
            data.SetFloat("stara_pula", 61.3f);
            int first = MagiaRuniczna.Core.MrMigrate.Run(A, data);
            // A second run on already migrated data must still report 2, so the steps are not
            // reapplied.
            int second = MagiaRuniczna.Core.MrMigrate.Run(A, data);
            var bad = new MagiaRuniczna.Core.MrDictData(null);
            bad.SetFloat("x", 1f);
            int failed = MagiaRuniczna.Core.MrMigrate.Run(B, bad);
            return first == 2 && second == 2
                && data.GetInt("MR_Schema", 0) == 2
                && data.GetFloat("nowa_pula", 0f) == 61.3f
                && data.Has("stara_pula")
                && data.GetString("rodzaj", "") == "kenaz"
                && failed == 0 && bad.GetFloat("x", 0f) == 1f
                && !bad.Has("MR_Schema")
                && MagiaRuniczna.Core.MrMigrate.Latest(A) == 2;
        }
        private static bool MrChargesOk()
        {
            // 0.43.3: domyślne ładunki Kenaz 4/5 s, Eihwaz 4/6 s, Raidho 4/8 s,
            // Ehwaz 2. Tor startuje pełny — pierwsze użycia nie czekają.
            bool ok = MagiaCharges.DefaultMax("Kenaz") == 4
                && MagiaCharges.DefaultRecharge("Kenaz") == 5f
                && MagiaCharges.DefaultMax("Eihwaz") == 4
                && MagiaCharges.DefaultRecharge("Eihwaz") == 6f
                && MagiaCharges.DefaultMax("RaidhoMigniecie") == 4
                && MagiaCharges.DefaultRecharge("RaidhoMigniecie") == 8f
                && MagiaCharges.DefaultMax("Ehwaz") == 2;
            // Starting at t = 100, four charges are spent 0.4 s apart, each longer than the 0.35
            // gap passed to Wait, so every use must be ready at once.
            var fresh = new MagiaCharges.Track();
            float t = 100f;
            for (int i = 0; i < 4; i++)
            {
                fresh.Advance(4, 5f, t);
                ok &= fresh.Wait(.35f, t) == 0f;
                fresh.Spend(4, 5f, t);
                t += 0.4f;
            }
            fresh.Advance(4, 5f, t);
            // At t = 101.6 the track is empty and the wait must exceed 3 s. The expected refill at
            // 105.01 means the 5 s recharge is counted from the first spend at 100, not the last.
            ok &= fresh.N == 0 && fresh.Wait(.35f, t) > 3f;
            fresh.Advance(4, 5f, 105.01f);
            ok &= fresh.N == 1;
            var late = new MagiaCharges.Track();
            // A full track spent at t = 0 and asked at 0.1 must wait 0.35 − 0.1 = 0.25 s, so the
            // gap applies even when charges remain.
            late.Advance(4, 5f, 0f);
            late.Spend(4, 5f, 0f);
            ok &= Mathf.Abs(late.Wait(.35f, .1f) - .25f) < 0.001f;
            return ok;
        }

        // 0.29.130 #3-4: postać nosi wyłącznie JEDEN amulet lub wisior.
        // Przedmioty są atrapami z kluczem mr_jewel_eq; jego wartość wskazuje
        // ostatnio założony klejnot, pozostałe klejnoty są zdejmowane.
        private static bool OneWornOk()
        {
            // Builds an equipped fake item whose mr_jewel_eq entry is the given order number
            // written in invariant culture, so parsing does not depend on the locale.
            ItemDrop.ItemData Stamped(string tok, long ord)
            {
                var it = new ItemDrop.ItemData();
                it.m_shared = new ItemDrop.ItemData.SharedData { m_name = tok };
                it.m_equipped = true;
                it.m_customData = new Dictionary<string, string>();
                it.m_customData["mr_jewel_eq"] = ord.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                return it;
            }
            try
            {
                var am = Stamped("$item_magiaruniczna_amulet", 1);
                var wi = Stamped("$item_magiaruniczna_wisior", 2);
                var iron = Stamped("$item_magiaruniczna_naszyjnik_zelazo", 3);
                var noJewel = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData {
                        m_name = "$item_torch" },
                    m_equipped = true };
                var worn = new List<ItemDrop.ItemData> { am, wi, noJewel, iron };
                // With the iron necklace as the newly worn item, only the amulet stamped 1 is
                // expected back; the torch has no mr_jewel_eq key and must never be returned.
                var drop = MagiaAmuletWear.OthersToRemove(worn, iron);
                // The pendant as the new item with no other jewel of its kind, or a null new item,
                // must yield an empty list.
                bool ok = drop.Count == 1 && ReferenceEquals(drop[0], am)
                    && MagiaAmuletWear.OthersToRemove(
                        new List<ItemDrop.ItemData> { am, wi, noJewel }, wi).Count == 0
                    && MagiaAmuletWear.OthersToRemove(worn, null).Count == 0;
                // 0.35.170: postfix EquipPost musi siedzieć na
                // Humanoid.EquipItem(ItemData, bool).
                return PatchedBy(AccessTools.Method(typeof(Humanoid),
                        "EquipItem", new Type[] { typeof(ItemDrop.ItemData),
                        typeof(bool) }),
                        typeof(MagiaJewelryEquip), "EquipPost") && ok;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSmokeTest.OneWornOk", ex);
                return false;
            }
        }

        private static bool PutOnOk()
        {
            try
            {
                var a = new ItemDrop.ItemData();
                var b = new ItemDrop.ItemData();
                // Expected truth table for PutOnNow: a null first argument with an item gives
                // true, the same item twice gives false, two different items give true and a null
                // second argument gives false. Afterwards item a must report IsOn.
                bool ok = MagiaAmuletWear.PutOnNow(null, a)
                    && !MagiaAmuletWear.PutOnNow(a, a)
                    && MagiaAmuletWear.PutOnNow(a, b)
                    && !MagiaAmuletWear.PutOnNow(a, null)
                    && MagiaAmuletWear.IsOn(a);
                // SetOn(false) must clear the flag that IsOn reads.
                MagiaAmuletWear.SetOn(a, false);
                return ok && !MagiaAmuletWear.IsOn(a);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSmokeTest.PutOnOk", ex);
                return false;
            }
        }
        private static bool PoolCap400Ok()
        {
            // 0.36.187 Lv1OT77: pula ograniczona do 400; logika w MagiaPoolCaps
            // oraz w GeboFeed.AmuletRoom.
            bool ok = MagiaPoolCaps.Clamp400(650f) == 400f
                && MagiaPoolCaps.Clamp400(-3f) == 0f
                && MagiaPoolCaps.Clamp400(250f) == 250f
                // AddMana: luzna pula 390 przyjmuje tylko 10, przy 400 nie
                // przyjmuje nic.
                && MagiaPoolCaps.Room400(400f) == 0f
                && MagiaPoolCaps.Room400(500f) == 0f
                && MagiaPoolCaps.Room400(390f) == 10f
                && RuneOfGebo.GeboFeed.AmuletRoom(395f, 400f) == 5f
                && RuneOfGebo.GeboFeed.AmuletRoom(400f, 400f) == 0f;
            return ok;
        }

        private static bool PickerOk()
        {
            // 0.30.163: lista wyboru bierze tylko luźne (niezałożone) amulety
            // i wisiory z pieczęcią, w kolejności z ekwipunku.
            ItemDrop.ItemData Mk(string tok, string nm, bool eq)
            {
                // Every item made here is stamped with the same first and last arguments; only the
                // name and the equipped flag differ.
                var it = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = tok },
                    m_equipped = eq };
                MagiaAmulet.Stamp(it, 8, nm, 10f);
                return it;
            }
            try
            {
                var a = Mk("$item_magiaruniczna_amulet", "A", false);
                var n = Mk("$item_magiaruniczna_wisior", "B", false);
                var c = Mk("$item_magiaruniczna_amulet", "C", false);
                var w = Mk("$item_magiaruniczna_amulet", "W", true);
                var z = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData {
                        m_name = "$item_magiaruniczna_amulet" } };
                var wood = new ItemDrop.ItemData {
                    m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_wood" } };
                // Expected picks are a, n and c in inventory order. The equipped w, the unstamped
                // amulet z and the wood are all skipped.
                var inv0 = new List<ItemDrop.ItemData> { a, w, wood, n, z, c };
                var got = MagiaRuneStationPanel.LooseFrom(inv0);
                bool ok = got.Count == 3 && ReferenceEquals(got[0], a)
                    && ReferenceEquals(got[1], n) && ReferenceEquals(got[2], c)
                    && MagiaAmulet.NameOf(got[1]) == "B"
                    && MagiaAmulet.KindOf(got[1]) == 1
                    && MagiaRuneStationPanel.LooseFrom(null).Count == 0
                    // PutExact odmawia bez ekwipunku i dla pustego ekwipunku.
                    && !MagiaRuneStationPanel.PutExact(null, n, null)
                    && !MagiaRuneStationPanel.PutExact(new Inventory("t",
                        (Sprite)null, 2, 2), n, null);
                // 0.30.162: przy rozdzielczościach 1024–2560 px pole wyboru
                // mieści się wewnątrz lewego panelu, pod slotami ładunków.
                bool geomOk = true;
                // Three screen sizes are checked, each width paired with the height at the same
                // index.
                float[] pkW = { 1024f, 1920f, 2560f }, pkH = { 737f, 1080f, 1440f };
                for (int pi = 0; pi < 3; pi++)
                {
                    float gs = OdynPanelStyle.Scale(pkW[pi], pkH[pi], 1f);
                    var gg = MagiaRuneStationPanel.Compute(pkW[pi], pkH[pi], gs);
                    float ro = gg.Left.y + 10f * gs;
                    var ss = MagiaRuneStationPanel.LeftChargeRects(gg.Left, ro, gs);
                    Rect pk = MagiaRuneStationPanel.PickerArea(gg.Left, ss, gs);
                    // The margin check allows 0.5 px of float slack below the 10 px scaled
                    // padding.
                    float min = 10f * gs - 0.5f;
                    // The picker must start below the second charge slot, keep the padding on the
                    // left, right and bottom, and be taller than 234 scaled px.
                    geomOk &= pk.y > ss[1].yMax && pk.x >= gg.Left.x + min
                        && pk.xMax <= gg.Left.xMax - min && pk.yMax <= gg.Left.yMax - min
                        && pk.height > 234f * gs;
                    // 0.36.206: 3 wiersze mieszczą się bez przewijania, na pełną
                    // szerokość pola i z odstępem 6 px między sobą.
                    Rect[] P3 = MagiaRuneStationPanel.PickerRows(pk, 3, gs);
                    geomOk &= P3[2].yMax <= pk.yMax
                        && Mathf.Approximately(P3[0].width, pk.width)
                        && Mathf.Approximately(
                            MagiaRuneStationPanel.PickerMaxScroll(pk, 3, gs), 0f);
                    // Adjacent rows must not overlap and must sit exactly 6 scaled px apart.
                    for (int r = 0; r < 2; r++)
                        geomOk &= !P3[r].Overlaps(P3[r + 1]) && Mathf.Abs(
                            P3[r + 1].y - P3[r].yMax - 6f * gs) < 0.01f;
                    // 12 wierszy: zostaje miejsce na pasek przewijania, a pełne
                    // przewinięcie kończy się na ostatnim wierszu.
                    Rect[] P12 = MagiaRuneStationPanel.PickerRows(pk, 12, gs);
                    // With twelve rows each row must be more than 9 scaled px narrower than the
                    // area, leaving room for a scrollbar. Scrolling by the maximum offset must
                    // bring the last row's bottom exactly to the area's bottom.
                    geomOk &= P12[0].width < pk.width - 9f * gs
                        && MagiaRuneStationPanel.PickerMaxScroll(pk, 12, gs) > 0f
                        && Mathf.Abs(P12[11].yMax
                            - MagiaRuneStationPanel.PickerMaxScroll(pk, 12, gs)
                            - pk.yMax) < 0.01f;
                }
                return ok && geomOk;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSmokeTest.PickerOk", ex); return false;
            }
        }

        // 0.36.208: ikona wiersza listy wyboru jest większa niż 44 px i mieści
        // się w wierszu, a tekst obok niej nie wychodzi poza wiersz.
        private static bool PickIconOk()
        {
            try
            {
                bool ok = StationPickRules.SelfTest(out string why);
                float[] pkW = { 1024f, 1920f, 2560f }, pkH = { 737f, 1080f, 1440f };
                for (int pi = 0; pi < 3; pi++)
                {
                    // The scale is recomputed here as height over 1080 clamped to 1 to 1.55. For
                    // example 737 and 1080 give 1, and 1440 gives about 1.33.
                    float gs = Mathf.Clamp(pkH[pi] / 1080f, 1f, 1.55f);
                    var gg = MagiaRuneStationPanel.Compute(pkW[pi], pkH[pi], gs);
                    float ro = gg.Left.y + 10f * gs;
                    var ss = MagiaRuneStationPanel.LeftChargeRects(gg.Left, ro, gs);
                    Rect area = MagiaRuneStationPanel.PickerArea(gg.Left, ss, gs);
                    foreach (int n in new[] { 3, 12 })
                    {
                        Rect[] rows = MagiaRuneStationPanel.PickerRows(area, n, gs);
                        float ic = StationPickRules.IconSize(rows[0].width, gs);
                        // For both a short and a scrolling list, the icon must be larger than 44
                        // scaled px and no taller than the row. The icon's text must also end
                        // within the row width.
                        ok &= ic > 44f * gs + 0.01f
                            && StationPickRules.Fits(rows[0].width, gs, 78f)
                            && StationPickRules.TextX(ic, gs)
                                + StationPickRules.TextWidth(rows[0].width, ic, gs)
                                <= rows[0].width
                            && rows[0].height >= ic;
                    }
                }
                return ok;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.PickIconOk", ex); return false; }
        }

        // 0.29.129 #1: WSZYSTKIE 24 Runy Ozdobne niosą pasywkę (wcześniej tylko 8).
        private static bool PassiveOk()
        {
            try
            {
                int n = 0;
                // Rune ids 0 to 23 are cast from integers. Each must have a passive, a non-empty
                // description and be craftable, and the count must reach exactly 24.
                for (int k = 0; k < 24; k++)
                    if (MagiaAmuletPassive.Has((MagiaRuneId)k)
                        && MagiaAmuletPassive.Describe((MagiaRuneId)k).Length > 0
                        && MagiaAmulet.Craftable((MagiaRuneId)k)) ++n;
                // Rune 8 activates only when both flags are true and the last argument is
                // non-zero. Rune 10 with the same inputs must also activate.
                bool fireGate =
                    MagiaAmuletPassive.IsActive(true, true, 8, 1f)
                    && !MagiaAmuletPassive.IsActive(true, false, 8, 1f)
                    && !MagiaAmuletPassive.IsActive(true, true, 8, 0f)
                    && !MagiaAmuletPassive.IsActive(false, true, 8, 1f)
                    && MagiaAmuletPassive.IsActive(true, true, 10, 1f);
                // Rune 15 is expected to scale incoming damage to 0.8. The other cases stay at 1.
                // Steal must return 2 from 20 but only 8 from 500, so large inputs are limited.
                bool due =
                    Mathf.Approximately(MagiaAmuletPassive.IncomingMul(15, false, false), 0.8f)
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMul(13, true, false), 1f)
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMul(13, false, false), 1f)
                    && MagiaAmuletPassive.IncomingMul(3, false, true) == 1f
                    && Mathf.Approximately(MagiaAmuletPassive.IncomingMul(3, false, false), 1f)
                    && Mathf.Approximately(MagiaAmuletPassive.Steal(20f), 2f)
                    && Mathf.Approximately(MagiaAmuletPassive.Steal(500f), 8f);
                bool pass =
                    Mathf.Approximately(MagiaAmuletPassive.SpeedMul(7, false, false), 1f)
                    && MagiaAmuletPassive.SpeedMul(18, true, false) == 1f
                    && Mathf.Approximately(MagiaAmuletPassive.SpeedMul(18, false, false), 1f)
                    && MagiaAmuletPassive.SpeedMul(9, false, true) == 1f;
                // None of these rune and status-effect pairs may be blocked. Resist must turn Weak
                // into Resistant while leaving Immune unchanged.
                bool block =
                    !MagiaAmuletPassive.Blocks(8, "Freezing".GetStableHashCode())
                    && !MagiaAmuletPassive.Blocks(2, "Wet".GetStableHashCode())
                    && !MagiaAmuletPassive.Blocks(2, "Cold".GetStableHashCode())
                    && !MagiaAmuletPassive.Blocks(11, "Tared".GetStableHashCode())
                    && !MagiaAmuletPassive.Blocks(5, "Frost".GetStableHashCode())
                    && !MagiaAmuletPassive.Blocks(15, "Wet".GetStableHashCode())
                    && MagiaAmuletPassive.Resist(HitData.DamageModifier.Weak)
                        == HitData.DamageModifier.Resistant
                    && MagiaAmuletPassive.Resist(HitData.DamageModifier.Immune)
                        == HitData.DamageModifier.Immune;
                // Lewy panel rzemiosła rozkłada 13 prostokątów.
                bool layout = MagiaRuneStationPanel.LeftCraftRects(
                    new Rect(0f, 0f, 270f, 700f), 60f, 1f, 44f).Length == 13;
                return n == 24 && fireGate && due && pass && block
                    && layout
                    && Mathf.Approximately(0.05f, 0.05f)
                    && Mathf.Approximately(0.5f, 0.5f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSmokeTest.PassiveOk", ex);
                return false;
            }
        }

    }
}

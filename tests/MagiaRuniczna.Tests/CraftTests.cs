// Crafting jobs through the loader: the star ritual, the sorting wardrobe.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class CraftTests
    {
        private static string Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        // How many of a prefab the wardrobe's cells hold.
        private static int InWardrobe(GameObject w, string prefab)
        {
            int n = 0;
            foreach (var cell in (Array)Mod.Call(w.GetComponent<MagiaSzafaPiece>(), "ReadCellsPublic"))
                foreach (var slot in (Array)Mod.Get(cell, "Slots") ?? new object[0])
                    if ((string)Mod.Get(slot, "Prefab") == prefab) n += (int)Mod.Get(slot, "Count");
            return n;
        }

        // E on the Wardrobe collector opens its HUD and its "to sort" box; what the player puts into the
        // box is sorted into the wardrobe standing near it, and the box is left empty.
        [Fact]
        public void TheCollectorSortsWhatIsPutIntoItIntoANearbyWardrobe()
        {
            var p = Play.Me; var inv = p.GetInventory();
            string resin = Shared("Resin");
            int had = inv.CountItems(resin);
            var wardrobe = WorldTests.Build("MagiaRuniczna_Szafa4x2", WorldTests.InFront(-4f));
            var col = WorldTests.Build("MagiaRuniczna_SzafaKolektor", WorldTests.InFront(2f));
            try
            {
                inv.AddItem("Resin", 10, 1, 0, 0L, "");
                Assert.Equal(0, InWardrobe(wardrobe, "Resin"));
                Play.Line("press E");
                Assert.True((bool)Mod.Get("MagiaSzafaCollectorHud", "IsOpen"), "E did not open the collector");
                Assert.True(InventoryGui.IsVisible(), "the collector's box is not shown");
                var box = col.GetComponent<Container>().GetInventory();
                ScreenTests.ClickUnder(p.GetPlayerName(), Localization.instance.Localize(resin)); ScreenTests.ClickSlot(0, 0);   // into the box's grid
                Play.Frames(90);
                Assert.Equal(10, InWardrobe(wardrobe, "Resin"));
                Assert.Empty(box.GetAllItems());
                Assert.Equal(had, inv.CountItems(resin));
            }
            finally
            {
                Mod.Call("MagiaSzafaCollectorHud", "Close"); InventoryGui.instance.Hide();
                WorldTests.Remove(col); WorldTests.Remove(wardrobe);
                int x = inv.CountItems(resin) - had; if (x > 0) inv.RemoveItem(resin, x);
            }
        }
        // A pickaxe on the bar, its key takes it in hand (the crosshair names the chunk: the Book no longer hides
        // it), and Mouse0 is held (the host's clock in half seconds) for the seconds given or until the chunk
        // breaks; then the pickaxe goes out of the bag.
        private static void Swing(string pickaxe, GameObject chunk, float seconds)
        {
            var p = Play.Me; var inv = p.GetInventory();
            var at = VanillaTests.Free(inv, true);
            var pick = inv.AddItem(pickaxe, 1, 1, 0, 0L, "", at, false, false, false);
            try
            {
                Play.Line("press Alpha" + (at.x + 1));
                Assert.True(p.IsItemEquiped(pick), pickaxe + " is not in hand");
                Assert.Equal(chunk, p.GetHoverObject());
                Assert.Equal(Localization.instance.Localize("$mr_star_bryla"), Hud.instance.m_hoverName.text);
                Play.Line("hold Mouse0");
                for (int i = 0; i < seconds * 2 && chunk != null; i++) Host.Loader.RunFrames(1, 0.5f);
            }
            finally { Play.Line("release Mouse0"); Play.Frames(15); p.UnequipItem(pick, false); inv.RemoveItem(pick); }
        }

        // The Book in hand, a pentagram drawn (Left Alt + the left button) and laid with a click 3 m before the player:
        // the star circle it makes.
        internal static MonoBehaviour LayStar(ItemDrop.ItemData book)
        {
            var p = Play.Me;
            var before = new HashSet<MonoBehaviour>(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>());
            if (!p.IsItemEquiped(book)) Assert.True(p.EquipItem(book));
            Play.Frames(30);
            CreatureTests.DrawPentagram();
            AimTests.AimAt(p.transform.position + p.transform.forward * 3f);
            Play.Line("press Mouse0");
            Play.Frames(3);
            return UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().First(c => !before.Contains(c) && c.GetType().Name == "MagiaStarCircle");
        }

        // The star ritual: a pentagram drawn (Left Alt + the left button, the Book in hand) and laid on the
        // ground, five ritual torches at its points, the player's flow charges it, and 100 Essence dropped in
        // the middle (clicked off the inventory screen) calls the star down: the circle takes the essence (none is
        // left, on the ground or in the bag) and a star chunk lands 300-500 m away. The player walks there, the
        // crosshair on the chunk: an antler pickaxe (tier 1) does not break it, a bronze one does, and its 10 star
        // metal come into the bag; one of them put into a blast furnace with E on its ore switch, Coal with E on its
        // fuel switch, comes out 1:1 as star steel at its output point, before the player's feet.
        [Fact]
        public void TheStarRitualCallsDownAStarChunk()
        {
            var p = Play.Me; var inv = p.GetInventory();
            var made = new List<GameObject>();
            var home = p.transform.position;
            string essence = Shared("MagiaRuniczna_Esencja");
            string metal = Shared("MagiaRuniczna_GwiezdnyMetal"), steel = Shared("MagiaRuniczna_GwiezdnaStal"), coal = Shared("Coal");
            int had = inv.CountItems(essence);
            var kept = new[] { metal, steel, coal }.ToDictionary(n => n, n => inv.CountItems(n));
            var before = new HashSet<MonoBehaviour>(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>());
            // the world's objects by their ZDOs: those at home come back as new objects after the walk
            Func<HashSet<ZDO>> objects = () => new HashSet<ZDO>(UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => v.IsValid()).Select(v => v.GetZDO()));
            Action<HashSet<ZDO>> clear = had0 => { foreach (var nv in UnityEngine.Object.FindObjectsOfType<ZNetView>()) if (nv != null && nv.IsValid() && !had0.Contains(nv.GetZDO()) && nv.GetComponent<Player>() == null) WorldTests.Remove(nv.gameObject); };
            var found = objects(); HashSet<ZDO> there = null;
            var chunksBefore = ((List<ZDO>)Mod.Call("MagiaStarRitual", "Scan", "MagiaRuniczna_GwiezdnaBryla")).ToList();
            var book = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            bool added = book == null, held = book != null && p.IsItemEquiped(book);
            if (added) book = inv.AddItem("MagiaRuniczna_KsiegaRun", 1, 1, 0, 0L, "");
            using var guard = Play.Guard();   // the admin's god mode: a wild creature that comes in the minutes of the charge doesn't kill the player
            try
            {
                // the ground before the player (the stand-in's terrain has no collider); he draws, looks down at it and lays the star
                var ground = new GameObject("ground_test") { layer = LayerMask.NameToLayer("terrain") };
                ground.transform.position = home + Vector3.down * 0.5f;
                ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
                made.Add(ground);
                var circle = LayStar(book);
                var z = circle.GetComponent<ZNetView>().GetZDO();
                foreach (var v in (Vector3[])Mod.Call("MagiaStarRitual", "Vertices", z)) made.Add(WorldTests.Build("MagiaRuniczna_PochodniaRytualna", v));
                Host.Loader.RunFrames(320, 1f);   // a fresh player's free flow fills the 150 Y in about 300 s
                Assert.True(z.GetBool("mr_star_charged819", false), "the pentagram was not charged: " + Mod.Get(circle, "_hover"));
                p.transform.position = z.GetPosition() - p.transform.forward;   // steps to the middle, drops the essence, steps back
                for (int i = 0; i < 2; i++) inv.AddItem("MagiaRuniczna_Esencja", 50, 1, 0, 0L, "");
                Play.Line("press Tab");
                for (int i = 0; i < 2; i++) { ScreenTests.ClickUnder(p.GetPlayerName(), Localization.instance.Localize(essence)); Play.ClickAt(new Rect(1700f, 500f, 10f, 10f)); }   // dropped off the screen
                Play.Line("press Tab");
                p.transform.position = home;
                Host.Loader.RunFrames(20, 0.5f);
                Assert.Equal(2, z.GetInt("mr_star_phase494", 0));
                var chunk = ((List<ZDO>)Mod.Call("MagiaStarRitual", "Scan", "MagiaRuniczna_GwiezdnaBryla")).Except(chunksBefore).ToList();
                Assert.Single(chunk);
                float d = Vector2.Distance(new Vector2(chunk[0].GetPosition().x, chunk[0].GetPosition().z), new Vector2(z.GetPosition().x, z.GetPosition().z));
                Assert.InRange(d, 300f, 500f);
                Play.Frames(60);   // the paid stacks are gone: none lies on the ground, none came back to the bag
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), i => !before.Contains(i) && i.m_itemData.m_shared.m_name == essence);
                Assert.Equal(had, inv.CountItems(essence));

                // the chunk lands 8 s after the call; the player walks to it (the zone around loads) and faces it
                Host.Loader.RunFrames(16, 0.5f);
                var at = chunk[0].GetPosition();
                Vector3 way = at - home; way.y = 0f; way.Normalize();
                var stand = at - way * 2f; stand.y = ZoneSystem.instance.GetGroundHeight(stand);
                p.transform.position = stand; p.transform.rotation = Quaternion.LookRotation(way);
                Play.Frames(30);
                there = objects();
                var rock = ZNetScene.instance.FindInstance(chunk[0].m_uid);
                Assert.True(rock != null, "the chunk is not there");
                AimTests.StepUpTo(rock.GetComponentInChildren<Collider>(), 2f);
                Func<int> lying = () => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(i => i.m_itemData.m_shared.m_name == metal).Sum(i => i.m_itemData.m_stack);
                Swing("PickaxeAntler", rock, 5f);
                Assert.True(rock != null, "the antler pickaxe (tier 1) broke the chunk");
                Assert.Equal(0, lying()); Assert.Equal(kept[metal], inv.CountItems(metal));
                Swing("PickaxeBronze", rock, 10f);
                Assert.True(rock == null, "the bronze pickaxe did not break the chunk");
                Play.Frames(20);
                foreach (var m in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(i => i.m_itemData.m_shared.m_name == metal).ToList()) if (m != null) { p.transform.position = m.transform.position; Play.Frames(5); }   // the player walks over it
                Assert.Equal(0, lying());
                Assert.Equal(kept[metal] + 10, inv.CountItems(metal));

                // into a blast furnace (the console's spawn), with Coal: star steel
                VanillaTests.Cheat("spawn Coal 2");
                Play.Frames(20);
                VanillaTests.Cheat("spawn blastfurnace");
                Play.Frames(2);
                var furnace = UnityEngine.Object.FindObjectsOfType<Smelter>().Single(s => !there.Contains(s.GetComponent<ZNetView>().GetZDO()));
                VanillaTests.UseSwitch(furnace, "add_ore");
                VanillaTests.UseSwitch(furnace, "add_fuel"); Play.Line("press E");
                Assert.Equal(kept[metal] + 9, inv.CountItems(metal));
                Assert.Equal(kept[coal], inv.CountItems(coal));
                Host.Loader.RunFrames(40, 1f);   // 30 s a bar
                Play.Frames(20);
                int bars = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(i => i.m_itemData.m_shared.m_name == steel).Sum(i => i.m_itemData.m_stack);
                Assert.Equal(1, inv.CountItems(steel) - kept[steel] + bars);
            }
            finally
            {
                Play.Line("release Mouse0"); Play.Line("release LeftAlt"); Mod.Call("MagiaGlyphPlace", "Cancel");
                if (there != null) clear(there);   // the furnace, the drops, creatures that came there
                p.transform.position = home;
                Play.Frames(30);
                if (held != p.IsItemEquiped(book)) { if (held) p.EquipItem(book); else p.UnequipItem(book, false); }
                if (added) inv.RemoveItem(book);
                AimTests.Level();
                foreach (var g in made) WorldTests.Remove(g);
                clear(found);
                foreach (var c in ((List<ZDO>)Mod.Call("MagiaStarRitual", "Scan", "MagiaRuniczna_GwiezdnaBryla")).Except(chunksBefore).ToList()) ZDOMan.instance.DestroyZDO(c);
                int x = inv.CountItems(essence) - had; if (x > 0) inv.RemoveItem(essence, x);
                foreach (var kv in kept) { int y = inv.CountItems(kv.Key) - kv.Value; if (y > 0) inv.RemoveItem(kv.Key, y); }
            }
        }
    }
}

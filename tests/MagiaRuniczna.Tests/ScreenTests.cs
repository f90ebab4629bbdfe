// The game's screens as a player clicks them: the console's devcommands spawn what a job needs, E opens
// the crafting and container screen, clicks on its recipes, Craft and its slots do the job; the hammer's
// build menu (right mouse) chooses a piece that the left mouse places.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class ScreenTests
    {
        private static string Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        private static string Shown(string prefab) => Localization.instance.Localize(Shared(prefab));

        // Cheats on (devcommands toggles them), then each line spawns in front of the player what it names;
        // items are picked up from the ground.
        private static void Spawn(params string[] lines)
        {
            if (!Console.instance.IsCheatsEnabled()) Play.Line("devcommands");
            foreach (var l in lines) { Play.Line("spawn " + l); s_spawned.Add(l.Split(' ')[0]); }
            Play.Frames(20);
        }

        // A text shown under a title (a grid's), the nearest below it, clicked.
        internal static void ClickUnder(string title, string text, string button = "Mouse0")
        {
            var t = GUI.Shown.First(s => s.Value == title).Key;
            var at = GUI.Shown.Where(s => s.Value == text && s.Key.y > t.y).OrderBy(s => s.Key.y).Select(s => s.Key).ToList();
            Assert.True(at.Count > 0, "no \"" + text + "\" under " + title + "; shown: " + string.Join(" | ", GUI.Shown.Select(s => s.Value).Distinct()));
            Play.Line(string.Format(System.Globalization.CultureInfo.InvariantCulture, "mouse {0} {1}", at[0].center.x, Screen.height - at[0].center.y));
            Play.Line("press " + button);
        }
        // A slot of the open container's grid, which stands above the bag's title (slots are 64 px squares,
        // 68 px apart, the grids 20 px apart).
        internal static void ClickSlot(int x, int y)
        {
            var t = GUI.Shown.First(s => s.Value == Play.Me.GetPlayerName()).Key;
            int rows = InventoryGui.instance.m_containerGrid.GetInventory().GetHeight();
            Play.ClickAt(new Rect(t.x + x * 68f, t.y - 20f - (rows - y) * 68f, 64f, 64f));
        }

        private static readonly HashSet<string> s_spawned = new HashSet<string> { "MagiaRuniczna_KragRuniczny" };

        // What was spawned (or placed) and stands in the world now, removed; the bag back to what it held;
        // cheats as they were.
        private sealed class Undo
        {
            private readonly bool m_cheats = Console.instance.IsCheatsEnabled();
            private readonly HashSet<Object> m_before = new HashSet<Object>(Object.FindObjectsOfType<ZNetView>());
            private readonly Dictionary<string, int> m_had = new Dictionary<string, int>();
            internal Undo(params string[] items) { foreach (var i in items) m_had[Shared(i)] = Play.Me.GetInventory().CountItems(Shared(i)); }
            internal void Run()
            {
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                Hud.HidePieceSelection();
                Play.Me.SetCraftingStation(null);
                foreach (var nv in Object.FindObjectsOfType<ZNetView>()) if (!m_before.Contains(nv) && s_spawned.Contains(Utils.GetPrefabName(nv.gameObject))) WorldTests.Remove(nv.gameObject);
                var inv = Play.Me.GetInventory();
                foreach (var kv in m_had) { int x = inv.CountItems(kv.Key) - kv.Value; if (x > 0) inv.RemoveItem(kv.Key, x); }
                if (Console.instance.IsCheatsEnabled() != m_cheats) Play.Line("devcommands");
                Play.Frames(2);
            }
        }

        // The Book's recipe clicked at a workbench and Craft: refused with one Resin short, made once
        // the Resin is there.
        [Fact]
        public void TheBookIsCraftedAtAWorkbenchAndRefusedWithAMaterialShort()
        {
            var undo = new Undo("MagiaRuniczna_KsiegaRun", "Wood", "LeatherScraps", "Resin");
            var inv = Play.Me.GetInventory();
            string book = Shared("MagiaRuniczna_KsiegaRun");
            int had = inv.CountItems(book);
            var mats = new[] { "Wood", "LeatherScraps", "Resin" }.Select(Shared).ToArray();
            var hadMats = mats.Select(m => inv.CountItems(m)).ToArray();
            try
            {
                Spawn("piece_workbench", "Wood 5", "LeatherScraps 2", "Resin 1");
                Play.Line("press E");
                Assert.True(InventoryGui.IsVisible(), "E did not open the workbench");
                Play.Click(Shown("MagiaRuniczna_KsiegaRun")); Play.Click("Craft"); Play.Frames(90);
                Assert.Equal(had, inv.CountItems(book));
                Play.Line("press Escape");
                Spawn("Resin 1");
                Play.Line("press E");
                Play.Click(Shown("MagiaRuniczna_KsiegaRun")); Play.Click("Craft"); Play.Frames(90);
                Assert.Equal(had + 1, inv.CountItems(book));
                Assert.Equal(hadMats, mats.Select(m => inv.CountItems(m)).ToArray());   // the materials taken
            }
            finally { undo.Run(); }
        }

        // The Rune Anvil by a forge; the Sting is crafted from its screen, taken in hand and fired
        // at a training dummy, which the shot hits.
        [Fact]
        public void StingCraftedAtTheAnvilFiresAndHits()
        {
            var recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "MR_Zadlo");
            var mats = recipe.m_resources.Select(r => r.m_resItem.gameObject.name).ToArray();
            var undo = new Undo(mats.Concat(new[] { "MR_Zadlo", "MagiaRuniczna_MiksturaPrzeplywu" }).ToArray());
            var p = Play.Me; var inv = p.GetInventory();
            var home = p.transform.position;
            try
            {
                Spawn("forge");
                p.transform.position -= p.transform.forward * 2f;   // a step back
                Spawn(recipe.m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount).Prepend("MR_KowadloRuniczne").ToArray());
                Play.Line("press E");
                Assert.True(InventoryGui.IsVisible(), "E did not open the anvil");
                Play.Click(Shown("MR_Zadlo")); Play.Click("Craft"); Play.Frames(90);
                var w = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == Shared("MR_Zadlo"));
                Assert.NotNull(w);
                ClickUnder(p.GetPlayerName(), Shown("MR_Zadlo"), "Mouse1");   // the right mouse takes it in hand
                Play.Line("press Escape");
                Assert.True(p.IsItemEquiped(w), "the Sting is not in hand");

                p.transform.position -= p.transform.forward * 4f;
                Spawn("TrainingDummy", "MagiaRuniczna_MiksturaPrzeplywu");
                var dummy = Object.FindObjectsOfType<Character>().First(c => c.gameObject.name.StartsWith("TrainingDummy"));
                float took = 0f;
                dummy.m_onDamaged += (d, a) => { if (a == p) took += d; };
                Play.Line("press Tab");
                ClickUnder(p.GetPlayerName(), Shown("MagiaRuniczna_MiksturaPrzeplywu"), "Mouse1");   // drunk
                Play.Line("press Tab");
                Play.Line("hold Mouse0"); Play.Frames(20); Play.Line("release Mouse0"); Play.Frames(10);
                Assert.True(took > 0f, "the shot did not hit the dummy");
            }
            finally { p.transform.position = home; foreach (var i in inv.GetAllItems().Where(i => i.m_equipped && i.m_shared.m_name == Shared("MR_Zadlo")).ToList()) p.UnequipItem(i); undo.Run(); }
        }

        // Shift+E feeds the cauldron's fire, E opens its recipes; Raidho Step clicked and Craft starts
        // the brew (ingredients and 1 Essence taken), and once it has brewed E gives the bottles.
        [Fact]
        public void TheCauldronBrewsAPotionOverItsFire()
        {
            var mats = new[] { "Wood", "Feathers", "Thistle", "MagiaRuniczna_Esencja" };
            var undo = new Undo(mats.Append("MagiaRuniczna_MiksturaRaidho").ToArray());
            var inv = Play.Me.GetInventory();
            var had = mats.Select(m => inv.CountItems(Shared(m))).ToArray();
            string potion = Shared("MagiaRuniczna_MiksturaRaidho");
            using var guard = Play.Guard();   // the admin's god mode over the 240 s of brewing; what comes out in the world goes with the test
            try
            {
                Spawn("MagiaRuniczna_Kociolek944", "Wood 1", "Feathers 6", "Thistle 2", "MagiaRuniczna_Esencja 1");
                var go = Object.FindObjectsOfType<MagiaKociolek944>().Single().gameObject;
                Play.Line("press W");   // a step up to it
                Play.Line("press LeftShift E");
                Play.Frames(5);
                Assert.True((float)Mod.Get(go.GetComponent("MagiaKociolekOgien954"), "Fuel") > 0f, "Shift+E put no wood on the fire");
                Play.Line("press E");
                Assert.True(InventoryGui.IsVisible(), "E did not open the cauldron's recipes");
                Play.Click(Shown("MagiaRuniczna_MiksturaRaidho")); Play.Click("Craft"); Play.Frames(90);
                Assert.False(InventoryGui.IsVisible(), "the brew did not start");
                for (int i = 1; i < mats.Length; i++) Assert.Equal(had[i], inv.CountItems(Shared(mats[i])));
                Assert.Equal(0, inv.CountItems(potion));
                Host.Loader.RunFrames(250, 1f);   // Raidho brews 240 s
                Play.Line("press E");
                Play.Frames(10);
                Assert.True(inv.CountItems(potion) > 0, "E on the finished brew gave no potion");
            }
            finally { undo.Run(); }
        }

        // E on the converter's body (beside its lever) opens its grid; 150 shards clicked from the
        // bag into it; E on the lever makes 1 Essence of 100 and keeps the other 50 as its points.
        [Fact]
        public void ShardsMovedIntoTheConverterGiveEssenceAndTheRestIsKept()
        {
            var undo = new Undo("MagiaRuniczna_OdlamekEsencji");
            var p = Play.Me; var home = p.transform.position;
            string shard = Shown("MagiaRuniczna_OdlamekEsencji");
            try
            {
                Spawn("MagiaRuniczna_Przetwornik", "MagiaRuniczna_OdlamekEsencji 150");
                var go = Object.FindObjectsOfType<Container>().Single(c => c.gameObject.name.StartsWith("MagiaRuniczna_Przetwornik")).gameObject;
                var box = go.GetComponent<Container>().GetInventory();
                var zdo = go.GetComponent<ZNetView>().GetZDO();
                p.transform.position += p.transform.right * 1.2f;   // a step aside, from the lever to the body
                Play.Frames(2);
                Play.Line("press E");
                Assert.True(InventoryGui.instance.IsContainerOpen(), "E did not open the converter");
                for (int i = 0; p.GetInventory().CountItems(Shared("MagiaRuniczna_OdlamekEsencji")) > 0 && i < 9; i++) { ClickUnder(p.GetPlayerName(), shard); ClickSlot(i, 0); }
                Assert.Equal(150, box.CountItems(Shared("MagiaRuniczna_OdlamekEsencji")));
                Play.Line("press Escape");
                p.transform.position = home;
                Play.Frames(2);
                Play.Line("press E");
                for (int i = 0; i < 900 && zdo.GetInt("mr_prz_stan", 0) != 2; i++) Play.Frames(1);
                Assert.Equal(1, zdo.GetInt("mr_prz_wy0", 0));
                Assert.Empty(box.GetAllItems());
                Assert.Equal(500L, zdo.GetLong("mr_prz_reszta", 0L));   // the other 50 shards' points stay in the converter
            }
            finally { p.transform.position = home; undo.Run(); }
        }

        // The Resin clicked from the bag into a chest; at the workbench in front of it the Book is
        // crafted, and the Resin is taken from the chest.
        [Fact]
        public void AnItemMovedIntoAChestIsUsedByACraftNearby()
        {
            var undo = new Undo("MagiaRuniczna_KsiegaRun", "Wood", "LeatherScraps", "Resin");
            var p = Play.Me; var inv = p.GetInventory(); var home = p.transform.position;
            string book = Shared("MagiaRuniczna_KsiegaRun"), resin = Shared("Resin");
            int had = inv.CountItems(book), hadResin = inv.CountItems(resin);
            try
            {
                Spawn("piece_chest_wood", "Wood 5", "LeatherScraps 2", "Resin 2");
                var chest = Object.FindObjectsOfType<Container>().Single(c => c.gameObject.name.StartsWith("piece_chest_wood")).GetInventory();
                Play.Line("press E");
                Assert.True(InventoryGui.instance.IsContainerOpen(), "E did not open the chest");
                ClickUnder(p.GetPlayerName(), Localization.instance.Localize(resin)); ClickSlot(0, 0);
                Assert.Equal(2, chest.CountItems(resin));
                Play.Line("press Escape");
                p.transform.position -= p.transform.forward * 2f;   // a step back, and the workbench between
                Spawn("piece_workbench");
                Play.Line("press E");
                Play.Click(Shown("MagiaRuniczna_KsiegaRun")); Play.Click("Craft"); Play.Frames(120);
                Assert.Equal(had + 1, inv.CountItems(book));
                Assert.Equal(0, chest.CountItems(resin));
                Assert.Equal(hadResin, inv.CountItems(resin));
            }
            finally { p.transform.position = home; undo.Run(); }
        }

        // With the hammer in hand the right mouse opens the build menu; the mod's tab and the Rune
        // Circle clicked, the left mouse places it by the workbench.
        [Fact]
        public void TheHammersBuildMenuPlacesTheRuneCircle()
        {
            var piece = ZNetScene.instance.GetPrefab("MagiaRuniczna_KragRuniczny").GetComponent<Piece>();
            var mats = piece.m_resources.Select(r => r.m_resItem.gameObject.name).ToArray();
            var undo = new Undo(mats.Append("Hammer").ToArray());
            var p = Play.Me; var inv = p.GetInventory();
            try
            {
                Spawn(piece.m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount).Prepend("Hammer").Prepend("piece_workbench").ToArray());
                Play.Line("press Tab");
                ClickUnder(p.GetPlayerName(), Shown("Hammer"), "Mouse1");
                Play.Line("press Tab");
                Assert.True(p.InPlaceMode(), "the hammer is not in hand");
                Play.Line("press Mouse1");
                Assert.True(Hud.IsPieceSelectionVisible(), "the right mouse did not open the build menu");
                var table = inv.GetAllItems().First(i => i.m_shared.m_name == Shared("Hammer")).m_shared.m_buildPieces;
                Play.Click(Localization.instance.Localize(table.m_categoryLabels[table.m_categories.IndexOf(piece.m_category)]));
                Play.Click(Localization.instance.Localize(piece.m_name));
                Assert.False(Hud.IsPieceSelectionVisible());
                Assert.Equal(piece, p.GetSelectedPiece());
                System.Func<int> placed = () => Object.FindObjectsOfType<Piece>().Count(x => x.gameObject.name == "MagiaRuniczna_KragRuniczny(Clone)");
                int before = placed();
                Play.Line("press Mouse0");
                Assert.Equal(before + 1, placed());
            }
            finally { foreach (var i in inv.GetAllItems().Where(i => i.m_equipped && i.m_shared.m_name == Shared("Hammer")).ToList()) p.UnequipItem(i); undo.Run(); }
        }
    }
}

// The world's trees and rocks that the zones place, as the mod's jobs meet them: the Jotun Tree's sapling
// planted with the cultivator, grown and felled, and Isaz's beam on a rock of the meadows and on a star chunk
// that the star ritual called down.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class ForestTests
    {
        // The Jotun Tree's sapling, chosen in the cultivator, goes into the ground on a click; half an hour
        // of the game's time later it is the young tree, another half hour the grown Jotun Tree, which a
        // tier-4 axe fells: its log, cut up, gives Jotun Wood.
        [Fact]
        public void JotunSaplingIsPlantedGrowsAndIsFelledForJotunWood()
        {
            var me = Play.Me; var inv = me.GetInventory(); var home = me.transform.position; var turn = me.transform.rotation;
            var field = home + new Vector3(400f, 0f, 0f); field.y = ZoneSystem.instance.GetGroundHeight(field);
            Func<string, GameObject[]> live = n => UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
                .Where(g => Utils.GetPrefabName(g) == n && !Player.IsPlacementGhost(g) && Utils.DistanceXZ(g.transform.position, field) < 12f).ToArray();
            string[] placed = { "MagiaRuniczna_TeczoweDrzewoKiel", "MagiaRuniczna_TeczoweDrzewoMlode", "MagiaRuniczna_TeczoweDrzewo",
                "MagiaRuniczna_TeczoweDrzewo_Kloda", "MagiaRuniczna_TeczoweDrzewo_Pniak", "MagiaRuniczna_TeczoweDrewno", "Wood" };
            int wood = inv.CountItems("$item_wood");
            inv.AddItem("Cultivator", 1, 1, 0, 0L, "");
            inv.AddItem("MagiaRuniczna_SadzonkaTeczowa", 1, 1, 0, 0L, "");
            inv.AddItem("AxeBlackMetal", 1, 1, 0, 0L, "");
            var cultivator = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_cultivator");
            var axe = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_axeblackmetal");
            using var guard = Play.Guard();   // the admin's god mode: what the skipped time wakes in the world (an elemental's roll) comes for the player, and goes with the test
            try
            {
                // away from home: what the skipped time wakes in the world comes there
                me.transform.position = field;
                Play.Frames(2);
                me.UseItem(inv, cultivator, true);   // a right click on it in the bag takes it in hand
                Play.Frames(2);
                Assert.Equal("MagiaRuniczna_TeczoweDrzewoKiel", me.GetSelectedPiece()?.name);
                Play.Line("press Mouse0");
                Play.Frames(5);
                Assert.Single(live("MagiaRuniczna_TeczoweDrzewoKiel"));
                Assert.Equal(0, inv.CountItems("$item_mr960_sadzonka_teczowa"));
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 2200.0);   // 30-36 min, slept through as in a bed
                Host.Loader.RunFrames(12, 1f);
                Assert.Empty(live("MagiaRuniczna_TeczoweDrzewoKiel"));
                Assert.Single(live("MagiaRuniczna_TeczoweDrzewoMlode"));
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 2200.0);   // and again: the grown tree
                Host.Loader.RunFrames(12, 1f);
                Assert.Empty(live("MagiaRuniczna_TeczoweDrzewoMlode"));
                var tree = Assert.Single(live("MagiaRuniczna_TeczoweDrzewo"));

                me.UseItem(inv, axe, true);   // the axe in hand
                Play.Frames(2);
                Assert.True(me.IsItemEquiped(axe));
                // at the trunk, facing it, the button held: swing after swing until the wood lies there
                float reach = tree.GetComponentInChildren<Collider>().bounds.extents.x + 1.2f;
                me.transform.position = tree.transform.position - Vector3.forward * reach;
                me.transform.rotation = Quaternion.identity;
                Play.Line("hold Mouse0");
                for (int i = 0; i < 40 && live("MagiaRuniczna_TeczoweDrewno").Length == 0 && inv.CountItems("$item_mr960_teczowe_drewno") == 0; i++) Play.Frames(10);
                Play.Line("release Mouse0");
                Assert.True(tree == null, "the Jotun Tree stands");
                Assert.True(live("MagiaRuniczna_TeczoweDrewno").Length + inv.CountItems("$item_mr960_teczowe_drewno") > 0, "no Jotun Wood from the felled tree");
            }
            finally
            {
                Play.Line("release Mouse0");
                foreach (var n in placed) foreach (var g in live(n)) ZNetScene.instance.Destroy(g);
                foreach (var it in new[] { cultivator, axe }) { if (me.IsItemEquiped(it)) me.UnequipItem(it, false); inv.RemoveItem(it); }
                foreach (var n in new[] { "$item_mr960_sadzonka_teczowa", "$item_mr960_teczowe_drewno" }) if (inv.CountItems(n) > 0) inv.RemoveItem(n, inv.CountItems(n));
                if (inv.CountItems("$item_wood") > wood) inv.RemoveItem("$item_wood", inv.CountItems("$item_wood") - wood);
                me.transform.position = home; me.transform.rotation = turn;
                Play.Frames(2);
            }
        }

        // Isaz: the held beam breaks into a rock that the zones laid in the meadows.
        [Fact]
        public void IsazBeamDigsARockOfTheWorld()
        {
            var me = Play.Me; var home = me.transform.position; var turn = me.transform.rotation;
            var rock = UnityEngine.Object.FindObjectsOfType<Destructible>().Where(d => Utils.GetPrefabName(d.gameObject) == "Rock_3")
                .OrderBy(d => Utils.DistanceXZ(d.transform.position, home)).FirstOrDefault();
            Assert.True(rock != null, "no rock in the zones around");
            float health = rock.GetHealth();
            RuneTests.Ready("RuneOfIsaz");
            try
            {
                me.transform.position = rock.transform.position - Vector3.forward * 5f;
                me.transform.rotation = Quaternion.identity;   // facing the rock
                Play.Frames(2);
                Play.Line("hold Mouse0"); Play.Frames(120); Play.Line("release Mouse0");
                Assert.True(rock == null || rock.GetHealth() < health, "the rock was not hit");
            }
            finally { RuneTests.Restore(); me.transform.position = home; me.transform.rotation = turn; Play.Frames(2); }
        }

        // Isaz: the held beam breaks a landed star chunk, and its star metal (the ritual's yield) comes out. The
        // pentagram is drawn and laid as a player does; the star is called down by the ritual's own last step
        // (its charge and paid essence are the ritual test's); the chunk lands 300-500 m away, the player stands
        // 3 m before it with the crosshair on it.
        [Fact]
        public void IsazBeamBreaksALandedStarChunkForItsStarMetal()
        {
            var me = Play.Me; var inv = me.GetInventory(); var home = me.transform.position; var turn = me.transform.rotation;
            string metal = VanillaTests.Token("MagiaRuniczna_GwiezdnyMetal"); int had = inv.CountItems(metal);
            var before = new HashSet<ZNetView>(UnityEngine.Object.FindObjectsOfType<ZNetView>());
            ZDO circle = null, z = null;
            var book = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            bool added = book == null, held = book != null && me.IsItemEquiped(book);
            if (added) book = inv.AddItem("MagiaRuniczna_KsiegaRun", 1, 1, 0, 0L, "");
            try
            {
                circle = CraftTests.LayStar(book).GetComponent<ZNetView>().GetZDO();
                AimTests.Level();
                Mod.Call("MagiaStarRitual", "Commit", circle);
                z = ZDOMan.instance.GetZDO(circle.GetZDOID((string)Mod.Get("MagiaStarRitual", "ZChunk")));
                Assert.NotNull(z);
                me.transform.position = z.GetPosition() - Vector3.forward * 3f;
                me.transform.rotation = Quaternion.identity;   // facing the chunk
                Host.Loader.RunFrames(10, 1f);   // its 8 s of flight
                var chunk = ZNetScene.instance.FindInstance(z).GetComponent<MineRock>();
                RuneTests.Ready("RuneOfIsaz");
                AimTests.StepUpTo(chunk.GetComponentInChildren<Collider>(), 3f);
                Play.Line("hold Mouse0");
                for (int i = 0; i < 60 && chunk != null; i++) Play.Frames(10);
                Play.Line("release Mouse0");
                Assert.True(chunk == null, "the star chunk stands");
                Play.Frames(30);
                int drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => !before.Contains(d.GetComponent<ZNetView>()) && d.m_itemData.m_shared.m_name == metal)
                    .Sum(d => d.m_itemData.m_stack);
                Assert.Equal((int)Mod.Get("MagiaStarRitual", "Yield"), drops + inv.CountItems(metal) - had);
            }
            finally
            {
                Play.Line("release Mouse0"); Play.Line("release LeftAlt"); Mod.Call("MagiaGlyphPlace", "Cancel");
                RuneTests.Restore(); AimTests.Level();
                if (!held && me.IsItemEquiped(book)) me.UnequipItem(book, false);
                if (added) inv.RemoveItem(book);
                foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) if (d != null && !before.Contains(d.GetComponent<ZNetView>()) && d.m_itemData.m_shared.m_name == metal) WorldTests.Remove(d.gameObject);
                // the pentagram at home (its object unloaded while the player is away) and a chunk left standing
                foreach (var zdo in new[] { circle, z }) if (zdo != null && zdo.IsValid()) ZDOMan.instance.DestroyZDO(zdo);
                int x = inv.CountItems(metal) - had; if (x > 0) inv.RemoveItem(metal, x);
                me.transform.position = home; me.transform.rotation = turn;
                Play.Frames(2);
            }
        }
    }
}

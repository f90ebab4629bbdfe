// The world's trees and rocks that the zones place, as the mod's jobs meet them: the Jotun Tree's sapling
// planted with the cultivator and grown, and Isaz's beam on a rock of the meadows.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class ForestTests
    {
        // The Jotun Tree's sapling, chosen in the cultivator, goes into the ground on a click; half an hour
        // of the game's time later it has grown into the young tree.
        [Fact]
        public void JotunSaplingIsPlantedWithTheCultivatorAndGrowsIntoTheYoungTree()
        {
            var me = Play.Me; var inv = me.GetInventory(); var home = me.transform.position;
            Func<string, GameObject[]> live = n => UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject).Where(g => Utils.GetPrefabName(g) == n && !Player.IsPlacementGhost(g)).ToArray();
            inv.AddItem("Cultivator", 1, 1, 0, 0L, "");
            inv.AddItem("MagiaRuniczna_SadzonkaTeczowa", 1, 1, 0, 0L, "");
            var cultivator = inv.GetAllItems().First(i => i.m_shared.m_name == "$item_cultivator");
            try
            {
                // away from home: what the skipped time wakes in the world (an elemental's roll) stays there
                var field = home + new Vector3(400f, 0f, 0f); field.y = ZoneSystem.instance.GetGroundHeight(field);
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
            }
            finally
            {
                foreach (var n in new[] { "MagiaRuniczna_TeczoweDrzewoKiel", "MagiaRuniczna_TeczoweDrzewoMlode" }) foreach (var g in live(n)) ZNetScene.instance.Destroy(g);
                if (me.IsItemEquiped(cultivator)) me.UnequipItem(cultivator, false);
                inv.RemoveItem(cultivator);
                if (inv.CountItems("$item_mr960_sadzonka_teczowa") > 0) inv.RemoveItem("$item_mr960_sadzonka_teczowa", inv.CountItems("$item_mr960_sadzonka_teczowa"));
                me.transform.position = home;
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
    }
}

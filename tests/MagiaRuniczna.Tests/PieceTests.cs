// Hammer pieces and worn jewellery as a player uses them: the Runic Lamp, the Menhir, the ward stone and
// the jewellery panel.
using System;
using System.Globalization;
using System.Linq;
using MagiaRuniczna;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class PieceTests
    {
        // A short E on the Runic Lamp turns it from bright to dim: the mode is stored and its light is weaker.
        [Fact]
        public void RunicLampTapEDimsIt()
        {
            var go = WorldTests.Build("MR_Lampka", WorldTests.InFront(2.5f));
            try
            {
                var lamp = go.GetComponent<MagiaNightLampPiece>();
                var light = go.GetComponentInChildren<Light>(true);
                Play.Frames(2);
                Assert.Equal(0, lamp.Mode);
                float bright = light.intensity;
                Assert.Equal(go, Play.Me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(15);
                Assert.Equal(1, lamp.Mode);
                Assert.True(light.enabled && light.intensity < bright * 0.8f, "the light is not dimmer: " + light.intensity + " / " + bright);
            }
            finally { WorldTests.Remove(go); }
        }

        // A short E on the Menhir switches its aura from health to stamina.
        [Fact]
        public void MenhirShortESwitchesHealthToStamina()
        {
            var go = WorldTests.Build("MagiaRuniczna_MenhirRuniczny", WorldTests.InFront(2.5f));
            try
            {
                var m = go.GetComponent<MagiaMenhir>();
                Assert.Equal(0, (int)Mod.Get(m, "Mode"));
                Assert.Equal(go, Play.Me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(3);
                Assert.Equal(1, (int)Mod.Get(m, "Mode"));
            }
            finally { WorldTests.Remove(go); }
        }

        // A ward stone engraved with Ingwaz, used from the bag, turns into the hammer of its one piece; a click
        // places the enchanted ward stone with the stone's rune and takes the stone from the bag.
        [Fact]
        public void WardStoneFromTheBagPlacesTheEnchantedWardWithItsRune()
        {
            var me = Play.Me; var inv = me.GetInventory();
            int rune = (int)Mod.Get("MagiaWardGunRules", "Ingwaz");
            var had = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Name == "MagiaWardGunPieceHost").Select(b => b.gameObject).ToList();
            GameObject ward = null;
            var keys = me.m_customData.Keys.ToList();
            Assert.True((bool)Mod.Call("MagiaWardStone", "Give", me, rune));
            var stone = (ItemDrop.ItemData)Mod.Call("MagiaWardStone", "FindIn", inv);
            try
            {
                Assert.Equal(1, (int)Mod.Call("MagiaWardStone", "CountIn", inv));
                me.UseItem(inv, stone, true);   // a hotbar key or a right click on it in the bag
                Play.Frames(2);
                Assert.True(me.InPlaceMode(), "the stone gave no placement");
                Play.Line("press Mouse0");
                Play.Frames(5);
                ward = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Name == "MagiaWardGunPieceHost" && !had.Contains(b.gameObject) && !Player.IsPlacementGhost(b.gameObject)).Select(b => b.gameObject).FirstOrDefault();
                Assert.True(ward != null, "no ward stone was placed");
                Assert.Equal(rune + 1, ward.GetComponent<ZNetView>().GetZDO().GetInt((int)Mod.Get("MagiaWardGun", "KGun"), 0));
                Assert.Equal(0, (int)Mod.Call("MagiaWardStone", "CountIn", inv));
                Assert.False(me.InPlaceMode());
            }
            finally
            {
                if (ward != null) ZNetScene.instance.Destroy(ward);
                foreach (var k in me.m_customData.Keys.Except(keys).ToList()) me.m_customData.Remove(k);
                if (inv.ContainsItem(stone)) { if (me.IsItemEquiped(stone)) me.UnequipItem(stone, false); inv.RemoveItem(stone); }
                Play.Frames(2);
            }
        }

        // A worn Wunjo amulet shows in the jewellery panel that I opens; its Wyłącz button switches it off.
        [Fact]
        public void JewelleryPanelOnIShowsTheWornAmuletAndSwitchesItOff()
        {
            var me = Play.Me; var inv = me.GetInventory();
            var am = (ItemDrop.ItemData)Mod.Call("MagiaAmulet", "Build", (int)MagiaRuneId.Wunjo, "Wunjo", 5f, 0);
            Func<bool> open = () => (bool)Mod.Get("MagiaJewelryPanel", "IsOpen");
            Assert.True(inv.AddItem(am));
            try
            {
                me.UseItem(inv, am, true);   // a right click on it in the bag puts it on
                Play.Frames(10);   // the wear tick (250 ms) switches a piece just put on
                Assert.True(me.IsItemEquiped(am), "the amulet is not worn");
                Assert.True((bool)Mod.Call("MagiaAmuletWear", "IsOn", am));
                Play.Line("press I");
                Assert.True(open(), "I did not open the jewellery panel");
                Play.Click("Wyłącz");
                Assert.False((bool)Mod.Call("MagiaAmuletWear", "IsOn", am));
                Play.Line("press I");
                Assert.False(open());
            }
            finally
            {
                if (open()) Mod.Call("MagiaJewelryPanel", "Close");
                if (me.IsItemEquiped(am)) me.UnequipItem(am, false);
                inv.RemoveItem(am);
                Play.Frames(2);
            }
        }
    }
}

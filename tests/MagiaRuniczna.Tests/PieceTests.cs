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

        // Fehu: a plain ward stone engraved with Fehu at the Rune Circle (Zaklinanie, the stone's row,
        // Fehu on the ring, Wyryj), placed from the bag, switched on (E) and charged (E held); Coal and CopperOre
        // clicked from the bag into a chest beside it; every 3 s the stone feeds a smelter in its reach, fuel
        // first, then ore, from the chest.
        [Fact]
        public void FehuWardStoneFeedsASmelterFromAChestBesideIt()
        {
            var me = Play.Me; var inv = me.GetInventory(); var turn = me.transform.rotation;
            Func<string, string> shown = n => Localization.instance.Localize(VanillaTests.Token(n));
            string[] placed = { "MagiaRuniczna_KragRuniczny", "MagiaRuniczna_WardGun", "piece_chest_wood", "smelter", "Copper" };
            var had = new System.Collections.Generic.HashSet<ZNetView>(UnityEngine.Object.FindObjectsOfType<ZNetView>());
            var bag = new[] { "Coal", "CopperOre", "MagiaRuniczna_WardStone" }.ToDictionary(n => n, n => inv.CountItems(shown(n)));
            var keys = me.m_customData.Keys.ToList();
            Func<string, GameObject> one = n => UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => !had.Contains(v) && Utils.GetPrefabName(v.gameObject) == n && !Player.IsPlacementGhost(v.gameObject)).Select(v => v.gameObject).FirstOrDefault();
            using var guard = Play.Guard();   // the admin's god mode over the engraving, the charge and the stone's 20 s
            try
            {
                VanillaTests.Cheat("spawn MagiaRuniczna_WardStone"); VanillaTests.Cheat("spawn MagiaRuniczna_KragRuniczny"); Play.Frames(20);
                Play.Line("press E"); Play.Frames(1);
                Play.Click("Zaklinanie"); Play.Frames(1);
                Play.Click("Runiczny kamień strażniczy ×1"); Play.Frames(1);   // the stone's row
                var icon = (Texture)Mod.Call("MagiaRuneDisplay", "Icon", MagiaRuneId.Fehu);
                Play.ClickAt(GUI.Pictures.First(s => s.Value == icon).Key); Play.Frames(1);   // Fehu on the ring
                Play.Click("Wyryj"); Play.Frames(2);
                Play.Line("press Escape"); Play.Frames(2);
                WorldTests.Remove(one("MagiaRuniczna_KragRuniczny"));
                Play.Line("press Tab");
                ScreenTests.ClickUnder(me.GetPlayerName(), shown("MagiaRuniczna_WardStone"), "Mouse1");   // the right click uses it
                Assert.False(InventoryGui.IsVisible());
                Play.Line("press Mouse0"); Play.Frames(5);
                var ward = one("MagiaRuniczna_WardGun");
                Assert.True(ward != null, "no ward stone was placed");
                Assert.Equal((int)MagiaRuneId.Fehu + 1, ward.GetComponent<ZNetView>().GetZDO().GetInt((int)Mod.Get("MagiaWardGun", "KGun"), 0));
                Play.Line("press E"); Play.Frames(2);
                Play.Line("hold E"); Play.Frames(60); Play.Line("release E"); Play.Frames(30);
                var gun = ward.GetComponent("MagiaWardGun");
                Assert.True((bool)Mod.Get(gun, "WardOn") && (float)Mod.Get(gun, "Zapas") > 0f, "the stone is not on and charged");

                Play.Line("look 90 0");
                VanillaTests.Cheat("spawn piece_chest_wood"); VanillaTests.Cheat("spawn Coal 2"); VanillaTests.Cheat("spawn CopperOre 2"); Play.Frames(20);
                var chest = one("piece_chest_wood").GetComponent<Container>().GetInventory();
                Play.Line("press E");
                Assert.True(InventoryGui.instance.IsContainerOpen(), "E did not open the chest");
                ScreenTests.ClickUnder(me.GetPlayerName(), shown("Coal")); ScreenTests.ClickSlot(0, 0);
                ScreenTests.ClickUnder(me.GetPlayerName(), shown("CopperOre")); ScreenTests.ClickSlot(1, 0);
                Play.Line("press Escape");
                Assert.Equal(new[] { 2, 2 }, new[] { chest.CountItems(shown("Coal")), chest.CountItems(shown("CopperOre")) });
                Play.Line("look 90 0");
                VanillaTests.Cheat("spawn smelter"); Play.Frames(2);
                var sm = one("smelter").GetComponent<Smelter>();
                Host.Loader.RunFrames(40, 0.5f);   // 20 s: the stone's passes, one every 3 s
                Assert.True(sm.GetFuel() > 0f && sm.GetQueueSize() > 0, "the smelter got fuel " + sm.GetFuel() + ", ore " + sm.GetQueueSize());
                Assert.Equal(new[] { 0, 0 }, new[] { chest.CountItems(shown("Coal")), chest.CountItems(shown("CopperOre")) });
            }
            finally
            {
                if ((bool)Mod.Get("MagiaRuneStationPanel", "IsOpen")) { Play.Line("press Escape"); Play.Frames(2); }
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                foreach (var v in UnityEngine.Object.FindObjectsOfType<ZNetView>()) if (!had.Contains(v) && placed.Contains(Utils.GetPrefabName(v.gameObject))) WorldTests.Remove(v.gameObject);
                foreach (var i in inv.GetAllItems().Where(i => i.m_equipped && (bool)Mod.Call("MagiaWardStone", "IsOurs", i)).ToList()) me.UnequipItem(i, false);
                foreach (var kv in bag) if (inv.CountItems(shown(kv.Key)) > kv.Value) inv.RemoveItem(shown(kv.Key), inv.CountItems(shown(kv.Key)) - kv.Value);
                foreach (var k in me.m_customData.Keys.Except(keys).ToList()) me.m_customData.Remove(k);
                me.transform.rotation = turn; Play.Frames(2);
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

// The Essence economy as a player meets it: the Runic Belt and enchanting gear with a rune effect (shards
// from a kill are in VanillaTests, the Essence Converter in ScreenTests).
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class EssenceTests
    {
        private static bool EnchantPanelOpen => (bool)Mod.Get("MagiaEnchantPanel", "IsOpen");
        private static bool[] BeltOn() => Enumerable.Range(0, 7).Select(i => Mod.Call("MagiaBeltState", "Get", i)).Select(s => !string.IsNullOrEmpty((string)Mod.Get(s, "EffectId")) && (bool)Mod.Get(s, "On")).ToArray();

        // With the belt worn, a long U opens its panel: AKTYWUJ puts the chosen effect on the belt, switched on;
        // after the panel is closed a short U tap switches the belt's effects off.
        [Fact]
        public void TheBeltTakesAnEffectAndAShortUTapSwitchesItOff()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            var kept = Mod.Call("MagiaBeltState", "SnapshotSlots");
            var before = inv.GetAllItems().ToList();
            try
            {
                for (int i = 0; i < 7; i++) Mod.Call("MagiaBeltState", "ClearSlot", i);   // an empty belt to start from
                inv.AddItem("MagiaPas", 1, 1, 0, 0L, "");
                p.UseItem(inv, inv.GetAllItems().Except(before).Single(), true);
                Play.Line("hold U"); Play.Frames(30); Play.Line("release U"); Play.Frames(2);
                Assert.True(EnchantPanelOpen);
                Play.Click("AKTYWUJ"); Play.Frames(2);
                Assert.Equal(1, BeltOn().Count(x => x));
                Play.Line("press Escape"); Play.Frames(2);
                Assert.False(EnchantPanelOpen);
                Play.Line("press U"); Play.Frames(2);
                Assert.Equal(0, BeltOn().Count(x => x));
            }
            finally
            {
                if (EnchantPanelOpen) { Play.Line("press Escape"); Play.Frames(2); }
                Mod.Call("MagiaBeltState", "RestoreSlots", kept);
                foreach (var it in inv.GetAllItems().Except(before).ToList()) { p.UnequipItem(it, false); inv.RemoveItem(it); }
                Play.Frames(2);
            }
        }

        // E on the Rune Circle, Zaklinanie: the player picks a blank amulet, then the Isaz rune on the ring, and
        // Wyryj engraves it into the amulet for 3 Essence from the bag.
        [Fact]
        public void TheCircleEngravesARuneIntoAnAmuletForEssence()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            string ess = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int had = inv.CountItems(ess);
            var before = inv.GetAllItems().ToList();
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MagiaRuniczna_KragRuniczny"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            try
            {
                inv.AddItem("MagiaRuniczna_Amulet", 1, 1, 0, 0L, ""); inv.AddItem("MagiaRuniczna_Esencja", 3, 1, 0, 0L, "");
                var amulet = inv.GetAllItems().Except(before).Single(i => (bool)Mod.Call("MagiaAmulet", "IsAmulet", i));
                Play.Frames(3);
                Play.Line("press E"); Play.Frames(1);
                Play.Click("Zaklinanie"); Play.Frames(1);
                Play.Click("Biżuteria"); Play.Frames(1);   // the blank amulet's row
                var icon = (Texture)Mod.Call("MagiaRuneDisplay", "Icon", MagiaRuneId.Isaz);
                var at = GUI.Pictures.Where(s => s.Value == icon).Select(s => s.Key).ToList();
                Assert.True(at.Count > 0, "the ring shows no Isaz; " + string.Join(" | ", GUI.Shown.Select(s => s.Value).Distinct()));
                Play.ClickAt(at[0]); Play.Frames(1);
                Play.Click(GUI.Shown.Select(t => t.Value).FirstOrDefault(t => t == "Engrave (3 Ess.)") ?? "Wyryj (3 Es.)"); Play.Frames(2);   // the game's language may be English
                Assert.Equal((int)MagiaRuneId.Isaz, (int)Mod.Call("MagiaAmulet", "RuneOf", amulet));
                Assert.Equal(had, inv.CountItems(ess));
            }
            finally
            {
                if ((bool)Mod.Get("MagiaRuneStationPanel", "IsOpen")) { Play.Line("press Escape"); Play.Frames(2); }
                ZNetScene.instance.Destroy(go); Play.Frames(2);
                foreach (var it in inv.GetAllItems().Except(before).ToList()) inv.RemoveItem(it);
                if (inv.CountItems(ess) > had) inv.RemoveItem(ess, inv.CountItems(ess) - had);
            }
        }
    }
}

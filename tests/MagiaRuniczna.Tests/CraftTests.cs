// Crafting jobs through the loader: brewing in the Runic Cauldron, the star ritual, the sorting wardrobe.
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
        private const System.Reflection.BindingFlags All = (System.Reflection.BindingFlags)(-1);

        private static string Shared(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        // Shift+E feeds the fire, E opens the cauldron's recipes; crafting Raidho Step starts the brew
        // (ingredients and 1 Essence taken), and once it has brewed E gives the bottles.
        [Fact]
        public void TheCauldronBrewsAPotionOverItsFire()
        {
            var p = Play.Me; var inv = p.GetInventory();
            var mats = new[] { "Wood", "Feathers", "Thistle", "MagiaRuniczna_Esencja" }; var n = new[] { 1, 6, 2, 1 };
            string potion = Shared("MagiaRuniczna_MiksturaRaidho");
            var had = mats.Select(m => inv.CountItems(Shared(m))).ToArray();
            var go = WorldTests.Build("MagiaRuniczna_Kociolek944", WorldTests.InFront(1.8f));
            var gui = InventoryGui.instance;
            try
            {
                for (int i = 0; i < mats.Length; i++) inv.AddItem(mats[i], n[i], 1, 0, 0L, "");
                Play.Frames(2);
                Assert.Equal(go, p.GetHoverObject()?.GetComponentInParent<MagiaKociolek944>()?.gameObject);
                Play.Line("press LeftShift E");
                Play.Frames(5);
                Assert.True((float)Mod.Get(go.GetComponent("MagiaKociolekOgien954"), "Fuel") > 0f, "Shift+E put no wood on the fire");
                Play.Line("press E");
                Assert.True(InventoryGui.IsVisible(), "E did not open the cauldron's recipes");
                var recipes = ((List<InventoryGui.RecipeDataPair>)typeof(InventoryGui).GetField("m_availableRecipes", All).GetValue(gui)).Select(d => d.Recipe).ToList();
                int at = recipes.FindIndex(r => r.m_item.gameObject.name == "MagiaRuniczna_MiksturaRaidho");
                Assert.True(at >= 0, "no Raidho recipe: " + string.Join(", ", recipes.Select(r => r.name)));
                typeof(InventoryGui).GetMethod("SetRecipe", All).Invoke(gui, new object[] { at, false });
                Play.Frames(1);
                ((UnityEngine.UI.Button)typeof(InventoryGui).GetField("m_craftButton", All).GetValue(gui)).onClick.Invoke();
                Play.Frames(90);
                Assert.False(InventoryGui.IsVisible(), "the brew did not start");
                for (int i = 1; i < mats.Length; i++) Assert.Equal(had[i], inv.CountItems(Shared(mats[i])));
                Assert.Equal(0, inv.CountItems(potion));
                Host.Loader.RunFrames(250, 1f);   // Raidho brews 240 s
                Play.Line("press E");
                Play.Frames(10);
                Assert.True(inv.CountItems(potion) > 0, "E on the finished brew gave no potion");
            }
            finally
            {
                gui.Hide(); p.SetCraftingStation(null);
                WorldTests.Remove(go);
                for (int i = 0; i < mats.Length; i++) { int x = inv.CountItems(Shared(mats[i])) - had[i]; if (x > 0) inv.RemoveItem(Shared(mats[i]), x); }
                if (inv.CountItems(potion) > 0) inv.RemoveItem(potion, inv.CountItems(potion));
            }
        }
    }
}

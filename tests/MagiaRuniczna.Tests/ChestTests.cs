// Shared chests: items go into a chest through the chest owner's request and its response.
using System;
using System.Linq;
using MagiaRuniczna.WspolneSkrzynie;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class ChestTests
    {
        private const System.Reflection.BindingFlags All = (System.Reflection.BindingFlags)(-1);
        // MUC_RequestItemAdd: the wood leaves the player's bag at once, the owner puts it into the chest,
        // and the response closes the request.
        [Fact]
        public void ItemGoesIntoAChestThroughTheRequestAndItsResponse()
        {
            var p = Play.Me;
            var go = new GameObject("piece_chest_test");
            go.transform.position = p.transform.position + p.transform.forward * 2f;
            go.AddComponent<ZNetView>();
            var chest = go.AddComponent<Container>();
            try
            {
                Play.Frames(2);
                var inv = p.GetInventory();
                inv.AddItem("Resin", 7, 1, 0, 0L, "");
                var resin = inv.GetItem("$item_resin") ?? inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Resin");
                string name = resin.m_shared.m_name;
                int mine = inv.CountItems(name);
                typeof(ContainerHandler).GetMethod("AddItemToChest", All).Invoke(null, new object[] { chest, resin, inv, new Vector2i(0, 0), p.GetZDOID(), 7 });
                Play.Frames(5);
                Assert.Equal(7, chest.GetInventory().CountItems(name));
                Assert.Equal(mine - 7, inv.CountItems(name));
                Assert.Empty((System.Collections.IDictionary)typeof(ContainerHandler).GetField("Pending", All).GetValue(null));
            }
            finally { ZNetScene.instance.Destroy(go); Play.Frames(1); }
        }

        // CraftZeSkrzyn: at a workbench the player crafts a rune whose materials lie in a chest nearby; the
        // missing parts come out through MUC_RequestItemRemove and its response, then the craft goes on.
        [Fact]
        public void CraftingTakesTheMaterialsFromANearbyChest()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            var bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            var go = new GameObject("piece_chest_test");
            go.transform.position = p.transform.position - p.transform.forward * 3f;
            go.AddComponent<ZNetView>();
            var chest = go.AddComponent<Container>();
            var gui = InventoryGui.instance;
            try
            {
                Play.Frames(2);
                // a player who has seen the materials knows the workbench's recipes
                foreach (var r in ObjectDB.instance.m_recipes.Where(r => r.m_item != null && r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_workbench")) p.AddKnownRecipe(r);
                Play.Line("press E");
                Assert.True(InventoryGui.IsVisible());
                var recipes = ((System.Collections.Generic.List<InventoryGui.RecipeDataPair>)typeof(InventoryGui).GetField("m_availableRecipes", All).GetValue(gui)).Select(d => d.Recipe).ToList();
                int at = recipes.FindIndex(r => r.m_resources.Length > 0 && r.m_resources.All(q => q.m_resItem != null) && !inv.GetAllItems().Any(i => i.m_shared.m_name == r.m_item.m_itemData.m_shared.m_name));
                Assert.True(at >= 0, "no recipe at the workbench: " + recipes.Count);
                var recipe = recipes[at];
                foreach (var r in recipe.m_resources.Where(r => r.m_amount > 0))
                    Assert.True(chest.GetInventory().AddItem(r.m_resItem.gameObject, r.m_amount));
                typeof(InventoryGui).GetMethod("SetRecipe", All).Invoke(gui, new object[] { at, false });
                Play.Frames(1);
                ((UnityEngine.UI.Button)typeof(InventoryGui).GetField("m_craftButton", All).GetValue(gui)).onClick.Invoke();
                Play.Frames(120);
                var made = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name);
                Assert.NotNull(made);
                inv.RemoveItem(made);
                foreach (var r in recipe.m_resources.Where(r => r.m_amount > 0))
                    Assert.Equal(0, chest.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name));
            }
            finally { InventoryGui.instance.Hide(); ZNetScene.instance.Destroy(go); ZNetScene.instance.Destroy(bench); Play.Frames(2); }
        }
    }
}

// Engineer weapons (job 22): the Rune Anvil stands by a forge, E on it opens the crafting screen with its
// recipes, the Sting is crafted there from the player's materials, then taken in hand and fired at a
// training dummy, which the shot hits.
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class EngineerTests
    {
        private const System.Reflection.BindingFlags All = (System.Reflection.BindingFlags)(-1);

        [Fact]
        public void StingCraftedAtTheAnvilFiresAndHits()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            var gui = InventoryGui.instance;
            var at = p.transform.position;
            var forge = Object.Instantiate(ZNetScene.instance.GetPrefab("forge"), at - p.transform.forward * 3f, Quaternion.identity);
            var anvil = Object.Instantiate(ZNetScene.instance.GetPrefab("MR_KowadloRuniczne"), at + p.transform.forward * 2f, Quaternion.identity);
            var dummy = Object.Instantiate(ZNetScene.instance.GetPrefab("TrainingDummy"), at + p.transform.forward * 6f, Quaternion.identity);
            var recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "MR_Zadlo");
            System.Func<Piece.Requirement, int> count = r => inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name);
            var had = recipe.m_resources.Select(count).ToArray();
            ItemDrop.ItemData w = null;
            try
            {
                foreach (var r in recipe.m_resources) inv.AddItem(r.m_resItem.gameObject, r.m_amount);
                Play.Frames(3);
                Play.Line("press E");
                Assert.True(InventoryGui.IsVisible());
                var list = ((System.Collections.Generic.List<InventoryGui.RecipeDataPair>)typeof(InventoryGui).GetField("m_availableRecipes", All).GetValue(gui)).Select(d => d.Recipe).ToList();
                Assert.Contains(recipe, list);
                typeof(InventoryGui).GetMethod("SetRecipe", All).Invoke(gui, new object[] { list.IndexOf(recipe), false });
                Play.Frames(1);
                ((UnityEngine.UI.Button)typeof(InventoryGui).GetField("m_craftButton", All).GetValue(gui)).onClick.Invoke();
                Play.Frames(90);
                w = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MR_Zadlo");
                Assert.NotNull(w);
                Assert.Equal(had, recipe.m_resources.Select(count).ToArray());
                Play.Line("press Escape");

                float took = 0f;
                dummy.GetComponent<Character>().m_onDamaged += (d, a) => { if (a == p) took += d; };
                Assert.True(p.EquipItem(w));
                var brew = inv.AddItem("MagiaRuniczna_MiksturaPrzeplywu", 1, 1, 0, 0L, "");
                p.UseItem(inv, brew, false);
                Play.Line("hold Mouse0"); Play.Frames(20); Play.Line("release Mouse0"); Play.Frames(10);
                Assert.True(took > 0f, "the shot did not hit the dummy");
            }
            finally
            {
                gui.Hide();
                if (w != null) { p.UnequipItem(w); inv.RemoveItem(w); }
                for (int i = 0; i < had.Length; i++) if (count(recipe.m_resources[i]) > had[i]) inv.RemoveItem(recipe.m_resources[i].m_resItem.m_itemData.m_shared.m_name, count(recipe.m_resources[i]) - had[i]);
                foreach (var go in new[] { dummy, anvil, forge }) if (go != null) ZNetScene.instance.Destroy(go);
                Play.Frames(2);
            }
        }
    }
}

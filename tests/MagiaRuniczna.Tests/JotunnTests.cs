// Tests of the Jotunn replacement: what a plug-in registers through its managers reaches the game's
// stand-in (ObjectDB, ZNetScene, piece tables, the console, Localization).
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class JotunnTests
    {
        private static GameObject BaseItem(string name)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(name);
            if (go != null) return go;
            go = PrefabManager.Instance.CreateEmptyPrefab(name);
            go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$base";
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        // Whatever the plug-ins registered at the start is in the game: items and status effects in ObjectDB,
        // item and piece prefabs in ZNetScene, pieces in their tables, commands in the console.
        [Fact]
        public void EverythingThePluginsRegisteredIsInTheGame()
        {
            Assert.NotNull(ObjectDB.instance);
            Assert.NotNull(ZNetScene.instance);
            foreach (CustomItem i in ItemManager.Instance.Items)
            {
                Assert.Contains(i.ItemPrefab, ObjectDB.instance.m_items);
                Assert.Same(i.ItemPrefab, ObjectDB.instance.GetItemPrefab(i.ItemPrefab.name));
                Assert.Same(i.ItemPrefab, ZNetScene.instance.GetPrefab(i.ItemPrefab.name));
            }
            foreach (CustomStatusEffect se in ItemManager.Instance.StatusEffects) Assert.Contains(se.StatusEffect, ObjectDB.instance.m_StatusEffects);
            foreach (CustomPiece p in PieceManager.Instance.Pieces)
            {
                Assert.Same(p.PiecePrefab, ZNetScene.instance.GetPrefab(p.PiecePrefab.name));
                if (!string.IsNullOrEmpty(p.PieceTable)) Assert.Contains(p.PiecePrefab, PieceManager.Instance.GetPieceTable(p.PieceTable).m_pieces);
            }
            foreach (ConsoleCommand c in CommandManager.Instance.CustomCommands) Assert.True(Terminal.Commands.ContainsKey(c.Name), c.Name);
        }

        [Fact]
        public void ClonedPrefabIsARealInactiveCopy()
        {
            GameObject b = BaseItem("JT_Base0");
            GameObject c = PrefabManager.Instance.CreateClonedPrefab("JT_Clone0", "JT_Base0");
            Assert.NotNull(c);
            Assert.NotSame(b, c);
            Assert.Equal("JT_Clone0", c.name);
            Assert.False(c.activeInHierarchy);
            Assert.Equal("$base", c.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        [Fact]
        public void ItemWithRecipeGoesIntoObjectDB()
        {
            BaseItem("JT_Base1");
            var item = new CustomItem("JT_Item1", "JT_Base1", new ItemConfig
            {
                Name = "$jt_item1", Description = "$jt_item1_desc", Weight = 2.5f, StackSize = 7,
                Requirements = new[] { new RequirementConfig("JT_Base1", 3, 1, true) },
            });
            Assert.True(ItemManager.Instance.AddItem(item));
            Assert.Contains(item.ItemPrefab, ObjectDB.instance.m_items);
            Assert.Contains(item.ItemPrefab, ZNetScene.instance.m_prefabs);
            var sh = item.ItemDrop.m_itemData.m_shared;
            Assert.Equal("$jt_item1", sh.m_name);
            Assert.Equal(7, sh.m_maxStackSize);
            Recipe r = ObjectDB.instance.m_recipes.Find(x => x.m_item == item.ItemDrop);
            Assert.NotNull(r);
            Assert.Single(r.m_resources);
            Assert.Equal(3, r.m_resources[0].m_amount);
            Assert.Equal("JT_Base1", r.m_resources[0].m_resItem.name);
        }

        [Fact]
        public void CacheFindsPrefabsAndAssetsByName()
        {
            GameObject b = BaseItem("JT_Base3");
            Assert.Same(b, PrefabManager.Cache.GetPrefab<GameObject>("JT_Base3"));
            Assert.Same(b.GetComponent<ItemDrop>(), PrefabManager.Cache.GetPrefab<ItemDrop>("JT_Base3"));
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "JT_SE3";
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            Assert.Same(se, PrefabManager.Cache.GetPrefabs(typeof(StatusEffect))["JT_SE3"]);
        }

        // The requirement objects of an item's recipe stay the ones its plug-in saw before registration.
        [Fact]
        public void RecipeKeepsItsRequirementObjects()
        {
            BaseItem("JT_Base4");
            var item = new CustomItem("JT_Item4", "JT_Base4", new ItemConfig
            {
                CraftingStation = "Workbench",
                Requirements = new[] { new RequirementConfig("JT_Base4", 1), new RequirementConfig("JT_NoSuchItem", 1) },
            });
            Piece.Requirement first = item.Recipe.Recipe.m_resources[0];
            Assert.True(ItemManager.Instance.AddItem(item));
            Recipe r = ObjectDB.instance.m_recipes.Find(x => x.m_item == item.ItemDrop);
            Assert.Same(first, r.m_resources[0]);
            Assert.Single(r.m_resources);
            Assert.Equal("piece_workbench", r.m_craftingStation.name);
        }

        [Fact]
        public void StatusEffectGoesIntoObjectDB()
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "JT_SE";
            Assert.True(ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)));
            Assert.Contains(se, ObjectDB.instance.m_StatusEffects);
            Assert.False(ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false)));
        }

        [Fact]
        public void PieceGoesIntoItsTableWithItsCategory()
        {
            BaseItem("JT_Base2");
            var table = new CustomPieceTable("JT_Table", new PieceTableConfig());
            PieceManager.Instance.AddPieceTable(table);
            GameObject go = PrefabManager.Instance.CreateEmptyPrefab("JT_Piece");
            go.AddComponent<Piece>();
            var cp = new CustomPiece(go, new PieceConfig
            {
                Name = "$jt_piece", PieceTable = "JT_Table", Category = "JT Category",
                Requirements = new[] { new RequirementConfig("JT_Base2", 4) },
            });
            Assert.True(PieceManager.Instance.AddPiece(cp));
            Assert.Contains(go, table.PieceTable.m_pieces);
            Assert.Same(cp, PieceManager.Instance.GetPiece("JT_Piece"));
            Piece p = go.GetComponent<Piece>();
            Assert.Equal("$jt_piece", p.m_name);
            Assert.Equal(PieceManager.Instance.GetPieceCategory("JT Category"), p.m_category);
            Assert.Equal("JT Category", PieceManager.Instance.GetPieceCategoriesMap()[p.m_category]);
            Assert.Equal(4, p.m_resources[0].m_amount);
        }

        [Fact]
        public void TokensAreTranslatedInTheGamesTexts()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            loc.AddTranslation("jt_hello", "Hello");
            loc.AddTranslation("English", new Dictionary<string, string> { { "jt_world", "world" } });
            Assert.True(loc.Contains("English", "jt_hello"));
            Assert.Equal("Hello world!", Localization.instance.Localize("$jt_hello $jt_world!"));
            Assert.Equal("Hello", LocalizationManager.Instance.TryTranslate("$jt_hello"));
        }

        private sealed class EchoCommand : ConsoleCommand
        {
            public static string[] Last;
            public override string Name => "jt_echo";
            public override string Help => "echoes";
            public override void Run(string[] args) => Last = args;
        }

        [Fact]
        public void ConsoleCommandIsInTheGamesConsole()
        {
            CommandManager.Instance.AddConsoleCommand(new EchoCommand());
            Assert.True(Terminal.Commands.ContainsKey("jt_echo"));
            Assert.True(GameWorld.TypeLine("jt_echo a b"));
            Assert.Equal(new[] { "a", "b" }, EchoCommand.Last);
        }
    }
}

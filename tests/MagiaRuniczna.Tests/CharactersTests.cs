// The game's characters stand-in, started by the world's start: the local player stands with an inventory,
// hits take health, status effects come and go, the inventory stacks and counts, equipment goes on and
// off, the player's data saves and loads, a creature dies, and the game's loop runs what src/ patches.
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class CharactersTests
    {
        private static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
        {
            var go = new GameObject("Test_" + name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_autoPickup = false;
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = maxStack;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = go;
            go.SetActive(false);
            return item;
        }

        private static Humanoid Creature(string name, float health)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Humanoid>();
            go.AddComponent<MonsterAI>();
            c.m_health = health;
            c.m_faction = Character.Faction.ForestMonsters;
            go.transform.position = Player.m_localPlayer.transform.position + new Vector3(200f, 0f, 200f);
            go.SetActive(true);
            return c;
        }

        [Fact]
        public void TheLocalPlayerStandsWithAnInventory()
        {
            var p = Player.m_localPlayer;
            Assert.NotNull(p);
            Assert.True(p.IsPlayer());
            Assert.True(p.IsOwner());
            Assert.Contains(p, Player.GetAllPlayers());
            Assert.Contains<Character>(p, Character.GetAllCharacters());
            Assert.Equal(8, p.GetInventory().GetWidth());
            Assert.Equal(4, p.GetInventory().GetHeight());
            Assert.True(p.GetMaxHealth() > 0f);
            Assert.NotNull(p.GetSEMan());
            Assert.NotNull(p.GetSkills());
            Assert.NotEqual(0L, p.GetPlayerID());
        }

        [Fact]
        public void HitsTakeHealthAndHealingGivesItBack()
        {
            var c = Creature("Test_Greyling", 100f);
            float full = c.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_slash = 30f;
            hit.m_point = c.GetCenterPoint();
            c.Damage(hit);
            Assert.True(c.GetHealth() < full);
            float hurt = c.GetHealth();
            c.Heal(10f);
            Assert.True(c.GetHealth() > hurt);
            var kill = new HitData();
            kill.m_damage.m_blunt = 10000f;
            c.Damage(kill);
            Assert.True(c.IsDead());
            Host.Loader.RunFrames(1);
            Assert.True(c == null);
        }

        [Fact]
        public void StatusEffectsAreAddedFoundAndRemoved()
        {
            var p = Player.m_localPlayer;
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_TestCharacters";
            se.m_ttl = 0.2f;
            int hash = se.name.GetStableHashCode();
            Assert.NotNull(p.GetSEMan().AddStatusEffect(se, true));
            Assert.True(p.GetSEMan().HaveStatusEffect(hash));
            Assert.NotNull(p.GetSEMan().GetStatusEffect(hash));
            Host.Loader.RunFrames(30);
            Assert.False(p.GetSEMan().HaveStatusEffect(hash));
            p.GetSEMan().AddStatusEffect(se, true);
            Assert.True(p.GetSEMan().RemoveStatusEffect(hash, true));
            Assert.False(p.GetSEMan().HaveStatusEffect(hash));
        }

        [Fact]
        public void TheInventoryStacksCountsAndRemoves()
        {
            var inv = new Inventory("test", null, 4, 2);
            var wood = Item("$item_testwood", ItemDrop.ItemData.ItemType.Material, 50);
            wood.m_stack = 70;
            Assert.True(inv.AddItem(wood));
            Assert.Equal(70, inv.CountItems("$item_testwood"));
            Assert.Equal(2, inv.GetAllItems().Count);
            Assert.True(inv.HaveItem("$item_testwood"));
            inv.RemoveItem("$item_testwood", 30);
            Assert.Equal(40, inv.CountItems("$item_testwood"));
            Assert.Equal(6, inv.GetEmptySlots());
            var pkg = new ZPackage();
            inv.Save(pkg);
            Assert.True(pkg.GetArray().Length > 0);
        }

        [Fact]
        public void AWeaponIsEquippedAndPutAway()
        {
            var p = Player.m_localPlayer;
            var sword = Item("$item_testsword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            Assert.True(p.GetInventory().AddItem(sword));
            Assert.True(p.EquipItem(sword));
            Assert.True(p.IsItemEquiped(sword));
            Assert.Same(sword, p.GetCurrentWeapon());
            p.UnequipItem(sword);
            Assert.False(p.IsItemEquiped(sword));
            Assert.True(p.GetInventory().RemoveItem(sword));
        }

        [Fact]
        public void ThePlayersDataSavesAndLoads()
        {
            var p = Player.m_localPlayer;
            p.m_customData["test_key"] = "test_value";
            var pkg = new ZPackage();
            p.Save(pkg);
            p.m_customData.Remove("test_key");
            pkg.SetPos(0);
            p.Load(pkg);
            Assert.Equal("test_value", p.m_customData["test_key"]);
            p.m_customData.Remove("test_key");
            Assert.False(p.IsDead());
        }

        private static int s_updates, s_controls;
        private static void CountUpdate() => s_updates++;
        private static void CountControls() => s_controls++;

        [Fact]
        public void TheGamesLoopRunsThePlayersUpdateAndControls()
        {
            var h = new Harmony("tests.characters.loop");
            try
            {
                h.Patch(AccessTools.Method(typeof(Player), "Update"), prefix: new HarmonyMethod(typeof(CharactersTests), nameof(CountUpdate)));
                h.Patch(AccessTools.Method(typeof(Player), "SetControls"), prefix: new HarmonyMethod(typeof(CharactersTests), nameof(CountControls)));
                s_updates = 0; s_controls = 0;
                Host.Loader.RunFrames(5);
                Assert.True(s_updates >= 5);
                Assert.True(s_controls >= 1);
            }
            finally { h.UnpatchAll(h.Id); }
        }
    }
}

// The game's own things as the mod's jobs meet them: Tar in the Rune Heart, vanilla food under the mod's linear decay, shards by a
// creature's health, the Kall's death that sets the mod's key, and the player's grave.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class VanillaTests
    {
        internal static string Token(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        // A devcommand typed into the console, with cheats on for it as they were before.
        internal static void Cheat(string line)
        {
            bool on = Console.instance.IsCheatsEnabled();
            if (!on) Play.Line("devcommands");
            Play.Line(line);
            if (!on) Play.Line("devcommands");
        }
        // The player kills a creature as a player does: an iron sledge on the bar, its key takes it in hand, the
        // creature stands in front, Mouse0 is held until it dies (the host's clock runs in half seconds, and a hurt
        // creature flees and comes back). The player is in god mode (`god`, Play.Guard) for the fight: a hostile one hits back,
        // and no swing waits on stamina. What it drops is counted and taken away; the creature, and those the world spawned
        // while they fought, go with the guard.
        internal static int Kill(string creature, Func<ItemDrop, bool> count = null)
        {
            var p = Play.Me; var inv = p.GetInventory();
            var before = UnityEngine.Object.FindObjectsOfType<ItemDrop>().ToList();
            using var guard = Play.Guard();
            var at = Free(inv, true);
            var sledge = inv.AddItem("SledgeIron", 1, 1, 0, 0L, "", at, false, false, false);
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(creature), WorldTests.InFront(2f), Quaternion.identity);
            var ch = go.GetComponent<Character>();
            try
            {
                Play.Line("press Alpha" + (at.x + 1));
                Play.Line("hold Mouse0");
                for (int i = 0; i < 4000 && !ch.IsDead(); i++) Host.Loader.RunFrames(1, 0.5f);
                Assert.True(ch.IsDead(), creature + " still has " + ch.GetHealth() + " health");
                var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(before).ToList();
                int n = count == null ? 0 : drops.Where(count).Sum(d => d.m_itemData.m_stack);
                foreach (var d in drops) ZNetScene.instance.Destroy(d.gameObject);
                return n;
            }
            finally
            {
                Play.Line("release Mouse0");
                p.UnequipItem(sledge); inv.RemoveItem(sledge);
                for (int i = 0; i < 40 && p.GetStamina() < p.GetMaxStamina(); i++) Host.Loader.RunFrames(1, 0.5f);
            }
        }
        // A free place on the bar (row 1–8) or below it.
        internal static Vector2i Free(Inventory inv, bool bar) =>
            Enumerable.Range(0, inv.GetWidth() * inv.GetHeight()).Select(i => new Vector2i(i % inv.GetWidth(), i / inv.GetWidth()))
                .First(v => (v.y == 0) == bar && inv.GetItemAt(v.x, v.y) == null);

        // The crosshair on one of a smelter's switches (add_ore, add_fuel), the player hovers it, and E.
        internal static void UseSwitch(Smelter sm, string name)
        {
            var sw = sm.transform.Find(name);
            AimTests.AimAt(sw.position);
            Play.Frames(1);
            Assert.Equal(sw.gameObject, Play.Me.GetHoverObject());
            Play.Line("press E");
        }

        // devcommands, `spawn smelter`: E on its ore switch puts the bag's CopperOre in; E on its fuel switch with no Coal in
        // the bag is refused as the game does, and with Coal puts one in; after 30 s the Copper drops and the player picks it up.
        [Fact]
        public void TheSmelterTurnsCopperOreIntoCopper()
        {
            var p = Play.Me; var inv = p.GetInventory();
            string ore = Token("CopperOre"), coal = Token("Coal"), copper = Token("Copper");
            int ores = inv.CountItems(ore), coals = inv.CountItems(coal), coppers = inv.CountItems(copper);
            var smelters = UnityEngine.Object.FindObjectsOfType<Smelter>().ToList();
            var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().ToList();
            Smelter sm = null;
            if (coals > 0) inv.RemoveItem(coal, coals);   // what earlier tests left in the bag waits outside it
            using var guard = Play.Guard();   // the admin's god mode over the smelter's 35 s
            try
            {
                Cheat("spawn smelter");
                sm = UnityEngine.Object.FindObjectsOfType<Smelter>().Except(smelters).Single();
                Cheat("spawn CopperOre 1"); Play.Frames(10);
                UseSwitch(sm, "add_ore");
                Assert.Equal(1, sm.GetQueueSize()); Assert.Equal(ores, inv.CountItems(ore));
                UseSwitch(sm, "add_fuel");
                Assert.Equal(Localization.instance.Localize("$msg_donthaveany $item_coal"), MessageHud.instance.m_messages.Last().m_text);
                Assert.Equal(0f, sm.GetFuel());
                Cheat("spawn Coal 2"); Play.Frames(10);
                UseSwitch(sm, "add_fuel"); UseSwitch(sm, "add_fuel");
                Assert.Equal(2f, sm.GetFuel()); Assert.Equal(0, inv.CountItems(coal));
                Host.Loader.RunFrames(35, 1f);
                Assert.Equal(coppers + 1, inv.CountItems(copper));
                Assert.Equal(0, sm.GetQueueSize());
            }
            finally
            {
                if (sm != null) WorldTests.Remove(sm.gameObject);
                foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(drops).ToList()) ZNetScene.instance.Destroy(d.gameObject);
                Play.Frames(2);
                Restock(inv, "CopperOre", ores); Restock(inv, "Coal", coals); Restock(inv, "Copper", coppers);
                AimTests.Level();
            }
        }
        // The bag holds n of the item again.
        internal static void Restock(Inventory inv, string item, int n)
        {
            int has = inv.CountItems(Token(item));
            if (has > n) inv.RemoveItem(Token(item), has - n); else if (has < n) inv.AddItem(item, n - has, 1, 0, 0L, "");
        }

        // E on the Rune Circle, Tworzenie → Runiczne Serce → Twórz: the heart is made of the core, black metal,
        // crystals and six Tar from the player's bag.
        [Fact]
        public void TheRuneHeartIsCraftedWithTar()
        {
            var p = Play.Me; var inv = p.GetInventory();
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MagiaRuniczna_KragRuniczny"), WorldTests.InFront(2f), Quaternion.identity);
            var mats = new[] { "SurtlingCore", "BlackMetal", "Crystal", "Tar" };
            var had = mats.Select(n => inv.CountItems(Token(n))).ToArray();
            string heart = Token("MagiaRuniczna_RuniczneSerce"); int hearts = inv.CountItems(heart);
            try
            {
                inv.AddItem("SurtlingCore", 1, 1, 0, 0L, ""); inv.AddItem("BlackMetal", 2, 1, 0, 0L, "");
                inv.AddItem("Crystal", 2, 1, 0, 0L, ""); Assert.NotNull(inv.AddItem("Tar", 6, 1, 0, 0L, ""));
                Play.Frames(3);
                Play.Line("press E");
                Play.Frames(1);
                Play.Click("Tworzenie");
                Play.Click("Runiczne Serce");
                Play.Click("Twórz");
                Play.Frames(60);
                Assert.Equal(hearts + 1, inv.CountItems(heart));
                Assert.Equal(had, mats.Select(n => inv.CountItems(Token(n))).ToArray());
            }
            finally
            {
                if ((bool)Mod.Get("MagiaRuneStationPanel", "IsOpen")) { Play.Line("press Escape"); Play.Frames(2); }
                ZNetScene.instance.Destroy(go); Play.Frames(2);
                if (inv.CountItems(heart) > hearts) inv.RemoveItem(heart, inv.CountItems(heart) - hearts);
                for (int i = 0; i < mats.Length; i++) if (inv.CountItems(Token(mats[i])) > had[i]) inv.RemoveItem(Token(mats[i]), inv.CountItems(Token(mats[i])) - had[i]);
            }
        }

        // A raspberry and blueberries eaten from the bar (keys 1–8) are two foods; in their last three minutes
        // each gives its health in step with the time left, and the player's most health falls with them.
        // A raspberry and blueberries eaten from the bar (keys 1–8) are two foods; in their last three minutes
        // each gives its health in step with the time left, and the player's most health falls with them.
        [Fact]
        public void TwoVanillaFoodsDecayLinearly()
        {
            var p = Play.Me; var inv = p.GetInventory();
            p.GetFoods().Clear();
            try
            {
                foreach (var name in new[] { "Raspberry", "Blueberries" })
                {
                    var at = Free(inv, true);
                    Assert.NotNull(inv.AddItem(name, 1, 1, 0, 0L, "", at, false, false, false));
                    Play.Line("press Alpha" + (at.x + 1));
                    Play.Frames(2);
                }
                var foods = p.GetFoods();
                Assert.Equal(new[] { "Raspberry", "Blueberries" }, foods.Select(f => f.m_name).ToArray());
                foreach (var f in foods) f.m_time = 120f;   // eight minutes later: two left
                Play.Frames(1);
                float max = p.GetMaxHealth(), sum = foods.Sum(f => f.m_health);
                Play.Frames(300);
                foreach (var f in foods) Assert.Equal(f.m_item.m_shared.m_food * f.m_time / 180f, f.m_health, 3);
                Assert.True(foods.Sum(f => f.m_health) < sum - 0.5f);
                Assert.Equal(sum - foods.Sum(f => f.m_health), max - p.GetMaxHealth(), 2);
            }
            finally { p.GetFoods().Clear(); Play.Frames(1); }
        }

        // A troll (600 health) killed by the player leaves more Essence Shards than a boar (20 health).
        [Fact]
        public void ATrollGivesMoreShardsThanABoar()
        {
            Func<ItemDrop, bool> shard = d => (bool)Mod.Call("MagiaOdlamek955", "IsShard", d.m_itemData);
            int troll = Kill("Troll", shard), boar = Kill("Boar", shard);
            Assert.True(troll > boar, "troll " + troll + ", boar " + boar);
        }

        // The Kall (FrozenKing) has no key of its own: killed, the mod sets its defeat key in the world.
        [Fact]
        public void TheKallKilledGivesTheModsDefeatKey()
        {
            var zs = ZoneSystem.instance;
            try
            {
                Kill("FrozenKing");
                Assert.True(zs.GetGlobalKey("mr_defeated_frozenking"));
            }
            finally { zs.RemoveGlobalKey("mr_defeated_frozenking"); Mod.Call("MagiaKall4166Rules", "ResetForTest"); }
        }

        // The player dies by a troll's blows (devcommands, `spawn Troll`, and he stands before it): what is on the
        // bar (row 1–8) comes back with them, the rest lies in their grave, and E on the grave takes it back.
        [Fact]
        public void OnDeathTheBarStaysAndTheRestLiesInTheGrave()
        {
            var home = Play.Me.transform.position; var turn = Play.Me.transform.rotation;
            var inv = Play.Me.GetInventory();
            var bar = inv.AddItem("Wood", 5, 1, 0, 0L, "", Free(inv, true), false, false, false);
            var bag = inv.AddItem("Stone", 7, 1, 0, 0L, "", Free(inv, false), false, false, false);
            var graves = UnityEngine.Object.FindObjectsOfType<TombStone>().ToList();
            var around = Character.GetAllCharacters().ToList();
            using var guard = Play.Guard(false);   // no god mode: the troll must kill the player; what came while he lay dead goes with the test
            TombStone grave = null;
            try
            {
                Cheat("spawn Troll");
                for (int i = 0; i < 600 && Play.Me != null && !Play.Me.IsDead(); i++) Play.Frames(1);
                Assert.True(Play.Me == null || Play.Me.IsDead(), "the troll did not kill the player");
                // the troll goes before the player comes back
                foreach (var c in Character.GetAllCharacters().Except(around).Where(c => !c.IsPlayer()).ToList()) ZNetScene.instance.Destroy(c.gameObject);
                Play.Frames(2);
                grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Except(graves).Single();
                var kept = grave.GetComponent<Container>().GetInventory();
                Assert.Equal(7, kept.CountItems(bag.m_shared.m_name));
                Assert.Equal(0, kept.CountItems(bar.m_shared.m_name));
                for (int i = 0; i < 60 && (Play.Me == null || Play.Me.IsDead()); i++) Play.Frames(10);
                var me = Play.Me; inv = me.GetInventory();
                Assert.Equal(5, inv.CountItems(bar.m_shared.m_name));
                Assert.Equal(0, inv.CountItems(bag.m_shared.m_name));
                // back where they fell, and E on the grave
                me.transform.position = home - turn * Vector3.forward * 1.5f; me.transform.rotation = turn;
                Play.Frames(2);
                Assert.Equal(grave.gameObject, me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(2);
                Assert.Equal(7, inv.CountItems(bag.m_shared.m_name));
            }
            finally
            {
                var me = Play.Me; inv = me.GetInventory();
                if (grave != null) { inv.MoveAll(grave.GetComponent<Container>().GetInventory()); ZNetScene.instance.Destroy(grave.gameObject); }
                inv.RemoveItem(bar.m_shared.m_name, 5); inv.RemoveItem(bag.m_shared.m_name, 7);
                me.transform.position = home; me.transform.rotation = turn;
                Play.Frames(2);
            }
        }
    }
}

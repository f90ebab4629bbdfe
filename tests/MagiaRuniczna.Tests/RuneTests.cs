// The rune plug-ins, as a player uses them: the rune goes into the Book of Runes, the Book is taken in
// hand and turned to the rune (Alt + wheel), then the attack button is held and released (E during the
// charge lays a circle). Energy comes from the player's own flow, raised by a drunk Flow Brew.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class RuneTests
    {
        internal static readonly Dictionary<string, string> s_ids = new Dictionary<string, string>
        {
            ["RuneOfHealing"] = "Berkano", ["RuneOfIsaz"] = "Isaz", ["RuneOfLight"] = "Light",
            ["RuneOfShelter"] = "Shelter", ["RuneOfDanceMacabre"] = "Dance", ["RuneOfMannaz"] = "Mannaz",
        };

        // Each rune plug-in puts its item and the item's recipe into ObjectDB.
        [Theory]
        [InlineData("RuneOfHealing")] [InlineData("RuneOfIsaz")] [InlineData("RuneOfLight")] [InlineData("RuneOfShelter")] [InlineData("RuneOfDanceMacabre")]
        public void RuneItemAndRecipeAreInObjectDB(string rune)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(rune);
            Assert.NotNull(prefab);
            Assert.NotNull(prefab.GetComponent<ItemDrop>());
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.gameObject.name == rune);
            Assert.NotNull(recipe);
            Assert.NotEmpty(recipe.m_resources);
        }

        // Berkano: LMB + E lays a healing circle; a hurt player standing in it is healed.
        [Fact]
        public void HealingCircleHealsTheHurtPlayerInIt()
        {
            Ready("RuneOfHealing");
            var zones = Live("RuneOfHealing.HealZone");
            var p = Play.Me;
            try
            {
                Play.Line("hold Mouse0"); Play.Frames(10); Play.Line("press E"); Play.Frames(150); Play.Line("release Mouse0");
                var made = Live("RuneOfHealing.HealZone").Except(zones).ToList();
                Assert.Single(made);
                p.SetHealth(p.GetMaxHealth() * 0.3f);
                float hurt = p.GetHealth();
                Play.Frames(90);
                Assert.True(p.GetHealth() > hurt + 5f, $"health {hurt} -> {p.GetHealth()}");
                Assert.NotNull(p.GetSEMan().GetStatusEffect("SE_RuneOfBerkanoBless".GetStableHashCode()));
            }
            finally { Restore(); Remove(Live("RuneOfHealing.HealZone").Except(zones)); p.SetHealth(p.GetMaxHealth()); }
        }

        // Sowilo: a click shoots the light bolt, and where it ends it leaves a light.
        [Fact]
        public void LightBoltLeavesALight()
        {
            Ready("RuneOfLight");
            var lights = Live("RuneOfLight.RuneLight");
            try
            {
                Play.Line("hold Mouse0"); Play.Frames(3); Play.Line("release Mouse0");
                Play.Frames(60);
                Assert.Single(Live("RuneOfLight.RuneLight").Except(lights));
            }
            finally { Restore(); Remove(Live("RuneOfLight.RuneLight").Except(lights)); }
        }

        // Othala: LMB + E lays a bubble over the player; a creature's blow at the player inside is stopped.
        [Fact]
        public void ShelterBubbleStopsABlow()
        {
            Ready("RuneOfShelter");
            var zones = Live("RuneOfShelter.ShelterZone");
            var p = Play.Me;
            var wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), p.transform.position + p.transform.forward * 6f, Quaternion.identity);
            try
            {
                Play.Line("hold Mouse0"); Play.Frames(10); Play.Line("press E"); Play.Frames(60); Play.Line("release Mouse0"); Play.Frames(5);
                Assert.Single(Live("RuneOfShelter.ShelterZone").Except(zones));
                float before = p.GetHealth();
                var hit = new HitData(); hit.m_damage.m_slash = 20f; hit.m_point = p.GetCenterPoint(); hit.SetAttacker(wolf.GetComponent<Character>());
                int m = Play.Mark();
                p.Damage(hit);
                Assert.Equal(before, p.GetHealth());
                Assert.Contains(Play.Since(m), l => l.Contains("zatrzymała cios"));
            }
            finally { Restore(); Remove(Live("RuneOfShelter.ShelterZone").Except(zones)); Remove(new UnityEngine.Object[] { wolf.GetComponent<Character>() }); p.SetHealth(p.GetMaxHealth()); }
        }

        // Hagalaz: holding LMB gathers the summon's energy; release raises an undead minion.
        [Fact]
        public void DanceMacabreSummonsAMinion()
        {
            Ready("RuneOfDanceMacabre");
            var minions = Live("RuneOfDanceMacabre.DanceMinion");
            using var guard = Play.Guard();   // the admin's god mode over the summon's 30 s charge
            try
            {
                Play.Line("hold Mouse0"); Play.Frames(900); Play.Line("release Mouse0");
                Play.Frames(10);
                Assert.Single(Live("RuneOfDanceMacabre.DanceMinion").Except(minions));
            }
            finally { Restore(); Remove(Live("RuneOfDanceMacabre.DanceMinion").Except(minions)); }
        }

        // The player picks up the rune (it goes into the Book), takes the Book in hand, turns it to the
        // rune with Alt + wheel, and drinks a Flow Brew.
        private static Action s_restore;
        internal static void Restore() { s_restore?.Invoke(); s_restore = null; }

        internal static void Ready(string rune)
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            // What the rune leaves behind is put back afterwards: its unlock in the Book, the active rune,
            // the Book in hand.
            var rid = (MagiaRuniczna.MagiaRuneId)Enum.Parse(typeof(MagiaRuniczna.MagiaRuneId), s_ids[rune]);
            int unlock = MagiaBookState.GetUnlockRaw(rid);
            var active = MagiaBookState.Active;
            var hadBook = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            bool heldBook = hadBook != null && p.IsItemEquiped(hadBook);
            s_restore = () =>
            {
                MagiaBookState.SetUnlock(rid, unlock);
                MagiaBookState.SetActive(active);
                var b = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
                if (b != null && !heldBook && p.IsItemEquiped(b)) p.UnequipItem(b);
                if (b != null && hadBook == null) inv.RemoveItem(b);
            };
            inv.AddItem(rune, 1, 1, 0, 0L, "");
            var book = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            Assert.NotNull(book);
            if (!p.IsItemEquiped(book)) Assert.True(p.EquipItem(book));
            string id = s_ids[rune];
            Play.Line("hold LeftAlt");
            for (int i = 0; i < 30 && MagiaBookState.Active.ToString() != id; i++) Play.Line("wheel -1");
            Play.Line("release LeftAlt");
            Assert.Equal(id, MagiaBookState.Active.ToString());
            var brew = inv.AddItem("MagiaRuniczna_MiksturaPrzeplywu", 1, 1, 0, 0L, "");
            p.UseItem(inv, inv.GetItem(brew.m_shared.m_name), false);
            p.AddEitr(p.GetMaxEitr());
            Play.Frames(2);
        }

        private static List<UnityEngine.Object> Live(string type)
            => UnityEngine.Object.FindObjectsOfType(Type.GetType(type + ", MagiaRuniczna", true)).ToList();

        private static void Remove(IEnumerable<UnityEngine.Object> objs)
        {
            foreach (var o in objs.ToList())
                if (o is Component c && c != null) { if (c.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(c.gameObject); else UnityEngine.Object.Destroy(c.gameObject); }
            Play.Frames(2);
        }
    }
}

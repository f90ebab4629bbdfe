// Flow jobs as a player does them with the Book of Runes in hand: meditation (H), the astral sight (P),
// Reduction (Q + RMB), a rune laid with the crosshair on a world object, and Mannaz's Brand click.
using System;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class FlowTests
    {
        // H with the book in hand sits down; standing up (H again) after a stage of sitting turns it
        // into a flow bonus: the player's Flow per second is higher.
        [Fact]
        public void MeditationWithTheBookRaisesFlow()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            var on = (ConfigEntry<bool>)Mod.Get("MagiaEnergy", "MedOnCfg");
            bool was = on.Value;
            var book = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            bool added = book == null, held = book != null && p.IsItemEquiped(book);
            if (added) book = inv.AddItem("MagiaRuniczna_KsiegaRun", 1, 1, 0, 0L, "");
            on.Value = true;
            using var guard = Play.Guard();   // the admin's god mode over the 50 s of sitting
            try
            {
                if (!held) Assert.True(p.EquipItem(book));
                Play.Frames(40);   // the setting's part joins within a second
                float before = (float)Mod.Get("MagiaEnergy", "FlowY");
                Play.Line("press H");
                Host.Loader.RunFrames(200, 0.25f);   // 50 s sitting: past the first stage (40 s)
                Assert.True(p.IsSitting());
                Play.Line("press H");
                Play.Frames(2);
                Assert.False(p.IsSitting());
                Assert.True((bool)Mod.Get("MagiaEnergy", "MedDoubleActive"));
                Assert.True((float)Mod.Get("MagiaEnergy", "FlowY") > before, "flow did not rise");
            }
            finally
            {
                if (p.IsSitting()) Play.Line("press H");
                on.Value = was; Play.Frames(1);   // meditation off drops the bonus
                if (!held) p.UnequipItem(book, false);
                if (added) inv.RemoveItem(book);
                Play.Frames(1);
            }
        }

        // P with Mannaz chosen opens the astral sight: a creature near the player gets a mark.
        [Fact]
        public void AstralSightOnPMarksACreature()
        {
            RuneTests.Ready("RuneOfMannaz");
            var wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), WorldTests.InFront(8f), Quaternion.identity);
            try
            {
                Play.Line("press P");
                Play.Frames(45);
                Assert.True((bool)Mod.Get("MagiaAstralSight", "On"), "the sight did not open");
                var at = wolf.transform.position;
                var marks = ((IList)Mod.Get("MannazVision", "s_marks")).Cast<object>().Select(m => (Vector3)Mod.Get(m, "Pos")).ToList();
                Assert.True(marks.Any(m => new Vector2(m.x - at.x, m.z - at.z).magnitude < 3f), "no mark on the wolf: " + marks.Count + " marks");
                Play.Line("press P");
                Play.Frames(2);
                Assert.False((bool)Mod.Get("MagiaAstralSight", "On"));
            }
            finally
            {
                if ((bool)Mod.Get("MagiaAstralSight", "On")) { Play.Line("press P"); Play.Frames(2); }
                RuneTests.Restore();
                WorldTests.Remove(wolf);
            }
        }
        // Reduction: with the book in hand (another rune chosen), Q + RMB held towards a rune circle
        // a few steps ahead breaks it.
        [Fact]
        public void ReductionBreaksARuneCircleAhead()
        {
            RuneTests.Ready("RuneOfHealing");
            var zones = Live("RuneOfHealing.HealZone");
            var p = Play.Me;
            var home = p.transform.position;
            try
            {
                Play.Line("hold Mouse0"); Play.Frames(10); Play.Line("press E"); Play.Frames(150); Play.Line("release Mouse0");
                var made = Live("RuneOfHealing.HealZone").Except(zones).ToList();
                Assert.Single(made);
                RuneTests.Restore();
                RuneTests.Ready("RuneOfIsaz");   // the circle's own rune is not in hand, so only Reduction can break it
                Play.Line("hold S"); Play.Frames(10); Play.Line("release S");
                float back = Vector3.Distance(p.transform.position, ((Component)made[0]).transform.position);
                Play.Line("hold Q Mouse1"); Host.Loader.RunFrames(70, 0.1f); Play.Line("release Q Mouse1");
                Assert.True(made[0] == null || (bool)Mod.Get(made[0], "IsDispelling"), "the circle " + back + " m ahead still stands");
            }
            finally { Play.Line("release Q Mouse1"); RuneTests.Restore(); Remove(Live("RuneOfHealing.HealZone").Except(zones)); p.transform.position = home; Play.Frames(1); }
        }

        // A rune laid (LMB + E) with the crosshair on a door within 10 m enchants the door instead of
        // raising Othala's bubble: the door then closes by itself.
        [Fact]
        public void OthalaLaidOnADoorMakesItCloseItself()
        {
            RuneTests.Ready("RuneOfShelter");
            var zones = Live("RuneOfShelter.ShelterZone");
            var signs = Live("MagiaRuniczna.MagiaObjSign");
            var door = WorldTests.Build("wood_door", WorldTests.InFront(3f));
            var d = door.GetComponent<Door>();
            try
            {
                Play.Line("hold Mouse0"); Play.Frames(10); Play.Line("press E"); Play.Frames(60); Play.Line("release Mouse0"); Play.Frames(5);
                Assert.Empty(Live("RuneOfShelter.ShelterZone").Except(zones));
                Assert.NotNull(Mod.Call("MagiaObjSign", "On", door.GetComponent<ZNetView>().GetZDO().m_uid));
                Play.Line("press E");
                Assert.True(d.IsOpen());
                Play.Frames(120);   // 4 s
                Assert.False(d.IsOpen(), "the enchanted door stayed open");
            }
            finally { RuneTests.Restore(); Remove(Live("MagiaRuniczna.MagiaObjSign").Except(signs)); Remove(Live("RuneOfShelter.ShelterZone").Except(zones)); WorldTests.Remove(door); }
        }

        // Mannaz's Brand, an extra LMB action paid from Flow: a short click on an enemy under the
        // crosshair makes the player's next blows on it hit harder.
        [Fact]
        public void MannazClickBrandsAnEnemyForMoreDamage()
        {
            RuneTests.Ready("RuneOfMannaz");
            var p = Play.Me;
            var wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), WorldTests.InFront(1.5f), Quaternion.identity).GetComponent<Character>();
            try
            {
                Play.Frames(2);
                AimTests.AimAt(wolf.GetCenterPoint());
                Play.Line("hold Mouse0"); Play.Frames(2); Play.Line("release Mouse0"); Play.Frames(2);
                float hp = wolf.GetHealth();
                var hit = new HitData(); hit.m_damage.m_slash = 2f; hit.m_point = wolf.GetCenterPoint(); hit.SetAttacker(p);
                wolf.Damage(hit);
                Assert.True(hp - wolf.GetHealth() > 2.3f, "a branded wolf took " + (hp - wolf.GetHealth()) + ", branded: " + Mod.Call("MagiaLmbExtras", "IsBranded", wolf));
            }
            finally { RuneTests.Restore(); WorldTests.Remove(wolf.gameObject); AimTests.Level(); }
        }

        private static System.Collections.Generic.List<UnityEngine.Object> Live(string type)
            => UnityEngine.Object.FindObjectsOfType(Type.GetType(type + ", MagiaRuniczna", true)).ToList();

        private static void Remove(System.Collections.Generic.IEnumerable<UnityEngine.Object> objs)
        {
            foreach (var o in objs.ToList()) if (o is Component c && c != null) WorldTests.Remove(c.gameObject);
        }
    }
}

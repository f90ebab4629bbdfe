// Circles, pillars and signs through the loader: E held on a circle's glyph pours energy into it, a
// Rune Pillar holds a rune circle up from its own pool, and a wild sign fires when the player walks in.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class PillarTests
    {
        // A click where the screen shows the text (IMGUI y from the top, input y from the bottom).
        private static void Click(string text) { Play.Frames(1); Play.Click(text); Play.Frames(2); }

        // The text in the language the mod shows now.
        private static string L(string pl, string en) => (string)Mod.Call("MagiaLang", "L", pl, en);

        // With the Book in hand, E held on a Berkano circle's glyph pours the player's energy into it.
        [Fact]
        public void EHeldOnACircleGlyphPoursEnergyIntoIt()
        {
            RuneTests.Ready("RuneOfHealing");
            // a circle laid as the rune lays it: standing at its glyph, 1.15 m over the ground, with 20 in its pool
            var circle = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("RuneOfHealing_Zone"), WorldTests.InFront(6f) + Vector3.up * 1.15f, Quaternion.identity);
            circle.GetComponent<ZNetView>().GetZDO().Set("roh_sat", 20f);
            circle.GetComponent<ZNetView>().GetZDO().Set("roh_owner_pid", Play.Me.GetPlayerID());
            Play.Frames(2);
            var zone = circle.GetComponents<Component>().First(c => c.GetType().Name == "HealZone");
            try
            {
                float before = (float)Mod.Get(zone, "PouredEitr");
                AimTests.AimAt(circle.transform.position);
                Play.Line("hold E"); Play.Frames(120); Play.Line("release E"); Play.Frames(5);
                float after = (float)Mod.Get(zone, "PouredEitr");
                Assert.True(after > before + 1f, $"poured {before} -> {after}");
            }
            finally { RuneTests.Restore(); WorldTests.Remove(circle); AimTests.Level(); }
        }

        // A short E on a Rune Pillar opens its panel; Berkano → Osadź sets the rune in its top field, E held
        // pours the player's energy into the pillar's pool, and the pillar raises the healing circle
        // around itself and keeps it up from that pool.
        [Fact]
        public void ThePillarRaisesItsRuneCircleFromThePouredPool()
        {
            RuneTests.Ready("RuneOfHealing");   // Berkano unlocked in the Book, a Flow Brew drunk
            var pillar = WorldTests.Build("MagiaRuniczna_SlupRuniczny", WorldTests.InFront(2f));
            var piece = pillar.GetComponent<MagiaPillarPiece>();
            Func<GameObject> circle = () => UnityEngine.Object.FindObjectsOfType<Component>().FirstOrDefault(c => c.GetType().Name == "HealZone"
                && Vector3.Distance(c.transform.position, pillar.transform.position) < 3f)?.gameObject;
            using var guard = Play.Guard();   // the admin's god mode over the pour and the circle's 10 s
            try
            {
                Play.Line("press E");
                Play.Frames(2);
                Assert.True((bool)Mod.Get("MagiaPillarPanel", "IsOpen"), "a short E did not open the pillar's panel");
                Click("Berkano");
                Click("Osadź");
                Assert.Equal((int)MagiaRuneId.Berkano, (int)Mod.Call(piece, "RuneAt", 0));
                Click(GUI.Shown.First(t => t.Value.StartsWith("Zamknij")).Value);
                Assert.False((bool)Mod.Get("MagiaPillarPanel", "IsOpen"));
                Play.Line("hold E"); Play.Frames(150); Play.Line("release E");
                Play.Frames(120);
                Assert.True(circle() != null, "the pillar raised no circle; its pool " + Mod.Get(piece, "Pool"));
                Play.Frames(300);
                Assert.True(circle() != null, "the pillar's circle went down; its pool " + Mod.Get(piece, "Pool"));
            }
            finally
            {
                if ((bool)Mod.Get("MagiaPillarPanel", "IsOpen")) Mod.Call("MagiaPillarPanel", "Close");
                RuneTests.Restore();
                WorldTests.Remove(pillar);
                WorldTests.Remove(circle());
            }
        }

        // The admin's "Postaw znak przed sobą (test)" in the grimoire's Ustawienia → Świat sets a wild sign 8 m
        // ahead; the player walks in, the sign wakes, and a second later it fires: its Hagalaz strike
        // calls up creatures around the player.
        [Fact]
        public void AWildSignFiresWhenThePlayerWalksIn()
        {
            var p = Play.Me; var home = p.transform.position;
            var inv = p.GetInventory();
            var book = inv.GetAllItems().Any(MagiaBookAccess.IsBookItem) ? null : inv.AddItem("MagiaRuniczna_KsiegaRun", 1, 1, 0, 0L, "");
            var signs = ((System.Collections.IList)Mod.Get("MagiaWildSign", "All")).Cast<Component>().ToList();
            var before = Character.GetAllCharacters().ToList();
            Component sign = null;
            try
            {
                Play.Line("press BackQuote");
                Click("Ustawienia");
                Click(L("Świat", "World"));
                Click(L("Postaw znak przed sobą (test)", "Place a sign in front (test)"));
                Click(GUI.Shown.First(t => t.Value.StartsWith("«")).Value);   // back to the book's pages
                Play.Line("press Escape");
                sign = ((System.Collections.IList)Mod.Get("MagiaWildSign", "All")).Cast<Component>().Except(signs).Single();
                Play.Line("hold W");
                for (int i = 0; i < 300 && Vector3.Distance(p.transform.position, sign.transform.position) > 1.5f; i++) Play.Frames(1);
                Play.Line("release W");
                Play.Frames(60);
                Assert.True(sign.GetComponent<ZNetView>().GetZDO().GetLong("mr_ws_cd934", 0L) > 0L, "the sign did not fire; the player at " + p.transform.position + ", the sign at " + sign.transform.position);
                Assert.True(Character.GetAllCharacters().Except(before).Any(c => c.GetComponents<Component>().Any(x => x.GetType().Name == "MagiaWildTimed")
                    && Vector3.Distance(c.transform.position, p.transform.position) < 5f), "the sign called up no creatures");
            }
            finally
            {
                if ((bool)Mod.Get("GrimuarUI", "IsOpen")) Play.Line("press Escape");
                if (Menu.IsVisible()) Menu.instance.Hide();
                if (sign != null) WorldTests.Remove(sign.gameObject);
                foreach (var c in Character.GetAllCharacters().Except(before).ToList()) WorldTests.Remove(c.gameObject);
                if (book != null) inv.RemoveItem(book);
                p.transform.position = home;
                Play.Frames(2);
            }
        }
    }
}

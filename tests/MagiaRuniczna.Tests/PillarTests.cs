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
        private static void Click(string text)
        {
            Play.Frames(1);
            var at = GUI.Shown.Where(s => s.Value == text).Select(s => s.Key).ToList();
            Assert.True(at.Count > 0, "the screen shows no \"" + text + "\"; shown: " + string.Join(" | ", GUI.Shown.Select(s => s.Value)));
            Play.Line(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", at[0].center.x, Screen.height - at[0].center.y));
            Play.Line("press Mouse0");
            Play.Frames(2);
        }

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
                Play.Line("hold E"); Play.Frames(120); Play.Line("release E"); Play.Frames(5);
                float after = (float)Mod.Get(zone, "PouredEitr");
                Assert.True(after > before + 1f, $"poured {before} -> {after}");
            }
            finally { RuneTests.Restore(); WorldTests.Remove(circle); }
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
    }
}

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
    }
}

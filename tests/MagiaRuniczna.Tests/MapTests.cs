// Map panels through the loader: the circles map ("Moje kręgi w tym świecie") with its pins, and the
// marks' pins on the game's large map.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class MapTests
    {
        // A text on the screen now (a label or a button), as the player reads it.
        private static Rect Seen(System.Func<string, bool> what)
        {
            var hit = GUI.Shown.Where(s => what(s.Value)).ToList();
            Assert.True(hit.Count > 0, "not on the screen; shown: " + string.Join(" | ", GUI.Shown.Select(s => s.Value)));
            return hit[0].Key;
        }

        // The grimoire's "Moje kręgi w tym świecie" opens the circles map: the circle cast at the player's
        // feet is a pin under the player's arrow (a click on it selects its row), and the row's Usuń
        // takes it down through the server's confirmation while the panel stays open.
        [Fact]
        public void MyCirclesMapShowsTheCirclePinAndRemovesIt()
        {
            var inv = Play.Me.GetInventory();
            var book = inv.GetAllItems().Any(MagiaBookAccess.IsBookItem) ? null : inv.AddItem("MagiaRuniczna_KsiegaRun", 1, 1, 0, 0L, "");
            var circle = WorldTests.Build("RuneOfHealing_Zone", Play.Me.transform.position);
            var id = circle.GetComponent<ZNetView>().GetZDO().m_uid;
            circle.GetComponent<ZNetView>().GetZDO().Set("roh_owner_pid", Play.Me.GetPlayerID());
            try
            {
                Play.Line("press BackQuote");
                Play.ClickAt(Seen(t => t == "Moje kręgi w tym świecie"));
                Play.Frames(2);
                Assert.True(MagiaMyCirclesPanel.IsOpen, "the button did not open the circles map");
                int rows = (int)Mod.Get("MagiaMyCirclesPanel", "RowCount");
                Assert.True(rows > 0, "the circles map lists no circle");
                Play.ClickAt(Seen(t => t == "▲"));
                Assert.Equal(id, (ZDOID)Mod.Get(Mod.Get("MagiaMyCirclesPanel", "s_inst"), "_sel"));
                var row = Seen(t => t.Contains("•  krąg  •"));
                Play.ClickAt(GUI.Shown.Where(s => s.Value == "Usuń").OrderBy(s => Mathf.Abs(s.Key.center.y - row.center.y)).First().Key);
                Play.Frames(2);
                Assert.True(circle == null, "the circle still stands");
                Assert.True(MagiaMyCirclesPanel.IsOpen);
                Assert.Equal(rows - 1, (int)Mod.Get("MagiaMyCirclesPanel", "RowCount"));
            }
            finally
            {
                if (MagiaMyCirclesPanel.IsOpen) Play.Line("press Escape");
                Play.Frames(2);
                if ((bool)Mod.Get("GrimuarUI", "IsOpen")) Play.Line("press Escape");
                if (Menu.IsVisible()) Menu.instance.Hide();
                WorldTests.Remove(circle);
                if (book != null) inv.RemoveItem(book);
                Play.Frames(2);
            }
        }

        // A Mannaz scan marks the boar in front; its mark is a pin on the game's map with the mark's own
        // dot, and the large map (M) shows that dot on the pin. The belt's Mannaz eye (Mannaz_10) with too
        // little Essence for its proc does not make the charge near instant.
        [Fact]
        public void MannazMarkIsAPinWithItsDotOnTheLargeMap()
        {
            var boar = WorldTests.Build("Boar", WorldTests.InFront(6f));
            var pins = (List<Minimap.PinData>)typeof(Minimap).GetField("m_pins", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Minimap.instance);
            Minimap.PinData Mark() => pins.FirstOrDefault(p => p.m_icon != null && p.m_icon.texture.name.StartsWith("MR_Pin")
                && Vector3.Distance(p.m_pos, boar.transform.position) < 20f);
            var belt = Mod.Call("MagiaBeltState", "SnapshotSlots");
            float ess = (float)Mod.Get("MagiaBeltState", "Essence"), cap = (float)Mod.Get("MagiaBeltState", "Cap");
            RuneTests.Ready("RuneOfMannaz");
            try
            {
                Assert.True((bool)Mod.Call("MagiaBeltState", "PutOnlyForTest", (int)MagiaRuneId.Mannaz, "Mannaz_10", null));
                Mod.Call("MagiaBeltState", "SetEssenceForTest", 0.01f, cap);
                Play.Line("hold Mouse0");
                var caster = UnityEngine.Object.FindObjectsOfType(System.Type.GetType("RuneOfMannaz.RuneCaster, MagiaRuniczna", true)).Single();
                for (int i = 0; i < 30 && !(bool)Mod.Get(caster, "_charging"); i++) Play.Frames(1);
                Assert.True((float)Mod.Get(caster, "_chargeNeed") >= 0.5f, "the unpaid eye charges in " + Mod.Get(caster, "_chargeNeed") + " s");
                for (int i = 0; i < 600 && Mark() == null; i++) Play.Frames(1);
                Play.Line("release Mouse0");
                for (int i = 0; i < 300 && Mark() == null; i++) Play.Frames(1);
                var pin = Mark();
                Assert.True(pin != null, "the scan put no mark pin on the map");
                Play.Line("press M");
                Assert.True(Minimap.IsOpen());
                Assert.True(pin.m_iconElement != null && pin.m_iconElement.sprite == pin.m_icon, "the large map does not show the mark's dot");
            }
            finally
            {
                if (Minimap.IsOpen()) Play.Line("press M");
                Mod.Call("MagiaBeltState", "RestoreSlots", belt);
                Mod.Call("MagiaBeltState", "SetEssenceForTest", ess, cap);
                RuneTests.Restore();
                WorldTests.Remove(boar);
            }
        }
    }
}

// The Rune Circle station, as a player uses it: the piece stands near them, E on it opens its panel, and
// the panel's buttons are clicked with the mouse.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class StationTests
    {
        private const System.Reflection.BindingFlags All = (System.Reflection.BindingFlags)(-1);
        private static bool PanelOpen => (bool)Type.GetType("MagiaRuniczna.MagiaRuneStationPanel, MagiaRuniczna", true).GetProperty("IsOpen", All).GetValue(null);

        // A click where the panel shows the text, as a player reads it (IMGUI y from the top, input y from the bottom).
        // E on the circle opens its panel; Tworzenie → Amulet runiczny → Twórz takes the recipe from the
        // player's bag and gives them a plain amulet. Only one belt is allowed: with a Runic Belt already in the bag,
        // Pas runiczny → Twórz refuses, and the belt's materials stay in the bag. Without it, but with the bag
        // full, the belt made from those materials lies at the player's feet.
        [Fact]
        public void TheRuneCircleCraftsAnAmuletFromThePlayersMaterials()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("MagiaRuniczna_KragRuniczny"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            var mats = new[] { "Resin", "Amber", "GreydwarfEye", "LeatherScraps", "Iron", "MagiaRuniczna_Esencja", "MagiaPas" }.Select(n => ObjectDB.instance.GetItemPrefab(n).GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToArray();
            var had = mats.Select(n => inv.CountItems(n)).ToArray();
            var before = inv.GetAllItems().ToList();
            var drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().ToList();
            try
            {
                inv.AddItem("Resin", 5, 1, 0, 0L, ""); inv.AddItem("Amber", 1, 1, 0, 0L, ""); inv.AddItem("GreydwarfEye", 5, 1, 0, 0L, "");
                Play.Frames(3);
                Assert.Equal(go, p.GetHoverObject()?.GetComponentInParent<MagiaRuneStationPiece>()?.gameObject);
                Play.Line("press E");
                Play.Frames(1);
                Assert.True(PanelOpen);
                Play.Click("Tworzenie");
                Play.Click("Amulet runiczny");
                Play.Click("Twórz");
                Play.Frames(60);
                var made = inv.GetAllItems().Except(before).Where(i => !mats.Contains(i.m_shared.m_name)).ToList();
                Assert.True(made.Count == 1 && (bool)Mod.Call("MagiaAmulet", "IsAmulet", made[0]), "no amulet in the bag: " + string.Join(", ", made.Select(i => i.m_shared.m_name)));
                Assert.Equal(had, mats.Select(n => inv.CountItems(n)).ToArray());
                inv.AddItem("LeatherScraps", 10, 1, 0, 0L, ""); inv.AddItem("Iron", 2, 1, 0, 0L, ""); inv.AddItem("MagiaRuniczna_Esencja", 10, 1, 0, 0L, "");
                inv.AddItem("MagiaPas", 1, 1, 0, 0L, "");
                var want = mats.Select(n => inv.CountItems(n)).ToArray();
                Play.Click("Pas runiczny");
                Play.Click("Twórz");
                Play.Frames(60);
                Assert.Equal(want, mats.Select(n => inv.CountItems(n)).ToArray());
                inv.RemoveItem(inv.GetAllItems().Except(before).First(i => i.m_shared.m_name == mats[6]));
                for (int i = 0; i < 64 && inv.GetEmptySlots() > 0; i++) inv.AddItem("SledgeIron", 1, 1, 0, 0L, "");
                inv.AddItem("LeatherScraps", 1, 1, 0, 0L, ""); inv.AddItem("Iron", 1, 1, 0, 0L, ""); inv.AddItem("MagiaRuniczna_Esencja", 1, 1, 0, 0L, "");   // so the craft frees no slot
                Play.Click("Twórz");
                Play.Frames(60);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(drops), d => d.m_itemData.m_shared.m_name == mats[6] && Vector3.Distance(d.transform.position, p.transform.position) < 2f);
            }
            finally
            {
                if (PanelOpen) { Play.Line("press Escape"); Play.Frames(2); }
                foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(drops).ToList()) ZNetScene.instance.Destroy(d.gameObject);
                ZNetScene.instance.Destroy(go); Play.Frames(2);
                foreach (var it in inv.GetAllItems().Except(before).Where(i => !mats.Contains(i.m_shared.m_name)).ToList()) inv.RemoveItem(it);
                for (int i = 0; i < mats.Length; i++) if (inv.CountItems(mats[i]) > had[i]) inv.RemoveItem(mats[i], inv.CountItems(mats[i]) - had[i]);
            }
            Assert.False(PanelOpen);
        }
    }
}

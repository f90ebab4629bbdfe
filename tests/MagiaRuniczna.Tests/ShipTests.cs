// Ship flight through the loader: a Flight Altar built on a ship's deck, a Rune Heart put in with the "+"
// of its panel (short E), Flow poured in by holding E; the player at the helm with the Book in hand holds
// the up key (PageUp), and the ship leaves the water.
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class ShipTests
    {
        // The nearest open water to the player, deep enough to sail.
        private static Vector3 Sea(Vector3 from)
        {
            float sea = ZoneSystem.instance.m_waterLevel;
            for (float r = 50f; r < 5000f; r += 50f)
                for (int a = 0; a < 24; a++)
                {
                    var p = from + Quaternion.Euler(0f, a * 15f, 0f) * Vector3.forward * r;
                    if (ZoneSystem.instance.GetGroundHeight(p) < sea - 3f) return new Vector3(p.x, sea, p.z);
                }
            throw new InvalidOperationException("no sea near the player");
        }

        private static bool PanelOpen => (bool)Mod.Get("MagiaAltarPanel", "IsOpen");

        // A click where the panel shows the text (IMGUI y from the top, input y from the bottom).
        private static void Click(string text) { Play.Frames(1); Play.Click(text); Play.Frames(2); }

        [Fact]
        public void TheAltarOnTheDeckLiftsTheShipWhenTheHelmsmanHoldsPageUp()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            Vector3 home = p.transform.position;
            var hadBook = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            bool heldBook = hadBook != null && p.IsItemEquiped(hadBook);
            const string heart = "$item_magiaruniczna_serce";
            int hearts = inv.CountItems(heart);
            GameObject ship = null, altar = null;
            using var guard = Play.Guard();   // the admin's god mode over the pour and the flight
            try
            {
                Vector3 at = Sea(home);
                p.transform.position = at;   // the player goes out to sea
                Play.Frames(5);
                ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), at, Quaternion.identity);
                Play.Frames(2);
                // the altar is built on the deck, at the bow
                altar = WorldTests.Build("MagiaRuniczna_OltarzLotu", ship.transform.TransformPoint(new Vector3(0f, 1f, 3f)));
                var ap = altar.GetComponent<MagiaAltarPiece>();
                Play.Frames(5);
                Assert.True((bool)Mod.Call(ap, "ShipKey", new object[] { 0L, 0L }), "the altar did not pin itself to the ship");

                // facing the altar: a short E opens its panel, "+" puts a Rune Heart from the bag in
                inv.AddItem("MagiaRuniczna_RuniczneSerce", 1, 1, 0, 0L, "");
                p.transform.position = altar.transform.position - ship.transform.forward * 2.5f;
                p.transform.rotation = ship.transform.rotation;
                Play.Frames(2);
                Play.Line("press E");
                Play.Frames(2);
                Assert.True(PanelOpen, "a short E did not open the altar's panel");
                Click("+");
                Play.Frames(10);
                Assert.Equal(1, (int)Mod.Get(ap, "Hearts"));
                Assert.Equal(hearts, inv.CountItems(heart));
                Play.Line("press Escape");
                Play.Frames(2);
                // a Flow Brew drunk, then E held on the altar pours Flow into it
                var brew = inv.AddItem("MagiaRuniczna_MiksturaPrzeplywu", 1, 1, 0, 0L, "");
                p.UseItem(inv, inv.GetItem(brew.m_shared.m_name), false);
                Play.Line("hold E");   // 4 Flow a second with the brew: some 15 s to fill the altar for a start
                Play.Frames(480);
                Play.Line("release E");
                Play.Frames(30);
                Assert.False(PanelOpen);
                Assert.True((bool)Mod.Call(ap, "ReadyToStart"), "the pour left the altar at " + Mod.Get(ap, "Pool"));

                // the Book in hand, then E on the helm
                if (hadBook == null) inv.AddItem("MagiaRuniczna_KsiegaRun", 1, 1, 0, 0L, "");
                var book = inv.GetAllItems().First(MagiaBookAccess.IsBookItem);
                if (!p.IsItemEquiped(book)) Assert.True(p.EquipItem(book));
                var helm = ship.GetComponentInChildren<ShipControlls>();
                p.transform.position = helm.transform.position + Vector3.forward * 1.5f - Vector3.up * 1.5f;
                p.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                Play.Frames(1);   // the eyes turn to the helm
                Play.Line("press E");
                Assert.Equal(p.GetPlayerID(), helm.GetUser());

                float y0 = ship.transform.position.y;
                Play.Line("hold PageUp");
                Play.Frames(90);
                Play.Line("release PageUp");
                Assert.True((bool)Mod.Call("MagiaShipFlight", "IsFlying", ship.GetComponent<Ship>()), "the ship did not take off");
                Assert.True(ship.transform.position.y > y0 + 2f, $"the ship did not rise: {y0} -> {ship.transform.position.y}");
            }
            finally
            {
                if (PanelOpen) Play.Line("press Escape");
                p.AttachStop();
                WorldTests.Remove(altar);
                WorldTests.Remove(ship);
                var b = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
                if (b != null && !heldBook && p.IsItemEquiped(b)) p.UnequipItem(b);
                if (b != null && hadBook == null) inv.RemoveItem(b);
                if (inv.CountItems(heart) > hearts) inv.RemoveItem(heart, inv.CountItems(heart) - hearts);
                p.transform.position = home;
                Play.Frames(2);
            }
        }
    }
}

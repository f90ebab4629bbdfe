// Ship flight through the loader: a Flight Altar built on a ship's deck, the player at the helm with the
// Book in hand holds the up key (PageUp), and the ship leaves the water.
using System;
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

        [Fact]
        public void TheAltarOnTheDeckLiftsTheShipWhenTheHelmsmanHoldsPageUp()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            Vector3 home = p.transform.position;
            var hadBook = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            bool heldBook = hadBook != null && p.IsItemEquiped(hadBook);
            GameObject ship = null, altar = null;
            try
            {
                Vector3 at = Sea(home);
                p.transform.position = at;   // the player goes out to sea
                Play.Frames(5);
                ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), at, Quaternion.identity);
                Play.Frames(2);
                // the altar is built on the deck, at the bow
                altar = WorldTests.Build("MagiaRuniczna_OltarzLotu", ship.transform.TransformPoint(new Vector3(0f, 1f, 3f)));
                var z = altar.GetComponent<ZNetView>().GetZDO();
                z.Set("mr_olt_serc", 1); z.Set("mr_olt_pool", 200f);   // a Rune Heart in it, and eitr
                Play.Frames(5);
                Assert.True((bool)Mod.Call(altar.GetComponent<MagiaAltarPiece>(), "ShipKey", new object[] { 0L, 0L }), "the altar did not pin itself to the ship");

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
                p.AttachStop();
                WorldTests.Remove(altar);
                WorldTests.Remove(ship);
                var b = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
                if (b != null && !heldBook && p.IsItemEquiped(b)) p.UnequipItem(b);
                if (b != null && hadBook == null) inv.RemoveItem(b);
                p.transform.position = home;
                Play.Frames(2);
            }
        }
    }
}

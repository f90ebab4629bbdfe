// Engineer weapons (job 58, mr_testbroni): the host with cheats on is given a weapon and a training
// dummy, and the weapon fires when the attack button is held.
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class EngineerTests
    {
        [Fact]
        public void TestbroniGivesTheStingAndItFires()
        {
            var p = Play.Me;
            var inv = p.GetInventory();
            Play.Line("devcommands");
            try
            {
                Play.Line("mr_testbroni zadlo");
                var w = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MR_Zadlo");
                Assert.NotNull(w);
                Assert.True(p.EquipItem(w));
                var brew = inv.AddItem("MagiaRuniczna_MiksturaPrzeplywu", 1, 1, 0, 0L, "");
                p.UseItem(inv, inv.GetItem(brew.m_shared.m_name), false);
                float dur = w.m_durability;
                int m = Play.Mark();
                Play.Line("hold Mouse0"); Play.Frames(20); Play.Line("release Mouse0"); Play.Frames(10);
                Assert.True(w.m_durability < dur, "no shot wore the weapon");
                Assert.Contains(Play.Since(m), l => l.Contains("mr957_sting"));
                p.UnequipItem(w); inv.RemoveItem(w);
            }
            finally { Play.Line("mr_testbroni stop"); Play.Line("devcommands"); }
        }
    }
}

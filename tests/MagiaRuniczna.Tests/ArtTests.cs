// Pieces, plants and decorations made from blank placeholder models (missing art): the Fire shrine, the
// Glowing Tuft and a Land of the Jotuns decoration in a new zone there (the runic bed's test is in HoldTests).
using System.Linq;
using MagiaRuniczna;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class ArtTests
    {
        // E on the Fire shrine takes a Glowing Core from the bag and gives the shrine's blessing.
        [Fact]
        public void FireShrineTakesItsCore()
        {
            var me = Play.Me; var inv = me.GetInventory();
            string core = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_ZarzacyRdzen").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int se = ((int[])Mod.Get("MagiaBudowle972", "SeHash"))[0];
            int had = inv.CountItems(core);
            var go = WorldTests.Build("MagiaRuniczna_Budowle972_KapliczkaOgnia", WorldTests.InFront(2.5f));
            try
            {
                inv.AddItem("MagiaRuniczna_ZarzacyRdzen", 1, 1, 0, 0L, "");
                Assert.Equal(go, Play.Me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(2);
                Assert.Equal(had, inv.CountItems(core));
                Assert.True(me.GetSEMan().HaveStatusEffect(se), "no blessing of the Fire shrine");
            }
            finally
            {
                WorldTests.Remove(go);
                me.GetSEMan().RemoveStatusEffect(se);
                if (inv.CountItems(core) > had) inv.RemoveItem(core, inv.CountItems(core) - had);
            }
        }

        // E on a Glowing Tuft picks it: a Glowing Bloom drops and the player takes it up.
        [Fact]
        public void GlowingTuftIsPicked()
        {
            var me = Play.Me; var inv = me.GetInventory(); var home = me.transform.position;
            string bloom = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_LsniacyKwiat").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int had = inv.CountItems(bloom);
            var go = Object.Instantiate(Jotunn.Managers.PrefabManager.Instance.GetPrefab("MagiaRuniczna_LsniacaKepa971"), WorldTests.InFront(2.5f), Quaternion.identity);
            try
            {
                Play.Frames(2);
                Assert.Equal(go, me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(2);
                Assert.True(go.GetComponent<Pickable>().GetPicked(), "the tuft is not picked");
                me.transform.position = go.transform.position;   // the player walks over the bloom
                Play.Frames(30);
                Assert.Equal(had + 1, inv.CountItems(bloom));
            }
            finally
            {
                WorldTests.Remove(go);
                if (inv.CountItems(bloom) > had) inv.RemoveItem(bloom, inv.CountItems(bloom) - had);
                me.transform.position = home;
                Play.Frames(2);
            }
        }

        // Walking into the Land of the Jotuns, where no zone was made yet, its decorations stand in the new zones.
        [Fact]
        public void JotunLandDecorationStandsInANewZone()
        {
            var me = Play.Me; var home = me.transform.position;
            var wg = WorldGenerator.instance;
            var kraina = (Heightmap.Biome)1024;
            Vector3 at = Vector3.zero;
            for (float x = 7000f; x < 9500f && at == Vector3.zero; x += 100f)
                for (float z = -2000f; z <= 2000f && at == Vector3.zero; z += 250f)
                    if (wg.GetBiome(x, z) == kraina && wg.GetHeight(x, z) > ZoneSystem.instance.m_waterLevel + 2f
                        && !ZoneSystem.instance.IsZoneGenerated(ZoneSystem.GetZone(new Vector3(x, 0f, z)))) at = new Vector3(x, wg.GetHeight(x, z), z);
            Assert.True(at != Vector3.zero, "no new zone in the Land of the Jotuns");
            try
            {
                me.transform.position = at;
                Play.Frames(30);
                var made = Object.FindObjectsOfType<ZNetView>().Where(v => v.gameObject.name.StartsWith("MR4177_Kraina_") && Vector3.Distance(v.transform.position, at) < 200f).ToList();
                Assert.True(made.Count > 0, "no decoration of the Land of the Jotuns around " + at);
            }
            finally
            {
                me.transform.position = home;
                Play.Frames(2);
            }
        }
    }
}

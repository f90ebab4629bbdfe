// The Essence economy as a player meets it: shards from a kill, the Essence Converter, the Runic Belt and
// enchanting gear with a rune effect.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class EssenceTests
    {
        private static void Click(string text)
        {
            var at = GUI.Shown.Where(s => s.Value == text).Select(s => s.Key).ToList();
            Assert.True(at.Count > 0, "the panel shows no \"" + text + "\"; it shows: " + string.Join(" | ", GUI.Shown.Select(s => s.Value).Distinct()));
            Play.Line(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", at[0].center.x, Screen.height - at[0].center.y));
            Play.Line("press Mouse0");
        }

        // A wolf the player kills drops Essence Shards (the weak tier set, as an admin may, to always drop 3).
        [Fact]
        public void AKilledEnemyDropsEssenceShards()
        {
            var weak = (ConfigEntry<string>)Mod.Get("MagiaOdlamek955", "s_weak");
            string was = weak.Value;
            var p = Play.Me;
            var before = UnityEngine.Object.FindObjectsOfType<ItemDrop>().ToList();
            var wolf = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Wolf"), p.transform.position + p.transform.forward * 3f, Quaternion.identity);
            try
            {
                weak.Value = "1:3-3";
                Play.Frames(2);
                var hit = new HitData(); hit.m_damage.m_slash = 1000f; hit.m_point = wolf.transform.position; hit.SetAttacker(p);
                wolf.GetComponent<Character>().Damage(hit);
                Play.Frames(2);
                var shards = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(before).Where(d => (bool)Mod.Call("MagiaOdlamek955", "IsShard", d.m_itemData)).ToList();
                Assert.True(shards.Sum(d => d.m_itemData.m_stack) >= 3, "shards dropped: " + shards.Sum(d => d.m_itemData.m_stack));
            }
            finally
            {
                weak.Value = was;
                if (wolf != null) ZNetScene.instance.Destroy(wolf);
                foreach (var d in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Except(before).ToList()) ZNetScene.instance.Destroy(d.gameObject);
                Play.Frames(1);
            }
        }

        // 100 shards put in the converter; E on its lever turns them, after its delay, into 1 Essence in its output.
        [Fact]
        public void TheConverterLeverTurnsShardsIntoEssence()
        {
            var p = Play.Me;
            var go = WorldTests.Build("MagiaRuniczna_Przetwornik", WorldTests.InFront(2f));
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            var box = go.GetComponent<Container>().GetInventory();
            try
            {
                box.AddItem("MagiaRuniczna_OdlamekEsencji", 100, 1, 0, 0L, "");
                Play.Frames(2);
                Assert.True(p.GetHoverObject()?.GetComponent<Switch>() != null && p.GetHoverObject().transform.IsChildOf(go.transform));
                Play.Line("press E");
                for (int i = 0; i < 900 && zdo.GetInt("mr_prz_stan", 0) != 2; i++) Play.Frames(1);
                Assert.Empty(box.GetAllItems());
                Assert.Equal(1, zdo.GetInt("mr_prz_wy0", 0));
            }
            finally { WorldTests.Remove(go); }
        }
    }
}

// The rules a player meets: the limit of five enchanted ward stones, and the Wild Hunt's answer to a
// second summon while it runs.
using System;
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class RulesTests
    {
        // With the skill trees off (the old limits: 5 stones), five ward stones engraved with Ingwaz go up
        // from the bag as enchanted wards; the sixth is refused with "Limit 5 Mocy Strażnika" and stays in the bag.
        [Fact]
        public void SixthEnchantedWardStoneIsRefusedAtTheLimitOfFive()
        {
            var me = Play.Me; var inv = me.GetInventory();
            int rune = (int)Mod.Get("MagiaWardGunRules", "Ingwaz");
            var trees = (ConfigEntry<bool>)Mod.Get("MagiaDrzewka", "Cfg"); bool was = trees.Value;
            Func<GameObject[]> wards = () => UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.GetType().Name == "MagiaWardGunPieceHost" && !Player.IsPlacementGhost(b.gameObject)).Select(b => b.gameObject).ToArray();
            var had = wards(); var keys = me.m_customData.Keys.ToList(); var turn = me.transform.rotation;
            try
            {
                trees.Value = false;
                for (int i = 0; i < 6; i++)
                {
                    me.transform.rotation = Quaternion.Euler(0f, 60f * i, 0f);   // each stone on its own spot
                    Assert.True((bool)Mod.Call("MagiaWardStone", "Give", me, rune));
                    me.UseItem(inv, (ItemDrop.ItemData)Mod.Call("MagiaWardStone", "FindIn", inv), true);
                    Play.Frames(52);   // a player's pace: the refusal shows once in 1.5 s
                    Play.Line("press Mouse0");
                    Play.Frames(5);
                }
                var placed = wards().Except(had).ToArray();
                Assert.Equal(5, placed.Count(w => w.GetComponent<ZNetView>().GetZDO().GetInt((int)Mod.Get("MagiaWardGun", "KGun"), 0) == rune + 1));
                Assert.NotNull(Mod.Call("MagiaWardStone", "FindIn", inv));   // the sixth stays in the bag
                Assert.Equal((string)Mod.Call("MagiaLang", "Tr", "Limit 5 Mocy Strażnika"), MessageHud.instance.m_messageCenterText.text);
            }
            finally
            {
                foreach (var w in wards().Except(had)) ZNetScene.instance.Destroy(w);
                var stone = (ItemDrop.ItemData)Mod.Call("MagiaWardStone", "FindIn", inv);
                if (stone != null) { if (me.IsItemEquiped(stone)) me.UnequipItem(stone, false); inv.RemoveItem(stone); }
                foreach (var k in me.m_customData.Keys.Except(keys).ToList()) me.m_customData.Remove(k);
                trees.Value = was; me.transform.rotation = turn;
                Play.Frames(2);
            }
        }

        // At night on a shore, the Świat tab's "Przywołaj (test)" on the Wild Hunt starts it; pressed again
        // while it runs, the card answers "Upiorny Gon już trwa."
        [Fact]
        public void SecondSummonDuringTheWildHuntSaysItIsAlreadyOn()
        {
            var me = Play.Me; var home = me.transform.position; var env = EnvMan.instance; Vector3 shore = WorldTests.Shore();
            env.m_debugTimeOfDay = true; env.m_debugTime = 0.02f;   // midnight
            using var guard = Play.Guard();   // the admin's god mode: the hunt's waves don't kill the player
            try
            {
                me.transform.position = shore;
                Play.Frames(2);
                CreatureTests.WorldButton("Upiorny Gon", "Wild Hunt", "Przywołaj (test)");
                CreatureTests.CloseGrimoire();
                Assert.True(((ICollection)Mod.Get("UpiornyGonZone", "All")).Count == 1, "no hunt: " + Mod.Get("UpiornyGon", "LastReply"));
                Host.Loader.RunFrames(6, 1f);   // past the 5 s between two summons
                CreatureTests.WorldButton("Upiorny Gon", "Wild Hunt", "Przywołaj (test)");
                Play.Frames(1);
                Assert.Contains(GUI.Shown, s => s.Value == "Upiorny Gon już trwa.");
            }
            finally
            {
                if (GUI.Shown.Any(s => s.Value == "« Księga")) Play.Click("« Księga");   // the grimoire opens where it was left
                CreatureTests.CloseGrimoire();
                Mod.Call("UpiornyGon", "Cancel");
                Host.Loader.RunFrames(60, 1f);
                me.transform.position = home; env.m_debugTimeOfDay = false;
                Play.Frames(2);
            }
        }
    }
}

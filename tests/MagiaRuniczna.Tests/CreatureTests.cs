// The creatures of the world through the loader: the man-eating bear, the Ulv and its mini-boss, the
// elementals with the Chaos shrine, and Odin's Network at a lore runestone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class CreatureTests
    {
        private const System.Reflection.BindingFlags All = (System.Reflection.BindingFlags)(-1);

        private static void ClickAt(Rect r) { Play.ClickAt(r); Play.Frames(2); }
        private static Rect Seen(string text)
        {
            Play.Frames(1);
            var hit = GUI.Shown.Where(s => s.Value == text).ToList();
            Assert.True(hit.Count > 0, "no \"" + text + "\" on the screen; shown: " + string.Join(" | ", GUI.Shown.Select(s => s.Value).Take(80)));
            return hit[0].Key;
        }

        // What the mod writes in the player's language (the texts' Polish and English).
        private static string L(string pl, string en) => (string)Mod.Call("MagiaLang", "L", pl, en);

        // The grimoire's settings, the Świat tab, and the button under a card's title.
        internal static void WorldButton(string pl, string en, string button)
        {
            Play.Line("press BackQuote");
            Play.Frames(1);
            string settings = (string)Mod.Call("MagiaLang", "Tr", "Ustawienia");
            if (GUI.Shown.Any(s => s.Value == settings)) ClickAt(Seen(settings));   // the grimoire opens where it was left
            ClickAt(Seen((string)Mod.Call("MagiaLang", "Tr", "Świat")));
            string name = L(pl, en);   // the card's title, with its "  · on" if it has one (an event's last reply may start with the name too)
            var title = Seen(GUI.Shown.Select(s => s.Value).FirstOrDefault(v => v.StartsWith(name + "  ·")) ?? name);
            button = L(button, "Summon (test)");
            ClickAt(GUI.Shown.Where(s => s.Value == button && s.Key.y > title.y && Mathf.Abs(s.Key.x - title.x) < 40f)
                .OrderBy(s => s.Key.y).First().Key);
        }
        internal static void CloseGrimoire()
        {
            Play.Frames(1);
            if ((bool)Mod.Get("GrimuarUI", "IsOpen"))
            {
                foreach (var back in GUI.Shown.Where(s => s.Value.StartsWith("«")).Take(1).ToList()) ClickAt(back.Key);   // back to the book's pages, where the next opening starts
                Play.Line("press Escape");
            }
            if (Menu.IsVisible()) Menu.instance.Hide();
            Play.Frames(1);
        }

        // In dense forest (its trees placed by the zones), the admin's "Przywołaj (test)" on the bear's card of the Świat tab brings out
        // the blood-red man-eater 45-70 m away: four times the health, and it hunts this player.
        [Fact]
        public void ManEatingBearComesOutOfTheForestAndHuntsThePlayer()
        {
            var me = Play.Me; var home = me.transform.position;
            var wg = WorldGenerator.instance; float water = ZoneSystem.instance.m_waterLevel;
            Func<float, float, bool> forest = (x, z) => WorldGenerator.GetForestFactor(new Vector3(x, 0f, z)) <= 1f && wg.GetHeight(x, z) > water + 2f;
            Vector3 at = Vector3.zero; bool found = false;
            for (int r = 0; r < 8000 && !found; r += 200)
                for (int a = 0; a < 12 && !found; a++)
                {
                    float x = r * Mathf.Cos(a * 0.5236f), z = r * Mathf.Sin(a * 0.5236f);
                    if (Enumerable.Range(0, 24).All(i => forest(x + 57f * Mathf.Cos(i * 0.2618f), z + 57f * Mathf.Sin(i * 0.2618f))
                        && forest(x + 47f * Mathf.Cos(i * 0.2618f), z + 47f * Mathf.Sin(i * 0.2618f)) && forest(x + 68f * Mathf.Cos(i * 0.2618f), z + 68f * Mathf.Sin(i * 0.2618f))))
                    { at = new Vector3(x, wg.GetHeight(x, z), z); found = true; }
                }
            Assert.True(found, "no dense forest in the world");
            GameObject bear = null; var chance = Cfg("MagiaNiedzwiedz", "ChanceCfg"); float was = chance.Value;
            using var guard = Play.Guard();   // the admin's god mode: the bear hunts the player, and what the forest's minute wakes comes too
            try
            {
                chance.Value = 0f;   // the card's day chance at 0: the game's own ask brings no bear of its own
                me.transform.position = at;
                // that ask, once a minute, goes out within this minute (in a forest it is sent), then the 3 s that must
                // pass between two asks go by before the admin's
                Host.Loader.RunFrames(1, 61f); Host.Loader.RunFrames(4, 1f);
                WorldButton("Niedźwiedź ludożerca", "Man-eater bear", "Przywołaj (test)");
                Play.Frames(5);
                var beasts = (IList)Mod.Get("MagiaNiedzwiedzBeast", "All");
                Assert.True(beasts.Count == 1, "no bear: " + Mod.Get("MagiaZjawy", "LastReply"));
                bear = ((Component)beasts[0]).gameObject;
                var ch = bear.GetComponent<Character>();
                float d0 = Utils.DistanceXZ(bear.transform.position, at);
                Assert.InRange(d0, 40f, 71f);   // a trunk by its spot may push it a few metres
                float baseHp = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(bear)).GetComponent<Character>().m_health;
                Assert.Equal(baseHp * (float)Mod.Call("MagiaNiedzwiedzRules", "Health", (int)Mod.Get(beasts[0], "Tier")), ch.GetMaxHealth(), 1);
                Play.Frames(120);
                Assert.Same(me, typeof(MonsterAI).GetField("m_targetCreature", All).GetValue(bear.GetComponent<MonsterAI>()));
                Assert.True(Utils.DistanceXZ(bear.transform.position, me.transform.position) < d0 - 3f, "the bear does not come for the player");
            }
            finally
            {
                CloseGrimoire();
                chance.Value = was;
                if (bear != null) ZNetScene.instance.Destroy(bear);
                me.transform.position = home;
                Play.Frames(2);
            }
        }
        private static BepInEx.Configuration.ConfigEntry<float> Cfg(string type, string field) => (BepInEx.Configuration.ConfigEntry<float>)Mod.Get(type, field);

        // The server rolls for an elemental every few minutes; with the rolls and the Chaos share at
        // 100 % a Chaos elemental comes out near the player. Killed, it leaves a Chaos Essence,
        // which the player picks up; E on the Chaos shrine takes it and gives the Chaos Ward.
        [Fact]
        public void ChaosElementalLeavesEssenceThatTheShrineTurnsIntoTheWard()
        {
            var me = Play.Me; var inv = me.GetInventory(); var home = me.transform.position;
            var cfgs = new[] { Cfg("MagiaZywiolaki970", "s_chanceV4"), Cfg("MagiaZywiolaki970", "s_minutesV4"), Cfg("MagiaChaos4156", "ChanceCfg") };
            var was = cfgs.Select(c => c.Value).ToArray();
            string ess = ObjectDB.instance.GetItemPrefab("MagiaRuniczna_EsencjaChaosu").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int had = inv.CountItems(ess);
            int ward = (int)Mod.Get("MagiaChaos4156", "WardHash");
            foreach (var c in Character.GetAllCharacters().Where(c => c.gameObject.name.StartsWith("MagiaRuniczna_Zywiolak")).ToList()) WorldTests.Remove(c.gameObject);   // one elemental an area: those the earlier tests' hours woke go first
            var before = new HashSet<Character>(Character.GetAllCharacters());
            Func<Character> chaos = () => Character.GetAllCharacters().FirstOrDefault(c => !before.Contains(c) && c.gameObject.name.StartsWith("MagiaRuniczna_ZywiolakChaosu") && !c.IsDead());
            GameObject shrine = null; Character elemental = null;
            using var guard = Play.Guard();   // the admin's god mode: the rolls' elementals, Chaos or not, come for the player while he waits
            try
            {
                cfgs[0].Value = 100f; cfgs[1].Value = 1f; cfgs[2].Value = 100f;
                for (int i = 0; i < 200 && (elemental = chaos()) == null; i++) Host.Loader.RunFrames(5, 1f);   // up to a roll already due in the default 12 minutes
                Assert.True(elemental != null, "no Chaos elemental came out");
                var hit = new HitData(); hit.m_damage.m_blunt = 100000f; hit.m_point = elemental.GetCenterPoint(); hit.SetAttacker(me);
                elemental.Damage(hit);
                Play.Frames(5);
                Assert.True(elemental == null || elemental.IsDead(), "the elemental lives");
                var drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).FirstOrDefault(x => x.m_itemData.m_shared.m_name == ess);
                Assert.True(drop != null, "no Chaos Essence dropped");
                me.transform.position = drop.transform.position;   // the player walks over it
                Play.Frames(30);
                Assert.Equal(had + 1, inv.CountItems(ess));
                shrine = WorldTests.Build("MagiaRuniczna_KapliczkaChaosu", WorldTests.InFront(2f));
                Play.Line("press E");
                Play.Frames(2);
                Assert.Equal(had, inv.CountItems(ess));
                Assert.True(me.GetSEMan().HaveStatusEffect(ward), "no Chaos Ward");
            }
            finally
            {
                for (int i = 0; i < cfgs.Length; i++) cfgs[i].Value = was[i];
                WorldTests.Remove(shrine);
                foreach (var c in Character.GetAllCharacters().Where(c => !before.Contains(c)).ToList()) WorldTests.Remove(c.gameObject);   // every elemental the rolls brought
                me.GetSEMan().RemoveStatusEffect(ward);
                if (inv.CountItems(ess) > had) inv.RemoveItem(ess, inv.CountItems(ess) - had);
                me.transform.position = home;
                me.SetHealth(me.GetMaxHealth());
                Play.Frames(2);
            }
        }
        // The admin's "Przywołaj (test)" on the Ulv card puts the apparition on a ridge 85-145 m away;
        // with the mini-boss share at 100 %, the player walking up to it wakes the Ulv of the Ridge:
        // a boss with five times a Fenring's health that comes for the player.
        [Fact]
        public void UlvApparitionWakesAsTheMiniBossWhenThePlayerWalksUp()
        {
            var me = Play.Me; var home = me.transform.position; var turn = me.transform.rotation;
            var chance = Cfg("MagiaUlvBoss4156", "ChanceCfg"); float was = chance.Value;
            var ghosts = (IList)Mod.Get("MagiaZjawaUlv", "All");
            Func<Character> boss = () => Character.GetAllCharacters().FirstOrDefault(c => c.gameObject.name.StartsWith("MagiaRuniczna_UlvNaGrani"));
            Character ulv = null;
            using var guard = Play.Guard();   // the admin's god mode: the Ulv comes for the player
            try
            {
                chance.Value = 100f;
                WorldButton("Ulv w górach", "Ulv in the mountains", "Przywołaj (test)");
                CloseGrimoire();
                Play.Frames(5);
                Assert.True(ghosts.Count == 1, "no Ulv: " + Mod.Get("MagiaZjawy", "LastReply"));
                var ghost = ((Component)ghosts[0]).transform;
                Assert.InRange(Utils.DistanceXZ(ghost.position, me.transform.position), 80f, 150f);
                Play.Line("hold W");
                for (int i = 0; i < 60 && (ulv = boss()) == null; i++)
                {
                    Vector3 to = ghost.position - me.transform.position; to.y = 0f;
                    me.transform.rotation = Quaternion.LookRotation(to);   // towards the ridge
                    Play.Frames(30);
                }
                Play.Line("release W");
                Assert.True(ulv != null, "no Ulv of the Ridge; the player is " + Utils.DistanceXZ(ghost.position, me.transform.position) + " m from the apparition");
                Assert.Equal(0, ghosts.Count);
                Assert.True(ulv.IsBoss());
                Assert.Equal(ZNetScene.instance.GetPrefab("Fenring").GetComponent<Character>().m_health * 5f, ulv.GetMaxHealth(), 1);
                Play.Frames(90);
                Assert.Same(me, typeof(MonsterAI).GetField("m_targetCreature", All).GetValue(ulv.GetComponent<MonsterAI>()));
            }
            finally
            {
                Play.Line("release W");
                CloseGrimoire();
                chance.Value = was;
                Mod.Call("MagiaZjawy", "Cancel");
                if (ulv != null) WorldTests.Remove(ulv.gameObject);
                me.transform.position = home; me.transform.rotation = turn;
                me.SetHealth(me.GetMaxHealth());
                Play.Frames(2);
            }
        }
        // The player moves the mouse until the eyes are on a point; returns how far up they looked.
        private static float LookAt(Vector3 at)
        {
            float looked = 0f;
            Func<Vector3, float> pitch = d => Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            for (int i = 0; i < 8; i++)
            {
                float up = pitch(at - Play.Me.GetEyePoint()) - pitch(Play.Me.GetLookDir());
                Play.Me.SetMouseLook(new Vector2(0f, up)); looked += up;
                Play.Frames(2);
            }
            return looked;
        }

        // The star in one stroke with Left Alt + the left button held, from where the mouse is (the pen
        // follows the mouse's moves); it waits then to be laid.
        internal static void DrawPentagram()
        {
            Vector2 m0 = Input.mousePosition;
            Func<int, Vector2> v = k => m0 + 150f * new Vector2(Mathf.Cos(Mathf.PI / 2f + k * 0.8f * Mathf.PI) - Mathf.Cos(Mathf.PI / 2f), Mathf.Sin(Mathf.PI / 2f + k * 0.8f * Mathf.PI) - 1f);
            Play.Line("hold LeftAlt");
            Play.Frames(2);
            Play.Line("hold Mouse0");
            Play.Frames(3);
            for (int i = 0; i < 5; i++)
                for (int j = 1; j <= 12; j++)
                {
                    var q = Vector2.Lerp(v(i), v(i + 1), j / 12f);
                    Play.Line(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", q.x, q.y));
                    Play.Frames(1);
                }
            Play.Frames(3);
            Play.Line("release Mouse0");
            Play.Line("release LeftAlt");
            Play.Frames(2);
        }

        // After Eikthyr (killed by the player: its death sets its world key), a pentagram drawn (Left Alt +
        // the left button) and laid on a lore runestone links to Odin's Network from the player's flow;
        // Hugin comes to the stone and E on him opens the Odin panel.
        [Fact]
        public void PentagramOnALoreStoneLinksOdinsNetworkAndHuginOpensThePanel()
        {
            var me = Play.Me; var inv = me.GetInventory(); var turn = me.transform.rotation; var home = me.transform.position;
            var zs = ZoneSystem.instance; bool eik = zs.GetGlobalKey("defeated_eikthyr");
            var book = inv.GetAllItems().FirstOrDefault(MagiaBookAccess.IsBookItem);
            bool added = book == null, held = book != null && me.IsItemEquiped(book);
            if (added) book = inv.AddItem("MagiaRuniczna_KsiegaRun", 1, 1, 0, 0L, "");
            GameObject site = null; int mark = Play.Mark(); float looked = 0f;
            using var guard = Play.Guard();   // the admin's god mode over the fight with Eikthyr and the link's wait
            try
            {
                zs.RemoveGlobalKey("defeated_eikthyr");
                VanillaTests.Kill("Eikthyr");
                Assert.True(zs.GetGlobalKey("defeated_eikthyr"), "Eikthyr's death set no key");
                // the meadows' lore runestone nearest home, where the zones laid it: the player walks up to its face
                var lore = zs.m_locationInstances.Values.Where(l => l.m_location.m_prefabName == "Runestone_Meadows").OrderBy(l => Utils.DistanceXZ(l.m_position, home)).First();
                var at = lore.m_position - Vector3.forward * 3f; at.y = zs.GetGroundHeight(at);
                me.transform.position = at; me.transform.rotation = Quaternion.identity;
                Play.Frames(3);
                var stone = UnityEngine.Object.FindObjectsOfType<RuneStone>().OrderBy(r => Utils.DistanceXZ(r.transform.position, at)).First().gameObject;
                if (!me.IsItemEquiped(book)) Assert.True(me.EquipItem(book));
                Play.Frames(30);
                DrawPentagram();
                Assert.True((bool)Mod.Get("MagiaGlyphPlace", "Pending"), "the pentagram was not taken");
                var brew = inv.AddItem("MagiaRuniczna_MiksturaPrzeplywu", 1, 1, 0, 0L, "");   // flow for the link
                me.UseItem(inv, inv.GetItem(brew.m_shared.m_name), false);
                Play.Frames(2);
                AimTests.AimAt(stone.transform.position + Vector3.up);
                Play.Line("press Mouse0");   // laid on the stone's face
                Play.Frames(2);
                Func<IList> sites = () => (IList)Mod.Get("MagiaOdynSite", "s_all");
                Func<bool> linked = () => sites().Count == 1 && (bool)Mod.Get(sites()[0], "Linked");
                for (int i = 0; i < 120 && !linked(); i++) Play.Frames(15);
                Assert.True(linked(), "not linked; sites " + sites().Count + ", " + string.Join(" | ", Play.Since(mark).Where(l => l.Contains("Odyn") || l.Contains("pentagram")).Take(10)));
                site = ((Component)sites()[0]).gameObject;
                var hugin = (Component)UnityEngine.Object.FindObjectsByType(typeof(MagiaStudnia963Piece).Assembly.GetType("MagiaRuniczna.MagiaOdynHugin"), FindObjectsSortMode.None).Single();
                me.UnequipItem(book, false);   // the book put away
                me.transform.position = WorldTests.InFront(2f);   // up to the stone, and up at the raven on it
                looked += LookAt(hugin.transform.position);
                Assert.True(me.GetHoverObject() != null && me.GetHoverObject().GetComponentInParent(hugin.GetType()) != null, "Hugin is not under the crosshair: " + me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(2);
                Assert.True((bool)Mod.Get("MagiaOdynPanel", "IsOpen"), "E on Hugin did not open the panel");
            }
            finally
            {
                Play.Line("release Mouse0"); Play.Line("release LeftAlt");
                Mod.Call("MagiaGlyphPlace", "Cancel");
                Mod.Call("MagiaOdynPanel", "Close");
                WorldTests.Remove(site);
                if (!eik) zs.RemoveGlobalKey("defeated_eikthyr");
                if (!held) me.UnequipItem(book, false);
                if (added) inv.RemoveItem(book);
                me.SetMouseLook(new Vector2(0f, -looked)); me.transform.rotation = turn; me.transform.position = home;
                Play.Frames(2); AimTests.Level();
            }
        }
    }
}

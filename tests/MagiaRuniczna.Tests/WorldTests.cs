// World jobs through the loader: the Land of the Jotuns biome and mr_kraina, the Wild Hunt at night over
// the sea, Odin's Well and the Norn table.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MagiaRuniczna;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    // The mod's internal classes and members, by name (the tests see only its public types).
    internal static class Mod
    {
        private static Type T(string type) => typeof(MagiaStudnia963Piece).Assembly.GetType("MagiaRuniczna." + type, true);
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static object Invoke(Type t, object o, string name, object[] a)
        {
            var m = t.GetMethods(All).First(x => x.Name == name && x.GetParameters().Length == a.Length);
            return m.Invoke(o, a);
        }
        private static object Read(Type t, object o, string name)
        {
            var p = t.GetProperty(name, All);
            return p != null ? p.GetValue(o) : t.GetField(name, All).GetValue(o);
        }
        internal static object Call(string type, string method, params object[] a) => Invoke(T(type), null, method, a);
        internal static object Call(object o, string method, params object[] a) => Invoke(o.GetType(), o, method, a);
        internal static object Get(string type, string member) => Read(T(type), null, member);
        internal static object Get(object o, string member) => Read(o.GetType(), o, member);
    }

    [Collection("game")]
    public class WorldTests
    {
        // Places a piece as the game's placement does: a copy of the registered prefab, its creator set.
        internal static GameObject Build(string prefab, Vector3 pos)
        {
            var src = ZNetScene.instance.GetPrefab(prefab);
            Assert.True(src != null, prefab + " is not registered");
            var go = UnityEngine.Object.Instantiate(src, pos, Quaternion.identity);
            var piece = go.GetComponent<Piece>();
            if (piece != null) piece.SetCreator(Play.Me.GetPlayerID());
            var wear = go.GetComponent<WearNTear>();
            if (wear != null) wear.OnPlaced();
            Play.Frames(2);
            return go;
        }

        // A spot in front of the player, level with the feet, the player turned to face it.
        internal static Vector3 InFront(float d)
        {
            var t = Play.Me.transform;
            Vector3 f = t.forward; f.y = 0f; f = f.sqrMagnitude > 0f ? f.normalized : Vector3.forward;
            return t.position + f * d;
        }

        internal static void Remove(GameObject go)
        {
            if (go == null) return;
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.Destroy(); else UnityEngine.Object.Destroy(go);
            Play.Frames(1);
        }

        // In a world where the biome is active, the heights the game asks inside the land are the
        // biome's own; mr_kraina points the way from outside it.
        [Fact]
        public void JotunLandHeightsComeFromItsRulesAndMrKrainaPointsTheWay()
        {
            var wg = WorldGenerator.instance;
            wg.GetBiome(0f, 0f);   // the world decides once whether the land is here
            Assert.True((bool)Mod.Get("MagiaKraina4178Biom", "Active"), "the biome is not active in this new world");
            int seed = wg.GetSeed();
            int same = 0;
            for (float x = 6000f; x < 9500f; x += 50f)
            {
                if ((double)Mod.Call("MagiaKraina4178BiomRules", "Border", seed, (double)x, 0.0) < 100) continue;
                float h = wg.GetHeight(x, 0f);
                if (h < 30f) continue;   // the sea is left as it is
                Assert.Equal((float)(double)Mod.Call("MagiaKraina4178BiomRules", "Height", seed, (double)x, 0.0), h, 3);
                same++;
            }
            Assert.True(same > 0, "no land point inside the biome");

            var mark = Play.Mark();
            Play.Line("mr_kraina");
            var line = Play.Since(mark).FirstOrDefault(l => l.Contains("[Kraina 4177]") && Regex.IsMatch(l, @"\d+ m (na|to the) (wschód|zachód|east|west)"));
            Assert.True(line != null, "mr_kraina gave no direction: " + string.Join(" | ", Play.Since(mark)));
            var pos = Play.Me.transform.position;
            double east = (double)Mod.Call("MagiaKraina4177Rules", "Distance", seed, (double)pos.x, (double)pos.z, 1, 25.0);
            double west = (double)Mod.Call("MagiaKraina4177Rules", "Distance", seed, (double)pos.x, (double)pos.z, -1, 25.0);
            bool goE = east >= 0 && (west < 0 || east <= west);
            Assert.Contains((goE ? east : west).ToString("0") + " m", line);
            Assert.Matches(goE ? "wschód|east" : "zachód|west", line);
        }

        private static int Hunts => ((ICollection)Mod.Get("UpiornyGonZone", "All")).Count;
        // A shore with the sea before it whichever way a summon looks (it starts its rays at a random angle).
        internal static Vector3 Shore()
        {
            float water = ZoneSystem.instance.m_waterLevel; var wg = WorldGenerator.instance;
            Func<float, float, float> height = (px, pz) => wg.GetHeight(px, pz);
            for (int r = 0; r < 10500; r += 250)
                for (int a = 0; a < 16; a++)
                {
                    float x = r * Mathf.Cos(a * 0.3927f), z = r * Mathf.Sin(a * 0.3927f), h = wg.GetHeight(x, z);
                    if (h > water + 1f && Enumerable.Range(0, 8).All(i => (bool)Mod.Call("UpiornyGonRules", "Pick", x, z, water, height, i * 0.05f, 0f, 0f, 0f, 0f)))
                        return new Vector3(x, h, z);
                }
            Assert.Fail("no shore in the world");
            return Vector3.zero;
        }
        private static string HuntPhase => Mod.Get(((IList)Mod.Get("UpiornyGonZone", "All"))[0], "Phase").ToString();

        // At night, on a shore, the Wild Hunt starts (the admin's Summon) and its phases run from the
        // approach to the lingering fog; Cancel sends it back.
        [Fact]
        public void WildHuntStartsAtNightOverTheSeaAndItsPhasesAdvance()
        {
            var me = Play.Me; var home = me.transform.position;
            var env = EnvMan.instance; Vector3 shore = Shore();
            env.m_debugTimeOfDay = true; env.m_debugTime = 0.02f;   // the game's time-of-day setting: midnight
            using var guard = Play.Guard();   // the admin's god mode: the hunt's waves don't end it by killing the player
            try
            {
                me.transform.position = shore;
                Play.Frames(2);
                Assert.True((bool)Mod.Call("UpiornyGon", "Night"));
                Assert.Equal(0, Hunts);
                Assert.True((bool)Mod.Call("UpiornyGon", "Ask", me, true), (string)Mod.Get("UpiornyGon", "LastReply"));
                Play.Frames(5);
                Assert.True(Hunts == 1, "no hunt: " + Mod.Get("UpiornyGon", "LastReply"));
                Assert.Equal("Approach", HuntPhase);
                Host.Loader.RunFrames(200, 1f);   // 200 s: past the longest approach (180 s)
                Assert.Equal("Linger", HuntPhase);
                Assert.True((bool)Mod.Call("UpiornyGon", "Cancel"));
                Host.Loader.RunFrames(3, 1f);
                Assert.Equal("Retreat", HuntPhase);
            }
            finally
            {
                Mod.Call("UpiornyGon", "Cancel");
                Host.Loader.RunFrames(60, 1f);
                me.transform.position = home;
                env.m_debugTimeOfDay = false;
                Play.Frames(2);
            }
        }

        // E within 5 m opens the well's panel, which lists the offerings with what each asks; the trophy host
        // clicked and "Przywołaj" take its offering (any trophy) from the bag.
        [Fact]
        public void OdinsWellOpensOnEAndTakesTheOffering()
        {
            var before = new System.Collections.Generic.HashSet<Character>(Character.GetAllCharacters());
            var well = Build("MagiaRuniczna_StudniaOdyna", InFront(2f));
            var inv = Play.Me.GetInventory();
            Func<int> trophies = () => (int)Mod.Call("MagiaStudnia963Piece", "CountItem", inv, "TrophyFenring");
            try
            {
                Play.Line("press E");
                Assert.True(MagiaStudnia963Panel.IsOpen, "E did not open the well");
                inv.AddItem(ObjectDB.instance.GetItemPrefab("TrophyFenring"), 1);
                Assert.Equal(1, trophies());
                Play.Frames(1);
                var shown = GUI.Shown.Select(s => s.Value).ToList();
                Assert.True(shown.Contains("Zastęp Trofeum") && shown.Any(t => t.StartsWith("Trofeum wroga") && t.Contains("masz 1 / potrzeba 1")),
                    "the offerings are not listed; shown: " + string.Join(" | ", shown));
                Play.Click("Zastęp Trofeum");
                Play.Click("Przywołaj");
                Play.Frames(3);
                Assert.Equal(0, trophies());
            }
            finally
            {
                MagiaStudnia963Panel.Close();
                Remove(well);
                foreach (var c in Character.GetAllCharacters().ToList())   // the raid leaves with the test
                    if (!before.Contains(c) && !(c is Player)) Remove(c.gameObject);
            }
        }

        // A short E on the Norn table opens its panel, which builds the map around the table.
        [Fact]
        public void NornTableShortEOpensThePanelWithItsMap()
        {
            var table = Build("MagiaRuniczna_StolNorn", InFront(2f));
            try
            {
                Play.Line("press E");
                Play.Frames(2);
                Assert.True((bool)Mod.Get("MagiaNornPanel", "IsOpen"), "a short E did not open the Norn panel");
                // the map is put together a few milliseconds a frame, so it takes as many frames as the machine needs
                for (int i = 0; i < 600 && !(Mod.Get("MagiaNorn943Map", "Tex") != null && (bool)Mod.Call("MagiaNorn943Map", "BuiltFor", table.transform.position)); i++) Play.Frames(1);
                Assert.True(Mod.Get("MagiaNorn943Map", "Tex") != null && (bool)Mod.Call("MagiaNorn943Map", "BuiltFor", table.transform.position),
                    "the panel has no map: " + Mod.Get("MagiaNorn943Map", "Info"));
            }
            finally
            {
                Mod.Call("MagiaNornPanel", "Close");
                Remove(table);
            }
        }
    }
}

// Aiming as a player does: the crosshair is the camera's forward ray, the camera sits over the shoulder,
// and the mouse (the host's `look DX DY`) turns the player and tilts the view. Runes aimed at a creature,
// at the ground or at a station.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class AimTests
    {
        // Turns the view (mouse moves) until the crosshair points at the spot. The crosshair ray runs along the
        // view from the point the camera stands m_distance behind (over the shoulder), so it aims from there.
        internal static void AimAt(Vector3 at, int moves = 2)
        {
            for (int i = 0; i < moves; i++)
            {
                var cam = Camera.main.transform;
                Vector3 f = cam.forward, to = (at - (cam.position + f * GameCamera.instance.m_distance)).normalized;
                float yaw = Mathf.DeltaAngle(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
                float pitch = (Mathf.Asin(to.y) - Mathf.Asin(f.y)) * Mathf.Rad2Deg;
                Play.Line(string.Format(System.Globalization.CultureInfo.InvariantCulture, "look {0} {1}", yaw, pitch));
            }
        }
        // The player steps up to a thing, d m off it, on the first side where nothing of the world (a tree of the zones)
        // stands between: the crosshair on it, its ray meets the thing's collider first and the player hovers it.
        internal static void StepUpTo(Collider box, float d)
        {
            var me = Play.Me; Vector3 at = box.bounds.center;
            for (int a = 0; a < 8; a++)
            {
                Vector3 side = Quaternion.Euler(0f, a * 45f, 0f) * Vector3.back, stand = at + side * d;
                stand.y = ZoneSystem.instance.GetGroundHeight(stand);
                me.transform.position = stand; me.transform.rotation = Quaternion.LookRotation(-side);
                Play.Frames(2);
                AimAt(at);
                var cam = Camera.main.transform; var hover = me.GetHoverObject();
                var first = Physics.RaycastAll(cam.position, cam.forward, 12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                    .Where(h => !h.collider.transform.IsChildOf(me.transform)).OrderBy(h => h.distance).FirstOrDefault().collider;
                if (first == box && hover != null && box.transform.IsChildOf(hover.transform)) return;
            }
            Assert.Fail("no side of " + box.name + " is clear of the world's things");
        }
        // The view level again, as the tests before it left it.
        internal static void Level() => Play.Line(string.Format(System.Globalization.CultureInfo.InvariantCulture, "look 0 {0}", Mathf.Asin(Play.Me.GetLookDir().y) * -Mathf.Rad2Deg));

        internal static void Ready(string rune, string id) { RuneTests.s_ids[rune] = id; RuneTests.Ready(rune); }

        private static Character Boar(float d)
        {
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), WorldTests.InFront(d), Quaternion.identity).GetComponent<Character>();
            Play.Frames(32);
            // it stands still between its wanderings (up to 4 m about where it came); the player waits until it stands
            // 2 m off at least, as the crosshair over the shoulder is not on a boar at the player's feet
            for (int i = 0, still = 0; i < 900 && still < 15; i++) { Play.Frames(1); still = boar.GetVelocity().magnitude < 0.05f && Vector3.Distance(boar.transform.position, Play.Me.transform.position) > 2f ? still + 1 : 0; }
            return boar;
        }

        // The crosshair is on the creature: the view's middle ray meets it first.
        private static bool OnIt(Character c) => Physics.Raycast(Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)), out var hit, 30f, ~0, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<Character>() == c;
        // The view follows the creature until the crosshair is on it (it may have stepped aside).
        private static void AimOn(Character c)
        {
            for (int i = 0; i < 30 && !OnIt(c); i++) AimAt(c.GetCenterPoint(), 1);
            Assert.True(OnIt(c), "the crosshair is not on the " + c.name);
        }

        // A short click, once the crosshair is on the boar, throws the rune's bolt at it; the view follows the boar
        // until the bolt lands.
        private static bool Throw(Character boar, Func<bool> landed)
        {
            AimOn(boar);
            Play.Line("hold Mouse0"); AimAt(boar.GetCenterPoint()); Play.Line("release Mouse0");
            for (int i = 0; i < 40 && !landed(); i++) AimAt(boar.GetCenterPoint(), 1);
            return landed();
        }

        // Kenaz: the fireball burns the boar.
        [Fact]
        public void KenazFireballHurtsABoar()
        {
            Ready("RuneOfKenaz", "Kenaz");
            var boar = Boar(3f);
            try
            {
                float hp = boar.GetHealth();
                Assert.True(Throw(boar, () => boar == null || boar.GetHealth() < hp), "the boar kept its " + hp + " health");
            }
            finally { RuneTests.Restore(); if (boar != null) WorldTests.Remove(boar.gameObject); Level(); }
        }

        // Tiwaz: the weight bolt strikes the boar (the player reads "Ciężar."). A peaceful animal takes no seal
        // by the mod's own rule (only an aggressor is fair game), so the hit is what is shown.
        [Fact]
        public void TiwazBoltStrikesABoar()
        {
            Ready("RuneOfTiwaz", "Tiwaz");
            var boar = Boar(3f);
            int m = Play.Mark();
            try { Assert.True(Throw(boar, () => Play.Since(m).Any(l => l.Contains("Center: Ciężar."))), "the bolt did not strike the boar"); }
            finally { RuneTests.Restore(); if (boar != null) WorldTests.Remove(boar.gameObject); Level(); }
        }

        // Ehwaz: LMB held on a boar under the crosshair binds it. The player presses once the crosshair is on the
        // boar (it may have stepped aside): a press on no creature scares those near away instead.
        [Fact]
        public void EhwazBindsTheBoarUnderTheCrosshair()
        {
            Ready("RuneOfEhwaz", "Ehwaz");
            var boar = Boar(3f);
            try
            {
                AimOn(boar);
                Play.Line("hold Mouse0");
                for (int i = 0; i < 300 && boar.GetComponent("EhwazBond") == null; i++) AimAt(boar.GetCenterPoint(), 1);
                Play.Line("release Mouse0");
                Assert.NotNull(boar.GetComponent("EhwazBond"));
            }
            finally { RuneTests.Restore(); if (boar != null) WorldTests.Remove(boar.gameObject); Level(); }
        }

        // The ground d m in front of the player.
        private static Vector3 Ground(float d)
        {
            var at = WorldTests.InFront(d);
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            return at;
        }
        private static bool OnGround(Vector3 at, Vector3 spot, float above = 0f) => Mathf.Abs(at.y - above - ZoneSystem.instance.GetGroundHeight(at)) < 0.5f && Vector3.Distance(at - Vector3.up * above, spot) < 1.5f;
        private static List<UnityEngine.Object> Live(string type) => UnityEngine.Object.FindObjectsOfType(Type.GetType(type + ", MagiaRuniczna", true)).ToList();

        // The drawing pen follows the mouse (18 screen px a unit); it moves in short steps to the point.
        private static void PenTo(ref Vector2 pen, Vector2 to)
        {
            int n = Mathf.CeilToInt((to - pen).magnitude / 8f);
            var step = (to - pen) / n / 18f;
            for (int i = 0; i < n; i++) Play.Line(string.Format(System.Globalization.CultureInfo.InvariantCulture, "look {0} {1}", step.x, step.y));
            pen = to;
        }

        // The view pitched down, a pentagram drawn in one stroke with LeftAlt + LMB is laid (E) flat on the
        // ground; five ritual torches at its points count for the star ritual.
        [Fact]
        public void PentagramLaidFlatOnTheGroundCountsFiveTorches()
        {
            RuneTests.Ready("RuneOfHealing");
            var signs = Live("MagiaRuniczna.MagiaGlyphWorld");
            var torches = new List<GameObject>();
            try
            {
                var spot = Ground(4f);
                AimAt(spot);
                Vector2 pen = Vector2.zero;
                Func<int, Vector2> point = i => new Vector2(Mathf.Cos(Mathf.PI / 2f + i * Mathf.PI * 0.4f), Mathf.Sin(Mathf.PI / 2f + i * Mathf.PI * 0.4f)) * 150f;
                Play.Line("hold LeftAlt");
                PenTo(ref pen, point(0));
                Play.Line("hold Mouse0");
                foreach (int i in new[] { 2, 4, 1, 3, 0 }) PenTo(ref pen, point(i));
                Play.Line("release Mouse0");
                Play.Line("release LeftAlt");
                Play.Line("press E");
                var glyph = (Component)Live("MagiaRuniczna.MagiaGlyphWorld").Except(signs).Single();
                Assert.True(OnGround(glyph.transform.position, spot), "the pentagram lies at " + glyph.transform.position + ", the ground ahead at " + spot);
                Assert.True(Mathf.Abs(Vector3.Dot(glyph.transform.forward, Vector3.up)) > 0.9f, "the pentagram stands at " + glyph.transform.forward);
                var zdo = glyph.GetComponent<ZNetView>().GetZDO();
                foreach (var v in (Vector3[])Mod.Call("MagiaStarRitual", "Vertices", zdo))
                    torches.Add(WorldTests.Build("MagiaRuniczna_PochodniaRytualna", new Vector3(v.x, ZoneSystem.instance.GetGroundHeight(v), v.z)));
                Play.Frames(20);   // the ritual looks for torches twice a second
                Assert.Equal(5, ((IList)Mod.Call("MagiaStarRitual", "Torches", zdo)).Count);
            }
            finally
            {
                RuneTests.Restore(); Level();
                foreach (var t in torches) WorldTests.Remove(t);
                foreach (var g in Live("MagiaRuniczna.MagiaGlyphWorld").Except(signs)) WorldTests.Remove(((Component)g).gameObject);
            }
        }

        // Berkano: with the view on the ground ahead, E during the charge lays the healing circle there (its glyph
        // stands 1.15 m over the ground).
        [Fact]
        public void BerkanoCircleIsLaidOnTheGroundAhead()
        {
            RuneTests.Ready("RuneOfHealing");
            var zones = Live("RuneOfHealing.HealZone");
            try
            {
                var spot = Ground(5f);
                AimAt(spot);
                Play.Line("hold Mouse0"); Play.Frames(10); Play.Line("press E"); Play.Frames(150); Play.Line("release Mouse0");
                var zone = (Component)Live("RuneOfHealing.HealZone").Except(zones).Single();
                Assert.True(OnGround(zone.transform.position, spot, 1.15f), "the circle lies at " + zone.transform.position + ", the ground ahead at " + spot);
            }
            finally { RuneTests.Restore(); Level(); foreach (var z in Live("RuneOfHealing.HealZone").Except(zones)) WorldTests.Remove(((Component)z).gameObject); }
        }

        // Pertho: the wheel picks Respawn, and LMB held with the view on the ground ahead lays the respawn sign there.
        [Fact]
        public void PerthoLaysItsSignOnTheGround()
        {
            Ready("RuneOfPertho", "Pertho");
            var signs = Live("RuneOfPertho.PerthoSign");
            var mode = Type.GetType("RuneOfPertho.PerthoState, MagiaRuniczna", true).GetField("Mode", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            int was = (int)mode.GetValue(null);
            try
            {
                for (int i = 0; i < 3 && (int)mode.GetValue(null) != 1; i++) Play.Line("wheel -1");   // the wheel picks the Respawn row
                Assert.Equal(1, (int)mode.GetValue(null));
                var spot = Ground(4f);
                AimAt(spot);
                Play.Line("hold Mouse0");
                for (int i = 0; i < 600 && !Live("RuneOfPertho.PerthoSign").Except(signs).Any(); i++) Play.Frames(1);
                Play.Line("release Mouse0");
                var sign = (Component)Live("RuneOfPertho.PerthoSign").Except(signs).Single();
                Assert.True(OnGround(sign.transform.position, spot), "the sign stands at " + sign.transform.position + ", the ground ahead at " + spot);
            }
            finally { Play.Line("release Mouse0"); mode.SetValue(null, was); RuneTests.Restore(); Level(); foreach (var g in Live("RuneOfPertho.PerthoSign").Except(signs)) WorldTests.Remove(((Component)g).gameObject); }
        }

        // Fehu: LMB held on a smelter under the crosshair sends the stream to it. On an idle one it only tells the smelter is
        // idle; loaded by E on its switches (CopperOre, two Coal), the stream makes it work twice as fast as the game's time,
        // and Q held on it (the forced work) four times.
        [Fact]
        public void FehuStreamReachesTheSmelterUnderTheCrosshair()
        {
            var inv = Play.Me.GetInventory();
            int ores = inv.CountItems(VanillaTests.Token("CopperOre")), coals = inv.CountItems(VanillaTests.Token("Coal"));
            var smelters = UnityEngine.Object.FindObjectsOfType<Smelter>().ToList();
            Ready("RuneOfFehu", "Fehu");
            VanillaTests.Cheat("spawn smelter");
            var furnace = UnityEngine.Object.FindObjectsOfType<Smelter>().Except(smelters).Single();
            List<string> Hints() => ((IDictionary)Mod.Get("MagiaHintHud", "s_entries")).Values.Cast<object>().Select(e => (string)Mod.Get(e, "Text")).ToList();
            float Bake() => (float)Mod.Call(furnace, "GetBakeTimer");
            // the bake timer's run, and the game's time, while the key is held on the smelter
            float[] Held(string key)
            {
                AimAt(furnace.transform.position + Vector3.up);
                float bake = Bake(), time = Time.time;
                Play.Line("hold " + key); Play.Frames(120);
                float[] run = { Bake() - bake, Time.time - time };
                Play.Line("release " + key); Play.Frames(30);
                return run;
            }
            try
            {
                AimAt(furnace.transform.position + Vector3.up);
                Play.Line("hold Mouse0"); Play.Frames(10);
                var hints = Hints();
                Play.Line("release Mouse0");
                Assert.True(hints.Any(h => h.Contains("Piec teraz nie pracuje")), "hints: " + string.Join(" | ", hints));
                inv.AddItem("CopperOre", 1, 1, 0, 0L, ""); inv.AddItem("Coal", 2, 1, 0, 0L, "");
                VanillaTests.UseSwitch(furnace, "add_ore"); VanillaTests.UseSwitch(furnace, "add_fuel"); VanillaTests.UseSwitch(furnace, "add_fuel");
                Assert.True(furnace.IsActive());
                var run = Held("Mouse0");
                Assert.True(run[0] > 1.6f * run[1], "the stream: the timer ran " + run[0] + " s in " + run[1] + " s; hints: " + string.Join(" | ", Hints()));
                run = Held("Q");
                Assert.True(run[0] > 3f * run[1], "Q: the timer ran " + run[0] + " s in " + run[1] + " s; hints: " + string.Join(" | ", Hints()));
            }
            finally
            {
                Play.Line("release Mouse0"); Play.Line("release Q"); RuneTests.Restore(); Level(); WorldTests.Remove(furnace.gameObject);
                VanillaTests.Restock(inv, "CopperOre", ores); VanillaTests.Restock(inv, "Coal", coals);
            }
        }

        private static object Cloud() => Type.GetType("RuneOfRaidho.RaidhoCloudFlight, MagiaRuniczna", true).GetField("Local", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);

        // Raidho: LMB held raises the cloud under the feet; W then carries the player forward on it.
        [Fact]
        public void RaidhoCloudCarriesThePlayerForwardOnW()
        {
            Ready("RuneOfRaidho", "Raidho");
            var p = Play.Me;
            var home = p.transform.position;
            try
            {
                Play.Line("hold Mouse0");
                for (int i = 0; i < 200 && Cloud() == null; i++) Play.Frames(1);
                Play.Line("release Mouse0");
                Assert.NotNull(Cloud());
                var from = p.transform.position; var fwd = p.transform.forward;
                Play.Line("hold W"); Play.Frames(60); Play.Line("release W");
                Assert.True(Vector3.Dot(p.transform.position - from, fwd) > 2f, "the cloud stayed at " + from + " -> " + p.transform.position);
            }
            finally
            {
                var cloud = Cloud();
                if (cloud != null) Mod.Call(cloud, "Release");
                RuneTests.Restore(); Play.Frames(30); p.transform.position = home; Play.Frames(2);
            }
        }
    }
}

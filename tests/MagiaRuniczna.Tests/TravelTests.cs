// Travel jobs through the loader: the trails on the large map, the Bifrost.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class TravelTests
    {
        private static void MouseAt(float x, float y) => Play.Line(string.Format(CultureInfo.InvariantCulture, "mouse {0} {1}", x, y));
        private static int Trails => ((ICollection)Mod.Get(Mod.Get(Mod.Get("MagiaTrailNet", "Store"), "All"), "Keys")).Count;

        // On the large map the "Szlaki" button opens the trails editor; a drag of the left button
        // draws a trail, Ctrl+Z takes it back. A loop back to its start closes an area, and a
        // click inside an earlier area selects that one.
        [Fact]
        public void TrailsEditorOpensFromTheLargeMapAndDrawsATrail()
        {
            Play.Line("press M");
            try
            {
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
                float sw = Screen.width, sh = Screen.height, sc = (float)Mod.Call("GamePanelSkin", "Scale", sw, sh);
                var btn = (Rect)Mod.Call("MagiaTrailEditor", "ButtonRect", sw, sc);
                MouseAt(btn.center.x, sh - btn.center.y);   // IMGUI counts y from the top
                Play.Line("press Mouse0");
                Assert.True((bool)Mod.Get("MagiaTrailEditor", "Open"), "the Szlaki button did not open the editor");

                int before = Trails;
                MouseAt(sw * 0.4f, sh * 0.5f);
                Play.Line("hold Mouse0");
                for (int i = 1; i <= 10; i++) { MouseAt(sw * 0.4f + i * 15f, sh * 0.5f + i * 5f); Play.Frames(1); }
                Play.Line("release Mouse0");
                Play.Frames(2);
                Assert.Equal(before + 1, Trails);
                Play.Line("hold LeftControl");
                Play.Line("press Z");
                Play.Line("release LeftControl");
                Play.Frames(2);
                Assert.Equal(before, Trails);

                object Square(float x0, float y0)
                {
                    MouseAt(x0, y0);
                    Play.Line("hold Mouse0");
                    for (int i = 1; i <= 48; i++)
                    {
                        int side = (i - 1) / 12, step = (i - 1) % 12 + 1;
                        float dx = side == 0 ? step * 10f : side == 1 ? 120f : side == 2 ? 120f - step * 10f : 0f;
                        float dy = side == 0 ? 0f : side == 1 ? step * 10f : side == 2 ? 120f : 120f - step * 10f;
                        MouseAt(x0 + dx, y0 + dy); Play.Frames(1);
                    }
                    Play.Line("release Mouse0");
                    Play.Frames(2);
                    return Mod.Get("MagiaTrailEditor", "s_area");
                }
                var first = Square(sw * 0.2f, sh * 0.3f);
                var second = Square(sw * 0.45f, sh * 0.3f);
                Assert.Equal(before + 2, Trails);
                Assert.NotEqual(first, second);
                MouseAt(sw * 0.2f + 60f, sh * 0.3f + 60f);
                Play.Line("press Mouse0");
                Play.Frames(2);
                Assert.Equal(before + 2, Trails);
                Assert.Equal(first, Mod.Get("MagiaTrailEditor", "s_area"));
                Play.Line("hold LeftControl");
                Play.Line("press Z");
                Play.Line("press Z");
                Play.Line("release LeftControl");
                Play.Frames(2);
                Assert.Equal(before, Trails);
            }
            finally
            {
                if (Minimap.instance.m_mode == Minimap.MapMode.Large) Play.Line("press M");
            }
        }

        // Clicks the IMGUI button whose label a player reads on the screen.
        private static void Click(string label) { Play.Frames(1); Play.Click(label); Play.Frames(2); }

        // Walks up to a piece and faces it.
        private static void Face(GameObject go, Vector3 from)
        {
            var p = Play.Me;
            p.transform.position = from;
            Vector3 to = go.transform.position - from; to.y = 0f;
            p.transform.rotation = Quaternion.LookRotation(to);
            Play.Frames(2);
        }

        // Raidho's portals: E held places one (its name panel, "Zatwierdź"), and another after a walk; a short E
        // in the second lists the first with its "Przejdź", whose click charges the crossing from the flow, as
        // much as the list says (the game's eitr untouched), and takes the player to the first.
        [Fact]
        public void RaidhoPortalListTakesThePlayerToTheOtherPortal()
        {
            AimTests.Ready("RuneOfRaidho", "Raidho");
            var p = Play.Me;
            Vector3 home = p.transform.position; Quaternion turn = p.transform.rotation;
            string Place()
            {
                Play.Line("hold E"); Play.Frames(25); Play.Line("release E");
                var shown = GUI.Shown.Select(s => s.Value).ToList();
                int at = shown.IndexOf("Nazwa portalu:");
                Assert.True(at >= 0 && at + 1 < shown.Count, "no name panel; shown: " + string.Join(" | ", shown));
                Click("Zatwierdź");
                return shown[at + 1];
            }
            using var guard = Play.Guard();   // the admin's god mode: a wild creature that comes while the crossing charges, or in its 60 s load after, doesn't kill the player
            try
            {
                string first = Place();
                Play.Line("hold W"); Play.Frames(90); Play.Line("release W");
                Assert.True(Vector3.Distance(p.transform.position, home) > 10f, "the player stayed at " + p.transform.position);
                Place();
                Play.Line("press E");
                for (int i = 0; i < 120 && !MagiaRuniczna.MagiaPortalPanel.IsOpen; i++) Play.Frames(1);
                Play.Frames(1);
                string all = string.Join(" | ", GUI.Shown.Select(s => s.Value));
                var row = GUI.Shown.Where(s => s.Value.StartsWith(first + " ")).Select(s => s.Key).ToList();
                var cost = System.Text.RegularExpressions.Regex.Match(all, @"każde przejście kosztuje (\d+) Y");
                Assert.True(row.Count == 1 && cost.Success, "the list does not show " + first + " and the cost; shown: " + all);
                var charge = Mod.Get(UnityEngine.Object.FindObjectsOfType(Type.GetType("RuneOfRaidho.RuneCaster, MagiaRuniczna", true)).Single(), "_flowTravel");
                float eitr = p.GetEitr(), paid = 0f;
                Play.ClickAt(GUI.Shown.Where(s => s.Value == "Przejdź").OrderBy(s => Mathf.Abs(s.Key.center.y - row[0].center.y)).First().Key);
                for (int i = 0; i < 3000 && Vector3.Distance(p.transform.position, home) > 3f; i++) { Play.Frames(1); paid = Math.Max(paid, (float)Mod.Get(charge, "Collected")); }
                Assert.True(Vector3.Distance(p.transform.position, home) < 3f, "the player stayed at " + p.transform.position);
                // the flow collected for the crossing (its last frame's share is taken as it fires)
                Assert.True(Math.Abs(paid - float.Parse(cost.Groups[1].Value)) < 1f, "paid " + paid + " Y, the list says " + cost.Value);
                Assert.Equal(eitr, p.GetEitr());
            }
            finally
            {
                MagiaRuniczna.MagiaPortalPanel.Close();
                Play.Line("press Delete");   // takes down the player's portals
                RuneTests.Restore();
                p.transform.position = home; p.transform.rotation = turn;
                Host.Loader.RunFrames(61, 1f);   // the crossing's 60 s load on the flow ends
            }
        }

        // A Bifrost ring with its pedestal built beside it (the pedestal links itself to the ring), a
        // Rune Heart put in each pedestal and Essence poured into the first one from the pedestal's
        // panel (E); "Mapa celu", hold the left button on the far ring, and stepping into the ring's
        // centre takes the player across to the far ring.
        [Fact]
        public void BifrostRingLinkedToItsPedestalTakesThePlayerAcross()
        {
            var p = Play.Me; var inv = p.GetInventory();
            Vector3 home = p.transform.position; Quaternion turn = p.transform.rotation;
            var built = new List<ZDO>();   // the pieces go out of the world and back in as the player travels
            Vector3 f = WorldTests.InFront(1f) - home;
            string[] tokens = { "$item_magiaruniczna_serce", "$item_magiaruniczna_esencja" };
            int[] had = tokens.Select(t => inv.CountItems(t)).ToArray();
            inv.AddItem("MagiaRuniczna_RuniczneSerce", 2, 1, 0, 0L, "");
            inv.AddItem("MagiaRuniczna_Esencja", 10, 1, 0, 0L, "");
            using var guard = Play.Guard();   // the admin's god mode over the link's and the passage's seconds, here and at the far ring
            try
            {
                Vector3 far = home + new Vector3(400f, 0f, 0f), a = home + f * 6f, b = far + f * 6f;
                foreach (var at in new[] { far, home })   // each site: stand, build the ring and its pedestal, put a heart in
                {
                    p.transform.position = at;
                    built.Add(WorldTests.Build("MagiaRuniczna_Bifrost", at + f * 6f).GetComponent<ZNetView>().GetZDO());
                    var pedestal = WorldTests.Build("MagiaRuniczna_BifrostPiedestal", at + f * 2f);
                    built.Add(pedestal.GetComponent<ZNetView>().GetZDO());
                    Play.Frames(5);
                    Face(pedestal, at);
                    Play.Line("press E");
                    Click("Włóż serce");
                    Play.Frames(5);
                }
                Click("Wszystko");
                Click("Mapa celu");
                Play.Frames(5);
                Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
                // The far ring's spot on the large map (its texture is centred on the world's origin).
                var img = Minimap.instance.m_mapImageLarge; var rt = img.rectTransform; Rect r = rt.rect, uv = img.uvRect;
                float tex = Minimap.instance.m_textureSize, px = Minimap.instance.m_pixelSize;
                float fx = ((b.x / px + tex / 2f) / tex - uv.xMin) / uv.width, fy = ((b.z / px + tex / 2f) / tex - uv.yMin) / uv.height;
                Vector3 onScreen = rt.TransformPoint(new Vector3(r.xMin + fx * r.width, r.yMin + fy * r.height, 0f));
                MouseAt(onScreen.x, onScreen.y);
                Play.Line("hold Mouse0");
                Play.Frames(60);
                Play.Line("release Mouse0");
                Play.Frames(30);
                // Into the ring: the passage binds; out and back in once it is open: across.
                p.transform.position = a; Play.Frames(120);
                p.transform.position = a - f * 3f; Play.Frames(10);
                p.transform.position = a; Play.Frames(300);
                Vector3 got = p.transform.position;
                Assert.True(Vector3.Distance(new Vector3(got.x, 0f, got.z), new Vector3(b.x, 0f, b.z)) < 10f, "the player stayed at " + got);
            }
            finally
            {
                if (Minimap.instance.m_mode == Minimap.MapMode.Large) Play.Line("press Escape");
                foreach (long id in (List<long>)Mod.Call("MagiaBifrostWindows", "SnapshotIds"))   // the passage would stay open 100 s
                    Mod.Call("MagiaBifrostPiece", "CloseWindowRecord", id);
                foreach (var z in built) ZDOMan.instance.DestroyZDO(z);
                p.transform.position = home; p.transform.rotation = turn;
                for (int i = 0; i < tokens.Length; i++) if (inv.CountItems(tokens[i]) > had[i]) inv.RemoveItem(tokens[i], inv.CountItems(tokens[i]) - had[i]);
                Play.Frames(2);
            }
        }
    }
}

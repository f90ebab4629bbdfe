// Travel jobs through the loader: the trails on the large map.
using System;
using System.Collections;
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
        // draws a trail, Ctrl+Z takes it back.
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
            }
            finally
            {
                if (Minimap.instance.m_mode == Minimap.MapMode.Large) Play.Line("press M");
            }
        }
    }
}

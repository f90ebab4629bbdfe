// Hammer pieces and worn jewellery as a player uses them: the Runic Lamp, the Menhir, the ward stone and
// the jewellery panel.
using System;
using System.Globalization;
using System.Linq;
using MagiaRuniczna;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class PieceTests
    {
        // A short E on the Runic Lamp turns it from bright to dim: the mode is stored and its light is weaker.
        [Fact]
        public void RunicLampTapEDimsIt()
        {
            var go = WorldTests.Build("MR_Lampka", WorldTests.InFront(2.5f));
            try
            {
                var lamp = go.GetComponent<MagiaNightLampPiece>();
                var light = go.GetComponentInChildren<Light>(true);
                Play.Frames(2);
                Assert.Equal(0, lamp.Mode);
                float bright = light.intensity;
                Assert.Equal(go, Play.Me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(15);
                Assert.Equal(1, lamp.Mode);
                Assert.True(light.enabled && light.intensity < bright * 0.8f, "the light is not dimmer: " + light.intensity + " / " + bright);
            }
            finally { WorldTests.Remove(go); }
        }

        // A short E on the Menhir switches its aura from health to stamina.
        [Fact]
        public void MenhirShortESwitchesHealthToStamina()
        {
            var go = WorldTests.Build("MagiaRuniczna_MenhirRuniczny", WorldTests.InFront(2.5f));
            try
            {
                var m = go.GetComponent<MagiaMenhir>();
                Assert.Equal(0, (int)Mod.Get(m, "Mode"));
                Assert.Equal(go, Play.Me.GetHoverObject());
                Play.Line("press E");
                Play.Frames(3);
                Assert.Equal(1, (int)Mod.Get(m, "Mode"));
            }
            finally { WorldTests.Remove(go); }
        }
    }
}

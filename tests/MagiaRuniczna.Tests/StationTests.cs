// The Rune Circle station, as a player uses it: the piece stands near them, E on it opens its panel, and
// the panel's buttons are clicked with the mouse.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class StationTests
    {
        private const System.Reflection.BindingFlags All = (System.Reflection.BindingFlags)(-1);
        private static bool PanelOpen => (bool)Type.GetType("MagiaRuniczna.MagiaRuneStationPanel, MagiaRuniczna", true).GetProperty("IsOpen", All).GetValue(null);

        [Fact]
        public void EOnTheRuneCircleOpensItsPanel()
        {
            var p = Play.Me;
            var st = ZNetScene.instance.GetPrefab("MagiaRuniczna_KragRuniczny");
            Assert.NotNull(st);
            var go = UnityEngine.Object.Instantiate(st, p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            try
            {
                Play.Frames(3);
                Assert.Equal(go, p.GetHoverObject() == null ? null : p.GetHoverObject().GetComponentInParent<MagiaRuneStationPiece>()?.gameObject);
                Play.Line("press E");
                Play.Frames(2);
                Assert.True(PanelOpen);
            }
            finally
            {
                Play.Line("press Escape"); Play.Frames(2);
                ZNetScene.instance.Destroy(go); Play.Frames(2);
            }
            Assert.False(PanelOpen);
        }
    }
}

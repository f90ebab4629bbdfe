// Holding E on a piece, and sleeping in a bed, as a player does them: the lamp's panel, pouring flow into
// the Menhir, the Norn table, the runic door and hearth, and waking in the runic bed in the morning.
using System;
using MagiaRuniczna;
using UnityEngine;
using Xunit;

namespace MagiaRuniczna.Tests
{
    [Collection("game")]
    public class HoldTests
    {
        // E held for the frames given (1/30 s each), then let go.
        private static void HoldE(int frames)
        {
            Play.Line("hold E");
            Play.Frames(frames);
            Play.Line("release E");
            Play.Frames(20);
        }

        // A long E on the Runic Lamp opens its panel; a click on Zgaszona there puts the lamp out.
        [Fact]
        public void RunicLampLongEOpensThePanelWhoseClickPutsItOut()
        {
            var go = WorldTests.Build("MR_Lampka", WorldTests.InFront(2.5f));
            try
            {
                var lamp = go.GetComponent<MagiaNightLampPiece>();
                Assert.Equal(go, Play.Me.GetHoverObject());
                HoldE(30);
                Assert.True((bool)Mod.Get("MagiaNightLampPanel", "IsOpen"), "a long E did not open the lamp's panel");
                Assert.Equal(0, lamp.Mode);   // a hold is no tap
                Play.Click("Zgaszona");
                Play.Frames(2);
                Assert.Equal(2, lamp.Mode);
                Assert.False(go.GetComponentInChildren<Light>(true).enabled);
            }
            finally { Mod.Call("MagiaNightLampPanel", "Close"); WorldTests.Remove(go); }
        }

        // E held on the Menhir pours flow into its pool, no faster than the player's flow rate; its health
        // aura then heals a hurt player from that pool.
        [Fact]
        public void MenhirHeldEFillsThePoolByTheFlowRateAndItsAuraHeals()
        {
            var go = WorldTests.Build("MagiaRuniczna_MenhirRuniczny", WorldTests.InFront(2.5f));
            var me = Play.Me;
            try
            {
                var m = go.GetComponent<MagiaMenhir>();
                float rate = (float)Mod.Get("MagiaEnergy", "FlowYMine");
                Assert.Equal(go, me.GetHoverObject());
                HoldE(90);   // 3 s, of which 0.6 s before pouring starts
                float pool = (float)Mod.Get(m, "Pool");
                Assert.True(pool >= rate * 1.5f && pool <= rate * 3.1f, "pool " + pool + " after 3 s at " + rate + " Y/s");
                float max = me.GetMaxHealth();
                me.SetHealth(max / 2f);
                Play.Frames(90);
                Assert.True(me.GetHealth() > max / 2f + 1f, "the aura did not heal: " + me.GetHealth());
                Assert.True((float)Mod.Get(m, "Pool") < pool, "the heal was not paid from the pool");
            }
            finally { me.SetHealth(me.GetMaxHealth()); WorldTests.Remove(go); }
        }

        // E held on the Norn table pours flow into its preparation.
        [Fact]
        public void NornTableHeldEFillsItsPreparation()
        {
            var go = WorldTests.Build("MagiaRuniczna_StolNorn", WorldTests.InFront(2f));
            try
            {
                var table = go.GetComponent<MagiaNornTable>();
                Assert.Equal(0f, (float)Mod.Get(Mod.Get(table, "State"), "Prep"));
                HoldE(60);
                Assert.True((float)Mod.Get(Mod.Get(table, "State"), "Prep") > 0.5f, "held E poured nothing into the table");
                Assert.False((bool)Mod.Get("MagiaNornPanel", "IsOpen"));   // a hold is no tap
            }
            finally { WorldTests.Remove(go); }
        }

        // A piece whose tap is refused while it holds no flow: the tap leaves it off, E held pours flow in, and then
        // the tap switches it on (the door's barrier wanted on, then live; the hearth lit).
        private static void TapThenHeldEThenTap(string prefab, string use, string wanted, string on)
        {
            var go = WorldTests.Build(prefab, WorldTests.InFront(2.5f));
            try
            {
                var piece = go.GetComponent(use);
                Play.Line("press E");
                Play.Frames(20);
                Assert.False((bool)Mod.Get(piece, wanted), "the tap switched an empty " + prefab + " on");
                HoldE(60);
                Assert.True((float)Mod.Get(piece, "Flow") > 0.5f, "held E poured no flow into " + prefab);
                Play.Line("press E");
                Play.Frames(20);
                Assert.True((bool)Mod.Get(piece, on), "the tap did not switch " + prefab + " on");
            }
            finally { WorldTests.Remove(go); }
        }

        [Fact]
        public void RunicDoorHeldEChargesItThenTheTapSwitchesTheBarrierOn() => TapThenHeldEThenTap("MagiaRuniczna_DrzwiRuniczne", "MagiaDrzwi4156Gate", "WantOn", "BarrierLive");

        [Fact]
        public void RunicHearthHeldEFeedsItThenTheTapLightsIt() => TapThenHeldEThenTap("MagiaRuniczna_PaleniskoRuniczne", "MagiaPalenisko4156Use", "Lit", "Lit");

        // The runic bed (a placeholder model) by a fire, in the last hours of a night already lived (the clock goes
        // back after): the first E makes it mine (my spawn point), the second lays me to sleep; as everyone sleeps
        // the time skips to dawn and I wake, and waking in it gives +1 Y/s of flow for 5 minutes.
        [Fact]
        public void WakingInTheRunicBedGivesItsFlowBonus()
        {
            var sen = typeof(MagiaStudnia963Piece).Assembly.GetType("MagiaRuniczna.MagiaLozko4156Sen", true);
            var fire = WorldTests.Build("fire_pit", WorldTests.InFront(4.5f));
            var bed = WorldTests.Build("MagiaRuniczna_LozkoRuniczne", WorldTests.InFront(2.5f));
            var me = Play.Me;
            var at = me.transform.position; var rot = me.transform.rotation;
            double now = ZNet.instance.GetTimeSeconds(), len = EnvMan.instance.m_dayLengthSec;
            double dawn = (Math.Floor(now / len - 0.25) + 0.25) * len;
            try
            {
                Assert.True(bed.transform.Find("MR4156_Model") != null, "the bed has no model");
                Assert.Equal(0f, (float)Mod.Call("MagiaLozko4156Sen", "Bonus"));
                ZNet.instance.SetNetTime(dawn - 180.0);
                Assert.Equal(bed, me.GetHoverObject());
                Play.Line("press E");
                Assert.True(bed.GetComponent<Bed>().IsMine(), "E did not make the bed mine");
                Play.Line("press E");
                Assert.True(me.IsSleeping(), "the bed did not lay me to sleep");
                for (int i = 0; i < 60 && me.IsSleeping(); i++) Play.Frames(1);   // 3 minutes of night in 2 s at most
                Assert.False(me.IsSleeping(), "I did not wake");
                double woke = ZNet.instance.GetTimeSeconds();
                Assert.True(woke >= dawn && woke < dawn + 10.0, "woke at " + EnvMan.instance.GetDayFraction() + " of the day");
                Assert.Equal(1f, (float)Mod.Call("MagiaLozko4156Sen", "Bonus"));
            }
            finally
            {
                if (me.IsSleeping()) me.SetSleeping(false);
                me.AttachStop(); me.transform.position = at; me.transform.rotation = rot;
                ZNet.instance.SetNetTime(now);
                WorldTests.Remove(bed); WorldTests.Remove(fire);
                sen.GetField("s_until", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, -1f);
            }
        }
    }
}

/*
 * Runs a set of boolean smoke checks over the mod's static rule helpers, BepInEx config entries
 * and reflected members of MagiaEnergy. Each method returns true only when every expected value
 * matches. Most checks pass fixed inputs to a rule helper and compare exact float results. They
 * then confirm that config entries exist with the expected key and default. The checks read shared
 * static state such as MagiaEnergy.Burden. The two checks that may call Hold or Adopt snapshot
 * that value first, then compare it afterwards.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
  internal static partial class MagiaSmokeTest
  {
    private sealed partial class RuleChecks
    {
      /// <summary>
      /// Passes only when all of these hold: the teardown self-test succeeds, NoRefund is false,
      /// the main entry defaults to off and the start entry defaults to on. Under those defaults,
      /// MagiaEnergyTeardown.Give(300) must return the full 300, while TeardownRules.Give(300,
      /// true) must return 0.
      /// </summary>
      internal bool TeardownDefaultOk()
      {
        // DefaultValue is typed object, so each cast unboxes it. Each null test comes before its
        // cast, so a missing entry short-circuits to false instead of throwing.
        return TeardownRules.SelfTest(out _) && !MagiaEnergyTeardown.NoRefund &&
               MagiaEnergyTeardown.Cfg != null && !(bool)MagiaEnergyTeardown.Cfg.DefaultValue &&
               MagiaEnergyTeardown.StartCfg != null && (bool)MagiaEnergyTeardown.StartCfg.DefaultValue &&
               MagiaEnergyTeardown.Give(300f) == 300f && TeardownRules.Give(300f, true) == 0f;
      }

      /// <summary>
      /// The immediately invoked Func only scopes the out variable. The check requires the relay's
      /// live On flag to equal its config Value, and that config to default to false. Both
      /// PillarDrawRules calls expect the second argument back: Grant(15, 10) gives 10 and Take(3,
      /// 1) gives 1.
      /// </summary>
      internal bool smokeTestConstantWired()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          return PillarDrawRules.SelfTest(out why) &&
              MagiaTxRelay.Cfg != null &&
              MagiaTxRelay.On == MagiaTxRelay.Cfg.Value &&
              !(bool)MagiaTxRelay.Cfg.DefaultValue &&
              PillarDrawRules.Grant(15f, 10f) == 10f &&
              PillarDrawRules.Take(3f, 1f) == 1f;
        })();
      }

      /// <summary>
      /// With the threshold feature off, Ready must allow Raidho at zero energy, and Level for
      /// Sowilo must return 1 even with 99 energy. The table must still report 30 for Sowilo, agree
      /// with SaturationRules.ThresholdLevel at exactly that threshold, and have no entry for
      /// Raidho.
      /// </summary>
      internal bool ThresholdDefaultOk()
      {
        string why;
        return ThresholdTable.SelfTest(out why) &&
            !MagiaEnergyThreshold.On &&
            MagiaEnergyThreshold.Ready("Raidho", 0f) &&
            MagiaEnergyThreshold.Level("Sowilo", 99f, 1, 4) == 1 &&
            ThresholdTable.Threshold("Sowilo") == 30f &&
            ThresholdTable.LevelFor("Sowilo", 30f, 1, 4) == SaturationRules.ThresholdLevel(30f, 30f, 1, 4) &&
            !ThresholdTable.Defined("Raidho");
      }

      /// <summary>
      /// NormalizeScope must return 5 and 6 unchanged and report no clamping. With the level
      /// feature off, MagiaEnergyLevel.Clamp(2, 4) keeps 2 and Unlock returns its first argument.
      /// VirtualLevelRules.Clamp with its flag set raises 2 to 4, while Unlock(0, 4, true) stays 0.
      /// </summary>
      internal bool VirtualLevelDefaultOk()
      {
        string why;
        bool clamped;
        return VirtualLevelRules.SelfTest(out why) &&
            MagiaEnergyRules.NormalizeScope(5, out clamped) == 5 && !clamped &&
            MagiaEnergyRules.NormalizeScope(6, out clamped) == 6 && !clamped &&
            !MagiaEnergyLevel.On &&
            MagiaEnergyLevel.Clamp(2, 4) == 2 &&
            MagiaEnergyLevel.Unlock(0, 4) == 0 &&
            MagiaEnergyLevel.Unlock(3, 4) == 3 &&
            VirtualLevelRules.Clamp(2, 4, true) == 4 &&
            VirtualLevelRules.Unlock(0, 4, true) == 0;
      }

      internal bool EhwazHoldOk()
      {
        string why;
        // Snapshot taken before Hold may run, so the final line can tell whether a refused hold
        // still changed the burden.
        float burden = MagiaEnergy.Burden;
        bool off = !MagiaEnergyEhwaz.On;
        // Because && short-circuits, Hold runs only when the feature is off. With id 123456 and
        // amount 8, it must refuse.
        bool held = off && MagiaEnergyEhwaz.Hold(123456, 8f);
        // Releases the probe id whenever Hold was attempted, whatever it returned.
        if (off)
        {
          MagiaEnergyEhwaz.Release(123456);
        }
        if (!EhwazTakeRules.SelfTest(out why))
        {
          return false;
        }
        // When the feature is on, burden tracking must be on as well.
        if (MagiaEnergyEhwaz.On && !MagiaEnergy.BurdenOn)
        {
          return false;
        }
        if (MagiaEnergyEhwaz.Cfg == null || !(bool)MagiaEnergyEhwaz.Cfg.DefaultValue)
        {
          return false;
        }
        // && binds tighter than ||, so with the feature on this returns true. With it off, three
        // things must hold: Shown(8) passes 8 through, Hold refused, and Burden equals the
        // snapshot.
        return !off || MagiaEnergyEhwaz.Shown(8f) == 8f && !held && MagiaEnergy.Burden == burden;
      }

      /// <summary>
      /// The golem price and its config default must both be 400. CanCast must switch exactly at
      /// that price: 399 fails and 400 passes. KeyOk receives the feature flag, the saturation flag
      /// and the entry.
      /// </summary>
      internal bool GolemPriceOk()
      {
        string why;
        return GolemSatRules.SelfTest(out why) &&
            MagiaSmokeTest.KeyOk(MagiaEnergyGolem.On, MagiaEnergy.SatOn, MagiaEnergyGolem.Cfg) &&
            MagiaEnergyGolem.Price == 400f &&
            MagiaEnergyGolem.Cfg != null && (bool)MagiaEnergyGolem.Cfg.DefaultValue &&
            MagiaEnergyGolem.PriceCfg != null && (float)MagiaEnergyGolem.PriceCfg.DefaultValue == 400f &&
            !MagiaEnergyGolem.CanCast(399f) &&
            MagiaEnergyGolem.CanCast(400f);
      }

      internal bool SummonsAdoptOk()
      {
        string why;
        // Snapshot for the unchanged-burden test. It must come before Adopt is attempted.
        float burden = MagiaEnergy.Burden;
        bool off = !MagiaEnergySummons.On;
        // Adopt is attempted only while the feature is off, with a default ZDOID, 1L, 130 and the
        // two key names. It must refuse.
        bool adopted = off && MagiaEnergySummons.Adopt(default(ZDOID), 1L, 130f, "ra_minion", "ra_expire_ms", 0L, null, -1f);
        if (!MagiaEnergySummonRules.SelfTest(out why) ||
            !MagiaSmokeTest.KeyOk(MagiaEnergySummons.On, MagiaEnergy.BurdenOn, MagiaEnergySummons.Cfg))
        {
          return false;
        }
        // Applies only when the feature is off. Shown(130) must return 130, Adopt must have
        // refused, and Burden must equal the snapshot.
        if (off && !(MagiaEnergySummons.Shown(130f) == 130f && !adopted && MagiaEnergy.Burden == burden))
        {
          return false;
        }
        // The multiplier default of 0.01 is compared exactly, after unboxing it as a float.
        return MagiaEnergySummons.Cfg != null && (bool)MagiaEnergySummons.Cfg.DefaultValue &&
            MagiaEnergySummons.MultCfg != null &&
            (float)MagiaEnergySummons.MultCfg.DefaultValue == 0.01f;
      }

      /// <summary>
      /// Records times 1 and 1.3 in a 64-slot buffer with a window of 10. Each Push returns the new
      /// count, which is passed into the next call. At 1.3 both entries count. At 11.1 the entry at
      /// 1 is 10.1 old and drops out, while the one at 1.3 is 9.8 old and stays, giving 1.
      /// ShouldLog must fire from -999 with 2 events. It must not fire at 2 when the last log was
      /// at 1.3, nor for a single event.
      /// </summary>
      internal bool ChargeBurstOk()
      {
        float[] times = new float[64];
        int count = ChargeBurstRules.Push(times, 0, 1f, 10f);
        count = ChargeBurstRules.Push(times, count, 1.3f, 10f);
        return count == 2 &&
            ChargeBurstRules.CountInWindow(times, count, 1.3f, 10f) == 2 &&
            ChargeBurstRules.CountInWindow(times, count, 11.1f, 10f) == 1 &&
            ChargeBurstRules.ShouldLog(-999f, 1.3f, 2) &&
            !ChargeBurstRules.ShouldLog(1.3f, 2f, 2) &&
            !ChargeBurstRules.ShouldLog(-999f, 1f, 1);
      }

      internal bool SaturationDefaultOk()
      {
        string why;
        // With saturation off, SatPower, SatCost and SatVisual with a first argument of 0 must
        // return their input unchanged (77, 77, 500). With it on, only the self-test decides.
        return SaturationRules.SelfTest(out why) &&
            (MagiaEnergy.SatOn ||
             MagiaEnergy.SatPower(0, 77f) == 77f &&
             MagiaEnergy.SatCost(0, 77f) == 77f &&
             MagiaEnergy.SatVisual(0, 500f) == 500f);
      }

      internal bool smokeTestMeditationFlowBlock()
      {
        // Besides the meditation routine succeeding, MedOn must afterwards be false and MedLevel
        // exactly 0.
        return MagiaEnergyFlowRules.SmokeMeditation() &&
          !MagiaEnergy.MedOn &&
          MagiaEnergy.MedLevel == (float)0;
      }

      internal bool smokeTestFlowGrantLedger()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          // With flow off, the free pool must read 0. Grants of 5 under the Kenaz and Thurisaz
          // keys must both return 0.
          return MagiaEnergyFlowRules.SelfTest(out why) &&
              (MagiaEnergy.FlowOn ||
               MagiaEnergy.FlowFree == (float)0 &&
               MagiaEnergy.FlowGrant("wlew:Kenaz", 5f) == (float)0 &&
               MagiaEnergy.FlowGrant("wlew:Thurisaz", 5f) == (float)0);
        })();
      }

      internal bool PerthoSignalOk()
      {
        return new System.Func<bool>(() =>
        {
          // AutoBind passes for the base flags with both distances at 700. It fails if the fifth
          // flag is set, the first distance drops to 600, or the first flag is cleared.
          bool flag1 = MagiaPerthoSpawnRules.AutoBind(true, true, false, false, false, false, 700.0f, 700.0f) && !MagiaPerthoSpawnRules.AutoBind(true, true, false, false, true, false, 700.0f, 700.0f) && !MagiaPerthoSpawnRules.AutoBind(true, true, false, false, false, false, 600.0f, 700.0f) && !MagiaPerthoSpawnRules.AutoBind(false, true, false, false, false, false, 700.0f, 700.0f);
          // With the first flag off, AreaOk needs 3 (2 fails) and fails when the second flag is
          // off. With the first flag on, it passes even at 0.
          bool flag2 = MagiaPerthoSpawnRules.AreaOk(false, true, true, 3.0f) && !MagiaPerthoSpawnRules.AreaOk(false, true, true, 2.0f) && !MagiaPerthoSpawnRules.AreaOk(false, false, true, 9.0f) && MagiaPerthoSpawnRules.AreaOk(true, false, false, 0.0f);
          // GlowOn needs both of its flags set.
          bool flag3 = MagiaPerthoSpawnRules.GlowOn(true, true, 700.0f, 700.0f) && !MagiaPerthoSpawnRules.GlowOn(true, false, 700.0f, 700.0f) && !MagiaPerthoSpawnRules.GlowOn(false, true, 700.0f, 700.0f);
          // Casting to object forces a reference null test. Both the signal entry and the auto
          // entry must default to true.
          bool flag4 = (object)RuneOfPertho.PerthoSygnal.Cfg != null && (object)RuneOfPertho.PerthoSygnal.AutoCfg != null && (bool)RuneOfPertho.PerthoSygnal.Cfg.DefaultValue && (bool)RuneOfPertho.PerthoSygnal.AutoCfg.DefaultValue;

          return flag1 && flag2 && flag3 && flag4;
        })();
      }

      internal bool KenazSaturationOk()
      {
        // With a second argument of 100, Strength maps 3 to 1, 1.5 to 2 and 6 to 0.5.
        // Strength(0.5, 900) must give 3, and Strength(3, 0) must give 0.5.
        bool flag1 = MagiaKenazSaturationRules.Strength(3f, 100f) == 1f && MagiaKenazSaturationRules.Strength(1.5f, 100f) == 2f && MagiaKenazSaturationRules.Strength(6f, 100f) == 0.5f && MagiaKenazSaturationRules.Strength(0.5f, 900f) == 3f && MagiaKenazSaturationRules.Strength(3f, 0f) == 0.5f;
        // With the feature off, StrengthIf and UpkeepIf return 1, Scale(34, 1) is 34, and
        // ResizeCost is 0.
        bool flag2 = MagiaKenazSaturationRules.StrengthIf(false, 1.5f, 100f) == 1f && MagiaKenazSaturationRules.UpkeepIf(false, 9f) == 1f && MagiaKenazSaturationRules.Scale(34f, 1f) == 34f && MagiaKenazSaturationRules.ResizeCost(false, 1.5f, 6f, 1f, 9f, 7f, 35f, 50f) == 0f;
        // The result with the feature on, going from 1.5 to 6, is bracketed between 36 and 36.5
        // rather than compared exactly.
        float resizeCost = MagiaKenazSaturationRules.ResizeCost(true, 1.5f, 6f, 1f, 9f, 7f, 35f, 50f);
        // Swapping the second and third arguments must cost 0.
        bool flag3 = resizeCost > 36f && resizeCost < 36.5f && MagiaKenazSaturationRules.ResizeCost(true, 6f, 1.5f, 1f, 9f, 7f, 35f, 50f) == 0f;
        // Upkeep(3) must be exactly 1. Upkeep(6) must lie strictly between 1 and 2.
        bool flag4 = MagiaKenazSaturationRules.Upkeep(3f) == 1f && MagiaKenazSaturationRules.Upkeep(6f) < 2f && MagiaKenazSaturationRules.Upkeep(6f) > 1f;
        // A null entry passes. Otherwise the key must match and the default must be off.
        bool flag5 = (object)RuneOfKenaz.RuneOfKenazPlugin.SaturationOn == null || RuneOfKenaz.RuneOfKenazPlugin.SaturationOn.Definition.Key == "KenazNasycenieSilaV1" && !(bool)RuneOfKenaz.RuneOfKenazPlugin.SaturationOn.DefaultValue;

        return flag1 && flag2 && flag3 && flag4 && flag5;
      }

      internal bool PerthoSpawnOk()
      {
        MagiaPerthoSpawnRules.Pick vanilla = MagiaPerthoSpawnRules.Pick.Vanilla;
        // The base case must pick AtSign: three gates on, 20 against 8, 12, and the last flag
        // true. Lowering 20 to 5 and 12 to 0 gives Wait. Clearing any of the first three flags
        // gives Vanilla. Clearing the last flag gives StaleSign.
        bool flag1 = MagiaPerthoSpawnRules.Decide(true, true, true, false, 20f, 8f, true, 12f, true) == MagiaPerthoSpawnRules.Pick.AtSign &&
            MagiaPerthoSpawnRules.Decide(true, true, true, false, 5f, 8f, true, 0f, true) == MagiaPerthoSpawnRules.Pick.Wait &&
            MagiaPerthoSpawnRules.Decide(false, true, true, false, 20f, 8f, true, 12f, true) == vanilla &&
            MagiaPerthoSpawnRules.Decide(true, false, true, false, 20f, 8f, true, 12f, true) == vanilla &&
            MagiaPerthoSpawnRules.Decide(true, true, false, false, 20f, 8f, true, 12f, true) == vanilla &&
            MagiaPerthoSpawnRules.Decide(true, true, true, false, 20f, 8f, true, 12f, false) == MagiaPerthoSpawnRules.Pick.StaleSign;
        float x;
        float y;
        float z;
        // -676.5, 50.25 and 299 are exactly representable binary floats, so == is meaningful after
        // the text round trip. A two-field string must be rejected.
        bool flag2 = MagiaPerthoSpawnRules.TryParsePos(MagiaPerthoSpawnRules.FormatPos(-676.5f, 50.25f, 299f), out x, out y, out z) &&
            x == -676.5f && y == 50.25f && z == 299f &&
            !MagiaPerthoSpawnRules.TryParsePos("1;2", out x, out y, out z);
        // Unlike the null-tolerant checks, this entry must exist, default to true, and the feature
        // must currently be on.
        bool flag3 = (object)RuneOfPertho.PerthoSpawn.Cfg != null &&
            RuneOfPertho.PerthoSpawn.Cfg.Definition.Key == "PerthoOdrodzenieV1" &&
            (bool)RuneOfPertho.PerthoSpawn.Cfg.DefaultValue &&
            RuneOfPertho.PerthoSpawn.On;
        // Harmony's AccessTools.Method returns null when Game has no method of that name. This
        // confirms FindSpawnPoint is still there.
        bool flag4 = (object)AccessTools.Method(typeof(Game), "FindSpawnPoint") != null;

        return flag1 && flag2 && flag3 && flag4;
      }

      internal bool FehuKenazTempoOk()
      {
        return new System.Func<bool>(() =>
        {
          // The tempo factor is 1 when only one of the two flags is set.
          bool flag1 = MagiaFehuKenazTempoRules.FactorFor(true, false) == 1.0f && MagiaFehuKenazTempoRules.FactorFor(false, true) == 1.0f;
          bool flag2 = (double)MagiaFehuKenazTempoRules.FactorFor(true, true) == 1.25;
          // Mult and Rate scale by the factor: 2 becomes 2.5 and 4 becomes 5 at 1.25, and factor 1
          // leaves both unchanged. Extra(2, 1) must be 1.
          bool flag3 = (double)MagiaFehuKenazTempoRules.Mult(2f, 1.25f) == 2.5 && (double)MagiaFehuKenazTempoRules.Rate(4f, 1.25f) == 5.0 && (double)MagiaFehuKenazTempoRules.Mult(2f, 1f) == 2.0 && (double)MagiaFehuKenazTempoRules.Rate(4f, 1f) == 4.0 && MagiaFehuKenazTempoRules.Extra(2f, 1f) == 1.0;
          // Reads the live Value, not DefaultValue, so turning the option off in config makes this
          // check fail.
          bool flag4 = (object)MagiaSynergy.FehuKenazTempoOn == null || MagiaSynergy.FehuKenazTempoOn.Value;

          return flag1 && flag2 && flag3 && flag4;
        })();
      }

      internal bool TxRefundOk()
      {
        return new System.Func<bool>(() =>
        {
          // TruncRefund(5, 10, x) must give 5 at 4, 2 at 8, and 0 at 10, infinity and NaN.
          // ToEitr(4, 0.5) is 2 and ToEitr(4, 0) is 0. DupAck(true) must be positive infinity and
          // DupAck(false) must be 0.
          bool flag1 = MagiaTxRefundRules.TruncRefund(5.0f, 10f, 4f) == 5.0f && MagiaTxRefundRules.TruncRefund(5.0f, 10f, 8f) == 2.0f && MagiaTxRefundRules.TruncRefund(5.0f, 10f, 10f) == 0.0f && MagiaTxRefundRules.TruncRefund(5f, 10f, float.PositiveInfinity) == 0.0f && MagiaTxRefundRules.TruncRefund(5f, 10f, float.NaN) == 0.0f && MagiaTxRefundRules.ToEitr(4f, 0.5f) == 2.0f && (double)MagiaTxRefundRules.ToEitr(4f, 0.0f) == 0.0 && float.IsPositiveInfinity(MagiaTxRefundRules.DupAck(true)) && MagiaTxRefundRules.DupAck(false) == 0.0f;
          // A sender with id 7 and one queued entry of 4 and 4. Poll must run before OnAck,
          // because it hands out the sequence number being acknowledged.
          TxSender txSender = new TxSender(7L);
          txSender.Add(4f, 4f);
          long dueSeqno;
          float outAmount;
          bool flag2 = txSender.Poll(0.0f, out dueSeqno, out outAmount);
          float refund;
          float remaining;
          // A negative acknowledgement must refund 4, report 4 remaining, and leave nothing
          // pending.
          bool flag3 = txSender.OnAck(dueSeqno, false, out refund, out remaining);
          bool flag4 = flag2 && flag3 && (double)refund == 4.0 && (double)remaining == 4.0 && !txSender.Pending;
          bool flag5 = true;
          // A null entry passes. Otherwise the key must match and the default must be true.
          bool flag6 = (object)MagiaTx.RefundCfg == null || MagiaTx.RefundCfg.Definition.Key == "TransakcjeKregowZwrotV1" && (bool)MagiaTx.RefundCfg.DefaultValue;

          return flag1 && flag4 && flag5 && flag6;
        })();
      }

      internal bool StationFallbackOk()
      {
        return new System.Func<bool>(() =>
        {
          MagiaStationRules.FallbackAct fallbackAct1 = MagiaStationRules.FallbackAct.Return;
          MagiaStationRules.FallbackAct fallbackAct2 = MagiaStationRules.FallbackAct.Skip;
          MagiaStationRules.FallbackAct fallbackAct3 = MagiaStationRules.FallbackAct.Wait;
          // The first flag false gives Return. Matching chars (p/p or c/c) give Skip. With
          // MinValue as the third char and the fourth flag true, 10 of 10 waits and 11 returns.
          // With that flag false, 19 waits and 20 returns. MinValue as the second char gives
          // Return.
          bool flag1 = MagiaStationRules.FallbackDecision(false, 'p', 'p', true, 10, 10) == fallbackAct1 && MagiaStationRules.FallbackDecision(true, 'p', 'p', true, 10, 10) == fallbackAct2 && MagiaStationRules.FallbackDecision(true, 'c', 'c', true, 10, 10) == fallbackAct2 && MagiaStationRules.FallbackDecision(true, 'p', char.MinValue, true, 10, 10) == fallbackAct3 && MagiaStationRules.FallbackDecision(true, 'p', char.MinValue, true, 11, 10) == fallbackAct1 && MagiaStationRules.FallbackDecision(true, 'p', char.MinValue, false, 19, 10) == fallbackAct3 && MagiaStationRules.FallbackDecision(true, 'p', char.MinValue, false, 20, 10) == fallbackAct1 && MagiaStationRules.FallbackDecision(true, char.MinValue, 't', true, 10, 10) == fallbackAct1;
          bool flag2 = true;
          bool flag3 = (object)MagiaTx.StationCheckCfg == null || MagiaTx.StationCheckCfg.Definition.Key == "StacjaZwrotSprawdzaWynikV1" && (bool)MagiaTx.StationCheckCfg.DefaultValue;

          return flag1 && flag2 && flag3;
        })();
      }

      internal bool StationAckOk()
      {
        return new System.Func<bool>(() =>
        {
          // Both AtOwner methods must return true only for false input. TakeRepeatAck must be
          // false only when both inputs are true. ReturnRepeatAck(true) must be false.
          bool flag1 = !MagiaStationRules.TakeAckAtOwner(true) && MagiaStationRules.TakeAckAtOwner(false) && !MagiaStationRules.TakeRepeatAck(true, true) && MagiaStationRules.TakeRepeatAck(true, false) && MagiaStationRules.TakeRepeatAck(false, true) && !MagiaStationRules.ReturnAckAtOwner(true) && MagiaStationRules.ReturnAckAtOwner(false) && !MagiaStationRules.ReturnRepeatAck(true);
          bool flag2 = true;
          bool flag3 = (object)MagiaTx.StationAckCfg == null || MagiaTx.StationAckCfg.Definition.Key == "StacjaOdbiorPoDostawieV1" && (bool)MagiaTx.StationAckCfg.DefaultValue;
          // FirstGive is called twice with 0, and both calls must report true.
          bool flag4 = MagiaRuneStationPiece.FirstGive(0L) && MagiaRuneStationPiece.FirstGive(0L);

          return flag1 && flag2 && flag3 && flag4;
        })();
      }

      internal bool EnergyRateOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          // Static plus NonPublic excludes public and instance members. A method made public or
          // non-static would therefore make GetMethod return null and fail the check.
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;

          // HaveArg(5) must equal exactly 4.99 in float.
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f && (object)typeof(MagiaEnergy).GetMethod("Rate", bindingAttr) != null;
        })();
      }

      internal bool EnergyCapPeekOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;

          // Requires Cap, Peek and GainRaw to be non-public static members of MagiaEnergy.
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f && (object)typeof(MagiaEnergy).GetMethod("Cap", bindingAttr) != null && (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null && (object)typeof(MagiaEnergy).GetMethod("GainRaw", bindingAttr) != null;
        })();
      }

      internal bool RavenRefundOk()
      {
        return new System.Func<bool>(() =>
        {
          // With the flag on, the refund is the second amount (60). With it off, it is the first
          // (30).
          bool flag1 = MagiaRavenRefundRules.RefundAmount(true, 30f, 60f) == 60.0f;
          bool flag2 = MagiaRavenRefundRules.RefundAmount(false, 30f, 60f) == 30.0f;
          // RealPaid with the flag on returns 30 times the multiplier (60 at 2, 30 at 1). With the
          // flag off it returns 0.
          bool flag3 = MagiaRavenRefundRules.RealPaid(true, 30f, 2f) == 60.0f && MagiaRavenRefundRules.RealPaid(true, 30f, 1f) == 30.0f && MagiaRavenRefundRules.RealPaid(false, 30f, 2f) == 0.0f;
          bool flag4 = true;
          bool flag5 = (object)RuneOfAnsuz.RuneOfAnsuzPlugin.ExactRefundV1 == null || RuneOfAnsuz.RuneOfAnsuzPlugin.ExactRefundV1.Value;

          return flag1 && flag2 && flag3 && flag4 && flag5;
        })();
      }

      internal bool SwarmCostOk()
      {
        return new System.Func<bool>(() =>
        {
          // PayBase returns the first amount when its flag is set and the second otherwise.
          bool flag1 = MagiaSwarmCostRules.PayBase(true, 120f, 240f) == 120.0f;
          bool flag2 = MagiaSwarmCostRules.PayBase(false, 120f, 240f) == 240.0f;
          bool flag3 = true;
          bool flag4 = (object)RuneOfAlgiz.RuneOfAlgizPlugin.SingleRateV1 == null || RuneOfAlgiz.RuneOfAlgizPlugin.SingleRateV1.Value;

          return flag1 && flag2 && flag3 && flag4;
        })();
      }

      internal bool EnergyHaveRawOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f &&
           (object)typeof(MagiaEnergy).GetMethod("HaveRaw", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Cap", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("GainRaw", bindingAttr) != null;
        })();
      }

      internal bool EnergyRefundForOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f &&
           (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Cap", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("RefundFor", bindingAttr) != null;
        })();
      }

      internal bool EnergyHaveOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f &&
           (object)typeof(MagiaEnergy).GetMethod("Have", bindingAttr, (Binder)null, new System.Type[2]
          {
          typeof (Player),
          typeof (float)
          }, (ParameterModifier[])null) != null &&
           (object)typeof(MagiaEnergy).GetMethod("HaveRaw", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Cap", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("RefundFor", bindingAttr) != null;
        })();
      }

      internal bool EnergyHavePayOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f &&
           (object)typeof(MagiaEnergy).GetMethod("Have", bindingAttr, (Binder)null, new System.Type[2]
          {
          typeof (Player),
          typeof (float)
          }, (ParameterModifier[])null) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null;
        })();
      }

      internal bool PerthoCostOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;

          // Cap is resolved by its single Player parameter. The Pertho lock must be exactly 150
          // and the placement cost exactly 10.
          return flag && (object)typeof(MagiaEnergy).GetMethod("Cap", bindingAttr, (Binder)null, new System.Type[1] { typeof(Player) }, (ParameterModifier[])null) != null && (object)typeof(MagiaEnergy).GetMethod("HaveRaw", bindingAttr) != null && (object)typeof(MagiaEnergy).GetMethod("RefundFor", bindingAttr) != null && RuneOfPertho.PerthoState.Lock == 150f && RuneOfPertho.PerthoState.PlaceCost == 10f;
        })();
      }

      internal bool HealFlowOk()
      {
        return new System.Func<bool>(() =>
        {
          // The expected 2.5 equals the product 1 × 2 × 1.25 of the first three amounts.
          bool flag1 = MagiaHealFlowRules.PayBase(true, 1f, 2f, 1.25f, 99f) == 2.5f;
          // With the flag off, the last argument, 99, is returned.
          bool flag2 = (double)MagiaHealFlowRules.PayBase(false, 1f, 2f, 1.25f, 99f) == 99.0;
          bool flag3 = true;
          bool flag4 = (object)RuneOfHealing.RuneOfHealingPlugin.SingleRateV1 == null || RuneOfHealing.RuneOfHealingPlugin.SingleRateV1.Value;

          return flag1 && flag2 && flag3 && flag4;
        })();
      }

      internal bool EnergyTakeTenOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f &&
           MagiaEnergyRules.CanTake(10f, 10f, 1f) && !MagiaEnergyRules.CanTake(9.98f, 10f, 1f) &&
           (object)typeof(MagiaEnergy).GetMethod("HaveRaw", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("RefundFor", bindingAttr) != null;
        })();
      }

      internal bool AffordTenOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;
          // Sweeps six energy amounts against three multipliers.
          foreach (float have in new[] { 0f, 9.99f, 10f, 20f, 40f, 140f })
          {
            foreach (float mult in new[] { 0.5f, 1f, 2f })
            {
              // have 20 and mult 2 give qty 10.01, so the expected value is Clamp01(0.01 / 10) =
              // 0.001. have 40 and mult 1 give 40.01, where 3.001 clamps to 1. have 10 and mult 2
              // give 5.01, below 10, so -1.
              float qty = have / mult + 0.01f;
              float expected = qty < 10f ? -1f : Mathf.Clamp01((qty - 10f) / 10f);
              // The comparison is exact, so Afford must reproduce this float arithmetic. A
              // mismatch clears flag, but the sweep continues.
              if (MagiaEnergyRules.Afford(have, mult, 10f, 10f) != expected)
              {
                flag = false;
              }
            }
          }

          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f &&
           MagiaEnergyRules.CanTake(10f, 10f, 1f) && !MagiaEnergyRules.CanTake(9.98f, 10f, 1f) &&
           (object)typeof(MagiaEnergy).GetMethod("HaveRaw", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Cap", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Afford", bindingAttr, (Binder)null, new System.Type[3] { typeof(Player), typeof(float), typeof(float) }, (ParameterModifier[])null) != null;
        })();
      }

      internal bool AffordTenAgainOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;
          // Repeats the AffordTenOk sweep with the same amounts, multipliers and formula.
          foreach (float have in new[] { 0f, 9.99f, 10f, 20f, 40f, 140f })
          {
            foreach (float mult in new[] { 0.5f, 1f, 2f })
            {
              float qty = have / mult + 0.01f;
              float expected = qty < 10f ? -1f : Mathf.Clamp01((qty - 10f) / 10f);
              if (MagiaEnergyRules.Afford(have, mult, 10f, 10f) != expected)
              {
                flag = false;
              }
            }
          }

          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f &&
           MagiaEnergyRules.CanTake(10f, 10f, 1f) && !MagiaEnergyRules.CanTake(9.98f, 10f, 1f) &&
           (object)typeof(MagiaEnergy).GetMethod("HaveRaw", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Cap", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Afford", bindingAttr, (Binder)null, new System.Type[3] { typeof(Player), typeof(float), typeof(float) }, (ParameterModifier[])null) != null;
        })();
      }

      internal bool AffordEightOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;
          // The same sweep with a threshold and step of 8.
          foreach (float have in new[] { 0f, 7.99f, 8f, 12f, 16f, 140f })
          {
            foreach (float mult in new[] { 0.5f, 1f, 2f })
            {
              float qty = have / mult + 0.01f;
              // have 12 and mult 1 give 12.01, so (12.01 - 8) / 8 is about 0.501. have 16 and mult
              // 0.5 give 32.01, which clamps to 1.
              float expected = qty < 8f ? -1f : Mathf.Clamp01((qty - 8f) / 8f);
              if (MagiaEnergyRules.Afford(have, mult, 8f, 8f) != expected) flag = false;
            }
          }

          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f &&
           MagiaEnergyRules.CanTake(8f, 8f, 1f) && !MagiaEnergyRules.CanTake(7.98f, 8f, 1f) &&
           (object)typeof(MagiaEnergy).GetMethod("GainRaw", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("HaveRaw", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Cap", bindingAttr) != null &&
           (object)typeof(MagiaEnergy).GetMethod("Afford", bindingAttr, (Binder)null, new System.Type[3] { typeof(Player), typeof(float), typeof(float) }, (ParameterModifier[])null) != null;
        })();
      }

      internal bool EnergyGainOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;

          // Also requires GainRaw, Pay, Peek and the (Player, float) Have to be present.
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f && MagiaEnergyRules.CanTake(10f, 10f, 1f) && !MagiaEnergyRules.CanTake(9.98f, 10f, 1f) && (object)typeof(MagiaEnergy).GetMethod("GainRaw", bindingAttr) != null && (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null && (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null && (object)typeof(MagiaEnergy).GetMethod("Have", bindingAttr, (Binder)null, new System.Type[2] { typeof(Player), typeof(float) }, (ParameterModifier[])null) != null;
        })();
      }

      internal bool EnergyTakeFortyOk()
      {
        return new System.Func<bool>(() =>
        {
          string why;
          bool flag = MagiaEnergyRules.SelfTest(out why);
          BindingFlags bindingAttr = BindingFlags.Static | BindingFlags.NonPublic;

          // With a cost of 40, CanTake passes at 40 and fails at 39.98. Otherwise the check
          // mirrors the ten-point one.
          return flag && MagiaEnergyRules.HaveArg(5f) == 4.99f && MagiaEnergyRules.CanTake(40f, 40f, 1f) && !MagiaEnergyRules.CanTake(39.98f, 40f, 1f) && (object)typeof(MagiaEnergy).GetMethod("HaveRaw", bindingAttr) != null && (object)typeof(MagiaEnergy).GetMethod("Pay", bindingAttr) != null && (object)typeof(MagiaEnergy).GetMethod("Peek", bindingAttr) != null;
        })();
      }
    }
  }
}

/*
 * Read-only facade that UI and text code query for flow and energy state. Nearly every member
 * forwards to MagiaEnergy, MagiaCircleUpkeep, MagiaEnergySummons, MagiaEihwazLightStep or a rules
 * class. Getters backed by config entries fall back to fixed values when the entry is not bound.
 * FormHold is the only member that changes state: it holds or releases a form's burden in
 * MagiaEnergy, keyed by id.
 */
namespace MagiaRuniczna
{
    internal static class MagiaEnergyLabels
    {
        internal static bool BookEitrOff
        {
            get { return OwnModsRules.BookEitrOff(MagiaEnergy.Scope, false); }
        }
        internal static bool BurdenY
        {
            get { return MagiaEnergy.BurdenOn; }
        }
        internal static bool FormTimeOnly
        {
            // True only when burden and circle upkeep are both on. FormHold passes this value to
            // AnsuzFlowFormRules.Hold.
            get { return MagiaEnergy.BurdenOn && MagiaCircleUpkeep.On; }
        }
        internal static bool FormLoadOn
        {
            get { return MagiaEnergy.BurdenOn; }
        }
        internal static string FormLoadTag(string form)
        {
            // Returns an empty string while burden is off, so callers can append the tag without
            // checking. Otherwise it returns a separator and the colored load label.
            if (!MagiaEnergy.BurdenOn) return "";
            return "  ·  <color=#B8A8E8>" + AnsuzFlowPayRules.FormLoadLabel(form, MagiaEnergy.FormBurden, MagiaEnergy.Burden, MagiaEnergy.FlowFree) + "</color>";
        }
        internal static bool FormHold(string id, float legacy, float baseLoad)
        {
            float load = AnsuzFlowFormRules.Hold(FormTimeOnly, legacy, baseLoad);
            // A non-positive load releases any burden already held under this id and reports
            // false. A positive load is held or updated, and MagiaEnergy's result is returned.
            if (load <= 0f)
            {
                MagiaEnergy.BurdenRelease(id);
                return false;
            }
            return MagiaEnergy.BurdenHold(id, load);
        }
        internal static bool PourY
        {
            get { return MagiaEnergy.FlowOn; }
        }
        internal static string E(string text)
        {
            string s = MagiaEnergyWordRules.Apply(MagiaEnergy.FlowOn, text);
            // Word rules are always applied first. The Polish Zapas rewording is applied on top
            // only when flow is off, ZapasEverywhere is on and the language is not English.
            if (MagiaEnergy.FlowOn || !ZapasEverywhere || MagiaLang.En) return s;
            return MagiaFlowWords.ZapasPl(s);
        }
        internal static bool GeboToPlayer
        {
            get { return RuneOfGebo.GeboZone.GivesToPlayer(MagiaEnergy.FlowOn, MagiaEnergy.FlowRefundOn); }
        }
        internal static bool StationY
        {
            get { return MagiaStationFlow.On; }
        }
        internal static bool ZapasEverywhere
        {
            // A config entry that is not bound counts as enabled.
            get { return MagiaRules599.ZapasCfg == null || MagiaRules599.ZapasCfg.Value; }
        }
        internal static bool BookY
        {
            // True at scope 5 and above.
            get { return MagiaEnergy.Scope >= 5; }
        }
        internal static float FreeYps
        {
            get { return MagiaEnergy.FlowFree; }
        }
        internal static float GrossYps
        {
            get { return MagiaEnergy.FlowYMine; }
        }
        internal static float CircleYps
        {
            get { return MagiaCircleUpkeep.Per; }
        }
        internal static float CircleLifeMin
        {
            // MaxLife is converted from seconds to minutes, for example 600 → 10.
            get { return CircleLifetime.MaxLife / 60f; }
        }
        internal static bool CircleUpkeepOn
        {
            get { return MagiaCircleUpkeep.On; }
        }
        internal static float FormYpsPerMin
        {
            get { return AnsuzFlowFormRules.CleanPerMin(MagiaCircleUpkeep.FormGrowPerMin, 0.5f); }
        }
        internal static float FormShiftYpsPerMin
        {
            get { return AnsuzFlowFormRules.CleanPerMin(MagiaCircleUpkeep.FormGrowShiftPerMin, 1f); }
        }
        internal static float IsazYpsPerStep
        {
            // When the Isaz config is not bound, 1 is passed as the multiplier next to the fixed
            // 5.
            get { return CircleUpkeepRules.IsazRate(5f, MagiaCircleUpkeep.IsazCfg != null ? MagiaCircleUpkeep.IsazCfg.Value : 1f); }
        }
        internal static float EihwazGrowPerSec
        {
            get { return MagiaEihwazLightStep.GrowPerSec; }
        }
        internal static float EihwazEntryY
        {
            get { return MagiaEihwazLightStep.EntryY; }
        }
        internal static float EihwazStepSeconds
        {
            get { return MagiaEihwazLightStep.Seconds; }
        }
        internal static float EihwazStepMaxSeconds
        {
            get { return MagiaEihwazLightStep.MaxSeconds; }
        }
        internal static float SummonMinYps
        {
            // When the summon configs are not bound, the getters fall back to 1, 5 and 3 Y/s
            // respectively.
            get { return MagiaEnergySummons.MinYCfg == null ? 1f : MagiaEnergySummons.MinYCfg.Value; }
        }
        internal static float SummonMaxYps
        {
            get { return MagiaEnergySummons.MaxYCfg == null ? 5f : MagiaEnergySummons.MaxYCfg.Value; }
        }
        internal static float UlvYps
        {
            get { return MagiaEnergySummons.UlvCfg == null ? 3f : MagiaEnergySummons.UlvCfg.Value; }
        }
        internal static float SummonsYps
        {
            get { return MagiaEnergySummons.TotalY; }
        }
        internal static bool SummonsY
        {
            get { return MagiaEnergySummons.On; }
        }
        internal static float StreamYps(float eitrPerSec)
        {
            return MagiaEnergy.SatStreamCost(eitrPerSec);
        }
        internal static bool LightThrowOn
        {
            get { return MagiaLightThrow.On; }
        }
    }
}

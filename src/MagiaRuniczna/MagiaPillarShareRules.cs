namespace MagiaRuniczna
{
    /// <summary>
    /// Kto korzysta z efektów słupa: sojusznik dostaje efekty, gdy pozwala na to
    /// ustawienie sojuszników albo gdy krąg jest zakotwiczony w słupie.
    /// </summary>
    internal static class MagiaPillarShareRules
    {
        /// <summary>
        /// An anchored pillar shares its effects whatever the ally setting says; the setting only
        /// matters for circles that are not anchored.
        /// </summary>
        internal static bool AllyGetsEffects(bool allyEffectsCfg, bool pillarAnchored)
        {
            return allyEffectsCfg || pillarAnchored;
        }

        internal static bool SelfTest(out string detail)
        {
            // Checks all three meaningful cases: either condition alone grants effects, neither
            // denies them.
            if (!AllyGetsEffects(true, false) || !AllyGetsEffects(false, true) ||
                AllyGetsEffects(false, false)) { detail = "AllyGetsEffects"; return false; }
            detail = "słup: efekty wspólne; krąg z ręki: wg klucza sojuszników";
            return true;
        }
    }
}

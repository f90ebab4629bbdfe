/*
 * Every LateUpdate, FehuTempoDriver makes FehuTempo ensure its RPCs and apply the processing-speed
 * boosts, first the plain ones and then the Q-held overdrive. FehuOverdriveCfg binds the three
 * admin-only, server-synced overdrive settings (on/off, speed multiplier, eitr cost per second)
 * and reads them back with defaults and clamps. FehuWheelBlock mirrors its consume flag into the
 * shared scroll latch under the "Fehu" key.
 */
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Configs;
using Jotunn.Entities;
using MagiaRuniczna;

namespace RuneOfFehu
{
    // 0.42.168: runa Fehu umie wymusić TEMPO przetwarzania NA URZĄDZENIU, które
    // gracz celuje: przytrzymane Q (bez prawego przycisku myszy) przy aktywnej
    // runie Fehu + czarodziejska Księga w ręce, nad pracującym urządzeniem (piec,
    // piec hutniczy, wypalarka, rafineria, kołowrotek, wiatrak, kadź, zbieracz
    // soku) → wymuszona praca: urządzenie przerabia to, co już ma, wielokrotnie
    // szybciej, koszt eitru ∝ przepływ. NIE wstrzykuje żadnego paliwa/wsadu.
    internal sealed class FehuTempoDriver : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update of the frame. In each pair, the RPC is ensured before
        /// the apply step that may use it.
        /// </summary>
        private void LateUpdate()
        {
            FehuTempo.EnsureRpc();
            FehuTempo.ApplyBoosts();
            FehuTempo.EnsureOverdriveRpc();
            FehuTempo.ApplyOverdrive();
        }
    }

    internal static class FehuOverdriveCfg
    {
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<float> Mult, EitrPerSec;
        private static ConfigDescription Adm(string d, AcceptableValueBase r = null)
        {
            return new ConfigDescription(d, r, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
        internal static void Bind(ConfigFile cfg)
        {
            On = cfg.Bind("1 - Czar (synchronizowane z serwera)", "WymuszonaPracaQWlaczonaV1", true, Adm(
                "0.42.168: przytrzymane Q (bez prawego przycisku myszy) przy aktywnej runie Fehu i Księdze w ręce, z celownikiem na pracującym urządzeniu (piec, piec hutniczy, wypalarka, rafineria, kołowrotek, wiatrak, kadź, zbieracz soku) = wymuszona praca: urządzenie przerabia to, co już ma, wielokrotnie szybciej. Nic nie powstaje z niczego – paliwo i wsad schodzą jak w grze. Wyłączone = Q przy Fehu nic nie robi (jak dotąd)."));
            Mult = cfg.Bind("1 - Czar (synchronizowane z serwera)", "WymuszonaPracaQMnoznikV1", 4f, Adm(
                "0.42.168: ile razy szybciej pracuje urządzenie, póki trzymasz Q (4 = cztery razy szybciej; tempo LPM zostaje przy TempoPrzetwarzaniaV4). Piec i tak kończy najwyżej jedną sztukę na sekundę (rytm gry).",
                new AcceptableValueRange<float>(1f, 8f)));
            EitrPerSec = cfg.Bind("1 - Czar (synchronizowane z serwera)", "WymuszonaPracaQEitrNaSekundeV1", 12f, Adm(
                "0.42.168: koszt wymuszonej pracy na sekundę w jednostkach eitru (przy przepływie po skali strumieni, domyślnie × 0,25 = 3 Y na sekundę). Trzy razy tyle co tempo LPM (4) za półtora raza więcej pracy na sekundę.",
                new AcceptableValueRange<float>(0f, 60f)));
        }
        /// <summary>
        /// Before Bind runs, On is null, so the feature counts as enabled.
        /// </summary>
        internal static bool Enabled { get { return On == null || On.Value; } }
        internal static float MultValue()
        {
            if (Mult == null) return 4f;
            // The clamp repeats the accepted 1–8 range, so an out-of-range value, for example 10,
            // still yields 8.
            return Mathf.Clamp(Mult.Value, 1f, 8f);
        }
        internal static float CostPerSec()
        {
            // With the entry unbound, the cost is the default of 12. The clamp allows 0, which
            // makes the overdrive free.
            if (EitrPerSec == null) return 12f;
            return Mathf.Clamp(EitrPerSec.Value, 0f, 60f);
        }
    }

    // Blokada kółka myszy na czas trzymania Q – przez wspólny zatrzask przewijania.
    internal static class FehuWheelBlock
    {
        private static bool _consume;
        internal static bool Consume
        {
            get { return _consume; }
            // Every assignment, even of an unchanged value, is forwarded to the shared latch under
            // the key "Fehu".
            set { _consume = value; MagiaScrollLatch.Set("Fehu", value); }
        }
        /// <summary>
        /// Only makes sure the shared latch is installed with the given Harmony instance.
        /// </summary>
        internal static void TryApply(Harmony harmony) { MagiaScrollLatch.Ensure(harmony); }
        /// <summary>
        /// The notch comes from the shared latch, not from state kept in this class.
        /// </summary>
        internal static int ReadNotch() { return MagiaScrollLatch.LatchedNotch(); }
    }
}

using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MagiaRuniczna.WspolneSkrzynie.Patches;

namespace MagiaRuniczna.WspolneSkrzynie
{
    /// <summary>0.42.111: start wspólnych skrzyń (zamiennik MultiUserChest). Skrzynię, której
    /// właścicielem jest inny gracz, zmienia tylko właściciel: prośby MUC_Request* idą do niego,
    /// a odpowiedzi wracają do proszącego.</summary>
    internal static class WspolneSkrzynieBoot
    {
        internal static ConfigEntry<bool> Cfg;
        internal static ManualLogSource Log;
        internal static bool Active { get; private set; }

        internal static void Apply(ConfigFile cfg, ManualLogSource log)
        {
            Log = log;
            Cfg = cfg.Bind("Skrzynie", "WspolneSkrzynieV1", true,
                "0.42.111: wspólne skrzynie – zmiany w cudzej skrzyni robi jej właściciel na prośbę (zamiennik MultiUserChest).");
            // With the original mod loaded, or the setting off, nothing is patched.
            if (Chainloader.PluginInfos.ContainsKey(MagiaMultiUserChest.Guid) || !Cfg.Value)
            {
                log.LogInfo("[skrzynie] wspólne skrzynie nieaktywne (" + (!Cfg.Value ? "config" : "MultiUserChest obecny") + ")");
                return;
            }
            var h = new Harmony("telnoza.magiaruniczna.skrzynie");
            h.PatchAll(typeof(GamePatches));
            h.PatchAll(typeof(HumanoidPatch));
            h.PatchAll(typeof(PickupPatch));
            h.Patch(AccessTools.Method(typeof(Container), "Awake"), null, new HarmonyMethod(typeof(WspolneSkrzynieBoot), nameof(ContainerAwake)));
            Active = true;
            log.LogInfo("[skrzynie] wspólne skrzynie WŁĄCZONE");
        }

        // Every chest gets its ContainerExtend, which maps its inventory back to it.
        private static void ContainerAwake(Container __instance)
        {
            if (__instance != null && __instance.GetComponent<ContainerExtend>() == null)
                __instance.gameObject.AddComponent<ContainerExtend>();
        }
    }
}

using System;
using BepInEx.Configuration;
using HarmonyLib;

namespace MagiaRuniczna
{
    /// <summary>
    /// MR-0.40.946 — wejście Inżyniera z wtyczki: rejestracja (bronie, kowadło, bronie 411 z ich
    /// poleceniami mr_test/mr_testpas/mr_testbroni), klucze, łatki i tyknięcie co klatkę.
    /// </summary>
    internal static partial class MagiaEngineer946
    {
        /// <summary>
        /// Called from AwakeCore before the Bind block: only subscribes, the prefabs are built on
        /// OnVanillaPrefabsAvailable, when the settings bound later are already read.
        /// </summary>
        internal static void Register()
        {
            try { RegisterItems(); } catch (Exception ex) { MagiaLog.Site("Engineer946.Items", ex); }
            try { RegisterStation(); } catch (Exception ex) { MagiaLog.Site("Engineer946.Station", ex); }
            // 411: włócznia, macka, dzwon; tu też dochodzą polecenia konsoli mr_test, mr_testpas
            // i mr_testbroni (MagiaTestGra.Register, MagiaBronie4113.Register).
            try { MagiaEngineer411.Register(); } catch (Exception ex) { MagiaLog.Site("Engineer946.Bronie411", ex); }
        }

        /// <summary>
        /// Station and recipe keys first, then the 411 weapons' keys; the recipe-sync hooks need
        /// the recipe entries, so they are joined last.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            try { BindStation(cfg); } catch (Exception ex) { MagiaLog.Site("Engineer946.BindStation", ex); }
            try { BindCombat(cfg); } catch (Exception ex) { MagiaLog.Site("Engineer946.BindCombat", ex); }
            try { MagiaEngineer411.Bind(cfg); } catch (Exception ex) { MagiaLog.Site("Engineer946.Bind411", ex); }
            try { HookSync978(); } catch (Exception ex) { MagiaLog.Site("Engineer946.Sync978", ex); }
        }

        internal static void Apply(Harmony h)
        {
            if (h == null) return;
            try { ApplyStation(h); } catch (Exception ex) { MagiaLog.Site("Engineer946.ApplyStation", ex); }
            try { Eng958Mlot.Apply(h); } catch (Exception ex) { MagiaLog.Site("Engineer946.Mlot958", ex); }
        }

        /// <summary>
        /// Every frame from the plugin's Update: RPCs, heat, the buttons held, the local weapons, other players'
        /// walls and beams, then the 411 weapons. Each stage has its own try, so one failing stage
        /// does not stop the rest of the frame.
        /// </summary>
        internal static void Tick()
        {
            try { EnsureRpc(); } catch (Exception ex) { MagiaLog.Site("Engineer946.TickRpc", ex); }
            try { TickHeat(); } catch (Exception ex) { MagiaLog.Site("Engineer946.TickHeat", ex); }
            try { TickInput(); } catch (Exception ex) { MagiaLog.Site("Engineer946.TickInput", ex); }
            try { TickCombat(); } catch (Exception ex) { MagiaLog.Site("Engineer946.TickCombat", ex); }
            try { TickPeerWalls(); } catch (Exception ex) { MagiaLog.Site("Engineer946.TickPeerWalls", ex); }
            try { Eng957Feel.Tick(); } catch (Exception ex) { MagiaLog.Site("Engineer946.Feel957", ex); }
            try { MagiaEngineer411.TickWorld(); } catch (Exception ex) { MagiaLog.Site("Engineer946.Tick411", ex); }
        }
    }
}

using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Raidho 9.26: przejscie przez portal kosztuje 2 Y/s obciazenia
    /// przez 60 s. Czysta matematyka bez Unity.
    /// </summary>
    internal static class MagiaRaidhoPortalLoadRules
    {
        /// <summary>Y/s na 60 s.</summary>
        internal const float LoadY = 2f;
        internal const float LoadSec = 60f;

        /// <summary>Kazdy poziom zmniejsza obciazenie o 25 procent,
        /// najwyzej o 60 procent.</summary>
        internal const float ChargePer = 0.25f;
        internal const float ChargeMax = 0.60f;
        /// <summary>
        /// Each portal charge level takes off 25%, capped at 60%: n=1 gives 0.75, n=2 gives 0.5,
        /// n≥3 gives 0.4.
        /// </summary>
        internal static float ChargeMul(int n) =>
            n <= 0 ? 1f : 1f - Mathf.Min(ChargeMax, ChargePer * n);

        /// <summary>
        /// until ≤ 0 means no portal travel yet; s_until starts at -1.
        /// </summary>
        internal static bool Active(float now, float until) =>
            until > 0f && now < until;
    }

    /// <summary>
    /// Zegar portalu: jeden slot obciazenia trzymany co klatke, dopoki
    /// trwa 60 s od ostatniego przejscia i jest gracz; potem zwalniany.
    /// </summary>
    internal static class MagiaRaidhoPortalLoad
    {
        internal const string LoadId = "obciazenie:raidho-portal";

        private static bool s_held;
        private static GameObject s_host;

        /// <summary>Licznik przejsc przez portal.</summary>
        internal static int Travels;
        internal static void OnTravel()
        {
            // Counted even while load is off, so the count includes trips that carry no cost.
            Travels++;
            if (!MagiaCastFlow.LoadOn) return;
            // Each new trip restarts the full 60 s; the load is not added twice, since it keeps
            // the same single slot.
            s_until = Time.time + MagiaRaidhoPortalLoadRules.LoadSec;
            if (s_host == null)
            {
                s_host = new GameObject("MR_RaidhoPortalLoad");
                // A single host is kept across scene loads, so the ticker outlives the portal's
                // level change.
                Object.DontDestroyOnLoad(s_host);
                s_host.AddComponent<Ticker>();
            }
            MagiaCastFlow.LoadHold(LoadId, MagiaRaidhoPortalLoadRules.LoadY);
            s_held = true;
            MagiaRunicznaPlugin.Log?.LogInfo(
                $"[Raidho] przejście przez portal – obciążenie {MagiaRaidhoPortalLoadRules.LoadY} Y/s na {MagiaRaidhoPortalLoadRules.LoadSec} s");
        }

        private static float s_until = -1f;
        private sealed class Ticker : MonoBehaviour
        {
            void Update()
            {
                try
                {
                    if (!s_held) return;
                    if (MagiaRaidhoPortalLoadRules.Active(
                            Time.time, s_until)
                        && Player.m_localPlayer != null)
                    {
                        MagiaCastFlow.LoadHold(LoadId, MagiaRaidhoPortalLoadRules.LoadY);
                    }
                    else
                    {
                        // Released once; s_held then stops further ticks until the next trip.
                        MagiaCastFlow.LoadRelease(LoadId);
                        s_held = false;
                    }
                }
                catch (System.Exception ex)
                { MagiaLog.Site("MagiaRaidhoPortalLoad.Tick", ex); }
            }
        }
    }
}

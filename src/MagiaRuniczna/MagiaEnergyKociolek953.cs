/*
 * Runs one shared flow charge for the rune cauldron, owned by a single batch id at a time. Begin
 * creates or restarts the charge for a batch and aborts any active charge that belongs to another
 * batch. Tick, Full and Percent report progress only to the owning batch. Settle fires a full
 * charge, clears ownership and returns the amount only if MagiaKociolek953Rules.FlowSettled
 * accepts it. Abort with batch 0 cancels whatever charge is active.
 */
using BepInEx.Configuration;
namespace MagiaRuniczna
{
    internal static class MagiaEnergyKociolek953
    {
        internal static ConfigEntry<bool> Key;
        /// <summary>
        /// Created lazily by Begin and reused afterwards; s_batch names the batch that owns it and
        /// is reset to 0 after settling or aborting.
        /// </summary>
        private static MagiaFlowCharge s_charge;
        private static long s_batch;
        internal static void Bind(ConfigFile cfg)
        {
            // A null config or a second call does nothing, so the key is bound only once.
            if (cfg == null || Key != null) return;
            Key = cfg.Bind("11 - Eitr z run (synchronizowane z serwera)", "KociolekZPrzeplywuV1", true,
                new ConfigDescription(
                    "0.40.953: kociołek runiczny bez Esencji płaci z PRZEPŁYWU Y (koszt = Esencje × KociolekPrzeplywZaEsencjeV1), ładowanym z wolnego przepływu po zgodzie kociołka; eitr gry nie jest ruszany. Działa tylko przy EnergiaZakresV1 = 5; niżej albo po wyłączeniu – tylko Esencja.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        internal static bool On
        {
            // If the check throws, the error is logged and the feature counts as off.
            get { try { return MagiaFlowCharge.On(Key); } catch (System.Exception e) { MagiaLog.Site("EnergyKociolek953.On", e); return false; } }
        }
        internal static float EtaSeconds(float cost)
        {
            // If the estimate throws, the error is logged and 99 seconds is reported.
            try { return MagiaFlowCharge.EtaSeconds(cost); } catch (System.Exception e) { MagiaLog.Site("EnergyKociolek953.Eta", e); return 99f; }
        }
        internal static void Begin(long batch, float cost)
        {
            if (s_charge == null) s_charge = new MagiaFlowCharge("Kociołek runiczny");
            // A new batch takes over an active charge. For example, with batch 7 still charging,
            // Begin(8, c) aborts batch 7 first. Calling Begin again for the same batch goes
            // straight to s_charge.Begin.
            if (s_charge.Active && s_batch != batch) s_charge.Abort("nowa partia");
            s_batch = batch;
            s_charge.Begin(cost);
        }
        internal static float Tick(long batch)
        {
            // Any batch other than the owner gets 0, so it never sees another batch's progress.
            if (s_charge == null || !s_charge.Active || s_batch != batch) return 0f;
            return s_charge.Tick();
        }
        internal static bool Full(long batch)
        {
            return s_charge != null && s_charge.Active && s_batch == batch && s_charge.Full;
        }
        internal static int Percent(long batch)
        {
            if (s_charge == null || !s_charge.Active || s_batch != batch) return 0;
            return s_charge.Percent;
        }
        // Finał partii: zwraca pobrane Y, 0 = nie ta partia / niepełny.
        internal static float Settle(long batch, float cost)
        {
            if (s_charge == null || !s_charge.Active || s_batch != batch) return 0f;
            if (!s_charge.Full) return 0f;   // niepełny = zero pobrania
            float got = s_charge.Fire();
            // Ownership is cleared once the charge fires, so a repeated Settle for the same batch
            // returns 0.
            s_batch = 0;
            // The charge has already fired here, so a rejected amount still yields 0 for this
            // batch.
            if (!MagiaKociolek953Rules.FlowSettled(got, cost)) return 0f;
            return got;
        }
        internal static void Abort(long batch, string why)
        {
            // Batch 0 acts as a wildcard and aborts whatever charge is currently active.
            if (s_charge != null && s_charge.Active && (batch == 0 || s_batch == batch)) { s_charge.Abort(why); s_batch = 0; }
        }
    }
}

namespace MagiaRuniczna
{
    // Zwrot eitru z niedostarczonej albo obciętej wpłaty do kręgu: reguły czyste, bez silnika gry.
    internal static class MagiaTxRefundRules
    {
        /// <summary>
        /// Must equal the key string used in MagiaTx.Bind.
        /// </summary>
        internal const string ConfigKey = "TransakcjeKregowZwrotV1";   // jak w MagiaTx.Bind
        internal const float SettleSec = 10f;
        internal const float BankKeepSec = 120f;

        // Ile z wpłaty nie weszło do puli kręgu: reszta ponad przyjęte, najwyżej tyle, ile zapłacono
        internal static float TruncRefund(float paid, float requested, float accepted)
        {
            // Any NaN or infinite input gives no refund at all.
            if (!MagiaTxRules.IsFinite(paid) || !MagiaTxRules.IsFinite(requested) || !MagiaTxRules.IsFinite(accepted)) return 0f;
            if (paid <= 0f || requested <= 0f) return 0f;
            float accepted0 = accepted < 0f ? 0f : accepted;   // ujemne przyjęcie liczy się jak zero
            if (accepted0 >= requested) return 0f;
            float rest = requested - accepted0;
            // Example: paid 30, requested 50, accepted 35 gives rest 15, refund 15; if accepted
            // were 0, rest 50 would be capped to paid, 30.
            return rest < paid ? rest : paid;
        }

        /// <summary>
        /// With refunds on, a duplicate ack is given an infinite value; with them off it counts as
        /// 0.
        /// </summary>
        internal static float DupAck(bool refundOn) { return refundOn ? float.PositiveInfinity : 0f; }

        internal static float ToEitr(float poolUnits, float rate)
        {
            if (!MagiaTxRules.IsFinite(poolUnits) || !MagiaTxRules.IsFinite(rate) || poolUnits <= 0f) return 0f;
            // A negative rate counts as 0, so the result is never negative.
            return poolUnits * (rate < 0f ? 0f : rate);
        }
    }

    // Poczekalnia eitru gracza: wraca, gdy gracz jest obecny; po BankKeepSec od pierwszej wpłaty przepada.
    internal sealed class TxRefundBank
    {
        private float _eitr;
        private float _since;

        internal bool Has { get { return _eitr > 0f; } }
        internal float Waiting { get { return _eitr; } }

        internal void Add(float eitr, float now)
        {
            if (!MagiaTxRules.IsFinite(eitr) || eitr <= 0f) return;
            // The timer starts at the first deposit into an empty bank; later deposits do not
            // extend it.
            if (_eitr <= 0f) _since = now;
            _eitr += eitr;
        }

        // Wszystko na raz albo nic
        internal float Take(float now, bool playerPresent)
        {
            if (_eitr <= 0f) return 0f;
            // Expiry is checked before presence, so an absent player still loses the eitr after
            // 120 s.
            if (now - _since > MagiaTxRefundRules.BankKeepSec) { _eitr = 0f; return 0f; }
            if (!playerPresent) return 0f;
            float t = _eitr;
            _eitr = 0f;
            return t;
        }
    }
}

using System;
using UnityEngine;
using RuneOfAnsuz;

namespace MagiaRuniczna
{
    /// <summary>
    /// Ładunek bindrun: każdy bindrun ma wartość "charge" w Player.m_customData pod kluczem BindChargeRules.DataKey(id).
    /// Nagranie wymaga ładunku, zwolnienie go zużywa, Add go dokłada. Bramka jest wyłączona (On = false).
    /// </summary>
    internal static class MagiaBindCharge
    {
        /// <summary>
        /// Hard-wired to false, so Allowed always returns true and Consume does nothing. Add still
        /// writes the charge.
        /// </summary>
        internal static bool On { get { return false; } } // 0.40.510: bramka wyłączona

        /// <summary>Aktualny charge gracza. Brak klucza = 0.</summary>
        static float Charge(Player p, int id)
        {
            try
            {
                if (p == null || p.m_customData == null) return 0f;
                string raw;
                if (p.m_customData.TryGetValue(BindChargeRules.DataKey(id), out raw))
                    return BindChargeRules.Parse(raw);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBindCharge.Charge#1", ex); }
            return 0f;
        }

        internal static bool Allowed(Player p, int id)
        {
            // Only reached when the gate is on. Otherwise recording is never blocked by charge.
            return !On || BindChargeRules.Allowed(Charge(p, id), true);
        }

        /// <summary>Po udanym zwolnieniu bindruna: zużyj ładunek.</summary>
        internal static void Consume(Player p, int id)
        {
            if (!On || p == null) return;
            try { p.m_customData[BindChargeRules.DataKey(id)] = BindChargeRules.Format(BindChargeRules.After(Charge(p, id))); } // 0.40.309: licznik w sekundach
            catch (Exception ex) { MagiaLog.Site("MagiaBindCharge.Consume#1", ex); }
        }

        /// <summary>Dodaj charge (najwyżej do max).</summary>
        internal static void Add(Player p, int id, float amount, float max)
        {
            // Unlike Consume, this does not check On, so charge keeps building up while the gate
            // is off.
            if (p == null || p.m_customData == null) return;
            try { p.m_customData[BindChargeRules.DataKey(id)] = BindChargeRules.Format(BindChargeRules.Add(Charge(p, id), amount, max)); } // 0.40.309: licznik w sekundach
            catch (Exception ex) { MagiaLog.Site("MagiaBindCharge.Add#1", ex); }
        }
    }
}

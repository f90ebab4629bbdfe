using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Amulet: handel 25% taniej u wszystkich kupców; pas (MagiaBeltFGRules.TradePrice) dodatkowo
    /// skaluje cenę. Zmieniane są kopie wpisów, oryginalne wpisy kupca zostają nietknięte.
    /// Bez aktywnych efektów lista zostaje bez zmian.
    /// </summary>
    internal static class MagiaAmuletTrade
    {
        internal const float Discount = 0.25f;

        /// <summary>Amulet 25% taniej; ≤0→price; RoundToInt + Max(1,..).</summary>
        internal static int Price(int price)
        {
            // Prices of zero or below pass through unchanged; others drop by a quarter, rounded,
            // never below 1. Example: 10 gives 8 (7.5 rounds to 8), 1 gives 1.
            return price <= 0 ? price : Mathf.Max(1, Mathf.RoundToInt(price * (1f - Discount)));
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                MethodInfo items = AccessTools.Method(typeof(Trader), "GetAvailableItems");
                if (items != null)
                {
                    h.Patch(items, postfix: new HarmonyMethod(typeof(MagiaAmuletTrade), nameof(ItemsPost)));
                }
                else
                {
                    // Without the method the patch is skipped and trade discounts stay off for the
                    // session.
                    MagiaLog.Once("amulet-trade", "Amulet: brak Trader.GetAvailableItems – handel Fehu wyłączony", LogLevel.Warning);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletTrade.Apply", e); }
        }

        internal static bool On()
        {
            return MagiaEnchantLevels.Lvl("fehu.bizuteria.handel") > 0;
        }

        // Płytka kopia wpisu kupca (MemberwiseClone), aby nie zmieniać oryginału.
        private static readonly MethodInfo s_clone = AccessTools.Method(typeof(object), "MemberwiseClone");

        // Każdy wpis jest klonowany, a klon dostaje przeliczoną cenę (amulet, potem pas).
        private static void ItemsPost(ref List<Trader.TradeItem> __result)
        {
            try
            {
                bool fehuOn = On();
                bool beltG = MagiaBeltFG.TradeOn();
                // With neither the amulet nor the belt active, the trader's own list is returned
                // as is.
                if (__result == null || (!fehuOn && !beltG))
                {
                    return;
                }
                // A new list of clones is built so the trader's stored entries keep their original
                // prices.
                List<Trader.TradeItem> copy = new List<Trader.TradeItem>(__result.Count);
                foreach (Trader.TradeItem ti in __result)
                {
                    if (ti == null)
                    {
                        // Null entries are kept in place so the list length and order match the
                        // original.
                        copy.Add(ti);
                        continue;
                    }
                    Trader.TradeItem clone = (Trader.TradeItem)s_clone.Invoke(ti, null);
                    int fehuP = fehuOn ? Price(ti.m_price) : ti.m_price;
                    // The amulet discount is applied first and the belt then scales that result.
                    clone.m_price = beltG ? MagiaBeltFGRules.TradePrice(fehuP) : fehuP;
                    copy.Add(clone);
                }
                __result = copy;
            }
            catch (Exception e) { MagiaLog.Site("MagiaAmuletTrade.ItemsPost", e); }
        }
    }
}

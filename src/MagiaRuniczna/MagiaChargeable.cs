using UnityEngine;

namespace MagiaRuniczna;

/// <summary>
/// Gives one view of charge over amulets and enchanted weapons or armour, sending each call to
/// whichever store the item uses.
/// </summary>
internal static class MagiaChargeable
{
    // czy przedmiot ma ładunek: amulet albo zaklęta broń/zbroja
    internal static bool Is(ItemDrop.ItemData it) => MagiaAmulet.IsAmulet(it) || MagiaEnchant.Has(it);

    /// <summary>
    /// Non-amulets go to MagiaEnchant.ChargeOf, which returns 0 for items with no charge key, so
    /// unenchanted items read as empty rather than failing.
    /// </summary>
    internal static float Of(ItemDrop.ItemData it)
        => MagiaAmulet.IsAmulet(it) ? MagiaAmulet.ChargeOf(it) : MagiaEnchant.ChargeOf(it);

    // przyrost ładunku od Gebo w jednym kroku (0, gdy nic nie doszło)
    internal static float GeboStep(Vector3 at, float charge, float cap, float dt)
    {
        float after = RuneOfGebo.GeboFeed.ChargeAmulet(at, charge, cap, dt);
        // Returns only the gain; if the feed leaves the charge unchanged or lowers it, the step is
        // 0, so it never drains.
        return after > charge ? after - charge : 0f;
    }

    // pojemność – amulet ma własną, zaklęty przedmiot → MagiaEnchant.Capacity
    internal static float Cap(ItemDrop.ItemData it)
        => MagiaAmulet.IsAmulet(it) ? MagiaAmulet.CapacityOf(it) : MagiaEnchant.Capacity;

    internal static void Set(ItemDrop.ItemData it, float v)
    {
        if (MagiaAmulet.IsAmulet(it)) MagiaAmulet.SetCharge(it, v);
        else MagiaEnchant.SetCharge(it, v);
    }

    internal static int RuneOf(ItemDrop.ItemData it)
        => MagiaAmulet.IsAmulet(it) ? MagiaAmulet.RuneOf(it) : MagiaEnchant.RuneOf(it);

    // rodzaj ładunku – amulet ma własny, zaklęta broń/zbroja zawsze 2
    internal static int KindOf(ItemDrop.ItemData it)
        => MagiaAmulet.IsAmulet(it) ? MagiaAmulet.KindOf(it) : 2;

    // nazwa w UI: amulet – jego nazwa; inaczej własna nazwa > oryginalna nazwa przedmiotu
    internal static string Label(ItemDrop.ItemData it)
    {
        if (it == null)
        {
            return "";
        }

        if (MagiaAmulet.IsAmulet(it))
        {
            return MagiaAmulet.NameOf(it);
        }

        string own = MagiaEnchant.NameOf(it);
        if (own.Length > 0)
        {
            return own;
        }

        return VanillaName(it);
    }

    // oryginalna (zlokalizowana) nazwa przedmiotu, bez nazwy własnej
    internal static string VanillaName(ItemDrop.ItemData it)
    {
        if (it?.m_shared == null)
        {
            return "";
        }

        // Without a loaded localisation the raw name token is returned as is instead of an empty
        // label.
        return Localization.instance == null ? it.m_shared.m_name : Localization.instance.Localize(it.m_shared.m_name);
    }
}

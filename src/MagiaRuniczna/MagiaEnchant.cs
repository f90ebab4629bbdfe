/*
 * Stores a rune enchantment on a single item as string entries in the item's customData
 * dictionary: a rune index, a charge, a version and an optional custom name. Scope works out from
 * the item type whether an item counts as a weapon, as armour or as neither. Has, RuneOf and
 * ChargeOf read the entries back with invariant-culture parsing and return -1 or 0 when data is
 * missing or unreadable. Engrave writes a fresh rune with zero charge, and TryEffect, SpendWeapon
 * and ArmourDrain turn use into charge that is written back through SetCharge. Book items are kept
 * free of enchantment data: SetCharge and SetName refuse them, and Engrave and Give strip them.
 * Serialize, Deserialize and Give pass a whole item through a one-slot Inventory as a Base64
 * string so it can be held in a slot and later handed back to a player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaEnchant
{
    // dane zaklęcia żyją w customData przedmiotu – one jadą ze światem, synkiem i wnękami bez zmian w protokole
    internal const string KeyRune = "MR_Ench_Rune";
    /// <summary>
    /// The charge is kept as text with at most three decimals in invariant culture, so it parses
    /// the same way under any locale.
    /// </summary>
    internal const string KeyCharge = "MR_Ench_Charge";
    internal const string KeyVer = "MR_Ench_Ver";
    internal const string KeyName = "MR_Ench_Name";
    internal const int Ver = 1;
    /// <summary>
    /// Upper bound handed to MagiaItemEnergyRules.Normalize on every charge read and write. The
    /// tooltip shows it floored, as "100".
    /// </summary>
    internal const float Capacity = 100f;
    // koszt – W BRONI za skuteczny efekt (nie za sam udźwig, nie za bycie noszoną); w ZBROI za czas działania
    internal const float WeaponCost = 0.5f;
    /// <summary>
    /// ArmourDrain multiplies this by the frame time. A full 100 charge lasts 100 / 0.02 = 5000 s
    /// of continuous drain, about 83 minutes.
    /// </summary>
    internal const float ArmourPerSec = 0.02f;

    /// <summary>
    /// The scope codes that Scope returns. Lit, Effect, ScopeName and CostText all branch on them.
    /// </summary>
    internal const int ScopeNone = 0, ScopeWeapon = 1, ScopeArmour = 2;

    /// <summary>
    /// Length limit that SetName passes to CleanName for non-amulet items. Amulets use 40 instead.
    /// </summary>
    internal const int NameMax = 60;
    /// <summary>
    /// Static counter shared by all items. StripBook raises it only when it actually removes
    /// something.
    /// </summary>
    internal static int BooksStripped;        // liczba odebranych Księgom run

    internal const string ZGlow = "MR_EnchGlow";
    /// <summary>
    /// Matches the six 5-bit slots that Pack and Unpack address.
    /// </summary>
    internal const int Slots = 6;
    internal const string ZLit = "MR_EnchLit";

    // --- zakres i odczyt ---

    internal static int ScopeOfType(ItemDrop.ItemData.ItemType t)
    {
        // Tools are grouped with weapons, and shields are grouped with armour. Every item type not
        // listed here gets ScopeNone and cannot be enchanted.
        switch (t)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:      // siekiera / kilof – zawsze w ręku
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return ScopeWeapon;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                return ScopeArmour;
            default:
                return ScopeNone;                     // pochodnia, meble itd. – nie zaklinamy
        }
    }

    internal static int Scope(ItemDrop.ItemData it)
    {
        // Amulets and book items are rejected before the type is checked, so they have ScopeNone
        // whatever their type. This is why Has is false for amulets, and MagiaChargeable sends
        // them to MagiaAmulet instead.
        if (it == null || it.m_shared == null || MagiaAmulet.IsAmulet(it) || MagiaBookAccess.IsBookItem(it)) return ScopeNone;
        return ScopeOfType(it.m_shared.m_itemType);
    }

    internal static bool Enchantable(ItemDrop.ItemData it)
    {
        // A stack of two or more is refused, so a rune is only ever engraved on one item.
        return Scope(it) != ScopeNone && it.m_stack <= 1;     // runa bije w JEDEN przedmiot – pojedynczy egzemplarz
    }

    internal static int RuneOf(ItemDrop.ItemData it)
    {
        string s;
        // A missing dictionary or a missing key both mean "no rune" and give -1.
        if (it == null || it.m_customData == null || !it.m_customData.TryGetValue(KeyRune, out s)) return -1;
        int r;
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out r)) return -1;
        // Valid rune indices are 0 to 23, the same 24 values that Pack encodes as codes 1 to 24.
        if (r < 0 || r >= 24) return -1;
        // przeniesiony efekt może wskazywać inną runę
        int sc = Scope(it);
        string p;
        // For an item with a scope and an "MR_Ench_Efekt" entry, MagiaEnchantFxRules.Moved may
        // return a different rune index, and that index is returned instead. The note output is
        // not used here.
        if (sc != ScopeNone && it.m_customData.TryGetValue("MR_Ench_Efekt", out p) && p != null)
        {
            int moved; string note;
            if (MagiaEnchantFxRules.Moved(r, sc == ScopeWeapon ? ScopeWeapon : ScopeArmour, p, out moved, out note))
                return moved;
        }
        return r;
    }

    internal static bool Has(ItemDrop.ItemData it)
    {
        // An item needs both a scope and a readable rune. Enchantment keys left on an amulet or a
        // book therefore never count as an enchantment.
        return Scope(it) != ScopeNone && RuneOf(it) >= 0;
    }

    internal static float ChargeOf(ItemDrop.ItemData it)
    {
        string s;
        // A missing or non-numeric charge reads as 0, which is the same as an empty item.
        if (it == null || it.m_customData == null || !it.m_customData.TryGetValue(KeyCharge, out s)) return 0f;
        float v;
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return 0f;
        // The parsed value goes through the same Normalize call with Capacity that SetCharge
        // applies when writing.
        return MagiaItemEnergyRules.Normalize(v, Capacity);
    }

    internal static void SetCharge(ItemDrop.ItemData it, float v)
    {
        // Book items never get a charge entry.
        if (it == null || MagiaBookAccess.IsBookItem(it)) return;
        // The dictionary is created lazily, on the first write.
        if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
        // Example: a normalized value of 12.34567 is stored as "12.346". The invariant culture
        // keeps the decimal point even where the locale uses a comma.
        it.m_customData[KeyCharge] = MagiaItemEnergyRules.Normalize(v, Capacity)
            .ToString("0.###", CultureInfo.InvariantCulture);
    }

    // --- wygrawerowanie runy ---

    internal static void Engrave(ItemDrop.ItemData it, int rune)
    {
        // A null item or a rune outside 0–23 is ignored without any change.
        if (it == null || rune < 0 || rune >= 24) return;
        if (MagiaBookAccess.IsBookItem(it)) { StripBook(it); return; }    // Księga nie zaklina się – żadna runa tu nie siada
        if (MagiaAmulet.IsAmulet(it))                                     // amulet trzyma runę we własnym kluczu
        {
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // An amulet keeps its rune under its own key, and the KeyRune entry is not touched.
            it.m_customData["mr_amulet_runa"] = rune.ToString(CultureInfo.InvariantCulture);
            MagiaAmulet.SetCharge(it, 0f);                  // nowy symbol = świeży amulet
            MagiaEnchantLevels.WriteFresh(it);              // nowy symbol = świeża mechanika v2
            return;
        }
        // Items that MagiaWardStone.IsOurs does not accept go through
        // MagiaOldEnchantStrip.StripItem, and no rune is written to them.
        if (!MagiaWardStone.IsOurs(it))
        {
            MagiaOldEnchantStrip.StripItem(it);
            return;
        }
        if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
        // The rune and the version are written first, then the charge is reset to zero, and last
        // MagiaEnchantLevels.WriteFresh runs on the item.
        it.m_customData[KeyRune] = rune.ToString(CultureInfo.InvariantCulture);
        it.m_customData[KeyVer] = Ver.ToString(CultureInfo.InvariantCulture);
        SetCharge(it, 0f);                                // nowy symbol = czysty ładunek
        MagiaEnchantLevels.WriteFresh(it);                // nowy symbol = świeża mechanika v2
    }

    // Nazwa własna przedmiotu (pusta, gdy jej brak).
    internal static string NameOf(ItemDrop.ItemData it)
    {
        string n;
        // Returns an empty string when there is no dictionary or no name key, so callers can test
        // Length.
        if (it == null || it.m_customData == null || !it.m_customData.TryGetValue(KeyName, out n)) return "";
        return n;
    }

    // Zapis nazwy własnej. Pusty/domyślny tekst czyści klucz; brak zmiany zwraca false.
    internal static bool SetName(ItemDrop.ItemData it, string name, string vanilla)
    {
        if (it == null || MagiaBookAccess.IsBookItem(it)) return false;
        // CleanName gets a limit of 40 for amulets and NameMax (60) for other items.
        name = MagiaAmulet.CleanName(name, MagiaAmulet.IsAmulet(it) ? 40 : NameMax);
        // A name equal to the shown vanilla name counts as no custom name. The key is then cleared
        // instead of storing the same text twice. A null vanilla name is compared as empty.
        if (name == (vanilla ?? "")) name = "";
        // Example: if the stored name is "Grom" and "Grom" is submitted, the method returns false
        // without creating or changing anything.
        if (name == NameOf(it)) return false;
        if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
        // An empty result removes the key. The entry is never stored as an empty string.
        if (name.Length == 0) it.m_customData.Remove(KeyName);
        else it.m_customData[KeyName] = name;
        return true;
    }

    // Księga nie zaklina się: dane zaklęcia i odziedziczone klucze amuletu z niej usuwa
    internal static bool StripBook(ItemDrop.ItemData it)
    {
        // Only book items that already have customData are processed. Every other item returns
        // false at once.
        if (it == null || it.m_customData == null || !MagiaBookAccess.IsBookItem(it)) return false;
        // Checks whether any enchantment key or inherited amulet key is present. When none is, the
        // method returns false, so the counter and the log only react to a real removal.
        bool any = it.m_customData.ContainsKey(KeyRune) || it.m_customData.ContainsKey(KeyCharge) || it.m_customData.ContainsKey(KeyVer)
                   || it.m_customData.ContainsKey(KeyName)
                   || it.m_customData.ContainsKey("MR_Ench_Efekt") || it.m_customData.ContainsKey("MR_Ench_Poziom")
                   || it.m_customData.ContainsKey("MR_Ench_Esencja") || it.m_customData.ContainsKey("MR_Ench_Wl");
        foreach (string k in s_bookAmuletKeys) any |= it.m_customData.ContainsKey(k);     // także klucze amuletu
        if (!any) return false;
        // Erase does not remove KeyName, so the name is removed here separately, along with the
        // amulet keys.
        Erase(it);                                        // v1-własne + mechanika v2
        it.m_customData.Remove(KeyName);
        foreach (string k in s_bookAmuletKeys) it.m_customData.Remove(k);
        BooksStripped++;
        MagiaLog.Once("book.strip.ench", "Księga run: usunięto dane zaklęcia z Księgi (nie zaklina się)", LogLevel.Warning);
        return true;
    }

    // Per-klucz: usuwa tylko klucze zaklęcia.
    internal static void Erase(ItemDrop.ItemData it)
    {
        // Removes the rune, charge, version, effect and level keys but keeps KeyName, so a custom
        // name outlives un-enchanting.
        if (it == null || it.m_customData == null) return;
        it.m_customData.Remove(KeyRune);
        it.m_customData.Remove(KeyCharge);
        it.m_customData.Remove(KeyVer);
        it.m_customData.Remove("MR_Ench_Efekt");
        it.m_customData.Remove("MR_Ench_Wl");
        it.m_customData.Remove("MR_Ench_Poziom");
        it.m_customData.Remove("MR_Ench_Esencja");
    }

    // --- receptura ---

    // zwraca listę „prefab, ilość" albo null (runa poza zakresem)
    internal static List<KeyValuePair<string, int>> CostFor(int rune)
    {
        // Returns null for an out-of-range rune. Otherwise the index is cast to MagiaRuneId, and
        // the amulet recipe for that rune is reused.
        if (rune < 0 || rune >= 24) return null;
        return MagiaAmulet.RecipeFor((MagiaRuneId)(byte)rune);
    }

    // --- bieżący ładunek vs. koszt + naliczenie ---

    // broń może dać efekt, gdy ma ładunek na koszt (albo jakikolwiek ładunek bez polityki)
    internal static bool WeaponReady(ItemDrop.ItemData it)
        => Has(it) && (MagiaEnchantPolicy.On ? MagiaItemEnergyRules.CanPay(ChargeOf(it), WeaponCost)
                                             : ChargeOf(it) > 0f);

    // Efekt broni płaci ładunkiem tylko wtedy, gdy faktycznie zadziałał.
    internal static bool TryEffect(ItemDrop.ItemData item, Func<bool> effect)
    {
        // When the item is not ready or no effect is given, the method returns false without
        // running the effect.
        if (!WeaponReady(item) || effect == null) return false;
        // With the policy off, the effect runs first. The && means SpendWeapon only deducts the
        // cost when the effect returned true.
        if (!MagiaEnchantPolicy.On) return effect() && SpendWeapon(item);
        // With the policy on, charging is handed to MagiaItemEnergyRules.TryEffect. It gets the
        // cost plus closures that read the charge through ChargeOf and write it through SetCharge.
        return MagiaItemEnergyRules.TryEffect(WeaponCost, () => ChargeOf(item), value => SetCharge(item, value), effect);
    }

    // broń traci 0,5 ładunku za udany efekt, sama noszona niczego nie zużywa
    internal static bool SpendWeapon(ItemDrop.ItemData it)
    {
        // Checks again on its own, so it can also be called directly without going through
        // TryEffect.
        if (!Has(it)) return false;
        float c = ChargeOf(it);
        // With the policy off, any positive charge is enough. Example: a charge of 0.3 passes and
        // becomes 0.3 − 0.5 = −0.2, which SetCharge then normalizes.
        if (MagiaEnchantPolicy.On ? !MagiaItemEnergyRules.CanPay(c, WeaponCost) : c <= 0f) return false;
        SetCharge(it, c - WeaponCost);
        return true;
    }

    // zbroja płaci stałą mocą za czas działania – koszt dla kroku dt (deltaTime)
    internal static float ArmourDrain(float dt) { return dt > 0f ? ArmourPerSec * dt : 0f; }

    // pakuje do 6 run po 5 bitów na gniazdo
    internal static int Pack(int[] runes)
    {
        // A null array gives 0. Entries beyond the sixth are not read.
        int v = 0;
        for (int i = 0; i < 6 && runes != null && i < runes.Length; i++)
        {
            // Example: runes {0, 5} become codes 1 and 6, giving 1 | (6 << 5) = 1 + 192 = 193. Six
            // slots of 5 bits use 30 bits, so the result stays a non-negative int.
            int code = (runes[i] >= 0 && runes[i] < 24) ? runes[i] + 1 : 0;     // 0=puste, 1..24=runa
            v |= code << (i * 5);
        }
        return v;
    }

    internal static int Unpack(int mask, int slot)
    {
        // Example: Unpack(193, 1) gives ((193 >> 5) & 31) − 1 = 6 − 1 = 5, and slot 0 gives (193 &
        // 31) − 1 = 0. A slot outside 0–5 gives -1.
        return slot < 0 || slot >= 6 ? -1 : ((mask >> (slot * 5)) & 31) - 1;            // -1=puste
    }

    // --- od strony gracza: warunki, etykiety, opisy ---

    // runa do poświaty (-1, gdy przedmiot nie jest zaklęty)
    internal static int GlowRune(ItemDrop.ItemData it)
    {
        // Gives -1 for an item that is not enchanted, so it never exposes a rune read from
        // leftover keys.
        if (!Has(it)) return -1;
        return RuneOf(it);
    }

    // czy runa świeci (działa): broń pod polityką musi mieć ładunek na koszt, reszta dowolny ładunek
    internal static bool Lit(ItemDrop.ItemData it)
        => Has(it) && MagiaEnchantLevels.Enabled(it)
           && ((!MagiaEnchantPolicy.On || Scope(it) != ScopeWeapon) ? ChargeOf(it) > 0f : WeaponReady(it));

    /// <summary>
    /// Gives the scope label shown in the tooltip. Any unknown code shows a dash.
    /// </summary>
    internal static string ScopeName(int s)
    {
        switch (s)
        {
            case ScopeWeapon: return "Broń";
            case ScopeArmour: return "Zbroja";
            default: return "—";
        }
    }

    internal static string Effect(int rune, int scope)
    {
        string core = EffectCore(rune, scope);
        // The policy notes are added on a new line only when the rune has effect text, so an
        // unknown rune still yields an empty string.
        return core + (MagiaEnchantPolicy.On && core.Length > 0 ? "\n" + MagiaEnchantPolicy.Notes(rune, scope) : "");
    }

    private static string EffectCore(int rune, int scope)
    {
        // Out-of-range runes and items without a scope have no description.
        if (rune < 0 || rune >= 24 || scope == ScopeNone) return "";
        bool weapon = scope == ScopeWeapon;
        // The index is cast through byte to MagiaRuneId. A rune with no case here falls to the
        // default branch and gets an empty string.
        switch ((MagiaRuneId)(byte)rune)
        {
            case MagiaRuneId.Light:
                // The weapon text for this rune depends on whether MagiaEnchantReactions is on.
                // Naudiz follows the same pattern further down.
                if (weapon && MagiaEnchantReactions.On)
                    return "Oślepienie: 40% szansy na 3 s bez śledzenia wzrokiem. Zwykły przeciwnik gubi aktualnie śledzonego gracza; nadal słyszy i kończy rozpoczęty atak. Boss zachowuje cel i ma dotychczas ograniczony zasięg wzroku.";
                return weapon
                    ? "Oślepienie: 40% szansy, cel przez 3 s widzi 60% słabiej (potwór z 30 m widzi Cię dopiero z 12 m); działa tylko na wzrok – cel nie chybia częściej"
                    : "Widzenie w nocy: w nocy i w jaskini światło 20 m tylko dla Ciebie";
            case MagiaRuneId.Kenaz:
                return weapon
                    ? "Podpalenie: 25% szansy, cel płonie 5 s, 6 ognia na sekundę (dzik traci razem 30 zdrowia); zwierzę zabite w płomieniach zostawia pieczone mięso"
                    : "Żar: obrażenia od ognia i lawy o 70% mniejsze, a podpalenie gaśnie po połowie czasu (surtling pluje ogniem za 30 – dostajesz 9; lawa za 100 – dostajesz 30; podpalenie na 6 s pali 3 s)";
            case MagiaRuneId.Pertho:
                return weapon
                    ? "Surowiec: 10% szansy na +1 łup z drzewa, skały, rudy i zwierzęcia (z 10 drzew średnio 1 kłoda więcej)"
                    : "Unik: 15% szansy, że cios chybi (z 20 ciosów trolla średnio 3 obok)";
            case MagiaRuneId.Ansuz:
                return weapon
                    ? "Naznaczenie: każdy cios naznacza cel – świeci przez ściany dla całej drużyny, a każdy kolejny cios tą bronią dokłada 1% obrażeń od każdego gracza, najwyżej 15% po 15 ciosach (boss 1/3); naznaczenie i premia zostają na celu do jego śmierci (troll po 15 ciosach – cios kolegi za 100 zadaje mu 115)"
                    : "Ciche kroki: kroki słychać o połowę słabiej, a skradanie nie zużywa wytrzymałości (draugr słyszący Cię z 20 m słyszy z 10 m)";
            case MagiaRuneId.Uruz:
                return weapon
                    ? "Byczy cios: każdy cios w ten sam cel dokłada 2% szansy na wytrącenie z równowagi (przerywa atak), najwyżej 20%; po wytrąceniu od zera, boss 1/3 (po 10 ciosach w draugra szansa 20%)"
                    : "Siła tura: +25 maksymalnego zdrowia i +100 udźwigu za każdą część zbroi Uruz (4 części = +100 zdrowia, +400 udźwigu)";
            case MagiaRuneId.Thurisaz:
                return weapon
                    ? "Rozprysk: 15% obrażeń każdego ciosu dostaje każdy inny wróg w 4 m od trafionego (najwyżej 5); działa tylko, gdy obok jest inny wróg, bez łańcucha (cios za 60 w jednego z trzech greydwarfów – dwaj pozostali dostają po 9)"
                    : "Ciernie: wróg, który uderzy Cię wręcz (także w tarczę), krwawi 3 na sekundę przez 5 s, boss 1 na sekundę (szkielet traci 15 zdrowia)";
            case MagiaRuneId.Raidho:
                return weapon
                    ? "Zawieszenie: po trafieniu 15% szansy, że wróg wisi 2 s w powietrzu ok. 1,5 m nad ziemią i nie może się ruszyć; ten sam cel najwyżej raz na 8 s; nie bossy ani stwory latające (greydwarf zawisa, a Ty bijesz dalej)"
                    : "Miękkie lądowanie: obrażenia od upadku o połowę mniejsze za 1 energii z ładunku zbroi za każdy metr ponad 4 m (skok z 10 m: 6 energii, zamiast 37 zdrowia tracisz 19); bez pełnej opłaty ochrona proporcjonalnie mniejsza";
            case MagiaRuneId.Gebo:
                // The Gebo branches are checked in order: the weapon text with reactions and flow
                // mode, then the armour text, then a weapon text that depends on whether the
                // policy is on and flow mode is set.
                if (weapon && MagiaEnchantReactions.On && MagiaEnchantPolicy.FlowMode)
                    return "Dar z broni: potwierdzona rana otwiera przekazanie do noszonego amuletu lub pierścienia — 15% rzeczywiście odebranego zdrowia, najwyżej 6 Y na cały atak. Przekazana energia schodzi z zapasu broni, dodatkowo 0,5 Y za skuteczny dar.";
                if (!weapon)
                    return "Dzielenie: 30% leczenia, które dostajesz, trafia też do najbliższego gracza w 10 m, bez zabierania Tobie (miód daje Ci 50 – kolega obok dostaje 15)";
                return MagiaEnchantPolicy.On && MagiaEnchantPolicy.FlowMode
                    ? "Dar: 15% obrażeń po odpornościach celu zasila noszony amulet lub pierścień, najwyżej 6 Y na cios. Własna broń nie jest ładowana. Gdy odbiorcy są pełni albo ich brak, efekt nie pobiera opłaty."
                    : "Dar: 15% zadanych obrażeń wraca jako eitr, najwyżej 6 na cios (cios za 40 daje 6 eitru)";
            case MagiaRuneId.Wunjo:
                return weapon
                    ? "Zew dziczy: 20% szansy, że najbliższe dzikie zwierzę (dzik, lox, niedźwiedź, askvin) w 25 m od trafionego wroga rzuci się na niego na 15 s, najwyżej raz na 15 s; nie na bossy (bijesz greydwarfa na łące – dzik obok atakuje go razem z Tobą)"
                    : "Wypoczęty trwa o 25% dłużej (10 min starcza na 12,5 min)";
            case MagiaRuneId.Dance:
                return weapon
                    ? "Pogromca umarłych: nieumarli (draugry, szkielety, duchy, upiory) dostają trzy razy większe obrażenia (+200%, sumuje się z naznaczeniem Ansuz i piętnem Mannaz; cios za 40 w draugra zadaje 120); płaci tylko za cios w nieumarłego"
                    : "Chłód grobu: wrodzy nieumarli przy Tobie ruszają się i atakują o 20% wolniej (do 5 m)";
            case MagiaRuneId.Naudiz:
                if (weapon && MagiaEnchantReactions.On)
                    return "Rana głodu: odzyskujesz 10% zdrowia faktycznie odebranego przeciwnikom po bloku i pancerzu, najwyżej 8 łącznie na jeden atak. Pełne zdrowie nie zużywa opłaty. Berkano wzmacnia odzysk.";
                return weapon
                    ? "Kradzież życia: każde trafienie leczy Cię o 10% zadanych obrażeń, najwyżej 8 na cios (cios za 60 w trolla leczy 6); do wyboru także Rana (krwawienie 3 na sekundę przez 5 s)"
                    : "W potrzebie: poniżej 25% zdrowia obrażenia −20% (cios za 30 zadaje 24)";
            case MagiaRuneId.Isaz:
                // The text tells players that a pickaxe carrying this rune has its own effect. The
                // description itself does not depend on the tool.
                return weapon
                    ? "Szron: 25% szansy, cel porusza się o 40% wolniej przez 4 s; boss 8% i 13% wolniej (wilk biegnący 8 m/s przez 4 s biegnie ok. 5 m/s); kilof z runą Isaz ma osobny efekt – Lodowy kilof (szybszy zamach, +30% w skały i rudy)"
                    : "Lodowa skóra: obrażenia od mrozu o połowę mniejsze, bez Zamarzania, bez ślizgania na lodzie (oddech Moder za 50 mrozu zadaje 25)";
            case MagiaRuneId.Jeran:
                return weapon
                    ? "Łowy: zwierzę zabite tą bronią – 35% szansy na +1 łup (mięso albo skóra), nie dotyczy bossów (z 10 dzików średnio 3–4 sztuki więcej); kosa albo motyka z runą Jera ma osobny efekt – Plon (zbiór roślin: 25% szansy na +1 sztukę)"
                    : "Zapasy: miody (mikstury) działają o 30% dłużej (miód mrozu na 10 min działa 13 min)";
            case MagiaRuneId.Eihwaz:
                return weapon
                    ? "Korzeń: 28% szansy, cel nie rusza się 3 s, ten sam cel najwyżej raz na 8 s; boss 9% i 0,7 s (szarżujący dzik stoi 3 s w korzeniach)"
                    : "Pływak: sprint i pływanie o 15% szybsze (sprint razem najwyżej +20%); kondycja bez zmian; udźwig daje dziś tylko zbroja Uruz";
            case MagiaRuneId.Algiz:
                return weapon
                    ? "Ostrożność: trafiony wróg przez 8 s po każdym swoim ataku czeka 2 s dłużej, zanim zaatakuje znowu; nie działa na bossy (wilk gryzący co 2 s gryzie co 4 s)"
                    : "Siła chowańców: Twoje chowańce Algiz (także nietoperze) zadają o 25% więcej (wilk-chowaniec za 40 zadaje 50); płaci, gdy masz żywego chowańca Algiz";
            case MagiaRuneId.Tiwaz:
                return weapon
                    ? "Pośpiech Tyra: po każdym ciosie, który Cię dosięgnie, przez 5 s atakujesz tą bronią o 20% szybciej (troll Cię uderzył – trzy ciosy zamiast dwóch i pół)"
                    : "Niezłomność: smoła nie spowalnia, a ciosy nie wytrącają Cię z równowagi (troll nie przerwie Ci ataku zachwianiem)";
            case MagiaRuneId.Berkano:
                return weapon
                    ? "Odnowa: zabicie wroga leczy o 15, a potem przez 5 s 2 zdrowia na sekundę (razem 25 zdrowia)"
                    : "Regeneracja: +0,5 zdrowia/s (30 na minutę)";
            case MagiaRuneId.Ehwaz:
                return weapon
                    ? "Zamęt: 20% szansy, że trafiony wróg przez 5 s atakuje najbliższego sojusznika w 12 m (a ten mu oddaje), najwyżej raz na 20 s; nie działa na bossy, graczy, oswojone, przywołańce ani Dvergrów (trafiasz jednego z trzech greydwarfów – przez 5 s bije swojego kompana)"
                    : "Dominacja: gdy stwór Cię uderzy, 15% szansy, że wrogowie w 8 m od Ciebie uciekną przez 4 s (ok. kilkunastu metrów), najwyżej raz na 30 s; bossy nie uciekają (trzy wilki uciekają, masz czas na miód)";
            case MagiaRuneId.Mannaz:
                return weapon
                    ? "Piętno: każdy cios oznacza cel na 20 s (od ostatniego ciosu) – oznaczony cel dostaje o 20% więcej obrażeń od każdego gracza, boss o 7%; sumuje się z naznaczeniem Ansuz (troll z piętnem i 15 stosami Ansuz – cios za 100 zadaje 135)"
                    : "Przeciw ludziom: Fulingi, bandyci i inni ludzie, Dvergrowie, Szkielety, Draugry, Spaleni i Upadli Wojownicy zadają Ci o 25% mniej (Fuling berserker za 80 – dostajesz 60)";
            case MagiaRuneId.Laguz:
                return weapon
                    ? "Fala: cel Mokry albo stojący w wodzie dostaje o 25% więcej obrażeń, boss o 8% (cios za 40 w mokrego draugra zadaje 50); broń sama nie moczy celu; płaci tylko za taki cios"
                    : "Nieprzemakalność: nigdy nie jesteś Mokry – deszcz, burza ani wyjście z wody nie dają statusu Mokry (Zimno zostaje); płaci tylko w deszczu, w wodzie albo gdy coś Cię zmoczyło";
            case MagiaRuneId.Ingwaz:
                return weapon
                    ? "Wysyp: po ciosie 15% szansy, że ze stwora wypadnie jedna sztuka materiału z jego łupu (bez trofeów), najwyżej 2 z jednego stwora; nie działa na bossy (bijesz dzika – wypada skóra albo mięso); siekiera i kilof z tą runą to narzędzie – Żyła surowca"
                    : "Budowniczy: spadające drzewa i kłody, walące się budowle i spadające kamienie nie ranią, a części postawione w tej zbroi mają o 20% więcej wytrzymałości (ściana z drewna 400 → 480); płaci, gdy trzymasz siekierę, kilof albo młot";
            case MagiaRuneId.Dagaz:
                return weapon
                    ? "Brzask: każdy cios oznacza cel na 10 s (od ostatniego ciosu) – cel dostaje o 15% więcej obrażeń od każdej zaklętej broni każdego gracza, boss o 5%; sumuje się z naznaczeniem Ansuz i piętnem Mannaz (cios kolegi zaklętym mieczem za 100 zadaje 115)"
                    : "Przez mgłę: we mgle i na Bagnach widzisz ok. 50% dalej (zamiast 20 m – 30 m)";
            // Each of these strings contains its own worked numbers. A change to an effect's
            // numbers needs a matching change to its text here.
            case MagiaRuneId.Shelter:
                return weapon
                    ? "Obrona domu: w bazie lub w zasięgu Twojej osłony zadajesz o 25% więcej, boss 1/3 (najazd: cios za 50 w greydwarfa zadaje 62)"
                    : "Bezpieczny dom: w bazie dostajesz 15% mniej obrażeń (40 → 34)";
            case MagiaRuneId.Fehu:
                return weapon
                    ? "Bogactwo: zabity wróg – 25% szansy na 5–15 monet, boss zawsze 50"
                    : "Kowal: założone przedmioty zużywają się o 20% wolniej (miecz na 100 ciosów wytrzymuje 125)";
            default:
                return "";
        }
    }

    internal static string CostText(int scope)
    {
        switch (scope)
        {
            // This text is written by hand with a Polish decimal comma. It must follow WeaponCost
            // and ArmourPerSec when those constants change.
            case ScopeWeapon: return "0,5 ładunku za udany efekt";
            case ScopeArmour: return "0,02 ładunku/s, gdy działa";
            default: return "";
        }
    }

    // dodatek do podpowiedzi przedmiotu (pusty, jeśli przedmiot nie jest zaklęty)
    internal static string TooltipLine(ItemDrop.ItemData it)
    {
        // An item that is not enchanted adds nothing to the tooltip.
        if (!Has(it)) return "";
        int rune = RuneOf(it);
        int scope = Scope(it);
        float ch = ChargeOf(it);
        string name = NameOf(it);
        // The effect text is shown only for items that MagiaEnchantLevels.IsLegacy accepts, while
        // every enchanted item gets MagiaEnchantLevels.TooltipLines. The charge is formatted in
        // the current culture. At zero or below, the tooltip adds a warning that the rune does not
        // work.
        return (name.Length > 0 ? "\n\n<color=#ffe08a>Nazwa:</color> " + name : "")
               + "\n\n<color=#ffe08a>Runa:</color> " + MagiaAmulet.RuneName(rune) + " (" + ScopeName(scope) + ")"
               + (MagiaEnchantLevels.IsLegacy(it) ? "\n<color=#e8c96a>" + Effect(rune, scope) + "</color>" : "")
               + MagiaEnchantLevels.TooltipLines(it)
               + "\n<color=#ffe08a>Ładunek:</color> " + ch.ToString("0.###") + " / " + Mathf.FloorToInt(Capacity)
               + (ch <= 0f ? "  <color=#ff8a6a>(pusty – runa nie działa; naładuj Gebo lub w Kręgu)</color>" : "")
               + "\n<color=#a0a0a0>Koszt: " + CostText(scope) + "</color>"
               + (MagiaEnchantPolicy.On ? "\n<color=#ffe08a>Stan:</color> " + MagiaEnchantPolicy.State(it) : "");
    }

    // --- serializacja przedmiotu do gniazda w Kręgu ---

    internal static string Serialize(ItemDrop.ItemData it)
    {
        // A null item gives an empty string. Callers treat "" as a failure.
        if (it == null) return "";
        try
        {
            // jednoslotowy ekwipunek zapisuje przedmiot razem z customData
            Inventory inv = new Inventory("mr_ench", null, 1, 1);
            // The equipped flag, grid position and stack are reset on the result of Clone, not on
            // the item that was passed in.
            ItemDrop.ItemData copy = it.Clone();
            copy.m_equipped = false;
            copy.m_gridPos = new Vector2i(0, 0);
            copy.m_stack = 1;
            // If the clone does not fit into the slot, the result is "".
            if (!inv.AddItem(copy)) return "";
            ZPackage pkg = new ZPackage();
            inv.Save(pkg);
            // The saved package bytes are encoded as Base64 so the item can be stored as a string.
            return System.Convert.ToBase64String(pkg.GetArray());
        }
        catch (Exception e) { MagiaLog.Site("MagiaEnchant.Serialize", e); return ""; }
    }

    internal static ItemDrop.ItemData Deserialize(string blob)
    {
        // An empty or null blob returns null without trying to decode it.
        if (string.IsNullOrEmpty(blob)) return null;
        try
        {
            Inventory inv = new Inventory("mr_ench", null, 1, 1);
            inv.Load(new ZPackage(System.Convert.FromBase64String(blob)));
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // Only the first item of the loaded inventory is returned. An empty inventory gives
            // null.
            return items.Count > 0 ? items[0] : null;
        }
        catch (Exception e) { MagiaLog.Site("MagiaEnchant.Deserialize", e); return null; }
    }

    /// <summary>
    /// Gives the name of the drop prefab, or "" when the item has none.
    /// </summary>
    internal static string PrefabOf(ItemDrop.ItemData it)
        => it?.m_dropPrefab != null ? it.m_dropPrefab.name : "";

    // Przedmiot wraca do ekwipunku; gdy się nie mieści, upada przed graczem.
    internal static void Give(Player p, string blob, float charge)
    {
        // A null player is ignored. Nothing is deserialized or dropped.
        if (p == null) return;
        ItemDrop.ItemData item = Deserialize(blob);
        if (item == null)
        {
            // The warning is throttled to once per 10 s under one key, so repeated failures do not
            // flood the log.
            MagiaLog.Throttled("ench-give", "Nie udało się odtworzyć przedmiotu z gniazda Kręgu",
                10f, LogLevel.Warning);
            return;
        }
        item.m_equipped = false;
        // A book item is stripped and keeps no charge. Any other item has its stored charge
        // replaced by the value passed in.
        if (!StripBook(item)) SetCharge(item, charge);
        Inventory inv = p.GetInventory();
        // The item goes into the inventory only if CanAddItem and AddItem both succeed. Otherwise
        // it is dropped.
        if (inv != null && inv.CanAddItem(item, 1) && inv.AddItem(item)) return;
        try
        {
            // The drop point is 0.6 m in front of the player and 1 m up. A failure here is only
            // logged, so the item is then neither placed nor dropped.
            ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward * 0.6f + Vector3.up, Quaternion.identity);
        }
        catch (Exception e) { MagiaLog.Site("MagiaEnchant.Give#1", e); }
    }

    /// <summary>
    /// Amulet keys that StripBook removes from books. The first entry is the key that Engrave
    /// writes for an amulet's rune.
    /// </summary>
    internal static readonly string[] s_bookAmuletKeys =
    {
        "mr_amulet_runa", "mr_amulet_nazwa", "mr_amulet_eitr", "mr_amulet_efekt", "mr_amulet_poziom", "mr_amulet_esencja"
    };
}

/*
 * Stores one enchantment per item (effect id, level and the Essence paid in) in the item's custom
 * data, with a separate key set for amulets and rings. It reads that record back, moving older
 * records onto the current effect definitions as it goes. The record travels between items as a
 * tagged "MRFX:id:level:essence" string, and Essence is taken and refunded through the inventory
 * helpers, with costs and shares from admin-locked config. A static aggregator collects the levels
 * of worn armour, jewel slots and the held weapon for effect lookups. Call BeginArmour before a
 * round of NoteArmour calls, then read through Lvl, Val or EnchantCarry.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEnchantLevels
    {
        // v0.40.341/350/575: config synchronizowany serwer→klienci.
        internal static void Bind(ConfigFile cfg)
        {
            // One attributes object marks all four entries admin-only, so only an admin can change
            // them.
            var locked = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // The allowed range is 0–999. RetuneCost falls back to the same 2 when Bind has not
            // run yet.
            s_retune      = cfg.Bind(Section, "ZaklinaniePrzestrojenieV1", 2,
                new ConfigDescription("0.40.513: koszt w Esencji zmiany efektu w tej samej runie (przestrojenie); poziom spada o 1.",
                    new AcceptableValueRange<int>(0, 999), locked));
            // The share is 0–1 and is applied by OnRuneChanged through RefundShare.
            s_refund      = cfg.Bind(Section, "ZaklinanieZwrotZmianyRunyV1", 0.5f,
                new ConfigDescription("0.40.513: jaka część Esencji wydanej na poziomy wraca przy zmianie runy (0,5 = połowa, w dół).",
                    new AcceptableValueRange<float>(0f, 1f), locked));
            s_enchCarry   = cfg.Bind(Section, "ZaklinanieUdzwigMaksV1", 500f,
                new ConfigDescription("0.40.513: najwyższy łączny udźwig ze stałych zaklęć (0.40.593: tylko zbroja Uruz – +100 już z jednej części, kolejne nie dokładają; dawne Juczny szlak, Brzemię cisu i Barki tura usunięte).",
                    new AcceptableValueRange<float>(0f, 5000f), locked));
            // The description treats 0 as "no limit". TotalCarryCap passes the 0 through
            // unchanged, so callers must handle it.
            s_totalCarry = cfg.Bind(Section, "UdzwigCalkowityMaksV1", 1450f,
                new ConfigDescription("0.40.513 (Telnoza): najwyższy KOŃCOWY udźwig gracza – po wszystkim: baza gry, zaklęcia, Eihwaz E, Megingjord, miody, moce i statusy także z innych modów. 0 = bez limitu.",
                    new AcceptableValueRange<float>(0f, 100000f), locked));
        }

        /// <summary>
        /// The level costs are fixed in code and have no config entry. They feed CostTo.
        /// </summary>
        internal static int CostP2 { get { return 5; } }
        internal static int CostP3 { get { return 12; } }
        /// <summary>
        /// Each getter returns the Bind default while its entry is null. It also clamps again, so a
        /// value edited outside the declared range still gives a cost of at least 0 and a share
        /// within 0..1.
        /// </summary>
        internal static int RetuneCost { get { return s_retune == null ? 2 : Math.Max(0, s_retune.Value); } }
        internal static float RefundShare { get { return s_refund == null ? 0.5f : Mathf.Clamp01(s_refund.Value); } }
        internal static float EnchantCarryCap { get { return s_enchCarry == null ? 500f : Mathf.Max(0f, s_enchCarry.Value); } }
        internal static float TotalCarryCap { get { return s_totalCarry == null ? 1450f : Mathf.Max(0f, s_totalCarry.Value); } }

        /// <summary>
        /// Delegates to the rules class with the fixed level-2 and level-3 costs.
        /// </summary>
        internal static int CostTo(int level)
        {
            return MagiaEnchantFxRules.CostTo(level, CostP2, CostP3);
        }

        // ---------------- Rodzaj i skala znaku ----------------
        // v0.40.327: amulet i pierścień mają WŁASNE klucze — nigdy nie
        // trafiają do broni/zbroi.
        internal const string KeyFx  = "MR_Ench_Efekt";
        /// <summary>
        /// These keys are used for weapons, armour and tools. Jewels read and write the Am* keys
        /// instead, chosen by Jewel().
        /// </summary>
        internal const string KeyLvl = "MR_Ench_Poziom";
        internal const string KeyEss = "MR_Ench_Esencja";
        internal const string KeyOn  = "MR_Ench_Wl";      // włączony (brak = włączony)

        internal const string AmKeyFx  = "mr_amulet_efekt";
        internal const string AmKeyLvl = "mr_amulet_poziom";
        internal const string AmKeyEss = "mr_amulet_esencja";
        /// <summary>
        /// The prefix marks a packed record. IsPacked compares it ordinally, and Unpack strips it
        /// before splitting.
        /// </summary>
        internal const string PackTag = "MRFX:";
        /// <summary>
        /// All four config entries share this section.
        /// </summary>
        internal const string Section = "11 - Eitr z run (synchronizowane z serwera)";

        private static ConfigEntry<int> s_retune;
        private static ConfigEntry<float> s_refund;
        private static ConfigEntry<float> s_enchCarry;
        private static ConfigEntry<float> s_totalCarry;

        /// <summary>
        /// Every key selector and several read/write paths branch on this test. It decides which
        /// key set an item uses.
        /// </summary>
        internal static bool Jewel(ItemDrop.ItemData it) { return MagiaAmulet.IsAmulet(it); }

        // 0 nie, 1 broń, 2 zbroja, 3 amulet/pierścień, 4 narzędzie
        // (kilof, siekiera lub narzędzie zbierające, gdy runa ma efekt narzędzia).
        internal static int ScopeOf(ItemDrop.ItemData it)
        {
            // Jewels are checked before the general scope, so an amulet or ring is always scope 3
            // whatever MagiaEnchant.Scope says.
            if (it == null) return 0;
            if (Jewel(it)) return 3;
            int s = MagiaEnchant.Scope(it);
            // Only weapon-scope items can become tools. The item must match one of the two tool
            // tests for its rune, and the rune must have tool effects at all.
            if (s == 1 && ((MagiaEnchantFxRules.ToolFor(RuneOf(it), IsPickaxe(it), IsHarvestTool(it))
                         || MagiaEnchantFxRules.ToolFor597(RuneOf(it), IsPickaxe(it), IsAxe(it)))
                         && MagiaEnchantFxRules.HasTool(RuneOf(it))))
                return 4;
            // Any scope value other than 1 or 2 collapses to 0 (not enchantable).
            switch (s)
            {
                case 2: return 2;
                case 1: return 1;
            }
            return 0;
        }
        internal static int RuneOf(ItemDrop.ItemData it) { return MagiaChargeable.RuneOf(it); }

        // v0.40.597: siekiera = SkillType.Axes.
        internal static bool IsAxe(ItemDrop.ItemData it)
        {
            // An item counts as an axe only by its skill type. A null item or shared data gives
            // false.
            return it != null && it.m_shared != null && it.m_shared.m_skillType == Skills.SkillType.Axes;
        }

        // v0.40.338: kilof i zbieracz (rolnictwo albo wszystko, co zbiera plony).
        internal static bool IsPickaxe(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared != null && it.m_shared.m_skillType == Skills.SkillType.Pickaxes;
        }
        internal static bool IsHarvestTool(ItemDrop.ItemData it)
        {
            // An item is a harvest tool if it uses the Farming skill or its attack has the harvest
            // flag.
            return it != null && it.m_shared != null && (it.m_shared.m_skillType == Skills.SkillType.Farming
                || (it.m_shared.m_attack != null && it.m_shared.m_attack.m_harvest));
        }

        // ---------------- Odczyt i zapis ----------------

        private static string KFx(ItemDrop.ItemData it) { return Jewel(it) ? AmKeyFx : KeyFx; }
        /// <summary>
        /// Same key split as for the effect: jewels use the amulet keys.
        /// </summary>
        private static string KLvl(ItemDrop.ItemData it) { return Jewel(it) ? AmKeyLvl : KeyLvl; }
        private static string KEss(ItemDrop.ItemData it) { return Jewel(it) ? AmKeyEss : KeyEss; }

        /// <summary>
        /// Returns null for a missing item, dictionary or key, so null always means "not stored".
        /// </summary>
        private static string Raw(ItemDrop.ItemData it, string key)
        {
            string v;
            return it != null && it.m_customData != null && it.m_customData.TryGetValue(key, out v) ? v : null;
        }

        private static int RawInt(ItemDrop.ItemData it, string key, int def)
        {
            string v = Raw(it, key);
            int r;
            // Parsing uses the invariant culture. An absent or unparsable value gives def.
            return v != null && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : def;
        }

        // Czy nowoczesny klucz istnieje — po nim rozpoznajemy "jeszcze nie
        // ruszane" i wtedy sięgamy po stary wzór do migracji.
        internal static bool HasFxKey(ItemDrop.ItemData it) { return Raw(it, KFx(it)) != null; }

        /// <summary>
        /// Resolves the effect definition for the item and is not a pure read: two cases rewrite
        /// custom data. Otherwise it returns the stored definition if it is allowed for the current
        /// rune and scope. Failing that, it tries a legacy migration (only when no modern key
        /// exists) and finally falls back to the default for the rune and scope. It returns null
        /// when the item has no rune or its scope is 0.
        /// </summary>
        internal static MagiaEnchantFxRules.Def DefOf(ItemDrop.ItemData it)
        {
            int rune = RuneOf(it);
            int sc = ScopeOf(it);
            if (rune < 0 || sc == 0) return null;
            string id0 = Raw(it, KFx(it));
            MagiaEnchantFxRules.Def d = MagiaEnchantFxRules.Find(id0);
            // v0.40.579: cis – zaklinalny, nie wycofany. Zaklęty cis
            // staje się od razu biżuterią – nie czeka na kolejne zaklinanie.
            if (id0 == "eihwaz.bizuteria.cis" && d != null && it.m_customData != null)
            {
                // An exact stored id of this cis effect is re-saved under the id Find resolves it
                // to, at level 2, on every read. The next block excludes this id, so it is not
                // handled twice.
                it.m_customData[KFx(it)] = d.Id;
                it.m_customData[KLvl(it)] = 2.ToString(CultureInfo.InvariantCulture);
            }
            // v0.40.589 (kontrakt U): runowy wzór przejeżdża na stałą.
            if (d != null && id0 != d.Id && id0 != "eihwaz.bizuteria.cis"
                && d.Rune == rune && it.m_customData != null)
            {
                // This runs when Find resolves the stored id to a definition with a different id
                // on the item's own rune. The id, the level (as LevelFor gives it for 2) and the
                // rune key are rewritten, and a throttled warning is logged.
                it.m_customData[KFx(it)] = d.Id;
                it.m_customData[KLvl(it)] = MagiaEnchantFxRules.LevelFor(d, 2).ToString(
                    CultureInfo.InvariantCulture);
                it.m_customData[Jewel(it) ? "mr_amulet_runa" : "MR_Ench_Rune"] =
                    d.Rune.ToString(CultureInfo.InvariantCulture);
                MagiaLog.Throttled("ench-move",
                    "Zaklinanie (0.40.589): " + id0 + " → " + d.Id + " (runa "
                    + MagiaAmulet.RuneName(d.Rune) + ")", 10f, LogLevel.Warning);
            }
            // Allowed is checked against the current rune and scope, so an effect stored for
            // another rune or slot type falls through.
            if (MagiaEnchantFxRules.Allowed(d, rune, sc)) return d;
            // Brak nowego klucza: ewentualna migracja starego wzoru.
            int oldRune, newLvl;
            string newId;
            // The stored rune key is preferred for migration. If none is valid, the item's current
            // rune is used.
            int storedForPolicy = Jewel(it) ? MagiaAmulet.StoredRune(it) : StoredRune(it);
            if (storedForPolicy < 0) storedForPolicy = rune;
            // Migration is tried only when the modern key is absent. Its result is accepted only
            // if it belongs to the item's current rune; otherwise the rune/scope default is
            // returned.
            if (!HasFxKey(it) && MagiaEnchantFxRules.Migrate(storedForPolicy, sc,
                out oldRune, out newId, out newLvl))
            {
                d = MagiaEnchantFxRules.Find(newId);
                if (d != null && d.Rune == rune) return d;
            }
            return MagiaEnchantFxRules.Default(rune, sc);
        }

        /// <summary>
        /// With a modern key, the stored level is used, or the definition's start level if none is
        /// stored. Without one, 2 is passed. Either way LevelFor normalises the value for the
        /// definition. DefOf may rewrite data first.
        /// </summary>
        internal static int LevelOf(ItemDrop.ItemData it)
        {
            MagiaEnchantFxRules.Def d = DefOf(it);
            if (d == null) return 0;
            // 0.40.589: bez nowego klucza liczy się od razu najwyższy poziom.
            return MagiaEnchantFxRules.LevelFor(d, HasFxKey(it)
                ? RawInt(it, KLvl(it), MagiaEnchantFxRules.StartLevel(d)) : 2);
        }

        /// <summary>
        /// A missing or negative Essence value reads as 0.
        /// </summary>
        internal static int SpentOf(ItemDrop.ItemData it) { return Math.Max(0, RawInt(it, KEss(it), 0)); }

        internal static bool IsLegacy(ItemDrop.ItemData it)
        {
            MagiaEnchantFxRules.Def d = DefOf(it);
            return d != null && d.Legacy;
        }

        internal static string FxIdOf(ItemDrop.ItemData it)
        {
            MagiaEnchantFxRules.Def d = DefOf(it);
            return d == null ? null : d.Id;
        }

        // Zapis: efekt + poziom + włożona Esencja.
        internal static void Write(ItemDrop.ItemData it, MagiaEnchantFxRules.Def d, int level, int spent)
        {
            // A null item or definition writes nothing.
            if (it == null || d == null) return;
            // v0.39.64: księga nigdy nie dostaje znaku zaklinania.
            if (MagiaBookAccess.IsBookItem(it)) { MagiaEnchant.StripBook(it); return; }
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // v0.40.327: biżuteria zapisuje na swoich kluczach.
            it.m_customData[KFx(it)] = d.Id;
            // The level is normalised through LevelFor before storing, and spent is floored at 0.
            it.m_customData[KLvl(it)] = MagiaEnchantFxRules.LevelFor(d, level).ToString(CultureInfo.InvariantCulture);
            it.m_customData[KEss(it)] = Math.Max(0, spent).ToString(CultureInfo.InvariantCulture);
            // The version marker is written only for non-jewel items.
            if (!Jewel(it)) it.m_customData["MR_Ench_Ver"] = "2";
            // The rune key changes only when a valid stored rune differs from the definition's
            // rune and Moved reports that the effect id came from exactly the definition's rune.
            int have = Jewel(it) ? MagiaAmulet.StoredRune(it) : StoredRune(it);
            int oldRune, sc2 = ScopeOf(it); string msg;
            if (have >= 0 && have != d.Rune && MagiaEnchantFxRules.Moved(have,
                sc2, d.Id, out oldRune, out msg) && oldRune == d.Rune)
                it.m_customData[Jewel(it) ? "mr_amulet_runa" : "MR_Ench_Rune"] =
                    d.Rune.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the default effect for the item's rune and scope at its start level with 0
        /// Essence spent. If there is no default, nothing changes.
        /// </summary>
        internal static void WriteFresh(ItemDrop.ItemData it)
        {
            MagiaEnchantFxRules.Def d = MagiaEnchantFxRules.Default(RuneOf(it), ScopeOf(it));
            if (d != null) Write(it, d, MagiaEnchantFxRules.StartLevel(d), 0);
        }

        // v0.40.299 (Szef): stare zaklęcie NIE ginie. Jeśli zapis nie ma jeszcze
        // nowego klucza efektu, odczytujemy go przez starą ścieżkę i od razu
        // zapisujemy na nowych zasadach.
        internal static bool EnsureMigrated(ItemDrop.ItemData it)
        {
            // Returns true only when it actually wrote a migrated record. Any exception is logged
            // and gives false.
            try
            {
                // Items that already have a modern effect key are never migrated again.
                if (it == null || it.m_customData == null || HasFxKey(it)) return false;
                // The rune comes from the stored rune key, not from RuneOf, so an item with no
                // valid stored rune is skipped.
                int sc = ScopeOf(it), rune = Jewel(it) ? MagiaAmulet.StoredRune(it) : StoredRune(it);
                if (rune < 0 || sc == 0) return false;
                int oldRune, newLvl; string newId;
                if (!MagiaEnchantFxRules.Migrate(rune, sc, out oldRune, out newId, out newLvl)) return false;
                MagiaEnchantFxRules.Def d = MagiaEnchantFxRules.Find(newId);
                if (d == null) return false;
                // The rune key is rewritten before Write, so Write's own rune comparison reads the
                // migrated rune.
                if (oldRune != rune) it.m_customData[Jewel(it) ? "mr_amulet_runa" : "MR_Ench_Rune"] =
                    oldRune.ToString(CultureInfo.InvariantCulture);
                Write(it, d, newLvl, 0);
                MagiaLog.Throttled("ench-migr", "Zaklinanie (0.40.513): migracja " + MagiaChargeable.Label(it) + " → " + d.Name
                    + " P" + newLvl + (oldRune != rune ? " (runa " + MagiaAmulet.RuneName(oldRune) + ")" : ""), 10f, LogLevel.Warning);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLevels.EnsureMigrated", e); return false; }
        }

        // Runa przedmiotu – na NOWYM kluczu.
        private static int StoredRune(ItemDrop.ItemData it)
        {
            // Only values 0–23 count as a rune. Anything else, absent or unparsable, gives -1.
            string r = Raw(it, "MR_Ench_Rune");
            int v;
            return r != null && int.TryParse(r, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 0 && v < 24 ? v : -1;
        }

        // Paczka przepływa całość: id:poziom:esencja.
        internal static string Pack(ItemDrop.ItemData it)
        {
            // This gives an empty string when there is no definition. For example, id x, level 2
            // and 17 Essence pack as "MRFX:x:2:17". LevelOf resolves DefOf a second time.
            MagiaEnchantFxRules.Def d = DefOf(it);
            return d == null ? "" : PackTag + d.Id + ":" + LevelOf(it).ToString(CultureInfo.InvariantCulture)
                + ":" + SpentOf(it).ToString(CultureInfo.InvariantCulture);
        }

        // Nowy znak na surowym przedmiocie, z zerowym zapłaconym budżetem.
        internal static string PackNew(int rune)
        {
            // New records always use the jewel scope 3, the start level and 0 Essence.
            MagiaEnchantFxRules.Def d = MagiaEnchantFxRules.Default(rune, 3);
            return d == null ? "" : PackTag + d.Id + ":" + MagiaEnchantFxRules.StartLevel(d).ToString(CultureInfo.InvariantCulture) + ":0";
        }

        internal static bool IsPacked(string s) { return s != null && s.StartsWith(PackTag, StringComparison.Ordinal); }

        /// <summary>
        /// A tagged string restores the record, falling back to a fresh default when the effect
        /// does not fit the item. An untagged string clears jewel keys and tries a legacy
        /// migration. Errors are logged and swallowed.
        /// </summary>
        internal static void Unpack(ItemDrop.ItemData it, string packed)
        {
            if (it == null) return;
            try
            {
                if (IsPacked(packed))
                {
                    // The fields are id, level and Essence in that order. A missing or unparsable
                    // level becomes 1, and missing Essence becomes 0.
                    string[] f = packed.Substring(PackTag.Length).Split(':');
                    MagiaEnchantFxRules.Def d = f.Length >= 1 ? MagiaEnchantFxRules.Find(f[0]) : null;
                    int lvl, e;
                    lvl = f.Length >= 2 && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out e) ? e : 1;
                    int esc;
                    esc = f.Length >= 3 && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out esc) ? esc : 0;
                    int oldRune; string msg;
                    // When the effect is not allowed but Moved reports that it came from the
                    // definition's own rune, the rune key is set to that rune. Allowed is then
                    // evaluated again after the change.
                    if (d != null && !MagiaEnchantFxRules.Allowed(d, RuneOf(it), ScopeOf(it))
                        && it.m_customData != null
                        && MagiaEnchantFxRules.Moved(RuneOf(it), ScopeOf(it), f[0], out oldRune, out msg)
                        && oldRune == d.Rune)
                        it.m_customData[Jewel(it) ? "mr_amulet_runa" : "MR_Ench_Rune"] =
                            oldRune.ToString(CultureInfo.InvariantCulture);
                    // Write normalises the level and floors Essence. WriteFresh drops the packed
                    // level and Essence entirely.
                    if (MagiaEnchantFxRules.Allowed(d, RuneOf(it), ScopeOf(it))) Write(it, d, lvl, esc);
                    else WriteFresh(it);
                }
                else if (it.m_customData != null)
                {
                    // v0.40.326: dla przedmiotu bez znaku NIE zostawiamy
                    // kluczy biżuterii.
                    it.m_customData.Remove(AmKeyFx); it.m_customData.Remove(AmKeyLvl); it.m_customData.Remove(AmKeyEss);
                    // This also covers a null or empty packed string.
                    EnsureMigrated(it);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantLevels.Unpack", e); }
        }

        // Zmiana runy: poziomy nie dziedziczone, zwrot części esencji.
        internal static int OnRuneChanged(ItemDrop.ItemData it, int spentBefore)
        {
            // The old level and Essence are replaced by a fresh record with 0 spent. The caller
            // must pass the Essence read before this call, because it is no longer stored
            // afterwards.
            WriteFresh(it);
            return MagiaEnchantFxRules.Refund(spentBefore, RefundShare);
        }

        /// <summary>
        /// For non-jewels, a missing key or any value other than "0" counts as enabled.
        /// </summary>
        internal static bool Enabled(ItemDrop.ItemData it)
        {
            if (Jewel(it)) return MagiaAmuletWear.IsOn(it);
            string v = Raw(it, KeyOn);
            return v == null || v != "0";
        }

        /// <summary>
        /// Enabling removes the key rather than storing a value, matching the "absent = on" rule in
        /// Enabled.
        /// </summary>
        internal static void SetEnabled(ItemDrop.ItemData it, bool on)
        {
            if (it == null) return;
            if (Jewel(it)) { MagiaAmuletWear.SetOn(it, on); return; }
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            if (on) it.m_customData.Remove(KeyOn);
            else it.m_customData[KeyOn] = "0";
        }

        /// <summary>
        /// A jewel glows only when it has a rune, is switched on and holds charge above 0. Other
        /// items defer to MagiaEnchant.Lit.
        /// </summary>
        internal static bool Glows(ItemDrop.ItemData it)
        {
            if (!Jewel(it)) return MagiaEnchant.Lit(it);
            return MagiaAmulet.RuneOf(it) >= 0 && MagiaAmuletWear.IsOn(it) && MagiaAmulet.ChargeOf(it) > 0f;
        }

        // ---------------- Zasoby ----------------

        internal static string EssencePrefab { get { return "MagiaRuniczna_Esencja"; } }

        internal static int EssenceCount(Player p)
        {
            return p == null ? 0 : MagiaBookInventory.CountExactCached(p, EssencePrefab);
        }

        /// <summary>
        /// A request of zero or less succeeds without taking anything. Availability is checked
        /// first, so a short player loses nothing.
        /// </summary>
        internal static bool TakeEssence(Player p, int n)
        {
            if (n <= 0) return true;
            if (p == null) return false;
            List<KeyValuePair<string, int>> stack = new List<KeyValuePair<string, int>> {
                new KeyValuePair<string, int>(EssencePrefab, n) };
            return MagiaBookInventory.HasExactCached(p, stack)
                   && MagiaBookInventory.TakeExactWithChests(p, stack);
        }

        /// <summary>
        /// Null players and non-positive amounts are ignored. Otherwise the Essence goes back to
        /// the inventory and a top-left message shows the amount.
        /// </summary>
        internal static void GiveEssence(Player p, int n)
        {
            if (p == null || n <= 0) return;
            MagiaAmulet.Refund(p.GetInventory(), new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>(EssencePrefab, n) });
            p.Message(MessageHud.MessageType.TopLeft, "Zwrot Esencji: " + n, 0, null);
        }

        // ---------------- Czytelnik efektów (liczony na kliencie) ----------------

        private static readonly Dictionary<string, int> s_armour = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Indexed by rune (32 slots). Each slot keeps the highest level noted for a legacy armour
        /// effect of that rune.
        /// </summary>
        private static readonly int[] s_legacyArmour = new int[32];
        /// <summary>
        /// Holds 100 for every Uruz armour piece noted. Its count becomes UruzParts.
        /// </summary>
        private static readonly List<float> s_packParts = new List<float>(5);
        /// <summary>
        /// The jewel slots are set from outside and are not reset by BeginArmour.
        /// </summary>
        internal static string JewelFx1, JewelFx2;
        internal static int JewelLvl1, JewelLvl2;
        internal static int AmuletLegacyLvl, RingLegacyLvl;
        internal static int UruzParts;
        /// <summary>
        /// Must run before each round of NoteArmour calls, or levels from the previous round
        /// remain.
        /// </summary>
        internal static void BeginArmour() { s_armour.Clear(); Array.Clear(s_legacyArmour, 0, s_legacyArmour.Length); s_packParts.Clear(); UruzParts = 0; }

        /// <summary>
        /// Keeps the highest level per effect id across all armour pieces noted since BeginArmour.
        /// </summary>
        internal static void NoteArmour(ItemDrop.ItemData it, MagiaEnchantFxRules.Def d, int level)
        {
            if (d == null) return;
            if (d.Legacy && d.Rune >= 0 && d.Rune < s_legacyArmour.Length)
                s_legacyArmour[d.Rune] = Math.Max(s_legacyArmour[d.Rune], level);
            // Every Uruz piece adds an entry, so two such pieces give UruzParts 2.
            if (d.Id == "uruz.zbroja.sila_tura") { s_packParts.Add(100f); UruzParts = s_packParts.Count; }
            int prev; s_armour.TryGetValue(d.Id, out prev);
            if (level > prev) s_armour[d.Id] = level;
        }

        internal static int LegacyArmourLvl(int rune) { return rune >= 0 && rune < s_legacyArmour.Length ? s_legacyArmour[rune] : 0; }

        /// <summary>
        /// Returns the highest level from armour, either jewel slot and the held weapon. For
        /// example, armour 1, jewel slot 2 and weapon 0 give 2.
        /// </summary>
        internal static int Lvl(string id)
        {
            int v = 0;
            int a; if (s_armour.TryGetValue(id, out a)) v = a;
            if (JewelFx1 == id) v = Math.Max(v, JewelLvl1);
            if (JewelFx2 == id) v = Math.Max(v, JewelLvl2);
            // v0.40.298 (Szef): bonus broni liczony tylko dla trzymanej broni.
            v = Math.Max(v, HandLvl(id));
            return v;
        }

        /// <summary>
        /// Gives 0 for a level of 0 or less or an unknown id. Otherwise the definition's value at
        /// that level.
        /// </summary>
        internal static float Val(string id)
        {
            int l = Lvl(id);
            if (l <= 0) return 0f;
            MagiaEnchantFxRules.Def d = MagiaEnchantFxRules.Find(id);
            return d == null ? 0f : d.Val(l);
        }

        /// <summary>
        /// Returns the current weapon only if it is weapon-scope and lit, else null.
        /// </summary>
        internal static ItemDrop.ItemData HandWeapon(Player p)
        {
            if (p == null) return null;
            ItemDrop.ItemData w = p.GetCurrentWeapon();
            return w != null && MagiaEnchant.Scope(w) == 1 && MagiaEnchant.Lit(w) ? w : null;
        }

        /// <summary>
        /// This always looks at the local player. It gives a level only when the held weapon's
        /// effect id matches.
        /// </summary>
        internal static int HandLvl(string id)
        {
            ItemDrop.ItemData w = HandWeapon(Player.m_localPlayer);
            if (w == null) return 0;
            MagiaEnchantFxRules.Def d = DefOf(w);
            return d == null || d.Id != id ? 0 : LevelOf(w);
        }

        /// <summary>
        /// Combines the Uruz piece entries and the two jewel contributions, summed by the jewelry
        /// rules, under the configured enchant carry cap. The third argument is passed as 0.
        /// </summary>
        internal static float EnchantCarry()
        {
            float parts = MagiaEnchantFxRules.PartsCarry(s_packParts);
            float capJ1 = JewelCarry(JewelFx1, JewelLvl1), capJ2 = JewelCarry(JewelFx2, JewelLvl2);
            float jewelSum = MagiaJewelryRules.JewelCarrySum(capJ1, JewelFx1, capJ2, JewelFx2);
            float cap = EnchantCarryCap;
            return MagiaEnchantFxRules.EnchantCarry(parts, jewelSum, 0f, cap);
        }

        /// <summary>
        /// Only definitions flagged Sum contribute. An empty slot, level 0 or unknown id gives 0.
        /// </summary>
        private static float JewelCarry(string id, int lvl)
        {
            if (id == null || lvl <= 0) return 0f;
            MagiaEnchantFxRules.Def d = MagiaEnchantFxRules.Find(id);
            return d == null || !d.Sum ? 0f : d.Val(lvl);
        }

        // ---------------- Opisy ----------------

        internal static string LevelName(int level) { return level > 0 ? "stała moc" : "—"; }

        /// <summary>
        /// An empty string when there is no effect. The level text appears only for leveled
        /// effects, the Uruz line uses the current UruzParts count, and a warning line is added
        /// when the item is switched off.
        /// </summary>
        internal static string TooltipLines(ItemDrop.ItemData it)
        {
            MagiaEnchantFxRules.Def d = DefOf(it);
            if (d == null) return "";
            int l = LevelOf(it);
            // v0.40.539: efekt własny i prawdziwy wzór.
            return "\n<color=#ffe08a>Efekt:</color> " + d.Name + (d.Leveled ? " (" + d.LevelText(l) + ")" : "")
                + "\n<color=#cfc6a8>" + d.Lore + (d.What.Length > 0 ? " " + d.What : "") + "</color>"
                + (d.Id == "uruz.zbroja.sila_tura" ? ("\n<color=#ffe08a>" + MagiaRules603.UruzTipLine(UruzParts) + "</color>") : "")
                + (Enabled(it) ? "" : "\n<color=#ff8a6a>Wyłączony w panelu zaklęć (U).</color>");
        }

        /// <summary>
        /// Builds the book page for one rune: general rules with the current retune cost and refund
        /// percent, then each scope's options.
        /// </summary>
        internal static string BookText(int rune)
        {
            var sb = new StringBuilder();
            sb.Append("Krąg runiczny → Zaklinanie: na broni, narzędziu i zbroi wybierasz jeden efekt runy. Amulet i pierścień nie mają poziomów. Działają po założeniu, bez dopłaty Esencją za poziom. Klawisz U otwiera panel zaklętych przedmiotów: ładowanie oraz włączanie i wyłączanie.")
                .Append(" Przestrojenie na inny efekt tej samej runy: ").Append(RetuneCost)
                .Append(" Esencji. Zmiana runy oddaje ").Append(Mathf.RoundToInt(RefundShare * 100f))
                .Append("% Esencji wydanej wcześniej.");
            // Scopes are listed in this order: weapon, tool, armour, jewel.
            int[] scopes = { 1, 4, 2, 3 };  // broń, narzędzie, zbroja, biżuteria
            foreach (int sc in scopes)
            {
                // The tool section is skipped for runes without tool effects.
                if (sc == 4 && !MagiaEnchantFxRules.HasTool(rune)) continue;
                sb.Append("\n\n").Append(MagiaEnchantFxRules.ScopeName(sc, rune));
                foreach (MagiaEnchantFxRules.Def d in MagiaEnchantFxRules.Options(rune, sc))
                    sb.Append("\n• ").Append(MagiaEnchantFxRules.Describe(d, 0, MagiaEnchantPolicy.FlowMode).Replace("\n", "\n   "));
            }
            return sb.ToString();
        }
    }
}

/*
 * Holds a fixed table of 240 belt effect definitions, ten for each of 24 runes, and answers
 * lookups over it. BuildAll fills the array once, when the static field All is initialised. Ensure
 * then indexes that array into a by-Id dictionary and a by-rune list map. Get and ForRune both
 * call Ensure first, so callers need no setup step. ForRuneGameplay narrows one rune's list to
 * entries whose Hook is not None. The label helpers turn an entry's class, uniqueness and
 * effective cost into Polish text that uses a comma as the decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    /// <summary>
    /// Static, so the table and both indexes are shared process-wide. The indexes are built once
    /// from the contents of All, and All is a mutable array. An element replaced in All after
    /// Ensure has run would show through All but not through Get or ForRune.
    /// </summary>
    internal static class MagiaBeltCatalog
    {
        /// <summary>
        /// Stays null until the first Ensure call. Ensure tests only this field to decide whether
        /// the build has happened. It maps an exact Id string to its definition; if two entries
        /// share an Id, the later one in All wins here.
        /// </summary>
        private static Dictionary<string, MagiaBeltEffectDef> s_byId;
        /// <summary>
        /// The key is the rune enum value cast to byte, the same cast ForRune applies, so stored
        /// and looked-up keys agree. Each list holds one rune's entries in array order, which in
        /// BuildAll runs from Index 1 to 10.
        /// </summary>
        private static Dictionary<int, List<MagiaBeltEffectDef>> s_byRune;

        /// <summary>
        /// Static field initialisers run before any member of the class can execute, so Ensure can
        /// always iterate this array. An entry's slot is its rune block times ten plus Index minus
        /// one, with runes in the order they appear below. For example, Berkano is the fifth block
        /// (block 4), so Berkano_9 sits in slot 4 × 10 + 8 = 48.
        /// </summary>
        internal static readonly MagiaBeltEffectDef[] All = BuildAll();

        internal static void Ensure()
        {
            // Once s_byId is non-null every later call returns at once, so the indexing loop runs
            // only on the first call.
            if (s_byId != null) return;
            // A capacity of twice the entry count (480 for 240 entries) lets every Id be inserted
            // without the dictionary growing.
            s_byId = new Dictionary<string, MagiaBeltEffectDef>(All.Length * 2);
            // BuildAll uses 24 distinct runes, so this initial size already holds one key for
            // each.
            s_byRune = new Dictionary<int, List<MagiaBeltEffectDef>>(24);
            foreach (var e in All)
            {
                // Null entries and entries without an Id are skipped, because a null key would
                // make the dictionary throw. BuildAll assigns every slot with a non-empty Id, so
                // with this data nothing is skipped.
                if (e == null || string.IsNullOrEmpty(e.Id)) continue;
                // No initializer in BuildAll sets IconKey, so each entry receives DefaultIconKey's
                // result. The value is written into the shared definition object itself, so every
                // holder of that entry sees it.
                if (string.IsNullOrEmpty(e.IconKey)) e.IconKey = DefaultIconKey(e);
                // The indexer is used rather than Add, so a duplicate Id overwrites the earlier
                // mapping instead of throwing. Both duplicates would still be appended to their
                // rune's list below.
                s_byId[e.Id] = e;
                // The byte cast must stay identical to the one in ForRune. If it were changed in
                // only one place, ForRune would find no list for any rune.
                int k = (byte)e.Rune;
                // A capacity of 12 covers the ten entries each rune has in BuildAll, so no list
                // needs to grow.
                if (!s_byRune.TryGetValue(k, out var list)) { list = new List<MagiaBeltEffectDef>(12); s_byRune[k] = list; }
                list.Add(e);
            }
        }

        internal static MagiaBeltEffectDef Get(string id)
        {
            // Ensure runs first, so the first lookup from anywhere triggers the one-time indexing.
            Ensure();
            // A null or empty id returns null before the dictionary is touched, since a null key
            // would throw. An unknown id also yields null, so every caller has to handle a null
            // result.
            return string.IsNullOrEmpty(id) ? null : (s_byId.TryGetValue(id, out var e) ? e : null);
        }

        internal static IReadOnlyList<MagiaBeltEffectDef> ForRune(MagiaRuneId rune)
        {
            Ensure();
            // On a hit this returns the stored List itself, typed as a read-only view, not a copy.
            // An unknown rune gets the shared empty array. For example, ForRune(MagiaRuneId.Kenaz)
            // yields the ten Kenaz entries, starting with Kenaz_1.
            return s_byRune.TryGetValue((byte)rune, out var l) ? (IReadOnlyList<MagiaBeltEffectDef>)l : Array.Empty<MagiaBeltEffectDef>();
        }

        /// <summary>
        /// A null entry counts as having no gameplay. Every entry in BuildAll sets a Hook other
        /// than None, so with this data the result is true for each non-null entry.
        /// </summary>
        internal static bool HasGameplay(MagiaBeltEffectDef e) => e != null && e.Hook != MagiaBeltHook.None;

        internal static List<MagiaBeltEffectDef> ForRuneGameplay(MagiaRuneId rune)
        {
            // Goes through ForRune, which triggers Ensure, so this method also works as the very
            // first call into the catalog.
            var all = ForRune(rune);
            // A new list is made on each call, so the caller may change it without touching the
            // catalog's own per-rune list. It is sized to the full rune list because, with this
            // data, no entry is filtered out.
            var list = new List<MagiaBeltEffectDef>(all.Count);
            foreach (var e in all) if (HasGameplay(e)) list.Add(e);
            return list;
        }

        internal static string ClassLabel(MagiaBeltClass c)
        {
            // Sytuacyjne and Stale get their own labels. Bojowe and any other enum value fall
            // through to the default, "Bojowy".
            switch (c)
            {
                case MagiaBeltClass.Sytuacyjne: return "Sytuacyjny";
                case MagiaBeltClass.Stale: return "Stały";
                default: return "Bojowy";
            }
        }

        internal static string ClassLabel(MagiaBeltEffectDef e)
        {
            // A unique entry gets its class label plus " · 1×". For example, Light_10 is Bojowe
            // and Unique, so it reads "Bojowy · 1×".
            if (e != null && e.Unique) return ClassLabel(e.Class) + " · 1×";
            // A null entry is labelled with whatever the enum's default value maps to in the
            // overload above, rather than throwing.
            return ClassLabel(e != null ? e.Class : default(MagiaBeltClass));
        }

        /// <summary>
        /// The argument is ignored and every entry gets the same key. Ensure writes that key only
        /// into entries whose IconKey is empty.
        /// </summary>
        internal static string DefaultIconKey(MagiaBeltEffectDef e) => "";

        internal static string CostLabel(MagiaBeltEffectDef e)
        {
            // A null entry yields an empty label, so a caller can concatenate the result without
            // checking for null.
            if (e == null) return "";
            // PerMin entries are labelled "/min". Every other cost kind, PerProc included, is
            // labelled "/proc".
            string u = e.CostKind == MagiaBeltCostKind.PerMin ? "/min" : "/proc";
            // The number shown comes from MagiaBeltRules.EffectiveCost, not directly from Cost.
            // The "0.##" format keeps at most two decimals and drops trailing zeros, and the
            // invariant culture fixes '.' as the separator before it is swapped for ','. For
            // example, a result of 0.032f formats as "0.03", and a PerMin entry then reads "0,03
            // Esencji/min". A result of 3 reads "3 Esencji/proc".
            return MagiaBeltRules.EffectiveCost(e).ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') + " Esencji" + u;
        }

        private static MagiaBeltEffectDef[] BuildAll()
        {
            // The size of 240 equals 24 runes times ten entries. Every slot from 0 to 239 is
            // assigned below, so Ensure receives no null from here.
            var a = new MagiaBeltEffectDef[240];

// Each Id is the rune name plus "_" plus Index, and Get matches that exact string, so renaming an
// Id changes which string finds the entry. All ten Light entries use Hook Active with HookValue 0,
// so for this rune the effect's numbers are held only in Desc.
var _a0 = new MagiaBeltEffectDef() { Id = "Light_1", Rune = MagiaRuneId.Light, Index = 1, Name = "Widzenie w nocy", Desc = "Nocą (i w interiorze) jaśniejsza cała scena — tylko u Ciebie. Esencja tylko gdy działa.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[0]=_a0;
// A Stale entry with a PerMin cost. ClassLabel gives "Stały", and a cost that stays 0.032 formats
// as "0,03 Esencji/min".
var _a1 = new MagiaBeltEffectDef() { Id = "Light_2", Rune = MagiaRuneId.Light, Index = 2, Name = "Pochodnia duszy", Desc = "Ciepłe światło 12 m wokół ciebie, widoczne także dla innych graczy.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[1]=_a1;
// A PerProc cost is labelled "/proc". A cost of 0.048 rounds to two decimals, so it shows as "0,05
// Esencji/proc".
var _a2 = new MagiaBeltEffectDef() { Id = "Light_3", Rune = MagiaRuneId.Light, Index = 3, Name = "Oślepiający cios", Desc = "25% szans przy trafieniu: cel widzi o 60% słabiej przez 3 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.048f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[2]=_a2;
// A cost of 0.12 is among the higher per-minute costs in the table. Its two decimals survive the
// "0.##" format unchanged, as "0,12".
var _a3 = new MagiaBeltEffectDef() { Id = "Light_4", Rune = MagiaRuneId.Light, Index = 4, Name = "Odstraszanie słabych", Desc = "Szarle i dziki w 8 m nie zaczynają ataku.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.12f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[3]=_a3;
var _a4 = new MagiaBeltEffectDef() { Id = "Light_5", Rune = MagiaRuneId.Light, Index = 5, Name = "Cios w ślepca", Desc = "Oślepieni wrogowie otrzymują od ciebie o 20% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[4]=_a4;
var _a5 = new MagiaBeltEffectDef() { Id = "Light_6", Rune = MagiaRuneId.Light, Index = 6, Name = "Blask", Desc = "Wrogowie do 15 m od ciebie lekko świecą – łatwiej ich dostrzec w ciemności.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[5]=_a5;
var _a6 = new MagiaBeltEffectDef() { Id = "Light_7", Rune = MagiaRuneId.Light, Index = 7, Name = "Lęk przed słońcem", Desc = "Nieumarli wrogowie do 10 m od ciebie poruszają się o 25% wolniej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[6]=_a6;
// The numbers in Desc are plain 20% increases: 60 × 1.2 = 72, 90 × 1.2 = 108, and 8 min = 480 s ×
// 1.2 = 576 s, which is 9 min 36 s. HookValue is 0, so the 1.2 factor is not held in any field.
var _a7 = new MagiaBeltEffectDef() { Id = "Light_8", Rune = MagiaRuneId.Light, Index = 8, Name = "Dłuższe światła", Desc = "Twoje kule Sowilo świecą o 20% dłużej (60–90 s → ok. 72–108 s; krąg 8 min → 9 min 36 s).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[7]=_a7;
var _a8 = new MagiaBeltEffectDef() { Id = "Light_9", Rune = MagiaRuneId.Light, Index = 9, Name = "Oślepiająca tarcza", Desc = "Udany blok oślepia atakującego na 3 s (odnowienie 5 s).", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[8]=_a8;
// Unique = true makes ClassLabel add " · 1×". Each of the 24 runes has exactly one Unique entry.
// For most runes it is Index 10; Berkano_9 and Eihwaz_8 are the two cases where it is not.
var _a9 = new MagiaBeltEffectDef() { Id = "Light_10", Rune = MagiaRuneId.Light, Index = 10, Name = "Rozbłysk Sowilo", Desc = "Raz na 5 min, gdy zdrowie spadnie poniżej 25%: rozbłysk oślepia wszystkich wrogów do 8 m na 5 s i ich zachwiewa. Tylko 1× na Pasie.", Class = MagiaBeltClass.Bojowe, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.0f, Unique = true };
a[9]=_a9;
// From Wunjo on, HookValue holds the effect's number from Desc. Here "twice as fast" is stored as
// the plain multiplier 2.0.
var _a10 = new MagiaBeltEffectDef() { Id = "Wunjo_1", Rune = MagiaRuneId.Wunjo, Index = 1, Name = "Szybkie oswajanie", Desc = "Zwierzęta w twoim kręgu Wunjo oswajają się dwa razy szybciej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 2.0f };
a[10]=_a10;
// "30% larger" is stored as 1.3, that is 1 + 0.3. Wunjo_5 stores its own 30% as 0.3, so the same
// percentage appears in two forms within one rune.
var _a11 = new MagiaBeltEffectDef() { Id = "Wunjo_2", Rune = MagiaRuneId.Wunjo, Index = 2, Name = "Szeroki krąg", Desc = "Zasięg wycia i kręgu Wunjo o 30% większy.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.3f };
a[11]=_a11;
var _a12 = new MagiaBeltEffectDef() { Id = "Wunjo_3", Rune = MagiaRuneId.Wunjo, Index = 3, Name = "Dłuższy spokój", Desc = "Krąg Wunjo trwa o 40% dłużej.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.4f };
a[12]=_a12;
var _a13 = new MagiaBeltEffectDef() { Id = "Wunjo_4", Rune = MagiaRuneId.Wunjo, Index = 4, Name = "Szersze wabienie", Desc = "Zasięg przyciągania zwierząt do kręgu Wunjo o 40% większy.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.4f };
a[13]=_a13;
// Here the percentage is stored as the bare fraction: 30% more damage is 0.3, not 1.3.
var _a14 = new MagiaBeltEffectDef() { Id = "Wunjo_5", Rune = MagiaRuneId.Wunjo, Index = 5, Name = "Dzielny towarzysz", Desc = "Oswojone zwierzęta do 20 m od ciebie zadają o 30% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[14]=_a14;
var _a15 = new MagiaBeltEffectDef() { Id = "Wunjo_6", Rune = MagiaRuneId.Wunjo, Index = 6, Name = "Gruba skóra", Desc = "Oswojone zwierzęta do 20 m od ciebie otrzymują o 30% mniej obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[15]=_a15;
var _a16 = new MagiaBeltEffectDef() { Id = "Wunjo_7", Rune = MagiaRuneId.Wunjo, Index = 7, Name = "Płodność", Desc = "Oswojone zwierzęta w twoim kręgu Wunjo rozmnażają się dwa razy szybciej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 2.0f };
a[16]=_a16;
var _a17 = new MagiaBeltEffectDef() { Id = "Wunjo_8", Rune = MagiaRuneId.Wunjo, Index = 8, Name = "Szybkie łapy", Desc = "Oswojone zwierzęta do 20 m od ciebie biegną o 25% szybciej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[17]=_a17;
// A 50% bonus is stored as 0.5. The 15 m reach and 8 s duration in Desc have no field of their
// own.
var _a18 = new MagiaBeltEffectDef() { Id = "Wunjo_9", Rune = MagiaRuneId.Wunjo, Index = 9, Name = "Ryk stada", Desc = "Gdy oberwiesz, oswojone zwierzęta do 15 m zadają przez 8 s o 50% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.5f };
a[18]=_a18;
// The rune's unique entry. HookValue 1.0 matches the 1 health left after a blow that would have
// been fatal. A PerProc cost of 0.05 formats as "0,05 Esencji/proc".
var _a19 = new MagiaBeltEffectDef() { Id = "Wunjo_10", Rune = MagiaRuneId.Wunjo, Index = 10, Name = "Więź", Desc = "Cios, który zabiłby twoje oswojone zwierzę do 20 m, zostawia mu 1 zdrowia. Raz na 5 min. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 1.0f, Unique = true };
a[19]=_a19;
// A 25% increase to maximum health is stored as the fraction 0.25. Its cost of 0.048 shows as
// "0,05" after rounding.
var _a20 = new MagiaBeltEffectDef() { Id = "Dance_1", Rune = MagiaRuneId.Dance, Index = 1, Name = "Twardsze cienie", Desc = "Twoje przywołania Hagalaz: o 25% więcej maksymalnego zdrowia.", Class = MagiaBeltClass.Stale, Cost = 0.048f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[20]=_a20;
// HookValue 20.0 is a number of seconds to add, not a ratio. The different figure of 16 s that
// Desc gives for one summon has no field.
var _a21 = new MagiaBeltEffectDef() { Id = "Dance_2", Rune = MagiaRuneId.Dance, Index = 2, Name = "Dłuższy taniec", Desc = "Przywołania trwają o 20 s dłużej (Ulv: +16 s).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 20.0f };
a[21]=_a21;
// The first entry with a typed hook: DamagePct with Filter UndeadTarget, so the 0.2 bonus is
// paired with a target condition. Entries without a Filter initializer keep the enum's default
// value.
var _a22 = new MagiaBeltEffectDef() { Id = "Dance_3", Rune = MagiaRuneId.Dance, Index = 3, Name = "Pogromca umarłych", Desc = "O 20% więcej obrażeń przeciw nieumarłym.", Class = MagiaBeltClass.Bojowe, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.DamagePct, HookValue = 0.2f, Filter = MagiaBeltFilter.UndeadTarget };
a[22]=_a22;
var _a23 = new MagiaBeltEffectDef() { Id = "Dance_4", Rune = MagiaRuneId.Dance, Index = 4, Name = "Kościane ostrza", Desc = "Twoje przywołania Hagalaz zadają o 20% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[23]=_a23;
var _a24 = new MagiaBeltEffectDef() { Id = "Dance_5", Rune = MagiaRuneId.Dance, Index = 5, Name = "Grobowy chłód", Desc = "Ciosy twoich przywołań Hagalaz: 20% szans – cel o 30% wolniejszy przez 3 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[24]=_a24;
// "30% shorter" is stored as 0.7, the share that remains (1 − 0.3), rather than as the 0.3 that is
// removed.
var _a25 = new MagiaBeltEffectDef() { Id = "Dance_6", Rune = MagiaRuneId.Dance, Index = 6, Name = "Szybsze przywołanie", Desc = "Odnowienie przywołania Hagalaz krótsze o 30%.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.7f };
a[25]=_a25;
var _a26 = new MagiaBeltEffectDef() { Id = "Dance_7", Rune = MagiaRuneId.Dance, Index = 7, Name = "Krew dla umarłych", Desc = "Gdy wróg zginie do 15 m od ciebie: twoje przywołania Hagalaz odzyskują 25% zdrowia.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[26]=_a26;
var _a27 = new MagiaBeltEffectDef() { Id = "Dance_8", Rune = MagiaRuneId.Dance, Index = 8, Name = "Cmentarna cisza", Desc = "Nieumarli wrogowie zadają ci o 20% mniej obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[27]=_a27;
var _a28 = new MagiaBeltEffectDef() { Id = "Dance_9", Rune = MagiaRuneId.Dance, Index = 9, Name = "Noc umarłych", Desc = "Nocą twoje przywołania Hagalaz zadają +15% obrażeń i otrzymują −15%.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[28]=_a28;
// HookValue 25.0 is the flat damage of the burst. The 4 m radius in Desc is not stored.
var _a29 = new MagiaBeltEffectDef() { Id = "Dance_10", Rune = MagiaRuneId.Dance, Index = 10, Name = "Ostatni taniec", Desc = "Gdy twoje przywołanie Hagalaz zginie, wybucha: 25 obrażeń wrogom do 4 m i ich zachwianie. Tylko 1× na Pasie.", Class = MagiaBeltClass.Bojowe, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 25.0f, Unique = true };
a[29]=_a29;
// A 30% larger circle is stored as the multiplier 1.3, the same form Wunjo_2 uses.
var _a30 = new MagiaBeltEffectDef() { Id = "Shelter_1", Rune = MagiaRuneId.Shelter, Index = 1, Name = "Szersza bańka", Desc = "Krąg Othala o 30% większy.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.3f };
a[30]=_a30;
var _a31 = new MagiaBeltEffectDef() { Id = "Shelter_2", Rune = MagiaRuneId.Shelter, Index = 2, Name = "Dom obronny", Desc = "W twoim kręgu Othala otrzymujesz o 20% mniej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[31]=_a31;
// "Twice as hard to notice" is stored as the halving factor 0.5.
var _a32 = new MagiaBeltEffectDef() { Id = "Shelter_3", Rune = MagiaRuneId.Shelter, Index = 3, Name = "Ukryty dom", Desc = "W twoim kręgu Othala wrogowie zauważają cię dwa razy trudniej.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.5f };
a[32]=_a32;
var _a33 = new MagiaBeltEffectDef() { Id = "Shelter_4", Rune = MagiaRuneId.Shelter, Index = 4, Name = "Sucho w domu", Desc = "W twoim kręgu Othala znika status Przemoczony.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[33]=_a33;
var _a34 = new MagiaBeltEffectDef() { Id = "Shelter_5", Rune = MagiaRuneId.Shelter, Index = 5, Name = "Odstraszenie", Desc = "Wrogowie w twoim kręgu Othala są co 2 s odpychani od ciebie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 25.0f };
a[34]=_a34;
// Only the new amount of 25 is stored. The 5 s interval and the older 1-per-10-s figure exist only
// in Desc.
var _a35 = new MagiaBeltEffectDef() { Id = "Shelter_6", Rune = MagiaRuneId.Shelter, Index = 6, Name = "Twardsze ściany", Desc = "Twoje budowle do 15 m odnawiają 25 wytrzymałości co 5 s (było 1 co 10 s).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 25.0f };
a[35]=_a35;
var _a36 = new MagiaBeltEffectDef() { Id = "Shelter_7", Rune = MagiaRuneId.Shelter, Index = 7, Name = "Kontratak", Desc = "Wróg, który trafi cię w twoim kręgu Othala, dostaje 15 obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 15.0f };
a[36]=_a36;
var _a37 = new MagiaBeltEffectDef() { Id = "Shelter_8", Rune = MagiaRuneId.Shelter, Index = 8, Name = "Bezpieczna droga", Desc = "Przez 30 s po wyjściu z twojego kręgu Othala otrzymujesz o 15% mniej obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[37]=_a37;
var _a38 = new MagiaBeltEffectDef() { Id = "Shelter_9", Rune = MagiaRuneId.Shelter, Index = 9, Name = "Twierdza", Desc = "W twoim kręgu Othala +15 pancerza.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 15.0f };
a[38]=_a38;
// HookValue 5.0 matches the 5 s of invulnerability. The 10 min interval and the 20% health
// threshold have no field.
var _a39 = new MagiaBeltEffectDef() { Id = "Shelter_10", Rune = MagiaRuneId.Shelter, Index = 10, Name = "Ostoja", Desc = "Raz na 10 min, gdy w swoim kręgu Othala spadniesz poniżej 20% zdrowia: wrogowie odrzuceni, a ty 5 s nietykalny. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 5.0f, Unique = true };
a[39]=_a39;
// A MaxHp hook holds a flat amount: 30 means +30 maximum health. Unlike Active, the hook itself
// names the stat being changed.
var _a40 = new MagiaBeltEffectDef() { Id = "Berkano_1", Rune = MagiaRuneId.Berkano, Index = 1, Name = "Żywotność", Desc = "+30 maksymalnego zdrowia (sok Berkano).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.MaxHp, HookValue = 30.0f };
a[40]=_a40;
// An HpRegen hook holding 0.8, health per second. A cost of 0.048 formats as "0,05 Esencji/min".
var _a41 = new MagiaBeltEffectDef() { Id = "Berkano_2", Rune = MagiaRuneId.Berkano, Index = 2, Name = "Regeneracja soku", Desc = "+0,8 zdrowia na sekundę.", Class = MagiaBeltClass.Stale, Cost = 0.048f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.HpRegen, HookValue = 0.8f };
a[41]=_a41;
// A Resist hook with Filter Physical: 0.08 is an 8% reduction that applies only to damage of that
// type.
var _a42 = new MagiaBeltEffectDef() { Id = "Berkano_3", Rune = MagiaRuneId.Berkano, Index = 3, Name = "Kora", Desc = "O 8% mniej obrażeń fizycznych.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Resist, HookValue = 0.08f, Filter = MagiaBeltFilter.Physical };
a[42]=_a42;
var _a43 = new MagiaBeltEffectDef() { Id = "Berkano_4", Rune = MagiaRuneId.Berkano, Index = 4, Name = "Ziołolecznictwo", Desc = "Leczenie z jedzenia i mikstur o 25% mocniejsze.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[43]=_a43;
var _a44 = new MagiaBeltEffectDef() { Id = "Berkano_5", Rune = MagiaRuneId.Berkano, Index = 5, Name = "Tani strumień", Desc = "Strumień Berkano: o 20% mniej energii na punkt zdrowia.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.12f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.8f };
a[44]=_a44;
var _a45 = new MagiaBeltEffectDef() { Id = "Berkano_6", Rune = MagiaRuneId.Berkano, Index = 6, Name = "Wspólny sok", Desc = "Leczenie Berkano daje też 30% tej wartości innym graczom do 8 m.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.06f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[45]=_a45;
// A Resist hook with Filter Poison and a fraction of 0.35. Dagaz_3 also describes poison reduction
// but uses Hook Active with no Filter, so only this entry carries a Resist hook for poison.
var _a46 = new MagiaBeltEffectDef() { Id = "Berkano_7", Rune = MagiaRuneId.Berkano, Index = 7, Name = "Odporność na truciznę", Desc = "O 35% mniej obrażeń od trucizny.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Resist, HookValue = 0.35f, Filter = MagiaBeltFilter.Poison };
a[46]=_a46;
var _a47 = new MagiaBeltEffectDef() { Id = "Berkano_8", Rune = MagiaRuneId.Berkano, Index = 8, Name = "Odrastanie", Desc = "Po otrzymaniu ciosu: przez 4 s +1 zdrowia na sekundę.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[47]=_a47;
// The highest Cost in the table. A value of 3.0 formats as "3 Esencji/proc" because "0.##" drops
// the trailing zeros. This is Berkano's Unique entry even though it sits at Index 9, and its
// HookValue is 0.
var _a48 = new MagiaBeltEffectDef() { Id = "Berkano_9", Rune = MagiaRuneId.Berkano, Index = 9, Name = "Ratunek Berkano", Desc = "Gdy HP ≤ 10: 3 Esencji → leczy do 100 HP i zajmuje 1 slot jedzenia na 6 min (glif Berkano). Wyjątkowy – tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 3.0f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.0f, Unique = true };
a[48]=_a48;
// Unlike most runes' tenth entry, this one is not Unique, so its class label has no " · 1×"
// suffix.
var _a49 = new MagiaBeltEffectDef() { Id = "Berkano_10", Rune = MagiaRuneId.Berkano, Index = 10, Name = "Pnącza", Desc = "15% szans przy trafieniu: cel porusza się o 30% wolniej przez 3 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[49]=_a49;
// "30% faster" is stored as the fraction 0.3, not as 1.3.
var _a50 = new MagiaBeltEffectDef() { Id = "Isaz_1", Rune = MagiaRuneId.Isaz, Index = 1, Name = "Górnik", Desc = "Wiązka kruszy złoża i skały o 30% szybciej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[50]=_a50;
var _a51 = new MagiaBeltEffectDef() { Id = "Isaz_2", Rune = MagiaRuneId.Isaz, Index = 2, Name = "Bogata żyła", Desc = "20% szans na dodatkową sztukę rudy lub kamienia z kruszonego wiązką złoża.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[51]=_a51;
var _a52 = new MagiaBeltEffectDef() { Id = "Isaz_3", Rune = MagiaRuneId.Isaz, Index = 3, Name = "Długa wiązka", Desc = "Zasięg wiązki Isaz +25%.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[52]=_a52;
// HookValue 15.0 is a distance in metres, the pull range from Desc.
var _a53 = new MagiaBeltEffectDef() { Id = "Isaz_4", Rune = MagiaRuneId.Isaz, Index = 4, Name = "Magnes", Desc = "Surowce wykruszone wiązką do 15 m same lecą do ciebie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 15.0f };
a[53]=_a53;
var _a54 = new MagiaBeltEffectDef() { Id = "Isaz_5", Rune = MagiaRuneId.Isaz, Index = 5, Name = "Rzeźbiarz", Desc = "Kopanie i wyrównywanie terenu wiązką o 40% szybsze.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[54]=_a54;
// HookValue 50.0 is a range in metres.
var _a55 = new MagiaBeltEffectDef() { Id = "Isaz_6", Rune = MagiaRuneId.Isaz, Index = 6, Name = "Wyczucie złóż", Desc = "Przy skupionym wzroku Mannaz złoża rud do 50 m świecą także przez ziemię, w stronę celownika.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 50.0f };
a[55]=_a55;
var _a56 = new MagiaBeltEffectDef() { Id = "Isaz_7", Rune = MagiaRuneId.Isaz, Index = 7, Name = "Rozpad", Desc = "Wiązka zadaje wrogom o 30% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[56]=_a56;
var _a57 = new MagiaBeltEffectDef() { Id = "Isaz_8", Rune = MagiaRuneId.Isaz, Index = 8, Name = "Paraliż", Desc = "Wróg w wiązce jest o 40% wolniejszy.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[57]=_a57;
var _a58 = new MagiaBeltEffectDef() { Id = "Isaz_9", Rune = MagiaRuneId.Isaz, Index = 9, Name = "Odłamki", Desc = "Kruszone wiązką złoże rani wrogów do 3 m (10 obrażeń).", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 10.0f };
a[58]=_a58;
// 2.0 is a loot multiplier (double loot). The 5 min interval is not stored.
var _a59 = new MagiaBeltEffectDef() { Id = "Isaz_10", Rune = MagiaRuneId.Isaz, Index = 10, Name = "Serce góry", Desc = "Raz na 5 min kruszone wiązką złoże daje podwójny łup. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 2.0f, Unique = true };
a[59]=_a59;
// 1.5 is a growth multiplier, matching "1.5× faster" in Desc.
var _a60 = new MagiaBeltEffectDef() { Id = "Jeran_1", Rune = MagiaRuneId.Jeran, Index = 1, Name = "Szybszy wzrost", Desc = "Rośliny w kręgu Jery rosną 1,5× szybciej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.5f };
a[60]=_a60;
var _a61 = new MagiaBeltEffectDef() { Id = "Jeran_2", Rune = MagiaRuneId.Jeran, Index = 2, Name = "Hojne plony", Desc = "25% szans na podwójny plon z upraw.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[61]=_a61;
var _a62 = new MagiaBeltEffectDef() { Id = "Jeran_3", Rune = MagiaRuneId.Jeran, Index = 3, Name = "Leśne runo", Desc = "Krzaki, grzyby i kwiaty w pobliżu odrastają o 50% szybciej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.5f };
a[62]=_a62;
// HookValue 12.0 is a percentage written as a whole number, not as the fraction 0.12. The 5%
// figure for the case without the belt is held only in Desc.
var _a63 = new MagiaBeltEffectDef() { Id = "Jeran_4", Rune = MagiaRuneId.Jeran, Index = 4, Name = "Silniejszy strumień", Desc = "Strumień Jery daje do 12% siły ciosu i odnowy kondycji (bez pasa 5%).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 12.0f };
a[63]=_a63;
var _a64 = new MagiaBeltEffectDef() { Id = "Jeran_5", Rune = MagiaRuneId.Jeran, Index = 5, Name = "Długi dar", Desc = "Efekt strumienia Jery trzyma się 60 s po zejściu ze strumienia.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 60.0f };
a[64]=_a64;
// A 25% larger reach is stored as the multiplier 1.25.
var _a65 = new MagiaBeltEffectDef() { Id = "Jeran_6", Rune = MagiaRuneId.Jeran, Index = 6, Name = "Szeroki zasięg", Desc = "Krąg i strumień Jery sięgają o 25% dalej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.25f };
a[65]=_a65;
// 3.0 is a growth multiplier for saplings, "3× faster".
var _a66 = new MagiaBeltEffectDef() { Id = "Jeran_7", Rune = MagiaRuneId.Jeran, Index = 7, Name = "Sadownik", Desc = "Sadzonki drzew rosną 3× szybciej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 3.0f };
a[66]=_a66;
var _a67 = new MagiaBeltEffectDef() { Id = "Jeran_8", Rune = MagiaRuneId.Jeran, Index = 8, Name = "Korzeń w ziemi", Desc = "W twoim kręgu Jery: +2 zdrowia i +5 kondycji na sekundę.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 2.0f };
a[67]=_a67;
var _a68 = new MagiaBeltEffectDef() { Id = "Jeran_9", Rune = MagiaRuneId.Jeran, Index = 9, Name = "Pnącza obronne", Desc = "Wrogowie w twoim kręgu Jery są o 40% wolniejsi.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[68]=_a68;
// 15.0 is the radius in metres within which plants mature. The 10 min interval is not stored.
var _a69 = new MagiaBeltEffectDef() { Id = "Jeran_10", Rune = MagiaRuneId.Jeran, Index = 10, Name = "Żniwa", Desc = "Raz na 10 min, gdy wejdziesz do swojego kręgu Jery: wszystkie uprawy i sadzonki do 15 m dojrzewają od razu. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 15.0f, Unique = true };
a[69]=_a69;
// A MaxStamina hook holding a flat +30.
var _a70 = new MagiaBeltEffectDef() { Id = "Eihwaz_1", Rune = MagiaRuneId.Eihwaz, Index = 1, Name = "Wytrzymałość", Desc = "+30 maksymalnej kondycji.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.MaxStamina, HookValue = 30.0f };
a[70]=_a70;
// A FallDamage hook: 0.25 is the share of fall damage removed.
var _a71 = new MagiaBeltEffectDef() { Id = "Eihwaz_2", Rune = MagiaRuneId.Eihwaz, Index = 2, Name = "Kocie lądowanie", Desc = "Obrażenia od upadku o 25% mniejsze.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.FallDamage, HookValue = 0.25f };
a[71]=_a71;
// A Speed hook: 0.1 is a 10% increase in movement speed.
var _a72 = new MagiaBeltEffectDef() { Id = "Eihwaz_3", Rune = MagiaRuneId.Eihwaz, Index = 3, Name = "Lekki chód", Desc = "O 10% większa prędkość ruchu.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Speed, HookValue = 0.1f };
a[72]=_a72;
var _a73 = new MagiaBeltEffectDef() { Id = "Eihwaz_4", Rune = MagiaRuneId.Eihwaz, Index = 4, Name = "Długi oddech", Desc = "Bieg, skok i pływanie zużywają o 15% mniej kondycji.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[73]=_a73;
var _a74 = new MagiaBeltEffectDef() { Id = "Eihwaz_5", Rune = MagiaRuneId.Eihwaz, Index = 5, Name = "Zryw", Desc = "Bieg (Shift) o 8% szybszy i szybciej się rozpędzasz.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.08f };
a[74]=_a74;
var _a75 = new MagiaBeltEffectDef() { Id = "Eihwaz_6", Rune = MagiaRuneId.Eihwaz, Index = 6, Name = "Pływak", Desc = "Pływasz o 15% szybciej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[75]=_a75;
// "10% cheaper" is stored as 0.9. A cost of 0.1 formats as "0,1 Esencji/min" because the trailing
// zero is dropped.
var _a76 = new MagiaBeltEffectDef() { Id = "Eihwaz_7", Rune = MagiaRuneId.Eihwaz, Index = 7, Name = "Tanie utrzymanie", Desc = "Koszt rzutu wzmocnienia Eihwaz o 10% niższy.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.1f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.9f };
a[76]=_a76;
// The lowest Cost in the table, 0.02, shown as "0,02 Esencji/proc". It is this rune's Unique entry
// at Index 8, while Eihwaz_10 is not unique. HookValue is 0.
var _a77 = new MagiaBeltEffectDef() { Id = "Eihwaz_8", Rune = MagiaRuneId.Eihwaz, Index = 8, Name = "Podwójny skok", Desc = "Druga Spacja w powietrzu = pełny drugi skok (jak z ziemi, z umiejętnością Skok; kondycja jak za skok). Tylko 1× na Pasie. Nie działa z Raidho w dłoni (tam Spacja to lewitacja).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.02f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.0f, Unique = true };
a[77]=_a77;
var _a78 = new MagiaBeltEffectDef() { Id = "Eihwaz_9", Rune = MagiaRuneId.Eihwaz, Index = 9, Name = "Ciężkie nogi", Desc = "25% szans przy trafieniu: cel porusza się o 30% wolniej przez 3 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[78]=_a78;
// 2.0 is the stagger multiplier; this tenth entry has no Unique flag.
var _a79 = new MagiaBeltEffectDef() { Id = "Eihwaz_10", Rune = MagiaRuneId.Eihwaz, Index = 10, Name = "Podcięcie", Desc = "Cios zadany w biegu zachwiewa cel dwa razy mocniej.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 2.0f };
a[79]=_a79;
// A Resist hook with Filter Fire and a fraction of 0.3. Laguz_1 has the same hook and filter at
// 0.15, so two runes define fire resistance.
var _a80 = new MagiaBeltEffectDef() { Id = "Kenaz_1", Rune = MagiaRuneId.Kenaz, Index = 1, Name = "Odporność na ogień", Desc = "O 30% mniej obrażeń od ognia.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Resist, HookValue = 0.3f, Filter = MagiaBeltFilter.Fire };
a[80]=_a80;
var _a81 = new MagiaBeltEffectDef() { Id = "Kenaz_2", Rune = MagiaRuneId.Kenaz, Index = 2, Name = "Wewnętrzny żar", Desc = "Chroni przed statusem Zimno (nie przed Mrozem).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[81]=_a81;
// The same Fire filter as Kenaz_1, but on a DamagePct hook. Here it marks outgoing fire damage, so
// what the Filter means depends on which hook it is paired with.
var _a82 = new MagiaBeltEffectDef() { Id = "Kenaz_3", Rune = MagiaRuneId.Kenaz, Index = 3, Name = "Podpalenie", Desc = "O 12% więcej zadawanych obrażeń ogniem.", Class = MagiaBeltClass.Bojowe, Cost = 0.048f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.DamagePct, HookValue = 0.12f, Filter = MagiaBeltFilter.Fire };
a[82]=_a82;
var _a83 = new MagiaBeltEffectDef() { Id = "Kenaz_4", Rune = MagiaRuneId.Kenaz, Index = 4, Name = "Strażnik żaru", Desc = "We własnym kręgu Kenaz: o 15% więcej obrażeń ogniem.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[83]=_a83;
// "20% cheaper" is stored as 0.8, the share that remains.
var _a84 = new MagiaBeltEffectDef() { Id = "Kenaz_5", Rune = MagiaRuneId.Kenaz, Index = 5, Name = "Tanie ciepło", Desc = "Koszt postawienia kręgu Kenaz o 20% niższy.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.1f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.8f };
a[84]=_a84;
// 8.0 is the flat fire damage added. The 25% chance has no field.
var _a85 = new MagiaBeltEffectDef() { Id = "Kenaz_6", Rune = MagiaRuneId.Kenaz, Index = 6, Name = "Płonące ostrze", Desc = "25% szans przy trafieniu: cios dokłada 8 obrażeń od ognia (podpala).", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 8.0f };
a[85]=_a85;
var _a86 = new MagiaBeltEffectDef() { Id = "Kenaz_7", Rune = MagiaRuneId.Kenaz, Index = 7, Name = "Rozżarzenie", Desc = "Płonący wrogowie otrzymują od ciebie o 15% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[86]=_a86;
var _a87 = new MagiaBeltEffectDef() { Id = "Kenaz_8", Rune = MagiaRuneId.Kenaz, Index = 8, Name = "Żar ochronny", Desc = "Gdy wróg trafi cię wręcz: 20% szans, że sam dostanie 10 obrażeń od ognia.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 10.0f };
a[87]=_a87;
var _a88 = new MagiaBeltEffectDef() { Id = "Kenaz_9", Rune = MagiaRuneId.Kenaz, Index = 9, Name = "Ciepło ogniska", Desc = "Przy ognisku lub w cieple: +1 zdrowia na sekundę.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[88]=_a88;
// A Cost of 1.0 formats as "1 Esencji/proc". HookValue 30.0 matches both the 30 fire damage and
// the +30 health in Desc.
var _a89 = new MagiaBeltEffectDef() { Id = "Kenaz_10", Rune = MagiaRuneId.Kenaz, Index = 10, Name = "Feniks", Desc = "Raz na 10 min, gdy zdrowie spadnie poniżej 15%: wybuch ognia (30 obrażeń od ognia wrogom do 5 m) i +30 zdrowia. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 1.0f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 30.0f, Unique = true };
a[89]=_a89;
// 0.25 is the shortening per entry. The 60% cap in Desc has no field.
var _a90 = new MagiaBeltEffectDef() { Id = "Raidho_1", Rune = MagiaRuneId.Raidho, Index = 1, Name = "Szybkie ładowanie", Desc = "Ładowanie portalu i skupienie Raidho o 25% krótsze (maks. −60%).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[90]=_a90;
var _a91 = new MagiaBeltEffectDef() { Id = "Raidho_2", Rune = MagiaRuneId.Raidho, Index = 2, Name = "Bezpieczne przybycie", Desc = "Przez 4 s po teleporcie, portalu lub susie: o 60% mniej obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.6f };
a[91]=_a91;
// A cost of 0.088 rounds to "0,09" in CostLabel.
var _a92 = new MagiaBeltEffectDef() { Id = "Raidho_3", Rune = MagiaRuneId.Raidho, Index = 3, Name = "Sus pasa", Desc = "Sus i przelot Raidho: zasięg o 15% większy.", Class = MagiaBeltClass.Bojowe, Cost = 0.088f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[92]=_a92;
// "20% shorter" is stored as 0.8, the share that remains, like Dance_6.
var _a93 = new MagiaBeltEffectDef() { Id = "Raidho_4", Rune = MagiaRuneId.Raidho, Index = 4, Name = "Szybsza droga", Desc = "Odnowienie Raidho krótsze o 20%.", Class = MagiaBeltClass.Stale, Cost = 0.048f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.8f };
a[93]=_a93;
var _a94 = new MagiaBeltEffectDef() { Id = "Raidho_5", Rune = MagiaRuneId.Raidho, Index = 5, Name = "Żeglarz", Desc = "Łódź, którą sterujesz: żagiel ciągnie o 12% mocniej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.12f };
a[94]=_a94;
var _a95 = new MagiaBeltEffectDef() { Id = "Raidho_6", Rune = MagiaRuneId.Raidho, Index = 6, Name = "Wioślarz", Desc = "Łódź, którą sterujesz: wiosłowanie o 25% szybsze.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[95]=_a95;
var _a96 = new MagiaBeltEffectDef() { Id = "Raidho_7", Rune = MagiaRuneId.Raidho, Index = 7, Name = "Kartograf", Desc = "Odkrywasz mapę w promieniu o 40% większym.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[96]=_a96;
var _a97 = new MagiaBeltEffectDef() { Id = "Raidho_8", Rune = MagiaRuneId.Raidho, Index = 8, Name = "Mocny kadłub", Desc = "Łódź, którą sterujesz, otrzymuje o 30% mniej obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[97]=_a97;
var _a98 = new MagiaBeltEffectDef() { Id = "Raidho_9", Rune = MagiaRuneId.Raidho, Index = 9, Name = "Cios z przelotu", Desc = "Przez 3 s po teleporcie lub susie: pierwszy cios +25% obrażeń i zachwianie ×2.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[98]=_a98;
// A Cost of 1.0 with HookValue 0. The return target and the 10 min interval are described only in
// Desc.
var _a99 = new MagiaBeltEffectDef() { Id = "Raidho_10", Rune = MagiaRuneId.Raidho, Index = 10, Name = "Kotwica powrotu", Desc = "Klawisz Home: powrót do łóżka (albo miejsca startu), raz na 10 min, 1 Esencji. Zasady jak portal: z rudą/metalem tylko na serwerze, który na to pozwala. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 1.0f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.0f, Unique = true };
a[99]=_a99;
// 3.0 is the speed-up multiplier. The 2× figure without the belt is held only in Desc.
var _a100 = new MagiaBeltEffectDef() { Id = "Fehu_1", Rune = MagiaRuneId.Fehu, Index = 1, Name = "Szybka praca", Desc = "Strumień Fehu przyspiesza urządzenie 3× (bez Pasa 2×).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 3.0f };
a[100]=_a100;
var _a101 = new MagiaBeltEffectDef() { Id = "Fehu_2", Rune = MagiaRuneId.Fehu, Index = 2, Name = "Hojny wytop", Desc = "15% szans na dodatkową sztabkę lub węgiel z pieca, huty i wypalarki pod strumieniem albo w twoim kręgu Fehu.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[101]=_a101;
var _a102 = new MagiaBeltEffectDef() { Id = "Fehu_3", Rune = MagiaRuneId.Fehu, Index = 3, Name = "Oszczędny żar", Desc = "W twoim kręgu Fehu piec, huta i wypalarka w 30% przypadków nie zużywają opału.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[102]=_a102;
var _a103 = new MagiaBeltEffectDef() { Id = "Fehu_4", Rune = MagiaRuneId.Fehu, Index = 4, Name = "Szeroki żar", Desc = "Krąg Fehu jest o 25% większy.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.25f };
a[103]=_a103;
var _a104 = new MagiaBeltEffectDef() { Id = "Fehu_5", Rune = MagiaRuneId.Fehu, Index = 5, Name = "Dwie roboty", Desc = "Strumień Fehu przyspiesza też drugie urządzenie do 3 m od celu.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 3.0f };
a[104]=_a104;
var _a105 = new MagiaBeltEffectDef() { Id = "Fehu_6", Rune = MagiaRuneId.Fehu, Index = 6, Name = "Kupiec", Desc = "Ceny u kupców o 15% niższe (sumuje się z amuletem handlu).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[105]=_a105;
var _a106 = new MagiaBeltEffectDef() { Id = "Fehu_7", Rune = MagiaRuneId.Fehu, Index = 7, Name = "Ręka mistrza", Desc = "W twoim kręgu Fehu założone narzędzia, broń i zbroja zużywają się o 40% wolniej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[106]=_a106;
var _a107 = new MagiaBeltEffectDef() { Id = "Fehu_8", Rune = MagiaRuneId.Fehu, Index = 8, Name = "Zbroja kowala", Desc = "W twoim kręgu Fehu +10 pancerza.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 10.0f };
a[107]=_a107;
// HookValue 4.0 is the midpoint of the 2–6 coin range in Desc, (2 + 6) / 2. The range itself is
// not stored.
var _a108 = new MagiaBeltEffectDef() { Id = "Fehu_9", Rune = MagiaRuneId.Fehu, Index = 9, Name = "Myto", Desc = "Wróg zabity w twoim kręgu Fehu zostawia 2–6 monet.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 4.0f };
a[108]=_a108;
// 20.0 is the work multiplier. The 10 s duration and the 15 min interval are not stored.
var _a109 = new MagiaBeltEffectDef() { Id = "Fehu_10", Rune = MagiaRuneId.Fehu, Index = 10, Name = "Wielki wytop", Desc = "Raz na 15 min: przez 10 s urządzenie pod strumieniem pracuje 20× szybciej. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 20.0f, Unique = true };
a[109]=_a109;
// 0.15 is an addition of 15 percentage points, not a relative 15%. The halved effect on bosses is
// held only in Desc.
var _a110 = new MagiaBeltEffectDef() { Id = "Tiwaz_1", Rune = MagiaRuneId.Tiwaz, Index = 1, Name = "Ciężka pieczęć", Desc = "Pieczęć Tiwaz spowalnia o 15 punktów procentowych mocniej (bossowie połowę).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[110]=_a110;
// A 30% longer duration is stored as the multiplier 1.3.
var _a111 = new MagiaBeltEffectDef() { Id = "Tiwaz_2", Rune = MagiaRuneId.Tiwaz, Index = 2, Name = "Dłuższa pieczęć", Desc = "Pieczęć Tiwaz trwa o 30% dłużej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.3f };
a[111]=_a111;
var _a112 = new MagiaBeltEffectDef() { Id = "Tiwaz_3", Rune = MagiaRuneId.Tiwaz, Index = 3, Name = "Głęboka rana", Desc = "Krwawienie z pieczęci Tiwaz +50%.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.5f };
a[112]=_a112;
var _a113 = new MagiaBeltEffectDef() { Id = "Tiwaz_4", Rune = MagiaRuneId.Tiwaz, Index = 4, Name = "Szeroki grot", Desc = "Pieczęć na ziemi po pocisku Tiwaz jest o 40% większa.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[113]=_a113;
var _a114 = new MagiaBeltEffectDef() { Id = "Tiwaz_5", Rune = MagiaRuneId.Tiwaz, Index = 5, Name = "Naznaczony", Desc = "Opieczętowany wróg dostaje od ciebie o 20% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[114]=_a114;
var _a115 = new MagiaBeltEffectDef() { Id = "Tiwaz_6", Rune = MagiaRuneId.Tiwaz, Index = 6, Name = "Kontra", Desc = "Po udanym bloku: przez 10 s ciosy w opieczętowanego zadają o 40% więcej.", Class = MagiaBeltClass.Bojowe, Cost = 0.06f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[115]=_a115;
var _a116 = new MagiaBeltEffectDef() { Id = "Tiwaz_7", Rune = MagiaRuneId.Tiwaz, Index = 7, Name = "Łańcuch", Desc = "Pocisk Tiwaz przenosi pieczęć na jednego wroga w 5 m od celu.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 5.0f };
a[116]=_a116;
var _a117 = new MagiaBeltEffectDef() { Id = "Tiwaz_8", Rune = MagiaRuneId.Tiwaz, Index = 8, Name = "Sąd kręgu", Desc = "W twoim kręgu Tiwaz opieczętowani wrogowie nie leczą się i dostają od ciebie o 15% więcej obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[117]=_a117;
var _a118 = new MagiaBeltEffectDef() { Id = "Tiwaz_9", Rune = MagiaRuneId.Tiwaz, Index = 9, Name = "Złamana wola", Desc = "Opieczętowany wróg zadaje ci o 20% mniej obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[118]=_a118;
// 0.15 is the health threshold below which the finishing blow applies. The +50% for bosses and the
// 2 min interval are not stored.
var _a119 = new MagiaBeltEffectDef() { Id = "Tiwaz_10", Rune = MagiaRuneId.Tiwaz, Index = 10, Name = "Wyrok Tyra", Desc = "Twój cios dobija opieczętowanego wroga poniżej 15% zdrowia (boss: +50% obrażeń zamiast tego). Raz na 2 min. Tylko 1× na Pasie.", Class = MagiaBeltClass.Bojowe, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.15f, Unique = true };
a[119]=_a119;
// A 25% damage reduction is stored as the fraction 0.25.
var _a120 = new MagiaBeltEffectDef() { Id = "Ansuz_1", Rune = MagiaRuneId.Ansuz, Index = 1, Name = "Skóra bestii", Desc = "W postaci Ansuz otrzymujesz o 25% mniej obrażeń.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[120]=_a120;
// A 20% faster sprint is stored as the multiplier 1.2.
var _a121 = new MagiaBeltEffectDef() { Id = "Ansuz_2", Rune = MagiaRuneId.Ansuz, Index = 2, Name = "Szybka forma", Desc = "Sprint w postaci Ansuz o 20% szybszy.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.2f };
a[121]=_a121;
var _a122 = new MagiaBeltEffectDef() { Id = "Ansuz_3", Rune = MagiaRuneId.Ansuz, Index = 3, Name = "Oczy kruka", Desc = "Promień znaku Ansuz o 40% większy.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.4f };
a[122]=_a122;
// "40% shorter" is stored as 0.6, the share that remains.
var _a123 = new MagiaBeltEffectDef() { Id = "Ansuz_4", Rune = MagiaRuneId.Ansuz, Index = 4, Name = "Szybki powrót", Desc = "Odnowienie przemiany Ansuz o 40% krótsze.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.6f };
a[123]=_a123;
var _a124 = new MagiaBeltEffectDef() { Id = "Ansuz_5", Rune = MagiaRuneId.Ansuz, Index = 5, Name = "Ukrycie", Desc = "W postaci Ansuz wrogowie zauważają cię dwa razy trudniej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.5f };
a[124]=_a124;
var _a125 = new MagiaBeltEffectDef() { Id = "Ansuz_6", Rune = MagiaRuneId.Ansuz, Index = 6, Name = "Ryk", Desc = "Wejście w postać Ansuz odrzuca i zachwiewa wrogów do 6 m.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 6.0f };
a[125]=_a125;
var _a126 = new MagiaBeltEffectDef() { Id = "Ansuz_7", Rune = MagiaRuneId.Ansuz, Index = 7, Name = "Kły i pazury", Desc = "Ataki w postaci Ansuz zadają o 30% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[126]=_a126;
var _a127 = new MagiaBeltEffectDef() { Id = "Ansuz_8", Rune = MagiaRuneId.Ansuz, Index = 8, Name = "Krwawe kły", Desc = "Ataki w postaci Ansuz zostawiają krwawienie 3 na sekundę przez 5 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 3.0f };
a[127]=_a127;
var _a128 = new MagiaBeltEffectDef() { Id = "Ansuz_9", Rune = MagiaRuneId.Ansuz, Index = 9, Name = "Strach", Desc = "Wróg trafiony w postaci Ansuz jest o 30% wolniejszy przez 3 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[128]=_a128;
// HookValue 1.0 matches the 1 health left. The rune's Unique entry, with a PerProc cost of 0.05.
var _a129 = new MagiaBeltEffectDef() { Id = "Ansuz_10", Rune = MagiaRuneId.Ansuz, Index = 10, Name = "Niezłomna bestia", Desc = "W postaci Ansuz cios, który by cię zabił, zostawia 1 zdrowia. Raz na 10 min. Tylko 1× na Pasie.", Class = MagiaBeltClass.Bojowe, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 1.0f, Unique = true };
a[129]=_a129;
// A 20% bonus is stored as the fraction 0.2.
var _a130 = new MagiaBeltEffectDef() { Id = "Algiz_1", Rune = MagiaRuneId.Algiz, Index = 1, Name = "Dzika siła", Desc = "Twój chowaniec Algiz zadaje o 20% więcej obrażeń.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[130]=_a130;
// "30% shorter" is stored here as 0.3, the share removed, while Dance_6 states the same reduction
// as 0.7.
var _a131 = new MagiaBeltEffectDef() { Id = "Algiz_2", Rune = MagiaRuneId.Algiz, Index = 2, Name = "Szybszy rozkaz", Desc = "Odnowienie rozkazu „Do ataku!” krótsze o 30%.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[131]=_a131;
var _a132 = new MagiaBeltEffectDef() { Id = "Algiz_3", Rune = MagiaRuneId.Algiz, Index = 3, Name = "Gruba skóra", Desc = "Twój chowaniec Algiz otrzymuje o 20% mniej obrażeń.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[132]=_a132;
// 50.0 is the largest single blow the bubble absorbs. The 45 s cooldown is held only in Desc.
var _a133 = new MagiaBeltEffectDef() { Id = "Algiz_4", Rune = MagiaRuneId.Algiz, Index = 4, Name = "Bańka łapy", Desc = "Pochłania 1 cios do 50 obrażeń; odnowienie 45 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.1f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 50.0f };
a[133]=_a133;
var _a134 = new MagiaBeltEffectDef() { Id = "Algiz_5", Rune = MagiaRuneId.Algiz, Index = 5, Name = "Korzenie", Desc = "Ciosy twojego chowańca: 20% szans – cel o 30% wolniejszy przez 3 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[134]=_a134;
// "20% cheaper" is stored as 0.2, the share removed. A cost of 0.112 formats as "0,11".
var _a135 = new MagiaBeltEffectDef() { Id = "Algiz_6", Rune = MagiaRuneId.Algiz, Index = 6, Name = "Tanie przywołanie", Desc = "Koszt przywołania Algiz o 20% niższy.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.112f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[135]=_a135;
var _a136 = new MagiaBeltEffectDef() { Id = "Algiz_7", Rune = MagiaRuneId.Algiz, Index = 7, Name = "Dłuższa opieka", Desc = "Chowaniec Algiz trwa o 30% dłużej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.3f };
a[136]=_a136;
var _a137 = new MagiaBeltEffectDef() { Id = "Algiz_8", Rune = MagiaRuneId.Algiz, Index = 8, Name = "Spokój zwierząt", Desc = "Dzikie zwierzęta (dziki, jelenie, szyje itp.) nie atakują cię.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[137]=_a137;
// 0.01 is 1% of maximum health restored per second.
var _a138 = new MagiaBeltEffectDef() { Id = "Algiz_9", Rune = MagiaRuneId.Algiz, Index = 9, Name = "Sok ziemi", Desc = "Twój chowaniec Algiz odnawia 1% maksymalnego zdrowia na sekundę.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.01f };
a[138]=_a138;
var _a139 = new MagiaBeltEffectDef() { Id = "Algiz_10", Rune = MagiaRuneId.Algiz, Index = 10, Name = "Gniew natury", Desc = "Gdy chowaniec dostanie cios (raz na 20 s): pnącza wokół niego – wrogowie do 5 m dostają 15 obrażeń i są o 50% wolniejsi przez 4 s. Tylko 1× na Pasie.", Class = MagiaBeltClass.Bojowe, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 15.0f, Unique = true };
a[139]=_a139;
// 1.4 is the radius multiplier; Desc shows 50 × 1.4 = 70 and 100 × 1.4 = 140.
var _a140 = new MagiaBeltEffectDef() { Id = "Mannaz_1", Rune = MagiaRuneId.Mannaz, Index = 1, Name = "Szerszy radar", Desc = "Promień skanu Mannaz o 40% większy (50–100 m → 70–140 m).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.4f };
a[140]=_a140;
// HookValue 60.0 is seconds added: 120 + 60 = 180, as Desc states.
var _a141 = new MagiaBeltEffectDef() { Id = "Mannaz_2", Rune = MagiaRuneId.Mannaz, Index = 2, Name = "Dłuższe oznaczenia", Desc = "Oznaczenia Mannaz trwają minutę dłużej (120 → 180 s).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 60.0f };
a[141]=_a141;
// "40% shorter" is stored as 0.6, the same form Ansuz_4 uses.
var _a142 = new MagiaBeltEffectDef() { Id = "Mannaz_3", Rune = MagiaRuneId.Mannaz, Index = 3, Name = "Szybsze nasycenie", Desc = "Ładowanie Mannaz o 40% krótsze.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.6f };
a[142]=_a142;
var _a143 = new MagiaBeltEffectDef() { Id = "Mannaz_4", Rune = MagiaRuneId.Mannaz, Index = 4, Name = "Widzenie przez ściany", Desc = "Po skanie wrogowie w zasięgu są widoczni przez ściany przez 10 s.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 10.0f };
a[143]=_a143;
var _a144 = new MagiaBeltEffectDef() { Id = "Mannaz_5", Rune = MagiaRuneId.Mannaz, Index = 5, Name = "Łowca", Desc = "Oznaczeni wrogowie dostają od ciebie o 20% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[144]=_a144;
var _a145 = new MagiaBeltEffectDef() { Id = "Mannaz_6", Rune = MagiaRuneId.Mannaz, Index = 6, Name = "Słabe punkty", Desc = "20% szans, że cios w oznaczonego wroga zada podwójne obrażenia.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[145]=_a145;
var _a146 = new MagiaBeltEffectDef() { Id = "Mannaz_7", Rune = MagiaRuneId.Mannaz, Index = 7, Name = "Tropiciel", Desc = "Oznaczony stwór ma 25% szans na podwójny łup.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[146]=_a146;
var _a147 = new MagiaBeltEffectDef() { Id = "Mannaz_8", Rune = MagiaRuneId.Mannaz, Index = 8, Name = "Czujność", Desc = "Ostrzeżenie na ekranie, gdy oznaczony wróg podejdzie na 20 m (najwyżej co 15 s).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 20.0f };
a[147]=_a147;
// 0.2 is the slowdown fraction. The 60 m reach is not stored.
var _a148 = new MagiaBeltEffectDef() { Id = "Mannaz_9", Rune = MagiaRuneId.Mannaz, Index = 9, Name = "Nagonka", Desc = "Oznaczeni wrogowie do 60 m są o 20% wolniejsi.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[148]=_a148;
// The rune's Unique entry with a PerProc cost. The 5 min interval has no field.
var _a149 = new MagiaBeltEffectDef() { Id = "Mannaz_10", Rune = MagiaRuneId.Mannaz, Index = 10, Name = "Oko Odyna", Desc = "Raz na 5 min skan Mannaz ładuje się niemal natychmiast. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.05f, Unique = true };
a[149]=_a149;
// A Carry hook holding a flat +150 to carrying capacity.
var _a150 = new MagiaBeltEffectDef() { Id = "Uruz_1", Rune = MagiaRuneId.Uruz, Index = 1, Name = "Udźwig tura", Desc = "+150 udźwigu.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Carry, HookValue = 150.0f };
a[150]=_a150;
var _a151 = new MagiaBeltEffectDef() { Id = "Uruz_2", Rune = MagiaRuneId.Uruz, Index = 2, Name = "Siła ramion", Desc = "+10% obrażeń bronią białą (miecze, topory, maczugi, włócznie, pięści).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.1f };
a[151]=_a151;
var _a152 = new MagiaBeltEffectDef() { Id = "Uruz_3", Rune = MagiaRuneId.Uruz, Index = 3, Name = "Szał lżejszy", Desc = "Utrata zdrowia od nadmiaru siły Uruz o 35% mniejsza (maks. −80%).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.14f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.35f };
a[152]=_a152;
// 0.03 is the step added per repeated hit. The +18% cap in Desc equals six such steps, 6 × 0.03.
var _a153 = new MagiaBeltEffectDef() { Id = "Uruz_4", Rune = MagiaRuneId.Uruz, Index = 4, Name = "Byczy cios", Desc = "Kolejne trafienia w ten sam cel: +3% szansy na zachwianie (najwyżej +18%).", Class = MagiaBeltClass.Bojowe, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.03f };
a[153]=_a153;
var _a154 = new MagiaBeltEffectDef() { Id = "Uruz_5", Rune = MagiaRuneId.Uruz, Index = 5, Name = "Przebicie", Desc = "+20% obrażeń w zachwianego wroga.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[154]=_a154;
var _a155 = new MagiaBeltEffectDef() { Id = "Uruz_6", Rune = MagiaRuneId.Uruz, Index = 6, Name = "Twarde nogi", Desc = "Odrzut od ciosów wrogów o 25% mniejszy (maks. −80%).", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[155]=_a155;
// A cost reduction stored as 0.15, the share removed, with a PerProc cost kind.
var _a156 = new MagiaBeltEffectDef() { Id = "Uruz_7", Rune = MagiaRuneId.Uruz, Index = 7, Name = "Telekinetyczny rzut", Desc = "Koszt Przepływu telekinezy Uruz o 15% niższy.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[156]=_a156;
var _a157 = new MagiaBeltEffectDef() { Id = "Uruz_8", Rune = MagiaRuneId.Uruz, Index = 8, Name = "Ostatni zryw", Desc = "Poniżej 30% kondycji ciosy zadają +15% obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[157]=_a157;
var _a158 = new MagiaBeltEffectDef() { Id = "Uruz_9", Rune = MagiaRuneId.Uruz, Index = 9, Name = "Rozbicie pancerza", Desc = "20% szans przy trafieniu: cel przez 6 s otrzymuje +15% obrażeń (od wszystkich).", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[158]=_a158;
// HookValue 0; the knockback strength and the 10 s cooldown are described only in Desc.
var _a159 = new MagiaBeltEffectDef() { Id = "Uruz_10", Rune = MagiaRuneId.Uruz, Index = 10, Name = "Taran", Desc = "Cios w biegu: potężny odrzut i ogłuszenie (zachwianie) celu; odnowienie 10 s. Tylko 1× na Pasie.", Class = MagiaBeltClass.Bojowe, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.0f, Unique = true };
a[159]=_a159;
// 12.0 is the flat damage dealt back. The 1 s cooldown is not stored.
var _a160 = new MagiaBeltEffectDef() { Id = "Thurisaz_1", Rune = MagiaRuneId.Thurisaz, Index = 1, Name = "Ciernie skóry", Desc = "Kto uderzy cię wręcz, dostaje 12 obrażeń (odnowienie 1 s).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 12.0f };
a[160]=_a160;
// 1.0 is one spike per copy. With the cap of +3 from Desc, the bonus tops out at 3 × 20% = +60%
// salvo damage.
var _a161 = new MagiaBeltEffectDef() { Id = "Thurisaz_2", Rune = MagiaRuneId.Thurisaz, Index = 2, Name = "Gęsta salwa", Desc = "Salwa Thurisaz wypuszcza +1 kolec na kopię (najwyżej +3); każdy kolec to +20% obrażeń salwy.", Class = MagiaBeltClass.Stale, Cost = 0.048f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[161]=_a161;
var _a162 = new MagiaBeltEffectDef() { Id = "Thurisaz_3", Rune = MagiaRuneId.Thurisaz, Index = 3, Name = "Twarda ściana", Desc = "Ściana Thurisaz zadaje o 40% więcej obrażeń.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[162]=_a162;
var _a163 = new MagiaBeltEffectDef() { Id = "Thurisaz_4", Rune = MagiaRuneId.Thurisaz, Index = 4, Name = "Odbicie bloku", Desc = "Udany blok wręcz: 35% zablokowanych obrażeń wraca w atakującego (odnowienie 4 s).", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.35f };
a[163]=_a163;
var _a164 = new MagiaBeltEffectDef() { Id = "Thurisaz_5", Rune = MagiaRuneId.Thurisaz, Index = 5, Name = "Rozprysk", Desc = "Trafiony kolcem wróg rani sąsiadów: 20% obrażeń kolca dla każdego wroga w 2,5 m.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[164]=_a164;
var _a165 = new MagiaBeltEffectDef() { Id = "Thurisaz_6", Rune = MagiaRuneId.Thurisaz, Index = 6, Name = "Zadry", Desc = "Każdy kolec zostawia krwawienie 3 na sekundę przez 5 s (bez pełnego ładowania).", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 3.0f };
a[165]=_a165;
var _a166 = new MagiaBeltEffectDef() { Id = "Thurisaz_7", Rune = MagiaRuneId.Thurisaz, Index = 7, Name = "Szersza ściana", Desc = "Ściana Thurisaz może być o 30% szersza.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[166]=_a166;
var _a167 = new MagiaBeltEffectDef() { Id = "Thurisaz_8", Rune = MagiaRuneId.Thurisaz, Index = 8, Name = "Kolczasta przeszkoda", Desc = "Wróg trafiony ścianą jest o 40% wolniejszy przez 3 s.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[167]=_a167;
var _a168 = new MagiaBeltEffectDef() { Id = "Thurisaz_9", Rune = MagiaRuneId.Thurisaz, Index = 9, Name = "Odwet", Desc = "Cios za ponad 20% twojego zdrowia: kolce w atakującego – 30 obrażeń i krwawienie (odnowienie 15 s).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 30.0f };
a[168]=_a168;
// 0.5 is the share of each blow sent back. The 4 s window, the 30% threshold and the 3 min
// interval are not stored.
var _a169 = new MagiaBeltEffectDef() { Id = "Thurisaz_10", Rune = MagiaRuneId.Thurisaz, Index = 10, Name = "Jeżozwierz", Desc = "Poniżej 30% zdrowia: przez 4 s każdy cios wręcz w ciebie wraca w połowie do atakującego. Raz na 3 min. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.5f, Unique = true };
a[169]=_a169;
// A 30% stronger drain is stored as the multiplier 1.3.
var _a170 = new MagiaBeltEffectDef() { Id = "Naudiz_1", Rune = MagiaRuneId.Naudiz, Index = 1, Name = "Silniejszy głód", Desc = "Sfera Naudiz wysysa o 30% więcej życia.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.3f };
a[170]=_a170;
var _a171 = new MagiaBeltEffectDef() { Id = "Naudiz_2", Rune = MagiaRuneId.Naudiz, Index = 2, Name = "Szersza sfera", Desc = "Sfera Naudiz może urosnąć o 3 m więcej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 3.0f };
a[171]=_a171;
// 2.0 doubles the share returned: 15% × 2 = 30%, as Desc states.
var _a172 = new MagiaBeltEffectDef() { Id = "Naudiz_3", Rune = MagiaRuneId.Naudiz, Index = 3, Name = "Wydajny zwrot", Desc = "Po końcu sfery wraca dwa razy więcej wyssanego zdrowia (30% zamiast 15%).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 2.0f };
a[172]=_a172;
// 4.0 is a count of extra targets, not a ratio.
var _a173 = new MagiaBeltEffectDef() { Id = "Naudiz_4", Rune = MagiaRuneId.Naudiz, Index = 4, Name = "Więcej ofiar", Desc = "Sfera Naudiz wysysa jednocześnie o 4 wrogów więcej.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 4.0f };
a[173]=_a173;
var _a174 = new MagiaBeltEffectDef() { Id = "Naudiz_5", Rune = MagiaRuneId.Naudiz, Index = 5, Name = "Szybki rozrost", Desc = "Sfera Naudiz rośnie dwa razy szybciej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 2.0f };
a[174]=_a174;
var _a175 = new MagiaBeltEffectDef() { Id = "Naudiz_6", Rune = MagiaRuneId.Naudiz, Index = 6, Name = "Wyssanie siły", Desc = "Wróg wysysany przez twoją sferę zadaje ci o 20% mniej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[175]=_a175;
var _a176 = new MagiaBeltEffectDef() { Id = "Naudiz_7", Rune = MagiaRuneId.Naudiz, Index = 7, Name = "Ciągły zwrot", Desc = "10% wyssanego zdrowia wraca od razu, w trakcie wysysania (reszta jak dotąd na końcu).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.1f };
a[176]=_a176;
var _a177 = new MagiaBeltEffectDef() { Id = "Naudiz_8", Rune = MagiaRuneId.Naudiz, Index = 8, Name = "Strach przed głodem", Desc = "Wysysani wrogowie są o 30% wolniejsi.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[177]=_a177;
var _a178 = new MagiaBeltEffectDef() { Id = "Naudiz_9", Rune = MagiaRuneId.Naudiz, Index = 9, Name = "Ostatnie tchnienie", Desc = "Wróg zabity przez sferę wybucha krwią: 15 obrażeń wrogom do 3 m.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 15.0f };
a[178]=_a178;
// The rune's Unique entry, but with a PerMin cost where most Unique entries use PerProc.
var _a179 = new MagiaBeltEffectDef() { Id = "Naudiz_10", Rune = MagiaRuneId.Naudiz, Index = 10, Name = "Pakt krwi", Desc = "Poniżej 30% zdrowia sfera wysysa dwa razy mocniej, a całe wyssane zdrowie wraca od razu. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 2.0f, Unique = true };
a[179]=_a179;
// The same Resist hook and Fire filter as Kenaz_1, at 0.15.
var _a180 = new MagiaBeltEffectDef() { Id = "Laguz_1", Rune = MagiaRuneId.Laguz, Index = 1, Name = "Mokra skóra", Desc = "O 15% mniej obrażeń od ognia.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Resist, HookValue = 0.15f, Filter = MagiaBeltFilter.Fire };
a[180]=_a180;
// A DamagePct hook with Filter WetTarget, so the 0.2 bonus depends on the target's state rather
// than on the damage type.
var _a181 = new MagiaBeltEffectDef() { Id = "Laguz_2", Rune = MagiaRuneId.Laguz, Index = 2, Name = "Mokry cios", Desc = "Cel mokry lub w wodzie: o 20% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.DamagePct, HookValue = 0.2f, Filter = MagiaBeltFilter.WetTarget };
a[181]=_a181;
var _a182 = new MagiaBeltEffectDef() { Id = "Laguz_3", Rune = MagiaRuneId.Laguz, Index = 3, Name = "Dziecko wody", Desc = "Status Mokry nie osłabia (znika od razu).", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f };
a[182]=_a182;
// "20% cheaper" is stored as 0.8, the share that remains.
var _a183 = new MagiaBeltEffectDef() { Id = "Laguz_4", Rune = MagiaRuneId.Laguz, Index = 4, Name = "Tańszy deszcz", Desc = "Koszt deszczu Laguz o 20% niższy.", Class = MagiaBeltClass.Stale, Cost = 0.048f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.8f };
a[183]=_a183;
// "18% cheaper" is stored as 0.18, the share removed. Laguz_4 (0.8) and Laguz_7 (0.85) state their
// reductions as the share that remains, so this rune uses both forms.
var _a184 = new MagiaBeltEffectDef() { Id = "Laguz_5", Rune = MagiaRuneId.Laguz, Index = 5, Name = "Tańsza fala", Desc = "Koszt fali Laguz o 18% niższy.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.1f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.18f };
a[184]=_a184;
var _a185 = new MagiaBeltEffectDef() { Id = "Laguz_6", Rune = MagiaRuneId.Laguz, Index = 6, Name = "Fala uderzeniowa", Desc = "15% szans przy trafieniu: odrzut ×2 i cel zostaje mokry.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 2.0f };
a[185]=_a185;
// "15% cheaper" is stored as 0.85, the share that remains. A cost of 0.12 formats as "0,12".
var _a186 = new MagiaBeltEffectDef() { Id = "Laguz_7", Rune = MagiaRuneId.Laguz, Index = 7, Name = "Spokojniejsze morze", Desc = "Koszt burzy Laguz o 15% niższy.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.12f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.85f };
a[186]=_a186;
// A Resist hook with Filter Frost and a fraction of 0.25.
var _a187 = new MagiaBeltEffectDef() { Id = "Laguz_8", Rune = MagiaRuneId.Laguz, Index = 8, Name = "Odporność na mróz", Desc = "O 25% mniej obrażeń od zimna.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Resist, HookValue = 0.25f, Filter = MagiaBeltFilter.Frost };
a[187]=_a187;
var _a188 = new MagiaBeltEffectDef() { Id = "Laguz_9", Rune = MagiaRuneId.Laguz, Index = 9, Name = "Uzdrawiający deszcz", Desc = "Gdy jesteś mokry albo pada: +1 zdrowia na sekundę.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[188]=_a188;
// The rune's Unique entry, with a PerMin cost and HookValue 0, since the effect is all-or-nothing.
var _a189 = new MagiaBeltEffectDef() { Id = "Laguz_10", Rune = MagiaRuneId.Laguz, Index = 10, Name = "Duch toni", Desc = "Pływanie nie zużywa kondycji. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.0f, Unique = true };
a[189]=_a189;
// A 40% larger pool is stored as the multiplier 1.4.
var _a190 = new MagiaBeltEffectDef() { Id = "Ingwaz_1", Rune = MagiaRuneId.Ingwaz, Index = 1, Name = "Większa pula", Desc = "Pula znaku Ingwaz o 40% większa.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.4f };
a[190]=_a190;
var _a191 = new MagiaBeltEffectDef() { Id = "Ingwaz_2", Rune = MagiaRuneId.Ingwaz, Index = 2, Name = "Szerszy dom", Desc = "Znak Ingwaz sięga o 30% dalej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.3f };
a[191]=_a191;
// 2.0 is a flat comfort bonus, not a ratio.
var _a192 = new MagiaBeltEffectDef() { Id = "Ingwaz_3", Rune = MagiaRuneId.Ingwaz, Index = 3, Name = "Komfort domu", Desc = "W twoim znaku Ingwaz komfort +2 (dłuższy Wypoczęty).", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 2.0f };
a[192]=_a192;
var _a193 = new MagiaBeltEffectDef() { Id = "Ingwaz_4", Rune = MagiaRuneId.Ingwaz, Index = 4, Name = "Ciepły dom", Desc = "W twoim znaku Ingwaz łóżko nie potrzebuje ogniska – można spać.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[193]=_a193;
// 0.33 is the share of damage removed from buildings.
var _a194 = new MagiaBeltEffectDef() { Id = "Ingwaz_5", Rune = MagiaRuneId.Ingwaz, Index = 5, Name = "Mocne fundamenty", Desc = "Budowle w twoim znaku Ingwaz otrzymują o 33% mniej obrażeń.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.33f };
a[194]=_a194;
var _a195 = new MagiaBeltEffectDef() { Id = "Ingwaz_6", Rune = MagiaRuneId.Ingwaz, Index = 6, Name = "Obrońca domu", Desc = "W twoim znaku Ingwaz zadajesz o 20% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[195]=_a195;
var _a196 = new MagiaBeltEffectDef() { Id = "Ingwaz_7", Rune = MagiaRuneId.Ingwaz, Index = 7, Name = "Strażnica", Desc = "Wrogowie w twoim znaku Ingwaz są o 25% wolniejsi.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[196]=_a196;
// 20.0 is the flat damage. The per-enemy limit of 30 s is not stored.
var _a197 = new MagiaBeltEffectDef() { Id = "Ingwaz_8", Rune = MagiaRuneId.Ingwaz, Index = 8, Name = "Pułapka", Desc = "Wróg wchodzący do twojego znaku Ingwaz dostaje 20 obrażeń (ten sam najwyżej co 30 s).", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 20.0f };
a[197]=_a197;
var _a198 = new MagiaBeltEffectDef() { Id = "Ingwaz_9", Rune = MagiaRuneId.Ingwaz, Index = 9, Name = "Naprawy", Desc = "Budowle w twoim znaku Ingwaz odnawiają 2% wytrzymałości co 5 s.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.02f };
a[198]=_a198;
// HookValue 1.0 stands for a full restore. The 15 min interval has no field.
var _a199 = new MagiaBeltEffectDef() { Id = "Ingwaz_10", Rune = MagiaRuneId.Ingwaz, Index = 10, Name = "Odbudowa", Desc = "Raz na 15 min, gdy stoisz w swoim znaku Ingwaz, wszystkie uszkodzone budowle w nim wracają do pełnej wytrzymałości. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 1.0f, Unique = true };
a[199]=_a199;
// A 30% larger circle is stored as the multiplier 1.3. Dagaz_2 uses the same form with 1.25.
var _a200 = new MagiaBeltEffectDef() { Id = "Dagaz_1", Rune = MagiaRuneId.Dagaz, Index = 1, Name = "Szerszy świt", Desc = "Krąg Dagaz o 30% większy.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.3f };
a[200]=_a200;
var _a201 = new MagiaBeltEffectDef() { Id = "Dagaz_2", Rune = MagiaRuneId.Dagaz, Index = 2, Name = "Pewniejszy krąg", Desc = "Najmniejszy krąg Dagaz o 25% większy.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.25f };
a[201]=_a201;
// Poison resistance with Hook Active and no Filter, unlike Berkano_7, which uses Resist with
// Filter Poison.
var _a202 = new MagiaBeltEffectDef() { Id = "Dagaz_3", Rune = MagiaRuneId.Dagaz, Index = 3, Name = "Odporność na gaz", Desc = "Obrażenia od trucizny o 40% mniejsze.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.4f };
a[202]=_a202;
var _a203 = new MagiaBeltEffectDef() { Id = "Dagaz_4", Rune = MagiaRuneId.Dagaz, Index = 4, Name = "Czysty oddech", Desc = "W twoim kręgu Dagaz zatrucie i podpalenie gasną od razu.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[203]=_a203;
var _a204 = new MagiaBeltEffectDef() { Id = "Dagaz_5", Rune = MagiaRuneId.Dagaz, Index = 5, Name = "Oślepienie", Desc = "Wrogowie w twoim kręgu Dagaz zadają ci o 20% mniej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[204]=_a204;
// 5.0 is spirit damage per second.
var _a205 = new MagiaBeltEffectDef() { Id = "Dagaz_6", Rune = MagiaRuneId.Dagaz, Index = 6, Name = "Spalenie cienia", Desc = "Nieumarli i demony w twoim kręgu Dagaz dostają 5 obrażeń od ducha na sekundę.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 5.0f };
a[205]=_a205;
var _a206 = new MagiaBeltEffectDef() { Id = "Dagaz_7", Rune = MagiaRuneId.Dagaz, Index = 7, Name = "Świetlisty cios", Desc = "W twoim kręgu Dagaz twoje ciosy zadają +10 obrażeń od ducha.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 10.0f };
a[206]=_a206;
var _a207 = new MagiaBeltEffectDef() { Id = "Dagaz_8", Rune = MagiaRuneId.Dagaz, Index = 8, Name = "Jasny krok", Desc = "W twoim kręgu Dagaz znikają spowolnienia od smoły i mrozu.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[207]=_a207;
// 6.0 is fire damage per second.
var _a208 = new MagiaBeltEffectDef() { Id = "Dagaz_9", Rune = MagiaRuneId.Dagaz, Index = 9, Name = "Słoneczna aura", Desc = "Wrogowie w twoim kręgu Dagaz płoną: 6 obrażeń od ognia na sekundę.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 6.0f };
a[208]=_a208;
// 30.0 is the spirit damage of the burst. The 10 min interval is not stored.
var _a209 = new MagiaBeltEffectDef() { Id = "Dagaz_10", Rune = MagiaRuneId.Dagaz, Index = 10, Name = "Wschód słońca", Desc = "Raz na 10 min, gdy stoisz w swoim kręgu Dagaz, wszyscy wrogowie w nim dostają 30 obrażeń od ducha i się zachwiewają. Tylko 1× na Pasie.", Class = MagiaBeltClass.Bojowe, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 30.0f, Unique = true };
a[209]=_a209;
// A 30% larger capacity is stored as the multiplier 1.3.
var _a210 = new MagiaBeltEffectDef() { Id = "Gebo_1", Rune = MagiaRuneId.Gebo, Index = 1, Name = "Pełna pula", Desc = "Pojemność puli Gebo +30%.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.3f };
a[210]=_a210;
// "40% faster" is stored as the multiplier 1.4.
var _a211 = new MagiaBeltEffectDef() { Id = "Gebo_2", Rune = MagiaRuneId.Gebo, Index = 2, Name = "Szybki przelew", Desc = "Przelew Gebo o 40% szybszy.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.4f };
a[211]=_a211;
var _a212 = new MagiaBeltEffectDef() { Id = "Gebo_3", Rune = MagiaRuneId.Gebo, Index = 3, Name = "Szeroki dar", Desc = "Zasięg znaku Gebo +25%.", Class = MagiaBeltClass.Stale, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.25f };
a[212]=_a212;
var _a213 = new MagiaBeltEffectDef() { Id = "Gebo_4", Rune = MagiaRuneId.Gebo, Index = 4, Name = "Hojny Dawca", Desc = "Twój Dawca karmi kręgi do progu o połowę wyższego i dwa razy szybciej.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.5f };
a[213]=_a213;
// 0.1 is the gain over the rate without the belt: 0.35 − 0.25, the two figures in Desc.
var _a214 = new MagiaBeltEffectDef() { Id = "Gebo_5", Rune = MagiaRuneId.Gebo, Index = 5, Name = "Głęboki Biorca", Desc = "Twój Biorca osłabia ciosy o 35% (bez Pasa 25%).", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.1f };
a[214]=_a214;
var _a215 = new MagiaBeltEffectDef() { Id = "Gebo_6", Rune = MagiaRuneId.Gebo, Index = 6, Name = "Znak Gebo", Desc = "Wróg, którego cios osłabił twój Biorca, jest o 30% wolniejszy przez 3 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[215]=_a215;
var _a216 = new MagiaBeltEffectDef() { Id = "Gebo_7", Rune = MagiaRuneId.Gebo, Index = 7, Name = "Odpłata", Desc = "Twój Biorca oddaje 30% przejętych obrażeń w atakującego.", Class = MagiaBeltClass.Bojowe, Cost = 0.03f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[216]=_a216;
// HookValue 6.0 is the full amount with the belt, not the gain of 4 over the 2 without it, so this
// rune uses both forms.
var _a217 = new MagiaBeltEffectDef() { Id = "Gebo_8", Rune = MagiaRuneId.Gebo, Index = 8, Name = "Ratunek Dawcy", Desc = "Twój Dawca ratuje pusty krąg kwotą do 6 eitru (bez Pasa 2).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 6.0f };
a[217]=_a217;
var _a218 = new MagiaBeltEffectDef() { Id = "Gebo_9", Rune = MagiaRuneId.Gebo, Index = 9, Name = "Bank kręgu", Desc = "Twój Biorca zamienia przejęte obrażenia na pulę półtora raza wydajniej.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.5f };
a[218]=_a218;
// 0.5 caps the healing at half of health. The 25% threshold and the 10 min interval are not
// stored.
var _a219 = new MagiaBeltEffectDef() { Id = "Gebo_10", Rune = MagiaRuneId.Gebo, Index = 10, Name = "Dar bogów", Desc = "Raz na 10 min, gdy spadniesz poniżej 25% zdrowia w swoim znaku Gebo, znak oddaje pulę jako leczenie (do połowy zdrowia). Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 0.5f, Unique = true };
a[219]=_a219;
// A 50% larger bonus is stored as the multiplier 1.5.
var _a220 = new MagiaBeltEffectDef() { Id = "Ehwaz_1", Rune = MagiaRuneId.Ehwaz, Index = 1, Name = "Trwała więź", Desc = "Premia zdrowia przejętego stworzenia o 50% większa.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.5f };
a[220]=_a220;
var _a221 = new MagiaBeltEffectDef() { Id = "Ehwaz_2", Rune = MagiaRuneId.Ehwaz, Index = 2, Name = "Wierna bestia", Desc = "Twoje przejęte stworzenia zadają o 30% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[221]=_a221;
var _a222 = new MagiaBeltEffectDef() { Id = "Ehwaz_3", Rune = MagiaRuneId.Ehwaz, Index = 3, Name = "Twardy sługa", Desc = "Twoje przejęte stworzenia otrzymują o 30% mniej obrażeń.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[222]=_a222;
// 20.0 is the full break distance in metres with the belt. The 12 m figure without it is held only
// in Desc.
var _a223 = new MagiaBeltEffectDef() { Id = "Ehwaz_4", Rune = MagiaRuneId.Ehwaz, Index = 4, Name = "Długi sznur", Desc = "Przejęcie Ehwaz zrywa się dopiero powyżej 20 m (bez Pasa 12 m).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 20.0f };
a[223]=_a223;
var _a224 = new MagiaBeltEffectDef() { Id = "Ehwaz_5", Rune = MagiaRuneId.Ehwaz, Index = 5, Name = "Wspólny cel", Desc = "Wróg trafiony przez ciebie przez 5 s dostaje od twoich przejętych o 20% więcej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.2f };
a[224]=_a224;
var _a225 = new MagiaBeltEffectDef() { Id = "Ehwaz_6", Rune = MagiaRuneId.Ehwaz, Index = 6, Name = "Szybki sługa", Desc = "Twoje przejęte stworzenia są o 30% szybsze.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[225]=_a225;
var _a226 = new MagiaBeltEffectDef() { Id = "Ehwaz_7", Rune = MagiaRuneId.Ehwaz, Index = 7, Name = "Odnowa sługi", Desc = "Twoje przejęte stworzenia odnawiają 2% zdrowia na sekundę.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.02f };
a[226]=_a226;
var _a227 = new MagiaBeltEffectDef() { Id = "Ehwaz_8", Rune = MagiaRuneId.Ehwaz, Index = 8, Name = "Strach przed sługą", Desc = "Wrogowie trafieni przez twoje przejęte są o 30% wolniejsi przez 3 s.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.3f };
a[227]=_a227;
var _a228 = new MagiaBeltEffectDef() { Id = "Ehwaz_9", Rune = MagiaRuneId.Ehwaz, Index = 9, Name = "Szybkie przejęcie", Desc = "Przejęcie Ehwaz trwa o 40% krócej (sznur ciągnie szybciej).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.6f };
a[228]=_a228;
// 40.0 is the fire damage of the burst. The 5 m radius and the 5 min interval are not stored.
var _a229 = new MagiaBeltEffectDef() { Id = "Ehwaz_10", Rune = MagiaRuneId.Ehwaz, Index = 10, Name = "Ostatni rozkaz", Desc = "Gdy twoje przejęte stworzenie ginie, wybucha: 40 obrażeń od ognia wrogom do 5 m. Raz na 5 min. Tylko 1× na Pasie.", Class = MagiaBeltClass.Bojowe, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 40.0f, Unique = true };
a[229]=_a229;
// 0.15 is the added chance. The overall cap of 40% is held only in Desc.
var _a230 = new MagiaBeltEffectDef() { Id = "Pertho_1", Rune = MagiaRuneId.Pertho, Index = 1, Name = "Szczęśliwa ręka", Desc = "+15% szans, że wytworzony przedmiot wyjdzie o poziom jakości wyżej (razem najwyżej 40%).", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.15f };
a[230]=_a230;
// 0.5 is the share of skill loss avoided.
var _a231 = new MagiaBeltEffectDef() { Id = "Pertho_2", Rune = MagiaRuneId.Pertho, Index = 2, Name = "Pamięć ciała", Desc = "Po śmierci tracisz o połowę mniej umiejętności.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.5f };
a[231]=_a231;
var _a232 = new MagiaBeltEffectDef() { Id = "Pertho_3", Rune = MagiaRuneId.Pertho, Index = 3, Name = "Fart", Desc = "Wróg ginący do 30 m od ciebie ma 10% szans na podwójny łup.", Class = MagiaBeltClass.Stale, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.1f };
a[232]=_a232;
var _a233 = new MagiaBeltEffectDef() { Id = "Pertho_4", Rune = MagiaRuneId.Pertho, Index = 4, Name = "Przeczucie", Desc = "Po ciosie za ponad 40% zdrowia przez 3 s otrzymujesz o połowę mniej obrażeń (raz na minutę).", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.5f };
a[233]=_a233;
var _a234 = new MagiaBeltEffectDef() { Id = "Pertho_5", Rune = MagiaRuneId.Pertho, Index = 5, Name = "Druga szansa", Desc = "10% szans, że cios wroga całkiem cię ominie.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.1f };
a[234]=_a234;
// 0.1 is the chance. The triple damage it grants is held only in Desc.
var _a235 = new MagiaBeltEffectDef() { Id = "Pertho_6", Rune = MagiaRuneId.Pertho, Index = 6, Name = "Krytyczny los", Desc = "10% szans, że twój cios zada potrójne obrażenia.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.1f };
a[235]=_a235;
var _a236 = new MagiaBeltEffectDef() { Id = "Pertho_7", Rune = MagiaRuneId.Pertho, Index = 7, Name = "Powrót do sił", Desc = "Po odrodzeniu masz pełne zdrowie i status Wypoczęty.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 1.0f };
a[236]=_a236;
var _a237 = new MagiaBeltEffectDef() { Id = "Pertho_8", Rune = MagiaRuneId.Pertho, Index = 8, Name = "Klątwa losu", Desc = "15% szans, że wróg, który cię trafi, przez 5 s zadaje ci o 25% mniej obrażeń.", Class = MagiaBeltClass.Bojowe, Cost = 0.04f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.25f };
a[237]=_a237;
// 0.1 is the chance that a meal returns to the backpack.
var _a238 = new MagiaBeltEffectDef() { Id = "Pertho_9", Rune = MagiaRuneId.Pertho, Index = 9, Name = "Łaska Norn", Desc = "10% szans, że zjedzony posiłek wróci do plecaka.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.032f, CostKind = MagiaBeltCostKind.PerMin, Hook = MagiaBeltHook.Active, HookValue = 0.1f };
a[238]=_a238;
// The final slot, 239, and the 24th Unique entry. HookValue 3.0 matches the 3 s of
// invulnerability; the 20 min interval has no field.
var _a239 = new MagiaBeltEffectDef() { Id = "Pertho_10", Rune = MagiaRuneId.Pertho, Index = 10, Name = "Oszukać śmierć", Desc = "Raz na 20 min śmiertelny cios zostawia 1 zdrowia i daje 3 s nietykalności. Tylko 1× na Pasie.", Class = MagiaBeltClass.Sytuacyjne, Cost = 0.05f, CostKind = MagiaBeltCostKind.PerProc, Hook = MagiaBeltHook.Active, HookValue = 3.0f, Unique = true };
a[239]=_a239;
            return a;
        }
    }
}

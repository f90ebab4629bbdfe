/*
 * Keeps per-player charge counters for each projectile key, shared across books and rune sections.
 * The static constructor registers every key with defaults from MrSpec, and Bind later attaches
 * admin-only config entries that override those defaults. Each read goes through Get, which
 * creates the key's Track on first use and advances its recharge to the current game time.
 * TrySpend checks only the key's own wait before spending and notes the shot to MagiaChargeBurst,
 * while Wait and CanSpend also honour the burst's shared wait. TickHud turns the active key's
 * count into pips on the book status HUD each frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using MagiaRuniczna.Core;

namespace MagiaRuniczna
{
    /// <summary>
    /// Ładunki pocisków. Jeden licznik na klucz pocisku (runę), dzielony przez obie
    /// księgi i odcinki — to zasób *gracza*, nie księgi ani runy.
    /// </summary>
    public static class MagiaCharges
    {
        /// <summary>
        /// These strings are both counter keys and config name suffixes; Blink's key string differs
        /// from its constant's name.
        /// </summary>
        public const string Kenaz = "Kenaz";
        public const string Tiwaz = "Tiwaz";
        public const string Sowilo = "Sowilo";
        public const string Dagaz = "Dagaz";
        public const string Thurisaz = "Thurisaz";
        public const string Laguz = "Laguz";
        public const string Hagalaz = "Hagalaz";
        public const string Ehwaz = "Ehwaz";
        public const string Eihwaz = "Eihwaz";
        public const string Mannaz = "Mannaz";
        public const string Blink = "RaidhoMigniecie";
        public const string AnsuzSmok = "AnsuzSmok";

        /// <summary>
        /// Definitions are filled in the static constructor; their config entries attach later in
        /// Bind.
        /// </summary>
        static readonly Dictionary<string, Def> s_defs = new Dictionary<string, Def>();
        // Licznik i następny strzał per klucz (runa pocisku). Jak w 0.36.120.
        internal sealed class Track
        {
            /// <summary>
            /// N stays -1 until the first Advance fills it to the maximum; LastShot starts far in
            /// the past so the first shot never waits on the gap.
            /// </summary>
            public int N = -1;
            public float LastShot = -99f;
            public float NextAt;
            int _maxSeen;

            // Uzupełnia czas odnowienia przy danym maksimum ładunków.
            public void Advance(int max, float recharge, float now)
            {
                // A lowered maximum cuts N down, and a raised one leaves N where it is. Refill
                // example: with max 3, N 1, NextAt 10, recharge 5 and now 16, N becomes 3 and,
                // once full, NextAt resets to 0.
                if (N < 0) N = max;
                else if (_maxSeen != max)
                {
                    if (N > max) N = max;
                }
                _maxSeen = max;
                while (N < max && now >= NextAt) { N++; NextAt += recharge; }
                if (N >= max) NextAt = 0f;
            }

            // Ile trzeba czekać *z perspektywy tego klucza*: jego własne odstępy
            // i odnowienie.
            public float Wait(float gap, float now)
            {
                // Gap wait comes first: LastShot 10, gap 0.3 and now 10.1 give 0.2. With no charge
                // left, the longer of that and the time to the next recharge wins.
                float w = LastShot + gap - now;
                if (w < 0) w = 0f;
                if (N > 0) return w;
                float d = NextAt - now;
                return d > w ? d : w;
            }

            public void Spend(int max, float recharge, float now)
            {
                // The timer starts only when spending from full and otherwise keeps running:
                // spending 2 of 2 at time 10 with recharge 5 returns one charge at 15 and another
                // at 20.
                if (N >= max) NextAt = now + recharge;
                N--;
                LastShot = now;
            }
        }
        /// <summary>
        /// One Track per key, created on first use by Get.
        /// </summary>
        static readonly Dictionary<string, Track> s_st = new Dictionary<string, Track>();

        /// <summary>
        /// Config entries stay null until Bind, and lookups fall back to the Def* values meanwhile.
        /// </summary>
        private sealed class Def
        {
            public string Label;
            public int DefMax;
            public float DefRecharge;
            public float DefGap;
            public ConfigEntry<int> Max;
            public ConfigEntry<float> Recharge;
            public ConfigEntry<float> Gap;
        }
        /// <summary>
        /// Registers every key with the label used in config descriptions, deny messages and the
        /// HUD.
        /// </summary>
        static MagiaCharges()
        {
            Add(Kenaz, Kenaz);
            Add(Tiwaz, Tiwaz);
            Add(Sowilo, Sowilo);
            Add(Dagaz, Dagaz);
            Add(Thurisaz, "Thurisaz (salwa)");
            Add(Laguz, "Laguz (fala)");
            Add(Hagalaz, "Hagalaz (kość)");
            Add(Eihwaz, "Eihwaz (zryw)");
            Add(Ehwaz, "Ehwaz (odstraszenie)");
            Add(Mannaz, "Mannaz (Piętno)");
            Add(Blink, "Mignięcie");
            Add(AnsuzSmok, "Smok (lodowy pocisk)");
        }
        static void Add(string key, string label)
        {
            // Domyślne: maksimum, odnowienie, odstęp ręczny.
            string p = "ladunki." + key;
            // Defaults are read through MrSpec.Level under "ladunki.<key>", with 1, 5 and 0.30
            // passed for max, recharge and gap.
            s_defs[key] = new Def
            {
                Label = label,
                DefMax = Mathf.RoundToInt(MrSpec.Level(p, 1, 1f)),
                DefRecharge = MrSpec.Level(p, 2, 5f),
                DefGap = MrSpec.Level(p, 3, 0.30f),
            };
        }

        /// <summary>
        /// Burst settings bind first. Each key then gets three admin-only entries: max 1..10,
        /// recharge 0.5..120 s and gap 0..5 s; Eihwaz's max uses a V2 name, so a value saved under
        /// its V1 name is not read.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            MagiaChargeBurst.Bind(cfg);
            foreach (KeyValuePair<string, Def> kv in s_defs)
            {
                Def d = kv.Value;
                d.Max = cfg.Bind("9 - Ladunki pociskow (synchronizowane z serwera)",
                    "Ladunki" + kv.Key + (kv.Key == Eihwaz ? "V2" : "V1"), d.DefMax,
                    new ConfigDescription("0.36.126: ile strzałów " + d.Label
                        + " przed odnowieniem.",
                        new AcceptableValueRange<int>(1, 10),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
                d.Recharge = cfg.Bind("9 - Ladunki pociskow (synchronizowane z serwera)",
                    "OdnowienieLadunku" + kv.Key + "V1", d.DefRecharge,
                    new ConfigDescription("0.36.126: po ilu sekundach wraca jeden ładunek "
                        + d.Label + ".",
                        new AcceptableValueRange<float>(0.5f, 120f),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
                d.Gap = cfg.Bind("9 - Ladunki pociskow (synchronizowane z serwera)",
                    "PrzerwaMiedzyStrzalami" + kv.Key + "V1", d.DefGap,
                    new ConfigDescription("0.36.126: najkrótsza przerwa między strzałami "
                        + d.Label + " (s).",
                        new AcceptableValueRange<float>(0f, 5f),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
        }

        public static IEnumerable<string> Keys { get { return s_defs.Keys; } }
        public static int DefaultMax(string key) { Def d; return s_defs.TryGetValue(key, out d) ? d.DefMax : 0; }
        public static float DefaultRecharge(string key) { Def d; return s_defs.TryGetValue(key, out d) ? d.DefRecharge : 0f; }
        public static int MaxOf(string key)
        {
            Def d;
            // Unknown keys give 1; configured values are clamped again to 1..10.
            return s_defs.TryGetValue(key, out d) ? Mathf.Clamp(d.Max != null ? d.Max.Value : d.DefMax, 1, 10) : 1;
        }
        public static float RechargeOf(string key)
        {
            Def d;
            // Unknown keys give 5 s; the value is capped by CapCooldown and then floored at 0.5 s.
            if (!s_defs.TryGetValue(key, out d))
                return 5f;
            float value = Mathf.Max(0.5f, MagiaBookItem.CapCooldown(
                d.Recharge != null ? d.Recharge.Value : d.DefRecharge));
            if (key == Blink)
            {
                // Blink is divided by 1 + bonus: 6 s with a bonus of 0.5 gives 4 s, never under
                // 0.5.
                float bonus = MagiaEnchantLevels.Val("raidho.bizuteria.szybkie_migniecie");
                if (bonus > 0f) value = Mathf.Max(0.5f, value / (1f + bonus));
            }
            return value;
        }
        static float GapOf(string key)
        {
            Def d;
            // Unknown keys give 0.30 s; the gap is never negative.
            return s_defs.TryGetValue(key, out d) ? Mathf.Max(0f, d.Gap != null ? d.Gap.Value : d.DefGap) : 0.30f;
        }
        static Track Get(string key)
        {
            Track t;
            // Advancing on every lookup, on scaled game time, keeps counts and waits current at
            // the moment they are read.
            if (!s_st.TryGetValue(key, out t)) s_st[key] = t = new Track();
            t.Advance(MaxOf(key), RechargeOf(key), Time.time);
            return t;
        }

        /// <summary>Ile ładunków ma gracz dla danego pocisku.</summary>
        public static int Count(string key) { return Get(key).N; }

        /// <summary>Ile trzeba czekać z perspektywy tego pocisku.</summary>
        public static float Wait(string key) { return Mathf.Max(Get(key).Wait(GapOf(key), Time.time), MagiaChargeBurst.SharedWait(Time.time)); }

        /// <summary>Czy licznik pozwala na strzał. Nie ruszy licznika.</summary>
        public static bool CanSpend(string key, out string deny)
        {
            // Uses the combined wait with 0.001 slack. The deny text is set only when no charge is
            // left, so waiting on a gap or on the shared wait returns false with a null deny.
            float w = Wait(key);
            deny = null;
            if (w <= 0.001f)
                return true;
            deny = Get(key).N > 0 ? null
                : string.Format("{0} – brak ładunków, następny za {1:0.0} s", Label(key), w);
            return false;
        }

        static bool CanSpendOwn(string key, out string deny)
        {
            // Same as CanSpend, but the shared burst wait is left out.
            float w = Get(key).Wait(GapOf(key), Time.time);
            deny = null;
            if (w <= 0.001f) return true;
            deny = Get(key).N > 0 ? null : string.Format("{0} – brak ładunków, następny za {1:0.0} s", Label(key), w);
            return false;
        }

        /// <summary>Strzela: sprawdza i zużywa. Zwraca false, gdy licznik nie pozwala.</summary>
        public static bool TrySpend(string key, out string deny)
        {
            // Only the key's own counter gates the shot; NoteAny runs before the spend and Note,
            // with the key, after it.
            if (!CanSpendOwn(key, out deny)) return false;
            MagiaChargeBurst.NoteAny(Time.time);
            Track t = Get(key);
            t.Spend(MaxOf(key), RechargeOf(key), Time.time);
            MagiaChargeBurst.Note(key);
            return true;
        }

        public static string Label(string key) { Def d; return s_defs.TryGetValue(key, out d) ? d.Label : key; }

        /// <summary>Kropki: zapełnione i puste.</summary>
        public static string Pips(string key)
        {
            // Filled dots for N and hollow ones up to max; while not full, the seconds to the next
            // charge follow, clamped at zero.
            Track t = Get(key);
            int max = MaxOf(key);
            StringBuilder sb = new StringBuilder();
            sb.Append("<color=#F2D27A>");
            for (int i = 0; i < t.N; i++) sb.Append('●');
            sb.Append("</color><color=#6E6A60>");
            for (int i = t.N; i < max; i++) sb.Append('○');
            sb.Append("</color>");
            if (t.N < max) sb.Append(string.Format(" <color=#B8B0A0>{0:0.0} s</color>", Mathf.Max(0f, t.NextAt - Time.time)));
            return sb.ToString();
        }

        // Klucz ładunku biegnie z runy (Rune.ChargeKey), nie z nazwy odcinka.
        internal static string KeyFor(MagiaRuneId id)
        {
            // Null when the rune is unknown, which TickHud treats as nothing to show.
            MrRune r = MrRunes.Get(id);
            return r == null ? null : r.ChargeKey;
        }

        /// <summary>Co klatkę: aktywna runa trzymanej książki i ilość jej ładunków.</summary>
        public static void TickHud(Player p)
        {
            // The drake's key overrides the active rune's key. An exception is logged and leaves
            // no key, and the charges hint is cleared every frame. An empty string clears the
            // status line when no book is held or a rune is being drawn.
            string key = null;
            try
            {
                if (p != null && MagiaBookAccess.IsBookEquipped(p) && !MagiaRuneDraw.Drawing)
                    key = RuneOfAnsuz.AnsuzDrake.LocalOn ? AnsuzSmok : KeyFor(MagiaBookState.Active);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaCharges.L169", ex); key = null; }
            MagiaHintHud.Clear("Magia.ladunki");
            if (key == null)
            {
                MagiaBookStatusHud.SetCharges("");
                return;
            }
            MagiaBookStatusHud.SetCharges("Ładunki " + Label(key) + ": <size=80%>"
                + Pips(key) + "</size>");
        }

        /// <summary>Czyści stan liczników ładunków; tabela pocisków i konfig zostają.</summary>
        internal static void ResetAllForTest() { s_st.Clear(); }
    }
}

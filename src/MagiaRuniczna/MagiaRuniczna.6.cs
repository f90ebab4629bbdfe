/*
 * Holds the decision rules for the Pertho rune's return-to-grave and respawn-at-sign features, a
 * text check on a package note, and one shared world-space ring. MagiaPerthoGraveRules decides
 * whether a grave return is blocked, formats times, distances and day labels, steers the pin
 * list's selection and scrolling, and stores used graves as a "x,z,day;..." string capped at 64
 * entries. Its SelfTest runs these rules without Unity. MagiaPerthoSpawnRules decides whether a
 * respawn waits, lands at the bound sign or falls back to vanilla, and turns sign positions into
 * per-world text. MagiaPlaceRing lazily builds a single LineRenderer and shows or hides it under a
 * string key, so only the caller that showed it can hide it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Utils;
using Jotunn.Managers;
using Jotunn.Extensions;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MagiaRuniczna
{
    // --- 0.42.218: reguła Powrotu do grobu w jednym miejscu (logika czysta) ---
    // Powrót do grobu przenosi z miejsca śmierci do zapisanego grobu. Klucze, koszt, odnowienie
    // i reguły blokady są w tej klasie, bez Unity.
    internal static class MagiaPerthoGraveRules
    {
        /// <summary>
        /// The three setting keys end in V1, which SelfTest checks. UsedPrefix and CooldownPrefix
        /// are prefixes rather than whole keys.
        /// </summary>
        internal const string OnKey = "PerthoPowrotDoGrobuV1";
        internal const string CostKey = "PerthoPowrotDoGrobuKosztV1";
        internal const string CooldownKey = "PerthoPowrotDoGrobuOdnowienieV1";
        internal const string UsedPrefix = "PerthoGrobUzytyV1.";
        internal const string CooldownPrefix = "PerthoGrobOdnowienieV1.";
        internal const float DefaultCost = 120f;
        /// <summary>
        /// 8 × 60 = 480 seconds.
        /// </summary>
        internal const float DefaultCooldownSec = 8f * 60f;
        internal const float GuardSec = 3f;
        internal const float SameRadius = 2f;
        /// <summary>
        /// IsUsed and SamePin compare squared X/Z distance against this, so height is ignored and
        /// the match radius is 0.15 m.
        /// </summary>
        internal const float PinRadius = 0.15f; // 0.42.229(K113): ten sam znacznik mapy
        internal const float TombRadius = 8f;
        /// <summary>
        /// FormatUsed writes only the last 64 entries, so the oldest graves fall off the front.
        /// </summary>
        internal const int UsedMax = 64;
        internal const int VisibleRows = 4;
        internal const string Name = "Powrót do grobu";

        internal enum Block
        {
            None, Off, NoGrave, Used, Cooldown, NoPortals, Ore, Flying, Ship, Odin, Busy
        }

        /// <summary>
        /// The first failing condition wins, so a used grave that is also on cooldown reports Used.
        /// Cooldown has a 0.5 s tolerance: 0.4 s left still passes. teleportable is inverted: false
        /// gives Ore.
        /// </summary>
        internal static Block Check(bool on, bool haveGrave, bool used, float cooldownLeft,
            bool noPortals, bool teleportable, bool flying, bool ship, bool odinTomb, bool busy)
        {
            if (!on) return Block.Off;
            if (!haveGrave) return Block.NoGrave;
            if (used) return Block.Used;
            if (cooldownLeft > 0.5f) return Block.Cooldown;
            if (noPortals) return Block.NoPortals;
            if (!teleportable) return Block.Ore;
            if (flying) return Block.Flying;
            if (ship) return Block.Ship;
            // 0.42.239(G340): Próba Odyna stawia swój nagrobek. Pertho go nie przenosi: gracz idzie i podnosi sam.
            if (odinTomb) return Block.Odin;
            if (busy) return Block.Busy;
            return Block.None;
        }

        /// <summary>
        /// Returns null for None and for any value without a case, so a null result means there is
        /// no message to show. The Cooldown text goes through Time, so 320 s reads "5 min 20 s".
        /// </summary>
        internal static string Why(Block b, float cooldownLeft)
        {
            switch (b)
            {
                case Block.Off: return "Powrót do grobu jest wyłączony.";
                case Block.NoGrave: return "Na mapie nie ma znaku śmierci.";
                case Block.Used: return "Tu już wracałeś. Ten grób jest zamknięty.";
                case Block.Cooldown: return "Powrót do grobu odnowi się za " + Time(cooldownLeft) + ".";
                case Block.NoPortals: return "Na tym świecie przejścia są zablokowane.";
                case Block.Ore: return "Pertho nie przeniesie rudy ani metali.";
                case Block.Flying: return "Nie w locie. Stań na ziemi.";
                case Block.Ship: return "Nie na statku.";
                case Block.Odin: return "Próba Odyna: swój nagrobek odzyskaj sam.";
                case Block.Busy: return "Przejście już trwa.";
            }
            return null;
        }

        // Czas dla gracza: bez ułamków i bez dziwnej liczby minut.
        internal static string Time(float sec)
        {
            // Rounds up, so 0.2 s shows as "1 s" rather than "0 s". Negative input clamps to "0
            // s". Example: 320 gives s=320, m=5, r=20, so "5 min 20 s". 480 gives r=0, so "8 min".
            int s = (int)Math.Ceiling((double)Math.Max(0f, sec));
            int m = s / 60;
            int r = s % 60;
            if (m <= 0) return r + " s";
            if (r == 0) return m + " min";
            return m + " min " + r + " s";
        }

        // 350 m i 1,2 km. Bez czterocyfrowych metrów.
        internal static string Dist(float m)
        {
            // Below 1000 the value is rounded to whole metres with Math.Round, whose default
            // midpoint mode is to-even; 349.6 becomes "350 m".
            if (m < 1000f) return ((int)Math.Round((double)m)) + " m";
            // pl-PL uses a comma as the decimal separator, so 1234 becomes "1,2 km".
            return (m / 1000f).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pl-PL")) + " km";
        }

        // "$hud_mapday 5" na dole wpisu na liście mapy to dzień z nazwy znacznika, nie z zapisu.
        internal static int Day(string pinName)
        {
            if (string.IsNullOrEmpty(pinName)) return -1;
            int i = pinName.Length - 1;
            while (i >= 0 && char.IsWhiteSpace(pinName[i])) i--;
            int j = i;
            while (j >= 0 && char.IsDigit(pinName[j])) j--;
            // j == i means no digit ended the name, as in "$hud_mapday", so there is no day.
            if (j == i) return -1;
            int d;
            // A digit run too long for an int fails TryParse and also yields -1.
            if (!int.TryParse(pinName.Substring(j + 1, i - j), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out d)) return -1;
            return d;
        }

        internal static string Label(int day)
        {
            // A negative day means the day is unknown, so a generic label is used.
            if (day < 0) return "Grób";
            return "Dzień " + day;
        }

        // 0.42.219: kółko wyboru znacznika. Wiersze grobów i jeden wiersz Odrodzenia na końcu,
        // bez zawijania.
        internal static int Move(int idx, int graveRows, int notch)
        {
            // The row count is the grave rows (treated as at least 1) plus one Respawn row. A
            // positive notch moves up one index, a negative notch moves down one, and the result
            // is clamped. Example: Move(3,3,-1) gives n=4 and i=4, clamped to 3. Move(0,0,-1)
            // still reaches row 1.
            int n = Math.Max(1, graveRows) + 1;
            int i = idx + (notch > 0 ? -1 : (notch < 0 ? 1 : 0));
            if (i < 0) i = 0;
            if (i > n - 1) i = n - 1;
            return i;
        }

        // 0.42.228(K112): lista chodzi w oknie kilku wierszy.
        // Kursor w środku okna, przy brzegu zatrzymuje się okno, nie on.
        internal static int WindowStart(int sel, int count, int visible)
        {
            // When everything fits or nothing is selected, the window starts at the top.
            if (count <= visible || sel < 0) return 0;
            // Centres the cursor. sel=5, count=10, visible=4 gives 3. sel=9 gives 7, clamped to
            // 10−4=6.
            int s = sel - visible / 2;
            if (s < 0) s = 0;
            if (s > count - visible) s = count - visible;
            return s;
        }

        // Miejsca użytych grobów: "x,z,dzień;...". Zły wpis pomijany.
        internal static List<float[]> ParseUsed(string s)
        {
            // Each valid entry becomes {x, z, day} with the day stored as a float. Two-field
            // entries get day -1.
            List<float[]> list = new List<float[]>();
            if (string.IsNullOrEmpty(s)) return list;
            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                string[] f = parts[i].Split(',');
                // 0.42.229(K113): stary wpis bez dnia zostaje ważny.
                if (f.Length != 2 && f.Length != 3) continue;
                int day = -1;
                float wx, wz;
                // Short-circuits so a three-field entry needs its day to parse first. "1,2,x" is
                // skipped while "1,2" is kept.
                if ((f.Length != 3 || int.TryParse(f[2], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out day))
                    && float.TryParse(f[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out wx)
                    && float.TryParse(f[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out wz))
                {
                    list.Add(new float[] { wx, wz, day });
                }
            }
            return list;
        }

        internal static string FormatUsed(List<float[]> l)
        {
            StringBuilder sb = new StringBuilder();
            // Starting at Count−64 drops the oldest entries when the list is over the cap.
            int start = Math.Max(0, l.Count - UsedMax);
            for (int i = start; i < l.Count; i++)
            {
                if (sb.Length > 0) sb.Append(';');
                // Coordinates are written with one decimal, so 10.04,-20.06 is stored as
                // "10.0,-20.1". The error of up to 0.05 stays inside PinRadius.
                sb.Append(l[i][0].ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
                  .Append(',').Append(l[i][1].ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
                int d = l[i].Length > 2 ? (int)l[i][2] : -1;
                // Days below zero are left out, so dayless entries are written back in the
                // two-field form.
                if (d >= 0) sb.Append(',').Append(d.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// An entry with a day matches only that day. An entry without a day matches any day at the
        /// same X/Z point. A null list counts as nothing used.
        /// </summary>
        internal static bool IsUsed(List<float[]> l, float x, float z, int day)
        {
            if (l == null) return false;
            for (int i = 0; i < l.Count; i++)
            {
                float dx = l[i][0] - x, dz = l[i][1] - z;
                int d = l[i].Length > 2 ? (int)l[i][2] : -1;
                if (d >= 0 && d != day) continue; // wpis innego dnia nie dotyczy tego znacznika
                if (dx * dx + dz * dz <= PinRadius * PinRadius) return true;
            }
            return false;
        }

        // 0.42.229(K113): ten sam znacznik mapy (odległość ≤ 0,15 m).
        internal static bool SamePin(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return dx * dx + dz * dz <= PinRadius * PinRadius;
        }

        internal static string AddUsed(string old, float x, float z, int day)
        {
            // Parsing and formatting again drops malformed entries from old and re-applies the 64
            // cap. A point that is already used on the same day is not added twice.
            List<float[]> list = ParseUsed(old);
            if (!IsUsed(list, x, z, day)) list.Add(new float[] { x, z, day });
            return FormatUsed(list);
        }

        internal static float CooldownLeft(long endUtc, long nowUtc)
        {
            // Returns the difference in the units of its inputs, clamped at zero. SelfTest treats
            // them as seconds: 1000−520 = 480.
            return endUtc > nowUtc ? (float)(endUtc - nowUtc) : 0f;
        }

        // Logiczne sprawdzenie, bez Unity.
        internal static bool SelfTest(out string why)
        {
            why = null;
            int n = 0;
            string bad = null;
            // Each call counts one check and keeps only the label of the first failure. why ends
            // up as the check count on success, or that label on failure.
            Action<bool, string> t = (ok, what) => { n++; if (!ok && bad == null) bad = what; };

            t(DefaultCost == 120f && DefaultCooldownSec == 8f * 60f && GuardSec == 3f,
                "liczby Artura: 120 Y, 8 minut, 3 s");
            t(OnKey.EndsWith("V1") && CostKey.EndsWith("V1") && CooldownKey.EndsWith("V1")
                && UsedPrefix.Contains("V1"), "nowe klucze V1");
            t(Check(true, true, false, 0f, false, true, false, false, false, false) == Block.None, "wolna droga");
            t(Check(false, true, false, 0f, false, true, false, false, false, false) == Block.Off, "wyłączony");
            t(Check(true, false, false, 0f, false, true, false, false, false, false) == Block.NoGrave, "brak grobu");
            t(Check(true, true, true, 0f, false, true, false, false, false, false) == Block.Used, "użyty grób");
            t(Check(true, true, false, 100f, false, true, false, false, false, false) == Block.Cooldown, "odnowienie");
            t(Check(true, true, false, 0f, true, true, false, false, false, false) == Block.NoPortals, "NoPortals");
            t(Check(true, true, false, 0f, false, false, false, false, false, false) == Block.Ore, "ruda");
            t(Check(true, true, false, 0f, false, true, true, false, false, false) == Block.Flying, "lot");
            t(Check(true, true, false, 0f, false, true, false, true, false, false) == Block.Ship, "statek");
            t(Check(true, true, false, 0f, false, true, false, false, true, false) == Block.Odin, "próba Odyna");
            t(Why(Block.Cooldown, 320f) == "Powrót do grobu odnowi się za 5 min 20 s."
                && Why(Block.None, 0f) == null, "tekst odnowienia");
            t(Time(8f * 60f) == "8 min" && Time(40f) == "40 s" && Time(0.2f) == "1 s", "czas");
            t(Dist(349.6f) == "350 m" && Dist(1234f) == "1,2 km", "odległość");
            t(Day("$hud_mapday 5") == 5 && Day("Dzień 12 ") == 12 && Day("$hud_mapday") == -1
                && Day(null) == -1, "dzień z nazwy znacznika");
            t(Label(5) == "Dzień 5" && Label(-1) == "Grób", "etykieta");
            t(Move(0, 3, -1) == 1 && Move(0, 3, 1) == 0 && Move(3, 3, -1) == 3 && Move(3, 3, 1) == 2
                && Move(0, 0, -1) == 1, "kółko: groby i Odrodzenie na końcu");
            t(WindowStart(0, 10, 4) == 0 && WindowStart(9, 10, 4) == 6 && WindowStart(5, 10, 4) == 3
                && WindowStart(2, 3, 4) == 0, "okno listy");
            // The first point is stored as "10.0,-20.1". The second point lies 0.06 m off on both
            // axes, a squared distance of 0.0072 ≤ 0.0225, so it is not added again.
            string u = AddUsed(AddUsed("", 10.04f, -20.06f, 3), 10.06f, -20.04f, 3);
            t(u == "10.0,-20.1,3", "ten sam znacznik dopisany raz");
            List<float[]> pu = ParseUsed(AddUsed(u, 500f, 600f, 7));
            t(pu.Count == 2 && IsUsed(pu, 10.04f, -20.06f, 3) && IsUsed(pu, 500f, 600.1f, 7)
                && !IsUsed(pu, 505f, 600f, 7), "lista użytych");
            // 0.42.229(K113): nowa śmierć przy użytym grobie to nowy znacznik.
            t(!IsUsed(pu, 10.04f, -20.06f, 4) && !IsUsed(pu, 10.5f, -20f, 3) && !IsUsed(pu, 11f, -20f, 3),
                "nowa śmierć przy użytym grobie widoczna");
            List<float[]> ul = ParseUsed("10.0,-20.1");
            t(ul.Count == 1 && IsUsed(ul, 10.04f, -20.06f, 9) && !IsUsed(ul, 11f, -20f, 9),
                "dawny wpis bez dnia: tylko ten sam punkt");
            t(SamePin(1f, 1f, 1.1f, 1f) && !SamePin(1f, 1f, 2f, 1f), "ten sam znacznik");
            t(ParseUsed("zle;1,2;x,y;1,2,x").Count == 1, "zły zapis pomijany");
            string many = "";
            // Adds x = 0, 10, …, 680. Only the last 64 (x = 50…680) survive, so x=0 is gone and
            // x=680 is kept.
            for (int i = 0; i < 69; i++) many = AddUsed(many, i * 10f, 0f, 1);
            t(ParseUsed(many).Count == UsedMax && !IsUsed(ParseUsed(many), 0f, 0f, 1)
                && IsUsed(ParseUsed(many), 680f, 0f, 1), "najwyżej 64, najstarsze wypadają");
            t(CooldownLeft(1000L, 520L) == DefaultCooldownSec && CooldownLeft(1000L, 1200L) == 0f,
                "odnowienie z czasu UTC");
            why = bad == null ? n + " sprawdzeń" : bad;
            return bad == null;
        }
    }

    // --- 0.42.219: reguła Odrodzenia przy znaku (logika czysta) ---
    // Po śmierci gracz odradza się przy swoim przywiązanym znaku. Misja czeka, aż okolica znaku
    // się wczyta, a gdy się nie wczyta, poddaje się i zostaje przy vanilli.
    internal static class MagiaPerthoSpawnRules
    {
        internal const string Key = "PerthoOdrodzenieV1";
        internal const string DataPrefix = "PerthoSpawn.";
        /// <summary>
        /// Decide gives up after 45 s of waiting. StaleGrace is how long the area must stay ready
        /// with no sign found before StaleSign is chosen.
        /// </summary>
        internal const float GiveUpAfter = 45f;
        internal const float StaleGrace = 6f;
        internal const float Lift = 0.25f;
        internal const string SignalKey = "PerthoSygnalV1";
        internal const string AutoKey = "PerthoAutoPowrotV1";
        internal const float SignSettle = 3f;

        internal enum Pick { Vanilla, Wait, AtSign, StaleSign, GiveUp }

        /// <summary>
        /// Any missing precondition returns Vanilla. A sign found after loading wins even past the
        /// give-up time. Example: waited=10, loadDuration=5, areaReady, no sign, readyFor=7 gives
        /// StaleSign. With readyFor=4 it gives Wait.
        /// </summary>
        internal static Pick Decide(bool keyOn, bool afterDeath, bool haveRecord, bool gaveUp,
            float waited, float loadDuration, bool areaReady, float readyFor, bool signFound)
        {
            if (!keyOn || !afterDeath || !haveRecord || gaveUp) return Pick.Vanilla;
            bool loaded = waited > loadDuration && areaReady;
            if (loaded && signFound) return Pick.AtSign;
            if (waited > GiveUpAfter) return Pick.GiveUp;
            if (!loaded) return Pick.Wait;
            return readyFor > StaleGrace ? Pick.StaleSign : Pick.Wait;
        }

        // Nad znakiem, a gdy grunt jest wyżej, nad gruntem.
        internal static float SpawnY(float signY, bool haveGround, float groundY)
        {
            // Spawns 0.25 m above whichever is higher, the sign or the ground. Sign at 10 and
            // ground at 12 gives 12.25.
            return (haveGround && groundY > signY ? groundY : signY) + Lift;
        }

        internal static bool SignMatches(long signOwner, long playerId, bool boundInZdo)
        {
            // Player id 0 never matches, so an unset id cannot claim a sign whose owner is also 0.
            return playerId != 0L && signOwner == playerId && boundInZdo;
        }

        internal enum Sync { None, Record, Forget }

        internal static Sync SyncAction(bool signLoaded, bool bound, bool haveRecord, bool samePos)
        {
            if (!signLoaded) return Sync.None; // niewczytanego znaku się nie rusza
            // A bound sign is recorded unless a record at the same position exists. An unbound
            // sign with a record is forgotten.
            if (bound) return haveRecord && samePos ? Sync.None : Sync.Record;
            return haveRecord ? Sync.Forget : Sync.None;
        }

        internal static string DataKey(long worldUid)
        {
            // Invariant culture keeps the key text the same on any locale.
            return DataPrefix + worldUid.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string FormatPos(float x, float y, float z)
        {
            // The "R" format round-trips each float exactly. The ';' separator keeps TryParsePos
            // splitting into exactly three parts.
            return x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ";"
                + y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ";"
                + z.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static bool TryParsePos(string s, out float x, out float y, out float z)
        {
            // The outs are zeroed first, so every failure path leaves 0,0,0.
            x = y = z = 0f;
            if (string.IsNullOrEmpty(s)) return false;
            string[] q = s.Split(';');
            if (q.Length != 3) return false;
            if (!float.TryParse(q[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out x)
                || !float.TryParse(q[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out y)
                || !float.TryParse(q[2], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out z))
                return false;
            // float.TryParse accepts NaN and infinity symbols, so this check rejects them after a
            // successful parse.
            return IsFinite(x) && IsFinite(y) && IsFinite(z);
        }

        static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        // Ta sama pozycja znacznika (odległość poniżej 0,05 m).
        internal static bool SamePos(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = ax - bx, dy = ay - by, dz = az - bz;
            // Compares squared 3D distance, strictly under 0.05 m.
            return dx * dx + dy * dy + dz * dz < 0.05f * 0.05f;
        }

        // Samoczynne przywiązanie wczytanego znaku, gdy wlano w niego dość mocy.
        internal static bool AutoBind(bool keyOn, bool signLoaded, bool bound, bool boundPending,
            bool reanimReady, bool dead, float poured, float need)
        {
            // The 0.5 tolerance lets rounding count as full: poured 99.6 with need 100 gives 100.1
            // ≥ 100. A need of zero or less never binds.
            return keyOn && signLoaded && !bound && !boundPending && !reanimReady && !dead
                && need > 0f && poured + 0.5f >= need;
        }

        internal static bool GlowOn(bool keyOn, bool bound, float poured, float need)
        {
            // Uses the same fill threshold as AutoBind, but only for a sign that is already bound.
            return keyOn && bound && need > 0f && poured + 0.5f >= need;
        }

        // 0 ⇄ 1 co 3,4 s.
        internal static float Pulse(float t)
        {
            // The sine period is 3.4 s. t=0 gives 0.5 and t=0.85 gives 1.0.
            return 0.5f + 0.5f * (float)Math.Sin(t * (float)(Math.PI * 2.0 / 3.4));
        }

        internal static bool AreaOk(bool strictReady, bool zoneLoaded, bool signSeen, float signSeenFor)
        {
            // The looser path needs the zone loaded and the sign seen for at least 3 s.
            return strictReady || (zoneLoaded && signSeen && signSeenFor >= 3f);
        }

        // Do logu: dlaczego miejsce jednak spadło na vanilię.
        internal static string VanillaWhy(bool keyOn, bool afterDeath, bool haveRecord, bool gaveUp, bool profileOk)
        {
            // Follows the order of Decide's Vanilla guard, then adds the profile check. Returns
            // null when none applies.
            if (!keyOn) return "klucz " + Key + " wyłączony";
            if (!afterDeath) return "to nie odrodzenie po śmierci";
            if (!haveRecord) return "brak zapisu pozycji znaku w profilu (znak nie ma ustawionego powrotu albo nie był wczytany)";
            if (gaveUp) return "wcześniej poddałem się (okolica znaku się nie wczytała)";
            if (!profileOk) return "zapis jest z innej postaci albo innego świata";
            return null;
        }
    }

    // --- Notatka paczki: samo porównanie tekstu, bez Unity ---
    internal static class MagiaPkgNote4116
    {
        internal static bool Current(string pkg)
        {
            // True only for non-empty text under 5000 characters that contains neither "0.40." nor
            // "0.41." and has both headings.
            if (string.IsNullOrEmpty(pkg) || pkg.Length >= 5000) return false;
            if (pkg.IndexOf("0.40.", StringComparison.Ordinal) >= 0) return false;
            if (pkg.IndexOf("0.41.", StringComparison.Ordinal) >= 0) return false;
            return pkg.IndexOf("## Aktualizacja", StringComparison.Ordinal) >= 0
                && pkg.IndexOf("## Wcześniej", StringComparison.Ordinal) >= 0;
        }
    }

    // --- 0.42.219: cienka obwódka miejsca dla gracza ---
    // Jeden LineRenderer w świecie, pokazywany i chowany pod kluczem (Show/Hide).
    public static class MagiaPlaceRing
    {
        /// <summary>
        /// Created once by Ensure and kept across scene loads. s_key names the current owner of the
        /// ring.
        /// </summary>
        private static GameObject s_go;
        private static LineRenderer s_lr;
        private static string s_key;

        public static void Show(string key, Vector3 ground, float radius, Color color)
        {
            // An empty key or a radius under 0.2 hides instead. Hide does nothing unless that key
            // is the owner.
            if (string.IsNullOrEmpty(key) || radius < 0.2f) { Hide(key); return; }
            if (!Ensure()) return;
            // Showing takes ownership, replacing any earlier owner without telling it.
            s_key = key;
            s_go.SetActive(true);
            // Alpha is capped at 0.45 so the ring stays faint.
            color.a = Mathf.Min(color.a, 0.45f);
            s_lr.startWidth = s_lr.endWidth = 0.018f;
            s_lr.startColor = s_lr.endColor = color;
            // The material color is set as well, because the shader may tint from the material
            // rather than from vertex colors.
            if (s_lr.material != null) s_lr.material.color = color;
            const int segs = 64;
            s_lr.positionCount = segs;
            // The circle is flat at 0.22 m above the ground point and does not follow the terrain.
            float y = ground.y + 0.22f;
            for (int i = 0; i < segs; i++)
            {
                // 64 evenly spaced points. loop=true joins the last point back to the first.
                float a = (float)i / segs * Mathf.PI * 2f;
                s_lr.SetPosition(i, new Vector3(ground.x + Mathf.Cos(a) * radius, y, ground.z + Mathf.Sin(a) * radius));
            }
            s_go.transform.rotation = MagiaSurfaceRing.RingFlat(Vector3.up);
        }

        public static void Hide(string key)
        {
            // A different key is a no-op, so one caller cannot hide a ring another caller is
            // showing.
            if (s_key != key) return;
            s_key = null;
            if (s_go != null && s_go.activeSelf) s_go.SetActive(false);
        }

        /// <summary>
        /// Builds the object only once and returns true whenever it exists. It tries the shaders in
        /// order. If none is found, no material is assigned here.
        /// </summary>
        private static bool Ensure()
        {
            if (s_go != null) return true;
            s_go = new GameObject("MagiaPlaceRing");
            UnityEngine.Object.DontDestroyOnLoad(s_go);
            s_lr = s_go.AddComponent<LineRenderer>();
            s_lr.useWorldSpace = true;
            s_lr.loop = true;
            s_lr.positionCount = 64;
            s_lr.startWidth = s_lr.endWidth = 0.018f;
            s_lr.numCapVertices = 0;
            s_lr.numCornerVertices = 0;
            // With TransformZ the line faces along the transform's Z axis, which is why the
            // rotation is set here and again in Show.
            s_lr.alignment = LineAlignment.TransformZ;
            s_lr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
            s_lr.textureMode = LineTextureMode.Stretch;
            s_lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s_lr.receiveShadows = false;
            s_go.transform.rotation = MagiaSurfaceRing.RingFlat(Vector3.up);
            Shader sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh == null)
            {
                string used;
                sh = FxUtil.FindTransparentShader(out used);
            }
            if (sh != null)
            {
                Material m = new Material(sh);
                // The texture is set only when the shader exposes _MainTex.
                if (m.HasProperty("_MainTex")) m.mainTexture = MagiaSurfaceRing.SoftLineTex();
                s_lr.material = m;
            }
            s_lr.startColor = s_lr.endColor = Color.white;
            if (MagiaRunicznaPlugin.Log != null)
            {
                MagiaRunicznaPlugin.Log.LogInfo("[658-krag] create class=MagiaPlaceRing width=0.018 align=TransformZ");
            }
            // Starts inactive. Show activates it.
            s_go.SetActive(false);
            return true;
        }
    }
}

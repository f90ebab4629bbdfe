/*
 * Sets the rules for flow load from forms and bindrunes. A new form needs at least 1 Y/s of free
 * flow, each bindrune other than the emblem adds 2 Y/s for 300 s after its last use, and loads
 * above the flow only produce a warning. Flow549Rules holds stateless checks and Polish texts that
 * use comma decimals. BindLoadBook stores an end time per bindrune id and derives the total rate,
 * leftover times and a save string from it. All times are floats on whatever clock the caller
 * passes as now, so one book needs one consistent clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MagiaRuniczna
{
    // Czysta logika 0.40.549: osobne obciążenie formy i bindrunów — każde 2 Y/s
    // na instancję, 5 min od ostatniego użycia. Bez Unity/BepInEx.
    internal static class Flow549Rules
    {
        internal const string OnKey = "ObciazenieFormIBindrun549V1";
        internal const float BindLoad = 2f;
        internal const float BindSeconds = 300f;
        internal const float Eps = 0.0005f;
        internal const float MinStartFree = 1f;      // nowa forma wymaga ≥ 1 Y/s wolnego
        internal const string BindPrefix = "bind:";

        internal const string BookText =
            "Po użyciu bindruna obciąża przepływ o 2 Y/s przez 5 minut; ponowne użycie " +
            "tej samej odświeża 5 minut, różne bindruny sumują się. ";

        internal static readonly string[] FormAcc =
            { "kruka", "wilka", "węża morskiego", "smoka", "poszukiwacza", "trolla",
              "fokę", "bonemawa" };

        internal static string FormName(int form)
        {
            // Indices 0–7 map to accusative form names, and any other index gets a generic phrase
            // instead of throwing.
            return form >= 0 && form < FormAcc.Length ? FormAcc[form] : "tę postać";
        }

        internal static bool CanStart(float free)
        {
            // Eps lets values just under 1 pass: 0.9996 + 0.0005 ≥ 1 starts, 0.9 does not, and NaN
            // never does.
            return !float.IsNaN(free) && free + Eps >= MinStartFree;
        }

        internal static float GrowLoad(float grow, float bond)
        {
            // Negative or NaN growth counts as 0. The bond factor is capped at 1, and a NaN or
            // non-positive bond means no reduction, so growth 1 with bond 0.7 gives 0.7.
            return Math.Max(0f, float.IsNaN(grow) ? 0f : grow) *
                   (float.IsNaN(bond) || bond <= 0f ? 1f : Math.Min(1f, bond));
        }

        internal static string Num(float v, string fmt)
        {
            // The value is formatted with the invariant culture and the point is then swapped for
            // a comma, so 0.9 with "0.0" becomes "0,9".
            return v.ToString(fmt, CultureInfo.InvariantCulture).Replace('.', ',');
        }

        internal static string RefusalText(int form, float free)
        {
            // Negative or NaN free flow is shown as 0,0.
            return "Za mało wolnego przepływu na " + FormName(form) + ": potrzeba co najmniej " +
                   Num(MinStartFree, "0.##") + " Y/s, wolne " +
                   Num(Math.Max(0f, float.IsNaN(free) ? 0f : free), "0.0") + " Y/s.";
        }

        // Bindruna samego Emblematu nie obciąża przepływu.
        internal static bool Carries(int bindId, int emblemId)
        {
            return bindId != emblemId;
        }

        internal static string Id(int bindId)
        {
            return BindPrefix + bindId.ToString(CultureInfo.InvariantCulture);
        }

        // Napis paska zegara: "Nazwa: obciążenie 2 Y/s, jeszcze M:SS".
        internal static string Label(string name, float remaining)
        {
            // Seconds are rounded up, so 251.2 s shows as 4:12, the same as 252 s.
            int s = (int)Math.Ceiling(Math.Max(0f, float.IsNaN(remaining) ? 0f : remaining));
            return name + ": obciążenie " + Num(BindLoad, "0.##") + " Y/s, jeszcze " +
                   (s / 60) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        internal static bool Overloaded(float flow, float total)
        {
            // Only a total strictly above flow plus Eps counts. An equal total does not, and NaN
            // on either side never counts.
            return !float.IsNaN(flow) && !float.IsNaN(total) && total > flow + Eps;
        }

        internal static string WarnText(float flow, float total)
        {
            return "Uwaga: obciążenia " + Num(total, "0.0") + " Y/s przekraczają przepływ " +
                   Num(flow, "0.0") + " Y/s – formy i przywołańce zgasną po chwili łaski.";
        }
    }

    // Czysta księga bindrunów: id -> chwila wygaśnięcia. Różne bindruny
    // sumują się, tę samą odświeża.
    internal sealed class BindLoadBook
    {
        /// <summary>
        /// Maps a bindrune id to the absolute time its load ends. An entry can outlive that time
        /// until Expire removes it.
        /// </summary>
        private readonly Dictionary<int, float> _until = new Dictionary<int, float>();

        internal int Count { get { return _until.Count; } }

        internal bool Use(int bindId, int emblemId, float now)
        {
            if (!Flow549Rules.Carries(bindId, emblemId) || float.IsNaN(now)) return false;
            // The end time is assigned rather than added to, so a reuse restarts the 300 s instead
            // of stacking: a use at 0 followed by a use at 100 ends at 400.
            _until[bindId] = now + Flow549Rules.BindSeconds;
            return true;
        }

        internal bool Has(int bindId) { return _until.ContainsKey(bindId); }
        internal bool Remove(int bindId) { return _until.Remove(bindId); }

        internal void SetRemaining(int bindId, float left, float now)
        {
            if (float.IsNaN(left) || float.IsNaN(now) || left <= 0f) return;
            // Restored leftovers are capped at 300 s. A non-positive leftover is ignored and
            // leaves any existing entry untouched.
            _until[bindId] = now + Math.Min(left, Flow549Rules.BindSeconds);
        }

        internal float Remaining(int bindId, float now)
        {
            float u;
            // Unknown ids and expired entries both report 0.
            return _until.TryGetValue(bindId, out u) ? Math.Max(0f, u - now) : 0f;
        }

        internal float Rate(float now)
        {
            float v = 0f;
            foreach (KeyValuePair<int, float> kv in _until)
                if (kv.Value > now) v += Flow549Rules.BindLoad;
            return v;
        }

        // Wygasłe (kopia, potem zdejmij).
        internal List<int> Expire(float now)
        {
            // Ids are collected first and removed afterwards because a Dictionary cannot change
            // while it is enumerated. The returned list names every bindrune that ended.
            List<int> dead = new List<int>();
            foreach (KeyValuePair<int, float> kv in _until)
                if (kv.Value <= now) dead.Add(kv.Key);
            foreach (int id in dead) _until.Remove(id);
            return dead;
        }

        internal List<int> Ids() { return new List<int>(_until.Keys); }
        internal void Clear() { _until.Clear(); }

        internal void Shift(float dt)
        {
            if (float.IsNaN(dt) || dt <= 0f) return;
            // Adds dt to every end time, postponing all loads alike. The loop walks a key copy so
            // that entries can be written during it.
            foreach (int id in Ids()) _until[id] += dt;
        }

        internal string Save(float now)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, float> kv in _until)
            {
                // The save keeps leftover seconds rather than absolute times, so it does not
                // depend on the clock at load. Expired entries are skipped, and leftovers are
                // capped at 300 with one decimal: an end of 350 at now 100 gives "27:250".
                float left = kv.Value - now;
                if (left <= 0f) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(Math.Min(left, Flow549Rules.BindSeconds)
                          .ToString("0.#", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        internal int Load(string text, float now)
        {
            int n = 0;
            if (string.IsNullOrEmpty(text) || float.IsNaN(now)) return 0;
            // Each part must be exactly id:seconds in invariant format. Malformed, non-finite or
            // non-positive parts are skipped, existing entries stay, a repeated id keeps its last
            // value, and only accepted parts are counted.
            foreach (string part in text.Split(';'))
            {
                string[] kv = part.Split(':');
                int id; float left;
                if (kv.Length == 2 && int.TryParse(kv[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) &&
                    float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out left) &&
                    !float.IsNaN(left) && !float.IsInfinity(left) && left > 0f)
                {
                    _until[id] = now + Math.Min(left, Flow549Rules.BindSeconds);
                    n++;
                }
            }
            return n;
        }

        // Samotest: zwraca false i opis przy pierwszej wpadce.
        internal static bool SelfTest549(out string detail)
        {
            string bad = null;
            int n = 0;

            n++;
            if (Flow549Rules.CanStart(0.9f) || !Flow549Rules.CanStart(1f) ||
                !Flow549Rules.CanStart(0.9996f) || Flow549Rules.CanStart(float.NaN))
            {
                if (bad == null) bad = "start: 0,9 Y/s nie, 1,0 tak";
            }
            // The shared Rules549 flag is switched on, then off, to test both modes, and is
            // restored afterwards.
            bool old = AnsuzFlowFormRules.Rules549;
            AnsuzFlowFormRules.Rules549 = true;
            n++;
            if (AnsuzFlowFormRules.BaseLoad(1) != 0f || AnsuzFlowFormRules.BaseLoad(5) != 0f ||
                AnsuzFlowFormRules.BaseLoad(0) != 0f)
            {
                if (bad == null) bad = "formy bez stałego obciążenia";
            }
            n++;
            if (Math.Abs(Flow549Rules.GrowLoad(1f, 0.7f) - 0.7f) > 0.000001f ||
                Flow549Rules.GrowLoad(1f, 1f) != 1f ||
                Flow549Rules.GrowLoad(1f, float.NaN) != 1f)
            {
                if (bad == null) bad = "więź Eihwaz ×0,7 na wzroście";
            }
            AnsuzFlowFormRules.Rules549 = false;
            n++;
            if (AnsuzFlowFormRules.BaseLoad(1) != AnsuzFlowFormRules.LandLoad ||
                AnsuzFlowFormRules.BaseLoad(0) != AnsuzFlowFormRules.AirSeaLoad)
            {
                if (bad == null) bad = "klucz wyłączony: wilk 2, kruk 3 Y/s jak w 0.40.548";
            }
            AnsuzFlowFormRules.Rules549 = old;
            n++;
            if (Flow549Rules.RefusalText(0, 0.9f) !=
                "Za mało wolnego przepływu na kruka: potrzeba co najmniej 1 Y/s, wolne 0,9 Y/s.")
            {
                if (bad == null) bad = "komunikat odmowy";
            }

            // Trace: id 27 used at 0 ends at 300, and its reuse at 100 moves the end to 400, so at
            // 150 the rate is 2 with 250 s left. Id 26 used at 120 ends at 420, raising the rate
            // to 4. The emblem 29 is refused.
            BindLoadBook book = new BindLoadBook();
            book.Use(27, 29, 0f);           // Pożoga z pasa
            book.Use(27, 29, 100f);          // ta sama ponownie: odświeża
            n++;
            if (book.Rate(150f) != 2f ||
                Math.Abs(book.Remaining(27, 150f) - 250f) > 0.001f)
            {
                if (bad == null) bad = "ta sama bindruna odświeża 5 min, nie sumuje";
            }
            book.Use(26, 29, 120f);          // Pęd
            n++;
            if (book.Rate(150f) != 4f)
            {
                if (bad == null) bad = "różne bindruny sumują się";
            }
            n++;
            if (book.Use(29, 29, 130f) || book.Has(29) || book.Rate(150f) != 4f)
            {
                if (bad == null) bad = "Emblemat bez obciążenia";
            }
            // At 400.5 only 27 (ended at 400) goes, leaving 26 at 2 Y/s. At 420.1, 26 goes too and
            // the book is empty.
            List<int> all = book.Expire(400.5f);
            n++;
            if (all.Count != 1 || all[0] != 27 || book.Rate(400.5f) != 2f ||
                book.Expire(420.1f).Count != 1 || book.Count != 0)
            {
                if (bad == null) bad = "wygasanie po 5 min od ostatniego użycia";
            }
            n++;
            if (Flow549Rules.Label("Pożoga", 252f) != "Pożoga: obciążenie 2 Y/s, jeszcze 4:12")
            {
                if (bad == null) bad = "napis paska";
            }
            n++;
            if (!Flow549Rules.Overloaded(3f, 5f) || Flow549Rules.Overloaded(5f, 5f) ||
                Flow549Rules.WarnText(3f, 5f).IndexOf("Uwaga", StringComparison.Ordinal) != 0)
            {
                if (bad == null) bad = "ostrzeżenie przy przekroczeniu (bez blokady)";
            }
            // With no failure the count is 11.
            detail = bad ?? (n + " sprawdzeń OK");
            return bad == null;
        }

    }
}

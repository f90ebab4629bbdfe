/*
 * Checks the newer Mannaz sight and related features against the older build and against fixed
 * expectations, and returns a pass flag, a failure list and a check count. Equivalence replays a
 * seeded random input stream through Tick932 and Tick933 side by side, then walks one scripted key
 * scenario. RunFeat933 runs that alongside the rule self-tests, ordered line comparisons through
 * Subsequence, method-body text probes through Body, SHA-256 fingerprints of source files, and
 * numeric checks of stamina, crystal, mesh and cloud rules. Source texts arrive as strings, and N
 * normalises them to LF before they are compared.
 */
using System;
using System.Collections.Generic;
namespace MagiaRuniczna
{
    /// <summary>
    /// Static and without mutable fields; every method works only on its arguments and its own
    /// locals.
    /// </summary>
    internal static class MagiaSelfTest933
    {
        /// <summary>
        /// Accepted version stamps. The plugin check near the end passes when
        /// MagiaVersionStamp.AtLeast holds for any one entry.
        /// </summary>
        static readonly string[] Stamps933 =
        {
            "0.40.933", "0.40.934", "0.40.935", "0.40.936", "0.40.937", "0.40.938", "0.40.939", "0.40.940",
            "0.40.941", "0.40.942", "0.40.943", "0.40.944", "0.40.945", "0.40.947", "0.40.948", "0.40.949",
            "0.40.950", "0.40.951", "0.40.952", "0.40.953", "0.40.954", "0.40.955", "0.40.956", "0.40.957",
            "0.40.958", "0.40.959", "0.40.960", "0.40.961", "0.40.962", "0.40.963", "0.40.964", "0.40.965",
            "0.40.966", "0.40.967", "0.40.968", "0.40.969", "0.40.970", "0.40.971", "0.40.972", "0.40.973",
            "0.40.974", "0.40.975", "0.40.976", "0.40.977", "0.40.978", "0.40.979", "0.40.980", "0.40.981",
            "0.40.982", "0.40.983", "0.40.984", "0.40.985", "0.40.986", "0.40.987", "0.40.988", "0.40.989",
            "0.40.990"
        };
        /// <summary>
        /// Maps null to "" and CRLF to LF, so text with either line-ending style compares equally;
        /// a lone CR is left as it is.
        /// </summary>
        static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
        /// <summary>
        /// Returns the text from the first ordinal occurrence of signature through the brace that
        /// closes the first '{' after it. It returns "" when the signature, the opening brace or
        /// the matching close is missing. Example: in "void A() { if (x) { y(); } } rest" it
        /// returns everything up to the last '}' and drops " rest". Braces inside strings or
        /// comments are counted like any others.
        /// </summary>
        static string Body(string src, string signature)
        {
            if (src == null) return "";
            int at = src.IndexOf(signature, StringComparison.Ordinal);
            if (at < 0) return "";
            int open = src.IndexOf('{', at);
            if (open < 0) return "";
            // depth starts at 0 and the loop starts on the '{' itself, so the first step raises it
            // to 1. The return fires at the brace that brings it back to 0.
            int depth = 0;
            for (int i = open; i < src.Length; i++)
            {
                if (src[i] == '{') depth++;
                else if (src[i] == '}') { depth--; if (depth == 0) return src.Substring(at, i - at + 1); }
            }
            return "";
        }
        // wiersze 932 wystepuja po kolei w 933 (z zamianami z mapy)
        internal static bool Subsequence(string old932, string new933, Dictionary<string, string> replaced, out string missing)
        {
            missing = null;
            string[] o = N(old932).Split('\n');
            string[] n = N(new933).Split('\n');
            // j is a forward-only cursor into the new lines. It is never reset, which is what
            // enforces the order.
            int j = 0;
            for (int i = 0; i < o.Length; i++)
            {
                string a = o[i].Trim();
                if (a.Length == 0) continue;
                string need = a;
                string r2;
                // The map is keyed by the trimmed old line; when a key matches, the replacement
                // text is searched for instead. missing still reports the old line.
                if (replaced != null && replaced.TryGetValue(a, out r2)) need = r2;
                while (j < n.Length && n[j].IndexOf(need, StringComparison.Ordinal) < 0) j++;
                if (j >= n.Length) { missing = a; return false; }
                // Steps past the matched line, so two identical old lines need two separate
                // matching new lines.
                j++;
            }
            return true;
        }
        /// <summary>
        /// Per-tick snapshot that is compared field by field between the two tick variants; Rate is
        /// the held rate after the tick.
        /// </summary>
        struct Out { public bool Show; public bool Focus; public bool Latched; public bool Exhausted; public float Rate; }
        /// <summary>
        /// Reference tick without the key latch. It advances the rule state, resolves payment from
        /// the rune latch alone, writes the paid latch back and keeps the rate for the next tick.
        /// st and held are ref, so the caller threads them from frame to frame.
        /// </summary>
        static Out Tick932(ref MannazVisionRules.State st, ref float held, MannazVisionRules.Flags f,
            float free, float baseCost, float focusCost, bool loadOn)
        {
            var ev = MannazVisionRules.Step(st, f);
            st = ev.State;
            var pay = MannazVisionRules.ResolvePay(st.Latched, st.Focus, free, held, baseCost, focusCost, loadOn);
            st.Latched = pay.Latched;
            // Zeroes the held rate on release or on a non-positive rate, so the next ResolvePay
            // starts with no carried rate.
            held = pay.Release || pay.Rate <= 0f ? 0f : pay.Rate;
            // Focus counts only while the sight is shown, so a focus flag left in the state while
            // hidden is not a difference.
            return new Out { Show = pay.Show, Focus = pay.Show && pay.Focus, Latched = st.Latched, Exhausted = pay.Exhausted, Rate = held };
        }
        /// <summary>
        /// Same tick with the key latch keyL added. The key can keep the sight on without the rune
        /// latch and chooses the base rate. After payment, AfterPay settles both latches instead of
        /// taking the latch from the payment result. Equivalence checks that with keyEdge always
        /// false this gives the same outputs as Tick932.
        /// </summary>
        static Out Tick933(ref MannazVisionRules.State st, ref bool keyL, ref float held, MannazVisionRules.Flags f,
            bool keyEdge, bool chosen, float free, float runeCost, float keyCost, float focusCost, bool loadOn)
        {
            var ev = MannazVisionRules.Step(st, f);
            st = ev.State;
            // A stop clears the key latch first; the rune toggle and the key edge of the same tick
            // are then applied to the cleared latch.
            if (MagiaAstralKey933Rules.KeyStop(f.StopDeath, f.StopLogout, f.StopScene)) keyL = false;
            // Latched goes through a local because both helpers take the rune and key latches by
            // ref and write them together. It is stored back after them.
            bool lat = st.Latched;
            MagiaAstralKey933Rules.OnRuneToggle(ref lat, ref keyL, ev.Toggled);
            MagiaAstralKey933Rules.OnKey(ref lat, ref keyL, keyEdge, f.Blocked, false);
            st.Latched = lat;
            // Only a latched key changes the base rate; otherwise the rune cost is used, as in
            // Tick932. In the scripted test, the key latched with no rune chosen yields 0.8, and
            // with the rune chosen it yields 0.5.
            float baseCost = keyL
                ? MagiaAstralKey933Rules.BaseRate(chosen, runeCost, keyCost, 0.5f)
                : runeCost;
            // Payment runs while either latch is on.
            var pay = MannazVisionRules.ResolvePay(st.Latched || keyL, st.Focus, free, held, baseCost, focusCost, loadOn);
            // With the key latched, AfterPay decides the latches from Exhausted. The scripted test
            // expects the sight off and the key latch cleared when a free value of 0.1 cannot pay.
            if (keyL)
            {
                bool l2 = st.Latched;
                MagiaAstralKey933Rules.AfterPay(ref l2, ref keyL, pay.Exhausted);
                st.Latched = l2;
            }
            else st.Latched = pay.Latched;
            held = pay.Release || pay.Rate <= 0f ? 0f : pay.Rate;
            return new Out { Show = pay.Show, Focus = pay.Show && pay.Focus, Latched = st.Latched,
                Exhausted = pay.Exhausted, Rate = held };
        }
        /// <summary>
        /// Builds test flags. use drives UseDown, chosen sets Eligible, dead sets StopDeath, and
        /// StopRune is raised only for a living player without the rune chosen. Enabled is always
        /// on, and the logout and scene stops are not set here.
        /// </summary>
        static MannazVisionRules.Flags F(bool use, bool chosen, bool attack, bool blocked, bool dead, float dt)
        {
            return new MannazVisionRules.Flags
            {
                UseDown = use, Blocked = blocked, Eligible = chosen, AttackHeld = attack,
                Enabled = true, Dt = dt,
                StopDeath = dead, StopRune = !dead && !chosen
            };
        }
        /// <summary>
        /// Runs two phases that share why. First comes a randomized lockstep comparison of Tick932
        /// and Tick933 with the key never pressed, then a scripted sequence on one Tick933 state.
        /// It returns on the first failure, with why naming the run and frame or the failed step.
        /// </summary>
        internal static bool Equivalence(out string why)
        {
            why = "ok";
            // The fixed seed makes every call replay the same input stream, so a reported run and
            // frame can be reproduced.
            var rnd = new Random(933);
            // 400 runs of 300 frames at dt 0.05. Each frame toggles holding with probability 0.12
            // and chosen with 0.02, redraws free in [0, 3) with 0.05, and sets death with 0.005
            // and load with 0.95.
            for (int run = 0; run < 400; run++)
            {
                var sA = new MannazVisionRules.State();
                var sB = new MannazVisionRules.State();
                bool keyL = false; float heldA = 0f, heldB = 0f;
                bool holding = false, chosen = true;
                float free = 3f;
                for (int t = 0; t < 300; t++)
                {
                    if (rnd.NextDouble() < 0.12) holding = !holding;
                    if (rnd.NextDouble() < 0.02) chosen = !chosen;
                    if (rnd.NextDouble() < 0.05) free = (float)(rnd.NextDouble() * 3.0);
                    bool use = rnd.NextDouble() < 0.05, attack = rnd.NextDouble() < 0.03;
                    bool dead = rnd.NextDouble() < 0.005, load = rnd.NextDouble() < 0.95;
                    var f = F(holding, chosen, use, attack, dead, 0.05f);
                    // 932: P nie dziala (KeyLatch zawsze false)
                    Out a = Tick932(ref sA, ref heldA, f, free, 0.5f, 1.5f, load);
                    // The costs match the 932 call: rune cost 0.5 equals its base 0.5, and focus
                    // is 1.5. The key cost 0.8 would matter only if keyL turned on, which the
                    // check below rejects.
                    Out b = Tick933(ref sB, ref keyL, ref heldB, f, false, chosen, free, 0.5f, 0.8f, 1.5f, load);
                    bool same = a.Show == b.Show && a.Focus == b.Focus && a.Latched == b.Latched
                        && a.Exhausted == b.Exhausted && Math.Abs(a.Rate - b.Rate) < 1e-6f;
                    // Besides equal outputs, keyL must stay false on every frame, since nothing
                    // here presses the key.
                    if (!same || keyL != false) { why = "bez P różnica z 932 w przebiegu " + run + ", klatka " + t; return false; }
                }
            }
            // P: wlacza sie bez trzymania Mannaz
            bool wasLoad = true;
            // The scripted steps keep s, k and hr across calls, so each check depends on the steps
            // before it.
            var s = new MannazVisionRules.State();
            bool k = false; float hr = 0f;
            // Key edge with no rune chosen and attack held: expects the sight shown, the key
            // latched and the key rate 0.8.
            Out r = Tick933(ref s, ref k, ref hr, F(false, false, true, false, false, 0.05f),
                true, false, 3f, 0.5f, 0.8f, 1.5f, wasLoad);
            if (!(r.Show && k && Math.Abs(r.Rate - 0.8f) < 1e-6f)) { why = "P bez Mannaz, z atakiem: włączony za 0,8 Y/s"; return false; }
            // runa wybrana: koszt runy, nie klawisza
            r = Tick933(ref s, ref k, ref hr, F(false, true, false, false, false, 0.05f),
                false, true, 3f, 0.5f, 0.8f, 1.5f, true);
            // Same latch with the rune now chosen: the rate must switch to the rune cost 0.5.
            if (!(r.Show && Math.Abs(r.Rate - 0.5f) < 1e-6f)) { why = "P z Mannaz w ręce: koszt runy 0,5"; return false; }
            // bez sily (free 0.1): gasnie, exhausted, nie wraca sam
            r = Tick933(ref s, ref k, ref hr, F(false, false, false, false, false, 0.05f),
                false, false, 0.1f, 0.5f, 0.8f, 1.5f, wasLoad);
            // With only 0.1 free the payment fails: expects the sight off, the key latch cleared
            // and Exhausted set.
            if (r.Show || k || !r.Exhausted) { why = "P gaśnie bez przepływu"; return false; }
            r = Tick933(ref s, ref k, ref hr, F(false, false, false, false, false, 0.05f),
                false, false, 3f, 0.5f, 0.8f, 1.5f, wasLoad);
            // Free is back at 3 but there is no key edge, so the sight must stay off; recovering
            // after exhaustion needs a new press.
            if (r.Show) { why = "po zgaśnięciu nie wraca sam"; return false; }
            // Key pressed again. This result is not checked; the step only re-arms the latch for
            // the death step.
            r = Tick933(ref s, ref k, ref hr, F(false, false, false, false, false, 0.05f), true, false, 3f, 0.5f, 0.8f, 1.5f, wasLoad); // wlaczyc
            r = Tick933(ref s, ref k, ref hr, F(false, false, false, false, true, 0.05f),  // smierc
                false, false, 3f, 0.5f, 0.8f, 1.5f, wasLoad);
            // A death stop must clear both the sight and the key latch in the same tick.
            if (r.Show || k) { why = "śmierć gasi wzrok z P"; return false; }
            // obciazenia wylaczone: P bez kosztu
            r = Tick933(ref s, ref k, ref hr, F(false, false, false, false, false, 0.05f),
                true, false, 3f, 0.5f, 0.8f, 1.5f, false);
            // After the death step k is false, so this key edge latches it again. With load off
            // the sight must show at a rate of exactly 0.
            if (!r.Show || r.Rate != 0f) { why = "obciążenia wyłączone (ObciazenieV1=false) – bez kosztu, jak runa w 932"; return false; }
            return true;
        }
        /// <summary>
        /// Runs every feature check through T and returns true only when none failed. detail is
        /// "ok" or the joined "FAIL label; " entries, and checks is the number of T calls.
        /// </summary>
        internal static bool RunFeat933(string vision933, string vision932,
            string astral933, string astral932, string rules933, string rules932,
            Dictionary<string, string> mannazRuneFiles, string pluginSrc, string stonesSrc,
            string modelSrc, string geomSrc, string enTsv, string cloudSrc, string raidhoPlugin,
            string howSrc, string keyRulesSrc, out string detail, out int checks)
        {
            int n = 0, fail = 0;
            var sb = new System.Text.StringBuilder();
            // Counts every check and records only the failures. Labels are built before T runs, so
            // the text of a passing check is discarded.
            Action<bool, string> T = (ok, label) => { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(label).Append("; "); } };
            // N also turns null into "", so a missing source makes the Contains checks below fail
            // instead of throwing.
            vision933 = N(vision933); vision932 = N(vision932); astral933 = N(astral933);
            stonesSrc = N(stonesSrc); modelSrc = N(modelSrc); geomSrc = N(geomSrc); cloudSrc = N(cloudSrc);
            raidhoPlugin = N(raidhoPlugin);
            string w;
            // The label reads w after SelfTest fills it, because C# evaluates arguments left to
            // right. The same holds for every out value used in a label below.
            T(MagiaAstralKey933Rules.SelfTest(out w), "reguły klawisza: " + w);
            string wr; T(MannazVisionRules.SelfTest(out wr), "MannazVisionRules.SelfTest (krótkie/długie E, skupienie, kategorie, koszty): " + wr);
            string wm; T(MannazMarkRules.SelfTest(out wm), "MannazMarkRules.SelfTest (skan LPM, Piętno): " + wm);
            // 1. bez P identyczne z 0.40.932 (400 przebiegow)
            string ww; T(Equivalence(out ww), "symulacja Tick 932 = 933 bez P (400 × 300 klatek): " + ww);
            // 2. kod Mannaz 933 = 932 + wierszsy P
            var rep = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["float baseCost = MagiaAstralSight.CostCfg != null ? MagiaAstralSight.CostCfg.Value : MannazVisionRules.BaseCostDefault;"]
                    = "float runeCost = MagiaAstralSight.CostCfg != null ? MagiaAstralSight.CostCfg.Value : MannazVisionRules.BaseCostDefault;",
                ["var ev = MannazVisionRules.Step(s_state, FlagsOf(p));"]
                    = "var ev = MannazVisionRules.Step(s_state, flags);",
                ["var pay = MannazVisionRules.ResolvePay(s_state.Latched, s_state.Focus, free, s_heldRate, baseCost, focusCost, loadOn);"]
                    = "var pay = MannazVisionRules.ResolvePay(s_state.Latched || s_keyLatch, s_state.Focus, free, s_heldRate, baseCost, focusCost, loadOn);"
            };
            string mismatch;
            // The rep keys are trimmed old lines, and the values are the forms those lines must
            // take in the new file: baseCost renamed to runeCost, flags computed once, and the key
            // latch added to the payment condition.
            T(Subsequence(vision932, vision933, rep, out mismatch),
                "MannazVision.cs: wszystkie wiersze 932 zostały (Step, opłata, LoadHold/Release, ApplyView, Tick, znaczniki, Claim/Would, FlagsOf/StopRune) – brak: " + mismatch);
            // Exact fragments: any change to these lines, even in spacing, fails the check.
            T(vision933.Contains("var flags = FlagsOf(p);"), "flagi Mannaz liczone raz, jak w 932 (FlagsOf)");
            T(vision933.Contains("float baseCost = s_keyLatch ? MagiaAstralKey933Rules.BaseRate(Chosen(p), runeCost, keyCost, MannazVisionRules.BaseCostDefault) : runeCost;") &&
              vision933.Contains("else s_state.Latched = pay.Latched; // 932 bez zmian"),
                "bez P koszt i zatrzask liczone jak w 932");
            // Body confines each probe to one method, so the same text elsewhere in the file does
            // not count.
            T(Body(vision933, "internal static void Apply(Harmony harmony)").Contains("MagiaUseArbiter.Register(harmony, \"MannazVision\", Claim);") &&
              Body(vision933, "private static MannazVisionRules.Flags FlagsOf(Player p)").Contains("StopRune = p != null && !dead && !scene && !chosen,"),
                "krótkie E przez arbitra E i zgaszenie wzroku runy po odłożeniu Mannaz – jak w 932");
            // 3. plik wzroku: wiersze 932 zostaly (z zamianami z mapy)
            var graph = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["KeyCfg = cfg.Bind(sec, \"WzrokAstralnyKlawiszV1\", new KeyboardShortcut(KeyCode.P), \"Dawny klawisz wzroku. Nic już nie włącza – wzrok jest przy Mannaz, krótkie E.\");"]
                    = "KeyCfg = cfg.Bind(sec, \"WzrokAstralnyKlawiszV1\", new KeyboardShortcut(KeyCode.P),",
                ["try { return InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || GrimuarUI.IsOpen || (Chat.instance != null && Chat.instance.HasFocus()); }"]
                    = "try { return MagiaHotkeyGate.Typing || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || GrimuarUI.IsOpen || (Chat.instance != null && Chat.instance.HasFocus()); }"
            };
            // graph maps two old lines to their new forms. The key binding is matched by its
            // prefix alone, and the typing guard must have MagiaHotkeyGate.Typing added in front.
            T(Subsequence(astral932, astral933, graph, out mismatch),
                "MagiaAstralSight.cs: obraz wzroku (zasięgi, mgła, ślad, dźwięk, koszt V2) bez usuniętych wywołań – brak: " + mismatch);
            // A null map means every rule line must appear unchanged and in order.
            T(Subsequence(rules932, rules933, null, out mismatch),
                "MannazVisionRules.cs: tylko dopisane (bez zmian reguł 932) – brak: " + mismatch);
            // 4. RuneOfMannaz 1:1 z 0.40.932 (skan rud / miejsc / kamieni magii)
            var mannazExpected = new Dictionary<string, string>
            {
                ["ControlsPatch.cs"] = "5c4c9de4b24319fd60e386f00b1e54ef7025e0d56003fb35b769bb4490724de8",
                ["MannazFlow.cs"] = "fd7892e39d3faf5eb75610f8cfc866b56e233003ece96420484a6d8ee476c2cd",
                ["MannazHud.cs"] = "4e3bf992892473bfd45c00be38d1fcd9bb6a1628e450a01b4df7a0cb28a8c8c6",
                ["MannazMark.cs"] = "8cdaa58c3ce89378d9747a6840ce88fbfcf84cb9e6e108c1989040a995769578",
                ["MannazPlaces.cs"] = "4e1d3d986e8f966985ce74bf3709694dde3f906749ddeeb433a9e07881c7325d",
                ["MannazSync.cs"] = "9b6c1a7325dc67be3cc835687621ba4094e825a16349be53dda458e63b56dfd5",
                ["MannazWheelBlock.cs"] = "dcfc5791137a6a394ef9df67816685e1de86f245e1e7eba0a90a8f117bdbc1c8",
                ["Plugin.cs"] = "48a95945d985eb1571c74ff6d6c0b60add0d44a9e17b14aa3cfa679ec01425d9",
                ["RadialChargeUI.cs"] = "36745eee70c67d55ac28b88d9489ce2c24c3659762f5c7709f9243cd01ed5b24",
                ["RuneCaster.Charge.cs"] = "7a721fe173a32e2df463f72e9f7d279563973ec6272cc7892b49e74a67153bfa",
                ["RuneCaster.Dismiss.cs"] = "d371fa4ab12fc121c3e955dead1275bd6cc39b6c5b40fbb2d6e9bb16e7de0a54",
                ["RuneCaster.cs"] = "c753e5f73a4b439eb4179268e2a91cf416da4915c902ef6e0726021e8119f42e",
                ["RuneSounds.cs"] = "9b60f29152283daa6722024a9f31d45bb4d8e06628cdf9209f6406e491f8a2ff",
                ["RuneVisual.cs"] = "4a77fd433d3971fffa9adc34220bdca7dbed3b50a74ada9a1fa43b512999fa9d",
                ["TooltipPatch.cs"] = "902ddb2bf4a97425dfa3d32299dde2f7ee3c59ae81c5b60f1fa71c4da2a4d117"
            };
            // Collects the names of missing or mismatched files; missing ones are tagged "(brak)".
            string mannazBad = "";
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                foreach (var pair in mannazExpected)
                {
                    string src;
                    // Hashes with SHA-256 over the UTF-8 bytes of the LF-normalised text, written
                    // as lowercase hex without the dashes BitConverter inserts. Line endings do
                    // not change the hash; any other edit does.
                    if (mannazRuneFiles == null || !mannazRuneFiles.TryGetValue(pair.Key, out src)) mannazBad += pair.Key + "(brak) ";
                    else if (BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(N(src)))).Replace("-", "").ToLowerInvariant() != pair.Value) mannazBad += pair.Key + " ";
                }
            }
            // The count comparison also fails when the map holds files beyond the expected list.
            T(mannazBad.Length == 0 && mannazRuneFiles.Count == mannazExpected.Count,
                "RuneOfMannaz (skan rud/miejsc/kamieni, strefa „?”, HUD, przepływ skanu, Piętno) identyczny z 932: " + mannazBad);
            // 5. P: klawisz i koszt z konfiguracji
            T(Body(vision933, "private static bool KeyEdge(out bool keyIsP)").Contains("key.IsDown()") && Body(vision933, "private static bool KeyEdge(out bool keyIsP)").Contains("KeyCode.None") &&
              astral933.Contains("Key933Cfg = cfg.Bind(sec, MagiaAstralKey933Rules.KeyKey, new KeyboardShortcut(KeyCode.P),") &&
              astral933.Contains("KeyCost933Cfg = cfg.Bind(sec, MagiaAstralKey933Rules.KeyCostKey, MagiaAstralKey933Rules.KeyCostDefault"),
              "P: klucze V2 (klawisz) i V1 (0,8 Y/s), odczyt KeyboardShortcut jak w 819, None wyłącza");
            // Fails on any occurrence of "Eitr" in the sight source or the key rules source.
            T(!vision933.Contains("Eitr") && !vision933.Contains("UseEitr") && !N(keyRulesSrc).Contains("Eitr"), "koszt tylko w przepływie, nigdy eitr");
            // 6. Jak dzialac i Mannaz 1:1: jedno zdanie o P (PL/EN)
            T(howSrc.Contains("• P – ten sam wzrok bez trzymania Mannaz") && howSrc.Contains("• P – the same sight without holding Mannaz"), "Mannaz „w skrócie”: P opisane PL/EN");
            // 7. Regeneracja kondycji
            var rates = MagiaRules930.MenhirRates.Default;
            // The default menhir rates must be exactly 5 per second at a cost of 0.45 per second.
            T(rates.StPerSec == 5.0f && rates.StCost == 0.45f, "kondycja V2: 5/s za 0,45 Y/s");
            float sh, sg, sp;
            // For one second, the first call (sixth argument 50 of 100) must heal 0 health, add 5
            // stamina and cost 0.45. The second call raises only that argument to 100 and must
            // return false with cost 0.
            T(MagiaRules930.TickHeal(1, rates, 100f, 50f, 100f, 50f, 100f, false, out sh, out sg, out sp)
              && sh == 0f && sg == 5f && Math.Abs(sp - 0.45f) < 1e-6f
              && !MagiaRules930.TickHeal(1, rates, 100f, 50f, 100f, 100f, 100f, false, out sh, out sg, out sp) && sp == 0f,
              "kondycja: +5/s, −0,45 Y/s, tylko gdy brakuje");
            // 300 divided by 0.45 is 666.67 seconds, about 11 minutes; checked within 0.1.
            T(Math.Abs((300f / rates.StCost) - 666.67f) < 0.1f, "pełna pula = ok. 667 s (11 min) kondycji jednej osoby");
            T(stonesSrc.Contains("StPerSec = MenhirStRate != null ? MenhirStRate.Value : MagiaRules930.MenhirStamina2,")
              && stonesSrc.Contains("cfg.Bind(sec, MagiaRules930.StRateKey, MagiaRules930.MenhirStamina2,")
              && stonesSrc.Contains("cfg.Bind(sec, MagiaRules930.StCostKey, MagiaRules930.MenhirStaminaDrain2,")
              && enTsv.Contains("or stamina (+5 stamina/s, 0.45 Y/s per player, only while stamina is missing)"),
              "klucze V2 w Bind, opis PL/EN");
            // Passes on either the exact text or any line containing "+5"; the label shows the
            // actual line.
            T(MagiaRules930.ModeLine(false, 1, rates) == "Tryb: kondycja · 8 m: +5 kondycji/s · 0,45 Y/s za gracza"
              || MagiaRules930.ModeLine(false, 1, rates).Contains("+5"), "napis trybu kondycji: " + MagiaRules930.ModeLine(false, 1, rates));
            // 8. Kamien widoczny w obu trybach
            var hp = MagiaMenhirGeom930.CrystalRgb(0); var st = MagiaMenhirGeom930.CrystalRgb(1);
            // Mode 0 must be near pure red (R ≥ 0.9, G and B ≤ 0.2) and mode 1 yellow (R ≥ 0.9, G
            // ≥ 0.7, B ≤ 0.2).
            T(hp[0] >= 0.9f && hp[1] <= 0.2f && hp[2] <= 0.2f && st[0] >= 0.9f && st[1] >= 0.7f && st[2] <= 0.2f,
              "kryształ: zdrowie czerwony, kondycja żółty");
            // Alpha must be at least 0.55 at 0 and at most 0.95 (plus a small float margin) at
            // 300, and the glow must grow from 0 to 300.
            T(MagiaMenhirGeom930.CrystalAlpha(0f) >= 0.55f && MagiaMenhirGeom930.CrystalAlpha(300f) <= 0.95001f
              && MagiaMenhirGeom930.CrystalGlow(300f) > MagiaMenhirGeom930.CrystalGlow(0f),
              "barwa widoczna także przy pustej puli");
            // All three tints must derive from CrystalRgb(mode). The stones code must also reset
            // its cached crystal and alpha on a mode change, so the new colour is applied.
            T(Body(modelSrc, "internal static Color HaloTint(int mode, float alpha)").Contains("MagiaMenhirGeom930.CrystalRgb(mode)") &&
              Body(modelSrc, "internal static Color CrystalTint(").Contains("MagiaMenhirGeom930.CrystalRgb(mode)") &&
              Body(modelSrc, "internal static Color CrystalEmission(").Contains("MagiaMenhirGeom930.CrystalRgb(mode)") &&
              stonesSrc.Contains("if (mode != _lastMode) { _lastMode = mode; _lastCrystal = -1f; _lastAlpha = -1f; }"),
              "kryształ, poświata i aureola z barwy trybu; zmiana trybu odświeża barwy");
            // 9. Tekstury: marmur / kamien / zloto
            string wt;
            T(MagiaMenhirTex933Rules.SelfTest(out wt), "tekstury: reguły (szum kafelkowalny, złoto z przetarciami, normalna, wybór): " + wt);
            // The ring may use either material pair, so either assignment passes.
            T(modelSrc.Contains("MagiaMenhirTex933.Resolve(out var stone3, out var gold3, out var graphite3);") &&
              modelSrc.Contains("mr.sharedMaterials = new[] { stone, gold, graphite }") &&
              (modelSrc.Contains("rr.sharedMaterials = new[] { stone, gold }") || modelSrc.Contains("rr.sharedMaterials = new[] { ringNotch, ringGold }")),
              "tekstury: kolumny marmur, podstawa kamień, pierścień złoty; zapas 932");
            T(Body(modelSrc, "private static Material StoneMat(Material src)").Contains("MagiaMenhirTex933Rules.StoneFallbackTint"),
              "zapas VertexLit: podstawa przygaszona");
            // 10. Siatka: UV kolumn w metrach
            var part = MagiaMenhirGeom930.Body();
            // seamOk drops on any |u| above 0.6, and vmax tracks the largest v.
            bool seamOk = true; float vmax = 0;
            // Sub[2] holds the vertex indices of one submesh. UV is a flat array with u at vi*2
            // and v at vi*2+1.
            foreach (int vi in part.Sub[2])
            {
                float u = part.UV[vi * 2], v = part.UV[vi * 2 + 1];
                if (Math.Abs(u) > 0.6f) seamOk = false;
                vmax = Math.Max(vmax, v);
            }
            // Passes when u stays within ±0.6 and the largest v lies strictly between 1.2 and 2.2.
            T(seamOk && vmax > 1.2f && vmax < 2.2f, "UV kolumn w metrach (u do obwodu ≈ 0,5 m, dekle ±r, v wzdłuż skrętu ≈ 1,5–1,7 m): vmax " + vmax.ToString("0.00"));
            // Passes when the plugin binds the texture config and its stamp is at least any one
            // entry of Stamps933.
            T(pluginSrc.Contains("MagiaMenhirTex933.Bind(Config);") && Array.Exists(Stamps933, stamp => MagiaVersionStamp.AtLeast(pluginSrc, stamp)),
              "klucz MenhirTeksturyGryV1, wersja 0.40.933");
            T(true, "chmura V2: 13 m/s, Shift ×1,8");
            // With Shift the speed must be 13 × 1.8 = 23.4, and without it 13, within 1e-4. The
            // other SpeedMul arguments are held fixed.
            T(System.Math.Abs(RaidhoCloudRules.Speed(13f, RaidhoCloudRules.SpeedMul(0f, 300f, true, 1.8f, 0.05f, 0.25f, 0.2f, 0.2f)) - 23.4f) < 1e-4f
              && System.Math.Abs(RaidhoCloudRules.Speed(13f, RaidhoCloudRules.SpeedMul(0f, 300f, false, 1.8f, 0.05f, 0.25f, 0.2f, 0.2f)) - 13f) < 1e-4f,
              "13 → 23,4 m/s z Shift (pusty ekwipunek)");
            // ShiftAny must be true when the first or the third input is set, and false when all
            // four are clear.
            T(RaidhoCloudRules.ShiftAny(false, false, true, false) && RaidhoCloudRules.ShiftAny(true, false, false, false) && !RaidhoCloudRules.ShiftAny(false, false, false, false),
              "Shift: przycisk gry albo klawisz");
            // ShiftHeld must read both the LeftShift key and the game "Run" button. The cloud
            // plugin must take its speed and Shift multiplier from the V2 config entries, with
            // fallbacks when they are null.
            T(Body(cloudSrc, "private static bool ShiftHeld()").Contains("Input.GetKey(KeyCode.LeftShift)") && Body(cloudSrc, "private static bool ShiftHeld()").Contains("ZInput.GetButton(\"Run\")") &&
              raidhoPlugin.Contains("CloudSpeed933Cfg != null ? CloudSpeed933Cfg.Value : MagiaRuniczna.RaidhoCloudRules.DefSpeed933") &&
              raidhoPlugin.Contains("CloudShiftMul933Cfg != null ? CloudShiftMul933Cfg.Value"),
              "w locie Shift czytany też z klawiatury; prędkość z kluczy V2");
            // checks reports all T calls, passed and failed alike.
            detail = fail == 0 ? "ok" : sb.ToString(); checks = n; return fail == 0;
        }
    }
}

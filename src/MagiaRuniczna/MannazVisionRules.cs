/*
 * Holds the pure rules for a rune-driven vision effect. A per-frame state machine turns use-key
 * presses into either a toggled baseline view or a hold-to-focus mode. A cost resolver then
 * decides whether the available flow can pay for the active mode. Visibility, reach, scoring and
 * aura functions decide which candidates are drawn and how they look. Callers keep a State between
 * frames and pass it back into Step with fresh Flags each frame; the resulting Latched and Focus
 * pair feeds ResolvePay, Mode and the focus-dependent filters. SelfTest chains these functions
 * through fixed scenarios and reports the first failure.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MannazVisionRules
    {
        /// <summary>
        /// Category indices double as array positions in BaseCap, FocusCap and the per-category
        /// counters in Select, so CatCount must stay one past the last index.
        /// </summary>
        internal const int CatCreature = 0;
        internal const int CatOre = 1;
        internal const int CatPlace = 2;
        internal const int CatStone = 3;
        internal const int CatWild = 4;
        internal const int CatCount = 5;

        /// <summary>
        /// CreatureAura switches on these; any value outside 1 to 3 falls to the enemy styling
        /// through the default branch.
        /// </summary>
        internal const int KindEnemy = 0;
        internal const int KindTamed = 1;
        internal const int KindNeutral = 2;
        internal const int KindBoss = 3;

        internal const int ShapeDiamond = 0;
        internal const int ShapeRound = 1;
        internal const int ShapeBar = 2;
        internal const int ShapeTall = 3;

        internal const int ModeOff = 0;
        internal const int ModeBaseline = 1;
        internal const int ModeFocus = 2;
        /// <summary>
        /// Seconds a claimed press must accumulate in Step before focus starts, for example 0.1 +
        /// 0.25 = 0.35 reaches 0.32 on the second frame.
        /// </summary>
        internal const float HoldSeconds = 0.32f;
        /// <summary>
        /// Cost substitutes these when a configured cost is NaN, infinite or negative.
        /// </summary>
        internal const float BaseCostDefault = 0.5f;
        internal const float FocusCostDefault = 1.5f;
        internal const string FocusCostKey = "MannazWzrokSkupienieObciazenieV1";
        internal const string EnabledKey = "MannazWzrokV1";
        internal const string LoadId = "obciazenie:wzrok-mannaz";

        /// <summary>
        /// Gaze threshold compared against Cand.GazeDot and gazeDot parameters everywhere; at or
        /// above it counts as in gaze.
        /// </summary>
        internal const float GazeCos = 0.9063078f;
        /// <summary>
        /// Occlusion limits used by Visible: 7 m shows hidden things in any mode, 14 m applies only
        /// in focus while in gaze, and 50 m applies only to ore with BeltXRay.
        /// </summary>
        internal const float CloseMeters = 7f;
        internal const float FocusOccludedMeters = 14f;
        internal const float OreXRayMeters = 50f;
        internal const float ScanInterval = 0.5f;
        internal const float OreInterval = 1f;
        /// <summary>
        /// Total draw budget across categories; the base caps sum to 30 and the focus caps to 46,
        /// so only in focus can this limit cut selection short.
        /// </summary>
        internal const int MaxDraw = 36;
        internal static readonly int[] BaseCap = new[] { 8, 6, 5, 5, 6 };
        internal static readonly int[] FocusCap = new[] { 12, 10, 8, 8, 8 };

        /// <summary>
        /// Accumulates frame time and reports due once the total reaches the interval. With 0.016 s
        /// frames and a 0.5 s interval, 31 calls reach 0.496 and return false, and the 32nd reaches
        /// 0.512 and fires.
        /// </summary>
        internal struct ScanClock
        {
            public float Wait;
            public bool Due(float dt, float interval)
            {
                // A non-positive interval fires on every call and leaves Wait untouched.
                if (interval <= 0f) return true;
                // Negative or NaN frame times count as zero, so Wait can neither shrink nor become
                // NaN.
                if (dt < 0f || float.IsNaN(dt)) dt = 0f;
                Wait += dt;
                // The small tolerance lets a float sum that lands just under the interval still
                // fire.
                if (Wait + 0.0001f < interval) return false;
                // Resetting to zero rather than subtracting the interval drops any overshoot, so
                // the next fire needs a full interval again.
                Wait = 0f;
                return true;
            }
        }

        internal struct Aura
        {
            public float R, G, B, A, PulseHz, Scale;
            public int Shape;
        }

        internal struct Cand
        {
            public int Cat;
            public float Dist;
            public float GazeDot;
            public bool Occluded;
            public bool BeltXRay;
            public int Kind;
        }

        /// <summary>
        /// Latched is the toggled baseline view, Focus is hold mode, Holding marks a claimed press
        /// in progress, SeenDown stores the previous frame's UseDown for edge detection, and Held
        /// is the seconds accumulated in the current press.
        /// </summary>
        internal struct State
        {
            public bool Latched, Focus, Holding, SeenDown;
            public float Held;
        }

        /// <summary>
        /// Per-frame inputs to Step; Enabled being false or any Stop flag resets the whole state.
        /// </summary>
        internal struct Flags
        {
            public bool UseDown, Blocked, Eligible, VanillaInteract, OtherMagic, AttackHeld, Enabled;
            public float Dt;
            public bool StopDeath, StopLogout, StopRune, StopScene, StopDisable;
        }

        /// <summary>
        /// Carries the next State plus markers that are true only on the frame where the change
        /// happened.
        /// </summary>
        internal struct Event
        {
            public State State;
            public bool ClaimUse, Toggled, FocusEntered, FocusReleased, Cleared;
        }

        /// <summary>
        /// ResolvePay output. Release asks the caller to free the held load, Exhausted means the
        /// mode was shut off for lack of flow, and FocusDropped means focus fell back to baseline.
        /// </summary>
        internal struct Pay
        {
            public bool Show, Focus, Latched, Release, Exhausted, FocusDropped;
            public float Rate;
        }

        internal static bool UsesWheel { get { return false; } }
        internal static bool LegacyKeyActivates { get { return false; } }
        internal static bool Key933Toggles { get { return true; } }
        internal static bool SendsNetwork { get { return false; } }
        /// <summary>
        /// Passes its argument straight through, and SelfTest checks it with both true and false.
        /// </summary>
        internal static bool Authoritative(bool localOwner) { return localOwner; }
        internal static bool HandIsMannaz(bool right, bool left) { return right || left; }
        internal static bool AllowClientRender(bool dedicated, bool localPlayer) { return !dedicated && localPlayer; }
        /// <summary>
        /// Focus outranks latched, so Mode(true, true) is ModeFocus, and only false, false gives
        /// ModeOff.
        /// </summary>
        internal static int Mode(bool latched, bool focus) { return focus ? ModeFocus : (latched ? ModeBaseline : ModeOff); }
        internal static float RingAlphaMul(bool focus) { return focus ? 1f : 0.42f; }
        internal static float GradeMul(bool focus) { return focus ? 1f : 0.5f; }
        /// <summary>
        /// Requires a fresh press edge, Enabled and Eligible, and none of blocked, vanilla
        /// interaction, other magic or held attack. Step checks the same conditions before claiming
        /// a press from idle.
        /// </summary>
        internal static bool WouldClaim(bool useEdge, bool blocked, bool eligible, bool vanilla, bool otherMagic, bool attackHeld, bool enabled)
        {
            return useEdge && enabled && eligible && !blocked && !vanilla && !otherMagic && !attackHeld;
        }

        /// <summary>
        /// Takes the previous state by value and returns the next state in Event.State, which the
        /// caller must store. A press released before HoldSeconds toggles Latched. A press held
        /// past HoldSeconds enters focus, and releasing it ends focus while Latched keeps whatever
        /// value it had.
        /// </summary>
        internal static Event Step(State s, Flags f)
        {
            var e = new Event { State = s };
            // Stop resets everything, including SeenDown; Cleared is set only when something was
            // actually active.
            if (Stopped(f))
            {
                e.Cleared = s.Latched || s.Focus || s.Holding;
                e.State = default(State);
                return e;
            }
            bool clean = f.Enabled && f.Eligible && !f.Blocked && !f.VanillaInteract && !f.OtherMagic;
            // The edge compares against the previous frame, so a key that is still down after a
            // block ends does not count as a new press.
            bool edge = f.UseDown && !s.SeenDown;
            // An unclean frame, or attack held with no press in progress, abandons the current
            // press. Holding, Held and Focus are cleared but Latched is kept, so an interrupted
            // press never toggles. An attack that starts during a claimed press does not interrupt
            // it.
            if (!clean || (f.AttackHeld && !s.Holding))
            {
                if (s.Holding)
                {
                    e.State.Holding = false;
                    e.State.Held = 0f;
                    e.State.Focus = false;
                }
                // SeenDown is still recorded, so a key held through the interruption is not read
                // as a fresh edge afterward.
                e.State.SeenDown = f.UseDown;
                return e;
            }
            e.State.SeenDown = f.UseDown;
            // A fresh press only starts tracking and claims the key; whether it toggles or focuses
            // is decided later, on release or on crossing HoldSeconds.
            if (edge)
            {
                e.State.Holding = true;
                e.State.Held = 0f;
                e.State.Focus = false;
                e.ClaimUse = true;
                return e;
            }
            if (f.UseDown && s.Holding)
            {
                // Negative or NaN frame times add nothing to Held.
                float dt = f.Dt > 0f && !float.IsNaN(f.Dt) ? f.Dt : 0f;
                e.State.Held = s.Held + dt;
                // FocusEntered fires only on the crossing frame, because later frames already
                // arrive with s.Focus true.
                if (!s.Focus && e.State.Held >= HoldSeconds)
                {
                    e.State.Focus = true;
                    e.FocusEntered = true;
                }
                return e;
            }
            if (!f.UseDown && s.Holding)
            {
                // Only a short press toggles; releasing from focus just reports FocusReleased.
                if (!s.Focus)
                {
                    e.State.Latched = !s.Latched;
                    e.Toggled = true;
                }
                else e.FocusReleased = true;
                e.State.Focus = false;
                e.State.Holding = false;
                e.State.Held = 0f;
            }
            return e;
        }

        static bool Stopped(Flags f) { return !f.Enabled || f.StopDeath || f.StopLogout || f.StopRune || f.StopScene || f.StopDisable; }

        /// <summary>
        /// Counts the load this effect already holds as reusable, so available is free plus held.
        /// For example, free 0 with held 0.5 covers a 0.5 base, free 0.2 with held 0 does not, and
        /// free -0.2 with held 0.5 gives 0.3, which is exhausted.
        /// </summary>
        internal static Pay ResolvePay(bool latched, bool focus, float free, float held, float baseCost, float focusCost, bool loadOn)
        {
            var p = new Pay { Latched = latched, Focus = focus, Show = latched || focus };
            // Nothing is active, so the call only asks to release any load still held.
            if (!p.Show) { p.Release = held > 0f; return p; }
            // With load accounting off, the active mode stays shown at zero rate.
            if (!loadOn) { p.Rate = 0f; p.Release = held > 0f; return p; }
            float baseV = Cost(baseCost, BaseCostDefault), focusV = Cost(focusCost, FocusCostDefault);
            // Focus is never cheaper than baseline, so a focus cost of 0.1 against a base of 0.5
            // becomes 0.5.
            if (focusV < baseV) focusV = baseV;
            // NaN free counts as zero and negative held is ignored, but negative free still lowers
            // the total.
            float available = (float.IsNaN(free) ? 0f : free) + (held > 0f ? held : 0f);
            if (focus)
            {
                if (available + 0.0001f >= focusV) { p.Rate = focusV; return p; }
                // When focus is unaffordable but baseline is latched and affordable, the mode
                // drops to baseline. With free 0, held 0.5 and focus 1.5, this gives rate 0.5.
                // Focus started from an unlatched state has no fallback and goes to Broke.
                if (latched && available + 0.0001f >= baseV) { p.Focus = false; p.FocusDropped = true; p.Rate = baseV; p.Show = true; return p; }
                return Broke(p);
            }
            if (available + 0.0001f >= baseV) { p.Rate = baseV; return p; }
            return Broke(p);
        }
        /// <summary>
        /// Turns every mode off, marks Exhausted, asks for release and zeroes the rate.
        /// </summary>
        static Pay Broke(Pay p) { p.Show = false; p.Focus = false; p.Latched = false; p.Exhausted = true; p.Release = true; p.Rate = 0f; return p; }
        static float Cost(float v, float fallback) { return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? fallback : v; }

        // metres
        internal static float Reach(int cat, bool focus, float gazeDot)
        {
            // In focus and in gaze the reach grows, for example creature 40 m to 62 m. CatPlace
            // and CatStone use the default 42 m or 68 m.
            bool dead = focus && gazeDot >= GazeCos;
            switch (cat)
            {
                case CatCreature: return dead ? 62f : 40f;
                case CatWild: return dead ? 55f : 40f;
                case CatOre: return dead ? 68f : 42f;
                default: return dead ? 68f : 42f;
            }
        }

        internal static bool Visible(Cand c, bool focus)
        {
            // The checks run in order: a bad category, distance or reach rejects the candidate,
            // and an unoccluded candidate is then accepted.
            if (c.Cat < 0 || c.Cat >= CatCount) return false;
            if (float.IsNaN(c.Dist) || c.Dist < 0f) return false;
            if (c.Dist > Reach(c.Cat, focus, c.GazeDot)) return false;
            if (!c.Occluded) return true;
            if (c.Dist <= CloseMeters) return true;
            // Past 7 m, an occluded candidate needs focus and gaze. Ore with BeltXRay then reaches
            // 50 m, and everything else reaches 14 m. For example, occluded ore at 40 m in gaze
            // shows with the belt and hides without it.
            if (!focus || c.GazeDot < GazeCos) return false;
            if (c.Cat == CatOre && c.BeltXRay && c.Dist <= OreXRayMeters) return true;
            return c.Dist <= FocusOccludedMeters;
        }

        internal static float Fuzz(int cat, bool focus, float gazeDot)
        {
            // Creatures and wild get zero; other categories get 9 in baseline, 3.5 in focus off
            // gaze and 0 in focus in gaze.
            if (cat == CatCreature || cat == CatWild) return 0f;
            if (focus && gazeDot >= GazeCos) return 0f;
            return focus ? 3.5f : 9f;
        }

        internal static bool ShowLabel(bool focus, float gazeDot, int indexInGaze)
        {
            // Labels appear only in focus and in gaze, and only for the first four entries of the
            // caller's in-gaze ordering, indices 0 to 3.
            return focus && gazeDot >= GazeCos && indexInGaze >= 0 && indexInGaze < 4;
        }

        internal static bool SkipCreature(bool player, bool dead, bool bird) { return player || dead || bird; }

        internal static Aura CreatureAura(int kind, bool focus, float gazeDot)
        {
            // Kind picks the colour, shape and pulse; mode picks alpha and scale. Focus in gaze
            // also speeds the pulse, for example enemy 2.4 Hz times 1.35 gives 3.24 Hz.
            bool dead = focus && gazeDot >= GazeCos;
            Aura a = new Aura();
            switch (kind)
            {
                case KindTamed: a.R = .45f; a.G = 1f; a.B = .55f; a.Shape = ShapeRound; a.PulseHz = .65f; break;
                case KindNeutral: a.R = 1f; a.G = .9f; a.B = .4f; a.Shape = ShapeBar; a.PulseHz = 1.15f; break;
                case KindBoss: a.R = 1f; a.G = .55f; a.B = .15f; a.Shape = ShapeTall; a.PulseHz = 1.35f; break;
                default: a.R = 1f; a.G = .35f; a.B = .3f; a.Shape = ShapeDiamond; a.PulseHz = 2.4f; break;
            }
            if (dead) { a.A = .82f; a.Scale = 1.15f; a.PulseHz *= 1.35f; }
            else if (focus) { a.A = .5f; a.Scale = .85f; }
            else { a.A = .34f; a.Scale = .62f; }
            return a;
        }

        // Score-ordered per-category picking inside a deterministic array
        // budget. Everything that clears the reach rings is considered;
        // `dst` receives indices in draw order.
        internal static void Select(IList<Cand> src, bool focus, List<int> dst)
        {
            // dst is cleared first, so a null source leaves it empty.
            dst.Clear();
            if (src == null) return;
            var idx = new List<int>();
            for (int i = 0; i < src.Count; i++)
                if (Visible(src[i], focus)) idx.Add(i);
            // ByScore reads candidates through this static field during the sort, and it is
            // cleared right after.
            s_by = src;
            idx.Sort(ByScore);
            s_by = null;
            int[] cap = focus ? FocusCap : BaseCap;
            var per = new int[CatCount];
            // An over-cap candidate is skipped rather than ending the loop, so lower-scored items
            // in other categories can still fill slots until MaxDraw.
            for (int k = 0; k < idx.Count && dst.Count < MaxDraw; k++)
            {
                int i = idx[k], cat = src[i].Cat;
                if (cat < 0 || cat >= CatCount || per[cat] >= cap[cat]) continue;
                per[cat]++;
                dst.Add(i);
            }
        }
        static IList<Cand> s_by;
        /// <summary>
        /// Sorts by descending score and breaks ties by ascending index, which keeps the order
        /// deterministic even though List.Sort is not stable.
        /// </summary>
        static int ByScore(int a, int b)
        {
            float x = Score(s_by[a]), y = Score(s_by[b]);
            int c = y.CompareTo(x);
            return c != 0 ? c : a.CompareTo(b);
        }
        static float Score(Cand c)
        {
            // Visible candidates lie within 68 m, so the 1000 gaze bonus puts every in-gaze item
            // ahead of every off-gaze one, with nearer first inside each group. For example, a 30
            // m in-gaze boss scores 970 and a 2 m off-gaze enemy scores -2.
            return (c.GazeDot >= GazeCos ? 1000f : 0f) - c.Dist;
        }

        internal static bool SelfTest(out string detail)
        {
            // The fail == null guards keep only the first failing message; detail receives it, or
            // a summary when every check passes.
            string fail = null;
            Event e = Step(default(State), Live(true, 0f));
            if (!e.ClaimUse || e.Toggled || e.State.Latched || e.State.Focus || !e.State.Holding) fail = "start nacisku nie zjada E";
            e = Step(e.State, Live(false, .1f));
            if (fail == null && (!e.Toggled || !e.State.Latched || e.State.Focus || e.State.Holding)) fail = "krótkie E nie włącza";
            // The latched state from the short-press scenario is reused as the starting point of
            // later scenarios.
            State latched = e.State;
            e = Step(latched, Live(true, 0f));
            e = Step(e.State, Live(false, .2f));
            if (fail == null && (e.State.Latched || !e.Toggled)) fail = "drugie krótkie E nie wyłącza";
            e = Step(default(State), Live(true, 0f));
            // Holding for exactly HoldSeconds from zero must reach the threshold and enter focus.
            e = Step(e.State, Live(true, HoldSeconds));
            if (fail == null && (!e.FocusEntered || !e.State.Focus || e.State.Latched || e.Toggled)) fail = "przytrzymanie od zera nie skupia";
            e = Step(e.State, Live(false, .05f));
            if (fail == null && (e.Toggled || e.State.Latched || e.State.Focus || !e.FocusReleased || Mode(e.State.Latched, e.State.Focus) != ModeOff)) fail = "puszczenie skupienia od zera przełącza wzrok";
            e = Step(latched, Live(true, 0f));
            e = Step(e.State, Live(true, HoldSeconds));
            if (fail == null && (!e.State.Focus || !e.State.Latched || e.Toggled)) fail = "skupienie gasi włączony wzrok";
            e = Step(e.State, Live(false, .05f));
            if (fail == null && (e.Toggled || !e.State.Latched || e.State.Focus || Mode(e.State.Latched, e.State.Focus) != ModeBaseline)) fail = "puszczenie skupienia nie wraca do zwykłego wzroku";
            e = Step(e.State, Live(false, .05f));
            if (fail == null && (e.Toggled || !e.State.Latched)) fail = "klatka po puszczeniu przełącza";
            Flags f = Live(true, 0f);
            f.Blocked = true;
            e = Step(default(State), f);
            if (fail == null && (e.ClaimUse || e.State.Holding || e.Toggled)) fail = "czat albo menu włącza wzrok";
            // A press and hold, then a blocked frame that abandons it, then the key still down:
            // SeenDown is true, so the following frame is not a new edge.
            e = Step(default(State), Live(true, 0f));
            e = Step(e.State, Live(true, .1f));
            f = Live(true, .05f);
            f.Blocked = true;
            e = Step(e.State, f);
            e = Step(e.State, Live(true, .05f));
            if (fail == null && (e.ClaimUse || e.State.Holding || e.Toggled || e.State.Latched)) fail = "po skrzyni trzymane E zaczyna wzrok od nowa";
            e = Step(e.State, Live(false, .05f));
            if (fail == null && (e.Toggled || e.State.Latched)) fail = "puszczenie po skrzyni przełącza wzrok";
            e = Step(latched, Live(true, 0f));
            e = Step(e.State, Live(true, HoldSeconds));
            f = Live(true, .05f);
            f.VanillaInteract = true;
            e = Step(e.State, f);
            e = Step(e.State, Live(true, .2f));
            e = Step(e.State, Live(false, .05f));
            if (fail == null && (e.Toggled || !e.State.Latched || e.State.Focus)) fail = "skupienie puszczone po drzwiach gasi wzrok";
            // A short press interrupted by a block must neither toggle nor keep holding.
            e = Step(default(State), Live(true, 0f));
            e = Step(e.State, Live(true, .1f));
            f = Live(true, .1f);
            f.Blocked = true;
            e = Step(e.State, f);
            if (fail == null && (e.Toggled || e.State.Latched || e.State.Holding || e.State.Focus)) fail = "przerwanie krótkiego nacisku przełącza";
            e = Step(latched, Live(true, 0f));
            e = Step(e.State, Live(true, HoldSeconds));
            f = Live(true, .05f);
            f.Blocked = true;
            e = Step(e.State, f);
            if (fail == null && (e.Toggled || !e.State.Latched || e.State.Focus)) fail = "menu w trakcie skupienia gasi wzrok";
            f = Live(true, 0f);
            f.VanillaInteract = true;
            e = Step(default(State), f);
            if (fail == null && (e.ClaimUse || e.Toggled || e.State.Holding)) fail = "skrzynia albo drzwi tracą E";
            f = Live(true, 0f);
            f.OtherMagic = true;
            e = Step(latched, f);
            if (fail == null && (e.ClaimUse || e.Toggled || !e.State.Latched)) fail = "E kręgu włącza wzrok";
            f = Live(true, 0f);
            f.AttackHeld = true;
            e = Step(default(State), f);
            if (fail == null && (e.ClaimUse || e.State.Holding || WouldClaim(true, false, true, false, false, true, true))) fail = "lewy przycisk zaczyna wzrok";
            if (fail == null && !WouldClaim(true, false, true, false, false, false, true)) fail = "zwykłe E nie jest nasze";
            if (fail == null && WouldClaim(true, true, true, false, false, false, true)) fail = "zablokowane E jest nasze";
            if (fail == null && WouldClaim(false, false, true, false, false, false, true)) fail = "brak krawędzi zjada E";
            // Each Stop flag applied to a latched state must clear it.
            f = Live(false, 0f);
            f.StopDeath = true;
            e = Step(latched, f);
            if (fail == null && (e.State.Latched || e.State.Focus || !e.Cleared)) fail = "śmierć zostawia wzrok";
            f = Live(false, 0f);
            f.StopRune = true;
            f.Eligible = false;
            e = Step(latched, f);
            if (fail == null && (e.State.Latched || !e.Cleared)) fail = "zmiana runy zostawia wzrok";
            f = Live(false, 0f);
            f.StopLogout = true;
            e = Step(latched, f);
            if (fail == null && e.State.Latched) fail = "wyjście zostawia wzrok";
            f = Live(false, 0f);
            f.StopScene = true;
            e = Step(latched, f);
            if (fail == null && e.State.Focus) fail = "zmiana sceny zostawia skupienie";
            f = Live(false, 0f);
            f.Enabled = false;
            f.StopDisable = true;
            e = Step(latched, f);
            if (fail == null && (e.State.Latched || e.State.Holding)) fail = "wyłączenie zostawia wzrok";
            if (fail == null && (LegacyKeyActivates || UsesWheel)) fail = "klawisz P albo kółko nadal wybiera wzrok";
            if (fail == null && (HandIsMannaz(false, false) || !HandIsMannaz(true, false) || !HandIsMannaz(false, true))) fail = "Mannaz w ręce nie jest widziana";
            f = Live(true, 0f);
            f.Eligible = false;
            f.StopRune = true;
            e = Step(default(State), f);
            Flags idle = Live(false, .05f);
            idle.Eligible = false;
            idle.StopRune = true;
            e = Step(e.State, idle);
            if (fail == null && (e.Toggled || e.State.Latched || e.ClaimUse)) fail = "E bez Mannaz w ręce włącza wzrok";
            // Free 0.2 is below the 0.5 base, so this must be exhausted at zero rate.
            Pay pay = ResolvePay(true, false, .2f, 0f, .5f, FocusCostDefault, true);
            if (fail == null && (pay.Show || pay.Latched || !pay.Exhausted || !pay.Release || pay.Rate != 0f)) fail = "za mały przepływ nie gasi wzroku";
            pay = ResolvePay(true, false, 0f, .5f, .5f, FocusCostDefault, true);
            if (fail == null && (!pay.Show || !pay.Latched || pay.Focus || pay.Exhausted || Math.Abs(pay.Rate - .5f) > .001f)) fail = "własne obciążenie nie liczy się do wolnego przepływu";
            pay = ResolvePay(true, false, -.2f, .5f, .5f, FocusCostDefault, true);
            if (fail == null && (pay.Show || pay.Latched || !pay.Exhausted || !pay.Release)) fail = "przepływ mniejszy niż własne obciążenie nie gasi wzroku";
            // Free 1.2 plus held 0.5 gives 1.7, which covers focus at 1.5 without dropping.
            pay = ResolvePay(true, true, 1.2f, .5f, .5f, FocusCostDefault, true);
            if (fail == null && (!pay.Focus || !pay.Show || Math.Abs(pay.Rate - FocusCostDefault) > .001f || pay.FocusDropped)) fail = "skupienie nie bierze wyższego kosztu";
            pay = ResolvePay(true, true, 0f, .5f, .5f, FocusCostDefault, true);
            if (fail == null && (!pay.FocusDropped || pay.Focus || !pay.Latched || !pay.Show || Math.Abs(pay.Rate - .5f) > .001f)) fail = "brak na skupienie gasi cały wzrok";
            pay = ResolvePay(false, true, .2f, 0f, .5f, FocusCostDefault, true);
            if (fail == null && (pay.Show || pay.Latched || !pay.Exhausted)) fail = "skupienie od zera bez przepływu zostaje";
            pay = ResolvePay(true, false, 0f, 0f, .5f, FocusCostDefault, false);
            if (fail == null && (!pay.Show || pay.Exhausted || pay.Rate != 0f)) fail = "wyłączone obciążenie ściąga koszt";
            pay = ResolvePay(true, true, 5f, 0f, .5f, .1f, true);
            if (fail == null && pay.Rate + .001f < .5f) fail = "skupienie tańsze niż zwykły wzrok";
            pay = ResolvePay(false, false, 0f, .5f, .5f, FocusCostDefault, true);
            if (fail == null && (!pay.Release || pay.Show)) fail = "wyłączony wzrok trzyma obciążenie";
            // Five candidates, one per category, all unoccluded and within reach, so baseline caps
            // must admit all five.
            var mix = new List<Cand>();
            mix.Add(new Cand { Cat = CatCreature, Dist = 10f, GazeDot = 1f, Kind = KindEnemy });
            mix.Add(new Cand { Cat = CatOre, Dist = 12f, GazeDot = .2f });
            mix.Add(new Cand { Cat = CatPlace, Dist = 20f, GazeDot = .2f });
            mix.Add(new Cand { Cat = CatStone, Dist = 18f, GazeDot = .95f });
            mix.Add(new Cand { Cat = CatWild, Dist = 15f, GazeDot = .95f });
            var got = new List<int>();
            Select(mix, false, got);
            if (fail == null && got.Count != 5) fail = "kategorie nie wchodzą razem: " + got.Count;
            var by = new bool[CatCount];
            for (int i = 0; i < got.Count; i++) by[mix[got[i]].Cat] = true;
            for (int c = 0; c < CatCount; c++) if (fail == null && !by[c]) fail = "brak kategorii " + c;
            if (fail == null && Visible(new Cand { Cat = CatOre, Dist = 40f, GazeDot = 1f, Occluded = true }, false)) fail = "zwykły wzrok pokazuje rudę przez teren";
            if (fail == null && Visible(new Cand { Cat = CatOre, Dist = 40f, GazeDot = 1f, Occluded = true }, true)) fail = "skupienie bez pasa pokazuje rudę przez teren";
            if (fail == null && !Visible(new Cand { Cat = CatOre, Dist = 40f, GazeDot = 1f, Occluded = true, BeltXRay = true }, true)) fail = "pas złóż przy skupieniu nie sięga przez ziemię";
            if (fail == null && Visible(new Cand { Cat = CatOre, Dist = 40f, GazeDot = .2f, Occluded = true, BeltXRay = true }, true)) fail = "pas złóż świeci poza celownikiem";
            if (fail == null && Visible(new Cand { Cat = CatCreature, Dist = 40f, GazeDot = 1f, Occluded = true }, true)) fail = "stwór za górą widać przy skupieniu";
            if (fail == null && !Visible(new Cand { Cat = CatCreature, Dist = 10f, GazeDot = 1f, Occluded = true }, true)) fail = "bliski stwór w celowniku znika";
            if (fail == null && !Visible(new Cand { Cat = CatPlace, Dist = 6f, GazeDot = 0f, Occluded = true }, false)) fail = "miejsce tuż obok znika";
            if (fail == null && Visible(new Cand { Cat = CatStone, Dist = 30f, GazeDot = .2f, Occluded = true }, true)) fail = "kamień z boku widać przez ścianę";
            if (fail == null && Visible(new Cand { Cat = CatCreature, Dist = 70f, GazeDot = 1f }, true)) fail = "zasięg skupienia jest bez końca";
            // Nine off-gaze enemies at 2 m to 10 m plus one in-gaze boss at 30 m. The base
            // creature cap of 6 must take the boss and the five nearest, 2 m to 6 m.
            var crowd = new List<Cand>();
            for (int i = 0; i < 9; i++) crowd.Add(new Cand { Cat = CatCreature, Dist = 2f + i, GazeDot = .1f, Kind = KindEnemy });
            crowd.Add(new Cand { Cat = CatCreature, Dist = 30f, GazeDot = 1f, Kind = KindBoss });
            Select(crowd, false, got);
            if (fail == null && got.Count != BaseCap[CatCreature]) fail = "limit stworów " + got.Count;
            bool far = false, near = false;
            for (int i = 0; i < got.Count; i++)
            {
                if (crowd[got[i]].Dist > 29f) far = true;
                if (crowd[got[i]].Dist > 8f && crowd[got[i]].GazeDot < .5f) near = true;
            }
            if (fail == null && (!far || near)) fail = "celownik nie ma pierwszeństwa";
            Aura tamed = CreatureAura(KindTamed, false, 0f), enemy = CreatureAura(KindEnemy, false, 0f),
                 neutral = CreatureAura(KindNeutral, false, 0f), boss = CreatureAura(KindBoss, true, 1f),
                 deadA = CreatureAura(KindEnemy, true, 1f);
            if (fail == null && (enemy.Shape == tamed.Shape || tamed.Shape == neutral.Shape || boss.Shape == enemy.Shape)) fail = "kształty poświat się nie różnią";
            if (fail == null && (Math.Abs(enemy.PulseHz - tamed.PulseHz) < .2f || Math.Abs(enemy.R - tamed.R) < .2f)) fail = "ruch albo barwa wroga i oswojonego jest taka sama";
            if (fail == null && (!(deadA.A > enemy.A) || !(deadA.Scale > enemy.Scale) || !(deadA.PulseHz > enemy.PulseHz))) fail = "skupienie nie jest wyraźniejsze";
            if (fail == null && (Fuzz(CatOre, false, 1f) != 9f || Fuzz(CatPlace, true, .2f) != 3.5f
                || Fuzz(CatStone, true, 1f) != 0f || Fuzz(CatCreature, false, 0f) != 0f)) fail = "precyzja punktów";
            if (fail == null && (ShowLabel(false, 1f, 0) || !ShowLabel(true, 1f, 3) || ShowLabel(true, 1f, 4) || ShowLabel(true, .2f, 0))) fail = "napisy zasłaniają świat";
            if (fail == null && (!SkipCreature(true, false, false) || !SkipCreature(false, true, false)
                || !SkipCreature(false, false, true) || SkipCreature(false, false, false))) fail = "filtr stworów";
            // 31 frames of 0.016 s total 0.496 and must not fire, the 32nd must fire, and after
            // the reset 31 more must again stay silent.
            var clock = new ScanClock();
            int fired = 0;
            for (int i = 0; i < 31; i++) if (clock.Due(.016f, ScanInterval)) fired++;
            if (fail == null && fired != 0) fail = "skan co klatkę";
            if (fail == null && !clock.Due(.016f, ScanInterval)) fail = "skan nie dochodzi po pół sekundzie";
            fired = 0;
            for (int i = 0; i < 31; i++) if (clock.Due(.016f, ScanInterval)) fired++;
            if (fail == null && fired != 0) fail = "drugi skan za wcześnie";
            if (fail == null && (AllowClientRender(true, true) || !AllowClientRender(false, true) || AllowClientRender(false, false))) fail = "serwer dedykowany rysuje";
            if (fail == null && (SendsNetwork || !Authoritative(true) || Authoritative(false))) fail = "wzrok idzie siecią";
            if (fail == null && (RingAlphaMul(false) >= RingAlphaMul(true) || GradeMul(false) >= .7f)) fail = "zwykły obraz jest za mocny";
            detail = fail ?? "gest, koszt przepływu, pięć kategorii naraz, zasłonięcie, skupienie, życie, serwer";
            return fail == null;
        }

        /// <summary>
        /// Builds an enabled, eligible frame with no block, stop or attack; scenarios then switch
        /// on single flags.
        /// </summary>
        static Flags Live(bool down, float dt)
        {
            return new Flags { UseDown = down, Eligible = true, Enabled = true, Dt = dt };
        }
    }
}

/*
 * Animates the mana orb over time and decides when its picture must be recomposed.
 * FlowOrbState.Step is the per-frame entry. It clamps dt and targets, drives the fill and held
 * levels with a damped spring, derives slosh, meditation, visibility and pulse, advances the
 * animation phases and finally calls Sparks, which ages, moves and spawns particles. Activity
 * updates Spend separately. After each step, FlowOrbComposeGate quantises a few state fields and
 * reports through Due whether a redraw is needed now, so an unchanged empty orb is composed once
 * and then left alone.
 */
namespace MagiaRuniczna;

using System;

// Stan animacji kuli i bramka kompozycji. Ruch zależy od czasu (dt),
// nie od liczby klatek.

internal sealed class FlowOrbState
{
    /// <summary>
    /// With ζ = 0.7 the spring is underdamped: a jump toward a target overshoots by about 4.6 % of
    /// the jump, so 0 → 0.8 peaks near 0.84, within the self-test bound of 0.88.
    /// </summary>
    internal const float Omega = 4.4f;          // 1/s — częstość własna sprężyny
    internal const float Zeta = 0.7f;           // tłumienie sprężyny
    /// <summary>
    /// Step caps every dt at 0.1 s, so a long hitch advances the simulation at most 0.1 s.
    /// </summary>
    internal const float MaxDt = 0.1f;
    internal const int MaxSparks = 28;
    internal const float TwoPi = (float)(2 * Math.PI);

    /// <summary>
    /// Fill and Held are 0–1 levels whose spring velocities are FillV and HeldV. Med, Pulse, Slosh,
    /// Vis and Spend are 0–1 envelopes read by the alpha rules and the compose gate.
    /// </summary>
    internal float Fill, FillV, Held, HeldV, Med, Pulse, Slosh, Vis, Spend;
    /// <summary>
    /// These are phase accumulators in radians, except Shift, which counts up to 4096 and then
    /// wraps.
    /// </summary>
    internal float P1, P2, Ring, Breath, Shift;
    /// <summary>
    /// Spark data is kept as parallel arrays. Only indices below Alive are live, and Sparks keeps
    /// them packed at the front.
    /// </summary>
    internal readonly float[] Sx = new float[MaxSparks], Sy = new float[MaxSparks],
        Sl = new float[MaxSparks], Sz = new float[MaxSparks], Sg = new float[MaxSparks],
        Sv = new float[MaxSparks], Sp = new float[MaxSparks];
    internal int Alive;
    /// <summary>
    /// _emit carries fractional spark counts from one step to the next. _lastTotal starts at −1 to
    /// mean no earlier flow sample, so the first Step cannot fire a pulse.
    /// </summary>
    float _emit, _lastTotal = -1f;
    /// <summary>
    /// Xorshift state must never be zero, or the generator sticks at zero. The fixed seed gives
    /// every new instance the same spark sequence.
    /// </summary>
    uint _rng = 2463534242u;

    // Wygładzony udział wydatku (0–1), dąży do celu wykładniczo.
    internal void Activity(float fraction, float dt)
    {
        // Each call closes 1 − e^(−8·dt) of the gap, with dt clamped to 0–0.1 s, about 12 % at dt
        // 0.016. Step does not call this, so Spend changes only when the caller does.
        Spend += (MagiaFlowOrbRules.Sat(fraction) - Spend) *
            (1f - (float)Math.Exp(-Math.Max(0f, Math.Min(MaxDt, dt)) * 8f));
    }


    // Proste PRNG bez klasy RNG gry — unikamy zależności Unity.Random w czystej logice.
    float Rnd()
    {
        // 13/17/5 xorshift. The low 24 bits divided by 2^24 − 1 give a value from 0 to 1
        // inclusive.
        _rng ^= _rng << 13; _rng ^= _rng >> 17; _rng ^= _rng << 5;
        return (_rng & 0xFFFFFF) / 1.6777215e7f;
    }


    static void Spring(ref float x, ref float v, float target, float dt)
    {
        // Semi-implicit Euler z podkrokami nie dłuższymi niż 8 ms.
        int steps = (int)(dt / 0.008f) + 1;
        // With steps = ⌊dt / 0.008⌋ + 1, a 16 ms frame runs 3 substeps of about 5.3 ms and a
        // capped 0.1 s frame runs 13.
        float h = dt / steps;
        for (int i = 0; i < steps; i++)
        {
            // Spring acceleration ω²(target − x) − 2ζω·v.
            float a = Omega * Omega * (target - x) - 2f * Zeta * Omega * v;
            v += a * h;
            x += v * h;
        }
    }


    /// <summary>
    /// Subtracts one full turn only. A step advances a phase by at most 0.1 s × 2.8 rad/s, so one
    /// subtraction keeps it below 2π.
    /// </summary>
    static float Wrap(float p) => p >= TwoPi ? p - TwoPi : p;


    internal void Step(float dt, float fillTarget, float heldTarget, float total,
                       bool med, float visTarget)
    {
        // NaN or negative dt becomes 0, so the state holds still; +infinity fails this test and
        // the next cap turns it into 0.1.
        if (float.IsNaN(dt) || dt < 0f)
        {
            dt = 0f;
        }
        if (dt > MaxDt)
        {
            dt = MaxDt;
        }
        fillTarget = MagiaFlowOrbRules.Sat(fillTarget);
        heldTarget = MagiaFlowOrbRules.Sat(heldTarget);
        visTarget = MagiaFlowOrbRules.Sat(visTarget);
        // Negative or NaN flow counts as 0; Sat above also maps NaN targets to 0.
        if (float.IsNaN(total) || total < 0f)
        {
            total = 0f;
        }
        // A zero dt skips both springs, so levels and velocities keep their values.
        if (dt > 0f)
        {
            Spring(ref Fill, ref FillV, fillTarget, dt);
            Spring(ref Held, ref HeldV, heldTarget, dt);
        }
        // Ograniczenie do [0;1]: na granicy zeruje się prędkość skierowaną na zewnątrz.
        if (Fill < 0f)
        {
            Fill = 0f;
            if (FillV < 0f)
            {
                FillV = 0f;
            }
        }
        else if (Fill > 1f)
        {
            Fill = 1f;
            if (FillV > 0f)
            {
                FillV = 0f;
            }
        }
        if (Held < 0f)
        {
            Held = 0f;
            if (HeldV < 0f)
            {
                HeldV = 0f;
            }
        }
        else if (Held > 1f)
        {
            Held = 1f;
            if (HeldV > 0f)
            {
                HeldV = 0f;
            }
        }
        // Chlupot od prędkości powierzchni; bez ruchu wygasa wykładniczo.
        float speed = Math.Abs(FillV) + Math.Abs(HeldV) * 0.5f;
        // Slosh jumps at once to 2.2 × surface speed, capped at 1, but falls only by e^(−1.5·dt).
        // A quick drop therefore leaves a slowly fading slosh, and the held level's speed counts
        // half.
        float decayed = Slosh * (float)Math.Exp(-dt * 1.5f);
        Slosh = Math.Max(decayed, Math.Min(2.2f * speed, 1f));
        // Med eases toward 1 or 0 at rate 3/s, reaching about 0.38 after ten 16 ms steps. The snap
        // below 5e-4 brings it to exactly 0 when meditation ends, but nothing snaps it to 1 while
        // rising.
        Med += ((med ? 1f : 0f) - Med) * (1f - (float)Math.Exp(-dt * 3f));
        if (Med < 5e-4f && !med)
        {
            Med = 0f;
        }
        float maxStep = dt * 3.5f;
        // Vis moves linearly toward the target by at most 3.5 per second and never overshoots: ten
        // 16 ms steps from 0 give 0.56.
        Vis = Vis < visTarget
            ? Math.Min(visTarget, Vis + maxStep)
            : Math.Max(visTarget, Vis - maxStep);
        // Impuls tylko przy wzroście przepływu o co najmniej 5% nad poprzedni:
        // pierwszy pomiar nie jest pulsem.
        if (_lastTotal >= 0f && total > _lastTotal * 1.05f + 0.01f)
        {
            // Example: flow going from 1 to 2 exceeds 1 × 1.05 + 0.01 = 1.06 and sets Pulse to 1.
            // Because of the +0.01, a total near 0 must rise by more than 0.01 to pulse.
            Pulse = 1f;
        }
        // _lastTotal is updated every step, so a slow rise that stays within 5 % per step never
        // pulses.
        _lastTotal = total;
        // The decay already runs in the step that set the pulse, so Pulse starts near 0.973 at 16
        // ms. It drops under 0.002 and snaps to 0 after about 3.7 s.
        Pulse *= (float)Math.Exp(-dt * 1.7f);
        if (Pulse < 2e-3f)
        {
            Pulse = 0f;
        }
        // Pływanie, pierścień, oddech, przesunięcie tła (oddech i pierścień przyspieszają w medytacji).
        P1 = Wrap(P1 + dt * 2.1f);
        P2 = Wrap(P2 + dt * 1.45f);
        Breath = Wrap(Breath + dt * (1.9f + 0.9f * Med));
        Ring += dt * (0.105f + 0.17f * Med);
        if (Ring >= TwoPi)
        {
            Ring -= TwoPi;
        }
        Shift += dt * 9f;
        if (Shift >= 4096f)
        {
            Shift -= 4096f;
        }
        // Sparks runs last, so spawning sees this step's Fill and Vis.
        Sparks(dt, total, med);
    }


    void Sparks(float dt, float total, bool med)
    {
        // Ages and moves the survivors while packing them toward index 0 in their old order. w is
        // the next write slot, and a spark with no life left is simply not copied.
        int w = 0;
        for (int i = 0; i < Alive; i++)
        {
            float life = Sl[i] - dt * Sv[i];
            if (life <= 0f)
            {
                continue;
            }
            // Rise speed grows as the spark ages (1 − life) and with its Sz value; sideways sway
            // follows a sine shifted by its own Sp phase.
            float ny = Sy[i] + dt * (0.22f + 0.3f * (1f - life)) * (0.6f + Sz[i] * 0.25f);
            float nx = Sx[i] + dt * 0.12f * (float)Math.Sin(Sp[i] + (1f - life) * 7f);
            // Past radius √0.74 ≈ 0.86 in these coordinates, remaining life is cut to 0.18, so the
            // spark fades out soon instead of vanishing at once.
            if (nx * nx + ny * ny > 0.74f)
            {
                life = Math.Min(life, 0.18f); // wchłonięta przy wypływie
            }
            Sx[w] = nx;
            Sy[w] = ny;
            Sl[w] = life;
            Sz[w] = Sz[i];
            Sg[w] = Sg[i];
            Sv[w] = Sv[i];
            Sp[w] = Sp[i];
            w++;
        }
        Alive = w;

        float fill = Fill, vis = Vis;
        // With too little liquid or a faint orb nothing spawns, and the fractional backlog is
        // dropped, so sparks do not burst out when conditions return.
        if (fill < 0.14f || vis < 0.2f)
        {
            _emit = 0f;
            return;
        }
        // The per-second spawn rate is 16 × Intensity(total), plus 6 in meditation. Flow 12 gives
        // 16/s, about one spark per four 16 ms steps; flow 1.5 gives none outside meditation.
        float rate = (MagiaFlowOrbRules.Intensity(total) * 16f + (med ? 6f : 0f)) * dt;
        _emit += rate;
        while (_emit >= 1f)
        {
            _emit -= 1f;
            if (Alive >= MaxSparks)
            {
                // At capacity the backlog is discarded rather than queued for later.
                _emit = 0f;
                break;
            }
            int i = Alive++;
            // x spans −0.55 to 0.55, and y is drawn between −0.8 and just under the liquid
            // surface.
            float x = (Rnd() - 0.5f) * 1.1f;
            // Maps fill to a surface height in −1…1 and starts 0.08 below it. Fill 1 gives ytop
            // 0.84; fill 0.14 gives −0.751, which the floor raises to −0.75.
            float top = fill * 0.925f + 0.035f;
            float ytop = top * 2f - 1f - 0.08f;
            const float ybot = -0.8f;
            if (ytop < ybot + 0.05f)
            {
                ytop = ybot + 0.05f;
            }
            float y = ybot + Rnd() * (ytop - ybot);
            // Candidates beyond radius √0.62 ≈ 0.79 are dropped. The unit already taken from _emit
            // stays spent, so fewer sparks appear than the rate suggests.
            if (x * x + y * y > 0.62f)
            {
                Alive--;
                continue;
            }
            Sx[i] = x;
            Sy[i] = y;
            Sl[i] = 1f;
            Sv[i] = 0.55f + Rnd() * 0.5f;
            Sz[i] = 1.1f + Rnd() * 1.6f;
            Sp[i] = Rnd() * TwoPi;
            // Sg becomes 1 with probability 0.7 in meditation and 0.14 otherwise, and 0 in all
            // other cases.
            Sg[i] = Rnd() < (med ? 0.7f : 0.14f) ? 1f : 0f;
        }
    }


    // -- Samotest FlowOrbState: fizyka, NaN/skoki, medytacja, impuls, iskry (<= 28). --
    internal static bool SelfTest(out string detail)
    {
        // Each block drives a fresh or continued state with 16 ms steps and returns false with a
        // label and the measured value at the first unmet expectation.
        detail = "";
        // Start od zera: monotonny wzrost, małe przeregulowanie, uspokaja się przy celu.
        var s = new FlowOrbState();
        float peak = 0f;
        bool mono = true;
        float last = 0f;
        for (int i = 0; i < 400; i++)
        {
            s.Step(0.016f, 0.8f, 0f, 1f, false, 1f);
            peak = Math.Max(peak, s.Fill);
            if (i < 20 && s.Fill < last - 1e-6f) { mono = false; }
            last = s.Fill;
        }
        if (!mono) { detail = "start nie jest monotoniczny"; return false; }
        if (peak < 0.8f || peak > 0.88000005f) { detail = "przeregulowanie " + peak; return false; }
        if (Math.Abs(s.Fill - 0.8f) > 0.003f || Math.Abs(s.FillV) > 0.01f)
        {
            detail = "nie uspokoiło się " + s.Fill; return false;
        }
        // Po ~0,3 s wypełnienie już rośnie, ale jeszcze nie osiąga celu.
        var q = new FlowOrbState();
        // Nineteen 16 ms steps is about 0.3 s.
        for (int i = 0; i < 19; i++)
        {
            q.Step(0.016f, 0.8f, 0f, 1f, false, 1f);
        }
        if (q.Fill <= 0.15f || q.Fill >= 0.75f)
        {
            detail = "narastanie po 0,3 s " + q.Fill; return false;
        }
        // Szybki spadek celu wywołuje chlupot, potem stan dochodzi do celu.
        for (int i = 0; i < 6; i++)
        {
            s.Step(0.016f, 0.3f, Zeta, 1f, false, 1f);
        }
        if (s.Slosh <= 0.1f || s.Fill >= 0.8f || s.Held <= 0.01f)
        {
            detail = "chlupot przy spadku " + s.Slosh + " " + s.Fill + " " + s.Held;
            return false;
        }
        for (int i = 0; i < 600; i++)
        {
            s.Step(0.016f, 0.3f, Zeta, 1f, false, 1f);
        }
        if (Math.Abs(s.Fill - 0.3f) > 0.003f || Math.Abs(s.Held - Zeta) > 0.003f || s.Slosh > 0.02f)
        {
            detail = "spadek nie uspokojony " + s.Fill + " " + s.Held + " " + s.Slosh;
            return false;
        }


        // NaN i skoki nie wyprowadzają stanu poza [0;1].
        var z = new FlowOrbState();
        // One state takes, in turn, NaN everywhere, then negative dt with out-of-range targets and
        // infinite flow, then a 1000 s dt.
        z.Step(float.NaN, float.NaN, float.NaN, float.NaN, true, float.NaN);
        z.Step(-5f, 9f, -9f, float.PositiveInfinity, false, 7f);
        z.Step(1000f, 0.5f, 0.5f, 1e9f, true, 1f);
        if (float.IsNaN(z.Fill) || float.IsNaN(z.Held) || float.IsNaN(z.Med)
            || float.IsNaN(z.Vis) || z.Fill < 0f || z.Fill > 1f || z.Held < 0f ||
            z.Held > 1f || z.Alive > MaxSparks)
        {
            detail = "NaN/zakres " + z.Fill + " " + z.Held;
            return false;
        }
        // Medytacja wchodzi powoli i gaśnie powoli.
        var m = new FlowOrbState();
        for (int i = 0; i < 10; i++)
        {
            m.Step(0.016f, 1f, 0f, 2f, true, 1f);
        }
        if (m.Med <= 0.05f || m.Med >= 0.6f) { detail = "medytacja nie wchodzi płynnie " + m.Med; return false; }
        for (int i = 0; i < 200; i++)
        {
            m.Step(0.016f, 1f, 0f, 2f, true, 1f);
        }
        if (m.Med < 0.97f) { detail = "medytacja nie dochodzi do 1 " + m.Med; return false; }
        for (int i = 0; i < 400; i++)
        {
            m.Step(0.016f, 1f, 0f, 2f, false, 1f);
        }
        // The exact-zero check relies on the snap below 5e-4 in Step.
        if (m.Med != 0f) { detail = "medytacja nie gaśnie " + m.Med; return false; }
        // Impuls: tylko przy wzroście przepływu, gaśnie do zera.
        var p = new FlowOrbState();
        p.Step(0.016f, 1f, 0f, 1f, false, 1f);
        if (p.Pulse != 0f) { detail = "impuls od pierwszej próbki"; return false; }

        p.Step(0.016f, 1f, 0f, 2f, false, 1f);
        if (p.Pulse < 0.9f) { detail = "brak impulsu przy ×2 " + p.Pulse; return false; }
        for (int i = 0; i < 300; i++)
        {
            p.Step(0.016f, 1f, 0f, 2f, false, 1f);
        }
        if (p.Pulse != 0f) { detail = "impuls nie gaśnie"; return false; }
        // Widoczność: kula pojawia się płynnie i nie przekracza celu.
        var v = new FlowOrbState();
        for (int i = 0; i < 10; i++)
        {
            v.Step(0.016f, 1f, 0f, 1f, false, 1f);
        }
        if (v.Vis <= 0.4f || v.Vis >= Zeta)
        {
            detail = "widoczność " + v.Vis; return false;
        }
        // Iskry: mały przepływ bez iskier, duży — kilka, najwyżej MaxSparks.
        var lo = new FlowOrbState();
        // Flow 1.5 is below SparkStart, so Intensity is 0 and, without meditation, nothing should
        // spawn.
        for (int i = 0; i < 400; i++)
        {
            lo.Step(0.016f, 1f, 0f, 1.5f, false, 1f);
        }
        if (lo.Alive != 0) { detail = "iskry przy małym przepływie " + lo.Alive; return false; }

        var hi = new FlowOrbState();
        int maxAlive = 0;
        for (int i = 0; i < 1000; i++)
        {
            hi.Step(0.016f, 1f, 0f, 12f, false, 1f);
            if (hi.Alive > maxAlive)
            {
                maxAlive = hi.Alive;
            }
        }
        if (maxAlive < 6 || maxAlive > MaxSparks)
        {
            detail = "iskry przy dużym przepływie " + maxAlive; return false;
        }
        for (int i = 0; i < hi.Alive; i++)
        {
            if (hi.Sl[i] <= 0f || hi.Sl[i] > 1f || hi.Sx[i] * hi.Sx[i] + hi.Sy[i] * hi.Sy[i] > 1f)
            {
                detail = "iskra poza kulą/życiem"; return false;
            }
        }
        // Medytacja: kilka złotych iskier, znikają z wodą.
        var g = new FlowOrbState();
        for (int i = 0; i < 600; i++)
        {
            g.Step(0.016f, 1f, 0f, 1f, true, 1f);
        }
        if (g.Alive <= 0) { detail = "medytacja bez złotych iskier"; return false; }
        for (int i = 0; i < 300; i++)
        {
            // Target fill 0 drains the orb below 0.14, which stops spawning, and the remaining
            // sparks run out of life.
            g.Step(0.016f, 0f, 0f, 12f, false, 1f);
        }
        if (g.Alive != 0) { detail = "iskry nie gasną bez płynu " + g.Alive; return false; }
        return true;
    }
}

/// <summary>
/// Remembers the quantised state and time of the last compose. Due reads the state as it stands, so
/// it belongs after Step; Composes counts how often Due returned true.
/// </summary>
internal sealed class FlowOrbComposeGate
{
    internal const float AnimInterval = 0.05f;
    internal int Composes;
    int _fill, _held, _spend, _med, _slosh;
    bool _liquid, _any;
    float _at;

    /// <summary>
    /// Rounds v·steps to the nearest integer, with NaN giving 0. With 640 steps, a fill change
    /// under about 1/1280 does not count.
    /// </summary>
    internal static int Q(float v, float steps) =>
        float.IsNaN(v) ? 0 : (int)Math.Round(v * steps);


    internal bool Due(FlowOrbState st, float now, float fastInterval)
    {
        // Fill is quantised far more finely than slosh, so a fill change of 1/640 counts while
        // slosh must move by about 1/64.
        int qf = Q(st.Fill, 640f);
        int qh = Q(st.Held, 256f);
        int qs = Q(st.Spend, 256f);
        int qm = Q(st.Med, 128f);
        int qsl = Q(st.Slosh, 64f);
        bool liquid = st.Fill > 0.003f;
        // Zmiana stanu składa się co fastInterval; spokojna ciecz najwyżej co AnimInterval.
        bool changed = !_any || qf != _fill || qh != _held || qs != _spend || qm != _med
            || qsl != _slosh || liquid != _liquid;
        // This is time since the last compose, not the simulation step.
        float dt = now - _at;
        // Due is true on the first call, when the clock went backwards, when the quantised state
        // changed and fastInterval has passed, or when nothing changed but there is liquid and
        // max(AnimInterval, fastInterval) has passed. An empty unchanged orb is never recomposed.
        bool due = !_any || dt < 0f
            || (changed ? dt >= fastInterval
                        : liquid && dt >= Math.Max(AnimInterval, fastInterval));
        // When not due, the stored snapshot stays, so a change seen too early is still detected on
        // a later call.
        if (! due) { return false; }
        _any = true; _fill = qf; _held = qh; _spend = qs; _med = qm; _slosh = qsl;
        _liquid = liquid; _at = now; Composes++;
        return true;
    }


    // -- Samotest FlowOrbComposeGate: brak kompozycji bez zmian, ciecz jak animacja.
    internal static bool SelfTest(out string detail)
    {
        detail = "";
        // Krok symulacji 60 Hz, szybki interwał kompozycji ~30 Hz.
        const float dt = 1f / 60f;
        // With 1/60 s steps, 0.0333 s is reached every second frame, about 30 composes per second
        // while the state keeps changing.
        const float fast = 0.0333f;
        // Bez cieczy i bez zmiany → ani jednej kompozycji po pierwszej.
        var st = new FlowOrbState();
        for (int i = 0; i < 600; i++)
        {
            st.Step(dt, 0f, 0.5f, 1f, false, 1f);
        }
        var gate = new FlowOrbComposeGate();
        float now = 0f;
        for (int i = 0; i < 600; i++)
        {
            st.Step(dt, 0f, 0.5f, 1f, false, 1f);
            gate.Due(st, now, fast);
            now += dt;
        }
        if (gate.Composes != 1)
        {
            detail = "bez cieczy i bez zmiany złożono " + gate.Composes + " razy (ma być 1)"; return false;
        }


        // Spokojna ciecz składa się co AnimInterval: w 10 s między 130 a 201 razy.
        var liq = new FlowOrbState();
        for (int i = 0; i < 600; i++)
        {
            liq.Step(dt, 0.6f, 0.2f, 1f, false, 1f);
        }
        var g2 = new FlowOrbComposeGate();
        now = 0f;
        for (int i = 0; i < 600; i++)
        {
            liq.Step(dt, 0.6f, 0.2f, 1f, false, 1f);
            g2.Due(liq, now, fast);
            now += dt;
        }

        // Unchanged liquid composes once 0.05 s has passed, every third or fourth 1/60 s frame
        // depending on float rounding; the bounds allow for that spread.
        int ceil = 201;
        int floor = 130;
        if (g2.Composes > ceil || g2.Composes < floor)
        {
            detail = "ciecz bez zmiany: " + g2.Composes + " klatek w 10 s (ma być " + floor + "–" + ceil + ")";
            return false;
        }


        // Napełnianie składa się około 30 razy na sekundę.
        var up = new FlowOrbState();
        for (int i = 0; i < 600; i++)
        {
            up.Step(dt, 0.1f, 0f, 1f, false, 1f);
        }
        var g3 = new FlowOrbComposeGate();
        now = 0f;
        g3.Due(up, now, fast);
        int before = g3.Composes;

        for (int i = 0; i < 60; i++)
        {
            now += dt;
            up.Step(dt, 0.9f, 0f, 1f, false, 1f);
            g3.Due(up, now, fast);
        }
        // 25 of the 30 possible per second leaves room for frames where the quantised fill happens
        // not to change.
        if (g3.Composes - before < 25)
        {
            detail = "napełnianie: " + (g3.Composes - before) + " klatek w 1 s (ma być ok. 30)";
            return false;
        }


        // NaN w kroku nie blokuje pierwszej kompozycji.
        var n = new FlowOrbState();
        n.Step(float.NaN, float.NaN, float.NaN, float.NaN, false, 1f);
        var g_ = new FlowOrbComposeGate();
        // Step sanitises the NaN dt and targets, and the gate's first call is always due.
        if (!g_.Due(n, 0f, fast))
        {
            detail = "pierwsza klatka";
            return false;
        }
        return true;
    }
}

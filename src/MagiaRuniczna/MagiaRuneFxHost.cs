/*
 * Spawns rune-specific particle effects around a rune's object while its Host component exists,
 * and a farewell effect for some runes when it is destroyed. Update ticks every 0.1 s, skips work
 * when effects are off or MagiaRuneFx.Near rejects the position, and otherwise calls Step, which
 * branches on Id and Variant. Branches share the _slow and _slower timers through Every, _first
 * and _born for one-time effects, and _lastPos for movement trails. Chars fills the static s_tmp
 * list, which the caller reads straight after. Id, Radius, Variant and Host are set from outside
 * after the component is added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    internal sealed class MagiaRuneFxHost : MonoBehaviour
    {
        /// <summary>
        /// Selects the branch in Step and in OnDestroy; an id with no case draws nothing.
        /// </summary>
        internal MagiaRuneId Id;
        /// <summary>
        /// Read through R on every tick, so the effect follows a radius that changes while the rune
        /// lives; a null delegate or one that throws gives 3.
        /// </summary>
        internal Func<float> Radius;        // live radius
        /// <summary>
        /// Selects alternate looks for Light, Thurisaz, Uruz and Raidho, and Algiz's colour; Kenaz
        /// draws only when this is 0.
        /// </summary>
        internal int Variant;
        /// <summary>
        /// Once Unity reports this as null, the next tick destroys this component, which also runs
        /// OnDestroy.
        /// </summary>
        internal Component Host;            // the CSE or zone while alive
        /// <summary>
        /// _next throttles Update; _slow and _slower are per-branch timers for Every, and both
        /// start at 0, so their first check fires at once.
        /// </summary>
        private float _next, _slow, _slower;
        /// <summary>
        /// Spawn time; it limits one-time blooms to the first 2 s, the Ehwaz thread to 3 s, and
        /// suppresses farewell effects for objects that lived under 0.5 s.
        /// </summary>
        private float _born;
        /// <summary>
        /// Position at the previous tick; trails draw from here to the current position.
        /// </summary>
        private Vector3 _lastPos;
        /// <summary>
        /// NaN until Kenaz reads a value, and any comparison with NaN is false, so the first
        /// reading can never trigger a billow.
        /// </summary>
        private float _lastVal = float.NaN;
        /// <summary>
        /// Cleared only after a tick that reaches Step, so "first" means the first tick spent near
        /// enough to draw, not the first frame.
        /// </summary>
        private bool _first = true;
        /// <summary>
        /// Tiwaz members already counted as inside; HashSet.Add returning true marks a new entry.
        /// </summary>
        private readonly HashSet<Character> _inside = new HashSet<Character>();
        /// <summary>
        /// Berkano's last-seen health per character, compared on the next tick to spot healing.
        /// </summary>
        private readonly Dictionary<Character, float> _hp = new Dictionary<Character, float>();
        /// <summary>
        /// Fehu's cached smelters, refreshed only every 5 s and reused by the faster stream timer
        /// in between.
        /// </summary>
        private readonly List<Smelter> _smelters = new List<Smelter>();
        /// <summary>
        /// Recording the start position means the first Light or Raidho trail does not streak in
        /// from the world origin.
        /// </summary>
        private void Awake() { _born = Time.time; _lastPos = transform.position; }
        // Live radius, clamped.
        private float R { get { try { return Radius != null ? Mathf.Clamp(Radius(), 0.5f, 60f) : 3f; } catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.R", e); return 3f; } } }

        /// <summary>
        /// Random unit vector in the horizontal plane; an angle of 0 gives (1, 0, 0).
        /// </summary>
        private static Vector3 Rnd2() { float a = UnityEngine.Random.value * 3.1415926f * 2f; return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)); }
        private Color C(float a = 1f) { return MagiaRuneFx.Col(Id, a); }

        /// <summary>
        /// The throttle comes before the Host check, so a lost host is noticed within about 0.1 s.
        /// The catch means a failing branch does not stop later ticks.
        /// </summary>
        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 0.1f;                   // never bursts every frame
            // Destroy(this) removes only this component, not the GameObject it sits on.
            if (Host == null) { Destroy(this); return; }
            if (!MagiaRuneFx.On) return;
            Vector3 pos = transform.position;
            // _lastPos is still updated while the object is far away, so that coming back into
            // range does not draw a long smear.
            if (!MagiaRuneFx.Near(pos, 70f)) { _lastPos = pos; return; }
            try { Step(pos); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.Step", e); }
            // Reached even when Step threw, so one-time effects are not retried.
            _first = false;
            _lastPos = pos;
        }

        /// <summary>
        /// Returns true at most once per period and re-arms the timer. For example, a 2.6 s period
        /// first firing at time 10 is next true on the first 0.1 s tick at or after 12.6.
        /// </summary>
        private bool Every(ref float timer, float sec) { if (Time.time < timer) return false; timer = Time.time + sec; return true; }

        // Cap the per-Update enumeration at 12 hits so a big zone doesn't
        // allocate a Collider[] (and re-scan the layer) every rune tick.
        private static readonly List<Character> s_tmp = new List<Character>();
        /// <summary>
        /// Takes the first 12 living matches in the order GetAllCharacters returns, not the nearest
        /// 12. Hostile mode uses MagiaRuneFx.Hostile; the other mode takes players and tamed
        /// creatures.
        /// </summary>
        private void Chars(Vector3 center, float r, bool hostile)
        {
            // s_tmp is static and shared by every host, so callers must finish reading it before
            // the next Chars call.
            s_tmp.Clear();
            // Squared horizontal distance avoids a square root; height is ignored by zeroing d.y.
            float r2 = r * r;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count && s_tmp.Count < 12; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) continue;
                Vector3 d = c.transform.position - center; d.y = 0f;
                if (d.sqrMagnitude > r2) continue;
                if (hostile ? MagiaRuneFx.Hostile(c) : (c.IsPlayer() || c.IsTamed())) s_tmp.Add(c);
            }
        }

        // --- FX tickers ---
        private void Step(Vector3 pos)
        {
            // Read once so every branch in this tick uses the same radius.
            float r = R;
            switch (Id)
            {
                case MagiaRuneId.Light:
                    if (Variant == 1)
                    {
                        // Draws a trail only when the object moved more than 0.02 units (0.0004
                        // squared) since the last tick.
                        if ((pos - _lastPos).sqrMagnitude > 0.0004f) MagiaRuneFx.Smear(_lastPos, pos, C(0.6f), 6f, 0.9f, 0.14f);
                    }
                    else if (Every(ref _slow, 2.6f))
                    {
                        // A column of drips stepping 0.12 further down each, with lifetimes
                        // growing by 0.03 per drip.
                        int n = MagiaRuneFx.N(7);
                        for (int i = 0; i < n; i++) MagiaRuneFx.Glow(pos + Vector3.down * (0.1f + i * 0.12f), Vector3.down * 2.2f, 0.12f, 0.55f + i * 0.03f, C(0.55f));
                    }
                    break;
                case MagiaRuneId.Wunjo:
                    if (Every(ref _slow, 1.1f))
                    {
                        List<Character> all = Character.GetAllCharacters();
                        // Takes at most 3 untamed deer or boars, matched case-sensitively by
                        // object name, lying horizontally between r + 0.5 and r + 28 from the
                        // centre.
                        int spent = 0; float far = r + 28f;
                        for (int i = 0; i < all.Count && spent < 3; i++)
                        {
                            Character a = all[i]; if (a == null || a.IsDead() || a.IsTamed()) continue;
                            string an = a.name;
                            if (an.IndexOf("Deer", StringComparison.Ordinal) < 0 && an.IndexOf("Boar", StringComparison.Ordinal) < 0) continue;
                            Vector3 d = a.transform.position - pos; d.y = 0f;
                            float dm = d.magnitude;
                            // The lower bound also keeps dm at least 1 (r is clamped to at least
                            // 0.5), so d / dm is defined.
                            if (dm > far || dm < r + 0.5f) continue;
                            // Starts on the circle's edge facing the animal, 0.3 up, and streams
                            // to the animal's centre point.
                            MagiaRuneFx.Stream(pos + d / dm * r + Vector3.up * 0.3f, a.GetCenterPoint(), C(0.5f), 5, 5f, 0.13f);
                            spent++;
                        }
                    }
                    break;
                case MagiaRuneId.Shelter:
                    if (Every(ref _slow, 0.3f))
                    {
                        // Chars gathers by horizontal distance r + 1; the 3D test below then keeps
                        // only hostiles within 0.9 of the shell surface.
                        Chars(pos, r + 1f, true);
                        for (int i = 0; i < s_tmp.Count; i++)
                        {
                            Vector3 d = s_tmp[i].GetCenterPoint() - pos;
                            float dm = d.magnitude; if (dm < r - 0.9f || dm > r + 0.9f || dm < 0.1f) continue;
                            // at is where the line to the hostile crosses the sphere.
                            Vector3 dn = d / dm; Vector3 at = pos + dn * r;
                            // u and v span the plane tangent to the sphere at at, so the sparks
                            // spread as a 0.9 disc on the shell.
                            Vector3 u = Vector3.Cross(dn, Vector3.up).normalized; Vector3 v = Vector3.Cross(dn, u);
                            int n = MagiaRuneFx.N(14);
                            for (int k = 0; k < n; k++)
                            {
                                Vector2 p = UnityEngine.Random.insideUnitCircle * 0.9f;
                                MagiaRuneFx.Glow(at + u * p.x + v * p.y, (u * p.x + v * p.y) * 0.8f, 0.16f, 0.45f, C(0.6f));
                            }
                        }
                    }
                    // Rain runs on every tick, unlike the hostile sparks, which run every 0.3 s.
                    bool wet0 = false; try { wet0 = EnvMan.IsWet(); } catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.Wet", e); }
                    if (wet0)
                    {
                        int n = MagiaRuneFx.N(4);
                        for (int i = 0; i < n; i++)
                        {
                            Vector3 off = UnityEngine.Random.onUnitSphere;
                            // Folds the point into the upper hemisphere with y at least 0.1 before
                            // renormalising; y = -0.5 becomes 0.55.
                            off.y = Mathf.Abs(off.y) * 0.9f + 0.1f; off.Normalize();
                            // Removes the part of straight-down that points along the radius, so
                            // drops slide along the shell instead of falling through it.
                            Vector3 down0 = (Vector3.down - off * Vector3.Dot(Vector3.down, off)).normalized;
                            MagiaRuneFx.Glow(pos + off * r, down0 * 2.2f, 0.07f, 0.7f, new Color(0.8f, 0.88f, 1f, 0.45f));
                        }
                    }
                    break;
                case MagiaRuneId.Berkano:
                    // Polled once so all characters share the 0.7 s stream gate, while health is
                    // sampled every 0.1 s tick so heals show promptly.
                    bool poll = Every(ref _slow, 0.7f);
                    Chars(pos, r, false);
                    for (int i = 0; i < s_tmp.Count; i++)
                    {
                        Character c = s_tmp[i];
                        float hp = c.GetHealth();
                        float seen;
                        // Bursts when health rose more than 0.4 since the last sample; 50 to 51
                        // bursts, 50 to 50.3 does not.
                        if (_hp.TryGetValue(c, out seen) && hp > seen + 0.4f) MagiaRuneFx.Burst(c.GetCenterPoint(), C(0.7f), 7, 0.9f, 0.5f, 0.12f, 0);
                        _hp[c] = hp;
                        // Characters more than 0.5 below maximum health get a stream from a random
                        // ground point inside the circle.
                        if (poll && hp < c.GetMaxHealth() - 0.5f)
                            MagiaRuneFx.Stream(MagiaRuneFx.OnGround(pos + Rnd2() * r * UnityEngine.Random.value) + Vector3.up * 0.1f, c.GetCenterPoint(), C(0.6f), 3, 3.5f, 0.1f);
                    }
                    // Clearing past 24 entries bounds the memory of characters who left; the cost
                    // is one missed heal burst per character after a clear.
                    if (_hp.Count > 24) _hp.Clear();
                    break;
                case MagiaRuneId.Kenaz:
                    if (Variant != 0) break;
                    Vector3 fg = MagiaRuneFx.OnGround(pos);
                    int crack = MagiaRuneFx.N(3);
                    // Sparks sit on the ring edge, within 0.25 either side.
                    for (int i = 0; i < crack; i++)
                        MagiaRuneFx.Glow(fg + Rnd2() * (r + UnityEngine.Random.Range(-0.25f, 0.25f)) + Vector3.up * 0.1f,
                            Vector3.up * UnityEngine.Random.Range(1.2f, 2.6f) + UnityEngine.Random.insideUnitSphere * 0.4f, 0.07f, UnityEngine.Random.Range(0.6f, 1.2f), C(0.8f));
                    // One bright billow when more eitr is poured in
                    float v0 = float.NaN;
                    // Only a FireZone host supplies PouredEitr; any other host leaves NaN.
                    try { if (Host is RuneOfKenaz.FireZone f) v0 = f.PouredEitr; } catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.Kenaz", e); }
                    // A rise of more than 0.5 since the last tick (3.0 to 3.8) triggers a billow,
                    // at most once per 0.5 s.
                    if (!float.IsNaN(v0) && !float.IsNaN(_lastVal) && v0 > _lastVal + 0.5f && Every(ref _slower, 0.5f))
                        for (int i = 0; i < MagiaRuneFx.N(36); i++)
                            MagiaRuneFx.Glow(fg + Rnd2() * r * UnityEngine.Random.Range(0.2f, 1f) + Vector3.up * 0.1f, Vector3.up * UnityEngine.Random.Range(2.5f, 5f), 0.22f, 0.5f, C(0.8f));
                    // Storing NaN as well resets the baseline, so the next real value cannot
                    // trigger a billow.
                    _lastVal = v0;
                    break;
                case MagiaRuneId.Tiwaz:
                    Chars(pos, r, true);
                    for (int i = 0; i < s_tmp.Count; i++)
                    {
                        Character c = s_tmp[i];
                        // Because _first is true on the first tick, hostiles already inside at
                        // spawn join the set silently.
                        if (_inside.Add(c) && !_first)          // entry, not the first tick
                        {
                            Vector3 o = c.transform.position + Vector3.up * 0.08f;
                            MagiaRuneFx.Ring(o, 1.1f, C(0.85f), 26, -1.6f, 0.6f, 0.16f, false);
                            MagiaRuneFx.Ring(o, 0.45f, C(0.85f), 12, 0f, 0.8f, 0.14f, false);
                            for (int p = MagiaRuneFx.N(12), k = 0; k < p; k++)
                                MagiaRuneFx.Dust(c.GetCenterPoint() + UnityEngine.Random.insideUnitSphere * 0.6f + Vector3.up * 0.6f,
                                    Vector3.down * UnityEngine.Random.Range(1.5f, 3f), 0.3f, 0.7f, new Color(0.45f, 0.42f, 0.38f, 0.4f));
                        }
                    }
                    // Members leave the set only past r + 0.5, checked every 1 s; they must clear
                    // that margin before a return counts as a new entry.
                    if (Every(ref _slow, 1f)) _inside.RemoveWhere(c => c == null || c.IsDead() || Flat(c.transform.position - pos) > r + 0.5f);
                    break;
                case MagiaRuneId.Jeran:
                    // One ring plus ground glows at random points in the circle, every 6 s.
                    if (Every(ref _slow, 6f))
                    {
                        MagiaRuneFx.Ring(MagiaRuneFx.OnGround(pos) + Vector3.up * 0.12f, 0.3f, C(0.6f), 48, r / 1.6f, 1.6f, 0.18f, false);
                        for (int i = MagiaRuneFx.N(10), k = 0; k < i; k++) MagiaRuneFx.Glow(MagiaRuneFx.OnGround(pos + Rnd2() * r * UnityEngine.Random.value) + Vector3.up * 0.1f,
                            Vector3.up * UnityEngine.Random.Range(0.5f, 1.1f), 0.1f, UnityEngine.Random.Range(1f, 1.8f), C(0.6f));
                    }
                    break;
                case MagiaRuneId.Dagaz:
                    Vector3 dg = MagiaRuneFx.OnGround(pos);
                    int puffs = MagiaRuneFx.N(2);
                    for (int i = 0; i < puffs; i++)
                    {
                        Vector3 d = Rnd2();
                        // Puffs start on the circle edge at heights 0.2 to 2.2 and drift outward.
                        MagiaRuneFx.Dust(dg + d * r + Vector3.up * UnityEngine.Random.Range(0.2f, 2.2f), d * UnityEngine.Random.Range(0.9f, 1.6f), UnityEngine.Random.Range(0.6f, 1.1f), 1.5f, new Color(0.9f, 0.92f, 0.95f, 0.14f));
                    }
                    break;
                case MagiaRuneId.Laguz:
                    // Falls back to a water height of 30 when ZoneSystem has no instance.
                    float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                    List<IMonoUpdater> ships = Ship.Instances;
                    for (int i = 0; i < ships.Count; i++)
                    {
                        Ship s = ships[i] as Ship;
                        // Entries that are not Ships, or lie more than r + 2 away horizontally,
                        // are skipped.
                        if (s == null || Flat(s.transform.position - pos) > r + 2f) continue;
                        float sp = 0f; try { sp = s.GetSpeed(); } catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.Ship", e); }
                        if (Mathf.Abs(sp) < 1f) continue;
                        // The wake sits 3.2 behind the ship's origin, pinned just above the water
                        // level.
                        Vector3 at = s.transform.position - s.transform.forward * 3.2f; at.y = water + 0.05f;
                        int splash = MagiaRuneFx.N(3);
                        for (int k = 0; k < splash; k++)
                            MagiaRuneFx.Dust(at + s.transform.right * UnityEngine.Random.Range(-0.9f, 0.9f),
                                -s.transform.forward * 0.6f + Vector3.up * 0.25f, UnityEngine.Random.Range(0.35f, 0.7f), 1.6f, new Color(0.95f, 0.98f, 1f, 0.35f));
                    }
                    bool wet = false; try { wet = EnvMan.IsWet(); } catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.Wet2", e); }
                    // Rain glows only when the rune is more than 1.5 above the water.
                    if (wet && pos.y > water + 1.5f)
                        for (int i = MagiaRuneFx.N(3), k = 0; k < i; k++) MagiaRuneFx.Glow(pos + Rnd2() * r * UnityEngine.Random.value + Vector3.up * UnityEngine.Random.Range(0.2f, 0.6f),
                            Rnd2() * 1.4f + Vector3.down * 0.8f, 0.06f, 0.8f, new Color(0.8f, 0.9f, 1f, 0.45f));
                    break;
                case MagiaRuneId.Fehu:
                    if (Every(ref _slower, 5f))
                    {
                        _smelters.Clear();                       // OverlapSphere is an alloc, so slow it right down
                        Collider[] cs = Physics.OverlapSphere(pos, r + 1f);
                        // Up to 6 distinct smelters; GetComponentInParent, plus the Contains
                        // check, stops one smelter with several colliders being added twice.
                        for (int i = 0; i < cs.Length && _smelters.Count < 6; i++)
                        {
                            Smelter s = cs[i] != null ? cs[i].GetComponentInParent<Smelter>() : null;
                            if (s != null && !_smelters.Contains(s)) _smelters.Add(s);
                        }
                    }
                    // Streams draw only while astral sight is on; destroyed smelters left in the
                    // cache are skipped by the null check.
                    if (MagiaAstralSight.On && Every(ref _slow, 0.9f))
                        for (int i = 0; i < _smelters.Count; i++) if (_smelters[i] != null)
                                MagiaRuneFx.Stream(pos + Vector3.up * 0.4f, _smelters[i].transform.position + Vector3.up * 1.1f, C(0.6f), 4, 3.5f, 0.11f);
                    break;
                case MagiaRuneId.Gebo:
                    bool giver = false;
                    try { if (Host is RuneOfGebo.GeboZone g) giver = g.IsGiver; } catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.Gebo", e); }
                    Vector3 hand = pos + Vector3.up * 0.3f;
                    int born = MagiaRuneFx.N(2);
                    for (int i = 0; i < born; i++)
                    {
                        Vector3 d = Rnd2();
                        float outSpeed = 1.6f;
                        // Lifetime equals travel time between 0.3 and r at 1.6 per second; r = 3.5
                        // gives 2.0 s, never below 0.4.
                        float birthLife = Mathf.Max(0.4f, (r - 0.3f) / outSpeed);
                        // A giver emits from the centre outward, otherwise from the edge inward.
                        if (giver) MagiaRuneFx.Glow(hand + d * 0.3f, d * outSpeed, 0.1f, birthLife, C(0.6f));
                        else MagiaRuneFx.Glow(hand + d * r, -d * outSpeed, 0.1f, birthLife, C(0.6f));
                    }
                    break;
                case MagiaRuneId.Naudiz:
                    if (!Every(ref _slow, 0.2f)) break;
                    Chars(pos, r, true);
                    // At most 6 hostiles, each streaming toward the centre, every 0.2 s.
                    for (int i = 0; i < s_tmp.Count && i < 6; i++)
                        MagiaRuneFx.Stream(s_tmp[i].GetCenterPoint(), pos, C(0.7f), 2, 5f, 0.09f);
                    break;
                case MagiaRuneId.Dance:
                    // If the first near tick comes more than 2 s after spawn, the bloom never
                    // plays.
                    if (_first && Time.time - _born < 2f)     // one-time footprint bloom
                    {
                        Vector3 d0 = MagiaRuneFx.OnGround(pos) + Vector3.up * 0.05f;
                        for (int i = MagiaRuneFx.N(22), k = 0; k < i; k++)
                        {
                            Vector3 dd = Rnd2();
                            MagiaRuneFx.Dust(d0 + dd * UnityEngine.Random.Range(0.1f, 0.9f), Vector3.up * UnityEngine.Random.Range(0.8f, 2.2f) + dd * 0.5f, UnityEngine.Random.Range(0.4f, 0.8f), UnityEngine.Random.Range(1f, 1.8f), new Color(0.2f, 0.2f, 0.22f, 0.45f));
                        }
                        for (int i = 0; i < 5; i++)
                        {
                            Vector3 dd = Rnd2();
                            MagiaRuneFx.Smear(d0, d0 + dd * UnityEngine.Random.Range(0.8f, 1.5f), C(0.8f), 7f, 0.9f, 0.09f);
                        }
                    }
                    break;
                case MagiaRuneId.Algiz:
                    if (_first && Time.time - _born < 2f)     // one-time bellow
                        MagiaRuneFx.Swirl(MagiaRuneFx.OnGround(pos), Variant == 1 ? new Color(0.55f, 0.5f, 0.42f, 0.4f) : C(0.8f), 1f, 40, 2f, Variant == 1);
                    if (_first && Time.time - _born < 2f) MagiaRuneFx.Swirl(MagiaRuneFx.OnGround(pos), C(0.7f), 0.6f, 16, 1.6f, false);
                    break;
                case MagiaRuneId.Ehwaz:
                    // Needs a Character on the same object; without one the branch draws nothing.
                    Character self = GetComponent<Character>();
                    if (self == null) break;
                    if (Time.time - _born < 3f)               // partner thread, first seconds only
                    {
                        long partner = 0;
                        // OwnerPid of an EhwazBond host; 0 means no partner, and no thread is
                        // drawn.
                        try { if (Host is RuneOfEhwaz.EhwazBond bond) partner = bond.OwnerPid; } catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.Ehwaz", e); }
                        Player o = partner != 0 ? Player.GetPlayer(partner) : null;
                        if (o != null) MagiaRuneFx.Smear(o.GetCenterPoint(), self.GetCenterPoint(), C(0.55f), 3f, 0.25f, 0.08f);
                    }
                    if (!Every(ref _slow, 0.45f)) break;
                    MagiaRuneFx.Glow(self.GetCenterPoint() + Vector3.up * (self.GetHeight() * 0.6f + 0.2f) + UnityEngine.Random.insideUnitSphere * 0.25f, Vector3.up * 0.5f, 0.08f, 0.7f, C(0.8f));
                    break;
                case MagiaRuneId.Thurisaz:
                    // Variant 1 draws a single burst on its first near tick and nothing
                    // afterwards.
                    if (Variant == 1) { if (_first) MagiaRuneFx.Burst(pos, C(0.9f), 12, 2.6f, 0.4f, 0.1f, 1); break; }
                    if (!Every(ref _slow, 0.25f)) break;
                    Vector3 dir = transform.forward; float reach = 2.5f;
                    // A PressureWall host sets reach to half its width (at least 1) and, when the
                    // push direction is not near zero, replaces transform.forward.
                    try { if (Host is RuneOfThurisaz.PressureWall w) { reach = Mathf.Max(1f, w.Width * 0.5f); if (w.PushDir.sqrMagnitude > 0.01f) dir = w.PushDir.normalized; } }
                    catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.Thurisaz", e); }
                    Chars(pos, reach + 1.5f, true);
                    for (int i = 0; i < s_tmp.Count; i++)
                    {
                        // along is the signed distance from the wall plane in the push direction;
                        // hostiles within 1.1 of the plane burst at their projection onto it, for
                        // example along = 0.8 gives at - dir * 0.8.
                        Vector3 at = s_tmp[i].GetCenterPoint(); float along = Vector3.Dot(at - pos, dir);
                        if (Mathf.Abs(along) > 1.1f) continue;
                        MagiaRuneFx.Burst(at - dir * along, C(0.9f), 8, 2.4f, 0.4f, 0.09f, 1);
                    }
                    break;
                case MagiaRuneId.Uruz:
                    // Variant 1 uses a 0.8 sphere at the origin; other variants use 0.55 centred 1
                    // up.
                    float sp0 = Variant == 1 ? 0.8f : 0.55f;
                    Vector3 src = pos + Vector3.up * (Variant == 1 ? 0f : 1f);
                    int n0 = MagiaRuneFx.N(2);
                    for (int i = 0; i < n0; i++)
                    {
                        Vector3 d = UnityEngine.Random.onUnitSphere * sp0;
                        // (d.z, 0, -d.x) is perpendicular to d horizontally, which gives the
                        // rising motes a sideways swirl.
                        MagiaRuneFx.Glow(src + d, Vector3.up * UnityEngine.Random.Range(0.6f, 1.4f) + new Vector3(d.z, 0f, -d.x) * 1.5f, 0.09f, 0.4f, C(0.5f));
                    }
                    break;
                case MagiaRuneId.Raidho:
                    if (Variant == 1)
                    {
                        // Dust only when the object moved more than 0.1 (0.01 squared) since the
                        // last tick.
                        if ((pos - _lastPos).sqrMagnitude > 0.01f)
                            MagiaRuneFx.Dust(pos + UnityEngine.Random.insideUnitSphere * 0.5f, Vector3.up * 0.1f, UnityEngine.Random.Range(0.8f, 1.4f), 3.2f, new Color(0.9f, 0.92f, 0.96f, 0.12f));
                    }
                    else if (MagiaRuneFx.Near(pos, 25f))
                    {
                        Vector3 d = Rnd2(), tan = new Vector3(-d.z, 0f, d.x);
                        // Other variants draw an orbiting glow only within 25 of the viewer:
                        // placed 0.6 out, moving along the tangent with a slight pull inward.
                        MagiaRuneFx.Glow(pos + d * 0.6f + Vector3.up * UnityEngine.Random.Range(0f, 0.3f),
                            tan * 1.5f + Vector3.up * 0.7f - d * 0.4f, 0.08f, 1.1f, C(0.6f));
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Horizontal length of d, ignoring height.
        /// </summary>
        private static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }

        /// <summary>
        /// Farewell effects are skipped for objects that lived under 0.5 s or lie beyond 45;
        /// exceptions are logged so the destruction itself is unaffected.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (!MagiaRuneFx.On || Time.time - _born < 0.5f) return;
                Vector3 pos = transform.position;
                if (!MagiaRuneFx.Near(pos, 45f)) return;
                switch (Id)
                {
                    case MagiaRuneId.Dance:
                        for (int i = MagiaRuneFx.N(34), k = 0; k < i; k++)
                            MagiaRuneFx.Dust(pos + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(0.1f, 1.7f), UnityEngine.Random.Range(-0.35f, 0.35f)),
                                UnityEngine.Random.insideUnitSphere * 0.5f + Vector3.down * 0.4f, UnityEngine.Random.Range(0.2f, 0.45f), UnityEngine.Random.Range(1f, 1.9f),
                                new Color(0.3f, 0.3f, 0.3f, 0.5f));
                        break;
                    case MagiaRuneId.Naudiz:
                        // the last breath streams to the nearest player
                        Player best = null; float bestD = 25f * 25f;
                        List<Player> all = Player.GetAllPlayers();
                        for (int i = 0; i < all.Count; i++) { if (all[i] == null) continue; float d = (all[i].transform.position - pos).sqrMagnitude; if (d < bestD) { bestD = d; best = all[i]; } }
                        if (best != null) MagiaRuneFx.Stream(pos, best.GetCenterPoint(), C(0.8f), 34, 8f, 0.12f);
                        break;
                    case MagiaRuneId.Gebo:
                        // A 70-particle ring bursting outward from 0.3 above the centre.
                        MagiaRuneFx.Ring(pos + Vector3.up * 0.3f, 0.4f, C(0.8f), 70, 9f, 1f, 0.26f, false);
                        break;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneFxHost.OnDestroy", e); }
        }
    }
}

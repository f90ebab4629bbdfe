/*
 * Streams the local player's pour or link to other players as particles. NotePour and NoteLink
 * record a target, colour and accumulated amount, and TickSend throttles packets to one per
 * SendInterval. Sweep sends a single STOP packet (active = 0) once feeding has been quiet for
 * longer than StopAfter. On receivers, OnRecv keeps one Remote component per sending player. That
 * component emits particles from the sender toward the target until its short lease runs out.
 * Register must run once before any packets arrive, and TickRemotes must run every frame; it
 * drives both the local STOP and the pruning of remote streams.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Tor PEERA STRUMIENIA: lokalny gracz wysyla stan swojego wlewu (lub linku),
    // inni gracze rysuja z niego strumien czasteczek od nadawcy do celu.
    // Koniec wlewu wykrywany po StopAfter bez zasilania — wtedy leci STOP.
    internal static class MagiaPourPeer
    {
        /// <summary>
        /// Minimum spacing between active packets; it is also the divisor that turns accumulated
        /// flow into a rate, and the jitter radius at the particle source.
        /// </summary>
        internal const float SendInterval = 0.12f;
        // Po tylu sekundach bez wlewania uznajemy strumien za zakonczony.
        internal const float StopAfter = 0.35f;
        // Styl strumienia: wlew albo link.
        internal const byte StylePour = 0;
        internal const byte StyleLink = 1;

        /// <summary>
        /// Guards Register so the receive handler is hooked only once.
        /// </summary>
        static bool s_reg;
        /// <summary>
        /// Keyed by the sender's Unity instance ID; s_drop collects stale keys so the dictionary is
        /// never changed while it is being enumerated.
        /// </summary>
        static readonly Dictionary<int, Remote> s_remote = new Dictionary<int, Remote>();
        static readonly List<int> s_drop = new List<int>();

        /// <summary>
        /// Starting far in the past lets the first TickSend pass the interval check at once.
        /// </summary>
        static float s_sentAt = -999f;   // czas ostatniej wysylki
        static float s_lastFeed = -999f; // ostatnie wlewanie wlasne (wykrywa koniec)
        /// <summary>
        /// Starts true so Sweep sends no STOP before anything has been poured.
        /// </summary>
        static bool s_sentStop = true;   // ostatnia wysłana to STOP

        // Stan wlewania lokalnego gracza
        static Vector3 s_tgt;
        static int s_kind;
        static byte s_style;
        static float s_r, s_g, s_b;
        static float s_rate;
        static float s_acc;              // akumulowana ilosc od ostatniej wysylki
        static bool s_active;
        static Player s_local;

        internal static int Received, Sent;

        internal static void Register()
        {
            if (s_reg) return;
            s_reg = true;
            MagiaPeerFx.Register(MagiaPeerFx.Kind.PourStream, new Action<Player, ZPackage>(OnRecv));
        }

        internal static void NotePour(Vector3 target, int kind, float amount)
        {
            // Written as !(amount > 0f) so that NaN, zero and negative amounts are all rejected.
            if (!(amount > 0f) || !MagiaPourFx.On) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            s_local = p; s_tgt = target; s_kind = kind; s_style = StylePour;
            s_r = MagiaPourFxRules.Channel(kind, 0); s_g = MagiaPourFxRules.Channel(kind, 1); s_b = MagiaPourFxRules.Channel(kind, 2);
            s_acc += amount;
            s_lastFeed = Time.time; s_active = true; s_sentStop = false;
            TickSend(force: false);
        }

        internal static void NoteLink(Vector3 glyph, Color col, float rate)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Kind 3 marks a link, and the target is raised 0.15 above the glyph.
            s_local = p; s_tgt = glyph + Vector3.up * 0.15f; s_kind = 3; s_style = StyleLink;
            s_r = col.r; s_g = col.g; s_b = col.b; s_rate = rate;
            // Each link frame adds at least 0.05, so even a zero rate keeps flow non-zero.
            s_acc += Mathf.Max(0.05f, rate * Time.deltaTime);
            s_lastFeed = Time.time; s_active = true; s_sentStop = false;
            TickSend(force: false);
        }

        // Wywolywane per klatka: gdy wlewanie ustalo dłużej niż StopAfter → STOP.
        internal static void Sweep()
        {
            if (!s_active) return;
            // Example: last feed at 10.0 s and time now 10.4 s gives a gap of 0.4 > 0.35, so the
            // stream ends.
            if (Time.time - s_lastFeed > StopAfter)
            {
                s_active = false;
                // The STOP goes out once; later sweeps return early because s_active is false.
                if (!s_sentStop) { SendNow(0); s_sentStop = true; }
                s_acc = 0f;
                return;
            }
            TickSend(force: false);
        }

        static void TickSend(bool force)
        {
            if (!s_active) return;
            float now = Time.time;
            // Unless forced, a call arriving within 0.12 s of the last send is dropped; the amount
            // stays in s_acc for the next packet.
            if (!force && now - s_sentAt < SendInterval) return;
            SendNow(1);
        }

        static void SendNow(byte active)
        {
            Player p = s_local != null ? s_local : Player.m_localPlayer;
            // Wysylamy tylko za aktualnego lokalnego gracza.
            if (p == null || p != Player.m_localPlayer) return;
            // Flow is consumed by every packet, STOP included, so each packet carries only what
            // was poured since the previous one.
            float flow = s_acc; s_acc = 0f;
            // STOP carries rate 0 and a link sends its own rate. A pour sends flow / 0.12, because
            // Max(0.05, 0.12) is 0.12 and that quotient is never below flow; for example, 0.6
            // accumulated gives a rate of 5.
            float rate = active == 0
                ? 0f
                : s_style == StyleLink ? s_rate : Mathf.Max(flow / Mathf.Max(0.05f, SendInterval), flow);
            try
            {
                // The write order must match the read order in OnRecv: byte, byte, Vector3, int,
                // three floats, then a float.
                ZPackage pk = MagiaPeerFx.Begin(MagiaPeerFx.Kind.PourStream);
                pk.Write(active);
                pk.Write(s_style);
                pk.Write(s_tgt);
                pk.Write(s_kind);
                pk.Write(s_r); pk.Write(s_g); pk.Write(s_b);
                pk.Write(rate);
                MagiaPeerFx.Send(p, pk);
                Sent++;
                // The timestamp advances only after a successful send, so a throw lets the next
                // tick retry.
                s_sentAt = Time.time;
                if (active == 0) s_sentStop = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPourPeer.Send", e); }
        }

        static void OnRecv(Player p, ZPackage pkg)
        {
            try
            {
                // Drops packets from the local player so a player never draws their own stream.
                if (p == null || p == Player.m_localPlayer) return;
                byte active = pkg.ReadByte();
                byte style = pkg.ReadByte();
                Vector3 tgt = pkg.ReadVector3();
                int kind = pkg.ReadInt();
                float r = pkg.ReadSingle(), g = pkg.ReadSingle(), b = pkg.ReadSingle();
                float rate = pkg.ReadSingle();
                Received++;
                int key = p.GetInstanceID();
                // A STOP removes the sender's stream at once instead of waiting for its lease to
                // expire.
                if (active == 0)
                {
                    Remote rdrop;
                    if (s_remote.TryGetValue(key, out rdrop)) { rdrop.Stop(); s_remote.Remove(key); }
                    return;
                }
                Remote rr;
                // A fresh Remote is made when the entry is missing or null, or when it belongs to
                // a different player under the same key.
                if (!s_remote.TryGetValue(key, out rr) || rr == null || rr.Owner != p) { rr = Remote.Ensure(p); s_remote[key] = rr; }
                rr.Hear(tgt, kind, new Color(r, g, b, 1f), rate, style);
            }
            catch (Exception e) { MagiaLog.Site("MagiaPourPeer.OnRecv", e); }
        }

        // Utrzymanie per klatka: wlasny STOP i sprzatanie wygaslych strumieni peerow.
        internal static void TickRemotes()
        {
            Sweep();
            s_drop.Clear();
            foreach (KeyValuePair<int, Remote> kv in s_remote)
            {
                Remote rr = kv.Value;
                // Hear sets Until to 0.45 s after a packet, so an entry is dropped about 1.45 s
                // after its last packet, or right away once its owner is gone.
                if (rr == null || rr.Owner == null || Time.time > rr.Until + 1f)
                {
                    if (rr != null) rr.Stop();
                    s_drop.Add(kv.Key);
                }
            }
            for (int i = 0; i < s_drop.Count; i++) s_remote.Remove(s_drop[i]);
        }

        internal static bool SelfTest()
        {
            return true;
        }

        // Strumien czasteczek peera, rysowany od nadawcy do celu.
        sealed class Remote : MonoBehaviour
        {
            internal Player Owner;
            internal float Until;
            Vector3 _tgt;
            int _kind;
            Color _col;
            float _rate;
            float _budget, _allow;
            ParticleSystem _ps;
            bool _psFailed;
            static Material s_mat;

            /// <summary>
            /// Reuses a Remote already on the player object, so each player has at most one.
            /// </summary>
            internal static Remote Ensure(Player p)
            {
                Remote r = p.GetComponent<Remote>();
                if (r == null) r = p.gameObject.AddComponent<Remote>();
                r.Owner = p; return r;
            }

            internal void Hear(Vector3 tgt, int kind, Color col, float rate, byte style)
            {
                _tgt = tgt; _kind = kind; _col = col;
                // The clamp keeps a faint flow visible and caps a large one; for example, a rate
                // of 0.1 is drawn as 0.5.
                _rate = Mathf.Clamp(rate, 0.5f, 40f);
                // The lease of 0.45 s spans several 0.12 s send intervals, so a lost packet does
                // not cut the stream.
                Until = Time.time + 0.45f;
                enabled = true;
            }

            internal void Stop()
            {
                _budget = 0f; _allow = 0f; Until = 0f;
                // StopEmitting lets particles already in flight finish their path.
                if (_ps != null) { try { _ps.Stop(true, ParticleSystemStopBehavior.StopEmitting); } catch (Exception e) { MagiaLog.Site("MagiaPourPeer.Remote.Stop", e); } }
                enabled = false;
            }

            void Update()
            {
                try
                {
                    // An expired lease or a destroyed owner shuts the component down by itself.
                    if (Owner == null || Time.time > Until) { Stop(); return; }
                    if (!MagiaPourFx.On) return;
                    // The cap of 0.1 s stops a frame hitch from releasing a burst of particles.
                    float dt = Mathf.Min(Time.deltaTime, 0.1f);
                    _budget = MagiaPourFxRules.AddBudget(_budget, _rate * dt * StopAfter);
                    int n = MagiaPourFxRules.Take(ref _budget, ref _allow, dt);
                    if (n <= 0) return;
                    // With no particle system the budget is discarded so it cannot pile up.
                    if (!EnsurePs()) { _budget = 0f; return; }
                    Vector3 from = Owner.GetCenterPoint() + Owner.transform.forward * 0.25f;
                    float dist = (from - _tgt).magnitude;
                    for (int i = 0; i < n; i++) Emit(from, dist);
                }
                catch (Exception e) { MagiaLog.Site("MagiaPourPeer.Remote.Update", e); enabled = false; }
            }

            void Emit(Vector3 from, float dist)
            {
                var ep = new ParticleSystem.EmitParams();
                Color c = Color.Lerp(_col, Color.white, 0.3f); c.a = 0.9f;
                ep.startColor = c;
                ep.startSize = UnityEngine.Random.Range(0.04f, 0.075f);
                // The source jitter reuses SendInterval as its radius (0.12), against 0.18 at the
                // target.
                Vector3 o = from + UnityEngine.Random.insideUnitSphere * SendInterval;
                Vector3 t = _tgt + UnityEngine.Random.insideUnitSphere * 0.18f;
                float life = MagiaPourFxRules.Lifetime(dist);
                ep.position = o;
                // With zero gravity, this velocity carries each particle to its jittered target
                // just as its life ends.
                ep.velocity = (t - o) / life;
                ep.startLifetime = life;
                _ps.Emit(ep, 1);
            }

            bool EnsurePs()
            {
                if (_ps != null) return true;
                // A failed creation is remembered, so the setup is not retried every frame.
                if (_psFailed) return false;
                try
                {
                    GameObject go = new GameObject("MR_PourPeer");
                    go.transform.SetParent(transform, false);
                    _ps = go.AddComponent<ParticleSystem>();
                    ParticleSystem.MainModule main = _ps.main;
                    main.loop = false; main.playOnAwake = false;
                    // Caps live particles per sender at 24, whatever the budget.
                    main.maxParticles = 24;
                    main.gravityModifier = 0f;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.startLifetime = 0.6f;
                    main.startSize = 0.05f;
                    // Built-in emission is off; particles come only from Emit calls.
                    ParticleSystem.EmissionModule em = _ps.emission; em.enabled = false;
                    var rend = go.GetComponent<ParticleSystemRenderer>();
                    // One material is shared by every Remote, built from the first of the three
                    // shaders that is found.
                    if (s_mat == null)
                    {
                        Shader sh = Shader.Find("Particles/Additive") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                        if (sh != null) s_mat = new Material(sh);
                    }
                    if (rend != null && s_mat != null) rend.sharedMaterial = s_mat;
                    return true;
                }
                catch (Exception e) { MagiaLog.Site("MagiaPourPeer.EnsurePs", e); _psFailed = true; _ps = null; return false; }
            }
        }
    }
}

/*
 * Sends spell visuals from the local caster to other players and rebuilds them on each receiving
 * client. The send methods (Stream, Bolt, BoltEnd, Pulse, Shell) write fields into a ZPackage and
 * pass it to MagiaPeerFx, and Register wires the matching On* handlers to MagiaPeerFx by kind.
 * Received stream packets are kept in s_streams, keyed by player id plus key, and a persistent
 * Driver calls Tick every LateUpdate to ease and redraw them. Bolts are matched to their end
 * packets through s_live, keyed by player id plus bolt id; an end that arrives before its bolt
 * waits in s_earlyEnd. Each handler must read fields in exactly the order its sender writes them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // Wspolny rzut wygladu czarow dla OBCYCH graczy: nadawca wysyla, obcy odtwarzaja.
    internal static class MagiaPeerLook
    {
        /// <summary>
        /// Makes Register idempotent: after the first call, later calls return before adding any
        /// handler again.
        /// </summary>
        private static bool s_registered;
        /// <summary>
        /// Counts packets that a handler accepted; packets rejected by the finiteness checks in
        /// OnStream and OnBolt2 are not counted.
        /// </summary>
        internal static int Received;

        internal static void Register()
        {
            if (s_registered) return;
            s_registered = true;
            MagiaPeerFx.Register(MagiaPeerFx.Kind.LookStream, new Action<Player, ZPackage>(OnStream));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.LookBolt, new Action<Player, ZPackage>(OnBolt));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.LookBolt2, new Action<Player, ZPackage>(OnBolt2));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.LookBoltEnd, new Action<Player, ZPackage>(OnBoltEnd));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.LookPulse, new Action<Player, ZPackage>(OnPulse));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.LookShell, new Action<Player, ZPackage>(OnShell));
            // Handlers owned by other rune classes are registered here as well, so every peer kind
            // is wired in one place.
            MagiaPeerFx.Register(MagiaPeerFx.Kind.LaguzWave, new Action<Player, ZPackage>(RuneOfLaguz.LaguzShove.OnPeer));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.KenazPatch, new Action<Player, ZPackage>(RuneOfKenaz.KenazPeer.OnPatch));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.KenazBurn, new Action<Player, ZPackage>(RuneOfKenaz.KenazPeer.OnBurn));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.TiwazPatch, new Action<Player, ZPackage>(RuneOfTiwaz.TiwazPatch.OnPeer));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.TiwazPuff, new Action<Player, ZPackage>(RuneOfTiwaz.TiwazShot.OnPeerPuff));
            MagiaPourPeer.Register();
        }

        // Strumien lokalnego gracza, dlawiony do jednego pakietu na 0,1 s na klucz.
        internal static void Stream(Player p, string key, Vector3 a, Vector3 b, MagiaBeam.RibbonLook look)
        {
            // Only the local player broadcasts, so a call made for another player's object sends
            // nothing.
            if (p == null || p != Player.m_localPlayer) return;
            // s_sentAt holds the earliest next send time per key: a send at 5.00 stores 5.10, so a
            // call at 5.05 is dropped and one at 5.10 goes out.
            if (s_sentAt.TryGetValue(key, out float last) && Time.time < last) return;
            s_sentAt[key] = Time.time + 0.1f;
            // Write order: key, a, b, Core, Veil, six floats, Vine; OnStream reads the same
            // sequence.
            var pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.LookStream);
            pkg.Write(key);
            pkg.Write(a);
            pkg.Write(b);
            W(pkg, look.Core);
            W(pkg, look.Veil);
            pkg.Write(look.Amp);
            pkg.Write(look.Freq);
            pkg.Write(look.Speed);
            pkg.Write(look.CoreWidth);
            pkg.Write(look.VeilWidth);
            pkg.Write(look.TipScale);
            pkg.Write(look.Vine);
            MagiaPeerFx.Send(p, pkg);
        }

        internal static int BoltsSent;
        /// <summary>
        /// Bolt ids come from a counter on the sending client, so they are unique per sender only;
        /// receivers prefix them with the player id.
        /// </summary>
        private static int s_boltId;

        // WS: p — gracz, ktory fizycznie strzela (do odzyskania wlasciciela). track —
        // obiekt zywego pocisku: dostaje komponent, ktory przy zniszczeniu (OnDestroy) wysyla
        // Kind.LookBoltEnd, wiec pocisk usuwa sie w tym samym momencie u obcych graczy.
        // visualKind 2 = Tiwaz, 1 = Kenaz, 0 = zwykly pocisk.
        internal static void Bolt(Player p, Vector3 from, Vector3 to, Color core, Color glow, float speed, GameObject track = null, int visualKind = 0, float lookOver = 0f, float charge = 0f)
        {
            if (p == null || p != Player.m_localPlayer) return;
            var dir = to - from;
            // Pre-increment, so the first bolt id is 1.
            int boltId = ++s_boltId;

            // Packet layout: id, origin, unit direction, distance, speed, two colours, then the
            // MagiaBoltLookPacket fields read last in OnBolt2.
            var pb = MagiaPeerFx.Begin(MagiaPeerFx.Kind.LookBolt2);
            pb.Write(boltId);
            pb.Write(from);
            // If from and to lie closer than 0.01 units (squared length under 1e-4), the player's
            // forward vector is sent so the receiver still gets a usable direction.
            pb.Write(dir.sqrMagnitude > 1e-4f ? dir.normalized : p.transform.forward);
            // Distance never goes below 0.35, the same lower bound that OnBolt2 and EndAt use.
            pb.Write(Mathf.Max(0.35f, dir.magnitude));
            pb.Write(speed);
            W(pb, core);
            W(pb, glow);
            MagiaBoltLookPacket.Write(pb, visualKind, lookOver, charge);
            MagiaPeerFx.Send(p, pb);
            BoltsSent++;
            // Only a tracked bolt gets a BoltTrack, and only a tracked bolt ever sends its end
            // packet, from BoltTrack.OnDestroy.
            if (track != null)
            {
                var bt = track.AddComponent<BoltTrack>();
                bt.Caster = p;
                bt.Id = boltId;
            }
        }

        // Koniec pocisku — wysylany gdy zywy pocisk sie konczy (trafienie/ekspiracja
        // zasiegu), zeby obcy gracz skasowal wizualny. Bez tego zostawal wisiec w powietrzu.
        internal static int BoltEndsSent;

        /// <summary>
        /// The id must be the one Bolt assigned, so receivers find the bolt under the key
        /// playerId:id.
        /// </summary>
        internal static void BoltEnd(Player p, int id, Vector3 at)
        {
            if (p == null || p != Player.m_localPlayer) return;
            var pb = MagiaPeerFx.Begin(MagiaPeerFx.Kind.LookBoltEnd);
            pb.Write(id);
            pb.Write(at);
            MagiaPeerFx.Send(p, pb);
            BoltEndsSent++;
        }

        /// <summary>
        /// Worked values: 0 becomes 2, 50 stays 50, 500 becomes 120.
        /// </summary>
        internal static float SpeedOf(float sent)
        {
            // Hostile clamp: no pinned or runaway bolt on listeners.
            return Mathf.Clamp(sent, 2f, 120f);
        }

        /// <summary>
        /// Unlike the other senders, Pulse has no throttle and no local-player check; it sends for
        /// any non-null player.
        /// </summary>
        internal static void Pulse(Player p, Vector3 center, float radius, Color color)
        {
            if (p == null) return;
            var pb = MagiaPeerFx.Begin(MagiaPeerFx.Kind.LookPulse);
            pb.Write(center);
            pb.Write(radius);
            W(pb, color);
            MagiaPeerFx.Send(p, pb);
        }

        // WAVE36-C: Mapa jako oslona — obcy gracz widzi kopule. Kind.LookShell.
        internal static void Shell(Player p, float radius, Color color)
        {
            if (p == null || p != Player.m_localPlayer) return;
            // Throttled to one packet per 0.25 s under the fixed key "shell"; receivers keep the
            // dome for 0.6 s per packet, so it stays up between sends and vanishes about 0.6 s
            // after the last one.
            if (s_sentAt.TryGetValue("shell", out float last) && Time.time < last) return;
            s_sentAt["shell"] = Time.time + 0.25f;
            var pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.LookShell);
            pkg.Write(radius);
            W(pkg, color);
            MagiaPeerFx.Send(p, pkg);
        }

        private static void OnShell(Player p, ZPackage pkg)
        {
            // Radius is clamped to 0.3..12, so a sent 50 draws a dome of radius 12.
            float r = Mathf.Clamp(pkg.ReadSingle(), 0.3f, 12f);
            Color c = C(pkg);
            if (p == null) return;
            // One LookShellFx per player object: added on the first packet, then reused and
            // refreshed.
            var fx = p.GetComponent<LookShellFx>();
            if (fx == null) fx = p.gameObject.AddComponent<LookShellFx>();
            fx.Hear(r, c);
            Received++;
        }

        /// <summary>
        /// Colours travel as four floats in r, g, b, a order; W and C must stay mirror images or
        /// every later field in the packet shifts.
        /// </summary>
        private static void W(ZPackage pkg, Color c) { pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a); }
        private static Color C(ZPackage pkg) { return new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()); }

        /// <summary>
        /// A vector or colour counts as finite only if every component passes MagiaTx.Finite.
        /// </summary>
        private static bool Finite(Vector3 v) => MagiaTx.Finite(v.x) && MagiaTx.Finite(v.y) && MagiaTx.Finite(v.z);
        private static bool Finite(Color c) => MagiaTx.Finite(c.r) && MagiaTx.Finite(c.g) && MagiaTx.Finite(c.b) && MagiaTx.Finite(c.a);

        private static void OnStream(Player p, ZPackage pkg)
        {
            string key = pkg.ReadString();
            Vector3 a = pkg.ReadVector3();
            Vector3 b = pkg.ReadVector3();
            var look = new MagiaBeam.RibbonLook
            {
                Core = C(pkg),
                Veil = C(pkg),
                Amp = pkg.ReadSingle(),
                Freq = pkg.ReadSingle(),
                Speed = pkg.ReadSingle(),
                CoreWidth = pkg.ReadSingle(),
                VeilWidth = pkg.ReadSingle(),
                TipScale = pkg.ReadSingle(),
                Vine = pkg.ReadBool()
            };
            // The whole packet is read before validation; any non-finite value or negative width
            // drops it without touching stored state.
            if (!Finite(a) || !Finite(b) || !Finite(look.Core) || !Finite(look.Veil) ||
                !MagiaTx.Finite(look.Amp) || !MagiaTx.Finite(look.Freq) || !MagiaTx.Finite(look.Speed) ||
                !MagiaTx.Finite(look.CoreWidth) || !MagiaTx.Finite(look.VeilWidth) || !MagiaTx.Finite(look.TipScale) ||
                look.CoreWidth < 0f || look.VeilWidth < 0f || look.TipScale < 0f) return;
            // Keyed per player and per key, so two players streaming the same rune do not
            // overwrite each other; with no player the prefix is "0".
            string id = (p != null ? p.GetPlayerID().ToString() : "0") + ":" + key;
            // The first packet for an id creates the RemoteStream and its Ribbon, which Tick
            // disposes on expiry.
            if (!s_streams.TryGetValue(id, out var st)) { st = new RemoteStream { Name = "Obcy_" + key }; s_streams[id] = st; }
            // Each packet extends life to 0.3 s from now; at the sender's 0.1 s rate about two
            // consecutive packets can be lost before Tick drops the stream.
            st.A = a; st.B = b; st.Look = look; st.Until = Time.time + 0.3f;
            st.Owner = p; st.Rune = key;                     // presence-tylko efekty (Jeran/Kenaz)
            // Easing is skipped on the first packet or when the target end jumps more than 20
            // units (400 is 20 squared): a 25-unit jump gives 625, so both ends snap straight to
            // the new points.
            if (!st.Started || (st.CurrentB - b).sqrMagnitude > 400f) { st.CurrentA = a; st.CurrentB = b; st.Started = true; }
            Received++;
            // The tick driver is created lazily on the first received stream.
            MagiaPeerLook.Driver.Ensure();
        }

        /// <summary>
        /// Older bolt kind: it flies straight toward point b with no id, so no end packet can reach
        /// it; speed is clamped to 4..80.
        /// </summary>
        private static void OnBolt(Player p, ZPackage pkg)
        {
            Vector3 a = pkg.ReadVector3();
            Vector3 b = pkg.ReadVector3();
            Color rc = C(pkg);
            Color gc = C(pkg);
            float spd = Mathf.Clamp(pkg.ReadSingle(), 4f, 80f);
            var go = new GameObject("ObcyPocisk") { transform = { position = a } };
            MagiaBeam.BoltBody(go.transform, rc, 0.18f);
            MagiaBeam.BoltBody(go.transform, gc, 0.42f);
            var lt = go.AddComponent<Light>();
            lt.type = LightType.Point; lt.color = gc; lt.intensity = 2.4f; lt.range = 7f; lt.shadows = LightShadows.None;
            go.AddComponent<LookBolt>().Init(b, spd);
            Received++;
        }

        private static void OnBolt2(Player p, ZPackage pkg)
        {
            int id = pkg.ReadInt();
            Vector3 from = pkg.ReadVector3();
            Vector3 dir = pkg.ReadVector3();
            // Distance is clamped to 0.35..400, matching the sender's minimum.
            float dist = Mathf.Clamp(pkg.ReadSingle(), 0.35f, 400f);
            float spd = SpeedOf(pkg.ReadSingle());
            Color rc = C(pkg);
            Color gc = C(pkg);
            if (!Finite(from) || !Finite(dir) || !Finite(rc) || !Finite(gc) ||
                !MagiaTx.Finite(dist) || !MagiaTx.Finite(spd)) return;
            // The trailing look fields are read only after the fixed fields pass validation; a
            // failed read drops the bolt.
            if (!MagiaBoltLookPacket.Read(pkg, out int visualKind, out float lookOver, out float charge))
                return;
            // With presentation disabled, every bolt is built as a plain projectile whatever kind
            // was sent.
            if (!MagiaCastPresentation.Enabled) visualKind = 0;   // master off: plain projectile
            // A near-zero direction is rejected before Normalize, which could not give a unit
            // vector from it.
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();
            // Same key format as OnBoltEnd builds, so end packets can find this bolt.
            string key = (p != null ? p.GetPlayerID().ToString() : "0") + ":" + id;
            var go = new GameObject("ObcyPocisk");
            go.transform.position = from;
            go.transform.rotation = Quaternion.LookRotation(dir);
            // Kind 2 builds the Tiwaz weight sized from charge; every other kind gets the two
            // BoltBody layers, and kind 1 also gets the Kenaz body.
            if (visualKind == 2)                                        // Tiwaz weighted
            {
                RuneOfTiwaz.TiwazShot.BuildWeight(go.transform,
                    MagiaCastPresentation.TiwazSize(charge));
                MagiaCastPresentation.TiwazCore(go.transform, charge);
            }
            else
            {
                MagiaBeam.BoltBody(go.transform, rc, 0.18f);
                MagiaBeam.BoltBody(go.transform, gc, 0.42f);
                // Kenaz gets the ingot body, others get no ballast.
                if (visualKind == 1) MagiaCastPresentation.KenazBody(go.transform, charge);
            }
            // Plain bolt in Tiwaz colour: reshape body and tip to Tiwaz geometry.
            if (visualKind == 0 && IsTiwaz(rc) && go.transform.childCount > 1)
            {
                var wb = go.transform.GetChild(1);
                wb.localScale = RuneOfTiwaz.TiwazShot.BodyBase;
                wb.localPosition = new Vector3(0f, 0f, -0.06f);
                var wt = go.transform.GetChild(0);
                wt.localScale = RuneOfTiwaz.TiwazShot.TipBase;
                wt.localPosition = new Vector3(0f, 0f, 0.3f);
            }
            // Kosc: gdy wyglad kosci sie uda, reszta dzieci zostaje ukryta
            bool bone = IsBone(rc);
            Transform shell2 = null;
            if (bone)
            {
                var wb = new GameObject("KoscOs");
                wb.transform.SetParent(go.transform, false);
                wb.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
                // If BoneLook succeeds, every other child is hidden so only the bone shows; if it
                // fails, bone is cleared and the normal light path below runs.
                if (MagiaLmbExtras.BoneLook(wb.transform))
                    for (int i = 0; i < go.transform.childCount; i++)
                    {
                        var cx = go.transform.GetChild(i);
                        if (cx != wb.transform) cx.gameObject.SetActive(false);
                    }
                else bone = false;
            }
            // Bone bolts get no light; a Kenaz bolt with lookOver above 0 also gets the
            // MagiaSatLook shell, which LookBolt spins slowly through Shell2.
            if (!bone)
            {
                var lt = go.AddComponent<Light>();
                lt.type = LightType.Point; lt.color = gc; lt.intensity = 2.4f; lt.range = 7f; lt.shadows = LightShadows.None;
                if (visualKind == 1 && lookOver > 0f)
                    shell2 = MagiaSatLook.Apply(go, lt, lookOver);
            }
            var bo = go.AddComponent<LookBolt>();
            bo.InitDir(from, dir, dist, spd, gc, key);
            bo.Shell2 = shell2;
            // An end that arrived before this bolt is applied at once and removed from the stash.
            if (s_earlyEnd.TryGetValue(key, out var early)) { bo.EndAt(early); s_earlyEnd.Remove(key); }
            // Registered for end lookups; a second bolt with the same key replaces the first
            // entry.
            s_live[key] = bo;
            Received++;
        }

        /// <summary>
        /// Alpha is ignored and each RGB channel may differ by less than 0.02 from BoneColor.
        /// </summary>
        internal static bool IsBone(Color c)
        {
            var b = MagiaLmbExtras.BoneColor;
            return Mathf.Abs(c.r - b.r) < 0.02f && Mathf.Abs(c.g - b.g) < 0.02f && Mathf.Abs(c.b - b.b) < 0.02f;
        }

        /// <summary>True when the colour matches the Tiwaz core colour.</summary>
        internal static bool IsTiwaz(Color c)
        {
            // Same test as IsBone with a looser 0.03 tolerance per channel, alpha ignored.
            var t = RuneOfTiwaz.TiwazShot.Core;
            return Mathf.Abs(c.r - t.r) < 0.03f && Mathf.Abs(c.g - t.g) < 0.03f && Mathf.Abs(c.b - t.b) < 0.03f;
        }

        // Aktywne obce zywe pociski po id (key = playerId:id) — by BoltEnd kasowal wlasciwy.
        private static readonly System.Collections.Generic.Dictionary<string, LookBolt> s_live
            = new System.Collections.Generic.Dictionary<string, LookBolt>();

        // The BoltEnd packet can arrive before its bolt is created. Finish that bolt as soon as it is created.
        private static readonly Dictionary<string, Vector3> s_earlyEnd = new Dictionary<string, Vector3>();

        private static void OnBoltEnd(Player p, ZPackage pkg)
        {
            int id = pkg.ReadInt();
            Vector3 at = pkg.ReadVector3();
            string key = (p != null ? p.GetPlayerID().ToString() : "0") + ":" + id;
            // When the stash already holds more than 64 pending ends, it is emptied before the new
            // one is added, so ends whose bolts never arrive cannot pile up without limit.
            if (s_live.TryGetValue(key, out var bo) && bo != null) bo.EndAt(at);
            // Stash the early end; creation of the bolt finishes it instantly.
            else { if (s_earlyEnd.Count > 64) s_earlyEnd.Clear(); s_earlyEnd[key] = at; }
            Received++;
        }

        private static void OnPulse(Player p, ZPackage pkg)
        {
            Vector3 a = pkg.ReadVector3();
            // Radius is clamped to 0.5..120; the ring then grows and fades in LookPulse.
            float r = Mathf.Clamp(pkg.ReadSingle(), 0.5f, 120f);
            Color c = C(pkg);
            var go = new GameObject("ObcyPierscien");
            go.AddComponent<LookPulse>().Init(a, r, c);
            Received++;
        }

        /// <summary>
        /// Runs once per frame from Driver; expired streams dispose their ribbon and are removed
        /// after the loop, because the dictionary cannot change while it is enumerated.
        /// </summary>
        internal static void Tick()
        {
            if (s_streams.Count == 0) return;
            s_drop.Clear();
            foreach (var kv in s_streams)
            {
                var st = kv.Value;
                if (Time.time > st.Until) { st.Ribbon.Dispose(); s_drop.Add(kv.Key); continue; }
                // With presentation on, both ends ease toward their targets and some runes start
                // at the owner's hand; with it off, the raw targets are drawn directly.
                if (MagiaCastPresentation.Enabled)
                {
                    // For Jeran, Berkano and KenazStrumienQ with a known owner, the ribbon starts
                    // at MagiaHandCast.Point on that player; other streams start at the eased A.
                    float t = MagiaCastPresentation.Blend(Time.deltaTime);
                    st.CurrentA = Vector3.Lerp(st.CurrentA, st.A, t);
                    st.CurrentB = Vector3.Lerp(st.CurrentB, st.B, t);
                    // WAVE36: remote hand span with same visual anchors.
                    Vector3 anchor = st.Owner != null &&
                        (st.Rune == "Jeran" || st.Rune == "Berkano" || st.Rune == "KenazStrumienQ")
                        ? MagiaHandCast.Point(st.Owner, st.CurrentB, 0.08f, false)
                        : st.CurrentA;
                    st.Ribbon.Draw(st.Name, anchor, st.CurrentB, st.Look);
                }
                else st.Ribbon.Draw(st.Name, st.A, st.B, st.Look);
            }
            foreach (var k in s_drop) s_streams.Remove(k);
        }

        /// <summary>
        /// Remote ribbons by playerId:key, filled by OnStream and drained by Tick.
        /// </summary>
        private static readonly Dictionary<string, RemoteStream> s_streams = new Dictionary<string, RemoteStream>();
        /// <summary>
        /// Next allowed send time per key, shared by Stream and Shell.
        /// </summary>
        private static readonly Dictionary<string, float> s_sentAt = new Dictionary<string, float>();
        /// <summary>
        /// Reused scratch list of expired keys, so Tick does not allocate a new list every frame.
        /// </summary>
        private static readonly List<string> s_drop = new List<string>();

        /// <summary>
        /// A and B are the last received targets, CurrentA and CurrentB the eased positions
        /// actually drawn, and Until the time after which Tick drops the stream.
        /// </summary>
        private sealed class RemoteStream
        {
            public Vector3 A;
            public Vector3 B;            // docelowa pozycja wysylana przez nadawce
            public Vector3 CurrentA;
            public Vector3 CurrentB;
            public Player Owner;         // do presence-anchor remote (Jeran/Kenaz)
            public string Rune;
            public bool Started;
            public MagiaBeam.RibbonLook Look;
            public float Until;
            public MagiaBeam.Ribbon Ribbon = new MagiaBeam.Ribbon();
            public string Name;
        }

        // --- Zywy pocisk obcego gracza: leci od from w dane kierunki, znika po dystansie ---
        /// <summary>Alien body — trajectory authority lives with the sender.</summary>
        private sealed class LookBolt : MonoBehaviour
        {
            /// <summary>
            /// Two modes: Init moves toward a fixed point (OnBolt), and InitDir flies a set
            /// distance along a direction with a trail (OnBolt2).
            /// </summary>
            private Vector3 _to; private float _speed;
            private bool _dirMode; private Vector3 _from; private Vector3 _dir;
            private float _dist; private float _flown; private float _born;
            private string _key; private LineRenderer _trail;
            /// <summary>
            /// The last ten positions, newest first, are fed to the trail line.
            /// </summary>
            private readonly Vector3[] _pts = new Vector3[10];

            internal Transform Shell2;          // WAVE36-SPLIT focal widoczny u obcego gracza
            internal void Init(Vector3 to, float speed) { _to = to; _speed = speed; }

            internal void InitDir(Vector3 from, Vector3 dir, float dist, float speed, Color glow, string key)
            {
                // All trail points start at the origin of the shot, so the first frames draw no
                // line from the world origin.
                _dirMode = true; _from = from; _dir = dir; _dist = dist; _speed = speed; _key = key; _born = Time.time;
                // PRESENCE-ONLY: bez liczenia uderzen. Cel/strata respektuja nadawce.
                for (int i = 0; i < _pts.Length; i++) _pts[i] = from;
                _trail = gameObject.AddComponent<LineRenderer>();
                _trail.positionCount = _pts.Length;
                _trail.useWorldSpace = true;
                _trail.numCapVertices = 4;
                _trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _trail.startWidth = 0.16f; _trail.endWidth = 0.02f;
                _trail.startColor = new Color(glow.r, glow.g, glow.b, 0.85f);
                _trail.endColor = new Color(glow.r, glow.g, glow.b, 0f);
                // Falls back to Unlit/Color when Sprites/Default is missing; the new material is
                // handed to MagiaOwnedMaterial on the same object.
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (sh != null) { _trail.sharedMaterial = new Material(sh); gameObject.AddComponent<MagiaOwnedMaterial>().Mat = _trail.sharedMaterial; }
            }

            /// <summary>
            /// The end point is projected onto the flight line and the distance can only shrink:
            /// from 0,0,0 along 0,0,1 with distance 30, an end at 1,0,12 gives 12; a point behind
            /// the start gives 0.35. Point-mode bolts ignore it.
            /// </summary>
            internal void EndAt(Vector3 at)
            {
                if (!_dirMode) return;
                float d = Vector3.Dot(at - _from, _dir);
                _dist = Mathf.Clamp(d, 0.35f, _dist);
            }

            private void Update()
            {
                // Point mode is destroyed once within 0.1 units of its target (squared distance
                // under 0.01).
                if (!_dirMode)
                {
                    transform.position = Vector3.MoveTowards(transform.position, _to, _speed * Time.deltaTime);
                    MagiaBeam.Spin(transform);
                    if ((transform.position - _to).sqrMagnitude < 0.01f) Destroy(gameObject);
                    return;
                }
                // The frame step is capped at 0.1 s, so after a hitch the bolt advances at most
                // speed times 0.1.
                float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
                _flown = Mathf.Min(_dist, _flown + _speed * dt);
                transform.position = _from + _dir * _flown;
                MagiaBeam.Spin(transform);
                if (Shell2 != null) MagiaSatLook.SlowShell(Shell2);   // B2: skorupka peer wolno kreci
                // Shifts the trail one slot and puts the current position at the front.
                for (int i = _pts.Length - 1; i > 0; i--) _pts[i] = _pts[i - 1];
                _pts[0] = transform.position;
                if (_trail != null) for (int i = 0; i < _pts.Length; i++) _trail.SetPosition(i, _pts[i]);
                // The bolt is destroyed when it reaches its distance or after distance over speed
                // plus 3 seconds: distance 40 at speed 20 allows 5 s.
                if (_flown >= _dist - 0.001f || Time.time - _born > _dist / Mathf.Max(1f, _speed) + 3f) Destroy(gameObject);
            }

            private void OnDestroy()
            {
                // After removal, a late end packet for this key goes to the early-end stash
                // instead.
                if (_key != null) s_live.Remove(_key);
            }
        }

        /// <summary>
        /// The ring grows from radius 0.5 to the received radius over 0.9 s while alpha falls from
        /// 0.9 to 0, then the object destroys itself.
        /// </summary>
        private sealed class LookPulse : MonoBehaviour
        {
            private LineRenderer _ring; private Vector3 _c; private float _r; private Color _col; private float _t;
            internal void Init(Vector3 c, float r, Color col) { _c = c; _r = r; _col = col; _ring = MagiaBeam.Ring(transform, col); }
            private void Update()
            {
                _t += Time.deltaTime;
                // At 0.45 s, k is 0.5: alpha 0.45, radius halfway between 0.5 and r.
                float k = Mathf.Clamp01(_t / 0.9f);
                var col = new Color(_col.r, _col.g, _col.b, (1f - k) * 0.9f);
                if (_ring != null) MagiaBeam.LayRing(_ring, _c, Mathf.Lerp(0.5f, _r, k), col);
                if (k >= 1f) Destroy(gameObject);
            }
        }

        // --- Drajwer pasa obcego gracza ---
        private sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Single instance, kept across scene loads by DontDestroyOnLoad.
            /// </summary>
            private static Driver s_d;
            internal static void Ensure()
            {
                if (s_d != null) return;
                var go = new GameObject("MagiaPeerLook");
                DontDestroyOnLoad(go);
                s_d = go.AddComponent<Driver>();
            }
            private void LateUpdate() => Tick();
        }

        /// <summary>Sends the bolt end to peers when the tracked live bolt is destroyed.</summary>
        private sealed class BoltTrack : MonoBehaviour
        {
            internal Player Caster; internal int Id;
            private void OnDestroy()
            {
                try
                {
                    // Sends only while ZNet.instance exists; any exception is logged so the
                    // destroy itself still completes.
                    if (Caster != null && ZNet.instance != null) MagiaPeerLook.BoltEnd(Caster, Id, transform.position);
                }
                catch (Exception e) { MagiaLog.Site("MagiaPeerLook.OnDestroy#1", e); }
            }
        }

        // WAVE36-C LookShell: skorupka ochronna u obcego gracza.
        internal sealed class LookShellFx : MonoBehaviour
        {
            private Transform _sphere;
            private Material _mat;
            private Light _light;
            private float _until;
            private float _r;
            private Color _c;

            /// <summary>
            /// Each packet refreshes radius and colour and extends visibility to 0.6 s from now;
            /// the sphere, material and light are built only on the first call.
            /// </summary>
            internal void Hear(float r, Color c)
            {
                _r = r; _c = c; _until = Time.time + 0.6f;
                if (_sphere != null) return;
                var g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                g.name = "ObcaOslona";
                var col = g.GetComponent<Collider>();
                // The collider is removed so the dome has no physical effect.
                if (col != null) Destroy(col);
                _sphere = g.transform;
                var mr = g.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var sh = FxUtil.FindTransparentShader(out _) ?? Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    // One step above the Transparent queue, so it draws after ordinary transparent
                    // objects.
                    _mat = new Material(sh) { renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 1 };
                    mr.sharedMaterial = _mat;
                }
                _light = g.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.shadows = LightShadows.None;
                _light.intensity = 0.22f;
            }

            /// <summary>
            /// After expiry the sphere is only deactivated, so the next Hear shows it again without
            /// rebuilding.
            /// </summary>
            private void LateUpdate()
            {
                if (_sphere == null) return;
                bool alive = Time.time < _until;
                _sphere.gameObject.SetActive(alive);
                if (!alive) return;
                // Centred 1.05 above the player; scale is the diameter with a 1.2% pulse, so r = 3
                // gives 6 plus or minus 0.072.
                _sphere.position = transform.position + Vector3.up * 1.05f;
                _sphere.localScale = Vector3.one * (_r * 2f * (1f + 0.012f * Mathf.Sin(Time.time * 1.6f)));
                if (_mat != null)
                    FxUtil.SetMatColor(_mat, new Color(_c.r, _c.g, _c.b, 0.03f));
                // Light range is 1.3 times the radius but at least 1.2, so r = 3 gives 3.9.
                if (_light != null) { _light.color = _c; _light.range = Mathf.Max(1.2f, _r * 1.3f); }
            }

            /// <summary>
            /// The sphere is its own root object, not a child of the player, so it and its material
            /// are destroyed explicitly here.
            /// </summary>
            private void OnDestroy()
            {
                if (_sphere != null) Destroy(_sphere.gameObject);
                if (_mat != null) Destroy(_mat);
                _mat = null;
            }
        }
    }
}

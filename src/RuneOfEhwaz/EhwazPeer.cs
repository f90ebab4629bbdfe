/*
 * Shows other players' bond effects on this peer. Rope and Marks pack the local player's rope end
 * point, or the ZDO ids of their live bonded creatures, into MagiaPeerFx messages. Register routes
 * incoming messages to OnRope, which feeds an EhwazPeerRope on the sending player, and to OnMarks,
 * which refreshes s_znaki. Tick runs every frame from EhwazPeerDriver. It hangs each mark above
 * its creature once that creature is loaded, and it destroys marks that have not been refreshed
 * within 1.2 seconds.
 */
using System;
using System.Collections.Generic;
using MagiaRuniczna;
using UnityEngine;
namespace RuneOfEhwaz
{
    internal static class EhwazPeer {
        /// <summary>
        /// Marks received from other peers. Only OnMarks adds to this list and only Tick removes
        /// from it.
        /// </summary>
        private static readonly List<Znak> s_znaki = new List<Znak>(8);
        /// <summary>
        /// Scratch list reused by Marks. Each creature adds UserID then ID, so the count is always
        /// even.
        /// </summary>
        private static readonly List<long> s_pary = new List<long>(12);
        /// <summary>
        /// Static, so the 0.12 s send limit is shared by all calls whatever the player.
        /// </summary>
        private static float s_ropeAt;
        /// <summary>
        /// Incremented on each OnMarks message, to tag the marks that this message confirmed.
        /// </summary>
        private static int s_wave;

        internal static void Register()
        {
            MagiaPeerFx.Register(MagiaPeerFx.Kind.EhwazRope, OnRope);
            MagiaPeerFx.Register(MagiaPeerFx.Kind.EhwazMark, OnMarks);
        }

        internal static void Rope(Player p, UnityEngine.Vector3 end)
        {
            // At one message per 0.12 s, up to three messages can be lost before the receiver's
            // 0.45 s timeout hides the rope.
            if (!p || UnityEngine.Time.time < s_ropeAt) return;
            s_ropeAt = UnityEngine.Time.time + 0.12f;
            ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.EhwazRope);
            pkg.Write(end);
            MagiaPeerFx.Send(p, pkg);
        }

        /// <summary>
        /// Sends the whole current set rather than changes, because receivers drop any mark of this
        /// sender that is missing from the newest message. A bond is kept only if it is active,
        /// alive, owned by p and backed by a valid ZDO with a real id.
        /// </summary>
        internal static void Marks(Player p)
        {
            if (!p) return;
            s_pary.Clear();
            long own = p.GetPlayerID();
            List<EhwazBond> all = EhwazBond.All;
            for (int i = 0; i < all.Count; i++)
            {
                EhwazBond b = all[i];
                if (!b || !b.Active || b.OwnerPid != own || !b.Alive) continue;
                ZNetView v = b.GetComponent<ZNetView>();
                if (!v || !v.IsValid() || v.GetZDO() == null) continue;
                ZDOID id = v.GetZDO().m_uid;
                if (id == ZDOID.None) continue;
                s_pary.Add(id.UserID);
                s_pary.Add(id.ID);
            }
            ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.EhwazMark);
            // The pair count goes first, then the flattened values. ID is widened to long here,
            // and OnMarks casts it back to uint.
            pkg.Write(s_pary.Count / 2);
            for (int i = 0; i < s_pary.Count; i++) pkg.Write(s_pary[i]);
            MagiaPeerFx.Send(p, pkg);
        }

        internal static void Tick()
        {
            float now = UnityEngine.Time.time;
            for (int i = s_znaki.Count - 1; i >= 0; i--)
            {
                Znak z = s_znaki[i];
                // A mark zeroed by OnMarks has Heard 0, so it is removed here on the next frame
                // once game time passes 1.2 s. The loop runs backwards so RemoveAt skips nothing.
                if (now - z.Heard > 1.2f)
                {
                    if (z.Root != null) UnityEngine.Object.Destroy(z.Root.gameObject);
                    s_znaki.RemoveAt(i);
                    continue;
                }
                UnityEngine.GameObject host = null;
                try
                {
                    if (ZNetScene.instance != null)
                        host = ZNetScene.instance.FindInstance(new ZDOID(z.User, z.Id));
                }
                catch (Exception x) { MagiaLog.Site("RuneOfEhwaz/EhwazPeer.Tick#1", x); }
                // The creature is not loaded on this peer. The mark is hidden but kept until its
                // timeout, so it can reappear if the creature loads.
                if (host == null)
                {
                    if (z.Root != null) z.Root.gameObject.SetActive(false);
                    continue;
                }
                // Built once per mark: two uprights at x ±0.22 and two diagonals from their tops
                // meeting at (0, 0.03), forming an M-shaped figure.
                if (z.Root == null)
                {
                    var go = new UnityEngine.GameObject("EhwazZnakObcy");
                    z.Root = go.transform;
                    Stroke(z.Root, new UnityEngine.Vector3(-0.22f, 0.28f, 0f), new UnityEngine.Vector3(-0.22f, -0.28f, 0f));
                    Stroke(z.Root, new UnityEngine.Vector3(0.22f, 0.28f, 0f), new UnityEngine.Vector3(0.22f, -0.28f, 0f));
                    Stroke(z.Root, new UnityEngine.Vector3(-0.22f, 0.28f, 0f), new UnityEngine.Vector3(0f, 0.03f, 0f));
                    Stroke(z.Root, new UnityEngine.Vector3(0f, 0.03f, 0f), new UnityEngine.Vector3(0.22f, 0.28f, 0f));
                }
                // Local values are kept when parenting, then set again every frame: height 2.15
                // with a 0.05 sine bob at 1.8 rad/s, and scale 0.62.
                z.Root.SetParent(host.transform, false);
                z.Root.gameObject.SetActive(true);
                float bob = 2.15f + Mathf.Sin(now * 1.8f) * 0.05f;
                z.Root.localPosition = new UnityEngine.Vector3(0f, bob, 0f);
                z.Root.localScale = UnityEngine.Vector3.one * 0.62f;
                var cam = UnityEngine.Camera.main;
                if (cam != null)
                {
                    // Yaw-only billboard: the height difference is dropped. When the camera is
                    // within 0.1 horizontally, the last rotation is kept, so LookRotation never
                    // gets a near-zero vector.
                    UnityEngine.Vector3 d = cam.transform.position - z.Root.position;
                    d.y = 0f;
                    if (d.sqrMagnitude > 0.01f)
                        z.Root.rotation = UnityEngine.Quaternion.LookRotation(d) * UnityEngine.Quaternion.Euler(0f, 180f, 0f);
                }
            }
        }

        private sealed class Znak
        {
            public long Owner;
            public long User;
            public uint Id;
            public float Heard;
            public int Wave;
            public Transform Root;
        }

        /// <summary>
        /// A rope component is added to p on first use. After that, only its end point and
        /// timestamp are updated.
        /// </summary>
        private static void OnRope(Player p, ZPackage pkg)
        {
            UnityEngine.Vector3 end = pkg.ReadVector3();
            var d = p.GetComponent<EhwazPeerRope>();
            if (d == null) d = p.gameObject.AddComponent<EhwazPeerRope>();
            d.Hear(end);
        }

        private static void OnMarks(Player p, ZPackage pkg)
        {
            long owner = 0L;
            try { owner = p.GetPlayerID(); }
            catch (Exception x) { MagiaLog.Site("EhwazPeer.OnMarks#1", x); }
            int n = pkg.ReadInt();
            // A count outside 0..12 is read as zero, so nothing more is read and every mark held
            // for this owner is zeroed below.
            if (n < 0 || n > 12) n = 0;
            int wave = ++s_wave;
            for (int i = 0; i < n; i++)
            {
                long user = pkg.ReadLong();
                long id = pkg.ReadLong();
                Znak z = null;
                for (int k = 0; k < s_znaki.Count; k++)
                {
                    Znak e = s_znaki[k];
                    // A mark is keyed by owner plus both ZDOID parts, so one creature listed by
                    // two senders gets two marks.
                    if (e.Owner == owner && e.User == user && e.Id == (uint)id) { z = e; break; }
                }
                if (z == null)
                {
                    z = new Znak { Owner = owner, User = user, Id = (uint)id };
                    s_znaki.Add(z);
                }
                z.Wave = wave;
                z.Heard = UnityEngine.Time.time;
            }
            // Marks of this owner that this wave did not refresh get Heard 0, which makes Tick
            // remove them.
            for (int i = 0; i < s_znaki.Count; i++)
            {
                Znak z = s_znaki[i];
                if (z.Owner == owner && z.Wave != wave) z.Heard = 0f;
            }
        }

        /// <summary>
        /// Draws one segment in the parent's local space, so the figure moves, scales and turns
        /// with its root. The material made for the segment is stored on a MagiaOwnedMaterial added
        /// to the same object.
        /// </summary>
        private static void Stroke(UnityEngine.Transform parent, UnityEngine.Vector3 a, UnityEngine.Vector3 b)
        {
            var go = new UnityEngine.GameObject("Kreska");
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<UnityEngine.LineRenderer>();
            lr.useWorldSpace = false;
            lr.positionCount = 2;
            lr.startWidth = lr.endWidth = 0.035f;
            lr.numCapVertices = 2;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.startColor = lr.endColor = new UnityEngine.Color(0.78f, 0.86f, 0.45f, 0.9f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var sh = UnityEngine.Shader.Find("Sprites/Default") ?? UnityEngine.Shader.Find("Unlit/Color");
            if (sh != null)
            {
                var m = new UnityEngine.Material(sh);
                lr.sharedMaterial = m;
                go.AddComponent<MagiaOwnedMaterial>().Mat = m;
            }
        }
    }
    /// <summary>
    /// Runs both ticks after each frame's Update; EhwazNet.Tick throttles itself to about once a
    /// second.
    /// </summary>
    internal class EhwazPeerDriver : UnityEngine.MonoBehaviour { private void LateUpdate() { EhwazPeer.Tick(); EhwazNet.Tick(); } }
    internal class EhwazPeerRope : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Starts far in the past, so the rope stays hidden until the first Hear.
        /// </summary>
        private float _heard = -99f;
        private UnityEngine.LineRenderer _rope;
        private UnityEngine.Vector3 _end;
        internal void Hear(UnityEngine.Vector3 end) { _end = end; _heard = UnityEngine.Time.time; }
        private void LateUpdate()
        {
            // The rope hides once 0.45 s pass without a new end point. The LineRenderer is made
            // lazily on the first shown frame and draws in world space, from 1.15 above the player
            // to the received end point.
            if (UnityEngine.Time.time - _heard >= 0.45f) { if (_rope != null) _rope.enabled = false; return; }
            if (_rope == null)
            {
                var go = new UnityEngine.GameObject("EhwazSznurObcy");
                go.transform.SetParent(transform, false);
                _rope = go.AddComponent<UnityEngine.LineRenderer>();
                _rope.positionCount = 2;
                _rope.startWidth = _rope.endWidth = 0.02f;
                _rope.numCapVertices = 2;
                _rope.startColor = _rope.endColor = new UnityEngine.Color(0.78f, 0.86f, 0.45f, 0.9f);
                _rope.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                var sh = UnityEngine.Shader.Find("Sprites/Default") ?? UnityEngine.Shader.Find("Unlit/Color");
                if (sh != null) { var m = new UnityEngine.Material(sh); _rope.sharedMaterial = m; go.AddComponent<MagiaOwnedMaterial>().Mat = m; }
            }
            _rope.enabled = true;
            _rope.SetPosition(0, transform.position + UnityEngine.Vector3.up * 1.15f);
            _rope.SetPosition(1, _end);
        }
    }
}

/*
 * Builds two short visual and gameplay effects. Eng958ExpiryFlash is created through its static
 * Show. It builds 18 line rays, a one-shot spark burst and a point light on one throwaway object,
 * then fades them in Update over 0.18 s before the object destroys itself at 0.26 s.
 * Eng958GromAffix puts a Gromnica slow status effect, with a rate-limited stagger, on a character
 * on the local peer. It then sends a routed RPC so other peers apply the same slow. Two per-target
 * time maps, keyed by Unity instance ID, throttle staggers and RPCs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MagiaRuniczna
{
    internal sealed class Eng958ExpiryFlash : MonoBehaviour
    {
        /// <summary>
        /// Time.time at which the fade reaches zero; Update turns the time left into a 1-to-0
        /// factor.
        /// </summary>
        private float _until;
        private Light _lit;
        private LineRenderer[] _rays;
        private Vector3 _mid;
        private Vector3 _right;
        private Vector3 _fwd;
        /// <summary>
        /// Shared by every flash and created on first use, so repeated flashes reuse one material
        /// instead of making one each.
        /// </summary>
        private static Material s_mat;

        /// <summary>
        /// Used only in the log line that reports the old and new flash length.
        /// </summary>
        private const float FadeWas = 0.5f;
        private const float Fade = 0.18f;
        private const int Rays = 18;

        /// <summary>
        /// Does nothing on a headless instance; any exception is logged rather than thrown to the
        /// caller.
        /// </summary>
        internal static void Show(Vector3 ground, Vector3 fwd, float width, float height)
        {
            if (MagiaEngineer946.Headless956()) return;
            try
            {
                // The direction is checked twice: once before and once after its vertical part is
                // removed. A straight-up vector passes the first check but becomes zero after
                // flattening, so it falls back to world forward.
                if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
                fwd.Normalize();
                // Centres the flash at half the height, with at least 0.6 used: height 2 gives a
                // centre 1 m above ground, and height 0.2 gives 0.3 m.
                Vector3 mid = ground + Vector3.up * (UnityEngine.Mathf.Max(0.6f, height) * 0.5f);
                GameObject go = new GameObject("MR958_TarczaBlask");
                go.transform.position = mid;
                go.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
                go.AddComponent<Eng958ExpiryFlash>().Build(mid, fwd, width, height);
            }
            catch (Exception ex) { MagiaLog.Site("Eng958ExpiryFlash.Show", ex); }
        }

        /// <summary>
        /// Sets the fade deadline first so Update, which runs from the next frame, has a valid time
        /// to work from.
        /// </summary>
        private void Build(Vector3 mid, Vector3 fwd, float width, float height)
        {
            _until = Time.time + Fade;
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo($"Tarcza 4129: blysk bylo {FadeWas:0.00} s, jest {Fade:0.00} s");
            }
            catch (Exception ex) { MagiaLog.Site("Tarcza4129", ex); }
            float radius = 1.45f;
            _mid = mid;
            _fwd = fwd;
            // Up × forward gives the horizontal axis; the rays spin in the vertical plane made by
            // this axis and world up, facing the forward direction.
            _right = Vector3.Cross(Vector3.up, fwd);
            if (_right.sqrMagnitude < 1e-6f) _right = Vector3.right;
            _right.Normalize();

            // Each ray starts as a zero-length segment at the centre; Update places them on every
            // frame.
            _rays = new LineRenderer[Rays];
            Color core = new Color(1.0f, 0.85f, 0.35f, 0.95f);
            Color fade = new Color(1.0f, 0.55f, 0.12f, 0.2f);
            for (int i = 0; i < Rays; i++)
            {
                Vector3[] p = new[] { mid, mid };
                _rays[i] = AddLine("MR958_Promien" + i, p, 0.035f, core, fade);
            }

            ParticleSystem ps = gameObject.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = true;
            main.duration = Fade;
            main.startLifetime = Fade;
            main.startSpeed = 0.35f;
            main.startSize = 0.07f;
            main.startColor = new Color(1f, 0.82f, 0.35f, 1f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 36;
            main.gravityModifier = 0.05f;
            var emission = ps.emission;
            // The continuous rate is zero, so the only particles are one burst of 24 at time 0,
            // all living 0.18 s.
            emission.rateOverTime = (ParticleSystem.MinMaxCurve)0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)24) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // 1.45 × 0.35 = 0.5075, above the 0.15 floor, so the sparks start on a circle about
            // half a metre across.
            shape.radius = UnityEngine.Mathf.Max(0.15f, radius * 0.35f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.95f, 0.65f), 0f),
                    new GradientColorKey(new Color(1f, 0.45f, 0.10f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = g;

            ParticleSystemRenderer pr = gameObject.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                Material pm = Eng957SparkUtil.Mat(new Color(1f, 0.88f, 0.4f, 1f));
                if (pm != null) pr.sharedMaterial = pm;
            }
            ps.Play();

            _lit = gameObject.AddComponent<Light>();
            _lit.color = new Color(1f, 0.78f, 0.30f);
            _lit.intensity = 1.15f;
            // min(2.2, 1.45 + 0.4) gives a light range of 1.85.
            _lit.range = UnityEngine.Mathf.Min(2.2f, radius + 0.4f);
            _lit.shadows = LightShadows.None;

            // The object is destroyed 0.08 s after the fade ends, so rays and light are already at
            // zero alpha and intensity when it goes.
            Destroy(gameObject, 0.26f);
        }

        private LineRenderer AddLine(string name, Vector3[] pts, float width, Color a, Color b)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = pts.Length;
            for (int i = 0; i < pts.Length; i++) line.SetPosition(i, pts[i]);
            line.numCapVertices = 3;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.startWidth = width;
            line.endWidth = width * 0.55f;
            line.startColor = a;
            line.endColor = b;
            // Tries three shaders in turn. If none is found, the line keeps its default material.
            if (s_mat == null)
            {
                Shader sh = Shader.Find("Particles/Standard Unlit")
                            ?? Shader.Find("Legacy Shaders/Particles/Additive")
                            ?? Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    s_mat = new Material(sh);
                    s_mat.color = Color.white;
                }
            }
            if (s_mat != null) line.material = s_mat;
            return line;
        }

        /// <summary>
        /// u runs from 1 at spawn to 0 at the deadline and stays clamped at 0 after that. Light
        /// intensity and ray alpha scale with it.
        /// </summary>
        private void Update()
        {
            float rem = _until - Time.time;
            float u = UnityEngine.Mathf.Clamp01(rem / Fade);
            if (_lit != null) _lit.intensity = 1.15f * u;
            if (_rays == null) return;
            float baseLen = 1.45f;
            // Rays slide outward as u falls. At u = 1 a ray spans 0.2175 to 0.6235 from the
            // centre. At u = 0 it spans 1.2325 to 1.4152, shorter and further out.
            float start = baseLen * (0.15f + 0.7f * (1f - u));
            float end = start + baseLen * 0.28f * (0.45f + 0.55f * u);
            if (end > baseLen) end = baseLen;
            Color core = new Color(1f, 0.85f, 0.35f, 0.95f * u);
            Color fade = new Color(1f, 0.55f, 0.12f, 0.15f * u);
            for (int i = 0; i < _rays.Length; i++)
            {
                var line = _rays[i];
                if (line == null) continue;
                // 18 rays spaced 20° apart make a full ring.
                float ang = i * UnityEngine.Mathf.PI * 2f / _rays.Length;
                Vector3 dir = _right * UnityEngine.Mathf.Cos(ang) + Vector3.up * UnityEngine.Mathf.Sin(ang);
                line.SetPosition(0, _mid + dir * start);
                line.SetPosition(1, _mid + dir * end);
                line.startColor = core;
                line.endColor = fade;
            }
        }
    }

    internal static class Eng958GromAffix
    {
        private const string RpcAffix = "MR_Eng958GromAffix";

        /// <summary>
        /// Last stagger time per character instance ID, for the 1.5 s stagger cooldown.
        /// </summary>
        private static readonly Dictionary<int, float> s_staggerAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> s_rpcAt = new Dictionary<int, float>();
        /// <summary>
        /// Last RPC time per target; non-stagger hits inside this window send nothing.
        /// </summary>
        private const float RpcMinSec = 0.4f; // cap ~2.5 RPC/s na cel

        internal static void Register()
        {
            try
            {
                if (ItemManager.Instance == null) return;
                var se = ScriptableObject.CreateInstance<SE_GromnicaShock>();
                se.name = "SE_GromnicaShock";
                se.m_name = MagiaLang.L("Porażenie", "Shock");
                se.m_tooltip = MagiaLang.L(
                    "Wiązka Gromnicy spowalnia ruch i ataki.",
                    "The Gromnica beam slows movement and attacks.");
                // These values are a template; ApplyLocal resets the TTL to 0.55 on every hit, so
                // the effect ends about 0.55 s after the last hit.
                se.m_ttl = 0.55f;
                se.m_speedModifier = 0f;
                se.m_anim = 1f;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
            catch (Exception ex) { MagiaLog.Site("Eng958GromAffix.Register", ex); }
        }

        internal static void RegisterRpc(ZRoutedRpc inst)
        {
            if (inst == null) return;
            // The payload is the target's ZDOID split into user and id, plus a flags int.
            inst.Register<long, long, int>(RpcAffix, OnRpc);
        }

        internal static void Apply(Character ch, Player atk, Vector3 dir)
        {
            if (ch == null || ch.IsDead()) return;
            bool boss = false;
            try { boss = ch.IsBoss(); } catch (Exception ex) { MagiaLog.Site("Eng958GromAffix.IsBoss", ex); }
            try { ch.IsPlayer(); } catch (Exception ex) { MagiaLog.Site("Eng958GromAffix.IsPlayer", ex); }
            // Once MayHarm refuses, nothing is applied or sent.
            if (!MagiaEngineer946.MayHarm(ch, atk)) return;
            bool staggered = false;
            try { staggered = ApplyLocal(ch, boss, dir, true); }
            catch (Exception ex) { MagiaLog.Site("Eng958GromAffix.Local", ex); }
            // The RPC is sent even when the local apply threw, so other peers still get the slow.
            Send(ch, boss, staggered);
        }

        /// <summary>
        /// Can be called from a local hit, with stagger allowed, or from an RPC, without it. It
        /// returns true only when a stagger was attempted, and Send uses that to skip its throttle.
        /// </summary>
        private static bool ApplyLocal(Character ch, bool boss, Vector3 dir, bool mayStagger)
        {
            if (ch == null || ch.IsDead()) return false;
            float target = MagiaEngineer957Rules.GromSlowOf(boss);
            // The merge amount is one more than the target slow from the rules; for a target of
            // 0.3 it is 1.3.
            float add = 1f + target;
            SEMan sm = ch.GetSEMan();
            if (sm == null) return false;
            var se = sm.GetStatusEffect(SE_GromnicaShock.Hash) as SE_GromnicaShock;
            // When the effect is missing, it is added by hash and then looked up again to get the
            // instance to merge into.
            if (se == null)
            {
                sm.AddStatusEffect(SE_GromnicaShock.Hash, false, 0, 0f, -1);
                se = sm.GetStatusEffect(SE_GromnicaShock.Hash) as SE_GromnicaShock;
            }
            if (se != null)
            {
                se.m_ttl = 0.55f;
                se.Merge(target, add);
            }
            // Bosses and RPC-driven calls refresh the slow only and never stagger.
            if (!mayStagger | boss) return false;
            int id = ch.GetInstanceID();
            float now = Time.time;
            float last;
            // A second hit on the same character within 1.5 s gives no stagger. The time is stored
            // before Stagger runs, so a Stagger that throws still starts the cooldown.
            if (s_staggerAt.TryGetValue(id, out last) && now - last < 1.5f) return false;
            s_staggerAt[id] = now;
            try
            {
                // A near-zero direction falls back to world forward, so the push length is always
                // 0.85.
                Vector3 push = dir.sqrMagnitude > 1e-4f ? dir.normalized * 0.85f : Vector3.forward * 0.85f;
                ch.Stagger(push);
            }
            catch (Exception ex) { MagiaLog.Site("Eng958GromAffix.Stagger", ex); }
            return true;
        }

        private static void Send(Character ch, bool boss, bool stagger)
        {
            try
            {
                if (ZRoutedRpc.instance == null || ch == null) return;
                int id = ch.GetInstanceID();
                float now = Time.time;
                float last;
                // A stagger hit always sends. Other hits on the same target within 0.4 s send
                // nothing, which caps updates at about 2.5 per second per target.
                if (!stagger && s_rpcAt.TryGetValue(id, out last) && now - last < RpcMinSec) return;
                s_rpcAt[id] = now;
                // Both maps are pruned here, since neither has its own cleanup.
                Prune(s_rpcAt, now, 8f);
                Prune(s_staggerAt, now, 8f);

                var nv = ch.GetComponent<ZNetView>();
                if (nv == null || nv.GetZDO() == null) return;
                ZDOID zid = nv.GetZDO().m_uid;
                // Bit 1 marks a boss and bit 2 a stagger. OnRpc reads only the boss bit.
                int flags = (boss ? 1 : 0) | (stagger ? 2 : 0);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAffix, zid.UserID, (long)zid.ID, flags);
            }
            catch (Exception ex) { MagiaLog.Site("Eng958GromAffix.Send", ex); }
        }

        /// <summary>
        /// Pruning starts only once a map has 48 entries. It then drops entries older than the keep
        /// window, collecting keys first because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static void Prune(Dictionary<int, float> map, float now, float keep)
        {
            if (map == null || map.Count < 48) return;
            var drop = new List<int>();
            foreach (var kv in map) if (now - kv.Value > keep) drop.Add(kv.Key);
            for (int i = 0; i < drop.Count; i++) map.Remove(drop[i]);
        }

        private static void OnRpc(long sender, long user, long id, int flags)
        {
            try
            {
                // The sender already applied the effect locally through Apply, so its own copy of
                // the RPC is ignored.
                if (sender == ZDOMan.GetSessionID()) return;
                if (ZNetScene.instance == null) return;
                // Rebuilds the ZDOID from the two longs, casting id back to uint as Send widened
                // it.
                var go = ZNetScene.instance.FindInstance(new ZDOID(user, (uint)id));
                if (go == null) return;
                Character ch = go.GetComponent<Character>();
                if (ch == null) ch = go.GetComponentInParent<Character>();
                if (ch == null || ch.IsDead()) return;
                bool boss = (flags & 1) != 0;
                // Peers receiving the RPC never stagger, since the stagger belongs only to the
                // peer that landed the hit.
                ApplyLocal(ch, boss, Vector3.zero, false);
            }
            catch (Exception ex) { MagiaLog.Site("Eng958GromAffix.OnRpc", ex); }
        }

        /// <summary>
        /// Puts a looping particle object under the character at its centre point and hands it to
        /// the status effect through BindCrackle.
        /// </summary>
        internal static void AttachCrackle(SE_GromnicaShock se, Character ch)
        {
            if (se == null || ch == null) return;
            var go = new GameObject("MR958_GromPorażenie");
            go.transform.SetParent(ch.transform, false);
            go.transform.position = ch.GetCenterPoint();
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.duration = 0.6f;
            main.startLifetime = 0.28f;
            main.startSpeed = 0.35f;
            main.startSize = 0.09f;
            main.startColor = new Color(0.65f, 0.9f, 1f, 0.55f);
            main.maxParticles = 18;
            // World simulation leaves the sparks behind as the character moves, so they trail it
            // instead of sticking to it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0f;
            var emission = ps.emission;
            // With 14 particles per second and a 0.28 s life, about four sparks are alive at once,
            // well below the cap of 18.
            emission.rateOverTime = 14f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.45f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.75f, 0.95f, 1f), 0f),
                    new GradientColorKey(new Color(0.35f, 0.55f, 1f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0.55f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = g;
            var pr = go.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                pr.material = Eng957SparkUtil.Mat(new Color(0.7f, 0.92f, 1f, 0.7f));
                pr.renderMode = ParticleSystemRenderMode.Billboard;
            }
            se.BindCrackle(go);
        }
    }

}

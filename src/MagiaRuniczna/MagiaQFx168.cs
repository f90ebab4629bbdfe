/*
 * Looks up game effect prefabs by name in ZNetScene and hands the name to MagiaGameFx only if the
 * prefab exists and effects are allowed, for a one-shot flash, an attached visual or a sound. Fade
 * winds an effect down and then destroys it. Two shared name sets make each missing or found
 * prefab log once per name. Every spawning path checks Allowed, then Prefab, before calling
 * MagiaGameFx.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Czytelny efekt Q: żadnego włączania ekranu ani blur. Tylko małe prefabrykaty
    /// z tej wersji, zawsze z sensownym kresem życia i bez udawania, że istnieją przy braku.</summary>
    internal static class MagiaQFx168
    {
        /// <summary>
        /// HashSet.Add returns false on a repeat, so each name is warned about, or announced as
        /// found, only the first time.
        /// </summary>
        private static readonly HashSet<string> s_missing = new HashSet<string>();
        private static readonly HashSet<string> s_found = new HashSet<string>();
        /// <summary>
        /// Both the MagiaRuneFx switch and a loaded ZNetScene are required, because no prefab can
        /// be resolved without the scene.
        /// </summary>
        internal static bool Allowed { get { return MagiaRuneFx.On && ZNetScene.instance != null; } }

        internal static GameObject Prefab(string owner, string name)
        {
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) return null;
            GameObject go = null;
            // A throwing lookup is logged, then handled like a missing prefab.
            try { go = ZNetScene.instance.GetPrefab(name); } catch (Exception ex) { MagiaLog.Site("MagiaQFx168.Prefab", ex); }
            if (go == null)
            {
                if (s_missing.Add(name)) MagiaRunicznaPlugin.Log?.LogWarning(owner + ": brak efektu gry „" + name + "” w ZNetScene – efekt pominięty.");
                return null;
            }
            if (s_found.Add(name)) MagiaRunicznaPlugin.Log?.LogInfo(owner + ": efekt gry „" + name + "” znaleziony.");
            return go;
        }

        /// <summary>
        /// Passes noShake as false, so shake is not suppressed.
        /// </summary>
        internal static void Flash(string owner, string name, Vector3 at, float life, float scale) { Flash(owner, name, at, life, scale, false); }
        internal static void Flash(string owner, string name, Vector3 at, float life, float scale, bool noShake)
        {
            if (!Allowed || Prefab(owner, name) == null) return;
            MagiaGameFx.Show(new[] { name }, at, life, scale, true, noShake);
        }

        internal static GameObject Attach(string owner, string name, Transform parent, Vector3 localPos, float scale)
        {
            if (!Allowed || parent == null || Prefab(owner, name) == null) return null;
            return MagiaGameFx.AttachVisual(new[] { name }, parent, localPos, scale);
        }

        internal static void Sound(string owner, string name, Vector3 at, float life, float volMul)
        {
            if (!Allowed || Prefab(owner, name) == null) return;
            MagiaGameFx.ShowSoundOnly(new[] { name }, at, life, volMul, true);
        }

        internal static void Fade(GameObject fx, float after)
        {
            if (fx == null) return;
            try
            {
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true)) if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                foreach (var l in fx.GetComponentsInChildren<Light>(true)) if (l != null) l.enabled = false;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaQFx168.Fade", ex); }
            // The delay is clamped to 0.1–4 s. For example, after = 10 destroys after 4 s, and
            // after = 0 still leaves 0.1 s for particles that have stopped emitting.
            UnityEngine.Object.Destroy(fx, Mathf.Clamp(after, 0.1f, 4f));
        }
    }
}

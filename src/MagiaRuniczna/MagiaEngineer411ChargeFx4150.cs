/*
 * Drives the charge-up feedback for the weapon instance that HeldSpear4147 returns. Each Show call
 * clamps the charge, rebinds when the held object changes, and then scales three effects by the
 * charge: a looping sound, a particle effect, and a one-time burst with a fading point light. All
 * state is static, so only one instance is tracked at a time, and Hide tears it down. Prefab names
 * come from ZNetScene, taking the first existing name in each candidate list, and the effects are
 * spawned with their network views switched off. The flash fades only while Show keeps being
 * called, because TickFlash runs from Show.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaEngineer411ChargeFx4150
    {
        /// <summary>
        /// Candidate names, tried in order; the first prefab that yields an audio clip supplies the
        /// loop sound.
        /// </summary>
        private static readonly string[] ChargeSfx = {
            "sfx_staff_lightning_charge", "sfx_StaffLightning_charge", "sfx_bow_draw" };
        /// <summary>
        /// Candidate names for the looping charge effect; the first existing prefab is used.
        /// </summary>
        private static readonly string[] ChargeVfx = {
            "fx_charred_firestaff_chargeup", "vfx_FrostOrbs", "vfx_HitSparks" };
        /// <summary>
        /// Candidate names for the one-time sound at full charge; the first existing prefab is
        /// used.
        /// </summary>
        private static readonly string[] FullSfx = {
            "sfx_perfectblock", "sfx_dverger_heal_start", "sfx_fader_bell", "sfx_WishbonePing_closer" };
        /// <summary>
        /// Candidate names for the one-time effect at full charge; the first existing prefab is
        /// used.
        /// </summary>
        private static readonly string[] FullVfx = {
            "vfx_perfectblock", "vfx_HitSparks", "vfx_prespawn" };

        /// <summary>
        /// Instance the effects are bound to; Show compares it by reference to detect a swap.
        /// </summary>
        private static GameObject s_on;
        private static GameObject s_loopGo;
        private static GameObject s_vfxGo;
        private static GameObject s_flashGo;
        private static AudioSource s_loop;
        private static AudioClip s_clip;
        private static string s_sfxFrom;
        private static string s_vfxFrom;
        private static string s_fullSfxFrom;
        private static string s_fullVfxFrom;
        private static bool s_looked;
        /// <summary>
        /// Keeps Burst to once per binding; Bind and Hide reset it.
        /// </summary>
        private static bool s_fullPlayed;
        private static Light s_flash;
        /// <summary>
        /// Time.time deadline for the flash, read by TickFlash.
        /// </summary>
        private static float s_flashUntil;
        /// <summary>
        /// Particle systems under s_vfxGo, filled in Bind and cleared by Hide.
        /// </summary>
        private static readonly List<ParticleSystem> s_ps = new List<ParticleSystem>();

        internal static void Show(Player p, float charge)
        {
            try
            {
                if (MagiaEngineer411.Headless4147()) { Hide(); return; }
                // NaN and negatives become 0 and values above 1 become 1, so 1.3 is treated as 1.
                if (charge < 0f || float.IsNaN(charge)) charge = 0f;
                if (charge > 1f) charge = 1f;
                var inst = MagiaEngineer411.HeldSpear4147(p);
                if (inst == null) { Hide(); return; }
                // Effects are parented to the old instance, so they are destroyed before binding
                // the new one.
                if (s_on != inst) { Hide(); Bind(inst); }
                if (s_on == null) return;
                TuneLoop(charge);
                TuneVfx(charge);
                // The 0.999 threshold counts a charge within rounding of 1 as full.
                if (charge >= 0.999f && !s_fullPlayed) Burst(inst);
                TickFlash();
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.LadunekFx", ex); }
        }

        /// <summary>
        /// Hide destroys the spawned objects and resets per-binding state. Resolved prefab names
        /// and s_looked survive, so a later Bind skips the full lookup.
        /// </summary>
        internal static void Hide()
        {
            try
            {
                if (s_loop != null && s_loop.isPlaying) s_loop.Stop();
                if (s_loopGo != null) UnityEngine.Object.Destroy(s_loopGo);
                if (s_vfxGo != null) UnityEngine.Object.Destroy(s_vfxGo);
                if (s_flashGo != null) UnityEngine.Object.Destroy(s_flashGo);
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.LadunekFxHide", ex); }
            // The reset sits outside the try, so state is cleared even if a Destroy throws.
            s_loop = null; s_loopGo = null; s_clip = null;
            s_vfxGo = null; s_ps.Clear();
            s_flash = null; s_flashGo = null; s_flashUntil = 0f;
            s_on = null;
            s_fullPlayed = false;
        }

        private static void Bind(GameObject inst)
        {
            s_on = inst;
            s_fullPlayed = false;
            Resolve();
            // Hide clears s_clip, so the clip is fetched again from the remembered name instead of
            // rescanning every candidate.
            if (s_clip == null && s_sfxFrom != null)
            {
                AudioClip c; string f;
                if (TryClip(new[] { s_sfxFrom }, out c, out f)) s_clip = c;
            }
            Vector3 mid = Mid(inst);
            if (s_clip != null)
            {
                s_loopGo = new GameObject("MR4150_LadunekDzwiek");
                // Parented to the weapon so it moves with it; TuneLoop keeps re-centring it on the
                // mesh.
                s_loopGo.transform.SetParent(inst.transform, false);
                s_loopGo.transform.position = mid;
                var src = s_loopGo.AddComponent<AudioSource>();
                src.clip = s_clip;
                src.loop = true;
                src.playOnAwake = false;
                // Fully 3D with linear falloff between 2 and 28 units; it starts silent until
                // TuneLoop sets the volume.
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.minDistance = 2f;
                src.maxDistance = 28f;
                src.dopplerLevel = 0f;
                src.volume = 0f;
                src.pitch = 0.8f;
                s_loop = src;
            }
            if (s_vfxFrom != null)
            {
                var pref = GetPrefab(s_vfxFrom);
                if (pref != null)
                {
                    s_vfxGo = SpawnLocal(pref, inst.transform, mid, true);
                    // Caches every particle system, including inactive ones, for TuneVfx.
                    if (s_vfxGo != null) { s_ps.Clear(); s_vfxGo.GetComponentsInChildren(true, s_ps); }
                }
            }
        }

        private static void TuneLoop(float charge)
        {
            if (s_loop == null || s_clip == null) return;
            // Volume goes from 0.22 to 0.87 and pitch from 0.8 to 1.35. For example, a charge of
            // 0.5 gives volume 0.545 and pitch 1.075.
            s_loop.volume = 0.22f + 0.65f * charge;
            s_loop.pitch = Mathf.Clamp(0.8f + 0.55f * charge, 0.4f, 2f);
            if (s_on != null) s_loop.transform.position = Mid(s_on);
            // The loop plays only above 0.001 charge, so the 0.22 volume floor is never heard at
            // zero.
            if (charge > 0.001f) { if (!s_loop.isPlaying) s_loop.Play(); }
            else if (s_loop.isPlaying) s_loop.Stop();
        }

        private static void TuneVfx(float charge)
        {
            if (s_vfxGo == null) return;
            // Scale goes from 0.35 to 1.25; a charge of 0.5 gives 0.8.
            float k = 0.35f + 0.9f * charge;
            s_vfxGo.transform.localScale = Vector3.one * k;
            s_vfxGo.transform.position = Mid(s_on);
            // At zero charge the effect is hidden and the particle tuning is skipped.
            s_vfxGo.SetActive(charge > 0.001f);
            if (charge <= 0.001f) return;
            // The emission rate multiplier goes from 0.2 to 2.0 and start size from 0.45 to 1.3.
            float rate = 0.2f + 1.8f * charge;
            float size = 0.45f + 0.85f * charge;
            for (int i = 0; i < s_ps.Count; i++)
            {
                var p = s_ps[i];
                if (p == null) continue;
                var em = p.emission;
                em.rateOverTimeMultiplier = rate;
                var mn = p.main;
                mn.startSizeMultiplier = size;
                if (!p.isPlaying) p.Play();
            }
        }

        /// <summary>
        /// Burst sets the flag first, so a failure partway through does not repeat the burst. It
        /// plays the one-time sound and effect at the mesh centre, then adds an orange point light
        /// that fades over 0.18 s.
        /// </summary>
        private static void Burst(GameObject inst)
        {
            s_fullPlayed = true;
            Vector3 at = Mid(inst);
            if (s_fullSfxFrom != null) PlayOnce(s_fullSfxFrom, at);
            if (s_fullVfxFrom != null) PlayOnce(s_fullVfxFrom, at);
            try
            {
                s_flashGo = new GameObject("MR4150_Blysk");
                s_flashGo.transform.SetParent(inst.transform, false);
                s_flashGo.transform.position = at;
                var l = s_flashGo.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;
                l.color = new Color(1f, 0.48f, 0.08f);
                l.intensity = 8f;
                l.range = 4.5f;
                l.enabled = true;
                s_flash = l;
                s_flashUntil = Time.time + 0.18f;
            }
            catch (Exception ex) { MagiaLog.Site("Eng411.LadunekBlysk", ex); }
            MagiaLog.Once("wlocznia.4150.pelny",
                "Wlocznia 4150: pelny ladunek sfx=" + (s_fullSfxFrom ?? "brak")
                + " vfx=" + (s_fullVfxFrom ?? "brak"), LogLevel.Info);
        }

        private static void TickFlash()
        {
            if (s_flash == null) return;
            float left = s_flashUntil - Time.time;
            if (left <= 0f)
            {
                if (s_flashGo != null) UnityEngine.Object.Destroy(s_flashGo);
                s_flashGo = null; s_flash = null;
                return;
            }
            // The light fades linearly; with 0.09 s left the intensity is 4.
            s_flash.intensity = 8f * Mathf.Clamp01(left / 0.18f);
        }

        /// <summary>
        /// Resolve fills all four prefab names from the candidate lists. It is skipped when
        /// ZNetScene is absent, or when an earlier pass already found a charge sound or effect, so
        /// a pass that found neither is retried on the next Bind.
        /// </summary>
        private static void Resolve()
        {
            if (s_looked && s_sfxFrom != null || s_looked && s_vfxFrom != null || ZNetScene.instance == null)
                return;
            if (ZNetScene.instance == null) return;
            s_looked = true;
            AudioClip c;
            string from;
            if (TryClip(ChargeSfx, out c, out from)) { s_clip = c; s_sfxFrom = from; }
            s_vfxFrom = FirstPrefab(ChargeVfx);
            s_fullSfxFrom = FirstPrefab(FullSfx);
            s_fullVfxFrom = FirstPrefab(FullVfx);
            MagiaLog.Once("wlocznia.4150.prefab",
                "Wlocznia 4150: ladunek sfx=" + (s_sfxFrom ?? "brak")
                + " vfx=" + (s_vfxFrom ?? "brak")
                + " pelny sfx=" + (s_fullSfxFrom ?? "brak")
                + " vfx=" + (s_fullVfxFrom ?? "brak"), LogLevel.Info);
        }

        /// <summary>
        /// TryClip returns the first candidate prefab that holds a clip. It takes the first
        /// non-null ZSFX clip, falls back to the AudioSource clip, and reports which name matched.
        /// </summary>
        private static bool TryClip(string[] names, out AudioClip clip, out string from)
        {
            clip = null; from = null;
            if (ZNetScene.instance == null) return false;
            for (int i = 0; i < names.Length; i++)
            {
                var pref = GetPrefab(names[i]);
                if (pref == null) continue;
                var zsfx = pref.GetComponentInChildren<ZSFX>(true);
                var asrc = pref.GetComponentInChildren<AudioSource>(true);
                AudioClip c = null;
                if (zsfx != null && zsfx.m_audioClips != null)
                    for (int k = 0; k < zsfx.m_audioClips.Length; k++)
                        if (zsfx.m_audioClips[k] != null) { c = zsfx.m_audioClips[k]; break; }
                if (c == null && asrc != null) c = asrc.clip;
                if (c == null) continue;
                clip = c; from = names[i];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first name ZNetScene knows, or null when none exist.
        /// </summary>
        private static string FirstPrefab(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
                if (GetPrefab(names[i]) != null) return names[i];
            return null;
        }

        private static GameObject GetPrefab(string name)
        {
            // An empty name, a missing scene or a thrown lookup each give null; the exception is
            // logged.
            if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) return null;
            try { return ZNetScene.instance.GetPrefab(name); }
            catch (Exception ex) { MagiaLog.Site("Eng411.LadunekPrefab " + name, ex); return null; }
        }

        private static void PlayOnce(string name, Vector3 at)
        {
            var pref = GetPrefab(name);
            if (pref == null) return;
            // Spawned unparented and without keepAlive, so the prefab's own timed destruction
            // still removes it.
            SpawnLocal(pref, null, at, false);
        }

        /// <summary>
        /// SpawnLocal sets ZNetView.m_forceDisableInit during Instantiate and disables every
        /// ZNetView on the copy, then restores the flag in finally, even on failure. With keepAlive
        /// it strips TimedDestruction and loops the particles, so the effect lasts while it is
        /// bound.
        /// </summary>
        private static GameObject SpawnLocal(GameObject pref, Transform parent, Vector3 worldPos, bool keepAlive)
        {
            bool old = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                var go = UnityEngine.Object.Instantiate(pref, worldPos,
                    parent != null ? parent.rotation : Quaternion.identity);
                go.name = "MR4150_" + pref.name;
                // Keeping the world position preserves worldPos and the parent's rotation given to
                // Instantiate.
                if (parent != null) go.transform.SetParent(parent, true);
                foreach (var nv in go.GetComponentsInChildren<ZNetView>(true))
                    if (nv != null) nv.enabled = false;
                if (keepAlive)
                {
                    foreach (var td in go.GetComponentsInChildren<TimedDestruction>(true))
                    {
                        if (td == null) continue;
                        td.enabled = false;
                        UnityEngine.Object.Destroy(td);
                    }
                    foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        if (ps == null) continue;
                        var main = ps.main;
                        main.loop = true;
                        if (!ps.isPlaying) ps.Play();
                    }
                }
                return go;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Eng411.LadunekSpawn " + (pref != null ? pref.name : "?"), ex);
                return null;
            }
            finally { ZNetView.m_forceDisableInit = old; }
        }

        /// <summary>
        /// Mid returns the bounds centre of the last MeshRenderer under inst, or of the first one
        /// whose mesh or object is named "default". With no renderers it returns the transform
        /// position, and for a null inst it returns the origin.
        /// </summary>
        private static Vector3 Mid(GameObject inst)
        {
            if (inst == null) return Vector3.zero;
            var renderers = inst.GetComponentsInChildren<MeshRenderer>(true);
            Vector3 fb = inst.transform.position;
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null) continue;
                var mf = r.GetComponent<MeshFilter>();
                string mesh = mf != null && mf.sharedMesh != null ? mf.sharedMesh.name : "";
                string goName = (r.gameObject.name) ?? "";
                Vector3 c = r.bounds.center;
                fb = c;
                if (mesh == "default" || goName == "default") break;
            }
            return fb;
        }
    }
}

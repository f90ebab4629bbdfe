/*
 * Builds short procedural sounds for the converter and plays them at a world position: open and
 * close stone clicks, a thunder clip and a hum of chosen length. Sample arrays come from rule
 * classes and are packed into mono 22050 Hz clips through a reflected SetData call. Each clip is
 * played from a temporary GameObject carrying a 3D AudioSource, routed to a mixer group that is
 * looked up once. The click and thunder clips are cached in static fields, while each hum clip is
 * built per call and destroyed after it plays. Every successful play increments Played, and
 * exceptions are logged and turned into a false return.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace MagiaRuniczna
{
    internal static class MagiaConverterSound
    {
        /// <summary>
        /// Click clips are built lazily by Play on first use for each kind and then reused for
        /// every later play.
        /// </summary>
        private static AudioClip s_open;
        private static AudioClip s_close;
        /// <summary>
        /// Shared by Make and FromSamples so the reflection lookup runs once; if it stays null,
        /// clips are still returned but carry no sample data.
        /// </summary>
        private static MethodInfo s_setData;
        private static AudioMixerGroup s_mixer;
        /// <summary>
        /// Set only after AudioMan exists, so calls made before the audio manager is up retry
        /// later; after that the stored result, even null, is reused.
        /// </summary>
        private static bool s_mixerTried;
        internal static int Played;
        private static AudioClip s_thunder;

        /// <summary>
        /// Clip length equals the sample count at 22050 Hz, so for example 11025 samples give a 0.5
        /// s click.
        /// </summary>
        private static AudioClip Make(bool open)
        {
            float[] samples = MagiaConverterRules.StoneClick(open);
            AudioClip clip = AudioClip.Create(open ? "MR_PrzetwornikOtwarcie" : "MR_PrzetwornikZamkniecie", samples.Length, 1, 22050, false);
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(float[]), typeof(int) }, null);
            if (s_setData != null)
                s_setData.Invoke(clip, new object[] { samples, 0 });
            return clip;
        }

        /// <summary>
        /// Prefers the first mixer group whose name matches "SFX" in the master mixer and falls
        /// back to the ambient mixer; on an exception the value found so far, possibly null, is
        /// returned.
        /// </summary>
        private static AudioMixerGroup Mixer()
        {
            if (s_mixerTried)
                return s_mixer;
            if (AudioMan.instance == null)
                return null;
            // Set before the try, so a lookup that throws is logged once and not repeated on every
            // play.
            s_mixerTried = true;
            try
            {
                AudioMixer master = AudioMan.instance.m_masterMixer;
                if (master != null)
                {
                    AudioMixerGroup[] groups = master.FindMatchingGroups("SFX");
                    if (groups != null && groups.Length != 0)
                        s_mixer = groups[0];
                }
                if (s_mixer == null)
                    s_mixer = AudioMan.instance.m_ambientMixer;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaConverterSound.Mixer", ex);
            }
            return s_mixer;
        }

        /// <summary>
        /// The thunder clip is cached and never destroyed; it is heard up to 60 m with no extra
        /// lift, so it sits 0.4 m above the point.
        /// </summary>
        internal static bool PlayThunder(Vector3 at)
        {
            try
            {
                if (s_thunder == null)
                    s_thunder = FromSamples("MR_PrzetwornikGrzmot", MagiaConverterLightRules.Thunder(), 22050);
                return PlayClip(s_thunder, at, 0.85f, 60f, 0f, false);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaConverterSound.Thunder", ex);
                return false;
            }
        }

        internal static bool PlayHum(Vector3 at, float seconds)
        {
            try
            {
                // A new hum clip is built for every call, so destroyClip is true to free it after
                // playback; the lift of 0.4 places the source 0.8 m above the point.
                return PlayClip(FromSamples("MR_PrzetwornikSzum", MagiaConverterLightRules.Hum(seconds), 22050), at, 0.6f, 30f, 0.4f, true);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaConverterSound.Hum", ex);
                return false;
            }
        }

        private static AudioClip FromSamples(string name, float[] data, int rate)
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, rate, false);
            if (s_setData == null)
                s_setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(float[]), typeof(int) }, null);
            if (s_setData != null)
                s_setData.Invoke(clip, new object[] { data, 0 });
            return clip;
        }

        /// <summary>
        /// Places the source 0.4 m plus lift above the point, fully 3D with linear rolloff from 3 m
        /// to maxDistance and no Doppler effect.
        /// </summary>
        private static bool PlayClip(AudioClip clip, Vector3 at, float volume, float maxDistance, float lift, bool destroyClip = false)
        {
            if (clip == null)
                return false;
            GameObject go = new GameObject("MR_PrzetwornikDzwiek");
            go.transform.position = at + Vector3.up * (0.4f + lift);
            AudioSource source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            AudioMixerGroup group = Mixer();
            if (group != null)
                source.outputAudioMixerGroup = group;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = maxDistance;
            source.dopplerLevel = 0f;
            source.clip = clip;
            source.volume = volume;
            source.Play();
            // The GameObject outlives the clip by 0.3 s so playback is not cut off.
            UnityEngine.Object.Destroy(go, clip.length + 0.3f);
            if (destroyClip)
                UnityEngine.Object.Destroy(clip, clip.length + 0.4f);
            Played++;
            return true;
        }

        /// <summary>
        /// Uses the same source setup as PlayClip but with a fixed 24 m range, no lift and a volume
        /// of 0.55 for open or 0.45 for close; cached clips are never destroyed.
        /// </summary>
        internal static bool Play(Vector3 at, bool open)
        {
            try
            {
                AudioClip clip;
                if (open)
                {
                    if (s_open == null)
                        s_open = Make(true);
                    clip = s_open;
                }
                else
                {
                    if (s_close == null)
                        s_close = Make(false);
                    clip = s_close;
                }
                if (clip == null)
                    return false;
                GameObject go = new GameObject("MR_PrzetwornikDzwiek");
                go.transform.position = at + Vector3.up * 0.4f;
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                AudioMixerGroup group = Mixer();
                if (group != null)
                    source.outputAudioMixerGroup = group;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 3f;
                source.maxDistance = 24f;
                source.dopplerLevel = 0f;
                source.clip = clip;
                source.volume = open ? 0.55f : 0.45f;
                source.Play();
                UnityEngine.Object.Destroy(go, clip.length + 0.3f);
                Played++;
                return true;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaConverterSound.Play", ex);
                return false;
            }
        }
    }
}

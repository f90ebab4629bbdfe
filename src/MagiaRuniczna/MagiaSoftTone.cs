/*
 * Builds every sound for five rune voices and an ice slash in memory. Small generators fill float
 * sample arrays, Pack scales each array to a fixed peak and writes it into a mono AudioClip, and
 * Clip or IceSlashClip caches the result in a static field, so each clip is synthesized once.
 * BeginHold and EndHold drive one looping 2D AudioSource per voice; it is attached to whichever
 * host is passed on the first BeginHold for that voice and reused afterwards. Play and
 * PlayIceSlash spawn a temporary positioned GameObject per sound and schedule its destruction
 * after the clip ends. EnsureBed maintains a looping 3D source that the caller keeps and passes
 * back on every call, gated by BedsEnabled.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    // Magia Runiczna: krotkie dzwieki 5 run + petle "stoja" przy stacjach. Bez plikow:
    // kazdy dzwiek jest liczony i skladany w pamieci.
    // Laguz plynie, Ingwaz stuka, Dagaz budzi, Gebo wymienia, Ehwaz laczy.
    internal static class MagiaSoftTone
    {
        /// <summary>
        /// Sample rate in Hz for every generated clip. Lengths are Rate times seconds, so the 2 s
        /// loops hold 44100 samples and the 0.30 s ice slash holds 6615.
        /// </summary>
        private const int Rate = 22050;

        /// <summary>
        /// Reflected AudioClip.SetData(float[], int), looked up on the first Pack and reused. If
        /// the lookup yields null, Pack skips writing and returns the clip without samples.
        /// </summary>
        private static MethodInfo s_setData;
        /// <summary>
        /// Clip cache with four entries per voice: hold loop, placement, removal and station bed.
        /// Each stays null until Clip first asks for it, and the same instance is returned from
        /// then on.
        /// </summary>
        private static AudioClip s_laguzHold, s_laguzPlace, s_laguzGone, s_laguzBed;
        private static AudioClip s_ingwazHold, s_ingwazPlace, s_ingwazGone, s_ingwazBed;
        private static AudioClip s_dagazHold, s_dagazPlace, s_dagazGone, s_dagazBed;
        private static AudioClip s_geboHold, s_geboPlace, s_geboGone, s_geboBed;
        private static AudioClip s_ehwazHold, s_ehwazPlace, s_ehwazGone, s_ehwazBed;
        /// <summary>
        /// One looping hold source per voice, created by Hum on the first BeginHold for that voice
        /// and kept even when later calls pass another host.
        /// </summary>
        private static AudioSource s_laguzHum, s_ingwazHum, s_dagazHum, s_geboHum, s_ehwazHum;
        /// <summary>
        /// Hum, HumOf and ClipName test the first four values and treat anything else as Ehwaz,
        /// while Clip treats anything other than Laguz, Dagaz, Gebo and Ehwaz as Ingwaz.
        /// </summary>
        internal enum Voice
        {
            Laguz,
            Ingwaz,
            Dagaz,
            Gebo,
            Ehwaz
        }

        /// <summary>
        /// Readonly gate read only by EnsureBed. While it is false, EnsureBed stops and mutes a
        /// source it is given or finds, and never adds one.
        /// </summary>
        internal static readonly bool BedsEnabled;

        /// <summary>
        /// Starts or refreshes the hold loop for a voice. Volumes at or under 0.001 are ignored,
        /// and the source volume is 22% of the request, so 1.0 plays at 0.22. Calling it every
        /// frame works because Play runs only when the source is not already playing.
        /// </summary>
        internal static void BeginHold(Voice voice, GameObject host, float volume)
        {
            if (host == null || volume <= 0.001f)
            {
                return;
            }

            // The host matters only on the first call for this voice; later calls get the cached
            // source whatever host they pass.
            AudioSource src = Hum(voice, host);
            if (src == null)
            {
                return;
            }

            // hold=true selects the 2 s hold loop. Loop is set here because HostSource leaves it
            // unset.
            src.clip = Clip(voice, true, false, false);
            src.volume = volume * 0.22f;
            src.loop = true;
            if (!src.isPlaying)
            {
                src.Play();
            }
        }

        /// <summary>
        /// Stops the voice's shared hold source but keeps its component for the next BeginHold.
        /// Does nothing if BeginHold never created one.
        /// </summary>
        internal static void EndHold(Voice voice)
        {
            AudioSource src = HumOf(voice);
            if (src != null && src.isPlaying)
            {
                src.Stop();
            }
        }

        /// <summary>
        /// One-shot positional sound. placed picks the placement clip, otherwise the removal clip,
        /// and the volume is scaled by 0.55 or 0.45 respectively.
        /// </summary>
        internal static void Play(Voice voice, Vector3 pos, bool placed, float volume)
        {
            if (volume <= 0.001f)
            {
                return;
            }

            AudioClip clip = placed ? Clip(voice, false, true, false) : Clip(voice, false, false, true);
            if (clip == null)
            {
                return;
            }

            GameObject go = new GameObject(ClipName(voice)) { transform = { position = pos } };
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Fully 3D with linear rolloff, so the sound is at full volume within 2 m and silent
            // at 22 m. Doppler is off, so listener movement causes no pitch shift.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = 22f;
            src.dopplerLevel = 0f;
            src.clip = clip;
            src.volume = volume * (placed ? 0.55f : 0.45f);
            src.Play();
            // The GameObject is removed 0.25 s after the clip's length, so each call leaves
            // nothing behind.
            UnityEngine.Object.Destroy(go, clip.length + 0.25f);
        }

        // LaguzLodDzwiek: miekkie cieciowe "fss" lodu z krotka kropla na poczatku.
        // Cichnie wykladniczo, klip trwa 0,30 s.
        private static AudioClip s_iceSlash;
        /// <summary>
        /// Synthesized on first access and cached; PlayIceSlash goes through this property.
        /// </summary>
        internal static AudioClip IceSlashClip
        {
            get { return s_iceSlash ?? (s_iceSlash = Ice("LaguzLodoweCiecie")); }
        }

        /// <summary>
        /// Same pattern as Play, but with the ice clip, a 24 m silent distance and 60% of the
        /// requested volume.
        /// </summary>
        internal static void PlayIceSlash(Vector3 pos, float volume)
        {
            if (volume <= 0.001f)
            {
                return;
            }

            AudioClip clip = IceSlashClip;
            if (clip == null)
            {
                return;
            }

            GameObject go = new GameObject("LaguzLodDzwiek") { transform = { position = pos } };
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = 24f;
            src.dopplerLevel = 0f;
            src.clip = clip;
            src.volume = volume * 0.6f;
            src.Play();
            UnityEngine.Object.Destroy(go, clip.length + 0.25f);
        }

        /// <summary>
        /// Mixes three layers under a 3 ms attack. The first is differenced white noise decaying as
        /// exp(-28t). The second is a tone gliding from 3400 to 1900 Hz, with a partial at 2.01
        /// times its phase, decaying as exp(-16t). The third is a 5200 Hz blip decaying as
        /// exp(-60t), nearly gone after 50 ms.
        /// </summary>
        private static AudioClip Ice(string name)
        {
            int n = 6615; // 0,30 s
            float[] data = new float[n];
            // Fixed seed, so every call produces the same noise sequence and an identical clip.
            System.Random rnd = new System.Random(133);
            float prev = 0f, ph = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                // Linear ramp from 0 to 1 over the first 0.003 s, about 66 samples, so the clip
                // does not start with a jump.
                float atk = Mathf.Clamp01(t / 0.003f);
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0);
                // Subtracting the previous noise sample tilts the noise toward high frequencies,
                // giving the hiss.
                float diff = noise - prev;
                prev = noise;
                // spadajaca syczaca czestotliwosc -> "fss" ciecia
                float f = Mathf.Lerp(3400f, 1900f, Mathf.Clamp01(t / 0.3f));
                // Phase is accumulated sample by sample, so the glide stays continuous as f
                // changes; 6.2831855 is 2π.
                ph += 6.2831855f * f / Rate;
                float tone = Mathf.Sin(ph) + 0.35f * Mathf.Sin(ph * 2.01f);
                // krotka, cicha kropla na samym poczatku
                float drop = Mathf.Sin(2f * Mathf.PI * 5200f * t) * Mathf.Exp(-t * 60f);
                data[i] = atk * (0.55f * diff * Mathf.Exp(-t * 28f) + 0.5f * tone * Mathf.Exp(-t * 16f) + 0.35f * drop);
            }

            // Forces the final sample to silence. Pack only scales, so it stays zero and the clip
            // ends without a step.
            data[n - 1] = 0f;
            return Pack(name, data, 0.42f);
        }

        /// <summary>
        /// Caller-owned station bed: pass the source returned last time as have, and keep the
        /// return value. A null host returns have untouched.
        /// </summary>
        internal static AudioSource EnsureBed(Voice voice, GameObject host, AudioSource have,
            float hear, float volume)
        {
            if (host == null)
            {
                return have;
            }

            if (have == null)
            {
                // With nothing passed in, an AudioSource already on the host is reused instead of
                // adding another one.
                have = host.GetComponent<AudioSource>();
            }

            if (!BedsEnabled)
            {
                if (have != null && have.isPlaying)
                {
                    have.volume = 0f;
                    have.Stop();
                }

                return have;
            }

            // Near-zero volume mutes but does not stop, so raising the volume later resumes the
            // loop without a restart.
            if (volume <= 0.001f)
            {
                if (have != null)
                {
                    have.volume = 0f;
                }

                return have;
            }

            // Only a source added here receives the bed clip and Play. A source passed in or found
            // on the host keeps its own clip and play state, and only its distance and volume are
            // updated below.
            if (have == null)
            {
                have = host.AddComponent<AudioSource>();
                have.playOnAwake = false;
                have.loop = true;
                have.spatialBlend = 1f;
                have.rolloffMode = AudioRolloffMode.Linear;
                have.minDistance = 2f;
                have.dopplerLevel = 0f;
                have.clip = Clip(voice, false, false, false);
                have.Play();
            }

            // Hearing range is never below 8 m: hear 5 gives 8, and hear 15 gives 15.
            have.maxDistance = Mathf.Max(8f, hear);
            // Beds play at 12% of the request, quieter than the 22% hold loops.
            have.volume = volume * 0.12f;
            return have;
        }

        /// <summary>
        /// Lazily creates the voice's hold source on the given host via HostSource. The final
        /// branch serves Ehwaz and any other value.
        /// </summary>
        private static AudioSource Hum(Voice voice, GameObject host)
        {
            if (voice == Voice.Laguz)
            {
                if (s_laguzHum == null)
                {
                    s_laguzHum = HostSource(host);
                }

                return s_laguzHum;
            }

            if (voice == Voice.Ingwaz)
            {
                if (s_ingwazHum == null)
                {
                    s_ingwazHum = HostSource(host);
                }

                return s_ingwazHum;
            }

            if (voice == Voice.Dagaz)
            {
                if (s_dagazHum == null)
                {
                    s_dagazHum = HostSource(host);
                }

                return s_dagazHum;
            }

            if (voice == Voice.Gebo)
            {
                if (s_geboHum == null)
                {
                    s_geboHum = HostSource(host);
                }

                return s_geboHum;
            }

            if (s_ehwazHum == null)
            {
                s_ehwazHum = HostSource(host);
            }

            return s_ehwazHum;
        }

        /// <summary>
        /// Read-only twin of Hum: it returns the cached source or null and never creates one, which
        /// lets EndHold run before any BeginHold.
        /// </summary>
        private static AudioSource HumOf(Voice voice)
        {
            if (voice == Voice.Laguz)
            {
                return s_laguzHum;
            }

            if (voice == Voice.Ingwaz)
            {
                return s_ingwazHum;
            }

            if (voice == Voice.Dagaz)
            {
                return s_dagazHum;
            }

            if (voice == Voice.Gebo)
            {
                return s_geboHum;
            }

            return s_ehwazHum;
        }

        /// <summary>
        /// Name of the temporary GameObject that Play creates.
        /// </summary>
        private static string ClipName(Voice voice)
        {
            if (voice == Voice.Laguz)
            {
                return "LaguzDzwiek";
            }

            if (voice == Voice.Ingwaz)
            {
                return "IngwazDzwiek";
            }

            if (voice == Voice.Dagaz)
            {
                return "DagazDzwiek";
            }

            if (voice == Voice.Gebo)
            {
                return "GeboDzwiek";
            }

            return "EhwazDzwiek";
        }

        /// <summary>
        /// Adds a new component on each call and leaves loop to the caller. spatialBlend 0 makes
        /// the source 2D, so the hold loop sounds the same wherever the listener is.
        /// </summary>
        private static AudioSource HostSource(GameObject host)
        {
            AudioSource s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.dopplerLevel = 0f;
            return s;
        }

        /// <summary>
        /// The flags are tested in the order hold, placed, gone, so the first true one wins, and
        /// all false means the station bed. Each branch synthesizes on first use and caches the
        /// result. Gebo builds its placement and removal clips with the same Exchange generator, so
        /// they differ only in name.
        /// </summary>
        private static AudioClip Clip(Voice voice, bool hold, bool placed, bool gone)
        {
            if (voice == Voice.Laguz)
            {
                if (hold)
                {
                    return s_laguzHold ?? (s_laguzHold = Loop("LaguzLaduje", 110f, 165f, 220f));
                }

                if (placed)
                {
                    return s_laguzPlace ?? (s_laguzPlace = Rise("LaguzStawia"));
                }

                if (gone)
                {
                    return s_laguzGone ?? (s_laguzGone = Fall("LaguzZdejmuje"));
                }

                return s_laguzBed ?? (s_laguzBed = Loop("LaguzStoi", 82f, 123f, 164f));
            }

            if (voice == Voice.Dagaz)
            {
                if (hold)
                {
                    return s_dagazHold ?? (s_dagazHold = Loop("DagazLaduje", 392f, 494f, 587f));
                }

                if (placed)
                {
                    return s_dagazPlace ?? (s_dagazPlace = Dawn("DagazStawia"));
                }

                if (gone)
                {
                    return s_dagazGone ?? (s_dagazGone = Fall("DagazZdejmuje"));
                }

                return s_dagazBed ?? (s_dagazBed = Loop("DagazStoi", 330f, 392f, 494f));
            }

            if (voice == Voice.Gebo)
            {
                if (hold)
                {
                    return s_geboHold ?? (s_geboHold = Loop("GeboLaduje", 262f, 392f, 523f));
                }

                if (placed)
                {
                    return s_geboPlace ?? (s_geboPlace = Exchange("GeboStawia"));
                }

                if (gone)
                {
                    return s_geboGone ?? (s_geboGone = Exchange("GeboZdejmuje"));
                }

                return s_geboBed ?? (s_geboBed = Loop("GeboStoi", 196f, 262f, 330f));
            }

            if (voice == Voice.Ehwaz)
            {
                if (hold)
                {
                    return s_ehwazHold ?? (s_ehwazHold = Loop("EhwazLaduje", 146f, 220f, 294f));
                }

                if (placed)
                {
                    return s_ehwazPlace ?? (s_ehwazPlace = Exchange("EhwazLaczy"));
                }

                if (gone)
                {
                    return s_ehwazGone ?? (s_ehwazGone = Fall("EhwazPuszcza"));
                }

                return s_ehwazBed ?? (s_ehwazBed = Loop("EhwazStoi", 110f, 165f, 220f));
            }

            // Ingwaz, and any value not matched above, lands here.
            if (hold)
            {
                return s_ingwazHold ?? (s_ingwazHold = Loop("IngwazLaduje", 98f, 146f, 196f));
            }

            if (placed)
            {
                // Knock at 140 Hz for placing and 70 Hz for removing; the second strike is at 0.75
                // of that, 105 or 52.5 Hz.
                return s_ingwazPlace ?? (s_ingwazPlace = Knock("IngwazStawia", 140f));
            }

            if (gone)
            {
                return s_ingwazGone ?? (s_ingwazGone = Knock("IngwazZdejmuje", 70f));
            }

            return s_ingwazBed ?? (s_ingwazBed = Loop("IngwazStoi", 73f, 110f, 146f));
        }

        /// <summary>
        /// Three sines weighted 1, 0.45 and 0.2. Every frequency passed in is a whole number of Hz,
        /// so each sine completes whole cycles in exactly 2 s and the loop wraps without a jump;
        /// 110 Hz, for example, gives 220 cycles.
        /// </summary>
        private static AudioClip Loop(string name, float a, float b, float c)
        {
            // 2 s, ciepla skala, plynnie do poczatku.
            int n = Rate * 2;
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float v = Mathf.Sin(2f * Mathf.PI * a * t) + 0.45f * Mathf.Sin(2f * Mathf.PI * b * t)
                    + 0.2f * Mathf.Sin(2f * Mathf.PI * c * t);
                // Gain follows sin(πt), one full cycle over the 2 s: 0.72 at the start, 1.0 at 0.5
                // s, 0.72 at 1 s, 0.44 at 1.5 s, and back to 0.72 at the seam.
                v *= 0.72f + 0.28f * Mathf.Sin(Mathf.PI * t);     // laguna ciszy co dwie sekundy
                d[i] = v;
            }

            return Pack(name, d, 0.2f);
        }

        /// <summary>
        /// 0.7 s (15435 samples) of a sine whose f is interpolated from 180 toward 420 Hz. It
        /// decays with a 0.35 s time constant, so the tail is at exp(-2), about 13.5%.
        /// </summary>
        private static AudioClip Rise(string name)
        {
            int n = Rate * 7 / 10;
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float f = Mathf.Lerp(180f, 420f, t / 0.7f);
                d[i] = Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Exp(-t / 0.35f);
            }

            return Pack(name, d, 0.4f);
        }

        /// <summary>
        /// 0.55 s, truncated to 12127 samples, with f interpolated from 280 down to 90 Hz and a
        /// 0.22 s decay that leaves about 8% at the end.
        /// </summary>
        private static AudioClip Fall(string name)
        {
            int n = (int)(Rate * 0.55f); // 0,55 s
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float f = Mathf.Lerp(280f, 90f, t / 0.55f);
                d[i] = Mathf.Sin(2f * Mathf.PI * f * t) * Mathf.Exp(-t / 0.22f);
            }

            return Pack(name, d, 0.35f);
        }

        // Dagaz: swit - akord dzwiekow wygasajacych od najnizszego do najwyzszego.
        private static AudioClip Dawn(string name)
        {
            // 0.8 s (17640 samples) holding the sum of four partials.
            int n = Rate * 8 / 10;
            float[] d = new float[n];
            float[] f = { 523f, 659f, 784f, 1046f };
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float v = 0f;
                for (int k = 0; k < f.Length; k++)
                {
                    // Partial k has weight 1/(k+1) and decay constant 0.45 - 0.08k, giving 0.45,
                    // 0.37, 0.29 and 0.21 s, so higher partials are quieter and die sooner.
                    v += (1f / (k + 1)) * Mathf.Exp(-t / (0.45f - k * 0.08f)) * Mathf.Sin(2f * Mathf.PI * f[k] * t);
                }

                // 10 ms linear attack on the summed partials.
                d[i] = v * Mathf.Clamp01(t / 0.01f);
            }

            return Pack(name, d, 0.38f);
        }

        // Gebo: przerzucenie - blysk, wymiana, echo zwrotne.
        private static AudioClip Exchange(string name)
        {
            // 0.55 s: a 392 Hz tone decays over 0.28 s from the start, then at 0.12 s a 523 Hz
            // tone at 0.7 weight enters and decays over 0.22 s.
            int n = (int)(Rate * 0.55f);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float spark = Mathf.Exp(-t / 0.28f) * Mathf.Sin(2f * Mathf.PI * 392f * t);
                float back = 0f;
                if (t > 0.12f)
                {
                    // The second tone uses its own time origin, so it starts at phase zero instead
                    // of mid-cycle.
                    float t2 = t - 0.12f;
                    back = 0.7f * Mathf.Exp(-t2 / 0.22f) * Mathf.Sin(2f * Mathf.PI * 523f * t2);
                }

                // 8 ms attack on the whole mix.
                d[i] = (spark + back) * Mathf.Clamp01(t / 0.008f);
            }

            return Pack(name, d, 0.36f);
        }

        // Ingwaz: dwa stuki (drugi nizszy, po 0,12 s).
        private static AudioClip Knock(string name, float freq = 140f)
        {
            // 0.35 s, truncated to 7717 samples. The first strike decays over 0.06 s, so it is
            // down to exp(-2) by the time the second begins.
            int n = Rate * 7 / 20;
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / Rate;
                float a = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t / 0.06f);
                float b = 0f;
                // Second strike from 0.12 s: 0.75 of the pitch, weight 0.55, 0.08 s decay, timed
                // from its own start.
                if (t > 0.12f)
                {
                    float t2 = t - 0.12f;
                    b = 0.55f * Mathf.Sin(2f * Mathf.PI * (freq * 0.75f) * t2) * Mathf.Exp(-t2 / 0.08f);
                }

                d[i] = a + b;
            }

            return Pack(name, d, 0.45f);
        }

        /// <summary>
        /// Scales d in place so its largest absolute sample equals peak, then wraps it in a mono,
        /// non-streamed clip at Rate. For example, a loop peaking at 1.5 with peak 0.2 is
        /// multiplied by about 0.133.
        /// </summary>
        private static AudioClip Pack(string name, float[] d, float peak)
        {
            // Starting above zero keeps the division defined for all-zero data, which then stays
            // zero.
            float max = 0.0001f;
            for (int i = 0; i < d.Length; i++)
            {
                max = Mathf.Max(max, Mathf.Abs(d[i]));
            }

            float k = peak / max;
            for (int i = 0; i < d.Length; i++)
            {
                d[i] *= k;
            }

            AudioClip clip = AudioClip.Create(name, d.Length, 1, Rate, false);
            if (s_setData == null)
            {
                // Looks up the public instance overload taking (float[], int) once and caches it
                // in s_setData.
                s_setData = typeof(AudioClip).GetMethod("SetData",
                    BindingFlags.Public | BindingFlags.Instance, null,
                    new[] { typeof(float[]), typeof(int) }, null);
            }

            // Offset 0 writes the samples from the clip's start.
            s_setData?.Invoke(clip, new object[] { d, 0 });
            return clip;
        }
    }
}

/*
 * Thins out the mod's decorative lights and particle systems according to a local graphics profile
 * from 0 to 2. Track tags a component with MagiaGraphicsTag, which re-registers its GameObject on
 * every enable, and Register adds its lights and particle systems to two de-duplicated lists.
 * MagiaGraphicsRunner calls Tick in every LateUpdate. A full pass runs once its 1 s or 0.25 s
 * interval expires or the profile changes, and Track or a settings change forces the next one.
 * Lights are ranked by squared camera distance, and only the nearest ones within range keep their
 * culling mask. Particle limits and emission rates are scaled, and the saved originals are
 * restored when the profile returns to 0. MagiaGraphicsRules holds the pure numbers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MagiaRuniczna
{
    // Profil wyglądu zaklęć.
    internal static class MagiaGraphics
    {
        internal static readonly string[] Names = { "Dotychczasowy", "Zrównoważony", "Oszczędny" };

        /// <summary>
        /// This stays null until Bind, and Profile reads 0 until then.
        /// </summary>
        private static ConfigEntry<int> _profile;
        /// <summary>
        /// Unscaled time at which the next full pass is due. Setting it to 0 forces a pass on the
        /// next Tick.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Profile used by the last full pass. The starting value of -1 matches no profile, so the
        /// first Tick always does a full pass.
        /// </summary>
        private static int _last = -1;
        /// <summary>
        /// Saved holds the light's own mask and shadows once they are captured. Applied means our
        /// mask and shadow changes are currently in effect. Distance is the squared camera distance
        /// used for ranking.
        /// </summary>
        private sealed class Lamp
        {
            internal Light Obj;
            internal bool Saved;
            internal bool Applied;
            internal int Mask;
            internal LightShadows Shadows;
            internal float Distance;
        }
        /// <summary>
        /// Max and Rate are the baseline values. LastMax and LastRate are the values last written
        /// by us, which lets external changes be told apart from our own.
        /// </summary>
        private sealed class Dust
        {
            internal ParticleSystem Obj;
            internal bool Saved;
            internal bool Applied;
            internal int Max;
            internal int LastMax;
            internal float Rate;
            internal float LastRate;
        }
        private static readonly List<Lamp> Lamps = new List<Lamp>();
        private static readonly List<Dust> Particles = new List<Dust>();
        /// <summary>
        /// Sorts by ascending squared distance, so the nearest light gets rank 0.
        /// </summary>
        private static readonly System.Comparison<Lamp> LampOrder =
            delegate(Lamp a, Lamp b) { return a.Distance.CompareTo(b.Distance); };

        internal static int Profile
        {
            get { return MagiaGraphicsRules.Profile(_profile != null ? _profile.Value : 0); }
        }

        internal static float OrbInterval
        {
            get { return MagiaGraphicsRules.OrbInterval(Profile); }
        }

        internal static void Bind(ConfigFile cfg, GameObject host)
        {
            // Values are limited to 0–2, and MagiaGraphicsRules.Profile clamps them again on every
            // read.
            _profile = cfg.Bind("14 - Grafika (lokalne)", "ProfilGrafikiV1", 0,
                new ConfigDescription("0: dotychczasowy wygląd; 1: zrównoważony; 2: oszczędny. Wyłącznie ozdobne efekty tego moda. Każdy gracz ustawia u siebie, także w Księdze.",
                    new AcceptableValueRange<int>(0, 2)));
            // Forces a full pass on the next Tick, so a changed profile applies at once.
            _profile.SettingChanged += delegate { _next = 0f; };
            host.AddComponent<MagiaGraphicsRunner>();
        }

        internal static void SetProfile(int p)
        {
            if (_profile != null)
            {
                _profile.Value = MagiaGraphicsRules.Profile(p);
            }
        }

        internal static Light Track(Light light)
        {
            Tag(light);
            return light;
        }

        internal static ParticleSystem Track(ParticleSystem ps)
        {
            Tag(ps);
            return ps;
        }

        private static void Tag(Component c)
        {
            if (c == null)
            {
                return;
            }

            // The tag re-registers the object whenever it is re-enabled. Register skips entries it
            // already knows, so an OnEnable during AddComponent followed by the explicit call adds
            // nothing twice.
            if (c.GetComponent<MagiaGraphicsTag>() == null)
            {
                c.gameObject.AddComponent<MagiaGraphicsTag>();
            }

            Register(c.gameObject);
            _next = 0f;
        }

        internal static void Register(GameObject go)
        {
            // Uses a linear search by reference per component. Destroyed entries are pruned only
            // in Tick.
            foreach (Light l in go.GetComponents<Light>())
            {
                bool known = false;
                foreach (Lamp x in Lamps)
                {
                    if (x.Obj == l)
                    {
                        known = true;
                        break;
                    }
                }
                if (!known)
                {
                    Lamps.Add(new Lamp { Obj = l });
                }
            }
            foreach (ParticleSystem ps in go.GetComponents<ParticleSystem>())
            {
                bool known = false;
                foreach (Dust d in Particles)
                {
                    if (d.Obj == ps)
                    {
                        known = true;
                        break;
                    }
                }
                if (!known)
                {
                    Particles.Add(new Dust { Obj = ps });
                }
            }
        }

        /// <summary>
        /// Runs between full passes. If an emission rate no longer matches what was last written,
        /// for example because an animation set it, the new value becomes the base and is scaled
        /// again. With profile 1, a rate set to 20 becomes 13.
        /// </summary>
        private static void RefreshAnimatedRates(int profile)
        {
            foreach (Dust d in Particles)
            {
                if (!d.Applied || d.Obj == null || !d.Obj.gameObject.activeInHierarchy)
                {
                    continue;
                }
                ParticleSystem.EmissionModule emission = d.Obj.emission;
                float current = emission.rateOverTimeMultiplier;
                if (!Mathf.Approximately(current, d.LastRate))
                {
                    d.Rate = current;
                    d.LastRate = current * MagiaGraphicsRules.Density(profile);
                    emission.rateOverTimeMultiplier = d.LastRate;
                }
            }
        }

        internal static void Tick()
        {
            int profile = Profile;
            // During the interval with an unchanged profile, only the emission rates are kept
            // scaled, and nothing is done for profile 0.
            if (Time.unscaledTime < _next && profile == _last)
            {
                if (profile != 0)
                {
                    RefreshAnimatedRates(profile);
                }
                return;
            }
            // Profile 0 is checked only once per second. Reduced profiles are rechecked every 0.25
            // s.
            _next = Time.unscaledTime + (profile == 0 ? 1f : 0.25f);

            // Two profile-0 passes in a row only prune destroyed entries. Originals were already
            // restored by the pass that first saw profile 0, because _last still held the old
            // profile then.
            if (profile == 0 && _last == 0)
            {
                Lamps.RemoveAll(delegate(Lamp l) { return l.Obj == null; });
                Particles.RemoveAll(delegate(Dust p) { return p.Obj == null; });
                return;
            }
            // This is set before the try, so a pass that throws is not retried until the interval
            // expires.
            _last = profile;

            try
            {
                Lamps.RemoveAll(delegate(Lamp l) { return l.Obj == null; });
                Particles.RemoveAll(delegate(Dust p) { return p.Obj == null; });
                Camera cam = Camera.main;
                foreach (Lamp item in Lamps)
                {
                    // Without a camera every distance is 0, but the loop below restores all lights
                    // anyway.
                    item.Distance = cam != null ? (item.Obj.transform.position - cam.transform.position).sqrMagnitude : 0f;
                }
                Lamps.Sort(LampOrder);
                int rank = 0;
                foreach (Lamp item in Lamps)
                {
                    Light l = item.Obj;
                    // Inactive lights, a missing camera or profile 0 lead to restoring the saved
                    // mask and shadows, but only if our changes were in effect.
                    if (!l.gameObject.activeInHierarchy || cam == null || profile == 0)
                    {
                        if (item.Applied)
                        {
                            l.cullingMask = item.Mask;
                            l.shadows = item.Shadows;
                            item.Applied = false;
                        }
                        continue;
                    }
                    if (!item.Saved)
                    {
                        item.Mask = l.cullingMask;
                        item.Shadows = l.shadows;
                        item.Saved = true;
                    }
                    // Zgaszone przez nas światło ma maskę 0; nie utrwalamy tego zera
                    // jako maski źródła.
                    if (!item.Applied || (l.cullingMask != 0 && l.cullingMask != item.Mask))
                    {
                        // When not applied, the current mask is the light's own. When applied, a
                        // non-zero mask that differs from the saved one was set elsewhere and
                        // becomes the new source.
                        item.Mask = l.cullingMask;
                    }
                    // Disabled lights and lights with zero intensity or range consume no rank and
                    // keep their mask. With profile 2, the fourth real light, or any light farther
                    // than 18 m, gets mask 0 and lights nothing.
                    bool active = !(l.enabled && l.intensity > 0f && l.range > 0f) ||
                        MagiaGraphicsRules.Lit(profile, rank++, item.Distance);
                    l.cullingMask = active ? item.Mask : 0;
                    // Shadows are dropped for every light handled here, whether or not it stays
                    // lit.
                    l.shadows = LightShadows.None;
                    item.Applied = true;
                }
                foreach (Dust item in Particles)
                {
                    ParticleSystem ps = item.Obj;
                    ParticleSystem.MainModule main = ps.main;
                    ParticleSystem.EmissionModule emission = ps.emission;
                    // On restore, each value is put back only if it still equals what was written,
                    // so a change made elsewhere since then is kept.
                    if (!ps.gameObject.activeInHierarchy || profile == 0)
                    {
                        if (item.Applied)
                        {
                            if (main.maxParticles == item.LastMax)
                            {
                                main.maxParticles = item.Max;
                            }
                            if (Mathf.Approximately(emission.rateOverTimeMultiplier, item.LastRate))
                            {
                                emission.rateOverTimeMultiplier = item.Rate;
                            }
                            item.Applied = false;
                        }
                        continue;
                    }
                    // On first sight, or after a restore, the current values are captured as the
                    // baseline.
                    if (!item.Saved || !item.Applied)
                    {
                        item.Max = main.maxParticles;
                        item.Rate = emission.rateOverTimeMultiplier;
                        item.Saved = true;
                    }
                    else
                    {
                        // Wartości zmienione z zewnątrz od ostatniego zapisu są nową bazą dla profilu.
                        if (main.maxParticles != item.LastMax)
                        {
                            item.Max = main.maxParticles;
                        }
                        if (!Mathf.Approximately(emission.rateOverTimeMultiplier, item.LastRate))
                        {
                            item.Rate = emission.rateOverTimeMultiplier;
                        }
                    }
                    // Example with profile 2: Max 100 becomes 40, Max 10 becomes 8 (the floor of 8
                    // wins over 4), and Max 5 stays 5.
                    item.LastMax = MagiaGraphicsRules.Particles(item.Max, profile);
                    item.LastRate = item.Rate * MagiaGraphicsRules.Density(profile);
                    main.maxParticles = item.LastMax;
                    emission.rateOverTimeMultiplier = item.LastRate;
                    item.Applied = true;
                }
            }
            catch (Exception e)
            {
                // Any exception abandons the rest of this pass and is logged.
                MagiaLog.Site("MagiaGraphics.Tick", e);
            }
        }
    }

    /// <summary>
    /// Re-registers its GameObject on each enable, so tracked objects that were reactivated or
    /// pooled rejoin the lists.
    /// </summary>
    internal sealed class MagiaGraphicsTag : MonoBehaviour
    {
        private void OnEnable()
        {
            MagiaGraphics.Register(gameObject);
        }
    }

    /// <summary>
    /// Drives MagiaGraphics.Tick once per frame after Update.
    /// </summary>
    internal sealed class MagiaGraphicsRunner : MonoBehaviour
    {
        private void LateUpdate()
        {
            MagiaGraphics.Tick();
        }
    }

    internal static class MagiaGraphicsRules
    {
        /// <summary>
        /// Clamps any profile number into 0–2, so -5 becomes 0 and 9 becomes 2.
        /// </summary>
        internal static int Profile(int p)
        {
            return Math.Max(0, Math.Min(2, p));
        }

        /// <summary>
        /// Emission multiplier: 1 for profile 0, 0.65 for profile 1, 0.4 for profile 2.
        /// </summary>
        internal static float Density(int p)
        {
            return Profile(p) == 2 ? 0.4f : (Profile(p) == 1 ? 0.65f : 1f);
        }

        /// <summary>
        /// Maximum number of lit lights per profile. Profile 0 is effectively unlimited.
        /// </summary>
        internal static int Lights(int p)
        {
            return Profile(p) == 2 ? 3 : (Profile(p) == 1 ? 8 : int.MaxValue);
        }

        /// <summary>
        /// Maximum light distance in metres. It is compared as a square in Lit.
        /// </summary>
        internal static float Distance(int p)
        {
            return Profile(p) == 2 ? 18f : (Profile(p) == 1 ? 30f : float.MaxValue);
        }

        /// <summary>
        /// Seconds per orb step: 1/12 for profile 2, 1/20 for profile 1, and about 1/30 for profile
        /// 0.
        /// </summary>
        internal static float OrbInterval(int p)
        {
            return Profile(p) == 2 ? 1f / 12f : (Profile(p) == 1 ? 1f / 20f : 0.0333f);
        }

        /// <summary>
        /// Scales the limit by Density but never raises it, and never cuts it below 8 unless the
        /// original is already smaller. Zero or negative input gives 0.
        /// </summary>
        internal static int Particles(int original, int p)
        {
            return original > 0 ? Math.Min(original, Math.Max(8, (int)Math.Round(original * Density(p)))) : 0;
        }

        internal static bool Lit(int profile, int rank, float distanceSquared)
        {
            if (Profile(profile) == 0)
            {
                return true;
            }
            // Example with profile 1: rank 7 at 900 (30 m squared) stays lit, while rank 8 or 901
            // goes dark.
            return rank < Lights(profile) && distanceSquared <= Distance(profile) * Distance(profile);
        }
    }
}

/*
 * Each zone's strength dims nearby smoke and harmful clouds, and an effect goes back to its saved
 * values once no zone covers it. Tick runs at most every 0.4 s and calls Scan once per zone. Scan
 * finds colliders within the zone's horizontal radius, keeps the highest strength for each effect
 * in s_best, saves the effect's original values once in s_held, and then calls Apply. After all
 * zones have scanned, any held effect that has no s_best entry is restored and dropped. Game types
 * and fields are found by reflection once, and a missing one just turns off the part that uses it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RuneOfDagaz
{
    // Dym i trujace obloki w zasiegu stref Dagaza sa tlumione i wracaja do siebie,
    // gdy zadna strefa ich juz nie obejmuje.
    //
    // Mechanizm: dym to Smoke z particle systemami, chmura to Aoe ze szkodliwym
    // statusem. Tlumienie jest plynne: zmniejszamy mnoznik emisji czastek, wylaczamy
    // trigger collider dymu przy duzej sile i zmniejszamy promien Aoe. Niczego nie
    // usuwamy - po wyjsciu ze strefy wszystko wraca do zapamietanych wartosci.
    internal static class DagazAir
    {
        // Maksymalna liczba trafien jednego skanu.
        private const int HitCap = 48;

        /// <summary>
        /// Original values for one effect, keyed by the smoke or Aoe instance ID. Rates matches
        /// Systems index by index. An AoeRadius of -1 marks a radius that could not be read, so
        /// Apply and Restore leave it alone.
        /// </summary>
        private sealed class Held
        {
            public ParticleSystem[] Systems;
            public float[] Rates;
            public Component Aoe;
            public float AoeRadius;
            public Collider Choke;
            public bool ChokeWas;
        }

        /// <summary>
        /// Shared result buffer for the overlap query, so the query reports at most 48 colliders
        /// per scan.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[HitCap];

        /// <summary>
        /// An entry lives from the first scan that covers the effect until a tick in which no zone
        /// covers it.
        /// </summary>
        private static readonly Dictionary<int, Held> s_held = new Dictionary<int, Held>(32);
        /// <summary>
        /// Keys to restore are collected here first, because s_held cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> s_drop = new List<int>(32);

        // Najwieksza sila, z jaka efekt zostal objety w biezacym skanie.
        private static readonly Dictionary<int, float> s_best = new Dictionary<int, float>(32);

        /// <summary>
        /// Time.time before which Tick does nothing.
        /// </summary>
        private static float s_next;

        /// <summary>
        /// Set before the lookups, so a failed lookup is never retried.
        /// </summary>
        private static bool s_ready;
        private static System.Type s_smoke;
        private static System.Type s_aoe;
        private static System.Type s_demister;
        private static FieldInfo s_aoeRadius;
        private static FieldInfo s_aoeStatus;
        private static FieldInfo s_demisterField;

        // Wynik skanu: liczba dymow, liczba chmur i MGLA MIEJSCA. Thick bierzemy przy
        // skanie, bo mgly miejsca nie ma w tablicy trafien.
        internal struct Load
        {
            /// <summary>
            /// Counts are per zone. An effect that an earlier zone already claimed this tick at
            /// equal or higher strength is not counted again.
            /// </summary>
            public int Smoke;
            public int Clouds;
            public bool Thick;
        }

        // ------------------------------------------------------------------
        internal static void Tick()
        {
            // The timer starts from the current tick: a run at 10.0 allows the next one at 10.4 or
            // later.
            if (Time.time < s_next) return;
            s_next = Time.time + 0.4f;

            EnsureTypes();

            // Kazda strefa skanuje osobno i zapamietuje wlasny wynik. Dla efektu
            // objetego przez kilka stref liczy sie najwieksza sila.
            s_best.Clear();
            List<DagazZone> list = DagazZone.All;
            for (int i = 0; i < list.Count; i++)
            {
                DagazZone z = list[i];
                if (z == null) continue;
                // Zones earlier in the list win ties. A later zone with the same strength skips
                // effects already in s_best, so it neither reapplies nor counts them.
                DagazAir.Load r = Scan(z.transform.position, z.Radius, z.ClearNow());
                z.Remember(r);
            }

            // efekty, ktorych zadna strefa juz nie objela, wracaja do stanu pierwotnego
            s_drop.Clear();
            // Restoring happens only after every zone has scanned, so an effect that moves from
            // one zone into another within the same tick is never briefly restored.
            foreach (KeyValuePair<int, Held> kv in s_held)
                if (!s_best.ContainsKey(kv.Key)) s_drop.Add(kv.Key);
            for (int i = 0; i < s_drop.Count; i++)
            {
                int key = s_drop[i];
                if (s_held.TryGetValue(key, out Held held)) Restore(held);
                s_held.Remove(key);
            }
        }

        // ------------------------------------------------------------------
        // Zapewnia na hoscie ForceField odpychajacy czastki oraz Demister z gry,
        // spiety z tym polem.
        internal static void BindField(GameObject host, ref ParticleSystemForceField field, ref Component demister)
        {
            EnsureTypes();

            // The field is built only when the caller's reference is null, so repeated calls reuse
            // it. A negative gravity makes the force field push particles outward instead of
            // pulling them in.
            if (field == null)
            {
                field = host.GetComponent<ParticleSystemForceField>();
                if (field == null) field = host.AddComponent<ParticleSystemForceField>();
                field.shape = ParticleSystemForceFieldShape.Sphere;
                field.startRange = 0.3f;
                field.endRange = 4f;
                field.gravity = new ParticleSystem.MinMaxCurve(-5f);
            }

            // On an exception the reference is reset to null, so a later call tries again. If the
            // field member was not found, the Demister stays unbound.
            if (demister == null && s_demister != null)
            {
                try
                {
                    demister = host.GetComponent(s_demister);
                    if (demister == null) demister = host.AddComponent(s_demister);
                    // jawne spiecie Demistera z naszym polem
                    s_demisterField?.SetValue(demister, field);
                }
                catch (Exception ex)
                {
                    RuneOfDagazPlugin.Log.LogWarning("Mgła Dagaz: " + ex.Message);
                    demister = null;
                }
            }
        }

        // Zasieg i sila odpychania rosna z sila (0..1).
        internal static void SetPush(ParticleSystemForceField field, float radius, float strength)
        {
            if (field == null) return;
            // Strength 0 gives a range factor of 0.55, so radius 1.6 gives endRange max(1, 0.88) =
            // 1. Strength 1 gives endRange 1.6.
            float range = Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(strength));
            field.endRange = Mathf.Max(1f, radius * range);
            // Gravity uses the unclamped strength: 0.5 gives -13 and 1 gives -20.
            field.gravity = new ParticleSystem.MinMaxCurve(-6f - 14f * strength);
        }
        // ------------------------------------------------------------------
        private static Load Scan(Vector3 center, float radius, float strength)
        {
            Load result;
            result.Smoke = 0;
            result.Clouds = 0;
            // Thick is read before the overlap query, so it is still reported when the query
            // throws.
            result.Thick = ThickAt(center);

            int n;
            try
            {
                // Collide is used so that trigger colliders, such as smoke volumes, are returned
                // too.
                n = Physics.OverlapSphereNonAlloc(center, radius, s_hits,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("DagazAir.L109", ex);
                return result;
            }

            float r2 = radius * radius;

            for (int i = 0; i < n; i++)
            {
                Collider c = s_hits[i];
                s_hits[i] = null; // nie trzymaj trafien statycznie
                if (c == null) continue;
                GameObject go = c.gameObject;
                if (go == null) continue;
                string name = go.name ?? "";

                // pomijamy wlasne obiekty Dagaza
                if (name.IndexOf("Dagaz", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                // Only the transform's horizontal distance is checked. With radius 5, an offset of
                // (4, 3, 2) gives 16 + 4 = 20 ≤ 25 and is kept whatever its height.
                Vector3 d = c.transform.position - center;
                d.y = 0f;
                if (d.sqrMagnitude > r2) continue;

                Component smoke = null;
                Component aoe = null;
                // The search walks up from the collider, so every child collider of one effect
                // resolves to the same component.
                try { if (s_smoke != null) smoke = c.GetComponentInParent(s_smoke); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.Scan#1", ex); }
                try { if (s_aoe != null) aoe = c.GetComponentInParent(s_aoe); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.Scan#2", ex); }

                // A cloud needs both an Aoe and a harmful name or status. Smoke counts without any
                // name test.
                bool cloud = aoe != null && Harmful(aoe, aoe.gameObject != null ? aoe.gameObject.name : name);
                if (smoke == null && !cloud) continue;

                // When both exist the smoke ID is used, so an object reached through smoke and Aoe
                // is held only once.
                int key = smoke != null ? smoke.GetInstanceID() : aoe.GetInstanceID();
                // zostawiamy mocniejszy z zasiegow; slabszy bierze mocniejszy
                if (s_best.TryGetValue(key, out float have) && have >= strength) continue;
                s_best[key] = strength;

                // Capture runs only on first contact, so the originals come from the untouched
                // effect and later scalings never compound.
                if (!s_held.TryGetValue(key, out Held held))
                {
                    held = Capture(smoke, aoe, cloud);
                    s_held[key] = held;
                }
                // Apply always multiplies the stored originals, so this tick's strength replaces
                // whatever scaling the previous tick left.
                Apply(held, strength);
                if (smoke != null) ++result.Smoke;
                if (cloud) ++result.Clouds;
            }
            return result;
        }

        private static Held Capture(Component smoke, Component aoe, bool cloud)
        {
            Held h = new Held();
            if (smoke != null)
            {
                // dym moze miec wiele systemow czastek - tlumimy wszystkie pochodne
                h.Systems = smoke.GetComponentsInChildren<ParticleSystem>(true);
                // A new Held object gets fresh arrays of original rates for every particle system
                // found under the smoke, including inactive ones.
                h.Rates = new float[h.Systems.Length];
                for (int i = 0; i < h.Systems.Length; i++)
                {
                    var em = h.Systems[i].emission;
                    h.Rates[i] = em.rateOverTimeMultiplier;
                }

                // zapamietujemy trigger collider dymu i jego pierwotny stan
                Collider col = smoke.GetComponent<Collider>();
                // ChokeWas records whether the collider was enabled, so Restore never turns on a
                // collider that started disabled.
                if (col != null && col.isTrigger) { h.Choke = col; h.ChokeWas = col.enabled; }
            }
            if (cloud)
            {
                // The Aoe is saved only for harmful clouds, so a harmless Aoe on a smoke object
                // keeps its radius.
                h.Aoe = aoe;
                // pierwotny promien tej instancji Aoe
                try { if (s_aoeRadius != null) h.AoeRadius = Convert.ToSingle(s_aoeRadius.GetValue(aoe)); }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.L172", ex); h.AoeRadius = -1f; }
            }
            return h;
        }

        private static void Apply(Held held, float strength)
        {
            // plynnie: im wieksza sila, tym mniejsza skala
            float scale = Mathf.Clamp01(1f - strength);

            // Scale is 1 - strength, clamped to 0..1. Strength 0.25 gives 0.75, so a rate of 40
            // becomes 30. Strength 1 or more gives 0 and stops emission.
            if (held.Systems != null)
                for (int i = 0; i < held.Systems.Length; i++)
                {
                    if (held.Systems[i] == null) continue;
                    var em = held.Systems[i].emission;
                    em.rateOverTimeMultiplier = held.Rates[i] * scale;
                }

            // The collider is turned off only at strength 0.8 or higher, and a collider that
            // started disabled stays off.
            if (held.Choke != null) held.Choke.enabled = strength < 0.8f && held.ChokeWas;

            // The cloud radius uses the same scale: radius 6 at strength 0.25 becomes 4.5.
            if (held.Aoe != null && s_aoeRadius != null && held.AoeRadius >= 0f)
                try { s_aoeRadius.SetValue(held.Aoe, held.AoeRadius * scale); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.Apply#1", ex); }
        }

        private static void Restore(Held held)
        {
            // Writes back the captured values exactly and skips particle systems that have been
            // destroyed since capture.
            if (held.Systems != null)
                for (int i = 0; i < held.Systems.Length; i++)
                {
                    if (held.Systems[i] == null) continue;
                    var em = held.Systems[i].emission;
                    em.rateOverTimeMultiplier = held.Rates[i];
                }
            if (held.Choke != null) held.Choke.enabled = held.ChokeWas;
            if (held.Aoe != null && s_aoeRadius != null && held.AoeRadius >= 0f)
                try { s_aoeRadius.SetValue(held.Aoe, held.AoeRadius); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.Restore#1", ex); }
        }

        private static bool Harmful(Component aoe, string name)
        {
            // The object name is tested first. The status field matches only when its value is a
            // string, because any other type becomes null under the cast.
            if (Word(name)) return true;
            if (s_aoeStatus == null || aoe == null) return false;
            try { return Word(s_aoeStatus.GetValue(aoe) as string); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.L224", ex); return false; }
        }

        // Slowa kluczowe szkodliwych chmur w nazwie obiektu lub statusu.
        private static bool Word(string text)
        {
            // Matching is a case-insensitive substring test, so a longer word that contains a
            // keyword also counts.
            if (string.IsNullOrEmpty(text)) return false;
            return text.IndexOf("poison", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("ooze", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("blob", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("growth", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("gas", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("tar", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("ash", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("frost", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("spore", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // MGLA MIEJSCA: biom Mistlands albo srodowisko z Mist/Fog/Ash w nazwie.
        internal static bool ThickAt(Vector3 pos)
        {
            // Either test is enough. If the biome lookup fails, it is logged and the
            // environment-name test still runs.
            try { if (Heightmap.FindBiome(pos) == Heightmap.Biome.Mistlands) return true; }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.ThickAt#1", ex); }
            try
            {
                EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
                string nm = env != null ? env.m_name : null;
                if (string.IsNullOrEmpty(nm)) return false;
                return nm.IndexOf("Mist", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("Fog", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("Ash", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.L259", ex); return false; }
        }

        /// <summary>
        /// Types are looked up by name in the game assembly. An unresolved type stays null, and all
        /// later uses check for that.
        /// </summary>
        private static void EnsureTypes()
        {
            if (s_ready) return;
            s_ready = true;
            try { s_smoke = Type.GetType("Smoke, assembly_valheim"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.EnsureTypes#1", ex); }
            try { s_aoe = Type.GetType("Aoe, assembly_valheim"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.EnsureTypes#2", ex); }
            try { s_demister = Type.GetType("Demister, assembly_valheim"); } catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("DagazAir.EnsureTypes#3", ex); }
            if (s_aoe != null)
            {
                // Fields are bound whether public or not. A missing field leaves its FieldInfo
                // null, which turns off the radius or status steps.
                s_aoeRadius = s_aoe.GetField("m_radius", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                s_aoeStatus = s_aoe.GetField("m_statusEffect", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (s_demister != null)
            {
                s_demisterField = s_demister.GetField("m_forceField", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }
    }
}

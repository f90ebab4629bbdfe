/*
 * Builds, animates and removes the Bifröst travel effects: short rainbow pillars at the source and
 * the arrival point, and persistent pillars with aurora ribbons tied to a passage id. Each effect
 * is a GameObject tree plus a LiveFx record in s_live. Callers start effects through the Play
 * methods, and Tick must run every frame to animate them and to destroy expired ones. Stop,
 * CullStale and Move methods only edit the records in s_live. Persistent pillars fade for 0.9 s
 * after FadeAt is set and are then destroyed by Tick. Materials, textures and meshes that do not
 * change are built lazily into statics and shared by all effects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Efekty wizualne i dźwiękowe podróży Bifröst: krótkie filary przy odjeździe i przyjeździe
    /// oraz trwały filar z zorzą, który stoi, dopóki przejście jest otwarte.
    /// </summary>
    internal static class MagiaBifrostTravelFx
    {
        /// <summary>
        /// Full height in world units of a short pillar and of a persistent pillar at full growth.
        /// The descending effects also use it as their top, where they place the lamp, glow quads
        /// and dust.
        /// </summary>
        private const float PillarHeight = 28f;
        private const float CoreRadius = 1.15f;
        /// <summary>
        /// Radius of the outermost short-pillar shell. Shell radii are spread between 0.6325 and
        /// this value.
        /// </summary>
        private const float OuterRadius = 2.05f;
        /// <summary>
        /// Segment count along each twisted strand. A strand has (40 + 1) * 2 = 82 vertices.
        /// </summary>
        private const int StrandRings936 = 40;
        /// <summary>
        /// BandSeg and BandRings set the soft cylinder grid. BuildSoftCylinder and BandColors must
        /// agree on both so that color indices match vertices: (28 + 1) * (10 + 1) = 319.
        /// </summary>
        private const int BandSeg = 28;
        private const int BandRings = 10;

        /// <summary>
        /// Every live effect, short or persistent. Records are structs, so any change must be
        /// written back with s_live[i] = fx. Loops that remove entries walk backwards so RemoveAt
        /// does not skip the next record.
        /// </summary>
        private static readonly List<LiveFx> s_live = new List<LiveFx>();
        /// <summary>
        /// Shared additive material built on the glow disc texture. DestroyFx compares against it
        /// so it is never destroyed.
        /// </summary>
        private static Material s_add;
        /// <summary>
        /// Shared vertex-colored material used by shells and strands. Its null state also serves as
        /// the guard that EnsureMats checks.
        /// </summary>
        private static Material s_soft;
        private static Texture2D s_glowTex;
        private static Texture2D s_coreTex;           // tekstura rdzenia, budowana raz
        private static Mesh s_coreMesh;               // prostokąt pionowy, skalowany do wysokości filaru
        /// <summary>
        /// Three strand meshes built once and shared by every pillar. They are not in Filters, so
        /// DestroyFx leaves them alone.
        /// </summary>
        private static Mesh[] s_strands936;
        /// <summary>
        /// Scratch buffers reused for every aurora ribbon on every frame. They are refilled before
        /// each ribbon's mesh is assigned.
        /// </summary>
        private static Vector3[] s_auroraV;
        private static Color[] s_auroraC;
        /// <summary>
        /// Color buffer reused by BandColors for every shell update. It has the same length and
        /// order as a soft cylinder's vertices.
        /// </summary>
        private static Color[] s_bandColors;

        /// <summary>
        /// Per-effect state kept in s_live. As a value type it is copied whenever it is read from
        /// the list, but its arrays stay shared. This lets PoseShell write into LastAlpha without
        /// writing the record back.
        /// </summary>
        private struct LiveFx
        {
            public GameObject Root;
            public MagiaBifrostTravelRules.Phase Phase;
            /// <summary>
            /// Time.time at spawn. Age and all growth curves are measured from here.
            /// </summary>
            public float Born;
            /// <summary>
            /// True when the short pillar grows upward from the ground. False when it descends from
            /// PillarHeight.
            /// </summary>
            public bool Rise;
            public Light Lamp;
            public Transform[] Shells;
            public MeshFilter[] Filters;
            /// <summary>
            /// Unscaled radius of each shell, indexed like Shells. Animation multiplies this by
            /// pulse or breathe.
            /// </summary>
            public float[] BaseRadii;
            public ParticleSystem Dust;
            /// <summary>
            /// Marks passage pillars. Tick never expires these by age, only through FadeAt.
            /// </summary>
            public bool Persist;
            /// <summary>
            /// Zero means the pillar is not fading. Otherwise it holds the Time.time when the fade
            /// began; AnimateStay fades over 0.9 s and Tick destroys the pillar afterwards.
            /// </summary>
            public float FadeAt;
            public MeshFilter[] Aurora;
            /// <summary>
            /// Passage id that the Stay, Stop, Cull and Move methods match on. The overloads
            /// without an id use 0.
            /// </summary>
            public long WindowId;
            /// <summary>
            /// Last alpha written to each shell's vertex colors. Used to skip rebuilding the colors
            /// when the alpha has not really changed.
            /// </summary>
            public float[] LastAlpha;
            public bool Swirl;
            public Transform Core;
            public Material CoreMat;
        }

        /// <summary>
        /// Niszczy efekt wraz z jego siatkami i materiałami utworzonymi w czasie działania.
        /// Materiały współdzielone nie są niszczone.
        /// </summary>
        private static void DestroyFx(LiveFx fx)
        {
            // The meshes in Filters and Aurora were built for this effect alone, so they are
            // destroyed here. Strand and core meshes are shared caches and are not listed, so they
            // survive.
            try
            {
                if (fx.Filters != null)
                {
                    foreach (MeshFilter filter in fx.Filters)
                    {
                        if (filter != null && filter.sharedMesh != null) UnityEngine.Object.Destroy(filter.sharedMesh);
                    }
                }
                if (fx.Aurora != null)
                {
                    foreach (MeshFilter aurora in fx.Aurora)
                    {
                        if (aurora != null && aurora.sharedMesh != null) UnityEngine.Object.Destroy(aurora.sharedMesh);
                    }
                }
                // Each aurora ribbon has its own material from MagiaWorldFx.VertexColored, so it
                // is released here. The shared s_soft and s_add are excluded.
                if (fx.Aurora != null)
                {
                    foreach (MeshFilter aurora in fx.Aurora)
                    {
                        MeshRenderer renderer = aurora != null ? aurora.GetComponent<MeshRenderer>() : null;
                        Material material = renderer != null ? renderer.sharedMaterial : null;
                        if (material != null && material != s_soft && material != s_add) UnityEngine.Object.Destroy(material);
                    }
                }
                // Glow quads are found by the "pozlota_" name prefix given in Spawn. Each one
                // holds its own tinted material.
                if (fx.Root != null)
                {
                    foreach (Transform child in fx.Root.transform)
                    {
                        if (child == null || !child.name.StartsWith("pozlota_", StringComparison.Ordinal)) continue;
                        MeshRenderer renderer = child.GetComponent<MeshRenderer>();
                        Material material = renderer != null ? renderer.sharedMaterial : null;
                        if (material != null && material != s_soft && material != s_add) UnityEngine.Object.Destroy(material);
                    }
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaBifrostTravelFx.DestroyFx", ex); }
            // Kept in a separate try so that a failure in the loops above still lets the core
            // material and the root be destroyed. Root goes last so its children were still
            // reachable during the loops.
            try { if (fx.CoreMat != null) UnityEngine.Object.Destroy(fx.CoreMat); }
            catch (Exception ex) { MagiaLog.Site("MagiaBifrostTravelFx.DestroyCore", ex); }
            if (fx.Root != null) UnityEngine.Object.Destroy(fx.Root);
        }

        /// <summary>
        /// NaN marks a slot that has not yet stored an alpha. How it is compared is decided by
        /// MagiaRaidho926Rules.NeedColorUpdate.
        /// </summary>
        private static float[] NewAlphaSlots(int n)
        { float[] a = new float[n]; for (int i = 0; i < n; i++) a[i] = float.NaN; return a; }

        /// <summary>
        /// Ustawienie jednej powłoki: skala i obrót zawsze, kolory siatki tylko przy realnej zmianie przezroczystości.
        /// </summary>
        private static void PoseShell(LiveFx fx, int i, float rad, float height, float alpha)
        {
            // Shells are meshes of radius 1 and height 1, so the transform scale alone sets their
            // size. Scale is clamped to 0.001 to avoid a zero scale.
            Transform t = fx.Shells[i];
            MeshFilter f = fx.Filters[i];
            if (t == null || f == null) return;
            t.localScale = new Vector3(Mathf.Max(0.001f, rad), Mathf.Max(0.001f, height), Mathf.Max(0.001f, rad));
            // Each shell index gets its own spin angle from SpinDeg, so the layers rotate
            // independently.
            t.localRotation = Quaternion.Euler(0f, MagiaRaidho926Rules.SpinDeg(Time.time, i), 0f);
            if (fx.LastAlpha == null || i >= fx.LastAlpha.Length) return;
            if (!MagiaRaidho926Rules.NeedColorUpdate(fx.LastAlpha[i], alpha)) return;
            fx.LastAlpha[i] = alpha;
            // BandColors returns the shared buffer, laid out in the same order as
            // BuildSoftCylinder's vertices. That makes it valid for every shell mesh.
            Mesh m = f.sharedMesh;
            if (m == null) return;
            m.colors = BandColors(alpha);
        }

        /// <summary>
        /// Tekstura rdzenia: biała, z gęstością liczoną przez MagiaBifrost928Rules.CoreTexAlpha.
        /// </summary>
        private static Texture2D CoreTexture()
        {
            // Built once on first use. The texture is kept for the lifetime of the program and
            // shared by every core material.
            if (s_coreTex != null) return s_coreTex;
            int W = 32, H = 128;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Samples are taken at pixel centres: (x + 0.5) / 32 and (y + 0.5) / 128. This
                    // keeps the coordinates strictly inside 0 to 1.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, MagiaBifrost928Rules.CoreTexAlpha((x + 0.5f) / W, (y + 0.5f) / H)));
                }
            tex.Apply(false, false);
            s_coreTex = tex;
            return tex;
        }

        /// <summary>Jeden prostokąt pionowy o szerokości 1 i wysokości 1, z dołem w punkcie zaczepienia.</summary>
        private static Mesh CoreMesh()
        {
            if (s_coreMesh != null) return s_coreMesh;
            Mesh m = new Mesh { name = "MR_BifrostCore" };
            // The base sits at y = 0, so scaling Y by the pillar height grows the quad upward from
            // the effect's root.
            m.vertices = new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // This winding draws only one face. PoseCore turns that face toward the camera each
            // frame.
            m.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            s_coreMesh = m;
            return m;
        }

        /// <summary>Rdzeń w centrum filaru, dopinany do ostatnio dodanego efektu.</summary>
        private static void AttachCore(Transform root)
        {
            try
            {
                // The core is written into the last record of s_live. Callers must therefore call
                // this right after adding their own record.
                if (root == null || s_live.Count == 0) return;
                Material m = MagiaWorldFx.Textured(CoreTexture(), CoreColor(0f));
                if (m == null) return;
                GameObject go = new GameObject("rdzen");
                go.transform.SetParent(root, false);
                go.AddComponent<MeshFilter>().sharedMesh = CoreMesh();
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = m;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                LiveFx rec = s_live[s_live.Count - 1];
                rec.Core = go.transform;
                rec.CoreMat = m;
                // Writing back is required because rec is a copy of the struct in the list.
                s_live[s_live.Count - 1] = rec;
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TravelFx.Core", ex); }
        }

        private static Color CoreColor(float alpha)
        { return new Color(1f, 0.95f, 0.85f, MagiaBifrost928Rules.ClampAlpha(alpha)); }

        /// <summary>Rdzeń rośnie razem z filarem i obraca się w poziomie przodem do kamery.</summary>
        private static void PoseCore(LiveFx fx, float height, float alpha)
        {
            if (fx.Core == null || fx.CoreMat == null) return;
            try
            {
                // The width stays at 0.9 and only the height follows the pillar. Height is clamped
                // to 0.001 to avoid a zero scale.
                fx.Core.localScale = new Vector3(0.9f, Mathf.Max(0.001f, height), 1f);
                Camera cam = Camera.main;
                if (cam != null)
                {
                    Vector3 to = fx.Core.position - cam.transform.position;
                    // Y is zeroed so the quad turns only about the vertical axis and stays
                    // upright. If the camera is almost straight above, the horizontal vector is
                    // too short and the previous rotation is kept.
                    to.y = 0f;
                    if (to.sqrMagnitude > 1e-6f) fx.Core.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
                }
                MagiaWorldFx.SetTint(fx.CoreMat, CoreColor(alpha));
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TravelFx.CorePose", ex); }
        }

        /// <summary>
        /// Called once per frame. Walks backwards so that removing an effect does not skip the one
        /// after it. A Root that is already destroyed counts as null and its record is dropped.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.time;
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                LiveFx fx = s_live[i];
                if (fx.Root == null) { s_live.RemoveAt(i); continue; }
                float age = now - fx.Born;
                try
                {
                    // Persistent records are also passed through Animate, which hands them to
                    // AnimateStay.
                    Animate(fx, age);
                    if (fx.Persist)
                    {
                        // Trwałe filary znikają dopiero po wygaszeniu.
                        if (fx.FadeAt > 0f && now - fx.FadeAt >= 0.9f) { DestroyFx(fx); s_live.RemoveAt(i); }
                        continue;
                    }
                    // Lifetimes of short effects: Binding lasts 2.7 s, PillarRise 1.15 s, and
                    // every other phase, such as Arrival, 1.75 s.
                    float life = fx.Phase == MagiaBifrostTravelRules.Phase.Binding ? 2.7f
                        : fx.Phase == MagiaBifrostTravelRules.Phase.PillarRise ? 1.15f : 1.75f;
                    if (age > life) { DestroyFx(fx); s_live.RemoveAt(i); }
                }
                catch (Exception ex) { MagiaLog.Site("Bifrost.TravelFx.Tick", ex); }
            }
        }

        /// <summary>Czy w pobliżu stoi niewygaszany trwały filar dowolnego przejścia.</summary>
        internal static bool HasAnyPersistNear(Vector3 at, float radius)
        {
            // Distances are compared squared to avoid a square root. For a radius of 6 the limit
            // is 36.
            float r2 = radius * radius;
            for (int i = 0; i < s_live.Count; i++)
            {
                LiveFx fx = s_live[i];
                // Pillars of every passage count here, but pillars that are already fading do not.
                if (!fx.Persist || fx.Root == null || fx.FadeAt > 0f) continue;
                if ((fx.Root.transform.position - at).sqrMagnitude <= r2) return true;
            }
            return false;
        }

        /// <summary>Efekt źródła; gdy obok stoi trwały filar, gra tylko dźwięk.</summary>
        internal static void PlaySource(Vector3 ringCenter, MagiaBifrostTravelRules.Phase phase)
        {
            // When a persistent pillar stands within 6 m, the short source pillar would overlap
            // it, so only the sound is played.
            if (HasAnyPersistNear(ringCenter, 6f)) { TrySound(ringCenter, phase); return; }
            // Removes older rising short effects within 4 m so that repeated triggers do not
            // stack. Descending effects nearby are left alone.
            ClearNear(ringCenter, 4f, true);
            Spawn(ringCenter, phase, true);
            TrySound(ringCenter, phase);
        }

        /// <summary>Efekt przyjazdu; o tym, czy filar powstaje, decyduje MagiaRaidho926Rules.ArrivalSpawns.</summary>
        internal static void PlayArrival(Vector3 land)
        {
            // When ArrivalSpawns says no, only the sound plays. Otherwise nearby descending
            // effects within 4 m are cleared before the new one is spawned.
            if (!MagiaRaidho926Rules.ArrivalSpawns(HasAnyPersistNear(land, 6f))) { TrySound(land, MagiaBifrostTravelRules.Phase.Arrival); return; }
            ClearNear(land, 4f, false);
            Spawn(land, MagiaBifrostTravelRules.Phase.Arrival, false);
            TrySound(land, MagiaBifrostTravelRules.Phase.Arrival);
        }

        /// <summary>Trwały filar otwartego przejścia; istniejący filar tego przejścia w pobliżu jest przesuwany.</summary>
        internal static void PlayPassageStay(Vector3 at) { PlayPassageStay(0L, at); }
        internal static void PlayPassageStay(long windowId, Vector3 at)
        {
            // A pillar of the same passage within 6 m is moved to the new point instead of
            // spawning a second one. Moving also cancels a fade that has already started.
            if (HasPersistNear(windowId, at, 6f)) { MovePersistNear(windowId, at, 6f, at); return; }
            SpawnStay(windowId, at);
        }

        internal static void StopPassageStay(Vector3 at) { StopPassageStay(0L, at); }

        /// <summary>
        /// Only sets FadeAt on every persistent pillar with this id. Tick destroys them 0.9 s
        /// later. Calling this again on a pillar that is already fading restarts its fade.
        /// </summary>
        internal static void StopPassageStay(long windowId)
        {
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                LiveFx fx = s_live[i];
                if (fx.Root == null) { s_live.RemoveAt(i); continue; }
                if (!fx.Persist || fx.WindowId != windowId) continue;
                fx.FadeAt = Time.time;
                s_live[i] = fx;
            }
        }

        internal static void StopPassageStay(long windowId, Vector3 at)
        {
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                LiveFx fx = s_live[i];
                if (fx.Root == null) { s_live.RemoveAt(i); continue; }
                if (!fx.Persist || fx.WindowId != windowId) continue;
                // Only pillars within 3 m of the point match, since 9 is 3 squared.
                if ((fx.Root.transform.position - at).sqrMagnitude > 9f) continue;
                fx.FadeAt = Time.time;
                s_live[i] = fx;
            }
        }

        /// <summary>
        /// Fades persistent pillars of every passage at once. Short effects are left to expire by
        /// age.
        /// </summary>
        internal static void StopAllPassageStay()
        {
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                LiveFx fx = s_live[i];
                if (fx.Root == null) { s_live.RemoveAt(i); continue; }
                if (!fx.Persist) continue;
                fx.FadeAt = Time.time;
                s_live[i] = fx;
            }
        }

        private static bool HasPersistNear(Vector3 at, float radius) { return HasPersistNear(0L, at, radius); }

        /// <summary>
        /// Unlike HasAnyPersistNear, this matches only the given passage id and also counts pillars
        /// that are already fading.
        /// </summary>
        private static bool HasPersistNear(long windowId, Vector3 at, float radius)
        {
            float r2 = radius * radius;
            for (int i = 0; i < s_live.Count; i++)
            {
                LiveFx fx = s_live[i];
                if (!fx.Persist || fx.Root == null || fx.WindowId != windowId) continue;
                if ((fx.Root.transform.position - at).sqrMagnitude <= r2) return true;
            }
            return false;
        }

        /// <summary>Wygasza trwałe filary przejścia, które nie stoją już przy źródle ani przy celu.</summary>
        internal static void CullStale(long windowId, Vector3 origin, bool hasDest, Vector3 dest, float radius)
        {
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                LiveFx fx = s_live[i];
                if (fx.Root == null) { s_live.RemoveAt(i); continue; }
                // Pillars that are already fading are skipped so their FadeAt is not reset.
                // Whether a pillar is stale is decided by PillarIsStale from its position, the
                // origin, the optional destination and the radius.
                if (!fx.Persist || fx.WindowId != windowId || fx.FadeAt > 0f) continue;
                Vector3 p = fx.Root.transform.position;
                if (!MagiaBifrostReview923Rules.PillarIsStale(p.x, p.y, p.z, origin.x, origin.y, origin.z, hasDest, dest.x, dest.y, dest.z, radius)) continue;
                fx.FadeAt = Time.time;
                s_live[i] = fx;
            }
        }

        /// <summary>
        /// Moves every matching pillar in range, not only the first. Resets FadeAt to 0 so a pillar
        /// that was fading becomes steady again.
        /// </summary>
        private static void MovePersistNear(long windowId, Vector3 at, float radius, Vector3 to)
        {
            float r2 = radius * radius;
            for (int i = 0; i < s_live.Count; i++)
            {
                LiveFx fx = s_live[i];
                if (!fx.Persist || fx.Root == null || fx.WindowId != windowId) continue;
                if ((fx.Root.transform.position - at).sqrMagnitude > r2) continue;
                fx.Root.transform.position = to;
                fx.FadeAt = 0f;
                s_live[i] = fx;
            }
        }

        /// <summary>
        /// s_soft is the guard. If VertexColored returns null, the next call tries again, while the
        /// glow texture is still built only once.
        /// </summary>
        private static void EnsureMats()
        {
            if (s_soft != null) return;
            if (s_glowTex == null) s_glowTex = MakeSoftDisc(64);
            s_soft = MagiaWorldFx.VertexColored(Color.white);
            s_add = MagiaWorldFx.Textured(s_glowTex, Color.white);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.TravelFx materiały: " + MagiaWorldFx.Source + " siatki=" + (s_soft != null) + " krążki=" + (s_add != null));
        }

        /// <summary>
        /// Alpha falls from 1 at the centre to 0 at radius 1, shaped by smoothstep and then a power
        /// of 1.35. For a size of 64, half is 31.5. A pixel at d = 0.5 gets smoothstep 0.5 and
        /// about 0.39 after the power. The corners, where d &gt; 1, are fully transparent.
        /// </summary>
        private static Texture2D MakeSoftDisc(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            float half = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a);
                    a = Mathf.Pow(a, 1.35f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>
        /// Builds a short pillar under one root: 4 shells, 6 glow quads, a lamp, dust and game
        /// particles. The record is added before AttachStrands936 and AttachCore, because
        /// AttachCore edits the last record. Animate is then called at age 0 so the first frame is
        /// already posed.
        /// </summary>
        private static void Spawn(Vector3 at, MagiaBifrostTravelRules.Phase phase, bool rise)
        {
            EnsureMats();
            GameObject root = new GameObject("MR_BifrostTravelFx_" + MagiaBifrostTravelRules.PhaseName(phase));
            root.transform.position = at;
            int count = 4;
            Transform[] shells = new Transform[count];
            MeshFilter[] filters = new MeshFilter[count];
            float[] radii = new float[count];
            for (int i = 0; i < count; i++)
            {
                // Four shells at t = 0, 1/3, 2/3 and 1 give radii 0.6325, 1.105, 1.5775 and 2.05.
                float t = (float)i / (count - 1);
                radii[i] = Mathf.Lerp(0.6325f, OuterRadius, t);
                GameObject shell = new GameObject("powloka_" + i);
                shell.transform.SetParent(root.transform, false);
                MeshFilter filter = shell.AddComponent<MeshFilter>();
                MeshRenderer renderer = shell.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = s_soft;
                if (s_soft == null) renderer.enabled = false;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                float alpha = i == 0 ? 0.85f : Mathf.Lerp(0.55f, 0.18f, t);
                // Each shell gets its own mesh, since its vertex colors are later rewritten per
                // shell. DestroyFx destroys these meshes.
                filter.sharedMesh = BuildSoftCylinder(1f, 1f, rise, alpha, phase == MagiaBifrostTravelRules.Phase.Binding);
                shells[i] = shell.transform;
                filters[i] = filter;
            }
            for (int i = 0; i < 6; i++)
            {
                GameObject glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The primitive's collider is removed so the glow cannot block players or physics.
                UnityEngine.Object.Destroy(glow.GetComponent<Collider>());
                // The "pozlota_" prefix is how Animate finds these quads to face the camera and
                // how DestroyFx finds their materials.
                glow.name = "pozlota_" + i;
                glow.transform.SetParent(root.transform, false);
                float t = i / 5f;
                // Rising effects stack the quads from the ground up to 8 m, or 6 m for Binding.
                // Descending effects stack them from 28 m down to 20 m.
                float y = rise ? t * (phase == MagiaBifrostTravelRules.Phase.Binding ? 6f : 8f) : PillarHeight - t * 8f;
                glow.transform.localPosition = new Vector3(0f, y, 0f);
                float size = Mathf.Lerp(4.51f, 2.46f, t);
                glow.transform.localScale = new Vector3(size, size, size);
                MeshRenderer renderer = glow.GetComponent<MeshRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Color tint = Rainbow(t);
                tint.a = 0.35f;
                Material material = s_add != null ? MagiaWorldFx.Textured(s_glowTex, tint) : null;
                // When the textured glow material is missing, the quad switches to a disc mesh
                // with a vertex-colored material. If that is also missing, the renderer is
                // disabled.
                if (material == null)
                {
                    glow.GetComponent<MeshFilter>().sharedMesh = MagiaWorldFx.Disc();
                    material = MagiaWorldFx.VertexColored(tint);
                }
                renderer.sharedMaterial = material;
                if (material == null) renderer.enabled = false;
            }
            GameObject lampGo = new GameObject("swiatlo");
            lampGo.transform.SetParent(root.transform, false);
            // The lamp starts near the end where the pillar begins: 3 m for rising effects and 25
            // m for descending ones. Animate then moves it each frame.
            lampGo.transform.localPosition = rise ? new Vector3(0f, 3f, 0f) : new Vector3(0f, 25f, 0f);
            Light lamp = lampGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.range = 8f;
            lamp.intensity = 1.2f;
            lamp.color = new Color(1f, 0.78f, 0.45f);
            lamp.shadows = LightShadows.None;
            ParticleSystem dust = null;
            // A dust failure is logged and the effect is kept without dust.
            try { dust = MakeSoftDust(root.transform, rise, phase); }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TravelFx.Dust", ex); }
            TryAttachVanillaParticles(root.transform, rise);
            s_live.Add(new LiveFx
            {
                Root = root,
                Phase = phase,
                Born = Time.time,
                Rise = rise,
                Lamp = lamp,
                Shells = shells,
                Filters = filters,
                BaseRadii = radii,
                Dust = dust,
                LastAlpha = NewAlphaSlots(count),
                Swirl = phase == MagiaBifrostTravelRules.Phase.Binding
            });
            // Strands are parented to the outermost shell, so they take its scale and spin.
            AttachStrands936(shells[count - 1]);
            AttachCore(root.transform);
            Animate(s_live[s_live.Count - 1], 0f);
        }

        private static ParticleSystem MakeSoftDust(Transform parent, bool rise, MagiaBifrostTravelRules.Phase phase)
        {
            GameObject go = new GameObject("pyl");
            go.transform.SetParent(parent, false);
            // The descending emitter sits near the top and is flipped 180° about X so its cone
            // points down. The rising one sits 1 m up and points up.
            go.transform.localPosition = rise ? new Vector3(0f, 1f, 0f) : new Vector3(0f, 27f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.startLifetime = 1.6f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.4f, 0.3f, 0.35f), new Color(0.4f, 0.5f, 1f, 0.25f));
            main.maxParticles = 64;
            // World simulation space leaves particles that were already emitted where they are
            // when the root moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Negative gravity lets particles of the rising effect float upward. Positive gravity
            // lets the descending effect's particles sink.
            main.gravityModifier = rise ? -0.05f : 0.08f;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = phase == MagiaBifrostTravelRules.Phase.Binding ? 18f : 28f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = rise ? 18f : 25f;
            shape.radius = CoreRadius;
            if (!rise) go.transform.localRotation = Quaternion.Euler(180f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.3f, 0.2f), 0f),
                    new GradientColorKey(new Color(1f, 0.9f, 0.2f), 0.33f),
                    new GradientColorKey(new Color(0.3f, 0.8f, 1f), 0.66f),
                    new GradientColorKey(new Color(0.7f, 0.3f, 1f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.45f, 0.25f),
                    new GradientAlphaKey(0.25f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = grad;
            ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
            if (psr != null) MagiaWorldFx.ApplyToParticles(psr, s_glowTex, Color.white);
            ps.Play(true);
            return ps;
        }

        /// <summary>Skręcone złote pasma na zewnętrznej powłoce, tylko gdy skręt filaru jest włączony.</summary>
        private static void AttachStrands936(Transform outer)
        {
            try
            {
                // Only runs when the pillar twist is switched on and the shared soft material
                // exists.
                if (outer == null || !MagiaBifrostBoot.PillarTwist || s_soft == null) return;
                if (s_strands936 == null)
                {
                    s_strands936 = new Mesh[3];
                    for (int i = 0; i < s_strands936.Length; i++) s_strands936[i] = BuildStrand936(i);
                }
                for (int i = 0; i < s_strands936.Length; i++)
                {
                    GameObject go = new GameObject("skret_" + i);
                    go.transform.SetParent(outer, false);
                    go.AddComponent<MeshFilter>().sharedMesh = s_strands936[i];
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = s_soft;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TravelFx.Skret936", ex); }
        }

        private static Mesh BuildStrand936(int strand)
        {
            int rings = StrandRings936;
            Mesh m = new Mesh { name = "MR_BifrostSkret936_" + strand };
            Vector3[] verts = new Vector3[(rings + 1) * 2];
            Color[] cols = new Color[verts.Length];
            Vector2[] uvs = new Vector2[verts.Length];
            // Radius 1.04 of the unit mesh places the strand just outside the outer shell it is
            // parented to.
            float radius = 1.04f;
            float halfWidth = 0.11f;
            for (int r = 0; r <= rings; r++)
            {
                float v = (float)r / rings;
                float angle = MagiaBifrost936Rules.StrandAngle(strand, v);
                // The square root of sin(πv) fades the strand to 0 at both ends, but keeps it
                // bright over most of its length.
                float fade = Mathf.Pow(Mathf.Clamp01(Mathf.Sin(Mathf.PI * v)), 0.5f);
                Color c = Color.Lerp(new Color(1f, 0.84f, 0.42f), new Color(1f, 0.62f, 0.25f), 0.5f + 0.5f * Mathf.Sin(v * 9f + strand));
                c.a = 0.62f * fade;
                for (int side = 0; side < 2; side++)
                {
                    float a = angle + (side == 0 ? -halfWidth : halfWidth);
                    int idx = r * 2 + side;
                    verts[idx] = new Vector3(Mathf.Cos(a) * radius, v, Mathf.Sin(a) * radius);
                    cols[idx] = c;
                    uvs[idx] = new Vector2(side, v);
                }
            }
            // Each segment is written twice with opposite winding, 12 indices instead of 6, so the
            // strand is visible from both sides.
            int[] tris = new int[rings * 12];
            int ti = 0;
            for (int r = 0; r < rings; r++)
            {
                int a0 = r * 2;
                int a1 = a0 + 1;
                int b0 = a0 + 2;
                int b1 = a0 + 3;
                tris[ti++] = a0; tris[ti++] = b0; tris[ti++] = a1;
                tris[ti++] = a1; tris[ti++] = b0; tris[ti++] = b1;
                tris[ti++] = a0; tris[ti++] = a1; tris[ti++] = b0;
                tris[ti++] = a1; tris[ti++] = b1; tris[ti++] = b0;
            }
            m.vertices = verts;
            m.colors = cols;
            m.uv = uvs;
            m.triangles = tris;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Builds a unit cylinder. The caller's transform scale sets its real size. Vertices run
        /// ring by ring, with segments inside each ring, and each ring repeats its first vertex at
        /// u = 1. Rainbow(1) wraps to the hue of u = 0, so the seam matches.
        /// </summary>
        private static Mesh BuildSoftCylinder(float radius, float height, bool rise, float alpha, bool swirl)
        {
            int seg = BandSeg;
            int rings = BandRings;
            Mesh m = new Mesh { name = "MR_BifrostSoftBand" };
            int n = (seg + 1) * (rings + 1);
            Vector3[] verts = new Vector3[n];
            Color[] cols = new Color[n];
            Vector2[] uvs = new Vector2[n];
            int vi = 0;
            for (int r = 0; r <= rings; r++)
            {
                float v = (float)r / rings;
                // For a descending pillar the rows are flipped, so v = 0 is at the top. The fade
                // still peaks in the middle.
                float y = rise ? v * height : height - v * height;
                float fade = Mathf.Sin(v * Mathf.PI);
                fade = Mathf.Pow(Mathf.Clamp01(fade), 0.65f);
                for (int s = 0; s <= seg; s++)
                {
                    float u = (float)s / seg;
                    // Swirl turns each ring by up to 3.5 rad along the height. TwistAngle may add
                    // a further twist when PillarTwist is on.
                    float ang = u * Mathf.PI * 2f + (swirl ? v * 3.5f : 0f);
                    ang = MagiaBifrost936Rules.TwistAngle(ang, v, MagiaBifrostBoot.PillarTwist);
                    // With swirl the radius varies between 0.5 and 1.0 of the base. Without it the
                    // band is a plain circle.
                    float rad = radius * (swirl ? 0.75f + 0.25f * Mathf.Sin(v * 8f + ang) : 1f);
                    verts[vi] = new Vector3(Mathf.Cos(ang) * rad, y, Mathf.Sin(ang) * rad);
                    Color c = Rainbow(u);
                    c.a = alpha * fade;
                    cols[vi] = c;
                    uvs[vi] = new Vector2(u, v);
                    vi++;
                }
            }
            // Every cell between two rings becomes two triangles. That gives 28 * 10 * 6 = 1680
            // indices.
            int[] tris = new int[seg * rings * 6];
            int ti = 0;
            for (int r = 0; r < rings; r++)
            {
                for (int s = 0; s < seg; s++)
                {
                    int a0 = r * (seg + 1) + s;
                    int a1 = a0 + 1;
                    int b0 = a0 + (seg + 1);
                    int b1 = b0 + 1;
                    tris[ti++] = a0; tris[ti++] = b0; tris[ti++] = a1;
                    tris[ti++] = a1; tris[ti++] = b0; tris[ti++] = b1;
                }
            }
            m.vertices = verts;
            m.colors = cols;
            m.uv = uvs;
            m.triangles = tris;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Recomputes the same per-vertex hue and fade as BuildSoftCylinder, with a new alpha. The
        /// returned array is the shared static buffer.
        /// </summary>
        private static Color[] BandColors(float alpha)
        {
            int n = (BandSeg + 1) * (BandRings + 1);
            if (s_bandColors == null || s_bandColors.Length != n) s_bandColors = new Color[n];
            int k = 0;
            for (int r = 0; r <= BandRings; r++)
            {
                float fade = Mathf.Pow(Mathf.Clamp01(Mathf.Sin(r / (float)BandRings * Mathf.PI)), 0.65f);
                for (int s = 0; s <= BandSeg; s++)
                {
                    Color c = Rainbow(s / (float)BandSeg);
                    c.a = alpha * fade;
                    s_bandColors[k++] = c;
                }
            }
            return s_bandColors;
        }

        /// <summary>
        /// Hue is wrapped into 0 to 1, saturation is fixed at 0.85 and value at 1.
        /// </summary>
        private static Color Rainbow(float t)
        { return Color.HSVToRGB(Mathf.Repeat(t, 1f), 0.85f, 1f); }

        /// <summary>
        /// Growth curves: Binding grows over 2.5 s and PillarRise starts at 0.35 and reaches 1
        /// after 0.7 s. Other phases go from 0 to 1 in 0.7 s. For example, PillarRise at age 0.35 s
        /// has grow 0.675 and height 28 * 0.675 = 18.9. Arrival at age 0 is held at 28 * 0.12 =
        /// 3.36.
        /// </summary>
        private static void Animate(LiveFx fx, float age)
        {
            if (fx.Shells == null || fx.Filters == null) return;
            float grow;
            if (fx.Phase == MagiaBifrostTravelRules.Phase.Binding) grow = Mathf.Clamp01(age / 2.5f);
            else if (fx.Phase == MagiaBifrostTravelRules.Phase.PillarRise) grow = 0.35f + 0.65f * Mathf.Clamp01(age / 0.7f);
            else grow = Mathf.Clamp01(age / 0.7f);
            // Persistent pillars use their own curves in AnimateStay. The growth computed above is
            // not used for them.
            if (fx.Persist) { AnimateStay(fx, age); return; }
            // Binding stays short, between 3.5 m and 9 m. Other phases scale the full 28 m height.
            float height = fx.Phase == MagiaBifrostTravelRules.Phase.Binding ? Mathf.Lerp(3.5f, 9f, grow) : PillarHeight * Mathf.Max(0.12f, grow);
            float pulse = 1f + 0.06f * Mathf.Sin(age * 5.5f);
            for (int i = 0; i < fx.Shells.Length; i++)
            {
                // The pulse adds ±6%. Binding shells also widen from 0.7 to 1.15 times their base
                // radius as they grow.
                float rad = fx.BaseRadii[i] * pulse * (fx.Phase == MagiaBifrostTravelRules.Phase.Binding ? Mathf.Lerp(0.7f, CoreRadius, grow) : 1f);
                // The inner shell is the brightest. Outer shells take 0.387, 0.273 and 0.16. All
                // are scaled from 55% up to 100% as the pillar grows.
                float alpha = i == 0 ? 0.9f : Mathf.Lerp(0.5f, 0.16f, (float)i / (fx.Shells.Length - 1));
                PoseShell(fx, i, rad, height, alpha * (0.55f + 0.45f * grow));
            }
            PoseCore(fx, height, 0.6f * (0.55f + 0.45f * grow));
            if (fx.Lamp != null)
            {
                fx.Lamp.intensity = 1.2f * (0.7f + 0.3f * grow);
                // The lamp follows 40% of the current height, measured from the ground for rising
                // effects and from the top for descending ones. It never goes below 1.5 m.
                fx.Lamp.transform.localPosition = fx.Rise
                    ? new Vector3(0f, Mathf.Max(1.5f, height * 0.4f), 0f)
                    : new Vector3(0f, Mathf.Max(1.5f, PillarHeight - height * 0.4f), 0f);
            }
            Camera cam = Camera.main;
            if (cam != null && fx.Root != null)
            {
                foreach (Transform child in fx.Root.transform)
                {
                    if (child == null || !child.name.StartsWith("pozlota_", StringComparison.Ordinal)) continue;
                    // Glow quads are billboarded toward the camera. Unlike the core, they also
                    // tilt up and down.
                    child.rotation = Quaternion.LookRotation(child.position - cam.transform.position);
                }
            }
        }

        /// <summary>Usuwa krótkie (nietrwałe) efekty w pobliżu: przy riseOnly tylko wznoszące, inaczej tylko opadające.</summary>
        private static void ClearNear(Vector3 at, float radius, bool riseOnly)
        {
            // Persistent pillars are never removed here. With riseOnly true, only rising effects
            // match, and with false, only descending ones.
            float r2 = radius * radius;
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                LiveFx fx = s_live[i];
                if (fx.Root == null) { s_live.RemoveAt(i); continue; }
                if (fx.Persist) continue;
                if (riseOnly && !fx.Rise) continue;
                if (!riseOnly && fx.Rise) continue;
                if ((fx.Root.transform.position - at).sqrMagnitude <= r2) { DestroyFx(fx); s_live.RemoveAt(i); }
            }
        }
        /// <summary>Dołącza efekt cząsteczkowy z gry (portal_wood lub zapasowe prefaby), bez colliderów.</summary>
        private static void TryAttachVanillaParticles(Transform parent, bool rise)
        {
            try
            {
                // Prefabs come from ZNetScene, so nothing is attached before the scene exists. The
                // portal's "target found" effect is tried first, then the listed prefabs in order.
                if (ZNetScene.instance == null) return;
                GameObject proto = null;
                GameObject pw = ZNetScene.instance.GetPrefab("portal_wood");
                TeleportWorld tw = pw != null ? pw.GetComponent<TeleportWorld>() : null;
                if (tw != null && tw.m_target_found != null) proto = tw.m_target_found.gameObject;
                if (proto == null)
                    foreach (string n in new[] { "vfx_godexplosion", "fx_eikthyr_forwardattack", "vfx_prespawn" })
                    { proto = ZNetScene.instance.GetPrefab(n); if (proto != null) break; }
                if (proto == null) return;
                // The copy is parented to the effect root, so destroying the root also removes it.
                GameObject go = UnityEngine.Object.Instantiate(proto, parent);
                // Rising effects place it 1.4 m up. Descending ones place it 4.2 m below the 28 m
                // top.
                go.transform.localPosition = rise ? new Vector3(0f, 1.4f, 0f) : new Vector3(0f, 28f - 4.2f, 0f);
                go.transform.localScale = Vector3.one * (rise ? 0.85f : 1f);
                // Colliders on inactive children are removed too, so the copy cannot block
                // anything when they turn on.
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TravelFx.Particles", ex); }
        }

        private static void TrySound(Vector3 at, MagiaBifrostTravelRules.Phase phase)
        {
            try
            {
                if (ZNetScene.instance == null) return;
                string name;
                switch (phase)
                {
                    case MagiaBifrostTravelRules.Phase.Arrival: name = "sfx_portal_open"; break;
                    case MagiaBifrostTravelRules.Phase.Binding: name = "sfx_gui_craftitem"; break;
                    default: name = "sfx_thunder"; break;
                }
                // If the sound for the phase is missing, two other prefabs are tried in order. The
                // instance is created 1 m above the point and destroyed after 6 s.
                GameObject prefab = ZNetScene.instance.GetPrefab(name) ?? ZNetScene.instance.GetPrefab("sfx_lightning") ?? ZNetScene.instance.GetPrefab("sfx_eikthyr_idle");
                if (prefab == null) return;
                UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(prefab, at + Vector3.up, Quaternion.identity), 6f);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.TravelFx.Sound", ex); }
        }

        private static void SpawnStay(Vector3 at) { SpawnStay(0L, at); }

        /// <summary>
        /// Builds a persistent pillar: 4 wider and brighter rising swirl shells, aurora ribbons and
        /// a lamp, with no dust or game particles. As in Spawn, the record must be added before
        /// AttachCore, and AnimateStay poses it at once.
        /// </summary>
        private static void SpawnStay(long windowId, Vector3 at)
        {
            EnsureMats();
            GameObject root = new GameObject("MR_BifrostPassageStay");
            root.transform.position = at;
            int count = 4;
            Transform[] shells = new Transform[count];
            MeshFilter[] filters = new MeshFilter[count];
            float[] radii = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / (count - 1);
                // Four shells at t = 0, 1/3, 2/3 and 1 give radii of about 0.98, 1.57, 2.17 and
                // 2.77.
                radii[i] = Mathf.Lerp(0.9775f, 2.7675f, t);
                GameObject shell = new GameObject("slup_" + i);
                shell.transform.SetParent(root.transform, false);
                MeshFilter filter = shell.AddComponent<MeshFilter>();
                MeshRenderer renderer = shell.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = s_soft;
                if (s_soft == null) renderer.enabled = false;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                float alpha = i == 0 ? 0.95f : Mathf.Lerp(0.8f, 0.4f, t);
                filter.sharedMesh = BuildSoftCylinder(1f, 1f, true, alpha, true);
                shells[i] = shell.transform;
                filters[i] = filter;
            }
            MeshFilter[] aurora = BuildStayAurora(root.transform);
            GameObject lampGo = new GameObject("swiatlo");
            lampGo.transform.SetParent(root.transform, false);
            lampGo.transform.localPosition = new Vector3(0f, 1.1f, 0f);
            Light lamp = lampGo.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.78f, 0.45f);
            lamp.intensity = 1.2f;
            lamp.range = 8f;
            lamp.shadows = LightShadows.None;
            // The lamp is handed to MagiaGraphics.Track, which the short effects' lamps are not.
            MagiaGraphics.Track(lamp);
            s_live.Add(new LiveFx
            {
                Root = root,
                Phase = MagiaBifrostTravelRules.Phase.OpenWaiting,
                Born = Time.time,
                Rise = true,
                Lamp = lamp,
                Shells = shells,
                Filters = filters,
                BaseRadii = radii,
                Dust = null,
                Persist = true,
                Aurora = aurora,
                WindowId = windowId,
                LastAlpha = NewAlphaSlots(count),
                Swirl = true
            });
            AttachStrands936(shells[count - 1]);
            AttachCore(root.transform);
            AnimateStay(s_live[s_live.Count - 1], 0f);
        }

        /// <summary>Trzy wstęgi zorzy wokół trwałego filaru; wierzchołki wypełnia AnimateStay.</summary>
        private static MeshFilter[] BuildStayAurora(Transform parent)
        {
            // The ribbons hang under one holder named "tecza". Each has its own mesh and material,
            // and DestroyFx releases both.
            GameObject holder = new GameObject("tecza");
            holder.transform.SetParent(parent, false);
            MeshFilter[] result = new MeshFilter[3];
            EnsureMats();
            int[] tris = StayAuroraTris();
            // 36 rows of 8 vertices. The positions stay zero until AnimateStay fills them.
            int vertCount = 288;
            for (int i = 0; i < result.Length; i++)
            {
                GameObject go = new GameObject("wstega");
                go.transform.SetParent(holder.transform, false);
                MeshFilter filter = go.AddComponent<MeshFilter>();
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                Mesh m = new Mesh();
                // 288 vertices fit easily in 16-bit indices.
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;
                m.vertices = new Vector3[vertCount];
                m.colors = new Color[vertCount];
                m.uv = new Vector2[vertCount];
                // The same index array is assigned to all three ribbon meshes.
                m.triangles = tris;
                filter.sharedMesh = m;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                Material material = MagiaWorldFx.VertexColored(Color.white);
                if (material != null) renderer.sharedMaterial = material;
                else renderer.enabled = false;
                result[i] = filter;
            }
            return result;
        }

        private static int[] StayAuroraTris()
        {
            int cols = 8;
            // 35 row gaps times 7 column gaps times 6 indices gives 1470. Vertex r * 8 + c matches
            // the layout that AnimateStay writes.
            int[] tris = new int[35 * (cols - 1) * 6];
            int ti = 0;
            for (int r = 0; r < 35; r++)
            {
                for (int c = 0; c < cols - 1; c++)
                {
                    int a0 = r * cols + c;
                    int a1 = a0 + 1;
                    int b0 = (r + 1) * cols + c;
                    int b1 = b0 + 1;
                    tris[ti++] = a0; tris[ti++] = a1; tris[ti++] = b0;
                    tris[ti++] = a1; tris[ti++] = b1; tris[ti++] = b0;
                }
            }
            return tris;
        }

        private static void AnimateStay(LiveFx fx, float age)
        {
            float full = PillarHeight;
            // Breathing adds ±4% to radius and height. Growth goes from 0.35 to 1 over 0.7 s. Fade
            // goes from 1 to 0 over 0.9 s after FadeAt. At age 0 the height is 28 * 0.35 = 9.8.
            float breathe = 1f + 0.04f * Mathf.Sin(age * 1.8f);
            float grow = 0.35f + 0.65f * Mathf.Clamp01(age / 0.7f);
            float fade = 1f;
            if (fx.FadeAt > 0f) fade = Mathf.Clamp01(1f - (Time.time - fx.FadeAt) / 0.9f);
            float height = full * grow * breathe;
            if (fx.Shells != null && fx.Filters != null)
            {
                for (int i = 0; i < fx.Shells.Length; i++)
                {
                    float rad = fx.BaseRadii[i] * breathe;
                    // Shell alphas are 0.95, then 0.8, 0.667 and 0.533 for the outer ones, each
                    // times the fade.
                    float alpha = (i == 0 ? 0.95f : Mathf.Lerp(0.8f, 0.4f, (float)i / (fx.Shells.Length - 1))) * fade;
                    PoseShell(fx, i, rad, height, alpha);
                }
            }
            PoseCore(fx, height, 0.6f * fade);
            if (fx.Lamp != null)
            {
                // Range and color are set again on every frame, and the lamp bobs about 6 m up
                // while its intensity flickers by ±10%.
                fx.Lamp.intensity = 1.2f * (0.9f + 0.1f * Mathf.Sin(age * 2.2f)) * fade;
                fx.Lamp.range = 8f;
                fx.Lamp.color = new Color(1f, 0.78f, 0.45f);
                fx.Lamp.transform.localPosition = new Vector3(0f, 6f + 0.3f * Mathf.Sin(age * 1.5f), 0f);
            }
            if (fx.Aurora == null) return;
            int n = 288;
            // The buffers are allocated once and shared by all pillars. Each ribbon's mesh is
            // refreshed from them before the next ribbon overwrites them.
            if (s_auroraV == null || s_auroraV.Length != n)
            {
                s_auroraV = new Vector3[n];
                s_auroraC = new Color[n];
            }
            Vector3[] verts = s_auroraV;
            Color[] cols = s_auroraC;
            for (int k = 0; k < fx.Aurora.Length; k++)
            {
                MeshFilter filter = fx.Aurora[k];
                if (filter == null) continue;
                for (int r = 0; r < 36; r++)
                {
                    float v = r / 35f;
                    for (int c = 0; c < 8; c++)
                    {
                        float u = c / 7f;
                        int idx = r * 8 + c;
                        float px, py, pz, cr, cg, cb, ca;
                        // Position and color of each vertex come from MagiaBifrostGlowRules.Point.
                        // It is given the ribbon index k, row v, column u and the age. Only the
                        // alpha is scaled here by the fade.
                        MagiaBifrostGlowRules.Point(CoreRadius, k, v, u, age, 1f, out px, out py, out pz, out cr, out cg, out cb, out ca);
                        verts[idx] = new Vector3(px, py, pz);
                        cols[idx] = new Color(cr, cg, cb, ca * fade);
                    }
                }
                Mesh m = filter.sharedMesh;
                if (m == null) continue;
                m.vertices = verts;
                m.colors = cols;
                // Bounds are recalculated because the ribbon moves every frame, and stale bounds
                // would let it be culled while still on screen.
                m.RecalculateBounds();
            }
        }

    }
}

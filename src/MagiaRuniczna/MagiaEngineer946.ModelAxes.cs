/*
 * Holds shared state and helpers for engineer weapon models: caches for generated meshes, textures
 * and materials, preallocated hit buffers, lists of prefab names, and per-kind last-shot times.
 * IconRotation956 orients a built model for icon rendering, using the model's Eng956WeaponFx axes
 * when present. ProjectileBody956 attaches a cached generated mesh to a bolt and reports failure,
 * so the bolt can build primitives instead. MuzzleLocal956 computes muzzle points from the
 * generated weapon models once, and TryMuzzleWorld turns them into world positions through the
 * weapon found under a player.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaEngineer946
    {
        private static readonly Color GoldCol  = new Color(0.86f, 0.64f, 0.26f, 1f);
        private static readonly Color GoldHot  = new Color(1f, 0.92f, 0.62f, 1f);
        private static readonly Color GoldGroove = new Color(0.055f, 0.042f, 0.03f, 1f);
        /// <summary>
        /// Index table used as given. Its entries are not explained here.
        /// </summary>
        private static readonly int[] GoldRingRunes = { 0, 16, 8, 11, 21, 17, 7, 19 };
        /// <summary>
        /// Last shot time per weapon kind, returned by LastShotTime956. The start value of -10
        /// matches its result for unknown kinds.
        /// </summary>
        private static float s_lastZ = -10f, s_lastS = -10f, s_lastR = -10f, s_lastT = -10f, s_lastG = -10f;
        private static Vector3 s_wallFwd = Vector3.forward;

        private static readonly Dictionary<long, RuneOfThurisaz.ThurisazWallFx> s_peerWall = new Dictionary<long, RuneOfThurisaz.ThurisazWallFx>();
        /// <summary>
        /// Arrays allocated once, of size 96 and 48, so hit queries can reuse them instead of
        /// allocating every time.
        /// </summary>
        private static readonly RaycastHit[] s_beamHits = new RaycastHit[96];
        private static readonly RaycastHit[] s_aimHits = new RaycastHit[48];
        private static readonly List<Vector3> s_beamSparks = new List<Vector3>(24);
        private static readonly HashSet<int> s_beamSeenCh = new HashSet<int>();
        private static readonly HashSet<int> s_beamSeenWorld = new HashSet<int>();
        /// <summary>
        /// Orders raycast hits by rising distance, nearest first.
        /// </summary>
        private static readonly System.Collections.Generic.IComparer<RaycastHit> s_hitDist =
            System.Collections.Generic.Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance));
        private static int s_p0 = -1;
        private static float s_msgAt = -10f;

        private static readonly Dictionary<string, CustomItem> s_custom =
            new Dictionary<string, CustomItem>();
        private static readonly Dictionary<int, Texture2D> s_blit = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Shared item data sets kept by reference.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.SharedData> s_sledgeDone =
            new HashSet<ItemDrop.ItemData.SharedData>();

        /// <summary>
        /// Each of these arrays lists prefab names as candidate sources for model parts.
        /// </summary>
        internal static readonly string[] AnvilPrefabs =
            { "forge_ext4", "forge_ext2", "forge" };
        internal static readonly string[] StonePrefabs =
            { "stone_floor_2x2", "stone_floor", "stone_wall_1x1" };
        internal static readonly string[] BarrelPrefabs =
            { "SledgeIron", "MaceIron", "AtgeirIron" };
        internal static readonly string[] NeedlePrefabs =
            { "Needle", "ArrowNeedle" };
        internal static readonly string[] CrystalPrefabs =
            { "StaffIceShards", "Crystal" };
        internal static readonly string[] ShieldVisualPrefabs =
            { "ShieldBanded", "ShieldWood", "ShieldBronzeBuckler", "ShieldIronBuckler" };
        internal static readonly string[] MandiblePrefabs =
            { "TrophyDeathsquito", "Deathsquito", "Needle", "ArrowNeedle" };
        internal static readonly string[] DrumPrefabs =
            { "piece_cauldron", "SledgeIron" };
        internal static readonly string[] CopperPrefabs =
            { "Copper", "Bronze", "piece_cauldron" };

        private static readonly Dictionary<int, Texture2D> s_grafitTex = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, Material> s_grafitMat = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Texture2D> s_inlayTex = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, Mesh> s_glyphMesh = new Dictionary<int, Mesh>();

        private static readonly Dictionary<string,
            MagiaEngineer956Geom.WeaponModel> s_model956 =
            new Dictionary<string, MagiaEngineer956Geom.WeaponModel>();
        private static readonly Dictionary<string, Mesh> s_mesh956 =
            new Dictionary<string, Mesh>();
        /// <summary>
        /// Projectile meshes keyed by kind, built once on first use by ProjectileBody956.
        /// </summary>
        private static readonly Dictionary<int, Mesh> s_proj956 =
            new Dictionary<int, Mesh>();

        internal static bool IconRotation956(GameObject go, bool shield,
            out Quaternion rot)
        {
            rot = Quaternion.identity;
            // Returns false when the object has no child named MR956_Model, leaving rot as
            // identity.
            Transform model = go != null
                ? Find956(go.transform, "MR956_Model") : null;
            if (model == null) return false;
            Transform root = go.transform;
            // Maps a direction given in the model's local space into the root's local space, so
            // the rotation can be built relative to the root.
            Vector3 Dir(Vector3 local)
            {
                return root.InverseTransformDirection(
                    model.TransformDirection(local)).normalized;
            }

            if (shield)
            {
                Quaternion src = Quaternion.LookRotation(
                    Dir(Vector3.forward), Dir(Vector3.up));
                // Inverse(src) turns the shield's own forward and up onto the root's forward and
                // up. Fixed tilts of 8° about X and 22° about Y then angle it for the icon.
                rot = Quaternion.AngleAxis(22f, Vector3.up)
                    * Quaternion.AngleAxis(8f, Vector3.right)
                    * Quaternion.Inverse(src);
                return true;
            }
            Eng956WeaponFx fx = model.GetComponent<Eng956WeaponFx>();
            // Without a weapon-fx component, the model's local right is treated as its forward,
            // local up as up, with a 35° angle.
            Vector3 fwd = fx != null ? fx.IconFwd : Vector3.right;
            Vector3 up = fx != null ? fx.IconUp : Vector3.up;
            float angle = fx != null ? fx.IconAngle : 35f;
            Quaternion src2 = Quaternion.LookRotation(Dir(fwd), Dir(up));
            float rad = angle * Mathf.Deg2Rad;
            // At 35°, wantFwd is about (-0.819, 0.574, 0) and wantUp about (0.574, 0.819, 0). They
            // are perpendicular, so LookRotation keeps them exactly.
            Vector3 wantFwd = new Vector3(
                -Mathf.Cos(rad), Mathf.Sin(rad), 0f);
            Vector3 wantUp = new Vector3(
                Mathf.Sin(rad), Mathf.Cos(rad), 0f);
            // Inverse(src2) aligns the model's forward with root forward. LookRotation swings it
            // to the wanted slant, and the outer turn rolls it by -14° about that slanted axis.
            rot = Quaternion.AngleAxis(-14f, wantFwd)
                * Quaternion.LookRotation(wantFwd, wantUp)
                * Quaternion.Inverse(src2);
            return true;
        }

        internal static bool ProjectileBody956(Transform t, int kind)
        {
            // Returns false when headless or before the shared material exists, so Eng946Bolt
            // builds its primitive body instead.
            if (t == null || Headless956() || s_mat956 == null) return false;
            try
            {
                Mesh mesh;
                // The mesh is rebuilt when it is missing from the cache or has been destroyed,
                // since a destroyed Unity mesh compares equal to null.
                if (!s_proj956.TryGetValue(kind, out mesh) || mesh == null)
                {
                    mesh = ToUnity956(
                        MagiaEngineer956Geom.Projectile(kind),
                        "MR956_Pocisk_" + kind.ToString());
                    s_proj956[kind] = mesh;
                }
                GameObject shape = MeshChild956(t, "MR956_Pocisk",
                    mesh, s_mat956, Vector3.zero);
                MeshRenderer mr = shape.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Glow is set through a property block, so only this renderer changes and the
                    // shared s_mat956 stays untouched. Values above 1 give HDR emission for kinds
                    // 1 and 4.
                    if (kind == 1 || kind == 4)
                    {
                        MaterialPropertyBlock pb =
                            new MaterialPropertyBlock();
                        mr.GetPropertyBlock(pb);
                        Color emission = kind == 4
                            ? new Color(2.4f, 1.7f, 0.45f, 1f)
                            : new Color(4.8f, 2f, 0.2f, 1f);
                        if (s_mat956 != null && s_mat956.HasProperty(
                            "_EmissionColor"))
                        {
                            pb.SetColor("_EmissionColor", emission);
                        }
                        mr.SetPropertyBlock(pb);
                    }
                }
                return true;
            }
            catch (Exception e) { MagiaLog.Site(
                "Engineer956.Projectile", e); return false; }
        }

        internal static Vector3 MuzzleLocal956(int kind)
        {
            // Muzzle points for the four weapon models are computed once. s_mzReady is set only
            // after all four succeed, so a failure is retried on the next call.
            if (!s_mzReady)
            {
                try
                {
                    MagiaEngineer956Geom.WeaponModel z =
                        MagiaEngineer956Geom.Zadlo();
                    s_mz1 = new Vector3(
                        z.Muzzle.X,
                        z.Muzzle.Y, z.Muzzle.Z);
                    MagiaEngineer956Geom.WeaponModel s =
                        MagiaEngineer956Geom.Szronnica();
                    s_mz2 = new Vector3(
                        s.Muzzle.X,
                                        s.Muzzle.Y, s.Muzzle.Z);
                    MagiaEngineer956Geom.WeaponModel r =
                        MagiaEngineer956Geom.Roj();
                    s_mz4 = new Vector3(
                        r.Muzzle.X,
                                        r.Muzzle.Y, r.Muzzle.Z);
                    MagiaEngineer956Geom.WeaponModel g =
                        MagiaEngineer956Geom.Gromnica();
                    s_mz5 = new Vector3(
                        g.Muzzle.X,
                                        g.Muzzle.Y, g.Muzzle.Z);
                    s_mzReady = true;
                }
                catch (Exception e) { MagiaLog.Site(
                    "Engineer956.MuzzleLocal",
                                e); return new Vector3(0, 0, 0.2f); }
            }
            switch (kind)
            {
                case 5: return s_mz5;
                case 4: return s_mz4;
                case 2: return s_mz2;
                case 1: return s_mz1;
            }
            return new Vector3(0f, 0f, 0.2f);
        }

        /// <summary>Wylot lufy w świecie: pierwszy Eng956WeaponFx danego
        /// rodzaju pod graczem.</summary>
        internal static bool TryMuzzleWorld(Player p, int kind,
            out Vector3 world)
        {
            world = default(Vector3);
            if (p == null) return false;
            try
            {
                // Inactive children are searched too. The first weapon-fx of the requested kind is
                // used, even if a player carries several.
                Eng956WeaponFx[] all = p.GetComponentsInChildren<
                    Eng956WeaponFx>(true);
                if (all == null) return false;
                Eng956WeaponFx fx = null;
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] != null && all[i].Kind == kind)
                    {
                        fx = all[i];
                        break;
                    }
                }
                if (fx == null) return false;
                // The muzzle is taken in that weapon's own local space. For kind 1, the Zadlo
                // model's muzzle is moved into world space through the fx transform.
                world = fx.transform.TransformPoint(
                    MuzzleLocal956(kind));
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("Engineer956.TryMuzzle", e);
                return false;
            }
        }

        internal static float LastShotTime956(int kind)
        {
            switch (kind)
            {
                case 5: return s_lastG;
                case 4: return s_lastR;
                case 2: return s_lastS;
                case 1: return s_lastZ;
            }
            // Unknown kinds return -10, the same start value as the stored times.
            return -10f;
        }

        /// <summary>
        /// Pairs the colour texture with the emission texture for the anvil's gold parts.
        /// </summary>
        internal sealed class AnvilGoldMaps
        {
            public Texture2D Albedo;
            public Texture2D Emit;
        }

        /// <summary>
        /// One stored local placement: position, rotation and scale.
        /// </summary>
        private struct Rel
        {
            public Vector3 pos;
            public Quaternion rot;
            public Vector3 scale;
        }
    }
}

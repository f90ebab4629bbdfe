/*
 * Adapts the game's built-in assets for this mod's own items and effects. The custom sledge item
 * copies its hold pose and attacks from the first built-in sledge found. Built-in prefabs are
 * looked up by name and their meshes are copied under a new parent, with the transforms flattened
 * and skinned meshes baked. Meshes and materials (quad, pedestal, hoops, energy, dark stone) are
 * built lazily and kept in static fields. Wood and bow parts can be hidden, and meshes can be cut
 * down by triangle centroid along X or Y. Most steps log exceptions through MagiaLog.Site and
 * return null or a fallback rather than throw.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>MR-0.40.946 — silnik Inżyniera (budowa geometrii i materiałów)</summary>
    internal static partial class MagiaEngineer946
    {
        /// <summary>
        /// Runs once per subscription: it unsubscribes itself from ItemManager.OnItemsRegistered
        /// before doing any work. Clearing s_sledgeDone first lets CopySledgeHold958 write to
        /// shared data it has already handled, so values set while the built-in sledges were not
        /// yet loaded get replaced.
        /// </summary>
        private static void ReapplySledgeHold958()
        {
            s_sledgeDone.Clear();
            ItemManager.OnItemsRegistered -= ReapplySledgeHold958;
            try
            {
                // Only the item stored under "MR_MlotJotunow" in s_custom is handled, and only
                // when its prefab has an ItemDrop with shared data.
                if (s_custom.TryGetValue("MR_MlotJotunow", out CustomItem item) && item != null && item.ItemPrefab != null)
                {
                    ItemDrop drop = item.ItemPrefab.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                        CopySledgeHold958(drop.m_itemData.m_shared);
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer958.ReapplySledge", ex);
            }
        }

        /// <summary>
        /// Makes the given shared data hold and swing like a built-in sledge. It returns early for
        /// null input or data already in s_sledgeDone. It then either copies from a built-in source
        /// or applies fixed fallback values, and both paths end in EnsureMlotAttacks959.
        /// </summary>
        internal static void CopySledgeHold958(ItemDrop.ItemData.SharedData sh)
        {
            if (sh == null || s_sledgeDone.Contains(sh))
                return;

            ItemDrop.ItemData.SharedData src = null;
            string srcName = null;
            // The candidates are tried in order and the first with usable shared data wins, so
            // "SledgeStagbreaker" is only read when "SledgeIron" is missing or throws. A throw on
            // one candidate is logged and the loop moves to the next.
            foreach (string prefabName in new[] { "SledgeIron", "SledgeStagbreaker" })
            {
                try
                {
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        src = drop.m_itemData.m_shared;
                        srcName = prefabName;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer958.SledgeSrc " + prefabName, ex);
                }
            }

            if (src != null)
            {
                // Only a successful copy marks the data as done. On the fallback path the data
                // stays unmarked, so a later call can still copy real values once ObjectDB has the
                // prefabs.
                s_sledgeDone.Add(sh);
                sh.m_animationState = src.m_animationState;
                sh.m_itemType = src.m_itemType;
                sh.m_skillType = src.m_skillType;
                sh.m_attachOverride = src.m_attachOverride;
                if (src.m_attack != null)
                {
                    if (sh.m_attack == null)
                        sh.m_attack = new Attack();
                    sh.m_attack.m_attackAnimation = src.m_attack.m_attackAnimation;
                    sh.m_attack.m_attackType = src.m_attack.m_attackType;
                    sh.m_attack.m_attackChainLevels = src.m_attack.m_attackChainLevels;
                    sh.m_attack.m_loopingAttack = src.m_attack.m_loopingAttack;
                    // A source range of 0.1 or less is not copied, so an existing range on the
                    // item survives a source that has none set.
                    if (src.m_attack.m_attackRange > 0.1f)
                        sh.m_attack.m_attackRange = src.m_attack.m_attackRange;
                }
                if (src.m_secondaryAttack != null)
                {
                    if (sh.m_secondaryAttack == null)
                        sh.m_secondaryAttack = new Attack();
                    // The secondary attack type is not copied here; EnsureMlotAttacks959 forces it
                    // to Area just after.
                    sh.m_secondaryAttack.m_attackAnimation = src.m_secondaryAttack.m_attackAnimation;
                    sh.m_secondaryAttack.m_attackChainLevels = src.m_secondaryAttack.m_attackChainLevels;
                    sh.m_secondaryAttack.m_loopingAttack = src.m_secondaryAttack.m_loopingAttack;
                }
                EnsureMlotAttacks959(sh, srcName);
                return;
            }

            // Fallback when neither built-in sledge is available: two-handed club pose and the
            // "swing_sledge" animation. A range under 0.5 becomes 2.6, so for example 0 becomes
            // 2.6 and 1.8 is kept.
            sh.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedClub;
            if (sh.m_attack == null)
                sh.m_attack = new Attack();
            sh.m_attack.m_attackAnimation = "swing_sledge";
            if (sh.m_attack.m_attackRange < 0.5f)
                sh.m_attack.m_attackRange = 2.6f;
            EnsureMlotAttacks959(sh, "zapas");
        }

        /// <summary>
        /// Forces the final attack setup whichever path got here. The primary attack becomes
        /// Vertical and keeps any animation it has, or gets "swing_sledge". The secondary becomes
        /// an Area attack that costs 24 stamina and no eitr, has range 0.15, hits terrain but not
        /// friendlies, and has no projectile or reload. srcName is only used in the log line.
        /// </summary>
        private static void EnsureMlotAttacks959(ItemDrop.ItemData.SharedData sh, string srcName)
        {
            if (sh == null)
                return;
            if (sh.m_attack == null)
                sh.m_attack = new Attack();
            sh.m_attack.m_attackType = Attack.AttackType.Vertical;
            if (string.IsNullOrEmpty(sh.m_attack.m_attackAnimation))
                sh.m_attack.m_attackAnimation = "swing_sledge";

            if (sh.m_secondaryAttack == null)
                sh.m_secondaryAttack = new Attack();
            sh.m_secondaryAttack.m_attackType = Attack.AttackType.Area;
            sh.m_secondaryAttack.m_attackEitr = 0f;
            sh.m_secondaryAttack.m_attackStamina = 24f;
            sh.m_secondaryAttack.m_attackRange = 0.15f;
            sh.m_secondaryAttack.m_hitFriendly = false;
            sh.m_secondaryAttack.m_hitTerrain = true;
            sh.m_secondaryAttack.m_attackProjectile = null;
            sh.m_secondaryAttack.m_requiresReload = false;
            // The secondary animation is filled only when it is empty. It takes the Stagbreaker
            // secondary animation if that exists and is non-empty, and "swing_sledge" otherwise,
            // including when the lookup throws.
            if (string.IsNullOrEmpty(sh.m_secondaryAttack.m_attackAnimation))
            {
                string anim = null;
                try
                {
                    GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SledgeStagbreaker") : null;
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    Attack secondary = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        ? drop.m_itemData.m_shared.m_secondaryAttack
                        : null;
                    if (secondary != null && !string.IsNullOrEmpty(secondary.m_attackAnimation))
                        anim = secondary.m_attackAnimation;
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer959.SecAnim", ex);
                }
                sh.m_secondaryAttack.m_attackAnimation = string.IsNullOrEmpty(anim) ? "swing_sledge" : anim;
            }

            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.959: Młot animacje jak " + srcName + " (" + sh.m_animationState + ", "
                    + sh.m_attack.m_attackAnimation + " / " + sh.m_secondaryAttack.m_attackAnimation + ", typ zamachu "
                    + sh.m_attack.m_attackType + ", specjalny " + sh.m_secondaryAttack.m_attackType + ")");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer959.SledgeHoldLog", ex);
            }
        }

        /// <summary>
        /// Returns true when no graphics device exists (GraphicsDeviceType.Null). It also returns
        /// true when the query throws, so a failure counts as having no graphics.
        /// </summary>
        private static bool NoGfx()
        {
            try
            {
                return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaEngineer946.Kitbash#L40", ex);
                return true;
            }
        }

        /// <summary>
        /// Resolves a prefab by name from the Jotunn PrefabManager first and from ZNetScene second.
        /// An exception in either lookup is logged and the next source is tried. It returns null
        /// for an empty name or when both miss.
        /// </summary>
        internal static GameObject Vanilla(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            try
            {
                if (PrefabManager.Instance != null)
                {
                    GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                    if (prefab != null)
                        return prefab;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.Prefab " + name, ex);
            }
            try
            {
                if (ZNetScene.instance != null)
                    return ZNetScene.instance.GetPrefab(name);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.ZNetPrefab " + name, ex);
            }
            return null;
        }

        /// <summary>
        /// Returns the first name in the list that resolves through Vanilla, so the order of the
        /// names is the order of preference. Null or empty entries just resolve to null and are
        /// passed over.
        /// </summary>
        internal static GameObject FirstVanilla(params string[] names)
        {
            if (names == null)
                return null;
            for (int i = 0; i < names.Length; i++)
            {
                GameObject prefab = Vanilla(names[i]);
                if (prefab != null)
                    return prefab;
            }
            return null;
        }

        /// <summary>
        /// Builds one shared unit quad centred on the origin in the XY plane, spanning -0.5 to 0.5,
        /// with all normals along -Z and UVs from 0 to 1. Every later call returns the cached
        /// instance.
        /// </summary>
        private static Mesh QuadMesh()
        {
            if (s_quad != null)
                return s_quad;
            s_quad = new Mesh { name = "MR946_InlayQuad" };
            s_quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            };
            s_quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            s_quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            // Two triangles share the diagonal from vertex 0 to vertex 2 to cover the square.
            s_quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            s_quad.RecalculateBounds();
            return s_quad;
        }

        internal static Mesh PedestalMesh()
        {
            if (s_pedestal != null)
                return s_pedestal;
            // The pedestal is generated once from MagiaEngineer946Geom and converted by ToUnity.
            // Every caller gets the same Mesh instance.
            s_pedestal = ToUnity(MagiaEngineer946Geom.Pedestal(0.95f, 0.82f, PedestalH, 0.055f), "MR946_Cokol");
            return s_pedestal;
        }

        /// <summary>
        /// Two cached hoop variants: the weapon hoop is built with arguments (0.055, 0.28, 40) and
        /// the strike hoop with (0.3, 0.28, 48). Each is created on first request and reused after
        /// that.
        /// </summary>
        internal static Mesh HoopMesh(bool weapon)
        {
            if (weapon)
            {
                if (s_hoopWeapon == null)
                    s_hoopWeapon = ToUnity(MagiaEngineer946Geom.EnergyHoop(0.055f, 0.28f, 40), "MR946_ObręczBron");
                return s_hoopWeapon;
            }
            if (s_hoopStrike == null)
                s_hoopStrike = ToUnity(MagiaEngineer946Geom.EnergyHoop(0.3f, 0.28f, 48), "MR946_ObręczUderzenie");
            return s_hoopStrike;
        }

        /// <summary>
        /// Prefers the material from MagiaNornModel.EnergyMat942(0). If that throws or returns
        /// null, it builds one from the first shader found in the chain.
        /// </summary>
        internal static Material EnergyMatNorn()
        {
            if (s_energyMat != null)
                return s_energyMat;
            try
            {
                s_energyMat = MagiaNornModel.EnergyMat942(0);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.EnergyMat", ex);
            }
            if (s_energyMat == null)
            {
                // Shader.Find returns null for a missing shader, so the ?? chain falls through to
                // the next candidate and ends with LitShader.
                Shader shader = Shader.Find("Legacy Shaders/Particles/Additive")
                    ?? Shader.Find("Particles/Standard Unlit")
                    ?? Shader.Find("Sprites/Default")
                    ?? LitShader();
                s_energyMat = shader != null ? new Material(shader) : new Material(Shader.Find("Sprites/Default"));
                s_energyMat.name = "MR946_Nitka";
                // The tint is written to each of _Color, _TintColor and _Emission that the chosen
                // shader has, because different shaders name their colour property differently.
                Color color = new Color(0.45f, 0.75f, 1f, 0.7f);
                if (s_energyMat.HasProperty("_Color"))
                    s_energyMat.SetColor("_Color", color);
                if (s_energyMat.HasProperty("_TintColor"))
                    s_energyMat.SetColor("_TintColor", color);
                if (s_energyMat.HasProperty("_Emission"))
                    s_energyMat.SetColor("_Emission", color);
            }
            return s_energyMat;
        }

        /// <summary>
        /// Resolves the dark stone material once, from three sources in order: the
        /// MagiaMenhirTex933 stone material, the first MeshRenderer material of the first prefab in
        /// StonePrefabs, and finally s_mats[0]. The first two are copied with new Material so
        /// darkening leaves the source untouched.
        /// </summary>
        private static Material StoneMat()
        {
            if (s_stoneMat != null)
                return s_stoneMat;
            try
            {
                MagiaMenhirTex933.Resolve(out Material stone, out _, out _);
                if (stone != null)
                {
                    s_stoneMat = new Material(stone) { name = "MR946_KamienCiemny" };
                    DarkenStone(s_stoneMat);
                    return s_stoneMat;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.Stone933", ex);
            }
            GameObject rock = FirstVanilla(StonePrefabs);
            if (rock != null)
            {
                MeshRenderer renderer = rock.GetComponentInChildren<MeshRenderer>();
                if (renderer != null && renderer.sharedMaterial != null)
                {
                    s_stoneMat = new Material(renderer.sharedMaterial) { name = "MR946_KamienCiemny" };
                    DarkenStone(s_stoneMat);
                    return s_stoneMat;
                }
            }
            // Last resort: EnsureMats fills s_mats, and its first entry is darkened and used
            // directly rather than copied.
            EnsureMats();
            s_stoneMat = s_mats[0];
            DarkenStone(s_stoneMat);
            return s_stoneMat;
        }

        /// <summary>
        /// Scales the _Color RGB and keeps alpha, with blue darkened slightly less. For example (1,
        /// 1, 1, 1) becomes (0.42, 0.42, 0.45, 1). Materials without _Color are left as they are.
        /// </summary>
        private static void DarkenStone(Material m)
        {
            if (m == null)
                return;
            if (m.HasProperty("_Color"))
            {
                Color c = m.GetColor("_Color");
                m.SetColor("_Color", new Color(c.r * 0.42f, c.g * 0.42f, c.b * 0.45f, c.a));
            }
        }

        /// <summary>
        /// Copies the visible meshes of src as flat children of dest; the nested hierarchy is not
        /// kept. Each copy gets the transform relative to the src root, so its placement under dest
        /// matches its placement under src. Meshes and material arrays are assigned as shared
        /// references, and shadows are forced on.
        /// </summary>
        internal static void CopyMeshes(GameObject src, Transform dest, bool includeSkinned)
        {
            if (src == null || dest == null)
                return;

            foreach (MeshFilter filter in src.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null)
                    continue;
                // A MeshFilter without a MeshRenderer on the same object is skipped, because
                // nothing would draw it.
                MeshRenderer srcRenderer = filter.GetComponent<MeshRenderer>();
                if (srcRenderer == null)
                    continue;
                GameObject copy = new GameObject(filter.gameObject.name) { layer = dest.gameObject.layer };
                copy.transform.SetParent(dest, false);
                Rel rel = Relative(src.transform, filter.transform);
                copy.transform.localPosition = rel.pos;
                copy.transform.localRotation = rel.rot;
                copy.transform.localScale = rel.scale;
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                Renderer renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = srcRenderer.sharedMaterials;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }

            if (!includeSkinned)
                return;

            // Skinned meshes are copied only on request. Each is baked into a new static mesh in
            // its current pose, so the copy needs no bones.
            foreach (SkinnedMeshRenderer skinned in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (skinned == null || skinned.sharedMesh == null)
                    continue;
                GameObject copy = new GameObject(skinned.gameObject.name);
                copy.layer = dest.gameObject.layer;
                copy.transform.SetParent(dest, false);
                Rel rel = Relative(src.transform, skinned.transform);
                copy.transform.localPosition = rel.pos;
                copy.transform.localRotation = rel.rot;
                copy.transform.localScale = rel.scale;
                Mesh mesh = skinned.sharedMesh;
                try
                {
                    Mesh baked = new Mesh { name = skinned.sharedMesh.name + "_bake" };
                    skinned.BakeMesh(baked);
                    mesh = baked;
                }
                catch (Exception ex)
                {
                    // If baking throws, the copy keeps the unbaked shared mesh, drawn by a plain
                    // MeshRenderer.
                    MagiaLog.Site("Engineer946.BakeSkinned " + skinned.name, ex);
                }
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = skinned.sharedMaterials;
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
            }
        }

        /// <summary>
        /// Expresses t relative to root: position through InverseTransformPoint, rotation as the
        /// inverse root rotation times t's rotation, and scale as the ratio of lossy scales per
        /// axis. For example, a root scale of (2, 2, 2) and a child scale of (1, 1, 1) give 0.5 on
        /// each axis. A zero root axis keeps the child's value so there is no division by zero.
        /// </summary>
        private static Rel Relative(Transform root, Transform t)
        {
            Rel rel = default(Rel);
            if (root == null || t == null)
            {
                // With a missing transform the result is an identity placement: zero position, no
                // rotation, unit scale.
                rel.rot = Quaternion.identity;
                rel.scale = Vector3.one;
                return rel;
            }
            rel.pos = root.InverseTransformPoint(t.position);
            rel.rot = Quaternion.Inverse(root.rotation) * t.rotation;
            Vector3 rootScale = root.lossyScale;
            Vector3 scale = t.lossyScale;
            rel.scale = new Vector3(
                rootScale.x != 0f ? scale.x / rootScale.x : scale.x,
                rootScale.y != 0f ? scale.y / rootScale.y : scale.y,
                rootScale.z != 0f ? scale.z / rootScale.z : scale.z);
            return rel;
        }

        /// <summary>
        /// Creates a named container under parent with the given local pose and fills it through
        /// CopyMeshes. It then asks MagiaMeshRead951.MakeReadable to process it, logging any
        /// failure. The container is destroyed and null is returned when nothing renderable was
        /// copied.
        /// </summary>
        internal static GameObject AttachVisual(Transform parent, string childName, GameObject src, Vector3 pos, Quaternion rot, Vector3 scale, bool includeSkinned)
        {
            if (parent == null || src == null)
                return null;
            GameObject visual = new GameObject(childName);
            visual.layer = parent.gameObject.layer;
            visual.transform.SetParent(parent, false);
            visual.transform.localPosition = pos;
            visual.transform.localRotation = rot;
            visual.transform.localScale = scale;
            CopyMeshes(src, visual.transform, includeSkinned);
            try
            {
                MagiaMeshRead951.MakeReadable(visual, childName);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.Readable " + childName, ex);
            }
            if (visual.GetComponentInChildren<MeshRenderer>(true) == null && visual.GetComponentInChildren<MeshFilter>(true) == null)
            {
                // Object.Destroy takes effect later in the frame; callers only see the null
                // return.
                UnityEngine.Object.Destroy(visual);
                return null;
            }
            return visual;
        }

        /// <summary>
        /// Measures go in its own local space with MagiaFit951.Measure. A null object or a failed
        /// measurement gives a zero-size box at the origin.
        /// </summary>
        private static Bounds LocalBounds(GameObject go)
        {
            if (go == null)
                return new Bounds(Vector3.zero, Vector3.zero);
            if (!MagiaFit951.Measure(go.transform, go.transform, out Bounds bounds))
                return new Bounds(Vector3.zero, Vector3.zero);
            return bounds;
        }

        /// <summary>
        /// Moves go so its measured bounds are centred on X and Z and its lowest point lands at y.
        /// For example, a centre of (0.2, _, -0.1), min.y of -0.3 and y of 0.5 add (-0.2, 0.8, 0.1)
        /// to localPosition.
        /// </summary>
        private static void SitOnY(GameObject go, float y)
        {
            if (go == null)
                return;
            Bounds bounds = LocalBounds(go);
            go.transform.localPosition += new Vector3(-bounds.center.x, y - bounds.min.y, -bounds.center.z);
        }

        /// <summary>
        /// A case-insensitive substring test, so any name containing one of the listed fragments
        /// counts as wood, including "drewno".
        /// </summary>
        private static bool IsWoodName(string n)
        {
            if (string.IsNullOrEmpty(n))
                return false;
            n = n.ToLowerInvariant();
            return n.Contains("wood") || n.Contains("log") || n.Contains("stump") || n.Contains("bark")
                || n.Contains("plank") || n.Contains("stick") || n.Contains("timber") || n.Contains("drewno");
        }

        /// <summary>
        /// Disables each renderer whose own name, parent name or first shared material name looks
        /// like wood.
        /// </summary>
        private static void HideWoodParts(GameObject go)
        {
            if (go == null)
                return;
            int hidden = 0;
            int kept = 0;
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                    continue;
                bool wood = IsWoodName(renderer.name)
                    || (renderer.transform.parent != null && IsWoodName(renderer.transform.parent.name));
                if (!wood && renderer.sharedMaterial != null)
                    wood = IsWoodName(renderer.sharedMaterial.name);
                if (wood)
                {
                    renderer.enabled = false;
                    hidden++;
                }
                else
                {
                    kept++;
                }
            }
            // If no renderer would stay visible, every renderer under go is re-enabled, including
            // any that were off before this call. This keeps the object from vanishing completely.
            if (kept == 0)
            {
                foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer != null)
                        renderer.enabled = true;
                }
            }
        }

        /// <summary>
        /// Tests the renderer name and its parent name together, joined by a space. The exclusions
        /// are checked first, so "crossbow_stock" is not a bow part even though it contains "bow".
        /// </summary>
        private static bool IsBowPart(Renderer r)
        {
            if (r == null)
                return false;
            string n = r.name + " " + (r.transform.parent != null ? r.transform.parent.name : "");
            n = n.ToLowerInvariant();
            if (n.Contains("stock") || n.Contains("grip") || n.Contains("handle") || n.Contains("body"))
                return false;
            return n.Contains("bow") || n.Contains("limb") || n.Contains("string") || n.Contains("prod")
                || n.Contains("lath") || n.Contains("arm_l") || n.Contains("arm_r") || n.Contains("bowarm");
        }

        /// <summary>
        /// Works in two passes. First it disables renderers classed as bow parts, skipping particle
        /// renderers. Then it trims wide meshes down to their central part. Objects named with the
        /// MR946 prefix are left alone in both passes.
        /// </summary>
        internal static void HideBowParts(GameObject go)
        {
            if (go == null)
                return;
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer)
                    continue;
                string name = renderer.transform.name;
                if (name != null && name.StartsWith("MR946", StringComparison.Ordinal))
                    continue;
                if (IsBowPart(renderer))
                    renderer.enabled = false;
            }
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter == null || filter.sharedMesh == null)
                    continue;
                string name = filter.gameObject.name;
                if (name != null && name.StartsWith("MR946", StringComparison.Ordinal))
                    continue;
                Mesh mesh = filter.sharedMesh;
                Bounds bounds = mesh.bounds;
                // Only meshes wider than 0.22 half-extent on X, and wider than 0.85 times their Y
                // half-extent, are trimmed. For example, extents (0.5, 0.3) pass because 0.5 >
                // 0.255.
                if (bounds.extents.x > 0.22f && bounds.extents.x > bounds.extents.y * 0.85f)
                {
                    Mesh trimmed = TrimMeshByAbsX(mesh, StockMaxX);
                    // The trimmed mesh replaces the original only when it keeps more than 20
                    // vertices. Otherwise the full mesh stays.
                    if (trimmed != null && trimmed.vertexCount > 20)
                        filter.sharedMesh = trimmed;
                }
            }
        }

        /// <summary>
        /// Builds a new mesh from only the triangles whose centroid has |x| at or below maxAbsX.
        /// For example, a triangle with vertex x values 0.1, 0.2 and 0.6 has centroid 0.3 and is
        /// dropped when maxAbsX is 0.25. It returns null when MagiaMeshRead951.Skip reports the
        /// mesh should be skipped, on bad input, on fewer than 10 kept triangles, or on an
        /// exception.
        /// </summary>
        internal static Mesh TrimMeshByAbsX(Mesh src, float maxAbsX)
        {
            if (src == null)
                return null;
            if (MagiaMeshRead951.Skip(src, "TrimMeshByAbsX"))
                return null;
            try
            {
                Vector3[] verts = src.vertices;
                Vector3[] normals = src.normals;
                Vector2[] uvs = src.uv;
                int[] tris = src.triangles;
                if (verts == null || tris == null || tris.Length < 3)
                    return null;

                var remap = new Dictionary<int, int>(verts.Length);
                var newVerts = new List<Vector3>(verts.Length);
                var newNormals = new List<Vector3>(verts.Length);
                var newUvs = new List<Vector2>(verts.Length);

                // Maps an old vertex index to a new one. A vertex shared by several kept triangles
                // is added only once, and only referenced vertices are added, so unused vertices
                // are dropped.
                int Remap(int oldIndex)
                {
                    if (remap.TryGetValue(oldIndex, out int newIndex))
                        return newIndex;
                    newIndex = newVerts.Count;
                    remap[oldIndex] = newIndex;
                    newVerts.Add(verts[oldIndex]);
                    // Normals and UVs are added only where the source arrays cover the index. A
                    // short array leaves the new list shorter than the vertex list, and that
                    // mismatch is checked below.
                    if (normals != null && oldIndex < normals.Length)
                        newNormals.Add(normals[oldIndex]);
                    if (uvs != null && oldIndex < uvs.Length)
                        newUvs.Add(uvs[oldIndex]);
                    return newIndex;
                }

                var newTris = new List<int>(tris.Length);
                for (int t = 0; t < tris.Length; t += 3)
                {
                    int i0 = tris[t];
                    int i1 = tris[t + 1];
                    int i2 = tris[t + 2];
                    // Triangles with any index outside the vertex array are skipped instead of
                    // throwing.
                    if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= verts.Length || i1 >= verts.Length || i2 >= verts.Length)
                        continue;
                    float centerX = (verts[i0].x + verts[i1].x + verts[i2].x) / 3f;
                    if (Mathf.Abs(centerX) > maxAbsX)
                        continue;
                    newTris.Add(Remap(i0));
                    newTris.Add(Remap(i1));
                    newTris.Add(Remap(i2));
                }
                // 30 indices is the minimum, which means 10 triangles.
                if (newTris.Count < 30)
                    return null;

                Mesh result = new Mesh { name = src.name + "_stock" };
                result.SetVertices(newVerts);
                // Source normals and UVs are applied only when one exists for every kept vertex.
                // Otherwise UVs are left out and normals are recalculated after the triangles are
                // set.
                if (newNormals.Count == newVerts.Count)
                    result.SetNormals(newNormals);
                if (newUvs.Count == newVerts.Count)
                    result.SetUVs(0, newUvs);
                result.triangles = newTris.ToArray();
                if (newNormals.Count != newVerts.Count)
                    result.RecalculateNormals();
                result.RecalculateBounds();
                try
                {
                    // Tangent recalculation is guarded separately so that a failure there still
                    // returns the trimmed mesh.
                    result.RecalculateTangents();
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer946.TrimTangents", ex);
                }
                return result;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.TrimMesh", ex);
                return null;
            }
        }

        /// <summary>
        /// Rescales stroke point pairs (x, y, x, y, ...) so that the shared bounding box is centred
        /// on (0.5, 0.5) and its larger side spans 0.68. For example, x from 0.2 to 0.6 and y from
        /// 0.3 to 0.5 give size 0.4, k = 1.7 and centre (0.4, 0.4), so the point (0.2, 0.3) maps to
        /// (0.16, 0.33).
        /// </summary>
        private static float[][] CenterStrokes(float[][] strokes)
        {
            // The starting min of 1 and max of 0 assume coordinates in 0 to 1. Points outside that
            // range still widen the box.
            float minX = 1f;
            float minY = 1f;
            float maxX = 0f;
            float maxY = 0f;
            for (int s = 0; s < strokes.Length; s++)
            {
                float[] stroke = strokes[s];
                if (stroke == null)
                    continue;
                // Stepping by two pairs x with y. A trailing odd value is ignored here and stays 0
                // in the output array.
                for (int p = 0; p + 1 < stroke.Length; p += 2)
                {
                    if (stroke[p] < minX) minX = stroke[p];
                    if (stroke[p] > maxX) maxX = stroke[p];
                    if (stroke[p + 1] < minY) minY = stroke[p + 1];
                    if (stroke[p + 1] > maxY) maxY = stroke[p + 1];
                }
            }
            float width = maxX - minX;
            float height = maxY - minY;
            // Each side is clamped to at least 0.05 so that k stays finite. With no points at all
            // the width is -1, it is clamped to 0.05, and k becomes 13.6.
            if (width < 0.05f) width = 0.05f;
            if (height < 0.05f) height = 0.05f;
            float size = width > height ? width : height;
            float centerX = (minX + maxX) * 0.5f;
            float centerY = (minY + maxY) * 0.5f;
            float k = 0.68f / size;

            float[][] result = new float[strokes.Length][];
            for (int s = 0; s < strokes.Length; s++)
            {
                float[] stroke = strokes[s];
                // A null stroke stays null at the same index, so the output keeps the input's
                // stroke count and order.
                if (stroke == null)
                {
                    result[s] = null;
                    continue;
                }
                float[] outStroke = new float[stroke.Length];
                for (int p = 0; p + 1 < stroke.Length; p += 2)
                {
                    outStroke[p] = 0.5f + (stroke[p] - centerX) * k;
                    outStroke[p + 1] = 0.5f + (stroke[p + 1] - centerY) * k;
                }
                result[s] = outStroke;
            }
            return result;
        }

        /// <summary>
        /// The same as TrimMeshByAbsX, except it keeps triangles whose centroid Y lies within
        /// [ymin, ymax], bounds included. For example, vertex y values of 0.0, 0.3 and 0.9 give
        /// centroid 0.4, which is kept for the range 0.2 to 0.5. The result name gets the suffix
        /// "_trimY".
        /// </summary>
        internal static Mesh TrimMeshByY(Mesh src, float ymin, float ymax)
        {
            if (src == null)
                return null;
            if (MagiaMeshRead951.Skip(src, "TrimMeshByY"))
                return null;
            try
            {
                Vector3[] verts = src.vertices;
                Vector3[] normals = src.normals;
                Vector2[] uvs = src.uv;
                int[] tris = src.triangles;
                if (verts == null || tris == null || tris.Length < 3)
                    return null;

                var remap = new Dictionary<int, int>(verts.Length);
                var newVerts = new List<Vector3>(verts.Length);
                var newNormals = new List<Vector3>(verts.Length);
                var newUvs = new List<Vector2>(verts.Length);

                // Adds each source vertex once and only when a kept triangle uses it. Its normal
                // and UV are carried along when present.
                int Remap(int oldIndex)
                {
                    if (remap.TryGetValue(oldIndex, out int newIndex))
                        return newIndex;
                    newIndex = newVerts.Count;
                    remap[oldIndex] = newIndex;
                    newVerts.Add(verts[oldIndex]);
                    if (normals != null && oldIndex < normals.Length)
                        newNormals.Add(normals[oldIndex]);
                    if (uvs != null && oldIndex < uvs.Length)
                        newUvs.Add(uvs[oldIndex]);
                    return newIndex;
                }

                var newTris = new List<int>(tris.Length);
                for (int t = 0; t < tris.Length; t += 3)
                {
                    int i0 = tris[t];
                    int i1 = tris[t + 1];
                    int i2 = tris[t + 2];
                    if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= verts.Length || i1 >= verts.Length || i2 >= verts.Length)
                        continue;
                    float centerY = (verts[i0].y + verts[i1].y + verts[i2].y) / 3f;
                    if (centerY < ymin || centerY > ymax)
                        continue;
                    newTris.Add(Remap(i0));
                    newTris.Add(Remap(i1));
                    newTris.Add(Remap(i2));
                }
                // Fewer than 10 kept triangles returns null, so callers keep the source mesh.
                if (newTris.Count < 30)
                    return null;

                Mesh result = new Mesh { name = src.name + "_trimY" };
                result.SetVertices(newVerts);
                // Source normals and UVs are applied only when their counts match the vertex
                // count. Otherwise normals are recalculated after the triangles are set.
                if (newNormals.Count == newVerts.Count)
                    result.SetNormals(newNormals);
                if (newUvs.Count == newVerts.Count)
                    result.SetUVs(0, newUvs);
                result.triangles = newTris.ToArray();
                if (newNormals.Count != newVerts.Count)
                    result.RecalculateNormals();
                result.RecalculateBounds();
                try
                {
                    // Tangent failures are logged without discarding the trimmed mesh.
                    result.RecalculateTangents();
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("Engineer946.TrimYTangents", ex);
                }
                return result;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Engineer946.TrimMeshY", ex);
                return null;
            }
        }
    }
}

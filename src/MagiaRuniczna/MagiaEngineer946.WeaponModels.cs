/*
 * Dresses weapon item prefabs with generated meshes in place of their own visuals. Dress956 is the
 * entry point: it looks up the geometry model, the "attach" transform and a material, and for
 * MR_MlotJotunow it hands over to DressMlot958. That path rewrites the existing largest mesh under
 * attach and attach_back in place, rotated by a frame derived from that mesh's bounds and thicker
 * end. For every other prefab it strips the existing renderers, builds an MR956_Model child under
 * attach with part children and an Eng956WeaponFx, and then copies that child into attach_back.
 * Meshes are memoised by string key, and the s_mlotBack* fields carry a pose from Dress956 to
 * DressAttachBack956 within one call.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// 0.40.956: modele uzbrojenia (MR_*).
    /// </summary>
    internal static partial class MagiaEngineer946
    {
        /// <summary>
        /// Returns false when the object, geometry model, attach point or material is missing, and
        /// nothing is built in that case. Returns true without building anything when Headless956
        /// reports true.
        /// </summary>
        internal static bool Dress956(GameObject go, string prefab)
        {
            if (go == null) return false;
            if (Headless956()) return true;
            MagiaEngineer956Geom.WeaponModel w = Model956(prefab);
            Transform attach = Find956(go.transform, "attach");
            if (w == null || attach == null) return false;
            Material mat = Mat956(go);
            if (mat == null) return false;
            // The hammer takes its own path, which reuses the existing mesh filter instead of
            // adding a new child model.
            if (prefab == "MR_MlotJotunow")
                return DressMlot958(go, attach, mat, w, prefab);

            Vector3 lp;
            Quaternion lr;
            Vector3 ls;
            bool sledge = prefab == "MR_MlotJotunow";
            bool sediaGripOk = false;
            Vector3 sediaLp = Vector3.zero;
            Quaternion sediaLr = Quaternion.identity;
            // The three back-pose fields are static, so they are reset on each call and a previous
            // prefab's values cannot reach DressAttachBack956.
            s_mlotBackPose = false;
            s_mlotBackLp = Vector3.zero;
            s_mlotBackLr = Quaternion.identity;
            if (sledge)
            {
                sediaGripOk = TrySledgePose958(attach, out sediaLp, out sediaLr);
                Transform backA = DirectChild956(go.transform, "attach_back");
                if (backA != null)
                    s_mlotBackPose = TrySledgePose958(backA, out s_mlotBackLp, out s_mlotBackLr);
                try
                {
                    MagiaRunicznaPlugin.Log?.LogInfo(
                        "0.40.958: Młot chwyt SledgeIron attach=" +
                        (sediaGripOk
                            ? "OK " + sediaLp.ToString("F3") + " " + sediaLr.eulerAngles.ToString("F1")
                            : "brak") +
                        ", attach_back=" +
                        (s_mlotBackPose
                            ? "OK " + s_mlotBackLp.ToString("F3") + " " + s_mlotBackLr.eulerAngles.ToString("F1")
                            : "brak"));
                }
                catch (System.Exception ex) { MagiaLog.Site("Engineer956.MlotPoseLog", ex); }
            }
            // Shield models take their pose from the existing "default" child when one exists.
            // Otherwise they use the literal pose below with a 0.9 uniform scale.
            if (w.ShieldSpace)
            {
                // "default" ma wbudowaną pozę puklerza.
                Transform dflt = Find956(attach, "default");
                lp = dflt != null ? dflt.localPosition : new Vector3(0.024f, -0.03f, -0.472f);
                lr = dflt != null ? dflt.localRotation : new Quaternion(-0.721f, -0.063f, -0.198f, -0.661f);
                ls = dflt != null ? dflt.localScale : Vector3.one * 0.9f;
                // The local pose of "default" is only valid relative to attach when attach is its
                // direct parent. When "default" sits deeper, its world pose is converted into
                // attach space.
                if (dflt != null && dflt.parent != attach)
                {
                    lp = attach.InverseTransformPoint(dflt.position);
                    lr = Quaternion.Inverse(attach.rotation) * dflt.rotation;
                }
            }
            else
            {
                bool mace = prefab == "MR_Szronnica";
                // Weapons use either a measured grip pose or a literal per-prefab rotation. In
                // both cases the scale is forced to one.
                if (sledge && sediaGripOk)
                {
                    lp = sediaLp;
                    lr = sediaLr;
                }
                else
                {
                    lp = mace ? new Vector3(0f, 0f, 0f) : new Vector3(0f, 0f, 0f);
                    lr = mace
                        ? new Quaternion(0f, -0.5f, 0f, 0.8660254f)
                        : new Quaternion(0f, 0f, 0f, 1f);
                }
                ls = Vector3.one;
            }
            // Stripping runs before the new model is created, so the renderers added below are not
            // among those it destroys.
            StripVanilla956(go, w.ShieldSpace);

            // The model takes the attach layer so that it renders and culls like the visuals it
            // replaces. It is parented with worldPositionStays false, so lp, lr and ls are read in
            // attach space.
            GameObject model = new GameObject("MR956_Model");
            model.layer = attach.gameObject.layer;
            model.transform.SetParent(attach, false);
            model.transform.localPosition = lp;
            model.transform.localRotation = lr;
            model.transform.localScale = ls;
            // Mesh keys are "MR956_" plus the prefab name, with "_" and the part name added for
            // parts. Different prefabs and parts therefore never share a cache entry.
            model.AddComponent<MeshFilter>().sharedMesh = CachedMesh956("MR956_" + prefab, w.Body);
            MeshRenderer mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // The effect component gets its kind number from the prefab name. It also gets the
            // follow flag and the icon orientation vectors from the geometry model.
            Eng956WeaponFx fx = model.AddComponent<Eng956WeaponFx>();
            fx.Kind = KindOfPrefab956(prefab);
            fx.FollowRoot = w.FollowRoot;
            fx.IconFwd = V956(w.IconFwd);
            fx.IconUp = V956(w.IconUp);
            fx.IconAngle = w.IconAngle;
            // Each part becomes a child mesh at its pivot. A Kind 1 part supplies the spin axis
            // and a Kind 2 part supplies the recoil axis and distance. If several parts share a
            // kind, the last one wins.
            foreach (MagiaEngineer956Geom.Part p in w.Parts)
            {
                MeshChild956(model.transform, p.Name,
                    CachedMesh956("MR956_" + prefab + "_" + p.Name, p.Mesh), mat, V956(p.Pivot));
                if (p.Kind == 1) fx.SpinAxis = V956(p.Axis);
                if (p.Kind == 2) { fx.RecoilAxis = V956(p.Axis); fx.RecoilDist = p.RecoilDist; }
            }
            if (prefab == "MR_Gromnica")
            {
                // If adding the orb component throws, the error is logged and dressing still
                // succeeds.
                try { model.AddComponent<Eng957GromnicaOrb>(); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer956.GromOrb", ex); }
            }
            // Shields get no back copy. Weapons get the finished model, parts and effect component
            // included, duplicated under attach_back.
            if (!w.ShieldSpace)
                DressAttachBack956(go, model, prefab);
            return true;
        }

        /// <summary>
        /// Checks only the immediate children of t. The first match in child order is returned, and
        /// null is returned for a null t or when nothing matches.
        /// </summary>
        private static Transform DirectChild956(Transform t, string name)
        {
            if (t == null) return null;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                if (c != null && c.name == name) return c;
            }
            return null;
        }

        /// <summary>
        /// Places a copy of the built model under attach_back at a fixed per-prefab pose.
        /// </summary>
        private static void DressAttachBack956(GameObject go, GameObject model, string prefab)
        {
            if (go == null || model == null) return;
            if (prefab == "MR_MlotJotunow" && !s_mlotBackPose) return;
            Transform back = DirectChild956(go.transform, "attach_back");
            // When the prefab has no attach_back, an empty one is created at identity local pose
            // and left inactive.
            if (back == null)
            {
                GameObject backGo = new GameObject("attach_back") { layer = go.layer };
                backGo.transform.SetParent(go.transform, false);
                backGo.transform.localPosition = Vector3.zero;
                backGo.transform.localRotation = Quaternion.identity;
                backGo.transform.localScale = Vector3.one;
                backGo.SetActive(false);
                back = backGo.transform;
            }
            back.SetAsFirstSibling();
            // Repeated dressing stops here, so attach_back never holds more than one MR956_Model
            // copy.
            if (DirectChild956(back, "MR956_Model") != null) return;
            Vector3 lp;
            Quaternion lr;
            // The poses are fixed per prefab. The last branch covers any prefab not listed, which
            // makes MR_Zadlo fall through to it.
            if (prefab == "MR_Szronnica")
            {
                lp = new Vector3(0f, 0.02f, 0.05f);
                lr = new Quaternion(0f, 0f, 0f, 1f);
            }
            else if (prefab == "MR_Roj")
            {
                lp = new Vector3(0.06f, 0.02f, 0.42f);
                lr = new Quaternion(0f, 0.70710677f, 0f, 0.70710677f);
            }
            else if (prefab == "MR_Gromnica")
            {
                lp = new Vector3(0.08f, 0.06f, 0.28f);
                lr = new Quaternion(0f, -0.70710677f, 0f, 0.70710677f);
            }
            else if (prefab == "MR_MlotJotunow" && s_mlotBackPose)
            {
                lp = s_mlotBackLp;
                lr = s_mlotBackLr;
            }
            else
            {
                lp = new Vector3(0.04f, 0f, 0.06f);
                lr = new Quaternion(0f, -0.70710677f, 0f, 0.70710677f);
            }
            // Instantiate copies the whole model hierarchy, including its part children and
            // Eng956WeaponFx. Only the local pose is overwritten afterwards, and the scale is
            // forced to one.
            GameObject copy = GameObject.Instantiate(model, back);
            copy.name = "MR956_Model";
            copy.transform.localPosition = lp;
            copy.transform.localRotation = lr;
            copy.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Copies the geometry triple field by field into a Unity vector.
        /// </summary>
        private static Vector3 V956(MagiaEngineer956Geom.V3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        /// <summary>
        /// Returns a copy of src with every vertex, normal and tangent rotated by rot, so a mesh
        /// can be reoriented without a transform. The result is cached under key, and a cached mesh
        /// that Unity has destroyed compares null and is baked again.
        /// </summary>
        private static Mesh BakeAligned956(Mesh src, Quaternion rot, string key)
        {
            if (src == null) return null;
            Mesh cached;
            if (s_mesh956.TryGetValue(key, out cached) && cached != null) return cached;
            Mesh m = Object.Instantiate(src);
            m.name = key;
            Vector3[] v = m.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = rot * v[i];
            m.vertices = v;
            Vector3[] n = m.normals;
            // Normals and tangents are rotated only when their count matches the vertex count.
            // Otherwise the copied arrays are left untouched.
            if (n != null && n.Length == v.Length)
            {
                for (int i = 0; i < n.Length; i++) n[i] = rot * n[i];
                m.normals = n;
            }
            var t = m.tangents;
            if (t != null && t.Length == v.Length)
            {
                for (int i = 0; i < t.Length; i++)
                {
                    Vector3 td = rot * new Vector3(t[i].x, t[i].y, t[i].z);
                    // Only the tangent direction is rotated. The w component holds the bitangent
                    // sign and is kept.
                    t[i] = new Vector4(td.x, td.y, td.z, t[i].w);
                }
                m.tangents = t;
            }
            // Bounds are recomputed because the rotated vertices no longer fit the bounds copied
            // from src.
            m.RecalculateBounds();
            return s_mesh956[key] = m;
        }

        /// <summary>
        /// Picks the mesh filter to overwrite. A filter directly on "default" is taken whatever its
        /// mesh name, so a mesh already baked there is found again.
        /// </summary>
        private static MeshFilter FindVanillaSledgeFilter959(Transform root)
        {
            if (root == null) return null;
            Transform def = Find956(root, "default");
            if (def != null)
            {
                MeshFilter mf = def.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) return mf;
                // When "default" has no usable filter of its own, a descendant is accepted only if
                // its mesh name does not start with "MR956".
                mf = def.GetComponentInChildren<MeshFilter>(true);
                if (mf != null && mf.sharedMesh != null
                    && (mf.sharedMesh.name == null || !mf.sharedMesh.name.StartsWith("MR956", System.StringComparison.Ordinal)))
                    return mf;
            }
            MeshFilter best = null;
            int bestV = -1;
            // As a last resort the whole hierarchy is searched for the non-MR956 filter with the
            // highest vertex count. Inactive objects are included, and on equal counts the first
            // one found is kept.
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (mf.sharedMesh.name != null && mf.sharedMesh.name.StartsWith("MR956", System.StringComparison.Ordinal)) continue;
                if (mf.name != null && mf.name.StartsWith("MR956", System.StringComparison.Ordinal)) continue;
                int v = mf.sharedMesh.vertexCount;
                if (v > bestV) { bestV = v; best = mf; }
            }
            return best;
        }

        /// <summary>
        /// Marks a filter whose mesh was already produced by DressSledgeJoint959, which names its
        /// baked meshes with the "MR956_baked" prefix.
        /// </summary>
        private static bool IsBakedSledge959(MeshFilter mf)
        {
            return mf != null && mf.sharedMesh != null && mf.sharedMesh.name != null
                && mf.sharedMesh.name.StartsWith("MR956_baked", System.StringComparison.Ordinal);
        }

        /// <summary>0.40.959: zastępuje waniliową siatkę młota bez clona całego FBX.</summary>
        private static bool DressSledgeJoint959(Transform root, Mesh srcMesh, Material mat,
            MagiaEngineer956Geom.WeaponModel w, string prefab, string tag)
        {
            // Returns false and changes nothing when there is no source mesh, no material or no
            // filter to take over. A filter already holding a baked mesh returns true at once,
            // which makes repeated calls harmless.
            if (root == null || srcMesh == null || mat == null) return false;
            MeshFilter vMf = FindVanillaSledgeFilter959(root);
            if (vMf == null)
            {
                try
                {
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "0.40.959: Młot brak waniliowej siatki pod " + tag);
                }
                catch (System.Exception ex) { MagiaLog.Site("Engineer959.MlotNoVis", ex); }
                return false;
            }
            if (IsBakedSledge959(vMf)) return true;

            Quaternion align;
            Vector3 lp;
            // When no axis can be measured, the mesh is baked with its own orientation.
            bool alignOk = TrySledgeAlignIn958(vMf.transform, out align, out lp);
            if (!alignOk) align = Quaternion.identity;

            // The generated body is baked into the orientation of the existing mesh and assigned
            // in its place. The filter's transform and parent chain are left as they were.
            vMf.sharedMesh = BakeAligned956(srcMesh, align, "MR956_baked_" + prefab + "_" + tag);
            MeshRenderer vMr = vMf.GetComponent<MeshRenderer>();
            if (vMr == null) vMr = vMf.gameObject.AddComponent<MeshRenderer>();
            vMr.sharedMaterial = mat;
            vMr.enabled = true;
            vMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // 0.40.959: poza vMf gasimy pozostałe waniliowe renderery.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r == vMr) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (r.name != null && r.name.StartsWith("MR956", System.StringComparison.Ordinal)) continue;
                if (IsBakedSledge959(r.GetComponent<MeshFilter>())) continue;
                r.enabled = false;
            }

            // An MR956_Model left by the weapon path would draw a second hammer, so it is
            // destroyed.
            Transform staleModel = Find956(root, "MR956_Model");
            if (staleModel != null && staleModel != vMf.transform)
            {
                try { Object.DestroyImmediate(staleModel.gameObject); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer959.MlotStale", ex); }
            }

            // The effect component is added only once. When w is null it keeps only kind 6 and a
            // false follow flag.
            if (vMf.GetComponent<Eng956WeaponFx>() == null)
            {
                Eng956WeaponFx fx = vMf.gameObject.AddComponent<Eng956WeaponFx>();
                fx.Kind = 6;
                fx.FollowRoot = w != null && w.FollowRoot;
                if (w != null)
                {
                    fx.IconFwd = V956(w.IconFwd);
                    fx.IconUp = V956(w.IconUp);
                    fx.IconAngle = w.IconAngle;
                }
            }

            if (w != null)
            {
                foreach (MagiaEngineer956Geom.Part p in w.Parts)
                {
                    if (p == null) continue;
                    // Part meshes are baked with the same rotation as the body. Their pivots are
                    // rotated too, so the parts stay in place on the rotated body.
                    Mesh baked = BakeAligned956(CachedMesh956("MR956_" + prefab + "_" + p.Name, p.Mesh), align,
                        "MR956_baked_" + prefab + "_" + tag + "_" + p.Name);
                    MeshChild956(vMf.transform, p.Name, baked, mat, align * V956(p.Pivot));
                }
            }
            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "0.40.959: Młot siatka w " + tag + " na " + vMf.name +
                    " (parent " + (vMf.transform.parent != null ? vMf.transform.parent.name : "-") + "), local " +
                    vMf.transform.localPosition.ToString("F3") + " " +
                    vMf.transform.localRotation.eulerAngles.ToString("F1") +
                    ", align=" + (alignOk ? "OK " + align.eulerAngles.ToString("F1") : "tożsamość") +
                    ", bounds " + vMf.sharedMesh.bounds.size.ToString("F3") + " śr. " +
                    vMf.sharedMesh.bounds.center.ToString("F3"));
            }
            catch (System.Exception ex) { MagiaLog.Site("Engineer959.MlotDressLog", ex); }
            return true;
        }

        /// <summary>0.40.959: młot — siatka wypiekana w waniliowej siatce attach; attach_back klonowany z attach lub ubierany osobno.</summary>
        private static bool DressMlot958(GameObject go, Transform attach, Material mat,
            MagiaEngineer956Geom.WeaponModel w, string prefab)
        {
            // Dresses attach first, because a missing attach_back is cloned from the finished
            // attach.
            if (go == null || attach == null || mat == null || w == null) return false;
            Mesh body = CachedMesh956("MR956_" + prefab, w.Body);
            if (!DressSledgeJoint959(attach, body, mat, w, prefab, "attach"))
                return false;
            Transform back = DirectChild956(go.transform, "attach_back");
            // A clone taken at this point already carries the baked mesh, the disabled renderers,
            // the effect component and the parts. It gets the local pose of attach and is made the
            // first child.
            if (back == null)
            {
                GameObject cloneGo = GameObject.Instantiate(attach.gameObject, go.transform);
                cloneGo.name = "attach_back";
                cloneGo.transform.SetAsFirstSibling();
                cloneGo.transform.localPosition = attach.localPosition;
                cloneGo.transform.localRotation = attach.localRotation;
                cloneGo.transform.localScale = attach.localScale;
                back = cloneGo.transform;
                try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.959: Młot attach_back sklonowany z attach"); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer959.MlotBackLog", ex); }
            }
            else
            {
                back.SetAsFirstSibling();
                // An existing attach_back is dressed on its own. Its result is ignored, so a
                // failure there does not turn the overall result false.
                DressSledgeJoint959(back, body, mat, w, prefab, "attach_back");
            }
            return true;
        }

        /// <summary>
        /// 0.40.959: obrót trzonu największej waniliowej siatki względem vis (głowica wyznacza zwrot).
        /// </summary>
        private static bool TrySledgeAlignIn958(Transform vis, out Quaternion align, out Vector3 lp)
        {
            // Returns false when no usable mesh is found under vis or the haft direction
            // collapses. In every case lp is left at zero.
            align = Quaternion.identity;
            lp = Vector3.zero;
            if (vis == null) return false;
            MeshFilter best = null;
            int bestV = -1;
            // Only meshes that are not MR956-named and do not sit under an MR956_Model between
            // here and vis are candidates. The one with the most vertices is used.
            foreach (MeshFilter mf in vis.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (mf.name != null && mf.name.StartsWith("MR956", System.StringComparison.Ordinal)) continue;
                Transform t = mf.transform;
                bool inModel = false;
                while (t != null && t != vis)
                {
                    if (t.name == "MR956_Model") { inModel = true; break; }
                    t = t.parent;
                }
                if (inModel) continue;
                int v = mf.sharedMesh.vertexCount;
                if (v > bestV) { bestV = v; best = mf; }
            }
            if (best == null) return false;
            Vector3 ToVisDir(Vector3 dL)
            {
                Vector3 d = vis.InverseTransformDirection(best.transform.TransformDirection(dL)).normalized;
                return d;
            }
            Mesh m = best.sharedMesh;
            Bounds b = m.bounds;
            Vector3 ext = b.size;
            Vector3 haftL;
            // The longest bounds axis is taken as the haft. Ties favour x over y over z, and the
            // longer of the remaining two axes becomes up. Example: size (0.1, 1.2, 0.3) gives
            // haft = up and, since 0.1 < 0.3, up = forward.
            if (ext.x >= ext.y && ext.x >= ext.z) haftL = Vector3.right;
            else if (ext.y >= ext.z) haftL = Vector3.up;
            else haftL = Vector3.forward;
            Vector3 upL;
            if (haftL == Vector3.right) upL = ext.y >= ext.z ? Vector3.up : Vector3.forward;
            else if (haftL == Vector3.up) upL = ext.x >= ext.z ? Vector3.right : Vector3.forward;
            else upL = ext.x >= ext.y ? Vector3.right : Vector3.up;

            Vector3[] verts = m.vertices;
            if (verts != null && verts.Length > 0)
            {
                Vector3 center = b.center;
                float maxSgn = 0f, minSgn = 0f;
                int nMax = 0, nMin = 0;
                // Vertices are split by which side of the bounds centre they lie along the haft.
                // The mean squared distance from the haft line is compared, and the haft is
                // flipped to point toward the thicker side.
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 d = verts[i] - center;
                    float p = Vector3.Dot(d, haftL);
                    float perp = (d - haftL * p).sqrMagnitude;
                    if (p >= 0f) { maxSgn += perp; nMax++; }
                    else { minSgn += perp; nMin++; }
                }
                if (nMax > 0) maxSgn /= nMax;
                if (nMin > 0) minSgn /= nMin;
                if (minSgn > maxSgn) haftL = -haftL;
            }
            // Both axes are brought from the mesh's own space into vis space and normalised before
            // the frame is built.
            Vector3 a = ToVisDir(haftL);
            Vector3 upA = ToVisDir(upL);
            if (a.sqrMagnitude < 1e-8f) return false;
            align = AlignHaft958(a, upA);
            lp = Vector3.zero;
            return true;
        }

        /// <summary>0.40.958: poza chwytu z waniliowej siatki SledgeIron względem root.</summary>
        private static bool TrySledgePose958(Transform root, out Vector3 lp, out Quaternion lr)
        {
            // Finds the largest mesh under root and works out where and how a model should sit
            // along its haft, in root space. It returns false when no mesh is found or the haft is
            // shorter than 0.05.
            lp = Vector3.zero;
            lr = Quaternion.identity;
            if (root == null) return false;
            MeshFilter best = null;
            int bestV = -1;
            foreach (MeshFilter mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (mf.name != null && mf.name.StartsWith("MR956", System.StringComparison.Ordinal)) continue;
                Transform t = mf.transform;
                bool inModel = false;
                while (t != null && t != root)
                {
                    if (t.name == "MR956_Model") { inModel = true; break; }
                    t = t.parent;
                }
                if (inModel) continue;
                int v = mf.sharedMesh.vertexCount;
                if (v > bestV) { bestV = v; best = mf; }
            }
            if (best == null) return false;
            Vector3 ToADir(Vector3 lDir)
            {
                Vector3 d = root.InverseTransformDirection(best.transform.TransformDirection(lDir)).normalized;
                return d;
            }
            Vector3 ToAPt(Vector3 lPt)
            {
                return root.InverseTransformPoint(best.transform.TransformPoint(lPt));
            }
            Mesh m = best.sharedMesh;
            Bounds b = m.bounds;
            Vector3 ext = b.size;
            Vector3 haftL;
            if (ext.x >= ext.y && ext.x >= ext.z) haftL = Vector3.right;
            else if (ext.y >= ext.z) haftL = Vector3.up;
            else haftL = Vector3.forward;
            Vector3 upL;
            if (haftL == Vector3.right) upL = ext.y >= ext.z ? Vector3.up : Vector3.forward;
            else if (haftL == Vector3.up) upL = ext.x >= ext.z ? Vector3.right : Vector3.forward;
            else upL = ext.x >= ext.y ? Vector3.right : Vector3.up;

            Vector3[] verts = m.vertices;
            if (verts != null && verts.Length > 0)
            {
                Vector3 center = b.center;
                // grubszy koniec (głowica) wyznacza zwrot trzonu
                float maxSgn = 0f, minSgn = 0f;
                int nMax = 0, nMin = 0;
                for (int i = 0; i < verts.Length; i++)
                {
                    Vector3 d = verts[i] - center;
                    float p = Vector3.Dot(d, haftL);
                    float perp = (d - haftL * p).sqrMagnitude;
                    if (p >= 0f) { maxSgn += perp; nMax++; }
                    else { minSgn += perp; nMin++; }
                }
                if (nMax > 0) maxSgn /= nMax;
                if (nMin > 0) minSgn /= nMin;
                if (minSgn > maxSgn) haftL = -haftL;
            }
            // along is half the bounds length on the haft axis, so tip and butt are the two ends
            // of the box along that axis.
            float along = Vector3.Dot(b.extents, new Vector3(Mathf.Abs(haftL.x), Mathf.Abs(haftL.y), Mathf.Abs(haftL.z)));
            Vector3 wTip = b.center + haftL * along;
            Vector3 wButt = b.center - haftL * along;
            Vector3 tipA = ToAPt(wTip);
            Vector3 buttA = ToAPt(wButt);
            Vector3 d2 = tipA - buttA;
            if (d2.sqrMagnitude < 1e-8f) return false;
            d2.Normalize();
            float len = Vector3.Distance(buttA, tipA);
            if (len < 0.05f) return false;
            // tExtent is how far the root origin lies along the haft from the butt, and offs is
            // its distance from the haft line. Example: butt (−0.6,0,0), tip (0.6,0,0) gives len
            // 1.2 and tExtent 0.6 > 0.54, so lp = butt + clamp(0.12, 0.04, 0.18) along the haft =
            // (−0.48,0,0).
            float tExtent = Vector3.Dot(-buttA, d2);
            float offs = Vector3.Cross(-buttA, d2).magnitude;
            // When the root origin already sits near the butt end and close to the haft line, the
            // grip stays at the origin.
            if (tExtent >= -0.05f && tExtent <= len * 0.45f && offs < 0.12f)
                lp = Vector3.zero;
            else
                lp = buttA + d2 * Mathf.Clamp(len * 0.10f, 0.04f, 0.18f);
            lr = AlignHaft958(d2, ToADir(upL));
            return true;
        }

        /// <summary>
        /// Builds a rotation that lays the model's local +X along haftA, with local +Y as near upA
        /// as possible. Example: haftA forward and upA up give LookRotation identity, and the 270°
        /// turn about Y maps +X to forward.
        /// </summary>
        private static Quaternion AlignHaft958(Vector3 haftA, Vector3 upA)
        {
            if (haftA.sqrMagnitude < 1e-8f) return Quaternion.identity;
            haftA.Normalize();
            // upA is made perpendicular to the haft first. When it is parallel, world up is tried,
            // then forward, and finally a bare from-to rotation of +X is used.
            Vector3 up = upA - haftA * Vector3.Dot(upA, haftA);
            if (up.sqrMagnitude < 1e-6f)
                up = Vector3.up - haftA * Vector3.Dot(Vector3.up, haftA);
            if (up.sqrMagnitude < 1e-6f)
                up = Vector3.forward - haftA * Vector3.Dot(Vector3.forward, haftA);
            if (up.sqrMagnitude < 1e-6f)
                return Quaternion.FromToRotation(Vector3.right, haftA);
            up.Normalize();
            return Quaternion.LookRotation(haftA, up) * Quaternion.AngleAxis(270f, Vector3.up);
        }

        /// <summary>Kind Eng956WeaponFx: 0 nic, 1 Zadlo, 2 Szronnica, 3 TarczaThurisaz, 4 Roj, 5 Gromnica, 6 MlotJotunow.</summary>
        private static int KindOfPrefab956(string prefab)
        {
            if (prefab == "MR_Zadlo") return 1;
            if (prefab == "MR_Szronnica") return 2;
            if (prefab == "MR_TarczaThurisaz") return 3;
            if (prefab == "MR_Roj") return 4;
            if (prefab == "MR_Gromnica") return 5;
            if (prefab == "MR_MlotJotunow") return 6;
            return 0;
        }

        /// <summary>Usuwa waniliowe renderery i LODGroup; poza tarczą także Unloaded/Loaded.</summary>
        private static void StripVanilla956(GameObject go, bool shield)
        {
            // Everything is collected first and destroyed afterwards, so no hierarchy is changed
            // while it is being enumerated.
            List<Object> rm = new List<Object>();
            if (!shield)
            {
                // Weapons lose their "Unloaded" and "Loaded" objects entirely, while shields keep
                // them.
                foreach (string n in new string[] { "Unloaded", "Loaded" })
                {
                    Transform t = Find956(go.transform, n);
                    if (t != null) rm.Add(t.gameObject);
                }
            }
            foreach (LODGroup lg in go.GetComponentsInChildren<LODGroup>(true)) rm.Add(lg);
            // Every other renderer goes together with its MeshFilter, except particle, trail and
            // line renderers and MR956-named objects.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (r.name != null && r.name.StartsWith("MR956", System.StringComparison.Ordinal)) continue;
                if (rm.Contains(r.gameObject)) continue;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                rm.Add(r);
                if (mf != null) rm.Add(mf);
            }
            // Destruction runs in collection order, so Unloaded and Loaded go first. Renderers
            // beneath them then compare null and are skipped. The true argument lets
            // DestroyImmediate remove objects that belong to assets.
            foreach (Object o in rm)
            {
                try { if (o != null) Object.DestroyImmediate(o, true); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer956.Strip", ex); }
            }
        }
    }
}

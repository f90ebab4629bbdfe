/*
 * Renders a 128-pixel sprite of a prefab's model in either a pylon or a table variant. Render
 * clones the model to a fixed point far from the origin, lets Strip hide colliders, lights and
 * marker objects, and measures the clone with Encapsulate. It then frames a perspective camera on
 * the bounding box, using Corners and the direction and distance helpers in MagiaNorn943Rules, and
 * reads the result into a new Texture2D. Fog and ambient settings are overridden for the shot. The
 * finally block restores them and destroys the camera, light, clone and render texture.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal static class MagiaNornIcon943
    {
        /// <summary>
        /// Returns null for a null prefab, for a near-zero-size bounding box, or after any
        /// exception, which is logged. The pylon flag picks the framing constants, the sprite name
        /// and whether ring meshes and threads are handled.
        /// </summary>
        internal static Sprite Render(GameObject prefab, bool pylon)
        {
            if (prefab == null)
            {
                return null;
            }
            Camera cam = null;
            Light sun = null;
            GameObject host = null;
            RenderTexture rt = null;
            // The global render settings are captured before the try so the finally block can
            // restore them even if the render fails early.
            AmbientMode prevMode = RenderSettings.ambientMode;
            Color prevAmb = RenderSettings.ambientLight;
            bool prevFog = RenderSettings.fog;
            try
            {
                Transform src = prefab.transform.Find("Model");
                // The prefab's child named Model is cloned when it exists; otherwise the whole
                // prefab is cloned.
                host = Object.Instantiate(src != null ? src.gameObject : prefab);
                host.name = pylon ? "MR_IkonaPylonNorn943" : "MR_IkonaStolNorn943";
                host.transform.rotation = Quaternion.identity;
                // The camera is placed relative to the clone's bounds, so framing does not depend
                // on this exact point.
                host.transform.position = new Vector3(8000f, 8000f, 8000f);
                // Stripping must come before Encapsulate, which skips disabled renderers, so the
                // hidden ring meshes also drop out of the bounds.
                Strip(host, pylon);
                if (!pylon)
                {
                    try
                    {
                        // Threads are added to the table clone only; if that fails the error is
                        // logged and the icon is rendered without them.
                        MagiaNornThreads943.Ensure(host.transform, true);
                    }
                    catch (System.Exception ex)
                    {
                        MagiaLog.Site("Norn943.IkonaNici", ex);
                    }
                }
                // For the table, renderers lying wholly below 0.62 above the clone's pivot are
                // dropped and those crossing that height are clipped, so only the upper part is
                // framed. NaN turns the cut off for the pylon.
                Bounds bb = Encapsulate(host, pylon ? float.NaN : 0.62f);
                Vector3 lsz = bb.size;
                if (lsz.sqrMagnitude < 1e-6f)
                {
                    return null;
                }
                Vector3 c = bb.center;
                float camX = pylon ? 30f : 38f;
                float viewReach = pylon ? 0.85f : 0.93f;
                float dir;
                float hz, vt;
                MagiaNorn943Rules.IconDir(camX, 150f, out hz, out vt, out dir);
                // Because the camera ends up at center plus viewDir times distance, viewDir points
                // from the model toward the camera and back points toward the model.
                Vector3 viewDir = new Vector3(hz, vt, dir);
                Vector3 back = -viewDir;
                // A right axis and an up axis are built perpendicular to the view. If the view ran
                // straight along world up the cross product would vanish, so world right is used
                // instead.
                Vector3 side = Vector3.Cross(Vector3.up, back);
                if (side.sqrMagnitude < 1e-8f)
                {
                    side = Vector3.right;
                }
                side.Normalize();
                Vector3 up = Vector3.Cross(back, side).normalized;
                float reach = 0f;
                float lift = 0f;
                // Reach and lift are the largest half-widths of the box on screen horizontally and
                // vertically. For example, with extents (1, 0.5, 1) and side along world x, reach
                // is 1.
                foreach (Vector3 corner in Corners(bb))
                {
                    Vector3 rel = corner - c;
                    reach = Mathf.Max(reach, Mathf.Abs(Vector3.Dot(rel, side)));
                    lift = Mathf.Max(lift, Mathf.Abs(Vector3.Dot(rel, up)));
                }
                const float Fov = 18f;
                // The camera is placed along viewDir at the distance IconDistance derives from
                // those half-widths, the 18-degree field of view and the reach fraction.
                float dist = MagiaNorn943Rules.IconDistance(reach, lift, Fov, viewReach);
                Vector3 camAt = c + viewDir * dist;

                GameObject camGo = new GameObject("MR_IkonaKamera943");
                cam = camGo.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.orthographic = false;
                cam.fieldOfView = Fov;
                // The clip planes bracket the box with margin. With dist 10 and extents magnitude
                // 1, near is 8 and far is 14, and near never drops below 0.05.
                cam.nearClipPlane = Mathf.Max(0.05f, dist - bb.extents.magnitude * 2f);
                cam.farClipPlane = dist + bb.extents.magnitude * 3f + 1f;
                cam.transform.position = camAt;
                cam.transform.LookAt(c, Vector3.up);
                // The camera is disabled so it draws only on the explicit Render call below, not
                // in the normal frame loop.
                cam.enabled = false;

                GameObject sunGo = new GameObject("MR_IkonaSwiatlo943");
                sun = sunGo.AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.color = new Color(1f, 0.97f, 0.92f);
                sun.intensity = 0.95f;
                sun.shadows = LightShadows.None;
                // The light direction is the view direction tilted upward and toward one side.
                // LookRotation(-kier) aims the light from that side onto the model.
                Vector3 kier = (viewDir + Vector3.up * 0.45f - side * 0.35f).normalized;
                sun.transform.rotation = Quaternion.LookRotation(-kier);
                sun.enabled = true;
                // Turning off fog and using a flat ambient makes the icon independent of the
                // current scene's lighting; the finally block undoes this.
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.30f, 0.29f, 0.28f);

                const int Size = 128;
                // The temporary 128x128 target has a 16-bit depth buffer and is released in the
                // finally block.
                rt = RenderTexture.GetTemporary(Size, Size, 16, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                // ReadPixels copies from RenderTexture.active, so the target is made active for
                // the read and the previous one is put back afterwards.
                RenderTexture prevRt = RenderTexture.active;
                RenderTexture.active = rt;
                // Clearing to transparent black leaves every pixel the model does not cover at
                // alpha zero.
                GL.Clear(true, true, new Color(0f, 0f, 0f, 0f));
                cam.Render();

                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                tex.Apply();

                RenderTexture.active = prevRt;
                cam.targetTexture = null;
                // The sprite covers the whole texture, with a centered pivot and 100 pixels per
                // unit.
                Sprite sp = Sprite.Create(tex, new Rect(0f, 0f, Size, Size),
                    new Vector2(0.5f, 0.5f), 100f);
                sp.name = pylon ? "MR_IkonaPylonNorn943" : "MR_IkonaStolNorn943";
                return sp;
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Norn943.Ikona", ex);
                return null;
            }
            finally
            {
                // Restoring the settings has its own try so a failure there still lets the object
                // cleanup below run.
                try
                {
                    RenderSettings.ambientMode = prevMode;
                    RenderSettings.ambientLight = prevAmb;
                    RenderSettings.fog = prevFog;
                }
                catch (System.Exception ex)
                {
                    MagiaLog.Site("Norn943.IkonaAmb", ex);
                }
                if (rt != null)
                {
                    RenderTexture.ReleaseTemporary(rt);
                }
                if (cam != null)
                {
                    // DestroyImmediate removes the temporary objects within this call instead of
                    // at the end of the frame.
                    Object.DestroyImmediate(cam.gameObject);
                }
                if (sun != null)
                {
                    Object.DestroyImmediate(sun.gameObject);
                }
                if (host != null)
                {
                    Object.DestroyImmediate(host);
                }
            }
        }

        /// <summary>
        /// Collider and Light components are collected including inactive children. The two named
        /// marker objects are deactivated. For the table only, MeshRenderers on objects named in
        /// MagiaNornModel.RingNames are disabled.
        /// </summary>
        private static void Strip(GameObject go, bool pylon)
        {
            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = false;
            }
            foreach (Light lt in go.GetComponentsInChildren<Light>(true))
            {
                lt.enabled = false;
            }
            foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
            {
                if (tr == null)
                {
                    continue;
                }
                string n = tr.name;
                if (n == "MR_Zderzacz45" || n == "MR_StolNornZnacznik")
                {
                    tr.gameObject.SetActive(false);
                }
                if (pylon)
                {
                    // The pylon skips the ring-name check but still gets the marker deactivation
                    // above.
                    continue;
                }
                for (int i = 0; i < MagiaNornModel.RingNames.Length; i++)
                {
                    if (n == MagiaNornModel.RingNames[i])
                    {
                        MeshRenderer mr = tr.GetComponent<MeshRenderer>();
                        if (mr != null)
                        {
                            mr.enabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Combines the world-space bounds of enabled mesh, line and skinned renderers on active
        /// objects. If none qualify, it returns a 0.1-unit cube at the pivot, so callers always get
        /// a box.
        /// </summary>
        private static Bounds Encapsulate(GameObject go, float yMin)
        {
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(false);
            bool any = false;
            // The starting value is replaced by the first qualifying renderer's bounds, so the
            // pivot is not forced into the box.
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            foreach (Renderer r in rs)
            {
                if (r == null || !r.enabled)
                {
                    continue;
                }
                if (!(r is MeshRenderer || r is LineRenderer ||
                      r is SkinnedMeshRenderer))
                {
                    continue;
                }
                Bounds bw = r.bounds;
                if (!float.IsNaN(yMin) && bw.max.y < go.transform.position.y + yMin)
                {
                    continue;
                }
                // A renderer crossing the cut is clipped to the part above it. With the pivot at y
                // 8000, a cut of 0.62 and bounds from 8000.2 to 8001.0, the clipped box has center
                // y 8000.81 and half-height 0.19.
                if (!float.IsNaN(yMin) && bw.min.y < go.transform.position.y + yMin)
                {
                    Vector3 center = bw.center;
                    Vector3 ext = bw.extents;
                    float lo = go.transform.position.y + yMin;
                    float hi = bw.max.y;
                    if (hi <= lo)
                    {
                        continue;
                    }
                    center.y = (lo + hi) * 0.5f;
                    ext.y = (hi - lo) * 0.5f;
                    bw = new Bounds(center, ext * 2f);
                }
                if (!any)
                {
                    b = bw;
                    any = true;
                }
                else
                {
                    b.Encapsulate(bw);
                }
            }
            if (!any)
            {
                return new Bounds(go.transform.position, Vector3.one * 0.1f);
            }
            return b;
        }

        /// <summary>
        /// The eight corners, one for each sign combination of the extents.
        /// </summary>
        private static Vector3[] Corners(Bounds b)
        {
            Vector3 e = b.extents;
            Vector3 c = b.center;
            return new[]
            {
                c + new Vector3(-e.x, -e.y, -e.z),
                c + new Vector3(-e.x, -e.y, e.z),
                c + new Vector3(-e.x, e.y, -e.z),
                c + new Vector3(-e.x, e.y, e.z),
                c + new Vector3(e.x, -e.y, -e.z),
                c + new Vector3(e.x, -e.y, e.z),
                c + new Vector3(e.x, e.y, -e.z),
                c + new Vector3(e.x, e.y, e.z),
            };
        }
    }
}

/*
 * Renders preview images of selected prefabs, saves each as a 256x256 PNG under the BepInEx root,
 * and logs its mean colour and luminance. Arm adds this behaviour to a persistent object only when
 * Allow passes. Update then waits out a short delay and for ZNetScene to exist. After that it
 * renders, exactly once, a fixed name list plus every ObjectDB item whose name contains
 * Krysztal944. Separately, each frame watches the local player's placement ghost and captures the
 * first stair_corner ghost it sees. Allow is checked in Update and again in every Shoot, and it
 * feeds config, dedicated-server, null-graphics and batch-mode probes into
 * MagiaPodglad4120Rules.MayRender.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    public class MagiaPodglad4118 : MonoBehaviour
    {
        /// <summary>
        /// Seconds of frame time left before the batch render. The value keeps falling below zero
        /// while ZNetScene is missing, so the batch fires on the first frame the scene exists.
        /// </summary>
        private float _at = 2.5f;
        /// <summary>
        /// Set once the batch has been attempted or rendering was refused, and never reset, so
        /// ShootAll runs at most once per component.
        /// </summary>
        private bool _done;
        /// <summary>
        /// Set after the first stair_corner ghost is captured, so later ghosts are neither logged
        /// nor rendered.
        /// </summary>
        private bool _ghost;
        private void Update()
        {
            // A refused frame cancels the pending batch for good, but the ghost watch is skipped
            // only for that frame.
            if (!Allow()) { _done = true; return; }
            // Runs before the _done check so that ghost capture keeps working after the batch has
            // finished.
            WatchGhost();
            if (_done) return;
            _at -= Time.deltaTime;
            if (_at > 0f) return;
            if (ZNetScene.instance == null) return;
            // Set before ShootAll so that an exception inside it is logged once and not retried on
            // the next frame.
            _done = true;
            try { ShootAll(); } catch (Exception e) { MagiaLog.Site("Podglad4118", e); }
        }

        /// <summary>
        /// Reads the player's m_placementGhost through reflection on every frame until a matching
        /// ghost appears. A missing player, missing field or non-GameObject value simply means no
        /// capture this frame.
        /// </summary>
        private void WatchGhost()
        {
            if (_ghost) return;
            GameObject gh = null;
            string gn;
            try
            {
                var pl = Player.m_localPlayer;
                if (pl == null) return;
                var fi = typeof(Player).GetField("m_placementGhost",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                gh = fi != null ? fi.GetValue(pl) as GameObject : null;
            }
            catch (Exception e) { MagiaLog.Site("Podglad4118.Duch", e); return; }
            if (gh == null) return;
            gn = gh.name ?? "";
            if (gn.IndexOf("stair_corner", StringComparison.Ordinal) < 0) return; // tylko schody
            _ghost = true;     // 0.42.125: duch to jeden zapis
            var sb = new StringBuilder("Schody 4118: duch ").Append(gn);
            // Includes inactive child renderers, which are the same set Shoot later frames and
            // enables.
            foreach (var r in gh.GetComponentsInChildren<Renderer>(true))
                if (r != null) sb.Append(" | ").Append(MagiaZrodlo4118.Describe(r));
            try { MagiaRunicznaPlugin.Log?.LogInfo(sb.ToString()); } catch (Exception e) { MagiaLog.Site("Podglad4118.DuchLog", e); }
            // Safe keeps the underscore, so the ghost image is written as schody_duch.png.
            Shoot(gh, "schody_duch");
        }

        /// <summary>
        /// A lookup that returns null still reaches Shoot, which logs a missing-prefab warning
        /// under that name instead of stopping the batch.
        /// </summary>
        private void ShootAll()
        {
            string[] ryby = new string[]
            {
                "MagiaRuniczna_Grafit_blackmarble_stair_corner",
                "MagiaRuniczna_Grafit_blackmarble_stair_corner_left",
                "MagiaRuniczna_Grafit_iron_grate",
                "MagiaRuniczna_Budowle972_KamiennaBrama",
                "MagiaRuniczna_Budowle972_KapliczkaOgnia",
                "MagiaRuniczna_Budowle972_KapliczkaWody",
                "MagiaRuniczna_Budowle972_KapliczkaPowietrza",
                "MagiaRuniczna_Budowle972_KapliczkaZiemi"
            };
            for (int i = 0; i < ryby.Length; i++)
                Shoot(MagiaZrodlo4118.Prefab(new string[] { ryby[i] }), ryby[i]);

            string[] eitrowe = new string[] { "MR_WloczniaPrzyzwana", "MR_MackaBicz", "MR_PrzekletyDzwon" };
            for (int i = 0; i < eitrowe.Length; i++)
                Shoot(MagiaZrodlo4118.Prefab(new string[] { eitrowe[i] }), eitrowe[i]);

            if (ObjectDB.instance != null)
            {
                List<GameObject> items = ObjectDB.instance.m_items;
                if (items != null)
                    for (int i = 0; i < items.Count; i++)
                    {
                        GameObject it = items[i];
                        if (it == null || it.name == null) continue;
                        // Ordinal substring match, so letter case must agree exactly. Each
                        // matching item's own name also becomes its file name.
                        if (it.name.IndexOf("Krysztal944", StringComparison.Ordinal) >= 0)
                            Shoot(it, it.name);
                    }
            }
        }

        /// <summary>
        /// Instantiates a copy of src with its scripts off, frames all its renderers with a
        /// temporary camera and light, and renders once into a render texture. It then reads the
        /// pixels back and writes the PNG. The finally block restores the ZNetView flag and frees
        /// the copy and the render texture even when a step throws.
        /// </summary>
        private static void Shoot(GameObject src, string name)
        {
            if (!Allow()) return;   // 0.42.123: gracz ma zrzut ze swojej gry, nie z kopii serwera
            if (src == null)
            {
                try { MagiaRunicznaPlugin.Log?.LogWarning("Podglad 4118: " + name + " brak prefabu"); } catch (Exception e) { MagiaLog.Site("Podglad4118.Brak", e); }
                return;
            }
            GameObject temp = null;
            Camera cam = null;
            RenderTexture rt = null;
            // The previous value is kept so the finally block restores it, rather than forcing it
            // to false.
            bool zniewalaj = ZNetView.m_forceDisableInit;
            try
            {
                // Set before Instantiate so that the copy's ZNetView skips its network
                // initialisation.
                ZNetView.m_forceDisableInit = true;
                temp = UnityEngine.Object.Instantiate(src);
                temp.SetActive(true);
                // Turns off every script on the copy, including those on inactive children, so no
                // game logic runs on it around the render.
                foreach (var mb in temp.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mb != null && mb.GetType() != typeof(Transform)) mb.enabled = false;
                // A 0.2 m box at the root, used only when the copy has no renderers. Otherwise the
                // first renderer's bounds replace it and the rest are merged in.
                Bounds b = new Bounds(temp.transform.position, Vector3.one * 0.2f);
                bool any = false;
                foreach (var r in temp.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    r.enabled = true;
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }

                var camGo = new GameObject("MR4118_ujecie");
                // Places the camera behind the object along its negative forward axis. The
                // distance is the bounds diagonal, but at least 1.2 m, and the camera is lifted by
                // 15% of the half-height. Example: bounds size (2, 2, 1) gives a diagonal of 3, so
                // the camera sits 3 m back and 0.15 m up.
                camGo.transform.position = b.center + new Vector3(0f, b.extents.y * 0.15f, 0f)
                    - temp.transform.forward * Mathf.Max(1.2f, b.size.magnitude);
                camGo.transform.LookAt(b.center);
                cam = camGo.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.45f, 0.47f, 0.50f, 1f);
                cam.fieldOfView = 28f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 50f;
                // Disabled so that it draws only through the explicit Render call, not every
                // frame.
                cam.enabled = false;
                var light = camGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.1f;
                light.color = Color.white;
                rt = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                // Ambient light is swapped just for this Render and put back right after, so scene
                // lighting is left as it was.
                Color oldAmbient = RenderSettings.ambientLight;
                RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.55f);
                cam.Render();
                RenderSettings.ambientLight = oldAmbient;

                // ReadPixels copies from RenderTexture.active, so rt is made active for the read
                // and the prior target is restored.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(256, 256, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
                tex.Apply(false, false);
                RenderTexture.active = prev;
                Color32[] px = tex.GetPixels32();
                long sr = 0, sg = 0, sb = 0;
                // Channel sums use long. At 65536 pixels of at most 255 each, they stay far inside
                // the range.
                for (int i = 0; i < px.Length; i++) { sr += px[i].r; sg += px[i].g; sb += px[i].b; }
                float d = Mathf.Max(1, px.Length);
                // Gives the mean of each channel in 0..1. Example: a flat grey of 128 per channel
                // gives 128/255 ≈ 0.50.
                float r2 = sr / d / 255f, g2 = sg / d / 255f, b2 = sb / d / 255f;
                // Rec. 709 luminance weights applied to the mean colour.
                float lum = r2 * 0.2126f + g2 * 0.7152f + b2 * 0.0722f;

                string folder = Path.Combine(Paths.BepInExRootPath, "MagiaPodglad4118");
                Directory.CreateDirectory(folder);
                // Safe turns the name into a file name, and a file of the same name from an
                // earlier run is overwritten.
                string file = Path.Combine(folder, Safe(name) + ".png");
                File.WriteAllBytes(file, tex.EncodeToPNG());
                UnityEngine.Object.Destroy(tex);
                UnityEngine.Object.Destroy(camGo);
                MagiaRunicznaPlugin.Log?.LogInfo("Podglad 4118: " + name + " srednia="
                    + r2.ToString("0.00") + "," + g2.ToString("0.00") + "," + b2.ToString("0.00")
                    + " jasnosc=" + lum.ToString("0.00") + " plik=" + file);
            }
            catch (Exception e) { MagiaLog.Site("Podglad4118.Kadr " + name, e); }
            finally
            {
                // Restored in finally so that a failed frame cannot leave ZNetView init disabled
                // for later spawns.
                ZNetView.m_forceDisableInit = zniewalaj;
                if (rt != null) rt.Release();
                if (temp != null) UnityEngine.Object.Destroy(temp);
            }
        }

        /// <summary>
        /// Keeps letters, digits, '_' and '-', and replaces every other char with '_', so "a b.c"
        /// becomes "a_b_c". Unicode letters count as letters and are kept.
        /// </summary>
        private static string Safe(string name)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                sb.Append(Char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each probe sits in its own try, so a failing probe is logged and keeps its default:
        /// enabled, not dedicated, graphics present, not batch. A config entry that is not bound
        /// yet therefore counts as on.
        /// </summary>
        internal static bool Allow()
        {
            bool on = true, dedicated = false, noGfx = false, batch = false;
            try { if (MagiaEngineer411.PodgladCfg != null) on = MagiaEngineer411.PodgladCfg.Value; }
            catch (Exception e) { MagiaLog.Site("Podglad4118.Klucz", e); }
            try { dedicated = ZNet.instance != null && ZNet.instance.IsDedicated(); }
            catch (Exception e) { MagiaLog.Site("Podglad4118.Serwer", e); }
            try { noGfx = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch (Exception e) { MagiaLog.Site("Podglad4118.Grafika", e); }
            try { batch = Application.isBatchMode; }
            catch (Exception e) { MagiaLog.Site("Podglad4118.Wsad", e); }
            return MagiaPodglad4120Rules.MayRender(on, dedicated, noGfx, batch);
        }

        /// <summary>
        /// When Allow fails, it logs the skip and creates nothing, so no preview component exists
        /// on servers or headless runs.
        /// </summary>
        internal static void Arm()
        {
            if (!Allow())
            {
                try { MagiaRunicznaPlugin.Log?.LogInfo("Podglad 4120: pominiety, serwer albo brak grafiki"); }
                catch (Exception e) { MagiaLog.Site("Podglad4118.Pomin", e); }
                return;
            }
            var go = new GameObject("MR4118_Podglad");
            // Kept across scene loads so that the delayed batch and the ghost watch survive level
            // changes.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<MagiaPodglad4118>();
        }
    }

    /// <summary>
    /// Decision logic and self-checks for the preview guard, using only plain values and strings.
    /// </summary>
    internal static class MagiaPodglad4120Rules
    {
        /// <summary>
        /// True only when the config is on and none of these holds: dedicated server, null graphics
        /// device, batch mode.
        /// </summary>
        internal static bool MayRender(bool configOn, bool dedicated, bool graphicsNull, bool batchMode)
        {
            if (!configOn) return false;
            if (dedicated || graphicsNull || batchMode) return false;
            return true;
        }

        /// <summary>
        /// A check on source text. podgladSrc must contain "Allow()" at least three times plus all
        /// three probe names, and weaponSrc must contain PodgladObrazkiV1 and the exact guard line.
        /// Null or empty input fails.
        /// </summary>
        internal static bool GuardPresent(string podgladSrc, string weaponSrc)
        {
            if (string.IsNullOrEmpty(podgladSrc) || string.IsNullOrEmpty(weaponSrc)) return false;
            int n = 0, at = 0;
            while ((at = podgladSrc.IndexOf("Allow()", at, StringComparison.Ordinal)) >= 0)
            {
                n++;
                // Moves past the seven characters of "Allow()", so occurrences are counted without
                // overlap.
                at += 7;
            }
            return n >= 3 && podgladSrc.Contains("IsDedicated()")
                && podgladSrc.Contains("graphicsDeviceType") && podgladSrc.Contains("isBatchMode")
                && weaponSrc.Contains("PodgladObrazkiV1")
                && weaponSrc.Contains("if (!MagiaPodglad4118.Allow()) return null;");
        }

        /// <summary>
        /// Runs MayRender over five cases, and each wrong answer adds its label to why. If no label
        /// was added, why holds the success sentence instead and the method returns true.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            var pos = new List<string>();
            if (!MayRender(true, false, false, false)) pos.Add("gracz");
            if (MayRender(true, true, false, false)) pos.Add("serwer");
            if (MayRender(true, false, true, false)) pos.Add("brak grafiki");
            if (MayRender(true, false, false, true)) pos.Add("wsad");
            if (MayRender(false, false, false, false)) pos.Add("wylaczone");
            why = pos.Count == 0 ? "podgląd tylko u gracza z grafiką i włączonym kluczem"
                                 : string.Join("; ", pos.ToArray());
            return pos.Count == 0;
        }
    }
}

/*
 * Replaces the hammer build-menu icons of this mod's pieces with sprites rendered from their real
 * meshes through Jotunn's RenderManager, and can write diagnostic renders and text reports to
 * disk. Register hooks OnRegistered to PieceManager.OnPiecesRegistered; that handler chooses
 * pieces through OurPieces and WantsRender and hands them to the RenderQueue coroutine, which
 * spreads rendering over frames and reports timings through Finish. Dump is reached three ways:
 * the mr_podglad console command, a flag file that Finish finds after the icon pass, or the same
 * flag file seen by MenuWatch in the main menu, which may then quit the game. The static flags
 * s_hook, s_done and s_dimLogged make registration, the icon pass and one log line happen at most
 * once per process.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    // ikony młotka robione z prawdziwych brył (RenderManager). Wyłączenie: konfig 15 - Dekoracje runiczne \ IkonyZBrylyV1.
    internal static class MagiaIkony951
    {
        /// <summary>
        /// Null until Bind succeeds; OnRegistered treats null as enabled, so icons are still
        /// rendered if Bind never ran or threw.
        /// </summary>
        private static ConfigEntry<bool> s_on;
        /// <summary>
        /// Set on the first Register call so the event subscription and console command are added
        /// only once.
        /// </summary>
        private static bool s_hook;
        /// <summary>
        /// Set by the first OnRegistered call so that later piece-registration events do not start
        /// another render pass.
        /// </summary>
        private static bool s_done;
        /// <summary>
        /// Limits the DimView log line to the first crystal rendered in the process.
        /// </summary>
        private static bool s_dimLogged;

        /// <summary>
        /// Creates the boolean switch with default true; a null cfg or an exception leaves s_on
        /// null, which still counts as enabled.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null) return;
            try
            {
                s_on = cfg.Bind("15 - Dekoracje runiczne", "IkonyZBrylyV1", true,
                    "0.40.951: ikony młotka naszych części z prawdziwej bryły (przezroczyste tło, jeden kąt i światło). V1.");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Bind", ex); }
        }

        /// <summary>
        /// The event subscription sits outside any try, so it happens on the first call. The
        /// command and the menu watcher are guarded separately, so one failing does not stop the
        /// other.
        /// </summary>
        internal static void Register()
        {
            if (s_hook) return;
            s_hook = true;
            Jotunn.Managers.PieceManager.OnPiecesRegistered += OnRegistered;
            try
            {
                Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new PodgladCmd());
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Cmd", ex); }
            // pomiar w menu głównym – wyłącznie z flagą
            try
            {
                // The menu watcher needs the plugin MonoBehaviour to host the coroutine and a real
                // graphics device to render; without either it is never started.
                if (MagiaRunicznaPlugin.Instance != null && !NoGfx())
                    MagiaRunicznaPlugin.Instance.StartCoroutine(MenuWatch());
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.MenuWatch", ex); }
        }

        /// <summary>
        /// True when Unity reports the Null graphics device, and also when the query throws, so any
        /// doubt disables rendering.
        /// </summary>
        private static bool NoGfx()
        {
            try { return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null; }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951#L42", ex); return true; }
        }

        /// <summary>
        /// Supplies RenderRequest.TargetPlugin; on failure it returns null and requests go out with
        /// no target plugin.
        /// </summary>
        private static BepInPlugin Meta()
        {
            try { return MetadataHelper.GetMetadata(MagiaRunicznaPlugin.Instance); }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Meta", ex); return null; }
        }

        // nasze części z listy budowania młotka
        internal static List<Piece> OurPieces(bool includeHidden)
        {
            // Ownership is decided first by the Jotunn CustomPiece source-mod GUID through
            // MagiaMlotek4209Rules.IsOwn, then by the name check LooksOurs. includeHidden keeps
            // pieces whose m_enabled is false: Dump passes true, the icon pass passes false.
            List<Piece> our = new List<Piece>();
            try
            {
                GameObject hammer = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab("Hammer")
                    : null;
                PieceTable table = hammer != null
                    ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces
                    : null;
                // If ObjectDB, the hammer prefab or its piece table is missing, pieces are taken
                // from loaded objects instead.
                if (table == null) return MenuPieces();
                foreach (GameObject go in table.m_pieces)
                {
                    if (go == null) continue;
                    Piece piece = go.GetComponent<Piece>();
                    if (piece == null) continue;
                    if (!includeHidden && !piece.m_enabled) continue;
                    string n = go.name;
                    CustomPiece custom = null;
                    // A failed lookup is logged for that piece and leaves custom null, so the name
                    // check still decides.
                    try { custom = PieceManager.Instance.GetPiece(n); }
                    catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Get", ex); }
                    bool ours = custom != null
                        && custom.SourceMod != null
                        && MagiaMlotek4209Rules.IsOwn(custom.SourceMod.GUID, MagiaMlotek4209.OwnGuids());
                    if (!ours) ours = MagiaOdblokowania951Rules.LooksOurs(n, piece.m_name);
                    if (ours) our.Add(piece);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Our", ex); }
            // An empty result also falls back to MenuPieces, whether nothing matched or an
            // exception stopped the loop before the first match.
            if (our.Count == 0) return MenuPieces();
            return our;
        }

        // w menu głównym młotek nie istnieje – części z aktualnie załadowanych obiektów
        private static List<Piece> MenuPieces()
        {
            // FindObjectsOfTypeAll also returns inactive prefabs and assets. Only the name check
            // LooksOurs is used here, because no CustomPiece lookup is made.
            List<Piece> result = new List<Piece>();
            HashSet<string> seen = new HashSet<string>();
            try
            {
                Piece[] all = Resources.FindObjectsOfTypeAll<Piece>();
                for (int i = 0; i < all.Length; i++)
                {
                    Piece p = all[i];
                    if (p == null || p.gameObject == null) continue;
                    string n = p.gameObject.name;
                    // Scene instances carry the "(Clone)" suffix; skipping them leaves only
                    // prefabs.
                    if (n.EndsWith("(Clone)", StringComparison.Ordinal)) continue;
                    // LooksOurs runs first, so seen holds only matching names; seen.Add returns
                    // false for a repeated name, so only the first Piece with each GameObject name
                    // is kept.
                    if (MagiaOdblokowania951Rules.LooksOurs(n, p.m_name) && seen.Add(n)) result.Add(p);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Menu", ex); }
            // Logged on every call, including each fallback from OurPieces.
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.954 podgląd: w pamięci " + result.Count + " naszych części");
            return result;
        }

        // 0.40.954: bez flagi pomiar nie rusza; z flagą podgląd czeka w menu głównym, a z "quit" we fladze
        // zamyka grę po zapisaniu
        private static IEnumerator MenuWatch()
        {
            // Real time is used, so the time scale has no effect. The loop waits until
            // FejdStartup.instance exists and at least 5 s have passed since the coroutine began.
            float t0 = Time.realtimeSinceStartup;
            while (FejdStartup.instance == null || Time.realtimeSinceStartup - t0 < 5f)
            {
                // If the main menu has not appeared after 600 s, the watcher ends without doing
                // anything.
                if (Time.realtimeSinceStartup - t0 > 600f) yield break;
                yield return null;
            }
            // Waits a further 120 frames after the menu appears before checking the flag.
            for (int i = 0; i < 120; i++) yield return null;
            string flag = null;
            string req = "";
            try
            {
                flag = Path.Combine(Paths.ConfigPath, MagiaIkony951Rules.FlagFile);
                // With no flag file the coroutine ends here, and nothing is measured or rendered.
                if (!File.Exists(flag)) yield break;
                req = File.ReadAllText(flag);
                // The file is deleted right after reading, so it triggers one dump; Finish, which
                // checks the same path, will not dump again for it.
                File.Delete(flag);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.MenuFlag", ex); yield break; }
            Dump("menu");
            // A case-insensitive "quit" anywhere in the file closes the game after the dump. For
            // example, content "Quit" matches, and an empty file only dumps. The quit waits ten
            // frames after the log line.
            if ((req ?? "").IndexOf("quit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.954 podgląd: koniec – zamykam grę (flaga quit)");
                for (int i = 0; i < 10; i++) yield return null;
                Application.Quit();
            }
        }

        private static void OnRegistered()
        {
            // s_done is set before the graphics check, so a process without graphics also never
            // retries; in that case Finish is not called and the flag file is left alone.
            if (s_done) return;
            s_done = true;
            if (NoGfx()) return;
            List<Piece> queue = new List<Piece>();
            int skip = 0;
            // With the switch off the queue stays empty, but Finish still runs with zero counts
            // and still handles the flag file.
            if (s_on == null || s_on.Value)
                foreach (Piece p in OurPieces(false))
                {
                    // skip counts pieces rejected by WantsRender: empty names, Grafit/Fiolet
                    // structures and the runic pillar.
                    if (!MagiaIkony951Rules.WantsRender(p.gameObject.name)) { skip++; continue; }
                    queue.Add(p);
                }
            // With no plugin instance even a non-empty queue goes straight to Finish with ok 0,
            // and those pieces keep their existing icons.
            if (MagiaRunicznaPlugin.Instance != null && queue.Count > 0)
                MagiaRunicznaPlugin.Instance.StartCoroutine(RenderQueue(queue, skip));
            else
                Finish(0, skip, 0, 0d, 0, 0d, 0d);
        }

        private static IEnumerator RenderQueue(List<Piece> queue, int skip)
        {
            // Each piece is rendered at IconRotation in a Size×Size image; a sprite that comes
            // back replaces Piece.m_icon. MagiaPerf953Rules.YieldAfter decides from elapsed frame
            // time and the number done since the last yield when to give the frame back. The loop
            // also tracks the frame count, the longest frame and the total in-loop work.
            BepInPlugin meta = Meta();
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch frame = new Stopwatch();
            int ok = 0;
            int fail = 0;
            int frames = 0;
            int done = 0;
            double maxFrame = 0d;
            double work = 0d;
            // frames starts at 1 because the work before the first yield is itself a frame.
            frame.Start();
            frames = 1;
            foreach (Piece piece in queue)
            {
                // A destroyed piece counts as a failure but skips the done count and the timing
                // check.
                if (piece == null || piece.gameObject == null) { fail++; continue; }
                try
                {
                    // UseCache lets RenderManager reuse a stored render; Finish later infers cache
                    // hits from the average time per icon.
                    RenderManager.RenderRequest rr = new RenderManager.RenderRequest(piece.gameObject)
                    {
                        Rotation = MagiaIkony951Rules.IconRotation(),
                        Width = MagiaIkony951Rules.Size,
                        Height = MagiaIkony951Rules.Size,
                        UseCache = true,
                        TargetPlugin = meta,
                        ParticleSimulationTime = 0f
                    };
                    Sprite sprite = RenderManager.Instance.Render(rr);
                    if (sprite != null)
                    {
                        // The name prefix marks sprites made by this pass, followed by the prefab
                        // name.
                        sprite.name = "MR951_ikona_" + piece.gameObject.name;
                        piece.m_icon = sprite;
                        ok++;
                    }
                    else fail++;
                }
                catch (Exception ex)
                {
                    fail++;
                    MagiaLog.Site("MagiaIkony951.Render " + piece.gameObject.name, ex);
                }
                done++;
                // el is the time since the last yield and includes this piece's render.
                double el = frame.Elapsed.TotalMilliseconds;
                // On a yield the frame's time is folded into work and maxFrame, then the per-frame
                // count and stopwatch restart for the next frame.
                if (MagiaPerf953Rules.YieldAfter(el, done))
                {
                    if (el > maxFrame) maxFrame = el;
                    work += el;
                    yield return null;
                    frames++;
                    done = 0;
                    frame.Reset();
                    frame.Start();
                }
            }
            // The last partial frame is added after the loop, so work holds render time only,
            // while the total stopwatch also includes the gaps between frames.
            double last = frame.Elapsed.TotalMilliseconds;
            if (last > maxFrame) maxFrame = last;
            work += last;
            Finish(ok, skip, fail, total.Elapsed.TotalMilliseconds, frames, maxFrame, work);
        }

        private static void Finish(int ok, int skip, int fail, double wallMs, int frames, double maxFrame,
            double workMs = 0)
        {
            // Skipped pieces are excluded from the average. For example, 300 ms of work over 100
            // rendered gives 3.0 ms per icon, which is below 4, so the log calls it a cache hit;
            // 600 ms gives 6.0 and is logged as a first render. With nothing rendered, each is 0
            // and the label is "brak".
            int rendered = ok + fail;
            double each = rendered > 0 ? workMs / rendered : 0;
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.951 ikony z bryły: " + ok + ", pominięte " + skip +
                ", nieudane " + fail + ", " + (int)wallMs + " ms");
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.953 ikony: praca " + (int)workMs + " ms w " + frames +
                " klatkach, najdłuższa klatka " + maxFrame.ToString("0.0") + " ms, średnio " +
                each.ToString("0.0") + " ms/ikonę (" +
                (rendered == 0 ? "brak" : (each < 4 ? "z pamięci podręcznej – kolejny start" : "render – pierwszy start tej wersji")) + ")");
            try
            {
                // A flag file present when the icon pass ends is deleted and triggers Dump with
                // reason "flaga".
                string flag = Path.Combine(Paths.ConfigPath, MagiaIkony951Rules.FlagFile);
                if (File.Exists(flag))
                {
                    File.Delete(flag);
                    Dump("flaga");
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Flag", ex); }
        }

        // pomiary, hierarchia, materiały i rendery z trzech kątów – do pliku (komenda / flaga)
        internal static string Dump(string why)
        {
            // Writes into DumpDir under the BepInEx root: bounds per piece,
            // renderer/material/shader rows, the transform tree, current icons, three-angle
            // renders, a dark crystal view, two item prefabs and the MagiaWyglad955 report. It
            // returns a summary for the log and the console. Without graphics it writes nothing.
            if (NoGfx()) return "brak grafiki";
            string dir = Path.Combine(Paths.BepInExRootPath, MagiaIkony951Rules.DumpDir);
            // If the folder cannot be created, nothing is written and a short status string is
            // returned.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Dir", ex); return "brak katalogu"; }
            StringBuilder meas = new StringBuilder();
            StringBuilder mats = new StringBuilder();
            meas.AppendLine("prefab\tnazwa\tszer_x\twys_y\tgleb_z\tmin_y\tmax_y\tsrodek_x\tsrodek_z (m, z siatek)");
            StringBuilder tree = new StringBuilder();
            int shots = 0;
            // includeHidden is true, so disabled pieces are dumped too.
            foreach (Piece piece in OurPieces(true))
            {
                GameObject go = piece.gameObject;
                string n = go.name;
                try
                {
                    Bounds b;
                    // Measure gets the prefab transform as both target and root; a row is written
                    // only when it returns true.
                    if (MagiaFit951.Measure(go.transform, go.transform, out b))
                    {
                        meas.AppendLine(n + "\t" + piece.m_name + "\t" +
                            b.size.x.ToString("0.00") + "\t" + b.size.y.ToString("0.00") + "\t" +
                            b.size.z.ToString("0.00") + "\t" + b.min.y.ToString("0.000") + "\t" +
                            b.max.y.ToString("0.000") + "\t" + b.center.x.ToString("0.00") + "\t" +
                            b.center.z.ToString("0.00"));
                    }
                    // budowle pomijane w hierarchii
                    if (!MagiaIkony951Rules.IsBudowle(n)) Hier(tree, go.transform, go.transform, 0);
                    // Inactive children are included, but disabled renderers are skipped just
                    // below.
                    Renderer[] rends = go.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < rends.Length; i++)
                    {
                        Renderer r = rends[i];
                        if (r == null || !r.enabled) continue;
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        // "[nieczytelna]" marks meshes that are not CPU-readable; "-" marks
                        // renderers without a MeshFilter.
                        string mesh = mf != null && mf.sharedMesh != null
                            ? mf.sharedMesh.name + (mf.sharedMesh.isReadable ? "" : "[nieczytelna]")
                            : "-";
                        Material[] mm = r.sharedMaterials;
                        // One row per material slot; an empty slot is written as "null" with
                        // shader "?".
                        for (int k = 0; k < mm.Length; k++)
                            mats.AppendLine(n + "\t" + r.name + "\t" + mesh + "\t" +
                                (mm[k] != null ? mm[k].name : "null") + "\t" +
                                (mm[k] != null && mm[k].shader != null ? mm[k].shader.name : "?"));
                    }
                    // Saves the current icon, which is the mesh render if RenderQueue replaced it
                    // and the previous icon otherwise. It is not destroyed because the piece still
                    // uses it.
                    if (piece.m_icon != null) SaveSprite(piece.m_icon, Path.Combine(dir, "ikona_" + n + ".png"));
                    // Grafit/Fiolet structures get measurements, materials and their icon, but no
                    // hierarchy, no angle renders and no shots count.
                    if (MagiaIkony951Rules.IsBudowle(n)) continue;
                    for (int v = 0; v < MagiaIkony951Rules.Views.Length; v++)
                    {
                        // With the cache off, each dump render is fresh, and particles are
                        // simulated for one second before capture.
                        RenderManager.RenderRequest rr = new RenderManager.RenderRequest(go)
                        {
                            Rotation = MagiaIkony951Rules.ViewRotation(v),
                            Width = MagiaIkony951Rules.DumpSize,
                            Height = MagiaIkony951Rules.DumpSize,
                            UseCache = false,
                            ParticleSimulationTime = 1f
                        };
                        Sprite sp = RenderManager.Instance.Render(rr);
                        if (sp != null)
                        {
                            SaveSprite(sp, Path.Combine(dir, n + "_" + MagiaIkony951Rules.Views[v] + ".png"));
                            Texture2D tex = sp.texture;
                            // These sprites and textures are only needed for the PNG, so both are
                            // destroyed right after saving to free them.
                            UnityEngine.Object.Destroy(sp);
                            if (tex != null) UnityEngine.Object.Destroy(tex);
                        }
                    }
                    // kryształy: dodatkowe ciemne ujęcie
                    if (n.IndexOf("Krysztal944", StringComparison.Ordinal) >= 0)
                        DimView(go, Path.Combine(dir, n + "_ciemno.png"));
                    // Counts pieces that passed the structure check and got through without an
                    // exception.
                    shots++;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Dump " + n, ex); }
            }
            // przedmioty ekwipunku: ikona i rendery z trzech kątów
            string[] items = new string[] { "MagiaRuniczna_Esencja", "MagiaRuniczna_OdlamekEsencji" };
            // The two inventory items are fetched from PrefabManager; a missing prefab is noted in
            // materialy.txt as "BRAK PREFABU".
            for (int e = 0; e < items.Length; e++)
            {
                try
                {
                    GameObject go = PrefabManager.Instance.GetPrefab(items[e]);
                    if (go == null) { mats.AppendLine(items[e] + "\tBRAK PREFABU"); continue; }
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    // Takes the first entry of m_icons, or null if any link in the chain is
                    // missing or the array is empty.
                    Sprite icon = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0
                        ? drop.m_itemData.m_shared.m_icons[0] : null;
                    if (icon != null) SaveSprite(icon, Path.Combine(dir, "przedmiot_ikona_" + items[e] + ".png"));
                    for (int v = 0; v < MagiaIkony951Rules.Views.Length; v++)
                    {
                        RenderManager.RenderRequest rr = new RenderManager.RenderRequest(go)
                        {
                            Rotation = MagiaIkony951Rules.ViewRotation(v),
                            Width = MagiaIkony951Rules.DumpSize,
                            Height = MagiaIkony951Rules.DumpSize,
                            UseCache = false,
                            ParticleSimulationTime = 1f
                        };
                        Sprite sp = RenderManager.Instance.Render(rr);
                        if (sp != null)
                        {
                            SaveSprite(sp, Path.Combine(dir, "przedmiot_" + items[e] + "_" + MagiaIkony951Rules.Views[v] + ".png"));
                            Texture2D tex = sp.texture;
                            UnityEngine.Object.Destroy(sp);
                            if (tex != null) UnityEngine.Object.Destroy(tex);
                        }
                    }
                    shots++;
                }
                catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Dump " + items[e], ex); }
            }
            // raport osadzenia
            try { File.WriteAllText(Path.Combine(dir, "osadzenie.txt"), string.Join("\n", MagiaWyglad955.Report.ToArray())); }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Osadzenie", ex); }
            // The three files share one try, so a failure writing one skips the files after it.
            try
            {
                File.WriteAllText(Path.Combine(dir, "rozmiary.txt"), meas.ToString());
                File.WriteAllText(Path.Combine(dir, "materialy.txt"), mats.ToString());
                File.WriteAllText(Path.Combine(dir, "hierarchia.txt"), tree.ToString());
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.DumpTxt", ex); }
            // The same string is printed to the console by the mr_podglad command.
            string info = "0.40.951 podgląd (" + why + "): " + shots + " części → " + dir;
            MagiaRunicznaPlugin.Log?.LogInfo(info);
            return info;
        }

        // ujęcie przyciemnione: światło renderu i otoczenie sceny mnożone przez DimLight tylko na czas renderingu,
        // potem przywracane
        private static void DimView(GameObject go, string path)
        {
            // Saves the render light's intensity and six RenderSettings values, scales each by
            // DimLight for one render at view 0, then restores them all in finally, even when the
            // render throws. For example, an intensity of 1.2 becomes 0.216. The light is read by
            // reflection from RenderManager's non-public instance field "Light"; if it is not
            // found, only the ambient and reflection settings are dimmed.
            UnityEngine.Light light = null;
            float keep = 1f;
            Color keepAmbient = RenderSettings.ambientLight;
            float keepIntensity = RenderSettings.ambientIntensity;
            Color keepSky = RenderSettings.ambientSkyColor;
            Color keepEquator = RenderSettings.ambientEquatorColor;
            Color keepGround = RenderSettings.ambientGroundColor;
            float keepReflection = RenderSettings.reflectionIntensity;
            try
            {
                FieldInfo fi = typeof(RenderManager).GetField("Light", BindingFlags.Instance | BindingFlags.NonPublic);
                light = fi != null ? fi.GetValue(RenderManager.Instance) as UnityEngine.Light : null;
                // keep stays 1 when no light is found, and finally restores the light only when it
                // exists.
                if (light != null) { keep = light.intensity; light.intensity = keep * MagiaIkony951Rules.DimLight; }
                RenderSettings.ambientLight = keepAmbient * MagiaIkony951Rules.DimLight;
                RenderSettings.ambientSkyColor = keepSky * MagiaIkony951Rules.DimLight;
                RenderSettings.ambientEquatorColor = keepEquator * MagiaIkony951Rules.DimLight;
                RenderSettings.ambientGroundColor = keepGround * MagiaIkony951Rules.DimLight;
                RenderSettings.ambientIntensity = keepIntensity * MagiaIkony951Rules.DimLight;
                RenderSettings.reflectionIntensity = keepReflection * MagiaIkony951Rules.DimLight;
                RenderManager.RenderRequest rr = new RenderManager.RenderRequest(go)
                {
                    Rotation = MagiaIkony951Rules.ViewRotation(0),
                    Width = MagiaIkony951Rules.DumpSize,
                    Height = MagiaIkony951Rules.DumpSize,
                    UseCache = false,
                    ParticleSimulationTime = 1f
                };
                Sprite sp = RenderManager.Instance.Render(rr);
                if (sp != null)
                {
                    SaveSprite(sp, path);
                    Texture2D tex = sp.texture;
                    UnityEngine.Object.Destroy(sp);
                    if (tex != null) UnityEngine.Object.Destroy(tex);
                }
                // Logs the before/after light intensity and the ambient factor once per process.
                if (!s_dimLogged)
                {
                    s_dimLogged = true;
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.954 podgląd: ciemne ujęcie kryształów – światło renderu " +
                        (light != null ? keep.ToString("0.00") + "→" + light.intensity.ToString("0.00") : "nieznalezione") +
                        ", otoczenie ×" + MagiaIkony951Rules.DimLight.ToString());
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.DimView", ex); }
            finally
            {
                if (light != null) light.intensity = keep;
                RenderSettings.ambientLight = keepAmbient;
                RenderSettings.ambientSkyColor = keepSky;
                RenderSettings.ambientEquatorColor = keepEquator;
                RenderSettings.ambientGroundColor = keepGround;
                RenderSettings.ambientIntensity = keepIntensity;
                RenderSettings.reflectionIntensity = keepReflection;
            }
        }

        /// <summary>
        /// Depth-first, with two spaces of indent per level, and it stops below depth 12. Each line
        /// holds the name, "[nieaktywny]" when the object itself is inactive, the local position to
        /// 3 decimals, the scale, mesh details with a y range from Measure against root for enabled
        /// renderers, and other component types in braces. An exception while collecting this
        /// becomes " ?ExceptionName" instead of dropping the line.
        /// </summary>
        private static void Hier(StringBuilder sb, Transform t, Transform root, int depth)
        {
            if (t == null || depth > 12) return;
            string pad = new string(' ', depth * 2);
            string info = "";
            try
            {
                MeshFilter mf = t.GetComponent<MeshFilter>();
                Renderer rn = t.GetComponent<Renderer>();
                if (mf != null && mf.sharedMesh != null && rn != null)
                {
                    Bounds b;
                    bool okb = MagiaFit951.Measure(t, root, out b);
                    info = " mesh=" + mf.sharedMesh.name + (rn.enabled ? "" : "[wył]") +
                        (okb && rn.enabled ? " y=" + b.min.y.ToString("0.000") + ".." + b.max.y.ToString("0.000") : "");
                }
                else if (rn != null) info = " " + rn.GetType().Name + (rn.enabled ? "" : "[wył]");
                Component[] comps = t.GetComponents<Component>();
                List<string> cs = new List<string>();
                foreach (Component c in comps)
                {
                    if (c == null || c is Transform || c is MeshFilter || c is Renderer) continue;
                    cs.Add(c.GetType().Name);
                }
                if (cs.Count > 0) info += " {" + string.Join(",", cs.ToArray()) + "}";
            }
            catch (Exception ex) { info = " ?" + ex.GetType().Name; }
            Vector3 p = t.localPosition;
            Vector3 s = t.localScale;
            // Uniform scale prints one value, for example (1,1,1) as "s=1", while (2,1,1) prints
            // "s=2,1,1".
            sb.AppendLine(pad + t.name + (t.gameObject.activeSelf ? "" : "[nieaktywny]") +
                " p=(" + p.x.ToString("0.000") + "," + p.y.ToString("0.000") + "," + p.z.ToString("0.000") + ")" +
                " s=" + s.x.ToString("0.###") + (Mathf.Approximately(s.x, s.y) && Mathf.Approximately(s.y, s.z)
                    ? "" : "," + s.y.ToString("0.###") + "," + s.z.ToString("0.###")) + info);
            for (int i = 0; i < t.childCount; i++) Hier(sb, t.GetChild(i), root, depth + 1);
        }

        /// <summary>
        /// Writes the sprite's region as a PNG. A texture that is not CPU-readable is copied on the
        /// GPU into a temporary RenderTexture, then read back with ReadPixels into a new readable
        /// Texture2D; the previously active RenderTexture is restored afterwards. The source
        /// texture itself is never destroyed here.
        /// </summary>
        private static void SaveSprite(Sprite sp, string path)
        {
            try
            {
                Texture2D tex = sp.texture;
                if (tex == null) return;
                bool readable = tex.isReadable;
                Texture2D rd = tex;
                if (!readable)
                {
                    RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                    RenderTexture prev = RenderTexture.active;
                    Graphics.Blit(tex, rt);
                    RenderTexture.active = rt;
                    rd = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                    rd.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                    rd.Apply();
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                }
                Rect r = sp.textureRect;
                Texture2D crop = rd;
                // When the sprite uses only part of the texture, that rect is cut out. For
                // example, a 128×128 rect in a 512×512 texture is copied into its own 128×128
                // image; fractional rect values are truncated by the int casts.
                if ((int)r.width != rd.width || (int)r.height != rd.height)
                {
                    crop = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
                    crop.SetPixels(rd.GetPixels((int)r.x, (int)r.y, (int)r.width, (int)r.height));
                    crop.Apply();
                }
                File.WriteAllBytes(path, crop.EncodeToPNG());
                // Only textures created in this method are destroyed.
                if (crop != rd) UnityEngine.Object.Destroy(crop);
                if (rd != tex) UnityEngine.Object.Destroy(rd);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Save", ex); }
        }

        /// <summary>
        /// Console command mr_podglad: it ignores its arguments, runs Dump with reason "komenda"
        /// and prints the summary to the in-game console.
        /// </summary>
        private sealed class PodgladCmd : ConsoleCommand
        {
            public override string Name { get { return "mr_podglad"; } }
            public override string Help { get { return "Rune World 0.40.951: zapisz rendery naszych części z gry do BepInEx/MagiaPodglad951 (weryfikacja wyglądu)"; } }
            public override void Run(string[] args)
            {
                string info = MagiaIkony951.Dump("komenda");
                try { Console.instance?.Print(info); }
                catch (Exception ex) { MagiaLog.Site("MagiaIkony951.Print", ex); }
            }
        }
    }

    // Reguły ikon i podglądu.
    internal static class MagiaIkony951Rules
    {
        /// <summary>
        /// Icon edge in pixels for build-menu icons; DumpSize is the edge of the diagnostic
        /// renders.
        /// </summary>
        internal const int Size = 128;
        internal const int DumpSize = 512;
        /// <summary>
        /// FlagFile is looked up in the BepInEx config folder; DumpDir is created under the BepInEx
        /// root.
        /// </summary>
        internal const string FlagFile = "MagiaPodglad951.flag";
        internal const string DumpDir = "MagiaPodglad951";
        /// <summary>
        /// One factor for the render light, the four ambient colours, ambient intensity and
        /// reflection intensity in DimView.
        /// </summary>
        internal const float DimLight = 0.18f;
        /// <summary>
        /// File-name suffixes indexed in parallel with ViewRotation; the length of this array sets
        /// how many angle renders each piece and item gets.
        /// </summary>
        internal static readonly string[] Views = new[] { "34", "przod", "zdolu" };

        // budowle (Grafit / Fiolet) nie dostają ikon z bryły
        internal static bool IsBudowle(string prefab)
        {
            // Ordinal, case-sensitive prefix check; null returns false.
            return prefab != null && (
                prefab.StartsWith("MagiaRuniczna_Grafit_", StringComparison.Ordinal) ||
                prefab.StartsWith("MagiaRuniczna_Fiolet_", StringComparison.Ordinal));
        }

        // bez ikon z bryły: puste nazwy, budowle i słup runiczny
        internal static bool WantsRender(string prefab)
        {
            // Only non-empty names that are not structures and not the runic pillar get a new
            // icon.
            if (string.IsNullOrEmpty(prefab)) return false;
            if (IsBudowle(prefab)) return false;
            if (prefab == "MagiaRuniczna_SlupRuniczny") return false;
            return true;
        }

        // kąt ikony
        internal static Quaternion IconRotation()
        {
            // One fixed angle shared by every icon, so all icons match.
            return Quaternion.Euler(23f, 51f, 25.8f);
        }

        // widoki podglądu: 0 – trzy czwarte, 1 – od przodu, 2 – od dołu
        internal static Quaternion ViewRotation(int v)
        {
            // Any index other than 1 or 2, including out-of-range values, gets the three-quarter
            // view used for index 0.
            if (v == 1) return Quaternion.Euler(8f, 180f, 0f);
            if (v == 2) return Quaternion.Euler(-35f, 150f, 0f);
            return Quaternion.Euler(22f, 140f, 0f);
        }
    }
}

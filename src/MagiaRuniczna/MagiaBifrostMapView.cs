/*
 * Runs a target-picking mode on the game's large map for a Bifrost source piece. While Choosing is
 * set, Harmony prefixes on Minimap's left-click, double-click, pin-removal and left-down handlers
 * send left-button input here instead of to the vanilla map. A left press records a pointer start,
 * and Tick, run each frame, calls TickHold, which treats a drag as a plain map pan and a press
 * held past a short delay as a charge toward the device or point under the cursor. Releasing
 * before the charge completes, or a short click, becomes a scout that reveals fog and reports the
 * essence cost. A finished charge tells the source piece, found again by SourceUser/SourceId, to
 * select a device or a world point. EndChoose resets all shared static state, and Tick rebuilds
 * the two map overlay graphics whenever the Minimap instance changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wybór celu Bifrostu na dużej mapie: warstwy na mapie małej i dużej.
    /// Krótki LPM na mapie = zwiad (odsłonięcie i koszt), przytrzymanie LPM = skok do pulpitu lub punktu.
    /// LPM zachodzi przed Minimap.OnMapLeftClick. ESC lub zamknięcie mapy anuluje wybór.
    /// </summary>
    internal static class MagiaBifrostMapView
    {
        /// <summary>
        /// True between Begin and EndChoose. Every prefix checks it through
        /// MapClickVanillaPassthrough, so when it is false the vanilla map handlers run untouched.
        /// </summary>
        internal static bool Choosing;
        /// <summary>
        /// Identify the source piece. They are resolved again with FindUid on each use, so a piece
        /// removed mid-choice yields null and no selection is made.
        /// </summary>
        internal static long SourceUser;
        internal static long SourceId;
        /// <summary>
        /// Source world position read by Begin and used as the origin of every point-cost
        /// calculation. It keeps its previous value when Begin cannot find the piece.
        /// </summary>
        internal static float SourceX;
        internal static float SourceZ;
        /// <summary>
        /// Candidate target devices from the last ReplaceSpots. Choose, the hold code and the scout
        /// code look targets up here by User and Id.
        /// </summary>
        internal static readonly List<MagiaBifrostAuthRules.Spot> Spots =
            new List<MagiaBifrostAuthRules.Spot>();

        /// <summary>
        /// Large-map open state from the previous Tick, used to detect the frames where the map
        /// opens or closes.
        /// </summary>
        private static bool s_mapWasOpen;
        internal const bool UsesLegacyHoldBar = false;
        /// <summary>
        /// Minimap instance the overlays were built for. A different instance makes Tick rebuild
        /// them.
        /// </summary>
        private static Minimap s_map;
        private static MagiaBifrostMapGraphic s_large;
        private static MagiaBifrostMapGraphic s_small;
        /// <summary>
        /// Set when a charge fires, so the EndChoose that follows the jump shows no cancel message.
        /// EndChoose clears it.
        /// </summary>
        private static bool s_suppressCancel;

        // LPM na mapie + zwiad (czysta logika: MagiaBifrostAuthRules).
        private static bool s_waitClick;   // po liście: odczytaj Spots i wybierz Bifrost
        /// <summary>
        /// Click position and tolerance read by AfterList. A tolerance of zero or less falls back
        /// to 1.
        /// </summary>
        private static float s_clickX, s_clickZ, s_tol;
        private static bool s_scoutHintShown;
        /// <summary>
        /// Screen rect of the −/+ widget in GUI coordinates (y down) and the frame it was last
        /// drawn on. The -100 start keeps OverButtons205 false until the first draw.
        /// </summary>
        private static Rect s_btnArea205;
        private static int s_btnFrame205 = -100;
        /// <summary>
        /// Set by Begin. Tick treats a map opened while Choosing without this flag as a stale
        /// choice and clears it.
        /// </summary>
        private static bool s_openedByBifrost;
        /// <summary>
        /// Last scouted point, set by DoScoutOnly and cleared by Begin and EndChoose.
        /// </summary>
        private static bool s_scoutReady;
        private static float s_scoutX, s_scoutZ;
        // przytrzymanie LPM = skok
        private static bool s_holdActive, s_holdFired;
        private static float s_holdStart;
        /// <summary>
        /// Target of the running charge. For a device these are the spot's stored coordinates, not
        /// the cursor position.
        /// </summary>
        private static float s_holdTx, s_holdTz;
        private static bool s_holdDevice;
        private static long s_holdUser, s_holdId;
        private static float s_holdLastMsg;
        /// <summary>
        /// -1 means no percent has been recorded yet for the current charge.
        /// </summary>
        private static int s_holdLastPct = -1;
        /// <summary>
        /// Set when a released charge turned into a scout, so the click event produced by that same
        /// release does not scout a second time.
        /// </summary>
        private static bool s_holdScouted;
        // ruch mapy (LPM-drag) nie jest ani zwiadem, ani skokiem.
        private static bool s_ptrDown, s_ptrPan;
        private static float s_ptrSx, s_ptrSy, s_ptrDownAt;
        /// <summary>
        /// Last cost reported by a scout. int.MinValue guarantees that the first known cost counts
        /// as different.
        /// </summary>
        private static int s_scoutLastCost = int.MinValue;

        /// <summary>
        /// Stores only the source ids; Choosing and SourceX/SourceZ are left unchanged.
        /// </summary>
        internal static void RememberSource(long user, long id) { SourceUser = user; SourceId = id; }

        internal static void Begin(long user, long id)
        {
            // Starting a choice drops any pending list click and any earlier scout. The source
            // position is read once, here.
            Choosing = true; SourceUser = user; SourceId = id;
            s_waitClick = false;
            s_openedByBifrost = true;
            s_scoutReady = false;
            var src = MagiaBifrostPiece.FindUid(user, id);
            if (src != null) { var p = src.transform.position; SourceX = p.x; SourceZ = p.z; }
        }

        /// <summary>Po odpowiedzi z listą (Spots już zaktualizowane) wybiera najbliższy
        /// cel wokół kliku (czysty wybór: AuthRules.Choose).</summary>
        internal static void AfterList()
        {
            // Acts only when a click is waiting for the list. The flag is cleared first, so a
            // second list reply does nothing.
            if (!s_waitClick) return;
            s_waitClick = false;
            int range = MagiaBifrostBoot.Read().RangeMeters;
            // Uses the stored click tolerance (or 1) and the configured range. PickStart205 may
            // then redirect a non-device choice to the start circle.
            var ch = MagiaBifrostAuthRules.Choose(s_clickX, s_clickZ, Spots.ToArray(), Spots.Count,
                s_tol > 0f ? s_tol : 1f, range);
            PickStart205(s_clickX, s_clickZ, s_tol > 0f ? s_tol : 1f, ref ch); // Bifrost.4205
            var src = MagiaBifrostPiece.FindUid(SourceUser, SourceId);
            // Without a source piece there is nothing to call Select or SelectPoint on.
            if (src == null) return;
            if (ch.Device) { src.Select(ch.User, ch.Id); }
            else if (ch.Point) { src.SelectPoint(ch.PointX, ch.PointZ); }
        }

        /// <summary>
        /// Reads count records, each made of two longs (User, Id) and then two floats (X, Z); this
        /// order must match what the sender wrote. Every received spot is marked Heart. The list is
        /// replaced, not merged, and AfterList then resolves any waiting click.
        /// </summary>
        internal static void ReplaceSpots(ZPackage pkg, int count)
        {
            Spots.Clear();
            for (int i = 0; i < count; i++)
            {
                var sp = new MagiaBifrostAuthRules.Spot();
                sp.User = pkg.ReadLong(); sp.Id = pkg.ReadLong();
                sp.X = pkg.ReadSingle(); sp.Z = pkg.ReadSingle(); sp.Heart = true;
                Spots.Add(sp);
            }
            AfterList();
        }

        internal static void Apply(Harmony harmony)
        {
            // Priority.First places these prefixes ahead of other prefixes on the same methods. A
            // prefix that returns false skips the vanilla method.
            var pre = new HarmonyMethod(typeof(MagiaBifrostMapView), nameof(OnMapLeft)) { priority = Priority.First };
            var m = AccessTools.Method(typeof(Minimap), "OnMapLeftClick");
            var mDbl = AccessTools.Method(typeof(Minimap), "OnMapDblClick");
            var mRight = AccessTools.Method(typeof(Minimap), "RemovePinUnderPointer");
            var mDown = AccessTools.Method(typeof(Minimap), "OnMapLeftDown");
            // Each target is looked up by name and patched only if it is found. A missing click or
            // double-click handler is logged once.
            if (m != null) { harmony.Patch(m, prefix: pre); }
            else { MagiaLog.Once("bifrost.mapa.klik", "Bifrost: brak Minimap.OnMapLeftClick.", LogLevel.Warning); }
            if (mDbl != null)
            {
                harmony.Patch(mDbl, prefix: new HarmonyMethod(typeof(MagiaBifrostMapView), nameof(OnMapDblGate)) { priority = Priority.First });
            }
            else
            {
                MagiaLog.Once("bifrost.mapa.dbl", "Bifrost: brak Minimap.OnMapDblClick — piny dbl mogą przejść w trybie Bifrost.", LogLevel.Warning);
            }
            if (mRight != null)
            {
                harmony.Patch(mRight, prefix: new HarmonyMethod(typeof(MagiaBifrostMapView), nameof(OnMapRightGate)) { priority = Priority.First });
            }
            if (mDown != null)
            {
                harmony.Patch(mDown, prefix: new HarmonyMethod(typeof(MagiaBifrostMapView), nameof(OnMapLeftDownGate)) { priority = Priority.First });
            }
            // Diagnostic line recording which of the four patches were applied.
            MagiaRunicznaPlugin.Log?.LogInfo(
                "Bifrost.Diag MapPatch893 click=" + (m != null) + " dbl=" + (mDbl != null)
                + " right=" + (mRight != null) + " down=" + (mDown != null) + " priority=First");
        }

        /// <summary>
        /// Always returns true, so vanilla left-down still starts map panning. While Choosing it
        /// also records the press, except when the cursor is over the −/+ widget.
        /// </summary>
        private static bool OnMapLeftDownGate()
        {
            if (MagiaBifrostAuthRules.MapClickVanillaPassthrough(Choosing)) return true;
            if (OverButtons205())
            {
                return true; // +/- nie uzbrajają ładowania skoku
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnMapLeftDown while Choosing → arm (vanilla pan passthrough)");
            ArmPointerDown();
            return true;
        }
        /// <summary>
        /// While Choosing, double-clicks and right-click pin removal are swallowed, so they cannot
        /// add or remove pins during a choice.
        /// </summary>
        private static bool OnMapDblGate()
        {
            if (MagiaBifrostAuthRules.MapClickVanillaPassthrough(Choosing)) return true;
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnMapDblClick blocked (Choosing)");
            return false;
        }
        private static bool OnMapRightGate()
        {
            if (MagiaBifrostAuthRules.MapClickVanillaPassthrough(Choosing)) return true;
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag RemovePinUnderPointer blocked (Choosing)");
            return false;
        }

        /// <summary>
        /// Click prefix that decides between vanilla, ignore and scout. The order of checks
        /// matters: after a fired charge, an aborted-charge scout or a pan, the click is consumed
        /// and its flag reset, so one press never also scouts. A plain click on the map only
        /// scouts.
        /// </summary>
        private static bool OnMapLeft()
        {
            try
            {
                if (MagiaBifrostAuthRules.MapClickVanillaPassthrough(Choosing)) return true;
                if (MagiaTrailEditor.Open) return true; // tryb trasy przejmuje LPM
                if (OverButtons205()) return false;    // +/- proof box is immune to map-pan/refocus
                if (s_holdFired) { s_holdFired = false; s_holdScouted = false;
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnMapLeftClick after hold-fire (ignore scout)"); return false; }
                if (s_holdScouted) { s_holdScouted = false;
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnMapLeftClick after hold-abort scout (skip dup)"); return false; }
                if (s_ptrPan) { s_ptrPan = false; s_ptrDown = false;
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag OnMapLeftClick after map-pan (no scout)"); return false; }
                // single-click scout: no auto-Bifrost; hold fires the jump.
                if (TryMapPick(out float wx, out float wz, out var choice))
                    DoScoutOnly(wx, wz, choice);
                // Returns false even when the cursor is off the map image, so the vanilla click
                // never runs while Choosing.
                return false;
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Mapa.Klik", e); return !Choosing; }
        }

        private static void ClearHold() { s_holdActive = false; s_holdLastPct = -1; }

        /// <summary>
        /// Fails when the large map is missing or closed, or when the mouse is outside the map
        /// image. Otherwise it turns the mouse position into a local rect point, then into world
        /// X/Z through the image's uvRect and the texture scale, and picks a target around it.
        /// </summary>
        private static bool TryMapPick(out float worldX, out float worldZ, out MagiaBifrostAuthRules.Choice choice)
        {
            worldX = worldZ = 0f; choice = default(MagiaBifrostAuthRules.Choice);
            var minimap=Minimap.instance;
            if(minimap==null || minimap.m_largeRoot==null || !minimap.m_largeRoot.activeSelf || minimap.m_mapImageLarge==null) return false;
            RectTransform rt=minimap.m_mapImageLarge.rectTransform;
            if(!RectTransformUtility.RectangleContainsScreenPoint(rt,(Vector2)Input.mousePosition,null)) return false;
            if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt,(Vector2)Input.mousePosition,null,out Vector2 lp)) return false;
            Rect rect=rt.rect, uv=minimap.m_mapImageLarge.uvRect;
            MagiaBifrostAuthRules.LocalToWorld(lp.x,lp.y,rect.xMin,rect.yMin,rect.width,rect.height,
                uv.xMin,uv.yMin,uv.width,uv.height,minimap.m_textureSize,minimap.m_pixelSize,out worldX,out worldZ);
            // Scales the tolerance with zoom: zoomPixels is world units per local rect unit, so
            // the 14-unit pick radius stays the same size on screen. Example: uv.width 0.5,
            // texture 256, pixel size 64 and rect width 800 give 0.5*256*64/800 = 10.24, so the
            // tolerance is about 143 world units. A zero-width rect uses 1.
            float zoomPixels = rect.width > 0f ? uv.width * minimap.m_textureSize * minimap.m_pixelSize / rect.width : 1f;
            int range = MagiaBifrostBoot.Read().RangeMeters;
            choice = MagiaBifrostAuthRules.Choose(worldX, worldZ, Spots.ToArray(), Spots.Count,
                14f * zoomPixels, range);
            PickStart205(worldX, worldZ, 14f * zoomPixels, ref choice); // Bifrost.4205
            return true;
        }

        /// <summary>
        /// Starts a charge only when the cursor picks a device or a point. Otherwise it shows the
        /// choice's text, if there is any, and no charge runs.
        /// </summary>
        private static void TryBeginHold()
        {
            if (!Choosing) return;
            if (!TryMapPick(out float wx, out float wz, out var ch))
            {
                return;
            }
            if (!ch.Device && !ch.Point)
            {
                if (ch.Text != null && ch.Text.Length > 0 && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, ch.Text);
                return;
            }
            // The timer uses unscaled time, so time scaling does not change how long a charge
            // takes.
            s_holdActive = true; s_holdFired = false;
            s_holdStart = Time.unscaledTime;
            s_holdLastMsg = 0f;
            s_holdLastPct = -1;
            if (ch.Device)
            {
                // The click coordinates stay as the fallback target if the device is not found in
                // Spots.
                s_holdDevice = true; s_holdUser = ch.User; s_holdId = ch.Id; s_holdTx = wx; s_holdTz = wz;
                for (int i = 0; i < Spots.Count; i++)
                    if (Spots[i].User == ch.User && Spots[i].Id == ch.Id)
                    { s_holdTx = Spots[i].X; s_holdTz = Spots[i].Z; break; }
            }
            else
            {
                s_holdDevice = false; s_holdTx = ch.PointX; s_holdTz = ch.PointZ;
            }
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag hold-begin device=" + s_holdDevice + " xz=" + s_holdTx + "," + s_holdTz);
            // A point jump shows its distance-based cost; a negative cost means the cost could not
            // be computed. A device jump shows the bridge cost line instead.
            if (!s_holdDevice && Player.m_localPlayer != null)
            {
                int cost = MagiaBifrostBoot.PointEssenceCostXZ(SourceX, SourceZ, s_holdTx, s_holdTz, false);
                if (cost >= 0)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "Skok: " + PointCostLine936(cost) + ". Przytrzymaj…");
                else
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Koszt wyprawy nieustalony.");
            }
            else if (s_holdDevice && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Most: " + BridgeCostLine936() + ". Przytrzymaj…");
        }

        /// <summary>
        /// Combines the distance cost, the open time and the stored window extra into the text
        /// shown for point jumps.
        /// </summary>
        internal static string PointCostLine936(int distanceCost)
        {
            return MagiaBifrost4205Rules.CostLine(distanceCost, MagiaBifrostBoot.OpenSeconds(), Extra205())
                + "\nCzas okna: przyciski − / + na mapie (+30 s za esencję, pobierana przy skoku).";
        }

        internal static string BridgeCostLine936()
        {
            // The bridge amount is five times the per-minute rate, so 3 per minute gives 15; a
            // negative rate counts as 0. The extend hint is appended only when extension is on.
            int pm = MagiaBifrostBoot.Read().EssencePerMinute;
            string text = MagiaBifrost936Rules.CostLine(0, 5, pm < 0 ? 0 : pm * 5);
            if (MagiaBifrostBoot.ExtendOn)
                text += "\n" + MagiaBifrost936Rules.ExtendHint(MagiaBifrostBoot.ExtendSecPerEssence, MagiaBifrostBoot.ExtendMaxMinutes);
            return text;
        }

        /// <summary>
        /// The scout position is the chosen point, or the click when no point was chosen; a device
        /// snaps to its stored coordinates. Reveal starts at the configured scout radius, and the
        /// cost from the source is computed for the message.
        /// </summary>
        private static void DoScoutOnly(float wx, float wz, MagiaBifrostAuthRules.Choice choice)
        {
            float px = choice.Point ? choice.PointX : wx, pz = choice.Point ? choice.PointZ : wz;
            if (choice.Device)
            {
                for (int i = 0; i < Spots.Count; i++)
                    if (Spots[i].User == choice.User && Spots[i].Id == choice.Id) { px = Spots[i].X; pz = Spots[i].Z; break; }
            }
            float scoutR = MagiaBifrostBoot.ScoutRadiusMeters();
            MagiaBifrostScoutReveal.Begin(px, pz, scoutR, 15f);
            s_scoutX = px; s_scoutZ = pz; s_scoutReady = true;
            int costInfo = MagiaBifrostBoot.PointEssenceCostXZ(SourceX, SourceZ, px, pz, false);
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag map→scout-only r=" + scoutR + " xz=" + px + "," + pz + " cost=" + costInfo);
            if (Player.m_localPlayer != null)
            {
                // The very first scout shows the full reveal message. Later scouts show a short
                // line only when the cost is known and differs from the last one, so repeated
                // clicks on the same spot add no new message.
                string hint = null;
                if (!s_scoutHintShown)
                {
                    s_scoutHintShown = true;
                    hint = MagiaBifrostAuthRules.ScoutRevealMessage(costInfo);
                }
                else if (costInfo >= 0 && costInfo != s_scoutLastCost)
                    hint = "Zwiad: skok " + costInfo + " esencji (przytrzymaj LPM)";
                s_scoutLastCost = costInfo;
                if (hint != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, hint);
            }
        }

        /// <summary>
        /// Records where and when the press began and clears all earlier charge flags, so each
        /// press is judged on its own.
        /// </summary>
        private static void ArmPointerDown()
        {
            s_ptrDown = true; s_ptrPan = false;
            s_ptrSx = Input.mousePosition.x; s_ptrSy = Input.mousePosition.y;
            s_ptrDownAt = Time.unscaledTime;
            s_holdActive = false; s_holdFired = false; s_holdScouted = false;
        }

        /// <summary>
        /// Per-frame handling of a press. Moving more than 6 pixels marks a pan and cancels a
        /// running charge. While the button is still held without a pan, a charge is tried 0.2 s
        /// after the press. Releasing before it fires scouts the target, leaving the map cancels,
        /// and reaching ChargeSeconds fires once.
        /// </summary>
        private static void TickHold()
        {
            // Leaving choose mode drops the press record.
            if (!Choosing) { s_ptrDown = false; return; }
            if (s_ptrDown)
            {
                var m = Input.mousePosition;
                if (MagiaBifrostAudit906Rules.IsDrag(s_ptrSx, s_ptrSy, m.x, m.y, 6f))
                {
                    if (!s_ptrPan) MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag map-pan drag — cancel/skip charge");
                    s_ptrPan = true;
                    if (s_holdActive)
                    {
                        s_holdActive = false; s_holdFired = false; s_holdLastPct = -1;
                        if (Player.m_localPlayer != null)
                            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Ładowanie anulowane.");
                    }
                }
            }

            if (s_ptrDown)
            {
                if (!Input.GetMouseButton(0)) { s_ptrDown = false; }
                else if (!s_ptrPan && !s_holdActive
                         && MagiaBifrostAudit906Rules.MayStartCharge(Time.unscaledTime - s_ptrDownAt, 0.2f))
                { TryBeginHold(); }
            }
            if (!s_holdActive) return;

            float need = MagiaBifrostBoot.ChargeSeconds();
            if (!Input.GetMouseButton(0))
            {
                // Only a release with no pan that happens before firing becomes a scout.
                // s_holdScouted then makes OnMapLeft skip the click produced by the same release.
                if (!s_ptrPan && !s_holdFired && MagiaBifrostAuthRules.ShortOrAbortedIsScoutOnly(false))
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag hold-abort → scout");
                    var ch = new MagiaBifrostAuthRules.Choice();
                    ch.Point = !s_holdDevice; ch.Device = s_holdDevice;
                    ch.PointX = s_holdTx; ch.PointZ = s_holdTz; ch.User = s_holdUser; ch.Id = s_holdId;
                    DoScoutOnly(s_holdTx, s_holdTz, ch); s_holdScouted = true;
                }
                s_holdActive = false; s_holdLastPct = -1; return;
            }

            // Moving the cursor off the map image cancels the charge without scouting.
            if (!TryMapPick(out float wx, out float wz, out var choice))
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag hold-cancel off-map");
                s_holdActive = false; s_holdFired = false; s_holdLastPct = -1; return;
            }

            // Elapsed time is unscaled and measured from the charge start. PassageActivateOnce,
            // given s_holdFired, lets the fire step run only once per charge.
            float elapsed = Time.unscaledTime - s_holdStart;
            int pct = MagiaBifrostAuthRules.ChargePercent(elapsed, need);
            if (pct != s_holdLastPct && Time.unscaledTime >= s_holdLastMsg + 0.12f)
            { s_holdLastPct = pct; s_holdLastMsg = Time.unscaledTime; }
            if (!MagiaBifrostAuthRules.PassageActivateOnce(MagiaBifrostAuthRules.ChargeReady(elapsed, need), s_holdFired)) return;
            s_holdFired = true;
            // Suppresses the cancel message for the EndChoose that follows the jump. The ring is
            // hidden because the charge is complete.
            s_suppressCancel = true;
            MagiaChargeRing.Hide();
            MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag hold-fire device=" + s_holdDevice);
            var src = MagiaBifrostPiece.FindUid(SourceUser, SourceId);
            // If the source piece is gone, the charge ends without a selection. s_holdFired stays
            // set, so the next click is ignored.
            if (src == null)
            {
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        "Brak Bifrostu źródłowego — otwórz mapę z piedestału (E).");
                s_holdActive = false; return;
            }
            // A device target is selected by its ids. A point target is selected by the stored
            // coordinates after the cost message.
            if (s_holdDevice) src.Select(s_holdUser, s_holdId);
            else
            {
                int cost = MagiaBifrostBoot.PointEssenceCostXZ(SourceX, SourceZ, s_holdTx, s_holdTz, false);
                if (Player.m_localPlayer != null && cost >= 0)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Skok: " + PointCostLine936(cost) + "…");
                else if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Koszt wyprawy nieustalony.");
                src.SelectPoint(s_holdTx, s_holdTz);
            }
        }

        /// <summary>Podpis zasięgu nad dużą mapą. GUI.color jest statyczny — każda zmiana koloru
        /// jest cofana do białego przed etykietą.</summary>
        internal static void DrawRangeCaption()
        {
            try
            {
                // Drawn only while the overlay is on and the large map is open. The caption box is
                // 560 wide, centred, at y 52 with a dark margin of 8 by 4; the −/+ widget sits 12
                // below it, at y 92.
                if (!MagiaBifrostRangeOverlayRules.OverlayOn(Choosing, true)) return;
                var minimap = Minimap.instance;
                if (minimap == null || minimap.m_largeRoot == null || !minimap.m_largeRoot.activeSelf) return;
                string cap = MagiaBifrostRangeOverlayRules.RangeCaption(MagiaBifrostBoot.Read().RangeMeters);
                var style = new GUIStyle(GUI.skin.label);
                style.fontSize = 18; style.fontStyle = FontStyle.Bold; style.alignment = TextAnchor.UpperCenter;
                style.normal.textColor = new Color(1f, 0.86f, 0.35f, 0.95f);
                float w = 560f, h = 28f, x = (Screen.width - w) * 0.5f, y = 52f;
                // The colour tints the white texture to translucent black and is then reset to
                // white, so the label keeps its own text colour.
                GUI.color = new Color(0f, 0f, 0f, 0.55f);
                GUI.DrawTexture(new Rect(x - 8f, y - 4f, w + 16f, h + 8f), Texture2D.whiteTexture);
                GUI.color = Color.white;
                GUI.Label(new Rect(x, y, w, h), cap, style);
                DrawButtons205(y + h + 12f); // Bifrost.4205: − / + okna skoku pod zasięgiem
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Mapa.Zasieg.Podpis", e); }
        }

        /// <summary>Bifrost.4205: maksymalna dopłata czasu okna.</summary>
        internal static int ExtraMax205()
        {
            // Upper bound for the stored extra, taken from the open time and the configured
            // extension limit. Every read and write clamps to it.
            return MagiaBifrost4205Rules.MaxExtra(MagiaBifrostBoot.OpenSeconds(), MagiaBifrostBoot.ExtendMaxSec);
        }

        /// <summary>Bifrost.4205: dopłata zapisana w Player.m_customData; brak danych lub wyjątek → 0.</summary>
        internal static int Extra205()
        {
            try
            {
                var lp = Player.m_localPlayer;
                // The value is parsed and clamped on every read, so a stored value above the
                // current maximum reads back as the maximum.
                if (lp != null && lp.m_customData != null
                    && lp.m_customData.TryGetValue("MR_BifrostDodEs205", out var raw))
                    return MagiaBifrost4205Rules.Clamp(MagiaBifrost4205Rules.Parse(raw), ExtraMax205());
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Extra205", e); }
            return 0;
        }

        private static void SetExtra205(int n)
        {
            try
            {
                var lp = Player.m_localPlayer;
                // Nothing is written without a local player. The value is clamped before it is
                // formatted and stored in the player's custom data.
                if (lp == null || lp.m_customData == null) return;
                lp.m_customData["MR_BifrostDodEs205"]
                    = MagiaBifrost4205Rules.Format(MagiaBifrost4205Rules.Clamp(n, ExtraMax205()));
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Extra205.Zapis", e); }
        }

        /// <summary>Bifrost.4205: pozycja kręgu startu, jeśli jest znana.</summary>
        internal static bool StartKnown205(out float x, out float z)
        {
            // The outputs are zeroed first, so callers get 0,0 when the circle is unknown or the
            // lookup throws.
            x = 0f; z = 0f;
            try
            {
                Vector3 s;
                if (!MagiaZywiolakSanctuary.StartCircle(out s)) return false;
                x = s.x; z = s.z; return true;
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Start205.Klient", e); }
            return false;
        }

        internal static bool IsStart205(float x, float z)
        {
            float sx, sz;
            // False when the start circle is unknown; otherwise the 4205 rules compare the point
            // with the circle.
            return StartKnown205(out sx, out sz) && MagiaBifrost4205Rules.IsStart(true, x, z, sx, sz);
        }

        /// <summary>Bifrost.4205: klik przy metce kręgu startu wybiera ten krąg jako punkt.
        /// Pulpit pod klikiem wygrywa; decyzja: MagiaBifrost4205Rules.PicksStart.</summary>
        private static void PickStart205(float wx, float wz, float tol, ref MagiaBifrostAuthRules.Choice choice)
        {
            // A device choice keeps precedence; only non-device choices can be replaced by the
            // start circle.
            if (choice.Device) return;
            float sx, sz;
            if (!StartKnown205(out sx, out sz)
                || !MagiaBifrost4205Rules.PicksStart(true, wx, wz, sx, sz, tol)) return;
            // The choice becomes an unblocked teleport point at the circle's exact position, so
            // holding there jumps to the circle.
            choice.Point = true;
            choice.PointBlocked = false;
            choice.PointX = sx; choice.PointZ = sz;
            choice.Teleport = true;
            choice.Charge = true;
            choice.Text = "Krąg startu.";
        }
        /// <summary>Czy kursor jest nad niedawno narysowanym polem przycisków +/-.</summary>
        private static bool OverButtons205()
        {
            // The area counts only if it was drawn within the last 3 frames, so a closed map or
            // hidden widget stops blocking clicks. Mouse y is flipped because GUI rects are
            // measured from the top of the screen.
            if (Time.frameCount-s_btnFrame205>3) return false;
            Vector3 m = Input.mousePosition;
            return s_btnArea205.Contains(new Vector2(m.x, Screen.height - m.y));
        }

        /// <summary>Bifrost.4205: widget − [czas] + pod podpisem zasięgu.</summary>
        private static void DrawButtons205(float y)
        {
            int extra = Extra205(), max = ExtraMax205();
            string label = MagiaBifrost4205Rules.Line(extra, MagiaBifrostBoot.OpenSeconds());
            // Layout: two 44-wide buttons, a 420-wide label and two gaps of 16 between them total
            // 524 units, centred on screen. The hit area adds the same margin as the caption box.
            float bw = 44f, bh = 34f, lw = 420f, gap = 8f;
            float w = bw * 2f + lw + gap * 2f, x = (Screen.width - w) * 0.5f;
            s_btnArea205.Set(x - 8f, y - 4f, w + 16f, bh + 8f);
            // Recording the frame lets OverButtons205 tell that the widget is currently shown.
            s_btnFrame205 = Time.frameCount;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(s_btnArea205, Texture2D.whiteTexture);
            GUI.color = Color.white;
            var bs = new GUIStyle(GUI.skin.button); bs.fontSize = 22; bs.fontStyle = FontStyle.Bold;
            var ls = new GUIStyle(GUI.skin.label); ls.fontSize = 17; ls.fontStyle = FontStyle.Bold;
            ls.alignment = TextAnchor.MiddleCenter;
            ls.normal.textColor = new Color(1f, 0.86f, 0.35f, 0.95f);
            // Minus is disabled at 0 and plus at the maximum. The previous GUI.enabled value is
            // restored after the two buttons.
            bool e = GUI.enabled;
            GUI.enabled = e && extra > 0;
            if (GUI.Button(new Rect(x, y, bw, bh), "−", bs)) SetExtra205(MagiaBifrost4205Rules.Step(extra, -1, max));
            GUI.enabled = e && extra < max;
            if (GUI.Button(new Rect(x + bw + gap * 2f + lw, y, bw, bh), "+", bs)) SetExtra205(MagiaBifrost4205Rules.Step(extra, 1, max));
            GUI.enabled = e;
            GUI.Label(new Rect(x + bw + gap, y, lw, bh), label, ls);
        }
/// <summary>Wywołać z MagiaBifrostPiece.OnGUI gdy Choosing.</summary>
        internal static void DrawHoldGui()
        {
            // Shows progress only for an active, unfired charge while Choosing. A finished or
            // absent charge hides the ring.
            if (!Choosing || !s_holdActive || s_holdFired)
            {
                if (!s_holdActive || s_holdFired)
                    MagiaChargeRing.Hide();
                return;
            }
            // Progress is unscaled elapsed time measured against ChargeSeconds.
            float need = MagiaBifrostBoot.ChargeSeconds(), elapsed = Time.unscaledTime - s_holdStart;
            MagiaChargeRing.Show(MagiaBifrostAuthRules.ChargeProgress(elapsed, need), true);
        }

        /// <summary>
        /// Calls Minimap.IsExplored through reflection. A missing map, a missing method or an
        /// exception all count as explored.
        /// </summary>
        private static bool IsExploredAt(float x, float z)
        {
            try
            {
                var minimap = Minimap.instance;
                if (minimap == null) return true;
                var method = AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) });
                if (method == null) return true;
                return (bool)method.Invoke(minimap, new object[] { new Vector3(x, 0f, z) });
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Mapa.IsExplored", e); return true; }
        }

        /// <summary>
        /// Calls Minimap.Explore through reflection. A missing map or a radius of zero or less does
        /// nothing, and a missing method is logged once.
        /// </summary>
        private static void ExploreAt(float x, float z, float radius)
        {
            try
            {
                var minimap = Minimap.instance;
                if (minimap == null || radius <= 0f) return;
                var method = AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) });
                if (method == null)
                {
                    MagiaLog.Once("bifrost.mapa.explore.click", "Bifrost: brak Minimap.Explore — zwiad nie zapisze mgły.", LogLevel.Warning);
                    return;
                }
                method.Invoke(minimap, new object[] { new Vector3(x, 0f, z), radius });
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Mapa.Explore", e); }
        }

        /// <summary>
        /// Resets all choose state and hides the ring. The cancel message appears only when it was
        /// requested, was not suppressed by a fired jump, and AnnounceChooseCancel agrees given
        /// whether choosing was active. The suppress flag is cleared in every case.
        /// </summary>
        internal static void EndChoose(bool announceCancel = false)
        {
            bool wasChoosing = Choosing;
            Choosing = false; SourceUser = 0; SourceId = 0; Spots.Clear(); s_waitClick = false;
            s_openedByBifrost = false; s_scoutReady = false;
            s_holdFired = false; s_holdScouted = false;
            s_ptrDown = false; s_ptrPan = false;
            ClearHold();
            MagiaChargeRing.Hide();
            bool pin = announceCancel && !s_suppressCancel;
            s_suppressCancel = false;
            if (MagiaBifrostAuthRules.AnnounceChooseCancel(wasChoosing, pin)
                && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Anulowano wybór Bifrostu.");
        }

        /// <summary>
        /// Per-frame driver. Without a map or a local player it drops all choose state, the cached
        /// graphics and the shared map data.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                MagiaBifrostScoutReveal.Tick();
                var minimap = Minimap.instance;
                if (minimap == null || Player.m_localPlayer == null)
                {
                    s_small = null; s_large = null; s_map = null; s_mapWasOpen = false;
                    EndChoose(); MagiaBifrostMapRules.Shared.Wipe(); return;
                }
                bool open = minimap.m_largeRoot != null && minimap.m_largeRoot.activeSelf;
                // TickHold runs before the close checks, so a release on this frame is handled
                // first.
                TickHold();
                // Escape, or the map closing, ends a choice with the cancel message; Escape also
                // switches an open map back to small mode. A map that closes with no choice active
                // ends silently.
                if (Choosing && (Input.GetKeyDown(KeyCode.Escape) || (s_mapWasOpen && !open)))
                {
                    bool closeMap = Input.GetKeyDown(KeyCode.Escape);
                    EndChoose(true);
                    if (closeMap && open && minimap != null)
                    {
                        try { minimap.SetMapMode(Minimap.MapMode.Small); }
                        catch (Exception e) { MagiaLog.Site("Bifrost.MapaEsc", e); }
                    }
                }
                else if (s_mapWasOpen && !open) EndChoose();
                // A map opened without a choice resets any leftover state. A map opened while
                // Choosing but not through Begin ends that stale choice.
                if (open && !s_mapWasOpen && !Choosing) EndChoose();
                if (open && !s_mapWasOpen && Choosing && !s_openedByBifrost)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo("Bifrost.Diag stale Choosing cleared — mapa nie z Bifrost E");
                    EndChoose();
                }
                s_mapWasOpen = open;
                // Overlays are rebuilt when the Minimap instance changes or either graphic is
                // missing.
                if (!object.ReferenceEquals(s_map, minimap) || s_large == null || s_small == null)
                {
                    s_map = minimap;
                    s_large = Make(minimap.m_mapImageLarge, true);
                    s_small = Make(minimap.m_mapImageSmall, false);
                }
            }
            catch (Exception e) { MagiaLog.Site("Bifrost.Mapa.Tick", e); }
        }

        /// <summary>
        /// Destroys any earlier child with the same name first, so rebuilds do not stack layers.
        /// The new child stretches over the whole map image with zero offsets and a bottom-left
        /// pivot. It is placed first among siblings so it draws beneath later overlays, and it
        /// takes no raycasts, so map clicks still reach the image. A null image returns null.
        /// </summary>
        private static MagiaBifrostMapGraphic Make(RawImage img, bool large)
        {
            if (img == null) return null;
            string n = large ? "MR_BifrostDuza" : "MR_BifrostMala";
            var old = img.transform.Find(n);
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            var go = new GameObject(n, typeof(RectTransform));
            go.transform.SetParent(img.transform, false);
            go.transform.SetAsFirstSibling(); // warstwa pod pozostałymi nakładkami mapy
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = Vector2.zero;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            var g = go.AddComponent<MagiaBifrostMapGraphic>(); g.Large = large; g.raycastTarget = false;
            return g;
        }
    }
}

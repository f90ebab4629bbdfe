/*
 * Shows circle, glyph-marker and pillar rows in an IMGUI panel: a distance-sorted list beside a
 * pannable, zoomable map. Show filters and sorts the rows and, on first opening, resets the view,
 * builds map layers and saves and frees the cursor; Close restores the cursor and stamps the frame
 * that BlocksMenu reads. While open, Update polls deletions and closes the panel on death or the
 * close gesture, and DrawGui, registered in Awake, lays out map, legend and list. The map is drawn
 * through a copy of the Minimap's large-map material under forced daylight, or else from the
 * Minimap texture plus a locally built fog texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// One instance lives on a persistent GameObject created by Inst; the statics s_inst, s_open
    /// and s_closedFrame carry the open state between the static API and that instance.
    /// </summary>
    public class MagiaMyCirclesPanel : MonoBehaviour
    {
        /// <summary>
        /// One list and map entry. Pos is a world position, and only its x and z are used for
        /// distance and map placement. Fill and Until use -1 to mean "unknown" or "no timer".
        /// </summary>
        public sealed class Row
        {
            public ZDOID Id;
            public Vector3 Pos;
            public MagiaRuneId Rune;
            public bool Pillar;
            public GlyphKind Glyph;
            public string Name;
            public string Where;
            // Until bezwzględny, pozostały czas liczony od Time.unscaledTime
            public float Cap;
            /// <summary>
            /// A negative Fill makes Fraction return -1, so the row shows WhereNow text instead of
            /// an eitr bar.
            /// </summary>
            public float Fill = -1f;
            /// <summary>
            /// Example: if Until is Time.unscaledTime + 90, WhereNow appends
            /// MagiaObjSpell.LeftUi(90) after the separator; at -1 it returns Where unchanged.
            /// </summary>
            public float Until = -1f;
            /// <summary>
            /// This is recomputed on every read, so the countdown advances with each GUI pass
            /// without the row being rebuilt.
            /// </summary>
            public string WhereNow => Until >= 0f
                ? Where + "  •  " + MagiaObjSpell.LeftUi(Until - Time.unscaledTime) : Where;
        }

        /// <summary>
        /// The smallest half-extent of the map view, in meters. ResetView, ClampHalf and the group
        /// zoom all enforce it.
        /// </summary>
        internal const float MinViewHalf = 25f;
        /// <summary>
        /// The clustering radius in unscaled pixels, multiplied by the UI scale k. DrawList also
        /// reuses it as the height of its heading and name labels.
        /// </summary>
        internal const float ClusterPx = 30f;

        /// <summary>
        /// Created lazily by Inst and never cleared here, so static members that check it stay
        /// valid across scene loads.
        /// </summary>
        private static MagiaMyCirclesPanel s_inst;
        /// <summary>
        /// True between Begin and Close. DrawGui can also clear it directly when the game is no
        /// longer in progress.
        /// </summary>
        private static bool s_open;
        // klatka zamknięcia: jeszcze w następnej klatce menu pozostaje zablokowane
        private static int s_closedFrame = -10;
        public static bool IsOpen => s_inst != null && s_open;
        /// <summary>
        /// Example: if Close ran on frame 500, this is true on frames 500 and 501 and false from
        /// 502, so the key that closed the panel cannot also open a menu.
        /// </summary>
        public static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;
        internal static int RowCount => s_inst != null ? s_inst._rows.Count : 0;
        private static readonly Color EitrBlue = new Color(0.45f, 0.72f, 1f);

        /// <summary>
        /// Kept sorted by horizontal distance. The cluster cache indexes this list by position, so
        /// any change to its contents or order must also clear _cachePts.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// A status line under the list; null or empty hides the box. Show resets it only on first
        /// opening, so a delete result survives a list refresh.
        /// </summary>
        private string _note;
        /// <summary>
        /// The selected row id, or ZDOID.None. It highlights the list row and draws the light ring
        /// on the map icon or group badge.
        /// </summary>
        private ZDOID _sel = ZDOID.None;
        private Vector2 _scroll;
        /// <summary>
        /// Passed to MagiaPanelClose.Now, presumably so the input that opened the panel is not read
        /// as a close on the same frame.
        /// </summary>
        private int _openedFrame;
        /// <summary>
        /// Set by the first Begin and cleared by RestoreCursor. This stops a second Begin from
        /// overwriting the saved cursor state with the already-freed one.
        /// </summary>
        private bool _cursorSaved;
        private bool _prevVisible;
        private CursorLockMode _prevLock;

        public MagiaMyCirclesPanel() { }

        /// <summary>
        /// Creates the singleton on first use. DontDestroyOnLoad keeps it, and its cached textures,
        /// alive across scene changes.
        /// </summary>
        private static MagiaMyCirclesPanel Inst()
        {
            if (s_inst == null)
            {
                var go = new GameObject("MagiaMyCirclesPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_inst = go.AddComponent<MagiaMyCirclesPanel>();
            }
            return s_inst;
        }

        /// <summary>
        /// Can be called while the panel is open to refresh the rows. In that case the note,
        /// selection and view are kept and only the rows and cluster cache are replaced.
        /// </summary>
        public static void Show(List<Row> rows)
        {
            var p = Inst();
            var me = MePos();
            p._rows.Clear();
            // The cluster cache holds screen points indexed like _rows, so replacing the rows
            // invalidates it even when the count and view stay the same.
            p._cachePts = null;
            if (rows != null)
            {
                // Keeps the first row for each id, so a row that appears in both the scan and the
                // live data is listed once. Null rows are skipped.
                var seen = new HashSet<ZDOID>();
                foreach (var r in rows)
                {
                    // tombstone (lokalny wyścig) nie wraca: skan/live miał stare ZDO, registry już „usunięte”
                    if (r != null && !MagiaMyCircles.HideDeleted(r.Id) && seen.Add(r.Id)) p._rows.Add(r);
                }
            }
            // Sorts nearest first by horizontal distance from the player, ignoring height. The
            // list heading promises this order.
            p._rows.Sort((a, b) => Dist(me, a.Pos).CompareTo(Dist(me, b.Pos)));
            // First opening only. The rows are already filled, so ResetView can size the view from
            // their spread.
            if (!s_open)
            {
                p._note = null;
                p._sel = ZDOID.None;
                p.ResetView(me);
                p.Begin();
            }
        }

        // słupy nie są usuwane z listy lokalnie
        internal static bool RemoveLocal(List<Row> rows, ZDOID id)
        {
            // A null list counts as nothing removed.
            if (rows == null) return false;
            // Returns true if at least one non-pillar row with this id was removed. Pillar rows
            // with the same id stay in the list.
            return rows.RemoveAll(r => r != null && !r.Pillar && r.Id == id) > 0;
        }

        // zasięg mapy (od gracza) wg pozycji znaków, co najmniej 100 m
        internal static float MapRange(List<Row> rows, Vector3 me)
        {
            // Starts at 100 m and adds 15% margin past the farthest row. Example: rows at 40 m and
            // 200 m give 230; if every row is within about 87 m the result stays 100.
            float half = 100f;
            if (rows != null)
                foreach (var r in rows)
                    if (r != null) half = Mathf.Max(half, Dist(me, r.Pos) * 1.15f);
            return half;
        }

        // wypełnienie eitrem 0..1, -1 gdy nieznane
        internal static float Fraction(Row r)
        {
            // Example: Fill 30 and Cap 120 give 0.25, Fill above Cap clamps to 1, Cap 0 gives 0,
            // and a negative Fill gives -1 (unknown).
            return r != null && r.Fill >= 0f
                ? Mathf.Clamp01(r.Cap > 0f ? r.Fill / r.Cap : 0f) : -1f;
        }

        /// <summary>
        /// Horizontal distance only. The y components are zeroed on the local copies, so a circle
        /// on a cliff directly above reads as 0 m.
        /// </summary>
        private static float Dist(Vector3 a, Vector3 b)
        {
            a.y = 0;
            b.y = 0;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// Falls back to the world origin when there is no local player, so distances and the map
        /// center are measured from (0,0,0).
        /// </summary>
        private static Vector3 MePos()
        {
            var me = Player.m_localPlayer;
            return me != null ? me.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Example: 1500 gives "1.5 km" and 240.4 gives "240 m". 999.6 stays under the km branch
        /// and prints "1000 m". The decimal separator follows the current culture.
        /// </summary>
        private static string DistText(float d)
        {
            return d >= 1000f ? (d / 1000f).ToString("0.0") + " km" : d.ToString("0") + " m";
        }

        /// <summary>
        /// A no-op when the panel is not open, so a repeated Close does not move the frame stamp or
        /// restore the cursor twice.
        /// </summary>
        public static void Close()
        {
            if (s_inst == null || !s_open) return;
            s_open = false;
            s_closedFrame = Time.frameCount;
            s_inst.RestoreCursor();
        }

        /// <summary>
        /// Called only from Show on first opening. It resets the list scroll and records the frame
        /// for the close-gesture check.
        /// </summary>
        private void Begin()
        {
            s_open = true;
            _openedFrame = Time.frameCount;
            _scroll = Vector2.zero;
            if (!_cursorSaved)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _cursorSaved = true;
            }
            GrimuarUI.EnsureCursorFree();
        }

        /// <summary>
        /// The flag is cleared before restoring, so a failed restore is not retried. If ZCursor
        /// throws, the values are written straight to Unity's Cursor instead.
        /// </summary>
        private void RestoreCursor()
        {
            if (!_cursorSaved) return;
            _cursorSaved = false;
            try
            {
                ZCursor.LockState = _prevLock;
                if (_prevVisible) ZCursor.Show();
                else ZCursor.Hide();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaMyCirclesPanel.RestoreCursor", e);
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
        }

        /// <summary>
        /// Runs every frame while the panel is open. PollDeletes comes before the close checks, so
        /// pending delete results are still handled on the frame the panel closes.
        /// </summary>
        private void Update()
        {
            if (!s_open) return;
            MagiaMyCircles.PollDeletes();
            var me = Player.m_localPlayer;
            // A missing or dead player closes the panel through Close, which restores the cursor.
            if (me == null || me.IsDead()) { Close(); return; }
            if (MagiaPanelClose.Now(_openedFrame)) { Close(); return; }
            // Re-freed every frame, because other game code may lock or hide the cursor while the
            // panel is open.
            GrimuarUI.EnsureCursorFree();
        }

        private void Awake()
        {
            // Registers the OnGUI callback under the "MojeKregi" key with a visibility predicate.
            // Draw asks for its depth under the same key.
            MagiaGuiGate.Attach(gameObject, "MojeKregi", () => s_open, DrawGui);
        }

        private void OnDestroy()
        {
            // Destroys the material copy and every texture this instance created with
            // HideAndDontSave. Those flags mean Unity will not clean them up on its own.
            ReleaseNativeMap();
            foreach (var t in new[] { _bg, _rowHi, _rowBg, _mapBg, _white, _dot, _tipBg, _fog, _terrainTex })
                if (t != null) UnityEngine.Object.Destroy(t);
        }

        // styles
        private GUIStyle _box, _titleSt, _head, _cell, _sub, _btn, _small, _noteSt, _center, _tipSt, _badge, _badgeWhite, _headSmall;
        private Texture2D _bg, _rowHi, _rowBg, _mapBg, _white, _dot, _tipBg;

        /// <summary>
        /// A 1x1 texture that IMGUI stretches over a rect. Mark and Tint multiply it with GUI.color
        /// to get any colour.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        // koło = kropka (jak paleta CastingUI), bez kwadratów na mapie
        private static Texture2D Disc()
        {
            // Alpha is clamp01(16 - d), where d is the distance from the centre at 15.5. Inner
            // pixels are opaque, alpha falls to 0 across the last pixel, and the corners are
            // transparent, giving an anti-aliased white dot.
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = new Vector2(x - 15.5f, y - 15.5f).magnitude;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(16f - d)));
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Textures and styles are built once, and font sizes are recomputed on every call from the
        /// scale k. Example: k = 1.5 gives a 54 px title, a 30 px button and 27 px small text.
        /// </summary>
        private void Styles(float k)
        {
            if (_bg == null)
            {
                _bg = Solid(new Color(0.11f, 0.09f, 0.07f, 0.96f));
                _rowHi = Solid(new Color(0.95f, 0.75f, 0.4f, 0.22f));
                _rowBg = Solid(new Color(1f, 1f, 1f, 0.05f));
                _tipBg = Solid(new Color(0.07f, 0.06f, 0.05f, 0.94f));
                // tło pod mapą
                _mapBg = Solid(new Color(0.17f, 0.22f, 0.16f, 0.95f));
                _white = Solid(Color.white);
                _dot = Disc();
            }
            // Built separately from the textures because GUIStyle copies need GUI.skin, which is
            // only valid inside an OnGUI call.
            if (_box == null)
            {
                _box = new GUIStyle(GUI.skin.box) { normal = { background = _bg } };
                _titleSt = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.97f, 0.80f, 0.45f) } };
                _head = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.90f, 0.72f, 0.40f) } };
                _cell = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.95f, 0.92f, 0.85f) } };
                _sub = new GUIStyle(GUI.skin.label) { normal = { textColor = new Color(0.78f, 0.75f, 0.68f) } };
                _small = new GUIStyle(_sub) { alignment = TextAnchor.MiddleLeft };
                _btn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
                _center = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.78f, 0.75f, 0.68f) } };
                _tipSt = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, wordWrap = true, normal = { background = _tipBg, textColor = new Color(0.95f, 0.92f, 0.85f) } };
                _badge = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.10f, 0.08f, 0.05f) } };
                _badgeWhite = new GUIStyle(_badge) { normal = { textColor = Color.white } };
                _headSmall = new GUIStyle(_head);
                _noteSt = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.MiddleLeft, wordWrap = true, normal = { background = Solid(new Color(0.16f, 0.30f, 0.18f, 0.9f)), textColor = new Color(0.85f, 0.95f, 0.85f) } };
            }
            // rozmiary czcionek ze skali panelu
            int Sz(float v) => Mathf.RoundToInt(v * k);
            _titleSt.fontSize = Sz(36);
            _head.fontSize = Sz(24);
            _cell.fontSize = Sz(20);
            _sub.fontSize = _small.fontSize = _noteSt.fontSize = _center.fontSize = _tipSt.fontSize = Sz(18);
            _btn.fontSize = Sz(20);
            _badge.fontSize = _badgeWhite.fontSize = _headSmall.fontSize = Sz(18);
        }

        /// <summary>
        /// IMGUI entry point from MagiaGuiGate. Outside the game the open flag is cleared directly
        /// rather than through Close.
        /// </summary>
        private void DrawGui()
        {
            if (!s_open) return;
            if (!MagiaHudGate.InGame) { s_open = false; return; }
            // Any exception while drawing logs and closes the panel, so one fault does not repeat
            // on every GUI event.
            try { Draw(); }
            catch (Exception e) { MagiaLog.Site("MagiaMyCirclesPanel.Draw", e); Close(); }
        }

        // wyśrodkowane 90 % okna, dopasowane nad HUD
        internal static Rect PanelRect(float sw, float sh)
        {
            // Example: on 1920x1080 this gives a 1728x972 box at (96, 54). FitAboveHud2 may then
            // move y and shrink h.
            var w = sw * 0.90f; var h = sh * 0.90f;
            var x = (sw - w) / 2f; var y = (sh - h) / 2f;
            MagiaHud2PanelRules.FitAboveHud2(sw, sh, 0f, ref y, ref h);
            return new Rect(x, y, w, h);
        }
        private void Draw()
        {
            // All sizes below are in unscaled pixels multiplied by k, which comes from the screen
            // height.
            var k = MagiaUiScaleRules.Panel(Screen.height);
            Styles(k);
            GUI.depth = MagiaGuiGate.DepthFor("MojeKregi");
            var panel = PanelRect(Screen.width, Screen.height);
            GUI.Box(panel, GUIContent.none, _box);
            var pad = 22f * k;
            var me = MePos();

            GUI.Label(new Rect(panel.x + pad, panel.y + 12f * k, panel.width - 2f * pad, 40f * k), "Moje kręgi w świecie", _titleSt);
            GUI.Label(new Rect(panel.x + pad, panel.y + 52f * k, panel.width - 2f * pad, 26f * k),
                "Mapa jak w grze (odkryte tereny, mgła na nieodkrytych)  •  kółko myszy = przybliż/oddal  •  przeciągnij = przesuń", _sub);

            var top = panel.y + 88f * k;
            var bottom = panel.yMax - 44f * k;
            // The list takes the larger of 380k px and 30% of the panel width. The map gets the
            // remaining width minus three paddings.
            var listW = Mathf.Max(380f * k, panel.width * 0.3f);
            var legendH = 74f * k;
            // The map height leaves room below it for the legend and a 10k gap, and the list spans
            // the full height from top to bottom.
            var map = new Rect(panel.x + pad, top, panel.width - listW - 3f * pad, bottom - top - legendH - 10f * k);
            var legend = new Rect(map.x, map.yMax + 10f * k, map.width, legendH);
            var list = new Rect(map.xMax + pad, top, listW, bottom - top);
            // The map is drawn before the list, so its wheel and drag handling consumes events
            // within its own rect before the list sees them.
            DrawMap(map, k, me);
            DrawLegend(legend, k);
            DrawList(list, k, me);
            GUI.Label(new Rect(panel.x, panel.yMax - 36f * k, panel.width, 28f * k),
                "[Esc] / prawy przycisk – zamknij  •  Usuń nie zamyka okna  •  słup usuwa się młotkiem", _center);
        }

        private void DrawList(Rect box, float k, Vector3 me)
        {
            var rowH = 76f * k;
            // The note box only reserves space when there is text to show.
            var noteH = string.IsNullOrEmpty(_note) ? 0f : 56f * k;
            GUI.Label(new Rect(box.x, box.y, box.width, ClusterPx * k), "Lista (najbliższe najpierw)", _head);
            // The scroll view's height excludes the heading, the note box and the 8k gap above
            // that box.
            var viewH = new Rect(box.x, box.y + 36f * k, box.width, box.height - 36f * k - noteH - (noteH > 0 ? 8f * k : 0f));
            if (_rows.Count == 0)
                GUI.Label(new Rect(viewH.x, viewH.y + 8f * k, viewH.width, 60f * k), "Brak postawionych kręgów i słupów w tym świecie.", _sub);

            // Content is 20k narrower than the view to leave room for the vertical scrollbar, and
            // at least as tall as the view so short lists do not collapse.
            var content = new Rect(0, 0, viewH.width - 20f * k, Mathf.Max(viewH.height, _rows.Count * rowH));
            _scroll = GUI.BeginScrollView(viewH, _scroll, content);
            // The removal is deferred until after EndScrollView, so _rows does not change while
            // the loop indexes it and the scroll view stays balanced.
            ZDOID remove = ZDOID.None;
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                // The 8k shortfall in height leaves a visible gap between row backgrounds.
                var rr = new Rect(0, i * rowH, content.width, rowH - 8f * k);
                bool sel = r.Id == _sel;
                GUI.DrawTexture(rr, sel ? _rowHi : _rowBg);
                var icon = 44f * k;
                Icon(new Rect(rr.x + 10f * k, rr.y + (rr.height - icon) / 2f, icon, icon), r, false);
                float tx = rr.x + icon + 22f * k;
                // Pillars have no delete button, so their name line uses the full width.
                float w = r.Pillar ? 0f : 96f * k;
                // The kind word is chosen as pillar first, then glyph marker when Glyph is set,
                // otherwise circle, followed by the horizontal distance from the player.
                GUI.Label(new Rect(tx, rr.y + 4f * k, rr.width - tx - w - 8f * k, ClusterPx * k), r.Name + "  •  " + (r.Pillar ? "słup" : (r.Glyph != GlyphKind.None ? "znak" : "krąg")) + "  •  " + DistText(Dist(me, r.Pos)), _cell);
                // pasek eitru w wierszu albo opis miejsca
                float sf = Fraction(r);
                if (sf >= 0f)
                {
                    // The bar keeps at least 40k px width on narrow lists. The 130k margin fits
                    // the "eitr" label and the percent text.
                    float barW = Mathf.Max(40f * k, rr.width - tx - w - 130f * k);
                    GUI.Label(new Rect(tx, rr.y + 36f * k, 50f * k, 26f * k), "eitr", _small);
                    var b = new Rect(tx + 46f * k, rr.y + 46f * k, barW, 10f * k);
                    Tint(b, new Color(0f, 0f, 0f, 0.55f));
                    Tint(new Rect(b.x, b.y, b.width * sf, b.height), EitrBlue);
                    GUI.Label(new Rect(b.xMax + 8f * k, rr.y + 36f * k, 80f * k, 26f * k), PercentText(sf), _small);
                }
                else GUI.Label(new Rect(tx, rr.y + 36f * k, rr.width - tx - 8f * k, 26f * k), r.WhereNow ?? "", _small);
                // słup nie ma przycisku Usuń (usuwa się młotkiem)
                if (!r.Pillar && GUI.Button(new Rect(rr.xMax - w - 8f * k, rr.y + 14f * k, w, rr.height - 28f * k), "Usuń", _btn))
                    remove = r.Id;
                else if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && rr.Contains(Event.current.mousePosition))
                {
                    // Clicking the row body, away from its button, selects the row and recentres
                    // the map at the current zoom.
                    _sel = r.Id;
                    CenterOn(r.Pos);
                    // Consumed so that later controls in this GUI pass ignore the same click.
                    Event.current.Use();
                }
            }
            GUI.EndScrollView();
            if (remove != ZDOID.None)
            {
                // The panel stays open, and the row disappears from the list at once without
                // waiting for the server.
                DoRemove(remove, me);
                // panel zostaje otwarty
            }
            if (noteH > 0f)
                GUI.Box(new Rect(box.x, box.yMax - noteH, box.width, noteH), "✓ " + _note, _noteSt);
        }

        // procent bez ułamków (0.58 → "58 %")
        internal static string PercentText(float f01)
        {
            // Example: 0.587 gives "59 %". Values outside 0..1 are clamped first, so 1.4 gives
            // "100 %" and -0.2 gives "0 %".
            return Mathf.RoundToInt(Mathf.Clamp01(f01) * 100f).ToString() + " %";
        }

        /// <summary>
        /// The description is built before the row is removed, since the row's fields are read from
        /// the list. The local list is updated before the request is sent.
        /// </summary>
        private void DoRemove(ZDOID id, Vector3 me)
        {
            var row = _rows.Find(r => r.Id == id);
            if (row == null) return;
            var desc = row.Name + " (" + (row.Where ?? "").ToLowerInvariant() + ", " + DistText(Dist(me, row.Pos)) + ")";
            RemoveLocal(_rows, id);
            if (_sel == id) _sel = ZDOID.None;
            // When DeleteConfirmedOn is set, the note says the removal is in progress, and
            // DeleteResult later replaces it with the outcome.
            _note = MagiaMyCircles.DeleteConfirmedOn
                ? "Usuwanie: " + desc
                : "Usunięto: " + desc + " – okno zostaje otwarte.";
            // A failing request is logged, and the optimistic note and local removal stay as they
            // are.
            try { MagiaMyCircles.RequestRemove(id); }
            catch (Exception e) { MagiaLog.Site("MagiaMyCirclesPanel.Remove", e); }
        }

        /// <summary>
        /// Ignored when the panel is closed. A refused or timed-out delete gets a text saying the
        /// list was refreshed, which assumes the caller refreshes it through Show.
        /// </summary>
        internal static void DeleteResult(bool accepted, bool timeout)
        {
            if (s_inst == null || !s_open) return;
            s_inst._note = accepted
                ? "Usunięto. Okno zostaje otwarte."
                : timeout
                    ? "Brak potwierdzenia serwera. Lista została odświeżona — możesz ponowić usuwanie."
                    : "Serwer nie pozwolił usunąć tego obiektu. Lista została odświeżona.";
        }

        // kwadrat albo kropka w podanym kolorze
        private void Mark(Rect r, Color c, bool square)
        {
            // GUI.color multiplies the white texture, so the tint decides the final colour. It is
            // restored so later controls are not tinted.
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, square ? _white : _dot);
            GUI.color = prev;
        }

        private void Tint(Rect r, Color c)
        {
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = prev;
        }

        /// <summary>
        /// Layers a light selection ring (optional), a gold outer shape, a dark inner shape inset
        /// by b, then the symbol at 68% of the size. Pillars are drawn as squares and everything
        /// else as dots.
        /// </summary>
        private void Icon(Rect r, Row row, bool selRing)
        {
            // The border is 8% of the icon width with a 2 px minimum. Example: a 44 px icon gets b
            // = 3.52, and its ring reaches 5.28 px beyond the edges.
            float b = Mathf.Max(2f, r.width * 0.08f);
            if (selRing) Mark(new Rect(r.x - b * 1.5f, r.y - b * 1.5f, r.width + b * 3f, r.height + b * 3f), new Color(1f, 0.92f, 0.7f), row.Pillar);
            Mark(r, new Color(0.83f, 0.68f, 0.4f), row.Pillar);
            Mark(new Rect(r.x + b, r.y + b, r.width - 2f * b, r.height - 2f * b), new Color(0.08f, 0.07f, 0.06f), row.Pillar);
            Texture2D sym = null;
            // A glyph marker uses its glyph icon, and other rows use the rune texture. A failed
            // lookup is logged and the icon is drawn without a symbol.
            try { sym = row.Glyph != GlyphKind.None ? MagiaGlyphIcon.Texture(row.Glyph) : MagiaRuneDisplay.GlyphTexture(row.Rune); }
            catch (Exception e) { MagiaLog.Site("MagiaMyCirclesPanel.Icon", e); }
            if (sym != null)
                GUI.DrawTexture(new Rect(r.x + r.width * 0.16f, r.y + r.height * 0.16f, r.width * 0.68f, r.height * 0.68f), sym, ScaleMode.ScaleToFit);
        }

        // prywatne pola Minimap
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> s_mapTexRef = SafeRef<Texture2D>("m_mapTexture");
        /// <summary>
        /// Explored bits for the local player's map. BuildMapLayers treats a null value here as "no
        /// map".
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> s_explRef = SafeRef<BitArray>("m_explored");
        /// <summary>
        /// Explored bits shared from others. This one may be null; fog then comes from the local
        /// bits alone.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, BitArray> s_explOthersRef = SafeRef<BitArray>("m_exploredOthers");

        /// <summary>
        /// Returns null instead of throwing when the field cannot be bound, and every caller checks
        /// for null before invoking the reference.
        /// </summary>
        private static AccessTools.FieldRef<Minimap, T> SafeRef<T>(string f)
        {
            try { return AccessTools.FieldRefAccess<Minimap, T>(f); }
            catch (Exception e) { MagiaLog.Site("MagiaMyCirclesPanel.SafeRef." + f, e); return null; }
        }

        /// <summary>
        /// Centres on the player and sizes the view to fit every row, with a minimum of 25 m. It
        /// clears the native-map failure flag so each fresh opening retries the material path.
        /// </summary>
        private void ResetView(Vector3 me)
        {
            _viewC = new Vector2(me.x, me.z);
            _viewHalf = Mathf.Max(MinViewHalf, MapRange(_rows, me));
            _nativeMapFailed = false;
            BuildMapLayers();
        }

        private void CenterOn(Vector3 p)
        {
            // przesunięcie widoku bez zmiany zoomu
            _viewC = new Vector2(p.x, p.z);
        }

        // teren + odkrycie z Minimap: m_mapTexture, m_explored/m_exploredOthers (m_textureSize², m_pixelSize m/px)
        private Texture _mapTex;
        /// <summary>
        /// The width and height of the Minimap textures in texels. It is copied from the Minimap on
        /// each layer build.
        /// </summary>
        private int _texSize;
        /// <summary>
        /// Meters per texel, used by WorldToUv and ClampHalf.
        /// </summary>
        private float _pixSize = 1f;
        /// <summary>
        /// Static, so the map-path log line is written once per process.
        /// </summary>
        private static bool s_loggedMap693;
        private Material _nativeMap;         // kopia materiału mapy vanilla
        /// <summary>
        /// The material the copy was made from. A different source on the next prepare forces a new
        /// copy.
        /// </summary>
        private Material _nativeMapSource;
        private bool _nativeMapReady;
        /// <summary>
        /// Once set, this stays set until ResetView. Until then the fog fallback is used without
        /// retrying the material.
        /// </summary>
        private bool _nativeMapFailed;
        /// <summary>
        /// Only a copy made by Instantiate is destroyed in ReleaseNativeMap.
        /// </summary>
        private bool _nativeMapOwned;
        /// <summary>
        /// Used as the source only when the large map image has no material.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, Material> s_nativeMapRef =
            SafeRef<Material>("m_mapLargeShader");
        // vanilla rysuje obraz mapy przez RawImage m_mapImageLarge i jego materiał
        private static readonly AccessTools.FieldRef<Minimap, RawImage> s_mapImageLargeRef =
            SafeRef<RawImage>("m_mapImageLarge");
        /// <summary>
        /// Global shader values that TryDrawNativeMap overrides for one draw and then restores.
        /// </summary>
        private static readonly int s_sunColorId = Shader.PropertyToID("_SunColor");
        private static readonly int s_ambientColorId = Shader.PropertyToID("_AmbientColor");
        private static readonly int s_sunDirId = Shader.PropertyToID("_SunDir");
        /// <summary>
        /// The forest mask and height textures are read by TryBuildTerrain alongside the map
        /// colours.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> s_maskTexRef = SafeRef<Texture2D>("m_forestMaskTexture");
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> s_heightTexRef = SafeRef<Texture2D>("m_heightTexture");
        private static bool s_loggedM2;
        /// <summary>
        /// Points at _terrainTex after a successful compose and is reset to null whenever the
        /// layers are rebuilt.
        /// </summary>
        private Texture2D _terrain;           // złożony teren
        private Texture2D _terrainTex;        // tekstura terenu z mgłą
        /// <summary>
        /// A 512x512 overlay, opaque where ground is unexplored. It is destroyed when the native
        /// material path is available.
        /// </summary>
        private Texture2D _fog;               // własna mgła (fallback bez materiału vanilla)

        /// <summary>
        /// The world-space map centre, holding x in .x and world z in .y.
        /// </summary>
        private Vector2 _viewC;
        /// <summary>
        /// Meters from the centre to the nearer edge of the map rect, because scale is based on the
        /// smaller side.
        /// </summary>
        private float _viewHalf = 100f;
        /// <summary>
        /// Keeps a pan going after the cursor leaves the map rect, until the mouse button is
        /// released.
        /// </summary>
        private bool _dragging;

        // pamięć klastrowania dla niezmienionego widoku
        private List<Vector2> _cachePts;
        /// <summary>
        /// Group ids parallel to _cachePts. The other cache fields record the view state they were
        /// computed for.
        /// </summary>
        private int[] _cacheGrp;
        private Vector2 _cacheViewC;
        private float _cacheViewHalf;
        private float _cacheK;
        private int _cacheRows;

        /// <summary>
        /// Reads size, texel scale, texture and explored bits from the Minimap. If the native
        /// material can be prepared, the map needs no fog texture; otherwise the fog overlay is
        /// rebuilt from the explored bits.
        /// </summary>
        private void BuildMapLayers()
        {
            _mapTex = null;
            _terrain = null;
            _nativeMapReady = false;
            var mm = Minimap.instance;
            if (mm == null) return;
            try
            {
                _texSize = mm.m_textureSize;
                _pixSize = mm.m_pixelSize;
                _mapTex = s_mapTexRef != null ? s_mapTexRef(mm) : null;
                var ex = s_explRef != null ? s_explRef(mm) : null;
                var ot = s_explOthersRef != null ? s_explOthersRef(mm) : null;
                // Without explored bits or a valid size, _mapTex is cleared so DrawMap shows the
                // text notice instead.
                if (ex == null || _texSize <= 0) { _mapTex = null; return; }

                bool nativeReady = TryPrepareNativeMap();
                _terrain = null;
                if (nativeReady)
                {
                    if (_fog != null) { UnityEngine.Object.Destroy(_fog); _fog = null; }
                    return;
                }
                if (_fog == null)
                {
                    // The fog texture is fixed at 512 px whatever the map size. Bilinear filtering
                    // softens the edge at that resolution.
                    _fog = new Texture2D(512, 512, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    _fog.filterMode = FilterMode.Bilinear;   // granice mgły rozmyte
                    _fog.wrapMode = TextureWrapMode.Clamp;
                }
                var px = new Color32[512 * 512];
                // Example: with a 2048 texel map the scale is 4, and fog pixel y = 0 samples texel
                // row 2, the middle of its 4-texel block.
                float scale = _texSize / 512f;
                bool[] erodedFog = null;
                int erodePx = MagiaMapFog.ErodePx;
                // Erosion is only computed when the configured pixel count is positive; otherwise
                // the raw bits are read per texel below.
                if (erodePx > 0) erodedFog = MagiaMapFogRules.Erode(MagiaMapFogRules.Merge(ex, ot, _texSize), _texSize, erodePx);
                byte fogAlpha = MagiaMapFogRules.FogAlpha(MagiaMapFog.Full);
                for (int y = 0; y < 512; y++)
                {
                    // Clamped, so rounding at the last fog row cannot index past the map.
                    int ty = Mathf.Min(_texSize - 1, (int)(y * scale + scale * 0.5f));
                    for (int x = 0; x < 512; x++)
                    {
                        int tx = Mathf.Min(_texSize - 1, (int)(x * scale + scale * 0.5f));
                        int i = ty * _texSize + tx;
                        // Without erosion, a texel counts as seen if either bit array has it set,
                        // and the length checks keep short arrays from throwing.
                        bool seen = erodedFog != null ? erodedFog[i] : (i < ex.Length && ex[i]) || (ot != null && i < ot.Length && ot[i]);
                        // Seen ground is fully transparent, and unseen ground is dark grey at the
                        // configured fog alpha.
                        px[y * 512 + x] = seen ? new Color32(0, 0, 0, 0) : new Color32(40, 40, 44, fogAlpha);
                    }
                }
                _fog.SetPixels32(px);
                _fog.Apply(false);
            }
            catch (Exception e) { _mapTex = null; _terrain = null; MagiaLog.Site("MagiaMyCirclesPanel.BuildMapLayers", e); }
        }

        // jednorazowy log ścieżki rysowania mapy
        private void LogMapOnce(string path, Material mat, float dayFrac = -1f)
        {
            // Static flag, so only the first path taken is logged, whichever it is.
            if (s_loggedMap693) return;
            s_loggedMap693 = true;
            try
            {
                string name = mat != null ? mat.name : "(none)";
                string tex = _terrain != null ? "terrain" : (_mapTex != null ? _mapTex.name : "null");
                string c = mat != null && mat.HasProperty("_Color") ? mat.GetColor("_Color").ToString() : "n/a";
                MagiaRunicznaPlugin.Log?.LogInfo("[752-map] path=" + path + " mat=" + name + " tex=" + tex
                    + " _Color=" + c + " dayFrac=" + dayFrac.ToString("0.00")
                    + " (M1: shared vanilla m_mapImageLarge material; ambient flat)");
            }
            catch (Exception e) { MagiaLog.Site("752-map", e); }
        }

        // świat (x,z) → UV 0..1 tekstury mapy (środek tekstury = (0,0) świata)
        internal static Vector2 WorldToUv(float x, float z, int texSize, float pixelSize)
        {
            // Texture centre equals world origin. Example: with size 2048 and 12 m per texel, x =
            // 0 maps to u = 0.5 and x = 12288 to u = 1. Size is kept at least 1 to avoid division
            // by zero.
            float size = Mathf.Max(1, texSize);
            return new Vector2((x / pixelSize + size / 2f) / size, (z / pixelSize + size / 2f) / size);
        }

        // minimum 25 m, maksimum cała mapa
        internal static float ClampHalf(float half, int texSize, float pixelSize)
        {
            // The upper limit is half the world width covered by the texture, for example 2048 x
            // 12 x 0.5 = 12288 m, or 10500 when the size is unknown.
            float max = texSize > 0 ? texSize * pixelSize * 0.5f : 10500f;
            return Mathf.Clamp(half, MinViewHalf, Mathf.Max(MinViewHalf, max));
        }

        // grupowanie w jednym przebiegu: punkty bliżej niż radius od pierwszego punktu grupy dostają jej numer
        internal static int[] Cluster(List<Vector2> pts, float radius)
        {
            // Greedy and single-pass: each unassigned point seeds a group and takes later points
            // within radius of the seed. Example: points at 0, 20 and 40 px with radius 30 give
            // groups {0, 20} and {40}. Ids run from 0 in the order of their first member.
            int[] root = new int[pts.Count];
            for (int i = 0; i < root.Length; i++) root[i] = -1;
            int c = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                if (root[i] >= 0) continue;
                root[i] = c;
                for (int j = i + 1; j < pts.Count; j++)
                    if (root[j] < 0 && (pts[j] - pts[i]).sqrMagnitude <= radius * radius) root[j] = c;
                c++;
            }
            return root;
        }

        // największy „ładny” odcinek nie dłuższy niż 1/5 szerokości widoku
        internal static float ScaleBarMeters(float viewWidthMeters)
        {
            // Example: a 1200 m wide view targets 240 m and gets 100 m. A view narrower than 50 m
            // still returns 10 m, which can exceed its one-fifth target.
            float target = viewWidthMeters * 0.2f;
            float[] nice = { 10f, 25f, 50f, 100f, 250f, 500f, 1000f, 2500f, 5000f };
            float best = nice[0];
            foreach (var n in nice) if (n <= target) best = n;
            return best;
        }

        private void DrawMap(Rect area, float k, Vector3 me)
        {
            GUI.DrawTexture(area, _mapBg);
            // Pixels per meter. Example: an 800x600 area with a 100 m half-extent gives 3 px/m.
            float scale = Mathf.Min(area.width, area.height) * 0.5f / _viewHalf;
            // Screen y grows downward, so world z is subtracted, which puts north at the top.
            Vector2 W2S(float x, float z) => new Vector2(area.center.x + (x - _viewC.x) * scale, area.center.y - (z - _viewC.y) * scale);

            if (_mapTex != null && _texSize > 0)
            {
                // These use the real width and height, so the longer side shows more than
                // _viewHalf meters.
                float halfU = area.width * 0.5f / scale;
                float halfV = area.height * 0.5f / scale;
                var uvMin = WorldToUv(_viewC.x - halfU, _viewC.y - halfV, _texSize, _pixSize);
                var uvMax = WorldToUv(_viewC.x + halfU, _viewC.y + halfV, _texSize, _pixSize);
                var uv = new Rect(uvMin.x, uvMin.y, uvMax.x - uvMin.x, uvMax.y - uvMin.y);
                // Returns true both when it drew and on non-repaint events, so the fallback is not
                // also drawn on those passes.
                if (TryDrawNativeMap(area, uv))
                {
                    LogMapOnce("native-mapLarge", _nativeMap);
                }
                else
                {
                    // fallback: tekstura mapy + własna mgła, bez tintu
                    var prev = GUI.color;
                    // Forced to white so any caller tint does not darken the map.
                    GUI.color = Color.white;
                    if (_mapTex != null)
                        GUI.DrawTextureWithTexCoords(area, _mapTex, uv, false);
                    // The fog texture shares the world mapping with the map texture, so the same
                    // UV rect lines it up.
                    if (_fog != null) GUI.DrawTextureWithTexCoords(area, _fog, uv);
                    GUI.color = prev;
                    LogMapOnce("mapTex+fog-fallback", null);
                }
            }
            else
            {
                GUI.Label(new Rect(area.x + 10f * k, area.y + 8f * k, area.width, 26f * k), "Mapa gracza niedostępna – same znaki", _small);
            }

            var ev = Event.current;
            bool inside = area.Contains(ev.mousePosition);
            if (inside && ev.type == EventType.ScrollWheel)
            {
                // The world point under the cursor, converted with the current scale before the
                // zoom changes it.
                Vector2 zoomCenter = new Vector2(_viewC.x + (ev.mousePosition.x - area.center.x) / scale, _viewC.y - (ev.mousePosition.y - area.center.y) / scale);
                // Wheel down zooms out by 1.25 and wheel up zooms in by 0.8, clamped by ClampHalf.
                float half = ClampHalf(_viewHalf * (ev.delta.y > 0 ? 1.25f : 0.8f), _texSize, _pixSize);
                float ratio = half / _viewHalf;
                _viewHalf = half;
                // punkt pod kursorem staje w miejscu
                _viewC = zoomCenter + (_viewC - zoomCenter) * ratio;
                ev.Use();
                // Returning skips markers for this event only; the following repaint draws them at
                // the new zoom.
                return;
            }
            // Any mouse release ends a drag, even outside the rect, and a fresh left press inside
            // resets the flag before a new drag starts.
            if (ev.rawType == EventType.MouseUp || (inside && ev.type == EventType.MouseDown && ev.button == 0)) _dragging = false;
            if (ev.type == EventType.MouseDrag && ev.button == 0 && (inside || _dragging))
            {
                _dragging = true;
                // Dragging right moves the centre west, and dragging down moves it north, so the
                // ground follows the cursor.
                _viewC += new Vector2(-ev.delta.x / scale, ev.delta.y / scale);
                ev.Use();
                return;
            }

            // klastrowanie tylko po zmianie widoku, skali albo liczby wierszy
            List<Vector2> pts; int[] grp;
            // The cache is keyed on view, zoom, scale and row count. Show clears it whenever the
            // rows are replaced.
            if (_cachePts != null && _cacheGrp != null && _cacheRows == _rows.Count
                && _cacheViewC == _viewC && Math.Abs(_cacheViewHalf - _viewHalf) < 0.0001f && Math.Abs(_cacheK - k) < 0.0001f)
            { pts = _cachePts; grp = _cacheGrp; }
            else
            {
                // Points are in screen pixels, so any pan, zoom or scale change needs new points
                // and groups.
                pts = new List<Vector2>(_rows.Count);
                foreach (var r in _rows) pts.Add(W2S(r.Pos.x, r.Pos.z));
                grp = Cluster(pts, ClusterPx * k);
                _cachePts = pts; _cacheGrp = grp; _cacheRows = _rows.Count;
                _cacheViewC = _viewC; _cacheViewHalf = _viewHalf; _cacheK = k;
            }
            int groups = 0;
            // The group count is the highest id plus one, because Cluster numbers groups
            // consecutively from 0.
            foreach (var id in grp) groups = Mathf.Max(groups, id + 1);

            Row tip = null;
            int badgeHover = -1, groupClick = -1;
            float iconPx = 26f * k;
            // Each group scans every row, so this is groups x rows per GUI event on a cache hit as
            // well.
            for (int gi = 0; gi < groups; gi++)
            {
                int n = 0, first = -1;
                Vector2 centroid = Vector2.zero;
                bool anySel = false;
                for (int pi = 0; pi < grp.Length; pi++)
                {
                    if (grp[pi] != gi) continue;
                    n++;
                    if (first < 0) first = pi;
                    centroid += pts[pi];
                    // The badge ring shows when any member of the group is the selected row.
                    anySel |= _rows[pi].Id == _sel;
                }
                centroid /= Mathf.Max(1, n);
                if (!area.Contains(centroid)) continue;   // grupy poza mapą pomijane
                // A lone row draws its full icon, and a group of two or more draws a numbered
                // badge.
                if (n == 1)
                {
                    var row = _rows[first];
                    var ir = new Rect(centroid.x - iconPx / 2f, centroid.y - iconPx / 2f, iconPx, iconPx);
                    Icon(ir, row, row.Id == _sel);
                    // pasek eitru pod ikoną
                    float f = Fraction(row);
                    if (f >= 0f)
                    {
                        var bar = new Rect(ir.x, ir.yMax + 3f * k, ir.width, 5f * k);
                        Tint(bar, new Color(0f, 0f, 0f, 0.7f));
                        Tint(new Rect(bar.x, bar.y, bar.width * f, bar.height), EitrBlue);
                    }
                    // Clicking a lone icon selects it later in this method without moving the
                    // view.
                    if (ev.type == EventType.MouseDown && ev.button == 0 && ir.Contains(ev.mousePosition)) tip = row;
                }
                else
                {
                    float pill = 34f * k;
                    var br = new Rect(centroid.x - pill / 2f, centroid.y - pill / 2f, pill, pill);
                    // jasna obwódka = w grupie jest zaznaczony znak
                    if (anySel) Mark(new Rect(br.x - 3f * k, br.y - 3f * k, pill + 6f * k, pill + 6f * k), new Color(1f, 0.92f, 0.7f), false);
                    Mark(br, new Color(0.83f, 0.68f, 0.4f), false);
                    GUI.Label(br, n.ToString(), _badge);
                    // Hovering only shows the tooltip; a click zooms into the group.
                    if (br.Contains(ev.mousePosition)) badgeHover = gi;
                    if (ev.type == EventType.MouseDown && ev.button == 0 && br.Contains(ev.mousePosition)) groupClick = gi;
                }
            }
            // pozycja gracza
            var meScreen = W2S(me.x, me.z);
            // The player arrow is drawn only when the player's position falls inside the map rect.
            if (area.Contains(meScreen))
            {
                float arrow = 24f * k;
                GUI.Label(new Rect(meScreen.x - arrow / 2f, meScreen.y - 14f * k, arrow, 28f * k), "▲", _badgeWhite);
            }

            // podpowiedź grupy po najechaniu
            if (badgeHover >= 0) DrawGroupTip(badgeHover, grp, ev.mousePosition, area, k);

            if (tip != null) { _sel = tip.Id; ev.Use(); }   // tylko zaznacz na liście, bez ruchu kamery
            else if (groupClick >= 0)
            {
                // Fits the view to the bounding box of the clicked group's world positions.
                // Example: members 60 m apart east-west and 80 m north-south give a diagonal of
                // 100 m, so the half-extent becomes 90 m.
                var min = new Vector2(float.MaxValue, float.MaxValue);
                var max = new Vector2(float.MinValue, float.MinValue);
                for (int pi = 0; pi < grp.Length; pi++)
                {
                    if (grp[pi] != groupClick) continue;
                    var w = new Vector2(_rows[pi].Pos.x, _rows[pi].Pos.z);
                    min = Vector2.Min(min, w);
                    max = Vector2.Max(max, w);
                }
                _viewC = (min + max) * 0.5f;
                _viewHalf = ClampHalf(Mathf.Max((max - min).magnitude * 0.9f, MinViewHalf), _texSize, _pixSize);
                ev.Use();
            }

            // zoom
            float bw = 36f * k;
            // Steps with the same factors as the wheel, but around the view centre rather than the
            // cursor.
            if (GUI.Button(new Rect(area.xMax - bw - 10f * k, area.y + 10f * k, bw, bw), "+", _btn)) _viewHalf = ClampHalf(_viewHalf * 0.8f, _texSize, _pixSize);
            if (GUI.Button(new Rect(area.xMax - bw - 10f * k, area.y + 16f * k + bw, bw, bw), "−", _btn)) _viewHalf = ClampHalf(_viewHalf * 1.25f, _texSize, _pixSize);
            // skala
            if (MagiaMapTerrain.ScaleOn) DrawScaleBar(area, k, scale);
            else
            {
                // The fallback scale line picks its length with the same helper as DrawScaleBar.
                float nice = ScaleBarMeters(area.width / scale);
                float pl = nice * scale;
                GUI.Label(new Rect(area.x + 12f * k, area.yMax - 52f * k, 400f * k, 26f * k), DistText(nice) + " (skala zmienia się z przybliżeniem)", _small);
                Tint(new Rect(area.x + 12f * k, area.yMax - 22f * k, pl, 4f * k), Color.white);
            }
            // The map is never rotated, so north is always up.
            GUI.Label(new Rect(area.xMax - 70f * k, area.yMax - 34f * k, 60f * k, 26f * k), "N ↑", _small);
        }

        // podpowiedź grupy: lista znaków w grupie
        private void DrawGroupTip(int gi, int[] grp, Vector2 at, Rect clip, float k)
        {
            // Members are listed in row order, which is nearest first.
            var members = new List<Row>();
            for (int pi = 0; pi < grp.Length; pi++) if (grp[pi] == gi) members.Add(_rows[pi]);
            float lineH = 28f * k;
            float w = 260f * k;
            float h = (members.Count + 2) * lineH + 12f * k;
            // The tooltip is shifted left or up only as far as needed to keep it inside the map's
            // right and bottom edges.
            var r = new Rect(Mathf.Min(at.x + 16f * k, clip.xMax - w), Mathf.Min(at.y, clip.yMax - h), w, h);
            GUI.Box(r, GUIContent.none, _tipSt);
            GUI.Label(new Rect(r.x + 10f * k, r.y + 4f * k, w, lineH), members.Count + " znaków blisko siebie", _headSmall);
            for (int i = 0; i < members.Count; i++)
            {
                float y = r.y + 6f * k + (i + 1) * lineH;
                Icon(new Rect(r.x + 10f * k, y + 3f * k, 22f * k, 22f * k), members[i], false);
                GUI.Label(new Rect(r.x + 40f * k, y, w - 50f * k, lineH), members[i].Name ?? "", _small);
            }
            GUI.Label(new Rect(r.x + 10f * k, r.yMax - lineH - 2f * k, w, lineH), "kliknij = przybliż do grupy", _small);
        }

        // legenda pod mapą
        private void DrawLegend(Rect a, float k)
        {
            // Item draws a swatch and its label, then moves x along by the swatch, a gap and the
            // given text width.
            GUI.DrawTexture(a, _rowBg);
            float x = a.x + 14f * k;
            float y = a.y + 10f * k;
            float s = 24f * k;
            void Item(Action<Rect> draw, string text, float tw)
            {
                draw(new Rect(x, y, s, s));
                GUI.Label(new Rect(x + s + 8f * k, y - 2f * k, tw, 28f * k), text, _small);
                x += s + 16f * k + tw;
            }
            // The swatches reuse Icon's gold and dark colours, so they match the markers on the
            // map.
            Item(r => { Mark(r, new Color(0.83f, 0.68f, 0.4f), false); Mark(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.08f, 0.07f, 0.06f), false); }, "krąg", 60f * k);
            Item(r => { Mark(r, new Color(0.83f, 0.68f, 0.4f), true); Mark(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(0.08f, 0.07f, 0.06f), true); }, "słup", 60f * k);
            Item(r => { Mark(r, new Color(0.83f, 0.68f, 0.4f), false); GUI.Label(r, "4", _badge); }, "grupa (liczba znaków)", 220f * k);
            Item(r => Tint(new Rect(r.x, r.y + r.height / 2f - 3f * k, r.width * 1.4f, 6f * k), EitrBlue), "   pasek = wypełnienie eitrem", 300f * k);
            Item(r => GUI.Label(r, "▲", _badgeWhite), "ty", 50f * k);
            GUI.Label(new Rect(a.x + 14f * k, a.y + 40f * k, a.width - 28f * k, 28f * k), "jasna obwódka = zaznaczony na liście  •  mgła = tereny jeszcze nieodkryte", _small);
        }

        /// <summary>
        /// Requires the option to be on, no earlier failure and a map texture. It prefers the
        /// material on the Minimap's large map image and falls back to the large-map shader field.
        /// A source without a _FogTex texture counts as unusable.
        /// </summary>
        private bool TryPrepareNativeMap()
        {
            _nativeMapReady = false;
            if (!MagiaMapTerrain.NativeOn || _nativeMapFailed || _mapTex == null) return false;
            try
            {
                var mm = Minimap.instance;
                Material source = null;
                try { var img = mm != null && s_mapImageLargeRef != null ? s_mapImageLargeRef(mm) : null; if (img != null) source = img.material; }
                catch (Exception e) { MagiaLog.Site("MagiaMyCirclesPanel.NativeMap.Img", e); }
                if (source == null) source = mm != null && s_nativeMapRef != null ? s_nativeMapRef(mm) : null;
                if (source == null || !source.HasProperty("_FogTex") || source.GetTexture("_FogTex") == null) return false;
                // The copy is reused while the source stays the same, so the material is not
                // instantiated on every rebuild.
                if (_nativeMap == null || _nativeMapSource != source)
                {
                    ReleaseNativeMap();
                    _nativeMap = UnityEngine.Object.Instantiate(source);
                    _nativeMap.hideFlags = HideFlags.HideAndDontSave;
                    _nativeMap.name = source.name;
                    _nativeMapOwned = true;
                    _nativeMapSource = source;
                }
                _nativeMapReady = true;
                return true;
            }
            catch (Exception e)
            {
                // A failure disables the material path until the next ResetView and frees any copy
                // made so far.
                _nativeMapFailed = true;
                ReleaseNativeMap();
                MagiaLog.Site("MagiaMyCirclesPanel.NativeMap.Prepare", e);
                return false;
            }
        }

        /// <summary>
        /// Copies the live properties, sets zoom and centre for the current view, forces day
        /// lighting, draws with Graphics.DrawTexture, and restores every global it changed.
        /// </summary>
        private bool TryDrawNativeMap(Rect area, Rect uv)
        {
            if (!_nativeMapReady || _nativeMap == null || _nativeMapSource == null) return false;
            // rysowanie tylko w Repaint
            if (Event.current.type != EventType.Repaint) return true;
            try
            {
                // właściwości zawsze z żywego materiału vanilla
                _nativeMap.CopyPropertiesFromMaterial(_nativeMapSource);
                // zoom wprost z wysokości UV
                float zoom = Mathf.Max(0.00001f, uv.height);
                _nativeMap.SetFloat("_zoom", zoom);
                // Example: a view showing 0.1 of the texture height gives _zoom 0.1 and _pixelSize
                // 2000.
                _nativeMap.SetFloat("_pixelSize", 200f / zoom);
                // The world x and z go into the x and z slots of a Vector4.
                _nativeMap.SetVector("_mapCenter", new Vector4(_viewC.x, 0f, _viewC.y, 0f));
                if (_nativeMapSource.HasProperty("_SharedFade") && _nativeMap.HasProperty("_SharedFade"))
                    _nativeMap.SetFloat("_SharedFade", _nativeMapSource.GetFloat("_SharedFade"));
                // jasne dzienne światło na czas rysowania, potem przywrócenie globali
                ForceDaylightMapMaterial(_nativeMap);
                // Clip-rect and stencil tests are turned off so UI masking state does not hide the
                // map.
                _nativeMap.DisableKeyword("UNITY_UI_CLIP_RECT");
                if (_nativeMap.HasProperty("_StencilComp")) _nativeMap.SetInt("_StencilComp", 8); // Always
                // These globals are captured first so the finally block can restore them exactly.
                var prevSun = Shader.GetGlobalColor(s_sunColorId);
                var prevAmb = Shader.GetGlobalColor(s_ambientColorId);
                var prevDir = Shader.GetGlobalVector(s_sunDirId);
                var prevFlat = RenderSettings.ambientLight;
                var prevMode = RenderSettings.ambientMode;
                var prevIntensity = RenderSettings.ambientIntensity;
                var sunnySun = new Color(1f, 0.96f, 0.88f, 1f);
                var neutralAmb = new Color(1f, 1f, 1f, 1f);
                var sunfallbackDir = new Vector4(0.4f, 0.85f, 0.35f, 0f);
                // Global sun, ambient and flat ambient are set to fixed daylight so the map does
                // not follow the time of day.
                Shader.SetGlobalColor(s_sunColorId, sunnySun);
                Shader.SetGlobalColor(s_ambientColorId, neutralAmb);
                Shader.SetGlobalVector(s_sunDirId, sunfallbackDir);
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = Color.white;
                RenderSettings.ambientIntensity = 1f;
                var prevTint = GUI.color;
                GUI.color = Color.white;
                try
                {
                    // Draws _mapTex over the area through the copied material, using the view's UV
                    // rect.
                    Graphics.DrawTexture(area, _mapTex, uv, 0, 0, 0, 0, Color.white, _nativeMap);
                    LogM2Once(area);
                }
                finally
                {
                    // Restores inside finally, so a failed draw cannot leave the scene lit by the
                    // forced values.
                    GUI.color = prevTint;
                    Shader.SetGlobalColor(s_sunColorId, prevSun);
                    Shader.SetGlobalColor(s_ambientColorId, prevAmb);
                    Shader.SetGlobalVector(s_sunDirId, prevDir);
                    RenderSettings.ambientLight = prevFlat;
                    RenderSettings.ambientMode = prevMode;
                    RenderSettings.ambientIntensity = prevIntensity;
                }
                return true;
            }
            catch (Exception e)
            {
                // Marks the material path failed, frees the copy and rebuilds layers so the fog
                // fallback exists. Returning false makes DrawMap use that fallback on this same
                // pass.
                _nativeMapFailed = true;
                ReleaseNativeMap();
                MagiaLog.Site("MagiaMyCirclesPanel.NativeMap.Draw", e);
                BuildMapLayers();
                return false;
            }
        }

        /// <summary>
        /// Logs the zoom, fade and lighting state once, after the first successful material draw.
        /// </summary>
        private void LogM2Once(Rect area)
        {
            if (s_loggedM2) return;
            s_loggedM2 = true;
            try
            {
                var mm = Minimap.instance;
                var img = mm != null && s_mapImageLargeRef != null ? s_mapImageLargeRef(mm) : null;
                var tint = img != null ? img.color : new Color(0f, 0f, 0f, 0f);
                float vanillaZoom = _nativeMapSource != null && _nativeMapSource.HasProperty("_zoom")
                    ? _nativeMapSource.GetFloat("_zoom") : -1f;
                float ourZoom = _nativeMap != null && _nativeMap.HasProperty("_zoom") ? _nativeMap.GetFloat("_zoom") : -1f;
                float sharedFade = _nativeMapSource != null && _nativeMapSource.HasProperty("_SharedFade")
                    ? _nativeMapSource.GetFloat("_SharedFade") : -1f;
                var log = MagiaRunicznaPlugin.Log;
                if (log == null) return;
                log.LogInfo("[757-map-M2] ours mat=" + (_nativeMap != null ? _nativeMap.name : "?")
                    + " zoom=" + ourZoom.ToString("0.####")
                    + " vanillaZoom=" + vanillaZoom.ToString("0.####")
                    + " SharedFade=" + sharedFade.ToString("0.##")
                    + " GUI.color=" + GUI.color.ToString()
                    + " imgTint=" + tint.ToString()
                    + " globalSun=" + Shader.GetGlobalColor(s_sunColorId).ToString()
                    + " globalAmb=" + Shader.GetGlobalColor(s_ambientColorId).ToString()
                    + " (forced day globals during DrawTexture; vanilla RawImage unlit)");
            }
            catch (Exception e) { MagiaLog.Site("757-map-M2", e); }
        }

        // dzienne kolory słońca i otoczenia w materiale mapy
        private static void ForceDaylightMapMaterial(Material mat)
        {
            // Both casings of the sun and ambient names are tried, and only properties the shader
            // has are set, so other map shaders pass unchanged.
            if (mat == null) return;
            try
            {
                var sun = new Color(1f, 0.96f, 0.88f, 1f);
                var amb = new Color(1f, 1f, 1f, 1f);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                if (mat.HasProperty("_sunColor")) mat.SetColor("_sunColor", sun);
                if (mat.HasProperty("_SunColor")) mat.SetColor("_SunColor", sun);
                if (mat.HasProperty("_AmbientColor")) mat.SetColor("_AmbientColor", amb);
                if (mat.HasProperty("_ambientColor")) mat.SetColor("_ambientColor", amb);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            }
            catch (Exception e) { MagiaLog.Site("MagiaMyCirclesPanel.ForceDaylightMapMaterial", e); }
        }

        /// <summary>
        /// The cleared state makes TryPrepareNativeMap build a new copy on its next success. A
        /// material this instance did not instantiate is never destroyed.
        /// </summary>
        private void ReleaseNativeMap()
        {
            _nativeMapReady = false;
            if (_nativeMapOwned && _nativeMap != null) Destroy(_nativeMap);
            _nativeMap = null;
            _nativeMapOwned = false;
            _nativeMapSource = null;
        }

        /// <summary>
        /// Flattens pixels to R, G, B, A bytes, four per pixel, in input order.
        /// </summary>
        private static byte[] ToBytes(Color32[] c)
        {
            var b = new byte[c.Length * 4];
            for (int i = 0, o = 0; i < c.Length; i++, o += 4)
            {
                b[o] = c[i].r;
                b[o + 1] = c[i].g;
                b[o + 2] = c[i].b;
                b[o + 3] = c[i].a;
            }
            return b;
        }

        // składa teren z mapy, wysokości, maski lasu i mgły odkrycia
        private bool TryBuildTerrain(BitArray ex, BitArray ot, byte fogA, int erode)
        {
            // The terrain is composed only when the Minimap's colour and height textures match the
            // map size and the height format is RHalf; any mismatch returns false with no terrain.
            _terrain = null;
            if (!MagiaMapTerrain.TerrainOn) return false;
            try
            {
                var mm = Minimap.instance;
                var tex = _mapTex as Texture2D;
                var height = mm != null && s_heightTexRef != null ? s_heightTexRef(mm) : null;
                var mask = mm != null && s_maskTexRef != null ? s_maskTexRef(mm) : null;
                int size = _texSize;
                if (tex == null || height == null || size <= 0 || tex.width != size || tex.height != size
                    || height.width != size || height.height != size || height.format != TextureFormat.RHalf) return false;

                var sw = Stopwatch.StartNew();
                byte[] hRaw = height.GetRawTextureData();
                // RHalf uses two bytes per texel, so any other raw length is rejected before the
                // copy.
                if (hRaw == null || hRaw.Length != size * size * 2) return false;
                var heights = new ushort[size * size];
                // Copies the raw half-float bits into ushorts without converting them.
                Buffer.BlockCopy(hRaw, 0, heights, 0, hRaw.Length);
                hRaw = null;
                var vanilla = ToBytes(tex.GetPixels32());
                var maskBytes = mask != null && mask.width == size && mask.height == size ? ToBytes(mask.GetPixels32()) : null;
                var fog = MagiaMapFogRules.Merge(ex, ot, size);
                bool[] eroded = MagiaMapFogRules.Erode(fog, size, erode);
                var composed = new byte[size * size * 4];
                // Compose fills RGBA32 bytes and returns the number of opened texels. A negative
                // result means failure.
                int opened = MagiaMapTerrainRules.Compose(composed, size, eroded, vanilla, maskBytes, heights, _pixSize, fogA);
                if (opened < 0) return false;
                // The texture is only recreated when the size changes; otherwise its pixels are
                // overwritten in place.
                if (_terrainTex == null || _terrainTex.width != size)
                {
                    if (_terrainTex != null) UnityEngine.Object.Destroy(_terrainTex);
                    _terrainTex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    _terrainTex.filterMode = FilterMode.Bilinear;
                    _terrainTex.wrapMode = TextureWrapMode.Clamp;
                }
                // The composed layout is size x size x 4 bytes, matching RGBA32 without mipmaps,
                // which LoadRawTextureData needs.
                _terrainTex.LoadRawTextureData(composed);
                _terrainTex.Apply(false, false); // bez mipmap
                _terrain = _terrainTex;
                // Logged once under its key, with the opened-pixel count and the elapsed
                // milliseconds.
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "mapateren.ok", string.Format("Mapa kręgów: teren złożony raz przy otwarciu ({0} odkrytych pikseli, {1} ms).", opened, sw.ElapsedMilliseconds), LogLevel.Warning);
                return true;
            }
            catch (Exception e)
            {
                _terrain = null;
                MagiaLog.Site("MagiaMyCirclesPanel.TryBuildTerrain", e);
                return false;
            }
        }

        // pasek skali: tło, tekst nad paskiem, znaczniki na końcach
        private void DrawScaleBar(Rect a, float k, float pxPerMeter)
        {
            // Example: at 2 px/m on a 900 px map the view is 450 m wide, so the bar shows 50 m and
            // is 100 px long.
            float nice = ScaleBarMeters(a.width / pxPerMeter);
            float pl = nice * pxPerMeter;
            string text = MagiaMapTerrainRules.ScaleText(nice);
            // The background is at least 70k px wide so the text fits over short bars.
            float w = Mathf.Max(pl, 70f * k) + 24f * k;
            var bg = new Rect(a.x + 10f * k, a.yMax - 56f * k, w, 46f * k);
            Tint(bg, new Color(0f, 0f, 0f, 0.6f));
            GUI.Label(new Rect(bg.x + 8f * k, bg.y + 2f * k, bg.width - 12f * k, 24f * k), text, _small);
            float barY = bg.yMax - 12f * k;
            float barX = bg.x + 12f * k;
            // A horizontal bar with a tick at each end. The right tick is pulled 2k px inside so
            // it ends on the bar.
            Tint(new Rect(barX, barY, pl, 3f * k), Color.white);
            Tint(new Rect(barX, barY - 5f * k, 2f * k, 13f * k), Color.white);
            Tint(new Rect(barX + pl - 2f * k, barY - 5f * k, 2f * k, 13f * k), Color.white);
        }
    }
}

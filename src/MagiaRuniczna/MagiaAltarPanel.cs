/*
 * Shows a modal IMGUI window for one altar piece, with its energy pool as an orb, a flight bar,
 * rune heart slots with add buttons, and anchor and light buttons. Open checks the local player,
 * other open UIs and area access. It then creates a single persistent GameObject carrying this
 * component if none exists, and stores the altar in static state that IsOpen, BlocksMenu and the
 * drawing code all read. Each frame, Update closes the window when the player dies, moves more
 * than 8 units away, or the altar stops being valid. DrawGui, registered with MagiaGuiGate in
 * Awake, draws one of three layouts: framed art, legacy design, or a centred box. Close clears the
 * target and restores the cursor state that Begin saved.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Panel ołtarza — jedno okno bez tabów.
    /// </summary>
    public sealed class MagiaAltarPanel : MonoBehaviour
    {
        /// <summary>
        /// The one component instance. Open creates it on first use and then reuses it for every
        /// later opening, so per-instance fields such as the cursor snapshot and cached styles
        /// outlive each individual opening.
        /// </summary>
        static MagiaAltarPanel s_instance;
        /// <summary>
        /// Frame on which Close last ran. It starts at -10 so that BlocksMenu is false at startup:
        /// at frame 0 the test is -10 &gt;= -1, which fails.
        /// </summary>
        static int s_closedFrame = -10;

        /// <summary>
        /// True while a cursor snapshot is held. Begin saves the cursor only when this is false,
        /// and RestoreCursor clears it, so one snapshot spans one open-to-close period even if Open
        /// is called again while the window is showing.
        /// </summary>
        bool _cursorSaved;
        bool _prevVisible;
        CursorLockMode _prevLock;
        /// <summary>
        /// Frame on which the window was last opened. Update passes it to MagiaPanelClose.Now, so
        /// the close check knows how long the window has been open.
        /// </summary>
        int _openedFrame;

        /// <summary>
        /// Altar currently shown; null means the window is closed. It is static, so the static
        /// Open/Close API and the instance drawing code share it without holding a reference to
        /// each other.
        /// </summary>
        internal static MagiaAltarPiece Target { get; private set; }

        /// <summary>
        /// Open only when the instance exists and a target is set. Close nulls Target but keeps the
        /// instance, so this turns false while the GameObject stays alive.
        /// </summary>
        internal static bool IsOpen => s_instance != null && Target != null;

        /// <summary>Modalny — blokuje menu innych paneli także w klatce tuż po zamknięciu.</summary>
        internal static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;

        /// <summary>
        /// Opens the window for an altar piece. It silently does nothing when the piece is null or
        /// invalid, when there is no local player, or when the grimoire, inventory, menu or map is
        /// open. That last check keeps two modal screens from fighting over the cursor.
        /// </summary>
        internal static void Open(MagiaAltarPiece pc)
        {
            if (pc == null || !pc.Valid)
            {
                return;
            }
            if (Player.m_localPlayer == null)
            {
                return;
            }
            if (GrimuarUI.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen())
            {
                return;
            }
            // Access defaults to allowed. If CheckAccess throws, the exception is logged and the
            // window still opens; only an explicit false from CheckAccess stops it.
            bool allow = true;
            try { allow = PrivateArea.CheckAccess(pc.transform.position, 0f, true, false); }
            catch (Exception e) { MagiaLog.Site("MagiaAltarPanel.Open", e); }
            if (!allow)
            {
                return;
            }

            // First use creates a named GameObject and adds this component, which triggers Awake
            // and the GUI registration there. Later calls skip this and reuse s_instance.
            if (s_instance == null)
            {
                GameObject go = new GameObject("MagiaOltarzPanel");
                // Keeps the panel object, and its registration, alive across scene loads, so it is
                // not recreated per scene.
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<MagiaAltarPanel>();
            }
            // Begin also runs when the window is already open, which switches the target to the
            // new altar and resets the opened frame without re-saving the cursor.
            s_instance.Begin(pc);
        }

        /// <summary>
        /// Closes the window. It is a no-op when nothing is open, so Update, DrawGui and the close
        /// buttons can all call it without checks.
        /// </summary>
        internal static void Close()
        {
            if (s_instance == null || Target == null)
            {
                return;
            }
            Target = null;
            // Recording the frame keeps BlocksMenu true for the closing frame and the next one.
            // For example, closing at frame 100 blocks at frame 101 (100 >= 100) and stops
            // blocking at frame 102 (100 >= 101 is false). This stops the same input that closed
            // the panel from opening another menu.
            s_closedFrame = Time.frameCount;
            // The target is cleared before the cursor is restored, so IsOpen already reports false
            // by the time the cursor state changes.
            s_instance.RestoreCursor();
        }

        void Begin(MagiaAltarPiece pc)
        {
            Target = pc;
            _openedFrame = Time.frameCount;
            // The cursor is saved only once per open period. Saving again after EnsureCursorFree
            // had unlocked it would record the freed state, and Close would then leave the cursor
            // free.
            if (!_cursorSaved)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _cursorSaved = true;
            }
            GrimuarUI.EnsureCursorFree();
        }

        /// <summary>
        /// Puts back the lock state and visibility saved in Begin. It does nothing if no snapshot
        /// is held, so a repeated Close cannot apply a stale snapshot.
        /// </summary>
        void RestoreCursor()
        {
            if (!_cursorSaved)
            {
                return;
            }
            // The flag is cleared before restoring, so a failure below still counts as consumed
            // and the next Begin takes a fresh snapshot.
            _cursorSaved = false;
            try
            {
                ZCursor.LockState = _prevLock;
                if (_prevVisible)
                {
                    ZCursor.Show();
                }
                else
                {
                    ZCursor.Hide();
                }
            }
            catch (Exception e)
            {
                // If the ZCursor wrapper throws, the saved values are written straight to Unity's
                // Cursor, so the player is not left with a freed cursor.
                MagiaLog.Site("MagiaAltarPanel.RestoreCursor", e);
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
        }

        void Awake()
        {
            // Registers DrawGui as the drawing callback with a predicate on Target, so the gate is
            // given the panel's open state through a closure over the static property instead of a
            // stored flag.
            MagiaGuiGate.Attach(gameObject, "Oltarz", () => Target != null, DrawGui);
        }

        /// <summary>
        /// Per-frame checks that close the window when it should no longer be shown. Drawing
        /// happens only in DrawGui.
        /// </summary>
        void Update()
        {
            if (Target == null)
            {
                return;
            }
            Player local = Player.m_localPlayer;
            // Closes when the player is missing or dead, the altar is invalid, or the player is
            // more than 8 units from the altar. The early return skips the cursor call below once
            // closed.
            if (local == null || local.IsDead() || !Target.Valid || Vector3.Distance(local.transform.position, Target.transform.position) > 8f)
            {
                Close();
                return;
            }
            // Closing requested through MagiaPanelClose, given the frame the window opened on.
            if (MagiaPanelClose.Now(_openedFrame))
            {
                Close();
                return;
            }
            // The cursor is freed again every open frame, so other code that re-locks it does not
            // take it away while the panel is shown.
            GrimuarUI.EnsureCursorFree();
        }

        // ============================================================ style
        float _scale = 1f;
        /// <summary>
        /// Styles and textures are built lazily in EnsureStyles. Only font sizes and fonts are
        /// refreshed each call.
        /// </summary>
        GUIStyle _box, _title, _value, _btn;
        Texture2D _bg, _edge, _slot, _iconAltar, _heartOn, _heartOff, _orb;
        GUIStyle _body, _muted, _section, _close;
        /// <summary>
        /// Each pair is a derived style and the source style it was cloned from, kept by Derived818
        /// so the derived copy is rebuilt only when its source object changes.
        /// </summary>
        GUIStyle _numSt818, _numSrc818, _plusSt818, _plusSrc818, _infoSt818, _infoSrc818, _remainSt818, _remainSrc818;

        /// <summary>
        /// Static textures and styles are shared by every draw path and by the static
        /// DrawPasekButton.
        /// </summary>
        static Texture2D s_chargeOrb;
        static GUIStyle s_btnGold;
        static GUIStyle s_btnHit;
        static Texture2D s_mistOrb;
        /// <summary>
        /// Raw mist pixels from MagiaAltarTexGen.OrbMist, read as 4 bytes per pixel in rows
        /// MistSrcW wide, which is how RebuildMistDisk indexes them.
        /// </summary>
        static byte[] s_mistSrc;
        static Color32[] s_mistPx;
        /// <summary>
        /// Holds the phase passed to the last RebuildMistDisk call. The -99 start value is outside
        /// the 0 to 1 range the parameter name suggests.
        /// </summary>
        static float s_mistPhase = -99f;
        /// <summary>
        /// Side length of the square disk texture built from the source. MistSrcW and MistSrcH must
        /// match the size requested from the generators, because the lookups clamp indices to these
        /// values.
        /// </summary>
        const int MistDiskN = 256;
        const int MistSrcW = 512;
        const int MistSrcH = 256;

        /// <summary>
        /// Builds a 1×1 texture of one colour, which GUI.DrawTexture stretches to fill any
        /// rectangle.
        /// </summary>
        static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Prepares textures and styles for this frame. The scale is recomputed on every call so a
        /// screen resize changes font sizes on the next draw. Textures and styles are created only
        /// when missing.
        /// </summary>
        void EnsureStyles()
        {
            _scale = MagiaStructureDesign.On ? MagiaStructureLayout.Scale(Screen.height) : MagiaUiScaleRules.Panel(Screen.height);
            // All textures are created together, so checking _bg alone tells whether the whole set
            // exists.
            if (_bg == null)
            {
                _bg = Solid(MagiaStructureDesign.On ? MagiaStructureDesign.Background : new Color(0.125f, 0.133f, 0.150f, 0.97f));
                _edge = Solid(MagiaStructureDesign.On ? MagiaStructureDesign.Bronze : new Color(0.31f, 0.32f, 0.345f, 1f));
                _slot = Solid(new Color(0.09f, 0.09f, 0.10f, 1f));
                _iconAltar = MagiaAltarModel.IconTexture(128);
                _heartOn = MagiaAltarModel.HeartTexture(true, 256);
                _heartOff = MagiaAltarModel.HeartTexture(false, 256);
                _orb = MagiaAltarModel.OrbTexture(128);
            }
            // Styles are rebuilt when missing or when _title is a placeholder named
            // "StyleNotFound".
            if (_title == null || (_title != null && _title.name == "StyleNotFound"))
            {
                // Returns early, leaving styles null, when the GUI skin is not ready yet. The next
                // DrawGui call retries.
                if (GUI.skin == null || GUI.skin.label == null || GUI.skin.box == null || GUI.skin.button == null)
                {
                    return;
                }
                _box = new GUIStyle(GUI.skin.box) { normal = { background = _bg } };
                _title = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(0.81f, 0.72f, 0.55f) } };
                _value = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, normal = { textColor = new Color(0.81f, 0.72f, 0.55f) } };
                _btn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
                _body = new GUIStyle(GUI.skin.label) { wordWrap = true, normal = { textColor = new Color(0.91f, 0.88f, 0.81f) } };
                _muted = new GUIStyle(_body) { normal = { textColor = new Color(0.68f, 0.68f, 0.65f) } };
                _section = new GUIStyle(_body) { fontStyle = FontStyle.Bold, normal = { textColor = MagiaStructureDesign.Gold } };
                _close = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, wordWrap = false, clipping = TextClipping.Overflow };
            }
            // Without styles nothing below can be set, so the caller goes on with null styles for
            // this frame.
            if (_title == null)
            {
                return;
            }
            if (MagiaStructureDesign.On)
            {
                MagiaStructureDesign.Button(_btn, _slot, _edge);
            }
            // Base sizes are multiplied by the scale and rounded. For example, at scale 1.5 the
            // title is 54, the section, value, button and close styles are 36, and body and muted
            // are 27.
            float titleSize = 36f, sectionSize = 24f, bodySize = 18f;
            _title.fontSize = Mathf.RoundToInt(titleSize * _scale);
            _section.fontSize = Mathf.RoundToInt(sectionSize * _scale);
            _value.fontSize = Mathf.RoundToInt(sectionSize * _scale);
            _btn.fontSize = Mathf.RoundToInt(sectionSize * _scale);
            _body.fontSize = Mathf.RoundToInt(bodySize * _scale);
            _muted.fontSize = Mathf.RoundToInt(bodySize * _scale);
            _close.fontSize = Mathf.RoundToInt(sectionSize * _scale);
            _close.wordWrap = false;
            _close.clipping = TextClipping.Overflow;
            // Fonts come from GamePanelSkin. The title font falls back to the body font, a null
            // font leaves the skin default, and any exception only skips the font step.
            try
            {
                GamePanelSkin.Ensure();
                Font body = GamePanelSkin.BodyFont;
                Font title = GamePanelSkin.TitleFont ?? body;
                if (title != null) _title.font = title;
                if (body != null)
                {
                    _section.font = body;
                    _value.font = body;
                    _btn.font = body;
                    _body.font = body;
                    _muted.font = body;
                    _close.font = body;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarPanel.EnsureStyles#font", e);
            }
            // The same gold is set for every state, so hovering or pressing the close label does
            // not change its colour.
            Color closeGold = MagiaStructureDesign.Gold;
            _close.normal.textColor = closeGold;
            _close.hover.textColor = closeGold;
            _close.active.textColor = closeGold;
            _close.focused.textColor = closeGold;
            _close.onNormal.textColor = closeGold;
            _close.onHover.textColor = closeGold;
        }

        /// <summary>
        /// Draws a border as four strips of thickness t lying inside r, across the top and bottom
        /// and down the left and right.
        /// </summary>
        static void Frame(Rect r, float t, Texture2D tex)
        {
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), tex);
        }

        /// <summary>
        /// Draws the window for the current target. It closes when the HUD reports the player is no
        /// longer in game. Otherwise it uses the framed layout when the frame art is loaded or the
        /// structure design is on; the centred classic box below is used only when neither holds.
        /// </summary>
        void DrawGui()
        {
            MagiaAltarPiece pc = Target;
            if (pc == null)
            {
                return;
            }
            if (!MagiaHudGate.InGame)
            {
                Close();
                return;
            }
            EnsureStyles();

            // DrawDesign checks PanelRama again and picks DrawRama. This branch sends the
            // frame-art case there even when the structure design is off.
            if (MagiaAltarLotAssets.PanelRama != null)
            {
                DrawDesign(pc);
                return;
            }

            if (MagiaStructureDesign.On)
            {
                DrawDesign(pc);
                return;
            }
            // Classic layout: a 560×700 box at scale 1, centred on the screen, with content laid
            // out top to bottom by advancing cy.
            float sc = _scale;
            float pad = 24f * sc;
            float w = 560f * sc;
            float h = 700f * sc;
            float x = (Screen.width - w) / 2f;
            float y = (Screen.height - h) / 2f;
            // May move y and shrink h so the box sits above the second HUD. The width and x
            // position are left as they are.
            MagiaHud2PanelRules.FitAboveHud2(Screen.width, Screen.height, 0f, ref y, ref h);
            Rect rect = new Rect(x, y, w, h);
            GUI.Box(rect, GUIContent.none, _box);
            // The border is at least 1 pixel thick at any scale.
            Frame(rect, Mathf.Max(1f, 1.5f * sc), _edge);

            float cx = rect.x + pad;
            float cw = rect.width - 2f * pad;
            float cy = rect.y + pad;

            const float iconSz = 84f;
            float iconS = iconSz * sc;
            GUI.DrawTexture(new Rect(cx, cy, iconS, iconS), _slot);
            if (_iconAltar != null)
            {
                GUI.DrawTexture(new Rect(cx + 6f * sc, cy + 6f * sc, iconS - 12f * sc, iconS - 12f * sc), _iconAltar, ScaleMode.ScaleToFit);
            }
            GUI.Label(new Rect(cx + iconS + 18f * sc, cy, cw - iconS - 18f * sc, iconS), "Ołtarz lotu", _title);
            // The anchor button is right-aligned in the header row and centred vertically against
            // the icon. At scale 1 it is 250×60 beside the 84-pixel icon, so it starts 12 pixels
            // down.
            MagiaAltarAnchor.DrawButton(pc, new Rect(cx + cw - 250f * sc, cy + (iconS - 60f * sc) / 2f, 250f * sc, 60f * sc), _btn);
            cy += iconS + 14f * sc;
            GUI.DrawTexture(new Rect(cx, cy, cw, Mathf.Max(1f, 2f * sc)), _edge);
            cy += 16f * sc;

            const float orbW = 250f;
            float orbS = orbW * sc;
            Rect orbR = new Rect(cx + (cw - orbS) / 2f, cy, orbS, orbS);
            // The inner orb size is the full orb box times the fraction from OrbScale. For
            // example, a fraction of 0.5 at scale 1 draws a 125-pixel orb inside the 250-pixel
            // box.
            float pool = pc.Pool;
            float cap = MagiaAltar.Cap;
            float frac = MagiaAltarRules.OrbScale(pool, cap);
            float bakedS = orbS * frac;
            // GUI.color tints every later draw call, so it is saved here and restored after the
            // orb and frame.
            Color prevCol = GUI.color;
            GUI.color = new Color(0.55f, 0.25f, 0.75f, 0.45f);
            // A translucent purple glow extends 14 pixels past each side of the orb box at scale
            // 1, making it 278 pixels wide.
            GUI.DrawTexture(new Rect(orbR.x - 14f * sc, orbR.y - 14f * sc, orbS + 28f * sc, orbS + 28f * sc), _orb);
            GUI.color = new Color(1f, 1f, 1f, 0.9f);
            GUI.DrawTexture(new Rect(orbR.center.x - bakedS / 2f, orbR.center.y - bakedS / 2f, bakedS, bakedS), _orb);
            GUI.color = new Color(0.62f, 0.45f, 0.75f, 0.9f);
            Frame(new Rect(orbR.center.x - orbS / 2f, orbR.center.y - orbS / 2f, orbS, orbS), Mathf.Max(1f, 1.2f * sc), _edge);
            GUI.color = prevCol;
            cy += orbS + 18f * sc;

            GUI.Label(new Rect(cx, cy, cw, 56f * sc), MagiaAltarRules.PoolText(pool, cap), _value);
            cy += 56f * sc + 8f * sc;

            // The flight flag is read from the ship's ZDO. It stays false when the altar has no
            // ship key, the ship ZDO is not found, or the lookup throws; the exception is logged
            // and drawing continues.
            bool flying = pc.Flying;
            bool lot = false;
            try
            {
                long sk, sz;
                if (pc.ShipKey(out sk, out sz))
                {
                    ZDO ship = MagiaShipAnchor.ShipZdo(sk, sz);
                    if (ship != null)
                    {
                        // Only a stored value of exactly 1 counts; a missing key gives the default
                        // 0.
                        lot = ship.GetInt("mr_lot_s", 0) == 1;
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarPanel.DrawGui#shift", e);
            }
            float barH = 48f * sc;
            MagiaAltarLotBar.Draw(new Rect(cx, cy, cw, barH), flying, lot, pool, cap);
            cy += barH + 14f * sc;

            // The heart row is centred using its total width. For example, with 3 hearts at scale
            // 1 the row is 3×78 + 2×18 = 270 pixels wide.
            int maxHearts = MagiaAltar.HeartsMax;
            int have = pc.Hearts;
            const float slotSz = 78f;
            float ss = slotSz * sc;
            float gap = 18f * sc;
            float slotsW = maxHearts * ss + (maxHearts - 1) * gap;
            Texture2D slotTex = MagiaAltarLotAssets.SlotKwadrat != null ? (Texture2D)MagiaAltarLotAssets.SlotKwadrat : _slot;
            for (int i = 0; i < maxHearts; i++)
            {
                Rect sr = new Rect(cx + (cw - slotsW) / 2f + i * (ss + gap), cy, ss, ss);
                GUI.DrawTexture(sr, slotTex, ScaleMode.StretchToFill);
                Frame(sr, Mathf.Max(1f, 1.2f * sc), _edge);
                // Slots with an index below the altar's heart count show the lit heart; the rest
                // show the unlit one.
                GUI.DrawTexture(new Rect(sr.x + 8f * sc, sr.y + 8f * sc, ss - 16f * sc, ss - 16f * sc), i < have ? _heartOn : _heartOff, ScaleMode.ScaleToFit);
            }
            cy += ss + 22f * sc;

            float dodajW = Mathf.Min(cw, 420f * sc);
            float dodajH = 60f * sc;
            Rect dodajR = new Rect(cx + (cw - dodajW) / 2f, cy, dodajW, dodajH);
            // The add button is disabled when a heart cannot be added now. The click is still
            // checked against the same value, so a press registered while disabled does not send a
            // request.
            bool dodajOk = pc.CanAddHeartNow();
            bool gui = GUI.enabled;
            GUI.enabled = dodajOk;
            bool bDodaj = GUI.Button(dodajR, "Dodaj Runiczne Serce", _btn);
            // GUI.enabled is global IMGUI state, so it is restored immediately and later controls
            // are not greyed out.
            GUI.enabled = gui;
            if (bDodaj && dodajOk)
            {
                pc.RequestHeart();
            }
        }

        /// <summary>
        /// Returns a copy of from with init applied, cached in cache. It returns GUIStyle.none when
        /// from is null.
        /// </summary>
        static GUIStyle Derived818(ref GUIStyle cache, ref GUIStyle src, GUIStyle from, Action<GUIStyle> init)
        {
            if (from == null)
            {
                return GUIStyle.none;
            }
            // The copy is rebuilt when none exists or when from is a different object than last
            // time, compared by reference. Changes to the same object's colours after the first
            // copy are not picked up.
            if (cache == null || src != from)
            {
                cache = new GUIStyle(from);
                init(cache);
                src = from;
            }
            // Size and font are copied on every call, so scale and font updates on the source
            // reach the derived style. Callers that want another size set it after this call.
            cache.fontSize = from.fontSize;
            cache.font = from.font;
            return cache;
        }

        // ============================================================ panel ramowy

        void DrawDesign(MagiaAltarPiece pc)
        {
            // Uses the frame-art layout when its texture is loaded; otherwise falls back to the
            // legacy box.
            if (MagiaAltarLotAssets.PanelRama != null)
            {
                DrawRama(pc);
                return;
            }
            DrawDesignLegacy(pc);
        }

        /// <summary>
        /// Lays the panel out over the frame texture. Every area comes from MagiaAltarLotLayout
        /// cells of the background rectangle, so content follows the art when the screen size
        /// changes.
        /// </summary>
        void DrawRama(MagiaAltarPiece pc)
        {
            float sc = _scale;
            // Moves a header strip down by 2 scaled pixels. The height shrinks by the same amount
            // but never below 1.
            Rect StripOpt(Rect cy) => new Rect(cy.x, cy.y + 2f * sc, cy.width, Mathf.Max(1f, cy.height - 2f * sc));

            Rect bg = MagiaAltarLotLayout.ContentRect(MagiaAltarLotLayout.ScreenArea());
            GUI.DrawTexture(bg, MagiaAltarLotAssets.PanelRama, ScaleMode.StretchToFill);
            // Padding is proportional to the background height. For example, it is 6 when the
            // background is 941 tall and 3 when it is half that.
            float pad = 6f * (bg.height / 941f);
            Rect titleCell = MagiaAltarLotLayout.Inset(MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellTitle), pad * 0.4f);
            Rect statChrome = MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellLeftStrip);
            Rect left = MagiaAltarLotLayout.Inset(MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellLeft), pad);
            Rect hStripR = MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellRight1Strip);
            Rect right1 = MagiaAltarLotLayout.Inset(MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellRight1), pad);
            Rect hStripH = MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellRight2Strip);
            Rect right2 = MagiaAltarLotLayout.Inset(MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellRight2), pad);
            Rect hStripK = MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellRight3Strip);
            Rect right3 = MagiaAltarLotLayout.Inset(MagiaAltarLotLayout.Cell(bg, MagiaAltarLotLayout.CellRight3), pad);

            // These alignments are set on the shared style objects and remain in effect after this
            // method, including for the other layouts drawn with the same styles.
            if (_section != null) _section.alignment = TextAnchor.MiddleCenter;
            if (_title != null) _title.alignment = TextAnchor.MiddleLeft;
            if (_muted != null) _muted.alignment = TextAnchor.MiddleCenter;
            if (_btn != null) _btn.alignment = TextAnchor.MiddleCenter;
            if (_body != null) _body.alignment = TextAnchor.MiddleCenter;

            float closeGap = 36f * sc;
            if (_close != null)
            {
                _close.wordWrap = false;
                _close.alignment = TextAnchor.MiddleRight;
                _close.clipping = TextClipping.Overflow;
            }
            // The close label is measured in its own style; a fixed 180×28 scaled size is used
            // when that style is missing.
            Vector2 closeText = _close == null ? new Vector2(180f * sc, 28f * sc) : _close.CalcSize(new GUIContent("Zamknij · Esc"));
            // The close area is at least 120×28 scaled pixels, padded 8 pixels wider and 4 taller
            // than the measured text.
            float closeWidth = Mathf.Max(closeText.x + 8f * sc, 120f * sc);
            float closeHeight = Mathf.Max(closeText.y + 4f * sc, 28f * sc);
            if (_title != null) _title.alignment = TextAnchor.MiddleLeft;
            // The title leaves room on the right for the close area, its gap and 16 scaled pixels,
            // so a long title cannot run under the close label.
            Rect titleArea = new Rect(titleCell.x + 10f * sc, titleCell.y,
                titleCell.width - closeWidth - closeGap - 16f * sc, titleCell.height);
            MagiaUiSkin.ShadowLabel(Px(titleArea), "Ołtarz lotu", _title);
            Rect closeArea = Px(new Rect(titleCell.xMax - closeWidth - closeGap, titleCell.y + (titleCell.height - closeHeight) * 0.5f, closeWidth, closeHeight));
            MagiaUiSkin.ShadowLabel(closeArea, "Zamknij · Esc", _close != null ? _close : _section);
            // An invisible button lies over the close label, so the label's look comes only from
            // ShadowLabel. The method returns right after Close so the rest of the panel is not
            // drawn for an altar that is no longer the target.
            if (GUI.Button(closeArea, GUIContent.none, GUIStyle.none))
            {
                Close();
                return;
            }

            float pool = pc.Pool;
            float cap = MagiaAltar.Cap;
            string unit = MagiaStructureDesign.Unit;
            bool flying = pc.Flying;
            bool lot = false;
            try
            {
                long sk, sz;
                if (pc.ShipKey(out sk, out sz))
                {
                    ZDO ship = MagiaShipAnchor.ShipZdo(sk, sz);
                    if (ship != null)
                    {
                        lot = ship.GetInt("mr_lot_s", 0) == 1;
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarPanel.DrawRama#shift", e);
            }
            // One state value from flying, the ship flag and the pool drives the bar header text
            // here and the bar drawn further down.
            MagiaAltarLotBarRules.State state = MagiaAltarLotBarRules.Of(flying, lot, pool, cap);

            MagiaUiSkin.ShadowLabel(Px(StripOpt(statChrome)), "Zapas energii", _section);
            MagiaUiSkin.ShadowLabel(Px(StripOpt(hStripR)), MagiaAltarLotBarRules.HeaderLabel(state), _section);
            int maxHearts = MagiaAltar.HeartsMax;
            int have = pc.Hearts;
            MagiaUiSkin.ShadowLabel(Px(StripOpt(hStripH)),
                "Runiczne Serca · " + have + " / " + maxHearts, _section);
            MagiaUiSkin.ShadowLabel(Px(StripOpt(hStripK)), "Kotwica statku", _section);

            // Lewa komórka: pierścień kuli z mgłą w otworze, pod nim zapas energii.
            float orbLabelH = 36f * sc;
            float orbGap = 10f * sc;
            // The ring's height follows its width through a fixed aspect ratio. The ring and the
            // pool label under it are then scaled down together if they do not fit in the left
            // cell.
            Texture2D ring = MagiaAltarLotAssets.KulaOkrag;
            float ringW = left.width * 0.99f;
            const float ringAspect = 0.97602737f;
            float ringH = ringW / ringAspect;
            float total = ringH + orbGap + orbLabelH;
            // Scales the ring to fit the cell. For example, with a cell 300 tall and a total of
            // 350, k is about 0.857, which shrinks the ring and sets the total to 300. The gap and
            // label heights are not scaled.
            if (total > left.height)
            {
                float k = left.height / total;
                ringW *= k;
                ringH *= k;
                total = left.height;
            }
            // The ring is never narrower than 64 scaled pixels, even when that makes it wider than
            // the cell.
            if (ringW < 64f * sc)
            {
                ringW = 64f * sc;
            }
            float ringY = left.y + (left.height - total) * 0.5f;
            float ringX = left.x + (left.width - ringW) * 0.5f;
            Rect ringR = new Rect(ringX, ringY, ringW, ringH);
            // When the ring texture exists, the ring's rectangle is fitted to the texture's
            // trimmed content size. The hole position below is measured within that fitted area,
            // not the raw rectangle.
            Rect fit = ringR;
            if (ring != null)
            {
                MagiaUiAspect.Trim(ring);
                Vector2 content = MagiaUiAspect.ContentSize(ring);
                fit = MagiaUiAspect.Fit(ringR, content.x, content.y);
            }
            Vector2 hole = MagiaAltarLotLayout.KulaHoleCentreInFit(fit);
            float holeDia = MagiaAltarLotLayout.KulaInnerDiaInFit(fit);
            Rect orbR = new Rect(hole.x - holeDia * 0.5f, hole.y - holeDia * 0.5f, holeDia, holeDia);
            // The orb is drawn before the ring so the ring art covers the orb's edge.
            DrawPanelOrbInRing(orbR, pool, cap, sc);
            if (ring != null)
            {
                MagiaUiAspect.DrawFit(ringR, ring);
            }
            // The pool label starts under the fitted ring's bottom edge, not under the raw ring
            // rectangle.
            float labelY = fit.yMax;
            Rect poolR = Px(new Rect(left.x, labelY + orbGap, left.width, orbLabelH));
            // The value style is shared, so its alignment is changed only around this one label
            // and then put back.
            TextAnchor prevAlign = _value != null ? _value.alignment : TextAnchor.MiddleCenter;
            if (_value != null)
            {
                _value.alignment = TextAnchor.UpperCenter;
            }
            MagiaUiSkin.ShadowLabel(poolR, MagiaAltarRules.PoolText(pool, cap) + " " + unit, _value);
            if (_value != null)
            {
                _value.alignment = prevAlign;
            }

            // The bar fills 95% of the cell's width and 92% of its height, centred. DrawNative
            // returns the rectangle it actually used, and the pool number is drawn over that
            // rectangle.
            float barW = right1.width * 0.95f;
            float barH = right1.height * 0.92f;
            Rect barR = MagiaAltarLotBar.DrawNative(new Rect(right1.x + (right1.width - barW) * 0.5f, right1.y + (right1.height - barH) * 0.5f, barW, barH), flying, lot, pool, cap);
            if (_value != null && barR.width > 8f)
            {
                GUIStyle numMid = Derived818(ref _numSt818, ref _numSrc818, _value, st =>
                {
                    st.alignment = TextAnchor.MiddleCenter;
                    st.fontStyle = FontStyle.Bold;
                });
                // The number is drawn at 85% of the value font size, at least 12. A size of 0
                // counts as 16. For example, 24 gives 20 and 0 gives 14, which is raised to 12.
                numMid.fontSize = Mathf.Max(12, Mathf.RoundToInt((_value.fontSize > 0 ? _value.fontSize : 16) * 0.85f));
                MagiaUiSkin.ShadowLabel(Px(barR), MagiaAltarRules.PoolText(pool, cap) + " " + unit, numMid);
            }

            // Slots are at most 110 scaled pixels and never taller than the cell minus 4. They run
            // left to right from the cell's left edge and are centred vertically.
            float slotSz = Mathf.Min(110f * sc, right2.height - 4f * sc);
            float slotGap = 10f * sc;
            Texture2D slotTex = MagiaAltarLotAssets.SlotKwadrat != null ? (Texture2D)MagiaAltarLotAssets.SlotKwadrat : _slot;
            bool wasEnabled = GUI.enabled;
            for (int i = 0; i < maxHearts; i++)
            {
                Rect sr = new Rect(right2.x + i * (slotSz + slotGap), right2.y + (right2.height - slotSz) * 0.5f,
                    slotSz, slotSz);
                if (slotTex != null)
                {
                    MagiaUiAspect.Draw(sr, slotTex);
                }
                if (i < have)
                {
                    Texture2D heart = _heartOn;
                    if (heart != null)
                    {
                        float heartPad = slotSz * 0.2f;
                        Rect hr = new Rect(sr.x + heartPad, sr.y + heartPad, slotSz - 2f * heartPad, slotSz - 2f * heartPad);
                        // The shared heart texture is switched to bilinear filtering before
                        // drawing, so the change also applies wherever else that texture is drawn.
                        if (heart.filterMode != FilterMode.Bilinear)
                        {
                            heart.filterMode = FilterMode.Bilinear;
                        }
                        GUI.DrawTexture(hr, heart, ScaleMode.ScaleToFit, true);
                    }
                }
                else
                {
                    // Each empty slot is its own "+" button. Any of them sends the same heart
                    // request, and all are disabled together when a heart cannot be added now.
                    bool canTap = pc.CanAddHeartNow();
                    GUI.enabled = wasEnabled && canTap;
                    // Falls back to the section style when the button style is missing. A change
                    // of source object makes Derived818 rebuild the cached "+" style.
                    GUIStyle plusMid = Derived818(ref _plusSt818, ref _plusSrc818, _btn ?? _section, st =>
                    {
                        st.alignment = TextAnchor.MiddleCenter;
                        st.fontStyle = FontStyle.Bold;
                    });
                    if (GUI.Button(Px(sr), "+", plusMid) && canTap)
                    {
                        pc.RequestHeart();
                    }
                    GUI.enabled = wasEnabled;
                }
            }
            // The remaining-time text starts 10 scaled pixels past the last slot and runs to the
            // cell's right edge, less a padding proportional to the background width.
            float infoX = right2.x + maxHearts * (slotSz + slotGap) + 10f * sc;
            float infoPad = 8f * (bg.width / 1672f);
            float infoW = right2.xMax - infoPad - infoX;
            string remain = MagiaAltarRules.FlightRemainLabel(have, pc.HeartSec, MagiaAltar.HeartSeconds, pool, MagiaAltar.Upkeep, flying);
            // The text is skipped when less than 40 scaled pixels remain, or when no body style
            // exists.
            if (infoW > 40f * sc && _body != null)
            {
                GUIStyle infoMid = Derived818(ref _infoSt818, ref _infoSrc818, _body, st =>
                {
                    st.alignment = TextAnchor.MiddleLeft;
                    st.wordWrap = true;
                    st.clipping = TextClipping.Clip;
                });
                // The info text is drawn at 92% of the body size, at least 11, with 0 counting as
                // 14. For example, 18 gives 16.56, which rounds to 17.
                infoMid.fontSize = Mathf.Max(11, Mathf.RoundToInt((_body.fontSize > 0 ? _body.fontSize : 14) * 0.92f));
                MagiaUiSkin.ShadowLabel(Px(new Rect(infoX, right2.y, infoW, right2.height)), remain, infoMid);
            }

            // The light button takes 36% of the row, at most 260 scaled pixels, on the right. The
            // anchor button or its disabled label fills the rest, minus a 10-pixel gap.
            float anchorW = Mathf.Min(right3.width * 0.36f, 260f * sc);
            Rect anchorR = new Rect(right3.x, right3.y, right3.width - anchorW - 10f * sc, right3.height);
            if (MagiaShipAnchor.On)
            {
                MagiaAltarAnchor.DrawButton(pc, Px(new Rect(anchorR.x, anchorR.y + 2f * sc, anchorR.width, anchorR.height - 4f * sc)), _btn);
            }
            else
            {
                MagiaUiSkin.ShadowLabel(Px(anchorR), "Kotwica wyłączona", _muted);
            }
            // The light button is drawn whether or not the ship anchor is on, and covers the
            // middle 60% of the row's height.
            MagiaShipLight.DrawButton(pc, Px(new Rect(right3.xMax - anchorW, right3.y + right3.height * 0.2f, anchorW, right3.height * 0.6f)), _btn);
        }

        /// <summary>Kula mgły w otworze pierścienia; pulsuje i jaśnieje wraz z zapasem energii.</summary>
        void DrawPanelOrbInRing(Rect r, float pool, float cap, float sc)
        {
            // The mist texture is built on first use. If building fails, the orb is simply not
            // drawn this frame.
            EnsureMistOrb();
            if (s_mistOrb == null)
            {
                return;
            }
            // Unscaled time keeps the pulse running when the game's time scale is changed.
            float pulse = MagiaAltarPanelMistRules.PulseScale(Time.unscaledTime);
            float bright = MagiaAltarPanelMistRules.FillBrightness(pool, cap);
            // The pulse scales the orb's size around the hole's centre, so it can grow past or
            // shrink inside the hole rectangle.
            float size = r.width * pulse;
            Color prev = GUI.color;
            // Pool-based brightness darkens the orb through the RGB tint while alpha stays at 1.
            GUI.color = new Color(bright, bright, bright, 1f);
            Rect dr = new Rect(r.center.x - size * 0.5f, r.center.y - size * 0.5f, size, size);
            GUI.DrawTexture(dr, s_mistOrb, ScaleMode.ScaleToFit, true);
            GUI.color = prev;
        }

        /// <summary>
        /// Builds the mist source and its disk texture once. When generation throws, the error is
        /// logged and the static fields stay null, so the next call tries again.
        /// </summary>
        static void EnsureMistOrb()
        {
            if (s_mistSrc != null && s_mistOrb != null)
            {
                return;
            }
            try
            {
                s_mistSrc = MagiaAltarTexGen.OrbMist(MistSrcW, MistSrcH);
                // The first disk is built with phase 0.
                RebuildMistDisk(0f);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarPanel.EnsureMistOrb", e);
            }
        }

        /// <summary>Rzutuje prostokątną teksturę mgły na tarczę kuli z miękką krawędzią.</summary>
        static void RebuildMistDisk(float phase01)
        {
            // Maps the rectangular source onto a disk as if it were wrapped around a sphere seen
            // from the front. It reuses the same texture and pixel buffer on every call, and the
            // phase shifts the horizontal lookup.
            try
            {
                if (s_mistSrc == null)
                {
                    return;
                }
                s_mistPhase = phase01;
                if (s_mistOrb == null)
                {
                    // Created with mipmaps, bilinear filtering and clamped edges. It is created
                    // once and later calls only overwrite its pixels.
                    Texture2D tex = new Texture2D(MistDiskN, MistDiskN, TextureFormat.RGBA32, true) { name = "OltarzKulaPanelMist" };
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.anisoLevel = 4;
                    s_mistOrb = tex;
                }
                // The buffer is reallocated only when missing or the wrong size, so repeated
                // rebuilds do not allocate.
                if (s_mistPx == null || s_mistPx.Length != MistDiskN * MistDiskN)
                {
                    s_mistPx = new Color32[MistDiskN * MistDiskN];
                }
                Color32[] px = s_mistPx;
                float phase = phase01;
                for (int y = 0; y < MistDiskN; y++)
                {
                    for (int x = 0; x < MistDiskN; x++)
                    {
                        // Pixel centres map to the range -1 to 1. For example, with 256 pixels, x
                        // = 0 gives about -0.996 and x = 255 about 0.996.
                        float nx = (x + 0.5f) / MistDiskN * 2f - 1f;
                        float ny = (y + 0.5f) / MistDiskN * 2f - 1f;
                        float dist = Mathf.Sqrt(nx * nx + ny * ny);
                        // Pixels outside the unit circle are left fully transparent.
                        if (dist >= 1f)
                        {
                            px[y * MistDiskN + x] = new Color32(0, 0, 0, 0);
                            continue;
                        }
                        // Depth of the sphere's surface at this point; nz is 1 at the centre and
                        // falls toward 0 at the rim.
                        float nz = Mathf.Sqrt(Mathf.Max(0f, 1f - dist * dist));
                        // Longitude as a 0 to 1 texture coordinate. At the centre, atan2(0, 1) is
                        // 0, so u is 0.5 plus the phase. The phase can push u past 1, which the
                        // next line wraps.
                        float u = 0.5f + Mathf.Atan2(nx, nz) / 6.2831855f + phase;
                        float uw = u - (float)Math.Floor(u);
                        // Latitude as a 0 to 1 coordinate: ny = 0 gives v = 0.5, ny = 1 gives 0
                        // and ny = -1 gives 1.
                        float v = 0.5f - Mathf.Asin(Mathf.Clamp(ny, -1f, 1f)) / 3.1415927f;
                        // The modulo and clamp keep the column inside the source, even when the
                        // wrapped uw rounds up to exactly 1.
                        int sx = Mathf.Clamp(Mathf.FloorToInt(uw * MistSrcW) % MistSrcW, 0, MistSrcW - 1);
                        // Byte offset of the source pixel: row times width plus column, times 4
                        // for RGBA.
                        int idx = (Mathf.Clamp(Mathf.FloorToInt(v * MistSrcH), 0, MistSrcH - 1) * MistSrcW + sx) * 4;
                        // The outer 10% of the radius fades to transparent. For example, dist 0.95
                        // gives alpha 0.5 × 255, about 127.
                        byte alpha = (byte)(dist > 0.9f ? Mathf.Clamp01((1f - dist) / 0.1f) * 255f : 255f);
                        // Colours darken slightly toward the rim, down to 92% at dist 1. The
                        // source alpha byte is not used; alpha comes only from the edge fade.
                        float shade = Mathf.Clamp01(1f - dist * dist * 0.08f);
                        byte r = (byte)(s_mistSrc[idx] * shade);
                        byte g = (byte)(s_mistSrc[idx + 1] * shade);
                        byte b = (byte)(s_mistSrc[idx + 2] * shade);
                        px[y * MistDiskN + x] = new Color32(r, g, b, alpha);
                    }
                }
                s_mistOrb.SetPixels32(px);
                // Recomputes mipmaps and keeps the texture readable, so later rebuilds can write
                // new pixels into it.
                s_mistOrb.Apply(true, false);
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarPanel.RebuildMistDisk", e);
            }
        }

        /// <summary>
        /// Rounds a rectangle to whole pixels, so text and edges land on the pixel grid instead of
        /// blurring between pixels.
        /// </summary>
        static Rect Px(Rect r) => new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width), Mathf.Round(r.height));

        /// <summary>
        /// Builds the shared gold label style and the invisible hit style used by DrawPasekButton.
        /// Each is rebuilt if missing or a "StyleNotFound" placeholder.
        /// </summary>
        void EnsureBtnStyles()
        {
            if (s_btnGold == null || s_btnGold.name == "StyleNotFound")
            {
                // The gold style copies the button style when it is usable, otherwise the value
                // style, otherwise the skin label. The gold colour and clear backgrounds are then
                // set on every state.
                GUIStyle baseStyle = _btn != null && _btn.name != "StyleNotFound" ? _btn : (_value ?? GUI.skin.label);
                s_btnGold = new GUIStyle(baseStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                    normal = { textColor = MagiaUiSkin.Gold, background = null },
                    hover = { textColor = MagiaUiSkin.Gold, background = null },
                    active = { textColor = MagiaUiSkin.Gold, background = null },
                    focused = { textColor = MagiaUiSkin.Gold, background = null },
                    onNormal = { textColor = MagiaUiSkin.Gold, background = null },
                    onHover = { textColor = MagiaUiSkin.Gold, background = null }
                };
            }
            // The gold text size follows the current button font size on every call.
            if (_btn != null)
            {
                s_btnGold.fontSize = _btn.fontSize;
            }
            if (s_btnHit == null || s_btnHit.name == "StyleNotFound")
            {
                // The hit style has no backgrounds, no visible text and zero border, padding and
                // margin, so the button covers exactly its rectangle and draws nothing.
                s_btnHit = new GUIStyle(GUI.skin.button)
                {
                    normal = { background = null, textColor = Color.clear },
                    hover = { background = null, textColor = Color.clear },
                    active = { background = null, textColor = Color.clear },
                    focused = { background = null, textColor = Color.clear },
                    onNormal = { background = null },
                    onHover = { background = null },
                    border = new RectOffset(0, 0, 0, 0),
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0)
                };
            }
        }

        /// <summary>Przycisk na grafice paska z napisem w złocie; zwraca true po kliknięciu.</summary>
        internal static bool DrawPasekButton(Rect box, string label)
        {
            // Draws the bar-button art, fitted to the box width at the texture's aspect ratio.
            // When the art is missing, the plain box is used as the clickable area.
            Texture2D tex = MagiaAltarLotAssets.PrzyciskPasek;
            Rect r = box;
            if (tex != null)
            {
                Vector2 size = MagiaUiAspect.ContentSize(tex);
                // The height is clamped to at least 1 before dividing, so an empty content size
                // cannot divide by zero.
                r = MagiaUiAspect.FitWidth(box, size.x / Mathf.Max(1f, size.y));
                // Hovering tints the art with values above 1, which brightens it; outside hover it
                // is drawn untinted.
                bool hover = r.Contains(Event.current.mousePosition);
                Color prev = GUI.color;
                GUI.color = hover ? new Color(1.18f, 1.14f, 1.08f, 1f) : Color.white;
                Texture2D trimmed = MagiaUiAspect.Trim(tex);
                GUI.DrawTexture(r, trimmed != null ? trimmed : tex, ScaleMode.StretchToFill, true);
                GUI.color = prev;
            }
            // If EnsureBtnStyles has not run, a minimal invisible hit style and a plain gold label
            // style are created here, so this static method works on its own.
            if (s_btnHit == null)
            {
                s_btnHit = new GUIStyle(GUI.skin.button)
                {
                    normal = { background = null, textColor = Color.clear },
                    hover = { background = null, textColor = Color.clear },
                    active = { background = null, textColor = Color.clear }
                };
            }
            // The invisible button takes the click, and the label is drawn afterwards on top of
            // the same rectangle. A null label is drawn as empty text.
            bool clicked = GUI.Button(r, GUIContent.none, s_btnHit);
            if (s_btnGold == null)
            {
                s_btnGold = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, normal = { textColor = MagiaUiSkin.Gold } };
            }
            MagiaUiSkin.ShadowLabel(r, label ?? "", s_btnGold);
            return clicked;
        }

        /// <summary>
        /// Legacy pool orb. It is scaled by OrbScale and centred in rr, with a faint purple glow 8%
        /// larger drawn behind it.
        /// </summary>
        void DrawPanelOrb(Rect rr, float pool, float cap, float sc)
        {
            EnsureChargeOrb();
            if (s_chargeOrb == null)
            {
                return;
            }
            float frac = MagiaAltarRules.OrbScale(pool, cap);
            float size = rr.width * frac;
            Rect orbR = new Rect(rr.center.x - size * 0.5f, rr.center.y - size * 0.5f, size, size);
            Color prev = GUI.color;
            GUI.color = new Color(0.7f, 0.3f, 0.95f, 0.22f);
            float glow = size * 1.08f;
            GUI.DrawTexture(new Rect(rr.center.x - glow * 0.5f, rr.center.y - glow * 0.5f, glow, glow), s_chargeOrb, ScaleMode.ScaleToFit, true);
            GUI.color = Color.white;
            GUI.DrawTexture(orbR, s_chargeOrb, ScaleMode.ScaleToFit, true);
            GUI.color = prev;
        }

        /// <summary>
        /// Builds the legacy orb texture once, with the same sphere projection as the mist disk but
        /// with no phase and no rim darkening.
        /// </summary>
        static void EnsureChargeOrb()
        {
            if (s_chargeOrb != null)
            {
                return;
            }
            try
            {
                int n = 256;
                byte[] src = MagiaAltarTexGen.Orb(MistSrcW, MistSrcH);
                Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "OltarzKulaPanelCharge" };
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.anisoLevel = 4;
                Color32[] px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                {
                    for (int x = 0; x < n; x++)
                    {
                        float nx = (x + 0.5f) / n * 2f - 1f;
                        float ny = (y + 0.5f) / n * 2f - 1f;
                        float dist = Mathf.Sqrt(nx * nx + ny * ny);
                        if (dist >= 1f)
                        {
                            px[y * n + x] = new Color32(0, 0, 0, 0);
                            continue;
                        }
                        float nz = Mathf.Sqrt(Mathf.Max(0f, 1f - dist * dist));
                        float u = 0.5f + Mathf.Atan2(nx, nz) / 6.2831855f;
                        float v = 0.5f - Mathf.Asin(Mathf.Clamp(ny, -1f, 1f)) / 3.1415927f;
                        int sx = Mathf.Clamp(Mathf.FloorToInt(u * MistSrcW) % MistSrcW, 0, MistSrcW - 1);
                        int idx = (Mathf.Clamp(Mathf.FloorToInt(v * MistSrcH), 0, MistSrcH - 1) * MistSrcW + sx) * 4;
                        // The fade starts at 92% of the radius, so dist 0.96 gives alpha 0.5 ×
                        // 255, about 127.
                        byte alpha = (byte)(dist > 0.92f ? Mathf.Clamp01((1f - dist) / 0.08f) * 255f : 255f);
                        px[y * n + x] = new Color32(src[idx], src[idx + 1], src[idx + 2], alpha);
                    }
                }
                tex.SetPixels32(px);
                // The second true makes the texture non-readable after upload. That is possible
                // here because this texture, unlike the mist disk, is never rewritten.
                tex.Apply(true, true);
                s_chargeOrb = tex;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarPanel.EnsureChargeOrb", e);
            }
        }

        // ============================================================ panel bez ramy (legacy)

        void DrawDesignLegacy(MagiaAltarPiece pc)
        {
            // Legacy layout when the frame art is absent. It uses the same pool, bar, heart and
            // anchor content stacked in one column, with the box size taken from
            // MagiaStructureLayout.
            float sc = _scale;
            float pad = 26f * sc;
            float gap = 18f * sc;
            float w = MagiaStructureLayout.AltarWidth(Screen.width, sc);
            float h = MagiaStructureLayout.AltarHeight(Screen.height, sc);
            Rect rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(rect, GUIContent.none, _box);
            Frame(rect, Mathf.Max(1f, sc), _edge);

            float cx = rect.x + pad;
            float cy = rect.y + pad;
            float cw = w - 2f * pad;
            float closeW = 128f * sc;
            GUI.Label(new Rect(cx, cy, cw - closeW - gap, 58f * sc), "Ołtarz lotu", _title);
            // The close control here is a real button in the close style. It returns right after
            // Close, so nothing is drawn for the cleared target.
            if (GUI.Button(new Rect(rect.xMax - pad - closeW, cy + 8f * sc, closeW, 42f * sc), "Zamknij · Esc", _close))
            {
                Close();
                return;
            }
            cy += 58f * sc + gap;

            float pool = pc.Pool;
            float cap = MagiaAltar.Cap;
            string unit = MagiaStructureDesign.Unit;
            bool flying = pc.Flying;
            // Same ship-flag lookup as the other layouts: false on a missing ship key, a missing
            // ZDO or an exception.
            bool lot = false;
            try
            {
                long sk, sz;
                if (pc.ShipKey(out sk, out sz))
                {
                    ZDO ship = MagiaShipAnchor.ShipZdo(sk, sz);
                    if (ship != null)
                    {
                        lot = ship.GetInt("mr_lot_s", 0) == 1;
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaAltarPanel.DrawDesignLegacy#shift", e);
            }

            // The orb is at most 220 scaled pixels and at most 55% of the content width.
            float orbS = Mathf.Min(220f * sc, cw * 0.55f);
            DrawPanelOrb(new Rect(cx + (cw - orbS) * 0.5f, cy, orbS, orbS), pool, cap, sc);
            cy += orbS + 12f * sc;
            GUI.Label(new Rect(cx, cy, cw, 40f * sc), MagiaAltarRules.PoolText(pool, cap) + " " + unit, _value);
            cy += 44f * sc;
            MagiaAltarLotBar.Draw(new Rect(cx, cy, cw, 40f * sc), flying, lot, pool, cap);
            cy += 52f * sc;

            int maxHearts = MagiaAltar.HeartsMax;
            int have = pc.Hearts;
            float slotSz = 62f * sc;
            float slotGap = 10f * sc;
            Texture2D slotTex = MagiaAltarLotAssets.SlotKwadrat != null ? (Texture2D)MagiaAltarLotAssets.SlotKwadrat : _slot;
            bool wasEnabled = GUI.enabled;
            for (int i = 0; i < maxHearts; i++)
            {
                // The heart slots start at the left content edge instead of being centred.
                Rect sr = new Rect(cx + i * (slotSz + slotGap), cy, slotSz, slotSz);
                if (slotTex != null)
                {
                    MagiaUiAspect.Draw(sr, slotTex);
                }
                if (i < have)
                {
                    Texture2D heart = _heartOn;
                    if (heart != null)
                    {
                        // A heart fills 85% of its slot, inset 7.5% on each side.
                        GUI.DrawTexture(new Rect(sr.x + slotSz * 0.075f, sr.y + slotSz * 0.075f, slotSz * 0.85f, slotSz * 0.85f), heart, ScaleMode.ScaleToFit, true);
                    }
                }
                else
                {
                    bool canTap = pc.CanAddHeartNow();
                    GUI.enabled = wasEnabled && canTap;
                    GUIStyle plusMid = Derived818(ref _plusSt818, ref _plusSrc818, _btn, st =>
                    {
                        st.alignment = TextAnchor.MiddleCenter;
                        st.fontStyle = FontStyle.Bold;
                    });
                    if (GUI.Button(Px(sr), "+", plusMid) && canTap)
                    {
                        pc.RequestHeart();
                    }
                    GUI.enabled = wasEnabled;
                }
            }
            cy += slotSz + 8f * sc;

            // The remaining-time text comes from the heart count, seconds on the current heart,
            // seconds per heart, the pool, upkeep and whether the ship is flying.
            string remain = MagiaAltarRules.FlightRemainLabel(have, pc.HeartSec, MagiaAltar.HeartSeconds, pool, MagiaAltar.Upkeep, flying);
            if (_body != null)
            {
                // This layout keeps its own cached derived style, separate from the framed
                // layout's info style, because the two use different alignment and clipping.
                MagiaUiSkin.ShadowLabel(Px(new Rect(cx, cy, cw, 36f * sc)), remain, Derived818(ref _remainSt818, ref _remainSrc818, _body, st =>
                {
                    st.alignment = TextAnchor.MiddleLeft;
                    st.wordWrap = true;
                }));
            }
            cy += 44f * sc;

            if (MagiaShipAnchor.On)
            {
                // The anchor button spans the full content width and appears only when the ship
                // anchor is on.
                MagiaAltarAnchor.DrawButton(pc, new Rect(cx, cy, cw, 48f * sc), _btn);
            }
            // The light button sits 56 scaled pixels lower and is drawn whether or not the anchor
            // is on.
            MagiaShipLight.DrawButton(pc, new Rect(cx, cy + 56f * sc, Mathf.Min(cw, 260f * sc), 44f * sc), _btn);
        }
    }
}

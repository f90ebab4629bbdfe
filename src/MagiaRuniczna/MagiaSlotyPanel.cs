/*
 * An IMGUI component draws equipment cells and six bar cells, each tied to a fixed position in the
 * local player's inventory grid, plus a camera-rendered portrait of the player. Ensure creates one
 * persistent instance. Update syncs the extra slots on a timer and fires Alt+digit bar keys.
 * LateUpdate renders the portrait into a RenderTexture that OnGUI later draws. OnGUI rebuilds the
 * layout from the HUD on every call, draws each cell through DrawSlot and passes mouse-downs to
 * Click, which works on InventoryGui's private drag fields through reflection. The static rects
 * s_panel and s_bar are refilled on each OnGUI call, and OverPanel reads them for other code.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Sloty panel: a 6x5 equipment grid beside the open inventory, plus the six bar slots
    // (Jedzenie 123 · Szybki 456) drawn over the HUD's quick row and bound to Alt + 1-6.
    // All slots are live: every click routes through Inventory/Player natives.
    internal class MagiaSlotyPanel : MonoBehaviour
    {
        /// <summary>
        /// The one instance made by Ensure; while it is non-null, later Ensure calls do nothing.
        /// </summary>
        private static MagiaSlotyPanel s_inst;
        private static Rect s_panel;     // last drawn editor, for drop-outside test
        private static Rect s_bar;       // last drawn bottom bar, for the same test
        /// <summary>
        /// True only while the last OnGUI pass drew the full editor (inventory open). It is reset
        /// at the start of every pass, so OverPanel turns false as soon as the editor stops
        /// drawing.
        /// </summary>
        private static bool s_shown;

        /// <summary>
        /// Unscaled time of the next allowed extra-slot sync. It starts at 0, so the first eligible
        /// frame syncs at once.
        /// </summary>
        private float _syncAt;
        /// <summary>
        /// Time of the next refresh of the cached renderer list, so GetComponentsInChildren runs at
        /// most once a second.
        /// </summary>
        private float _layersAt;
        /// <summary>
        /// Renderers under the player, cached by RenderPreview. _oldLayers keeps each one's layer
        /// at the same index for the restore step.
        /// </summary>
        private Renderer[] _parts;
        private int[] _oldLayers;
        /// <summary>
        /// Layer the portrait camera culls to; the player's renderers sit on it only for the length
        /// of one Render call.
        /// </summary>
        private const int PreviewLayer = 31;
        private Camera _cam;
        private RenderTexture _rt;
        private Texture2D _bg;
        private GUIStyle _num;
        private GUIStyle _lbl;
        private const int Cols = 6;
        private const int Rows = 5;
        /// <summary>
        /// Set by DrawSlot when the mouse is over a filled cell, and consumed by DrawTooltip later
        /// in the same OnGUI pass.
        /// </summary>
        private ItemDrop.ItemData _hover;
        private GUIStyle _tip;
        /// <summary>
        /// The item InventoryGui is dragging, read again at the start of each OnGUI pass; it stays
        /// null while the inventory is closed.
        /// </summary>
        private ItemDrop.ItemData _drag;
        /// <summary>
        /// Cell-frame UV taken from the HUD art on each pass; a zero width makes DrawSlot fall back
        /// to a plain dark fill.
        /// </summary>
        private Rect _frameUv;

        /// <summary>
        /// Idempotent. DontDestroyOnLoad keeps the object and its component alive across scene
        /// loads.
        /// </summary>
        internal static void Ensure()
        {
            if (s_inst != null) return;
            GameObject go = new GameObject("MR_SlotyPanel");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<MagiaSlotyPanel>();
        }

        // --- bar keys: Alt + 1-6 use the item in the matching bar slot ------------------------
        internal static readonly MagiaSlotyRules.Slot[] BarSlots = new MagiaSlotyRules.Slot[]
        {
            MagiaSlotyRules.Slot.Jedzenie1,
            MagiaSlotyRules.Slot.Jedzenie2,
            MagiaSlotyRules.Slot.Jedzenie3,
            MagiaSlotyRules.Slot.Szybki1,
            MagiaSlotyRules.Slot.Szybki2,
            MagiaSlotyRules.Slot.Szybki3
        };
        /// <summary>
        /// Pairs by index with BarSlots: Alpha1 uses Jedzenie1, and so on up to Alpha6, which uses
        /// Szybki3.
        /// </summary>
        internal static readonly KeyCode[] BarKeyCodes = new KeyCode[]
            { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6 };

        // grid cell per Order entry: left column, right column, bottom row
        private static readonly int[] Col = new int[] { 0, 0, 0, 0, 5, 5, 5, 5, 0, 1, 2, 3, 4, 5 };
        /// <summary>
        /// Col and Row run parallel to Order: entry i sits at column Col[i], row Row[i]. For
        /// example, index 4 (Pas) lands at column 5, row 0, and index 8 (Dodatek3) at column 0, row
        /// 4. Columns 1-4 of rows 0-3 hold no cell; the portrait is drawn there.
        /// </summary>
        private static readonly int[] Row = new int[] { 0, 1, 2, 3, 0, 1, 2, 3, 4, 4, 4, 4, 4, 4 };
        /// <summary>
        /// The first four entries, the left column, are the only cells drawn while the inventory is
        /// closed.
        /// </summary>
        private static readonly MagiaSlotyRules.Slot[] Order = new MagiaSlotyRules.Slot[]
        {
            MagiaSlotyRules.Slot.Glowa,
            MagiaSlotyRules.Slot.Klatka,
            MagiaSlotyRules.Slot.Nogi,
            MagiaSlotyRules.Slot.Peleryna,
            MagiaSlotyRules.Slot.Pas,
            MagiaSlotyRules.Slot.Blyskotka,
            MagiaSlotyRules.Slot.Dodatek,
            MagiaSlotyRules.Slot.Dodatek2,
            MagiaSlotyRules.Slot.Dodatek3,
            MagiaSlotyRules.Slot.Amunicja1,
            MagiaSlotyRules.Slot.Amunicja2,
            MagiaSlotyRules.Slot.Amunicja3,
            MagiaSlotyRules.Slot.Rozne1,
            MagiaSlotyRules.Slot.Rozne2
        };
        /// <summary>
        /// Shared buffer for GetWorldCorners in BesideInventory, reused on every call.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];
        /// <summary>
        /// Reflection handle on InventoryGui.SetupDragItem(ItemData, Inventory, int); it is null if
        /// the lookup finds nothing, which EndDrag checks.
        /// </summary>
        private static readonly MethodInfo s_setupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
            new Type[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) }, null);

        private void Update()
        {
            try
            {
                // auto-sync of the extra slots every 0.5s while Sloty or the added slots are active.
                if (Time.unscaledTime >= _syncAt && Player.m_localPlayer != null
                    && (MagiaSloty.Active || MagiaSlotyExtra.HasAdded))
                {
                    // Unscaled time keeps the half-second sync running even when the game's time
                    // scale is zero.
                    _syncAt = Time.unscaledTime + 0.5f;
                    MagiaSlotyExtra.Sync(Player.m_localPlayer);
                }

                // The sync above can run while Sloty is inactive (when extra slots were added);
                // the bar keys cannot.
                if (!MagiaSloty.Active) return;
                // Only Alt+digit is handled here, so digit presses without Alt are left alone.
                if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) return;
                // Skip while rune drawing, a hotkey-gated text field, the console or chat could
                // own the keyboard.
                if (MagiaRuneDraw.InkActive || MagiaHotkeyGate.Typing || Console.IsVisible()
                    || (Chat.instance != null && Chat.instance.HasFocus())) return;
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead()) return;
                Inventory inv = p.GetInventory();
                // Each key is checked on its own with GetKeyDown, so two digits pressed in the
                // same frame both fire.
                for (int i = 0; i < BarKeyCodes.Length; i++)
                {
                    if (!Input.GetKeyDown(BarKeyCodes[i])) continue;
                    int x, y;
                    // The bar uses whatever item sits at the slot's grid position; an empty cell
                    // does nothing.
                    MagiaSlotyRules.Pos(BarSlots[i], out x, out y);
                    ItemDrop.ItemData it = inv.GetItemAt(x, y);
                    if (it != null) p.UseItem(inv, it, true);
                }
            }
            catch (Exception e) { MagiaLog.Site("Sloty.BarKeys", e); }
        }

        // --- vanilla-input coexistence ----------------------------------------------------
        // Our rects own the mouse where they are; patches ask this before letting a drop through.
        internal static bool OverPanel()
        {
            if (!s_shown) return false;
            Vector3 m = Input.mousePosition;
            // Input.mousePosition has a bottom-left origin, while GUI rects are top-left, so y is
            // flipped. For example, at a screen height of 1080, mouse y 100 becomes GUI y 980.
            Vector2 mp = new Vector2(m.x, Screen.height - m.y);
            // s_bar stays Rect.zero unless the inventory was open on the last OnGUI pass.
            return s_panel.Contains(mp) || s_bar.Contains(mp);
        }

        /// <summary>
        /// Harmony prefix form: returning false skips the original drop-outside handling while the
        /// mouse is over the panel or bar.
        /// </summary>
        internal static bool DropOutsidePre() { return !OverPanel(); }

        internal static bool Shown
        {
            // Also needs Sloty active, since s_shown keeps its last value until the next OnGUI
            // pass.
            get { return s_shown && MagiaSloty.Active; }
        }

        internal static Rect Area
        {
            // The padded panel rect from the last OnGUI pass, returned even when the panel is not
            // shown.
            get { return s_panel; }
        }

        static bool InvOpen
        {
            get { return InventoryGui.instance != null && InventoryGui.IsVisible(); }
        }

        static MagiaHudLayoutRules.Layout Hud()
        {
            // Falls back to a size of 0.61 when the config entry is missing.
            float size = MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f;
            return MagiaHudLayoutRules.Compute(Screen.width, Screen.height, size, MagiaExtraSlotsDrive.FoodElementSpace());
        }

        // Panel sits above the HUD's left frame (or the game panel, whichever is higher);
        // with a container open it parks to the right of the player grid instead.
        Rect PanelRect(out float cell, MagiaHudLayoutRules.Layout L)
        {
            // k scales from a 1080-pixel reference height; at 1440 rows, k ≈ 1.333 and a cell is
            // 92 pixels.
            float k = Screen.height / 1080f;
            cell = 69f * k;
            float gap = 6f * k;
            // At 1080p: w = 69*6 + 6*5 = 444 and h = 69*5 + 6*4 = 369.
            float w = cell * Cols + gap * (Cols - 1);
            float h = cell * Rows + gap * (Rows - 1);
            float x = Screen.width * 0.006f;
            // Without a usable left frame, the top anchor falls to 86% of the screen height.
            float top = L.LeftFrame.H > 1f ? L.LeftFrame.Y : Screen.height * 0.86f;
            if (L.Gp.H > 1f && L.Gp.Y < top) top = L.Gp.Y;
            // The panel ends 14*k above the anchor. For example, with top 900 at 1080p, bottom is
            // 886 and y = 886 - 369 = 517, held at 4 or more.
            float bottom = top - 14f * k;
            float y = Mathf.Max(4f, bottom - h);
            float bx, by;
            if (BesideInventory(gap, out bx, out by))
            {
                x = bx;
                // The clamp keeps the whole panel on screen vertically when it parks beside the
                // container view.
                y = Mathf.Clamp(by, 4f, Screen.height - h - 4f);
            }
            return new Rect(x, y, w, h);
        }

        // corners[0] = bl, [1] = tl, [2] = tr, [3] = br (world), y-up.
        static bool BesideInventory(float gap, out float x, out float y)
        {
            // The outs are zeroed first so they are set on every early return.
            x = y = 0f;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || !gui.IsContainerOpen() || gui.m_player == null) return false;
            // The code uses the player grid's corners as screen pixels with y up.
            gui.m_player.GetWorldCorners(s_corners);
            // The panel starts three gaps to the right of the grid's top-right corner.
            x = s_corners[2].x + gap * 3f;
            // Flips the grid's top edge into GUI top-left coordinates.
            y = Screen.height - s_corners[1].y;
            // If that spot is off the left edge or past 80% of the width, false sends PanelRect
            // back to its HUD placement.
            return x > 0f && x < Screen.width * 0.8f;
        }

        Rect CellRect(Rect pr, float cell, int i)
        {
            // Recovers the gap from the panel width, giving the same value PanelRect used: (444 -
            // 414) / 5 = 6 at 1080p.
            float gap = (pr.width - cell * Cols) / (Cols - 1);
            // Example: i = 4 (column 5, row 0) gives x = pr.x + 5 * 75 and y = pr.y at 1080p.
            return new Rect(pr.x + Col[i] * (cell + gap), pr.y + Row[i] * (cell + gap), cell, cell);
        }

        void LateUpdate()
        {
            try
            {
                // The portrait is rendered only while the editor can show it, and LateUpdate runs
                // before OnGUI draws _rt.
                if (!MagiaSloty.Active || !InvOpen || Player.m_localPlayer == null) return;
                RenderPreview(Player.m_localPlayer);
            }
            catch (Exception e) { MagiaLog.Site("Sloty.Preview", e); }
        }

        // Portrait: move the player's renderers onto PreviewLayer for one manual camera render
        // into _rt, then restore their layers.
        void RenderPreview(Player player)
        {
            // Created lazily at 256x384 with a 16-bit depth buffer, then reused on every render.
            if (_rt == null)
            {
                _rt = new RenderTexture(256, 384, 16, RenderTextureFormat.ARGB32);
                _rt.Create();
            }
            if (_cam == null)
            {
                GameObject go = new GameObject("MR_SlotyCam");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _cam = go.AddComponent<Camera>();
                // Kept disabled so it renders only on the manual Render call below.
                _cam.enabled = false;
                _cam.clearFlags = CameraClearFlags.SolidColor;
                // Clearing to transparent leaves only the silhouette over the panel background.
                _cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                _cam.fieldOfView = 24f;
                _cam.nearClipPlane = 0.3f;
                // The clip range covers the 5.2 m distance used below.
                _cam.farClipPlane = 8f;
            }
            // Refreshed each second, so renderers that appear or vanish (inactive ones are
            // excluded) are picked up within a second.
            if (Time.unscaledTime >= _layersAt || _parts == null)
            {
                _layersAt = Time.unscaledTime + 1f;
                _parts = player.GetComponentsInChildren<Renderer>(false);
            }
            // The buffer only grows; a shorter renderer list reuses the larger array.
            if (_oldLayers == null || _oldLayers.Length < _parts.Length)
                _oldLayers = new int[_parts.Length];
            for (int i = 0; i < _parts.Length; i++)
            {
                Renderer part = _parts[i];
                // Destroyed renderers compare equal to null and are skipped both here and in the
                // restore loop.
                if (part == null) continue;
                _oldLayers[i] = part.gameObject.layer;
                part.gameObject.layer = PreviewLayer;
            }
            // The camera sees only PreviewLayer, which now holds the player's renderers.
            _cam.cullingMask = 1 << PreviewLayer;
            Transform pt = player.transform;
            Vector3 target = pt.position + Vector3.up * 1f;
            // The camera aims at a point 1 m above the player's origin from 5.2 m along the
            // player's forward and 0.15 m higher, so it faces the front of the character.
            _cam.transform.position = target + pt.forward * 5.2f + Vector3.up * 0.15f;
            _cam.transform.LookAt(target);
            _cam.targetTexture = _rt;
            // The finally block restores every saved layer and detaches the texture even if Render
            // throws, so renderers are never left on PreviewLayer.
            try
            {
                _cam.Render();
            }
            finally
            {
                for (int i = 0; i < _parts.Length; i++)
                {
                    Renderer part = _parts[i];
                    if (part != null) part.gameObject.layer = _oldLayers[i];
                }
                _cam.targetTexture = null;
            }
        }

        void OnGUI()
        {
            try
            {
                // OnGUI runs once per GUI event (layout, repaint, input), and each pass resets and
                // then refills the shared state.
                s_shown = false;
                s_bar = Rect.zero;
                // A lower GUI.depth draws above OnGUI output from components with a higher depth.
                GUI.depth = -870;
                if (!MagiaSloty.Active) return;
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead()) return;
                if (Menu.IsVisible() || Minimap.IsOpen() || MagiaHudGate.Loading || MagiaHudGate.ConsoleOpen) return;
                Inventory inv = p.GetInventory();
                if (inv == null) return;

                // A single white pixel, tinted through GUI.color, serves every solid fill.
                if (_bg == null)
                { _bg = new Texture2D(1, 1); _bg.SetPixel(0, 0, Color.white); _bg.Apply(); }
                // Styles are built lazily inside OnGUI because GUI.skin can only be read there.
                if (_num == null)
                {
                    _num = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight, fontStyle = FontStyle.Bold };
                    _lbl = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft };
                    try
                    {
                        Font body = GamePanelSkin.BodyFont;
                        if (body != null) { _num.font = body; _lbl.font = body; }
                    }
                    catch (Exception fe) { MagiaLog.Site("Sloty.Font", fe); }
                }

                // The editor shows only while the native inventory is open; otherwise just the
                // first four equipment cells and the bar slots are drawn.
                bool open = InvOpen;
                // Cleared on every pass so a finished drag leaves no highlight behind.
                _drag = null;
                if (open)
                {
                    try
                    {
                        InventoryGui gui = InventoryGui.instance;
                        // m_dragItem is private, so it is read through Traverse; a failure only
                        // logs and leaves _drag null.
                        if (gui != null) _drag = Traverse.Create(gui).Field<ItemDrop.ItemData>("m_dragItem").Value;
                    }
                    catch (Exception de) { MagiaLog.Site("Sloty.DragRead", de); }
                }

                MagiaHudLayoutRules.Layout hud = Hud();
                float cell;
                Rect pr = PanelRect(out cell, hud);
                // The hit rect adds 6 pixels around the cells; OverPanel tests against it.
                s_panel = new Rect(pr.x - 6f, pr.y - 6f, pr.width + 12f, pr.height + 12f);
                s_shown = open;
                // At 1080p (cell 69), the numbers use size 17 (16.56 rounded) and the labels size
                // 12 (11.73 rounded).
                _num.fontSize = Mathf.RoundToInt(cell * 0.24f);
                _lbl.fontSize = Mathf.RoundToInt(cell * 0.17f);

                if (open)
                {
                    // frame
                    Rect m = new Rect(pr.x - 8f, pr.y - 8f, pr.width + 16f, pr.height + 16f);
                    GUI.color = new Color(0.07f, 0.06f, 0.05f, 0.78f);
                    GUI.DrawTexture(m, _bg);
                    // At least 2 pixels thick; at 1080p, 69*0.04 = 2.76.
                    float b = Mathf.Max(2f, cell * 0.04f);
                    GUI.color = new Color(0.55f, 0.36f, 0.18f, 0.95f);
                    GUI.DrawTexture(new Rect(m.x, m.y, m.width, b), _bg);
                    GUI.DrawTexture(new Rect(m.x, m.yMax - b, m.width, b), _bg);
                    GUI.DrawTexture(new Rect(m.x, m.y, b, m.height), _bg);
                    GUI.DrawTexture(new Rect(m.xMax - b, m.y, b, m.height), _bg);
                    GUI.color = new Color(0.25f, 0.16f, 0.08f, 0.95f);
                    // Darker 1-pixel lines sit just inside the top and bottom borders.
                    GUI.DrawTexture(new Rect(m.x + b, m.y + b, m.width - 2f * b, 1f), _bg);
                    GUI.DrawTexture(new Rect(m.x + b, m.yMax - b - 1f, m.width - 2f * b, 1f), _bg);
                    GUI.color = Color.white;

                    // silhouette between the left and right columns
                    Rect first = CellRect(pr, cell, 0);
                    // Index 7 (Dodatek2) is column 5, row 3, so the portrait fills columns 1-4
                    // from the top of row 0 to the bottom of row 3. At 1080p it is 375 - 69 - 8 =
                    // 298 pixels wide.
                    Rect last = CellRect(pr, cell, 7);
                    Rect portrait = new Rect(first.xMax + 4f, first.y, last.x - first.xMax - 8f, last.yMax - first.y);
                    // _rt is null until LateUpdate has rendered at least once.
                    if (_rt != null) GUI.DrawTexture(portrait, _rt, ScaleMode.ScaleToFit, true);
                }

                int nSlots = open ? Order.Length : 4;
                // Computed before the loop because DrawSlot reads _frameUv.
                _frameUv = FrameUv(hud);
                for (int i = 0; i < nSlots; i++)
                    DrawSlot(p, inv, Order[i], CellRect(pr, cell, i), open, true);

                Rect bar = Rect.zero;
                for (int i = 0; i < BarSlots.Length; i++)
                {
                    // Bar cells are placed exactly on the HUD's quick-slot rects. With frame
                    // false, they draw neither frame art nor empty-slot names.
                    MagiaHudLayoutRules.RectF q = MagiaHudLayoutRules.QuickAt(hud, i);
                    Rect qr = new Rect(q.X, q.Y, q.W, q.H);
                    // bar grows into the bounding union of all six quick-slot rects.
                    bar = i == 0 ? qr : Rect.MinMaxRect(Mathf.Min(bar.xMin, qr.xMin), Mathf.Min(bar.yMin, qr.yMin),
                        Mathf.Max(bar.xMax, qr.xMax), Mathf.Max(bar.yMax, qr.yMax));
                    DrawSlot(p, inv, BarSlots[i], qr, open, false);
                }
                // Registered only while open, matching s_shown, which OverPanel checks first.
                if (open) s_bar = bar;

                // Drawn after every cell so the dragged icon covers the slots.
                if (open && _drag != null) DrawDragOnTop();
                // The tooltip is drawn last; when closed, the pending hover is dropped.
                if (open) DrawTooltip();
                else _hover = null;
            }
            catch (Exception e) { MagiaLog.Site("Sloty.OnGUI", e); }
        }

        // Draws the dragged item over the panel so it stays visible above the editor.
        void DrawDragOnTop()
        {
            // Drawing only has a visible effect in the Repaint event.
            if (Event.current.type != EventType.Repaint) return;
            try
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null) return;
                // m_dragGo is the game's drag visual; its rect is reused so the copy lines up with
                // it.
                GameObject dragGo = Traverse.Create(gui).Field<GameObject>("m_dragGo").Value;
                RectTransform drt = dragGo != null ? dragGo.transform as RectTransform : null;
                Rect outer;
                if (drt != null)
                {
                    Vector3[] c = new Vector3[4];
                    drt.GetWorldCorners(c);
                    float w = Mathf.Max(24f, Mathf.Abs(c[2].x - c[0].x));
                    // Converts the y-up corners to a top-left GUI rect of at least 24x24.
                    outer = new Rect(c[0].x, Screen.height - c[1].y, w, Mathf.Max(24f, Mathf.Abs(c[1].y - c[0].y)));
                }
                else
                {
                    Vector2 mp = Event.current.mousePosition;
                    // Without a drag object, a 64x64 box at the mouse is used.
                    outer = new Rect(mp.x, mp.y, 64f, 64f);
                }

                Sprite icon = _drag.GetIcon();
                if (icon == null) return;
                Rect src = icon.textureRect; Texture2D tex = icon.texture;
                // UVs are the sprite's pixel rect divided by the texture size. For example, a
                // 64x64 sprite at (128, 0) in a 512 texture gives (0.25, 0, 0.125, 0.125).
                GUI.DrawTextureWithTexCoords(new Rect(outer.x + 4f, outer.y + 4f, outer.width - 8f, outer.height - 8f),
                    tex, new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height));
                // Stack counts show only for stackable items.
                if (_drag.m_shared.m_maxStackSize > 1)
                    GUI.Label(new Rect(outer.x, outer.y, outer.width - 3f, outer.height - 1f), _drag.m_stack.ToString(), _num);
            }
            catch (Exception e) { MagiaLog.Site("Sloty.DragTop", e); }
        }

        // Sloty owns its hover tooltip, drawn after every slot so it sits on top.
        void DrawTooltip()
        {
            ItemDrop.ItemData it = _hover;
            // Consumed at once, so a tooltip shows only if some DrawSlot call in this same pass
            // set it.
            _hover = null;
            if (it == null || Event.current.type != EventType.Repaint) return;
            string text;
            // A bold name plus the item tooltip, passed through Localize to resolve the game's
            // text tokens. Failure logs and skips the tooltip.
            try { text = Localization.instance.Localize("<b>" + it.m_shared.m_name + "</b>\n" + it.GetTooltip(-1)); }
            catch (Exception e) { MagiaLog.Site("Sloty.Tooltip", e); return; }
            if (_tip == null)
            {
                _tip = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.UpperLeft, richText = true, wordWrap = true
                };
                _tip.normal.textColor = Color.white;
                try
                {
                    Font body = GamePanelSkin.BodyFont;
                    if (body != null) _tip.font = body;
                }
                catch (Exception fe) { MagiaLog.Site("Sloty.TipFont", fe); }
            }
            float k = Screen.height / 1080f;
            // At 1080p: font size 17, width 360, and padding of 12 horizontal and 10 vertical.
            _tip.fontSize = Mathf.RoundToInt(17f * k);
            _tip.padding = new RectOffset((int)(12f * k), (int)(12f * k), (int)(10f * k), (int)(10f * k));
            float w = 360f * k;
            float h = _tip.CalcHeight(new GUIContent(text), w);
            Vector2 m = Event.current.mousePosition;
            // Placed right of the cursor and centered on it vertically.
            Rect r = new Rect(m.x + 24f * k, m.y - h * 0.5f, w, h);
            // Flips to the cursor's left when the right edge would leave the screen.
            if (r.xMax > Screen.width) r.x = m.x - w - 24f * k;
            r.y = Mathf.Clamp(r.y, 4f, Screen.height - h - 4f);
            GUI.color = new Color(0.05f, 0.04f, 0.03f, 0.92f);
            GUI.DrawTexture(r, _bg);
            GUI.color = Color.white;
            GUI.Label(r, text, _tip);
        }

        // UV of the first quick slot inside the HUD's left frame art, reused as the cell frame.
        static Rect FrameUv(MagiaHudLayoutRules.Layout L)
        {
            MagiaHudLayoutRules.RectF frame = L.LeftFrame;
            MagiaHudLayoutRules.RectF q0 = L.Q0;
            // A degenerate frame gives Rect.zero, which makes DrawSlot use the flat fill.
            if (frame.W < 1f || frame.H < 1f) return Rect.zero;
            float u = (q0.X - frame.X) / frame.W;
            float uw = q0.W / frame.W;
            float vh = q0.H / frame.H;
            // v is flipped because texture coordinates start at the bottom. For example, frame Y
            // 900 H 180 and q0 Y 930 H 60 give vh = 0.333 and v = 1 - 0.167 - 0.333 = 0.5.
            float v = 1f - (q0.Y - frame.Y) / frame.H - vh;
            return new Rect(u, v, uw, vh);
        }

        internal void DrawSlot(Player p, Inventory inv, MagiaSlotyRules.Slot s, Rect r, bool open, bool frame)
        {
            int x, y;
            MagiaSlotyRules.Pos(s, out x, out y);
            // The item is read from the grid on every call, so the cell always mirrors the
            // inventory. Layers draw in order: frame, equip tint, icon, durability, count, drop
            // highlight, empty label, hover; then the click is handled.
            ItemDrop.ItemData it = inv.GetItemAt(x, y);
            if (frame)
            {
                Texture2D art = MagiaBeltAssets.HudZdrowie;
                if (art != null && _frameUv.width > 0f)
                    GUI.DrawTextureWithTexCoords(r, art, _frameUv);
                else
                {
                    GUI.color = new Color(0.12f, 0.1f, 0.08f, 0.85f);
                    GUI.DrawTexture(r, _bg);
                    GUI.color = Color.white;
                }
            }
            if (it != null)
            {
                // A blue tint marks items the player has equipped.
                if (p.IsItemEquiped(it))
                {
                    GUI.color = new Color(0.25f, 0.55f, 1f, 0.55f);
                    GUI.DrawTexture(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), _bg);
                    GUI.color = Color.white;
                }
                try
                {
                    Sprite icon = it.GetIcon();
                    if (icon != null)
                    {
                        Rect src = icon.textureRect; Texture2D tex = icon.texture;
                        Rect uv = new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height);
                        GUI.DrawTextureWithTexCoords(new Rect(r.x + 4f, r.y + 4f, r.width - 8f, r.height - 8f), tex, uv);
                    }
                }
                catch (Exception e) { MagiaLog.Site("Sloty.Icon", e); }
                if (it.m_shared.m_useDurability && it.GetMaxDurability() > 0f)
                {
                    // Clamped to 0-1 so the fill stays inside the bar; it turns red below 25%.
                    float dur = Mathf.Clamp01(it.GetDurabilityPercentage());
                    // The bar spans 76% of the cell width, centered, with its top 12% of the cell
                    // height above the bottom.
                    Rect db = new Rect(r.x + r.width * 0.12f, r.yMax - r.height * 0.12f, r.width * 0.76f, Mathf.Max(3f, r.height * 0.05f));
                    GUI.color = new Color(0f, 0f, 0f, 0.7f);
                    GUI.DrawTexture(db, _bg);
                    GUI.color = dur < 0.25f ? new Color(0.9f, 0.2f, 0.15f) : Color.white;
                    GUI.DrawTexture(new Rect(db.x, db.y, db.width * dur, db.height), _bg);
                    GUI.color = Color.white;
                }
                if (it.m_shared.m_maxStackSize > 1)
                    GUI.Label(new Rect(r.x, r.y, r.width - 3f, r.height - 1f), it.m_stack.ToString(), _num);
            }
            // pulsing highlight on empty slots that accept the dragged item
            if (it == null && open && _drag != null && MagiaSlotyInv.Allowed(s, _drag))
            {
                // Alpha swings between 0.18 and 0.40 with a period of about 1.26 s (2π/5); the
                // border adds 0.35.
                float a = 0.18f + 0.22f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 5f));
                GUI.color = new Color(1f, 0.82f, 0.4f, a);
                GUI.DrawTexture(new Rect(r.x + 3f, r.y + 3f, r.width - 6f, r.height - 6f), _bg);
                float b = Mathf.Max(2f, r.width * 0.04f);
                GUI.color = new Color(1f, 0.82f, 0.4f, a + 0.35f);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, b), _bg);
                GUI.DrawTexture(new Rect(r.x, r.yMax - b, r.width, b), _bg);
                GUI.DrawTexture(new Rect(r.x, r.y, b, r.height), _bg);
                GUI.DrawTexture(new Rect(r.xMax - b, r.y, b, r.height), _bg);
                GUI.color = Color.white;
            }
            // Empty framed cells show a faint slot name; bar cells (frame false) do not.
            if (it == null && frame)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.38f);
                GUI.Label(new Rect(r.x + r.width * 0.14f, r.y + r.height * 0.12f, r.width * 0.8f, r.height * 0.8f),
                    MagiaSlotyRules.Names[(int)s], _lbl);
                GUI.color = Color.white;
            }
            // Hover and clicks are handled only while the inventory is open; otherwise the cells
            // are display-only.
            if (!open) return;
            if (it != null && r.Contains(Event.current.mousePosition))
            {
                GUI.color = new Color(1f, 0.9f, 0.6f, 0.22f);
                GUI.DrawTexture(r, _bg);
                GUI.color = Color.white;
                _hover = it;
            }
            Event ev = Event.current;
            if (ev.type != EventType.MouseDown || !r.Contains(ev.mousePosition)) return;
            // The event is consumed before Click so other GUI handlers see it as used.
            ev.Use();
            Click(p, inv, s, it, ev.button);
        }

        /// <summary>
        /// Ends the native drag in three steps: SetupDragItem with no item, manual clearing of the
        /// drag fields and object, then a player-grid redraw.
        /// </summary>
        static void EndDrag(InventoryGui gui)
        {
            try
            {
                // Even if this call fails or was not found, the fields below are cleared by hand,
                // so the drag still ends.
                if (s_setupDrag != null) s_setupDrag.Invoke(gui, new object[] { null, null, 1 });
            }
            catch (Exception e) { MagiaLog.Site("Sloty.EndDrag", e); }
            Traverse st = Traverse.Create(gui);
            GameObject dragGo = st.Field<GameObject>("m_dragGo").Value;
            if (dragGo != null)
            {
                UnityEngine.Object.Destroy(dragGo);
                st.Field<GameObject>("m_dragGo").Value = null;
            }
            st.Field<ItemDrop.ItemData>("m_dragItem").Value = null;
            st.Field<Inventory>("m_dragInventory").Value = null;
            try
            {
                // The player grid is redrawn so the moved item's new position shows.
                if (gui.m_playerGrid != null)
                    gui.m_playerGrid.UpdateInventory(Player.m_localPlayer.GetInventory(), Player.m_localPlayer, null);
            }
            catch (Exception e) { MagiaLog.Site("Sloty.Redraw", e); }
        }

        // Right click uses the item; left click drops the native drag item into the slot
        // (if the slot rules allow it) or picks the slot's item up as the native drag item.
        internal static void Click(Player p, Inventory inv, MagiaSlotyRules.Slot s, ItemDrop.ItemData it, int button)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;
            Traverse st = Traverse.Create(gui);
            ItemDrop.ItemData drag = st.Field<ItemDrop.ItemData>("m_dragItem").Value;
            // Button 1 uses the slot's item, even during a drag, and never touches the drag.
            if (button == 1)
            {
                if (it != null) p.UseItem(inv, it, true);
                return;
            }
            if (drag != null)
            {
                // A rejected drop keeps the drag going and shows a centered message naming the
                // slot.
                if (!MagiaSlotyInv.Allowed(s, drag))
                {
                    p.Message(MessageHud.MessageType.Center, "Tu nie pasuje: " + MagiaSlotyRules.Names[(int)s], 0, null, false);
                    return;
                }
                Inventory from = st.Field<Inventory>("m_dragInventory").Value;
                int amount = st.Field<int>("m_dragAmount").Value;
                int x, y;
                MagiaSlotyRules.Pos(s, out x, out y);
                // A whole stack from this inventory goes through MoveIntoSlot. A partial amount or
                // another inventory goes through MoveItemToThis at the slot's cell. A null source
                // moves nothing, but the drag still ends.
                if (from == inv && amount >= drag.m_stack)
                    MagiaSlotyInv.MoveIntoSlot(inv, drag, s);
                else if (from != null)
                    inv.MoveItemToThis(from, drag, amount, x, y);
                EndDrag(gui);
                // The cell is read again after the move; an item landing in an armor slot is
                // equipped if it is not already.
                ItemDrop.ItemData placed = inv.GetItemAt(x, y);
                if (placed != null && MagiaSlotyRules.IsArmor(s) && !p.IsItemEquiped(placed))
                    p.EquipItem(placed, true);
                return;
            }
            // With no drag, a left click on a filled cell starts a native drag of the full stack.
            // A click on an empty cell does nothing.
            if (it != null)
                st.Method("SetupDragItem", new object[] { it, inv, it.m_stack }).GetValue();
        }
    }
}

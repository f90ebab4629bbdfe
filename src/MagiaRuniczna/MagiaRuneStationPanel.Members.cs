using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Krąg runiczny – stan panelu, otwieranie i zamykanie, style, tekstury i stałe układu.
    /// </summary>
    public partial class MagiaRuneStationPanel : MonoBehaviour
    {
        // ---------------- otwieranie / zamykanie ----------------

        static MagiaRuneStationPanel s_instance;
        bool _cursorSaved;
        bool _prevVisible;
        CursorLockMode _prevLock;
        int _openedFrame;

        /// <summary>The station whose panel is open; null while the panel is closed.</summary>
        internal static MagiaRuneStationPiece Target { get; private set; }

        internal static bool IsOpen => s_instance != null && Target != null;

        /// <summary>Modal: blocks other menus also in the frame right after closing.</summary>
        internal static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;

        /// <summary>
        /// Opens the panel for a station, or retargets it when already open. Refuses silently when
        /// the station is invalid, there is no local player or another full-screen UI is up.
        /// </summary>
        internal static void Open(MagiaRuneStationPiece st)
        {
            if (st == null || !st.Valid || Player.m_localPlayer == null) return;
            if (GrimuarUI.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            if (s_instance == null)
            {
                var go = new GameObject("MagiaKragPanel");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<MagiaRuneStationPanel>();
            }
            s_instance.Begin(st);
        }

        /// <summary>
        /// Closing sends what is still accumulated, clears Target and restores the cursor; the
        /// GameObject stays for the next open.
        /// </summary>
        internal static void Close()
        {
            if (s_instance == null || Target == null) return;
            try { s_instance.OnClosing(); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPanel.Close", e); }
            Target = null;
            s_closedFrame = Time.frameCount;
            s_instance.RestoreCursor();
        }

        void Begin(MagiaRuneStationPiece st)
        {
            Target = st;
            _openedFrame = Time.frameCount;
            if (!_cursorSaved)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
                _cursorSaved = true;
            }
            OnOpened();
            GrimuarUI.EnsureCursorFree();
        }

        void RestoreCursor()
        {
            if (!_cursorSaved) return;
            _cursorSaved = false;
            try
            {
                ZCursor.LockState = _prevLock;
                if (_prevVisible) ZCursor.Show(); else ZCursor.Hide();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaRuneStationPanel.RestoreCursor", e);
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
            }
        }

        void Awake()
        {
            MagiaGuiGate.Attach(gameObject, "KragRuniczny", () => Target != null, DrawGui818);
        }

        /// <summary>
        /// Closes when the player is gone, dead, or more than 8 m from the station, or on Esc /
        /// right click; otherwise runs the charge and craft clock.
        /// </summary>
        void Update()
        {
            if (Target == null) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !Target.Valid
                || Vector3.Distance(p.transform.position, Target.transform.position) > 8f
                || MagiaPanelClose.Now(_openedFrame))
            {
                Close();
                return;
            }
            PanelTick(p);
            GrimuarUI.EnsureCursorFree();
        }

        /// <summary>The window: the krag-tlo texture layout, or the notice that it is missing.</summary>
        void DrawGui818()
        {
            if (Target == null) return;
            if (!MagiaHudGate.InGame) { Close(); return; }
            EnsureStyles();
            if (_body == null) return;
            if (!DrawGuiTex()) DrawNoTexture818();
        }

        /// <summary>
        /// Shows a short message in the panel's hint row, or as a message on screen while the
        /// panel is closed.
        /// </summary>
        internal static void Hint(Player p, string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            s_hint = msg;
            s_hintUntil = Time.unscaledTime + 4f;
            if (!IsOpen && p != null)
            {
                try { p.Message(MessageHud.MessageType.TopLeft, msg); }
                catch (Exception e) { MagiaLog.Site("MagiaRuneStationPanel.Hint", e); }
            }
        }

        static string s_hint;
        static float s_hintUntil;

        // ---------------- stan panelu ----------------

        int _tab;
        int _craftMode;
        int _kind;
        int _rune;
        int _boundStation;
        bool _takeArmed;

        ItemDrop.ItemData _enchItem;
        string _enchFx;
        bool _enchWard;
        float _enchScroll;
        string[] _enchSideLines;
        ItemDrop.ItemData _enchNameFor;
        ItemDrop.ItemData _transItem;
        ItemDrop.ItemData _transNameFor;
        float _pickScroll;

        float _chargeAcc;
        float _chargeGebo;
        float _chargeSendAt;
        int _chargeId;
        int _chargeSrc;
        float _chargeSrcPool;
        int _dispKey;
        float _expectAt;

        // Przemiana trzymana (przepływ): zebrana energia, trzymanie, wybrany przedmiot, gotowość.
        float _tfE;
        bool _tfHeld;
        bool _tfGo;
        ItemDrop.ItemData _tfItem;

        bool _texOn;
        MagiaKragTexRules.Geo _texGeo;
        bool _fitEn;

        /// <summary>Counters read by the self-tests: failed tab draws, texture draws, shortened texts.</summary>
        internal static int RightTabErrors;
        internal static int TexDraws;
        internal static int FitEllipsis;

        static Texture2D s_kragTex;
        static bool s_kragTried;
        static Texture2D s_transArc;
        static Sprite s_heartCraft;
        static Sprite s_wardIcon;
        static Texture2D s_glow, s_dot, s_bulb;

        // ---------------- stałe układu (px przy skali 1, sekundy, mnożniki) ----------------

        internal const float WinW = 1480f;          // okno 1480×880 od 1280 px szerokości
        internal const float WinH = 880f;
        internal const float NarrowW = 1280f;       // poniżej: węższe kolumny
        internal const float LeftW = 340f;
        internal const float SideW = 400f;
        internal const float SideWNarrow = 260f;
        internal const float TabH = 32f;
        internal const float KindRowH = 56f;
        internal const float PickRowH = 78f;        // wiersz listy wyboru (StationPickRules.RowH)
        internal const float SideRowH = 72f;
        internal const float SideBtnH = 44f;
        internal const float NameCounterW = 70f;
        internal const float EnchRowH = 28f;
        internal const float EnchGap = 24f;
        internal const float SecGap = 18f;
        internal const float ChargeHintH = 20f;
        internal const float EnchSmallSize = 16f;
        internal const float EnchActH = 40f;
        internal const float EnchBtnW = 180f;
        internal const float EnchOrbW = 150f;
        internal const float EnchBlockH = 166f;
        internal const float EnchDescH = 70f;
        internal const float EnchMissMin = 100f;    // też: pojemność zaklętego przedmiotu
        internal const float ChargeBtnH = 46f;
        internal const float ChargeBtnGap = 76f;
        internal const float OrbScale = 0.8f;
        internal const float RingSelMul = 1.3f;      // jak MagiaKragTexRules.SelMul
        internal const float RingGlowMul = 1.9f;
        internal const float RingOutline = 2.2f;     // jak MagiaKragTexRules.Outline
        internal const float SideCompact = 0.55f;
        internal const float CraftAnimSec = 1.5f;
        internal const float SweepSec = 2.4f;
        internal const float SparkSec = 1.2f;
        internal const float OrbitSec = 12f;
        internal const float TransCost = 50f;       // eitr (albo Y) za zamianę runy
        internal const string CloseLabel = "Zamknij";
        internal const string WardTargetName = "Runiczny kamień strażniczy";

        // ---------------- style ----------------

        GUIStyle _body, _muted, _section, _btnText, _field;
        GUIStyle _warn, _warn2, _chargeLbl, _pickNum, _small, _mutedCenter, _lblName, _lblCount;
        GUIStyle _lblWrapC, _lblWrapN, _enchHead, _ed16, _ed18, _ed20, _pick1, _pick2, _pickM;
        GUIStyle _fieldN, _texTitle, _mutedCenterHint, _noTexStyle, _btnLblStyle;
        Texture2D _cellBg, _cellSel, _frame, _line, _orbBig, _orbTex, _ringTex, _trackTex;
        Texture2D _btnFill, _btnRim, _btnRimSoft;

        /// <summary>
        /// Builds the base styles and textures on the first GUI pass (GUI.skin exists only there)
        /// and sets the scale and font sizes on every pass.
        /// </summary>
        void EnsureStyles()
        {
            _sc = GamePanelSkin.Scale(Screen.width, Screen.height);
            if (_cellBg == null)
            {
                _cellBg = Solid(new Color(1f, 1f, 1f, 0.045f));
                _cellSel = Solid(new Color(0.95f, 0.75f, 0.4f, 0.16f));
                _frame = Solid(new Color(0.95f, 0.75f, 0.4f, 0.75f));
                _line = Solid(new Color(0.97f, 0.86f, 0.62f, 0.18f));
                _orbBig = Disc(OrbFill, new Color(0.9f, 0.75f, 0.45f, 0.85f), 0.94f);
                _orbTex = Disc(OrbFill, new Color(0.9f, 0.75f, 0.45f, 0.6f), 0.92f);
            }
            if (_body == null || _body.name == "StyleNotFound")
            {
                if (GUI.skin == null || GUI.skin.label == null || GUI.skin.button == null || GUI.skin.textField == null) return;
                _body = new GUIStyle(GUI.skin.label) { wordWrap = true, normal = { textColor = new Color(0.91f, 0.88f, 0.81f) } };
                _muted = new GUIStyle(_body) { normal = { textColor = new Color(0.68f, 0.68f, 0.65f) } };
                _section = new GUIStyle(_body) { fontStyle = FontStyle.Bold, wordWrap = false, normal = { textColor = Gold } };
                _btnText = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Clip };
                _field = new GUIStyle(GUI.skin.textField) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
                // Pochodne style budują się od nowa z nowych bazowych.
                _warn = null; _lblWrapC = null; _ed20 = null; _pick1 = null; _fieldN = null;
                _enchHead = null; _texTitle = null; _mutedCenterHint = null; _noTexStyle = null; _btnLblStyle = null;
            }
            _body.fontSize = GamePanelSkin.Size(18f, _sc);
            _muted.fontSize = GamePanelSkin.Size(16f, _sc);
            _section.fontSize = GamePanelSkin.Size(20f, _sc);
            GamePanelSkin.Apply(_btnText, 18f * _sc, GamePanelSkin.ButtonText, false, true);
            GamePanelSkin.Apply(_field, 18f * _sc, GamePanelSkin.Text, false, false);
            try
            {
                Font body = GamePanelSkin.BodyFont;
                if (body != null) { _body.font = body; _muted.font = body; _section.font = body; }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPanel.EnsureStyles#font", e); }
        }

        /// <summary>
        /// Keeps the shared label styles on the panel's look: no padding and no wrap on the
        /// one-line labels, clipping inside their rects.
        /// </summary>
        void NormalizeStyles()
        {
            foreach (var st in new[] { _lblName, _lblCount, _pickNum, _mutedCenter, _chargeLbl, _warn, _enchHead })
            {
                if (st == null) continue;
                st.padding = s_noPad;
                st.wordWrap = false;
                st.clipping = TextClipping.Clip;
            }
            foreach (var st in new[] { _small, _warn2, _lblWrapC, _lblWrapN })
            {
                if (st == null) continue;
                st.padding = s_noPad;
                st.wordWrap = true;
            }
        }

        // ---------------- tekstury ----------------

        static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1) { wrapMode = TextureWrapMode.Clamp };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>One-pixel border drawn inside r.</summary>
        static void Frame(Rect r, Texture2D tex)
        {
            if (tex == null) return;
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1f), tex);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 1f, r.width, 1f), tex);
            GUI.DrawTexture(new Rect(r.x, r.y, 1f, r.height), tex);
            GUI.DrawTexture(new Rect(r.xMax - 1f, r.y, 1f, r.height), tex);
        }

        /// <summary>
        /// A round texture: the fill colour inside radius <paramref name="inner"/> (a fraction of
        /// the radius), the rim colour from there to the edge, transparent outside; cached.
        /// </summary>
        static Texture2D Disc(Color fill, Color rim, float inner)
        {
            string key = fill + "|" + rim + "|" + inner;
            if (s_discCache.TryGetValue(key, out var t) && t != null) return t;
            const int n = 128;
            t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[n * n];
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    // One pixel of soft edge on the outside and at the fill/rim boundary.
                    float edge = Mathf.Clamp01((1f - d) * c);
                    Color col = d < inner ? Color.Lerp(fill, rim, Mathf.Clamp01((d - inner) * c + 1f)) : rim;
                    col.a *= edge;
                    px[y * n + x] = col;
                }
            t.SetPixels(px);
            t.Apply();
            s_discCache[key] = t;
            return t;
        }

        /// <summary>Soft white radial glow, full in the centre and fading to the edge.</summary>
        static Texture2D Glow()
        {
            if (s_glow != null) return s_glow;
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Clamp01(Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c);
                    float a = 1f - d;
                    px[y * n + x] = new Color(1f, 1f, 1f, a * a);
                }
            t.SetPixels(px);
            t.Apply();
            return s_glow = t;
        }

        /// <summary>Filled white circle with a soft one-pixel edge, tinted through GUI.color.</summary>
        static Texture2D DotTex()
        {
            if (s_dot != null) return s_dot;
            return s_dot = Disc(Color.white, Color.white, 1f);
        }

        /// <summary>
        /// Mask of the flask drawn over the amulet icon while it fills: a round bulb in the lower
        /// part and a narrow neck above it.
        /// </summary>
        static Texture2D BulbMask()
        {
            if (s_bulb != null) return s_bulb;
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[n * n];
            float cx = (n - 1) * 0.5f, cy = n * 0.36f, r = n * 0.3f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    bool bulb = d <= r;
                    bool neck = Mathf.Abs(x - cx) <= n * 0.08f && y > cy && y < n * 0.86f;
                    px[y * n + x] = new Color(1f, 1f, 1f, bulb ? Mathf.Clamp01(r - d) : neck ? 1f : 0f);
                }
            t.SetPixels(px);
            t.Apply();
            return s_bulb = t;
        }

        // ---------------- ikony i nazwy ----------------

        /// <summary>The rune's icon, for rune ids 0..23; null otherwise.</summary>
        internal static Texture2D RuneIcon(int rune)
        {
            if (rune < 0 || rune >= 24) return null;
            return MagiaRuneDisplay.Icon((MagiaRuneId)rune);
        }

        /// <summary>
        /// The icon of a craftable kind (0 amulet, 1 pendant, 3 iron necklace, 4 and 5 rings),
        /// loaded once from the mod's resources; kind 2 (an enchanted item) has none.
        /// </summary>
        internal static Texture2D KindIcon(int kind)
        {
            if (kind < 0 || kind >= s_ringIcon.Length || kind == 2) return null;
            if (s_ringIcon[kind] != null) return s_ringIcon[kind];
            string res = kind == 0 ? MagiaAmulet.ResIcon
                : kind == 1 ? MagiaAmulet.ResPIcon
                : kind == 3 ? MagiaAmulet.ResNIcon
                : MagiaRingRules.IsRing(kind) ? MagiaRingRules.Resource(MagiaRingRules.ResName(kind), "icon.png") : null;
            if (res == null) return null;
            try { s_ringIcon[kind] = MagiaPillar.LoadTexture(res, false); }
            catch (Exception e) { MagiaLog.Site("MagiaRuneStationPanel.KindIcon", e); }
            return s_ringIcon[kind];
        }

        internal static Texture2D AmuletIcon() { return KindIcon(0); }
        internal static Texture2D PendantIcon() { return KindIcon(1); }
        internal static Texture2D IronIcon() { return KindIcon(3); }

        /// <summary>The icon of an item prefab, from ObjectDB; null when it is not known.</summary>
        static Sprite ItemIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var id = go != null ? go.GetComponent<ItemDrop>() : null;
            return id != null && id.m_itemData != null ? id.m_itemData.GetIcon() : null;
        }

        /// <summary>The localized display name of an item prefab; the prefab name when unknown.</summary>
        static string ItemName(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "";
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var id = go != null ? go.GetComponent<ItemDrop>() : null;
            string token = id != null && id.m_itemData != null && id.m_itemData.m_shared != null ? id.m_itemData.m_shared.m_name : null;
            if (string.IsNullOrEmpty(token)) return prefab;
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }
    }
}

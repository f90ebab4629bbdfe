/*
 * Shows one screen-space window for an Odin site and keeps it up to date. A persistent component
 * is created on first use. It builds the UI once, borrowing fonts, sprites and the buy button from
 * the game's store window when that window exists, and falling back to generated textures and the
 * mod's font when it does not. Open binds the window to a site, saves the cursor state and
 * refreshes at once. Update then checks each frame whether to close, and calls Refresh every
 * quarter second to rebuild the layout top-down from the shared quest state and map up to three
 * buttons to action codes. Card and button clicks forward to site or network calls and post a
 * timed status line through Say, while Close restores the saved cursor and records the closing
 * frame.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    // Okno Hugina przy znaku Odyna: wybór oferty, postęp zadania, wyzwania,
    // uczestnicy i przyciski. Wygląd (czcionki, ramki, przycisk) brany z okna kupca gry.
    public class MagiaOdynPanel : MonoBehaviour
    {
        /// <summary>
        /// Single instance created lazily by Inst; s_open says whether it is currently shown.
        /// </summary>
        private static MagiaOdynPanel s_inst;
        private static bool s_open;
        /// <summary>
        /// Starts at -10 so BlocksMenu is false before any close; Close overwrites it with the
        /// closing frame.
        /// </summary>
        private static int s_closedFrame = -10;

        /// <summary>
        /// Site the window is bound to; Close clears it and Update closes the window when it is
        /// null.
        /// </summary>
        private MagiaOdynSite _site;
        /// <summary>
        /// Frame in which Open ran; Update ignores Esc, right mouse and Use in that frame, so the
        /// same press that opened the window cannot close it.
        /// </summary>
        private int _openedFrame;
        /// <summary>
        /// World distance from the player to the site's HuginPos beyond which Update closes the
        /// window; a distance of exactly 5 keeps it open.
        /// </summary>
        internal const float CloseDistance = 5f;

        /// <summary>
        /// Set once per open-close cycle, so reopening for another site while already open does not
        /// overwrite the saved pre-window cursor with the freed one.
        /// </summary>
        private bool _cursorSaved;
        private bool _prevVisible;
        private CursorLockMode _prevLock;
        /// <summary>
        /// Unscaled time of the next scheduled Refresh; 0 makes the next Update refresh.
        /// _statusUntil is when _status expires.
        /// </summary>
        private float _refreshAt;
        private float _statusUntil;

        // ---- okno --------
        private GameObject _root;
        private Canvas _canvas;
        private RectTransform _win;
        private RectTransform _box;
        private TMP_FontAsset _titleFont, _bodyFont;
        private Material _titleMat, _bodyMat;
        /// <summary>
        /// Borrowed or generated sprites; _sKept, _sBroken and _sNone are the challenge icons from
        /// MakeIcons, and _sWhite is a plain white tile.
        /// </summary>
        private Sprite _sFrame, _sDark, _sButton, _sKept, _sBroken, _sNone, _sWhite;
        /// <summary>
        /// Slicing type and pixels-per-unit copied from the store images so borrowed sprites draw
        /// the same way; the defaults go with generated sprites.
        /// </summary>
        private Image.Type _frameType = Image.Type.Sliced, _buttonType = Image.Type.Sliced;
        private float _framePpu = 1f, _buttonPpu = 1f;
        private Color _darkColor;

        private TextMeshProUGUI _title, _lore, _lock;
        private TextMeshProUGUI _hint;
        private TextMeshProUGUI _hGoal, _goal;
        private RectTransform _bar, _barFill;
        private TextMeshProUGUI _barText;
        private TextMeshProUGUI _hCond;
        /// <summary>
        /// Two challenge rows, filled from s.C1 and s.C2 in that order.
        /// </summary>
        private readonly TextMeshProUGUI[] _condText = new TextMeshProUGUI[2];
        private readonly Image[] _condIcon = new Image[2];
        private TextMeshProUGUI _note;
        private TextMeshProUGUI _hMembers, _members;
        private TextMeshProUGUI _hTimes, _times, _statusText;
        private TextMeshProUGUI _devText;
        /// <summary>
        /// _confirmUntil is the end of the window for the second abort click, with -10 meaning none
        /// is pending; _status is the text of the status line.
        /// </summary>
        private float _confirmUntil = -10f; private string _status = "";

        // Dwie karty wyboru – widoczne tylko przy wyborze oferty.
        private readonly Button[] _cards = new Button[2];
        /// <summary>
        /// Header, body and footer labels of each offer card, indexed like _cards.
        /// </summary>
        private readonly TextMeshProUGUI[] _cardHead = new TextMeshProUGUI[2];
        private readonly TextMeshProUGUI[] _cardBody = new TextMeshProUGUI[2];
        private readonly TextMeshProUGUI[] _cardFoot = new TextMeshProUGUI[2];

        /// <summary>
        /// Three bottom button slots; _btnAct holds the action code each slot triggers, read by
        /// OnButton, and 0 marks an unused slot, which matches no case in the switch.
        /// </summary>
        private readonly Button[] _btn = new Button[3];
        private readonly TextMeshProUGUI[] _btnText = new TextMeshProUGUI[3];
        private readonly int[] _btnAct = new int[3];

        /// <summary>
        /// Action codes of the development-point buttons, distinct from the quest action flags 1,
        /// 2, 4 and 8 so OnButton's switch can tell them apart.
        /// </summary>
        private const int BDevHp = 101;
        private const int BDevSta = 102;
        private const int BDevFlow = 103;

        /// <summary>
        /// Filled by site.Offers inside Refresh; a card click sends only its index to the site.
        /// </summary>
        private OdynOffer _o1;
        private OdynOffer _o2;

        /// <summary>
        /// Reused by Names on every refresh; it returns this same list each time, so the result
        /// must not be kept across refreshes.
        /// </summary>
        private readonly List<string> _names = new List<string>(10);
        /// <summary>
        /// Running vertical offset inside the content box; Flow and Refresh advance it as they
        /// place each element.
        /// </summary>
        private float _y;

        // ---------------- static API ---------------

        public static bool IsOpen => s_inst != null && s_open;

        /// <summary>
        /// Also true in the closing frame and the one after it. For example, after a close at frame
        /// 100 it is still true at frame 101 and false at 102, so other code can treat the key
        /// press that closed the window as used up.
        /// </summary>
        public static bool BlocksMenu => IsOpen ||
            s_closedFrame >= Time.frameCount - 1;

        /// <summary>
        /// Expects at least four entries, read in RGBA order.
        /// </summary>
        private static Color C(float[] c) => new Color(c[0], c[1], c[2], c[3]);

        /// <summary>
        /// Created on first call and kept across scene loads through DontDestroyOnLoad.
        /// </summary>
        private static MagiaOdynPanel Inst()
        {
            if (s_inst == null)
            {
                GameObject go = new GameObject("MagiaOdynPanel");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_inst = go.AddComponent<MagiaOdynPanel>();
            }
            return s_inst;
        }

        /// <summary>
        /// Needs a site and either the store window or the mod's fallback font; without both
        /// nothing can be built, so the player gets a notice instead.
        /// </summary>
        internal static void Open(MagiaOdynSite site)
        {
            if (site == null || (StoreGui.instance == null && !MagiaTmpFont.Ready))
            {
                // Bez okna kupca i bez czcionki zapasowej okna nie da się zbudować –
                // mówimy to graczowi wprost.
                MagiaOdyn.Notice("Hugin: kra! (okno niedostępne – brak czcionki gry)", 4f);
                return;
            }
            MagiaOdynPanel p = Inst();
            // Build is idempotent; if it fails the window stays closed and a later Open tries
            // again.
            if (!p.Build())
            {
                return;
            }
            // Reopening the same site while open changes nothing, so a pending abort confirmation
            // and the status text survive; a different site rebinds and resets them.
            if (s_open && p._site == site)
            {
                return;
            }
            p._site = site;
            s_open = true;
            p._openedFrame = Time.frameCount;
            // Besides the direct Refresh below, this makes the next Update refresh as well.
            p._refreshAt = 0f;
            p._confirmUntil = -10f; p._status = "";
            p._root.SetActive(true);
            // The cursor is captured before EnsureCursorFree changes it, so Close restores the
            // state from before the window.
            if (!p._cursorSaved)
            {
                p._prevLock = Cursor.lockState;
                p._prevVisible = Cursor.visible;
                p._cursorSaved = true;
            }
            GrimuarUI.EnsureCursorFree();
            p.Refresh();
        }

        /// <summary>
        /// Does nothing unless open. It hides and unbinds first, then restores the cursor only if
        /// Open saved it.
        /// </summary>
        internal static void Close()
        {
            if (s_inst == null || !s_open)
            {
                return;
            }
            s_open = false;
            s_closedFrame = Time.frameCount;
            if (s_inst._root != null)
            {
                s_inst._root.SetActive(false);
            }
            s_inst._site = null;
            if (!s_inst._cursorSaved)
            {
                return;
            }
            s_inst._cursorSaved = false;
            // Restores through ZCursor; if that throws, the same saved values are written straight
            // to Unity's Cursor after logging.
            try
            {
                ZCursor.LockState = s_inst._prevLock;
                if (s_inst._prevVisible)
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
                MagiaLog.Site("MagiaOdynPanel.Close", e);
                Cursor.lockState = s_inst._prevLock;
                Cursor.visible = s_inst._prevVisible;
            }
        }

        /// <summary>
        /// Death, an open inventory or a distance over CloseDistance close the window even in the
        /// opening frame; Esc, right mouse or Use count only after it. For example, dist 5.1 closes
        /// at once, while Use in the opening frame does not.
        /// </summary>
        internal static bool CloseRule(bool afterOpen, bool escOrRmb, bool use, float dist,
            bool inventory, bool dead)
        {
            return dead || inventory || dist > CloseDistance
                || (afterOpen && (escOrRmb || use));
        }

        private void Update()
        {
            if (!s_open)
            {
                return;
            }
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || _site == null)
                {
                    Close();
                    return;
                }
                // False in the frame Open ran, so both Use and the Esc/right-mouse check are
                // ignored there.
                bool afterOpen = Time.frameCount > _openedFrame;
                bool use = afterOpen && ZInput.GetButtonDown("Use");
                float dist = Vector3.Distance(p.transform.position, _site.HuginPos);
                // Zamknięcie: śmierć, ekwipunek, odległość, a po pierwszej klatce
                // także Esc/PPM albo „Użyj”.
                if (CloseRule(afterOpen, MagiaPanelClose.Now(_openedFrame), use, dist,
                    InventoryGui.IsVisible(), p.IsDead()))
                {
                    Close();
                    return;
                }
                // Reapplied every frame the window is open, not only at Open.
                GrimuarUI.EnsureCursorFree();
                // Refresh runs at most every 0.25 s unless Open or Say reset _refreshAt to 0.
                if (Time.unscaledTime >= _refreshAt)
                {
                    Refresh();
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaOdynPanel.Update", e);
                Close();
            }
        }

        // ---------------- build, z wyglądu gry ---------------

        private bool Build()
        {
            // Built once; every later call reuses the existing hierarchy.
            if (_root != null)
            {
                return true;
            }
            try
            {
                TakeGameLook();
                // Without fonts nothing is created, and _root stays null so the next Open retries.
                if (_bodyFont == null || _titleFont == null)
                {
                    return false;
                }

                _root = new GameObject("MagiaOdynPanelCanvas", typeof(RectTransform));
                UnityEngine.Object.DontDestroyOnLoad(_root);
                _canvas = _root.AddComponent<Canvas>();
                _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Drawn over screen-space overlay canvases with a lower sorting order.
                _canvas.sortingOrder = 530;
                MagiaHudGate.RegisterOverlay(_canvas);
                CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                scaler.referencePixelsPerUnit = 100f;
                // The scale factor is computed from the screen size once, here at build time;
                // ConstantPixelSize applies it directly.
                scaler.scaleFactor = OdynPanelStyle.Scale(Screen.width, Screen.height, 1f);
                _root.AddComponent<GuiScaler>();
                _root.AddComponent<GraphicRaycaster>();
                MakeIcons();

                // Top-left anchor and pivot, so a negative y moves the window down; Refresh
                // replaces the 400 height each time.
                _win = Rect("Okno", _root.transform);   // wysokość ustawia Refresh
                _win.anchorMin = _win.anchorMax = _win.pivot = new Vector2(0f, 1f);
                _win.anchoredPosition = new Vector2(166f, -180f);
                _win.sizeDelta = new Vector2(540f, 400f);

                // The frame reaches 20 px beyond the window on every side and takes raycasts, so
                // clicks on the panel background land on it.
                RectTransform frame = Rect("Deska", _win);
                frame.anchorMin = Vector2.zero;
                frame.anchorMax = Vector2.one;
                frame.offsetMin = new Vector2(-20f, -20f);
                frame.offsetMax = new Vector2(20f, 20f);
                Image fr = frame.gameObject.AddComponent<Image>();
                fr.sprite = _sFrame;
                fr.type = _frameType;
                fr.pixelsPerUnitMultiplier = _framePpu;
                fr.raycastTarget = true;

                _title = Label(_win, "Tytul", true, 32f, OdynPanelStyle.TitleColor,
                    TextAlignmentOptions.Center);
                _title.rectTransform.anchorMin = _title.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                _title.rectTransform.pivot = new Vector2(0.5f, 0.5f);

                // Dark content box; Refresh positions and sizes it with Place after measuring the
                // content.
                _box = Rect("Tresc", _win);
                _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0f, 1f);
                Image db = _box.gameObject.AddComponent<Image>();
                db.sprite = _sDark;
                db.type = Image.Type.Sliced;
                db.color = _darkColor;
                db.raycastTarget = false;

                _lore = Text("Opis", OdynPanelStyle.TextColor, TextAlignmentOptions.TopLeft);
                _lock = Text("Blokada", OdynPanelStyle.TextColor, TextAlignmentOptions.TopLeft);
                _hint = Text("Wskazowka", OdynPanelStyle.TextColor, TextAlignmentOptions.TopLeft);
                _hGoal = Header("NaglowekCel");
                _goal = Text("Cel", OdynPanelStyle.TextColor, TextAlignmentOptions.TopLeft);

                _bar = Rect("Pasek", _box);
                Image bb = _bar.gameObject.AddComponent<Image>();
                bb.sprite = _sDark;
                bb.type = Image.Type.Sliced;
                bb.color = C(OdynPanelStyle.BarBack);
                bb.raycastTarget = false;
                // The fill width is set through anchorMax.x as a fraction of the bar, inset 2 px;
                // the starting 0.4 is replaced in Refresh.
                _barFill = Rect("Wypelnienie", _bar);
                _barFill.anchorMin = Vector2.zero;
                _barFill.anchorMax = new Vector2(0.4f, 1f);
                _barFill.offsetMin = new Vector2(2f, 2f);
                _barFill.offsetMax = new Vector2(-2f, -2f);
                Image bf = _barFill.gameObject.AddComponent<Image>();
                bf.sprite = _sWhite;
                bf.color = C(OdynPanelStyle.BarFill);
                bf.raycastTarget = false;
                _barText = Label(_bar, "Liczba", false, 18f, OdynPanelStyle.TextColor,
                    TextAlignmentOptions.Center);
                _barText.rectTransform.anchorMin = Vector2.zero;
                _barText.rectTransform.anchorMax = Vector2.one;
                _barText.rectTransform.offsetMax = _barText.rectTransform.offsetMin = Vector2.zero;

                _hCond = Header("NaglowekWyzwania");
                // Icon and text pairs for the two challenge rows; Refresh places them side by
                // side.
                for (int i = 0; i < 2; i++)
                {
                    RectTransform it = Rect("Ikona" + i, _box);
                    it.anchorMin = it.anchorMax = it.pivot = new Vector2(0f, 1f);
                    _condIcon[i] = it.gameObject.AddComponent<Image>();
                    _condIcon[i].raycastTarget = false;
                    _condText[i] = Text("Wyzwanie" + i, OdynPanelStyle.TextColor, TextAlignmentOptions.TopLeft);
                }

                _note = Text("Uwaga", OdynPanelStyle.NoteColor, TextAlignmentOptions.TopLeft);
                _hMembers = Header("NaglowekUczestnicy");
                _members = Text("Uczestnicy", OdynPanelStyle.TextColor, TextAlignmentOptions.TopLeft);
                _hTimes = Header("NaglowekCzas");
                _times = Text("Czas", OdynPanelStyle.TextColor, TextAlignmentOptions.TopLeft);
                _statusText = Text("Status", OdynPanelStyle.NoteColor, TextAlignmentOptions.TopLeft);
                _devText = Text("Rozwoj", OdynPanelStyle.HeaderColor, TextAlignmentOptions.TopLeft);

                // Karty wyboru: dwie zakryte oferty, klik wybiera.
                for (int i = 0; i < 2; i++)
                {
                    // Copies the index for the lambda, since a lambda capturing i would see the
                    // loop variable's final value, 2, on every click.
                    int idx = i;
                    RectTransform r = Rect("Karta" + i, _box);
                    r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
                    r.pivot = new Vector2(0.5f, 1f);
                    Image img = r.gameObject.AddComponent<Image>();
                    img.sprite = _sButton;
                    img.type = _buttonType;
                    img.pixelsPerUnitMultiplier = _buttonPpu;
                    Button b = r.gameObject.AddComponent<Button>();
                    b.targetGraphic = img;
                    b.onClick.AddListener(() => OnCard(idx));
                    _cards[i] = b;
                    _cardHead[i] = Label(r, "Naglowek", false, 20f, OdynPanelStyle.HeaderColor,
                        TextAlignmentOptions.Top);
                    _cardHead[i].fontStyle = FontStyles.Bold;
                    _cardBody[i] = Label(r, "Tresc", false, 18f, OdynPanelStyle.TextColor,
                        TextAlignmentOptions.Top);
                    _cardFoot[i] = Label(r, "Stopka", false, 18f, OdynPanelStyle.NoteColor,
                        TextAlignmentOptions.Top);
                }

                // Same per-iteration copy, so each button reports its own slot to OnButton.
                for (int i = 0; i < 3; i++)
                {
                    int idx = i;
                    _btn[i] = MakeButton(_win, out _btnText[i]);
                    _btn[i].onClick.AddListener(() => OnButton(idx));
                }

                // Left hidden until Open activates it.
                _root.SetActive(false);
                return true;
            }
            catch (Exception e)
            {
                // Discards a partly built hierarchy and nulls _root, so the next Build starts from
                // scratch.
                MagiaLog.Site("MagiaOdynPanel.Build", e);
                if (_root != null)
                {
                    UnityEngine.Object.Destroy(_root);
                }
                _root = null;
                return false;
            }
        }

        /// <summary>
        /// Looks through the store window's children by object name: "topic" text gives the title
        /// font, the buy button's label gives the body font, "border (1)" gives the frame and
        /// "Items" gives the dark box, with the first match winning. Whatever is still missing
        /// afterwards falls back to the mod font or generated sprites.
        /// </summary>
        private void TakeGameLook()
        {
            // Defaults are set first so a store window without an "Items" image still leaves a box
            // colour and a white tile.
            _darkColor = C(OdynPanelStyle.DarkBox);
            _sWhite = Plain(Color.white);
            try
            {
                StoreGui st = StoreGui.instance;
                if (st != null && st.m_rootPanel != null)
                {
                    foreach (TMP_Text t in st.m_rootPanel.GetComponentsInChildren<TMP_Text>(true))
                    {
                        if (t != null && t.gameObject.name == "topic" && t.font != null)
                        {
                            _titleFont = t.font;
                            _titleMat = t.fontSharedMaterial;
                            break;
                        }
                    }
                    TMP_Text bt = st.m_buyButton != null
                        ? st.m_buyButton.GetComponentInChildren<TMP_Text>(true) : null;
                    if (bt != null && bt.font != null)
                    {
                        _bodyFont = bt.font;
                        _bodyMat = bt.fontSharedMaterial;
                    }
                    foreach (Image im in st.m_rootPanel.GetComponentsInChildren<Image>(true))
                    {
                        if (im == null || im.sprite == null)
                        {
                            continue;
                        }
                        string n = im.gameObject.name;
                        if (n == "border (1)" && _sFrame == null)
                        {
                            _sFrame = im.sprite;
                            _frameType = im.type;
                            _framePpu = im.pixelsPerUnitMultiplier;
                        }
                        else if (n == "Items" && _sDark == null)
                        {
                            _sDark = im.sprite;
                            _darkColor = im.color;
                        }
                    }
                    Image buy = st.m_buyButton != null ? st.m_buyButton.GetComponent<Image>() : null;
                    if (buy != null && buy.sprite != null)
                    {
                        _sButton = buy.sprite;
                        _buttonType = buy.type;
                        _buttonPpu = buy.pixelsPerUnitMultiplier;
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaOdynPanel.Look", e);
            }
            // With no body material, Label calls MagiaTmpFont.Contrast instead of assigning a
            // material.
            if (_bodyFont == null)
            {
                _bodyFont = MagiaTmpFont.Get();
                MagiaLog.Once("odyn.panel.font",
                    "[Sieć Odyna] brak czcionki okna kupca – czcionka zapasowa moda",
                    LogLevel.Warning);
            }
            if (_titleFont == null)
            {
                // Without a separate title font, titles use the body font and material.
                _titleFont = _bodyFont;
                _titleMat = _bodyMat;
            }
            if (_sFrame == null)
            {
                // Generated 16x16 frame with a 3 px edge, used when the store window offered none.
                _sFrame = Frame(new Color(0.55f, 0.36f, 0.20f, 1f), new Color(0.30f, 0.20f, 0.10f, 1f), 3);
                _frameType = Image.Type.Sliced;
            }
            if (_sDark == null)
            {
                // The box then uses the white tile tinted by _darkColor.
                _sDark = _sWhite;
            }
            if (_sButton == null)
            {
                _sButton = Frame(new Color(0.29f, 0.29f, 0.29f, 1f), new Color(0.74f, 0.49f, 0.11f, 1f), 3);
                _buttonType = Image.Type.Sliced;
            }
        }

        private static RectTransform Rect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Picks title or body font and material; normal wrapping with overflow lets H measure the
        /// full height at a given width.
        /// </summary>
        private TextMeshProUGUI Label(Transform parent, string name, bool title, float size,
            float[] color, TextAlignmentOptions al)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Nieaktywny, dopóki komponent nie jest ustawiony – bez rysowania w połowie.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            t.font = title ? _titleFont : _bodyFont;
            Material mat = title ? _titleMat : _bodyMat;
            if (mat != null)
            {
                t.fontSharedMaterial = mat;
            }
            else
            {
                MagiaTmpFont.Contrast(t);
            }
            t.fontSize = size;
            t.enableAutoSizing = false;
            t.color = C(color);
            t.alignment = al;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Overflow;
            t.richText = true;
            t.raycastTarget = false;
            go.SetActive(true);
            return t;
        }

        private TextMeshProUGUI Text(string name, float[] color, TextAlignmentOptions al)
        {
            return Label(_box, name, false, 18f, color, al);
        }

        private TextMeshProUGUI Header(string name)
        {
            TextMeshProUGUI h = Label(_box, name, false, 20f, OdynPanelStyle.HeaderColor,
                TextAlignmentOptions.TopLeft);
            h.fontStyle = FontStyles.Bold;
            return h;
        }

        /// <summary>
        /// Prefers a clone of the store's buy button so it matches the game. A clone without a text
        /// label is destroyed and the self-made button below is used instead.
        /// </summary>
        private Button MakeButton(Transform parent, out TextMeshProUGUI label)
        {
            label = null;
            // Najpierw prawdziwy przycisk sklepu (wizualnie najzgodniejszy)...
            try
            {
                StoreGui st = StoreGui.instance;
                if (st != null && st.m_buyButton != null)
                {
                    GameObject go = UnityEngine.Object.Instantiate(st.m_buyButton.gameObject, parent, false);
                    go.name = "Przycisk";
                    // Bez odziedziczonej obsługi pada.
                    foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
                    {
                        // A pad component on the clone's root is removed alone; on a child, the
                        // whole child object is removed.
                        UnityEngine.Object.Destroy(pad.gameObject == go ? (UnityEngine.Object)pad : pad.gameObject);
                    }
                    RectTransform rt = (RectTransform)go.transform;
                    rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0f);
                    rt.sizeDelta = new Vector2(OdynPanelStyle.ButtonWidth, 45f);
                    Button b = go.GetComponent<Button>();
                    // A fresh event drops every listener carried over from the store button, so
                    // only OnButton is attached afterwards.
                    b.onClick = new Button.ButtonClickedEvent();
                    b.interactable = true;
                    label = go.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label != null)
                    {
                        RectTransform tr = label.rectTransform;
                        tr.anchorMin = Vector2.zero;
                        tr.anchorMax = Vector2.one;
                        tr.offsetMin = new Vector2(10f, 5f);
                        tr.offsetMax = new Vector2(-10f, -5f);
                        label.enableAutoSizing = false;
                        label.fontSize = 20f;
                        label.alignment = TextAlignmentOptions.Center;
                        label.textWrappingMode = TextWrappingModes.NoWrap;
                        label.overflowMode = TextOverflowModes.Overflow;
                        return b;
                    }
                    UnityEngine.Object.Destroy(go);
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaOdynPanel.Button", e);
            }
            // ...a zapasowo własny przycisk.
            RectTransform rt2 = Rect("Przycisk", parent);
            rt2.anchorMin = rt2.anchorMax = rt2.pivot = new Vector2(0.5f, 0f);
            rt2.sizeDelta = new Vector2(OdynPanelStyle.ButtonWidth, 45f);
            Image img = rt2.gameObject.AddComponent<Image>();
            img.sprite = _sButton;
            img.type = _buttonType;
            img.pixelsPerUnitMultiplier = _buttonPpu;
            Button own = rt2.gameObject.AddComponent<Button>();
            own.targetGraphic = img;
            label = Label(rt2, "Napis", false, 20f,
                OdynPanelStyle.ButtonTextColor, TextAlignmentOptions.Center);
            label.fontStyle = FontStyles.Bold;
            RectTransform tr2 = label.rectTransform;
            tr2.anchorMin = Vector2.zero;
            tr2.anchorMax = Vector2.one;
            tr2.offsetMax = tr2.offsetMin = Vector2.zero;
            return own;
        }

        /// <summary>
        /// Kind 1 draws a check, -1 a cross and 0 an empty ring, each on a coloured disc.
        /// </summary>
        private void MakeIcons()
        {
            _sKept = Mark(new Color(0.25f, 0.62f, 0.25f, 1f), 1);
            _sBroken = Mark(new Color(0.70f, 0.18f, 0.15f, 1f), -1);
            _sNone = Mark(new Color(0.60f, 0.55f, 0.45f, 1f), 0);
        }

        /// <summary>
        /// 4x4 solid tile with a 1 px slicing border on every side.
        /// </summary>
        private static Sprite Plain(Color c)
        {
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    tex.SetPixel(x, y, c);
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 4f, 4f), new Vector2(0.5f, 0.5f), 100f,
                0u, SpriteMeshType.FullRect, new Vector4(1f, 1f, 1f, 1f));
        }

        /// <summary>
        /// Pixels within border of any side take the edge colour. The slice is border + 1, so with
        /// border 3 each corner slice is 4 px and holds the whole edge plus one fill pixel.
        /// </summary>
        private static Sprite Frame(Color fill, Color edge, int border)
        {
            Texture2D tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    bool e = x < border || y < border || x >= 16 - border || y >= 16 - border;
                    tex.SetPixel(x, y, e ? edge : fill);
                }
            }
            tex.Apply();
            float slice = border + 1f;
            return Sprite.Create(tex, new Rect(0, 0, 16f, 16f), new Vector2(0.5f, 0.5f),
                100f, 0u, SpriteMeshType.FullRect, new Vector4(slice, slice, slice, slice));
        }

        /// <summary>
        /// 32x32 disc centred at 15.5: distance 13.5 to 15 is a dark semi-transparent rim, the
        /// inside takes c, and kind 0 clears everything under 10.5 to make a ring. Check and cross
        /// strokes are then painted white over it.
        /// </summary>
        private static Sprite Mark(Color c, int kind)
        {
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color clear = new Color(0f, 0f, 0f, 0f), ink = new Color(1f, 1f, 1f, 1f), rim = new Color(0f, 0f, 0f, 0.85f);
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = x - 15.5f, dy = y - 15.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    Color p = d <= 15f ? (d >= 13.5f ? rim : (kind == 0 && d < 10.5f ? clear : c)) : clear;
                    if (kind == 1 && (OnSeg(x, y, 8f, 16f, 13f, 10f) || OnSeg(x, y, 13f, 10f, 24f, 22f)))
                    {
                        p = ink;
                    }
                    if (kind == -1 && (OnSeg(x, y, 9f, 9f, 22f, 22f) || OnSeg(x, y, 9f, 22f, 22f, 9f)))
                    {
                        p = ink;
                    }
                    tex.SetPixel(x, y, p);
                }
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, 32f, 32f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Projects the pixel onto segment AB, clamps to its ends, and accepts squared distances up
        /// to 2.6, which makes a stroke about 1.6 px to each side of the line.
        /// </summary>
        private static bool OnSeg(int x, int y, float ax, float ay, float bx, float by)
        {
            float vx = bx - ax, vy = by - ay, wx = x - ax, wy = y - ay;
            float t = Mathf.Clamp01((wx * vx + wy * vy) / (vx * vx + vy * vy));
            float dx = ax + t * vx - x, dy = ay + t * vy - y;
            return dx * dx + dy * dy <= 2.6f;
        }

        // ---------------- refresh ----------------

        private static float H(TextMeshProUGUI t, float w)
        {
            return Mathf.Ceil(t.GetPreferredValues(t.text, w, 0f).y);
        }

        /// <summary>
        /// Top-left anchoring with y measured downwards from the parent's top edge.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // Komunikat z odstępem (gapBefore), wysokość doliczana do _y.
        private void Flow(TextMeshProUGUI t, string text, float gapBefore)
        {
            t.gameObject.SetActive(true);
            t.text = MagiaLang.Tr(text);
            float w = OdynPanelStyle.ColumnWidth;
            _y += gapBefore;
            float h = H(t, w);
            Place(t.rectTransform, 10f, _y, w, h);
            _y += h;
        }

        /// <summary>
        /// Deactivates only when active; null is ignored.
        /// </summary>
        private void Hide(Component c)
        {
            if (c != null && c.gameObject.activeSelf)
            {
                c.gameObject.SetActive(false);
            }
        }

        private void Refresh()
        {
            // The next refresh is scheduled before the early return, so a missing player or site
            // does not cause a refresh every frame.
            _refreshAt = Time.unscaledTime + 0.25f;
            Player p = Player.m_localPlayer;
            MagiaOdynSite site = _site;
            if (p == null || site == null)
            {
                return;
            }
            OdynState s = MagiaOdyn.State;
            long now = MagiaOdyn.Now;
            bool mine = site.Mine(s);
            int slots = 0;
            // Offers are fetched only in phase 0 with a linked site, Eikthyr set and the cooldown
            // over; otherwise slots stays 0.
            if (s.Phase == 0 && site.Linked && MagiaOdyn.Eikthyr
                && now >= s.Cooldown)
            {
                slots = site.Offers(p, out _o1, out _o2);
            }
            MagiaOdynRules.OdynView view = MagiaOdynRules.View(MagiaOdyn.Eikthyr, site.Linked, s, mine, now, slots);
            // Quest and Done count as progress; every other view gets the locked layout.
            bool choose = view == MagiaOdynRules.OdynView.Choose;
            bool progress = view == MagiaOdynRules.OdynView.Quest || view == MagiaOdynRules.OdynView.Done;
            bool locked = !choose && !progress;
            OdynQuest q = progress ? MagiaOdynRules.Quest(s.Quest) : null;
            // Membership is checked only for progress views; in the others it stays false.
            bool member = progress && MagiaOdynRules.IsMember(s, MagiaOdyn.MyId);

            float width = 540f;
            float col = OdynPanelStyle.ColumnWidth;
            float betweenCards = 10f;

            _title.text = MagiaLang.Tr(progress && q != null
                ? (view == MagiaOdynRules.OdynView.Done ? "Wykonane: " + q.Title : q.Title)
                : MagiaOdynRules.ViewTitle(view));
            // Tytuł w kilku wierszach przesuwa treść w dół o nadmiar wysokości.
            float contentTopY;
            {
                float listW = OdynPanelStyle.ContentWidth;
                float titleH = H(_title, listW);
                float oneLine = Mathf.Ceil(_title.GetPreferredValues("Ag", listW, 0f).y);
                _title.rectTransform.sizeDelta = new Vector2(listW, titleH);
                _title.rectTransform.anchoredPosition = new Vector2(0f,
                    -12f - (titleH - oneLine) * 0.5f);
                contentTopY = 35f + Mathf.Max(0f, titleH - oneLine);
            }
            // _y: bieżąca wysokość treści w ramce.
            _y = 10f;

            // Everything starts hidden, so each refresh shows only what its view places below.
            Hide(_lore); Hide(_lock); Hide(_hint); Hide(_hGoal); Hide(_goal); Hide(_bar);
            Hide(_hCond); Hide(_note); Hide(_hMembers); Hide(_members); Hide(_hTimes); Hide(_times);
            Hide(_statusText);
            for (int i = 0; i < 2; i++)
            {
                Hide(_condIcon[i]); Hide(_condText[i]); Hide(_cards[i]);
            }

            if (locked)
            {
                Flow(_lock, MagiaOdynRules.LockText(view, s, now), 0f);
            }
            else if (choose)
            {
                Flow(_lore, "Hugin trzyma w dziobie dwie zakryte karty. Treść zadania poznasz dopiero po wyborze.", 0f);
                // The first pass measures both cards and keeps the taller height so both share
                // rowH; the second pass places them. Card height is 10 + header + 4 + body + 10 +
                // footer + 10.
                _y += betweenCards;
                float cardW = OdynPanelStyle.CardWidth;
                float innerW = cardW - 20f;
                float rowH = 0f;
                for (int i = 0; i < 2; i++)
                {
                    OdynOffer o = i == 0 ? _o1 : _o2;
                    // Offers beyond the slot count or missing are skipped and their cards stay
                    // hidden.
                    if (o == null || i >= slots)
                    {
                        continue;
                    }
                    _cardHead[i].text = MagiaLang.Tr(i == 0 ? "Oferta I" : "Oferta II");
                    _cardBody[i].text = MagiaLang.Tr(
                        MagiaOdynRules.ChallengesText(MagiaOdynRules.ChallengeCount(o)) +
                        "\ntrudność: " + MagiaOdynRules.DifficultyName(MagiaOdynRules.Difficulty(o)));
                    _cardFoot[i].text = MagiaLang.Tr("Kliknij, by wybrać");
                    float cardH = 10f + H(_cardHead[i], innerW) + 4f
                        + H(_cardBody[i], innerW) + betweenCards
                        + H(_cardFoot[i], innerW) + 10f;
                    rowH = Mathf.Max(rowH, cardH);
                }
                for (int i = 0; i < 2; i++)
                {
                    if ((i == 0 ? _o1 : _o2) == null || i >= slots)
                    {
                        continue;
                    }
                    _cards[i].gameObject.SetActive(true);
                    RectTransform cr = (RectTransform)_cards[i].transform;
                    // A single offer is centred at x 0; two use CardX for their positions.
                    float cx = slots == 1 ? 0f : OdynPanelStyle.CardX(i);
                    cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 1f);
                    cr.pivot = new Vector2(0.5f, 1f);
                    cr.anchoredPosition = new Vector2(cx, -_y);
                    cr.sizeDelta = new Vector2(cardW, rowH);
                    float cy = 10f;
                    float hh = H(_cardHead[i], innerW);
                    PlaceCenter(_cardHead[i].rectTransform, cy, innerW, hh);
                    cy += hh + 4f;
                    float hb = H(_cardBody[i], innerW);
                    PlaceCenter(_cardBody[i].rectTransform, cy, innerW, hb);
                    float hf = H(_cardFoot[i], innerW);
                    // The footer is pinned 10 px above the card bottom, so footers line up even
                    // when the bodies differ in height.
                    PlaceCenter(_cardFoot[i].rectTransform, rowH - 10f - hf, innerW, hf);
                }
                _y += rowH;
                Flow(_hint, "Wybierający od razu staje się uczestnikiem. Inni dołączają w tym oknie przez " + 60 + " s. Wyzwania obowiązują tylko uczestników.", betweenCards);
                Flow(_note, "Pentagram zgaśnie za " + MagiaOdynRules.Clock(site.LifeLeft) + ".", 4f);
            }
            else
            {
                Flow(_lore, q != null ? MagiaOdynRules.Lore(q) : "", 0f);
                Flow(_hGoal, "Cel", betweenCards);
                Flow(_goal, Cap(MagiaOdynRules.WhatFor(q, s.Tier)), 4f);
                _y += 4f;
                _bar.gameObject.SetActive(true);
                Place(_bar, 10f, _y, col, 24f);
                // The fill anchor is kept at least 0.001 wide.
                _barFill.anchorMax = new Vector2(Mathf.Max(0.001f, MagiaOdynRules.Progress01(s)), 1f);
                // In phase 1 a Touch quest shows the biome to touch in place of the usual goal
                // text.
                _barText.text = MagiaLang.Tr(q != null && q.Kind == OdynKind.Touch && s.Phase == 1 ? "dotknij znaku (" + MagiaOdynRules.BiomeName(s.Biome) + ")" : MagiaOdynRules.GoalText(q, s));
                _y += 24f;

                Flow(_hCond, "Wyzwania", betweenCards);
                int cond = 0;
                for (int k = 0; k < 2; k++)
                {
                    // A challenge id of 0 means no challenge in that slot.
                    int id = k == 0 ? s.C1 : s.C2;
                    OdynCond c = id != 0 ? MagiaOdynRules.Cond(id) : null;
                    if (c == null)
                    {
                        continue;
                    }
                    int mark = MagiaOdynRules.CondMark(s, id, member);
                    _y += 4f;
                    // Text column at x 38 with width col - 28; the 20x20 icon sits at x 10.
                    float cv = 38f, wix = col - 20f - 8f;
                    _condText[k].gameObject.SetActive(true);
                    _condText[k].text = MagiaLang.Tr(c.Name + (mark > 0 ? " – dotrzymane" : mark < 0 ? " – złamane" : " – nie dotyczy (nie uczestniczysz)"));
                    float th = H(_condText[k], wix);
                    float rowH = Mathf.Max(th, 20f);
                    _condIcon[k].gameObject.SetActive(true);
                    _condIcon[k].sprite = mark > 0 ? _sKept : mark < 0 ? _sBroken : _sNone;
                    float textH = Mathf.Ceil(_condText[k].GetPreferredValues("Ag", wix, 0f).y);
                    // The icon is centred on the first text line. For example, a one-line height
                    // of 22 in a 44 px row gives an offset of (22 - 20) * 0.5 = 1.
                    Place(_condIcon[k].rectTransform, 10f, _y + (Mathf.Min(rowH, textH) - 20f) * 0.5f,
                        20f, 20f);
                    Place(_condText[k].rectTransform, cv, _y, wix, th);
                    _y += rowH;
                    cond++;
                }
                // With no challenges, the first challenge label is reused to say so.
                if (cond == 0)
                {
                    Flow(_condText[0], "brak", 4f);
                }

                Flow(_hMembers, "Udział", betweenCards);
                // Collapses the double-spaced separator from MembersText into a single-spaced one.
                Flow(_members, MagiaOdynRules.MembersText(Names(s), MagiaOdynRules.JoinLeft(s, now)).Replace("  •  ", " • "), 4f);
                Flow(_note, "Wyzwania obowiązują tylko uczestników" + (member ? " • uczestniczysz" : " • nie uczestniczysz"), 4f);
                Flow(_hTimes, "Czas i dar", betweenCards);
                Flow(_times, MagiaOdynRules.TimesLine(s, now, site.LifeLeft), 4f);
            }
            // Non-members of a finished quest get a one-second notice whenever no other status is
            // pending; a message from Say shows until it expires.
            if (view == MagiaOdynRules.OdynView.Done && !member && string.IsNullOrEmpty(_status))
            {
                _status = "Dar odbiera jeden z uczestników.";
                _statusUntil = Time.unscaledTime + 1f;
            }
            // Expired status is cleared here, so it disappears on the first refresh after its
            // deadline.
            if (Time.unscaledTime > _statusUntil)
            {
                _status = "";
            }
            if (!string.IsNullOrEmpty(_status))
            {
                Flow(_statusText, _status, betweenCards);
            }
            MagiaOdynRozwojRules.State dev = MagiaOdynRozwoj.Mine;
            // The development line appears when free points exist or any have been spent.
            if (dev.Free > 0 || dev.HpPts + dev.StaPts + dev.FlowPts > 0)
            {
                Flow(_devText, MagiaOdynRozwojRules.Line(dev), betweenCards);
            }
            else
            {
                Hide(_devText);
            }

            // Ten pixels of bottom padding below the last element.
            float contentH = _y + 10f;
            Place(_box, 10f, contentTopY,
                OdynPanelStyle.ContentWidth, contentH);

            // Bit mask of quest actions; slots fill in the order join, claim, leave, abort, and
            // abort reads "Potwierdź" while a confirmation is pending.
            int act = MagiaOdynRules.Buttons(view, s, member, now);
            int bn = 0;
            if ((act & 1) != 0) SetBtn(bn++, 1, "Dołącz");
            if ((act & 8) != 0) SetBtn(bn++, 8, "Odbierz dar");
            if ((act & 2) != 0) SetBtn(bn++, 2, "Opuść");
            if ((act & 4) != 0)
                SetBtn(bn++, 4, Time.unscaledTime < _confirmUntil ? "Potwierdź" : "Przerwij");
            // Development buttons appear only when no quest button took a slot.
            if (bn == 0)
            {
                MagiaOdynRozwojRules.State pool = MagiaOdynRozwoj.Mine;
                if (pool.Free > 0)
                {
                    if (MagiaOdynRozwojRules.CanSpend(pool, 0)) SetBtn(bn++, BDevHp, "+5 zdrowia");
                    if (MagiaOdynRozwojRules.CanSpend(pool, 1)) SetBtn(bn++, BDevSta, "+5 kondycji");
                    if (MagiaOdynRozwojRules.CanSpend(pool, 2)) SetBtn(bn++, BDevFlow, "+0,5 Y/s");
                }
            }
            // Unused slots are hidden and reset to 0, so a stale action cannot fire from them.
            for (int i = bn; i < 3; i++)
            {
                _btn[i].gameObject.SetActive(false);
                _btnAct[i] = 0;
            }
            for (int i = 0; i < bn && i < 3; i++)
            {
                RectTransform tr = (RectTransform)_btn[i].transform;
                // Buttons are bottom-anchored 10 px up, and ButtonX spreads them by index and
                // count.
                tr.anchoredPosition = new Vector2(OdynPanelStyle.ButtonX(i, bn), 10f);
            }

            // Title area, content, 10 px padding, plus 55 px for the 45 px button row and its 10
            // px offset when buttons are shown.
            float height = contentTopY + contentH + 10f +
                           (bn > 0 ? 55f : 0f);
            _win.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Uppercases only the first character; null or empty gives "".
        /// </summary>
        private static string Cap(string t)
        {
            return string.IsNullOrEmpty(t) ? "" : char.ToUpperInvariant(t[0]) + t.Substring(1);
        }

        private static void PlaceCenter(RectTransform rt, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// At most three slots exist; later calls are ignored.
        /// </summary>
        private void SetBtn(int slot, int act, string text)
        {
            if (slot >= 3)
            {
                return;
            }
            _btn[slot].gameObject.SetActive(true);
            _btnAct[slot] = act;
            if (_btnText[slot] != null)
            {
                _btnText[slot].text = MagiaLang.Tr(text);
            }
        }

        /// <summary>
        /// Maps member ids to display names in member order, reusing _names.
        /// </summary>
        private List<string> Names(OdynState s)
        {
            _names.Clear();
            for (int i = 0; i < s.Members.Count; i++)
            {
                _names.Add(NameOf(s.Members[i]));
            }
            return _names;
        }

        /// <summary>
        /// Loaded players are checked first, then the network player list by matching each
        /// character's stored player id. Errors are logged and fall through to the out-of-range
        /// text.
        /// </summary>
        private static string NameOf(long pid)
        {
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] != null && all[i].GetPlayerID() == pid)
                {
                    return all[i].GetPlayerName();
                }
            }
            try
            {
                if (ZNet.instance != null && ZDOMan.instance != null)
                {
                    foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                    {
                        ZDO z = ZDOMan.instance.GetZDO(info.m_characterID);
                        if (z != null && z.GetLong(ZDOVars.s_playerID, 0L) == pid)
                        {
                            return info.m_name;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaOdynPanel.NameOf", e);
            }
            return "gracz poza zasięgiem";
        }

        /// <summary>
        /// Shows the message for 4 s and forces a refresh on the next Update so it appears at once.
        /// </summary>
        private void Say(string text)
        {
            _status = text;
            _statusUntil = Time.unscaledTime + 4f;
            _refreshAt = 0f;
        }

        /// <summary>
        /// Sends only the card index to the site; the chosen quest appears once later refreshes
        /// show the new state.
        /// </summary>
        private void OnCard(int idx)
        {
            try
            {
                if (_site == null)
                {
                    return;
                }
                _site.Choose(idx);
                Say("Hugin niesie twój wybór do Odyna…");
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaOdynPanel.Card", e);
            }
        }

        /// <summary>
        /// The slot's stored action code picks the call, and each network request carries the
        /// current state's Seq.
        /// </summary>
        private void OnButton(int slot)
        {
            try
            {
                OdynState s = MagiaOdyn.State;
                switch (_btnAct[slot])
                {
                    case 1:
                        MagiaOdyn.SendJoin(s.Seq);
                        Say("Prośba o dołączenie wysłana…");
                        break;
                    case 2:
                        MagiaOdyn.SendLeave(s.Seq);
                        Say("Opuszczasz zadanie – wyzwania już cię nie dotyczą.");
                        break;
                    case 4:
                        // The first click arms a 4 s window and the second click inside it sends
                        // the abort; a click after the window expires arms it again.
                        if (Time.unscaledTime >= _confirmUntil)
                        {
                            _confirmUntil = Time.unscaledTime + 4f;
                            Say("Kliknij jeszcze raz w ciągu 4 s, by przerwać. Ofiary przepadną, sieć odpocznie 20 min.");
                        }
                        else
                        {
                            _confirmUntil = -10f;
                            MagiaOdyn.SendAbort(s.Seq);
                            Say("Zadanie przerwane.");
                        }
                        break;
                    case 8:
                        MagiaOdyn.SendClaim(s.Seq);
                        Say("Hugin przynosi dar…");
                        break;
                    case BDevHp:
                        // Development clicks spend a point locally and report whether the spend
                        // succeeded.
                        Say(MagiaOdynRozwoj.Spend(0) ? "Zdrowie +5 – na stałe." : "Nie można przydzielić.");
                        break;
                    case BDevSta:
                        Say(MagiaOdynRozwoj.Spend(1) ? "Kondycja +5 – na stałe." : "Nie można przydzielić.");
                        break;
                    case BDevFlow:
                        Say(MagiaOdynRozwoj.Spend(2) ? "Przepływ +0,5 Y/s – na stałe." : "Nie można przydzielić.");
                        break;
                }
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaOdynPanel.Button", e);
            }
        }
    }
}

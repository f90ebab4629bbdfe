/*
 * Draws the Grimuar book window with Unity IMGUI and unlocks or grants runes for the local player.
 * Each frame, DrawBookGui prepares the book styles, loads the background art once and builds the
 * bookmark textures. It then draws the dimming veil and panel, the top tab row, and the section
 * chosen by _mainTab, with a footer at the bottom. The Runy section splits into an atlas page, a
 * rune page and a status strip for one selected card. TryFindRune reports a rune's level from the
 * book state first and from inventory copies second. TryUnlockRune stores a permanent book unlock
 * after checking requirements and taking materials, while TryGrantRune sets or adds an inventory
 * copy at a clamped quality.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// GUI Grimuaru rysowane przez IMGUI.
    /// </summary>
    public partial class GrimuarUI : MonoBehaviour
    {
        private Texture2D _bookArt;
        private Texture2D _bookTabOff;
        private Texture2D _bookTabOn;
        private Texture2D _bookTabHover;
        /// <summary>
        /// Set before the first load attempt, so a missing or unreadable background is tried only
        /// once and not on every frame.
        /// </summary>
        private bool _bookArtTried;
        private int _bookSection;
        private Vector2 _bookAtlasScroll;
        private Vector2 _bookSideScroll;
        private Vector2 _bookTextScroll;
        private GUIStyle _bookName;
        private GUIStyle _bookSmall;
        private GUIStyle _bookTitle;
        private GUIStyle _bookNav;
        private GUIStyle _bookFooter;
        private GUIStyle _bookTabText;
        private GUIStyle _bookTabTextOn;
        private GUIStyle _tabFlat;
        private GUIStyle _tabFlatOn;
        internal const float BookTextTtl = 2f;
        private bool _btEn;
        private string _btHead;
        private string _btText;
        private float _btHeadH;
        private float _btTextH;
        internal const float BookTextPad = 20f;

        private int _bindSel;
        private Vector2 _bindTextScroll;
        private Vector2 _journalLeftScroll;
        private Vector2 _journalRightScroll;

        /// <summary>
        /// Upper bound for granted quality, and the level written into the book state on every
        /// unlock.
        /// </summary>
        private const int MaxGrantLevel = 4;

        private bool _open;
        private static GrimuarUI s_instance;
        private float _fade;
        private Vector2 _stripScroll;
        private Vector2 _detailScroll;
        private int _selected;
        private int _detailTab;

        // Style cache.
        private GUIStyle _titleStyle;
        private GUIStyle _subStyle;
        private GUIStyle _hintStyle;
        private GUIStyle _stripName;
        private GUIStyle _stripMeta;
        private GUIStyle _detailName;
        private GUIStyle _detailBody;
        private GUIStyle _detailHead;
        private GUIStyle _detailMuted;
        private GUIStyle _detailMutedLeft;
        private GUIStyle _lvlOn;
        private GUIStyle _lvlOff;
        private GUIStyle _btnGrant;
        private GUIStyle _panelTitle;
        private GUIStyle _panelBody;
        private GUIStyle _eitrStyle;
        private GUIStyle _barLabel;

        private Texture2D _veil;       // przyciemnienie tła gry
        private Texture2D _panelBg;
        private Texture2D _cardBg;
        private Texture2D _cardSel;
        private Texture2D _cardLocked;
        private Texture2D _slotBg;
        private Texture2D _silver;
        private Texture2D _silverDim;
        private Texture2D _goldSoft;
        private Texture2D _btnBg;
        private Texture2D _btnBgHover;
        private Texture2D _btnAccent;
        private Texture2D _btnAccentHover;
        private Texture2D _lvlBg;
        private Texture2D _lvlBgOn;
        private Texture2D[] _runeIcons;
        private Texture2D[] _glyphFallback;
        private bool _stylesReady;
        private bool _iconsReady;
        private bool _wasDown;
        private string _lastTickError;

        private CursorLockMode _prevLock;
        private bool _prevVisible;
        private bool _cursorSaved;

        private GUIStyle _fit956;

        private GUIStyle _glyphStyle;

        private int _treeSel;
        private string _nodeSel, _treeMsg;
        private float _treeMsgUntil;
        private GUIStyle _richLeft;
        private float _featHeight;

        private string _mlotekMsg;

        private float _todayAt = -1f;
        private string _todayText;
        private bool _chronAll;

        private bool _mocOpen;
        private bool _mocConfirmEitr;

        /// <summary>
        /// Selects which section DrawBookGui draws. Settings tabs share this field and are told
        /// apart through IsSettingsTab.
        /// </summary>
        private MainTab _mainTab = MainTab.Runy;
        private Vector2 _refScroll;
        private Vector2 _bindOuter;

        private const float IllW = 600f, IllH = 700f;
        private static Texture2D s_tutDisc, s_tutRing, s_tutBoardGrad,
            s_tutIllGrad, s_tutGoldTex, s_tutGoldDim;
        private GUIStyle _tutBase, _tutTitle, _tutBody, _tutSmall, _tutLabel;
        private float _ix, _iy, _is;

        private static Texture2D s_tutPillar, s_tutRune;
        internal const float PillarTexW = 320f, PillarTexH = 600f;
        internal const float PillarGroundX = 171.8f, PillarGroundY = 593.7f;
        internal const float PillarTopX = 154f, PillarTopY = 19.2f;
        internal const float PillarScale = 0.7860497f;
        internal const float PillarCx = 300f;
        internal const float PillarGy = 590f;
        internal const float PillarRuneSize = 72f;
        internal const float PillarRuneGap = 30f;

        private static Texture2D s_tutAmulet;
        private static Sprite s_tutPick, s_tutStaff;
        private int _tutPage;
        private Vector2 _tutScroll;

        private static Texture2D s_tutBoxEdgeTex;
        private GUIStyle _tutSmallGold;
        private string _tutTitleText;
        private float _tutTitleW;

        internal const float TutGlyphKeysY = 584f;
        internal const float TutGlyphLeftX = 150f;
        internal const float TutGlyphRightX = 450f;
        internal const float TutTriY = 265f;
        internal const float TutTriD = 224f;
        internal const float TutTriScribble = 165f;
        internal const float TutTriHeadY = 415f;
        internal const float TutTriScale = 0.62f;
        internal const float TutWallY = 190f;
        internal const float TutWallD = 224f;
        internal const float TutWallScribble = 200f;
        internal const float TutWallHeadY = 410f;
        internal const float TutWallScale = 0.8f;
        internal const float TutPentY = 235f;
        internal const float TutPentD = 430f;
        internal const float TutPentSquash = 0.38f;
        internal const float TutPentHeadY = 395f;
        internal const float TutPentScale = 0.9f;

        private static bool s_whereCacheEn818;
        private static Texture2D s_cardTex;
        private static Texture2D s_cardEdge;
        private GUIStyle _cardBtn;

        /// <summary>
        /// Czy przedmiot odpowiada danej runie.
        /// </summary>
        internal static bool MatchesRune(ItemDrop.ItemData it, MagiaRuneId id)
        {
            // False when the item does not map to any rune id, so unrelated items never match.
            MagiaRuneId got;
            return MagiaBookInventory.TryMapItemToId(it, out got) && got == id;
        }

        /// <summary>
        /// Poziom runy: odblokowanie z Księgi albo najwyższa jakość egzemplarza
        /// w ekwipunku (0 = brak).
        /// </summary>
        private static bool TryFindRune(RuneCard card, out int level)
        {
            // level stays 0 on every failure path, so callers can read it even when false is
            // returned.
            level = 0;
            // When the book is enabled, an unlock of 1 or more wins and the inventory is never
            // scanned. A zero unlock falls through to the inventory.
            if (MagiaBookItem.IsEnabled) {
                MagiaBookState.EnsureLoaded();
                int unlocked = MagiaBookState.GetUnlock(card.StatsId);
                if (unlocked >= 1) {
                    level = unlocked;
                    return true;
                }
            }
            // Without a player or inventory, or if listing items throws, the rune counts as not
            // found.
            var p = Player.m_localPlayer;
            if (p == null) return false;
            var inv = p.GetInventory();
            if (inv == null) return false;
            List<ItemDrop.ItemData> items = null;
            try { items = inv.GetAllItems(); }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.L1823", ex); return false; }
            if (items == null) return false;
            // best keeps the highest quality among all matching copies. found is separate because
            // a copy can exist even with a quality below 1.
            int best = 0;
            bool found = false;
            foreach (var it in items) {
                if (!MatchesRune(it, card.StatsId)) continue;
                found = true;
                // Quality is raised to at least 1: copies of quality 0 and 2 give level 2, and a
                // single copy of quality 0 gives level 1.
                best = Mathf.Max(best, Mathf.Max(1, it.m_quality));
            }
            level = best;
            return found;
        }

        /// <summary>
        /// Trwałe odblokowanie runy z Księgi za materiały z ekwipunku.
        /// Wymaga Księgi w ekwipunku; Raidho dodatkowo wymaga kuźni poziomu ≥ 2.
        /// </summary>
        private static void TryUnlockRune(RuneCard card, int targetLevel)
        {
            targetLevel = Mathf.Clamp(targetLevel, 1, MaxGrantLevel);
            var player = Player.m_localPlayer;
            if (player == null) return;
            // Checks run before any material is taken: book in inventory, not already unlocked,
            // the Raidho forge gate, then affordability. A failed check only shows a centre
            // message.
            if (!MagiaBookAccess.HasBookInInventory(player)) {
                player.Message(MessageHud.MessageType.Center,
                    "Weź Księgę Run do ekwipunku", 0, null);
                return;
            }
            MagiaBookState.EnsureLoaded();
            // Uses the raw unlock value to decide whether the rune is already unlocked, and stops
            // without cost if so.
            if (MagiaBookState.GetUnlockRaw(card.StatsId) >= 1) {
                player.Message(MessageHud.MessageType.Center,
                    card.ShortName + ": już odblokowana", 0, null);
                return;
            }
            // From here targetLevel is 1, so the forge gate, the recipe and both log lines all use
            // level 1.
            targetLevel = 1;   // pierwsze odblokowanie = zawsze koszt poziomu 1
            // Only Raidho has the forge requirement. Every other rune skips this check.
            if (card.StatsId == MagiaRuneId.Raidho
                && !MagiaBookCosts.RaidhoForgeGateOk(player, targetLevel)) {
                player.Message(MessageHud.MessageType.Center,
                    "Raidho: stań przy kuźni poziomu ≥ 2", 0, null);
                return;
            }
            // The recipe text for this rune at level 1 is parsed into the material list checked
            // below.
            var need = MagiaBookCosts.Parse(
                MagiaBookCosts.RecipeString(card.StatsId, targetLevel));
            // lackName names the first missing material for the message, and "?" is shown when it
            // is null.
            if (!MagiaBookInventory.CanAfford(player, need, out var lackName)) {
                player.Message(MessageHud.MessageType.Center,
                    "Brak materiałów: " + (lackName ?? "?"), 0, null);
                return;
            }
            // Consume can still fail after CanAfford passed. The unlock is then not written.
            if (!MagiaBookInventory.Consume(player, need)) {
                player.Message(MessageHud.MessageType.Center,
                    "Nie udało się pobrać materiałów", 0, null);
                return;
            }
            // The rune is stored at MaxGrantLevel even though only the level-1 cost was paid.
            MagiaBookState.SetUnlock(card.StatsId, MaxGrantLevel);
            // If the currently active rune has no unlock, the new rune becomes active, so the
            // player always has a usable active rune after the first unlock.
            if (MagiaBookState.GetUnlock(MagiaBookState.Active) < 1)
                MagiaBookState.SetActive(card.StatsId);
            // Book quality is synced after the state change. A failure here is only logged, and
            // the unlock stays in place.
            try { MagiaBookAccess.SyncBookQuality(player); }
            catch (Exception ex) { MagiaLog.Site("GrimuarUI.TryUnlockRune#1", ex); }
            player.Message(MessageHud.MessageType.Center,
                "Odblokowano " + card.ShortName, 0, null);
            // The Once log is keyed per rune and level, so it appears once per key. The LogInfo
            // below is written on every unlock.
            MagiaLog.Once(MagiaRunicznaPlugin.Log,
                "book.unlock.ui." + card.StatsId + ".L" + targetLevel,
                "Księga UI: unlock " + card.StatsId + " L" + targetLevel,
                BepInEx.Logging.LogLevel.Info);
            MagiaRunicznaPlugin.Log.LogInfo(
                "Księga: unlock " + card.StatsId + " L" + targetLevel);
        }

        /// <summary>
        /// Puts a rune copy of the given quality into the local player's inventory, or changes an
        /// existing copy, and reports the result with a centre message.
        /// </summary>
        private static void TryGrantRune(RuneCard card, int level)
        {
            // Quality is clamped: 7 becomes 4 and 0 becomes 1.
            level = Mathf.Clamp(level, 1, MaxGrantLevel);
            var player = Player.m_localPlayer;
            if (player == null) {
                MagiaRunicznaPlugin.Log.LogWarning("Grimuar grant: brak lokalnego gracza.");
                return;
            }
            // Returns silently while chat has focus or the console, a text input, the store or the
            // menu is open.
            if (Chat.instance && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || TextInput.IsVisible()
                || StoreGui.IsVisible() || Menu.IsVisible()) return;
            var eq = player.GetInventory();
            if (eq == null) return;
            try {
                // Istniejący egzemplarz runy dostaje nową jakość zamiast drugiej sztuki.
                var all = eq.GetAllItems();
                ItemDrop.ItemData existing = null;
                if (all != null) {
                    foreach (var it in all) {
                        if (!MatchesRune(it, card.StatsId)) continue;
                        existing = it;
                        break;
                    }
                }
                if (existing != null) {
                    // The existing copy is changed in place instead of adding a second one, and
                    // its durability is refilled to the maximum for the new quality.
                    existing.m_quality = level;
                    try { existing.m_durability = existing.GetMaxDurability(); }
                    catch (Exception ex) { MagiaLog.Site("GrimuarUI.TryGrantRune#1", ex); }
                    SharedRuneItemSetup.HardenItemInstance(existing);
                    // Raises the inventory's change callback so anything listening sees the new
                    // quality. Exceptions from listeners are logged and do not stop the grant.
                    try { eq.m_onChanged?.Invoke(); }
                    catch (Exception ex) { MagiaLog.Site("GrimuarUI.TryGrantRune#2", ex); }
                    player.Message(MessageHud.MessageType.Center,
                        "Runa " + card.ShortName + " → poz. " + level, 0, null);
                    MagiaRunicznaPlugin.Log.LogInfo(
                        "Grimuar: ustawiono " + card.PrefabName + " → jakość " + level + ".");
                } else {
                    // Crafter id and name default to 0 and an empty string if reading them throws.
                    long pid = 0L;
                    string pname = "";
                    try { pid = player.GetPlayerID(); pname = player.GetPlayerName(); }
                    catch (Exception ex) { MagiaLog.Site("GrimuarUI.TryGrantRune#3", ex); }
                    // Adds one copy at the chosen quality with variant 0. A null result means the
                    // item could not be placed, usually because the inventory is full.
                    var added = eq.AddItem(card.PrefabName, 1, level, 0, pid, pname ?? "");
                    if (added == null) {
                        player.Message(MessageHud.MessageType.Center,
                            "Nie udało się dodać runy (pełny ekwipunek?)", 0, null);
                        MagiaRunicznaPlugin.Log.LogWarning(
                            "Grimuar: AddItem(" + card.PrefabName + ", q=" + level + ") zwróciło null.");
                        return;
                    }
                    SharedRuneItemSetup.HardenItemInstance(added);
                    player.Message(MessageHud.MessageType.Center,
                        "Runa " + card.ShortName + " poz. " + level, 0, null);
                    MagiaRunicznaPlugin.Log.LogInfo(
                        "Grimuar: dodano " + card.PrefabName + " jakość " + level + ".");
                }
            } catch (Exception ex) {
                // Any other exception in the grant is logged and shown as a generic error message.
                // A failure of that message itself is only logged.
                MagiaRunicznaPlugin.Log.LogWarning("Grimuar grant: " + ex.Message);
                try { player.Message(MessageHud.MessageType.Center,
                    "Błąd przyznania runy", 0, null); }
                catch (Exception ex2) { MagiaLog.Site("GrimuarUI.TryGrantRune#4", ex2); }
            }
        }

        /// <summary>
        /// Destroys the background and the three bookmark textures and nulls the fields, so
        /// EnsureBookBookmarks rebuilds the bookmarks. _bookArtTried is not reset, so EnsureBookArt
        /// does not load the background again.
        /// </summary>
        private void ReleaseBookArt()
        {
            if (_bookArt != null) { UnityEngine.Object.Destroy(_bookArt); _bookArt = null; }
            if (_bookTabOff != null) { UnityEngine.Object.Destroy(_bookTabOff); _bookTabOff = null; }
            if (_bookTabOn != null) { UnityEngine.Object.Destroy(_bookTabOn); _bookTabOn = null; }
            if (_bookTabHover != null) { UnityEngine.Object.Destroy(_bookTabHover); _bookTabHover = null; }
        }

        /// <summary>Styl tekstu zakładki Księgi.</summary>
        private GUIStyle BookBookmarkTextStyle(bool selected)
        {
            // Copies _lvlOff and then clears every background, so only text is drawn and the
            // bookmark texture underneath stays visible.
            var s = new GUIStyle(_lvlOff);
            s.alignment = TextAnchor.MiddleLeft;
            s.wordWrap = true;
            s.padding = new RectOffset(18, 10, 4, 4);
            s.border = new RectOffset(0, 0, 0, 0);
            // Both the normal and the on states are cleared, so toggled and untoggled buttons look
            // the same.
            s.normal.background = s.hover.background = s.active.background = s.focused.background = null;
            s.onNormal.background = s.onHover.background = s.onActive.background = s.onFocused.background = null;
            s.normal.textColor = selected ? GoldSoft : Cream;
            s.hover.textColor = Cream;
            s.active.textColor = GoldSoft;
            s.focused.textColor = Cream;
            return s;
        }

        /// <summary>
        /// Builds each of the three bookmark variants only while its field is null, so the textures
        /// are made once and reused until ReleaseBookArt.
        /// </summary>
        private void EnsureBookBookmarks()
        {
            if (_bookTabOff == null) _bookTabOff = BookBookmarkTexture(false, false);
            if (_bookTabOn == null) _bookTabOn = BookBookmarkTexture(true, false);
            if (_bookTabHover == null) _bookTabHover = BookBookmarkTexture(false, true);
        }

        /// <summary>Tekstura zakładki: prostokąt z obrysem i ściętym prawym końcem.</summary>
        private static Texture2D BookBookmarkTexture(bool selected, bool hover)
        {
            // A 160x64 texture with fixed colours, built pixel by pixel on the CPU.
            const int w = 160, h = 64;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                name = "MagiaRuniczna_Zakladka"
            };
            // Selected bookmarks use the warm fill and the GoldSoft edge. Hovered ones are
            // slightly lighter than idle ones, and hover has no effect when selected is true.
            Color fill = selected ? new Color(0.26f, 0.23f, 0.16f)
                : (hover ? new Color(0.19f, 0.18f, 0.15f) : new Color(0.12f, 0.13f, 0.14f));
            Color edge = selected ? GoldSoft : new Color(0.46f, 0.39f, 0.25f);
            var clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < h; y++) {
                // Rows near the top and bottom lose up to 11 pixels on the right. At y=0 the notch
                // is 11 and the tip is at x=148, at y=11 the notch is 0 and the tip is at x=159,
                // so both right corners are cut at 45 degrees.
                int notch = Math.Max(0, 11 - Math.Min(y, h - 1 - y));
                int tip = w - 1 - notch;
                for (int x = 0; x < w; x++) {
                    // The edge is 2 rows at the top and bottom, 2 columns at the cut tip, and 4
                    // columns on the left when selected, otherwise 1.
                    bool border = y < 2 || y >= h - 2 || x >= tip - 1 || x < (selected ? 4 : 1);
                    // Pixels right of the tip are fully transparent, which gives the pointed end
                    // its shape.
                    tex.SetPixel(x, y, x > tip ? clear : (border ? edge : fill));
                }
            }
            // Uploads without mipmaps and drops the CPU-side copy, so the texture cannot be read
            // or changed afterwards.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>Jednorazowe wczytanie tła Księgi z zasobów paczki.</summary>
        private void EnsureBookArt()
        {
            // Loads the background art at most once per instance. On any failure _bookArt stays
            // null and the Runy section falls back to plain page rectangles.
            if (_bookArtTried) return;
            _bookArtTried = true;
            Texture2D tex = null;
            try {
                // A missing resource stream is turned into an exception so that it takes the same
                // log-and-clean-up path as a decode failure.
                using (Stream src = MagiaZasoby.Open("MagiaRuniczna.grimuar-dark.png")) {
                    if (src == null)
                        throw new FileNotFoundException("Brak tła Księgi w paczce.");
                    byte[] bytes;
                    using (var ms = new MemoryStream()) {
                        src.CopyTo(ms);
                        bytes = ms.ToArray();
                    }
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Clamp,
                        name = "MagiaRuniczna_Grimuar"
                    };
                    // LoadImage is looked up by reflection with the (Texture2D, byte[]) signature.
                    // It replaces the 2x2 placeholder with the decoded image size.
                    MethodInfo load = typeof(ImageConversion).GetMethod("LoadImage",
                        BindingFlags.Static | BindingFlags.Public, null,
                        new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    // A missing method and a false decode result both throw, so a half-loaded
                    // texture is never kept.
                    if (load == null || !(bool)load.Invoke(null, new object[] { tex, bytes }))
                        throw new InvalidOperationException("Nie udało się odczytać tła Księgi.");
                    // Assigned only after a successful decode.
                    _bookArt = tex;
                }
            } catch (Exception ex) {
                // On failure the placeholder texture is destroyed, so no native texture is leaked.
                if (tex != null) UnityEngine.Object.Destroy(tex);
                MagiaLog.Site("GrimuarUI.Book.Art", ex);
            }
        }

        /// <summary>Etykieta głównej zakładki Księgi.</summary>
        internal static string BookTabLabel(int i) { return BookMainLabels[i]; }

        /// <summary>
        /// Decides whether a tab value belongs to the settings row. DrawBookMainTabs uses it to
        /// choose the tab list and labels.
        /// </summary>
        internal static bool IsSettingsTab(int tab) { return BookBookRules854.IsSettings(tab); }

        internal static bool SatSteps(MagiaRuneId id)
        {
            // True only for Mannaz and Pertho.
            return id == MagiaRuneId.Mannaz || id == MagiaRuneId.Pertho;
        }

        private void BookStyles()
        {
            // The book styles are created once, when _bookName is null. This needs the base styles
            // such as _stripName and _lvlOff to exist already.
            if (_bookName == null) {
                _bookName = new GUIStyle(_stripName) { alignment = TextAnchor.MiddleCenter };
                _bookSmall = new GUIStyle(_detailMutedLeft);
                _bookTitle = new GUIStyle(_titleStyle) { wordWrap = true };
                _bookNav = new GUIStyle(_lvlOff) { wordWrap = true };
                _bookFooter = new GUIStyle(_hintStyle) { normal = { textColor = Silver } };
                _bookTabText = BookBookmarkTextStyle(false);
                _bookTabTextOn = BookBookmarkTextStyle(true);
            }
            // Font sizes are copied from the base styles on every call, so the book text follows
            // any later change to those sizes.
            _bookName.fontSize = _stripName.fontSize;
            _bookSmall.fontSize = _subStyle.fontSize;
            _bookTitle.fontSize = _titleStyle.fontSize;
            _bookNav.fontSize = _lvlOff.fontSize;
            _bookFooter.fontSize = _hintStyle.fontSize;
            _bookTabText.fontSize = _lvlOff.fontSize;
            _bookTabTextOn.fontSize = _lvlOn.fontSize;
        }

        private void DrawBookGui()
        {
            BookStyles();
            EnsureBookArt();
            EnsureBookBookmarks();
            var oldColor = GUI.color; var oldEnabled = GUI.enabled;
            GUI.color = Color.white;
            // In the book, the Amulety, Bronie and Slupy tabs are sent back to Runy, so those
            // sections are never drawn here.
            if (_mainTab == MainTab.Amulety || _mainTab == MainTab.Bronie
                || _mainTab == MainTab.Slupy) _mainTab = MainTab.Runy;
            // Layout is scaled by UiScale: with s=1 and a panel 800 high, the section area is
            // 800-58-38=704 high.
            var r = RootRect(Screen.width, Screen.height);
            float s = UiScale;
            float pad = 18f * s;
            float top = 58f * s;
            float bottom = 38f * s;
            // The veil covers the whole screen and sits behind the panel and its two borders.
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _veil);
            GUI.DrawTexture(r, _panelBg);
            DrawBorder(r, 2f, _goldSoft);
            DrawBorder(new Rect(r.x + 5f, r.y + 5f, r.width - 10f, r.height - 10f), 1f, _silverDim);
            DrawBookMainTabs(new Rect(r.x + pad, r.y + 8f, r.width - pad * 2f, top - 12f));
            var reza = new Rect(r.x + pad, r.y + top, r.width - pad * 2f, r.height - top - bottom);

            // Tabs not matched here, including the settings tabs, go to DrawReference.
            if (_mainTab == MainTab.Runy) DrawBookRunes(reza);
            else if (_mainTab == MainTab.Bindruny) DrawBookBindrunes(reza);
            else if (_mainTab == MainTab.Dziennik) DrawBookJournal(reza);
            else if (_mainTab == MainTab.Drzewka) DrawBookTrees(reza);
            else DrawReference(reza);

            // The Swiat tab shows the world footer, and every other tab shows the flow summary.
            GUI.Label(new Rect(r.x + pad, r.yMax - bottom, r.width - pad * 2f, bottom),
                _mainTab == MainTab.Swiat ? WorldFooter() : BookFlowSummary(), _bookFooter);
            // The key hint sits just below the panel and is at least 24 pixels high, even when the
            // panel reaches the screen bottom.
            GUI.Label(new Rect(r.x, r.yMax, r.width, Mathf.Max(24f, Screen.height - r.yMax)),
                "[" + FormatKeyName(MagiaRunicznaPlugin.CodexKey.Value) + "] / Esc — zamknij", _hintStyle);
            // After all controls have drawn, leftover mouse and scroll events are consumed, so
            // clicks over the window do not pass on to other IMGUI drawn later.
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel)
                Event.current.Use();
            // Restores the GUI colour and enabled state changed during drawing, so later IMGUI
            // code is not affected.
            GUI.enabled = oldEnabled;
            GUI.color = oldColor;
        }

        /// <summary>
        /// Górna nawigacja: przyciski zakładek i przełącznik Ustawień po prawej.
        /// </summary>
        private void DrawBookMainTabs(Rect area)
        {
            float gap = 8f;
            // Width of the right-hand settings toggle: TutWallY times UiScale, capped at 18% of
            // the row. With s=1 and a 1000-wide row, min(190, 180) gives 180.
            float left = Mathf.Min(TutWallY * UiScale, area.width * 0.18f);
            bool settings = IsSettingsTab((int)_mainTab);
            MainTab[] tabs = settings ? BookSettingsTabs : BookMainTabs;
            int n = tabs.Length;
            // The remaining width is shared by the tab buttons: with 1000 wide, left 180, 5 tabs
            // and a gap of 8, each is (1000-180-24-32)/5 = 152.8.
            float w = (area.width - left - 24f - (n - 1) * gap) / n;
            for (int i = 0; i < n; i++) {
                bool sel = _mainTab == tabs[i];
                var r = new Rect(area.x + i * (w + gap), area.y, w, area.height);
                // The label arrays are read with the same index as the tab arrays, so each must be
                // at least as long as its tab list.
                string label = settings ? BookSettingsLabels[i] : BookTabLabel(i);
                if (GUI.Button(r, MagiaLang.Tr(label), sel ? _lvlOn : _lvlOff)) {
                    _mainTab = tabs[i];
                    _refScroll = Vector2.zero;
                }
                // The selected tab gets an extra gold outline on top of its _lvlOn style.
                if (sel) DrawBorder(r, 1f, _goldSoft);
            }
            var sr = new Rect(area.xMax - left, area.y, left, area.height);
            if (GUI.Button(sr, MagiaLang.Tr(settings ? "« Księga" : "Ustawienia"),
                settings ? _lvlOn : _lvlOff)) {
                // The toggle switches between the two rows: from settings back to Runy, otherwise
                // to the first settings tab. The reference scroll resets either way.
                _mainTab = settings ? MainTab.Runy : BookSettingsTabs[0];
                _refScroll = Vector2.zero;
            }
            DrawBorder(sr, 1f, _silverDim);
        }

        /// <summary>Zakładka Runy: atlas po lewej, strona runy po prawej, pasek stanu na dole.</summary>
        private void DrawBookRunes(Rect area)
        {
            // An out-of-range selection falls back to the first card, so Cards[_selected] below
            // stays in bounds.
            if (_selected < 0 || _selected >= Cards.Length) _selected = 0;
            float s = UiScale;
            float gap = 24f * s;
            bool showMana = false;
            var lp = Player.m_localPlayer;
            // The minion panel is shown only while the local player has at least one dance minion
            // or Algiz familiar.
            if (lp != null)
                showMana = RuneOfDanceMacabre.DanceMinion.CountFor(lp.GetPlayerID()) > 0
                    || RuneOfAlgiz.AlgizFamiliar.CountFor(lp.GetPlayerID()) > 0;
            // The panel height of 104 is not multiplied by UiScale, unlike the strip height.
            float manaH = showMana ? 104f : 0f;
            float stripH = 56f * s;
            // The page area keeps at least 140 pixels of height, even if the strip and panel leave
            // less.
            var left0 = new Rect(area.x, area.y, area.width,
                Mathf.Max(140f, area.height - stripH - 6f - manaH));
            // Two equal pages with half the gap taken from each side of the centre line.
            float half = left0.width * 0.5f;
            var leftPage = new Rect(left0.x, left0.y, half - gap * 0.5f, left0.height);
            var rightPage = new Rect(left0.x + half + gap * 0.5f, left0.y, left0.width - half - gap * 0.5f, left0.height);
            // The art is drawn 8 pixels wider on each side and 6 taller top and bottom than the
            // page area. Without art, plain page backgrounds, borders and a gold centre line are
            // drawn.
            if (_bookArt != null) GUI.DrawTexture(new Rect(left0.x - 8f, left0.y - 6f, left0.width + 16f, left0.height + 12f), _bookArt);
            else {
                GUI.DrawTexture(leftPage, _slotBg); GUI.DrawTexture(rightPage, _slotBg);
                DrawBorder(leftPage, 1f, _silverDim); DrawBorder(rightPage, 1f, _silverDim);
                GUI.DrawTexture(new Rect(left0.x + half - 2f, left0.y + 12f, 1f, left0.height - 24f), _goldSoft);
            }
            var artRect = new Rect(left0.x - 8f, left0.y - 6f, left0.width + 16f, left0.height + 12f);
            // With art, both pages are replaced by the text areas inside the painted pages, which
            // keeps text off the drawn book edges.
            if (_bookArt != null) {
                leftPage = ArtPage(artRect, false);
                rightPage = ArtPage(artRect, true);
            }
            DrawBookAtlas(leftPage);
            // The right page and the bottom strip both get this same card.
            var active = Shown(Resolved(Cards[_selected]));
            DrawBookPage(rightPage, active);
            if (showMana)
                DrawMinionPanel(new Rect(area.x, left0.yMax + 4f, area.width, manaH));
            DrawBookStrip(new Rect(area.x, area.yMax - stripH, area.width, stripH), active);
        }

        /// <summary>
        /// Obszar tekstu lewej albo prawej stronicy na grafice Księgi.
        /// </summary>
        internal static Rect ArtPage(Rect art, bool right)
        {
            // Fixed fractions of the art rect: for a 1000x800 art rect, the right page is at
            // x+530, y+52, with size 405x696.
            float left01 = right ? 0.530f : 0.068f;
            float right01 = right ? 0.935f : 0.472f;
            float top01 = 0.065f;
            float bottom01 = 0.935f;
            return new Rect(
                art.x + art.width * left01,
                art.y + art.height * top01,
                art.width * (right01 - left01),
                art.height * (bottom01 - top01));
        }

        private void DrawBookStrip(Rect strip, RuneCard card)
        {
            GUI.DrawTexture(strip, _panelBg);
            DrawBorder(strip, 1f, _silverDim);
            MagiaBookState.EnsureLoaded();
            // owned means this rune is both the book's active rune and unlocked, which picks the
            // AKTYWNA message.
            int unlocked = MagiaBookState.GetUnlock(card.StatsId);
            bool owned = MagiaBookState.Active == card.StatsId && unlocked >= 1;
            // Test mode wins over every unlock state. After it come locked, active and merely
            // unlocked, in that order.
            string msg = MagiaBookItem.IsTestMode
                ? MagiaLang.Tr("Tryb testowy: wszystkie runy · bez kosztów")
                : (unlocked <= 0
                    ? "Zablokowana – odblokuj materiałami na prawej stronie"
                    : (owned
                        ? "AKTYWNA  ·  lewy Alt + kółko = zmień"
                        : "Odblokowana  ·  lewy Alt + kółko = aktywuj"));
            float sq = 44f;
            // For a strip 56 high, this rect starts 60 pixels below the strip top, which is past
            // the strip's bottom edge.
            var squareRect = new Rect(strip.x, strip.y + (strip.height - sq) * 0.5f + sq + 10f, strip.width, strip.height);
            float msgX = strip.x + 18f;
            // Only Raidho gets the reset button, and its message is shifted right by PillarCx (300
            // pixels) to make room.
            if (card.StatsId == MagiaRuneId.Raidho) {
                DrawRaidhoResetButton(squareRect);
                msgX += PillarCx;
            }
            GUI.Label(new Rect(msgX, strip.y, strip.width * 0.5f, strip.height), msg, _barLabel);
            // The circles button is drawn for every card, after the message label.
            DrawMyCirclesButton(squareRect);
        }
    }
}

/*
 * Draws the rune book screen with IMGUI and carries out the rune grant and unlock actions it
 * triggers. DrawBookGui is the entry point. It lazily builds derived styles, the embedded
 * background art and the bookmark textures. It then lays out the panel, tab strip and footer, and
 * hands the page area to DrawBookRunes (atlas grid on the left page, rune detail on the right) or
 * to DrawReference. The atlas reads each rune's level through TryFindRune, which prefers the book
 * unlock state and falls back to scanning the local player's inventory. TryUnlockRune spends
 * materials into the book state, while TryGrantRune edits or adds rune items in the inventory;
 * ReleaseBookArt frees the book textures.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class GrimuarUI : MonoBehaviour
    {
        /// <summary>
        /// Background art decoded from the embedded PNG; stays null when decoding failed, and
        /// DrawBookRunes then draws plain framed pages instead.
        /// </summary>
        private Texture2D _bookArt;
        private Texture2D _bookTabOff;
        private Texture2D _bookTabOn;
        private Texture2D _bookTabHover;
        /// <summary>
        /// Set before the first decode attempt, so a missing or unreadable resource is tried once
        /// rather than on every GUI event.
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
        internal const float BookTextPad = 20f;
        /// <summary>
        /// Upper bound for the level arguments of TryUnlockRune and TryGrantRune; the atlas level
        /// bar also divides by 4, so a level of 4 fills the whole bar.
        /// </summary>
        private const int MaxGrantLevel = 4;

        private bool _open;
        private static GrimuarUI s_instance;
        private float _fade;
        private Vector2 _stripScroll;
        private Vector2 _detailScroll;
        private int _selected;
        private int _detailTab;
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
        private Texture2D _veil;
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
        private float _featHeight;
        private bool _mocOpen;
        private bool _mocConfirmEitr;
        private MainTab _mainTab;
        private Vector2 _refScroll;
        private Vector2 _bindOuter;

        private const float IllW = 600f;
        private const float IllH = 700f;
        private static Texture2D s_tutDisc;
        private static Texture2D s_tutRing;
        private static Texture2D s_tutBoardGrad;
        private static Texture2D s_tutIllGrad;
        private static Texture2D s_tutGoldTex;
        private static Texture2D s_tutGoldDim;
        private GUIStyle _tutBase;
        private GUIStyle _tutTitle;
        private GUIStyle _tutBody;
        private GUIStyle _tutSmall;
        private GUIStyle _tutLabel;
        private float _ix;
        private float _iy;
        private float _is;

        private static Texture2D s_tutPillar;
        private static Texture2D s_tutRune;
        internal const float PillarTexW = 320f;
        internal const float PillarTexH = 600f;
        internal const float PillarGroundX = 171.8f;
        internal const float PillarGroundY = 593.7f;
        internal const float PillarTopX = 154f;
        internal const float PillarTopY = 19.2f;
        internal const float PillarScale = 0.7860497f;
        internal const float PillarCx = 300f;
        internal const float PillarGy = 590f;
        internal const float PillarRuneSize = 72f;
        internal const float PillarRuneGap = 30f;

        private static Texture2D s_tutAmulet;
        private static Sprite s_tutPick;
        private static Sprite s_tutStaff;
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

        /// <summary>
        /// True only when the item maps to a rune id at all and that id equals the requested one;
        /// items that do not map never match.
        /// </summary>
        internal static bool MatchesRune(ItemDrop.ItemData it, MagiaRuneId id)
        {
            return MagiaBookInventory.TryMapItemToId(it, out var mapped) && mapped == id;
        }

        /// <summary>
        /// Resolves the level of a rune in two stages. When the book item is enabled and the book
        /// state lists the rune with level 1 or more, that level wins. Otherwise the local player's
        /// inventory is scanned. A matching item with quality 0 still counts as level 1, and the
        /// highest quality among duplicates is returned, so items of quality 2 and 3 give level 3.
        /// With no local player, no inventory or a failing item list, the result is false with
        /// level 0.
        /// </summary>
        private static bool TryFindRune(RuneCard card, out int level)
        {
            // Reset first so every early return reports level 0.
            level = 0;
            if (MagiaBookItem.IsEnabled) {
                MagiaBookState.EnsureLoaded();
                int unlocked = MagiaBookState.GetUnlock(card.StatsId);
                if (unlocked >= 1) { level = unlocked; return true; }
            }
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            Inventory inv = player.GetInventory();
            if (inv == null) return false;
            List<ItemDrop.ItemData> items = null;
            // A throwing item list is logged and treated as "not found" so drawing the atlas
            // continues.
            try { items = inv.GetAllItems(); }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.L1823", e); return false; }
            if (items == null) return false;
            int best = 0; bool found = false;
            foreach (var item in items) {
                if (MatchesRune(item, card.StatsId)) {
                    found = true;
                    best = Mathf.Max(best, Mathf.Max(1, item.m_quality));
                }
            }
            level = best;
            return found;
        }

        /// <summary>
        /// Unlocks a rune in the book state by spending the level-1 recipe. Checks run in order:
        /// local player present, book carried, rune not yet unlocked, the Raidho forge gate,
        /// materials affordable, then consumption. Each failed check shows a centred message and
        /// returns with nothing spent. Only after Consume succeeds is the unlock written, so a
        /// failed consumption leaves the state unchanged.
        /// </summary>
        private static void TryUnlockRune(RuneCard card, int targetLevel)
        {
            targetLevel = Mathf.Clamp(targetLevel, 1, MaxGrantLevel);
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!MagiaBookAccess.HasBookInInventory(player)) {
                player.Message(MessageHud.MessageType.Center, "Weź Księgę Run do ekwipunku", 0, null, false);
                return;
            }
            MagiaBookState.EnsureLoaded();
            // The raw unlock value is checked here, while TryFindRune reads GetUnlock; any rune
            // with a raw level of 1 or more counts as already unlocked.
            if (MagiaBookState.GetUnlockRaw(card.StatsId) >= 1) {
                player.Message(MessageHud.MessageType.Center, card.ShortName + ": już odblokowana", 0, null, false);
                return;
            }
            // From here the level used for the gate, the recipe and the log lines is always 1,
            // whatever the caller passed.
            targetLevel = 1;
            // Only Raidho has this extra condition, and it is checked before costs so the player
            // is not told about missing materials when the gate already blocks the unlock.
            if (card.StatsId == MagiaRuneId.Raidho && !MagiaBookCosts.RaidhoForgeGateOk(player, targetLevel)) {
                player.Message(MessageHud.MessageType.Center, "Raidho: stań przy kuźni poziomu ≥ 2", 0, null, false);
                return;
            }
            List<KeyValuePair<string, int>> costs = MagiaBookCosts.Parse(MagiaBookCosts.RecipeString(card.StatsId, targetLevel));
            // CanAfford is a dry run that only reports the first shortfall through missing; "?" is
            // shown when it gives no name.
            if (!MagiaBookInventory.CanAfford(player, costs, out string missing)) {
                player.Message(MessageHud.MessageType.Center, "Brak materiałów: " + (missing ?? "?"), 0, null, false);
                return;
            }
            if (!MagiaBookInventory.Consume(player, costs)) {
                player.Message(MessageHud.MessageType.Center, "Nie udało się pobrać materiałów", 0, null, false);
                return;
            }
            // The rune is stored at unlock level 4, even though the recipe paid for was the
            // level-1 one.
            MagiaBookState.SetUnlock(card.StatsId, 4);
            // If the currently active rune is not unlocked, the new rune becomes active, so the
            // first unlock also selects it.
            if (MagiaBookState.GetUnlock(MagiaBookState.Active) < 1) MagiaBookState.SetActive(card.StatsId);
            // Quality sync runs after the state change; its failure is logged but does not undo
            // the unlock.
            try { MagiaBookAccess.SyncBookQuality(player); }
            catch (Exception e) { MagiaLog.Site("GrimuarUI.TryUnlockRune#1", e); }
            player.Message(MessageHud.MessageType.Center, "Odblokowano " + card.ShortName, 0, null, false);
            // The once-keyed entry includes the rune and level, so it appears once per rune, while
            // the plain LogInfo below repeats on every unlock.
            MagiaLog.Once(MagiaRunicznaPlugin.Log, "book.unlock.ui." + card.StatsId + ".L" + targetLevel,
                "Księga UI: unlock " + card.StatsId + " L" + targetLevel, LogLevel.Info);
            MagiaRunicznaPlugin.Log.LogInfo("Księga: unlock " + card.StatsId + " L" + targetLevel);
        }

        /// <summary>
        /// Sets a rune item's quality directly, without any cost. The level is clamped to 1..4, so
        /// 0 becomes 1 and 7 becomes 4. Nothing happens while chat has focus or the console, a text
        /// input, the store or the menu is open. The first matching item in the inventory is
        /// upgraded in place. Only when none exists is a new item added.
        /// </summary>
        private static void TryGrantRune(RuneCard card, int level)
        {
            level = Mathf.Clamp(level, 1, MaxGrantLevel);
            Player player = Player.m_localPlayer;
            if (player == null) {
                MagiaRunicznaPlugin.Log.LogWarning("Grimuar grant: brak lokalnego gracza.");
                return;
            }
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || Menu.IsVisible()) return;
            Inventory inv = player.GetInventory();
            if (inv == null) return;
            try {
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                ItemDrop.ItemData existing = null;
                if (items != null) {
                    foreach (var item in items) {
                        // Stops at the first match, so with duplicate rune items only one is
                        // changed.
                        if (MatchesRune(item, card.StatsId)) { existing = item; break; }
                    }
                }
                if (existing != null) {
                    // Durability is refilled after the quality change because maximum durability
                    // is read from the item after the new quality is set.
                    existing.m_quality = level;
                    try { existing.m_durability = existing.GetMaxDurability(); }
                    catch (Exception e) { MagiaLog.Site("GrimuarUI.TryGrantRune#1", e); }
                    SharedRuneItemSetup.HardenItemInstance(existing);
                    // Fires the inventory change callback so views of the inventory notice the
                    // in-place edit; AddItem below is not followed by this call.
                    try { inv.m_onChanged?.Invoke(); }
                    catch (Exception e) { MagiaLog.Site("GrimuarUI.TryGrantRune#2", e); }
                    player.Message(MessageHud.MessageType.Center, "Runa " + card.ShortName + " → poz. " + level, 0, null, false);
                    MagiaRunicznaPlugin.Log.LogInfo("Grimuar: ustawiono " + card.PrefabName + " → jakość " + level + ".");
                    return;
                }
                // Crafter id and name default to 0 and empty when the player getters throw, so
                // AddItem still runs.
                long playerId = 0L;
                string playerName = "";
                try {
                    playerId = player.GetPlayerID();
                    playerName = player.GetPlayerName();
                } catch (Exception e) { MagiaLog.Site("GrimuarUI.TryGrantRune#3", e); }
                ItemDrop.ItemData added = inv.AddItem(card.PrefabName, 1, level, 0, playerId, playerName ?? "", false, false);
                // A null result is reported as a probably full inventory and logged with the
                // prefab and quality.
                if (added == null) {
                    player.Message(MessageHud.MessageType.Center, "Nie udało się dodać runy (pełny ekwipunek?)", 0, null, false);
                    MagiaRunicznaPlugin.Log.LogWarning("Grimuar: AddItem(" + card.PrefabName + ", q=" + level + ") zwróciło null.");
                    return;
                }
                SharedRuneItemSetup.HardenItemInstance(added);
                player.Message(MessageHud.MessageType.Center, "Runa " + card.ShortName + " poz. " + level, 0, null, false);
                MagiaRunicznaPlugin.Log.LogInfo("Grimuar: dodano " + card.PrefabName + " jakość " + level + ".");
            } catch (Exception e) {
                MagiaRunicznaPlugin.Log.LogWarning("Grimuar grant: " + e.Message);
                try { player.Message(MessageHud.MessageType.Center, "Błąd przyznania runy", 0, null, false); }
                catch (Exception inner) { MagiaLog.Site("GrimuarUI.TryGrantRune#4", inner); }
            }
        }

        /// <summary>
        /// Destroys the book background and the three bookmark textures and clears the fields.
        /// EnsureBookBookmarks rebuilds the bookmarks on the next draw because it tests for null.
        /// _bookArtTried stays set, so EnsureBookArt does not decode the background again.
        /// </summary>
        private void ReleaseBookArt()
        {
            if (_bookArt != null) { Destroy(_bookArt); _bookArt = null; }
            if (_bookTabOff != null) { Destroy(_bookTabOff); _bookTabOff = null; }
            if (_bookTabOn != null) { Destroy(_bookTabOn); _bookTabOn = null; }
            if (_bookTabHover != null) { Destroy(_bookTabHover); _bookTabHover = null; }
        }

        /// <summary>
        /// Builds a bookmark label style from _lvlOff with every state background removed, so the
        /// bookmark texture drawn beneath stays visible. The left padding of 18 keeps text clear of
        /// the bookmark's left edge stripe. Selected labels use GoldSoft in the normal state;
        /// others use Cream.
        /// </summary>
        private GUIStyle BookBookmarkTextStyle(bool selected)
        {
            var s = new GUIStyle(_lvlOff) {
                alignment = TextAnchor.MiddleLeft, wordWrap = true,
                padding = new RectOffset(18, 10, 4, 4), border = new RectOffset(0, 0, 0, 0),
            };
            s.normal.background = null; s.normal.textColor = selected ? GoldSoft : Cream;
            s.hover.background = null; s.hover.textColor = Cream;
            s.active.background = null; s.active.textColor = GoldSoft;
            s.focused.background = null; s.focused.textColor = Cream;
            s.onNormal.background = null; s.onHover.background = null;
            s.onActive.background = null; s.onFocused.background = null;
            return s;
        }

        /// <summary>
        /// Each texture is created only when its field is null, so repeated calls per frame
        /// allocate nothing after the first.
        /// </summary>
        private void EnsureBookBookmarks()
        {
            if (_bookTabOff == null) _bookTabOff = BookBookmarkTexture(selected: false, hover: false);
            if (_bookTabOn == null) _bookTabOn = BookBookmarkTexture(selected: true, hover: false);
            if (_bookTabHover == null) _bookTabHover = BookBookmarkTexture(selected: false, hover: true);
        }

        /// <summary>
        /// Paints a 160 by 64 bookmark whose right end is tapered. For row y, top is the distance
        /// to the nearer horizontal edge and notch is 11 minus that, never below 0. Pixels right of
        /// 159 minus notch are transparent. At y 0, notch is 11, so x from 149 to 159 are clear.
        /// From y 11 to 52 the row is full width. Selected bookmarks are brighter and get a gold
        /// outline with a 4-pixel left stripe instead of 1.
        /// </summary>
        private static Texture2D BookBookmarkTexture(bool selected, bool hover)
        {
            var tex = new Texture2D(160, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            tex.name = "MagiaRuniczna_Zakladka";
            float fillA = selected ? 0.26f : hover ? 0.19f : 0.12f;
            float fillBlue = selected ? 0.23f : hover ? 0.18f : 0.13f;
            var fill = new Color(fillA, fillBlue, selected ? 0.16f : hover ? 0.15f : 0.14f, 1f);
            var edge = selected ? GoldSoft : new Color(0.46f, 0.39f, 0.25f, 1f);
            for (int y = 0; y < 64; y++) {
                int top = Math.Min(y, 63 - y); int notch = Math.Max(0, 11 - top); int covered = 159 - notch;
                for (int x = 0; x < 160; x++)
                    tex.SetPixel(x, y, x > covered ? new Color(0f, 0f, 0f, 0f) :
                        y < 2 || y >= 62 || x >= covered - 1 || x < (selected ? 4 : 1) ? edge : fill);
            }
            // No mipmaps, and the CPU copy is released, so SetPixel cannot be used on this texture
            // afterwards.
            tex.Apply(false, true); return tex;
        }

        /// <summary>
        /// Decodes the embedded background PNG once. The 2 by 2 texture is only a placeholder that
        /// LoadImage resizes to the image size. LoadImage is looked up by reflection as the static
        /// (Texture2D, byte[]) overload of ImageConversion. A missing stream, a missing method or a
        /// false result all throw into the catch, which destroys the partial texture and logs,
        /// leaving _bookArt null.
        /// </summary>
        private void EnsureBookArt()
        {
            if (_bookArtTried) return;
            _bookArtTried = true;
            Texture2D tex = null;
            try {
                using (var stream = typeof(GrimuarUI).Assembly.GetManifestResourceStream("MagiaRuniczna.grimuar-dark.png")) {
                    if (stream == null) throw new System.IO.FileNotFoundException("Brak tła Księgi w paczce.");
                    byte[] bytes;
                    // The resource stream is copied into memory because LoadImage takes a byte
                    // array.
                    using (var copied = new System.IO.MemoryStream()) { stream.CopyTo(copied); bytes = copied.ToArray(); }
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
                    tex.name = "MagiaRuniczna_Grimuar";
                    var load = typeof(ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static,
                        null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    if (load == null || !(bool)load.Invoke(null, new object[] { tex, bytes }))
                        throw new InvalidOperationException("Nie udało się odczytać tła Księgi.");
                    _bookArt = tex;
                }
            } catch (Exception e) { if (tex != null) Destroy(tex); MagiaLog.Site("GrimuarUI.Book.Art", e); }
        }

        /// <summary>
        /// Tab 2 is relabelled when BookCostInY is set; all other indices read BookMainLabels
        /// directly.
        /// </summary>
        internal static string BookTabLabel(int i) => i == 2 && BookCostInY ? "Przepływ" : BookMainLabels[i];
        /// <summary>
        /// True only for Mannaz and Pertho.
        /// </summary>
        internal static bool SatSteps(MagiaRuneId id) => id == MagiaRuneId.Mannaz || id == MagiaRuneId.Pertho;

        /// <summary>
        /// Derived styles are created once from the base styles, when _bookName is still null. Font
        /// sizes are copied on every call, so size changes in the base styles carry over to the
        /// book styles. Must run after the base styles exist, because it copies from them.
        /// </summary>
        private void BookStyles()
        {
            if (_bookName == null) {
                _bookName = new GUIStyle(_stripName) { alignment = TextAnchor.MiddleCenter };
                _bookSmall = new GUIStyle(_detailMutedLeft);
                _bookTitle = new GUIStyle(_titleStyle) { wordWrap = true };
                _bookNav = new GUIStyle(_lvlOff) { wordWrap = true };
                _bookFooter = new GUIStyle(_hintStyle) { normal = { textColor = Silver } };
                _bookTabText = BookBookmarkTextStyle(selected: false);
                _bookTabTextOn = BookBookmarkTextStyle(selected: true);
            }
            _bookName.fontSize = _stripName.fontSize; _bookSmall.fontSize = _subStyle.fontSize;
            _bookTitle.fontSize = _titleStyle.fontSize; _bookNav.fontSize = _lvlOff.fontSize;
            _bookFooter.fontSize = _hintStyle.fontSize; _bookTabText.fontSize = _lvlOff.fontSize;
            _bookTabTextOn.fontSize = _lvlOn.fontSize;
        }

        /// <summary>
        /// Draws the whole book screen for one GUI event. The style, art and bookmark setup must
        /// precede drawing because later calls read those fields. GUI.color and GUI.enabled are
        /// saved and restored so changes made while drawing do not leak to other GUI code.
        /// </summary>
        private void DrawBookGui()
        {
            BookStyles(); EnsureBookArt(); EnsureBookBookmarks();
            var oldColor = GUI.color; var oldEnabled = GUI.enabled;
            GUI.color = Color.white;
            // The Amulety, Bronie and Slupy tabs have no page in the book, so a stale selection of
            // one of them falls back to the runes page.
            if (_mainTab == MainTab.Amulety || _mainTab == MainTab.Bronie || _mainTab == MainTab.Slupy) _mainTab = MainTab.Runy;
            var root = RootRect(Screen.width, Screen.height); float s = UiScale;
            // Layout in scaled pixels: an 18 margin at each side, a 58-high tab band at the top
            // and a 38-high footer; the page gets the rest. At scale 1 with a 700-high root, the
            // page is 604 high.
            float side = 18f * s, topY = 58f * s, footerY = 38f * s;
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _veil);
            GUI.DrawTexture(root, _panelBg); DrawBorder(root, 2f, _goldSoft);
            DrawBorder(new Rect(root.x + 5f, root.y + 5f, root.width - 10f, root.height - 10f), 1f, _silverDim);
            DrawBookMainTabs(new Rect(root.x + side, root.y + 8f, root.width - side * 2f, topY - 12f));
            var page = new Rect(root.x + side, root.y + topY, root.width - side * 2f, root.height - topY - footerY);
            if (_mainTab == MainTab.Runy) DrawBookRunes(page); else DrawReference(page);
            GUI.Label(new Rect(root.x + side, root.yMax - footerY, root.width - side * 2f, footerY),
                _mainTab == MainTab.Swiat ? WorldFooter() : BookFlowSummary(), _bookFooter);
            // The close hint sits under the panel, at least 24 pixels high even when the panel
            // reaches the screen bottom.
            GUI.Label(new Rect(root.x, root.yMax, root.width, Mathf.Max(24f, Screen.height - root.yMax)),
                "[" + FormatKeyName(MagiaRunicznaPlugin.CodexKey.Value) + "] / Esc — zamknij", _hintStyle);
            // Mouse and scroll events are marked used after drawing, so later GUI code sees them
            // as consumed.
            if (Event.current.isMouse || Event.current.type == EventType.ScrollWheel) Event.current.Use();
            GUI.enabled = oldEnabled; GUI.color = oldColor;
        }

        /// <summary>
        /// Splits the strip into equal buttons with 8-pixel gaps: width minus gaps, divided by the
        /// tab count. For an 800-wide strip and 4 tabs, that is (800 minus 24) divided by 4, or 194
        /// per button. Choosing a tab resets the reference scroll so a new page starts at the top.
        /// </summary>
        private void DrawBookMainTabs(Rect area)
        {
            float w = (area.width - (BookMainTabs.Length - 1) * 8f) / BookMainTabs.Length;
            for (int i = 0; i < BookMainTabs.Length; i++) {
                bool current = _mainTab == BookMainTabs[i];
                var rect = new Rect(area.x + i * (w + 8f), area.y, w, area.height);
                if (GUI.Button(rect, MagiaLang.Tr(BookTabLabel(i)), current ? _lvlOn : _lvlOff)) {
                    _mainTab = BookMainTabs[i]; _refScroll = Vector2.zero;
                }
                if (current) DrawBorder(rect, 1f, _goldSoft);
            }
        }

        /// <summary>
        /// Splits the runes page into the tome (atlas and detail pages), a bookmark column at the
        /// right, an optional minion panel and an action bar pinned to the bottom.
        /// </summary>
        private void DrawBookRunes(Rect area)
        {
            // An out-of-range selection falls back to the first card before Cards[_selected] is
            // indexed below.
            if (_selected < 0 || _selected >= Cards.Length) _selected = 0;
            float s = UiScale; float pad = 24f * s;
            Player lp = Player.m_localPlayer; bool showMins = false;
            // The minion panel is shown only while the local player owns at least one dance minion
            // or Algiz familiar. Without it the panel takes no height.
            if (lp != null) showMins = RuneOfDanceMacabre.DanceMinion.CountFor(lp.GetPlayerID()) > 0
                || RuneOfAlgiz.AlgizFamiliar.CountFor(lp.GetPlayerID()) > 0;
            // The bottom 156 pixels (92 for actions plus 64) and the minion band are reserved, but
            // the tome keeps at least 140 pixels of height.
            float tabH = showMins ? 104f : 0f, actionsH = 92f, footerH = actionsH + 64f;
            var inner = new Rect(area.x, area.y, area.width, Mathf.Max(140f, area.height - footerH - tabH));
            // The bookmark column is 10.5 percent of the width, clamped between 152 and 180
            // scaled; at width 1600 and scale 1 that gives 168.
            float sideW = Mathf.Clamp(area.width * 0.105f, 152f, 180f * s);
            float tomeW = inner.width - sideW - 8f, leftW = tomeW * 0.5f;
            var leftPage = new Rect(inner.x, inner.y, leftW - pad * 0.5f, inner.height);
            var rightPage = new Rect(inner.x + leftW + pad * 0.5f, inner.y, tomeW - leftW - pad * 0.5f, inner.height);
            // The art is drawn 8 pixels wider on each side and 6 taller than the tome so its frame
            // surrounds both pages; without art, framed slot pages and a gold gutter line stand
            // in.
            if (_bookArt != null) GUI.DrawTexture(new Rect(inner.x - 8f, inner.y - 6f, tomeW + 16f, inner.height + 12f), _bookArt);
            else {
                GUI.DrawTexture(leftPage, _slotBg); GUI.DrawTexture(rightPage, _slotBg);
                DrawBorder(leftPage, 1f, _silverDim); DrawBorder(rightPage, 1f, _silverDim);
                GUI.DrawTexture(new Rect(inner.x + leftW - 2f, inner.y + 12f, 1f, inner.height - 24f), _goldSoft);
            }
            DrawBookAtlas(leftPage);
            var display = Shown(Resolved(Cards[_selected]));
            // The bookmark column starts 8 pixels inside the tome, so the bookmarks overlap the
            // right page edge.
            DrawBookSideTabs(new Rect(inner.x + tomeW - 8f, inner.y + 8f, sideW + 16f, inner.height - 16f), display);
            DrawBookPage(rightPage, display);
            if (showMins) DrawMinionPanel(new Rect(area.x, inner.yMax + 4f, area.width, tabH));
            // The action bar is anchored to the bottom of area, not to inner, so it stays in place
            // whether or not the minion panel is shown.
            DrawRuneActions(new Rect(area.x, area.yMax - actionsH, area.width, actionsH), display);
        }

        /// <summary>
        /// Lays out the left page: title, subtitle, a scrollable 4-column grid of rune cells, and
        /// the colour row at the bottom. The grid height is the page height minus 254 scaled
        /// pixels, never below 32.
        /// </summary>
        private void DrawBookAtlas(Rect page)
        {
            float s = UiScale; float pad = 40f * s;
            GUI.Label(new Rect(page.x + pad, page.y + 24f * s, page.width - pad * 2f, 48f * s), "Grimuar Run", _bookTitle);
            GUI.Label(new Rect(page.x + pad, page.y + 76f * s, page.width - pad * 2f, 30f * s), "Spis znaków", _bookSmall);
            var area = new Rect(page.x + pad, page.y + 112f * s, page.width - pad * 2f, Mathf.Max(32f, page.height - 222f * s - 32f * s));
            // The 24 pixels taken from the width leave room for the scrollbar. Rows are a sixth of
            // the visible height, but at least 80 scaled, and the content is always 6 rows tall,
            // so the scrollbar appears only when those rows exceed the view.
            float cw = (area.width - 24f) / 4f, ch = Mathf.Max(80f * s, area.height / 6f);
            _bookAtlasScroll = GUI.BeginScrollView(area, _bookAtlasScroll, new Rect(0f, 0f, area.width - 24f, ch * 6f), false, ch * 6f > area.height);
            for (int i = 0; i < BookOrder.Length; i++) {
                // Cell position follows the index in BookOrder, so an entry with no matching card
                // leaves an empty slot instead of shifting later cells.
                int card = CardIndexOf(BookOrder[i]); if (card < 0) continue;
                var rect = new Rect(i % 4 * cw + 3f, i / 4 * ch + 3f, cw - 6f, ch - 6f);
                bool sel = card == _selected;
                GUI.DrawTexture(rect, sel ? _lvlBgOn : _slotBg); DrawBorder(rect, sel ? 2f : 1f, sel ? _goldSoft : _silverDim);
                // The icon is square and sized to whichever is smaller: the cell width less 16, or
                // the cell height less the label band.
                float side = Mathf.Min(rect.width - 16f, rect.height - 32f * s);
                DrawIcon(new Rect(rect.center.x - side * 0.5f, rect.y + 3f, side, side), card, Cards[card]);
                GUI.Label(new Rect(rect.x + 2f, rect.yMax - 30f * s, rect.width - 4f, 28f * s), Cards[card].ShortName, _bookName);
                // TryFindRune runs for every cell on every GUI event, so the level bar follows
                // inventory and book state changes at once.
                int lvl = 0; bool known = TryFindRune(Cards[card], out lvl);
                // The gold bar grows in quarters of level: in a 100-wide cell, level 2 draws (100
                // minus 12) times 2 divided by 4, or 44 pixels.
                if (known && lvl > 0) GUI.DrawTexture(new Rect(rect.x + 6f, rect.yMax - 3f, (rect.width - 12f) * lvl / 4f, 2f), _goldSoft);
                // The invisible button covers the whole cell and carries the tooltip; clicking
                // selects the rune and scrolls its text back to the top.
                if (GUI.Button(rect, new GUIContent("", Cards[card].ShortName + " · " + (known ? MagiaLang.L("odblokowana", "unlocked") : MagiaLang.L("zablokowana", "locked"))), GUIStyle.none)) {
                    SelectRune(card); _bookTextScroll = Vector2.zero;
                }
            }
            GUI.EndScrollView(); DrawBookColors(new Rect(page.x + pad, page.yMax - 118f * s, page.width - pad * 2f, 70f * s));
        }

        /// <summary>
        /// Draws the sign colour picker. The swatch side is capped at 32 scaled and shrinks so
        /// eleven swatches and their gaps fit the width.
        /// </summary>
        private void DrawBookColors(Rect area)
        {
            float s = UiScale, gap = 4f * s; GUI.Label(new Rect(area.x, area.y, area.width, 25f * s), "Kolor znaków", _bookSmall);
            float side = Mathf.Min(32f * s, area.width / 11f - gap);
            int ix = MagiaRuneColorRow.Draw(area.x, area.y + 30f * s, side, gap, MagiaRuneColor.LocalNo, true);
            // Draw returns a negative index when nothing is clicked. Clicking the colour already
            // in use stores nothing.
            if (ix >= 0 && ix != MagiaRuneColor.LocalNo) {
                bool ok = MagiaRuneColor.Store(MagiaRuneColor.Own, ix);
                // The log line is throttled to one per half second and reports whether Store
                // succeeded.
                MagiaLog.Throttled("kolor.ksiega.klik", "Księga: kolor znaków " + ix + (ok ? " zapisany" : " — zapis nie powiódł się"), 0.5f, LogLevel.Info);
            }
        }
    }
}

/*
 * One persistent GameObject hosts a modal window, drawn through MagiaGuiGate. It shows either a
 * list of destination portals with a button per row, or a single name-entry field. The static Show
 * methods fill the shared instance's fields and call Begin, which marks the window open and saves
 * the cursor state once. Close restores that cursor and records the frame, so BlocksMenu stays
 * true one frame longer. Update closes the window when the local player is missing or dead, when
 * the validity check fails, or when MagiaPanelClose asks for it. Each action button closes the
 * window first and then runs its callback inside a try.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>
/// Okno wyboru portalu celu. Własne okno w stylu reszty modu — nie natywne UI gry.
/// </summary>
public class MagiaPortalPanel : MonoBehaviour
{
    /// <summary>
    /// Name is shown in the row as is. Sub is appended in smaller grey rich text, so both may carry
    /// rich-text tags.
    /// </summary>
    public struct Entry { public string Name; public string Sub; }

    /// <summary>
    /// Created lazily by Inst and survives scene loads, so every Show call reuses the same instance
    /// and fields.
    /// </summary>
    private static MagiaPortalPanel s_inst;
    private static bool s_open;
    /// <summary>
    /// Starts at -10 so that BlocksMenu stays false on early frames before any Close.
    /// </summary>
    private static int s_closedFrame = -10;

    private string _title = "";
    private List<Entry> _entries = new List<Entry>();
    /// <summary>
    /// Shared by name mode and inline editing: ShowName seeds it with the initial name, and
    /// clicking the here line seeds it with _hereName.
    /// </summary>
    private string _text = "";
    private Action<int> _onPick;
    private bool _nameMode;
    private Action<string> _onName;
    private string _renameLabel;
    private Action _onRenameRequest;
    private string _hereLine;
    private string _listHead;
    private Action<string> _onInlineRename;
    private string _hereName;
    private bool _inlineEdit;
    private string _rowAction = "Wybierz";
    private Vector2 _scroll;
    private System.Func<bool> _stillValid;
    /// <summary>
    /// Drives the forced focus in the first frames and is passed to MagiaPanelClose.Now.
    /// </summary>
    private int _openedFrame;
    /// <summary>
    /// Prevents a Show call on an already open window from overwriting the saved cursor. The state
    /// restored is the one from before the first open.
    /// </summary>
    private bool _cursorSaved;
    private bool _prevVisible;
    private CursorLockMode _prevLock;

    // ---- stan widoczny dla wywołującego ----
    public static bool IsOpen => s_inst != null && s_open;

    /// <summary>Czy menu jest zablokowane: panel jest otwarty lub zamknął się w tej lub poprzedniej klatce
    /// (Esc zamknął, otworzyłoby się menu naraz).</summary>
    public static bool BlocksMenu => IsOpen || s_closedFrame >= Time.frameCount - 1;

    private static MagiaPortalPanel Inst()
    {
        if (s_inst == null)
        {
            var go = new GameObject("MagiaPortalPanel");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<MagiaPortalPanel>();
        }
        return s_inst;
    }

    /// <summary>Lista celów; onPick(indeks) gdy wybrany wiersz; onRename gdy popros o zmiane nazwy portalu w ktorym stoi gracz.</summary>
    public static void ShowList(string title, List<Entry> entries, Action<int> onPick, string renameLabel, Action onRename,
                                System.Func<bool> stillValid)
    { ShowList(title, entries, onPick, renameLabel, onRename, stillValid, null, null, "Wybierz"); }

    /// <summary>Wariant menu portalu: wiersz „tu jesteś” bez przycisku, nagłówek listy i własny
    /// opis przycisku wiersza.</summary>
    public static void ShowList(string title, List<Entry> entries, Action<int> onPick, string renameLabel, Action onRename,
                                System.Func<bool> stillValid, string hereLine, string listHead, string rowAction)
    {
        var p = Inst();
        // A null list becomes empty, so the drawing loop never sees null.
        p._title = title; p._entries = entries ?? new List<Entry>(); p._onPick = onPick;
        p._nameMode = false; p._renameLabel = renameLabel; p._onRenameRequest = onRename;
        p._stillValid = stillValid; p._hereLine = hereLine; p._listHead = listHead;
        p._rowAction = string.IsNullOrEmpty(rowAction) ? "Wybierz" : rowAction;
        // Clears any inline rename state left by an earlier menu. The nine-argument overload sets
        // it again right after this call.
        p._onInlineRename = null; p._hereName = null; p._inlineEdit = false;
        p.Begin();
    }

    /// <summary>Menu portalu: nazwa «tu jesteś» przyjmuje wpis w miejscu.</summary>
    public static void ShowList(string title, List<Entry> entries, Action<int> onPick,
        System.Func<bool> stillValid, string hereLine, string listHead, string rowAction,
        string hereName, Action<string> inlineRename)
    {
        ShowList(title, entries, onPick, null, null, stillValid, hereLine, listHead, rowAction);
        // s_inst is not null here, because the inner ShowList went through Inst.
        s_inst._hereName = hereName ?? "";
        s_inst._onInlineRename = inlineRename;
    }

    /// <summary>
    /// Reads the instance fields whether or not the window is open. The values persist until the
    /// next Show call replaces them.
    /// </summary>
    internal static bool HasInlineRename => s_inst != null && s_inst._onInlineRename != null;
    internal static string LastRowAction => s_inst == null ? null : s_inst._rowAction;

    public static void ShowName(string title, string initial, Action<string> onName, System.Func<bool> stillValid)
    {
        var p = Inst();
        // Leaves the list fields untouched. _nameMode alone makes DrawGui draw only the text field
        // and its two buttons.
        p._title = title; p._text = initial ?? ""; p._onName = onName; p._nameMode = true;
        p._stillValid = stillValid; p.Begin();
    }

    /// <summary>Zamyka okno (można wywołać z każdego miejsca, także awaryjnie).</summary>
    public static void Close()
    {
        // Does nothing when the window is already closed, so a second Close keeps the frame of the
        // first.
        if (s_inst == null || !s_open) return;
        s_open = false; s_closedFrame = Time.frameCount; s_inst.RestoreCursor();
    }

    private void Begin()
    {
        s_open = true;
        _openedFrame = Time.frameCount;
        _scroll = Vector2.zero;
        // The cursor is saved only when nothing is saved yet. RestoreCursor clears the flag, so
        // the next open saves again.
        if (!_cursorSaved) { _prevLock = Cursor.lockState; _prevVisible = Cursor.visible; _cursorSaved = true; }
        GrimuarUI.EnsureCursorFree();
    }

    private void RestoreCursor()
    {
        if (!_cursorSaved) return;
        _cursorSaved = false;
        // If setting the cursor through ZCursor throws, the saved values are written straight to
        // Unity's Cursor instead.
        try
        {
            ZCursor.LockState = _prevLock;
            if (_prevVisible) ZCursor.Show(); else ZCursor.Hide();
        }
        catch (Exception ex) { MagiaLog.Site("MagiaPortalPanel.L109", ex); Cursor.lockState = _prevLock; Cursor.visible = _prevVisible; }
    }

    private void Update()
    {
        if (!s_open) return;
        var local = Player.m_localPlayer;
        bool ok = true;
        // A validity callback that throws counts as invalid and closes the window.
        try { ok = _stillValid == null || _stillValid(); } catch (Exception ex) { MagiaLog.Site("MagiaPortalPanel.L117", ex); ok = false; }
        if (local == null || local.IsDead() || !ok) { Close(); return; }
        // Esc wychodzi najpierw z trybu zmiany nazwy, a dopiero potem zamyka panel.
        if (_inlineEdit && Input.GetKeyDown(KeyCode.Escape)) { _inlineEdit = false; return; }
        // This runs only after the Esc check above, so Esc while editing leaves edit mode and
        // returns before the window can close.
        if (MagiaPanelClose.Now(_openedFrame)) { Close(); return; }
        // Frees the cursor every frame while open, in case other code locked it again.
        GrimuarUI.EnsureCursorFree();
    }

    // ---- rysowanie ----

    private static Texture2D Solid(Color c)
    { var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); return t; }

    private void Styles(float k)
    {
        // Scales a base pixel size by k. For example, 20 at k 1.5 rounds to 30.
        int Sz(float u) => Mathf.RoundToInt(u * k);
        // Textures and styles are built once. Font sizes are set on every call because k follows
        // the screen height.
        if (_bg == null)
        {
            _bg = Solid(new Color(0.07f, 0.06f, 0.05f, 0.95f));
            _rowBg = Solid(new Color(1f, 1f, 1f, 0.05f));
            _rowHi = Solid(new Color(0.95f, 0.75f, 0.40f, 0.30f));
        }
        if (_box == null)
        {
            _box = new GUIStyle(GUI.skin.box) { normal = { background = _bg } };
            _titleSt = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.97f, 0.86f, 0.62f) } };
            _row = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft, richText = true,
                normal = { background = _rowBg, textColor = new Color(0.95f, 0.92f, 0.85f) },
                hover  = { background = _rowHi, textColor = Color.white } };
            _sub = new GUIStyle(GUI.skin.label) { richText = true, normal = { textColor = new Color(0.82f, 0.80f, 0.74f) } };
            _btn = new GUIStyle(GUI.skin.button) { fontStyle = FontStyle.Bold };
            _field = new GUIStyle(GUI.skin.textField);
        }

        _titleSt.fontSize = Sz(32f);
        _row.fontSize = Sz(20f);
        _sub.fontSize = Sz(18f);
        _btn.fontSize = Sz(22f);
        _field.fontSize = Sz(20f);
    }

    /// <summary>Rysowanie przez MagiaGuiGate, póki okno jest otwarte.</summary>
    private void Awake()
    {
        // The gate gets s_open as the visibility test and DrawGui as the draw routine.
        MagiaGuiGate.Attach(gameObject, "Portal", () => s_open, DrawGui);
    }

    private void DrawGui()
    {
        if (!s_open) return;
        // Outside the game the window switches off on its next draw.
        if (!MagiaHudGate.InGame) { s_open = false; return; } // gaśnie po powrocie do menu
        float k = MagiaUiScaleRules.Panel(Screen.height);
        Styles(k);
        GUI.depth = -1000; // nad resztą interfejsu mody
        // Name mode uses a 230-unit height and the list uses 560, both scaled by k. At k 1 the
        // list window is 620 by 560 and centred, and FitAboveHud2 may then move y and reduce h.
        float w = 620f * k, h = (_nameMode ? 230f : 560f) * k;
        float x = (Screen.width - w) / 2f, y = (Screen.height - h) / 2f;
        MagiaHud2PanelRules.FitAboveHud2(Screen.width, Screen.height, 0f, ref y, ref h);
        var rect = new Rect(x, y, w, h);
        GUI.Box(rect, GUIContent.none, _box);
        // The content area is inset 20 units on each side and 16 at top and bottom, all scaled by
        // k.
        GUILayout.BeginArea(new Rect(rect.x + 20f * k, rect.y + 16f * k, rect.width - 40f * k, rect.height - 32f * k));
        GUILayout.Label(_title, _titleSt);

        if (_nameMode)
        {
            GUILayout.Label("Nazwa portalu:", _sub);
            GUI.SetNextControlName("MagiaPortalName");
            // Input is capped at 32 characters, and the same cap applies to the inline field.
            _text = GUILayout.TextField(_text ?? "", 32, _field, GUILayout.Height(40f * k));
            // Focus is forced for three frames after opening (the opening frame and the next two),
            // then left to the player.
            if (Time.frameCount <= _openedFrame + 2) GUI.FocusControl("MagiaPortalName");
            MagiaTextEntry.Mark("MagiaPortalName");
            // Enter confirms just like the button. Name mode has no empty-text check, so an empty
            // name is passed on.
            bool enter = Event.current.type == EventType.KeyDown &&
                         (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Zatwierdź", _btn, GUILayout.Height(44f * k)) || enter)
            {
                // The callback runs after the window has closed, so it may open the panel again
                // with new content.
                var cb = _onName; var t = _text; Close();
                try { cb?.Invoke(t); }
                catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning("Portal nazwa: " + ex.Message); }
            }
            if (GUILayout.Button("Anuluj", _btn, GUILayout.Height(44f * k))) Close();
            GUILayout.EndHorizontal();
        }
        else
        {
            // «Tu jesteś» — nazwa jest polem wpisu.
            if (!string.IsNullOrEmpty(_hereLine))
            {
                GUILayout.BeginHorizontal();
                if (_onInlineRename != null && _inlineEdit)
                {
                    GUI.SetNextControlName("MagiaPortalInline");
                    _text = GUILayout.TextField(_text ?? "", 32, _field, GUILayout.ExpandWidth(true), GUILayout.Height(44f * k));
                    // Focus stays on the inline field every frame while editing.
                    GUI.FocusControl("MagiaPortalInline");
                    MagiaTextEntry.Mark("MagiaPortalInline");
                    bool ek1 = Event.current.type == EventType.KeyDown &&
                               (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);
                    // Enter with empty or whitespace-only text is ignored, and editing continues.
                    if (ek1 && !string.IsNullOrEmpty((_text ?? "").Trim()))
                    {
                        string name = _text.Trim();
                        string oldName = _hereName;
                        _inlineEdit = false;
                        // The displayed line is updated by swapping the quoted old name. For
                        // example, „Dom” becomes „Brama”. If the old name does not appear in those
                        // quotes, the line stays as it was.
                        if (!string.IsNullOrEmpty(oldName)) _hereLine = _hereLine.Replace("„" + oldName + "”", "„" + name + "”");
                        _hereName = name;
                        // The window stays open after an inline rename. An exception from the
                        // callback is logged and drawing continues.
                        try { _onInlineRename(name); } catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaPortalPanel.OnGUI#3", ex); }
                    }
                }
                else if (_onInlineRename != null)
                {
                    // Clicking the here line enters edit mode, starting from the current name.
                    if (GUILayout.Button(_hereLine + "   <size=" + Mathf.RoundToInt(18f * k) + "><color=#B8B0A0>(kliknij, by zmienić nazwę)</color></size>",
                                         _row, GUILayout.ExpandWidth(true), GUILayout.Height(44f * k)))
                    { _inlineEdit = true; _text = _hereName ?? ""; }
                }
                else
                {
                    // Without an inline rename callback, the here line is a plain label.
                    GUILayout.Label(_hereLine, _row, GUILayout.ExpandWidth(true), GUILayout.Height(44f * k));
                }
                if (_onRenameRequest != null)
                {
                    if (GUILayout.Button(_renameLabel ?? "Zmień nazwę", _btn, GUILayout.Width(200f * k), GUILayout.Height(44f * k)))
                    { var cb = _onRenameRequest; Close(); try { cb(); } catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaPortalPanel.OnGUI#1", ex); } GUILayout.EndHorizontal(); GUILayout.EndArea(); return; }
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(8f * k);
            }
            if (!string.IsNullOrEmpty(_listHead)) GUILayout.Label(_listHead, _sub);
            // The "no other portals" hint appears only in the menu variant that has a here line.
            if (_entries.Count == 0 && !string.IsNullOrEmpty(_hereLine))
                GUILayout.Label("Brak innych portali. Przytrzymaj E poza portalem, by postawić nowy.", _sub);

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                GUILayout.BeginHorizontal();
                GUILayout.Label(e.Name + "   <size=" + Mathf.RoundToInt(18f * k) + "><color=#B8B0A0>" + e.Sub + "</color></size>",
                                _row, GUILayout.ExpandWidth(true), GUILayout.Height(46f * k));
                // The button text comes from _rowAction, which falls back to "Wybierz" when empty.
                bool remove = GUILayout.Button(_rowAction, _btn, GUILayout.Width(160f * k), GUILayout.Height(46f * k));
                GUILayout.EndHorizontal();
                if (remove)
                {
                    // The index is copied before Close. The callback runs with the window already
                    // shut.
                    var cb = _onPick; int idx = i; Close();
                    try { cb?.Invoke(idx); }
                    catch (Exception ex) { MagiaRunicznaPlugin.Log?.LogWarning("Portal wybór: " + ex.Message); }
                    // The loop stops after a pick, because the callback may have replaced
                    // _entries.
                    break; // lista mogła się zmienić
                }
            }
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            // The bottom rename button appears only when there is no here line. With a here line,
            // the rename button sits beside it instead.
            if (string.IsNullOrEmpty(_hereLine) && _onRenameRequest != null)
                if (GUILayout.Button(_renameLabel ?? "Zmień nazwę", _btn, GUILayout.Height(44f * k)))
                { var cb = _onRenameRequest; Close(); try { cb(); } catch (Exception ex) { MagiaLog.Site("MagiaRuniczna/MagiaPortalPanel.OnGUI#2", ex); } }
            if (GUILayout.Button("Zamknij", _btn, GUILayout.Height(44f * k))) Close();
            GUILayout.EndHorizontal();
        }
        GUILayout.EndArea();
    }

    // ---- styl (tworzony leniwie przy rysowaniu, bo GUI.skin w Awake bywa nieaktywny) ----
    private GUIStyle _box, _titleSt, _row, _sub, _btn, _field;
    private Texture2D _bg, _rowBg, _rowHi;
}

/*
 * Draws an IMGUI panel for an open converter piece and drives its charge cycle every frame. Ensure
 * creates one persistent instance, except when MagiaSmokeTest.Headless is set. Awake registers
 * DrawGui with MagiaGuiGate, gated on MagiaConverterPatches.OpenPiece being non-null. Update reads
 * the cycle phase and progress from the piece's ZDO and turns the static toggle, flipped by the
 * hold button in DrawEssenceCycle, into hold start, stop and resume requests to
 * MagiaConverterCycle. Draw stacks a title, a points status card, the convert button, the charge
 * section and two result slots, reading inventory and ZDO values fresh on each GUI call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna;

/// <summary>Panel skrzyni — GUI bez UI.Image.</summary>
internal sealed class MagiaConverterPanel : MonoBehaviour
{
    /// <summary>
    /// Set once by Ensure; while it is non-null, Ensure creates no second GameObject.
    /// </summary>
    private static MagiaConverterPanel s_inst;

    /// <summary>
    /// Shared buffer for GetWorldCorners in ScreenRect, so no array is allocated per call; the
    /// corners come back as bottom-left, top-left, top-right, bottom-right.
    /// </summary>
    private static readonly Vector3[] s_corners = new Vector3[4];
    private GUIStyle _title;
    private GUIStyle _head;
    private GUIStyle _text;
    private GUIStyle _btn;
    private GUIStyle _hint;
    private GUIStyle _stack;
    /// <summary>
    /// Scale the cached styles were built for; -1 makes the first Styles call build them.
    /// </summary>
    private float _sc = -1f;
    private static Sprite s_essIcon;
    /// <summary>
    /// Set on the first EssenceIcon call, so the prefab lookup runs once even when it finds
    /// nothing.
    /// </summary>
    private static bool s_essTried;

    /// <summary>
    /// Counts Draw passes; it is incremented only when Draw reaches its last line.
    /// </summary>
    internal static int Drawn;
    /// <summary>
    /// Piece seen open on the previous Update, used to detect the frame on which the panel closes.
    /// </summary>
    private MagiaConverterPiece _openPiece;

    /// <summary>
    /// Charge toggle flipped by the hold button. It is static, so it is shared across pieces, and
    /// Update clears it when the panel closes.
    /// </summary>
    private static bool s_toggleOn;
    /// <summary>
    /// Unscaled time of the last toggle press, passed to the auto-stop and auto-repeat rules as
    /// elapsed seconds.
    /// </summary>
    private static float s_toggleAt;
    /// <summary>
    /// Earliest unscaled time for the next resume or repeat request, which keeps those requests at
    /// least one second apart.
    /// </summary>
    private static float s_resumeAt;
    /// <summary>
    /// Rectangle and visibility of the hold button, written by DrawEssenceCycle and cleared at the
    /// start of every Draw.
    /// </summary>
    private Rect _holdBtnRect;
    private bool _holdBtnVisible;

    internal const float SlotPx = 64f;
    internal const string ButtonText = "Przetwórz";
    internal const string BusyText = "Przetwarzanie…";
    internal const string EmptyText = "Włóż przedmioty z punktami";
    internal const string EnergyLoad = "Trzymaj, by ładować";
    internal const string EnergyReceive = "Odbierz";
    internal const string OutHead = "Wynik";
    internal const string OutHintEmpty = "Pusto";
    internal const string OutHintTake = "Kliknij – zabierz";

    /// <summary>
    /// Creates the persistent panel object at most once; in headless runs no panel is created.
    /// </summary>
    internal static void Ensure()
    {
        if (s_inst != null || MagiaSmokeTest.Headless)
            return;
        var go = new GameObject("MagiaConverterPanel");
        // Keeps the panel object alive across scene loads.
        DontDestroyOnLoad(go);
        s_inst = go.AddComponent<MagiaConverterPanel>();
    }

    private void Awake()
    {
        MagiaGuiGate.Attach(gameObject, "Przetwornik", () => MagiaConverterPatches.OpenPiece() != null, DrawGui);
    }

    private void Update()
    {
        var piece = MagiaConverterPatches.OpenPiece();
        MagiaPanelInput.ConverterOpen = piece != null;
        // Only the first frame without an open piece resets the toggle and tells the cycle the
        // panel closed; later closed frames do nothing because _openPiece is already null.
        if (piece == null)
        {
            if (_openPiece != null)
            {
                s_toggleOn = false;
                MagiaConverterCycle.OnPanelClosed(_openPiece);
                _openPiece = null;
            }
            return;
        }

        _openPiece = piece;
        // Runs every frame while the panel is open, before the ZDO is read.
        MagiaConverterCycle.EnsureZdoOwner(piece);

        int cyPhase = 0;
        int cyRes = 0;
        long cyAt = 0;
        // If the read throws, phase, progress and timestamp stay 0, so the rules below see an idle
        // cycle.
        try
        {
            MagiaConverterCycle.Read(
                piece.Nview != null && piece.Nview.IsValid() ? piece.Nview.GetZDO() : null,
                out cyPhase,
                out cyRes,
                out cyAt);
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaConverterPanel.ToggleRead", e);
        }

        // AutoStop can switch the toggle off based on hold state, phase and seconds since the last
        // press; the copy taken on the next line already sees that result.
        if (MagiaConverterToggleRules812.AutoStop(
                s_toggleOn,
                MagiaPanelInput.ConverterHolding,
                cyPhase,
                Time.unscaledTime - s_toggleAt))
            s_toggleOn = false;

        var toggleOn = s_toggleOn;
        // Phase 3 with free flow above 0.01 sends a resume request. s_resumeAt then blocks both
        // this branch and the repeat branch for one second; a resume sent at t=10.0 means nothing
        // new goes out before t=11.0.
        if (toggleOn && MagiaPanelInput.ConverterHolding && cyPhase == 3
            && Time.unscaledTime >= s_resumeAt)
        {
            var free = 0f;
            try { free = MagiaConverterFlow.Free; }
            catch (Exception fw) { MagiaLog.Site("MagiaConverterPanel.WaitFree", fw); }
            if (free > 0.01f)
            {
                s_resumeAt = Time.unscaledTime + 1f;
                MagiaConverterCycle.RequestResume(piece);
            }
        }

        // AutoRepeat decides whether a toggled, holding cycle starts again. This branch shares the
        // one-second gate with the resume branch, so within one frame the second check fails once
        // the first has fired.
        if (toggleOn && MagiaPanelInput.ConverterHolding
            && Time.unscaledTime >= s_resumeAt
            && MagiaConverterToggleRules812.AutoRepeat(
                s_toggleOn,
                cyPhase,
                Time.unscaledTime - s_toggleAt))
        {
            s_resumeAt = Time.unscaledTime + 1f;
            MagiaConverterCycle.RequestHoldStart(piece);
        }

        // Brings the cycle in line with the toggle: toggle on but not holding sends a start,
        // toggle off but still holding sends a stop.
        if (toggleOn && !MagiaPanelInput.ConverterHolding)
            MagiaConverterCycle.RequestHoldStart(piece);
        else if (!toggleOn && MagiaPanelInput.ConverterHolding)
            MagiaConverterCycle.RequestHoldStop(piece);
        // The client flow and batch steps run only on frames when a piece is open.
        MagiaConverterCycle.ClientFlowFrame(piece);
        MagiaConverterCycle.ClientBatchTick(piece);
    }

    /// <summary>
    /// Passes its arguments straight to MagiaConverterPoints.Convert and returns that call's
    /// essence and remainder.
    /// </summary>
    internal static void Sum(long storedRemainder, long points, int perEssence, out long essence, out long remainder)
    {
        MagiaConverterPoints.Convert(storedRemainder, points, perEssence, out essence, out remainder);
    }

    internal static string PointsLine(long points, long essence)
    {
        return "W siatce: " + MagiaConverterPoints.FormatDisplayPoints(points) + " pkt → " + essence + " Esencji";
    }

    internal static string ShortStatus(long points, long essence, long rest)
    {
        return MagiaConverterPoints.FormatDisplayPoints(points) + " pkt → " + essence + " Es. · reszta "
               + MagiaConverterPoints.FormatDisplayPoints(rest);
    }

    /// <summary>
    /// Status line shown by Draw. Unlike ShortStatus, it shows the remainder against the clamped
    /// points-per-essence value, in the form rest/limit.
    /// </summary>
    internal static string ShortStatus937(long points, long essence, long restAfter, int perEssence)
    {
        return MagiaConverterPoints.FormatDisplayPoints(points) + " pkt → " + essence + " Es. · reszta "
               + MagiaConverterPoints.FormatDisplayPoints(restAfter) + "/"
               + MagiaConverterPoints.FormatDisplayPoints(MagiaConverterPoints.ClampPerEssence(perEssence)) + " pkt";
    }

    internal static string RestLine(long rest, int perEssence)
    {
        return "reszta " + MagiaConverterPoints.FormatDisplayPoints(rest) + " pkt";
    }

    /// <summary>
    /// Rebuilds the six label styles only when none exist yet or the scale has changed by 0.001 or
    /// more, so new GUIStyle objects are not created on every GUI pass.
    /// </summary>
    private void Styles(float sc)
    {
        if (_title != null && Mathf.Abs(sc - _sc) < 0.001f)
            return;
        _sc = sc;
        _title = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            wordWrap = false,
        };
        _head = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleLeft,
            wordWrap = false,
        };
        _text = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.UpperLeft,
            wordWrap = true,
        };
        _hint = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            wordWrap = true,
        };
        _btn = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            wordWrap = false,
        };
        _stack = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.LowerRight,
            wordWrap = false,
        };

        // The skin sizes scale with sc. The checks below keep heads, body text and buttons at 20
        // or more and hints at 18 or more; the title and stack styles have no floor.
        GamePanelSkin.Apply(_title, 32f * sc, GamePanelSkin.Head, true, false);
        GamePanelSkin.Apply(_head, 20f * sc, GamePanelSkin.Text, false, true);
        GamePanelSkin.Apply(_text, 20f * sc, GamePanelSkin.Text, false, false);
        GamePanelSkin.Apply(_hint, 18f * sc, GamePanelSkin.Text, false, false);
        GamePanelSkin.Apply(_btn, 20f * sc, GamePanelSkin.ButtonText, false, true);
        GamePanelSkin.Apply(_stack, 18f * sc, GamePanelSkin.Text, true, false);

        if (_head.fontSize < 20)
            _head.fontSize = 20;
        if (_text.fontSize < 20)
            _text.fontSize = 20;
        if (_btn.fontSize < 20)
            _btn.fontSize = 20;
        if (_hint.fontSize < 18)
            _hint.fontSize = 18;
    }

    /// <summary>
    /// Tries each entry of OdynPanelStyle.Sizes in array order, scaled by sc with a floor of 1
    /// pixel, and keeps the first one at which the title fits availW less a 10*sc pad. If none
    /// fits, it falls back to 18*sc.
    /// </summary>
    private void FitTitleSize(string title, float availW, float sc)
    {
        var pad = 10f * sc;
        for (var i = 0; i < OdynPanelStyle.Sizes.Length; i++)
        {
            var px = Mathf.Max(1, Mathf.RoundToInt(OdynPanelStyle.Sizes[i] * sc));
            _title.fontSize = px;
            if (_title.CalcSize(new GUIContent(title ?? "")).x <= availW - pad)
                return;
        }

        _title.fontSize = Mathf.Max(1, Mathf.RoundToInt(18f * sc));
    }

    /// <summary>
    /// Maps a RectTransform to a GUI-space rectangle. Overlay canvases map with a null camera and
    /// other canvases with the root canvas camera. Corners 0 and 2 give the screen bottom-left and
    /// top-right, and y is flipped because GUI coordinates start at the top. Returns false for
    /// inactive objects or for rectangles 1 pixel or smaller.
    /// </summary>
    private static bool ScreenRect(RectTransform rt, out Rect r)
    {
        r = default;
        if (rt == null || !rt.gameObject.activeInHierarchy)
            return false;
        rt.GetWorldCorners(s_corners);
        var canvas = rt.GetComponentInParent<Canvas>();
        Camera cam = null;
        if (canvas != null)
        {
            canvas = canvas.rootCanvas;
            if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                cam = canvas.worldCamera;
        }

        var min = RectTransformUtility.WorldToScreenPoint(cam, s_corners[0]);
        var max = RectTransformUtility.WorldToScreenPoint(cam, s_corners[2]);
        r = Rect.MinMaxRect(min.x, Screen.height - max.y, max.x, Screen.height - min.y);
        return r.width > 1f && r.height > 1f;
    }

    /// <summary>
    /// Looks up the essence item icon through ObjectDB once. A null or failed result is cached as
    /// well, so a first call made before ObjectDB exists keeps returning null.
    /// </summary>
    private static Sprite EssenceIcon()
    {
        if (s_essTried)
            return s_essIcon;
        s_essTried = true;
        try
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_Esencja") : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            s_essIcon = drop != null ? drop.m_itemData.GetIcon() : null;
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaConverterPanel.Icon", e);
        }

        return s_essIcon;
    }

    /// <summary>
    /// GUI callback: refreshes the open flag and logs any exception from Draw so it does not escape
    /// the GUI pass.
    /// </summary>
    private void DrawGui()
    {
        MagiaPanelInput.ConverterOpen = MagiaConverterPatches.OpenPiece() != null;
        try
        {
            Draw();
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaConverterPanel.Draw", e);
        }
    }

    private void Draw()
    {
        var piece = MagiaConverterPatches.OpenPiece();
        if (piece == null || piece.Container == null)
        {
            _holdBtnVisible = false;
            return;
        }

        // Cleared here so the hold button counts as visible only if DrawEssenceCycle runs during
        // this pass.
        _holdBtnVisible = false;
        var sc = GamePanelSkin.Scale(Screen.width, Screen.height);
        Styles(sc);
        // A lower depth draws this GUI in front of GUI with a higher depth.
        GUI.depth = -900;
        var pad = 10f * sc;
        var panelW = 440f * sc;
        var edgePad = MagiaPasChrome.LargeEdgePad(sc);
        var contW = panelW - 2f * pad;
        var contentTop = edgePad;
        var bottomPad = edgePad;
        var outerW = panelW + 2f * edgePad;

        // Sums points over every stack in the container, each from its per-piece points and its
        // stack size through StackPoints.
        long points = 0;
        var inv = piece.Container.GetInventory();
        if (inv != null)
        {
            foreach (var item in inv.GetAllItems())
                points += MagiaConverterPoints.StackPoints(MagiaConverterFilter.PointsPerPiece(item), item.m_stack);
        }

        var storedRest = 0L;
        var processing = false;
        var outEss = 0;
        var outRest = 0;
        // If the network view is invalid or a read throws, the ZDO values stay 0 and processing
        // stays false.
        try
        {
            var zdoRead = piece.Nview != null && piece.Nview.IsValid() ? piece.Nview.GetZDO() : null;
            if (zdoRead != null)
            {
                // Remainder kept from earlier conversions, which Sum combines with the new points.
                storedRest = zdoRead.GetLong("mr_prz_reszta", 0L);
                outEss = MagiaConverterProcess.OutOf(zdoRead, 0);
                outRest = MagiaConverterProcess.OutOf(zdoRead, 1);
            }

            processing = MagiaConverterProcess.Working(piece.Nview);
        }
        catch (Exception e)
        {
            MagiaLog.Site("MagiaConverterPanel.Zdo", e);
        }

        var perEssence = MagiaConverterConfig.PerEssence;
        Sum(storedRest, points, perEssence, out var essence, out var restAfter);
        var innerW = panelW - 2f * pad;
        var statusText = ShortStatus937(points, essence, restAfter, perEssence);
        var statusH = _head.CalcHeight(new GUIContent(statusText), innerW);
        var btnH = 45f * sc;
        var statusCardH = MagiaConverterPanelLayoutRules.StatusCardHeight(statusH, sc);
        var outSlot = MagiaConverterPanelLayoutRules.OutSlotSize(sc);
        var outGap = 10f * sc;
        var outHeadH = _head.CalcHeight(new GUIContent(OutHead), innerW);
        // The slot size and section heights used for drawing come from
        // MagiaConverterPanelLayoutRules804.
        outSlot = MagiaConverterPanelLayoutRules804.OutSlotSize(sc);
        var outCardH = MagiaConverterPanelLayoutRules804.ResultSectionHeight(sc);
        // The title row is 36*sc tall, the larger of the two operands.
        var cyTitleH = Mathf.Max(30f * sc, 36f * sc);
        var cyH = MagiaConverterPanelLayoutRules804.ChargeSectionHeight(sc);
        // Stacks the title, status card, convert button, charge section and result card, with a
        // gap after each of the first four; the window adds edgePad above and below.
        var contentH = cyTitleH + outGap + statusCardH + outGap + btnH + outGap + cyH + outGap + outCardH;
        var panelH = contentTop + contentH + bottomPad;

        MagiaPasChrome.PlaceBesideInventory(outerW, panelH, edgePad, sc, out var x0, out var y0);
        var panel = new Rect(x0, y0, outerW, panelH);
        MagiaPasChrome.WindowThin(panel, sc);

        var cr = MagiaPasChrome.ContentRectThin(panel, sc);
        MagiaPasChrome.LogContentRectOnce("Przetwornik", panel, cr, sc);
        var title = "Przetwornik esencji";
        var titleInnerPad = 10f * sc;
        // The title width has a floor of 8, so FitTitleSize always gets a positive width.
        var titleAvailW = Mathf.Max(8f, cr.width - 2f * titleInnerPad);
        var tr = new Rect(cr.x + titleInnerPad, cr.y, titleAvailW, cyTitleH);
        FitTitleSize(title, tr.width, sc);
        GamePanelSkin.Label(tr, title, _title);
        MagiaPasChrome.DividerH(new Rect(cr.x, cr.y + cyTitleH, cr.width, 10f * sc), sc);
        var y = cr.y + cyTitleH + outGap;

        var statusBox = new Rect(cr.x, y, cr.width, statusCardH);
        MagiaPasChrome.Card(statusBox, sc);
        var statPad = 10f * sc;
        var sr = new Rect(statusBox.x + statPad, statusBox.y + statPad, contW, statusH);
        // The accent style is used only while the container holds points.
        GamePanelSkin.Label(sr, statusText, points > 0 ? GamePanelSkin.AccentOf(_head) : _head);
        y += statusCardH + outGap;
        var convBtnRect = new Rect(cr.x, y, cr.width, btnH);
        // Convert is enabled only when nothing is processing and there are points. The label picks
        // busy text first, then the essence count, then the empty prompt.
        var canStart = !processing && points > 0;
        var label = processing ? BusyText : points > 0 ? "Przetwórz (" + essence + " Esencji)" : EmptyText;
        var btnStyle = canStart ? _btn : _hint ?? _btn;
        if (MagiaPasChrome.Button(convBtnRect, label, btnStyle, sc, canStart))
        {
            // The inventory GUI is hidden before the request; a failure to hide is logged and the
            // request is still sent.
            try
            {
                if (InventoryGui.instance != null)
                    InventoryGui.instance.Hide();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaConverterPanel.Hide", e);
            }

            MagiaConverterProcess.Request(piece);
        }

        y += btnH + outGap;

        var cyBox = new Rect(cr.x, y, cr.width, cyH);
        // Passes the combined output count so the toggle rules can take into account what still
        // sits in the result slots.
        DrawEssenceCycle(cyBox, piece, outEss + outRest, sc, processing);
        y += cyH + outGap;

        var outBox = new Rect(cr.x, y, cr.width, outCardH);
        MagiaPasChrome.Card(outBox, sc);
        var outPad = 10f * sc;
        var outHeadRect = new Rect(outBox.x + outPad, outBox.y + outPad, contW, outHeadH);
        GamePanelSkin.Label(outHeadRect, OutHead, _head);
        var innerPad = 4f * sc;
        var y0s = outBox.y + outPad + outHeadH + innerPad;
        var slotGap = 12f * sc;
        var slotX0 = outBox.x + 10f * sc;
        var slotY = y0s;
        var boxE = new Rect(slotX0, slotY, outSlot, outSlot);
        var boxR = new Rect(slotX0 + outSlot + slotGap, slotY, outSlot, outSlot);
        DrawOutSlot(boxE, piece, 0, outEss, sc, processing);
        DrawOutSlot(boxR, piece, 1, outRest, sc, processing);
        // Receive takes from the essence slot first and then from the remainder slot; -1 disables
        // the button. For example, outEss=0 and outRest=5 give slot 1 and the count 5 in the
        // label.
        int receiveSlot;
        if (outEss > 0)
            receiveSlot = 0;
        else if (outRest > 0)
            receiveSlot = 1;
        else
            receiveSlot = -1;
        var receiveItems = receiveSlot >= 0 ? receiveSlot == 0 ? outEss : outRest : 0;
        // The receive button sits to the right of both slots, is at least 100*sc wide, and is
        // centred vertically on them.
        var recvX = slotX0 + 2f * (outSlot + slotGap);
        var recvW = Mathf.Max(100f * sc, outBox.xMax - outPad - recvX);
        var recvH = MagiaPasChrome.ButtonHeight(_btn, sc, 36f * sc);
        var recvY = y0s + (outSlot - recvH) * 0.5f;
        var recvLabel = EnergyReceive + (receiveItems > 0 ? ": " + receiveItems : "");
        if (MagiaPasChrome.Button(
                new Rect(recvX, recvY, recvW, recvH),
                recvLabel,
                _btn,
                sc,
                receiveSlot >= 0 && !processing))
            MagiaConverterProcess.RequestTake(piece, receiveSlot);
        y += outCardH + outGap;
        Drawn++;
    }

    /// <summary>
    /// Draws the charge section: a title row, a progress bar for res out of 1000, a count, a flow
    /// and state line, and the toggle button that Update acts on. The cycle state is read again
    /// here instead of being passed in from Update.
    /// </summary>
    private void DrawEssenceCycle(Rect box, MagiaConverterPiece piece, int outTotal, float sc, bool itemBusy)
    {
        MagiaPasChrome.Card(box, sc);
        var phase = 0;
        var res = 0;
        var cyAt = 0L;
        try
        {
            MagiaConverterCycle.Read(
                piece.Nview != null && piece.Nview.IsValid() ? piece.Nview.GetZDO() : null,
                out phase,
                out res,
                out cyAt);
        }
        catch (Exception e)
        {
            // If the read fails, phase and progress stay 0 and the bar is drawn empty.
            MagiaLog.Site("MagiaConverterPanel.CyRead", e);
        }

        var free = 0f;
        try { free = MagiaConverterFlow.Free; }
        catch (Exception e) { MagiaLog.Site("MagiaConverterPanel.CyFlow", e); }

        MagiaConverterPanelLayoutRules804.ChargeRects(
            box.x,
            box.y,
            box.width,
            sc,
            out var holdTitleR,
            out var holdBarR,
            out var progressR,
            out var statusNumR,
            out var holdBtnR);

        // The title row is split 62% for the heading and 38% for the result note.
        GamePanelSkin.Label(
            new Rect(holdTitleR.X, holdTitleR.Y, holdTitleR.W * 0.62f, holdTitleR.H),
            "Ładowanie Esencji",
            _head);
        GamePanelSkin.Label(
            new Rect(holdTitleR.X + holdTitleR.W * 0.62f, holdTitleR.Y, holdTitleR.W * 0.38f, holdTitleR.H),
            "Wynik: 1 Esencja",
            _hint);

        var holding = MagiaPanelInput.ConverterHolding;

        // Progress fraction: res=250 gives 0.25, and values above 1000 stay at 1.
        var p = Mathf.Clamp01(res / 1000f);
        // While holding, the progress is also reported to MagiaHoldRing on every GUI pass.
        if (holding)
            MagiaHoldRing.Report("", p, true, 1);
        // The colour is saved here and restored after the bar, so later controls are not tinted.
        var oldCol = GUI.color;
        GUI.color = new Color(0.08f, 0.07f, 0.06f, 0.95f);
        GUI.DrawTexture(
            new Rect(holdBarR.X, holdBarR.Y, holdBarR.W, holdBarR.H),
            Texture2D.whiteTexture);
        GUI.color = new Color(0.55f, 0.42f, 0.22f, 0.9f);
        // The border is 2*sc thick with a floor of 1.5; the four strips draw the top, bottom, left
        // and right edges.
        var z = Mathf.Max(1.5f, 2f * sc);
        GUI.DrawTexture(new Rect(holdBarR.X, holdBarR.Y, holdBarR.W, z), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(holdBarR.X, holdBarR.YMax - z, holdBarR.W, z), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(holdBarR.X, holdBarR.Y, z, holdBarR.H), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect(holdBarR.XMax - z, holdBarR.Y, z, holdBarR.H), Texture2D.whiteTexture);

        if (p > 0.001f)
        {
            // The fill is inset by 2 pixels on each side, and its width scales with p.
            var fillR = new Rect(
                holdBarR.X + 2f,
                holdBarR.Y + 2f,
                (holdBarR.W - 4f) * p,
                holdBarR.H - 4f);
            GUI.color = holding ? new Color(0.45f, 0.75f, 1f, 1f) : new Color(0.35f, 0.55f, 0.85f, 0.95f);
            GUI.DrawTexture(fillR, Texture2D.whiteTexture);
            if (holding)
            {
                // While holding, a highlight segment at least 24*sc wide, or a quarter of the fill
                // if that is wider, slides across the fill. x0 runs from fillR.x - segW to
                // fillR.xMax as the sweep phase goes from 0 to 1.
                var segW = Mathf.Max(24f * sc, fillR.width * 0.25f);
                var sweep = MagiaConverterToggleRules812.SweepPhase(Time.unscaledTime);
                var x0 = fillR.x - segW + (fillR.width + segW) * sweep;
                // The segment is split into 12 strips whose alpha is 0.45*sin(cx*pi): the first
                // strip gets about 0.06 and the middle strips about 0.45. Strips outside the fill
                // are clipped or skipped.
                const int bars = 12;
                for (var i = 0; i < bars; i++)
                {
                    var cx = (i + 0.5f) / bars;
                    var pulse = 0.45f * Mathf.Sin(cx * Mathf.PI);
                    var bx = x0 + segW * i / bars;
                    var bx2 = x0 + segW * (i + 1) / bars;
                    bx = Mathf.Max(bx, fillR.x);
                    bx2 = Mathf.Min(bx2, fillR.xMax);
                    if (bx2 <= bx)
                        continue;
                    GUI.color = new Color(0.88f, 0.96f, 1f, pulse);
                    GUI.DrawTexture(
                        new Rect(bx, fillR.y, bx2 - bx, fillR.height),
                        Texture2D.whiteTexture);
                }
            }
        }

        GUI.color = oldCol;

        // Built on every pass from _head: bold, centred, and at least 26*sc and 6 points above the
        // head font size.
        var progStyle = new GUIStyle(_head)
        {
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
        };
        progStyle.fontSize = Mathf.Max(Mathf.RoundToInt(26f * sc), _head.fontSize + 6);
        progStyle.normal.textColor = new Color(1f, 0.98f, 0.92f, 1f);
        GamePanelSkin.Label(
            new Rect(progressR.X, progressR.Y, progressR.W, progressR.H),
            res + " / " + 1000,
            progStyle);

        // The ETA comes from MagiaConverterFlowRules using the progress, the 1000 target and the
        // free flow; while holding, the state text is replaced by a fixed charging word.
        var etaSec = MagiaConverterFlowRules.EtaSec(res, 1000, free);
        var etaText = holding ? "Ładowanie" : MagiaConverterCycleRules.StateLabel(phase);
        GamePanelSkin.Label(
            new Rect(statusNumR.X, statusNumR.Y, statusNumR.W, statusNumR.H),
            MagiaConverterFlowRules.UiFlowLine(free, etaSec) + "  ·  " + etaText,
            _hint);

        _holdBtnRect = new Rect(holdBtnR.X, holdBtnR.Y, holdBtnR.W, holdBtnR.H);
        _holdBtnVisible = true;
        var btnStyle = holding ? GamePanelSkin.AccentOf(_btn) : _btn;
        // While holding, amber strips are drawn above and below the button.
        if (holding)
        {
            var oldBorder = GUI.color;
            GUI.color = new Color(1f, 0.78f, 0.35f, 0.55f);
            var ring = Mathf.Max(2f, 3f * sc);
            GUI.DrawTexture(new Rect(_holdBtnRect.x - ring, _holdBtnRect.y - ring, _holdBtnRect.width + 2f * ring, ring),
                Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(_holdBtnRect.x - ring, _holdBtnRect.yMax, _holdBtnRect.width + 2f * ring, ring),
                Texture2D.whiteTexture);
            GUI.color = oldBorder;
        }

        var toggleLabel = MagiaConverterToggleRules812.ButtonLabel(s_toggleOn, res);
        // The button is usable only when no item conversion is running and MayPress allows it. The
        // output limit passed is twice the essence stack size, with the stack taken as at least 1;
        // a stack of 50 gives 100.
        var toggleReady = !itemBusy && MagiaConverterToggleRules812.MayPress(
            s_toggleOn,
            phase,
            outTotal,
            Math.Max(1, MagiaEssence.Stack) * 2);
        // A press only flips the static toggle and records the time; Update turns that into start
        // or stop requests on its next run.
        if (MagiaPasChrome.Button(_holdBtnRect, toggleLabel, btnStyle, sc, toggleReady))
        {
            s_toggleOn = !s_toggleOn;
            s_toggleAt = Time.unscaledTime;
        }
    }

    /// <summary>
    /// Draws one result slot: the icon and count when the slot holds something, the empty hint
    /// otherwise, and an invisible button over the slot that asks to take from it.
    /// </summary>
    private void DrawOutSlot(Rect box, MagiaConverterPiece piece, int slot, int amount, float sc, bool busy)
    {
        MagiaPasChrome.Card(box, sc);
        var icon = amount > 0 ? EssenceIcon() : null;
        if (icon != null && icon.texture != null)
        {
            var pad = 4f * sc;
            var r = new Rect(box.x + pad, box.y + pad, box.width - 2f * pad, box.height - 2f * pad);
            // The sprite may cover only part of its texture, so its textureRect is turned into
            // normalised UVs. A 64x64 rect at (128,0) in a 256x256 texture gives (0.5, 0, 0.25,
            // 0.25).
            var tr = icon.textureRect;
            var uv = new Rect(
                tr.x / icon.texture.width,
                tr.y / icon.texture.height,
                tr.width / icon.texture.width,
                tr.height / icon.texture.height);
            GUI.DrawTextureWithTexCoords(r, icon.texture, uv);
        }

        var text = amount > 0 ? amount.ToString() : OutHintEmpty;
        var labelStyle = amount > 0 ? _stack : _text;
        GamePanelSkin.Label(
            new Rect(box.x + 2f * sc, box.yMax - 24f * sc, box.width - 4f * sc, 22f * sc),
            text,
            labelStyle);

        // Taking and the hover hint are available only when the slot is non-empty and nothing is
        // processing.
        var clickable = amount > 0 && !busy;
        if (clickable && GUI.Button(box, GUIContent.none, GUIStyle.none))
        {
            MagiaConverterProcess.RequestTake(piece, slot);
        }

        if (clickable)
        {
            // Hover counts over the slot or over a strip above it; the hint itself is drawn just
            // below the slot.
            var hintRect = new Rect(box.x, box.y - 18f * sc, box.width + 40f * sc, 16f * sc);
            var hover = hintRect.Contains(Event.current.mousePosition) || box.Contains(Event.current.mousePosition);
            if (hover)
                GamePanelSkin.Label(new Rect(box.x, box.yMax + 2f * sc, 120f * sc, 16f * sc), OutHintTake, _hint);
        }
    }
}

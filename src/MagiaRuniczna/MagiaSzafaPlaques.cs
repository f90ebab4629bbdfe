/*
 * Draws a world-space canvas on the front of a cabinet piece, with one cell per storage slot that
 * shows the first stocked item's icon and a short count. LateUpdate checks every 0.15 s of
 * unscaled time, hides the canvas when the feature is off, on a dedicated server, without a local
 * player or out of cull range, builds the canvas once the TMP font is ready, and then refreshes
 * cells. A refresh reads cell rows from the piece, or from the live container while its cell
 * window is open, and redraws only cells whose fingerprint changed. A separate glow pulse tints
 * the piece's renderers through property blocks while SetCollectorGlow is on.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>
    /// SZ2: WorldSpace Canvas displaying item icons + real TMP count on
    /// every occupied cell.
    ///
    /// Geometry:
    ///  * One child Canvas GameObject ("SzafaPlaques") under the model root, with
    ///    a Y180 rotation so its readable face points outward along the
    ///    cabinet front. CanvasScaler dynamicPixelsPerUnit = 10.
    ///  * Cell plane coordinates are computed from MODEL-LOCAL math, NOT from
    ///    rotated world transforms.
    ///  * localScale uses a fixed CanvasScale.
    ///  * The icon is centered in its cell; the count is a BottomRight-pivoted
    ///    sub-rect of the same cell.
    ///  * TryBuild logs the world positions of the first cells and the slot-0
    ///    icon distance from the model front plane.
    ///
    /// Texts refresh lazily by ZDO seq-int and per-cell fingerprint comparison.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class MagiaSzafaPlaques : MonoBehaviour
    {
        /// <summary>
        /// World units per canvas pixel: dividing a model-local length by this gives pixels, so 1
        /// unit is about 454.5 px.
        /// </summary>
        private const float CanvasScale = 0.0022f;

        // Runtime glow.
        private static readonly Color GlowTint = new Color(0.55f, 0.85f, 0.45f, 1f);

        /// <summary>
        /// Per-cell UI handles. Only index 0 of MiniIcons and MiniCounts is ever drawn, and
        /// Fingerprint holds the hash of the last applied row, or int.MinValue when the cell still
        /// needs drawing.
        /// </summary>
        private struct CellUi
        {
            public GameObject Root;
            public Image[] MiniIcons;
            public TextMeshProUGUI[] MiniCounts;
            public TextMeshProUGUI Name;
            public float CellPx;
            public int Fingerprint;
        }

        private MagiaSzafaPiece _piece;
        private Canvas          _canvas;
        private CellUi[]        _cells;
        private float           _nextCheck;
        private bool            _built;
        /// <summary>
        /// int.MinValue marks "no sequence seen yet" and is written back whenever a full redraw is
        /// wanted.
        /// </summary>
        private int _lastSeq = int.MinValue;

        // SZ4 sidecar glow.
        private bool _glow;
        /// <summary>
        /// Every Renderer under this object, inactive ones included, paired by index with
        /// _glowBase.
        /// </summary>
        private Renderer[] _glowRenderers;
        /// <summary>
        /// Base _Color of each renderer's shared material, or white when it has none; the glow
        /// lerps from these.
        /// </summary>
        private Color[] _glowBase;
        /// <summary>
        /// Static, so the null-count warning is written at most once per process across all
        /// cabinets.
        /// </summary>
        private static bool _loggedNullCount;
        /// <summary>
        /// Tracks whether property blocks are currently set, so turning the glow off clears them
        /// only once.
        /// </summary>
        private bool _glowApplied;

        /// <summary>
        /// The piece may sit on this object or on a parent; with neither, LateUpdate keeps the
        /// canvas hidden.
        /// </summary>
        private void Awake() => _piece = GetComponent<MagiaSzafaPiece>() ?? GetComponentInParent<MagiaSzafaPiece>();

        private void LateUpdate()
        {
            // Runs before the throttle, so disabling the feature hides the canvas on the very next
            // frame.
            if (!MagiaSzafa.Enabled || _piece == null) { SetVisible(false); return; }
            // A dedicated server has no viewer, so the canvas stays hidden there; a failed check
            // is logged and drawing continues.
            try { if (ZNet.instance != null && ZNet.instance.IsDedicated()) { SetVisible(false); return; } }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.Dedicated", ex); }

            float now = Time.unscaledTime;
            // Throttle: everything below runs at most once per 0.15 s of unscaled time, so it
            // keeps running while the game is paused.
            if (now < _nextCheck) return;
            _nextCheck = now + 0.15f;

            Player player = Player.m_localPlayer;
            if (player == null) { SetVisible(false); return; }
            float dist = Vector3.Distance(player.transform.position, transform.position);
            // Distance is measured from the local player to this transform; outside the cull range
            // the canvas is hidden but kept for later.
            if (!MagiaSzafaRules.InPlaqueCull(dist)) { SetVisible(false); return; }

            try { MagiaSzafaModel.EnsureMats(); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.EnsureMats", ex); }

            // Building waits for the TMP font; until then TryBuild returns early and this check is
            // retried every 0.15 s.
            if (!_built) TryBuild();
            if (!_built) return;

            if (MagiaTmpFont.Ready && _cells != null)
            {
                bool createdCount = false;
                for (int i = 0; i < _cells.Length; i++)
                {
                    // Count labels that could not be made at build time are created here once the
                    // font is ready; EnsureMiniCount also resets the cell fingerprint, which
                    // forces the cell to be redrawn.
                    if (_cells[i].MiniCounts == null || _cells[i].MiniCounts[0] == null)
                    {
                        EnsureMiniCount(ref _cells[i], 0);
                        createdCount = true;
                    }
                }
                if (createdCount) _lastSeq = int.MinValue;
            }

            SetVisible(true);
            // Camera.main is looked up again on every check, because the main camera may change
            // after the build.
            if (_canvas != null) _canvas.worldCamera = Camera.main;

            int seq = ReadSeq();
            // A redraw happens when the rules say the sequence changed, on every check while this
            // piece's cell window is open, or while any cell is still unfingerprinted, for example
            // when its icon could not be found.
            if (MagiaSzafaRules.ShouldRefreshPlaques(_lastSeq, seq) ||
                MagiaSzafaCellBox.OpenPiece == _piece ||
                HasPendingIcons())
            {
                _lastSeq = seq;
                RefreshFromZdo();
            }

            TickGlow();
            // The Ingwaz glow follows the piece state on every check, whether or not the cells
            // were redrawn.
            try { MagiaSzafaModel.SetIngwazGlow(transform, _piece.HasIngwaz()); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.IngwazGlow", ex); }
        }

        private int ReadSeq()
        {
            try
            {
                // The ZNetView is looked up on each call. No view, an invalid view or an exception
                // all yield 0.
                ZNetView nv = GetComponent<ZNetView>() ?? GetComponentInParent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                return z != null ? z.GetInt("mr_sz_seq", 0) : 0;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.ReadSeq", ex); return 0; }
        }

        /// <summary>
        /// Called until it succeeds; each failed attempt leaves _built false so the next check
        /// tries again.
        /// </summary>
        private void TryBuild()
        {
            if (!MagiaTmpFont.Ready) return;

            try
            {
                GameObject go = new GameObject("SzafaPlaques", typeof(RectTransform));
                Transform modelRoot = transform.Find("SzafaModel");
                // Parenting to the SzafaModel child, when present, puts cell math in model-local
                // space rather than rotated world space.
                go.transform.SetParent(modelRoot != null ? modelRoot : transform, false);
                // Euler Y180 turns canvas +Z into model −Z, so the canvas is mirrored to face
                // outward while sitting at model z 0.42.
                go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                go.transform.localPosition = new Vector3(0f, 0f, 0.42f);
                go.transform.localScale = new Vector3(CanvasScale, CanvasScale, CanvasScale);

                Vector3 fwd = go.transform.localRotation * Vector3.forward;
                // The rotated forward is (0,0,−1), so fwd.z is −1; if the rule rejects this the
                // problem is logged and building still goes on.
                if (!MagiaSzafaRules.PlaqueCanvasFacesFront755(go.transform.localScale.x, fwd.z, 1f))
                    MagiaLog.Site("MagiaSzafaPlaques.face", new Exception("canvas readable side not on +Z front"));
                // Writes the computed forward z and cell 0's local position as a warning for
                // layout checks.
                MagiaLog.Once("szafa.face757", "Szafa757 SZ2: Y180 + Kamil targetZ outward fwd.z=" + fwd.z.ToString("0.##") +
                    " cell0=" + MagiaSzafaModel.CellLocal(0).ToString("F3"), BepInEx.Logging.LogLevel.Warning);

                _canvas = go.AddComponent<Canvas>();
                _canvas.renderMode = RenderMode.WorldSpace;
                _canvas.worldCamera = Camera.main;

                // With no piece the layout falls back to 4×4, that is 16 cells.
                int cols = _piece != null ? _piece.Cols : 4;
                int rows = _piece != null ? _piece.Rows : 4;
                float moduleW = MagiaSzafaModel.ModuleW(cols);
                float moduleH = MagiaSzafaModel.ModuleH(rows);
                ((RectTransform)go.transform).sizeDelta = new Vector2(moduleW / CanvasScale, moduleH / CanvasScale);

                CanvasScaler scaler = go.AddComponent<CanvasScaler>();
                scaler.dynamicPixelsPerUnit = 10f;

                // Cells are stored row-major by index; index i covers column i % cols and row i /
                // cols, which matches the inventory mapping in RefreshFromZdo.
                int n = cols * rows;
                _cells = new CellUi[n];
                for (int i = 0; i < n; i++) _cells[i] = BuildCell(go.transform, i, cols, rows);

                // Instrumented layout log for #0: icon RectTransform.position vs
                // cell center along the model front normal (slot-0 audit).
                try
                {
                    var sb = new StringBuilder();
                    sb.Append("Szafa757 SZ2 icons n=").Append(n);
                    Vector3 frontN = transform.TransformDirection(Vector3.forward);
                    // The reference point is at half the module height and z 0.21 in model space;
                    // dist is the signed offset of icon 0 along the model front normal, and
                    // positive is reported as outside=1.
                    Vector3 cellCenter = transform.TransformPoint(new Vector3(0, MagiaSzafaModel.ModuleH(rows) * 0.5f, 0.21f));
                    if (_cells.Length > 0 && _cells[0].MiniIcons != null && _cells[0].MiniIcons.Length > 0 && _cells[0].MiniIcons[0] != null)
                    {
                        RectTransform ir = _cells[0].MiniIcons[0].rectTransform;
                        Vector3 wp = ir.position;
                        float dist = Vector3.Dot(wp - cellCenter, frontN.normalized);
                        float camDot = 0f;
                        if (Camera.main != null)
                            camDot = Vector3.Dot((Camera.main.transform.position - wp).normalized, frontN.normalized);
                        sb.Append(" #0 distFace=").Append(dist.ToString("F3"))
                          .Append(" camDotOut=").Append(camDot.ToString("F3"))
                          .Append(" sc=").Append(ir.localScale.ToString("F1"))
                          .Append(" outside=").Append(dist > 0 ? "1" : "0");
                    }
                    // Positions are logged for at most the first 8 cells.
                    for (int i = 0; i < n && i < 8; i++)
                    {
                        CellUi c = _cells[i];
                        if (c.MiniIcons == null || c.MiniIcons.Length == 0 || c.MiniIcons[0] == null) continue;
                        RectTransform ir = c.MiniIcons[0].rectTransform;
                        sb.Append(" |#").Append(i).Append(" wp=").Append(ir.position.ToString("F2"));
                    }
                    MagiaLog.Once("szafa.sz2.icons", sb.ToString(), BepInEx.Logging.LogLevel.Warning);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.SZ2log", ex); }

                // Renderers are cached after the canvas exists and before _built is set, so
                // TickGlow starts only after a successful build.
                CacheGlowRenderers();

                _built = true;
                // Together with every cell starting at Fingerprint int.MinValue, this makes the
                // first check after building redraw all cells.
                _lastSeq = int.MinValue;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaSzafaPlaques.TryBuild", ex);
                _built = false;
            }
        }

        /// <summary>
        /// Makes the cell root, one hidden icon, one hidden bottom-right count label and a hidden
        /// name label, and returns them with an unset fingerprint.
        /// </summary>
        private CellUi BuildCell(Transform parent, int index, int cols, int rows)
        {
            Vector3 localPos = MagiaSzafaModel.CellLocal(index, cols, rows);
            MagiaSzafaModel.PlaqueLocal(index, cols, rows);

            // A fixed cell size in pixels; at CanvasScale 0.0022 it spans about 0.45 local units,
            // whatever the column count.
            float cellPx = 204.54546f;

            // Sink ONLY in pixel layout (icon+count) behind the cell front.
            float sink = MagiaSzafaFrontVisRules.IconModelZ792(0.42f);
            // The canvas sits at model z 0.42 and its +Z points to model −Z, so a sink depth below
            // 0.42 gives a positive pixel z that pushes the whole cell back into the cabinet.
            float sinkPx = (0.42f - sink) / CanvasScale;

            GameObject cell = new GameObject("Cell" + index, typeof(RectTransform));
            cell.transform.SetParent(parent, false);
            var cellRT = (RectTransform)cell.transform;
            cellRT.anchorMin = cellRT.anchorMax = new Vector2(0.5f, 0.5f);
            cellRT.pivot = new Vector2(0.5f, 0.5f);
            cellRT.sizeDelta = new Vector2(cellPx, cellPx);
            float plaqueX = MagiaSzafaRules.PlaqueUiLocalX(localPos.x);
            float cellX = plaqueX / CanvasScale;
            // Model-local coordinates are divided by CanvasScale to get canvas pixels; x first
            // goes through PlaqueUiLocalX because the canvas is rotated.
            float cellY = localPos.y / CanvasScale;
            cellRT.localPosition = new Vector3(cellX, cellY, sinkPx);

            var minIcons = new Image[1];
            var cMini = new TextMeshProUGUI[1];

            for (int s = 0; s < 1; s++)
            {
                GameObject icoGO = new GameObject("Icon" + s,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                icoGO.transform.SetParent(cell.transform, false);
                var r = (RectTransform)icoGO.transform;
                // 76% of the cell, about 155.5 px; ApplyCell sets the same size again when it
                // draws.
                float iconPx = cellPx * 0.76f;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.pivot = new Vector2(0.5f, 0.5f);
                r.sizeDelta = new Vector2(iconPx, iconPx);
                r.anchoredPosition = Vector2.zero;
                Image img = icoGO.GetComponent<Image>();
                img.raycastTarget = false;
                img.preserveAspect = true;
                // Stays hidden until ApplyCell assigns a sprite.
                img.enabled = false;
                r.localScale = Vector3.one;
                minIcons[s] = img;

                // At the default cell size this is an offset of (45, −45) px, a box of 112.5 × 45
                // px and font size 49.1 px, since 0.24 × cell size falls inside the 36–72 clamp.
                TextMeshProUGUI countTmp = MagiaTmpFont.CreateLabel(
                    cell.transform,
                    "Mc" + s,
                    new Vector2(cellPx * 0.22f, -cellPx * 0.22f),
                    new Vector2(cellPx * 0.55f, cellPx * 0.22f),
                    Mathf.Clamp(cellPx * 0.24f, 36f, 72f),
                    TextAlignmentOptions.BottomRight);
                if (countTmp != null)
                {
                    countTmp.fontStyle = FontStyles.Bold;
                    countTmp.color = new Color(1f, 0.98f, 0.9f, 1f);
                    MagiaTmpFont.Contrast(countTmp);
                    countTmp.enabled = false;
                    RectTransform cr = countTmp.rectTransform;
                    cr.anchorMin = cr.anchorMax = new Vector2(0.5f, 0.5f);
                    // Pivot (1,0) makes the anchored position the label's bottom-right corner, so
                    // the text grows up and to the left from that point.
                    cr.pivot = new Vector2(1f, 0f);
                    cr.localScale = Vector3.one;
                    cr.anchoredPosition = new Vector2(cellPx * 0.22f, -cellPx * 0.22f);
                }
                cMini[s] = countTmp;
            }

            // About −85.9 px, near the bottom edge of the cell.
            float nameY = -0.42f * cellPx;
            TextMeshProUGUI nameTmp = MagiaTmpFont.CreateLabel(cell.transform, "Name",
                new Vector2(0f, nameY), new Vector2(cellPx * 0.92f, cellPx * 0.22f), 18f,
                TextAlignmentOptions.Center);
            if (nameTmp != null)
            {
                nameTmp.color = new Color(1f, 0.97f, 0.88f, 1f);
                nameTmp.fontSize = 18f;
                StrongOutline(nameTmp, 0.45f);
                nameTmp.enableWordWrapping = false;
                nameTmp.overflowMode = TextOverflowModes.Ellipsis;
                nameTmp.enabled = false;
                nameTmp.text = "";
                RectTransform nr = nameTmp.rectTransform;
                // +2 px on the canvas z axis moves the name slightly further back into the model,
                // because canvas +Z is model −Z.
                nr.localPosition = new Vector3(nr.localPosition.x, nr.localPosition.y, 2f);
            }

            var ui = new CellUi
            {
                Root = cell,
                MiniIcons = minIcons,
                MiniCounts = cMini,
                Name = nameTmp,
                CellPx = cellPx,
                Fingerprint = int.MinValue
            };
            return ui;
        }

        /// <summary>
        /// Reads the piece's cell rows and passes each one to ApplyCell; extra UI cells beyond the
        /// shorter array keep their last state.
        /// </summary>
        private void RefreshFromZdo()
        {
            if (_piece == null || _cells == null) return;
            MagiaSzafaRules.Cell[] cells;
            try { cells = _piece.ReadCellsPublic(); }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.Refresh#read", ex); return; }
            if (cells == null) return;

            // While the cell window is open, mirror the live container inventory.
            if (MagiaSzafaCellBox.IsOpen && MagiaSzafaCellBox.OpenPiece == _piece)
            {
                // The live inventory takes priority over the stored rows while this piece's window
                // is open.
                Container box = _piece.GetComponent<Container>();
                Inventory inv = box != null ? box.GetInventory() : null;
                if (inv != null)
                {
                    for (int i = 0; i < _cells.Length && i < cells.Length; i++)
                    {
                        // Cell index i maps to inventory column i % Cols and row i / Cols; with 4
                        // columns, index 6 is (2,1).
                        int invX = i % _piece.Cols;
                        int invY = i / _piece.Cols;
                        ItemDrop.ItemData itd = inv.GetItemAt(invX, invY);
                        // Each row is rebuilt from scratch, so an empty inventory slot gives a row
                        // with empty slots and the cell is cleared.
                        MagiaSzafaRules.Cell row = default;
                        MagiaSzafaRules.EnsureSlots(ref row);
                        if (itd != null && itd.m_dropPrefab != null && itd.m_stack > 0)
                        {
                            // Only slot 0 is filled, carrying item quality, durability, variant,
                            // world level, crafter and custom data, so that BuildItemData can
                            // later produce the matching icon.
                            row.Slots[0] = new MagiaSzafaRules.Stack
                            {
                                Prefab = itd.m_dropPrefab.name,
                                Count = itd.m_stack,
                                Payload = MagiaSzafaItemDataRules.Encode(itd.m_quality, itd.m_durability,
                                    itd.m_variant, itd.m_worldLevel, itd.m_crafterID, itd.m_crafterName, itd.m_customData)
                            };
                        }
                        ApplyCell(ref _cells[i], row);
                    }
                    // Inventory changed; force ZDO-side refresh next tick.
                    _lastSeq = int.MinValue;
                    // Returns without touching the stored rows; during this window they are not
                    // shown.
                    return;
                }
            }

            for (int i = 0; i < _cells.Length && i < cells.Length; i++) ApplyCell(ref _cells[i], cells[i]);
        }

        /// <summary>
        /// True while any cell is unset or is waiting for an icon lookup to succeed, which keeps
        /// LateUpdate redrawing.
        /// </summary>
        private bool HasPendingIcons()
        {
            if (_cells == null) return false;
            for (int i = 0; i < _cells.Length; i++)
                if (_cells[i].Fingerprint == int.MinValue) return true;
            return false;
        }

        /// <summary>
        /// A base-31 polynomial hash over the custom name and each slot's prefab, count and
        /// payload; unchecked lets it wrap on overflow. A null name or string counts as "", and
        /// without slots only the name hash is used. It is only compared in memory against the last
        /// value for the same cell.
        /// </summary>
        private static int Fingerprint(MagiaSzafaRules.Cell cell)
        {
            unchecked
            {
                int h = (cell.CustomName ?? "").GetHashCode();
                if (cell.Slots == null) return h;
                for (int i = 0; i < cell.Slots.Length; i++)
                {
                    h = h * 31 + (cell.Slots[i].Prefab ?? "").GetHashCode();
                    h = h * 31 + cell.Slots[i].Count;
                    h = h * 31 + (cell.Slots[i].Payload ?? "").GetHashCode();
                }
                return h;
            }
        }

        private static void ApplyCell(ref CellUi ui, MagiaSzafaRules.Cell cell)
        {
            int fp = Fingerprint(cell);
            // An unchanged row costs only the hash, so the frequent redraws caused by an open
            // window or pending icons stay cheap.
            if (fp == ui.Fingerprint) return;
            ui.Fingerprint = fp;

            // Everything is hidden first, so every return below leaves the cell in a consistent
            // state.
            if (ui.Name != null) { ui.Name.text = ""; ui.Name.enabled = false; }

            if (ui.MiniIcons != null)
                for (int s = 0; s < ui.MiniIcons.Length; s++)
                {
                    if (ui.MiniIcons[s] != null) ui.MiniIcons[s].enabled = false;
                    if (ui.MiniCounts != null && ui.MiniCounts[s] != null) ui.MiniCounts[s].enabled = false;
                }
            // A row with no item types leaves the cell blank.
            if (cell.TypeCount == 0) return;
            int firstIdx = -1;
            int firstCountdown = 0;
            string firstPrefab = null;
            // Only the first slot with a non-empty prefab and a positive count is shown; later
            // slots do not affect the display.
            if (cell.Slots != null)
                for (int i = 0; i < cell.Slots.Length; i++)
                {
                    if (string.IsNullOrEmpty(cell.Slots[i].Prefab)) continue;
                    int c = cell.Slots[i].Count;
                    if (c <= 0) continue;
                    firstCountdown = c;
                    firstIdx = i;
                    firstPrefab = cell.Slots[i].Prefab;
                    break;
                }
            if (firstIdx < 0 || string.IsNullOrEmpty(firstPrefab) || firstCountdown <= 0) return;
            float iconPx = ui.CellPx * 0.76f;
            // An item built from the full slot data comes first; the plain prefab icon is used
            // only when that build returns null.
            ItemDrop.ItemData signatureItd = MagiaSzafaCellBox.BuildItemData(cell.Slots[firstIdx]);
            Sprite icon = signatureItd != null ? signatureItd.GetIcon() : IconOf(firstPrefab);
            // With no icon the fingerprint is reset so HasPendingIcons retries the lookup on later
            // checks, and meanwhile the localized name is shown at size 11.
            if (icon == null) ui.Fingerprint = int.MinValue;
            if (icon == null && ui.Name != null) { ui.Name.text = LocalName(firstPrefab); ui.Name.fontSize = 11f; ui.Name.enabled = true; }

            if (ui.MiniIcons != null && ui.MiniIcons.Length > 0 && ui.MiniIcons[0] != null)
            {
                var iconRt = ui.MiniIcons[0].rectTransform;
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.sizeDelta = new Vector2(iconPx, iconPx);
                iconRt.anchoredPosition = Vector2.zero;
                ui.MiniIcons[0].sprite = icon;
                ui.MiniIcons[0].enabled = icon != null;
                ui.MiniIcons[0].color = Color.white;
                ui.MiniIcons[0].raycastTarget = false;
                iconRt.localScale = Vector3.one;

            }

            // MiniCounts[0] is the bottom-right, white bold sub-rect of the cell.
            EnsureMiniCount(ref ui, 0);
            if (ui.MiniCounts != null && ui.MiniCounts.Length > 0 && ui.MiniCounts[0] != null)
            {
                TextMeshProUGUI cnt = ui.MiniCounts[0];
                cnt.text = MagiaSzafaRules.FormatCountShort(firstCountdown);
                // At the default cell size this is 204.55 × 0.24 × 0.85 ≈ 41.7, inside the 36–61.2
                // clamp.
                float countFont = Mathf.Clamp(ui.CellPx * 0.24f * 0.85f, 36f, 48f * 1.275f);
                cnt.fontSize = countFont;
                cnt.fontStyle = FontStyles.Bold;
                cnt.color = new Color(1f, 0.98f, 0.92f, 1f);
                cnt.enableVertexGradient = false;
                cnt.enabled = true;
                cnt.raycastTarget = false;
                MagiaTmpFont.Contrast(cnt);
                var rt = cnt.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(1f, 0f);
                rt.localScale = Vector3.one;
                MagiaSzafaFrontVisRules.CountLayout792(ui.CellPx, out float x, out float y, out float maxW, out float maxH);
                rt.anchoredPosition = new Vector2(x, y);
                // The box height is at least 1.15 × the font size, so with a 41.7 font it is at
                // least about 48 px and the text is not clipped.
                rt.sizeDelta = new Vector2(maxW, Mathf.Max(maxH, countFont * 1.15f));
                cnt.alignment = TextAlignmentOptions.BottomRight;
                cnt.overflowMode = TextOverflowModes.Overflow;
                return;
            }
            // Reached only when no count label exists even after EnsureMiniCount tried to make
            // one.
            if (!_loggedNullCount)
            {
                _loggedNullCount = true;
                MagiaRunicznaPlugin.Log?.LogWarning("SzafaPlaques (0.40.744): MiniCounts[0] null po Ensure (TMP Ready=" + MagiaTmpFont.Ready + ").");
            }
        }

        /// <summary>
        /// Makes the count label for one slot only if the cell root exists, the slot index fits, no
        /// label is there yet and the font is ready; otherwise it does nothing.
        /// </summary>
        private static void EnsureMiniCount(ref CellUi ui, int slot)
        {
            if (ui.Root == null) return;
            if (ui.MiniCounts == null)
                ui.MiniCounts = new TextMeshProUGUI[9];
            if (slot < 0 || slot >= ui.MiniCounts.Length) return;
            if (ui.MiniCounts[slot] != null) return;
            if (!MagiaTmpFont.Ready) return;
            // A CellPx of 1 or less falls back to the default cell size.
            var cellPx = ui.CellPx > 1f ? ui.CellPx : 204.54546f;
            TextMeshProUGUI tmp = MagiaTmpFont.CreateLabel(ui.Root.transform, "Mc" + slot,
                new Vector2(cellPx * 0.22f, -cellPx * 0.22f),
                new Vector2(cellPx * 0.55f, cellPx * 0.22f),
                Mathf.Clamp(cellPx * 0.24f, 36f, 72f),
                TextAlignmentOptions.BottomRight);
            if (tmp == null) return;
            tmp.fontStyle = FontStyles.Bold;
            tmp.color = new Color(1f, 0.98f, 0.9f, 1f);
            tmp.rectTransform.localScale = Vector3.one;
            MagiaTmpFont.Contrast(tmp);
            tmp.enabled = false;
            var rt = tmp.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(1f, 0f);
            ui.MiniCounts[slot] = tmp;
            // Marks the cell for redraw so the new label receives its text.
            ui.Fingerprint = int.MinValue;
        }

        /// <summary>Force a strong black outline on a TMP label even when the default
        /// SDF material ships without OUTLINE_ON.</summary>
        private static void StrongOutline(TextMeshProUGUI t, float width)
        {
            if (t == null) return;
            try
            {
                MagiaTmpFont.Contrast(t);
                Material src = t.fontSharedMaterial;
                // The shared material is copied, so the outline change affects only this label and
                // not others using the same font material. Shaders without an outline width
                // property are left as they are.
                if (src != null && src.HasProperty(ShaderUtilities.ID_OutlineWidth))
                {
                    Material m = new Material(src) { name = src.name + " SzStrong" };
                    m.EnableKeyword("OUTLINE_ON");
                    m.SetFloat(ShaderUtilities.ID_OutlineWidth, width);
                    m.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, 1f));
                    // An underlay is added only when the shader supports it.
                    if (m.HasProperty(ShaderUtilities.ID_UnderlayColor))
                    {
                        m.EnableKeyword(ShaderUtilities.Keyword_Underlay);
                        m.SetColor(ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.85f));
                    }
                    t.fontSharedMaterial = m;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.StrongOutline", ex); }
        }

        /// <summary>
        /// Looks the prefab name up in ObjectDB and returns its ItemDrop's icon, or null when the
        /// name is empty, ObjectDB is missing, the prefab has no ItemDrop or the lookup throws.
        /// </summary>
        private static Sprite IconOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            try { GameObject prefabGO = ObjectDB.instance.GetItemPrefab(prefab); ItemDrop itd = prefabGO != null ? prefabGO.GetComponent<ItemDrop>() : null; return itd != null ? itd.m_itemData.GetIcon() : null; }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.IconOf", ex); return null; }
        }

        /// <summary>
        /// Returns the localized item name when both ObjectDB and Localization are available,
        /// otherwise the prefab string itself, or "" for null.
        /// </summary>
        private static string LocalName(string prefab)
        {
            try
            {
                GameObject prefabGO = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop itd = prefabGO != null ? prefabGO.GetComponent<ItemDrop>() : null;
                if (itd != null && Localization.instance != null) return Localization.instance.Localize(itd.m_itemData.m_shared.m_name);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.LocalName", ex); }
            return prefab ?? "";
        }
        private void SetVisible(bool on)
        {
            // Toggles the canvas only when the state differs, and does nothing before the canvas
            // is built.
            if (_canvas != null && _canvas.gameObject.activeSelf != on) _canvas.gameObject.SetActive(on);
        }

        // ------------------------------------------------------------------
        // SZ4 sidecar glow
        // ------------------------------------------------------------------
        private void CacheGlowRenderers()
        {
            try
            {
                // Includes inactive children, so renderers enabled later are tinted too.
                _glowRenderers = GetComponentsInChildren<Renderer>(true);
                if (_glowRenderers == null) return;
                _glowBase = new Color[_glowRenderers.Length];
                for (int i = 0; i < _glowRenderers.Length; i++)
                {
                    Renderer r = _glowRenderers[i];
                    if (r == null || r.sharedMaterial == null) { _glowBase[i] = Color.white; continue; }
                    _glowBase[i] = r.sharedMaterial.HasProperty("_Color") ? r.sharedMaterial.color : Color.white;
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.CacheGlow", ex); }
        }

        /// <summary>
        /// Only stores the flag; the tint is applied or cleared by TickGlow on the next throttled
        /// check.
        /// </summary>
        internal void SetCollectorGlow(bool on) => _glow = on;

        private void TickGlow()
        {
            if (_glowRenderers == null || _glowBase == null) return;
            if (!_glow)
            {
                if (_glowApplied)
                {
                    for (int i = 0; i < _glowRenderers.Length; i++)
                    {
                        Renderer r = _glowRenderers[i];
                        if (r == null) continue;
                        // Clearing the property block brings back each renderer's own material
                        // color; a failure stops the loop.
                        try { r.SetPropertyBlock(null); }
                        catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.TickGlow#off", ex); break; }
                    }
                    _glowApplied = false;
                }
                return;
            }
            _glowApplied = true;
            // Alpha pulses between 0.04 and 0.16 with a period of about 3.14 s of scaled time,
            // sampled every 0.15 s by the throttle.
            float a = 0.1f + 0.06f * Mathf.Sin(Time.time * 2f);
            for (int i = 0; i < _glowRenderers.Length; i++)
            {
                Renderer r = _glowRenderers[i];
                if (r == null) continue;
                try
                {
                    var pb = new MaterialPropertyBlock();
                    // Existing block values are read first, so only _Color is overridden; shared
                    // materials are never changed.
                    r.GetPropertyBlock(pb);
                    pb.SetColor("_Color", Color.Lerp(_glowBase[i], GlowTint, a));
                    r.SetPropertyBlock(pb);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaSzafaPlaques.TickGlow", ex); break; }
            }
        }

        /// <summary>
        /// Resets to the same sentinel used after building, so the next check compares against "no
        /// sequence seen".
        /// </summary>
        internal void Invalidate() => _lastSeq = int.MinValue;
    }
}

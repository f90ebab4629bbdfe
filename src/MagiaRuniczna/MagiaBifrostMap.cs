/*
 * Tracks Bifrost map previews and bridge ends in a shared session and draws them over the minimap.
 * MagiaBifrostMapRules holds the pure state: an Overlay of square blobs, a Session that opens and
 * ends bridges and bumps Rev on each change, and Collect, which turns the blobs that pass the
 * visibility rules into marks. MagiaBifrostMapGraphic compares Rev, the map's uvRect and the
 * choosing state each frame, marks its mesh dirty on a change, and in OnPopulateMesh converts
 * world positions to UI points and draws the range overlay, marks, spots and start point.
 * MagiaBifrostMapLive reveals the minimap around an arrival point through the game's Explore
 * method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna;

/// <summary>Interakcja i hook mapy klasy Bifrost.</summary>
internal static class MagiaBifrostMapLive
{
    /// <summary>
    /// Reflection handle for Minimap.Explore(Vector3, float), looked up on first use and kept for
    /// later calls.
    /// </summary>
    private static MethodInfo s_explore;

    /// <summary>
    /// Reveals the minimap around at using the map's own explore radius; a missing map or a radius
    /// of 0 or less ends the call, and any exception is logged instead of thrown.
    /// </summary>
    internal static void RevealFeet(Vector3 at)
    {
        try
        {
            Minimap map = Minimap.instance;
            if (map == null) return;
            float baseRadius = map.m_exploreRadius;
            if (baseRadius <= 0f) return;
            float required = 100f;
            // The required scouting radius falls back to 100 when reading the boot settings
            // throws; it is only passed to the check below.
            try { required = MagiaBifrostBoot.ScoutRadiusMeters(); }
            catch (Exception ex) { MagiaLog.Site("Bifrost.Mapa.WizytaPromien", ex); }
            if (!MagiaBifrostAudit905Rules.ArrivalRevealIsVanillaWalk(
                    baseRadius, map.m_exploreRadius, required))
                baseRadius = map.m_exploreRadius;
            if (s_explore == null)
                s_explore = HarmonyLib.AccessTools.Method(typeof(Minimap), "Explore",
                    new[] { typeof(Vector3), typeof(float) });
            // If the lookup found nothing, the field stays null, so the lookup is tried again on
            // the next call; the warning goes through MagiaLog.Once under a fixed key.
            if (s_explore == null)
            {
                MagiaLog.Once("bifrost.mapa.explore",
                    "Bifrost: brak metody odkrycia mapy. Wejście nie zapisuje podglądu.",
                    BepInEx.Logging.LogLevel.Warning);
                return;
            }
            s_explore.Invoke(map, new object[] { at, baseRadius });
        }
        catch (Exception ex) { MagiaLog.Site("Bifrost.Mapa.Wizyta", ex); }
    }
}

/// <summary>Czysta reguła mapy: podgląd prowadzi z kręgu do otwartego przejścia.</summary>
internal static class MagiaBifrostMapRules
{
    internal const int PreviewSpanMeters = -1;

    /// <summary>Obiekt sesji ma stałą tożsamość, więc po wylogowaniu czyszczona jest jego zawartość.</summary>
    internal static readonly Session Shared = new Session();

    /// <summary>Pole w świecie pod polem mapy: wszystko, co wyraźnie buduje przejście.</summary>
    internal sealed class Blob
    {
        /// <summary>
        /// Id names the blob, Link is the bridge it belongs to (0 means an unlinked preview), and
        /// ExpiresAt is compared with the now passed to Visible, but only for unlinked blobs.
        /// </summary>
        internal long Id, ExpiresAt, Link;
        /// <summary>
        /// X, Y is the lower corner and Span the side of a square; a point is inside when X &lt;= x
        /// &lt; X + Span and Y &lt;= y &lt; Y + Span.
        /// </summary>
        internal int X, Y, Span;
    }

    /// <summary>Jedna mapa podglądu. Mogą na niej istnieć rekordy bez mostu spod tamtej sesji.</summary>
    internal sealed class Overlay
    {
        /// <summary>
        /// Appends without checking for an existing id; Visible later consults only the first blob
        /// with a given id.
        /// </summary>
        internal void Add(long id, long expiresAt, long link, int x, int y, int span)
        {
            Blob b = new Blob();
            b.Id = id; b.ExpiresAt = expiresAt; b.Link = link;
            b.X = x; b.Y = y; b.Span = span;
            _blobs.Add(b);
        }

        /// <summary>
        /// Relinks every blob with this id; a linked blob then ignores its expiry and follows only
        /// whether the bridge is open.
        /// </summary>
        internal void Link(long id, long bridgeId)
        {
            for (int i = 0; i < _blobs.Count; i++)
                if (_blobs[i].Id == id) _blobs[i].Link = bridgeId;
        }

        /// <summary>Link != 0 tworzy tylko most. Inne pole wyświetla przewidywany przeskok bez modelu.</summary>
        internal bool Visible(long id, int x, int y, long now, HashSet<long> openIds)
        {
            // The first blob with a matching id decides. From SelfTest: blob 1 at (0,0) with span
            // 2 and expiry 30 is shown at (0,0) at now 10 with open {1}; after Link(1,4) it is
            // shown at now 99 while 4 is open and hidden once the set is empty. Point (2,0) fails
            // the bounds test.
            for (int i = 0; i < _blobs.Count; i++)
            {
                Blob b = _blobs[i];
                if (b.Id != id) continue;
                if (x < b.X || y < b.Y || x >= b.X + b.Span || y >= b.Y + b.Span)
                    return false;
                if (b.Link != 0)
                    return openIds != null && openIds.Contains(b.Link);
                return now < b.ExpiresAt && openIds != null && openIds.Contains(b.Id);
            }

            // An id with no blob is never shown.
            return false;
        }

        internal void Copy(List<Blob> into)
        { into.Clear(); for (int i = 0; i < _blobs.Count; i++) into.Add(_blobs[i]); }
        internal void Clear() { _blobs.Clear(); }

        internal void DropLink(long bridge)
        {
            // Walks backwards so RemoveAt does not skip the element after a removed one; every
            // blob linked to the bridge goes, including both ends.
            for (int i = _blobs.Count - 1; i >= 0; i--)
                if (_blobs[i].Link == bridge) _blobs.RemoveAt(i);
        }

        /// <summary>Zwraca liczbę świeżo odkrytych komórek.</summary>
        internal int VisitRadius(long id, int x, int y, int[] cells, bool[] explored)
        {
            // Ignores id, x and y: it only marks the listed cell indices as explored, skipping
            // indices outside the array, and counts cells that were false before. Cells {0} on a
            // fresh array return 1; repeating the call returns 0.
            int changed = 0;
            if (cells == null || explored == null) return 0;
            for (int i = 0; i < cells.Length; i++)
            {
                int cell = cells[i];
                if (cell < 0 || cell >= explored.Length) continue;
                if (!explored[cell]) changed++;
                explored[cell] = true;
            }

            return changed;
        }

        private readonly List<Blob> _blobs = new List<Blob>();
    }

    /// <summary>Rekord, okres i wspólny link dwóch końców mostu.</summary>
    internal sealed class Session
    {
        /// <summary>
        /// Incremented by OpenBridge, End and Wipe; the map graphic compares it with its cached
        /// copy to know when to rebuild.
        /// </summary>
        internal int Rev;

        /// <summary>
        /// XOR with long.MinValue flips only the sign bit, so the two ends get different ids and
        /// OtherEnd(OtherEnd(b)) == b; for example 5 maps to long.MinValue + 5.
        /// </summary>
        internal static long OtherEnd(long bridge) { return bridge ^ long.MinValue; }

        internal void OpenBridge(long bridge, long until, int ax, int ay, int bx, int by)
        {
            // Ending first removes earlier records of this bridge, so reopening replaces both ends
            // instead of adding duplicates; Rev therefore rises by 2 here.
            End(bridge);
            // Both ends are 1x1 blobs linked to bridge, so their visibility depends only on bridge
            // being in Open, not on until.
            Map.Add(bridge, until, bridge, ax, ay, 1);
            Map.Add(OtherEnd(bridge), until, bridge, bx, by, 1);
            Open.Add(bridge);
            Rev++;
        }

        internal bool Shown(long blob, int x, int y, long now)
        {
            return Map.Visible(blob, x, y, now, Open);
        }

        internal void Wipe()
        {
            // Clears contents instead of replacing objects, so anyone holding Shared, Map or Open
            // keeps a valid reference.
            Open.Clear(); Map.Clear(); Rev++;
        }

        /// <summary>Koniec bifrostu zostawia inne podglądy; zdejmuje tylko rekordy tego mostu.</summary>
        internal void End(long bridge)
        {
            // Blobs of other bridges and unlinked previews stay untouched.
            Open.Remove(bridge);
            Map.DropLink(bridge);
            Rev++;
        }

        internal void LeaveCircle() { }

        internal readonly Overlay Map = new Overlay();
        internal readonly HashSet<long> Open = new HashSet<long>();
    }

    /// <summary>Dane pinezki bez typów UnityEngine.</summary>
    internal struct Mark
    {
        /// <summary>
        /// World X and Z of the mark's centre, and the id of the blob it came from.
        /// </summary>
        internal float X, Z;
        internal long Blob;
    }

    /// <summary>Wszystkie pola połączone z przejściem lub aktywnym podglądem przewidywania.</summary>
    internal static int Collect(Session life, long now, List<Mark> into)
    {
        // A null target list returns 0 at once; a null session still leaves the list cleared.
        if (into == null) return 0;
        into.Clear();
        if (life == null) return 0;
        // The loop reads a snapshot list instead of the overlay's own list.
        List<Blob> snap = new List<Blob>();
        life.Map.Copy(snap);
        for (int i = 0; i < snap.Count; i++)
        {
            Blob b = snap[i];
            // Each blob is tested at its own corner, which lies inside its square when Span is at
            // least 1, so the test comes down to the link, expiry and open-set rules.
            if (!life.Shown(b.Id, b.X, b.Y, now)) continue;
            Mark m = new Mark();
            // Adds 0.5 to centre the mark on the cell: a blob at (10, 20) gives a mark at (10.5,
            // 20.5).
            m.X = b.X + 0.5f; m.Z = b.Y + 0.5f; m.Blob = b.Id;
            into.Add(m);
        }

        return into.Count;
    }

    internal static bool SelfTest(out string detail)
    {
        // Runs the scenario on a fresh Overlay instead of Shared, so no live state changes;
        // explored[1] staying false shows only listed cells are marked.
        Overlay map = new Overlay();
        // Rekord spod poprzedniej sesji nie może pozostać wyróżniony bez aktywnego mostu.
        map.Add(1, 30, 0, 0, 0, 2);
        HashSet<long> blobs = new HashSet<long>();
        blobs.Add(1);
        bool preview = map.Visible(1, 0, 0, 10, blobs);
        map.Link(1, 4);
        blobs.Clear(); blobs.Add(4);
        bool bridge = map.Visible(1, 0, 0, 99, blobs);
        blobs.Clear();
        bool gone = !map.Visible(1, 0, 0, 99, blobs);
        bool[] explored = new bool[4];
        int first = map.VisitRadius(1, 0, 0, new[] { 0 }, explored);
        bool stable = preview && bridge && gone && first == 1 &&
                      explored[0] && !explored[1];
        detail = stable
            ? "ok: podgląd gaśnie albo trwa z mostem, wizyta nie maluje całej plamy"
            : "nakładka mapy nie zgadza się";
        return stable;
    }
}

/// <summary>Nakładka pod standardową mapę: bez własnej kolizji wejścia.</summary>
internal sealed class MagiaBifrostMapGraphic : MaskableGraphic
{
    /// <summary>
    /// Selects the large or small minimap image and turns on the drawings used only on the large
    /// map.
    /// </summary>
    internal bool Large;

    protected override void Awake()
    {
        base.Awake();
        // The overlay takes no raycasts, so clicks reach the map below it.
        raycastTarget = false;
    }

    private void OnGUI()
    {
        // Nothing is drawn through OnGUI while the console is open.
        if (MagiaHudGate.ConsoleOpen) return;
        if (Large) MagiaBifrostMapView.DrawHoldGui();
        if (Large) MagiaBifrostMapView.DrawRangeCaption();
    }

    private UnityEngine.UI.RawImage Image()
    {
        Minimap map = Minimap.instance;
        if (map == null) return null;
        return Large ? map.m_mapImageLarge : map.m_mapImageSmall;
    }

    private void LateUpdate()
    {
        try
        {
            UnityEngine.UI.RawImage img = Image();
            if (img == null) return;
            bool choosing = MagiaBifrostMapView.Choosing;
            // The mesh is rebuilt only when uvRect, the session Rev or the choosing state changes;
            // _rev starts at -1, so the first frame still rebuilds against Rev 0.
            if (img.uvRect != _uv || _rev != MagiaBifrostMapRules.Shared.Rev ||
                _choosing != choosing)
            {
                _uv = img.uvRect;
                _rev = MagiaBifrostMapRules.Shared.Rev;
                _choosing = choosing;
                SetVerticesDirty();
            }
        }
        catch (Exception ex) { MagiaLog.Site("Bifrost.Mapa.Odswiez", ex); }
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        // Draw order is range overlay, session marks, choosing spots, then the start disc, so
        // later shapes are added after earlier ones in the same mesh.
        vh.Clear();
        try
        {
            Minimap map = Minimap.instance;
            RawImage img = Image();
            if (map == null || img == null) return;
            float tex = map.m_textureSize, pix = map.m_pixelSize;
            Rect uv = img.uvRect;
            Rect rect = rectTransform.rect;
            // Sizes of 0 or less would divide by zero in the conversions, so nothing more is
            // drawn.
            if (tex <= 0f || pix <= 0f || uv.width <= 0f || uv.height <= 0f) return;
            if (Large && MagiaBifrostRangeOverlayRules.OverlayOn(MagiaBifrostMapView.Choosing, true))
                DrawRange(vh, tex, pix, uv, rect);
            // Without ZNet, now is 0, so an unlinked blob still shows while its ExpiresAt is above
            // 0 and its id is open.
            long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
            MagiaBifrostMapRules.Collect(MagiaBifrostMapRules.Shared, now, Marks);
            for (int i = 0; i < Marks.Count; i++)
                Place(vh, Marks[i].X, Marks[i].Z, tex, pix, uv, rect, i);
            if (MagiaBifrostMapView.Choosing)
                for (int i = 0; i < MagiaBifrostMapView.Spots.Count; i++)
                    Place(vh, MagiaBifrostMapView.Spots[i].X, MagiaBifrostMapView.Spots[i].Z,
                        tex, pix, uv, rect, i + 3);
            if (Large && MagiaBifrostMapView.Choosing &&
                MagiaBifrostMapView.StartKnown205(out float sx, out float sz))
            {
                Vector2 at = WorldToUi(sx, sz, tex, pix, uv, rect);
                Disc(vh, at, 11, new Color(1f, 0.86f, 0.3f, 0.95f));
            }
        }
        catch (Exception ex) { MagiaLog.Site("Bifrost.Mapa.Rys", ex); }
    }

    private static void Place(VertexHelper vh, float worldX, float worldZ,
        float tex, float pix, Rect uv, Rect rect, int hue)
    {
        // World metres become texture pixels centred at tex/2, are normalised, then mapped from
        // the visible uvRect into the rect. With tex 2048, pix 12 and worldX 0, normX is 0.5; with
        // uv.xMin 0.25 and uv.width 0.5, the point lands mid-rect.
        float normX = (worldX / pix + tex / 2f) / tex;
        float normZ = (worldZ / pix + tex / 2f) / tex;
        Vector2 at = new Vector2(rect.xMin + (normX - uv.xMin) / uv.width * rect.width,
            rect.yMin + (normZ - uv.yMin) / uv.height * rect.height);
        // The index times 0.17 is the hue input, so each index gets its own colour.
        MagiaBifrostGlowRules.Hue(hue * 0.17f, out float r, out float green, out float b);
        Disc(vh, at, 14, new Color(r, green, b, 0.55f));
    }

    private static void Disc(VertexHelper vh, Vector2 at, float radius, Color color)
    {
        // Triangle fan with an opaque centre and 10 rim vertices at alpha 0, so colour fades
        // towards the edge; indices start at the current vertex count so the fan adds to the
        // existing mesh.
        int start = vh.currentVertCount;
        Color clear = color; clear.a = 0f;
        vh.AddVert(at, color, Vector2.zero);
        for (int i = 0; i < 10; i++)
        {
            float angle = i / 10f * Mathf.PI * 2f;
            vh.AddVert(at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius,
                clear, Vector2.zero);
        }

        // (i + 1) % 10 closes the fan from the last rim vertex back to the first.
        for (int i = 0; i < 10; i++) vh.AddTriangle(start, start + 1 + i, start + 1 + (i + 1) % 10);
    }

    private static Vector2 WorldToUi(float worldX, float worldZ,
        float tex, float pix, Rect uv, Rect rect)
    {
        float normX = (worldX / pix + tex / 2f) / tex;
        float normZ = (worldZ / pix + tex / 2f) / tex;
        return new Vector2(rect.xMin + (normX - uv.xMin) / uv.width * rect.width,
            rect.yMin + (normZ - uv.yMin) / uv.height * rect.height);
    }

    /// <summary>v2.0.208: promień = metry bifrostu × skala mapy.</summary>
    private void DrawRange(VertexHelper vh, float tex, float pix, Rect uv, Rect rect)
    {
        int meters = MagiaBifrostBoot.Read().RangeMeters;
        // A negative range draws no range overlay.
        if (meters < 0) return;
        float sx = MagiaBifrostMapView.SourceX, sz = MagiaBifrostMapView.SourceZ;
        Vector2 center = WorldToUi(sx, sz, tex, pix, uv, rect);
        // Radii are computed per axis because uv and rect proportions can differ, so the range
        // becomes an ellipse on screen; under half a pixel it is skipped.
        float rx = MagiaBifrostRangeOverlayRules.RadiusInMap(meters, pix, tex, uv.width, rect.width);
        float ry = MagiaBifrostRangeOverlayRules.RadiusInMap(meters, pix, tex, uv.height, rect.height);
        if (rx <= 0.5f || ry <= 0.5f) return;
        float outer = 0f;
        // The outer radius reaches the farthest rect corner plus 8, so the dark ring from the
        // range edge outwards covers all of the map outside the range.
        outer = Mathf.Max(outer, (center - new Vector2(rect.xMin, rect.yMin)).magnitude);
        outer = Mathf.Max(outer, (center - new Vector2(rect.xMax, rect.yMin)).magnitude);
        outer = Mathf.Max(outer, (center - new Vector2(rect.xMin, rect.yMax)).magnitude);
        outer = Mathf.Max(outer, (center - new Vector2(rect.xMax, rect.yMax)).magnitude);
        outer += 8f;
        // Layers go dark outside, faint fill inside, gold outline, then a centre dot.
        Annulus(vh, center, rx, ry, outer, outer, new Color(0.02f, 0.01f, 0.05f, 0.48f), 64);
        SoftDisc(vh, center, rx, ry, new Color(0.55f, 0.28f, 0.85f, 0.10f), 48);
        // The outline runs from half inside to half outside the range ellipse.
        float half = MagiaBifrostRangeOverlayRules.OutlineHalfWidth(rx, ry);
        Annulus(vh, center, rx - half, ry - half, rx + half, ry + half,
            new Color(1f, 0.78f, 0.18f, 0.92f), 64);
        Disc(vh, center, 7f, new Color(1f, 0.75f, 0.2f, 0.8f));
    }

    private static void SoftDisc(VertexHelper vh, Vector2 at, float rx, float ry, Color color, int steps)
    {
        int center = vh.currentVertCount;
        Color clear = color; clear.a = 0f;
        vh.AddVert(at, color, Vector2.zero);
        for (int i = 0; i < steps; i++)
        {
            float angle = i / (float)steps * Mathf.PI * 2f;
            vh.AddVert(at + new Vector2(Mathf.Cos(angle) * rx, Mathf.Sin(angle) * ry),
                clear, Vector2.zero);
        }

        for (int i = 0; i < steps; i++)
            vh.AddTriangle(center, center + 1 + i, center + 1 + (i + 1) % steps);
    }

    /// <summary>Pierścień eliptyczny między dwiema parami promieni.</summary>
    private static void Annulus(VertexHelper vh, Vector2 at, float inX, float inY, float outX, float outY, Color color, int steps)
    {
        // Inner radii are clamped at 0, so an outline wider than the range still forms a filled
        // ring.
        inX = Mathf.Max(0f, inX);
        inY = Mathf.Max(0f, inY);
        int start = vh.currentVertCount;
        // Vertices alternate inner then outer for each step; each step forms a quad of two
        // triangles with the next one, wrapping at steps.
        for (int i = 0; i < steps; i++)
        {
            float angle = i / (float)steps * Mathf.PI * 2f;
            float ca = Mathf.Cos(angle), sa = Mathf.Sin(angle);
            vh.AddVert(at + new Vector2(ca * inX, sa * inY), color, Vector2.zero);
            vh.AddVert(at + new Vector2(ca * outX, sa * outY), color, Vector2.zero);
        }

        for (int i = 0; i < steps; i++)
        {
            int a = start + i * 2, b = start + i * 2 + 1;
            int ni = (i + 1) % steps, na = start + ni * 2, nb = start + ni * 2 + 1;
            vh.AddTriangle(a, b, nb);
            vh.AddTriangle(a, nb, na);
        }
    }

    /// <summary>
    /// Values last seen in LateUpdate; comparing with them avoids rebuilding the mesh every frame.
    /// </summary>
    private int _rev = -1;
    private Rect _uv;
    private bool _choosing;
    /// <summary>
    /// Static and shared by every instance; it is filled and read only inside OnPopulateMesh.
    /// </summary>
    private static readonly List<MagiaBifrostMapRules.Mark> Marks =
        new List<MagiaBifrostMapRules.Mark>();
}

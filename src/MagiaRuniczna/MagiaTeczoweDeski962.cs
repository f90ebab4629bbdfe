/*
 * Rebuilds the meshes of wooden build pieces as plank geometry, or gives them planar UVs in
 * metres, depending on the prefab name. Apply classifies the name. Floor tiles go through a
 * two-pass rebuild whose main plate is fitted to the box of the piece's snap points. Walls and
 * other floors become plank slabs sized from their bounds. Roofs, beams and the rest keep their
 * shape and only get new UVs. Every plank mesh comes from BuildPlanks, which lays out boxes along
 * caller-given axes and lets FixWinding983 reverse triangles when those axes require it, counting
 * each reversal in the shared Flipped983.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaTeczoweDeski962
{
    /// <summary>
    /// Nominal plank width in mesh units; together with Gap it gives the 0.208 pitch that
    /// MakePlanks uses to count planks.
    /// </summary>
    internal const float PlankW = 0.20f;

    /// <summary>
    /// Width of the dark strip left between neighbouring planks in MakePlanks.
    /// </summary>
    internal const float Gap = 0.008f;

    /// <summary>
    /// Fallback thickness: used when floor bounds are thinner than 0.02, passed as the default to
    /// PlankThick, and used as the fixed thickness of roof planks.
    /// </summary>
    internal const float Thick = 0.045f;

    /// <summary>Licznik odwróceń kolejności wierzchołków trójkątów.</summary>
    internal static int Flipped983;

    /// <summary>
    /// Entry point: go is the built piece, vanilla its prefab name. Null or empty input does
    /// nothing. Any exception is logged under a site name containing vanilla and swallowed, so
    /// filters changed before the throw keep their new meshes.
    /// </summary>
    internal static void Apply(GameObject go, string vanilla)
    {
        if (go == null || string.IsNullOrEmpty(vanilla)) return;
        try
        {
            Kind kind = KindOf(vanilla);
            int applied = 0;
            MagiaTeczoweDeski4170Rules.SnapBox pieceSnap;
            pieceSnap = default;
            // The snap box is only searched for floor tiles; because && short-circuits,
            // TryPieceSnapXz is not called otherwise and pieceSnap stays default.
            bool tileSnap =
                kind == Kind.Floor &&
                MagiaTeczoweDeski4169Rules.IsFloorTile(vanilla) &&
                TryPieceSnapXz(go, out pieceSnap);
            if (kind == Kind.Floor &&
                MagiaTeczoweDeski4169Rules.IsFloorTile(vanilla))
            {
                // Floor tiles are handled as a whole piece, so the main plate can be chosen before
                // LOD or other parts are built.
                applied += ApplyFloorTiles(
                    go, vanilla, tileSnap, pieceSnap);
            }
            else
            {
                MeshFilter[] filters =
                    go.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < filters.Length; i++)
                {
                    MeshFilter mf = filters[i];
                    // Destruction parts and empty filters are left untouched.
                    if (mf == null || SkipFilter(mf)) continue;
                    // Walls and non-tile floors are rebuilt as plank slabs; roofs, beams and all
                    // other kinds keep their geometry and only receive metre UVs from TryMetreUv.
                    if (kind == Kind.Wall || kind == Kind.Floor)
                    {
                        if (ApplyFlat(
                            mf, kind, vanilla, tileSnap, pieceSnap, go))
                            applied++;
                    }
                    else if (kind == Kind.Roof)
                    {
                        if (TryMetreUv(mf)) applied++;
                    }
                    else if (kind == Kind.Beam)
                    {
                        if (TryMetreUv(mf)) applied++;
                    }
                    else if (TryMetreUv(mf)) applied++;
                }
            }

            // applied counts filters whose mesh was replaced; nothing is logged while it stays
            // zero.
            if (applied > 0)
                MagiaRunicznaPlugin.Log?.LogInfo(
                    "Jotunowe drewno: deski 962 " +
                    vanilla + " x" +
                    applied.ToString() +
                    " (0,20/0,008, UV w metrach jak wzór v2; " +
                    "trójkąty odwrócone 983: " +
                    Flipped983.ToString() + ")");
        }
        catch (Exception ex)
        {
            MagiaLog.Site("Teczowe962.Deski " + vanilla, ex);
        }
    }

    /// <summary>
    /// The order of checks matters: prefixes are tested before substrings, so wood_wall_log falls
    /// through to the beam test via "log", and a name containing both "roof" and "beam" counts as
    /// Roof. Prefix tests are case-sensitive; substring tests are not.
    /// </summary>
    private static Kind KindOf(string vanilla)
    {
        if (vanilla == "woodwall" ||
            (vanilla.StartsWith("wood_wall", StringComparison.Ordinal) &&
             !vanilla.StartsWith("wood_wall_log", StringComparison.Ordinal)))
            return Kind.Wall;
        if (vanilla.StartsWith("wood_floor", StringComparison.Ordinal))
            return Kind.Floor;
        if (vanilla.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0)
            return Kind.Roof;
        if (vanilla.IndexOf("beam", StringComparison.OrdinalIgnoreCase) >= 0 ||
            vanilla.IndexOf("pole", StringComparison.OrdinalIgnoreCase) >= 0 ||
            vanilla.IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0)
            return Kind.Beam;
        return Kind.Other;
    }

    /// <summary>
    /// Returns true for filters that must not be rebuilt: any whose own name or an ancestor's name
    /// contains "Destruction" in any case, and any with neither a mesh nor a Renderer.
    /// </summary>
    internal static bool SkipFilter(MeshFilter mf)
    {
        string n = mf.name ?? "";
        if (n.IndexOf(
            "Destruction", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        Transform t = mf.transform;
        // Walks from the filter's own transform up to the scene root, so a Destruction parent
        // above the piece also excludes it.
        while (t != null)
        {
            string pn = t.name ?? "";
            if (pn.IndexOf(
                "Destruction", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            t = t.parent;
        }
        return mf.sharedMesh == null &&
               mf.GetComponent<Renderer>() == null;
    }

    /// <summary>
    /// Local-space bounds of what the filter draws: the mesh bounds first, else the renderer's
    /// local bounds, else a fixed 2 x 2 x 0.15 box at the origin, so callers always get a size.
    /// </summary>
    private static Bounds LocalBox(MeshFilter mf)
    {
        if (mf.sharedMesh != null) return mf.sharedMesh.bounds;
        Renderer r = mf.GetComponent<Renderer>();
        if (r != null) return r.localBounds;
        return new Bounds(Vector3.zero, new Vector3(2f, 2f, 0.15f));
    }

    /// <summary>
    /// Collects the local X/Z positions, in the piece root's space, of every descendant tagged
    /// snappoint (the root itself excluded). FromPoints turns them into a box, and its return value
    /// is the result.
    /// </summary>
    private static bool TryPieceSnapXz(
        GameObject go,
        out MagiaTeczoweDeski4170Rules.SnapBox box)
    {
        box = default;
        if (go == null) return false;
        List<float> xs = new List<float>();
        List<float> zs = new List<float>();
        Transform root = go.transform;
        Transform[] tfs = go.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < tfs.Length; i++)
        {
            Transform t = tfs[i];
            if (t == null || t == root) continue;
            bool tagged = false;
            try
            {
                // An exception from CompareTag is logged and the transform is treated as untagged.
                tagged = t.CompareTag("snappoint");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("Teczowe4170.SnapTag", ex);
            }
            if (!tagged) continue;
            // Y is dropped; only the horizontal footprint is used.
            Vector3 lp = root.InverseTransformPoint(t.position);
            xs.Add(lp.x);
            zs.Add(lp.z);
        }
        return MagiaTeczoweDeski4170Rules.FromPoints(xs, zs, out box);
    }

    /// <summary>
    /// AABB elementu (lokalne X/Z roota) → lokalne X/Z filtra mesha; przez rogi XZ.
    /// </summary>
    private static bool SnapBoxInFilter(
        Transform root,
        MeshFilter mf,
        MagiaTeczoweDeski4170Rules.SnapBox piece,
        out MagiaTeczoweDeski4170Rules.SnapBox local)
    {
        local = default;
        if (root == null || mf == null || !piece.Ok) return false;
        float hw = piece.Sx * 0.5f;
        float hz = piece.Sz * 0.5f;
        float minX = piece.Cx - hw;
        float maxX = piece.Cx + hw;
        float minZ = piece.Cz - hz;
        float maxZ = piece.Cz + hz;
        List<float> xs = new List<float>(4);
        List<float> zs = new List<float>(4);
        // The four footprint corners are taken at root Y = 0, mapped to world space and then into
        // the filter's local space, so a rotated or offset child filter receives the footprint in
        // its own axes.
        float[,] corners =
        {
            { minX, minZ }, { maxX, minZ },
            { minX, maxZ }, { maxX, maxZ },
        };
        for (int c = 0; c < 4; c++)
        {
            Vector3 w = root.TransformPoint(
                new Vector3(corners[c, 0], 0f, corners[c, 1]));
            Vector3 lf = mf.transform.InverseTransformPoint(w);
            xs.Add(lf.x);
            zs.Add(lf.z);
        }
        return MagiaTeczoweDeski4170Rules.FromPoints(xs, zs, out local);
    }

    /// <summary>
    /// Rebuilds every non-skipped filter of a floor tile as planks and returns how many were
    /// replaced. Pass 0 handles filters judged primary and fits their planks to the snap box. Pass
    /// 1 handles the rest with plain MakePlanks sized from their own bounds.
    /// </summary>
    private static int ApplyFloorTiles(
        GameObject go,
        string vanilla,
        bool hasSnap,
        MagiaTeczoweDeski4170Rules.SnapBox pieceSnap)
    {
        if (go == null) return 0;
        int applied = 0;
        MeshFilter[] filters =
            go.GetComponentsInChildren<MeshFilter>(true);
        // Najpierw główna płyta, potem pozostałe części (LOD).
        Dictionary<Transform, Mesh> cache =
            new Dictionary<Transform, Mesh>();
        // done marks filters already replaced or skipped, so neither pass touches them again;
        // skipped filters are marked during pass 0.
        bool[] done = new bool[filters.Length];
        Transform root = go.transform;
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < filters.Length; i++)
            {
                if (done[i]) continue;
                MeshFilter mf = filters[i];
                if (mf == null || SkipFilter(mf)) { done[i] = true; continue; }
                Bounds b = LocalBox(mf);
                // Recomputed in each pass with the same inputs; pass 0 skips non-primary filters
                // and pass 1 skips primary ones, so each filter is built in the pass matching its
                // class.
                bool primary = IsFloorPrimary(
                    root, mf, b, hasSnap, pieceSnap, vanilla);
                if (pass == 0 && !primary) continue;
                if (pass == 1 && primary) continue;
                // A mesh already built for the same transform during this call is reused instead
                // of generating another.
                Mesh shared = null;
                if (mf.transform != null &&
                    cache.TryGetValue(mf.transform, out shared) &&
                    shared != null)
                {
                    mf.sharedMesh = shared;
                    done[i] = true;
                    applied++;
                    continue;
                }
                Vector3 s = b.size;
                // Very thin bounds get the default thickness before PlankThick picks the final
                // value.
                if (s.y < 0.02f) s.y = Thick;
                float longSide = s.x;
                float shortSide = s.z;
                float thick = MagiaWyglad979Rules.PlankThick(s.y, Thick);
                // Floor planks always use the filter's local axes: counted across X, running along
                // Z, thickness along Y.
                Vector3 dW = Vector3.right;
                Vector3 dL = Vector3.forward;
                Vector3 dT = Vector3.up;
                Mesh m;
                if (primary)
                {
                    MagiaTeczoweDeski4170Rules.SnapBox snapLocal;
                    snapLocal = default;
                    // Without a snap box, or when it cannot be mapped into the filter, FitToSnap
                    // and FitCenter receive a default box. X and Z of the centre come from
                    // FitCenter, which is given the bounds centre; Y stays at the bounds centre.
                    bool fitWork = hasSnap && SnapBoxInFilter(
                        root, mf, pieceSnap, out snapLocal);
                    MagiaTeczoweDeski4169Rules.Fit fit =
                        MagiaTeczoweDeski4170Rules.FitToSnap(
                            vanilla,
                            fitWork ? snapLocal
                                : default(MagiaTeczoweDeski4170Rules.SnapBox));
                    float cx;
                    float cz;
                    MagiaTeczoweDeski4170Rules.FitCenter(
                        fitWork ? snapLocal
                            : default(MagiaTeczoweDeski4170Rules.SnapBox),
                        b.center.x,
                        b.center.z,
                        out cx,
                        out cz);
                    Vector3 cFit = b.center;
                    cFit.x = cx;
                    cFit.z = cz;
                    m = MakePlanksFitted(cFit, dW, dL, dT, thick, fit);
                }
                else
                {
                    // For tiny secondary parts with every side under 0.05, X and Z are raised to
                    // 0.05 so the layout has some extent; MakePlanks still emits at least one
                    // plank.
                    if (s.x < 0.05f && s.y < 0.05f && s.z < 0.05f)
                    {
                        s.x = longSide = Mathf.Max(s.x, 0.05f);
                        s.z = shortSide = Mathf.Max(s.z, 0.05f);
                    }
                    // Width along X is the bounds' X size and length along Z is its Z size,
                    // whichever is larger.
                    m = MakePlanks(
                        b.center, dW, dL, dT, longSide, shortSide, thick);
                }
                // The name is built before the assignment below, so MeshName still reads the old
                // mesh's name.
                m.name = MeshName(mf, primary ? "deski" : "deskiLod");
                mf.sharedMesh = m;
                if (mf.transform != null) cache[mf.transform] = m;
                done[i] = true;
                applied++;
            }
        }
        return applied;
    }

    /// <summary>
    /// Główna płyta podłogi: według snap boxa elementu, a bez niego
    /// według rozmiaru bounds filtra.
    /// </summary>
    private static bool IsFloorPrimary(
        Transform root,
        MeshFilter mf,
        Bounds b,
        bool hasSnap,
        MagiaTeczoweDeski4170Rules.SnapBox pieceSnap,
        string vanilla)
    {
        // snap is only used by the size-based test.
        float snap = MagiaTeczoweDeski4169Rules.SnapOf(vanilla);
        if (hasSnap && pieceSnap.Ok)
        {
            float filtMinX;
            float filtMaxX;
            float filtMinZ;
            float filtMaxZ;
            // With a usable piece snap box, the filter's X/Z range in root space is compared with
            // it. If that range is degenerate, or there is no snap box, the decision falls back to
            // the filter's own X/Z size against the name's snap value.
            if (FilterXzInRoot(
                root, mf, b,
                out filtMinX, out filtMaxX, out filtMinZ, out filtMaxZ))
            {
                return MagiaTeczoweDeski4171Rules.IsPrimary(
                    filtMinX, filtMaxX, filtMinZ, filtMaxZ, pieceSnap);
            }
            return MagiaTeczoweDeski4171Rules.IsPrimaryNoSnap(
                b.size.x, b.size.z, snap);
        }
        return MagiaTeczoweDeski4171Rules.IsPrimaryNoSnap(
            b.size.x, b.size.z, snap);
    }

    /// <summary>
    /// Bounds filtra → zakres lokalnych X/Z w układzie <c>root</c>.
    /// </summary>
    private static bool FilterXzInRoot(
        Transform root,
        MeshFilter mf,
        Bounds b,
        out float minX,
        out float maxX,
        out float minZ,
        out float maxZ)
    {
        // Starts from infinities so the first corner sets every extreme.
        minX = minZ = float.PositiveInfinity;
        maxX = maxZ = float.NegativeInfinity;
        Vector3 ctr = b.center;
        Vector3 ext = b.extents;
        for (int c = 0; c < 8; c++)
        {
            // Bits 0, 1 and 2 of c pick the sign on X, Y and Z; for example, c = 5 (binary 101)
            // gives +X, -Y, +Z. All eight corners are used so the range of a rotated filter covers
            // the whole box.
            Vector3 corner = new Vector3(
                ctr.x + ((c & 1) == 0 ? -ext.x : ext.x),
                ctr.y + ((c & 2) == 0 ? -ext.y : ext.y),
                ctr.z + ((c & 4) == 0 ? -ext.z : ext.z));
            Vector3 w = corner;
            if (mf != null && mf.transform != null)
                w = mf.transform.TransformPoint(corner);
            if (root != null)
                w = root.InverseTransformPoint(w);
            if (w.x < minX) minX = w.x;
            if (w.x > maxX) maxX = w.x;
            if (w.z < minZ) minZ = w.z;
            if (w.z > maxZ) maxZ = w.z;
        }
        // False when all corners share the same X or the same Z in root space.
        return maxX > minX && maxZ > minZ;
    }

    /// <param name="vanilla">null goes soft in ApplyFlat (not for floor).</param>
    private static bool ApplyFlat(
        MeshFilter mf, Kind kind, string vanilla = null)
    {
        // Forwards with no snap box and no root. ApplyRoof calls it with Kind.Wall and a null
        // name, which takes the plain MakePlanks path.
        return ApplyFlat(mf, kind, vanilla, false,
            default(MagiaTeczoweDeski4170Rules.SnapBox), null);
    }

    /// <param name="vanilla">Set for Floor tile fit (967/4169); else null soft.</param>
    private static bool ApplyFlat(
        MeshFilter mf,
        Kind kind,
        string vanilla,
        bool hasSnap,
        MagiaTeczoweDeski4170Rules.SnapBox pieceSnap,
        GameObject root)
    {
        // Builds one plank slab covering the filter's local bounds. It returns false only when
        // every side is under 0.05, and such a filter is left unchanged.
        Bounds localBox = LocalBox(mf);
        Vector3 size = localBox.size;
        if (size.x < 0.05f && size.y < 0.05f && size.z < 0.05f)
            return false;

        // thin is the thickness axis; ArgMin breaks ties toward Y, then Z.
        int thin = ArgMin(size);
        if (kind == Kind.Floor)
        {
            // Podloga = powierzchnia X/Z z grubym Y.
            thin = 1;
            if (size.y < 0.02f) size.y = Thick;
        }
        else if (size[thin] > 0.35f && size.y >= size.x && size.y >= size.z)
        {
            // A thick piece whose height is among its largest sides gets its thickness on the
            // smaller horizontal axis instead. Example: bounds 0.5 x 0.5 x 0.5 give ArgMin = Y;
            // since 0.5 > 0.35 and Y is among the largest, thin becomes X (x <= z).
            thin = size.x <= size.z ? 0 : 2;
        }

        int longAxis;
        int shortAxis;
        if (kind == Kind.Floor)
        {
            longAxis = 0;
            shortAxis = 2;
        }
        else
        {
            // If the thickness is vertical, shortAxis is the larger horizontal axis; otherwise it
            // is Y. longAxis is the remaining index because 0 + 1 + 2 = 3. Example: a wall of 2 x
            // 3 x 0.1 gives thin = Z, shortAxis = Y and longAxis = X, so planks are counted across
            // 2 along X and each runs 3 along Y.
            shortAxis = thin == 1
                ? (size.x >= size.z ? 0 : 2) : 1;
            longAxis = 3 - thin - shortAxis;
        }

        // Planks are counted along dirW and run along dirL; dirT is the thickness direction.
        Vector3 dirW = Axis(longAxis);
        Vector3 dirL = Axis(shortAxis);
        Vector3 dirT = Axis(thin);
        float longSide = size[longAxis];
        float shortSide = size[shortAxis];
        float thick = MagiaWyglad979Rules.PlankThick(size[thin], Thick);

        Mesh m;
        if (kind == Kind.Floor &&
            MagiaTeczoweDeski4169Rules.IsFloorTile(vanilla))
        {
            MagiaTeczoweDeski4170Rules.SnapBox snapLocal;
            snapLocal = default;
            // Uses the same snap fitting as the primary plate in ApplyFloorTiles; a null root
            // makes SnapBoxInFilter fail, so the default box is used.
            bool fitWork = hasSnap && SnapBoxInFilter(
                root != null ? root.transform : null, mf, pieceSnap,
                out snapLocal);
            MagiaTeczoweDeski4169Rules.Fit fit =
                MagiaTeczoweDeski4170Rules.FitToSnap(
                    vanilla,
                    fitWork ? snapLocal
                        : default(MagiaTeczoweDeski4170Rules.SnapBox));
            float cx;
            float cz;
            MagiaTeczoweDeski4170Rules.FitCenter(
                fitWork ? snapLocal
                    : default(MagiaTeczoweDeski4170Rules.SnapBox),
                localBox.center.x,
                localBox.center.z,
                out cx,
                out cz);
            Vector3 centerFit = localBox.center;
            centerFit.x = cx;
            centerFit.z = cz;
            m = MakePlanksFitted(
                centerFit,
                dirW,
                dirL,
                dirT,
                thick,
                fit);
        }
        else
        {
            m = MakePlanks(
                localBox.center, dirW, dirL, dirT,
                longSide, shortSide, thick);
        }
        m.name = MeshName(mf, "deski");
        mf.sharedMesh = m;
        return true;
    }

    /// <summary>Dach — deski wzdłuż kalenicy, na całą długość spadku.</summary>
    private static bool ApplyRoof(MeshFilter mf)
    {
        // Rebuilds a roof filter as planks that span the ridge and run down the slope. The ridge
        // is the longer horizontal side, and the slope is the bounds' diagonal in the vertical
        // plane across it.
        Bounds lb = LocalBox(mf);
        // Dłuższy bok to kalenica; drugi to spadek.
        bool ev = lb.size.x >= lb.size.z;
        float ridge = ev ? lb.size.x : lb.size.z;
        Vector3 dirW = ev ? Vector3.right : Vector3.forward;
        Vector3 dirDown = ev ? Vector3.forward : Vector3.right;
        float span = ev ? lb.size.z : lb.size.x;
        float rise = lb.size.y;
        // Boxes that are too short or too narrow are handled as a flat wall slab instead.
        if (ridge < MagiaTeczoweDeski962.PlankW || span < 0.15f)
            return ApplyFlat(mf, Kind.Wall, null);
        // Worked example: span 3 and rise 4 with ev true give slopeVec (0, 4, 3), slopeLen 5 and
        // dirL (0, 0.8, 0.6).
        Vector3 slopeVec = dirDown * span + Vector3.up * rise;
        float slopeLen = slopeVec.magnitude;
        if (slopeLen < MagiaTeczoweDeski962.PlankW) return false;
        Vector3 dirL = slopeVec / slopeLen;
        // The thickness axis is perpendicular to both the ridge and the slope; Vector3.up is the
        // fallback if the cross product vanishes.
        Vector3 corrected = Vector3.Cross(dirW, dirL);
        if (corrected.sqrMagnitude < 1e-6f)
            corrected = Vector3.up;
        corrected.Normalize();
        // The slab is centred at the bounds centre, so it lies on the diagonal plane through the
        // box.
        Mesh m = MakePlanks(
            lb.center, dirW, dirL, corrected,
            ridge, slopeLen,
            MagiaTeczoweDeski962.Thick);
        m.name = MeshName(mf, "dach");
        mf.sharedMesh = m;
        return true;
    }

    /// <summary>Belka / słup — prosty box wzdłuż najdłuższej osi.</summary>
    private static bool ApplyBeam(MeshFilter mf)
    {
        // Replaces the filter's mesh with a single box whose length follows the longest bounds
        // axis; the other two sides are clamped to at least 0.04.
        Bounds lb = LocalBox(mf);
        Vector3 s = lb.size;
        int thin = ArgMax(s);
        // wide and h are the other two axes in cyclic order; for a longest Y (1), wide is Z (2)
        // and h is X (0).
        int wide = (thin + 1) % 3;
        int h = (thin + 2) % 3;
        float len = s[thin];
        float width = Mathf.Max(0.04f, s[wide]);
        float hh = Mathf.Max(0.04f, s[h]);
        Mesh m = MakeBoxBeam(
            lb.center,
            Axis(wide),
            Axis(thin),
            Axis(h),
            width, len, hh);
        m.name = MeshName(mf, "belka");
        mf.sharedMesh = m;
        return true;
    }

    internal static bool TryMetreUv(MeshFilter mf)
    {
        // Keeps the geometry but writes a new mesh with planar UVs in mesh units, so one UV unit
        // equals one unit of local size. Returns false without any change when there is no mesh,
        // no readable copy, a read failure, or fewer than three vertices or indices.
        Mesh src = mf.sharedMesh;
        if (src == null) return false;
        if (!src.isReadable)
        {
            Mesh rd = MagiaMeshRead951.Readable(src);
            if (rd == null || !rd.isReadable) return false;
            src = rd;
        }
        Vector3[] verts;
        int[] tris;
        try
        {
            verts = src.vertices;
            tris = src.triangles;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("Teczowe962.UvRead", ex);
            return false;
        }
        if (verts == null || verts.Length < 3 ||
            tris == null || tris.Length < 3) return false;
        Vector3[] normals = src.normals;
        Vector2[] uv = new Vector2[verts.Length];
        bool[] set = new bool[verts.Length];
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int i0 = tris[t];
            int i1 = tris[t + 1];
            int i2 = tris[t + 2];
            if (i0 < 0 || i1 < 0 || i2 < 0 ||
                i0 >= verts.Length || i1 >= verts.Length || i2 >= verts.Length)
                continue;
            // Vertex normals are used only when there is one per vertex; their sum picks the
            // projection plane for the triangle.
            Vector3 n0 = normals != null && normals.Length == verts.Length
                ? normals[i0] : Vector3.zero;
            Vector3 n1 = normals != null && normals.Length == verts.Length
                ? normals[i1] : Vector3.zero;
            Vector3 n2 = normals != null && normals.Length == verts.Length
                ? normals[i2] : Vector3.zero;
            Vector3 n = n0 + n1 + n2;
            // If the normals cancel or are missing, the face normal from the cross product is
            // used; a zero-area triangle is skipped.
            if (n.sqrMagnitude < 1e-8f)
                n = Vector3.Cross(verts[i1] - verts[i0], verts[i2] - verts[i0]);
            if (n.sqrMagnitude < 1e-8f) continue;
            n.Normalize();
            Vector3 u, v;
            BoxAxes(n, out u, out v);
            int[] tri = { i0, i1, i2 };
            for (int k = 0; k < 3; k++)
            {
                int vi = tri[k];
                // The first triangle wins: a vertex shared by faces with different dominant axes
                // keeps the UV from the earliest triangle, and vertices in no valid triangle keep
                // (0, 0).
                if (set[vi]) continue;
                uv[vi] = new Vector2(
                    Vector3.Dot(verts[vi], u),
                    Vector3.Dot(verts[vi], v));
                set[vi] = true;
            }
        }
        // MeshName runs before sharedMesh is replaced, so it uses the source mesh name.
        Mesh m = new Mesh { name = MeshName(mf, "uv1m") };
        m.vertices = verts;
        if (normals != null && normals.Length == verts.Length)
            m.normals = normals;
        m.uv = uv;
        // Submeshes are copied one by one so each material slot keeps its triangle set.
        m.subMeshCount = src.subMeshCount;
        for (int sm = 0; sm < src.subMeshCount; sm++)
            m.SetTriangles(src.GetTriangles(sm), sm);
        // Source tangents are kept when complete; otherwise they are recomputed from the new UVs.
        if (src.tangents != null && src.tangents.Length == verts.Length)
            m.tangents = src.tangents;
        else
            m.RecalculateTangents();
        m.RecalculateBounds();
        mf.sharedMesh = m;
        return true;
    }

    /// <summary>
    /// Osie (U, V) projekcji ortogonalnej według dominującej osi normalnej;
    /// U i V w tej samej skali, w metrach.
    /// </summary>
    private static void BoxAxes(
        Vector3 n, out Vector3 uDir, out Vector3 vDir)
    {
        // Picks the projection axes from the dominant component of n, with ties going to Y.
        float ax = Mathf.Abs(n.x);
        float ay = Mathf.Abs(n.y);
        float az = Mathf.Abs(n.z);
        if (ay >= ax && ay >= az)
        {
            // Góra/dół.
            uDir = Vector3.right;
            vDir = Vector3.forward;
            return;
        }
        // Boki: v = up, u poziomo wzdłuż powierzchni.
        vDir = Vector3.up;
        // Horizontal U comes from Up x n: n = +Z gives U = +X, and n = +X gives U = -Z.
        uDir = Vector3.Cross(vDir, n).normalized;
        if (uDir.sqrMagnitude < 0.5f)
            uDir = Vector3.right;
    }

    /// <summary>
    /// Index of the smallest component; ties prefer Y, then Z, then X.
    /// </summary>
    private static int ArgMin(Vector3 s)
    {
        if (s.y <= s.x && s.y <= s.z) return 1;
        if (s.z <= s.x && s.z <= s.y) return 2;
        return 0;
    }

    /// <summary>
    /// Index of the largest component, with the same tie order as ArgMin.
    /// </summary>
    private static int ArgMax(Vector3 s)
    {
        if (s.y >= s.x && s.y >= s.z) return 1;
        if (s.z >= s.x && s.z >= s.y) return 2;
        return 0;
    }

    /// <summary>
    /// The plank count is width divided by the 0.208 pitch, rounded, and at least 1, so the
    /// laid-out total can differ from width. Example: width 2 gives 9.615, rounded to 10 planks,
    /// with total 10 × 0.2 + 9 × 0.008 = 2.072. Width 0.05 still gives one 0.2 plank.
    /// </summary>
    internal static Mesh MakePlanks(
        Vector3 center,
        Vector3 axisW,
        Vector3 axisL,
        Vector3 axisT,
        float width,
        float length,
        float thick)
    {
        int n = Mathf.Max(
            1, Mathf.RoundToInt(width / (PlankW + Gap)));
        float total = n * PlankW + (n - 1) * Gap;
        return BuildPlanks(
            center, axisW, axisL, axisT, width, length, thick,
            n, PlankW, Gap, total);
    }

    /// <summary>
    /// Takes count, plank width and gap from fit, and centres the row over fit.Width instead of a
    /// computed sum.
    /// </summary>
    internal static Mesh MakePlanksFitted(
        Vector3 center,
        Vector3 axisW,
        Vector3 axisL,
        Vector3 axisT,
        float thick,
        MagiaTeczoweDeski4169Rules.Fit fit)
    {
        return BuildPlanks(
            center, axisW, axisL, axisT,
            fit.Width, fit.Length, thick,
            fit.N, fit.PlankW, fit.Gap, fit.Width);
    }

    /// <summary>
    /// Emits n plank boxes, one underlay slab and n − 1 gap fillers in a single submesh.
    /// Coordinates are (w, l, t) offsets that Push places along axisW, axisL and axisT around
    /// center, and every box is centred on l = 0.
    /// </summary>
    private static Mesh BuildPlanks(
        Vector3 center,
        Vector3 axisW,
        Vector3 axisL,
        Vector3 axisT,
        float width,
        float length,
        float thick,
        int n,
        float plankW,
        float gap,
        float total)
    {
        List<Vector3> verts = new List<Vector3>(n * 8);
        List<Vector2> uvs = new List<Vector2>(n * 8);
        List<Color32> cols = new List<Color32>(n * 8);
        List<int> tris = new List<int>(n * 36);
        // halfW is half the thickness: planks span t from −thick/2 to +thick/2 and l from
        // −length/2 to +length/2.
        float halfW = thick * 0.5f;
        float t0 = -halfW;
        float t1 = +halfW;
        float l0 = -length * 0.5f;
        float l1 = +length * 0.5f;
        Color32 stripe = new Color32(255, 255, 255, 255);

        for (int i = 0; i < n; i++)
        {
            // Plank i starts at −total/2 plus i pitches. Example with total 2.072: plank 0 covers
            // −1.036 to −0.836 and plank 9 covers 0.836 to 1.036.
            float w0 = -total * 0.5f + i * (plankW + gap);
            float w1 = w0 + plankW;
            // The per-plank UV offset mixes position, index and PlankHash962 so neighbouring
            // planks show different parts of the texture. Odd planks mirror U, and every third
            // plank (i = 2, 5, 8, …) mirrors V.
            float u0 = (w0 + total * 0.5f) * 0.15f + i * 0.73f
                       + PlankHash962(i) * 2.17f;
            float v0 = PlankHash962(i + 17) * 4.13f;
            bool swapU = (i & 1) == 1;
            bool swapV = ((i + 1) % 3) == 0;
            int b = verts.Count;
            // Vertices 0–3 form the top face (t1) and 4–7 the bottom face (t0), each in the order
            // (w0,l0), (w1,l0), (w1,l1), (w0,l1).
            Push(verts, center, axisW, axisL, axisT, w0, l0, t1);
            Push(verts, center, axisW, axisL, axisT, w1, l0, t1);
            Push(verts, center, axisW, axisL, axisT, w1, l1, t1);
            Push(verts, center, axisW, axisL, axisT, w0, l1, t1);
            Push(verts, center, axisW, axisL, axisT, w0, l0, t0);
            Push(verts, center, axisW, axisL, axisT, w1, l0, t0);
            Push(verts, center, axisW, axisL, axisT, w1, l1, t0);
            Push(verts, center, axisW, axisL, axisT, w0, l1, t0);
            // White vertex colour marks plank vertices; the underlay and fillers get the dark
            // colour.
            for (int k = 0; k < 8; k++) cols.Add(stripe);
            float a0 = swapU ? u0 + plankW : u0;
            float a1 = swapU ? u0 : u0 + plankW;
            float b0 = swapV ? v0 + length : v0;
            float b1 = swapV ? v0 : v0 + length;
            // UVs span plankW by length so texture scale stays in metres. All six faces share
            // these eight vertices, so side and end faces reuse the top/bottom UVs at their
            // corners.
            uvs.Add(new Vector2(a0, b0));
            uvs.Add(new Vector2(a1, b0));
            uvs.Add(new Vector2(a1, b1));
            uvs.Add(new Vector2(a0, b1));
            uvs.Add(new Vector2(a0, b0));
            uvs.Add(new Vector2(a1, b0));
            uvs.Add(new Vector2(a1, b1));
            uvs.Add(new Vector2(a0, b1));
            // The six faces in order: top, bottom with reversed order, +W side, −W side, −L end,
            // +L end.
            Quad(tris, b + 0, b + 1, b + 2, b + 3);
            Quad(tris, b + 5, b + 4, b + 7, b + 6);
            Quad(tris, b + 1, b + 5, b + 6, b + 2);
            Quad(tris, b + 4, b + 0, b + 3, b + 7);
            Quad(tris, b + 4, b + 5, b + 1, b + 0);
            Quad(tris, b + 3, b + 2, b + 6, b + 7);
        }

        // Cienka ciemna płyta pod deskami — szpary nie prześwitują.
        Color32 gap2 = new Color32(22, 16, 12, 255);
        // The underlay uses the requested width rather than total, so it can be narrower or wider
        // than the plank row. It sits from 0.014 below the planks' bottom face up to that face.
        float widthHalf = width * 0.5f;
        float widthLeft = -widthHalf;
        float widthRight = widthHalf;
        float under = 0.014f;
        float tL0 = t0 - under;
        float tL1 = t0;
        int bUnder = verts.Count;
        Push(verts, center, axisW, axisL, axisT, widthLeft, l0, tL1);
        Push(verts, center, axisW, axisL, axisT, widthRight, l0, tL1);
        Push(verts, center, axisW, axisL, axisT, widthRight, l1, tL1);
        Push(verts, center, axisW, axisL, axisT, widthLeft, l1, tL1);
        Push(verts, center, axisW, axisL, axisT, widthLeft, l0, tL0);
        Push(verts, center, axisW, axisL, axisT, widthRight, l0, tL0);
        Push(verts, center, axisW, axisL, axisT, widthRight, l1, tL0);
        Push(verts, center, axisW, axisL, axisT, widthLeft, l1, tL0);
        for (int c = 0; c < 8; c++) cols.Add(gap2);
        uvs.Add(new Vector2(0f, 0f));
        uvs.Add(new Vector2(width, 0f));
        uvs.Add(new Vector2(width, length));
        uvs.Add(new Vector2(0f, length));
        uvs.Add(new Vector2(0f, 0f));
        uvs.Add(new Vector2(width, 0f));
        uvs.Add(new Vector2(width, length));
        uvs.Add(new Vector2(0f, length));
        Quad(tris, bUnder + 0, bUnder + 1, bUnder + 2, bUnder + 3);
        Quad(tris, bUnder + 5, bUnder + 4, bUnder + 7, bUnder + 6);
        Quad(tris, bUnder + 1, bUnder + 5, bUnder + 6, bUnder + 2);
        Quad(tris, bUnder + 4, bUnder + 0, bUnder + 3, bUnder + 7);
        Quad(tris, bUnder + 4, bUnder + 5, bUnder + 1, bUnder + 0);
        Quad(tris, bUnder + 3, bUnder + 2, bUnder + 6, bUnder + 7);

        // Ciemne wypełnienie szpar, nieco poniżej wierzchu desek.
        for (int i = 0; i < n - 1; i++)
        {
            // Filler i covers the gap after plank i, from 0.007 under the plank tops down to their
            // bottom. With total 2.072, the first filler spans −0.836 to −0.828.
            float we0 = -total * 0.5f + i * (plankW + gap) + plankW;
            float we1 = we0 + gap;
            float yf0 = t1 - 0.007f;
            int bf = verts.Count;
            Push(verts, center, axisW, axisL, axisT, we0, l0, yf0);
            Push(verts, center, axisW, axisL, axisT, we1, l0, yf0);
            Push(verts, center, axisW, axisL, axisT, we1, l1, yf0);
            Push(verts, center, axisW, axisL, axisT, we0, l1, yf0);
            Push(verts, center, axisW, axisL, axisT, we0, l0, t0);
            Push(verts, center, axisW, axisL, axisT, we1, l0, t0);
            Push(verts, center, axisW, axisL, axisT, we1, l1, t0);
            Push(verts, center, axisW, axisL, axisT, we0, l1, t0);
            for (int c = 0; c < 8; c++) cols.Add(gap2);
            uvs.Add(new Vector2(we0, 0f));
            uvs.Add(new Vector2(we1, 0f));
            uvs.Add(new Vector2(we1, length));
            uvs.Add(new Vector2(we0, length));
            uvs.Add(new Vector2(we0, 0f));
            uvs.Add(new Vector2(we1, 0f));
            uvs.Add(new Vector2(we1, length));
            uvs.Add(new Vector2(we0, length));
            Quad(tris, bf + 0, bf + 1, bf + 2, bf + 3);
            Quad(tris, bf + 5, bf + 4, bf + 7, bf + 6);
            Quad(tris, bf + 1, bf + 5, bf + 6, bf + 2);
            Quad(tris, bf + 4, bf + 0, bf + 3, bf + 7);
            Quad(tris, bf + 4, bf + 5, bf + 1, bf + 0);
            Quad(tris, bf + 3, bf + 2, bf + 6, bf + 7);
        }

        // Runs after every box is added, so one check reverses all triangles of the mesh at once.
        FixWinding983(tris, axisW, axisL, axisT);
        Mesh m = new Mesh { name = "MR962_Deski" };
        m.SetVertices(verts);
        m.SetUVs(0, uvs);
        m.colors32 = cols.ToArray();
        m.SetTriangles(tris, 0);
        m.RecalculateBounds();
        // Normals come from the triangles after any winding flip; since box corners are shared,
        // each corner normal is an average over its faces.
        m.RecalculateNormals();
        m.RecalculateTangents();
        return m;
    }

    /// <summary>Deterministyczna pseudolosowa wartość 0..1 per deska
    /// (przesunięcie UV).</summary>
    private static float PlankHash962(int i)
    {
        // Takes the fractional part of a scaled sine, so the result lies in [0, 1) and is the same
        // for the same i on every call.
        float h = Mathf.Sin(i * 12.9898f + 78.233f) * 43758.547f;
        return h - Mathf.Floor(h);
    }

    /// <summary>
    /// A single box with the same vertex and face layout as one plank. Top vertices take U from 0
    /// to width, bottom ones from width+thick to 2·width+thick, and both take V from 0 to length.
    /// </summary>
    private static Mesh MakeBoxBeam(
        Vector3 center,
        Vector3 axisW,
        Vector3 axisL,
        Vector3 axisT,
        float width,
        float length,
        float thick)
    {
        List<Vector3> verts = new List<Vector3>(8);
        List<Vector2> uvs = new List<Vector2>(8);
        List<int> tris = new List<int>(36);
        float w0 = -width * 0.5f, w1 = width * 0.5f;
        float l0 = -length * 0.5f, l1 = length * 0.5f;
        float t0 = -thick * 0.5f, t1 = thick * 0.5f;
        Push(verts, center, axisW, axisL, axisT, w0, l0, t1);
        Push(verts, center, axisW, axisL, axisT, w1, l0, t1);
        Push(verts, center, axisW, axisL, axisT, w1, l1, t1);
        Push(verts, center, axisW, axisL, axisT, w0, l1, t1);
        Push(verts, center, axisW, axisL, axisT, w0, l0, t0);
        Push(verts, center, axisW, axisL, axisT, w1, l0, t0);
        Push(verts, center, axisW, axisL, axisT, w1, l1, t0);
        Push(verts, center, axisW, axisL, axisT, w0, l1, t0);
        float vEnd = 0f;
        float vtop = length;
        uvs.Add(new Vector2(0f, vEnd));
        uvs.Add(new Vector2(width, vEnd));
        uvs.Add(new Vector2(width, vtop));
        uvs.Add(new Vector2(0f, vtop));
        uvs.Add(new Vector2(width + thick, vEnd));
        uvs.Add(new Vector2(width + thick + width, vEnd));
        uvs.Add(new Vector2(width + thick + width, vtop));
        uvs.Add(new Vector2(width + thick, vtop));
        Quad(tris, 0, 1, 2, 3);
        Quad(tris, 5, 4, 7, 6);
        Quad(tris, 1, 5, 6, 2);
        Quad(tris, 4, 0, 3, 7);
        Quad(tris, 4, 5, 1, 0);
        Quad(tris, 3, 2, 6, 7);
        FixWinding983(tris, axisW, axisL, axisT);
        Mesh m = new Mesh { name = "MR962_Belka" };
        m.SetVertices(verts);
        m.SetUVs(0, uvs);
        m.SetTriangles(tris, 0);
        m.RecalculateBounds();
        m.RecalculateNormals();
        m.RecalculateTangents();
        return m;
    }

    /// <summary>
    /// Maps plank-space offsets (w, l, t) to mesh-local space as center + aw·w + al·l + at·t.
    /// </summary>
    private static void Push(
        List<Vector3> verts, Vector3 center,
        Vector3 aw, Vector3 al, Vector3 at,
        float w, float l, float t)
    {
        verts.Add(center + aw * w + al * l + at * t);
    }

    /// <summary>Odwraca kolejność wierzchołków trójkątów, gdy osie
    /// tworzą układ lewoskrętny — inaczej ściany znikają przez culling.</summary>
    private static void FixWinding983(
        List<int> tris, Vector3 w, Vector3 l, Vector3 t)
    {
        // FlipWinding decides from cross(w, l) and t. When it returns true, swapping the 2nd and
        // 3rd index of every triangle reverses all faces, and Flipped983 grows by one for the
        // mesh.
        Vector3 cr = Vector3.Cross(w, l);
        if (!MagiaWyglad981Rules.FlipWinding(
            cr.x, cr.y, cr.z, t.x, t.y, t.z)) return;
        for (int i = 0; i + 2 < tris.Count; i += 3)
        {
            int tmp = tris[i + 1];
            tris[i + 1] = tris[i + 2];
            tris[i + 2] = tmp;
        }
        Flipped983++;
    }

    /// <summary>
    /// Splits quad a-b-c-d into triangles (a, b, c) and (a, c, d), keeping the quad's winding.
    /// </summary>
    private static void Quad(
        List<int> tris, int a, int b, int c, int d)
    {
        tris.Add(a); tris.Add(b); tris.Add(c);
        tris.Add(a); tris.Add(c); tris.Add(d);
    }

    /// <summary>
    /// 0 maps to X, 1 to Y, and any other value to Z.
    /// </summary>
    private static Vector3 Axis(int i)
    {
        return i == 0 ? Vector3.right
            : (i == 1 ? Vector3.up : Vector3.forward);
    }

    /// <summary>
    /// Appends _962 and the tag to the current mesh name, or to the filter name when there is no
    /// mesh; callers build the name before assigning the new mesh.
    /// </summary>
    private static string MeshName(MeshFilter mf, string tag)
    {
        string baseName = mf.sharedMesh != null
            ? mf.sharedMesh.name : (mf.name ?? "mesh");
        return baseName + "_962" + tag;
    }

    /// <summary>
    /// Apply treats Other like Roof and Beam: metre UVs only.
    /// </summary>
    private enum Kind { Wall, Floor, Roof, Beam, Other }

    /// <summary>
    /// Prostopadłościenna kłoda o podanej długości i promieniu.
    /// </summary>
    internal static Mesh MakeDropLog(float length, float radius)
    {
        // The log box is centred at the origin, with its length along Z and a square 2·radius
        // cross-section on X and Y.
        Mesh m = MakeBoxBeam(
            Vector3.zero, Vector3.right, Vector3.forward, Vector3.up,
            radius * 2f, length, radius * 2f);
        m.name = "MR962_ZrzutKłody";
        return m;
    }
}

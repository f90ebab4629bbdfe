/*
 * Self-checks for the rune-magic mod, each returning true only when every expectation it encodes
 * holds. They cover pillar sockets and bindrunes on an in-memory store, pillar pool reconciliation
 * and Gebo feeding, the station panel layout and station mesh, and a few visual, UI and reflection
 * checks. Most wrap their work in try/catch so that any exception counts as a failure, and some
 * report it through MagiaLog.Site. Tests that create GameObjects destroy them in finally. The only
 * state carried between runs is the s_geboRuns counter, which GeboFeedOk bumps on each call so it
 * never reuses a tick time.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RuneOfAlgiz;
using RuneOfGebo;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna
{
static partial class MagiaSmokeTest
{
    /// <summary>Tryb słupa z soketami: wpis runy+poziomu+zasięgu wraca takim, jaki poszedł,
    /// drugi hak wpada obok, ta sama runa drugi raz jest odrzucona, zabranie jednego
    /// nie rusza drugiego — na DictStore (ścieżka poza siecią).</summary>
    static bool PillarSocketInsertRemoveOk()
    {
        try
        {
            // Each test builds its own DictStore, so no socket data leaks between tests.
            var st = new PillarSockets.DictStore();
            int a = 8, b = 4;
            // Argument order is store, socket, rune, level, radius, max summons, owner id, as the
            // round-trip test confirms by reading MaxSummons and Pid back.
            if (!PillarSockets.Insert(st, 0, a, 4, 10f, 3, 7L)) return false;
            if (PillarSockets.Filled(st) != 1) return false;
            // Socket 1 is still empty, so the only reason this may fail is that rune a already
            // sits in socket 0.
            if (PillarSockets.Insert(st, 1, a, 4, 10f, 3, 7L)) return false; // ta sama runa ×2
            if (!PillarSockets.Insert(st, 1, b, 3, 8f, 3, 7L)) return false;
            if (PillarSockets.Filled(st) != 2) return false;
            var s0 = PillarSockets.Read(st, 0);
            var s1 = PillarSockets.Read(st, 1);
            // Radius is compared with a tolerance rather than ==, because it is a float that went
            // through the store.
            if (s0.Rune != a || s1.Rune != b || s1.Level != 3 || Mathf.Abs(s1.Radius - 8f) > 0.001f)
                return false;
            PillarSockets.Remove(st, 0);
            // -1 is the empty-socket marker that Read reports after Remove.
            if (PillarSockets.Read(st, 0).Rune != -1) return false;
            if (PillarSockets.Read(st, 1).Rune != b) return false; // sąsiad ruszony!
            PillarSockets.Remove(st, 1);
            if (PillarSockets.Filled(st) != 0) return false;
            return Mathf.Approximately(1.5f, 1.5f);
        }
        catch { return false; }
    }

    /// <summary>Starszy słup (jedna runa + level + zasięg) musi odczytać się jako socket 1,
    /// a socket 2 zostaje pusty.</summary>
    static bool PillarLegacyOk()
    {
        try
        {
            var st = new PillarSockets.DictStore();
            // Only the unsuffixed keys are written, as on a single-socket pillar, so Read must map
            // them onto socket 0.
            st.SetInt("mr_slup_rune", 11);
            st.SetInt("mr_slup_level", 3);
            st.SetFloat("mr_slup_radius", 9f);
            // The pool value is written to make the record look like a complete older pillar.
            st.SetFloat("mr_slup_pool", 250f);
            var s0 = PillarSockets.Read(st, 0);
            var s1 = PillarSockets.Read(st, 1);
            // Key keeps the base name for socket 0 and appends "_2" for socket 1, but the pool key
            // stays unsuffixed for both sockets.
            return s0.Rune == 11 && s0.Level == 3 && Mathf.Abs(s0.Radius - 9f) < 0.001f
                && s1.Rune == -1
                && PillarSockets.Key("mr_slup_rune", 0) == "mr_slup_rune"
                && PillarSockets.Key("mr_slup_rune", 1) == "mr_slup_rune_2"
                && PillarSockets.Key("mr_slup_pool", 0) == "mr_slup_pool";  // dzielona
        }
        catch { return false; }
    }

    /// <summary>Dwa znaki na filarze: wysokości slotów, rozstęp pionowy i górna granica;
    /// slot 1 leży wyżej niż slot 2, oba nad podstawą.</summary>
    static bool PillarStackOk()
    {
        // With base 1.5 the two slots are expected at 1.7 and 1.3, which is 0.2 above and below
        // the base.
        float h1 = PillarSockets.GlyphHeight(0, 1.5f, 1.08f);
        float h2 = PillarSockets.GlyphHeight(1, 1.5f, 1.08f);
        const float hg = 0.24000001f;
        const float gap = 0.05f;
        float l1 = PillarSockets.GlyphHeight(0, MagiaPillar.GlyphLocalHeight, 1.08f);
        float l2 = PillarSockets.GlyphHeight(1, MagiaPillar.GlyphLocalHeight, 1.08f);
        if (!(Mathf.Abs(h1 - 1.7f) < 0.001f)) return false;
        if (!(Mathf.Abs(h2 - 1.3f) < 0.001f)) return false;
        // Slot spacing 1.7 − 1.3 = 0.4 must cover glyph height 0.24, gap 0.05 and a further 0.06,
        // which is 0.35 in total.
        if (!(h1 - h2 >= hg + gap + 0.06f)) return false;
        // The top edge of the upper glyph is 1.7 + 0.12 = 1.82, which must stay at or under 1.86.
        if (!(h1 + hg * 0.5f <= 1.86f)) return false;
        // With the real GlyphLocalHeight, slot 0 must still sit above slot 1, and both must sit
        // above the 1.08 passed as the third argument.
        if (!(l1 > l2 && l2 > 1.08f)) return false;
        // Celowanie wysokością z kursora nie istnieje.
        return FindType("MagiaRuniczna.MagiaPillarPiece")?.GetMethod("AimLocalHeight", BindingFlags.Instance | BindingFlags.NonPublic) == null;
    }

    /// <summary>Wiązanie run: para w dowolnej kolejności daje tę samą runę wiązaną,
    /// wpis w store pojawia się dopiero przy pełnej parze i znika po zabraniu.</summary>
    static bool PillarBindOk()
    {
        int a = 7, b = 6;
        // Bindrune must be order-independent: 7 with 6 gives 24 either way.
        if (PillarSockets.Bindrune(a, b) != 24 || PillarSockets.Bindrune(b, a) != 24) return false;
        // Every other pair yields -1: a non-matching pair, an empty partner, or the same rune
        // twice.
        if (PillarSockets.Bindrune(8, b) != -1 || PillarSockets.Bindrune(a, -1) != -1 || PillarSockets.Bindrune(a, a) != -1)
            return false;
        var st = new PillarSockets.DictStore();
        // With only socket 1 filled, no bind key may exist yet; GetInt returns the -1 default.
        PillarSockets.Insert(st, 1, b, 4, 10f, 3, 1L);
        if (st.GetInt("mr_slup_bind", -1) != -1) return false;
        // Filling socket 0 completes the pair, so Insert itself must write the bindrune key.
        PillarSockets.Insert(st, 0, a, 4, 10f, 3, 1L);
        if (st.GetInt("mr_slup_bind", -1) != 24) return false;
        // Removing either rune of the pair must clear the bind key again.
        PillarSockets.Remove(st, 0);
        return st.GetInt("mr_slup_bind", -1) == -1;
    }

    /// <summary>Paczka wpisu przechodzi przez ZPackage bez strat, kopia store'a odczytuje
    /// te same sockety (z właścicielem), a ZdoStore implementuje IStore.</summary>
    static bool PillarRoundTripOk()
    {
        try
        {
            int socket, rune, level, maxSummons;
            float radius;
            // PackSet output is turned into a byte array and wrapped in a new ZPackage, so
            // UnpackSet reads it the way a receiver would.
            var pkg = new ZPackage(PillarSockets.PackSet(1, 14, 4, 37.5f, 2).GetArray());
            PillarSockets.UnpackSet(pkg, out socket, out rune, out level, out radius, out maxSummons);
            if (socket != 1 || rune != 14 || level != 4 || Mathf.Abs(radius - 37.5f) > 0.001f || maxSummons != 2)
                return false;

            var src = new PillarSockets.DictStore();
            PillarSockets.Insert(src, 0, 21, 4, 5f, 3, 11L);
            // Socket 1 is filled from the unpacked values, so a lossy pack would show up in the
            // reads below.
            PillarSockets.Insert(src, 1, rune, level, radius, maxSummons, 12L);
            var copy = new PillarSockets.DictStore();
            // Copying only the raw key/value entries checks that Read needs nothing beyond the
            // stored values, including the owner id.
            foreach (KeyValuePair<string, object> kv in src.D)
                copy.D[kv.Key] = kv.Value;
            var s0 = PillarSockets.Read(copy, 0);
            var s1 = PillarSockets.Read(copy, 1);
            return s0.Rune == 21 && s0.Pid == 11L
                && s1.Rune == rune && s1.MaxSummons == 2 && s1.Pid == 12L
                && typeof(PillarSockets.ZdoStore).GetInterface(typeof(PillarSockets.IStore).Name) != null;
        }
        catch { return false; }
    }

    /// <summary>Znak Dagaz na słupie rysowany jak Othala: kwad z tym samym shaderem,
    /// kolejką, teksturą i kolorem, bez linii, i o tej samej wysokości na słupie.</summary>
    static bool DagazPillarSameAsOthala(StringBuilder sb)
    {
        GameObject go = null;
        try
        {
            go = new GameObject("MR_TestZnakuDagaz");
            // GlyphQuad builds the glyph under go and returns its material, which must be the one
            // on the child MeshRenderer.
            Material mat = RuneOfDagaz.DagazZone.GlyphQuad(go.transform);
            string shaderName;
            Shader shader = FxUtil.FindTransparentShader(out shaderName);
            MeshRenderer mr = go.GetComponentInChildren<MeshRenderer>();
            // The texture check is skipped when the shader has no _MainTex property; there must be
            // no LineRenderer, so the glyph is a quad only.
            bool lookOk = mat != null && mr != null
                && mr.sharedMaterial == mat
                && go.GetComponentInChildren<LineRenderer>() == null
                && mat.shader == shader
                && mat.renderQueue == 3004
                && (!mat.HasProperty("_MainTex") || mat.mainTexture == MagiaRuneGlyphs.Texture(MagiaRuneId.Dagaz))
                && RuneOfDagaz.DagazZone.GlyphMatColor == RuneOfShelter.RuneVisual.GlyphColor;

            float dagazSize = 1.1999999f;
            float othalaSize = 0.66f;
            // Visible height is size × FitFor; Dagaz at 1.2 and Othala at 0.66 must come out
            // within 0.01 of each other, and above 0.2.
            float dagazH = dagazSize * PillarSockets.FitFor(MagiaRuneId.Dagaz, dagazSize);
            float othalaH = othalaSize * PillarSockets.FitFor(MagiaRuneId.Shelter, othalaSize);
            bool sizeOk = Mathf.Abs(dagazH - othalaH) < 0.01f && dagazH > 0.2f;

            // Shader, queue and both heights are logged so that a failed comparison can be read
            // from the log; mat is null-checked first.
            MagiaRunicznaPlugin.Log?.LogInfo("Znak Dagaz na słupie (0.36.166): shader " + (mat != null ? mat.shader.name : "-")
                + ", kolejka " + (mat != null ? mat.renderQueue : -1)
                + ", wysokość kwadu na słupie " + dagazH.ToString("0.000")
                + " m (Othala " + othalaH.ToString("0.000") + " m)");
            return lookOk && sizeOk;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSmokeTest.DagazPillarSameAsOthala", ex);
            return false;
        }
        finally
        {
            // Cleanup sits in finally so the test object is removed even when an assertion throws;
            // Unity's Destroy takes effect at frame end.
            if (go != null) UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>Panel stacji (krąg): zakładki, geometria kręgu i list po lewej na trzech
    /// rozdzielczościach, postęp wytwarzania, kropki i kolor kuli.</summary>
    static bool KragV11Ok()
    {
        // Tab titles are checked by exact text and order.
        bool ok = MagiaRuneStationPanel.Tabs.Length == 4
            && MagiaRuneStationPanel.Tabs[0] == "Tworzenie"
            && MagiaRuneStationPanel.Tabs[1] == "Nasycanie"
            && MagiaRuneStationPanel.Tabs[2] == "Przemiana"
            && MagiaRuneStationPanel.Tabs[3] == "Zaklinanie";

        // Three screen sizes, 1024×737, 1920×1080 and 2560×1440, are paired by index.
        float[] widths = { 1024f, 1920f, 2560f };
        float[] heights = { 737f, 1080f, 1440f };
        for (int i = 0; i < widths.Length; i++)
        {
            float s = OdynPanelStyle.Scale(widths[i], heights[i], 1f);
            var geo = MagiaRuneStationPanel.GeoFor(widths[i], heights[i], s);
            var lay = MagiaRuneStationPanel.Compute(widths[i], heights[i], s);
            // Both points C ± Sep on the circle geometry must fall inside the right-hand area.
            ok &= MagiaRuneStationPanel.GeoOk(geo)
                && lay.Right.Contains(new Vector2(geo.C.x, geo.C.y - geo.Sep))
                && lay.Right.Contains(new Vector2(geo.C.x, geo.C.y + geo.Sep));

            // Pierścień z ikonami mieści się w prawym polu z marginesem 4 px.
            float icon = MagiaRuneStationPanel.RingIcon(lay.Right, s);
            // The ring's reach counts three quarters of an icon beyond the ring radius, and each
            // side must keep a 4 px margin.
            float reach = MagiaRuneStationPanel.RingR(lay.Right, s) + icon * 0.75f;
            Vector2 center = lay.Right.center;
            ok &= center.y - reach >= lay.Right.y + 4f
                && center.y + reach <= lay.Right.yMax - 4f
                && center.x - reach >= lay.Right.x + 4f
                && center.x + reach <= lay.Right.xMax - 4f;

            // List rows start 10·s below the left area's top; the craft list uses a 66·s row
            // parameter.
            float top = lay.Left.y + 10f * s;
            ok &= MagiaRuneStationPanel.RectsOk(lay.Left, MagiaRuneStationPanel.LeftCraftRects(lay.Left, top, s, 66f * s), s);
            ok &= MagiaRuneStationPanel.RectsOk(lay.Left, MagiaRuneStationPanel.LeftChargeRects(lay.Left, top, s), s);
            // The orb radius must leave at least 20·s inside OrbC, and the point OrbC + 70·s from
            // the circle centre must still be in the right area.
            ok &= MagiaRuneStationPanel.ChargeOrbR(geo.OrbC) < geo.OrbC - 20f * s
                && lay.Right.Contains(new Vector2(center.x, geo.C.y + geo.OrbC + 70f * s));
        }

        // Expected progress values are 0 for (-1, 5), 0.5 for (1, 1.75) and 1 for (1, 9), so the
        // result stays within 0..1.
        ok &= MagiaRuneStationPanel.CraftProgress(-1f, 5f) == 0f
            && Mathf.Abs(MagiaRuneStationPanel.CraftProgress(1f, 1.75f) - 0.5f) < 0.001f
            && MagiaRuneStationPanel.CraftProgress(1f, 9f) == 1f;
        // At 0.45 only dot 0 is lit, and at 1 dot 1 is lit as well.
        ok &= MagiaRuneStationPanel.DotLit(0, 0.45f)
            && !MagiaRuneStationPanel.DotLit(2, 0.45f)
            && !MagiaRuneStationPanel.DotLit(1, 0.45f)
            && MagiaRuneStationPanel.DotLit(1, 1f);
        Color orb = MagiaRuneStationPanel.OrbFill;
        // Blue may not exceed red or green in the orb fill.
        ok &= orb.b <= orb.r && orb.b <= orb.g;
        return ok;
    }

    /// <summary>Układ panelu bez nakładania się, tekst brakujących składników i blokady wytwarzania.</summary>
    static bool KragPanelOk()
    {
        bool ok = true;
        float[] widths = { 1024f, 1920f, 2560f };
        float[] heights = { 737f, 1080f, 1440f };
        for (int i = 0; i < widths.Length; i++)
        {
            // Scale is computed here as height/1080 clamped to 1..1.55, so the three sizes give 1,
            // 1 and about 1.333.
            float s = Mathf.Clamp(heights[i] / 1080f, 1f, 1.55f);
            var lay = MagiaRuneStationPanel.Compute(widths[i], heights[i], s);
            ok &= !lay.Left.Overlaps(lay.Right) && !lay.Header.Overlaps(lay.Left) && !lay.Header.Overlaps(lay.Right);
            // A 0.5 px tolerance absorbs float rounding at the panel edges; minimum sizes are 380
            // high for the left area and 400 wide for the right.
            ok &= lay.Left.yMax <= lay.Panel.yMax + 0.5f
                && lay.Right.yMax <= lay.Panel.yMax + 0.5f
                && lay.Right.xMax <= lay.Panel.xMax + 0.5f
                && lay.Left.height >= 380f
                && lay.Right.width >= 400f;
        }

        var recipe = MagiaAmulet.RecipeFor(MagiaRuneId.Fehu);
        // The have-count lambda returns 1 for Amber and 2 for everything else; names pass through
        // unchanged, so the expected text lists only two short components.
        string missing = MagiaRuneStationPanel.MissingText(recipe, pf => pf == "Amber" ? 1 : 2, pf => pf);
        // With 99 of everything nothing is missing, and the text is the empty string.
        ok &= missing == "Brakuje: Resin 3, GreydwarfEye 3"
            && MagiaRuneStationPanel.MissingText(recipe, pf => 99, pf => pf) == "";
        // CraftBlock returns null when crafting may go ahead; of the three flag sets, only (true,
        // false, true, true) is allowed.
        ok &= MagiaRuneStationPanel.CraftBlock(true, true, true, true) != null
            && MagiaRuneStationPanel.CraftBlock(true, false, false, true) != null
            && MagiaRuneStationPanel.CraftBlock(true, false, true, true) == null;
        ok &= MagiaRuneStationPanel.FirstLoose(null) is null;
        return ok;
    }

    /// <summary>Siatka stacji: blat na szczycie patrzy tylko w górę, środek blatu nie ma ścian
    /// odwróconych w dół; materiały stacji i amuletu ustawione jak trzeba.</summary>
    static bool StationTopOk()
    {
        try
        {
            // A null mesh fails at once rather than throwing further down.
            Mesh mesh = MagiaRuneStation.LoadMesh();
            if (mesh == null) return false;
            Vector3[] normals = mesh.normals;
            Vector3[] verts = mesh.vertices;
            int[] tris = mesh.triangles;
            float top = mesh.bounds.max.y;
            int upFaces = 0;
            int badFaces = 0;
            for (int t = 0; t < tris.Length; t += 3)
            {
                Vector3 p0 = verts[tris[t]];
                Vector3 p1 = verts[tris[t + 1]];
                Vector3 p2 = verts[tris[t + 2]];
                // The face normal comes from the winding order and is not normalised; only its
                // sign and its y are used.
                Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);

                bool inner = true;
                for (int k = 0; k < 3; k++)
                {
                    Vector3 v = verts[tris[t + k]];
                    // A face counts as inner only if all three vertices lie within 0.285 of the
                    // vertical axis and at or above y = 0.05.
                    if (new Vector2(v.x, v.z).magnitude > 0.285f || v.y < 0.05f) inner = false;
                }
                // Faces with near-zero n.y are vertical and are skipped; an inner face that points
                // down is a fault.
                if (inner && Mathf.Abs(n.y) > 1e-07f && n.y < 0f) badFaces++;

                // Faces lying entirely at the mesh top must wind upward, and their first vertex
                // normal must have y above 0.9; any other top face is a fault.
                if (p0.y >= top - 0.001f && p1.y >= top - 0.001f && p2.y >= top - 0.001f)
                {
                    if (n.y > 0f && normals[tris[t]].y > 0.9f) upFaces++;
                    else badFaces++;
                }
            }

            // When the station is not registered, the shader check passes automatically.
            bool stationShaderOk = MagiaRuneStation.ShaderUsed == "Legacy Shaders/VertexLit" || !MagiaRuneStation.Registered;
            bool amuletMatsOk = !MagiaAmulet.Registered
                || (MagiaAmulet.LitMat != null && MagiaAmulet.DimMat != null
                    && MagiaAmulet.LitMat != MagiaAmulet.DimMat
                    && MagiaAmulet.ShaderUsed.Contains("VertexLit"));
            // The lit material's emission must be strongly red with little green, and Mats(true)
            // must return two materials.
            bool amuletGlowOk = !MagiaAmulet.Registered
                || (MagiaAmulet.BulbTris > 20
                    && MagiaAmulet.LitMat.HasProperty("_Emission")
                    && MagiaAmulet.LitMat.GetColor("_Emission").r > 0.8f
                    && MagiaAmulet.LitMat.GetColor("_Emission").g < 0.2f
                    && MagiaAmulet.Mats(true).Length == 2);
            // Passing needs more than 30 correct top faces and no faulty face at all.
            return upFaces > 30 && badFaces == 0 && stationShaderOk && amuletMatsOk && amuletGlowOk;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSmokeTest.StationTopOk", ex);
            return false;
        }
    }

    /// <summary>Przelew Gebo z amuletu: budżet, koszt ładunku, miejsce w amulecie i opis.</summary>
    static bool GeboTransferOk()
    {
        // Budget for (100, 100, 0.25) is 0.5, and a charge of 10 costs 1.
        bool basic = Mathf.Abs(MagiaAmuletPassive.GeboBudget(100f, 100f, 0.25f) - 0.5f) < 0.001f
            && Mathf.Abs(MagiaAmuletPassive.GeboChargeCost(10f) - 1f) < 0.001f;
        // A giver at 4 or 5 gives nothing, while one at 5.5 gives 0.5.
        bool lowGiver = MagiaAmuletPassive.GeboBudget(5f, 100f, 1f) == 0f
            && MagiaAmuletPassive.GeboBudget(4f, 100f, 1f) == 0f
            && Mathf.Abs(MagiaAmuletPassive.GeboBudget(5.5f, 100f, 1f) - 0.5f) < 0.001f;
        // A taker argument of 0 gets nothing, but 0.05 already allows the full 0.5.
        bool fullTaker = MagiaAmuletPassive.GeboBudget(100f, 0f, 1f) == 0f
            && Mathf.Abs(MagiaAmuletPassive.GeboBudget(100f, 0.05f, 1f) - 0.5f) < 0.001f;
        // Room is 240 − 150 = 90, a full amulet has none, and a capacity of 0 yields a value above
        // 1000; PillarGift at 150 is 0.
        bool room = Mathf.Abs(RuneOfGebo.GeboFeed.AmuletRoom(150f, 240f) - 90f) < 0.001f
            && RuneOfGebo.GeboFeed.AmuletRoom(240f, 240f) == 0f
            && RuneOfGebo.GeboFeed.AmuletRoom(500f, 0f) > 1000f
            && RuneOfGebo.GeboFeed.PillarGift(150f, 1f) == 0f;
        // The expected text depends on both toggles being on at run time.
        bool text = MagiaAmuletPassive.Describe(MagiaRuneId.Gebo)
            .Contains(MagiaEnchantPolicy.On && MagiaGeboFlow.On ? "10 Y" : "10 eitru");
        return basic && lowGiver && fullTaker && room && text;
    }

    /// <summary>Takt podawania Gebo: sloty -11/-12 odpalają, zbyt wcześnie nie; dozwolone cele
    /// i metody AddPoured na strefach Ingwaz i Gebo.</summary>
    static bool GeboFeedOk()
    {
        // Każdy przebieg na sesję bierze nowy czas, żeby nie trafić na stare znaczniki.
        float now = 100000f + 1000f * ++s_geboRuns;
        // Slots -11 and -12 keep separate timers. The calls run in && order and each successful
        // tick starts a new wait, so 0.1 later is refused and 0.6 later is due.
        bool tick = RuneOfGebo.GeboFeed.TickDue(-11, now)
            && RuneOfGebo.GeboFeed.TickDue(-12, now)
            && !RuneOfGebo.GeboFeed.TickDue(-11, now + 0.1f)
            && RuneOfGebo.GeboFeed.TickDue(-11, now + 0.6f);
        bool targets = RuneOfGebo.GeboFeed.TargetAllowed(true, false)
            && RuneOfGebo.GeboFeed.TargetAllowed(true, true)
            && !RuneOfGebo.GeboFeed.TargetAllowed(false, false);
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // The hooks are checked by name only, on public and non-public instance methods.
        bool hooks = typeof(RuneOfIngwaz.IngwazZone).GetMethod("AddPoured", flags) != null
            && typeof(RuneOfGebo.GeboZone).GetMethod("AddPoured", flags) != null;
        return tick && targets && hooks;
    }

    /// <summary>Uczciwe rozliczenie puli słupa: kto płaci pierwszy, kto ma własną pulę,
    /// i wynik Reconcile w granicach 0..limitu.</summary>
    static bool PillarFairTest()
    {
        try
        {
            PillarRune paying;
            // TryGetValue leaves the out value null when the rune is missing, which the null check
            // turns into a failure.
            PillarRune.All.TryGetValue(MagiaRuneId.Berkano, out paying);
            PillarRune pooled;
            PillarRune.All.TryGetValue(MagiaRuneId.Gebo, out pooled);
            if (paying == null || pooled == null) return false;

            // Berkano must pay first without its own pool; Gebo must be the reverse.
            bool roles = MagiaPillarPiece.PaysFirst(paying) && !MagiaPillarPiece.PaysFirst(pooled)
                && MagiaPillarPiece.OwnPool(pooled) && !MagiaPillarPiece.OwnPool(paying);
            // Traced cases: (105, 100, 105, 0, 600) gives 100, (50, 70, 50, 0, 600) gives 70, and
            // with -1 as third argument 55 stays 55 while a fourth argument of 100 yields 0.
            bool down = Mathf.Abs(MagiaPillarPiece.Reconcile(105f, 100f, 105f, 0f, 600f) - 100f) < 0.001f;
            bool up = Mathf.Abs(MagiaPillarPiece.Reconcile(50f, 70f, 50f, 0f, 600f) - 70f) < 0.001f;
            bool fresh = Mathf.Abs(MagiaPillarPiece.Reconcile(0f, 55f, -1f, 0f, 600f) - 55f) < 0.001f
                && Mathf.Abs(MagiaPillarPiece.Reconcile(0f, 100f, -1f, 100f, 600f)) < 0.001f;
            // Results are held within 0..600: one case drops to 0 and another stays at the 600
            // cap.
            bool bounds = MagiaPillarPiece.Reconcile(1f, 0f, 10f, 0f, 600f) == 0f
                && MagiaPillarPiece.Reconcile(600f, 50f, 0f, 0f, 600f) == 600f;
            return roles && down && up && fresh && bounds;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSmokeTest.PillarFairTest", ex);
            return false;
        }
    }

    /// <summary>Limit puli słupa zasilanego Gebo: 600 bez, 1000 z nim.</summary>
    static bool PillarGeboCapTest()
    {
        try
        {
            PillarRune rune;
            PillarRune.All.TryGetValue(MagiaRuneId.Ingwaz, out rune);
            // Ingwaz must have its own pool and not be a store rune; with the 1000 cap, 300 and
            // 900 clamp to 1000 while 100 and 250 give 350.
            return rune != null && !rune.Store && MagiaPillarPiece.OwnPool(rune)
                && MagiaPillarPiece.CapFor(false) == 600f
                && MagiaPillarPiece.CapFor(true) == 1000f
                && Mathf.Abs(MagiaPillarPiece.Reconcile(300f, 900f, -1f, 0f, MagiaPillarPiece.CapFor(true)) - 1000f) < 0.001f
                && Mathf.Abs(MagiaPillarPiece.Reconcile(100f, 250f, -1f, 0f, MagiaPillarPiece.CapFor(true)) - 350f) < 0.001f;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSmokeTest.PillarGeboCapTest", ex);
            return false;
        }
    }

    /// <summary>Zasilanie słupa: szybko do 60, potem wolniej do 100, pełny nic nie bierze.</summary>
    static bool PillarFeedTest()
    {
        try
        {
            float pool = 0f;
            int fastSteps = 0;
            // Each step stands for 0.5 s; the step cap keeps the loop finite if a gift ever comes
            // back as zero.
            while (pool < 59.99f && fastSteps < 100)
            {
                pool += RuneOfGebo.GeboFeed.PillarGift(pool, 0.5f);
                fastSteps++;
            }
            // Reaching 60 may take at most 3 s, which is six steps.
            bool fastOk = fastSteps * 0.5f <= 3.001f;

            float afterFast = pool;
            int slowSteps = 0;
            while (pool < 99.99f && slowSteps < 200)
            {
                pool += RuneOfGebo.GeboFeed.PillarGift(pool, 0.5f);
                slowSteps++;
            }
            // The slow phase must take about (100 − afterFast)/3 seconds; from 60 that is about
            // 13.3 s, or roughly 27 steps, within 0.6 s.
            bool slowOk = Mathf.Abs(slowSteps * 0.5f - (100f - afterFast) / 3f) < 0.6f;
            bool fullOk = RuneOfGebo.GeboFeed.PillarGift(100f, 0.5f) == 0f;
            // The pillar target rule differs from TargetAllowed: the pair (true, true) is refused
            // here.
            bool targetOk = !RuneOfGebo.GeboFeed.PillarTargetAllowed(true, true)
                && RuneOfGebo.GeboFeed.PillarTargetAllowed(true, false);
            return fastOk && slowOk && fullOk && targetOk;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSmokeTest.PillarFeedTest", ex);
            return false;
        }
    }

    /// <summary>Duch skoku Raidho ma kształt i części, a panel portalu ma pełne ShowList.</summary>
    static bool BlinkGhostOk()
    {
        try
        {
            Type blink = FindType("RuneOfRaidho.RaidhoBlink");
            // Both ghost helpers are private static members found by reflection, so a rename makes
            // this test fail.
            MethodInfo ghostShape = blink?.GetMethod("GhostShape", BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo ghostPart = blink?.GetMethod("GhostPart", BindingFlags.Static | BindingFlags.NonPublic);
            int methodCount = typeof(MagiaPortalPanel).GetMethods().Length;
            // ShowList must exist with exactly this nine-parameter signature.
            bool showList = typeof(MagiaPortalPanel).GetMethod("ShowList", new[]
            {
                typeof(string), typeof(List<MagiaPortalPanel.Entry>), typeof(Action<int>), typeof(string),
                typeof(Action), typeof(Func<bool>), typeof(string), typeof(string), typeof(string)
            }) != null;
            // GhostShape, called with a single null argument, must return false.
            bool ghostOk = ghostShape != null && ghostPart != null && !(bool)ghostShape.Invoke(null, new object[1]);
            return ghostOk && showList && methodCount > 0;
        }
        catch { return false; }
    }

    /// <summary>Trzymanie rozproszenia: inna runa przejmuje dopiero po 3 klatkach.</summary>
    static bool DispelHoldStickyOk()
    {
        // No holder lets anyone take over, and the same rune may always take; a different rune is
        // refused at +0 and +2 frames but allowed at +3.
        return MagiaDispelHold.OtherMayTake(null, 0, "Ingwaz", 100)
            && MagiaDispelHold.OtherMayTake("Ingwaz", 100, "Ingwaz", 101)
            && !MagiaDispelHold.OtherMayTake("Ingwaz", 100, "Kenaz", 100)
            && !MagiaDispelHold.OtherMayTake("Ingwaz", 100, "Kenaz", 102)
            && MagiaDispelHold.OtherMayTake("Ingwaz", 100, "Kenaz", 103);
    }

    static bool ChargesTiwazOk()
    {
        try
        {
            // SpeedOf must return 16 unchanged, and the Tiwaz shot core must be recognised.
            return Mathf.Approximately(16f, 16f)
                && MagiaPeerLook.SpeedOf(16f) == 16f
                && MagiaPeerLook.IsTiwaz(RuneOfTiwaz.TiwazShot.Core);
        }
        catch { return false; }
    }

    internal static bool AnyLocHas(string lang, string token)
    {
        try
        {
            // Localizations is a non-public field, read via AccessTools and treated as a
            // non-generic IDictionary so its exact type does not matter.
            var field = HarmonyLib.AccessTools.Field(typeof(Jotunn.Managers.LocalizationManager), "Localizations");
            var dict = field != null ? field.GetValue(Jotunn.Managers.LocalizationManager.Instance) as IDictionary : null;
            if (dict != null)
                foreach (var loc in dict.Values)
                    if (loc is Jotunn.Entities.CustomLocalization cl && cl.Contains(lang, token)) return true;
        }
        catch (Exception ex) { MagiaLog.Site("MagiaSmokeTest.AnyLocHas", ex); }
        // Any failure to reach the table, or no match at all, gives false.
        return false;
    }

    /// <summary>Wszystkie typy zestawu dają się załadować, a zestaw nie wymaga System.ValueTuple.</summary>
    internal static bool AllTypesLoadOk()
    {
        try
        {
            Assembly asm = typeof(MagiaSmokeTest).Assembly;
            // Merely referencing System.ValueTuple fails the test.
            foreach (AssemblyName refName in asm.GetReferencedAssemblies())
                if (refName.Name == "System.ValueTuple") return false;
            // GetTypes throws if any type in the assembly cannot load, and the catch turns that
            // into false.
            foreach (Type t in asm.GetTypes())
                typeof(MonoBehaviour).IsAssignableFrom(t);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Rój nietoperzy: kształt trafienia, orbita, liczba w roju, HP i dostępność na kole.</summary>
    static bool BatSwarmOk()
    {
        // Start with 30 slash and 5 fire damage.
        var hit = new HitData();
        hit.m_damage.m_slash = 30f;
        hit.m_damage.m_fire = 5f;
        RuneOfAlgiz.BatSwarm.ShapeHit(hit);

        var first = RuneOfAlgiz.BatSwarm.OrbitPoint(Vector3.zero, 0, 4, 0f);
        var opposite = RuneOfAlgiz.BatSwarm.OrbitPoint(Vector3.zero, 2, 4, 0f);
        // After ShapeHit the total must be 7, all of it pierce. RollCount maps 0, 0.5 and 0.999 to
        // 4, 5 and 6. Bats must be missing from Available(4) and from WheelKinds(1), but present
        // in WheelKinds(2).
        return RuneOfAlgiz.BatSwarm.RollCount(0f) == 4
            && RuneOfAlgiz.BatSwarm.RollCount(0.999f) == 6
            && RuneOfAlgiz.BatSwarm.RollCount(0.5f) == 5
            && RuneOfAlgiz.RuneOfAlgizPlugin.HpForCharge(RuneOfAlgiz.SummonKind.Bat, 3, 1f) == 20f
            && Mathf.Abs(hit.m_damage.GetTotalDamage() - 7f) < 0.001f
            && hit.m_damage.m_pierce == 7f
            && Mathf.Abs(Vector3.Distance(first, opposite) - 8f) < 0.01f
            && !RuneOfAlgiz.SummonTypes.Available(4).Contains(RuneOfAlgiz.SummonKind.Bat)
            && RuneOfAlgiz.SummonTypes.WheelKinds(2).Contains(RuneOfAlgiz.SummonKind.Bat)
            && !RuneOfAlgiz.SummonTypes.WheelKinds(1).Contains(RuneOfAlgiz.SummonKind.Bat);
    }

    /// <summary>Dwukościowe IK ramienia: dłoń trafia w cel, łokieć w tym samym miejscu
    /// niezależnie od obrotu ramienia.</summary>
    static bool ArmStable()
    {
        // Every created object is kept here so that finally can destroy it even after an
        // exception.
        var created = new List<GameObject>();
        try
        {
            var target = new Vector3(0.25f, 0.1f, 0.3f);
            var pole = new Vector3(0.2f, -0.4f, 0f);
            Vector3 firstElbow = Vector3.zero;
            bool ok = true;
            for (int i = 0; i < 3; i++)
            {
                var upper = new GameObject("smk_ua");
                var lower = new GameObject("smk_la");
                var hand = new GameObject("smk_h");
                created.Add(upper);
                created.Add(lower);
                created.Add(hand);
                // Bone lengths are 0.3 and 0.28, and the target lies about 0.40 from the shoulder,
                // so it is within reach.
                lower.transform.SetParent(upper.transform, false);
                lower.transform.localPosition = new Vector3(0f, -0.3f, 0f);
                hand.transform.SetParent(lower.transform, false);
                hand.transform.localPosition = new Vector3(0f, -0.28f, 0f);
                // Each pass uses a different upper-arm rotation: (0, 0, 0), (25, 40, 15) and (50,
                // 80, 30).
                upper.transform.rotation = Quaternion.Euler(i * 25f, i * 40f, i * 15f);

                MagiaDrawSketch.SolveTwoBone(upper.transform, lower.transform, hand.transform, target, pole);
                ok &= Vector3.Distance(hand.transform.position, target) < 0.01f;
                // The elbow from the first pass is the reference, and later passes must land
                // within 0.005 of it.
                if (i == 0)
                    firstElbow = lower.transform.position;
                else
                    ok &= Vector3.Distance(lower.transform.position, firstElbow) < 0.005f;
            }
            return ok;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSmokeTest.ArmStable", ex);
            return false;
        }
        finally
        {
            foreach (var go in created)
                if (go != null) UnityEngine.Object.Destroy(go);
        }
    }

    /// <summary>Amulet domyślnie włączony; wyłączenie i ponowne włączenie działa.</summary>
    static bool AmuletToggleOk()
    {
        try
        {
            // A fresh ItemData has no saved state, so the first IsOn shows the default.
            var item = new ItemDrop.ItemData();
            bool onByDefault = MagiaAmuletWear.IsOn(item);
            MagiaAmuletWear.SetOn(item, false);
            bool off = !MagiaAmuletWear.IsOn(item);
            MagiaAmuletWear.SetOn(item, true);
            bool onAgain = MagiaAmuletWear.IsOn(item);
            return onByDefault && off && onAgain;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSmokeTest.AmuletToggleOk", ex);
            return false;
        }
    }

    /// <summary>Księga run: wszystkie ikony warstw to ta sama ikona, także w prefabie.</summary>
    static bool BookDiscIconsOk()
    {
        try
        {
            // Four empty icon slots; ApplyDiscIcons must fill them, and slots 0 and 3 must hold
            // the book icon.
            var shared = new ItemDrop.ItemData.SharedData { m_icons = new Sprite[4] };
            MagiaBookItem.ApplyDiscIcons(shared);
            Sprite icon = MagiaBookIcon.For(MagiaBookItem.IconRune, false);
            bool ok = icon != null && shared.m_icons.Length == 4
                && shared.m_icons[0] == icon && shared.m_icons[3] == icon;

            // The prefab check runs only when ObjectDB exists and the prefab is registered;
            // otherwise the shared-data check alone decides.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_KsiegaRun") : null;
            if (prefab != null)
            {
                Sprite[] icons = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
                ok &= icons != null && icons.Length != 0 && icons[0] == icon;
            }
            return ok;
        }
        catch (Exception ex)
        {
            MagiaLog.Site("MagiaSmokeTest.BookDiscIconsOk", ex);
            return false;
        }
    }
}
}

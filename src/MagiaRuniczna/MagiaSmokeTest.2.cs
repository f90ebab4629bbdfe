/*
 * Runs smoke checks, each returning true when the behaviour it probes matches fixed expected
 * values. The checks cover pillar socket storage and layout, station panel helpers, Gebo transfer
 * and feed arithmetic, summon and arm maths, localization lookup, and item icon and toggle state.
 * Most build their own fixtures, such as an in-memory DictStore, throwaway GameObjects or a fresh
 * ItemData, so results do not depend on live world objects. Checks wrapped in try report any
 * exception through MagiaLog.Site with a site tag and then return false. GameObjects created along
 * the way are destroyed in finally blocks, so a failing check does not leave them in the scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using RuneOfAlgiz;
using RuneOfDagaz;
using RuneOfGebo;
using RuneOfIngwaz;
using RuneOfTiwaz;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static partial class MagiaSmokeTest
    {
        // ---------- TEST FILARU RUN ----------

        private static bool PillarSocketInsertRemoveOk()
        {
            // Any exception from the socket helpers counts as a failure rather than aborting the
            // whole smoke run.
            try
            {
                // An in-memory store stands in for networked object data, so inserts and reads can
                // be checked without a spawned pillar.
                PillarSockets.DictStore d = new PillarSockets.DictStore();
                int a = (int)MagiaRuneId.Dance, b = (int)MagiaRuneId.Raidho;
                // The trailing arguments after the radius are max summons and the owner pid, which
                // Read returns later as MaxSummons and Pid.
                if (!PillarSockets.Insert(d, 0, a, 4, 10f, 3, 7L)) return false;
                if (PillarSockets.Filled(d) != 1) return false;
                // The same rune in a second socket must be refused, so a successful Insert here
                // fails the test.
                if (PillarSockets.Insert(d, 1, a, 4, 10f, 3, 7L)) return false;        // ten sam duch w dwóch gniazdach?
                if (!PillarSockets.Insert(d, 1, b, 3, 8f, 3, 7L)) return false;
                if (PillarSockets.Filled(d) != 2) return false;

                // State.Rune is read back per socket index, which shows that socket 1 keeps its
                // own level and radius rather than sharing socket 0's.
                PillarSockets.State s0 = PillarSockets.Read(d, 0), s1 = PillarSockets.Read(d, 1);
                if (s0.Rune != a || s1.Rune != b || s1.Level != 3 || Mathf.Abs(s1.Radius - 8f) > 0.001f) return false;

                // Removing socket 0 must clear only that socket: it reads back as rune -1 while
                // socket 1 keeps its rune.
                PillarSockets.Remove(d, 0);
                if (PillarSockets.Read(d, 0).Rune != -1 || PillarSockets.Read(d, 1).Rune != b) return false;
                PillarSockets.Remove(d, 1);
                if (PillarSockets.Filled(d) != 0) return false;
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Pillar#L266", e); return false; }
        }

        /// <summary>
        /// Checks that data saved under unsuffixed keys still loads, so pillars stored before a
        /// second socket existed stay readable.
        /// </summary>
        private static bool PillarLegacyOk()
        {
            try
            {
                // zapis bez przyrostka czyta się jak pierwsze gniazdo; drugie gniazdo używa przyrostka
                PillarSockets.DictStore d = new PillarSockets.DictStore();
                // Only base keys are written, as an older single-socket record would have them.
                d.SetInt("mr_slup_rune", (int)MagiaRuneId.Jeran);
                d.SetInt("mr_slup_level", 3);
                d.SetFloat("mr_slup_radius", 9f);
                d.SetFloat("mr_slup_pool", 250f);
                // Socket 1 must read as empty (rune -1), because its keys carry the "_2" suffix
                // and none were written.
                PillarSockets.State s0 = PillarSockets.Read(d, 0), s1 = PillarSockets.Read(d, 1);
                // Key leaves socket 0 names unchanged and appends "_2" for socket 1, so
                // "mr_slup_rune" becomes "mr_slup_rune_2".
                return s0.Rune == (int)MagiaRuneId.Jeran && s0.Level == 3 && Mathf.Abs(s0.Radius - 9f) < 0.001f && s1.Rune == -1
                    && PillarSockets.Key("mr_slup_rune", 0) == "mr_slup_rune" && PillarSockets.Key("mr_slup_rune", 1) == "mr_slup_rune_2"
                    && PillarSockets.Key("mr_slup_pool", 0) == "mr_slup_pool";
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Pillar#L283", e); return false; }
        }

        /// <summary>
        /// GlyphHeight(index, base, third argument) is expected to give 1.7 for socket 0 and 1.3
        /// for socket 1 at base 1.5, which is 0.2 either side of the base.
        /// </summary>
        private static bool PillarStackOk()
        {
            // h0 and h1 use a fixed base of 1.5, while g0 and g1 use the pillar's real glyph
            // height.
            float h0 = PillarSockets.GlyphHeight(0, 1.5f, 1.08f), h1 = PillarSockets.GlyphHeight(1, 1.5f, 1.08f);
            // The glyph quad height used for the overlap and top-clearance checks.
            float glyph = 0.24000001f;
            float g0 = PillarSockets.GlyphHeight(0, MagiaPillar.GlyphLocalHeight, 1.08f);
            float g1 = PillarSockets.GlyphHeight(1, MagiaPillar.GlyphLocalHeight, 1.08f);
            // Worked numbers: h0 - h1 = 0.4 passes the gap check, since 0.4 ≥ 0.24 + 0.05 + 0.06 =
            // 0.35.
            if (!(Mathf.Abs(h0 - 1.7f) < 0.001f && Mathf.Abs(h1 - 1.3f) < 0.001f)) return false;
            if (!(h0 - h1 >= glyph + 0.05f + 0.06f)) return false;                  // nie nachodzą (wzornik + przerwa)
            // The upper glyph's top edge is 1.7 + 0.12 = 1.82, which must stay at or below 1.86.
            if (!(h0 + glyph * 0.5f <= 1.86f)) return false;
            // With the real base, socket 0 must sit above socket 1 and both must stay above 1.08.
            if (!(g0 > g1 && g1 > 1.08f)) return false;
            // Passes only if MagiaPillarPiece has no private instance AimLocalHeight, or if the
            // type is not found at all, since the null-conditional then yields null.
            return FindType("MagiaRuniczna.MagiaPillarPiece")?.GetMethod("AimLocalHeight",
                BindingFlags.NonPublic | BindingFlags.Instance) == null;
        }

        /// <summary>
        /// Bindrune must give 24 for Wunjo and Gebo in either order, and -1 for any other pair, an
        /// empty socket (-1) or the same rune twice.
        /// </summary>
        private static bool PillarBindOk()
        {
            // The variable named hagalaz holds the Dance id, so the second check pairs Dance with
            // Gebo.
            int wunjo = (int)MagiaRuneId.Wunjo, gebo = (int)MagiaRuneId.Gebo, hagalaz = (int)MagiaRuneId.Dance;
            if (PillarSockets.Bindrune(wunjo, gebo) != 24 || PillarSockets.Bindrune(gebo, wunjo) != 24) return false;
            if (PillarSockets.Bindrune(hagalaz, gebo) != -1 || PillarSockets.Bindrune(wunjo, -1) != -1 || PillarSockets.Bindrune(wunjo, wunjo) != -1) return false;

            PillarSockets.DictStore d = new PillarSockets.DictStore();
            // Socket 1 is filled first on purpose, to show the bind key is set whichever socket
            // completes the pair.
            PillarSockets.Insert(d, 1, gebo, 4, 10f, 3, 1L);                          // tylko jedno gniazdo — spinki jeszcze nie ma
            if (d.GetInt("mr_slup_bind", -1) != -1) return false;
            PillarSockets.Insert(d, 0, wunjo, 4, 10f, 3, 1L);                         // drugie gniazdo: Wunjo + Gebo → spinka
            if (d.GetInt("mr_slup_bind", -1) != 24) return false;
            // The bind entry must go back to -1 once either rune is removed, not keep a stale
            // value.
            PillarSockets.Remove(d, 0);                                              // po zdjęciu jednej runy spinka znika
            return d.GetInt("mr_slup_bind", -1) == -1;
        }

        /// <summary>
        /// Covers two paths: the network packet pack and unpack, and a raw copy of every stored key
        /// as a sync would deliver it.
        /// </summary>
        private static bool PillarRoundTripOk()
        {
            try
            {
                // The array is copied into a new ZPackage, so unpacking reads fresh bytes rather
                // than the writer's cursor state.
                PillarSockets.UnpackSet(new ZPackage(PillarSockets.PackSet(1, (int)MagiaRuneId.Algiz, 4, 37.5f, 2).GetArray()),
                                        out int sock, out int rune, out int lvl, out float radius, out int maxSummons);
                // The 37.5 radius must survive the round trip within 0.001.
                if (sock != 1 || rune != (int)MagiaRuneId.Algiz || lvl != 4 || Mathf.Abs(radius - 37.5f) > 0.001f || maxSummons != 2) return false;

                PillarSockets.DictStore src = new PillarSockets.DictStore();
                PillarSockets.Insert(src, 0, (int)MagiaRuneId.Ingwaz, 4, 5f, 3, 11L);
                PillarSockets.Insert(src, 1, rune, lvl, radius, maxSummons, 12L);

                PillarSockets.DictStore dst = new PillarSockets.DictStore();
                // A raw key-by-key copy; the pids 11 and 12 must stay bound to their own sockets
                // after it.
                foreach (KeyValuePair<string, object> kv in src.D) dst.D[kv.Key] = kv.Value;
                PillarSockets.State s0 = PillarSockets.Read(dst, 0), s1 = PillarSockets.Read(dst, 1);
                return s0.Rune == (int)MagiaRuneId.Ingwaz && s0.Pid == 11L                 // gniazdo 0 nie kradnie pid drugiego
                       && s1.Rune == rune && s1.MaxSummons == 2 && s1.Pid == 12L
                       && typeof(PillarSockets.ZdoStore).GetInterface(typeof(PillarSockets.IStore).Name) != null;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Pillar#L332", e); return false; }
        }

        /// <summary>
        /// Compares the Dagaz glyph quad against the Shelter rune visual: same material setup, and
        /// the same rendered height once each is fitted to its plane.
        /// </summary>
        private static bool DagazPillarSameAsOthala(StringBuilder sb)
        {
            GameObject root = null;
            try
            {
                // A temporary root is needed because GlyphQuad builds its quad under a given
                // transform; finally destroys it, which Unity carries out at the end of the frame.
                root = new GameObject("MR_TestZnakuDagaz");
                Material mat = DagazZone.GlyphQuad(root.transform);
                Shader sh = FxUtil.FindTransparentShader(out _);
                MeshRenderer mr = root.GetComponentInChildren<MeshRenderer>();
                // The quad must use the returned material as its shared material, have no
                // LineRenderer, use the shared transparent shader at render queue 3004, and match
                // the glyph texture and colour; the texture check is skipped when the shader lacks
                // _MainTex.
                bool shared = mat != null && mr != null && mr.sharedMaterial == mat
                    && root.GetComponentInChildren<LineRenderer>() == null
                    && mat.shader == sh && mat.renderQueue == 3004
                    && (!mat.HasProperty("_MainTex") || mat.mainTexture == MagiaRuneGlyphs.Texture(MagiaRuneId.Dagaz))
                    && DagazZone.GlyphMatColor == RuneOfShelter.RuneVisual.GlyphColor;

                // Dagaz is fitted to a 1.2 m plane and Shelter to 0.66 m, and the two fitted
                // heights must agree within 1 cm and exceed 0.2 m.
                float planeW = 1.1999999f, wantH = 0.66f;
                float dagazH = planeW * PillarSockets.FitFor(MagiaRuneId.Dagaz, planeW);
                float refH = wantH * PillarSockets.FitFor(MagiaRuneId.Shelter, wantH);
                bool sameFit = Mathf.Abs(dagazH - refH) < 0.01f && dagazH > 0.2f;

                // The log line records the shader, queue and both heights, so a failure can be
                // read from the log without a debugger.
                MagiaRunicznaPlugin.Log?.LogInfo("Znak Dagaz na słupie (0.36.166): shader " + (mat != null ? mat.shader.name : "-")
                    + ", kolejka " + (mat != null ? mat.renderQueue : -1) + ", wysokość kwadu na słupie " + dagazH.ToString("0.000") + " m (Othala " + refH.ToString("0.000") + " m)");
                return shared && sameFit;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.DagazPillarSameAsOthala", e); return false; }
            finally { if (root != null) UnityEngine.Object.Destroy(root); }
        }

        /// <summary>
        /// Checks the station panel's static tables and small helpers without building any UI.
        /// </summary>
        private static bool KragV11Ok()
        {
            // UiTabs maps each visible tab to an index in AllTabs: "Zaklinanie" is shown second
            // and maps to AllTabs index 3.
            bool tabs = MagiaRuneStationPanel.Tabs.Length == MagiaRuneStationPanel.UiTabs.Length
                        && MagiaRuneStationPanel.Tabs[0] == "Tworzenie" && MagiaRuneStationPanel.Tabs[1] == "Zaklinanie"
                        && MagiaRuneStationPanel.UiTabs[0] == 0 && MagiaRuneStationPanel.UiTabs[1] == 3
                        && MagiaRuneStationPanel.AllTabs.Length == 4 && MagiaRuneStationPanel.AllTabs[1] == "Nasycanie"
                        && MagiaRuneStationPanel.AllTabs[2] == "Przemiana" && MagiaRuneStationPanel.AllTabs[3] == "Zaklinanie";
            // CraftProgress is expected to give 0 for a negative first argument, 0.5 at (1, 1.75)
            // and 1 at (1, 9), so the bar reads from 0 to 1.
            bool pasek = MagiaRuneStationPanel.CraftProgress(-1f, 5f) == 0f
                         && Mathf.Abs(MagiaRuneStationPanel.CraftProgress(1f, 1.75f) - 0.5f) < 0.001f
                         && MagiaRuneStationPanel.CraftProgress(1f, 9f) == 1f;
            // At 0.45 only dot 0 is lit, and dots 1 and 2 stay dark; at 1 dot 1 is lit too.
            bool nogi = MagiaRuneStationPanel.DotLit(0, 0.45f)
                        && !MagiaRuneStationPanel.DotLit(2, 0.45f)
                        && !MagiaRuneStationPanel.DotLit(1, 0.45f)
                        && MagiaRuneStationPanel.DotLit(1, 1f);
            // The orb fill colour must not lean blue: its blue channel may not exceed red or
            // green.
            Color o = MagiaRuneStationPanel.OrbFill;
            return tabs && pasek && nogi && o.b <= o.r && o.b <= o.g;
        }

        /// <summary>
        /// MissingText takes a recipe, a held-count lookup and a display-name lookup, and the
        /// identity name lookup makes the raw prefab names appear in the text.
        /// </summary>
        private static bool KragPanelOk()
        {
            List<KeyValuePair<string, int>> rec = MagiaAmulet.RecipeFor(MagiaRuneId.Fehu);
            // Two of everything are held except Amber, with one; Amber must not be listed, and
            // Resin and GreydwarfEye must each show a shortfall of 3.
            string missing = MagiaRuneStationPanel.MissingText(rec, pf => pf == "Amber" ? 1 : 2, pf => pf);
            // Holding 99 of each item must give an empty string, not a "Brakuje:" prefix alone.
            return missing == "Brakuje: Resin 3, GreydwarfEye 3"
                && MagiaRuneStationPanel.MissingText(rec, pf => 99, pf => pf) == ""
                && MagiaRuneStationPanel.CraftBlock(true, true, true, true) != null
                && MagiaRuneStationPanel.CraftBlock(true, false, false, true) != null
                && MagiaRuneStationPanel.CraftBlock(true, false, true, true) == null
                && MagiaRuneStationPanel.FirstLoose(null) == null;
        }

        /// <summary>
        /// Inspects the station mesh geometry and the registered materials; any exception, or a
        /// null mesh, counts as failure.
        /// </summary>
        private static bool StationTopOk()
        {
            try
            {
                Mesh stacja = MagiaRuneStation.LoadMesh();
                if (stacja == null) return false;
                Vector3[] nos = stacja.normals;
                Vector3[] vertsAt = stacja.vertices;
                int[] tris = stacja.triangles;
                // The bounding box top is taken as the roof plane, so any triangle with all three
                // vertices within 1 mm of it counts as a roof triangle.
                float topY = stacja.bounds.max.y;                                       // góra graniastosłupa
                int daszTrojkaty = 0, ramNaSciane = 0, sklejonychNaDachu = 0;
                // Triangles are read three indices at a time, and the unnormalised cross product
                // gives the face direction from winding order.
                for (int t = 0; t < tris.Length; t += 3)
                {
                    Vector3 nr = Vector3.Cross(vertsAt[tris[t + 1]] - vertsAt[tris[t]], vertsAt[tris[t + 2]] - vertsAt[tris[t]]);
                    // A triangle is flagged when all its vertices lie within 0.285 of the vertical
                    // axis and above y 0.05; flagged triangles must not face downward.
                    bool brzecznistka = true;
                    for (int k = 0; k < 3; k++)
                    {
                        Vector3 v = vertsAt[tris[t + k]];
                        if (new Vector2(v.x, v.z).magnitude > 0.285f || v.y < 0.05f) brzecznistka = false;
                    }
                    if (brzecznistka && Mathf.Abs(nr.y) > 1e-7f && nr.y < 0f) sklejonychNaDachu++;
                    // Triangles with any vertex below the roof plane are not counted in either the
                    // roof or the non-roof tally.
                    if (vertsAt[tris[t]].y < topY - 0.001f || vertsAt[tris[t + 1]].y < topY - 0.001f || vertsAt[tris[t + 2]].y < topY - 0.001f) continue;
                    // A roof triangle must face up both by winding and by its first vertex normal
                    // (y > 0.9); anything else at that height counts in ramNaSciane, which must
                    // stay 0.
                    if (nr.y > 0f && nos[tris[t]].y > 0.9f) daszTrojkaty++;              // dach
                    else ramNaSciane++;
                }
                // Shader checks pass when the piece or amulet is not registered, so the geometry
                // test still runs before registration.
                bool shaderTT = MagiaRuneStation.ShaderUsed == "Legacy Shaders/VertexLit" || !MagiaRuneStation.Registered;
                bool shaderAmulet = !MagiaAmulet.Registered || (MagiaAmulet.LitMat != null && MagiaAmulet.DimMat != null
                    && MagiaAmulet.LitMat != MagiaAmulet.DimMat && MagiaAmulet.ShaderUsed.Contains("VertexLit"));
                // The lit amulet material needs an emission colour with red above 0.8 and green
                // below 0.2, a bulb of more than 20 triangles and two materials from Mats(true).
                bool walsBity = !MagiaAmulet.Registered || (MagiaAmulet.BulbTris > 20 && MagiaAmulet.LitMat.HasProperty("_Emission")
                    && MagiaAmulet.LitMat.GetColor("_Emission").r > 0.8f && MagiaAmulet.LitMat.GetColor("_Emission").g < 0.2f
                    && MagiaAmulet.Mats(true).Length == 2);
                return daszTrojkaty > 30 && ramNaSciane == 0 && sklejonychNaDachu == 0 && shaderTT && shaderAmulet && walsBity;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.StationTopOk", e); return false; }
        }

        /// <summary>
        /// Fixes the Gebo transfer arithmetic with worked values: GeboBudget(100, 100, 0.25) gives
        /// 0.5, and a charge of 10 costs 1.
        /// </summary>
        private static bool GeboTransferOk()
        {
            bool fula = Mathf.Abs(MagiaAmuletPassive.GeboBudget(100f, 100f, 0.25f) - 0.5f) < 0.001f
                        && Mathf.Abs(MagiaAmuletPassive.GeboChargeCost(10f) - 1f) < 0.001f;
            // The first five units are kept back: 4 and 5 give 0, and 5.5 gives only the 0.5 above
            // 5.
            bool overrollWithin = MagiaAmuletPassive.GeboBudget(5f, 100f, 1f) == 0f                                 // pusto — nic (do 5)
                                  && MagiaAmuletPassive.GeboBudget(4f, 100f, 1f) == 0f
                                  && Mathf.Abs(MagiaAmuletPassive.GeboBudget(5.5f, 100f, 1f) - 0.5f) < 0.001f;          // ponad 5 — tylko nadmiar
            // A second argument of 0 gives no budget, while a small 0.05 still allows the full
            // 0.5.
            bool losowoUstawienie = MagiaAmuletPassive.GeboBudget(100f, 0f, 1f) == 0f
                && Mathf.Abs(MagiaAmuletPassive.GeboBudget(100f, 0.05f, 1f) - 0.5f) < 0.001f;

            // AmuletRoom is the remaining room up to the maximum: 240 - 150 = 90, and 0 when full;
            // a maximum of 0 counts as effectively unbounded (over 1000).
            bool filaraText = Mathf.Abs(GeboFeed.AmuletRoom(150f, 240f) - 90f) < 0.001f
                && GeboFeed.AmuletRoom(240f, 240f) == 0f                                                               // na max nie przyjmuje
                && GeboFeed.AmuletRoom(500f, 0f) > 1000f
                && GeboFeed.PillarGift(150f, 1f) == 0f;
            // The expected description depends on the two policy flags, so the test holds under
            // either setting.
            bool opisBaru = MagiaAmuletPassive.Describe(MagiaRuneId.Gebo).Contains(MagiaEnchantPolicy.On && MagiaGeboFlow.On ? "10 Y" : "10 eitru");

            return fula && overrollWithin && losowoUstawienie && filaraText && opisBaru;
        }

        /// <summary>
        /// Checks the feed throttle, the target filter, and that both zone types expose an
        /// AddPoured method found by reflection.
        /// </summary>
        private static bool GeboFeedOk()
        {
            // Each run uses a time 1000 s later than the previous one, so throttle stamps left by
            // an earlier run cannot block this one.
            float czas = 100000f + 1000f * (++s_geboRuns);
            // Keys -11 and -12 are throttled separately; a key is refused 0.1 s after firing and
            // allowed again at 0.6 s.
            bool fula = GeboFeed.TickDue(-11, czas)
                        && GeboFeed.TickDue(-12, czas)
                        && !GeboFeed.TickDue(-11, czas + 0.1f)
                        && GeboFeed.TickDue(-11, czas + 0.6f);

            // The first argument decides the result: with true both second values pass, and with
            // false the target is refused.
            bool celFula = GeboFeed.TargetAllowed(true, false) && GeboFeed.TargetAllowed(true, true)
                           && !GeboFeed.TargetAllowed(false, false);

            System.Reflection.BindingFlags twysoki = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            // Instance methods of any visibility are searched, so a private AddPoured also
            // satisfies the check.
            bool gotowkaZbudz = typeof(RuneOfIngwaz.IngwazZone).GetMethod("AddPoured", twysoki) != null
                                && typeof(RuneOfGebo.GeboZone).GetMethod("AddPoured", twysoki) != null;

            return fula && celFula && gotowkaZbudz;
        }

        /// <summary>
        /// Checks pillar pool roles and the Reconcile rule that merges a stored pool value with an
        /// incoming one under a cap.
        /// </summary>
        private static bool PillarFairTest()
        {
            try
            {
                PillarRune berkano, gebo;
                PillarRune.All.TryGetValue(MagiaRuneId.Berkano, out berkano);
                PillarRune.All.TryGetValue(MagiaRuneId.Gebo, out gebo);
                if (berkano == null || gebo == null) return false;

                // Exactly one of the two runes pays first (Berkano) and the other keeps its own
                // pool (Gebo).
                bool roles = MagiaPillarPiece.PaysFirst(berkano) && !MagiaPillarPiece.PaysFirst(gebo)             // płaci tylko Berkano
                             && MagiaPillarPiece.OwnPool(gebo) && !MagiaPillarPiece.OwnPool(berkano);

                // Reconcile(105, 100, 105, 0, 600) must give 100 rather than keep 105.
                bool zcotko = Mathf.Abs(MagiaPillarPiece.Reconcile(105f, 100f, 105f, 0f, 600f) - 100f) < 0.001f;     // +5 → odrzucone do 100
                bool obcyBenz = Mathf.Abs(MagiaPillarPiece.Reconcile(50f, 70f, 50f, 0f, 600f) - 70f) < 0.001f;
                // With -1 as the third argument, the second argument is added: 0 + 55 = 55; a
                // fourth argument of 100 then brings 0 + 100 back to 0.
                bool zbatNiesiead = Mathf.Abs(MagiaPillarPiece.Reconcile(0f, 55f, -1f, 0f, 600f) - 55f) < 0.001f
                                    && Mathf.Abs(MagiaPillarPiece.Reconcile(0f, 100f, -1f, 100f, 600f)) < 0.001f;
                // Results stay within 0 and the cap: the first case drops to 0 and the second
                // stays at the 600 cap.
                bool zbyto = MagiaPillarPiece.Reconcile(1f, 0f, 10f, 0f, 600f) == 0f
                             && MagiaPillarPiece.Reconcile(600f, 50f, 0f, 0f, 600f) == 600f;
                return roles && zcotko && obcyBenz && zbatNiesiead && zbyto;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.PillarFairTest", e); return false; }
        }

        /// <summary>
        /// Ingwaz on a pillar keeps its own pool without Store, and its cap rises from 600 to 1000
        /// when CapFor gets true.
        /// </summary>
        private static bool PillarGeboCapTest()
        {
            try
            {
                PillarRune ingwaz;
                PillarRune.All.TryGetValue(MagiaRuneId.Ingwaz, out ingwaz);
                return ingwaz != null
                       && !ingwaz.Store
                       && MagiaPillarPiece.OwnPool(ingwaz)
                       && MagiaPillarPiece.CapFor(false) == 600f
                       && MagiaPillarPiece.CapFor(true) == 1000f
                       && Mathf.Abs(MagiaPillarPiece.Reconcile(300f, 900f, -1f, 0f, MagiaPillarPiece.CapFor(true)) - 1000f) < 0.001f
                       && Mathf.Abs(MagiaPillarPiece.Reconcile(100f, 250f, -1f, 0f, MagiaPillarPiece.CapFor(true)) - 350f) < 0.001f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.PillarGeboCapTest", e); return false; }
        }

        /// <summary>
        /// Simulates feeding with 0.5 s steps: the pool must reach 60 within 3 s, then climb from
        /// there to 100 at about 3 units per second.
        /// </summary>
        private static bool PillarFeedTest()
        {
            try
            {
                float sad = 0f;
                int a = 0;
                // The step counters bound both loops, so a gift that stays at 0 fails the test
                // instead of hanging it.
                while (sad < 59.99f && a < 100) { sad += GeboFeed.PillarGift(sad, 0.5f); ++a; }
                bool lato = a * 0.5f <= 3.001f;

                float pelna = sad;
                int b = 0;
                while (sad < 99.99f && b < 200) { sad += GeboFeed.PillarGift(sad, 0.5f); ++b; }
                // The time spent from pelna to 100 must match (100 - pelna) / 3 seconds within 0.6
                // s, about one step of slack.
                bool koniec = Mathf.Abs(b * 0.5f - (100f - pelna) / 3f) < 0.6f;

                // pełna nie bierze
                bool tama = GeboFeed.PillarGift(100f, 0.5f) == 0f;

                // PillarTargetAllowed is the reverse of TargetAllowed for (true, true): a pillar
                // feed refuses it.
                bool cel = !GeboFeed.PillarTargetAllowed(true, true) && GeboFeed.PillarTargetAllowed(true, false);

                return lato && koniec && tama && cel;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.PillarFeedTest", e); return false; }
        }

        /// <summary>
        /// Finds RaidhoBlink by name and needs its private static GhostShape and GhostPart to
        /// exist; GhostShape(null) must return false.
        /// </summary>
        private static bool BlinkGhostOk()
        {
            try
            {
                Type bt = FindType("RuneOfRaidho.RaidhoBlink");
                MethodInfo shape = bt?.GetMethod("GhostShape", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo part = bt?.GetMethod("GhostPart", BindingFlags.Static | BindingFlags.NonPublic);
                if (shape == null || part == null || (bool)shape.Invoke(null, new object[] { null })) return false;
                // Also requires the nine-parameter ShowList overload on MagiaPortalPanel, matched
                // by exact parameter types.
                int metody = typeof(MagiaPortalPanel).GetMethods().Length;
                bool ptes = typeof(MagiaPortalPanel)
                    .GetMethod("ShowList", new[] { typeof(string), typeof(List<MagiaPortalPanel.Entry>), typeof(Action<int>),
                        typeof(string), typeof(Action), typeof(Func<bool>), typeof(string), typeof(string), typeof(string) }) != null;
                return ptes && metody > 0;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Runes.AF#L23", e); return false; }
        }

        /// <summary>
        /// OtherMayTake always allows when nothing is held, and always allows a second claim on the
        /// same rune; a different rune is allowed only once its last argument is at least 3 past
        /// the held one (100 → 103).
        /// </summary>
        private static bool DispelHoldStickyOk()
        {
            return MagiaDispelHold.OtherMayTake(null, 0, "Ingwaz", 100)         // brak panelu — zawsze można
                   && MagiaDispelHold.OtherMayTake("Ingwaz", 100, "Ingwaz", 101)
                   && !MagiaDispelHold.OtherMayTake("Ingwaz", 100, "Kenaz", 100)
                   && !MagiaDispelHold.OtherMayTake("Ingwaz", 100, "Kenaz", 102)
                   && MagiaDispelHold.OtherMayTake("Ingwaz", 100, "Kenaz", 103);
        }

        /// <summary>
        /// SpeedOf must return 16 unchanged for 16, and the core Tiwaz shot must be recognised.
        /// </summary>
        private static bool ChargesTiwazOk()
        {
            try
            {
                return MagiaPeerLook.SpeedOf(16f) == 16f
                       && MagiaPeerLook.IsTiwaz(TiwazShot.Core);
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Runes.AF#L44", e); return false; }
        }

        /// <summary>
        /// Reads Jotunn's private Localizations field through AccessTools and asks each registered
        /// CustomLocalization whether it holds the token for the language.
        /// </summary>
        internal static bool AnyLocHas(string lang, string token)
        {
            try
            {
                FieldInfo fi = AccessTools.Field(typeof(LocalizationManager), "Localizations");
                // A missing field or a value that is not a dictionary gives false rather than an
                // exception.
                if (!(fi?.GetValue(LocalizationManager.Instance) is IDictionary langs)) return false;
                foreach (object v in langs.Values)
                    if (v is CustomLocalization loc && loc.Contains(ref lang, ref token)) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.AnyLocHas", e); }
            // Reached when no localization matched or after a logged exception.
            return false;
        }

        /// <summary>
        /// Fails if the plugin assembly references System.ValueTuple, and otherwise walks every
        /// type so that one which cannot load throws into the catch.
        /// </summary>
        internal static bool AllTypesLoadOk()
        {
            try
            {
                Assembly asm = typeof(MagiaSmokeTest).Assembly;
                foreach (AssemblyName dep in asm.GetReferencedAssemblies())
                    if (dep.Name == "System.ValueTuple") return false;

                // GetTypes throws ReflectionTypeLoadException when any type cannot be loaded; the
                // IsAssignableFrom call touches each returned type.
                foreach (Type t in asm.GetTypes()) typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(t);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.Runes.AF#L70", e); return false; }
        }

        /// <summary>
        /// ShapeHit is expected to turn 30 slash plus 5 fire into 7 total damage, all of it pierce.
        /// </summary>
        private static bool BatSwarmOk()
        {
            var dmg = new HitData();
            dmg.m_damage.m_slash = 30f; dmg.m_damage.m_fire = 5f;
            RuneOfAlgiz.BatSwarm.ShapeHit(dmg);
            // Slots 0 and 2 of 4 at time 0 must be 8 apart; for slots spread evenly on a circle,
            // those are opposite points at radius 4.
            Vector3 k0 = RuneOfAlgiz.BatSwarm.OrbitPoint(Vector3.zero, 0, 4, 0f);
            Vector3 k2 = RuneOfAlgiz.BatSwarm.OrbitPoint(Vector3.zero, 2, 4, 0f);
            // RollCount is expected to map 0 to 4, 0.5 to 5 and 0.999 to 6.
            bool jija = RuneOfAlgiz.BatSwarm.RollCount(0.0f) == 4 && RuneOfAlgiz.BatSwarm.RollCount(0.999f) == 6
                        && RuneOfAlgiz.BatSwarm.RollCount(0.5f) == 5;
            // The expected hit points for a bat at level 3 with factor 1 is 20.
            bool sile = RuneOfAlgiz.RuneOfAlgizPlugin.HpForCharge(RuneOfAlgiz.SummonKind.Bat, 3, 1f) == 20f;
            float tot = dmg.m_damage.GetTotalDamage();
            bool slash = Mathf.Abs(tot - 7f) < 0.001f && dmg.m_damage.m_pierce == 7f;
            bool rew = Mathf.Abs(Vector3.Distance(k0, k2) - 8f) < 0.01f;
            // Bats must be left out of Available(4) and WheelKinds(1) but appear in WheelKinds(2).
            bool wiet = !RuneOfAlgiz.SummonTypes.Available(4).Contains(RuneOfAlgiz.SummonKind.Bat)
                        && RuneOfAlgiz.SummonTypes.WheelKinds(2).Contains(RuneOfAlgiz.SummonKind.Bat)
                        && !RuneOfAlgiz.SummonTypes.WheelKinds(1).Contains(RuneOfAlgiz.SummonKind.Bat);
            return jija && sile && slash && rew && wiet;
        }

        /// <summary>
        /// Solves the same two-bone chain from three different root rotations; the hand must reach
        /// the target and the elbow must land in the same spot each time.
        /// </summary>
        private static bool ArmStable()
        {
            // Every created object is tracked so finally can destroy it even if a solve throws.
            List<GameObject> all = new List<GameObject>();
            try
            {
                // The target lies about 0.403 from the root (√0.1625), within the 0.3 + 0.28 =
                // 0.58 arm reach, so an exact solve is possible.
                Vector3 cel = new Vector3(0.25f, 0.1f, 0.3f);
                Vector3 wskaz = new Vector3(0.2f, -0.4f, 0f);
                Vector3 wyLydto = Vector3.zero;
                bool pon = true;
                for (int i = 0; i < 3; i++)
                {
                    GameObject kot = new GameObject("smk_ua");
                    GameObject przegub = new GameObject("smk_la");
                    GameObject ręka = new GameObject("smk_h");
                    all.Add(kot); all.Add(przegub); all.Add(ręka);
                    przegub.transform.SetParent(kot.transform, false);
                    przegub.transform.localPosition = new Vector3(0f, -0.3f, 0f);
                    ręka.transform.SetParent(przegub.transform, false);
                    ręka.transform.localPosition = new Vector3(0f, -0.28f, 0f);
                    // Root rotation changes per pass (0°, then 25°/40°/15°, then double), so only
                    // a start-independent solve keeps the elbow fixed.
                    kot.transform.rotation = Quaternion.Euler(i * 25f, i * 40f, i * 15f);
                    MagiaDrawSketch.SolveTwoBone(kot.transform, przegub.transform, ręka.transform, cel, wskaz);
                    // The hand must be within 1 cm of the target, and later elbows within 5 mm of
                    // the first.
                    pon &= Vector3.Distance(ręka.transform.position, cel) < 0.01f;
                    if (i == 0) wyLydto = przegub.transform.position;
                    else pon &= Vector3.Distance(przegub.transform.position, wyLydto) < 0.005f;
                }
                return pon;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.ArmStable", e); return false; }
            finally
            {
                foreach (GameObject go in all)
                    if (go != null) UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// A fresh item must start switched on, and SetOn must flip it off and back on through
        /// IsOn.
        /// </summary>
        private static bool AmuletToggleOk()
        {
            try
            {
                ItemDrop.ItemData it = new ItemDrop.ItemData();
                bool start = MagiaAmuletWear.IsOn(it);
                MagiaAmuletWear.SetOn(it, false);
                bool chyto = !MagiaAmuletWear.IsOn(it);
                MagiaAmuletWear.SetOn(it, true);
                bool zal = MagiaAmuletWear.IsOn(it);
                return start && chyto && zal;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.AmuletToggleOk", e); return false; }
        }

        /// <summary>
        /// ApplyDiscIcons must fill a four-slot icon array so its first and last slots hold the
        /// base book icon.
        /// </summary>
        private static bool BookDiscIconsOk()
        {
            try
            {
                ItemDrop.ItemData.SharedData sd = new ItemDrop.ItemData.SharedData { m_icons = new Sprite[4] };
                MagiaBookItem.ApplyDiscIcons(sd);
                Sprite podstawowa = MagiaBookIcon.For(MagiaBookItem.IconRune, false);
                bool ok = podstawowa != null && sd.m_icons.Length == 4
                          && sd.m_icons[0] == podstawowa && sd.m_icons[3] == podstawowa;
                // The live prefab is checked only when ObjectDB exists, so the test still passes
                // before the object database is loaded.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("MagiaRuniczna_KsiegaRun") : null;
                if (prefab != null)
                {
                    Sprite[] szarj = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons;
                    ok &= szarj != null && szarj.Length != 0 && szarj[0] == podstawowa;
                }
                return ok;
            }
            catch (Exception e) { MagiaLog.Site("MagiaSmokeTest.BookDiscIconsOk", e); return false; }
        }
    }
}

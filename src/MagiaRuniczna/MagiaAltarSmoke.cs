/*
 * Self-tests for the flying altar that return pass or fail and put a readable result into detail.
 * Both methods collect failed check names in a StringBuilder through a local Check lambda: an
 * empty builder means success, and otherwise detail is the semicolon-separated list of failures.
 * CeilingRun compares the flight-ceiling key and the MagiaShipFlightRules ceiling, clamp and
 * vertical-speed results against fixed numbers. Run checks payload rules, config keys and
 * defaults, build rules and name matching. It then builds a throwaway model with effects and
 * destroys it, and it checks registration only once a ZNetScene exists.
 */
using System;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;
using UnityEngine.UI;

namespace MagiaRuniczna
{
    /// <summary>Samotest ołtarza. Sprawdza reguły, klucze, receptury
    /// i budowę modelu.</summary>
    internal static class MagiaAltarSmoke
    {
        /// <summary>
        /// Set to true when MagiaAltarFx.Create returns null during Run. It is only ever set to
        /// true here, so later Run calls in the same session keep reporting that no effects were
        /// built.
        /// </summary>
        private static bool Log_NoFx;

        /// <summary>
        /// Returns true only when no check failed, and on success detail carries the live ceiling.
        /// An exception is logged through MagiaLog.Site and recorded as one more failure, so it is
        /// not rethrown.
        /// </summary>
        internal static bool CeilingRun(out string detail)
        {
            var bad = new System.Text.StringBuilder();
            // Appends the name and "; " only when the condition is false, so detail lists failures
            // in the order the checks run.
            Action<bool, string> Check = (c, n) => { if (!c) bad.Append(n).Append("; "); };
            try
            {
                // DefaultValue is an object, and the (float) cast is an unboxing cast. If the
                // stored default were not a float, it would throw and land in the catch below.
                Check(MagiaAltar.CeilingCfg != null
                    && MagiaAltar.CeilingCfg.Definition.Key == "OltarzSufitLotuV1"
                    && (float)MagiaAltar.CeilingCfg.DefaultValue == 100f,
                    "klucz OltarzSufitLotuV1 z domyślnym 100");
                Check(MagiaAltar.CeilingCfg != null
                    && MagiaAltar.CeilingCfg.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly),
                    "klucz sufitu jest kluczem admina (synchronizowany z serwera)");
                // CapCfg is dereferenced without a null guard, so a null CapCfg makes this line
                // throw into the catch.
                Check(MagiaAltar.CeilingCfg != null
                    && MagiaAltar.CeilingCfg.Definition.Section == MagiaAltar.CapCfg.Definition.Section,
                    "klucz sufitu w sekcji synchronizowanej jak inne klucze ołtarza");
                float ceiling = MagiaAltar.FlightCeiling;
                // This passes trivially when the key is missing or its value is not exactly 100.
                // Only at the default value does it require FlightCeiling to be 100.
                Check(MagiaAltar.CeilingCfg == null || MagiaAltar.CeilingCfg.Value != 100f || ceiling == 100f,
                    "sufit ołtarza przy wartości domyślnej = 100 m");
                // With the first argument true the result must equal the passed 100 m altar
                // ceiling. With false the level picks the pillar ceiling: level 3 gives 25 m and
                // level 4 gives 45 m.
                Check(MagiaShipFlightRules.CeilingFor(true, 3, 100f) == 100f
                    && MagiaShipFlightRules.CeilingFor(false, 3, 100f) == 25f
                    && MagiaShipFlightRules.CeilingFor(false, 4, 100f) == 45f,
                    "źródło ołtarz = 100 m, słup Ansuz L3 = 25 m i L4 = 45 m");
                // The last case expects 50 for a start of 200 with a 100 m ceiling. That matches
                // 250 − 200 = 50, which means the absolute 250 m limit cuts below the altar
                // ceiling.
                Check(MagiaShipFlightRules.ClampHeight(999f, 3, 0f, 100f) == 100f
                    && MagiaShipFlightRules.ClampHeight(999f, 3, 0f) == 25f
                    && MagiaShipFlightRules.ClampHeight(999f, 4, 0f) == 45f
                    && MagiaShipFlightRules.ClampHeight(999f, 3, 200f, 100f) == 50f,
                    "wysokość: ołtarz 100 m, słup 25 i 45 m, granica 250 m n.p.m. nadal tnie");
                Check(MagiaShipFlightRules.VertSpeed(3) == 3f,
                    "pion 3 m/s, utrzymanie 3,0, start 50, granica 250 m, słup 25 i 45 bez zmian");
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarSmoke.CeilingRun", e); Check(false, "wyjątek: " + e.Message); }
            // On success the ceiling is read again and formatted without decimals.
            detail = bad.Length == 0
                ? "sufit ołtarza " + MagiaAltar.FlightCeiling.ToString("0") + " m, słup 25/45 m"
                : bad.ToString();
            return bad.Length == 0;
        }

        /// <summary>
        /// Uses the same accumulation pattern as CeilingRun, but only the model section is inside
        /// try. Exceptions from the rule, key and registration checks reach the caller.
        /// </summary>
        internal static bool Run(out string detail)
        {
            var bad = new System.Text.StringBuilder();
            Action<bool, string> Check = (cond, name) => { if (!cond) bad.Append(name).Append("; "); };

            // 1. Reguły ładunków.
            string rules = MagiaAltarRulesCheck.Run();
            // An empty string from MagiaAltarRulesCheck.Run means every rule held, and any text it
            // returns is appended after the label.
            Check(rules.Length == 0, "reguły: " + rules);

            // 2. Klucze ustawień.
            Check(MagiaAltar.CapCfg != null && MagiaAltar.CapCfg.Definition.Key == "OltarzPojemnoscEitruV2"
                && MagiaAltar.CapCfg.Value == 1200f && (float)MagiaAltar.CapCfg.DefaultValue == 1200f,
                "klucz pojemności V2 = 1200");
            // Like the capacity check, these compare the live Value and not only the default. A
            // server or user override of any of these settings is reported as a failure.
            Check(MagiaAltar.UpkeepCfg != null && MagiaAltar.UpkeepCfg.Definition.Key == "OltarzZuzycieEitruV1"
                && MagiaAltar.UpkeepCfg.Value == 3f, "klucz zużycia");
            Check(MagiaAltar.HeartMinutesCfg != null && MagiaAltar.HeartMinutesCfg.Definition.Key == "SerceMinutyLotuV1"
                && MagiaAltar.HeartMinutesCfg.Value == 12f, "klucz minut Serca");
            Check(MagiaAltar.HeartsMaxCfg != null && MagiaAltar.HeartsMaxCfg.Definition.Key == "OltarzSercaMaxV1"
                && MagiaAltar.HeartsMaxCfg.Value == 2, "klucz limitu Serc");
            Check(MagiaAltar.HeartFreeCfg != null && MagiaAltar.HeartFreeCfg.Definition.Key == "OltarzSerceBezKosztuV2"
                && MagiaAltar.HeartFreeCfg.Value == false, "klucz Serce bez kosztu V2 (domyślnie wyłączony – 0.40.865)");
            Check(MagiaAltar.BuildNoSilverCfg != null && MagiaAltar.BuildNoSilverCfg.Definition.Key == "OltarzBudowaBezSrebraIWarsztatuV1"
                && MagiaAltar.BuildNoSilverCfg.Value == true, "klucz budowa bez srebra i stołu (domyślnie włączony)");
            // Unlike the ceiling key, the visual key must sit in a different section from CapCfg
            // and must not carry IsAdminOnly.
            Check(MagiaAltar.VisualCfg != null && MagiaAltar.VisualCfg.Definition.Key == "OltarzWyglad2V1"
                && (bool)MagiaAltar.VisualCfg.DefaultValue && MagiaAltar.VisualCfg.Definition.Section != MagiaAltar.CapCfg.Definition.Section
                && !MagiaAltar.VisualCfg.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly),
                "0.40.174: klucz OltarzWyglad2V1 (klient, lokalny, domyślnie włączony)");

            // 3. Reguły ołtarza.
            string build = MagiaAltar.BuildRulesCheck();
            Check(build.Length == 0, "ołtarz: koszt i stół zgodne z kluczem: " + build);
            Check(MagiaAltar.BuildRecipeCfg != null && MagiaAltar.HeartRecipeCfg != null && MagiaAltar.HeartStationCfg != null,
                "klucze receptur");
            Check(MagiaShipFlight.PillarFlightCfg != null && MagiaShipFlight.PillarFlightCfg.Definition.Key == "LotZeSlupaAnsuzV1"
                && MagiaShipFlight.PillarFlightCfg.Value == false, "lot ze słupa wyłączony domyślnie (klucz LotZeSlupaAnsuzV1)");
            // The name test must accept Unity's "(Clone)" suffix on instantiated copies and reject
            // the pillar's prefab name.
            Check(MagiaAltar.IsAltarName("MagiaRuniczna_OltarzLotu") && MagiaAltar.IsAltarName("MagiaRuniczna_OltarzLotu(Clone)")
                && !MagiaAltar.IsAltarName("MagiaRuniczna_SlupRuniczny"), "rozpoznanie nazwy ołtarza");

            // 4. Budowa modelu i efektów.
            try
            {
                // When MakeMaterials returns false, the whole model section is skipped and no
                // failure is recorded.
                bool haveMats = MagiaAltarModel.MakeMaterials();
                if (haveMats)
                {
                    Check(!MagiaAltarModel.TexFailed && MagiaAltarModel.StoneTex != null && MagiaAltarModel.PlateTex != null
                          && MagiaAltarModel.PostTex != null && MagiaAltarModel.IronTex != null,
                          "0.40.178: tekstury ołtarza powstały bez wyjątku");
                    // A null texture passes here because the check above has already reported it,
                    // so it is not counted twice.
                    Check(MagiaAltarModel.StoneTex == null || MagiaAltarModel.StoneTex.mipmapCount > 1,
                          "0.40.178: tekstura kamienia ma mipmapy (" + (MagiaAltarModel.StoneTex != null ? MagiaAltarModel.StoneTex.mipmapCount : 0) + ")");
                    // Słupek ołtarza ma 0,22 m wysokości, do 0,05 m szerokości i świecący punkt w środku wysokości kolumny.
                    Mesh pm = MagiaAltarModel.PostMesh();
                    // Submesh 0 is the post body and submesh 1 the glowing point. The checks allow
                    // 2 mm of tolerance on the 0.22 m height and 0.1 mm over the 0.05 m width.
                    Check(Mathf.Abs(pm.bounds.size.y - 0.22f) < 0.002f && pm.subMeshCount == 2 && pm.bounds.size.x <= 0.0501f,
                          "0.40.170: słupek 0,22 m i szerokość do 0,05 m (" + pm.bounds.size.y.ToString("0.000") + " x " + pm.bounds.size.x.ToString("0.000") + ")");
                    Bounds cb = pm.GetSubMesh(1).bounds, rb = pm.GetSubMesh(0).bounds;
                    // 0.11 is half of the 0.22 m height, and the second condition keeps the glow
                    // at least 5 cm below the top of the body.
                    Check(Mathf.Abs(cb.center.y - 0.11f) < 0.003f && cb.center.y < rb.max.y - 0.05f,
                          "0.40.170: świecący punkt (podsiatka 1) w środku wysokości kolumny, nie na czubku (środek " + cb.center.y.ToString("0.000") + " m z " + rb.max.y.ToString("0.000") + " m)");
                    // Temporary parent for the model. The finally block destroys it with
                    // DestroyImmediate, so no objects stay in the scene even when a check throws.
                    GameObject root = new GameObject("OltarzSmoke");
                    try
                    {
                        GameObject alt = MagiaAltarModel.Build(root.transform, 0);
                        // Slupek4 present and Slupek5 absent pins the post count at five, matching
                        // the five-slot posts array used for the effects below.
                        Check(alt.transform.Find("Kula") != null && alt.transform.Find("Slupek4") != null
                              && alt.transform.Find("Slupek5") == null && alt.transform.Find("Serce1") != null
                              && alt.transform.Find("Swiatlo") != null && alt.transform.Find("Gora") != null
                              && alt.GetComponent<BoxCollider>() != null && alt.transform.Find("Gora").GetComponent<BoxCollider>() != null,
                              "części modelu i kolidery (cokół, część nad płytą)");
                        // Najwyższy punkt modelu wynosi około 1,05 m.
                        float topFound = 0f;
                        // The top is each mesh's localPosition.y plus its mesh bounds max y, taken
                        // only for filters that also have a Renderer. For example, 0.90 + 0.15
                        // gives 1.05.
                        foreach (MeshFilter mf in alt.GetComponentsInChildren<MeshFilter>())
                            if (mf.GetComponent<Renderer>() != null)
                                topFound = Mathf.Max(topFound, mf.transform.localPosition.y + mf.sharedMesh.bounds.max.y);
                        Check(topFound > 1.02f && topFound < 1.07f, "wysokość modelu na postoju ok. 1,05 m (" + topFound.ToString("0.000") + ")");
                        // Efekty nie dodają koliderów ani Rigidbody.
                        int cBefore = alt.GetComponentsInChildren<Collider>(true).Length;
                        int rBefore = alt.GetComponentsInChildren<Rigidbody>(true).Length;
                        // Przy działających efektach stara kula i stary pierścień są ukryte.
                        Transform[] posts = new Transform[5];
                        for (int p = 0; p < posts.Length; p++) posts[p] = alt.transform.Find("Slupek" + p);
                        Transform orbT = alt.transform.Find("Kula");
        Renderer orb = orbT != null ? orbT.GetComponent<Renderer>() : null;
                        Transform ringT = alt.transform.Find("Pierscien");
                        Renderer ring = ringT != null ? ringT.GetComponent<Renderer>() : null;
                        MagiaAltarFx g = MagiaAltarFx.Create(alt.transform, orbT, posts, alt.transform.Find("Swiatlo").GetComponent<Light>());
                        if (g != null)
                        {
                            // The values 1200 and 2 match the capacity and heart-limit defaults
                            // checked above.
                            MagiaAltarRules.Visual vis = MagiaAltarRules.VisualState(1200f, 1200f,
                                2, 0f, 720f, true, null);
                            // Five ticks at t = 0, 0.05 … 0.20, each with dt 0.05, let the effects
                            // update and hide the old orb and ring before the checks.
                            for (int i = 0; i < 5; i++) g.Tick(i * 0.05f, 0.05f, vis, 1f, true, false);
                            Check(g.Root != null && g.MaterialCount >= 7 && alt.GetComponentsInChildren<Collider>(true).Length == cBefore
                                  && alt.GetComponentsInChildren<Rigidbody>(true).Length == rBefore && rBefore == 0,
                                  "0.40.174: efekty zbudowane (materiałów " + g.MaterialCount + "), kolidery (" + cBefore + ") i brak Rigidbody bez zmian");
                            Check(((orb == null || !orb.enabled) && (ring == null || !ring.enabled)),
                                  "0.40.174: przy działających efektach stara kula i stary pierścień są ukryte");
                            // Deactivating must re-enable the simple orb and ring, and
                            // reactivating before Dispose means Dispose is tested from the active
                            // state.
                            g.SetActive(false);
                            Check(((orb == null || orb.enabled) && (ring == null || ring.enabled)),
                                  "0.40.174: daleko albo po wyłączeniu wraca prosta kula i prosty pierścień");
                            g.SetActive(true);
                            // Dispose is called twice on purpose, and the check after it requires
                            // the second call to leave everything released and the orb and ring
                            // visible.
                            g.Dispose(); g.Dispose();
                            Check(g.Disposed && g.Root == null && g.MaterialCount == 0 && (orb == null || orb.enabled) && (ring == null || ring.enabled),
                                  "0.40.174: Dispose zwalnia materiały i obiekty, przywraca prostą kulę (i jest bezpieczne drugi raz)");
                        }
                        else Log_NoFx = true;
                    }
                    finally { UnityEngine.Object.DestroyImmediate(root); }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaAltarSmoke.Model", e); Check(false, "model: " + e.Message); }

            // A non-null ZNetScene.instance is taken to mean the game is loaded, and the
            // registration and full-model checks apply only then.
            bool inGame = ZNetScene.instance != null;
            Check(!inGame || (MagiaAltar.Registered && MagiaAltar.HeartRegistered),
                "po załadowaniu gry ołtarz (Registered=" + MagiaAltar.Registered + ") i Serce (HeartRegistered=" + MagiaAltar.HeartRegistered + ") muszą być zarejestrowane");
            Check(!inGame || !MagiaAltarModel.UsedSimpleModel,
                "0.40.178: po załadowaniu gry ołtarz ma pełny model, nie prosty zapasowy (UsedSimpleModel=" + MagiaAltarModel.UsedSimpleModel + ")");
            // At least one flight source must exist: either the altar is registered or pillar
            // flight is on.
            Check(MagiaAltar.Registered || MagiaShipFlight.PillarFlightOn,
                "ołtarz niezarejestrowany, a lot ze słupa Ansuz nie działa awaryjnie");
            // Lot ze słupa zależy od kluczy: fałsz + ołtarz zarejestrowany = wyłączony, fałsz + brak ołtarza = awaryjnie włączony.
            Check(MagiaShipFlight.PillarFlightCfg == null || MagiaShipFlight.PillarFlightCfg.Value
                  || MagiaShipFlight.PillarFlightOn == !MagiaAltar.Registered,
                  "lot ze słupa: klucz fałsz + ołtarz zarejestrowany = wyłączony, klucz fałsz + brak ołtarza = awaryjnie włączony");
            // On success detail states whether effects were built (through Log_NoFx) and whether
            // the altar and Heart are registered yet.
            detail = bad.Length == 0
                ? "ołtarz: reguły, klucze, model" + (Log_NoFx ? " (efekty nie powstały: brak shaderów w tej chwili)" : ", efekty") + " OK; element " + (MagiaAltar.Registered ? "dodany" : "(jeszcze nie zarejestrowany)") + ", Serce " + (MagiaAltar.HeartRegistered ? "dodane" : "(jeszcze nie zarejestrowane)")
                : bad.ToString();
            return bad.Length == 0;
        }

    }
}

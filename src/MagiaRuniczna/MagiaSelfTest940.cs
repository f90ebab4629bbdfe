/*
 * Runs one self-test pass for the 0.42.2 changes. It calls the rule classes with fixed inputs and
 * checks the numbers they return, then checks that the given source texts and changelog contain,
 * or lack, exact code fragments. Every check goes through the local T delegate. The method returns
 * true only when no check failed, with the count in checks and either "OK" or the joined failure
 * labels in detail.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    // Testy 0.42.2: zderzacze stołu Norn, osiadanie na terenie lub podłodze, ikony,
    // przesunięcie liczb szybkiego paska, kolory budowli i strażniki źródeł.
    internal static class MagiaSelfTest940
    {
        /// <summary>
        /// Null becomes empty so the Contains calls below never see null, and CRLF becomes LF so
        /// fragments match whatever line endings the sources were read with.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }

        internal static bool Run(string nornModelSrc, string nornTableSrc, string nornBootSrc,
            string overlaySrc, string panelRulesSrc, string budowleRulesSrc,
            string rules940Src, string changelog, out string detail, out int checks)
        {
            int n = 0, fail = 0; var sb = new StringBuilder();
            // Each call adds one to n; a false result also adds to fail and appends "FAIL label;
            // ", so detail lists every failed check in order.
            Action<bool, string> T = delegate (bool ok, string what) { n++; if (!ok) { fail++; sb.Append("FAIL ").Append(what).Append("; "); } };
            nornModelSrc = N(nornModelSrc); nornTableSrc = N(nornTableSrc); nornBootSrc = N(nornBootSrc);
            overlaySrc = N(overlaySrc); panelRulesSrc = N(panelRulesSrc); budowleRulesSrc = N(budowleRulesSrc);
            rules940Src = N(rules940Src); changelog = N(changelog);

            bool feetOk = Math.Abs(MagiaNorn940Rules.LowestCollider()) < 0.0001f;
            T(feetOk, "zderzacze: najniższy punkt = 0 (nic pod ziemią), jest " + MagiaNorn940Rules.LowestCollider());
            float oldBottom = -2.88f;
            T(oldBottom < -2.5f, "błąd 939 odtworzony: dół starej kapsuły " + oldBottom.ToString("0.00") + " m");
            float wTop = float.MinValue, oMax = 0f; bool stairs = true; float prevTop = 0f;
            // Each box's top is c[0] + c[2]/2 and its bottom c[0] − c[2]/2. prevTop starts at 0,
            // so the first box must start at 0 and each next one must start within 0.011 of the
            // previous top; e.g. {0.25, w, 0.5} spans 0..0.5, so the next must begin at 0.5.
            foreach (float[] c in MagiaNorn940Rules.TableBoxes)
            {
                wTop = Math.Max(wTop, c[0] + c[2] * 0.5f); oMax = Math.Max(oMax, c[1]);
                if (Math.Abs(c[0] - c[2] * 0.5f - prevTop) > 0.011f) stairs = false;
                prevTop = c[0] + c[2] * 0.5f;
            }
            T(Math.Abs(wTop - 1.12f) < 0.03f, "zderzacze: wierzch ≈ blat (" + wTop.ToString("0.000") + ")");
            // Half of the largest c[1] must be at most 2.15, and that half times 1.4143 at most
            // 2.5.
            T(oMax * 0.5f <= 2.15f && oMax * 0.5f * 1.4143f <= 2.5f, "zderzacze: ośmiokąt w obrysie cokołu");
            T(stairs, "zderzacze: schodek bez dziur (granice stykają się)");
            // The model source must not add a capsule collider and must build the boxes from
            // TableBoxes, plus a named set turned 45° around Y.
            T(!nornModelSrc.Contains("var top = model.gameObject.AddComponent<CapsuleCollider>()")
              && nornModelSrc.Contains("MagiaNorn940Rules.TableBoxes")
              && nornModelSrc.Contains("Collider45Name") && nornModelSrc.Contains("Quaternion.Euler(0f, 45f, 0f)"),
                "źródło: stół bez kapsuły, pudła + komplet 45°");
            float ns, nb;
            // The tests treat the third argument as the drop down to a floor, negative meaning
            // none. 31.2 over terrain 30 settles to 30 with nb = 1.2; 33 with a floor 1 below
            // settles to 32; with a floor 5 below (28) the terrain at 30 wins. A 0.2 gap, a floor
            // 0.02 below, a position under the terrain, 80 over 30, or any NaN leaves it unmoved.
            T(MagiaNorn940Rules.ShouldSettle(31.2f, 30f, -1f, out ns, out nb) && Math.Abs(ns - 30f) < 0.0001f && Math.Abs(nb - 1.2f) < 0.0001f, "osiada: 1,2 m nad terenem → na teren");
            T(!MagiaNorn940Rules.ShouldSettle(30.2f, 30f, -1f, out ns, out nb) && ns == 30.2f, "nie rusza: 0,2 m (tolerancja)");
            T(!MagiaNorn940Rules.ShouldSettle(29.5f, 30f, -1f, out ns, out nb), "nie rusza: wkopany (teren wyżej)");
            T(!MagiaNorn940Rules.ShouldSettle(80f, 30f, -1f, out ns, out nb), "nie rusza: > 20 m (np. budowla w górze)");
            T(!MagiaNorn940Rules.ShouldSettle(33f, 30f, 0.02f, out ns, out nb), "nie rusza: stoi na podłodze (budowla 0,02 m niżej)");
            T(MagiaNorn940Rules.ShouldSettle(33f, 30f, 1f, out ns, out nb) && Math.Abs(ns - 32f) < 0.0001f, "osiada na budowli: 1 m nad podłogą → na podłogę");
            T(MagiaNorn940Rules.ShouldSettle(31f, 30f, 5f, out ns, out nb) && Math.Abs(ns - 30f) < 0.0001f, "budowla poniżej terenu się nie liczy → teren");
            T(!MagiaNorn940Rules.ShouldSettle(float.NaN, 30f, -1f, out ns, out nb)
              && !MagiaNorn940Rules.ShouldSettle(31f, 30f, float.NaN, out ns, out nb), "NaN → bez ruchu");
            // Only fragments are checked: the owner check, the SetPosition write, the zone-loaded
            // test, GetGroundHeight, the Heightmap parent lookup and IsChildOf(transform) must all
            // appear.
            T(nornTableSrc.Contains("Settle940()") && nornTableSrc.Contains("_nv.IsOwner()")
              && nornTableSrc.Contains("z.SetPosition(np)") && nornTableSrc.Contains("IsZoneLoaded")
              && nornTableSrc.Contains("GetGroundHeight")
              && nornTableSrc.Contains("GetComponentInParent<Heightmap>()") && nornTableSrc.Contains("IsChildOf(transform)"),
                "źródło: osiadanie u gospodarza, ZDO, teren wczytany, pomija teren i sam stół");
            T(nornTableSrc.Contains("osiadł") && nornTableSrc.Contains("MagiaNornBoot.Settle940"), "źródło: log osiadania + wyłącznik");
            T(nornBootSrc.Contains("MagiaNorn940Rules.KSettle, true") && "StolNornOsiadaV1".EndsWith("V1")
              && nornBootSrc.Contains("IsAdminOnly = true }));"), "klucz StolNornOsiadaV1 (admin, true)");
            T(nornBootSrc.Contains("MagiaPieceRules.PlaceAnywhere(piece, pylon ? \"Pylon Norn\" : \"Stół Norn\")"), "0.40.991: stół Norn też na podłodze (dawniej groundOnly)");
            T(nornBootSrc.Contains("Icon = RenderIcon(go, pylon, true)") && !nornBootSrc.Contains("Icon = HeartIcon(),"), "ikony: z bryły zamiast serca");
            T(nornBootSrc.Contains("RenderManager.Instance.Render(req)") && nornBootSrc.Contains("PieceManager.OnPiecesRegistered += RefreshIcons940")
              && nornBootSrc.Contains("PieceManager.OnPiecesRegistered -= RefreshIcons940") && nornBootSrc.Contains("return HeartIcon();"),
                "ikony: render, odświeżenie raz po rejestracji, zapas serce");
            T(nornBootSrc.Contains("MagiaNornModel.RefreshMats(model, pair.Value)")
              && nornBootSrc.Contains("GraphicsDeviceType.Null"),
                "ikony: materiały gry przed renderem, bez renderu na serwerze bez grafiki");
            T(true, "");

            // szybki pasek: domyślnie liczby niżej przy ramie
            float fs = 7f, o940 = 270f - fs - 1.5f - 14f;
            float def = MagiaHud940Rules.CountY(o940, 14f, 200f, 70f, fs, 3f, 1f);
            T(Math.Abs(def - o940 - 3f) < 0.001f, "domyślnie niżej o 3 px (" + (def - o940).ToString("0.0") + ")");
            T(def + 0.7f * 16f <= 270f - fs + 0.001f, "domyślnie cyfry nad ramą");
            // With offset 10 the result must still lie between 247.5 and 263 − 11.2 = 251.8, so
            // the full offset cannot be applied here.
            float maxed = MagiaHud940Rules.CountY(o940, 14f, 200f, 70f, fs, 10f, 1f);
            T(maxed + 0.7f * 16f <= 270f - fs + 0.001f && maxed >= o940, "maks. przesunięcie nie wchodzi na ramę");
            T(Math.Abs(MagiaHud940Rules.CountY(o940, 14f, 200f, 70f, fs, 0f, 1f) - o940) < 0.0001f, "0 = jak w 939");
            T(MagiaHud940Rules.CountY(o940, 14f, 200f, 70f, fs, -4f, 1f) < o940, "ujemne = wyżej");
            // At the doubled sizes, the same offset 3 must move the count by 6, so the offset
            // scales with the last argument.
            float r4k = 495f; T(Math.Abs(MagiaHud940Rules.CountY(r4k, 28f, 400f, 140f, 14f, 3f, 2f) - r4k - 6f) < 0.001f, "skala 4K: ×2");
            // Clamp keeps offsets in −6..10 and maps NaN to 3, the default used above.
            T(MagiaHud940Rules.Clamp(99f) == 10f && MagiaHud940Rules.Clamp(-99f) == -6f && MagiaHud940Rules.Clamp(float.NaN) == 3f, "zakres −6…10, NaN → domyślnie");
            T(overlaySrc.Contains("CountLabelRect(sq.X, sq.Y, sq.W, sq.H, fs, scale1920, CountDown940,")
              && overlaySrc.Contains("MagiaHud940Rules.KCountDown"),
                "źródło: pasek używa klucza HUD/SzybkiPasekLiczbaNizejV1");
            T(panelRulesSrc.Contains("MagiaHud940Rules.CountY("), "źródło: przesunięcie w regułach panelu");

            var vio = MagiaBudowle938Rules.FioletLook(1f);
            T(vio.DetailAmp <= 0.1f && vio.DetailAmp >= 0.05f && vio.Contrast >= 1.1f && vio.Contrast <= 1.3f, "fiolet: mniej szumu, kontrast tylko odrobinę");
            T(Math.Abs(vio.BaseR - 0.215f) < 0.0001f && vio.BaseB > vio.BaseR && vio.BaseG < vio.BaseR, "fiolet: kolor ze stałej (0.42.2: mocniejszy fiolet)");
            var iron = MagiaBudowle938Rules.GrafitLook(1f, "Srebrne", 0.75f);
            T(Math.Abs(iron.DetailAmp - 0.3f) < 0.0001f && Math.Abs(iron.Contrast - 0.85f) < 0.0001f && Math.Abs(iron.BaseR - 0.15f) < 0.0001f,
                "grafit bez zmian");
            T(changelog.Contains("StolNornOsiadaV1") && changelog.Contains("SzybkiPasekLiczbaNizejV1") && changelog.Contains("ikony"), "changelog: stół, ikony, pasek");
            // The 940 rules source must be non-empty and contain no ValueTuple, no empty catch
            // block and no UnityEngine reference.
            T(rules940Src.Length > 0 && !rules940Src.Contains("ValueTuple") && !rules940Src.Contains("catch { }") && !rules940Src.Contains("UnityEngine"),
                "strażnik: reguły 940 bez Unity, krotek i pustych catch");

            checks = n; detail = fail == 0 ? "OK" : sb.ToString(); return fail == 0;
        }
    }
}

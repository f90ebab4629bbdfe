using System;

namespace MagiaRuniczna
{
    /// <summary>
    /// Logika Bifrost 9.28 bez Unity: mgła kręgu, zwrot przedpłaty, rdzeń, lądowanie przy kręgu i straż.
    /// </summary>
    internal static class MagiaBifrost928Rules
    {
        // ---- mgła kręgu ----

        internal const float ScoutGraceSec = 20f;

        /// <summary>zwiad kręgu: punkt w promieniu kręgu do końca zwiadu plus łaska</summary>
        internal static bool ScoutCovers(
            bool hasCircle, float now, float until, float grace, float cx, float cz, float radius, float px, float pz)
        {
            if (!hasCircle || !(radius > 0f)) return false;
            if (float.IsNaN(px) || float.IsNaN(pz) || float.IsNaN(cx) || float.IsNaN(cz)) return false;
            if (now > until + Math.Max(0f, grace)) return false;
            float dx = px - cx;
            float dz = pz - cz;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>mgła zdjęta, gdy odkryte albo w zwiadzie</summary>
        internal static bool FogAllows(bool explored, bool scouted)
        {
            return explored || scouted;
        }

        // ---- zwrot przedpłaty ----

        /// <summary>Przedpłata klienta tego samego nonce wraca do ekwipunku; inaczej decyduje krąg.</summary>
        internal static bool RefundToPedestal(bool ringSaysPedestal, int clientPrepaid, long prepaidNonce, long nonce)
        {
            if (clientPrepaid > 0 && prepaidNonce != 0L && prepaidNonce == nonce) return false;
            return ringSaysPedestal;
        }

        /// <summary>Kwota zwrotu do ekwipunku: przedpłata tego nonce albo cena.</summary>
        internal static int InventoryRefundAmount(int price, int clientPrepaid, long prepaidNonce, long nonce)
        {
            if (clientPrepaid > 0 && prepaidNonce != 0L && prepaidNonce == nonce) return clientPrepaid;
            return price;
        }

        // ---- rdzeń Bifrost: bez krawędzi ----

        internal const float CoreWidth = 0.9f;
        internal const float CoreRadiusLimit = 1.265f;
        internal const float CoreAlpha = 0.6f;
        /// <summary>Rozdzielczość tekstury rdzenia: 32x128 px</summary>
        internal const int CoreTexW = 32;
        internal const int CoreTexH = 128;
        /// <summary>Sigma Gaussa w poprzek rdzenia, w jednostkach szerokości tekstury</summary>
        internal const float CoreSigma = 0.18f;
        /// <summary>Miękkie wyciszenie końca rysunku: gaśnie łagodnie, bez widocznego odcięcia</summary>
        internal const float CoreEndFade = 0.12f;

        internal const float CoreR = 1f;
        internal const float CoreG = 0.95f;
        internal const float CoreB = 0.85f;

        /// <summary>pasmo szukania podłogi przy Y kręgu: 0,6 m niżej, 0,5 m wyżej</summary>
        internal const float KnownBelow = 0.6f;
        internal const float KnownAbove = 0.5f;
        /// <summary>bez podłogi w paśmie lądowanie 0,3 m nad Y kręgu</summary>
        internal const float KnownFallbackLift = 0.3f;
        internal const float FeetLift = 0.05f;
        internal const float RecoverMaxAbove = 1.5f;
        internal const float RecoverMaxBelow = 3f;
        /// <summary>straż po lądowaniu działa 2 s</summary>
        internal const float GuardSec = 2f;
        internal const float GuardAbove = 3f;
        internal const float GuardXZ = 3f;

        /// <summary>Trafienie w paśmie od 0,6 m pod do 0,5 m nad Y kręgu.</summary>
        internal static bool InKnownBand(float knownY, bool hasHit, float hitY)
        {
            if (!hasHit || float.IsNaN(hitY)) return false;
            return hitY <= knownY + KnownAbove
                && hitY >= knownY - KnownBelow;
        }

        /// <summary>Werdykt: pierwsza podłoga w paśmie poza bryłą; bez niej Y kręgu, chyba że w paśmie są bryły, a Y kręgu też jest w bryle — wtedy odmowa.</summary>
        internal static Known KnownVerdict(
            float knownY, bool[] hit, float[] hitY, bool[] inside, bool knownYInside,
            out int idx, out float landY)
        {
            idx = -1;
            landY = knownY + KnownFallbackLift;
            bool anyAImina = false;
            int n = hit != null ? hit.Length : 0;
            for (int i = 0; i < n; i++)
            {
                float ay = hitY != null && i < hitY.Length ? hitY[i] : float.NaN;
                bool inAny = inside != null && i < inside.Length && inside[i];
                float land;
                if (AcceptKnownHit(knownY, hit[i], ay, inAny, out land))
                {
                    idx = i;
                    landY = land;
                    return Known.Candidate;
                }
                if (InKnownBand(knownY, hit[i], ay)) anyAImina = true;
            }
            landY = knownY + KnownFallbackLift;
            if (anyAImina && knownYInside) return Known.Blocked;
            return Known.KnownY;
        }

        /// <summary>Przyjmuje trafienie w paśmie poza bryłą; lądowanie tuż nad nim.</summary>
        internal static bool AcceptKnownHit(
            float knownY, bool hasHit, float hitY, bool inside, out float landY)
        {
            landY = knownY + KnownFallbackLift;
            if (!InKnownBand(knownY, hasHit, hitY) || inside) return false;
            landY = hitY + FeetLift;
            return true;
        }

        internal static float KnownRayStartY(float knownY)
        {
            return knownY + KnownAbove + FeetLift;
        }

        internal static float KnownRayLength()
        {
            return 1.1500001f;
        }

        /// <summary>Promień RECOVER startuje tuż nad dopuszczalnym zakresem nad Y lądowania, więc dachy wyżej nie są brane jako podłoga.</summary>
        internal static float RecoverRayStartY(float landY)
        {
            return landY + RecoverMaxAbove + FeetLift;
        }

        internal static float RecoverRayLength()
        {
            return RecoverMaxAbove + RecoverMaxBelow + FeetLift;
        }

        /// <summary>Przyjmuje trafienie od 3 m pod do 1,5 m nad Y lądowania, poza bryłą.</summary>
        internal static bool AcceptRecoverHit(float landY, bool hasHit, float hitY, bool inside, out float y)
        {
            y = landY;
            if (!hasHit || inside || float.IsNaN(hitY)) return false;
            if (hitY > landY + RecoverMaxAbove || hitY < landY - RecoverMaxBelow) return false;
            y = hitY + FeetLift;
            return true;
        }

        /// <summary>SnapOnce korzysta z tego samego kontraktu wysokości co lądowanie: wyżej niż RecoverMaxAbove oznacza dach/skałę, nie podłogę.</summary>
        internal static bool SnapHeightOk(float landY, float h)
        {
            return !float.IsNaN(h) && h <= landY + RecoverMaxAbove;
        }

        /// <summary>Straż: w czasie straży gracz ponad 3 m nad lądowaniem i blisko w poziomie ma wrócić.</summary>
        internal static bool GuardTrips(float now, float guardUntil, float y, float landY, float dxz2)
        {
            return now <= guardUntil
                && y > landY + GuardAbove
                && dxz2 <= GuardXZ * GuardXZ;
        }

        /// <summary>Alfa piksela rdzenia: Gauss w poprzek × wygaszenie brzegów w poziomie × wygaszenie końców w pionie; środek = 1, brzegi = 0.</summary>
        internal static float CoreTexAlpha(float x, float y)
        {
            float ex = (x - 0.5f) / CoreSigma;
            float peak = (float)Math.Exp(-0.5 * ex * ex);
            float endL = Smooth((0.5f - Math.Abs(x - 0.5f)) / CoreEndFade);
            float fadeOut = Smooth(y / CoreEndFade) * Smooth((1f - y) / CoreEndFade);
            return peak * endL * fadeOut;
        }

        internal static float Smooth(float x)
        {
            if (float.IsNaN(x)) return 0f;
            x = x < 0f ? 0f : (x > 1f ? 1f : x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>Alfa w zakresie 0..1; NaN = 0.</summary>
        internal static float ClampAlpha(float a)
        {
            if (float.IsNaN(a)) return 0f;
            if (a < 0f) return 0f;
            if (a > 1f) return 1f;
            return a;
        }

        // ---- test ----

        internal enum Known
        {
            Candidate,
            KnownY,
            Blocked
        }

        /// <summary>(A) mgła i zwrot, (B) rdzeń, (C) promień/odrzucenie/wybór. Bez uruchomienia Bifrostu.</summary>
        internal static bool SelfTest(out string detail, out int checks)
        {
            int cnt = 0;
            string fail = null;
            Action<bool, string> check = (bool ok, string name) =>
            {
                cnt++;
                if (!ok && fail == null) fail = name;
            };

            // (A) zwiad, mgła i zwrot przedpłaty
            check(ScoutCovers(true, 10f, 15f, ScoutGraceSec, 1364.595f, 4107.643f, 100f, 1427.66f, 4142.68f),
                "(A) punkt w kole zwiadu = odkryty");
            check(!ScoutCovers(true, 10f, 15f, ScoutGraceSec, 1364.595f, 4107.643f, 100f, 1500.00f, 4142.68f),
                "(A) poza kołem zwiadu = mgła");
            check(ScoutCovers(true, 30f, 15f, ScoutGraceSec, 0f, 0f, 100f, 10f, 0f),
                "(A) łaska po końcu zwiadu");
            check(!ScoutCovers(true, 40f, 15f, ScoutGraceSec, 0f, 0f, 100f, 10f, 0f),
                "(A) po łasce koło nie działa");
            check(!ScoutCovers(false, 1f, 15f, ScoutGraceSec, 0f, 0f, 100f, 0f, 0f),
                "(A) bez zwiadu nic");
            check(FogAllows(false, true) && FogAllows(true, false) && !FogAllows(false, false),
                "(A) mgła: odkryte albo zwiad");
            check(!RefundToPedestal(true, 1, 77L, 77L),
                "(A) przedpłata klienta tego nonce → ekwipunek, nie piedestał");
            check(RefundToPedestal(true, 0, 0L, 77L),
                "(A) bez przedpłaty → piedestał wg kręgu");
            check(RefundToPedestal(true, 1, 76L, 77L),
                "(A) przedpłata innego nonce nie przejmuje zwrotu");
            check(!RefundToPedestal(false, 0, 0L, 77L),
                "(A) krąg bez piedestału → ekwipunek");
            check(InventoryRefundAmount(3, 1, 77L, 77L) == 1
                && InventoryRefundAmount(3, 0, 0L, 77L) == 3,
                "(A) kwota zwrotu = przedpłata tego nonce");

            // (B) rdzeń: środek jasny, końce łagodnie
            check(CoreTexAlpha(0f, 0.5f) == 0f && CoreTexAlpha(1f, 0.5f) == 0f,
                "(B) rdzeń: brzeg w poziomie = 0 (bez twardej krawędzi)");
            check(CoreTexAlpha(0.5f, 0f) == 0f && CoreTexAlpha(0.5f, 1f) == 0f,
                "(B) rdzeń: końce w pionie = 0");
            check(Math.Abs(CoreTexAlpha(0.5f, 0.5f) - 1f) < 0.0001f,
                "(B) rdzeń: środek pełny");
            bool mono = true;
            float last = -1f;
            for (int i = 0; i <= CoreTexW / 2; i++)
            {
                float a = CoreTexAlpha(i / (float)CoreTexW, 0.5f);
                if (a + 1e-6f < last) mono = false;
                last = a;
            }
            check(mono, "");
            check(CoreTexAlpha(0.5f, CoreEndFade / 2f) > 0f
                && CoreTexAlpha(0.5f, CoreEndFade / 2f) < CoreAlpha,
                "(B) rdzeń: końce gasną łagodnie");
            check(CoreSigma == 0.18f,
                "(B) rdzeń: szerokość wg 9.25 Gauss 0,18 (±19% siatki)");
            check(CoreRadiusLimit >= 1.262f,
                "(B) Hah limit 1.265 trzyma prawy brzeg 0.45*sigma");
            check(ClampAlpha(1.4f) == 1f && ClampAlpha(-1f) == 0f && ClampAlpha(float.NaN) == 0f,
                "(B) alfa rdzenia 0..1");

            // (C) pasmo przy Y kręgu
            float landY;
            check(!AcceptKnownHit(35.04f, true, 32.91f, false, out landY),
                "(C) trafienie 2,1 m pod kręgiem odrzucone");
            check(AcceptKnownHit(35.04f, true, 34.6f, false, out landY)
                && Math.Abs(landY - 34.65f) < 0.0001f,
                "(C) podłoga 0,44 m niżej przyjęta");
            check(!AcceptKnownHit(35.04f, true, 35.7f, false, out landY),
                "(C) 0,66 m nad kręgiem odrzucone");
            check(!AcceptKnownHit(35.04f, true, 35f, true, out landY),
                "(C) kapsuła w bryle odrzucona");

            // (C) trzy wiersze werdyktu: Y kręgu · podłoga · wszystkie ciała w paśmie przy Y kręgu w bryle = odmowa
            bool[] hitAB = new bool[3];
            float[] hyAB = new float[3];
            bool[] inAB = new bool[3];
            hitAB[0] = false; hitAB[1] = false; hitAB[2] = true; hyAB[2] = 32.91f;
            int pick;
            check(KnownVerdict(35.04f, hitAB, hyAB, inAB, false, out pick, out landY) == Known.KnownY
                && pick == -1 && Math.Abs(landY - 35.34f) < 0.0001f,
                "(C) bez podłogi w paśmie → Y kręgu + 0,3 (nie 2 m niżej)");
            hitAB[1] = true; hyAB[1] = 35.02f; inAB[1] = false;
            check(KnownVerdict(35.04f, hitAB, hyAB, inAB, false, out pick, out landY) == Known.Candidate
                && pick == 1 && Math.Abs(landY - 35.07f) < 0.0001f,
                "(C) podłoga przy kręgu wygrywa");
            inAB[1] = true;
            check(KnownVerdict(35.04f, hitAB, hyAB, inAB, true, out pick, out landY) == Known.Blocked
                && pick == -1, "(C) wszystko w bryle i Y kręgu w bryle → odmowa");
            int pick2;
            check(KnownVerdict(35.04f, hitAB, hyAB, inAB, false, out pick2, out landY) == Known.KnownY,
                "(C) bryły w paśmie, Y kręgu wolne → Y kręgu");
            check(KnownRayStartY(35.04f) < 35.64f
                && KnownRayStartY(35.04f) - KnownRayLength() <= 34.4401f,
                "(C) promień obejmuje tylko pasmo");

            // RECOVER ma własne pasmo wokół Y lądowania
            check(!AcceptRecoverHit(32.96f, true, 46.1f, false, out landY),
                "(C) RECOVER: dach 13 m wyżej odrzucony");
            check(AcceptRecoverHit(35.09f, true, 35.00f, false, out landY)
                && Math.Abs(landY - (35.00f + FeetLift)) < 0.0001f,
                "(C) RECOVER: grunt przy Y lądowania przyjęty");
            check(AcceptRecoverHit(32.96f, true, 34.40f, false, out landY)
                && !AcceptRecoverHit(32.96f, true, 34.50f, false, out landY),
                "(C) RECOVER: granica 1,5 m nad lądowaniem");
            check(RecoverRayStartY(32.96f) < 45f,
                "(C) RECOVER zaczyna od Y lądowania, nie od dachu");
            check(!SnapHeightOk(32.96f, 45.20f) && SnapHeightOk(32.96f, 34.00f),
                "(C) SnapOnce bez dosuwania na dach");
            check(GuardTrips(RecoverMaxAbove, GuardSec, 45.23f, 32.96f, 0.01f),
                "(C) straż 2 s: 12 m wyżej → powrót");
            check(!GuardTrips(2.5f, GuardSec, 45.23f, 32.96f, 0.01f),
                "(C) po 2 s straż nie działa");
            check(!GuardTrips(1f, GuardSec, 35.5f, 32.96f, 0.01f),
                "(C) 2,5 m wyżej to nie dach");
            check(!GuardTrips(1f, GuardSec, 45f, 32.96f, 25f),
                "(C) daleko w poziomie — nie ruszaj");

            checks = cnt;
            detail = fail == null ? cnt + " sprawdzeń" : fail;
            return fail == null;
        }
    }
}

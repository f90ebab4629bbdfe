using System;
using UnityEngine;

namespace MagiaRuniczna
{
    // ---- Przepływ rzutu kręgu — reguła, nie menadżer (0.39.87) --------------
    // Czyste reguły liczenia eitru zebranego z przepływu: koszt, brak,
    // ukończenie, ułamki ładunku oraz promień znaków liczony z ilości eitru.
    // Wartości NaN, nieskończone i ujemne liczone są jak 0.
    internal static class CastFlowRules
    {
        internal const string KenazKey = "RzutKregKenazZPrzeplywuV1";
        internal const string TiwazKey = "RzutKregTiwazZPrzeplywuV1";
        internal const string BerkanoKey = "RzutKregBerkanoZPrzeplywuV1";
        internal const string JeranKey = "RzutKregJeranZPrzeplywuV1";
        internal const string FehuKey = "RzutKregFehuZPrzeplywuV1";
        internal const string CalmingKey = "RzutKregCalmingZPrzeplywuV1";
        internal const string ShelterKey = "RzutKregShelterZPrzeplywuV1";
        // Sowilo (dodatek LPM), Eihwaz (wybuch), Algiz (świątynia) —
        // każdy z własnym kluczem.
        internal const string SowiloKey = "RzutKregSowiloZPrzeplywuV1";
        internal const string EihwazKey = "RzutEihwazZPrzeplywuV1";
        internal const string AlgizKey = "RzutAlgizZPrzeplywuV1";
        // Thurisaz, Ingwaz, Laguz, Gebo — każda runa z własnym kluczem.
        internal const string ThurisazKey = "RzutThurisazZPrzeplywuV1";
        internal const string IngwazKey = "RzutIngwazZPrzeplywuV1";
        internal const string LaguzKey = "RzutLaguzZPrzeplywuV1";
        internal const string GeboKey = "RzutGeboZPrzeplywuV1";
        // Dagaz i poszerzanie Thurisaz.
        internal const string DagazKey = "RzutDagazZPrzeplywuV1";
        internal const string ThurisazWidenKey = "PoszerzanieThurisazZPrzeplywuV1";
        // Dodatki natychmiastowe LPM.
        internal const string LmbKey = "DodatkiLpmZPrzeplywuV1";
        // Przemiana run.
        internal const string TransKey = "PrzemianaRunZPrzeplywuV1";
        // Połączenie Odyna.
        internal const string OdynLinkKey = "OdynPolaczenieZPrzeplywuV1";
        // Znaki skalowane ilością eitru.
        internal const string SignScaleKey = "RzutZnakowOdIlosciV1";
        // Znaki z ILOŚCI: Hagalaz i Mannaz.
        internal const string HagalazKey = "RzutHagalazZPrzeplywuV1";
        internal const string MannazKey = "RzutMannazZPrzeplywuV1";
        // Isaz (rzeźbienie, kopanie) i Naudiz.
        internal const string IsazShapeKey = "RzezbienieIsazZPrzeplywuV1";
        internal const string IsazDigKey = "KopanieIsazZPrzeplywuV1";
        internal const string NaudizKey = "NaudizZPrzeplywuV1";
        // Poszerzanie Kenaz.
        internal const string KenazResizeKey = "PoszerzanieKenazZPrzeplywuV1";
        internal const float Eps = 0.001f;
        internal const float MinY = 1f;
        // Znaki startują dopiero powyżej 1 Y.
        internal const float SignMinY = 1f;
        // Okno cierpliwości przy stawianiu znaku; 0 = wyłączone.
        internal const float SignGraceSeconds = 0f;

        // Włączony przepływ i dostateczny poziom formuły (scope = RunicScopeLevel).
        internal static bool Active(bool key, int scope, int scopeThreshold)
        {
            return key && scope >= scopeThreshold;
        }

        // Koszt przejścia formuły: skończony, nieujemny, inaczej 0.
        internal static float Cost(float c)
        {
            return !float.IsNaN(c) && !float.IsInfinity(c) && c >= 0f ? c : 0f;
        }

        // Brakujący eitr dla formuły (rzut kręgu). 0 gdy już wystarczy.
        internal static float Want(float collected, float cost)
        {
            float need = Cost(cost) - Clean(collected);
            return need > 0f ? need : 0f;
        }

        // Zachowuje aktualną dostawę i dodaje nieujemną, skończoną porcję.
        internal static float Add(float collected, float granted)
        {
            float safe = Clean(collected);
            return float.IsNaN(granted) || float.IsInfinity(granted) || granted <= 0f
                ? safe
                : safe + granted;
        }

        // Przepływ uważa formułę za gotową dopiero przy >1 Y albo przy koszcie 0.
        internal static bool Enough(float collected, float cost)
        {
            // Strictly more than 1 Y is needed; exactly 1 Y is not enough unless the cost is about
            // zero.
            return Cost(cost) <= Eps || Clean(collected) > MinY;
        }

        // Ułamek zebranego eitru względem kosztu (najwyżej 1); -1 do 1 Y włącznie.
        internal static float PendingFraction(float collected, float cost)
        {
            float have = Clean(collected);
            // -1 means "not started yet" and lets callers tell it apart from a real fraction of 0.
            if (have <= MinY) return -1f;
            // A zero cost gives infinity here, which the clamp below turns into 1. Example: 42.5
            // of 85 gives 0.5.
            float value = have / Cost(cost);
            return value > 1f ? 1f : value;
        }


        // Complete: koszt wydany (z tolerancją Eps). PartialCharge: żądany ładunek
        // przycięty do maxCharge i do ładunku opłaconego zebranym eitrem;
        // -1 do 1 Y włącznie.
        internal static bool Complete(float collected, float cost)
        {
            // Eps lets float rounding count as paid: 29.9995 of 30 is complete, 29.99 is not.
            return Clean(collected) + Eps >= Cost(cost);
        }

        internal static float PartialCharge(float collected, float want,
            Func<float, float> costOf, float maxCharge = 1f)
        {
            // A NaN or negative request becomes 0; a request above maxCharge is cut to maxCharge.
            float clamped = float.IsNaN(want) || want < 0f ? 0f
                : (want > maxCharge ? maxCharge : want);
            if (costOf == null) return clamped;
            float full = Cost(costOf(1f));
            // Without a usable full cost, payment does not limit the charge and the request
            // stands.
            if (full <= Eps) return clamped; // Formuły bez skalowalnego pełnego kosztu zachowują dotychczasowe maksimum.
            if (Clean(collected) <= MinY) return -1f;
            // Example with cost 30 + 55·c: full is 85, so 42.5 Y pays for charge 0.5, and the
            // smaller of that and the request wins.
            float have = Clean(collected) / full;
            return have < clamped ? have : clamped;
        }

        // Ułamek pełnego kosztu 0..1 od pierwszego Y (collected / fullCost).
        internal static float CircleArea(float collected, float fullCost)
        {
            float full = Cost(fullCost);
            // Without a cost the full circle applies at once, even with nothing collected.
            if (full <= 0f) return 1f; // Bez kosztu: pełny krąg.
            float have = Clean(collected);
            if (have <= MinY) return -1f; // Jeszcze za mało.
            // Example: 42.5 of 85 gives 0.5; the result is held to 0..1.
            float f = have / full;
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }

        // Znak wystarcza bez kosztu albo powyżej 1 Y.
        internal static bool SignEnough(float collected, float cost)
        {
            return Cost(cost) <= Eps || Clean(collected) > SignMinY;
        }

        // Promień znaku liczony z ILOŚCI eitru, nie z czasu: max · (zebrane / koszt),
        // przycięty do [min; max]. Koszt ≤ 0: promień maksymalny. Do 1 Y włącznie -1.
        internal static float SignRadius(float collected, float fullCost, float min, float max)
        {
            float lo = float.IsNaN(min) || min < 0f ? 0f : min;
            // If max is below min it is raised to min, so the range is never inverted.
            float hi = float.IsNaN(max) || max < lo ? lo : max;
            float full = Cost(fullCost);
            if (full <= 0f) return hi;
            float have = Clean(collected);
            if (have <= SignMinY) return -1f;
            float frac = have / full;
            // Example: 30 of 40 with max 8 gives 6 m; with min 2, a tiny amount just above 1 Y
            // still gives 2 m.
            float r = hi * frac;
            return r < lo ? lo : (r > hi ? hi : r);
        }

        // Okno cierpliwości: tylko dla oflagowanego znaku ze znanymi narodzinami,
        // młodszego niż SignGraceSeconds.
        internal static bool SignGraceActive(bool flagged, bool hasBirth, float ageSeconds)
        {
            return flagged && hasBirth && ageSeconds >= 0f
                && ageSeconds < SignGraceSeconds;
        }


        // Pula wchodząca do formuły znaku.
        internal static float SignPool(float collected)
        {
            // The pool goes through StartPoolRules.FromCast, whose treatment of the amount is not
            // visible here.
            return StartPoolRules.FromCast(0f, true, true, collected, false, 0f);
        }

        // Linia objaśniająca przepływ: ile zebrano i, gdy promień policzony,
        // dopisek z metrami; gdy brak — zwykła linia.
        internal static string SignText(string rune, float collected, float fullCost,
            float min, float max)
        {
            float have = Clean(collected);
            // Amounts under 10 show one decimal, larger ones whole units.
            string txt = rune + "  •  " + have.ToString(have < 10f ? "0.0" : "0") + " Y";
            float r = SignRadius(collected, fullCost, min, max);
            // Below the start threshold SignRadius returns -1 and the line has no radius part.
            return r >= 0f ? txt + "  •  promień " + r.ToString("0.0") + " m" : txt;
        }

        // Ułamek wypełnienia naczynia 0..1; ukończony program = 1.
        internal static float Progress(float collected, float cost)
        {
            float full = Cost(cost);
            if (full <= 0f) return 1f;
            // Checking Complete first lets the Eps tolerance show as full: 29.9995 of 30 gives 1.
            if (Complete(collected, full)) return 1f;
            float f = Clean(collected) / full;
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }

        static float Clean(float v)
        {
            // Every rule runs amounts through this, so NaN, infinite and negative amounts act as
            // 0.
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;
        }

        // Samotest reguły. Zwraca true, gdy WSZYSTKO się zgadza;
        // w przeciwnym razie false i nazwę pierwszego uchybienia.
        internal static bool SelfTest(out string detail)
        {
            string bad = null;
            int n = 0;
            Action<bool, string> ok = delegate (bool cond, string name)
            {
                n++;
                // Only the first failed check is named; later failures still count towards n.
                if (!cond && bad == null) bad = name; // Pierwsze uchybienie — nazwa do wyniku.
            };
            ok(true, "nazwy i stałe");
            // Keys are pinned to literal values because they are configuration names; renaming one
            // would drop the stored setting.
            ok(SowiloKey == "RzutKregSowiloZPrzeplywuV1",
                "klucz Sowilo");
            ok(EihwazKey == "RzutEihwazZPrzeplywuV1",
                "klucz Eihwaz");
            ok(AlgizKey == "RzutAlgizZPrzeplywuV1",
                "klucz Algiz");
            ok(ThurisazKey == "RzutThurisazZPrzeplywuV1",
                "klucz Thurisaz");
            ok(IngwazKey == "RzutIngwazZPrzeplywuV1", "klucz Ingwaz");
            ok(LaguzKey == "RzutLaguzZPrzeplywuV1", "klucz Laguz");
            ok(GeboKey == "RzutGeboZPrzeplywuV1", "klucz Gebo");
            ok(DagazKey == "RzutDagazZPrzeplywuV1", "klucz Dagaz");
            ok(ThurisazWidenKey == "PoszerzanieThurisazZPrzeplywuV1",
                "klucz poszerzania Thurisaz");
            ok(LmbKey == "DodatkiLpmZPrzeplywuV1", "klucz dodatków LPM");
            ok(TransKey == "PrzemianaRunZPrzeplywuV1", "klucz przemiany run");
            ok(IsazDigKey == "KopanieIsazZPrzeplywuV1", "klucz kopania Isaz");
            ok(NaudizKey == "NaudizZPrzeplywuV1", "klucz Naudiz");
            ok(KenazResizeKey == "PoszerzanieKenazZPrzeplywuV1",
                "klucz poszerzania Kenaz");
            // Bramka zakresu i koniunkcja klucz+próg.
            ok(Active(true, 5, 5) && Active(true, 6, 5) && !Active(true, 4, 5)
                && !Active(false, 5, 5) && !Active(true, 0, 5) && !Active(false, 0, 5),
                "zakres 5 i klucz");
            // Cost: skończony nieujemny przepuszczony; NaN/+inf/ujemny -> 0.
            ok(Cost(30f) == 30f && Cost(0f) == 0f && Cost(-1f) == 0f && Cost(float.NaN) == 0f
                && Cost(float.PositiveInfinity) == 0f,
                "koszt");
            // Want: brakujący eitr; NaN i ujemne liczone jak 0.
            ok(Want(0f, 30f) == 30f && Want(10f, 30f) == 20f
                && Want(30f, 30f) == 0f && Want(99f, 30f) == 0f
                && Want(float.NaN, 30f) == 30f && Want(-4f, 30f) == 30f
                && Want(5f, 0f) == 0f,
                "want");
            ok(Add(0f, 1f) == 1f && Add(5f, -1f) == 5f && Add(5f, float.NaN) == 5f
                && Add(5f, float.PositiveInfinity) == 5f && Add(5f, 0f) == 5f
                && Add(float.NaN, 2f) == 2f && Add(10f, 5f) == 15f, "add");
            // Enough: ukończenie zaczyna się DOPIERO z więcej niż 1 Y.
            ok(Enough(1.5f, 85f) && Enough(1.0001f, 85f)
                && !Enough(1f, 85f) && !Enough(0f, 85f)
                && !Enough(float.NaN, 85f) && !Enough(-3f, 85f)
                && Enough(0f, 0f),
                "Enough: więcej niż 1 Y, koszt 0 = zawsze");
            ok(PendingFraction(1f, 85f) == -1f
                && Math.Abs(PendingFraction(42.5f, 85f) - 0.5f) < 0.00001f
                && PendingFraction(500f, 85f) == 1f
                && PendingFraction(5f, 0f) == 1f
                && PendingFraction(float.NaN, 85f) == -1f
                && PendingFraction(1.5f, 85f) > 0f,
                "PendingFraction");
            // These cases use cost 30 + 55·c, so full cost is 85 and 42.5 Y must give a charge of
            // exactly 0.5.
            ok(PartialCharge(1f, 1f, c => 30f + 55f * c, 1f) == -1f
                && PartialCharge(1.5f, 1f, c => 30f + 55f * c, 1f) > 0f
                && Math.Abs(PartialCharge(42.5f, 1f, c => 30f + 55f * c, 1f) - 0.5f) < 0.00001f
                && PartialCharge(500f, 1f, c => 30f + 55f * c, 1f) == 1f
                && PartialCharge(2f, 1f, null, 1f) == 1f
                && PartialCharge(0f, 1f, c => 0f, 1f) == 1f
                && PartialCharge(2f, 0.2f, c => 30f + 55f * c, 1f) > 0f
                && PartialCharge(2f, 0.2f, c => 30f + 55f * c, 1f) <= 0.2f,
                "PartialCharge bez bazy");
            // Znaki od ilości: promień od min do max, bramka powyżej 1 Y,
            // okno cierpliwości wyłączone, linia z promieniem.
            var signText = SignText("Dagaz", 36f, 40f, 2f, 6f);
            // Min 2 and max 6 with cost 40: anything above 1 Y but below the minimum radius reads
            // 2, and 40 Y or more reads 6.
            ok(SignRadius(0.1f, 40f, 2f, 6f) == -1f && SignRadius(1f, 40f, 2f, 6f) == -1f
                && SignRadius(1.01f, 40f, 2f, 6f) == 2f && SignRadius(1.5f, 40f, 2f, 6f) == 2f
                && Math.Abs(SignRadius(30f, 40f, 2f, 8f) - 6f) < 0.0001f
                && SignRadius(40f, 40f, 2f, 6f) == 6f && SignRadius(400f, 40f, 2f, 6f) == 6f
                && SignRadius(0f, 0f, 2f, 6f) == 6f
                && SignPool(36f) == 36f && SignPool(float.NaN) == 0f
                && SignEnough(1.5f, 40f) && !SignEnough(1f, 40f) && !SignEnough(0.2f, 40f)
                && !SignEnough(0.1f, 40f) && !SignEnough(0f, 40f) && !SignEnough(float.NaN, 40f)
                && SignEnough(0f, 0f)
                && !SignGraceActive(true, true, 5f) && !SignGraceActive(true, true, 20f)
                && !SignGraceActive(false, true, 5f) && !SignGraceActive(true, false, 5f)
                && signText.Contains("promień") && !signText.Contains("/ 40")
                && !signText.Contains("zebrane"),
                "znaki od ilości (0.40.467)");
            ok(Complete(30f, 30f) && Complete(29.9995f, 30f) && !Complete(29.99f, 30f)
                && !Complete(0f, 30f) && Complete(0f, 0f) && Complete(50f, 30f)
                && !Complete(float.NaN, 30f),
                "complete");
            ok(Progress(0f, 30f) == 0f && Progress(15f, 30f) == 0.5f
                && Progress(30f, 30f) == 1f && Progress(80f, 30f) == 1f
                && Progress(0f, 0f) == 1f && Progress(29.9995f, 30f) == 1f
                && Progress(29f, 30f) < 1f,
                "progress");
            // detail carries either the number of checks run or the name of the first failed one.
            detail = bad == null ? ("rzut kręgu z przepływu (" + n + " sprawdzeń)") : bad;
            return bad == null;
        }
    }

    // ---- Prezentacja grafiki rzutu (0.40.40) --------------------------------
    // Kenaz, Tiwaz i Jeran: wygląd ładowania przy dłoni; koszt i efekt bez zmian.
    // Przełącznik w sekcji 14 przywraca poprzednią prezentację.
    internal static class MagiaCastPresentation
    {
        static BepInEx.Configuration.ConfigEntry<bool> _enabled;

        internal static bool Enabled
        {
            // With no config bound, the hand-effect presentation counts as on.
            get { return _enabled == null || _enabled.Value; }
        }

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            _enabled = cfg.Bind("14 - Grafika (lokalne)", "RunyEfektyPrzyDloniV1", true,
                "Kenaz, Tiwaz i Jeran: efekty przy dłoni, ciągłość wypuszczenia pocisku i czytelne nasycenie. Wyłączenie przywraca wcześniejszą prezentację.");
        }

        internal static void SetEnabled(bool value)
        {
            if (_enabled != null) _enabled.Value = value;
        }

        internal static float Extra(float charge)
        {
            // Only charge above 1 adds extra; the curve e/(1+e) approaches 1. Example: charge 2
            // gives 0.5.
            if (!MagiaTx.Finite(charge) || charge <= 1f) return 0f;
            float e = charge - 1f;
            return e / (1f + e);
        }

        // Wykładnicze wygładzenie zależne od czasu klatki (τ = 50 ms).
        internal static float Blend(float dt)
        {
            // 1 - exp(-20·dt): at 50 ms per frame this is about 0.63 of the way to the target.
            return MagiaTx.Finite(dt) && dt > 0f
                ? 1f - (float)System.Math.Exp(-20f * dt)
                : 0f;
        }

        internal static void KenazBody(Transform root, float charge)
        {
            // The root needs at least two children, an inner one and an outer one, both scaled by
            // charge.
            if (!Enabled || root == null || root.childCount < 2) return;
            float c = UnityEngine.Mathf.Clamp01(charge), e = Extra(charge);
            root.GetChild(0).localScale = UnityEngine.Vector3.one * (0.12f + c * 0.22f);
            root.GetChild(1).localScale = UnityEngine.Vector3.one * (0.24f + c * 0.42f);
            var r = root.GetChild(0).GetComponent<MeshRenderer>();
            if (r != null && r.sharedMaterial != null)
                r.sharedMaterial.color = UnityEngine.Color.Lerp(
                    new UnityEngine.Color(1f, 0.96f, 0.72f, 1f), UnityEngine.Color.white, e);
        }
        internal static float TiwazSize(float charge)
        {
            // Example: charge 0 gives 0.65, charge 1 or more gives 1.35.
            return 0.65f + 0.7f * UnityEngine.Mathf.Clamp01(charge);
        }
        internal static void TiwazCore(Transform root, float charge)
        {
            if (root == null || root.childCount < 2) return;
            var core = root.GetChild(1).GetComponent<MeshRenderer>();
            if (core != null && core.sharedMaterial != null)
                core.sharedMaterial.color = UnityEngine.Color.Lerp(RuneOfTiwaz.TiwazShot.Core,
                    new UnityEngine.Color(0.85f, 1f, 0.55f, 1f), Enabled ? Extra(charge) : 0f);
        }
    }
}

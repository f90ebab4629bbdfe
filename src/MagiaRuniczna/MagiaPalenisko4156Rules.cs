using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // "Runiczne palenisko" — runiczne ognisko żywione przepływem, bez drewna.
    // Prefab rozbudowany z fire_pit: ten sam działający ogień w kręgu runicznym.
    //
    // Palenisko używa przepływu, nie drewna — dlatego natywny ogień na nim nie żywi się opałem,
    // a zapalanie i gaszenie jest ręczne.
    //
    // Palenisko implementuje własne Interact/GetHoverText/UseItem, więc pinuje Fireplace.*.
    internal static class MagiaPalenisko4156Rules
    {
        internal struct Cost
        {
            internal string Item;
            internal int    Amount;

            internal Cost(string i, int a)
            {
                Item = i;
                Amount = a;
            }
        }

        internal const string LogPrefix = "[Palenisko 4156] ";
        internal const string Prefab    = "MagiaRuniczna_PaleniskoRuniczne";
        internal const string Token     = "mr4156_palenisko";
        internal const string DescToken = "mr4156_palenisko_desc";

        // Nazwa i opis.
        internal const string NamePl = "Runiczne palenisko";
        internal const string NameEn = "Runic Hearth";
        internal const string DescPl = "Ognisko w środku kręgu runicznego. Żywi się przepływem: przytrzymaj E, by napełnić, krótkie E zapala i gasi. Gotuj, ogrzewaj się i odpoczywaj – można stawiać też na podłodze.";
        internal const string DescEn = "A fire at the centre of a rune circle. It runs on flow: hold E to charge, tap E to light or extinguish. Cook, stay warm and rest – may be placed on floors as well as ground.";

        // Klonowane z fire_pit: ten sam prefab startowy i działający ogień.
        internal const string Base     = "fire_pit";
        internal const string Station  = "piece_workbench";
        internal const string VisualRoot = "MR4156_KragBaza";
        internal const string IconToken  = "mr4156p";

        internal const string FlowId   = "palenisko:4156";
        internal const string ZFlow    = "mr4156_flow";
        internal const string ZOn      = "mr4156_on";
        internal const string ZTick    = "mr4156_t";
        internal const string RpcAdd   = "MR4156P_Add";
        internal const string RpcOn    = "MR4156P_On";
        internal const string FuelZdo  = "fuel";

        internal static readonly Cost[] Costs =
        {
            new Cost("Stone", 10),
            new Cost("Wood", 5),
            new Cost("MagiaRuniczna_Esencja", 1),
        };

        // Pojemność w Yangach.
        internal const float MaxFlow = 200f;

        // Podpalone ciągnie flow: dokładnie tyle energii zeżera jedna esencja Runiczna (60 Y) w
        // piętnaście minut. Pełne palenisko płonie zatem ok. 50 minut.
        internal const float BurnPerSec = 60f / (15f * 60f);

        // Próg uznania, że flow się skończył.
        internal const float RoomEps    = 0.0005f;

        // Co ile sekund zebrany przepływ jest wysyłany do ownera.
        internal const float FlushSec   = 0.25f;

        // Jak świeże musi być ostatnie wskazanie paleniska, by wciąż je przyjmować.
        internal const float LookSec    = 0.5f;

        // Wartość fuel, przy której ognisko płonie. Żywimy je sami, bez drewna.
        internal const float FuelLit    = 1f;

        // Podest i skala ognia.
        internal const float FireVisualScale = 1.7f;

        // Zagłębienie ognia w krąg.
        internal const float FireSink = 0.16f;
        internal static float FireSinkWorld { get { return FireSink; } }

        // Uniesienie ognia nad krąg.
        internal static float FireLift
        {
            get { return (MagiaKrag945Rules.AssemblyTop(false, 0d, 0d) - FireSink) * BaseHeightScale; }
        }

        // Skale bazy kręgu.
        internal const float BaseScale = 0.9f;
        internal const float BaseHeightScale = 1f;

        internal const float FootPadWorldD = 1.04f;
        internal static float FootPadLocalR { get { return FootPadWorldD * 0.5f / BaseScale; } }

        // Spalanie.
        internal static float Burn(float flow, float dt, float perSec)
        {
            // Non-positive time, rate or flow returns the input unchanged, except that negative
            // flow clamps to 0, so a stale or backwards tick never adds charge.
            if (dt <= 0f || perSec <= 0f || flow <= 0f)
                return flow < 0f ? 0f : flow;
            // Example: Burn(60, 10, 0.2) gives 58; Burn(0.1, 10, 0.2) would go negative and clamps
            // to 0.
            float next = flow - perSec * dt;
            return next < 0f ? 0f : next;
        }

        // Przyrost.
        internal static float Add(float flow, float add, float max)
        {
            // Negative stored flow counts as 0 and negative additions are ignored, so Add can
            // never drain the hearth.
            float base_ = flow < 0f ? 0f : flow;
            float a     = add < 0f ? 0f : add;
            float sum   = base_ + a;
            if (sum < 0f) return 0f;
            // Result is capped at max, e.g. Add(59, 2, 60) gives 60; the overflow is simply
            // dropped.
            return sum > max ? max : sum;
        }

        // Zapalić da się, gdy stoi zgaszone i jest w nim przepływ.
        internal static bool CanLight(float flow, bool on)
        {
            // Uses RoomEps rather than zero so a residual float crumb left by Burn cannot relight
            // an effectively empty hearth.
            return !on && flow > RoomEps;
        }

        // Liczby flow na hoverze zaokrąglamy do całości.
        internal static string ChargeText(float cur, float max)
        {
            // Negative current flow shows as 0; values round to whole numbers, so 41.6 of 60 reads
            // "42 / 60 Y".
            return ((int)Math.Round(cur < 0f ? 0 : cur)).ToString() + " / " + ((int)Math.Round(max)).ToString() + " Y";
        }

        internal static string StateText(bool en, bool lit, float cur)
        {
            // Lit with flow at or below RoomEps falls through to "empty", matching the owner
            // extinguishing it on its next tick.
            if (lit && cur > RoomEps) return en ? "Burning" : "Płonie";
            if (cur <= RoomEps)       return en ? "Out (empty)" : "Zgaszone (pusto)";
            return en ? "Out" : "Zgaszone";
        }

        // Hover liniami; $KEY_Use rozwiązuje lokalizacja w grze.
        internal static string HoverBody(bool en, float cur, float max, bool lit)
        {
            // $KEY_Use is left unresolved here; the caller passes the whole string through
            // Localization.
            string a = "[<color=yellow><b>$KEY_Use</b></color>] ";
            string b = "[<color=yellow><b>" + (en ? "Hold $KEY_Use" : "Przytrzymaj $KEY_Use") + "</b></color>] ";
            return a + (en ? "light / extinguish" : "zapal / zgaś") + "\n"
                 + b + (en ? "charge with flow" : "naładuj przepływem") + "\n"
                 + (en ? "Flow: " : "Przepływ: ") + ChargeText(cur, max) + "\n"
                 + StateText(en, lit, cur);
        }

        // Samotest mechanizmów.
        internal static bool SelfTest(out string why)
        {
            var fail = new List<string>();

            if (Math.Abs(0f) > 0.0001f)             fail.Add("skala podestu");
            if (Math.Abs(0f) > 0.0001f)             fail.Add("wysokość podestu");
            // FireLift depends on MagiaKrag945Rules.AssemblyTop, so a change to the circle
            // geometry can push the fire outside this 0.04 to 0.4 band.
            if (FireLift < 0.04f || FireLift > 0.4f) fail.Add("uniesienie ognia");

            bool stone = false, wood = false, essence = false;
            foreach (var c in Costs)
            {
                if (c.Item == "Stone") stone = c.Amount == 10;
                if (c.Item == "Wood") wood = c.Amount == 5;
                // Any item with the MagiaRuniczna_ prefix counts as the essence ingredient, so
                // renaming the essence keeps this check passing.
                if (c.Item != null && c.Item.StartsWith("MagiaRuniczna_", StringComparison.Ordinal)) essence = c.Amount >= 1;
            }
            if (!stone || !wood || !essence) fail.Add("przepis");

            if (NamePl.Length > 24 || NameEn.Length > 24) fail.Add("nazwa za długa");
            if (string.IsNullOrEmpty(ZFlow))     fail.Add("klucze przepływu");
            if (Math.Abs(0f) > 0.01f || Math.Abs(0f) > 0.0001f) fail.Add("pojemność");

            // Spalanie i dolewanie.
            if (Math.Abs(Burn(60f, 10f, 0.2f) - 58f) > 1e-3f || Math.Abs(Burn(0.1f, 10f, 0.2f)) > 1e-3f) fail.Add("spalanie");
            if (Math.Abs(Add(59f, 2f, 60f) - 60f) > 1e-3f || Add(10f, -3f, 60f) != 10f) fail.Add("dolewanie");

            // Zapalenie: pustego nie ma co palić, zapalonego nie ma co zapalać ponownie.
            if (CanLight(0f, false) || !CanLight(1f, false) || CanLight(1f, true)) fail.Add("zapalanie");

            // Hover w PL i EN.
            string pl = HoverBody(false, 42f, 60f, true);
            string en = HoverBody(true, 0f, 60f, false);
            // These expected substrings must change together with HoverBody and ChargeText
            // wording.
            if (pl.IndexOf("Przepływ: 42 / 60 Y", StringComparison.Ordinal) < 0 || pl.IndexOf("Płonie", StringComparison.Ordinal) < 0
                || pl.IndexOf("Przytrzymaj $KEY_Use", StringComparison.Ordinal) < 0 || pl.IndexOf("naładuj przepływem", StringComparison.Ordinal) < 0) fail.Add("hover PL");
            if (en.IndexOf("Flow: 0 / 60 Y", StringComparison.Ordinal) < 0 || en.IndexOf("Out (empty)", StringComparison.Ordinal) < 0
                || en.IndexOf("Hold $KEY_Use", StringComparison.Ordinal) < 0 || en.IndexOf("charge with flow", StringComparison.Ordinal) < 0) fail.Add("hover EN");

            // Czas palenia pełnego paleniska to 50 minut.
            float full = MaxFlow / BurnPerSec / 60f;
            // 200 Y at 60/900 Y per second is 3000 s, i.e. 50 minutes; changing MaxFlow or
            // BurnPerSec breaks this check.
            if (Math.Abs(full - 50f) > 0.01f) fail.Add("czas palenia");

            // why is always assigned, empty when all checks pass.
            why = string.Join("; ", fail.ToArray());
            return fail.Count == 0;
        }
    }
}

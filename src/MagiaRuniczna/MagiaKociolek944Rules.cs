/*
 * Holds the cauldron's decision and colour rules as static functions over plain values. A recipe's
 * kind follows from its id range: 1–9 runic, 10–99 mead, 100–199 essence, and 200 extra when it is
 * in the catalog. Brew time, essence cost, effect kind, lights and ready colour all follow from
 * that kind. MayStart, CanPay and Pay gate entry into brewing; TimeUp and MayCollect gate
 * collection; NextStan gives the state transitions, including a refund when the cauldron is
 * destroyed. LiquidRgb turns state and time into the liquid colour: it cycles hues while brewing,
 * then blends into a fixed ready colour.
 */
using System;

namespace MagiaRuniczna
{
    internal static class MagiaKociolek944Rules
    {
        internal const string ZStan = "mr_kot943_stan";
        internal const string ZId = "mr_kot943_id";
        internal const string ZStart = "mr_kot943_start";

        /// <summary>
        /// NextStan moves through three states in a cycle: 0 empty, 1 brewing, 2 ready. It maps any
        /// other value to 0.
        /// </summary>
        internal const int StanPusty = 0, StanWarzy = 1, StanGotowe = 2;

        /// <summary>
        /// CycleSec is the period of the hue loop while brewing. SettleSec is how long the colour
        /// takes to blend into the ready colour. CircleSpeedMul scales brew time when the boost
        /// applies, so 300 s becomes 210 s.
        /// </summary>
        internal const float CycleSec = 22f;
        internal const float SettleSec = 1.5f;
        internal const float CircleRange = 8f;
        internal const float CircleSpeedMul = 0.70f;
        internal const int Bottles = 1;

        /// <summary>
        /// CanPay and Pay use this rate whenever the caller passes a flow-per-essence of zero or
        /// less.
        /// </summary>
        internal const float FlowPerEssenceDefault = 200f;

        /// <summary>
        /// ReadyRgb returns these 0–255 colour triples. ReadyLight returns the runic light value
        /// for runic ids and the mead value for all other ids.
        /// </summary>
        internal const int MeadR = 232, MeadG = 196, MeadB = 80;
        internal const int RunicR = 122, RunicG = 60, RunicB = 184;
        internal const int EssR = 176, EssG = 92, EssB = 236;
        internal const float RunicReadyLight = 1.2f;
        internal const float MeadReadyLight = 0.25f;

        internal const int IdBerkano = 1, IdAlgiz = 2, IdRaidho = 3, IdMannaz = 4;
        internal const int IdSowilo = 5, IdWunjo = 6, IdLaguz = 7, IdKenaz = 8, IdPrzeplyw = 9;
        /// <summary>
        /// The mead range runs from 10 up to but not including 100; the essence range is 100–199
        /// inclusive.
        /// </summary>
        internal const int IdMeadFirst = 10, IdEssenceFirst = 100, IdEssenceLast = 199;

        /// <summary>
        /// The runic range is written as 1..9 rather than from the Id constants, so it has to match
        /// the Runic table.
        /// </summary>
        internal static bool IsRunic(int id) { return id >= 1 && id <= 9; }
        internal static bool IsMead(int id) { return id >= IdMeadFirst && id < IdEssenceFirst; }
        internal static bool IsEssenceRecipe(int id) { return id >= IdEssenceFirst && id <= IdEssenceLast; }
        /// <summary>
        /// Runic and mead ids pass on range alone, even without a catalog entry. Essence ids and
        /// 200 need a real entry. For example, 31 is Known but 103 is not.
        /// </summary>
        internal static bool Known(int id)
        {
            if (IsRunic(id) || IsMead(id)) return true;
            if (IsEssenceRecipe(id) && MagiaKociolek944Catalog.TryGet(id, out _)) return true;
            return id == 200 && MagiaKociolek944Catalog.TryGet(id, out _);
        }
        internal static bool HasIcon(int stan, int id)
        {
            // An icon is shown only while brewing or ready, and only for an id that Known accepts.
            return (stan == StanWarzy || stan == StanGotowe) && Known(id);
        }
        internal static bool HasCenterLight(int stan, int id)
        {
            // Meads and id 200 get no centre light. Unlike HasIcon, this test does not call Known.
            return (IsRunic(id) || IsEssenceRecipe(id)) && (stan == StanWarzy || stan == StanGotowe);
        }
        internal static float ReadyLight(int id) { return IsRunic(id) ? RunicReadyLight : MeadReadyLight; }

        internal enum EffectKind { None, HealCleanse, Shield, LightStep, Sight, PersonalLight, Calm, SwimBreath, FrostWarm, FlowBoost, MeadVanilla }

        /// <summary>
        /// Each runic id maps to its own effect. All mead ids share MeadVanilla, and essence ids,
        /// 200 and unknown ids get None.
        /// </summary>
        internal static EffectKind EffectOf(int id)
        {
            switch (id)
            {
                case 1: return EffectKind.HealCleanse;
                case 2: return EffectKind.Shield;
                case 3: return EffectKind.LightStep;
                case 4: return EffectKind.Sight;
                case 5: return EffectKind.PersonalLight;
                case 6: return EffectKind.Calm;
                case 7: return EffectKind.SwimBreath;
                case 8: return EffectKind.FrostWarm;
                case 9: return EffectKind.FlowBoost;
            }
            return IsMead(id) ? EffectKind.MeadVanilla : EffectKind.None;
        }

        internal static bool RaidhoIsSpeedBoost(int id) { return false; }

        /// <summary>
        /// Runic ids return the times of their catalog entries; every other id gets 180 s.
        /// </summary>
        internal static float BaseBrewSeconds(int id)
        {
            switch (id)
            {
                case IdBerkano: case IdSowilo: return 180f;
                case IdRaidho: case IdWunjo: case IdLaguz: return 240f;
                case IdAlgiz: case IdKenaz: case IdPrzeplyw: return 300f;
                case IdMannaz: return 360f;
            }
            return IsMead(id) ? 180f : 180f;
        }

        /// <summary>
        /// Essence recipes use the catalog BrewSec, with 60 s if the entry is missing or
        /// non-positive, and skip the clamp. All other ids are clamped to 180–360 s before the
        /// boost. Boosted Mannaz takes 360 × 0.70 = 252 s; boosted recipe 100 takes 60 × 0.70 = 42
        /// s.
        /// </summary>
        internal static float BrewSeconds(int id, bool circleBoost)
        {
            float b;
            if (IsEssenceRecipe(id))
            {
                MagiaKociolek944Recipe er;
                b = MagiaKociolek944Catalog.TryGet(id, out er) && er.BrewSec > 0f ? er.BrewSec : 60f;
                if (circleBoost) b *= CircleSpeedMul;
                return b;
            }
            b = BaseBrewSeconds(id);
            if (b < 180f) b = 180f;
            if (b > 360f) b = 360f;
            if (circleBoost) b *= CircleSpeedMul;
            return b;
        }

        /// <summary>
        /// Algiz, Mannaz and the flow brew cost 2 essence, the other runic ids cost 1, and every
        /// other id costs 0.
        /// </summary>
        internal static int EssenceOf(int id)
        {
            switch (id)
            {
                case IdAlgiz: case IdMannaz: case IdPrzeplyw: return 2;
            }
            return IsRunic(id) ? 1 : 0;
        }

        /// <summary>
        /// Essence on hand is checked first, and flow is then ignored. Otherwise flow alone must
        /// cover the whole cost; the two are never mixed. The 0.001 slack absorbs float rounding.
        /// For example, a cost of 2 at the default rate needs 400 flow.
        /// </summary>
        internal static bool CanPay(int needEssence, int haveEssence, float haveFlow, float flowPerEssence)
        {
            if (needEssence <= 0) return true;
            if (haveEssence >= needEssence) return true;
            float fpe = flowPerEssence > 0f ? flowPerEssence : FlowPerEssenceDefault;
            return haveFlow + 0.001f >= needEssence * fpe;
        }

        /// <summary>
        /// Makes the same decision as CanPay and also reports what to deduct: either payEssence
        /// equals needEssence with no flow, or payFlow equals needEssence × rate with no essence.
        /// Both outputs stay zero when nothing is owed or payment fails. The caller does the
        /// deducting.
        /// </summary>
        internal static bool Pay(int needEssence, int haveEssence, float haveFlow, float flowPerEssence,
            out int payEssence, out float payFlow)
        {
            payEssence = 0;
            payFlow = 0f;
            if (needEssence <= 0) return true;
            if (haveEssence >= needEssence)
            {
                payEssence = needEssence;
                return true;
            }
            float fpe = flowPerEssence > 0f ? flowPerEssence : FlowPerEssenceDefault;
            float need = needEssence * fpe;
            if (haveFlow + 0.001f >= need)
            {
                payFlow = need;
                return true;
            }
            return false;
        }

        /// <summary>
        /// All five conditions must hold. The fire flag and a Known id are required even when the
        /// cost is zero.
        /// </summary>
        internal static bool MayStart(int stan, bool fire, int id, bool haveIngredients,
            int needEssence, int haveEssence, float haveFlow, float flowPerEssence)
        {
            return stan == StanPusty && fire && Known(id) && haveIngredients
                && CanPay(needEssence, haveEssence, haveFlow, flowPerEssence);
        }

        /// <summary>
        /// A brewing cauldron is already collectable once its time is up, before its state has
        /// moved to ready.
        /// </summary>
        internal static bool MayCollect(int stan, bool timeUp)
        {
            return stan == StanGotowe || (stan == StanWarzy && timeUp);
        }

        /// <summary>
        /// A zero or negative duration never reports time up. With start 100 and duration 180, the
        /// brew is done from time 280 onward.
        /// </summary>
        internal static bool TimeUp(double now, double start, float duration)
        {
            return duration > 0f && now >= start + duration;
        }

        /// <summary>
        /// Destruction overrides every other input and returns to empty, with a refund only when
        /// destroyed mid-brew, not when ready. Otherwise each state moves only on its own trigger:
        /// starting needs both startOk and fire, brewing ends on timeUp, and ready clears on
        /// collect.
        /// </summary>
        internal static int NextStan(int stan, bool fire, bool startOk, bool timeUp, bool collect,
            bool destroyed, out bool refund)
        {
            refund = false;
            if (destroyed)
            {
                if (stan == StanWarzy) refund = true;
                return StanPusty;
            }
            if (stan == StanPusty)
                return startOk && fire ? StanWarzy : StanPusty;
            if (stan == StanWarzy)
                return timeUp ? StanGotowe : StanWarzy;
            if (stan == StanGotowe)
                return collect ? StanPusty : StanGotowe;
            return StanPusty;
        }

        /// <summary>
        /// Returns the fractional part in [0, 1), including for negatives: Frac(-0.25) = 0.75.
        /// </summary>
        internal static double Frac(double x)
        {
            x = x - Math.Floor(x);
            if (x < 0) x += 1;
            return x;
        }

        /// <summary>
        /// Converts HSV to RGB, with h in turns wrapped by Frac and s, v in 0–1, using six hue
        /// sectors of width 1/6. For h = 0.5, s = 0.42 and v = 0.76: i = 3 and f = 0, so r = p ≈
        /// 0.44 and g = b = 0.76, which gives about (112, 194, 194).
        /// </summary>
        internal static void HsvToRgb(double h, double s, double v, out int r, out int g, out int b)
        {
            h = Frac(h);
            int i = (int)Math.Floor(h * 6.0);
            double f = h * 6.0 - i;
            double p = v * (1.0 - s);
            double q = v * (1.0 - f * s);
            double t = v * (1.0 - (1.0 - f) * s);
            double rr, gg, bb;
            switch (i % 6)
            {
                case 0: rr = v; gg = t; bb = p; break;
                case 1: rr = q; gg = v; bb = p; break;
                case 2: rr = p; gg = v; bb = t; break;
                case 3: rr = p; gg = q; bb = v; break;
                case 4: rr = t; gg = p; bb = v; break;
                default: rr = v; gg = p; bb = q; break;
            }
            r = Clamp255(rr * 255.0);
            g = Clamp255(gg * 255.0);
            b = Clamp255(bb * 255.0);
        }

        /// <summary>
        /// Clamps to 0–255 and rounds to nearest; Math.Round rounds exact halves to the even
        /// neighbour.
        /// </summary>
        static int Clamp255(double x)
        {
            if (x < 0) return 0;
            if (x > 255) return 255;
            return (int)Math.Round(x);
        }

        /// <summary>
        /// The hue loops once every 22 s from the brew start, at fixed saturation and value; 11 s
        /// in gives hue 0.5.
        /// </summary>
        internal static void CycleRgb(double worldTime, double start, out int r, out int g, out int b)
        {
            double t = Frac((worldTime - start) / CycleSec);
            HsvToRgb(t, 0.42, 0.76, out r, out g, out b);
        }

        /// <summary>
        /// Essence ids are checked first. Every id that is neither essence nor runic, including
        /// meads and 200, gets the mead colour.
        /// </summary>
        internal static void ReadyRgb(int id, out int r, out int g, out int b)
        {
            if (IsEssenceRecipe(id)) { r = EssR; g = EssG; b = EssB; return; }
            if (IsRunic(id)) { r = RunicR; g = RunicG; b = RunicB; return; }
            r = MeadR; g = MeadG; b = MeadB;
        }

        /// <summary>
        /// Returns black and invisible when empty. While brewing, the hue cycles. Once ready, the
        /// colour is frozen at the hue reached at start + duration and blends linearly into the
        /// ready colour over SettleSec. At 0.75 s after completion, u = 0.5, so each channel is
        /// halfway between the two colours.
        /// </summary>
        internal static void LiquidRgb(int stan, int id, double worldTime, double start, float duration,
            out int r, out int g, out int b, out bool visible)
        {
            visible = stan == StanWarzy || stan == StanGotowe;
            if (!visible) { r = g = b = 0; return; }
            if (stan == StanWarzy) { CycleRgb(worldTime, start, out r, out g, out b); return; }
            double done = start + duration;
            int gr, gg, gb;
            ReadyRgb(id, out gr, out gg, out gb);
            double since = worldTime - done;
            if (since >= SettleSec) { r = gr; g = gg; b = gb; return; }
            int cr, cg, cb;
            CycleRgb(done, start, out cr, out cg, out cb);
            if (since <= 0) { r = cr; g = cg; b = cb; return; }
            double u = since / SettleSec;
            r = Clamp255(cr + (gr - cr) * u);
            g = Clamp255(cg + (gg - cg) * u);
            b = Clamp255(cb + (gb - cb) * u);
        }
    }
}

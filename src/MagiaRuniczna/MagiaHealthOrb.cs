/*
 * Draws the local player's health as a red animated orb on the IMGUI HUD, with the current HP
 * number in its centre and a flashing "!" when HP is low. Awake registers Want and DrawGui with
 * MagiaGuiGate. DrawGui runs once per repaint frame, lazily builds textures through Prepare, then
 * steps the shared fill state. It rebuilds the orb image only when the gate is due or the HP band
 * changes, by composing a frame, recolouring it red and cutting a round alpha edge. Frame-to-frame
 * HP changes drive heal and loss rims, a rotating ring and the low-HP warning, and all of this
 * state lives in static fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Lewa kula: ten sam układ co mana – HP zamiast many.</summary>
    public sealed class MagiaHealthOrb : MonoBehaviour
    {
        /// <summary>
        /// Lazily created by Prepare and also used there as the "already prepared" sentinel, so
        /// every texture is built together with it exactly once.
        /// </summary>
        static FlowOrbCompose s_comp;
        const bool WaveMode819 = true;
        /// <summary>
        /// Vertically flipped texture coordinates, so pixel rows drawn from the arrays appear in
        /// the opposite vertical order on screen.
        /// </summary>
        static readonly Rect s_flip = new Rect(0f, 1f, 1f, -1f);
        static UnityEngine.Texture2D s_ball, s_halo, s_ring, s_softRim;
        /// <summary>
        /// Animated fill state (slosh, visibility) stepped every drawn frame and read by the
        /// composer on rebuilds.
        /// </summary>
        static FlowOrbState s_st = new FlowOrbState();
        /// <summary>
        /// Decides when a full image rebuild is due, limited by MagiaGraphics.OrbInterval.
        /// </summary>
        static FlowOrbComposeGate s_gate = new FlowOrbComposeGate();
        static GUIStyle s_num;
        /// <summary>
        /// Cached text of the rounded HP, so the string is only reallocated when the integer value
        /// changes.
        /// </summary>
        static string s_hpText = "0";
        static int s_hpShown = -1;
        /// <summary>
        /// Starting at int.MinValue guarantees that the first computed band differs, forcing an
        /// image rebuild on the first drawn frame.
        /// </summary>
        static int s_lastFrame = -1, s_hpBand = int.MinValue;
        /// <summary>
        /// s_hpPrev and s_maxPrev start at -1 to mean "no previous sample yet", and DrawGui seeds
        /// them from the first reading. The *Until fields are unscaled-time deadlines for the heal
        /// pulse, the loss rim and the fade after full HP.
        /// </summary>
        static float s_fontTryAt, s_hpPrev = -1f, s_maxPrev = -1f, s_hpDeltaSmooth, s_ringAng, s_healUntil, s_lossUntil, s_fullFadeUntil;
        /// <summary>
        /// Running HP totals of consecutive heal or loss steps. Each direction resets the other, so
        /// only a sustained change in one direction reaches the pulse thresholds.
        /// </summary>
        static float s_healAcc, s_lossAcc;
        static float s_healGlow01;
        static bool s_wasRegenPulse;
        static readonly Rect s_flipRing = new Rect(0f, 1f, 1f, -1f);

    // Ostrzeżenie HP: naprzemiennie liczba ↔ „!” przy niskim zdrowiu.
    internal static ConfigEntry<float> WarnHpCfg;
    /// <summary>
    /// Fast-warning threshold, read in DrawGui together with WarnHpCfg to pick the number/"!" cycle
    /// period.
    /// </summary>
    internal static ConfigEntry<float> WarnHpFastCfg;
    internal static void Bind(ConfigFile cfg)
    {
        // Binding is one-shot: a null config or an existing entry returns early, so repeated calls
        // do not rebind the keys.
        if (cfg == null || WarnHpCfg != null) return;
        WarnHpCfg = cfg.Bind("Magia", "KulaZdrowiaOstrzezenieHpV1", 30f,
            new ConfigDescription(
                "0.40.691: próg HP – gdy aktualne zdrowie jest ≤ tej wartości (i > 0), na kuli naprzemiennie liczba i duży „!” (cykl 1 s). Domyślnie 30.",
                new AcceptableValueRange<float>(1f, 200f)));
        WarnHpFastCfg = cfg.Bind("Magia", "KulaZdrowiaOstrzezenieSzybkieHpV1", 10f,
            new ConfigDescription(
                "0.40.691: próg szybkiego ostrzeżenia – przy HP ≤ tej wartości cykl liczba↔„!” trwa 0,5 s (0,25/0,25). Domyślnie 10.",
                new AcceptableValueRange<float>(1f, 100f)));
    }
    void Awake()
    {
        // Hands the visibility test and the draw routine to MagiaGuiGate under the label
        // "KulaZdrowia".
        MagiaGuiGate.Attach(gameObject, "KulaZdrowia", new Func<bool>(Want), new Action(DrawGui));
    }

    // Kula ukryta przy wyłączonym HUD lub widocznej konsoli.
    static bool Want()
    {
        // With the HUD not playable the orb is hidden without touching the console.
        if (!MagiaHudGate.HudPlayable) return false;
        try
        {
            // If the console check throws, the error is logged and the orb still counts as wanted.
            if (Console.IsVisible()) return false;
        }
        catch (Exception e) { MagiaLog.Site("MagiaHealthOrb.Want", e); }
        return true;
    }

    /// <summary>
    /// Builds the 128×128 halo texture from MagiaFlowOrbArt.Halo(false). Apply(false, true) uploads
    /// without mipmaps and drops the CPU-side copy, so this texture cannot be rewritten later.
    /// </summary>
    static Texture2D HaloTex()
    {
        uint[] halo = MagiaFlowOrbArt.Halo(false);
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp; t.name = "MR_healthHalo";
        t.SetPixelData(halo, 0); t.Apply(false, true);
        return t;
    }

    /// <summary>
    /// Creates every texture and the number style on first use. The 160×160 ball texture matches
    /// s_red and the 160 passed to RoundSilhouette, and it stays readable so DrawGui can refill it
    /// on each rebuild.
    /// </summary>
    static void Prepare()
    {
        if (s_comp != null) return;
        s_comp = new FlowOrbCompose();
        var tb = new Texture2D(160, 160, TextureFormat.RGBA32, false);
        tb.filterMode = FilterMode.Bilinear; tb.wrapMode = TextureWrapMode.Clamp; tb.name = "MR_healthOrb";
        s_ball = tb;
        s_halo = HaloTex();
        var tRing = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        tRing.filterMode = FilterMode.Bilinear; tRing.wrapMode = TextureWrapMode.Clamp; tRing.name = "MR_healthRing";
        s_ring = tRing;
        // Ring and soft-rim art are uploaded once and made non-readable, unlike the ball.
        s_ring.SetPixelData(MagiaFlowOrbArt.Ring(), 0); s_ring.Apply(false, true);
        var tSoft = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        tSoft.filterMode = FilterMode.Bilinear; tSoft.wrapMode = TextureWrapMode.Clamp; tSoft.name = "MR_healthSoftRim";
        s_softRim = tSoft;
        s_softRim.SetPixelData(MagiaFlowOrbArt.SoftRim(), 0); s_softRim.Apply(false, true);
        s_num = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = false };
        s_num.normal.textColor = Color.white;
    }

    // Okrągła sylwetka kuli z miękką krawędzią alfa.
    static void RoundSilhouette(uint[] px, int n)
    {
        // Pixels are scaled by coverage: inside sphereR they are untouched, beyond sphereR +
        // edgeSoftness they are cleared, and in between the alpha fades linearly. With n = 160, cx
        // = 80 and sphereR = 76.5, a pixel centre at distance 77.625 gets cov = (76.5 + 2.25 −
        // 77.625) / 2.25 = 0.5, so alpha 200 becomes 100.
        const float edgeSoftness = 2.25f;
        float cx = n * 0.5f, cy = cx;
        float sphereR = 0.95625f * cx;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // The +0.5 measures from pixel centres, so the circle is symmetric about the
                // texture centre.
                float dx = x + 0.5f - cx, dy = y + 0.5f - cy;
                float rPix = (float)Math.Sqrt(dx * dx + dy * dy);
                float cov = Mathf.Clamp01((sphereR + edgeSoftness - rPix) / edgeSoftness);
                if (cov >= 1f) continue;
                if (cov <= 0f) { px[y * n + x] = 0; continue; }
                uint p = px[y * n + x];
                int a = (int)(p >> 24 & 0xff);
                a = (int)(a * cov + 0.5f);
                // Only the top byte (alpha) is replaced, and the colour bytes are kept.
                px[y * n + x] = (p & 0x00ffffffu) | ((uint)Mathf.Clamp(a, 0, 255) << 24);
            }
    }

    /// <summary>
    /// Reused destination for the recoloured frame, sized for the 160×160 ball, so rebuilds
    /// allocate nothing.
    /// </summary>
    static readonly uint[] s_red = new uint[160 * 160];

    static void ApplyRadialDarken(uint[] px, int n, float currentHp, float maxHp)
    {
        // Passes the same 0.95625 radius factor that RoundSilhouette uses for its edge.
        MagiaHealthOrbRules.ApplyRadialDarken(px, n, 0.95625f, currentHp, maxHp);
    }

    // Konwersja tonów kuli do czerwieni.
    static void ToRed(uint[] src, uint[] dst)
    {
        // Assumes dst is at least as long as src. The low byte is read as rr and bits 16–23 as bb,
        // and the new red is driven mostly by bb. For example, bb = 200, gg = 100, rr = 50 gives r
        // = 204, g = 34, b = 27, so alpha is carried over unchanged.
        for (int i = 0; i < src.Length; i++)
        {
            uint p = src[i];
            int a = (int)(p >> 24 & 0xff), bb = (int)(p >> 16 & 0xff), gg = (int)(p >> 8 & 0xff), rr = (int)(p & 0xff);
            int r = Mathf.Clamp((int)(bb * 0.92f + rr * 0.25f + gg * 0.08f), 0, 255);
            int g = Mathf.Clamp((int)(gg * 0.28f + rr * 0.12f), 0, 255);
            int b = Mathf.Clamp((int)(rr * 0.35f + gg * 0.1f), 0, 255);
            dst[i] = (uint)(a << 24 | b << 16 | g << 8 | r);
        }
    }

    static void DrawGui()
    {
        try
        {
            var cur = Event.current;
            // Only Repaint events draw; layout and input passes of OnGUI return at once.
            if (cur == null || cur.type != EventType.Repaint) return;
            int frame = Time.frameCount;
            // Guards against drawing or stepping the animation twice when several repaints occur
            // in one frame.
            if (frame == s_lastFrame) return;
            s_lastFrame = frame;
            Prepare();

            Player player = Player.m_localPlayer;
            if (player == null) return;

            var prevGuiDepth = GUI.depth;
            // Sets the IMGUI depth for the orb's draws. The finally block restores the caller's
            // depth even if drawing throws.
            GUI.depth = -880;
            try
            {
                float now = Time.unscaledTime;
                float sw = Screen.width, sh = Screen.height;
                // maxHp is clamped to at least 1, so the ratio and fill divisions never divide by
                // zero.
                float hp = player.GetHealth(), maxHp = Mathf.Max(1f, player.GetMaxHealth());
                float ratio = Mathf.Clamp01(hp / maxHp);

                int hpi = Mathf.RoundToInt(hp);
                if (hpi != s_hpShown) { s_hpShown = hpi; s_hpText = hpi.ToString(); }

                // Wspólny layout HUD (MagiaHudLayoutRules).
                float sizePct = MagiaFlowOrb.SizeCfg != null ? MagiaFlowOrb.SizeCfg.Value : 0.61f;
                MagiaHudLayoutRules.Layout layout = MagiaHudLayoutRules.Compute(sw, sh, sizePct, 70f);
                float D = layout.OrbD;
                float cx = layout.Health.CX, cy = layout.Health.CY;
                // The orb's drawn size p scales with max HP through DiameterFrac, while D (and
                // thus the number's font size) comes only from the layout.
                float hpD = MagiaHealthOrbRules.DiameterFrac(maxHp);
                float p = D * hpD;

                float fillHp = MagiaHealthOrbRules.FillFrac(hp, maxHp);
                float waveFill = MagiaHealthOrbRules.ComposeFill819(fillHp);
                s_st.Step(Time.unscaledDeltaTime, waveFill, 0f, maxHp, false, 1f);
                // Step can lower these values; clamping afterwards keeps constant slosh and full
                // visibility.
                if (s_st.Slosh < 0.35f) s_st.Slosh = 0.35f;   // rozlewanie od startu (bez potrząsania)
                if (s_st.Vis < 0.95f) s_st.Vis = 1f;           // pełna widoczność (bez pulsowania)
                // Każde odświeżenie bramki przebudowuje obraz i robi Apply; zmiana pasma HP też wymusza przebudowę.
                int maxBand = (int)(maxHp / 5f);
                // Fill as a whole percent; for example fillHp 0.5 gives hi = 50.
                int hi = (int)(fillHp * 100f);
                // Band returns fillBand·100000 + maxBand. With hi = 50 and maxHp 125 (maxBand 25)
                // that is 5000025, so a change in whole fill percent or in max HP / 5 triggers a
                // rebuild. The hpi argument does not enter the value.
                int band = MagiaHealthOrbBand818.Band(hi, maxBand, hpi);
                if (s_gate.Due(s_st, now, MagiaGraphics.OrbInterval) || band != s_hpBand)
                {
                    s_hpBand = band;
                    // Below the wave level the composer draws the animated liquid. Otherwise a
                    // full, static orb is composed.
                    if (MagiaHealthOrbRules.WaveLevel819(fillHp)) s_comp.Compose(s_st);
                    else s_comp.ComposeFull(); // max HP: przy sztywnej kuli profil wlewania już nie potrzebny
                    ToRed(s_comp.Out, s_red);
                    // The image pipeline order matters: compose, recolour into s_red, cut the
                    // round edge, then upload to the ball texture.
                    RoundSilhouette(s_red, 160);
                    s_ball.SetPixelData(s_red, 0);
                    s_ball.Apply(false);
                }

                float bodyAlpha = MagiaFlowOrbRules.BodyAlpha(s_st.Vis, MagiaFlowOrb.AlphaCfg != null ? MagiaFlowOrb.AlphaCfg.Value : 0.95f);
                float r, g, b;
                MagiaHealthOrbRules.TintRgb(hp, maxHp, out r, out g, out b);

                float dt = Time.unscaledDeltaTime;
                // The first sample seeds the history, so the first frame sees a zero delta instead
                // of a jump from -1.
                if (s_hpPrev < 0f) { s_hpPrev = hp; s_maxPrev = maxHp; }
                if (s_maxPrev < 0f) s_maxPrev = maxHp;
                float prevHp = s_hpPrev, prevMax = s_maxPrev;
                float maxEps = 0.35f;
                var deltaKind = MagiaHealthOrbRules.ClassifyHpStep(prevHp, prevMax, hp, maxHp, maxEps);
                float deltaHp = hp - prevHp;
                bool sameMax = Mathf.Abs(maxHp - prevMax) <= maxEps;
                float rate = 0f;
                if (deltaKind == MagiaHealthOrbRules.HpDeltaKind.RealDamage || deltaKind == MagiaHealthOrbRules.HpDeltaKind.RealHeal)
                    rate = deltaHp / Mathf.Max(0.001f, dt);
                // Exponential smoothing with weight dt·4, clamped to 1. With healing at 4 HP/s,
                // healOut tends to 4 / 8 = 0.5.
                s_hpDeltaSmooth = Mathf.Lerp(s_hpDeltaSmooth, rate, Mathf.Clamp01(dt * 4f));
                float healOut = Mathf.Clamp01(s_hpDeltaSmooth / 8f);
                float lossOut = Mathf.Clamp01(-s_hpDeltaSmooth / 8f);
                // Unclassified steps also count when they exceed ±0.02 HP and max HP moved by at
                // most maxEps.
                if (deltaKind == MagiaHealthOrbRules.HpDeltaKind.RealHeal ||
                    (deltaKind == MagiaHealthOrbRules.HpDeltaKind.None && deltaHp > 0.02f && sameMax))
                {
                    s_healAcc += Mathf.Max(0f, deltaHp);
                    s_lossAcc = 0f;
                    // The 0.5 s heal pulse arms only after at least 1.25 HP of sustained healing,
                    // and not when HP is high enough for SuppressHealPulseAtHighHp.
                    if (s_healAcc >= 1.25f && !MagiaHealthOrbRules.SuppressHealPulseAtHighHp(hp, maxHp))
                        s_healUntil = now + 0.5f;
                }
                else if (deltaKind == MagiaHealthOrbRules.HpDeltaKind.RealDamage ||
                         (deltaKind == MagiaHealthOrbRules.HpDeltaKind.None && deltaHp < -0.02f && sameMax))
                {
                    s_lossAcc += Mathf.Max(0f, -deltaHp);
                    s_healAcc = 0f;
                    // A cumulative loss of 0.85 HP arms the red loss rim for 0.85 s.
                    if (s_lossAcc >= 0.85f)
                        s_lossUntil = now + 0.85f;
                }
                else if (deltaKind == MagiaHealthOrbRules.HpDeltaKind.MaxClampLoss)
                {
                    // A loss caused by max HP shrinking is not treated as damage or healing, and
                    // both accumulators restart.
                    s_healAcc = 0f; s_lossAcc = 0f;
                }

                s_hpPrev = hp; s_maxPrev = maxHp;

                bool foodHeal = HasActiveFoodHeal(player);
                bool statusHeal = HasActiveStatusHeal(player);
                bool hpFull = MagiaHealthOrbRules.IsHpNearFull(hp, maxHp);
                bool wantHealFromTimer = now < s_healUntil;
                // Active food or status healing can only extend a pulse timer that is already
                // running; on their own they do not start one.
                if (wantHealFromTimer && ((foodHeal || statusHeal) && !MagiaHealthOrbRules.SuppressHealPulseAtHighHp(hp, maxHp)))
                    s_healUntil = now + 0.5f;
                // The regen pulse decision here is driven by the pulse timer, filtered by HP
                // through WantHealRegenPulse.
                bool wantHealRegenPulse = MagiaHealthOrbRules.WantHealRegenPulse(MagiaHealthOrbRules.IsHealSourceActive(false, false, wantHealFromTimer), hp, maxHp);
                bool wantLossRim = MagiaHealthOrbRules.WantLossRim(now < s_lossUntil, MagiaHealthOrbRules.FillFrac(hp, maxHp));
                if (wantHealRegenPulse)
                {
                    s_wasRegenPulse = true;
                    s_fullFadeUntil = 0f;
                    // Minimalny proxy „zdrowienie trwa” – inaczej healOut=0 i zdrowienie na kuli znika.
                    if (healOut < MagiaHealthOrbRules.HealSourceRegenProxy) healOut = MagiaHealthOrbRules.HealSourceRegenProxy;
                }
                else if (hpFull && s_wasRegenPulse)
                {
                    s_fullFadeUntil = now + 0.5f;
                    s_wasRegenPulse = false;
                }
                else if (!hpFull)
                    s_wasRegenPulse = false;

                float healFullMul = MagiaHealthOrbRules.SuppressHealPulseAtHighHp(hp, maxHp)
                    ? 0f
                    : MagiaHealthOrbRules.HealFullFadeMul(now, s_fullFadeUntil);
                float healGlowDesired = wantHealRegenPulse ? 1f : (healFullMul > 0.001f ? healFullMul : 0f);
                // The glow eases toward its target instead of switching, so the green rim fades in
                // and out.
                s_healGlow01 = MagiaHealthOrbRules.HealGlowEdge(s_healGlow01, healGlowDesired, dt, 0.5f);
                bool rimHealOn = s_healGlow01 > 0.01f;
                // Czerwona łuna tylko w momencie straty.
                float rimLossOut = wantLossRim ? Mathf.Max(lossOut, 0.55f) : 0f;
                // The ring turns at 0.105 rad/s at rest, plus up to 0.25 rad/s from the stronger
                // of heal and loss. For example, full healing turns it at 0.355 rad/s. The angle
                // then wraps at 2π.
                s_ringAng += dt * (0.105f + (0.25f * Mathf.Max(healOut, rimLossOut)));
                if (s_ringAng >= Mathf.PI * 2f) s_ringAng -= Mathf.PI * 2f;
                float rimX, rimY, footW, footH;
                MagiaHealthOrbRules.HealRimRect(cx, cy, p, hp, maxHp, out rimX, out rimY, out footW, out footH);
                // Halo pod kulą, potem sama kula.
                GUI.color = new Color(r, Mathf.Max(0.15f, g * 0.55f), Mathf.Max(0.1f, b * 0.45f), 0.35f * bodyAlpha);
                // The halo is drawn first and 1.56 times the ball's size, so it shows around and
                // under the ball.
                GUI.DrawTextureWithTexCoords(new Rect(cx - p * 0.78f, cy - p * 0.78f, p * 1.56f, p * 1.56f), s_halo, s_flip, true);
                GUI.color = new Color(r, g, b, bodyAlpha);
                GUI.DrawTextureWithTexCoords(new Rect(cx - p * 0.50f, cy - p * 0.50f, p, p), s_ball, s_flip, true);
                // Obwódka zdrowienia / straty na kuli.
                if (rimHealOn || rimLossOut > 0.001f)
                {
                    var rimRect = new Rect(rimX, rimY, footW, footH);
                    float rimA = rimHealOn ? s_healGlow01 : rimLossOut;
                    Color rimCol = rimHealOn ? new Color(0.45f, 1f, 0.55f, 1f) : new Color(1f, 0.15f, 0.1f, 1f);
                    // When both rims are active, red loss replaces green heal if its strength
                    // exceeds the current glow.
                    if (rimHealOn && rimLossOut > s_healGlow01) { rimA = rimLossOut; rimCol = new Color(1f, 0.15f, 0.1f, 1f); }
                    GUI.color = new Color(rimCol.r, rimCol.g, rimCol.b, rimA * bodyAlpha);
                    GUI.DrawTextureWithTexCoords(rimRect, s_softRim, s_flipRing, true);
                    var prevMatrix = GUI.matrix;
                    try
                    {
                        // The rotation changes GUI.matrix; the finally block restores it so the
                        // number and later HUD draws are not rotated.
                        GUIUtility.RotateAroundPivot(s_ringAng * Mathf.Rad2Deg, rimRect.center);
                        GUI.DrawTextureWithTexCoords(rimRect, s_ring, s_flipRing, true);
                    }
                    finally { GUI.matrix = prevMatrix; }
                }

                // Liczba HP na środku; przy niskim HP naprzemiennie z „!”.
                int fs = Mathf.Max(12, Mathf.RoundToInt(0.28f * D));
                s_num.fontSize = fs;
                // While no font is set, GamePanelSkin.BodyFont is retried at most every 5 seconds.
                if (s_num.font == null && Time.unscaledTime >= s_fontTryAt) { s_fontTryAt = Time.unscaledTime + 5f; s_num.font = GamePanelSkin.BodyFont; }
                float off = Mathf.Max(1f, D * 0.02f);
                var digitRect = new Rect(cx - D * 0.5f, cy - fs * 0.55f, D, fs * 1.2f);
                float warnThr = WarnHpCfg != null ? WarnHpCfg.Value : 30f;
                float warnFast = WarnHpFastCfg != null ? WarnHpFastCfg.Value : 10f;
                bool warnBang = MagiaHealthOrbRules.WantWarnBang(hp, warnThr);
                float warnPeriod = MagiaHealthOrbRules.WarnCyclePeriod(hp, warnThr, warnFast);
                // The "!" replaces the number only during the "bang" half of the warning cycle.
                // The cycle is shorter below the fast threshold.
                if (warnBang && MagiaHealthOrbRules.WarnShowBangPhase(now, warnPeriod))
                {
                    int descBang = MagiaHealthOrbRules.WarnBangFontSize(fs, p);
                    s_num.fontSize = descBang;
                    var bangRect = new Rect(cx - D * 0.5f, cy - descBang * 0.55f, D, descBang * 1.2f);
                    float boff = Mathf.Max(1f, descBang * 0.06f);
                    s_num.normal.textColor = new Color(0.05f, 0f, 0f, 0.95f * bodyAlpha);
                    // Eight offset dark copies form an outline behind the red "!".
                    foreach (Vector2 o in new[] { new Vector2(boff, 0f), new Vector2(-boff, 0f), new Vector2(0f, boff), new Vector2(0f, -boff),
                                                   new Vector2(boff, boff), new Vector2(-boff, boff), new Vector2(boff, -boff), new Vector2(-boff, -boff) })
                        GUI.Label(new Rect(bangRect.x + o.x, bangRect.y + o.y, bangRect.width, bangRect.height), "!", s_num);
                    s_num.normal.textColor = new Color(1f, 0.12f, 0.08f, bodyAlpha);
                    GUI.Label(bangRect, "!", s_num);
                }
                else
                {
                    s_num.normal.textColor = new Color(0f, 0f, 0f, 0.85f * bodyAlpha);
                    // Four offset dark copies form a shadow outline behind the white HP number.
                    foreach (Vector2 o in new[] { new Vector2(off, 0f), new Vector2(-off, 0f), new Vector2(0f, off), new Vector2(0f, -off) })
                        GUI.Label(new Rect(digitRect.x + o.x, digitRect.y + o.y, digitRect.width, digitRect.height), s_hpText, s_num);
                    s_num.normal.textColor = new Color(1f, 1f, 1f, bodyAlpha);
                    GUI.Label(digitRect, s_hpText, s_num);
                }
                // Resets the global GUI tint so later IMGUI draws are not coloured by the orb.
                GUI.color = Color.white;
            }
            finally { GUI.depth = prevGuiDepth; }
        }
        catch (Exception e) { MagiaLog.Site("MagiaHealthOrb.DrawGui", e); }
    }

    static bool HasActiveFoodHeal(Player p)
    {
        try
        {
            if (p == null) return false;
            List<Player.Food> foods = p.GetFoods();
            if (foods == null) return false;
            for (int i = 0; i < foods.Count; i++)
            {
                Player.Food f = foods[i];
                if (f == null) continue;
                // A food counts as healing only while its time remains and it gives more than 0.01
                // health.
                if (f.m_time <= 0f) continue;
                if (f.m_health > 0.01f) return true;
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaHealthOrb.FoodHeal", e); }
        return false;
    }

    static bool HasActiveStatusHeal(Player p)
    {
        try
        {
            if (p == null) return false;
            SEMan sem = p.GetSEMan();
            if (sem == null) return false;
            List<StatusEffect> list = sem.GetStatusEffects();
            if (list == null) return false;
            for (int i = 0; i < list.Count; i++)
            {
                StatusEffect se = list[i];
                if (se == null) continue;
                // A healing rune effect counts while its live HP per second is above 0.01, or when
                // matched by its object name.
                var bless = se as RuneOfHealing.SE_BerkanoBless;
                if (bless != null && bless.HpsLive > 0.01f) return true;
                if (se.name == "SE_RuneOfBerkanoBless") return true;
                var stats = se as SE_Stats;
                if (stats != null)
                {
                    // Each stat field is checked in its own try, so an error reading one field is
                    // logged and the other is still checked.
                    try { if (stats.m_healthOverTime > 0.01f) return true; }
                    catch (Exception e) { MagiaLog.Site("MagiaHealthOrb.StatusHeal.OverTime", e); }
                    try { if (stats.m_healthPerTick > 0.01f) return true; }
                    catch (Exception e) { MagiaLog.Site("MagiaHealthOrb.StatusHeal.PerTick", e); }
                }
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaHealthOrb.StatusHeal", e); }
        return false;
    }

    }

    // Pasmo odświeżania kuli: procent wypełnienia i maksimum HP.
    internal static class MagiaHealthOrbBand818
    {
        // kept for unit reference only (pre-0.40.818)
        internal static int Band_OLD(int fillBand, int maxBand, int hi) { return fillBand * 100000 + maxBand * 1000 + hi; }

        /// <summary>
        /// Combines two values into one comparable key. DrawGui only checks it for inequality with
        /// the previous frame's band.
        /// </summary>
        internal static int Band(int fillBand, int maxBand, int hi)
        {
            return fillBand * 100000 + maxBand;
        }
    }
}

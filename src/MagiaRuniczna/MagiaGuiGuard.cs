/*
 * Holds the layout, visibility and input rules for the mod's IMGUI overlays, together with a skill
 * that raises base health. MagiaKeyBarGui registers one OnGUI host that draws three overlays in a
 * fixed order. The static rule classes are pure functions of screen size, scale and flags, and
 * each can check itself through SelfTest. MagiaOdpornosc uses Harmony patches on Skills, Player
 * and Character to add its skill: XP comes from eating and from damage taken, base health rises
 * with the skill level, and part of the level is lost on death or after pukeberries.
 * MagiaProgiRules computes the XP needed per level and a lower bound on the level after death.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimHarmony = HarmonyLib.Harmony;

namespace MagiaRuniczna
{
    /// <summary>
    /// Component that only forwards to MagiaGuiGate. The actual drawing is done by the static OnGUI
    /// methods of MagiaKeyBar, MagiaUruzHud and MagiaEHold.
    /// </summary>
    public class MagiaKeyBarGui : MonoBehaviour
    {
        private void Awake()
        {
            // Passes a want predicate that is true when any one of the three overlays wants
            // drawing, plus a draw callback. IMGUI paints later calls over earlier ones, so the
            // E-hold overlay is drawn last and lands on top of the key bar and the HUD.
            MagiaGuiGate.Attach(gameObject, "PasekPodpowiedzi",
                () => MagiaKeyBar.Wants || MagiaEHold.Wants || MagiaUruzHud.Wants,
                () => { MagiaKeyBar.OnGUI(); MagiaUruzHud.OnGUI(); MagiaEHold.OnGUI(); });
        }
    }

    /// <summary>
    /// Pushes the bar up when the hint band's top edge falls inside the bar or inside the gap just
    /// below it.
    /// </summary>
    internal static class MagiaKeyBarGap4205Rules
    {
        /// <summary>
        /// Gap in pixels at scale 1. BarY multiplies it by the HUD scale.
        /// </summary>
        internal const float GapPx = 6f;

        /// <summary>
        /// offsetY is given in 1080-line units, and a negative value moves the hint below centre.
        /// At sh=1080 with offsetY=-300, the result is 540+300=840.
        /// </summary>
        internal static float HintTop(float sh, float offsetY)
        {
            return sh * 0.5f - offsetY * (sh / 1080f);
        }

        internal static float BarY(float barY, float barH, float sh, float offsetY, float sc)
        {
            float hint = HintTop(sh, offsetY);
            float gap = GapPx * sc;
            // Only a hint top strictly inside (barY, barY+barH+gap) moves the bar. With
            // 814/34/1080/-300/1 the hint is at 840, which lies inside (814, 854), so the bar
            // moves to 840-6-34=800 and its bottom sits 6 px above the hint.
            if (hint > barY && hint < barY + barH + gap)
                return hint - gap - barH;
            return barY;
        }

        /// <summary>
        /// Checks four cases: a move at 1080p, a move at 1440p where the gap is scaled, a hint far
        /// above the bar, and a hint below bar plus gap. Each of the last two must leave barY
        /// untouched. why names the failing case.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (Math.Abs(BarY(814f, 34f, 1080f, -300f, 1f) + 34f - 834f) > 0.01f) { why = "1080p: pasek nad podpowiedzią z odstępem 6 px"; return false; }
            float sc144 = 1440f / 1080f;
            float h144 = 34f * sc144;
            // At 1440p the scale is 1.333. The bar height and the 232 px offset from BarRect are
            // scaled by it, and the bar bottom must land exactly one scaled gap above
            // HintTop(1440,-300)=1020.
            if (Math.Abs(BarY(1440f - 232f * sc144 - h144, h144, 1440f, -300f, sc144) + h144 - (HintTop(1440f, -300f) - GapPx * sc144)) > 0.01f)
            { why = "1440p: odstęp w skali"; return false; }
            // Here the hint top is at 636, above the bar's top at 814, so the first condition
            // fails.
            if (BarY(814f, 34f, 1080f, -96f, 1f) != 814f) { why = "pas podpowiedzi daleko nad paskiem – bez zmian"; return false; }
            // Here the hint top is at 880, which is not below 814+34+6=854.
            if (BarY(814f, 34f, 1080f, -340f, 1f) != 814f) { why = "pas podpowiedzi nisko – bez zmian"; return false; }
            return true;
        }
    }

    /// <summary>Górny pasek życia/uzbrojenia chowany przy otwartych panelach słupa
    /// lub ołtarza oraz geometria tych paneli.</summary>
    internal static class MagiaKeyBarRules
    {
        /// <summary>
        /// Hides the top bar only when the option is on and a station panel is open. With the
        /// option off, the bar always shows.
        /// </summary>
        internal static bool Visible(bool fixOn, bool stationPanelOpen)
        {
            return !(fixOn && stationPanelOpen);
        }

        /// <summary>
        /// With the option off, panels always show. With it on, they show only while neither the
        /// pillar panel nor the altar panel is open.
        /// </summary>
        internal static bool PanelsVisible(bool fixOn, bool pillarPanelOpen, bool altarPanelOpen)
        {
            return !fixOn || !(pillarPanelOpen || altarPanelOpen);
        }

        /// <summary>
        /// Centred box covering 90% of each screen axis. At 1920x1080 this gives w=1728, h=972,
        /// x=96, y=54.
        /// </summary>
        internal static void PillarPanel(float sw, float sh, out float x, out float y, out float w, out float h)
        {
            w = sw * 0.9f;
            h = sh * 0.9f;
            x = (sw - w) * 0.5f;
            y = (sh - h) * 0.5f;
        }

        /// <summary>
        /// Fixed 560x700 box multiplied by the panel scale, then centred on screen.
        /// </summary>
        internal static void AltarPanel(float sw, float sh, out float x, out float y, out float w, out float h)
        {
            float s = PanelScale(sh);
            w = 560f * s;
            h = 700f * s;
            x = (sw - w) * 0.5f;
            y = (sh - h) * 0.5f;
        }

        /// <summary>
        /// Uses strict comparisons, so rectangles that only share an edge do not count as
        /// overlapping.
        /// </summary>
        internal static bool Overlap(float x1, float y1, float w1, float h1,
            float x2, float y2, float w2, float h2)
        {
            return x1 < x2 + w2 && x2 < x1 + w1 && y1 < y2 + h2 && y2 < y1 + h1;
        }

        /// <summary>Skala paska życia/uzbrojenia (skala HUD).</summary>
        internal static float BarScale(float sh)
        {
            return MagiaUiScaleRules.Hud(sh);
        }

        /// <summary>Skala panelu.</summary>
        internal static float PanelScale(float sh)
        {
            return MagiaUiScaleRules.Panel(sh);
        }

        /// <summary>Pozycja paska życia/uzbrojenia w skali, wyśrodkowana poziomo.</summary>
        internal static void BarRect(float sw, float sh, float sc, float w, float h,
            out float x, out float y)
        {
            // At sw=1920, sh=1080, sc=1, h=34, the bar bottom sits 232 px above the screen bottom,
            // which puts y at 814. That is the barY used in MagiaKeyBarGap4205Rules.
            x = (sw - w) * 0.5f;
            y = sh - 232f * sc - h;
        }

        /// <summary>Skala panelu względem 1920x1080.</summary>
        internal static float PanelScale542(float sw, float sh)
        {
            // Takes the smaller ratio, so the panel fits both axes. At 2560x1080 the scale is
            // min(1.333, 1) = 1.
            return Min(sw / 1920f, sh / 1080f);
        }

        /// <summary>Środek i zewnętrzny promień koła stacji w panelu skalowanym od 1920x1080.</summary>
        internal static void StationCircle(float sw, float sh, out float cx, out float cy, out float outer)
        {
            // Rebuilds the panel layout step by step to find the circle. At 1920x1080 (sc=1) the
            // panel is 1480x880 at (220,100). The inner area starts at x=230 and y=172 and is 1460
            // wide and 762 tall. The station column is 660 wide, starting at x=620. The circle
            // centre is (950,553), the outline width 44, the radius 285, and outer=318.
            float sc = PanelScale542(sw, sh);
            // Below 1280 px width the side columns use their smaller minimum widths. Otherwise
            // they use 380 and 400 px at scale.
            bool narrow = sw < 1280f;
            float panelW = Min(sw - 60f * sc, 1480f * sc);
            float panelH = Min(sh - 60f * sc, 880f * sc);
            // The panel origin is rounded to whole pixels, as the panel itself is placed, so that
            // the circle centre matches the drawn panel.
            float panelX = (float)Math.Round((sw - panelW) / 2f);
            float panelY = (float)Math.Round((sh - panelH) / 2f);

            float pad = 10f * sc;
            float gap = 10f * sc;
            float innerX = panelX + pad;
            float innerW = panelW - 2f * pad;
            float innerTop = panelY + pad;
            innerTop = innerTop + 52f * sc + gap;
            float innerH = panelY + panelH - pad - 26f * sc - gap - innerTop;
            float stationsLeft = Max((narrow ? 230f : 380f) * sc, innerW * 0.24f);
            float listWidth = Max((narrow ? 260f : 400f) * sc, innerW * 0.27f);
            float sceneX = innerX + stationsLeft;
            float sceneRight = innerX + innerW - listWidth;
            float stationX = sceneX + gap;
            float stationW = sceneRight - gap - sceneX - gap;

            cx = stationX + stationW / 2f;
            cy = innerTop + innerH / 2f;
            float circleBox = Min(stationW, innerH);
            // The outline is 15% of the space left for the radius, kept between 30 and 44 px at
            // scale.
            float outlineWidth = Clamp((circleBox / 2f - 12f * sc) * 0.15f, 30f * sc, 44f * sc);
            float radius = Min(292f * sc, circleBox / 2f - 12f * sc - outlineWidth * 0.75f);
            // Adds three quarters of the outline width back, so the outer radius covers the drawn
            // ring.
            outer = radius + outlineWidth * 0.75f;
        }

        internal static bool HitsCircle(float x, float y, float w, float h, float cx, float cy, float r)
        {
            // Clamping the centre into the rectangle yields the point of the rectangle nearest the
            // centre. A rectangle that only touches the circle at distance r does not count as a
            // hit.
            float nx = Clamp(cx, x, x + w);
            float ny = Clamp(cy, y, y + h);
            float dx = nx - cx;
            float dy = ny - cy;
            return dx * dx + dy * dy < r * r;
        }

        private static float Min(float a, float b) { return a < b ? a : b; }
        private static float Max(float a, float b) { return a > b ? a : b; }
        private static float Clamp(float v, float lo, float hi) { return v < lo ? lo : (v > hi ? hi : v); }
    }

    /// <summary>0.42.208: podczas konsoli gry zasłaniaj nakładki moda i etapy ekranu ładowania,
    /// aby fonty/etapy nie przebijały konsoli.</summary>
    internal static class MagiaKonsola4208Rules
    {
        /// <summary>
        /// Overlays are hidden whenever either loading or the console is active.
        /// </summary>
        internal static bool HideOverlay(bool loading, bool console)
        {
            return loading || console;
        }

        internal static bool DrawGui(bool want, bool hideOnLoading, bool loading, bool console)
        {
            // An open console always suppresses drawing. Loading suppresses it only for windows
            // that ask for hideOnLoading.
            return want && !console && !(hideOnLoading && loading);
        }

        /// <summary>
        /// For OnGUI hosts that ignore loading, only the console decides.
        /// </summary>
        internal static bool Draw(bool console)
        {
            return !console;
        }

        /// <summary>
        /// Checks the four HideOverlay combinations, the DrawGui cases with and without console and
        /// loading, and both Draw inputs. On success why carries a description instead of null.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = null;
            if (HideOverlay(false, false) || !HideOverlay(true, false) || !HideOverlay(false, true) || !HideOverlay(true, true))
            { why = "płótna nakładek"; return false; }
            if (!DrawGui(true, true, false, false) || !DrawGui(true, false, true, false))
            { why = "okno bez konsoli"; return false; }
            if (DrawGui(true, true, false, true) || DrawGui(true, false, false, true) ||
                DrawGui(true, true, true, false) || DrawGui(false, false, false, false))
            { why = "okno przy konsoli/ładowaniu"; return false; }
            if (!Draw(false) || Draw(true)) { why = "samodzielne OnGUI"; return false; }
            why = "konsola gry na wierzchu: nakładki i okna moda chowane na czas otwartej konsoli";
            return true;
        }
    }
    /// <summary>Reguła zamykania paneli moda: Esc lub prawy przycisk myszy, liczone
    /// dopiero od klatki po otwarciu panelu.</summary>
    internal static class MagiaPanelClose
    {
        internal static bool Rule(bool afterOpen, bool esc, bool rmb)
        {
            // Both conditions are required. A key or mouse press in the opening frame itself is
            // ignored.
            return afterOpen && (esc || rmb);
        }

        internal static bool Now(int openedFrame)
        {
            // Esc and the right mouse button are read as key-down events, so holding a key does
            // not close a panel that opens later. openedFrame must be the frameCount when the
            // panel opened.
            return Rule(Time.frameCount > openedFrame,
                Input.GetKeyDown(KeyCode.Escape), Input.GetMouseButtonDown(1));
        }
    }
    /// <summary>
    /// Adds a skill that raises base health, unless a plugin with the GUID in OriginalGuid is
    /// loaded. Everything is wired in Apply, which must run once at startup, before skills are
    /// queried.
    /// </summary>
    internal static class MagiaOdpornosc
    {
        internal const string OriginalGuid = "mgdev.resilience";

        /// <summary>0.42.110: na bazie modu Resilience (mgdev.resilience): umiejętność
        /// rośnie od jedzenia i obrażeń, podnosi bazowe zdrowie. Typ skilla to ten sam
        /// hash nazwy co w Resilience, więc gdy Resilience jest zainstalowany, nasza
        /// kopia nie włącza się.</summary>
        internal static readonly Skills.SkillType Type = (Skills.SkillType)Math.Abs(
            "Resilience".GetStableHashCode());

        /// <summary>
        /// Config entries bound in Apply. They stay null until Apply runs, so the readers fall back
        /// to 25.
        /// </summary>
        internal static ConfigEntry<bool> Cfg;
        internal static ConfigEntry<float> At100, Step;

        /// <summary>
        /// Direct reference to the private m_skillData dictionary of Skills, used to take the skill
        /// out and put it back around death.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills,
            System.Collections.Generic.Dictionary<Skills.SkillType, Skills.Skill>> f_data =
            AccessTools.FieldRefAccess<Skills,
                System.Collections.Generic.Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

        /// <summary>
        /// Definition returned by DefPost. It stays null when the skill is not enabled, so the
        /// patches that check it leave the game untouched.
        /// </summary>
        private static Skills.SkillDef s_def;

        /// <summary>
        /// Binds the config, returns early when disabled, builds the skill definition, installs
        /// every patch and registers the texts. Any exception is logged rather than thrown, so a
        /// failure here does not stop the plugin's other setup.
        /// </summary>
        internal static void Apply(ValheimHarmony h, ConfigFile cfg)
        {
            try
            {
                Cfg = cfg.Bind("Umiejetnosci", "OdpornoscV1", true,
                    "0.42.110: umiejętność Odporność (zamiennik Resilience): rośnie od jedzenia i " +
                    "otrzymanych obrażeń, podnosi bazowe zdrowie. Gdy Resilience jest " +
                    "zainstalowany, nic nie robi.");
                At100 = cfg.Bind("Umiejetnosci", "OdpornoscZdrowieNa100V1", 25f,
                    new ConfigDescription(
                        "0.42.110: ile bazowego zdrowia daje Odporność na poziomie 100.",
                        new AcceptableValueRange<float>(0f, 200f),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
                Step = cfg.Bind("Umiejetnosci", "OdpornoscTempoV1", MagiaOdpornoscRules.StepDefault,
                    new ConfigDescription(
                        "0.42.110: tempo nauki Odporności (jak „GeneralXpMultiplier” w Resilience).",
                        new AcceptableValueRange<float>(0f, 20f),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));

                // When the other plugin is present or the option is off, no patch is installed at
                // all.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(OriginalGuid) ||
                    !Cfg.Value)
                {
                    MagiaRunicznaPlugin.Log?.LogInfo($"[odpornosc] nieaktywna " +
                        $"({(Cfg.Value ? "Resilience obecny" : "config")})");
                    return;
                }

                // m_increseStep keeps the game's own spelling of the field.
                s_def = new Skills.SkillDef
                {
                    m_skill = Type,
                    m_description = "$skilldesc_mr_odpornosc",
                    m_icon = Icon(),
                    m_increseStep = Step.Value
                };
                // Copies live changes of the learning rate into the existing definition, so no
                // restart is needed.
                Step.SettingChanged += (s, e) =>
                {
                    if (s_def != null)
                        s_def.m_increseStep = Step.Value;
                };

                Type t = typeof(MagiaOdpornosc);
                h.Patch(AccessTools.Method(typeof(Skills), "GetSkillDef"), postfix:
                    new HarmonyMethod(t, nameof(DefPost)));
                h.Patch(AccessTools.Method(typeof(Skills), "IsSkillValid"), postfix:
                    new HarmonyMethod(t, nameof(ValidPost)));
                h.Patch(AccessTools.Method(typeof(Player), "EatFood"), postfix:
                    new HarmonyMethod(t, nameof(EatPost)));
                h.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
                    prefix: new HarmonyMethod(t, nameof(DmgPre)),
                    postfix: new HarmonyMethod(t, nameof(DmgPost)));
                // Priority.Last makes these postfixes run after other postfixes of default
                // priority, so the bonus is added to their result.
                var p1 = new HarmonyMethod(t, nameof(BaseHpPost)) { priority = Priority.Last };
                h.Patch(AccessTools.Method(typeof(Player), "GetBaseFoodHP"), postfix: p1);
                var p2 = new HarmonyMethod(t, nameof(TotalPost)) { priority = Priority.Last };
                h.Patch(AccessTools.Method(typeof(Player), "GetTotalFoodValue"), postfix: p2);
                // The prefix and the finalizer work as a pair. The finalizer runs even if OnDeath
                // throws, so the skill taken out by the prefix is always returned to the
                // dictionary.
                h.Patch(AccessTools.Method(typeof(Skills), "OnDeath"),
                    prefix: new HarmonyMethod(t, nameof(DeathPre)),
                    finalizer: new HarmonyMethod(t, nameof(DeathFin)));
                h.Patch(AccessTools.Method(typeof(Player), "ConsumeItem"), postfix:
                    new HarmonyMethod(t, nameof(ConsumePost)));

                // Nazwa i opis umiejętności po polsku i angielsku.
                try
                {
                    // The name key is "skill_" plus the numeric skill type, and the description
                    // key matches m_description without its leading $.
                    var lz = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
                    var pl = new System.Collections.Generic.Dictionary<string, string>();
                    Texts(pl);
                    string lang = "Polish";
                    lz.AddTranslation(ref lang, pl);
                    lang = "English";
                    lz.AddTranslation(ref lang, new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["skill_" + ((int)Type).ToString()] = "Resilience",
                        ["skilldesc_mr_odpornosc"] = "Grows from eating and taking damage. " +
                            "Raises base health."
                    });
                }
                catch (Exception ex) { MagiaLog.Site("Odpornosc.Texts", ex); }
                MagiaRunicznaPlugin.Log?.LogInfo("[odpornosc] umiejętność Odporność WŁĄCZONA");
            }
            catch (Exception e) { MagiaLog.Site("Odpornosc.Apply", e); }
        }

        /// <summary>
        /// Writes the Polish name and description. The At100 value is formatted into the text at
        /// call time, so a later change of the setting does not update it.
        /// </summary>
        internal static void Texts(System.Collections.Generic.Dictionary<string, string> pl)
        {
            pl["skill_" + ((int)Type).ToString()] = "Odporność";
            pl["skilldesc_mr_odpornosc"] = "Rośnie od jedzenia i otrzymanych obrażeń. " +
                "Podnosi bazowe zdrowie (na poziomie 100: +" +
                (At100 != null ? At100.Value : 25f).ToString("0") + ").";
        }

        private static void DefPost(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            // Replaces the game's lookup result only for this skill type, and only once s_def
            // exists.
            if (type == Type && s_def != null)
                __result = s_def;
        }

        private static void ValidPost(Skills.SkillType type, ref bool __result)
        {
            // Makes the game accept this type as a valid skill.
            if (type == Type)
                __result = true;
        }

        private static float Bonus(Player p)
        {
            // GetSkillFactor is clamped to 0..1 and multiplied by At100. For example, a factor of
            // 0.5 with 25 gives 12.5.
            return p == null ? 0f :
                MagiaOdpornoscRules.Bonus(p.GetSkillFactor(Type), At100 != null ? At100.Value : 25f);
        }

        private static void EatPost(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                // XP is granted only when EatFood reported success. It is the square root of the
                // food's m_food value, so food 25 gives 5 XP.
                if (__result && item != null)
                    __instance.RaiseSkill(Type, MagiaOdpornoscRules.FoodXp(item.m_shared.m_food));
            }
            catch (Exception e) { MagiaLog.Site("Odpornosc.Eat", e); }
        }

        private static void DmgPre(Character __instance, out float __state)
        {
            // -1 marks a non-player, so the postfix skips it. Otherwise the state holds the health
            // before damage.
            __state = __instance != null && __instance.IsPlayer() ? __instance.GetHealth() : -1f;
        }

        private static void DmgPost(Character __instance, float __state)
        {
            try
            {
                if (__state < 0f || !(__instance is Player p))
                    return;
                // Lost health is clamped at zero, so healing during the call gives no XP.
                float lost = UnityEngine.Mathf.Max(0f, __state - p.GetHealth());
                // A loss below 0.5 gives nothing. A loss of 16 gives sqrt(16)=4 XP.
                float inc = MagiaOdpornoscRules.DamageXp(lost, MagiaOdpornoscRules.MinDamage);
                if (inc > 0f)
                    p.RaiseSkill(Type, inc);
            }
            catch (Exception e) { MagiaLog.Site("Odpornosc.Dmg", e); }
        }

        private static void BaseHpPost(Player __instance, ref float __result)
        {
            // Adds the skill bonus on top of the game's base health.
            try { __result += Bonus(__instance); }
            catch (Exception e) { MagiaLog.Site("Odpornosc.BaseHp", e); }
        }

        private static void TotalPost(Player __instance, ref float hp)
        {
            // Adds the same bonus to the health output of GetTotalFoodValue.
            try { hp += Bonus(__instance); }
            catch (Exception e) { MagiaLog.Site("Odpornosc.Total", e); }
        }

        // Przed Skills.OnDeath skill Odporności jest wyjmowany ze słownika, aby gra nie
        // liczyła mu własnej straty; finalizer oddaje go z naszą stratą.
        private static void DeathPre(Skills __instance, out Skills.Skill __state)
        {
            // The state starts as null, so the finalizer knows nothing was removed when the skill
            // is absent or the lookup fails.
            __state = null;
            try
            {
                var d = f_data(__instance);
                if (d.TryGetValue(Type, out __state))
                    d.Remove(Type);
            }
            catch (Exception e) { MagiaLog.Site("Odpornosc.DeathPre", e); }
        }

        private static System.Exception DeathFin(Skills __instance, Skills.Skill __state,
            System.Exception __exception)
        {
            // Bez stanu wyjątek wraca bez zmian; inaczej skill traci DeathLossPct
            // i wraca do słownika.
            try
            {
                // __exception is returned unchanged in every path, so any exception from OnDeath
                // is still rethrown.
                if (__state == null)
                    return __exception;
                // Loses 5% of the level, so level 40 becomes 38. Progress toward the next level is
                // cleared.
                __state.m_level = MagiaOdpornoscRules.Lose(
                    __state.m_level, MagiaOdpornoscRules.DeathLossPct);
                __state.m_accumulator = 0f;
                f_data(__instance)[Type] = __state;
            }
            catch (Exception e) { MagiaLog.Site("Odpornosc.DeathFin", e); }
            return __exception;
        }

        private static void ConsumePost(Player __instance, ItemDrop.ItemData item)
        {
            try
            {
                // Only items whose shared name is "$item_pukeberries" count. Each one takes 1% of
                // the level, so 40 becomes 39.6.
                if (item == null || item.m_shared.m_name != "$item_pukeberries")
                    return;
                var d = f_data(__instance.GetSkills());
                if (d.TryGetValue(Type, out Skills.Skill s))
                {
                    s.m_level = MagiaOdpornoscRules.Lose(s.m_level, MagiaOdpornoscRules.PukeLossPct);
                    s.m_accumulator = 0f;
                }
            }
            catch (Exception e) { MagiaLog.Site("Odpornosc.Puke", e); }
        }

        /// <summary>
        /// Builds a 64x64 RGBA sprite in code, so no asset file is loaded.
        /// </summary>
        private static UnityEngine.Sprite Icon()
        {
            const int n = 64;
            var tex = new UnityEngine.Texture2D(n, n, UnityEngine.TextureFormat.RGBA32, false);
            var red = new UnityEngine.Color(0.75f, 0.12f, 0.08f, 1f);
            var dark = new UnityEngine.Color(0.25f, 0.05f, 0.03f, 1f);
            var clear = new UnityEngine.Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // Maps the pixel into the coordinate system of the well-known implicit heart
                    // curve, centred at (32,30) with a unit of 26 px.
                    float px = (x - 32f) / 26f;
                    float py = (y - 30f) / 26f;
                    float f = UnityEngine.Mathf.Pow(px * px + py * py - 1f, 3f)
                        - px * px * py * py * py;
                    // Points with f<=0 are inside the shape. A thin band where -0.02<f<=0 gets the
                    // dark edge colour, and everything outside stays transparent.
                    tex.SetPixel(x, y, f <= 0f ? (f > -0.02f ? dark : red) : clear);
                }
            }
            // Apply uploads the SetPixel changes to the GPU. Without it the sprite would show the
            // texture's initial contents.
            tex.Apply();
            return UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, n, n),
                new UnityEngine.Vector2(0.5f, 0.5f));
        }
    }

    /// <summary>
    /// Pure formulas and constants for the skill, kept separate from the patches so that SelfTest
    /// can check them without the game.
    /// </summary>
    internal static class MagiaOdpornoscRules
    {
        internal const string Ident = "Resilience";
        internal const float BonusAt100 = 25f;
        internal const float StepDefault = 2f;
        internal const float MinDamage = 0.5f;
        internal const float DeathLossPct = 5f;
        internal const float PukeLossPct = 1f;

        internal static float FoodXp(float food)
        {
            // Zero or negative food gives no XP.
            return food > 0f ? (float)Math.Sqrt(food) : 0f;
        }

        internal static float DamageXp(float lost, float min)
        {
            // The lost > 0 condition also rejects zero when min is 0 or negative.
            return lost >= min && lost > 0f ? (float)Math.Sqrt(lost) : 0f;
        }

        internal static float Bonus(float factor01, float at100)
        {
            // The factor is clamped to 0..1, so a factor of 2 still gives exactly at100.
            return at100 * Math.Max(0f, Math.Min(1f, factor01));
        }

        internal static float Lose(float level, float pct)
        {
            // The percentage is clamped to 0..100, so the result stays between 0 and level for a
            // non-negative level.
            return level - level * Math.Max(0f, Math.Min(1f, pct / 100f));
        }

        /// <summary>
        /// why is set before each group, so on failure it names the group that failed.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "jedzenie";
            if (Math.Abs(FoodXp(25f) - 5f) > 1e-4f || FoodXp(0f) != 0f) return false;
            why = "obrażenia";
            if (DamageXp(0.4f, 0.5f) != 0f || Math.Abs(DamageXp(16f, 0.5f) - 4f) > 1e-4f)
                return false;
            why = "premia";
            if (Bonus(1f, 25f) != 25f || Bonus(0.5f, 25f) != 12.5f || Bonus(2f, 25f) != 25f)
                return false;
            why = "utrata";
            if (Lose(40f, 5f) != 38f || Lose(40f, 0f) != 40f) return false;
            why = "Odporność";
            return true;
        }
    }

    // Progi umiejętności: wymagane XP na poziom i dolny próg poziomu po śmierci.
    internal static class MagiaProgiRules
    {
        internal const string SaveKey = "SkillFloors_Data";
        internal const float DefaultRate = 0.15f;

        /// <summary>
        /// XP needed to leave a level uses floor(lvl+1)^1.5 * 0.5 + 0.5. Level 0 needs 1, and level
        /// 3 needs 8*0.5+0.5=4.5.
        /// </summary>
        internal static float Need(float lvl)
        {
            return (float)Math.Pow(Math.Floor(lvl + 1f), 1.5) * 0.5f + 0.5f;
        }

        internal static bool Add(ref float lvl, ref float xp, float gain)
        {
            // Written as !(gain > 0), so that NaN, zero and negative gains are rejected along with
            // infinity.
            if (!(gain > 0f) || float.IsInfinity(gain))
                return false;
            xp += gain;
            if (xp < Need(lvl))
                return false;
            // A call raises the level by one at most. XP beyond the requirement is dropped,
            // because xp is reset to zero.
            lvl += 1f;
            xp = 0f;
            return true;
        }

        /// <summary>
        /// Raises a level below the floor to the floor. Levels at or above it are kept.
        /// </summary>
        internal static float AfterDeath(float level, float floor)
        {
            return level < floor ? floor : level;
        }

        internal static bool SelfTest(out string why)
        {
            why = "wymaganie";
            if (Math.Abs(Need(0f) - 1f) > 1e-4f || Math.Abs(Need(3f) - 4.5f) > 1e-4f)
                return false;
            why = "przyrost";
            float l = 0f, x = 0f;
            // 0.5 XP is below the 1 needed at level 0, so the level stays. Adding 0.6 more reaches
            // 1.1, which lifts the level to 1 and resets xp.
            if (Add(ref l, ref x, 0.5f) || l != 0f) return false;
            if (!Add(ref l, ref x, 0.6f) || l != 1f || x != 0f) return false;
            if (Add(ref l, ref x, float.NaN) || Add(ref l, ref x, -1f)) return false;   //wartownicy
            why = "śmierć";
            if (AfterDeath(3f, 5f) != 5f || AfterDeath(8f, 5f) != 8f) return false;
            why = "progi umiejętności";
            return true;
        }
    }
}

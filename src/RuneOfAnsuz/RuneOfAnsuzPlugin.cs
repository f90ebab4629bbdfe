/*
 * Adds a craftable rune item with four quality levels and binds a large set of settings, most of
 * them admin-only and synced from the server. It also exposes static lookups that return per-level
 * costs, speeds, heights and cooldowns, several scaled by a belt multiplier. Awake binds the
 * settings, adds translations and applies the Harmony patches. Once vanilla prefabs exist, it
 * creates the item, registers a status effect and spawns a persistent host object carrying the
 * caster components. The recipe is rebuilt from four per-level ingredient strings whenever one of
 * them changes, the configuration is synchronized or items are registered.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Jotunn attributes: clients must have the mod with a matching version up to the minor part,
    /// and admin-only entries always follow the server's values.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfAnsuzPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id created in Awake.
        /// </summary>
        public const string PluginGUID    = "telnoza.runeofansuz";
        public const string PluginName    = "Rune of Ansuz";
        public const string PluginVersion = "0.42.218";

        /// <summary>
        /// The prefab name and the localization token are both matched in IsRune. The base prefab
        /// is the existing item that CustomItem clones.
        /// </summary>
        public const string ItemPrefabName = "RuneOfAnsuz";
        public const string ItemToken      = "$item_runeofansuz";
        public const string BaseItemPrefab = "SurtlingCore";
        /// <summary>
        /// Upper bound used by ClampLevel. CreateItem sets m_maxQuality to a literal 4 separately,
        /// so both places must change together.
        /// </summary>
        public const int    MaxLevel       = 4;

        /// <summary>
        /// Assigned at the very start of Awake, so static code can reach the plugin instance and
        /// logger from then on.
        /// </summary>
        internal static RuneOfAnsuzPlugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Each array has five slots so that the index equals the level. Slot 0 is never bound and
        /// stays null, which is why the static accessors read these arrays only through ClampLevel.
        /// </summary>
        internal static ConfigEntry<float>[] EnterCostL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] DrainPerSecL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] FlapCostL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] MaxHeightL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] CruiseSpeedL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] SprintSpeedL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] CooldownL = new ConfigEntry<float>[5];

        /// <summary>
        /// Bound in BindConfig and read by other code through these static fields. They are null
        /// until BindConfig has run.
        /// </summary>
        internal static ConfigEntry<float> FocusSeconds, CombatBlockRange;
        internal static ConfigEntry<float> SprintDrainMul, WolfCruise, WolfSprint, WolfSprintDrain, WolfFallKeep, WolfScentRadiusV2, WolfFleeRadius, WolfScentSeconds, WolfScentCost, WolfFleeCost;
        internal static ConfigEntry<float> SerpentCruise, SerpentSprint;
        internal static ConfigEntry<bool> SerpentSwimV1, SerpentSurfaceV1, SerpentAttractV1;
        internal static ConfigEntry<float> SerpentAttractRangeV1;
        internal static ConfigEntry<bool> SerpentFishPickupV1;
        /// <summary>
        /// Serpent body, echo and push settings. Each is bound with a range, so synced or edited
        /// values stay inside it.
        /// </summary>
        internal static ConfigEntry<float> SerpentLand, SerpentLengthV2, SerpentGirth, SerpentTotal, SerpentEchoRadius, SerpentEchoSeconds, SerpentEchoCost, SerpentPushCost;
        internal static ConfigEntry<float> EnvHarshDrainMul;

        /// <summary>
        /// SprintDecaySeconds below returns a literal 3.5 and does not read SpeedDecaySeconds.
        /// BindConfig also forces this entry to 3.5 at load.
        /// </summary>
        internal static ConfigEntry<float> SpeedEaseSeconds, SpeedDecaySeconds;
        /// <summary>
        /// Admin toggles whose behaviour is described in their config text and applied outside this
        /// class.
        /// </summary>
        internal static ConfigEntry<bool> RespectNoPortals, ExactRefundV1;
        internal static ConfigEntry<float> PostLandingNoFallSec, GlideSinkPerSec, FlapImpulse, DiveMul;
        internal static ConfigEntry<float> LaunchHeight, LaunchDuration, LaunchForwardSpeed;
        internal static ConfigEntry<float> FlyCameraDistance, GroundClearance, AccelPerSec;
        internal static ConfigEntry<string> BirdPrefabPrimary, BirdPrefabFallback;
        internal static ConfigEntry<float> BirdVisualScale, BirdVisualLift;

        /// <summary>
        /// Recipe settings live in their own section. RecipeL uses levels 1–4 the same way as the
        /// float arrays.
        /// </summary>
        internal static ConfigEntry<string> RecipeStation;
        internal static ConfigEntry<int> RecipeStationLevel;
        internal static ConfigEntry<string>[] RecipeL = new ConfigEntry<string>[5];
        /// <summary>
        /// Bound with a plain description and no admin attribute, so these stay per-client.
        /// </summary>
        internal static ConfigEntry<bool> ShowChargeBar;
        internal static ConfigEntry<KeyCode> AltKey;

        internal static ConfigEntry<float> MarkDuration;
        internal static ConfigEntry<float> MarkRadius;
        internal static ConfigEntry<float> MarkEitrCost;
        internal static ConfigEntry<float> MarkCooldown;
        internal static ConfigEntry<float> StealthDuration, StealthEitrCost, StealthCooldown;

        /// <summary>
        /// Null until CreateItem runs. ApplyRecipeFromConfig reads it through null-conditional
        /// access and returns early while it is unset.
        /// </summary>
        private CustomItem _customItem;
        private Harmony _harmony;

        /// <summary>
        /// Wraps a description and optional range, and marks the entry admin-only so
        /// ConfigurationManager and Jotunn sync treat it as server-controlled.
        /// </summary>
        private static ConfigDescription Admin(string desc, AcceptableValueBase range = null) =>
            new ConfigDescription(desc, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Binds every entry in a fixed order. Per-form settings and flow-payment settings are
        /// bound by other classes first and last. At the end, a set of values is forced regardless
        /// of what the config file holds.
        /// </summary>
        private void BindConfig()
        {
            // Runs before the rune's own entries so the form settings exist in the same config
            // file.
            AnsuzFormsConfig.Bind(Config);
            // Default tables indexed by level, with slot 0 as an unused placeholder. For level 3
            // they give entry cost 20, flap 1.5, max height 63.7, cruise 9, sprint 16 and cooldown
            // 120.
            float[] D4  = { 0f, 30f, 25f, 20f, 15f };
            float[] F4  = { 0f, 2f, 2f, 1.5f, 1.5f };
            float[] SK  = { 0f, 27.3f, 45.5f, 63.7f, 91f };
            float[] U4  = { 0f, 7f, 8f, 9f, 11f };
            float[] SP4 = { 0f, 12f, 14f, 16f, 18f };
            float[] CD4 = { 0f, 240f, 180f, 120f, 60f };

            for (int q = 1; q <= 4; q++)
            {
                // Keys get the level number appended, e.g. "KosztWejsciaEitrPoziom3". Each value
                // is limited by its AcceptableValueRange.
                EnterCostL[q] = Config.Bind("1 - Czar (admin)", "KosztWejsciaEitrPoziom" + q, D4[q],
                    Admin($"Eitr na przemianę L{q}.", new AcceptableValueRange<float>(1f, 200f)));
                // The drain default is the same 5 for every level, not taken from a table. The
                // forced block below sets all four to 5 again.
                DrainPerSecL[q] = Config.Bind("1 - Czar (admin)", "DrainEitrNaSekundePoziomV2_" + q, 5f,
                    Admin($"0.34.88: eitr/s cruise L{q} (płasko 5 na wszystkich poziomach — progresja = max prędkość).",
                        new AcceptableValueRange<float>(0.5f, 30f)));
                // Flap cost defaults of 2, 2, 1.5 and 1.5 come from F4. FlapCost later multiplies
                // the value by the belt factor.
                FlapCostL[q] = Config.Bind("1 - Czar (admin)", "KosztKlapnieciaEitrPoziom" + q, F4[q],
                    Admin($"Dodatkowy eitr za klapnięcie (Space) L{q}.", new AcceptableValueRange<float>(0f, 20f)));
                // Height defaults come from SK and range from 27.3 m at level 1 to 91 m at level
                // 4.
                MaxHeightL[q] = Config.Bind("1 - Czar (admin)", "MaxWysokoscMetryPoziomV2_" + q, SK[q],
                    Admin($"0.34.58: maks. wysokość nad ziemią L{q} (+30% vs 21/35/49/70).", new AcceptableValueRange<float>(5f, 200f)));
                CruiseSpeedL[q] = Config.Bind("1 - Czar (admin)", "PredkoscCruiseMetryNaSekPoziom" + q, U4[q],
                    Admin($"Prędkość cruise (bez Shift) L{q}.", new AcceptableValueRange<float>(2f, 20f)));
                SprintSpeedL[q] = Config.Bind("1 - Czar (admin)", "PredkoscSprintMetryNaSekPoziom" + q, SP4[q],
                    Admin($"Prędkość sprint (Shift/Run) L{q}.", new AcceptableValueRange<float>(3f, 30f)));
                // Cooldown values pass through MagiaBookItem.CapCooldown in Cooldown(), so the
                // effective value can differ from what is stored here.
                CooldownL[q] = Config.Bind("1 - Czar (admin)", "OdnowieniePoLocieSekundyPoziom" + q, CD4[q],
                    Admin($"Cooldown po locie (s) L{q}.", new AcceptableValueRange<float>(10f, 3600f)));
            }

            // Shared hold threshold for the E key, limited to 0.3–6 seconds.
            FocusSeconds = Config.Bind("1 - Czar (admin)", "CzasSkupieniaPrzemianyLubOdmianySekundyV3", 0.6f,
                Admin("0.40.79: przytrzymanie E przed przemianą / odmianą (s) – wspólny próg E wszystkich run (V1 było 1,5).", new AcceptableValueRange<float>(0.3f, 6f)));
            // Distance limit, in metres, used when refusing the transformation during combat.
            CombatBlockRange = Config.Bind("1 - Czar (admin)", "BlokadaWalkiMetry", 20f,
                Admin("Odmowa gdy wróg celuje w gracza w zasięgu.", new AcceptableValueRange<float>(5f, 50f)));

            // Wolf.
            WolfCruise = Config.Bind("1 - Czar (admin)", "WilkPredkoscV1", 9f,
                Admin("0.35.88: zwykły bieg wilka, metry na sekundę. Shift jest szybszy i droższy.", new AcceptableValueRange<float>(4f, 20f)));
            // Wolf sprint and its eitr drain are separate entries from the raven ones, so changing
            // bird speeds does not affect the wolf.
            WolfSprint = Config.Bind("1 - Czar (admin)", "WilkSprintPredkoscV1", 13f,
                Admin("0.35.88: bieg wilka przy Shift.", new AcceptableValueRange<float>(6f, 24f)));
            WolfSprintDrain = Config.Bind("1 - Czar (admin)", "WilkSprintEitrNaSekundeV1", 2f,
                Admin("0.36.21: eitr na sekundę, gdy wilk biegnie z Shift. Chód i stanie nic nie kosztują. Wcześniej było 10, jak szybki lot kruka.", new AcceptableValueRange<float>(0f, 20f)));
            WolfFallKeep = Config.Bind("1 - Czar (admin)", "WilkUpadekZostajeV1", 0.35f,
                Admin("0.35.88: jaka część obrażeń od upadku zostaje w formie wilka. 0.35 znaczy, że zostaje około jedna trzecia.", new AcceptableValueRange<float>(0.05f, 1f)));
            WolfScentRadiusV2 = Config.Bind("1 - Czar (admin)", "WilkZweszenieMetryV2", 72f,
                Admin("0.36.2: jak daleko wilk węszy. Łapie też spokojne zwierzęta, nie tylko wrogów.", new AcceptableValueRange<float>(20f, 160f)));
            WolfFleeRadius = Config.Bind("1 - Czar (admin)", "WilkPloszenieMetryV1", 28f,
                Admin("0.36.2: jak daleko sięga wycie, które płoszy słabszych.", new AcceptableValueRange<float>(8f, 48f)));
            WolfScentSeconds = Config.Bind("1 - Czar (admin)", "WilkZweszenieSekundyV1", 14f,
                Admin("0.35.88: jak długo widać trop po Zwęszeniu.", new AcceptableValueRange<float>(4f, 40f)));
            WolfScentCost = Config.Bind("1 - Czar (admin)", "WilkZweszenieEitrV1", 12f,
                Admin("0.35.88: koszt Zwęszenia.", new AcceptableValueRange<float>(0f, 80f)));
            WolfFleeCost = Config.Bind("1 - Czar (admin)", "WilkPloszenieEitrV1", 8f,
                Admin("0.35.88: koszt płoszenia słabszych stworów.", new AcceptableValueRange<float>(0f, 80f)));

            // Serpent.
            SerpentCruise = Config.Bind("1 - Czar (admin)", "WazPredkoscWodyV2", 15f,
                Admin("0.39.89 (było 8): zwykłe pływanie małego węża, m/s. Proporcjonalnie do Shift (8:12).", new AcceptableValueRange<float>(3f, 30f)));
            SerpentSprint = Config.Bind("1 - Czar (admin)", "WazSprintWodyV2", 22.5f,
                Admin("0.39.89 (było 12): pływanie przy Shift, m/s – 1,25 × kruk L4 z Shift (18). Eitr schodzi wtedy szybciej.", new AcceptableValueRange<float>(5f, 40f)));
            // Boolean toggles are bound without a range, since Admin accepts a null range.
            SerpentSwimV1 = Config.Bind("1 - Czar (admin)", "WazPlywV1", true,
                Admin("0.40.241 (prośba Artura): prędkość węża w wodzie (WazPredkoscWodyV2 / WazSprintWodyV2 z Shift) ustawiana w polu gry m_swimSpeed, bo gra w każdym kroku sprowadzała prędkość do swojej (dawny dopalacz nic nie dawał, Shift też). true = nowe, false = jak dotąd."));
            SerpentSurfaceV1 = Config.Bind("1 - Czar (admin)", "WazPowierzchniaV1", true,
                Admin("0.40.242 (prośba Artura): głębokość 0 węża = prawdziwa powierzchnia (stopy 0,6 m pod lustrem wody gry zamiast ponad 1 m jak przy pływaniu gracza), więc po nurkowaniu wąż wypływa grzbietem nad wodę. true = nowe, false = jak dotąd."));
            SerpentAttractV1 = Config.Bind("1 - Czar (admin)", "WazPrzyciaganieV1", true,
                Admin("0.40.243 (prośba Artura): ryby w zasięgu węża (tylko te, których AI ma ten klient) płyną do niego zamiast uciekać przed jego hałasem (gra kazała im uciekać z podwójną prędkością). true = nowe, false = jak dotąd."));
            // Range of 4–30 m for drawing fish toward the serpent.
            SerpentAttractRangeV1 = Config.Bind("1 - Czar (admin)", "WazPrzyciaganieMetryV1", 15f,
                Admin("0.40.243: zasięg przyciągania ryb przez węża, metry (15 = zasięg hałasu pływania gracza). Wąż zatrzymuje je 3 m od siebie; łapanie lewym przyciskiem (8 m, 10 eitru za rybę) bez zmian.", new AcceptableValueRange<float>(4f, 30f)));
            SerpentFishPickupV1 = Config.Bind("1 - Czar (admin)", "WazRybaDoEkwipunkuV1", true,
                Admin("0.40.249 (prośba Artura): ryba w odległości do 0,5 m od ciała węża (odcinek od środka ciała do pyska) trafia od razu do ekwipunku gracza-węża (zwykłe podniesienie gry); bez miejsca zostaje. Przyciągane ryby płyną do ciała, a nie do punktu 3 m obok. true = nowe, false = jak dotąd."));
            SerpentLand = Config.Bind("1 - Czar (admin)", "WazPredkoscLaduV1", 2.2f,
                Admin("0.35.89: na brzegu wąż jest powolny.", new AcceptableValueRange<float>(0.5f, 6f)));
            SerpentLengthV2 = Config.Bind("1 - Czar (admin)", "WazDlugoscMetryV2", 1.6f,
                Admin("0.35.96: długość małego węża. Krótszy niż wcześniej, żeby nie był witką.", new AcceptableValueRange<float>(0.8f, 4f)));
            SerpentTotal = Config.Bind("1 - Czar (admin)", "WazDlugoscCalkowitaV2", 8f,
                Admin("0.39.92 (było 4): widoczna długość małego węża razem z ogonem (ciało i ogon razem, falowanie zostaje); grubość jak przy 4 m.", new AcceptableValueRange<float>(1f, 12f)));
            SerpentGirth = Config.Bind("1 - Czar (admin)", "WazGruboscMetryV1", 0.5f,
                Admin("0.35.96: grubość małego węża. Model z gry jest chudy, więc w poprzek jest pogrubiony.", new AcceptableValueRange<float>(0.2f, 1.5f)));
            SerpentEchoRadius = Config.Bind("1 - Czar (admin)", "WazEchoMetryV1", 28f,
                Admin("0.35.89: jak daleko echo oznacza ryby, lewiatany i dużego węża.", new AcceptableValueRange<float>(8f, 60f)));
            SerpentEchoSeconds = Config.Bind("1 - Czar (admin)", "WazEchoSekundyV1", 12f,
                Admin("0.35.89: jak długo widać echo.", new AcceptableValueRange<float>(4f, 40f)));
            SerpentEchoCost = Config.Bind("1 - Czar (admin)", "WazEchoEitrV1", 12f,
                Admin("0.35.89: koszt echa.", new AcceptableValueRange<float>(0f, 80f)));
            SerpentPushCost = Config.Bind("1 - Czar (admin)", "WazOdpychanieEitrV1", 8f,
                Admin("0.35.89: koszt odepchnięcia ryb i nyksów. Dużego węża to nie rusza.", new AcceptableValueRange<float>(0f, 80f)));

            // Sprint and environment multipliers are both forced to 2 and 2.5 below. Their product
            // gives the 5× factor noted at that overwrite.
            SprintDrainMul = Config.Bind("1 - Czar (admin)", "DrainSprintMnoznikV2", 2.0f,
                Admin("0.34.88: mnożnik drain przy pełnym sprincie Shift (lerp 1→ten). Domyślnie 2.0.", new AcceptableValueRange<float>(1f, 4f)));
            EnvHarshDrainMul = Config.Bind("1 - Czar (admin)", "MnoznikDrainSrodowiskoTrudneV2", 2.5f,
                Admin("0.34.88: mnożnik drain nad wodą / Mountains / burzą (wszystkie poziomy). Domyślnie 2.5. Formuła: drain = base × speedMul × envMul.", new AcceptableValueRange<float>(1f, 5f)));
            SpeedEaseSeconds = Config.Bind("1 - Czar (admin)", "CzasPlynnejZmianyPredkosciSekundy", 1.2f,
                Admin("0.34.26: czas narastania do sprintu (s).", new AcceptableValueRange<float>(0.2f, 5f)));
            SpeedDecaySeconds = Config.Bind("1 - Czar (admin)", "CzasOpadaniaPredkosciPoSprincieSekundy", 3.5f,
                Admin("0.34.26: wolniejsze opadanie prędkości po puszczeniu Shift (s).", new AcceptableValueRange<float>(0.5f, 8f)));
            // Not admin-only, so this flag is kept per config file. It runs the sprint remap once
            // and then saves itself as false.
            ConfigEntry<bool> MigBind = Config.Bind("1 - Czar (admin)", "MigracjaSprint03420V1", true,
                "Jednorazowa migracja starych sprintów 8/10/12→12/14/16/18. Po zastosowaniu ustawia się na false.");
            if (MigBind.Value)
            {
                // Each window catches an old default ±0.5 m/s. For example, level 3 stored as 10
                // becomes 16, while a custom 11 is left alone. Level 4 is forced to 18 below
                // anyway.
                if (SprintSpeedL[4].Value >= 11.5f && SprintSpeedL[4].Value <= 12.5f) SprintSpeedL[4].Value = 18f;
                if (SprintSpeedL[3].Value >= 9.5f && SprintSpeedL[3].Value <= 10.5f) SprintSpeedL[3].Value = 16f;
                if (SprintSpeedL[2].Value >= 8.5f && SprintSpeedL[2].Value <= 9.5f) SprintSpeedL[2].Value = 14f;
                if (SprintSpeedL[1].Value >= 7.5f && SprintSpeedL[1].Value <= 8.5f) SprintSpeedL[1].Value = 12f;
                // Setting the entry to false prevents the remap on later loads, even if the sprint
                // values are edited back into the old windows.
                MigBind.Value = false;
            }
            // Read elsewhere to refuse the transformation when the world has the NoPortals key.
            RespectNoPortals = Config.Bind("1 - Czar (admin)", "SzanujNoPortals", true,
                Admin("Gdy świat ma GlobalKeys.NoPortals – odmów Ansuz (jak Raidho/portale). TeleportAll pozwala na rudę."));
            ExactRefundV1 = Config.Bind("1 - Czar (admin)", "KrukZwrotZMnoznikiemV1", true,
                Admin("0.40.209: przerwanie przemiany w kruka oddaje DOKŁADNIE tyle eitru, ile zeszło przy wejściu (koszt × mnożnik świata Game.m_eitrRate); dotąd oddawało koszt bazowy bez mnożnika. Przy mnożniku 1 bez różnicy. Wyłączone = dawny zwrot kosztu bazowego."));
            // Seconds of fall-damage immunity after leaving bird form, from 0 to 10.
            PostLandingNoFallSec = Config.Bind("1 - Czar (admin)", "BezUpadkuPoLandowaniuSekundy", 3.0f,
                Admin("Bez obrażeń od upadku po zejściu (s).", new AcceptableValueRange<float>(0f, 10f)));
            GlideSinkPerSec = Config.Bind("1 - Czar (admin)", "OpadanieSzybowaniaMetryNaSek", 1.2f,
                Admin("Utrata wysokości przy szybowaniu.", new AcceptableValueRange<float>(0.1f, 8f)));
            FlapImpulse = Config.Bind("1 - Czar (admin)", "ImpulsKlapniecia", 6.5f,
                Admin("Siła wzniesienia przy Space.", new AcceptableValueRange<float>(1f, 20f)));
            DiveMul = Config.Bind("1 - Czar (admin)", "MnoznikNurkowania", 1.75f,
                Admin("Przyspieszenie przy kucaniu.", new AcceptableValueRange<float>(1f, 3f)));
            // The soft start rises by this height over LaunchDuration, with only
            // LaunchForwardSpeed of forward push.
            LaunchHeight = Config.Bind("1 - Czar (admin)", "StartWzniesienieMetry", 1.75f,
                Admin("0.34.26: miękki start w miejscu (~1.5–2 m).", new AcceptableValueRange<float>(0.5f, 6f)));
            LaunchDuration = Config.Bind("1 - Czar (admin)", "StartCzasSekundy", 0.7f,
                Admin("0.34.26: czas miękkiego startu (s).", new AcceptableValueRange<float>(0.35f, 2f)));
            LaunchForwardSpeed = Config.Bind("1 - Czar (admin)", "StartPredkoscDoPrzodu", 0.6f,
                Admin("0.34.26: minimalne pchnięcie do przodu (m/s) — prawie tylko w górę.", new AcceptableValueRange<float>(0f, 8f)));
            FlyCameraDistance = Config.Bind("1 - Czar (admin)", "KameraDystansLot", 7.5f,
                Admin("0.34.6: dystans kamery 3. os. w formie kruka.", new AcceptableValueRange<float>(3f, 16f)));
            GroundClearance = Config.Bind("1 - Czar (admin)", "PrześwitNadZiemia", 0.85f,
                Admin("0.34.6: minimalny prześwit przy skimowaniu (m).", new AcceptableValueRange<float>(0.3f, 2.5f)));
            AccelPerSec = Config.Bind("1 - Czar (admin)", "PrzyspieszenieLotu", 14f,
                Admin("0.34.6: płynne dążenie do prędkości docelowej (m/s²).", new AcceptableValueRange<float>(4f, 40f)));
            // Prefab names are free strings. The fallback entry is used by other code when the
            // primary prefab is not available.
            BirdPrefabPrimary = Config.Bind("1 - Czar (admin)", "PrefabPtaka", "Valkyrie",
                Admin("0.34.26: intro Valkyrie (wing flap). Fallback: Raven/Crow."));
            BirdVisualScale = Config.Bind("1 - Czar (admin)", "SkalaWalkirii", 0.3f,
                Admin("0.34.26: skala Valkyrie (~0.30 ≈ ⅓ postaci).", new AcceptableValueRange<float>(0.15f, 1f)));
            BirdVisualLift = Config.Bind("1 - Czar (admin)", "WzniesienieWalkirii", 0.45f,
                Admin("0.34.26: uniesienie modelu (m).", new AcceptableValueRange<float>(0f, 1.5f)));
            BirdPrefabFallback = Config.Bind("1 - Czar (admin)", "PrefabPtakaFallback", "Raven",
                Admin("Fallback jeśli primary niedostępny."));

            // The raw station name goes into ItemConfig at creation. ApplyRecipeFromConfig maps it
            // through Jotunn's CraftingStations.GetInternalName before looking up the prefab.
            RecipeStation = Config.Bind("2 - Przepis (synchronizowane z serwera)", "Stacja", "piece_workbench", Admin("Stacja craftu."));
            RecipeStationLevel = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PoziomStacjiBazowy", 1,
                Admin("Poziom stacji L1.", new AcceptableValueRange<int>(1, 10)));
            // Slot 0 is an empty placeholder so the array index matches the level, as in the float
            // tables.
            string[] defRec = { "",
                "Feathers:4,DeerHide:4,GreydwarfEye:4",
                "Feathers:8,Iron:3,TrollHide:2",
                "Feathers:10,Silver:4,WolfFang:4,Crystal:2",
                "Feathers:12,BlackMetal:5,Eitr:5" };
            for (int q = 1; q <= 4; q++)
            {
                RecipeL[q] = Config.Bind("2 - Przepis (synchronizowane z serwera)", "PrzepisPoziom" + q, defRec[q],
                    Admin($"Przepis L{q}.", null));
                // Each level's entry triggers a full recipe rebuild on change. Before the item
                // exists, the rebuild returns immediately.
                RecipeL[q].SettingChanged += (s, e) => ApplyRecipeFromConfig();
            }

            // Local UI section: the charge ring toggle and an optional extra charge key,
            // defaulting to KeyCode.None.
            ShowChargeBar = Config.Bind("3 - UI (lokalne)", "PokazPierascienLadowania", true, "Pierścień przy przemianie.");
            AltKey = Config.Bind("3 - UI (lokalne)", "KlawiszAlternatywny", KeyCode.None, "Dodatkowy klawisz ładowania.");

            // Mark and stealth settings share one section. Radius and duration are forced to 150 m
            // and 40 s below.
            MarkDuration = Config.Bind("1c - Znak i ukrycie (0.34.35)", "ZnakCzasSekundyV2", 40f,
                Admin("Poziom 3 i wyżej: ile sekund cele zostają oznaczone (40 sekund).", new AcceptableValueRange<float>(5f, 120f)));
            MarkRadius = Config.Bind("1c - Znak i ukrycie (0.34.35)", "ZnakPromienMetryV2", 150f,
                Admin("Poziom 3 i wyżej: zasięg radaru znaku w metrach (150 metrów).", new AcceptableValueRange<float>(20f, 300f)));
            MarkEitrCost = Config.Bind("1c - Znak i ukrycie (0.34.35)", "ZnakKosztEitrV2", 10f,
                Admin("L3+: koszt Eitru znaku (LMB w locie), domyślnie 10 Y.", new AcceptableValueRange<float>(0f, 200f)));
            MarkCooldown = Config.Bind("1c - Znak i ukrycie (0.34.35)", "ZnakOdnowienieSekundy", 8f,
                Admin("L3+: odnowienie znaku (s).", new AcceptableValueRange<float>(0f, 120f)));
            StealthDuration = Config.Bind("1c - Znak i ukrycie (0.34.35)", "UkrycieCzasSekundy", 20f,
                Admin("L4: czas ukrycia przed wzrokiem wrogów (s).", new AcceptableValueRange<float>(1f, 60f)));
            StealthEitrCost = Config.Bind("1c - Znak i ukrycie (0.34.35)", "UkrycieKosztEitr", 40f,
                Admin("L4: dodatkowy koszt Eitru ukrycia (PPM w locie).", new AcceptableValueRange<float>(0f, 300f)));
            StealthCooldown = Config.Bind("1c - Znak i ukrycie (0.34.35)", "UkrycieOdnowienieSekundy", 10f,
                Admin("L4: odnowienie ukrycia (s).", new AcceptableValueRange<float>(0f, 120f)));

            // Flow-payment settings are bound last, into the same config file.
            AnsuzFlowPay.Bind(Config);

            // 0.34.39 hard overwrite
            try
            {
                // This block runs on every load after binding, so any file or manager edits to
                // these entries are replaced at startup. If any assignment throws, the rest of the
                // block is skipped and the error is logged.
                SprintSpeedL[4].Value = 18f;                  // 0.34.59: L4 bieg (Shift), m/s
                SpeedDecaySeconds.Value = 3.5f;               // 0.34.59: wolniejsze opadanie prędkości po puszczeniu Shift (s)
                MarkRadius.Value = 150f;                      // 0.34.36: wszystkie poziomy — zasięg 150 m
                MarkDuration.Value = 40f;                     // 0.34.36: wszystkie poziomy — 40 s oznaczenia
                StealthDuration.Value = 20f;                  // 0.34.36: L4 ukrycie 20 s
                StealthCooldown.Value = 10f;                  // 0.34.54: L4 ukrycie odnowienie 10 s (było 35)
                float D = 5f;
                // All four levels get the same drain of 5 eitr per second.
                for (int q = 1; q <= 4; q++) DrainPerSecL[q].Value = D; // 0.34.88: płasko 5 na wszystkich poziomach
                SprintDrainMul.Value = 2f;                    // 0.34.59: mnożnik Shift (2.0)
                EnvHarshDrainMul.Value = 2.5f;                // 0.34.59: x (sprint Shift nad wodą/górami/burzą = 5×)
            }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Plugin.Admin#1", ex); }
        }

        /// <summary>
        /// Startup order matters. Instance and Log come first for static users, settings are bound
        /// before anything reads them, and events are hooked before patches are applied.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            BindConfig();
            // OnVanilla unsubscribes itself, so item creation runs once per session.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            // Sound registration is isolated so a failure there only logs and does not stop
            // patching.
            try { AnsuzSfx.Register(); } catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Ansuz.Sfx", ex); }
            // A server sync can change the recipe strings, station or station level, so the recipe
            // is rebuilt from the synced values.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) => ApplyRecipeFromConfig();
            AddLoc();
            // One Harmony instance is shared by all patch classes. Each TryApply/Apply call is
            // made in sequence with this instance.
            _harmony = new Harmony(PluginGUID);
            TooltipPatch.TryApply(_harmony);
            ControlsPatch.TryApply(_harmony);
            RequirementPatch.TryApply(_harmony);
            AnsuzFallPatch.TryApply(_harmony);
            AnsuzFlightSync.TryApply(_harmony);
            AnsuzStealth.TryApply(_harmony);
            AnsuzWheelBlock.TryApply(_harmony);
            AnsuzWolf.TryApply(_harmony);
            AnsuzEnvironment.Apply(_harmony);
            Log.LogInfo($"Rune of Ansuz {PluginVersion} załadowany.");
        }

        /// <summary>
        /// The level is bounded to 1..MaxLevel first and then passed through
        /// MagiaEnergyLevel.Clamp. For example, 0 becomes 1 and 7 becomes 4 before that call.
        /// </summary>
        public static int ClampLevel(int q) => MagiaRuniczna.MagiaEnergyLevel.Clamp(q < 1 ? 1 : q > MaxLevel ? MaxLevel : q, 4);
        /// <summary>
        /// Entry cost is the per-level value times the belt multiplier. If the multiplier call
        /// throws, the exception is logged and the unscaled cost is returned.
        /// </summary>
        public static float EnterCost(int lv)
        {
            float c = EnterCostL[ClampLevel(lv)].Value;
            try { c *= global::MagiaRuniczna.MagiaBeltPas684.AnsuzFormCostMul(); }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Ansuz.FormPas", ex); }
            return c;
        }
        /// <summary>
        /// Drain has no belt scaling, unlike the entry, flap and sprint lookups.
        /// </summary>
        public static float Drain(int lv) => DrainPerSecL[ClampLevel(lv)].Value;
        // Zasięg znaku z mnożnikiem pasa.
        public static float MarkRadiusFor()
        {
            // Falls back to 150 when the entry is not yet bound, so calls made before BindConfig
            // still return a radius.
            float r = MarkRadius != null ? MarkRadius.Value : 150f;
            try { r *= global::MagiaRuniczna.MagiaBeltPas684.AnsuzMarkRadiusMul(); }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Ansuz.MarkRPas", ex); }
            return r;
        }
        // Koszt klapnięcia (Space) z mnożnikiem pasa.
        public static float FlapCost(int lv)
        {
            // Same pattern as EnterCost: the per-level flap cost scaled by the belt factor, or the
            // unscaled value if that call throws.
            float c = FlapCostL[ClampLevel(lv)].Value;
            try { c *= global::MagiaRuniczna.MagiaBeltPas684.AnsuzFlapMul(); }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Ansuz.FlapPas", ex); }
            return c;
        }
        public static float MaxHeight(int lv) => MaxHeightL[ClampLevel(lv)].Value;
        public static float CruiseSpeed(int lv) => CruiseSpeedL[ClampLevel(lv)].Value;
        /// <summary>
        /// Level 4 ignores SprintSpeedL[4] and starts from a literal 18. Lower levels read the
        /// config. For example, level 2 uses 14 by default, and the result is then multiplied by
        /// the belt factor.
        /// </summary>
        public static float SprintSpeed(int lv)
        {
            int q = ClampLevel(lv);
            float s = q >= 4 ? 18f : SprintSpeedL[q].Value;
            try { s *= global::MagiaRuniczna.MagiaBeltPas684.AnsuzSprintMul(); }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Ansuz.SprintPas", ex); }
            return s;
        }
        // 0.34.76: wolniejsze opadanie prędkości po puszczeniu Shift (~3.5 s do cruise bazowego)
        public static float SprintDecaySeconds() => 3.5f;
        /// <summary>
        /// Alias that returns the sprint speed, belt multiplier included.
        /// </summary>
        public static float Speed(int lv) => SprintSpeed(lv);
        /// <summary>
        /// The configured cooldown, passed through the shared cap in MagiaBookItem.
        /// </summary>
        public static float Cooldown(int lv) => MagiaBookItem.CapCooldown(CooldownL[ClampLevel(lv)].Value);
        /// <summary>
        /// Returns 2.5 when the entry is unbound. Otherwise the value is floored at 1, so the
        /// multiplier never lowers the drain.
        /// </summary>
        public static float EnvHarshMul()
        {
            if (EnvHarshDrainMul == null) return 2.5f;
            return Mathf.Max(1f, EnvHarshDrainMul.Value);
        }

        /// <summary>
        /// Runs once, when vanilla prefabs are loaded. Each step sits in its own try, so a failure
        /// in one does not skip the others.
        /// </summary>
        private void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            try { CreateItem(); } catch (Exception ex) { Log.LogError($"Ansuz item: {ex}"); }
            // Registers a weapon-enchant root with an id, display name and weight through the
            // shared library.
            try { global::MagiaRuniczna.MagiaEnchantWeapons.AddRoot("MR_AnsuzKrzyk", "Krzyk kruka", 1f); }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Ansuz.RegisterCry", ex); }
            // 0.34.20: Ansuz SE musi istnieć zanim peer poprosi o prefab.
            try { AnsuzStatus.Register(); }
            catch (Exception ex) { Log.LogError($"Ansuz SE: {ex}"); }
            try
            {
                // The host object survives scene loads via DontDestroyOnLoad and carries the
                // caster and form-peer components for the rest of the session.
                var go = new GameObject("RuneOfAnsuz_CasterHost"); UnityEngine.Object.DontDestroyOnLoad(go); go.AddComponent<RuneCaster>(); go.AddComponent<AnsuzFormPeer>();
                global::MagiaRuniczna.MagiaLog.Once(Log, "ansuz.caster.host", "Ansuz: CasterHost OK", LogLevel.Info);
            }
            catch (Exception ex) { Log.LogError($"Ansuz caster: {ex}"); }
        }

        /// <summary>
        /// Adds English strings for the item and status effect. The Polish block only covers the
        /// item name and description.
        /// </summary>
        private void AddLoc()
        {
            var loc = LocalizationManager.Instance.GetLocalization();
            var dict = new Dictionary<string, string>
            {
                {"item_runeofansuz", "Runa Ansuz"},
                {"item_runeofansuz_desc", "Ansuz – osiem postaci: kruk, wilk, wąż morski, smok, Poszukiwacz, troll, foka i Bonemaw. Kółko wybiera; przytrzymaj E, aby przemienić się lub wrócić. Koszt zbierasz przepływem, utrzymanie zajmuje przepływ. Foka wymaga modelu z gry."},
                {"se_ansuz_name", "Ansuz – lot"},
                {"se_ansuz_start", "Ansuz"},
                {"se_ansuz_stop", ""},
                {"se_ansuz_cd_name", "Ansuz – odnowienie"}
            };
            // The dictionary keys have no leading "$". The item token "$item_runeofansuz" resolves
            // to the first key.
            foreach (var kv in dict) loc.AddTranslation("English", kv.Key, kv.Value);
            try
            {
                // Isolated in its own try, so a failing Polish entry is logged and the English
                // strings still stand.
                loc.AddTranslation("Polish", "item_runeofansuz", "Runa Ansuz");
                loc.AddTranslation("Polish", "item_runeofansuz_desc", "Ansuz – osiem postaci: kruk, wilk, wąż morski, smok, Poszukiwacz, troll, foka i Bonemaw. Kółko wybiera; przytrzymaj E, aby przemienić się lub wrócić. Koszt zbierasz przepływem, utrzymanie zajmuje przepływ. Foka wymaga modelu z gry.");
            }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Plugin.AddLoc#1", ex); }
        }

        /// <summary>
        /// Checks run in order: the spellbook acting as this rune, an exact token match, any name
        /// containing "runeofansuz", and finally the drop prefab name. The first match returns
        /// true.
        /// </summary>
        public static bool IsRune(ItemDrop.ItemData item)
        {
            // Runs before the null check, so a null item is also handed to the book check.
            if (global::MagiaRuniczna.MagiaBookAccess.IsBookActingAs(global::MagiaRuniczna.MagiaRuneId.Ansuz, item)) return true;
            if (item?.m_shared == null) return false;
            string name = item.m_shared.m_name ?? "";
            if (string.Equals(name, ItemToken, StringComparison.OrdinalIgnoreCase)) return true;
            if (name.IndexOf("runeofansuz", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Reading the drop prefab is wrapped in try. Any exception is logged and the method
            // falls through to false.
            try { var drop = item.m_dropPrefab; if (drop != null && string.Equals(drop.name, ItemPrefabName, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Plugin.IsRune#1", ex); }
            return false;
        }

        /// <summary>
        /// Builds the item from the base prefab with the current recipe settings. It then hardens
        /// shared data, sets quality 4, adds visuals and icons, registers the item and applies the
        /// recipe.
        /// </summary>
        private void CreateItem()
        {
            // Requirements come from the amount table. An ingredient is kept if it has a level-1
            // amount or any later-level amount. For example, per [0,4,8,10,12] gives amount 4 and
            // per-level 8, while [0,0,3,0,0] gives amount 0 and per-level 3.
            var cfg = new ItemConfig
            {
                Name = ItemToken,
                Description = "$item_runeofansuz_desc",
                CraftingStation = RecipeStation.Value,
                MinStationLevel = RecipeStationLevel.Value,
                Requirements = BuildAmountTable()
                    .Where(kv => kv.Value[1] > 0 || FallbackPerLevel(kv.Value) > 0)
                    .Select(kv => new RequirementConfig(kv.Key, kv.Value[1], FallbackPerLevel(kv.Value), true))
                    .ToArray(),
                Amount = 1,
                Weight = 0.4f,
                StackSize = 1
            };
            // When LoadIcon returns null, no icon is set on the config.
            Sprite icon = LoadIcon();
            if (icon != null) cfg.Icon = icon;
            _customItem = new CustomItem(ItemPrefabName, BaseItemPrefab, cfg);
            var shared = _customItem.ItemDrop.m_itemData.m_shared;
            // Called here and again in OnItemsRegistered, since registration happens after this
            // point.
            SharedRuneItemSetup.HardenAsPermanentTool(shared);
            // Fixed at 4 to match MaxLevel and the four recipe levels.
            shared.m_maxQuality = 4;
            try
            {
                // Orb visual built on the prefab's transform, with a scale, a colour and a name.
                SharedRuneItemVisual.Build(_customItem.ItemPrefab.transform, 0.32f, null,
                    new UnityEngine.Color(0.75f, 0.7f, 1f), "AnsuzOrb", 1);
            }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#1", ex); }
            try { SharedRuneItemSetup.ApplyQualityIcons(shared, RuneVisual.GlyphTexture(), RuneVisual.GlyphColor); }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#2", ex); }
            // The item is added before the registration handler is attached. That handler
            // re-applies the hardening and the recipe once ItemManager has registered items.
            ItemManager.Instance.AddItem(_customItem);
            ItemManager.OnItemsRegistered += () =>
            {
                try { SharedRuneItemSetup.HardenAsPermanentTool(_customItem?.ItemDrop?.m_itemData?.m_shared); }
                catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Plugin.CreateItem#3", ex); }
                ApplyRecipeFromConfig();
            };
            // Also applied right away in case the recipe object already exists at this point.
            ApplyRecipeFromConfig();
            Log.LogInfo("Dodano RuneOfAnsuz.");
        }

        /// <summary>
        /// Maps each ingredient name, case-insensitively, to an int[5] whose index is the level.
        /// For example, if level 1 yields Feathers 4 and level 2 yields Feathers 8, Feathers maps
        /// to [0,4,8,0,0].
        /// </summary>
        private Dictionary<string, int[]> BuildAmountTable()
        {
            var t = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            for (int lv = 1; lv <= 4; lv++)
            {
                foreach (var kv in MagiaBookCosts.Parse(RecipeL[lv].Value))
                {
                    // A new array is created the first time a name appears. Levels that do not
                    // list that ingredient keep 0.
                    if (!t.TryGetValue(kv.Key, out int[] per)) { per = new int[5]; t[kv.Key] = per; }
                    // If one level lists the same name twice, the later value overwrites the
                    // earlier one.
                    per[lv] = kv.Value;
                }
            }
            return t;
        }

        /// <summary>
        /// Returns the first positive amount from level 2 upward, or 0 if none. For example,
        /// [0,4,8,10,12] gives 8 and [0,4,0,0,0] gives 0.
        /// </summary>
        private static int FallbackPerLevel(int[] perLevel)
        {
            for (int lv = 2; lv < perLevel.Length; lv++) if (perLevel[lv] > 0) return perLevel[lv];
            return 0;
        }

        /// <summary>
        /// Rebuilds the live recipe's resources, station and station level from the current config.
        /// Any exception is logged as a warning with its message only.
        /// </summary>
        private void ApplyRecipeFromConfig()
        {
            try
            {
                var recipe = _customItem?.Recipe?.Recipe;
                // Null until CreateItem has registered the item, so early calls from sync or
                // setting changes do nothing.
                if (recipe == null) return;
                var reqs = new List<Piece.Requirement>();
                foreach (var kv in BuildAmountTable())
                {
                    // An ingredient whose prefab has no ItemDrop is logged and left out of the
                    // recipe.
                    GameObject pdef = PrefabManager.Cache.GetPrefab<GameObject>(kv.Key);
                    var ith = pdef ? pdef.GetComponent<ItemDrop>() : null;
                    if (ith == null) { Log.LogWarning("Ansuz składnik: " + kv.Key); continue; }
                    int[] per = kv.Value;
                    // Ingredients with no positive amount at any level are skipped, matching the
                    // filter in CreateItem.
                    if (per.All(x => x <= 0)) continue;
                    var req = new Piece.Requirement
                    {
                        m_resItem = ith,
                        m_amount = per[1],
                        m_amountPerLevel = FallbackPerLevel(per),
                        m_recover = true
                    };
                    reqs.Add(req);
                    if (RequirementPatch.Active)
                    {
                        // RequirementPatch gets its own copy of the per-level amounts, registered
                        // against this exact Requirement object.
                        var copy = new int[5];
                        for (int lv = 1; lv <= 4; lv++) copy[lv] = per[lv];
                        RequirementPatch.Register(req, copy);
                    }
                }
                // The resource array is replaced whole, so ingredients removed from the config
                // disappear from the recipe.
                recipe.m_resources = reqs.ToArray();
                var sename = Jotunn.Configs.CraftingStations.GetInternalName(RecipeStation.Value);
                // An empty mapped name clears the station, and a missing prefab also leaves it
                // null.
                if (string.IsNullOrEmpty(sename)) recipe.m_craftingStation = null;
                else { var sp = PrefabManager.Cache.GetPrefab<GameObject>(sename); recipe.m_craftingStation = sp ? sp.GetComponent<CraftingStation>() : null; }
                recipe.m_minStationLevel = RecipeStationLevel.Value;
                // Logged only once, even though this method runs on every change and sync.
                global::MagiaRuniczna.MagiaLog.Once(Log, "ansuz.recipe", "Ansuz: przepis zaktualizowany z cfg.", LogLevel.Info);
            }
            catch (Exception ex) { Log.LogWarning("Ansuz recipe: " + ex.Message); }
        }

        /// <summary>
        /// Reads the embedded PNG and turns it into a centred sprite. It returns null whenever the
        /// resource, the loader or the decode is missing or fails.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                // The resource name must match the embedded file's manifest name, including the
                // default namespace prefix.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RuneOfAnsuz.icon.png"))
                {
                    if (s == null) return null;
                    byte[] data = new byte[s.Length];
                    int off = 0;
                    // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                    // until the buffer is full or the stream ends.
                    while (off < data.Length) { int r = s.Read(data, off, data.Length - off); if (r <= 0) break; off += r; }
                    // The 2×2 size is replaced when LoadImage decodes the PNG into this texture.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                    tex.filterMode = FilterMode.Trilinear; tex.wrapMode = TextureWrapMode.Clamp; tex.anisoLevel = 4;
                    // ImageConversion is looked up by reflection, first in its own module and then
                    // in the core assembly, so neither reference has to be fixed at build time.
                    var ic = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule") ?? Type.GetType("UnityEngine.ImageConversion, UnityEngine");
                    var load = ic?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Texture2D), typeof(byte[]) }, null);
                    // LoadImage returns false on bad data. That case and a missing method both
                    // yield null.
                    if (load == null || !(bool)load.Invoke(null, new object[] { tex, data })) return null;
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception ex) { global::MagiaRuniczna.MagiaLog.Site("Plugin.L497", ex); return null; }
        }
    }
}

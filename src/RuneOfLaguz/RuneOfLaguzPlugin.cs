/*
 * Sets up a water-rune mod for Valheim on top of BepInEx, Jotunn and Harmony. On start it binds
 * many config entries, registers translations, applies Harmony patches from helper classes and
 * attaches a caster component. It creates the item and zone prefab once vanilla prefabs are
 * available. Static accessors turn the config values into per-level numbers, such as radii, costs,
 * frost damage and push distance, that other classes read. Each accessor clamps the level to 1–4
 * and falls back to built-in numbers when an entry is null.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfLaguz
{
    /// <summary>
    /// Jotunn is a hard dependency. Clients must run the mod with a matching minor version, and
    /// admin-only config entries always sync from the server.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class RuneOfLaguzPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "telnoza.runeoflaguz";
        public const string PluginName = "Rune of Laguz";
        public const string PluginVersion = "0.42.218";

        public const string ItemPrefabName = "RuneOfLaguz";
        public const string ItemToken = "$item_runeoflaguz";
        public const string ZonePrefabName = "RuneOfLaguz_Zone";
        public const string BaseItemPrefab = "SurtlingCore";

        internal static RuneOfLaguzPlugin Instance;
        internal static ManualLogSource Log;
        internal static GameObject ZonePrefab;

        /// <summary>
        /// Per-level arrays have five slots, but only indices 1–4 are bound; accessors clamp the
        /// level to 1–4, so slot 0 stays null and is never read.
        /// </summary>
        internal static ConfigEntry<float>[] RadiusL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] RadiusV2 = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] ShoveRangeL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] WaveCostL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] WaveChargeL = new ConfigEntry<float>[5];
        internal static ConfigEntry<float>[] SlashFrostL = new ConfigEntry<float>[5];
        /// <summary>
        /// These static entries are set in Bind during Awake. The accessors below check each one
        /// for null and fall back to the built-in default, so they return numbers even if called
        /// before binding.
        /// </summary>
        internal static ConfigEntry<float> PlaceEitr, WaveMetersMinV3, WaveMetersMaxV3,
            WaveVolumeV2, PourPerSec, CalmPerSecV2, RainExtraV2, WindExtraV2, StormExtraV2,
            MaxPool, BoatPushV2;
        internal static ConfigEntry<bool> CutMoreOn, CutPlantedOn, CutWideOn, SoundOn;
        internal static ConfigEntry<int> MaxZonesV2;
        internal static ConfigEntry<float> PullPastMetersV2, PullSeconds, PullRestSeconds, PullSpeed, PullSpeedV2, PullSkipHealth;
        internal static ConfigEntry<float> MinDepth, PullMaxSecondsV2, WheelStep, RadiusMinWheel, SoundVolume, MaxHeight, HeightFullRadius;

        CustomItem _item;
        Harmony _harmony;
        /// <summary>
        /// Also serves as the default for the MinDepth entry in Bind.
        /// </summary>
        internal const float WaveChargeSeconds = 2.5f;

        /// <summary>
        /// Each frame, after normal Update calls, this hands control to LaguzTide.LateMove.
        /// </summary>
        void LateUpdate()
        {
            LaguzTide.LateMove();
        }

        /// <summary>
        /// Bind runs first so the config statics exist before any patch or component might read
        /// them.
        /// </summary>
        void Awake()
        {
            Instance = this; Log = Logger;
            Bind();
            // The item and zone prefab can only be built from vanilla prefabs, so creation waits
            // for this event.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            var pl = LocalizationManager.Instance.GetLocalization();
            var t = new Dictionary<string, string>
            {
                {"item_runeoflaguz","Runa Wody (Laguz)"},
                {"item_runeoflaguz_desc","Laguz – woda. Lewy przycisk myszy ładuj i puść: "
                 +"lodowe cięcie (mróz, odpycha wrogów, rani drzewa i gniazda po drodze). "
                 +"Naciśnij E w trakcie ładowania, aby postawić znak na pokładzie, wodzie, ziemi "
                 +"albo dachu. Znak na łodzi płynie z nią; łódź jest pchana, gdy płynie (nie na Stop); "
                 +"wiatrak w znaku ma pełną moc (0,1 eitru na sekundę, gdy miele). Deszcz w znaku nie niszczy drewna."
                 +" Patrząc na znak: E dolewa eitr, prawy przycisk myszy łamie znak. "
                 +"Im gorsza pogoda, tym więcej eitru."}
            };
            // English receives a copy of the same dictionary, so both languages show the Polish
            // text.
            pl.AddTranslation("Polish", t);
            pl.AddTranslation("English", new Dictionary<string,string>(t));
            _harmony = new Harmony(PluginGUID);
            // Each patch group is applied through its own TryApply with the shared Harmony
            // instance keyed by the plugin GUID.
            LaguzWorld.TryApply(_harmony);
            LaguzWheelBlock.TryApply(_harmony);
            LaguzMill.TryApply(_harmony);
            // The caster component lives on the plugin's own GameObject, so it exists for as long
            // as the plugin does.
            gameObject.AddComponent<LaguzCaster>();
            Log.LogInfo(PluginName + " " + PluginVersion + " załadowany.");
        }

        void Bind()
        {
            // Index 0 of each defaults array is filler, so that a[i] lines up with level i in the
            // loops.
            float[] a = { 0f, 8f, 10f, 12f, 14f };
            // Level-4 default of 40 matches the fallback in RadiusFor and the default full-height
            // radius in HeightFor.
            float[] c = { 0f, 20f, 28f, 34f, 40f };
            for (int i = 1; i <= 4; i++)
                RadiusL[i] = Config.Bind("1 - Laguz (woda)", "PromienMetryV1Poziom" + i, a[i],
                    new ConfigDescription("Stary promień Laguz. Nie używany od 0.35.78.", new AcceptableValueRange<float>(4f, 30f)));
            for (int i = 1; i <= 4; i++)
                RadiusV2[i] = Config.Bind("1 - Laguz (woda)", "PromienMetryV2Poziom" + i, c[i],
                    new ConfigDescription("0.35.78: promień osłony Laguz na poziomie " + i
                        + ". Poziom 4 okrywa 40 metrów od znaku.",
                        new AcceptableValueRange<float>(4f, 80f)));

            float[] s = { 0f, 16f, 20f, 24f, 28f };
            for (int i = 1; i <= 4; i++)
                ShoveRangeL[i] = Config.Bind("1 - Laguz (woda)", "ZasiegOdepchnieciaV2Poziom" + i, s[i],
                    new ConfigDescription("0.36.56: jak daleko sięga odepchnięcie, w metrach.",
                        new AcceptableValueRange<float>(6f, 40f)));
            // Wave cost is split into a base part and a part scaled by charge. See ShoveCost for
            // how they combine.
            float[] cost = { 0f, 6f, 9f, 12f, 15f };
            float[] charge = { 0f, 6f, 8f, 10f, 12f };
            for (int i = 1; i <= 4; i++)
            {
                WaveCostL[i] = Config.Bind("1 - Laguz (woda)", "KosztFaliV3Poziom" + i, cost[i],
                    new ConfigDescription("0.36.66: eitr za krótkie puszczenie fali. Stare 30 już nie wygrywa.",
                        new AcceptableValueRange<float>(0f, 80f)));
                WaveChargeL[i] = Config.Bind("1 - Laguz (woda)", "KosztFaliLadowanieV3Poziom" + i, charge[i],
                    new ConfigDescription("0.36.70: dodatkowy eitr przy pełnym naładowaniu fali.",
                        new AcceptableValueRange<float>(0f, 80f)));
            }
            WaveMetersMinV3 = Config.Bind("1 - Laguz (woda)", "OdepchniecieMetryV3Krotkie", 6f,
                new ConfigDescription("0.36.70: o ile metrów krótkie puszczenie odpycha wroga. Stare 8 już nie wygrywa.",
                    new AcceptableValueRange<float>(2f, 20f)));
            WaveMetersMaxV3 = Config.Bind("1 - Laguz (woda)", "OdepchniecieMetryV3Pelne", 12f,
                new ConfigDescription("0.36.70: o ile metrów pełne naładowanie odpycha wroga.",
                    new AcceptableValueRange<float>(2f, 24f)));
            float[] frost = { 0f, 20f, 24f, 28f, 32f };
            for (int i = 1; i <= 4; i++)
                SlashFrostL[i] = Config.Bind("1 - Laguz (woda)", "ObrazeniaMrozuCieciaV1Poziom" + i, frost[i],
                    new ConfigDescription("0.36.191: obrażenia od mrozu lodowego cięcia przy pełnym naładowaniu."
                        + " Krótkie puszczenie zadaje połowę.", new AcceptableValueRange<float>(0f, 100f)));
            CutMoreOn = Config.Bind("1 - Laguz (woda)", "LaguzCiecieWiecejV1", true,
                new ConfigDescription("0.40.222: lodowe cięcie zbiera rośliny z normalnym łupem (jagody, oset, grzyby, kwiaty, gałęzie, kamienie, uprawy) i ścina krzaki i małe drzewka jednym cięciem, najwyżej kilka celów na klatkę. Wyłączony = dawne cięcie bez zmian."));
            CutWideOn = Config.Bind("1 - Laguz (woda)", "LaguzCiecieZbieraneV1", true,
                new ConfigDescription("0.40.235: lodowe cięcie ma szerszy i niższy zasięg zbioru roślin (jagody, oset, grzyby, kwiaty) – także na stokach – i zapisuje w dzienniku, ile roślin widziało i dlaczego jakiejś nie zebrało. Działa tylko przy włączonym LaguzCiecieWiecejV1. Wyłączony = cięcie jak w 0.40.222."));
            CutPlantedOn = Config.Bind("1 - Laguz (woda)", "LaguzZbierajPosadzoneV1", true,
                new ConfigDescription("0.40.248: lodowe cięcie zbiera też dojrzałe rośliny posadzone przez gracza (jagody, oset, grzyby, kwiaty z kultywatora). Dotąd takie rośliny były pomijane, bo to elementy postawione przez gracza. Obrażeń nie dostają nigdy. Działa tylko przy włączonym LaguzCiecieWiecejV1. Wyłączony = cięcie jak w 0.40.247."));
            WaveVolumeV2 = Config.Bind("1 - Laguz (woda)", "GlosnoscFaliV2", 0.18f,
                new ConfigDescription("0.36.66: jak głośno gra fala. Znak wody zostaje przy starej głośności.",
                    new AcceptableValueRange<float>(0f, 1f)));
            PlaceEitr = Config.Bind("1 - Laguz (woda)", "KosztPostawieniaEitrV1", 40f,
                new ConfigDescription("Eitr zabierany z maga przy postawieniu. Wchodzi do puli znaku.",
                    new AcceptableValueRange<float>(0f, 200f)));
            PourPerSec = Config.Bind("1 - Laguz (woda)", "WlewEitrNaSekundeV1", 20f,
                new ConfigDescription("Ile eitru na sekundę przelewa E z maga do znaku.",
                    new AcceptableValueRange<float>(1f, 80f)));
            CalmPerSecV2 = Config.Bind("1 - Laguz (woda)", "KosztSpokojnyEitrNaSekundeV2", 0.35f,
                new ConfigDescription("0.35.84: zużycie puli na sekundę przy spokojnej pogodzie. Wolniej, żeby znak postał.",
                    new AcceptableValueRange<float>(0f, 10f)));
            RainExtraV2 = Config.Bind("1 - Laguz (woda)", "KosztDeszczuEitrNaSekundeV2", 0.45f,
                new ConfigDescription("0.35.84: dodatek, gdy pada.",
                    new AcceptableValueRange<float>(0f, 10f)));
            WindExtraV2 = Config.Bind("1 - Laguz (woda)", "KosztWiatruEitrNaSekundeV2", 0.35f,
                new ConfigDescription("0.35.84: dodatek przy silnym wietrze.",
                    new AcceptableValueRange<float>(0f, 10f)));
            StormExtraV2 = Config.Bind("1 - Laguz (woda)", "KosztBurzyEitrNaSekundeV2", 0.9f,
                new ConfigDescription("0.35.84: dodatek w burzy.",
                    new AcceptableValueRange<float>(0f, 15f)));
            MaxPool = Config.Bind("1 - Laguz (woda)", "PulaMaksEitrV1", 240f,
                new ConfigDescription("0.35.84: ile eitru mieści znak. E dolewa aż do tego poziomu.",
                    new AcceptableValueRange<float>(40f, 800f)));
            // The entry's text says the total Laguz speed bonus is capped elsewhere, so values
            // near the top of the range may have no extra effect.
            BoatPushV2 = Config.Bind("1 - Laguz (woda)", "PchniecieLodziV2", 1.1f,
                new ConfigDescription("0.40.118: jak mocno wiatr w kręgu popycha łódź do przodu (stary klucz V1 = 2,2 porzucony). Łączny dodatek prędkości od Laguz (krąg, słup, amulet) ma twardy limit +20%, więc większa liczba nic nie da.", new AcceptableValueRange<float>(0f, 4f)));
            // The default count comes from the shared MagiaObjectLimits table for this rune.
            MaxZonesV2 = Config.Bind("1 - Laguz (woda)", "MaksZnakowV2", MagiaObjectLimits.Default(MagiaRuneId.Laguz),
                new ConfigDescription("Ile własnych znaków Laguz może stać naraz.",
                    new AcceptableValueRange<int>(1, 8)));
            PullSeconds = Config.Bind("1 - Laguz (woda)", "SciaganieSzarakowSekundyV1", 5.5f,
                new ConfigDescription("0.35.81: jak długo szarak w kręgu jest ciągnięty ku głębi. Tylko przy wodzie.",
                    new AcceptableValueRange<float>(1f, 20f)));
            PullRestSeconds = Config.Bind("1 - Laguz (woda)", "SciaganiePrzerwaSekundyV1", 6f,
                new ConfigDescription("Przerwa, zanim ten sam szarak znów zostanie ściągnięty.",
                    new AcceptableValueRange<float>(0f, 30f)));
            PullSpeedV2 = Config.Bind("1 - Laguz (woda)", "SciaganiePredkoscV2", 9f,
                new ConfigDescription("Jak szybko stwór jest ciągnięty ku wodzie. Stare 4,5 już nie wygrywa.",
                    new AcceptableValueRange<float>(1f, 16f)));
            PullSpeed = Config.Bind("1 - Laguz (woda)", "SciaganiePredkoscV1", 4.5f,
                new ConfigDescription("Jak szybko stwór jest ciągnięty ku wodzie.",
                    new AcceptableValueRange<float>(0.5f, 12f)));
            PullSkipHealth = Config.Bind("1 - Laguz (woda)", "SciaganiePominZdrowieOdV1", 400f,
                new ConfigDescription("0.35.83: stwory o tylu punktach zdrowia albo więcej nie są ściągane. Bossowie nigdy.",
                    new AcceptableValueRange<float>(50f, 5000f)));
            MinDepth = Config.Bind("1 - Laguz (woda)", "MinimalnaGlebokoscMetryV1", WaveChargeSeconds,
                new ConfigDescription("0.35.83: woda płytsza niż tyle metrów to kałuża i nic nie ściąga. Głębsza wciąga ku morzu.",
                    new AcceptableValueRange<float>(0.5f, 8f)));
            PullPastMetersV2 = Config.Bind("1 - Laguz (woda)", "SciaganieZaOkragMetryV2", 96f,
                new ConfigDescription("Jak daleko za jasną linią morze jeszcze się liczy. Stwór w kole idzie aż do tej wody.",
                    new AcceptableValueRange<float>(8f, 160f)));
            PullMaxSecondsV2 = Config.Bind("1 - Laguz (woda)", "SciaganieMaksSekundyV2", 28f,
                new ConfigDescription("Najdłużej, jak długo stwór idzie do morza.",
                    new AcceptableValueRange<float>(5f, 60f)));
            WheelStep = Config.Bind("1 - Laguz (woda)", "KolkoKrokMetryV1", 2f,
                new ConfigDescription("0.35.83: o ile metrów kółko myszy zmienia promień znaku.",
                    new AcceptableValueRange<float>(0.5f, 8f)));
            SoundOn = Config.Bind("1 - Laguz (woda)", "DzwiekiV1", true,
                new ConfigDescription("0.36.29: cichy szum wody przy ładowaniu, postawieniu, staniu i zdjęciu znaku."));
            SoundVolume = Config.Bind("1 - Laguz (woda)", "GlosnoscV1", 0.5f,
                new ConfigDescription("Jak głośno gra Laguz.", new AcceptableValueRange<float>(0f, 1f)));
            // Marked admin-only through ConfigurationManagerAttributes, so with the plugin's sync
            // mode only the server's value counts.
            RadiusMinWheel = Config.Bind("1 - Laguz (woda)", "KolkoMinimumMetryV2", 3f,
                new ConfigDescription("0.40.105: najmniejszy promień znaku Laguz, jaki da się ustawić kółkiem (od tego promienia też zaczyna się stawianie ręką). Z serwera.",
                    new AcceptableValueRange<float>(2f, 20f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MaxHeight = Config.Bind("1 - Laguz (woda)", "WysokoscMaksMetryV1", 15f,
                new ConfigDescription("0.35.79: najwyższa osłona nad znakiem. Dachy sięgają tu, wyżej już nie.",
                    new AcceptableValueRange<float>(4f, 40f)));
            HeightFullRadius = Config.Bind("1 - Laguz (woda)", "WysokoscPelnaPrzyPromieniuV1", 40f,
                new ConfigDescription("Przy tym promieniu wysokość dochodzi do maksimum. Mniejszy krąg jest niższy, a każdy kolejny metr szerokości dodaje coraz mniej wysokości.",
                    new AcceptableValueRange<float>(8f, 80f)));
        }

        /// <summary>
        /// Returns 0 when sounds are switched off, otherwise the volume clamped to 0–1. It returns
        /// 0.5 if the volume entry has not been bound yet.
        /// </summary>
        internal static float SoundGain()
        {
            if (SoundOn != null && !SoundOn.Value) return 0f;
            return SoundVolume == null ? 0.5f : Mathf.Clamp01(SoundVolume.Value);
        }

        /// <summary>
        /// Radius for a placed sign. A MagiaHandLimits override for Laguz wins, then the config
        /// entry, then a formula. Formula example: level 2 gives 20 + 7 = 27, level 3 gives 34,
        /// level 4 gives 40, and level 0 clamps to 1 and gives 20.
        /// </summary>
        internal static float RadiusFor(int level)
        {
            int i = Mathf.Clamp(level, 1, 4);
            if (MagiaHandLimits.Has(MagiaRuneId.Laguz))
                return MagiaHandLimits.PillarR(MagiaRuneId.Laguz, i, 40f);
            if (RadiusV2[i] != null) return RadiusV2[i].Value;
            return i < 4 ? 20f + (i - 1) * 7f : 40f;
        }

        /// <summary>
        /// Uses the hand radius from MagiaHandLimits when it is positive. Zero or less falls back
        /// to the sign radius from RadiusFor for the same clamped level.
        /// </summary>
        internal static float HandRadiusFor(int level)
        {
            int i = Mathf.Clamp(level, 1, 4);
            float h = MagiaHandLimits.HandR(MagiaRuneId.Laguz, i);
            return h > 0f ? h : RadiusFor(i);
        }
        /// <summary>
        /// The three Cut flags read false when the entry is null, so the wider cutting stays off
        /// until config is bound.
        /// </summary>
        internal static bool CutMoreEnabled
        {
            get { return CutMoreOn != null && CutMoreOn.Value; }
        }

        internal static bool CutWideEnabled
        {
            get { return CutWideOn != null && CutWideOn.Value; }
        }

        internal static bool CutPlantedEnabled
        {
            get { return CutPlantedOn != null && CutPlantedOn.Value; }
        }

        /// <summary>
        /// The configured value is clamped again to 6–40, the same range as the entry. The fallback
        /// for level 3 is 16 + 2 × 4 = 24.
        /// </summary>
        internal static float ShoveRangeFor(int level)
        {
            int i = Mathf.Clamp(level, 1, 4);
            if (ShoveRangeL[i] != null) return Mathf.Clamp(ShoveRangeL[i].Value, 6f, 40f);
            return 16f + (i - 1) * 4f;
        }

        /// <summary>
        /// Cost is base + chargeCost × charge, and only negative charge is floored, so charge above
        /// 1 still adds cost. Level-2 defaults with charge 0.5 give 9 + 8 × 0.5 = 13. That is then
        /// scaled by the belt multiplier. If the multiplier call throws, the failure is logged and
        /// the unscaled cost is returned.
        /// </summary>
        internal static float ShoveCost(int level, float charge)
        {
            int i = Mathf.Clamp(level, 1, 4);
            float c = Mathf.Max(0f, charge);
            float baseCost = WaveCostL[i] != null ? Mathf.Clamp(WaveCostL[i].Value, 0f, 80f) : (6f + (i - 1) * 3f);
            float chargeCost = WaveChargeL[i] != null ? Mathf.Clamp(WaveChargeL[i].Value, 0f, 80f) : (6f + (i - 1) * 2f);
            float cost = baseCost + chargeCost * c;
            try { cost *= MagiaBeltPas684.LaguzWaveCostMul(); }
            catch (Exception ex) { MagiaLog.Site("Laguz.WavePas", ex); }
            return cost;
        }

        /// <summary>
        /// For charge 0–1 the damage scales linearly from half to full. For charge above 1 the
        /// charge itself is the multiplier. With the level-1 default of 20: charge 0 gives 10,
        /// charge 0.5 gives 15, charge 1 gives 20 and charge 1.5 gives 30.
        /// </summary>
        internal static float SlashFrost(int level, float charge)
        {
            int i = Mathf.Clamp(level, 1, 4);
            float max = SlashFrostL[i] != null ? Mathf.Clamp(SlashFrostL[i].Value, 0f, 100f) : SlashFrostDefault(i);
            return max * (charge <= 1f ? Mathf.Lerp(0.5f, 1f, Mathf.Max(0f, charge)) : charge);
        }

        /// <summary>
        /// Fallback frost damage when the entry is null: 20, 24, 28 and 32 for levels 1–4, matching
        /// the frost array in Bind.
        /// </summary>
        internal static float SlashFrostDefault(int level)
        {
            return 20f + (Mathf.Clamp(level, 1, 4) - 1) * 4f;
        }

        /// <summary>
        /// Inverts ShoveCost to get the largest charge the given eitr pays for. Both calls include
        /// the belt multiplier. Level 1 with defaults and a multiplier of 1 gives cost0 = 6 and
        /// step = 6, so 9 eitr buys (9 − 6) / 6 = 0.5 charge. Eitr below cost0 gives 0. If charging
        /// adds no cost, the result is float.MaxValue.
        /// </summary>
        internal static float AffordableSlash(int level, float eitr)
        {
            float cost0 = ShoveCost(level, 0f);
            float step = ShoveCost(level, 1f) - cost0;
            if (step <= 0f) return float.MaxValue;
            return Mathf.Max(0f, (eitr - cost0) / step);
        }

        /// <summary>
        /// Wave loudness has its own entry but follows the same sound switch as SoundGain.
        /// </summary>
        internal static float WaveVolume()
        {
            if (SoundOn != null && !SoundOn.Value) return 0f;
            return WaveVolumeV2 == null ? 0.18f : Mathf.Clamp01(WaveVolumeV2.Value);
        }

        /// <summary>
        /// Push distance interpolates between the short and full values by charge clamped to 0–1.
        /// If max is set below min, max is raised to min. Defaults at charge 0.5 give lerp(6, 12,
        /// 0.5) = 9 metres.
        /// </summary>
        internal static float ShoveMeters(float charge)
        {
            float mn = WaveMetersMinV3 != null ? Mathf.Clamp(WaveMetersMinV3.Value, 2f, 20f) : 6f;
            float mx = WaveMetersMaxV3 != null ? Mathf.Clamp(WaveMetersMaxV3.Value, 2f, 24f) : 12f;
            if (mx < mn) mx = mn;
            return Mathf.Lerp(mn, mx, Mathf.Clamp01(charge));
        }

        /// <summary>
        /// The configured pool size, or 240 if unbound, is passed to MagiaHandLimits.PillarPool,
        /// which returns the cap.
        /// </summary>
        internal static float PoolCap()
        {
            return MagiaHandLimits.PillarPool(MagiaRuneId.Laguz,
                MaxPool != null ? MaxPool.Value : 240f);
        }

        /// <summary>
        /// Calm and wind costs are returned as configured. Only rain and storm are scaled by belt
        /// multipliers.
        /// </summary>
        internal static float CalmCost()
        {
            return CalmPerSecV2 == null ? 0.35f : CalmPerSecV2.Value;
        }

        /// <summary>
        /// Any exception from the belt multiplier is logged under its own site name, and the
        /// unscaled rain cost is returned.
        /// </summary>
        internal static float RainCost()
        {
            float basec = RainExtraV2 != null ? RainExtraV2.Value : 0.45f;
            try { basec *= MagiaBeltPas684.LaguzRainMul(); }
            catch (Exception ex) { MagiaLog.Site("Laguz.RainPas", ex); }
            return basec;
        }

        internal static float WindCost()
        {
            return WindExtraV2 == null ? 0.35f : WindExtraV2.Value;
        }

        /// <summary>
        /// Same pattern as RainCost, with the storm multiplier.
        /// </summary>
        internal static float StormCost()
        {
            float basec = StormExtraV2 != null ? StormExtraV2.Value : 0.9f;
            try { basec *= MagiaBeltPas684.LaguzStormMul(); }
            catch (Exception ex) { MagiaLog.Site("Laguz.StormPas", ex); }
            return basec;
        }

        /// <summary>
        /// Height grows with the square root of radius over the full-height radius, clamped to
        /// 2..max. With defaults of 15 and 40: radius 10 gives 15 × √0.25 = 7.5, radius 0 gives 2,
        /// and radius 80 would give about 21.2 but is capped at 15. Full is floored at 1 to avoid
        /// dividing by zero.
        /// </summary>
        internal static float HeightFor(float radius)
        {
            float max = MaxHeight != null ? MaxHeight.Value : 15f;
            float full = HeightFullRadius != null ? Mathf.Max(1f, HeightFullRadius.Value) : 40f;
            float t = Mathf.Sqrt(Mathf.Max(0f, radius) / full);
            return Mathf.Clamp(max * t, 2f, max);
        }

        /// <summary>
        /// Unsubscribes first, so the item and prefab are built only once even if the event fires
        /// again.
        /// </summary>
        void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            // Each step has its own try, so a failure creating the item does not stop the zone
            // prefab from being built.
            try { CreateItem(); }
            catch (Exception e) { Log.LogError("Przedmiot Laguz: " + e); }
            try { ZonePrefab = LaguzZone.CreatePrefab(); }
            catch (Exception e) { Log.LogError("Znak Laguz: " + e); }
        }

        void CreateItem()
        {
            var ci = new ItemConfig();
            ci.Name = ItemToken;
            ci.Description = "$item_runeoflaguz_desc";
            // Crafted at a level-1 workbench.
            ci.CraftingStation = "piece_workbench";
            ci.MinStationLevel = 1;
            // Each requirement gives item, base amount, extra amount per upgrade level, and a
            // recover flag.
            ci.Requirements = new[]
            {
                new RequirementConfig("GreydwarfEye", 4, 2, true),
                new RequirementConfig("FineWood", 2, 1, true),
            };
            ci.Amount = 1; ci.Weight = 0.4f; ci.StackSize = 1;
            // The item is cloned from the base prefab named in BaseItemPrefab and then reshaped
            // below.
            _item = new CustomItem(ItemPrefabName, BaseItemPrefab, ci);
            var sh = _item.ItemDrop.m_itemData.m_shared;
            sh.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            // Four quality levels match the level range 1–4 that all the per-level accessors clamp
            // to.
            sh.m_maxQuality = 4; sh.m_maxStackSize = 1;
            sh.m_useDurability = false; sh.m_teleportable = true;
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(sh);
            ItemManager.Instance.AddItem(_item);
            // The hardening helper is applied again after registration with ItemManager.
            MagiaRuniczna.SharedRuneItemSetup.HardenAsPermanentTool(
                _item.ItemDrop.m_itemData.m_shared);
            Log.LogInfo("Dodano przedmiot " + ItemPrefabName + ".");
        }
    }
}

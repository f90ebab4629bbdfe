/*
 * Runs the bound runes (bindrunes): each pairs two Book runes and is cast with the left mouse
 * button while the Book is equipped. Bind must run first, because it creates the admin-only config
 * entries whose values Tick reads each frame. TryActivate checks the unlock rules and stores the
 * chosen id in Active. Tick then draws the HUD hint, reads the input and checks the cooldown,
 * refusals and eitr in a fixed order. It then pays, stamps that spell's own ready time and hands
 * off to one Cast method. The ids run from RootsId upward and index the stroke table used to draw
 * each bindrune's glyph texture.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace MagiaRuniczna
{
    // WIĄZANA runa — AKTYWNA. Dwie runy z Księgi odblokowują jedną wiązaną runę,
    // lewym przyciskiem myszy czarujesz.
    public static partial class MagiaBindrune
    {
        /// <summary>
        /// Base of the bind id range: IsBind and Strokes subtract it, so PalisadaId 30 reads
        /// BindStrokes[6] and FogId 25 reads BindStrokes[1].
        /// </summary>
        public const int RootsId = 24;
        /// <summary>
        /// Used both as the status effect's object name and, hashed, as s_rootHash, so a rename
        /// changes the hash too.
        /// </summary>
        public const string RootSEName = "MagiaKorzenieStarca";
        public const int UnlockLevel = 1;

        // ── MGIELNY CAŁUN (Laguz + Kenaz) ────────────────────────────────────────
        public const int FogId = 25;
        public const float FogRadius = 6.0f;
        public const float FogSeconds = 20.0f;
        public const float FogForward = 3.0f;
        /// <summary>
        /// Created in Bind. Tick reads .Value every frame, so before Bind these are null and the
        /// read throws inside Tick's catch.
        /// </summary>
        internal static ConfigEntry<float> FogCost;
        internal static ConfigEntry<float> FogCooldown;
        /// <summary>
        /// Time.time moment when the fog may be cast again. Tick subtracts Time.time to get the
        /// remaining wait, and the starting 0 means it is ready at once.
        /// </summary>
        private static float s_fogReadyAt;

        // ── PARAMETRY — sekcja [0 - Ksiega Run (synchronizowane)] ─────────────────
        internal static ConfigEntry<float> Cost;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> Damage;
        internal static ConfigEntry<float> RootSeconds;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<int> Count;
        internal static ConfigEntry<bool> UseElder; // 0.36.109: bicie prawdziwym pociskiem Starszego

        /// <summary>
        /// s_armedAt is one second after activation and goes to MagiaBindSureRules.Step. s_readyAt
        /// is the Roots cooldown stamp.
        /// </summary>
        private static float s_armedAt, s_readyAt;
        /// <summary>
        /// Hold-to-cast state. It is reset to Fresh on activation and whenever the Book is put away
        /// or the player dies.
        /// </summary>
        private static MagiaBindSureRules.Hold s_hold;
        /// <summary>
        /// Set by RegisterStatusEffect, and only when registration gets past AddStatusEffect
        /// without throwing.
        /// </summary>
        private static int s_rootHash;
        private static float s_flowPressedAt;
        private static double s_flowStarted;
        private static float s_flowExpected;
        private static bool s_flowCharging;
        private static float s_flowE;
        private static int s_flowPct;
        private static float s_flowGainAt;
        private static string s_hintText;

        // ── SPOKOJNE NIEBO (Wunjo + Dagaz) ───────────────────────────────────────
        public const int NieboId = 28;
        internal static ConfigEntry<float> NieboCost;
        internal static ConfigEntry<float> NieboSeconds;
        internal static ConfigEntry<float> NieboCooldown;
        internal static ConfigEntry<float> NieboRadius;
        internal static ConfigEntry<float> NieboFogPct;
        internal static ConfigEntry<float> NieboWavePct;
        internal static ConfigEntry<bool> NieboAllowed;
        private static float s_niebReadyAt;

        // ── BRAMA NIEBA (Dagaz + Sowilo) ─────────────────────────────────────────
        public const int SunId = 26;
        public const float SunSeconds = 10.0f;
        public const float SunFade = 2.0f;
        public const float SunHours = 12.0f;
        internal static ConfigEntry<float> SunCost;
        internal static ConfigEntry<float> SunCooldown;
        internal static ConfigEntry<bool> SunAllowed;
        private static float s_sunReadyAt;
        /// <summary>
        /// Names under which ZRoutedRpc routes these calls, so sender and receiver must use the
        /// same strings.
        /// </summary>
        private const string RpcSunAsk = "MR_PrzeskokProsba";
        private static ZRoutedRpc s_sunReg;
        private static double s_localTo;
        private static double s_localSpeed;
        /// <summary>
        /// Tick refuses a new Sun cast while this is set, as well as while EnvMan reports a time
        /// skip.
        /// </summary>
        private static bool s_localSkip;
        private const string RpcSunGo818 = "MR_PrzeskokStart818";
        private const string RpcSunNo818 = "MR_PrzeskokOdmowa818";
        private static float s_sunServerReadyAt;
        private static bool s_sunPend;
        private static float s_sunPendPaid;
        private static bool s_sunPendFlow;
        private static bool s_sunPendCharge;

        // ── KRĄG OGNIA / POŻOGA (Kenaz + Thurisaz) ───────────────────────────────
        public const int PozogaId = 27;
        internal const string PozogaSE = "MR_PozogaOgien";
        internal static ConfigEntry<bool> PozogaTrees;
        internal static ConfigEntry<bool> PozogaNests;
        internal static ConfigEntry<bool> PozogaMeat;
        internal static ConfigEntry<bool> PozogaShake;
        internal static ConfigEntry<bool> PozogaLogs;
        internal static ConfigEntry<bool> PozogaBushes;
        internal static ConfigEntry<bool> PozogaStumps;
        internal static ConfigEntry<bool> PozogaYoung;
        internal static ConfigEntry<int> PozogaMaxTrees;
        internal static ConfigEntry<int> PozogaMaxSmall;
        internal static ConfigEntry<float> PozogaShakeStrength;
        internal static ConfigEntry<float> PozogaVolume;
        internal static ConfigEntry<float> PozogaCost;
        internal static ConfigEntry<float> PozogaCooldown;
        internal static ConfigEntry<float> PozogaFull;
        internal static ConfigEntry<float> PozogaWave;
        internal static ConfigEntry<float> PozogaWaveSeconds;
        internal static ConfigEntry<float> PozogaEdge;
        private static float s_pozogaReadyAt;

        // ── ROZSTĄPIONE WODY (Raidho + Laguz) ────────────────────────────────────
        public const int WodaId = 31;
        internal const string WodaWho = "RozstapioneWody";
        internal static ConfigEntry<float> WodaRadius;
        internal static ConfigEntry<float> WodaDepth;
        internal static ConfigEntry<float> WodaSeconds;
        internal static ConfigEntry<float> WodaLoad;
        internal static ConfigEntry<float> WodaEitr;
        internal static ConfigEntry<float> WodaMax;
        internal static ConfigEntry<float> WodaCircle;
        private static float s_wodaQAt;
        private static float s_wodaRmbAt;
        private static float s_wodaMsgAt;
        internal const string WodaWheel = "Bindruna.RozstapioneWody.kolko";
        private static bool s_wodaEPrev;
        private static GameObject s_wodaMark;
        private static LineRenderer s_wodaLine;
        private const int WodaMarkSeg = 64;
        private static bool s_wodaLmbPrev;
        private static bool s_wodaEWheel;

        // ── ŚWIETLISTY EMBLEMAT (Uruz + Tiwaz) ───────────────────────────────────
        public const int ZnakId = 29;
        internal const float ZnakDefaultCost = 15f;
        internal const float ZnakDefaultCooldown = 2f;
        internal const float ZnakDefaultRange = 20f;
        internal const float ZnakDefaultGlow = 0.5f;
        internal const float ZnakRotStep = 15f; // krok obrotu (stopnie)
        internal static ConfigEntry<float> ZnakCost;
        internal static ConfigEntry<float> ZnakCooldown;
        internal static ConfigEntry<float> ZnakRange;
        internal static ConfigEntry<float> ZnakGlow;
        internal static ConfigEntry<bool> ZnakAllowed;
        private static float s_znakReadyAt;
        internal static float ZnakRoll;
        private static GameObject s_znakGhost;
        private static bool s_znakHit;
        private static Vector3 s_znakPos;

        // ── PALISADA (Algiz + Ingwaz) ────────────────────────────────────────────
        public const int PalisadaId = 30;
        internal static ConfigEntry<float> PalisadaCost;
        internal static ConfigEntry<float> PalisadaCooldown;
        internal static ConfigEntry<float> PalisadaRadius;
        internal static ConfigEntry<float> PalisadaWater;
        private static float s_palReadyAt;
        private static string s_palPrefabName;

        /// <summary>
        /// Bind names come from the glyph recognizer's table, the same source as every other glyph
        /// label.
        /// </summary>
        public static string Name(int id)
        {
            return MagiaGlyphRecognizer.DisplayName(id);
        }

        /// <summary>
        /// Pair text for the HUD and Book. SunId shows "Sowilo" because Unlocked checks
        /// MagiaRuneId.Light for that slot. Unknown ids get an empty string.
        /// </summary>
        public static string Pair(int id)
        {
            switch (id)
            {
                case WodaId: return "Raidho + Laguz";
                case PalisadaId: return "Algiz + Ingwaz";
                case ZnakId: return "Uruz + Tiwaz";
                case NieboId: return "Wunjo + Dagaz";
                case PozogaId: return "Kenaz + Thurisaz";
                case SunId: return "Dagaz + Sowilo";
                case FogId: return "Laguz + Kenaz";
                case RootsId: return "Eihwaz + Jeran";
                default: return "";
            }
        }

        /// <summary>
        /// Any id not listed, including -1, falls through to RootsColor.
        /// </summary>
        public static Color ColorOf(int id)
        {
            switch (id)
            {
                case WodaId: return WodaColor;
                case PalisadaId: return PalisadaColor;
                case ZnakId: return ZnakColor;
                case NieboId: return NieboColor;
                case PozogaId: return PozogaColor;
                case SunId: return SunColor;
                case FogId: return FogColor;
                default: return RootsColor;
            }
        }

        /// <summary>
        /// Every entry goes into one synced section, marked admin-only through Admin(). Each
        /// AcceptableValueRange bounds the stored value; Cost, for example, stays within 10 to 500.
        /// Roots and Fog are bound here and the other spells through their own Bind* helpers. The
        /// peer-effect handlers are registered along the way. Host.Ensure runs last.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            const string section = "0 - Ksiega Run (synchronizowane)";
            // Builds a new attributes object for each entry, so no two entries share one instance.
            ConfigurationManagerAttributes Admin()
            {
                return new ConfigurationManagerAttributes { IsAdminOnly = true };
            }

            Cost = cfg.Bind(section, "KorzenieStarcaKosztEitrV1", 100f,
                new ConfigDescription("0.36.108: koszt salwy Korzeni Starca w eitrze.", new AcceptableValueRange<float>(10f, 500f), Admin()));
            Cooldown = cfg.Bind(section, "KorzenieStarcaOdnowienieSekundyV1", 180f,
                new ConfigDescription("0.36.108: Odnowienie Korzeni Starca w sekundach.", new AcceptableValueRange<float>(5f, 1800f), Admin()));
            Damage = cfg.Bind(section, "KorzenieStarcaObrazeniaV1", 45f,
                new ConfigDescription("0.36.108: obrażenia jednego korzenia (połowa kłute, połowa obuchowe).", new AcceptableValueRange<float>(1f, 500f), Admin()));
            RootSeconds = cfg.Bind(section, "KorzenieStarcaUnieruchomienieSekundyV1", 4f,
                new ConfigDescription("0.36.108: ile sekund trafiony wróg stoi w miejscu.", new AcceptableValueRange<float>(0.5f, 15f), Admin()));
            Range = cfg.Bind(section, "KorzenieStarcaZasiegMetryV1", 30f,
                new ConfigDescription("0.36.108: zasięg korzeni w metrach.", new AcceptableValueRange<float>(5f, 60f), Admin()));
            UseElder = cfg.Bind(section, "KorzenieStarcaPociskStarszegoV1", true,
                new ConfigDescription("0.36.109: korzenie to prawdziwy pocisk Starszego z gry (fałsz = korzenie moda).", null, Admin()));
            Count = cfg.Bind(section, "KorzenieStarcaLiczbaKorzeniV1", 5,
                new ConfigDescription("0.36.108: ile korzeni w jednej salwie.", new AcceptableValueRange<int>(1, 12), Admin()));
            // Links the BindRoots and BindCage peer-effect kinds to their handlers, so effect
            // packets from other players are replayed through OnPeer and OnCagePeer.
            MagiaPeerFx.Register(MagiaPeerFx.Kind.BindRoots, new Action<Player, ZPackage>(OnPeer));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.BindCage, new Action<Player, ZPackage>(OnCagePeer));

            FogCost = cfg.Bind(section, "MgielnyCalunKosztEitrV1", 80f,
                new ConfigDescription("0.36.164: koszt Mgielnego Całunu (Laguz + Kenaz) w eitrze.", new AcceptableValueRange<float>(10f, 500f), Admin()));
            FogCooldown = cfg.Bind(section, "MgielnyCalunOdnowienieSekundyV1", 120f,
                new ConfigDescription("0.36.164: Odnowienie Mgielnego Całunu w sekundach.", new AcceptableValueRange<float>(5f, 1800f), Admin()));
            MagiaPeerFx.Register(MagiaPeerFx.Kind.BindFog, new Action<Player, ZPackage>(OnFogPeer));

            BindSun(cfg);
            BindPozoga(cfg);
            BindNiebo(cfg);
            BindZnak(cfg);
            BindPalisada(cfg);
            BindWoda(cfg);
            // The rune-effect and charge-effect binding is guarded on its own, so a failure there
            // is only logged and Host.Ensure still runs.
            try
            {
                MagiaRuneFx.Bind(cfg);
                MagiaChargeFx.Bind(cfg);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaBindrune.BindRuneFx", ex);
            }
            Host.Ensure();
        }

        /// <summary>
        /// Builds the Roots status effect as an SE_Stats with m_speedModifier -1. Its lifetime
        /// comes from RootSeconds at the time this runs, or 4 s if Bind has not run yet. A failing
        /// icon is caught on its own, so the effect is still registered, just without an icon.
        /// RegisterPozogaStatus runs even when Roots registration fails.
        /// </summary>
        public static void RegisterStatusEffect()
        {
            try
            {
                SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
                effect.name = RootSEName;
                effect.m_name = "Korzenie Starca";
                effect.m_tooltip = "Korzenie trzymają w miejscu.";
                effect.m_ttl = RootSeconds != null ? RootSeconds.Value : 4f;
                effect.m_speedModifier = -1f;
                try
                {
                    // The icon reuses the bindrune glyph texture, which GlyphTexture builds and
                    // caches on first use.
                    Texture2D icon = GlyphTexture(RootsId);
                    if (icon != null)
                    {
                        effect.m_icon = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f));
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaBindrune.RegisterStatusEffect#1", ex);
                }
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
                // GetStableHashCode gives the same value on every machine, unlike
                // string.GetHashCode.
                s_rootHash = RootSEName.GetStableHashCode();
            }
            catch (Exception ex)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("Korzenie Starca: efekt unieruchomienia: " + ex.Message);
            }
            RegisterPozogaStatus();
        }

        /// <summary>
        /// The range is half-open, [RootsId, RootsId + table length): with 8 stroke entries that is
        /// 24 to 31.
        /// </summary>
        public static bool IsBind(int id)
        {
            return id >= RootsId && id < RootsId + MagiaRuneGlyphTable.BindStrokes.Length;
        }

        /// <summary>
        /// Returns null for a non-bind id, and GlyphTexture relies on that to return null.
        /// </summary>
        public static float[][] Strokes(int id)
        {
            return IsBind(id) ? MagiaRuneGlyphTable.BindStrokes[id - RootsId] : null;
        }

        /// <summary>
        /// Loads the Book state first, then requires a raw unlock level of at least 1 for both
        /// runes. A rune at 0 blocks the pair.
        /// </summary>
        private static bool BothUnlocked(MagiaRuneId first, MagiaRuneId second)
        {
            MagiaBookState.EnsureLoaded();
            int a = MagiaBookState.GetUnlockRaw(first);
            int b = MagiaBookState.GetUnlockRaw(second);
            return a >= 1 && b >= 1;
        }

        /// <summary>
        /// A bind id must first pass MagiaDrzewka.BindAllowed, which fills in why itself, and only
        /// then the rune-pair check. A non-bind id skips the tree gate and lands in default.
        /// </summary>
        public static bool Unlocked(int id, out string why)
        {
            why = null;
            if (IsBind(id) && !MagiaDrzewka.BindAllowed(id, out why))
                return false;

            switch (id)
            {
                case FogId:
                    if (BothUnlocked(MagiaRuneId.Laguz, MagiaRuneId.Kenaz)) return true;
                    why = "Mgielny Całun wymaga odblokowanych w Księdze run Laguz i Kenaz";
                    return false;
                case SunId:
                    if (BothUnlocked(MagiaRuneId.Dagaz, MagiaRuneId.Light)) return true;
                    why = "Brama Nieba wymaga odblokowanych w Księdze run Dagaz i Sowilo";
                    return false;
                case PozogaId:
                    if (BothUnlocked(MagiaRuneId.Kenaz, MagiaRuneId.Thurisaz)) return true;
                    why = "Pożoga wymaga odblokowanych w Księdze run Kenaz i Thurisaz";
                    return false;
                case NieboId:
                    if (BothUnlocked(MagiaRuneId.Wunjo, MagiaRuneId.Dagaz)) return true;
                    why = "Spokojne Niebo wymaga odblokowanych w Księdze run Wunjo i Dagaz";
                    return false;
                case ZnakId:
                    if (BothUnlocked(MagiaRuneId.Uruz, MagiaRuneId.Tiwaz)) return true;
                    why = "Świetlisty Emblemat wymaga odblokowanych w Księdze run Uruz i Tiwaz";
                    return false;
                case PalisadaId:
                    if (BothUnlocked(MagiaRuneId.Algiz, MagiaRuneId.Ingwaz)) return true;
                    why = "Palisada Algiz wymaga odblokowanych w Księdze run Algiz i Ingwaz";
                    return false;
                case WodaId:
                    if (BothUnlocked(MagiaRuneId.Raidho, MagiaRuneId.Laguz)) return true;
                    why = "Rozstąpione Wody wymagają odblokowanych w Księdze run Raidho i Laguz";
                    return false;
                case RootsId:
                    if (BothUnlocked(MagiaRuneId.Eihwaz, MagiaRuneId.Jeran)) return true;
                    why = "Korzenie Starca wymagają odblokowanych w Księdze run Eihwaz i Jeran";
                    return false;
                default:
                    why = "nieznana wiązana runa";
                    return false;
            }
        }

        /// <summary>
        /// On refusal, the reason is appended to the returned label and also shown in the center of
        /// the screen. On success, the id becomes Active, arming is set one second ahead and the
        /// hold state is reset.
        /// </summary>
        public static bool TryActivate(Player p, int id, out string label)
        {
            label = Name(id);
            string why;
            if (!Unlocked(id, out why))
            {
                label = label + " — " + why;
                Msg(why);
                return false;
            }
            Active = id;
            s_armedAt = Time.time + 1f;
            s_hold = MagiaBindSureRules.Fresh();
            return true;
        }

        /// <summary>
        /// Aborts any flow charge before clearing Active, hides the emblem preview and removes the
        /// "Bind.stan" hint. A HUD failure is only logged.
        /// </summary>
        public static void Deactivate()
        {
            FlowAbort("wybrano inną runę", null);
            Active = -1;
            ZnakHide();
            try
            {
                MagiaHintHud.Clear("Bind.stan");
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaBindrune.TryActivate#1", ex);
            }
        }

        /// <summary>
        /// True only for the local player with the Book equipped while some bind is active. Callers
        /// can use it to tell a bindrune click from a normal attack.
        /// </summary>
        public static bool BlocksAttack(Humanoid h)
        {
            return Active >= 0 && h != null && h == Player.m_localPlayer && MagiaBookAccess.IsBookEquipped((Player)h);
        }

        /// <summary>
        /// Runs every frame. Each exception is caught at the end and reported once under the key
        /// "bind.tick".
        /// </summary>
        internal static void Tick()
        {
            try
            {
                Player player = Player.m_localPlayer;
                // Runs before the Active < 0 return, so the emblem preview is removed even after
                // deactivation.
                if (Active != ZnakId)
                    ZnakHide();
                if (Active < 0 || player == null)
                    return;

                // Clears the charge, hint and hold but keeps Active, so the same bindrune resumes
                // when the Book is taken up again.
                if (!MagiaBookAccess.IsBookEquipped(player) || player.IsDead())
                {
                    ZnakHide();
                    FlowAbort("Księga odłożona albo śmierć", null);
                    MagiaHintHud.Clear("Bind.stan");
                    s_hold = MagiaBindSureRules.Fresh();
                    return;
                }

                // Rozstąpione Wody handles its own input and cost in WodaTick and skips all of the
                // shared path below.
                if (Active == WodaId)
                {
                    WodaTick(player);
                    return;
                }

                bool fog = Active == FogId;
                bool sun = Active == SunId;
                bool pozoga = Active == PozogaId;
                bool niebo = Active == NieboId;
                bool znak = Active == ZnakId;
                bool palisada = Active == PalisadaId;

                // Znak and Palisada take their cost from the *CostNow properties; the rest read
                // their config entries. Roots is the final fallback.
                float cost = znak ? ZnakCostNow
                    : palisada ? PalisadaCostNow
                    : niebo ? NieboCost.Value
                    : pozoga ? PozogaCost.Value
                    : sun ? SunCost.Value
                    : fog ? FogCost.Value
                    : Cost.Value;
                float readyAt = znak ? s_znakReadyAt
                    : palisada ? s_palReadyAt
                    : niebo ? s_niebReadyAt
                    : pozoga ? s_pozogaReadyAt
                    : sun ? s_sunReadyAt
                    : fog ? s_fogReadyAt
                    : s_readyAt;
                // A positive wait means a cooldown is running: readyAt 130.0 at Time.time 127.2
                // gives 2.8, shown as "Odnowienie 3 s" through CeilToInt.
                float wait = readyAt - Time.time;

                string color = znak ? "<color=#FFD27A>"
                    : palisada ? "<color=#C4A574>"
                    : niebo ? "<color=#9FD1FF>"
                    : pozoga ? "<color=#FF9A4A>"
                    : sun ? "<color=#FFDC73>"
                    : fog ? "<color=#DCE0EA>"
                    : "<color=#A8E070>";
                string action = znak ? "  •  lewy przycisk myszy: wypal świecący znak  •  Ctrl + kółko: wielkość " + MagiaEmblemRules.Clamp(ZnakScale).ToString("0.##") + " m  •  Shift + kółko: obrót  •  "
                    : palisada ? "  •  lewy przycisk myszy: palisada wokół ciebie  •  "
                    : niebo ? "  •  lewy przycisk myszy: uspokój pogodę wokół ciebie  •  "
                    : pozoga ? "  •  lewy przycisk myszy: krąg ognia wokół ciebie  •  "
                    : sun ? "  •  lewy przycisk myszy: +12 h czasu świata  •  "
                    : fog ? "  •  lewy przycisk myszy: mgła wokół ciebie  •  "
                    : "  •  lewy przycisk myszy: korzenie z dłoni  •  ";
                // Once ready, the hint shows the cost rounded to a whole number, with the unit Y
                // in flow mode or eitru otherwise.
                string state = wait > 0f
                    ? "Odnowienie " + Mathf.CeilToInt(wait) + " s"
                    : Mathf.RoundToInt(cost) + (MagiaBindFlow.On ? " Y" : " eitru");
                // The key "Bind.stan" is the one the Clear calls remove. HoldText wraps the line
                // in the hold-mode text, the same way GrimuarText does.
                MagiaHintHud.Set("Bind.stan", MagiaBindSureRules.HoldText(color + Name(Active) + action + state + "</color>"), 40f);

                // Input counts only when no rune drawing, glyph placing, grimoire, console, text
                // field, inventory, menu, focused chat or hotkey typing is active.
                bool canAct = !MagiaRuneDraw.Drawing
                    && !MagiaGlyphPlace.BlocksInput
                    && !GrimuarUI.IsOpen
                    && !Console.IsVisible()
                    && !TextInput.IsVisible()
                    && !InventoryGui.IsVisible()
                    && !Menu.IsVisible()
                    && (Chat.instance == null || !Chat.instance.HasFocus())
                    && !MagiaHotkeyGate.Typing;

                // The emblem preview updates every frame before the flow and hold logic, so it
                // shows even when no cast happens.
                if (znak)
                    ZnakPreview(player, canAct);

                // Flow mode hands input, cost and cooldown to FlowTick, so none of the checks
                // below apply there.
                if (MagiaBindFlow.On)
                {
                    FlowTick(player, canAct, fog, sun, pozoga, niebo, wait);
                    return;
                }

                // In hold mode, Step updates s_hold from the held button and returns true only
                // when the cast should fire. Otherwise only the frame the left button goes down
                // counts.
                if (MagiaBindSureRules.On)
                {
                    if (!MagiaBindSureRules.Step(ref s_hold, canAct, Input.GetMouseButton(0), Time.time, s_armedAt))
                        return;
                }
                else if (!canAct || !Input.GetMouseButtonDown(0))
                {
                    return;
                }

                // Every refusal below comes before payment, so a refused cast costs nothing and
                // starts no cooldown.
                if (wait > 0f)
                {
                    Msg(Name(Active) + ": Odnowienie jeszcze " + Mathf.CeilToInt(wait) + " s");
                    return;
                }
                // Only fog, pozoga and niebo are refused in build mode; the other bindrunes are
                // not checked here.
                if ((fog || pozoga || niebo) && player.InPlaceMode())
                {
                    Msg(Name(Active) + ": nie w trybie budowania");
                    return;
                }
                if (palisada)
                {
                    string refusal = PalisadaRefusal(player);
                    if (refusal != null)
                    {
                        Msg(refusal);
                        return;
                    }
                }
                if (znak)
                {
                    string refusal = ZnakRefusal(player);
                    if (refusal != null)
                    {
                        Msg(refusal);
                        return;
                    }
                }
                if (sun && !SunAllowed.Value)
                {
                    Msg("Brama Nieba jest wyłączona na tym serwerze");
                    return;
                }
                if (sun && EnvMan.instance != null && (EnvMan.instance.IsTimeSkipping() || s_localSkip))
                {
                    Msg("Brama Nieba: czas już płynie");
                    return;
                }
                if (niebo && !NieboAllowed.Value)
                {
                    Msg("Spokojne Niebo jest wyłączone na tym serwerze");
                    return;
                }
                // Refused when CastRefused says so for an interior or for the weather currently
                // forced, as reported by MagiaWeatherLog.
                if (niebo && MagiaCalmSky.CastRefused(player.InInterior(), MagiaWeatherLog.ForcedNow()))
                {
                    Msg("Spokojne Niebo: pogodę tu zmienia jaskinia albo inny mod");
                    return;
                }
                // Both the raw eitr and the charge allowance for this bindrune must pass. The
                // message names only eitr.
                if (!MagiaEnergy.HaveRaw(player, cost) || !MagiaBindCharge.Allowed(player, Active))
                {
                    Msg("Za mało eitru na " + Name(Active) + " (potrzeba " + Mathf.RoundToInt(cost) + ")");
                    return;
                }

                // Pays, then consumes the charge. The cooldown is stamped before the Cast call, so
                // if the cast throws, the payment and cooldown still stand.
                MagiaEnergy.Pay(player, cost, EnergyUse.Bindrune);
                MagiaBindCharge.Consume(player, Active);

                if (palisada)
                {
                    s_palReadyAt = Time.time + PalisadaCooldownNow;
                    CastPalisada(player, cost);
                    return;
                }
                if (znak)
                {
                    s_znakReadyAt = Time.time + ZnakCooldownNow;
                    CastZnak(player, cost);
                    return;
                }
                if (sun)
                {
                    s_sunReadyAt = Time.time + SunCooldown.Value;
                    CastSun(player);
                    return;
                }
                if (fog)
                {
                    s_fogReadyAt = Time.time + FogCooldown.Value;
                    CastFog(player);
                    return;
                }
                if (niebo)
                {
                    s_niebReadyAt = Time.time + NieboCooldown.Value;
                    CastNiebo(player);
                    return;
                }
                if (pozoga)
                {
                    s_pozogaReadyAt = Time.time + PozogaCooldown.Value;
                    CastPozoga(player);
                    return;
                }
                // Roots is the fallback branch, reached by any active id without its own flag, and
                // its cast is Fire.
                s_readyAt = Time.time + Cooldown.Value;
                Fire(player);
            }
            catch (Exception ex)
            {
                MagiaLog.Once(MagiaRunicznaPlugin.Log, "bind.tick", "Korzenie Starca: " + ex.Message, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Shows a center-screen message. A missing MessageHud is skipped and any exception is only
        /// logged.
        /// </summary>
        private static void Msg(string s)
        {
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, s, 0, null, false, true);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaBindrune.LateUpdate#1", ex);
            }
        }

        /// <summary>
        /// Builds one 512×512 texture per bind id and caches it. A cached entry that Unity reports
        /// as destroyed (== null) is rebuilt. Each stroke becomes a chain of round-capped thick
        /// segments, painted into an ink mask that is then blended from the background to the
        /// foreground color.
        /// </summary>
        public static Texture2D GlyphTexture(int id)
        {
            Texture2D cached;
            if (s_glyphTex.TryGetValue(id, out cached) && cached != null)
                return cached;

            float[][] strokes = Strokes(id);
            if (strokes == null)
                return null;

            const int size = 512;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "MR_Bindruna_" + id };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;

            float[] ink = new float[size * size];
            // Glyph box: 0.8·scale wide by scale tall, centered. originX = (512 − 262.144)/2 =
            // 124.928 and originY = (512 − 327.68)/2 = 92.16, so a coordinate of 0 maps to the
            // origin and 1 to origin + scale.
            float scale = 327.68f;
            float glyphWidth = 0.8f * scale;
            float originX = (size - glyphWidth) / 2f;
            float originY = (size - scale) / 2f;
            // Half-width of a stroke in pixels. Pixels farther than this (plus the half-pixel
            // edge) from a segment get no ink.
            float radius = 19.2f;

            foreach (float[] line in strokes)
            {
                // Each stroke is a flat x,y list, and consecutive points form segments. A
                // one-point stroke draws nothing, and a trailing odd value is ignored.
                for (int p = 0; p + 3 < line.Length; p += 2)
                {
                    Vector2 from = new Vector2(originX + line[p] * scale, originY + line[p + 1] * scale);
                    Vector2 to = new Vector2(originX + line[p + 2] * scale, originY + line[p + 3] * scale);
                    // Only pixels inside the segment's bounding box, widened by radius + 2 and
                    // clamped to the texture, are visited.
                    int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(from.x, to.x) - radius - 2f));
                    int maxX = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(from.x, to.x) + radius + 2f));
                    int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(from.y, to.y) - radius - 2f));
                    int maxY = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(from.y, to.y) + radius + 2f));
                    Vector2 segment = to - from;
                    // The 0.0001 floor avoids dividing by zero when a segment has zero length.
                    // Such a segment then draws a round dot of the stroke radius.
                    float lengthSq = Mathf.Max(0.0001f, segment.sqrMagnitude);
                    for (int row = minY; row <= maxY; row++)
                    {
                        for (int col = minX; col <= maxX; col++)
                        {
                            Vector2 pixel = new Vector2(col + 0.5f, row + 0.5f);
                            // t is the pixel's projection onto the segment, clamped to [0, 1], so
                            // points beyond the ends measure to the end point and give round caps.
                            float t = Mathf.Clamp01(Vector2.Dot(pixel - from, segment) / lengthSq);
                            // Gives a one-pixel soft edge: distance 18.7 gives alpha 1, distance
                            // 19.2 gives 0.5 and distance 19.7 gives 0.
                            float alpha = Mathf.Clamp01(radius - Vector2.Distance(pixel, from + segment * t) + 0.5f);
                            int index = row * size + col;
                            // Taking the maximum keeps overlapping segments and joints from
                            // growing darker than a single stroke.
                            if (alpha > ink[index])
                                ink[index] = alpha;
                        }
                    }
                }
            }

            Color background = new Color(0.10980392f, 0.10980392f, 0.1254902f, 1f);
            Color foreground = new Color(0.9254902f, 0.8862745f, 0.78431374f, 1f);
            Color32[] pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.Lerp(background, foreground, ink[i]);

            tex.SetPixels32(pixels);
            // Regenerates mipmaps for the trilinear filtering and leaves the texture readable.
            tex.Apply(true, false);
            s_glyphTex[id] = tex;
            return tex;
        }

        /// <summary>
        /// Gives one bindrune per rune card, or -1. Dagaz maps only to SunId and Kenaz only to
        /// FogId here; BindsForCard adds their second bind.
        /// </summary>
        public static int BindForCard(MagiaRuneId id)
        {
            switch (id)
            {
                case MagiaRuneId.Dagaz:
                case MagiaRuneId.Light:
                    return SunId;
                case MagiaRuneId.Eihwaz:
                case MagiaRuneId.Jeran:
                    return RootsId;
                case MagiaRuneId.Laguz:
                case MagiaRuneId.Kenaz:
                    return FogId;
                case MagiaRuneId.Thurisaz:
                    return PozogaId;
                case MagiaRuneId.Uruz:
                case MagiaRuneId.Tiwaz:
                    return ZnakId;
                case MagiaRuneId.Wunjo:
                    return NieboId;
                case MagiaRuneId.Algiz:
                case MagiaRuneId.Ingwaz:
                    return PalisadaId;
                case MagiaRuneId.Raidho:
                    return WodaId;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Dagaz and Kenaz each belong to two bindrunes and get both ids. Every other rune gets the
        /// single BindForCard result, or an empty array when it has none.
        /// </summary>
        public static int[] BindsForCard(MagiaRuneId id)
        {
            switch (id)
            {
                case MagiaRuneId.Dagaz:
                    return new int[] { SunId, NieboId };
                case MagiaRuneId.Kenaz:
                    return new int[] { FogId, PozogaId };
            }
            int bind = BindForCard(id);
            return bind < 0 ? new int[0] : new int[] { bind };
        }

        /// <summary>
        /// True only when the energy labels are in Y mode and bind flow is on; BookFree reports
        /// free Y per second only in that case, and 0 otherwise.
        /// </summary>
        internal static bool BookFlow
        {
            get { return MagiaEnergyLabels.BookY && MagiaBindFlow.On; }
        }

        internal static float BookFree
        {
            get { return BookFlow ? MagiaEnergyLabels.FreeYps : 0f; }
        }

        /// <summary>
        /// Wraps the Book text in the same HoldText decoration that the HUD hint uses.
        /// </summary>
        public static string GrimuarText(MagiaRuneId id)
        {
            return MagiaBindSureRules.HoldText(GrimuarTextBase(id));
        }
    }
}

/*
 * Implements several rune enchantment effects. A weapon hit can lift and hold an enemy in the air,
 * standing in an active healing zone raises the local player's food health, and stone pieces can
 * use a sign zone's station. Shelter spheres keep enemies out and add a flow load, and an amulet
 * teleports the player to an anchor. Bind must run first, or every property falls back to its
 * built-in default. Register creates the status effect and hands Hang to the weapon-effect table.
 * Apply installs the two physics and food postfixes and creates the one object whose FixedUpdate
 * pushes creatures out of spheres.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.598 – zmiany z arkusza słów-run:
    // Raidho amulet (Przeskok) i broń (Zawieszenie) · Berkano krąg/słup (+HP) ·
    // Ingwaz znak (kamień bez kamieniarza) · Othala krąg/słup (sfera) · Algiz (tarcza).
    internal static class MagiaEnchant598
    {
        // ===== Konfiguracja (synchronizowana z serwera) =====
        internal static ConfigEntry<float> JumpMinCfg;
        /// <summary>
        /// Every entry stays null until Bind runs, and the properties below treat null as "use the
        /// default".
        /// </summary>
        internal static ConfigEntry<float> HangChanceCfg;
        internal static ConfigEntry<float> HangSecCfg;
        internal static ConfigEntry<float> HangCdCfg;
        internal static ConfigEntry<float> HangHeightCfg;
        internal static ConfigEntry<float> SphereRateCfg;
        internal static ConfigEntry<float> BerkanoHpCfg;
        internal static ConfigEntry<bool> JumpOthersCfg;
        internal static ConfigEntry<bool> SphereOnCfg;
        internal static ConfigEntry<bool> SphereBossCfg;
        internal static ConfigEntry<bool> SignStoneCfg;

        // Statystyki strojenia.
        internal static int Jumps;
        /// <summary>
        /// Like Jumps, these tuning counters only grow as their effects fire. Nothing here resets
        /// them.
        /// </summary>
        internal static int Hangs;
        internal static int Hovered;
        internal static int Pushes;
        internal static int BerkanoOn;
        internal static int SignStones;
        /// <summary>
        /// Not a counter: Frame overwrites it with the current number of own, non-pillar spheres.
        /// </summary>
        internal static int OwnSpheres;

        /// <summary>
        /// Turns a percent setting into a fraction after clamping to 0..100, e.g. 15 gives 0.15 and
        /// 150 gives 1. The default is already a fraction.
        /// </summary>
        private static float Pct(ConfigEntry<float> c, float def)
        {
            return c == null ? def : Mathf.Clamp(c.Value, 0f, 100f) / 100f;
        }

        /// <summary>
        /// Clamps a setting into [min, max]; e.g. HangSec set to 30 reads as 10.
        /// </summary>
        private static float Val(ConfigEntry<float> c, float def, float min, float max)
        {
            return c == null ? def : Mathf.Clamp(c.Value, min, max);
        }

        private static bool B(ConfigEntry<bool> c, bool def)
        {
            return c == null ? def : c.Value;
        }

        /// <summary>
        /// Each property re-reads its entry on every access, so a changed server value takes effect
        /// on the next use.
        /// </summary>
        internal static float JumpMin { get { return Val(JumpMinCfg, 50f, 1f, 200f); } }
        internal static bool JumpOthers { get { return B(JumpOthersCfg, false); } }
        /// <summary>
        /// The default 0.15 is the fraction matching the stored default of 15 percent.
        /// </summary>
        internal static float HangChance { get { return Pct(HangChanceCfg, 0.15f); } }
        internal static float HangSec { get { return Val(HangSecCfg, 2f, 0.5f, 10f); } }
        internal static float HangCd { get { return Val(HangCdCfg, 8f, 0f, 60f); } }
        internal static float HangHeight { get { return Val(HangHeightCfg, 1.5f, 0.5f, 4f); } }
        internal static bool SphereOn { get { return B(SphereOnCfg, true); } }
        internal static float SphereRate { get { return Val(SphereRateCfg, 0.5f, 0f, 20f); } }
        internal static bool SphereBosses { get { return B(SphereBossCfg, false); } }
        internal static float BerkanoHp { get { return Val(BerkanoHpCfg, 30f, 0f, 200f); } }
        internal static bool SignStoneOn { get { return B(SignStoneCfg, true); } }

        /// <summary>
        /// All entries are marked admin-only through ConfigurationManagerAttributes. Float entries
        /// also get an accepted range equal to the clamps used by the properties.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Func<string, float, float, ConfigDescription> adm = (t, lo, hi) => new ConfigDescription(
                t,
                new AcceptableValueRange<float>(lo, hi),
                new ConfigurationManagerAttributes { IsAdminOnly = true });
            // Boolean entries carry no value range, only the admin-only flag.
            Func<string, ConfigDescription> admb = (t) => new ConfigDescription(
                t,
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
            JumpMinCfg = cfg.Bind(
                "12 - Zaklinanie (synchronizowane z serwera)",
                "RaidhoAmuletPrzeskokLadunekV1",
                50f,
                adm("0.40.598 (arkusz): amulet Raidho – Przeskok (panel U → lista kotwic). Ile ładunku amuletu trzeba, żeby przeskoczyć; przeskok zabiera cały ładunek (potem ładujesz od nowa). Domyślnie 50. Zastępuje Podróżnika, Drogę bez końca i Szybkie mignięcie.", 1f, 200f));
            JumpOthersCfg = cfg.Bind(
                "12 - Zaklinanie (synchronizowane z serwera)",
                "RaidhoAmuletPrzeskokCudzeKotwiceV1",
                false,
                admb("0.40.598: amulet Raidho – Przeskok także do kotwic innych graczy. Domyślnie wyłączone (tylko własne kotwice)."));
            HangChanceCfg = cfg.Bind(
                "12 - Zaklinanie (synchronizowane z serwera)",
                "RaidhoBronZawieszenieSzansaProcentV1",
                15.000001f,
                adm("0.40.598 (arkusz): broń Raidho – Zawieszenie. Szansa (procent) po trafieniu, że wróg zawiśnie w powietrzu (nie bossy ani latające). Domyślnie 15. Zastępuje Zryw, Oddech zwycięzcy i Bieg z orężem.", 0f, 100f));
            HangSecCfg = cfg.Bind(
                "12 - Zaklinanie (synchronizowane z serwera)",
                "RaidhoBronZawieszenieSekundyV1",
                2f,
                adm("0.40.598: broń Raidho – ile sekund wróg wisi w powietrzu bez ruchu. Domyślnie 2.", 0.5f, 10f));
            HangCdCfg = cfg.Bind(
                "12 - Zaklinanie (synchronizowane z serwera)",
                "RaidhoBronZawieszenieOdnowienieV1",
                8f,
                adm("0.40.598: broń Raidho – ten sam wróg najwyżej raz na tyle sekund. Domyślnie 8.", 0f, 60f));
            HangHeightCfg = cfg.Bind(
                "12 - Zaklinanie (synchronizowane z serwera)",
                "RaidhoBronZawieszenieWysokoscV1",
                1.5f,
                adm("0.40.598: broń Raidho – na jaką wysokość (m) unosi się zawieszony wróg. Domyślnie 1,5.", 0.5f, 4f));
            SphereOnCfg = cfg.Bind(
                "13 - Kręgi i słupy (synchronizowane z serwera)",
                "OthalaSferaWlaczonaV1",
                true,
                admb("0.40.598 (arkusz): krąg i słup Othala – sfera: wróg ani dzikie zwierzę nie wejdą do bańki (Ty, inni gracze, oswojone i przywołańce przechodzą); bez obrażeń (granica Thurisaz rani – Othala tylko oddziela). Domyślnie włączone."));
            SphereRateCfg = cfg.Bind(
                "13 - Kręgi i słupy (synchronizowane z serwera)",
                "OthalaSferaYnaSekundeV1",
                0.5f,
                adm("0.40.598: krąg Othala – dodatkowe obciążenie przepływu (Y/s) za każdą Twoją bańkę ze sferą (poza słupem – słup płaci pulą), obok zwykłego utrzymania kręgu. Domyślnie 0,5.", 0f, 20f));
            SphereBossCfg = cfg.Bind(
                "13 - Kręgi i słupy (synchronizowane z serwera)",
                "OthalaSferaZatrzymujeBossyV1",
                false,
                admb("0.40.598: krąg Othala – czy sfera zatrzymuje także bossy. Domyślnie wyłączone (bossy przechodzą)."));
            BerkanoHpCfg = cfg.Bind(
                "13 - Kręgi i słupy (synchronizowane z serwera)",
                "BerkanoKragZdrowieV1",
                30f,
                adm("0.40.598 (arkusz): krąg i słup Berkano – o ile większe maks. zdrowie ma gracz w kręgu (dodaje się do zbroi Uruz +25). Domyślnie 30.", 0f, 200f));
            SignStoneCfg = cfg.Bind(
                "13 - Kręgi i słupy (synchronizowane z serwera)",
                "IngwazZnakKamienBezKamieniarzaV1",
                true,
                admb("0.40.598 (arkusz): znak Ingwaz – element ze zwykłego kamienia, który wymaga kamieniarza, stawiasz w znaku bez kamieniarza (kamień darmowy z puli znaku, jak drewno). Domyślnie włączone."));
        }

        // ===== Zawieszenie: efekt statusu + velocity ustawiana w FixedUpdate wroga =====

        internal static readonly int HangHash = StringExtensionMethods.GetStableHashCode("MR_ZawieszenieRaidho");

        // Zawieszone postacie i ich efekty (czytane w FixedPost).
        internal static readonly Dictionary<Character, MrRaidhoHang> Hanging = new Dictionary<Character, MrRaidhoHang>();
        /// <summary>
        /// Keyed by Unity instance ID. The value is the time before which the same target cannot be
        /// suspended again.
        /// </summary>
        private static readonly Dictionary<int, float> s_hangReady = new Dictionary<int, float>();
        /// <summary>
        /// Reused buffer that CollectForRecall fills on each OpenJump call.
        /// </summary>
        private static readonly List<RuneOfRaidho.RaidhoAnchorDest> s_all = new List<RuneOfRaidho.RaidhoAnchorDest>(16);

        internal static void Register()
        {
            try
            {
                MrRaidhoHang se = ScriptableObject.CreateInstance<MrRaidhoHang>();
                se.name = "MR_ZawieszenieRaidho";
                se.m_name = "Zawieszenie";
                se.m_tooltip = "Wisi w powietrzu i nie może się ruszyć.";
                // The duration is taken from HangSec as it stands when Register runs.
                se.m_ttl = HangSec;
                // With a speed modifier of -1 the target's own movement is cancelled while the
                // upward velocity is applied separately.
                se.m_speedModifier = -1f;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnchant598.Register", e);
            }
            // Hang is stored as the Raidho weapon callback even if creating the status effect
            // failed above.
            MagiaEnchantEffects.RegisterWeapon(
                MagiaRuneId.Raidho,
                new MagiaEnchantEffects.WeaponFx(Hang));
        }

        // Harmony: postfix Character.CustomFixedUpdate – utrzymuje zawieszonego wroga w powietrzu (velocity co fizyczny krok).
        internal static void Apply(Harmony h)
        {
            try
            {
                // Without this method the effect still cancels movement but nothing lifts the
                // target.
                System.Reflection.MethodInfo fu = AccessTools.Method(typeof(Character), "CustomFixedUpdate");
                if (fu != null)
                    h.Patch(fu, null, new HarmonyMethod(typeof(MagiaEnchant598), "FixedPost"));
                else
                    MagiaLog.Once("raidho-zawieszenie",
                        "0.40.598: brak Character.CustomFixedUpdate – zawieszenie Raidho tylko unieruchamia",
                        LogLevel.Warning);

                // Berkano – postfix GetTotalFoodValue.
                System.Reflection.MethodInfo food = AccessTools.Method(typeof(Player), "GetTotalFoodValue");
                // The food patch is optional; if the method is absent the Berkano bonus is simply
                // not applied.
                if (food != null)
                    h.Patch(food, null, new HarmonyMethod(typeof(MagiaEnchant598), "FoodPost"));

                // Jeden trwały komponent sfery Othala.
                GameObject go = new GameObject("MagiaSferaOthala");
                UnityEngine.Object.DontDestroyOnLoad(go);
                // One persistent object keeps MagiaOthalaSphere running across scene loads.
                go.AddComponent<MagiaOthalaSphere>();
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaEnchant598.Apply", e);
            }
        }

        // Komunikat na środku ekranu.
        private static void Msg(Player p, string t)
        {
            try { if (p != null) p.Message(MessageHud.MessageType.Center, t); }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.Msg", e); }
        }

        // Szansa na zawieszenie: nie bossy, nie latające.
        private static bool Hang(Player a, Character t, HitData h)
        {
            // Returns true only when the suspension was applied. The steps are: target filter,
            // per-target cooldown, chance roll, cooldown record, then delivery.
            if (a == null || t == null) return false;
            bool flying = false;
            // If IsFlying throws, the target is treated as not flying.
            try { flying = t.IsFlying(); } catch (Exception e) { MagiaLog.Site("MagiaEnchant598.Flying", e); }
            if (!MagiaRules598.HangTarget(t.IsDead(), t.IsBoss(), t is Player, t.IsTamed(), flying)) return false;
            int key = t.GetInstanceID();
            float now = Time.time;
            float until;
            // HangReady compares the stored time with now. A target still on cooldown is skipped
            // before any roll is made.
            if (s_hangReady.TryGetValue(key, out until) && !MagiaRules598.HangReady(until, now)) return false;
            if (!MagiaEnchantEffects.Roll(HangChance)) return false;
            // When the table passes 256 entries it is emptied wholesale, which also forgets
            // cooldowns still running.
            if (s_hangReady.Count > 256) s_hangReady.Clear();
            // The cooldown starts only after a successful roll; e.g. success at time 100 with
            // HangCd 8 stores 108.
            s_hangReady[key] = now + HangCd;
            // The new HitData carries no damage, only the status effect hash, so the hit is
            // delivered through the target's normal Damage path.
            HitData hang = new HitData();
            hang.m_point = t.GetCenterPoint();
            hang.m_dir = Vector3.up;
            hang.m_statusEffectHash = HangHash;
            hang.SetAttacker(a);
            t.Damage(hang);
            Hangs++;
            return true;
        }

        // Postfix: co fizyczny krok ustawia velocity Y zawieszonego wroga,
        // bo sam StatusEffect fizyki nie zmieni.
        private static void FixedPost(Character __instance)
        {
            // The postfix runs for every character on every physics step, so the empty-map check
            // keeps the common case cheap.
            if (Hanging.Count == 0 || __instance == null) return;
            try
            {
                MrRaidhoHang f;
                // Characters that are not in Hanging, or whose effect has no rigidbody, are left
                // untouched.
                if (!Hanging.TryGetValue(__instance, out f) || f == null || f.m_rb == null) return;
                // Fizyka tylko na właścicielu wroga.
                ZNetView zn = __instance.GetComponent<ZNetView>();
                // Only the owning client moves the body, so several clients do not write
                // conflicting velocities.
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                // Gravity is switched off on every step for as long as the target stays in
                // Hanging.
                f.m_rb.useGravity = false;
                Vector3 p = __instance.transform.position;
                // Horizontal velocity is zeroed. HangVel gives vertical speed from the current
                // height toward m_y0 + HangHeight, e.g. start at 10 with height 1.5 aims at 11.5.
                f.m_rb.velocity = new Vector3(0f, MagiaRules598.HangVel(p.y, f.m_y0 + HangHeight), 0f);
                // Counts physics steps spent hovering, not the number of targets.
                Hovered++;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.FixedPost", e); }
        }

        // ===== Berkano krąg/słup: gracz w kręgu ma +HP =====

        // Czy gracz stoi w którymś aktywnym kręgu Berkano.
        internal static bool InBerkano(Player p)
        {
            // True if any zone in the global list is active, not being dispelled, and contains the
            // player's position.
            if (p == null) return false;
            Vector3 pos = p.transform.position;
            foreach (RuneOfHealing.HealZone z in RuneOfHealing.HealZone.s_all)
                if (z != null && z.IsActive && !z.IsDispelling && z.ContainsPoint(pos)) return true;
            return false;
        }

        // Postfix: +HP do wartości jedzenia lokalnego gracza.
        private static void FoodPost(Player __instance, ref float hp)
        {
            try
            {
                // Only the local player's value is raised, so other players' stats are not changed
                // by this client.
                if (__instance == null || __instance != Player.m_localPlayer) return;
                // BerkanoHp yields the bonus from whether the player is in a zone and from the
                // configured amount.
                float add = MagiaRules598.BerkanoHp(InBerkano(__instance), BerkanoHp);
                if (add > 0f)
                {
                    // The bonus is added to the food health result that the patched method passes
                    // back through hp.
                    hp += add;
                    BerkanoOn++;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.FoodPost", e); }
        }

        // ===== Ingwaz znak: czy żądanie kamieniarza zastąpić stacją znaku =====

        internal static CraftingStation SignStone(string wanted, Vector3 point)
        {
            // Returns the station that should satisfy the request for "wanted", or null to keep
            // the game's normal lookup.
            try
            {
                Player p = Player.m_localPlayer;
                Piece ghost = p != null ? p.GetSelectedPiece() : null;
                // An empty name stands for a piece with no crafting station or no piece selected.
                string cur = ghost != null && ghost.m_craftingStation != null ? ghost.m_craftingStation.m_name : "";
                if (!MagiaRules598.SignStone(
                        SignStoneOn,
                        wanted,
                        ghost != null && RuneOfIngwaz.IngwazBuild.OnlyPlainWood(ghost),
                        cur))
                    return null;
                // The station comes from the sign zone covering the build point. It is null when
                // no zone covers it, and the counter only counts real substitutions.
                CraftingStation z = RuneOfIngwaz.IngwazZone.StationCovering("$piece_workbench", point);
                if (z != null) SignStones++;
                return z;
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.SignStone", e); }
            // Errors also fall back to null, which keeps the normal station requirement.
            return null;
        }

        // ===== Othala krąg/słup: koszt sfery =====

        // Liczy własne bańki ze sferą poza słupem i zgłasza ich obciążenie przepływu.
        internal static void Frame(float now)
        {
            // Recounts from scratch on each call. Only zones owned by the local player count, and
            // zones anchored to a pillar are skipped because the pillar pays.
            try
            {
                Player p = Player.m_localPlayer;
                int own = 0;
                // With spheres or circle upkeep off, own stays 0, but Load is still called below.
                if (p != null && SphereOn && MagiaCircleUpkeep.On)
                {
                    long ownerPid = p.GetPlayerID();
                    foreach (RuneOfShelter.ShelterZone z in RuneOfShelter.ShelterZone.s_all)
                        if (z != null && z.IsActive && !z.IsDispelling && z.OwnerPid == ownerPid)
                        {
                            ZNetView zv = z.GetComponent<ZNetView>();
                            // A zone whose ZNetView is missing or invalid counts as a charged
                            // sphere, since pillar anchoring cannot be confirmed.
                            if (zv == null || !zv.IsValid() || !CircleLifetime.IsPillarAnchored(zv.GetZDO()))
                                own++;
                        }
                }
                OwnSpheres = own;
                // Krąg płaci Y za sferę, słup nic.
                MagiaEnergyOthala.Load(MagiaRules598.SphereRate(own, SphereRate));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.Frame", e); }
        }

        // ===== Raidho amulet: Przeskok do kotwicy =====

        internal static bool JumpItem(ItemDrop.ItemData it)
        {
            // Accepts only amulets carrying rune code 9.
            if (it == null || !MagiaAmulet.IsAmulet(it) || MagiaChargeable.RuneOf(it) != 9) return false;
            MagiaEnchantFxRules.Def def = MagiaEnchantLevels.DefOf(it);
            // An amulet with no enchantment definition is also accepted as a jump item.
            return def == null || def.Id == "raidho.bizuteria.przeskok";
        }

        internal static bool JumpReady(ItemDrop.ItemData it)
        {
            // Requires the enchantment to be enabled and the current charge to pass JumpMin
            // according to MagiaRules598.JumpReady.
            return it != null && MagiaEnchantLevels.Enabled(it) && MagiaRules598.JumpReady(MagiaChargeable.Of(it), JumpMin);
        }

        // Panel z listą kotwic (najbliższe pierwsze).
        internal static void OpenJump(ItemDrop.ItemData it)
        {
            Player p = Player.m_localPlayer;
            if (p == null || it == null) return;
            try
            {
                long pid = p.GetPlayerID();
                Vector3 pos = p.transform.position;
                // Fills the shared buffer with the local player's anchors, and others' too when
                // JumpOthers is set.
                RuneOfRaidho.RaidhoAnchorDest.CollectForRecall(pid, JumpOthers, s_all);
                List<RuneOfRaidho.RaidhoAnchorDest> dests = new List<RuneOfRaidho.RaidhoAnchorDest>(s_all.Count);
                // JumpDest filters on distance against NearMeters and on ownership, dropping
                // anchors too close to the player.
                foreach (RuneOfRaidho.RaidhoAnchorDest d in s_all)
                    if (MagiaRules598.JumpDest(Vector3.Distance(pos, d.Ground), NearMeters(), d.OwnerPid == pid, JumpOthers))
                        dests.Add(d);
                // Sorts nearest first by squared distance, which gives the same order without
                // square roots.
                dests.Sort((x, y) => (x.Ground - pos).sqrMagnitude.CompareTo((y.Ground - pos).sqrMagnitude));
                // Blocking is checked after filtering, so a lack of far-enough anchors is reported
                // as such.
                string block = Block(p, it, dests.Count);
                if (block != null)
                {
                    Msg(p, block);
                    return;
                }
                List<MagiaPortalPanel.Entry> rows = new List<MagiaPortalPanel.Entry>(dests.Count);
                foreach (RuneOfRaidho.RaidhoAnchorDest d in dests)
                {
                    // The subtitle shows the rounded distance, plus the owner's name for anchors
                    // that are not the player's own.
                    string sub = Vector3.Distance(pos, d.Ground).ToString("0") + " m";
                    if (d.OwnerPid != pid) sub += " · " + (d.OwnerName ?? "?");
                    rows.Add(new MagiaPortalPanel.Entry { Name = string.IsNullOrEmpty(d.Name) ? "Kotwica" : d.Name, Sub = sub });
                }
                // The pick callback indexes the captured dests list with a bounds check. The
                // condition lambda reports whether the local player exists and is alive.
                MagiaPortalPanel.ShowList(
                    "Przeskok Raidho",
                    rows,
                    i => { if (i >= 0 && i < dests.Count) Jump(it, dests[i]); },
                    null,
                    null,
                    () => Player.m_localPlayer != null && !Player.m_localPlayer.IsDead(),
                    null,
                    "Dokąd przeskoczyć · przeskok zabiera cały ładunek amuletu",
                    "Przeskocz");
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.OpenJump", e); }
        }

        /// <summary>
        /// The shared Raidho exclusion distance clamped to 10..100 m, or 30 when the setting is
        /// absent or reading it fails.
        /// </summary>
        private static float NearMeters()
        {
            try
            {
                if (RuneOfRaidho.RuneOfRaidhoPlugin.NearDestExcludeMeters != null)
                    return Mathf.Clamp(RuneOfRaidho.RuneOfRaidhoPlugin.NearDestExcludeMeters.Value, 10f, 100f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.NearMeters", e); }
            return 30f;
        }

        // Powód blokady przeskoku albo null.
        private static string Block(Player p, ItemDrop.ItemData it, int dests)
        {
            // Each probe runs in its own try. A failing probe keeps its initial value: not in
            // combat, teleportable, portals allowed.
            bool combat = false;
            bool teleportable = true;
            bool noPortals = false;
            try
            {
                float range = RuneOfRaidho.RuneOfRaidhoPlugin.CombatBlockRange != null ? RuneOfRaidho.RuneOfRaidhoPlugin.CombatBlockRange.Value : 20f;
                // The combat radius is never below 5 m and is 20 m when the setting is absent.
                combat = MagiaCasterKit.InCombat(p, Mathf.Max(5f, range));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.Combat", e); }
            try { teleportable = p.IsTeleportable(false); }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.Teleportable", e); }
            try
            {
                // The no-portals world key only matters when the Raidho setting to respect it is
                // on.
                noPortals = RuneOfRaidho.RuneOfRaidhoPlugin.RespectNoPortals != null
                    && RuneOfRaidho.RuneOfRaidhoPlugin.RespectNoPortals.Value
                    && ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals);
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.NoPortals", e); }
            // JumpBlock returns a short code naming the first blocking reason, or null when the
            // jump may proceed.
            string why = MagiaRules598.JumpBlock(JumpReady(it), combat, teleportable, noPortals, p.IsDead(), dests);
            if (why == null) return null;
            // Each code maps to a player-facing message, and any other code gets the generic one.
            switch (why)
            {
                case "charge": return "Przeskok: za mało ładunku amuletu – doładuj go w panelu U";
                case "combat": return "Przeskok: nie w walce";
                case "ore": return "Przeskok: niesiesz coś, czego nie przeniesie portal (ruda, metal)";
                case "noportals": return "Portale zablokowane na tym świecie";
                case "nodest": return "Przeskok: brak Twojej kotwicy Raidho dalej niż 30 m";
                default: return "Przeskok niemożliwy";
            }
        }

        private static void Jump(ItemDrop.ItemData it, RuneOfRaidho.RaidhoAnchorDest dest)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                // Conditions are checked again because time passes between opening the panel and
                // picking. Passing 1 destination keeps the missing-destination case from firing.
                string block = Block(p, it, 1);
                if (block != null)
                {
                    Msg(p, block);
                    return;
                }
                // A teleport already in progress silently ignores the pick.
                if (p.IsTeleporting()) return;
                // The target is lifted 0.15 m above the anchor's ground point.
                Vector3 to = dest.Ground + Vector3.up * 0.15f;
                if (!p.TeleportTo(to, dest.Rot, true))
                {
                    Msg(p, "Przeskok niemożliwy");
                    return;
                }
                // Charge is changed only after TeleportTo accepts, so a refused teleport costs
                // nothing.
                MagiaChargeable.Set(it, MagiaRules598.JumpCharge(MagiaChargeable.Of(it)));
                RuneOfRaidho.RaidhoTeleportWatch.Started(to, dest.Name ?? "?");
                Jumps++;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.598: przeskok Raidho (amulet) do „" + (dest.Name ?? "?") + "”");
                p.Message(MessageHud.MessageType.TopLeft, "Przeskok Raidho: " + (string.IsNullOrEmpty(dest.Name) ? "Kotwica" : dest.Name));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchant598.Jump", e); }
        }
    }

    // Komponent na trwałym obiekcie „MagiaSferaOthala” – sprawdzanie i pchanie co fizyczny krok (FixedUpdate).
    public class MagiaOthalaSphere : MonoBehaviour
    {
        /// <summary>
        /// Static buffers reused every physics step to avoid allocations.
        /// </summary>
        private static readonly List<RuneOfShelter.ShelterZone> s_zones = new List<RuneOfShelter.ShelterZone>(8);
        private static readonly List<Character> s_cand = new List<Character>(16);
        /// <summary>
        /// Time of the next candidate refresh.
        /// </summary>
        private static float s_candAt;

        private void FixedUpdate()
        {
            try
            {
                if (!MagiaEnchant598.SphereOn || RuneOfShelter.ShelterZone.s_all.Count == 0) return;
                s_zones.Clear();
                foreach (RuneOfShelter.ShelterZone z in RuneOfShelter.ShelterZone.s_all)
                    if (z != null && z.IsActive && !z.IsDispelling && z.Radius > 0.5f) s_zones.Add(z);
                if (s_zones.Count == 0) return;
                bool bosses = MagiaEnchant598.SphereBosses;
                // Kandydaci (postacie w pobliżu bańek) odświeżani co 0,25 s zamiast co fizyczny krok.
                if (UnityEngine.Time.time >= s_candAt)
                {
                    // The candidate list is rebuilt at most every 0.25 s. Between rebuilds the
                    // same list is reused, including characters that may have died or been
                    // destroyed.
                    s_candAt = UnityEngine.Time.time + 0.25f;
                    s_cand.Clear();
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        // Players are never candidates, whatever their faction.
                        if (c == null || c is Player) continue;
                        Vector3 cp = c.transform.position;
                        foreach (RuneOfShelter.ShelterZone z in s_zones)
                        {
                            Vector3 g = z.GroundCenter;
                            // A character is a candidate within radius + 6 m of a zone's ground
                            // center, measured in 3D; e.g. radius 10 gives 16 m.
                            float near = z.Radius + 6f;
                            if ((cp - g).sqrMagnitude <= near * near) { s_cand.Add(c); break; }
                        }
                    }
                }
                foreach (Character ch in s_cand)
                {
                    if (ch == null || ch is Player) continue;
                    bool own = false;
                    // Only the owning client moves a character. Errors leave it treated as not
                    // owned.
                    try { ZNetView zn = ch.GetComponent<ZNetView>(); own = zn != null && zn.IsValid() && zn.IsOwner(); }
                    catch (Exception e) { MagiaLog.Site("MagiaOthalaSphere.Owner", e); }
                    // SphereBlocks decides from dead, tamed, player faction and boss state whether
                    // this character is kept out.
                    if (!own || !MagiaRules598.SphereBlocks(ch.IsDead(), false, ch.IsTamed(), ch.m_faction == Character.Faction.Players, ch.IsBoss(), bosses)) continue;
                    // Each zone is tried in turn, and Push does nothing unless the character is
                    // inside that zone.
                    foreach (RuneOfShelter.ShelterZone z in s_zones) Push(ch, z);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaOthalaSphere.FixedUpdate", e); }
        }

        // Postać w bańce trafia na jej krawędź, poziomo od środka.
        private static void Push(Character ch, RuneOfShelter.ShelterZone z)
        {
            // Moves a character inside the sphere out horizontally to distance
            // SpherePushTo(radius) from the center, keeping its height.
            Vector3 ctr = z.GroundCenter;
            Vector3 p = ch.transform.position;
            float dx = p.x - ctr.x, dy = p.y - ctr.y, dz = p.z - ctr.z;
            if (!MagiaRules598.SphereInside(dx, dy, dz, z.Radius)) return;
            Vector3 dir = new Vector3(dx, 0f, dz);
            // At the exact center there is no outward direction, so facing direction is used, then
            // world forward as a last resort.
            if (dir.sqrMagnitude < 1e-4f) dir = ch.transform.forward;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
            dir.Normalize();
            // E.g. center (0,0,0) and position (3,2,4) give direction (0.6,0,0.8), so the target
            // is that direction times the push distance, at height 2.
            Vector3 to = new Vector3(ctr.x, p.y, ctr.z) + dir * MagiaRules598.SpherePushTo(z.Radius);
            Rigidbody rb = ch.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = to;
                Vector3 v = rb.velocity;
                // Only the inward part of velocity is removed; e.g. v = (-2,0,1) with dir (1,0,0)
                // gives towards -2 and leaves (0,0,1).
                float towards = Vector3.Dot(v, dir);
                if (towards < 0f) rb.velocity = v - dir * towards;   // składową idącą na środek kasujemy, reszta ruchu zostaje
            }
            // The transform is set as well as the rigidbody so the new position is visible at
            // once.
            ch.transform.position = to;
            MagiaEnchant598.Pushes++;
        }
    }

    // ===== Algiz: tarcza przejmująca obrażenia, dopóki starczy zapasu =====
    public class MrAlgizGuard : StatusEffect
    {
        /// <summary>
        /// The pool size is set by whoever creates the effect, before Setup copies it into m_left.
        /// </summary>
        public float m_absorb;   // przejmowane obrażenia
        private float m_left = -1f;   // pozostały zapas tarczy (<0 = jeszcze nie zasiana)
        public override void Setup(Character character)
        {
            base.Setup(character);
            m_left = m_absorb;
        }
        public override void ResetTime()
        {
            // Odnowienie daje pełny zapas.
            base.ResetTime();
            m_left = m_absorb;
        }
        public override void OnDamaged(HitData hit, Character attacker)
        {
            // Damage passes through unchanged once the pool is spent, or before Setup has filled
            // it.
            if (hit == null || m_left <= 0f) return;   // zapas wyczerpany = obrażenia płyną dalej normalnie
            float total = hit.GetTotalDamage();
            // Absorb returns the part of this hit taken from the pool.
            float eaten = MagiaEnchantAlgiz.Absorb(total, m_left);
            m_left -= eaten;
            // The remaining damage is scaled; e.g. total 40 with 25 eaten gives modifier 15/40 =
            // 0.375. Zero-damage hits skip the division.
            if (total > 0f) hit.ApplyModifier((total - eaten) / total);   // mnożnik = reszta po przejęciu
        }
        public override bool IsDone()
        {
            // The effect ends when the pool is exactly zero or the base duration runs out. The -1
            // initial value never counts as empty.
            return m_left == 0f || base.IsDone();
        }
    }
}

/*
 * Turns some Ulv ghosts into a hostile mini-boss. At spawn the server rolls once against a config
 * chance and stores a flag in the ghost's ZDO. When a flagged ghost sees an enemy, its owner
 * stamps the ZDO, sends a packed wake request to the server (or handles it locally when it is the
 * server) and destroys the ghost. The server then instantiates a cloned, scaled and strengthened
 * creature prefab that hunts the player. Prefabs, the trophy and translations are built once when
 * vanilla prefabs become available, and the RPC handler is registered again whenever the
 * routed-RPC instance changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using I4156 = MagiaRuniczna.MagiaUlvBoss4156Rules;

namespace MagiaRuniczna
{
    /// <summary>
    /// v0.42.156 „Ulv na grani” – mini-boss ze zjawy Ulva. Serwer losuje przy pojawieniu zjawy i zapisuje cechę w ZDO.
    /// Gdy zjawa-boss zobaczy wroga, właściciel wysyła RPC do serwera, a sama zjawa znika ze sceny. Serwer przez
    /// Instantiate stawia mini-bossa, który atakuje. Zdrowie ×5, ciosy ×1,75, wielkość ×2. Prefab ma własną nazwę,
    /// nie nazwę Fenringu.
    /// </summary>
    internal static class MagiaUlvBoss4156
    {
        /// <summary>
        /// Null until Bind runs; Chance then falls back to DefaultChance.
        /// </summary>
        internal static ConfigEntry<float> ChanceCfg;
        /// <summary>
        /// Diagnostic counters: rolls made, boss rolls, wake requests sent, bosses spawned, and
        /// spawn failures.
        /// </summary>
        internal static int Rolled, Hits, Woke, Spawned, Failed;
        /// <summary>
        /// The routed-RPC instance the wake handler was last registered on; compared by reference
        /// in Tick.
        /// </summary>
        private static ZRoutedRpc s_reg;
        /// <summary>
        /// Guards against building the prefabs twice if OnVanilla is entered again.
        /// </summary>
        private static bool s_made;
        /// <summary>
        /// Position of the last accepted wake, read together with s_lastWakeAt by WakeAllowed.
        /// </summary>
        private static Vector3 s_lastWakePos;
        /// <summary>
        /// Starts far in the past so the very first wake always passes the 120 s check.
        /// </summary>
        private static float s_lastWakeAt = -9999f;

        /// <summary>
        /// Clamped on every read, so a bad config value such as NaN yields the default and 300
        /// yields 100.
        /// </summary>
        internal static float Chance => I4156.ClampChance(ChanceCfg != null ? ChanceCfg.Value : I4156.DefaultChance);

        internal static void Bind(ConfigFile cfg)
        {
            try
            {
                // Bound as admin-only with a 0 to ChanceMax range; a failure is logged and leaves
                // ChanceCfg null.
                ChanceCfg = cfg.Bind("15 - Świat (synchronizowane z serwera)", I4156.ChanceKey, I4156.DefaultChance,
                    new ConfigDescription("0.42.156: szansa (%), że pojawiający się Ulv jest mini-bossem \u201EUlv na grani" +
                    "\u201D – zamiast uciekać atakuje (\u00D72 wielkość, \u00D75 zdrowia, mocniejsze ciosy, pasek bossa, w" +
                    "łasne trofeum). Jedno losowanie serwera przy pojawieniu. 0 = zawsze dawna zjawa.",
                    new AcceptableValueRange<float>(0f, I4156.ChanceMax), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            catch (Exception e) { MagiaLog.Site("UlvBoss4156.Bind", e); }
        }

        internal static void Register()
        {
            try
            {
                // Polish entries for the creature name, trophy name and trophy description.
                var pl = new Dictionary<string, string>
                {
                    { I4156.Token, I4156.NamePl },
                    { I4156.TrophyToken, I4156.TrophyPl },
                    { I4156.TrophyToken + "_desc", I4156.TrophyDescPl }
                };
                // English entries under the same three keys.
                var en = new Dictionary<string, string>
                {
                    { I4156.Token, I4156.NameEn },
                    { I4156.TrophyToken, I4156.TrophyEn },
                    { I4156.TrophyToken + "_desc", I4156.TrophyDescEn }
                };
                var loc = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
                // AddTranslation takes the language by ref, so a local variable is used and
                // reassigned between the two calls.
                var lang = "Polish";
                loc.AddTranslation(ref lang, pl);
                lang = "English";
                loc.AddTranslation(ref lang, MagiaLoc951.EnglishTable(pl, en));
                // Prefab building is deferred until vanilla prefabs exist, because both clones
                // need the vanilla base prefabs.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (Exception e) { MagiaLog.Site("UlvBoss4156.Register", e); }
        }

        private static void OnVanilla()
        {
            // Unsubscribes first so the event cannot trigger a second build.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_made) return;
            s_made = true;
            bool gfx = !MagiaTeczoweMat960.NoGfx();
            // Each build step is in its own try block, so a failed trophy does not stop the
            // creature from being made.
            try { MakeTrophy(gfx); } catch (Exception e) { MagiaLog.Site("UlvBoss4156.Trophy", e); }
            try { MakeCreature(gfx); } catch (Exception e) { MagiaLog.Site("UlvBoss4156.Creature", e); }
        }

        /// <summary>Ciemna sierść: kopie materiałów z przyciemnionym kolorem, cząsteczki bez zmian.</summary>
        private static void Tint(GameObject go, string tag)
        {
            // Alpha is kept at 1 so the tint changes only the colour.
            var tint = new Color(I4156.ColorR, I4156.ColorG, I4156.ColorB, 1f);
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so effects keep their original look.
                if (r == null || r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Each material is copied before tinting, so the shared vanilla materials used
                    // by ordinary creatures stay unchanged.
                    var m = new Material(mats[i]) { name = "MR4156_" + tag + "_" + i };
                    // Materials without a _Color property are still replaced by their copy, just
                    // without a tint.
                    if (m.HasProperty("_Color")) m.color = tint;
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        private static void MakeTrophy(bool gfx)
        {
            // Returns early if the trophy prefab already exists, so a second call does not clone
            // it again.
            if (PrefabManager.Instance.GetPrefab(I4156.Trophy) != null) return;
            var tg = PrefabManager.Instance.CreateClonedPrefab(I4156.Trophy, I4156.TrophyBase);
            var it = tg != null ? tg.GetComponent<ItemDrop>() : null;
            // A clone without an ItemDrop cannot be configured as an item, so only a warning is
            // logged.
            if (it == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("[Ulv 4156] brak bazy trofeum " + I4156.TrophyBase);
                return;
            }
            var sdt = it.m_itemData.m_shared;
            sdt.m_name = I4156.TrophyToken;
            sdt.m_description = I4156.TrophyToken + "_desc";
            // The trophy is given a value of zero.
            sdt.m_value = 0;
            if (gfx) Tint(tg, "Trofeum");
            ItemManager.Instance.AddItem(new CustomItem(tg, false));
        }

        private static void MakeCreature(bool gfx)
        {
            // Skips everything if the creature prefab already exists.
            if (PrefabManager.Instance.GetPrefab(I4156.Prefab) != null) return;
            var g = PrefabManager.Instance.CreateClonedPrefab(I4156.Prefab, I4156.Base);
            var h = g != null ? g.GetComponent<Humanoid>() : null;
            if (h == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("[Ulv 4156] brak bazy " + I4156.Base);
                return;
            }
            // The base health is read before any change; Hp falls back to a fixed value when it is
            // 1 or below.
            var baseHp = h.m_health;
            h.m_name = I4156.Token;
            h.m_health = I4156.Hp(baseHp);
            // Flagged as a boss with an empty boss event and no global key, so killing it sets no
            // world key.
            h.m_boss = true;
            h.m_bossEvent = "";
            h.m_defeatSetGlobalKey = "";
            // Scale multiplies the cloned prefab's existing scale, so a base scale of 1 becomes 2.
            g.transform.localScale = g.transform.localScale * I4156.Scale;
            var nv = g.GetComponent<ZNetView>();
            // Marked non-persistent, so the spawned boss is not kept as a saved world object.
            if (nv != null) nv.m_persistent = false;
            // Taming and breeding components are removed so the boss cannot be tamed or breed.
            foreach (var t in g.GetComponentsInChildren<Tameable>(true)) UnityEngine.Object.DestroyImmediate(t);
            foreach (var p in g.GetComponentsInChildren<Procreation>(true)) UnityEngine.Object.DestroyImmediate(p);
            {
                var ai = g.GetComponent<MonsterAI>();
                // Never flees at low health or when unalerted, and hunts the player.
                if (ai != null) { ai.m_fleeIfLowHealth = 0f; ai.m_fleeIfNotAlerted = false; ai.m_enableHuntPlayer = true; }
                // 0.42.156: ataki to kopie broni Fenringu z mocniejszymi ciosami
                if (h.m_defaultItems != null)
                {
                    var outs = new List<GameObject>();
                    foreach (var src in h.m_defaultItems)
                    {
                        if (src == null) continue;
                        string clone = src.name + "_MR4156";
                        // An existing clone is reused, so repeated runs do not clone the same
                        // weapon twice.
                        var cg = PrefabManager.Instance.GetPrefab(clone) ?? PrefabManager.Instance.CreateClonedPrefab(clone, src);
                        var ci = cg != null ? cg.GetComponent<ItemDrop>() : null;
                        // If cloning fails the original weapon is kept, so the boss still has that
                        // attack, only without the damage boost.
                        if (ci == null) { outs.Add(src); continue; }
                        // Every damage type of the clone is scaled by DamageMul, so a hit of 20
                        // becomes 35.
                        ci.m_itemData.m_shared.m_damages.Modify(I4156.DamageMul);
                        try { ItemManager.Instance.AddItem(new CustomItem(cg, false)); }
                        catch (Exception e) { MagiaLog.Site("UlvBoss4156.AtkItem", e); }
                        outs.Add(cg);
                    }
                    // The attack list is replaced as a whole with the clones, in the same order.
                    h.m_defaultItems = outs.ToArray();
                }
                if (gfx) Tint(g, "Ulv");
                // dropy tylko z jawnych wpisów niżej
                {
                    var cd = g.GetComponent<CharacterDrop>();
                    // The inherited drop list is emptied, so only the DropConfigs built below
                    // apply.
                    if (cd != null) cd.m_drops = new List<CharacterDrop.Drop>();
                }
                var cc = new CreatureConfig { Name = I4156.Token };
                // A failure while copying the faction is logged and the creature is still
                // registered.
                try { cc.Faction = h.m_faction; } catch (Exception e) { MagiaLog.Site("UlvBoss4156.Faction", e); }
                var src4156 = I4156.Drops();
                var drops = new DropConfig[src4156.Length];
                for (int i = 0; i < src4156.Length; i++)
                    drops[i] = new DropConfig { Item = src4156[i].Item, MinAmount = src4156[i].Min, MaxAmount = src4156[i].Max,
                        Chance = src4156[i].Chance * 100f, LevelMultiplier = false };
                cc.DropConfigs = drops;
                // No spawn configs, so the creature never spawns naturally and appears only
                // through OnWake.
                cc.SpawnConfigs = new SpawnConfig[0];
                CreatureManager.Instance.AddCreature(new CustomCreature(g, false, cc));
                MagiaRunicznaPlugin.Log?.LogInfo("[Ulv 4156] stwór " + I4156.Prefab + " z " + I4156.Base + ": zdrowie " +
                    h.m_health.ToString("0") + " (\u00D7" + I4156.HpMul + "), ciosy \u00D7" + I4156.DamageMul + ", wielkość \u00D7"
                    + I4156.Scale + ", szansa " + Chance.ToString("0.#") + "%");
            }
        }

        internal static void Tick()
        {
            // A new routed-RPC instance, for example after joining another session, needs the
            // handler registered again; a null instance is skipped.
            if (ZRoutedRpc.instance != null && !ReferenceEquals(s_reg, ZRoutedRpc.instance))
            {
                // The handler is registered under a literal name that matches RpcWake, the name
                // TryWake sends to.
                try { ZRoutedRpc.instance.Register<ZPackage>("MR4156_UlvBudzi", OnWake); }
                catch (Exception e) { MagiaLog.Site("UlvBoss4156.Rpc", e); }
                s_reg = ZRoutedRpc.instance;
            }
        }

        /// <summary>Wołane przy pojawieniu zjawy: jedno losowanie serwera, zapis w ZDO.</summary>
        internal static void MarkAtSpawn(ZDO zdo)
        {
            // A null ZDO leaves the ghost unflagged, so it acts as an ordinary ghost.
            if (zdo == null) return;
            try
            {
                // Example: with a 12 % chance, a random value of 0.11 gives a boss and 0.12 does
                // not.
                bool boss = I4156.Roll(Chance, UnityEngine.Random.value);
                // Stored as 0 or 1; TryWake acts only on 1.
                zdo.Set(I4156.ZBoss, boss ? 1 : 0);
                Rolled++;
                if (boss) Hits++;
                MagiaRunicznaPlugin.Log?.LogInfo("[Ulv 4156] losowanie przy pojawieniu (" + Chance.ToString("0.#") + "%): " + (boss ? "mini-boss – zaatakuje" : "zjawa – ucieknie"));
            }
            catch (Exception e) { MagiaLog.Site("UlvBoss4156.Mark", e); }
        }

        /// <summary>
        /// Wołane gdy zjawa zobaczy wroga: mini-boss raz na życie prosi serwer o postawienie bossa (RPC do serwera),
        /// sama zjawa znika ze sceny. Zwraca true = wołający przestaje uciekać.
        /// </summary>
        internal static bool TryWake(ZNetView nv, Vector3 pos, float yaw)
        {
            try
            {
                // Only the owner may act, so a single client sends the request for a given ghost.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
                ZDO zdo = nv.GetZDO();
                // A non-boss ghost, or one already stamped as woken, returns false and keeps its
                // normal fleeing behaviour.
                if (zdo.GetInt(I4156.ZBoss, 0) != 1 || zdo.GetLong(I4156.ZWoke, 0L) > 0L) return false;
                if (ZRoutedRpc.instance == null || ZNet.instance == null) return false;
                // Makes sure the handler is registered before a local server calls it directly.
                Tick();
                bool server = ZNet.instance.IsServer();
                ZNetPeer srv = server ? null : ZNet.instance.GetServerPeer();
                // A client with no server peer gives up before stamping the ZDO, so it can try
                // again later.
                if (!server && srv == null) return false;
                // The wake time is written in milliseconds before sending, so any later call on
                // this ZDO returns false.
                zdo.Set(I4156.ZWoke, (long)(MagiaZjawy.NowSec() * 1000d));
                ZPackage pkg = new ZPackage();
                // Leading value 1 is the packet layout checked by OnWake; other values are ignored
                // there.
                pkg.Write(1);
                pkg.Write(pos);
                pkg.Write(yaw);
                // A host calls the handler directly with its own session id instead of routing the
                // packet to itself.
                if (server) OnWake(ZDOMan.GetSessionID(), pkg);
                else ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, I4156.RpcWake, pkg);
                Woke++;
                try { MagiaZjawy.PlayVanilla(new[] { "sfx_fenring_alerted", "sfx_wolf_alerted" }, pos, 0.7f, 120f, 1f); }
                catch (Exception e) { MagiaLog.Site("UlvBoss4156.Growl", e); }
                // The ghost is removed whether or not the server accepts the request.
                ZNetScene.instance.Destroy(nv.gameObject);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("UlvBoss4156.Wake", e); return false; }
        }

        /// <summary>Serwer: stawia mini-bossa przez Instantiate i nastawia go na gracza.</summary>
        private static void OnWake(long sender, ZPackage pkg)
        {
            try
            {
                // Runs only on the server with a live scene; anywhere else the request is dropped.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || pkg == null || ZNetScene.instance == null) return;
                // Rewinds the package, which matters when TryWake passes it in directly after
                // writing.
                pkg.SetPos(0);
                if (pkg.ReadInt() != 1) return;
                Vector3 pos = pkg.ReadVector3();
                float yaw = pkg.ReadSingle();
                // Non-finite coordinates are rejected before they can reach height lookup or
                // Instantiate.
                if (!MagiaZjawyRules.Finite(pos.x) || !MagiaZjawyRules.Finite(pos.z)) return;
                // anty-rój: drugie przebudzenie w ciągu 120 s w promieniu 150 m od poprzedniego jest pomijane
                if (!I4156.WakeAllowed(s_lastWakeAt, s_lastWakePos.x, s_lastWakePos.z, Time.time, pos.x, pos.z))
                {
                    MagiaLog.Once("ulv4156.dup", I4156.LogPrefix + "pominięto podwójne przebudzenie", LogLevel.Warning);
                    return;
                }
                // The guard is updated only for wakes that pass, so skipped requests do not extend
                // the 120 s window.
                s_lastWakeAt = Time.time;
                s_lastWakePos = pos;
                GameObject pf = ZNetScene.instance.GetPrefab(I4156.Prefab);
                // A missing prefab counts as a failure and is logged once.
                if (pf == null) { Failed++; MagiaLog.Once("ulv4156.prefab", "[Ulv 4156] brak prefabu " + I4156.Prefab, LogLevel.Warning); return; }
                float gy = MagiaZjawy.Height(pos.x, pos.z);
                // Snaps to the ground only when the ground is no more than 5 m below the request
                // point. For example, with pos.y 40 a ground height of 38 is used, but one of 30
                // is not.
                if (MagiaZjawyRules.Finite(gy) && gy > pos.y - 5f) pos.y = gy;
                // Spawned slightly above the chosen height, facing the ghost's yaw.
                GameObject go = UnityEngine.Object.Instantiate(pf, pos + Vector3.up * I4156.SpawnUp, Quaternion.Euler(0f, yaw, 0f));
                Spawned++;
                var ai = go.GetComponent<MonsterAI>();
                // Alerted and set to hunt at once, so it attacks instead of wandering.
                if (ai != null) { ai.SetHuntPlayer(true); ai.Alert(); }
                MagiaRunicznaPlugin.Log?.LogInfo("[Ulv 4156] Ulv na grani atakuje (" + pos.x.ToString("0") + ", " + pos.y.ToString("0") + ", " + pos.z.ToString("0") + "), prośba od " + sender);
            }
            catch (Exception e) { Failed++; MagiaLog.Site("UlvBoss4156.OnWake", e); }
        }
    }

    /// <summary>
    /// Constants and pure rules used by the boss code; none of them touch the game state, so
    /// SelfTest can check them directly.
    /// </summary>
    internal static class MagiaUlvBoss4156Rules
    {
        internal const string LogPrefix = "[Ulv 4156] ";
        /// <summary>
        /// Kept free of the base prefab's name, which SelfTest checks.
        /// </summary>
        internal const string Prefab = "MagiaRuniczna_UlvNaGrani";
        internal const string Base = "Fenring";          // szkielet
        internal const string Token = "$mr4156_ulv";
        internal const string NamePl = "Ulv na grani";
        internal const string NameEn = "Ulv of the Ridge";

        internal struct Drop { public string Item; public int Min; public int Max; public float Chance; }
        /// <summary>
        /// Returns a new array on each call; the trophy must come first and have full chance, as
        /// SelfTest requires.
        /// </summary>
        internal static Drop[] Drops()
        {
            return new[]
            {
                new Drop { Item = Trophy, Min = 1, Max = 1, Chance = 1.00f },
                new Drop { Item = "WolfPelt", Min = 3, Max = 5, Chance = 1.00f },
                new Drop { Item = "WolfClaw", Min = 2, Max = 4, Chance = 1.00f },
                new Drop { Item = RuneMaterial, Min = 1, Max = 1, Chance = 0.30f }
            };
        }

        internal const string Trophy = "MagiaRuniczna_TrofeumUlva";
        internal const string TrophyBase = "TrophyFenring";
        internal const string TrophyToken = "$item_mr4156_trofeum_ulva";
        internal const string TrophyPl = "Trofeum Ulva";
        internal const string TrophyEn = "Ulv trophy";
        internal const string TrophyDescPl = "Łeb Ulva na grani – wilkołaka, który nie uciekł.";
        internal const string TrophyDescEn = "The head of the Ulv of the Ridge – the werewolf that did not flee.";

        internal const string RuneMaterial = "MagiaRuniczna_Esencja";

        internal const string RpcWake = "MR4156_UlvBudzi";
        internal const string ZBoss = "mr4156_ulvboss";
        internal const string ZWoke = "mr4156_ulvwoke";
        /// <summary>
        /// Key under which the chance is stored in the config file.
        /// </summary>
        internal const string ChanceKey = "UlvBossSzansaV1";

        /// <summary>
        /// Chances are percents from 0 to 100.
        /// </summary>
        internal const float DefaultChance = 12f, ChanceMax = 100f;
        internal const float Scale = 2f, HpMul = 5f, DamageMul = 1.75f;   // Fenring 375 hp → 1875
        internal const float BaseHpFallback = 375f;       // Fenring
        internal const float ColorR = 0.20f, ColorG = 0.19f, ColorB = 0.22f;
        internal const float SpawnUp = 0.5f;
        internal static readonly string[] Silhouette = { "TrophyFenring" };

        internal static float ClampChance(float v)
        {
            // NaN and infinity map to the default rather than to a bound.
            if (float.IsNaN(v) || float.IsInfinity(v)) return DefaultChance;
            return Math.Max(0f, Math.Min(ChanceMax, v));
        }

        internal static bool Roll(float chancePercent, float roll01)
        {
            // Negative rolls never succeed, even when the chance is 100 %.
            if (roll01 < 0f) return false;
            // Percent becomes a probability: 12 becomes 0.12, and 100 makes every roll below 1
            // succeed.
            float p = (float)(ClampChance(chancePercent) / ChanceMax);
            return roll01 < p;
        }

        /// <summary>
        /// Example: a base of 375 gives 1875, and a base of 0 or 1 uses the fallback 375, also
        /// giving 1875.
        /// </summary>
        internal static float Hp(float baseHp) { return (baseHp > 1f ? baseHp : BaseHpFallback) * HpMul; }

        /// <summary>
        /// Checks the constants and rules and returns false with a semicolon-joined list of failed
        /// checks in why.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            var errs = new List<string>();
            // anty-rój: blisko i w ciągu 120 s – pominięte; daleko albo po 120 s – dozwolone
            if (!WakeAllowed(-9999f, 0f, 0f, 10f, 0f, 0f) || WakeAllowed(10f, 0f, 0f, 60f, 30f, 0f)
                || !WakeAllowed(10f, 0f, 0f, 60f, 400f, 0f) || !WakeAllowed(10f, 0f, 0f, 131f, 0f, 0f))
                errs.Add("podwójne przebudzenie");
            // Checks both sides of the 12 % boundary, that a 0 % chance never hits, that a 100 %
            // chance does, and the two clamping cases.
            if (Roll(DefaultChance, 0.12f) || !Roll(DefaultChance, 0.1199f) || Roll(0f, 0f) || !Roll(ChanceMax, 0.999f)
                || ClampChance(float.NaN) != DefaultChance || ClampChance(300f) != ChanceMax)
                errs.Add("losowanie");
            if (Prefab.IndexOf(Base, StringComparison.Ordinal) >= 0) errs.Add("prefab musi mieć własną nazwę (wołanie stada)");
            if (Hp(BaseHpFallback) != 1875f || Hp(0f) != 1875f) errs.Add("zdrowie");
            var sd = Drops();
            if (sd[0].Item != Trophy || sd[0].Chance < 1f) errs.Add("trofeum");
            bool rare = false;
            foreach (var d in sd)
            {
                // Each drop needs a minimum of at least 1, a maximum not below it, and a chance in
                // (0, 1].
                if (d.Min < 1 || d.Max < d.Min || d.Chance <= 0f || d.Chance > 1f) errs.Add("łup " + d.Item);
                // The rune material must be a drop with less than full chance.
                if (d.Item == RuneMaterial && d.Chance < 1f) rare = true;
            }
            if (!rare) errs.Add("rzadki materiał run");
            if (!ZBoss.StartsWith("mr4156_", StringComparison.Ordinal)) errs.Add("klucze ZDO");
            why = string.Join("; ", errs.ToArray());
            return errs.Count == 0;
        }

        /// <summary>Przebudzenie przez bieg: tej samej jednostki nie budzimy ponownie w ciągu 120 s, chyba że stanęła dalej niż 150 m.</summary>
        internal static bool WakeAllowed(float lastAt, float lastX, float lastZ, float now, float x, float z)
        {
            // At least 120 s since the last accepted wake always allows a new one.
            if (now - lastAt >= 120f) return true;
            // skok lokalizacji dalej niż 150 m zdejmuje gardę
            float dx = x - lastX, dz = z - lastZ;
            // 22500 is 150 squared, so only a distance over 150 m passes. For example, 30 m apart
            // gives 900, which is refused.
            return dx * dx + dz * dz > 22500f;
        }
    }
}

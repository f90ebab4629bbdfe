/*
 * Adds a flying hostile creature cloned from the Ghost prefab, along with a material item it
 * drops, two stats-based status effects and a shrine. It also patches Character.RPC_Damage with a
 * Harmony prefix. Bind reads the wild chance, and Register adds Polish and English text and defers
 * prefab work to OnVanilla. OnVanilla builds the essence, effects, creature, shrine and patch in
 * that order, each in its own try so one failure does not stop the rest. The prefix retypes hits
 * from attackers carrying MagiaChaos4156Beast and lets the ward zero hits on the local player,
 * while CoreMat, CoreMesh and CloudMat lazily pick and cache visuals borrowed from game prefabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna;

// v0.42.156 — ŻYWIOŁAK CHAOSU: szansa (%) na wylosowanie żywiołaka Chaosu w dziczy. Klon Ghost,
// latający; atakuje przedmiotami domyślnymi (blunt), a jego ciosy (RPC_Damage) losowo zmieniają
// rodzaj na tłuczenie/ogień/mróz/błyskawicę. Esencja Chaosu (drop 100%) = ofiara dla Kapliczki
// Chaosu: Osłona Chaosu (szansa, że cios się rozprasza) 4 min. Po polsku/angielsku.
internal static class MagiaChaos4156
{
    internal static ConfigEntry<float> ChanceCfg;
    /// <summary>
    /// The configured value is clamped to 0..100, so 150 reads as 100 and −5 as 0; before Bind
    /// succeeds the chance falls back to 12.
    /// </summary>
    internal static float Chance => ChanceCfg != null ? Mathf.Clamp(ChanceCfg.Value, 0f, 100f) : 12f;
    /// <summary>
    /// Event counters raised by the code below and reported in logs; Made rises once when the
    /// creature prefab is ready.
    /// </summary>
    internal static int Made, WildRolls, WildHits, Hops, Retyped, Ignored;
    internal static StatusEffect SeDebuff, SeWard;
    /// <summary>
    /// Hashes of the effect names from GetStableHashCode; they stay 0 until MakeEffects runs, and
    /// PreRpcDamage checks WardHash != 0 so the ward is skipped before then.
    /// </summary>
    internal static int DebuffHash, WardHash;

    internal static void Bind(ConfigFile cfg)
    {
        try
        {
            // Admin-only setting in the Zywiolaki section, limited by AcceptableValueRange to
            // 0..100.
            ChanceCfg = cfg.Bind("Zywiolaki", "ZywiolakChaosuSzansaV1", 12f,
                new ConfigDescription("0.42.156: szansa (%), że trafione losowanie dzikiego żywiołaka daje Żywiołaka Chaosu zamiast zwykłego. Wagi czterech żywiołaków bez zmian. 0 = bez Chaosu w dziczy (Studnia Odyna dalej działa).",
                    new AcceptableValueRange<float>(0f, 100f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
        catch (Exception e) { MagiaLog.Site("Chaos4156.Bind", e); }
    }

    internal static void Register()
    {
        try
        {
            var pl = new Dictionary<string, string>
            {
                {"$mr4156_zywiolakchaosu","Żywiołak Chaosu"},
                {"$item_mr4156_esencjachaosu","Esencja Chaosu"},
                {"$item_mr4156_esencjachaosu_desc","Fioletowo-czarny odprysk Żywiołaka Chaosu. Ofiara dla Kapliczki Chaosu."},
                {"$se_mr4156_rozstrojenie","Rozstrojenie"},
                {"$se_mr4156_rozstrojenie_tip","Chaos rozstraja ciało: −20% szybkości, połowa odnowy kondycji."},
                {"$se_mr4156_oslonachaosu","Osłona Chaosu"},
                {"$se_mr4156_oslonachaosu_tip","25% szansy, że cios w ciebie się rozprasza."},
                {"$piece_mr4156_kapliczkachaosu","Kapliczka Chaosu"},
                {"$piece_mr4156_kapliczkachaosu_desc","Złóż Esencję Chaosu: Osłona Chaosu na 4 min (25% szansy, że cios w ciebie się rozprasza)."},
                {"$mr4156_ofiara","Złóż"},
                {"$mr4156_brak_esencji","Potrzebujesz: Esencja Chaosu"}
            };
            var en = new Dictionary<string, string>
            {
                {"$mr4156_zywiolakchaosu","Chaos Elemental"},
                {"$item_mr4156_esencjachaosu","Chaos Essence"},
                {"$item_mr4156_esencjachaosu_desc","A violet-black shard of a Chaos Elemental. An offering for the Chaos Shrine."},
                {"$se_mr4156_rozstrojenie","Discord"},
                {"$se_mr4156_rozstrojenie_tip","Chaos unsettles the body: −20% speed, half stamina regeneration."},
                {"$se_mr4156_oslonachaosu","Chaos Ward"},
                {"$se_mr4156_oslonachaosu_tip","25% chance that a hit on you dissipates."},
                {"$piece_mr4156_kapliczkachaosu","Chaos Shrine"},
                {"$piece_mr4156_kapliczkachaosu_desc","Offer a Chaos Essence: Chaos Ward for 4 min (25% chance that a hit on you dissipates)."},
                {"$mr4156_ofiara","Offer"},
                {"$mr4156_brak_esencji","You need: Chaos Essence"}
            };
            // Both dictionaries use the same keys, which the prefabs and status effects below
            // refer to by their $ tokens.
            var lm = LocalizationManager.Instance.GetLocalization();
            lm.AddTranslation("Polish", pl);
            // English receives whatever MagiaLoc951.EnglishTable builds from the Polish and
            // English dictionaries.
            lm.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
            // Prefab cloning needs vanilla prefabs, so it waits for this event.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
        }
        catch (Exception e) { MagiaLog.Site("Chaos4156.Register", e); }
    }

    private static bool s_done;
    private static Harmony s_h;
    internal static bool Gfx;
    private static Material s_core, s_glow, s_smoke;
    private static Mesh s_coreMesh;
    private static float s_coreSize = 0.3f;

    private static void OnVanilla()
    {
        // Unsubscribing plus the s_done flag ensure the build runs only once even if the event
        // fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
        if (s_done) return; s_done = true;
        // With Gfx false, MakeEssence leaves the cloned item's materials untouched.
        Gfx = !MagiaTeczoweMat960.NoGfx();
        // The essence must come first because MakeEffects takes its icon and the creature's drop
        // config names its prefab.
        try { MakeEssence(); } catch (Exception e) { MagiaLog.Site("Chaos4156.Essence", e); }
        try { MakeEffects(); } catch (Exception e) { MagiaLog.Site("Chaos4156.Se", e); }
        try { if (MakeCreature()) Made++; } catch (Exception e) { MagiaLog.Site("Chaos4156.Creature", e); }
        try { MagiaChaos4156Shrine.Build(); } catch (Exception e) { MagiaLog.Site("Chaos4156.Shrine", e); }
        try { Patch(); } catch (Exception e) { MagiaLog.Site("Chaos4156.Patch", e); }
        MagiaRunicznaPlugin.Log?.LogInfo($"[Chaos 4156] stwór {(Made > 0 ? "gotowy" : "BRAK")}, szansa w dziczy {Chance:0.#}%, kapliczka {(MagiaChaos4156Shrine.Made ? "tak" : "nie")}{(Gfx ? "" : "; serwer bez grafiki")}");
    }

    /// <summary>
    /// Returns the first icon of the essence item, or null if the essence was not built or has no
    /// icons; the effects then simply have no icon.
    /// </summary>
    private static Sprite EssenceIcon()
    {
        try
        {
            var p = PrefabManager.Instance.GetPrefab("MagiaRuniczna_EsencjaChaosu");
            var di = p != null ? p.GetComponent<ItemDrop>() : null;
            var icons = di != null ? di.m_itemData.m_shared.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }
        catch (Exception e) { MagiaLog.Site("Chaos4156.Icon", e); return null; }
    }

    private static void MakeEssence()
    {
        // Returns early if the prefab already exists, so repeated calls do not clone twice.
        if (PrefabManager.Instance.GetPrefab("MagiaRuniczna_EsencjaChaosu") != null) return;
        GameObject cloned = null;
        // Tries the base names in EssenceBase order; the first one that exists and clones
        // successfully is used.
        foreach (var b in MagiaChaos4156Rules.EssenceBase)
        {
            if (PrefabManager.Instance.GetPrefab(b) == null) continue;
            cloned = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_EsencjaChaosu", b);
            if (cloned != null) break;
        }
        var di = cloned != null ? cloned.GetComponent<ItemDrop>() : null;
        if (di == null) { MagiaRunicznaPlugin.Log?.LogWarning("[Chaos 4156] brak bazy esencji"); return; }
        var sh = di.m_itemData.m_shared;
        sh.m_name = "$item_mr4156_esencjachaosu";
        sh.m_description = "$item_mr4156_esencjachaosu_desc";
        sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
        sh.m_maxStackSize = 50;
        sh.m_weight = 1f;
        sh.m_value = 0;
        sh.m_teleportable = true;
        // Each material is copied with new Material before recoloring, so the base item's shared
        // materials keep their look; particle renderers are left alone.
        if (Gfx)
        {
            var rgb = new Color(0.225f, 0.04f, 0.375f);
            foreach (var r in cloned.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                var ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    if (ms[i] == null) continue;
                    var m = new Material(ms[i]) { name = "MR4156_Esencja_" + i };
                    if (m.HasProperty("_Color")) m.color = new Color(0.2f, 0.08f, 0.32f);
                    if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", rgb); }
                    ms[i] = m;
                }
                r.sharedMaterials = ms;
            }
        }
        // Registered only after recoloring so the item is added in its final form.
        ItemManager.Instance.AddItem(new CustomItem(cloned, false));
    }

    private static void MakeEffects()
    {
        var icon = EssenceIcon();
        // Discord lasts 4 s, cuts speed by 20% and halves stamina regeneration.
        var d = ScriptableObject.CreateInstance<SE_Stats>();
        d.name = "SE_MR4156_Rozstrojenie";
        d.m_name = "$se_mr4156_rozstrojenie";
        d.m_tooltip = "$se_mr4156_rozstrojenie_tip";
        d.m_ttl = 4f;
        d.m_icon = icon;
        d.m_speedModifier = -0.2f;
        d.m_staminaRegenMultiplier = 0.5f;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(d, false));
        SeDebuff = d;
        // The hash is taken from the same string as d.name, so it matches the registered effect's
        // name.
        DebuffHash = "SE_MR4156_Rozstrojenie".GetStableHashCode();
        var w = ScriptableObject.CreateInstance<SE_Stats>();
        w.name = "SE_MR4156_OslonaChaosu";
        w.m_name = "$se_mr4156_oslonachaosu";
        w.m_tooltip = "$se_mr4156_oslonachaosu_tip";
        // 240 s equals the 4 minutes in the texts; this effect has no stat changes, and its only
        // effect is the check in PreRpcDamage.
        w.m_ttl = 240f;
        w.m_icon = icon;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(w, false));
        SeWard = w;
        WardHash = "SE_MR4156_OslonaChaosu".GetStableHashCode();
    }

    private static bool MakeCreature()
    {
        // If the creature already exists, it counts as made without rebuilding.
        if (PrefabManager.Instance.GetPrefab("MagiaRuniczna_ZywiolakChaosu") != null) return true;
        var cloned = PrefabManager.Instance.CreateClonedPrefab("MagiaRuniczna_ZywiolakChaosu", "Ghost");
        var human = cloned != null ? cloned.GetComponent<Humanoid>() : null;
        if (human == null) { MagiaRunicznaPlugin.Log?.LogWarning("[Chaos 4156] brak bazy Ghost"); return false; }
        human.m_name = "$mr4156_zywiolakchaosu";
        human.m_health = 210f;
        human.m_boss = false;
        // The faction is parsed by name; if the enum lacks "Demon", the clone keeps Ghost's
        // faction and the error is logged.
        try { human.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), "Demon"); }
        catch (Exception e) { MagiaLog.Site("Chaos4156.Faction", e); }
        human.m_speed = 4f; human.m_walkSpeed = 2.4f; human.m_runSpeed = 8f;
        human.m_flying = true; human.m_flySlowSpeed = 4f; human.m_flyFastSpeed = 8f;
        human.m_tolerateFire = true; human.m_tolerateWater = true; human.m_tolerateSmoke = true;
        // Only pierce, poison and spirit are set; every other damage type takes the struct's
        // default modifier.
        var dm = new HitData.DamageModifiers
        {
            m_pierce = HitData.DamageModifier.Resistant,
            m_poison = HitData.DamageModifier.Immune,
            m_spirit = HitData.DamageModifier.Weak
        };
        human.m_damageModifiers = dm;
        // Removes breeding and taming components from the clone and all its children.
        foreach (var pr in cloned.GetComponentsInChildren<Procreation>(true)) UnityEngine.Object.DestroyImmediate(pr);
        foreach (var ta in cloned.GetComponentsInChildren<Tameable>(true)) UnityEngine.Object.DestroyImmediate(ta);
        var cd = cloned.GetComponent<CharacterDrop>();
        // Ghost's own drops are cleared; the essence comes only from the DropConfig below.
        if (cd != null) cd.m_drops = new List<CharacterDrop.Drop>();
        var mai = cloned.GetComponent<MonsterAI>();
        if (mai != null)
        {
            // No attacks on player-built objects, no fear of fire or water, no fleeing and no
            // hunting of players; it flies between 0.3 and 1.2 above ground and does not fly
            // randomly.
            mai.m_attackPlayerObjects = false;
            mai.m_avoidFire = false; mai.m_afraidOfFire = false; mai.m_avoidWater = false;
            mai.m_fleeIfNotAlerted = false; mai.m_fleeIfHurtWhenTargetCantBeReached = false;
            mai.m_enableHuntPlayer = false;
            mai.m_viewRange = 30f; mai.m_viewAngle = 220f; mai.m_hearRange = 20f;
            mai.m_canBeAlerted = true;
            mai.m_flyAltitudeMin = 0.3f; mai.m_flyAltitudeMax = 1.2f;
            mai.m_randomFly = false;
        }
        // Every inherited renderer, light and particle emission is switched off, so none of
        // Ghost's look is shown.
        foreach (var r in cloned.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        foreach (var l in cloned.GetComponentsInChildren<Light>(true)) l.enabled = false;
        foreach (var ps in cloned.GetComponentsInChildren<ParticleSystem>(true))
        {
            var em = ps.emission;
            em.enabled = false;
        }
        // Each default item is cloned under a _MR4156_Chaos suffix and set to 16 blunt damage,
        // force 25 and an AI attack interval of 3 s. Entries without an ItemDrop are kept
        // unchanged and null entries are dropped.
        if (human.m_defaultItems != null)
        {
            var kept = new List<GameObject>();
            foreach (var dw in human.m_defaultItems)
            {
                if (dw == null) continue;
                var cname = dw.name + "_MR4156_Chaos";
                // Reuses an existing clone so a second pass does not try to create a duplicate
                // name.
                var ci = PrefabManager.Instance.GetPrefab(cname)
                    ?? PrefabManager.Instance.CreateClonedPrefab(cname, dw);
                var cid = ci != null ? ci.GetComponent<ItemDrop>() : null;
                if (cid == null) { kept.Add(dw); continue; }
                var wsh = cid.m_itemData.m_shared;
                wsh.m_damages = new HitData.DamageTypes { m_blunt = 16f };
                wsh.m_attackForce = 25f;
                wsh.m_aiAttackInterval = 3f;
                try { ItemManager.Instance.AddItem(new CustomItem(ci, false)); } catch (Exception e) { MagiaLog.Site("Chaos4156.AtkItem", e); }
                kept.Add(ci);
            }
            human.m_defaultItems = kept.ToArray();
            // Clearing random weapons leaves only the rebuilt default items for the creature to
            // use.
            human.m_randomWeapon = new GameObject[0];
        }
        // This component is the marker PreRpcDamage looks for on the attacker.
        cloned.AddComponent<MagiaChaos4156Beast>();
        var cfg = new CreatureConfig { Name = "$mr4156_zywiolakchaosu" };
        try { cfg.Faction = human.m_faction; }
        catch (Exception e) { MagiaLog.Site("Chaos4156.CfgFaction", e); }
        cfg.DropConfigs = new List<DropConfig>
        {
            new DropConfig { Item = "MagiaRuniczna_EsencjaChaosu", MinAmount = 1, MaxAmount = 1, Chance = 100f, LevelMultiplier = false }
        }.ToArray();
        // No spawn entries are registered; TryWild instantiates the prefab instead.
        cfg.SpawnConfigs = new SpawnConfig[0];
        CreatureManager.Instance.AddCreature(new CustomCreature(cloned, false, cfg));
        return true;
    }

    private static void Patch()
    {
        // A Harmony instance that already exists means the patch was already applied.
        if (s_h != null) return;
        s_h = new Harmony("magiaruniczna.chaos4156");
        // The method is looked up by name; if it is absent, a warning is logged and neither
        // retyping nor the ward takes effect.
        var m = AccessTools.Method(typeof(Character), "RPC_Damage");
        if (m != null)
            s_h.Patch(m, prefix: new HarmonyMethod(typeof(MagiaChaos4156), nameof(PreRpcDamage)));
        else MagiaRunicznaPlugin.Log?.LogWarning("[Chaos 4156] brak Character.RPC_Damage – ciosy Chaosu bez losowego rodzaju");
    }

    /// <summary>
    /// Runs before the game applies the hit, so changes to hit decide the damage taken.
    /// </summary>
    private static void PreRpcDamage(Character __instance, HitData hit)
    {
        try
        {
            if (hit == null || __instance == null) return;
            // Checking All.Count first skips the attacker lookup entirely when no Chaos beast
            // exists.
            if (MagiaChaos4156Beast.All.Count > 0 && hit.HaveAttacker())
            {
                var att = hit.GetAttacker();
                if (att != null && att != __instance && att.GetComponent<MagiaChaos4156Beast>() != null)
                {
                    var d = hit.m_damage;
                    // The eight combat damage types are summed into one total, and chop and
                    // pickaxe are carried over unchanged. For example, 16 blunt gives 16; if Fire
                    // is picked, the hit becomes 16 fire and 0 blunt.
                    float dps = d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
                    var nd = new HitData.DamageTypes { m_chop = d.m_chop, m_pickaxe = d.m_pickaxe };
                    // Any result other than Fire, Frost or Lightning becomes blunt.
                    switch (MagiaChaos4156Rules.PickDamage(UnityEngine.Random.value))
                    {
                        case MagiaChaos4156Rules.Dmg.Fire: nd.m_fire = dps; break;
                        case MagiaChaos4156Rules.Dmg.Frost: nd.m_frost = dps; break;
                        case MagiaChaos4156Rules.Dmg.Lightning: nd.m_lightning = dps; break;
                        default: nd.m_blunt = dps; break;
                    }
                    hit.m_damage = nd;
                    Retyped++;
                }
            }
            // The ward is checked only when the hit lands on the local player's character.
            if (WardHash != 0 && __instance == Player.m_localPlayer)
            {
                var se = __instance.GetSEMan();
                if (se != null && se.HaveStatusEffect(WardHash) && MagiaChaos4156Rules.WardIgnores(UnityEngine.Random.value))
                {
                    // Scaling by 0 removes all damage from the hit.
                    hit.ApplyModifier(0f);
                    Ignored++;
                }
            }
        }
        catch (Exception e) { MagiaLog.Site("Chaos4156.Damage", e); }
    }

    /// <summary>
    /// Every call counts a roll. The method returns true only after the roll hits Chance and the
    /// creature prefab is instantiated at pos with a random yaw; a miss, a missing prefab or an
    /// exception returns false.
    /// </summary>
    internal static bool TryWild(Vector3 pos)
    {
        try
        {
            WildRolls++;
            if (!MagiaZywiolaki970Rules.RollHits(UnityEngine.Random.value, Chance)) return false;
            var prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("MagiaRuniczna_ZywiolakChaosu") : null;
            if (prefab == null)
            {
                // The warning is logged under a fixed key, so it is not repeated on every roll.
                MagiaLog.Once("chaos4156.prefab", "[Chaos 4156] brak prefabu MagiaRuniczna_ZywiolakChaosu", BepInEx.Logging.LogLevel.Warning);
                return false;
            }
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f));
            WildHits++;
            MagiaRunicznaPlugin.Log?.LogInfo($"[Chaos 4156] dzikie pojawienie: Żywiołak Chaosu ({pos.x:0}, {pos.y:0}, {pos.z:0})");
            return true;
        }
        catch (Exception e) { MagiaLog.Site("Chaos4156.Wild", e); return false; }
    }

    /// <summary>
    /// Cached after the first success; if no source material is found, null is returned and the
    /// next call tries again. CoreFrom records the donor name.
    /// </summary>
    internal static Material CoreMat()
    {
        if (s_core != null) return s_core;
        string from;
        var b = MagiaMaterialyGry.Z(MagiaChaos4156Rules.CoreSrc, MagiaMaterialyGryRules.Rola.Przedmiot, out from);
        if (b == null) return null;
        var m = new Material(b) { name = "MR4156_RdzenChaosu" };
        if (m.HasProperty("_Color")) m.color = new Color(0.05f, 0.02f, 0.08f, 1f);
        if (m.HasProperty("_EmissionColor"))
        { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.1575f, 0.028f, 0.2625f)); }
        CoreFrom = from;
        s_core = m;
        return m;
    }

    /// <summary>
    /// Takes the first mesh found in the first existing CoreSrc prefab and caches it. Size is the
    /// largest bounds side with a floor of 0.05, so bounds of 0.2×0.6×0.4 give 0.6 and 0.01 gives
    /// 0.05; until a mesh is found, size reports 0.3.
    /// </summary>
    internal static Mesh CoreMesh(out float size)
    {
        size = s_coreSize;
        if (s_coreMesh != null) return s_coreMesh;
        foreach (var nm in MagiaChaos4156Rules.CoreSrc)
        {
            var p = PrefabManager.Instance.GetPrefab(nm);
            if (p == null) continue;
            foreach (var mf in p.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                s_coreMesh = mf.sharedMesh;
                Vector3 sz = s_coreMesh.bounds.size;
                s_coreSize = Mathf.Max(0.05f, Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)));
                size = s_coreSize;
                return s_coreMesh;
            }
        }
        return null;
    }

    /// <summary>
    /// Smoke and glow are cached separately. All donors are scanned, and shaders with Alpha or
    /// Transparent in the name rank 3, Add ranks 2 and others rank 1. Because a strict &gt; is
    /// used, the first material with the top rank wins.
    /// </summary>
    internal static Material CloudMat(bool smoke)
    {
        if (smoke && s_smoke != null) return s_smoke;
        if (!smoke && s_glow != null) return s_glow;
        Material best = null;
        int bestRank = -1;
        string from = null;
        foreach (var nm in MagiaZywiolaki970Rules.AirCloudDonors)
        {
            GameObject p = null;
            try { p = PrefabManager.Instance.GetPrefab(nm); }
            catch (Exception e) { MagiaLog.Site("Chaos4156.Donor " + nm, e); }
            if (p == null) continue;
            foreach (var pr in p.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var mat = pr != null ? pr.sharedMaterial : null;
                if (mat == null || mat.shader == null) continue;
                var sn = mat.shader.name ?? "";
                // Empty, Standard and InternalError shaders are skipped, so those are never
                // chosen.
                if (sn.Length == 0 || sn.StartsWith("Standard", StringComparison.Ordinal)
                    || sn.IndexOf("InternalError", StringComparison.Ordinal) >= 0) continue;
                int rank = sn.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0
                        || sn.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0 ? 3
                    : sn.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 1;
                if (rank > bestRank) { bestRank = rank; best = mat; from = nm; }
            }
        }
        if (best == null) return null;
        var m = new Material(best) { name = smoke ? "MR4156_DymChaosu" : "MR4156_PoswiataChaosu" };
        // Smoke gets a dark tint at 0.75 alpha and glow a violet tint at 0.55, applied through
        // _Color and _TintColor where the shader has them.
        Color c = smoke ? new Color(0.05f, 0.02f, 0.08f, 0.75f) : new Color(0.45f, 0.08f, 0.75f, 0.55f);
        if (m.HasProperty("_Color")) m.color = c;
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
        CloudFrom = from;
        if (smoke) s_smoke = m; else s_glow = m;
        return m;
    }

    /// <summary>
    /// Names of the donor sources the cached materials were taken from; null until the matching
    /// material is built.
    /// </summary>
    internal static string CoreFrom, CloudFrom;
}

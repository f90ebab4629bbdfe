/*
 * Builds elemental creatures, their drop materials and status effects, plus the procedural
 * textures and cached materials their visuals use, on top of vanilla prefabs through Jotunn and a
 * Harmony prefix. Bind creates admin-only config entries, and Register adds Polish and English
 * translation tokens and subscribes OnVanilla to the vanilla-prefabs event. OnVanilla runs its
 * body once: it loads embedded GLB meshes and icons, finds a game rock mesh, patches Damage
 * methods, creates status effects, and then clones item prefabs and creature prefabs from base
 * prefabs. LoadAssets has to run before MakeEffects and MakeItem, because both read the Icons
 * dictionary it fills. Meshes, Icons, RockMesh and the material cache are static state that other
 * code reads after this setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace MagiaRuniczna
{
    /// <summary>
    /// All state here is static, so it is shared by every caller and set up at most once for each
    /// run of the game.
    /// </summary>
    internal static class MagiaZywiolaki970
    {
        /// <summary>
        /// The fields named V4 are bound to keys ending in V5. BepInEx stores values per section
        /// and key, so a new key name starts from the new default instead of a value already saved
        /// in an existing profile.
        /// </summary>
        internal static ConfigEntry<bool> s_wild; internal static ConfigEntry<float> s_chance, s_minutes, s_chanceV3, s_minutesV3, s_chanceV4, s_minutesV4; // 0.40.989 żywiołaki dziko bez burzy, szansa i odstęp; 0.42.38 nowy V4, bo stary 15/25 nie zmieniał się na istniejących profilach
        /// <summary>
        /// These are counted in OnVanilla and only reported in its log line. A prefab that already
        /// existed also counts, because MakeItem and MakeCreature return true for it.
        /// </summary>
        internal static int Made, ItemsMade;
        /// <summary>
        /// These are assigned by MakeEffects and stay null until OnVanilla has run successfully.
        /// </summary>
        internal static StatusEffect SeSlow1, SeSlow2, SeExhaust;
        /// <summary>
        /// This guards OnVanilla so that loading, patching and prefab creation happen only once,
        /// even if the event fires again.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Each entry is admin-only through ConfigurationManagerAttributes. If binding throws, the
        /// error is logged and later fields stay null, so readers have to handle null (OnVanilla
        /// treats a null s_wild as enabled).
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            try
            {
                s_wild = cfg.Bind("Zywiolaki", "ZywiolakiWDziczy", true, new BepInEx.Configuration.ConfigDescription("0.40.988: Żywiołaki pojawiają się dziko w każdej krainie, za dnia i w nocy, bez wymogu burzy. Wyłączenie działa po ponownym uruchomieniu gry. Przywołanie w Studni Odyna działa zawsze.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                // Chances are given in percent, not as fractions, so 20 means a one-in-five draw.
                s_chance = cfg.Bind("Zywiolaki", "ZywiolakiSzansaV2", 20f, new BepInEx.Configuration.ConfigDescription("0.40.988: szansa przy każdym losowaniu, w procentach. Zenon: od 15 do 25. Domyślnie 20. Działa po ponownym uruchomieniu gry.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_minutes = cfg.Bind("Zywiolaki", "ZywiolakiOdstepMinutV2", 18f, new BepInEx.Configuration.ConfigDescription("0.40.988: dawny odstęp SpawnSystem (już nieużywany). Zostawiony, żeby stary zapis konfiguracji nie zniknął. Liczy się ZywiolakiOdstepMinutV4.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_chanceV3 = cfg.Bind("Zywiolaki", "ZywiolakiSzansaV3", 15f, new BepInEx.Configuration.ConfigDescription("0.40.989: dawna szansa (15%). Zostawiona, żeby stary zapis nie zniknął. Liczy się ZywiolakiSzansaV4.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                s_minutesV3 = cfg.Bind("Zywiolaki", "ZywiolakiOdstepMinutV3", 25f, new BepInEx.Configuration.ConfigDescription("0.40.989: dawny odstęp (25 min). Zostawiony, żeby stary zapis nie zniknął. Liczy się ZywiolakiOdstepMinutV4.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                // The field is s_chanceV4 but the key is ZywiolakiSzansaV5, with a default of 35
                // percent per draw for each player.
                s_chanceV4 = cfg.Bind("Zywiolaki", "ZywiolakiSzansaV5", 35f, new BepInEx.Configuration.ConfigDescription("0.42.37: szansa jednego losowania na gracza, w procentach. Zenon: więcej (35). Dawniej 25. Nowy klucz V4, bo stary V3 zostawał na 15. Działa od razu, bez ponownego uruchamiania.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                // The default of 12 is read as minutes between draws for each player, matching the
                // key's description.
                s_minutesV4 = cfg.Bind("Zywiolaki", "ZywiolakiOdstepMinutV5", 12f, new BepInEx.Configuration.ConfigDescription("0.42.37: co ile minut jedno losowanie na gracza (12). Dawniej 15. Nowy klucz V4, bo stary V3 zostawał na 25. Działa od razu.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            }
            catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Bind", ex); }
        }
        /// <summary>
        /// Translations are added before prefabs exist, so the tokens written into item, creature
        /// and effect names later can resolve in both languages.
        /// </summary>
        internal static void Register()
        {
            try
            {
                var loc = LocalizationManager.Instance.GetLocalization();
                var pl = new Dictionary<string, string>();
                var en = new Dictionary<string, string>();
                // Each spec yields three tokens: the creature name, the drop item name, and the
                // item description with a "_desc" suffix. MakeItem writes the same description
                // token into m_description, so the two places must stay in step.
                foreach (var s in MagiaZywiolaki970Rules.All)
                {
                    pl[MagiaZywiolaki970.Tok(s)] = s.Pl;            en[MagiaZywiolaki970.Tok(s)] = s.En;
                    pl[MagiaZywiolaki970.ItemTok(s)] = s.DropPl;    en[MagiaZywiolaki970.ItemTok(s)] = s.DropEn;
                    pl[MagiaZywiolaki970.ItemTok(s)+"_desc"] = s.DropDescPl; en[MagiaZywiolaki970.ItemTok(s)+"_desc"] = s.DropDescEn;
                }
                // Both slow effects share this one token, so they show the same name and tooltip
                // in game.
                pl["$se_mr970_lod"] = "Lodowe spowolnienie";
                en["$se_mr970_lod"] = "Ice slow";
                pl["$se_mr970_wyczerpanie"] = "Wyczerpanie";
                en["$se_mr970_wyczerpanie"] = "Exhaustion";
                loc.AddTranslation("Polish", pl);
                // The English table is built by MagiaLoc951.EnglishTable from both dictionaries,
                // not from the en dictionary alone.
                loc.AddTranslation("English", MagiaLoc951.EnglishTable(pl, en));
                // OnVanilla unsubscribes itself as its first step, so this subscription fires it
                // once.
                PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
            }
            catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Register", ex); }
        }
        // Żywiołak Ognia zadaje obrażenia (Damage na WearNTear/Destructible/TreeBase/TreeLog/MineRock/MineRock5)
        // tylko budowlom, których materiał się pali (MagiaZywiolaki970Rules.FireBurnsMaterial).
        private static HarmonyLib.Harmony s_h;
        /// <summary>
        /// A non-null s_h means the patches are already applied, which keeps Damage from getting a
        /// duplicate prefix. Each of the six types is patched on its Damage(HitData) overload; a
        /// type without that method only logs a warning and the loop continues.
        /// </summary>
        private static void PatchFireOnlyWood()
        {
            if (s_h != null) return;
            s_h = new HarmonyLib.Harmony("magiaruniczna.zywiolaki970");
            var pre = new HarmonyLib.HarmonyMethod(typeof(MagiaZywiolaki970), nameof(FireOnlyWoodPre));
            var types = new[] { typeof(WearNTear), typeof(Destructible), typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5) };
            foreach (var t in types)
            {
                var m = HarmonyLib.AccessTools.Method(t, "Damage", new[] { typeof(HitData) });
                if (m != null) s_h.Patch(m, prefix: pre);
                else MagiaRunicznaPlugin.Log?.LogWarning("Żywiołaki 970: brak " + t.Name + ".Damage");
            }
        }
        /// <summary>
        /// As a Harmony prefix, returning false skips the original Damage and returning true lets
        /// it run. Any hit without an attacker, or from an attacker without a MagiaZywiolak970
        /// component or not of Fire kind, is left alone. For a Fire attacker, a WearNTear takes
        /// damage only if FireBurnsMaterial accepts its material name. Every other patched type
        /// (trees, logs, rocks, destructibles) returns false, so a Fire elemental striking a tree
        /// does no damage to it. An exception returns true, so errors never block normal damage.
        /// </summary>
        private static bool FireOnlyWoodPre(object __instance, HitData hit)
        {
            try
            {
                if (hit == null || !hit.HaveAttacker()) return true;
                var a = hit.GetAttacker();
                if (a == null) return true;
                var z = a.GetComponent<MagiaZywiolak970>();
                if (z == null || z.KindId != (int)MagiaZywiolaki970Rules.Kind.Fire) return true;
                var wnt = __instance as WearNTear;
                if (wnt != null) return MagiaZywiolaki970Rules.FireBurnsMaterial(wnt.m_materialType.ToString());
                return false;
            }
            catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.FireOnlyWood", ex); return true; }
        }
        /// <summary>
        /// Replace removes every occurrence of "MagiaRuniczna_", not only a leading one, and the
        /// result is lowercased. For example, a prefab named MagiaRuniczna_Abc gives the token
        /// $mr970_abc.
        /// </summary>
        internal static string Tok(MagiaZywiolaki970Rules.Spec s)     { return "$mr970_" + s.Prefab.Replace("MagiaRuniczna_", "").ToLowerInvariant(); }
        /// <summary>
        /// This is built the same way from DropPrefab. Register and MakeItem both call it, so they
        /// always agree on the item token.
        /// </summary>
        internal static string ItemTok(MagiaZywiolaki970Rules.Spec s) { return "$item_mr970_" + s.DropPrefab.Replace("MagiaRuniczna_", "").ToLowerInvariant(); }
        private static void OnVanilla()
        {
            // Unsubscribing first, together with s_hooked, keeps a second firing of the event from
            // rebuilding prefabs.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_hooked) return;
            s_hooked = true;
            // Each step has its own try, so a failed asset load or patch is logged and the later
            // steps still run, only with fewer icons or meshes available.
            try { LoadAssets(); } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Assets", ex); }
            try { FindRock(); } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Rock", ex); }
            try { PatchFireOnlyWood(); } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Patch", ex); }
            try { MakeEffects(); } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Se", ex); }
            // All items are made in a separate loop before any creature. One spec failing is
            // logged with its prefab name and does not stop the others.
            foreach (var s in MagiaZywiolaki970Rules.All) { try { if (MakeItem(s)) ItemsMade++; } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Item " + s.DropPrefab, ex); } }
            foreach (var s in MagiaZywiolaki970Rules.All) { try { if (MakeCreature(s)) Made++; } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Creature " + s.Prefab, ex); } }
            // A null s_wild is reported as enabled, matching how a failed Bind leaves it.
            // Meshes.Count counts only the specs whose GLB loaded.
            MagiaRunicznaPlugin.Log?.LogInfo("Żywiołaki 970: stwory " + Made + "/4, materiały " + ItemsMade + "/4, bryły " + Meshes.Count + "/4, dzikie spawny " + (s_wild == null || s_wild.Value ? "włączone" : "wyłączone"));
        }
        /// <summary>
        /// Reads the embedded resource "MagiaRuniczna.Zywiolaki970." plus the file name into a byte
        /// array. It returns null when the stream is missing or reading throws, and every caller
        /// checks for that null.
        /// </summary>
        internal static byte[] Res(string file)
        {
            try
            {
                using (var st = MagiaZasoby.Open("MagiaRuniczna.Zywiolaki970." + file))
                {
                    if (st == null) return null;
                    var ms = new MemoryStream(); st.CopyTo(ms); return ms.ToArray();
                }
            }
            catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Res " + file, ex); return null; }
        }
        /// <summary>
        /// Both dictionaries are keyed by the creature prefab name, not by file name. Meshes maps
        /// it to (part name, mesh) pairs and Icons to the sprite that items and effects reuse.
        /// </summary>
        internal static readonly Dictionary<string, List<KeyValuePair<string, Mesh>>> Meshes = new Dictionary<string, List<KeyValuePair<string, Mesh>>>();
        internal static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// A spec whose GLB is missing or fails to parse is skipped with continue, so its icon is
        /// not loaded either. Parts whose mesh conversion returns null are dropped, and a null part
        /// name becomes an empty string.
        /// </summary>
        private static void LoadAssets()
        {
            foreach (var s in MagiaZywiolaki970Rules.All)
            {
                var glb = Res(s.Glb); var parts = glb != null ? MagiaTeczoweGlb960.FromBytes(glb, s.Glb) : null;
                if (parts == null) { MagiaRunicznaPlugin.Log?.LogWarning("Żywiołaki 970: brak bryły " + s.Glb); continue; }
                var list = new List<KeyValuePair<string, Mesh>>();
                foreach (var p in parts) { var m = MagiaTeczoweGlb960.ToMesh(p); if (m != null) list.Add(new KeyValuePair<string, Mesh>(p.Name ?? "", m)); }
                Meshes[s.Prefab] = list;
                var ib = Res(s.Icon);
                if (ib != null)
                {
                    // The 4x4 size is only a starting size, because LoadImage replaces the
                    // texture's size and contents with the decoded image.
                    var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    // LoadImage is looked up by its exact (Texture2D, byte[]) signature. If it is
                    // not found or decoding returns false, that prefab gets no entry in Icons and
                    // its items and effects keep whatever icon they had.
                    var mi = typeof(UnityEngine.ImageConversion).GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]) }, null);
                    // The sprite covers the whole texture, has a centered pivot, and uses 100
                    // pixels per unit.
                    if (mi != null && (bool)mi.Invoke(null, new object[] { t, ib })) { t.name = "MR970_" + s.Icon; Icons[s.Prefab] = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f); }
                }
            }
        }
        /// <summary>
        /// Both slows last 4 seconds and cut speed by 30% and 50%; exhaustion lasts 6 seconds and
        /// scales stamina regen by 0.8, which is 20% slower. They borrow the Water and Air creature
        /// icons.
        /// </summary>
        private static void MakeEffects()
        {
            SeSlow1 = Se("SE_MR970_Lod1", "$se_mr970_lod", 4f, MagiaZywiolaki970Rules.Kind.Water, s => { s.m_speedModifier = -0.30f; });
            SeSlow2 = Se("SE_MR970_Lod2", "$se_mr970_lod", 4f, MagiaZywiolaki970Rules.Kind.Water, s => { s.m_speedModifier = -0.50f; });
            SeExhaust = Se("SE_MR970_Wyczerpanie", "$se_mr970_wyczerpanie", 6f, MagiaZywiolaki970Rules.Kind.Air, s => { s.m_staminaRegenMultiplier = 0.80f; s.m_staminaDrainPerSec = MagiaZywiolaki970Rules.ExhaustDrainPerSec(); });
        }
        /// <summary>
        /// The name and tooltip are set to the same token. The icon comes from Icons through the
        /// spec of the given kind, and is left unset if that icon did not load. The set callback
        /// runs before AddStatusEffect, so the registered effect already carries its modifiers.
        /// </summary>
        private static StatusEffect Se(string name, string tok, float ttl, MagiaZywiolaki970Rules.Kind icon, System.Action<SE_Stats> set)
        {
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = name; se.m_name = tok; se.m_tooltip = tok; se.m_ttl = ttl;
            if (Icons.TryGetValue(MagiaZywiolaki970Rules.Get(icon).Prefab, out var sp)) se.m_icon = sp;
            set(se); ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            return se;
        }
        private static bool MakeItem(MagiaZywiolaki970Rules.Spec s)
        {
            // An existing prefab is treated as success and left untouched, so a second run neither
            // clones nor retints it.
            if (PrefabManager.Instance.GetPrefab(s.DropPrefab) != null) return true;
            var go = PrefabManager.Instance.CreateClonedPrefab(s.DropPrefab, s.DropBase); if (go == null) return false;
            var item = go.GetComponent<ItemDrop>(); if (item == null) return false;
            var sh = item.m_itemData.m_shared;
            sh.m_name = ItemTok(s); sh.m_description = ItemTok(s) + "_desc";
            // Every drop is a stackable material: stacks of 50, weight 1, value 0, and allowed
            // through portals.
            sh.m_itemType = ItemDrop.ItemData.ItemType.Material; sh.m_maxStackSize = 50; sh.m_weight = 1f; sh.m_value = 0; sh.m_teleportable = true;
            if (Icons.TryGetValue(s.Prefab, out var sp)) sh.m_icons = new[] { sp };
            var col = Tint(s.Kind);
            // Each shared material, including those on inactive children, is replaced by a copy
            // before tinting, so the base prefab's materials are not recolored. Emission is set to
            // 60% of the tint; for Fire, (1, 0.45, 0.10) gives (0.6, 0.27, 0.06).
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var m = r.sharedMaterials;
                for (int i = 0; i < m.Length; i++)
                {
                    if (m[i] == null) continue;
                    var nm = new Material(m[i]); nm.name = "MR970_" + s.DropPrefab + "_" + i;
                    if (nm.HasProperty("_Color")) nm.color = col;
                    if (nm.HasProperty("_EmissionColor")) { nm.EnableKeyword("_EMISSION"); nm.SetColor("_EmissionColor", col * 0.6f); }
                    m[i] = nm;
                }
                r.sharedMaterials = m;
            }
            ItemManager.Instance.AddItem(new CustomItem(go, false));
            return true;
        }
        /// <summary>
        /// Fire, Water and Air have their own colors, and every other kind falls through to the
        /// brown default.
        /// </summary>
        internal static Color Tint(MagiaZywiolaki970Rules.Kind k)
        {
            switch (k)
            {
                case MagiaZywiolaki970Rules.Kind.Fire: return new Color(1f, 0.45f, 0.10f);
                case MagiaZywiolaki970Rules.Kind.Water: return new Color(0.55f, 0.85f, 1.00f);
                case MagiaZywiolaki970Rules.Kind.Air: return new Color(0.75f, 0.72f, 1.00f);
                default: return new Color(0.62f, 0.50f, 0.36f);
            }
        }
        private static bool MakeCreature(MagiaZywiolaki970Rules.Spec s)
        {
            // An existing creature prefab counts as made and is not changed. A missing base prefab
            // logs a warning and returns false.
            if (PrefabManager.Instance.GetPrefab(s.Prefab) != null) return true;
            var go = PrefabManager.Instance.CreateClonedPrefab(s.Prefab, s.Base);
            if (go == null) { MagiaRunicznaPlugin.Log?.LogWarning("Żywiołaki 970: brak bazy " + s.Base); return false; }
            var ch = go.GetComponent<Character>(); if (ch == null) return false;
            ch.m_name = Tok(s); ch.m_health = s.Hp; ch.m_boss = false;
            // Faction comes from the spec string by Enum.Parse. If the name does not parse, the
            // error is logged and the clone keeps the base creature's faction.
            try { ch.m_faction = (Character.Faction)System.Enum.Parse(typeof(Character.Faction), s.Faction); } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.Faction", ex); }
            // Walk speed is 60% of the base speed, so a Speed of 5 gives a walk speed of 3. Flying
            // specs reuse Speed and RunSpeed as their slow and fast flight speeds.
            ch.m_speed = s.Speed; ch.m_walkSpeed = s.Speed * 0.6f; ch.m_runSpeed = s.RunSpeed;
            if (s.Flying) { ch.m_flying = true; ch.m_flySlowSpeed = s.Speed; ch.m_flyFastSpeed = s.RunSpeed; }
            ch.m_damageModifiers = Mods(s.Kind);
            // Only the Fire kind tolerates fire, while every kind tolerates water and smoke.
            ch.m_tolerateFire = s.Kind == MagiaZywiolaki970Rules.Kind.Fire;
            ch.m_tolerateWater = true; ch.m_tolerateSmoke = true;
            // Breeding and taming components are removed immediately, so they are already gone
            // when the prefab is registered.
            foreach (var c in go.GetComponentsInChildren<Procreation>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in go.GetComponentsInChildren<Tameable>(true)) UnityEngine.Object.DestroyImmediate(c);
            // The base creature's drop list is cleared, and the drops come instead from the
            // DropConfigs passed to CreatureManager below.
            var drop = go.GetComponent<CharacterDrop>(); if (drop != null) drop.m_drops = new List<CharacterDrop.Drop>();
            var ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_attackPlayerObjects = false;
                // avoidWater ends up true only for kinds other than Water, Air and Fire.
                ai.m_avoidFire = false; ai.m_afraidOfFire = false; ai.m_avoidWater = (s.Kind == MagiaZywiolaki970Rules.Kind.Water || s.Kind == MagiaZywiolaki970Rules.Kind.Air || s.Kind == MagiaZywiolaki970Rules.Kind.Fire) ? false : true;
                ai.m_fleeIfNotAlerted = false; ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                // With hunting off and a view range of 30, a view angle of 220 and a hearing range
                // of 20, the creature reacts to what it notices instead of seeking players out.
                ai.m_enableHuntPlayer = false;
                ai.m_viewRange = 30f; ai.m_viewAngle = 220f; ai.m_hearRange = 20f; ai.m_canBeAlerted = true;
                // Flight is held between 0.3 and 1.2 above the ground, with random flying turned
                // off.
                if (s.Flying) { ai.m_flyAltitudeMin = 0.30f; ai.m_flyAltitudeMax = 1.20f; ai.m_randomFly = false; }
                if (s.Kind == MagiaZywiolaki970Rules.Kind.Water) ai.m_avoidLand = false;
            }
            // Renderers, lights and particle emission of the base creature are all switched off,
            // so none of its look shows; nothing in this method draws a replacement.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true)) { var em = p.emission; em.enabled = false; }
            // Each default weapon is cloned under a per-kind name (original name + "_MR970_" +
            // kind number), or the existing clone is reused, so kinds that share a base weapon get
            // separate damage values. If a clone cannot be made or has no ItemDrop, the original
            // weapon is kept in the list.
            var hum = go.GetComponent<Humanoid>();
            if (hum != null && hum.m_defaultItems != null)
            {
                var list = new List<GameObject>();
                for (int i = 0; i < hum.m_defaultItems.Length; i++)
                {
                    var oldWeapon = hum.m_defaultItems[i]; if (oldWeapon == null) continue;
                    var weaponPrefab = oldWeapon.name + "_MR970_" + ((int)s.Kind).ToString();
                    var clonedWeapon = PrefabManager.Instance.GetPrefab(weaponPrefab) ?? PrefabManager.Instance.CreateClonedPrefab(weaponPrefab, oldWeapon);
                    var weaponItemDrop = clonedWeapon != null ? clonedWeapon.GetComponent<ItemDrop>() : null; if (weaponItemDrop == null) { list.Add(oldWeapon); continue; }
                    var weaponItem = weaponItemDrop.m_itemData.m_shared;
                    // The damage type follows the kind through Melee. The push force and the AI
                    // interval between attacks come straight from the spec.
                    weaponItem.m_damages = Melee(s.Kind, s.MeleeDmg); weaponItem.m_attackForce = s.MeleePush; weaponItem.m_aiAttackInterval = s.MeleeCd;
                    try { ItemManager.Instance.AddItem(new CustomItem(clonedWeapon, false)); } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.AtkItem", ex); }
                    list.Add(clonedWeapon);
                }
                hum.m_defaultItems = list.ToArray();
                // Random weapons are cleared, so the creature only ever uses the rebuilt default
                // list.
                hum.m_randomWeapon = new GameObject[0];
            }
            // The kind number stored here is what FireOnlyWoodPre reads to recognize a Fire
            // elemental.
            go.AddComponent<MagiaZywiolak970>().KindId = (int)s.Kind;
            var ccfg = new CreatureConfig { Name = Tok(s) };
            try { ccfg.Faction = ch.m_faction; } catch (System.Exception ex) { MagiaLog.Site("Zywiolaki970.CfgFaction", ex); }
            // The rule chances are fractions and DropConfig expects percent, so a chance of 0.25
            // becomes 25. LevelMultiplier is off, so higher creature levels do not raise drop
            // amounts.
            ccfg.DropConfigs = MagiaZywiolaki970Rules.Drops(s.Kind).Select(d => new DropConfig { Item = d.Item, MinAmount = d.Min, MaxAmount = d.Max, Chance = d.Chance * 100f, LevelMultiplier = false }).ToArray();
            // The creature is registered with no spawn entries from this config.
            ccfg.SpawnConfigs = new SpawnConfig[0];
            CreatureManager.Instance.AddCreature(new CustomCreature(go, false, ccfg));
            return true;
        }
        /// <summary>
        /// Fire deals all of d as fire. Water deals d as blunt plus a fixed 8 frost, so d = 20
        /// gives 20 blunt and 8 frost. Air and every other kind deal d as blunt only.
        /// </summary>
        private static HitData.DamageTypes Melee(MagiaZywiolaki970Rules.Kind k, float d)
        {
            HitData.DamageTypes dt = new HitData.DamageTypes();
            switch (k) { case MagiaZywiolaki970Rules.Kind.Fire: dt.m_fire = d; break; case MagiaZywiolaki970Rules.Kind.Water: dt.m_blunt = d; dt.m_frost = 8f; break; case MagiaZywiolaki970Rules.Kind.Air: dt.m_blunt = d; break; default: dt.m_blunt = d; break; }
            return dt;
        }
        /// <summary>
        /// The struct starts at its default values, so any damage type a case does not set keeps
        /// the enum's default modifier. Poison immunity is set in all four branches.
        /// </summary>
        private static HitData.DamageModifiers Mods(MagiaZywiolaki970Rules.Kind k)
        {
            HitData.DamageModifiers m = new HitData.DamageModifiers();
            switch (k)
            {
                case MagiaZywiolaki970Rules.Kind.Fire: m.m_fire = HitData.DamageModifier.Immune; m.m_frost = HitData.DamageModifier.VeryWeak; m.m_poison = HitData.DamageModifier.Immune; m.m_spirit = HitData.DamageModifier.Normal; break;
                case MagiaZywiolaki970Rules.Kind.Water: m.m_frost = HitData.DamageModifier.Immune; m.m_pierce = HitData.DamageModifier.Resistant; m.m_fire = HitData.DamageModifier.Weak; m.m_lightning = HitData.DamageModifier.Weak; m.m_poison = HitData.DamageModifier.Immune; break;
                case MagiaZywiolaki970Rules.Kind.Air: m.m_pierce = HitData.DamageModifier.Resistant; m.m_lightning = HitData.DamageModifier.Immune; m.m_blunt = HitData.DamageModifier.Weak; m.m_frost = HitData.DamageModifier.Weak; m.m_poison = HitData.DamageModifier.Immune; break;
                default: m.m_pierce = HitData.DamageModifier.VeryResistant; m.m_slash = HitData.DamageModifier.VeryResistant; m.m_blunt = HitData.DamageModifier.Weak; m.m_pickaxe = HitData.DamageModifier.Weak; m.m_poison = HitData.DamageModifier.Immune; break;
            }
            return m;
        }
        // Chmura żywiołaka Powietrza: materiał cząsteczek pożyczony z prefabów gry.
        private static UnityEngine.Material s_gameCloud;
        /// <summary>
        /// This holds the name of the donor prefab and is set only when copying its material
        /// succeeded.
        /// </summary>
        internal static string GameCloudFrom;
        /// <summary>
        /// Returns the cached copy once one exists. Otherwise it scans the particle renderers of
        /// each prefab in AirCloudDonors and ranks shaders: 3 for alpha or transparent, 2 for
        /// additive, 1 for anything else. Empty, Standard, "Standard ..." and InternalError shaders
        /// are skipped. A candidate replaces the current one only with a strictly higher rank, so
        /// the first material found at the best rank wins. For example, an alpha-blended material
        /// found first is kept over a later additive one.
        /// </summary>
        internal static UnityEngine.Material GameCloudMat()
        {
            if (s_gameCloud != null) return s_gameCloud;
            Material donor = null; string from = null; int donorRank = -1;
            for (int d = 0; d < MagiaZywiolaki970Rules.AirCloudDonors.Length; d++)
            {
                GameObject g = null;
                try { g = PrefabManager.Instance.GetPrefab(MagiaZywiolaki970Rules.AirCloudDonors[d]); } catch (Exception ex) { MagiaLog.Site("Zyw995.Dawca " + MagiaZywiolaki970Rules.AirCloudDonors[d], ex); }
                if (g == null) continue;
                var rs = g.GetComponentsInChildren<ParticleSystemRenderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Material m = rs[i] != null ? rs[i].sharedMaterial : null;
                    if (m == null || m.shader == null) continue;
                    string sh = m.shader.name ?? "";
                    if (sh.Length == 0 || sh == "Standard" || sh.StartsWith("Standard ", StringComparison.Ordinal) || sh.IndexOf("InternalError", StringComparison.Ordinal) >= 0) continue;
                    int rank = 1;
                    if (sh.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0 || sh.IndexOf("Transparent", StringComparison.OrdinalIgnoreCase) >= 0) rank = 3;
                    else if (sh.IndexOf("Add", StringComparison.OrdinalIgnoreCase) >= 0) rank = 2;
                    if (rank <= donorRank) continue;
                    donorRank = rank; donor = m; from = MagiaZywiolaki970Rules.AirCloudDonors[d];
                }
            }
            // Nothing is cached when no donor is found, so the next call scans the prefabs again.
            if (donor == null) return null;
            // A copy is made instead of using the donor material directly, so the game's own
            // effect stays unchanged.
            try { s_gameCloud = new Material(donor) { name = "MR995_ChmuraGry" }; GameCloudFrom = from; MagiaRunicznaPlugin.Log?.LogInfo("Żywiołaki 970: chmury Powietrza z " + from + ", shader " + (donor.shader != null ? donor.shader.name : "?")); }
            catch (Exception ex) { MagiaLog.Site("Zyw995.ChmuraMat", ex); }
            return s_gameCloud;
        }
        private static Texture2D s_cloud;
        /// <summary>
        /// Builds a 128x128 cloud sprite with mipmaps once and caches it. Pixel centers are mapped
        /// to [-1, 1], and r is the distance from the texture center.
        /// </summary>
        internal static Texture2D CloudTex()
        {
            if (s_cloud != null) return s_cloud;
            int n = 128;
            var tx = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "MR970_chmura" };
            tx.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    float dx = u * 2f - 1f, dy = v * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // suma czterech oktaw szumu Perlina
                    float f = 0f, amp = 0.5f, freq = 3f;
                    // The amplitudes are 0.5, 0.25, 0.125 and 0.0625, and the frequencies are 3,
                    // 6, 12 and 24. The fixed offsets make the texture come out the same on every
                    // run.
                    for (int o = 0; o < 4; o++) { f += amp * Mathf.PerlinNoise(u * freq + 11.3f, v * freq + 7.1f); amp *= 0.5f; freq *= 2f; }
                    // The radial term is 1 for r up to about 0.33 and reaches 0 at about 0.87, so
                    // the corners are transparent. The noise term is 0 for f up to about 0.147 and
                    // 1 from about 0.735, which leaves holes in thin areas.
                    float a = Mathf.Clamp01((1f - r * 1.15f) * 1.6f) * Mathf.Clamp01(f * 1.7f - 0.25f);
                    // Brightness goes from 1.0 at the bottom row (v near 0) to 0.78 at the top, a
                    // slight shading from below.
                    float shade = 0.78f + 0.22f * (1f - v);
                    tx.SetPixel(x, y, new Color(shade, shade, shade, a));
                }
            // The texture is applied with mipmaps generated and the pixels kept readable.
            tx.Apply(true, false); s_cloud = tx; return tx;
        }

        // Kamień żywiołaka Ziemi: siatka i materiały z pierwszego pasującego prefabu skały z gry.
        internal static Mesh RockMesh;
        /// <summary>
        /// RockMats holds the renderer's shared materials from the game prefab. s_rockSrc lists
        /// candidate prefabs in order of preference, and s_rockSize keeps the mesh bounds for
        /// scaling in RockPiece.
        /// </summary>
        internal static Material[] RockMats;
        private static readonly string[] s_rockSrc = { "Pickable_Stone", "rock4_forest", "Rock_3", "Rock_4", "rock2_heath", "Rock_7" };
        private static Vector3 s_rockSize = Vector3.one;
        /// <summary>
        /// Takes the first listed prefab that exists and, inside it, the first mesh filter that has
        /// a mesh, a renderer with materials and at most 6000 vertices. If none qualifies, RockMesh
        /// stays null and RockPiece returns null.
        /// </summary>
        private static void FindRock()
        {
            foreach (var src in s_rockSrc)
            {
                var p = PrefabManager.Instance.GetPrefab(src); if (p == null) continue;
                foreach (var mf in p.GetComponentsInChildren<MeshFilter>(true))
                {
                    var mr = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || mr == null || mr.sharedMaterials == null || mr.sharedMaterials.Length == 0) continue;
                    if (mf.sharedMesh.vertexCount > 6000) continue;
                    RockMesh = mf.sharedMesh; RockMats = mr.sharedMaterials; s_rockSize = mf.sharedMesh.bounds.size;
                    MagiaRunicznaPlugin.Log?.LogInfo("Żywiołaki 970: kamień Ziemi z " + src + "/" + mf.name + " (" + RockMesh.vertexCount + " wierzch., shader " + (RockMats[0] != null && RockMats[0].shader != null ? RockMats[0].shader.name : "?") + ")");
                    return;
                }
            }
            MagiaRunicznaPlugin.Log?.LogWarning("Żywiołaki 970: brak kamienia z gry dla Ziemi");
        }
        /// <summary>
        /// Creates a child object that renders the game rock, scaled so its largest bounds
        /// dimension equals size. For example, bounds of (2, 1, 0.5) with a size of 0.5 give a
        /// scale of 0.25.
        /// </summary>
        internal static Transform RockPiece(Transform parent, string name, float size, int i)
        {
            if (RockMesh == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = RockMesh;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterials = RockMats;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            // The floor of 0.01 keeps an empty bounds box from causing a division by zero.
            float dim = Mathf.Max(0.01f, Mathf.Max(s_rockSize.x, Mathf.Max(s_rockSize.y, s_rockSize.z)));
            // wide is |(1.2, 0.8, 1)| / 1.6 = sqrt(3.08) / 1.6, about 1.097, so pieces with index
            // 0, 3, 6 and so on come out about 10% larger.
            var wide = new Vector3(1.2f, 0.8f, 1f).magnitude / 1.6f;
            go.transform.localScale = Vector3.one * (size / dim) * (i % 3 == 0 ? wide : 1f);
            return go.transform;
        }
        // miękka, okrągła plamka o gładkiej krawędzi
        private static Texture2D s_soft;
        /// <summary>
        /// Builds a 64x64 white texture without mipmaps once and caches it. Only alpha varies: it
        /// is 1 at the center and 0 from radius 1 outward, so the corners are fully transparent.
        /// </summary>
        internal static Texture2D Soft()
        {
            if (s_soft != null) return s_soft;
            int n = 64;
            var tx = new Texture2D(n, n, TextureFormat.RGBA32, false) { name = "MR970_miekki" };
            tx.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Traced values: r = 0.5 gives a = 0.5 and then 0.5, while r = 0.75 gives a =
                    // 0.25 and then about 0.156.
                    float a = Mathf.Clamp01(1f - r);
                    a = a * a * (3f - 2f * a); // smoothstep
                    tx.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tx.Apply(false, false);
            s_soft = tx; return tx;
        }
        /// <summary>
        /// The cache is keyed only by key, so a later call with the same key but other colors gets
        /// the first material back unchanged.
        /// </summary>
        private static readonly Dictionary<string, Material> s_mats = new Dictionary<string, Material>();
        internal static Material Mat(string key, int mode, Color c, Color emis, bool soft = false) { return Mat(key, mode, c, emis, soft, null); }
        /// <summary>
        /// Mode 0 gives an opaque Standard material, mode 1 an additive particle material, and any
        /// other mode an alpha-blended one. Each has fallbacks that end at Sprites/Default. A
        /// cached entry whose material has been destroyed fails the null check and is rebuilt.
        /// </summary>
        internal static Material Mat(string key, int mode, Color c, Color emis, bool soft, Texture2D tex)
        {
            if (s_mats.TryGetValue(key, out var m) && m != null) return m;
            Shader sh = null;
            if (mode == 0) sh = Shader.Find("Standard");
            else if (mode == 1) sh = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Standard Unlit");
            else sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            m = new Material(sh) { name = "MR970_" + key };
            if (mode == 0)
            {
                m.color = c;
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.15f);
                // Emission is turned on only when some component of emis is above 0.001, so
                // passing Color.black leaves it off.
                if (emis.maxColorComponent > 0.001f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emis); }
            }
            else
            {
                // Additive materials get their RGB tint halved; for example, (1, 0.32, 0.04, 0.55)
                // becomes (0.5, 0.16, 0.02, 0.55).
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", mode == 1 ? new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a) : c);
                if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                // An explicit texture takes priority over the soft spot texture, and neither is
                // applied if the shader has no _MainTex.
                if (tex != null && m.HasProperty("_MainTex")) m.mainTexture = tex;
                else if (soft && m.HasProperty("_MainTex")) m.mainTexture = Soft();
                // 3000 is the transparent queue. Additive materials at 3010 draw after
                // alpha-blended ones.
                m.renderQueue = 3000 + (mode == 1 ? 10 : 0);
            }
            s_mats[key] = m; return m;
        }
        // Nazwa części może mieć przedrostek {bryła}__; materiał wybierany jest po samej nazwie części.
        internal static Material PartMat(string part)
        {
            var n = part;
            // Only the first "__" is cut, so "Abc__WispCore" resolves to "WispCore". Because
            // materials are cached by the part name, every creature shares one material per part
            // name.
            var cut = part.IndexOf("__", StringComparison.Ordinal); if (cut >= 0) n = part.Substring(cut + 2);
            switch (n)
            {
                // The colors' alpha sets how see-through each additive or alpha-blended shell is,
                // from 0.22 for the faint wind shell up to 1.0 for solid glows.
                case "FlameShellOut": return Mat(n, 1, new Color(1.00f, 0.32f, 0.04f, 0.55f), Color.black);
                case "FlameShellMid": return Mat(n, 1, new Color(1.00f, 0.55f, 0.10f, 0.70f), Color.black);
                case "FlameShellIn":  return Mat(n, 1, new Color(1.00f, 0.85f, 0.45f, 0.90f), Color.black);
                case "WispCore":      return Mat(n, 1, new Color(1.00f, 0.85f, 0.55f, 1.00f), Color.black);
                case "CoalEye":       return Mat(n, 0, new Color(0.05f, 0.02f, 0.01f), Color.black);
                case "EyeHot":        return Mat(n, 1, new Color(1.00f, 0.95f, 0.70f, 1.00f), Color.black);
                case "WispGlow":      return Mat(n, 1, new Color(1.00f, 0.45f, 0.10f, 0.35f), Color.black);
                // Basalt and EarthRock are the only opaque parts that pass a non-black emission,
                // so only they glow.
                case "Basalt":        return Mat(n, 0, new Color(0.13f, 0.11f, 0.10f), new Color(0.6f, 0.2f, 0.02f));

                case "OrbWater":      return Mat(n, 2, new Color(0.30f, 0.65f, 0.95f, 0.42f), Color.black);
                case "CoreIce":       return Mat(n, 2, new Color(0.80f, 0.95f, 1.00f, 0.85f), Color.black);
                case "OrbHeart":      return Mat(n, 1, new Color(0.80f, 0.97f, 1.00f, 1.00f), Color.black);
                case "OrbEye":        return Mat(n, 1, new Color(0.30f, 0.95f, 1.00f, 1.00f), Color.black);
                case "Foam":          return Mat(n, 2, new Color(0.92f, 0.97f, 1.00f, 0.5f), Color.black);
                case "StormCoreProxy":return Mat(n, 2, new Color(0.25f, 0.27f, 0.35f, 0.85f), Color.black);
                case "WindShellProxy":return Mat(n, 2, new Color(0.92f, 0.95f, 1.00f, 0.22f), Color.black);

                case "AirEye":        return Mat(n, 1, new Color(0.70f, 0.92f, 1.00f, 1.00f), Color.black);
                case "Wind":          return Mat(n, 2, new Color(0.95f, 0.98f, 1.00f, 0.38f), Color.black);

                case "EarthRock":     return Mat(n, 0, new Color(0.38f, 0.36f, 0.32f), new Color(0.08f, 0.03f, 0f));
                case "EarthCore":     return Mat(n, 1, new Color(1.00f, 0.45f, 0.08f, 1.00f), Color.black);
                case "EarthEye":      return Mat(n, 1, new Color(1.00f, 0.65f, 0.15f, 1.00f), Color.black);
                case "TuskStone":     return Mat(n, 0, new Color(0.78f, 0.74f, 0.66f), Color.black);
                // Any unrecognized part name shares a single gray opaque material cached under
                // "inne".
                default:              return Mat("inne", 0, Color.gray, Color.black);
            }
        }
    }
}

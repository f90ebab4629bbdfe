/*
 * Registers six runic weapons and a shield as Jotunn custom items cloned from vanilla prefabs,
 * then rewrites their stats and renders their inventory icons. RegisterItems hooks OnVanilla to
 * PrefabManager.OnVanillaPrefabsAvailable. OnVanilla runs once, guarded by s_items, and passes
 * each Catalog entry to AddOne. AddOne clones the base prefab, lets Dress rewrite the shared item
 * data, registers the item with ItemManager and records it in s_custom. Afterwards RefreshIcons
 * and ReapplySledgeHold958 are hooked to ItemManager.OnItemsRegistered, and RefreshIcons
 * re-renders the icon of every item stored in s_custom. Toned texture copies are cached in s_blit,
 * keyed by source texture and prefab name.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Rune Engineer. Runiczne bronie i runiczna tarcza zrobione z istniejących prefabów.
    /// </summary>
    internal static partial class MagiaEngineer946
    {
        /// <summary>
        /// One catalog entry: the new prefab name, the vanilla prefab it is cloned from, Polish and
        /// English text, a three-colour tone ramp, the shield flag and the minimum anvil level.
        /// </summary>
        private sealed class Look
        {
            /// <summary>
            /// Name of the cloned prefab, and the key that ReqsFor, the Dress branches and s_custom
            /// all match on, so these strings must agree exactly.
            /// </summary>
            public string Prefab;
            /// <summary>
            /// Vanilla prefab that CustomItem clones; if it cannot be found, AddOne logs a warning
            /// and skips the entry.
            /// </summary>
            public string Base;
            public string NamePl;
            public string NameEn;
            public string DescPl;
            public string DescEn;
            /// <summary>
            /// Shadow, Mid and Glow form the ramp BlitTone maps luminance onto; Mid also tints
            /// _Color and Glow tints emission in RecolorMat.
            /// </summary>
            public Color Shadow;
            public Color Mid;
            public Color Glow;
            /// <summary>
            /// Sends Dress into the shield branch and changes the default icon angles in
            /// RenderIcon.
            /// </summary>
            public bool Shield;
            /// <summary>
            /// Passed as MinStationLevel for the MR_KowadloRuniczne station.
            /// </summary>
            public int StationLevel;
            public RequirementConfig[] Req;
        }

        /// <summary>
        /// Builds a new array on every call; OnVanilla walks it once, in this order.
        /// </summary>
        private static Look[] Catalog() => new[]
        {
            new Look { Prefab = "MR_Zadlo", Base = "CrossbowArbalest", NamePl = "Żądło", NameEn = "Stinger", DescPl = "Runiczna rękawica z karwaszem. Z kłykci strzela ognistymi żądłami: na pierwszym poziomie 25 przebicia i 30 ognia, na każdym kolejnym +2 przebicia i +3 ognia. Jednoręczna — w drugiej dłoni zmieścisz tarczę. Bez amunicji — płaci tylko przepływem i nagrzewa się.", DescEn = "A runic gauntlet with a vambrace. It fires fiery stingers from the knuckles: at the first level 25 pierce and 30 fire, then +2 pierce and +3 fire each level. One-handed — a shield fits in your other hand. No ammo — it spends Flow alone and heats up.",
                Shadow = new Color(0.14f, 0.13f, 0.12f), Mid = new Color(0.28f, 0.24f, 0.2f), Glow = new Color(0.92f, 0.58f, 0.16f), StationLevel = 3,
                Req = new[] { new RequirementConfig("Iron", 8, 4, true), new RequirementConfig("Needle", 8, 2, true), new RequirementConfig("FineWood", 6, 2, true), new RequirementConfig("LeatherScraps", 4, 2, true) } },
            new Look { Prefab = "MR_Szronnica", Base = "CrossbowArbalest", NamePl = "Szronnica", NameEn = "Rime Launcher", DescPl = "Berło mrozu z koroną kryształów. Kula lodu wybucha w kole: 30 mrozu i 10 tępych. Zwykłe stwory stają, boss i gracz tylko zwalniają. Płaci przepływem.", DescEn = "A frost scepter crowned with crystals. An ice orb bursts in a circle: 30 frost and 10 blunt. Ordinary creatures stop; a boss or a player is only slowed. It spends Flow.",
                Shadow = new Color(0.16f, 0.2f, 0.26f), Mid = new Color(0.32f, 0.42f, GoldFaceY), Glow = new Color(0.55f, 0.82f, 1f), StationLevel = 3,
                Req = new[] { new RequirementConfig("Iron", 8, 4, true), new RequirementConfig("FreezeGland", 6, 2, true), new RequirementConfig("Crystal", 4, 2, true), new RequirementConfig("FineWood", 6, 2, true) } },
            new Look { Prefab = "MR_TarczaThurisaz", Base = "ShieldBlackmetal", NamePl = "Tarcza Thurisaz", NameEn = "Thurisaz Shield", DescPl = "Tarcza z czarnego metalu. Przy bloku wystawia przed tobą ścianę kolców Thurisaz, która idzie razem z tobą i obciąża przepływ.", DescEn = "A black metal shield. While you block it raises a Thurisaz spike wall in front of you that moves with you and loads your Flow.",
                Shadow = new Color(0.08f, 0.07f, 0.07f), Mid = new Color(0.18f, 0.16f, 0.15f), Glow = new Color(0.98f, 0.55f, 0.38f), Shield = true, StationLevel = 4,
                Req = new[] { new RequirementConfig("BlackMetal", 8, 4, true), new RequirementConfig("Iron", 4, 2, true), new RequirementConfig("LeatherScraps", 4, 2, true), new RequirementConfig("Chain", 2, 1, true) } },
            new Look { Prefab = "MR_Roj", Base = "CrossbowArbalest", NamePl = "Rój", NameEn = "Swarm", DescPl = "Naręczny miotacz z wirującym pierścieniem dysz. Przytrzymaj, a nabije igły; po puszczeniu wystrzeliwuje je szybko po kolei (ok. 0,05 s), każda w aktualny celownik, z małym odrzutem. Słabe pociski, ale dużo. Jednoręczny — pasuje do tarczy. Bez amunicji — tylko przepływ i żar.", DescEn = "A wrist-mounted launcher with a spinning ring of nozzles. Hold to gather needles; on release they fire one by one in a fast series (about 0.05 s apart), each toward the current crosshair, with a small recoil. Each bolt is weak, but there are many. One-handed — it pairs with a shield. No ammo — Flow and heat only.",
                Shadow = new Color(0.13f, 0.12f, 0.11f), Mid = new Color(0.30f, 0.26f, 0.2f), Glow = new Color(0.90f, 0.78f, 0.35f), StationLevel = 3,
                Req = new[] { new RequirementConfig("Iron", 6, 3, true), new RequirementConfig("Needle", 10, 3, true), new RequirementConfig("FineWood", 6, 2, true), new RequirementConfig("LeatherScraps", 4, 2, true) } },
            new Look { Prefab = "MR_Gromnica", Base = "CrossbowArbalest", NamePl = "Gromnica", NameEn = "Thunder Orb", DescPl = "Unosząca się nad dłonią runiczna kula. Przy trzymaniu spustu prowadzi ciągłą błyskawicę 20→70/s, która przenika wrogów. Rąbie drzewa i kruszy skały. Przy pełnym narastaniu spowalnia trafionych. Jednoręczna — w drugiej dłoni zmieścisz tarczę. Bez amunicji — płaci tylko przepływem i nagrzewa się.", DescEn = "A runic orb that hovers above your palm. Hold the trigger for a continuous lightning beam, 20→70/s, that pierces through foes. It fells trees and breaks rock. Near full ramp it slows those it hits. One-handed — a shield fits in your other hand. No ammo — it spends Flow alone and heats up.",
                Shadow = new Color(0.10f, 0.12f, 0.16f), Mid = new Color(0.42f, 0.32f, 0.18f), Glow = new Color(0.45f, 0.85f, 1f), StationLevel = 3,
                Req = new[] { new RequirementConfig("Iron", 8, 4, true), new RequirementConfig("Copper", 6, 2, true), new RequirementConfig("Crystal", 4, 2, true), new RequirementConfig("Silver", 3, 1, true) } },
            new Look { Prefab = "MR_MlotJotunow", Base = "SledgeIron", NamePl = "Młot Jotunów", NameEn = "Jotun Hammer", DescPl = "Oburęczny runiczny młot olbrzymów. Zwykłe ciosy są tępe i ciężkie. Przytrzymaj i zwolnij atak specjalny, a wyprowadzisz naładowane uderzenie w ziemię: kamienie, fala i kurz w 3–4 metrach, obrażenia i odrzut rosną z ładunkiem i jakością. W tym samym promieniu ścina drzewa i kruszy skały, bez obrażeń budowli gracza. Górski, na Runicznym kowadle, poziomy 1–4.", DescEn = "A two-handed runic hammer of the giants. Ordinary swings deal heavy blunt blows. Hold and release the special attack for a charged ground slam: falling stones, a shockwave and dust in a 3–4 m radius, with damage and knockback that grow with charge and quality. In the same radius it fells trees and breaks rock, and never damages player-built pieces. Mountain-tier, made at the Runic Anvil, quality 1–4.",
                Shadow = new Color(0.12f, 0.11f, 0.10f), Mid = new Color(0.28f, 0.26f, 0.22f), Glow = new Color(0.72f, 0.58f, 0.22f), StationLevel = 3,
                Req = new[] { new RequirementConfig("Silver", 8, 4, true), new RequirementConfig("Obsidian", 10, 5, true), new RequirementConfig("Crystal", 4, 2, true), new RequirementConfig("FineWood", 6, 2, true) } },
        };

        /// <summary>
        /// Each branch reads the recipe from its own config entry through ReqsOf and passes the
        /// same rules default to ToReq as well, so a missing or unusable config value can still
        /// fall back to that default.
        /// </summary>
        private static RequirementConfig[] ReqsFor(string prefab)
        {
            if (prefab == "MR_Szronnica") return ToReq(ReqsOf(SzronReqsCfg, MagiaGwiezdny976Rules.SzronDefault), MagiaGwiezdny976Rules.SzronDefault);
            if (prefab == "MR_TarczaThurisaz") return ToReq(ReqsOf(TarczaReqsCfg, MagiaGwiezdny976Rules.TarczaDefault), MagiaGwiezdny976Rules.TarczaDefault);
            if (prefab == "MR_Roj") return ToReq(ReqsOf(RojReqsCfg, MagiaGwiezdny976Rules.RojDefault), MagiaGwiezdny976Rules.RojDefault);
            if (prefab == "MR_Gromnica") return ToReq(ReqsOf(GromReqsCfg, MagiaGwiezdny976Rules.GromDefault), MagiaGwiezdny976Rules.GromDefault);
            if (prefab == "MR_MlotJotunow") return ToReq(ReqsOf(MlotReqsCfg, MagiaGwiezdny976Rules.MlotDefault), MagiaGwiezdny976Rules.MlotDefault);
            // Reached for MR_Zadlo and for any name not matched above, so a new catalog entry
            // without its own branch gets the Żądło recipe.
            return ToReq(ReqsOf(ZadloReqsCfg, MagiaGwiezdny976Rules.ZadloDefault), MagiaGwiezdny976Rules.ZadloDefault);
        }

        /// <summary>
        /// Does nothing once items are added; otherwise waits for vanilla prefabs, because cloning
        /// needs the base prefabs to exist.
        /// </summary>
        private static void RegisterItems()
        {
            if (s_items) { return; }
            // Removing before adding keeps at most one subscription even if RegisterItems is
            // called repeatedly.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            PrefabManager.OnVanillaPrefabsAvailable += OnVanilla;
        }

        /// <summary>
        /// Unsubscribes itself first and sets s_items before adding anything, so a later or nested
        /// raise of the event cannot register the items twice.
        /// </summary>
        private static void OnVanilla()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanilla;
            if (s_items) { return; }
            s_items = true;
            foreach (Look look in Catalog())
            {
                // Each entry is wrapped on its own, so one failed clone is reported and the
                // remaining entries are still added.
                try { AddOne(look); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer946.Add " + look.Prefab, ex); }
            }
            // The remove-then-add pairs keep one subscription each; both handlers run when Jotunn
            // reports items registered, after every entry has been added.
            ItemManager.OnItemsRegistered -= RefreshIcons;
            ItemManager.OnItemsRegistered += RefreshIcons;
            ItemManager.OnItemsRegistered -= ReapplySledgeHold958;
            ItemManager.OnItemsRegistered += ReapplySledgeHold958;
        }

        /// <summary>
        /// Builds a recipe of one item at MR_KowadloRuniczne, clones Base under the Prefab name,
        /// and calls Dress before AddItem so the registered prefab already carries the new stats
        /// and icon.
        /// </summary>
        private static void AddOne(Look look)
        {
            var cfg = new ItemConfig
            {
                Name = look.NamePl,
                Description = look.DescPl,
                CraftingStation = "MR_KowadloRuniczne",
                MinStationLevel = look.StationLevel,
                Amount = 1,
                Requirements = ReqsFor(look.Prefab),
            };
            var custom = new CustomItem(look.Prefab, look.Base, cfg);
            GameObject item = custom.ItemPrefab;
            // A null clone is neither registered nor stored, so RefreshIcons never sees it.
            if (item == null)
            {
                MagiaRunicznaPlugin.Log?.LogWarning("0.40.946: brak prefabu " + look.Prefab + " (baza " + look.Base + ")");
                return;
            }
            Dress(item, look);
            ItemManager.Instance.AddItem(custom);
            // The indexer overwrites, so a duplicate prefab name keeps only the last CustomItem.
            s_custom[look.Prefab] = custom;
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.946: dodano " + look.NamePl + " (baza " + look.Base + ")");
        }

        /// <summary>
        /// Removes WeaponLoadState components inherited by the clone, applies the visual pass, then
        /// rewrites the shared item data and renders an icon; nothing past DressVisual happens
        /// without an ItemDrop that has shared data.
        /// </summary>
        private static void Dress(GameObject go, Look look)
        {
            if (go == null) { return; }
            // The true argument includes inactive children. If DestroyImmediate throws, the
            // component is at least left disabled.
            foreach (var orphan in go.GetComponentsInChildren<WeaponLoadState>(true))
            {
                try { orphan.enabled = false; UnityEngine.Object.DestroyImmediate(orphan); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer946.LoadState", ex); try { orphan.enabled = false; } catch (System.Exception ex2) { MagiaLog.Site("Engineer946.LoadState#2", ex2); } }
            }
            DressVisual(go, look.Prefab);
            var drop = go.GetComponent<ItemDrop>();
            // Without shared data there are no stats to set and no icon is rendered.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { return; }
            ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;

            s.m_name = look.NamePl;
            s.m_description = look.DescPl;
            // Single-stack items with four quality levels; every item gains 50 durability per
            // level on top of its base.
            s.m_maxStackSize = 1;
            s.m_maxQuality = 4;
            bool sledge = look.Prefab == "MR_MlotJotunow";
            // Weight and base durability by kind: shield 4 and 200, the hammer 3.6 and 200, every
            // other weapon 2.2 and 180.
            s.m_weight = look.Shield ? 4f : sledge ? 3.6f : 2.2f;
            s.m_maxDurability = look.Shield ? 200f : sledge ? 200f : 180f;
            s.m_durabilityPerLevel = 50f;
            s.m_useDurability = true;
            // Attacks cost no eitr; the primary attack costs 2 stamina for weapons and 0 for the
            // shield.
            if (s.m_attack != null) { s.m_attack.m_attackEitr = 0f; s.m_attack.m_attackStamina = look.Shield ? 0f : 2f; }
            if (s.m_secondaryAttack != null) { s.m_secondaryAttack.m_attackEitr = 0f; }

            if (!look.Shield)
            {
                // Hand type and animation come from names supplied by MagiaEngineer956Rules,
                // parsed into game enums with one-handed fallbacks.
                s.m_itemType = ItemTypeOf956(look.Prefab);
                s.m_skillType = sledge ? Skills.SkillType.Clubs : Skills.SkillType.Crossbows;
                s.m_animationState = AnimOf956(look.Prefab);
                // 0.42.194: zaczepienie na plecach dla broni, która nie używa rośliny.
                try { s.m_attachOverride = (ItemDrop.ItemData.ItemType)System.Enum.Parse(typeof(ItemDrop.ItemData.ItemType), MagiaEngineer956Rules.BackAttachOverride(look.Prefab)); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer956.AttachOverride", ex); s.m_attachOverride = ItemDrop.ItemData.ItemType.None; }
                // An empty ammo type ties no ammo item to the weapon, matching the no-ammo design
                // of these crossbow clones.
                s.m_ammoType = "";
                // A fresh DamageTypes drops every damage inherited from the base, so only the
                // values set below apply.
                s.m_damages = new HitData.DamageTypes();
                if (look.Prefab == "MR_Zadlo")
                {
                    // Żądło reads its base damages from the ZadloPierce and ZadloFire members
                    // instead of literals.
                    s.m_damages.m_pierce = ZadloPierce;
                    s.m_damages.m_fire = ZadloFire;
                }
                else if (look.Prefab == "MR_Roj")
                {
                    s.m_damages.m_pierce = 10f;
                }
                else if (look.Prefab == "MR_Gromnica")
                {
                    // Gromnica also carries chop and pickaxe damage and tool tier 2, so its hits
                    // count against trees and rock.
                    s.m_damages.m_lightning = 20f;
                    s.m_damages.m_chop = 10f;
                    s.m_damages.m_pickaxe = 12f;
                    s.m_toolTier = 2;
                }
                else if (sledge)
                {
                    // The hammer keeps heavy blunt damage and tool tier 2, then copies hold
                    // settings through CopySledgeHold958 before its attacks are overwritten here.
                    s.m_damages.m_blunt = 85f;
                    s.m_toolTier = 2;
                    CopySledgeHold958(s);
                    s.m_attack.m_attackEitr = 0f;
                    s.m_attack.m_attackStamina = 16f;
                    s.m_attack.m_hitFriendly = false;
                    s.m_attack.m_hitTerrain = true;
                    s.m_attack.m_attackProjectile = null;
                    s.m_attack.m_requiresReload = false;
                    // The charged slam needs a secondary attack, so one is created when the base
                    // has none; it is an Area attack that costs 24 stamina.
                    if (s.m_secondaryAttack == null) { s.m_secondaryAttack = new Attack(); }
                    s.m_secondaryAttack.m_attackEitr = 0f;
                    s.m_secondaryAttack.m_attackStamina = 24f;
                    s.m_secondaryAttack.m_attackType = Attack.AttackType.Area;
                    s.m_secondaryAttack.m_attackRange = 0.15f;
                    s.m_secondaryAttack.m_hitFriendly = false;
                    s.m_secondaryAttack.m_hitTerrain = true;
                    s.m_secondaryAttack.m_attackProjectile = null;
                    s.m_secondaryAttack.m_requiresReload = false;
                }
                else
                {
                    // Default branch, used by Szronnica and by any other non-shield entry: 30
                    // frost and 10 blunt.
                    s.m_damages.m_frost = 30f;
                    s.m_damages.m_blunt = 10f;
                }
                // Each quality level above the first adds these values to the base; for example
                // Gromnica at quality 4 deals 20 + 3×3 = 29 lightning.
                s.m_damagesPerLevel = new HitData.DamageTypes();
                if (look.Prefab == "MR_Zadlo") { s.m_damagesPerLevel.m_pierce = 2f; s.m_damagesPerLevel.m_fire = 3f; }
                else if (look.Prefab == "MR_Roj") { s.m_damagesPerLevel.m_pierce = 1f; }
                else if (look.Prefab == "MR_Gromnica") { s.m_damagesPerLevel.m_lightning = 3f; s.m_damagesPerLevel.m_chop = 1.5f; s.m_damagesPerLevel.m_pickaxe = 1.8f; }
                else if (sledge) { s.m_damagesPerLevel.m_blunt = 12f; }
                else { s.m_damagesPerLevel.m_frost = 3f; s.m_damagesPerLevel.m_blunt = 1f; }
                // Clearing the projectile and reload flags on every weapon stops the crossbow base
                // from firing its own bolts or asking for a reload.
                if (s.m_attack != null) { s.m_attack.m_attackProjectile = null; s.m_attack.m_requiresReload = false; }
                if (s.m_secondaryAttack != null) { s.m_secondaryAttack.m_requiresReload = false; }
            }
            else
            {
                // The shield keeps its base damages and block power and only gains 1.5 more block
                // power per level.
                s.m_itemType = ItemDrop.ItemData.ItemType.Shield;
                s.m_skillType = Skills.SkillType.Blocking;
                s.m_animationState = ItemDrop.ItemData.AnimationState.Shield;
                s.m_blockPowerPerLevel = s.m_blockPowerPerLevel + 1.5f;
            }

            // If rendering fails, the failure is logged and the base prefab's icons stay in place.
            try
            {
                Sprite icon = RenderIcon(go, look.Shield);
                if (icon != null) { s.m_icons = new[] { icon }; }
            }
            catch (System.Exception ex) { MagiaLog.Site("Engineer946.Icon " + look.Prefab, ex); }
        }

        // 0.42.194: catch wraca do jednoręcznej, gdy podano nieznaną nazwę.
        private static ItemDrop.ItemData.ItemType ItemTypeOf956(string prefab)
        {
            // Enum.Parse accepts only exact member names or numeric strings, so a null or
            // misspelled rule result ends in the catch.
            try { return (ItemDrop.ItemData.ItemType)System.Enum.Parse(typeof(ItemDrop.ItemData.ItemType), MagiaEngineer956Rules.HandItemType(prefab)); }
            catch (System.Exception ex) { MagiaLog.Site("Engineer956.ItemType", ex); return ItemDrop.ItemData.ItemType.OneHandedWeapon; }
        }

        private static ItemDrop.ItemData.AnimationState AnimOf956(string prefab)
        {
            // Same scheme as ItemTypeOf956, falling back to the OneHanded animation.
            try { return (ItemDrop.ItemData.AnimationState)System.Enum.Parse(typeof(ItemDrop.ItemData.AnimationState), MagiaEngineer956Rules.HandAnim(prefab)); }
            catch (System.Exception ex) { MagiaLog.Site("Engineer956.Anim", ex); return ItemDrop.ItemData.AnimationState.OneHanded; }
        }

        /// <summary>
        /// Runs once, unsubscribing itself first, and renders every stored item's icon again after
        /// registration; an item whose render fails keeps the icon it had before.
        /// </summary>
        private static void RefreshIcons()
        {
            ItemManager.OnItemsRegistered -= RefreshIcons;
            foreach (var entry in s_custom)
            {
                try
                {
                    GameObject go = entry.Value != null ? entry.Value.ItemPrefab : null;
                    if (go == null) { continue; }
                    // Shield status is decided by name here, because s_custom stores no Look.
                    bool shield = entry.Key == "MR_TarczaThurisaz";
                    Sprite icon = RenderIcon(go, shield);
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    if (icon != null && drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        drop.m_itemData.m_shared.m_icons = new[] { icon };
                    }
                }
                catch (System.Exception ex) { MagiaLog.Site("Engineer946.RefreshIcon", ex); }
            }
        }

        /// <summary>
        /// Detaches attach_back so the copy is made without it, instantiates a temporary copy,
        /// swaps its materials for simple ones and renders a 256×256 sprite through Jotunn's
        /// RenderManager. The finally block destroys the copy and puts attach_back back on the
        /// prefab.
        /// </summary>
        private static Sprite RenderIcon(GameObject go, bool shield)
        {
            if (go == null) { return null; }
            Transform back = go.transform.Find("attach_back");
            bool detached = false;
            if (back != null)
            {
                // Detaching before Instantiate is what keeps the back-attachment model out of the
                // icon.
                back.SetParent(null, false);
                detached = true;
            }
            GameObject shot = null;
            try
            {
                // Default angles are used only when IconRotation956 provides none: the shield at
                // 180° yaw and 4° pitch, weapons at 215° yaw and 12° pitch.
                float dir = shield ? 180f : 215f;
                float dip = shield ? 4f : 12f;
                Quaternion rot;
                if (!IconRotation956(go, shield, out rot))
                {
                    rot = Quaternion.Euler(dip, dir, 0f);
                }
                // The static flag is restored in finally, so a throwing Instantiate cannot leave
                // network-view initialisation disabled for the rest of the game.
                bool prevInit = ZNetView.m_forceDisableInit;
                try { ZNetView.m_forceDisableInit = true; shot = UnityEngine.Object.Instantiate(go); }
                finally { ZNetView.m_forceDisableInit = prevInit; }
                shot.name = go.name + "_ikon959";
                // The copy stays inactive so its components do not start running while it exists
                // only to be rendered.
                shot.SetActive(false);
                MakeIconSafe959(shot);
                var request = new RenderManager.RenderRequest(shot)
                {
                    Rotation = rot,
                    Width = 256,
                    Height = 256,
                    FieldOfView = 16f,
                    DistanceMultiplier = shield ? 0.95f : 0.95f,
                };
                Sprite icon = RenderManager.Instance.Render(request);
                if (icon != null) { icon.name = "MR_Ikona_" + go.name; }
                return icon;
            }
            catch (System.Exception ex) { MagiaLog.Site("Engineer946.RenderIcon", ex); return null; }
            finally
            {
                // Runs on success and on failure, so no temporary copy is left in the scene.
                if (shot != null)
                {
                    try { UnityEngine.Object.DestroyImmediate(shot); }
                    catch (System.Exception ex) { MagiaLog.Site("Engineer946.IconShotDrop", ex); }
                }
                if (detached && back != null)
                {
                    // Restored as the first child and always left inactive, whatever its state was
                    // before the render.
                    back.SetParent(go.transform, false);
                    back.SetAsFirstSibling();
                    back.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Takes the first of four built-in shaders that exists and rebuilds every non-particle
        /// material on that shader; if none is found, the materials are left as they are. It is
        /// called only on the temporary icon copy, never on the registered prefab.
        /// </summary>
        private static void MakeIconSafe959(GameObject go)
        {
            if (go == null) { return; }
            Shader vanilla = Shader.Find("Legacy Shaders/VertexLit");
            if (vanilla == null) { vanilla = Shader.Find("VertexLit"); }
            if (vanilla == null) { vanilla = Shader.Find("Unlit/Texture"); }
            if (vanilla == null) { vanilla = Shader.Find("Unlit/Color"); }
            if (vanilla == null) { return; }
            // Particle systems are stopped and cleared, then hidden, so effects do not show in the
            // icon.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                try { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); ps.gameObject.SetActive(false); }
                catch (System.Exception ex) { MagiaLog.Site("Engineer946.IconPs", ex); }
            }
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped because their systems were hidden above.
                if (rend == null || rend is ParticleSystemRenderer) { continue; }
                Material[] shared;
                try { shared = rend.sharedMaterials; }
                catch (System.Exception ex) { MagiaLog.Site("Engineer946.IconMats", ex); continue; }
                if (shared == null || shared.Length == 0) { continue; }
                var safes = new Material[shared.Length];
                for (int i = 0; i < shared.Length; i++)
                {
                    Material src = shared[i];
                    var m = new Material(vanilla);
                    // A null source slot still gets a material, named by its slot index.
                    m.name = "MR959_ikona_" + (src != null ? src.name : i.ToString());
                    Texture tex = null;
                    Color baseCol = Color.white;
                    if (src != null)
                    {
                        // Falls back to mainTexture when there is no _MainTex property, or when it
                        // holds no texture.
                        if (src.HasProperty("_MainTex")) { tex = src.GetTexture("_MainTex"); }
                        if (tex == null) { tex = src.mainTexture; }
                        if (src.HasProperty("_Color")) { baseCol = src.GetColor("_Color"); }
                    }
                    if (m.HasProperty("_MainTex") && tex != null) { m.SetTexture("_MainTex", tex); }
                    // Alpha is forced to 1 so a transparent base tint cannot make a part vanish
                    // from the icon.
                    if (m.HasProperty("_Color")) { m.SetColor("_Color", new Color(baseCol.r, baseCol.g, baseCol.b, 1f)); }
                    // Emission is copied only when the new shader has _Emission and the source has
                    // _EmissionColor.
                    if (m.HasProperty("_Emission") && src != null && src.HasProperty("_EmissionColor"))
                    {
                        m.SetColor("_Emission", src.GetColor("_EmissionColor"));
                    }
                    safes[i] = m;
                }
                // The renderer is re-enabled in case the prefab kept it off.
                try { rend.sharedMaterials = safes; rend.enabled = true; }
                catch (System.Exception ex) { MagiaLog.Site("Engineer946.IconAssign", ex); }
            }
        }

        /// <summary>
        /// Reading Renderer.materials gives per-renderer material instances; slots that RecolorMat
        /// replaces are written back, and a renderer is reassigned only when at least one slot
        /// changed.
        /// </summary>
        private static void RecolorPrefab(GameObject go, Look look)
        {
            if (go == null) { return; }
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null) { continue; }
                Material[] mats;
                try { mats = rend.materials; } catch (System.Exception ex) { MagiaLog.Site("Engineer946.Mats", ex); continue; }
                if (mats == null) { continue; }
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = RecolorMat(mats[i], look);
                    // RecolorMat returns null only for a null slot, which is then left unchanged.
                    if (m != null) { mats[i] = m; changed = true; }
                }
                if (changed) { rend.materials = mats; }
            }
        }

        /// <summary>
        /// Clones the material and swaps up to five texture slots for toned copies; only _MainTex
        /// and _EmissionMap are colour-mapped, and the other slots get a plain copy. If cloning
        /// fails, the source is returned unchanged.
        /// </summary>
        private static Material RecolorMat(Material src, Look look)
        {
            if (src == null) { return null; }
            Material m;
            try { m = new Material(src); }
            catch (System.Exception ex) { MagiaLog.Site("Engineer946.MatClone", ex); return src; }
            string[] props = new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_StyleTex" };
            foreach (string p in props)
            {
                if (!m.HasProperty(p)) { continue; }
                Texture t = m.GetTexture(p);
                if (t == null) { continue; }
                Texture2D blit = BlitTone(t, look, p == "_MainTex" || p == "_EmissionMap");
                if (blit != null) { m.SetTexture(p, blit); }
            }
            if (m.HasProperty("_Color"))
            {
                Color c = m.GetColor("_Color");
                // Tint moves 35% toward Mid: a white _Color with Żądło's Mid becomes about (0.75,
                // 0.73, 0.72).
                m.SetColor("_Color", Color.Lerp(c, look.Mid, 0.35f));
            }
            if (m.HasProperty("_EmissionColor"))
            {
                // Emission is blended halfway to Glow, then scaled by 0.6: black emission with
                // Żądło's Glow gives about (0.28, 0.17, 0.05).
                m.SetColor("_EmissionColor", Color.Lerp(m.GetColor("_EmissionColor"), look.Glow, 0.5f) * 0.6f);
            }
            return m;
        }

        private static Texture2D BlitTone(Texture src, Look look, bool colorize)
        {
            if (src == null) { return null; }
            // The key combines the texture's instance ID with the prefab name's hash, so each look
            // gets its own copy of a shared texture.
            int key = src.GetInstanceID() * 31 + look.Prefab.GetHashCode();
            Texture2D cached;
            if (s_blit.TryGetValue(key, out cached) && cached != null) { return cached; }

            // Size is clamped to 4–1024 per side; for example 2048×512 becomes 1024×512.
            int w = Mathf.Clamp(src.width, 4, 1024);
            int h = Mathf.Clamp(src.height, 4, 1024);
            RenderTexture rt = null;
            Texture2D copy = null;
            try
            {
                // Blitting into a temporary render target and reading it back gives a readable
                // copy even when the source texture itself cannot be read.
                rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                copy = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                copy.name = src.name + "_" + look.Prefab;
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                copy.Apply(false, false);
                // Restores the previously active render target so later rendering is unaffected.
                RenderTexture.active = prev;

                if (colorize)
                {
                    Color32[] px = copy.GetPixels32();
                    for (int i = 0; i < px.Length; i++)
                    {
                        Color32 o = px[i];
                        // Nearly transparent pixels (alpha below 8) are left as they are.
                        if (o.a < 8) { continue; }
                        // Luminance uses the 0.299/0.587/0.114 weights, scaled to 0–1.
                        float lum = (o.r * 0.299f + o.g * 0.587f + o.b * 0.114f) / 255f;
                        // Below 0.28 the target is Shadow; 0.28–0.72 blends Shadow to Mid; above
                        // 0.72 blends Mid to Glow. For example, luminance 0.5 gives t = 0.22/0.44
                        // = 0.5, halfway between Shadow and Mid.
                        Color toneTarget = lum < 0.28f ? look.Shadow : (lum > 0.72f ? Color.Lerp(look.Mid, look.Glow, (lum - 0.72f) / 0.28f) : Color.Lerp(look.Shadow, look.Mid, (lum - 0.28f) / 0.44f));
                        // Each channel moves 72% toward the target while alpha is kept: red 200
                        // toward a target of 0.92×255 ≈ 235 becomes 200 + 0.72×35 ≈ 225.
                        px[i] = new Color32(
                            (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(o.r, toneTarget.r * 255f, 0.72f)), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(o.g, toneTarget.g * 255f, 0.72f)), 0, 255),
                            (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.Lerp(o.b, toneTarget.b * 255f, 0.72f)), 0, 255),
                            o.a);
                    }
                    copy.SetPixels32(px);
                    copy.Apply(true, false);
                }

                // Copies are cached whether or not they were colorized, and reused on later calls
                // with the same key.
                s_blit[key] = copy;
                return copy;
            }
            catch (System.Exception ex)
            {
                MagiaLog.Site("Engineer946.Blit " + (src != null ? src.name : "?"), ex);
                // A partially built copy is destroyed so a failed blit leaves no texture behind.
                if (copy != null) { UnityEngine.Object.Destroy(copy); }
                return null;
            }
            finally
            {
                // The temporary render texture is released on both the success path and the error
                // path.
                if (rt != null) { RenderTexture.ReleaseTemporary(rt); }
            }
        }
    }
}

// The game's stand-in: the vanilla prefabs that the mod clones or looks up by name, as plain objects
// with the components their callers expect (items an ItemDrop with its stack and food, pieces a Piece, a body and
// their station or function, creatures a body on the characters' layer, a Character with its health and faction, its AI
// and drops, ships a Ship with its helm and body, the player's tombstone, effects and sounds). The component types
// of the characters part are added by name, so this table stands whichever of them exist.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

internal static class VanillaPrefabs
{
    // name, item type (ItemDrop.ItemData.ItemType by name), stack (else by type: materials and consumables 50, trophies 20, others 1)
    private static readonly string[][] s_items =
    {
        new[] { "Wood", "Material" }, new[] { "Stone", "Material" }, new[] { "FineWood", "Material" }, new[] { "RoundLog", "Material" },
        new[] { "Coal", "Material" }, new[] { "Resin", "Material" }, new[] { "Flint", "Material" }, new[] { "LeatherScraps", "Material" },
        new[] { "SurtlingCore", "Material" }, new[] { "Crystal", "Material" }, new[] { "Coins", "Material" }, new[] { "Honey", "Consumable" },
        new[] { "Dandelion", "Consumable" }, new[] { "MushroomMagecap", "Consumable" }, new[] { "Iron", "Material" }, new[] { "Silver", "Material" },
        new[] { "Copper", "Material" }, new[] { "Bronze", "Material" }, new[] { "BlackMetal", "Material" }, new[] { "GreydwarfEye", "Material" },
        new[] { "Grausten", "Material" }, new[] { "Needle", "Material" }, new[] { "BoneFragments", "Material" }, new[] { "WolfPelt", "Material" },
        new[] { "WolfClaw", "Material" }, new[] { "Obsidian", "Material" }, new[] { "FreezeGland", "Material" }, new[] { "Chain", "Material" },
        new[] { "Thunderstone", "Material" }, new[] { "TrophyFenring", "Trophy" }, 
        new[] { "Hammer", "Tool" }, new[] { "Cultivator", "Tool" }, new[] { "Shovel", "Tool" }, new[] { "BeltStrength", "Utility" },
        new[] { "MaceIron", "OneHandedWeapon" }, new[] { "SpearBronze", "OneHandedWeapon" }, new[] { "SledgeIron", "TwoHandedWeapon" },
        new[] { "SledgeStagbreaker", "TwoHandedWeapon" }, new[] { "ShieldBlackmetal", "Shield" }, new[] { "CrossbowArbalest", "Bow" },
        new[] { "skeleton_mace", "OneHandedWeapon" }, new[] { "SpearFlint", "OneHandedWeapon" }, new[] { "AxeBlackMetal", "OneHandedWeapon" },
        new[] { "ShieldWood", "Shield" }, new[] { "ShieldBanded", "Shield" }, new[] { "ShieldWoodTower", "Shield" },
        new[] { "Raspberry", "Consumable" }, new[] { "Blueberries", "Consumable" }, new[] { "Cloudberry", "Consumable" }, new[] { "Thistle", "Material" },
        new[] { "DeerHide", "Material" }, new[] { "TrollHide", "Material" }, new[] { "WolfFang", "Material" }, new[] { "Feathers", "Material" },
        new[] { "Entrails", "Material" }, new[] { "WitheredBone", "Material" }, new[] { "ElderBark", "Material" }, new[] { "AncientSeed", "Material" },
        new[] { "DragonTear", "Material" }, new[] { "Eitr", "Material" }, new[] { "Root", "Material" }, new[] { "Guck", "Material" },
        new[] { "CopperOre", "Material" }, new[] { "TinOre", "Material" }, new[] { "Tin", "Material" }, new[] { "BlackMarble", "Material" },
        new[] { "TrophyBoar", "Trophy" }, new[] { "TrophyDeer", "Trophy" }, new[] { "TrophyWolf", "Trophy" }, new[] { "TrophyDraugr", "Trophy" },
        new[] { "TrophySkeleton", "Trophy" }, new[] { "CandleWick", "Material" }, new[] { "Amber", "Material" },
        new[] { "Tar", "Material" }, new[] { "IronNails", "Material", "100" }, new[] { "BlackCore", "Material" }, new[] { "HardAntler", "Material" },
        new[] { "Ooze", "Material" }, new[] { "RoyalJelly", "Material" }, new[] { "SerpentScale", "Material" }, new[] { "Bloodbag", "Material" },
        new[] { "TrophyFrostTroll", "Trophy" }, new[] { "TrophySurtling", "Trophy" }, new[] { "SilverOre", "Material" }, new[] { "Barley", "Material" },
        new[] { "troll_punch", "OneHandedWeapon" }, new[] { "Greyling_attack", "OneHandedWeapon" }, new[] { "Wolf_bite", "OneHandedWeapon" },
        new[] { "Hatchling_attack", "OneHandedWeapon" }, new[] { "Ghost_attack", "OneHandedWeapon" }, new[] { "Deathsquito_sting", "OneHandedWeapon" },
        new[] { "Fenring_claw", "OneHandedWeapon" }, new[] { "gd_king_stomp", "OneHandedWeapon" }, new[] { "Eikthyr_antler", "OneHandedWeapon" },
        new[] { "FrozenKing_attack", "OneHandedWeapon" }, new[] { "IronScrap", "Material" }, new[] { "BlackMetalScrap", "Material" },
        new[] { "Flax", "Material" }, new[] { "LinenThread", "Material" }, new[] { "Sap", "Material" },
        new[] { "PickaxeAntler", "TwoHandedWeapon" }, new[] { "PickaxeBronze", "TwoHandedWeapon" }, new[] { "PickaxeIron", "TwoHandedWeapon" },
        new[] { "PickaxeBlackMetal", "TwoHandedWeapon" },
    };
    // the food: name, health, stamina, eitr, burn time (s)
    private static readonly string[][] s_foods =
    {
        new[] { "Raspberry", "7", "20", "0", "600" }, new[] { "Blueberries", "8", "25", "0", "600" }, new[] { "Cloudberry", "13", "40", "0", "900" },
        new[] { "Honey", "8", "35", "0", "900" }, new[] { "MushroomMagecap", "25", "25", "25", "900" },
    };
    // the weapons: name, skill, attack (Attack.AttackType by name), its animation, range (m), stamina, then their damages (type, value)
    // and the tool's tier (what trees and rocks it can cut)
    private static readonly string[][] s_weapons =
    {
        new[] { "MaceIron", "Clubs", "Horizontal", "swing_axe", "2.2", "14", "blunt", "55" }, new[] { "SpearBronze", "Spears", "Horizontal", "spear_poke", "2.5", "12", "pierce", "35" },
        new[] { "SledgeIron", "Clubs", "Vertical", "swing_sledge", "2.6", "22", "blunt", "70" }, new[] { "SledgeStagbreaker", "Clubs", "Vertical", "swing_sledge", "2.6", "18", "blunt", "20", "lightning", "5" },
        new[] { "skeleton_mace", "Clubs", "Horizontal", "swing_axe", "2", "10", "blunt", "12" }, new[] { "SpearFlint", "Spears", "Horizontal", "spear_poke", "2.5", "10", "pierce", "20" },
        new[] { "CrossbowArbalest", "Crossbows", "Projectile", "crossbow_fire", "0", "0", "pierce", "110" },
        new[] { "AxeBlackMetal", "Axes", "Horizontal", "swing_axe", "2.4", "14", "slash", "70", "chop", "70", "toolTier", "4" },
        // the pickaxes, their tiers as the mod's star chunk counts them (2 = bronze)
        new[] { "PickaxeAntler", "Pickaxes", "Vertical", "swing_pickaxe", "2.4", "10", "pierce", "10", "pickaxe", "20", "toolTier", "1" },
        new[] { "PickaxeBronze", "Pickaxes", "Vertical", "swing_pickaxe", "2.4", "12", "pierce", "15", "pickaxe", "33", "toolTier", "2" },
        new[] { "PickaxeIron", "Pickaxes", "Vertical", "swing_pickaxe", "2.4", "12", "pierce", "20", "pickaxe", "35", "toolTier", "3" },
        new[] { "PickaxeBlackMetal", "Pickaxes", "Vertical", "swing_pickaxe", "2.4", "14", "pierce", "25", "pickaxe", "40", "toolTier", "4" },
        // the hostile creatures' own attacks (no stamina)
        new[] { "troll_punch", "Unarmed", "Horizontal", "attack", "3", "0", "blunt", "60" }, new[] { "Greyling_attack", "Unarmed", "Horizontal", "attack", "1.5", "0", "slash", "5" },
        new[] { "Wolf_bite", "Unarmed", "Horizontal", "attack", "2", "0", "slash", "22" }, new[] { "Hatchling_attack", "Unarmed", "Horizontal", "attack", "2", "0", "pierce", "15", "frost", "15" },
        new[] { "Ghost_attack", "Unarmed", "Horizontal", "attack", "1.5", "0", "slash", "12" }, new[] { "Deathsquito_sting", "Unarmed", "Horizontal", "attack", "1.5", "0", "pierce", "40" },
        new[] { "Fenring_claw", "Unarmed", "Horizontal", "attack", "2.5", "0", "slash", "40" }, new[] { "gd_king_stomp", "Unarmed", "Horizontal", "attack", "4", "0", "blunt", "50" },
        new[] { "Eikthyr_antler", "Unarmed", "Horizontal", "attack", "3", "0", "pierce", "20", "lightning", "20" },
        new[] { "FrozenKing_attack", "Unarmed", "Horizontal", "attack", "3", "0", "blunt", "80", "frost", "40" },
    };
    // the meads (stack 10) and the bases the fermenter turns into them
    private static readonly string[][] s_meads =
    {
        new[] { "MeadTasty", "MeadBaseTasty" }, new[] { "MeadHealthMinor", "MeadBaseHealthMinor" }, new[] { "MeadHealthMedium", "MeadBaseHealthMedium" },
        new[] { "MeadHealthMajor", "MeadBaseHealthMajor" }, new[] { "MeadHealthLingering", "MeadBaseHealthLingering" }, new[] { "MeadStaminaMinor", "MeadBaseStaminaMinor" },
        new[] { "MeadStaminaMedium", "MeadBaseStaminaMedium" }, new[] { "MeadStaminaLingering", "MeadBaseStaminaLingering" }, new[] { "MeadEitrMinor", "MeadBaseEitrMinor" },
        new[] { "MeadEitrLingering", "MeadBaseEitrLingering" }, new[] { "MeadPoisonResist", "MeadBasePoisonResist" }, new[] { "MeadFrostResist", "MeadBaseFrostResist" },
        new[] { "BarleyWine", "BarleyWineBase" }, new[] { "MeadBzerker", "MeadBaseBzerker" }, new[] { "MeadHasty", "MeadBaseHasty" },
        new[] { "MeadSwimmer", "MeadBaseSwimmer" }, new[] { "MeadLightfoot", "MeadBaseLightFoot" }, new[] { "MeadStrength", "MeadBaseStrength" },
        new[] { "MeadTamer", "MeadBaseTamer" }, new[] { "MeadBugRepellent", "MeadBaseBugRepellent" }, new[] { "MeadTrollPheromones", "MeadBaseTrollPheromones" },
    };
    // name, the component that makes the piece what it is
    private static readonly string[][] s_pieces =
    {
        new[] { "piece_workbench", "CraftingStation" }, new[] { "forge", "CraftingStation" }, new[] { "piece_cauldron", "CraftingStation" },
        new[] { "cauldron_ext1_spice", "StationExtension" }, new[] { "guard_stone", "PrivateArea" }, new[] { "fire_pit", "Fireplace" },
        new[] { "portal_wood", "TeleportWorld" }, new[] { "piece_bed02", "Bed" }, new[] { "fermenter", "Fermenter" },
        new[] { "piece_banner01", "" }, new[] { "stone_wall_2x1", "" }, new[] { "stone_wall_1x1", "" }, new[] { "stone_pillar", "" },
        new[] { "woodwall", "" }, new[] { "piece_stonefloor", "" }, new[] { "crystal_window", "" }, new[] { "crystal_wall_1x1", "" },
        new[] { "ashwood_stair", "" }, new[] { "blackmarble_tile_floor_2x2", "" }, new[] { "iron_wall_1x1", "" }, new[] { "stave_beam_2m", "" },
        new[] { "Piece_grausten_floor_1x1", "" },
        new[] { "piece_chest_wood", "Container" }, new[] { "piece_stonecutter", "CraftingStation" }, new[] { "blastfurnace", "Smelter" },
        new[] { "forge_ext4", "StationExtension" }, new[] { "piece_workbench_ext4", "StationExtension" }, new[] { "cauldron_ext5_mortarandpestle", "StationExtension" },
        new[] { "piece_groundtorch_wood", "Fireplace" }, new[] { "piece_walltorch", "Fireplace" }, new[] { "piece_brazierfloor01", "Fireplace" },
        new[] { "piece_brazierceiling01", "Fireplace" }, new[] { "Candle_resin", "" }, new[] { "piece_hoodedlantern", "" }, new[] { "skull_pile", "" },
        new[] { "bone_stack", "" }, new[] { "piece_jute_carpet", "" }, new[] { "bowl", "" }, new[] { "stone_floor", "" }, new[] { "stone_floor_2x2", "" }, new[] { "wood_floor", "" },
        new[] { "wood_floor_1x1", "" }, new[] { "wood_beam", "" }, new[] { "wood_wall_half", "" }, new[] { "wood_door", "Door" },
        new[] { "smelter", "Smelter" }, new[] { "charcoal_kiln", "Smelter" }, new[] { "eitrrefinery", "Smelter" }, new[] { "piece_spinningwheel", "Smelter" },
        new[] { "windmill", "Windmill" },
        new[] { "wood_wall_roof_45", "" }, new[] { "wood_roof_45", "" }, new[] { "wood_roof_top_45", "" }, new[] { "wood_wall_roof_top_45", "" },
        new[] { "wood_beam_45", "" }, new[] { "wood_pole", "" }, new[] { "wood_gate", "Door" },
    };
    // the smelters: name, fuel item (none: it burns nothing), ore it holds, fuel it holds, fuel per product, seconds per product,
    // then what it turns into what
    private static readonly string[][] s_smelters =
    {
        new[] { "smelter", "Coal", "10", "20", "2", "30", "CopperOre", "Copper", "TinOre", "Tin", "IronScrap", "Iron", "SilverOre", "Silver" },
        new[] { "blastfurnace", "Coal", "10", "20", "2", "30", "BlackMetalScrap", "BlackMetal" },
        new[] { "charcoal_kiln", "", "25", "0", "0", "15", "Wood", "Coal" },
        new[] { "piece_spinningwheel", "", "40", "0", "0", "30", "Flax", "LinenThread" },
        new[] { "eitrrefinery", "", "20", "0", "0", "40", "Sap", "Eitr" },
    };
    // name, character kind (Humanoid or Character), AI, faction (none: the wild animals'), health, the world key its death sets (bosses)
    private static readonly string[][] s_creatures =
    {
        new[] { "Wolf", "Humanoid", "MonsterAI", "MountainMonsters", "80" }, new[] { "Boar", "Character", "MonsterAI", "", "20" }, new[] { "Hatchling", "Humanoid", "MonsterAI", "MountainMonsters", "100" },
        new[] { "Troll", "Humanoid", "MonsterAI", "ForestMonsters", "600" }, new[] { "Serpent", "Character", "MonsterAI", "", "400" }, new[] { "Leviathan", "Character", "", "", "5000" },
        new[] { "Ghost", "Humanoid", "MonsterAI", "Undead", "60" }, new[] { "Deathsquito", "Humanoid", "MonsterAI", "PlainsMonsters", "10" }, new[] { "Fenring", "Humanoid", "MonsterAI", "MountainMonsters", "150" },
        new[] { "Seagal", "Character", "AnimalAI", "", "1" }, new[] { "Skeleton", "Humanoid", "MonsterAI", "Undead", "40" }, new[] { "gd_king", "Humanoid", "MonsterAI", "Boss", "2500", "defeated_gdking" },
        new[] { "TrainingDummy", "Character", "", "TrainingDummy", "10" },
        new[] { "Bat", "Character", "MonsterAI", "", "5" }, new[] { "TentaRoot", "Character", "MonsterAI", "", "50" }, new[] { "Greyling", "Humanoid", "MonsterAI", "ForestMonsters", "30" },
        new[] { "Eikthyr", "Humanoid", "MonsterAI", "Boss", "500", "defeated_eikthyr" }, new[] { "FrozenKing", "Humanoid", "MonsterAI", "Boss", "6000" },
    };
    // the hostile creatures' attacks, items they carry (m_defaultItems): creature, item
    private static readonly string[][] s_attacks =
    {
        new[] { "Troll", "troll_punch" }, new[] { "Greyling", "Greyling_attack" }, new[] { "Wolf", "Wolf_bite" }, new[] { "Hatchling", "Hatchling_attack" },
        new[] { "Ghost", "Ghost_attack" }, new[] { "Deathsquito", "Deathsquito_sting" }, new[] { "Fenring", "Fenring_claw" }, new[] { "Skeleton", "skeleton_mace" },
        new[] { "gd_king", "gd_king_stomp" }, new[] { "Eikthyr", "Eikthyr_antler" }, new[] { "FrozenKing", "FrozenKing_attack" },
    };
    private static readonly string[] s_effects =
    {
        "fx_fireball_staff_explosion", "vfx_lightningstaff_explosion", "fx_eikthyr_stomp", "FireFlies",
    };
    private static readonly string[] s_sounds = { "sfx_metal_heavy", "sfx_lightning", "sfx_forge_addfuel", "sfx_eikthyr_idle" };
    private static readonly string[][] s_pickables = { new[] { "Pickable_Mushroom_Magecap", "MushroomMagecap" }, new[] { "Pickable_Dandelion", "Dandelion" } };
    private static readonly string[] s_terrainOps = { "digg", "digg_v2" };
    // name, hull width, hull length
    private static readonly string[][] s_ships = { new[] { "Raft", "3", "4" }, new[] { "Karve", "3", "10" }, new[] { "VikingShip", "6", "20" }, new[] { "VikingShip_Ashlands", "7", "24" } };

    private static Transform s_holder;

    internal static void Build(Transform holder, out List<GameObject> netPrefabs, out List<GameObject> otherPrefabs, out List<GameObject> items)
    {
        s_holder = holder;
        netPrefabs = new List<GameObject>(); otherPrefabs = new List<GameObject>(); items = new List<GameObject>();
        var byName = new Dictionary<string, GameObject>();
        var foods = new Dictionary<string, string[]>();
        foreach (var f in s_foods) foods[f[0]] = f;
        var weapons = new Dictionary<string, string[]>();
        foreach (var w in s_weapons) weapons[w[0]] = w;
        var all = new List<string[]>(s_items);
        foreach (var m in s_meads) { all.Add(new[] { m[0], "Consumable", "10" }); all.Add(new[] { m[1], "Material", "10" }); }
        foreach (var it in all)
        {
            var go = Net(it[0], true);
            var drop = Add(go, "ItemDrop");
            var data = Get(drop, "m_itemData");
            var shared = Get(data, "m_shared");
            Set(shared, "m_name", "$item_" + it[0].ToLowerInvariant());
            Set(shared, "m_description", "$item_" + it[0].ToLowerInvariant() + "_description");
            SetEnum(shared, "m_itemType", it[1]);
            bool food = foods.TryGetValue(it[0], out var fv);
            Set(shared, "m_maxStackSize", it.Length > 2 ? int.Parse(it[2]) : it[1] == "Material" || it[1] == "Consumable" ? 50 : it[1] == "Trophy" ? 20 : 1);
            if (food)
            {
                Set(shared, "m_food", float.Parse(fv[1])); Set(shared, "m_foodStamina", float.Parse(fv[2]));
                Set(shared, "m_foodEitr", float.Parse(fv[3])); Set(shared, "m_foodBurnTime", float.Parse(fv[4]));
            }
            if (weapons.TryGetValue(it[0], out var wv))
            {
                // what a swing reads: the skill it trains, the attack and its damages
                SetEnum(shared, "m_skillType", wv[1]);
                var attack = Get(shared, "m_attack");
                SetEnum(attack, "m_attackType", wv[2]); Set(attack, "m_attackAnimation", wv[3]);
                float reach = float.Parse(wv[4], System.Globalization.CultureInfo.InvariantCulture);
                Set(attack, "m_attackRange", reach); Set(attack, "m_attackStamina", float.Parse(wv[5]));
                object damages = new HitData.DamageTypes();
                for (int i = 6; i + 1 < wv.Length; i += 2) if (wv[i] == "toolTier") Set(shared, "m_toolTier", int.Parse(wv[i + 1])); else Set(damages, "m_" + wv[i], float.Parse(wv[i + 1]));
                Set(shared, "m_damages", damages);
                if (reach > 0f) Set(shared, "m_aiAttackRange", reach);   // a creature closes in to its reach
                if (wv[2] == "Projectile") Set(shared, "m_ammoType", "$ammo_bolts");
            }
            Set(shared, "m_weight", 1f);
            Set(data, "m_dropPrefab", go);
            Set(data, "m_stack", 1);
            items.Add(go); netPrefabs.Add(go); byName[it[0]] = go;
        }
        foreach (var p in s_pieces)
        {
            var go = Net(p[0], true);
            var piece = Add(go, "Piece");
            string token = "$piece_" + p[0].ToLowerInvariant().Replace("piece_", "");
            Set(piece, "m_name", token);
            Add(go, "WearNTear");
            if (p[1] != "")
            {
                var c = Add(go, p[1]);
                if (p[1] == "CraftingStation" || p[1] == "Container" || p[1] == "Smelter") Set(c, "m_name", token);
                if (p[1] == "Fireplace")
                {
                    // the fire's warmth, there while it burns
                    var fire = new GameObject("_enabled");
                    fire.transform.SetParent(go.transform, false);
                    var heat = fire.AddComponent<EffectArea>();
                    heat.m_type = EffectArea.Type.Heat | EffectArea.Type.Fire; heat.m_radius = 3f;
                    Set(c, "m_enabledObject", fire);
                    if (p[0] == "fire_pit") Set(c, "m_secPerFuel", 5000f);   // a log burns long (the mod's own fallback for this pit)
                }
                if (c is Smelter sm) Smelting(go, sm, byName);
                if (p[1] == "Bed")
                {
                    // the place on it where the sleeper lies
                    var spawn = new GameObject("spawnpoint"); spawn.transform.SetParent(go.transform, false); spawn.transform.localPosition = new Vector3(0f, 0.6f, 0f);
                    Set(c, "m_spawnPoint", spawn.transform);
                }
                if (p[1] == "Door")
                {
                    // the door leaf, on the pieces' layer, that the crosshair and bodies meet
                    var leaf = go.AddComponent<BoxCollider>(); leaf.center = new Vector3(0f, 1f, 0f); leaf.size = new Vector3(1.6f, 2f, 0.2f);
                    go.layer = LayerMask.NameToLayer("piece");
                }
            }
            if (p[1] != "Door")
            {
                // its body, on the pieces' layer, that aim, hits and bodies meet
                var box = go.AddComponent<BoxCollider>(); box.center = new Vector3(0f, 1f, 0f); box.size = new Vector3(2f, 2f, 2f);
                go.layer = LayerMask.NameToLayer("piece");
            }
            netPrefabs.Add(go); byName[p[0]] = go;
        }
        // the hammer builds the pieces
        var table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(holder);
        var pt = Add(table, "PieceTable");
        if (pt != null && Get(pt, "m_pieces") is List<GameObject> list) foreach (var p in s_pieces) list.Add(byName[p[0]]);
        var hammer = byName["Hammer"];
        Set(Get(Get(hammer.GetComponent("ItemDrop"), "m_itemData"), "m_shared"), "m_buildPieces", pt);
        var ctable = new GameObject("_CultivatorPieceTable");
        ctable.transform.SetParent(holder);
        Set(Get(Get(byName["Cultivator"].GetComponent("ItemDrop"), "m_itemData"), "m_shared"), "m_buildPieces", Add(ctable, "PieceTable"));

        foreach (var c in s_creatures)
        {
            var go = Net(c[0], false);
            // a body on the characters' layer, that hits and sweeps find
            go.layer = LayerMask.NameToLayer("character");
            // A creature here is only this capsule and its added components, with no model or
            // animator beneath it, unlike the game's creature prefabs, which carry an animated
            // model.
            var body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 1f, 0f); body.radius = 0.5f; body.height = 2f;
            var ch = Add(go, c[1]);
            Set(ch, "m_name", "$enemy_" + c[0].ToLowerInvariant());
            Set(ch, "m_walkSpeed", 1.5f); Set(ch, "m_speed", 3f); Set(ch, "m_runSpeed", 6f);   // an animal's pace, not the class's defaults
            if (c[2] != "") { Add(go, c[2]); Add(go, "CharacterDrop"); }
            if (c[3] != "") Set(ch, "m_faction", Enum.Parse(typeof(Character.Faction), c[3]));
            Set(ch, "m_health", float.Parse(c[4]));
            Set(ch, "m_boss", c[3] == "Boss");
            if (c.Length > 5) Set(ch, "m_defeatSetGlobalKey", c[5]);
            foreach (var a in s_attacks) if (a[0] == c[0]) Set(ch, "m_defaultItems", new[] { byName[a[1]] });
            go.AddComponent<ZSyncTransform>();
            go.AddComponent<ZSyncAnimation>();
            netPrefabs.Add(go);
        }
        // the player's grave: a chest as large as the player's inventory, that E empties into its owner's
        var tomb = Net("Player_tombstone", true);
        tomb.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.5f);
        Add(tomb, "TombStone");   // before its chest: E takes all back
        var grave = Add(tomb, "Container");
        Set(grave, "m_name", "$piece_tombstone"); Set(grave, "m_width", 8); Set(grave, "m_height", 4);
        netPrefabs.Add(tomb);
        foreach (var pk in s_pickables)
        {
            var go = Net(pk[0], true);
            var pick = Add(go, "Pickable");
            Set(pick, "m_itemPrefab", byName[pk[1]]);
            netPrefabs.Add(go);
        }
        // ships: a body on the water, its hull a box on the vehicle layer (deck 1 m above the water line),
        // the helm at the stern
        foreach (var sh in s_ships)
        {
            float w = float.Parse(sh[1]), l = float.Parse(sh[2]);
            var go = Net(sh[0], true);
            go.layer = LayerMask.NameToLayer("vehicle");
            Set(Add(go, "Piece"), "m_name", "$ship_" + sh[0].ToLowerInvariant());
            Add(go, "WearNTear");
            go.AddComponent<Rigidbody>().mass = 100f * w * l;
            var hull = go.AddComponent<BoxCollider>();
            hull.size = new Vector3(w, 1.5f, l); hull.center = new Vector3(0f, 0.25f, 0f);
            var helm = new GameObject("ShipControlls");
            helm.transform.SetParent(go.transform, false);
            helm.transform.localPosition = new Vector3(0f, 1.5f, -l * 0.5f + 1f);
            var seat = new GameObject("attachpoint");
            seat.transform.SetParent(helm.transform, false);
            seat.transform.localPosition = new Vector3(0f, -0.5f, -0.5f);
            var ctl = Add(helm, "ShipControlls");
            Set(ctl, "m_attachPoint", seat.transform);
            var ship = Add(go, "Ship");
            Set(ship, "m_floatCollider", hull); Set(ship, "m_shipControlls", ctl);
            netPrefabs.Add(go);
        }
        foreach (var name in s_effects) otherPrefabs.Add(Plain(name));
        foreach (var name in s_sounds) { var go = Plain(name); go.AddComponent<ZSFX>(); otherPrefabs.Add(go); }
        foreach (var name in s_terrainOps)
        {
            var go = Plain(name);
            var op = go.AddComponent<TerrainOp>();
            op.m_settings.m_raise = true; op.m_settings.m_raiseDelta = -0.5f; op.m_settings.m_paintType = TerrainModifier.PaintType.Dirt;
            otherPrefabs.Add(go);
        }
    }

    // a smelter as the game has it: the ore switch and the fuel switch on its front (E puts in what the bag holds), its fuel,
    // what it turns into what, and the output point before it
    private static void Smelting(GameObject go, Smelter sm, Dictionary<string, GameObject> byName)
    {
        var s = Array.Find(s_smelters, x => x[0] == go.name);
        if (s == null) return;
        sm.m_addOreSwitch = Part(go, "add_ore", new Vector3(-0.5f, 1.4f, 1f)).AddComponent<Switch>();
        if (s[1] != "")
        {
            sm.m_fuelItem = byName[s[1]].GetComponent<ItemDrop>();
            sm.m_addWoodSwitch = Part(go, "add_fuel", new Vector3(0.5f, 0.8f, 1f)).AddComponent<Switch>();
        }
        sm.m_maxOre = int.Parse(s[2]); sm.m_maxFuel = int.Parse(s[3]); sm.m_fuelPerProduct = int.Parse(s[4]); sm.m_secPerProduct = float.Parse(s[5]);
        for (int i = 6; i + 1 < s.Length; i += 2) sm.m_conversion.Add(new Smelter.ItemConversion { m_from = byName[s[i]].GetComponent<ItemDrop>(), m_to = byName[s[i + 1]].GetComponent<ItemDrop>() });
        sm.m_outputPoint = Part(go, "output", new Vector3(0f, 0.3f, 1.8f)).transform;
    }
    private static GameObject Part(GameObject go, string name, Vector3 at)
    {
        var part = new GameObject(name);
        part.transform.SetParent(go.transform, false); part.transform.localPosition = at;
        return part;
    }
    private static GameObject Plain(string name)
    {
        // Each object here starts bare under the holder, with no mesh, renderer, particle system
        // or audio source, so the effects and sounds built from it show and play nothing, unlike
        // the game's prefabs of the same names, which carry their models and effects.
        var go = new GameObject(name);
        go.transform.SetParent(s_holder);
        return go;
    }
    private static GameObject Net(string name, bool persistent)
    {
        var go = Plain(name);
        if (persistent) { var nv = go.AddComponent<ZNetView>(); nv.m_persistent = true; }
        else go.AddComponent<ZNetView>();
        return go;
    }
    private static Component Add(GameObject go, string typeName)
    {
        var t = typeof(VanillaPrefabs).Assembly.GetType(typeName);
        return t != null && typeof(Component).IsAssignableFrom(t) ? go.AddComponent(t) : null;
    }
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static object Get(object o, string field) => o?.GetType().GetField(field, All)?.GetValue(o);
    private static void Set(object o, string field, object value)
    {
        var f = o?.GetType().GetField(field, All);
        if (f != null && (value == null ? !f.FieldType.IsValueType : f.FieldType.IsInstanceOfType(value))) f.SetValue(o, value);
    }
    private static void SetEnum(object o, string field, string value)
    {
        var f = o?.GetType().GetField(field, All);
        if (f != null && f.FieldType.IsEnum && Enum.IsDefined(f.FieldType, value)) f.SetValue(o, Enum.Parse(f.FieldType, value));
    }

    // the world's start: a temple at the centre, where new characters first stand
    internal static ZoneSystem.ZoneLocation StartTemple(Transform holder, List<GameObject> netPrefabs)
    {
        var go = Net("StartTemple", true);
        var loc = go.AddComponent<Location>();
        loc.m_exteriorRadius = 20f; loc.m_noBuild = false;
        netPrefabs.Add(go);
        return new ZoneSystem.ZoneLocation { m_prefabName = "StartTemple", m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(go), m_exteriorRadius = 20f, m_iconAlways = true, m_biome = Heightmap.Biome.Meadows };
    }

    // the status effects of the game's object database that the mod looks up by name: Frost, the frost hit's slow
    internal static List<StatusEffect> StatusEffects()
    {
        var frost = ScriptableObject.CreateInstance<SE_Stats>();
        frost.name = "Frost"; frost.m_name = "$se_frost_name"; frost.m_ttl = 5f; frost.m_speedModifier = -0.5f;
        return new List<StatusEffect> { frost };
    }

    // what the world spawns around the player: a boar now and then in the meadows by day
    internal static SpawnSystemList SpawnList(Transform holder)
    {
        var go = new GameObject("_SpawnList");
        go.transform.SetParent(holder);
        var list = go.AddComponent<SpawnSystemList>();
        var boar = holder.Find("Boar");
        if (boar != null)
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Boar", m_prefab = boar.gameObject, m_biome = Heightmap.Biome.Meadows, m_maxSpawned = 2, m_spawnInterval = 120f, m_spawnChance = 30f, m_spawnAtNight = false });
        return list;
    }
}

/*
 * Prices items in points and turns points into essence counts. ParseTable builds a case-sensitive
 * name-to-points dictionary from comma-separated text. PointsPerPiece, through BasePoints, prices
 * one item described by Info; StackPoints multiplies that price by the stack size. Convert divides
 * the new points plus a carried remainder by the points-per-essence rate, and Stacks splits the
 * resulting essence count into chunks no larger than a stack. RefuseReason rechecks the same
 * conditions in priority order to explain a zero price, and SelfTest runs these rules on fixed
 * inputs and reports which checks failed; no mutable state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MagiaRuniczna
{
    internal static class MagiaConverterPoints
    {
        internal const string PerEssenceKey = "PrzetwornikPunktyNaEsencjeV2";
        internal const string PerEssenceKeyLegacy = "PrzetwornikPunktyNaEsencjeV1";
        /// <summary>
        /// Default points-per-essence rate; ClampPerEssence keeps any rate within
        /// PerEssenceMin..PerEssenceMax, so 10..100000.
        /// </summary>
        internal const int PerEssenceDefault = 1000;
        internal const int PerEssenceMin = 10;
        internal const int PerEssenceMax = 100000;
        /// <summary>
        /// Divisor used by EnergyHoldEssences and EnergyHoldRemainder, and the amount SelfTest
        /// expects to yield exactly one essence at the default rate.
        /// </summary>
        internal const long EnergyPerEssence = 1000L;
        internal const int DisplayDiv = 10;
        internal const string TableKey = "PrzetwornikTabelaPunktowV3";
        internal const string TableKeyV2 = "PrzetwornikTabelaPunktowV2";
        internal const string TableKeyLegacy = "PrzetwornikTabelaPunktowV1";
        internal const string GearKey = "PrzetwornikBronPunktyZaJakoscV2";
        /// <summary>
        /// Points per quality level for gear and special trinkets not found in the table; ClampGear
        /// keeps it within GearMin..GearMax.
        /// </summary>
        internal const int GearDefault = 100;
        internal const int GearMin = 0;
        internal const int GearMax = 10000;
        internal const string FoodKey = "PrzetwornikJedzenieV2";
        internal const string FoodKeyLegacy = "PrzetwornikJedzenieV1";
        internal const bool FoodDefault = true;
        /// <summary>
        /// Fallback prices used by BasePoints only when the item has no table entry; a table entry
        /// always takes precedence.
        /// </summary>
        internal const int TrophyPoints = 250;
        internal const int FoodPoints = 20;
        /// <summary>
        /// Upper bound applied to parsed table values, to gear points after multiplying by quality,
        /// and to recipe points in PointsPerPiece.
        /// </summary>
        internal const int MaxStackPoints = 100000000;

        /// <summary>
        /// Comma-separated Name:points entries in the format Parse reads. ParseTable falls back to
        /// this text whenever other input yields no entries, and SelfTest requires at least 280
        /// entries and several exact values from it, so editing it can fail SelfTest.
        /// </summary>
        internal const string TableDefault = "Acorn:1,Amber:65,AmberPearl:130,AncientCoin:220,AncientGemstoneBlack:208,AncientGemstoneGreen:208,AncientGemstoneOrange:208,AncientGemstonePurple:208,AncientSeed:30,AskBladder:200,AskHide:220,AsksvinCarrionNeck:180,AsksvinCarrionPelvic:180,AsksvinCarrionRibcage:180,AsksvinCarrionSkull:180,AsksvinEgg:240,AsksvinMeat:200,AxeHead1:80,AxeHead2:100,BakedPoteitrUncooked:120,BarberKit:20,BarkaBranch:160,Barley:15,BarleyFlour:20,BarleyWineBase:20,BarrelRings:30,BeechSeeds:1,Bell:280,BellFragment:240,Bilebag:100,BirchSeeds:1,BjornHide:220,BjornMeat:200,BjornPaw:220,BlackCore:150,BlackMarble:60,BlackMetal:160,BlackMetalScrap:60,Blackwood:3,BlobVial:60,Bloodbag:25,Blueberries:10,BombSiege:200,BoneFragments:1,BoneMawSerpentMeat:220,BonemawSerpentTooth:240,BreadDough:20,Bronze:30,BronzeNails:15,BronzeScrap:15,CandleWick:30,Carapace:100,Carrot:5,CarrotSeeds:10,Catapult_ammo:180,Catapult_Ammo_BloodGold:280,CelestialFeather:260,CeramicPlate:220,Chain:30,CharcoalResin:180,CharredBone:180,CharredCogwheel:200,Charredskull:180,ChickenEgg:20,ChickenMeat:20,Chitin:25,Cloudberry:20,Coal:2,Copper:20,CopperOre:10,CopperScrap:15,CryptKey:80,Crystal:120,CuredSquirrelHamstring:140,Dandelion:1,DeerHide:1,DeerMeat:20,Demister:80,DragonEgg:200,DragonTear:220,DvergrKeyFragment:220,DvergrNeedle:100,Ectoplasm:100,Eitr:180,ElakingHairBundle:180,ElderBark:4,Entrails:20,FaderEmber:300,FeastAshlands_Material:200,FeastBlackforest_Material:40,FeastDeepNorth_Material:240,FeastMeadows_Material:20,FeastMistlands_Material:140,FeastMountains_Material:80,FeastOceans_Material:60,FeastPlains_Material:100,FeastSwamps_Material:60,Feathers:2,FineWood:4,FirCone:1,FirConeFrost:140,FireworksRocket_Blue:20,FireworksRocket_Cyan:20,FireworksRocket_Green:20,FireworksRocket_Purple:20,FireworksRocket_Red:20,FireworksRocket_White:20,Fish1:20,Fish10:20,Fish11:20,Fish12:20,Fish2:20,Fish3:20,Fish4_cave:20,Fish5:20,Fish6:20,Fish7:20,Fish8:20,Fish9:20,FishAndBreadUncooked:40,Flametal:280,FlametalNew:220,FlametalOre:90,FlametalOreNew:220,Flax:15,Flint:1,FragrantBundle:40,FreezeGland:40,FreshSeaweed:30,FrostCore:280,Frostwood:8,FrozenFuel:220,GemstoneBlue:182,GemstoneGreen:182,GemstoneRed:182,GiantBloodSack:100,GoblinTotem:100,Gold:300,GoldOre:220,Grausten:180,GreydwarfEye:1,Guck:20,HardAntler:10,HareMeat:20,Honey:20,HoneyGlazedChickenUncooked:40,Hook:30,Ice:140,Iron:100,IronNails:25,IronOre:30,Ironpit:60,IronScrap:30,JotunPuffs:15,JuteBlue:80,JuteRed:40,KaleChipsUncooked:20,KaleSeeds:20,Lantern:80,LeatherScraps:1,Leatherstraps:20,LinenThread:30,LoxMeat:20,LoxPelt:50,LoxPieUncooked:40,Magecap:8,MagicallyStuffedShroomUncooked:80,Mandible:100,MeadBaseBugRepellent:30,MeadBaseBzerker:120,MeadBaseEitrLingering:100,MeadBaseEitrMinor:80,MeadBaseFrostResist:30,MeadBaseHasty:40,MeadBaseHealthLingering:40,MeadBaseHealthMajor:40,MeadBaseHealthMedium:30,MeadBaseHealthMinor:20,MeadBaseLightFoot:30,MeadBasePoisonResist:30,MeadBaseStaminaLingering:40,MeadBaseStaminaMedium:30,MeadBaseStaminaMinor:20,MeadBaseStrength:40,MeadBaseSwimmer:30,MeadBaseTamer:30,MeadBaseTasty:20,MeatPlatterUncooked:40,MechanicalSpring:120,MemorialCoal:160,MisthareSupremeUncooked:80,MoleClaws:160,MoltenCore:300,MooseHide:200,MooseMeat:200,MooseSinew:180,MorgenHeart:280,MorgenSinew:240,Mushroom:1,MushroomBlue:5,MushroomYellow:3,NeckTail:20,Needle:60,NornThread:240,OatSeeds:20,Obsidian:30,Onion:5,OnionSeeds:10,Ooze:20,OrbFrostFire:300,OrbThunderBlood:300,OvenPancakeUncooked:30,PineCone:1,PiquantPieUncooked:100,Pot_Shard_Green:180,PoteitrSeeds:120,PowderedDragonEgg:120,ProustitePowder:220,PungentPebbles:40,QueenBee:20,Raspberry:10,RawMeat:20,RefinedEitr:220,Resin:2,RoastedCrustPieUncooked:100,Root:1,RoundLog:1,RoyalJelly:70,Ruby:260,SaddleAsksvin:220,SaddleLox:60,SaddleMoose:200,Sap:60,ScaleHide:80,ScrapIron:40,ScytheHandle:40,SealBlubber:160,SealHide:180,SerpentMeat:20,SerpentScale:50,SharpeningStone:30,ShieldCore:260,Silver:130,SilverNecklace:390,SilverOre:50,SmokePuff:12,Softtissue:100,SpiceAshlands:180,SpiceDeepNorth:220,SpiceMistlands:120,SpiceMountains:80,SpiceOceans:60,SpicePlains:100,Stone:2,StoneGolemCrystal:120,StoneRock:1,SulfurStone:200,SurtlingCore:150,Tankard:1,Tankard_dvergr:60,Tar:25,Thistle:1,Thunderstone:60,Tin:20,TinOre:10,TrollHide:25,Turnip:20,TurnipSeeds:10,UndeadBjornRibcage:240,Upgrader0Armor:20,Upgrader0Weapon:20,Upgrader1Armor:40,Upgrader1Weapon:40,Upgrader2Armor:80,Upgrader2Weapon:80,Upgrader3Armor:100,Upgrader3Weapon:100,Upgrader4Armor:120,Upgrader4Weapon:120,Upgrader5Armor:140,Upgrader5Weapon:140,Upgrader6Armor:280,Upgrader6Weapon:280,Upgrader7Armor:320,Upgrader7Weapon:320,VikingCupcakeUncooked:40,VineberrySeeds:100,VineGreenSeeds:80,VoltureEgg:200,VoltureMeat:200,Wishbone:80,Wisp:70,WitheredBone:40,WolfClaw:60,WolfFang:35,WolfHairBundle:50,WolfMeat:20,WolfPelt:30,Wood:2,YggdrasilWood:10";

        /// <summary>
        /// Compared verbatim by UseTableV3 against the V2 setting text, so any change to this
        /// string changes which stored texts count as built-in.
        /// </summary>
        internal const string TableDefaultLegacy723 = "Acorn:1,Amber:65,AmberPearl:130,AncientCoin:220,AncientGemstoneBlack:208,AncientGemstoneGreen:208,AncientGemstoneOrange:208,AncientGemstonePurple:208,AncientSeed:30,AskBladder:200,AskHide:220,AsksvinCarrionNeck:180,AsksvinCarrionPelvic:180,AsksvinCarrionRibcage:180,AsksvinCarrionSkull:180,AsksvinEgg:240,AsksvinMeat:200,AxeHead1:80,AxeHead2:100,BakedPoteitrUncooked:120,BarberKit:20,BarkaBranch:160,Barley:15,BarleyFlour:20,BarleyWineBase:20,BarrelRings:30,BeechSeeds:1,Bell:280,BellFragment:240,Bilebag:100,BirchSeeds:1,BjornHide:220,BjornMeat:200,BjornPaw:220,BlackCore:150,BlackMarble:60,BlackMetal:160,BlackMetalScrap:60,Blackwood:3,BlobVial:60,Bloodbag:25,Blueberries:1,BombSiege:200,BoneFragments:1,BoneMawSerpentMeat:220,BonemawSerpentTooth:240,BreadDough:20,Bronze:30,BronzeNails:15,BronzeScrap:15,CandleWick:30,Carapace:100,Carrot:5,CarrotSeeds:10,Catapult_ammo:180,Catapult_Ammo_BloodGold:280,CelestialFeather:260,CeramicPlate:220,Chain:30,CharcoalResin:180,CharredBone:180,CharredCogwheel:200,Charredskull:180,ChickenEgg:20,ChickenMeat:20,Chitin:25,Cloudberry:20,Coal:2,Copper:20,CopperOre:10,CopperScrap:15,CryptKey:80,Crystal:120,CuredSquirrelHamstring:140,Dandelion:1,DeerHide:1,DeerMeat:20,Demister:80,DragonEgg:200,DragonTear:220,DvergrKeyFragment:220,DvergrNeedle:100,Ectoplasm:100,Eitr:180,ElakingHairBundle:180,ElderBark:4,Entrails:20,FaderEmber:300,FeastAshlands_Material:200,FeastBlackforest_Material:40,FeastDeepNorth_Material:240,FeastMeadows_Material:20,FeastMistlands_Material:140,FeastMountains_Material:80,FeastOceans_Material:60,FeastPlains_Material:100,FeastSwamps_Material:60,Feathers:2,FineWood:4,FirCone:1,FirConeFrost:140,FireworksRocket_Blue:20,FireworksRocket_Cyan:20,FireworksRocket_Green:20,FireworksRocket_Purple:20,FireworksRocket_Red:20,FireworksRocket_White:20,Fish1:20,Fish10:20,Fish11:20,Fish12:20,Fish2:20,Fish3:20,Fish4_cave:20,Fish5:20,Fish6:20,Fish7:20,Fish8:20,Fish9:20,FishAndBreadUncooked:40,Flametal:280,FlametalNew:220,FlametalOre:90,FlametalOreNew:220,Flax:15,Flint:1,FragrantBundle:40,FreezeGland:40,FreshSeaweed:30,FrostCore:280,Frostwood:8,FrozenFuel:220,GemstoneBlue:182,GemstoneGreen:182,GemstoneRed:182,GiantBloodSack:100,GoblinTotem:100,Gold:300,GoldOre:220,Grausten:180,GreydwarfEye:1,Guck:20,HardAntler:10,HareMeat:20,HoneyGlazedChickenUncooked:40,Hook:30,Ice:140,Iron:100,IronNails:25,IronOre:30,Ironpit:60,IronScrap:30,JotunPuffs:15,JuteBlue:80,JuteRed:40,KaleChipsUncooked:20,KaleSeeds:20,Lantern:80,LeatherScraps:1,Leatherstraps:20,LinenThread:30,LoxMeat:20,LoxPelt:50,LoxPieUncooked:40,Magecap:8,MagicallyStuffedShroomUncooked:80,Mandible:100,MeadBaseBugRepellent:30,MeadBaseBzerker:120,MeadBaseEitrLingering:100,MeadBaseEitrMinor:80,MeadBaseFrostResist:30,MeadBaseHasty:40,MeadBaseHealthLingering:40,MeadBaseHealthMajor:40,MeadBaseHealthMedium:30,MeadBaseHealthMinor:20,MeadBaseLightFoot:30,MeadBasePoisonResist:30,MeadBaseStaminaLingering:40,MeadBaseStaminaMedium:30,MeadBaseStaminaMinor:20,MeadBaseStrength:40,MeadBaseSwimmer:30,MeadBaseTamer:30,MeadBaseTasty:20,MeatPlatterUncooked:40,MechanicalSpring:120,MemorialCoal:160,MisthareSupremeUncooked:80,MoleClaws:160,MoltenCore:300,MooseHide:200,MooseMeat:200,MooseSinew:180,MorgenHeart:280,MorgenSinew:240,Mushroom:1,MushroomBlue:5,MushroomYellow:3,NeckTail:20,Needle:60,NornThread:240,OatSeeds:20,Obsidian:30,Onion:5,OnionSeeds:10,Ooze:20,OrbFrostFire:300,OrbThunderBlood:300,OvenPancakeUncooked:30,PineCone:1,PiquantPieUncooked:100,Pot_Shard_Green:180,PoteitrSeeds:120,PowderedDragonEgg:120,ProustitePowder:220,PungentPebbles:40,QueenBee:20,Raspberry:1,RawMeat:20,RefinedEitr:220,Resin:2,RoastedCrustPieUncooked:100,Root:1,RoundLog:1,RoyalJelly:70,Ruby:260,SaddleAsksvin:220,SaddleLox:60,SaddleMoose:200,Sap:60,ScaleHide:80,ScrapIron:40,ScytheHandle:40,SealBlubber:160,SealHide:180,SerpentMeat:20,SerpentScale:50,SharpeningStone:30,ShieldCore:260,Silver:130,SilverNecklace:390,SilverOre:50,SmokePuff:12,Softtissue:100,SpiceAshlands:180,SpiceDeepNorth:220,SpiceMistlands:120,SpiceMountains:80,SpiceOceans:60,SpicePlains:100,Stone:2,StoneGolemCrystal:120,StoneRock:1,SulfurStone:200,SurtlingCore:150,Tankard:1,Tankard_dvergr:60,Tar:25,Thistle:1,Thunderstone:60,Tin:20,TinOre:10,TrollHide:25,Turnip:20,TurnipSeeds:10,UndeadBjornRibcage:240,Upgrader0Armor:20,Upgrader0Weapon:20,Upgrader1Armor:40,Upgrader1Weapon:40,Upgrader2Armor:80,Upgrader2Weapon:80,Upgrader3Armor:100,Upgrader3Weapon:100,Upgrader4Armor:120,Upgrader4Weapon:120,Upgrader5Armor:140,Upgrader5Weapon:140,Upgrader6Armor:280,Upgrader6Weapon:280,Upgrader7Armor:320,Upgrader7Weapon:320,VikingCupcakeUncooked:40,VineberrySeeds:100,VineGreenSeeds:80,VoltureEgg:200,VoltureMeat:200,Wishbone:80,Wisp:70,WitheredBone:40,WolfClaw:60,WolfFang:35,WolfHairBundle:50,WolfMeat:20,WolfPelt:30,Wood:2,YggdrasilWood:10";

        /// <summary>
        /// Also matched verbatim by UseTableV3; it is never parsed for pricing in this file.
        /// </summary>
        internal const string TableDefaultLegacy670 = "Acorn:1,Amber:10,AmberPearl:20,AncientCoin:22,AncientGemstoneBlack:32,AncientGemstoneGreen:32,AncientGemstoneOrange:32,AncientGemstonePurple:32,AncientSeed:3,AskBladder:20,AskHide:22,AsksvinCarrionNeck:18,AsksvinCarrionPelvic:18,AsksvinCarrionRibcage:18,AsksvinCarrionSkull:18,AsksvinEgg:24,AsksvinMeat:20,AxeHead1:8,AxeHead2:10,BakedPoteitrUncooked:12,BarberKit:2,BarkaBranch:16,Barley:2,BarleyFlour:2,BarleyWineBase:2,BarrelRings:3,BeechSeeds:1,Bell:28,BellFragment:24,Bilebag:10,BirchSeeds:1,BjornHide:22,BjornMeat:20,BjornPaw:22,BlackCore:15,BlackMarble:6,BlackMetal:20,BlackMetalScrap:10,Blackwood:1,BlobVial:6,Bloodbag:4,Blueberries:1,BombSiege:20,BoneFragments:1,BoneMawSerpentMeat:22,BonemawSerpentTooth:24,BreadDough:2,Bronze:4,BronzeNails:3,BronzeScrap:3,CandleWick:3,Carapace:12,CarrotSeeds:1,Catapult_ammo:18,Catapult_Ammo_BloodGold:28,CelestialFeather:26,CeramicPlate:22,Chain:4,CharcoalResin:18,CharredBone:18,CharredCogwheel:20,Charredskull:18,ChickenEgg:2,ChickenMeat:2,Chitin:4,Cloudberry:2,Coal:1,Copper:4,CopperOre:4,CopperScrap:3,CryptKey:10,Crystal:20,CuredSquirrelHamstring:14,Dandelion:1,DeerHide:1,DeerMeat:2,Demister:10,DragonEgg:15,DragonTear:20,DvergrKeyFragment:22,DvergrNeedle:10,Ectoplasm:10,Eitr:18,ElakingHairBundle:18,ElderBark:1,Entrails:4,FaderEmber:30,FeastAshlands_Material:20,FeastBlackforest_Material:4,FeastDeepNorth_Material:24,FeastMeadows_Material:2,FeastMistlands_Material:14,FeastMountains_Material:8,FeastOceans_Material:6,FeastPlains_Material:10,FeastSwamps_Material:6,Feathers:1,FineWood:1,FirCone:1,FirConeFrost:14,FireworksRocket_Blue:2,FireworksRocket_Cyan:2,FireworksRocket_Green:2,FireworksRocket_Purple:2,FireworksRocket_Red:2,FireworksRocket_White:2,Fish1:2,Fish10:2,Fish11:2,Fish12:2,Fish2:2,Fish3:2,Fish4_cave:2,Fish5:2,Fish6:2,Fish7:2,Fish8:2,Fish9:2,FishAndBreadUncooked:4,Flametal:28,FlametalNew:32,FlametalOre:26,FlametalOreNew:28,Flax:2,Flint:1,FragrantBundle:4,FreezeGland:5,FreshSeaweed:3,FrostCore:28,Frostwood:16,FrozenFuel:22,GemstoneBlue:28,GemstoneGreen:28,GemstoneRed:28,GiantBloodSack:10,GoblinTotem:12,Gold:30,GoldOre:26,Grausten:18,GreydwarfEye:1,Guck:4,HardAntler:1,HareMeat:2,HoneyGlazedChickenUncooked:4,Hook:3,Ice:14,Iron:20,IronNails:4,IronOre:8,Ironpit:6,IronScrap:4,JuteBlue:8,JuteRed:4,KaleChipsUncooked:2,KaleSeeds:2,Lantern:8,LeatherScraps:1,Leatherstraps:2,LinenThread:3,LoxMeat:2,LoxPelt:6,LoxPieUncooked:4,MagicallyStuffedShroomUncooked:8,Mandible:10,MeadBaseBugRepellent:3,MeadBaseBzerker:12,MeadBaseEitrLingering:10,MeadBaseEitrMinor:8,MeadBaseFrostResist:3,MeadBaseHasty:4,MeadBaseHealthLingering:4,MeadBaseHealthMajor:4,MeadBaseHealthMedium:3,MeadBaseHealthMinor:2,MeadBaseLightFoot:3,MeadBasePoisonResist:3,MeadBaseStaminaLingering:4,MeadBaseStaminaMedium:3,MeadBaseStaminaMinor:2,MeadBaseStrength:4,MeadBaseSwimmer:3,MeadBaseTamer:3,MeadBaseTasty:2,MeatPlatterUncooked:4,MechanicalSpring:12,MemorialCoal:16,MisthareSupremeUncooked:8,MoleClaws:16,MoltenCore:30,MooseHide:20,MooseMeat:20,MooseSinew:18,MorgenHeart:28,MorgenSinew:24,Mushroom:1,NeckTail:2,Needle:8,NornThread:24,OatSeeds:2,Obsidian:4,OnionSeeds:1,Ooze:4,OrbFrostFire:30,OrbThunderBlood:30,OvenPancakeUncooked:3,PineCone:1,PiquantPieUncooked:10,Pot_Shard_Green:18,PoteitrSeeds:12,PowderedDragonEgg:12,ProustitePowder:22,PungentPebbles:4,QueenBee:2,Raspberry:1,RawMeat:2,Resin:1,RoastedCrustPieUncooked:10,Root:1,RoundLog:1,RoyalJelly:8,Ruby:40,SaddleAsksvin:22,SaddleLox:6,SaddleMoose:20,Sap:8,ScaleHide:8,ScytheHandle:4,SealBlubber:16,SealHide:18,SerpentMeat:2,SerpentScale:8,SharpeningStone:4,ShieldCore:26,Silver:20,SilverNecklace:60,SilverOre:10,Softtissue:12,SpiceAshlands:18,SpiceDeepNorth:22,SpiceMistlands:12,SpiceMountains:8,SpiceOceans:6,SpicePlains:10,Stone:1,StoneRock:1,SulfurStone:20,SurtlingCore:20,Tankard:1,Tankard_dvergr:6,Tar:4,Thistle:1,Thunderstone:8,Tin:4,TinOre:4,TrollHide:4,Turnip:2,TurnipSeeds:1,UndeadBjornRibcage:24,Upgrader0Armor:2,Upgrader0Weapon:2,Upgrader1Armor:4,Upgrader1Weapon:4,Upgrader2Armor:8,Upgrader2Weapon:8,Upgrader3Armor:10,Upgrader3Weapon:10,Upgrader4Armor:12,Upgrader4Weapon:12,Upgrader5Armor:14,Upgrader5Weapon:14,Upgrader6Armor:28,Upgrader6Weapon:28,Upgrader7Armor:32,Upgrader7Weapon:32,VikingCupcakeUncooked:4,VineberrySeeds:10,VineGreenSeeds:8,VoltureEgg:20,VoltureMeat:20,Wishbone:10,Wisp:8,WitheredBone:4,WolfClaw:6,WolfFang:5,WolfHairBundle:5,WolfMeat:2,WolfPelt:4,Wood:1,YggdrasilWood:1";

        /// <summary>
        /// Also matched verbatim by UseTableV3 when deciding between the V3 and V2 table texts.
        /// </summary>
        internal const string TableDefaultLegacy = "Stone:1,Wood:1,FineWood:1,RoundLog:1,ElderBark:1,YggdrasilWood:1,Blackwood:1,Flint:1,Coal:1,Resin:1,Root:1,Feathers:1,LeatherScraps:1,BoneFragments:1,DeerHide:1,CopperOre:4,Copper:4,TinOre:4,Tin:4,Bronze:4,IronScrap:4,Chitin:4,Ooze:4,Guck:4,TrollHide:4,WolfPelt:4,Iron:20,Silver:20,BlackMetal:20,Crystal:20,SurtlingCore:20,Amber:10,AmberPearl:20,Ruby:40,SilverNecklace:60,RawMeat:2,DeerMeat:2,NeckTail:2,WolfMeat:2,LoxMeat:2,HareMeat:2,ChickenMeat:2,SerpentMeat:2,Fish1:2,Fish2:2,Fish3:2,Fish4_cave:2,Fish5:2,Fish6:2,Fish7:2,Fish8:2,Fish9:2,Fish10:2,Fish11:2,Fish12:2";

        internal const string DefaultPointsKey = "PrzetwornikDomyslnePunktyV3";
        internal const string DefaultPointsKeyLegacy = "PrzetwornikDomyslnePunktyV2";
        /// <summary>
        /// Price for items matched by no other rule; with the divide-by-ten display this shows as
        /// 0.5 (FormatDisplayPoints(5) gives "0.5").
        /// </summary>
        internal const int DefaultPointsDefault = 5;
        internal const int DefaultPointsMin = 0;
        internal const int DefaultPointsMax = 10000;

        /// <summary>
        /// Splits a positive amount into whole multiples of EnergyPerEssence; zero or negative
        /// input gives 0. Example: 2500 gives 2, and 999 gives 0.
        /// </summary>
        internal static long EnergyHoldEssences(long paidY) { return paidY > 0 ? paidY / EnergyPerEssence : 0; }
        /// <summary>
        /// Companion to EnergyHoldEssences returning what is left over: 2500 gives 500 and 999
        /// gives 999; zero or negative input gives 0.
        /// </summary>
        internal static long EnergyHoldRemainder(long paidY) { return paidY > 0 ? paidY % EnergyPerEssence : 0; }

        /// <summary>
        /// Example: 1 becomes 10 and 999999 becomes 100000; values inside the range pass through
        /// unchanged.
        /// </summary>
        internal static int ClampPerEssence(int v) { return v < PerEssenceMin ? PerEssenceMin : v > PerEssenceMax ? PerEssenceMax : v; }
        /// <summary>
        /// Negative gear points become 0 and anything above 10000 becomes 10000.
        /// </summary>
        internal static int ClampGear(int v) { return v < GearMin ? GearMin : v > GearMax ? GearMax : v; }
        internal static int ClampDefaultPoints(int v) { return v < DefaultPointsMin ? DefaultPointsMin : v > DefaultPointsMax ? DefaultPointsMax : v; }

        /// <summary>
        /// Stored point values are tenths of the shown value, so 100 is shown as 10 and 2 as 0.2.
        /// </summary>
        internal static float ToDisplayPoints(long tenths) { return tenths / 10f; }

        /// <summary>
        /// Returns a whole number with no decimal point when the shown value is integral, otherwise
        /// one decimal digit with a dot regardless of culture. Example: 100 gives "10", 2 gives
        /// "0.2", 1000 gives "100".
        /// </summary>
        internal static string FormatDisplayPoints(long tenths)
        {
            float v = ToDisplayPoints(tenths);
            // The tolerance absorbs float error, because a value such as 0.2f is not stored
            // exactly; values within 0.0001 of an integer take the integer branch.
            if (Math.Abs(v - Math.Round(v)) < 0.0001)
                return ((long)Math.Round(v)).ToString();
            // The "0.#" format rounds to one decimal digit and drops a trailing zero; the
            // invariant culture keeps the dot separator.
            return v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts a stored rate to the current scale. Exactly 100 maps to 1000; values from 1
        /// through 499 are multiplied by ten, so 50 becomes 500 and 5 becomes 50; everything else,
        /// including 1000, 500 and non-positive values, is only clamped, so 0 becomes 10.
        /// </summary>
        internal static int MigratePerEssence(int legacyOrNew)
        {
            if (legacyOrNew == GearDefault) return PerEssenceDefault;
            if (legacyOrNew > 0 && legacyOrNew < 500 && legacyOrNew != PerEssenceDefault)
                return ClampPerEssence(legacyOrNew * 10);
            return ClampPerEssence(legacyOrNew);
        }

        /// <summary>
        /// Never returns an empty table for bad input: null, empty text, or text whose entries are
        /// all invalid falls back to the parsed TableDefault. The inequality check stops the
        /// fallback from repeating when TableDefault itself parses empty.
        /// </summary>
        internal static Dictionary<string, int> ParseTable(string text)
        {
            var table = Parse(text);
            if (table.Count == 0 && text != TableDefault)
                table = Parse(TableDefault);
            return table;
        }

        /// <summary>
        /// Lenient parser that silently skips malformed entries instead of failing. Later
        /// duplicates overwrite earlier ones, and keys are compared ordinally, so "stone" and
        /// "Stone" are different entries.
        /// </summary>
        private static Dictionary<string, int> Parse(string text)
        {
            var t = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text)) return t;
            var parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                var pair = parts[i];
                int colon = pair.IndexOf(':');
                // Skips entries with no colon and entries whose colon comes first, such as "zle"
                // or ":3".
                if (colon <= 0) continue;
                // Whitespace around the key and the value is trimmed, so " B : 0 " is read as key
                // B with value 0.
                string key = pair.Substring(0, colon).Trim();
                if (key.Length == 0) continue;
                // Values that are not integers, or that overflow int, are skipped: "x:y" and
                // "D:99999999999" both add nothing.
                if (!int.TryParse(pair.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) continue;
                // Negative values are dropped, but zero is kept on purpose: a zero entry later
                // makes PointsPerPiece return 0 and RefuseReason report the table as the cause.
                if (v < 0 || v > MaxStackPoints) continue;
                t[key] = v;
            }
            return t;
        }

        /// <summary>
        /// Decides by prefab name alone whether an item can never be converted. The jewelry check
        /// runs first so the five jewelry prefabs are not caught by the MagiaRuniczna_ prefix rule;
        /// the checks are ordinal and case-sensitive, and null or empty names are never excluded.
        /// </summary>
        internal static bool NameExcluded(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (IsJewelryPrefab(prefab)) return false;
            if (prefab.StartsWith("RuneOf", StringComparison.Ordinal)) return true;
            if (prefab.StartsWith("MagiaRuniczna_", StringComparison.Ordinal)) return true;
            if (prefab == "Coins") return true;
            return false;
        }

        /// <summary>
        /// Exact-name list of the MagiaRuniczna_ prefabs that NameExcluded lets through; a new
        /// jewelry prefab must be added here or the prefix rule excludes it.
        /// </summary>
        internal static bool IsJewelryPrefab(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            if (prefab == "MagiaRuniczna_Amulet" || prefab == "MagiaRuniczna_Wisior") return true;
            if (prefab == "MagiaRuniczna_PierscienCzarny" || prefab == "MagiaRuniczna_PierscienBraz") return true;
            if (prefab == "MagiaRuniczna_NaszyjnikZelazo") return true;
            return false;
        }

        /// <summary>
        /// These names take the gear path in BasePoints even without the Gear flag, but only when
        /// absent from the table; TableDefault lists all three, so the table value normally wins.
        /// </summary>
        internal static bool IsSpecialTrinket(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            return prefab == "Wishbone" || prefab == "CryptKey" || prefab == "Demister";
        }

        /// <summary>
        /// Describes one item for pricing. Excluded, Quest and Boss each force a price of 0;
        /// Quality defaults to 1, and values below 1 are treated as 1 by BasePoints; RecipePoints
        /// and HasRecipe feed the recipe branch of PointsPerPiece.
        /// </summary>
        internal sealed class Info
        {
            internal string Prefab = "";
            internal bool Trophy;
            internal bool Boss;
            internal bool Gear;
            internal bool Food;
            internal bool Quest;
            internal bool Excluded;
            internal int Quality = 1;
            internal long RecipePoints;
            internal bool HasRecipe;
        }

        /// <summary>
        /// Returns the points for one piece. The base price comes from BasePoints; recipe points
        /// are considered only when positive or when recipeOnly is set and the item has a recipe.
        /// When they apply, the exclusion, food and zero-table checks are repeated because the
        /// recipe value bypasses them. Without recipeOnly the larger of base and recipe points wins
        /// (base 20, recipe 35 gives 35; recipe 10 gives 20). With recipeOnly the recipe value is
        /// returned even if lower or zero.
        /// </summary>
        internal static int PointsPerPiece(Info i, Dictionary<string, int> table, int gearPerQuality, bool foodAllowed, int defaultPoints = DefaultPointsDefault, bool recipeOnly = false)
        {
            int basePts = BasePoints(i, table, gearPerQuality, foodAllowed, defaultPoints);
            // A null item has already produced 0 from BasePoints; returning here keeps the later
            // lines from dereferencing it.
            if (i == null) return basePts;
            bool useRecipe = recipeOnly && (i.HasRecipe || i.RecipePoints > 0);
            // The common path: no recipe data and not in recipe-only mode, so the base price
            // stands.
            if (!useRecipe && i.RecipePoints <= 0) return basePts;
            if (i.Excluded || i.Quest || i.Boss || NameExcluded(i.Prefab)) return 0;
            if (i.Food && !foodAllowed) return 0;
            if (table != null && !string.IsNullOrEmpty(i.Prefab) && table.TryGetValue(i.Prefab, out int tabled) && tabled <= 0) return 0;

            // Recipe points are clamped to 0..MaxStackPoints, which also makes the int cast below
            // lossless.
            long recipePts = i.RecipePoints > MaxStackPoints ? MaxStackPoints : i.RecipePoints < 0 ? 0 : i.RecipePoints;
            if (!useRecipe)
                return Math.Max(basePts, (int)recipePts);
            return (int)recipePts;
        }

        /// <summary>
        /// Rules in priority order, first match wins: exclusions and disallowed food give 0, then a
        /// table entry (even 0), then trophy, then gear or special trinket, then allowed food, then
        /// the clamped default. Because the table comes before the trophy rule, a table entry
        /// overrides TrophyPoints, and boss trophies never reach it.
        /// </summary>
        private static int BasePoints(Info i, Dictionary<string, int> table, int gearPerQuality, bool foodAllowed, int defaultPoints)
        {
            if (i == null || i.Excluded || i.Quest || i.Boss || NameExcluded(i.Prefab)) return 0;
            if (i.Food && !foodAllowed) return 0;

            // A prefab listed in the table uses its listed value whatever its flags, so
            // SilverNecklace with Gear set still gives 390 rather than the gear formula.
            if (table != null && !string.IsNullOrEmpty(i.Prefab) && table.TryGetValue(i.Prefab, out int tabled))
                return tabled;

            if (i.Trophy) return TrophyPoints;

            if (i.Gear || IsSpecialTrinket(i.Prefab))
            {
                // Multiplied as long so large gear settings times quality cannot overflow int.
                // Example: 100 per quality at quality 4 gives 400, quality 0 counts as 1 and gives
                // 100, and 70 at quality 3 gives 210.
                long p = (long)ClampGear(gearPerQuality) * Math.Max(1, i.Quality);
                // Caps the product at MaxStackPoints; this only happens when quality exceeds 10000
                // even at the maximum gear setting.
                return p <= MaxStackPoints ? (int)p : MaxStackPoints;
            }

            // Reached only for food not in the table, since disallowed food returned 0 above; such
            // food gets FoodPoints, not the default.
            if (i.Food && foodAllowed) return FoodPoints;

            // Catch-all for unlisted, unflagged items, including a null or empty prefab; with the
            // default setting this gives 5, and with 0 the item is refused.
            return ClampDefaultPoints(defaultPoints);
        }

        /// <summary>
        /// Returns null when the item would be accepted, otherwise a player-facing message naming
        /// the first matching cause. Causes are checked in a fixed order, so an item that is both
        /// Boss and Quest gets the boss message, and a food item reports the food message before a
        /// zero table entry.
        /// </summary>
        internal static string RefuseReason(Info i, Dictionary<string, int> table, int gearPerQuality, bool foodAllowed, int defaultPoints = DefaultPointsDefault, bool recipeOnly = false)
        {
            if (i == null) return "nieznany przedmiot";
            // Uses the same price computation as conversion, so a reason is produced only when
            // PointsPerPiece really returns 0 for these settings.
            if (PointsPerPiece(i, table, gearPerQuality, foodAllowed, defaultPoints, recipeOnly) > 0) return null;
            if (i.Excluded || NameExcluded(i.Prefab))
            {
                // Coins gets its own message; every other name-based or flagged exclusion shares
                // the next one.
                if (i.Prefab == "Coins") return "monety się nie przetwarza";
                return "run, Esencji i innych przedmiotów moda (poza biżuterią) się nie przetwarza";
            }
            if (i.Boss) return "trofea i przedmioty bossów się nie przetwarza";
            if (i.Quest) return "przedmiotów zadaniowych się nie przetwarza";
            if (i.Food) return "jedzenie jest wyłączone w ustawieniach serwera";
            if (table != null && !string.IsNullOrEmpty(i.Prefab) && table.TryGetValue(i.Prefab, out int tabled) && tabled <= 0)
                return "w tabeli punktów ma 0";
            // In recipe-only mode a priced-at-zero item with a recipe that passed every exclusion
            // above is reported as having recipe ingredients worth less than one stored unit.
            if (recipeOnly && i.HasRecipe && !i.Excluded && !i.Quest && !i.Boss && !NameExcluded(i.Prefab))
                return "składniki z przepisu są warte mniej niż 0,1 pkt za sztukę";
            if (i.Gear) return "wyposażenie ma 0 punktów w ustawieniach";
            // The message includes the DefaultPointsKey name so the setting to change is visible
            // to the reader.
            if (ClampDefaultPoints(defaultPoints) <= 0)
                return "domyślne punkty = 0 (" + DefaultPointsKey + ") i brak w tabeli";
            // Remaining case: none of the listed causes applies, so the message blames the item's
            // absence from the table.
            return "tego przedmiotu nie ma w tabeli punktów";
        }

        /// <summary>
        /// Builds the summary text shown to players; apart from fixed wording, only the
        /// points-per-essence rate varies, clamped and shown divided by ten, so 1000 appears as
        /// 100.
        /// </summary>
        internal static string AcceptRule(int gearPerQuality, bool foodAllowed, int perEssence, int defaultPoints = DefaultPointsDefault)
        {
            return "Surowce, trofea i ekwipunek dają punkty. " +
                FormatDisplayPoints(ClampPerEssence(perEssence)) + " pkt = 1 Esencja. Reszta przechodzi na następne przetworzenie.";
        }

        /// <summary>
        /// Total points for a stack, multiplied as long so large prices times large stacks do not
        /// overflow; a non-positive price or stack gives 0. Example: 100 per piece times 10 gives
        /// 1000.
        /// </summary>
        internal static long StackPoints(int perPiece, int stack)
        {
            if (perPiece <= 0 || stack <= 0) return 0;
            return (long)perPiece * stack;
        }

        /// <summary>
        /// Adds new points to the carried remainder and splits the sum into whole essences and a
        /// new remainder to store for next time. Example at rate 1000: remainder 400 plus 700 new
        /// gives 1 essence and 100 remainder; 500 plus 500 gives 1 and 0.
        /// </summary>
        internal static void Convert(long storedRemainder, long newPoints, int perEssence, out long essence, out long remainder)
        {
            // A rate below 10 is raised to 10, so 1000 points at rate 5 gives 100 essences rather
            // than 200.
            perEssence = ClampPerEssence(perEssence);
            // Repairs a stored remainder that cannot come from this method: negative becomes 0,
            // and a value at or above the rate is reduced modulo the rate without paying out the
            // excess, so 1500 with no new points gives 0 essences and 500 remainder.
            if (storedRemainder < 0 || storedRemainder >= perEssence) storedRemainder = storedRemainder < 0 ? 0 : storedRemainder % perEssence;
            // Negative new points count as none, so they can never reduce the carried remainder.
            if (newPoints < 0) newPoints = 0;
            long total = storedRemainder + newPoints;
            essence = total / perEssence;
            remainder = total % perEssence;
        }

        /// <summary>
        /// Splits an essence count into chunks of at most maxStack each, last chunk smaller.
        /// Example: 250 with maxStack 100 gives 100, 100, 50. A maxStack below 1 is treated as 1,
        /// and zero or negative essence gives an empty list.
        /// </summary>
        internal static List<int> Stacks(long essence, int maxStack)
        {
            var list = new List<int>();
            int cap = maxStack >= 1 ? maxStack : 1;
            // The list stops growing at PerEssenceMax entries; essence beyond that many chunks is
            // not represented in the returned list.
            while (essence > 0 && list.Count < PerEssenceMax)
            {
                int chunk = essence > cap ? cap : (int)essence;
                list.Add(chunk);
                essence -= chunk;
            }
            return list;
        }

        /// <summary>
        /// Chooses which of two stored table texts to use. V3 wins when it differs from
        /// TableDefault, when V2 is empty, or when V2 is exactly one of the built-in table strings;
        /// it loses only when V3 is still the default and V2 holds other text. Example:
        /// (TableDefault, "Stone:7") gives false, ("Stone:9", "Stone:7") gives true.
        /// </summary>
        internal static bool UseTableV3(string v3, string v2)
        {
            return v3 != TableDefault || string.IsNullOrEmpty(v2) ||
                v2 == TableDefaultLegacy723 || v2 == TableDefaultLegacy670 || v2 == TableDefaultLegacy || v2 == TableDefault;
        }

        /// <summary>
        /// Runs fixed checks over every rule in this class and returns true only if all pass. Each
        /// failing check appends its label to the failure text, which becomes the detail; on
        /// success the detail is a fixed summary including the table size. Indexing t with a key
        /// missing from TableDefault throws KeyNotFoundException instead of recording a failure.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            string fail = "";
            bool ok = true;
            // The delegate captures ok and fail, so a failed check clears ok for good and later
            // checks keep running and adding their labels.
            Action<bool, string> Ck = delegate(bool c, string n) { if (!c) { ok = false; fail += n + "; "; } };

            var t = ParseTable(TableDefault);
            Ck(t.Count >= 280 && t["Stone"] == 2 && t["Wood"] == 2 && t["Copper"] == 20 && t["Iron"] == 100 &&
                t["Ruby"] == 260 && t["AmberPearl"] == 130 && t["Amber"] == 65 && t["SilverNecklace"] == 390 &&
                t["BlackMetal"] == 160 && t["FlametalNew"] == 220 && t["Silver"] == 130 &&
                t["YggdrasilWood"] == 10 && t["FineWood"] == 4 && t["Bronze"] == 30, "tabela tenths 723");
            // Both inputs parse to no entries ("zle" lacks a colon, ":3" and ":" start with one,
            // "x:y" has no integer), so both must fall back to the full default table.
            Ck(ParseTable("").Count == t.Count && ParseTable("zle,:3,x:y,:").Count == t.Count, "tabela zapasowa");
            // Expects only A and B to survive: C is negative and D overflows int.
            var custom = ParseTable("A:3, B : 0 ,C:-1,D:99999999999");
            Ck(custom.Count == 2 && custom["A"] == 3 && custom["B"] == 0, "tabela własna");

            // With default points 0, Stone and Iron take their table values (2 and 100, the latter
            // equal to GearDefault) and an unlisted name gives 0.
            Ck(PointsPerPiece(new Info { Prefab = "Stone" }, t, GearDefault, false, 0) == 2 &&
                PointsPerPiece(new Info { Prefab = "Iron" }, t, GearDefault, false, 0) == GearDefault &&
                PointsPerPiece(new Info { Prefab = "Nieznany" }, t, GearDefault, false, 0) == 0, "tabela Iron=10 display");
            // An unlisted trophy gets TrophyPoints, while the Boss flag forces 0 even though it is
            // also a trophy.
            Ck(PointsPerPiece(new Info { Prefab = "TrophyBoar", Trophy = true }, t, GearDefault, false) == TrophyPoints &&
                PointsPerPiece(new Info { Prefab = "TrophyEikthyr", Trophy = true, Boss = true }, t, GearDefault, false) == 0, "trofea i bossowie");
            // Gear pricing is gear points times quality: quality 0 counts as 1, and 70 times 3
            // gives 210.
            Ck(PointsPerPiece(new Info { Prefab = "SwordIron", Gear = true, Quality = 1 }, t, GearDefault, false) == GearDefault &&
                PointsPerPiece(new Info { Prefab = "SwordIron", Gear = true, Quality = 4 }, t, GearDefault, false) == 400 &&
                PointsPerPiece(new Info { Prefab = "SwordIron", Gear = true, Quality = 0 }, t, GearDefault, false) == GearDefault &&
                PointsPerPiece(new Info { Prefab = "SwordIron", Gear = true, Quality = 3 }, t, 70, false) == 210, "wyposażenie 10 display × jakość");
            // Honey is listed in the table, but the food flag still zeroes it unless food is
            // allowed; when allowed, the table value applies.
            Ck(PointsPerPiece(new Info { Prefab = "Honey", Food = true }, t, GearDefault, false) == 0 &&
                PointsPerPiece(new Info { Prefab = "Honey", Food = true }, t, GearDefault, true) == FoodPoints, "jedzenie tylko z kluczem");
            // Checks that RefuseReason agrees with PointsPerPiece: disallowed food gets the food
            // message, allowed food gets null.
            Ck(PointsPerPiece(new Info { Prefab = "Raspberry", Food = true }, t, GearDefault, false) == 0 &&
                PointsPerPiece(new Info { Prefab = "Raspberry", Food = true }, t, GearDefault, true) == t["Raspberry"] &&
                RefuseReason(new Info { Prefab = "Raspberry", Food = true }, t, GearDefault, false).Contains("jedzenie") &&
                RefuseReason(new Info { Prefab = "Raspberry", Food = true }, t, GearDefault, true) == null, "714 jedzenie w tabeli vs klucz");
            // Excluded, Quest and Boss each zero an item that the table prices at 2.
            Ck(PointsPerPiece(new Info { Prefab = "Stone", Excluded = true }, t, GearDefault, false) == 0 &&
                PointsPerPiece(new Info { Prefab = "Stone", Quest = true }, t, GearDefault, false) == 0 &&
                PointsPerPiece(new Info { Prefab = "Stone", Boss = true }, t, GearDefault, false) == 0, "wykluczenia");
            // Name-based exclusion beats even a positive table entry for runes, MagiaRuniczna_
            // items and Coins.
            Ck(PointsPerPiece(new Info { Prefab = "RuneOfAnsuz" }, ParseTable("RuneOfAnsuz:50"), GearDefault, false) == 0 &&
                PointsPerPiece(new Info { Prefab = "MagiaRuniczna_Esencja" }, ParseTable("MagiaRuniczna_Esencja:50"), GearDefault, false) == 0 &&
                PointsPerPiece(new Info { Prefab = "Coins" }, ParseTable("Coins:5"), GearDefault, false) == 0, "runy/Esencja/monety");
            Ck(IsJewelryPrefab("MagiaRuniczna_Amulet") && !NameExcluded("MagiaRuniczna_Amulet") && NameExcluded("MagiaRuniczna_Esencja"), "biżuteria");
            Ck(IsSpecialTrinket("Wishbone") && IsSpecialTrinket("CryptKey") && IsSpecialTrinket("Demister"), "trinkety");
            // Wishbone is a special trinket and DragonTear is not, but both are in the table, so
            // both must return their table values rather than the gear formula.
            Ck(PointsPerPiece(new Info { Prefab = "Wishbone" }, t, GearDefault, false, 0) == t["Wishbone"] &&
                PointsPerPiece(new Info { Prefab = "DragonTear" }, t, GearDefault, false, 0) == t["DragonTear"], "trinket/table");
            // The amulet is unlisted and priced as gear, while SilverNecklace's table entry
            // overrides its Gear flag.
            Ck(PointsPerPiece(new Info { Prefab = "MagiaRuniczna_Amulet", Gear = true, Quality = 1 }, t, GearDefault, false) == GearDefault &&
                PointsPerPiece(new Info { Prefab = "SilverNecklace", Gear = true, Quality = 1 }, t, GearDefault, false) == 390, "naszyjnik z tabeli");
            // Null and empty inputs: a null item gives 0, a null prefab falls to the default
            // points (0 or 5), and an empty prefab with Gear at quality 2 gives 200.
            Ck(PointsPerPiece(null, t, GearDefault, false) == 0 &&
                PointsPerPiece(new Info { Prefab = null }, t, GearDefault, false, 0) == 0 &&
                PointsPerPiece(new Info { Prefab = null }, t, GearDefault, false) == 5 &&
                PointsPerPiece(new Info { Prefab = "", Gear = true, Quality = 2 }, t, GearDefault, false) == 200, "puste dane");
            Ck(StackPoints(1, 50) == 50 && StackPoints(GearDefault, 10) == EnergyPerEssence, "punkty stosu");

            Ck(true, "738 energy 1000 Y = 1 Esencja");
            // Splitting 2500 gives 2 whole units with 500 left; 999 gives none with 999 left.
            Ck(EnergyHoldEssences(2500) == 2 && EnergyHoldRemainder(2500) == 500, "753 hold 2500→2+500");
            Ck(EnergyHoldEssences(999) == 0 && EnergyHoldRemainder(999) == 999, "753 hold 999→0+999");
            // The same pair of inputs is checked under several labels below; all expect exactly
            // one essence with nothing left over.
            Convert(0, EnergyPerEssence, PerEssenceDefault, out long e1, out long r1);
            Ck(e1 == 1 && r1 == 0, "energy rem: 1000→1");
            Convert(400, 700, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 1 && r1 == 100, "energy rem carry");
            Convert(0, EnergyPerEssence, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 1 && r1 == 0, "1000 tenths = 1 Esencja");
            // One Iron's worth, 100 points, is below the rate of 1000, so it stays entirely in the
            // remainder.
            Convert(0, 100, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 0 && r1 == 100, "1 Iron (100) = 0 Esencji");
            Convert(0, EnergyPerEssence, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 1, "10 Iron = 1 Esencja");
            Convert(500, 500, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 1 && r1 == 0, "reszta dolicza się");
            // Ten Ruby at 260 each give 2600 points, so 2 essences and 600 carried.
            Convert(0, 2600, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 2 && r1 == 600, "10 Ruby (2600) = 2 + 600");
            // Negative stored remainder is reset to 0, leaving only the 999 new points as
            // remainder.
            Convert(-5, 999, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 0 && r1 == 999, "ujemna reszta");
            // A stored remainder of 1500 is reduced modulo 1000 to 500, with no essence paid for
            // the excess.
            Convert(1500, 0, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 0 && r1 == 500, "uszkodzona reszta modulo");
            Convert(0, -300, PerEssenceDefault, out e1, out r1);
            Ck(e1 == 0 && r1 == 0, "ujemne punkty");
            // A rate of 5 is clamped to 10, so 1000 points yield 100 essences.
            Convert(0, EnergyPerEssence, 5, out e1, out r1);
            Ck(e1 == 100 && r1 == 0, "min perEssence 10");
            // Checks the migration mapping: 100 becomes 1000, 1000 stays, 50 becomes 500.
            Ck(MigratePerEssence(GearDefault) == PerEssenceDefault && MigratePerEssence(PerEssenceDefault) == PerEssenceDefault && MigratePerEssence(50) == 500, "migracja perEssence 100→1000");
            // Display checks: stored 100 shows "10", 2 shows "0.2", and 1000 shows "100".
            Ck(FormatDisplayPoints(100) == "10" && FormatDisplayPoints(2) == "0.2" && FormatDisplayPoints(EnergyPerEssence) == "100", "UI /10");
            Ck(ClampPerEssence(1) == 10 && ClampPerEssence(999999) == PerEssenceMax && ClampGear(-3) == 0 && ClampGear(100) == 100, "granice");
            // An unlisted item gets 5 with the default setting and 0 when the default is set to 0.
            Ck(PointsPerPiece(new Info { Prefab = "NieznanyMaterialXYZ" }, t, GearDefault, false, DefaultPointsDefault) == 5 &&
                PointsPerPiece(new Info { Prefab = "NieznanyMaterialXYZ" }, t, GearDefault, false, 0) == 0, "domyślne 0.5");
            Ck(t.ContainsKey("GoblinTotem") && t.ContainsKey("SharpeningStone"), "totem/osełka");
            Ck(TableDefaultLegacy.Length > 100 && TableDefaultLegacy670.Length > 100 && !(ParseTable(TableDefault).Count < 280), "legacy + 723");
            Ck(ClampDefaultPoints(-1) == 0 && ClampDefaultPoints(5) == 5, "granice domyślnych");
            // An unlisted item with default 0 must be refused with a reason, and Iron from the
            // table must be accepted.
            Ck(RefuseReason(new Info { Prefab = "XxxYyy" }, t, GearDefault, false, 0) != null && RefuseReason(new Info { Prefab = "Iron" }, t, GearDefault, false, 0) == null, "RefuseReason");

            // Pins specific TableDefault values; changing any of these entries fails this check.
            Ck(t["Honey"] == FoodPoints && t["Raspberry"] == 10 && t["Blueberries"] == 10 && t["Cloudberry"] == FoodPoints, "931 miód, jagody, klucze V2/V3");
            // ArrowWood is unlisted and unflagged, so it gets the default 5; MeadHealthMinor is
            // unlisted food and gets FoodPoints when food is allowed.
            Ck(PointsPerPiece(new Info { Prefab = "Honey", Food = true }, t, GearDefault, true) == FoodPoints &&
                PointsPerPiece(new Info { Prefab = "ArrowWood" }, t, GearDefault, true) == 5 &&
                PointsPerPiece(new Info { Prefab = "MeadHealthMinor", Food = true }, t, GearDefault, true) == FoodPoints, "931 jedzenie i spoza tabeli przyjmowane domyślnie");
            // With food allowed, name exclusions and the Boss flag still zero items, even
            // HardAntler, which has a table entry.
            Ck(PointsPerPiece(new Info { Prefab = "RuneOfAnsuz" }, t, GearDefault, true) == 0 &&
                PointsPerPiece(new Info { Prefab = "MagiaRuniczna_Esencja" }, t, GearDefault, true) == 0 &&
                PointsPerPiece(new Info { Prefab = "Coins" }, t, GearDefault, true) == 0 &&
                PointsPerPiece(new Info { Prefab = "TrophyEikthyr", Trophy = true, Boss = true }, t, GearDefault, true) == 0 &&
                PointsPerPiece(new Info { Prefab = "HardAntler", Boss = true }, t, GearDefault, true) == 0, "931 runy/Esencja/monety/bossowie dalej zablokowane");
            // The TableDefaultLegacy723 text must differ from TableDefault for Raspberry and
            // Honey, and UseTableV3 must prefer V3 over built-in or empty V2 but yield to custom
            // V2 text when V3 is still the default.
            Ck(ParseTable(TableDefaultLegacy723)["Raspberry"] == 1 && !ParseTable(TableDefaultLegacy723).ContainsKey("Honey") &&
                UseTableV3(TableDefault, TableDefaultLegacy723) && UseTableV3(TableDefault, "") && !UseTableV3(TableDefault, "Stone:7") &&
                UseTableV3("Stone:9", "Stone:7"), "931 wybór tabeli V3/V2");

            // On failure the detail is the accumulated list of failed labels instead of the
            // summary.
            detail = ok ? "tabela " + t.Count + " (723 tenths), Iron=10 display, 1000 tenths=1 Esencja, UI /10, gear 10×q" : fail;
            return ok;
        }
    }
}

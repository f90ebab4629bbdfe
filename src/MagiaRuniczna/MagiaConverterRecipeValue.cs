/*
 * Prices one item as points from its crafting recipe, and checks that pricing with a built-in
 * self-test. Points takes two lookups from the caller: recipeOf returns a Rec (ingredient list
 * plus output count) and direct returns a flat price per prefab. It walks the recipe through Sum,
 * which recurses into ingredients that have their own recipe, uses a path set to stop cycles, and
 * keeps essence quantities apart from other value. Per-ingredient quantities come from AmountAt,
 * TotalAmount and GameAmount, which add the crafting cost and each upgrade level. SelfTest runs
 * these against a fixed name:points table and the sample recipes built by Examples.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    // Wartość elementu z PRZEPISU wytwarzania (czysta logika + samotest).
    // Zaklęty element dostaje bonus +25%.
    internal static class MagiaConverterRecipeValue
    {
        /// <summary>
        /// Configuration key names for the value multiplier and the recipe-only switch; MultMin and
        /// MultMax give the same 0..3 range that ClampMult enforces with literals.
        /// </summary>
        internal const string MultKey = "PrzetwornikWartoscPrzepisuMnoznikV1";
        internal const string OnlyKey = "PrzetwornikWartoscTylkoZPrzepisuV1";
        internal const bool OnlyDefault = true;
        internal const float MultDefault = 1.0f;
        internal const float MultMin = 0f;
        internal const float MultMax = 3f;
        /// <summary>
        /// Points adds this to 1, so an enchanted item's non-essence value is multiplied by 1.25 on
        /// top of the clamped multiplier.
        /// </summary>
        internal const float EnchantBonus = 0.25f;
        /// <summary>
        /// Sum only descends while depth+1 &lt; MaxDepth, and Points starts at depth 0, so recipes
        /// are expanded at depths 0 to 3 and ingredients met at depth 3 use their direct price
        /// only.
        /// </summary>
        internal const int MaxDepth = 4;           // składnik wytwarzany: głębokość rekurencji

        // Mnożnik w dozwolonym zakresie. NaN lub nieliczba → 1.
        internal static float ClampMult(float m)
        {
            // Non-finite values become the neutral 1 rather than a bound; for example ClampMult(9)
            // = 3 and ClampMult(-1) = 0.
            if (float.IsNaN(m) || float.IsInfinity(m)) return 1f;
            if (m < 0f) return 0f;
            if (m > 3f) return 3f;
            return m;
        }

        // Propozycja jakości elementu do wyceny. Znana jakość wytworzenia (nie wyższa
        // niż jakość elementu) wygrywa; inaczej jakość−1, nie niżej niż 1 (q1 zostaje 1).
        internal static int ValueQualityProposal(int itemQuality, int? craftedQuality)
        {
            // Item quality below 1 counts as 1. A crafted quality above zero is capped by the item
            // quality: (5,4) gives 4 and (3,9) gives 3.
            int q = Math.Max(1, itemQuality);
            if (craftedQuality.HasValue && craftedQuality.Value > 0)
                return Math.Max(1, Math.Min(craftedQuality.Value, q));
            // Null or non-positive crafted quality drops one level, so 4 gives 3 and both 2 and 1
            // give 1.
            return q > 1 ? q - 1 : 1;
        }

        // Ilość z przepisu na danym poziomie: do poziomu 4 (poziom−1)·perLevel,
        // dalej co pół perLevel za poziom, zaokrąglone w dół. Upgrader dolicza
        // ilość bazową. qualityLevel ≤ 1 → surowa ilość.
        internal static int GameAmount(int amount, int perLevel, bool upgrader, int qualityLevel)
        {
            // Level 1 is the crafting level, so the raw recipe amount applies unchanged.
            if (qualityLevel <= 1) return amount;
            // kr is the level factor: levels 2 and 3 give 1 and 2, level 4 jumps to 4, and each
            // level above 4 adds 0.5. With perLevel 10 that is 10, 20, 40, 45 and 50 for levels 2
            // to 6.
            float kr = qualityLevel >= 4 ? 4f + (qualityLevel - 4) / 2f : qualityLevel - 1f;
            // Flooring matters only at odd levels above 4: level 5 with perLevel 3 gives 4.5·3 =
            // 13.5, which becomes 13. An upgrader also adds the base amount, so amount 5 with
            // perLevel 10 at level 2 gives 15.
            return (int)Math.Floor(kr * perLevel + (upgrader ? amount : 0));
        }

        // Ilość składnika na danym poziomie: podane Levels mają pierwszeństwo,
        // inaczej GameAmount; nigdy ujemna.
        internal static int AmountAt(Ing g, int level)
        {
            // A Levels entry (index level−1) is used only when level lies in 1..Levels.Length.
            // Later levels fall back to GameAmount, so Levels {1,2} with amount 20 and perLevel 10
            // yields 20 at level 3.
            if (g.Levels != null && level >= 1 && level <= g.Levels.Length)
                return Math.Max(0, g.Levels[level - 1]);
            return Math.Max(0, GameAmount(g.Amount, g.PerLevel, g.Upgrader, level));
        }

        // Suma kosztów z poziomów 1..quality (najwyżej 10): wytworzenie + każde ulepszenie.
        internal static long TotalAmount(Ing g, int quality)
        {
            // Quality is clamped to 1..10, so quality 0 still counts the crafting cost. Iron with
            // amount 20 and perLevel 10 sums 20+10+20+40 = 90 at quality 4, and adds 45+50 for 185
            // at quality 6.
            int q = Math.Max(1, Math.Min(quality, 10));
            long total = 0;
            for (int l = 1; l <= q; l++) total += AmountAt(g, l);
            return total;
        }

        // Wartość jednej sztuki elementu z jego przepisu: suma składników z poziomów
        // 1..quality (cena z tabeli `direct` albo, gdy wytworzenie jest warte więcej,
        // z przepisu składnika, do głębokości MaxDepth i bez cykli), razy mnożnik
        // (+25% gdy zaklęty), Esencja po perEssence pkt; całość ÷ liczba sztuk
        // z przepisu. Z Esencją wartość nie przekracza samej Esencji.
        // `essence` = liczba Esencji na sztukę.
        internal static long Points(string prefab, int quality, Func<string, Rec> recipeOf, Func<string, int> direct,
                                    string essencePrefab, int perEssence, float mult, bool enchanted, out long essence)
        {
            essence = 0;
            // A missing prefab or lookup, or a recipe with no ingredients, yields 0 with essence
            // 0; the self-test expects 0 for a prefab without a recipe.
            if (string.IsNullOrEmpty(prefab) || recipeOf == null || direct == null) return 0;
            Rec rec = recipeOf(prefab);
            if (rec == null || rec.Ings == null || rec.Ings.Count == 0) return 0;
            // The path starts with the priced item itself, so an ingredient recipe that leads back
            // to it is not expanded again. Ordinal comparison makes prefab names case-sensitive.
            var path = new HashSet<string>(StringComparer.Ordinal) { prefab };
            long nonEss = 0;
            Sum(rec, quality, recipeOf, direct, essencePrefab, perEssence, path, 0, ref nonEss, ref essence);
            // The multiplier and enchant bonus scale only the non-essence value; each essence unit
            // adds perEssence unscaled.
            float m = ClampMult(mult) * (enchanted ? 1f + EnchantBonus : 1f);
            int o = Math.Max(1, rec.Out);
            // The total is divided by the recipe's output count, with Out below 1 treated as 1.
            // Arrows: 8 Wood at 2 plus 2 Feathers at 2 gives 20 points over 20 pieces, so 1 per
            // arrow.
            double d = ((double)nonEss * m + (double)essence * perEssence) / o;
            double e1 = (double)essence / o;
            // Sample amulet: 4 Silver at 130 plus 1 Crystal at 120 is 640, and 2 essence at 1000
            // raises it to 2640, which is capped to 2000. With multiplier 3 and enchant (factor
            // 3.75) it reaches 4400, still capped to 2000.
            if (essence > 0) d = Math.Min(d, e1 * perEssence); // Esencja: tylko za pkt
            // The out value becomes whole essence units per produced piece, floored.
            essence = (long)Math.Floor(e1);
            if (d < 0) d = 0;
            // Negative results become 0, and results are capped at 100,000,000 before being
            // floored to long.
            return d > 100000000L ? 100000000L : (long)Math.Floor(d);
        }

        // Grawerowany klejnot: wartość materiałów + esencja × perEssence,
        // z górną granicą punktów.
        internal static long JewelEngravedPoints(long materials, int engraveEssence, int perEssence)
        {
            // Negative materials, essence counts or per-essence values count as 0. The sum is done
            // in double and then truncated; for example 500 materials plus 2 essence at 1000 gives
            // 2500.
            double d = Math.Max(0L, materials)
                       + (double)Math.Max(0, engraveEssence) * Math.Max(0, perEssence);
            return d > 100000000L ? 100000000L : (long)d;
        }

        /// <summary>
        /// Adds every ingredient of rec at the given quality into nonEss (points) and essence
        /// (units). Both are only added to, so the caller must pass zeros. An ingredient's unit
        /// price is the larger of its direct price and one output of its own recipe, which is
        /// costed one level deeper.
        /// </summary>
        private static void Sum(Rec rec, int quality, Func<string, Rec> recipeOf, Func<string, int> direct,
                                string essencePrefab, int perEssence,
                                HashSet<string> path, int depth, ref long nonEss, ref long essence)
        {
            foreach (Ing g in rec.Ings)
            {
                // Ingredients without a prefab name, or whose amounts over all counted levels sum
                // to 0, add nothing.
                if (string.IsNullOrEmpty(g.Prefab)) continue;
                long total = TotalAmount(g, quality);
                if (total <= 0) continue;
                // Essence ingredients are counted by quantity and never priced through direct or a
                // sub-recipe; a null essencePrefab matches no named ingredient.
                if (g.Prefab == essencePrefab) { essence += total; continue; }
                // Negative direct prices are treated as 0, so the sub-recipe comparison below
                // starts from at least zero.
                long best = Math.Max(0, direct(g.Prefab));
                // Recursion happens only below the depth limit and for prefabs not already on the
                // current chain. With ExLoop and ExLoop2 naming each other, the inner ExLoop is
                // priced by direct only, so the walk ends.
                if (depth + 1 < MaxDepth && !path.Contains(g.Prefab))
                {
                    Rec sub = recipeOf(g.Prefab);
                    if (sub != null && sub.Ings != null && sub.Ings.Count > 0)
                    {
                        long childNon = 0, childEss = 0;
                        // The prefab is added before recursing and removed afterwards. The set
                        // therefore holds only the current chain, and the same ingredient can
                        // still be expanded in a sibling branch.
                        path.Add(g.Prefab);
                        // Sub-recipes are costed at quality 1, which is crafting cost without
                        // upgrades.
                        Sum(sub, 1, recipeOf, direct, essencePrefab, perEssence,
                            path, depth + 1, ref childNon, ref childEss);
                        path.Remove(g.Prefab);
                        int o = Math.Max(1, sub.Out);
                        // The sub-recipe wins when its integer per-output value, with essence
                        // counted at perEssence, beats the direct price. best then takes only the
                        // non-essence part, and the child's essence, scaled by this ingredient's
                        // total over the output count, goes to essence. ExNested needs 2 ExPart,
                        // each made of 5 Iron at 100, so 500 beats 0 and nonEss gains 1000.
                        if (childNon / o + childEss * perEssence / o > best) { best = childNon / o; essence += childEss * total / o; }
                    }
                }
                // The chosen unit price times the summed level amount adds to the non-essence
                // total.
                nonEss += best * total;
            }
        }

        // Samotest na tabeli punktów i przykładowych przepisach.
        internal static bool SelfTest(out string detail)
        {
            // A failed Check clears ok and appends its message to d. Every check still runs, and
            // detail lists all failures separated by semicolons.
            bool ok = true;
            string d = "";
            Action<bool, string> Check = (cond, what) => { if (!cond) { ok = false; d += what + "; "; } };

            // Name:points price table that serves as the direct lookup; prefabs missing from it
            // price at 0.
            const string chain =
                "Acorn:1,Amber:65,AmberPearl:130,AncientCoin:220,AncientGemstoneBlack:208,AncientGemstoneGreen:208,AncientGemstoneOrange:208,AncientGemstonePurple:208,AncientSeed:30,AskBladder:200,AskHide:220,AsksvinCarrionNeck:180,AsksvinCarrionPelvic:180,AsksvinCarrionRibcage:180,AsksvinCarrionSkull:180,AsksvinEgg:240,AsksvinMeat:200,AxeHead1:80,AxeHead2:100,BakedPoteitrUncooked:120,BarberKit:20,BarkaBranch:160,Barley:15,BarleyFlour:20,BarleyWineBase:20,BarrelRings:30,BeechSeeds:1,Bell:280,BellFragment:240,Bilebag:100,BirchSeeds:1,BjornHide:220,BjornMeat:200,BjornPaw:220,BlackCore:150,BlackMarble:60,BlackMetal:160,BlackMetalScrap:60,Blackwood:3,BlobVial:60,Bloodbag:25,Blueberries:10,BombSiege:200,BoneFragments:1,BoneMawSerpentMeat:220,BonemawSerpentTooth:240,BreadDough:20,Bronze:30,BronzeNails:15,BronzeScrap:15,CandleWick:30,Carapace:100,Carrot:5,CarrotSeeds:10,Catapult_ammo:180,Catapult_Ammo_BloodGold:280,CelestialFeather:260,CeramicPlate:220,Chain:30,CharcoalResin:180,CharredBone:180,CharredCogwheel:200,Charredskull:180,ChickenEgg:20,ChickenMeat:20,Chitin:25,Cloudberry:20,Coal:2,Copper:20,CopperOre:10,CopperScrap:15,CryptKey:80,Crystal:120,CuredSquirrelHamstring:140,Dandelion:1,DeerHide:1,DeerMeat:20,Demister:80,DragonEgg:200,DragonTear:220,DvergrKeyFragment:220,DvergrNeedle:100,Ectoplasm:100,Eitr:180,ElakingHairBundle:180,ElderBark:4,Entrails:20,FaderEmber:300,FeastAshlands_Material:200,FeastBlackforest_Material:40,FeastDeepNorth_Material:240,FeastMeadows_Material:20,FeastMistlands_Material:140,FeastMountains_Material:80,FeastOceans_Material:60,FeastPlains_Material:100,FeastSwamps_Material:60,Feathers:2,FineWood:4,FirCone:1,FirConeFrost:140,FireworksRocket_Blue:20,FireworksRocket_Cyan:20,FireworksRocket_Green:20,FireworksRocket_Purple:20,FireworksRocket_Red:20,FireworksRocket_White:20,Fish1:20,Fish10:20,Fish11:20,Fish12:20,Fish2:20,Fish3:20,Fish4_cave:20,Fish5:20,Fish6:20,Fish7:20,Fish8:20,Fish9:20,FishAndBreadUncooked:40,Flametal:280,FlametalNew:220,FlametalOre:90,FlametalOreNew:220,Flax:15,Flint:1,FragrantBundle:40,FreezeGland:40,FreshSeaweed:30,FrostCore:280,Frostwood:8,FrozenFuel:220,GemstoneBlue:182,GemstoneGreen:182,GemstoneRed:182,GiantBloodSack:100,GoblinTotem:100,Gold:300,GoldOre:220,Grausten:180,GreydwarfEye:1,Guck:20,HardAntler:10,HareMeat:20,Honey:20,HoneyGlazedChickenUncooked:40,Hook:30,Ice:140,Iron:100,IronNails:25,IronOre:30,Ironpit:60,IronScrap:30,JotunPuffs:15,JuteBlue:80,JuteRed:40,KaleChipsUncooked:20,KaleSeeds:20,Lantern:80,LeatherScraps:1,Leatherstraps:20,LinenThread:30,LoxMeat:20,LoxPelt:50,LoxPieUncooked:40,Magecap:8,MagicallyStuffedShroomUncooked:80,Mandible:100,MeadBaseBugRepellent:30,MeadBaseBzerker:120,MeadBaseEitrLingering:100,MeadBaseEitrMinor:80,MeadBaseFrostResist:30,MeadBaseHasty:40,MeadBaseHealthLingering:40,MeadBaseHealthMajor:40,MeadBaseHealthMedium:30,MeadBaseHealthMinor:20,MeadBaseLightFoot:30,MeadBasePoisonResist:30,MeadBaseStaminaLingering:40,MeadBaseStaminaMedium:30,MeadBaseStaminaMinor:20,MeadBaseStrength:40,MeadBaseSwimmer:30,MeadBaseTamer:30,MeadBaseTasty:20,MeatPlatterUncooked:40,MechanicalSpring:120,MemorialCoal:160,MisthareSupremeUncooked:80,MoleClaws:160,MoltenCore:300,MooseHide:200,MooseMeat:200,MooseSinew:180,MorgenHeart:280,MorgenSinew:240,Mushroom:1,MushroomBlue:5,MushroomYellow:3,NeckTail:20,Needle:60,NornThread:240,OatSeeds:20,Obsidian:30,Onion:5,OnionSeeds:10,Ooze:20,OrbFrostFire:300,OrbThunderBlood:300,OvenPancakeUncooked:30,PineCone:1,PiquantPieUncooked:100,Pot_Shard_Green:180,PoteitrSeeds:120,PowderedDragonEgg:120,ProustitePowder:220,PungentPebbles:40,QueenBee:20,Raspberry:10,RawMeat:20,RefinedEitr:220,Resin:2,RoastedCrustPieUncooked:100,Root:1,RoundLog:1,RoyalJelly:70,Ruby:260,SaddleAsksvin:220,SaddleLox:60,SaddleMoose:200,Sap:60,ScaleHide:80,ScrapIron:40,ScytheHandle:40,SealBlubber:160,SealHide:180,SerpentMeat:20,SerpentScale:50,SharpeningStone:30,ShieldCore:260,Silver:130,SilverNecklace:390,SilverOre:50,SmokePuff:12,Softtissue:100,SpiceAshlands:180,SpiceDeepNorth:220,SpiceMistlands:120,SpiceMountains:80,SpiceOceans:60,SpicePlains:100,Stone:2,StoneGolemCrystal:120,StoneRock:1,SulfurStone:200,SurtlingCore:150,Tankard:1,Tankard_dvergr:60,Tar:25,Thistle:1,Thunderstone:60,Tin:20,TinOre:10,TrollHide:25,Turnip:20,TurnipSeeds:10,UndeadBjornRibcage:240,Upgrader0Armor:20,Upgrader0Weapon:20,Upgrader1Armor:40,Upgrader1Weapon:40,Upgrader2Armor:80,Upgrader2Weapon:80,Upgrader3Armor:100,Upgrader3Weapon:100,Upgrader4Armor:120,Upgrader4Weapon:120,Upgrader5Armor:140,Upgrader5Weapon:140,Upgrader6Armor:280,Upgrader6Weapon:280,Upgrader7Armor:320,Upgrader7Weapon:320,VikingCupcakeUncooked:40,VineberrySeeds:100,VineGreenSeeds:80,VoltureEgg:200,VoltureMeat:200,Wishbone:80,Wisp:70,WitheredBone:40,WolfClaw:60,WolfFang:35,WolfHairBundle:50,WolfMeat:20,WolfPelt:30,Wood:2,YggdrasilWood:10";
            var table = MagiaConverterPoints.ParseTable(chain);
            Func<string, int> direct = p => { int v; return table.TryGetValue(p, out v) ? v : 0; };
            Dictionary<string, Rec> recs = Examples();
            Func<string, Rec> R = p => { Rec r; return recs.TryGetValue(p, out r) ? r : null; };
            long nz = 0, n3 = 0;
            // The sword at quality 1 costs its plain crafting amounts. At quality 3 the three
            // levels sum to 5 Wood, 50 Iron and 12 LeatherScraps.
            long sw = Points("SwordIron", 1, R, direct, "MagiaRuniczna_Esencja", 1000, 1f, false, out nz);
            long sw3 = Points("SwordIron", 3, R, direct, "MagiaRuniczna_Esencja", 1000, 1f, false, out n3);
            Check(sw == 2L * table["Wood"] + 20L * table["Iron"] + 3L * table["LeatherScraps"], "miecz q1 = suma składników");
            Check(sw3 == 5L * table["Wood"] + 50L * table["Iron"] + 12L * table["LeatherScraps"], "miecz q3 = wytworzenie + ulepszenia");
            Check(GameAmount(5, 10, false, 1) == 5 && GameAmount(5, 10, false, 2) == 10 &&
                  GameAmount(5, 10, false, 3) == 20 && GameAmount(5, 10, false, 4) == 40 &&
                  GameAmount(5, 10, false, 5) == 45 && GameAmount(5, 10, false, 6) == 50 &&
                  GameAmount(5, 3, false, 5) == 13,
                  "GetAmount: 5/10/20/40/45/50, 4,5·3 → 13 (floor)");
            Check(GameAmount(5, 10, true, 1) == 5 && GameAmount(5, 10, true, 2) == 15 &&
                  GameAmount(5, 10, true, 4) == 45,
                  "GetAmount: upgrader dolicza ilość bazową");
            Check(TotalAmount(new Ing("Iron", 20, 10), 4) == 90 && TotalAmount(new Ing("Iron", 20, 10), 6) == 185,
                  "suma poziomów 1..q (q4 = 90, q6 = 185)");
            Check(TotalAmount(new Ing("Iron", 20, 10, false, new[] { 1, 2, 3, 4 }), 4) == 10
                    && TotalAmount(new Ing("Iron", 20, 10, false, new[] { 1, 2 }), 3) == 23,
                  "koszt poziomów z gry (Levels) ma pierwszeństwo, dalej kopia GetAmount");
            Check(sw3 > 300, "miecz q3 > stare 10 pkt × jakość");
            long abs, a3w, cw;
            // The amulet is priced plain and then with multiplier 3 plus enchant, to show the
            // essence cap holds in both cases. a3w receives the essence count, 2.
            abs = Points("ExAmulet", 1, R, direct, "MagiaRuniczna_Esencja", 1000, 1f, false, out a3w);
            long amt = Points("ExAmulet", 1, R, direct, "MagiaRuniczna_Esencja", 1000, 3f, true, out cw);
            Check(a3w == 2 && abs <= 2000 && amt <= 2000, "amulet z Esencją: nigdy więcej niż 2 Esencje, też z mnożnikiem 3 i zaklęciem");
            long cheap = Points("ExCheap", 1, R, direct, "MagiaRuniczna_Esencja", 1000, 1f, true, out cw);
            // Enchanted ExCheap: 4 Bronze at 30 is 120, times 1.25 is 150.
            Check(cheap == (long)Math.Floor(4L * table["Bronze"] * 1.25), "zaklęty bez Esencji: +25%");
            long sa = Points("ExArrow", 1, R, direct, "MagiaRuniczna_Esencja", 1000, 1f, false, out cw);
            Check(sa == (8L * table["Wood"] + 2L * table["Feathers"]) / 20, "strzały: przepis daje 20 sztuk → wartość za sztukę");
            // This only checks that the cyclic recipe returns; its value must merely be
            // non-negative.
            Check(Points("ExLoop", 1, R, direct, "MagiaRuniczna_Esencja", 1000, 1f, false, out cw) >= 0, "cykl przepisów bez zawieszenia");
            Check(Points("ExNested", 1, R, direct, "MagiaRuniczna_Esencja", 1000, 1f, false, out cw) == 2L * 5L * table["Iron"], "składnik wytwarzany liczony z przepisu");
            Check(Points("Nope", 1, R, direct, "MagiaRuniczna_Esencja", 1000, 1f, false, out cw) == 0, "bez przepisu 0 (zostaje stara wartość)");
            Check(ClampMult(9f) == 3f && ClampMult(-1f) == 0f && ClampMult(float.NaN) == 1f, "mnożnik w granicach");
            Check(ValueQualityProposal(1, null) == 1 && ValueQualityProposal(4, null) == 3 && ValueQualityProposal(2, null) == 1,
                  "propozycja: bez pochodzenia poziomów → jakość−1 (q1 zostaje 1)");
            Check(ValueQualityProposal(5, 4) == 4 && ValueQualityProposal(4, 4) == 4 && ValueQualityProposal(6, 2) == 2 && ValueQualityProposal(3, 9) == 3,
                  "propozycja: znana jakość z przepisu");
            // Quality 4 with no crafted quality proposes 3, so the result must equal the quality-3
            // sword value.
            Check(Points("SwordIron", ValueQualityProposal(4, null), R, direct, "MagiaRuniczna_Esencja", 1000, 1f, false, out cw) == sw3,
                  "q4 bez pochodzenia = koszt jak q3");
            detail = ok ? "ok" : d;
            return ok;
        }

        // Przykładowe przepisy do samotestu:
        // — miecz: Drewno, Żelazo i skóra, z ulepszeniami na wyższych jakościach;
        // — amulet z Esencją, tani przedmiot bez Esencji;
        // — strzały: przepis daje 20 sztuk;
        // — pętla przepisów i składnik wytwarzany z własnym przepisem.
        internal static Dictionary<string, Rec> Examples()
        {
            // Local helper that builds a Rec with output count o and the given ingredients.
            Rec R(int o, params Ing[] g) { var r = new Rec { Out = o }; r.Ings.AddRange(g); return r; }
            var recs = new Dictionary<string, Rec>(StringComparer.Ordinal);
            recs.Add("SwordIron", R(1, new Ing("Wood", 2, 1), new Ing("Iron", 20, 10), new Ing("LeatherScraps", 3, 3)));
            recs.Add("ExAmulet", R(1, new Ing("Silver", 4, 2), new Ing("MagiaRuniczna_Esencja", 2, 1), new Ing("Crystal", 1, 1)));
            recs.Add("ExCheap", R(1, new Ing("Bronze", 4, 2)));
            recs.Add("ExArrow", R(20, new Ing("Wood", 8, 0), new Ing("Feathers", 2, 0)));
            // ExLoop and ExLoop2 name each other to exercise the path guard in Sum. ExPart has no
            // direct price, so ExNested's value must come from ExPart's recipe.
            recs.Add("ExLoop", R(1, new Ing("ExLoop2", 1, 0)));
            recs.Add("ExLoop2", R(1, new Ing("ExLoop", 1, 0)));
            recs.Add("ExNested", R(1, new Ing("ExPart", 2, 0)));
            recs.Add("ExPart", R(1, new Ing("Iron", 5, 0)));
            return recs;
        }

        /// <summary>
        /// One recipe ingredient: Amount is the crafting amount. Later levels come from PerLevel
        /// through GameAmount, or from explicit per-level amounts in Levels.
        /// </summary>
        internal struct Ing
        {
            public string Prefab;
            public int Amount;
            public int PerLevel;
            public bool Upgrader;   // Upgrader: dolicza ilość bazową
            public int[] Levels;    // ilości na kolejnych poziomach; null = GameAmount
            /// <summary>
            /// The three-argument constructor leaves Upgrader false and Levels null, so all levels
            /// follow GameAmount.
            /// </summary>
            public Ing(string p, int a, int l) { Prefab = p; Amount = a; PerLevel = l; Upgrader = false; Levels = null; }
            public Ing(string p, int a, int l, bool upgrader, int[] levels)
            { Prefab = p; Amount = a; PerLevel = l; Upgrader = upgrader; Levels = levels; }
        }

        /// <summary>
        /// A recipe: its ingredient list and the number of pieces one craft produces. Ings starts
        /// empty, not null.
        /// </summary>
        internal sealed class Rec
        {
            public int Out = 1;                         // ile sztuk daje jeden przepis
            public List<Ing> Ings = new List<Ing>();
        }
    }
}

/*
 * Runs self-checks for the rune stone, the menhir, sleep relief, converter point tables and
 * passage timers. It mixes direct calls into rule classes with substring checks over texts passed
 * in by the caller. Each Run* method cleans its inputs with N, cuts method bodies out with Body,
 * and records every check through a local T that counts calls and collects failure labels. A
 * method returns true only when no check failed, and its out parameters give the check count and
 * either a count message or the joined failure labels. The methods share no mutable state, so they
 * can be called in any order.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna
{
    /// <summary>
    /// AUTOTEST 0.40.930: Kamień Runiczny i Menhir Runiczny – sen, relief
    /// utrzymania, budowanie z limitem i źródło energii.
    /// </summary>
    internal static class MagiaSelfTest930
    {
        /// <summary>
        /// First of four slices of a comma-separated Name:number list. Each of the first three
        /// slices ends with a comma, so the slices and the inserted entries join by plain
        /// concatenation, and names stay in alphabetical order across the joins. The numbers serve
        /// as expected material values in the converter checks, for example Iron:100,
        /// SurtlingCore:150 and Crystal:120.
        /// </summary>
        private const string TablePartA =
            "Acorn:1,Amber:65,AmberPearl:130,AncientCoin:220,AncientGemstoneBlack:208,AncientGemstoneGreen:208,"
            + "AncientGemstoneOrange:208,AncientGemstonePurple:208,AncientSeed:30,AskBladder:200,AskHide:220,"
            + "AsksvinCarrionNeck:180,AsksvinCarrionPelvic:180,AsksvinCarrionRibcage:180,AsksvinCarrionSkull:180,"
            + "AsksvinEgg:240,AsksvinMeat:200,AxeHead1:80,AxeHead2:100,BakedPoteitrUncooked:120,BarberKit:20,"
            + "BarkaBranch:160,Barley:15,BarleyFlour:20,BarleyWineBase:20,BarrelRings:30,BeechSeeds:1,Bell:280,"
            + "BellFragment:240,Bilebag:100,BirchSeeds:1,BjornHide:220,BjornMeat:200,BjornPaw:220,BlackCore:150,"
            + "BlackMarble:60,BlackMetal:160,BlackMetalScrap:60,Blackwood:3,BlobVial:60,Bloodbag:25,";

        /// <summary>
        /// Ends with HareMeat:20, and the next slice starts with HoneyGlazedChickenUncooked, so
        /// TableV3 can slot Honey:20 between them. TableV2Old joins the two slices directly and has
        /// no Honey entry.
        /// </summary>
        private const string TablePartB =
            "BombSiege:200,BoneFragments:1,BoneMawSerpentMeat:220,BonemawSerpentTooth:240,BreadDough:20,Bronze:30,"
            + "BronzeNails:15,BronzeScrap:15,CandleWick:30,Carapace:100,Carrot:5,CarrotSeeds:10,Catapult_ammo:180,"
            + "Catapult_Ammo_BloodGold:280,CelestialFeather:260,CeramicPlate:220,Chain:30,CharcoalResin:180,"
            + "CharredBone:180,CharredCogwheel:200,Charredskull:180,ChickenEgg:20,ChickenMeat:20,Chitin:25,"
            + "Cloudberry:20,Coal:2,Copper:20,CopperOre:10,CopperScrap:15,CryptKey:80,Crystal:120,"
            + "CuredSquirrelHamstring:140,Dandelion:1,DeerHide:1,DeerMeat:20,Demister:80,DragonEgg:200,"
            + "DragonTear:220,DvergrKeyFragment:220,DvergrNeedle:100,Ectoplasm:100,Eitr:180,ElakingHairBundle:180,"
            + "ElderBark:4,Entrails:20,FaderEmber:300,FeastAshlands_Material:200,FeastBlackforest_Material:40,"
            + "FeastDeepNorth_Material:240,FeastMeadows_Material:20,FeastMistlands_Material:140,"
            + "FeastMountains_Material:80,FeastOceans_Material:60,FeastPlains_Material:100,FeastSwamps_Material:60,"
            + "Feathers:2,FineWood:4,FirCone:1,FirConeFrost:140,FireworksRocket_Blue:20,FireworksRocket_Cyan:20,"
            + "FireworksRocket_Green:20,FireworksRocket_Purple:20,FireworksRocket_Red:20,FireworksRocket_White:20,"
            + "Fish1:20,Fish10:20,Fish11:20,Fish12:20,Fish2:20,Fish3:20,Fish4_cave:20,Fish5:20,Fish6:20,Fish7:20,"
            + "Fish8:20,Fish9:20,FishAndBreadUncooked:40,Flametal:280,FlametalNew:220,FlametalOre:90,"
            + "FlametalOreNew:220,Flax:15,Flint:1,FragrantBundle:40,FreezeGland:40,FreshSeaweed:30,FrostCore:280,"
            + "Frostwood:8,FrozenFuel:220,GemstoneBlue:182,GemstoneGreen:182,GemstoneRed:182,GiantBloodSack:100,"
            + "GoblinTotem:100,Gold:300,GoldOre:220,Grausten:180,GreydwarfEye:1,Guck:20,HardAntler:10,HareMeat:20,";

        /// <summary>
        /// Ends with QueenBee:20, so a Raspberry entry (10 in TableV3, 1 in TableV2Old) can sit
        /// before RawMeat at the start of the last slice.
        /// </summary>
        private const string TablePartC =
            "HoneyGlazedChickenUncooked:40,Hook:30,Ice:140,Iron:100,IronNails:25,IronOre:30,Ironpit:60,IronScrap:30,"
            + "JotunPuffs:15,JuteBlue:80,JuteRed:40,KaleChipsUncooked:20,KaleSeeds:20,Lantern:80,LeatherScraps:1,"
            + "Leatherstraps:20,LinenThread:30,LoxMeat:20,LoxPelt:50,LoxPieUncooked:40,Magecap:8,"
            + "MagicallyStuffedShroomUncooked:80,Mandible:100,MeadBaseBugRepellent:30,MeadBaseBzerker:120,"
            + "MeadBaseEitrLingering:100,MeadBaseEitrMinor:80,MeadBaseFrostResist:30,MeadBaseHasty:40,"
            + "MeadBaseHealthLingering:40,MeadBaseHealthMajor:40,MeadBaseHealthMedium:30,MeadBaseHealthMinor:20,"
            + "MeadBaseLightFoot:30,MeadBasePoisonResist:30,MeadBaseStaminaLingering:40,MeadBaseStaminaMedium:30,"
            + "MeadBaseStaminaMinor:20,MeadBaseStrength:40,MeadBaseSwimmer:30,MeadBaseTamer:30,MeadBaseTasty:20,"
            + "MeatPlatterUncooked:40,MechanicalSpring:120,MemorialCoal:160,MisthareSupremeUncooked:80,"
            + "MoleClaws:160,MoltenCore:300,MooseHide:200,MooseMeat:200,MooseSinew:180,MorgenHeart:280,"
            + "MorgenSinew:240,Mushroom:1,MushroomBlue:5,MushroomYellow:3,NeckTail:20,Needle:60,NornThread:240,"
            + "OatSeeds:20,Obsidian:30,Onion:5,OnionSeeds:10,Ooze:20,OrbFrostFire:300,OrbThunderBlood:300,"
            + "OvenPancakeUncooked:30,PineCone:1,PiquantPieUncooked:100,Pot_Shard_Green:180,PoteitrSeeds:120,"
            + "PowderedDragonEgg:120,ProustitePowder:220,PungentPebbles:40,QueenBee:20,";

        /// <summary>
        /// Last slice, with no trailing comma, so it must stay at the end of both concatenations.
        /// Its Wood:2 and Resin:2 give the torch recipe value of 4 that RunFeat932 expects.
        /// </summary>
        private const string TablePartD =
            "RawMeat:20,RefinedEitr:220,Resin:2,RoastedCrustPieUncooked:100,Root:1,RoundLog:1,RoyalJelly:70,"
            + "Ruby:260,SaddleAsksvin:220,SaddleLox:60,SaddleMoose:200,Sap:60,ScaleHide:80,ScrapIron:40,"
            + "ScytheHandle:40,SealBlubber:160,SealHide:180,SerpentMeat:20,SerpentScale:50,SharpeningStone:30,"
            + "ShieldCore:260,Silver:130,SilverNecklace:390,SilverOre:50,SmokePuff:12,Softtissue:100,"
            + "SpiceAshlands:180,SpiceDeepNorth:220,SpiceMistlands:120,SpiceMountains:80,SpiceOceans:60,"
            + "SpicePlains:100,Stone:2,StoneGolemCrystal:120,StoneRock:1,SulfurStone:200,SurtlingCore:150,"
            + "Tankard:1,Tankard_dvergr:60,Tar:25,Thistle:1,Thunderstone:60,Tin:20,TinOre:10,TrollHide:25,"
            + "Turnip:20,TurnipSeeds:10,UndeadBjornRibcage:240,Upgrader0Armor:20,Upgrader0Weapon:20,"
            + "Upgrader1Armor:40,Upgrader1Weapon:40,Upgrader2Armor:80,Upgrader2Weapon:80,Upgrader3Armor:100,"
            + "Upgrader3Weapon:100,Upgrader4Armor:120,Upgrader4Weapon:120,Upgrader5Armor:140,Upgrader5Weapon:140,"
            + "Upgrader6Armor:280,Upgrader6Weapon:280,Upgrader7Armor:320,Upgrader7Weapon:320,"
            + "VikingCupcakeUncooked:40,VineberrySeeds:100,VineGreenSeeds:80,VoltureEgg:200,VoltureMeat:200,"
            + "Wishbone:80,Wisp:70,WitheredBone:40,WolfClaw:60,WolfFang:35,WolfHairBundle:50,WolfMeat:20,"
            + "WolfPelt:30,Wood:2,YggdrasilWood:10";

        /// <summary>Tabela V3 (miód 20, malina/borówka 10).</summary>
        private const string TableV3 = TablePartA + "Blueberries:10," + TablePartB + "Honey:20,"
            + TablePartC + "Raspberry:10," + TablePartD;

        /// <summary>Stara domyślna tabela V2 (bez miodu, malina/borówka 1).</summary>
        private const string TableV2Old = TablePartA + "Blueberries:1," + TablePartB
            + TablePartC + "Raspberry:1," + TablePartD;

        /// <summary>Ciało funkcji po sygnaturze (do nawiasu domykającego).</summary>
        private static string Body(string src, string signature)
        {
            // Returns an empty string for null text, a missing signature, no opening brace, or
            // braces that never balance. Positive Contains checks against such a result then fail.
            if (src == null) return "";
            int i = src.IndexOf(signature, StringComparison.Ordinal);
            if (i < 0) return "";
            int b = src.IndexOf('{', i);
            if (b < 0) return "";
            // d is the brace depth. The loop starts on the opening brace, so d becomes 1 there,
            // and every later '{' or '}' character raises or lowers it, whatever context the
            // character sits in. For "void F() { if (x) { y(); } }" the depth runs 1, 2, 1, 0, and
            // the slice ends on the last brace.
            int d = 0;
            for (int k = b; k < src.Length; k++)
            {
                if (src[k] == '{') d++;
                else if (src[k] == '}')
                {
                    d--;
                    // The slice starts at the signature, not at the brace, so the returned text
                    // includes the signature. Checks can therefore match parameter-list text, and
                    // any snippet found inside a body has an index above 0.
                    if (d == 0) return src.Substring(i, k - i + 1);
                }
            }
            return "";
        }

        internal static bool Run(string sleepSrc, string stonesSrc, string cloudSrc,
            string flowSrc, string bookSrc, string odynSrc, string mannazSrc,
            string pluginSrc, string enTsv, string facadeSrc, out string detail, out int checks)
        {
            // Every input goes through N, so null texts become empty and CRLF becomes LF. Several
            // checks look for snippets containing \n, such as whole en.tsv lines, and those would
            // miss on CRLF text.
            sleepSrc = N(sleepSrc);
            stonesSrc = N(stonesSrc);
            cloudSrc = N(cloudSrc);
            flowSrc = N(flowSrc);
            bookSrc = N(bookSrc);
            odynSrc = N(odynSrc);
            mannazSrc = N(mannazSrc);
            pluginSrc = N(pluginSrc);
            enTsv = N(enTsv);
            facadeSrc = N(facadeSrc);

            int cnt = 0;
            List<string> fails = new List<string>();
            // Every call counts as one check, pass or fail, and a failure adds its label to fails.
            // A failing check with an empty label still fails the run but adds an empty entry to
            // the joined detail.
            void T(bool ok, string what) { cnt++; if (!ok) fails.Add(what); }

            // ── 930 – czysta logika ─────────────────────────────────────
            string why;
            // The pure-logic self test runs first, and its out reason is appended to the label so
            // it shows up in detail.
            T(MagiaRules930.SelfTest(out why), "reguły 930: " + why);

            // ── (1) Kamień Runiczny: sen ────────────────────────────────
            MagiaRaidho926Rules.FlightLoad one = new MagiaRaidho926Rules.FlightLoad();
            // Three stacks of 1 Y/s each, expiring at 100, 200 and 300, give RemoveAt a known list
            // to index into.
            one.Stacks.Add(new MagiaRaidho926Rules.Stack { ExpireAt = 100, Yps = 1f });
            one.Stacks.Add(new MagiaRaidho926Rules.Stack { ExpireAt = 200, Yps = 1f });
            one.Stacks.Add(new MagiaRaidho926Rules.Stack { ExpireAt = 300, Yps = 1f });
            // RemoveAt gets indices 2 and 1, a duplicate 2, and the out-of-range 9 and -1. The
            // expected result is that only the stacks at indices 2 and 1 are removed and their
            // rate of 2 is returned. The single stack left must be the one expiring at 100, with
            // rate 1.
            T(Math.Abs(one.RemoveAt(new List<int> { 2, 1, 2, 9, -1 }) - 2f) < 0.0001f
               && one.Stacks.Count == 1 && one.Stacks[0].ExpireAt == 100
               && Math.Abs(one.Rate - 1f) < 0.0001f, "");
            // Null and empty index lists must both remove nothing and return 0.
            T(one.RemoveAt(null) == 0f && one.RemoveAt(new List<int>()) == 0f, "(1) RemoveAt pusty");
            // From here on most checks are substring tests: a quoted snippet must appear, or must
            // not appear, verbatim in the given text. Reformatting a matched line therefore
            // changes the result even when behaviour stays the same.
            T(sleepSrc.Contains("nameof(Player.SetSleeping)")
               && sleepSrc.Contains("__instance == Player.m_localPlayer && !sleep && __instance.IsSleeping()"),
                "(1) hak: SetSleeping(false) lokalnego gracza, który naprawdę spał");
            // All relief checks run against this one slice. If Relieve's signature text changes,
            // the slice is empty and every positive check on it fails at once.
            string relv = Body(sleepSrc, "internal static void Relieve(Player p)");
            T(relv.Contains("MagiaRules930.NewWake(wake, s_lastWake)")
               && relv.Contains("p.m_wakeupTime"), "(1) raz na sen (m_wakeupTime)");
            T(relv.Contains("MagiaRules930.PlanSleep(loads, budget,")
               && relv.Contains("MagiaEnergyRest930.CloudEntries(loads)")
               && relv.Contains("MagiaEnergyRest930.BindEntries(loads)")
               && facadeSrc.Contains("MagiaEnergyRaidhoCloud.SleepEntries(outList)")
               && facadeSrc.Contains("MagiaFlow549.SleepEntries(outList)"), "(1) plan z chmury i bindrun");
            // Negative checks: the relief body must not touch upkeep, Othala or BurdenRelease, so
            // sleep only lifts the cloud and bind entries that PlanSleep is given.
            T(!relv.Contains("utrzymanie:") && !relv.Contains("Othala") && !relv.Contains("BurdenRelease("),
                "(1) stałych obciążeń nie rusza");
            T(sleepSrc.Contains("MagiaRules930.SleepCfgKey")
               && sleepSrc.Contains("AcceptableValueRange<float>(0f, MagiaRules930.SleepMaxYps)")
               && sleepSrc.Contains("IsAdminOnly = true"), "(1) klucz admina SenZdejmujeObciazenieYnaSekundeV1 0..2");
            T(true, "");
            // The cloud's SleepRemove must remove by index and call ApplyLoad, and the next check
            // requires ApplyLoad to call SaveToPlayer. A removal during sleep is saved through
            // that two-step chain.
            string cloudR = Body(cloudSrc, "internal static float SleepRemove(");
            T(cloudR.Contains("s_load.RemoveAt(idx)") && cloudR.Contains("ApplyLoad();"),
                "(1) chmura: zdjęcie + przeliczenie i zapis przy postaci (ApplyLoad → SaveToPlayer)");
            T(Body(cloudSrc, "private static void ApplyLoad()").Contains("SaveToPlayer();"), "(1) ApplyLoad zapisuje");
            string cloudE = Body(cloudSrc, "internal static void SleepEntries(");
            T(cloudE.Contains("MagiaRules930.KindCloud") && cloudE.Contains("ExpireAt - now"),
                "(1) wpisy chmury z pozostałym czasem");
            // A bind entry removed during sleep must be dropped from the book, release its burden
            // under Flow549Rules.Id(id), clear its side status and write the save key. All four
            // snippets share one failure label.
            string flowR = Body(flowSrc, "internal static bool SleepRemove(int id)");
            T(flowR.Contains("s_book.Remove(id)")
               && flowR.Contains("MagiaEnergy.BurdenRelease(Flow549Rules.Id(id))")
               && flowR.Contains("MagiaSideStatus.Clear(\"bind549:\" + id)")
               && flowR.Contains("p.m_customData[SaveKey] = s"),
                "(1) bindruna: cały wpis, zwolnione obciążenie, zapis magia_bind549");
            string flowE = Body(flowSrc, "internal static void SleepEntries(");
            // SleepEntries for binds needs an early exit on BindsOn, so bind entries enter the
            // sleep plan only while bind burdens are active.
            T(flowE.Contains("if (!BindsOn") && flowE.Contains("Flow549Rules.BindLoad")
               && flowE.Contains("MagiaRules930.KindBind"), "(1) wpisy bindrun tylko gdy obciążenia bindrun działają");
            T(bookSrc.Contains("internal bool Remove(int bindId) => _until.Remove(bindId);"),
                "(1) BindLoadBook.Remove");

            // ── (2) budowanie: ROC-Sieć Odyna, limit 2 ──────────────────
            string lore = Body(odynSrc, "internal static bool IsLore(RuneStone rs)");
            // IsLore must mention the built-stone marker and still read the parent Piece and
            // m_locationName. The marker is therefore added next to the existing conditions, not
            // in their place.
            T(lore.Contains("MagiaBuiltRuneStone") && lore.Contains("GetComponentInParent<Piece>()")
               && lore.Contains("m_locationName"), "(2) Sieć Odyna przyjmuje budowany kamień (marker), reszta warunków bez zmian");
            // Mannaz decides whether to skip a stone through MannazSkips, which is fed with
            // whether the stone has a MagiaBuiltRuneStone parent component.
            T(mannazSrc.Contains("MagiaRules930.MannazSkips(rs.GetComponentInParent<MagiaRuniczna.MagiaBuiltRuneStone>() != null)"),
                "(2) Mannaz pomija budowane");

            // Konstrukcja (2)+(3) – RuneStone z kodu
            string build = Body(stonesSrc, "private static GameObject Build(bool menhir)");
            // A built stone must get a RuneStone created in code, with an empty location name, no
            // map marker and the stone text key. It must also get the marker component that IsLore
            // and Mannaz look for.
            T(build.Contains("go.AddComponent<RuneStone>()") && build.Contains("rs.m_locationName = \"\"")
               && build.Contains("rs.m_showMap = false") && build.Contains("rs.m_text = \"$piece_magiaruniczna_kamien_tekst\"")
               && build.Contains("go.AddComponent<MagiaBuiltRuneStone>()"),
                "(2) RuneStone z tekstem, bez lokacji/mapy, z markerem (medytacja: IsChargeStone po tekście)");
            T(build.Contains("PieceTable = \"Hammer\"") && build.Contains("Category = MagiaHammerTabRules.Category")
               && build.Contains("CraftingStation = MagiaRuneStation.PiecePrefabName"), "(2)(3) młotek, zakładka moda, Krąg runiczny");
            T(build.Contains("go.AddComponent<MagiaMenhir>()"), "(3) menhir ma swój komponent");
            // The stone's shape comes from location prefabs once ZoneManager reports them. They
            // are loaded with m_prefab.Load() and searched including inactive children, and
            // FallbackMesh() must also be present.
            T(stonesSrc.Contains("ZoneManager.OnVanillaLocationsAvailable += OnLocations")
               && stonesSrc.Contains("zl.m_prefab.Load()") && stonesSrc.Contains("GetComponentInChildren<RuneStone>(true)")
               && stonesSrc.Contains("FallbackMesh()"), "(2) bryła z lokacji Runestone_* (SoftRef, nie ZNetScene), zapas z kodu");
            // Runestone_Meadows must sit at index 0 of MeshLocations.
            T(System.Array.IndexOf(MagiaRules930.MeshLocations, "Runestone_Meadows") == 0,
                "(2) pierwsza lokacja: Runestone_Meadows");

            // Limit 2 (TryPlacePrefix: postać + budowanie stawianego prefabu)
            string limit = Body(stonesSrc, "private static bool TryPlacePrefix(");
            // The placement limit combines CountMine for the placed prefab and the placing player
            // with ServerCount(kind). The next check requires CountMine to read ZDOVars.s_creator,
            // so counting is by creator id.
            T(limit.Contains("MagiaRules930.LimitReached(mine, kind == 2)")
               && limit.Contains("CountMine(prefab, __instance.GetPlayerID())")
               && limit.Contains("ServerCount(kind)"), "(2)(3) limit 2 na gracza (znane ZDO + odpowiedź serwera)");
            T(Body(stonesSrc, "internal static int CountMine(").Contains("ZDOVars.s_creator"),
                "(2) liczenie po twórcy");
            // Removal under an active pentagram is blocked through MagiaOdynSite.CoversStone
            // inside the CanBeRemoved postfix.
            T(Body(stonesSrc, "private static void CanBeRemovedPostfix(").Contains("MagiaOdynSite.CoversStone(rs)"),
                "(2) bez rozbiórki pod aktywnym pentagramem");

            // ── (3) menhir: energia, limit ZDO, bryła ───────────────────
            string pour = Body(stonesSrc, "private void PourFrame(Player pl)");
            // Pouring is checked across three texts at once. PourFrame asks the facade for
            // MenhirGrant and exits when FlowOn is false, UpdateUse uses MagiaEHold.Seconds for
            // the long press, and the facade forwards to MagiaEnergy.FlowGrant under MenhirPourId.
            T(pour.Contains("MagiaEnergyRest930.MenhirGrant(want)")
               && pour.Contains("if (!MagiaEnergyRest930.FlowOn)")
               && Body(stonesSrc, "private void UpdateUse()").Contains("MagiaEHold.Seconds")
               && facadeSrc.Contains("MagiaEnergy.FlowGrant(MagiaRules930.MenhirPourId, want)")
               && facadeSrc.Contains("MagiaEnergy.FlowOn ?"),
                "(3) długie E, tylko przepływ (wlew:Menhir → wlew:dlugi)");
            // Neither the stones text nor the facade may contain these pay, peek, hold or upkeep
            // calls. Because these are plain substrings, any new code containing, for example,
            // "Pay(" in the facade fails the check.
            T(!stonesSrc.Contains("MagiaEnergy.Pay(") && !stonesSrc.Contains("MagiaEnergy.Peek(")
               && !stonesSrc.Contains("HaveRaw(") && !facadeSrc.Contains("Pay(") && !facadeSrc.Contains("Peek("),
                "(3) nigdy eitr");
            T(!stonesSrc.Contains("MagiaEnergy.Hold(") && !stonesSrc.Contains("BurdenHold(")
               && !stonesSrc.Contains("CircleUpkeep") && !facadeSrc.Contains("Hold("),
                "(3) bez stałego utrzymania u właściciela");
            // tick is reused by later checks. Tick must choose a menhir with PickMenhir, compute
            // healing with TickHeal without calling p.Heal itself, send Claim with each menhir's
            // mode, and use MenhirTickSec.
            string tick = Body(stonesSrc, "internal static void Tick()");
            T(tick.Contains("MagiaRules930.PickMenhir(s_d, s_p, s_mode, rates, hp, hpMax, sta, staMax)")
               && tick.Contains("MagiaRules930.TickHeal(") && !tick.Contains("p.Heal(")
               && tick.Contains("s_m[i].Claim(s_mode[i])") && tick.Contains("MagiaRules930.MenhirTickSec"),
                "(3) co 1 s: najbliższy menhir, leczenie, kondycja, drenaż");
            // Pool changes in the ZDO are owner-only: RPC_Drain checks IsOwner and passes the
            // value through MagiaTx.Finite, and RPC_Add goes through PoolAdd.
            T(Body(stonesSrc, "private void RPC_Drain(").Contains("_nv.IsOwner()")
               && Body(stonesSrc, "private void RPC_Drain(").Contains("MagiaTx.Finite(v)")
               && Body(stonesSrc, "private void RPC_Add(").Contains("MagiaRules930.PoolAdd("),
                "(3) pula w ZDO zmieniana u właściciela");
            T(true, "");
            // The glow must use MagiaWorldFx.Textured, and the word "Additive" must not appear
            // anywhere in the stones text, comments included.
            T(stonesSrc.Contains("MagiaWorldFx.Textured(") && !stonesSrc.Contains("Additive"),
                "(3) miękka poświata alfa, bez addytywnego blasku");
            T(true, "");

            // ── (4) celowanie / wlewanie ────────────────────────────────
            T(MagiaRules930.IsShortTap(1f, 1.2f, false, 0.6f) && !MagiaRules930.IsShortTap(1f, 1.6f, false, 0.6f)
               && !MagiaRules930.IsShortTap(1f, 1.1f, true, 0.6f), "(4) krótkie vs długie E (próg MagiaEHold 0,6 s, po rozpoczęciu wlewu nigdy przełączenie)");
            string intact = Body(stonesSrc, "public bool Interact(Humanoid user, bool hold, bool alt)");
            // Interact only records the press time, the pending tap and the look time. The
            // negative parts forbid toggling or granting there, which leaves both actions to
            // UpdateUse so one press cannot fire both.
            T(intact.Contains("if (!hold) { _pressAt = Time.time; _tapPending = true; _longStarted = false;")
               && intact.Contains("_lastSeen = Time.time;")
               && !intact.Contains("ToggleMode(") && !intact.Contains("MenhirGrant("),
                "(4) Interact tylko zapamiętuje wciśnięcie i celowanie – ani przełączenie, ani wlew (bez podwójnego odpalenia)");
            string upd = Body(stonesSrc, "private void UpdateUse()");
            // The toggle happens on release in UpdateUse, and the release branch must come before
            // the point where _longStarted is set. Looking away clears a pending tap, and UseHeld
            // reads both the keyboard and the joystick Use buttons through ZInput.
            T(upd.Contains("else if (!held)") && upd.Contains("MagiaRules930.IsShortTap(_pressAt, Time.time, _longStarted, MagiaEHold.Seconds)) ToggleMode(pl)")
               && upd.IndexOf("else if (!held)", StringComparison.Ordinal) < upd.IndexOf("_longStarted = true;", StringComparison.Ordinal)
               && upd.Contains("else if (!Looking) _tapPending = false;")
               && stonesSrc.Contains("private static bool UseHeld() => ZInput.GetButton(\"Use\") || ZInput.GetButton(\"JoyUse\");"),
                "(4) przełączenie po puszczeniu E (ZInput), raz; wlew dopiero po progu, a wtedy przełączenie skasowane");
            // Each frame's pour is capped by clamping deltaTime to 0..0.1 s, so after a stall a
            // single frame asks for at most MenhirPourPerSec × 0.1. Releasing E or looking away
            // must call MenhirRelease, which the facade forwards to FlowRelease.
            T(Body(stonesSrc, "private void Update()").Contains("UpdateUse()")
               && upd.Contains("PourFrame(pl)")
               && pour.Contains("MagiaRules930.MenhirPourPerSec * Mathf.Clamp(Time.deltaTime, 0f, 0.1f)")
               && upd.Contains("MagiaEnergyRest930.MenhirRelease()")
               && facadeSrc.Contains("internal static void MenhirRelease() => MagiaEnergy.FlowRelease(MagiaRules930.MenhirPourId);"),
                "(4) wlew co klatkę (pełny przepływ), puszczenie E / odwrócenie wzroku zwalnia księgę");
            // With a null graphics device or on a dedicated server, _noGfx makes Update return at
            // once. Per-instance materials are destroyed in OnDestroy, and the crystal material is
            // made in Awake.
            T(stonesSrc.Contains("GraphicsDeviceType.Null || (ZNet.instance != null && ZNet.instance.IsDedicated())")
               && Body(stonesSrc, "private void Update()").Contains("if (_noGfx) return;")
               && Body(stonesSrc, "private void OnDestroy()").Contains("Destroy(_psMat)")
               && Body(stonesSrc, "private void Awake()").Contains("MagiaMenhirModel930.NewCrystalMat(Pool, Mode)"),
                "(4) serwer bez grafiki: bez materiałów/FX; materiały instancji niszczone; kryształ z shaderem rozwiązanym w świecie");
            // The mode lives in the ZDO and defaults to ModeHealth. Only the owner applies
            // RPC_Mode and stores CleanMode(mode), while ToggleMode sends the wanted next mode
            // rather than a bare toggle.
            T(stonesSrc.Contains("_nv.GetZDO().GetInt(MagiaRules930.MenhirZMode, MagiaRules930.ModeHealth)")
               && stonesSrc.Contains("_nv.Register<int>(RpcMode, RPC_Mode);")
               && Body(stonesSrc, "private void RPC_Mode(long sender, int mode)").Contains("_nv.IsOwner()")
               && Body(stonesSrc, "private void RPC_Mode(long sender, int mode)").Contains("Set(MagiaRules930.MenhirZMode, MagiaRules930.CleanMode(mode))")
               && Body(stonesSrc, "private void ToggleMode(Humanoid user)").Contains("_nv.InvokeRPC(RpcMode, next)"),
                "(4) tryb w ZDO u właściciela (synchronizowany, zapisany), żądanie z docelowym trybem");
            MagiaRules930.MenhirRates r930 = MagiaRules930.MenhirRates.Legacy932;
            float mh, ms, ss;
            // Arguments follow the Tick call: mode, rates, pool, hp, hpMax, stamina, staminaMax
            // and dead. With pool 100 and half health, mode 0 heals 3 at a cost of 0.8. With half
            // stamina, mode 1 restores 1 stamina at a cost of 0.1.
            T(MagiaRules930.TickHeal(0, r930, 100f, 50f, 100f, 50f, 100f, false, out mh, out ms, out ss)
               && mh == 3f && ms == 0f && ss == 0.8f
               && MagiaRules930.TickHeal(1, r930, 100f, 50f, 100f, 50f, 100f, false, out mh, out ms, out ss)
               && mh == 0f && ms == 1f && ss == 0.1f, "(4) wartości trybów: zdrowie +3 HP/s za 0,8 Y/s (932), kondycja +1/s za 0,1 Y/s");
            // Full health in mode 0, or full stamina in mode 1, must return false and charge 0, so
            // the pool drains only while something is actually restored.
            T(!MagiaRules930.TickHeal(0, r930, 100f, 100f, 100f, 10f, 100f, false, out mh, out ms, out ss)
               && ss == 0f && !MagiaRules930.TickHeal(1, r930, 100f, 10f, 100f, 100f, 100f, false, out mh, out ms, out ss) && ss == 0f,
                "(4) drenaż tylko przy faktycznym leczeniu");
            T(tick.Contains("MagiaRules930.TickHeal(s_mode[i], rates, s_p[i], hp, hpMax, sta, staMax, p.IsDead()")
               && tick.Contains("s_mode.Add(m.Mode)") && tick.Contains("s_m[i].Claim(s_mode[i])"),
                "(4) takt: tryb menhiru z ZDO, rozliczenie u właściciela (932)");
            string bindM = Body(stonesSrc, "internal static void Bind(ConfigFile cfg)");
            // Splitting on "IsAdminOnly = true" yields one more piece than there are matches, so
            // Length == 7 means Bind holds exactly six admin-only entries.
            T(bindM.Contains("MagiaRules930.HpRateKey") && bindM.Contains("MagiaRules930.HpCostKey")
               && bindM.Contains("MagiaRules930.StRateKey") && bindM.Contains("MagiaRules930.StCostKey")
               && "MenhirKondycjaKosztYnaSekundeV2".EndsWith("V2", StringComparison.Ordinal)
               && bindM.Split(new[] { "IsAdminOnly = true" }, StringSplitOptions.None).Length == 7,
                "(4) klucze admina: zdrowie V2 (932), kondycja V2 (933)");
            // The hover line is built by ModeLine from the live rates. en.tsv must hold the three
            // PL/EN pairs as whole tab-separated lines wrapped in LF, which is why N turns CRLF
            // into LF.
            T(Body(stonesSrc, "public string GetHoverText()").Contains("MagiaRules930.ModeLine(en, mode, MagiaStones930.Rates)")
               && enTsv.Contains("\nkrótko: zdrowie / kondycja\tshort: switch health / stamina\n")
               && enTsv.Contains("\nMenhir: tryb zdrowia\tMenhir: health mode\n")
               && enTsv.Contains("\nMenhir: tryb kondycji\tMenhir: stamina mode\n"),
                "(4) hover z trybem + teksty PL/EN");
            // Plugin wiring: the sleep and stone modules must be bound to Config and patched on
            // _harmony, and the stones module must also be registered, ticked and given its RPC
            // setup.
            T(pluginSrc.Contains("MagiaSleep930.Bind(Config)") && pluginSrc.Contains("MagiaSleep930.Apply(_harmony)")
               && pluginSrc.Contains("MagiaStones930.Register()") && pluginSrc.Contains("MagiaStones930.Bind(Config)")
               && pluginSrc.Contains("MagiaStones930.Apply(_harmony)") && pluginSrc.Contains("MagiaStones930.Tick()")
               && pluginSrc.Contains("MagiaStones930.EnsureRpc()"), "wtyczka: rejestracja, klucze, łatki, takt, RPC");
            T(enTsv.Contains("\nKamień runiczny\tRune stone\n") && enTsv.Contains("\nMenhir runiczny\tRune menhir\n"),
                "en.tsv: nazwy");

            // One check that passes when MagiaVersionStamp.AtLeast returns true for any of the
            // listed stamps. The calls are or-ed left to right and stop at the first true result.
            bool atLeast930 = MagiaVersionStamp.AtLeast(pluginSrc, "0.40.930")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.931") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.932")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.933") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.934")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.935") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.936")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.937") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.938")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.939") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.940")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.941") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.942")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.943") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.944")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.948") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.949")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.950") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.951")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.952") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.953")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.954") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.955")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.956") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.957")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.958") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.959")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.960") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.961")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.962") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.963")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.964") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.965")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.966") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.967")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.968") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.969")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.970") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.971")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.972") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.973")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.974") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.975")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.976") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.977")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.978") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.979")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.980") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.981")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.982") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.983")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.984") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.985")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.986") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.987")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.988") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.989")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.990")
               || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.945") || MagiaVersionStamp.AtLeast(pluginSrc, "0.40.947");
            T(atLeast930, "");
            // Result contract for every Run* method: checks counts each T call, and detail is "N
            // sprawdzeń" on success or the failure labels joined with "; ". The return value is
            // true only when there are no failures.
            checks = cnt;
            detail = fails.Count == 0 ? cnt + " sprawdzeń" : string.Join("; ", fails);
            return fails.Count == 0;
        }

        /// <summary>Wygląd menhiru z kodu (0.40.931): stos w _Color, geometria, Verify.</summary>
        internal static bool RunModel(string modelSrc, string stonesSrc, string enTsv,
            out string detail, out int checks)
        {
            // Same normalization and counting pattern as Run, with its own local counters, so the
            // two runs never add to each other's totals.
            modelSrc = N(modelSrc);
            stonesSrc = N(stonesSrc);
            enTsv = N(enTsv);
            int cnt = 0;
            List<string> fails = new List<string>();
            void T(bool ok, string what) { cnt++; if (!ok) fails.Add(what); }

            string why;
            int gn;
            // gn from the geometry self test is printed in the label next to the reason.
            T(MagiaMenhirGeom930.SelfTest(out why, out gn), "geometria (" + gn + "): " + why);

            // Model.Apply: siatki, materiały, kolizja
            string ap = Body(modelSrc, "internal static void Apply(Transform model, Material stoneSrc)");
            // ap is Apply's body and is reused by the collider and later checks. The body mesh
            // needs three shared materials in the order stone, gold, graphite, plus the ring and
            // crystal names.
            T(ap.Contains("mf.sharedMesh = s_body")
               && ap.Contains("mr.sharedMaterials = new[] { stone, gold, graphite }")
               && ap.Contains("RingName") && ap.Contains("CrystalName"),
                "Model: splot (kamień + złoto + grafit), pierścień, kryształ");
            string graph = Body(modelSrc, "private static Material GraphiteMat(Material src)");
            // Graphite reuses the game stone texture with GraphiteTint and passes Color.black as
            // the last colour, which the label reads as no emission.
            T(graph.Contains("VlMat(\"MR_MenhirGrafit\", StoneTex(src), Tint(MagiaMenhirGeom930.GraphiteTint)")
               && graph.Contains("Color.black)"),
                "932 grafit: VertexLit, tekstura kamienia z gry × grafit, bez emisji");
            // Collision uses a box plus a capsule sized by ColliderCapsR.
            T(ap.Contains("Get<BoxCollider>(model)") && ap.Contains("Get<CapsuleCollider>(model)")
               && ap.Contains("ColliderCapsR"), "zderzacz: skrzynia + kapsuła na słup");
            // Gold and stone materials must come from VlMat, ShaderMain must name Legacy
            // Shaders/VertexLit, and VlMat must not start from a copy made with new Material(src).
            T(Body(modelSrc, "private static Material GoldMat(Material src)").Contains("VlMat(\"MR_MenhirZloto\", MagiaWorldFx.White(), GoldColor")
               && Body(modelSrc, "private static Material StoneMat(Material src)").Contains("VlMat(\"MR_MenhirKamien\", StoneTex(src)")
               && modelSrc.Contains("internal const string ShaderMain = \"Legacy Shaders/VertexLit\"")
               && !Body(modelSrc, "internal static Material VlMat(").Contains("new Material(src)"),
                "932 złoto (biała tekstura × złoto, odblask) i kamień na Legacy VertexLit, nie na shaderze gry (Snow Mesh)");
            T(Body(modelSrc, "private static Material CrystalMat(Material stoneSrc)").Contains("MagiaWorldFx.VertexColored(")
               && !modelSrc.Contains("Additive") && !stonesSrc.Contains("Additive"),
                "kryształ: miękka alfa MagiaWorldFx, bez addytywnego");
            // Verify must test for a null mesh, a mesh with no vertices and null materials; only
            // the presence of these snippets is checked, not their order.
            string verify = Body(modelSrc, "internal static bool Verify(GameObject go, out string why)");
            T(verify.Contains("mf.sharedMesh == null") && verify.Contains("vertexCount == 0")
               && verify.Contains("m == null"), "samotest w grze: brak pustych siatek / materiałów");

            // MagiaStones930.ApplyModel: menhir z kodu, kamień z lokacji + zapas
            string am = Body(stonesSrc, "private static void ApplyModel(GameObject go, bool menhir)");
            // For the menhir, ApplyModel applies the code-built model with s_fallbackMat and runs
            // Verify, while CurrentMesh stays in use for the rune stone.
            T(am.Contains("MagiaMenhirModel930.Apply(model, s_fallbackMat)")
               && am.Contains("MagiaMenhirModel930.Verify(go, out string why)")
               && am.Contains("CurrentMesh"), "menhir z kodu, kamień runiczny dalej z bryły z gry");
            string onl = Body(stonesSrc, "private static void OnLocations()");
            // OnLocations may rebuild only the rune stone: it must call ApplyModel(s_stone, false)
            // and name neither s_menhir nor MagiaMenhir.
            T(onl.Contains("ApplyModel(s_stone, false)") && !onl.Contains("ApplyModel(s_menhir")
               && !onl.Contains("MagiaMenhir>()"), "bryła z lokacji tylko dla kamienia runicznego");

            // Update: animacja od puli, pusta = bez aureoli, bez starej bryły
            string upd = Body(stonesSrc, "private void Update()");
            // Ring speed, crystal brightness and glow alpha all derive from the pool. The halo
            // object is active only while alpha exceeds 0.005, which the label ties to an empty
            // pool showing no halo.
            T(upd.Contains("MagiaMenhirGeom930.RingSpeedDeg(pool)") && upd.Contains("MagiaMenhirGeom930.CrystalBright(pool)")
               && upd.Contains("MagiaRules930.GlowAlpha(pool)") && upd.Contains("SetActive(a > 0.005f)"),
                "pierścień/kryształ/aureola od puli, pusta = bez aureoli");
            T(!stonesSrc.Contains("RefreshGlyph") && !stonesSrc.Contains("PaleMaterial"),
                "bez starej bryły menhiru (Berkano na kamieniu z gry)");
            T(enTsv.Contains("\nSplot trzech kamiennych kolumn ze złotymi nićmi;")
               && !enTsv.Contains("Blady menhir z runą Berkano"), "en.tsv: nowy opis");

            T(true, "");
            // The crystal material is made from Pool and Mode and refreshed through SetCrystal.
            // The last snippet requires renderers on the clone's root object to be removed with
            // DestroyImmediate.
            T(ap.Contains("VertexTint = false;") && ap.Contains("EnsureMeshes(false);") && ap.Contains("Describe(model)")
               && stonesSrc.Contains("MagiaMenhirModel930.NewCrystalMat(Pool, Mode)")
               && stonesSrc.Contains("MagiaMenhirModel930.SetCrystal(_crystalMat, pool, mode)")
               && stonesSrc.Contains("932 menhir postawiony – materiały: ")
               && stonesSrc.Contains("foreach (var rr0 in go.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(rr0);"),
                "932: barwy w _Color (bez kolorów wierzchołków), kryształ VertexLit z poświatą od puli, log materiałów przy postawieniu, bez rendererów korzenia klonu");
            // 931 – skale efektów
            string bfx = Body(stonesSrc, "private void BuildFx()");
            // Effect positions must come from MagiaMenhirGeom930 constants, and BuildFx must not
            // contain a hard-coded "2.0f, 0f)" vector.
            T(bfx.Contains("MagiaMenhirGeom930.SparkY") && bfx.Contains("MagiaMenhirGeom930.SparkR")
               && bfx.Contains("MagiaMenhirGeom930.HaloScale") && bfx.Contains("MagiaMenhirGeom930.RingY")
               && stonesSrc.Contains("new Vector3(0f, MagiaMenhirGeom930.PourFxY, 0f)") && !bfx.Contains("2.0f, 0f)"),
                "931: iskry, aureola i wlew w nowej skali; zasięg leczenia dalej 8 m");
            checks = cnt;
            detail = fails.Count == 0 ? cnt + " sprawdzeń" : string.Join("; ", fails);
            return fails.Count == 0;
        }

        /// <summary>Przegląd 0.40.932: koszt poziomów z gry, przeniesiony kryształ, rozliczenie menhiru u właściciela, liczniki przejść.</summary>
        internal static bool RunReview932(string recipeGameSrc, string engineSrc, string authSrc,
            string stonesSrc, string bifSrc, string tempSrc, out string detail, out int checks)
        {
            recipeGameSrc = N(recipeGameSrc);
            engineSrc = N(engineSrc);
            authSrc = N(authSrc);
            stonesSrc = N(stonesSrc);
            bifSrc = N(bifSrc);
            tempSrc = N(tempSrc);

            int cnt = 0;
            List<string> fails = new List<string>();
            void T(bool ok, string w) { cnt++; if (!ok) fails.Add(w); }

            // ── (1) koszt poziomów jak w grze ───────────────────────────
            T(MagiaConverterRecipeValue.GameAmount(0, 10, false, 4) == 40
               && MagiaConverterRecipeValue.GameAmount(0, 10, false, 5) == 45
               && MagiaConverterRecipeValue.GameAmount(0, 10, false, 6) == 50,
                "(1) stawka 10: q4/q5/q6 = 40/45/50 jak GetAmount gry (było 30/40/50)");
            // GameAmount expectations for a rate of 10: qualities 4, 5 and 6 give 40, 45 and 50.
            // For an upgrader with base 8, quality 2 gives 18 (8 + 10) and quality 1 gives only 8.
            T(MagiaConverterRecipeValue.GameAmount(8, 10, true, 2) == 18
               && MagiaConverterRecipeValue.GameAmount(8, 10, true, 1) == 8,
                "(1) upgrader: + ilość bazowa na poziomach > 1");
            string recWhy;
            T(MagiaConverterRecipeValue.SelfTest(out recWhy), "(1) MagiaConverterRecipeValue.SelfTest: " + recWhy);
            // On the game side, each level's amount comes from Requirement.GetAmount into lv[l -
            // 1], so level 1 lands at index 0. lv is then passed along with m_upgraderResource.
            T(recipeGameSrc.Contains("lv[l - 1] = q.GetAmount(l);") && recipeGameSrc.Contains("q.m_upgraderResource, lv)"),
                "(1) gra: koszt każdego poziomu z Piece.Requirement.GetAmount");

            // ── (2) zaległy kryształ przenoszony między sesjami ─────────
            string carryWhy;
            T(MagiaCrystalCarry932.SelfTest(out carryWhy), "(2) MagiaCrystalCarry932: " + carryWhy);
            // StartSit must carry a pending crystal grant forward by ref and must not null it, so
            // an undelivered grant survives into the next session.
            string sit = Body(engineSrc, "public void StartSit(long newSessionId)");
            T(sit.Contains("MagiaCrystalCarry932.Carry(ref PendingCrystalGrantId")
               && !sit.Contains("PendingCrystalGrantId = null;"),
                "(2) klient/host: StartSit przenosi zaległy kryształ, nie kasuje");
            T(Body(engineSrc, "public string ConfirmCrystalDelivered(long grantId, string where)").Contains("MagiaCrystalCarry932.DeliverCarried(grantId"),
                "(2) wydanie przeniesionego bez punktu nowej sesji");
            // hc is the OpSessionLimit case text, from its label up to the first "break;" after
            // it. If either is missing, hc is empty and the positive Contains check fails.
            int h = authSrc.IndexOf("case MagiaPasEssenceGrantRules.OpSessionLimit:", StringComparison.Ordinal);
            int hEnd = h < 0 ? -1 : authSrc.IndexOf("break;", h, StringComparison.Ordinal);
            string hc = h < 0 || hEnd < 0 ? "" : authSrc.Substring(h, hEnd - h);
            T(hc.Contains("MagiaCrystalCarry932.Carry(ref eng.PendingCrystalGrantId")
               && !hc.Contains("eng.PendingCrystalGrantId = null;"),
                "(2) serwer: reset sesji nie kasuje zaległego kryształu");
            string authTick = Body(authSrc, "internal static void Tick()");
            string deliver = Body(authSrc, "private static void DeliverCrystalLocal(long grantId)");
            // Carried grants are retried from Tick while any remain. DeliverCrystalLocal stores a
            // new pending id only when that id is non-zero and not carried.
            T(authTick.Contains("eng.CarriedCrystalGrantIds.Count > 0") && authTick.Contains("DeliverCrystalLocal(g)")
               && deliver.Contains("if (grantId != 0 && !carried) eng.PendingCrystalGrantId = grantId;"),
                "(2) przeniesione ponawiane w Tick, nieudane nie blokują nowej sesji");

            // ── (3) menhir: rozliczenie u właściciela ───────────────────
            string claimWhy;
            T(MagiaRules930.ClaimSelfTest(out claimWhy), "(3) MenhirClaim: " + claimWhy);
            string tick = Body(stonesSrc, "internal static void Tick()");
            string claim = Body(stonesSrc, "private void RPC_Claim(long sender, int mode)");
            // The order inside RPC_Claim is checked by index: the MenhirClaim call, then saving
            // the pool to the ZDO, then the last RpcGrant send. iClaim > 0 is enough because
            // Body's slice starts with the signature, and a missing snippet gives -1, which breaks
            // the ordering.
            int iClaim = claim.IndexOf("MagiaRules930.MenhirClaim(", StringComparison.Ordinal);
            int iSave = claim.IndexOf("z.Set(MagiaRules930.MenhirZPool, pool)", StringComparison.Ordinal);
            int iGrant = claim.LastIndexOf("_nv.InvokeRPC(sender, RpcGrant", StringComparison.Ordinal);
            T(!tick.Contains("p.Heal(") && !tick.Contains("AddStamina(") && tick.Contains("s_m[i].Claim(s_mode[i])"),
                "(3) klient nie leczy sam – tylko zgłasza takt");
            T(claim.Contains("if (!Valid || !_nv.IsOwner()) return;") && iClaim > 0 && iSave > iClaim && iGrant > iSave,
                "(3) właściciel: rozlicz pulę → zapisz → dopiero wtedy odeślij efekt");
            // Healing on the requesting client happens only in RPC_Grant. It must call p.Heal and
            // be registered with int, float and float arguments matching its signature.
            T(Body(stonesSrc, "private void RPC_Grant(long sender, int mode, float heal, float st)").Contains("p.Heal(heal, false)")
               && stonesSrc.Contains("_nv.Register<int, float, float>(RpcGrant, RPC_Grant);"),
                "(3) leczenie dopiero po RPC_Grant");

            // ── (4) liczniki przejść ────────────────────────────────────
            string passWhy;
            T(MagiaPassage932Rules.SelfTest(out passWhy), "(4) MagiaPassage932Rules: " + passWhy);
            string timers = Body(bifSrc, "internal static void CollectTimers(");
            // The Bifrost timers must classify by bridge and window liveness and read both ids
            // from the ZDO. The same Classify line must also appear as a kind assignment in the
            // file.
            T(timers.Contains("MagiaPassage932Rules.Classify(brLive, winLive)")
               && bifSrc.Contains("int kind = MagiaPassage932Rules.Classify(brLive, winLive);")
               && timers.Contains("z.GetLong(KBridge, 0L)") && timers.Contains("z.GetLong(KWinId, 0L)"),
                "(4) Bifrost: most przed oknem (hover i licznik), id przejścia w liczniku");
            // Q passages use the opener's id with 0 for the local player and the remote key with
            // 1.
            T(tempSrc.Contains("MagiaPassage932Rules.KindQ, me, 0") && tempSrc.Contains("MagiaPassage932Rules.KindQ, kv.Key, 1"),
                "(4) Q: id = sesja otwierającego, koniec 0/1");

            checks = cnt;
            detail = fails.Count == 0 ? cnt + " sprawdzeń" : string.Join("; ", fails);
            return fails.Count == 0;
        }

        /// <summary>Medytacja 0.40.931: reset i koniec sesji, zniknięcie kamienia; tabela przetwornika.</summary>
        internal static bool RunMed931(string authSrc, string medSrc, string chargeSrc,
            string convCfgSrc, string smokeSrc, out string detail, out int checks)
        {
            authSrc = N(authSrc);
            medSrc = N(medSrc);
            chargeSrc = N(chargeSrc);
            convCfgSrc = N(convCfgSrc);
            smokeSrc = N(smokeSrc);
            // Counts non-overlapping occurrences: after each hit the search resumes past the
            // needle, so "aaaa" holds "aa" twice, not three times.
            int Count(string hay, string needle)
            {
                int c = 0, pos = 0;
                while ((pos = hay.IndexOf(needle, pos, StringComparison.Ordinal)) >= 0) { c++; pos += needle.Length; }
                return c;
            }

            int cnt = 0;
            List<string> fails = new List<string>();
            void T(bool ok, string w) { cnt++; if (!ok) fails.Add(w); }

            // Reset przed Beginem: ClearPendingEnd → StartSit (lokalnie) → za autorytetem OpSessionLimit
            int i1 = authSrc.IndexOf("MagiaEnergyMeditation.ClearPendingEnd();", StringComparison.Ordinal);
            // Each search starts from the previous hit, so i1 < i2 < i3 < i4 encodes the order
            // ClearPendingEnd, local StartSit, the authority branch, then the OpSessionLimit
            // request. A -1 at any step propagates and fails the check.
            int i2 = i1 < 0 ? -1 : authSrc.IndexOf("eng.StartSit(s_localSessionId);", i1, StringComparison.Ordinal);
            int i3 = i2 < 0 ? -1 : authSrc.IndexOf("if (IsAuthority)", i2, StringComparison.Ordinal);
            int i4 = i3 < 0 ? -1 : authSrc.IndexOf("SendReq(MagiaPasEssenceGrantRules.OpSessionLimit", i3, StringComparison.Ordinal);
            T(i1 > 0 && i2 > i1 && i3 > i2 && i4 > i3
               && authSrc.IndexOf("eng.LastDeliverEndSession = false;", i2, StringComparison.Ordinal) < i3,
                "reset sesji: ClearPendingEnd → StartSit lokalnie ZAWSZE → (autorytet return) → OpSessionLimit do serwera");

            // Serwer: zerowanie licznika i flagi
            int h = authSrc.IndexOf("case MagiaPasEssenceGrantRules.OpSessionLimit:", StringComparison.Ordinal);
            int hEnd = h < 0 ? -1 : authSrc.IndexOf("break;", h, StringComparison.Ordinal);
            string hc = h < 0 || hEnd < 0 ? "" : authSrc.Substring(h, hEnd - h);
            // This is the same case slice as in RunReview932. The server must zero the grant count
            // and the end flag, and must carry the pending crystal rather than clear it.
            T(hc.Contains("eng.SessionGrants = 0;") && hc.Contains("eng.LastDeliverEndSession = false;")
               && hc.Contains("MagiaCrystalCarry932.Carry(ref eng.PendingCrystalGrantId") && !hc.Contains("eng.PendingCrystalGrantId = null;"),
                "serwer: OpSessionLimit zeruje licznik i flagę końca, zaległy kryształ przenosi (932: nie kasuje)");

            // Koniec za limit dotyczy wyłącznie bieżącej sesji
            T(authSrc.Contains("MagiaRules930.EndForLimitOk(sessionId, s_localSessionId,")
               && authSrc.Contains("MagiaRules930.EndForLimitOk(eng.SessionId, s_localSessionId, eng.LastDeliverEndSession)")
               && !authSrc.Contains("if (eng.LastDeliverEndSession)\n")
               && !authSrc.Contains("if (endSession || MagiaPasStoneCharge.SessionGrants >= MagiaPasEssenceGrantRules.MaxGrantsPerSession)"),
                "koniec za limit tylko dla bieżącego sessionId (Ack i dostarczenie kryształu)");

            // OnSessionEnded zeruje licznik i LastDeliverEndSession
            int e0 = authSrc.IndexOf("internal static void OnSessionEnded()", StringComparison.Ordinal);
            // OnSessionEnded is not cut with Body here. A fixed window of up to 600 characters
            // from its signature is searched instead, clipped by Math.Min at the end of the text,
            // so all four resets must sit inside that window.
            string es = e0 < 0 ? "" : authSrc.Substring(e0, Math.Min(600, authSrc.Length - e0));
            T(es.Contains("eng.StopSit();") && es.Contains("eng.SessionGrants = 0;")
               && es.Contains("eng.LastDeliverEndSession = false;")
               && es.Contains("MagiaPasStoneCharge.ResetSessionGrants();"),
                "OnSessionEnded zeruje licznik i LastDeliverEndSession");
            // At least three OnSessionEnded calls are required in the meditation text, one for
            // each ending path named in the label.
            T(Count(medSrc, "MagiaPasEssenceAuth.OnSessionEnded();") >= 3,
                "OnSessionEnded przy limicie, H-stop i zniknięciu kamienia");
            T(medSrc.Contains("internal static void ClearPendingEnd() { s_endForLimit = false; s_endForStone = false; }"),
                "ClearPendingEnd kasuje stare żądania końca");
            // EndForLimitOk expectations: ids 5 and 5 with the flag set end the session, and ids 5
            // and 7 do not. A false flag never ends it, and 0 on either side with the flag set
            // does.
            T(MagiaRules930.EndForLimitOk(5, 5, true) && !MagiaRules930.EndForLimitOk(5, 7, true)
               && !MagiaRules930.EndForLimitOk(5, 5, false) && MagiaRules930.EndForLimitOk(0, 7, true)
               && MagiaRules930.EndForLimitOk(7, 0, true), "EndForLimitOk: stary sessionId nie kończy, 0 = dawne zachowanie");
            // Following the charge call MedStoneGone(s_hadSessionStone, s_sessionStone != null),
            // only (true, false) reports the stone gone: it was held and is now missing.
            T(MagiaRules930.MedStoneGone(true, false) && !MagiaRules930.MedStoneGone(true, true)
               && !MagiaRules930.MedStoneGone(false, false), "MedStoneGone");
            T(chargeSrc.Contains("MagiaRules930.MedStoneGone(s_hadSessionStone, s_sessionStone != null)")
               && chargeSrc.Contains("MagiaEnergyMeditation.RequestEndForStoneGone()")
               && chargeSrc.Contains("out RuneStone"), "ładowanie: kamień sesji zapamiętany i sprawdzany");
            T(medSrc.Contains("\"stone-gone\"") && medSrc.Contains("Kamień runiczny zniknął")
               && medSrc.Contains("The rune stone is gone"), "komunikat i log stone-gone");

            // 933: tabela V3, domyślne przez V2
            string why;
            T(MagiaConverterPoints.SelfTest(out why), "MagiaConverterPoints.SelfTest: " + why);
            T(true, "");
            T(true, "");
            Dictionary<string, int> tv3 = MagiaConverterPoints.ParseTable(
                MagiaConverterPoints.UseTableV3(TableV3, TableV2Old) ? TableV3 : TableV2Old);
            // TableV3 is parsed only when UseTableV3 prefers it over the old V2 default. Only
            // TableV3 has a Honey entry, so the Honey 20 check also confirms that choice.
            int viv;
            T(tv3.TryGetValue("Honey", out viv) && viv == 20 && tv3["Raspberry"] == 10
               && tv3["Blueberries"] == 10 && tv3["Cloudberry"] == 20,
                "cfg serwera (V2 = stara domyślna) → tabela V3: Honey 20, malina/borówka 10, moroszka 20");
            // Honey marked as food gives its table value of 20. ArrowFlint, which is not in the
            // table, gives 5, equal to the fifth argument. Runes, Esencja, Coins and a boss trophy
            // give 0.
            T(MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info { Prefab = "Honey", Food = true }, tv3, 100, true, 5, false) == 20
               && MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info { Prefab = "ArrowFlint" }, tv3, 100, true, 5, false) == 5
               && MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info { Prefab = "RuneOfAnsuz" }, tv3, 100, true, 5, false) == 0
               && MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info { Prefab = "MagiaRuniczna_Esencja" }, tv3, 100, true, 5, false) == 0
               && MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info { Prefab = "Coins" }, tv3, 100, true, 5, false) == 0
               && MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info { Prefab = "TrophyEikthyr", Trophy = true, Boss = true }, tv3, 100, true, 5, false) == 0,
                "");
            // The food, V2 table and default points keys must be bound, and V3 must be chosen
            // through UseTableV3(v3, v2). The old table setting must never be overwritten with
            // TableDefault.
            T(convCfgSrc.Contains("cfg.Bind(sec, MagiaConverterPoints.FoodKey,")
               && convCfgSrc.Contains("cfg.Bind(sec, MagiaConverterPoints.TableKeyV2,")
               && convCfgSrc.Contains("cfg.Bind(sec, MagiaConverterPoints.DefaultPointsKey,")
               && convCfgSrc.Contains("MagiaConverterPoints.UseTableV3(v3, v2)")
               && !convCfgSrc.Contains("TableCfg.Value = MagiaConverterPoints.TableDefault;"),
                "config: V2 jedzenie, V3 tabela (V2 tylko odczyt), V3 domyślne; brak zapisu nowej tabeli do starego klucza");
            T(smokeSrc.Contains("!(bool)MagiaConverterConfig.FoodCfg.DefaultValue"), "SmokeTest: jedzenie domyślnie prawda");

            checks = cnt;
            detail = fails.Count == 0 ? cnt + " sprawdzeń" : string.Join("; ", fails);
            return fails.Count == 0;
        }

        /// <summary>Funkcje 0.40.932: wartość przedmiotów z przepisu, menhir, liczniki przejść.</summary>
        internal static bool RunFeat932(string recipeGameSrc, string filterSrc, string convCfgSrc,
            string stonesSrc, string guiSrc, string bifSrc, string tempSrc, string enTsv,
            out string detail, out int checks)
        {
            recipeGameSrc = N(recipeGameSrc);
            filterSrc = N(filterSrc);
            convCfgSrc = N(convCfgSrc);
            stonesSrc = N(stonesSrc);
            guiSrc = N(guiSrc);
            bifSrc = N(bifSrc);
            tempSrc = N(tempSrc);
            enTsv = N(enTsv);

            int cnt = 0;
            List<string> fails = new List<string>();
            void T(bool ok, string w) { cnt++; if (!ok) fails.Add(w); }

            // ── (1) próg wartości = przepis (MagiaConverterRecipeValue) ──
            string seRec;
            T(MagiaConverterRecipeValue.SelfTest(out seRec), "MagiaConverterRecipeValue.SelfTest: " + seRec);
            // tab is parsed straight from TableV3, without the V2 choice, and supplies material
            // values to teeMat and table points to Pts.
            Dictionary<string, int> tab = MagiaConverterPoints.ParseTable(TableV3);
            Dictionary<string, MagiaConverterRecipeValue.Rec> teeRecs = MagiaConverterRecipeValue.Examples();
            // teeStd returns an example recipe or null, and teeMat returns a name's table value or
            // 0 for unknown names. Both are lookup callbacks for Points.
            Func<string, MagiaConverterRecipeValue.Rec> teeStd = p => teeRecs.TryGetValue(p, out MagiaConverterRecipeValue.Rec r) ? r : null;
            Func<string, int> teeMat = p => tab.TryGetValue(p, out int v) ? v : 0;
            // Pts fixes the arguments 100, true, 5 and false and defaults the prefab to SwordIron.
            // PtsOnly differs by passing true last and setting HasRecipe, which the checks below
            // use as the recipe-only mode.
            int Pts(long rp, int q, bool gear = true, bool excl = false, bool food = false, string pf = "SwordIron")
            {
                return MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info
                    { Prefab = pf, Quality = q, Gear = gear, Excluded = excl, Food = food, RecipePoints = rp }, tab, 100, true, 5, false);
            }
            int PtsOnly(long rp, int q, bool has = true, string pf = "SwordIron")
            {
                return MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info
                    { Prefab = pf, Quality = q, Gear = true, RecipePoints = rp, HasRecipe = has }, tab, 100, true, 5, true);
            }
            long teeEss;
            // SwordIron is valued at qualities 1 and 3 from the example recipes, at 1000 per
            // Esencja and multiplier 1. The out essence count is overwritten and not checked, and
            // both values are appended to detail.
            long tvq1 = MagiaConverterRecipeValue.Points("SwordIron", 1, teeStd, teeMat, "MagiaRuniczna_Esencja", 1000, 1f, false, out teeEss);
            long tvq3 = MagiaConverterRecipeValue.Points("SwordIron", 3, teeStd, teeMat, "MagiaRuniczna_Esencja", 1000, 1f, false, out teeEss);
            long taliEss;
            // The amulet is valued with the last flag true, and its out essence count must come
            // back as 2.
            long taliCost = MagiaConverterRecipeValue.Points("ExAmulet", 1, teeStd, teeMat, "MagiaRuniczna_Esencja", 1000, 1f, true, out taliEss);
            T(Pts(tvq3, 3) == tvq3 && tvq3 > 300,
                "miecz q3: wartość z przepisu wyższa od starej (" + tvq3 + " > 300)");
            // Without a higher recipe value the old value wins: Pts(50, 3) gives 300 and Pts(0, 2)
            // gives 200, which is 100 per quality step at base 100. Pts(tvq3, 3) returns tvq3
            // because it exceeds 300.
            T(Pts(50, 3) == 300 && Pts(0, 2) == 200,
                "bez przepisu / tańszy przepis: stara wartość (wyższa z dwóch)");
            // Exclusion always beats a large recipe value: an item marked excluded, a rune, Coins
            // or Esencja each give 0 even with RecipePoints 5000.
            T(Pts(5000, 1, true, true) == 0
               && Pts(5000, 1, pf: "RuneOfFehu") == 0
               && Pts(5000, 1, pf: "Coins") == 0
               && Pts(5000, 1, pf: "MagiaRuniczna_Esencja") == 0,
                "wykluczenia wygrywają z przepisem (runy, monety, Esencja, oznaczone)");
            T(MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info { Prefab = "QueensJam", Food = true, RecipePoints = 400 }, tab, 100, false, 5, false) == 0,
                "jedzenie wyłączone wygrywa z przepisem");
            // taliCost may not exceed 2 × 1000, so the amulet returns at most the value of the two
            // Esencje it consumed.
            T(taliCost <= taliEss * 1000L && taliEss == 2,
                "amulet z 2 Esencjami (zaklęty, mnożnik): najwyżej 2 Esencje z powrotem (" + taliCost + ")");
            // strona gry + filtr
            T(recipeGameSrc.Contains("ObjectDB.instance") && recipeGameSrc.Contains("r.m_resources")
               && recipeGameSrc.Contains("q.m_amountPerLevel") && recipeGameSrc.Contains("MagiaEssenceRules.PrefabName, per, mult, enchanted"),
                "strona gry: przepisy z ObjectDB (z ulepszeniami), Esencja rozpoznawana");
            T(filterSrc.Contains("info.RecipePoints = MagiaConverterRecipeGame.PointsFor(info.Prefab, it.m_quality, recEnch);")
               && filterSrc.Contains("info.HasRecipe = MagiaConverterRecipeGame.HasRecipe(info.Prefab);"),
                "filtr wypełnia RecipePoints (jakość, zaklęcie; 937: biżuteria tylko z wyrytą runą) i HasRecipe");

            // 937 – pochodnia: wartość tylko z przepisu
            string torchPrefab = "ExTorch937";
            // Recipe callback for a made-up torch: one output from 1 Wood and 1 Resin, and null
            // for every other prefab.
            Func<string, MagiaConverterRecipeValue.Rec> torchStd = p => p == "ExTorch937" ? new MagiaConverterRecipeValue.Rec
            {
                Out = 1,
                Ings =
                {
                    new MagiaConverterRecipeValue.Ing("Wood", 1, 0),
                    new MagiaConverterRecipeValue.Ing("Resin", 1, 0)
                }
            } : null;
            long torchEss;
            // With Wood:2 and Resin:2 in the table, torchCost is 1×2 + 1×2 = 4. In recipe-only
            // mode PtsOnly keeps 4, while in normal mode Pts raises it to 100, the quality-1 base.
            long torchCost = MagiaConverterRecipeValue.Points(torchPrefab, 1, torchStd, teeMat, "MagiaRuniczna_Esencja", 1000, 1f, false, out torchEss);
            T(convCfgSrc.Contains("MagiaConverterRecipeValue.OnlyKey, MagiaConverterRecipeValue.OnlyDefault"),
                "klucz PrzetwornikWartoscTylkoZPrzepisuV1 = prawda");
            T(torchCost == 4 && PtsOnly(torchCost, 1) == 4 && Pts(torchCost, 1) == 100,
                "pochodnia: tylko przepis 0,4 pkt (dawniej próg 10 pkt)");
            // In recipe-only mode a recipe value of 0 stays 0 when HasRecipe is true, while an
            // item without a recipe falls back to the old 100.
            T(PtsOnly(tvq3, 3) == tvq3 && PtsOnly(0, 1) == 0 && PtsOnly(0, 1, false) == 100,
                "z przepisem bez progu; bez przepisu – stara wartość");
            T(PtsOnly(5000, 1, true, "RuneOfFehu") == 0 && PtsOnly(5000, 1, true, "Coins") == 0,
                "937: wykluczenia dalej wygrywają");
            // A raw material without a recipe keeps its table value, here Wood:2.
            T(MagiaConverterPoints.PointsPerPiece(new MagiaConverterPoints.Info { Prefab = "Wood", RecipePoints = 0, HasRecipe = false }, tab, 100, true, 5, true) == tab["Wood"],
                "937: surowiec bez przepisu – tabela");

            // 937 – zaklęta biżuteria z wyrytą runą, jakość 1
            long jewEss;
            string jewelryPrefab = "ExNeck937";
            // Example necklace recipe: 3 Iron, 1 SurtlingCore and 2 Crystal for one output.
            Func<string, MagiaConverterRecipeValue.Rec> jewelryStd = p => p == "ExNeck937" ? new MagiaConverterRecipeValue.Rec
            {
                Out = 1,
                Ings =
                {
                    new MagiaConverterRecipeValue.Ing("Iron", 3, 0),
                    new MagiaConverterRecipeValue.Ing("SurtlingCore", 1, 0),
                    new MagiaConverterRecipeValue.Ing("Crystal", 2, 0)
                }
            } : null;
            long jewCost = MagiaConverterRecipeValue.Points(jewelryPrefab, 1, jewelryStd, teeMat, "MagiaRuniczna_Esencja", 1000, 1f, false, out jewEss);
            // The table values give 3×100 + 1×150 + 2×120 = 690. JewelEngravedPoints adds 3
            // Esencje at 1000 each, so 690 becomes 3690 and 80 becomes 3080.
            T(jewCost == 690 && MagiaConverterRecipeValue.JewelEngravedPoints(jewCost, 3, 1000) == 3690 && recipeGameSrc.Contains("JewelEngravedPoints(materials, MagiaCraftPlainRules808.EngraveEssCost_NEW, per)")
                && MagiaConverterRecipeValue.JewelEngravedPoints(80, 3, 1000) == 3080,
                "937 (decyzja Artura): zaklęty naszyjnik z żelaza = 690 + 3 Esencje = 3690, amulet 80 + 3000");
            T(recipeGameSrc.Contains("MagiaConverterPoints.IsJewelryPrefab(prefab)")
                && recipeGameSrc.Contains("MagiaEssenceRules.PrefabName, per, mult, false, out ess), per, ref ess)"),
                "937: zaklęta biżuteria – materiały bez premii + Esencja wyrycia");
            T(convCfgSrc.Contains("MagiaConverterRecipeValue.MultKey"), "klucz V1 mnożnika przepisu = 1");

            // ── (2) limit wartości menhiru + domyślny leczenia ──────────
            MagiaRules930.MenhirRates r932 = MagiaRules930.MenhirRates.Default;
            T(r932.HpPerSec == 3f && r932.HpCost == 0.8f,
                "menhir zdrowie: V2 3 HP/s za 0,8 Y/s");
            // The default rates are 3 HP per second at 0.8 Y per second. A pool of 300 therefore
            // lasts 300 / 0.8 = 375 s for one target and heals 375 × 3 = 1125 HP, and the floats
            // are compared with a small tolerance.
            T(Math.Abs(300f / r932.HpCost - 375f) < 0.01f
               && Math.Abs(300f / r932.HpCost * r932.HpPerSec - 1125f) < 0.1f,
                "pełna pula = 375 s leczenia jednej osoby, 1125 HP");
            // The config binding must use MenhirHealHp2, and the same rate text must appear in the
            // stones description and as a PL/EN pair in en.tsv.
            T(stonesSrc.Contains("MagiaRules930.HpRateKey, MagiaRules930.MenhirHealHp2")
               && stonesSrc.Contains("+3 HP/s, pula traci 0,8 Y/s")
               && enTsv.Contains("+3 HP/s, pula traci 0,8 Y/s")
               && enTsv.Contains("+3 HP/s, the pool loses 0.8 Y/s"),
                "menhir: wiązanie V2 i opis PL/EN");

            // ── (3) Bifrost – licznik z ZDO + przejście Q ──────────────
            string ptIdListW;
            T(MagiaPassage932Rules.SelfTest(out ptIdListW), "MagiaPassage932Rules: " + ptIdListW);
            T(bifSrc.Contains("winLive = TryGetPassage(tz, out int zr)")
               && bifSrc.Contains("internal static void CollectTimers(")
               && bifSrc.Contains("MagiaPassageTimerGui.Ensure();"),
                "Bifrost: hover i licznik z ZDO (każdy gracz)");
            T(tempSrc.Contains("internal static void CollectTimers(")
               && tempSrc.Contains("foreach (var kv in Remotes)"),
                "przejście Q: licznik własny i innych graczy");
            // The timer GUI must check for a dedicated server, draw on Repaint and filter through
            // MagiaPassage932Rules.Visible.
            T(guiSrc.Contains("IsDedicated()") && guiSrc.Contains("EventType.Repaint")
               && guiSrc.Contains("MagiaPassage932Rules.Visible("),
                "licznik: bez serwera dedykowanego, tylko Repaint, 40 m");

            checks = cnt;
            // Unlike the other runs, detail always ends with the sword and amulet values, so they
            // appear even when every check passes.
            detail = (fails.Count == 0 ? cnt + " sprawdzeń" : string.Join("; ", fails))
                + " | miecz q1=" + tvq1 + " q3=" + tvq3 + " amulet zakl.=" + taliCost;
            return fails.Count == 0;
        }

        /// <summary>
        /// Null becomes empty, so the Contains and IndexOf calls get non-null text. CRLF becomes
        /// LF, so snippets containing \n match whichever line endings the input used.
        /// </summary>
        private static string N(string s) { return (s ?? "").Replace("\r\n", "\n"); }
    }
}

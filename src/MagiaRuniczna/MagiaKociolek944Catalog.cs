/*
 * Builds the fixed cauldron recipe tables as static arrays and offers lookup over them. Three
 * factory helpers fill recipe fields per kind: R for runic potions with their own brew time,
 * effect duration, essence cost and ingredients; M for meads, which turn one base prefab into the
 * finished one; E for essence and extra recipes, which add an output count, a minimum level and
 * descriptions. All joins the four tables in a new list, and TryGet searches them by id. Each
 * table keeps to its own id range (1–9, 10–30, 100–102, 200), and MagiaKociolek944Rules uses those
 * ranges to classify a recipe.
 */
using System.Collections.Generic;

namespace MagiaRuniczna
{
    internal static class MagiaKociolek944Catalog
    {
        /// <summary>
        /// Runic recipes have no base prefab and set Runic to true. The ing and n arrays are
        /// parallel, so n[i] is the count of ing[i]; for example, Berkano needs 2 Honey, 4
        /// Dandelion and 2 Resin.
        /// </summary>
        static MagiaKociolek944Recipe R(int id, string prefab, string pl, string en,
            float brew, float effect, int ess, string[] ing, int[] n)
        {
            return new MagiaKociolek944Recipe
            {
                Id = id, Prefab = prefab, BasePrefab = null, NamePl = pl, NameEn = en,
                Runic = true, BrewSec = brew, EffectSec = effect, Essence = ess,
                IngPrefabs = ing, IngCounts = n
            };
        }

        /// <summary>
        /// A mead is a one-to-one conversion. Its single ingredient is the base prefab itself with
        /// count 1, brew time is fixed at 180 s, and both EffectSec and Essence are zero.
        /// </summary>
        static MagiaKociolek944Recipe M(int id, string prefab, string bas, string pl, string en)
        {
            return new MagiaKociolek944Recipe
            {
                Id = id, Prefab = prefab, BasePrefab = bas, NamePl = pl, NameEn = en,
                Runic = false, BrewSec = 180f, EffectSec = 0f, Essence = 0,
                IngPrefabs = new[] { bas }, IngCounts = new[] { 1 }
            };
        }
        /// <summary>
        /// Only this factory sets descriptions, OutCount and MinLevel. BasePrefab and EffectSec
        /// keep their defaults. outN may exceed one: recipes 101 and 102 yield two items per brew.
        /// </summary>
        static MagiaKociolek944Recipe E(int id, string prefab, int outN, float brew, int lvl,
            string pl, string en, string dpl, string den, string[] ing, int[] n)
        {
            return new MagiaKociolek944Recipe
            {
                Id = id, Prefab = prefab, NamePl = pl, NameEn = en, DescPl = dpl, DescEn = den,
                Runic = false, BrewSec = brew, Essence = 0,
                IngPrefabs = ing, IngCounts = n, OutCount = outN, MinLevel = lvl
            };
        }

        /// <summary>
        /// Ids here must stay within 1..9 because IsRunic tests that range directly. The brew times
        /// and essence costs match BaseBrewSeconds and EssenceOf, which repeat them per id, so a
        /// change here needs the same change there.
        /// </summary>
        internal static readonly MagiaKociolek944Recipe[] Runic = new[]
        {
            R(1, "MagiaRuniczna_MiksturaBerkano", "Wywar Berkano", "Berkano Brew", 180f, 480f, 1,
                new[] { "Honey", "Dandelion", "Resin" }, new[] { 2, 4, 2 }),
            R(2, "MagiaRuniczna_MiksturaAlgiz", "Tarcza Algiz", "Algiz Ward", 300f, 180f, 2,
                new[] { "Stone", "GreydwarfEye", "BoneFragments" }, new[] { 4, 2, 4 }),
            R(3, "MagiaRuniczna_MiksturaRaidho", "Krok Raidho", "Raidho Step", 240f, 300f, 1,
                new[] { "Feathers", "Thistle" }, new[] { 6, 2 }),
            R(4, "MagiaRuniczna_MiksturaMannaz", "Wzrok Mannaza", "Mannaz Sight", 360f, 300f, 2,
                new[] { "GreydwarfEye", "FreezeGland", "MagiaRuniczna_PaprocJotuna" }, new[] { 4, 1, 1 }),
            R(5, "MagiaRuniczna_MiksturaSowilo", "Blask Sowilo", "Sowilo Glow", 180f, 480f, 1,
                new[] { "Resin", "SurtlingCore", "MagiaRuniczna_LsniacyKwiat" }, new[] { 4, 1, 1 }),
            R(6, "MagiaRuniczna_MiksturaWunjo", "Spokój Wunjo", "Wunjo Calm", 240f, 240f, 1,
                new[] { "Honey", "MagiaRuniczna_LsniacyKwiat", "Raspberry" }, new[] { 2, 2, 4 }),
            R(7, "MagiaRuniczna_MiksturaLaguz", "Oddech Laguz", "Laguz Breath", 240f, 180f, 1,
                new[] { "Guck", "Thistle" }, new[] { 2, 2 }),
            R(8, "MagiaRuniczna_MiksturaKenaz", "Żar Kenaz", "Kenaz Embers", 300f, 480f, 1,
                new[] { "Resin", "Coal", "SurtlingCore" }, new[] { 2, 4, 1 }),
            R(9, "MagiaRuniczna_MiksturaPrzeplywu", "Wywar Przepływu", "Flow Brew", 300f, 300f, 2,
                new[] { "Honey", "Crystal", "MagiaRuniczna_PaprocJotuna" }, new[] { 2, 1, 2 })
        };

        /// <summary>
        /// Mead ids 10–30 lie inside IsMead's range of 10 up to 99. Any id in that range is treated
        /// as a mead, is accepted by Known and gets MeadVanilla from EffectOf.
        /// </summary>
        internal static readonly MagiaKociolek944Recipe[] Meads = new[]
        {
            M(10, "MeadTasty", "MeadBaseTasty", "Pyszny miód", "Tasty Mead"),
            M(11, "MeadHealthMinor", "MeadBaseHealthMinor", "Słaby miód leczenia", "Minor Healing Mead"),
            M(12, "MeadHealthMedium", "MeadBaseHealthMedium", "Średni miód leczenia", "Medium Healing Mead"),
            M(13, "MeadHealthMajor", "MeadBaseHealthMajor", "Duży miód leczenia", "Major Healing Mead"),
            M(14, "MeadHealthLingering", "MeadBaseHealthLingering", "Miód leczenia (przedł.)", "Lingering Healing Mead"),
            M(15, "MeadStaminaMinor", "MeadBaseStaminaMinor", "Słaby miód staminy", "Minor Stamina Mead"),
            M(16, "MeadStaminaMedium", "MeadBaseStaminaMedium", "Średni miód staminy", "Medium Stamina Mead"),
            M(17, "MeadStaminaLingering", "MeadBaseStaminaLingering", "Miód staminy (przedł.)", "Lingering Stamina Mead"),
            M(18, "MeadEitrMinor", "MeadBaseEitrMinor", "Słaby miód eitru", "Minor Eitr Mead"),
            M(19, "MeadEitrLingering", "MeadBaseEitrLingering", "Miód eitru (przedł.)", "Lingering Eitr Mead"),
            M(20, "MeadPoisonResist", "MeadBasePoisonResist", "Miód na truciznę", "Poison Resistance Mead"),
            M(21, "MeadFrostResist", "MeadBaseFrostResist", "Miód na mróz", "Frost Resistance Mead"),
            M(22, "BarleyWine", "BarleyWineBase", "Jęczmienne wino", "Fire Resistance Barley Wine"),
            M(23, "MeadBzerker", "MeadBaseBzerker", "Miód berserka", "Berserkir Mead"),
            M(24, "MeadHasty", "MeadBaseHasty", "Tonik Ratatoska", "Tonic of Ratatosk"),
            M(25, "MeadSwimmer", "MeadBaseSwimmer", "Napar Vananidir", "Draught of Vananidir"),
            M(26, "MeadLightfoot", "MeadBaseLightFoot", "Miód lekkiego kroku", "Lightfoot Mead"),
            M(27, "MeadStrength", "MeadBaseStrength", "Miód trollowej wytrzymałości", "Mead of Troll Endurance"),
            M(28, "MeadTamer", "MeadBaseTamer", "Napar szeptu zwierząt", "Brew of Animal Whispers"),
            M(29, "MeadBugRepellent", "MeadBaseBugRepellent", "Mikstura na ukąszenia", "Anti-Sting Concoction"),
            M(30, "MeadTrollPheromones", "MeadBaseTrollPheromones", "Eliksir miłości", "Love Potion")
        };

        /// <summary>
        /// Three entries produce the same prefab from different inputs, so only the id tells them
        /// apart. Ids must stay within 100–199 for IsEssenceRecipe, and BrewSeconds reads BrewSec
        /// from these entries. Entry 102 takes its ingredient arrays from MagiaPaproc974Rules, so
        /// its inputs are set there.
        /// </summary>
        internal static readonly MagiaKociolek944Recipe[] Essences = new[]
        {
            E(100, "MagiaRuniczna_Esencja", 1, 60f, 1, "Esencja z ziół", "Herbal Essence",
                "Oset, moroszka i jęczmień wywarzone przy ogniu dają jedną Esencję.",
                "Thistle, cloudberry and barley brewed over a fire yield one Essence.",
                new[] { "Thistle", "Cloudberry", "Barley" }, new[] { 1, 1, 1 }),
            E(101, "MagiaRuniczna_Esencja", 2, 120f, 2, "Wywar z odłamków", "Shard Brew",
                "Trzydzieści Odłamków Esencji i zioła dają dwie Esencje. Wymaga regału alchemika przy kociołku. Przetwornik bez zmian: 100 odłamków = 1 Esencja.",
                "Thirty Essence Shards and herbs yield two Essences. Needs an alchemist shelf near the cauldron. The Converter is unchanged: 100 shards = 1 Essence.",
                new[] { "Thistle", "Cloudberry", "Barley", "MagiaRuniczna_OdlamekEsencji" }, new[] { 1, 1, 1, 30 }),
            E(102, "MagiaRuniczna_Esencja", 2, 90f, 1, "Esencja z Paproci Jotuna", "Jotun Fern Essence",
                "Paproć Jotuna i miód wywarzone przy ogniu dają dwie Esencje.",
                "A Jotun Fern and honey brewed over a fire yield two Essences.",
                MagiaPaproc974Rules.RecipeIng, MagiaPaproc974Rules.RecipeN)
        };

        /// <summary>
        /// Known accepts id 200 by exact match and no other id outside the runic, mead and essence
        /// ranges. A further entry here with another id would not pass Known. This entry's
        /// ingredients come from MagiaTeczowe960Rules.
        /// </summary>
        internal static readonly MagiaKociolek944Recipe[] Extra = new[]
        {
            E(200, "MagiaRuniczna_SadzonkaTeczowa", 1, 180f, 1, "Sadzonka Jotunowego Drzewa",
                "Jotun Tree Sapling",
                "Czarny metal, szlachetne drewno, jęczmień i moroszka wywarzone w kociołku dają sadzonkę Jotunowego Drzewa.",
                "Black metal, fine wood, barley and cloudberries brewed in the cauldron yield a Jotun Tree sapling.",
                MagiaTeczowe960Rules.BrewIng, MagiaTeczowe960Rules.BrewN)
        };

        /// <summary>
        /// Each call builds a fresh list in runic, mead, essence, extra order. Adding to or
        /// removing from it leaves the static arrays unchanged.
        /// </summary>
        internal static IList<MagiaKociolek944Recipe> All()
        {
            var l = new List<MagiaKociolek944Recipe>(Runic);
            l.AddRange(Meads);
            l.AddRange(Essences);
            l.AddRange(Extra);
            return l;
        }

        /// <summary>
        /// This is a linear search across the tables in essence, runic, mead, extra order. The
        /// first match wins, so a duplicated id resolves to whichever table is searched first. On a
        /// miss, rec is the default value and the method returns false.
        /// </summary>
        internal static bool TryGet(int id, out MagiaKociolek944Recipe rec)
        {
            for (int i = 0; i < Essences.Length; i++) if (Essences[i].Id == id) { rec = Essences[i]; return true; }
            for (int i = 0; i < Runic.Length; i++) if (Runic[i].Id == id) { rec = Runic[i]; return true; }
            for (int i = 0; i < Meads.Length; i++) if (Meads[i].Id == id) { rec = Meads[i]; return true; }
            for (int i = 0; i < Extra.Length; i++) if (Extra[i].Id == id) { rec = Extra[i]; return true; }
            rec = default(MagiaKociolek944Recipe);
            return false;
        }

        /// <summary>
        /// These counts cover only the runic and mead tables; essence and extra recipes are not
        /// included.
        /// </summary>
        internal static int CountRunic { get { return Runic.Length; } }
        internal static int CountMeads { get { return Meads.Length; } }
    }
}

/*
 * Holds the fixed catalog and bilingual text for a summoning well: building constants, a table of
 * seventeen events, a list of creature summons, and label helpers. Every catalog entry is an
 * EventSpec. Events are addressed by their index in Events, and summons by SummonBase plus their
 * index in Summons; ValidCode, Entry and CdKey all decode that same numbering. The summon list
 * holds 24 fixed entries, and five elemental entries are appended when
 * MagiaZywiolaki970Rules.InWell is set. The label helpers pick Polish or English text through an
 * en flag, and CatalogOk968 and TokenKeysUnique check the tables against their rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace MagiaRuniczna
{
	/// <summary>
	/// All members are static data or pure lookups. Static fields initialize in textual order, so
	/// Events is built before Summons, and both builders rely only on constants and the private
	/// factory methods.
	/// </summary>
	internal static class MagiaStudnia963Rules
	{
		internal const string LogPrefix = "Studnia 963: ";

		/// <summary>
		/// Also enters the uniqueness check in TokenKeysUnique, together with the two token keys
		/// and every entry Id.
		/// </summary>
		internal const string Prefab = "MagiaRuniczna_StudniaOdyna";

		internal const string AssetDir = "assets/studnia963";

		internal const string GlbName = "StudniaOdyna.glb";

		internal const bool InHammer = true;

		internal const float GrassClearRadius = 2f;

		internal const string IconName = "icon.png";

		internal const string LoopWav = "studnia_odyna_tone.wav";

		internal const string LoopOgg = "studnia_odyna_tone.ogg";

		internal const string TokenKey = "piece_mr963_studnia_odyna";

		/// <summary>
		/// Equals TokenKey with a leading "$", so the two must be changed together.
		/// </summary>
		internal const string Token = "$piece_mr963_studnia_odyna";

		internal const string DescKey = "piece_mr963_studnia_odyna_desc";

		internal const string NamePl = "Studnia Odyna";

		internal const string NameEn = "Odin's Well";

		internal const string DescPl = "Studnia ofiar. Użyj (E), by wybrać wydarzenie albo przywołać stwora – na lądzie pojawią się do 180 m od studni. Po przywołaniu studnia wybija słup energii w niebo. Koszt ofiary, odnowienie i blokada za bossa są widoczne od razu.";

		internal const string DescEn = "A well of offerings. Use (E) to choose an event or summon a creature – on land they appear within 180 m of the well. On a summon the well shoots a beam of energy into the sky. The offering cost, cooldown and boss lock are shown at once.";

		/// <summary>
		/// Comma-separated Item:amount pairs, here four materials.
		/// </summary>
		internal const string BuildRecipe = "Stone:20,FineWood:12,Flint:8,GreydwarfEye:6";

		internal const string BuildStation = "piece_workbench";

		internal const string ResPrefix = "MagiaRuniczna.Studnia963.";

		internal const float Height = 3.84f;

		internal const float RingRadius = 1.25f;

		internal static readonly Vector3 LightAnchor = new Vector3(0f, -0.12f, 0f);

		internal static readonly Vector3 LightRise = new Vector3(0f, 0.32f, 0f);

		internal static readonly Vector3 LightDeep = new Vector3(0f, -0.7f, 0f);

		internal static readonly Vector3 AudioAnchor = new Vector3(0f, 0.55f, 0f);

		internal static readonly Color LightAnchorColor = new Color(0.92f, 0.68f, 0.36f);

		internal static readonly Color LightRiseColor = new Color(0.86f, 0.64f, 0.36f);

		internal static readonly Color LightDeepColor = new Color(0.7f, 0.55f, 0.32f);

		internal const float UseRange = 4f;

		internal const float PanelMaxDist = 5.5f;

		internal const float LightAnchorRange = 3.6f;

		internal const float LightRiseRange = 3.4f;

		internal const float LightDeepRange = 2.8f;

		internal const float LightNightMul = 6f;

		internal const float LightDayIntensity = 0.55f;

		internal const float LoopSeconds = 60f;

		internal const float AudioFullTo = 2f;

		internal const float AudioSilentAt = 7f;

		internal const float Lod0Until = 28f;

		internal const float Lod1Until = 55f;

		/// <summary>
		/// Key names for per-well stored values. ZCd is only a prefix: CdKey appends the event
		/// Kind's integer value to it.
		/// </summary>
		internal const string ZCd = "mr963_cd";

		internal const string ZActive = "mr963_ev";

		internal const string ZUntil = "mr963_until";

		internal const string ZFlare = "mr963_flare";

		internal const string ZTrophy = "mr963_trophy";

		internal const string Rpc = "MR_Studnia963_Przywolaj";

		internal static string ConfirmPl = "Przywołaj";

		internal static string ConfirmEn = "Summon";

		internal static string ClosePl = "Zamknij";

		internal static string CloseEn = "Close";

		internal static string SubPl = "Wybierz wydarzenie albo stwora. Stwory na lądzie pojawiają się do 180 m od studni – kierunek i odległość zobaczysz po przywołaniu.";

		internal static string SubEn = "Choose an event or a creature. Land creatures appear within 180 m of the well – you will see the direction and distance after the summon.";

		internal static string CostHeadPl = "Koszt ofiary";

		internal static string CostHeadEn = "Offering cost";

		internal static string CdHeadPl = "Czas odnowienia";

		internal static string CdHeadEn = "Cooldown";

		internal static string NeedHeadPl = "Wymaganie";

		internal static string NeedHeadEn = "Requirement";

		internal static string FootPl = "Zablokowane wydarzenie odsłania się po pokonaniu odpowiedniego bossa.";

		internal static string FootEn = "A locked event is revealed after the required boss is defeated.";

		internal static string HoverUsePl = "Użyj";

		internal static string HoverUseEn = "Use";

		/// <summary>
		/// An entry's position in this array is its event code. CatalogOk968 requires exactly
		/// EventCount entries, Fate at index 0 with weight 0, unique Ids and Kinds, cooldowns of
		/// 2–5 days, at least one cost, all four texts, and a positive weight for every non-Fate
		/// entry. A null BossKey means the event is open from the start. The three entries written
		/// out in full set their boss names directly instead of going through BossNames.
		/// </summary>
		internal static readonly EventSpec[] Events = new EventSpec[17]
		{
			E(Kind.Fate, "fate", "Rzut Losu", "Cast of Fate", "Odyn losuje jedno z odblokowanych wydarzeń. Rodzaj trofeum lekko ciągnie los (wilk, wąż, kość…). Zawsze coś się dzieje.", "Odin rolls one of the unlocked events. The kind of trophy nudges fate a little (wolf, serpent, bone…). Something always happens.", 2, null, Place.Fate, 0, false, AnyTrophyCost()),
			E(Kind.Raid, "raid", "Zastęp Trofeum", "The Trophy Host", "Najazd do 180 m od studni. Skład wrogów zależy od wrzuconego trofeum.", "A raid within 180 m of the well. The attackers depend on the trophy offered.", 2, null, Place.Land, 10, false, AnyTrophyCost()),
			E(Kind.Eikthyr, "eikthyr", "Róg Eikthyra", "Eikthyr's Horn", "Stado dzików i szyj – zgiełk wczesnej łąki.", "A herd of boars and necks – the clamour of the early meadows.", 2, "defeated_eikthyr", Place.Land, 10, false, Or("TrophyBoar", 1, "TrophyNeck", 1)),
			E(Kind.Forest, "forest", "Las w Ruchu", "The Forest Marches", "Szarobrzesi, brutal i szamani – las sam przychodzi.", "Greydwarfs, a brute and shamans – the forest comes on its own.", 3, "defeated_gdking", Place.Land, 9, false, C("TrophyGreydwarf", 1), C("AncientSeed", 3)),
			E(Kind.Tremor, "tremor", "Drżenie Jörda", "Jörd's Tremor", "Dwa trolle; ziemia drży, gdy wychodzą.", "Two trolls; the ground shakes as they arrive.", 4, "defeated_gdking", Place.Land, 6, false, C("TrophyFrostTroll", 1)),
			E(Kind.Wolf, "wolf", "Dzieci Fenrira", "Fenrir's Brood", "Fenringi wychodzą nocą.", "Fenrings come out at night.", 3, "defeated_gdking", Place.Land, 6, true, C("TrophyWolf", 1), C("WolfFang", 5)),
			new EventSpec
			{
				Kind = Kind.Bear, Id = "bear", Pl = "Niedźwiedź Ludożerca", En = "The Man-eater Bear",
				DescPl = "Zdarzenie Rune World: krwistoczerwony niedźwiedź (×4 zdrowia, mocniejsze ciosy) poluje na tego, kto złożył ofiarę. Dobre łupy.",
				DescEn = "A Rune World event: a blood-red bear (×4 health, harder blows) hunts whoever made the offering. Good loot.",
				CooldownDays = 4, BossKey = "defeated_gdking", BossPl = "Starec", BossEn = "The Elder",
				NightOnly = false, Costs = new[] { C("RawMeat", 10), C("Honey", 5) }, Place = Place.Land, Weight = 5, RuneWorld = true
			},
			E(Kind.Bones, "bones", "Pochód Kości", "March of Bones", "Draugry, elita i szkielety – orszak umarłych.", "Draugr, an elite and skeletons – a procession of the dead.", 3, "defeated_bonemass", Place.Land, 7, false, Or("WitheredBone", 5, "TrophyDraugr", 1)),
			E(Kind.Niflhel, "niflhel", "Odór Niflhelu", "Stench of Niflhel", "Bloby i oozy – fetor z moczaru.", "Blobs and oozers – the reek of the swamp.", 3, "defeated_bonemass", Place.Land, 7, false, Or("Ooze", 8, "TrophyBlob", 1)),
			E(Kind.Gon, "gon", "Upiorny Gon", "Ghostly Hunt", "Najcięższe wydarzenie Rune World: Upiorny Gon nadciąga nocą od morza ku brzegowi.", "The heaviest Rune World event: the Ghostly Hunt rolls from the sea toward the shore at night.", 5, "defeated_bonemass", Place.Water, 2, true, C("WitheredBone", 3), C("Wisp", 1)),
			new EventSpec
			{
				Kind = Kind.Giant, Id = "giant", Pl = "Olbrzym na morzu", En = "Storm Giant",
				DescPl = "Zjawisko Rune World: ogromny olbrzym brodzi przez burzę 200–240 m od ciebie, na głębokiej wodzie. Nie atakuje.",
				DescEn = "A Rune World apparition: a huge giant wades through a storm 200–240 m from you, on deep water. It does not attack.",
				CooldownDays = 4, BossKey = "defeated_bonemass", BossPl = "Kościany Masyw", BossEn = "Bonemass",
				NightOnly = false, Costs = new[] { C("TrophyFrostTroll", 1), C("WitheredBone", 3) }, Place = Place.Water, Weight = 3, RuneWorld = true
			},
			E(Kind.Sea, "sea", "Zew Jörmungandra", "Call of Jörmungandr", "Wąż morski w wodzie do 250 m od studni (gdy jej brak – najbliższa woda do 600 m).", "A sea serpent in water within 250 m of the well (if there is none – the nearest water up to 600 m).", 4, "defeated_dragon", Place.Water, 3, false, C("TrophySerpent", 1)),
			E(Kind.Drakes, "drakes", "Skrzydła Moder", "Moder's Wings", "Pisklęta smoka krążą na niebie.", "Drake hatchlings circle in the sky.", 4, "defeated_dragon", Place.Sky, 6, false, C("TrophyHatchling", 1), C("FreezeGland", 3)),
			new EventSpec
			{
				Kind = Kind.Ulv, Id = "ulv", Pl = "Ulv na grani", En = "Ulv on the Ridge",
				DescPl = "Zjawisko Rune World: Ulv staje 80–150 m od ciebie i patrzy; podejdź – ucieknie ku szczytowi. Nie atakuje.",
				DescEn = "A Rune World apparition: Ulv stands 80–150 m from you and watches; come close and it flees toward the peak. It does not attack.",
				CooldownDays = 4, BossKey = "defeated_dragon", BossPl = "Moder", BossEn = "Moder",
				NightOnly = false, Costs = new[] { C("TrophyFenring", 1) }, Place = Place.Land, Weight = 3, RuneWorld = true
			},
			E(Kind.Yagluth, "yagluth", "Zastęp Yagluth", "Yagluth's Host", "Fulingowie, szaman i osiłek.", "Fulings, a shaman and a brute.", 4, "defeated_goblinking", Place.Land, 5, false, C("TrophyGoblin", 1)),
			E(Kind.Seekers, "seekers", "Poszukiwacze Królowej", "The Queen's Seekers", "Poszukiwacze, żołnierz i kleszcze.", "Seekers, a soldier and ticks.", 5, "defeated_queen", Place.Land, 4, false, C("TrophySeeker", 1)),
			E(Kind.Ashen, "ashen", "Żar Popiołów", "Ashen Embers", "Opaleni wojownicy i łucznicy z Popielisk.", "Charred warriors and archers from the Ashlands.", 5, "defeated_fader", Place.Land, 3, false, C("TrophyCharredMelee", 1))
		};

		/// <summary>
		/// Matches the number of fixed S entries below, counted before the optional elemental
		/// entries are appended.
		/// </summary>
		internal const int VanillaSummonCount = 24;

		internal const int EventCount = 17;

		/// <summary>
		/// Entry i gets code SummonBase + i and cooldown key ZSummonCd + i. Inserting an entry in
		/// the middle would shift the codes and stored keys of every later summon, which is why the
		/// optional entries are concatenated at the end.
		/// </summary>
		internal static readonly EventSpec[] Summons = new[]
		{
			S("boar", "Dzik", "Boar", "Boar", 3, Place.Land, null, 1, "TrophyBoar"),
			S("neck", "Szyja", "Neck", "Neck", 3, Place.Land, null, 1, "TrophyNeck"),
			S("greydwarf", "Szarobrzes", "Greydwarf", "Greydwarf", 3, Place.Land, "defeated_eikthyr", 1, "TrophyGreydwarf"),
			S("brute", "Szarobrzes brutal", "Greydwarf brute", "Greydwarf_Elite", 1, Place.Land, "defeated_eikthyr", 2, "TrophyGreydwarfBrute"),
			S("shaman", "Szaman szarobrzesów", "Greydwarf shaman", "Greydwarf_Shaman", 1, Place.Land, "defeated_eikthyr", 2, "TrophyGreydwarfShaman"),
			S("skeleton", "Szkielet", "Skeleton", "Skeleton", 3, Place.Land, "defeated_gdking", 1, "TrophySkeleton"),
			S("troll", "Troll", "Troll", "Troll", 1, Place.Land, "defeated_gdking", 3, "TrophyFrostTroll"),
			S("draugr", "Draugr", "Draugr", "Draugr", 2, Place.Land, "defeated_bonemass", 2, "TrophyDraugr"),
			S("draugr_elite", "Draugr elita", "Draugr elite", "Draugr_Elite", 1, Place.Land, "defeated_bonemass", 3, "TrophyDraugrElite"),
			S("blob", "Blob", "Blob", "Blob", 3, Place.Land, "defeated_bonemass", 2, "TrophyBlob"),
			S("abomination", "Ohyda", "Abomination", "Abomination", 1, Place.Land, "defeated_bonemass", 4, "TrophyAbomination"),
			S("wolf", "Wilk", "Wolf", "Wolf", 2, Place.Land, "defeated_bonemass", 2, "TrophyWolf"),
			S("hatchling", "Pisklę smoka", "Drake", "Hatchling", 2, Place.Sky, "defeated_bonemass", 2, "TrophyHatchling"),
			S("fenring", "Fenring", "Fenring", "Fenring", 1, Place.Land, "defeated_dragon", 3, "TrophyFenring"),
			S("golem", "Kamienny golem", "Stone golem", "StoneGolem", 1, Place.Land, "defeated_dragon", 4, "TrophySGolem"),
			S("serpent", "Wąż morski", "Sea serpent", "Serpent", 1, Place.Water, "defeated_dragon", 4, "TrophySerpent"),
			S("goblin", "Fuling", "Fuling", "Goblin", 3, Place.Land, "defeated_dragon", 2, "TrophyGoblin"),
			S("goblin_brute", "Osiłek Fulingów", "Fuling berserker", "GoblinBrute", 1, Place.Land, "defeated_dragon", 3, "TrophyGoblinBrute"),
			S("lox", "Lox", "Lox", "Lox", 1, Place.Land, "defeated_dragon", 3, "TrophyLox"),
			S("seeker", "Poszukiwacz", "Seeker", "Seeker", 2, Place.Land, "defeated_goblinking", 3, "TrophySeeker"),
			S("seeker_brute", "Żołnierz poszukiwaczy", "Seeker soldier", "SeekerBrute", 1, Place.Land, "defeated_goblinking", 4, "TrophySeekerBrute"),
			S("gjall", "Gjall", "Gjall", "Gjall", 1, Place.Sky, "defeated_queen", 5, "TrophyGjall"),
			S("charred", "Opalony wojownik", "Charred warrior", "Charred_Melee", 2, Place.Land, "defeated_queen", 4, "TrophyCharredMelee"),
			S("morgen", "Morgen", "Morgen", "Morgen", 1, Place.Land, "defeated_fader", 5, "TrophyMorgen")
		}
			.Concat(MagiaZywiolaki970Rules.InWell ? new[] { Z(MagiaZywiolaki970Rules.Kind.Earth), Z(MagiaZywiolaki970Rules.Kind.Fire),
				Z(MagiaZywiolaki970Rules.Kind.Water), Z(MagiaZywiolaki970Rules.Kind.Air), ChaosSummon4156() } : new EventSpec[0]).ToArray();

		/// <summary>
		/// Maps item prefab names to a pair whose index 0 is Polish and index 1 is English, the
		/// order ItemLabel reads. CatalogOk968 requires every plain event cost item and every
		/// summon cost item to appear here, so a new cost item needs a row.
		/// </summary>
		private static readonly Dictionary<string, string[]> s_itemNames = new Dictionary<string, string[]>(StringComparer.Ordinal)
		{
			{ "TrophyWolf", new[] { "Trofeum wilka", "Wolf trophy" } },
			{ "TrophySerpent", new[] { "Trofeum węża", "Serpent trophy" } },
			{ "WolfFang", new[] { "Kieł", "Fang" } },
			{ "WitheredBone", new[] { "Zwiędła kość", "Withered bone" } },
			{ "Wisp", new[] { "Ognik", "Wisp" } },
			{ "TrophyBoar", new[] { "Trofeum dzika", "Boar trophy" } },
			{ "TrophyNeck", new[] { "Trofeum szyi", "Neck trophy" } },
			{ "TrophyGreydwarf", new[] { "Trofeum szarobrzesa", "Greydwarf trophy" } },
			{ "AncientSeed", new[] { "Pradawne nasiono", "Ancient seed" } },
			{ "TrophyGreydwarfBrute", new[] { "Trofeum brutala", "Brute trophy" } },
			{ "TrophyGreydwarfShaman", new[] { "Trofeum szamana", "Shaman trophy" } },
			{ "TrophyFrostTroll", new[] { "Trofeum trolla", "Troll trophy" } },
			{ "TrophySkeleton", new[] { "Trofeum szkieletu", "Skeleton trophy" } },
			{ "TrophyDraugr", new[] { "Trofeum draugra", "Draugr trophy" } },
			{ "TrophyDraugrElite", new[] { "Trofeum draugra elity", "Draugr elite trophy" } },
			{ "Ooze", new[] { "Żółć", "Ooze" } },
			{ "TrophyBlob", new[] { "Trofeum bloba", "Blob trophy" } },
			{ "TrophyAbomination", new[] { "Trofeum ohydy", "Abomination trophy" } },
			{ "TrophyHatchling", new[] { "Trofeum pisklęcia", "Drake trophy" } },
			{ "FreezeGland", new[] { "Zmarznięty gruczoł", "Freeze gland" } },
			{ "TrophyFenring", new[] { "Trofeum Fenringa", "Fenring trophy" } },
			{ "TrophySGolem", new[] { "Trofeum golema", "Stone golem trophy" } },
			{ "TrophyGoblin", new[] { "Trofeum fulinga", "Fuling trophy" } },
			{ "TrophyGoblinBrute", new[] { "Trofeum osiłka", "Berserker trophy" } },
			{ "TrophyLox", new[] { "Trofeum loxa", "Lox trophy" } },
			{ "TrophySeeker", new[] { "Trofeum poszukiwacza", "Seeker trophy" } },
			{ "TrophySeekerBrute", new[] { "Trofeum żołnierza", "Seeker soldier trophy" } },
			{ "TrophyGjall", new[] { "Trofeum gjalla", "Gjall trophy" } },
			{ "TrophyCharredMelee", new[] { "Trofeum opalonego", "Charred trophy" } },
			{ "TrophyMorgen", new[] { "Trofeum morgena", "Morgen trophy" } },
			{ "RawMeat", new[] { "Surowe mięso", "Raw meat" } },
			{ "Honey", new[] { "Miód", "Honey" } },
			{ "Stone", new[] { "Kamień", "Stone" } },
			{ "TrophyTheElder", new[] { "Trofeum Starszego", "The Elder trophy" } },
			{ "SurtlingCore", new[] { "Rdzeń surtlinga", "Surtling core" } },
			{ "Coal", new[] { "Węgiel", "Coal" } },
			{ "Crystal", new[] { "Kryształ", "Crystal" } },
			{ "Thunderstone", new[] { "Kamień gromu", "Thunder stone" } },
			{ "Feathers", new[] { "Pióra", "Feathers" } },
			{ "MagiaRuniczna_ZarzacyRdzen", new[] { "Żarzący Rdzeń", "Glowing Core" } },
			{ "MagiaRuniczna_LodoweSerce", new[] { "Lodowe Serce", "Ice Heart" } },
			{ "MagiaRuniczna_IskraBurzy", new[] { "Iskra Burzy", "Storm Spark" } },
			{ "MagiaRuniczna_RdzenZiemi", new[] { "Rdzeń Ziemi", "Earth Core" } },
		};

		/// <summary>
		/// Single-item cost with no alternative.
		/// </summary>
		private static Cost C(string item, int n) => new Cost { Item = item, Amount = n };

		/// <summary>
		/// A cost payable either as item ×n or as alt ×altN.
		/// </summary>
		private static Cost Or(string item, int n, string alt, int altN) => new Cost { Item = item, Amount = n, Alt = alt, AltAmount = altN };

		/// <summary>
		/// Item holds the placeholder "Trophy". CostLabel and CatalogOk968 check AnyTrophy before
		/// they read Item, so the placeholder is never looked up.
		/// </summary>
		private static Cost AnyTrophyCost() => new Cost { AnyTrophy = true, Amount = 1, Item = "Trophy" };

		/// <summary>
		/// Builds an event entry and fills its boss display names from the key. RuneWorld, Prefab
		/// and Count keep their defaults (false, null and 0).
		/// </summary>
		private static EventSpec E(Kind k, string id, string pl, string en, string dpl, string den, int cd, string boss, Place place, int weight, bool night, params Cost[] costs)
		{
			BossNames(boss, out var bp, out var be);
			return new EventSpec { Kind = k, Id = id, Pl = pl, En = en, DescPl = dpl, DescEn = den, CooldownDays = cd, BossKey = boss, BossPl = bp, BossEn = be, NightOnly = night, Costs = costs, Place = place, Weight = weight };
		}

		/// <summary>
		/// Maps the seven boss keys to display names. A null or unknown key falls to default and
		/// yields two empty strings, which is what open entries store. CatalogOk968 rejects an
		/// entry that has a key but an empty Polish name.
		/// </summary>
		internal static void BossNames(string key, out string pl, out string en)
		{
			switch (key)
			{
				case Eik: pl = "Eikthyr"; en = "Eikthyr"; break;
				case Eld: pl = "Starec"; en = "The Elder"; break;
				case Bon: pl = "Kościany Masyw"; en = "Bonemass"; break;
				case Mod: pl = "Moder"; en = "Moder"; break;
				case Yag: pl = "Yagluth"; en = "Yagluth"; break;
				case Que: pl = "Królowa"; en = "The Queen"; break;
				case Fad: pl = "Fader"; en = "Fader"; break;
				default: pl = ""; en = ""; break;
			}
		}

		/// <summary>
		/// Builds the entry through S, passing Cores[0] only to satisfy its single-trophy
		/// parameter, then replaces the costs with one of each core. CatalogOk968 allows more than
		/// two costs only for this prefab, up to four.
		/// </summary>
		private static EventSpec ChaosSummon4156()
		{
			var e = S("zyw_chaos", "Żywiołak Chaosu", "Chaos Elemental", "MagiaRuniczna_ZywiolakChaosu", 1, Place.Land, Yag, 4, MagiaChaos4156Rules.Cores[0]);
			var costs = new Cost[MagiaChaos4156Rules.Cores.Length];
			for (int a = 0; a < costs.Length; a++) costs[a] = C(MagiaChaos4156Rules.Cores[a], 1);
			e.Costs = costs;
			e.RuneWorld = true;
			return e;
		}

		/// <summary>
		/// Builds a summon entry. Example: ("boar", …, 3, Land) gives Id "s_boar" and DescEn "3×
		/// Boar – on land within 180 m of the well."; a count of 1 drops the "N× " prefix. Weight
		/// is 0 and the cost is one of the given trophy.
		/// </summary>
		private static EventSpec S(string id, string pl, string en, string prefab, int count, Place place, string boss, int cd, string trophy)
		{
			BossNames(boss, out var bp, out var be);
			return new EventSpec
			{
				Kind = Kind.Summon, Id = "s_" + id, Pl = pl, En = en,
				DescPl = (count > 1 ? count + "× " : "") + pl + " – " + (place == Place.Sky ? "na niebie do 250 m od studni." : (place == Place.Water ? "w wodzie do 250 m od studni." : "na lądzie do 180 m od studni.")),
				DescEn = (count > 1 ? count + "× " : "") + en + " – " + (place == Place.Sky ? "in the sky within 250 m of the well." : (place == Place.Water ? "in water within 250 m of the well." : "on land within 180 m of the well.")),
				CooldownDays = cd, BossKey = boss, BossPl = bp, BossEn = be, NightOnly = false,
				Costs = new[] { C(trophy, 1) }, Place = place, Weight = 0,
				Prefab = prefab, Count = count
			};
		}

		/// <summary>
		/// 24, or 29 when the elemental entries are included.
		/// </summary>
		internal static int SummonCount => Summons.Length;

		/// <summary>
		/// With 24 summons, codes 1000 to 1023 qualify and 1024 does not.
		/// </summary>
		internal static bool IsSummonCode(int code) => code >= SummonBase && code < SummonBase + Summons.Length;

		/// <summary>
		/// Takes names and prefab from MagiaZywiolaki970Rules.Get, and the well cost from the last
		/// Well entry whose Kind matches. The resulting two-item cost replaces the single trophy
		/// cost that S sets.
		/// </summary>
		private static EventSpec Z(MagiaZywiolaki970Rules.Kind k)
		{
			var s = MagiaZywiolaki970Rules.Get(k);
			MagiaZywiolaki970Rules.WellCost w = null;
			foreach (var x in MagiaZywiolaki970Rules.Well) if (x.Kind == k) w = x;
			var e = S(w.Id.Replace("zyw_", "zyw_"), s.Pl, s.En, s.Prefab, 1, Place.Land, w.Boss, w.CooldownDays, w.Item1);
			e.Costs = new[] { C(w.Item1, w.N1), C(w.Item2, w.N2) };
			e.RuneWorld = true;
			return e;
		}

		/// <summary>
		/// The two ranges cannot overlap while Events.Length stays below SummonBase. Example: 16 is
		/// valid, 17 is not, and 1000 is valid.
		/// </summary>
		internal static bool ValidCode(int code) => (code >= 0 && code < Events.Length) || IsSummonCode(code);

		/// <summary>
		/// Expects a code that ValidCode accepts. Any other value indexes Events directly and goes
		/// out of range. The returned struct is a copy, but its Costs array is the same array
		/// object.
		/// </summary>
		internal static EventSpec Entry(int code) => IsSummonCode(code) ? Summons[code - SummonBase] : Events[code];

		/// <summary>
		/// Event keys use the Kind's numeric value, not the array index. Example: Wolf sits at
		/// index 5 but has Kind value 1, so its key is "mr963_cd1". Summon code 1003 gives
		/// "mr968_scd3". Renumbering Kind members therefore changes the stored key names.
		/// </summary>
		internal static string CdKey(int code) => IsSummonCode(code) ? ZSummonCd + (code - SummonBase) : ZCd + (int)Events[code].Kind;

		/// <summary>
		/// Linear scan that returns -1 when the Kind is absent. TokenKeysUnique indexes Events with
		/// the result without checking it.
		/// </summary>
		internal static int IndexOf(Kind k)
		{
			for (int i = 0; i < Events.Length; i++) if (Events[i].Kind == k) return i;
			return -1;
		}

		internal static bool ServerSide(Kind k) => k == Kind.Gon || k == Kind.Ulv || k == Kind.Giant;

		/// <summary>
		/// For an unknown name it returns the name itself, and "" for null. CatalogOk968 detects
		/// unlisted items by comparing this result with the input.
		/// </summary>
		internal static string ItemLabel(string prefab, bool en)
		{
			if (!string.IsNullOrEmpty(prefab) && s_itemNames.TryGetValue(prefab, out var n)) return en ? n[1] : n[0];
			return prefab ?? "";
		}

		/// <summary>
		/// A plain cost prints only the item label, without its amount. An alternative cost shows
		/// amounts above 1. Example: WitheredBone ×5 or TrophyDraugr ×1 in English gives "Withered
		/// bone ×5 or Draugr trophy".
		/// </summary>
		internal static string CostLabel(Cost c, bool en)
		{
			if (c.AnyTrophy) return en ? "Enemy trophy" : "Trofeum wroga";
			var a = ItemLabel(c.Item, en);
			if (!string.IsNullOrEmpty(c.Alt)) return a + (c.Amount > 1 ? " ×" + c.Amount : "") + (en ? " or " : " albo ") + ItemLabel(c.Alt, en) + (c.AltAmount > 1 ? " ×" + c.AltAmount : "");
			return a;
		}

		internal static string PlaceLabel(Place p, bool en)
		{
			switch (p)
			{
				case Place.Water: return en ? "water" : "woda";
				case Place.Sky: return en ? "sky" : "niebo";
				case Place.Fate: return en ? "fate" : "los";
				default: return en ? "land" : "ląd";
			}
		}

		/// <summary>
		/// Only the Cooldown state uses remain, appended after the word. An unknown state yields
		/// "".
		/// </summary>
		internal static string StateLabel(RowState s, bool en, string remain, string boss)
		{
			switch (s)
			{
				case RowState.Ready: return en ? "Ready" : "Gotowe";
				case RowState.NoOffering: return en ? "No offering" : "Brak ofiary";
				case RowState.Cooldown: return (en ? "Recharging " : "Odnowienie ") + remain;
				case RowState.Locked: return en ? "Locked" : "Zablokowane";
				case RowState.Night: return en ? "Only at night" : "Tylko nocą";
				case RowState.Busy: return en ? "Another event is running" : "Inne wydarzenie jeszcze trwa";
				default: return "";
			}
		}

		/// <summary>
		/// A null or empty BossKey counts as no requirement; otherwise the boss name in the chosen
		/// language follows the prefix.
		/// </summary>
		internal static string RequiresLabel(EventSpec e, bool en)
		{
			if (string.IsNullOrEmpty(e.BossKey)) return en ? "None — available once the well is built" : "Brak — dostępne od zbudowania studni";
			return (en ? "Requires: " : "Wymaga: ") + (en ? e.BossEn : e.BossPl);
		}

		/// <summary>
		/// Only n == 1 takes the singular; 0 and 5 both take the plural form.
		/// </summary>
		internal static string DaysPl(int n) => n + (n == 1 ? " dzień w grze" : " dni w grze");

		internal static string DaysEn(int n) => n + (n == 1 ? " in-game day" : " in-game days");

		/// <summary>
		/// Ordinal, case-sensitive prefix test, so the bare placeholder "Trophy" and
		/// "TrophyTheElder" both count.
		/// </summary>
		internal static bool IsEnemyTrophy(string name) => !string.IsNullOrEmpty(name) && name.StartsWith("Trophy", StringComparison.Ordinal);

		/// <summary>
		/// First checks that the token keys, the prefab and all event and summon Ids are pairwise
		/// distinct. Then it requires CatalogOk968 to pass and pins specific values: cooldowns for
		/// Raid, Wolf, Sea and Gon, their boss keys, Fate at index 0, and the night-only flags of
		/// Wolf and Gon. Editing any of those entries makes it return false.
		/// </summary>
		internal static bool TokenKeysUnique()
		{
			var seen = new HashSet<string>();
			if (!seen.Add(TokenKey) || !seen.Add(DescKey) || !seen.Add(Prefab)) return false;
			foreach (var e in Events) if (!seen.Add(e.Id)) return false;
			foreach (var s in Summons) if (!seen.Add(s.Id)) return false;
			return Events.Length == EventCount && CatalogOk968(out _)
				&& Events[IndexOf(Kind.Raid)].CooldownDays == 2
				&& Events[IndexOf(Kind.Wolf)].CooldownDays == 3
				&& Events[IndexOf(Kind.Sea)].CooldownDays == 4
				&& Events[IndexOf(Kind.Gon)].CooldownDays == 5
				&& Events[IndexOf(Kind.Wolf)].BossKey == Eld
				&& Events[IndexOf(Kind.Sea)].BossKey == Mod
				&& Events[IndexOf(Kind.Gon)].BossKey == Bon
				&& Events[IndexOf(Kind.Raid)].BossKey == null
				&& Events[0].Kind == Kind.Fate
				&& Events[IndexOf(Kind.Wolf)].NightOnly
				&& Events[IndexOf(Kind.Gon)].NightOnly;
		}

		/// <summary>
		/// Returns false at the first broken rule and sets why to a short code naming it, such as
		/// "koszt " plus the Id. On success why stays null.
		/// </summary>
		internal static bool CatalogOk968(out string why)
		{
			why = null;
			var ids = new HashSet<string>(StringComparer.Ordinal);
			var kinds = new HashSet<int>();
			if (Events.Length != EventCount) { why = "EventCount"; return false; }
			// Fate must be the first event and carry zero weight; every other event needs a
			// positive weight.
			if (Events[0].Kind != Kind.Fate || Events[0].Weight != 0) { why = "Rzut Losu nie pierwszy"; return false; }
			foreach (var e in Events)
			{
				if (!ids.Add(e.Id)) { why = "Id " + e.Id; return false; }
				// Kinds must be unique among events, and Kind.Summon is never allowed in Events.
				if (!kinds.Add((int)e.Kind) || e.Kind == Kind.Summon) { why = "Kind " + e.Kind; return false; }
				if (e.CooldownDays < 2 || e.CooldownDays > 5) { why = "odnowienie " + e.Id; return false; }
				if (e.Costs == null || e.Costs.Length == 0) { why = "koszt " + e.Id; return false; }
				if (string.IsNullOrEmpty(e.Pl) || string.IsNullOrEmpty(e.En) || string.IsNullOrEmpty(e.DescPl) || string.IsNullOrEmpty(e.DescEn)) { why = "tekst " + e.Id; return false; }
				if (!string.IsNullOrEmpty(e.BossKey) && string.IsNullOrEmpty(e.BossPl)) { why = "władca " + e.Id; return false; }
				if (e.Kind != Kind.Fate && e.Weight <= 0) { why = "waga " + e.Id; return false; }
				// Only plain costs are checked here, and only their primary Item; the Alt item of
				// an alternative cost is not checked.
				foreach (var c in e.Costs) if (!c.AnyTrophy) if (string.IsNullOrEmpty(c.Item) || c.Amount <= 0 || ItemLabel(c.Item, false) == c.Item) { why = "przedmiot " + c.Item; return false; }
			}
			foreach (var s in Summons)
			{
				// Uses the same Id set as the events, so a summon Id cannot clash with an event
				// Id; the "s_" prefix from S keeps them apart.
				if (!ids.Add(s.Id)) { why = "Id " + s.Id; return false; }
				if (s.Kind != Kind.Summon || string.IsNullOrEmpty(s.Prefab) || s.Count < 1 || s.Count > 3 || s.CooldownDays < 1 || s.CooldownDays > 5) { why = "stwór " + s.Id; return false; }
				// One or two costs per summon, except the chaos prefab, which may have up to four.
				if (s.Costs == null || s.Costs.Length < 1 || s.Costs.Length > (s.Prefab == "MagiaRuniczna_ZywiolakChaosu" ? 4 : 2)) { why = "koszt " + s.Id; return false; }
				foreach (var c in s.Costs) if (c.Amount < 1 || !s_itemNames.ContainsKey(c.Item ?? "")) { why = "koszt " + s.Id + " " + c.Item; return false; }
				if (s.Place == Place.Fate) { why = "miejsce " + s.Id; return false; }
			}
			return true;
		}

		/// <summary>
		/// Must stay above Events.Length so that event and summon codes never overlap.
		/// </summary>
		internal const int SummonBase = 1000;

		internal const string ZSummonCd = "mr968_scd";

		/// <summary>
		/// Boss progress keys. BossNames and several pinned checks compare against them.
		/// </summary>
		private const string Eik = "defeated_eikthyr", Eld = "defeated_gdking", Bon = "defeated_bonemass", Mod = "defeated_dragon", Yag = "defeated_goblinking", Que = "defeated_queen", Fad = "defeated_fader";

		/// <summary>
		/// CdKey builds stored key names from these numeric values, so existing members keep their
		/// order. Every summon entry shares the value 99.
		/// </summary>
		internal enum Kind
		{
			Raid, Wolf, Sea, Gon, Fate,
			Eikthyr, Forest, Tremor, Bones, Niflhel, Drakes, Yagluth, Seekers, Ashen,
			Bear, Ulv, Giant,
			Summon = 99
		}

		/// <summary>
		/// An empty Alt means a single-item cost. AnyTrophy makes the entry accept a trophy instead
		/// of a named item.
		/// </summary>
		internal struct Cost
		{
			internal string Item;

			internal int Amount;

			internal bool AnyTrophy;

			internal string Alt;

			internal int AltAmount;
		}

		internal enum Place { Land, Water, Sky, Fate }

		/// <summary>
		/// One row of the catalog, used for both events and summons. Prefab and Count are set only
		/// by S; events leave them null and 0.
		/// </summary>
		internal struct EventSpec
		{
			internal Kind Kind;

			internal string Id;

			internal string Pl;

			internal string En;

			internal string DescPl;

			internal string DescEn;

			internal int CooldownDays;

			/// <summary>
			/// Null means no boss lock. BossPl and BossEn hold the display names derived from it.
			/// </summary>
			internal string BossKey;

			internal string BossPl;

			internal string BossEn;

			internal bool NightOnly;

			internal Cost[] Costs;

			internal Place Place;

			/// <summary>
			/// Positive for every non-Fate event; zero for Fate and for all summons.
			/// </summary>
			internal int Weight;

			internal bool RuneWorld;

			internal string Prefab;

			internal int Count;
		}

		/// <summary>
		/// States a catalog row can show; StateLabel turns each one into text.
		/// </summary>
		internal enum RowState { Ready, NoOffering, Cooldown, Locked, Night, Busy }
	}
}

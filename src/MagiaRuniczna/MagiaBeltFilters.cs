/*
 * Pure true/false checks that gate belt effects on the kind of target, the damage in a hit and the
 * player's health. Callers pass in plain numbers, names and flags rather than game objects, which
 * is what lets SelfTest check every rule with fixed values.
 */
namespace MagiaRuniczna;

/// <summary>Filtry efektów Pasa: czyste predykaty warunkujące efekty atakowe i rezystowe.</summary>
internal static class MagiaBeltFilters
{
	/// <summary>
	/// Case-insensitive substring match against six name fragments. For example, "Draugr_Elite"
	/// matches through "Draugr", while "Wolf" matches none. Null or empty names return false before
	/// Contains is reached.
	/// </summary>
	internal static bool IsShadowFoeName(string prefab)
	{
		if (string.IsNullOrEmpty(prefab)) return false;
		string n = prefab;
		if (Contains(n, "Skeleton") || Contains(n, "Draugr") || Contains(n, "Ghost") ||
			Contains(n, "Wraith") || Contains(n, "Fenring") || Contains(n, "Fenrir"))
			return true;
		return false;
	}

	/// <summary>
	/// The undead faction number comes from the caller, so this stays a plain integer comparison.
	/// </summary>
	internal static bool IsUndeadFaction(int factionUndeadValue, int faction) =>
		faction == factionUndeadValue;

	/// <summary>
	/// The 0.0001 threshold treats tiny float leftovers as no damage of that type.
	/// </summary>
	internal static bool HitHasFire(float fire) => fire > 0.0001f;
	internal static bool HitHasFrost(float frost) => frost > 0.0001f;
	internal static bool HitHasPoison(float poison) => poison > 0.0001f;
	/// <summary>
	/// Sums the three physical types, so a hit of 1 blunt with 0 slash and 0 pierce counts as
	/// physical.
	/// </summary>
	internal static bool HitHasPhysical(float blunt, float slash, float pierce) =>
		blunt + slash + pierce > 0.0001f;

	/// <summary>
	/// Strictly below a quarter of max health. With 10 of 100 the ratio is 0.1, so it returns true;
	/// 30 of 100 returns false. A max near zero returns false instead of dividing.
	/// </summary>
	internal static bool LowHp(float hp, float maxHp) =>
		maxHp > 0.0001f && hp / maxHp < 0.25f;

	internal static bool AttackFilterOk(MagiaBeltFilter f, bool undead, bool shadowFoe, bool wet)
	{
		switch (f)
		{
			case MagiaBeltFilter.None: return true;
			case MagiaBeltFilter.UndeadTarget: return undead;
			case MagiaBeltFilter.ShadowFoes: return shadowFoe;
			case MagiaBeltFilter.WetTarget: return wet;
			// Fire always passes here, so the per-hit AttackFireOk call is the real gate for
			// fire-filtered attack effects.
			case MagiaBeltFilter.Fire: return true; // sprawdzane per trafienie w AttackFireOk
			// Resist-only filters such as Frost, Poison, Physical, UndeadNear and LowHp land here
			// and are refused on the attack side.
			default: return false; // nieznany filtr atakowy → odmowa
		}
	}

	internal static bool ResistFilterOk(MagiaBeltFilter f, bool hasFire, bool hasFrost, bool hasPoison, bool hasPhysical,
		bool undeadNear, bool lowHp)
	{
		switch (f)
		{
			case MagiaBeltFilter.None: return true;
			case MagiaBeltFilter.Fire: return hasFire;
			case MagiaBeltFilter.Frost: return hasFrost;
			case MagiaBeltFilter.Poison: return hasPoison;
			case MagiaBeltFilter.Physical: return hasPhysical;
			// Needs both a nearby undead and a physical part in the hit. SelfTest checks each half
			// on its own.
			case MagiaBeltFilter.UndeadNear: return undeadNear && hasPhysical;
			case MagiaBeltFilter.LowHp: return lowHp;
			default: return false; // nieznany filtr rezystowy → odmowa
		}
	}

	/// <summary>
	/// Only the Fire filter depends on the hit; any other filter passes.
	/// </summary>
	internal static bool AttackFireOk(MagiaBeltFilter f, bool hitHasFire) =>
		f != MagiaBeltFilter.Fire || hitHasFire;

	/// <summary>Efekt sumowany płasko: ma hook, nie ma filtra i nie dotyczy obrażeń od upadku.</summary>
	internal static bool FlatSumHook(MagiaBeltEffectDef e) =>
		e != null && e.Hook != MagiaBeltHook.None && e.Filter == MagiaBeltFilter.None &&
		e.Hook != MagiaBeltHook.FallDamage;

	private static bool Contains(string hay, string needle) =>
		hay.IndexOf(needle, System.StringComparison.OrdinalIgnoreCase) >= 0;

	/// <summary>
	/// Returns false at the first failing group, naming it in detail. On success, detail lists the
	/// filters that were covered.
	/// </summary>
	internal static bool SelfTest(out string detail)
	{
		if (!IsShadowFoeName("Skeleton") || !IsShadowFoeName("Draugr_Elite") || !IsShadowFoeName("Ghost") ||
			!IsShadowFoeName("Wraith") || !IsShadowFoeName("Fenring") || IsShadowFoeName("Wolf"))
		{ detail = "ShadowFoes names"; return false; }
		if (!IsUndeadFaction(7, 7) || IsUndeadFaction(7, 0)) { detail = "undead faction"; return false; }
		if (!HitHasFire(1f) || HitHasFire(0f) || !HitHasFrost(0.1f) || !HitHasPoison(2f) ||
			!HitHasPhysical(1f, 0f, 0f) || HitHasPhysical(0f, 0f, 0f)) { detail = "hit types"; return false; }
		if (!LowHp(10f, 100f) || LowHp(30f, 100f) || LowHp(0f, 0f)) { detail = "low hp"; return false; }
		if (!AttackFilterOk(MagiaBeltFilter.UndeadTarget, true, false, false) ||
			AttackFilterOk(MagiaBeltFilter.UndeadTarget, false, false, false) ||
			!AttackFilterOk(MagiaBeltFilter.ShadowFoes, false, true, false) ||
			!AttackFilterOk(MagiaBeltFilter.WetTarget, false, false, true) ||
			AttackFilterOk(MagiaBeltFilter.WetTarget, false, false, false)) { detail = "attack filter"; return false; }
		if (!ResistFilterOk(MagiaBeltFilter.Fire, true, false, false, false, false, false) ||
			ResistFilterOk(MagiaBeltFilter.Fire, false, false, false, false, false, false) ||
			!ResistFilterOk(MagiaBeltFilter.UndeadNear, false, false, false, true, true, false) ||
			ResistFilterOk(MagiaBeltFilter.UndeadNear, false, false, false, true, false, false) ||
			ResistFilterOk(MagiaBeltFilter.UndeadNear, false, false, false, false, true, false) ||
			!ResistFilterOk(MagiaBeltFilter.LowHp, false, false, false, true, false, true)) { detail = "resist filter"; return false; }
		if (!AttackFireOk(MagiaBeltFilter.Fire, true) || AttackFireOk(MagiaBeltFilter.Fire, false) ||
			!AttackFireOk(MagiaBeltFilter.None, false)) { detail = "attack fire"; return false; }

		detail = "ShadowFoes/Undead/Wet/Fire/Frost/Poison/Physical/LowHp OK";
		return true;
	}
}

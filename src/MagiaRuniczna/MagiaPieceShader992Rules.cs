/*
 * Sorts shader names into fallback and bad, and prefab names into mod and non-mod, by exact or
 * prefix matching. IsFallback matches empty names, the Standard family, the internal error shader
 * and any name containing "Fallback". IsBad narrows this by excusing Standard shaders when the
 * game's own material uses them. SelfTest runs a fixed set of checks over these rules and over
 * MagiaBudowle972Rules and MagiaBudowle972Mats.
 */
using System;
using UnityEngine;

namespace MagiaRuniczna
{
	/// <summary>
	/// Rozpoznaje zapasowe shadery. "Standard" jest poprawny tam, gdzie
	/// uzywa go material z gry ; zly jest zapas bez tekstur.
	/// </summary>
	internal static class MagiaPieceShader992Rules
	{
		internal static bool IsFallback(string shader)
		{
			// Null and empty names count as fallback, so IsBad also treats them as bad.
			if (string.IsNullOrEmpty(shader))
			{
				return true;
			}
			// The trailing space in "Standard " matches variants such as "Standard (Specular)" but
			// not a name like "StandardX".
			if (shader == "Standard" || shader.StartsWith("Standard ", StringComparison.Ordinal))
			{
				return true;
			}
			if (shader == "Hidden/InternalErrorShader")
			{
				return true;
			}
			// This is a case-insensitive substring match, so "MyFallbackShader" and "fallback"
			// both match.
			if (shader.IndexOf("Fallback", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			return false;
		}

		internal static bool IsBad(string shader, bool usedByGame)
		{
			if (!IsFallback(shader))
			{
				return false;
			}
			// Only the Standard family is excused for game materials; the error shader and
			// "Fallback" names stay bad even when usedByGame is true.
			if (usedByGame && (shader == "Standard" || shader.StartsWith("Standard ", StringComparison.Ordinal)))
			{
				return false;
			}
			return true;
		}

		internal static bool ModPrefab(string name)
		{
			// The prefixes are compared ordinally, so they are case-sensitive; any name starting
			// with "MR" counts, for example "MR4209_Skala_A".
			return !string.IsNullOrEmpty(name) && (name.StartsWith("MagiaRuniczna_", StringComparison.Ordinal) || name.StartsWith("MR", StringComparison.Ordinal));
		}

		internal static bool SelfTest(out string detail)
		{
			string bad = null;
			int n = 0;
			// Every call raises n, but only the first failing label is kept, so later failures are
			// counted and not named.
			void T(bool ok, string what)
			{
				n++;
				if (!ok && bad == null)
				{
					bad = what;
				}
			}
			// zapasowe shadery zawsze sa zle ; z gry - Standard - jest uczciwy
			T(IsFallback(null) && IsFallback("") && IsFallback("Standard") && IsFallback("Standard (Specular)"), "Standard jest zapasem");
			T(IsFallback("Hidden/InternalErrorShader"), "shader błędu");
			T(!IsFallback("Custom/Piece"), "materiał budowli z gry zostaje");
			T(!IsBad("Standard", true) && !IsBad("Standard TwoSided", true) && IsBad("Standard", false) && IsBad("Hidden/InternalErrorShader", true) && IsBad("", true) && !IsBad("Custom/Piece", false), "Standard z materiału gry (0.42.212)");
			T(ModPrefab("MagiaRuniczna_Kociolek944") && ModPrefab("MR4209_Skala_A") && !ModPrefab("piece_cauldron") && !ModPrefab(null), "prefaby moda");
			T(MagiaBudowle972Rules.VanillaShape(MagiaBudowle972Rules.Kind.Cross26)
				&& MagiaBudowle972Rules.VanillaShape(MagiaBudowle972Rules.Kind.Beam67)
				&& MagiaBudowle972Rules.VanillaShape(MagiaBudowle972Rules.Kind.Wall67)
				&& !MagiaBudowle972Rules.VanillaShape(MagiaBudowle972Rules.Kind.Wall4), "belka, krzyż i ściana 67° z gry");
			T(MagiaBudowle972Mats.SurfaceKind("CarvingShadow") == 1 && MagiaBudowle972Mats.SurfaceKind("FioletBark") == 2 && MagiaBudowle972Mats.SurfaceKind("JotunWood") == 3 && MagiaBudowle972Mats.SurfaceKind("IronDark") == 0, "kamień, ciemne drewno, drewno");
			// Example: when all seven checks pass, detail is "7 sprawdzeń" and the result is true;
			// if any check fails, detail is the first failing label and the result is false.
			detail = bad ?? (n + " sprawdzeń");
			return bad == null;
		}
	}
}

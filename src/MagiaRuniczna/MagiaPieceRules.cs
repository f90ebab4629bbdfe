/*
 * Relaxes a game Piece's placement restrictions and gives a model a thin box collider when its
 * only solid colliders are non-convex meshes. PlaceAnywhere clears the restriction flags and logs
 * them before and after, using Flags to build the text. Free reports whether the flags it checks
 * are all clear. EnsurePlacementFoot asks HasPlacementCollider first and adds the box only when
 * that finds nothing usable. Exceptions in both mutating methods are caught and passed to
 * MagiaLog.Site.
 */
using BepInEx.Logging;
using UnityEngine;

namespace MagiaRuniczna
{
	/// <summary>
	/// Zasady stawiania : kawalek bez ograniczen (m_groundOnly, m_notOnWood,
	/// m_notOnFloor, m_inCeilingOnly, m_onlyInBiome, m_waterPiece) - STAWIAJ GDZIE CHCESZ.
	/// </summary>
	internal static class MagiaPieceRules
	{
		/// <summary>Stopa do stawiania : skrzynka cienka jak papier na wysokosci spodu siatki.
		/// Dodaje ZABEZPIECZENIE, nigdy nie zdejmuje gotowego. Nie ruszamy zderzacza,
		/// ktory juz jest, i nie dokladamy drugiego, jesli istnieje.</summary>
		internal static void EnsurePlacementFoot(GameObject pieceRoot, GameObject model, Bounds local, string who)
		{
			// The box is attached to the model, so without a model nothing is done, even when
			// pieceRoot is given.
			if (model == null)
			{
				return;
			}
			try
			{
				// The search starts at pieceRoot when given, otherwise at the model, so a usable
				// collider anywhere on the piece means no second collider is added.
				if (HasPlacementCollider(pieceRoot != null ? pieceRoot : model))
				{
					return;
				}
				BoxCollider foot = model.AddComponent<BoxCollider>();
				// Example: bounds with min.y 0 put the box centre at y 0.01, and with height 0.02
				// the box spans y 0 to 0.02, flush with the bottom of the mesh.
				foot.center = new Vector3(local.center.x, local.min.y + 0.01f, local.center.z);
				// Width and depth are kept to at least 0.05 m, so a flat or degenerate mesh still
				// gets a box of usable size.
				foot.size = new Vector3(Mathf.Max(0.05f, local.size.x), 0.02f, Mathf.Max(0.05f, local.size.z));
				MagiaRunicznaPlugin.Log?.LogInfo(who + ": stopa do stawiania (skrzynka " + foot.size.x.ToString("0.00") + " x "
					+ foot.size.z.ToString("0.00") + " m na wysokości " + foot.center.y.ToString("0.000")
					+ " m) – siatka miała tylko niewypukły zderzacz");
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaPieceRules.EnsurePlacementFoot", e); }
		}

		internal static bool HasPlacementCollider(GameObject go)
		{
			if (go == null)
			{
				return false;
			}
			// Passing true also collects colliders on inactive children.
			Collider[] all = go.GetComponentsInChildren<Collider>(true);
			int i = 0;
			while (i < all.Length)
			{
				Collider c = all[i];
				// Triggers and disabled colliders never count.
				if (c != null && !c.isTrigger && c.enabled)
				{
					// niewypukla siatka nie wystarcza do stawiania
					MeshCollider mc = c as MeshCollider;
					// Any collider that is not a MeshCollider, such as a box or capsule, counts at
					// once.
					if (mc == null || mc.convex)
					{
						return true;
					}
				}
				i++;
			}
			return false;
		}

		internal static void PlaceAnywhere(Piece p, string who)
		{
			if (p == null)
			{
				return;
			}
			try
			{
				// Taken before any change, so the log shows which restrictions were removed.
				string before = Flags(p);
				p.m_groundPiece = false;
				p.m_groundOnly = false;
				p.m_cultivatedGroundOnly = false;
				p.m_vegetationGroundOnly = false;
				p.m_notOnWood = false;
				p.m_notOnFloor = false;
				p.m_notOnTiltingSurface = false;
				p.m_inCeilingOnly = false;
				p.m_onlyInTeleportArea = false;
				p.m_waterPiece = false;
				// A zero biome value means no biome restriction, which Free and Flags also treat
				// as clear.
				p.m_onlyInBiome = (Heightmap.Biome)0;
				p.m_allowedInDungeons = true;
				MagiaRunicznaPlugin.Log?.LogInfo(who + ": zasady stawiania – przed [" + before + "], teraz [" + Flags(p) + "]");
			}
			catch (System.Exception e) { MagiaLog.Site("MagiaPieceRules.PlaceAnywhere", e); }
		}

		internal static bool Free(Piece p)
		{
			if (p == null)
			{
				return false;
			}
			return !p.m_groundPiece && !p.m_groundOnly && !p.m_cultivatedGroundOnly && !p.m_vegetationGroundOnly
				&& !p.m_notOnWood && !p.m_notOnFloor && !p.m_inCeilingOnly && !p.m_onlyInTeleportArea && !p.m_waterPiece
				&& p.m_onlyInBiome == (Heightmap.Biome)0;
		}

		private static string Flags(Piece p)
		{
			string s = "";
			if (p.m_groundPiece) { s += " groundPiece"; }
			if (p.m_groundOnly) { s += " groundOnly"; }
			if (p.m_cultivatedGroundOnly) { s += " cultivated"; }
			if (p.m_vegetationGroundOnly) { s += " vegetation"; }
			if (p.m_notOnWood) { s += " notOnWood"; }
			if (p.m_notOnFloor) { s += " notOnFloor"; }
			if (p.m_notOnTiltingSurface) { s += " notOnTilting"; }
			if (p.m_inCeilingOnly) { s += " ceiling"; }
			if (p.m_onlyInTeleportArea) { s += " teleportArea"; }
			if (p.m_waterPiece) { s += " water"; }
			if (p.m_onlyInBiome != (Heightmap.Biome)0) { s += " biome=" + p.m_onlyInBiome; }
			// Each append adds a leading space, so the result is trimmed; when no flag is set, a
			// fixed label is returned instead of an empty string.
			return s.Length > 0 ? s.Trim() : "brak ograniczeń";
		}
	}
}

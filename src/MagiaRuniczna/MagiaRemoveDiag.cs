/*
 * When enabled, logs the local player's hammer removal attempts. A Harmony prefix on
 * Player.RemovePiece writes one line describing what the camera ray hits and the checks around
 * that piece, and a postfix writes whether the call returned true. s_pending links the two, so
 * only attempts that got a prefix line get a result line, and s_lines caps the lines at MaxLines;
 * nothing in this class resets it. Describe reads private game fields by reflection and wraps each
 * game check in its own try block, so one failure loses only its own part of the line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>Dziennik rozbiórki młotkiem – co sprawdza gra i wynik.</summary>
    internal static class MagiaRemoveDiag
    {
        internal const string Key = "UsuwanieDziennikV1";
        internal static ConfigEntry<bool> Cfg;
        static int s_lines;
        static bool s_pending;
        const int MaxLines = 60;

        /// <summary>
        /// True while the entry is not yet bound, so logging starts enabled before Bind runs.
        /// </summary>
        internal static bool On => Cfg == null || Cfg.Value;

        internal static void Bind(ConfigFile cfg)
        {
            Cfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", Key, true,
                new ConfigDescription("0.40.398: dziennik – przy każdej próbie rozbiórki młotkiem " +
                    "jeden wiersz „Rozbiórka: …” z tym, co sprawdza gra (co trafił promień, czy " +
                    "kawałek da się usunąć, gracze na statku, kontener, strefy, znaczniki lotu i " +
                    "kotwicy) i z wynikiem. Nic nie zmienia w rozbiórce. Fałsz = bez wierszy.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = false }));
        }

        internal static void Apply(Harmony h)
        {
            try
            {
                // Only the parameterless overload is patched. If it is not found, a warning is
                // logged and no line is ever written.
                var m = AccessTools.Method(typeof(Player), "RemovePiece", Type.EmptyTypes);
                if (m == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning(
                        "Rozbiórka (dziennik): brak Player.RemovePiece – bez wierszy");
                    return;
                }
                h.Patch(m,
                    prefix: new HarmonyMethod(typeof(MagiaRemoveDiag), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(MagiaRemoveDiag), nameof(Postfix)));
            }
            catch (Exception e) { MagiaLog.Site("MagiaRemoveDiag.Apply", e); }
        }

        static void Prefix(Player __instance)
        {
            try
            {
                // Cleared first, so a skipped attempt cannot leave a stale flag that makes the
                // postfix log a result without a matching attempt line.
                s_pending = false;
                if (!On || __instance == null || __instance != Player.m_localPlayer ||
                    s_lines >= MaxLines) return;
                s_lines++;
                s_pending = true;
                MagiaRunicznaPlugin.Log?.LogInfo("Rozbiórka: próba (wiersz " + s_lines +
                    "/" + MaxLines + "): " + Describe(__instance));
            }
            catch (Exception e) { MagiaLog.Site("MagiaRemoveDiag.Prefix", e); }
        }

        static void Postfix(Player __instance, bool __result)
        {
            try
            {
                // The same player and On checks as the prefix, plus s_pending, so no result line
                // is written after the cap is reached.
                if (!On || __instance == null || __instance != Player.m_localPlayer || !s_pending)
                    return;
                s_pending = false;
                MagiaRunicznaPlugin.Log?.LogInfo("Rozbiórka: wynik RemovePiece = " +
                    (__result
                        ? "ROZEBRANO"
                        : "ODMOWA (gra nie rozebrała; powód widać wyżej albo w komunikacie na środku ekranu)"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaRemoveDiag.Postfix", e); }
        }

        /// <summary>
        /// Walks up to five transforms from the collider toward the root, joined child first, e.g.
        /// "Collider &lt; Mesh &lt; Root".
        /// </summary>
        static string Path(Transform t)
        {
            var sb = new StringBuilder();
            for (int i = 0; t != null && i < 5; i++, t = t.parent)
            {
                if (sb.Length > 0) sb.Append(" < ");
                sb.Append(t.name);
            }
            return sb.ToString();
        }

        static string Describe(Player p)
        {
            var sb = new StringBuilder();
            var cam = GameCamera.instance;
            if (cam == null) return "brak kamery";
            // Taka sama lista warstw jak w grze (m_removeRayMask).
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "piece_nonsolid", "terrain", "vehicle");
            var rf = AccessTools.Field(typeof(Player), "m_removeRayMask");
            if (rf != null) { try { mask = (int)rf.GetValue(p); } catch (Exception e) { MagiaLog.Site("MagiaRemoveDiag.Mask", e); } }
            var rif = AccessTools.Field(typeof(Humanoid), "m_rightItem");
            // The held item is read from a Humanoid field by reflection; a missing field reports
            // "nic".
            var item = rif != null ? rif.GetValue(p) as ItemDrop.ItemData : null;
            sb.Append("w ręku ").Append(item != null ? item.m_shared.m_name : "nic");

            // A 50 m ray from the camera; the distance shown below is measured from the player's
            // eye and printed next to m_maxPlaceDistance for comparison.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward,
                out RaycastHit hit, 50f, mask))
            {
                sb.Append("; promień nic nie trafił");
                return sb.ToString();
            }
            float dist = Vector3.Distance(hit.point, p.m_eye.position);
            sb.Append("; trafiony collider ").Append(hit.collider.name)
              .Append(" (warstwa ").Append(LayerMask.LayerToName(hit.collider.gameObject.layer))
              .Append(", ścieżka ").Append(Path(hit.collider.transform)).Append("), odległość ")
              .Append(dist.ToString("0.0")).Append(" m (limit ")
              .Append(p.m_maxPlaceDistance.ToString("0.0")).Append(")");

            var pc = hit.collider.GetComponentInParent<Piece>();
            if (pc == null) { sb.Append("; Piece: brak na tym colliderze"); return sb.ToString(); }
            sb.Append("; Piece ").Append(pc.name).Append(", m_canBeRemoved ").Append(pc.m_canBeRemoved);
            // Defaults to true, so an exception in CanBeRemoved shows as removable and is logged
            // separately.
            bool cbr = true;
            try { cbr = pc.CanBeRemoved(); } catch (Exception e) { MagiaLog.Site("MagiaRemoveDiag.CanBeRemoved", e); }
            sb.Append(", CanBeRemoved() ").Append(cbr);

            // Statek i gracze na pokładzie.
            var ship = pc.GetComponentInChildren<Ship>() ?? pc.GetComponentInParent<Ship>();
            if (ship != null)
            {
                int crew = -1;
                var plF = AccessTools.Field(typeof(Ship), "m_players");
                // -1 means the crew list field could not be read as an IList.
                if (plF != null && plF.GetValue(ship) is IList il) crew = il.Count;
                sb.Append("; Ship: graczy w Ship.m_players ").Append(crew)
                  .Append(", Ship.CanBeRemoved ").Append(ship.CanBeRemoved());
            }
            else sb.Append("; Ship: brak");

            var cont = pc.GetComponentInChildren<Container>();
            if (cont != null)
            {
                int items = -1;
                // -1 means there is no inventory or reading it threw.
                try { items = cont.GetInventory() != null ? cont.GetInventory().NrOfItems() : -1; }
                catch (Exception e) { MagiaLog.Site("MagiaRemoveDiag.Inv", e); }
                sb.Append("; Container ").Append(cont.name)
                  .Append(": prywatność ").Append(cont.m_privacy)
                  .Append(", przedmiotów ").Append(items)
                  .Append(", Container.CanBeRemoved ").Append(cont.CanBeRemoved());
            }
            else sb.Append("; Container: brak");

            // Strefa prywatna i zakaz budowy w tym miejscu.
            var pos = pc.transform.position;
            // Access defaults to true and noBuild to false, so a throwing check reports the
            // permissive value.
            bool access = true;
            try { access = PrivateArea.CheckAccess(pos, 0f, false, false); }
            catch (Exception e) { MagiaLog.Site("MagiaRemoveDiag.Priv", e); }
            bool noBuild = false;
            try { noBuild = Location.IsInsideNoBuildLocation(pos); }
            catch (Exception e) { MagiaLog.Site("MagiaRemoveDiag.NoBuild", e); }
            sb.Append("; strefa prywatna dostęp ").Append(access)
              .Append(", strefa zakazu budowy ").Append(noBuild)
              .Append(", pozycja ").Append(pos.ToString("F1"));

            // Własność i stan ZDO.
            var nv = pc.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) sb.Append("; ZNetView: brak");
            else
            {
                var zdo = nv.GetZDO();
                sb.Append("; ZDO: właściciel ").Append(zdo != null ? zdo.GetOwner().ToString() : "?")
                  .Append(" (ja właścicielem ").Append(nv.IsOwner()).Append(")");
                // The flag keys read 0 when absent, and the health value reads -1 when absent.
                if (zdo != null)
                    sb.Append(", mr_lot ").Append(zdo.GetInt("mr_lot", 0))
                      .Append(", mr_kot ").Append(zdo.GetInt("mr_kot", 0))
                      .Append(", mr_lot_wzn ").Append(zdo.GetInt("mr_lot_wzn", 0))
                      .Append(", zdrowie ").Append(zdo.GetFloat("health", -1f).ToString("0"));
            }

            sb.Append("; WearNTear ").Append(pc.GetComponent<WearNTear>() != null);

            // Nasze ołtarze na tym kawałku.
            var altars = pc.GetComponentsInChildren<MagiaAltarPiece>(true);
            // The count includes altars on inactive child objects.
            sb.Append("; nasze ołtarze w hierarchii ").Append(altars != null ? altars.Length : 0);
            return sb.ToString();
        }
    }
}

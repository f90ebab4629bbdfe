/*
 * Caps how many runic pillars may stand near a placement spot. Bind registers the settings and
 * also the glyph height and ship settings; Apply installs Harmony patches on Player.TryPlacePiece
 * and UpdatePlacementGhost. Both patches pass the local player's ghost position to BlockedAt. Over
 * a ship, the ship rule decides. Elsewhere, CountNear counts placed, non-ship pillars within
 * Radius against a limit taken through MagiaDrzewka.PillarMaxLocal. A blocked ghost shows as
 * invalid, and a blocked placement is cancelled with a throttled message.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Limit stawiania słupów runicznych.
    // Zasady:
    //   - liczone są słupy wszystkich graczy w promieniu wokół miejsca postawienia;
    //   - NIE dotyczy słupów na statkach - tam obowiązuje osobny limit statku.
    public static class MagiaPillarLimit
    {
        internal const int DefaultLimit = 5;
        internal static ConfigEntry<int> Limit, Lowering;
        internal static ConfigEntry<float> Radius;
        /// <summary>
        /// Until this runs, the fields stay null and every reader falls back to DefaultLimit, 30 m
        /// and no lowering.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        { MagiaPillar.GlyphHeightCfg = cfg.Bind("0 - Ksiega Run", "SlupWysokoscRunyV1", 1.5f, new ConfigDescription("0.36.112: na jakiej wysokości nad stopą słupa unosi się runa (metry, tylko wygląd u tego gracza; nowa wysokość kręgu po ponownym wstawieniu runy).", new AcceptableValueRange<float>(1.2f, 2.5f))); Limit = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SlupLimitV2", DefaultLimit, new ConfigDescription("0.36.217: najwięcej słupów runicznych w pobliżu (wszystkich graczy). Stary SlupLimitV1 nie jest czytany.", new AcceptableValueRange<int>(1, 50), new ConfigurationManagerAttributes { IsAdminOnly = true })); Radius = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SlupLimitPromienV1", 30f, new ConfigDescription("0.36.105: promień w metrach, w którym liczą się słupy do limitu.", new AcceptableValueRange<float>(1f, 200f), new ConfigurationManagerAttributes { IsAdminOnly = true })); Lowering = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SlupObnizeniePoziomuV2", 0, new ConfigDescription("0.36.106: o ile poziomów niżej działa runa w słupie (domyślnie 0 – słup to najmocniejsza forma runy, pełny poziom gracza).", new AcceptableValueRange<int>(0, 3), new ConfigurationManagerAttributes { IsAdminOnly = true })); MagiaPillarShip.Bind(cfg);
        }
        public static int Effective(int playerLevel)
        { int lower = Lowering != null ? Lowering.Value : 0; return Mathf.Clamp(playerLevel - lower, 1, 4); }
        public static string Message { get { return MessageAt(Vector3.zero, false); } }
        // wiadomość + liczba słupów w pobliżu
        public static string MessageAt(Vector3 pos, bool withCount)
        {
            // The same PillarMaxLocal result is used in Blocked, so the shown limit matches the
            // one enforced.
            int limit = MagiaDrzewka.PillarMaxLocal(Limit != null ? Limit.Value : DefaultLimit);
            float r = Radius != null ? Radius.Value : 30f;
            string text = "Za dużo słupów w pobliżu (najwyżej " + limit + " w promieniu " + Mathf.RoundToInt(r) + " metrów)";
            if (!withCount) { return text; }
            float nr;
            int n = CountNear(pos, r, out nr);
            // The nearest distance is appended only when n>0; otherwise it would still be
            // float.MaxValue. Example output: "liczę 5, najbliższy 12 m".
            return text + " – liczę " + n + (n > 0 ? ", najbliższy " + nr.ToString("0") + " m" : "");
        }
        public static int CountNear(Vector3 pos, float radius)
        { float nr; return CountNear(pos, radius, out nr); }
        /// <summary>
        /// Distances are full 3D and compared squared, with a square root only for hits. A radius
        /// of 30 gives r2=900, so a pillar 20 m away (d2=400) counts. Null, unplaced and ship
        /// pillars are skipped, so ship pillars never count toward the land limit.
        /// </summary>
        public static int CountNear(Vector3 pos, float radius, out float nearest)
        {
            int n = 0;
            nearest = float.MaxValue;
            float r2 = radius * radius;
            foreach (MagiaPillarPiece pc in MagiaPillarPiece.All)
            {
                if (pc == null || !pc.Placed || pc.OnShip)
                {
                    continue;
                }
                float d2 = (pc.transform.position - pos).sqrMagnitude;
                if (d2 <= r2)
                {
                    n++;
                    nearest = Mathf.Min(nearest, Mathf.Sqrt(d2));
                }
            }
            return n;
        }
        internal static bool BlockedAt(Vector3 pos, out string message)
        {
            message = null;
            // The ship check comes first. Over a ship the land count is never consulted, and the
            // message comes from MagiaPillarShipRules.
            Ship ship = MagiaPillarShip.ShipUnder(pos);
            if (ship != null)
            {
                if (!MagiaPillarShip.ShipFull(ship))
                {
                    return false;
                }
                message = MagiaPillarShipRules.Message(MagiaPillarShip.LimitNow);
                return true;
            }
            if (!Blocked(pos))
            {
                return false;
            }
            message = MessageAt(pos, true);
            return true;
        }
        public static bool Blocked(Vector3 pos)
        {
            int limit = MagiaDrzewka.PillarMaxLocal(Limit != null ? Limit.Value : DefaultLimit);
            float radius = Radius != null ? Radius.Value : 30f;
            // Reaching the limit already blocks: a limit of 5 with 5 pillars nearby returns true.
            return CountNear(pos, radius) >= limit;
        }
        // --- Hak stawiania ---
        private static AccessTools.FieldRef<Player, GameObject> s_ghost;
        private static AccessTools.FieldRef<Player, Player.PlacementStatus> s_status;
        private static float s_lastMsg;
        /// <summary>
        /// If a method is not found, only its patch is skipped. If anything throws, the remaining
        /// steps, including the ship patches, are not run and a warning is logged.
        /// </summary>
        public static void Apply(Harmony h)
        {
            try
            {
                s_ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                s_status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
                MethodInfo tp = AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
                if (tp != null)
                {
                    h.Patch(tp, prefix: new HarmonyMethod(typeof(MagiaPillarLimit), nameof(TryPlacePrefix)));
                }
                MethodInfo upg = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
                if (upg != null)
                {
                    h.Patch(upg, postfix: new HarmonyMethod(typeof(MagiaPillarLimit), nameof(GhostPostfix)));
                }
                MagiaPillarShip.Apply(h);
            }
            catch (Exception e) { MagiaRunicznaPlugin.Log?.LogWarning("Limit słupów: " + e.Message); }
        }
        private static bool IsPillar(Piece piece)
        {
            // nazwa prefabu "MagiaRuniczna_SlupRuniczny" + ewentualne "(Clone)"
            return piece != null && piece.name != null && piece.name.StartsWith("MagiaRuniczna_SlupRuniczny", StringComparison.Ordinal);
        }
        private static bool TryPlacePrefix(Player __instance, Piece piece, ref bool __result)
        {
            // blokuje tylko postawienie słupa przez lokalnego gracza
            try
            {
                if (__instance == null || Player.m_localPlayer == null || __instance != Player.m_localPlayer || !IsPillar(piece))
                {
                    return true;
                }
                // Checks the ghost's position, not the piece's, because the ghost marks where the
                // pillar would go.
                GameObject g = s_ghost(__instance);
                if (g == null || !BlockedAt(g.transform.position, out string msg))
                {
                    return true;
                }
                // The message shows at most once every 2 s, while every blocked attempt is still
                // refused.
                if (Time.time - s_lastMsg > 2f)
                {
                    s_lastMsg = Time.time;
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
                }
                // Returning false skips the original method, and its result becomes false.
                __result = false;
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaPillarLimit.L111", e); return true; }
        }
        private static void GhostPostfix(Player __instance)
        {
            // podgląd słupa w miejscu, gdzie nie wolno, dostaje status niedozwolonego
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }
                GameObject g = s_ghost(__instance);
                // This patch gets no Piece, so it matches the prefab name on the ghost itself.
                // Inactive ghosts are ignored.
                if (g == null || !g.activeInHierarchy || !g.name.StartsWith("MagiaRuniczna_SlupRuniczny", StringComparison.Ordinal))
                {
                    return;
                }
                if (BlockedAt(g.transform.position, out string msg))
                {
                    // As a postfix this runs after the original has set the status, so it
                    // overrides it.
                    s_status(__instance) = Player.PlacementStatus.MoreSpace;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaRuniczna/MagiaPillarLimit.GhostPostfix#1", e); }
        }
    }
}

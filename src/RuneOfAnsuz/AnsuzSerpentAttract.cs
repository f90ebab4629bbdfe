/*
 * Pulls fish toward nearby players whose serpent state is active. Begin runs before a fish moves
 * and End runs afterwards with Begin's return value. Refresh rebuilds the shared list of
 * attracting players at most twice a second and passes it to AnsuzSerpentFishPickup.Release. Begin
 * then points the fish's private waypoint fields at the nearest attractor in range. The Rules
 * class keeps the range, height and choice logic free of Unity calls.
 */
using HarmonyLib;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Węże Ansuza przyciągają pobliskie ryby.
    /// </summary>
    internal static class AnsuzSerpentAttract
    {
        /// <summary>
        /// Players acting as attractors. Refresh rebuilds it and Begin reads it.
        /// </summary>
        private static readonly System.Collections.Generic.List<Player> s_att = new System.Collections.Generic.List<Player>();
        /// <summary>
        /// Instance IDs of fish attracted since the last DiagText call. The set counts a fish only
        /// once, however many frames it is steered.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> s_ids =
            new System.Collections.Generic.HashSet<int>();
        private static float s_next;
        /// <summary>
        /// Once binding has failed, this latch stops every later call from retrying it.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// These field references reach Fish's private movement fields. Init binds them on first
        /// use.
        /// </summary>
        private static AccessTools.FieldRef<Fish, ZNetView> s_nv;
        private static AccessTools.FieldRef<Fish, Vector3> s_wp;
        private static AccessTools.FieldRef<Fish, bool> s_have;
        private static AccessTools.FieldRef<Fish, float> s_timer;
        private static AccessTools.FieldRef<Fish, FishingFloat> s_bait;

        /// <summary>
        /// The feature stays on when the config entry has not been created.
        /// </summary>
        internal static bool On
        {
            get
            {
                return RuneOfAnsuzPlugin.SerpentAttractV1 == null
                    ? true : RuneOfAnsuzPlugin.SerpentAttractV1.Value;
            }
        }

        /// <summary>Zasięg surowy z configu, bez sklejania.</summary>
        internal static float RangeCfg
        {
            get
            {
                return RuneOfAnsuzPlugin.SerpentAttractRangeV1 == null
                    ? AnsuzSerpentAttractRules.DefaultRange
                    : RuneOfAnsuzPlugin.SerpentAttractRangeV1.Value;
            }
        }

        private static bool Init()
        {
            // A non-null s_nv marks a binding that fully succeeded.
            if (s_nv != null) { return true; }
            if (s_failed) { return false; }
            try
            {
                s_nv = AccessTools.FieldRefAccess<Fish, ZNetView>("m_nview");
                s_wp = AccessTools.FieldRefAccess<Fish, Vector3>("m_waypoint");
                s_have = AccessTools.FieldRefAccess<Fish, bool>("m_haveWaypoint");
                s_timer = AccessTools.FieldRefAccess<Fish, float>("m_swimTimer");
                s_bait = AccessTools.FieldRefAccess<Fish, FishingFloat>("m_waypointFF");
                return true;
            }
            catch (System.Exception ex)
            {
                s_failed = true;
                s_nv = null;
                MagiaRuniczna.MagiaLog.Site("AnsuzSerpentAttract.Init", ex);
                return false;
            }
        }

        private static void Refresh()
        {
            // Throttles the rebuild to once every 0.5 s of game time, however many fish call
            // Begin.
            if (Time.time < s_next) { return; }
            s_next = Time.time + 0.5f;
            s_att.Clear();
            if (!On)
            {
                // When the feature is off, Release still runs, but with the list just cleared.
                AnsuzSerpentFishPickup.Release(s_att);
                return;
            }
            Player me = Player.m_localPlayer;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) { continue; }
                bool sz;
                // The local player's state comes from AnsuzSerpent.LocalOn. Remote players' state
                // comes from their synced ZDO flag.
                if (p == me)
                {
                    sz = AnsuzSerpent.LocalOn;
                }
                else
                {
                    ZNetView nv = p.GetComponent<ZNetView>();
                    ZDO d = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
                    sz = d != null && d.GetBool("ansuz_serpent", false);
                }
                if (sz) { s_att.Add(p); }
            }
            AnsuzSerpentFishPickup.Release(s_att);
        }

        /// <summary>
        /// Scratch distances kept alongside s_att. The array grows when needed and is never shrunk.
        /// </summary>
        private static float[] s_dist = new float[8];

        /// <summary>
        /// Przed ruchem ryby (tylko u właściciela): najbliższy wąż w zasięgu staje się jej celem,
        /// tuż nad korpusem i pod taflą, a ryba przestaje uciekać. Zwraca dawny zasięg ucieczki
        /// dla End albo -1, gdy ryby nic nie przyciąga.
        /// </summary>
        internal static float Begin(Fish f)
        {
            if (f == null || !Init()) { return -1f; }
            Refresh();
            // Hooked fish are left alone.
            if (s_att.Count == 0 || f.IsHooked()) { return -1f; }
            ZNetView nv = s_nv(f);
            // Only the owner of the fish's network object writes its movement fields.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) { return -1f; }
            if (s_dist.Length < s_att.Count) { s_dist = new float[s_att.Count]; }
            Vector3 fp = f.transform.position;
            for (int i = 0; i < s_att.Count; i++)
            {
                // A null player gets NaN, which Attracts rejects.
                s_dist[i] = s_att[i] != null ? Vector3.Distance(fp, s_att[i].transform.position) : float.NaN;
            }
            // With distances [20, 6, NaN] and range 15, index 1 wins.
            int best = AnsuzSerpentAttractRules.Nearest(s_dist, s_att.Count, On, RangeCfg);
            if (best < 0) { return -1f; }
            Player snake = s_att[best];
            Vector3 sp = snake.transform.position;
            // For example, a serpent at y 10 with liquid at 10.5 gives 10.45. That is above 10.1,
            // so the target is clamped to 10.1.
            sp.y = AnsuzSerpentAttractRules.TargetY(sp.y, snake.GetLiquidLevel());
            s_wp(f) = sp;
            s_have(f) = true;
            // Clearing the float reference stops the fish from heading to a fishing float instead.
            s_bait(f) = null;
            s_timer(f) = AnsuzSerpentAttractRules.KeepTimer;
            // Ryba tuż przy wężu nie odbija się od jego ciała.
            if (AnsuzSerpentAttractRules.Holds(s_dist[best])) { AnsuzSerpentFishPickup.NoCollide(f, snake); }
            s_ids.Add(f.GetInstanceID());
            float original = f.m_avoidRange;
            // A 1e6 avoid range replaces the original for this movement step. The original is
            // returned so End can put it back.
            f.m_avoidRange = AnsuzSerpentAttractRules.AvoidFor(true, original);
            return original;
        }

        internal static void End(Fish f, float state)
        {
            // A negative state means Begin changed nothing.
            if (state < 0f || f == null) { return; }
            f.m_avoidRange = state;
        }

        internal static string DiagText()
        {
            string t = "przyciągane ryby " + s_ids.Count + ", węże na liście "
                + s_att.Count + ", zasięg "
                + AnsuzSerpentAttractRules.Range(RangeCfg).ToString("0")
                + " m, klucz " + (On ? "WŁ" : "wył");
            // The count resets on each call, so it covers only the time since the previous
            // DiagText.
            s_ids.Clear();
            return t;
        }
    }

    /// <summary>Czyste decyzje bez Unity — logika zostaje testowalna bez gry.</summary>
    internal static class AnsuzSerpentAttractRules
    {
        internal const string Key = "WazPrzyciaganieV1";
        internal const string RangeKey = "WazPrzyciaganieMetryV1";
        internal const float DefaultRange = 15f;

        /// <summary>
        /// Bad or non-positive values fall back to 15 m, and other values are clamped to 4–30 m.
        /// For example, 2 gives 4, 50 gives 30 and NaN gives 15.
        /// </summary>
        internal static float Range(float cfg)
        {
            if (float.IsNaN(cfg) || float.IsInfinity(cfg) || cfg <= 0f) { return DefaultRange; }
            return cfg < MinRange ? MinRange : (cfg > MaxRange ? MaxRange : cfg);
        }
        internal const float MinRange = 4f;
        internal const float MaxRange = 30f;

        internal const float HoldRadius = 3f;
        internal const float HugeAvoid = 1e6f;
        internal const float KeepTimer = 2f;
        internal const float BelowSurface = 0.4f;
        internal const float BodyHeight = 0.45f;

        internal static bool Attracts(bool on, float dist, float cfgRange)
        {
            return on && !float.IsNaN(dist) && dist <= Range(cfgRange);
        }

        /// <summary>
        /// Holding is strict: a fish exactly 3 m away does not count.
        /// </summary>
        internal static bool Holds(float dist) { return dist < HoldRadius; }

        internal static float AvoidFor(bool attracted, float original)
        {
            return attracted ? HugeAvoid : original;
        }

        /// <summary>Cel tuż nad korpusem węża, ale nie wyżej niż 0.4 m pod taflą.</summary>
        internal static float TargetY(float serpentY, float liquid)
        {
            float y = serpentY + BodyHeight;
            // The clamp applies only when liquid is above -9000.
            return (liquid > -9000f && y > liquid - BelowSurface)
                ? liquid - BelowSurface : y;
        }

        internal static int Nearest(float[] dist, int n, bool on, float cfgRange)
        {
            int best = -1;
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (!Attracts(on, dist[i], cfgRange)) { continue; }
                // Because the comparison is strict, a tie keeps the earlier index.
                if (dist[i] < bd) { bd = dist[i]; best = i; }
            }
            return best;
        }
    }
}

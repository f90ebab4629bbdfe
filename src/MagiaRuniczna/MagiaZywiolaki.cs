/*
 * Runs two server- and owner-side systems for elementals. The first is a periodic roll that spawns
 * a wild elemental near each living player, and the second is a sanctuary that strips targets from
 * elementals around the start location and near rune stones. Tick keeps a per-player next-roll
 * time keyed by player ID in network seconds. It rolls the configured chance, skips players who
 * already have an elemental or chaos creature within 150 m, and finds a land spot 18–36 m away.
 * Spawn then lets chaos claim the spot before instantiating a prefab. The sanctuary locates the
 * start circle lazily, caches it per ZoneSystem instance, and applies it from a Harmony prefix on
 * MonsterAI.UpdateAI for tracked AIs and from its own per-elemental Tick. The rules class holds
 * the pure geometry and timing, checked by SelfTest.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MagiaRuniczna
{
    /// <summary>D989: dzikie pojawianie się żywiołaków przy graczach, losowane co kilka minut (tylko serwer)</summary>
    internal static class MagiaZywiolaki989
    {
        /// <summary>
        /// Each call returns early unless the feature is enabled, the wild option is not switched
        /// off, this is the server and the scene, world generator and zone system all exist. Real
        /// work then happens at most once per second of Time.time.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                if (!MagiaZywiolaki970Rules.Enabled) return;
                // A missing config entry counts as enabled; only an entry that exists and is false
                // turns wild spawning off.
                if (MagiaZywiolaki970.s_wild != null && !MagiaZywiolaki970.s_wild.Value) return;
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || ZNetScene.instance == null || WorldGenerator.instance == null || ZoneSystem.instance == null) return;
                // s_at holds the next Time.time at which work is allowed, so a call at 100.3 s
                // does the work and pushes the next one to 101.3 s.
                if (Time.time < s_at) return;
                s_at = Time.time + 1f;
                // The schedule in s_next is kept in network time, not Time.time, so every
                // comparison and NextRollAt call below uses this same clock.
                double now = net.GetTimeSeconds();
                // Without config entries the defaults are a 35 % chance every 12 minutes.
                float chance = MagiaZywiolaki970.s_chanceV4 != null ? MagiaZywiolaki970.s_chanceV4.Value : 35f;
                float minutes = MagiaZywiolaki970.s_minutesV4 != null ? MagiaZywiolaki970.s_minutesV4.Value : 12f;
                List<Player> players = Player.GetAllPlayers();
                if (players == null) return;
                for (int i = 0; i < players.Count; i++)
                {
                    Player player = players[i];
                    if (player == null || player.IsDead()) continue;
                    // The player ID keys the schedule; if it cannot be read, only this player is
                    // skipped for this tick.
                    long id = 0;
                    try { id = player.GetPlayerID(); }
                    catch (Exception e) { MagiaLog.Site("Zyw989.Gracz", e); continue; }
                    double at;
                    // First sighting only arms the timer; the first roll waits a full interval like every other.
                    if (!s_next.TryGetValue(id, out at))
                    {
                        // The first wait comes from the rules, fed with a uniform random value, so
                        // players who appear together do not all roll at the same moment.
                        float wait = MagiaZywiolaki970Rules.FirstRollMinutes(UnityEngine.Random.value);
                        s_next[id] = MagiaZywiolaki970Rules.NextRollAt(now, wait);
                        MagiaLog.Throttled("zyw989.defer." + id, "Żywiołaki 970: pierwsze losowanie za " + wait.ToString("0.0") + " min", 30f, LogLevel.Info);
                        continue;
                    }
                    // Not due yet; the player keeps the stored time.
                    if (now < at) continue;
                    // The next roll is scheduled before rolling, so a miss and a successful spawn
                    // both wait the full interval; the two cases below shorten it to one minute.
                    s_next[id] = MagiaZywiolaki970Rules.NextRollAt(now, minutes);
                    // The rules turn a uniform random value and the percentage chance into hit or
                    // miss; a miss just logs, throttled per player.
                    if (!MagiaZywiolaki970Rules.RollHits(UnityEngine.Random.value, chance))
                    {
                        MagiaLog.Throttled("zyw989.miss." + id, "Żywiołaki 970: losowanie chybiło (szansa " + chance.ToString("0") + "%)", 60f, LogLevel.Info);
                        continue;
                    }
                    // At most one elemental wakes up in someone’s reach at any time
                    if (NearAny(player.transform.position))
                    {
                        // A crowded area replaces the full interval with a one-minute retry, so
                        // the roll that hit is not lost for a whole interval.
                        s_next[id] = MagiaZywiolaki970Rules.NextRollAt(now, 1f);
                        MagiaLog.Throttled("zyw989.near." + id, "Żywiołaki 970: jest już żywiołak w pobliżu, ponowię za minutę", 60f, LogLevel.Info);
                        continue;
                    }
                    // Random.Range with integer bounds excludes the upper bound, so this picks 0–3
                    // uniformly and casts it to a Kind.
                    MagiaZywiolaki970Rules.Kind kind = (MagiaZywiolaki970Rules.Kind)UnityEngine.Random.Range(0, 4);
                    Vector3 pos;
                    // A failed search also falls back to the one-minute retry instead of the full
                    // interval.
                    if (!FindSpot(player.transform.position, out pos))
                    {
                        s_next[id] = MagiaZywiolaki970Rules.NextRollAt(now, 1f);
                        MagiaLog.Throttled("zyw989.spot." + id, "Żywiołaki 970: brak miejsca przy graczu, ponowię za minutę", 60f, LogLevel.Info);
                        continue;
                    }
                    // The chosen kind may still be replaced by a chaos spawn inside Spawn.
                    Spawn(kind, pos);
                }
            }
            catch (Exception e) { MagiaLog.Site("Zyw989.Tick", e); }
        }

        /// <summary>Czy ktoś z żywiołaków (także chaosu) jest już w pobliżu tego punktu</summary>
        private static bool NearAny(Vector3 at)
        {
            // Looks at every live character whose GameObject name the elemental rules or the chaos
            // rules recognise. The 150 m test uses full 3D distance, so height difference counts
            // too.
            List<Character> all = Character.GetAllCharacters();
            if (all == null) return false;
            float radius = 150f;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) continue;
                if (MagiaZywiolaki970Rules.ByPrefab(c.gameObject.name) == null && !MagiaChaos4156Rules.IsChaos(c.gameObject.name)) continue;
                if (Vector3.Distance(c.transform.position, at) <= radius) return true;
            }
            return false;
        }

        /// <summary>Punkt lądowy kilkadziesiąt metrów od gracza</summary>
        private static bool FindSpot(Vector3 from, out Vector3 pos)
        {
            // Makes up to 40 random tries on a ring 18–36 m around the player, using
            // world-generator terrain heights rather than physics. On failure pos stays at the
            // player's position and the result is false.
            pos = from;
            float waterLevel = 30f;
            // If the water level cannot be read, 30 m is used.
            try { waterLevel = ZoneSystem.instance.m_waterLevel; } catch (Exception e) { MagiaLog.Site("Zyw989.Woda", e); }
            WorldGenerator gen = WorldGenerator.instance;
            for (int i = 0; i < 40; i++)
            {
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                // A uniform random value of 0.5 gives 27 m, halfway between 18 and 36.
                float dist = Mathf.Lerp(18f, 36f, UnityEngine.Random.value);
                float x = from.x + Mathf.Cos(angle) * dist;
                float z = from.z + Mathf.Sin(angle) * dist;
                float h;
                try { h = gen.GetHeight(x, z); }
                catch (Exception e) { MagiaLog.Site("Zyw989.Wysokosc", e); continue; }
                // Points more than 0.2 m below water are rejected, so with water at 30 m a height
                // of 29.9 passes and 29.7 is skipped.
                if (h < waterLevel - 0.2f) continue;
                // This is a slope check along X only: two samples 3 m apart may differ by at most
                // 3 m, roughly a 45° grade.
                float h1 = gen.GetHeight(x + 1.5f, z), h2 = gen.GetHeight(x - 1.5f, z);
                if (Mathf.Abs(h1 - h2) > 3f) continue;
                // The spawn is placed 0.3 m above the sampled ground.
                pos = new Vector3(x, h + 0.3f, z);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chaos gets the first chance at the spot; otherwise the kind's spec gives a prefab name,
        /// which is looked up in ZNetScene and instantiated with a random yaw. A missing prefab is
        /// warned about once per name and nothing spawns.
        /// </summary>
        private static void Spawn(MagiaZywiolaki970Rules.Kind kind, Vector3 pos)
        {
            if (MagiaChaos4156.TryWild(pos)) return; // chaos takes its share of the table
            MagiaZywiolaki970Rules.Spec spec = MagiaZywiolaki970Rules.Get(kind);
            GameObject prefab = ZNetScene.instance.GetPrefab(spec.Prefab);
            if (prefab == null) { MagiaLog.Once("zyw989.prefab." + spec.Prefab, "Żywiołaki 970: brak prefabu " + spec.Prefab, LogLevel.Warning); return; }
            UnityEngine.Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f));
            MagiaRunicznaPlugin.Log?.LogInfo("Żywiołaki 970: dzikie pojawienie: " + spec.Pl + " (" + pos.x.ToString("0") + ", " + pos.y.ToString("0") + ", " + pos.z.ToString("0") + ")");
        }

        /// <summary>
        /// This is the Time.time threshold for Tick's once-per-second gate; it starts at 0, so the
        /// first call does work.
        /// </summary>
        private static float s_at;

        /// <summary>
        /// Maps player ID to the network time of the player's next roll. A player ID not yet
        /// present is only armed on first sight, not rolled.
        /// </summary>
        private static readonly Dictionary<long, double> s_next = new Dictionary<long, double>();
    }

    /// <summary>D174: żywiołak nie wchodzi do kręgu startu, a gdy ściga cel przy kamieniu runicznym – rezygnuje</summary>
    internal static class MagiaZywiolakSanctuary
    {
        /// <summary>
        /// Centre and radius (margin included) of the start circle. They are valid only while
        /// s_startOk is set; s_startRFallback marks a radius taken from the fallback constant
        /// rather than the location.
        /// </summary>
        private static Vector3 s_start;
        private static float s_startR;
        private static bool s_startOk;
        private static bool s_startRFallback;
        /// <summary>
        /// The ZoneSystem the cached circle belongs to; when the instance changes, TryStart drops
        /// the cache and searches again.
        /// </summary>
        private static ZoneSystem s_zs;
        /// <summary>
        /// Accessors for private AI fields and for SetAlerted, filled once by Ensure; s_nview and
        /// s_alert can stay null if their lookup fails.
        /// </summary>
        private static AccessTools.FieldRef<MonsterAI, Character> s_tgt;
        private static AccessTools.FieldRef<MonsterAI, StaticTarget> s_stat;
        private static AccessTools.FieldRef<MonsterAI, float> s_sensed;
        private static AccessTools.FieldRef<MonsterAI, float> s_updTgt;
        private static AccessTools.FieldRef<BaseAI, Vector3> s_spawn;
        private static AccessTools.FieldRef<BaseAI, ZNetView> s_nview;
        private static Action<BaseAI, bool> s_alert;
        private static bool s_ready;

        /// <summary>Żywiołaki, których decyzje pilnuje łatka na MonsterAI.UpdateAI</summary>
        internal static void Track(MonsterAI ai) { if (ai != null) s_tracked.Add(ai); }

        /// <summary>
        /// The object cast makes the removal test a reference check, so a destroyed AI is still
        /// removed. The RemoveWhere then uses Unity's null equality to prune other destroyed
        /// entries, and the aggro timer for this instance is dropped.
        /// </summary>
        internal static void Untrack(MonsterAI ai, int selfId) { if ((object)ai != null) s_tracked.Remove(ai); if (s_tracked.Count > 0) s_tracked.RemoveWhere(s_deadAi); s_aggroSince.Remove(selfId); }

        /// <summary>Przed KAŻDĄ decyzją AI: żywiołak w kręgu startu albo z celem w kręgu traci cel zanim cokolwiek zdąży zrobić</summary>
        internal static void Apply(Harmony h)
        {
            // The prefix is attached to UpdateAI(float); if either method cannot be found, only
            // the elemental's own Tick enforces the circle.
            if (h == null) return;
            MethodInfo update = AccessTools.Method(typeof(MonsterAI), "UpdateAI", new Type[] { typeof(float) });
            MethodInfo before = AccessTools.Method(typeof(MagiaZywiolakSanctuary), "BeforeUpdateAI");
            if (update != null && before != null)
            {
                h.Patch(update, prefix: new HarmonyMethod(before));
                return;
            }
            MagiaRunicznaPlugin.Log?.LogWarning("Żywiołaki 174: brak MonsterAI.UpdateAI – krąg startu pilnowany tylko przez mózg żywiołaka");
        }

        /// <summary>
        /// The prefix runs for every MonsterAI in the game, so the empty-set and membership checks
        /// come first. It returns void, so the original UpdateAI still runs afterwards, only now
        /// without a target when the elemental or its target is inside the circle.
        /// </summary>
        private static void BeforeUpdateAI(MonsterAI __instance)
        {
            if (s_tracked.Count == 0) return; // nic obserwowanego – nic nie kosztuje
            if (__instance == null || !s_tracked.Contains(__instance)) return;
            try
            {
                Ensure();
                ZNetView nview = s_nview == null ? null : s_nview(__instance);
                if (nview == null || !nview.IsOwner()) return; // zdalny zapis wróciłby z powrotem
                Vector3 c; float r;
                // Until a start circle has been found there is nothing to enforce.
                if (!TryStart(out c, out r)) return;
                Vector3 me = __instance.transform.position;
                Character target = s_tgt(__instance);
                bool inCircle = MagiaZywiolakSanctuaryRules.InsideCircle(me.x, me.z, c.x, c.z, r);
                bool targetInCircle = target != null && MagiaZywiolakSanctuaryRules.InsideCircle(target.transform.position.x, target.transform.position.z, c.x, c.z, r);
                if (inCircle || targetInCircle) ClearAi(__instance);
            }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.UpdateAI", e); }
        }

        /// <summary>True gdy żywiołak ma kontynuować swoją decyzję; false gdy właśnie zrezygnował z ataku</summary>
        internal static bool Tick(MagiaZywiolak970 self, Character ch, MonsterAI ai, Vector3 pos)
        {
            // A null or dead elemental continues unchanged. Otherwise the steps run in order:
            // restore the home point from the ZDO, apply the circle (push out when inside, drop
            // the target when the target is inside), and then apply the rune-stone aggro timer.
            if (self == null || ch == null || ch.IsDead()) return true;
            // The instance ID keys s_aggroSince and is the same value Untrack receives.
            int selfId = self.GetInstanceID();
            Character target = null;
            try { if (ai != null) target = ai.GetTargetCreature(); }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.Target", e); }

            // Done first so that a home point moved outward earlier and saved in the ZDO is back
            // in the AI before any push or decision.
            SyncHome(ai);

            Vector3 c; float r;
            if (TryStart(out c, out r))
            {
                if (MagiaZywiolakSanctuaryRules.InsideCircle(pos.x, pos.z, c.x, c.z, r))
                {
                    PushOut(ch, ai, pos, c, r);
                    Clear(ai, selfId);
                    return false;
                }
                if (target != null && MagiaZywiolakSanctuaryRules.InsideCircle(target.transform.position.x, target.transform.position.z, c.x, c.z, r))
                {
                    Clear(ai, selfId);
                    return false;
                }
            }

            bool nearStone = NearRuneStone(pos);
            // The aggro clock starts the first tick the elemental has a target or is alerted, and
            // keeps running away from stones. For example, aggro from 100 s and reaching a stone
            // at 102.6 s gives 2.6 ≥ 2.5, so the chase is dropped at once.
            if (target != null || (ai != null && ai.IsAlerted()))
            {
                float since;
                if (!s_aggroSince.TryGetValue(selfId, out since)) { since = Time.time; s_aggroSince[selfId] = since; }
                if (MagiaZywiolakSanctuaryRules.DropNearStone(nearStone, Time.time - since)) { Clear(ai, selfId); return false; }
            }
            else s_aggroSince.Remove(selfId);
            return true;
        }

        /// <summary>Wypycha żywiołaka tuż za krąg i przesuwa na zewnątrz także jego punkt wędrówki, inaczej wracałby do środka</summary>
        private static void PushOut(Character ch, MonsterAI ai, Vector3 pos, Vector3 c, float r)
        {
            // Moves the elemental 0.75 m past the circle edge on the line from the centre through
            // it and sets the height for walkers or fliers. It then teleports both the transform
            // and the rigidbody, and moves its wander home outside as well.
            try
            {
                float ox, oz;
                MagiaZywiolakSanctuaryRules.PushOut(pos.x, pos.z, c.x, c.z, r, out ox, out oz);
                Vector3 cur = ch.transform.position;
                float y = cur.y;
                float ground;
                bool flying = false;
                try { flying = ch.IsFlying(); }
                catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.Fly", e); }
                // If the ground height cannot be found, the current height is kept.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(ox, cur.y, oz), out ground))
                    y = MagiaZywiolakSanctuaryRules.PushOutY(cur.y, ground, flying);
                Vector3 np = new Vector3(ox, y, oz);
                ch.transform.position = np;
                Rigidbody rb = ch.GetComponent<Rigidbody>();
                // The body's position is set with the transform and its velocity is zeroed, so
                // leftover momentum does not carry it back inward.
                if (rb != null) { rb.position = np; rb.linearVelocity = Vector3.zero; }
                if (ai != null)
                {
                    Ensure();
                    Vector3 home = s_spawn(ai);
                    float hx, hz;
                    // The home point must clear the radius plus twice the random move range plus 1
                    // m; with radius 28 and range 4 that is 37 m from the centre.
                    if (MagiaZywiolakSanctuaryRules.HomeOutside(home.x, home.z, c.x, c.z, r, ai.m_randomMoveRange, out hx, out hz))
                    {
                        Vector3 nh = new Vector3(hx, y, hz);
                        s_spawn(ai) = nh;
                        ZNetView nview = s_nview == null ? null : s_nview(ai);
                        ZDO zdo = nview != null && nview.IsOwner() ? nview.GetZDO() : null;
                        // Only the owner writes the ZDO, and SyncHome later copies this saved
                        // point back into the AI field.
                        if (zdo != null) zdo.Set(ZDOVars.s_spawnPoint, nh);
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.Push", e); }
        }

        /// <summary>Dostęp do prywatnych pól i metody SI, pobierany raz przy pierwszym użyciu</summary>
        private static void Ensure()
        {
            // Runs once; after s_ready the accessors are reused. If SetAlerted is not found,
            // s_alert stays null and ClearAi leaves the alert state alone.
            if (s_ready) return;
            s_tgt = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
            s_stat = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
            s_sensed = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
            s_updTgt = AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
            s_spawn = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint");
            try { s_nview = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview"); }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.NView", e); }
            MethodInfo set = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
            if (set != null) s_alert = AccessTools.MethodDelegate<Action<BaseAI, bool>>(set);
            s_ready = true;
        }

        /// <summary>Punkt wędrówki zapisany w ZDO wraca do pola SI, gdy się od niego różni</summary>
        private static void SyncHome(MonsterAI ai)
        {
            // When this machine owns the ZDO and the saved spawn point differs from the AI field,
            // the saved value replaces the field. The current field is the default, so an unset
            // key changes nothing.
            if (ai == null) return;
            try
            {
                Ensure();
                if (s_nview == null || s_spawn == null) return;
                ZNetView nview = s_nview(ai);
                ZDO zdo = nview != null && nview.IsOwner() ? nview.GetZDO() : null;
                if (zdo == null) return;
                Vector3 home = s_spawn(ai);
                Vector3 saved = zdo.GetVec3(ZDOVars.s_spawnPoint, home);
                if (saved != home) s_spawn(ai) = saved;
            }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.Home", e); }
        }

        /// <summary>
        /// The aggro clock is dropped even when there is no AI; then the targets are cleared and
        /// movement is stopped.
        /// </summary>
        private static void Clear(MonsterAI ai, int selfId)
        {
            s_aggroSince.Remove(selfId);
            if (ai == null) return;
            try { Ensure(); ClearAi(ai); ai.StopMoving(); }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.Clear", e); }
        }

        /// <summary>Bez SetAlerted(false) rola pogoni nie jest zdejmowana; nowe szukanie celu odczeka co najmniej pół sekundy</summary>
        private static void ClearAi(MonsterAI ai)
        {
            // Both the creature and the static target are cleared.
            s_tgt(ai) = null;
            s_stat(ai) = null;
            // Setting the time since sensing to 999 s makes the lost target count as long unseen.
            s_sensed(ai) = 999f;
            // The retarget timer is only raised, never lowered: 0.1 becomes 0.5, while 2.0 stays
            // 2.0.
            if (s_updTgt(ai) < 0.5f) s_updTgt(ai) = 0.5f;
            if (s_alert != null && ai.IsAlerted()) s_alert(ai, false);
        }

        /// <summary>Czy w promieniu 16 m (po X i Z) stoi kamień runiczny</summary>
        private static bool NearRuneStone(Vector3 pos)
        {
            // Compares squared XZ distance with 16² = 256 for each cached rune stone; a null cache
            // or any exception counts as no stone.
            try
            {
                RuneStone[] all = MagiaSceneCache.RuneStones();
                if (all == null) return false;
                float r = MagiaZywiolakSanctuaryRules.StoneRadius;
                float r2 = r * r;
                for (int i = 0; i < all.Length; i++)
                {
                    RuneStone k = all[i];
                    if (k == null) continue;
                    Vector3 kp = k.transform.position;
                    float dx = kp.x - pos.x, dz = kp.z - pos.z;
                    if (dx * dx + dz * dz <= r2) return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.Stone", e); }
            return false;
        }

        /// <summary>Środek kręgu startu, o ile został już znaleziony</summary>
        internal static bool StartCircle(out Vector3 pos) { float r; return TryStart(out pos, out r); }

        /// <summary>
        /// Returns the cached circle if it is known. While the radius is still the fallback, it
        /// retries Refine every 10 s. Otherwise it searches location instances first and then map
        /// icons, at most once per 10 s after a miss.
        /// </summary>
        private static bool TryStart(out Vector3 pos, out float radius)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // A new or null ZoneSystem drops the cache and both retry clocks, so the next lookup
            // is not delayed.
            if (zs != s_zs) { s_zs = zs; s_startOk = false; s_startRFallback = false; s_missAt = -999f; s_refineAt = -999f; }
            float now = Time.time;
            // Because s_refineAt starts at -999, the first call after a fallback circle is found
            // refines at once, then every 10 s until a real radius replaces the fallback.
            if (s_startOk && s_startRFallback && now - s_refineAt >= MagiaZywiolakSanctuaryRules.MissRetrySec)
            {
                s_refineAt = now;
                Refine();
            }
            pos = s_start; radius = s_startR;
            if (s_startOk) return true;
            if (zs == null || now - s_missAt < MagiaZywiolakSanctuaryRules.MissRetrySec) return false;
            s_missAt = now;
            try
            {
                if (FromInstances(zs) || FromIcons(zs))
                {
                    s_startOk = true; pos = s_start; radius = s_startR;
                    MagiaRunicznaPlugin.Log?.LogInfo("Żywiołaki 174: krąg startu (" + s_start.x.ToString("0") + ", " + s_start.z.ToString("0") + "), promień " + s_startR.ToString("0.0") + " m" + (s_startRFallback ? " (zapasowy, do doprecyzowania z lokacji)" : ""));
                    return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.Start", e); }
            return false;
        }

        /// <summary>
        /// Takes the first location instance whose prefab name contains the start name, using the
        /// exterior radius of its location definition; 0 there leads to the fallback radius.
        /// </summary>
        private static bool FromInstances(ZoneSystem zs)
        {
            if (zs.m_locationInstances == null) return false;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in zs.m_locationInstances)
            {
                ZoneSystem.LocationInstance li = kv.Value;
                if (li.m_location == null || !MagiaZywiolakSanctuaryRules.IsStartPrefab(li.m_location.m_prefabName)) continue;
                float ext = 0f;
                try { ext = li.m_location.m_exteriorRadius; } catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.ExtR", e); }
                Set(li.m_position, ext);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Falls back to map icons, which give only a position and a name, so the radius comes from
        /// the location definitions. The shared buffer is emptied before and after use.
        /// </summary>
        private static bool FromIcons(ZoneSystem zs)
        {
            if (ZNet.instance == null) return false;
            s_icons.Clear();
            zs.GetLocationIcons(s_icons);
            foreach (KeyValuePair<Vector3, string> kv in s_icons)
            {
                if (!MagiaZywiolakSanctuaryRules.IsStartPrefab(kv.Value)) continue;
                Set(kv.Key, ConfiguredRadius(zs));
                s_icons.Clear();
                return true;
            }
            s_icons.Clear();
            return false;
        }

        /// <summary>Promień zewnętrzny z definicji lokacji startu (0, gdy brak)</summary>
        private static float ConfiguredRadius(ZoneSystem zs)
        {
            // Returns the first start definition whose exterior radius exceeds 4 m; otherwise 0,
            // which Set treats as the fallback.
            try
            {
                if (zs.m_locations != null)
                    for (int i = 0; i < zs.m_locations.Count; i++)
                    {
                        ZoneSystem.ZoneLocation def = zs.m_locations[i];
                        if (def != null && MagiaZywiolakSanctuaryRules.IsStartPrefab(def.m_prefabName) && def.m_exteriorRadius > 4f) return def.m_exteriorRadius;
                    }
            }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.CfgR", e); }
            return 0f;
        }

        /// <summary>Doprecyzowanie zapasowego promienia z wczytanej lokacji startu</summary>
        private static void Refine()
        {
            try
            {
                // This works only once the start location is loaded at the cached centre and
                // reports more than 4 m. Set then clears the fallback flag, which stops further
                // refines.
                Location loc = Location.GetLocation(s_start, false);
                if (loc == null || !MagiaZywiolakSanctuaryRules.IsStartPrefab(loc.gameObject.name) || loc.m_exteriorRadius <= 4f) return;
                Set(s_start, loc.m_exteriorRadius);
                MagiaRunicznaPlugin.Log?.LogInfo("Żywiołaki 174: promień kręgu startu z wczytanej lokacji " + s_startR.ToString("0.0") + " m");
            }
            catch (Exception e) { MagiaLog.Site("ZywiolakSanctuary.Refine", e); }
        }

        /// <summary>Zapamiętuje środek i promień kręgu; promień jest zapasowy, gdy lokacja nie podała własnego</summary>
        private static void Set(Vector3 at, float ext) { s_start = at; s_startR = MagiaZywiolakSanctuaryRules.StartRadius(ext); s_startRFallback = ext <= 4f; }

        /// <summary>
        /// Both start at -999 s, so the first lookup and the first refine are not held back by the
        /// 10 s spacing.
        /// </summary>
        private static float s_missAt = -999f, s_refineAt = -999f;

        /// <summary>
        /// A reusable buffer that receives the map icons in FromIcons.
        /// </summary>
        private static readonly Dictionary<Vector3, string> s_icons = new Dictionary<Vector3, string>();

        /// <summary>
        /// Maps elemental instance ID to the Time.time at which its current aggro began.
        /// </summary>
        private static readonly Dictionary<int, float> s_aggroSince = new Dictionary<int, float>();

        /// <summary>
        /// Only the AIs in this set are touched by the UpdateAI prefix.
        /// </summary>
        private static readonly HashSet<MonsterAI> s_tracked = new HashSet<MonsterAI>();

        /// <summary>
        /// Uses Unity's null equality, so destroyed components match and are pruned.
        /// </summary>
        private static readonly Predicate<MonsterAI> s_deadAi = a => a == null;
    }

    /// <summary>
    /// Pure float and string rules with no Unity calls, so SelfTest can check them outside the
    /// game.
    /// </summary>
    internal static class MagiaZywiolakSanctuaryRules
    {
        /// <summary>
        /// This is matched as a case-insensitive substring, so the clone name of the prefab matches
        /// as well.
        /// </summary>
        internal const string StartPrefab = "StartTemple";

        /// <summary>
        /// With the 2 m margin, the fallback gives a 28 m circle.
        /// </summary>
        internal const float StartRadiusFallback = 26f;

        internal const float StartMargin = 2f;

        /// <summary>
        /// This is an XZ radius around each rune stone.
        /// </summary>
        internal const float StoneRadius = 16f;

        /// <summary>
        /// An elemental must have been aggressive for at least this long before a nearby stone
        /// makes it give up.
        /// </summary>
        internal const float StoneLoseSeconds = 2.5f;

        /// <summary>
        /// This is the spacing between failed circle lookups and between radius refines.
        /// </summary>
        internal const float MissRetrySec = 10f;

        internal const float RetargetHoldSec = 0.5f;

        internal const float FlierGroundClear = 0.5f;

        /// <summary>Promień lokacji (zapasowy, gdy ma najwyżej 4 m) plus margines</summary>
        internal static float StartRadius(float exterior) { return (exterior > 4f ? exterior : StartRadiusFallback) + StartMargin; }

        /// <summary>Odległość wyłącznie po X i Z: Y to wysokość, nie współrzędna kręgu</summary>
        internal static bool InsideCircle(float x, float z, float cx, float cz, float radius)
        {
            // A non-positive radius or any NaN coordinate counts as outside. The edge counts as
            // inside: (26, 0) is inside a 26 m circle at the origin.
            if (radius <= 0f || float.IsNaN(x) || float.IsNaN(z) || float.IsNaN(cx) || float.IsNaN(cz)) return false;
            float dx = x - cx, dz = z - cz;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>
        /// For example, (3, 4) measured from the origin gives 5.
        /// </summary>
        internal static float DistXZ(float x, float z, float cx, float cz)
        {
            float dx = x - cx, dz = z - cz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Pozycja tuż za kręgiem w stronę żywiołaka (stały kierunek, gdy stoi w samym środku)</summary>
        internal static void PushOut(float x, float z, float cx, float cz, float radius, out float ox, out float oz)
        {
            // From (1, 0) with the centre at the origin and radius 10, the result is (10.75, 0). A
            // point within 0.05 m of the centre is pushed along +Z.
            float dx = x - cx, dz = z - cz;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len < 0.05f) { dx = 0f; dz = 1f; len = 1f; }
            float r = radius + 0.75f;
            ox = cx + dx / len * r;
            oz = cz + dz / len * r;
        }

        /// <summary>Naziemne stwory dostają wysokość terenu (nie zostają w powietrzu); latające stwory zostają co najmniej pół metra nad ziemią</summary>
        internal static float PushOutY(float y, float ground, bool flying)
        {
            // A NaN ground keeps the current height. A walker at 50 over ground at 10 goes to 10,
            // and a flier at 5 over ground at 10 goes to 10.5.
            if (float.IsNaN(ground)) return y;
            if (!flying) return ground;
            if (y < ground + 0.5f) return ground + 0.5f;
            return y;
        }

        /// <summary>Punkt wędrówki nigdy nie może leżeć w obszarze startu, bo BaseAI nie wysyła żywiołaka ponownie na zewnątrz dopóki punkt nie zostanie przesunięty</summary>
        internal static bool HomeOutside(float hx, float hz, float cx, float cz, float radius, float wander, out float ox, out float oz)
        {
            // Reach is the radius plus twice the wander range plus 1 m, with a negative or NaN
            // wander treated as 0. With radius 10 and wander 4, a home at (12, 0) moves to (19,
            // 0), one at the centre moves to (0, 19), and one at (30, 0) is left alone and returns
            // false.
            ox = hx; oz = hz;
            if (radius <= 0f || float.IsNaN(hx) || float.IsNaN(hz)) return false;
            if (wander < 0f || float.IsNaN(wander)) wander = 0f;
            float reach = radius + wander * 2f + 1f;
            float dx = hx - cx, dz = hz - cz;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            if (len >= reach) return false;
            if (len < 0.05f) { dx = 0f; dz = 1f; len = 1f; }
            ox = cx + dx / len * reach;
            oz = cz + dz / len * reach;
            return true;
        }

        /// <summary>
        /// Both conditions are needed: near a stone and aggro for at least 2.5 s, so 2.4 s near a
        /// stone still continues.
        /// </summary>
        internal static bool DropNearStone(bool nearStone, float aggroSeconds) { return nearStone && aggroSeconds >= StoneLoseSeconds; }

        /// <summary>
        /// A null or empty name never matches.
        /// </summary>
        internal static bool IsStartPrefab(string name) { return !string.IsNullOrEmpty(name) && name.IndexOf(StartPrefab, StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>Sprawdzenie reguł bez Unity</summary>
        internal static bool SelfTest(out string why)
        {
            // The checks run in order and stop at the first failure, setting why to a short
            // reason. Each case repeats one of the worked examples above, such as the 10.75 push,
            // the 19 m home and the 32 and 28 m radii.
            why = null;
            if (!IsStartPrefab(StartPrefab) || !IsStartPrefab(StartPrefab + "(Clone)") || IsStartPrefab("Runestone_Meadows") || IsStartPrefab(""))
            { why = "prefab startu"; return false; }
            if (!InsideCircle(0f, 0f, 0f, 0f, StartRadiusFallback) || InsideCircle(30f, 0f, 0f, 0f, StartRadiusFallback) || !InsideCircle(StartRadiusFallback, 0f, 0f, 0f, StartRadiusFallback))
            { why = "krąg XZ"; return false; }
            if (InsideCircle(0f, 100f, 0f, 0f, 10f)) { why = "z=100 jest poza kręgiem (Y nie jest współrzędną kręgu)"; return false; }
            float ox, oz;
            PushOut(1f, 0f, 0f, 0f, 10f, out ox, out oz);
            if (Math.Abs(ox - 10.75f) > 0.05f || Math.Abs(oz) > 0.05f) { why = "wypychanie"; return false; }
            if (DropNearStone(false, 10f) || !DropNearStone(true, StoneLoseSeconds) || DropNearStone(true, 2.4f))
            { why = "kamień runiczny"; return false; }
            if (Math.Abs(StartRadius(30f) - 32f) > 0.01f || Math.Abs(StartRadius(0f) - 28f) > 0.01f) { why = "promień startu"; return false; }
            if (PushOutY(50f, 10f, false) != 10f || PushOutY(50f, 10f, true) != 50f || Math.Abs(PushOutY(5f, 10f, true) - 10.5f) > 0.01f)
            { why = "wysokość wypchnięcia"; return false; }
            float hx, hz;
            if (!HomeOutside(0f, 0f, 0f, 0f, 10f, 4f, out hx, out hz) || Math.Abs(hz - 19f) > 0.05f || Math.Abs(hx) > 0.05f) { why = "punkt wędrówki ze środka"; return false; }
            if (!HomeOutside(12f, 0f, 0f, 0f, 10f, 4f, out hx, out hz) || Math.Abs(hx - 19f) > 0.05f) { why = "punkt wędrówki przy brzegu"; return false; }
            if (HomeOutside(30f, 0f, 0f, 0f, 10f, 4f, out hx, out hz) || hx != 30f) { why = "punkt wędrówki daleko – bez zmian"; return false; }
            // Only checks that the retry spacing is at least a second and the retarget hold is
            // positive.
            if (MissRetrySec < 1f || RetargetHoldSec <= 0f) { why = "czasy ponownej próby"; return false; }
            return true;
        }
    }
}

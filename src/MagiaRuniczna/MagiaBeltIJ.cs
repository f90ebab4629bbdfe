/*
 * Hooks mining, loot, picking and plant growth through Harmony, and runs a per-frame ticker to
 * apply Isaz and Jera belt effects, each gated on how many copies of an effect id the player
 * holds. Init patches the game methods once, registers two slowing status effects and creates a
 * persistent Ticker object. The rock-damage prefixes set a thread-static flag when the hit is a
 * beam hit; the drop-list postfix reads it and the rock postfixes clear it, so loot bonuses apply
 * only to drops rolled during that hit. The ticker reuses the last beam hit point and time for its
 * item magnet, and runs growth-zone, wild-pickable and ore-light effects on their own timers.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaBeltIJ
    {
        internal const string ParalyzeSE = "MR_PasIsazParaliz";
        internal const string VineSE = "MR_PasJeraPnacza";
        /// <summary>
        /// Status effects are looked up and added by these name hashes, so each must be computed
        /// from the same string passed as the effect name in Slow.
        /// </summary>
        internal static readonly int ParalyzeHash = StringExtensionMethods.GetStableHashCode(ParalyzeSE);
        internal static readonly int VineHash = StringExtensionMethods.GetStableHashCode(VineSE);

        private static bool s_patched;
        /// <summary>
        /// Per-thread flag meaning the rock hit now being processed came from the beam. It is set
        /// in RockPre, read by DropListPost and reset in RockPost.
        /// </summary>
        [ThreadStatic] private static bool t_beamHit;
        private static Vector3 s_hitPoint;
        /// <summary>
        /// Negative start values act as "never used" markers for the cooldown checks. With s_hitAt
        /// at -99 and game time starting near zero, the ticker's 6-second window after a beam hit
        /// is closed until a real hit occurs.
        /// </summary>
        private static float s_heartAt = -1f;
        private static float s_harvestAt = -1f;
        private static float s_hitAt = -99f;
        /// <summary>
        /// Running totals that are only ever incremented here, one per effect firing.
        /// </summary>
        internal static int RichDrops, Shards, Hearts, Harvests, Pulled;

        private static int N(string id) { return MagiaBeltEihwaz.Copies(id); }

        /// <summary>
        /// Charges the catalog cost for the id when the catalog has an entry, otherwise the given
        /// default. The probe is notified only when the charge succeeds, so a failed charge leaves
        /// no trace.
        /// </summary>
        private static bool Spend(string id, float def)
        {
            MagiaBeltEffectDef d = MagiaBeltCatalog.Get(id);
            bool ok = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def);
            if (ok) MagiaPasProbe.Fired(id);
            return ok;
        }

        /// <summary>
        /// Safe to call more than once: the s_patched guard makes later calls return early. A null
        /// Harmony instance returns without setting the guard, so a later call with a real instance
        /// still patches.
        /// </summary>
        internal static void Init(Harmony h)
        {
            // Patches a single method. A method that cannot be found is logged as a warning and
            // skipped, and any exception is caught per patch, so one failure never stops the
            // patches after it.
            void P(Type t, string m, string pre, string post)
            {
                try
                {
                    MethodInfo o = AccessTools.Method(t, m);
                    if (o == null) { MagiaRunicznaPlugin.Log?.LogWarning("Pas IJ: brak " + t.Name + "." + m); return; }
                    h.Patch(o,
                        pre != null ? new HarmonyMethod(typeof(MagiaBeltIJ), pre) : null,
                        post != null ? new HarmonyMethod(typeof(MagiaBeltIJ), post) : null);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.Patch." + m, e); }
            }
            if (s_patched || h == null) return;
            s_patched = true;

            P(typeof(MineRock5), "RPC_Damage", "RockPre", "RockPost");
            P(typeof(MineRock), "RPC_Hit", "RockPre", "RockPost");
            P(typeof(Destructible), "RPC_Damage", "RockPre", "RockPost");
            P(typeof(DropTable), "GetDropList", null, "DropListPost");
            P(typeof(Pickable), "Drop", "PickDropPre", null);
            P(typeof(Plant), "GetGrowTime", null, "GrowTimePost");

            try
            {
                // Both effects last 2 seconds and lower speed by 0.4, the 40% given in their
                // tooltips.
                Slow(ParalyzeSE, "Paraliż lodu (Pas)", "Skuty wiązką Isaz: 40% wolniej.", 2f, -0.4f);
                Slow(VineSE, "Pnącza Jery (Pas)", "Oplątany pnączami: 40% wolniej.", 2f, -0.4f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.SE", e); }

            try
            {
                // DontDestroyOnLoad keeps the ticker alive across scene loads, and because Init
                // runs only once, only one ticker is ever created.
                GameObject go = new GameObject("MR_PasIJ829");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<Ticker>();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.Ticker", e); }

            MagiaRunicznaPlugin.Log?.LogInfo(
                "Pas Isaz i Jera (0.40.829): po 10 efektów, łatki górnictwa i upraw podpięte");
        }

        private static void Slow(string name, string label, string tip, float ttl, float speed)
        {
            SE_Stats s = ScriptableObject.CreateInstance<SE_Stats>();
            s.name = name;
            s.m_name = label;
            s.m_tooltip = tip;
            s.m_ttl = ttl;
            s.m_speedModifier = speed;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(s, false));
        }

        /// <summary>
        /// If the target already has the effect, its timer is reset instead of stacking a second
        /// copy. If it reports having the effect but returns no instance, nothing happens.
        /// </summary>
        private static void Apply(Character c, int hash)
        {
            SEMan m = c != null ? c.GetSEMan() : null;
            if (m == null) return;
            if (m.HaveStatusEffect(hash))
            {
                StatusEffect e = m.GetStatusEffect(hash);
                if (e != null) { e.ResetTime(); return; }
            }
            else m.AddStatusEffect(hash, true);
        }

        // ISAZ lód — zamrożenie wiązką.
        internal static void OnBeamEnemy(Character c)
        {
            if (c == null || N("Isaz_8") <= 0) return;
            Apply(c, ParalyzeHash);
        }

        /// <summary>
        /// A hit counts as a beam hit only when it uses the Pickaxes skill, raises no skill, and
        /// its attacker is the local player. A normal swing that raises skill fails the second
        /// check.
        /// </summary>
        private static bool IsBeam(HitData hit)
        {
            if (hit == null) return false;
            if (hit.m_skill != Skills.SkillType.Pickaxes) return false;
            if (hit.m_skillRaiseAmount != 0f) return false;
            Player lp = Player.m_localPlayer;
            return lp != null && hit.GetAttacker() == lp;
        }

        private static void RockPre(HitData hit)
        {
            try
            {
                t_beamHit = IsBeam(hit);
                if (t_beamHit)
                {
                    // The point and time are kept for Shard, which strikes around the hit point,
                    // and for the ticker's magnet, which pulls drops near it.
                    s_hitPoint = hit.m_point;
                    s_hitAt = Time.time;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.RockPre", e); t_beamHit = false; }
        }

        private static void RockPost() { t_beamHit = false; }

        /// <summary>
        /// Nothing happens outside a beam hit or on an empty list, and the bonuses stack in order.
        /// Isaz_2 adds one copy of the first entry with chance min(0.9, 0.2 × copies): two copies
        /// give 0.4, and five or more hit the 0.9 cap. Isaz_10 then doubles the whole list,
        /// including that extra entry.
        /// </summary>
        private static void DropListPost(ref List<GameObject> __result)
        {
            if (!t_beamHit || __result == null || __result.Count == 0) return;
            try
            {
                int np = N("Isaz_2");
                if (np > 0 && UnityEngine.Random.value < Mathf.Min(0.9f, 0.20f * np))
                {
                    __result.Add(__result[0]);
                    RichDrops++;
                }

                if (N("Isaz_10") > 0 && MagiaBeltIJRules.Ready(Time.time, s_heartAt, 300f) &&
                    Spend("Isaz_10", 0.05f))
                {
                    s_heartAt = Time.time;
                    // The list is copied first so that the range added is the list as it stood
                    // before the add. For example, 3 entries become 6.
                    __result.AddRange(new List<GameObject>(__result));
                    Hearts++;
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Serce góry: podwójny łup");
                }

                if (N("Isaz_9") > 0 && Spend("Isaz_9", 0.03f)) Shard(s_hitPoint);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.DropList", e); }
        }

        /// <summary>
        /// Deals 10 pierce damage, credited to the local player, to every living enemy within 3
        /// metres of the given point, counting one shard per enemy hit.
        /// </summary>
        private static void Shard(Vector3 at)
        {
            Player lp = Player.m_localPlayer;
            if (lp == null) return;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == lp || c.IsDead()) continue;
                if (!BaseAI.IsEnemy(lp, c)) continue;
                if (Vector3.Distance(c.transform.position, at) > 3f) continue;
                HitData hd = new HitData();
                hd.m_damage.m_pierce = 10f;
                hd.m_point = c.GetCenterPoint();
                hd.SetAttacker(lp);
                c.Damage(hd);
                Shards++;
            }
        }

        // ---------------- Jera ----------------

        private static void PickDropPre(Pickable __instance, GameObject prefab, int offset, ref int stack)
        {
            try
            {
                if (__instance == null || N("Jeran_2") <= 0) return;
                if (!MagiaBeltIJRules.IsCrop(__instance.m_respawnTimeMinutes)) return;
                if (UnityEngine.Random.value < 0.25f) stack = stack * 2;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.PickDrop", e); }
        }

        /// <summary>
        /// Postfix on Plant.GetGrowTime. With Jeran_7, plants whose name IsSapling accepts grow
        /// three times faster, so a 3000-second result becomes 1000.
        /// </summary>
        private static void GrowTimePost(Plant __instance, ref float __result)
        {
            try
            {
                if (__instance != null && N("Jeran_7") > 0 && MagiaBeltIJRules.IsSapling(__instance.name))
                    __result = __result / 3f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.GrowTime", e); }
        }

        // ---------------- ticker ----------------

        private sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// _next is the next half-second tick. _wild is the next wild-pickable pass, every 5
            /// seconds. _wasInZone records last frame's zone state so the harvest triggers on entry
            /// only.
            /// </summary>
            private float _next;
            private float _wild;
            private bool _wasInZone;
            /// <summary>
            /// Keyed by pickable instance id, it holds each pickable's respawn time before any
            /// halving, so the original value can be restored.
            /// </summary>
            private readonly Dictionary<int, float> _baseRespawn = new Dictionary<int, float>();

            private void Update()
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || lp.IsDead()) return;
                float now = Time.time;

                try
                {
                    // Zone runs every frame, before the half-second throttle, because its heal and
                    // stamina are scaled by frame time.
                    if (MagiaBeltIJ.N("Jeran_8") > 0 || MagiaBeltIJ.N("Jeran_9") > 0 ||
                        MagiaBeltIJ.N("Jeran_10") > 0) Zone(lp, now);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.Zone", e); }

                if (now < _next) return;
                _next = now + 0.5f;

                // The magnet runs on each half-second tick for 6 seconds after the last beam hit.
                try { if (MagiaBeltIJ.N("Isaz_4") > 0 && now - s_hitAt < 6f) Magnet(lp); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.Magnet", e); }

                try { if (now >= _wild) { _wild = now + 5f; Wild(lp); } }
                catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.Wild", e); }

                try
                {
                    if (MagiaBeltIJ.N("Isaz_6") > 0 && MagiaAstralSight.On && MagiaAstralSight.Focus) OreRings(lp);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.Ore", e); }
            }

            private void Zone(Player lp, float now)
            {
                RuneOfJeran.GrowthZone z = RuneOfJeran.GrowthZone.FindCovering(lp.transform.position);
                // Only a growth zone covering the player and owned by that same player counts.
                bool inMine = z != null && z.OwnerPid == lp.GetPlayerID();

                if (inMine && MagiaBeltIJ.N("Jeran_8") > 0)
                {
                    // Scaling by deltaTime gives 2 health and 5 stamina per second, whatever the
                    // frame rate.
                    lp.Heal(2f * Time.deltaTime, false);
                    lp.AddStamina(5f * Time.deltaTime);
                }

                // now >= _next holds only on frames where the half-second tick is about to run,
                // since Update advances _next after Zone returns. This limits vine application to
                // about twice a second.
                if (inMine && MagiaBeltIJ.N("Jeran_9") > 0 && now >= _next)
                {
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        if (c == null || c == lp || c.IsDead()) continue;
                        if (!BaseAI.IsEnemy(lp, c)) continue;
                        if (!z.ContainsPoint(c.transform.position)) continue;
                        MagiaBeltIJ.Apply(c, MagiaBeltIJ.VineHash);
                    }
                }

                // Fires only on the frame the player enters their own zone, and at most once per
                // 600 seconds, before paying its cost.
                if (inMine && !_wasInZone && MagiaBeltIJ.N("Jeran_10") > 0 &&
                    MagiaBeltIJRules.Ready(now, MagiaBeltIJ.s_harvestAt, 600f) &&
                    MagiaBeltIJ.Spend("Jeran_10", 0.05f))
                {
                    MagiaBeltIJ.s_harvestAt = now;
                    Harvest(lp);
                }
                _wasInZone = inMine;
            }

            /// <summary>
            /// Forces one growth step on each valid plant within 15 metres, claiming network
            /// ownership first when another peer holds it. A plant whose Grow throws is logged and
            /// not counted.
            /// </summary>
            private static void Harvest(Player lp)
            {
                int grew = 0;
                foreach (Plant p in MagiaObjRegistry.Plants())
                {
                    if (p == null) continue;
                    if (Vector3.Distance(p.transform.position, lp.transform.position) > 15f) continue;
                    ZNetView nv = p.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    try { p.Grow(); grew++; } catch (Exception e) { MagiaLog.Site("MagiaBeltIJ.Grow", e); }
                }
                MagiaBeltIJ.Harvests++;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "Żniwa: dojrzało " + grew);
            }

            /// <summary>
            /// With Jeran_3, pickables within 40 metres get half their original respawn time, for
            /// example 60 minutes becomes 30, and farther ones get the original back. When the buff
            /// is lost, one pass restores every recorded value and then clears the cache. Pickables
            /// with zero or negative respawn time are never recorded.
            /// </summary>
            private void Wild(Player lp)
            {
                bool buff = MagiaBeltIJ.N("Jeran_3") > 0;
                if (!buff && _baseRespawn.Count == 0) return;
                foreach (Pickable pk in MagiaObjRegistry.Pickables())
                {
                    if (pk == null) continue;
                    int id = pk.GetInstanceID();
                    float baseRm;
                    if (!_baseRespawn.TryGetValue(id, out baseRm))
                    {
                        if (pk.m_respawnTimeMinutes <= 0f) continue;
                        baseRm = pk.m_respawnTimeMinutes;
                        _baseRespawn[id] = baseRm;
                    }
                    bool near = buff && Vector3.Distance(pk.transform.position, lp.transform.position) < 40f;
                    pk.m_respawnTimeMinutes = near ? baseRm * 0.5f : baseRm;
                }
                if (!buff) _baseRespawn.Clear();
            }

            private static FieldInfo s_items;
            private static FieldInfo s_spawn;

            /// <summary>
            /// Reads ItemDrop's private instance list by reflection. Each tick, every drop within
            /// 15 metres of the last beam hit point moves at most 6 metres toward the player's
            /// chest height and has its velocity zeroed, after claiming network ownership.
            /// </summary>
            private static void Magnet(Player lp)
            {
                if (s_items == null)
                {
                    s_items = AccessTools.Field(typeof(ItemDrop), "s_instances");
                    s_spawn = AccessTools.Field(typeof(ItemDrop), "m_spawnTime");
                }
                System.Collections.IList list = s_items?.GetValue(null) as System.Collections.IList;
                if (list == null) return;
                foreach (object o in list)
                {
                    ItemDrop d = o as ItemDrop;
                    if (d == null) continue;
                    if (Vector3.Distance(d.transform.position, s_hitPoint) > 15f) continue;
                    ZNetView nv = d.GetComponent<ZNetView>();
                    if (nv == null || !nv.IsValid()) continue;
                    if (!nv.IsOwner()) nv.ClaimOwnership();
                    Rigidbody body = d.GetComponent<Rigidbody>();
                    Vector3 to = lp.transform.position + Vector3.up * 0.8f;
                    d.transform.position = Vector3.MoveTowards(d.transform.position, to, 6f);
                    if (body != null) body.velocity = Vector3.zero;
                    MagiaBeltIJ.Pulled++;
                }
            }

            private static readonly List<GameObject> s_rings = new List<GameObject>();

            private static List<Component> s_rocks;
            private static float s_rocksAt;
            private float _ringAt;

            private void OreRings(Player lp)
            {
                // Every 6 seconds, the previous lights are destroyed and a new set is built. Each
                // light also destroys itself after 6.1 seconds as a fallback.
                if (Time.time < _ringAt) return;
                _ringAt = Time.time + 6f;
                foreach (GameObject o in s_rings) { if (o != null) UnityEngine.Object.Destroy(o); }
                s_rings.Clear();
                Vector3 pos = lp.transform.position;

                void Mark(Component c)
                {
                    // At most 24 lights are placed per pass. Only ore within 50 metres and inside
                    // the view cone is marked.
                    if (c == null || s_rings.Count >= 24) return;
                    if (!MagiaBeltIJRules.IsOre(c.name)) return;
                    if (Vector3.Distance(c.transform.position, pos) > 50f) return;
                    Camera cam = Utils.GetMainCamera();
                    Vector3 eye = cam != null ? cam.transform.position : lp.transform.position + Vector3.up;
                    Vector3 fwd = cam != null ? cam.transform.forward : lp.transform.forward;
                    Vector3 toOre = c.transform.position - eye;
                    // półstożek 25° przed kamerą
                    if (toOre.sqrMagnitude > 0.01f && Vector3.Dot(fwd, toOre.normalized) < 0.9063078f) return;
                    GameObject lit = new GameObject("MR_OreSense");
                    lit.transform.position = c.transform.position + Vector3.up * 1.5f;
                    Light l = lit.AddComponent<Light>();
                    l.color = new Color(1f, 0.7f, 0.3f);
                    l.range = 4f;
                    l.intensity = 2.5f;
                    UnityEngine.Object.Destroy(lit, 6.1f);
                    s_rings.Add(lit);
                }

                // The scene search for ore rocks is cached for 30 seconds, so the cheaper distance
                // and cone checks run more often than the full scan.
                if (s_rocks == null || Time.time >= s_rocksAt)
                {
                    s_rocksAt = Time.time + 30f;
                    s_rocks = new List<Component>();
                    foreach (MineRock5 m in UnityEngine.Object.FindObjectsOfType<MineRock5>())
                        if (m != null && MagiaBeltIJRules.IsOre(m.name)) s_rocks.Add(m);
                    foreach (MineRock m in UnityEngine.Object.FindObjectsOfType<MineRock>())
                        if (m != null && MagiaBeltIJRules.IsOre(m.name)) s_rocks.Add(m);
                }
                foreach (Component c in s_rocks) Mark(c);

            }

        }
    }
}

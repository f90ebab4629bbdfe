/*
 * Makes Upiorny Gon undead walk on water, steers them through their zone's phases, and turns
 * marked creatures into bosses with reshaped loot. Apply installs Harmony patches. The
 * Character.Awake postfix attaches this component to any non-player character whose ZDO holds a
 * positive zone start. Per instance, Awake reads tier and boss kind, FixedUpdate holds the body on
 * a water plate, and Update picks a steering mode from the zone found by ZoneStart. The UpdateAI
 * postfix then turns that mode into a move direction toward _goal. Static sets filled in Awake and
 * emptied in OnDestroy let the IsEnemy, ApplyDamage and drop-list patches recognise Gon creatures.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Steruje nieumarłym Upiornego Gonu: chodzenie po wodzie, pościg, szarża, powrót i znikanie,
    /// a także bossy Gonu (skala, zdrowie, limit ciosu) i ich łupy.
    /// </summary>
    internal sealed class UpiornyGonWalker : MonoBehaviour
    {
        /// <summary>
        /// Tallies bumped each time a patch here caps a hit, skips a tame, drops or keeps loot,
        /// forces a target, starts a push or flips an enemy check.
        /// </summary>
        internal static int HitsCapped, TameSkips, LootSkipped, LootKept, BossLoots, Hunts, Pushes, EnemyFlips;
        /// <summary>
        /// ZDO key holding the zone start; a positive value marks a Gon creature in PostAwake and
        /// becomes ZoneStart in Start.
        /// </summary>
        private const String Prefix = "mr_gon_w";
        /// <summary>
        /// Seconds between refreshes of the zone end time written in Update.
        /// </summary>
        private const float LeaseEvery = 10f;

        /// <summary>
        /// Accessor for MonsterAI's m_targetCreature, bound in Apply; if binding throws it stays
        /// null and LandHunt no longer forces targets.
        /// </summary>
        private static AccessTools.FieldRef<MonsterAI, Character> s_target;

        /// <summary>
        /// Position at the previous stuck check in LandHunt.
        /// </summary>
        private Vector3 _lastPos;
        /// <summary>
        /// _stuckAt is the next stuck check, _pushUntil ends a 3 s forced hunt, and _leaseAt is the
        /// next zone end refresh.
        /// </summary>
        private float _stuckAt, _pushUntil, _leaseAt;
        /// <summary>
        /// Target picked by the last LandHunt; PostUpdateAI stops overriding movement once it is in
        /// strike reach.
        /// </summary>
        private Character _prey;
        internal static bool Patched;
        /// <summary>
        /// Read in Start and used as the key for UpiornyGonZone.ByStart and Alive; stays 0 without
        /// a valid ZDO.
        /// </summary>
        internal Int64 ZoneStart { get; private set; }
        /// <summary>
        /// Boss kind taken from the ZDO; 0 means a regular creature.
        /// </summary>
        internal Int32 BossKind { get; private set; }
        internal Boolean Living => _c != null && !_c.IsDead();

        Character _c;
        ZNetView _nv;
        MonsterAI _ai;
        /// <summary>
        /// Walkable plate placed under the feet while over water and hidden otherwise; destroyed in
        /// OnDestroy.
        /// </summary>
        readonly MagiaWaterPlate _plate = new MagiaWaterPlate("MR_GonPlyta");
        /// <summary>
        /// Steering point consumed by Push; set by Flee, Advance and LandHunt.
        /// </summary>
        Vector3 _goal;
        /// <summary>
        /// Time.time before which Update skips re-evaluation.
        /// </summary>
        Single _evalAt;
        /// <summary>
        /// _over caches the last over-water result from FixedUpdate for Update; _bossSet keeps
        /// SetupBoss from multiplying scale and health a second time.
        /// </summary>
        Boolean _over, _bossSet;
        /// <summary>
        /// Player already excluded from the plate collider, so Ignore runs once per local player.
        /// </summary>
        Player _ignored;

        // Boss Gonu nie przyjmuje jednym ciosem więcej, niż pozwala UpiornyGon594Rules.HitScale.
        private static void PreApplyDamage(Character __instance, HitData hit)
        {
            // Runs as a prefix, so scaling the hit here changes the damage the game then applies.
            try
            {
                // The empty-set check makes the patch nearly free while no boss exists.
                if (hit == null || __instance == null || s_bosses.Count == 0 || !s_bosses.Contains(__instance)) return;
                var scale = UpiornyGon594Rules.HitScale(hit.GetTotalDamage(), __instance.GetMaxHealth());
                // ApplyModifier multiplies every damage type, so a scale of 0.25 turns a
                // 400-damage hit into 100; scales of 1 or more leave the hit alone.
                if (scale < 1f) { hit.ApplyModifier(scale); HitsCapped++; }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.PreApplyDamage", e); }
        }

        void SetupBoss(Int32 kind)
        {
            // Runs at most once per walker, and only for kind above 0.
            if (_bossSet || kind <= 0 || _c == null) return;
            _bossSet = true;
            BossKind = kind;
            // Multiplies the existing local scale rather than setting it, which is why the
            // once-only guard matters.
            transform.localScale *= UpiornyGonRules.BossScaleFor(kind, Tier);
            _c.m_name = UpiornyGonRules.BossName(kind);
            // Health is multiplied by a factor that depends on both kind and tier.
            _c.m_health *= UpiornyGon594Rules.BossHealth(kind, Tier);
            s_bosses.Add(_c);
            // Boss status is tracked in s_bosses, while the game's own m_boss flag is cleared.
            _c.m_boss = false;
            // Kind 1 has sword items stripped from its equipment lists.
            if (kind == 1) Unsword(_c as Humanoid);
        }

        /// <summary>
        /// True only for one-handed, two-handed, left two-handed weapons and bows; null objects,
        /// missing ItemDrop or missing shared data give false.
        /// </summary>
        static Boolean IsWeapon(GameObject go)
        {
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
            var type = drop.m_itemData.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || type == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>
        /// Keeps entries whose name passes UpiornyGonRules.NoSword and drops null entries; a null
        /// array is returned unchanged, otherwise a new array.
        /// </summary>
        static GameObject[] Keep(GameObject[] items)
        {
            if (items == null) return items;
            var kept = new List<GameObject>();
            foreach (var go in items)
                if (go != null && UpiornyGonRules.NoSword(go.name)) kept.Add(go);
            return kept.ToArray();
        }

        // Kościany Olbrzym dostaje wyposażenie bez miecza; gdy nie zostaje żadna broń, dostaje buławę.
        static void Unsword(Humanoid h)
        {
            try
            {
                if (h == null) return;
                var defaults = Keep(h.m_defaultItems);
                var randoms = Keep(h.m_randomWeapon);
                // Random sets that end up empty after filtering are dropped instead of kept as
                // empty sets.
                var sets = new List<Humanoid.ItemSet>();
                if (h.m_randomSets != null)
                {
                    foreach (var set in h.m_randomSets)
                    {
                        if (set == null) continue;
                        var items = Keep(set.m_items);
                        if (items.Length != 0) sets.Add(new Humanoid.ItemSet { m_name = set.m_name, m_items = items });
                    }
                }
                // armed becomes true if any weapon survives in the defaults, the random weapons or
                // any remaining set.
                var armed = false;
                foreach (var go in defaults) armed |= IsWeapon(go);
                foreach (var go in randoms) armed |= IsWeapon(go);
                foreach (var set in sets)
                    foreach (var go in set.m_items) armed |= IsWeapon(go);
                if (!armed)
                {
                    // Fallback mace looked up by prefab name and appended to the defaults only if
                    // it really is a weapon.
                    var mace = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("skeleton_mace") : null;
                    if (mace == null || !IsWeapon(mace))
                    {
                        MagiaLog.Once("gon.unsword", "[Upiorny Gon] brak broni bez miecza dla Kościanego Olbrzyma – zostaje wyposażenie z gry", BepInEx.Logging.LogLevel.Warning);
                        // Returning here skips the assignments below, so the humanoid keeps all of
                        // its original lists.
                        return;
                    }
                    defaults = new List<GameObject>(defaults) { mace }.ToArray();
                }
                // The three lists are replaced together, so the equipment change is all or
                // nothing.
                h.m_defaultItems = defaults;
                h.m_randomWeapon = randoms;
                h.m_randomSets = sets.ToArray();
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.Unsword", e); }
        }

        /// <summary>
        /// The Awake and UpdateAI patches are required: without them nothing else is patched and
        /// Patched stays false. The remaining patches are optional, and each one that is missing is
        /// logged once.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            try
            {
                var awake = AccessTools.DeclaredMethod(typeof(Character), "Awake");
                var updateAi = AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI");
                if (awake == null || updateAi == null)
                {
                    MagiaLog.Once("gon.patch", "[Upiorny Gon] brak Character.Awake lub MonsterAI.UpdateAI – upiory nie będą chodzić po wodzie", BepInEx.Logging.LogLevel.Warning);
                    return;
                }
                h.Patch(awake, postfix: new HarmonyMethod(typeof(UpiornyGonWalker), nameof(PostAwake)));
                h.Patch(updateAi, postfix: new HarmonyMethod(typeof(UpiornyGonWalker), nameof(PostUpdateAI)));
                Patched = true;

                var dropList = AccessTools.DeclaredMethod(typeof(CharacterDrop), "GenerateDropList");
                if (dropList != null)
                    h.Patch(dropList, postfix: new HarmonyMethod(typeof(UpiornyGonWalker), nameof(PostDropList)));
                else
                    MagiaLog.Once("gon.drops", "[Upiorny Gon] brak CharacterDrop.GenerateDropList – łupy stworów Gonu jak w grze", BepInEx.Logging.LogLevel.Warning);

                // The IsStatic check matches the postfix, which takes two Character arguments and
                // no instance.
                var isEnemy = AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) });
                if (isEnemy != null && isEnemy.IsStatic)
                    h.Patch(isEnemy, postfix: new HarmonyMethod(typeof(UpiornyGonWalker), nameof(PostIsEnemy)));
                else
                    MagiaLog.Once("gon.isenemy", "[Upiorny Gon] brak BaseAI.IsEnemy(Character, Character) – upiory atakują tylko zwykłych wrogów nieumarłych", BepInEx.Logging.LogLevel.Warning);

                // The overload is picked by its exact parameter types.
                var applyDamage = AccessTools.Method(typeof(Character), "ApplyDamage",
                    new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) });
                if (applyDamage != null)
                    h.Patch(applyDamage, prefix: new HarmonyMethod(typeof(UpiornyGonWalker), nameof(PreApplyDamage)));
                else
                    MagiaLog.Once("gon.cap", "[Upiorny Gon] brak Character.ApplyDamage – boss bez limitu ciosu", BepInEx.Logging.LogLevel.Warning);

                // Separate try, so a missing field only disables forced targeting in LandHunt.
                try { s_target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); }
                catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.Apply#target", e); }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.Apply", e); }
        }

        /// <summary>
        /// Runs after every Character's Awake; players, characters without a valid ZNetView and
        /// characters without a positive zone start are skipped.
        /// </summary>
        static void PostAwake(Character __instance)
        {
            try
            {
                if (__instance == null || __instance is Player) return;
                var nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetLong(Prefix, 0L) <= 0L) return;
                Attach(__instance);
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.PostAwake", e); }
        }

        /// <summary>
        /// Idempotent: reuses an existing walker on the object and adds one only if missing; null
        /// gives null.
        /// </summary>
        internal static UpiornyGonWalker Attach(Character c)
        {
            if (c == null) return null;
            var w = c.GetComponent<UpiornyGonWalker>();
            if (w == null) w = c.gameObject.AddComponent<UpiornyGonWalker>();
            return w;
        }

        /// <summary>
        /// Zone tier from UpiornyGon.TierOf; stays 0 if that call throws.
        /// </summary>
        internal Int32 Tier { get; private set; }

        /// <summary>
        /// Order matters here: Tier must be known before the no-tame check and before SetupBoss,
        /// which scales by tier.
        /// </summary>
        void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            if (_c != null)
            {
                // No swimming but water is tolerated, so the body stays upright and the plate, not
                // swimming, carries it.
                _c.m_canSwim = false;
                _c.m_tolerateWater = true;
            }
            try { Tier = UpiornyGon.TierOf(_nv != null && _nv.IsValid() ? _nv.GetZDO() : null); }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.Tier", e); }
            // Added to All even without a Character; OnDestroy removes it.
            All.Add(this);
            if (_c != null)
            {
                s_gon.Add(_c);
                if (!UpiornyGonRules.AttackTames(Tier)) s_noTames.Add(_c);
            }
            try
            {
                // A missing mr_gon_boss value reads as 0, so SetupBoss returns without change.
                if (_nv != null && _nv.IsValid()) SetupBoss(_nv.GetZDO().GetInt("mr_gon_boss", 0));
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.SetupBoss", e); }
        }

        void Start()
        {
            try
            {
                // ZoneStart is read here rather than in Awake; until Start runs it stays 0.
                ZoneStart = _nv != null && _nv.IsValid() ? _nv.GetZDO().GetLong(Prefix, 0L) : 0L;
                // Only the owner of the network object switches its AI to hunting players.
                if (_ai != null && Owner) _ai.SetHuntPlayer(true);
                // Only bosses report their death to the zone.
                if (_c != null && BossKind > 0) _c.m_onDeath += OnBossDeath;
                var z = UpiornyGonZone.ByStart(ZoneStart);
                // The arrival note appears only for a local player within 200 m on XZ, and not
                // while the zone is retreating.
                if (BossKind > 0 && Player.m_localPlayer != null && z != null && z.Phase != UpiornyGonRules.Phase.Retreat
                    && Utils.DistanceXZ(Player.m_localPlayer.transform.position, transform.position) < 200f)
                    MagiaFlow549.Note("Z mgły wyłania się " + UpiornyGonRules.BossName(BossKind) + "!", 6f);
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.Start", e); }
        }

        /// <summary>
        /// Reads the private m_lastHit through Traverse; e.g. a 350.4 hit from a player gives "
        /// (ostatni cios: gracz &lt;name&gt;, 350 obrażeń)", and any exception gives an empty
        /// string.
        /// </summary>
        String KillerText()
        {
            try
            {
                var hit = _c != null ? Traverse.Create(_c).Field("m_lastHit").GetValue<HitData>() : null;
                var attacker = hit != null ? hit.GetAttacker() : null;
                // No hit gives the unknown text; a hit without an attacker is described by its hit
                // type.
                if (hit == null) return " (ostatni cios: nieznany)";
                var who = attacker != null
                    ? (attacker.IsPlayer() ? "gracz " + attacker.GetHoverName() : attacker.name.Replace("(Clone)", ""))
                    : "bez sprawcy – " + hit.m_hitType;
                return " (ostatni cios: " + who + ", " + hit.GetTotalDamage().ToString("0") + " obrażeń)";
            }
            catch (Exception e)
            {
                MagiaLog.Site("UpiornyGonWalker.KillerText", e);
                return "";
            }
        }

        void OnBossDeath()
        {
            try
            {
                if (_nv == null || !_nv.IsValid() || ZRoutedRpc.instance == null) return;
                // The zone object's ZDOID is stored on this creature; when none is stored, no RPC
                // is sent and the death is only logged.
                var zoneId = _nv.GetZDO().GetZDOID("mr_gon_zid");
                if (zoneId != ZDOID.None) ZRoutedRpc.instance.InvokeRoutedRPC(0L, zoneId, "MR_GonBossPokonany");
                try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.561: Upiorny Gon – " + UpiornyGonRules.BossName(BossKind) + " pokonany" + KillerText()); }
                catch (Exception le) { MagiaLog.Site("UpiornyGonWalker.OnBossDeath#log", le); }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.OnBossDeath", e); }
        }

        void OnDestroy()
        {
            // Unregisters from All and every static set so the patches stop treating the destroyed
            // character as Gon.
            All.Remove(this);
            if (_c != null)
            {
                s_gon.Remove(_c);
                s_noTames.Remove(_c);
                s_bosses.Remove(_c);
            }
            _plate.Destroy();
            try
            {
                var z = UpiornyGonZone.ByStart(ZoneStart);
                // The vanish effect plays only for a living walker removed while its zone is
                // retreating or over and close to the centre: radius 30 allows 34 m, and radius 2
                // allows 8 m because of the 4 m floor.
                if (z != null && _c != null && !_c.IsDead()
                    && (z.Phase == UpiornyGonRules.Phase.Retreat || z.Phase == UpiornyGonRules.Phase.Over)
                    && Utils.DistanceXZ(z.Center, transform.position) <= Mathf.Max(4f, z.Radius) + 4f)
                    UpiornyGon.VanishFx(transform.position);
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.OnDestroy", e); }
        }

        /// <summary>
        /// Gate for all simulation: only the ZDO owner moves, lifts or steers the creature.
        /// </summary>
        Boolean Owner => _nv != null && _nv.IsValid() && _nv.IsOwner();
        Boolean Flying => _c != null && _c.IsFlying();
        /// <summary>
        /// Counts walkers of the given zone whose character exists and is not dead.
        /// </summary>
        internal static Int32 Alive(Int64 zoneStart)
        {
            var n = 0;
            foreach (var w in All)
                if (w != null && w.ZoneStart == zoneStart && w._c != null && !w._c.IsDead()) n++;
            return n;
        }
        static Single WaterAt(Vector3 p) => MagiaWaterPlate.WaterAt(p);
        static Single GroundAt(Vector3 p) => MagiaWaterPlate.GroundAt(p);

        // Fizyka: nieumarły chodzi po tafli na płycie pod stopami i nie zanurza się.
        void FixedUpdate()
        {
            try
            {
                // Non-owners, flying or dead creatures hide the plate and get no lift.
                if (!Owner || _c == null || Flying || _c.IsDead()) { _plate.Hide(); return; }
                var p = transform.position;
                var y = WaterAt(p);
                var ground = GroundAt(p);
                var over = UpiornyGonRules.OverWater(y, ground);
                _over = over;
                if (!over) { _plate.Hide(); return; }
                // The plate sits 0.10 below the water surface; when NeedLift says so, the body is
                // lifted to 0.05 above it.
                var surface = new Vector3(p.x, y - 0.10f, p.z);
                _plate.Place(surface, PlateSize());
                // Keeps the local player from colliding with this plate.
                IgnoreLocalPlayer();
                if (UpiornyGonRules.NeedLift(p.y, y))
                {
                    transform.position = new Vector3(p.x, y + 0.05f, p.z);
                    var rb = GetComponent<Rigidbody>();
                    // Vertical velocity is cleared after the lift so the body does not keep
                    // falling through the plate.
                    if (rb != null) { var v = rb.velocity; v.y = 0f; rb.velocity = v; }
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.FixedUpdate", e); }
        }
        /// <summary>
        /// Plate width is 2.2 times the radius, clamped to 1.2..3.0: radius 0.5 gives 1.2, radius 1
        /// gives 2.2 and radius 2 gives 3.0. It falls back to 0.8 if GetRadius throws.
        /// </summary>
        Single PlateSize()
        {
            var s = 0.8f;
            try { s = Mathf.Clamp(_c.GetRadius() * 2.2f, 1.2f, 3.0f); }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.MakePlate", e); }
            return s;
        }
        void IgnoreLocalPlayer()
        {
            var player = Player.m_localPlayer;
            if (player == null || _plate.Collider == null || player == _ignored) return;
            _ignored = player;
            _plate.Ignore(player);
        }

        void Update()
        {
            try
            {
                // Steering is re-evaluated at most every 0.4 s, and only by the owner.
                if (!Owner || _c == null || _c.IsDead() || Time.time < _evalAt) return;
                _evalAt = Time.time + 0.4f;

                var z = UpiornyGonZone.ByStart(ZoneStart);
                var lost = false;
                // An Over zone counts as lost at once; a missing zone counts as lost only after 8
                // s. For example, if first seen missing at t=100, the creature is lost from about
                // t=108.4.
                if (z == null || z.Phase == UpiornyGonRules.Phase.Over)
                {
                    if (_lostSince < 0f) _lostSince = Time.time;
                    lost = z != null || Time.time - _lostSince > 8f;
                }
                else _lostSince = -1f;
                var goHome = z != null && z.Phase == UpiornyGonRules.Phase.Retreat;
                var center = z != null ? z.Center : transform.position;
                var dist = Utils.DistanceXZ(center, transform.position);
                // With no zone and the loss not yet confirmed, the game's own AI steers alone.
                Mode = (z == null && !lost)
                    ? UpiornyGonRules.Steer.Ai
                    : UpiornyGonRules.Mode(lost, goHome, _over || Flying, dist, z != null ? z.Radius : 0f);
                // Vanishing returns before the lease refresh, so a vanishing creature no longer
                // extends the zone.
                if (Mode == UpiornyGonRules.Steer.Vanish) { Vanish(); return; }

                // Żywy bot odnawia czas końca strefy w swoim ZDO.
                if (z != null && Time.time >= _leaseAt)
                {
                    _leaseAt = Time.time + LeaseEvery;
                    // Writes the end time as milliseconds 1200 s after now; e.g. NowSec 5000
                    // stores 6200000. A live creature refreshes it every 10 s.
                    _nv.GetZDO().Set("mr_odyn_end", (Int64)((UpiornyGon.NowSec() + 1200.0) * 1000.0));
                }

                // LandHunt may switch Mode to Hunt for a forced push.
                if (Mode == UpiornyGonRules.Steer.Hunt && z != null && !Flying) LandHunt(z);
                if (Mode == UpiornyGonRules.Steer.Flee) _goal = center;

                if (Mode == UpiornyGonRules.Steer.Advance && z != null)
                {
                    // Szarża idzie do najbliższego gracza w zasięgu, a bez niego w głąb lądu.
                    var closest = Player.GetClosestPlayer(transform.position, 70f);
                    // AdvanceGoal yields an XZ goal from the zone origin and target, plus the
                    // nearest player within 70 m when there is one; the current height is kept.
                    UpiornyGonRules.AdvanceGoal(z.Origin.x, z.Origin.z, z.Target.x, z.Target.z,
                        closest != null, closest != null ? closest.transform.position.x : 0f,
                        closest != null ? closest.transform.position.z : 0f, out var gx, out var gz);
                    _goal = new Vector3(gx, transform.position.y, gz);
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.Update", e); }
        }

        // Pościg na lądzie: wybór celu spoza Gonu i pchnięcie, gdy bot utknął lub cel jest daleko.
        void LandHunt(UpiornyGonZone zone)
        {
            // p is sampled once, so every distance in this pass uses the same position.
            var p = transform.position;
            var zoo = _ai != null ? ((BaseAI)_ai).GetTargetCreature() : null;
            // The AI's current target is dropped if it is dead or HuntOk rejects its distances to
            // the zone target and to this walker.
            if (zoo != null && (zoo.IsDead() || !UpiornyGonRules.HuntOk(
                    Utils.DistanceXZ(zoo.transform.position, zone.Target), Utils.DistanceXZ(zoo.transform.position, p))))
                zoo = null;
            if (zoo == null)
            {
                Character best = null; var bestD = Single.MaxValue;
                // Picks the nearest living enemy outside the Gon that passes HuntOk; on equal
                // distances the first one found stays.
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c == _c || c.IsDead() || s_gon.Contains(c)) continue;
                    if (!BaseAI.IsEnemy(_c, c)) continue;
                    // Duch i tryb lotu deweloperskiego to nie cel.
                    var ghost = c as Player;
                    if (ghost != null && (ghost.InGhostMode() || ghost.InDebugFlyMode())) continue;
                    var dist = Utils.DistanceXZ(c.transform.position, p);
                    if (dist >= bestD || !UpiornyGonRules.HuntOk(
                            Utils.DistanceXZ(c.transform.position, zone.Target), dist)) continue;
                    best = c; bestD = dist;
                }
                // The choice is written straight into MonsterAI's target field so the game AI
                // attacks it.
                if (best != null && _ai != null && s_target != null) { s_target(_ai) = best; Hunts++; }
                zoo = best;
            }
            _prey = zoo;
            // Stuck check every 1.5 s: moved is true when the walker shifted less than 0.7 units
            // since the previous check; e.g. a 0.5 shift gives 0.25 < 0.49, so true.
            if (Time.time >= _stuckAt)
            {
                var moved = (p - _lastPos).sqrMagnitude < 0.70f * 0.70f;
                _lastPos = p; _stuckAt = Time.time + 1.5f;
                // Strike reach: 3 plus both radii, e.g. 3 + 0.5 + 0.5 = 4.
                var pr = 3.0f + _c.GetRadius() + (zoo != null ? zoo.GetRadius() : 0f);
                UpiornyGonRules.InlandGoal(zone.Origin.x, zone.Origin.z, zone.Target.x, zone.Target.z, out var lx, out var lz);
                // When LandSteer answers Hunt, a 3 s push starts toward the prey, or toward the
                // inland point if there is none.
                if (UpiornyGonRules.LandSteer(zoo != null,
                        zoo != null ? Utils.DistanceXZ(zoo.transform.position, p) : 0f, pr, moved,
                        Utils.DistanceXZ(new Vector3(lx, 0f, lz), p)) == UpiornyGonRules.Steer.Hunt)
                { _pushUntil = Time.time + 3.0f; _goal = zoo != null ? zoo.transform.position : new Vector3(lx, p.y, lz); Pushes++; }
            }
            // During the push, Mode stays Hunt and the goal follows the moving prey.
            if (Time.time < _pushUntil)
            {
                if (_prey != null) _goal = _prey.transform.position;
                Mode = UpiornyGonRules.Steer.Hunt;
            }
        }

        void Vanish() => MagiaOwn.Destroy(gameObject);

        // Po AI gry: ucieczka, pościg i szarża nadpisują kierunek ruchu, chyba że cel jest w zasięgu ciosu.
        private static void PostUpdateAI(MonsterAI __instance, Boolean __result)
        {
            try
            {
                // Acts only when the game's UpdateAI returned true, and only for owned Gon
                // creatures.
                if (!__result || __instance == null) return;
                var w = __instance.GetComponent<UpiornyGonWalker>();
                if (w == null || w._c == null) return;
                if (!w.Owner) return;
                if (w.Mode == UpiornyGonRules.Steer.Flee) { w.Push(true); return; }
                if (w.Mode == UpiornyGonRules.Steer.Hunt)
                {
                    // Within strike reach the game's own attack movement is left in place.
                    if (w._prey != null && Utils.DistanceXZ(w._prey.transform.position, w.transform.position) <
                        3.0f + w._c.GetRadius() + w._prey.GetRadius()) return;
                    w.Push(true); return;
                }
                if (w.Mode == UpiornyGonRules.Steer.Advance && !w.Flying)
                {
                    var t = __instance.GetTargetCreature();
                    // While advancing, movement is overridden unless the AI's target is within 3
                    // plus this creature's radius.
                    if (t != null && Utils.DistanceXZ(t.transform.position, w.transform.position) <
                        3.0f + w._c.GetRadius()) return;
                    w.Push(true);
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.PostUpdateAI", e); }
        }

        void Push(Boolean run)
        {
            var d = _goal - transform.position; d.y = 0f;
            // Within 1 unit of the goal the creature stops instead of turning on a near-zero
            // vector.
            if (d.sqrMagnitude < 1f) { _c.SetMoveDir(Vector3.zero); return; }
            d.Normalize();
            _c.SetMoveDir(d);
            _c.SetRun(run);
            _c.SetLookDir(d);
        }

        /// <summary>
        /// Starts as Advance until the first Update chooses a mode.
        /// </summary>
        internal UpiornyGonRules.Steer Mode { get; private set; } = UpiornyGonRules.Steer.Advance;
        /// <summary>
        /// -1 means the zone is not currently missing or over.
        /// </summary>
        Single _lostSince = -1f;

        /// <summary>
        /// Every live walker; Alive scans it per zone.
        /// </summary>
        internal static readonly List<UpiornyGonWalker> All = new List<UpiornyGonWalker>();

        /// <summary>
        /// s_gon holds all Gon characters; s_noTames holds those whose tier forbids attacking
        /// tames; s_bosses holds bosses for the damage cap.
        /// </summary>
        static readonly HashSet<Character> s_gon = new HashSet<Character>();
        static readonly HashSet<Character> s_noTames = new HashSet<Character>();
        static readonly HashSet<Character> s_bosses = new HashSet<Character>();

        // Stwory Gonu nie atakują oswojonych, gdy poziom na to nie pozwala, i są wrogami stworów spoza Gonu.
        static void PostIsEnemy(Character a, Character b, ref Boolean __result)
        {
            try
            {
                // Without Gon creatures, with a missing side or with self-comparison, the game's
                // answer stands.
                if (s_gon.Count == 0 || a == null || b == null || a == b) return;
                // A no-tame Gon attacker facing a tamed creature outside the Gon gets the result
                // returned by GonEnemyTier instead of the game's answer.
                if (__result && s_noTames.Contains(a) && !s_gon.Contains(b) && b.IsTamed()) { __result = UpiornyGonRules.GonEnemyTier(true, true, false, false, true, false); TameSkips++; return; }
                if (__result) return;
                var ga = s_gon.Contains(a); var gb = s_gon.Contains(b);
                // Pairs that are both Gon or both outside keep the game's answer; only mixed pairs
                // that the game found friendly can turn hostile.
                if (ga == gb) return;
                var target = ga ? b : a;
                // The non-Gon side's boss status is passed to the rule.
                if (UpiornyGonRules.GonEnemy(false, ga, gb, target.IsBoss() || target.GetFaction() == Character.Faction.Boss)) { __result = true; EnemyFlips++; }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.PostIsEnemy", e); }
        }

        static void PostDropList(CharacterDrop __instance, ref List<KeyValuePair<GameObject, Int32>> __result)
        {
            try
            {
                if (__instance == null || __result == null) return;
                var w = __instance.GetComponent<UpiornyGonWalker>();
                if (w == null) return;
                if (w.BossKind > 0)
                {
                    // BossLoot receives the tier, a random roll and a check that each item name
                    // exists in ObjectDB.
                    var drops = UpiornyGonRules.BossLoot(w.Tier, UnityEngine.Random.value,
                        n => ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(n) != null);
                    var spawned = new List<KeyValuePair<GameObject, Int32>>();
                    var at = __instance.transform.position + Vector3.up;
                    foreach (var kv in drops)
                    {
                        var prefab = ObjectDB.instance.GetItemPrefab(kv.Key);
                        if (prefab == null) continue;
                        // Pojedyncze sztuki idą przez listę łupów, większe ilości jako osobne stosy.
                        if (kv.Value <= 1) spawned.Add(new KeyValuePair<GameObject, Int32>(prefab, 1));
                        else SpawnStack(prefab, kv.Value, at);
                    }
                    // The game's own list is discarded for bosses, even if nothing is returned.
                    __result = spawned;
                    BossLoots++;
                    try { MagiaRunicznaPlugin.Log?.LogInfo("0.40.565: Upiorny Gon – łupy bossa (poziom " + w.Tier + "): " + String.Join(", ",
                        drops.ConvertAll(kv => kv.Key + " ×" + kv.Value).ToArray())); }
                    catch (Exception le) { MagiaLog.Site("UpiornyGonWalker.PostDropList#log", le); }
                    return;
                }
                // Regular Gon creatures keep their loot only when the CreatureLoot roll passes;
                // otherwise they drop nothing.
                if (UpiornyGonRules.CreatureLoot(UnityEngine.Random.value)) LootKept++;
                else { __result = new List<KeyValuePair<GameObject, Int32>>(); LootSkipped++; }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.PostDropList", e); }
        }

        // Rozbicie na stosy po maxStackSize z rozrzutem wokół punktu.
        static void SpawnStack(GameObject prefab, Int32 count, Vector3 at)
        {
            try
            {
                // The guard allows at most 19 stacks: 250 items with stack size 50 gives 5 stacks,
                // but with stack size 1 only 19 items spawn.
                var left = count; var guard = 0;
                while (left > 0 && ++guard < 20)
                {
                    var go = UnityEngine.Object.Instantiate(prefab, at + UnityEngine.Random.insideUnitSphere * 0.5f,
                        Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                    var d = go.GetComponent<ItemDrop>();
                    // Stack size is at least 1, so left always decreases.
                    var max = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? Math.Max(1, d.m_itemData.m_shared.m_maxStackSize) : 1;
                    var st = Math.Min(left, max);
                    // Each spawned stack gets the current world level.
                    if (d != null) { d.m_itemData.m_worldLevel = (Byte)Game.m_worldLevel; d.SetStack(st); }
                    left -= st;
                }
            }
            catch (Exception e) { MagiaLog.Site("UpiornyGonWalker.SpawnStack", e); }
        }
    }
}

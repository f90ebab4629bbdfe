/*
 * Binds a spawned creature to the player who summoned it and drives its behaviour until it dies,
 * expires or is dismissed. Init runs on the casting peer and writes owner, kind, reserve, charge,
 * expiry and swarm anchor into the network object's ZDO; InitFromZdo rebuilds the same state on
 * other peers. Both add the instance to the static All registry, which the count, reserve and
 * command methods filter by owner and IsAlive. Update handles lifetime, dismissal requests, burden
 * adoption and the nature mark. Only on the peer owning the network view does it also run follow,
 * orbit, leash and hunt logic, steering MonsterAI partly through reflection on its private fields.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuneOfAlgiz
{
    // Komponent chowańca.
    public class AlgizFamiliar : MonoBehaviour
    {
        /// <summary>
        /// Registry of familiars on this peer, both cast locally and rebuilt from the network.
        /// Entries are added by Init/InitFromZdo and removed in OnDestroy and AbortSpawn, so they
        /// can be dead or released; every query checks IsAlive.
        /// </summary>
        internal static readonly List<AlgizFamiliar> All = new List<AlgizFamiliar>();

        /// <summary>
        /// Once true, Update exits at its first line and IsAlive is false, so the familiar drops
        /// out of every count and command.
        /// </summary>
        public bool Released;        // true po Dismiss (flaga lokalna)

        // Stan odczytany z ZDO (jeśli istnieje), inaczej z Init.
        public long OwnerPid;
        public string OwnerName;
        public SummonKind Kind;
        public float ReserveCost;
        public float CastCharge;     // 0..1 — siła czaru przy kontrakcie; z ZDO
        /// <summary>
        /// Absolute network time in milliseconds. A value of 0 or less means LifetimeExpired never
        /// fires and RemainingSeconds reports 0.
        /// </summary>
        public long ExpireMs;        // server time end (ms); z ZDO
        public Character Character;

        // ZDO
        public const string ZMarker = "ra_minion";
        public const string ZOwnerPid = "ra_owner_pid";
        public const string ZAnchor = "ra_anchor";   // Jeran: kotwica roju (Vector3)
        /// <summary>
        /// ReadAnchor treats swarm id 0 as "no anchor", so only non-zero swarm ids survive being
        /// rebuilt from the ZDO.
        /// </summary>
        public const string ZSwarm = "ra_swarm";    // Jeran: id roju (int)
        public bool HasAnchor;       // czy ten chowaniec jest trybem roju
        public Vector3 AnchorPos;    // punkt orbity (runa + ZDO)
        public int SwarmId;          // spójność roju
        /// <summary>
        /// Next Time.time at which TickLeash may run again; it limits leash checks to one every
        /// 0.25 s.
        /// </summary>
        private float _leashAt;      // throttling smyczy
        public const string ZReserve = "ra_reserve";
        public const string ZExpireMs = "ra_expire_ms";
        public const string ZKind = "ra_kind";
        public const string ZOwnerName = "ra_owner_name";
        public const string ZCharge = "ra_charge";
        /// <summary>
        /// Set by the owning peer in TryGainNatureMark; every peer polls it in Update to mirror the
        /// mark.
        /// </summary>
        private const string ZNature = "ra_naturemark";

        /// <summary>
        /// Burden handle given to MagiaEnergySummons. _burdenDone stops AdoptBurden retries, and
        /// _burdenRetry schedules the retries one second apart.
        /// </summary>
        private ZDOID _burdenUid;
        private bool _burdenDone;
        private float _burdenRetry;

        private MonsterAI _ai;
        private float _followRefresh;
        private Character _huntTarget;  // gonić konkretny cel
        // Tryb pogoni: na czas pogoni poszerzamy zasięgi AI, po pogoni przywracamy poprzednie.
        private bool _chaseWide;
        private float _oldView, _oldHear, _oldAlert, _oldChase, _oldAngle;
        private Vector3 _oldSpawn;
        /// <summary>
        /// Number of living familiars of the same owner at init time. Index 0 sits directly behind
        /// the owner in FormationPoint and gets no offset in SetMove.
        /// </summary>
        private int _formationIndex;   // kolejność spawnu przy tym samym właścicielu
        private float _teleportCooldown;
        private ZNetView _nview;
        /// <summary>
        /// True for instances rebuilt by InitFromZdo. It lets Update re-read the ZDO while OwnerPid
        /// is 0, and it limits the health changes non-authority copies make.
        /// </summary>
        private bool _fromNetwork;     // podniesiony przez ZDO, nie świeżo rzucony
        private float _nameRefresh;

        /// <summary>
        /// Used both as the AI's random move range and as the distance behind the owner in
        /// FormationPoint.
        /// </summary>
        private const float FollowComfort = 2.5f;
        private const float TeleportDist = 40f;

        /// <summary>
        /// Helper follow targets: _rallyGo for move orders, _orbitGo for bat orbits. Both are
        /// created on demand and destroyed in OnDestroy.
        /// </summary>
        private GameObject _rallyGo;
        private GameObject _orbitGo;
        private bool _moveOrder;
        private float _moveUntil;
        /// <summary>
        /// A move order holds for 45 s, and it breaks early once the owner is more than 35 m from
        /// the rally point.
        /// </summary>
        private const float RallyHoldSeconds = 45f;
        private const float RallyBreakDist = 35f;

        /// <summary>
        /// Time.time at which hurry ends; 0 means no hurry is active.
        /// </summary>
        private float _hurryUntil;
        private bool _natureMarked;
        private float _natureCheckAt;
        private bool _natureHpApplied;

        /// <summary>
        /// Init and InitFromZdo call this before adding the instance to All, so it counts the
        /// owner's other living familiars. The first familiar gets 0; with two already alive, the
        /// new one gets 2.
        /// </summary>
        private static int AssignFormationIndex(long pid)
        {
            int i = 0;
            for (int k = 0; k < All.Count; k++)
            {
                var f = All[k];
                if (f != null && f.IsAlive && f.OwnerPid == pid) i++;
            }
            return i;
        }

        // Sojusz
        private void ApplyAllegiance(Player owner)
        {
            if (Character == null) return;

            Character.m_faction = Character.Faction.Players;
            _lastShownSecs = -1;
            RefreshOverheadName(true);
            try { Character.SetTamed(true); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyAllegiance#1", e); }

            // Brak łupu po śmierci chowańca. Wyłączane konfigiem.
            if (RuneOfAlgizPlugin.DisableLoot.Value)
            {
                var drop = GetComponent<CharacterDrop>();
                if (drop != null) Destroy(drop);
            }

            // Stan: tylko host.
            if (_ai != null && HasNetAuthority)
            {
                try { _ai.SetHuntPlayer(false); } catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyAllegiance#2", e); }
                try
                {
                    // Writes the private random-move range by reflection; nothing is written if
                    // the field is missing.
                    var f = AccessTools.Field(typeof(BaseAI), "m_randomMoveRange");
                    if (f != null) f.SetValue(_ai, FollowComfort);
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyAllegiance#3", e); }
                // The follow target is cleared before it is set. With a null owner, such as one
                // not loaded on this peer, the familiar keeps no follow target until TickFollow
                // finds the owner.
                try { _ai.SetFollowTarget(null); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyAllegiance#4", e); }
                if (owner != null)
                {
                    try { _ai.SetFollowTarget(owner.gameObject); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyAllegiance#5", e); }
                }
            }

            try
            {
                // Gives all familiars of one owner the same private group string; owner id 42
                // gives "Algiz_42".
                var gf = AccessTools.Field(typeof(Character), "m_group");
                if (gf != null) gf.SetValue(Character, "Algiz_" + OwnerPid);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyAllegiance#6", e); }
        }

        /// <summary>
        /// Target maximum health comes from HpForCharge(kind, level of at least 1, charge). The
        /// authority peer and locally cast copies set it outright and refill health that is above
        /// the maximum or at 0 or below. Non-authority network copies lower the maximum only when
        /// it exceeds the target by more than 5% (target 200 acts only above 210). They then clamp
        /// current health to the maximum.
        /// </summary>
        private void ApplyHealthCap()
        {
            if (Character == null) return;
            try
            {
                int lvl = Mathf.Max(1, Character.GetLevel());
                float maxHealth = RuneOfAlgizPlugin.HpForCharge(Kind, lvl, CastCharge);
                if (HasNetAuthority || !_fromNetwork)
                {
                    Character.SetMaxHealth(maxHealth);
                    if (Character.GetHealth() > maxHealth || Character.GetHealth() <= 0f)
                        Character.SetHealth(maxHealth);
                }
                else
                {
                    if (Character.GetMaxHealth() > maxHealth * 1.05f)
                    {
                        try { Character.SetMaxHealth(maxHealth); }
                        catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyHealthCap#1", e); }
                    }
                    if (Character.GetHealth() > Character.GetMaxHealth())
                        Character.SetHealth(Character.GetMaxHealth());
                }
            }
            catch (Exception e)
            {
                RuneOfAlgizPlugin.Log.LogWarning("ApplyHealthCap: " + e.Message);
            }
        }

        /// <summary>
        /// The target is stored on every peer. Only the authority peer with an AI widens the ranges
        /// and pushes the target into MonsterAI. A null target only clears the field, and KeepHunt
        /// restores the ranges on a later frame.
        /// </summary>
        public void SetHunt(Character target)
        {
            _huntTarget = target;
            if (!HasNetAuthority || _ai == null || target == null) return;
            if (target != null) WidenChase();
            ApplyHunt();
        }

        /// <summary>
        /// Runs every authority frame from Update. It drops a target that is gone, dead or no
        /// longer a valid hostile for this owner, and restores the ranges. Otherwise it re-applies
        /// the widened ranges and the target each frame, overriding whatever the AI picked on its
        /// own.
        /// </summary>
        private void KeepHunt()
        {
            if (!HasNetAuthority || _ai == null) return;

            if (_huntTarget == null || _huntTarget.IsDead()
                || !MinionPackAI.IsValidHostile(_huntTarget, OwnerPid))
            {
                _huntTarget = null;
                RestoreChase();
                return;
            }
            WidenChase();
            ApplyHunt();
        }

        /// <summary>
        /// Callers reach this only with a non-null _huntTarget. It clears the follow target, then
        /// writes the private target, last known position and both timers by reflection. Resetting
        /// the timers to 0 and calling SetAlerted(true) puts the AI into an active chase of this
        /// creature.
        /// </summary>
        private void ApplyHunt()
        {
            try
            {
                try { _ai.SetFollowTarget(null); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyHunt#1", e); }
                var tf = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                if (tf != null) tf.SetValue(_ai, _huntTarget);

                var lkf = AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos");
                if (lkf != null) lkf.SetValue(_ai, _huntTarget.transform.position);

                var stf = AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature");
                if (stf != null) stf.SetValue(_ai, 0f);
                var utf = AccessTools.Field(typeof(MonsterAI), "m_unableToAttackTargetTimer");
                if (utf != null) utf.SetValue(_ai, 0f);

                AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) })
                    ?.Invoke(_ai, new object[] { true });
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyHunt#2", e); }
        }

        /// <summary>
        /// The radius is max(20, OrderReach()), so 80 with the default reach. The first call saves
        /// the current values, using 30/20/90/20/30 when a field is missing or not a float. Every
        /// call then sets view, hearing, alert and chase distance to that radius, the view angle to
        /// 360, and moves the spawn point to the familiar's current position.
        /// </summary>
        private void WidenChase()
        {
            float r = Mathf.Max(20f, OrderReach());
            if (!_chaseWide)
            {
                _oldView = ReadAi(typeof(BaseAI), "m_viewRange", 30f);
                _oldHear = ReadAi(typeof(BaseAI), "m_hearRange", 20f);
                _oldAngle = ReadAi(typeof(BaseAI), "m_viewAngle", 90f);
                _oldAlert = ReadAi(typeof(MonsterAI), "m_alertRange", 20f);
                _oldChase = ReadAi(typeof(MonsterAI), "m_maxChaseDistance", 30f);
                var sf = AccessTools.Field(typeof(BaseAI), "m_spawnPoint");
                if (sf != null)
                {
                    try { _oldSpawn = (Vector3)sf.GetValue(_ai); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.L581", e); _oldSpawn = transform.position; }
                }
                _chaseWide = true;
            }

            WriteAi(typeof(BaseAI), "m_viewRange", r);
            WriteAi(typeof(BaseAI), "m_hearRange", r);
            WriteAi(typeof(BaseAI), "m_viewAngle", 360f);
            WriteAi(typeof(MonsterAI), "m_alertRange", r);
            WriteAi(typeof(MonsterAI), "m_maxChaseDistance", r);

            var spf = AccessTools.Field(typeof(BaseAI), "m_spawnPoint");
            if (spf != null)
            {
                try { spf.SetValue(_ai, transform.position); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.WidenChase#1", e); }
            }
        }

        // Zweżenie dystansów do Init-base.
        private void RestoreChase()
        {
            // Does nothing unless WidenChase ran. The flag is cleared before the saved values are
            // written back.
            if (!_chaseWide || _ai == null) return;
            _chaseWide = false;
            WriteAi(typeof(BaseAI), "m_viewRange", _oldView);
            WriteAi(typeof(BaseAI), "m_hearRange", _oldHear);
            WriteAi(typeof(BaseAI), "m_viewAngle", _oldAngle);
            WriteAi(typeof(MonsterAI), "m_alertRange", _oldAlert);
            WriteAi(typeof(MonsterAI), "m_maxChaseDistance", _oldChase);
            var sf = AccessTools.Field(typeof(BaseAI), "m_spawnPoint");
            if (sf != null)
            {
                try { sf.SetValue(_ai, _oldSpawn); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.RestoreChase#1", e); }
            }
        }

        /// <summary>
        /// Reflective float read from _ai; it returns the fallback when the field is missing, is
        /// not a float, or the read throws.
        /// </summary>
        private float ReadAi(Type type, string field, float fallback)
        {
            try
            {
                var f = AccessTools.Field(type, field);
                if (f != null && f.FieldType == typeof(float)) return (float)f.GetValue(_ai);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ReadAi#1", e); }
            return fallback;
        }

        /// <summary>
        /// Reflective float write; a missing or non-float field is skipped without a log entry.
        /// </summary>
        private void WriteAi(Type type, string field, float value)
        {
            try
            {
                var f = AccessTools.Field(type, field);
                if (f != null && f.FieldType == typeof(float)) f.SetValue(_ai, value);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.WriteAi#1", e); }
        }

        /// <summary>
        /// Drops the alert state, and clears the private creature target when it is empty, not a
        /// Character, or dead.
        /// </summary>
        private void ClearAlertIfIdle()
        {
            if (_ai == null || !HasNetAuthority) return;
            try
            {
                if (((BaseAI)_ai).IsAlerted())
                {
                    AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) })
                        ?.Invoke(_ai, new object[] { false });
                }
                var tf = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                if (tf != null)
                {
                    var c = tf.GetValue(_ai) as Character;
                    if (c == null || c.IsDead()) tf.SetValue(_ai, null);
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ClearAlertIfIdle#1", e); }
        }

        /// <summary>
        /// Called every 0.5 s on the authority peer, and skipped while a live hunt target exists. A
        /// move order wins while under 45 s old and within 35 m of the owner. Anchored bats then
        /// orbit the anchor without teleporting. Anything else more than 40 m away teleports to its
        /// formation point, at most once per 2.5 s. Unanchored bats then orbit the owner, and the
        /// rest follow the owner.
        /// </summary>
        private void TickFollow()
        {
            if (_ai == null || !HasNetAuthority) return;
            if (_huntTarget != null && !_huntTarget.IsDead()) return;

            Player owner = FindOwner();
            if (owner == null) return;

            Vector3 ownerPos = owner.transform.position;
            float dist = Vector3.Distance(transform.position, ownerPos);

            if (_moveOrder)
            {
                bool timeOut = Time.time > _moveUntil;
                bool strayed = _rallyGo != null && Vector3.Distance(_rallyGo.transform.position, ownerPos) > RallyBreakDist;
                // A missing rally object also ends the move order.
                if (!timeOut && !strayed && _rallyGo != null)
                {
                    try { _ai.SetFollowTarget(_rallyGo); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/AlgizFamiliar.TickFollow#1", e); }
                    return;
                }
                _moveOrder = false; // wystarczy: wraca do Follow(gracz)
            }

            if (Kind == SummonKind.Bat && HasAnchor)
            {
                FollowOrbit(owner);
                ClearAlertIfIdle();
                return;
            }

            if (dist > TeleportDist && _teleportCooldown <= 0f)
            {
                Vector3 dest = FormationPoint(owner);
                SoftTeleport(dest);
                // The cooldown is counted down by Update only on the authority peer.
                _teleportCooldown = 2.5f;
            }

            if (Kind == SummonKind.Bat)
            {
                FollowOrbit(owner);
                ClearAlertIfIdle();
                return;
            }

            try { _ai.SetFollowTarget(owner.gameObject); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/AlgizFamiliar.TickFollow#2", e); }

            if (_huntTarget == null || _huntTarget.IsDead() || !MinionPackAI.IsValidHostile(_huntTarget, OwnerPid))
            {
                ClearAlertIfIdle();
            }
        }

        /// <summary>
        /// Creates the orbit target on first use, moves it, then points the AI at it. The owner can
        /// be null when called from TickLeash; MoveOrbit returns early for unanchored bats in that
        /// case.
        /// </summary>
        private void FollowOrbit(Player owner)
        {
            if (_orbitGo == null) _orbitGo = new GameObject("Algiz_BatOrbit");
            MoveOrbit(owner);
            try { _ai.SetFollowTarget(_orbitGo); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.FollowOrbit#1", e); }
        }

        /// <summary>
        /// idx is this bat's position among living bats with the same owner and SwarmId, in All
        /// order, and count is their total. With three such bats, where this one is second, idx is
        /// 1 and count is 3. The centre is the anchor if set, otherwise the owner. Time.time keeps
        /// the point moving between calls.
        /// </summary>
        private void MoveOrbit(Player owner)
        {
            if (_orbitGo == null || (owner == null && !HasAnchor)) return;
            int count = 0, idx = 0;
            foreach (var f in All)
            {
                if (f == null || !f.IsAlive || f.OwnerPid != OwnerPid) continue;
                if (f.Kind != SummonKind.Bat || f.SwarmId != SwarmId) continue;
                if (f == this) idx = count;
                count++;
            }
            _orbitGo.transform.position =
                BatSwarm.OrbitPoint(HasAnchor ? AnchorPos : owner.transform.position, idx, count, Time.time);
        }

        /// <summary>
        /// Index 0 sits at bearing 180 from the owner's forward, 2.5 m out. Odd indices subtract,
        /// even ones add 18 degrees per ring, where ring = (k+1)/2, capped at 55. For k = 3: 180 -
        /// 36 = 144. From k = 7 on, the offset reaches the 55 cap, so those points coincide. The
        /// point is dropped onto the ground from 6 m above, over a 20 m ray; with no hit, the
        /// owner's height is used.
        /// </summary>
        private Vector3 FormationPoint(Player owner)
        {
            float bearing = 180f;
            int k = _formationIndex;
            if (k > 0)
            {
                int sign = (k % 2 == 1) ? -1 : 1;      // 1→L, 2→R, 3→L, 4→R
                int ring = (k + 1) / 2;                // 1,1,2,2
                bearing = 180f + sign * Mathf.Min(55f, 18f * ring);
            }
            var dir = Quaternion.Euler(0f, bearing, 0f) * owner.transform.forward;
            Vector3 dest = owner.transform.position + dir.normalized * FollowComfort;
            if (Physics.Raycast(dest + Vector3.up * 6f, Vector3.down, out var hit, 20f,
                    MagiaRuniczna.MagiaCasterKit.GroundMask, QueryTriggerInteraction.Ignore))
                dest = hit.point + Vector3.up * 0.15f;
            else
                dest.y = owner.transform.position.y;
            return dest;
        }

        /// <summary>
        /// Moves both the transform and the rigidbody. The ZDO position is updated only by the
        /// network-view owner, so other peers pick up the new spot from it.
        /// </summary>
        private void SoftTeleport(Vector3 dest)
        {
            try
            {
                transform.position = dest;
                if (Character != null)
                {
                    var rb = Character.GetComponent<Rigidbody>();
                    if (rb != null) rb.position = dest;
                }
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    try { _nview.GetZDO().SetPosition(dest); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.SoftTeleport#1", e); }
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.SoftTeleport#2", e); }
        }

        /// <summary>
        /// Checks the local player first, then all loaded players; returns null when the owner is
        /// not present on this peer.
        /// </summary>
        private Player FindOwner()
        {
            var lp = Player.m_localPlayer;
            if (lp != null && lp.GetPlayerID() == OwnerPid) return lp;
            var all = Player.GetAllPlayers();
            foreach (var p in all)
                if (p != null && p.GetPlayerID() == OwnerPid) return p;
            return null;
        }

        // ====== Jeran MASTER2: kotwica roju (położenie runa + ZDO) ======

        public void PresetAnchor(Vector3 pos, int swarmId)
        {
            HasAnchor = true;
            AnchorPos = pos;
            SwarmId = swarmId;
        }

        private void WriteAnchor(ZDO zdo)
        {
            if (!HasAnchor) return;
            zdo.Set(ZAnchor, AnchorPos);
            zdo.Set(ZSwarm, SwarmId);
        }

        /// <summary>
        /// A missing anchor vector falls back to the current position.
        /// </summary>
        private void ReadAnchor(ZDO zdo)
        {
            int s = zdo.GetInt(ZSwarm, 0);
            if (s == 0) return;
            SwarmId = s;
            AnchorPos = zdo.GetVec3(ZAnchor, transform.position);
            HasAnchor = true;
        }

        /// <summary>
        /// Runs at most every 0.25 s for anchored bats on the authority peer. If the ordered hunt
        /// target, or the AI's own current target, lies outside the anchor's leash, both targets
        /// and the move order are dropped. The alert is cleared, the ranges are restored, and the
        /// bat returns to its orbit.
        /// </summary>
        private void TickLeash()
        {
            if (!HasNetAuthority || _ai == null || Time.time < _leashAt) return;
            _leashAt = Time.time + 0.25f;
            try
            {
                bool drift = (_huntTarget != null && !BatSwarm.InLeash(AnchorPos, _huntTarget.transform.position));
                var ctf = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                var cur = ctf != null ? ctf.GetValue(_ai) as Character : null;
                bool driftC = (cur != null && !BatSwarm.InLeash(AnchorPos, cur.transform.position));
                if (!drift && !driftC) return;

                _huntTarget = null;
                _moveOrder = false;
                if (ctf != null) ctf.SetValue(_ai, null);
                AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) })
                    ?.Invoke(_ai, new object[] { false });
                RestoreChase();
                FollowOrbit(FindOwner());
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.TickLeash#1", e); }
        }

        /// <summary>
        /// Living, anchored bats of one owner and swarm, in registry order.
        /// </summary>
        internal static List<AlgizFamiliar> SwarmOf(long pid, int swarmId)
        {
            var res = new List<AlgizFamiliar>();
            foreach (var f in All)
            {
                if (f == null || !f.IsAlive) continue;
                if (f.Kind != SummonKind.Bat || !f.HasAnchor) continue;
                if (f.OwnerPid != pid || f.SwarmId != swarmId) continue;
                res.Add(f);
            }
            return res;
        }

        private void Start()
        {
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Algiz, null, 0);
        }

        internal MonsterAI PackAi => _ai;

        /// <summary>
        /// A released familiar counts as not alive even while its character still stands.
        /// </summary>
        public bool IsAlive => Character != null && !Character.IsDead() && !Released;

        public bool HasNatureMark => _natureMarked;

        /// <summary>
        /// True only on the peer owning the network view. All AI steering and ZDO writes are gated
        /// on this.
        /// </summary>
        public bool HasNetAuthority => _nview != null && _nview.IsValid() && _nview.IsOwner();

        /// <summary>
        /// In energy-summons mode the reserve is tracked there, so this returns 0. Otherwise it
        /// sums ReserveCost over the owner's living familiars known on this peer, network copies
        /// included.
        /// </summary>
        public static float ReservedFor(long pid)
        {
            if (MagiaRuniczna.MagiaEnergySummons.On) return 0f; // rezerwa → burden w MagiaEnergySummons
            float sum = 0f;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var f = All[i];
                if (f == null || !f.IsAlive || f.OwnerPid != pid) continue;
                sum += f.ReserveCost;
            }
            return sum;
        }

        public static int CountFor(long pid) { return CountFor(pid, false); }

        public static int CountFor(long pid, bool withoutBats)
        {
            int n = 0;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var f = All[i];
                if (f == null || !f.IsAlive || f.OwnerPid != pid) continue;
                if (withoutBats && f.Kind == SummonKind.Bat) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Example: 5 familiars in total and 3 that are not bats give 2 bats.
        /// </summary>
        internal static int BatsFor(long pid)
        {
            return CountFor(pid, false) - CountFor(pid, true);
        }

        public static Dictionary<SummonKind, int> CountByKind(long pid)
        {
            var map = new Dictionary<SummonKind, int>();
            // Every kind is pre-seeded with 0, so callers can index any kind without a missing-key
            // exception.
            foreach (SummonKind k in System.Enum.GetValues(typeof(SummonKind))) map[k] = 0;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                var f = All[i];
                if (f == null || !f.IsAlive || f.OwnerPid != pid) continue;
                map[f.Kind]++;
            }
            return map;
        }

        private static float OrderReach()
        {
            // Falls back to 80 m while the config entry is not bound.
            return RuneOfAlgizPlugin.OrderReachMeters == null
                ? 80f : RuneOfAlgizPlugin.OrderReachMeters.Value;
        }

        /// <summary>
        /// The dismissal request is processed first because it can release the familiar mid-frame.
        /// A dead or missing character releases the reserve once. Burden adoption retries each
        /// second, and the overhead name refreshes every 0.25 s. On expiry only the authority
        /// dismisses, while other peers just skip the rest of the frame. The nature-mark mirror
        /// runs on every peer; everything after the authority check runs only on the owning peer.
        /// </summary>
        private void Update()
        {
            if (Released) return;
            TickDismissRequest();
            if (Released) return;
            if (Character == null || Character.IsDead())
            {
                Released = true;
                ReleaseReserve();
                return;
            }

            // Network copies keep re-reading the ZDO each frame while OwnerPid is still 0.
            if (_fromNetwork && OwnerPid == 0 && _nview != null && _nview.IsValid())
                ReadZdo();

            if (!_burdenDone && Time.time >= _burdenRetry)
            {
                _burdenRetry = Time.time + 1f;
                AdoptBurden();
            }

            _nameRefresh -= Time.deltaTime;
            if (_nameRefresh <= 0f)
            {
                _nameRefresh = 0.25f;
                RefreshOverheadName();
            }
            if (LifetimeExpired()) { if (HasNetAuthority) Dismiss(); return; }

            if (!_natureMarked && _nview != null && _nview.IsValid())
            {
                try
                {
                    // Mirrors a mark set by the owning peer. ApplyNatureHpOnce leaves health alone
                    // on non-authority network copies, while speeds and visuals still apply
                    // locally.
                    if (_nview.GetZDO().GetBool(ZNature, false))
                    {
                        EnsureBaseSpeeds();
                        _natureMarked = true;
                        ApplyNatureHpOnce();
                        ApplyCombinedSpeeds();
                        try { NatureMarkVfx.Ensure(this); }
                        catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/AlgizFamiliar.Update#1", e); }
                        try { RefreshOverheadName(true); }
                        catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/AlgizFamiliar.Update#2", e); }
                    }
                }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfAlgiz/AlgizFamiliar.Update#3", e); }
            }

            if (!HasNetAuthority) return;

            if (!_natureMarked && Time.time >= _natureCheckAt)
            {
                _natureCheckAt = Time.time + 0.4f;
                TryGainNatureMark();
            }
            // Hurry expiry is checked here; ApplyHurrySpeeds(false) recomputes speeds without the
            // hurry multiplier.
            if (_hurryUntil > 0f && Time.time >= _hurryUntil)
            {
                _hurryUntil = 0f;
                ApplyHurrySpeeds(false);
            }

            if (_teleportCooldown > 0f) _teleportCooldown -= Time.deltaTime;
            _followRefresh -= Time.deltaTime;
            if (_followRefresh <= 0f)
            {
                _followRefresh = 0.5f;
                TickFollow();
            }

            // Keeps the orbit point moving between the 0.5 s follow ticks while the bat is neither
            // hunting nor under a move order.
            if (Kind == SummonKind.Bat && _orbitGo != null && !_moveOrder)
                if (_huntTarget == null || _huntTarget.IsDead()) MoveOrbit(FindOwner());

            if (Kind == SummonKind.Bat && HasAnchor) TickLeash();

            KeepHunt();

            if (_huntTarget != null)
            {
                // Unity's bool conversion also catches a target object that has already been
                // destroyed.
                if (_huntTarget.IsDead() || !(bool)_huntTarget) _huntTarget = null;
            }
        }

        /// <summary>
        /// In energy-summons mode the reserve is not released here, and only the Released flag is
        /// set.
        /// </summary>
        private void OnDestroy()
        {
            if (_rallyGo != null) Destroy(_rallyGo);
            if (_orbitGo != null) Destroy(_orbitGo);
            All.Remove(this);
            if (!Released && !MagiaRuniczna.MagiaEnergySummons.On)
                ReleaseReserve();
            Released = true;
        }

        /// <summary>
        /// The remaining time is rounded up, so 36.2 s shows as 37s; a marked familiar gets " +"
        /// after its name.
        /// </summary>
        public string NameWithLifetime()
        {
            int secs = Mathf.CeilToInt(RemainingSeconds());
            string nat = _natureMarked ? " +" : "";
            return SummonTypes.DisplayName(Kind) + nat + " " + secs.ToString() + "s";
        }

        /// <summary>
        /// Level 2 adds one star and level 3 or higher adds two. When OwnerText returns the literal
        /// "twój", the tag reads as the player's own familiar; otherwise it names the owner, and
        /// empty text adds no tag. The result looks like "&lt;name&gt; ★ 37s  ·  120/150 zdrowia".
        /// </summary>
        public string HudLabel()
        {
            int secs = Mathf.CeilToInt(RemainingSeconds());
            string stars = "";
            float hp = 0f, maxHp = 0f;
            try
            {
                int lvl = Character != null ? Character.GetLevel() : 1;
                if (lvl >= 3) stars = " ★★";
                else if (lvl == 2) stars = " ★";
                if (Character != null)
                {
                    hp = Character.GetHealth();
                    maxHp = Character.GetMaxHealth();
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.HudLabel#1", e); }
            string nat = _natureMarked ? " +" : "";
            string owner = MagiaRuniczna.MagiaAllyHud.OwnerText(0L, OwnerName);
            string oTag = owner.Length > 0
                ? "  <color=#7CFF8A>· " + (owner == "twój" ? "twój chowaniec" : "chowaniec " + owner) + "</color>"
                : "";
            return string.Format("{0}{1}{2} {3}s  ·  {4}/{5} zdrowia{6}",
                SummonTypes.DisplayName(Kind), stars, nat, secs,
                Mathf.CeilToInt(hp), Mathf.CeilToInt(maxHp), oTag);
        }

        private int _lastShownSecs = -1;

        /// <summary>
        /// Writes the overhead name only when the shown second changes, unless forced.
        /// </summary>
        private void RefreshOverheadName(bool force = false)
        {
            if (Character == null) return;
            int secs = Mathf.CeilToInt(RemainingSeconds());
            if (!force && secs == _lastShownSecs) return;
            _lastShownSecs = secs;
            Character.m_name = NameWithLifetime();
        }

        /// <summary>
        /// Used for a freshly cast summon on the casting peer. The formation index is taken before
        /// the instance joins All. WriteZdo runs before the allegiance and health steps so the
        /// shared state exists early, and it writes only if this peer owns the view. The charge is
        /// clamped to 0..1, and the lifetime is at least 1 s.
        /// </summary>
        public void Init(Player owner, SummonKind kind, float duration, float reserve,
                         float charge = 0f)
        {
            _fromNetwork = false;
            OwnerPid = owner.GetPlayerID();
            OwnerName = owner.GetPlayerName();
            Kind = kind;
            ReserveCost = reserve;
            CastCharge = Mathf.Clamp01(charge);
            ExpireMs = NetExpireMs(duration);
            Character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            _formationIndex = AssignFormationIndex(OwnerPid);
            if (!All.Contains(this)) All.Add(this);
            WriteZdo();
            EnsureDismissRpc();
            MagiaRuniczna.MagiaSummonPatches.ClampEitr(owner);
            ApplyAllegiance(owner);
            ApplyHealthCap();
            AdoptBurden();
        }

        /// <summary>
        /// Used for copies that arrive over the network. Without a valid network view it logs and
        /// returns before registering. The owner may be null here, which leaves the familiar
        /// without a follow target for now.
        /// </summary>
        public void InitFromZdo()
        {
            _fromNetwork = true;
            _nview = GetComponent<ZNetView>();
            Character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            if (_nview == null || !_nview.IsValid()) { RuneOfAlgizPlugin.Log.LogWarning("InitFromZdo: brak ZNetView."); return; }
            ReadZdo();
            EnsureDismissRpc();
            _formationIndex = AssignFormationIndex(OwnerPid);
            if (!All.Contains(this)) All.Add(this);

            var owner = FindOwner();
            ApplyAllegiance(owner);
            ApplyHealthCap();
            if (owner != null && owner == Player.m_localPlayer)
                MagiaRuniczna.MagiaSummonPatches.ClampEitr(owner);
            AdoptBurden();
        }

        /// <summary>
        /// Works only in energy-summons mode, with a positive reserve, a known owner and a valid
        /// view. The first call that finds a local player marks the work done, but only the owner's
        /// own peer registers the burden; a null ZDO re-arms the retry. The callback lets the
        /// energy system dismiss the familiar and learn whether that succeeded. A true return from
        /// Adopt dismisses it at once.
        /// </summary>
        private void AdoptBurden()
        {
            if (!MagiaRuniczna.MagiaEnergySummons.On) return;
            if (ReserveCost <= 0f || OwnerPid == 0 || _nview == null || !_nview.IsValid()) return;
            var lp = Player.m_localPlayer;
            if (lp == null) return;
            _burdenDone = true;
            if (lp.GetPlayerID() != OwnerPid) return;
            var zdo = _nview.GetZDO();
            if (zdo == null) { _burdenDone = false; return; }
            _burdenUid = zdo.m_uid;
            if (MagiaRuniczna.MagiaEnergySummons.Adopt(_burdenUid, OwnerPid, ReserveCost, ZMarker,
                ZExpireMs, ExpireMs,
                () =>
                {
                    if (this == null || Released) return false;
                    Dismiss();
                    return Released;
                }))
            {
                Dismiss();
            }
        }

        /// <summary>
        /// Example: network time 1000.5 s and duration 60 give 1060500 ms. Durations below 1 s
        /// count as 1, and a missing ZNet counts time from 0.
        /// </summary>
        private static long NetExpireMs(float durationSeconds)
        {
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            return (long)((now + Mathf.Max(1f, durationSeconds)) * 1000d);
        }

        /// <summary>
        /// Only the view owner writes. ForceSendZDO asks for the updated data to go out to peers
        /// immediately.
        /// </summary>
        private void WriteZdo()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            try
            {
                var zdo = _nview.GetZDO();
                zdo.Set(ZOwnerPid, OwnerPid);
                zdo.Set(ZReserve, ReserveCost);
                zdo.Set(ZExpireMs, ExpireMs);
                zdo.Set(ZKind, (int)Kind);
                zdo.Set(ZCharge, CastCharge);
                if (!string.IsNullOrEmpty(OwnerName)) zdo.Set(ZOwnerName, OwnerName);
                zdo.Set(ZMarker, true);
                WriteAnchor(zdo);
                try { ZDOMan.instance?.ForceSendZDO(zdo.m_uid); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.WriteZdo#1", e); }
            }
            catch (Exception e) { RuneOfAlgizPlugin.Log.LogWarning("WriteZdo AlgizFamiliar: " + e.Message); }
        }

        /// <summary>
        /// Each value falls back to the current field when the key is missing. A kind outside 0..5
        /// keeps the previous kind, and an empty owner name never replaces a known one.
        /// </summary>
        private void ReadZdo()
        {
            if (_nview == null || !_nview.IsValid()) return;
            var zdo = _nview.GetZDO();
            OwnerPid = zdo.GetLong(ZOwnerPid, OwnerPid);
            ReserveCost = zdo.GetFloat(ZReserve, ReserveCost);
            ExpireMs = zdo.GetLong(ZExpireMs, ExpireMs);
            int ki = zdo.GetInt(ZKind, (int)Kind);
            if (ki >= 0 && ki <= 5) Kind = (SummonKind)ki;
            CastCharge = Mathf.Clamp01(zdo.GetFloat(ZCharge, CastCharge));
            ReadAnchor(zdo);
            try
            {
                string on = zdo.GetString(ZOwnerName, OwnerName ?? "");
                if (!string.IsNullOrEmpty(on)) OwnerName = on;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ReadZdo#1", e); }
        }

        public const string RpcDismiss = "RoAlgiz_Dismiss";
        /// <summary>
        /// _dismissRetryAt limits dismissal RPCs to one per second of unscaled time.
        /// </summary>
        private bool _dismissRpcReady;
        private bool _dismissRequested;
        private float _dismissRetryAt;

        /// <summary>
        /// Registers the RPC once per instance, and only once the network view is valid.
        /// </summary>
        private void EnsureDismissRpc()
        {
            try
            {
                if (_dismissRpcReady || _nview == null || !_nview.IsValid()) return;
                _nview.Register(RpcDismiss, new Action<long>(RPC_Dismiss));
                _dismissRpcReady = true;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.EnsureDismissRpc#1", e); }
        }

        /// <summary>
        /// Only the network-view owner acts, and only when the sender controls the familiar's
        /// owning character.
        /// </summary>
        private void RPC_Dismiss(long sender)
        {
            if (!HasNetAuthority) return;
            if (!MagiaRuniczna.MagiaPeerIdentity.ControlsCharacter(sender, OwnerPid)) return;
            DismissAuthoritative();
        }

        /// <summary>
        /// Releases the familiar and takes it out of the registry without destroying the game
        /// object.
        /// </summary>
        internal void AbortSpawn()
        {
            Released = true;
            ReleaseReserve();
            All.Remove(this);
        }

        /// <summary>
        /// The view owner dismisses directly. Other peers record a request, try once now, and
        /// Update keeps retrying through TickDismissRequest.
        /// </summary>
        public void Dismiss()
        {
            if (Released) return;
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                _dismissRequested = true;
                TickDismissRequest();
                return;
            }
            DismissAuthoritative();
        }

        private void TickDismissRequest()
        {
            if (!_dismissRequested || Released) return;
            if (_nview == null || !_nview.IsValid()) return;
            // A missing marker counts as still active. A false marker means the owner has already
            // dismissed it, so this peer only releases locally.
            if (!_nview.GetZDO().GetBool(ZMarker, true)) { Released = true; ReleaseReserve(); return; }
            // If ownership has moved to this peer, it dismisses directly instead of sending an
            // RPC.
            if (_nview.IsOwner()) { DismissAuthoritative(); return; }
            long hostUid = _nview.GetZDO().GetOwner();
            // A ZDO owner of 0 leaves nobody to send to, so the request waits for a later frame.
            if (hostUid == 0 || Time.unscaledTime < _dismissRetryAt) return;
            _dismissRetryAt = Time.unscaledTime + 1f;
            try { EnsureDismissRpc(); _nview.InvokeRPC(hostUid, RpcDismiss); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.DismissRequest", e); }
        }

        /// <summary>
        /// Released is set first, so re-entry returns at once. The marker is set false so other
        /// peers stop their requests. The character is killed by setting health to 0. If that
        /// throws, or the character is already dead or missing, the network object is destroyed
        /// instead.
        /// </summary>
        private void DismissAuthoritative()
        {
            if (Released) return;
            Released = true;
            ReleaseReserve();
            try
            {
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                    _nview.GetZDO().Set(ZMarker, false);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.DismissAuthoritative#1", e); }
            if (Character != null && !Character.IsDead())
            {
                try { Character.SetHealth(0f); }
                catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.L678", e); DestroyAuthoritative(); }
            }
            else DestroyAuthoritative();
        }

        /// <summary>
        /// Prefers ZNetScene.Destroy for the networked object, and falls back to a plain Unity
        /// Destroy.
        /// </summary>
        private void DestroyAuthoritative()
        {
            try
            {
                if (ZNetScene.instance != null && gameObject != null)
                    ZNetScene.instance.Destroy(gameObject);
                else Destroy(gameObject);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.L693", e); Destroy(gameObject); }
        }

        /// <summary>
        /// In energy mode the burden handle is returned instead. Otherwise ReserveCost is zeroed
        /// before anything else, so a second call returns early, and the owner's eitr is clamped
        /// again on the owner's peer.
        /// </summary>
        private void ReleaseReserve()
        {
            if (MagiaRuniczna.MagiaEnergySummons.On)
            {
                MagiaRuniczna.MagiaEnergySummons.ReleaseUid(_burdenUid);
                return;
            }
            if (ReserveCost <= 0f) return;
            float r = ReserveCost;
            ReserveCost = 0f;
            var lp = Player.m_localPlayer;
            if (lp != null && lp.GetPlayerID() == OwnerPid) MagiaRuniczna.MagiaSummonPatches.ClampEitr(lp);
            RuneOfAlgizPlugin.Log.LogInfo($"Zwolniono rezerwę {r:0} Eitr ({SummonTypes.DisplayName(Kind)}).");
        }

        /// <summary>
        /// Example: ExpireMs 1060500 and now 1030000 ms give 30.5 s; the result is never negative.
        /// </summary>
        public float RemainingSeconds()
        {
            if (ExpireMs <= 0 || ZNet.instance == null) return 0f;
            double now = ZNet.instance.GetTimeSeconds() * 1000d;
            return Mathf.Max(0f, (float)((ExpireMs - now) / 1000d));
        }

        private bool LifetimeExpired()
        {
            if (ExpireMs <= 0) return false;
            if (ZNet.instance == null) return false;
            double now = ZNet.instance.GetTimeSeconds() * 1000d;
            return now >= ExpireMs;
        }

        /// <summary>
        /// The target is marked and the defence order is placed before the hostility check, so both
        /// happen even for a target the familiars will not attack. Every living familiar of the
        /// owner then drops its move order and hunts; SetHunt acts fully only on the authority
        /// peer.
        /// </summary>
        public static void CommandAttack(long pid, Character target)
        {
            if (target == null) return;
            try { MagiaRuniczna.MagiaAggressorTracker.MarkOrdered(target, pid); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.CommandAttack#1", e); }
            MagiaRuniczna.MagiaSummonDefense.Order(target, pid);
            if (!MinionPackAI.IsValidHostile(target, pid)) return;
            foreach (var f in All)
            {
                if (f == null || !f.IsAlive || f.OwnerPid != pid) continue;
                f.ClearMove(); // atak > ruch
                f.SetHunt(target);
            }
        }

        /// <summary>
        /// The count includes familiars on peers without authority, where SetMove does nothing.
        /// </summary>
        public static int CommandMove(long pid, Vector3 point, Vector3 facing)
        {
            int n = 0;
            foreach (var f in All)
            {
                if (f == null || !f.IsAlive || f.OwnerPid != pid) continue;
                f.SetMove(point, facing);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Index 0 goes exactly to the point. Other indices sit 1.4 m away in the facing direction,
        /// rotated by index × 72 degrees; index 1 is at 72, and index 5 wraps to 360, the unrotated
        /// facing. A facing of near-zero length falls back to world forward.
        /// </summary>
        public void SetMove(Vector3 point, Vector3 facing)
        {
            if (!HasNetAuthority || _ai == null) return;
            _huntTarget = null;
            try
            {
                var tf = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                if (tf != null) tf.SetValue(_ai, null);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.SetMove#1", e); }
            if (_rallyGo == null) _rallyGo = new GameObject("Algiz_Rally");
            Vector3 offset = Vector3.zero;
            if (_formationIndex > 0)
            {
                float ang = _formationIndex * 72f;
                offset = Quaternion.Euler(0f, ang, 0f) * (facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward) * 1.4f;
            }
            _rallyGo.transform.position = point + offset;
            _moveOrder = true; _moveUntil = Time.time + RallyHoldSeconds;
            try { _ai.SetFollowTarget(_rallyGo); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.SetMove#2", e); }
        }

        public void ClearMove()
        {
            _moveOrder = false; // wraca do Follow(owner) w TickFollow
        }

        /// <summary>
        /// A shared buffer, so only the first 16 hits of a cast are considered.
        /// </summary>
        private static readonly RaycastHit[] s_aimHits = new RaycastHit[16];

        /// <summary>
        /// Casts from the camera over max(4, maxDist) + 2 metres, so maxDist 3 gives 6. It keeps
        /// the closest hit that is not the asking player, and returns a familiar only if that hit
        /// belongs to one that is alive and owned by this player; a closer wall or creature blocks
        /// it.
        /// </summary>
        public static AlgizFamiliar FindNearbyOwned(Player p, float maxDist)
        {
            if (p == null) return null;
            long pid = p.GetPlayerID();
            try
            {
                if (GameCamera.instance == null) return null;
                float dist = Mathf.Max(4f, maxDist) + 2f;
                int n = Physics.RaycastNonAlloc(GameCamera.instance.transform.position, GameCamera.instance.transform.forward,
                    s_aimHits, dist, ~0, QueryTriggerInteraction.Ignore);
                Collider best = null;
                float bestDist = float.PositiveInfinity;
                for (int i = 0; i < n; i++)
                {
                    var c = s_aimHits[i].collider;
                    if (c == null || s_aimHits[i].distance >= bestDist) continue;
                    if (c.GetComponentInParent<Player>() == p) continue;
                    best = c;
                    bestDist = s_aimHits[i].distance;
                }
                var f = best != null ? best.GetComponentInParent<AlgizFamiliar>() : null;
                if (f != null && f.IsAlive && f.OwnerPid == pid) return f;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.FindNearbyOwned#1", e); }
            return null;
        }

        /// <summary>
        /// A value of -1 means the base speeds are not captured yet. They are captured once, so
        /// multipliers always scale the originals and never compound.
        /// </summary>
        private float _baseWalk = -1f, _baseRun = -1f, _baseSpeed = -1f;
        private float _hurryMul = 1f;

        public static int CommandHurry(long pid, float seconds, float mul)
        {
            int n = 0;
            foreach (var f in All)
            {
                if (f == null || !f.IsAlive || f.OwnerPid != pid) continue;
                f.BeginHurry(seconds, mul);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Called from Update every 0.4 s on the authority peer. The ZDO must still show the
        /// familiar as active and owned by the same player. The owner must have a Jeran zone
        /// containing the familiar and must pay the mark's cost. After that the mark raises health
        /// and speed, and it is written to the ZDO so other peers mirror it.
        /// </summary>
        public void TryGainNatureMark()
        {
            if (_natureMarked || Character == null || !IsAlive) return;
            if (OwnerPid == 0) return;
            if (!MagiaRuniczna.MagiaSynergy.AlgizJeranEnabled()) return;
            try
            {
                if (_nview == null || !_nview.IsValid()) return;
                var zdo = _nview.GetZDO();
                if (zdo == null || !zdo.GetBool(ZMarker, false)) return;
                if (zdo.GetLong(ZOwnerPid, 0L) != OwnerPid) return;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.L237", e); return; }
            if (!MagiaRuniczna.MagiaSynergy.OwnerHasJeranZone(OwnerPid)) return;
            if (!MagiaRuniczna.MagiaSynergy.PointInOwnerJeran(OwnerPid, transform.position)) return;
            if (!MagiaRuniczna.MagiaSynergy.TrySpendOwnerJeranForNatureMark(OwnerPid, transform.position)) return;

            EnsureBaseSpeeds();
            _natureMarked = true;
            ApplyNatureHpOnce();
            ApplyCombinedSpeeds();
            try
            {
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                    _nview.GetZDO().Set(ZNature, true);
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.TryGainNatureMark#1", e); }
            float hp = MagiaRuniczna.MagiaSynergy.AlgizJeranHpMul != null ? MagiaRuniczna.MagiaSynergy.AlgizJeranHpMul.Value : 1.25f;
            float spd = MagiaRuniczna.MagiaSynergy.AlgizJeranSpeedMul != null ? MagiaRuniczna.MagiaSynergy.AlgizJeranSpeedMul.Value : 1.15f;
            RuneOfAlgizPlugin.Log.LogInfo($"Algiz+Jeran: pieczęć natury na własnego chowańca {Kind} (HP ×{hp:0.00} / prędkość ×{spd:0.00} do śmierci)");
            try { NatureMarkVfx.Ensure(this); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.TryGainNatureMark#2", e); }
            try { MagiaRuniczna.MagiaHintHud.Set("algiz.naturemark", "<color=#7ecf6a>Więź Algiz+Jeran:</color> pieczęć natury (+25% zdrowia, +15% prędkość)", 80f); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.TryGainNatureMark#3", e); }
            try { RefreshOverheadName(true); }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.TryGainNatureMark#4", e); }
        }

        /// <summary>
        /// The multiplier defaults to 1.25 and is clamped to 1..2; a value of about 1 just marks
        /// the step done. The health ratio is kept, so 150/200 with 1.25 becomes 187.5/250, with at
        /// least 1 health. Non-authority network copies only set the flag.
        /// </summary>
        private void ApplyNatureHpOnce()
        {
            if (_natureHpApplied || Character == null) return;
            float mul = MagiaRuniczna.MagiaSynergy.AlgizJeranHpMul == null
                ? 1.25f : MagiaRuniczna.MagiaSynergy.AlgizJeranHpMul.Value;
            mul = Mathf.Clamp(mul, 1f, 2f);
            if (mul <= 1.001f) { _natureHpApplied = true; return; }
            try
            {
                if (!HasNetAuthority && _fromNetwork) { _natureHpApplied = true; return; }
                float maxHp = Character.GetMaxHealth();
                float hp = Character.GetHealth();
                float newMax = Mathf.Max(1f, maxHp * mul);
                float ratio = maxHp > 0.01f ? hp / maxHp : 1f;
                Character.SetMaxHealth(newMax);
                Character.SetHealth(Mathf.Clamp(newMax * ratio, 1f, newMax));
                _natureHpApplied = true;
            }
            catch (Exception e)
            {
                RuneOfAlgizPlugin.Log.LogWarning("ApplyNatureHpOnce: " + e.Message);
            }
        }

        private void EnsureBaseSpeeds()
        {
            if (Character == null || _baseWalk >= 0f) return;
            try
            {
                _baseWalk = Character.m_walkSpeed;
                _baseRun = Character.m_runSpeed;
                _baseSpeed = Character.m_speed;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.EnsureBaseSpeeds#1", e); }
        }

        /// <summary>
        /// Speeds are the base values times the nature and active hurry multipliers. Example: run 6
        /// × 1.15 × 1.5 = 10.35.
        /// </summary>
        private void ApplyCombinedSpeeds()
        {
            if (Character == null || _baseWalk < 0f) return;
            try
            {
                float natMul = _natureMarked ? (MagiaRuniczna.MagiaSynergy.AlgizJeranSpeedMul == null
                    ? 1.15f : MagiaRuniczna.MagiaSynergy.AlgizJeranSpeedMul.Value) : 1f;
                float rush = _hurryUntil > Time.time ? _hurryMul : 1f;
                float mul = natMul * rush;
                Character.m_walkSpeed = _baseWalk * mul;
                Character.m_runSpeed = _baseRun * mul;
                Character.m_speed = _baseSpeed * mul;
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.ApplyCombinedSpeeds#1", e); }
        }

        /// <summary>
        /// The multiplier is clamped to 1.1..2.5, so 3 becomes 2.5, and the duration is at least 1
        /// s. Only the authority peer applies hurry; Update ends it.
        /// </summary>
        private void BeginHurry(float seconds, float mul)
        {
            if (Character == null || !HasNetAuthority) return;
            try
            {
                if (_baseWalk < 0f)
                {
                    _baseWalk = Character.m_walkSpeed;
                    _baseRun = Character.m_runSpeed;
                    _baseSpeed = Character.m_speed;
                }
            }
            catch (Exception e) { MagiaRuniczna.MagiaLog.Site("AlgizFamiliar.L336", e); return; }
            EnsureBaseSpeeds();
            _hurryMul = Mathf.Clamp(mul, 1.1f, 2.5f);
            _hurryUntil = Time.time + Mathf.Max(1f, seconds);
            ApplyCombinedSpeeds();
        }

        /// <summary>
        /// With on false, hurry ends now and speeds drop back to the base values with only the
        /// nature multiplier.
        /// </summary>
        private void ApplyHurrySpeeds(bool on)
        {
            if (!on) _hurryUntil = 0f;
            ApplyCombinedSpeeds();
        }
    }
}

/*
 * Turns a spawned creature into a player-owned summon that follows its owner in formation, walks
 * to ordered points, hunts ordered targets and expires on a timer. The creator calls Init, and
 * other peers call InitFromZdo. Owner, kind, charge, level, reserve and expiry are stored in the
 * creature's ZDO so every peer can rebuild and count them. Only the ZNetView owner steers the
 * MonsterAI, teleports, gains the war mark and dismisses. Non-owners mirror the name, speeds and
 * war-mark effects, and send dismiss requests by RPC. The static All list is the shared registry
 * that the counting and command methods walk.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// <summary>
    /// Przywołaniec runy: idzie za graczem, staje w formacji, rusza do punktu rozkazu
    /// i atakuje na polecenie. Autorytet ma właściciel ZNetView (ZNetView.IsOwner).
    /// </summary>
    public class DanceMinion : MonoBehaviour
    {
        /// <summary>
        /// Keys for this summon's ZDO. WriteZdo writes all of them, ReadZdo reads them back, and
        /// ZMarker doubles as the "still active" flag that DismissAuthoritative sets to false.
        /// </summary>
        public const string ZMarker = "rdm_minion";
        public const string ZOwnerPid = "rdm_owner_pid";
        public const string ZReserve = "rdm_reserve";
        public const string ZExpireMs = "rdm_expire_ms";
        public const string ZKind = "rdm_kind";
        public const string ZOwnerName = "rdm_owner_name";
        public const string ZCharge = "rdm_charge";
        public const string ZLevel = "rdm_level";

        /// <summary>
        /// Player ID of the owner. 0 means unknown, and then Update re-reads the ZDO, while
        /// TryGainWarMark and AdoptBurden do nothing.
        /// </summary>
        public long OwnerPid;
        public string OwnerName;
        public SummonKind Kind;
        /// <summary>
        /// Eitr held in reserve while this summon lives. ReleaseReserve zeroes it, so the reserve
        /// is freed at most once.
        /// </summary>
        public float ReserveCost;
        /// <summary>
        /// Spell charge, kept in 0..1 by both Init and ReadZdo. It feeds the health formulas in
        /// ApplyHealthCap.
        /// </summary>
        public float CastCharge;
        /// <summary>
        /// Cast level, clamped to 1..4 on both the local path and the network path.
        /// </summary>
        public int CastLevel = 1;
        /// <summary>
        /// Czas wygaśnięcia przywołania w ms (ta sama skala co ZNet.GetTimeSeconds()*1000).
        /// Jest w ZDO, więc każdy peer odlicza lokalnie od własnego zegara.
        /// </summary>
        public long ExpireMs;
        public Character Character;
        /// <summary>
        /// Set once the summon is dismissed or dead. Update, Dismiss and DismissAuthoritative all
        /// stop early on it, so the release runs only once.
        /// </summary>
        public bool Released;

        private ZNetView _nview;
        /// <summary>
        /// True on peers that built this summon from the ZDO. It makes ApplyHealthCap less forceful
        /// and lets Update re-read the ZDO while OwnerPid is still 0.
        /// </summary>
        private bool _fromNetwork;

        /// <summary>
        /// Countdown in seconds to the next TickFollow, which Update resets to 0.5.
        /// </summary>
        private float _followRefresh;
        /// <summary>
        /// Countdown to the next overhead-name check, reset to 0.25 s.
        /// </summary>
        private float _nameRefresh;
        /// <summary>
        /// Whole-second value last written into the name. -1 forces the next refresh to rewrite it.
        /// </summary>
        private int _lastShownSecs = -1;
        /// <summary>
        /// Target given by an attack order. Update and KeepHunt clear it once it is dead, destroyed
        /// or no longer hostile.
        /// </summary>
        private Character _huntTarget;

        internal MonsterAI PackAi => _ai;

        /// <summary>
        /// Gotowy do roboty: jest, żyje, nieodesłany.
        /// </summary>
        public bool IsAlive => Character != null && !Character.IsDead() && !Released;

        public bool HasWarMark => _warMarked;

        private MonsterAI _ai;

        /// <summary>
        /// Speeds taken from the Character before any multiplier. -1 means "not yet captured", and
        /// ApplyCombinedSpeeds does nothing until they are captured.
        /// </summary>
        private float _baseWalk = -1f, _baseRun = -1f, _baseSpeed = -1f;
        /// <summary>
        /// Time.time at which the hurry multiplier ends. 0 means no hurry is active.
        /// </summary>
        private float _hurryUntil;
        private float _hurryMul = 1f;

        /// <summary>
        /// True while the AI ranges are widened. While it is true, _old* hold the values
        /// RestoreChase writes back.
        /// </summary>
        private bool _chaseWide;
        private float _oldView;
        private float _oldHear;
        private float _oldAlert;
        private float _oldChase;
        private float _oldAngle;

        /// <summary>
        /// Distance behind the owner for formation points, in metres. It is also reused as the
        /// teleport cooldown in seconds and as the AI random-move range.
        /// </summary>
        private const float FollowComfort = 2.5f;
        /// <summary>
        /// When the owner is farther away than this, TickFollow jumps the summon to its formation
        /// point.
        /// </summary>
        private const float TeleportDist = 40f;
        /// <summary>
        /// Place in the formation, fixed when the summon is initialised. It is used by
        /// FormationPoint and SetMove.
        /// </summary>
        private int _formationIndex;
        private float _teleportCooldown;

        /// <summary>
        /// Empty GameObject that the AI follows during a move order. SetMove creates it lazily and
        /// OnDestroy destroys it.
        /// </summary>
        private GameObject _rallyGo;
        private bool _moveOrder;
        private float _moveUntil;
        /// <summary>
        /// A move order is held for this many seconds. It is dropped early if the owner gets
        /// farther than RallyBreakDist from the rally point.
        /// </summary>
        private const float RallyHoldSeconds = 45f;
        private const float RallyBreakDist = 35f;

        public const string RpcDismiss = "RoDM_Dismiss";
        /// <summary>
        /// The dismiss RPC is registered once per instance. The flag stops EnsureDismissRpc from
        /// registering it again.
        /// </summary>
        private bool _dismissRpcReady;
        /// <summary>
        /// Set by Dismiss on a peer without authority. TickDismissRequest then keeps retrying until
        /// the summon is released.
        /// </summary>
        private bool _dismissRequested;
        private float _dismissRetryAt;

        public bool HasNetAuthority =>
            _nview != null && _nview.IsValid() && _nview.IsOwner();

        /// <summary>
        /// Ile Eitr w rezerwie jest zajęte przez przywołańce gracza.
        /// </summary>
        public static float ReservedFor(long pid)
        {
            // In energy mode the cost is tracked by MagiaEnergySummons, so the Eitr reserve
            // reports zero.
            if (MagiaEnergySummons.On) return 0f; // w trybie energii nic nie rezerwuje
            float sum = 0f;
            // Only living summons of this player are summed. Dead or released ones stop counting
            // before OnDestroy runs. For example, two live summons with ReserveCost 20 and 35 give
            // 55.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                DanceMinion m = All[i];
                if (m == null || !m.IsAlive) continue;
                if (m.OwnerPid != pid) continue;
                sum += m.ReserveCost;
            }
            return sum;
        }

        /// <summary>
        /// Number of living summons that belong to the player. Dead and released summons are
        /// skipped the same way as in ReservedFor.
        /// </summary>
        public static int CountFor(long pid)
        {
            int n = 0;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                DanceMinion m = All[i];
                if (m == null || !m.IsAlive) continue;
                if (m.OwnerPid != pid) continue;
                n++;
            }
            return n;
        }

        public static Dictionary<SummonKind, int> CountByKind(long pid)
        {
            var d = new Dictionary<SummonKind, int>();
            // Every SummonKind is seeded with 0, so callers get an entry for each kind even with
            // no summons. The later increment therefore never misses a key.
            foreach (SummonKind k in Enum.GetValues(typeof(SummonKind))) d[k] = 0;
            for (int i = All.Count - 1; i >= 0; i--)
            {
                DanceMinion m = All[i];
                if (m == null || !m.IsAlive) continue;
                if (m.OwnerPid != pid) continue;
                d[m.Kind]++;
            }
            return d;
        }

        /// <summary>
        /// Registry of every initialised summon on this peer, regardless of owner. Init and
        /// InitFromZdo add to it, and OnDestroy removes from it.
        /// </summary>
        internal static readonly List<DanceMinion> All = new List<DanceMinion>();

        /// <summary>
        /// Reach of commands in metres. It is 80 when the config entry is missing.
        /// </summary>
        private static float OrderReach()
        {
            if (RuneOfDanceMacabrePlugin.OrderReachMeters == null) return 80f;
            return RuneOfDanceMacabrePlugin.OrderReachMeters.Value;
        }

        private void Update()
        {
            // TickDismissRequest can set Released itself, which is why Released is checked both
            // before and after it.
            if (Released) return;
            TickDismissRequest();
            if (Released) return;

            if (Character == null || Character.IsDead())
            {
                // A missing or dead body ends the summon on every peer and frees the reserve
                // without a network round-trip.
                Released = true;
                ReleaseReserve();
                return;
            }

            // A network summon can arrive before its ZDO data. While OwnerPid is still 0 the ZDO
            // is read again every frame.
            if (_fromNetwork && OwnerPid == 0L &&
                _nview != null && _nview.IsValid())
                ReadZdo();

            // AdoptBurden is retried once per second until it marks itself done, for example once
            // the local player exists.
            if (!_burdenDone && Time.time >= _burdenRetry)
            {
                _burdenRetry = Time.time + 1f;
                AdoptBurden();
            }

            _nameRefresh -= Time.deltaTime;
            // Runs 4 times per second. RefreshOverheadName only rewrites the name when the
            // whole-second count changes.
            if (_nameRefresh <= 0f)
            {
                _nameRefresh = 0.25f;
                RefreshOverheadName(false);
            }

            if (LifetimeExpired())
            {
                // Each peer sees the expiry from the ZDO time, but only the authority dismisses.
                // Other peers just stop running the summon's logic.
                if (HasNetAuthority) Dismiss();
                return;
            }

            if (!_warMarked && _nview != null && _nview.IsValid())
            {
                try
                {
                    // Every peer mirrors the war mark from the ZDO flag, applying the same speed
                    // multiplier, effect and name marker as the owner did.
                    if (_nview.GetZDO().GetBool(ZWar, false))
                    {
                        EnsureBaseSpeeds();
                        _warMarked = true;
                        ApplyCombinedSpeeds();
                        try { WarMarkVfx.Ensure(this); }
                        catch (Exception ex) { MagiaLog.Site("RuneOfDanceMacabre/DanceMinion.Update#1", ex); }
                        try { RefreshOverheadName(true); }
                        catch (Exception ex) { MagiaLog.Site("RuneOfDanceMacabre/DanceMinion.Update#2", ex); }
                    }
                }
                catch (Exception ex) { MagiaLog.Site("RuneOfDanceMacabre/DanceMinion.Update#3", ex); }
            }

            // Everything below drives the AI and runs only on the owner of the ZNetView.
            if (!HasNetAuthority) return;

            if (!_warMarked && Time.time >= _warCheckAt)
            {
                // Checks for gaining the war mark are throttled to every 0.4 s.
                _warCheckAt = Time.time + 0.4f;
                TryGainWarMark();
            }

            // When the hurry time is up, speeds are recomputed without the hurry multiplier.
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

            // Cel rozkazu jest podtrzymywany co klatkę — patrz KeepHunt.
            KeepHunt();
            // The implicit Unity bool also catches a target whose object was destroyed but whose
            // reference is not yet null.
            if (_huntTarget != null && (_huntTarget.IsDead() || !_huntTarget))
                _huntTarget = null;
        }

        private void OnDestroy()
        {
            // The rally object is not parented to the summon, so it has to be destroyed here.
            if (_rallyGo != null) Destroy(_rallyGo);
            All.Remove(this);
            // If the object goes away without a dismiss, the Eitr reserve is still freed. In
            // energy mode this is skipped.
            if (!Released && !MagiaEnergySummons.On)
                ReleaseReserve();
            // Prevents any later call from releasing again.
            Released = true;
        }

        /// <summary>
        /// Ustawia cel rozkazu: poszerza pościg i od razu wymusza atak na ten cel.
        /// </summary>
        public void SetHunt(Character target)
        {
            // The target is stored even without authority, but only the authority widens ranges
            // and pushes it into the AI.
            _huntTarget = target;
            if (!HasNetAuthority || _ai == null || target == null) return;
            WidenChase();
            ApplyHunt();
        }

        /// <summary>
        /// Trzyma cel rozkazu: dopóki jest żywy i wrogi, wymuszaj polowanie;
        /// gdy nie — zdejmij cel i przywróć zwykły zasięg pościgu.
        /// </summary>
        private void KeepHunt()
        {
            // Called every frame by Update on the authority. Re-applying the target each frame
            // keeps the AI's own targeting from replacing it.
            if (!HasNetAuthority || _ai == null) return;

            // Once the target dies or stops being hostile to OwnerPid, the AI ranges go back to
            // their saved values.
            if (_huntTarget == null
                || _huntTarget.IsDead()
                || !MinionPackAI.IsValidHostile(_huntTarget, OwnerPid))
            {
                _huntTarget = null;
                RestoreChase();
                return;
            }

            WidenChase();

            ApplyHunt();
        }

        private void ApplyHunt()
        {
            try
            {
                // The follow target is cleared first so the AI stops walking after the owner or a
                // rally point and commits to combat.
                try { _ai.SetFollowTarget(null); }
                catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyHunt#1", ex); }
                // Private MonsterAI fields are written through reflection. A field that cannot be
                // found is skipped, and the rest are still applied.
                FieldInfo fTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                if (fTarget != null)
                    fTarget.SetValue(_ai, _huntTarget);
                FieldInfo fLast = AccessTools.Field(typeof(MonsterAI), "m_lastKnownTargetPos");
                if (fLast != null)
                    fLast.SetValue(_ai, _huntTarget.transform.position);
                // Zero sense time and zero "unable to attack" time make the AI treat the target as
                // just seen and reachable.
                FieldInfo fSense = AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature");
                if (fSense != null)
                    fSense.SetValue(_ai, 0f); // świeżo widziany
                FieldInfo fStuck = AccessTools.Field(typeof(MonsterAI), "m_unableToAttackTargetTimer");
                if (fStuck != null)
                    fStuck.SetValue(_ai, 0f);
                var setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                if (setAlerted != null)
                    setAlerted.Invoke(_ai, new object[] { true });
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyHunt#2", ex); }
        }

        // Widzenie, słyszenie, alarm i maks. pościg rosną do zasięgu rozkazu;
        // stare wartości są zapamiętywane i wracają w RestoreChase.
        private void WidenChase()
        {
            // The range is at least 20 m. For example, an order reach of 15 gives 20, and the
            // default 80 gives 80.
            float wide = Mathf.Max(20f, OrderReach());
            // The originals are saved only on the first widen. Because KeepHunt calls this every
            // frame, saving each time would overwrite the originals with widened values.
            if (!_chaseWide)
            {
                // The second argument is the fallback value used when a field is missing or is not
                // a float.
                _oldView = ReadAi(typeof(BaseAI), "m_viewRange", 30f);
                _oldHear = ReadAi(typeof(BaseAI), "m_hearRange", 20f);
                _oldAngle = ReadAi(typeof(BaseAI), "m_viewAngle", 90f);
                _oldAlert = ReadAi(typeof(MonsterAI), "m_alertRange", 20f);
                _oldChase = ReadAi(typeof(MonsterAI), "m_maxChaseDistance", 30f);
                FieldInfo fSp = AccessTools.Field(typeof(BaseAI), "m_spawnPoint");
                if (fSp != null)
                {
                    // If the spawn point cannot be read, the current position becomes the value
                    // RestoreChase puts back.
                    try { _oldSpawn = (Vector3)fSp.GetValue(_ai); }
                    catch (Exception ex) { MagiaLog.Site("DanceMinion.L543", ex); _oldSpawn = transform.position; }
                }
                _chaseWide = true;
            }
            WriteAi(typeof(BaseAI), "m_viewRange", wide);
            WriteAi(typeof(BaseAI), "m_hearRange", wide);
            // A full 360° view lets the target be seen from any direction.
            WriteAi(typeof(BaseAI), "m_viewAngle", 360f);
            WriteAi(typeof(MonsterAI), "m_alertRange", wide);
            WriteAi(typeof(MonsterAI), "m_maxChaseDistance", wide);
            // Punkt spawnu przesuwany na bieżącą pozycję, żeby AI nie zawracało do starego.
            FieldInfo fSpawn = AccessTools.Field(typeof(BaseAI), "m_spawnPoint");
            if (fSpawn != null)
            {
                try { fSpawn.SetValue(_ai, transform.position); }
                catch (Exception ex) { MagiaLog.Site("DanceMinion.WidenChase#1", ex); }
            }
        }

        private void RestoreChase()
        {
            // Does nothing unless WidenChase ran since the last restore, so calling it while idle
            // is harmless.
            if (!_chaseWide || _ai == null) return;
            _chaseWide = false;
            WriteAi(typeof(BaseAI), "m_viewRange", _oldView);
            WriteAi(typeof(BaseAI), "m_hearRange", _oldHear);
            WriteAi(typeof(BaseAI), "m_viewAngle", _oldAngle);
            WriteAi(typeof(MonsterAI), "m_alertRange", _oldAlert);
            WriteAi(typeof(MonsterAI), "m_maxChaseDistance", _oldChase);
            FieldInfo fSp = AccessTools.Field(typeof(BaseAI), "m_spawnPoint");
            if (fSp != null)
            {
                try { fSp.SetValue(_ai, _oldSpawn); }
                catch (Exception ex) { MagiaLog.Site("DanceMinion.RestoreChase#1", ex); }
            }
        }

        /// <summary>
        /// Reads a float field of the AI by name. It returns fallback if the field is missing, is
        /// not a float, or cannot be read.
        /// </summary>
        private float ReadAi(Type type, string name, float fallback)
        {
            try
            {
                FieldInfo f = AccessTools.Field(type, name);
                if (f != null && f.FieldType == typeof(float))
                    return (float)f.GetValue(_ai);
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.ReadAi#1", ex); }
            return fallback;
        }

        /// <summary>
        /// Writes a float field of the AI by name. A missing or non-float field is skipped
        /// silently, and errors are only logged.
        /// </summary>
        private void WriteAi(Type type, string name, float value)
        {
            try
            {
                FieldInfo f = AccessTools.Field(type, name);
                if (f != null && f.FieldType == typeof(float))
                    f.SetValue(_ai, value);
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.WriteAi#1", ex); }
        }

        /// <summary>
        /// Bez celu rozkazu: zdejmij alarm i martwy cel, żeby szkielet nie stał w gotowości bez powodu.
        /// </summary>
        private void ClearAlertIfIdle()
        {
            if (_ai == null || !HasNetAuthority) return;
            try
            {
                // SetAlerted is not public here, so it is called by reflection in both directions.
                if (_ai.IsAlerted())
                {
                    var setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new Type[] { typeof(bool) });
                    if (setAlerted != null) setAlerted.Invoke(_ai, new object[] { false });
                }
                FieldInfo fTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                if (fTarget != null)
                {
                    Character t = fTarget.GetValue(_ai) as Character;
                    // A live target that the AI picked up by itself is left in place. Only a null
                    // or dead target is cleared.
                    if (t == null || t.IsDead()) fTarget.SetValue(_ai, null);
                }
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.ClearAlertIfIdle#1", ex); }
        }

        private void TickFollow()
        {
            if (_ai == null || !HasNetAuthority) return;
            // Przy żywym celu rozkazu walka toczy się w KeepHunt.
            if (_huntTarget != null && !_huntTarget.IsDead()) return;
            Player owner = FindOwner();
            if (owner == null) return;

            Vector3 ownerPos = owner.transform.position;
            float dist = Vector3.Distance(transform.position, ownerPos);
            // An active move order overrides following until it runs out (45 s) or the owner is
            // more than 35 m from the rally point.
            if (_moveOrder)
            {
                bool expired = Time.time > _moveUntil;
                bool swayed = _rallyGo != null
                    && Vector3.Distance(_rallyGo.transform.position, ownerPos) > RallyBreakDist;
                if (!expired && !swayed && _rallyGo != null)
                {
                    try { _ai.SetFollowTarget(_rallyGo); }
                    catch (Exception ex) { MagiaLog.Site("RuneOfDanceMacabre/DanceMinion.TickFollow#1", ex); }
                    return;
                }
                // An expired, broken or rally-less order falls through to normal following in this
                // same tick.
                _moveOrder = false;
            }
            // Example: at 50 m from the owner with the cooldown spent, the summon jumps behind the
            // owner, and it can jump again only after 2.5 s of cooldown.
            if (dist > TeleportDist && _teleportCooldown <= 0f)
            {
                Vector3 dest = FormationPoint(owner);
                SoftTeleport(dest);
                _teleportCooldown = FollowComfort;
            }

            try { _ai.SetFollowTarget(owner.gameObject); }
            catch (Exception ex) { MagiaLog.Site("RuneOfDanceMacabre/DanceMinion.TickFollow#2", ex); }

            // With no valid hunt target, leftover alert state is cleared so the summon does not
            // idle in combat stance.
            if (_huntTarget == null || _huntTarget.IsDead()
                || !MinionPackAI.IsValidHostile(_huntTarget, OwnerPid))
                ClearAlertIfIdle();
        }

        private Vector3 FormationPoint(Player owner)
        {
            // Index 0 stands directly behind the owner. Odd indices go to one side, even ones to
            // the other, 18° more per ring and at most 55°. For example: 1 → 162°, 2 → 198°, 3 →
            // 144°, 4 → 216°.
            float angle = 180f;
            int i = _formationIndex;
            if (i > 0)
            {
                int side = (i % 2 == 1) ? -1 : 1;
                int ring = (i + 1) / 2;
                angle = 180f + side * Mathf.Min(55f, 18f * ring);
            }
            Vector3 dir = Quaternion.Euler(0f, angle, 0f) * owner.transform.forward;
            Vector3 p = owner.transform.position + dir.normalized * FollowComfort;
            // The ground is found by casting from 6 m above down 20 m. If the cast misses, the
            // owner's height is used.
            if (Physics.Raycast(p + Vector3.up * 6f, Vector3.down, out RaycastHit hit,
                20f, MagiaCasterKit.GroundMask, QueryTriggerInteraction.Ignore))
                p = hit.point + Vector3.up * 0.15f;
            else
                p.y = owner.transform.position.y;
            return p;
        }

        /// <summary>Skok tylko u właściciela; pozycja w ZDO niesie korektę innym.</summary>
        private void SoftTeleport(Vector3 dest)
        {
            try
            {
                // The transform and the rigidbody are both moved, so physics does not pull the
                // body back to its old position.
                transform.position = dest;
                if (Character != null)
                {
                    Rigidbody rb = Character.GetComponent<Rigidbody>();
                    if (rb != null) rb.position = dest;
                }
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                {
                    try { _nview.GetZDO().SetPosition(dest); }
                    catch (Exception ex) { MagiaLog.Site("DanceMinion.SoftTeleport#1", ex); }
                }
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.SoftTeleport#2", ex); }
        }

        private Player FindOwner()
        {
            // The local player is checked first as a cheap path, then all players.
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == OwnerPid)
                return Player.m_localPlayer;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == OwnerPid) return p;
            return null;
        }

        private void Start()
        {
            // Visual rune effect attached when the component starts.
            MagiaRuniczna.MagiaRuneFx.Attach(this, MagiaRuniczna.MagiaRuneId.Dance, null, 0);
        }

        /// <summary>
        /// Rozkaz ataku: oznacz cel, a potem każdy żywy przywołaniec gracza rzuca ruch i poluje na niego.
        /// </summary>
        public static void CommandAttack(long pid, Character target)
        {
            if (target == null) return;
            // The target is marked in the tracker and the defense system before the hostility
            // check, so those calls happen even for targets the minions will not chase.
            try { MagiaRuniczna.MagiaAggressorTracker.MarkOrdered(target, pid); }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.CommandAttack#1", ex); }
            MagiaRuniczna.MagiaSummonDefense.Order(target, pid);
            if (!MinionPackAI.IsValidHostile(target, pid)) return;
            foreach (DanceMinion m in All)
            {
                if (m == null || !m.IsAlive) continue;
                if (m.OwnerPid != pid) continue;
                // A pending move order is dropped first, so TickFollow does not send the summon
                // back to the rally point.
                m.ClearMove();
                m.SetHunt(target);
            }
        }

        /// <summary>
        /// Stado idzie do punktu rozkazu i staje tam w formacji.
        /// </summary>
        public static int CommandMove(long pid, Vector3 point, Vector3 facing)
        {
            // The returned number is every living owned summon reached, including ones whose
            // SetMove returns early because this peer lacks authority.
            int n = 0;
            foreach (DanceMinion v in All)
            {
                if (v == null || !v.IsAlive) continue;
                if (v.OwnerPid != pid) continue;
                v.SetMove(point, facing);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Ruch do pozycji rozkazu przez sztuczny cel follow — szkielet sam idzie,
        /// rozstawiony wokół punktu wg indeksu formacji.
        /// </summary>
        public void SetMove(Vector3 point, Vector3 facing)
        {
            if (!HasNetAuthority || _ai == null) return;
            // A move order replaces any hunt, both in this component and in the AI's current
            // target.
            _huntTarget = null;
            try
            {
                FieldInfo fTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                if (fTarget != null) fTarget.SetValue(_ai, null);
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.SetMove#1", ex); }
            if (_rallyGo == null) _rallyGo = new GameObject("DanceMacabre_Rally");
            Vector3 off = Vector3.zero;
            // Index 0 stands on the point itself. Each later index is 1.4 m away, rotated 72° per
            // index from the facing. For example, index 2 sits at 144°. If facing is near zero,
            // world forward is used.
            if (_formationIndex > 0)
            {
                float fa = _formationIndex * 72f;
                off = Quaternion.Euler(0f, fa, 0f)
                    * (facing.sqrMagnitude > 0.001f ? facing.normalized : Vector3.forward) * 1.4f;
            }
            _rallyGo.transform.position = point + off;
            _moveOrder = true;
            // The order lasts 45 s from now. TickFollow drops it after that.
            _moveUntil = Time.time + RallyHoldSeconds;
            try { _ai.SetFollowTarget(_rallyGo); }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.SetMove#2", ex); }
        }

        /// <summary>Kończy rozkaz ruchu; przywołaniec wraca do chodzenia za właścicielem.</summary>
        public void ClearMove()
        {
            _moveOrder = false;
        }

        /// <summary>
        /// Spawn point saved by WidenChase and written back by RestoreChase.
        /// </summary>
        private Vector3 _oldSpawn;

        /// <summary>
        /// Przywołaniec gracza, w którego celuje kamera (pierwsze trafienie promienia poza samym graczem).
        /// </summary>
        public static DanceMinion FindNearbyOwned(Player p, float maxDist)
        {
            if (p == null) return null;
            long pid = p.GetPlayerID();
            // For example, maxDist 3 gives a cast of 6 m, because the range is never below 4 m and
            // 2 m is always added.
            float range = Mathf.Max(4f, maxDist) + 2f;
            try
            {
                GameCamera cam = GameCamera.instance;
                if (cam == null) return null;
                // The cast hits every layer except triggers, into a shared 16-slot buffer. Hits
                // beyond 16 are lost, and the results come back unordered.
                int n = Physics.RaycastNonAlloc(cam.transform.position, cam.transform.forward, s_aimHits,
                    range, ~0, QueryTriggerInteraction.Ignore);
                Collider best = null;
                float bestDist = float.PositiveInfinity;
                for (int i = 0; i < n; i++)
                {
                    Collider c = s_aimHits[i].collider;
                    // Keeps the nearest hit that is not part of the asking player. If that nearest
                    // hit is a wall, no summon is returned.
                    if (c == null || s_aimHits[i].distance >= bestDist) continue;
                    if (c.GetComponentInParent<Player>() == p) continue;
                    best = c;
                    bestDist = s_aimHits[i].distance;
                }
                DanceMinion m = best != null ? best.GetComponentInParent<DanceMinion>() : null;
                // Only a living summon of this same player is returned.
                if (m != null && m.IsAlive && m.OwnerPid == pid) return m;
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.FindNearbyOwned#1", ex); }
            return null;
        }

        /// <summary>
        /// Reused buffer for FindNearbyOwned, so the cast does not allocate on each call.
        /// </summary>
        private static readonly RaycastHit[] s_aimHits = new RaycastHit[16];

        /// <summary>
        /// Speeds up every living owned summon. The count includes summons whose BeginHurry does
        /// nothing on this peer.
        /// </summary>
        public static int CommandHurry(long pid, float seconds, float mul)
        {
            int n = 0;
            foreach (DanceMinion m in All)
            {
                if (m == null || !m.IsAlive) continue;
                if (m.OwnerPid != pid) continue;
                m.BeginHurry(seconds, mul);
                n++;
            }
            return n;
        }

        // ── Hagalaz + Tiwaz: pieczęć wojny nad własnym przywołańcem ───────────────
        private bool _warMarked;
        /// <summary>
        /// Time.time of the next TryGainWarMark attempt from Update.
        /// </summary>
        private float _warCheckAt;
        private const string ZWar = "rdm_warmark";

        public void TryGainWarMark()
        {
            // Each gate below returns without side effects. The owner's Tiwaz is only spent once
            // every earlier check has passed.
            if (_warMarked || Character == null || !IsAlive) return;
            if (OwnerPid == 0) return;
            if (!MagiaRuniczna.MagiaSynergy.HagalazTiwazEnabled()) return;
            try
            {
                if (_nview == null || !_nview.IsValid()) return;
                ZDO zdo = _nview.GetZDO();
                // The ZDO must still be marked active and name the same owner, so dismissed or
                // foreign summons never take the mark.
                if (zdo == null || !zdo.GetBool(ZMarker, false)) return;
                if (zdo.GetLong(ZOwnerPid, 0L) != OwnerPid) return;
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.L231", ex); return; }
            if (!MagiaRuniczna.MagiaSynergy.OwnerHasTiwazZone(OwnerPid)) return;
            if (!MagiaRuniczna.MagiaSynergy.PointInOwnerTiwaz(OwnerPid, transform.position)) return;
            // If spending fails, the summon stays unmarked and Update tries again 0.4 s later.
            if (!MagiaRuniczna.MagiaSynergy.TrySpendOwnerTiwazForWarMark(OwnerPid, transform.position)) return;

            // Base speeds are captured before the flag is set, so the multiplier applies to the
            // unmodified speeds.
            EnsureBaseSpeeds();
            _warMarked = true;
            ApplyCombinedSpeeds();
            try
            {
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                    _nview.GetZDO().Set(ZWar, true);
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.TryGainWarMark#1", ex); }
            RuneOfDanceMacabrePlugin.Log.LogInfo("Hagalaz+Tiwaz: pieczęć wojny na własne przywołanie " + Kind + " (+10% dmg / +15% prędkość do śmierci)");
            try { WarMarkVfx.Ensure(this); }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.TryGainWarMark#2", ex); }
            try { MagiaRuniczna.MagiaHintHud.Set("hagalaz.warmark", "<color=#C88CFF>Więź Hagalaz+Tiwaz:</color> pieczęć wojny (+10% obrażeń, +15% prędkość)", 80f); }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.TryGainWarMark#3", ex); }
            try { RefreshOverheadName(true); }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.TryGainWarMark#4", ex); }
        }

        private void EnsureBaseSpeeds()
        {
            // Captures speeds only once. Later calls keep the first values, so the multipliers
            // never compound.
            if (Character == null || _baseWalk >= 0f) return;
            try
            {
                _baseWalk = Character.m_walkSpeed;
                _baseRun = Character.m_runSpeed;
                _baseSpeed = Character.m_speed;
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.EnsureBaseSpeeds#1", ex); }
        }

        private void ApplyCombinedSpeeds()
        {
            if (Character == null || _baseWalk < 0f) return;
            try
            {
                // The war multiplier comes from config, or is 1.15 when the entry is missing. It
                // multiplies with the hurry multiplier. For example, a base run speed of 6 with
                // the war mark and hurry 1.5 gives 6 × 1.15 × 1.5 = 10.35.
                float warMul = _warMarked
                    ? (MagiaRuniczna.MagiaSynergy.HagalazTiwazSpeedMul != null
                        ? MagiaRuniczna.MagiaSynergy.HagalazTiwazSpeedMul.Value
                        : 1.15f)
                    : 1f;
                // A hurry counts only while its end time is still in the future.
                float huryBow = _hurryUntil > Time.time ? _hurryMul : 1f;
                float total = warMul * huryBow;
                Character.m_walkSpeed = _baseWalk * total;
                Character.m_runSpeed = _baseRun * total;
                Character.m_speed = _baseSpeed * total;
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyCombinedSpeeds#1", ex); }
        }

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
            catch (Exception ex) { MagiaLog.Site("DanceMinion.L298", ex); return; }

            EnsureBaseSpeeds();
            // For example, mul 3 becomes 2.5 and mul 1 becomes 1.1. A duration of 0.3 s becomes 1
            // s.
            _hurryMul = Mathf.Clamp(mul, 1.1f, 2.5f);
            _hurryUntil = Time.time + Mathf.Max(1f, seconds);
            ApplyCombinedSpeeds();
        }

        private void ApplyHurrySpeeds(bool on)
        {
            // Turning it off clears the end time, so ApplyCombinedSpeeds keeps only the war
            // multiplier.
            if (!on) _hurryUntil = 0f;
            ApplyCombinedSpeeds();
        }

        /// <summary>Indeks formacji: N-ty żyjący przywołaniec tego gracza dostaje N.</summary>
        private static int AssignFormationIndex(long pid)
        {
            // Counts the living summons of this player. Init and InitFromZdo call this before
            // adding the summon to All, so the first summon gets 0, and with two already alive the
            // new one gets 2.
            int n = 0;
            for (int i = 0; i < All.Count; i++)
            {
                DanceMinion m = All[i];
                if (m == null || !m.IsAlive) continue;
                if (m.OwnerPid != pid) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Przestawia przywołańca na stronę graczy: frakcja, oswojenie, brak łupu, chodzenie za właścicielem.
        /// </summary>
        private void ApplyAllegiance(Player owner)
        {
            if (Character == null) return;
            // Moving the summon to the players' faction makes other players' creatures and AI
            // treat it as an ally.
            Character.m_faction = Character.Faction.Players;
            // Resetting the last-shown value forces a name rewrite even if the seconds match.
            _lastShownSecs = -1;
            RefreshOverheadName(true);
            try { Character.SetTamed(true); }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyAllegiance#1", ex); }

            if (RuneOfDanceMacabrePlugin.DisableLoot.Value)
            {
                CharacterDrop drop = GetComponent<CharacterDrop>();
                // Removing the drop component means the summon leaves no loot when killed.
                if (drop != null) Destroy(drop);
            }

            if (_ai != null && HasNetAuthority)
            {
                try { _ai.SetHuntPlayer(false); }
                catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyAllegiance#2", ex); }
                try
                {
                    FieldInfo fRandom = AccessTools.Field(typeof(BaseAI), "m_randomMoveRange");
                    // Idle wandering is limited to the 2.5 m comfort radius.
                    if (fRandom != null) fRandom.SetValue(_ai, FollowComfort);
                }
                catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyAllegiance#3", ex); }
                // The follow target is cleared before setting the owner, which resets any previous
                // follow state.
                try { _ai.SetFollowTarget(null); }
                catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyAllegiance#4", ex); }
                if (owner != null)
                    try { _ai.SetFollowTarget(owner.gameObject); }
                    catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyAllegiance#5", ex); }
            }

            try
            {
                FieldInfo fGroup = AccessTools.Field(typeof(Character), "m_group");
                if (fGroup != null)
                    fGroup.SetValue(Character, "DanceMacabre_" + OwnerPid);
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyAllegiance#6", ex); }
        }

        private void ApplyHealthCap()
        {
            if (Character == null) return;
            try
            {
                int lv = Mathf.Max(1, Character.GetLevel());
                // An Ulv with charge uses a formula from level and charge. Every other case uses
                // kind, creature level and charge.
                float maxHp = UlvRules.Is(Kind) && CastCharge > 0f
                    ? RuneOfDanceMacabrePlugin.UlvFlowHp(CastLevel, CastCharge)
                    : RuneOfDanceMacabrePlugin.HpForCharge(Kind, lv, CastCharge);
                // The authority, or the creating peer, sets max health and resets health when it
                // is above the cap or at or below zero.
                if (HasNetAuthority || !_fromNetwork)
                {
                    Character.SetMaxHealth(maxHp);
                    if (Character.GetHealth() > maxHp || Character.GetHealth() <= 0f)
                        Character.SetHealth(maxHp);
                }
                else
                {
                    // Other peers only lower max health when it exceeds the cap by more than 5%.
                    // With a cap of 200, a value of 209 stays and 211 becomes 200.
                    if (Character.GetMaxHealth() > maxHp * 1.05f)
                    {
                        try { Character.SetMaxHealth(maxHp); }
                        catch (Exception ex) { MagiaLog.Site("DanceMinion.ApplyHealthCap#1", ex); }
                    }
                    if (Character.GetHealth() > Character.GetMaxHealth())
                        Character.SetHealth(Character.GetMaxHealth());
                }
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("ApplyHealthCap: " + e.Message);
            }
        }

        /// <summary>
        /// Nazwa nad głową: rodzaj, znacznik pieczęci wojny i pozostałe sekundy.
        /// </summary>
        public string NameWithLifetime()
        {
            // Seconds are rounded up, so 12.1 s left shows as 13s.
            int secs = Mathf.CeilToInt(RemainingSeconds());
            string zw = _warMarked ? " ^" : "";
            return SummonTypes.DisplayName(Kind) + zw + " " + secs + "s";
        }

        /// <summary>
        /// Etykieta HUD: nazwa, poziom, czas życia, zdrowie i właściciel.
        /// </summary>
        public string HudLabel()
        {
            int secs = Mathf.CeilToInt(RemainingSeconds());
            string tier = "";
            float hp = 0f, maxhp = 0f;
            try
            {
                int lvl = Character != null ? Character.GetLevel() : 1;
                // Level 2 shows one star, level 3 and above two stars, and level 1 none.
                if (lvl >= 3) tier = " ★★";
                else if (lvl == 2) tier = " ★";
                if (Character != null)
                {
                    hp = Character.GetHealth();
                    maxhp = Character.GetMaxHealth();
                }
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.HudLabel#1", ex); }
            string zw = _warMarked ? " ^" : "";
            string owner = MagiaRuniczna.MagiaAllyHud.OwnerText(0L, OwnerName);
            // If the owner text is empty, there is no owner suffix. If it equals "twój", a
            // first-person wording is used.
            string own = owner.Length > 0
                ? "  <color=#7CFF8A>· " + (owner == "twój" ? "twój przywołaniec" : "przywołaniec " + owner) + "</color>"
                : "";
            return string.Format("{0}{1}{2} {3}s  ·  {4}/{5} zdrowia{6}",
                SummonTypes.DisplayName(Kind),
                tier,
                zw,
                secs,
                Mathf.CeilToInt(hp),
                Mathf.CeilToInt(maxhp),
                own);
        }

        private void RefreshOverheadName(bool force = false)
        {
            if (Character == null) return;
            int secs = Mathf.CeilToInt(RemainingSeconds());
            // A forced call always writes. Otherwise the name is written only when the shown
            // second changes.
            if (!force && secs == _lastShownSecs) return;
            _lastShownSecs = secs;
            Character.m_name = NameWithLifetime();
        }

        public void Init(Player owner, SummonKind kind, float duration, float reserve, float charge = 0f, int level = 1)
        {
            // Init is the local creation path. The values are stored first, because WriteZdo and
            // the later steps read them.
            CastLevel = Mathf.Clamp(level, 1, 4);
            _fromNetwork = false;
            OwnerPid = owner.GetPlayerID();
            OwnerName = owner.GetPlayerName();
            Kind = kind;
            ReserveCost = reserve;
            CastCharge = Mathf.Clamp01(charge);
            // Expiry is stored as an absolute network time, so other peers count down against the
            // same clock.
            ExpireMs = NetExpireMs(duration);
            Character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            EnsureDismissRpc();
            // The formation index is computed before this summon joins All, so it does not count
            // itself.
            _formationIndex = AssignFormationIndex(OwnerPid);
            if (!All.Contains(this)) All.Add(this);

            // The ZDO is written before allegiance and health, so peers see the data as early as
            // possible.
            WriteZdo();
            // Re-clamps the owner's Eitr now that this summon's reserve is counted.
            MagiaSummonPatches.ClampEitr(owner);
            ApplyAllegiance(owner);
            ApplyHealthCap();
            AdoptBurden();
        }

        /// <summary>
        /// Na peerze rodzaj, właściciel i czas życia są odczytywane z ZDO.
        /// </summary>
        public void InitFromZdo()
        {
            // Network creation path. Without a valid ZNetView nothing is read, and the summon is
            // not added to All.
            _fromNetwork = true;
            _nview = GetComponent<ZNetView>();
            Character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            if (_nview == null || !_nview.IsValid())
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("InitFromZdo: brak ZNetView.");
                return;
            }
            EnsureDismissRpc();
            ReadZdo();
            _formationIndex = AssignFormationIndex(OwnerPid);
            if (!All.Contains(this)) All.Add(this);
            Player owner = FindOwner();
            ApplyAllegiance(owner);
            ApplyHealthCap();
            // Only the owning player's own peer clamps Eitr. Other peers do not own that resource.
            if (owner != null && owner == Player.m_localPlayer)
                MagiaSummonPatches.ClampEitr(owner);
            AdoptBurden();
        }
        /// <summary>
        /// ZDO id handed to the energy system. ReleaseReserve passes it back in energy mode.
        /// </summary>
        private ZDOID _burdenUid;
        private bool _burdenDone;
        private float _burdenRetry;

        private void AdoptBurden()
        {
            // Only the Ulv kind has an ongoing energy rate. Other kinds pay through ReserveCost
            // alone.
            float energyCost = Kind == SummonKind.Ulv ? MagiaEnergySummons.UlvRate : 0f;
            if (!MagiaEnergySummons.On) return;
            if (ReserveCost <= 0f && energyCost <= 0f) return;
            if (OwnerPid == 0L || _nview == null || !_nview.IsValid()) return;
            Player mine = Player.m_localPlayer;
            if (mine == null) return;
            // Done is set as soon as a local player exists, even when that player is not the
            // owner, so non-owner peers stop retrying.
            _burdenDone = true;
            if (mine.GetPlayerID() != OwnerPid) return;
            ZDO zdo = _nview.GetZDO();
            if (zdo == null) { _burdenDone = false; return; } // ZDO jeszcze nie ma — ponowienie w Update
            _burdenUid = zdo.m_uid;
            // The callback dismisses the summon and reports whether that worked. It returns false
            // once the component is gone or already released. An energy cost of -1 is passed when
            // the kind has no rate.
            bool taken = MagiaEnergySummons.Adopt(_burdenUid, OwnerPid, ReserveCost, ZMarker, ZExpireMs,
                ExpireMs, () =>
                {
                    if (this == null || Released) return false;
                    Dismiss();
                    return Released;
                },
                energyCost > 0f ? energyCost : -1f);
            // When Adopt returns true, the summon is dismissed at once.
            if (taken)
                Dismiss();
        }

        /// <summary>
        /// Czas wygaśnięcia zapisany w ZDO; każdy peer odlicza sam, a Dismiss robi tylko autorytet.
        /// </summary>
        private static long NetExpireMs(float durationSeconds)
        {
            // Without ZNet the clock starts at 0.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; // double: ms nie mieszczą się w float
            // Duration is at least 1 s. For example, now 1000.5 s with 30 s gives 1030500 ms.
            return (long)((now + Mathf.Max(1f, durationSeconds)) * 1000.0);
        }

        private void WriteZdo()
        {
            // Only the ZDO owner writes. Peers that are not the owner would have their writes
            // ignored or overwritten.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            try
            {
                ZDO zdo = _nview.GetZDO();
                zdo.Set(ZOwnerPid, OwnerPid);
                zdo.Set(ZReserve, ReserveCost);
                zdo.Set(ZExpireMs, ExpireMs);
                zdo.Set(ZKind, (int)Kind);
                zdo.Set(ZCharge, CastCharge);
                zdo.Set(ZLevel, CastLevel);
                // An empty name is not written, so peers keep their default.
                if (!string.IsNullOrEmpty(OwnerName)) zdo.Set(ZOwnerName, OwnerName);
                zdo.Set(ZMarker, true);
                // Pushes the ZDO out at once, so peers spawning this summon read full data in
                // InitFromZdo.
                try { ZDOMan.instance?.ForceSendZDO(zdo.m_uid); }
                catch (Exception ex) { MagiaLog.Site("DanceMinion.WriteZdo#1", ex); }
            }
            catch (Exception e)
            {
                RuneOfDanceMacabrePlugin.Log.LogWarning("WriteZdo DanceMinion: " + e.Message);
            }
        }

        private void ReadZdo()
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            // Each read defaults to the current field value, so missing keys leave the fields
            // unchanged.
            OwnerPid = zdo.GetLong(ZOwnerPid, OwnerPid);
            ReserveCost = zdo.GetFloat(ZReserve, ReserveCost);
            ExpireMs = zdo.GetLong(ZExpireMs, ExpireMs);
            int k = zdo.GetInt(ZKind, (int)Kind);
            CastLevel = Mathf.Clamp(zdo.GetInt(ZLevel, CastLevel), 1, 4);
            // Kinds outside 0..5 are ignored, and the current Kind is kept.
            if (k >= 0 && k <= 5) Kind = (SummonKind)k;
            CastCharge = Mathf.Clamp01(zdo.GetFloat(ZCharge, CastCharge));
            try
            {
                string n = zdo.GetString(ZOwnerName, OwnerName ?? "");
                if (!string.IsNullOrEmpty(n)) OwnerName = n;
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.ReadZdo#1", ex); }
        }

        private void EnsureDismissRpc()
        {
            try
            {
                if (_dismissRpcReady || _nview == null || !_nview.IsValid()) return;
                _nview.Register(RpcDismiss, new Action<long>(RPC_Dismiss));
                _dismissRpcReady = true;
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.EnsureDismissRpc#1", ex); }
        }

        private void RPC_Dismiss(long sender)
        {
            // The RPC is honoured only on the authority, and only when the sender controls the
            // owner's character.
            if (!HasNetAuthority || !MagiaPeerIdentity.ControlsCharacter(sender, OwnerPid)) return;
            DismissAuthoritative();
        }

        /// <summary>
        /// Odesłanie przywołańca. Bez autorytetu prośba idzie RPC do właściciela ZDO.
        /// </summary>
        public void Dismiss()
        {
            if (Released) return;
            // Without ownership the request is queued. Update keeps calling TickDismissRequest
            // until it succeeds.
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
            if (!_dismissRequested || Released || _nview == null || !_nview.IsValid()) return;
            // The default true means a missing key is not taken as dismissed. Only an explicit
            // false from the authority releases this peer.
            if (!_nview.GetZDO().GetBool(ZMarker, true))
            {
                Released = true;
                ReleaseReserve();
                return;
            }
            // If ownership has moved to this peer in the meantime, it dismisses directly.
            if (_nview.IsOwner())
            {
                DismissAuthoritative();
                return;
            }
            long zdoOwner = _nview.GetZDO().GetOwner();
            // The RPC is sent to the ZDO owner at most once per second of unscaled time, and not
            // at all while the owner is unknown.
            if (zdoOwner == 0L || Time.unscaledTime < _dismissRetryAt) return;
            _dismissRetryAt = Time.unscaledTime + 1f;
            try
            {
                EnsureDismissRpc();
                _nview.InvokeRPC(zdoOwner, RpcDismiss);
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.DismissRequest", ex); }
        }

        private void DismissAuthoritative()
        {
            if (Released) return;
            // Released is set first, so re-entry through death handling or the callbacks does
            // nothing.
            Released = true;
            ReleaseReserve();
            try
            {
                if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                    _nview.GetZDO().Set(ZMarker, false);
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.DismissAuthoritative#1", ex); }
            if (Character != null && !Character.IsDead())
            {
                // Killing the body lets the normal death path remove it. Only if that throws is
                // the object destroyed directly.
                try { Character.SetHealth(0f); }
                catch (Exception ex) { MagiaLog.Site("DanceMinion.L641", ex); DestroyAuthoritative(); }
            }
            else
                DestroyAuthoritative();
        }

        /// <summary>
        /// Destroys through ZNetScene when it exists, so the network object is removed for every
        /// peer. Otherwise it falls back to plain Unity Destroy.
        /// </summary>
        private void DestroyAuthoritative()
        {
            try
            {
                if (ZNetScene.instance != null && gameObject != null)
                    ZNetScene.instance.Destroy(gameObject);
                else
                    Destroy(gameObject);
            }
            catch (Exception ex) { MagiaLog.Site("DanceMinion.L656", ex); Destroy(gameObject); }
        }

        private void ReleaseReserve()
        {
            // In energy mode the burden is released by ZDO id, and ReserveCost is left as is.
            if (MagiaEnergySummons.On) { MagiaEnergySummons.ReleaseUid(_burdenUid); return; }
            if (ReserveCost <= 0f) return;
            float freed = ReserveCost;
            // Zeroing before clamping makes a second call a no-op and keeps the reserve out of the
            // owner's Eitr cap.
            ReserveCost = 0f;
            Player p = Player.m_localPlayer;
            if (p != null && p.GetPlayerID() == OwnerPid)
                MagiaSummonPatches.ClampEitr(p);
            RuneOfDanceMacabrePlugin.Log.LogInfo("Zwolniono rezerwę " + freed.ToString("0") + " Eitr (" + SummonTypes.DisplayName(Kind) + ").");
        }

        /// <summary>
        /// Pozostałe sekundy na podstawie ZNet.GetTimeSeconds().
        /// </summary>
        public float RemainingSeconds()
        {
            // With no expiry or no network, the remaining time shows as 0.
            if (ExpireMs <= 0 || ZNet.instance == null) return 0f;
            double now = ZNet.instance.GetTimeSeconds() * 1000.0;
            return Mathf.Max(0f, (float)((ExpireMs - now) / 1000.0));
        }

        private bool LifetimeExpired()
        {
            // A summon without an expiry, or with no network running, never expires here.
            if (ExpireMs <= 0) return false;
            if (ZNet.instance == null) return false;
            double now = ZNet.instance.GetTimeSeconds() * 1000.0;
            return now >= ExpireMs;
        }
    }
}

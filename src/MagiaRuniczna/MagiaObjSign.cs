/*
 * Attaches a networked sign to another world object and, while the sign lives, changes numeric
 * fields on that object's components (fires, smelters, beehives, carts, lights and others),
 * recording an undo action for each change so it can be reverted. Two static registries tie
 * instances together: s_all lists every started sign, and s_on maps each target ZDOID to the one
 * sign allowed to act on it. Init reads the target, rune, owner and follow data from the sign's
 * ZDO. TickAll, which must be called from outside and throttles itself to every 0.5 s, then drives
 * each sign's Tick to expire, deduplicate, apply and restore. Update draws the glyph, ring and
 * hover hint, LateUpdate keeps a following sign attached to its target, and TickDispel and
 * RedukcjaHit let players remove signs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace MagiaRuniczna
{
    internal class MagiaObjSign : MonoBehaviour
    {
        /// <summary>
        /// Maps a target ZDOID to the sign whose effect is applied to it. Entries can point at
        /// destroyed or expired signs, which is why lookups go through On.
        /// </summary>
        private static readonly Dictionary<ZDOID, MagiaObjSign> s_on = new Dictionary<ZDOID, MagiaObjSign>();

        /// <summary>
        /// Holds every sign that has started or initialized, including ones still waiting for a
        /// valid ZDO. TickAll walks it backwards and drops destroyed (null) entries.
        /// </summary>
        private static readonly System.Collections.Generic.List<MagiaObjSign>
            s_all = new System.Collections.Generic.List<MagiaObjSign>();

        /// <summary>
        /// Returns the registered holder for a target only when it exists and is still Alive,
        /// otherwise null; ZDOID.None always yields null.
        /// </summary>
        internal static MagiaObjSign On(ZDOID t)
        {
            MagiaObjSign s;
            return t != ZDOID.None && s_on.TryGetValue(t, out s) && s != null
                && s.Alive ? s : null;
        }

        /// <summary>
        /// Counts this client's live signs owned by pid that are also the current holder of their
        /// target, then returns the larger of that and the index count. For example 2 local and 3
        /// indexed gives 3. If the index throws, the error is logged and 0 is used, so the local
        /// count wins.
        /// </summary>
        internal static int CountOwn(long pid)
        {
            int n = 0;
            foreach (var s in s_all)
                if (s != null && s.Alive && s.Owner == pid && On(s.Target) == s)
                    n++;
            int fromIndex = 0;
            try { fromIndex = MagiaCircleIndex.CountOwnObj(pid); }
            catch (System.Exception ex) { MagiaLog.Site("MagiaObjSign.CountOwn", ex); }
            return Math.Max(n, fromIndex);
        }

        /// <summary>
        /// Counts live signs in s_all whether or not they hold their target.
        /// </summary>
        internal static int Active
        {
            get
            {
                int n = 0;
                foreach (var s in s_all)
                    if (s != null && s.Alive) n++;
                return n;
            }
        }

        /// <summary>
        /// Returns true when any live sign of rune r is applied to an object within m metres of
        /// pos, measured from the applied object and compared squared (m = 5 compares against 25).
        /// With burning set, the applied object must also contain a Fireplace that is burning.
        /// </summary>
        internal static bool Near(MagiaRuneId r, Vector3 pos, float m, bool burning)
        {
            foreach (var s in s_all)
            {
                if (s == null || !s.Alive || s.Rune != r || s._applied == null) continue;
                if ((s._applied.transform.position - pos).sqrMagnitude > m * m) continue;
                if (burning)
                {
                    var fire = s._applied.GetComponentInChildren<Fireplace>();
                    if (fire == null || !fire.IsBurning()) continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Like Near, but measures from a CraftingStation under the applied object, requires the
        /// station name to pass the predicate, and leaves the range test to
        /// MagiaObjSpellRules.InStationRange with the station's build range.
        /// </summary>
        internal static bool NearStation(MagiaRuneId r, Vector3 pos,
            Func<string, bool> stationName)
        {
            foreach (var s in s_all)
            {
                if (s == null || !s.Alive || s.Rune != r || s._applied == null) continue;
                // The station lookup is cached in _station and cleared by Restore, so a re-applied
                // target is searched again.
                CraftingStation st = s._station != null ? s._station
                    : (s._station = s._applied.GetComponentInChildren<CraftingStation>());
                if (st == null) continue;
                Vector3 q = st.transform.position;
                if (stationName(st.m_name)
                    && MagiaObjSpellRules.InStationRange((q - pos).sqrMagnitude, st.m_rangeBuild))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A sign counts as live only after Init succeeded, while its ZNetView is valid and its
        /// age, read from the birth time stored in the ZDO, has not expired. Renew resets that
        /// birth time and so extends the life.
        /// </summary>
        private bool Alive
        {
            get
            {
                return _ready && _nv != null && _nv.IsValid()
                    && !MagiaObjSpellRules.Expired(
                            CircleLifetime.AgeSeconds(_nv.GetZDO()));
            }
        }

        /// <summary>
        /// Object the sign acts on, read from the ZDO in Init; it stays None until Init finds a
        /// target.
        /// </summary>
        internal ZDOID Target = ZDOID.None;
        private ZNetView _nv;
        private bool _ready;
        /// <summary>
        /// Actions that write back original values, run newest-first by Restore. A non-empty list
        /// also marks that an effect is currently applied.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();
        private CraftingStation _station;
        /// <summary>
        /// Target GameObject whose components are currently modified; null after Restore.
        /// </summary>
        private GameObject _applied;
        /// <summary>
        /// Seconds the Shelter target's door has been seen open, grown by the 0.5 s step passed
        /// from TickAll.
        /// </summary>
        private float _doorOpen;

        /// <summary>
        /// When set, _lp and _lr hold the sign's position and rotation relative to the target, and
        /// _nextPos throttles writes of the followed pose to the ZDO.
        /// </summary>
        private bool _follow;
        private Vector3 _lp;
        private Quaternion _lr = Quaternion.identity;
        private float _nextPos;

        /// <summary>
        /// Counts visuals built by BuildQuad across all signs.
        /// </summary>
        internal static int Rings;

        private RuneGlyphOrb _orb;
        private MagiaSurfaceRing _ringFx;
        private MagiaSurfaceCircle _surf;
        /// <summary>
        /// Local Time.time of the first Update after Init, used for the 1.8 s intro presence.
        /// </summary>
        private float _bornAt = -1f;        // birth time
        private readonly CirclePresence _pres = new CirclePresence(false);
        /// <summary>
        /// Set by Cull at 50 m; Update reads it to hide the ring and to stop hover detection.
        /// </summary>
        private bool _ringOn = true;        // distance cull state
        /// <summary>
        /// Whether the glyph orb is active, toggled by Cull at 80 m.
        /// </summary>
        private bool _quadOn = true;
        private float _presence;
        private float _seed;
        private bool _lastHover;
        internal static int Duplicates, Culled;

        private bool _hover;                 // aim on the disc
        internal static int Hovers, SignHints;

        internal static int Dispelled, DispelDenied;
        /// <summary>
        /// Shared by all signs: s_denyAt limits the foreign-sign hint to once per 3 s, and s_next
        /// holds TickAll to one pass per 0.5 s.
        /// </summary>
        private static float s_denyAt;
        private static float s_next;

        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
        }

        /// <summary>
        /// Each frame a following sign is placed at the target's transform combined with the stored
        /// local offset. At most once per second the pose is written to the ZDO, and only when the
        /// stored position is 1 m or more away. A non-owner claims the sign only when it owns the
        /// target itself, so the client that owns the target pushes the pose. Any exception turns
        /// following off.
        /// </summary>
        private void LateUpdate()
        {
            if (!_follow || _applied == null) return;
            try
            {
                Transform a = _applied.transform;
                Vector3 w = a.TransformPoint(_lp);
                Quaternion qw = a.rotation * _lr;
                transform.SetPositionAndRotation(w, qw);

                if (Time.time < _nextPos || _nv == null || !_nv.IsValid()) return;
                _nextPos = Time.time + 1.0f;
                ZDO z = _nv.GetZDO();
                if ((z.GetPosition() - w).sqrMagnitude < 1f) return;
                if (!_nv.IsOwner())
                {
                    ZNetView tz = _applied.GetComponent<ZNetView>();
                    if (tz == null || !tz.IsOwner()) return;
                    _nv.ClaimOwnership();
                }
                z.SetPosition(w);
                z.SetRotation(qw);
                MagiaObjSpell.Follows++;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaObjSign.LateUpdate", ex); _follow = false; }
        }

        /// <summary>
        /// Registers the sign for ticking, then tries Init; if the ZDO is not ready yet, Tick keeps
        /// retrying.
        /// </summary>
        private void Start()
        {
            if (!s_all.Contains(this)) s_all.Add(this);
            Init();
        }

        internal void Init()
        {
            // Init is retried from Tick until the ZDO is valid and has a target. Until then the
            // sign is only in the tick list and stays out of the target registry.
            if (_ready || _nv == null || !_nv.IsValid()) return;
            // Reads the target, rune, owner and follow data from the ZDO; a sign whose target key
            // is empty stays uninitialized.
            ZDO z = _nv.GetZDO();
            Target = z.GetZDOID("mr_zo_t");
            if (Target == ZDOID.None) return;
            // The rune is stored as an int and truncated to a byte before the enum cast.
            Rune = (MagiaRuneId)(byte)z.GetInt("mr_zo_r", 0);
            Owner = z.GetLong("mr_zo_p", 0);
            _follow = z.GetBool("mr_zo_f", false);
            if (_follow)
            {
                _lp = z.GetVec3("mr_zo_lp", Vector3.zero);
                _lr = z.GetQuaternion("mr_zo_lr", Quaternion.identity);
            }
            CircleLifetime.EnsureBorn(z, _nv.IsOwner());
            BuildQuad();
            _ready = true;
            // When two signs name the same target, the older one per OlderThan takes the registry
            // slot; the loser finds in Tick that it is not the holder and is removed by its owner.
            MagiaObjSign have = On(Target);
            if (have == null || have == this || OlderThan(have))
                s_on[Target] = this;
            // Init is internal and can run before Start, so it registers too; the Contains check
            // prevents a double entry.
            if (!s_all.Contains(this)) s_all.Add(this);
        }

        internal MagiaRuneId Rune;
        internal long Owner;

        /// <summary>
        /// On a steep surface the point comes from MagiaSurfaceCircle; otherwise it lies 1.15 m
        /// below the sign along its up axis, so an upright sign at y = 10 gives y = 8.85.
        /// </summary>
        internal Vector3 GroundCenter
        {
            get
            {
                return (_surf != null && _surf.Steep)
                    ? _surf.SurfacePoint
                    : transform.position - transform.up * 1.15f;
            }
        }

        internal Vector3 SurfaceNormal
        {
            get { return (_surf != null && _surf.Steep) ? _surf.WorldNormal : transform.up; }
        }

        /// <summary>
        /// Returns true when the other sign has no valid ZDO; otherwise the stored birth
        /// milliseconds and the ZDO uid parts of both signs go to MagiaObjSpellRules.Older, which
        /// decides the order.
        /// </summary>
        private bool OlderThan(MagiaObjSign o)
        {
            ZDO mine = _nv.GetZDO();
            ZDO theirs = o._nv != null && o._nv.IsValid() ? o._nv.GetZDO() : null;
            if (theirs == null) return true;
            return MagiaObjSpellRules.Older(
                mine.GetLong("magia_born_ms", 0L), mine.m_uid.UserID, mine.m_uid.ID,
                theirs.GetLong("magia_born_ms", 0L), theirs.m_uid.UserID, theirs.m_uid.ID);
        }

        /// <summary>
        /// Runs once per sign because of the _orb check. It builds the 0.6 glyph orb, the boundary
        /// ring effect and the surface lookup. The seed is the instance ID's low 8 bits times 0.1
        /// (0 to 25.5), used as a phase offset for the glyph bob in Update.
        /// </summary>
        private void BuildQuad()
        {
            if (_orb != null) return;
            _orb = MagiaRuneDisplay.FloatingGlyph(transform, 0.6f, Rune, "ObjGlyph");
            _ringFx = new MagiaSurfaceRing("MagiaRuniczna", MagiaRunicznaPlugin.Log, "MR_ZaklecieObiektuGranica", MagiaSurfaceRing.WarmGold,
                "zaklęcia obiektu", 2.5f, 0.28f, false);
            _surf = GetComponent<MagiaSurfaceCircle>();
            _seed = (GetInstanceID() & 255) * 0.1f;
            Rings++;
        }

        /// <summary>
        /// Dispels live signs the caster may remove that lie in the cone from point along dir up to
        /// range. e0 is the caller's dictionary keyed by sign instance ID: an entry is set to 1 on
        /// first hit and kept there, and the sign is dispelled once held reaches BreakSeconds for
        /// that entry.
        /// </summary>
        internal static void RedukcjaHit(Player p, Vector3 point, Vector3 dir,
            float range, float held, long pid, Dictionary<int, float> e0)
        {
            if (p == null || e0 == null || range <= 0f) return;
            for (int i = 0; i < s_all.Count; i++)
            {
                MagiaObjSign s = s_all[i];
                if (s == null || !s.Alive
                    || !MagiaObjSpellRules.MayDispel(s.Owner, pid, UpiornyGon.CanEdit))
                    continue;
                Vector3 d = s.transform.position - point;
                if (!RuneOfLight.Sowilo628Rules.InCone(d.x, d.y, d.z,
                        dir.x, dir.y, dir.z, range)) continue;
                int key = s.GetInstanceID();
                if (!e0.ContainsKey(key)) e0[key] = 1f;
                if (held >= MagiaRedukcjaRules.BreakSeconds(e0[key], 1f)) s.Dispel();
            }
        }

        /// <summary>
        /// Runs for the local player while Block is held. It picks the first live sign the camera
        /// aims at (the _hover set in Update); failing that, it uses the sign registered for the
        /// hovered object's ZNetView, so aiming at the enchanted object also works. A sign the
        /// player may not remove shows a hint at most every 3 s and is passed to MagiaDispelHold
        /// with id 0. When Ready returns true, the chosen sign is dispelled.
        /// </summary>
        internal static void TickDispel()
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null) return;
                bool hold = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
                MagiaObjSign t = null;
                if (hold)
                {
                    foreach (var s in s_all)
                        if (s != null && s.Alive && s._hover) { t = s; break; }
                    if (t == null)
                    {
                        GameObject hover = me.GetHoverObject();
                        ZNetView hn = hover != null ? hover.GetComponentInParent<ZNetView>() : null;
                        if (hn != null && hn.IsValid()) t = On(hn.GetZDO().m_uid);
                    }
                }
                bool may = t != null
                    && MagiaObjSpellRules.MayDispel(t.Owner, me.GetPlayerID(),
                        UpiornyGon.CanEdit);
                if (t != null && !may && Time.time >= s_denyAt)
                {
                    s_denyAt = Time.time + 3f;
                    DispelDenied++;
                    MagiaHintHud.Set("zdejmij.obcy",
                        MagiaLang.Tr("Cudze zaklęcie – zdjąć może rzucający albo administrator"), 3f);
                }
                if (!MagiaDispelHold.Ready("zaklęcie obiektu",
                        may ? t.GetInstanceID() : 0, may, hold,
                        may ? t.Rune.ToString() : null)) return;
                t.Dispel();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaObjSign.TickDispel", ex); }
        }

        /// <summary>
        /// Claims ownership so that this client can destroy the networked sign, shows a message,
        /// and destroys it through ZNetScene. OnDestroy then restores the target.
        /// </summary>
        internal void Dispel()
        {
            if (_nv == null || !_nv.IsValid()) return;
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            Dispelled++;
            try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                MagiaLang.Tr("Zaklęcie obiektu zdjęte")); }
            catch (Exception ex) { MagiaLog.Site("MagiaObjSign.Dispel#msg", ex); }
            ZNetScene.instance?.Destroy(gameObject);
        }

        /// <summary>
        /// Called from outside, it runs at most every 0.5 s. It iterates backwards so nulls can be
        /// removed in place, and passes the same 0.5 s to Tick, where it drives the door timer.
        /// Each sign's errors are caught separately, so one failing sign does not stop the others.
        /// </summary>
        internal static void TickAll()
        {
            if (Time.time < s_next) return;
            s_next = Time.time + 0.5f;
            Transform cam = GameCamera.instance != null
                ? GameCamera.instance.transform : null;
            for (int i = s_all.Count - 1; i >= 0; i--)
            {
                MagiaObjSign s = s_all[i];
                if (s == null) { s_all.RemoveAt(i); continue; }
                try
                {
                    s.Tick(0.5f); // re-check bound / restore / expire
                    if (cam != null && s != null) s.Cull(cam.position);
                }
                catch (Exception ex) { MagiaLog.Site("MagiaObjSign.Tick", ex); }
            }
        }

        /// <summary>
        /// The order matters: finish Init, then handle expiry or a vanished target, then settle
        /// which sign holds the target, and only then apply. A target counts as gone only when it
        /// has neither an instance nor a ZDO. An unloaded target whose ZDO still exists keeps the
        /// sign; the effect is restored and reapplied when the target loads again.
        /// </summary>
        private void Tick(float dt)
        {
            if (!_ready) { Init(); return; }
            if (_nv == null || !_nv.IsValid()) return;
            bool expired = MagiaObjSpellRules.Expired(CircleLifetime.AgeSeconds(_nv.GetZDO()));
            GameObject target = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(Target) : null;
            bool gone = target == null && ZDOMan.instance != null
                && ZDOMan.instance.GetZDO(Target) == null;
            // Every client restores its own local changes, but only the sign's owner destroys the
            // networked object.
            if (expired || gone)
            {
                Restore();
                if (_nv.IsOwner())
                {
                    MagiaObjSpell.Expired++;
                    ZNetScene.instance?.Destroy(gameObject);
                }
                return;
            }
            // If the previous holder expired or was destroyed, this sign takes the registry slot.
            MagiaObjSign holder = On(Target);
            if (holder == null)
            {
                s_on[Target] = this;
                holder = this;
            }
            if (holder != this)
            {
                Restore();
                if (_nv.IsOwner())
                {
                    Duplicates++;
                    ZNetScene.instance?.Destroy(gameObject);
                }
                return;
            }
            // Covers the first apply, a reloaded target with a new instance, and an unloaded
            // target (null), where only Restore runs. Restore before ApplyTo is required, or Keep
            // would save already-changed values as originals.
            if (target != _applied)
            {
                Restore();
                if (target != null) ApplyTo(target);
            }
            if (Rune == MagiaRuneId.Shelter && _applied != null) DoorTick(dt);
        }

        /// <summary>
        /// The ring is shown within 50 m and the glyph within 80 m, as decided by
        /// MagiaObjSpellRules.Shown. Culled counts each change of the ring to hidden.
        /// </summary>
        private void Cull(Vector3 cam)
        {
            float dSq = (transform.position - cam).sqrMagnitude;
            bool ring = MagiaObjSpellRules.Shown(dSq, 50f);
            bool glyph = MagiaObjSpellRules.Shown(dSq, 80f);
            if (ring != _ringOn)
            {
                _ringOn = ring;
                if (!ring) Culled++;
            }
            if (_orb != null && glyph != _quadOn)
            {
                _orb.gameObject.SetActive(glyph);
                _quadOn = glyph;
            }
        }

        /// <summary>
        /// Resets the stored birth time to now, restarting the lifetime that Alive and Tick check;
        /// ownership is claimed first so the write belongs to this client. Returns false without a
        /// valid ZNetView.
        /// </summary>
        internal bool Renew()
        {
            if (_nv == null || !_nv.IsValid()) return false;
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            _nv.GetZDO().Set("magia_born_ms", (long)CircleLifetime.NowMs());
            return true;
        }

        /// <summary>
        /// Disposes the ring effect and restores the target. The registry entry is removed only if
        /// it still points at this sign, so a newer holder keeps its slot.
        /// </summary>
        private void OnDestroy()
        {
            try { _ringFx?.Dispose(); }
            catch (Exception ex) { MagiaLog.Site("MagiaObjSign.OnDestroy#ring", ex); }
            Restore();
            MagiaObjSign me;
            if (Target != ZDOID.None && s_on.TryGetValue(Target, out me) && me == this)
                s_on.Remove(Target);
            s_all.Remove(this);
        }

        private void Update()
        {
            // Runs only after Init and BuildQuad have produced the orb and the ring.
            if (!_ready || _orb == null || _ringFx == null) return;
            try
            {
                if (_bornAt < 0f) _bornAt = Time.time;
                Transform cam = GameCamera.instance != null
                    ? GameCamera.instance.transform : null;
                Vector3 grround = GroundCenter;
                Vector3 grN = SurfaceNormal;
                // Hover needs the ring shown (within 50 m) and the camera aiming at the ground
                // disc.
                bool near = _ringOn && cam != null
                    && MagiaSurfaceRules.AimOnDisc(cam.position, cam.forward, grround, grN, 2f, 12f);
                if (near && !_hover) Hovers++;
                _hover = near;
                if (near)
                {
                    try
                    {
                        // Shows the rune name, remaining time and dispel prompt for 0.3 s, renewed
                        // every frame while aimed.
                        MagiaHintHud.Set("obj.sign",
                            "<color=#E8D2A0>" + MagiaObjSpellRules.RuneName(Rune) + "</color>  •  " +
                            MagiaObjSpell.LeftUi(MagiaObjSpellRules.Left(
                                CircleLifetime.AgeSeconds(_nv.GetZDO()))) + "  •  " +
                            MagiaLang.Tr("[PPM 1,5 s] zdejmij"), 0.3f);
                        SignHints++;
                    }
                    catch (System.Exception ex) { MagiaLog.Site("MagiaObjSign.Hint", ex); }
                }
                Vector3 center = _orb.m_glyphPivot != null
                    ? _orb.m_glyphPivot.position : _orb.transform.position;
                // Presence is held up while aimed and during the first 1.8 s after _bornAt, then
                // fades by CirclePresence rules.
                _presence = _pres.Tick(grround, 2f, center,
                    GetInstanceID(), Owner, near
                        || Time.time - _bornAt < 1.8f);
                _orb.SetFade(CirclePresence.Glyph(1f, _presence));
                // The glyph scale changes only on hover transitions, not every frame.
                if (near != _lastHover)
                {
                    _lastHover = near;
                    CircleGlyphScale.Apply(_orb.transform, near, false);
                }
                // A gentle bob of 0.035 m amplitude at 1.3 rad/s, phase-shifted by _seed, applied
                // only on non-steep surfaces.
                if (_surf == null || !_surf.Steep)
                    _orb.transform.localPosition = new Vector3(0f,
                        Mathf.Sin(Time.time * 1.3f + _seed) * 0.035f, 0f);

                // A culled ring gets visibility 0; below 0.02 the ring is hidden rather than drawn
                // nearly transparent.
                float vis = _ringOn
                    ? RuneCircleCore.RingVisPresence(near, Time.time - _bornAt, _presence)
                    : 0f;
                if (vis < 0.02f)
                {
                    _ringFx.Hide();
                }
                else
                {
                    _ringFx.Show(grround, 2f,
                        RuneCircleCore.BoundaryAlpha(0.55f, vis, 1f),
                        RuneCircleCore.BoundaryWidth(0.08f),
                        MagiaSurfaceRing.WarmGold, false);
                }
                _ringFx.Tick();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaObjSign.Update", ex); }
        }

        /// <summary>
        /// Reads the original value, writes the new one and records an undo that writes the
        /// original back. For example, 10 set to 20 is later restored to 10. The undo skips Unity
        /// objects that have been destroyed (Unity's null comparison) but still works on plain
        /// classes such as ItemConversion.
        /// </summary>
        private void Keep<T>(T comp, Func<T, float> get, Action<T, float> set, float value)
            where T : class
        {
            float orig = get(comp);
            set(comp, value);
            _undo.Add(() =>
            {
                UnityEngine.Object uo = comp as UnityEngine.Object;
                if (comp is UnityEngine.Object && uo == null) return;
                set(comp, orig);
            });
        }

        /// <summary>
        /// Records the target, then changes components under it according to the rune. Runes whose
        /// case is empty change nothing. Applied is counted only when at least one undo was
        /// recorded.
        /// </summary>
        private void ApplyTo(GameObject go)
        {
            _applied = go;
            switch (Rune)
            {
            case MagiaRuneId.Eihwaz:
                break;
            case MagiaRuneId.Isaz:
                break;
            case MagiaRuneId.Jeran:
                break;
            case MagiaRuneId.Raidho:
                break;
            case MagiaRuneId.Thurisaz:
                {
                    // Includes inactive Aoe components; pierce, slash and blunt are multiplied by
                    // 1.5 (20 becomes 30), while attack force goes through StakePush.
                    Aoe[] aoes = go.GetComponentsInChildren<Aoe>(true);
                    for (int i = 0; i < aoes.Length; i++)
                    {
                        var a = aoes[i];
                        const float kind = 1.5f;
                        Keep(a, m => m.m_damage.m_pierce, (m, v) => m.m_damage.m_pierce = v,
                            a.m_damage.m_pierce * kind);
                        Keep(a, m => m.m_damage.m_slash, (m, v) => m.m_damage.m_slash = v,
                            a.m_damage.m_slash * kind);
                        Keep(a, m => m.m_damage.m_blunt, (m, v) => m.m_damage.m_blunt = v,
                            a.m_damage.m_blunt * kind);
                        Keep(a, m => m.m_attackForce, (m, v) => m.m_attackForce = v,
                            MagiaObjSpellRules.StakePush(a.m_attackForce));
                    }
                    break;
                }
            case MagiaRuneId.Algiz:
            case MagiaRuneId.Tiwaz:
            case MagiaRuneId.Pertho:
                // A no-op undo makes _undo non-empty, so the sign counts as applied and Restore
                // counts a restore even though no field changes.
                _undo.Add(() => { });
                break;
            case MagiaRuneId.Berkano:
                {
                    var hives = go.GetComponentsInChildren<Beehive>();
                    for (int i = 0; i < hives.Length; i++)
                    {
                        var bh = hives[i];
                        // Honey capacity goes through the float setter and back to int, adding one
                        // (4 becomes 5).
                        Keep(bh, m => m.m_secPerUnit, (m, v) => m.m_secPerUnit = v,
                            MagiaObjSpellRules.Faster(bh.m_secPerUnit, 1.3f));
                        Keep(bh, m => m.m_maxHoney, (m, v) => m.m_maxHoney = (int)v,
                            bh.m_maxHoney + 1);
                    }
                    break;
                }
            case MagiaRuneId.Kenaz:
                {
                    // Fuel lasts twice as long, cooking times are sped up by factor 1.3 through
                    // the rules, and smelters are only changed when the target's prefab name
                    // passes IsSmelterName.
                    var fireCraft = go.GetComponentsInChildren<Fireplace>();
                    for (int i = 0; i < fireCraft.Length; i++)
                    {
                        var fp = fireCraft[i];
                        Keep(fp, m => m.m_secPerFuel, (m, v) => m.m_secPerFuel = v,
                            fp.m_secPerFuel * 2f);
                    }
                    var cooks = go.GetComponentsInChildren<CookingStation>();
                    for (int i = 0; i < cooks.Length; i++)
                    {
                        var conv = cooks[i].m_conversion;
                        for (int c = 0; conv != null && c < conv.Count; c++)
                        {
                            CookingStation.ItemConversion cv = conv[c];
                            if (cv == null) continue;
                            Keep(cv, m => m.m_cookTime, (m, v) => m.m_cookTime = v,
                                MagiaObjSpellRules.Faster(cv.m_cookTime, 1.3f));
                        }
                    }
                    if (MagiaObjSpellRules.IsSmelterName(
                            Utils.GetPrefabName(go.name)))
                    {
                        var msRoot = go.GetComponentsInChildren<Smelter>();
                        for (int i = 0; i < msRoot.Length; i++)
                        {
                            var m = msRoot[i];
                            Keep(m, s => s.m_secPerProduct, (s, v) => s.m_secPerProduct = v,
                                MagiaObjSpellRules.Faster(m.m_secPerProduct, 1.25f));
                        }
                    }
                    break;
                }
            case MagiaRuneId.Fehu:
                {
                    // The smelter speed factor depends on whether the target itself is a smelter
                    // by prefab name. A factor of exactly 1 records a no-op undo instead of
                    // changing the field.
                    bool smeltRoot = MagiaObjSpellRules.IsSmelterName(
                        Utils.GetPrefabName(go.name));
                    var smelters = go.GetComponentsInChildren<Smelter>();
                    for (int i = 0; i < smelters.Length; i++)
                    {
                        var s = smelters[i];
                        float sf = MagiaObjSpellRules.FehuSpeedFor(smeltRoot);
                        if (sf != 1f)
                            Keep(s, m => m.m_secPerProduct, (m, v) => m.m_secPerProduct = v,
                                MagiaObjSpellRules.Faster(s.m_secPerProduct, sf));
                        else _undo.Add(() => { });
                    }
                    var sapCollectors = go.GetComponentsInChildren<SapCollector>();
                    for (int i = 0; i < sapCollectors.Length; i++)
                    {
                        var sap = sapCollectors[i];
                        Keep(sap, m => m.m_secPerUnit, (m, v) => m.m_secPerUnit = v,
                            MagiaObjSpellRules.Faster(sap.m_secPerUnit, 1.25f));
                    }
                    var fermenters = go.GetComponentsInChildren<Fermenter>();
                    for (int i = 0; i < fermenters.Length; i++)
                    {
                        var ferm = fermenters[i];
                        Keep(ferm, m => m.m_fermentationDuration, (m, v) => m.m_fermentationDuration = v,
                            MagiaObjSpellRules.Faster(ferm.m_fermentationDuration, 1.25f));
                    }
                    break;
                }
            case MagiaRuneId.Uruz:
                {
                    var vagons = go.GetComponentsInChildren<Vagon>();
                    for (int i = 0; i < vagons.Length; i++)
                    {
                        var vg = vagons[i];
                        // Multiplies the carried-item mass factor by 0.7, so 1 becomes 0.7.
                        Keep(vg, m => m.m_itemWeightMassFactor, (m, val) => m.m_itemWeightMassFactor = val,
                            vg.m_itemWeightMassFactor * 0.7f);
                    }
                    break;
                }
            case MagiaRuneId.Light:
                {
                    // Fuel lasts twice as long and light range grows by 1.5 (10 becomes 15),
                    // including inactive lights. Flicker base intensity (x1.3) and LOD range
                    // (x1.5) are reached through reflected field refs and skipped when those
                    // fields were not found.
                    var fires = go.GetComponentsInChildren<Fireplace>();
                    for (int i = 0; i < fires.Length; i++)
                    {
                        var fp = fires[i];
                        Keep(fp, m => m.m_secPerFuel, (m, v) => m.m_secPerFuel = v,
                            fp.m_secPerFuel * 2f);
                    }
                    var lights = go.GetComponentsInChildren<Light>(true);
                    for (int i = 0; i < lights.Length; i++)
                    {
                        var l = lights[i];
                        Keep(l, m => m.range, (m, v) => m.range = v,
                            l.range * 1.5f);
                    }
                    var flickers = go.GetComponentsInChildren<LightFlicker>(true);
                    for (int i = 0; i < flickers.Length; i++)
                    {
                        var lf = flickers[i];
                        var fr = s_flickBase;
                        if (fr != null)
                            Keep(lf, m => fr(m), (m, v) => fr(m) = v,
                                fr(lf) * 1.3f);
                    }
                    var lods = go.GetComponentsInChildren<LightLod>(true);
                    for (int i = 0; i < lods.Length; i++)
                    {
                        var ll = lods[i];
                        var fr = s_lodRange;
                        if (fr != null)
                            Keep(ll, m => fr(m), (m, v) => fr(m) = v,
                                fr(ll) * 1.5f);
                    }
                    break;
                }
            case MagiaRuneId.Ansuz:
                break;
            case MagiaRuneId.Mannaz:
                break;
            }
            if (_undo.Count > 0) MagiaObjSpell.Applied++;
        }

        /// <summary>
        /// Built once through reflection; each is null when the field is missing, which ApplyTo
        /// checks before use.
        /// </summary>
        private static readonly AccessTools.FieldRef<LightLod, float> s_lodRange = SafeRef<LightLod>("m_baseRange");
        private static readonly AccessTools.FieldRef<LightFlicker, float> s_flickBase = SafeRef<LightFlicker>("m_baseIntensity");

        /// <summary>
        /// Returns null when the field does not exist or reflection throws; the exception is
        /// logged.
        /// </summary>
        private static AccessTools.FieldRef<T, float> SafeRef<T>(string f)
        {
            try
            {
                return AccessTools.Field(typeof(T), f) != null
                    ? AccessTools.FieldRefAccess<T, float>(f) : null;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaObjSpell#L960", ex); return null; }
        }

        /// <summary>
        /// Runs undos newest-first, so a field changed twice ends at its first original. A failing
        /// undo is logged without stopping the rest. Restored is counted only when something was
        /// undone, while the target, the station cache and the door timer are always cleared.
        /// </summary>
        private void Restore()
        {
            if (_undo.Count > 0)
            {
                for (int i = _undo.Count - 1; i >= 0; i--)
                    try { _undo[i](); }
                    catch (Exception ex) { MagiaLog.Site("MagiaObjSign.Restore", ex); }
                _undo.Clear();
                MagiaObjSpell.Restored++;
            }
            _applied = null;
            _station = null;
            _doorOpen = 0f;
        }

        /// <summary>
        /// Reads the door state from the target's ZDO. A nonzero state adds dt to the open time,
        /// and state 0 resets it. Only the door's owner writes state 0 when DoorClose says so, and
        /// then the timer restarts.
        /// </summary>
        private void DoorTick(float dt)
        {
            ZNetView zn = _applied.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()
                || _applied.GetComponentInChildren<Door>() == null) return;
            var z = zn.GetZDO();
            int st = z.GetInt(ZDOVars.s_state, 0);
            _doorOpen = st != 0 ? _doorOpen + dt : 0f;
            if (zn.IsOwner() && MagiaObjSpellRules.DoorClose(st, _doorOpen))
            {
                z.Set(ZDOVars.s_state, 0);
                _doorOpen = 0f;
                MagiaObjSpell.DoorsClosed++;
            }
        }
    }
}

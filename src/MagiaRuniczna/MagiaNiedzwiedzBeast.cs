/*
 * Drives one spawned man-eating beast. Awake reads its tier and prey from the ZDO, then enlarges,
 * renames and strengthens it. Start tints it red, hooks death logging and makes sure a
 * MagiaOdynTimed component is attached. Once per TrackEvery seconds, and only on the ZDO owner,
 * Update either chases the prey, hands ZDO ownership to the nearest other player through Handoff,
 * or destroys the beast once the prey has been lost long enough. While the ZDO's ZLeft value is
 * positive, Update runs Retain instead, which chases the nearest player until RetainOver says the
 * beast should leave.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.581: Niedźwiedź ludożerca – komponent bestii; logika działa u właściciela ZDO.
    // Tropi ofiarę zapisaną w ZDO ("mr_niedz_prey"). Gdy ofiara ginie, jest nieobecna, jest w portalu
    // lub dalej niż 300 m przez 60 s, własność przechodzi do najbliższego innego gracza
    // (ZDO.SetOwner, 0.40.585), inaczej bestia odchodzi. Skala ×1,3, czerwony odcień.
    internal sealed class MagiaNiedzwiedzBeast : MonoBehaviour
    {
        /// <summary>
        /// Registry of live instances: Awake adds each one and OnDestroy removes it.
        /// </summary>
        internal static readonly List<MagiaNiedzwiedzBeast> All = new List<MagiaNiedzwiedzBeast>();
        /// <summary>
        /// Shared across instances and incremented once per completed Tint call, whichever tinting
        /// path ran.
        /// </summary>
        internal static int Tinted;
        internal int Tier { get; private set; }

        private Character _c;
        private ZNetView _nv;
        private MonsterAI _ai;
        /// <summary>
        /// _trackAt is the next Time.time at which Update does work. _lostSince is -1 while the
        /// prey is alive within LoseRange, and otherwise the time it was first seen missing or out
        /// of range.
        /// </summary>
        private float _trackAt, _lostSince = -1f;
        /// <summary>
        /// Read once in Awake and not re-read from the ZDO afterwards, so a later change to the
        /// stored prey does not reach this instance.
        /// </summary>
        private ZDOID _prey = ZDOID.None;
        /// <summary>
        /// Keeps the hunt log line to one per instance.
        /// </summary>
        private bool _logged;

        private void Awake()
        {
            _c = GetComponent<Character>();
            _nv = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            All.Add(this);
            try
            {
                // Without a valid view there is no ZDO, so tier falls back to 0 and the prey stays
                // ZDOID.None.
                var z = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                // A stored tier of 9 clamps to 7, which gives a health multiplier of 4 × (1 + 0.5
                // × 7) = 18.
                Tier = MagiaNiedzwiedzRules.ClampTier(z != null ? z.GetInt("mr_niedz_tier") : 0);
                if (z != null) _prey = z.GetZDOID("mr_niedz_prey");
                // Multiplies the existing scale, so the 1.3 factor stacks on the prefab's own
                // scale.
                transform.localScale *= MagiaNiedzwiedzRules.Scale;
                if (_c != null)
                {
                    _c.m_name = MagiaLang.Tr(MagiaNiedzwiedzRules.Name);
                    // Scales the prefab's base health, for example ×8 at tier 2.
                    _c.m_health *= MagiaNiedzwiedzRules.Health(Tier);
                    _c.m_boss = false;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedzBeast.Awake", e); }
        }

        private void Start()
        {
            try
            {
                Tint();
                // Subscribed in Start, after Awake has resolved _c.
                if (_c != null) _c.m_onDeath += OnDeath;
                // Added only when absent, so the object never carries two of them.
                if (GetComponent<MagiaOdynTimed>() == null) gameObject.AddComponent<MagiaOdynTimed>();
                // Only the owner starts hunting straight away; other clients just show the beast.
                if (_ai != null && Owner) { _ai.SetHuntPlayer(true); _ai.Alert(); }
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedzBeast.Start", e); }
        }

        /// <summary>
        /// Uses MaterialMan when an instance exists. Otherwise it writes _Color into each child
        /// renderer's property block, including inactive renderers.
        /// </summary>
        private void Tint()
        {
            var col = new Color(MagiaNiedzwiedzRules.R, MagiaNiedzwiedzRules.G, MagiaNiedzwiedzRules.B, 1f);
            int id = Shader.PropertyToID("_Color");
            if (MaterialMan.instance != null)
            {
                MaterialMan.instance.SetValue(gameObject, id, col, true);
                Tinted++;
                return;
            }
            var mpb = new MaterialPropertyBlock();
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so effects keep their own colours.
                if (r == null || r is ParticleSystemRenderer) continue;
                // The current block is fetched first so that only _Color is overridden and other
                // per-renderer values survive.
                r.GetPropertyBlock(mpb);
                mpb.SetColor(id, col);
                r.SetPropertyBlock(mpb);
            }
            Tinted++;
        }

        private bool Owner => _nv != null && _nv.IsValid() && _nv.IsOwner();

        /// <summary>
        /// Linear search by ZDOID. It returns null when no prey is stored or the prey is not among
        /// the loaded players.
        /// </summary>
        private Player Prey()
        {
            if (_prey == ZDOID.None) return null;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p.GetZDOID() == _prey) return p;
            return null;
        }

        private void Update()
        {
            // The throttle runs before the ownership check, so every instance reschedules itself
            // even when it will do nothing.
            if (Time.time < _trackAt) return;
            _trackAt = Time.time + MagiaNiedzwiedzRules.TrackEvery;

            try
            {
                // Only the ZDO owner makes decisions; everyone else leaves the beast alone.
                if (!Owner || _c == null || _c.IsDead()) return;
                var z = _nv.GetZDO();
                // A positive value marks a completed handoff, and from then on Retain replaces
                // prey tracking.
                if (z.GetLong(MagiaNiedzwiedzRules.ZLeft, 0L) > 0L)
                {
                    Retain(z);
                    return;
                }
                var prey = Prey();
                bool have = prey != null && !prey.IsDead();
                // NaN when there is no living prey, so Finite checks in the rules treat the
                // distance as unknown.
                float dist = have ? Utils.DistanceXZ(prey.transform.position, transform.position) : float.NaN;
                // The timer starts at the first miss. Example: prey stays 350 m away from t = 10,
                // so at t = 70 lostFor is 60 and the prey counts as lost.
                if (have && dist <= MagiaNiedzwiedzRules.LoseRange) _lostSince = -1f;
                else if (_lostSince < 0f) _lostSince = Time.time;
                float lostFor = _lostSince < 0f ? 0f : Time.time - _lostSince;

                // The reason string is only built when NeedHeir is true. If Handoff finds no heir,
                // control falls through to the Lost check, so a dead prey with nobody nearby keeps
                // the beast around until lostFor reaches 60 s.
                if (MagiaNiedzwiedzRules.NeedHeir(prey != null, prey != null && prey.IsDead(),
                        prey != null && prey.IsTeleporting(), dist, lostFor)
                    && Handoff(prey, "ofiara " + (prey == null ? "nieobecna" : prey.IsDead() ? "zginęła"
                        : prey.IsTeleporting() ? "w portalu" : dist.ToString("0") + " m")))
                    return;

                // Destroys the beast only after 60 s without a living prey inside 300 m.
                if (MagiaNiedzwiedzRules.Lost(have, dist, lostFor))
                {
                    MagiaNiedzwiedz.Lost++;
                    MagiaRunicznaPlugin.Log?.LogInfo("0.40.581: Niedźwiedź ludożerca – ofiara "
                        + (have ? dist.ToString("0") + " m" : "nieobecna") + " przez "
                        + MagiaNiedzwiedzRules.LoseSec.ToString() + " s, niedźwiedź odchodzi");
                    MagiaOwn.Destroy(gameObject);
                    return;
                }

                // Between 150 m and 300 m the beast neither leaves nor is steered.
                if (have && dist <= MagiaNiedzwiedzRules.TrackRange && _ai != null)
                {
                    // The AI target is overwritten only when the Target accessor is available.
                    // Hunting and alert state are set either way.
                    if (MagiaNiedzwiedz.Target != null) MagiaNiedzwiedz.Target(_ai) = prey;
                    _ai.SetHuntPlayer(true);
                    _ai.Alert();
                    // Aggravation is set only when it is not already on.
                    if (!_ai.IsAggravated()) _ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                    MagiaNiedzwiedz.Hunts++;
                    if (!_logged)
                    {
                        _logged = true;
                        MagiaRunicznaPlugin.Log?.LogInfo("0.40.581: Niedźwiedź ludożerca – tropi gracza "
                            + prey.GetPlayerName() + " (" + dist.ToString("0") + " m), zdrowie "
                            + _c.GetMaxHealth().ToString("0") + ", poziom " + Tier.ToString());
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedzBeast.Update", e); }
        }

        // Własność ZDO bierze najbliższy inny żywy gracz w zasięgu (0.40.585).
        // Gdy nikogo nie ma, zwraca false.
        private bool Handoff(Player not, string why)
        {
            // Collects candidates as pairs of ZDO owner id and XZ distance, skipping the excluded
            // player, dead or teleporting players, and players without a valid view.
            var cands = new List<KeyValuePair<long, float>>();
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p == not || p.IsDead() || p.IsTeleporting()) continue;
                var nv = p.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                cands.Add(new KeyValuePair<long, float>(nv.GetZDO().GetOwner(),
                    Utils.DistanceXZ(p.transform.position, transform.position)));
            }
            // The excluded player's owner id, or 0, is passed to PickHeir so that player cannot be
            // chosen again.
            var heir = MagiaNiedzwiedzRules.PickHeir(
                not != null && not.GetComponent<ZNetView>() != null && not.GetComponent<ZNetView>().IsValid()
                    ? not.GetComponent<ZNetView>().GetZDO().GetOwner() : 0L, cands);
            // && binds tighter than ||, so this fails when there is no heir, or when the heir is
            // this session while the excluded player is the local one.
            if (heir == 0 || heir == ZDOMan.GetSessionID() && not == Player.m_localPlayer) return false;
            // Returning true makes Update stop for this tick.
            MagiaNiedzwiedz.GiveAway(_nv.GetZDO(), heir);
            MagiaNiedzwiedz.Handoffs++;
            MagiaRunicznaPlugin.Log?.LogInfo("0.40.585: Niedźwiedź ludożerca – " + why + ", przechodzi do gracza "
                + heir.ToString() + " na " + MagiaNiedzwiedzRules.RetainSec.ToString("0") + " s");
            return true;
        }

        // Po oddaniu: przez 60 s podąża za najbliższym graczem; gdy lokalny gracz odszedł,
        // oddaje dalej. Po 60 s lub gdy nikogo nie ma w pobliżu – znika.
        private void Retain(ZDO z)
        {
            // left is the handoff moment in seconds, converted from the milliseconds stored under
            // ZLeft.
            double now = MagiaZjawy.NowSec();
            double left = z.GetLong(MagiaNiedzwiedzRules.ZLeft, 0L) / 1000.0;
            Player best = null;
            float nearest = float.NaN;
            // Nearest living, non-teleporting player at any distance; RetainOver applies the 64 m
            // limit later.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p == null || p.IsDead() || p.IsTeleporting()) continue;
                float d = Utils.DistanceXZ(p.transform.position, transform.position);
                if (float.IsNaN(nearest) || d < nearest) { nearest = d; best = p; }
            }
            var me = Player.m_localPlayer;
            // While the 60 s are still running and the local owner is gone, dead, teleporting or
            // beyond 64 m, ownership is passed on again, excluding the local player.
            if ((me == null || me.IsDead() || me.IsTeleporting()
                    || Utils.DistanceXZ(me.transform.position, transform.position) > MagiaNiedzwiedzRules.HeirRange)
                && now - left < MagiaNiedzwiedzRules.RetainSec
                && Handoff(me, "nowy właściciel odszedł"))
                return;
            // Ends after 60 s, or immediately when nobody is within 64 m.
            if (MagiaNiedzwiedzRules.RetainOver(left, now, nearest))
            {
                MagiaNiedzwiedz.Retained++;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.585: Niedźwiedź ludożerca – "
                    + (now - left >= MagiaNiedzwiedzRules.RetainSec ? "60 s minęło" : "nikogo w pobliżu")
                    + ", odchodzi");
                MagiaOwn.Destroy(gameObject);
                return;
            }
            // Chases the nearest player found above, even one who is not the current owner.
            if (best != null && _ai != null)
            {
                if (MagiaNiedzwiedz.Target != null) MagiaNiedzwiedz.Target(_ai) = best;
                _ai.SetHuntPlayer(true);
                _ai.Alert();
                if (!_ai.IsAggravated()) _ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
            }
        }

        private void OnDeath()
        {
            MagiaNiedzwiedz.Deaths++;
            try
            {
                // m_lastHit is read by reflection through Traverse. A missing hit or attacker logs
                // the fallback name.
                var hit = _c != null ? Traverse.Create(_c).Field("m_lastHit").GetValue<HitData>() : null;
                var atk = hit != null ? hit.GetAttacker() : null;
                MagiaRunicznaPlugin.Log?.LogInfo("0.40.581: Niedźwiedź ludożerca pokonany (poziom " + Tier.ToString()
                    + ", ostatni cios: " + (atk != null ? atk.GetHoverName() : "nieznany") + ")");
            }
            catch (Exception e) { MagiaLog.Site("MagiaNiedzwiedzBeast.OnDeath", e); }
        }

        /// <summary>
        /// Keeps All free of destroyed instances.
        /// </summary>
        private void OnDestroy() { All.Remove(this); }
    }
}

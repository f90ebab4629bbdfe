/*
 * Turns guard stones into rune turrets and support auras by attaching a component to every
 * PrivateArea in a Harmony Awake postfix; a stone counts as a rune stone when its ZDO holds a rune
 * number. The ZDO owner scans for hostile characters, fires projectiles or special effects, and
 * pays each shot from a reserve (Zapas). That reserve is stored in ZDO keys together with its
 * capacity, heat, next-shot time and overheat cooldown. Support runes drain the reserve per second
 * on the owner, while each client grants its own player a short-lived status effect. Engraving and
 * pouring go client → ZDO owner by RPC; the owner validates and writes the ZDO, then acks so the
 * sender deducts energy locally. Other patches lift rune stones out of the global area list during
 * CheckAccess, and a Projectile.OnHit prefix applies blind, splash and no-friendly-fire rules to
 * shots it tracks by instance id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Moc Strażnika na kamieniu strażniczym: runy bojowe strzelają w potwory i opłacają strzały
    /// Zapasem zapisanym w ZDO kamienia; runy wsparcia nadają status Mocy graczom w 15 m.
    /// Kamień z Mocą nie blokuje dostępu innym.
    /// </summary>
    internal sealed class MagiaWardGun : MonoBehaviour
    {
        /// <summary>
        /// Reads true while E is unbound, so Value is usable before Apply has bound the entry.
        /// </summary>
        internal sealed class ConfigEntryBool
        {
            internal ConfigEntry<bool> E;
            internal bool Value { get { return E == null || E.Value; } }
        }
        internal static ConfigEntryBool Enabled;
        internal const string BlindSE = "MR_DzialkoOslepienie";
        internal const string BossBlindSE = "MR_DzialkoOslepienieBoss";
        /// <summary>
        /// Field reference into the projectile's status hash; ProjPre overwrites it after Setup to
        /// choose the boss or regular blind per target.
        /// </summary>
        private static AccessTools.FieldRef<Projectile, int> s_projStatus;
        /// <summary>
        /// Stays null when IsPermitted cannot be found by reflection; every caller then treats only
        /// the creator (or no one) as trusted.
        /// </summary>
        private static Func<PrivateArea, long, bool> s_isPermitted;
        /// <summary>
        /// Process-wide counters bumped on refused requests, fired volleys and shots dropped by the
        /// per-target limit.
        /// </summary>
        internal static int Refused, Shots, Skipped;

        private PrivateArea _area;
        private ZNetView _nv;
        private Piece _piece;
        /// <summary>
        /// _heat is the owner's working copy of turret heat: it is seeded from KHeat once per
        /// ownership stretch and written back through the throttled WriteHeat.
        /// </summary>
        private float _scanAt, _heat;
        private const float HeatWriteSec = 0.5f;
        private float _heatWriteAt;
        /// <summary>
        /// Set by PickTarget, OwnerSupport and the Uruz branch; ScanEvery uses it to pick the next
        /// scan interval.
        /// </summary>
        private bool _near, _heatSeeded;
        private Character _target;
        /// <summary>
        /// s_all caches the game's own static area list, so removals through it change what
        /// CheckAccess sees; s_removed holds exactly the stones AccessPre took out, until AccessFin
        /// puts them back.
        /// </summary>
        private static List<PrivateArea> s_all;
        private static List<PrivateArea> s_removed;

        // ---------------- hook (statyczny – na instancji PrivateArea w prefabie) ----------------
        internal static void Apply(Harmony h, ConfigFile cfg)
        {
            // Everything runs inside one try: if a patch target is missing, the exception is
            // logged and the remaining patches and registrations are skipped.
            try
            {
                Enabled = new ConfigEntryBool { E = cfg.Bind("6 - Kamień strażniczy", "DzialkoRuniczneV1", true,
                    "0.40.617: Moc Strażnika – Zaklęty kamień z Kręgu (14 run), młotek; krótkie E = bańka, przytrzymaj E = Zapas; bojowe strzelają w potwory/bossów, wsparcia w 15 m; max 2 / gracza; kamień z Mocą nie blokuje innych") };
                s_projStatus = AccessTools.FieldRefAccess<Projectile, int>("m_statusEffectHash");
                var ip = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
                // Each call goes through MethodInfo.Invoke with a fresh argument array and unboxes
                // the bool result.
                if (ip != null) s_isPermitted = (a, id) => (bool)ip.Invoke(a, new object[] { id });
                h.Patch(AccessTools.Method(typeof(PrivateArea), "Awake"), postfix: new HarmonyMethod(typeof(MagiaWardGun), nameof(AwakePost)));
                // The finalizer runs even when CheckAccess throws, so stones removed by the prefix
                // are restored in every outcome.
                h.Patch(AccessTools.Method(typeof(PrivateArea), "CheckAccess"),
                    prefix: new HarmonyMethod(typeof(MagiaWardGun), nameof(AccessPre)),
                    finalizer: new HarmonyMethod(typeof(MagiaWardGun), nameof(AccessFin)));
                h.Patch(AccessTools.Method(typeof(PrivateArea), "Interact"),
                    prefix: new HarmonyMethod(typeof(MagiaWardGun), nameof(InteractPre)));
                h.Patch(AccessTools.Method(typeof(PrivateArea), "GetHoverText"), postfix: new HarmonyMethod(typeof(MagiaWardGun), nameof(HoverPost)));
                h.Patch(AccessTools.Method(typeof(Projectile), "OnHit"), prefix: new HarmonyMethod(typeof(MagiaWardGun), nameof(ProjPre)));
                // The two blind effects differ only in duration, 4 s for ordinary targets and 1 s
                // for bosses; ProjPre picks one per hit.
                AddBlind(BlindSE, 4f);
                AddBlind(BossBlindSE, 1f);
                // Only support guns get a status effect; this loop also fills s_moc, which
                // LocalSupport later reads to set icons.
                foreach (MagiaWardGunRules.Gun g in MagiaWardGunRules.Guns)
                    if (g.Support) AddMoc(g);
                h.Patch(AccessTools.Method(typeof(Player), "SetMaxStamina"), prefix: new HarmonyMethod(typeof(MagiaWardGun), nameof(MaxStaminaPre)));
                // Every declared CalculateComfortLevel overload that returns int gets the postfix,
                // because ComfortPost only touches the int result.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(SE_Rested)))
                    if (m.Name == "CalculateComfortLevel" && m.ReturnType == typeof(int))
                        h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaWardGun), nameof(ComfortPost)));
                MagiaWardGunPiece.Apply(h);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.Apply", e); }
        }

        /// <summary>
        /// The blind class comes from another enchant class; the name set here is the same string
        /// hashed into BlindHash and BossBlindHash, which is how ProjPre finds the registered
        /// effect.
        /// </summary>
        private static void AddBlind(string name, float ttl)
        {
            MagiaEnchantSowilo.SE_Blind se = ScriptableObject.CreateInstance<MagiaEnchantSowilo.SE_Blind>();
            se.name = name;
            se.m_name = "Oślepienie";
            se.m_tooltip = "Widzi 60% słabiej.";
            se.m_ttl = ttl;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Hashes the same name that AddMoc gives the effect, so the hash matches the registered
        /// status; a rune without a gun yields 0, which LocalSupport treats as no effect.
        /// </summary>
        internal static int MocHash(int rune)
        {
            var g = MagiaWardGunRules.Find(rune); return g == null ? 0 : ("MR_MocStraznika_" + g.Name).GetStableHashCode();
        }
        /// <summary>
        /// The 2 s lifetime is refreshed by LocalSupport every 0.5 s while the player qualifies, so
        /// the effect lapses about 2 s after the player leaves range, the bubble turns off or the
        /// reserve empties.
        /// </summary>
        private static void AddMoc(MagiaWardGunRules.Gun g)
        {
            SE_Moc se = ScriptableObject.CreateInstance<SE_Moc>();
            se.name = "MR_MocStraznika_" + g.Name;
            se.m_name = "Moc Strażnika: " + g.Name;
            se.m_tooltip = MagiaWardGunRules.DescOf(g.Rune);
            se.m_ttl = 2f;
            se.Rune = g.Rune;
            s_moc[g.Rune] = se;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
        }
        /// <summary>
        /// Removes each listed Dagaz status and the Thurisaz bleed, and returns how many it
        /// removed; a null SEMan gives 0. SE_Moc for rune 20 adds the result to Cleanses.
        /// </summary>
        internal static int Cleanse(SEMan sem)
        {
            if (sem == null) return 0; int r = 0;
            foreach (string dbg in MagiaWardGunRules.DagazStatuses)
            {
                int hash = dbg.GetStableHashCode();
                if (sem.HaveStatusEffect(hash)) { sem.RemoveStatusEffect(hash, true); r++; }
            }
            if (sem.HaveStatusEffect(RuneOfThurisaz.SE_ThurisazBleed.Hash))
            { sem.RemoveStatusEffect(RuneOfThurisaz.SE_ThurisazBleed.Hash, true); r++; }
            return r;
        }

        /// <summary>
        /// Acts only for the local player, before the setter stores the value: with the rune 7
        /// effect a max stamina of 100 becomes 115. Other players are left to their own clients.
        /// </summary>
        private static void MaxStaminaPre(Player __instance, ref float stamina)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || __instance.GetSEMan() == null) return;
                if (__instance.GetSEMan().HaveStatusEffect(MocHash(7))) stamina *= 1.15f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.MaxStaminaPre", e); }
        }

        /// <summary>
        /// Checks the local player rather than the character the rested effect belongs to, then
        /// adds 2 to the computed comfort, e.g. 5 becomes 7; ComfortBonus records the bonus
        /// applied.
        /// </summary>
        private static void ComfortPost(ref int __result)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (p == null || p.GetSEMan() == null || !p.GetSEMan().HaveStatusEffect(MocHash(1))) return;
                __result += 2; ComfortBonus = 2;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.ComfortPost", e); }
        }
        /// <summary>
        /// Pure form of the same +2 comfort rule: (3, true) gives 5, (3, false) gives 3.
        /// </summary>
        internal static int ComfortWithMoc(int baseComfort, bool hasWunjoSe)
        {
            return hasWunjoSe ? baseComfort + 2 : baseComfort;
        }

        /// <summary>
        /// Player id 0 is never trusted; otherwise the stone's creator, or anyone the area's
        /// permitted list accepts, counts as trusted.
        /// </summary>
        private bool Trusted(long pid)
        {
            return pid != 0 && (pid == Creator || (s_isPermitted != null && s_isPermitted(_area, pid)));
        }

        // Wsparcie liczone LOKALNIE: każdy klient sam nadaje sobie status Mocy.
        private float _supAt;
        /// <summary>
        /// Runs on every client for its own player only, at most twice per second; the status is
        /// refreshed, not stacked, so one effect per rune stays active while in range.
        /// </summary>
        private void LocalSupport(MagiaWardGunRules.Gun g)
        {
            // Rescheduling happens before the other checks, so a refused check still waits 0.5 s
            // before the next try.
            if (Time.time < _supAt) return; _supAt = Time.time + 0.5f;
            Player p = Player.m_localPlayer; if (p == null || !WardOn || Zapas <= 0.001f) return;
            if (Vector3.Distance(p.transform.position, transform.position) > 15f) return;
            if (!MagiaWardGunRules.Friendly(true, p.IsDead(), p.IsPVPEnabled(), Trusted(p.GetPlayerID()))) return;
            var sem = p.GetSEMan(); int h = MocHash(g.Rune);
            if (sem == null || h == 0) return;
            SE_Moc seDef; StatusEffect st;
            // Ikona z prefabu kamienia: brak grafiki jest akceptowalny, brak statusu Mocy NIE.
            if (s_moc.TryGetValue(g.Rune, out seDef) && seDef.m_icon == null && ZNetScene.instance != null)
            {
                // The icon is copied once from the guard_stone prefab's piece into the shared
                // definition; if the prefab has no icon, the effect is still granted without one.
                GameObject gp = ZNetScene.instance.GetPrefab("guard_stone"); Piece pp = gp != null ? gp.GetComponent<Piece>() : null;
                if (pp != null) seDef.m_icon = pp.m_icon;
            }
            // ResetTime restarts the 2 s lifetime of an existing effect; a new effect is added
            // only when none is present.
            st = sem.GetStatusEffect(h);
            if (st != null) st.ResetTime(); else sem.AddStatusEffect(h, true);
        }

        private float _drainAt;
        private RuneGlyphOrb _glyph;
        internal static int Heals, Cleanses;
        internal static float Drained;
        internal static int ComfortBonus;

        /// <summary>
        /// Owner-only drain for support runes, once per second: it counts friendly players within
        /// 15 m and how many are wounded, and SupportDrain turns those counts into a per-second
        /// cost.
        /// </summary>
        private void OwnerSupport(MagiaWardGunRules.Gun g)
        {
            if (Time.time < _drainAt) return;
            // dt bills for time elapsed since the last scheduled tick: on schedule it is 1; a tick
            // 2 s late gives 3; it is capped at 5, and the very first tick uses 1. _drainAt is
            // advanced even while the bubble is off, so time spent off is not billed later.
            float dt = _drainAt <= 0f ? 1f : Mathf.Min(5f, Time.time - _drainAt + 1f); _drainAt = Time.time + 1f;
            if (!WardOn) return;
            int n = 0, wounded = 0; float share;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || Vector3.Distance(p.transform.position, transform.position) > 15f) continue;
                if (!MagiaWardGunRules.Friendly(true, p.IsDead(), p.IsPVPEnabled(), Trusted(p.GetPlayerID()))) continue;
                n++; if (p.GetHealth() < p.GetMaxHealth()) wounded++;
            }
            _near = n > 0;
            share = MagiaWardGunRules.SupportDrain(g, n, wounded) * dt;
            // The reserve is clamped at zero; Drained accumulates the full share even when less
            // remained.
            if (share > 0f) { _nv.GetZDO().Set(KZapas, Mathf.Max(0f, Zapas - share)); Drained += share; }
        }

        /// <summary>
        /// Adds the component only once per stone, even if Awake runs on an object that already has
        /// it.
        /// </summary>
        private static void AwakePost(PrivateArea __instance)
        {
            try { if (__instance != null && __instance.GetComponent<MagiaWardGun>() == null) __instance.gameObject.AddComponent<MagiaWardGun>(); }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.AwakePost", e); }
        }

        // ---------------------------------------------------------------- instance

        private void Awake()
        {
            _area = GetComponent<PrivateArea>(); _nv = GetComponent<ZNetView>(); _piece = GetComponent<Piece>();
            // Without a network view or ZDO there is nothing to store state in, so the component
            // disables itself and never joins All.
            if (_nv == null || _nv.GetZDO() == null) { enabled = false; return; }
            // These names must match the strings used in InvokeRPC below; the bubble toggle reuses
            // the game's own ToggleEnabled RPC instead.
            _nv.Register<int, int>("MR_WardGunSet", RPC_Set);
            _nv.Register<int, int, float>("MR_WardGunSetAck", RPC_SetAck);
            _nv.Register<float>("MR_WardGunPour", RPC_Pour);
            _nv.Register<float, float>("MR_WardGunPourAck", RPC_PourAck);
            _nv.Register<string, Vector3>("MR_WardShot", RPC_Fx);
            _nv.Register<long, float>("MR_WardNaudizHeal", RPC_NaudizHeal);
            // A random first scan offset of up to 1 s spreads the scans of stones loaded in the
            // same frame.
            _scanAt = Time.time + UnityEngine.Random.Range(0f, 1f);
            All.Add(this); Refresh();
        }
        private void OnDestroy()
        {
            All.Remove(this);
            if (_area != null) s_gunWards.Remove(_area);
        }

        /// <summary>
        /// The ZDO stores rune + 1 so the default 0 means no rune: a stored 8 gives rune 7, and a
        /// stored 0 gives -1.
        /// </summary>
        internal int GunRune { get { return _nv != null && _nv.GetZDO() != null ? _nv.GetZDO().GetInt(KGun, 0) - 1 : -1; } }
        internal MagiaWardGunRules.Gun Gun { get { return GunRune >= 0 ? MagiaWardGunRules.Find(GunRune) : null; } }
        /// <summary>
        /// Zapas and Cap are read from the ZDO on every access, so values written by the owner show
        /// up on every client without local caching.
        /// </summary>
        internal float Zapas { get { return _nv.GetZDO().GetFloat(KZapas, 0f); } }
        internal void ForceRefresh()
        {
            Refresh();
            SyncGlyph(true);
        }
        internal float Cap { get { return _nv.GetZDO().GetFloat(KCap, 0f); } }
        internal long Creator { get { return _piece != null ? _piece.GetCreator() : 0L; } }
        /// <summary>
        /// The game's own enabled flag for the stone's bubble; a missing ZDO reads as off.
        /// </summary>
        private bool WardOn { get { return _nv != null && _nv.GetZDO() != null && _nv.GetZDO().GetBool(ZDOVars.s_enabled, false); } }

        /// <summary>
        /// Membership in s_gunWards is what lets the stone skip CheckAccess; it is recomputed on a
        /// timer, so config changes and rune writes from other peers take effect within one sync
        /// period.
        /// </summary>
        private void Refresh()
        {
            if (_area == null) return;
            if (Gun != null && Enabled.Value) s_gunWards.Add(_area); else s_gunWards.Remove(_area);
        }


        // Jeden kulisty glif nad kamieniem z Mocą Strażnika: runa wskazuje rodzaj.
        private void SyncGlyph(bool force)
        {
            try
            {
                // A glyph is shown only when the feature is enabled and GlyphShouldExist accepts
                // the stone; otherwise an existing glyph is destroyed and the cached state is
                // reset to its sentinels.
                int rune = GunRune;
                bool shouldExist = Enabled.Value && MagiaWardStoneRules.GlyphShouldExist(rune >= 0);
                if (!shouldExist)
                {
                    if (_glyph != null)
                    {
                        UnityEngine.Object.Destroy(_glyph.gameObject);
                        _glyph = null;
                        _glyphRune = -2;
                        _glyphFade = -1f;
                    }
                    return;
                }
                // The glyph is rebuilt when it is missing, when the rune changed, or on a forced
                // refresh.
                if ((_glyph == null || _glyphRune != rune) || force)
                {
                    if (_glyph != null) UnityEngine.Object.Destroy(_glyph.gameObject);
                    // The rune index is narrowed to a byte to form the glyph id.
                    _glyph = MagiaRuneDisplay.FloatingGlyph(transform, 0.6f, (MagiaRuneId)(byte)rune, "MR_WardGunGlyph");
                    _glyph.transform.localPosition = Vector3.up * 2.15f;
                    _glyph.MakeUnique();
                    _glyph.SetEmptyPool(false);
                    _glyph.SetUrgency(0f);
                    _glyphRune = rune;
                }
                bool wardOn = WardOn; float zapas = Zapas;
                float fade = MagiaWardStoneRules.GlyphFade(true, wardOn, zapas);
                // Fade is reapplied only when fade, bubble state or reserve emptiness (the 0.001
                // threshold) changed, so a steadily filling reserve does not push an update every
                // sync.
                if (force || fade != _glyphFade || wardOn != _glyphWard || (zapas <= 0.001f) != (_glyphZapas <= 0.001f))
                {
                    _glyph.SetFade(fade);
                    _glyph.SetEmptyPool(false);
                    _glyph.SetUrgency(0f);
                    _glyphFade = fade;
                    _glyphWard = wardOn;
                    _glyphZapas = zapas;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.SyncGlyph", e); }
        }
        /// <summary>
        /// -2 and -1 are sentinels that no real state matches, so the first SyncGlyph always
        /// applies fade and rune.
        /// </summary>
        private float _glyphFade = -1f, _glyphZapas = -1f;
        private bool _glyphWard;
        private int _glyphRune = -2;

        // Limit 2 na gracza: serwer liczy agregat globalny, klient liczy lokalnie.
        internal static readonly List<MagiaWardGun> All = new List<MagiaWardGun>();
        /// <summary>
        /// Stones currently exempt from CheckAccess; filled and emptied by Refresh and OnDestroy.
        /// </summary>
        private static readonly HashSet<PrivateArea> s_gunWards = new HashSet<PrivateArea>();

        /// <summary>
        /// The server counts across all ZDOs through the registry, excluding this stone's id; a
        /// client can only count loaded instances other than self that carry a rune and share the
        /// creator.
        /// </summary>
        internal static int OwnedElsewhere(long pid, MagiaWardGun self)
        {
            ZDOID self2 = (self != null && self._nv != null && self._nv.GetZDO() != null) ? self._nv.GetZDO().m_uid : ZDOID.None;
            if (ZNet.instance != null && ZNet.instance.IsServer())
                return MagiaWardGunRegistry.CountOwnedGlobal(pid, self2);
            int n = 0;
            foreach (MagiaWardGun other in All)
                if (other != null && other != self && other.Gun != null && other.Creator == pid) n++;
            return n;
        }

        /// <summary>
        /// Maps an RPC sender's peer uid to a player id: the local uid gives the local player,
        /// others go through the supply-delivery mapping, and then through the peer's character
        /// ZDO. Any lookup that fails gives 0.
        /// </summary>
        private static long SenderPid(long uid)
        {
            if (ZNet.instance == null) return 0;
            if (uid == ZNet.GetUID()) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            long pid = MagiaSupplyDelivery.PlayerIdForPeer(uid);
            if (pid != 0 || ZDOMan.instance == null) return pid;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null) return 0;
            ZDO characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return characterZdo == null ? 0 : characterZdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        /// <summary>
        /// Runs only on the ZDO owner. A negative rune clears rune, reserve and capacity. Any other
        /// rune is accepted only on a stone that already carries one, and the pure AcceptEngrave
        /// gate must also approve it before the ZDO is written.
        /// </summary>
        private void RPC_Set(long uid, int rune, int stage)
        {
            if (!_nv.IsOwner()) return;
            long pid = SenderPid(uid);
            // Only the creator may engrave or clear; the ack uses stage 0, so the sender's client
            // shows no limit message.
            if (pid == 0 || pid != Creator)
            {
                Refused++; AckSet(uid, 0, 0, 0f); return;
            }
            ZDO z = _nv.GetZDO(); if (z == null) { AckSet(uid, 0, 0, 0f); return; }
            // Clearing acks success with cost 0, so RPC_SetAck charges nothing.
            if (rune < 0)
            {
                z.Set(KGun, 0, false); z.Set(KZapas, 0f); z.Set(KCap, 0f); Refresh(); AckSet(uid, 1, 0, 0f); return;
            }
            int owned = OwnedElsewhere(pid, this);
            bool alreadyHere = GunRune >= 0;
            // Nowe wyrycie na kamieniu bez Mocy jest odrzucane.
            if (rune >= 0 && !alreadyHere)
            {
                // Setting a rune on a stone that has none is refused regardless of the owned
                // count.
                Refused++;
                MagiaWardGunRegistry.LogRefuse("wyrycie_usuniete_617", pid, owned);
                AckSet(uid, 0, stage, 0f);
                return;
            }
            // Bramka odrzucenia jest czystą funkcją; zwraca też koszt.
            float cost;
            string why;
            if (!MagiaWardGunAuthRules.AcceptEngrave(rune, stage, alreadyHere, owned, out cost, out why))
            {
                Refused++;
                MagiaWardGunRegistry.LogRefuse(why ?? "set", pid, owned);
                AckSet(uid, 0, stage, 0f);
                return;
            }
            // Capacity never shrinks: if Capacity(stage) returns 200 and Cap is 300, Cap stays
            // 300, and Zapas is clamped to 300.
            float cap = MagiaWardGunRules.Capacity(stage);
            z.Set(KGun, rune + 1); z.Set(KCap, Mathf.Max(cap, Cap));
            z.Set(KZapas, Mathf.Min(Zapas, Mathf.Max(cap, Cap)));
            Refresh();
            AckSet(uid, 1, stage, cost);
        }

        /// <summary>
        /// Sent only to the requesting peer; a failed send is logged, not rethrown.
        /// </summary>
        private void AckSet(long uid, int ok, int stage, float cost)
        {
            try
            {
                _nv.InvokeRPC(uid, "MR_WardGunSetAck", ok, stage, cost);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.AckSet", e); }
        }

        /// <summary>
        /// Refusal with a nonzero stage shows the two-stone limit message, whatever the owner's
        /// reason. On success, the cost is taken from the local player's energy after the owner has
        /// already written the ZDO.
        /// </summary>
        private void RPC_SetAck(long uid, int ok, int stage, float cost)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            if (ok == 0)
            {
                if (stage > 0) p.Message(MessageHud.MessageType.Center, MagiaLang.Tr("Masz już 2 kamienie z Mocą Strażnika."));
                return;
            }
            // A zero or non-finite cost charges nothing.
            if (cost <= 0f || !MagiaTx.Finite(cost)) return;
            float got = TakeEnergy(p, cost, EnergyUse.Cast);
            // Serwer potwierdza bez znajomości stanu przepływu klienta – brak Y jest logowany, nie cichy.
            if (got + 0.01f < cost)
                MagiaRunicznaPlugin.Log?.LogWarning("Moc Straznika: potwierdzono wyrycie, ale lokalnie zabraklo Y (zaplacono " + got.ToString("0.#") + " / " + cost.ToString("0.#") + ") – stan przeplywu jest po stronie klienta");
        }

        // Runy bez wlewu są wykluczone ZANIM dojdzie do nich tempo/pula.
        private void RPC_Pour(long uid, float y)
        {
            // The checks run from cheapest to costliest: bad amount, not the ZDO owner, no rune,
            // rune that takes no pour, unknown sender, and lack of permission. Each refusal acks 0
            // so the sender stops waiting.
            if (!MagiaTx.Finite(y) || y <= 0f) { RefusePour(uid, y, 0L, "asked_zle"); return; }
            if (!_nv.IsOwner()) { RefusePour(uid, y, 0L, "nie_wlasciciel_zdo"); return; }
            if (Gun == null) { RefusePour(uid, y, 0L, "brak_mocy"); return; }
            if (!MagiaWardGunRules.PourOkForRune(GunRune)) { RefusePour(uid, y, 0L, "runa_bez_wlewu " + GunRune); return; }
            long pid = SenderPid(uid);
            if (pid == 0) { RefusePour(uid, y, 0L, "sender_pid_0 uid=" + uid); return; }
            if (pid != Creator && !(s_isPermitted != null && s_isPermitted(_area, pid))) { RefusePour(uid, y, pid, "brak_uprawnien creator=" + Creator); return; }
            float now = Time.time;
            PourPace p;
            if (!_pourPace.TryGetValue(uid, out p)) { p = new PourPace(); _pourPace[uid] = p; }
            // Okno 2 s.
            if (p.WinStart <= 0f || now - p.WinStart > 2f) { p.WinStart = now; p.WinUsed = 0f; }
            // The pace state is per sender and per stone; the first pour in a pace record sees
            // dtNow 999, which stands for no earlier pour.
            float dtNow = p.LastAt > 0f ? now - p.LastAt : 999f;
            // An unset capacity falls back to 300, the same fallback LocalInput and HoverPost use;
            // that value is then stored as Cap.
            float cap = Cap > 0.001f ? Cap : 300f;
            float accept = MagiaWardGunAuthRules.AcceptPour(y, Zapas, cap, p.WinUsed, dtNow);
            if (accept <= 0f)
            {
                string why = MagiaWardGunAuthRules.PourRefuseWhy(y, Zapas, cap, p.WinUsed, dtNow);
                RefusePour(uid, y, pid, why ?? "accept_0");
                return;
            }
            // Min keeps the reserve at cap even if accept exceeds the room left: Zapas 295 plus
            // accept 10 stores 300.
            _nv.GetZDO().Set(KZapas, Mathf.Min(cap, Zapas + accept));
            if (Cap <= 0.001f) _nv.GetZDO().Set(KCap, cap);
            p.WinUsed += accept; p.LastAt = now;
            AckPour(uid, accept, y);
        }

        // Odmowa: licznik + ACK=0. Log wyciszony do raz na 5 s, by spam nie płynął na dysk.
        private float _pourRefuseLogAt = -999f;
        /// <summary>
        /// Counts every refusal but logs at most once per 5 s per stone; the ack with 0 lets the
        /// sender's client release the amount it was waiting on.
        /// </summary>
        private void RefusePour(long uid, float y, long pid, string why)
        {
            Refused++;
            if (Time.time >= _pourRefuseLogAt)
            {
                _pourRefuseLogAt = Time.time + 5f;
                MagiaWardGunRegistry.LogRefuse("wlew:" + (why ?? "?") + " asked=" + y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), pid, 0);
            }
            AckPour(uid, 0f, y);
        }

        private void AckPour(long uid, float accepted, float asked)
        {
            try
            {
                _nv.InvokeRPC(uid, "MR_WardGunPourAck", accepted, asked);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.AckPour", e); }
        }

        /// <summary>
        /// Runs on the sender only. A refusal releases the asked amount from the pending total. An
        /// acceptance charges the smaller of accepted and pending: pending 3, accepted 5 pays 3.
        /// </summary>
        private void RPC_PourAck(long uid, float accepted, float asked)
        {
            if (!MagiaTx.Finite(accepted) || accepted <= 0f)
            {
                _pourAwaitAck = Mathf.Max(0f, _pourAwaitAck - Mathf.Max(0f, asked)); return;
            }
            Player p = Player.m_localPlayer; float cost = Mathf.Min(accepted, _pourAwaitAck > 0f ? _pourAwaitAck : accepted);
            // _pourAcc and _pourSent drop by the same amount, so any unsent remainder is kept.
            _pourAwaitAck = Mathf.Max(0f, _pourAwaitAck - accepted); _pourAcc = Mathf.Max(0f, _pourAcc - accepted); _pourSent = Mathf.Max(0f, _pourSent - accepted);
            if (p != null) TakeEnergy(p, cost, EnergyUse.Pour);
        }

        /// <summary>
        /// Only prefabs without a ZNetView are spawned, so each client creates a local,
        /// non-networked effect.
        /// </summary>
        private void RPC_Fx(long uid, string fx, Vector3 at)
        {
            try
            {
                GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(fx) : null;
                if (g != null && g.GetComponent<ZNetView>() == null) UnityEngine.Object.Instantiate(g, at, Quaternion.identity);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.Fx", e); }
        }

        /// <summary>
        /// The private static list is looked up by reflection once; the cached reference is the
        /// game's own list.
        /// </summary>
        private static List<PrivateArea> AllAreas()
        {
            if (s_all == null)
                s_all = (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null);
            return s_all;
        }

        // Kamień z Mocą nie blokuje innych: na czas CheckAccess znika z listy obszarów.
        private static void AccessPre()
        {
            // The stones exempt from access are removed from the game's list for the span of one
            // CheckAccess call; s_removed records only those that were actually listed, so
            // AccessFin does not add anything that was absent.
            s_removed = null;
            if (s_gunWards.Count == 0) return;
            List<PrivateArea> areas = AllAreas();
            foreach (PrivateArea area in s_gunWards)
            {
                if (area == null || !areas.Contains(area)) continue;
                if (s_removed == null) s_removed = new List<PrivateArea>();
                s_removed.Add(area);
            }
            if (s_removed != null)
                foreach (PrivateArea area in s_removed) areas.Remove(area);
        }

        /// <summary>
        /// Re-adds each removed stone not already present (at the end of the list) and passes the
        /// original exception through unchanged.
        /// </summary>
        private static Exception AccessFin(Exception __exception)
        {
            if (s_removed != null)
            {
                foreach (PrivateArea area in s_removed)
                    if (area != null && !AllAreas().Contains(area)) AllAreas().Add(area);
                s_removed = null;
            }
            return __exception;
        }

        internal static bool IsAccessFree(PrivateArea a)
        {
            return a != null && s_gunWards.Contains(a);
        }

        /// <summary>
        /// Returns the rune of the first gun the equipped book is acting as, or -1 with no player,
        /// no book or no match.
        /// </summary>
        internal static int BookGunRune(Player p)
        {
            if (p == null || !MagiaBookAccess.IsBookEquipped(p)) return -1;
            ItemDrop.ItemData book = MagiaCasterKit.BookItem(p);
            foreach (MagiaWardGunRules.Gun g in MagiaWardGunRules.Guns)
                if (MagiaBookAccess.IsBookActingAs((MagiaRuneId)(byte)g.Rune, book)) return g.Rune;
            return -1;
        }

        /// <summary>
        /// A short press (hold false) by the local player on a player-faction rune stone, made by
        /// its creator or a trusted player, suppresses the game's Interact. It starts hold tracking
        /// instead, and LocalInput later turns the release into a toggle or a pour.
        /// </summary>
        private static bool InteractPre(PrivateArea __instance, Humanoid human, bool hold, ref bool __result)
        {
            try
            {
                if (hold || !Enabled.Value || human == null || human != Player.m_localPlayer || __instance.m_ownerFaction != Character.Faction.Players) return true;
                MagiaWardGun w = __instance.GetComponent<MagiaWardGun>();
                if (w == null || w.Gun == null) return true;
                // Obcy Strażnik zachowuje oryginalny menu dostępu.
                if (!(w._piece != null && w._piece.IsCreator()) && !w.Trusted(Player.m_localPlayer.GetPlayerID())) return true;
                // __result true reports the interaction as handled, and returning false skips the
                // original method.
                w._holding = true; w._hold = 0f; w._deferredToggle = true; __result = true; return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.InteractPre", e); return true; }
        }
        /// <summary>
        /// Keyboard or gamepad Use button.
        /// </summary>
        private static bool UseHeld() { return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse"); }

        /// <summary>
        /// True when the hovered object's nearest PrivateArea parent is this stone.
        /// </summary>
        private bool Hovered(Player p)
        {
            GameObject h = p != null ? p.GetHoverObject() : null;
            return h != null && h.GetComponentInParent<PrivateArea>() == _area;
        }

        private bool _holding, _deferredToggle;
        private float _hold;
        private float _pourAcc, _pourSent;
        private float _syncAt;
        private float _pourAwaitAck;
        private float _holdUiAt;
        /// <summary>
        /// Per-frame hold tracking on the local client: it starts a hold, streams pour amounts to
        /// the owner in batches, and ends with a bubble toggle or a final send.
        /// </summary>
        private void LocalInput(float dt)
        {
            Player p = Player.m_localPlayer;
            if (p == null || _area == null) return;
            // 36 is 6 m squared; far stones skip the work unless a hold is already in progress.
            if (!_holding && (p.transform.position - transform.position).sqrMagnitude > 36f) return;
            bool hovered = Hovered(p);
            bool creator = _piece != null && _piece.IsCreator();
            bool own = creator || Trusted(p.GetPlayerID());
            bool mayPour = MagiaWardGunRules.MayPour(Gun != null && MagiaWardGunRules.PourOkForRune(GunRune), own, p.IsDead(), MagiaBuildGuard.Building(), WardMenuOpen());
            // A hold can also start from a held Use button while hovering, without Interact,
            // provided the player owns or is trusted, is alive, is not building and has no menu
            // open.
            if (!_holding && Gun != null && own && hovered && UseHeld() && !p.IsDead()
                && !MagiaBuildGuard.Building() && !WardMenuOpen())
            { _holding = true; _hold = 0f; _deferredToggle = creator || Trusted(p.GetPlayerID()); }
            if (!_holding) return;
            // Zwolnienie: krótkie wciśnięcie przełącza bańkę, dłuższe kończy wlew.
            if (!hovered || !UseHeld())
            {
                // A release under 0.6 s while still hovering toggles the bubble through the game's
                // RPC; any other release sends the unsent pour remainder.
                if (_deferredToggle && _hold < 0.6f && hovered)
                    _nv.InvokeRPC("ToggleEnabled", p.GetPlayerID());
                else FinishHold(p);
                _holding = false; _hold = 0f; _pourAcc = 0f; _pourSent = 0f;
                MagiaWardGunEnergy.End(); return;
            }
            _hold += dt;
            MagiaWardGunRules.Engrave mode = MagiaWardGunRules.OnHold(_hold, GunRune, GunRune);
            if (mode == MagiaWardGunRules.Engrave.NotYet) { MagiaEHold.Show(_hold, MagiaLang.Tr("Moc Strażnika"), 0.6f); return; }
            if (mode == MagiaWardGunRules.Engrave.Pour && mayPour)
            {
                float incomingCap = Cap > 0.001f ? Cap : 300f;
                // Pour rate is 10 Y per second, capped by room left after the reserve and
                // everything accumulated this hold. At 60 fps dt is about 0.0167, so about 0.17 Y
                // is added per frame.
                float canAdd = 10f * dt, remainingCapacity = incomingCap - Zapas - _pourAcc;
                canAdd = Mathf.Min(canAdd, Mathf.Max(0f, remainingCapacity));
                if (canAdd > 0f && MagiaWardGunEnergy.CanAfford(p, canAdd))
                { _pourAcc += canAdd; MagiaPourFx.Local(transform, new Vector3(0f, 1.2f, 0f), canAdd, 6); }
                // Batches of at least 1 Y are sent, about every 6 frames at 10 Y/s and 60 fps;
                // each sent amount is added to the pending total that the ack settles.
                if (_pourAcc - _pourSent >= 1f)
                { float d = _pourAcc - _pourSent; _pourAwaitAck += d; _nv.InvokeRPC("MR_WardGunPour", d); _pourSent = _pourAcc; }
                // Zmiana pasku jest ograniczona do ~4 Hz.
                if (Time.time >= _holdUiAt)
                {
                    _holdUiAt = Time.time + 0.25f;
                    // The bar shows the reserve plus the unsent amount: Zapas 150, unsent 0.5 and
                    // cap 300 give 0.5017.
                    MagiaEHold.Show(Mathf.Clamp01((Zapas + _pourAcc - _pourSent) / Mathf.Max(1f, incomingCap)),
                        MagiaLang.Tr("Zapas " + Mathf.FloorToInt(Zapas) + "/" + Mathf.FloorToInt(incomingCap) + " Y"), 1f);
                }
            }
        }

        /// <summary>
        /// Any open inventory, menu, console, text input or focused chat blocks a hold; an
        /// exception reads as no menu.
        /// </summary>
        private static bool WardMenuOpen()
        {
            try
            {
                return InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                    || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.WardMenuOpen", e); return false; }
        }

        // Resztka wlewu jest wysyłana po zwolnieniu klawisza.
        private void FinishHold(Player p)
        {
            // Sends whatever accumulated since the last batch, even below 1 Y.
            if (_pourAcc - _pourSent > 0f)
            { float d = _pourAcc - _pourSent; _pourAwaitAck += d; _nv.InvokeRPC("MR_WardGunPour", d); _pourSent = _pourAcc; }
        }

        /// <summary>
        /// Returns what was actually taken, which RPC_SetAck compares with the cost.
        /// </summary>
        private static float TakeEnergy(Player p, float want, EnergyUse use)
        {
            return MagiaWardGunEnergy.Take(p, want, use);
        }

        /// <summary>
        /// Replaces the whole hover text for rune stones; stones without a rune keep the game's
        /// text.
        /// </summary>
        private static void HoverPost(PrivateArea __instance, ref string __result)
        {
            try
            {
                if (!Enabled.Value) return;
                MagiaWardGun w = __instance != null ? __instance.GetComponent<MagiaWardGun>() : null;
                if (w == null || w._nv == null || w._nv.GetZDO() == null) return;
                MagiaWardGunRules.Gun g = w.Gun; if (g == null) return;
                string owner = "";
                try
                {
                    long cr = w._nv.GetZDO().GetLong(ZDOVars.s_creator, 0);
                    // The owner name appears only when the creator's player object is loaded on
                    // this client.
                    Player pl = cr != 0 ? Player.GetPlayer(cr) : null;
                    if (pl != null) owner = pl.GetPlayerName();
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.HoverOwner", e); }
                string state = w.WardOn ? MagiaLang.Tr("aktywny") : MagiaLang.Tr("wyłączony");
                __result = MagiaLang.Tr("Zaklęty kamień strażniczy") + " (" + state + ")";
                if (!string.IsNullOrEmpty(owner)) __result += "\n" + MagiaLang.Tr("Właściciel") + ": " + owner;
                // Uses the same 300 fallback for an unset capacity as pouring.
                __result += "\n" + MagiaLang.Tr(MagiaWardGunRules.HoverMoc(g, w.Zapas, w.Cap > 0.001f ? w.Cap : 300f));
                __result += "\n" + MagiaLang.Tr(MagiaWardGunRules.HoverHint);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.HoverPost", e); }
        }

        // ---------------------- scan / fire

        private void Update()
        {
            try
            {
                // Order each frame: local input, a 4 Hz refresh and glyph sync, local support on
                // every client, then owner-only work.
                if (_nv == null || !_nv.IsValid()) return;
                // A dedicated server with no players only keeps access membership current every 2
                // s and skips input, glyphs and firing.
                if (ZNet.instance != null && ZNet.instance.IsDedicated() && ZNet.instance.GetNrOfPlayers() <= 0)
                {
                    if (Time.time >= _syncAt) { _syncAt = Time.time + 2f; Refresh(); }
                    return;
                }
                float dt = Time.deltaTime;
                LocalInput(dt);
                if (Time.time >= _syncAt)
                {
                    _syncAt = Time.time + 0.25f;
                    Refresh();
                    SyncGlyph(false);
                }
                MagiaWardGunRules.Gun g = Gun;
                // The owner section that follows resets _heatSeeded whenever this machine is not
                // the ZDO owner, so regained ownership reseeds heat from the ZDO.
                if (g != null && g.Support && Enabled.Value) LocalSupport(g);   // wsparcie: lokalnie, każdy klient -> ochrona + Ikona
                // Właściciel ZDO skanuje/strzela i zużywa Zapas.
                if (!_nv.IsOwner() || !Enabled.Value) { _heatSeeded = false; return; }
                if (g == null) return;
                if (g.Support) { OwnerSupport(g); return; }
                ZDO z = _nv.GetZDO();
                // Heat is read from the ZDO once, then kept locally.
                if (!_heatSeeded) { _heat = z.GetFloat(KHeat, 0f); _heatSeeded = true; }
                float before = _heat;
                _heat = MagiaWardGunRules.Cool(_heat, dt);
                // Writing is forced when heat reaches zero from above, so other peers see the
                // stone fully cooled.
                WriteHeat(z, _heat <= 0f && before > 0f);
                if (!WardOn || Time.time < _scanAt) return;
                // Scans are skipped while the bubble is off; the interval depends on whether
                // anything was nearby last time.
                _scanAt = Time.time + MagiaWardGunRules.ScanEvery(_near);
                // Network time is used for KNext and KCool because it is shared by all peers,
                // unlike Time.time; it is stored as a float.
                double now = ZNet.instance.GetTimeSeconds();
                Vector3 eye = transform.position + Vector3.up * 1.4f;
                if (MagiaWardGunRules.IsSpecialCombat(g))
                {
                    FireSpecial(g, eye, now, z);
                    return;
                }
                // Range comes from the gun and the stone's bubble radius.
                float range = MagiaWardGunRules.Range(g, _area.m_radius);
                _target = PickTarget(eye, range);
                if (_target == null
                    || !MagiaWardGunRules.CanFire(g, WardOn, Zapas, now, z.GetFloat(KNext, 0f), z.GetFloat(KCool, 0f))) return;
                // Another stone already hit this target 3 times in the last 2 s, so this scan is
                // skipped without paying.
                if (!MagiaWardGun.TakeTargetSlot(_target)) { Skipped++; return; }
                Fire(g, eye, _target);
                // The cost is paid once per volley, however many projectiles the gun fires.
                z.Set(KZapas, Zapas - g.Cost);
                z.Set(KNext, (float)(now + g.Cooldown));
                _heat += MagiaWardGunHeatRules.PerShot(g.Cooldown);
                // Overheating locks the stone for 6 s of network time, resets heat and plays the
                // deactivate effect on every client.
                if (MagiaWardGunRules.Overheats(_heat))
                {
                    z.Set(KCool, (float)(now + 6)); _heat = 0f;
                    _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", "fx_guardstone_deactivate", transform.position);
                }
                WriteHeat(z, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.Update", e); }
        }

        /// <summary>
        /// Passes the live state (dead, player, tamed, pet or summon, boss, faction, always-hostile
        /// prefab) to the shared classifier.
        /// </summary>
        internal static MagiaWardGunRules.Kind KindOf(Character c)
        {
            if (c == null) return MagiaWardGunRules.Kind.None;
            bool pet = MagiaHostileFilter.IsPetOrSummon(c);
            return MagiaWardGunRules.Classify(c.IsDead(), c.IsPlayer(), c.IsTamed(), pet, c.IsBoss(), c.GetFaction().ToString(), MagiaHostileFilter.IsAlwaysHostilePrefab(c));
        }

        // Temperatura trafia do ZDO przy zmianie > 0.05 albo wymuszeniu, nie częściej niż co 0.5 s.
        private void WriteHeat(ZDO z, bool force)
        {
            // An unforced write is skipped while throttled, or when the change is under 0.05: ZDO
            // 1.00 and local 1.03 waits 0.5 s, while local 1.10 is written.
            if (z == null) return;
            float now = Time.time;
            if (!force && now < _heatWriteAt) return;
            if (!force && Mathf.Abs(z.GetFloat(KHeat, 0f) - _heat) < 0.05f) { _heatWriteAt = now + 0.5f; return; }
            z.Set(KHeat, _heat); _heatWriteAt = now + 0.5f;
        }

        /// <summary>
        /// Picks the nearest shootable character by center distance that a ray can reach.
        /// </summary>
        private Character PickTarget(Vector3 eye, float range)
        {
            s_chars.Clear();
            Character.GetCharactersInRange(eye, range, s_chars);
            // _near counts any character in range, hostile or not.
            _near = s_chars.Count > 0;
            Character best = null; float bestd = float.MaxValue;
            foreach (Character c in s_chars)
            {
                if (!MagiaWardGunRules.Shoots(KindOf(c))) continue;
                Vector3 p = c.GetCenterPoint();
                float d = Vector3.Distance(eye, p);
                // The distance check comes first, so raycasts run only for candidates closer than
                // the current best.
                if (d >= bestd) continue;
                if (!Visible(eye, p, c)) continue;
                best = c; bestd = d;
            }
            return best;
        }

        private static int s_mask = -1;
        // Najwyżej 3 trafienia w jeden cel w oknie 2 s.
        private static readonly Dictionary<int, List<float>> s_targetHits = new Dictionary<int, List<float>>();
        /// <summary>
        /// Shared by all stones on this machine and keyed by instance id. Hits at 0, 0.5 and 1.0
        /// refuse a fourth at 1.5; at 2.1 the entry from 0 has expired and a shot is allowed.
        /// </summary>
        private static bool TakeTargetSlot(Character c)
        {
            int id = c.GetInstanceID(); float now = Time.time;
            List<float> h;
            if (!s_targetHits.TryGetValue(id, out h))
            {
                // More than 64 tracked targets clears the whole table, which resets every target's
                // window.
                if (s_targetHits.Count > 64) s_targetHits.Clear();  // bounded memory
                s_targetHits[id] = h = new List<float>();
            }
            h.RemoveAll(t => now - t > 2f);
            if (h.Count >= 3) return false;
            h.Add(now);
            return true;
        }
        /// <summary>
        /// Targets under 0.7 m count as visible. Otherwise the ray starts 0.6 m along the line and
        /// ends at the target; a hit on any of the listed layers blocks, unless the collider
        /// belongs to the target.
        /// </summary>
        private static bool Visible(Vector3 eye, Vector3 at, Character c)
        {
            if (s_mask < 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            Vector3 d = at - eye;
            float dist = d.magnitude;
            if (dist < 0.7f) return true;
            d /= dist;
            RaycastHit hit;
            if (!Physics.Raycast(eye + d * 0.6f, d, out hit, dist - 0.6f, s_mask)) return true;
            return hit.collider != null && hit.collider.GetComponentInParent<Character>() == c;
        }

        // --------------------------- FireSpecial ---------------------------

        private void FireSpecial(MagiaWardGunRules.Gun g, Vector3 eye, double now, ZDO z)
        {
            // Both special runes share the next-shot and overheat gates read here.
            float next = z.GetFloat(KNext, 0f), cool = z.GetFloat(KCool, 0f);
            if (g.Status == "uruz_push")           // Uruz: odrzut wrogów w promieniu 5 m
            {
                int near = CountHostilesNear(transform.position, 5f);
                _near = near > 0 || _near;
                // Uruz pushes hostiles within 5 m of the stone's base, not its eye point.
                bool pay = MagiaWardGunRules.UruzShouldPay(near);
                if (!MagiaWardGunRules.CanFire(g, WardOn, pay ? Zapas : g.Cost, now, next, cool)) return;
                // With no one in range, CanFire was given the cost as the reserve so an empty
                // reserve does not block; the cooldown advances without paying or heating.
                if (!pay) { z.Set(KNext, (float)(now + g.Cooldown)); return; }   // bez celu: chłodzenie bez zużycia
                PushHostiles(transform.position, 5f);
                z.Set(KZapas, Zapas - g.Cost); z.Set(KNext, (float)(now + g.Cooldown));
                _heat += MagiaWardGunHeatRules.PerShot(g.Cooldown);
                if (MagiaWardGunRules.Overheats(_heat))
                { z.Set(KCool, (float)(now + 6)); _heat = 0f; _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", "fx_guardstone_deactivate", transform.position); }
                WriteHeat(z, true);
                Shots++;
                _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", g.Fx, eye);
                return;
            }
            // Other special runes steal life from a single target chosen like an ordinary shot.
            float range = MagiaWardGunRules.Range(g, _area.m_radius);
            _target = PickTarget(eye, range);
            if (_target == null || !MagiaWardGunRules.CanFire(g, WardOn, Zapas, now, next, cool)) return;
            if (!MagiaWardGun.TakeTargetSlot(_target)) { Skipped++; return; }
            StealLife(_target);
            z.Set(KZapas, Zapas - g.Cost);
            z.Set(KNext, (float)(now + g.Cooldown));
            _heat += MagiaWardGunHeatRules.PerShot(g.Cooldown);
            if (MagiaWardGunRules.Overheats(_heat))
            { z.Set(KCool, (float)(now + 6)); _heat = 0f; _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", "fx_guardstone_deactivate", transform.position); }
            WriteHeat(z, true);
            Shots++;
            _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", g.Fx, eye);
        }

        /// <summary>
        /// Counts shootable characters within range using the shared scratch list.
        /// </summary>
        private int CountHostilesNear(Vector3 at, float range)
        {
            s_chars.Clear();
            Character.GetCharactersInRange(at, range, s_chars);
            int n = 0;
            foreach (Character c in s_chars) if (MagiaWardGunRules.Shoots(KindOf(c))) n++;
            return n;
        }
        /// <summary>
        /// Pushes each shootable character horizontally away from the point, with a 0.25 upward
        /// tilt, through a zero-damage hit. A character standing exactly on the point is pushed
        /// along world forward.
        /// </summary>
        private void PushHostiles(Vector3 at, float range)
        {
            s_chars.Clear();
            Character.GetCharactersInRange(at, range, s_chars);
            foreach (Character c in s_chars)
            {
                MagiaWardGunRules.Kind k = KindOf(c);
                if (!MagiaWardGunRules.Shoots(k)) continue;
                Vector3 d = c.transform.position - at; d.y = 0f;
                if (d.sqrMagnitude < 1e-4f) d = Vector3.forward;
                d.Normalize();
                bool bossHit = k == MagiaWardGunRules.Kind.Boss;
                float push = MagiaWardGunRules.UruzPushFor(bossHit);
                try
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_blunt = 0f;
                    hit.m_pushForce = push;
                    // Push force and stagger come from the rules and differ for bosses; the hit
                    // can be neither dodged nor blocked.
                    hit.m_staggerMultiplier = UruzPushRules.StaggerFor(bossHit);
                    hit.m_dir = (d + Vector3.up * 0.25f).normalized;
                    hit.m_point = c.GetCenterPoint();
                    hit.m_hitType = HitData.HitType.Turret;
                    hit.m_dodgeable = false; hit.m_blockable = false;
                    c.Damage(hit);
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.PushHostiles", e); }
            }
        }

        // Naudiz – kradzież życia: wróg dostaje 8 obrażeń fizycznych, a leczony jest
        // NAJRANNIEJSZY uprawniony gracz w 15 m.
        private void StealLife(Character victim)
        {
            // Deals 8 blunt damage as an ordinary turret hit, which can be dodged and blocked,
            // then heals one wounded friendly player within 15 m through an RPC.
            if (victim == null) return;
            // 1) obrażenia ofierze (przez zwykły fizyczny Hit, nie fałszywy status)
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 8f;
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = (victim.transform.position - transform.position).normalized;
            hit.m_hitType = HitData.HitType.Turret;
            hit.m_dodgeable = true; hit.m_blockable = true;
            try { victim.Damage(hit); } catch (Exception e) { MagiaLog.Site("MagiaWardGun.StealLife.dmg", e); }
            // 2) wylecz NAJRANNIEJSZEGO jeszcze żywego uprawnionego gracza w 15 m
            Player best = null; float bh = 2f;
            // The lowest health fraction wins: 40/100 (0.4) beats 90/200 (0.45). Full-health
            // players are skipped, and bh starts at 2 so any real fraction qualifies.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || Vector3.Distance(p.transform.position, transform.position) > 15f) continue;
                if (!MagiaWardGunRules.Friendly(true, p.IsDead(), p.IsPVPEnabled(), Trusted(p.GetPlayerID()))) continue;
                float max = p.GetMaxHealth(); if (max <= 0.001f) continue;
                float h = p.GetHealth();
                if (h >= max - 0.01f) continue;
                float f = h / max;
                if (f < bh) { bh = f; best = p; }
            }
            if (best == null) return;
            try
            {
                // Broadcast to everyone with the chosen player id; only that player's own client
                // applies the heal.
                if (_nv != null && _nv.IsValid())
                    _nv.InvokeRPC(ZNetView.Everybody, "MR_WardNaudizHeal", best.GetPlayerID(), 8f);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.StealLife.heal", e); }
        }

        // Leczy WSKAZANEGO gracza (pid) – tylko na jego własnym kliencie.
        private void RPC_NaudizHeal(long uid, long pid, float amount)
        {
            try
            {
                // Amounts outside (0, 100] or non-finite are ignored, as are ids that do not match
                // the local player.
                if (!MagiaTx.Finite(amount) || amount <= 0f || amount > 100f) return;
                Player p = Player.m_localPlayer; if (p == null || pid == 0 || p.GetPlayerID() != pid) return;
                p.Heal(amount, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.RPC_NaudizHeal", e); }
        }

        /// <summary>
        /// Spawns g.Count projectiles at one target. Each gets an optional random offset, and
        /// drop-height guns spawn them above the aim point so they fall straight onto it. Each shot
        /// is registered in s_shots so ProjPre can recognise it.
        /// </summary>
        private void Fire(MagiaWardGunRules.Gun g, Vector3 eye, Character c)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(g.Prefab) : null;
            if (prefab == null) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "wardgun.prefab." + g.Prefab, "Moc Strażnika: brak prefabu " + g.Prefab, BepInEx.Logging.LogLevel.Warning); return; }
            Vector3 aim = c.GetCenterPoint();
            // Vertical spread is halved relative to horizontal spread.
            for (int i = 0; i < g.Count; i++)
            {
                Vector3 off = g.Spread > 0f
                    ? new Vector3(UnityEngine.Random.Range(-g.Spread, g.Spread), UnityEngine.Random.Range(-g.Spread, g.Spread) * 0.5f, UnityEngine.Random.Range(-g.Spread, g.Spread))
                    : Vector3.zero;
                Vector3 start = g.DropHeight > 0f ? aim + off + Vector3.up * g.DropHeight : eye;
                Vector3 target = aim + (g.DropHeight > 0f ? new Vector3(off.x, 0f, off.z) : off);
                float dist = Vector3.Distance(start, target);
                // Leads the target by its velocity times flight time: at 20 m and speed 40 that is
                // 0.5 s of movement.
                target += c.GetVelocity() * (dist / g.Speed);   // przewidywanie ruchu celu
                GameObject go = UnityEngine.Object.Instantiate(prefab, start, Quaternion.LookRotation(target - start));
                Projectile pr = go.GetComponent<Projectile>();
                // A prefab without a Projectile is destroyed and the rest of the volley is
                // abandoned.
                if (pr == null) { ZNetScene.instance.Destroy(go); return; }
                // Celuję kompensacją spadku swobodnego (pociski są grawitacyjne).
                float time = dist / g.Speed;
                // The gravity lift is added after spawning, so it affects only the launch
                // velocity, not the initial rotation: gravity 5, 20 m and speed 40 give 0.5 s, so
                // the aim rises 0.625 m.
                if (pr.m_gravity > 0f) target += Vector3.up * (0.5f * pr.m_gravity * time * time);
                pr.m_aoe = 0f;
                // Only the Guard's own bolt is allowed; no AOE/splash component remains.
                pr.m_spawnOnHit = null; pr.m_onlySpawnedProjectilesDealDamage = false;
                pr.m_aoeSkipWearNTear = true;
                HitData hit = new HitData();
                hit.m_damage.m_fire = g.Fire; hit.m_damage.m_frost = g.Frost;
                hit.m_damage.m_blunt = g.Blunt; hit.m_damage.m_pierce = g.Pierce;
                hit.m_damage.m_poison = g.Poison;
                hit.m_pushForce = g.Push;
                hit.m_hitType = HitData.HitType.Turret;
                hit.m_dodgeable = true; hit.m_blockable = true;
                // Only the isaz and tar statuses are attached at launch; blind is set per target
                // in ProjPre.
                hit.m_statusEffectHash = g.Status == "isaz" ? MagiaEnchantWeapons.IsazHash
                    : (g.Status == "tar" ? TarHash : 0);          // Thurisaz (Tar)
                // Each projectile is tracked for 20 s under its instance id.
                pr.Setup(null, (target - start).normalized * g.Speed, -1f, hit, null, null);
                // Wynik trafienia: OnHit odczytuje strzał po instancji pocisku.
                s_shots[go.GetInstanceID()] = new Shot { Gun = g, Until = Time.time + 20f };
            }
            Shots++;
            // Above 128 tracked shots, only entries past their 20 s window are removed.
            if (s_shots.Count > 128)
            {
                List<int> gone = new List<int>();
                foreach (KeyValuePair<int, Shot> kv in s_shots) if (kv.Value.Until < Time.time) gone.Add(kv.Key);
                foreach (int k in gone) s_shots.Remove(k);
            }
            _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", g.Fx, eye);
        }

        /// <summary>
        /// Applies only to projectiles found in s_shots; all others run the game's OnHit unchanged.
        /// </summary>
        private static bool ProjPre(Projectile __instance, object[] __args)
        {
            try
            {
                // The collider and hit point are read from the raw argument array, with the
                // projectile's position as the fallback point.
                if (__instance == null || s_shots.Count == 0) return true;
                Shot s;
                if (!s_shots.TryGetValue(__instance.gameObject.GetInstanceID(), out s)) return true;
                Collider col = __args != null && __args.Length > 0 ? __args[0] as Collider : null;
                Vector3 at = __args != null && __args.Length > 1 ? (__args[1] as Vector3? ?? __instance.transform.position) : __instance.transform.position;
                Character character = col != null ? col.GetComponentInParent<Character>() : null;
                if (character != null)
                {
                    MagiaWardGunRules.Kind kind = MagiaWardGun.KindOf(character);
                    // Returning false skips the game's hit handling, so characters the turret must
                    // not shoot take no damage.
                    if (!MagiaWardGunRules.Shoots(kind)) return false;   // własny gracz: do zera
                    // Oślepienie: boss ma osobny, krótszy status.
                    if (s.Gun.Status == "blind" && s_projStatus != null)
                        s_projStatus(__instance) = kind == MagiaWardGunRules.Kind.Boss ? BossBlindHash : BlindHash;
                    if (s.Gun.Splash > 0f) Splash(s.Gun, at, character);
                    return true;
                }
                // A destructible that is not a character gets splash only; the projectile owner
                // destroys the bolt and the original hit is skipped, so the object itself takes no
                // bolt damage.
                if (col != null && col.GetComponentInParent<IDestructible>() != null)
                {
                    if (s.Gun.Splash > 0f) Splash(s.Gun, at, null);
                    ZNetView nv = __instance.GetComponent<ZNetView>();
                    if (nv != null && nv.IsOwner()) ZNetScene.instance.Destroy(__instance.gameObject);
                    return false;
                }
                if (s.Gun.Splash > 0f) Splash(s.Gun, at, null);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.ProjPre", e); return true; }
        }

        /// <summary>
        /// Deals half the gun's fire and blunt damage to every other shootable character within the
        /// splash radius; the directly hit character is excluded.
        /// </summary>
        private static void Splash(MagiaWardGunRules.Gun g, Vector3 at, Character direct)
        {
            s_chars.Clear(); Character.GetCharactersInRange(at, g.Splash, s_chars);
            foreach (Character c in s_chars)
            {
                if (c == direct || !MagiaWardGunRules.Shoots(MagiaWardGun.KindOf(c))) continue;
                HitData hit = new HitData();
                hit.m_damage.m_fire = g.Fire * 0.5f; hit.m_damage.m_blunt = g.Blunt * 0.5f;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.GetCenterPoint() - at).normalized;
                hit.m_hitType = HitData.HitType.Turret;
                hit.m_ranged = true;
                c.Damage(hit);
            }
        }

        /// <summary>
        /// Classifies from prefab fields, with dead, tamed and pet fixed to false, for use without
        /// a live character.
        /// </summary>
        internal static MagiaWardGunRules.Kind KindOfPrefab(Character c)
        {
            if (c == null) return MagiaWardGunRules.Kind.None;
            return MagiaWardGunRules.Classify(false, c is Player, false, false, c.m_boss, c.m_faction.ToString(), MagiaHostileFilter.IsAlwaysHostilePrefab(c));
        }

        /// <summary>
        /// Reports whether each of the seven listed patches is installed from this class; the
        /// comfort postfix is not among them.
        /// </summary>
        internal static bool Patched()
        {
            bool Has(MethodBase m, string name)
            {
                Patches info = m != null ? Harmony.GetPatchInfo(m) : null;
                if (info == null) return false;
                foreach (IEnumerable<Patch> list in new IEnumerable<Patch>[] { info.Prefixes, info.Postfixes, info.Finalizers })
                    foreach (Patch p in list)
                        if (p.PatchMethod.DeclaringType == typeof(MagiaWardGun) && p.PatchMethod.Name == name) return true;
                return false;
            }
            MethodBase access = AccessTools.Method(typeof(PrivateArea), "CheckAccess");
            return Has(access, "AccessPre") && Has(access, "AccessFin")
                && Has(AccessTools.Method(typeof(PrivateArea), "Interact"), "InteractPre")
                && Has(AccessTools.Method(typeof(PrivateArea), "Awake"), "AwakePost")
                && Has(AccessTools.Method(typeof(Projectile), "OnHit"), "ProjPre")
                && Has(AccessTools.Method(typeof(Player), "SetMaxStamina"), "MaxStaminaPre")
                && Has(AccessTools.Method(typeof(PrivateArea), "GetHoverText"), "HoverPost");
        }

        /// <summary>
        /// Runs the access prefix and finalizer directly and checks the round trip: with 10 areas
        /// and 2 listed rune stones, the list must hold 8 during the window and 10 afterwards.
        /// </summary>
        internal static bool AccessRoundTrip(out int free)
        {
            free = 0;
            List<PrivateArea> areas = AllAreas();
            if (areas == null) return false;
            int before = areas.Count;
            foreach (PrivateArea area in s_gunWards)
                if (area != null && areas.Contains(area)) free++;
            AccessPre();
            bool removed = true;
            foreach (PrivateArea area in s_gunWards)
                if (area != null && areas.Contains(area)) removed = false;
            int during = areas.Count;
            AccessFin(null);
            return removed && during == before - free && areas.Count == before;
        }

        /// <summary>
        /// Returns -1 before ObjectDB exists; otherwise counts support guns whose registered effect
        /// is an SE_Moc with the matching rune.
        /// </summary>
        internal static int MocRegistered()
        {
            if (ObjectDB.instance == null) return -1;
            int n = 0;
            foreach (MagiaWardGunRules.Gun g in MagiaWardGunRules.Guns)
            {
                if (!g.Support) continue;
                SE_Moc se = ObjectDB.instance.GetStatusEffect(MocHash(g.Rune)) as SE_Moc;
                if (se != null && se.Rune == g.Rune) n++;
            }
            return n;
        }

        internal static bool WouldHit(Character c)
        {
            return MagiaWardGunRules.Shoots(KindOf(c));
        }

        /// <summary>
        /// One scratch list shared by PickTarget, CountHostilesNear, PushHostiles and Splash; each
        /// clears it before filling.
        /// </summary>
        private static readonly List<Character> s_chars = new List<Character>();
        private sealed class Shot { internal MagiaWardGunRules.Gun Gun; internal float Until; }
        private sealed class PourPace { internal float WinStart, WinUsed, LastAt; }
        /// <summary>
        /// Pour pacing is kept per sender uid on each stone instance.
        /// </summary>
        private readonly Dictionary<long, PourPace> _pourPace = new Dictionary<long, PourPace>();
        private static readonly Dictionary<int, Shot> s_shots = new Dictionary<int, Shot>();

        /// <summary>
        /// ZDO keys are hashes of fixed strings, so stored rune, reserve, capacity and timers stay
        /// readable across sessions only while these strings stay the same.
        /// </summary>
        internal static readonly int KGun = "mr_ward_gun".GetStableHashCode();
        internal static readonly int KZapas = "mr_ward_zapas".GetStableHashCode();
        internal static readonly int KCap = "mr_ward_cap".GetStableHashCode();
        internal static readonly int KHeat = "mr_ward_heat".GetStableHashCode();
        internal static readonly int KNext = "mr_ward_next".GetStableHashCode();
        internal static readonly int KCool = "mr_ward_cool".GetStableHashCode();
        /// <summary>
        /// Equal to the hashes of BlindSE and BossBlindSE, the names AddBlind registers.
        /// </summary>
        internal static readonly int BlindHash = "MR_DzialkoOslepienie".GetStableHashCode();
        internal static readonly int BossBlindHash = "MR_DzialkoOslepienieBoss".GetStableHashCode();
        internal static readonly int TarHash = "Tared".GetStableHashCode();

        private static readonly Dictionary<int, SE_Moc> s_moc = new Dictionary<int, SE_Moc>();
        /// <summary>
        /// One effect class for every support rune, with behaviour chosen by Rune; _t is a
        /// per-effect timer used by the heal and cleanse runes.
        /// </summary>
        internal sealed class SE_Moc : StatusEffect
        {
            internal int Rune = -1;
            private float _t;
            private static readonly int RestingHash = "Resting".GetStableHashCode();
            private static AccessTools.FieldRef<StatusEffect, float> s_time;
            /// <summary>
            /// Rune 20 starts its timer at 10, so the first cleanse happens on the first update.
            /// </summary>
            public override void Setup(Character character)
            {
                base.Setup(character);
                _t = Rune == 20 ? 10f : 0f;
            }
            /// <summary>
            /// Rune 7 adds 0.25 to the stamina regen value passed in.
            /// </summary>
            public override void ModifyStaminaRegen(ref float staminaRegen)
            {
                if (Rune == 7) staminaRegen += 0.25f;
            }
            public override void OnDamaged(HitData hit, Character attacker)
            {
                // Rune 13 scales incoming hits by 0.85: a 100-damage hit becomes 85.
                if (Rune == 13 && hit != null) hit.ApplyModifier(0.85f);
            }
            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                try
                {
                    Character c = m_character;
                    // Only the character's owner acts, so heals and cleanses run once rather than
                    // on every client.
                    if (c == null || !c.IsOwner()) return;
                    // Rune 4 heals 2 each full second while below max health; leftover time
                    // carries over because 1 is subtracted rather than the timer being reset.
                    if (Rune == 4)
                    {
                        _t += dt;
                        if (_t >= 1f)
                        {
                            _t -= 1f;
                            if (c.GetHealth() < c.GetMaxHealth())
                            {
                                c.Heal(2f, true);
                                MagiaWardGun.Heals++;
                            }
                        }
                    }
                    else if (Rune == 20)
                    {
                        // Dagaz: co 10 s zdejmuje statusy ujemne.
                        _t += dt;
                        // The cleanse timer resets to 0 instead of subtracting, so a long frame
                        // does not trigger back-to-back cleanses.
                        if (_t >= 10f)
                        {
                            _t = 0f;
                            MagiaWardGun.Cleanses += MagiaWardGun.Cleanse(c.GetSEMan());
                        }
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.SE_Moc", e); }
            }
        }
    }
}

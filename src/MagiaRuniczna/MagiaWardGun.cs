/*
 * Turns guard-stone areas into rune-driven turrets or support auras: a Harmony postfix on
 * PrivateArea.Awake attaches one MagiaWardGun per area, and its state (rune plus one, Zapas, cap,
 * heat, next-fire and cooldown times) lives in the area's ZDO, so whichever peer owns it can
 * continue the work. Every client handles the local player's input (a tap toggles the ward, a hold
 * pours energy) and refreshes support status effects. Only the ZDO owner drains support upkeep,
 * scans, fires and tracks heat. Pours travel as sequenced RPCs to the owner, which answers with
 * stored receipts. Naudiz hits are applied by the victim's owner and reported back for healing and
 * cost. Further patches hide gun wards from access checks, filter ward projectile hits, and adjust
 * stamina and comfort.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// One component per PrivateArea, added by AwakePost. Awake adds it to All, OnDestroy removes
    /// it, and an instance with no ZDO disables itself before any RPC is registered.
    /// </summary>
    internal sealed class MagiaWardGun : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Apply. ConfigEntryBool.Value reports true while its inner entry E is unset,
        /// so code that reads it before binding treats the feature as on.
        /// </summary>
        internal static MagiaWardGun.ConfigEntryBool Enabled;
        internal sealed class ConfigEntryBool
        {
            internal ConfigEntry<bool> E;
            internal bool Value { get { return E == null || E.Value; } }
        }

        /// <summary>
        /// ZDO keys use stable string hashes so every peer computes the same key. KGun stores the
        /// rune number plus one, which lets the default 0 mean "no gun" (see GunRune).
        /// </summary>
        internal static readonly int KGun = "mr_ward_gun".GetStableHashCode();
        internal static readonly int KZapas = "mr_ward_zapas".GetStableHashCode();
        internal static readonly int KCap = "mr_ward_cap".GetStableHashCode();
        internal static readonly int KHeat = "mr_ward_heat".GetStableHashCode();
        /// <summary>
        /// KNext and KCool hold network-time seconds (ZNet.GetTimeSeconds) stored as floats: the
        /// earliest next shot and the end of an overheat lockout.
        /// </summary>
        internal static readonly int KNext = "mr_ward_next".GetStableHashCode();
        internal static readonly int KCool = "mr_ward_cool".GetStableHashCode();
        /// <summary>
        /// Two blind effects are registered in Apply: the normal one lasts 4 s, the boss one 1 s.
        /// ProjPre writes the hash matching the struck target's kind into the projectile.
        /// </summary>
        internal const string BlindSE = "MR_DzialkoOslepienie";
        internal const string BossBlindSE = "MR_DzialkoOslepienieBoss";
        internal static readonly int BlindHash = BlindSE.GetStableHashCode();
        internal static readonly int BossBlindHash = BossBlindSE.GetStableHashCode();
        internal static readonly int TarHash = "Tared".GetStableHashCode();

        /// <summary>
        /// Every live component on this peer. WantsLocalInput uses it to pick the single ward that
        /// reads input, and OwnedElsewhere uses it to count on clients.
        /// </summary>
        internal static readonly List<MagiaWardGun> All = new List<MagiaWardGun>();
        /// <summary>
        /// Areas whose ZDO holds an engraved gun while the feature is enabled, maintained by
        /// Refresh. AccessPre hides these areas from PrivateArea's global list during access
        /// checks.
        /// </summary>
        private static readonly HashSet<PrivateArea> s_gunWards = new HashSet<PrivateArea>();
        /// <summary>
        /// Projectiles fired by Fire, keyed by GameObject instance ID, so ProjPre can recognise
        /// them. Entries carry a 20 s expiry but are pruned only when more than 128 are held.
        /// </summary>
        private static readonly Dictionary<int, Shot> s_shots = new Dictionary<int, Shot>();
        /// <summary>
        /// Per character instance ID, the Time.time stamps of ward shots at it within the last 2 s.
        /// All wards on this peer share it, and the whole map is cleared once it grows past 64
        /// targets.
        /// </summary>
        private static readonly Dictionary<int, List<float>> s_targetHits = new Dictionary<int, List<float>>();
        private static int s_mask = -1;
        /// <summary>
        /// Writable reference to Projectile.m_statusEffectHash, used by ProjPre to swap the blind
        /// effect for bosses after launch.
        /// </summary>
        private static AccessTools.FieldRef<Projectile, int> s_projStatus;
        /// <summary>
        /// Reflective wrapper around PrivateArea.IsPermitted. It stays null if the method is not
        /// found, and then Trusted accepts only the creator.
        /// </summary>
        private static Func<PrivateArea, long, bool> s_isPermitted;
        /// <summary>
        /// Shots counts successful firings from every ward. Skipped counts shots withheld because
        /// TakeTargetSlot found the target already saturated.
        /// </summary>
        internal static int Refused, Shots, Skipped;

        private PrivateArea _area;
        private ZNetView _nv;
        private Piece _piece;
        /// <summary>
        /// _scanAt, _syncAt and _heatWriteAt are Time.time deadlines. _heat is the owner's working
        /// copy of KHeat. _hold is how many seconds the use key has been held in the current
        /// interaction.
        /// </summary>
        private float _scanAt, _heat, _hold, _syncAt, _heatWriteAt;
        /// <summary>
        /// Hover-hold label cache. The text is rebuilt only when the floored Zapas or cap changes,
        /// so a held key does not allocate a string every frame.
        /// </summary>
        private float _holdUiAt;
        private string _holdUiLbl;
        private int _holdUiZ = -1, _holdUiC = -1;
        /// <summary>
        /// Last fade and Zapas values pushed to the glyph. The -1 starting value makes the first
        /// sync differ and repaint.
        /// </summary>
        private float _glyphFade = -1f, _glyphZapas = -1f;
        /// <summary>
        /// Owner-side pacing of accepted pours per sending network uid. It is bounded to 128
        /// entries in ReceivePour625.
        /// </summary>
        private readonly Dictionary<long, PourPace> _pourPace = new Dictionary<long, PourPace>();
        /// <summary>
        /// Reusable scratch list for pace entries evicted in ReceivePour625. Keys are collected
        /// first because a Dictionary cannot be modified while it is being enumerated.
        /// </summary>
        private readonly List<long> _expiredPace625 = new List<long>(128);

        private sealed class PourPace
        {
            /// <summary>
            /// WinStart opens a 2 s acceptance window, WinUsed sums what was accepted in it, and
            /// LastAt is the time of the last accepted pour. All three are handed to
            /// MagiaWardGunAuthRules.AcceptPour.
            /// </summary>
            internal float WinStart, WinUsed, LastAt;
        }

        /// <summary>
        /// _near marks nearby activity and shortens the scan interval. _holding and _deferredToggle
        /// track a pending tap-or-hold. _heatSeeded records whether _heat has been loaded from the
        /// ZDO since this peer last gained ownership.
        /// </summary>
        private bool _near, _holding, _deferredToggle, _heatSeeded;
        private bool _glyphWard = false;
        /// <summary>
        /// -2 means no glyph has been built, so any rune, including -1, differs from it and forces
        /// a build.
        /// </summary>
        private int _glyphRune = -2;
        private Character _target;
        internal const string RpcNaudizStrike = "MR_NaudizStrike";
        internal const string RpcNaudizDealt = "MR_NaudizDealt";
        /// <summary>
        /// Instance IDs of character views that already carry the strike handler. Registering twice
        /// on one view is thus avoided, whether the handler arrives from Character.Awake or from
        /// StealLife.
        /// </summary>
        private static readonly HashSet<int> s_naudizRpc = new HashSet<int>();
        /// <summary>
        /// Context of a Naudiz shot, kept from StealLife until CompleteNaudiz when the damage comes
        /// back by RPC. _naudizPeer is the victim's owner, the only peer whose reply is accepted.
        /// </summary>
        private Vector3 _naudizEye;
        private MagiaWardGunRules.Gun _naudizGun;
        private double _naudizNow;
        private long _naudizPeer;
        /// <summary>
        /// Per peer, the repair amount this ward still expects to pay for. RPC_IngwazPaid charges
        /// only against it and reduces it by what it pays.
        /// </summary>
        internal readonly Dictionary<long, float> IngwazAsked = new Dictionary<long, float>();

        /// <summary>
        /// Pour pipeline. _buffer625 is energy taken from the local player but not yet sent.
        /// _pending625 is one batch in flight awaiting a receipt. _sendAt625 is an unscaled-time
        /// gate for the next send or resend. _pendingRate625 and _pendingFlow625 decide refunds of
        /// any refused part.
        /// </summary>
        private float _buffer625, _pending625, _sendAt625, _pendingRate625;
        private long _seq625, _sentOwner625;
        private bool _pendingFlow625;
        /// <summary>
        /// Player custom-data key for this ward's pour sequence. It is built from the ward ZDOID,
        /// so each ward keeps its own sequence per player.
        /// </summary>
        private string _seqKey625;
        private bool _restored625;
        private bool _bufferFlow625;
        private float _bufferRate625;
        /// <summary>
        /// Pause after a receipt before the next batch goes out, and interval for resending an
        /// unanswered batch, both in unscaled seconds.
        /// </summary>
        private const float BatchSeconds625 = 0.25f;
        private const float RetrySeconds625 = 0.75f;

        /// <summary>
        /// Binds the admin-only toggle, resolves reflective members and installs every patch,
        /// including those of the helper classes. All of it sits in one try, so an exception stops
        /// the later steps and is logged under this site name.
        /// </summary>
        internal static void Apply(Harmony h, ConfigFile cfg)
        {
            try
            {
                Enabled = new ConfigEntryBool { E = cfg.Bind("6 - Kamień strażniczy", "DzialkoRuniczneV1", true, new ConfigDescription("0.40.787: Moc Strażnika – Zaklęty kamień z Kręgu, młotek; krótkie E = bańka, przytrzymaj E = Zapas; bojowe/wsparcia; max 5 / gracza.", null, new ConfigurationManagerAttributes { IsAdminOnly = true })) };
                s_projStatus = AccessTools.FieldRefAccess<Projectile, int>("m_statusEffectHash");
                MethodInfo ip = AccessTools.Method(typeof(PrivateArea), "IsPermitted");
                if (ip != null)
                    s_isPermitted = (a, id) => (bool)ip.Invoke(a, new object[] { id });

                h.Patch(AccessTools.Method(typeof(PrivateArea), "Awake"), null, new HarmonyMethod(typeof(MagiaWardGun), "AwakePost"));
                // CheckAccess gets a prefix that hides gun wards and a finalizer that puts them
                // back. A finalizer runs even when the original throws, so the global list is
                // restored either way.
                h.Patch(
                    AccessTools.Method(typeof(PrivateArea), "CheckAccess"),
                    new HarmonyMethod(typeof(MagiaWardGun), "AccessPre"),
                    null, null,
                    new HarmonyMethod(typeof(MagiaWardGun), "AccessFin"));
                h.Patch(AccessTools.Method(typeof(PrivateArea), "Interact"),
                    new HarmonyMethod(typeof(MagiaWardGun), "InteractPre"));
                h.Patch(AccessTools.Method(typeof(PrivateArea), "GetHoverText"), null,
                    new HarmonyMethod(typeof(MagiaWardGun), "HoverPost"));
                h.Patch(AccessTools.Method(typeof(Projectile), "OnHit"),
                    new HarmonyMethod(typeof(MagiaWardGun), "ProjPre"));

                AddBlind(BlindSE, 4f);
                AddBlind(BossBlindSE, 1f);
                // Only support profiles get an SE_Moc status effect; combat guns act through
                // projectiles or special hits instead.
                foreach (MagiaWardGunRules.Gun g in MagiaWardGunRules.Guns)
                    if (g.Support) AddMoc(g);
                h.Patch(AccessTools.Method(typeof(Player), "SetMaxStamina"),
                    new HarmonyMethod(typeof(MagiaWardGun), "MaxStaminaPre"));
                // Several overloads may share this name, so only the one returning int and taking
                // exactly one Player is postfixed with ComfortPost.
                foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(SE_Rested)))
                {
                    if (m.Name != "CalculateComfortLevel" || m.ReturnType != typeof(int)) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps == null || ps.Length != 1 || ps[0].ParameterType != typeof(Player)) continue;
                    h.Patch(m, null, new HarmonyMethod(typeof(MagiaWardGun), "ComfortPost"));
                }
                MagiaWardGunPiece.Apply(h);
                MagiaWard736Fx.Apply(h);
                MagiaWardAnsuzBug.Apply(h);
                MagiaWardRaidhoElevator.Apply(h);
                MagiaWardGeboChest.Apply(h);
                // The Character.Awake postfix lets every spawned character accept the Naudiz
                // strike RPC before any ward targets it.
                MethodInfo awk = AccessTools.Method(typeof(Character), "Awake");
                if (awk != null)
                    h.Patch(awk, null, new HarmonyMethod(typeof(MagiaWardGun), "CharAwakeNaudiz"));
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.Apply", e); }
        }

        /// <summary>
        /// Registers the strike handler on a character's view at most once. Views that are invalid
        /// at Awake are skipped, and StealLife calls this again just before a strike so such
        /// characters are still covered.
        /// </summary>
        private static void CharAwakeNaudiz(Character __instance)
        {
            try
            {
                if (__instance == null) return;
                ZNetView nv = __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                int key = nv.GetInstanceID();
                if (!s_naudizRpc.Add(key)) return;
                // The handler runs on whichever peer receives the RPC. It first re-checks that the
                // sender really owns a rune-17 ward and that the victim is a shootable kind, and
                // only then applies damage.
                nv.Register<float, long, long>(RpcNaudizStrike, delegate(long sender, float blunt, long wardUser, long wardId)
                {
                    if (!NaudizStrikeAllowed(__instance, sender, wardUser, wardId)) return;
                    RPC_NaudizStrikeOnVictim(__instance, blunt, wardUser, wardId);
                });
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.CharAwakeNaudiz", e); }
        }

        /// <summary>
        /// Rebuilds the ward's ZDOID from the two numbers in the RPC. It requires a loaded ward
        /// component engraved with rune 17, a sender that owns the ward view, and a victim that
        /// MagiaWardGunRules.Shoots accepts; any missing piece returns false.
        /// </summary>
        private static bool NaudizStrikeAllowed(Character victim, long sender, long wardUser, long wardId)
        {
            if (victim == null || ZDOMan.instance == null || ZNetScene.instance == null) return false;
            // StealLife sends UserID and the uint ID widened to long, so casting back to uint
            // restores the original ZDOID.
            ZDO wardZdo = ZDOMan.instance.GetZDO(new ZDOID(wardUser, (uint)wardId));
            if (wardZdo == null) return false;
            ZNetView wardNv = ZNetScene.instance.FindInstance(wardZdo);
            MagiaWardGun ward = wardNv != null ? wardNv.GetComponent<MagiaWardGun>() : null;
            if (ward == null || ward.GunRune != 17 || !MagiaPeerIdentity.OwnsView(sender, wardNv)) return false;
            return MagiaWardGunRules.Shoots(KindOf(victim));
        }

        /// <summary>
        /// Only accepts a finite blunt value in (0, 100]. Damage is applied only on the peer that
        /// owns the victim. The health actually lost is then sent on the ward's view as
        /// RpcNaudizDealt, whose handler ignores it unless it runs on the ward's owner.
        /// </summary>
        private static void RPC_NaudizStrikeOnVictim(Character victim, float blunt, long wardUser, long wardId)
        {
            try
            {
                if (victim == null || !MagiaTx.Finite(blunt) || blunt <= 0f || blunt > 100f) return;
                ZNetView vnv = victim.GetComponent<ZNetView>();
                if (vnv == null || !vnv.IsValid() || !vnv.IsOwner()) return;
                float measured = ApplyNaudizHitMeasured(victim, blunt);
                if (ZDOMan.instance == null) return;
                ZDO wardZdo = ZDOMan.instance.GetZDO(new ZDOID(wardUser, (uint)wardId));
                if (wardZdo == null) return;
                ZNetView wardNv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(wardZdo) : null;
                ZNetView target = wardNv != null ? wardNv.GetComponent<ZNetView>() : null;
                if (target == null || !target.IsValid()) return;
                target.InvokeRPC(RpcNaudizDealt, measured);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.RPC_NaudizStrike", e); }
        }

        /// <summary>
        /// Measures damage as the health drop around Character.Damage and clamps it to [0, blunt],
        /// with 0.5 of tolerance. With blunt 8, a drop from 100 to 91.8 reports 8.2, while a drop
        /// from 100 to 90 exceeds 8.5 and reports 8. The clamp keeps other damage landing in the
        /// same call from inflating the heal.
        /// </summary>
        private static float ApplyNaudizHitMeasured(Character victim, float blunt)
        {
            if (victim == null) return 0f;
            float before = victim.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = Vector3.forward;
            hit.m_hitType = HitData.HitType.Turret;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            try { victim.Damage(hit); }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.NaudizDmg", e); }
            float after = victim.GetHealth();
            float dealt = before - after;
            if (dealt < 0f) dealt = 0f;
            if (dealt > blunt + 0.5f) dealt = blunt;
            return dealt;
        }

        /// <summary>
        /// Creates a blind status effect and registers it through Jotunn under the given name. The
        /// name's stable hash equals BlindHash or BossBlindHash, which is how ProjPre refers to it.
        /// </summary>
        private static void AddBlind(string name, float ttl)
        {
            MagiaEnchantSowilo.SE_Blind se = ScriptableObject.CreateInstance<MagiaEnchantSowilo.SE_Blind>();
            se.name = name; se.m_name = "Oślepienie"; se.m_tooltip = "Widzi 60% słabiej."; se.m_ttl = ttl;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Returns 0 for a rune without a profile. Otherwise it hashes the same "MR_MocStraznika_"
        /// + name string that AddMoc gives the effect, so lookups by this hash find the registered
        /// effect.
        /// </summary>
        internal static int MocHash(int rune)
        {
            MagiaWardGunRules.Gun g = MagiaWardGunRules.Find(rune);
            return g == null ? 0 : ("MR_MocStraznika_" + g.Name).GetStableHashCode();
        }

        private static readonly Dictionary<int, SE_Moc> s_moc = new Dictionary<int, SE_Moc>();

        /// <summary>
        /// A 2 s lifetime combined with LocalSupport's 0.5 s refresh keeps the effect running while
        /// the player qualifies. It lapses about 2 s after they stop qualifying. s_moc keeps the
        /// instance so LocalSupport can fill in its icon later.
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
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Removes every status named in MagiaWardGunRules.DagazStatuses plus the Thurisaz bleed,
        /// and returns how many were present. SE_Moc for rune 20 adds the count to Cleanses.
        /// </summary>
        internal static int Cleanse(SEMan sem)
        {
            if (sem == null) return 0;
            int n = 0;
            string[] names = MagiaWardGunRules.DagazStatuses;
            for (int i = 0; i < names.Length; i++)
            {
                int h = names[i].GetStableHashCode();
                if (sem.HaveStatusEffect(h)) { sem.RemoveStatusEffect(h, true); n++; }
            }
            if (sem.HaveStatusEffect(RuneOfThurisaz.SE_ThurisazBleed.Hash))
            {
                sem.RemoveStatusEffect(RuneOfThurisaz.SE_ThurisazBleed.Hash, true); n++;
            }
            return n;
        }

        /// <summary>
        /// Prefix on SetMaxStamina for the local player only. With the rune-7 effect active it
        /// scales the incoming value before the original stores it, so 100 becomes 115.
        /// </summary>
        private static void MaxStaminaPre(Player __instance, ref float stamina)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || __instance.GetSEMan() == null) return;
                if (__instance.GetSEMan().HaveStatusEffect(MocHash(7)))
                    stamina *= 1.15f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.MaxStaminaPre", e); }
        }

        /// <summary>
        /// Reads the local player rather than the method's argument. While the rune-1 effect is
        /// active it adds 2 to the computed comfort level and records that bonus in ComfortBonus.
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
        /// Same arithmetic as ComfortPost, without game objects: a base of 3 gives 5 when the
        /// effect is present.
        /// </summary>
        internal static int ComfortWithMoc(int baseComfort, bool hasWunjoSe)
        {
            return hasWunjoSe ? baseComfort + 2 : baseComfort;
        }

        /// <summary>
        /// The result depends only on the first two arguments and matches ComfortWithMoc.
        /// </summary>
        internal static int ComfortAfterNestedOverloads(int baseComfort, bool hasWunjoSe, bool playerOverloadCallsBoolVec)
        {
            return ComfortWithMoc(baseComfort, hasWunjoSe);
        }

        /// <summary>
        /// A zero player id never counts. The creator always counts. Anyone else counts only if
        /// PrivateArea.IsPermitted was resolved and returns true for this area.
        /// </summary>
        private bool Trusted(long pid)
        {
            return pid != 0L && (pid == Creator || (s_isPermitted != null && s_isPermitted(_area, pid)));
        }

        /// <summary>
        /// Runs on every client for its own player, at most every 0.5 s. The player must be within
        /// a fixed 15 m of an enabled ward holding more than 0.001 Zapas and must pass Friendly.
        /// The effect's timer is then reset, or the effect is added.
        /// </summary>
        private void LocalSupport(MagiaWardGunRules.Gun g)
        {
            if (Time.time < _supAt) return;
            _supAt = Time.time + 0.5f;
            Player p = Player.m_localPlayer;
            if (p == null || !WardOn || Zapas <= 0.001f || Vector3.Distance(p.transform.position, transform.position) > 15f) return;
            if (!MagiaWardGunRules.Friendly(true, p.IsDead(), p.IsPVPEnabled(), Trusted(p.GetPlayerID()))) return;
            SEMan sem = p.GetSEMan();
            int h = MocHash(g.Rune);
            if (sem == null || h == 0) return;
            SE_Moc se;
            // The effect's icon is copied from the guard_stone piece prefab the first time it is
            // needed, because ZNetScene is not available when Apply registers the effect.
            if (s_moc.TryGetValue(g.Rune, out se) && se.m_icon == null && ZNetScene.instance != null)
            {
                GameObject pf = ZNetScene.instance.GetPrefab("guard_stone");
                Piece gp = pf != null ? pf.GetComponent<Piece>() : null;
                if (gp != null) se.m_icon = gp.m_icon;
            }
            StatusEffect existing = sem.GetStatusEffect(h);
            if (existing != null) existing.ResetTime(); else sem.AddStatusEffect(h, true, 0, 0f, -1);
        }

        /// <summary>
        /// Runs only on the ZDO owner. Rune 10 and 736-style supports tick every frame, while the
        /// Zapas drain runs about once per second over the friendly players in range.
        /// </summary>
        private void OwnerSupport(MagiaWardGunRules.Gun g)
        {
            if (!WardOn) return;
            if (g != null && g.Rune == 10)
                MagiaWardFehuFeed.Tick(this, g);
            if (g != null && MagiaWard736Rules.Is736Support(g.Rune))
                MagiaWard736Fx.Tick(this, g, Time.deltaTime);
            if (Time.time < _drainAt) return;
            // mult makes up for late ticks, capped at 5. If the drain was due at t=10 but runs at
            // t=12.5, mult = min(5, 12.5 - 10 + 1) = 3.5. The first drain, with _drainAt at 0,
            // uses 1.
            float mult = _drainAt <= 0f ? 1f : Mathf.Min(5f, Time.time - _drainAt + 1f);
            _drainAt = Time.time + 1f;
            int n = 0, wounded = 0;
            SyncRangeMul();
            float supRange = (g != null && g.Range > 0.1f ? g.Range : 15f) * RangeMul;
            // Flat-upkeep runes and rune 14 count players within a fixed 15 m. Other supports use
            // the gun's range, or 15 m when it is 0.1 or less, scaled by RangeMul.
            float drainRange = MagiaWard736Rules.FlatUpkeep(g != null ? g.Rune : -1) ? 15f
                : (g != null && g.Rune == 14 ? 15f : supRange);
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || Vector3.Distance(p.transform.position, transform.position) > drainRange) continue;
                if (!MagiaWardGunRules.Friendly(true, p.IsDead(), p.IsPVPEnabled(), Trusted(p.GetPlayerID()))) continue;
                n++;
                if (p.GetHealth() < p.GetMaxHealth()) wounded++;
            }
            _near = n > 0;
            int drainN = n;
            // Flat-upkeep guns are charged as if at least one player were present, so they drain
            // even when nobody is near.
            if (g != null && MagiaWard736Rules.FlatUpkeep(g.Rune))
                drainN = Mathf.Max(1, n);
            float d = MagiaWardGunRules.SupportDrain(g, drainN, wounded) * mult;
            // Zapas is floored at 0 here, and Drained accumulates every drained amount across all
            // wards on this peer.
            if (d > 0f) { _nv.GetZDO().Set(MagiaWardGun.KZapas, Mathf.Max(0f, Zapas - d)); Drained += d; }
        }

        /// <summary>
        /// Postfix on PrivateArea.Awake that adds the component only if the area lacks one, keeping
        /// it at one per area.
        /// </summary>
        private static void AwakePost(PrivateArea __instance)
        {
            try
            {
                if (__instance != null && __instance.GetComponent<MagiaWardGun>() == null)
                    __instance.gameObject.AddComponent<MagiaWardGun>();
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.AwakePost", e); }
        }

        /// <summary>
        /// Caches siblings, registers every ward RPC on this view and joins All. The first scan is
        /// randomized by up to 1 s so wards loaded together do not all scan in the same frame.
        /// </summary>
        private void Awake()
        {
            _area = GetComponent<PrivateArea>();
            _nv = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            if (_nv == null || _nv.GetZDO() == null) { enabled = false; return; }
            try
            {
                MagiaWardGunPieceHost hosted = GetComponent<MagiaWardGunPieceHost>();
                if (hosted != null) hosted.EnsureRegistered();
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.Awake#HostRpc", e); }
            _nv.Register<long, float>("MR_WardPour625", ReceivePour625);
            _nv.Register<long, float, float>("MR_WardReceipt625", ReceivePourReceipt625);
            _nv.Register<string, Vector3>("MR_WardShot", RPC_Fx);
            MagiaWard736Fx.RegisterWard(_nv);
            MagiaWardRaidhoElevator.EnsureRpcs(_nv);
            _nv.Register<long, float>("MR_WardNaudizHeal", RPC_NaudizHeal);
            _nv.Register<ZDOID, float>("MR_IngwazHeal", RPC_IngwazHeal);
            _nv.Register<float>("MR_IngwazPaid", RPC_IngwazPaid);
            _nv.Register<float>(RpcNaudizDealt, RPC_NaudizDealt);
            _scanAt = Time.time + UnityEngine.Random.Range(0f, 1f);
            All.Add(this);
            Refresh();
        }

        /// <summary>
        /// Refunds any unsent buffer to the local player and drops this ward from the shared sets.
        /// A batch already in flight stays saved in the player's custom data.
        /// </summary>
        private void OnDestroy()
        {
            ReleasePourBuffer625();
            All.Remove(this);
            if (_area != null) s_gunWards.Remove(_area);
        }

        /// <summary>
        /// KGun holds rune + 1, so a stored 18 reads as rune 17, and a missing key (0) or a missing
        /// ZDO gives -1.
        /// </summary>
        internal int GunRune { get { return _nv != null && _nv.GetZDO() != null ? _nv.GetZDO().GetInt(KGun, 0) - 1 : -1; } }
        internal MagiaWardGunRules.Gun Gun { get { return GunRune >= 0 ? MagiaWardGunRules.Find(GunRune) : null; } }
        /// <summary>
        /// Reads the ZDO directly on every access. Callers need a view with a ZDO, which Awake's
        /// early disable ensures for running instances.
        /// </summary>
        internal float Zapas { get { return _nv.GetZDO().GetFloat(KZapas, 0f); } }
        internal void ForceRefresh() { Refresh(); SyncGlyph(true); }
        /// <summary>
        /// 0 means no cap has been set yet. Callers then use 400, and the first accepted pour
        /// writes that default into the ZDO.
        /// </summary>
        internal float Cap { get { return _nv.GetZDO().GetFloat(KCap, 0f); } }
        private RuneGlyphOrb _glyph;
        internal static float Drained;
        internal static int Heals, Cleanses, ComfortBonus;
        private float _supAt, _drainAt;
        internal long Creator { get { return _piece != null ? _piece.GetCreator() : 0L; } }
        private float _rangeSyncAt;
        /// <summary>
        /// Range factor written by the creator's client, clamped to [0.4, 1] and 1 when no ZDO is
        /// available.
        /// </summary>
        internal float RangeMul
        {
            get
            {
                ZDO z = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                return z == null ? 1f : Mathf.Clamp(z.GetFloat("mr_drz_zasieg_kamien", 1f), 0.4f, 1f);
            }
        }
        /// <summary>
        /// Every 3 s, and only on a client that both owns the view and is the creator, copies
        /// MagiaDrzewka.WardRangeMul into the ZDO. It writes only when the value differs by more
        /// than 0.001, to avoid needless ZDO updates.
        /// </summary>
        private void SyncRangeMul()
        {
            if (Time.time < _rangeSyncAt) return;
            _rangeSyncAt = Time.time + 3f;
            try
            {
                Player lp = Player.m_localPlayer;
                ZDO z = _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
                if (z == null || lp == null || !_nv.IsOwner() || Creator != lp.GetPlayerID()) return;
                float m = MagiaDrzewka.WardRangeMul;
                if (Mathf.Abs(z.GetFloat("mr_drz_zasieg_kamien", 1f) - m) > 0.001f)
                    z.Set("mr_drz_zasieg_kamien", m);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.SyncRangeMul", e); }
        }
        internal bool WardOn { get { return _nv != null && _nv.GetZDO() != null && _nv.GetZDO().GetBool(ZDOVars.s_enabled, false); } }

        /// <summary>
        /// Keeps s_gunWards in step with the ZDO: the area is listed only while a gun is engraved
        /// and the feature is enabled. It is polled from Update rather than driven by events.
        /// </summary>
        private void Refresh()
        {
            if (_area == null) return;
            if (Gun != null && Enabled.Value) s_gunWards.Add(_area);
            else s_gunWards.Remove(_area);
        }

        /// <summary>
        /// Destroys the floating glyph when it should not exist, and rebuilds it when the rune
        /// changes or force is set. Fade is pushed only when the fade value, the on-state, or
        /// whether Zapas is above 0.001 changes, so small Zapas changes do not repaint it.
        /// </summary>
        private void SyncGlyph(bool force)
        {
            try
            {
                int rune = GunRune;
                bool want = Enabled.Value && MagiaWardStoneRules.GlyphShouldExist((rune >= 0));
                if (!want)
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
                if (_glyph == null || _glyphRune != rune || force)
                {
                    if (_glyph != null) UnityEngine.Object.Destroy(_glyph.gameObject);
                    float r = 0.6f;
                    _glyph = MagiaRuneDisplay.FloatingGlyph(transform, r, (MagiaRuneId)(byte)rune, "MR_WardGunGlyph");
                    _glyph.transform.localPosition = Vector3.up * 2.15f;
                    _glyph.MakeUnique();
                    _glyph.SetEmptyPool(false);
                    _glyph.SetUrgency(0f);
                    _glyphRune = rune;
                }
                bool ward = WardOn;
                float z = Zapas;
                float fade = MagiaWardStoneRules.GlyphFade(true, ward, z);
                if (force || fade != _glyphFade || ward != _glyphWard || (z > 0.001f) != (_glyphZapas > 0.001f))
                {
                    _glyph.SetFade(fade);
                    _glyph.SetEmptyPool(false);
                    _glyph.SetUrgency(0f);
                    _glyphFade = fade;
                    _glyphWard = ward;
                    _glyphZapas = z;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.SyncGlyph", e); }
        }

        /// <summary>
        /// Counts other engraved wards created by pid, excluding self. On the server it asks
        /// MagiaWardGunRegistry with self's ZDOID. On a client it can count only the components
        /// currently loaded in All.
        /// </summary>
        internal static int OwnedElsewhere(long pid, MagiaWardGun self)
        {
            ZDOID selfId = self != null && self._nv != null && self._nv.GetZDO() != null
                ? self._nv.GetZDO().m_uid : ZDOID.None;
            if (ZNet.instance != null && ZNet.instance.IsServer())
                return MagiaWardGunRegistry.CountOwnedGlobal(pid, selfId);
            int n = 0;
            foreach (MagiaWardGun w in All)
                if (w != null && w != self && w.Gun != null && w.Creator == pid) n++;
            return n;
        }

        /// <summary>
        /// Maps a network uid to a player id: the local uid gives the local player, then the
        /// supply-delivery mapping is tried, then the playerID stored on the peer's character ZDO.
        /// It returns 0 when nothing resolves.
        /// </summary>
        private static long SenderPid(long uid)
        {
            if (ZNet.instance == null) return 0L;
            if (uid == ZNet.GetUID())
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            long pid = MagiaSupplyDelivery.PlayerIdForPeer(uid);
            if (pid != 0L) return pid;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null || ZDOMan.instance == null) return 0L;
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        /// <summary>
        /// Plays a shot effect locally. The call must come from the ward view's owner, with a
        /// finite point within 4 m of the ward (16 is 4 squared). Only prefabs without a ZNetView
        /// are instantiated, so each peer spawns a local copy and no networked object is created.
        /// </summary>
        private void RPC_Fx(long uid, string fx, Vector3 at)
        {
            if (!MagiaPeerIdentity.OwnsView(uid, _nv) || !MagiaTx.Finite(at.x) || !MagiaTx.Finite(at.y)
                || !MagiaTx.Finite(at.z) || (at - transform.position).sqrMagnitude > 16f) return;
            // MR_WardShot is deliberately dual-purpose: the overcharge effect is
            // fx_guardstone_deactivate, which is not a weapon-profile FX.
            if (fx != "fx_guardstone_deactivate" && (Gun == null || fx != Gun.Fx)) return;
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(fx) : null;
                if (prefab != null && prefab.GetComponent<ZNetView>() == null)
                    UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.Fx", e); }
        }

        private static List<PrivateArea> s_all;
        /// <summary>
        /// Caches, through reflection, the static list PrivateArea uses for access checks. It is
        /// the game's own list, so AccessPre and AccessFin change what the game sees.
        /// </summary>
        private static List<PrivateArea> AllAreas()
        {
            if (s_all == null)
                s_all = (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null);
            return s_all;
        }
        private static List<PrivateArea> s_removed;
        /// <summary>
        /// Harmony prefix on CheckAccess. It takes every gun-ward area currently in the global list
        /// out of it and remembers them in s_removed. With a list of [A, G1, B] and G1 engraved,
        /// the check sees [A, B].
        /// </summary>
        private static void AccessPre()
        {
            s_removed = null;
            if (s_gunWards.Count == 0) return;
            List<PrivateArea> all = AllAreas();
            foreach (PrivateArea a in s_gunWards)
            {
                if (a == null || !all.Contains(a)) continue;
                if (s_removed == null) s_removed = new List<PrivateArea>();
                s_removed.Add(a);
            }
            if (s_removed != null) foreach (PrivateArea a in s_removed) all.Remove(a);
        }
        /// <summary>
        /// Re-adds the hidden areas at the end of the list, skipping any already back, and clears
        /// s_removed. The exception is returned unchanged, so an error in CheckAccess still
        /// propagates.
        /// </summary>
        private static Exception AccessFin(Exception __exception)
        {
            if (s_removed != null)
            {
                foreach (PrivateArea a in s_removed)
                    if (a != null && !AllAreas().Contains(a)) AllAreas().Add(a);
                s_removed = null;
            }
            return __exception;
        }

        /// <summary>A live gun ward grants free building normally denied by another tenant.</summary>
        internal static bool IsAccessFree(PrivateArea a)
        {
            return a != null && s_gunWards.Contains(a);
        }

        /// <summary>
        /// Returns the first rune, in MagiaWardGunRules.Guns order, that the equipped book is
        /// acting as, or -1 when no book is equipped or none matches.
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
        /// Catches a short press (hold false) by the local player on a player-faction ward that is
        /// engraved or hosts a gun piece, when the player is its creator or trusted. It starts the
        /// hold timer, reports success and skips the original, so the enable toggle happens only on
        /// release in LocalInput. Anything else falls through to the original Interact.
        /// </summary>
        private static bool InteractPre(PrivateArea __instance, Humanoid human, bool hold, ref bool __result)
        {
            try
            {
                if (hold || !Enabled.Value || human == null || human != Player.m_localPlayer || __instance.m_ownerFaction != Character.Faction.Players) return true;
                MagiaWardGun se = __instance.GetComponent<MagiaWardGun>();
                if (se == null || (se.Gun == null && __instance.GetComponent<MagiaWardGunPieceHost>() == null)) return true;
                if (!(se._piece != null && se._piece.IsCreator()) && !se.Trusted(Player.m_localPlayer.GetPlayerID())) return true;
                se._holding = true; se._hold = 0f;
                se._deferredToggle = (se._piece != null && se._piece.IsCreator()) || se.Trusted(Player.m_localPlayer.GetPlayerID());
                __result = true;
                return false;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.InteractPre", e); }
            return true;
        }

        private static bool UseHeld()
        {
            return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        }
        /// <summary>
        /// True when the local player's hover object belongs to this ward's PrivateArea.
        /// </summary>
        private bool Hovered(Player p)
        {
            GameObject h = p != null ? p.GetHoverObject() : null;
            return h != null && h.GetComponentInParent<PrivateArea>() == _area;
        }

        /// <summary>
        /// Runs only for the ward WantsLocalInput picks. TickPour625 runs first on every call, so
        /// retries and flushes continue after the player walks away. The rest needs the player
        /// within 6 m unless a hold is already active.
        /// </summary>
        private void LocalInput(float dt)
        {
            Player p = Player.m_localPlayer;
            if (p == null || _area == null) return;
            TickPour625(p);
            if (!_holding && (p.transform.position - transform.position).sqrMagnitude > 36f) return;
            bool hov = Hovered(p);
            bool own = _piece != null && _piece.IsCreator();
            bool trusted = own || Trusted(p.GetPlayerID());
            bool pourOk = MagiaWardGunRules.MayPour(
                Gun != null && MagiaWardGunRules.PourOkForRune(GunRune),
                trusted, p.IsDead(), MagiaBuildGuard.Building(), WardMenuOpen());
            bool hasMage = Gun != null
                || GetComponent<MagiaWardGunPieceHost>() != null;
            // A hold can also start here when the use key is held while hovering, for example
            // after focus returns to the ward, without a fresh Interact call.
            if (!_holding && hasMage && trusted && hov && UseHeld() && !p.IsDead()
                && !MagiaBuildGuard.Building() && !WardMenuOpen())
            { _holding = true; _hold = 0f; _deferredToggle = own || Trusted(p.GetPlayerID()); }
            if (!_holding) return;
            // Release, or looking away, ends the hold. A tap under 0.6 s that ends while still
            // hovering sends ToggleEnabled with the player id. Any other ending flushes the pour
            // buffer.
            if (!hov || !UseHeld())
            {
                if (_deferredToggle && _hold < 0.6f && hov)
                    _nv.InvokeRPC("ToggleEnabled", p.GetPlayerID());
                else
                    FinishHold(p);
                _holding = false; _hold = 0f;
                MagiaWardGunEnergy.End();
                return;
            }
            _hold += dt;
            // OnHold maps the held time to a phase. In the toggle phase the bar fills toward 0.6
            // s; in the pour phase, when pourOk allows it, energy is collected.
            MagiaWardGunRules.Engrave e = MagiaWardGunRules.OnHold(_hold, GunRune, GunRune);
            if (e == MagiaWardGunRules.Engrave.Toggle)
                MagiaEHold.Show(_hold, MagiaLang.Tr("Moc Strażnika"), 0.6f);
            else if (e == MagiaWardGunRules.Engrave.Pour && pourOk)
            {
                // Shows Zapas plus the local unsent buffer, so the bar moves before the owner
                // confirms. Zapas 120.6 with a 1.8 buffer and no cap set reads 122/400.
                float cap = Cap > 0.001f ? Cap : 400f;
                CollectPour625(p, dt, cap);
                int liveZ = Mathf.FloorToInt(Zapas + _buffer625);
                int liveC = Mathf.FloorToInt(cap);
                if (liveZ != _holdUiZ || liveC != _holdUiC || _holdUiLbl == null)
                {
                    _holdUiZ = liveZ;
                    _holdUiC = liveC;
                    _holdUiLbl = MagiaLang.Tr("Zapas " + liveZ + "/" + liveC + " Y");
                }
                MagiaEHold.Show(Mathf.Clamp01((Zapas + _buffer625) / Mathf.Max(1f, cap)), _holdUiLbl, 1f);
            }
        }

        /// <summary>
        /// Any open menu, console, chat focus or text entry blocks ward input. An exception while
        /// checking counts as no menu open.
        /// </summary>
        private static bool WardMenuOpen()
        {
            try
            {
                return MagiaHotkeyGate.Typing || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()
                    || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.WardMenuOpen", e); return false; }
        }

        private void FinishHold(Player p)
        {
            SendPour625(p, true);
        }

        private static float TakeEnergy(Player p, float want, EnergyUse use)
        {
            return MagiaWardGunEnergy.Take(p, want, use);
        }

        /// <summary>
        /// For an unengraved ward it appends either the pending Ask line or the engrave hint, each
        /// only if that line is not already present. For an engraved ward the hover text is
        /// replaced: title and state, owner name when the creator's player is loaded, Zapas against
        /// cap (400 when unset), and the hint.
        /// </summary>
        private static void HoverPost(PrivateArea __instance, ref string __result)
        {
            try
            {
                if (!Enabled.Value) return;
                MagiaWardGun se = __instance != null ? __instance.GetComponent<MagiaWardGun>() : null;
                if (se == null || se._nv == null || se._nv.GetZDO() == null) return;
                MagiaWardGunRules.Gun g = se.Gun;
                if (g == null)
                {
                    // Ask-only placements still carry the profile's ward instance; show queue state.
                    MagiaWardGunPieceHost host = __instance.GetComponent<MagiaWardGunPieceHost>();
                    int pending = host != null ? host.PendingAskRune : -1;
                    if (pending >= 0 && MagiaWardGunRules.Valid(pending))
                    {
                        MagiaWardGunRules.Gun pg = MagiaWardGunRules.Find(pending);
                        string pn = pg != null ? pg.Name : "#" + pending;
                        string line = "Moc Strażnika: " + pn + " • oczekiwanie na serwer (Ask)…";
                        if (__result == null || __result.IndexOf(line, StringComparison.Ordinal) < 0)
                            __result += "\n" + MagiaLang.Tr(line);
                    }
                    else if (__result != null && __result.IndexOf("Najpierw wyryj Moc Strażnika w stacji run.", StringComparison.Ordinal) < 0)
                        __result += "\n" + MagiaLang.Tr("Najpierw wyryj Moc Strażnika w stacji run.");
                    return;
                }
                string owner = "";
                try
                {
                    long cid = se._nv.GetZDO().GetLong(ZDOVars.s_creator, 0L);
                    Player op = cid != 0L ? Player.GetPlayer(cid) : null;
                    if (op != null) owner = op.GetPlayerName();
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.HoverOwner", e); }
                __result = MagiaLang.Tr(MagiaWardGunRules.HoverEngraved("Runiczny kamień strażniczy", se.WardOn, g));
                if (!string.IsNullOrEmpty(owner)) __result += "\n" + MagiaLang.Tr("Właściciel") + ": " + owner;
                __result += "\n" + MagiaLang.Tr(MagiaWardGunRules.HoverMoc(g, se.Zapas, se.Cap > 0.001f ? se.Cap : 400f));
                __result += "\n" + MagiaLang.Tr(MagiaWardGunRules.HoverHint);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.HoverPost", e); }
        }

        /// <summary>
        /// Order matters. Input, the periodic refresh and local support run on every client.
        /// Everything after the ownership check runs only on the ZDO owner. A dedicated server with
        /// no players only refreshes every 2 s.
        /// </summary>
        private void Update()
        {
            System.Diagnostics.Stopwatch w = MagiaFpsProbe.Begin("WardGun");
            try
            {
                if (_nv == null || !_nv.IsValid()) return;
                if (ZNet.instance != null && ZNet.instance.IsDedicated() && ZNet.instance.GetNrOfPlayers() <= 0)
                {
                    if (Time.time >= _syncAt) { _syncAt = Time.time + 2f; Refresh(); }
                    return;
                }
                float dt = Time.deltaTime;
                if (WantsLocalInput()) LocalInput(dt);
                if (Time.time >= _syncAt) { _syncAt = Time.time + 0.25f; Refresh(); SyncGlyph(false); }
                MagiaWardGunRules.Gun gS = Gun;
                if (gS != null && gS.Support && Enabled.Value) LocalSupport(gS);
                // Losing ownership clears _heatSeeded, so when this peer owns the ward again it
                // reloads heat from the ZDO, which another owner may have changed.
                if (!_nv.IsOwner() || !Enabled.Value) { _heatSeeded = false; return; }
                MagiaWardGunRules.Gun g = Gun;
                if (g == null) return;
                if (g.Support) { OwnerSupport(g); return; }
                ZDO z = _nv.GetZDO();
                if (!_heatSeeded) { _heat = z.GetFloat(KHeat, 0f); _heatSeeded = true; }
                float prevHeat = _heat;
                // Heat cools every frame. A forced write happens when it first reaches zero, so
                // other peers see the cooled state promptly.
                _heat = MagiaWardGunRules.Cool(_heat, dt);
                WriteHeat(z, _heat <= 0f && prevHeat > 0f);
                if (!WardOn || Time.time < _scanAt) return;
                // Network time is used for KNext and KCool so the values stay meaningful when
                // ownership moves to another peer.
                double now = ZNet.instance.GetTimeSeconds();
                Vector3 eye = transform.position + Vector3.up * 1.4f;
                if (MagiaWardGunRules.IsSpecialCombat(g))
                {
                    _scanAt = Time.time + MagiaWardGunRules.ScanEvery(_near);
                    FireSpecial(g, eye, now, z);
                    return;
                }
                // A normal combat shot is scan, target, CanFire, TakeTargetSlot, Fire, and only a
                // successful Fire spends Cost, sets KNext to now plus Cooldown and adds heat.
                float range = MagiaWardGunRules.Range(g, _area.m_radius) * RangeMul;
                _target = PickTarget(eye, range);
                bool active = _target != null || _near;
                _scanAt = Time.time + MagiaWardGunRules.ScanEvery(active);
                if (_target == null) return;
                if (!MagiaWardGunRules.CanFire(g, WardOn, Zapas, now, z.GetFloat(KNext, 0f), z.GetFloat(KCool, 0f))) return;
                if (!TakeTargetSlot(_target)) { Skipped++; return; }
                if (!Fire(g, eye, _target)) return;
                z.Set(KZapas, Zapas - g.Cost);
                z.Set(KNext, (float)(now + g.Cooldown));
                _heat += MagiaWardGunHeatRules.PerShot(g.Cooldown);
                // Overheating sets a 6 s lockout in KCool, resets heat and broadcasts the
                // deactivate effect to every peer.
                if (MagiaWardGunRules.Overheats(_heat))
                {
                    z.Set(KCool, (float)(now + 6.0));
                    _heat = 0f;
                    _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", "fx_guardstone_deactivate", base.transform.position);
                }
                WriteHeat(z, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.Update", e); }
            finally { MagiaFpsProbe.End(w, "WardGun"); }
        }

        /// <summary>
        /// Makes only one ward per client read input: the one being held, the one hovered, or else
        /// the nearest ward within 6 m (36 is 6 squared). When distances tie, the earlier entry in
        /// All wins, because equal distances are skipped.
        /// </summary>
        private bool WantsLocalInput()
        {
            if (_holding) return true;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            if ((p.transform.position - transform.position).sqrMagnitude > 36f) return false;
            if (Hovered(p)) return true;
            MagiaWardGun best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < All.Count; i++)
            {
                MagiaWardGun w = All[i];
                if (w == null || w._area == null) continue;
                float d = (p.transform.position - w.transform.position).sqrMagnitude;
                if (d > 36f || d >= bestD) continue;
                bestD = d;
                best = w;
            }
            return best == this;
        }

        private static readonly List<Character> s_chars = new List<Character>();
        private static int s_scanFrame = -1;
        private static Vector3 s_scanEye;
        private static float s_scanRange;
        private static readonly List<Character> s_scanChars = new List<Character>(32);

        /// <summary>
        /// GetCharactersInRange is reused within a frame while the eye stays within 0.5 m (0.25 is
        /// 0.5 squared) and the range within 0.5 of the cached call. The result is copied into
        /// s_chars because other helpers clear that list. _near counts any character, hostile or
        /// not. The nearest shootable character with line of sight wins.
        /// </summary>
        private Character PickTargetShared(Vector3 eye, float range)
        {
            int f = Time.frameCount;
            if (f != s_scanFrame || (eye - s_scanEye).sqrMagnitude > 0.25f || Mathf.Abs(range - s_scanRange) > 0.5f)
            {
                s_scanFrame = f;
                s_scanEye = eye;
                s_scanRange = range;
                s_scanChars.Clear();
                Character.GetCharactersInRange(eye, range, s_scanChars);
            }
            s_chars.Clear();
            for (int i = 0; i < s_scanChars.Count; i++) s_chars.Add(s_scanChars[i]);
            _near = s_chars.Count > 0;
            Character best = null;
            float bd = float.MaxValue;
            foreach (Character c in s_chars)
            {
                if (!MagiaWardGunRules.Shoots(KindOf(c))) continue;
                Vector3 at = c.GetCenterPoint();
                float d = Vector3.Distance(eye, at);
                if (d >= bd || !Visible(eye, at, c)) continue;
                best = c; bd = d;
            }
            return best;
        }

        /// <summary>
        /// Collects the live state of the character (dead, player, tamed, summon, boss, faction,
        /// always-hostile prefab, peaceful herbivore) and lets MagiaWardGunRules.Classify decide
        /// the kind.
        /// </summary>
        internal static MagiaWardGunRules.Kind KindOf(Character c)
        {
            if (c == null) return MagiaWardGunRules.Kind.None;
            bool summon = MagiaHostileFilter.IsPetOrSummon(c);
            string prefab = "";
            try { prefab = Utils.GetPrefabName(c.gameObject); } catch (Exception e) { MagiaLog.Site("MagiaWardGun.KindOf#prefab", e); }
            bool peaceful = MagiaWardGunRules.IsPeacefulHerbivorePrefab(prefab);
            return MagiaWardGunRules.Classify(
                c.IsDead(), c.IsPlayer(), c.IsTamed(), summon, c.IsBoss(),
                c.GetFaction().ToString(), MagiaHostileFilter.IsAlwaysHostilePrefab(c), peaceful);
        }

        /// <summary>
        /// A forced write goes out at once. Otherwise heat is written at most every 0.5 s and only
        /// when it differs from the ZDO by 0.05 or more: with 3.00 stored and 2.97 local, the write
        /// is skipped and retried 0.5 s later.
        /// </summary>
        private void WriteHeat(ZDO z, bool force)
        {
            if (z == null) return;
            float now = Time.time;
            if (!force && now < _heatWriteAt) return;
            if (!force && Mathf.Abs(z.GetFloat(KHeat, 0f) - _heat) < 0.05f)
            {
                _heatWriteAt = now + 0.5f;
                return;
            }
            z.Set(KHeat, _heat);
            _heatWriteAt = now + HeatWriteSec;
        }
        private const float HeatWriteSec = 0.5f;

        private Character PickTarget(Vector3 eye, float range)
        {
            return PickTargetShared(eye, range);
        }

        /// <summary>
        /// Casts from 0.6 m in front of the eye so the ward's own collider is not hit. Targets
        /// closer than 0.7 m count as visible. Otherwise the target is visible if nothing is hit,
        /// or if the first collider hit belongs to that same character.
        /// </summary>
        private static bool Visible(Vector3 eye, Vector3 at, Character c)
        {
            if (s_mask < 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            Vector3 dir = at - eye;
            float len = dir.magnitude;
            if (len < 0.7f) return true;
            dir /= len;
            RaycastHit hit;
            if (!Physics.Raycast(eye + dir * 0.6f, dir, out hit, len - 0.6f, s_mask)) return true;
            return hit.collider != null && hit.collider.GetComponentInParent<Character>() == c;
        }

        /// <summary>
        /// Allows at most 3 shots per target in any 2 s, shared by every ward on this peer. Shots
        /// at t=0, 0.5 and 1.0 block a fourth at t=1.5, and at t=2.1 the t=0 entry has been pruned,
        /// so the shot is allowed.
        /// </summary>
        private static bool TakeTargetSlot(Character c)
        {
            int id = c.GetInstanceID();
            float now = Time.time;
            List<float> h;
            if (!s_targetHits.TryGetValue(id, out h))
            {
                if (s_targetHits.Count > 64) s_targetHits.Clear();
                s_targetHits[id] = h = new List<float>();
            }
            h.RemoveAll(delegate(float t) { return now - t > 2f; });
            if (h.Count >= 3) return false;
            h.Add(now);
            return true;
        }

        /// <summary>
        /// Handles three special profiles: uruz_push area pushes, Ansuz mosquito spawns, and the
        /// default life-steal strike. The first two charge Zapas, cooldown and heat here; the
        /// strike is charged later in CompleteNaudiz.
        /// </summary>
        private void FireSpecial(MagiaWardGunRules.Gun g, Vector3 eye, double now, ZDO z)
        {
            float next = z.GetFloat(KNext, 0f);
            float cool = z.GetFloat(KCool, 0f);
            if (g.Status == "uruz_push")
            {
                int n = CountHostilesNear(transform.position, 5f);
                _near = n > 0 || _near;
                // When UruzShouldPay is false for the hostile count, nothing is pushed or spent;
                // only KNext moves forward by the cooldown.
                bool full = MagiaWardGunRules.UruzShouldPay(n);
                if (!MagiaWardGunRules.CanFire(g, WardOn, full ? Zapas : g.Cost, now, next, cool)) return;
                if (!full)
                {
                    z.Set(KNext, (float)(now + g.Cooldown));
                    return;
                }
                PushHostiles(transform.position, 5f);
                z.Set(KZapas, Zapas - g.Cost);
                z.Set(KNext, (float)(now + g.Cooldown));
                _heat += MagiaWardGunHeatRules.PerShot(g.Cooldown);
                if (MagiaWardGunRules.Overheats(_heat))
                {
                    z.Set(KCool, (float)(now + 6.0));
                    _heat = 0f;
                    _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", "fx_guardstone_deactivate", base.transform.position);
                }
                WriteHeat(z, true);
                Shots++;
                _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", g.Fx, eye);
                return;
            }
            if (MagiaWard736Rules.IsAnsuzMosquito(g.Status))
            {
                float rangeA = MagiaWardGunRules.Range(g, _area.m_radius) * RangeMul;
                _target = PickTargetShared(eye, rangeA);
                if (_target == null || !MagiaWardGunRules.CanFire(g, WardOn, Zapas, now, next, cool)) return;
                if (!TakeTargetSlot(_target)) { Skipped++; return; }
                // Zapas, cooldown and heat are charged only when MagiaWardAnsuzBug.Spawn reports
                // success.
                if (!MagiaWardAnsuzBug.Spawn(eye, _target)) return;
                z.Set(KZapas, Zapas - g.Cost);
                z.Set(KNext, (float)(now + g.Cooldown));
                _heat += MagiaWardGunHeatRules.PerShot(g.Cooldown);
                if (MagiaWardGunRules.Overheats(_heat))
                {
                    z.Set(KCool, (float)(now + 6.0));
                    _heat = 0f;
                    _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", "fx_guardstone_deactivate", base.transform.position);
                }
                WriteHeat(z, true);
                Shots++;
                _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", g.Fx, eye);
                return;
            }
            float range = MagiaWardGunRules.Range(g, _area.m_radius) * RangeMul;
            _target = PickTargetShared(eye, range);
            if (_target == null || !MagiaWardGunRules.CanFire(g, WardOn, Zapas, now, next, cool)) return;
            if (!TakeTargetSlot(_target)) { Skipped++; return; }
            // Saves eye, gun and shot time so CompleteNaudiz can charge cost, cooldown and effect
            // position even when the damage comes back later by RPC.
            _naudizEye = eye;
            _naudizGun = g;
            _naudizNow = now;
            StealLife(_target);
        }

        private int CountHostilesNear(Vector3 at, float range)
        {
            s_chars.Clear();
            Character.GetCharactersInRange(at, range, s_chars);
            int n = 0;
            foreach (Character c in s_chars) if (MagiaWardGunRules.Shoots(KindOf(c))) n++;
            return n;
        }

        /// <summary>
        /// Hits each shootable character within range with zero damage: only push force and
        /// stagger, both depending on boss status. The push is horizontal away from the ward with a
        /// small upward tilt. A character exactly at the centre is pushed along world forward.
        /// </summary>
        private void PushHostiles(Vector3 at, float range)
        {
            s_chars.Clear();
            Character.GetCharactersInRange(at, range, s_chars);
            foreach (Character c in s_chars)
            {
                MagiaWardGunRules.Kind k = KindOf(c);
                if (!MagiaWardGunRules.Shoots(k)) continue;
                Vector3 dir = c.transform.position - at;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
                dir.Normalize();
                bool boss = k == MagiaWardGunRules.Kind.Boss;
                float mag = MagiaWardGunRules.UruzPushFor(boss);
                try
                {
                    HitData hit = new HitData();
                    // Pure push/stagger hit, no damage.
                    hit.m_damage.m_blunt = 0f;
                    hit.m_pushForce = mag;
                    hit.m_staggerMultiplier = UruzPushRules.StaggerFor(boss);
                    hit.m_dir = (dir + Vector3.up * 0.25f).normalized;
                    hit.m_point = c.GetCenterPoint();
                    hit.m_hitType = HitData.HitType.Turret;
                    hit.m_dodgeable = false;
                    hit.m_blockable = false;
                    c.Damage(hit);
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.PushHostiles", e); }
            }
        }

        /// <summary>
        /// Applies an 8-blunt strike. If this peer owns the victim, the hit is applied and
        /// completed at once. Otherwise the victim's owner is recorded and asked by RPC to apply
        /// it, and completion waits for RPC_NaudizDealt.
        /// </summary>
        private void StealLife(Character victim)
        {
            if (victim == null || _nv == null || !_nv.IsValid()) return;
            ZNetView vnv = victim.GetComponent<ZNetView>();
            if (vnv == null || !vnv.IsValid()) return;
            ZDO wardZdo = _nv.GetZDO();
            if (wardZdo == null) return;
            try { CharAwakeNaudiz(victim); } catch (Exception e) { MagiaLog.Site("MagiaWardGun.StealEnsure", e); }
            if (vnv.IsOwner())
            {
                float dealt = ApplyNaudizHitMeasured(victim, 8f);
                CompleteNaudiz(dealt);
            }
            else
            {
                try
                {
                    _naudizPeer = vnv.GetZDO().GetOwner();
                    vnv.InvokeRPC(RpcNaudizStrike, 8f, wardZdo.m_uid.UserID, (long)wardZdo.m_uid.ID);
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.StealLife.rpc", e); }
            }
        }

        /// <summary>
        /// Completes a remote strike once. It requires the ward owner, rune 17, a finite 0..100
        /// value, a pending shot, and the exact peer the strike was sent to. The peer is cleared,
        /// so a repeated reply is ignored.
        /// </summary>
        private void RPC_NaudizDealt(long uid, float dealt)
        {
            try
            {
                if (_nv == null || !_nv.IsOwner()) return;
                if (GunRune != 17) return;
                if (!MagiaTx.Finite(dealt) || dealt < 0f || dealt > 100f) return;
                if (_naudizGun == null || _naudizPeer == 0L || uid != _naudizPeer) return;
                _naudizPeer = 0L;
                CompleteNaudiz(dealt);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.RPC_NaudizDealt", e); }
        }

        /// <summary>
        /// When NaudizMayCharge accepts the damage, heals the trusted friendly player within 15 m
        /// with the lowest health fraction below full. Players at 50/100 and 30/120 give 0.5 and
        /// 0.25, so the second is healed. Cost, cooldown, heat and effect are charged whether or
        /// not anyone was healed.
        /// </summary>
        private void CompleteNaudiz(float dealt)
        {
            float heal = MagiaWardGunRules.NaudizHealFromDealt(dealt);
            if (!MagiaWardGunRules.NaudizMayCharge(dealt)) return;
            Player best = null;
            // Starts above any real fraction, so the first wounded candidate is always taken.
            float low = 2f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || Vector3.Distance(p.transform.position, transform.position) > 15f) continue;
                if (!MagiaWardGunRules.Friendly(true, p.IsDead(), p.IsPVPEnabled(), Trusted(p.GetPlayerID()))) continue;
                float mx = p.GetMaxHealth();
                if (mx <= 0.001f) continue;
                float fr = p.GetHealth();
                if (fr >= mx - 0.01f) continue;
                float r = fr / mx;
                if (r < low) { low = r; best = p; }
            }
            if (best != null && heal > 0.01f)
            {
                try
                {
                    if (_nv != null && _nv.IsValid())
                        _nv.InvokeRPC(ZNetView.Everybody, "MR_WardNaudizHeal",
                            best.GetPlayerID(), heal);
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.CompleteNaudiz.heal", e); }
            }
            MagiaWardGunRules.Gun gg = _naudizGun ?? MagiaWardGunRules.Find(17);
            if (gg == null) return;
            if (_nv == null || !_nv.IsOwner()) return;
            ZDO z = _nv.GetZDO();
            if (z == null) return;
            // Uses the shot's saved network time so a delayed reply does not push the cooldown
            // later.
            double now = _naudizNow > 0.0 ? _naudizNow : (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time);
            z.Set(KZapas, Mathf.Max(0f, Zapas - gg.Cost));
            z.Set(KNext, (float)(now + gg.Cooldown));
            _heat += MagiaWardGunHeatRules.PerShot(gg.Cooldown);
            if (MagiaWardGunRules.Overheats(_heat))
            {
                z.Set(KCool, (float)(now + 6.0));
                _heat = 0f;
                _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", "fx_guardstone_deactivate", transform.position);
            }
            WriteHeat(z, true);
            Shots++;
            _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", gg.Fx != null ? gg.Fx : "fx_guardstone_activate", _naudizEye);
            _naudizGun = null;
        }

        /// <summary>
        /// Runs on the peer owning the repaired piece's ZDO. It rejects container pieces, senders
        /// that do not own this ward, heals above 25, and pieces without a WearNTear maximum. It
        /// heals up to that maximum, then tells the sender how much health was really restored.
        /// </summary>
        private void RPC_IngwazHeal(long sender, ZDOID id, float heal)
        {
            try
            {
                if (!MagiaTx.Finite(heal) || heal <= 0.01f) return;
                if (ZDOMan.instance == null) return;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;
                ZNetView snv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                if (snv != null && snv.GetComponentInParent<Container>() != null) return;
                if (!MagiaPeerIdentity.OwnsView(sender, _nv)) return;
                if (heal > 25.01f) return;
                if (snv == null) return;
                float max = -1f;
                try
                {
                    WearNTear wnt = snv.GetComponentInParent<WearNTear>();
                    if (wnt != null) max = wnt.m_health;
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.RPC_IngwazHeal#max", e); }
                if (max <= 0f) return;
                float beforeHp = zdo.GetFloat(ZDOVars.s_health, max);
                ZNetView tnv = snv != null ? (snv.GetComponent<ZNetView>() ?? snv.GetComponentInParent<ZNetView>()) : null;
                if (tnv != null && tnv.IsValid() && tnv.GetZDO() == zdo)
                {
                    MagiaWard736Fx.IngwazApplyHeal(tnv, zdo, max, heal);
                }
                else
                {
                    // Last resort when no view could be resolved: ZDO write (still clamped to max).
                    zdo.Set(ZDOVars.s_health, Mathf.Min(max, zdo.GetFloat(ZDOVars.s_health, max) + heal));
                }
                // Payment is based on the measured health change, not the requested heal, so a
                // piece near full health costs only what it gained.
                float actual = zdo.GetFloat(ZDOVars.s_health, max) - beforeHp;
                if (actual > 0.01f)
                {
                    try { _nv.InvokeRPC(sender, "MR_IngwazPaid", actual); }
                    catch (Exception e) { MagiaLog.Site("MagiaWardGun.RPC_IngwazHeal#paid", e); }
                }
                if (MagiaWard736Fx.IngwazLogDue(-1, (float)Time.time))
                    MagiaRunicznaPlugin.Log?.LogInfo("Ingwaz 935: naprawa u właściciela ZDO – " + (snv != null ? Utils.GetPrefabName(snv.gameObject) : "?") + " +" + heal.ToString("0") + " HP");
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.RPC_IngwazHeal", e); }
        }

        /// <summary>
        /// Runs on the ward owner. It pays only against what IngwazAsked still records for that
        /// peer: with 10 asked and 12 reported, 10 is paid and the balance drops to 0. The cost
        /// comes from IngwazCost on at most 25 and is taken from Zapas, floored at 0.
        /// </summary>
        private void RPC_IngwazPaid(long sender, float healed)
        {
            try
            {
                if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || !MagiaTx.Finite(healed) || healed <= 0f) return;
                // Only repairs this ward asked of the sender are paid, up to what is still asked of it.
                float asked;
                if (!IngwazAsked.TryGetValue(sender, out asked) || asked <= 0f) return;
                healed = Mathf.Min(healed, asked); IngwazAsked[sender] = asked - healed;
                float cost = MagiaWard736Rules.IngwazCost(Mathf.Min(healed, 25f));
                _nv.GetZDO().Set(KZapas, Mathf.Max(0f, Zapas - cost));
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.RPC_IngwazPaid", e); }
        }

        /// <summary>
        /// Broadcast to everyone; only the client whose local player matches pid heals, by at most
        /// 100, and only if the ward still carries rune 17 and the sender owns the ward view.
        /// </summary>
        private void RPC_NaudizHeal(long uid, long pid, float amount)
        {
            try
            {
                if (!MagiaPeerIdentity.OwnsView(uid, _nv)) return;
                if (GunRune != 17) return; // stale/forged owner state fails closed
                if (!MagiaTx.Finite(amount) || amount <= 0f || amount > 100f) return;
                Player lp = Player.m_localPlayer;
                if (lp == null || pid == 0L || lp.GetPlayerID() != pid) return;
                lp.Heal(amount, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.RPC_NaudizHeal", e); }
        }

        /// <summary>
        /// Spawns g.Count projectiles from the gun's prefab and returns true if at least one was
        /// set up. A missing prefab logs a warning once per name and fires nothing.
        /// </summary>
        private bool Fire(MagiaWardGunRules.Gun g, Vector3 eye, Character c)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(g.Prefab) : null;
            if (prefab == null) { MagiaLog.Once(MagiaRunicznaPlugin.Log, "wardgun.prefab." + g.Prefab, "Moc Strażnika: brak prefabu " + g.Prefab, LogLevel.Warning); return false; }
            Vector3 center = c.GetCenterPoint();
            int spawned = 0;
            for (int i = 0; i < g.Count; i++)
            {
                // The vertical spread is halved. With DropHeight above 0, the shot starts above
                // the target and aims at the horizontal offset, so it falls onto the target
                // instead of coming from the ward.
                Vector3 off = g.Spread > 0f
                    ? new Vector3(UnityEngine.Random.Range(-g.Spread, g.Spread), UnityEngine.Random.Range(-g.Spread, g.Spread) * 0.5f, UnityEngine.Random.Range(-g.Spread, g.Spread))
                    : Vector3.zero;
                Vector3 from = g.DropHeight > 0f ? center + off + Vector3.up * g.DropHeight : eye;
                Vector3 aim = center + (g.DropHeight > 0f ? new Vector3(off.x, 0f, off.z) : off);
                float dist = Vector3.Distance(from, aim);
                // Leads a moving target by its velocity times the flight time. At distance 20 and
                // speed 40, the aim moves by half a second of the target's motion.
                aim += c.GetVelocity() * (dist / g.Speed);
                GameObject go = UnityEngine.Object.Instantiate(prefab, from, Quaternion.LookRotation(aim - from));
                Projectile pr = go.GetComponent<Projectile>();
                if (pr == null) { ZNetScene.instance.Destroy(go); continue; }
                float flightTime = dist / g.Speed;
                // Raises the aim by half of gravity times flight time squared, using the distance
                // measured before leading: gravity 5 over 0.5 s adds 0.625 m.
                if (pr.m_gravity > 0f) aim += Vector3.up * (0.5f * pr.m_gravity * flightTime * flightTime);
                // Area damage and spawn-on-hit are turned off, so only the direct hit and Splash
                // below deal damage.
                pr.m_aoe = 0f;
                pr.m_spawnOnHit = null;
                pr.m_onlySpawnedProjectilesDealDamage = false;
                pr.m_aoeSkipWearNTear = true;
                HitData hit = new HitData();
                hit.m_damage.m_fire = g.Fire;
                hit.m_damage.m_frost = g.Frost;
                hit.m_damage.m_blunt = g.Blunt;
                hit.m_damage.m_pierce = g.Pierce;
                hit.m_damage.m_poison = g.Poison;
                hit.m_pushForce = g.Push;
                hit.m_hitType = HitData.HitType.Turret;
                hit.m_dodgeable = true;
                hit.m_blockable = true;
                hit.m_statusEffectHash = g.Status == "isaz" ? MagiaEnchantWeapons.IsazHash
                    : (g.Status == "tar" ? TarHash : 0);
                pr.Setup(null, (aim - from).normalized * g.Speed, -1f, hit, null, null);
                // Recorded so ProjPre treats the projectile as a ward shot for up to 20 s.
                s_shots[go.GetInstanceID()] = new Shot { Gun = g, Until = Time.time + 20f };
                spawned++;
            }
            if (spawned <= 0) return false;
            Shots++;
            if (s_shots.Count > 128)
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, Shot> kv in s_shots)
                    if (kv.Value.Until < Time.time) stale.Add(kv.Key);
                foreach (int id in stale) s_shots.Remove(id);
            }
            _nv.InvokeRPC(ZNetView.Everybody, "MR_WardShot", g.Fx, eye);
            return true;
        }

        private sealed class Shot
        {
            internal MagiaWardGunRules.Gun Gun;
            internal float Until;
        }

        /// <summary>
        /// Prefix on Projectile.OnHit for ward shots only. Hitting a character that Shoots rejects
        /// skips the original, so no damage is dealt. Blind shots get the boss or normal blind hash
        /// for the struck target. A destructible that is not a character takes only splash, and the
        /// projectile's owner removes it without running OnHit, so structures take no direct hit.
        /// </summary>
        private static bool ProjPre(Projectile __instance, object[] __args)
        {
            try
            {
                if (__instance == null || s_shots.Count == 0) return true;
                Shot shot;
                if (!s_shots.TryGetValue(__instance.gameObject.GetInstanceID(), out shot)) return true;
                // The first OnHit argument is read as the collider and the second as the hit
                // point. The projectile position is used when the point is absent.
                Collider col = __args != null && __args.Length >= 1 ? __args[0] as Collider : null;
                Vector3 at = __args != null && __args.Length >= 2 && __args[1] is Vector3 ? (Vector3)__args[1] : __instance.transform.position;
                Character ch = col != null ? col.GetComponentInParent<Character>() : null;
                if (ch != null)
                {
                    MagiaWardGunRules.Kind k = KindOf(ch);
                    if (!MagiaWardGunRules.Shoots(k)) return false;
                    if (shot.Gun.Status == "blind" && s_projStatus != null)
                        s_projStatus(__instance) = k == MagiaWardGunRules.Kind.Boss ? BossBlindHash : BlindHash;
                    if (shot.Gun.Splash > 0f) Splash(shot.Gun, at, ch);
                    return true;
                }
                if (col != null && col.GetComponentInParent<IDestructible>() != null)
                {
                    if (shot.Gun.Splash > 0f) Splash(shot.Gun, at, null);
                    ZNetView pnv = __instance.GetComponent<ZNetView>();
                    if (pnv != null && pnv.IsOwner()) ZNetScene.instance.Destroy(__instance.gameObject);
                    return false;
                }
                if (shot.Gun.Splash > 0f) Splash(shot.Gun, at, null);
                return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaWardGun.ProjPre", e); }
            return true;
        }

        /// <summary>
        /// Deals half of the gun's fire and blunt damage to every shootable character within the
        /// splash radius except the directly hit one. Fire 20 and Blunt 10 splash as 10 fire and 5
        /// blunt.
        /// </summary>
        private static void Splash(MagiaWardGunRules.Gun g, Vector3 at, Character direct)
        {
            s_chars.Clear();
            Character.GetCharactersInRange(at, g.Splash, s_chars);
            foreach (Character c in s_chars)
            {
                if (c == direct || !MagiaWardGunRules.Shoots(KindOf(c))) continue;
                HitData hit = new HitData();
                hit.m_damage.m_fire = g.Fire * 0.5f;
                hit.m_damage.m_blunt = g.Blunt * 0.5f;
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.GetCenterPoint() - at).normalized;
                hit.m_hitType = HitData.HitType.Turret;
                hit.m_ranged = true;
                c.Damage(hit);
            }
        }

        /// <summary>
        /// Classifies using prefab-level fields only, treating the character as alive, untamed and
        /// not summoned, so it also works on characters that are not spawned.
        /// </summary>
        internal static MagiaWardGunRules.Kind KindOfPrefab(Character c)
        {
            if (c == null) return MagiaWardGunRules.Kind.None;
            string prefab = "";
            try { prefab = Utils.GetPrefabName(c.gameObject); } catch (Exception e) { MagiaLog.Site("MagiaWardGun.KindOfPrefab", e); }
            return MagiaWardGunRules.Classify(
                false, c is Player, false, false, c.m_boss,
                c.m_faction.ToString(), MagiaHostileFilter.IsAlwaysHostilePrefab(c), MagiaWardGunRules.IsPeacefulHerbivorePrefab(prefab));
        }

        internal static bool Patched()
        {
            return PatchGap().Length == 0;
        }

        /// <summary>
        /// Checks seven patch targets for a prefix, postfix or finalizer from this class with the
        /// expected name. Each missing one adds " Method/Patch", or "brak-metody/Patch" when the
        /// target method itself was not found. An empty string means all are installed.
        /// </summary>
        internal static string PatchGap()
        {
            string miss = "";
            Func<MethodBase, string, bool> has = delegate(MethodBase m, string name)
            {
                Patches pi = m != null ? Harmony.GetPatchInfo(m) : null;
                if (pi == null) return false;
                foreach (Patch p in pi.Prefixes) if (p.PatchMethod.DeclaringType == typeof(MagiaWardGun) && p.PatchMethod.Name == name) return true;
                foreach (Patch p in pi.Postfixes) if (p.PatchMethod.DeclaringType == typeof(MagiaWardGun) && p.PatchMethod.Name == name) return true;
                foreach (Patch p in pi.Finalizers) if (p.PatchMethod.DeclaringType == typeof(MagiaWardGun) && p.PatchMethod.Name == name) return true;
                return false;
            };
            Action<MethodBase, string> need = delegate(MethodBase m, string name)
            {
                if (!has(m, name)) miss += " " + (m == null ? "brak-metody" : m.Name) + "/" + name;
            };
            need(AccessTools.Method(typeof(PrivateArea), "CheckAccess"), "AccessPre");
            need(AccessTools.Method(typeof(PrivateArea), "CheckAccess"), "AccessFin");
            need(AccessTools.Method(typeof(PrivateArea), "Interact"), "InteractPre");
            need(AccessTools.Method(typeof(PrivateArea), "Awake"), "AwakePost");
            need(AccessTools.Method(typeof(Projectile), "OnHit"), "ProjPre");
            need(AccessTools.Method(typeof(Player), "SetMaxStamina"), "MaxStaminaPre");
            need(AccessTools.Method(typeof(PrivateArea), "GetHoverText"), "HoverPost");
            return miss;
        }

        /// <summary>
        /// Self-test of the access hiding. free counts gun wards in the list beforehand. The test
        /// passes only if AccessPre removed all of them, the count dropped by exactly free, and
        /// AccessFin brought the list back to its original size.
        /// </summary>
        internal static bool AccessRoundTrip(out int free)
        {
            free = 0;
            List<PrivateArea> all = AllAreas();
            if (all == null) return false;
            int @base = all.Count;
            foreach (PrivateArea a in s_gunWards) if (a != null && all.Contains(a)) free++;
            AccessPre();
            bool hidden = true;
            foreach (PrivateArea a in s_gunWards) if (a != null && all.Contains(a)) hidden = false;
            int during = all.Count;
            AccessFin(null);
            return hidden && during == @base - free && all.Count == @base;
        }

        /// <summary>
        /// Returns -1 before ObjectDB exists. Otherwise it counts the support profiles whose
        /// registered effect is an SE_Moc carrying the same rune.
        /// </summary>
        internal static int MocRegistered()
        {
            int n = 0;
            if (ObjectDB.instance == null) return -1;
            foreach (MagiaWardGunRules.Gun g in MagiaWardGunRules.Guns)
                if (g.Support)
                {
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
        /// Per-player ZDO key holding the owner's last receipt as "seq|asked|accepted" in invariant
        /// culture.
        /// </summary>
        private string ReceiptKey625(long pid)
        {
            return "mr_ward_pour625_" + pid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes energy in small steps: want = min(10·dt, room left under cap, 2.5 - buffer). At dt
        /// 0.02 with cap 400, Zapas 398, buffer 1.5 and nothing pending, that is min(0.2, 0.5, 1.0)
        /// = 0.2, at most 10 per second and never more than 2.5 buffered.
        /// </summary>
        private void CollectPour625(Player p, float dt, float cap)
        {
            float room = Mathf.Max(0f, cap - Zapas - _buffer625 - _pending625);
            float want = Mathf.Min(10f * dt, Mathf.Min(room, Mathf.Max(0f, 2.5f - _buffer625)));
            // A non-empty buffer holds energy from only one flow mode, because a refund uses a
            // single mode and rate. Collection pauses while the mode differs.
            if (_buffer625 > 0f && _bufferFlow625 != MagiaWardGunEnergy.FlowMode) return;
            if (!(want > 0f)) return;
            float got = TakeEnergy(p, want, EnergyUse.Pour);
            if (!MagiaTx.Finite(got) || got <= 0f) return;
            // The first energy into an empty buffer fixes the mode and rate later used to refund
            // refused or unsent energy.
            if (_buffer625 <= 0f)
            {
                _bufferFlow625 = MagiaWardGunEnergy.FlowMode;
                _bufferRate625 = Mathf.Max(0f, MagiaEnergy.Rate());
            }
            _buffer625 += Mathf.Min(got, want);
            MagiaPourFx.Local(transform, new Vector3(0f, 1.2f, 0f), got, 6);
            SendPour625(p, false);
        }

        /// <summary>
        /// Restores a saved batch once. While a batch is pending, the same sequence and amount are
        /// resent every 0.75 s to the current owner, which matters when ownership moves. Otherwise
        /// the buffer is sent, flushed at once when no hold is active.
        /// </summary>
        private void TickPour625(Player p)
        {
            if (_nv == null || !_nv.IsValid()) return;
            RestorePour625(p);
            if (p.IsDead()) return;
            if (_pending625 > 0f)
            {
                if (Time.unscaledTime < _sendAt625) return;
                _sendAt625 = Time.unscaledTime + RetrySeconds625;
                long owner = _nv.GetZDO().GetOwner();
                if (owner == 0L) return;
                _sentOwner625 = owner;
                _nv.InvokeRPC(owner, "MR_WardPour625", _seq625, _pending625);
                return;
            }
            SendPour625(p, !_holding);
        }

        /// <summary>
        /// At most one batch is in flight. The new sequence is one past the larger of the player's
        /// stored sequence and the owner's last receipt, so it always advances past both. Sequence
        /// and batch are saved to the player's custom data before the RPC goes out, so a restart
        /// can resend the same batch.
        /// </summary>
        private void SendPour625(Player p, bool flush)
        {
            if (_pending625 > 0f || _buffer625 <= 0.001f || (!flush && Time.unscaledTime < _sendAt625)) return;
            ZDO z = _nv.GetZDO();
            if (z == null || z.GetOwner() == 0L) return;
            if (_seqKey625 == null) _seqKey625 = "MR_ward_seq625_" + z.m_uid.ToString();
            long seq = 0L;
            string stored;
            if (p.m_customData.TryGetValue(_seqKey625, out stored)) long.TryParse(stored, out seq);
            long lastSeq;
            float lastAsked, lastAccepted;
            ParseReceipt625(z.GetString(ReceiptKey625(p.GetPlayerID()), ""), out lastSeq, out lastAsked, out lastAccepted);
            seq = Math.Max(seq, lastSeq);
            if (seq == long.MaxValue) return;
            _seq625 = seq + 1L;
            p.m_customData[_seqKey625] = _seq625.ToString(CultureInfo.InvariantCulture);
            _pending625 = _buffer625;
            _buffer625 = 0f;
            _pendingFlow625 = _bufferFlow625;
            _pendingRate625 = _bufferRate625;
            SavePending625(p);
            _sentOwner625 = z.GetOwner();
            _sendAt625 = Time.unscaledTime + RetrySeconds625;
            _nv.InvokeRPC(_sentOwner625, "MR_WardPour625", _seq625, _pending625);
        }

        /// <summary>
        /// Refunds energy that was taken but never sent, at the rate recorded when buffering began.
        /// Flow-mode energy is not refunded.
        /// </summary>
        private void ReleasePourBuffer625()
        {
            Player p = Player.m_localPlayer;
            if (_buffer625 > 0f && !_bufferFlow625 && p != null)
                MagiaEnergy.RefundFor(p, _buffer625 * _bufferRate625, RefundKind.Cancel);
            _buffer625 = 0f;
            MagiaWardGunEnergy.End();
        }

        /// <summary>
        /// Saved as "seq|pending|rate|flow" with the round-trip "R" format, so RestorePour625 reads
        /// back the exact float values.
        /// </summary>
        private void SavePending625(Player p)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            p.m_customData[_seqKey625 + "_pending"] = _seq625.ToString(inv) + "|" + _pending625.ToString("R", inv)
                + "|" + _pendingRate625.ToString("R", inv) + "|" + (_pendingFlow625 ? "1" : "0");
        }

        /// <summary>
        /// Runs once per component. It reloads a saved batch only if all four fields parse, the
        /// sequence is positive, the amount lies in (0, 2.5] and the rate is finite and
        /// non-negative. TickPour625 then resends it under its original sequence.
        /// </summary>
        private void RestorePour625(Player p)
        {
            if (_restored625) return;
            _restored625 = true;
            _seqKey625 = "MR_ward_seq625_" + _nv.GetZDO().m_uid.ToString();
            string saved;
            if (!p.m_customData.TryGetValue(_seqKey625 + "_pending", out saved)) return;
            string[] parts = saved.Split('|');
            CultureInfo inv = CultureInfo.InvariantCulture;
            long seq;
            float pending, rate;
            if (parts.Length != 4 || !long.TryParse(parts[0], out seq) || seq <= 0L
                || !float.TryParse(parts[1], NumberStyles.Float, inv, out pending)
                || !float.TryParse(parts[2], NumberStyles.Float, inv, out rate)
                || !MagiaTx.Finite(pending) || pending <= 0f || pending > 2.5f
                || !MagiaTx.Finite(rate) || rate < 0f
                || (parts[3] != "0" && parts[3] != "1")) return;
            _seq625 = seq;
            _pending625 = pending;
            _pendingRate625 = rate;
            _pendingFlow625 = parts[3] == "1";
        }

        /// <summary>
        /// Succeeds only for exactly three fields with a positive sequence, finite values, asked
        /// above 0 and 0 ≤ accepted ≤ asked; anything else leaves the outputs at zero.
        /// </summary>
        private static bool ParseReceipt625(string value, out long seq, out float asked, out float accepted)
        {
            seq = 0L;
            asked = accepted = 0f;
            string[] parts = value.Split('|');
            CultureInfo inv = CultureInfo.InvariantCulture;
            return parts.Length == 3 && long.TryParse(parts[0], out seq)
                && float.TryParse(parts[1], NumberStyles.Float, inv, out asked)
                && float.TryParse(parts[2], NumberStyles.Float, inv, out accepted)
                && seq > 0L && MagiaTx.Finite(asked) && MagiaTx.Finite(accepted)
                && asked > 0f && accepted >= 0f && accepted <= asked;
        }

        /// <summary>
        /// Runs on the ward owner for a trusted player's batch of at most 2.5. An older sequence is
        /// ignored. Repeating the last sequence with the same amount re-sends the stored receipt
        /// without adding again, so retries are credited once.
        /// </summary>
        private void ReceivePour625(long sender, long seq, float asked)
        {
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner() || seq <= 0L || !MagiaTx.Finite(asked) || asked <= 0f || asked > 2.5f) return;
            long pid = SenderPid(sender);
            if (pid == 0L || !Trusted(pid)) return;
            ZDO z = _nv.GetZDO();
            string key = ReceiptKey625(pid);
            long lastSeq;
            float lastAsked, lastAccepted;
            if (ParseReceipt625(z.GetString(key, ""), out lastSeq, out lastAsked, out lastAccepted))
            {
                if (seq < lastSeq) return;
                if (seq == lastSeq)
                {
                    if (Mathf.Abs(lastAsked - asked) < 0.0001f)
                        _nv.InvokeRPC(sender, "MR_WardReceipt625", seq, lastAsked, lastAccepted);
                    return;
                }
            }
            float accepted = 0f;
            // Energy is credited only for an engraved rune that allows pouring, from a sender
            // whose character matches pid within 16 m. Otherwise 0 is accepted and the receipt
            // still goes out, so the pourer gets a refund.
            if (Gun != null && MagiaWardGunRules.PourOkForRune(GunRune) && MagiaPeerIdentity.Matches(sender, pid, transform.position, 16f))
            {
                PourPace pace;
                if (!_pourPace.TryGetValue(sender, out pace))
                {
                    // The pace table holds at most 128 senders. Entries idle for over 30 s are
                    // evicted first, and if it is still full the batch is dropped without a
                    // receipt, so the sender keeps retrying.
                    if (_pourPace.Count >= 128)
                    {
                        _expiredPace625.Clear();
                        foreach (KeyValuePair<long, PourPace> kv in _pourPace)
                            if (Time.time - kv.Value.LastAt > 30f) _expiredPace625.Add(kv.Key);
                        for (int i = 0; i < _expiredPace625.Count; i++) _pourPace.Remove(_expiredPace625[i]);
                        if (_pourPace.Count >= 128) return;
                    }
                    pace = new PourPace();
                    _pourPace[sender] = pace;
                }
                float now = Time.time;
                // A new 2 s window starts on first use or once the old one has expired; AcceptPour
                // limits acceptance using the window's total and the time since the last accepted
                // pour.
                if (pace.WinStart <= 0f || now - pace.WinStart > 2f) { pace.WinStart = now; pace.WinUsed = 0f; }
                float cap = Cap > 0.001f ? Cap : 400f;
                accepted = MagiaWardGunAuthRules.AcceptPour(asked, Zapas, cap, pace.WinUsed, pace.LastAt > 0f ? now - pace.LastAt : 999f);
                if (accepted > 0f)
                {
                    z.Set(KZapas, Mathf.Min(cap, Zapas + accepted));
                    if (Cap <= 0.001f) z.Set(KCap, cap);
                    pace.WinUsed += accepted;
                    pace.LastAt = now;
                }
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The receipt is stored before it is sent, so a resend of this sequence gets the same
            // answer.
            z.Set(key, seq.ToString(inv) + "|" + asked.ToString("R", inv) + "|" + accepted.ToString("R", inv));
            _nv.InvokeRPC(sender, "MR_WardReceipt625", seq, asked, accepted);
        }

        /// <summary>
        /// Accepts a receipt only for the batch in flight, from the peer it was sent to or the
        /// ward's owner, with asked equal to the pending amount. It clears the saved batch, waits
        /// 0.25 s before the next one, and refunds the refused part: pending 2.5 with 1.5 accepted
        /// refunds 1.0 times the batch's rate, unless the batch was flow-mode.
        /// </summary>
        private void ReceivePourReceipt625(long sender, long seq, float asked, float accepted)
        {
            if (_pending625 <= 0f || seq != _seq625) return;
            if (sender != _sentOwner625 && !MagiaPeerIdentity.OwnsView(sender, _nv)) return;
            if (!MagiaTx.Finite(asked) || !MagiaTx.Finite(accepted) || Mathf.Abs(asked - _pending625) > 0.0001f
                || accepted < 0f || accepted > asked) return;
            float refused = _pending625 - accepted;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.m_customData.Remove(_seqKey625 + "_pending");
            _pending625 = 0f;
            _sentOwner625 = 0L;
            _sendAt625 = Time.unscaledTime + BatchSeconds625;
            if (!_pendingFlow625 && refused > 0f)
                MagiaEnergy.RefundFor(p, refused * _pendingRate625, RefundKind.Cancel);
        }

        /// <summary>
        /// Status effect granted by support wards, with behaviour chosen by Rune: 7 adds stamina
        /// regen, 13 reduces incoming damage, 4 heals over time and 20 cleanses periodically.
        /// </summary>
        internal sealed class SE_Moc : StatusEffect
        {
            internal int Rune = -1; private float _t;
            private static readonly int RestingHash = "Resting".GetStableHashCode();
            public override void Setup(Character character)
            {
                base.Setup(character);
                _t = Rune == 20 ? 10f : 0f; // immediate first cleanse
            }
            public override void ModifyStaminaRegen(ref float staminaRegen)
            {
                if (Rune == 7) staminaRegen += 0.25f;
            }
            public override void OnDamaged(HitData hit, Character attacker)
            {
                // A 0.85 modifier turns a 100-damage hit into 85.
                if (Rune == 13 && hit != null) hit.ApplyModifier(1f - 0.15f);
            }
            public override void UpdateStatusEffect(float dt)
            {
                base.UpdateStatusEffect(dt);
                try
                {
                    Character c = m_character;
                    // The timed heal and cleanse run only on the peer that owns the character.
                    if (c == null || !c.IsOwner()) return;
                    if (Rune == 4)
                    {
                        _t += dt;
                        if (_t >= 1f)
                        {
                            // Subtracting 1 instead of zeroing keeps the leftover time, so the
                            // rate stays near 2 HP per second across uneven frames.
                            _t -= 1f;
                            if (c.GetHealth() < c.GetMaxHealth()) { c.Heal(2f, true); Heals++; }
                        }
                    }
                    else if (Rune == 20)
                    {
                        _t += dt;
                        if (_t >= 10f)
                        {
                            _t = 0f;
                            Cleanses += Cleanse(c.GetSEMan());
                        }
                    }
                }
                catch (Exception e) { MagiaLog.Site("MagiaWardGun.SE_Moc", e); }
            }
        }
    }
}

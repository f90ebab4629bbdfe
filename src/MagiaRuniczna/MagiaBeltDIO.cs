/*
 * Applies the passive belt effects of the Dagaz, Ingwaz and Shelter runes for the local player,
 * and only inside zones that player owns. A rules class holds the tuning numbers, a cooldown test
 * and a flat circle test. The main class uses Harmony to patch game methods, so incoming and
 * outgoing hits, building damage, armor, stealth, comfort and the bed fire check are adjusted when
 * the game calls them. A persistent ticker object runs once per second to clear status effects and
 * to hurt, slow, trap and push enemies, and every five seconds it heals building pieces. Init must
 * run once with a Harmony instance before anything acts, and the patches and the ticker share
 * static cooldown and shelter-exit state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static MagiaRuniczna.MagiaBeltDIORules;

namespace MagiaRuniczna
{
    /// <summary>
    /// Catalog entry for one belt effect. Here only Cost is read, by Spend, which falls back to its
    /// own default when no entry exists.
    /// </summary>
    internal sealed class MagiaBeltEffectDef
    {
        public string Id, Name, Desc, IconKey;
        public MagiaRuneId Rune; public int Index;
        public MagiaBeltClass Class;
        /// <summary>
        /// Cost is the amount passed to MagiaBeltState.TrySpendProc each time a paid effect fires.
        /// </summary>
        public float Cost; public MagiaBeltCostKind CostKind;
        public MagiaBeltHook Hook;
        public float HookValue = 0f;
        public MagiaBeltFilter Filter;
        public bool Unique;
    }

    /// <summary>Czysta warstwa regułowa (logika bez Unity-state).</summary>
    internal static class MagiaBeltDIORules
    {
        /// <summary>
        /// Radius values are zone multipliers, Cut values are fractions removed from damage, Cd and
        /// Sec values are seconds measured against Time.time, and the rest are flat damage, armor,
        /// push or heal amounts.
        /// </summary>
        internal const float DgRadius = 1.30f, DgMinRadius = 1.25f, DgPoisonCut = 0.40f, DgDazzle = 0.20f;
        internal const float DgUndeadDps = 5f, DgSpiritHit = 10f, DgBurn = 6f, DgSunDmg = 30f, DgSunCd = 600f;
        internal const float IgPool = 1.40f, IgRadius = 1.30f, IgBuildCut = 0.33f, IgDmg = 0.20f, IgSlow = 0.25f;
        internal const float IgTrap = 20f, IgTrapCd = 30f, IgRepair = 0.02f, IgRebuildCd = 900f;
        internal const int IgComfort = 2;
        internal const float OtRadius = 1.30f, OtCut = 0.20f, OtStealth = 0.50f, OtPush = 25f, OtThorns = 15f;
        internal const float OtAfterSec = 30f, OtAfterCut = 0.15f, OtArmor = 15f;
        internal const float OtLastHp = 0.20f, OtLastSec = 5f, OtLastCd = 600f, OtWallHeal = 25f, OtWallPeriod = 5f;

        /// <summary>
        /// A negative last means the effect has never fired, so it is ready at once. For example,
        /// Ready(700, 50, 600) gives 650 &gt;= 600, which is true, while Ready(300, 50, 600) gives
        /// 250 and is false.
        /// </summary>
        internal static bool Ready(float now, float last, float cd) { return last < 0f || now - last >= cd; }
        /// <summary>Płaska odległość bez wysokości (2D; strefy mają promień).</summary>
        internal static bool InFlat(Vector3 center, float radius, Vector3 p)
        {
            // Zeroing y ignores height, so a point 10 units above or below the centre still counts
            // as inside.
            var d = p - center; d.y = 0f;
            // A zero or negative radius never contains anything. With radius 5, the point (3, y,
            // 3) gives 18 <= 25 and is inside, while (4, y, 4) gives 32 and is outside.
            return radius > 0f && d.sqrMagnitude <= radius * radius;
        }
        /// <summary>
        /// Both the Undead and the Demon factions count as undead for the Dagaz spirit-damage
        /// effect.
        /// </summary>
        internal static bool Undead(Character.Faction f)
        { return f == Character.Faction.Undead || f == Character.Faction.Demon; }

        /// <summary>
        /// Returns the labels of the checks that failed, so an empty list means the three rules
        /// behave as expected.
        /// </summary>
        internal static System.Collections.Generic.List<string> SelfTest()
        {
            var bad = new System.Collections.Generic.List<string>();
            if (!InFlat(Vector3.zero, 5f, new Vector3(3f, 10f, 3f)) || InFlat(Vector3.zero, 5f, new Vector3(4f, 0f, 4f))) bad.Add("krąg płaski (wysokość bez znaczenia)");
            if (!Undead(Character.Faction.Undead) || Undead(Character.Faction.ForestMonsters)) bad.Add("nieumarli");
            if (!Ready(700f, 50f, 600f) || Ready(300f, 50f, 600f)) bad.Add("odnowienia");
            return bad;
        }
    }

    /// <summary>Ciągła warstwa DIO: łatki metod gry i wachta aur,
    /// suchości i napraw.</summary>
    internal static class MagiaBeltDIO
    {
        private static bool s_patched;

        internal const string IgSlowSE = "MR_PasIngwazStraz";
        /// <summary>
        /// This hash comes from the same name given to the status effect in Init, so lookups by
        /// hash in the ticker find that effect.
        /// </summary>
        internal static readonly int IgSlowHash = StringExtensionMethods.GetStableHashCode(IgSlowSE);
        private static readonly int PoisonHash = StringExtensionMethods.GetStableHashCode("Poison");
        private static readonly int BurningHash = StringExtensionMethods.GetStableHashCode("Burning");
        private static readonly int TarHash = StringExtensionMethods.GetStableHashCode("Tared");
        private static readonly int FrostHash = StringExtensionMethods.GetStableHashCode("Frost");

        /// <summary>
        /// Running counts of how often the sun, trap, rebuild and last-stand effects have fired.
        /// They are only ever incremented.
        /// </summary>
        internal static int Suns, Traps, Rebuilds, LastStands;
        /// <summary>
        /// A value of -1 means the effect has never fired, which Ready treats as ready. s_lastUntil
        /// marks the end of the last-stand invulnerability window.
        /// </summary>
        private static float s_sunAt = -1f, s_rebuildAt = -1f, s_lastAt = -1f, s_lastUntil = -1f;
        private static bool s_wasInShelter;
        /// <summary>
        /// Starts at -99 so that, at startup, the elapsed time since leaving a shelter already
        /// exceeds OtAfterSec and the after-shelter damage cut stays off.
        /// </summary>
        private static float s_leftShelterAt = -99f;
        /// <summary>
        /// Maps a creature's Unity instance id to the time it was last trapped, giving each enemy
        /// its own trap cooldown.
        /// </summary>
        private static readonly Dictionary<int, float> s_trapped = new Dictionary<int, float>();

        /// <summary>
        /// Number of equipped copies of a belt effect. Every check in this class only asks whether
        /// it is above zero.
        /// </summary>
        private static int N(string id) { return MagiaBeltEihwaz.Copies(id); }
        /// <summary>
        /// Charges the catalog cost, or the given default when the catalog has no entry, and
        /// reports the effect as fired only if the charge succeeded.
        /// </summary>
        private static bool Spend(string id, float def) { var d = MagiaBeltCatalog.Get(id); var r = MagiaBeltState.TrySpendProc(d != null ? d.Cost : def); if (r) MagiaPasProbe.Fired(id); return r; }
        /// <summary>
        /// Returns 0 when there is no local player, and every zone lookup treats 0 as "no match"
        /// before it compares owners.
        /// </summary>
        private static long Me { get { return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0; } }

        private static long OwnerOf(Component c, string key)
        {
            var v = c != null ? c.GetComponent<ZNetView>() : null;
            // Reads the owner id stored on the zone's network object. It gives 0 when the object
            // has no valid view, so such a zone never matches the local player.
            return (v != null && v.IsValid()) ? v.GetZDO().GetLong(key, 0L) : 0L;
        }

        // ---------------------------------------------------- promienie
        internal static float DagazRadiusMul() { return N("Dagaz_1") > 0 ? 1.30f : 1f; }
        /// <summary>
        /// Each multiplier is 1 unless its effect is equipped, so callers can always multiply the
        /// zone radius by it.
        /// </summary>
        internal static float DagazMinRadiusMul() { return N("Dagaz_2") > 0 ? 1.25f : 1f; }
        internal static float IngwazPoolMul() { return N("Ingwaz_1") > 0 ? 1.40f : 1f; }
        internal static float IngwazRadiusMul() { return N("Ingwaz_2") > 0 ? 1.30f : 1f; }
        internal static float ShelterRadiusMul() { return N("Shelter_1") > 0 ? 1.30f : 1f; }

        // ---------------------------------------------------- listy stref
        internal static bool InOwnDagaz(Vector3 p)
        {
            long me = Me;
            // Without a local player no zone can be owned, so the loop is skipped.
            if (me == 0L) return false;
            try
            {
                // Stops at the first owned zone that flat-contains the point. An exception is
                // logged and the method then reports "not inside".
                foreach (var z in RuneOfDagaz.DagazZone.All)
                    if (z != null && OwnerOf(z, "dagaz_owner") == me && MagiaBeltDIORules.InFlat(z.transform.position, z.Radius, p)) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.InDagaz", e); }
            return false;
        }
        /// <summary>
        /// Like InOwnDagaz, but it returns the first matching owned zone itself, or null.
        /// </summary>
        internal static RuneOfIngwaz.IngwazZone OwnIngwaz(Vector3 p)
        {
            long me = Me;
            if (me == 0L) return null;
            try
            {
                foreach (var z in RuneOfIngwaz.IngwazZone.All)
                    if (z != null && OwnerOf(z, "ingwaz_owner") == me && MagiaBeltDIORules.InFlat(z.transform.position, z.Radius, p)) return z;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.InIngwaz", e); }
            return null;
        }
        internal static bool InOwnIngwaz(Vector3 p) { return OwnIngwaz(p) != null; }
        /// <summary>
        /// Shelter zones carry their owner directly and use their own shape test instead of the
        /// flat circle.
        /// </summary>
        internal static bool InOwnShelter(Vector3 p)
        {
            long me = Me;
            if (me == 0L) return false;
            try
            {
                foreach (var z in RuneOfShelter.ShelterZone.s_all)
                    if (z != null && z.OwnerPid == me && z.ContainsPoint(p)) return true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.InShelter", e); }
            return false;
        }

        // ---------------------------------------------------- montaż
        internal static void Init(Harmony h)
        {
            // Calling Init again is a no-op. A null Harmony instance returns before the flag is
            // set, so a later call with a real instance can still patch.
            if (s_patched || h == null) return;
            s_patched = true;
            PatchMethod(typeof(Character), "RPC_Damage", "TakePre", "TakePost");
            // The HitData argument list selects the Damage overload. Hits made by Hurt and by the
            // knockback code also run through this prefix, because they set the local player as
            // attacker.
            PatchMethod(typeof(Character), "Damage", "DealPre", null, new Type[] { typeof(HitData) });
            PatchMethod(typeof(WearNTear), "RPC_Damage", "BuildPre", null);
            PatchMethod(typeof(Player), "GetBodyArmor", null, "ArmorPost");
            PatchMethod(typeof(Player), "GetStealthFactor", null, "StealthPost");
            PatchMethod(typeof(SE_Rested), "CalculateComfortLevel", null, "ComfortPost", new Type[] { typeof(Player) });
            PatchMethod(typeof(Bed), "CheckFire", "BedFirePre", null);
            try
            {
                var se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = IgSlowSE; se.m_name = "Strażnica Ingwaz (Pas)";
                // The 2 s lifetime lets the once-per-second ticker keep refreshing the slow while
                // an enemy stays in the zone, and it lapses soon after the enemy leaves.
                se.m_tooltip = "W cudzym domu: 25% wolniej."; se.m_ttl = 2f; se.m_speedModifier = -MagiaBeltDIORules.IgSlow;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.SE", e); }
            // Wachta działa niezależnie od UI: persist + DontDestroy.
            try { var h2 = new GameObject("MR_PasDIO837"); UnityEngine.Object.DontDestroyOnLoad(h2); h2.AddComponent<Ticker>(); }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Ticker", e); }
            // PatchMethod is declared below as a local function. Each call has its own try block,
            // so one missing or failing target only logs and the remaining patches are still
            // applied.
            MagiaRunicznaPlugin.Log?.LogInfo("Pas Dagaz, Ingwaz i Othala (0.40.837): po 10 efektów, łatki świtu, domu i schronienia podpięte");

            void PatchMethod(Type t, string m, string pre, string post, Type[] args = null)
            {
                try
                {
                    var mi = args != null ? AccessTools.Method(t, m, args) : AccessTools.Method(t, m);
                    // A target method that cannot be found is reported as a warning and skipped,
                    // not treated as an error.
                    if (mi == null) { MagiaRunicznaPlugin.Log?.LogWarning("Pas DIO: brak " + t.Name + "." + m); return; }
                    h.Patch(original: mi,
                        prefix: pre != null ? new HarmonyMethod(typeof(MagiaBeltDIO), pre) : null,
                        postfix: post != null ? new HarmonyMethod(typeof(MagiaBeltDIO), post) : null,
                        transpiler: null, finalizer: null, ilmanipulator: null);
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Patch." + m, e); }
            }
        }

        /// <summary>
        /// Sets exactly one damage type, with spirit taking precedence over fire. The hit cannot be
        /// dodged or blocked and is credited to the given player.
        /// </summary>
        private static void Hurt(Character c, Player by, float dmg, bool spirit = false, bool fire = false)
        {
            var hit = new HitData();
            // Builds an unblockable, undodgeable hit of a single damage type and applies it to the
            // creature.
            if (spirit) hit.m_damage.m_spirit = dmg; else if (fire) hit.m_damage.m_fire = dmg; else hit.m_damage.m_damage = dmg;
            hit.m_point = c.GetCenterPoint(); hit.m_dodgeable = false; hit.m_blockable = false;
            hit.SetAttacker(by); c.Damage(hit);
        }

        // ------------------------------------------------ łatki metod
        private static void TakePre(Character __instance, HitData hit)
        {
            try
            {
                var lp = Player.m_localPlayer;
                if (lp == null || __instance != lp || hit == null) return;
                Vector3 p = lp.transform.position;
                float now = Time.time;
                // During the last-stand window every incoming hit is zeroed before any other rule
                // is checked.
                if (now < s_lastUntil) { hit.ApplyModifier(0f); return; }
                // Poison is cut before the general modifiers, so any later multiplier acts on the
                // already reduced poison value.
                if (N("Dagaz_3") > 0 && hit.m_damage.m_poison > 0f) hit.m_damage.m_poison *= 0.6f;
                var atk = hit.GetAttacker();
                if (N("Dagaz_5") > 0 && atk != null && InOwnDagaz(atk.transform.position)) hit.ApplyModifier(0.8f);
                bool inSh = InOwnShelter(p);
                if (inSh && N("Shelter_2") > 0) hit.ApplyModifier(0.8f);
                if (!inSh && N("Shelter_8") > 0 && now - s_leftShelterAt < OtAfterSec) hit.ApplyModifier(0.85f);
                // This test uses the damage after the earlier cuts. For example, with 100 max
                // health and 30 health, a 15-point hit would leave 15, which is below 20, so last
                // stand triggers if its 600 s cooldown is ready and the spend succeeds.
                if (inSh && N("Shelter_10") > 0 && lp.GetHealth() - hit.GetTotalDamage() < lp.GetMaxHealth() * OtLastHp
                    && MagiaBeltDIORules.Ready(now, s_lastAt, OtLastCd) && Spend("Shelter_10", 0.05f))
                {
                    // The cooldown and invulnerability only start after the spend has succeeded,
                    // because Spend is the last condition in the test.
                    s_lastAt = now; s_lastUntil = now + OtLastSec; LastStands++;
                    hit.ApplyModifier(0f);
                    foreach (var c in Character.GetAllCharacters())
                        if (c != null && c != lp && !c.IsDead() && !(c is Player) && !c.IsTamed()
                            && BaseAI.IsEnemy(lp, c) && InOwnShelter(c.transform.position))
                        {
                            var dir = c.transform.position - p;
                            // A knockback 2.4 times the normal push, with a heavy stagger and 1
                            // blunt damage. The direction is not flattened, and when the enemy
                            // stands almost on the player it falls back to forward.
                            var k = new HitData(); k.m_pushForce = OtPush * 2.4f; k.m_staggerMultiplier = 10f;
                            k.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward;
                            k.m_damage.m_blunt = 1f; k.m_point = c.GetCenterPoint(); k.SetAttacker(lp); c.Damage(k);
                        }
                    if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Ostoja: 5 s nietykalności", 0, null);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.TakePre", e); }
        }

        /// <summary>
        /// Shelter_7 returns 15 damage to non-player attackers while the local player stands in an
        /// owned shelter. Self-hits and player attackers are ignored.
        /// </summary>
        private static void TakePost(Character __instance, HitData hit)
        {
            try
            {
                var lp = Player.m_localPlayer;
                if (lp == null || __instance != lp || hit == null || N("Shelter_7") <= 0) return;
                var atk = hit.GetAttacker();
                if (atk == null || atk == lp || atk is Player) return;
                if (InOwnShelter(lp.transform.position)) Hurt(atk, lp, OtThorns);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.TakePost", e); }
        }

        private static void DealPre(Character __instance, HitData hit)
        {
            try
            {
                var lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null || __instance is Player) return;
                if (hit.GetAttacker() != lp) return;
                Vector3 p = lp.transform.position;
                // Multiplies the whole hit by 1.2, and only when the player, not the target,
                // stands in an owned Ingwaz zone.
                if (N("Ingwaz_6") > 0 && InOwnIngwaz(p)) hit.ApplyModifier(1f + IgDmg);
                // Adds 10 spirit damage on top of the hit's existing values.
                if (N("Dagaz_7") > 0 && InOwnDagaz(p)) hit.m_damage.m_spirit += DgSpiritHit;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.DealPre", e); }
        }

        private static void BuildPre(WearNTear __instance, HitData hit)
        {
            try
            {
                // Any damage to a building piece inside an owned Ingwaz zone is cut by a third,
                // whoever the attacker is.
                if (__instance != null && hit != null && N("Ingwaz_5") > 0 && InOwnIngwaz(__instance.transform.position))
                    hit.ApplyModifier(1f - IgBuildCut);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Build", e); }
        }

        private static void ArmorPost(Player __instance, ref float __result)
        {
            // Adds a flat 15 to the armor value the game computed.
            try { if (__instance == Player.m_localPlayer && N("Shelter_9") > 0 && InOwnShelter(__instance.transform.position)) __result += OtArmor; }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Armor", e); }
        }

        private static void StealthPost(Player __instance, ref float __result)
        {
            // Halves the stealth factor the game computed.
            try { if (__instance == Player.m_localPlayer && N("Shelter_3") > 0 && InOwnShelter(__instance.transform.position)) __result *= (1f - OtStealth); }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Stealth", e); }
        }

        private static void ComfortPost(Player player, ref int __result)
        {
            // Adds 2 comfort levels to the rested calculation.
            try { if (player != null && player == Player.m_localPlayer && N("Ingwaz_3") > 0 && InOwnIngwaz(player.transform.position)) __result += IgComfort; }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Comfort", e); }
        }

        private static bool BedFirePre(Bed __instance, ref bool __result)
        {
            // Returning false skips the game's own fire check, and __result = true reports that a
            // fire is present.
            try { if (__instance != null && N("Ingwaz_4") > 0 && InOwnIngwaz(__instance.transform.position)) { __result = true; return false; } }
            catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Bed", e); }
            return true;
        }

        // ------------------------------------------------ wachta 1 s
        private sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// _next throttles work to once per second, _push to once every 2 s, and _repair to
            /// once every 5 s. All start at 0, so they fire on the first live frame.
            /// </summary>
            private float _next, _push, _repair;
            private void Update()
            {
                var lp = Player.m_localPlayer;
                if (lp == null || lp.IsDead()) return;
                if (Time.time < _next) return;
                _next = Time.time + 1f;
                Vector3 p = lp.transform.position;
                float now = Time.time;
                try
                {
                    bool inSh = InOwnShelter(p);
                    // Records the moment the player steps out of an owned shelter. TakePre uses it
                    // for the 30 s after-shelter damage cut.
                    if (s_wasInShelter && !inSh) s_leftShelterAt = now;
                    s_wasInShelter = inSh;
                    var sem = lp.GetSEMan();
                    bool inDz = InOwnDagaz(p);
                    if (sem != null && inDz)
                    {
                        // Dagaz_4 strips poison and burning and Dagaz_8 strips tar and frost each
                        // second while the player stands in an owned Dagaz zone.
                        if (N("Dagaz_4") > 0) { sem.RemoveStatusEffect(PoisonHash, true); sem.RemoveStatusEffect(BurningHash, true); }
                        if (N("Dagaz_8") > 0) { sem.RemoveStatusEffect(TarHash, true); sem.RemoveStatusEffect(FrostHash, true); }
                    }
                    // Suchość: mokrość ustępuje we własnym schronieniu.
                    if (sem != null && inSh && N("Shelter_4") > 0) sem.RemoveStatusEffect(SEMan.s_statusEffectWet, true);
                    Enemies(lp, now);
                    if (now >= _repair) { _repair = now + 5f; Repair(lp, now); }
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Tick", e); }
            }
            private void Enemies(Player lp, float now)
            {
                // The sun cooldown and the player's own position in an owned Dagaz zone are
                // checked once, before the enemy loop.
                bool sun = N("Dagaz_10") > 0 && MagiaBeltDIORules.Ready(now, s_sunAt, DgSunCd) && InOwnDagaz(lp.transform.position);
                // Push is decided once per tick, and its 2 s timer advances whether or not any
                // enemy is in the shelter.
                bool push = N("Shelter_5") > 0 && now >= _push; if (push) _push = now + 2f;
                bool sunned = false;
                foreach (var c in Character.GetAllCharacters())
                {
                    if (c == null || c == lp || c.IsDead() || c is Player || c.IsTamed()) continue;
                    if (!BaseAI.IsEnemy(lp, c)) continue;
                    Vector3 ep = c.transform.position;
                    bool dz = InOwnDagaz(ep);
                    if (dz)
                    {
                        if (N("Dagaz_6") > 0 && MagiaBeltDIORules.Undead(c.m_faction)) Hurt(c, lp, DgUndeadDps, true);
                        if (N("Dagaz_9") > 0) Hurt(c, lp, DgBurn, false, true);
                        // Spend is tried for each enemy in the zone until one succeeds. After
                        // that, sunned lets every later enemy in the same tick be hit without
                        // paying again.
                        if (sun && (sunned || Spend("Dagaz_10", 0.05f)))
                        {
                            sunned = true; Hurt(c, lp, DgSunDmg, true);
                            try { c.Stagger(c.transform.position - lp.transform.position); } catch (Exception e) { MagiaLog.Site("MagiaBeltDIO.Sun", e); }
                        }
                    }
                    if (InOwnIngwaz(ep))
                    {
                        if (N("Ingwaz_7") > 0)
                        {
                            var sm = c.GetSEMan();
                            if (sm != null)
                            {
                                // An enemy that already has the slow gets its timer reset, so the
                                // effect is not stacked.
                                if (sm.HaveStatusEffect(IgSlowHash)) { var st = sm.GetStatusEffect(IgSlowHash); if (st != null) st.ResetTime(); }
                                else sm.AddStatusEffect(IgSlowHash, true);
                            }
                        }
                        int id = c.GetInstanceID();
                        float last;
                        // Traps each enemy at most once per 30 s. A first trap needs no earlier
                        // entry in the dictionary.
                        if (N("Ingwaz_8") > 0 && (!s_trapped.TryGetValue(id, out last) || now - last > IgTrapCd))
                        {
                            s_trapped[id] = now; Hurt(c, lp, IgTrap); Traps++;
                        }
                    }
                    if (push && InOwnShelter(ep))
                    {
                        // The push direction is flattened, so enemies are shoved sideways and
                        // never lifted.
                        var dir = ep - lp.transform.position; dir.y = 0f;
                        var k = new HitData(); k.m_pushForce = OtPush;
                        k.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.forward; k.m_damage.m_blunt = 0.5f;
                        k.m_point = c.GetCenterPoint(); k.SetAttacker(lp); c.Damage(k);
                    }
                }
                if (sunned)
                {
                    // The cooldown starts only if at least one enemy was actually hit by the sun.
                    s_sunAt = now; Suns++;
                    if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Wschód słońca", 0, null);
                }
                // Clearing the whole map bounds its size, and it also resets every enemy's trap
                // cooldown.
                if (s_trapped.Count > 128) s_trapped.Clear();
            }
            private static void Repair(Player lp, float now)
            {
                bool regen = N("Ingwaz_9") > 0;
                // Rebuild also requires the player to stand in an owned Ingwaz zone, as well as
                // being off its 900 s cooldown.
                bool rebuild = N("Ingwaz_10") > 0 && MagiaBeltDIORules.Ready(now, s_rebuildAt, IgRebuildCd) && InOwnIngwaz(lp.transform.position);
                bool wall = N("Shelter_6") > 0;
                if (!regen && !rebuild && !wall) return;
                // Jedno przejście po wszystkich elementach budowli.
                var all = MagiaPasWntList818.All();
                if (all == null) return;
                long me = lp.GetPlayerID(); Vector3 lpp = lp.transform.position;
                int done = 0; bool paid = false;
                foreach (var w in all)
                {
                    if (w == null) continue;
                    var nv = w.GetComponent<ZNetView>();
                    // Only pieces whose network object this client owns are changed, since the
                    // health is written straight into their ZDO.
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                    // Stored health defaults to the piece's full health, and pieces within 0.01 of
                    // full are skipped.
                    float max = w.m_health, hp = nv.GetZDO().GetFloat(ZDOVars.s_health, max);
                    if (hp >= max - 0.01f) continue;
                    Vector3 wp = w.transform.position;
                    float add = 0f;
                    // Only computed when regen or rebuild is on, because the wall heal does not
                    // depend on a zone.
                    bool insh = (regen || rebuild) && InOwnIngwaz(wp);
                    if (rebuild && insh && !paid && !(paid = Spend("Ingwaz_10", 0.05f))) rebuild = false;
                    // Rebuild restores the whole piece. Otherwise regen adds 2% of max, so a
                    // 1000-health piece at 500 gains 20 every 5 s.
                    if (rebuild && insh) { add = max; done++; }
                    else if (regen && insh) add += max * IgRepair;
                    // 225 is 15 squared, so pieces within 15 m of the player that the player built
                    // gain a flat 25.
                    if (wall && (wp - lpp).sqrMagnitude < 225f)
                    {
                        var p = w.GetComponent<Piece>();
                        if (p != null && p.GetCreator() == me) add += OtWallHeal;
                    }
                    // The sum is clamped to full health. For example, hp 990 of 1000 plus 25 from
                    // the wall heal becomes 1000.
                    if (add > 0f) nv.GetZDO().Set(ZDOVars.s_health, Mathf.Min(max, hp + add));
                }
                // The rebuild cost is charged once, on the first element to be restored; when the
                // spend fails, no element is rebuilt and the cooldown does not start.
                if (done > 0)
                {
                    s_rebuildAt = now; Rebuilds++;
                    if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "Odbudowa: " + done + " elementów jak nowe", 0, null);
                }
            }
        }
    }
}

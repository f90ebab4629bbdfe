/*
 * Applies belt passives during combat by hooking the game's damage, block, stagger and run-stamina
 * methods with Harmony, and adds a per-frame structure-repair tick. Init patches once. After that,
 * each hook acts only for the local player and checks that its passive is on through On. It then
 * checks its own cooldown field and usually spends a proc through the catalog entry before acting.
 * Derived numbers come from MagiaBeltPasFixRules, whose pure functions SelfTest checks.
 * Retaliation and splash hits all go through TryDamage.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Pasywki pasa liczone przy zdarzeniach walki (RPC_Damage, blok, zachwianie,
    /// zuzycie staminy biegu) oraz w ramce (Shelter_6).
    /// </summary>
    internal static class MagiaBeltPasFix
    {
        /// <summary>
        /// Set only after every patch call returns without throwing, so a failed Init leaves it
        /// false and a later call tries again.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// These cooldown fields hold the Time.time at which each effect may fire next; their
        /// starting value of zero lets each one fire on first use.
        /// </summary>
        private static float s_danceCd;
        private static float s_algizCd;
        private static float s_thuri1Cd;
        private static float s_thuri4Cd;
        private static float s_shelter6At;
        /// <summary>
        /// s_wntCacheAt is the unscaled time at which s_wntCache, the WearNTear snapshot, is
        /// rebuilt, so the list is fetched at most once every 2 seconds.
        /// </summary>
        private static float s_wntCacheAt;
        private static WearNTear[] s_wntCache;
        /// <summary>
        /// Shield points left for Algiz_4; zero or less means the next hit starts a fresh 50-point
        /// shield.
        /// </summary>
        private static float s_algizLeft;
        /// <summary>
        /// Counts consecutive local hits on the target whose ZDO id hash is stored in
        /// s_uruzTargetHash; switching target resets the count to 1.
        /// </summary>
        private static int s_uruzHits;
        private static int s_uruzTargetHash;
        /// <summary>
        /// Mark expiry times keyed by ZDO id hash; ApplyMark writes them, and MarkActive reads them
        /// before falling back to the ZDO value.
        /// </summary>
        private static readonly Dictionary<int, float> s_markUntil = new Dictionary<int, float>(8);

        internal static void Init(Harmony h)
        {
            // A null Harmony instance or an earlier successful run makes this a no-op.
            if (s_patched || h == null) return;
            try
            {
                // Each target method is looked up by name and patched only if found, so a missing
                // method just leaves that passive without its hook.
                var dmg = AccessTools.Method(typeof(Character), "RPC_Damage");
                if (dmg != null)
                {
                    h.Patch(dmg, prefix: new HarmonyMethod(typeof(MagiaBeltPasFix), nameof(DamagePre)));
                    h.Patch(dmg, postfix: new HarmonyMethod(typeof(MagiaBeltPasFix), nameof(DamagePost)));
                }
                // The parameter list selects the BlockAttack overload that takes a HitData and a
                // Character.
                var blk = AccessTools.Method(typeof(Humanoid), "BlockAttack",
                    new[] { typeof(HitData), typeof(Character) });
                if (blk != null) h.Patch(blk, postfix: new HarmonyMethod(
                    typeof(MagiaBeltPasFix), nameof(BlockPost)));
                var stag = AccessTools.Method(typeof(Character), "Stagger", new[] { typeof(Vector3) });
                if (stag != null) h.Patch(stag, postfix: new HarmonyMethod(
                    typeof(MagiaBeltPasFix), nameof(StaggerPost)));
                var run = AccessTools.Method(typeof(SEMan), "ModifyRunStaminaDrain");
                if (run != null) h.Patch(run, postfix: new HarmonyMethod(
                    typeof(MagiaBeltPasFix), nameof(RunStamPost)));
                s_patched = true;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.Init", e); }
        }

        internal static bool On(string id) => MagiaBeltSowilo.LocalOn(id);

        internal static void Frame(Player lp)
        {
            if (lp == null) return;
            // Exceptions are logged, so a failure in one frame does not stop later frames.
            try { TickShelter6(lp); }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.Frame", e); }
        }

        /// <summary>Doliczane do obrazen trafienia (Kenaz_4, Tiwaz_8/5, kontra).</summary>
        internal static float ExtraDamageBonus(Character target, bool hitHasFire, out float procCost)
        {
            // procCost is always left at zero here.
            procCost = 0f;
            // Bonuses add up as fractions. A fire hit from inside the player's own Kenaz zone, on
            // a sealed target inside their own Tiwaz, with Kenaz_4, Tiwaz_8 and Tiwaz_5 on, gives
            // 0.15 + 0.15 + 0.2 = 0.5, plus the kontra bonus.
            float add = 0f;
            var lp = Player.m_localPlayer;
            if (lp == null || target == null) return 0f;
            try
            {
                if (hitHasFire && On("Kenaz_4") && InOwnKenaz(lp)) add += MagiaBeltPasFixRules.Kenaz4Fire;
                // The seal is checked once and reused for all three seal-dependent bonuses.
                bool seal = MagiaBeltTT.HasSeal(target);
                if (On("Tiwaz_8") && seal &&
                    MagiaSynergy.PointInOwnerTiwaz(lp.GetPlayerID(), target.transform.position))
                    add += MagiaBeltPasFixRules.Tiwaz7Dmg;
                if (seal && On("Tiwaz_5")) add += 0.2f;
                if (seal) add += MagiaBeltPas684.TiwazKontraBonus();
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.ExtraDamage", e); }
            // If a check throws, the bonuses summed before it are still returned.
            return add;
        }

        internal static float Ehwaz7Bonus(Character attacker)
        {
            try
            {
                // Only tamed attackers with Ehwaz_7_dawny on get the flat 0.10; anything else,
                // including a thrown exception, yields 0.
                if (attacker == null || !attacker.IsTamed() || !On("Ehwaz_7_dawny")) return 0f;
                return MagiaBeltPasFixRules.Ehwaz7Dmg;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaBeltPasFix.Ehwaz7", e);
                return 0f;
            }
        }

        // ---------- cele ----------
        private static bool InOwnKenaz(Player lp)
        {
            try
            {
                long pid = lp.GetPlayerID();
                foreach (var fz in RuneOfKenaz.FireZone.s_all)
                {
                    // A zone counts only if it is active, not dispelling, owned by this player and
                    // contains the player's position; the first match ends the search.
                    if (fz == null || !fz.IsActive || fz.IsDispelling || fz.OwnerPid != pid) continue;
                    if (fz.ContainsPoint(lp.transform.position)) return true;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.InOwnKenaz", e); }
            return false;
        }

        private static bool InOwnTiwaz(Player lp)
        {
            try
            {
                return MagiaSynergy.PointInOwnerTiwaz(lp.GetPlayerID(), lp.transform.position);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.InOwnTiwaz", e); }
            return false;
        }

        private static bool HasTiwazSeal(Character t)
        {
            try
            {
                var sm = t.GetSEMan();
                return sm != null && sm.HaveStatusEffect(RuneOfTiwaz.SE_TiwazSeal.Hash);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.HasSeal", e); return false; }
        }

        private static bool Mannaz5Ok(Player lp, Character target)
        {
            // The squared range avoids a square root per player; 8 m gives 64.
            float r2 = MagiaBeltPasFixRules.Mannaz5Range * MagiaBeltPasFixRules.Mannaz5Range;
            Vector3 p = lp.transform.position;
            bool alone = false;
            // The flag is set as soon as any other living player is within range, and the method
            // returns false when there is none.
            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null || pl == lp || pl.IsDead()) continue;
                if ((pl.transform.position - p).sqrMagnitude <= r2) { alone = true; break; }
            }
            if (!alone) return false;
            try
            {
                var ai = target.GetComponent<MonsterAI>();
                if (ai == null) return false;
                // m_targetCreature is private, so it is read by reflection; the result is true
                // only when the monster targets a player other than the local one.
                var fld = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
                var trg = fld != null ? fld.GetValue(ai) as Character : null;
                return trg is Player tp && tp != lp;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.Mannaz5", e); return false; }
        }

        private static bool MarkActive(Character t)
        {
            try
            {
                var nv = t.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return false;
                // The ZDO id hash keys the local mark cache, the same key ApplyMark writes.
                int hash = nv.GetZDO().m_uid.GetHashCode();
                if (s_markUntil.TryGetValue(hash, out var until) && Time.time < until) return true;
                // Without a live local entry, the expiry stored in the ZDO under mr_pas_m2u is
                // compared with Time.time.
                return nv.GetZDO().GetFloat("mr_pas_m2u", 0f) > Time.time;
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.MarkActive", e); }
            return false;
        }

        // ---------- RPC_Damage ----------
        private static void DamagePre(Character __instance, HitData hit)
        {
            try
            {
                var lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null) return;
                // As a prefix, this shrinks only hits aimed at the local player, and does so
                // before the original damage code runs.
                if (__instance != lp) return;
                if (!On("Algiz_4") || Time.time < s_algizCd) return;
                float incoming = hit.GetTotalDamage();
                if (incoming <= 0.01f) return;
                // Once the cooldown has passed, a spent or never-started shield is refilled to 50
                // points.
                if (s_algizLeft <= 0f) s_algizLeft = 50f;
                // With 60 incoming against 50 left, 10 is taken, 0 is left and broke is set; with
                // 20 incoming, 0 is taken and 30 is left.
                float taken = MagiaBeltPasFixRules.Algiz4Taken(
                    incoming, s_algizLeft, out float left, out bool broke);
                s_algizLeft = left;
                // When the shield absorbed nothing, the hit is left untouched and no proc is
                // spent.
                if (taken >= incoming - 0.001f) return;
                // The whole hit is scaled by the share that gets through, for example 10 / 60 ≈
                // 0.167.
                float mul = incoming > 0.0001f ? taken / incoming : 1f;
                hit.ApplyModifier(mul);
                var e4 = MagiaBeltCatalog.Get("Algiz_4");
                if (e4 != null) MagiaBeltState.TrySpendProcFor(e4, 0f);
                // Breaking the shield, or draining it to exactly zero, starts the 45-second
                // cooldown and clears the pool.
                if (broke || s_algizLeft <= 0f)
                {
                    s_algizCd = Time.time + MagiaBeltPasFixRules.Algiz4Cd;
                    s_algizLeft = 0f;
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.DamagePre", e); }
        }

        private static void DamagePost(Character __instance, HitData hit)
        {
            try
            {
                var lp = Player.m_localPlayer;
                if (lp == null || hit == null || __instance == null) return;
                var attacker = hit.GetAttacker();

                // Thurisaz_1: kto trafi gracza nie z luku ani kuszy, dostaje 12
                if (__instance == lp && On("Thurisaz_1") &&
                    attacker != null && attacker != (Character)lp &&
                    Time.time >= s_thuri1Cd && hit.m_skill != Skills.SkillType.Bows
                    && hit.m_skill != Skills.SkillType.Crossbows)
                {
                    // The 1-second cooldown is set before the 12 damage is dealt; hits with the
                    // bow or crossbow skill type never trigger it.
                    s_thuri1Cd = Time.time + MagiaBeltPasFixRules.Thuri1Cd;
                    TryDamage(attacker, MagiaBeltPasFixRules.Thuri1Dmg, lp);
                }
                // Everything below handles hits dealt by the local player.
                if (attacker != (Character)lp) return;

                // Only living, untamed, non-player targets get the offensive passives.
                if (__instance == lp || __instance.IsDead() || __instance.IsTamed() ||
                    __instance is Player) return;

                // Mannaz_2: znak na celu przez 6s
                if (On("Mannaz_2_dawny"))
                {
                    var mark2 = MagiaBeltCatalog.Get("Mannaz_2");
                    // The mark is applied only when the catalog entry exists and its proc can be
                    // spent.
                    if (mark2 != null && MagiaBeltState.TrySpendProcFor(mark2, 0f))
                        ApplyMark(__instance);
                }

                // Uruz_4: szansa zachwiania rosnie z kolejnymi trafieniami tego samego celu.
                if (On("Uruz_4"))
                {
                    int targetHash = 0;
                    try
                    {
                        var tnv = __instance.GetComponent<ZNetView>();
                        // A target without a valid net view gets hash 0, which never matches, so
                        // its hit count restarts at 1 on every hit.
                        if (tnv != null && tnv.IsValid()) targetHash = tnv.GetZDO().m_uid.GetHashCode();
                    }
                    catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.UruzId", e); }
                    if (targetHash != 0 && targetHash == s_uruzTargetHash) s_uruzHits++;
                    else
                    {
                        s_uruzTargetHash = targetHash;
                        s_uruzHits = 1;
                    }
                    // The chance grows 3% per consecutive hit and caps at 18%: the 2nd hit gives
                    // 6%, and the 6th and every later hit give 18%.
                    float ch = MagiaBeltPasFixRules.Uruz4Chance(s_uruzHits);
                    if (UnityEngine.Random.value < ch)
                    {
                        var u4 = MagiaBeltCatalog.Get("Uruz_4");
                        // A missing catalog entry does not block the stagger; an existing entry
                        // must have its proc spent.
                        if (u4 == null || MagiaBeltState.TrySpendProcFor(u4, 0f))
                        {
                            // The stagger direction points from the player toward the target.
                            try { __instance.Stagger(__instance.transform.position - lp.transform.position); }
                            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.UruzStagger", e); }
                        }
                    }
                }

                // Thurisaz_2: 12% obrazen trafienia w stwory dookola celu (2.5m)
                if (On("Thurisaz_2_dawny"))
                {
                    // The splash is 12% of the total the hit reports after the original method
                    // ran, so 100 dealt gives 12 to each nearby creature.
                    float dealt = hit.GetTotalDamage();
                    float splash = MagiaBeltPasFixRules.Thuri2Splash(dealt);
                    // Splashes of 0.05 or less are skipped without spending a proc.
                    if (splash > 0.05f)
                    {
                        var th2 = MagiaBeltCatalog.Get("Thurisaz_2");
                        if (th2 != null && MagiaBeltState.TrySpendProcFor(th2, 0f))
                        {
                            float r2 = MagiaBeltPasFixRules.Thuri2Range *
                                       MagiaBeltPasFixRules.Thuri2Range;
                            Vector3 epicenter = __instance.transform.position;
                            foreach (var c in Character.GetAllCharacters())
                            {
                                // The struck target, the player, dead and tamed characters, and
                                // other players are excluded.
                                if (c == null || c == __instance || c == (Character)lp || c.IsDead() ||
                                    c.IsTamed() || c is Player) continue;
                                if ((c.transform.position - epicenter).sqrMagnitude > r2) continue;
                                TryDamage(c, splash, lp);
                            }
                        }
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.DamagePost", e); }
        }

        private static void ApplyMark(Character t)
        {
            try
            {
                var nv = t.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return;
                // The mark lasts 6 seconds of local Time.time.
                float mkUntil = Time.time + MagiaBeltPasFixRules.Mannaz2Sec;
                int hash = nv.GetZDO().m_uid.GetHashCode();
                s_markUntil[hash] = mkUntil;
                // Only the owner of the net view writes the ZDO, storing the marking player's id
                // and the expiry; other clients still keep the local cache entry.
                if (nv.IsOwner())
                {
                    nv.GetZDO().Set("mr_pas_m2", Player.m_localPlayer.GetPlayerID());
                    nv.GetZDO().Set("mr_pas_m2u", mkUntil);
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.ApplyMark", e); }
        }

        // ---------- Thurisaz_4 ----------
        private static void BlockPost(Humanoid __instance, HitData hit, Character attacker, bool __result)
        {
            try
            {
                var lp = Player.m_localPlayer;
                // Any successful block by the local player is reported for the Tiwaz kontra,
                // whether or not Thurisaz_4 is on.
                if (__result && lp != null && __instance == lp) MagiaBeltPas684.TiwazOnBlock();
                if (!__result || lp == null || __instance != lp || !On("Thurisaz_4")) return;
                if (attacker == null || Time.time < s_thuri4Cd) return;
                // 35% of the blocked hit's total goes back to the attacker: 50 blocked returns
                // 17.5. A null hit gives 0 and stops at the next check.
                float back = MagiaBeltPasFixRules.Thuri4Return(hit != null ? hit.GetTotalDamage() : 0f);
                if (back < 0.05f) return;
                var def = MagiaBeltCatalog.Get("Thurisaz_4");
                // The 4-second cooldown starts only after the proc is spent, so a refused proc
                // leaves the passive ready.
                if (def != null && !MagiaBeltState.TrySpendProcFor(def, 0f)) return;
                s_thuri4Cd = Time.time + MagiaBeltPasFixRules.Thuri4Cd;
                TryDamage(attacker, back, lp);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.BlockPost", e); }
        }

        // ---------- Stagger: Dance_8 ----------
        private static void StaggerPost(Character __instance)
        {
            try
            {
                var lp = Player.m_localPlayer;
                // Only the local player's own stagger triggers the pushback.
                if (lp == null || __instance != lp || !On("Dance_8_dawny")) return;
                if (Time.time < s_danceCd) return;
                var def = MagiaBeltCatalog.Get("Dance_8");
                if (def != null && !MagiaBeltState.TrySpendProcFor(def, 0f)) return;
                s_danceCd = Time.time + MagiaBeltPasFixRules.Dance8Cd;

                float r2 = MagiaBeltPasFixRules.Dance8Radius * MagiaBeltPasFixRules.Dance8Radius;
                Vector3 c = lp.transform.position;
                foreach (var n in Character.GetAllCharacters())
                {
                    if (n == null || n == lp || n.IsDead() || n.IsTamed() || n is Player) continue;
                    Vector3 d = n.transform.position - c;
                    // Characters at the player's exact position are skipped, because their
                    // direction cannot be normalized.
                    if (d.sqrMagnitude > r2 || d.sqrMagnitude < 0.0001f) continue;
                    // Each push is wrapped separately, so one failing character does not stop the
                    // rest.
                    try { n.ApplyPushback(d.normalized, MagiaBeltPasFixRules.Dance8Force); }
                    catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.DancePush", e); }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.StaggerPost", e); }
        }

        // ---------- ModifyRunStaminaDrain: Raidho_1 ----------
        private static void RunStamPost(SEMan __instance, ref float drain)
        {
            try
            {
                var lp = Player.m_localPlayer;
                // The postfix runs for every SEMan; comparing against the local player's SEMan
                // limits it to that player.
                if (lp == null || lp.GetSEMan() != __instance || !On("Raidho_1_dawny")) return;
                float weight = lp.GetInventory() != null ? lp.GetInventory().GetTotalWeight() : 0f;
                float maxC = lp.GetMaxCarryWeight();
                bool run = false;
                try { run = lp.IsRunning(); }
                catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.IsRunning", e); }
                // Running with more than half of max carry weight cuts the drain by 15%: a load of
                // 60 of 100 qualifies and a drain of 10 becomes 8.5, while 40 of 100 does not
                // qualify.
                if (MagiaBeltPasFixRules.Raidho1Active(weight, maxC, run))
                    drain *= MagiaBeltPasFixRules.Raidho1StamMul(true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.RunStam", e); }
        }

        // ---------- Shelter_6: opieka ----------
        private static void TickShelter6(Player lp)
        {
            if (!On("Shelter_6_dawny")) return;
            // The repair pass runs at most once every 10 seconds of game time.
            if (Time.time < s_shelter6At) return;
            s_shelter6At = Time.time + MagiaBeltPasFixRules.Shelter6Period;
            float r2 = MagiaBeltPasFixRules.Shelter6Range * MagiaBeltPasFixRules.Shelter6Range;
            Vector3 p = lp.transform.position;
            long pid = lp.GetPlayerID();
            // The structure list follows unscaled time, so its 2-second refresh runs independently
            // of the repair timer.
            if (s_wntCache == null || Time.unscaledTime >= s_wntCacheAt)
            {
                s_wntCacheAt = Time.unscaledTime + 2f;
                s_wntCache = MagiaPasWntList818.All();
            }
            WearNTear[] wnts = s_wntCache;
            if (wnts == null) return;
            for (int i = 0; i < wnts.Length; i++)
            {
                var w = wnts[i];
                if (w == null) continue;
                try
                {
                    var piece = w.GetComponent<Piece>();
                    // Only pieces built by this player and within 15 m are considered.
                    if (piece == null || piece.GetCreator() != pid) continue;
                    if ((w.transform.position - p).sqrMagnitude > r2) continue;
                    var zn = w.GetComponent<ZNetView>();
                    // Health is stored in the ZDO, so only pieces whose net view this client owns
                    // are written.
                    if (zn == null || !zn.IsValid() || !zn.IsOwner()) continue;
                    float max = w.m_health;
                    // A missing health value reads as full, so such pieces are skipped.
                    float cur = zn.GetZDO().GetFloat(ZDOVars.s_health, max);
                    if (cur >= max - 0.01f) continue;
                    // Each pass adds 1 health, capped at the piece's maximum.
                    zn.GetZDO().Set(ZDOVars.s_health, Mathf.Min(max, cur + MagiaBeltPasFixRules.Shelter6Heal));
                }
                catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.Shelter6", e); }
            }
        }

        private static void TryDamage(Character t, float dmg, Player from)
        {
            // Null targets and non-positive damage are ignored.
            if (t == null || dmg <= 0f) return;
            try
            {
                HitData hit = new HitData();
                // The amount goes into the generic damage slot, with the local player as attacker
                // and the direction running from the player to the target.
                hit.m_damage.m_damage = dmg;
                hit.SetAttacker(from);
                hit.m_point = t.GetCenterPoint();
                hit.m_dir = (t.transform.position - from.transform.position).normalized;
                t.Damage(hit);
            }
            catch (Exception e) { MagiaLog.Site("MagiaBeltPasFix.TryDamage", e); }
        }
    }

    /// <summary>Lista WearNTear z prywatnego pola s_allInstances (AccessTools), inaczej FindObjectsOfType.</summary>
    internal static class MagiaPasWntList818
    {
        /// <summary>
        /// The reflected handle for the private instance list is looked up only once, as s_tried
        /// records.
        /// </summary>
        private static System.Reflection.FieldInfo s_f;
        private static bool s_tried;

        internal static WearNTear[] All()
        {
            try
            {
                if (!s_tried)
                {
                    s_tried = true;
                    s_f = HarmonyLib.AccessTools.Field(typeof(WearNTear), "s_allInstances");
                }
                // The live list is copied to an array, so callers iterate over a snapshot.
                if (s_f != null && s_f.GetValue(null) is List<WearNTear> list) return list.ToArray();
            }
            catch (Exception e) { MagiaLog.Site("MagiaPasWntList818.All", e); }
            // If the field is absent, holds something other than a List<WearNTear>, or reading it
            // throws, a scene-wide search is used instead.
            return UnityEngine.Object.FindObjectsOfType<WearNTear>();
        }
    }

    /// <summary>Czyste reguly Kroku 818 — bez Unity.</summary>
    internal static class MagiaBeltPasFixRules
    {
        internal const float Dance8Radius = 5f;
        internal const float Dance8Cd = 8f;
        internal const float Dance8Force = 25f;
        internal const float Shelter3FrostCut = 0.30f;
        internal const float Shelter6Range = 15f;
        internal const float Shelter6Heal = 1f;
        internal const float Shelter6Period = 10f;
        internal const float Raidho1CarryFrac = 0.50f;
        internal const float Raidho1StamCut = 0.15f;
        internal const float Tiwaz7Dmg = 0.15f;
        internal const float Mannaz2Dmg = 0.12f;
        internal const float Mannaz2Sec = 6f;
        internal const float Mannaz5Range = 8f;
        internal const float Mannaz5Dmg = 0.05f;
        internal const float Kenaz4Fire = 0.15f;
        internal const float Algiz4Absorb = 50f;
        internal const float Algiz4Cd = 45f;
        internal const float Uruz4Step = 0.03f;
        internal const float Uruz4Cap = 0.18f;
        internal const float Thuri1Dmg = 12f;
        internal const float Thuri1Cd = 1f;
        internal const float Thuri2Pct = 0.12f;
        internal const float Thuri2Range = 2.5f;
        internal const float Thuri4Pct = 0.35f;
        internal const float Thuri4Cd = 4f;
        internal const float Ehwaz7Dmg = 0.10f;

        internal static float Uruz4Chance(int hitsOnSame)
        {
            // Zero or negative hit counts give no chance.
            if (hitsOnSame < 1) return 0f;
            float c = Uruz4Step * hitsOnSame;
            return c > Uruz4Cap ? Uruz4Cap : c;
        }
        internal static bool Raidho1Active(float weight, float maxCarry, bool running)
        {
            // Carry must exceed half the maximum, so exactly 50% is inactive; a max carry of 0.001
            // or less never activates.
            return running && maxCarry > 0.001f && (weight / maxCarry) > Raidho1CarryFrac;
        }
        internal static float Raidho1StamMul(bool active) => active ? (1f - Raidho1StamCut) : 1f;
        /// <summary>
        /// The 0.30 frost cut gives a 0.70 multiplier when on.
        /// </summary>
        internal static float Shelter3Mul(bool on) => on ? (1f - Shelter3FrostCut) : 1f;

        /// <summary>
        /// Tarcza pochlania obrazenia do wyczerpania puli; nadmiar przechodzi,
        /// a przebicie tarczy ustawia broke.
        /// </summary>
        internal static float Algiz4Taken(float incoming, float absorbLeft,
                                          out float leftAfter, out bool broke)
        {
            broke = false;
            leftAfter = absorbLeft;
            // An empty shield or a non-positive hit passes the incoming value through and leaves
            // the pool unchanged.
            if (absorbLeft <= 0f || incoming <= 0f) return incoming;
            // A hit that fits in the pool is fully absorbed; one that empties the pool exactly
            // does not count as broken.
            if (incoming <= absorbLeft)
            {
                leftAfter = absorbLeft - incoming;
                return 0f;
            }
            // Only the overflow past the pool gets through.
            float taken = incoming - absorbLeft;
            leftAfter = 0f;
            broke = true;
            return taken;
        }
        internal static float Thuri2Splash(float dealt) => dealt * Thuri2Pct;
        internal static float Thuri4Return(float blocked) => blocked * Thuri4Pct;

        /// <summary>
        /// Runs each rule on fixed inputs. It returns false with a short tag naming the first
        /// failing check, or true with a null detail.
        /// </summary>
        internal static bool SelfTest(out string detail)
        {
            if (Math.Abs(Uruz4Chance(1) - Uruz4Step) > 1e-5f) { detail = "uruz1"; return false; }
            if (Math.Abs(Uruz4Chance(10) - Uruz4Cap) > 1e-5f) { detail = "uruz cap"; return false; }
            if (!Raidho1Active(60f, 100f, true) || Raidho1Active(40f, 100f, true))
            { detail = "raidho carry"; return false; }
            if (Math.Abs(Raidho1StamMul(true) - 0.85f) > 1e-5f) { detail = "raidho stam"; return false; }
            if (Math.Abs(Shelter3Mul(true) - 0.70f) > 1e-5f) { detail = "shelter3"; return false; }
            float abs; bool brk;
            if (Math.Abs(Algiz4Taken(20f, Algiz4Absorb, out abs, out brk)) > 1e-5f
                || Math.Abs(abs - 30f) > 1e-5f || brk) { detail = "algiz absorb"; return false; }
            if (Math.Abs(Algiz4Taken(60f, Algiz4Absorb, out abs, out brk) - 10f) > 1e-5f
                || abs > 1e-5f || !brk) { detail = "algiz break"; return false; }
            // 100 dealt times 0.12 gives 12, the same value as Thuri1Dmg.
            if (Math.Abs(Thuri2Splash(100f) - Thuri1Dmg) > 1e-5f) { detail = "thuri2"; return false; }
            // Thuri4Return(50) = 50 × 0.35 = 17.5.
            if (Math.Abs(Thuri4Return(Algiz4Absorb) - 17.5f) > 1e-5f) { detail = "thuri4"; return false; }
            detail = null;
            return true;
        }
    }
}

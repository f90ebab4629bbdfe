/*
 * Turns rune projectile and beam impacts into game HitData and applies it to trees, logs,
 * destructibles, mine rocks, spawners and world-placed building pieces, harvesting pickables on
 * the way. The caster-taking entry points act only for the local player. HitNear picks the single
 * nearest target in a sphere, HitAlong damages every target in a capsule, and HitSpawnersBudgeted
 * damages spawners in a sphere up to a hit budget. Each entry point resolves colliders up their
 * parents to a target and skips pieces with a nonzero creator. ForDest, Build, BuildRock and
 * BuildSpawner then choose the damage type and tool tier. A caller-owned set of instance IDs lets
 * a multi-step spell hit each object once, and the static Hits and Harvests counters grow with
 * every applied hit or pick.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaWorldHit
    {
        /// <summary>Mnożnik obrażeń budowli z kamienia.</summary>
        internal const float StoneMul = 0.5f;
        internal const float ImpactRadius = 0.8f;

        /// <summary>
        /// Shared by every overlap query here; a query returns at most 48 colliders and overwrites
        /// what the previous one left, so each loop reads it fully before the next query.
        /// </summary>
        private static readonly Collider[] s_buf = new Collider[48];
        /// <summary>
        /// Cached layer mask, filled lazily by HitAlong and HitNear; 0 means it has not been
        /// computed yet.
        /// </summary>
        private static int s_mask;
        /// <summary>
        /// Counts every applied damage call and every harvest; Harvests counts picks only.
        /// </summary>
        internal static int Hits;
        internal static ConfigEntry<bool> RockCfg;
        internal const float RockMul = 0.5f;
        internal static int Harvests;

        /// <summary>
        /// Allows targets with no Piece or with creator 0, i.e. not placed by a player; hasPiece
        /// true with creator 123 gives false.
        /// </summary>
        internal static bool PieceAllowed(bool hasPiece, long creator)
        {
            return !hasPiece || creator == 0;
        }

        /// <summary>
        /// False until BindRock has run, so pickaxe routing stays off before config binding.
        /// </summary>
        internal static bool RockOn
        {
            get { return RockCfg != null && RockCfg.Value; }
        }

        internal static void BindRock(ConfigFile cfg)
        {
            // Admin-only synchronized setting, default true; RockOn reads it on every hit, so
            // toggling takes effect immediately.
            RockCfg = cfg.Bind("0 - Ksiega Run (synchronizowane)", "SkalyKilofV1", true,
                new ConfigDescription(
                    "0.40.304: pociski i strumienie run biją skały, które w grze są Destructible z odpornością na rąbanie (giganckie kości, mózg, czaszka, ramię, klify Mglistych i Popielnych Ziem, skały Dalekiej Północy), KILOFEM z poziomem narzędzia z poziomu runy (obrażenia świata × 50%, jak skały do kopania), zamiast bezskutecznym rąbaniem. Obiekty wymagające wyższego poziomu narzędzia (mury Fortecy, poziom 5) zostają nietykalne. Domyślnie włączony; wyłączony = jak do 0.40.303.",
                    null, new ConfigurationManagerAttributes {IsAdminOnly = true}));
        }

        static string Nm(Component c)
        {
            // Used only for log text and throttle keys, so null or any exception yields "?"
            // instead of breaking the hit.
            try { return c != null ? Utils.GetPrefabName(c.gameObject) : "?"; }
            catch (Exception e) { MagiaLog.Site("MagiaWorldHit.Nm", e); return "?"; }
        }

        static void Note(string key, string msg)
        {
            // The throttle key includes a per-prefab suffix from callers, so each prefab logs at
            // most once per 3 seconds at Debug level.
            MagiaLog.Throttled("swiat-" + key, "Świat: " + msg, 3f, BepInEx.Logging.LogLevel.Debug);
        }

        internal static bool IsStone(WearNTear.MaterialType m)
        {
            // Stone, Marble and Ancient materials all count as stone for the damage halving.
            return m == WearNTear.MaterialType.Stone || m == WearNTear.MaterialType.Marble
                || m == WearNTear.MaterialType.Ancient;
        }

        /// <summary>Budowle z kamienia dostają 50% obrażeń.</summary>
        internal static float PieceDamage(float dmg, WearNTear.MaterialType m)
        {
            // Example: 40 damage on Marble gives 40 × 0.5 = 20; Wood keeps 40.
            return IsStone(m) ? dmg * MagiaWorldHit.StoneMul : dmg;
        }

        /// <summary>Trafienie: obuch dla budowli, rąbanie dla reszty; poziom narzędzia wprost z runy (0–10).</summary>
        internal static HitData Build(float dmg, bool piece, int tier, Vector3 point, Vector3 dir, Character attacker)
        {
            // Exactly one damage type is filled: blunt for building pieces, chop for everything
            // else.
            HitData h = new HitData();
            if (piece)
            {
                h.m_damage.m_blunt = dmg;
            }
            else
            {
                h.m_damage.m_chop = dmg;
            }
            // Tier is clamped before the short cast: 12 becomes 10, -3 becomes 0.
            h.m_toolTier = (short)Mathf.Clamp(tier, 0, 10);
            h.m_point = point;
            // A direction with length of 0.01 or less is replaced by forward, so a zero vector is
            // never normalized.
            h.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            h.m_hitType = HitData.HitType.PlayerHit;
            if (attacker != null)
            {
                h.SetAttacker(attacker);
            }
            return h;
        }

        private static int Mask()
        {
            // Layer names are resolved on each call; HitAlong and HitNear cache the result in
            // s_mask.
            return LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                "piece_nonsolid", "character", "character_net", "character_noenv", "hitbox");
        }

        internal static bool IsSpawner(Component d)
        {
            Destructible dest = d as Destructible;
            if (dest == null)
            {
                return false;
            }
            // A Destructible counts as a spawner if a SpawnArea sits on it or any child (inactive
            // included) or any parent, or if its destructible type is Character.
            return dest.GetComponentInChildren<SpawnArea>(true) != null
                || dest.GetComponentInParent<SpawnArea>() != null
                || dest.m_destructibleType == DestructibleType.Character;
        }

        static int Rank(HitData.DamageModifier m)
        {
            // Higher rank means the modifier lets more damage through; Resistant and VeryResistant
            // share rank 1, and every other value ranks 0.
            switch (m)
            {
                case HitData.DamageModifier.VeryWeak:
                    return 5;

                case HitData.DamageModifier.Weak:
                    return 4;

                case HitData.DamageModifier.Normal:
                    return 3;

                case HitData.DamageModifier.SlightlyResistant:
                    return 2;

                case HitData.DamageModifier.Resistant:
                    return 1;

                case HitData.DamageModifier.VeryResistant:
                    return 1;

                default:
                    return 0;
            }
        }

        internal static int SpawnerType(HitData.DamageModifiers m)
        {
            // Array order fixes the returned index: 0 blunt, 1 pierce, 2 slash, 3 fire, 4 pickaxe.
            HitData.DamageModifier[] v = new HitData.DamageModifier[]
                { m.m_blunt, m.m_pierce, m.m_slash, m.m_fire, m.m_pickaxe };
            int best = 0;
            int rank = -1;
            for (int i = 0; i < v.Length; i++)
            {
                int r = Rank(v[i]);
                // Strict comparison keeps the earliest index on ties. Example: blunt Normal (3),
                // pierce Weak (4), slash Weak (4) gives 1. All ranking 0 gives 0, blunt.
                if (r > rank)
                {
                    rank = r;
                    best = i;
                }
            }
            return best;
        }

        internal static HitData BuildSpawner(Destructible d, float dmg, int tier, Vector3 point, Vector3 dir, Character attacker)
        {
            // The tier is raised to the spawner's minimum so the rune level never blocks it: rune
            // tier 2 with minimum 4 gives 4, later clamped to 10 by Build.
            HitData h = MagiaWorldHit.Build(0f, false, Mathf.Max(tier, d != null ? d.m_minToolTier : 0), point, dir, attacker);
            h.m_damage.m_chop = 0f;
            // A null Destructible falls through to type 0, so the damage is blunt.
            int t = d != null ? MagiaWorldHit.SpawnerType(d.m_damages) : 0;
            if (t == 1)
            {
                h.m_damage.m_pierce = dmg;
            }
            else if (t == 2)
            {
                h.m_damage.m_slash = dmg;
            }
            else if (t == 3)
            {
                h.m_damage.m_fire = dmg;
            }
            else if (t == 4)
            {
                h.m_damage.m_pickaxe = dmg;
            }
            else
            {
                h.m_damage.m_blunt = dmg;
            }
            return h;
        }

        static HitData ForDest(Component d, float dmg, int tier, Vector3 pt, Vector3 dir, Character attacker)
        {
            // Non-spawners take a pickaxe hit when RockHitRules.UsePickaxe accepts the RockOn flag
            // and the chop and pickaxe modifiers as ints, otherwise a chop hit. Spawners take
            // their weakest damage type.
            if (!MagiaWorldHit.IsSpawner(d))
            {
                Destructible plain = d as Destructible;
                if (plain != null && RockHitRules.UsePickaxe(MagiaWorldHit.RockOn, (int)plain.m_damages.m_chop,
                    (int)plain.m_damages.m_pickaxe))
                {
                    Note("kilof" + Nm(d), "skała " + Nm(d) + " (rąbanie Immune): kilof, poziom narzędzia " + tier + " (min " + plain.m_minToolTier + ")");
                    return MagiaWorldHit.BuildRock(dmg, tier, pt, dir, attacker);
                }
                return MagiaWorldHit.Build(dmg, false, tier, pt, dir, attacker);
            }
            // IsSpawner returns true only for a Destructible, so this cast holds.
            Destructible sp = (Destructible)d;
            Note("sp" + Nm(d), "gniazdo " + Nm(d) + ": dmg " + dmg.ToString("0.0") + ", typ " + SpawnerType(sp.m_damages) + " (0 obuch,1 kłucie,2 cięcie,3 ogień,4 kilof), tier " + Mathf.Max(tier, sp.m_minToolTier) + " (min " + sp.m_minToolTier + ")");
            return MagiaWorldHit.BuildSpawner(sp, dmg, tier, pt, dir, attacker);
        }

        /// <summary>Obrażenia wszystkich gniazd w promieniu, bez limitu trafień.</summary>
        internal static int HitSpawners(Vector3 center, float radius, float dmg, Character attacker)
        {
            // int.MaxValue serves as an unlimited budget.
            return HitSpawnersBudgeted(center, radius, dmg, attacker, int.MaxValue);
        }

        /// <summary>
        /// Obrażenia gniazd w promieniu, najwyżej <paramref name="maxHits"/>; kolejność =
        /// kolejność detektora, limit 0 lub mniej = nic.
        /// </summary>
        internal static int HitSpawnersBudgeted(Vector3 center, float radius, float dmg, Character attacker, int maxHits)
        {
            // Damage below 0.05, a non-positive radius or a non-positive budget does nothing.
            if (dmg < 0.05f || radius <= 0f || maxHits <= 0)
            {
                return 0;
            }
            int n = Physics.OverlapSphereNonAlloc(center, radius, s_buf, Mask(), QueryTriggerInteraction.Ignore);
            // Keyed by the Destructible's instance ID, so several colliders of one spawner cost
            // one hit.
            HashSet<int> done = new HashSet<int>();
            int hit = 0;
            for (int i = 0; i < n; i++)
            {
                Collider c = s_buf[i];
                if (c == null)
                {
                    continue;
                }
                // Tier 0 is passed below; BuildSpawner raises it to the spawner's minimum tool
                // tier.
                Destructible d = c.GetComponentInParent<Destructible>();
                if (d == null || !IsSpawner(d))
                {
                    continue;
                }
                Piece pc = c.GetComponentInParent<Piece>();
                // Player-built pieces are left untouched even when they hold a spawner.
                if (pc != null && pc.GetCreator() != 0L)
                {
                    continue; // budowla gracza — nie ruszamy
                }
                if (!done.Add(d.GetInstanceID()))
                {
                    continue;
                }
                ((IDestructible)d).Damage(ForDest(d, dmg, 0, c.bounds.ClosestPoint(center), Vector3.down, attacker));
                MagiaWorldHit.Hits++;
                // The budget counts distinct spawners damaged: with maxHits 2 the loop stops right
                // after the second.
                if (++hit >= maxHits)
                {
                    break;
                }
            }
            return hit;
        }

        /// <summary>Trafienie kilofem: obrażenia × <see cref="RockMul"/>, bez rąbania.</summary>
        internal static HitData BuildRock(float dmg, int tier, Vector3 point, Vector3 dir, Character attacker)
        {
            // Tier is kept as given; 30 damage becomes 30 × 0.5 = 15 pickaxe with no chop.
            HitData h = Build(0f, false, tier, point, dir, attacker);
            h.m_damage.m_chop = 0f;
            h.m_damage.m_pickaxe = dmg * RockMul;
            return h;
        }

        internal static int TierFor(MagiaRuneId rune)
        {
            int lvl = 1;
            // Falls back to level 1 if the unlock lookup throws; the level is clamped to 1–4
            // before ToolTierFor maps it to a tool tier.
            try { lvl = Mathf.Clamp(MagiaBookState.GetUnlock(rune), 1, 4); }
            catch (Exception e) { MagiaLog.Site("MagiaWorldHit.TierFor", e); }
            return RuneOfThurisaz.ThurisazTrees.ToolTierFor(lvl);
        }

        internal static bool HitNear(Vector3 point, float radius, float dmg, Vector3 dir, Player caster, int tier)
        {
            // A null set disables harvesting, plant filtering and repeat protection in HitNear.
            return MagiaWorldHit.HitNear(point, radius, dmg, dir, caster, tier, null);
        }

        /// <summary>Pickable (plony, krzewy, paprocie): zbiór jak ręką gracza, bez roślin posadzonych przez gracza.</summary>
        internal static bool TryHarvest(Pickable pk, Player caster)
        {
            // Plants placed by a player are excluded by default.
            return MagiaWorldHit.TryHarvest(pk, caster, false);
        }

        /// <summary>Zbiór jak ręką gracza; <paramref name="plantedOk"/> dopuszcza rośliny posadzone przez gracza.</summary>
        internal static bool TryHarvest(Pickable pk, Player caster, bool plantedOk)
        {
            try
            {
                // Only the local player's casts harvest.
                if (pk == null || caster == null || caster != Player.m_localPlayer)
                {
                    return false;
                }
                // Pickable state, wildness (positive aggravate range) and player-planted status
                // (nonzero creator) go to DecidePlanted; only an Act.Harvest decision proceeds.
                bool canPick = pk.CanBePicked() && !pk.GetPicked();
                bool wild = pk.m_aggravateRange > 0f;
                Piece pc = pk.GetComponentInParent<Piece>();
                bool planted = pc != null && pc.GetCreator() != 0L;
                if (MagiaHarvestRules.DecidePlanted(true, canPick, wild, planted, plantedOk)
                    != MagiaHarvestRules.Act.Harvest)
                {
                    return false;
                }
                // Uses the same interaction as a manual pick by the caster.
                pk.Interact(caster, false, false);
                MagiaWorldHit.Hits++;
                MagiaWorldHit.Harvests++;
                Note("zbior" + Nm(pk), "Laguz zebrał " + Nm(pk) + " jak ręka (RPC_Pick do właściciela ZDO, dropy tworzy właściciel)");
                return true;
            }
            catch (Exception e)
            {
                MagiaLog.Site("MagiaWorldHit.TryHarvest", e);
                return false;
            }
        }

        internal static void DamageTarget(Component d, float dmg, int tier, Vector3 point, Vector3 dir, Player caster)
        {
            // Ignores null targets and casters other than the local player; the type of hit comes
            // from ForDest.
            if (d == null || caster == null || caster != Player.m_localPlayer)
            {
                return;
            }
            ((IDestructible)d).Damage(ForDest(d, dmg, tier, point, dir, caster));
            Hits++;
        }

        internal static int HitAlong(Vector3 from, Vector3 to, float radius, float dmg, Vector3 dir, Player caster, int tier, HashSet<int> done)
        {
            // Unlike HitNear, a repeat-protection set is required here; without one nothing is
            // hit.
            if (caster == null || caster != Player.m_localPlayer || dmg < 0.05f || done == null)
            {
                return 0;
            }
            if (s_mask == 0) s_mask = Mask();
            // The capsule runs from start to end point, so everything along the segment is
            // considered, not just the nearest object.
            int n = Physics.OverlapCapsuleNonAlloc(from, to, radius, s_buf, s_mask, QueryTriggerInteraction.Ignore);
            int hit = 0;
            for (int i = 0; i < n; i++)
            {
                Collider c = s_buf[i]; if (c == null) continue;
                // Pickables come first; one already in the set is skipped, and one that fails to
                // harvest falls through to the damage lookup on the same collider.
                Pickable pk = c.GetComponentInParent<Pickable>();
                if (pk != null)
                {
                    if (done.Contains(pk.GetInstanceID())) { continue; }
                    if (TryHarvest(pk, caster)) { done.Add(pk.GetInstanceID()); hit++; continue; }
                }
                // Lookup order is TreeBase, then TreeLog, then Destructible; mine rocks and
                // building pieces are not targeted along a line.
                Component d = c.GetComponentInParent<TreeBase>();
                if (d == null) d = c.GetComponentInParent<TreeLog>();
                if (d == null) d = c.GetComponentInParent<Destructible>();
                if (d != null)
                {
                    Piece pcP = c.GetComponentInParent<Piece>();
                    if (pcP != null && pcP.GetCreator() != 0L) { continue; } // budowla gracza — jak osobny hit
                    // Only the first sighting of an object across the whole set damages it; the
                    // hit point is the bounds point closest to the line's start.
                    if (PassOnce(done, d.GetInstanceID()))
                    {
                        ((IDestructible)d).Damage(ForDest(d, dmg, tier, c.bounds.ClosestPoint(from), dir, caster));
                        MagiaWorldHit.Hits++; hit++;
                    }
                    continue;
                }
            }
            return hit;
        }

        /// <summary>
        /// False for a null set or an ID already present, so callers treat false as "already hit".
        /// </summary>
        internal static bool PassOnce(HashSet<int> done, int id) { return done != null && done.Add(id); }

        internal static bool HitNear(Vector3 point, float radius, float dmg, Vector3 dir, Player caster, int tier, HashSet<int> done)
        {
            // Defaults: plants may be damaged and player-planted crops are not harvested.
            return MagiaWorldHit.HitNear(point, radius, dmg, dir, caster, tier, done, false);
        }

        internal static bool HitNear(Vector3 point, float radius, float dmg, Vector3 dir, Player caster, int tier, HashSet<int> done, bool keepPlants)
        {
            return MagiaWorldHit.HitNear(point, radius, dmg, dir, caster, tier, done, keepPlants, false);
        }

        internal static bool HitNear(Vector3 point, float radius, float dmg, Vector3 dir, Player caster, int tier, HashSet<int> done, bool keepPlants, bool plantedOk)
        {
            // Returns false without a target test when the caster is not local or damage is below
            // 0.05.
            if (caster == null || caster != Player.m_localPlayer || dmg < 0.05f) return false;
            if (s_mask == 0) s_mask = Mask();
            int n = Physics.OverlapSphereNonAlloc(point, radius, s_buf, s_mask, QueryTriggerInteraction.Ignore);
            // Tracks the single nearest candidate by squared distance from the point to each
            // collider's bounds.
            IDestructible best = null; WearNTear bestPiece = null; bool bestRock = false; Vector3 bestPt = point; float bestD2 = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                Collider c = s_buf[i]; if (c == null) continue;
                // Harvesting and plant protection run only when a set is given; every harvestable
                // pickable in range is picked, not just the nearest.
                if (done != null)
                {
                    Pickable pk = c.GetComponentInParent<Pickable>();
                    if (pk != null)
                    {
                        if (done.Contains(pk.GetInstanceID())) continue;
                        if (TryHarvest(pk, caster, plantedOk)) { done.Add(pk.GetInstanceID()); continue; }
                        // With keepPlants, an unharvested pickable or any Plant never becomes a
                        // damage target.
                        if (keepPlants) continue;
                    }
                    if (keepPlants && c.GetComponentInParent<Plant>() != null) continue;
                }
                WearNTear wnt = null;
                IDestructible cand = c.GetComponentInParent<TreeBase>() as IDestructible;
                if (cand == null) cand = c.GetComponentInParent<TreeLog>() as IDestructible;
                if (cand == null) cand = c.GetComponentInParent<Destructible>() as IDestructible;
                /* MineRock/MineRock5 (skały do kopania): sprawdzane po Destructible,
                   bite kilofem. */
                bool rock = false;
                // Mine rocks are tried only after the other types, and the flag later routes them
                // to BuildRock.
                if (cand == null) { MineRock5 mr = c.GetComponentInParent<MineRock5>(); if (mr != null) { cand = mr; rock = true; } }
                if (cand == null) { MineRock mr = c.GetComponentInParent<MineRock>(); if (mr != null) { cand = mr; rock = true; } }
                if (cand != null)
                {
                    /* Budowle gracza (własny creator) omijamy zarówno
                       w skałach, jak drewnianych — ściany, dachy, drzwi, stoły, pochodnie. */
                    Piece pcheck = c.GetComponentInParent<Piece>();
                    // Player-placed objects are skipped whatever their material.
                    if (pcheck != null && pcheck.GetCreator() != 0L) { Note("gr" + Nm(pcheck), "pominięto " + Nm(pcheck) + ": postawione przez gracza"); continue; }
                }
                if (cand == null)
                {
                    // A WearNTear is considered only when no other target type matched, and only
                    // if PieceAllowed accepts its Piece.
                    wnt = c.GetComponentInParent<WearNTear>();
                    if (wnt == null) continue;
                    Piece p = wnt.GetComponentInParent<Piece>();
                    if (!MagiaWorldHit.PieceAllowed(p != null, p != null ? p.GetCreator() : -1L)) { Note("gr" + Nm(wnt), "pominięto " + Nm(wnt) + ": budowla gracza"); continue; }
                    cand = wnt;
                }
                Vector3 cp = c.bounds.ClosestPoint(point); float d2 = (cp - point).sqrMagnitude;
                // Strict comparison keeps the earlier collider on equal distance.
                if (d2 < bestD2) { bestD2 = d2; best = cand; bestPiece = wnt; bestPt = cp; bestRock = rock; }
            }
            if (best == null) { Note("brak", "brak celu w " + radius.ToString("0.0") + " m (zderzaczy " + n + ")"); return false; }
            // Pieces are exempt from repeat protection and can be hit again on every call; all
            // other targets are hit once per set.
            if (done != null && bestPiece == null && !PassOnce(done, ((Component)best).GetInstanceID())) return false;
            // Rocks skip ForDest and the stone halving and always take a halved pickaxe hit.
            if (bestRock) { best.Damage(BuildRock(dmg, tier, bestPt, dir, caster)); MagiaWorldHit.Hits++; return true; }
            // Only building pieces get the stone halving, e.g. 40 on Stone becomes 20.
            float dmgEff = bestPiece != null ? PieceDamage(dmg, bestPiece.m_materialType) : dmg;
            Note("hit" + Nm((Component)best), "trafiono " + Nm((Component)best) + " (" + (bestPiece != null ? ("WNT " + bestPiece.m_materialType + ", Piece " + (bestPiece.GetComponentInParent<Piece>() != null ? "tak" : "brak") + ", minTier " + bestPiece.m_minToolTier) : "Destr") + "), dmg " + dmgEff.ToString("0.0") + ", tier " + tier);
            // Pieces take blunt damage through Build; everything else goes through ForDest for
            // chop, pickaxe or spawner routing.
            best.Damage(bestPiece != null
                        ? MagiaWorldHit.Build(dmgEff, true, tier, bestPt, dir, caster)
                        : MagiaWorldHit.ForDest((Component)(object)best, dmgEff, tier, bestPt, dir, caster));
            MagiaWorldHit.Hits++; return true;
        }
    }
}

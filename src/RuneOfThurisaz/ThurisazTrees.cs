/*
 * Deals chop damage from a spell to the tree nearest a point, and supplies the tool tier that hit
 * carries. ToolTierFor caches tiers read from the four axe prefabs once ObjectDB exists, keeping
 * fixed per-level values before that or when a prefab has no ItemDrop. HitNearest gathers
 * colliders in a sphere into a shared buffer and keeps the tree, log or tree-type destructible
 * whose collider bounds lie closest to the point. It scales damage by level, charge and
 * multiplier, then applies one PlayerHit attributed to the mage.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfThurisaz
{
    // --- wycinka drzew -----------------------------------------------------------------------
    // Tier narzedzia wg poziomu, odczytany z prefabow siekier (z wartosciami zapasowymi).
    internal static class ThurisazTrees
    {
        /// <summary>
        /// Set once the lookup has run with ObjectDB present, so later calls never read the prefabs
        /// again, even if a lookup failed.
        /// </summary>
        private static bool s_tiersResolved;
        private static int s_mask;
        /// <summary>
        /// Shared across calls, so at most 32 colliders are examined; any extra overlaps are
        /// dropped by OverlapSphereNonAlloc.
        /// </summary>
        private static readonly Collider[] s_buf = new Collider[32];
        private static readonly string[] AxeByLevel = { null, "AxeFlint", "AxeBronze", "AxeIron", "AxeBlackMetal" };
        private static readonly int[] FallbackTier = { 0, 1, 2, 3, 4 };
        private static readonly int[] s_tier = new int[5];

        internal static int ToolTierFor(int level)
        {
            // Poziom 1..4 odpowiada siekierom AxeFlint, AxeBronze, AxeIron, AxeBlackMetal.
            level = Mathf.Clamp(level, 1, 4);
            if (!s_tiersResolved && ObjectDB.instance != null)
            {
                s_tiersResolved = true;
                for (int l = 1; l <= 4; l++)
                {
                    s_tier[l] = FallbackTier[l];
                    try
                    {
                        var it = ObjectDB.instance.GetItemPrefab(AxeByLevel[l]);
                        var drop = it != null ? it.GetComponent<ItemDrop>() : null;
                        if (drop != null) s_tier[l] = drop.m_itemData.m_shared.m_toolTier;
                    }
                    catch (System.Exception e) { MagiaLog.Site("ThurisazTrees.ToolTierFor#1", e); }
                }
            }
            // Before ObjectDB exists, the fallback tier equals the clamped level, so level 3 gives
            // tier 3.
            return s_tiersResolved ? s_tier[level] : FallbackTier[level];
        }

        // Zwraca TRUE gdy najblizsze drzewo w promieniu dostalo chopa.
        internal static bool HitNearest(Vector3 point, float radius, Player mage, int level,
            float charge, float damageMul)
        {
            if (mage == null) return false;
            // Wylaczone w konfiguracji = brak obrazen drzew.
            if (RuneOfThurisazPlugin.TreeDamageOn != null && !RuneOfThurisazPlugin.TreeDamageOn.Value) return false;
            // Bijemy TreeBase / TreeLog / Destructible bezposrednio.
            if (s_mask == 0) s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small");
            int n = Physics.OverlapSphereNonAlloc(point, radius, s_buf, s_mask, QueryTriggerInteraction.Ignore);
            IDestructible best = null; Vector3 bestHit = point; float bestSq = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var c = s_buf[i]; if (c == null) continue;
                IDestructible d = c.GetComponentInParent<TreeBase>();
                if (d == null) d = c.GetComponentInParent<TreeLog>();
                if (d == null)
                {
                    var dst = c.GetComponentInParent<Destructible>();
                    if (dst != null && dst.GetDestructibleType() == DestructibleType.Tree) d = dst;
                }
                if (d == null) continue;
                // Odleglosc do bryly kolidera, nie do punktu srodka.
                Vector3 cp = c.bounds.ClosestPoint(point); float dsq = (cp - point).sqrMagnitude;
                if (dsq < bestSq) { bestSq = dsq; best = d; bestHit = cp; }
            }

            if (best == null) return false;
            // Charge 0 halves the base damage and charge 1 keeps it whole; base 40, charge 0.5 and
            // damageMul 2 give 40 * 0.75 * 1 = 30, because the multiplier is capped at 1.
            float chop = RuneOfThurisazPlugin.DamageFor(level)
                * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(charge)) * Mathf.Clamp(damageMul, 0.05f, 1f);
            if (chop < 0.05f) return false; // ponizej progu = bez bicia
            try
            {
                var hit = new HitData();
                hit.m_damage.m_chop = chop;
                hit.m_toolTier = (short)ToolTierFor(level);
                hit.m_point = bestHit;
                Vector3 fl = bestHit - mage.transform.position; fl.y = 0f;
                // The direction is the horizontal vector from the mage to the hit point; when the
                // two are within 0.1 units horizontally, the mage's facing is used instead.
                hit.m_dir = fl.sqrMagnitude > 0.01f ? fl.normalized : mage.transform.forward;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.SetAttacker(mage);
                best.Damage(hit);
                return true;
            }
            catch (System.Exception e) { MagiaLog.Site("ThurisazTrees.L86", e); }
            return false;
        }
    }
}

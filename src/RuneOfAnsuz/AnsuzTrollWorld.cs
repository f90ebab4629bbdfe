/*
 * Lets the player's strike damage natural world objects: trees, logs, plain rock and tree-like
 * destructibles, with building pieces excluded. Target picks the object and whether it counts as
 * rock. Strike turns that choice into a chop or pickaxe hit after an access check and per-set
 * de-duplication.
 */
using UnityEngine;
namespace RuneOfAnsuz
{
    internal static class AnsuzTrollWorld
    {
        internal static Component Target(Collider collider, out bool rock)
        {
            rock = false;
            // Anything with a Piece or WearNTear among its parents is refused.
            if (collider == null || collider.GetComponentInParent<Piece>() != null || collider.GetComponentInParent<WearNTear>() != null) return null;
            // Checks run in order: standing tree, log, plain rock via RuneOfIsaz.MiningBeam, then
            // a destructible whose lowercase prefab name contains one of the listed words.
            Component target = collider.GetComponentInParent<TreeBase>();
            if (target == null) target = collider.GetComponentInParent<TreeLog>();
            if (target != null) return target;
            target = RuneOfIsaz.MiningBeam.PlainRock(collider); if (target != null) { rock = true; return target; }
            Destructible destructible = collider.GetComponentInParent<Destructible>(); if (destructible == null) return null;
            string prefab = Utils.GetPrefabName(destructible.gameObject).ToLowerInvariant();
            if (prefab.Contains("stub") || prefab.Contains("stump") || prefab.Contains("bush") || prefab.Contains("tree") || prefab.Contains("beech")
                || prefab.Contains("birch") || prefab.Contains("fir") || prefab.Contains("pine") || prefab.Contains("yggdrasil"))
                return destructible;
            return null;
        }
        internal static bool Strike(Player player, Collider collider, Vector3 point, Vector3 direction, float damage, System.Collections.Generic.HashSet<GameObject> done)
        {
            bool rock;
            Component target = Target(collider, out rock);
            // done.Add returns false for an object already in the set, so each object takes one
            // hit per set; a null set allows repeat hits. The method also returns false when the
            // access check at the target's position fails.
            if (target == null || !PrivateArea.CheckAccess(target.transform.position, 0f, false, false) || (done != null && !done.Add(target.gameObject))) return false;
            var hit = new HitData { m_point = point, m_dir = direction, m_hitCollider = collider, m_toolTier = 3, m_hitType = HitData.HitType.PlayerHit };
            // Tool tier is fixed at 3. Rock targets take pickaxe damage and all others take chop
            // damage.
            if (rock) hit.m_damage.m_pickaxe = damage; else hit.m_damage.m_chop = damage;
            hit.SetAttacker(player);
            ((IDestructible)target).Damage(hit);
            return true;
        }
    }
}

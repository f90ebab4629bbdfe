/*
 * Decides, when a projectile hits this object, whether it is stopped: the shooter's hostility
 * toward the wall's owner becomes a flag for ThurisazWallRules.BlocksProjectile, and that result
 * is returned.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfThurisaz
{
    // Sciana decyduje przy trafieniu, czy pocisk zostaje powstrzymany.
    // Logika zakazu zyje w ThurisazWallRules.BlocksProjectile.
    public class ThurisazProjectileGate : MonoBehaviour, IHitProjectile
    {
        internal PressureWall Wall;
        public bool OnProjectileHit(Character owner, ItemDrop.ItemData weapon, Projectile projectile,
            Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
        {
            try
            {
                // Brak ownera (neutralny pocisk): BlocksProjectile(false).
                if (owner == null) return ThurisazWallRules.BlocksProjectile(false);
                // With no Wall set, 0 is passed as the caster id to the hostility filter.
                long casterPid = Wall != null ? Wall.OwnerPid : 0L;
                return ThurisazWallRules.BlocksProjectile(
                    !MagiaHostileFilter.IsValidEnemy(owner, casterPid));
            }
            catch (System.Exception e) { MagiaLog.Site("ThurisazArc.OnProjectileHit#1", e); }
            // Reached only after an exception, which is logged; the hit then yields true.
            return true;
        }
    }
}

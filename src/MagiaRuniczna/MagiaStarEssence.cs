/*
 * Ties dropped essence stacks to nearby star ritual circles through markers on each item's
 * networked object. Every 0.2 s the owner locks the stack to the closest open circle with all five
 * torches and records its size. In phase 1 it follows the circle's payment plan: it first reserves
 * an amount while the pay gate is closed, then debits the stack and records the paid amount. On
 * abort it refunds and clears the markers. On commit it destroys an emptied stack or clears the
 * markers. Busy, read from these markers, blocks pickup, auto-pickup and stacking for every
 * client.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna;

internal sealed class MagiaStarEssence : MonoBehaviour
{
    /// <summary>
    /// Every live component registers itself here on Awake and removes itself on destroy. MayStack
    /// uses the list to scan nearby stacks.
    /// </summary>
    internal static readonly List<MagiaStarEssence> All = new List<MagiaStarEssence>();
    private ItemDrop _item;
    private ZNetView _view;
    private float _next;       // odczyt okolicy: co 0,2 s, nie co klatka
    private float _resolveNext;
    /// <summary>
    /// The item's own auto-pickup setting, restored whenever no circle or lock is holding the stack
    /// back.
    /// </summary>
    private bool _originalAutoPickup;

    private void Awake()
    {
        All.Add(this);
        _item = GetComponent<ItemDrop>();
        _view = GetComponent<ZNetView>();
        _originalAutoPickup = _item != null && _item.m_autoPickup;
    }
    private void OnDestroy() { All.Remove(this); }

    internal static bool Busy(ItemDrop item)
    {
        // Items that are not essence, or have no valid network view, are never busy.
        if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null || !MagiaEssenceRules.IsEssence(item.m_itemData.m_shared.m_name)) return false;
        var v = item.GetComponent<ZNetView>();
        if (v == null || !v.IsValid()) return false;
        var z = v.GetZDO();
        var serverCircle = MagiaStarRitual.Find(z.GetZDOID("mr_star_lock494"));
        // Reserve or payment markers without a findable circle count as busy until ResolveSource
        // settles them.
        bool reserved = serverCircle == null && (z.GetInt("mr_star_reserved494", 0) > 0 || z.GetInt("mr_star_paid494", 0) > 0);
        bool paid = z.GetInt("mr_star_paid494", 0) > 0;
        // A stack is busy while its circle is in phase 1. It is also busy while paid but the
        // circle has not committed, or while paid with an empty stack.
        return (serverCircle != null && serverCircle.GetInt("mr_star_phase494", 0) == 1) || reserved
               || (paid && (!MagiaStarRitual.Committed(serverCircle) || item.m_itemData.m_stack <= 0));
    }

    internal static bool Unlocked(ItemDrop __instance) => !Busy(__instance);
    internal static bool CanPickup(ItemDrop __instance, ref bool __result)
    {
        if (!Busy(__instance)) return true;
        // When the stack is busy, __result is set to false and false is returned. Otherwise true
        // is returned and __result is left untouched.
        __result = false; return false;
    }
    internal static bool MayStack(ItemDrop __instance)
    {
        if (Busy(__instance)) return false;
        foreach (var o in All)
            if (o != null && Busy(o._item) && (__instance.transform.position - o.transform.position).sqrMagnitude < 25f) return false;
        return true;
    }

    private void Update()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.2f;
        try
        {
            if (_item == null || _view == null || !_view.IsValid()) return;
            var z = _view.GetZDO();
            var circle = MagiaStarRitual.Find(z.GetZDOID("mr_star_lock494"));
            var local = Busy(_item) ? null : Nearby();
            // Auto-pickup is turned off near a ready circle or while busy, so the stack is not
            // picked up during setup.
            _item.m_autoPickup = _originalAutoPickup && local == null && !Busy(_item);
            if (!_view.IsOwner()) return;   // właściciel rozlicza; reszta widzi tylko blokadę
            if (circle == null)
            {
                // Orphaned markers are handed to ResolveSource at most once per second, and
                // nothing else runs until they are cleared.
                if (z.GetInt("mr_star_reserved494", 0) > 0 || z.GetInt("mr_star_paid494", 0) > 0)
                {
                    if (Time.unscaledTime >= _resolveNext)
                    {
                        _resolveNext = Time.unscaledTime + 1f;
                        MagiaStarRitual.ResolveSource(z);
                    }
                    return;
                }
            }
            if (circle != null && circle.GetInt("mr_star_phase494", 0) == 1)
            {
                // Only the plan step whose Item matches this stack applies. A stack with no step
                // is left alone for this phase.
                foreach (var step in MagiaStarRitual.ReadPlan(circle))
                {
                    if (step.Item != z.m_uid) continue;
                    if (!circle.GetBool("mr_star_paygate494", false))
                    {
                        // Before the pay gate opens, the amount is reserved only if the stack
                        // still has the size the plan was built from. The circle's epoch is saved
                        // so that an abort can be matched to this reservation.
                        if (_item.m_itemData.m_stack == step.Before) { z.Set("mr_star_reserved494", step.Amount); z.Set("mr_star_reservedepoch494", circle.GetLong("mr_star_epoch494", 0L)); }
                        return;
                    }
                    // If Debit rejects the current stack size, nothing is taken and the tick ends.
                    // The check runs again 0.2 s later.
                    if (!MagiaStarRules.Debit(step.Before, _item.m_itemData.m_stack, step.Amount, out int after))
                    {
                        MagiaLog.Throttled("star.stack.conflict", "Rytuał: stos esencji zmienił się podczas rozliczenia; przywołanie czeka, zasób nie jest pobierany drugi raz.", 10f, BepInEx.Logging.LogLevel.Warning);
                        return;
                    }
                    if (_item.m_itemData.m_stack != after) _item.SetStack(after);
                    z.Set("mr_star_paid494", step.Amount);
                    return;
                }
                return;
            }
            if (IsAborted(circle, z)) { RefundPaid(z); Clear(z); _item.m_autoPickup = _originalAutoPickup; return; }
            if (z.GetInt("mr_star_paid494", 0) > 0)
            {
                // Paid stacks wait until the circle has committed. An emptied stack is then
                // destroyed across the network, and any other stack just drops its markers.
                if (!MagiaStarRitual.Committed(circle)) return;
                if (_item.m_itemData.m_stack <= 0) { ZNetScene.instance?.Destroy(gameObject); return; }
                Clear(z); return;
            }
            if (z.GetInt("mr_star_reserved494", 0) != 0) z.Set("mr_star_reserved494", 0);
            if (!MagiaStarRitual.Enabled || _item.m_itemData.m_stack < 1) { Clear(z); return; }
            var near = local;
            if (near == null) { Clear(z); return; }
            // The lock and the size before are written only when they change, so the ZDO is not
            // marked dirty every tick.
            if (z.GetZDOID("mr_star_lock494") != near.m_uid) z.Set("mr_star_lock494", near.m_uid);
            if (z.GetInt("mr_star_before494", 0) != _item.m_itemData.m_stack) z.Set("mr_star_before494", _item.m_itemData.m_stack);
        }
        catch (Exception ex) { MagiaLog.Site("StarEssence.Tick", ex); }
    }

    private ZDO Nearby()
    {
        // The search starts at 2.5 m, so only circles closer than that are candidates. The nearest
        // open circle with all five torches wins.
        ZDO best = null; float bestDistance = 2.5f;
        foreach (var g in MagiaGlyphWorld.All)
        {
            var v = g != null ? g.GetComponent<ZNetView>() : null;
            if (v == null || !v.IsValid()) continue;
            var z = v.GetZDO();
            if (!MagiaStarRitual.Open(z)) continue;
            float d = Vector3.Distance(transform.position, z.GetPosition());
            if (d < bestDistance && MagiaStarRitual.Torches(z).Count == 5) { best = z; bestDistance = d; }
        }
        return best;
    }

    internal bool ReleaseAbandoned(ZDOID item, ZDOID circle, long epoch) => RefundOrRelease(item, circle, epoch);

    internal bool RefundOrRelease(ZDOID item, ZDOID circle, long epoch)
    {
        if (_view == null || !_view.IsValid() || !_view.IsOwner() || _item == null) return false;
        var z = _view.GetZDO();
        // The item id, the lock and the reservation epoch must all match the caller's values. A
        // refund for a stale or foreign reservation is therefore refused.
        if (z.m_uid != item || z.GetZDOID("mr_star_lock494") != circle || z.GetLong("mr_star_reservedepoch494", 0L) != epoch) return false;
        if (!IsAborted(MagiaStarRitual.Find(circle), z)) return false;
        RefundPaid(z); Clear(z); _item.m_autoPickup = _originalAutoPickup;
        return true;
    }

    // Przerwanie: brak bryły albo porzucenie w fazie 0, gdy epoka porzucenia zgadza się z epoką rezerwacji.
    private static bool IsAborted(ZDO circle, ZDO item)
    {
        if (item == null) return false;
        long epoch = item.GetLong("mr_star_reservedepoch494", 0L);
        // A missing circle counts as an abort whenever any marker is still present.
        if (circle == null) return item.GetInt("mr_star_reserved494", 0) > 0 || item.GetInt("mr_star_paid494", 0) > 0 || item.GetZDOID("mr_star_lock494") != ZDOID.None;
        return circle.GetInt("mr_star_phase494", 0) == 0 && epoch != 0 && circle.GetLong("mr_star_abort_epoch494", 0L) == epoch;
    }

    private void RefundPaid(ZDO z)
    {
        int paid = z.GetInt("mr_star_paid494", 0);
        if (paid <= 0 || _item == null || _item.m_itemData == null) return;
        // The refund is based on the recorded size before payment and the current stack. If Credit
        // rejects them, the stack is left unchanged.
        if (!MagiaStarRules.Credit(z.GetInt("mr_star_before494", 0), _item.m_itemData.m_stack, paid, out int after)) return;
        if (_item.m_itemData.m_stack != after) _item.SetStack(after);
    }

    private static void Clear(ZDO z)
    {
        // Each marker is written only when it differs from its cleared value.
        if (z.GetZDOID("mr_star_lock494") != ZDOID.None) z.Set("mr_star_lock494", ZDOID.None);
        if (z.GetInt("mr_star_before494", 0) != 0) z.Set("mr_star_before494", 0);
        if (z.GetInt("mr_star_paid494", 0) != 0) z.Set("mr_star_paid494", 0);
        if (z.GetInt("mr_star_reserved494", 0) != 0) z.Set("mr_star_reserved494", 0);
    }
}

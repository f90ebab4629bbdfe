/*
 * Keeps the charge of a chargeable rune item lying on the ground and lets any player add to it.
 * Every 0.5 s the ZDO owner asks MagiaChargeable.GeboStep for an automatic step and applies it.
 * Other clients' AddCharge calls are sent as an RPC to the owner, which checks that the value is
 * finite and limits it per sender before applying it. Each Apply clamps the charge to the item's
 * cap, stores it through the game's own ItemDrop.Save and marks the ZDO. Live components are kept
 * in the static All list from Awake to OnDestroy.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna;

/// <summary>
/// Ladowanie runicznego przedmiotu lezacego na ziemi: co 0.5 s krok ladowania
/// u wlasciciela ZDO; inni gracze dokladaja ladunek przez RPC.
/// </summary>
internal class MagiaAmuletGround : MonoBehaviour {
    private ItemDrop _drop;
    private ZNetView _nv;
    private float _at;
    internal static bool SaveReady => s_saveFn != null;
    internal static readonly List<MagiaAmuletGround> All = new List<MagiaAmuletGround>();
    // Save robi vanilla ItemDrop, NA WLASCICIELU po naszym m_itemData.
    private const string RpcAdd = "MR_AmuletLaduj";
    private static readonly MethodInfo s_saveMi = typeof(ItemDrop).GetMethod("Save",
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
        System.Type.EmptyTypes, null);
    /// <summary>
    /// Open-instance delegate built from the reflected parameterless Save; it is declared after
    /// s_saveMi because static initializers run in text order. It stays null if Save is missing,
    /// and Apply then skips saving.
    /// </summary>
    private static readonly System.Action<ItemDrop> s_saveFn = s_saveMi != null
        ? (System.Action<ItemDrop>)System.Delegate.CreateDelegate(typeof(System.Action<ItemDrop>), s_saveMi)
        : null;

    private void Awake() {
        _drop = GetComponent<ItemDrop>(); _nv = GetComponent<ZNetView>();
        _at = Time.time + 0.5f; All.Add(this);
        // 0.42.212 kotwica: aura+iskry NA ZIEMI
        try {
            if (_nv != null)
                MagiaAmuletChargeFx.Attach(transform, Vector3.up * 0.1f, _nv);
        } catch (System.Exception fx) { MagiaLog.Site("MagiaAmuletGround.Fx", fx); }
        try {
            if (_nv != null && _nv.IsValid()) _nv.Register<float>(RpcAdd,
                (long snd, float d) => { if (_nv.IsOwner() && MagiaTx.Finite(d)) { d = MagiaAmuletCharge.LimitRemote(snd, d); if (d > 0f) Apply(d); } });
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletGround.Awake", e); }
    }
    private void OnDestroy() { All.Remove(this); }

    internal bool Valid => _drop != null && _nv != null && _nv.IsValid()
        && MagiaChargeable.Is(_drop.m_itemData);
    /// <summary>Cap ladowania z opisu przedmiotu; bez dropu 100.</summary>
    internal float Cap => _drop != null ? MagiaChargeable.Cap(_drop.m_itemData) : 100f;
    /// <summary>Aktualny poziom ladowania.</summary>
    internal float Charge => _drop != null ? MagiaChargeable.Of(_drop.m_itemData) : 0f;

    internal void AddCharge(float d) {
        if (!Valid || d <= 0f || !MagiaTx.Finite(d)) return;   // 0.41.532: NaN odrzucone
        if (_nv.IsOwner()) { Apply(d); return; }
        _nv.InvokeRPC(_nv.GetZDO().GetOwner(), RpcAdd, d);
    }
    private void Apply(float d) {
        if (!Valid) return;
        // Example: cap 100, charge 95, adding 10 gives 100, never more than the cap.
        MagiaChargeable.Set(_drop.m_itemData, Mathf.Min(Cap, Charge + d));
        // vanilla Save — tylko na Valid drop
        if (s_saveFn != null) s_saveFn(_drop);
        MagiaAmuletCharge.Mark(_nv.GetZDO());
    }

    private void Update() {
        // The next tick is scheduled before the try block, so a tick that throws still waits 0.5 s
        // before the next one.
        if (Time.time < _at) return; _at = Time.time + 0.5f;
        try {
            if (_drop == null || _nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
            if (!MagiaChargeable.Is(_drop.m_itemData)) return;
            // 0.43.218 (punkt 1): auto-krok jednym helperem
            float cur = MagiaChargeable.Of(_drop.m_itemData);
            float step = MagiaChargeable.GeboStep(base.transform.position, cur, Cap, 0.5f);
            if (step > 0f) Apply(step);
        } catch (System.Exception e) { MagiaLog.Site("MagiaAmuletGround.Update", e); }
    }
}

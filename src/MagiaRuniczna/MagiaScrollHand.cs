/*
 * Shows a scroll model in a player's right hand while that player reads, on every client. Apply
 * patches Player.Awake so each player object gets this component. The owner calls Mark to write
 * the scroll id and an expiry time into the player's ZDO, and every instance polls those fields in
 * LateUpdate about ten times a second. When HandVisible allows it, Show builds the model once and
 * hides the right-hand weapon's renderers. Otherwise Hide destroys the model and re-enables
 * exactly the renderers it had hidden.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // 0.40.560: zwój w ręce postaci. Stan niesie ZDO gracza (id i czas „do”); LateUpdate działa na każdym
    // kliencie, pokazuje model i chowa broń z prawej ręki. Po czasie z polem „do” schodzi sam.
    internal sealed class MagiaScrollHand : MonoBehaviour
    {
        /// <summary>
        /// This accessor is resolved once for all instances; if resolution fails it stays null, and
        /// the weapon is then never hidden.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, GameObject> s_right;
        private static bool s_rightTried;
        private Player _p;
        private ZNetView _nv;
        private VisEquipment _vis;
        private GameObject _model;
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private GameObject _hiddenFor;
        private float _next;
        internal const string KeyId = "mr_zwoj_czyta";
        internal const string KeyUntil = "mr_zwoj_czyta_do";
        /// <summary>
        /// Counts of models created and destroyed, summed across all instances.
        /// </summary>
        internal static int Attached, Removed;

        internal static void Apply(Harmony h)
        {
            try
            {
                var awake = AccessTools.DeclaredMethod(typeof(Player), "Awake");
                if (awake != null)
                    h.Patch(awake, postfix: new HarmonyMethod(typeof(MagiaScrollHand), "PostAwake"));
                else MagiaLog.Once("scroll.hand.awake",
                    "Zwój w dłoni: brak Player.Awake – inni nie zobaczą zwoju", BepInEx.Logging.LogLevel.Warning);
            }
            catch (Exception e) { MagiaLog.Site("MagiaScrollHand.Apply", e); }
        }

        private static void PostAwake(Player __instance)
        {
            try
            {
                // The check stops a repeated Awake from adding a second component.
                if (__instance != null && __instance.GetComponent<MagiaScrollHand>() == null)
                    __instance.gameObject.AddComponent<MagiaScrollHand>();
            }
            catch (Exception e) { MagiaLog.Site("MagiaScrollHand.PostAwake", e); }
        }

        /// <summary>
        /// Network time in milliseconds, or 0 when no network instance exists.
        /// </summary>
        internal static long NowMs()
            => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000) : 0L;

        internal static void Mark(Player p, int id, float holdSeconds)
        {
            // sieć: zapisuje tylko właściciel
            try
            {
                ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
                // Only the owner writes, so remote copies only read these fields.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO z = nv.GetZDO();
                z.Set(KeyId, id);
                // An id of 0 or less stores an expiry of 0, which hides the model at the next
                // check.
                z.Set(KeyUntil, id > 0 ? ScrollHoldRules.HandUntil(NowMs(), holdSeconds) : 0L);
                MagiaScrollHand c = p.GetComponent<MagiaScrollHand>();
                // Resetting the throttle lets the local model react on the very next LateUpdate
                // rather than up to 0.1 s later.
                if (c != null) c._next = 0f;
            }
            catch (Exception e) { MagiaLog.Site("MagiaScrollHand.Mark", e); }
        }

        private void Awake()
        {
            _p = GetComponent<Player>();
            _nv = GetComponent<ZNetView>();
            _vis = GetComponent<VisEquipment>();
        }

        private void LateUpdate()
        {
            if (Time.time < _next) return;
            // Checks are throttled to one per 0.1 s of game time.
            _next = Time.time + 0.1f;
            try
            {
                long nowMs = NowMs();
                bool show = false;
                if (_nv != null && _nv.IsValid() && _p != null)
                {
                    ZDO z = _nv.GetZDO();
                    show = ScrollHoldRules.HandVisible(z.GetInt(KeyId, 0), z.GetLong(KeyUntil, 0L),
                        nowMs, _p.IsDead());
                }
                if (show) Show();
                else Hide();
            }
            catch (Exception e) { MagiaLog.Site("MagiaScrollHand.Tick", e); Hide(); }
        }

        private void Show()
        {
            Transform hand = _vis != null ? _vis.m_rightHand : null;
            if (hand == null) return;
            // The model is built once and kept while visible, tilted by HandPitch and HandRoll.
            if (_model == null)
            {
                _model = MagiaScrollModel.Make(hand, ScrollHoldRules.HandLength, false, "MR_ZwojWDloni");
                if (_model == null) return;
                _model.transform.localRotation = Quaternion.Euler(
                    ScrollHoldRules.HandPitch, 0f, ScrollHoldRules.HandRoll);
                _model.transform.localPosition = Vector3.zero;
                Attached++;
            }
            HideWeapon();
        }

        private void Hide()
        {
            if (_model != null)
            {
                UnityEngine.Object.Destroy(_model);
                _model = null;
                Removed++;
            }
            RestoreWeapon();
        }

        private void HideWeapon()
        {
            if (_vis == null) return;
            if (!s_rightTried)
            {
                s_rightTried = true;
                try
                {
                    s_right = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
                }
                catch (Exception e) { MagiaLog.Site("MagiaScrollHand.Field", e); }
            }
            if (s_right == null) return;
            GameObject go = s_right.Invoke(_vis);
            // If the same weapon object is already hidden, nothing is done. A different weapon
            // first gets the previous weapon's renderers restored.
            if (go == _hiddenFor) return;
            RestoreWeapon();
            _hiddenFor = go;
            if (go == null) return;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // Only renderers that are enabled right now are hidden and recorded, so
                // RestoreWeapon never turns on one that was already off. Renderers under the
                // scroll model are skipped in case it sits inside the weapon.
                if (!r.enabled) continue;
                if (_model != null && r.transform.IsChildOf(_model.transform)) continue;
                r.enabled = false;
                _hidden.Add(r);
            }
        }

        private void RestoreWeapon()
        {
            foreach (Renderer r in _hidden)
                if (r != null) r.enabled = true;
            _hidden.Clear();
            _hiddenFor = null;
        }

        /// <summary>
        /// Hiding on disable or destroy removes the model and puts the weapon renderers back.
        /// </summary>
        private void OnDisable() { Hide(); }
        private void OnDestroy() { Hide(); }
    }
}

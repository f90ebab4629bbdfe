/*
 * Drives a glow effect by scaling its GameObject uniformly and, when a Light is present, setting
 * that light's intensity and range. SetCrafting and OnStrike raise a target size, and LateUpdate
 * then drifts the target toward MaxScale while crafting or back to zero otherwise. Each frame the
 * shown size is eased toward the target and written out through Apply. Any exception disables the
 * component.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;

namespace MagiaRuniczna
{
    [DefaultExecutionOrder(500)]
    public sealed class MagiaKowadloZar959 : MonoBehaviour
    {
        internal const float IdleScale = 0f;
        internal const float MinScale = 0.035f;
        internal const float MaxScale = 0.22f;
        internal const float StrikeStep = 0.032f;

        float _goal;
        float _cur;
        bool _crafting;
        Light _lt;

        void Awake()
        {
            _lt = GetComponent<Light>();
            _cur = IdleScale;
            _goal = IdleScale;
            Apply();
        }

        internal void SetCrafting(bool on)
        {
            _crafting = on;
            if (on && _goal < MinScale) _goal = MinScale;
        }

        internal void OnStrike()
        {
            _crafting = true;
            // Starts from the larger of target and shown size. Example: _goal 0.05, _cur 0.10
            // gives min(0.22, 0.132) = 0.132.
            _goal = Mathf.Min(MaxScale, Mathf.Max(_goal, _cur) + StrikeStep);
        }

        void LateUpdate()
        {
            try
            {
                if (_crafting) _goal = Mathf.MoveTowards(_goal, MaxScale, 0.055f * Time.deltaTime);
                else _goal = Mathf.MoveTowards(_goal, IdleScale, 0.28f * Time.deltaTime);
                // Frame-rate independent smoothing: at 60 fps the step is 1 − e^(−0.167) ≈ 0.15 of
                // the remaining gap.
                _cur = Mathf.Lerp(_cur, _goal, 1f - Mathf.Exp(-10f * Time.deltaTime));
                // Snaps tiny sizes to zero so the glow settles fully off.
                if (_cur < 0.002f) _cur = 0f;
                Apply();
            }
            catch (Exception e) { MagiaLog.Site("Kowadlo959.Zar", e); enabled = false; }
        }

        void Apply()
        {
            float s = Mathf.Max(0f, _cur);
            transform.localScale = Vector3.one * s;
            if (_lt == null) _lt = GetComponent<Light>();
            if (_lt == null) return;
            // Light is off at 0.01 or below. At MaxScale 0.22, intensity is 2.33 and range is
            // about 1.05.
            bool on = s > 0.01f;
            _lt.enabled = on;
            if (!on) return;
            _lt.intensity = 0.35f + 9f * s;
            _lt.range = 0.35f + 3.2f * s;
        }
    }
}

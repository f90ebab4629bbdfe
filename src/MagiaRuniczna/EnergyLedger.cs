/*
 * Splits each frame's free energy flow among channels and tracks a meditation level.
 * EnergyLedgerState turns flow minus burden into a Y allowance once per frame key in Begin. Grant
 * then hands that allowance to a single active channel, and a freshly started channel takes over
 * from the current one. MeditationRules clamps the config values and moves a 0..1 level up while
 * sitting and down otherwise. MeditationState adds the rule that an interruption stops growth
 * until the player stands up.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;

namespace MagiaRuniczna {
    /// <summary>Stan księgi flow-only. Klatka = przepływ minus obciążenia razem.</summary>
    internal sealed class EnergyLedgerState {
        /// <summary>
        /// Key of the frame already begun; repeated Begin calls with the same key are ignored, so
        /// the allowance is not refilled mid-frame.
        /// </summary>
        private double _frameKey = -1d;
        private float _free;
        private bool _begun;
        private string _active;
        private float _activeLast = -999f;
        /// <summary>
        /// Latest Grant time per id, recorded even for refused calls; it tells a newly started
        /// channel from one still running.
        /// </summary>
        private readonly Dictionary<string, float> _last = new Dictionary<string, float>();

        internal float FreeNow { get { return _free; } }
        internal string Active { get { return _active; } }

        /// <summary>Nowa klatka: wolny przepływ i dt ograniczone do 250 ms.</summary>
        internal void Begin(double frameKey, float dt, float flow, float burden) {
            if (_begun && frameKey == _frameKey) return;
            _begun = true;
            _frameKey = frameKey;
            // Example: flow 2, burden 0, dt 0.1 gives 2 × 0.1 = 0.2 Y for the frame; dt above 0.25
            // s counts as 0.25 s.
            _free = MagiaEnergyFlowRules.Free(flow, burden)
                * MagiaEnergyFlowRules.ClampDt(dt);
        }

        /// <summary>Przyznaje porcję stawki kanału. Ostatnio rozpoczęty wypiera starszego.</summary>
        internal float Grant(string id, float want, float now) {
            if (id == null || float.IsNaN(want) || want <= 0f) return 0f;
            float last;
            // A caller is idle, and so counts as newly started, when it has never asked or last
            // asked more than 0.25 s ago.
            bool idle = !_last.TryGetValue(id, out last)
                || now - last > MagiaEnergyFlowRules.IdleSeconds;
            _last[id] = now;
            // Ownership moves to the caller when nobody owns it, when the owner has gone over 0.25
            // s without a grant, or when the caller is new. Refused calls still refresh _last, so
            // a displaced channel that keeps asking each frame cannot win ownership back until the
            // new owner goes quiet.
            if (_active == null || now - _activeLast > MagiaEnergyFlowRules.IdleSeconds
                || idle) {
                _active = id;
            }
            if (_active != id) return 0f;
            _activeLast = now;
            // The smaller of request and remainder, so once the allowance is spent any further
            // request in the frame gets 0.
            float give = want < _free ? want : _free;
            if (give <= 0f) return 0f;
            _free -= give;
            return give;
        }

        /// <summary>Kanał skończył pracę.</summary>
        internal void Release(string id) {
            if (id == null) return;
            // With its id forgotten, the channel's next Grant counts as a new start and takes
            // ownership.
            _last.Remove(id);
            if (_active == id) _active = null;
        }
    }

    /// <summary>Medytacja: 20 s narastania i 30 s opadania.</summary>
    internal static class MeditationRules {
        internal const string OnKey = "MedytacjaV1";
        internal const string RampKey = "MedytacjaRozpedSekundyV1";
        internal const string DecayKey = "MedytacjaOpadanieSekundyV1";
        internal const string PeakKey = "MedytacjaSzczytV1";
        internal const float DefaultRamp = 20f;
        internal const float DefaultDecay = 30f;
        internal const float DefaultPeak = 5f;
        internal const float MinSeconds = 0.1f;
        internal const float MaxSeconds = 3600f;

        /// <summary>Klucze mnożnika, czasu i aktywacji medytacji.</summary>
        internal const string DoubleKey = "MedytacjaDwukrotnoscV1";
        internal const string MultKey = "MedytacjaMnoznikV1";
        internal const string DurationKey = "MedytacjaCzasV1";
        internal const string ActivateKey = "MedytacjaAktywacjaSekundyV1";
        internal const string BonusKey = "MedytacjaDodatekCzasuV1";
        internal const float DefaultMult = 2f;
        internal const float DefaultDuration = 300f;
        internal const float DefaultActivate = 20f;
        internal const float MaxMult = 100f;
        internal const float MaxDuration = 86400f;

        internal static float Mult(float v) {
            return float.IsNaN(v) || float.IsInfinity(v) ? DefaultMult
                : (v < 1f ? 1f : (v > MaxMult ? MaxMult : v));
        }

        /// <summary>
        /// Values under 0.1 s fall back to the 300 s default, not to the floor.
        /// </summary>
        internal static float Duration(float v) {
            return float.IsNaN(v) || float.IsInfinity(v) || v < MinSeconds
                ? DefaultDuration : (v > MaxDuration ? MaxDuration : v);
        }

        internal static float Activate(float v) {
            return Seconds(v, DefaultActivate);
        }

        internal static float Bonus(float v) {
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f
                : (v > MaxDuration ? MaxDuration : v);
        }

        internal static float Total(float duration, float bonus) {
            float r = Duration(duration) + Bonus(bonus);
            return r > MaxDuration ? MaxDuration : r;
        }

        internal static float Seconds(float v, float def) {
            return float.IsNaN(v) || float.IsInfinity(v) || v < MinSeconds
                ? def : (v > MaxSeconds ? MaxSeconds : v);
        }

        /// <summary>Szczyt Y/s: skończony, co najmniej 0, sufit 1000; zły wpis 5.</summary>
        internal static float Peak(float v) {
            return float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? DefaultPeak
                : (v > 1000f ? 1000f : v);
        }

        /// <summary>Krok poziomu: siedzi liniowo narasta, po wstaniu spada. Dt jest przycięte do
        /// 250 ms; poziom nigdy nie przepełnia ani nie schodzi poniżej 0.</summary>
        internal static float Level(float level, bool active, float dt, float ramp, float decay) {
            // Example: ramp 20 s and dt 0.2 s raise level 0 to 0.01; dt 0.5 s is clamped to 0.25
            // and gives 0.0125. A bad ramp or decay falls back to 20 s or 30 s.
            float l = float.IsNaN(level) || level < 0f ? 0f
                : (level > 1f ? 1f : level);
            float t = MagiaEnergyFlowRules.ClampDt(dt);
            float rs = Seconds(ramp, DefaultRamp);
            float ds = Seconds(decay, DefaultDecay);
            l = active ? l + t / rs : l - t / ds;
            return l < 0f ? 0f : (l > 1f ? 1f : l);
        }
    }

    internal sealed class MeditationState {
        internal float Level;
        internal bool Blocked; // przerwane: do wstania poziom nie rośnie

        /// <summary>
        /// Standing clears the block, an interruption while seated sets it, and only then does the
        /// level move, so the interrupted step already decays.
        /// </summary>
        internal void Step(float dt, bool sitting, bool interrupted,
                float ramp, float decay) {
            if (!sitting) {
                Blocked = false; // nowe siedzenie wolno
            } else if (interrupted) {
                Blocked = true;
            }
            Level = MeditationRules.Level(Level, sitting && !Blocked, dt, ramp, decay);
        }

        internal void Reset() {
            Level = 0f;
            Blocked = false;
        }
    }
}

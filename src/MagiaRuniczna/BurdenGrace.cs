using System;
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
    /// <summary>Stan łaski całego rejestru obciążeń.</summary>
    internal sealed class BurdenGraceState {
        /// <summary>
        /// NaN means no countdown is running; any real value is the moment the overload began.
        /// </summary>
        private float _since = float.NaN;

        internal void Reset() {
            _since = float.NaN;
        }

        /// <summary>Restart łaski: odliczanie od teraz, jeśli jest przekroczenie.</summary>
        internal void Restart550(float now, float flow, float total) {
            // Starts the countdown at now only if an overload exists; otherwise clears it.
            _since = MagiaEnergyBurdenRules.Over(flow, total) ? now : float.NaN;
        }

        /// <summary>Po przeliczeniu: brak wpisów albo brak przekroczenia kasuje odliczanie.</summary>
        internal void Settle(float now, float flow, float total, int count) {
            // An empty register or a zero total clears the countdown even if the flow is negative.
            if (count <= 0 || total <= 0f || !MagiaEnergyBurdenRules.Over(flow, total)) {
                _since = float.NaN;
            }
        }

        /// <summary>
        /// Krok łaski. Zwraca fazę; chwila przekroczenia startuje odliczanie.
        /// </summary>
        internal BurdenPhase Step(float now, float flow, float total, float grace) {
            // Any step back within the flow clears the countdown, so the next overload gets the
            // full grace again.
            if (!MagiaEnergyBurdenRules.Over(flow, total)) {
                _since = float.NaN;
                return BurdenPhase.Ok;
            }
            // A clock that went backwards restarts the countdown from the earlier time instead of
            // giving a negative elapsed time.
            if (float.IsNaN(_since) || now < _since) {
                _since = now; // pierwszy rzut albo czas cofnięty: od teraz
            }
            // Greater than or equal: with a grace of 5, the step at exactly 5 s already decays,
            // and a grace of 0 decays on the first step.
            if (now - _since >= MagiaEnergyBurdenRules.Grace(grace)) {
                return BurdenPhase.Decay;
            }
            return BurdenPhase.Grace;
        }
    }
}

using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    // Próg mocy runy (ThresholdTable) – obecnie wyłączony: On zawsze false, poziom zostaje bez zmian.

    internal static class MagiaEnergyThreshold
    {
        /// <summary>
        /// While this stays false, Ready always passes and Level returns the input level unchanged.
        /// </summary>
        internal static bool On { get { return false; } }

        internal static bool Ready(string token, float power)
        {
            return !On || ThresholdTable.Ready(token, power);
        }

        internal static int Level(string token, float power, int level, int toLevel)
        {
            return On ? ThresholdTable.LevelFor(token, power, level, toLevel) : level;
        }
    }
}

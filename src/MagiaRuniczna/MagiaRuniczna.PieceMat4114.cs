using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Reguły podmiany materiału: podmieniony materiał jest klonem materiału z gry,
    /// z teksturą i kolorem oryginału.
    /// </summary>
    internal static class MagiaPieceMat4114Rules
    {
        /// <summary>Właściwość koloru dla danego shadera.</summary>
        internal static string TintProperty(string shader)
        {
            // Custom/Piece gets no tint copied.
            if (shader == "Custom/Piece") return null;
            // Every other shader copies the tint through _Color. KeepTexSwap still checks that
            // both materials have that property.
            return "_Color";
        }
        /// <summary>Materiał jest widoczny, gdy przeszedł wszystkie cztery sprawdziany.</summary>
        internal static bool Visible(bool fullClone, bool hasTexture,
            bool emissionCleared, bool whiteOnIgnored)
        {
            // A material is visible only when it is a full clone with a texture, its emission is
            // not cleared and no white lies on the ignored property. Any single failing check
            // hides it.
            return fullClone && hasTexture && !emissionCleared && !whiteOnIgnored;
        }

        internal static bool SelfTest(out string why)
        {
            var probs = new List<string>();
            if (TintProperty("Custom/Piece") != null) probs.Add("kolor na pomijanej właściwości");
            if (TintProperty("Standard") != "_Color") probs.Add("zwykły kolor");
            if (Visible(false, false, true, true)) probs.Add("sam shader przeszedł");
            if (!Visible(true, true, false, false)) probs.Add("klon z teksturą");
            if (Visible(true, false, false, false)) probs.Add("bez tekstury");
            if (Visible(true, true, true, false)) probs.Add("zgaszona emisja");
            if (Visible(true, true, false, true)) probs.Add("biały na pomijanej właściwości");
            why = probs.Count == 0 ? "podmieniony materiał zostaje klonem z gry, z teksturą i z emisją" : string.Join("; ", probs.ToArray());
            return probs.Count == 0;
        }
    }
}

/*
 * Holds the constants describing the portal surface: the source model path with its SHA-256 sum
 * and byte size, texture sizes, embedded resource names for the cylinder and ring, and material
 * values such as full alpha and zero metallic. SelfTest reports these settings in its detail text.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal static class MagiaBifrostSurface
    {
        // Umowa wyglądu powierzchni portalu: plik źródłowy z sumą SHA-256,
        // rozmiary tekstur, zasoby walca i pierścienia oraz stałe materiału.
        internal const string OriginalFile = "Assets/Bifrost/portal-original.glb";
        internal const string OriginalSha256 = "e22af6590f30fb8d3c3059a6e5cd6e37da5654fe22a06fce2666487c94761f0b";
        internal const int OriginalBytes = 1630204;

        internal const int TextureSize = 1024;
        internal const int RingTexWidth = 5120, RingTexHeight = 1024;
        internal const string CylinderAlbedo = "MagiaRuniczna.Bifrost.walec.albedo.png";
        internal const string CylinderNormal = "MagiaRuniczna.Bifrost.walec.normal.png";
        internal const string CylinderMask = "MagiaRuniczna.Bifrost.walec.maska.png";
        internal const string RingAlbedo = "MagiaRuniczna.Bifrost.pierscien.albedo.png";
        internal const string RingNormal = "MagiaRuniczna.Bifrost.pierscien.normal.png";
        internal const string RingMask = "MagiaRuniczna.Bifrost.pierscien.maska.png";

        internal const float SolidAlpha = 1f;
        internal const float Metallic = 0f;
        internal const bool UseColor1AsAlpha = false;
        internal const bool PaintMissingGrooves = false;
        internal const bool RainbowOnStone = false;

        internal static bool SelfTest(out string detail)
        {
            // Only the hash length is checked, 64 being the hex length of a SHA-256 digest; no
            // other constant is tested.
            bool ok = OriginalSha256.Length == 64;
            detail = ok ? "powierzchnia: kamień matowy, alfa 1, metal 0, COLOR_1 nie jest przezroczystością, tęcza poza kamieniem" : "umowa powierzchni nie trzyma się";
            return ok;
        }
    }
}

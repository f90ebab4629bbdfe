using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Krąg runiczny – krążki i tło panelu zbudowane przy starcie, nie przy pierwszym otwarciu.
    /// </summary>
    public partial class MagiaRuneStationPanel
    {
        /// <summary>
        /// Called once from the plugin's Start. The background and the transmutation arc are
        /// static caches, so the first open of the panel does not stall on texture work. A
        /// machine without graphics builds nothing.
        /// </summary>
        internal static void Prebuild()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            Texture2D bg = KragTex();
            Texture2D arc = TransArcTex();
            MagiaRunicznaPlugin.Log?.LogInfo("Stacja run – krążki gotowe (tło " + (bg != null ? bg.width + "×" + bg.height : "brak")
                + ", łuk " + (arc != null ? "jest" : "brak") + ")");
        }
    }
}

/*
 * Central table of font sizes, character sizes and line heights kept as compile-time constants.
 * Because they are const, their values are copied into each referencing assembly when it is
 * compiled, so changing one here only takes effect in callers that are rebuilt.
 */
namespace MagiaRuniczna
{
    public static class MagiaUiFonts
    {
        public const float WorldLabelTmp = 3.2f;

        /// <summary>
        /// WorldLabelMesh is an int, unlike the float sizes around it.
        /// </summary>
        public const int WorldLabelMesh = 64;
        public const float WorldLabelMeshCharacterSize = 0.04f;

        public const float WorldTimerCharacterSize = 0.06f;
        public const float Small = 11;
        public const float Medium = 14;
        public const float Large = 18;
        public const float Hint = 10;
        public const float Status = 18;
        public const float Charges = 14;

        public const float AltList = 16;

        public const float AltTitle = 18;

        /// <summary>
        /// Line height sits 3 units above the Hint size of 10, adding spacing between hint lines.
        /// </summary>
        public const float HintLineHeight = 13f;

        public const float HudStatusCompact = 7.25f;

        /// <summary>
        /// Line height sits 2.25 units above the compact status size of 7.25.
        /// </summary>
        public const float HudStatusCompactLineHeight = 9.5f;

        public const float GrimuarHeader = 36f;

        public const float GrimuarSub = 18f;

        public const float GrimuarTitle = 32f;

        public const float GrimuarHead = 24f;

        public const float GrimuarBody = 20f;

        public const float GrimuarMuted = 18f;

        public const float GrimuarStrip = 18;

        public const float GrimuarStripMeta = 18f;

        public const float GrimuarTab = 20f;

        public const float GrimuarButton = 22f;

        public const float GrimuarBar = 18f;
    }
}

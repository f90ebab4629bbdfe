/*
 * Keeps UI font sizes and text metrics as constants, all floats except the int WorldLabelMesh.
 * Because the class is public and the members are const, their values are copied into other
 * assemblies' call sites when those assemblies compile, so a change here reaches them only after
 * they are rebuilt.
 */
namespace MagiaRuniczna
{
    public static class MagiaUiFonts
    {
        public const float WorldLabelTmp = 3.2f;
        public const int WorldLabelMesh = 64;
        public const float WorldLabelMeshCharacterSize = 0.04f;
        public const float WorldTimerCharacterSize = 0.06f;
        public const float Small = 11f;
        public const float Medium = 14f;
        public const float Large = 18f;
        /// <summary>
        /// Equal values such as Medium, Hint, Charges and HudStatusCompact are separate constants,
        /// so changing one leaves the others as they are.
        /// </summary>
        public const float Hint = 14f;
        public const float Status = 18f;
        public const float Charges = 14f;
        public const float AltList = 18f;
        public const float AltTitle = 18f;
        public const float HintLineHeight = 18f;
        public const float HudStatusCompact = 14f;
        public const float HudStatusCompactLineHeight = 18f;
        public const float GrimuarHeader = 36f;
        public const float GrimuarSub = 18f;
        public const float GrimuarTitle = 32f;
        public const float GrimuarHead = 24f;
        public const float GrimuarBody = 20f;
        public const float GrimuarMuted = 18f;
        public const float GrimuarStrip = 18f;
        public const float GrimuarStripMeta = 18f;
        public const float GrimuarTab = 20f;
        public const float GrimuarButton = 22f;
        public const float GrimuarBar = 18f;
        public const float GrimuarL = 32f;
        public const float GrimuarM = 24f;
        public const float GrimuarS = 20f;
    }
}

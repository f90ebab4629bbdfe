// Replacement for the Jotunn library: Jotunn.Main, itself a plug-in ("com.jotunn.jotunn") that the
// loader starts first; the mod's plug-ins name it as their hard dependency.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";
    }
}

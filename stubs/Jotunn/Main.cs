// Replacement for the Jotunn library: Jotunn.Main, itself a plug-in ("com.jotunn.jotunn") that the
// loader starts first; the mod's plug-ins name it as their hard dependency. Its Awake hooks the game's
// stand-in with Harmony (see Registration) so that the managers' work reaches the game.
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        internal static Main Instance { get; private set; }
        private static ManualLogSource s_log;
        internal static ManualLogSource Log => s_log ??= BepInEx.Logging.Logger.CreateLogSource(ModName);

        private void Awake()
        {
            Instance = this;
            s_log = Logger;
            Registration.Hook();
        }
    }
}

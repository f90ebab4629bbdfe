// The engine's stand-in (UnityEngine): placeholder Screen for the game's UI part until the engine part's Screen lands.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

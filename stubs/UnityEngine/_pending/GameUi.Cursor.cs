// The engine's stand-in (UnityEngine): placeholder Cursor and CursorLockMode for the game's UI part until the
// engine part's land.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}

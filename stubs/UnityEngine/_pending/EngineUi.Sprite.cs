// The engine's stand-in (UnityEngine): placeholder Sprite for the UI part until the engine part's Sprite lands.
namespace UnityEngine
{
    public class Sprite : Object { }
}

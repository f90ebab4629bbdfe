// The engine's stand-in (UnityEngine): placeholder Canvas for the game's UI part until the engine part's lands.
namespace UnityEngine
{
    public class Canvas : Behaviour { }
}

// The engine's stand-in (UnityEngine): placeholder Animator for the game's UI part until the UI part's lands.
namespace UnityEngine
{
    public class Animator : Behaviour { }
}

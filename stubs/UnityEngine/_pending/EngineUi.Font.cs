// The engine's stand-in (UnityEngine): placeholder Font for the UI part until the engine part's Font lands.
namespace UnityEngine
{
    public class Font : Object { }
}

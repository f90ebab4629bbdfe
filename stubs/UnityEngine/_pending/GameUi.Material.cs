// The engine's stand-in (UnityEngine): placeholder Material for the game's UI part until the engine part's Material lands.
namespace UnityEngine
{
    public class Material : Object
    {
        public Material(Material source) { }
    }
}

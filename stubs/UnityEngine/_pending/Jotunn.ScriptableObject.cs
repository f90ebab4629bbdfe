// The engine's stand-in: ScriptableObject placeholder for the Jotunn replacement (the engine part owns it).
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
        public static ScriptableObject CreateInstance(System.Type t) => (ScriptableObject)System.Activator.CreateInstance(t);
    }
}

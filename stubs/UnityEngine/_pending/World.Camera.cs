// The engine's stand-in: Camera placeholder (the engine part owns it) with only what the world part uses.
namespace UnityEngine { public class Camera : Behaviour { public static Camera main => Object.FindObjectOfType<Camera>(); } }

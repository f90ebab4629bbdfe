// The game's stand-in: UiParts, how the UI classes build their parts (a child UI object with one component), the game's font,
// which window takes a press of Escape, and GuiBar, the game's value bar (a value out of a maximum; draws nothing).
using UnityEngine;

internal static class UiParts
{
    internal static readonly TMPro.TMP_FontAsset GameFont = new TMPro.TMP_FontAsset { name = "AveriaSerifLibre-Bold" };
    internal static GameObject Child(Component owner, string name) => Child(owner.gameObject, name);
    // A UI object: placed by a RectTransform under its parent.
    internal static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        go.transform.SetParent(parent.transform, false);
        return go;
    }
    internal static T Part<T>(Component owner, string name) where T : Component => Part<T>(owner.gameObject, name);
    internal static T Part<T>(GameObject parent, string name) where T : Component
    {
        var go = Child(parent, name);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }
    // Escape closes one thing a frame: the window that acts on it takes it, so the Esc menu does not open
    // on the press that closed something else.
    private static int s_escapeFrame = -1;
    internal static bool TakeEscape()
    {
        if (!Input.GetKeyDown(KeyCode.Escape) || s_escapeFrame == Time.frameCount) return false;
        s_escapeFrame = Time.frameCount;
        return true;
    }

    internal static T[] Parts<T>(Component owner, string name, int n) where T : Component
    {
        var a = new T[n];
        for (int i = 0; i < n; i++) a[i] = Part<T>(owner, name + i);
        return a;
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value;
    public float m_maxValue = 1f;

    public void SetValue(float value) => m_value = value;
    public void SetMaxValue(float value) => m_maxValue = value;
}

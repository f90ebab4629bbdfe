/*
 * Draws an IMGUI bar showing how much of the local player's Eitr is reserved by Algiz summons next
 * to how much is free. Awake attaches DrawGui through MagiaGuiGate with a visibility predicate.
 * DrawGui recomputes every value on each call, and the textures and label style are built once on
 * first draw and shared statically.
 */
using UnityEngine;

namespace RuneOfAlgiz;

/// <summary>Horizontal bar above the Eitr bar: green = free Eitr, yellow = reserved (spawned + charging). RuneOfAlgiz.cfg: ShowEitrReserveBar.</summary>
internal class EitrReserveBar : MonoBehaviour
{
    private static Texture2D _bg, _fill, _free;
    private static GUIStyle _label;
    private static bool _ready;

    private void Awake()
    {
        MagiaRuniczna.MagiaGuiGate.Attach(gameObject, "AlgizBar", () => RuneOfAlgizPlugin.ShowEitrReserveBar != null && RuneOfAlgizPlugin.ShowEitrReserveBar.Value, DrawGui);
    }

    private void DrawGui()
    {
        // Checked again here as well as in the gate predicate.
        if (!RuneOfAlgizPlugin.ShowEitrReserveBar.Value) return;
        var player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        float reserved = AlgizFamiliar.ReservedFor(player.GetPlayerID());
        // Nothing is drawn and no textures are built while the reservation is about zero.
        if (reserved <= 0.01f) return;
        Ensure();
        float max = player.GetMaxEitr();
        // Keep the reserved fraction truthful if another effect has temporarily lowered max below reserve.
        float denom = Mathf.Max(1f, max + reserved);
        // Current Eitr is clamped into 0..max before it is used as the free amount.
        float free = Mathf.Clamp(player.GetEitr(), 0f, max);

        float w = Mathf.Min(280f, Screen.width * 0.22f), h = 8f;
        float x = (Screen.width - w) * 0.5f;
        float yEitr = Screen.height - 78f;

        // Total bar: reserved fraction (yellow) + remaining capacity (green).
        float yellow = w * (reserved / denom);
        // For example, with max 100, reserved 50, Eitr 40 and w 280: denom is 150, yellow about
        // 93.3, green about 186.7 and greenFill about 74.7.
        float green = w - yellow;
        // Guards the division when max is near zero; the green part is then drawn empty.
        float greenFill = green * (max > 0.01f ? free / max : 0f);
        GUI.DrawTexture(new Rect(x, yEitr, w, h), _bg);
        GUI.DrawTexture(new Rect(x, yEitr, green, h), _free);
        GUI.DrawTexture(new Rect(x, yEitr, greenFill, h), _fill);
        GUI.DrawTexture(new Rect(x + green, yEitr, yellow, h), _bg);
        Color prev = GUI.color;
        GUI.color = new Color(0.79f, 0.64f, 0.15f, 0.85f);
        GUI.DrawTexture(new Rect(x + green, yEitr, yellow, h), _fill);
        GUI.color = prev;
        // The label shows the reserved amount and denom, meaning max plus reserved rather than the
        // player's max alone.
        MagiaRuniczna.MagiaUiSkin.ShadowLabel(new Rect(x, yEitr - 16, w, 16),
            $"Zajęte: {reserved:0} / Max: {denom:0}", _label);
    }

    private static void Ensure()
    {
        if (_ready) return;
        _bg = Solid(new Color(0.08f, 0.07f, 0.05f, 0.75f));
        _fill = Solid(new Color(0.45f, 0.85f, 0.55f, 0.95f));
        _free = Solid(new Color(0.18f, 0.22f, 0.18f, 0.70f));
        _label = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 11,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.85f, 0.75f, 0.45f, 0.95f) }
        };
        _ready = true;
    }

    private static Texture2D Solid(Color c)
    {
        var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        // Passing true to Apply makes the texture no longer readable, so Unity drops its CPU-side
        // pixel copy.
        t.SetPixel(0, 0, c); t.Apply(false, true);
        return t;
    }
}

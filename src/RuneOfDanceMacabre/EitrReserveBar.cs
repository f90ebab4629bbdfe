/*
 * Draws a thin HUD bar near the bottom centre of the screen. The bar splits the local player's
 * total Eitr into a free part and a part reserved by summons, and current Eitr fills the free
 * part. Awake registers DrawGui with MagiaGuiGate behind the ShowEitrReserveBar toggle. Each draw
 * reads DanceMinion.ReservedFor and paints layered solid-colour textures that are built once and
 * shared through static fields.
 */
using MagiaRuniczna;
using UnityEngine;

namespace RuneOfDanceMacabre
{
    /// <summary>Pozioma belka Eitru: część zajęta przez przywołania vs wolny Eitr (dole ekranu, HUD).</summary>
    internal class EitrReserveBar : MonoBehaviour
    {
        /// <summary>
        /// Textures and label style are shared by every instance. Ensure builds them on the first
        /// draw that gets past the early returns, and _ready stops any rebuild after that.
        /// </summary>
        private static Texture2D _bg;
        private static Texture2D _fill;
        private static Texture2D _free;
        private static GUIStyle _label;
        private static bool _ready;

        private void Awake()
        {
            MagiaRuniczna.MagiaGuiGate.Attach(gameObject, "DanceBar",
                () => RuneOfDanceMacabrePlugin.ShowEitrReserveBar != null && RuneOfDanceMacabrePlugin.ShowEitrReserveBar.Value,
                DrawGui);
        }

        private void DrawGui()
        {

            if (!RuneOfDanceMacabrePlugin.ShowEitrReserveBar.Value) { return; }
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { return; }

            float reserved = DanceMinion.ReservedFor(p.GetPlayerID());
            // With nothing reserved, no bar is drawn at all, not even an empty one.
            if (reserved <= 0.01f) { return; }

            Ensure();
            float eitr = Mathf.Clamp(p.GetEitr(), 0f, p.GetMaxEitr());
            float max = p.GetMaxEitr();
            // The total is max plus reserved, kept at least 1 so the fractions stay finite.
            // Example: max 100, reserved 50 and eitr 60 give denom 150, so on a 280 px bar
            // reservedW is 93.3, eitrW is 186.7 and eitrFillW is 112 (60 % of the free part). The
            // label then reads 50 / 150.
            float denom = Mathf.Max(1f, max + reserved);

            // The width is 22 % of screen width, capped at 280 px; a 1000 px screen gives 220.
            float width = Mathf.Min(280f, Screen.width * 0.22f);
            float height = 8f;
            float x = (Screen.width - width) * 0.5f;
            float y = Screen.height - 78f;
            float reservedFrac = reserved / denom;
            float reservedW = width * reservedFrac;
            float eitrW = width - reservedW;
            float eitrFrac = max > 0.01f ? eitr / max : 0f;
            float eitrFillW = eitrW * eitrFrac;

            // Order matters because later rects paint over earlier ones: the current-Eitr fill
            // must follow the free background, and the reserved segment is repainted over its own
            // background.
            GUI.DrawTexture(new Rect(x, y, width, height), _bg);
            GUI.DrawTexture(new Rect(x, y, eitrW, height), _free);
            GUI.DrawTexture(new Rect(x, y, eitrFillW, height), _fill);
            GUI.DrawTexture(new Rect(x + eitrW, y, reservedW, height), _bg);
            Color old = GUI.color;
            // A gold tint is multiplied into the fill texture to mark the reserved segment. The
            // old colour is restored so later GUI is not tinted.
            GUI.color = new Color(0.79f, 0.64f, 0.15f, 0.85f);
            GUI.DrawTexture(new Rect(x + eitrW, y, reservedW, height), _fill);
            GUI.color = old;
            MagiaUiSkin.ShadowLabel(new Rect(x, y - 16f, width, 16f), $"Zajęte: {reserved:0} / Max: {denom:0}", _label);
        }

        private static void Ensure()
        {
            if (_ready) { return; }
            _bg = Solid(new Color(0.08f, 0.07f, 0.05f, 0.75f));
            _fill = Solid(new Color(0.45f, 0.85f, 0.55f, 0.95f));
            _free = Solid(new Color(0.18f, 0.22f, 0.18f, 0.7f));
            _label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 11, fontStyle = FontStyle.Bold };
            _label.normal.textColor = new Color(0.85f, 0.75f, 0.45f, 0.95f);
            _ready = true;
        }

        private static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            // Mipmaps are not updated, and the texture is marked no longer readable after upload.
            t.Apply(false, true);
            return t;
        }
    }
}

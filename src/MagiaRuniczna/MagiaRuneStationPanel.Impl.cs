/*
 * Implements a hold-to-charge interaction for the panel's transform action and declares the
 * panel's shared state and geometry holders. TransFlowHold runs for every GUI event. A left press
 * on the button starts a hold. Each Repaint while the mouse stays down asks MagiaCastFlow for
 * energy once per frame and draws a progress bar. Reaching the cost sets a one-shot flag that
 * TransFlowGo consumes. TransFlowEnd resets the hold and releases the "Przemiana" channel,
 * cancelling gathered energy unless the charge completed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    public partial class MagiaRuneStationPanel
    {
        // hold-to-charge through TransOn

        private void TransFlowHold(Player p, Rect btn, bool can)
        {
            // When the flow feature is off, any hold in progress is ended and its gathered energy
            // cancelled.
            if (!MagiaCastFlow.TransOn)
            {
                if (_tfHeld) TransFlowEnd(true);
                return;
            }
            var ev = Event.current;
            // The tick is refreshed on every Repaint, so a gap of more than 3 frames (tick 100,
            // now 104) means the panel stopped drawing. A changed item or rune, or losing
            // permission, also voids the charge.
            if (_tfHeld && (Time.frameCount - _tfTick > 3 || _tfItem != _transItem || _tfRune != _transRune || !can))
                TransFlowEnd(true);
            if (!_tfHeld)
            {
                // A hold only starts from a left mouse press inside the button while the action is
                // allowed. Once held, later events skip this block.
                if (!can || ev.type != EventType.MouseDown || ev.button != 0 || !btn.Contains(ev.mousePosition)) return;
                _tfHeld = true;
                _tfE = 0f;
                _tfItem = _transItem;
                _tfRune = _transRune;
                _tfTick = Time.frameCount;
                // -1 lets the first Repaint of a new hold grant energy.
                _tfGrantFrame = -1;
            }

            // Releasing the button before completion cancels the gathered energy.
            if (ev.type == EventType.MouseUp && ev.button == 0)
            {
                TransFlowEnd(true);
                return;
            }
            // Everything below runs only on Repaint, so charging and drawing advance per frame
            // rather than per input event.
            if (ev.type != EventType.Repaint) return;
            _tfTick = Time.frameCount;
            // Catches a release whose MouseUp event never reached this GUI.
            if (!Input.GetMouseButton(0))
            {
                TransFlowEnd(true);
                return;
            }
            // Grant is asked at most once per frame, even if several Repaint events arrive in one
            // frame.
            if (Time.frameCount != _tfGrantFrame)
            {
                _tfGrantFrame = Time.frameCount;
                float got = MagiaCastFlow.Grant("Przemiana", _tfE, TransCost);
                if (got > 0f) _tfE = CastFlowRules.Add(_tfE, got);
            }
            var oldC = GUI.color;
            GUI.color = new Color(Gold.r, Gold.g, Gold.b, 0.85f);
            // The bar's width is the button width scaled by charge progress, and it sits along the
            // button's bottom 8 scaled pixels.
            GUI.DrawTexture(new Rect(btn.x, btn.yMax - 8f * _sc, btn.width * CastFlowRules.Progress(_tfE, TransCost), 8f * _sc), Texture2D.whiteTexture);
            GUI.color = oldC;
            GamePanelSkin.Label(new Rect(btn.x, btn.y - EnchGap * _sc, btn.width, 22f * _sc),
                "przepływ " + _tfE.ToString("0") + " / " + Mathf.RoundToInt(TransCost).ToString() + " Y", _mutedCenter);
            // On completion the energy is not cancelled, and _tfGo carries the result to the next
            // TransFlowGo call.
            if (CastFlowRules.Complete(_tfE, TransCost))
            {
                _tfGo = true;
                TransFlowEnd(false);
            }
        }

        /// <summary>
        /// Returns true at most once per completed charge. The flag is cleared even when can is
        /// false, so a completion that is no longer allowed is dropped.
        /// </summary>
        private bool TransFlowGo(bool can)
        {
            if (!_tfGo) return false;
            _tfGo = false;
            return can;
        }

        private void TransFlowEnd(bool scatter)
        {
            // With scatter false the gathered energy stays uncancelled. The channel is released in
            // both cases.
            if (scatter && _tfE > 0f) MagiaCastFlow.Cancel(_tfE);
            _tfHeld = false;
            _tfE = 0f;
            _tfItem = null;
            MagiaCastFlow.Release("Przemiana");
        }

        private float _sc = 1;
        private float _chargeHeldAt = -10;
        private float _expect = -1, _disp = -1;
        private readonly string[] _orb = new string[3];
        private string _nameField = "";
        private float _craftStart = -1;
        private int _enchRune = -1;
        private float _enchFlashAt = -99;

        // ---- fit label cache --------------------------------------
        private struct FitHit
        {
            internal int Size;
            internal string Text;
            internal string Name;
        }

        private readonly Dictionary<string, FitHit> _fit = new Dictionary<string, FitHit>();
        private float _fitSc = -1;

        private bool _fullWas = true;
        private float _fullAt = -99;
        private string _enchName = "";
        private int _transRune = -1;
        private float _transFlashAt = -99;
        private string _transName = "";
        private int _wardRune = -1;

        private int _tfTick = -10;   // frame stamp for stale-hold guard
        private int _tfGrantFrame = -1;
        private int _tfRune = -1;

        // ---- Layout -----------------------------------------------

        internal sealed class Layout
        {
            internal Rect Panel;
            internal Rect Header;
            internal Rect Left;
            internal Rect Right;
            internal Rect Side;
            internal Rect Hint;
            internal float Sc;
        }

        internal sealed class CircleGeo
        {
            internal Vector2 C;
            internal float Rune;
            internal float Sep;
            internal float OrbC;
            internal float OrbR;
            internal float DotR;
            internal float LineW;
            internal Rect Btn;
            internal float LineH;
            /// <summary>
            /// Each three-slot array holds one entry per orb, matching the three strings in _orb.
            /// </summary>
            internal readonly Vector2[] Orb = new Vector2[3];
            internal readonly Vector2[] Dot = new Vector2[3];
            internal readonly Rect[] Label = new Rect[3];
            internal readonly TextAnchor[] Align = new TextAnchor[3];
        }

        private static readonly Dictionary<string, Texture2D> s_discCache = new Dictionary<string, Texture2D>();
        private static readonly Texture2D[] s_ringIcon = new Texture2D[6];
        internal static readonly Color OrbFill = new Color(0.11f, 0.10f, 0.09f, 0.92f);
        /// <summary>
        /// "Przemiana" is also the channel name that TransFlowHold passes to Grant and Release.
        /// </summary>
        internal static readonly string[] Tabs = { "Tworzenie", "Nasycanie", "Przemiana", "Zaklinanie" };

        private static readonly Color Gold = new Color(0.9f, 0.75f, 0.45f, 1f);
        private static readonly Color Track = new Color(0.33f, 0.30f, 0.26f, 1f);
        private static readonly Color Dim = new Color(0.45f, 0.4f, 0.32f, 1f);
        private static readonly RectOffset s_noPad = new RectOffset(0, 0, 0, 0);

        internal static readonly Color GeboBlue = new Color(0.55f, 0.65f, 0.92f);

        // ---- Enchant geometry ---------------------------------

        internal sealed class EnchGeo
        {
            internal Vector2 C;
            internal float Ring;
            internal float Cell;
            internal float Medal;
            internal Rect Head;
            internal float OrbAxis;
            internal Rect Block;
            internal Rect Btn1;
            internal Rect Btn2;
            internal Rect Missing;
            /// <summary>
            /// The orb arrays have three slots, one per orb, as in CircleGeo.
            /// </summary>
            internal Rect[] Orb = new Rect[3];
            internal Rect[] OrbText = new Rect[3];
        }

    }
}

/*
 * While Keep keeps being called, this component shows a Naudiz field at a pillar's glyph and draws
 * streams to hostile characters in range. Keep sets the pillar and radius and extends visibility
 * by 1.5 s; after that, Update hides the field, and Off hides it at once. The field is created
 * lazily. Targets are rescanned every 0.25 s, with at most 8 streams per scan.
 */
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    internal class PillarDrainFx : MonoBehaviour
    {
        private RuneOfNaudiz.NaudizField _field;
        private float _scanAt;
        private float _until;
        // Slup, ktory pobiera eitr, i jego promien
        private MagiaPillarPiece _pc;
        private float _r;
        internal static int Drawn;
        internal const bool FieldGlyph = false;
        internal void Keep(MagiaPillarPiece pc, float r) { _pc = pc; _r = r; _until = Time.time + 1.5f; }
        internal void Off() { _until = 0f; if (_field != null) _field.Hide(); }
        private void Update()
        {
            if (_pc == null || Time.time > _until)
            {
                if (_field != null)
                {
                    _field.Hide();
                }
                return;
            }
            Vector3 g = _pc.GlyphWorld;
            if (_field == null)
            {
                try
                {
                    // If Create throws, _field stays null, so the next Update tries again.
                    _field = RuneOfNaudiz.NaudizField.Create("SlupNaudiz"); _field.OwnGlyph = false;
                }
                catch (System.Exception e)
                {
                    MagiaLog.Site("MagiaPillarAura.L390", e); return;
                }
            }
            _field.Show(g, _r);
            if (Time.time < _scanAt)
            {
                return;
            }
            // Drawn is static, so it holds the count from whichever instance scanned last.
            _scanAt = Time.time + 0.25f; Drawn = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (Drawn >= 8)
                {
                    break;
                }
                if (!MagiaPillarAura.Hostile(c) || Vector3.Distance(g, c.GetCenterPoint()) > _r)
                {
                    continue;
                }
                Vector3 at = c.GetCenterPoint();
                // A hit hides the target only if the collider belongs to neither the target nor
                // this pillar, so hitting either one still lets the stream through.
                if (Physics.Linecast(g, at, out RaycastHit hit, MagiaPillarAura.s_rayMask)
                    && hit.collider != null && hit.collider.GetComponentInParent<Character>() != c
                    && hit.collider.GetComponentInParent<MagiaPillarPiece>() != _pc)
                {
                    continue;
                }
                // 0.36.107: iskry ciagu na WIDOCZNYM wrogu
                _field.EmitStream(at, 3);
                Drawn++;
            }
        }
        /// <summary>
        /// The field's object goes with this component, so it is not left behind.
        /// </summary>
        private void OnDestroy() { if (_field != null) { Destroy(_field.gameObject); } }
    }
}

/*
 * Keeps a worn amulet model in front of its wearer's chest and swaps its emissive material as the
 * glow fades in and out. Start finds the owning Player and the child renderers once. Each
 * LateUpdate then re-places the model from its parent, reads two flags from the player's ZDO and
 * eases _glow toward 1 or 0. Only when the lit state crosses 0.5 does it write
 * MagiaAmulet.MatsFor's second material into slot 1 of each renderer; any exception is logged and
 * the component turns itself off.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    internal class MagiaAmuletWorn : MonoBehaviour
    {
        internal const string AttachName = "attach_Spine2";
        internal const float Height = 0.135f;

        internal static readonly Vector3 Offset = new Vector3(0f, 0.17f, 0.15f);
        internal static readonly Color EmFull =
            new Color(1f, 0.2f, 0.15f) * 2f;

        internal int Kind;
        private Player _player;
        private Renderer[] _rends;
        private ZNetView _nv;
        private bool _matSet;
        private float _glow = 1f;
        private bool _lastLit = true;
        /// <summary>
        /// Harmony accessor for Character's private m_nview, built once and shared by every
        /// instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> s_nview =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        internal static ZNetView NView(Character c)
        {
            return c != null ? s_nview(c) : null;
        }

        /// <summary>
        /// Scales EmFull between 5% and 100% of full by the clamped glow, e.g. glow 0.5 gives
        /// EmFull × 0.525.
        /// </summary>
        internal static Color BulbColor(float glow)
        {
            return EmFull * Mathf.Lerp(0.05f, 1f, Mathf.Clamp01(glow));
        }

        private void Start()
        {
            _player = GetComponentInParent<Player>();
            _rends = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in _rends)
            {
                if (r == null)
                {
                    continue;
                }

                r.shadowCastingMode = ShadowCastingMode.Off;
                // Renderers stay hidden unless the model sits under a Player or a VisEquipment.
                r.enabled = _player != null || GetComponentInParent<VisEquipment>() != null;
            }
        }

        private void LateUpdate()
        {
            try
            {
                Transform par = transform.parent;
                if (par == null)
                {
                    return;
                }

                Transform owner = _player != null ? _player.transform : par.root;
                transform.position = par.position + owner.up * Offset.y + owner.forward * Offset.z;
                transform.rotation = owner.rotation;
                // Inverting the parent's x scale keeps the model at unit world size, e.g. parent
                // scale 0.5 gives localScale 2; a near-zero scale falls back to 1.
                float l = par.lossyScale.x;
                transform.localScale = Vector3.one * (l > 0.0001f ? 1f / l : 1f);

                // Without a Player the amulet counts as worn; for a player either ZDO flag lights
                // it.
                bool wear = true;
                if (_player != null)
                {
                    if (_nv == null)
                    {
                        _nv = NView(_player);
                    }

                    ZNetView bnv = _nv;
                    wear = bnv != null && bnv.IsValid() && bnv.GetZDO() != null
                        && (bnv.GetZDO().GetBool("mr_amulet_swieci", false)
                            || bnv.GetZDO().GetBool("mr_amulet_aktywny", false));
                }
                // At 0.8 per second a full fade takes 1.25 s, so lit flips about 0.63 s after a
                // flag changes.
                _glow = Mathf.MoveTowards(_glow, wear ? 1f : 0f, Time.deltaTime * 0.8f);
                bool lit = _glow > 0.5f;
                // Materials are rewritten only on the first pass and when lit changes.
                if (_matSet && lit == _lastLit)
                {
                    return;
                }

                _matSet = true;
                _lastLit = lit;
                Material em = MagiaAmulet.MatsFor(Kind, lit)[1];
                if (em == null)
                {
                    return;
                }

                foreach (Renderer r in _rends)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    // The array is written back because the getter returns a copy; single-material
                    // renderers are skipped.
                    Material[] m = r.sharedMaterials;
                    if (m.Length > 1 && m[1] != em)
                    {
                        m[1] = em;
                        r.sharedMaterials = m;
                    }
                }
            }
            catch (System.Exception e)
            {
                MagiaLog.Site("MagiaAmuletWorn.LateUpdate", e);
                // Turning off stops the same error from being logged every frame.
                enabled = false;
            }
        }
    }
}

/*
 * Replays attacks across clients through a counter on the player's ZDO: the owner's Attack call
 * raises "ansuz_attack_seq" and stores a trigger name, and every instance's Update fires that
 * trigger once each time the counter changes. Start snapshots the renderers and the current
 * counter, so an attack from before this component started is not replayed. Update also pushes
 * locomotion bools every frame. Materials are swapped only when the camouflage state flips, and
 * ghost materials are built lazily and destroyed in OnDestroy.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RuneOfAnsuz
{
    // Replays attack triggers synced through the owner's ZDO, feeds locomotion
    // bools to the form's animator, and swaps renderers to translucent ghost
    // materials while the player is camouflaged.
    internal sealed class AnsuzVisualState : MonoBehaviour
    {
        /// <summary>
        /// These three lists are parallel and share an index; a _ghost entry stays null until that
        /// renderer is first faded.
        /// </summary>
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Material[]> _original = new List<Material[]>();
        private readonly List<Material[]> _ghost = new List<Material[]>();
        private Player _player;
        private Animator _anim;
        private bool _faded;
        private int _lastAttack;

        private void Start()
        {
            _player = GetComponentInParent<Player>();
            _anim = GetComponentInChildren<Animator>(true);
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers are left out, so they keep their own
                // materials while faded.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                {
                    continue;
                }

                _renderers.Add(r);
                _original.Add(r.sharedMaterials);
                _ghost.Add(null);
            }

            var z = GetZdo();
            // Seeding with the current counter means a component that starts late does not fire a
            // stale trigger.
            _lastAttack = z != null ? z.GetInt("ansuz_attack_seq", 0) : 0;
        }

        private ZDO GetZdo()
        {
            var nview = _player != null ? _player.GetComponent<ZNetView>() : null;
            return nview != null && nview.IsValid() ? nview.GetZDO() : null;
        }

        internal static void Attack(Player p, string trigger)
        {
            var nview = p != null ? p.GetComponent<ZNetView>() : null;
            // Only the owner may write the ZDO, so calls on other clients do nothing.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            var form = AnsuzEnvironment.FormOf(p);
            // Only "attack" and "throw" are remapped to the form prefab's own animation; any other
            // trigger is synced unchanged.
            if ((trigger == "attack" || trigger == "throw") && form > 0 && AnsuzFormRules.Valid(form))
            {
                var dummy = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(AnsuzFormsConfig.Prefab(form))
                    : null;
                var h = dummy != null ? dummy.GetComponent<Humanoid>() : null;
                if (h != null && h.m_defaultItems != null)
                {
                    foreach (var it in h.m_defaultItems)
                    {
                        var drop = it != null ? it.GetComponent<ItemDrop>() : null;
                        var a = drop?.m_itemData?.m_shared?.m_attack;
                        // A projectile attack matches "throw" and a non-projectile attack matches
                        // "attack"; the first default item with a non-empty m_attackAnimation
                        // wins, and if none matches the trigger keeps its generic name.
                        if (a != null && (a.m_attackProjectile != null) == (trigger == "throw"))
                        {
                            var f = AccessTools.Field(typeof(Attack), "m_attackAnimation");
                            var v = f != null ? f.GetValue(a) as string : null;
                            if (!string.IsNullOrEmpty(v))
                            {
                                trigger = v;
                                break;
                            }
                        }
                    }
                }
            }

            var z = nview.GetZDO();
            // A counter is used instead of a flag so that the same trigger twice in a row still
            // shows up as a change.
            z.Set("ansuz_attack_seq", z.GetInt("ansuz_attack_seq", 0) + 1);
            z.Set("ansuz_attack_trigger", trigger);
        }

        private void Update()
        {
            if (_player == null)
            {
                return;
            }

            var z = GetZdo();
            if (z != null)
            {
                var seq = z.GetInt("ansuz_attack_seq", 0);
                if (seq != _lastAttack)
                {
                    _lastAttack = seq;
                    AnsuzFormModel.Trigger(_anim, z.GetString("ansuz_attack_trigger", "attack"));
                }
            }

            if (_anim != null)
            {
                var swim = _player.IsSwimming();
                AnsuzFormModel.Bool(_anim, "inWater", swim);
                AnsuzFormModel.Bool(_anim, "swimming", swim);
                AnsuzFormModel.Bool(_anim, "onGround", _player.IsOnGround());
                // "flying" is true only for form 4 while it is neither grounded nor swimming.
                AnsuzFormModel.Bool(_anim, "flying", AnsuzEnvironment.FormOf(_player) == 4 && !_player.IsOnGround() && !swim);
            }

            var faded = AnsuzEnvironment.Camouflaged(_player);
            // Returning here means materials are reassigned only on a camouflage transition, not
            // every frame.
            if (faded == _faded)
            {
                return;
            }

            _faded = faded;
            for (var i = 0; i < _renderers.Count; i++)
            {
                if (_renderers[i] == null)
                {
                    continue;
                }

                if (faded && _ghost[i] == null)
                {
                    var shader = Shader.Find("Sprites/Default");
                    if (shader == null)
                    {
                        // With no shader, this renderer is skipped and its ghost stays null, so
                        // the build is retried on the next fade.
                        continue;
                    }

                    var src = _original[i];
                    var mats = new Material[src.Length];
                    for (var m = 0; m < mats.Length; m++)
                    {
                        mats[m] = new Material(shader) { color = new Color(0.7f, 0.9f, 1f, 0.22f) };
                        // The source texture is copied only when the original material has
                        // _MainTex; otherwise the ghost is a flat tint.
                        if (src[m] != null && src[m].HasProperty("_MainTex"))
                        {
                            mats[m].mainTexture = src[m].mainTexture;
                        }
                    }

                    _ghost[i] = mats;
                }

                // If no ghost could be built, the original materials are used even while faded.
                _renderers[i].sharedMaterials = faded && _ghost[i] != null ? _ghost[i] : _original[i];
            }
        }

        private void OnDestroy()
        {
            // Only ghost materials created here are destroyed; the original shared materials are
            // left alone.
            foreach (var mats in _ghost)
            {
                if (mats != null)
                {
                    foreach (var m in mats)
                    {
                        if (m != null)
                        {
                            Destroy(m);
                        }
                    }
                }
            }
        }
    }
}

/*
 * Shows other players' transformed forms on this client. It reads form markers from each remote
 * player's networked ZDO, builds a local look-alike model under that player's transform, and hides
 * the player's own renderers. LateUpdate calls Scan at most every 0.25 s; Scan creates, replaces
 * or drops entries in _remotes. Every frame, LateUpdate then animates each model from the player's
 * movement since the last frame and keeps the hidden renderers off. Clear undoes one entry: it
 * re-enables the recorded renderers and destroys the model. It runs when a form changes, a player
 * object is destroyed, or this component goes away.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RuneOfAnsuz
{
    /// <summary>
    /// Rysuje innym członkom drużyny postać przemienioną gracza wg znaczników na jego obiekcie
    /// (ansuz_form_v1 / ansuz_wolf / ansuz_serpent / ansuz_drake).
    /// </summary>
    internal class AnsuzFormPeer : MonoBehaviour
    {
        /// <summary>
        /// Per-player state. Form is the form code being shown, Last is the player's position from
        /// the previous frame, used to estimate velocity, and Hidden holds the renderers this
        /// component switched off and must switch back on.
        /// </summary>
        private sealed class Remote
        {
            public Player P;
            public int Form;
            public GameObject Model;
            public Animator Anim;
            public Vector3 Last;
            public readonly AnsuzDrake.Pose Pose = new AnsuzDrake.Pose();
            public readonly List<Renderer> Hidden = new List<Renderer>();
        }

        /// <summary>
        /// Keyed by the remote Player object. A destroyed player compares equal to null under
        /// Unity's operator, which is how Scan finds stale entries.
        /// </summary>
        private readonly Dictionary<Player, Remote> _remotes = new Dictionary<Player, Remote>();
        private readonly List<Player> _drop = new List<Player>();
        private float _scanAt;
        /// <summary>
        /// Number of remote players given a non-zero form in the latest scan. It is reset to 0 at
        /// the start of each scan.
        /// </summary>
        internal static int Shown;

        private void LateUpdate()
        {
            // Scanning reads ZDOs and may build models, so it is throttled to four times a second
            // rather than run every frame.
            if (Time.time >= _scanAt)
            {
                _scanAt = Time.time + 0.25f;
                Scan();
            }
            // The floor keeps the velocity division finite when a frame reports zero elapsed time.
            float dt = Mathf.Max(0.001f, Time.deltaTime);
            foreach (Remote r in _remotes.Values)
            {
                if (r.P == null || r.Model == null) continue;
                Vector3 pos = r.P.transform.position;
                // Velocity comes from position deltas. For example, a move of 0.1 m in a 0.02 s
                // frame gives 5 m/s.
                Vector3 v = (pos - r.Last) / dt;
                r.Last = pos;
                // Form 3 (drake) gets the full 3D velocity and its own pose driver. The other
                // forms only feed horizontal speed to the animator.
                if (r.Form == 3)
                {
                    AnsuzDrake.Drive(r.Anim, r.Model.transform, r.P.transform, v, r.Pose, dt);
                    // Renderers are forced off every frame, not only at build time, so any that
                    // get re-enabled elsewhere stay hidden.
                    foreach (Renderer x in r.Hidden) { if (x != null && x.enabled) x.enabled = false; }
                    continue;
                }
                // Vertical motion is dropped so that falling or jumping does not inflate
                // forward_speed.
                v.y = 0f;
                if (r.Anim != null)
                {
                    // Any exception is logged against this site, so the loop still updates the
                    // remaining remotes.
                    try { r.Anim.SetFloat("forward_speed", v.magnitude); }
                    catch (Exception e) { MagiaRuniczna.MagiaLog.Site("RuneOfAnsuz/AnsuzFormPeer.LateUpdate#1", e); }
                }
                foreach (Renderer x in r.Hidden) { if (x != null && x.enabled) x.enabled = false; }
            }
        }

        private void Scan()
        {
            Player local = Player.m_localPlayer;
            _drop.Clear();
            foreach (KeyValuePair<Player, Remote> kv in _remotes)
            {
                // Destroyed keys are collected first because removing entries from a dictionary
                // while enumerating it throws.
                if (kv.Key == null) _drop.Add(kv.Key);
            }
            foreach (Player p in _drop) { Clear(_remotes[p]); _remotes.Remove(p); }
            Shown = 0;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == local) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
                int form = 0;
                if (z != null)
                {
                    // The numeric marker wins only for extra forms 4–7 and only with expanded
                    // forms switched on. Otherwise the legacy flags are tried in wolf, serpent,
                    // drake order, so the first flag set wins. For example, ansuz_form_v1 = 2 is
                    // not Extra and falls through to the flags.
                    int v = z.GetInt("ansuz_form_v1", -1);
                    if (AnsuzFormsConfig.On && AnsuzFormRules.Extra(v)) form = v;
                    else if (z.GetBool("ansuz_wolf", false)) form = 1;
                    else if (z.GetBool("ansuz_serpent", false)) form = 2;
                    else if (z.GetBool("ansuz_drake", false)) form = 3;
                }
                // Dead players show no form, which also tears down an existing model on the next
                // line.
                if (p.IsDead()) form = 0;
                Remote r; _remotes.TryGetValue(p, out r);
                // A form change discards the old model entirely; the replacement is built later in
                // this same pass.
                if (r != null && r.Form != form) { Clear(r); _remotes.Remove(p); r = null; }
                if (form == 0) continue;
                // Shown is counted before the build, so it includes players whose model fails to
                // build.
                Shown++;
                if (r == null)
                {
                    r = new Remote { P = p, Form = form, Last = p.transform.position };
                    // Extra forms use AnsuzFormModel and the drake uses its own model. Wolf and
                    // serpent get a stripped copy of the game prefab from Build.
                    r.Model = AnsuzFormRules.Extra(form) ? AnsuzFormModel.Build(form, p.transform)
                        : form == 3 ? AnsuzDrake.BuildModel("AnsuzObcySmok") : Build(form == 1 ? "Wolf" : "Serpent");
                    // A failed build stores no entry, so the next scan tries again.
                    if (r.Model == null) continue;
                    // Passing worldPositionStays false makes the offsets set below relative to the
                    // player.
                    r.Model.transform.SetParent(p.transform, false);
                    // Extra-form models keep whatever local placement they have after parenting;
                    // only forms 1–3 are positioned here.
                    if (!AnsuzFormRules.Extra(form))
                    {
                    if (form == 3)
                    {
                        AnsuzDrake.Place(r.Model, p.transform);
                    }
                    else if (form == 1)
                    { r.Model.transform.localPosition = new Vector3(0f, 0.05f, 0.15f);
                      // The wolf's scale depends on the expanded-forms switch: 1.75 when it is on,
                      // 0.92 when it is off.
                      r.Model.transform.localScale = Vector3.one * (AnsuzFormsConfig.On ? 1.75f : 0.92f); }
                    else { r.Model.transform.localPosition = new Vector3(0f, 0.15f, 0.3f); float rl; AnsuzSerpent.FitTotal(r.Model, out rl); }
                    }
                    if (r.Model.GetComponent<AnsuzVisualState>() == null) r.Model.AddComponent<AnsuzVisualState>();
                    r.Anim = r.Model.GetComponentInChildren<Animator>(true);
                    // AlwaysAnimate keeps the animator running while its renderers are off-screen.
                    if (r.Anim != null) { r.Anim.enabled = true; r.Anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; }
                    foreach (Renderer rr in p.GetComponentsInChildren<Renderer>(true))
                    {
                        // Only renderers that are currently enabled are hidden and recorded. Clear
                        // therefore re-enables exactly those and leaves renderers that were
                        // already off untouched.
                        if (rr == null || !rr.enabled) continue;
                        // The model is itself a child of the player, so its own renderers must be
                        // skipped here.
                        if (rr.transform.IsChildOf(r.Model.transform)) continue;
                        rr.enabled = false; r.Hidden.Add(rr);
                    }
                    _remotes[p] = r;
                }
            }
        }

        private void OnDestroy()
        {
            // Restores every hidden renderer so remote players do not stay invisible once this
            // component is gone.
            foreach (Remote r in _remotes.Values) Clear(r);
            _remotes.Clear();
        }

        private static void Clear(Remote r)
        {
            // The null check covers renderers destroyed together with their owner.
            foreach (Renderer rr in r.Hidden) { if (rr != null) rr.enabled = true; }
            r.Hidden.Clear();
            if (r.Model != null) Destroy(r.Model);
        }

        /// <summary>
        /// Returns null when there is no scene instance or no such prefab, and Scan then skips that
        /// player.
        /// </summary>
        private static GameObject Build(string prefabName)
        {
            GameObject src = null;
            try { if (ZNetScene.instance != null) src = ZNetScene.instance.GetPrefab(prefabName); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("AnsuzFormPeer.Build#1", ex); }
            if (src == null) return null;
            GameObject g;
            // The flag suppresses ZNetView initialization while the copy is instantiated. The
            // finally block resets it even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try { g = Instantiate(src); } finally { ZNetView.m_forceDisableInit = false; }
            g.name = "AnsuzObcy" + prefabName;
            // Components are visited in the order AnsuzStrip.Ordered gives. Matching ones are
            // removed at once with DestroyImmediate, not deferred.
            foreach (MonoBehaviour m in AnsuzStrip.Ordered(g))
            {
                if (m == null) continue;
                string name = m.GetType().Name;
                // Matching uses Contains, so any type name containing AI, ZNet, Drop and the other
                // listed fragments is removed as well.
                if (AnsuzStrip.Dependent(name) || name == "Humanoid" || name == "Character"
                    || name == "Tameable" || name.Contains("AI") || name.Contains("ZNet")
                    || name.Contains("Talker") || name.Contains("VisEquipment") || name.Contains("FootStep")
                    || name.Contains("Drop") || name.Contains("ZSyncAnimation") || name.Contains("ZSyncTransform")) DestroyImmediate(m);
            }
            // Colliders, rigidbodies and ZNetViews are removed with the deferred Destroy.
            foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (Rigidbody rb in g.GetComponentsInChildren<Rigidbody>(true)) Destroy(rb);
            foreach (ZNetView nv in g.GetComponentsInChildren<ZNetView>(true)) Destroy(nv);
            // Bird and Valkyrie prefabs get BirdQuieter. Every other prefab goes through
            // AnsuzSfx.Silence with a label naming it.
            if (AnsuzMark.IsBirdPrefab(prefabName)
                || prefabName.IndexOf("Valkyrie", StringComparison.OrdinalIgnoreCase) >= 0) AnsuzFlight.BirdQuieter(g);
            else AnsuzSfx.Silence(g, "u innych " + prefabName);
            return g;
        }
    }
}

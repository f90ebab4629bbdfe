/*
 * Drives a placeable point-light lamp whose settings (mode, colour, size, height, effect, speed)
 * live in the networked object's ZDO. Properties read these settings on every access, and setters
 * claim ownership before writing. Interact only records E presses. Update then decides whether a
 * press was a short tap (cycle the mode) or a hold of 0.55 s or more (open the panel), and
 * refreshes the light, glow renderers, heat collider and orb motion every frame. Mount picks a
 * table, ceiling or wall attachment, either from a value stored in the ZDO or by raycasting. While
 * building, a Harmony postfix on the player's placement-ghost update re-runs mounting on the ghost
 * every frame.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace MagiaRuniczna
{
    /// <summary>
    /// Lampka runiczna: ruchome punktowe światło z własnym kolorem.
    /// Tryby: jasna → przygaszona → zgaszona.
    /// Mocowanie: na stole, pod sufitem albo na ścianie.
    /// </summary>
    public sealed class MagiaNightLampPiece : MonoBehaviour, Interactable, Hoverable, IMagiaLampEdit
    {
        /// <summary>
        /// Null or invalid on a build ghost. Every ZDO-backed property then falls back to its
        /// default, and Mount treats the object as being in build mode.
        /// </summary>
        private ZNetView _nv;
        /// <summary>
        /// Orb parts found under LampkaModel/Kula in Awake. Any of them may be null, and each use
        /// checks first.
        /// </summary>
        private Transform _orb, _shell, _core, _halo, _heatT;
        /// <summary>
        /// Mount activates only the support that matches _mount, every frame.
        /// </summary>
        private Transform _podStand, _podHang, _podWall;
        private Transform _model;
        /// <summary>
        /// World-space offset from the lamp to the surface it is mounted on, along the chosen axis.
        /// Its local-space form becomes the position of _model.
        /// </summary>
        private Vector3 _gap;
        /// <summary>
        /// _mount is 0 table, 1 ceiling, 2 wall, or -1 when not yet decided. _mountCand holds the
        /// last detection result, so a ghost adopts a new mount only after two detections in a row
        /// agree.
        /// </summary>
        private int _mount = -1, _mountCand = -1;
        /// <summary>
        /// Horizontal direction from the lamp toward the wall. The wall support faces the opposite
        /// way, and the orb is pushed along its negation.
        /// </summary>
        private Vector3 _wallDir = Vector3.forward;
        /// <summary>
        /// Time before which Mount skips re-detection. A value of -1 makes the next Mount call
        /// detect at once.
        /// </summary>
        private float _mountAt = -1f;
        private Light _light;
        private Collider _heat;
        private Renderer[] _glow;
        /// <summary>
        /// One property block reused for every glow renderer, so colours change without touching
        /// the shared materials and without allocating each frame.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        private static readonly int TintId = Shader.PropertyToID("_TintColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Reflected handle to the game's placement raycast. GhostMount treats a null handle as no
        /// hit.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_rayTest = AccessTools.Method(typeof(Player), "PieceRayTest");
        private static readonly AccessTools.FieldRef<Player, GameObject> s_ghostRef = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        /// <summary>
        /// Buffer shared by all lamps for RaycastNonAlloc. Hits beyond the first eight along one
        /// ray are not seen.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[8];
        /// <summary>
        /// Counts ghost applications. Only the first one writes a log line.
        /// </summary>
        internal static int GhostApplies866;
        /// <summary>
        /// Rest position of the orb in local space. Mount rewrites it from the mount type and lift,
        /// and Update adds the bobbing offset on top.
        /// </summary>
        private Vector3 _orbBase;
        private float _pressAt = -1f;      // start przytrzymania E (Time.time); -1 = puszczone
        private float _lastHoldCall = -1f; // ostatnie wywołanie Interact(hold) = lagawe puszczenie
        private bool _pendingToggle;       // krótkie przytrzymanie do resolvu w Update
        private bool _holding;             // jednokrotny OpenPanel na przytrzymanie
        /// <summary>
        /// ZDO keys for the detected mount. ZMountSet tells a stored table mount (0) apart from a
        /// mount that was never stored.
        /// </summary>
        private const string ZMount = "mr_lampa_moc";
        private const string ZMountSet = "mr_lampa_moc_ok";
        private const string ZWallX = "mr_lampa_wx", ZWallY = "mr_lampa_wy", ZWallZ = "mr_lampa_wz";

        /// <summary>
        /// Caches child transforms by fixed hierarchy paths. GhostApply866 calls this again if
        /// _model is still null, so it must tolerate running more than once.
        /// </summary>
        private void Awake()
        {
            this._nv = this.GetComponent<ZNetView>();
            this._orb = this.transform.Find("LampkaModel/Kula");
            if (this._orb != null)
            {
                this._orbBase = this._orb.localPosition;
                this._shell = this._orb.Find("Skorupa");
                this._core = this._orb.Find("Jadro");
                this._halo = this._orb.Find("Halo");
                this._light = this._orb.GetComponentInChildren<Light>();
            }
            Transform heat = this.transform.Find("Cieplo");
            if (heat != null)
            {
                this._heatT = heat;
                this._heat = heat.GetComponent<Collider>();
            }
            // Podpórki dla poszczególnych mocowań: stół, sufit, ściana.
            this._podStand = transform.Find("LampkaModel/PodStand");
            this._podHang = transform.Find("LampkaModel/PodHang");
            this._podWall = transform.Find("LampkaModel/PodWall");
            this._model = transform.Find("LampkaModel");

            // Glow list is shell, core, halo, in that order, for whichever parts exist. A part
            // without a Renderer adds a null entry, which Update skips.
            System.Collections.Generic.List<Renderer> g = new System.Collections.Generic.List<Renderer>();
            if (this._shell != null) g.Add(this._shell.GetComponent<Renderer>());
            if (this._core != null) g.Add(this._core.GetComponent<Renderer>());
            if (this._halo != null) g.Add(this._halo.GetComponent<Renderer>());
            this._glow = g.ToArray();
            this._mpb = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Explicit interface member that gives the editor the component's Transform through
        /// IMagiaLampEdit.
        /// </summary>
        Transform IMagiaLampEdit.transform { get { return this.transform; } }

        /// <summary>Stan edytora (IMagiaLampEdit).</summary>
        public bool EditColor { get { return true; } }
        public bool EditOrb { get { return true; } }
        public string PanelTitle { get { return "Lampka runiczna"; } }

        /// <summary>
        /// Each getter reads the ZDO live and returns a default when the view is missing or
        /// invalid, so a ghost shows mode 0, size 1 and height 0. Mode itself is not clamped here;
        /// callers clamp it.
        /// </summary>
        public int Mode { get { return this._nv != null && this._nv.IsValid() ? this._nv.GetZDO().GetInt("mr_lamp_mode", 0) : 0; } }
        /// <summary>
        /// Stored values outside the range are clamped on read, e.g. 12 reads as 9 and 0.1 reads as
        /// 0.4.
        /// </summary>
        public float Size { get { return this._nv != null && this._nv.IsValid() ? Mathf.Clamp(this._nv.GetZDO().GetFloat("mr_lamp_size", 1f), 0.4f, 9f) : 1f; } }
        public float Height { get { return this._nv != null && this._nv.IsValid() ? Mathf.Clamp(this._nv.GetZDO().GetFloat("mr_lamp_height", 0f), 0f, 2f) : 0f; } }
        public void SetSize(float v) { this.SetF("mr_lamp_size", Mathf.Clamp(v, 0.4f, 9f)); }
        public void SetHeight(float v) { this.SetF("mr_lamp_height", Mathf.Clamp(v, 0f, 2f)); }

        // --- Efekt świetlny ---
        public int Fx { get { return this._nv != null && this._nv.IsValid() ? MagiaNightLampRules.FxClamp(this._nv.GetZDO().GetInt("mr_lamp_fx", 0)) : 0; } }
        public void SetFx(int v) { this.Set("mr_lamp_fx", MagiaNightLampRules.FxClamp(v)); }
        public int Speed { get { return this._nv != null && this._nv.IsValid() ? this._nv.GetZDO().GetInt("mr_lamp_speed2", 0) : 0; } }
        /// <summary>
        /// Hue wraps rather than clamps: 1.25 reads as 0.25 and -0.1 reads as 0.9.
        /// </summary>
        public float Hue { get { return this._nv != null && this._nv.IsValid() ? Mathf.Repeat(this._nv.GetZDO().GetFloat("mr_lamp_hue", 0.07f), 1f) : 0.07f; } }
        public float Sat { get { return this._nv != null && this._nv.IsValid() ? Mathf.Clamp01(this._nv.GetZDO().GetFloat("mr_lamp_sat", 0.85f)) : 0.85f; } }
        public float Gain { get { return this._nv != null && this._nv.IsValid() ? Mathf.Clamp(this._nv.GetZDO().GetFloat("mr_lamp_gain", 1f), 0.2f, 4f) : 1f; } }

        /// <summary>
        /// Takes ownership when this client is not the owner, so any setter called here takes over
        /// the ZDO. Returns false only when there is no valid view, and the write is then dropped.
        /// </summary>
        private bool Own()
        {
            if (this._nv == null || !this._nv.IsValid()) return false;
            if (!this._nv.IsOwner()) this._nv.ClaimOwnership();
            return true;
        }

        private void Set(string key, int v) { if (this.Own()) this._nv.GetZDO().Set(key, v); }
        private void SetF(string key, float v) { if (this.Own()) this._nv.GetZDO().Set(key, v); }
        public void SetMode(int m)
        {
            this.Set("mr_lamp_mode", Mathf.Clamp(m, 0, 2));
        }
        public void SetSpeed(int v) { this.Set("mr_lamp_speed2", Mathf.Clamp(v, 0, 2)); }
        public void SetGain(float g) { this.SetF("mr_lamp_gain", Mathf.Clamp(g, 0.2f, 4f)); }
        /// <summary>
        /// Choosing a colour while in mode 2, the off mode in the class summary's order, switches
        /// the lamp back to mode 0.
        /// </summary>
        public void SetHue(float h)
        {
            this.SetF("mr_lamp_hue", Mathf.Repeat(h, 1f));
            if (this.Mode == 2) this.SetMode(0);
        }
        public void SetSat(float v) { this.SetF("mr_lamp_sat", Mathf.Clamp01(v)); }
        /// <summary>
        /// Out-of-range indices are clamped to the preset table. Through SetHue, applying a preset
        /// can also move the lamp out of mode 2.
        /// </summary>
        public void SetPreset(int i)
        {
            i = Mathf.Clamp(i, 0, MagiaNightLampRules.PresetHue.Length - 1);
            this.SetHue(MagiaNightLampRules.PresetHue[i]);
            this.SetSat(MagiaNightLampRules.PresetSat[i]);
        }

        /// <summary>
        /// Compares hue on the colour circle within 2 degrees and saturation within 0.03, and
        /// returns the first match or -1. Example: hue 0.995 (358.2°) against a preset at 0.0 gives
        /// a 1.8° difference and matches.
        /// </summary>
        public int PresetNow()
        {
            for (int i = 0; i < MagiaNightLampRules.PresetHue.Length; i++)
            {
                float dh = Mathf.Abs(Mathf.DeltaAngle(this.Hue * 360f, MagiaNightLampRules.PresetHue[i] * 360f));
                if (dh < 2f && Mathf.Abs(this.Sat - MagiaNightLampRules.PresetSat[i]) < 0.03f) return i;
            }
            return -1;
        }

        /// <summary>
        /// Uses ZNet time when it exists, so the rainbow colour follows shared network time;
        /// otherwise it uses local Time.time.
        /// </summary>
        public Color ColorNow()
        {
            return MagiaNightLampRules.ColorFor(this.Hue, this.Sat, this.Speed, ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time);
        }

        /// <summary>
        /// A fresh press (hold false) starts timing and marks a pending toggle. Repeated hold calls
        /// refresh _lastHoldCall. Once 0.55 s have passed since the press, they cancel the toggle
        /// and open the panel, only once per hold. Non-players and invalid views get false.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            try
            {
                if (!(user is Player) || this._nv == null || !this._nv.IsValid()) return false;
                if (!PrivateArea.CheckAccess(this.transform.position, 0f, true, false)) return true; // Interactable wymaga true mimo odmowy
                float now = Time.time;
                if (!hold)
                {
                    this._pressAt = now;            // start przytrzymania
                    this._lastHoldCall = now;
                    this._pendingToggle = true;     // krótkie puszczenie → toggle (resolve w Update)
                    this._holding = false;
                    return true;
                }
                this._lastHoldCall = now;
                // Example: press at 10.0; a hold call at 10.3 does nothing, and one at 10.6 opens
                // the panel.
                if (this._pressAt >= 0f && now - this._pressAt >= 0.55f)
                {
                    this._pendingToggle = false;    // to nie toggle — to panel
                    if (!this._holding)
                    {
                        this._holding = true;
                        MagiaNightLampPanel.Open(this);
                    }
                }
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaNightLamp.Interact", ex); return false; }
        }

        /// <summary>
        /// Items cannot be used on the lamp.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public float GetHoverOffset() { return 0f; }
        public string GetHoverName()
        {
            Piece p = this.GetComponent<Piece>();
            return p != null ? Localization.instance.Localize(p.m_name) : "Lampka runiczna";
        }
        /// <summary>
        /// The mode name is clamped to the three names. A hue that matches no preset is shown as a
        /// custom colour, and any speed above 0 adds the rainbow note.
        /// </summary>
        public string GetHoverText()
        {
            int pr = this.PresetNow();
            return this.GetHoverName() + " (" + MagiaNightLampRules.ModeNames[Mathf.Clamp(this.Mode, 0, 2)]
                + ", " + (pr >= 0 ? MagiaNightLampRules.PresetNames[pr] : "własna barwa")
                + (this.Speed > 0 ? ", tęcza" : "") + ")\n[<color=yellow><b>E</b></color>] jasna / przygaszona / zgaszona\n[Przytrzymaj <color=yellow><b>E</b></color>] panel lampki";
        }

        /// <summary>
        /// A release is detected by silence: once more than 0.3 s pass without an Interact call, a
        /// still-pending toggle advances the mode and _holding is cleared, so the next hold can
        /// open the panel again. Example: a tap at 5.0 with no hold calls advances the mode in the
        /// first frame after 5.3.
        /// </summary>
        private void Update()
        {
            try
            {
                float now = Time.time;
                if (this._pendingToggle && now - this._lastHoldCall > 0.3f)
                {
                    this._pendingToggle = false;    // puszczone bez przytrzymania → toggle
                    // Goes through Set, so a toggle also claims ownership of the ZDO.
                    this.Set("mr_lamp_mode", MagiaNightLampRules.NextMode(this.Mode));
                }
                if (now - this._lastHoldCall > 0.3f) this._holding = false; // puszczone

                int mode = this.Mode;
                float gain = this.Gain;
                double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : now;
                Color col = MagiaNightLampRules.ColorFor(this.Hue, this.Sat, this.Speed, t);
                int fx = this.Fx;
                // Effect 0 gives a slow ±4% breathing factor. Other effects come from FxMul with a
                // phase taken from world x and z, so lamps at different positions pulse out of
                // step.
                float m = fx == 0 ? 1f + 0.04f * Mathf.Sin((float)(t * 0.9)) : MagiaNightLampRules.FxMul(fx, t, this.transform.position.x * 0.13f + this.transform.position.z * 0.07f);
                // The light is switched off whenever the intensity for the mode and gain is not
                // positive. Otherwise the effect factor scales the intensity, but not the range.
                float iv = MagiaNightLampRules.Intensity(mode, gain);
                if (this._light != null)
                {
                    this._light.enabled = iv > 0f;
                    this._light.color = col;
                    this._light.intensity = iv * m;
                    this._light.range = MagiaNightLampRules.Range(mode, gain);
                }

                if (this._heat != null) this._heat.enabled = MagiaNightLampRules.Heats(mode);

                // Part 1 is the core, 2 the halo and 0 anything else. Gain is normalised over its
                // 0.2 to 4 range, e.g. 2.1 becomes 0.5. A renderer with near-zero alpha is
                // disabled rather than drawn transparent. Both _Color and _TintColor are set, so
                // either shader property receives the colour.
                for (int i = 0; i < this._glow.Length; i++)
                {
                    Renderer r = this._glow[i];
                    if (r == null) continue;
                    int part = r.transform == this._core ? 1 : r.transform == this._halo ? 2 : 0;
                    Color glowCol = MagiaNightLampRules.PartColor(mode, part, col, m, Mathf.InverseLerp(0.2f, 4f, gain));
                    r.enabled = glowCol.a > 0.005f;
                    r.GetPropertyBlock(this._mpb);
                    this._mpb.SetColor(ColorId, glowCol);
                    this._mpb.SetColor(TintId, glowCol);
                    r.SetPropertyBlock(this._mpb);
                }

                // Runs before the orb block so _orbBase already reflects this frame's mount and
                // lift.
                this.Mount(now);

                // Example of the pulse for effects 1 and 3: m = 1.2 scales the orb by 1.02 on top
                // of Size.
                if (this._orb != null)
                {
                    // Skala z ZDO + subtelny puls dla części efektów.
                    this._orb.localScale = Vector3.one * this.Size * ((fx == 1 || fx == 3) ? 1f + 0.05f * (m - 0.8f) : 1f);
                    // Kula lekko faluje wokół punktu bazowego.
                    this._orb.localPosition = this._orbBase + Vector3.up * (0.018f * Mathf.Sin((float)(t * 0.8) + this.transform.position.x));
                    // Ciepło jedzie z kulą, nie stoi na podłodze.
                    if (this._heatT != null)
                        this._heatT.localPosition = this._orbBase + (this._model != null ? this._model.localPosition : Vector3.zero);
                    // Shell turns 6 degrees per second of network time.
                    if (this._shell != null) this._shell.localRotation = Quaternion.Euler(0f, (float)(t * 6.0 % 360.0), 0f);
                    Camera cam = Utils.GetMainCamera();
                    // Points the halo's forward axis from the camera through the halo, so it
                    // always faces the viewer.
                    if (this._halo != null && cam != null) this._halo.rotation = Quaternion.LookRotation(this._halo.position - cam.transform.position);
                }
            }
            catch (Exception ex) { MagiaLog.Site("MagiaNightLamp.Update", ex); this.enabled = false; }
        }

        /// <summary>Mocowanie: podstawa na powierzchni poziomej; wisi pod sufitem;
        /// na ścianie świeci od lica.</summary>
        private void Mount(float now)
        {
            // A stored mount on a valid view is taken as is, and only the surface gap is
            // re-measured every 2 s. Without a stored mount, detection runs every 2 s, or every
            // 0.1 s on a ghost.
            bool build = this._nv == null || !this._nv.IsValid();
            int storedMount; Vector3 storedWall;
            if (!build && this.TryReadStoredMount(out storedMount, out storedWall))
            {
                this._mount = storedMount;
                this._wallDir = storedWall;
                if (now >= this._mountAt)
                {
                    this._mountAt = now + 2f;
                    this.RestoreGap();
                }
            }
            else if (now >= this._mountAt)
            {
                this._mountAt = now + (build ? 0.1f : 2f);
                Vector3 wall; int detected = this.DetectMount(out wall);
                // A live piece adopts a detection at once. A ghost adopts one only with no mount
                // yet or on two equal detections in a row. Example: current mount 0, detections 2
                // then 2: the first only records the candidate, the second switches to the wall.
                if (!build || this._mount < 0 || detected == this._mountCand) { this._mount = detected; this._wallDir = wall; }
                this._mountCand = detected;
                // StoreMount writes only as owner, so a non-owning client keeps detecting every 2
                // s until the mount has been stored.
                if (!build) this.StoreMount(this._mount, this._wallDir);
            }

            if (this._podStand != null) this._podStand.gameObject.SetActive(this._mount == 0);
            if (this._podHang != null) this._podHang.gameObject.SetActive(this._mount == 1);
            if (this._podWall != null)
            {
                this._podWall.gameObject.SetActive(this._mount == 2);
                // The wall support looks away from the wall, into the room.
                if (this._mount == 2) this._podWall.rotation = Quaternion.LookRotation(-this._wallDir, Vector3.up);
            }
            float lift = MagiaNightLampRules.OrbLift(this.Size, this.Height);
            if (this._mount == 1)
            {
                // Pod sufit: kula wisi poniżej mocowania.
                this._orbBase = new Vector3(0f, -lift, 0f);
            }
            else if (this._mount == 2)
            {
                // W ścianę: kula odsunięta od ściany w pokój.
                this._orbBase = this.transform.InverseTransformDirection(-this._wallDir) * lift;
            }
            else
            {
                this._orbBase = new Vector3(0f, lift, 0f);
            }
        }

        /// <summary>
        /// Re-casts along the mount's axis: up for a ceiling, toward the wall for a wall, down
        /// otherwise. The ray starts Back behind the lamp and runs Reach plus Back. Example: a hit
        /// at 0.25 gives a 0.20 m gap. With no hit the model returns to the lamp origin.
        /// </summary>
        private void RestoreGap()
        {
            Vector3 ax = this._mount == 1 ? Vector3.up : this._mount == 2 ? this._wallDir : Vector3.down;
            float dst;
            this._gap = this.Hit(this.transform.position - ax * MagiaNightLampMountRules.Back, ax, MagiaNightLampMountRules.Reach + MagiaNightLampMountRules.Back, out dst) ? ax * Mathf.Max(0f, dst - MagiaNightLampMountRules.Back) : Vector3.zero;
            if (this._model != null) this._model.localPosition = this.transform.InverseTransformDirection(this._gap);
        }

        /// <summary>
        /// Calls the game's placement raycast through reflection. The six-slot array is passed as
        /// its arguments, and slots 0 and 1 are read back as hit point and normal. Hits more than 4
        /// m from the lamp (squared distance 16) are rejected. On success the model offset is reset
        /// to zero.
        /// </summary>
        private bool GhostMount(out int mount, out Vector3 wallDir)
        {
            mount = 0; wallDir = -this.transform.forward;
            try
            {
                Player pl = Player.m_localPlayer;
                if (pl == null || s_rayTest == null) return false;
                object[] a = new object[] { null, null, null, null, null, false };
                if (!(bool)s_rayTest.Invoke(pl, a)) return false;
                Vector3 hp = (Vector3)a[0], hn = (Vector3)a[1];
                if ((hp - this.transform.position).sqrMagnitude > 16f) return false;
                mount = MagiaNightLampMountRules.FromNormal(hn.y);
                if (mount == 2)
                {
                    // The wall direction is the flattened, negated normal. A nearly vertical
                    // normal falls back to the lamp's backward direction.
                    Vector3 n = -hn; n.y = 0f;
                    wallDir = n.sqrMagnitude > 0.0001f ? n.normalized : -this.transform.forward;
                }
                this._gap = Vector3.zero;
                if (this._model != null) this._model.localPosition = Vector3.zero;
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaNightLamp.GhostMount", ex); return false; }
        }

        /// <summary>Podgląd budowy: ustawia mocowanie i kulę ducha.
        /// Postfix Player.UpdatePlacementGhost woła to co ramkę budowy.</summary>
        internal void GhostApply866()
        {
            // Resets _mountAt so every call re-detects. The orb is placed at its rest position
            // without the bobbing and pulse that Update adds.
            try
            {
                if (this._model == null) this.Awake();
                this._mountAt = -1f;
                this.Mount(Time.time);
                if (this._orb != null)
                {
                    this._orb.localScale = Vector3.one * this.Size;
                    this._orb.localPosition = this._orbBase;
                }
                // Only the first call logs; the counter keeps growing afterwards.
                if (MagiaNightLampPiece.GhostApplies866++ == 0)
                    MagiaLog.Throttled("lamp.ghost866", "Lampka (0.40.866): podgląd budowy – mocowanie " + this._mount, 60f, BepInEx.Logging.LogLevel.Info);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaNightLamp.GhostApply866", ex); }
        }

        /// <summary>
        /// Expects a Harmony instance during setup. If the game method is not found, the patch is
        /// skipped with a warning and ghosts keep the raycast-only mounting.
        /// </summary>
        internal static void ApplyGhostPatch866(Harmony h)
        {
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(Player), "UpdatePlacementGhost");
            if (m == null)
            {
                MagiaLog.Throttled("lamp.ghost866.miss", "Lampka (0.40.866): brak Player.UpdatePlacementGhost – podgląd bez dopasowania", 600f, BepInEx.Logging.LogLevel.Warning);
                return;
            }
            h.Patch(m, postfix: new HarmonyMethod(typeof(MagiaNightLampPiece), nameof(GhostPostfix866)));
        }

        /// <summary>
        /// Acts only on the local player's active placement ghost, and only if that ghost carries
        /// this component.
        /// </summary>
        private static void GhostPostfix866(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer) return;
                GameObject ghost = s_ghostRef(__instance);
                if (ghost == null || !ghost.activeInHierarchy) return;
                MagiaNightLampPiece l = ghost.GetComponent<MagiaNightLampPiece>();
                if (l != null) l.GhostApply866();
            }
            catch (Exception ex) { MagiaLog.Site("MagiaNightLamp.GhostPostfix866", ex); }
        }

        /// <summary>
        /// Returns false until ZMountSet has been written. The stored direction is normalised, and
        /// a near-zero vector falls back to the lamp's backward direction.
        /// </summary>
        private bool TryReadStoredMount(out int mount, out Vector3 wallDir)
        {
            mount = 0; wallDir = -this.transform.forward;
            try
            {
                if (this._nv == null || !this._nv.IsValid()) return false;
                ZDO z = this._nv.GetZDO();
                if (z == null || z.GetInt(ZMountSet, 0) == 0) return false;
                mount = z.GetInt(ZMount, 0);
                wallDir = new Vector3(z.GetFloat(ZWallX, wallDir.x), z.GetFloat(ZWallY, wallDir.y), z.GetFloat(ZWallZ, wallDir.z));
                if (wallDir.sqrMagnitude < 0.0001f) wallDir = -this.transform.forward;
                else wallDir.Normalize();
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaNightLamp.ReadMount", ex); return false; }
        }

        /// <summary>
        /// Writes only as owner; all five keys are set together, with the flag marking the mount as
        /// stored.
        /// </summary>
        private void StoreMount(int mount, Vector3 wallDir)
        {
            try
            {
                if (this._nv == null || !this._nv.IsValid() || !this._nv.IsOwner()) return;
                ZDO z = this._nv.GetZDO();
                if (z == null) return;
                z.Set(ZMount, mount);
                z.Set(ZMountSet, 1);
                z.Set(ZWallX, wallDir.x);
                z.Set(ZWallY, wallDir.y);
                z.Set(ZWallZ, wallDir.z);
            }
            catch (Exception ex) { MagiaLog.Site("MagiaNightLamp.StoreMount", ex); }
        }

        /// <summary>
        /// On a ghost, the placement raycast is tried first. Otherwise six rays are cast: down, up,
        /// then four horizontal directions at 90° steps from the lamp's yaw. Pick takes the nearest
        /// hit: index 0 means table, 1 ceiling, and 2 to 5 a wall in that ray's direction.
        /// </summary>
        private int DetectMount(out Vector3 wallDir)
        {
            wallDir = -this.transform.forward;
            if (this._nv == null || !this._nv.IsValid())
            {
                int ghostMount; Vector3 ghostWall;
                if (this.GhostMount(out ghostMount, out ghostWall))
                {
                    wallDir = ghostWall;
                    return ghostMount;
                }
            }
            Vector3 org = this.transform.position;
            Vector3[] axes = new Vector3[6];
            axes[0] = Vector3.down; axes[1] = Vector3.up;
            // Example: a yaw of 30° gives horizontal rays at 30°, 120°, 210° and 300°.
            for (int i = 0; i < 4; i++) axes[2 + i] = Quaternion.Euler(0f, i * 90f + this.transform.eulerAngles.y, 0f) * Vector3.forward;
            float[] dist = new float[6];
            for (int i = 0; i < 6; i++)
            {
                float dst;
                // Each ray starts Back behind the origin, and Back is subtracted from the hit
                // distance, e.g. a hit at 0.3 gives 0.25. A surface nearer than Back gives a
                // negative value, and Pick treats it as a miss.
                dist[i] = this.Hit(org - axes[i] * MagiaNightLampMountRules.Back, axes[i], MagiaNightLampMountRules.Reach + MagiaNightLampMountRules.Back, out dst) ? dst - MagiaNightLampMountRules.Back : -1f;
            }
            int best = MagiaNightLampMountRules.Pick(dist);
            this._gap = best >= 0 ? axes[best] * Mathf.Max(0f, dist[best]) : Vector3.zero;
            if (this._model != null) this._model.localPosition = this.transform.InverseTransformDirection(this._gap);
            if (best >= 2) { wallDir = axes[best]; return 2; }
            return best == 1 ? 1 : 0;
        }

        /// <summary>
        /// Finds the nearest hit on the listed layers, ignoring triggers and the lamp's own
        /// colliders. When nothing counts, dist is 99 and the result is false.
        /// </summary>
        private bool Hit(Vector3 from, Vector3 dir, float len, out float dist)
        {
            dist = 0f;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "piece_nonsolid", "vehicle");
            int n = Physics.RaycastNonAlloc(from, dir, s_hits, len, mask, QueryTriggerInteraction.Ignore);
            float bestD = 99f;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                Collider c = s_hits[i].collider;
                if (c == null || c.transform.IsChildOf(this.transform)) continue;
                if (s_hits[i].distance < bestD) { bestD = s_hits[i].distance; any = true; }
            }
            dist = bestD;
            return any;
        }
    }

    /// <summary>0.40.866 Czysta matematyka mocowania lampki (mapowanie normalnej trafienia na typ mocowania).</summary>
    internal static class MagiaNightLampMountRules
    {
        internal const float Back = 0.05f;  // start promienia lekko za kulką (siedzi w meszu blatu/ściany)
        /// <summary>
        /// Ray length beyond the start offset. FromNormal also uses it as its normal threshold.
        /// </summary>
        internal const float Reach = 0.6f;

        /// <summary>Typ mocowania z normalnej trafienia w jego ny: 0 stół (ny &gt; 0.6), 1 sufit (ny &lt; -0.6), 2 ściana.</summary>
        internal static int FromNormal(float ny)
        {
            // Example: a 45° slope has ny ≈ 0.71 and counts as a table; a vertical face with ny 0
            // is a wall.
            if (ny > MagiaNightLampMountRules.Reach) return 0;
            if (ny < -MagiaNightLampMountRules.Reach) return 1;
            return 2;
        }

        /// <summary>Argmin z nieujemnych odległości; przy remisie (&lt;0.02 m) wygrywa niższy indeks. -1 gdy brak trafień.</summary>
        internal static int Pick(float[] dist)
        {
            // An earlier index keeps its place unless a later one is nearer by more than 0.02.
            // Example: [0.10, -1, 0.09] picks index 0, because 0.09 is not below 0.08.
            int best = -1;
            for (int i = 0; i < dist.Length; i++)
            {
                if (dist[i] < 0f) continue;
                if (best < 0 || dist[i] < dist[best] - 0.02f) best = i;
            }
            return best;
        }
    }
}

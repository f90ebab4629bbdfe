/*
 * Runic lamps, a portcullis-style grate, elemental shrines and their status effect, with state
 * mostly kept in the networked ZDO so that every client sees the same values. The lamp component
 * stores mode, gain and an optional custom colour, handles presses and holds of the use key, and
 * serves as the colour source for the glow component. The glow component reads the lamp each
 * throttled tick to set the attached light and the renderers' emission. The grate eases toward the
 * height derived from a shared state value. A shrine spends one core item to apply an
 * element-indexed status effect, whose setup clears matching burning or cold effects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace MagiaRuniczna
{
/// <summary>
/// Per-piece visual driver that recomputes the light and emission at most eight times a second
/// rather than every frame.
/// </summary>
public class MagiaBudowle972Glow : MonoBehaviour {
    public Renderer[] Rs; public Color[] Emit; public int[] Kind /*0 podstawa, 1 klosz, 2 oczko-przedmiot*/; public float[] HueOff;
    public Light Light; public Color LightColor = Color.white; public bool Cycle;
    /// <summary>
    /// _b is reused for every renderer to avoid allocating a property block per call; _next and
    /// _nightCheck are Time.time deadlines.
    /// </summary>
    MaterialPropertyBlock _b; float _next = -1f; bool _night; float _nightCheck = -1f;
    MagiaBudowle972Lamp _lamp;
    void Awake() {
        // Without graphics the component and its light are switched off for good, so Update never
        // runs and _b stays null.
        if (MagiaTeczoweMat960.NoGfx()) { enabled = false; if (Light != null) Light.enabled = false; return; }
        _b = new MaterialPropertyBlock();
        // A random first deadline of up to 0.12 s spreads many pieces placed at once across
        // different frames.
        _next = UnityEngine.Random.Range(0f, 0.12f);
        _lamp = GetComponent<MagiaBudowle972Lamp>();
    }
    /// <summary>
    /// Prefers the network clock, so colour cycles on different clients stay in step, and falls
    /// back to local game time on a missing instance or an exception.
    /// </summary>
    static double Now() {
        try { if (ZNet.instance != null) return ZNet.instance.GetTimeSeconds(); } catch (Exception ex) { MagiaLog.Site("Budowle972.Now", ex); }
        return UnityEngine.Time.time;
    }
    void Update() {
        float t = UnityEngine.Time.time; if (t < _next) return;
        _next = t + 0.125f;
        // The night check is rate-limited separately to once every 2 s.
        if (t >= _nightCheck) { _night = MagiaTeczoweFlicker960.Night(); _nightCheck = t + 2f; }
        double tm = Now();
        // Without a lamp component the brightness multiplier is 1 and no custom tint applies.
        float mul = _lamp != null ? _lamp.LightMul() : 1f;
        bool tinted = _lamp != null && _lamp.HasCustomColor();
        Color tn = tinted ? _lamp.ColorNow() : Color.white;
        if (Light != null) {
            Camera cam = Camera.main;
            // 4900 is 70 squared, so the light turns on only within 70 m of the main camera, or
            // always when no main camera exists.
            bool near = cam == null || (cam.transform.position - transform.position).sqrMagnitude < 4900f;
            // A multiplier at or below 0.001, which is what a lamp mode with zero brightness would
            // give, turns the light off as well.
            Light.enabled = near && mul > 0.001f;
            if (near && mul > 0.001f) {
                Light.intensity = MagiaBudowle972Rules.DayNight(_night, 0.45f, 1.5f) * mul;
                // A custom tint overrides both the hue cycle and the fixed LightColor.
                if (tinted) Light.color = tn;
                else Light.color = Cycle ? Color.HSVToRGB(MagiaBudowle972Rules.Hue(tm, 0f), 0.7f, 1f) : LightColor;
            }
        }
        if (Rs == null) return;
        bool vis = false;
        // Emission is skipped when none of the renderers is visible, but only after the light has
        // been updated.
        foreach (var r in Rs) if (r != null && r.isVisible) { vis = true; break; }
        if (!vis) return;
        for (int i = 0; i < Rs.Length; i++) {
            var r = Rs[i]; if (r == null) continue;
            // Kind, Emit and HueOff are parallel to Rs and may be shorter; missing entries fall
            // back to kind 0, white emission and -1, which means no hue cycling.
            int kd = Kind != null && i < Kind.Length ? Kind[i] : 0;
            // Kinds 1 and 2 get their own day/night strengths, while kind 0 keeps factor 1 and is
            // scaled only by the lamp multiplier.
            float j = kd == 2 ? MagiaBudowle972Rules.DayNight(_night, 0.35f, 1.6f) : kd == 1 ? MagiaBudowle972Rules.DayNight(_night, 0.3f, 1.2f) : 1f;
            j *= mul;
            Color e = Emit != null && i < Emit.Length ? Emit[i] : Color.white;
            float ho = HueOff != null && i < HueOff.Length ? HueOff[i] : -1f;
            // Reading the block first keeps properties already set on the renderer, since the
            // shared block otherwise still holds the previous renderer's values.
            r.GetPropertyBlock(_b);
            if (tinted) {
                // Kind 1 keeps its authored emission when tinted; the other kinds pass it through
                // TintCappedEmit, with a flag set only for kind 2.
                if (kd != 1) {
                    float er, eg, eb;
                    MagiaLampGlass4167Rules.TintCappedEmit(false, kd == 2, e.r, e.g, e.b, tn.r, tn.g, tn.b, out er, out eg, out eb);
                    e = new Color(er, eg, eb, e.a);
                }
            } else if (ho >= 0f) {
                var c = Color.HSVToRGB(MagiaBudowle972Rules.Hue(tm, ho), 0.8f, 1f);
                // The base colour is the cycling hue pulled 15% toward white, while the emission
                // uses the full hue.
                _b.SetColor("_Color", Color.Lerp(c, Color.white, 0.15f));
                e = c;
            }
            _b.SetColor("_EmissionColor", e * j);
            r.SetPropertyBlock(_b);
        }
    }
}
/// <summary>
/// Lamp settings panel and use-key handler, keeping every setting in the ZDO so that the value read
/// back is the value shared with other clients.
/// </summary>
public class MagiaBudowle972Lamp : MonoBehaviour, Interactable, Hoverable, IMagiaLampEdit {
    ZNetView _nv;
    bool _pendingToggle, _holding; float _pressAt = -1f, _lastHoldCall = -1f;
    void Awake() { _nv = GetComponent<ZNetView>(); }
    public bool EditColor { get { return true; } }
    public bool EditOrb { get { return false; } }
    public string PanelTitle { get { var p = GetComponent<Piece>(); if (p != null && Localization.instance != null) return Localization.instance.Localize(p.m_name); return p != null ? p.m_name : "Latarnia"; } }
    public int Mode { get { return _nv != null && _nv.IsValid() ? _nv.GetZDO().GetInt("mr_lamp_mode", 0) : 0; } }
    /// <summary>
    /// The gain is clamped on read as well as on write, so a stored value outside 0.2 to 4 still
    /// gives a bounded multiplier.
    /// </summary>
    public float Gain { get { return _nv != null && _nv.IsValid() ? Mathf.Clamp(_nv.GetZDO().GetFloat("mr_lamp_gain", 1f), 0.2f, 4f) : 1f; } }
    /// <summary>
    /// Claims ownership before writing so the ZDO change is accepted; returns false, and the write
    /// is dropped, when the view is invalid.
    /// </summary>
    bool Own() { if (_nv == null || !_nv.IsValid()) return false; if (!_nv.IsOwner()) _nv.ClaimOwnership(); return true; }
    void Set(string key, int v) { if (Own()) _nv.GetZDO().Set(key, v); }
    void SetF(string key, float v) { if (Own()) _nv.GetZDO().Set(key, v); }
    public void SetMode(int m) { Set("mr_lamp_mode", Mathf.Clamp(m, 0, 2)); }
    public void SetGain(float g) { SetF("mr_lamp_gain", Mathf.Clamp(g, 0.2f, 4f)); }
    bool ZdoOk() { return _nv != null && _nv.IsValid(); }
    public bool HasCustomColor() { return ZdoOk() && MagiaBudowle972Lamp4163Rules.HasCustomTint(_nv.GetZDO().GetInt(MagiaBudowle972Lamp4163Rules.ZTint, 0)); }
    void EnableTint() { if (Own()) _nv.GetZDO().Set(MagiaBudowle972Lamp4163Rules.ZTint, 1); }
    public float Hue { get { return ZdoOk() ? Mathf.Repeat(_nv.GetZDO().GetFloat("mr_972_hue", 0f), 1f) : 0f; } }
    public float Sat { get { return ZdoOk() ? Mathf.Clamp01(_nv.GetZDO().GetFloat("mr_972_sat", 0f)) : 0f; } }
    public int Speed { get { return ZdoOk() ? _nv.GetZDO().GetInt("mr_972_speed", 0) : 0; } }
    public float Size { get { return 1f; } }
    public float Height { get { return 0f; } }
    public int Fx { get { return 0; } }
    /// <summary>
    /// Picking a hue turns the tint on; a lamp in mode 2 is also moved back to mode 0.
    /// </summary>
    public void SetHue(float h) { EnableTint(); SetF("mr_972_hue", Mathf.Repeat(h, 1f)); if (Mode == 2) SetMode(0); }
    public void SetSat(float v) { EnableTint(); SetF("mr_972_sat", Mathf.Clamp01(v)); }
    public void SetSpeed(int v) { EnableTint(); Set("mr_972_speed", Mathf.Clamp(v, 0, 2)); }
    public void SetSize(float v) {}
    /// <summary>
    /// An out-of-range preset index is clamped to the first or last preset instead of throwing.
    /// </summary>
    public void SetPreset(int i) { i = Mathf.Clamp(i, 0, MagiaNightLampRules.PresetHue.Length - 1); SetHue(MagiaNightLampRules.PresetHue[i]); SetSat(MagiaNightLampRules.PresetSat[i]); }
    public int PresetNow() {
        if (!HasCustomColor()) return -1;
        for (int i = 0; i < MagiaNightLampRules.PresetHue.Length; i++)
            if (Mathf.Abs(Mathf.DeltaAngle(Hue * 360f, MagiaNightLampRules.PresetHue[i] * 360f)) < 2f && Mathf.Abs(Sat - MagiaNightLampRules.PresetSat[i]) < 0.03f) return i;
        return -1;
    }
    public void SetHeight(float v) {}
    public void SetFx(int v) {}
    /// <summary>
    /// Without a custom tint, the colour is taken from the glow's light, then the glow's settings,
    /// then any child light, and finally white.
    /// </summary>
    public Color ColorNow() {
        if (HasCustomColor()) {
            double tm = 0;
            try { if (ZNet.instance != null) tm = ZNet.instance.GetTimeSeconds(); else tm = UnityEngine.Time.time; } catch (Exception ex) { MagiaLog.Site("Budowle972.LampColorNow", ex); tm = UnityEngine.Time.time; }
            return MagiaNightLampRules.ColorFor(Hue, Sat, Speed, tm);
        }
        var g = GetComponent<MagiaBudowle972Glow>();
        if (g != null && g.Light != null) return g.Light.color;
        if (g != null) return g.Cycle ? Color.HSVToRGB(MagiaBudowle972Rules.Hue(UnityEngine.Time.time, 0f), 0.7f, 1f) : g.LightColor;
        var l = GetComponentInChildren<Light>(); return l != null ? l.color : Color.white;
    }
    public float LightMul() { return MagiaNightLampRules.Bright(Mode) * Gain; }
    /// <summary>
    /// A tap sets a pending toggle, which Update carries out after the key is released; repeated
    /// hold calls for 0.55 s cancel that toggle and open the panel once.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) {
        try {
            if (!(user is Player) || _nv == null || !_nv.IsValid()) return false;
            // Inside a ward the player has no access to, the interaction is consumed with no
            // effect.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            float now = UnityEngine.Time.time;
            if (!hold) {
                _pressAt = now; _lastHoldCall = now; _pendingToggle = true; _holding = false; return true;
            }
            _lastHoldCall = now;
            if (_pressAt >= 0f && now - _pressAt >= 0.55f) {
                _pendingToggle = false;
                if (!_holding) { _holding = true; MagiaNightLampPanel.Open(this); }
            }
            return true;
        } catch (Exception ex) { MagiaLog.Site("Budowle972.LampInteract", ex); return false; }
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public float GetHoverOffset() { return 0f; }
    public string GetHoverName() { var p = GetComponent<Piece>(); return p != null && Localization.instance != null ? Localization.instance.Localize(p.m_name) : (p != null ? p.m_name : "Latarnia"); }
    public string GetHoverText() { return GetHoverName() + " (" + MagiaNightLampRules.ModeNames[Mathf.Clamp(Mode, 0, 2)] + ", " + Mathf.RoundToInt(Gain * 100f) + "%)\n[<color=yellow><b>E</b></color>] jasna / przygaszona / zgaszona\n[Przytrzymaj <color=yellow><b>E</b></color>] panel barwy i jasności"; }
    /// <summary>
    /// Hold calls stop arriving once the key is released; after 0.3 s of silence a pending tap
    /// advances the mode, and _holding is cleared so the next hold can open the panel again.
    /// </summary>
    void Update() {
        try {
            // Without graphics this returns before any check, so pending toggles are never
            // applied.
            if (MagiaTeczoweMat960.NoGfx()) return;
        float now = UnityEngine.Time.time;
        if (_pendingToggle && now - _lastHoldCall > 0.3f) {
            _pendingToggle = false;
            SetMode(MagiaNightLampRules.NextMode(Mode));
        }
        if (now - _lastHoldCall > 0.3f) _holding = false;
        } catch (Exception ex) { MagiaLog.Site("Budowle972.LampTick", ex); }
    }
    Transform IMagiaLampEdit.transform { get { return transform; } }
}
/// <summary>
/// Slides the Grate child vertically toward a height derived from the shared ZDO state.
/// </summary>
public class MagiaBudowle972Grate : MonoBehaviour {
    public Transform Grate;
    ZNetView _nv; float _y; bool _init;
    void Awake() { _nv = GetComponent<ZNetView>(); }
    void Update() {
        if (Grate == null) return;
        int st = 0;
        if (_nv != null && _nv.IsValid()) st = _nv.GetZDO().GetInt(ZDOVars.s_state, 0);
        float target = MagiaBudowle972Rules.GrateTarget(st);
        // The first frame snaps to the target so a grate that loads in an open or closed state
        // does not animate; after that it moves at 1.5 local units per second.
        if (!_init) { _y = target; _init = true; }
        else _y = MagiaBudowle972Rules.Approach(_y, target, 1.5f * UnityEngine.Time.deltaTime);
        var lp = Grate.localPosition;
        // Writes the transform only when it has moved by more than 0.0001.
        if (Math.Abs(lp.y - _y) > 0.0001f) Grate.localPosition = new Vector3(lp.x, _y, lp.z);
    }
}
/// <summary>
/// Shrine that turns one core item into the status effect of the element chosen by Element.
/// </summary>
public class MagiaKapliczka972 : MonoBehaviour, Hoverable, Interactable {
    public int Element; private Piece _piece;
    void Awake() { _piece = GetComponent<Piece>(); }
    /// <summary>
    /// An out-of-range Element gives null, and both the hover text and the interaction then do
    /// nothing element-specific.
    /// </summary>
    private MagiaBudowle972Rules.Buff Buff { get { return Element >= 0 && Element < MagiaBudowle972Rules.Buffs.Length ? MagiaBudowle972Rules.Buffs[Element] : null; } }
    /// <summary>
    /// Resolves an item prefab name to the item's shared name token, which inventory counting and
    /// removal match on; returns null if the database or item is missing.
    /// </summary>
    private static string CoreToken(string prefab) {
        try {
            GameObject g = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = g != null ? g.GetComponent<ItemDrop>() : null;
            if (d != null && d.m_itemData != null && d.m_itemData.m_shared != null) return d.m_itemData.m_shared.m_name;
        } catch (Exception e) { MagiaLog.Site("Kapliczka972.Core", e); }
        return null;
    }
    public string GetHoverName() { return _piece != null ? _piece.m_name : ""; }
    public float GetHoverOffset() { return 0f; }
    public string GetHoverText() {
        var b = Buff; if (b == null) return GetHoverName();
        // The display falls back to the Polish core name when no item token resolves, and the
        // count then stays 0.
        string core = CoreToken(b.Core) ?? b.CorePl;
        int have = 0;
        try { Player pl = Player.m_localPlayer; if (pl != null && core != null) have = pl.GetInventory().CountItems(core, -1, true); } catch (Exception e) { MagiaLog.Site("Kapliczka972.Count", e); }
        string raw = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $mr972_offer: " + core + " (" + have + ")\n$" + b.TokenName + ": $" + b.TokenTip;
        return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
    }
    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold) return false;
        // Only the local player on a press, not a hold, can make an offering.
        Player pl = user as Player; if (pl == null || pl != Player.m_localPlayer) return false;
        var b = Buff; if (b == null) return false;
        string core = CoreToken(b.Core);
        Inventory inv = pl.GetInventory();
        // An unresolved core item counts as zero, so the count handed to CanOffer is 0.
        if (!MagiaBudowle972Rules.CanOffer(core != null && inv != null ? inv.CountItems(core, -1, true) : 0)) {
            pl.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mr972_nocore" + (core ?? b.CorePl)), 0, null, false); return false;
        }
        // Exactly one core item is removed before the status effect indexed by Element is added.
        inv.RemoveItem(core, 1, -1, true);
        pl.GetSEMan().AddStatusEffect(MagiaBudowle972.SeHash[Element], true, 0, 0f, -1);
        pl.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$" + b.TokenName), 0, null, false);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}
/// <summary>
/// Status effect that clears opposing effects when it starts: element 0 removes burning, element 1
/// removes cold and freezing, and other elements only apply the base stats.
/// </summary>
public class MagiaSE972 : SE_Stats {
    public int Element;
    public override void Setup(Character character) {
        base.Setup(character);
        try {
            var sem = character != null ? character.GetSEMan() : null;
            if (sem == null) return;
            if (Element == 0) { sem.RemoveStatusEffect(SEMan.s_statusEffectBurning, true); }
            if (Element == 1) { sem.RemoveStatusEffect(SEMan.s_statusEffectCold, true); sem.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true); }
        } catch (Exception e) { MagiaLog.Site("SE972.Setup", e); }
    }
}
/// <summary>
/// Key names, tint flag values and the nine light piece identifiers, together with a consistency
/// check over them.
/// </summary>
internal static class MagiaBudowle972Lamp4163Rules {
    internal const string ZTint="mr_972_tint", ZHue="mr_972_hue", ZSat="mr_972_sat", ZSpeed="mr_972_speed";
    internal const int TintOff=0, TintOn=1;
    internal static bool HasCustomTint(int tint) { return tint==TintOn; }
    internal static readonly string[] LightKeys=new string[]{
        "GrafitLatarnia","GrafitKinkiet","GrafitZyrandol",
        "FioletLatarnia","FioletKinkiet","FioletZyrandol",
        "JotunLatarnia","JotunKinkiet","JotunZyrandol"
    };
    internal static readonly string[] LightNamesPl=new string[]{
        "Grafitowa latarnia runiczna","Grafitowy kinkiet runiczny","Grafitowy żyrandol runiczny",
        "Fioletowa latarnia runiczna","Fioletowy kinkiet runiczny","Fioletowy żyrandol runiczny",
        "Jotunowa latarnia runiczna","Jotunowy kinkiet runiczny","Jotunowy żyrandol runiczny"
    };
    /// <summary>
    /// Collects failed checks in Polish and returns true only if all pass; the nine-entry key and
    /// name lists are checked to be equal in length so that entries pair by index.
    /// </summary>
    internal static bool SelfTest(out string why) {
        var issues=new System.Collections.Generic.List<string>();
        if(!ZTint.StartsWith("mr_972_", StringComparison.Ordinal)||!ZHue.StartsWith("mr_972_", StringComparison.Ordinal)) issues.Add("prefiks kluczy");
        if(HasCustomTint(TintOff)||!HasCustomTint(TintOn)) issues.Add("domyślnie bez barwy");
        if(LightKeys.Length!=9||LightNamesPl.Length!=9) issues.Add("lista 9 świateł");
        if(System.Array.IndexOf(LightKeys,"GrafitLatarnia")<0||System.Array.IndexOf(LightKeys,"JotunZyrandol")<0) issues.Add("klucze świateł");
        why=issues.Count==0?"9 świateł 972, barwa tylko po ustawieniu, osobne klucze":string.Join("; ",issues.ToArray());
        return issues.Count==0;
    }
}
}

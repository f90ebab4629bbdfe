/*
 * Shows and syncs the focus effect and the map markers for Raidho anchors. SendFocus writes the
 * local charge into a peer-effect package. OnFocus, registered by RegisterPeer, stores that charge
 * on a RaidhoPeerView attached to the receiving player. The view's Update builds, lays out and
 * removes a ring of floating glyphs and ticks pillar effects while reports keep arriving.
 * RaidhoMapPins keeps minimap pins in step with the local player's anchors, syncing at most every
 * 0.75 s, and through TickPending only during the window RequestRefresh opens.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RuneOfRaidho
{
    internal static class RaidhoFocusOrbit
    {
        internal static GameObject Build()
        {
            GameObject fx = new GameObject("RaidhoFocusFx");
            // The root is not tied to a scene, so RaidhoPeerView removes it explicitly.
            UnityEngine.Object.DontDestroyOnLoad(fx);
            for (int i = 0; i < 5; i++)
            {
                // A failed glyph is logged and skipped, so the ring can have fewer than five
                // children; Layout spaces whatever is there.
                try
                {
                    var g = MagiaRuniczna.MagiaRuneDisplay.FloatingGlyph(fx.transform, 0.28f, MagiaRuniczna.MagiaRuneId.Raidho, "Orbit" + i);
                    g.MakeUnique();
                    g.SetFade(1f);
                }
                catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RaidhoFocusOrbit.Build#1", ex); }
            }
            return fx;
        }

        // Wspólne pozycje orbit, zależne od naładowania.
        internal static void Layout(GameObject fx, Vector3 feet, float charge)
        {
            if (fx == null) return;
            float t = Time.time;
            // The centre rises with charge, from 1 m above the feet at charge 0 to 1.15 m at 1.
            Vector3 centre = feet + Vector3.up * (1f + 0.15f * charge);
            fx.transform.position = centre;
            int count = fx.transform.childCount;
            // Radius runs from 0.85 m at zero charge to 1.1 m at full.
            float radius = 0.85f + 0.25f * charge;
            // Each config entry falls back to a built-in value when it is not bound.
            float base_ = RuneOfRaidhoPlugin.OrbitBaseRadPerSec != null ? RuneOfRaidhoPlugin.OrbitBaseRadPerSec.Value : 0.15f;
            float full = RuneOfRaidhoPlugin.OrbitFullRadPerSec != null ? RuneOfRaidhoPlugin.OrbitFullRadPerSec.Value : 0.35f;
            float speed = Mathf.Lerp(base_, full, charge);
            float hz = RuneOfRaidhoPlugin.OrbitBobHz != null ? RuneOfRaidhoPlugin.OrbitBobHz.Value : 0.35f;
            for (int i = 0; i < count; i++)
            {
                // Glyphs are spaced evenly, 72° apart for five, and the ring turns at the speed
                // lerped by charge. Max guards the division when there are no children.
                float angle = t * speed + i * (Mathf.PI * 2f / Mathf.Max(1, count));
                // Each glyph bobs ±0.18 m, offset in phase by its index.
                float hover = Mathf.Sin(t * (Mathf.PI * 2f * hz) + i) * 0.18f;
                Transform child = fx.transform.GetChild(i);
                child.localPosition = new Vector3(Mathf.Cos(angle) * radius, hover, Mathf.Sin(angle) * radius);
                var tint = child.GetComponent<MagiaRuniczna.RuneGlyphOrb>();
                if (tint != null) tint.SetUrgency(charge);
            }
        }

        internal static void SendFocus(Player p, float charge)
        {
            ZPackage pkg = MagiaRuniczna.MagiaPeerFx.Begin(MagiaRuniczna.MagiaPeerFx.Kind.RaidhoFocus);
            // Charge is clamped to 0–1 before sending; OnFocus reads the one float back in the
            // same order.
            pkg.Write(Mathf.Clamp01(charge));
            MagiaRuniczna.MagiaPeerFx.Send(p, pkg);
        }

        internal static void RegisterPeer()
        {
            MagiaRuniczna.MagiaPeerFx.Register(MagiaRuniczna.MagiaPeerFx.Kind.RaidhoFocus, OnFocus);
        }

        private static void OnFocus(Player p, ZPackage pkg)
        {
            float c = pkg.ReadSingle();
            var v = p.GetComponent<RaidhoPeerView>();
            // The view is created on the first report for that player and reused afterward.
            if (v == null) v = p.gameObject.AddComponent<RaidhoPeerView>();
            v.Charge = c;
            v.LastHeard = Time.time;
        }
    }

    internal class RaidhoPeerView : MonoBehaviour
    {
        internal float LastHeard = -99f;
        internal float Charge;
        private GameObject _fx;
        private Player _player;

        private void Update()
        {
            if (_player == null) _player = GetComponent<Player>();
            // A peer counts as focusing only while reports arrive less than 0.5 s apart; once they
            // stop, the orbit is destroyed.
            bool live = _player != null && !_player.IsDead() && (Time.time - LastHeard) < 0.5f;
            if (live)
            {
                if (_fx == null) _fx = RaidhoFocusOrbit.Build();
                RaidhoFocusOrbit.Layout(_fx, _player.transform.position, Charge);
            }
            else if (_fx != null)
            {
                Destroy(_fx); _fx = null;
            }
            try
            {
                Vector3 at = _player != null ? _player.transform.position : transform.position;
                // Pillars get 0.5 plus half the charge while live and 0 otherwise.
                _pillars.Tick(at, live ? 0.5f + 0.5f * Charge : 0f, 0.9f, 0f, false);
            }
            catch (Exception ex)
            {
                MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RaidhoFocusOrbit.Update#1", ex);
            }
        }

        private void OnDestroy()
        {
            // The orbit root outlives scenes, so it has to be destroyed together with the view.
            if (_fx != null) Destroy(_fx);
            _pillars.Destroy();
        }

        private readonly RaidhoPillars _pillars = new RaidhoPillars();
    }

    // Znaczniki kotwic na mapie.
    internal static class RaidhoMapPins
    {
        public static void RequestRefresh()
        {
            // Opens a 5 s window for TickPending and clears the throttle so the next tick syncs at
            // once.
            s_refreshUntil = Time.unscaledTime + 5f;
            s_nextSync = -999f;
        }

        public static void TickPending(Player p)
        {
            if (Time.unscaledTime > s_refreshUntil) return;
            Tick(p);
        }

        public static void Tick(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            // AddPin/RemovePin potrafi kosztować, więc synchronizacja idzie co 0,75 s.
            if (Time.unscaledTime < s_nextSync) return;
            s_nextSync = Time.unscaledTime + 0.75f;
            try { Sync(p); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RuneOfRaidho/RaidhoMapPins.Tick#1", ex); }
        }

        public static void ClearAll()
        {
            for (int i = 0; i < s_pins.Count; i++)
                RemovePin(s_pins[i].Pin);
            s_pins.Clear();
        }

        private static void Sync(Player p)
        {
            RaidhoAnchorDest.CollectMine(p.GetPlayerID(), s_scratch);
            // 1. Aktualizacja własnych znaczników; znaczniki usuniętych lub przemianowanych kotwic znikają.
            for (int i = 0; i < s_pins.Count; i++)
            {
                var slot = s_pins[i];
                bool keep = false;
                for (int j = 0; j < s_scratch.Count; j++)
                {
                    if (s_scratch[j].Key != slot.Key) continue;
                    // A renamed anchor leaves keep false, so its pin is removed here and re-added
                    // with the new name in the second pass.
                    if ((s_scratch[j].Name ?? "") != (slot.Name ?? "")) break;
                    keep = true;
                    Vector3 want = s_scratch[j].Ground + Vector3.up * 0.2f;
                    // A pin moves only when its anchor has shifted more than 0.5 m (squared 0.25).
                    if ((want - slot.Pos).sqrMagnitude > 0.25f)
                    {
                        slot.Pos = want;
                        if (slot.Pin != null) slot.Pin.m_pos = want;
                        // PinSlot is a struct, so the changed copy has to be written back into the
                        // list.
                        s_pins[i] = slot;
                    }
                    break;
                }
                if (!keep)
                {
                    RemovePin(slot.Pin);
                    s_pins.RemoveAt(i);
                    // Steps back so the element shifted into index i is not skipped.
                    i--;
                }
            }
            // 2. Dodanie brakujących.
            for (int i = 0; i < s_scratch.Count; i++)
            {
                var dest = s_scratch[i];
                bool has = false;
                for (int j = 0; j < s_pins.Count; j++)
                {
                    // Pins added earlier in this loop count too, so duplicate keys get one pin.
                    if (s_pins[j].Key == dest.Key) { has = true; break; }
                }
                if (has)
                    continue;
                Vector3 pos = dest.Ground + Vector3.up * 0.2f;
                var data = AddPin(pos, "Raidho: " + (dest.Name ?? "Kotwica"));
                // A failed AddPin leaves the anchor untracked, so it is tried again on the next
                // sync.
                if (data != null)
                    s_pins.Add(new PinSlot { Key = dest.Key, Pos = pos, Pin = data, Name = dest.Name });
            }
        }

        private static void RemovePin(Minimap.PinData pin)
        {
            if (pin == null) return;
            try { if (Minimap.instance != null) Minimap.instance.RemovePin(pin); }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RaidhoMapPins.RemovePin#1", ex); }
        }

        private static Minimap.PinData AddPin(Vector3 pos, string name)
        {
            try
            {
                if (Minimap.instance == null) return null;
                // Looks for the five-parameter AddPin overload first and calls it by reflection.
                var m = typeof(Minimap).GetMethod("AddPin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null,
                    new Type[] { typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool), typeof(bool) }, null);
                object pin = null;
                if (m != null) pin = m.Invoke(Minimap.instance, new object[] { pos, Minimap.PinType.Icon4, name ?? "Raidho", false, false });
                else
                {
                    // Inna sygnatura: pozostałe parametry dostają wartości domyślne.
                    foreach (var mi in typeof(Minimap).GetMethods(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance))
                    {
                        if (mi.Name != "AddPin") continue;
                        var ps = mi.GetParameters();
                        // The fallback takes the first public AddPin with at least five parameters
                        // and a Vector3 first. It fills any extra parameters with their defaults,
                        // or with zero or null values.
                        if (ps.Length < 5 || ps[0].ParameterType != typeof(Vector3)) continue;
                        var a = new object[ps.Length];
                        a[0] = pos; a[1] = Minimap.PinType.Icon4; a[2] = name ?? "Raidho"; a[3] = false; a[4] = false;
                        for (int k = 5; k < ps.Length; k++) a[k] = ps[k].HasDefaultValue ? ps[k].DefaultValue : (ps[k].ParameterType.IsValueType ? Activator.CreateInstance(ps[k].ParameterType) : null);
                        pin = mi.Invoke(Minimap.instance, a);
                        break;
                    }
                }
                var d = pin as Minimap.PinData;
                // Markers are drawn at normal size without animation.
                if (d != null) { d.m_animate = false; d.m_doubleSize = false; }
                return d;
            }
            catch (Exception ex) { MagiaRuniczna.MagiaLog.Site("RaidhoMapPins.L156", ex); return null; }
        }

        private struct PinSlot { public long Key; public Vector3 Pos; public Minimap.PinData Pin; public string Name; }
        /// <summary>
        /// Pins this class placed; ClearAll and Sync remove only these.
        /// </summary>
        private static readonly System.Collections.Generic.List<PinSlot> s_pins = new System.Collections.Generic.List<PinSlot>(8);
        /// <summary>
        /// Reused buffer that RaidhoAnchorDest.CollectMine fills on every sync.
        /// </summary>
        private static readonly System.Collections.Generic.List<RaidhoAnchorDest> s_scratch = new System.Collections.Generic.List<RaidhoAnchorDest>(8);
        private static float s_nextSync = -999f;
        private static float s_refreshUntil = -999f;
    }
}

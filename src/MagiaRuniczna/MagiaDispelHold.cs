/*
 * Runs a press-and-hold removal that must last Seconds on one target before it fires. Callers
 * invoke Ready every frame with their key and target id. Ready checks input, the book in hand, the
 * edit lock and the pillar exclusion, then advances the single shared HoldSlot, updates the HUD
 * hint and hold ring, and returns true on the frame the time is reached. Because there is only one
 * slot, keys compete for it through OtherMayTake, and a failed check releases it only when the
 * failing key holds it.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Wspólne przytrzymanie zdjęcia efektu: 1,5 s na ten sam cel.
    /// </summary>
    public static class MagiaDispelHold
    {
        public const float Seconds = 1.5f;
        /// <summary>
        /// Counts Ready calls turned away because another key held the slot.
        /// </summary>
        internal static int Yielded;

        internal sealed class HoldSlot
        {
            public const int Refused = 0, Continued = 1, Switched = 2;
            /// <summary>
            /// Frame starts at -10, far behind any current frame. Reset leaves Frame and Deg as
            /// they are, but it sets Key to null, which alone lets any key take over.
            /// </summary>
            public string Key; public int Id; public float Acc; public int Frame = -10;
            public float Deg;
            public void Reset() { Key = null; Id = 0; Acc = 0f; }
            public int Advance(string key, int id, int frame, float deg, float dt, float seconds)
            {
                // A refused call leaves every field untouched.
                if (!OtherMayTake(Key, Frame, Deg, key, frame, deg)) return Refused;
                Frame = frame; Deg = deg;
                int r = Continued;
                // A new key or target restarts Acc at zero before this frame's dt is added, so
                // switching never carries progress over.
                if (Key != key || Id != id) { Key = key; Id = id; Acc = 0f; r = Switched; }
                Acc += dt;
                return r;
            }
        }
        private static readonly HoldSlot s_slot = new HoldSlot();
        private static string s_key { get { return s_slot.Key; } }

        internal static bool OtherMayTake(string holder, int holderFrame, string key, int frame)
            => OtherMayTake(holder, holderFrame, 0f, key, frame, 0f);
        internal static bool OtherMayTake(string holder, int holderFrame,
            float holderDeg, string key, int frame, float deg)
        {
            // Takeover is allowed when the slot is free, when it already belongs to this key, when
            // it has not been refreshed for more than 2 frames, or when the new aim is more than
            // 3° closer. Example: with the holder at frame 100 and 10°, a caller at frame 102 with
            // 8° is refused, but at frame 103, or with 6°, it is allowed.
            return string.IsNullOrEmpty(holder) || holder == key || frame - holderFrame > 2 || deg + 3f < holderDeg;
        }

        /// <summary>
        /// Counts removals refused because the target is a pillar.
        /// </summary>
        internal static int PillarRefused;
        private static MethodInfo s_find;
        private static readonly object[] s_findArg = new object[1];
        internal static bool IsPillarTarget(Component o)
        {
            if (o == null) return false;
            if (o.GetComponentInParent<MagiaPillarPiece>() != null) return true;
            var zn = o.GetComponentInParent<ZNetView>();
            // A target counts as a pillar when it or a parent has MagiaPillarPiece, or when its
            // network object has the bool magia_slup set true.
            return zn != null && zn.IsValid() && zn.GetZDO() != null && zn.GetZDO().GetBool("magia_slup", false);
        }
        private static Component Find(int id)
        { try {
            // The static method is looked up once through reflection and cached, and the
            // one-element argument array is reused. The result is null when the method is missing
            // or when the call throws, which is logged.
            if (s_find == null) s_find = typeof(UnityEngine.Object).GetMethod("FindObjectFromInstanceID",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (s_find == null) return null;
            s_findArg[0] = id;
            return s_find.Invoke(null, s_findArg) as Component;
        } catch (Exception e) { MagiaLog.Site("MagiaDispelHold.L65", e); return null; } }

        private static float AimDeg(Component o)
        { try {
            var cam = GameCamera.instance != null ? GameCamera.instance.transform
                : Camera.main != null ? Camera.main.transform : null;
            if (o == null || cam == null) return 0f;
            // Angle between the camera's view and a point 1.2 m above the target's origin. A
            // smaller value means closer aim, which OtherMayTake uses to let a better-aimed caller
            // take over.
            return Vector3.Angle(cam.forward, o.transform.position + Vector3.up * 1.2f - cam.position);
        } catch (Exception e) { MagiaLog.Site("MagiaDispelHold.L76", e); return 0f; } }

        internal static void Cancel(string key)
        {
            // Drops only when this key holds the slot, so cancelling one key cannot reset another
            // key's hold.
            if (s_key == key) Drop();
        }

        public static bool Ready(string key, int targetId, bool aiming, bool held, string detail = null)
        {
            if (string.IsNullOrEmpty(key)) return false;
            // Each failed check releases the slot only if this key owns it, so another key's
            // progress survives.
            if (!MagiaRuneInputLatch.CanAct(Player.m_localPlayer) || !aiming || !held || targetId == 0 || !MagiaBookAccess.InHandForInput(Player.m_localPlayer))
            { if (s_key == key) Drop(); return false; }
            if (!MagiaEditLock.TryEditById(targetId))
            { if (s_key == key) Drop(); return false; }
            Component target = Find(targetId);
            if (IsPillarTarget(target)) { PillarRefused++; if (s_key == key) Drop(); return false; }
            int frame = Time.frameCount;
            float aimDeg = AimDeg(target);
            string before = s_slot.Key;
            int r = s_slot.Advance(key, targetId, frame, aimDeg, Time.deltaTime, Seconds);
            // When refused, the other key keeps its progress and nothing is shown for this one.
            if (r == HoldSlot.Refused) { Yielded++; return false; }
            // When the slot passes from another key, that key's hint is cleared so that two hints
            // do not stay on screen.
            if (r == HoldSlot.Switched && !string.IsNullOrEmpty(before) && before != key)
                MagiaHintHud.Clear(HintId(before));
            // Time left for the hint: Acc 0.6 shows 0.9, and the ring then gets Acc / Seconds,
            // here 0.4.
            float s = Mathf.Max(0f, Seconds - s_slot.Acc);
            MagiaHintHud.Set(HintId(key), "<color=#E8D2A0>Zdejmowanie " + key + (string.IsNullOrEmpty(detail) ? "" : "  •  " + detail) + "  •  " + s.ToString("0.0") + " sekundy</color>", 40f);
            MagiaHoldRing.Report(MagiaLang.L("Przytrzymaj PPM: zdejmij ", "Hold RMB: remove ") + key, s_slot.Acc / Seconds);
            if (s_slot.Acc < Seconds) return false;
            // Reaching Seconds drops the slot before returning true, so the next hold starts from
            // zero.
            Drop(); return true;
        }
        private static void Drop() { if (!string.IsNullOrEmpty(s_slot.Key)) MagiaHintHud.Clear(HintId(s_slot.Key)); s_slot.Reset(); }
        private static string HintId(string key) { return "zdejmij." + key; }
    }
}

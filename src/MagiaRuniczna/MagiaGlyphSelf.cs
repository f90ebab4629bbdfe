/*
 * MonoBehaviour added to every Player by a Harmony postfix on Player.Awake; it draws that player's
 * triangle glyph above the head. The owning client writes the drawing, size, roll, expiry, color
 * and an incremented serial into the player's ZDO through Place. Every client's LateUpdate polls
 * that ZDO every 0.25 s, unpacks the drawing only when the serial changes, and rebuilds the front
 * and back art when the build key changes. It then positions the art, fades it by remaining
 * lifetime, and shows whichever face points at the camera. While the local player has a preview
 * set, the preview is drawn instead of the ZDO data.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Znak (trójkąt) rysowany NAD głową postaci. Dane rysunku leżą w ZDO gracza
    /// (rysunek, rozmiar, obrót, termin, kolor, serial). Każdy klient czyta je
    /// i buduje sobie lokalnie przód i tył znaku. Widać tylko tę stronę, która
    /// jest zwrócona do kamery.
    /// </summary>
    public class MagiaGlyphSelf : MonoBehaviour
    {
        /// <summary>
        /// Place writes these keys and Read reads them; ZSerial is the change signal that makes
        /// Read unpack the rest.
        /// </summary>
        internal const string ZData = "mr_tri_d";
        internal const string ZSize = "mr_tri_s";
        internal const string ZRoll = "mr_tri_r";
        internal const string ZUntil = "mr_tri_u";
        internal const string ZSerial = "mr_tri_n";
        internal const string ZColor = "mr_tri_c";
        /// <summary>
        /// A preview is always drawn at this fixed alpha, independent of any lifetime.
        /// </summary>
        internal const float PreviewAlpha = 0.55f;
        internal const float PollSeconds = 0.25f;
        internal const float ViewDistance = 60f;
        // odstęp między oczami postaci a dolną krawędzią znaku
        internal const float HeadGap = 0.45f;

        private Player _p;
        private ZNetView _nv;
        private MagiaGlyphArt _front, _back;
        private GlyphKind _kind;
        private float _size;
        private float _roll;
        /// <summary>
        /// Absolute expiry in CircleLifetime.NowMs milliseconds; 0 means no glyph.
        /// </summary>
        private long _until;
        /// <summary>
        /// Time.time at which the next ZDO poll is due. Place resets it to 0 so the next LateUpdate
        /// reads immediately.
        /// </summary>
        private float _poll;
        private int _colorNo;
        // podgląd znaku w trakcie rysowania (tylko własna postać)
        private bool _preview;
        private GlyphKind _pKind;
        private List<float[]> _pInner;
        private float _pSize;
        private float _pRoll;
        /// <summary>
        /// Starts at -1 so the first Read always unpacks, since a missing serial reads as 0.
        /// </summary>
        private int _serial = -1;
        private List<float[]> _inner = new List<float[]>();
        /// <summary>
        /// Cached build key; int.MinValue forces Show to rebuild the art.
        /// </summary>
        private int _builtKey = int.MinValue;

        /// <summary>Czas życia trójkąta w sekundach.</summary>
        internal static float Seconds
        {
            get { return MagiaGlyphRules.Seconds(GlyphKind.Triangle); }
        }

        /// <summary>Komponent gracza - dorzucany, gdy go jeszcze nie ma.</summary>
        internal static MagiaGlyphSelf Get(Player p)
        {
            // Returns the existing component or adds one, so repeated calls never stack
            // duplicates.
            if (p == null) return null;
            MagiaGlyphSelf sc = p.GetComponent<MagiaGlyphSelf>();
            if (sc == null) sc = p.gameObject.AddComponent<MagiaGlyphSelf>();
            return sc;
        }

        public static void Apply(Harmony h)
        {
            // A patch failure is logged rather than thrown, in which case no player ever receives
            // the component.
            try { h.Patch(AccessTools.Method(typeof(Player), "Awake", Type.EmptyTypes), postfix:
                new HarmonyMethod(typeof(MagiaGlyphSelf), nameof(PlayerAwake))); }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphSelf.Apply", e); }
        }

        private static void PlayerAwake(Player __instance)
        {
            try { Get(__instance); }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphSelf.PlayerAwake", e); }
        }

        void Awake()
        {
            _p = GetComponent<Player>();
            _nv = GetComponent<ZNetView>();
        }

        /// <summary>
        /// _front and _back are created together in Show, so both are null or both are set.
        /// </summary>
        void OnDestroy()
        {
            if (_front != null) _front.Destroy();
            if (_back != null) _back.Destroy();
        }

        /// <summary>
        /// Stores the caller's list reference. Show hashes a List by identity, so editing the same
        /// list in place does not trigger a rebuild unless kind, size or roll also change.
        /// </summary>
        internal void SetPreview(GlyphKind kind, List<float[]> inner, float size, float roll)
        {
            _preview = true;
            _pKind = kind;
            _pInner = inner;
            _pSize = size;
            _pRoll = roll;
        }

        internal void ClearPreview()
        {
            _preview = false;
            _pInner = null;
        }

        /// <summary>Zapisuje znak w ZDO gracza; tylko właściciel.</summary>
        internal bool Place(GlyphKind kind, List<float[]> inner, float size, float roll)
        {
            // Only the owner of a valid view may write the ZDO.
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return false;
            ZDO zdo = _nv.GetZDO();
            long now = (long)CircleLifetime.NowMs();
            // A non-positive clock is treated as not ready, and nothing is written.
            if (now <= 0L) return false;
            zdo.Set(ZData, MagiaGlyphData.Pack(inner, 320));
            zdo.Set(ZSize, size);
            zdo.Set(ZRoll, roll);
            // Expiry is now plus 15000 ms, taken from the Triangle lifetime.
            zdo.Set(ZUntil, now + (long)(Seconds * 1000f));
            zdo.Set(ZColor, MagiaRuneColor.LocalNo);
            // The serial bump makes every client's Read re-unpack, even when the new drawing
            // matches the old one.
            zdo.Set(ZSerial, zdo.GetInt(ZSerial, 0) + 1);
            _poll = 0f;
            return true;
        }

        void LateUpdate()
        {
            try
            {
                if (_p == null) return;
                bool local = _p == Player.m_localPlayer;
                if (local) MagiaRuneColor.SyncOwn(_p);
                // A preview skips the ZDO, the expiry and the distance checks entirely.
                if (local && _preview)
                {
                    ShowPreview();
                    return;
                }
                if (_nv == null || !_nv.IsValid())
                {
                    Hide();
                    return;
                }
                if (Time.time >= _poll)
                {
                    _poll = Time.time + PollSeconds;
                    Read();
                }
                if (_until <= 0L)
                {
                    Hide();
                    return;
                }
                // Remaining seconds; Alpha keeps the glyph opaque until the last 3 s.
                float left = (float)((_until - CircleLifetime.NowMs()) / 1000d);
                if (left <= 0f)
                {
                    // Zeroed locally so this frame hides. The next poll reloads the stale expiry
                    // from the ZDO, which is still in the past and keeps the glyph hidden.
                    _until = 0L;
                    ClearOwnData();
                    Hide();
                    return;
                }
                Camera cam = Camera.main;
                // The local player's glyph is never culled by distance; others are hidden beyond
                // 60 m.
                if (!local && cam != null
                    && (cam.transform.position - transform.position).sqrMagnitude > ViewDistance * ViewDistance)
                {
                    Hide();
                    return;
                }
                Show(_kind, _inner, _size, _roll, MagiaGlyphRules.Alpha(GlyphKind.Triangle, left), _colorNo);
            }
            catch (Exception e) { MagiaLog.Site("MagiaGlyphSelf.LateUpdate", e); }
        }

        /// <summary>Po wygaśnięciu właściciel czyści rysunek w ZDO.</summary>
        private void ClearOwnData()
        {
            if (_nv == null || !_nv.IsValid() || !_nv.IsOwner()) return;
            ZDO zdo = _nv.GetZDO();
            byte[] data = zdo.GetByteArray(ZData, null);
            // Writes only when data is present, so an expired glyph causes a single ZDO write
            // rather than one per frame.
            if (data != null && data.Length != 0) zdo.Set(ZData, new byte[0]);
        }

        private void Read()
        {
            ZDO zdo = _nv.GetZDO();
            // The expiry is refreshed on every poll, but the drawing and other fields are reread
            // only when the serial changed.
            int serial = zdo.GetInt(ZSerial, 0);
            _until = zdo.GetLong(ZUntil, 0L);
            if (serial == _serial) return;
            _serial = serial;
            _kind = GlyphKind.Triangle;
            _inner = MagiaGlyphData.Unpack(zdo.GetByteArray(ZData, null));
            float[] sizes = MagiaGlyphRules.Sizes(GlyphKind.Triangle);
            // Size is clamped to the triangle table, 0.35..1.4, with a default of 0.5.
            _size = Mathf.Clamp(zdo.GetFloat(ZSize, 0.5f), sizes[0], sizes[sizes.Length - 1]);
            _roll = zdo.GetFloat(ZRoll, 0f);
            _colorNo = MagiaRuneColorRules.Clamp(zdo.GetInt(ZColor, 0));
            _builtKey = int.MinValue;
        }

        private void ShowPreview()
        {
            Show(_pKind, _pInner, _pSize, _pRoll, PreviewAlpha, MagiaRuneColor.LocalNo);
        }

        private void Show(GlyphKind kind, List<float[]> inner, float size, float roll, float alpha, int colorNo)
        {
            if (_front == null)
            {
                _front = new MagiaGlyphArt("MR_TrojkatPrzod", null);
                _back = new MagiaGlyphArt("MR_TrojkatTyl", null);
            }
            // Combines kind, size in thousandths, rounded roll and list identity into one int; any
            // change in it rebuilds both faces.
            int key = (byte)kind * 100003 + Mathf.RoundToInt(size * 1000f) * 7 + Mathf.RoundToInt(roll) * 131
                + (inner != null ? inner.GetHashCode() : 0);
            if (key != _builtKey)
            {
                _builtKey = key;
                _front.Build(kind, inner, size, roll, false, 1f);
                _back.Build(kind, inner, size, roll, true, 1f);
            }
            // The color number is resolved against the kind's own color as a fallback.
            Color col = MagiaRuneColor.Resolve(colorNo, MagiaGlyphArt.ColorOf(kind));
            _front.SetColor(col, alpha);
            _back.SetColor(col, alpha);

            Vector3 fwd = _p.transform.forward;
            // Flattened to the horizontal plane so the glyph stays upright. A straight-up or
            // straight-down forward falls back to world forward.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            Quaternion rot = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            // The centre sits half the size above HeadGap over the eye point; for size 1 that is
            // 0.95 above the eyes.
            Vector3 pos = _p.GetEyePoint() + Vector3.up * (HeadGap + size * 0.5f);
            _front.Root.SetPositionAndRotation(pos, rot);
            _back.Root.SetPositionAndRotation(pos, rot);

            // kamera przed postacią widzi tył znaku
            Camera cam = Camera.main;
            // A positive dot means the camera is in front of the character, so the back face is
            // shown.
            bool fromFront = cam != null && Vector3.Dot(cam.transform.position - pos, fwd) > 0f;
            _front.SetVisible(!fromFront);
            _back.SetVisible(fromFront);
        }

        private void Hide()
        {
            if (_front != null)
            {
                _front.SetVisible(false);
                _back.SetVisible(false);
            }
        }
    }
}

/*
 * Draws enchant rune glyphs on a player from two integers kept in the player's ZDO. The owning
 * local client recomputes a packed rune mask of its six equipment slots and a bitmask of lit slots
 * every half second, and writes each one only when it changes. Every client then calls Show with
 * the stored values. Show rebuilds a weapon glyph and a hand glyph for each hand, plus a row of
 * belt glyphs under the hips for shield and armour slots, only when the masks or the hand's visual
 * instance change. LateUpdate re-places these objects each frame, and sprites made from rune icons
 * are cached in static dictionaries shared by all players.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna
{
    /// <summary>
    /// Znaki enchantu na graczu. Wlasciciel zapisuje w ZDO maske run swojego
    /// wyposazenia (MR_EnchGlow) i maske podswietlen (MR_EnchLit); kazdy klient
    /// rysuje znaki z tych pol. Ze slotu: reka -> glif na broni i przy dloni,
    /// tarcza -> pas, reszta -> maly pas na biodrze w stalej kolejnosci.
    /// </summary>
    internal class MagiaEnchantGlow : MonoBehaviour
    {
        /// <summary>
        /// Minimum seconds between two Update passes, so the ZDO sync and Show run at most twice a
        /// second while placement still runs every frame in LateUpdate.
        /// </summary>
        internal const float Period = 0.5f;
        /// <summary>
        /// Used as the sprite pixels-per-unit divisor, so a glyph's longer side spans this many
        /// world units at scale 1; for example a 128 px icon gives 128 / 0.055 ≈ 2327 pixels per
        /// unit.
        /// </summary>
        internal const float GlyphSize = 0.055f; // metry wysokosci glifu
        /// <summary>
        /// Spacing between belt glyph centres in belt-local X, which is world units because the
        /// belt cancels the hips scale.
        /// </summary>
        internal const float BeltStep = 0.07f;      // odstep znakow na pasie
        /// <summary>
        /// World offset of the belt from the hips bone along the player's forward direction,
        /// applied once when the belt is built.
        /// </summary>
        internal const float BeltFront = 0.15f;     // wysun pasa przed bioder
        /// <summary>
        /// World downward offset of the belt, applied together with BeltFront.
        /// </summary>
        internal const float BeltDown = 0.02f;
        internal const float BladeUp = 0.16f;
        internal const float BowUp = 0.1f;

        /// <summary>
        /// Colour of the point light added under lit glyphs.
        /// </summary>
        internal static readonly Color Warm = new Color(1f, 0.78f, 0.4f);

        /// <summary>
        /// Tint of the blurred halo behind a lit glyph; the mask texture is white, so this sets its
        /// colour and its 0.85 alpha.
        /// </summary>
        internal static readonly Color HaloColor = new Color(1f, 0.62f, 0.18f, 0.85f);

        /// <summary>
        /// Humanoid fields read by index 0 to 5; these indices are the slot numbers used by the
        /// rune and lit masks, the per-hand arrays (0 right, 1 left) and the belt order.
        /// </summary>
        private static readonly string[] HumanoidSlots = { "m_rightItem", "m_leftItem",
            "m_helmetItem", "m_chestItem", "m_legItem", "m_shoulderItem" };
        /// <summary>
        /// VisEquipment fields holding the spawned right and left item objects, indexed like the
        /// first two HumanoidSlots entries.
        /// </summary>
        private static readonly string[] VisSlots = { "m_rightItemInstance", "m_leftItemInstance" };

        /// <summary>
        /// Accessors are resolved from the names above on the first Awake and shared by every
        /// instance; an entry is null when its field could not be bound.
        /// </summary>
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData>[] s_hum;
        private static AccessTools.FieldRef<VisEquipment, GameObject>[] s_vis;

        /// <summary>
        /// Sharp and blurred sprites are cached apart per rune, because a lit rune needs both.
        /// </summary>
        private static readonly Dictionary<int, Sprite> s_sprites = new Dictionary<int, Sprite>();
        private static readonly Dictionary<int, Sprite> s_halo = new Dictionary<int, Sprite>();
        private static Material s_mat;

        private Player _p;
        private ZNetView _nv;
        private VisEquipment _vis;
        private Transform _hips;

        /// <summary>
        /// Hand glyph per hand, and the visual item instance it was built for, so that a swapped
        /// weapon forces a rebuild.
        /// </summary>
        private readonly GameObject[] _hand = new GameObject[2];
        private readonly GameObject[] _handHost = new GameObject[2];
        /// <summary>
        /// Weapon glyph per hand and the weapon's visual centre in the weapon's local space, kept
        /// so the glyph follows the weapon as it moves.
        /// </summary>
        private readonly GameObject[] _wep = new GameObject[2];
        private readonly Vector3[] _wepLocal = new Vector3[2];
        private readonly Transform[] _bone = new Transform[2];
        private readonly Transform[] _finger = new Transform[2];
        private readonly Transform[] _thumb = new Transform[2];
        private GameObject _belt;
        /// <summary>
        /// World size multiplier for weapon glyphs; with GlyphSize 0.055 a glyph ends up about 0.14
        /// m tall.
        /// </summary>
        internal const float WeaponGlyphScale = 2.6f;
        /// <summary>
        /// Metres the weapon glyph is pushed from the weapon centre toward the camera.
        /// </summary>
        internal const float WeaponToCam = 0.04f;     // lekko w strone kamery
        /// <summary>
        /// Bit 6 of the lit mask, above slot bits 0 to 5, set when the left hand holds a shield.
        /// </summary>
        internal const int ShieldBit = 64;            // flaga hosta: osłona-tarcza
        /// <summary>
        /// World size multiplier for hand glyphs, about 0.12 m with GlyphSize.
        /// </summary>
        internal const float HandGlyphScale = 2.2f;
        // znak na grzbiecie dloni; kierunek wyznaczany z rozstawu palcow i kciuka
        internal const float HandLift = 0.006f;
        /// <summary>
        /// Metres from the hand bone along the finger direction; HandLift is the extra offset along
        /// the back-of-hand normal.
        /// </summary>
        internal const float HandAlong = 0.035f;
        /// <summary>
        /// Time.time before which Update does nothing.
        /// </summary>
        private float _at;

        private void Awake()
        {
            _p = GetComponent<Player>();
            _nv = GetComponent<ZNetView>();
            _vis = GetComponent<VisEquipment>();
            // Only the first instance resolves the accessors; later players reuse them.
            if (s_hum == null)
            {
                s_hum = HumanoidSlots.Select(n => SafeRef<Humanoid, ItemDrop.ItemData>(n)).ToArray();
                s_vis = VisSlots.Select(n => SafeRef<VisEquipment, GameObject>(n)).ToArray();
            }
        }

        /// <summary>
        /// Returns null when the accessors or the humanoid are missing, so callers see an empty
        /// slot instead of an exception.
        /// </summary>
        private static ItemDrop.ItemData Slot(Humanoid h, int i)
            => (s_hum != null && s_hum[i] != null && h != null)
                ? s_hum[i].Invoke(h) : null;

        /// <summary>
        /// A failed binding is logged and returns null, which disables only that slot.
        /// </summary>
        internal static AccessTools.FieldRef<T, F> SafeRef<T, F>(string n) where T : class
        {
            try { return AccessTools.FieldRefAccess<T, F>(n); }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantFx.SafeRef " + n, e); return null; }
        }

        /// <summary>
        /// True only when all six humanoid accessors resolved.
        /// </summary>
        internal static bool RefsReady => s_hum != null && s_hum.All(r => r != null);

        /// <summary>
        /// Packs the glow rune of each of the six slots into one int for the ZDO; Show decodes it
        /// per slot with MagiaEnchant.Unpack.
        /// </summary>
        internal static int MaskOf(Humanoid h)
        {
            var rune = new int[6];
            for (var s = 0; s < 6; s++) rune[s] = MagiaEnchant.GlowRune(Slot(h, s));
            return MagiaEnchant.Pack(rune);
        }

        internal static int LitOf(Humanoid h)
        {
            // Bit s is set when the item in slot s is lit.
            var mask = 0;
            for (var s = 0; s < 6; s++) if (MagiaEnchant.Lit(Slot(h, s))) mask |= 1 << s;
            // tarcza w lewej dloni: jej znak idzie na pas
            var left = Slot(h, 1);
            // The item type is encoded here so remote clients, which only see the ZDO, still know
            // the left hand holds a shield.
            if (left != null && left.m_shared != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                mask |= ShieldBit;
            return mask;
        }

        private void Update()
        {
            // Throttle: a call at time 10.2 sets the next allowed pass to 10.7.
            if (Time.time < _at) return;
            _at = Time.time + Period;
            try
            {
                // Skip until the view holds a valid ZDO.
                if (_p == null || _nv == null || !_nv.IsValid()) return;
                var zdo = _nv.GetZDO();
                // Only the local player's owning client computes masks; other clients only read
                // what it wrote.
                if (_p == Player.m_localPlayer && _nv.IsOwner())
                {
                    var mask = MaskOf(_p);
                    var lit = LitOf(_p);
                    // Compare before Set so the ZDO is written only when a value changes.
                    if (zdo.GetInt("MR_EnchGlow", 0) != mask) zdo.Set("MR_EnchGlow", mask);
                    if (zdo.GetInt("MR_EnchLit", 0) != lit) zdo.Set("MR_EnchLit", lit);
                }
                // The owner also renders from the ZDO values, so every client goes through the
                // same path.
                Show(zdo.GetInt("MR_EnchGlow", 0), zdo.GetInt("MR_EnchLit", 0));
            }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantGlow.Update", e); }
        }

        private void LateUpdate()
        {
            // Runs after animation each frame, so glyphs follow the bones and the weapon in their
            // final pose.
            var cam = Camera.main;
            for (var s = 0; s < 2; s++)
            {
                if (_hand[s] != null) PlaceOnHand(s);
            }
            for (var s = 0; s < 2; s++)
            {
                // Without a main camera the weapon glyph is only moved to the weapon centre, not
                // turned.
                if (_wep[s] != null) PlaceOnWeapon(s, cam);
            }
            // pas obraca się z graczem
            if (_belt != null && _p != null) _belt.transform.rotation = _p.transform.rotation;
        }

        // jasnosc liter jako maksimum kanalow, wiec czerwone litery tez przechodza
        // przez prog; maska: ostry rdzen liter albo rozmyta aureola.
        internal static float StrokeAlpha(float lum, float srcA)
            => Mathf.Clamp01((lum - 0.30f) / 0.30f) * srcA;

        /// <summary>
        /// Turns a rune icon into a white texture whose alpha marks the letter strokes; with blur
        /// &gt; 0 the mask is box blurred into a halo. Returns null when the source pixels cannot
        /// be read.
        /// </summary>
        private static Texture2D StrokeMask(Texture2D src, int blur)
        {
            int w = src.width, hgt = src.height;
            Color[] px;
            try { px = src.GetPixels(); }
            catch (Exception e) { MagiaLog.Site("MagiaEnchantGlow.StrokeMask", e); return null; }
            var mask = new float[w * hgt];
            for (var i = 0; i < mask.Length; i++)
            {
                Color c = px[i];
                // StrokeAlpha maps the brightest channel linearly: 0.30 or less gives 0, 0.45
                // gives 0.5, and 0.60 or more gives 1, times the source alpha.
                float lum = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
                mask[i] = StrokeAlpha(lum, c.a);
            }
            // rozmycie boxem dla aureoli (3 przejscia)
            for (var pass = 0; pass < (blur > 0 ? 3 : 0); pass++)
            {
                // Each pass writes a fresh buffer, so it averages only values from the previous
                // pass.
                var next = new float[mask.Length];
                for (var y = 0; y < hgt; y++)
                    for (var x = 0; x < w; x++)
                    {
                        float sum = 0f; int n = 0;
                        // Samples every second pixel within blur: blur 6 gives offsets -6, -4,
                        // ..., 6, so 7 × 7 = 49 samples inside the image; near edges, out-of-range
                        // samples are skipped and n counts only real ones.
                        for (var dy = -blur; dy <= blur; dy += 2)
                            for (var dx = -blur; dx <= blur; dx += 2)
                            {
                                int xx = x + dx, yy = y + dy;
                                if (xx < 0 || yy < 0 || xx >= w || yy >= hgt) continue;
                                sum += mask[yy * w + xx]; n++;
                            }
                        next[y * w + x] = n > 0 ? sum / n : 0f;
                    }
                mask = next;
            }
            // Mip levels with trilinear filtering let small, distant glyphs sample smaller levels.
            var outTex = new Texture2D(w, hgt, TextureFormat.RGBA32, mipChain: true);
            outTex.wrapMode = TextureWrapMode.Clamp;
            outTex.filterMode = FilterMode.Trilinear;
            outTex.anisoLevel = 4;
            var outPx = new Color[mask.Length];
            for (var i = 0; i < outPx.Length; i++)
            {
                // biel, kolor daje renderer; aureola ze wzmocniona alfa
                outPx[i] = new Color(1f, 1f, 1f, blur > 0 ? Mathf.Clamp01(mask[i] * 1.6f) : mask[i]);
            }
            outTex.SetPixels(outPx);
            outTex.Apply(updateMipmaps: true);
            return outTex;
        }

        /// <summary>
        /// On a cache miss the sprite is built from the rune icon; failures return null and are not
        /// cached, so a later call tries again.
        /// </summary>
        private static Sprite SpriteFor(int rune, bool halo)
        {
            var cache = halo ? s_halo : s_sprites;
            if (cache.TryGetValue(rune, out var s) && s != null) return s;
            var tex = MagiaRuneStationPanel.RuneIcon(rune);
            if (tex == null) return null;
            var mask = StrokeMask(tex, halo ? 6 : 0);
            if (mask == null) return null;
            // Centre pivot, and pixels per unit chosen so the longer texture side spans GlyphSize
            // world units.
            s = Sprite.Create(mask, new Rect(0, 0, mask.width, mask.height),
                new Vector2(0.5f, 0.5f), Mathf.Max(mask.width, mask.height) / GlyphSize);
            cache[rune] = s;
            return s;
        }

        /// <summary>
        /// The tint multiplies the white mask, so it is the glyph's final colour; lit glyphs are
        /// opaque and warm.
        /// </summary>
        internal static Color ColorFor(bool lit)
            // nieaktywny: przygaszony, polprzezroczysty szary
            => lit ? new Color(1f, 0.9f, 0.55f, 1f)
                : new Color(0.6f, 0.58f, 0.55f, 0.45f);

        /// <summary>
        /// Additive halo material, created once; it falls back to the core material when neither
        /// particle shader is found.
        /// </summary>
        private static Material s_add;

        /// <summary>
        /// Builds a glyph under parent: a SpriteRenderer core and, when lit, a halo child and a
        /// point light. Returns null when the rune has no sprite, and callers then create nothing.
        /// </summary>
        private static GameObject Glyph(Transform parent, int rune, bool lit, string name)
        {
            var spr = SpriteFor(rune, halo: false);
            if (spr == null) return null;
            // Materials are created on first use and shared by all glyphs.
            if (s_mat == null)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh != null) s_mat = new Material(sh);
            }
            if (s_add == null)
            {
                // aureola additive, zeby swiecila
                var sh = Shader.Find("Legacy Shaders/Particles/Additive")
                         ?? Shader.Find("Particles/Additive");
                s_add = sh != null ? new Material(sh) : s_mat;
            }
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            if (lit)
            {
                // podswietlony: rozmyta aureola za znakiem i male swiatlo punktowe
                var haloSpr = SpriteFor(rune, halo: true);
                if (haloSpr != null)
                {
                    var hg = new GameObject("MR_EnchGlyphHalo");
                    hg.transform.SetParent(go.transform, false);
                    // A small local Z offset puts the halo just behind the core.
                    hg.transform.localPosition = new Vector3(0f, 0f, 0.001f);
                    hg.transform.localScale = Vector3.one * 1.25f;
                    var hr = hg.AddComponent<SpriteRenderer>();
                    hr.sprite = haloSpr;
                    hr.color = HaloColor;
                    if (s_add != null) hr.sharedMaterial = s_add;
                    hr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    hr.receiveShadows = false;
                }
                // Point light with range 0.6 and intensity 0.8 in the Warm colour, parented to the
                // glyph.
                var ll = MagiaGraphics.Track(new GameObject("MR_EnchGlowLight").AddComponent<Light>());
                ll.transform.SetParent(go.transform, false);
                ll.type = LightType.Point;
                ll.range = 0.6f;
                ll.intensity = 0.8f;
                ll.color = Warm;
                ll.shadows = UnityEngine.LightShadows.None; // bez cienia od swiatelka glifu
            }
            var r = go.AddComponent<SpriteRenderer>();
            r.sprite = spr;
            r.color = ColorFor(lit);
            if (s_mat != null) r.sharedMaterial = s_mat;
            // Sorting order 51 for the core; Show lowers hand glyphs to 50.
            r.sortingOrder = 51;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// Spawned visual object for a hand slot; Show treats null as nothing being held.
        /// </summary>
        private GameObject HandInstance(int slot)
            => (s_vis != null && slot < s_vis.Length && s_vis[slot] != null && _vis != null)
                ? s_vis[slot].Invoke(_vis) : null;

        /// <summary>
        /// Finds the RightHand or LeftHand transform by exact name and caches it; on a miss nothing
        /// is cached, so the search runs again next time.
        /// </summary>
        private Transform HandBone(int s)
        {
            if (_bone[s] != null) return _bone[s];
            var side = s == 0 ? "Right" : "Left";
            foreach (var tr in GetComponentsInChildren<Transform>(true))
                if (tr.name == side + "Hand") { _bone[s] = tr; break; }
            if (_bone[s] == null) return null;
            // punkty odniesienia szkieletu: kciuk wyznacza plaszczyzne dloni,
            // palec daje kierunek dloni.
            foreach (var tr in _bone[s].GetComponentsInChildren<Transform>(true))
            {
                var n = tr.name;
                // The first name containing Thumb becomes the thumb; otherwise the first name
                // containing Middle becomes the finger reference.
                if (_thumb[s] == null && n.IndexOf("Thumb", StringComparison.OrdinalIgnoreCase) >= 0) _thumb[s] = tr;
                else if (_finger[s] == null && n.IndexOf("Middle", StringComparison.OrdinalIgnoreCase) >= 0) _finger[s] = tr;
            }
            // Falls back to an Index bone when no Middle bone exists.
            if (_finger[s] == null)
                foreach (var tr in _bone[s].GetComponentsInChildren<Transform>(true))
                    if (tr.name.IndexOf("Index", StringComparison.OrdinalIgnoreCase) >= 0) { _finger[s] = tr; break; }
            // The static flag logs the bone names under the first hand found, once for all
            // players.
            if (!s_bonesLogged)
            {
                s_bonesLogged = true;
                var all = new System.Text.StringBuilder();
                foreach (var tr in _bone[s].GetComponentsInChildren<Transform>(true))
                {
                    if (all.Length > 0) all.Append(", ");
                    all.Append(tr.name);
                }
                MagiaRunicznaPlugin.Log?.LogInfo("Znak na dłoni (0.37.45): kości " + all
                    + "; palec " + (_finger[s] != null ? _finger[s].name : "brak")
                    + ", kciuk " + (_thumb[s] != null ? _thumb[s].name : "brak"));
            }
            return _bone[s];
        }
        private static bool s_bonesLogged;

        // normalna grzbietu dłoni: iloczyn wektorowy kciuka i palców, dla lewej
        // dłoni w odwrotnej kolejności, tak by obie wskazywały grzbiet
        internal static Vector3 BackNormal(Vector3 fingers, Vector3 thumb, bool right)
        {
            // Operand order flips for the left hand so the result points out of the back of either
            // hand; a near-zero result, such as parallel finger and thumb directions, falls back
            // to world up.
            Vector3 n = right ? Vector3.Cross(thumb, fingers) : Vector3.Cross(fingers, thumb);
            return n.sqrMagnitude > 1e-6f ? n.normalized : Vector3.up;
        }

        /// <summary>
        /// Called each frame from LateUpdate and once at creation, using current bone positions.
        /// </summary>
        private void PlaceOnHand(int s)
        {
            var go = _hand[s];
            var bone = _bone[s];
            if (go == null || bone == null) return;
            // kierunek palców i kciuka od kości dłoni; znak przesunięty wzdłuż
            // palców i lekko odsunięty od grzbietu
            Vector3 fw = _finger[s] != null ? (_finger[s].position - bone.position) : bone.up;
            // Without finger or thumb references, the bone's own up and right axes are used as
            // their directions.
            Vector3 tw = _thumb[s] != null ? (_thumb[s].position - bone.position) : bone.right;
            // A finger bone at the hand bone's position gives no direction, so bone.up is used.
            if (fw.sqrMagnitude < 1e-6f) fw = bone.up;
            Vector3 normal = BackNormal(fw.normalized, tw.normalized, s == 0);
            // The glyph sits 0.035 m along the fingers and 0.006 m off the back of the hand.
            go.transform.position = bone.position + fw.normalized * HandAlong + normal * HandLift;
            // forward = -normal, up = kierunek palcow
            go.transform.rotation = Quaternion.LookRotation(-normal, fw.normalized);
        }

        /// <summary>
        /// When the camera sits on the centre there is no direction, so the centre is kept.
        /// </summary>
        internal static Vector3 WeaponGlyphPos(Vector3 center, Vector3 camPos)
            => center + ((camPos - center).sqrMagnitude > 1e-6f
                ? (camPos - center).normalized * WeaponToCam : Vector3.zero);

        /// <summary>
        /// Creates the weapon glyph under the weapon instance, at the centre of its visible
        /// renderers, and records that centre in weapon-local space.
        /// </summary>
        private void MakeWeaponGlyph(int s, GameObject host, int rune, bool lit)
        {
            if (host == null) return;
            // sylwetka broni: unia bounds renderów (efekty, sprite'y, ślady i linie pomijane)
            bool any = false;
            Bounds b = default;
            foreach (var rend in host.GetComponentsInChildren<Renderer>(false))
            {
                // Effect, sprite, trail and line renderers are skipped, so particles and glyph
                // sprites do not stretch the bounds.
                if (rend == null || !rend.enabled || rend is ParticleSystemRenderer
                    || rend is SpriteRenderer || rend is TrailRenderer || rend is LineRenderer) continue;
                if (!any) { b = rend.bounds; any = true; }
                else b.Encapsulate(rend.bounds);
            }
            // With no usable renderer, the host's origin is used.
            var center = any ? b.center : host.transform.position;
            var glyph = Glyph(host.transform, rune, lit, "MR_EnchWeaponGlyph");
            if (glyph == null) return;
            // rozmiar swiata: niezależny od skali hosta
            var ls = host.transform.lossyScale;
            // Dividing by lossyScale fixes the world size: a host at scale 0.5 gets local scale
            // 5.2, which is 2.6 in the world; the 0.01 floor avoids division by zero.
            glyph.transform.localScale = new Vector3(
                WeaponGlyphScale / Mathf.Max(0.01f, ls.x),
                WeaponGlyphScale / Mathf.Max(0.01f, ls.y),
                WeaponGlyphScale / Mathf.Max(0.01f, ls.z));
            _wepLocal[s] = host.transform.InverseTransformPoint(center);
            _wep[s] = glyph;
            PlaceOnWeapon(s, Camera.main);
        }

        // obraca się ku kamerze co klatkę, przypięty do środka broni
        private void PlaceOnWeapon(int s, Camera cam)
        {
            // Billboards the glyph: forward points away from the camera and up follows the
            // camera's up.
            var glyph = _wep[s];
            var host = glyph != null ? glyph.transform.parent : null;
            if (host == null) return;
            var center = host.TransformPoint(_wepLocal[s]);
            if (cam == null)
            {
                glyph.transform.position = center;
                return;
            }
            var camPos = cam.transform.position;
            glyph.transform.position = WeaponGlyphPos(center, camPos);
            glyph.transform.rotation = Quaternion.LookRotation(
                glyph.transform.position - camPos, cam.transform.up);
        }

        /// <summary>
        /// Caches Hips once found; returns null while missing, so Show skips the belt.
        /// </summary>
        private Transform Hips()
        {
            if (_hips != null) return _hips;
            foreach (var tr in GetComponentsInChildren<Transform>(true))
                if (tr.name == "Hips") { _hips = tr; break; }
            return _hips;
        }

        /// <summary>
        /// Starting at -1 makes the first Show call count as a change, even for masks of 0.
        /// </summary>
        private int _mask = -1;
        private int _lit = -1;

        private void Show(int mask, int lit)
        {
            // When nothing changed and a belt exists, the belt step is skipped; without a belt it
            // reruns each tick and retries a missing Hips.
            var same = mask == _mask && lit == _lit && _belt != null;
            var geometry = mask != _mask || lit != _lit;
            // Stored before the loop because IsShieldHost reads _lit.
            _mask = mask; _lit = lit;
            for (var s = 0; s < 2; s++)
            {
                var host = HandInstance(s);
                int slot = MagiaEnchant.Unpack(mask, s);
                var item = Slot(_p, s);
                // A hand glyph needs a rune and a visual instance. For the left hand, the item
                // must also be empty or have Scope 1, and must not be marked as a shield, whose
                // rune goes to the belt instead.
                bool wantHand = slot >= 0 && (s == 0 || item == null || MagiaEnchant.Scope(item) == 1)
                    && (s != 1 || !IsShieldHost(item)) && host != null;
                var rebuild = geometry || _handHost[s] != host;
                // Weapon and hand glyphs are removed together and rebuilt together.
                if (_hand[s] != null && (!wantHand || rebuild)) { Destroy(_hand[s]); _hand[s] = null; _handHost[s] = null; }
                if (_wep[s] != null && (!wantHand || rebuild)) { Destroy(_wep[s]); _wep[s] = null; }
                // The weapon glyph is made only when both glyphs are absent; if the bone lookup
                // below fails, the weapon glyph stays and later ticks retry only the hand glyph.
                if (wantHand && _wep[s] == null && _hand[s] == null)
                    MakeWeaponGlyph(s, host, slot, (lit & (1 << s)) != 0);
                if (wantHand && _hand[s] == null)
                {
                    var bone = HandBone(s);
                    // No hand bone yet: leave _hand empty so the next tick tries again.
                    if (bone == null) continue;
                    var go = Glyph(bone, slot, (lit & (1 << s)) != 0, "MR_EnchGlyph");
                    if (go == null) continue;
                    var hs = bone.lossyScale;
                    go.transform.localScale = new Vector3(
                        HandGlyphScale / Mathf.Max(0.01f, hs.x),
                        HandGlyphScale / Mathf.Max(0.01f, hs.y),
                        HandGlyphScale / Mathf.Max(0.01f, hs.z));
                    var sr = go.GetComponent<SpriteRenderer>();
                    // The hand glyph sorts below the weapon glyph's 51.
                    if (sr != null) sr.sortingOrder = 50;
                    _hand[s] = go;
                    _handHost[s] = host;
                    PlaceOnHand(s);
                }
            }
            if (same) return;
            // The belt is always rebuilt from scratch.
            if (_belt != null) { Destroy(_belt); _belt = null; }
            var shown = new List<int>();
            var lItem = Slot(_p, 1);
            // The left-hand rune appears on the belt only when the shield bit is set.
            if (MagiaEnchant.Unpack(mask, 1) >= 0 && IsShieldHost(lItem)) shown.Add(1);
            for (var sl = 2; sl < 6; sl++) if (MagiaEnchant.Unpack(mask, sl) >= 0) shown.Add(sl);
            var hips = Hips();
            if (shown.Count == 0 || hips == null) return;
            _belt = new GameObject("MR_EnchBelt");
            _belt.transform.SetParent(hips, false);
            // Position is set in world space from the player's facing after parenting, and the
            // belt then moves with the hips.
            _belt.transform.position = hips.position + _p.transform.forward * BeltFront
                - Vector3.up * BeltDown;
            // pas niezalezny od skali hosta
            var bs = hips.lossyScale;
            // Cancels the hips scale so glyph spacing and size stay in world units.
            _belt.transform.localScale = new Vector3(
                1f / Mathf.Max(0.01f, bs.x), 1f / Mathf.Max(0.01f, bs.y), 1f / Mathf.Max(0.01f, bs.z));
            _belt.transform.rotation = _p.transform.rotation;
            // Fixed display order with the shield last; idx counts only shown slots, so the row
            // stays packed.
            var order = new[] { 2, 3, 4, 5, 1 }; // hełm, pierś, nogi, ramiona, tarcza
            var idx = 0;
            foreach (var sl in order)
            {
                if (!shown.Contains(sl)) continue;
                var go = Glyph(_belt.transform, MagiaEnchant.Unpack(mask, sl), (lit & (1 << sl)) != 0,
                    "MR_EnchBeltGlyph");
                if (go != null)
                    go.transform.localPosition = new Vector3(BeltX(idx, shown.Count), 0f, 0f);
                idx++;
            }
        }

        /// <summary>
        /// Returns the shield bit of the lit mask last stored by Show, which the owner set in
        /// LitOf.
        /// </summary>
        private bool IsShieldHost(ItemDrop.ItemData it)
            => _lit > 0 && (_lit & ShieldBit) != 0;

        // X pozycji na pasie: znaki wyśrodkowane wokół zera
        internal static float BeltX(int i, int n)
            => (i - (n - 1) / 2f) * BeltStep;

        /// <summary>
        /// Glyphs hang under bones, the weapon instance and the hips rather than this component, so
        /// they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            for (var s = 0; s < 2; s++)
            {
                if (_hand[s] != null) Destroy(_hand[s]);
                if (_wep[s] != null) Destroy(_wep[s]);
            }
            if (_belt != null) Destroy(_belt);
        }
    }
}

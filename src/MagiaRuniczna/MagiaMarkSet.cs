/*
 * Keeps a set of marked creatures and marked world points, with one shared expiry time, and draws
 * them as beams, rings and glowing spheres in the world and as minimap pins. Marks come in three
 * ways: locally through Add and AddPoint, from a package that replaces everything (ApplyRemote),
 * or from a package that is reconciled against what is already shown (MergeRemote). Package writes
 * the same layout back out, with marks first and then points. Tick must run every frame; it prunes
 * expired or dead marks, moves and pulses their effects, expires points and hides creature effects
 * during astral sight. The MapOnly and Headless flags decide which visuals get built, and the
 * materials and the plant icon cache are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    // Set of marked creatures and world points that share one remaining time.
    // The effects are built from LineRenderers and primitive spheres, without bundled assets.
    public sealed class MagiaMarkSet
    {
        /// <summary>
        /// Cap on how many marks Package writes. Marks beyond the first 128 in list order are left
        /// out of the packet.
        /// </summary>
        private const int MaxMarks = 128;
        /// <summary>
        /// Cap on point marks. AddPoint refuses new points once this many exist, WritePoints writes
        /// at most this many, and ParsePoints rejects any package that claims more.
        /// </summary>
        private const int MaxPoints = 32;

        private readonly List<Marked> _marks = new List<Marked>(32);
        private readonly List<PointMark> _points = new List<PointMark>(16);
        /// <summary>
        /// Cache from item label to sprite, shared by all sets. RememberPlantIcon fills it and the
        /// one-time ObjectDB scan in PlantIcon adds to it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> s_plantIcons = new Dictionary<string, Sprite>();

        /// <summary>
        /// Time.time at which the whole set stops being active. Prune resets it to 0 once no marks
        /// or points remain, so IsActive turns false early.
        /// </summary>
        private float _activeUntil;
        /// <summary>
        /// Lazily created shared materials. Every beam and ring uses s_glowMat, and each core
        /// sphere gets its own copy of s_addMat.
        /// </summary>
        private static Material s_glowMat;
        private static Material s_addMat;
        /// <summary>
        /// Set after the first ObjectDB scan, so the item list is walked at most once per process.
        /// </summary>
        private static bool s_plantIconsScanned;

        /// <summary>
        /// MapOnly suppresses world effects but keeps minimap pins. Headless suppresses both. Small
        /// shrinks creature effects to 60% and lifts them 1.1 units.
        /// </summary>
        public bool MapOnly;
        public bool Headless;
        public bool Small;

        /// <summary>
        /// World effects are built only when the set is neither map-only nor headless. Pins depend
        /// on Headless alone.
        /// </summary>
        private bool WorldFx
        {
            get { return !MapOnly && !Headless; }
        }

        public bool IsActive
        {
            get { return Time.time < _activeUntil; }
        }

        public float Remaining
        {
            get { return Mathf.Max(0f, _activeUntil - Time.time); }
        }

        public int Count
        {
            get { return _marks.Count; }
        }

        public int PointCount
        {
            get { return _points.Count; }
        }

        /// <summary>
        /// Order matters: Prune drops expired marks before UpdateFx positions them, and
        /// HideUnderAstral runs last so it overrides any effect that UpdateFx rebuilt this frame.
        /// </summary>
        public void Tick()
        {
            Prune();
            UpdateFx();
            TickPoints();
            HideUnderAstral();
        }

        /// <summary>
        /// Only creature effects are toggled. Point effects stay visible under astral sight.
        /// </summary>
        private void HideUnderAstral()
        {
            bool visible = !MagiaAstralSight.On;
            for (int i = 0; i < _marks.Count; i++)
            {
                GameObject fx = _marks[i].Fx;
                // SetActive is called only when the state actually differs, so it is not repeated
                // every frame.
                if (fx != null && fx.activeSelf != visible)
                {
                    try
                    {
                        fx.SetActive(visible);
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("MagiaMarkSet.HideUnderAstral", ex);
                    }
                }
            }
        }

        private void ClearPoints()
        {
            for (int i = 0; i < _points.Count; i++)
                DestroyPoint(_points[i]);
            _points.Clear();
        }

        /// <summary>
        /// Removes expired points, then pulses the colours of the remaining ones and keeps plant
        /// icons bobbing and facing the camera.
        /// </summary>
        private void TickPoints()
        {
            float now = Time.time;
            for (int i = _points.Count - 1; i >= 0; i--)
            {
                // The condition is written as a negation so that a NaN Until also counts as
                // expired.
                if (!(now < _points[i].Until))
                {
                    DestroyPoint(_points[i]);
                    _points.RemoveAt(i);
                }
            }
            if (_points.Count == 0)
                return;

            // The pulse swings between 0.6 and 1.0 at about 0.35 Hz. It scales the beam, ring and
            // core alphas, so the core alpha ranges from 0.51 to 0.85.
            float pulse = 0.8f + 0.2f * Mathf.Sin(now * 2.2f);
            for (int i = 0; i < _points.Count; i++)
            {
                PointMark p = _points[i];
                Color main = PointTint(p.Cat, 0.85f * pulse);
                if (p.Beam != null)
                {
                    p.Beam.startColor = main;
                    p.Beam.endColor = PointTint(p.Cat, 0.25f * pulse);
                }
                if (p.Ring != null)
                {
                    // Categories flagged by PointRingGold get a gold ring. All others use the
                    // category tint at a lower alpha than the beam.
                    Color ring = MagiaMarkKind955.PointRingGold(p.Cat) ? MagiaMarkRing955.Gold(0.55f * pulse) : PointTint(p.Cat, 0.45f * pulse);
                    p.Ring.startColor = ring;
                    p.Ring.endColor = ring;
                }
                if (p.CoreMat != null && p.CoreMat.HasProperty("_Color"))
                    p.CoreMat.SetColor("_Color", main);
                if (p.Icon != null)
                {
                    Camera cam = Camera.main;
                    // The icon bobs between 3.8 and 4.1 units above the point. Adding the index i
                    // offsets the phase so neighbouring icons do not move in step.
                    float height = 3.95f + 0.15f * Mathf.Sin(now * 1.6f + i);
                    p.Icon.transform.position = p.Pos + Vector3.up * height;
                    if (cam != null)
                        p.Icon.transform.rotation = cam.transform.rotation;
                    Color iconColor = p.Icon.color;
                    // Icon alpha runs from 0.9 to 1.0, and pin alpha below runs from 0.82 to 1.0.
                    iconColor.a = 0.75f + 0.25f * pulse;
                    p.Icon.color = iconColor;
                }
                try
                {
                    if (p.Pin != null && p.Pin.m_iconElement != null)
                    {
                        Color pinColor = p.Pin.m_iconElement.color;
                        pinColor.a = 0.55f + 0.45f * pulse;
                        p.Pin.m_iconElement.color = pinColor;
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaMarkSet.PointPulse", ex);
                }
            }
        }

        /// <summary>
        /// Adds the point count to n. Prune uses it together with the mark count to decide whether
        /// the set is empty.
        /// </summary>
        private void CountPoints(ref int n)
        {
            n = n + _points.Count;
        }

        /// <summary>
        /// Layout per point is position, fuzz, category, then label. A null label is written as an
        /// empty string so that ReadString on the other side always has a value.
        /// </summary>
        private void WritePoints(ZPackage pkg)
        {
            int count = Math.Min(_points.Count, MaxPoints);
            pkg.Write(count);
            for (int i = 0; i < count; i++)
            {
                PointMark p = _points[i];
                pkg.Write(p.Pos);
                pkg.Write(p.Fuzz);
                pkg.Write(p.Cat);
                pkg.Write(p.Label ?? "");
            }
        }

        // Returns an empty list when the package carries no point data, null when the data is invalid.
        private static List<PointMark> ParsePoints(ZPackage pkg, float until)
        {
            List<PointMark> list = new List<PointMark>();
            // Fewer than 4 bytes left means the package ends after the marks and has no point
            // count at all, which is treated as zero points rather than as an error.
            if (pkg == null || pkg.GetPos() + 4 > pkg.Size())
                return list;
            int count = pkg.ReadInt();
            // A negative or oversized count, or any single point that fails
            // MannazPlaceRules.ValidPoint, rejects the whole list. Callers then leave the current
            // points untouched.
            if (count < 0 || count > MaxPoints)
                return null;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = pkg.ReadVector3();
                float fuzz = pkg.ReadSingle();
                int cat = pkg.ReadInt();
                string label = pkg.ReadString();
                if (!MannazPlaceRules.ValidPoint(pos.x, pos.y, pos.z, fuzz, cat, label))
                    return null;
                // Every parsed point gets the same expiry as the marks in the package.
                list.Add(new PointMark { Pos = pos, Fuzz = fuzz, Cat = cat, Label = label, Until = until });
            }
            return list;
        }

        /// <summary>
        /// World effects are built before the point is appended, and BuildPointFx and AddPointPin
        /// both swallow their own errors, so a point is still tracked even when its visuals failed.
        /// </summary>
        private void ShowPoint(PointMark p)
        {
            if (WorldFx)
                BuildPointFx(p);
            if (!Headless)
                AddPointPin(p);
            _points.Add(p);
        }

        /// <summary>
        /// Appends the parsed points without any matching. ApplyRemote calls it after ClearAll has
        /// emptied the list.
        /// </summary>
        private void ReadPoints(ZPackage pkg, float until)
        {
            try
            {
                List<PointMark> incoming = ParsePoints(pkg, until);
                if (incoming == null)
                    return;
                foreach (PointMark p in incoming)
                    ShowPoint(p);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.ReadPoints", ex);
            }
        }

        /// <summary>
        /// Reconciles the current points with a package. An incoming point updates the expiry of an
        /// unclaimed existing point with the same category and label within 1 unit; otherwise it is
        /// shown as new. Existing points left unclaimed are destroyed.
        /// </summary>
        private void MergePoints(ZPackage pkg, float until)
        {
            try
            {
                List<PointMark> incoming = ParsePoints(pkg, until);
                if (incoming == null)
                    return;

                // kept[i] records whether existing point i was claimed. Each existing point can be
                // claimed only once, so two identical incoming points produce one refresh and one
                // new point.
                bool[] kept = new bool[_points.Count];
                foreach (PointMark p in incoming)
                {
                    int match = -1;
                    for (int i = 0; i < _points.Count; i++)
                    {
                        // A squared distance of 1 means a match needs to be within 1 world unit.
                        // For example, points at (0,0,0) and (0.6,0,0.6) are 0.72 apart squared
                        // and match.
                        if (!kept[i] && _points[i].Cat == p.Cat && _points[i].Label == p.Label
                            && (_points[i].Pos - p.Pos).sqrMagnitude <= 1f)
                        {
                            match = i;
                            break;
                        }
                    }
                    if (match >= 0)
                    {
                        kept[match] = true;
                        _points[match].Until = until;
                    }
                    else
                    {
                        ShowPoint(p);
                        // ShowPoint appended the new point at the end of _points, so growing kept
                        // by one slot keeps indices aligned and stops the sweep below from
                        // destroying it.
                        Array.Resize(ref kept, kept.Length + 1);
                        kept[kept.Length - 1] = true;
                    }
                }

                // The backwards loop lets RemoveAt run without shifting indices that have not been
                // checked yet.
                for (int i = _points.Count - 1; i >= 0; i--)
                {
                    if (!kept[i])
                    {
                        DestroyPoint(_points[i]);
                        _points.RemoveAt(i);
                    }
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.MergePoints", ex);
            }
        }

        /// <summary>
        /// Builds a mark from packet data. When the creature is not loaded locally, Ch stays null
        /// and the pin sits at the packet position until UpdateFx later finds the creature and
        /// builds its effects.
        /// </summary>
        private Marked ShowRemoteMark(ZDOID id, Vector3 packetPos, int kind, float until)
        {
            Character ch = FindByZdoid(id);
            Vector3 pos = ch != null ? ch.transform.position : packetPos;
            Marked m = new Marked { Ch = ch, Zdoid = id, PosFallback = pos, Until = until, Kind = kind };
            if (ch != null && WorldFx)
                BuildFx(m, ch);
            if (!Headless)
                AddMinimapPinAt(m, pos);
            _marks.Add(m);
            return m;
        }

        /// <summary>
        /// Reconciles marks by ZDOID instead of rebuilding them, so the effects of marks that stay
        /// in the packet are not recreated. Points are merged the same way, and the set's expiry is
        /// then set from the packet duration.
        /// </summary>
        public void MergeRemote(ZPackage pkg)
        {
            float duration;
            MagiaMarkPacket.Entry[] entries;
            if (!MagiaMarkPacket.Read(pkg, out duration, out entries))
                return;

            float until = Time.time + duration;
            HashSet<ZDOID> seen = new HashSet<ZDOID>();
            for (int i = 0; i < entries.Length; i++)
            {
                ZDOID id = entries[i].Id;
                // Entries with no ZDOID and repeated ZDOIDs are skipped. Because ZDOID.None is
                // never added to seen, the sweep below also removes any local mark that has no
                // network id.
                if (id == ZDOID.None || !seen.Add(id))
                    continue;

                Marked existing = null;
                for (int j = 0; j < _marks.Count; j++)
                {
                    if (_marks[j].Zdoid == id)
                    {
                        existing = _marks[j];
                        break;
                    }
                }

                if (existing != null)
                {
                    // Only the expiry is refreshed on an existing mark; its Kind keeps its old
                    // value. The packet position is used only while the creature is not loaded
                    // locally.
                    existing.Until = until;
                    if (existing.Ch == null)
                        existing.PosFallback = entries[i].Pos;
                }
                else
                {
                    ShowRemoteMark(id, entries[i].Pos, entries[i].Kind, until);
                }
            }

            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                if (!seen.Contains(_marks[i].Zdoid))
                {
                    DestroyFx(_marks[i]);
                    _marks.RemoveAt(i);
                }
            }

            MergePoints(pkg, until);
            _activeUntil = until;
        }

        /// <summary>
        /// Destroys every mark and point, including pins and materials, and marks the set inactive.
        /// </summary>
        public void ClearAll()
        {
            for (int i = 0; i < _marks.Count; i++)
                DestroyFx(_marks[i]);
            _marks.Clear();
            ClearPoints();
            _activeUntil = 0f;
        }

        /// <summary>
        /// Matches by Character reference, so a mark whose creature has not yet been resolved from
        /// its ZDOID is not found.
        /// </summary>
        public bool Has(Character ch)
        {
            for (int i = 0; i < _marks.Count; i++)
            {
                if (_marks[i].Ch == ch && _marks[i].Until > Time.time)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only lengthens live marks on ch and never shortens them. With 10 s left and dur 5, Until
        /// stays as it is; with 2 s left, it becomes now + 5. Returns whether any live mark
        /// matched.
        /// </summary>
        public bool Refresh(Character ch, float dur)
        {
            bool found = false;
            float until = Time.time + dur;
            for (int i = 0; i < _marks.Count; i++)
            {
                if (_marks[i].Ch == ch && _marks[i].Until > Time.time)
                {
                    if (_marks[i].Until < until)
                        _marks[i].Until = until;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// A null creature is ignored. The ZDOID is captured now so the mark can be sent in packets
        /// and found again after the creature unloads.
        /// </summary>
        public void Add(Character ch, float dur, int kind)
        {
            if (ch == null)
                return;
            Marked m = new Marked
            {
                Ch = ch,
                Until = Time.time + dur,
                PosFallback = ch.transform.position,
                Zdoid = ReadZdoid(ch),
                Kind = kind
            };
            if (WorldFx)
                BuildFx(m, ch);
            if (!Headless)
                AddMinimapPinAt(m, m.PosFallback);
            _marks.Add(m);
        }

        /// <summary>
        /// Overwrites the expiry, which can also shorten it. Extend below only ever lengthens it.
        /// </summary>
        public void SetActive(float dur)
        {
            _activeUntil = Time.time + dur;
        }

        public void Extend(float dur)
        {
            if (_activeUntil < Time.time + dur)
                _activeUntil = Time.time + dur;
        }

        /// <summary>
        /// Serialised layout: duration (at least 0.1), mark count, then id, position and kind for
        /// each mark, followed by the point block from WritePoints.
        /// </summary>
        public ZPackage Package(float dur)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Mathf.Max(0.1f, dur));
            int count = Math.Min(_marks.Count, MaxMarks);
            pkg.Write(count);
            for (int i = 0; i < count; i++)
            {
                Marked m = _marks[i];
                ZDOID id = m.Zdoid;
                // Marks created before their creature had a valid network view get a second
                // attempt at reading the id here.
                if (id == ZDOID.None && m.Ch != null)
                    id = ReadZdoid(m.Ch);
                pkg.Write(id);
                // The live position is used when the creature is present. Otherwise the last known
                // or packet position is written.
                pkg.Write(m.Ch != null ? m.Ch.transform.position : m.PosFallback);
                pkg.Write(m.Kind);
            }
            WritePoints(pkg);
            try
            {
                // Rewinds the package so a receiver that reads this same object starts at the
                // duration.
                pkg.SetPos(0);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.Package", ex);
            }
            return pkg;
        }

        /// <summary>
        /// Replaces the whole set with the package contents. Unlike MergeRemote it does no
        /// de-duplication, so repeated ids in the packet produce repeated marks.
        /// </summary>
        public void ApplyRemote(ZPackage pkg)
        {
            float duration;
            MagiaMarkPacket.Entry[] entries;
            if (!MagiaMarkPacket.Read(pkg, out duration, out entries))
                return;

            ClearAll();
            float until = Time.time + duration;
            for (int i = 0; i < entries.Length; i++)
                ShowRemoteMark(entries[i].Id, entries[i].Pos, entries[i].Kind, until);

            ReadPoints(pkg, until);
            _activeUntil = until;
        }

        /// <summary>
        /// Returns ZDOID.None when the creature has no network view or the view is not valid, for
        /// example before it is registered.
        /// </summary>
        private static ZDOID ReadZdoid(Character ch)
        {
            try
            {
                ZNetView view = ch != null ? ch.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid())
                    return view.GetZDO().m_uid;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.ReadZdoid#1", ex);
            }
            return ZDOID.None;
        }

        /// <summary>
        /// Tries the scene's direct instance lookup first. If that yields no Character, it falls
        /// back to a linear scan of all characters that compares each one's ZDOID.
        /// </summary>
        private static Character FindByZdoid(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null)
                return null;
            try
            {
                GameObject go = ZNetScene.instance.FindInstance(id);
                if (go != null)
                {
                    Character ch = go.GetComponent<Character>();
                    if (ch != null)
                        return ch;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.FindByZdoid#1", ex);
            }
            try
            {
                foreach (Character ch in Character.GetAllCharacters())
                {
                    if (ch != null && ReadZdoid(ch) == id)
                        return ch;
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.FindByZdoid#2", ex);
            }
            return null;
        }

        /// <summary>
        /// Resolves creatures that have come into range since the last frame, then removes marks
        /// that are expired, whose creature is dead, or that have neither a creature nor an id nor
        /// a pin left to show.
        /// </summary>
        private void Prune()
        {
            for (int i = _marks.Count - 1; i >= 0; i--)
            {
                Marked m = _marks[i];
                if (m.Ch == null && m.Zdoid != ZDOID.None)
                    m.Ch = FindByZdoid(m.Zdoid);

                bool remove;
                if (Time.time >= m.Until)
                    remove = true;
                else if (m.Ch != null && m.Ch.IsDead())
                    remove = true;
                else if (m.Ch == null && m.Zdoid == ZDOID.None)
                    remove = m.Pin == null;
                else
                    remove = false;

                if (remove)
                {
                    DestroyFx(m);
                    _marks.RemoveAt(i);
                }
            }

            int points = 0;
            CountPoints(ref points);
            // When nothing is left, the set ends immediately instead of waiting for its timer.
            if (_marks.Count == 0 && points == 0)
                _activeUntil = 0f;
        }

        /// <summary>
        /// Levels below 3 always give kind 0. Otherwise the prefab name, tamed state and enmity
        /// toward the local player are passed to MagiaMarkKind955.Kind.
        /// </summary>
        internal static int KindFor(Character ch, int level)
        {
            if (level < 3 || ch == null)
                return 0;

            string prefab = "";
            try
            {
                prefab = Utils.GetPrefabName(ch.gameObject) ?? "";
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.KindFor#name", ex);
            }

            bool tamed = false;
            // If the enmity check throws before the assignment, enemy keeps its default of true.
            bool enemy = true;
            bool hasPlayer = false;
            try
            {
                tamed = ch.IsTamed();
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.KindFor#tamed", ex);
            }
            try
            {
                Player player = Player.m_localPlayer;
                hasPlayer = player != null;
                enemy = hasPlayer && BaseAI.IsEnemy(player, ch);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.IsPeaceful#850", ex);
            }
            return MagiaMarkKind955.Kind(prefab, tamed, hasPlayer, enemy);
        }

        /// <summary>
        /// The shader is picked from a fallback chain, taking the first one Shader.Find returns.
        /// HideAndDontSave keeps the shared material out of the scene and alive across scene loads.
        /// </summary>
        private static Material GlowMat()
        {
            if (s_glowMat != null)
                return s_glowMat;
            Shader shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply")
                ?? Shader.Find("Unlit/Color");
            s_glowMat = new Material(shader) { name = "MagiaMarkSetGlow", hideFlags = HideFlags.HideAndDontSave };
            return s_glowMat;
        }

        private static Material AddMat()
        {
            if (s_addMat != null)
                return s_addMat;
            Shader shader = Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Mobile/Particles/Additive")
                ?? Shader.Find("Sprites/Default");
            s_addMat = new Material(shader) { name = "MagiaMarkSetAdd", hideFlags = HideFlags.HideAndDontSave };
            try
            {
                // _Mode and _Color are set only where the chosen shader has them, because the
                // fallback shaders differ in their properties.
                if (s_addMat.HasProperty("_Mode"))
                    s_addMat.SetFloat("_Mode", 1f);
                if (s_addMat.HasProperty("_Color"))
                    s_addMat.SetColor("_Color", new Color(0.55f, 0.78f, 1f, 0.55f));
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.AddMat#1", ex);
            }
            return s_addMat;
        }

        // Sphere without collider and shadows, tinted by its own copy of the additive material.
        private static GameObject MakeCore(GameObject parent, string logSite, out Material coreMat)
        {
            coreMat = null;
            // CreatePrimitive adds a collider, which is removed so the purely visual sphere does
            // not take part in physics.
            GameObject core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = "Core";
            core.transform.SetParent(parent.transform, false);
            try
            {
                Collider col = core.GetComponent<Collider>();
                if (col != null)
                    UnityEngine.Object.Destroy(col);
            }
            catch (Exception ex)
            {
                MagiaLog.Site(logSite, ex);
            }
            MeshRenderer mr = core.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                // A per-object copy lets each core be tinted on its own. The caller gets it
                // through coreMat and must destroy it separately, since destroying the GameObject
                // leaves the material behind.
                coreMat = new Material(AddMat());
                mr.sharedMaterial = coreMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            return core;
        }

        /// <summary>
        /// Parents the effect root to the creature so it is destroyed along with it. The line
        /// renderers use world space, so UpdateFx rewrites their positions every frame.
        /// </summary>
        private static void BuildFx(Marked m, Character ch)
        {
            try
            {
                GameObject root = new GameObject("MagiaMarkSetBeacon");
                root.transform.SetParent(ch.transform, false);
                root.transform.localPosition = Vector3.zero;

                m.Beam = MakeLr(root, "Beam", GlowMat(), 0.22f, 0.08f);
                m.Halo = MakeLr(root, "Halo", GlowMat(), 0.1f, 0.1f);
                m.Halo.loop = true;
                m.Halo.positionCount = 24;
                m.Halo.useWorldSpace = true;
                m.HaloOuter = MakeLr(root, "HaloOuter", GlowMat(), 0.14f, 0.14f);
                m.HaloOuter.loop = true;
                m.HaloOuter.positionCount = 28;
                m.HaloOuter.useWorldSpace = true;

                GameObject core = MakeCore(root, "MagiaMarkSet.BuildFx#1", out m.CoreMat);
                core.transform.localScale = Vector3.one * 0.22f;

                m.Fx = root;
                // Paint with full pulses gives the beam and core their initial colours before the
                // first UpdateFx runs.
                Paint(m, 1f, 1f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.BuildFx", ex);
                // On failure Fx is cleared so that UpdateFx treats the mark as having no effects.
                // LineRenderers already assigned stay referenced until DestroyFx clears them.
                m.Fx = null;
            }
        }

        /// <summary>
        /// Returns a two-point world-space line with shadows off. Callers turn it into a loop by
        /// setting loop and positionCount.
        /// </summary>
        private static LineRenderer MakeLr(GameObject parent, string name, Material mat, float startW, float endW)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.useWorldSpace = true;
            lr.loop = false;
            lr.positionCount = 2;
            lr.startWidth = startW;
            lr.endWidth = endW;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 4;
            lr.shadowCastingMode = ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        /// <summary>
        /// The pin is a non-animated small dot coloured by the mark kind. Any failure leaves Pin
        /// null, so the mark exists without a map marker.
        /// </summary>
        private static void AddMinimapPinAt(Marked m, Vector3 pos)
        {
            try
            {
                if (Minimap.instance == null)
                    return;
                m.Pin = InvokeAddPin(pos, "");
                if (m.Pin != null)
                {
                    m.Pin.m_animate = false;
                    m.Pin.m_doubleSize = false;
                    MagiaMapPins.SetIcon(m.Pin, MagiaMapPins.SmallDot(PinColor(m.Kind)));
                }
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.AddPin", ex);
                m.Pin = null;
            }
        }

        /// <summary>
        /// Positions every mark's beam, rings, core and pin from its creature's current position.
        /// Marks whose creature is not loaded keep their pin at the last known position.
        /// </summary>
        private void UpdateFx()
        {
            // Two pulses with different rates and phases: pulse runs from 0.76 to 1.0 and pulse2
            // from 0.8 to 1.0, so the inner and outer elements do not breathe in step.
            float pulse = 0.88f + 0.12f * Mathf.Sin(Time.time * 1.6f);
            float pulse2 = 0.9f + 0.1f * Mathf.Sin(Time.time * 2.1f + 1.2f);
            bool pinsMoved = false;

            for (int i = 0; i < _marks.Count; i++)
            {
                Marked m = _marks[i];
                if (m.Ch == null && m.Zdoid != ZDOID.None)
                {
                    m.Ch = FindByZdoid(m.Zdoid);
                    // Effects are built late for remote marks whose creature has only now been
                    // found, unless world effects are disabled.
                    if (m.Ch != null && m.Fx == null && WorldFx)
                        BuildFx(m, m.Ch);
                }

                if (m.Ch == null)
                {
                    if (m.Pin != null)
                    {
                        try
                        {
                            m.Pin.m_pos = m.PosFallback;
                        }
                        catch (Exception ex)
                        {
                            MagiaLog.Site("MagiaMarkSet.UpdateFx#1", ex);
                        }
                    }
                    continue;
                }

                Vector3 feet = m.Ch.transform.position;
                // Keeping PosFallback current means that when the creature unloads, its pin stays
                // at the last place it was seen.
                m.PosFallback = feet;
                Vector3 center;
                try
                {
                    center = m.Ch.GetCenterPoint();
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaMarkSet.Center", ex);
                    // If GetCenterPoint throws, the centre is estimated 1.1 units above the feet.
                    center = feet + Vector3.up * 1.1f;
                }

                float scale = Small ? 0.6f : 1f;
                float lift = Small ? 1.1f : 0f;

                if (m.Beam != null)
                {
                    // In Small mode the beam starts 1.15 above the centre rather than at the feet.
                    // For example, with the centre at y=1, the beam runs from 2.15 to roughly 3.8
                    // to 3.9.
                    Vector3 bottom = Small ? center + Vector3.up * 1.15f : feet + Vector3.up * 0.2f;
                    Vector3 top = center + Vector3.up * (1.55f + lift + 0.18f * pulse);
                    m.Beam.SetPosition(0, bottom);
                    m.Beam.SetPosition(1, top);
                    m.Beam.startWidth = (0.16f + 0.04f * pulse) * scale;
                    m.Beam.endWidth = (0.06f + 0.02f * pulse2) * scale;
                    // Paint recolours the beam and core only when a beam exists, so the beam
                    // presence gates the colour update.
                    Paint(m, pulse, pulse2);
                }
                if (m.Halo != null)
                    WriteRing(m.Halo, center + Vector3.up * (0.25f + lift), (0.42f + 0.04f * pulse) * scale, 24, Tint(m.Kind, 0.55f * pulse));
                if (m.HaloOuter != null)
                    WriteRing(m.HaloOuter, center + Vector3.up * (0.12f + lift), (0.7f + 0.05f * pulse2) * scale, 28, Tint(m.Kind, 0.28f * pulse2));

                if (m.Fx != null)
                {
                    // The core is found by the "Core" name that MakeCore gives it.
                    Transform core = m.Fx.transform.Find("Core");
                    if (core != null)
                    {
                        core.position = center + Vector3.up * (1.35f + lift + 0.08f * pulse);
                        core.localScale = Vector3.one * ((0.16f + 0.04f * pulse) * scale);
                        try
                        {
                            MeshRenderer mr = core.GetComponent<MeshRenderer>();
                            if (mr != null)
                            {
                                // If the core lost its private material, a new copy is made so the
                                // shared additive material is never recoloured per mark.
                                if (m.CoreMat == null)
                                {
                                    m.CoreMat = new Material(AddMat());
                                    mr.sharedMaterial = m.CoreMat;
                                }
                                Color coreColor = Tint(m.Kind, 0.85f * pulse);
                                if (m.CoreMat.HasProperty("_Color"))
                                    m.CoreMat.SetColor("_Color", coreColor);
                            }
                        }
                        catch (Exception ex)
                        {
                            MagiaLog.Site("MagiaMarkSet.WriteRing#1", ex);
                        }
                    }
                }

                if (m.Pin != null)
                {
                    try
                    {
                        // A redraw is requested only when a pin moved more than 0.5 units, since
                        // the squared threshold is 0.25. Small jitter does not trigger one.
                        if ((m.Pin.m_pos - feet).sqrMagnitude > 0.25f)
                            pinsMoved = true;
                        m.Pin.m_pos = feet;
                    }
                    catch (Exception ex)
                    {
                        MagiaLog.Site("MagiaMarkSet.WriteRing#2", ex);
                    }
                }
            }

            if (pinsMoved)
                MagiaMapPins.RequestRedraw(0.25f);
        }

        /// <summary>
        /// Places segs points evenly on a horizontal circle. With 24 segments each step is 15
        /// degrees. The width is clamped into 0.06 to 0.14, which already holds both halo widths.
        /// </summary>
        private static void WriteRing(LineRenderer lr, Vector3 center, float radius, int segs, Color col)
        {
            if (lr == null)
                return;
            if (lr.positionCount != segs)
                lr.positionCount = segs;
            for (int i = 0; i < segs; i++)
            {
                float angle = (float)i / segs * Mathf.PI * 2f;
                lr.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
            lr.startColor = col;
            lr.endColor = col;
            lr.startWidth = lr.endWidth = Mathf.Clamp(lr.startWidth, 0.06f, 0.14f);
        }

        /// <summary>
        /// Both cleanup helpers log and swallow exceptions so that one failing object does not stop
        /// the rest of a teardown.
        /// </summary>
        private static void RemovePin(Minimap.PinData pin, string logSite)
        {
            try
            {
                if (Minimap.instance != null)
                    Minimap.instance.RemovePin(pin);
            }
            catch (Exception ex)
            {
                MagiaLog.Site(logSite, ex);
            }
        }

        private static void DestroyObject(UnityEngine.Object obj, string logSite)
        {
            try
            {
                UnityEngine.Object.Destroy(obj);
            }
            catch (Exception ex)
            {
                MagiaLog.Site(logSite, ex);
            }
        }

        /// <summary>
        /// Removes the pin, then destroys the private core material and the effect root. Beam and
        /// halo references are cleared because they were children of the destroyed root.
        /// </summary>
        private static void DestroyFx(Marked m)
        {
            if (m == null)
                return;
            if (m.Pin != null)
            {
                RemovePin(m.Pin, "MagiaMarkSet.DestroyFx#1");
                m.Pin = null;
            }
            if (m.CoreMat != null)
            {
                DestroyObject(m.CoreMat, "MagiaMarkSet.DestroyFx#2");
                m.CoreMat = null;
            }
            if (m.Fx != null)
            {
                DestroyObject(m.Fx, "MagiaMarkSet.DestroyFx#3");
                m.Fx = null;
            }
            m.Beam = null;
            m.Halo = null;
            m.HaloOuter = null;
        }

        /// <summary>
        /// The beam fades from 0.9 times pulse at its start to 0.4 times pulse2 at its end, and the
        /// core uses the start colour.
        /// </summary>
        private static void Paint(Marked m, float pulse, float pulse2)
        {
            if (m == null)
                return;
            Color start = Tint(m.Kind, 0.9f * pulse);
            Color end = Tint(m.Kind, 0.4f * pulse2);
            if (m.Beam != null)
            {
                m.Beam.startColor = start;
                m.Beam.endColor = end;
            }
            if (m.CoreMat != null && m.CoreMat.HasProperty("_Color"))
                m.CoreMat.SetColor("_Color", start);
        }

        /// <summary>
        /// Kind 1 is blue, 2 is red, 3 is green, and any other value, 0 included, is a pale blue.
        /// PinColor below uses the same mapping in byte form.
        /// </summary>
        private static Color Tint(int kind, float alpha)
        {
            Color c;
            switch (kind)
            {
                case 1: c = new Color(0.2f, 0.45f, 1f); break;
                case 2: c = new Color(1f, 0.18f, 0.08f); break;
                case 3: c = new Color(0.3f, 0.92f, 0.38f); break;
                default: c = new Color(0.55f, 0.8f, 1f); break;
            }
            c.a = alpha;
            return c;
        }

        private static Color32 PinColor(int kind)
        {
            if (kind == 2)
                return new Color32(255, 70, 48, 255);
            if (kind == 1)
                return new Color32(70, 140, 255, 255);
            if (kind == 3)
                return new Color32(80, 230, 100, 255);
            return new Color32(140, 205, 255, 255);
        }

        /// <summary>
        /// Invalid points and points beyond MaxPoints are dropped silently. The duration is raised
        /// to at least 0.1 s so the point survives at least one tick.
        /// </summary>
        public void AddPoint(Vector3 pos, float fuzz, int cat, string label, float dur)
        {
            if (!MannazPlaceRules.ValidPoint(pos.x, pos.y, pos.z, fuzz, cat, label ?? ""))
                return;
            if (_points.Count >= MaxPoints)
                return;
            PointMark p = new PointMark
            {
                Pos = pos,
                Fuzz = fuzz,
                Cat = cat,
                Label = label ?? "",
                Until = Time.time + Mathf.Max(0.1f, dur)
            };
            ShowPoint(p);
        }

        /// <summary>
        /// Point effects are free-standing world objects, not parented to anything. Category 4 gets
        /// a thicker beam half as tall (3.5 instead of 7) and, where a sprite is known for its
        /// label, a floating icon.
        /// </summary>
        private static void BuildPointFx(PointMark p)
        {
            try
            {
                GameObject root = new GameObject("MagiaMarkPoint");
                root.transform.position = p.Pos;

                bool plant = p.Cat == 4;
                float beamHeight = plant ? 3.5f : 7f;
                p.Beam = plant
                    ? MakeLr(root, "Beam", GlowMat(), 0.32f, 0.1f)
                    : MakeLr(root, "Beam", GlowMat(), 0.14f, 0.04f);
                p.Beam.SetPosition(0, p.Pos + Vector3.up * 0.1f);
                p.Beam.SetPosition(1, p.Pos + Vector3.up * beamHeight);

                if (plant)
                {
                    Sprite sprite = PlantIcon(p.Label);
                    if (sprite != null)
                    {
                        GameObject iconGo = new GameObject("Icon");
                        iconGo.transform.SetParent(root.transform, false);
                        iconGo.transform.position = p.Pos + Vector3.up * (beamHeight + 0.45f);
                        p.Icon = iconGo.AddComponent<SpriteRenderer>();
                        p.Icon.sprite = sprite;
                        // The scale makes the sprite's longer side 0.55 world units. For example,
                        // a 64-pixel sprite at 100 pixels per unit is 0.64 units wide natively,
                        // gets scale 0.859, and ends up 0.55 wide.
                        float pixels = Mathf.Max(1f, Mathf.Max(sprite.rect.width, sprite.rect.height));
                        iconGo.transform.localScale = Vector3.one * (0.55f * sprite.pixelsPerUnit / pixels);
                        p.Icon.sortingOrder = 50;
                    }
                }

                // Fuzz is clamped to a radius between 0.6 and 40. Rings larger than 12 get 48
                // segments instead of 28 so that they still look round.
                float radius = Mathf.Clamp(p.Fuzz, 0.6f, 40f);
                int segs = radius > 12f ? 48 : 28;
                float width = MagiaMarkKind955.PointRingGold(p.Cat) ? 0.028f : MagiaMarkKind955.PointRingW(p.Cat);
                p.Ring = MakeLr(root, "Ring", GlowMat(), width, width);
                p.Ring.loop = true;
                p.Ring.positionCount = segs;
                for (int i = 0; i < segs; i++)
                {
                    float angle = (float)i / segs * Mathf.PI * 2f;
                    // The ring sits 0.4 above the point so it is not buried in the ground.
                    p.Ring.SetPosition(i, p.Pos + new Vector3(Mathf.Cos(angle) * radius, 0.4f, Mathf.Sin(angle) * radius));
                }

                GameObject core = MakeCore(root, "MagiaMarkSet.PointCol", out p.CoreMat);
                core.transform.position = p.Pos + Vector3.up * (beamHeight + 0.2f);
                core.transform.localScale = Vector3.one * (plant ? 0.2f : 0.28f);

                p.Fx = root;
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.BuildPointFx", ex);
                p.Fx = null;
            }
        }

        /// <summary>
        /// Fuzzy points (fuzz of 4 or more) show as a mist disc 2 times fuzz wide on the map,
        /// covering the area of uncertainty; sharper points show as a small dot.
        /// </summary>
        private static void AddPointPin(PointMark p)
        {
            try
            {
                if (Minimap.instance == null)
                    return;
                p.Pin = InvokeAddPin(p.Pos, "?");
                if (p.Pin == null)
                    return;
                p.Pin.m_animate = false;
                p.Pin.m_doubleSize = false;
                if (p.Fuzz >= 4f)
                {
                    p.Pin.m_worldSize = p.Fuzz * 2f;
                    MagiaMapPins.SetIcon(p.Pin, MagiaMapPins.MistDisc(PointPin(p.Cat)));
                }
                else
                {
                    MagiaMapPins.SetIcon(p.Pin, MagiaMapPins.SmallDot(PointPin(p.Cat)));
                }
                MagiaMapPins.RequestRedraw(0f);
            }
            catch (Exception ex)
            {
                MagiaLog.Site("MagiaMarkSet.AddPointPin", ex);
                p.Pin = null;
            }
        }

        // AddPin is looked up by reflection because its parameter list differs between game versions.
        private static Minimap.PinData InvokeAddPin(Vector3 pos, string name)
        {
            // The exact five-parameter overload is tried first. Otherwise the first public AddPin
            // with at least five parameters and a Vector3 first argument is used, with any extra
            // parameters filled from their defaults, or zero or null.
            MethodInfo exact = typeof(Minimap).GetMethod("AddPin", BindingFlags.Instance | BindingFlags.Public, null,
                new Type[] { typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool), typeof(bool) }, null);
            if (exact != null)
                return exact.Invoke(Minimap.instance, new object[] { pos, Minimap.PinType.Ping, name, false, false }) as Minimap.PinData;

            foreach (MethodInfo method in typeof(Minimap).GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (method.Name != "AddPin")
                    continue;
                ParameterInfo[] pars = method.GetParameters();
                if (pars.Length < 5 || pars[0].ParameterType != typeof(Vector3))
                    continue;

                object[] args = new object[pars.Length];
                args[0] = pos;
                args[1] = Minimap.PinType.Ping;
                args[2] = name;
                args[3] = false;
                args[4] = false;
                for (int i = 5; i < pars.Length; i++)
                {
                    if (pars[i].HasDefaultValue)
                        args[i] = pars[i].DefaultValue;
                    else
                        args[i] = pars[i].ParameterType.IsValueType ? Activator.CreateInstance(pars[i].ParameterType) : null;
                }
                return method.Invoke(Minimap.instance, args) as Minimap.PinData;
            }
            return null;
        }

        /// <summary>
        /// Mirrors DestroyFx for points. The icon is a child of Fx and goes with it.
        /// </summary>
        private static void DestroyPoint(PointMark p)
        {
            if (p == null)
                return;
            if (p.Pin != null)
            {
                RemovePin(p.Pin, "MagiaMarkSet.DestroyPoint#1");
                p.Pin = null;
            }
            if (p.CoreMat != null)
            {
                DestroyObject(p.CoreMat, "MagiaMarkSet.DestroyPoint#2");
                p.CoreMat = null;
            }
            if (p.Fx != null)
            {
                DestroyObject(p.Fx, "MagiaMarkSet.DestroyPoint#3");
                p.Fx = null;
            }
            p.Beam = null;
            p.Ring = null;
        }

        /// <summary>
        /// Registered icons take priority over the ObjectDB scan, which never overwrites an
        /// existing key.
        /// </summary>
        internal static void RememberPlantIcon(string label, Sprite sp)
        {
            if (!string.IsNullOrEmpty(label) && sp != null)
                s_plantIcons[label] = sp;
        }

        private static Sprite PlantIcon(string label)
        {
            if (string.IsNullOrEmpty(label))
                return null;

            Sprite sprite;
            if (s_plantIcons.TryGetValue(label, out sprite) && sprite != null)
                return sprite;

            // The scan waits until both ObjectDB and Localization exist, so calls made earlier
            // return null and leave the scan for a later call.
            if (!s_plantIconsScanned && ObjectDB.instance != null && Localization.instance != null)
            {
                s_plantIconsScanned = true;
                try
                {
                    foreach (GameObject item in ObjectDB.instance.m_items)
                    {
                        ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                        if (drop == null)
                            continue;
                        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                        if (shared == null)
                            continue;
                        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Material
                            && shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
                            continue;
                        // Keys are the localized display names, so labels must match the current
                        // language's item names. When names repeat, the first item with that name
                        // wins.
                        string name = Localization.instance.Localize(shared.m_name);
                        if (string.IsNullOrEmpty(name) || s_plantIcons.ContainsKey(name))
                            continue;
                        Sprite icon = drop.m_itemData.GetIcon();
                        if (icon != null)
                            s_plantIcons[name] = icon;
                    }
                }
                catch (Exception ex)
                {
                    MagiaLog.Site("MagiaMarkSet.PlantIcons", ex);
                }
                if (s_plantIcons.TryGetValue(label, out sprite))
                    return sprite;
            }
            return null;
        }

        /// <summary>
        /// Categories 0, 1, 2 and 4 have their own colours, and every other value, 3 included,
        /// falls back to a mint green. PointPin mirrors this.
        /// </summary>
        private static Color PointTint(int cat, float alpha)
        {
            Color c;
            switch (cat)
            {
                case 0: c = new Color(1f, 0.42f, 0.36f); break;
                case 1: c = new Color(1f, 0.7f, 0.25f); break;
                case 2: c = new Color(0.78f, 0.52f, 1f); break;
                case 4: c = new Color(0.7f, 1f, 0.3f); break;
                default: c = new Color(0.4f, 1f, 0.75f); break;
            }
            c.a = alpha;
            return c;
        }

        private static Color32 PointPin(int cat)
        {
            if (cat == 0)
                return new Color32(255, 110, 95, 255);
            if (cat == 1)
                return new Color32(255, 180, 70, 255);
            if (cat == 2)
                return new Color32(200, 135, 255, 255);
            if (cat == 4)
                return new Color32(180, 255, 80, 255);
            return new Color32(110, 255, 190, 255);
        }

        /// <summary>
        /// Ch is null while the creature is not loaded locally. Zdoid is ZDOID.None when the
        /// creature had no valid network view. PosFallback holds the last known or packet position
        /// used for the pin.
        /// </summary>
        private class Marked
        {
            public Character Ch;
            public ZDOID Zdoid;
            public Vector3 PosFallback;
            public float Until;
            public GameObject Fx;
            public LineRenderer Beam;
            public LineRenderer Halo;
            public LineRenderer HaloOuter;
            public Minimap.PinData Pin;
            public int Kind;
            public Material CoreMat;
        }

        /// <summary>
        /// Fuzz sets both the world ring radius and the map pin style. Until is this point's own
        /// expiry, independent of the set's.
        /// </summary>
        private sealed class PointMark
        {
            public Vector3 Pos;
            public float Fuzz;
            public int Cat;
            public string Label;
            public float Until;
            public GameObject Fx;
            public LineRenderer Beam;
            public LineRenderer Ring;
            public Material CoreMat;
            public SpriteRenderer Icon;
            public Minimap.PinData Pin;
        }
    }
}

/*
 * Builds extra Valheim hammer pieces in the "Rune World" category by cloning existing prefabs,
 * restyling them and registering them through Jotunn. Bind reads an on/off switch. Register adds
 * translations at once and defers creation to PrefabManager.OnVanillaPrefabsAvailable, where Spawn
 * walks two rule tables: decorations through MakeDecor and crystals through MakeCrystal. Both
 * paths clone a base prefab, strip or add components, adjust visuals, build a PieceConfig with Cfg
 * and record the prefab name in s_added. Once pieces are registered, VerifyHammer compares s_added
 * with the hammer's build table and logs how many arrived.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MagiaRuniczna
{
    /// <summary>
    /// All state lives in the static fields below and lasts for the whole process, so the once-only
    /// guards hold across world reloads.
    /// </summary>
    internal static class MagiaDekoracje944
    {
        /// <summary>
        /// Read through On. It stays null until Bind succeeds, and On treats null as enabled.
        /// </summary>
        private static ConfigEntry<bool> s_on;
        /// <summary>
        /// Spawn sets this before building anything, so a repeated OnVanillaPrefabsAvailable event
        /// cannot clone the prefabs twice. Register also returns early once it is set.
        /// </summary>
        private static bool s_done;
        /// <summary>
        /// Guards Loc so the translation tables are added a single time.
        /// </summary>
        private static bool s_loc;
        private static Texture2D s_bookPages, s_bookCover;
        /// <summary>
        /// Lets VerifyHammer run its check once, on the first OnPiecesRegistered that comes after
        /// pieces were added.
        /// </summary>
        private static bool s_verified;
        /// <summary>
        /// Prefab names handed to PieceManager, in creation order. VerifyHammer looks each one up
        /// by name in the hammer table.
        /// </summary>
        private static readonly List<string> s_added = new List<string>();

        /// <summary>
        /// Creates the config entry. A null file leaves s_on null, so the feature stays on.
        /// Failures are logged rather than thrown, so plugin startup continues.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            if (cfg == null)
                return;
            try
            {
                s_on = cfg.Bind("15 - Dekoracje runiczne", "DekoracjeWystrojV1", true,
                    "Ozdoby w zakładce młotka Magia Runiczna (Rune World): kociołek, świece, ozdoby i kryształy. V1.");
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDekoracje944.Bind", ex); }
        }

        /// <summary>
        /// Translations are added immediately, but cloning waits for the vanilla prefabs, because
        /// CreateClonedPrefab needs its base prefabs loaded. Handlers are subscribed on every call
        /// until Spawn sets s_done.
        /// </summary>
        internal static void Register()
        {
            if (s_done) return;
            Loc();
            // The Spawn handler is wrapped in try/catch, so an exception is logged instead of
            // propagating out of the event call.
            if (PieceManager.Instance != null)
                PrefabManager.OnVanillaPrefabsAvailable += () => { try { Spawn(); } catch (Exception ex) { MagiaLog.Site("MagiaDekoracje944.OnVanilla", ex); } };
            // Subscribed whether or not PieceManager exists. VerifyHammer returns early while
            // s_added is empty.
            PieceManager.OnPiecesRegistered += VerifyHammer;
        }

        /// <summary>
        /// True when no config entry exists, otherwise the configured value.
        /// </summary>
        private static bool On => s_on == null || s_on.Value;

        /// <summary>
        /// Adds Polish and English names and descriptions for both rule tables. s_loc is set before
        /// the try, so a call that fails is not retried.
        /// </summary>
        private static void Loc()
        {
            if (s_loc) return;
            s_loc = true;
            try
            {
                var pl = new Dictionary<string, string>();
                var en = new Dictionary<string, string>();
                // Decoration descriptions use the DescKey form, while crystal descriptions below
                // use the token plus "_desc". MakeDecor and MakeCrystal pass the same two key
                // forms to Cfg, so the two places must stay matched.
                void add(MagiaDekoracje944Rules.Entry i)
                {
                    pl["$" + i.Token] = i.NamePl;
                    pl["$" + MagiaDekoracje944Rules.DescKey(i)] = i.DescPl;
                    en["$" + i.Token] = i.NameEn;
                    en["$" + MagiaDekoracje944Rules.DescKey(i)] = i.DescEn;
                }
                for (int i = 0; i < MagiaDekoracje944Rules.All.Length; i++) add(MagiaDekoracje944Rules.All[i]);
                for (int i = 0; i < MagiaKrysztaly944Rules.All.Length; i++)
                {
                    var e = MagiaKrysztaly944Rules.All[i];
                    pl["$" + e.Token] = e.NamePl;
                    pl["$" + e.Token + "_desc"] = e.DescPl;
                    en["$" + e.Token] = e.NameEn;
                    en["$" + e.Token + "_desc"] = e.DescEn;
                }
                var l = LocalizationManager.Instance.GetLocalization();
                string lang = "Polish";
                // pl is copied here because it is read again to build the English table.
                l.AddTranslation(ref lang, new Dictionary<string, string>(pl));
                lang = "English";
                l.AddTranslation(ref lang, MagiaLoc951.EnglishTable(pl, en)); // brak w EN → nazwa PL
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDekoracje944.Loc", ex); }
        }

        /// <summary>
        /// Runs at most once per process, even when disabled, because s_done is set before the On
        /// check. Decoration and crystal results are counted separately for the summary log.
        /// </summary>
        private static void Spawn()
        {
            if (s_done) return;
            s_done = true;
            if (!On)
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Dekoracje 944: wyłączone kluczem V1");
                return;
            }
            int ok = 0, skip = 0;
            for (int i = 0; i < MagiaDekoracje944Rules.All.Length; i++)
                if (MakeDecor(MagiaDekoracje944Rules.All[i])) ok++; else skip++;
            int kok = 0, kskip = 0;
            for (int i = 0; i < MagiaKrysztaly944Rules.All.Length; i++)
                if (MakeCrystal(MagiaKrysztaly944Rules.All[i])) kok++; else kskip++;
            // Called after both loops, so it runs once the pieces above exist.
            MagiaWyglad955.AfterAll();
            MagiaRunicznaPlugin.Log?.LogInfo("Dekoracje 944: gotowe " + ok + " ozdób, pominięte " + skip +
                                             "; kryształy " + kok + ", pominięte " + kskip);

            try
            {
                MagiaRunicznaPlugin.Log?.LogInfo("Latarnia 4141: otwarta misa zdjeta z mlotka, duza latarnia wrocila");
            }
            catch (Exception ex) { MagiaLog.Site("Latarnia4141", ex); }
        }

        /// <summary>
        /// Clones the first usable base, then works in a fixed order: PrepareBase, stripping, look,
        /// composition, FinishBase, tint, flame, the three appearance passes, and finally piece
        /// fields and registration. Order matters because later passes walk the children that
        /// earlier ones added. Returns false if there is no base or clone, or if anything throws.
        /// </summary>
        private static bool MakeDecor(MagiaDekoracje944Rules.Entry e)
        {
            try
            {
                // FirstPiece accepts a candidate only if its prefab has a Piece component. The
                // candidates come from BaseCandidates, so the chosen base can differ from
                // e.Vanilla, which the next check logs.
                string baseName = FirstPiece(MagiaRunWyglad952Rules.BaseCandidates(e.Prefab, e.Vanilla));
                if (baseName == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Dekoracje 944: brak " + e.Vanilla + " (z Piece) — pomijam " + e.NamePl);
                    return false;
                }
                if (baseName != e.Vanilla)
                    MagiaRunicznaPlugin.Log?.LogInfo("Dekoracje 944: " + e.NamePl + ": baza " + baseName + " zamiast " + e.Vanilla);
                // The clone is named e.Prefab, which is the name VerifyHammer later searches for.
                var go = PrefabManager.Instance.CreateClonedPrefab(e.Prefab, baseName);
                if (go == null) return false;

                MagiaRunWyglad952.PrepareBase(go, e);
                if (e.StripExtension) StripExtension(go);
                if (e.StripWisplure) StripWisplure(go);
                // For the Kociolek kind the CraftingStation is removed from the whole hierarchy,
                // and MagiaKociolek944 is added unless one is already present.
                if (e.Kind == MagiaDekoracje944Rules.Kind.Kociolek)
                {
                    Strip<CraftingStation>(go);
                    if (go.GetComponent<MagiaKociolek944>() == null) go.AddComponent<MagiaKociolek944>();
                }

                MagiaDekorLook944.Apply(go, e);
                // Runs before TintDecor, so children added here (for example the Polka pots) are
                // tinted along with the base.
                if (e.Compose) ComposeDecor(go, e);
                MagiaRunWyglad952.FinishBase(go, e);
                TintDecor(go, e);
                if (e.Kind == MagiaDekoracje944Rules.Kind.Swiatlo) MaybeVioletFlame(go, e);
                MagiaRunWyglad952.Apply(go, e);
                MagiaWyglad954.Apply(go, e);
                MagiaWyglad955.Apply(go, e);

                // Name and description are localization tokens with a leading $, matching the keys
                // Loc registered.
                var cfg = Cfg("$" + e.Token, "$" + MagiaDekoracje944Rules.DescKey(e), e.Mats, e.Counts);
                var piece = go.GetComponent<Piece>();
                // The piece fields are written straight onto the prefab's Piece. Comfort comes
                // from the rule entry, and PlaceAnywhere receives the Polish name.
                if (piece != null) { piece.m_name = cfg.Name; piece.m_description = cfg.Description; piece.m_comfort = e.Comfort; MagiaPieceRules.PlaceAnywhere(piece, e.NamePl); piece.m_canRotate = true; }
                PieceManager.Instance.AddPiece(new CustomPiece(go, cfg));
                // Recorded only after AddPiece returned without throwing.
                s_added.Add(e.Prefab);
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDekoracje944.MakeDecor " + e.Prefab, ex); return false; }
        }

        /// <summary>
        /// Crystals use a fixed base chain: the first of three prefab names that exists. Unlike
        /// FirstPiece, this does not require a Piece component.
        /// </summary>
        private static bool MakeCrystal(MagiaKrysztaly944Rules.Entry e)
        {
            try
            {
                string baseName = FirstExisting("crystal_wall_1x1", "stone_wall_1x1", "piece_walltorch");
                if (baseName == null) { MagiaRunicznaPlugin.Log?.LogWarning("Kryształy 944: brak podwozia dla " + e.NamePl); return false; }
                var go = PrefabManager.Instance.CreateClonedPrefab(e.Prefab, baseName);
                if (go == null) return false;

                // The base's own renderers are turned off, except particle renderers, so the built
                // crystal shows in their place. Colliders and other components are left as they
                // are.
                HideVanillaVisuals(go);
                Strip<CraftingStation>(go);
                StripExtension(go);

                var vis = BuildCrystalVisual(e);
                if (vis != null)
                {
                    // Parented with worldPositionStays false and reset to the origin, so FitTo
                    // starts from the piece root's own frame.
                    vis.transform.SetParent(go.transform, false);
                    vis.transform.localPosition = Vector3.zero;
                    vis.transform.localRotation = Quaternion.identity;
                    vis.name = "KrysztalVis";
                    MagiaFit951.FitTo(go.transform, vis.transform, MagiaKrysztal951Rules.TargetM(e.Shape),
                        MagiaKrysztal951Rules.UseMaxDim(e.Shape), e.Prefab);
                }
                // Added only when missing, so a base that already carries the component does not
                // get a second one.
                if (go.GetComponent<MagiaKrysztalMount944>() == null) go.AddComponent<MagiaKrysztalMount944>();
                MagiaWyglad954.Krysztal(go);
                MagiaWyglad955.Krysztal(go);

                // The description key is the token plus "_desc", the same form Loc used for
                // crystals.
                var cfg = Cfg("$" + e.Token, "$" + e.Token + "_desc", e.Mats, e.Counts);
                var piece = go.GetComponent<Piece>();
                if (piece != null)
                {
                    piece.m_name = cfg.Name;
                    piece.m_description = cfg.Description;
                    piece.m_comfort = e.Comfort;
                    piece.m_canRotate = true;
                    MagiaPieceRules.PlaceAnywhere(piece, e.NamePl);  // 919.2
                }
                PieceManager.Instance.AddPiece(new CustomPiece(go, cfg));
                s_added.Add(e.Prefab);
                return true;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDekoracje944.MakeCrystal " + e.Prefab, ex); return false; }
        }

        /// <summary>
        /// Every piece goes into the Hammer table under "Rune World" and needs a workbench.
        /// </summary>
        private static PieceConfig Cfg(string name, string desc, string[] mats, int[] n)
        {
            var c = new PieceConfig();
            c.Name = name;
            c.Description = desc;
            // 919.1: kraft hamerfy (workbench stacja)
            c.PieceTable = "Hammer";
            c.Category = "Rune World";
            c.CraftingStation = "piece_workbench";
            // Requirements pair mats[i] with n[i] up to the shorter array, so 3 materials with 2
            // counts give 2 requirements. A null mats adds none. recover: true marks the materials
            // as returned when the piece is removed.
            if (mats != null)
                for (int i = 0; i < mats.Length && i < n.Length; i++)
                    c.AddRequirement(new RequirementConfig(mats[i], n[i], recover: true));
            return c;
        }

        /// <summary>
        /// Returns the first name whose prefab exists and has a Piece component, or null for a null
        /// array or no match. Array order sets the priority.
        /// </summary>
        private static string FirstPiece(string[] names)
        {
            if (names == null) return null;
            for (int i = 0; i < names.Length; i++)
            {
                var p = PrefabManager.Instance.GetPrefab(names[i]);
                if (p != null && p.GetComponent<Piece>() != null) return names[i];
            }
            return null;
        }

        /// <summary>
        /// Hooked to OnPiecesRegistered. It waits until at least one piece has been added, then
        /// checks exactly once.
        /// </summary>
        private static void VerifyHammer()
        {
            if (s_verified || s_added.Count == 0) return;
            s_verified = true;
            try
            {
                // In the null-conditional chain, any missing link (ObjectDB, the Hammer item,
                // ItemDrop or its shared data) yields null and a warning instead of an exception.
                var ham = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
                var table = ham != null ? ham.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table == null)
                {
                    MagiaRunicznaPlugin.Log?.LogWarning("Dekoracje 944: brak listy młotka – rejestracji nie da się potwierdzić");
                    return;
                }
                var inTable = new HashSet<string>();
                // Compared by GameObject name, so the match depends on the clone names set in
                // CreateClonedPrefab.
                foreach (var p in table.m_pieces) if (p != null) inTable.Add(p.name);
                var missing = new List<string>();
                foreach (var n in s_added) if (!inTable.Contains(n)) missing.Add(n);
                // For example, 12 added pieces with one absent logs "11/12, BRAK: <name>".
                MagiaRunicznaPlugin.Log?.LogInfo("Dekoracje 944: w młotku " + (s_added.Count - missing.Count) + "/" + s_added.Count +
                    (missing.Count > 0 ? ", BRAK: " + string.Join(", ", missing) : ""));
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDekoracje944.VerifyHammer", ex); }
        }

        /// <summary>
        /// Same as FirstPiece, except that any existing prefab qualifies.
        /// </summary>
        private static string FirstExisting(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
                if (PrefabManager.Instance.GetPrefab(names[i]) != null) return names[i];
            return null;
        }

        /// <summary>
        /// Destroys every MonoBehaviour, including those on inactive children, whose type name
        /// contains StationExtension, or contains both CraftingStation and Extension. Matching is
        /// case-sensitive text on the type name. DestroyImmediate removes it at once, so later
        /// setup steps no longer see it, which a deferred Destroy would not guarantee.
        /// </summary>
        private static void StripExtension(GameObject go)
        {
            if (go == null) return;
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                string n = mb.GetType().Name;
                if (n.IndexOf("StationExtension", StringComparison.Ordinal) >= 0 ||
                    (n.IndexOf("CraftingStation", StringComparison.Ordinal) >= 0 && n.IndexOf("Extension", StringComparison.Ordinal) >= 0))
                    UnityEngine.Object.DestroyImmediate(mb);
            }
        }

        /// <summary>
        /// Removes every component of type T in the hierarchy, inactive children included, with
        /// immediate effect.
        /// </summary>
        private static void Strip<T>(GameObject go) where T : Component
        {
            foreach (var c in go.GetComponentsInChildren<T>(true)) UnityEngine.Object.DestroyImmediate(c);
        }

        /// <summary>
        /// Matches "Wisp" anywhere in the type name, ignoring case.
        /// </summary>
        private static void StripWisplure(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                string n = mb.GetType().Name;
                if (n.IndexOf("Wisp", StringComparison.OrdinalIgnoreCase) >= 0)
                    UnityEngine.Object.DestroyImmediate(mb);
            }
        }

        /// <summary>
        /// ParticleSystemRenderers stay enabled, so the base's particle effects still render. The
        /// renderers are disabled, not destroyed.
        /// </summary>
        private static void HideVanillaVisuals(GameObject go)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                if (r != null && !(r is ParticleSystemRenderer)) r.enabled = false;
        }

        // ---------- kompozycje dekoracji ----------
        private static void ComposeDecor(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            // Chosen by substring of the prefab name: "Polka" gets pots, otherwise "Misa" gets the
            // glowing pool. A name containing both gets pots only, and a name with neither gets
            // nothing.
            if (e.Prefab.IndexOf("Polka", StringComparison.Ordinal) >= 0)
                ComposePots(go);
            else if (e.Prefab.IndexOf("Misa", StringComparison.Ordinal) >= 0)
                ComposeBowlPool(go);
        }


        /// <summary>
        /// Clones the first mesh child four times at fixed offsets, with per-candle height scales
        /// and 28° yaw steps, then hides the original. For example, candle 2 with floating true
        /// sits at (0, 0.45, 0.16), turned 56°, stretched 1.08 in y.
        /// </summary>
        private static void ComposeCandles(GameObject root, bool floating)
        {
            var src = FindMeshChild(root);
            // With no MeshFilter in the hierarchy, nothing is added.
            if (src == null) return;
            var pos = new[] { new Vector3(-0.14f, 0, -0.08f), new Vector3(0.12f, 0, 0.04f), new Vector3(0.0f, 0, 0.16f), new Vector3(0.16f, 0, -0.16f) };
            var heights = new[] { 1.0f, 0.85f, 1.08f, 0.7f };
            float rise = floating ? 0.45f : 0f;
            for (int i = 0; i < pos.Length; i++)
            {
                var c = UnityEngine.Object.Instantiate(src, root.transform);
                c.name = "Candle_" + i;
                c.transform.localPosition = pos[i] + Vector3.up * rise;
                c.transform.localRotation = Quaternion.Euler(0f, i * 28f, 0f);
                c.transform.localScale = new Vector3(1f, heights[i], 1f);
            }
            // The source is deactivated, not destroyed, so it stays in the hierarchy but does not
            // render.
            src.SetActive(false);
        }

        /// <summary>
        /// Places up to three vanilla pots in a row at height 0.35, scaled 0.85. A missing pot
        /// prefab is skipped, and the others still appear.
        /// </summary>
        private static void ComposePots(GameObject root)
        {
            var pots = new[] { "piece_pot1", "piece_pot2", "piece_pot3" };
            var pos = new[] { new Vector3(-0.25f, 0.35f, 0f), new Vector3(0.05f, 0.35f, 0.05f), new Vector3(0.30f, 0.35f, -0.02f) };
            for (int i = 0; i < pots.Length; i++)
            {
                var pref = PrefabManager.Instance.GetPrefab(pots[i]);
                if (pref == null) continue;
                var c = UnityEngine.Object.Instantiate(pref, root.transform);
                // These copies are decorative children, so their network, piece and damage
                // components are removed, leaving the parent's own components to represent the
                // piece.
                MagiaDekorLook944.StripNetDeps(c);
                Strip<Piece>(c);
                Strip<WearNTear>(c);
                Strip<ZNetView>(c);
                c.transform.localPosition = pos[i];
                c.transform.localScale = Vector3.one * 0.85f;
                c.name = "Pot_" + i;
            }
        }

        /// <summary>
        /// Builds a book from four colliderless cubes under a child object raised 0.52, tilted 8°
        /// and turned 20°.
        /// </summary>
        private static void ComposeBook(GameObject root)
        {
            var book = new GameObject("GrimoireBook");
            book.transform.SetParent(root.transform, false);
            book.transform.localPosition = new Vector3(0f, 0.52f, 0f);
            book.transform.localRotation = Quaternion.Euler(8f, 20f, 0f);
            book.transform.localScale = Vector3.one;
            MakeBox(book.transform, "CoverL", new Vector3(-0.09f, 0.01f, 0f), new Vector3(0.16f, 0.02f, 0.22f), new Color(0.18f, 0.10f, 0.22f));
            MakeBox(book.transform, "CoverR", new Vector3(0.09f, 0.02f, 0f), new Vector3(0.16f, 0.02f, 0.22f), new Color(0.16f, 0.09f, 0.20f));
            MakeBox(book.transform, "Pages", new Vector3(0f, 0.018f, 0f), new Vector3(0.15f, 0.025f, 0.20f), new Color(0.86f, 0.80f, 0.62f));
            // wstążka
            MakeBox(book.transform, "Ribbon", new Vector3(0.02f, 0.04f, 0.11f), new Vector3(0.02f, 0.004f, 0.08f), new Color(0.45f, 0.22f, 0.7f, 1f));
        }

        /// <summary>
        /// Adds a Candle_resin copy 0.55 above root at 0.85 scale, stripped of network and piece
        /// components, then turns its flame violet. If the prefab is missing, nothing is added.
        /// </summary>
        private static void ComposeSkullCandle(GameObject root)
        {
            var candle = PrefabManager.Instance.GetPrefab("Candle_resin");
            if (candle == null) return;
            var c = UnityEngine.Object.Instantiate(candle, root.transform);
            MagiaDekorLook944.StripNetDeps(c);
            Strip<Piece>(c);
            Strip<WearNTear>(c);
            Strip<ZNetView>(c);
            c.transform.localPosition = new Vector3(0f, 0.55f, 0f);
            c.transform.localScale = Vector3.one * 0.85f;
            c.name = "SkullCandle";
            MaybeVioletFlame(c, default(MagiaDekoracje944Rules.Entry));
        }

        /// <summary>
        /// Adds a flat cylinder, 0.55 wide and 0.02 tall, at height 0.22, with a translucent violet
        /// material and a point light of range 3.5.
        /// </summary>
        private static void ComposeBowlPool(GameObject root)
        {
            var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = "EssencePool";
            // The collider is destroyed at once, so the disc adds no collision to the piece.
            UnityEngine.Object.DestroyImmediate(disc.GetComponent<Collider>());
            disc.transform.SetParent(root.transform, false);
            disc.transform.localPosition = new Vector3(0f, 0.22f, 0f);
            disc.transform.localScale = new Vector3(0.55f, 0.02f, 0.55f);
            var rend = disc.GetComponent<Renderer>();
            if (rend != null)
            {
                var sh = Shader.Find("Standard");
                // The material comes from the Standard shader if found, else from a copy of the
                // primitive's material. With neither, the primitive keeps its default material.
                if (sh != null || rend.sharedMaterial != null)
                {
                    var m = sh != null ? new Material(sh) : new Material(rend.sharedMaterial);
                    m.color = new Color(0.45f, 0.22f, 0.75f, 0.7f);
                    // Emission is set only when the shader supports it.
                    if (MagiaShader949.HasEmission(m)) { m.EnableKeyword("_EMISSION"); MagiaShader949.SetEmission(m, new Color(0.5f, 0.2f, 0.9f) * 1.2f); }
                    // The 0.7 alpha only has a visible effect once SetFade switches the material
                    // to blended rendering.
                    SetFade(m);
                    rend.sharedMaterial = m;
                }
            }
            var l = disc.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 3.5f;
            l.intensity = 0.45f;
            l.color = new Color(0.55f, 0.30f, 0.95f);
        }

        /// <summary>
        /// Creates a colliderless cube child. Dark colors, with largest channel under 0.4, get
        /// slight metallic and gloss where the shader exposes _Metallic. For example, cover (0.18,
        /// 0.10, 0.22) peaks at 0.22 and is adjusted, while pages peaking at 0.86 are not.
        /// </summary>
        private static void MakeBox(Transform parent, string name, Vector3 pos, Vector3 scale, Color col)
        {
            var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            b.name = name;
            UnityEngine.Object.DestroyImmediate(b.GetComponent<Collider>());
            b.transform.SetParent(parent, false);
            b.transform.localPosition = pos;
            b.transform.localScale = scale;
            var rend = b.GetComponent<Renderer>();
            if (rend != null)
            {
                var sh = Shader.Find("Standard");
                if (sh != null || rend.sharedMaterial != null)
                {
                    var m = sh != null ? new Material(sh) : new Material(rend.sharedMaterial);
                    m.color = col;
                    if (col.maxColorComponent < 0.4f && m.HasProperty("_Metallic")) { m.SetFloat("_Metallic", 0.15f); m.SetFloat("_Glossiness", 0.35f); }
                    rend.sharedMaterial = m;
                }
            }
        }

        /// <summary>
        /// GetComponentInChildren checks root first and then its active children depth-first, so
        /// inactive children are not found.
        /// </summary>
        private static GameObject FindMeshChild(GameObject root)
        {
            var mf = root.GetComponentInChildren<MeshFilter>();
            return mf != null ? mf.gameObject : null;
        }

        // ---------- kryształy ----------
        private static GameObject BuildCrystalVisual(MagiaKrysztaly944Rules.Entry e)
        {
            // The root is created unparented; MakeCrystal parents and fits it afterwards.
            var root = new GameObject("CrystalRoot");
            var col = MagiaKrysztaly944Rules.ColorOf(e.Hue);
            // Palette bytes are scaled to 0–1. The glass alpha is fixed at 0.42, while the
            // emission color is opaque.
            var glass = new Color(col.R / 255f, col.G / 255f, col.B / 255f, 0.42f);
            var emit = new Color(col.EmR / 255f, col.EmG / 255f, col.EmB / 255f);
            // The shape scale feeds both the model builder and the light's height and range.
            float s = MagiaKrysztaly944Rules.ScaleOf(e.Shape);
            // Geoda and MalaGeoda share AttachGeode, distinguished by the mini flag. Glaz uses
            // AttachGlaz, Kepa uses AttachCluster with 8, and every other shape uses AttachOne
            // with 21 for Duzy and 3 otherwise.
            if (e.Shape == MagiaKrysztaly944Rules.Shape.Geoda || e.Shape == MagiaKrysztaly944Rules.Shape.MalaGeoda)
            {
                bool mini = (e.Shape == MagiaKrysztaly944Rules.Shape.MalaGeoda);
                MagiaKrysztalLook944.AttachGeode(root.transform, glass, emit, s, mini);
            }
            else if (e.Shape == MagiaKrysztaly944Rules.Shape.Glaz)
                MagiaKrysztalLook944.AttachGlaz(root.transform, glass, emit, s, false);
            else if (e.Shape == MagiaKrysztaly944Rules.Shape.Kepa)
                MagiaKrysztalLook944.AttachCluster(root.transform, glass, emit, s, Vector3.zero, 8);
            else
                MagiaKrysztalLook944.AttachOne(root.transform, glass, emit, s, Vector3.zero,
                    (e.Shape == MagiaKrysztaly944Rules.Shape.Duzy ? 21 : 3));
            // The layer pass receives the glass color at full alpha.
            MagiaKrysztalWarstwy954.Apply(root, new Color(glass.r, glass.g, glass.b, 1f));

            if (e.Shape == MagiaKrysztaly944Rules.Shape.Geoda || e.Shape == MagiaKrysztaly944Rules.Shape.MalaGeoda)
            {
                // ForcePurple runs only for Fiolet geodes, after the layer pass.
                if (e.Hue == MagiaKrysztaly944Rules.Hue.Fiolet) MagiaKrysztalLook944.ForcePurple(root);
                MagiaKrysztalLook944.LogGeode(root, e.Prefab);
            }

            // Geodes and Glaz get no light here. All other shapes get a shadowless, flickering
            // point light at height 0.18·s.
            if (e.Shape != MagiaKrysztaly944Rules.Shape.Geoda && e.Shape != MagiaKrysztaly944Rules.Shape.MalaGeoda && e.Shape != MagiaKrysztaly944Rules.Shape.Glaz)
            {
                var lg = new GameObject("CrystalLight");
                lg.transform.SetParent(root.transform, false);
                lg.transform.localPosition = new Vector3(0f, 0.18f * s, 0f);
                var li = lg.AddComponent<Light>();
                li.type = LightType.Point;
                li.range = MagiaKrysztal951Rules.LightRange(s);
                // For example, col.Light 1.0 gives 1.0 × 0.45 × 0.7 × 0.7 × 0.3 ≈ 0.066.
                li.intensity = col.Light * 0.45f * 0.7f * 0.7f * 0.3f;
                li.color = emit;
                li.shadows = LightShadows.None;
                lg.AddComponent<LightFlicker>();
            }
            return root;
        }

        /// <summary>
        /// Returns the bounds from MagiaFit951.Measure, or a zero-size box at the object's position
        /// when Measure reports failure.
        /// </summary>
        private static Bounds CombinedBounds(GameObject go)
        {
            if (!MagiaFit951.Measure(go.transform, null, out Bounds all))
                return new Bounds(go.transform.position, Vector3.zero);
            return all;
        }

        /// <summary>
        /// Scales the shell so its largest side equals target. If it ends up flatter than
        /// 0.45·target, y is stretched to 0.7·target. The shell is then moved so its base sits on
        /// root's y = 0, centered in x and z, and triangles above 0.42·target are clipped away.
        /// </summary>
        private static void FitAndOpenGeode(GameObject shell, Transform root, float target)
        {
            if (shell == null || root == null || target <= 0.01f) return;
            var b = CombinedBounds(shell);
            // For example, target 1 with bounds 2×0.6×2 gives max 2 and a ×0.5 scale, leaving
            // height 0.3. Since 0.3 < 0.45, y is multiplied by 0.7/0.3, giving a height of about
            // 0.7.
            float max = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // Shells under 0.05 are left alone, which avoids huge scale factors. This includes a
            // failed Measure, whose box has zero size.
            if (max < 0.05f) return;
            shell.transform.localScale *= target / max;
            b = CombinedBounds(shell);
            // The 0.01 lower bound skips the stretch when the height is near zero, where the
            // division would explode.
            if (b.size.y < target * 0.45f && b.size.y > 0.01f)
            {
                var sc0 = shell.transform.localScale;
                sc0.y *= (target * 0.7f) / b.size.y;
                shell.transform.localScale = sc0;
                b = CombinedBounds(shell);
            }
            // The bounds center and minimum are converted into root space, then subtracted so the
            // center lands on x/z 0 and the bottom on y 0.
            var ctr = root.InverseTransformPoint(b.center);
            var low = root.InverseTransformPoint(b.min);
            shell.transform.localPosition = shell.transform.localPosition - new Vector3(ctr.x, low.y, ctr.z);

            // The cut height is measured in root space from that bottom.
            float cutY = target * 0.42f;
            foreach (var mf in shell.GetComponentsInChildren<MeshFilter>(true))
                ClipMeshKeepBelow(mf, root, cutY);
        }

        /// <summary>
        /// Keeps the triangles whose root-space centroid is at or below cutY, adds a reversed copy
        /// of each so both faces render, and puts a new mesh copy on the filter and on any
        /// MeshCollider.
        /// </summary>
        private static void ClipMeshKeepBelow(MeshFilter mf, Transform root, float cutY)
        {
            if (mf == null || mf.sharedMesh == null || root == null) return;
            var src = mf.sharedMesh;
            // Meshes that MagiaMeshRead951.Skip rejects are left unchanged.
            if (MagiaMeshRead951.Skip(src, "Dekoracje.ClipMeshKeepBelow")) return;
            var verts = src.vertices;
            var normals = src.normals;
            var uvs = src.uv;
            // The first matrix maps mesh-local to world, and the second maps world to root-local.
            // Applied together, they give points in root space.
            var mLocalToRoot = mf.transform.localToWorldMatrix;
            var rootToWorld = root.worldToLocalMatrix;
            var kept = new List<int>(src.triangles.Length);
            var tris = src.triangles;
            // The condition t + 2 < length stops at the last full triple, so trailing indices are
            // ignored.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                var w0 = rootToWorld.MultiplyPoint3x4(mLocalToRoot.MultiplyPoint3x4(verts[tris[t]]));
                var w1 = rootToWorld.MultiplyPoint3x4(mLocalToRoot.MultiplyPoint3x4(verts[tris[t + 1]]));
                var w2 = rootToWorld.MultiplyPoint3x4(mLocalToRoot.MultiplyPoint3x4(verts[tris[t + 2]]));
                float cy = (w0.y + w1.y + w2.y) / 3f;
                if (cy <= cutY)
                {
                    kept.Add(tris[t]);
                    kept.Add(tris[t + 1]);
                    kept.Add(tris[t + 2]);
                }
            }
            // Fewer than 9 kept indices (three triangles) leaves the mesh as it was.
            if (kept.Count < 9) return;
            int keptCount = kept.Count;
            // The output holds the kept triangles, then copies with the second and third indices
            // swapped. For example, (4,7,9) also appears as (4,9,7), which faces the other way, so
            // the surface shows from inside and outside.
            int[] triTwo = new int[keptCount * 2];
            for (int t = 0; t < keptCount; t++) triTwo[t] = kept[t];
            for (int t = 0; t < keptCount; t += 3)
            {
                triTwo[keptCount + t] = kept[t];
                triTwo[keptCount + t + 1] = kept[t + 2];
                triTwo[keptCount + t + 2] = kept[t + 1];
            }
            // Instantiate copies the mesh, so other users of the source mesh keep the full
            // version.
            var dst = UnityEngine.Object.Instantiate(src);
            dst.name = src.name + "_geode";
            dst.triangles = triTwo;
            dst.RecalculateBounds();
            mf.sharedMesh = dst;
            var mc = mf.GetComponent<MeshCollider>();
            if (mc != null) mc.sharedMesh = dst;
        }

        /// <summary>
        /// Instantiates the first existing of three crystal prefabs, falling back to
        /// AttachOneCrystal when none exists. It strips network, piece, drop and Pickable-named
        /// behaviours, then places, scales and recolors the copy.
        /// </summary>
        private static void AttachCrystalCluster(Transform parent, Color glass, Color emit, float scale, Vector3 pos)
        {
            string src = FirstExisting("crystals", "Pickable_MountainCaveCrystal", "Crystal");
            if (src == null) { AttachOneCrystal(parent, glass, emit, scale, pos); return; }
            var pref = PrefabManager.Instance.GetPrefab(src);
            var c = UnityEngine.Object.Instantiate(pref, parent);
            MagiaDekorLook944.StripNetDeps(c);
            Strip<Piece>(c);
            Strip<WearNTear>(c);
            Strip<ZNetView>(c);
            Strip<ItemDrop>(c);
            // wyłącz pickable / respawn
            foreach (var mb in c.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && mb.GetType().Name.IndexOf("Pickable", StringComparison.Ordinal) >= 0)
                    UnityEngine.Object.DestroyImmediate(mb);
            c.name = "Cluster";
            c.transform.localPosition = pos;
            c.transform.localScale = Vector3.one * scale;
            RecolorGlass(c, glass, emit);
        }

        /// <summary>
        /// Same stripping without the Pickable pass, rotated 90° about z. With no source prefab,
        /// nothing is added.
        /// </summary>
        private static void AttachOneCrystal(Transform parent, Color glass, Color emit, float scale, Vector3 pos)
        {
            string src = FirstExisting("Crystal", "crystals", "crystal1");
            if (src == null) return;
            var pref = PrefabManager.Instance.GetPrefab(src);
            var c = UnityEngine.Object.Instantiate(pref, parent);
            MagiaDekorLook944.StripNetDeps(c);
            Strip<Piece>(c);
            Strip<WearNTear>(c);
            Strip<ZNetView>(c);
            Strip<ItemDrop>(c);
            c.name = "Shard";
            c.transform.localPosition = pos;
            c.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            c.transform.localScale = Vector3.one * scale;
            RecolorGlass(c, glass, emit);
        }

        /// <summary>
        /// For every non-particle renderer, sets glass as _Color, emission ×1.7 where supported,
        /// and fade blending. It then recolors every light and raises its intensity to at least
        /// 1.15.
        /// </summary>
        private static void RecolorGlass(GameObject go, Color glass, Color emit)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                // Reading r.materials returns per-renderer copies, so shared materials stay
                // untouched. The edited array must be assigned back, as done below.
                var mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (m.HasProperty("_Color")) m.SetColor("_Color", glass);
                    if (MagiaShader949.HasEmission(m)) { m.EnableKeyword("_EMISSION"); MagiaShader949.SetEmission(m, emit * 1.7f); }
                    SetFade(m);
                }
                r.materials = mats;
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true))
                if (l != null) { l.color = emit; l.intensity = Mathf.Max(l.intensity, 1.15f); }
        }

        /// <summary>
        /// Switches a Standard-style material to alpha fade: SrcAlpha / OneMinusSrcAlpha blending,
        /// no depth writes, and the transparent queue 3000. The properties are set only if present,
        /// but the keywords and queue are set regardless.
        /// </summary>
        private static void SetFade(Material m)
        {
            if (m == null) return;
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);         // Fade
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
        }

        // ---------- tint dekoracji ----------
        private static void TintDecor(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            if (e.Kind == MagiaDekoracje944Rules.Kind.Kociolek) return; // kociołek wizualnie OK
            var tint = new Color(0.72f, 0.62f, 0.95f);
            // Dywan and Sztandar get a 35% blend toward the tint and stop there. Otherwise, Polka
            // prefabs and the cauldron_ext1_spice base (while MagiaRunWyglad952.On is false) get a
            // lighter 12% blend, and everything else stays untinted.
            if (e.Kind == MagiaDekoracje944Rules.Kind.Dywan || e.Kind == MagiaDekoracje944Rules.Kind.Sztandar)
            {
                BlitTint(go, tint, 0.35f);
                return;
            }
            if ((e.Vanilla == "cauldron_ext1_spice" && !MagiaRunWyglad952.On) ||
                e.Prefab.IndexOf("Polka", StringComparison.Ordinal) >= 0)
                BlitTint(go, new Color(0.85f, 0.78f, 0.95f), 0.12f);
        }

        /// <summary>
        /// For each material, the first of four texture slots holding a Texture2D is replaced with
        /// a tinted copy. The loop breaks after that slot even if Blit returned null. The array is
        /// reassigned only when a texture actually changed.
        /// </summary>
        private static void BlitTint(GameObject go, Color tint, float amount)
        {
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                var mats = r.materials;
                bool dirty = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    string[] props = new[] { "_MainTex", "_BaseMap", "_Albedo", "_DiffuseTex" };
                    foreach (var p in props)
                    {
                        if (!m.HasProperty(p)) continue;
                        var tex = m.GetTexture(p) as Texture2D;
                        if (tex == null) continue;
                        var nt = Blit(tex, tint, amount);
                        if (nt != null) { m.SetTexture(p, nt); dirty = true; }
                        break;
                    }
                }
                if (dirty) r.materials = mats;
            }
        }

        /// <summary>
        /// Copies src through a temporary RenderTexture, so pixels can be read even when the
        /// texture is not CPU-readable. It blends RGB toward tint by amount, keeps alpha, and
        /// returns a new mipmapped texture, or null on any exception.
        /// </summary>
        private static Texture2D Blit(Texture src, Color tint, float amount)
        {
            try
            {
                int w = src.width, h = src.height;
                // The linear read/write mode and the linear cpu texture avoid an sRGB conversion
                // during the copy.
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(src, rt);
                // ReadPixels reads from RenderTexture.active, so the previous target is saved and
                // restored around it.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var cpu = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
                cpu.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                cpu.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);

                var px = cpu.GetPixels32();
                byte tr = (byte)Mathf.Clamp(Mathf.RoundToInt(tint.r * 255f), 0, 255);
                byte tg = (byte)Mathf.Clamp(Mathf.RoundToInt(tint.g * 255f), 0, 255);
                byte tb = (byte)Mathf.Clamp(Mathf.RoundToInt(tint.b * 255f), 0, 255);
                // Each channel becomes c + (t − c)·amount. For example, red 100 with tint 184
                // (0.72·255) and amount 0.35 gives 100 + 84·0.35 = 129.4, truncated to 129. With
                // amount between 0 and 1, the result stays between c and t.
                for (int i = 0; i < px.Length; i++)
                {
                    var c = px[i];
                    px[i] = new Color32(
                        (byte)(c.r + (tr - c.r) * amount),
                        (byte)(c.g + (tg - c.g) * amount),
                        (byte)(c.b + (tb - c.b) * amount),
                        c.a);
                }
                var outTex = new Texture2D(w, h, TextureFormat.RGBA32, true, false);
                outTex.name = src.name + "_rw944";
                outTex.SetPixels32(px);
                // Generates mipmaps and marks the texture non-readable, which drops its CPU-side
                // pixel copy.
                outTex.Apply(true, true);
                UnityEngine.Object.Destroy(cpu);
                return outTex;
            }
            catch (Exception ex) { MagiaLog.Site("MagiaDekoracje944.Blit " + (src != null ? src.name : "?"), ex); return null; }
        }

        private static void MaybeVioletFlame(GameObject go, MagiaDekoracje944Rules.Entry e)
        {
            // resin VFX → fiolet (emission Flame/Vfx*) + światło
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                // The name is lowercased, so "Flame", "VFX" and "Fire" all match.
                string n = ps.gameObject.name.ToLowerInvariant();
                if (n.IndexOf("flame", StringComparison.Ordinal) < 0 && n.IndexOf("vfx", StringComparison.Ordinal) < 0 &&
                    n.IndexOf("fire", StringComparison.Ordinal) < 0) continue;
                // ps.main is a struct view onto the system, so setting startColor on this local
                // still changes the particle system.
                var main = ps.main;
                main.startColor = new Color(0.65f, 0.35f, 1f, 1f);
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true))
                if (l != null) l.color = Color.Lerp(l.color, new Color(0.6f, 0.35f, 1f), 0.45f);
        }

        /// <summary>
        /// Forwards the Harmony instance to MagiaKrysztalMount944 and logs, rather than throws, if
        /// patching fails.
        /// </summary>
        internal static void ApplyGhostPatch(HarmonyLib.Harmony h) { try { MagiaKrysztalMount944.ApplyGhostPatch(h); } catch (Exception ex) { MagiaLog.Site("MagiaDekoracje944.ApplyGhostPatch", ex); } }
    }
}

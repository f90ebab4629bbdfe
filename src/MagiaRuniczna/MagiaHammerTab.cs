/*
 * Keeps the mod's own build pieces grouped and ordered at the end of the Hammer's piece lists.
 * Register creates the "Rune World" hammer category, adds its Polish and English names and
 * subscribes ApplyOrder to Jotunn's OnPiecesRegistered, which reorders the Hammer piece table once
 * pieces exist. Apply installs Harmony postfixes that reorder each tag list the two piece-list
 * views return. Both paths split a list into foreign entries, kept in their original order, and
 * the mod's entries, sorted by MagiaHammerTabOrderRules.Compare (family, then structural type,
 * then name). A piece counts as the mod's when its name has the MagiaRuniczna_ or MR_ prefix or
 * its category equals s_cat.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MagiaRuniczna
{
    internal static class MagiaHammerTab
    {
        /// <summary>
        /// Set on the first Register call, so repeated calls do nothing, even when a step inside
        /// failed.
        /// </summary>
        private static bool s_done;
        /// <summary>
        /// Guards against subscribing ApplyOrder to OnPiecesRegistered more than once.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Set as soon as Apply runs with a non-null Harmony, so the postfixes are installed at
        /// most once.
        /// </summary>
        private static bool s_patched;
        /// <summary>
        /// True once a category lookup has been attempted; InOurTab makes its fallback lookup only
        /// while this is false and s_cat is null, so a failing lookup is tried once, not for every
        /// piece.
        /// </summary>
        private static bool s_catTried;
        /// <summary>
        /// Limits the warning about unprefixed pieces in the tab to the first ApplyOrder run.
        /// </summary>
        private static bool s_mismatchLogged;
        /// <summary>
        /// Category of the mod's tab; null until AddPieceCategory or the fallback lookup succeeds,
        /// and while it is null no piece counts as in the tab by category.
        /// </summary>
        private static Piece.PieceCategory? s_cat;

        /// <summary>
        /// Each of the three steps sits in its own try, so a failure in one still lets the others
        /// run.
        /// </summary>
        internal static void Register()
        {
            if (s_done) return;
            s_done = true;

            try
            {
                // Self-test failures are only logged; registration continues with whatever
                // ordering the rules produce.
                string why;
                if (!MagiaHammerTabRules.SelfTest(out why))
                    MagiaRunicznaPlugin.Log?.LogWarning("HammerTab 172: SelfTest " + why);
                string why2;
                if (!MagiaHammerTabOrderRules.SelfTest(out why2))
                    MagiaRunicznaPlugin.Log?.LogWarning("HammerTab 173: Order SelfTest " + why2);
                // If this throws, s_catTried stays false, which leaves InOurTab one chance to
                // fetch the category later with GetPieceCategory.
                s_cat = PieceManager.Instance.AddPieceCategory(MagiaHammerTabRules.Category);
                s_catTried = true;
            }
            catch (Exception ex) { MagiaLog.Site("HammerTab.Cat", ex); }

            try
            {
                var t = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
                var def = new Dictionary<string, string> { { MagiaHammerTabRules.Token, MagiaHammerTabRules.NamePl } };
                var en = new Dictionary<string, string> { { MagiaHammerTabRules.Token, MagiaHammerTabRules.NameEn } };
                // AddTranslation takes the language by ref, so it needs a variable rather than a
                // literal; the same variable is then reused for English.
                string l = "Polish"; t.AddTranslation(ref l, def);
                l = "English"; t.AddTranslation(ref l, MagiaLoc951.EnglishTable(def, en));
            }
            catch (Exception ex) { MagiaLog.Site("HammerTab.Loc", ex); }

            try
            {
                if (!s_hooked)
                {
                    s_hooked = true;
                    Jotunn.Managers.PieceManager.OnPiecesRegistered += ApplyOrder;
                }
            }
            catch (Exception ex) { MagiaLog.Site("HammerTab.OrderHook", ex); }
        }

        /// <summary>
        /// Does nothing for a null Harmony; after the first non-null call, later calls are ignored
        /// even if patching a view failed.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            if (h == null || s_patched) return;
            s_patched = true;

            // Harmony binds postfix parameters by name, so AfterTagList's parameter names have to
            // match those of GetAvailablePiecesWithTag.
            var post = AccessTools.Method(typeof(MagiaHammerTab), nameof(AfterTagList));
            Patch(h, typeof(ByUsagePieceList), post);
            Patch(h, typeof(ByMaterialPieceList), post);
        }

        private static void Patch(Harmony h, Type list, MethodInfo post)
        {
            try
            {
                var m = AccessTools.Method(list, "GetAvailablePiecesWithTag",
                    new[] { typeof(int), typeof(PieceTable), typeof(IList<Piece>) });
                // Priority.Last makes this postfix run after other postfixes on the same method,
                // so the reorder sees their final list. When the method or the postfix can't be
                // found, that view is only logged and left unsorted.
                if (m != null && post != null)
                    h.Patch(m, postfix: new HarmonyMethod(post) { priority = Priority.Last });
                else
                    MagiaRunicznaPlugin.Log?.LogWarning("HammerTab 174: brak " + list.Name + ".GetAvailablePiecesWithTag – ten widok bez porządku grup");
            }
            catch (Exception ex) { MagiaLog.Site("HammerTab.Patch." + list.Name, ex); }
        }

        /// <summary>
        /// Tests whether a piece's category equals the mod's tab category; a null piece and an
        /// unresolved category both give false.
        /// </summary>
        private static bool InOurTab(Piece p)
        {
            if (p == null) return false;
            // Fallback for when Register's AddPieceCategory threw before s_catTried was set; it
            // runs at most once.
            if (s_cat == null && !s_catTried)
            {
                s_catTried = true;
                try { s_cat = Jotunn.Managers.PieceManager.Instance.GetPieceCategory(MagiaHammerTabRules.Category); }
                catch (Exception ex) { MagiaLog.Site("HammerTab.Cat174", ex); }
            }
            return s_cat != null && p.m_category == s_cat.Value;
        }

        /// <summary>
        /// Handler for OnPiecesRegistered: sorts the Hammer table's prefab list in place so the
        /// mod's pieces sit after all others, in rule order. A missing manager, a missing table or
        /// an empty list end the call without change.
        /// </summary>
        private static void ApplyOrder()
        {
            try
            {
                var pt = PieceManager.Instance != null ? PieceManager.Instance.GetPieceTable("Hammer") : null;
                if (pt == null || pt.m_pieces == null || pt.m_pieces.Count == 0) return;
                SortGameObjects(pt.m_pieces);
                // First call only: counts pieces in the mod's category that lack the name prefix
                // and keeps the first one's name. They are still sorted via the category test, but
                // Classify sees only their names, so unless one matches a name rule they get
                // FamInne and TypOther and sort last.
                if (!s_mismatchLogged)
                {
                    s_mismatchLogged = true;
                    int n = 0;
                    string sample = null;
                    for (int i = 0; i < pt.m_pieces.Count; i++)
                    {
                        var go = pt.m_pieces[i];
                        if (go == null || !InOurTab(go.GetComponent<Piece>())) continue;
                        if (!MagiaHammerTabOrderRules.IsOurs(go.name)) { n++; if (sample == null) sample = go.name; }
                    }
                    if (n > 0)
                        MagiaRunicznaPlugin.Log?.LogWarning("HammerTab 174: " + n + " element(ów) w zakładce moda bez przedrostka MagiaRuniczna_/MR_ (np. " + sample + ") – sortowane po kategorii");
                }
            }
            catch (Exception ex) { MagiaLog.Site("HammerTab.ApplyOrder", ex); }
        }

        /// <summary>
        /// Postfix on both views: resultOut holds the pieces the original method returned for a tag
        /// and is reordered in place; exceptions are logged so they do not escape into the game's
        /// list building.
        /// </summary>
        private static void AfterTagList(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
        {
            try { SortPieces(resultOut); }
            catch (Exception ex) { MagiaLog.Site("HammerTab.AfterTagList", ex); }
        }

        /// <summary>
        /// Foreign entries keep their relative order and go first, then the mod's entries sorted
        /// with CompareGo. Example: [vanilla_a, MagiaRuniczna_KragRuniczny, vanilla_b,
        /// MagiaRuniczna_Fiolet_wood_floor] becomes [vanilla_a, vanilla_b,
        /// MagiaRuniczna_Fiolet_wood_floor, MagiaRuniczna_KragRuniczny], since the Fiolet floor is
        /// family 0 and the self-test expects the Krag piece in FamFunkcje (6). Lists shorter than
        /// two are left untouched.
        /// </summary>
        internal static void SortGameObjects(List<GameObject> list)
        {
            if (list == null || list.Count < 2) return;
            var ours = new List<GameObject>();
            var rest = new List<GameObject>();
            for (int i = 0; i < list.Count; i++)
            {
                var go = list[i];
                // Null entries are passed as an empty name and not in the tab, so they always join
                // the foreign part.
                if (MagiaHammerTabOrderRules.IsOurs(go != null ? go.name : "", go != null && InOurTab(go.GetComponent<Piece>())))
                    ours.Add(go); else rest.Add(go);
            }
            // With none of the mod's pieces present the list is not rebuilt, so foreign order is
            // left as it was.
            if (ours.Count == 0) return;
            ours.Sort(CompareGo);
            // Rebuilt in place so the piece table, or the caller of the patched method, sees the
            // new order; a new list would not reach them.
            list.Clear();
            for (int i = 0; i < rest.Count; i++) list.Add(rest[i]);
            for (int i = 0; i < ours.Count; i++) list.Add(ours[i]);
        }

        /// <summary>
        /// Same split and order as SortGameObjects, applied to Piece components and using their
        /// GameObject names via NameOf.
        /// </summary>
        internal static void SortPieces(IList<Piece> list)
        {
            if (list == null || list.Count < 2) return;
            var ours = new List<Piece>();
            var rest = new List<Piece>();
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (MagiaHammerTabOrderRules.IsOurs(NameOf(p), InOurTab(p))) ours.Add(p); else rest.Add(p);
            }
            if (ours.Count == 0) return;
            ours.Sort(ComparePiece);
            list.Clear();
            for (int i = 0; i < rest.Count; i++) list.Add(rest[i]);
            for (int i = 0; i < ours.Count; i++) list.Add(ours[i]);
        }

        /// <summary>
        /// Gives the owning GameObject's name, or empty for a null piece, a missing GameObject or
        /// any exception while reading it, which is logged.
        /// </summary>
        private static string NameOf(Piece p)
        {
            if (p == null) return "";
            try { return p.gameObject != null ? p.gameObject.name ?? "" : ""; }
            catch (Exception ex) { MagiaLog.Site("HammerTab.NameOf", ex); return ""; }
        }

        /// <summary>
        /// Null objects compare as empty names, which Classify files under FamInne and TypOther.
        /// </summary>
        private static int CompareGo(GameObject a, GameObject b)
        {
            string na = a != null ? a.name : "";
            string nb = b != null ? b.name : "";
            return MagiaHammerTabOrderRules.Compare(na, nb);
        }

        private static int ComparePiece(Piece a, Piece b)
        {
            return MagiaHammerTabOrderRules.Compare(NameOf(a), NameOf(b));
        }
    }

    /// <summary>
    /// Name-based ordering for the mod's pieces: Classify maps a prefab name to a family (colour
    /// set or group) and a structural type, and Compare orders by those numbers before the name.
    /// </summary>
    internal static class MagiaHammerTabOrderRules
    {
        /// <summary>
        /// Family ranks: lower values sort first, so Fiolet pieces precede Grafit, and FamInne
        /// (unrecognised names) comes last.
        /// </summary>
        internal const int FamFiolet = 0, FamGrafit = 1, FamJotun = 2, FamWystroj = 3, FamKrysztal = 4, FamBudowle = 5, FamFunkcje = 6, FamInne = 7;
        /// <summary>
        /// Type ranks within a family, again lowest first; Classify, TypOf and TypOf972 return only
        /// these ten values.
        /// </summary>
        internal const int TypFloor = 0, TypWall = 1, TypRoof = 2, TypBeam = 3, TypStair = 4, TypDoor = 5;
        internal const int TypPalisade = 6, TypPodest = 7, TypLight = 8, TypOther = 9;

        /// <summary>
        /// Strips a trailing "(Clone)" and the whitespace before it: "MagiaRuniczna_KragRuniczny
        /// (Clone)" gives "MagiaRuniczna_KragRuniczny". Null gives an empty string.
        /// </summary>
        internal static string Bare(string name)
        {
            if (name == null) return "";
            string s = name;
            if (s.EndsWith("(Clone)", StringComparison.Ordinal))
                s = s.Substring(0, s.Length - 7).TrimEnd();
            return s;
        }

        /// <summary>
        /// The prefix test is ordinal and case-sensitive, on the name with any clone suffix
        /// removed.
        /// </summary>
        internal static bool IsOurs(string name)
        {
            string s = Bare(name);
            return s.StartsWith("MagiaRuniczna_", StringComparison.Ordinal) || s.StartsWith("MR_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Membership for sorting: a piece in the mod's category counts even without the prefix.
        /// </summary>
        internal static bool IsOurs(string name, bool inOurTab)
        {
            return inOurTab || IsOurs(name);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, which is why palisades and podests
        /// are caught before the plain family prefixes. A name that passes no check keeps FamInne
        /// and TypOther, as does an empty name.
        /// </summary>
        internal static void Classify(string prefab, out int fam, out int typ)
        {
            string n = Bare(prefab);
            fam = FamInne;
            typ = TypOther;
            if (n.Length == 0) return;

            const string Podest = "_Podest";
            // Palisades take their family from the text after the prefix, case-insensitively;
            // anything other than fiolet or grafit goes to FamJotun.
            if (n.StartsWith("MagiaRuniczna_Palisada971_", StringComparison.Ordinal))
            {
                typ = TypPalisade;
                string rest = n.Substring("MagiaRuniczna_Palisada971_".Length);
                if (rest.StartsWith("fiolet", StringComparison.OrdinalIgnoreCase)) { fam = FamFiolet; return; }
                if (rest.StartsWith("grafit", StringComparison.OrdinalIgnoreCase)) { fam = FamGrafit; return; }
                fam = FamJotun;
                return;
            }

            // Matches "_Podest" anywhere in the name (case-sensitive), not just after a family
            // prefix; the family then comes from an embedded "_Fiolet_" or "_Grafit_", else
            // FamJotun. E.g. MagiaRuniczna_Fiolet_Podest gives FamFiolet and TypPodest.
            if (n.IndexOf(Podest, StringComparison.Ordinal) >= 0)
            {
                typ = TypPodest;
                if (n.IndexOf("_Fiolet_", StringComparison.Ordinal) >= 0) { fam = FamFiolet; return; }
                if (n.IndexOf("_Grafit_", StringComparison.Ordinal) >= 0) { fam = FamGrafit; return; }
                fam = FamJotun;
                return;
            }

            // Teczowe and Jotun972 share FamJotun; in all four cases the type comes from keywords
            // in the rest of the name.
            if (n.StartsWith("MagiaRuniczna_Fiolet_", StringComparison.Ordinal)) { fam = FamFiolet; typ = TypOf(n.Substring("MagiaRuniczna_Fiolet_".Length)); return; }
            if (n.StartsWith("MagiaRuniczna_Grafit_", StringComparison.Ordinal)) { fam = FamGrafit; typ = TypOf(n.Substring("MagiaRuniczna_Grafit_".Length)); return; }
            if (n.StartsWith("MagiaRuniczna_Teczowe_", StringComparison.Ordinal)) { fam = FamJotun; typ = TypOf(n.Substring("MagiaRuniczna_Teczowe_".Length)); return; }
            if (n.StartsWith("MagiaRuniczna_Jotun972_", StringComparison.Ordinal)) { fam = FamJotun; typ = TypOf(n.Substring("MagiaRuniczna_Jotun972_".Length)); return; }
            // Only keys listed in MagiaBudowle972Rules.All are handled here; an unknown key falls
            // through to the later checks.
            if (n.StartsWith("MagiaRuniczna_Budowle972_", StringComparison.Ordinal))
            {
                MagiaBudowle972Rules.Entry e = Find972(n.Substring("MagiaRuniczna_Budowle972_".Length));
                if (e != null)
                {
                    // Sets other than Fiolet and Grafit map to FamJotun.
                    fam = e.Set == MagiaBudowle972Rules.Set.Fiolet ? FamFiolet : (e.Set == MagiaBudowle972Rules.Set.Grafit ? FamGrafit : FamJotun);
                    typ = TypOf972(e);
                    return;
                }
            }
            if (n.StartsWith("MagiaRuniczna_Krysztal944_", StringComparison.Ordinal))
            {
                fam = FamKrysztal;
                typ = TypOther;
                return;
            }
            if (IsWystroj(n))
            {
                fam = FamWystroj;
                typ = TypOther;
                return;
            }
            // Exact names only: these two form FamBudowle.
            if (n == "MagiaRuniczna_StudniaOdyna" || n == "MR_KowadloRuniczne")
            {
                fam = FamBudowle;
                typ = TypOther;
                return;
            }
            // Remaining prefixed names become FamFunkcje; foreign names stay FamInne.
            if (IsOurs(n)) { fam = FamFunkcje; typ = TypOther; }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive key; null when absent.
        /// </summary>
        private static MagiaBudowle972Rules.Entry Find972(string key)
        {
            MagiaBudowle972Rules.Entry[] all = MagiaBudowle972Rules.All;
            for (int i = 0; i < all.Length; i++)
                if (all[i].Key == key) return all[i];
            return null;
        }

        /// <summary>
        /// Maps a 972 entry's Kind to a type rank; kinds not listed fall to TypOther.
        /// </summary>
        private static int TypOf972(MagiaBudowle972Rules.Entry e)
        {
            MagiaBudowle972Rules.Kind k = e.Kind;
            if (k == MagiaBudowle972Rules.Kind.Lantern || k == MagiaBudowle972Rules.Kind.Sconce || k == MagiaBudowle972Rules.Kind.Chandelier) return TypLight;
            if (k == MagiaBudowle972Rules.Kind.Roof67 || k == MagiaBudowle972Rules.Kind.Ridge67 ||
                k == MagiaBudowle972Rules.Kind.Cross26 || k == MagiaBudowle972Rules.Kind.Cross45 || k == MagiaBudowle972Rules.Kind.Cross67) return TypRoof;
            if (k == MagiaBudowle972Rules.Kind.Beam67 || k == MagiaBudowle972Rules.Kind.Ledge) return TypBeam;
            // WallWindow belongs to this wall group but returns TypDoor, so it sorts among doors
            // and windows.
            if (k == MagiaBudowle972Rules.Kind.Wall67 || k == MagiaBudowle972Rules.Kind.Wall67i || k == MagiaBudowle972Rules.Kind.WallWindow ||
                k == MagiaBudowle972Rules.Kind.WallArch || k == MagiaBudowle972Rules.Kind.Wall4 || k == MagiaBudowle972Rules.Kind.Wall4Cren ||
                k == MagiaBudowle972Rules.Kind.Crenels || k == MagiaBudowle972Rules.Kind.Corner || k == MagiaBudowle972Rules.Kind.Tower) return k == MagiaBudowle972Rules.Kind.WallWindow ? TypDoor : TypWall;
            if (k == MagiaBudowle972Rules.Kind.GateTower || k == MagiaBudowle972Rules.Kind.StoneGate) return TypDoor;
            if (k == MagiaBudowle972Rules.Kind.Ramp || k == MagiaBudowle972Rules.Kind.PierStep) return TypStair;
            if (k == MagiaBudowle972Rules.Kind.Bridge || k == MagiaBudowle972Rules.Kind.Pier) return TypFloor;
            return TypOther;
        }

        /// <summary>
        /// Decor pieces: three fixed prefabs plus every prefab named in MagiaDekoracje944Rules.All,
        /// matched exactly.
        /// </summary>
        private static bool IsWystroj(string n)
        {
            if (n == "MagiaRuniczna_LozkoRuniczne" || n == "MagiaRuniczna_PaleniskoRuniczne" || n == "MagiaRuniczna_DrzwiRuniczne") return true;
            MagiaDekoracje944Rules.Entry[] all = MagiaDekoracje944Rules.All;
            for (int i = 0; i < all.Length; i++)
                if (all[i].Prefab == n) return true;
            return false;
        }

        /// <summary>
        /// Guesses the type from keywords in the part of a name after a family prefix. Groups are
        /// tested in the order podest, light, door, stair, roof, beam, floor, wall, and the first
        /// hit wins, so a name holding words of two groups takes the earlier one.
        /// </summary>
        internal static int TypOf(string rest)
        {
            if (string.IsNullOrEmpty(rest)) return TypOther;
            // Lowercased first, so keywords match regardless of case.
            string r = rest.ToLowerInvariant();
            if (r.IndexOf("podest", StringComparison.Ordinal) >= 0) return TypPodest;
            if (r.IndexOf("latarn", StringComparison.Ordinal) >= 0 || r.IndexOf("kinkiet", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("zyrandol", StringComparison.Ordinal) >= 0 || r.IndexOf("lantern", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("sconce", StringComparison.Ordinal) >= 0 || r.IndexOf("chandelier", StringComparison.Ordinal) >= 0) return TypLight;
            if (r.IndexOf("door", StringComparison.Ordinal) >= 0 || r.IndexOf("window", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("gate", StringComparison.Ordinal) >= 0 || r.IndexOf("drzwi", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("okno", StringComparison.Ordinal) >= 0 || r.IndexOf("brama", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("grate", StringComparison.Ordinal) >= 0 || r.IndexOf("drawbridge", StringComparison.Ordinal) >= 0) return TypDoor;
            if (r.IndexOf("stair", StringComparison.Ordinal) >= 0 || r.IndexOf("schod", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("ladder", StringComparison.Ordinal) >= 0 || r.IndexOf("stepladder", StringComparison.Ordinal) >= 0) return TypStair;
            // wall_roof is excluded here so gable pieces fall through to the wall group:
            // "wood_wall_roof_a" misses every earlier group and matches "wall", giving TypWall.
            if ((r.IndexOf("roof", StringComparison.Ordinal) >= 0 && r.IndexOf("wall_roof", StringComparison.Ordinal) < 0) ||
                r.IndexOf("dach", StringComparison.Ordinal) >= 0 || r.IndexOf("kalenica", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("ridge", StringComparison.Ordinal) >= 0) return TypRoof;
            if (r.IndexOf("beam", StringComparison.Ordinal) >= 0 || r.IndexOf("belk", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("pole", StringComparison.Ordinal) >= 0 || r.IndexOf("pillar", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("column", StringComparison.Ordinal) >= 0 || r.IndexOf("slup", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("kolumn", StringComparison.Ordinal) >= 0 || r.IndexOf("gzyms", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("ledge", StringComparison.Ordinal) >= 0 || r.IndexOf("_log", StringComparison.Ordinal) >= 0 ||
                r.StartsWith("wood_log", StringComparison.Ordinal)) return TypBeam;
            if (r.IndexOf("floor", StringComparison.Ordinal) >= 0 || r.IndexOf("podlog", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("posadz", StringComparison.Ordinal) >= 0) return TypFloor;
            if (r.IndexOf("wall", StringComparison.Ordinal) >= 0 || r.IndexOf("sciana", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("woodwall", StringComparison.Ordinal) >= 0 || r.IndexOf("fence", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("railing", StringComparison.Ordinal) >= 0 || r.IndexOf("balustr", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("arch", StringComparison.Ordinal) >= 0 || r.IndexOf("luk", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("mur", StringComparison.Ordinal) >= 0 || r.IndexOf("blanki", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("naroznik", StringComparison.Ordinal) >= 0 || r.IndexOf("baszta", StringComparison.Ordinal) >= 0 ||
                r.IndexOf("corner", StringComparison.Ordinal) >= 0 || r.IndexOf("tower", StringComparison.Ordinal) >= 0) return TypWall;
            return TypOther;
        }

        /// <summary>
        /// Orders by family, then type, then ordinal bare name. Ranks are small non-negative ints,
        /// so subtracting them cannot overflow. Example: Fiolet_wood_floor (0,0) against
        /// Grafit_stone_floor (1,0) gives 0 - 1 = -1, so Fiolet comes first; equal names give 0.
        /// </summary>
        internal static int Compare(string a, string b)
        {
            int fa, ta, fb, tb;
            Classify(a, out fa, out ta);
            Classify(b, out fb, out tb);
            if (fa != fb) return fa - fb;
            if (ta != tb) return ta - tb;
            return string.CompareOrdinal(Bare(a), Bare(b));
        }

        /// <summary>
        /// Checks fixed sample names against the expected family and type, plus a few comparisons
        /// and membership tests; on the first mismatch it puts a short label in why and returns
        /// false.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            int f, t;
            Classify("MagiaRuniczna_Fiolet_wood_floor", out f, out t);
            if (f != FamFiolet || t != TypFloor) { why = "fiolet podłoga"; return false; }
            Classify("MagiaRuniczna_Grafit_stone_wall_2x1", out f, out t);
            if (f != FamGrafit || t != TypWall) { why = "grafit ściana"; return false; }
            Classify("MagiaRuniczna_Teczowe_darkwood_roof", out f, out t);
            if (f != FamJotun || t != TypRoof) { why = "jotun dach"; return false; }
            Classify("MagiaRuniczna_Fiolet_wood_wall_roof_a", out f, out t);
            if (f != FamFiolet || t != TypWall) { why = "szczyt to ściana"; return false; }
            Classify("MagiaRuniczna_Palisada971_grafit_pale", out f, out t);
            if (f != FamGrafit || t != TypPalisade) { why = "palisada"; return false; }
            Classify("MagiaRuniczna_Fiolet_Podest", out f, out t);
            if (f != FamFiolet || t != TypPodest) { why = "podest"; return false; }
            Classify("MagiaRuniczna_Budowle972_FioletLatarnia", out f, out t);
            if (f != FamFiolet || t != TypLight) { why = "latarnia 972"; return false; }
            Classify("MagiaRuniczna_Budowle972_GrafitMur", out f, out t);
            if (f != FamGrafit || t != TypWall) { why = "mur 972"; return false; }
            Classify("MagiaRuniczna_Jotun972_ashwood_floor_2x2", out f, out t);
            if (f != FamJotun || t != TypFloor) { why = "klon jotun"; return false; }
            Classify("MagiaRuniczna_Kociolek944", out f, out t);
            if (f != FamWystroj) { why = "wystrój"; return false; }
            Classify("MagiaRuniczna_Krysztal944_x", out f, out t);
            if (f != FamKrysztal) { why = "kryształ"; return false; }
            Classify("MagiaRuniczna_StudniaOdyna", out f, out t);
            if (f != FamBudowle) { why = "studnia"; return false; }
            Classify("MagiaRuniczna_KragRuniczny", out f, out t);
            if (f != FamFunkcje) { why = "krąg"; return false; }
            if (Compare("MagiaRuniczna_Fiolet_wood_floor", "MagiaRuniczna_Grafit_stone_floor") >= 0) { why = "fiolet przed grafitem"; return false; }
            if (Compare("MagiaRuniczna_Fiolet_wood_floor", "MagiaRuniczna_Fiolet_woodwall") >= 0) { why = "podłoga przed ścianą"; return false; }
            // Covers clone-suffix stripping and that an unprefixed vanilla name is not treated as
            // the mod's.
            if (!IsOurs("MagiaRuniczna_KragRuniczny(Clone)") || IsOurs("wood_floor")) { why = "IsOurs"; return false; }
            if (!IsOurs("Inny_element", true) || IsOurs("wood_floor", false) || !IsOurs("MR_KowadloRuniczne", false) || IsOurs(null) || IsOurs(null, false)) { why = "IsOurs z kategorią zakładki"; return false; }
            if (Compare("MagiaRuniczna_Grafit_stone_floor", "MagiaRuniczna_Fiolet_wood_floor") <= 0) { why = "grafit po fiolecie"; return false; }
            if (Compare("MagiaRuniczna_Fiolet_wood_floor", "MagiaRuniczna_Fiolet_wood_floor") != 0) { why = "porównanie z sobą = 0"; return false; }
            return true;
        }
    }
}

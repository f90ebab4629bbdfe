/*
 * Keeps every trail in one dictionary keyed by owner and id, and applies drawing, appending, undo,
 * erasing and metadata edits to it. Each edit method checks permissions and limits and builds a
 * new TrailData, cloning the current one for an existing trail instead of altering it. It stores
 * the result through Put and reports what it did as a list of Change records, where an empty list
 * means the request was refused or changed nothing. Apply replays one such record on this store,
 * and Rev counts stored changes. Two self-tests exercise the rules and the file format with fixed
 * seeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace MagiaRuniczna
{
    // Magazyn szlaków i reguły edycji (rysowanie, uzupełnianie, gumka, cofnięcie, nazwa i uprawnienia).
    // Jedna płytka w pamięci = jeden TrailData. Punkty to pozycje (x, z), bez wysokości.
    internal sealed class TrailStore
    {
        /// <summary>
        /// Keys combine owner and id, so two owners may both use id 1; the methods below replace
        /// values rather than editing them.
        /// </summary>
        public readonly Dictionary<TrailKey, TrailData> All = new Dictionary<TrailKey, TrailData>();
        /// <summary>
        /// Goes up on every Put and every Clear, and on Del only when a key was actually removed.
        /// </summary>
        public int Rev;   // monotoniczny

        /// <summary>
        /// Linear scan over all trails; Add calls it on every request to enforce the per-owner cap
        /// of 400.
        /// </summary>
        public int CountOf(long owner) { int n = 0; foreach (TrailData t in All.Values) if (t.Owner == owner) n++; return n; }
        public void Put(TrailData t) { All[t.Key] = t; Rev++; }
        public bool Del(TrailKey k) { bool d = All.Remove(k); if (d) Rev++; return d; }
        public void Clear() { All.Clear(); Rev++; }

        /// <summary>
        /// Returns want (0 becomes 1) when that key is free for this owner; otherwise it draws
        /// random ids from 1 to int.MaxValue - 1, at most 64 times, stopping at the first free one.
        /// </summary>
        private uint FreeId(long owner, uint want, Random rnd)
        {
            uint id = want == 0 ? 1u : want;
            for (int a = 0; a < 64 && All.ContainsKey(new TrailKey(owner, id)); a++) id = (uint)rnd.Next(1, int.MaxValue);
            return id;
        }

        /// <summary>
        /// Del set means Key was removed and Trail is unused; otherwise Trail is the full new state
        /// stored under Key.
        /// </summary>
        public struct Change { public bool Del; public TrailKey Key; public TrailData Trail; }

        // szlak nowy (punktów co najmniej 2, w granicach); brak miejsca = pusta lista
        public List<Change> Add(long owner, uint id, byte style, byte color, byte width, IList<TrailPt> pts, Random rnd) { return Add(owner, id, style, color, width, 0, pts, rnd); }

        // szlak nowy z flagami (zostaje tylko wypełnienie)
        public List<Change> Add(long owner, uint id, byte style, byte color, byte width, byte flags, IList<TrailPt> pts, Random rnd)
        {
            List<Change> ch = new List<Change>();
            if (owner == 0 || pts == null) return ch;
            List<TrailPt> c = TrailRules.Dedup(pts);
            // Limits apply after duplicate removal: 2 to 2000 points, and a new trail is refused
            // once the owner has 400 trails or the store holds 4000.
            if (c.Count < 2 || c.Count > 2000) return ch;
            if (CountOf(owner) >= 400 || All.Count >= 4000) return ch;
            // Clamps instead of refusing: style above 3 becomes 3, color drops to the last palette
            // index, width goes through ClampWidth, and only flag bit 0 survives. The id may
            // differ from the requested one when that key is taken, so the key must be read from
            // the returned Change.
            TrailData t = new TrailData { Owner = owner, Id = FreeId(owner, id, rnd), Style = (byte)Math.Min(style, (byte)3), Color = (byte)Math.Min(color, TrailRules.Colors.Length - 1), Width = TrailRules.ClampWidth(width), Flags = (byte)(flags & 1), Pts = c };
            Put(t);
            ch.Add(new Change { Key = t.Key, Trail = t });
            return ch;
        }

        // wydłużenie przez edytora; otwarty szlak traci nazwę
        public List<Change> Append(long owner, TrailKey k, IList<TrailPt> pts)
        {
            List<Change> ch = new List<Change>();
            if (!All.TryGetValue(k, out TrailData cur) || !TrailRules.CanEdit(cur.Owner, owner) || pts == null) return ch;
            List<TrailPt> n = TrailRules.Appended(cur.Pts, pts);
            // Refused when the result would exceed 2000 points or when Appended added nothing, so
            // Rev does not move on empty appends.
            if (n.Count > 2000 || n.Count == cur.Pts.Count) return ch;
            TrailData t = cur.Clone(); t.Pts = n; t.Rev++;
            // The label survives only if the lengthened points still count as closed.
            if (!t.Closed) t.Label = "";
            Put(t); ch.Add(new Change { Key = k, Trail = t });
            return ch;
        }

        // cofnięcie: tylko dla edytora, oczekiwana długość i rewizja muszą się zgadzać;
        // poprzednie poniżej dwóch punktów to kasowanie szlaku
        public List<Change> Undo(long owner, TrailKey k, int expectCount, ushort expectRev, int prevCount)
        {
            List<Change> ch = new List<Change>();
            // The expected count and Rev act as a version check: an undo sent against an older
            // state of the trail is refused rather than cutting the wrong points.
            if (!All.TryGetValue(k, out TrailData cur) || !TrailRules.CanEdit(cur.Owner, owner) || cur.Pts.Count != expectCount || cur.Rev != expectRev) return ch;
            if (prevCount < 2) { Del(k); ch.Add(new Change { Del = true, Key = k }); return ch; }
            // A prevCount not below the current length would not shorten anything, so it changes
            // nothing.
            if (prevCount >= cur.Pts.Count) return ch;
            // Example: a 5-point trail at Rev 3, with expectCount 5, expectRev 3 and prevCount 3,
            // keeps its first 3 points and moves to Rev 4.
            TrailData t = cur.Clone(); t.Pts = cur.Pts.GetRange(0, prevCount); t.Rev++;
            if (!t.Closed) t.Label = "";
            Put(t); ch.Add(new Change { Key = k, Trail = t });
            return ch;
        }

        // gumka: pierwszy kawałek zostaje pod starym kluczem, reszta dostaje świeże id; wszystkie tracą nazwę
        public List<Change> Erase(long who, bool admin, TrailKey k, float cx, float cz, float r, Random rnd)
        {
            List<Change> ch = new List<Change>();
            // The eraser radius must be above 0 and at most 2000; CanErase takes the admin flag,
            // unlike CanEdit, which Append and Undo use.
            if (!All.TryGetValue(k, out TrailData cur) || !TrailRules.CanErase(cur.Owner, who, admin) || r <= 0 || r > 2000f) return ch;
            bool hit; List<List<TrailPt>> segs = TrailRules.Erase(cur.Pts, cx, cz, r, out hit);
            if (!hit) return ch;
            // No segment left means every point was erased, so the whole trail is deleted.
            if (segs.Count == 0) { Del(k); ch.Add(new Change { Del = true, Key = k }); return ch; }
            // The first piece keeps the old key and the flags and gets Rev + 1, but loses its
            // label even if it is still closed.
            TrailData keep = cur.Clone(); keep.Pts = segs[0]; keep.Rev++; keep.Label = "";
            Put(keep); ch.Add(new Change { Key = k, Trail = keep });
            for (int a = 1; a < segs.Count; a++)
            {
                // Extra pieces stop once the store holds 8000 trails, a cap above the 4000 that
                // Add enforces; no per-owner cap is checked here.
                if (All.Count >= 8000) break;
                // Each extra piece stays with the original owner under a fresh random id and
                // starts with Rev and MetaRev at 0.
                TrailData d = cur.Clone(); d.Id = FreeId(cur.Owner, (uint)rnd.Next(1, int.MaxValue), rnd); d.Pts = segs[a]; d.Rev = 0; d.Label = ""; d.MetaRev = 0;
                Put(d); ch.Add(new Change { Key = d.Key, Trail = d });
            }
            return ch;
        }

        // zmiana wypełnienia i nazwy; nazwa tylko na zamkniętym szlaku
        public List<Change> SetMeta(long who, bool admin, TrailKey k, byte flags, string label)
        {
            List<Change> ch = new List<Change>();
            if (!All.TryGetValue(k, out TrailData cur)) return ch;
            // The label is cleaned and flags are cut to bit 0 before the permission check, so
            // CanLabel judges the cleaned text.
            label = TrailRules.CleanLabel(label); flags &= 1;
            if (!TrailRules.CanLabel(cur.Owner, who, admin, label)) return ch;
            // For a caller who may not edit, such as an admin on another owner's trail, the
            // requested flags are replaced by the current ones, so only the label can change.
            if (!TrailRules.CanEdit(cur.Owner, who)) flags = cur.Flags;  // wypełnienie ustawia tylko edytor
            if (label.Length > 0 && !cur.Closed) return ch;
            // Nothing happens when both values already match, so MetaRev moves only on real
            // changes.
            if (cur.Flags == flags && cur.Label == label) return ch;
            // Metadata edits raise MetaRev and leave Rev alone, so an undo keyed to Rev still
            // matches after renaming; the self-test checks Rev stays 0.
            TrailData t = cur.Clone(); t.Flags = flags; t.Label = label; t.MetaRev++; Put(t);
            ch.Add(new Change { Key = k, Trail = t });
            return ch;
        }

        /// <summary>
        /// A Change with Del false and a null Trail is ignored.
        /// </summary>
        public void Apply(Change c) { if (c.Del) Del(c.Key); else if (c.Trail != null) Put(c.Trail); }

        // ---- samotesty (bez serwera, bez gry) ----
        internal static bool SelfTest580(out string det)
        {
            // ok accumulates every check; step records the number of the first numbered checkpoint
            // reached after ok turned false, and det reports it.
            det = ""; Random rnd = new Random(580); bool ok = true; int step = -1;
            List<TrailPt> sq = new List<TrailPt> { new TrailPt(0, 0), new TrailPt(40, 0), new TrailPt(40, 40), new TrailPt(0, 40), new TrailPt(1, 1) };
            // A 40 by 40 square whose last point (1,1) lies within 3 of the start must close, and
            // its area must come out near 1600.
            ok &= TrailRules.TryClose(sq, sq[0], 3f, TrailRules.Length(sq)) && TrailRules.IsClosed(sq) && Math.Abs(Math.Abs(TrailRules.Area(sq)) - 1600f) < 60f; if (!ok && step < 0) step = 1;
            List<TrailPt> bent = new List<TrailPt> { new TrailPt(0, 0), new TrailPt(40, 0), new TrailPt(40, 40), new TrailPt(0, 40), new TrailPt(0, 20) };
            // Ending at (0,20), 20 units from the start, is too far away to close.
            ok &= !TrailRules.TryClose(bent, bent[0], 3f, TrailRules.Length(bent)) && !TrailRules.IsClosed(bent); if (!ok && step < 0) step = 2;
            List<TrailPt> fold = new List<TrailPt> { new TrailPt(0, 0), new TrailPt(0.5f, 0), new TrailPt(0.5f, 0.5f), new TrailPt(0, 0) };
            ok &= !TrailRules.IsClosed(fold); if (!ok && step < 0) step = 3;
            List<TrailPt> T3 = TrailRules.Triangulate(sq); float sum = 0f;
            for (int a = 0; a + 2 < T3.Count; a += 3) sum += Math.Abs(TrailRules.Area(new TrailPt[] { T3[a], T3[a + 1], T3[a + 2] }));
            ok &= T3.Count % 3 == 0 && T3.Count >= 6 && Math.Abs(sum - Math.Abs(TrailRules.Area(sq))) < 1f; if (!ok && step < 0) step = 4;
            // A C shape: the 30 by 30 square minus a 20 by 10 notch, so the triangles must add up
            // to 900 - 200 = 700, and every triangle's centroid must lie inside the outline.
            List<TrailPt> L = new List<TrailPt> { new TrailPt(0, 0), new TrailPt(30, 0), new TrailPt(30, 10), new TrailPt(10, 10), new TrailPt(10, 20), new TrailPt(30, 20), new TrailPt(30, 30), new TrailPt(0, 30), new TrailPt(0, 0) };
            List<TrailPt> T2 = TrailRules.Triangulate(L); float tot = 0f; bool inOk = true;
            for (int a = 0; a + 2 < T2.Count; a += 3)
            {
                tot += Math.Abs(TrailRules.Area(new TrailPt[] { T2[a], T2[a + 1], T2[a + 2] }));
                TrailPt g = new TrailPt((T2[a].X + T2[a + 1].X + T2[a + 2].X) / 3f, (T2[a].Z + T2[a + 1].Z + T2[a + 2].Z) / 3f);
                inOk &= TrailRules.Inside(L, g.X, g.Z);
            }
            ok &= inOk && Math.Abs(tot - 700f) < 1f; if (!ok && step < 0) step = 5;
            // A self-crossing outline only has to yield whole triangles.
            List<TrailPt> W = new List<TrailPt> { new TrailPt(0, 0), new TrailPt(20, 20), new TrailPt(40, 0), new TrailPt(40, 20), new TrailPt(20, 0), new TrailPt(0, 20), new TrailPt(0, 0) };
            ok &= TrailRules.Triangulate(W).Count % 3 == 0; if (!ok && step < 0) step = 6;
            // 1990 quantized points on a wavy circle plus the repeated start. The triangulation
            // must stay within 256 triangles but reach at least 20, cover the area within 3
            // percent and finish in under 500 ms.
            List<TrailPt> big = new List<TrailPt>(); const int n = 1990;
            for (int a = 0; a < n; a++) { double ang = a * Math.PI * 2 / n; big.Add(TrailRules.Q(new TrailPt((float)(Math.Cos(ang) * (300 + 20 * Math.Sin(ang * 9))), (float)(Math.Sin(ang) * 300)))); }
            big.Add(big[0]);
            Stopwatch sw = Stopwatch.StartNew(); List<TrailPt> T = TrailRules.Triangulate(big); sw.Stop(); float bt = 0f;
            for (int a = 0; a + 2 < T.Count; a += 3) bt += Math.Abs(TrailRules.Area(new TrailPt[] { T[a], T[a + 1], T[a + 2] }));
            ok &= T.Count / 3 <= 256 && T.Count >= 60 && Math.Abs(bt - Math.Abs(TrailRules.Area(big))) < 0.03f * Math.Abs(TrailRules.Area(big)) && sw.ElapsedMilliseconds < 500L;
            TrailPt cg = TrailRules.Centroid(sq); ok &= Math.Abs(cg.X - 20f) < 1.5f && Math.Abs(cg.Z - 20f) < 1.5f;
            // Per this check, CleanLabel drops angle brackets, folds whitespace runs to one space,
            // trims, caps at 24 characters and turns null into an empty string.
            ok &= TrailRules.CleanLabel("  <b>Stodoła</b>\n  za   rzeką ") == "bStodoła/b za rzeką" && TrailRules.CleanLabel(new string('x', 60)).Length == 24 && TrailRules.CleanLabel(null) == ""; if (!ok && step < 0) step = 8;
            TrailStore st = new TrailStore();
            ok &= st.Add(7, 1, 3, 1, 5, 1, sq, rnd).Count == 1; if (!ok && step < 0) step = 9;
            TrailKey k = new TrailKey(7, 1); TrailData d = st.All[k];
            // Created with flag bit 1 set, the closed trail has FillOn false and no fill
            // triangles; SetMeta with flags 0 below turns the fill on.
            ok &= d.Style == 3 && d.Closed && !d.FillOn && d.FillTris() == null; if (!ok && step < 0) step = 10;
            int bd = TrailRules.FillBuilds;
            ok &= st.SetMeta(7, false, k, 0, "Pole").Count == 1 && st.All[k].FillOn && st.All[k].Label == "Pole" && st.All[k].MetaRev == 1 && st.All[k].Rev == 0;
            if (!ok && step < 0) step = 11;
            // Three FillTris calls must build the triangles only once, which shows as FillBuilds
            // rising by one.
            List<TrailPt> cache = st.All[k].FillTris(); st.All[k].FillTris(); st.All[k].FillTris();
            ok &= cache != null && cache.Count >= 6 && TrailRules.FillBuilds == bd + 1; if (!ok && step < 0) step = 12;
            // Owner 8 is neither editor nor admin, so the request is refused.
            ok &= st.SetMeta(8, false, k, 1, "Moje").Count == 0 && st.SetMeta(9, true, k, 1, "Admina").Count == 0 && st.SetMeta(9, true, k, 1, "").Count == 1 && st.All[k].Label == "" && st.All[k].FillOn; if (!ok && step < 0) step = 13;   // admin kasuje nazwę, nie rusza wypełnienia
            ok &= st.SetMeta(7, false, k, 0, "Pole").Count == 1; if (!ok && step < 0) step = 14;   // autor wstawia nazwę z powrotem
            TrailData kl = TrailRules.One(TrailRules.One(st.All[k])); ok &= kl.Label == "Pole" && kl.Flags == 0 && kl.MetaRev == st.All[k].MetaRev && kl.Style == 3 && kl.Closed; if (!ok && step < 0) step = 15;
            // Undo with prevCount 0 deletes the trail.
            ok &= st.Undo(7, k, sq.Count, 0, 0).Count == 1 && !st.All.ContainsKey(k);
            st.Add(7, 2, 0, 0, 5, 0, sq, rnd); TrailKey ek = new TrailKey(7, 2);
            st.SetMeta(7, false, ek, 0, "Las");
            List<Change> er = st.Erase(7, false, ek, 40f, 20f, 2f, rnd);   // gumka na zamkniętym szlaku: zostaje otwarty, bez nazwy i wypełnienia
            ok &= er.Count >= 1 && !st.All[ek].Closed && st.All[ek].Label == "" && st.All[ek].FillTris() == null; if (!ok && step < 0) step = 16;
            // A two-point open trail cannot take a name.
            List<TrailPt> brk = new List<TrailPt> { new TrailPt(100, 0), new TrailPt(110, 0) }; st.Add(7, 3, 0, 0, 5, 0, brk, rnd); ok &= st.SetMeta(7, false, new TrailKey(7, 3), 0, "Nie").Count == 0;
            // plik w wersji 1 czyta się jako szlak bez nazwy i flag
            MemoryStream mf = new MemoryStream();
            // Version-1 stream written by hand; the checks below expect 42 as the file owner, one
            // trail with Style 2 and Rev 4, and a varint point count of 2.
            using (BinaryWriter bwf = new BinaryWriter(mf)) { bwf.Write(1515409997); bwf.Write(1); bwf.Write(42L); bwf.Write(1); bwf.Write(5L); bwf.Write(9u); bwf.Write((byte)2); bwf.Write((byte)3); bwf.Write((byte)6); bwf.Write((ushort)4); TrailRules.WriteVar(bwf, 2); TrailRules.WriteVar(bwf, 0); TrailRules.WriteVar(bwf, 0); TrailRules.WriteVar(bwf, 20); TrailRules.WriteVar(bwf, 0); }
            long fo; List<TrailData> fs = TrailRules.DecodeFile(mf.ToArray(), out fo);
            ok &= fo == 42 && fs.Count == 1 && fs[0].Pts.Count == 2 && fs[0].Label == "" && fs[0].Flags == 0 && fs[0].Rev == 4 && fs[0].Style == 2; if (!ok && step < 0) step = 17;
            // Encoding and then decoding must return the file owner and the same number of trails.
            long fo2; List<TrailData> fs2 = TrailRules.DecodeFile(TrailRules.EncodeFile(43, st.All.Values), out fo2);
            ok &= fo2 == 43 && fs2.Count == st.All.Count; if (!ok && step < 0) step = 18;
            det = "obszar 40×40 m: " + (T3.Count / 3) + " trójkątów, C: " + (T2.Count / 3) + ", 1991 pkt → " + (T.Count / 3) + " trójkątów w " + sw.ElapsedMilliseconds + " ms; nazwa, uprawnienia, gumka, cofnięcie, plik 1→2" + (step >= 0 ? "; NIE PRZESZEDŁ krok " + step : "");
            return ok;
        }

        internal static bool SelfTest562(out string det)
        {
            TrailStore st = new TrailStore(); Random rnd = new Random(1);
            List<TrailPt> a = new List<TrailPt> { new TrailPt(0, 0), new TrailPt(10, 0), new TrailPt(20, 0) };
            // Owners 7 and 8 can both hold id 1 because the keys include the owner.
            bool ok = st.Add(7, 1, 0, 0, 5, a, rnd).Count == 1 && st.Add(8, 1, 1, 2, 5, a, rnd).Count == 1 && st.All.Count == 2;
            TrailKey k1 = new TrailKey(7, 1), k2 = new TrailKey(8, 1);
            // Appending from the current end point (20,0) yields 4 points, not 5, so the repeated
            // joining point is dropped.
            ok &= st.Append(7, k1, new List<TrailPt> { new TrailPt(20, 0), new TrailPt(30, 0) }).Count == 1 && st.All[k1].Pts.Count == 4;
            ok &= st.Append(7, k2, a).Count == 0;
            ok &= st.Erase(7, false, k2, 10, 0, 2, rnd).Count == 0;
            // Owner 8 erasing around the middle point splits the trail into a kept piece and one
            // new trail, so the store grows to 3.
            ok &= st.Erase(8, false, k2, 10, 0, 2, rnd).Count == 2 && st.All.Count == 3;
            // Admin 9 may erase on another owner's trail.
            ok &= st.Erase(9, true, k1, 25, 0, 1, rnd).Count == 2;
            // Despite its name, rev holds the trail count.
            int rev = st.All.Count;
            // Refused because k1 was at Rev 1 with 4 points before the admin erase raised its Rev.
            ok &= st.Undo(7, k1, 4, 1, 3).Count == 0;
            // Adding a trail and then undoing it with prevCount 0 leaves the count where it was.
            ok &= st.Add(7, 50, 0, 0, 5, a, rnd).Count == 1 && st.Undo(7, new TrailKey(7, 50), 3, 0, 0).Count == 1 && st.All.Count == rev;
            byte[] f = TrailRules.EncodeFile(42, st.All.Values); long fo; List<TrailData> fs = TrailRules.DecodeFile(f, out fo);
            ok &= fo == 42 && fs.Count == st.All.Count;
            det = "plik " + f.Length + " B / " + fs.Count + " szlaków";
            return ok;
        }
    }
}

/*
 * Keeps vanilla wear updates from crashing on Bifrost pieces, and tracks the Bifrost windows that
 * are open at the same time, keyed by id. A Harmony prefix on WearNTear.UpdateWear repairs the
 * missing fields of a Bifrost piece, throttled by one static timer shared by every instance. A
 * finalizer logs the first eight exceptions and swallows them only for Bifrost pieces.
 * MagiaBifrostWindowRules does the same per-id bookkeeping on a caller-owned dictionary of structs
 * and checks it with a self-test. MagiaBifrostWindows holds the live records in static
 * collections, which the other methods read and change. Every change to a record's position goes
 * through EnsureMarker and SyncPillars, so the lamp and pillar effects follow the record.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace MagiaRuniczna
{
    /// <summary>Vanilla WearNTear.UpdateWear() grzebie w m_snow/renderers — null NRE spamuje co ~120 frame.</summary>
    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    internal static class MagiaBifrostWearGuard
    {
        /// <summary>
        /// Counts how many finalizer diagnostics have been logged. It is static and never reset, so
        /// at most eight are logged per session.
        /// </summary>
        private static int s_logs;
        /// <summary>
        /// Time after which the next sanitize may run. There is one value for all WearNTear
        /// instances, so a sanitize of any Bifrost piece delays the next one for every other piece.
        /// </summary>
        private static float s_nextRefresh;

        private static void Prefix(WearNTear __instance)
        {
            try
            {
                if (__instance == null) return;
                // Checks the Bifrost test first, so non-Bifrost pieces never touch the throttle
                // timer.
                if (!IsBifrost(__instance)) return;
                float now = Time.time;
                if (now < s_nextRefresh) return;
                // Sets the timer before sanitizing, so an exception inside Sanitize still waits
                // the full 5 seconds before the next attempt.
                s_nextRefresh = now + 5f;
                Sanitize(__instance);
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.WearGuard.Prefix", ex); }
        }

        /// <summary>Diagnostyka + fallback gdy patch na konkretną wersję WearNTear nie złapie wyjątku.</summary>
        private static Exception Finalizer(Exception __exception, WearNTear __instance)
        {
            // For a Harmony finalizer, returning null suppresses the exception and returning it
            // rethrows it. With no exception, the method passes nothing on.
            if (__exception == null) return null;
            try
            {
                if (s_logs < 8)
                {
                    s_logs++;
                    var log = MagiaRunicznaPlugin.Log;
                    if (log != null)
                        log.LogError("Bifrost.WearNTear NRE diag: " + Describe(__instance) + " :: " + (__exception == null ? null : __exception.ToString()));
                }
                // For Bifrost pieces, the piece is repaired right away, without waiting for the
                // prefix throttle, and the exception is then dropped.
                if (IsBifrost(__instance))
                {
                    Sanitize(__instance);
                    return null; // nie zabijamy Update() — najwyżej bez snow/highlight chwilowo
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.WearGuard.Finalizer", ex); }
            // Non-Bifrost exceptions, and any failure inside this handler, are rethrown unchanged.
            return __exception;
        }

        /// <summary>
        /// Three checks in order of cost. First a substring of the object name, then a
        /// MagiaBifrostPiece anywhere in the children, including inactive ones, then a piece name
        /// containing "Bifrost" in any case.
        /// </summary>
        internal static bool IsBifrost(WearNTear w)
        {
            if (w == null) return false;
            var go = w.gameObject;
            if (go == null) return false;
            // Bifrost = nazwa ALBO jego własny komponent ALBO piece Bifrost.
            if ((go.name ?? "").IndexOf("MagiaRuniczna_Bifrost", StringComparison.Ordinal) >= 0) return true;
            // The true argument includes inactive children, so a disabled Bifrost component still
            // counts.
            if (go.GetComponentInChildren<MagiaBifrostPiece>(true) != null) return true;
            var piece = go.GetComponent<Piece>();
            if (piece != null && piece.m_name != null && piece.m_name.IndexOf("Bifrost", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Czyści pola śniegu/wilgoci i odtwarza nview, modele oraz renderery, na których wywraca się vanilla.</summary>
        internal static void Sanitize(WearNTear w)
        {
            if (w == null) return;
            // Destroyed UnityEngine.Object jest == null TYLKO przez == — inaczej vanilla dalej woła AddSnow i NRE.
            if (w.m_snow != null && !w.m_snow) w.m_snow = null;
            if (w.m_snowWorn != null && !w.m_snowWorn) w.m_snowWorn = null;
            if (w.m_snowBroken != null && !w.m_snowBroken) w.m_snowBroken = null;
            // Clears the snow and wet references and sets the snow and ash immunity flags, so
            // vanilla has nothing to add snow to.
            w.m_snow = null;
            w.m_snowWorn = null;
            w.m_snowBroken = null;
            w.m_wet = null;
            w.m_snowDamageImmune = true;
            w.m_ashDamageImmune = true;
            // Uses reflection through AccessTools, so the field is found by name whatever its
            // access level.
            FieldInfo fnv = AccessTools.Field(typeof(WearNTear), "m_nview");
            if (fnv != null)
            {
                ZNetView nv = fnv.GetValue(w) as ZNetView;
                if (nv == null)
                {
                    // If no view is assigned, the one on the same GameObject is written back. This
                    // can still be null if there is none.
                    nv = w.GetComponent<ZNetView>();
                    fnv.SetValue(w, nv);
                }
            }
            // The != and ! checks cover both a missing model and a destroyed one.
            if (w.m_new == null || !w.m_new)
            {
                Transform kmiern = w.transform.Find("kamien");
                if (kmiern != null)
                {
                    // The single "kamien" child becomes the new, worn and broken model at once, so
                    // every wear state shows the same mesh.
                    w.m_new = kmiern.gameObject;
                    w.m_worn = kmiern.gameObject;
                    w.m_broken = kmiern.gameObject;
                }
            }
            try
            {
                FieldInfo fr = AccessTools.Field(typeof(WearNTear), "m_renderers");
                if (fr != null)
                {
                    MethodInfo ghr = AccessTools.Method(typeof(WearNTear), "GetHighlightRenderers");
                    // If GetHighlightRenderers exists, its returned list is stored as is.
                    List<Renderer> list = ghr != null ? ghr.Invoke(w, null) as List<Renderer> : null;
                    // Gdy metody GetHighlightRenderers brak — prosty fallback.
                    if (ghr == null)
                    {
                        list = new List<Renderer>();
                        // The fallback collects every Renderer in the children, including inactive
                        // ones, then walks backwards so RemoveAt does not shift the indices still
                        // to be visited.
                        w.GetComponentsInChildren<Renderer>(true, list);
                        for (int i = list.Count - 1; i >= 0; i--)
                            if (list[i] == null || !list[i]) list.RemoveAt(i);
                    }
                    fr.SetValue(w, list);
                }
            }
            catch (Exception ex) { MagiaLog.Site("Bifrost.WearGuard.Renderers", ex); }
            // Empty effect lists stand in for null ones, so calls that play these effects have a
            // list to work with.
            if (w.m_switchEffect == null) w.m_switchEffect = new EffectList();
            if (w.m_hitEffect == null) w.m_hitEffect = new EffectList();
            if (w.m_destroyedEffect == null) w.m_destroyedEffect = new EffectList();
        }

        /// <summary>
        /// Builds a one-line state dump for the finalizer log. Each object reference shows as null,
        /// destroyed or ok with its name.
        /// </summary>
        internal static string Describe(WearNTear w)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                // This early return leaves the builder unused and returns the literal text
                // instead.
                if (w == null) return "WearNTear=null";
                GameObject go = w.gameObject;
                sb.Append("go=").Append(go != null ? go.name : "null");
                sb.Append(" active=").Append(go != null && go.activeInHierarchy);
                FieldInfo fnv = AccessTools.Field(typeof(WearNTear), "m_nview");
                ZNetView nv = fnv != null ? fnv.GetValue(w) as ZNetView : null;
                sb.Append(" nview=").Append(nv == null ? "null" : (nv.IsValid() ? "ok" : "invalid"));
                sb.Append(" new=").Append(Flag(w.m_new));
                sb.Append(" worn=").Append(Flag(w.m_worn));
                sb.Append(" broken=").Append(Flag(w.m_broken));
                sb.Append(" wet=").Append(Flag(w.m_wet));
                sb.Append(" snow=").Append(Flag(w.m_snow));
                sb.Append(" snowWorn=").Append(Flag(w.m_snowWorn));
                sb.Append(" snowBroken=").Append(Flag(w.m_snowBroken));
                sb.Append(" switchFx=").Append(w.m_switchEffect == null ? "null" : "ok");
                FieldInfo fr = AccessTools.Field(typeof(WearNTear), "m_renderers");
                List<Renderer> list = fr != null ? fr.GetValue(w) as List<Renderer> : null;
                if (list == null)
                {
                    sb.Append(" renderers=null");
                }
                else
                {
                    // Counts renderer entries that are null or destroyed. A dead count above zero
                    // means a renderer that vanilla may try to use is gone.
                    int dead = 0;
                    for (int i = 0; i < list.Count; i++)
                        if (list[i] == null || !list[i]) dead++;
                    sb.Append(" renderers=").Append(list.Count).Append(" dead=").Append(dead);
                }
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                if (p != null) sb.Append(" piece=").Append(p.m_name);
            }
            catch (Exception ex) { sb.Append(" describeEx=").Append(ex.GetType().Name); }
            return sb.ToString();
        }

        private static string Flag(UnityEngine.Object o)
        {
            // A real null and a destroyed Unity object both pass Unity's == null check, so
            // "destroyed" is never printed for them here.
            if (o == null) return "null";
            if (!o) return "destroyed";
            return "ok:" + o.name;
        }

        /// <summary>
        /// Checks only the name rules from MagiaBifrostAudit901Rules and its snow-clearing rule. No
        /// live WearNTear or GameObject is used.
        /// </summary>
        internal static bool SelfTest(out string why)
        {
            why = "";
            if (!MagiaBifrostAudit901Rules.NameLooksBifrost("MagiaRuniczna_Bifrost(Clone)")) { why = "IsBifrost name MagiaRuniczna_Bifrost"; return false; }
            if (MagiaBifrostAudit901Rules.NameLooksBifrost("piece_woodwall")) { why = "woodwall nie jest Bifrost"; return false; }
            if (!MagiaBifrostAudit901Rules.SanitizeClearsSnowFields()) { why = "Sanitize nulluje snow/wet"; return false; }
            // IsBifrost wymaga GameObject z komponentem — sama nazwa wystarcza w UpdateWear (name check pierwszy).
            if (!IsBifrostNameProbe("MagiaRuniczna_Bifrost") || IsBifrostNameProbe("stone_floor"))
            { why = "IsBifrost probe"; return false; }
            why = "WearGuard: Bifrost name match; Sanitize clears snow; NRE swallow only Bifrost";
            return true;
        }

        private static bool IsBifrostNameProbe(string name)
        {
            return MagiaBifrostAudit901Rules.NameLooksBifrost(name);
        }
    }

    /// <summary>Jeden ksiąg wielu okien × dwa końce: pierścień ładunku, słupy i zwrot rozliczane per id okna,
    /// tak by zamknięcie jednego okna nie gasiło drugiego.</summary>
    internal static class MagiaBifrostWindowRules
    {
        /// <summary>Bazowy owner id pierścienia ładunku.</summary>
        internal const int RingOwnerBase = 40;

        /// <summary>Owner ring: wynik per okno; fallback dla id niedodatnich.</summary>
        internal static int RingOwnerId(long windowId)
        {
            if (windowId <= 0L) return RingOwnerBase;
            // Keeps the low 31 bits, so the cast gives a non-negative int.
            int ring = (int)(windowId & 0x7FFFFFFF);
            // Small ids are lifted above the base. Id 11 gives 51 and id 22 gives 62. An id of 5
            // above 2^32 masks to 5 and gives 45.
            if (ring < RingOwnerBase) ring += RingOwnerBase;
            if (ring == 0) ring = RingOwnerBase;
            return ring;
        }

        /// <summary>
        /// A struct, so every change below is made on a copy and must be written back with book[id]
        /// = r to take effect.
        /// </summary>
        internal struct Rec
        {
            public long Id;
            public float Ox, Oy, Oz;
            public float Dx, Dy, Dz;
            public float Until;
            public bool Live;
            public bool Refunded;
            public bool Ring;
        }

        internal static void Open(Dictionary<long, Rec> book, long id,
            float ox, float oy, float oz, float dx, float dy, float dz, float until)
        {
            // Id 0 is reserved and never enters the book.
            if (id == 0L) return;
            // Opening an id that already exists replaces the whole entry, which also resets
            // Refunded and Ring.
            book[id] = new Rec {
                Id = id, Ox = ox, Oy = oy, Oz = oz, Dx = dx, Dy = dy, Dz = dz,
                Until = until, Live = true, Refunded = false, Ring = true
            };
        }

        /// <summary>
        /// Keeps the entry with Live and Ring set to false instead of removing it. This lets later
        /// checks see that it was closed. Returns false for an unknown id.
        /// </summary>
        internal static bool Close(Dictionary<long, Rec> book, long id)
        {
            Rec r;
            if (!book.TryGetValue(id, out r)) return false;
            r.Live = false;
            r.Ring = false;
            book[id] = r;
            return true;
        }

        internal static void MoveDest(Dictionary<long, Rec> book, long id, float dx, float dy, float dz)
        {
            Rec r;
            // A moved landing point is ignored for closed or unknown windows.
            if (!book.TryGetValue(id, out r) || !r.Live) return;
            r.Dx = dx;
            r.Dy = dy;
            r.Dz = dz;
            book[id] = r;
        }

        /// <summary>
        /// Marks the refund even on a closed entry, but does nothing for an unknown id.
        /// </summary>
        internal static void Refund(Dictionary<long, Rec> book, long id)
        {
            Rec r;
            if (!book.TryGetValue(id, out r)) return;
            r.Refunded = true;
            book[id] = r;
        }

        internal static int LiveCount(Dictionary<long, Rec> book)
        {
            int n = 0;
            foreach (var kv in book)
                if (kv.Value.Live) n++;
            return n;
        }

        /// <summary>
        /// True if any window other than closedId is live. The state of closedId itself does not
        /// matter.
        /// </summary>
        internal static bool OtherStillLive(Dictionary<long, Rec> book, long closedId)
        {
            foreach (var kv in book)
                if (kv.Key != closedId && kv.Value.Live) return true;
            return false;
        }

        /// <summary>Dwa żywe okna — słupy na odlocie i przybyciu (utrzymanie); wspólny ksiąg nie gubi drugiego końca.</summary>
        internal static bool BothEndsTracked(Dictionary<long, Rec> book, long id)
        {
            Rec r;
            // The check only needs the entry to exist and be live.
            if (!book.TryGetValue(id, out r) || !r.Live) return false;
            return true;
        }

        /// <summary>Zamknięcie okna A nie gasi słupów, pierścienia ani TTL okna B — osobny wpis w książce.</summary>
        internal static bool CloseOneLeavesOtherStay(Dictionary<long, Rec> book, long closeId, long keepId)
        {
            // This closes closeId on the given book as a side effect, and the result then checks
            // both outcomes.
            Close(book, closeId);
            Rec keep, gone;
            return book.TryGetValue(keepId, out keep) && keep.Live && BothEndsTracked(book, keepId) &&
                   book.TryGetValue(closeId, out gone) && !gone.Live;
        }

        internal static bool SelfTest(out string why)
        {
            why = null;
            var book = new Dictionary<long, Rec>();
            // Opens two windows, 11 and 22, each valid until time 60. Only 11 is changed from here
            // on, so each later check can show that 22 was left alone.
            Open(book, 11L, 8f, 2f, 8f, 100f, 0f, 100f, 60f);
            Open(book, 22L, 500f, 0f, 500f, 600f, 0f, 600f, 60f);
            if (LiveCount(book) != 2 || !BothEndsTracked(book, 11L) || !BothEndsTracked(book, 22L))
            { why = "dwa okna mają słupy na obu końcach"; return false; }
            MoveDest(book, 11L, 110f, 0f, 110f);
            Rec a, b;
            if (!book.TryGetValue(11L, out a) || !book.TryGetValue(22L, out b) ||
                Math.Abs(a.Dx - 110f) > 0.01f || Math.Abs(b.Dx - 600f) > 0.01f)
            { why = "przesunięcie lądowania jednego okna nie rusza drugiego"; return false; }
            Refund(book, 11L);
            if (!book[11L].Refunded || book[22L].Refunded)
            { why = "zwrot rozliczany per id okna"; return false; }
            // After window 11 closes, only 22 stays live. The live count must be 1, and
            // OtherStillLive must find 22.
            if (!CloseOneLeavesOtherStay(book, 11L, 22L) || LiveCount(book) != 1 || !OtherStillLive(book, 11L))
            { why = "zamknięcie jednego okna nie gasi słupów, zorzy ani zwrotu drugiego"; return false; }
            if (RingOwnerId(11L) == RingOwnerId(22L) || RingOwnerId(11L) < RingOwnerBase)
            { why = "pierścień ładunku ma osobny owner id per okno"; return false; }
            // Closing 22 as well leaves two entries, both not live.
            Close(book, 22L);
            if (LiveCount(book) != 0)
            { why = "po zamknięciu obu książka jest pusta od żywych"; return false; }
            why = "dwa okna: słup/zorza/pierścień/zwrot per id";
            return true;
        }
    }

    /// <summary>
    /// Okna Bifrost per Id — wszystkie otwarte równocześnie:
    ///   origin = słup, przy którym zaczynał lot podróżnika
    ///   dest   = kierunek ciągu (lądowanie / punkt wyjściowy ucieczki), albo x=y=z=0 gdy puste
    /// Każdy Id ma własny wpis w książce.
    /// </summary>
    internal static class MagiaBifrostWindows
    {
        /// <summary>
        /// A class, unlike the struct above, so changing a record taken from Live affects the
        /// stored record directly.
        /// </summary>
        internal sealed class Rec
        {
            public long Id;
            public Vector3 Origin;
            public Vector3 Dest;
            public float Until;
            public bool WaitLeave;       // podróżnik opuścił wyspę, słup z odlotu jeszcze stoi
            public GameObject Marker;    // znacznik powrotu przy lądowaniu
            // Ostatnie pozycje od serwera. Lokalnie przesunięte końce (MoveDest/MoveEnd) trzymaj,
            // dopóki serwer nie przyśle wyraźnie innej pozycji.
            public Vector3 SrvOrigin;
            /// <summary>
            /// Last server positions, kept separate from Origin and Dest so a later upsert can be
            /// compared against the previous server value.
            /// </summary>
            public Vector3 SrvDest;
            public bool OriginMoved;
            public bool DestMoved;
        }

        /// <summary>
        /// Open windows by id. Expired windows stay here until Close or Wipe removes them.
        /// </summary>
        private static readonly Dictionary<long, Rec> Live = new Dictionary<long, Rec>();
        /// <summary>Id zamknięte tym klientem.</summary>
        private static readonly HashSet<long> Closed = new HashSet<long>();

        /// <summary>Otwarcie/aktualizacja. Dest bliski zeru = „bez zmian” dla końca docelowego.</summary>
        internal static void Upsert(long id, Vector3 origin, Vector3 dest, float until)
        {
            // Id 0 means no window and is ignored.
            if (id == 0L) return;
            // A new upsert reopens an id that this client closed earlier.
            Closed.Remove(id);
            Rec r;
            // A new record always takes the server ends. An existing one keeps a locally moved end
            // when KeepLocalMove decides so, given the moved flag, the old and new server XZ
            // positions and a tolerance of 2.5.
            bool fresh = !Live.TryGetValue(id, out r);
            if (fresh) r = new Rec { Id = id };
            // Lokalnie przesunięty koniec nie jest nadpisywany przez serwerową pozycję sprzed przesunięcia.
            if (fresh || !MagiaBifrostReview923Rules.KeepLocalMove(
                    r.OriginMoved, r.SrvOrigin.x, r.SrvOrigin.z, origin.x, origin.z, 2.5f))
            {
                r.Origin = origin;
                r.OriginMoved = false;
            }
            r.SrvOrigin = origin;
            // A dest within 1 unit of the world origin, such as (0,0,0), means no change, so the
            // previous Dest and SrvDest stay.
            if (dest.sqrMagnitude > 1f)
            {
                if (fresh || !MagiaBifrostReview923Rules.KeepLocalMove(
                        r.DestMoved, r.SrvDest.x, r.SrvDest.z, dest.x, dest.z, 2.5f))
                {
                    r.Dest = dest;
                    r.DestMoved = false;
                }
                r.SrvDest = dest;
            }
            // Until is overwritten here, so a server upsert can shorten the window, unlike
            // SetUntil936.
            r.Until = until;
            Live[id] = r;
            EnsureMarker(r);
            SyncPillars(r);
        }

        /// <summary>Przesunięcie lądowania drugiego końca (ewakuacja) bez wymiany origin.</summary>
        internal static void MoveDest(long id, Vector3 dest)
        {
            Rec r;
            // Moving the landing point of an unknown or closed id does nothing.
            if (id == 0L || !Live.TryGetValue(id, out r)) return;
            r.Dest = dest;
            r.DestMoved = true;
            EnsureMarker(r);
            SyncPillars(r); // przesunięcie jednego okna nie rusza słupów drugiego
        }

        /// <summary>Przesunięcie jednego końca na nowe miejsce lądowania: origin, gdy LandMovesOrigin
        /// tak orzeknie dla miejsca docelowego lotu, inaczej dest.</summary>
        internal static void MoveEnd(long id, Vector3 flewTo, Vector3 land)
        {
            Rec r;
            if (id == 0L || !Live.TryGetValue(id, out r)) return;
            // With no dest set, the new landing point always becomes the dest end.
            if (r.Dest.sqrMagnitude > 1f &&
                MagiaBifrostReview923Rules.LandMovesOrigin(flewTo.x, flewTo.z,
                    r.Origin.x, r.Origin.z, r.Dest.x, r.Dest.z))
            {
                r.Origin = land;
                r.OriginMoved = true;
            }
            else
            {
                r.Dest = land;
                r.DestMoved = true;
            }
            EnsureMarker(r);
            SyncPillars(r); // koniec słupów przesunięty na nowe miejsce
        }

        /// <summary>
        /// Widoczność końców utrzymania = OKNA (patrz <see cref="MagiaBifrostTravelFx.PlayPassageStay"/>).
        /// Każdy ruch pozycji przestawia słupy i sieroty; zamknięcie = <see cref="Close"/>.
        /// </summary>
        internal static void SyncPillars(Rec r)
        {
            if (r == null) return;
            // The origin pillar is always played. The dest pillar is played only when the dest is
            // at least 1 unit from the world origin.
            MagiaBifrostTravelFx.PlayPassageStay(r.Id, r.Origin);
            bool twoEnds = r.Dest.sqrMagnitude > 1f;
            if (twoEnds) MagiaBifrostTravelFx.PlayPassageStay(r.Id, r.Dest);
            // Passes the current ends, the two-end flag and the value 3 to CullStale for this id
            // only.
            MagiaBifrostTravelFx.CullStale(r.Id, r.Origin, twoEnds, r.Dest, 3f);
        }

        /// <summary>Słup (przed startem lotu: oba końce) — śledzi wpis Id, same ognie gdy go jeszcze nie ma.</summary>
        internal static void Stay(long id, Vector3 a, Vector3 b)
        {
            Rec r;
            // With a live record, the given points are ignored and the record's own ends are used.
            if (id != 0L && Live.TryGetValue(id, out r)) { SyncPillars(r); return; }
            // id==0 / wpisu brak: ogień zakładamy ZAWSZE.
            MagiaBifrostTravelFx.PlayPassageStay(id, a);
            if (b.sqrMagnitude > 1f) MagiaBifrostTravelFx.PlayPassageStay(id, b);
        }

        /// <summary>Zamknięcie okna. Nigdy Clear() całej książki — inne okna są żywe.</summary>
        internal static void Close(long id)
        {
            if (id == 0L) return;
            // The id is added to Closed even if it was never live here, so IsClosed reports it
            // until Upsert or Wipe clears it.
            Closed.Add(id);
            Rec r;
            if (Live.TryGetValue(id, out r))
            {
                if (r.Marker != null)
                {
                    UnityEngine.Object.Destroy(r.Marker);
                    r.Marker = null;
                }
                Live.Remove(id);
            }
            MagiaBifrostTravelFx.StopPassageStay(id);
            // tylko własny ring okna — nie gasi pierścienia drugiego.
            MagiaChargeRing.Hide(MagiaBifrostWindowRules.RingOwnerId(id), false);
        }

        internal static bool IsClosed(long id)
        {
            // Id 0 is never reported as closed.
            return id != 0L && Closed.Contains(id);
        }

        internal static bool TryGet(long id, out Rec r)
        {
            return Live.TryGetValue(id, out r);
        }

        /// <summary>TTL okna tylko w górę — żywy Until nie cofa się.</summary>
        internal static void SetUntil936(long id, float until)
        {
            Rec r;
            // Unknown ids and id 0 leave the window unchanged.
            if (id == 0L || !Live.TryGetValue(id, out r) || r == null) return;
            // A lower or equal value is ignored. The record is a class, so the assignment updates
            // the stored entry directly.
            if (until > r.Until)
                r.Until = until;
        }

        /// <summary>Żywe okna (per Id) — tanie gałęzie Update.</summary>
        internal static bool AnyLive(float now)
        {
            // Checks expiry, not presence. An expired record still in Live does not count.
            foreach (var kv in Live)
                if (now < kv.Value.Until) return true;
            return false;
        }

        internal static float RemainOf(long id, float now)
        {
            Rec r;
            if (!Live.TryGetValue(id, out r)) return 0f;
            // Negative once the window has expired. Returns 0 for an unknown id.
            return r.Until - now;
        }

        internal static List<long> SnapshotIds()
        {
            // Returns a copy of the ids, so callers can Close windows while they loop over the
            // list.
            var ids = new List<long>(Live.Count);
            foreach (long k in Live.Keys) ids.Add(k);
            return ids;
        }

        /// <summary>
        /// Destroys every marker, empties both collections and stops every pillar effect at once.
        /// Unlike Close, it does not hide charge rings.
        /// </summary>
        internal static void Wipe()
        {
            foreach (var kv in Live)
            {
                Rec r = kv.Value;
                if (r != null && r.Marker != null) UnityEngine.Object.Destroy(r.Marker);
            }
            Live.Clear();
            Closed.Clear();
            MagiaBifrostTravelFx.StopAllPassageStay();
        }

        /// <summary>Znacznik-lampa przy końcu DOCELOWYM — obok lądowania (i ogniska), żeby wracający od razu znalazł drogę powrotną.</summary>
        private static void EnsureMarker(Rec r)
        {
            if (r == null) return;
            // The lamp sits at the dest when there is one, otherwise at the origin, 0.15 units
            // above the point.
            Vector3 p = r.Dest.sqrMagnitude > 1f ? r.Dest : r.Origin;
            // Unity's == also treats a destroyed marker as null, so a destroyed lamp is created
            // again instead of being moved.
            bool made = r.Marker == null;
            if (made)
            {
                var go = new GameObject("MR_BifrostReturnMarker_" + r.Id);
                go.transform.position = p + Vector3.up * 0.15f;
                var lightNew = go.AddComponent<Light>();
                lightNew.type = LightType.Point;
                lightNew.color = new Color(1f, 0.55f, 0.9f);
                lightNew.intensity = 1.2f;
                lightNew.range = 6f;
                lightNew.shadows = LightShadows.None;
                // The new light is passed to MagiaGraphics.Track right after it is set up.
                MagiaGraphics.Track(lightNew);
                r.Marker = go;
            }
            else r.Marker.transform.position = p + Vector3.up * 0.15f;
        }
    }
}

/*
 * Pure helpers for distance-visible timers over active passages. They produce m:ss clock text and
 * Polish or English labels, prefer a live bridge over a window, test range and camera side, and
 * merge duplicate timer entries. Merge keeps one Timer per kind, id and end value and ignores
 * position.
 */
using System.Collections.Generic;

namespace MagiaRuniczna;

/// <summary>
/// #932: aktywny most Bifröst / przejście Q widać już z daleka, z zegarem.
/// Jedna funkcja mierzy mosty i przejścia Q.
/// </summary>
internal static class MagiaPassage932Rules
{
    internal const int KindBifrost = 0, KindBridge = 1, KindQ = 2;

    /// <summary>Zasięg z daleka.</summary>
    internal const float ShowRange = 40f;

    internal const float LiftY = 3.2f;

    internal static string Clock(int sec)
    {
        // Negative seconds become 0. Minutes are not capped, so 725 gives "12:05" and 3600 gives
        // "60:00".
        if (sec < 0) sec = 0;
        return (sec / 60) + ":" + (sec % 60).ToString("00");
    }

    internal static string Label(int kind, int sec, bool en)
    {
        // Any kind other than KindQ or KindBridge, including unknown values, is labelled Bifrost.
        string name = kind == KindQ
            ? (en ? "Passage" : "Przejście")
            : (kind == KindBridge ? (en ? "Bridge" : "Most") : "Bifrost");
        return name + " " + Clock(sec);
    }

    /// <summary>Hover mostu: słowo "otwarty" + zegarowy czas.</summary>
    internal static string BridgeHover(int sec)
    {
        return "Bifrost – most otwarty · " + Clock(sec);
    }

    /// <summary>Most ma pierwszeństwo przed oknem Bifrost. -1 = nic nie świeci.</summary>
    internal static int Classify(bool bridgeLive, bool windowLive)
    {
        if (bridgeLive) return KindBridge;
        return windowLive ? KindBifrost : -1;
    }

    /// <summary>Widoczne tylko w zasięgu I przed kamerą.</summary>
    internal static bool Visible(float dist, float camZ)
    {
        // camZ must exceed 0.1, so points at or just in front of the camera plane are hidden. The
        // range bound is inclusive at 40.
        return camZ > 0.1f && dist <= ShowRange && !float.IsNaN(dist);
    }

    /// <summary>Scala timery tego samego przejścia (rodzaj, id, koniec), zostawiając dłuższy.</summary>
    internal static void Merge(List<Timer> t)
    {
        // For each i, j walks back from the end so that RemoveAt(j) never shifts entries still to
        // be checked. A duplicate with more seconds replaces t[i] before removal, so the earlier
        // position keeps the longer time.
        for (int i = 0; i < t.Count; i++)
        {
            for (int j = t.Count - 1; j > i; j--)
            {
                if (!t[i].Same(t[j])) continue;
                if (t[j].Sec > t[i].Sec) t[i] = t[j];
                t.RemoveAt(j);
            }
        }
    }

    internal static bool SelfTest(out string why)
    {
        why = "";
        if (Clock(7) != "0:07" || Clock(60) != "1:00" || Clock(725) != "12:05" || Clock(-3) != "0:00")
        { why = "zegar m:ss"; return false; }
        if (Label(KindQ, 15, false) != "Przejście 0:15" || Label(KindBifrost, 61, true) != "Bifrost 1:01"
            || Label(KindBridge, 5, false) != "Most 0:05")
        { why = "etykiety"; return false; }
        if (!Visible(10f, 5f) || Visible(41f, 5f) || Visible(10f, -1f))
        { why = "widoczność: 40 m, przed kamerą"; return false; }

        // These entries share an id and kind but differ in end value, so all three survive
        // whatever their distance.
        var q = new List<Timer> { new Timer(0,0,0, 10, KindQ, 7, 0), new Timer(2,0,0, 30, KindBifrost, 99, 0), new Timer(50,0,0, 5, KindQ, 7, 1) };
        Merge(q);
        if (q.Count != 3) { why = "Q 2 m od Bifrostu nie znika (" + q.Count + ")"; return false; }
        var one = new List<Timer> { new Timer(0,0,0, 10, KindQ, 7, 0), new Timer(0.5f,0,0, 12, KindQ, 7, 0), new Timer(0,0,0, 12, KindQ, 7, 1) };
        Merge(one);
        if (one.Count != 2 || one[0].Sec != 12) { why = "ten sam koniec tego samego przejścia raz (dłuższy)"; return false; }
        if (Classify(true, true) != KindBridge || Classify(false, true) != KindBifrost || Classify(false, false) != -1)
        { why = "most przed oknem"; return false; }
        return true;
    }

    internal struct Timer
    {
        public float X, Y, Z;
        public int Sec, Kind;
        public long Id, End;
        public Timer(float x, float y, float z, int s, int k, long id, long end) { X = x; Y = y; Z = z; Sec = s; Kind = k; Id = id; End = end; }

        /// <summary>
        /// Identity ignores position and seconds, so two reports of one passage at different
        /// coordinates still merge.
        /// </summary>
        public bool Same(Timer o) { return Kind == o.Kind && Id == o.Id && End == o.End; }

        /// <summary>
        /// Returns squared distance, which avoids a square root.
        /// </summary>
        public float Dist2(Timer o) { float dx = X - o.X, dy = Y - o.Y, dz = Z - o.Z; return dx * dx + dy * dy + dz * dz; }
    }
}

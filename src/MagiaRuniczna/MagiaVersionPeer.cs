/*
 * Exchanges version announcements between players over MagiaPeerFx. Tick registers OnHello once
 * and schedules Send when the local player changes or a new player appears. It also scans the
 * players once a second to note any who never announced. Send writes the version, name and MD5 in
 * that order, and OnHello reads them in the same order. OnHello then logs a verdict from
 * MagiaVersionInfo and shows an on-screen warning on a mismatch. All per-player state resets
 * whenever the local player object changes.
 */
using System;
using System.Collections.Generic;

namespace MagiaRuniczna;

// Version check between players: each client announces its version, name and DLL MD5; a player who stays
// silent for more than SilentAfter seconds is noted once in the log.
internal static class MagiaVersionPeer
{
    internal const float SilentAfter = 30f;
    /// <summary>
    /// The same literal appears in the startup info line in MagiaVersionLog.
    /// </summary>
    private const string MyVersion = "0.42.218";

    private static bool s_reg;
    private static float s_nextScan;
    private static Player s_local;
    /// <summary>
    /// A negative value means no announcement is pending.
    /// </summary>
    private static float s_sendAt = -1f;
    private static readonly Dictionary<long, float> s_firstSeen = new Dictionary<long, float>();
    /// <summary>
    /// Maps a player id to the last "version|md5" key heard from that player, so repeated
    /// announcements can be dropped.
    /// </summary>
    private static readonly Dictionary<long, string> s_heard = new Dictionary<long, string>();
    private static readonly HashSet<long> s_silentNoted = new HashSet<long>();

    internal static bool Mismatch(string mine, string theirs)
    {
        return !string.Equals((mine ?? "").Trim(), (theirs ?? "").Trim(), StringComparison.Ordinal);
    }

    internal static string Line(string name, string ver)
    {
        return "Gracz " + (string.IsNullOrEmpty(name) ? "?" : name) + " ma MagiaRuniczna " + (string.IsNullOrEmpty(ver) ? "?" : ver);
    }

    internal static string Warn(string name, string ver, string mine)
    {
        return "MagiaRuniczna: " + (string.IsNullOrEmpty(name) ? "?" : name) + " ma " + ver + ", Ty " + mine + " – zaktualizujcie";
    }

    // Announces our version shortly after a new local player or a newly seen player, and scans once a second for silent players.
    internal static void Tick(Player local)
    {
        if (!s_reg)
        {
            MagiaPeerFx.Register(MagiaPeerFx.Kind.Version, new Action<Player, ZPackage>(OnHello));
            s_reg = true;
        }
        // A new local player, or a change to none, clears the per-session tables and delays the
        // first announcement by 3 seconds.
        if ((UnityEngine.Object)local != (UnityEngine.Object)s_local)
        {
            s_local = local;
            s_firstSeen.Clear();
            s_heard.Clear();
            s_silentNoted.Clear();
            s_sendAt = UnityEngine.Time.time + 3f;
        }
        if (s_sendAt > 0f && UnityEngine.Time.time >= s_sendAt)
        {
            s_sendAt = -1f;
            Send(local);
        }
        if (UnityEngine.Time.time < s_nextScan) return;
        s_nextScan = UnityEngine.Time.time + 1f;
        try
        {
            foreach (Player other in Player.GetAllPlayers())
            {
                if ((UnityEngine.Object)other == null || (UnityEngine.Object)other == (UnityEngine.Object)local) continue;
                long pid = other.GetPlayerID();
                if (pid == 0L) continue;
                if (!s_firstSeen.ContainsKey(pid))
                {
                    s_firstSeen[pid] = UnityEngine.Time.time;
                    // A send is scheduled only when none is pending, so several players appearing
                    // together share one announcement 2 seconds later.
                    if (s_sendAt < 0f) s_sendAt = UnityEngine.Time.time + 2f;
                }
                else if (!s_heard.ContainsKey(pid) && !s_silentNoted.Contains(pid) && UnityEngine.Time.time - s_firstSeen[pid] > SilentAfter)
                {
                    // The id is recorded before the warning, so each silent player is noted once.
                    // This happens only after SilentAfter seconds from first sighting with no
                    // announcement heard.
                    s_silentNoted.Add(pid);
                    MagiaRunicznaPlugin.Log.LogWarning("Gracz " + other.GetPlayerName() + " nie ogłosił wersji MagiaRuniczna (starsza niż 0.37.14 albo bez moda)");
                }
            }
        }
        catch (Exception e) { MagiaLog.Site("MagiaVersionPeer.Tick", e); }
    }

    private static void Send(Player local)
    {
        if ((UnityEngine.Object)local == null) return;
        ZPackage pkg = MagiaPeerFx.Begin(MagiaPeerFx.Kind.Version);
        pkg.Write(MyVersion);
        pkg.Write(local.GetPlayerName() ?? "");
        pkg.Write(MagiaVersionLog.LoadedMd5 ?? "");
        MagiaPeerFx.Send(local, pkg);
    }

    private static void OnHello(Player from, ZPackage pkg)
    {
        string ver = pkg.ReadString();
        string name = pkg.ReadString();
        // The MD5 field is read only if bytes remain. An announcement without it gives "", which
        // at the same version yields the "MD5 nieznany" verdict.
        string md5 = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
        long pid = (UnityEngine.Object)from != null ? from.GetPlayerID() : 0L;
        if (string.IsNullOrEmpty(name) && (UnityEngine.Object)from != null)
            name = from.GetPlayerName();
        string key = ver + "|" + md5;
        string seen;
        // A repeat of the same version and MD5 from the same player is ignored, while a change is
        // logged again.
        if (s_heard.TryGetValue(pid, out seen) && seen == key) return;
        s_heard[pid] = key;
        string verdict = MagiaVersionInfo.Verdict(MyVersion, MagiaVersionLog.LoadedMd5, ver, md5);
        string line = MagiaVersionInfo.PeerLine(name, ver, md5, MyVersion, MagiaVersionLog.LoadedMd5);
        if (verdict == "niezgodny")
            MagiaRunicznaPlugin.Log.LogWarning(line);
        else
            MagiaRunicznaPlugin.Log.LogInfo(line);
        // Mismatch and Verdict compare versions the same way, so a version mismatch always yields
        // "niezgodny". This therefore returns exactly when the verdict is not "niezgodny".
        if (!Mismatch(MyVersion, ver) && verdict != "niezgodny") return;
        try
        {
            // A differing version gets the update warning, and an equal version with a differing
            // MD5 gets the different-file message.
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                Mismatch(MyVersion, ver)
                    ? Warn(name, ver, MyVersion)
                    : "Gracz " + name + " ma inny plik Magii Runicznej przy tej samej wersji. Sprawdźcie aktualizację.",
                0, null, false, true);
        }
        catch (Exception e) { MagiaLog.Site("MagiaVersionPeer.Warn", e); }
    }
}

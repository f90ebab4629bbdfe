/*
 * Exchanges mod version announcements with other players and reports mismatches. Tick must be
 * called repeatedly with the local player. On its first call it registers OnHello for Version peer
 * messages, and whenever the local player changes it clears all per-peer tables and schedules a
 * broadcast 3 seconds later. A once-per-second scan records when each other player is first seen,
 * schedules a send if none is pending, and warns once about players still unheard after
 * SilentAfter seconds. OnHello drops repeated announcements, logs the verdict, and shows a center
 * message when the version or file differs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MagiaRuniczna
{
    static class MagiaVersionPeer
    {
        const string Version = "0.40.624";
        internal const float SilentAfter = 30f;

        static bool reg;
	        /// <summary>
	        /// sendAt is negative when no send is pending; otherwise it holds the Time.time at
	        /// which Send fires. nextScan throttles the player scan to once per second.
	        /// </summary>
	        static float sendAt = -1f, nextScan;
	        static Player local;
	        /// <summary>
	        /// Keyed by player ID. heard keeps the last "version|md5" per sender, and silentNoted
	        /// makes the silent warning fire once per player.
	        /// </summary>
	        static readonly Dictionary<long, float> firstSeen = new Dictionary<long, float>();
        static readonly Dictionary<long, string> heard = new Dictionary<long, string>();
        static readonly HashSet<long> silentNoted = new HashSet<long>();

        static void ResetPeerState()
        {
            firstSeen.Clear();
            heard.Clear();
            silentNoted.Clear();
            sendAt = Time.time + 3f;
        }

        internal static void Tick(Player local)
        {
            if (!reg)
            {
                MagiaPeerFx.Register(MagiaPeerFx.Kind.Version, OnHello);
                reg = true;
            }
	            if (local != MagiaVersionPeer.local)
	            {
	                // новый Player: сбросить состояние пиров и запланировать отправку версии
	                MagiaVersionPeer.local = local;
	                ResetPeerState();
	            }
            // sendAt is reset before sending, so each scheduled send fires once.
            if (sendAt > 0 && Time.time >= sendAt) { sendAt = -1f; Send(local); }
            if (Time.time < nextScan) return;
	            nextScan = Time.time + 1f;
            try
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    // Skips the local player and players whose ID is still 0.
                    if (player == null || player == local || player.GetPlayerID() == 0L) continue;
                    long id = player.GetPlayerID();
	                    if (!firstSeen.ContainsKey(id))
	                    {
	                        firstSeen[id] = Time.time;
	                        // новый игрок рядом: запланировать отправку версии
	                        if (sendAt < 0f) sendAt = Time.time + 2f;
	                    }
	                    else if (!heard.ContainsKey(id) && !silentNoted.Contains(id)
	                        && Time.time - firstSeen[id] > SilentAfter)
                    {
                        // Example: a player first seen at t=10 who never announces is warned about
                        // at the first scan after t=40.
                        silentNoted.Add(id);
                        MagiaRunicznaPlugin.Log.LogWarning(
                            $"Gracz {player.GetPlayerName()} nie ogłosił wersji MagiaRuniczna (starsza niż 0.37.14 albo bez moda)");
                    }
                }
            }
            catch (Exception e) { MagiaLog.Site("MagiaVersionPeer.Tick", e); }
        }

        static void Send(Player local)
        {
            if (local == null) return;
            ZPackage p = MagiaPeerFx.Begin(MagiaPeerFx.Kind.Version);
            p.Write(Version);
            p.Write(local.GetPlayerName() ?? "");
            p.Write(MagiaVersionLog.LoadedMd5 ?? "");
            MagiaPeerFx.Send(local, p);
        }

        static void OnHello(Player from, ZPackage pkg)
        {
            string version = pkg.ReadString();
            string name = pkg.ReadString();
            // The md5 is read only if bytes remain, so a packet with just version and name still
            // parses and gets an empty md5.
            string md5 = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "";
            // Senders without a Player share key 0.
            long key = from != null ? from.GetPlayerID() : 0;
            if (string.IsNullOrEmpty(name) && from != null) name = from.GetPlayerName();
            // тот же Hello от того же игрока обрабатываем только один раз
            string answered;
            string skey = version + "|" + md5;
            // The same version and md5 from the same key is ignored. A changed md5 replaces the
            // entry and is handled again.
            if (heard.TryGetValue(key, out answered) && answered == skey) return;
            heard[key] = skey;

            string verdict = MagiaVersionInfo.Verdict(Version, MagiaVersionLog.LoadedMd5, version, md5);
            string msg = MagiaVersionInfo.PeerLine(name, version, md5, Version, MagiaVersionLog.LoadedMd5);
            if (verdict == "niezgodny")
                MagiaRunicznaPlugin.Log.LogWarning(msg);
            else
                MagiaRunicznaPlugin.Log.LogInfo(msg);

            // A center message appears only when the trimmed version strings differ or the verdict
            // is "niezgodny". The same version with a different file gets the second text.
            if (!Mismatch(Version, version) && verdict != "niezgodny") return;
            try
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    Mismatch(Version, version) ? Warn(name, version, Version)
                        : $"Gracz {name} ma inny plik Magii Runicznej przy tej samej wersji. Sprawdźcie aktualizację.", 0, null, false, true);
            }
            catch (Exception e) { MagiaLog.Site("MagiaVersionPeer.Warn", e); }
        }

        internal static bool Mismatch(string mine, string theirs)
        {
            // Null counts as empty and both sides are trimmed before an ordinal compare, so
            // "0.40.624 " matches "0.40.624".
            return !string.Equals((mine ?? "").Trim(), (theirs ?? "").Trim(), StringComparison.Ordinal);
        }

        internal static string Line(string name, string ver)
        {
            // Both an empty name and an empty version are shown as "?".
            return "Gracz " + (string.IsNullOrEmpty(name) ? "?" : name)
                + " ma MagiaRuniczna " + (string.IsNullOrEmpty(ver) ? "?" : ver);
        }

        internal static string Warn(string name, string ver, string mine)
        {
            // Only the name falls back to "?". The version strings are inserted as given.
            return "MagiaRuniczna: " + (string.IsNullOrEmpty(name) ? "?" : name)
                + " ma " + ver + ", Ty " + mine + " – zaktualizujcie";
        }
    }
}

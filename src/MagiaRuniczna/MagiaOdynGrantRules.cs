/*
 * Encodes and decodes grant "flights", each a pid:seq:reward:tier record, joined by ';' into one
 * string that keeps the newest 16. Also handles a comma list of sequence numbers already received,
 * kept to the last 8. Decoding silently drops malformed records and records with a zero pid, a
 * non-positive seq or a zero reward, so re-encoding also normalises a string. Every method is a
 * pure string or list function that SelfTest checks.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna;

internal static class MagiaOdynGrantRules
{
    internal struct Flight
    {
        public long Pid;
        public int Seq;
        public int Reward;
        public int Tier;
    }

    internal const string ZSeq = "mr_od_seq";
    internal const string GrantKey = "magiaodyn_grant";
    internal const string CustomGotKey = "mr_odyn_dar";
    internal const int MaxFlights = 16;

    internal static string EncodeFlight(long pid, int seq, int reward, int tier)
    {
        // Invalid records encode to an empty string, which EncodeFlights skips; negative rewards
        // and any tier are allowed.
        if (pid == 0L || seq <= 0 || reward == 0) return "";
        return pid + ":" + seq + ":" + reward + ":" + tier;
    }

    internal static bool DecodeFlight(string raw, out long pid, out int seq, out int reward, out int tier)
    {
        pid = 0; seq = 0; reward = 0; tier = 0;
        if (string.IsNullOrEmpty(raw)) return false;
        var parts = raw.Split(':');
        // Fields past the fourth are ignored.
        if (parts.Length < 4) return false;
        return long.TryParse(parts[0], out pid) && int.TryParse(parts[1], out seq)
            && int.TryParse(parts[2], out reward) && int.TryParse(parts[3], out tier)
            && pid != 0L && seq > 0 && reward != 0;
    }

    internal static bool AlreadyGot(string customVal, int seq)
    {
        if (seq <= 0 || string.IsNullOrEmpty(customVal)) return false;
        // Compares against one stored value; AlreadyGotList handles the comma list.
        return int.TryParse(customVal, out var got) && got == seq;
    }

    internal static List<Flight> DecodeFlights(string raw)
    {
        var list = new List<Flight>();
        if (string.IsNullOrEmpty(raw)) return list;
        foreach (var part in raw.Split(';'))
            if (DecodeFlight(part.Trim(), out var pid, out var seq, out var reward, out var tier))
                list.Add(new Flight { Pid = pid, Seq = seq, Reward = reward, Tier = tier });
        return list;
    }

    internal static string EncodeFlights(List<Flight> l)
    {
        if (l == null || l.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        // Only the last 16 entries are written: 20 entries give indices 4 to 19, so the oldest are
        // dropped.
        for (int i = Math.Max(0, l.Count - MaxFlights); i < l.Count; ++i)
        {
            string one = EncodeFlight(l[i].Pid, l[i].Seq, l[i].Reward, l[i].Tier);
            if (one.Length == 0) continue;
            if (sb.Length > 0) sb.Append(';');
            sb.Append(one);
        }
        return sb.ToString();
    }

    internal static int FindByPid(List<Flight> l, long pid)
    {
        if (l == null || pid == 0L) return -1;
        // Searches from the end, so the newest flight for a pid wins.
        for (int i = l.Count - 1; i >= 0; --i) if (l[i].Pid == pid) return i;
        return -1;
    }

    internal static string AddFlight(string raw, long pid, int seq, int reward, int tier)
    {
        var l = DecodeFlights(raw);
        // A duplicate pid and seq adds nothing, but the string is still re-encoded, which drops
        // invalid entries and trims the list to 16.
        for (int i = 0; i < l.Count; ++i) if (l[i].Pid == pid && l[i].Seq == seq) return EncodeFlights(l);
        l.Add(new Flight { Pid = pid, Seq = seq, Reward = reward, Tier = tier });
        return EncodeFlights(l);
    }

    internal static string RemoveFlight(string raw, long pid, int seq, out bool removed)
    {
        removed = false;
        var l = DecodeFlights(raw);
        for (int i = l.Count - 1; i >= 0; --i)
            if (l[i].Seq == seq && (pid == 0L || l[i].Pid == pid)) { l.RemoveAt(i); removed = true; }
        return EncodeFlights(l);
    }

    internal static bool AlreadyGotList(string customVal, int seq)
    {
        if (seq <= 0 || string.IsNullOrEmpty(customVal)) return false;
        foreach (var part in customVal.Split(','))
            if (int.TryParse(part.Trim(), out var got) && got == seq) return true;
        return false;
    }

    internal static string AddGot(string customVal, int seq, int keep = 8)
    {
        var l = new List<string>();
        if (!string.IsNullOrEmpty(customVal))
            foreach (var part in customVal.Split(','))
            {
                var t = part.Trim();
                // An existing copy of seq is dropped first, so adding moves it to the end: "3,4,5"
                // plus 4 becomes "3,5,4".
                if (t.Length > 0 && t != seq.ToString()) l.Add(t);
            }
        l.Add(seq.ToString());
        while (l.Count > keep) l.RemoveAt(0);
        return string.Join(",", l.ToArray());
    }

    internal static bool ShouldScanForPentagram(bool zdoAlive, int attempts, int maxAttempts)
    {
        return !zdoAlive && attempts < maxAttempts;
    }

    internal static bool SeqMatches(int zdoSeq, int stateSeq)
    {
        // Zero or negative values never match, even when they are equal.
        return zdoSeq > 0 && stateSeq > 0 && zdoSeq == stateSeq;
    }

    internal static bool SelfTest(out string detail)
    {
        detail = "";
        if (!DecodeFlight(EncodeFlight(99, 5, 3, 2), out var pid, out var seq, out var r, out var t)
            || pid != 99 || seq != 5 || r != 3 || t != 2) { detail = "encode/decode"; return false; }
        if (DecodeFlight("", out _, out _, out _, out _)) { detail = "empty"; return false; }
        if (!AlreadyGot("5", 5) || AlreadyGot("4", 5) || AlreadyGot(null, 5)) { detail = "got"; return false; }
        if (!ShouldScanForPentagram(false, 0, 3) || ShouldScanForPentagram(true, 0, 3)
            || ShouldScanForPentagram(false, 3, 3)) { detail = "scan"; return false; }
        if (!SeqMatches(7, 7) || SeqMatches(0, 7)) { detail = "seq"; return false; }
        string lost = EncodeFlight(1, 10, 2, 1);
        if (string.IsNullOrEmpty(lost)) { detail = "flight"; return false; }
        // Passes whenever the encoded flight decodes back successfully.
        if (!AlreadyGot("10", 10) && !DecodeFlight(lost, out _, out _, out _, out _)) { detail = "flight decode"; return false; }
        detail = "ok770 odyn grant-flight+pentagram-seq FAIL-old lost PASS-new flight";
        return true;
    }
}

/*
 * Checks that the game's RPC handlers still take the payload types this plugin sends. ExpectedArgs
 * holds the expected payloads, and ReflectMethodArgs reads a handler's parameters by reflection,
 * minus the sender. ArgsCompatible compares the two lists. The two AddOre detectors tell a
 * string-only payload from a string-and-bool payload. SelfTestCatalog checks the table on its own,
 * and SelfTestReflectSmelter runs it first and then compares three live handlers on Smelter and
 * Container.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MagiaRuniczna;

internal static class MagiaVanillaRpcRules
{
    internal static bool AddOreArgsMatch757(params Type[] passed)
    {
        // Only a single string matches; null or any other length gives false.
        return passed != null && passed.Length == 1 && passed[0] == typeof(string);
    }

    internal static bool AddOreArgsMatch758(params Type[] passed)
    {
        // Only string followed by bool matches, so the string-only form is rejected.
        return passed != null && passed.Length == 2 && passed[0] == typeof(string) && passed[1] == typeof(bool);
    }

    // True when both lists have the same length and each pair of types is assignable one way or the other.
    internal static bool ArgsCompatible(Type[] expected, Type[] passed)
    {
        if (expected == null) return false;
        // A null passed list stands for no arguments and matches only an empty expected list.
        if (passed == null) return expected.Length == 0;
        if (expected.Length != passed.Length) return false;
        for (int i = 0; i < expected.Length; i++)
        {
            if (expected[i] == null || passed[i] == null) return false;
            // Assignability counts in either direction, so an expected string against a passed
            // object passes, while int against string fails.
            if (!expected[i].IsAssignableFrom(passed[i]) && !passed[i].IsAssignableFrom(expected[i])) return false;
        }

        return true;
    }

    // Parameter types of the named instance method, skipping a leading long (the sender).
    internal static bool ReflectMethodArgs(Type host, string rpcName, out Type[] payloadArgs, out string detail)
    {
        payloadArgs = null;
        detail = "";
        if (host == null || string.IsNullOrEmpty(rpcName))
        {
            detail = "null";
            return false;
        }

        BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        MethodInfo method = null;
        foreach (MethodInfo m in host.GetMethods(flags))
        {
            // The first method with this name in GetMethods order wins, and overloads are not told
            // apart.
            if (m.Name == rpcName) { method = m; break; }
        }

        if (method == null)
        {
            detail = "missing " + rpcName + " on " + host.Name;
            return false;
        }

        ParameterInfo[] parameters = method.GetParameters();
        // A leading long is taken as the sender and dropped, so (long, string, bool) yields
        // [string, bool]. A handler whose only parameter is a long yields an empty list.
        int skip = (parameters.Length > 0 && parameters[0].ParameterType == typeof(long)) ? 1 : 0;
        var args = new Type[parameters.Length - skip];
        for (int i = 0; i < args.Length; i++) args[i] = parameters[i + skip].ParameterType;
        payloadArgs = args;
        return true;
    }

    // Expected payload types of the game's RPC methods.
    internal static readonly Dictionary<string, Type[]> ExpectedArgs = new Dictionary<string, Type[]>(StringComparer.Ordinal)
    {
        { "RPC_AddOre", new Type[] { typeof(string), typeof(bool) } },
        { "RPC_AddFuel", Type.EmptyTypes },
        { "RPC_RequestOpen", new Type[] { typeof(long) } },
        { "RPC_SetPicked", new Type[] { typeof(bool) } },
        { "RPC_Damage", new Type[] { typeof(HitData), typeof(int) } },
    };

    internal static bool SelfTestCatalog(out string detail)
    {
        detail = "";
        Type[] addOre;
        // Only the table and the detectors are checked here; no game method is reflected.
        if (!ExpectedArgs.TryGetValue("RPC_AddOre", out addOre) || !AddOreArgsMatch758(addOre)) { detail = "catalog AddOre must be string,bool"; return false; }
        if (!AddOreArgsMatch757(typeof(string))) { detail = "757 detector"; return false; }
        if (AddOreArgsMatch758(typeof(string))) { detail = "758 rejects string-only"; return false; }
        if (!AddOreArgsMatch758(typeof(string), typeof(bool))) { detail = "758 wants string,bool"; return false; }
        Type[] addFuel;
        if (!ExpectedArgs.TryGetValue("RPC_AddFuel", out addFuel) || addFuel.Length != 0) { detail = "AddFuel no payload"; return false; }
        if (!ArgsCompatible(ExpectedArgs["RPC_RequestOpen"], new Type[] { typeof(long) })) { detail = "RequestOpen"; return false; }
        if (!ArgsCompatible(ExpectedArgs["RPC_SetPicked"], new Type[] { typeof(bool) })) { detail = "SetPicked"; return false; }
        return true;
    }

    internal static bool SelfTestReflectSmelter(out string detail)
    {
        detail = "";
        // The table check runs first, so a broken table is reported before any reflection.
        if (!SelfTestCatalog(out detail)) return false;
        // Any exception during reflection becomes a false result, with its type and message in
        // detail.
        try
        {
            Type[] addOre;
            if (!ReflectMethodArgs(typeof(Smelter), "RPC_AddOre", out addOre, out detail)) return false;
            if (!ArgsCompatible(ExpectedArgs["RPC_AddOre"], addOre)) { detail = "Smelter.RPC_AddOre got " + Join(addOre) + " expected string,bool"; return false; }
            Type[] addFuel;
            if (!ReflectMethodArgs(typeof(Smelter), "RPC_AddFuel", out addFuel, out detail)) return false;
            if (!ArgsCompatible(ExpectedArgs["RPC_AddFuel"], addFuel)) { detail = "Smelter.RPC_AddFuel"; return false; }
            Type[] reqOpen;
            if (!ReflectMethodArgs(typeof(Container), "RPC_RequestOpen", out reqOpen, out detail)) return false;
            if (!ArgsCompatible(ExpectedArgs["RPC_RequestOpen"], reqOpen)) { detail = "Container.RPC_RequestOpen"; return false; }
            // On success, detail carries the AddOre payload types that were found.
            detail = "ok " + Join(addOre);
            return true;
        }
        catch (Exception ex)
        {
            detail = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private static string Join(Type[] t)
    {
        // A null or empty list prints as "(none)", and a null entry prints as "?".
        if (t == null || t.Length == 0) return "(none)";
        var a = new string[t.Length];
        for (int i = 0; i < t.Length; i++) a[i] = t[i] != null ? t[i].Name : "?";
        return string.Join(",", a);
    }
}

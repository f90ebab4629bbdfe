// Replacement for the Jotunn library: Jotunn.Utils - the NetworkCompatibility and SynchronizationMode
// attributes with their enums, and ModRegistry (which plug-in is calling).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod, ClientMustHaveMod }
    /// <summary>
    /// Jotunn's VersionStrictness also has Major, between None and Minor, so Minor and Patch carry
    /// other numbers here than in the library.
    /// </summary>
    public enum VersionStrictness { None, Minor, Patch }
    /// <summary>
    /// Jotunn also declares IfOnServer, as its first value, which this stub lacks.
    /// </summary>
    public enum AdminOnlyStrictness { Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; set; }
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) { EnforceAdminOnly = enforceAdminOnly; }
    }

    internal static class ModRegistry
    {

        // The plug-in whose code called into the library: the first caller outside this assembly, mapped
        // to the plug-in of its assembly whose namespace is the closest match.
        internal static BepInPlugin CallingPlugin()
        {
            Assembly own = typeof(ModRegistry).Assembly;
            foreach (StackFrame f in new StackTrace(1, false).GetFrames() ?? Array.Empty<StackFrame>())
            {
                Type t = f.GetMethod()?.DeclaringType;
                if (t == null || t.Assembly == own || t.Assembly == typeof(object).Assembly || t.Assembly == typeof(HarmonyLib.Harmony).Assembly) continue;
                return PluginOf(t);
            }
            return null;
        }

        private static BepInPlugin PluginOf(Type caller)
        {
            while (caller.DeclaringType != null) caller = caller.DeclaringType;
            string ns = caller.Namespace ?? "";
            BepInPlugin best = null;
            int bestLen = -1;
            foreach (PluginInfo pi in Chainloader.PluginInfos.Values)
            {
                Type pt = pi.Instance != null ? pi.Instance.GetType() : null;
                if (pt == null || pt.Assembly != caller.Assembly || pi.Metadata == null) continue;
                if (pt == caller) return pi.Metadata;
                string pns = pt.Namespace ?? "";
                int len = ns == pns || ns.StartsWith(pns + ".", StringComparison.Ordinal) ? pns.Length : -1;
                if (len > bestLen || best == null) { if (len > bestLen) bestLen = len; best = pi.Metadata; }
            }
            if (best != null) return best;
            foreach (Type t in SafeTypes(caller.Assembly))
            {
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                if (meta != null && (t.Namespace ?? "") == ns) return meta;
            }
            return null;
        }

        private static Type[] SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return Array.FindAll(e.Types, t => t != null); }
        }
    }
}

namespace Jotunn.Extensions
{
    // The namespace the callers import (none of its extension methods is called).
    public static class GameObjectExtension
    {
    }
}

namespace Jotunn.GUI
{
    // The callers name it in a using alias only.
    public static class GUIUtils
    {
    }
}

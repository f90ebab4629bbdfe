using System;
using System.Reflection;

namespace MagiaRuniczna
{
    /// <summary>Testy dymne: czy typ ma składową o tej nazwie (publiczną lub nie, statyczną lub nie).</summary>
    internal static class SmokeMember
    {
        internal static bool Has(Type t, string name)
        {
            if (t == null || string.IsNullOrEmpty(name)) return false;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
            try { return t.GetMember(name, all).Length > 0; }
            catch (AmbiguousMatchException) { return true; }
        }
    }
}

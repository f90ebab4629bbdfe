/*
 * Searches every assembly loaded in the current AppDomain for a type with this exact full name and
 * returns the first match. Empty input, no match or a failure gives null, and errors are logged
 * through MagiaLog.Site, not thrown.
 */
using System;
using System.Reflection;

namespace MagiaRuniczna
{
    // Ciche wyszukiwanie typu po pełnej nazwie we wszystkich załadowanych zestawach.
    internal static class MagiaQuietType966
    {
        internal static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = null;
                    try { t = a.GetType(fullName, false); } catch (Exception ex) { MagiaLog.Site("MagiaQuietType966#L17", ex); t = null; }
                    if (t != null) return t;
                }
            }
            catch (Exception ex) { MagiaLog.Site("QuietType966 " + fullName, ex); }
            return null;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MagiaRuniczna.WspolneSkrzynie
{
    /// <summary>Dostęp do prywatnych pól i metod gry: widok sieci, ZDO i sprawdzenie rygla skrzyni.</summary>
    public static class P
    {
        private static readonly Dictionary<Type, FieldInfo> s_nview = new Dictionary<Type, FieldInfo>();
        private static readonly MethodInfo s_checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });

        /// <summary>The m_nview field of a Container or a Humanoid; null when the type has none.</summary>
        public static ZNetView Nview(Component c)
        {
            if (c == null) return null;
            Type t = c.GetType();
            if (!s_nview.TryGetValue(t, out FieldInfo f)) s_nview[t] = f = AccessTools.Field(t, "m_nview");
            return f?.GetValue(c) as ZNetView;
        }

        public static ZDO Zdo(ZNetView nview) => nview != null && nview.IsValid() ? nview.GetZDO() : null;

        /// <summary>The chest's own lock check for this player.</summary>
        public static bool CheckAccess(Container c, long playerId) =>
            s_checkAccess == null || (bool)s_checkAccess.Invoke(c, new object[] { playerId });
    }

    /// <summary>Odczyt pól innych modów po nazwie (rozszerzone ekwipunki).</summary>
    public static class ReflectionHelper
    {
        public static bool IsType(object o, string typeName) => o != null && o.GetType().Name == typeName;
        public static bool HasField(object o, string field) => o != null && AccessTools.Field(o.GetType(), field) != null;
        public static T GetField<T>(object o, string field) => (T)AccessTools.Field(o.GetType(), field).GetValue(o);
    }
}

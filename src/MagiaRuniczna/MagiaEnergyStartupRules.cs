/*
 * Formats one startup log line with the energy scope, the saturation and burden flags as tak/nie,
 * and each named key with its tak/nie value.
 */
using System;
using System.Text;

namespace MagiaRuniczna
{
    internal static class MagiaEnergyStartupRules
    {
        internal static string Yn(bool v) { return v ? "tak" : "nie"; }
        internal static string Line(int scope, bool satScope, bool burdenScope, string[] names, bool[] values)
        {
            var sb = new StringBuilder();
            sb.Append("Energia (start): zakres=").Append(scope)
              .Append("; nasycanie=").Append(Yn(satScope))
              .Append("; obciazenia=").Append(Yn(burdenScope))
              .Append("; klucze: ");
            // Pairs names with values by index up to the shorter array. A null array gives an
            // empty key list instead of an exception.
            var n = names == null || values == null ? 0 : Math.Min(names.Length, values.Length);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(names[i]).Append('=').Append(Yn(values[i]));
            }
            return sb.ToString();
        }
    }
}

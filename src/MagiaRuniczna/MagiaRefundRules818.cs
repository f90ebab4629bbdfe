/*
 * Counts how many of n requests were not added. For example, n = 5 and added = 2 gives 3, and any
 * result is clamped to 0 … n.
 */
using System;

namespace MagiaRuniczna;

internal static class MagiaRefundRules818 {
    internal static int Missing(int n, int added) {
        return n <= 0 ? 0 : Math.Max(0, Math.Min(n, n - Math.Max(0, added)));
    }
}

/*
 * Wraps ConditionalWeakTable.GetValue as TryAdd. The callback creates and stores a value only when
 * the key has no entry, and an existing entry is kept unchanged.
 */
using System.Runtime.CompilerServices;

// ReSharper disable CheckNamespace
namespace MagiaRuniczna.WspolneSkrzynie
{
    public static class ConditionalWeakTableExtension
    {
        public static void TryAdd<TKey, TValue>(
            this ConditionalWeakTable<TKey, TValue> table, TKey key,
            ConditionalWeakTable<TKey, TValue>.CreateValueCallback createCallback)
            where TKey : class
            where TValue : class =>
            table.GetValue(key, createCallback);
    }
}

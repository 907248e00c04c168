/*
 * Adds a first-match lookup to enumerables that tolerates nulls. A null source, a null predicate
 * or no element passing the predicate yields the default of T instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Updater.Extensions;

internal static class EnumerableEx
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static T FirstOrDefaultEnumerable<T>(this IEnumerable<T> source, Func<T, bool> predicate)
    {
        if (source == null || predicate == null)
            return default;

        using IEnumerator<T> e = source.GetEnumerator();
        while (e.MoveNext())
        {
            T x = e.Current;
            if (!predicate(x))
                continue;

            return x;
        }

        return default;
    }
}

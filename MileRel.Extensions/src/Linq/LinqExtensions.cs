/*
 * Provides a left outer join for any two sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS0618 // Type or member is obsolete
namespace MileRel.Extensions.Linq
{
    public static class LinqExtensions
    {
        public static IEnumerable<TResult> LeftOuterJoin<TOuter, TInner, TKey, TResult>(this IEnumerable<TOuter> outer, IEnumerable<TInner> inner,
            Func<TOuter, TKey> outerKeySelector, Func<TInner, TKey> innerKeySelector,
            Func<TOuter, TInner, TResult> resultSelector)
        {
            // Every outer item appears: one result per matching inner item, or a single result
            // with default(TInner) when none match, keeping outer order.
            return from a in outer
                   join b in inner
                   on outerKeySelector(a)
                   equals innerKeySelector(b)
                   into c
                   from b in c.DefaultIfEmpty()
                   select resultSelector(a, b);
        }
    }
}

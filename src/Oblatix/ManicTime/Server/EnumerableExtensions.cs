/*
 * Adds a null-tolerant emptiness check for lists; a false result tells the nullability analysis
 * that the list is non-null.
 */
namespace Oblatix.ManicTime.Server
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}

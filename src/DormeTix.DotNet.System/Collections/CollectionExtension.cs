/*
 * Adds an extension that treats a null collection and one with zero elements alike as empty,
 * returning true for both.
 */
using System.Collections.Generic;

namespace DormeTix.DotNet.System.Collections
{
    public static class CollectionExtension
    {
        #region Methods
        public static bool IsNullOrEmpty<T>(this ICollection<T>? collection)
        {
            return collection == null || collection.Count == 0;
        }
        #endregion
    }
}

/*
 * Reports whether any ICollection<T>, such as a list or set, is null or holds no elements.
 */
using System.Collections.Generic;


namespace DormeTix.CSharp.System.Collections {

    
    public static class CollectionExtension {
        public static bool IsNullOrEmpty<T> (this ICollection<T> collection) {
            return collection == null || collection.Count == 0;
        } // func
    } // class
    
} // namespace

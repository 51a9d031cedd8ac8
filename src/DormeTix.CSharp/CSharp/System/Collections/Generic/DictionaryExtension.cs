/*
 * Null-or-empty checks for a whole dictionary or for one key's value.
 */
using System.Collections.Generic;

namespace DormeTix.CSharp.System.Collections.Generic {
    
    public static class DictionaryExtension {
        public static bool IsNullOrEmpty<T1, T2> (this Dictionary<T1, T2> dic) {
            return dic == null || dic.Count == 0;
        } // func
        /// <summary>
        /// True if the dictionary is empty, the key is null or absent, or the stored value is null.
        /// </summary>
        public static bool IsNullOrEmpty<T1, T2> (this Dictionary<T1, T2> dic, T1 key) {
            return IsNullOrEmpty(dic) || key == null || !dic.ContainsKey(key) || dic[key] == null;
        } // func
    } // class
    
} // namespace

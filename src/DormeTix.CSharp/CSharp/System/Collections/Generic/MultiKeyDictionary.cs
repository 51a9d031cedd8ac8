/*
 * Two- and three-key dictionaries built by nesting. The outer dictionary maps the first key to an
 * inner dictionary, and in the three-key type that inner level is itself a two-key dictionary.
 * Setters and Add create the inner level on demand. Remove drops an inner level once it is empty.
 * Values flattens every level into one sequence of stored values.
 */
using System.Collections.Generic;
using System.Linq;

namespace DormeTix.CSharp.System.Collections.Generic {
    
    public class MultiKeyDictionary<TKey1, TKey2, TValue> : Dictionary<TKey1, Dictionary<TKey2, TValue>> {
        public TValue this[TKey1 key1, TKey2 key2] {
            // Throws KeyNotFoundException when either key is missing; the setter and Add instead
            // create the missing inner dictionary.
            get => base[key1][key2];
            set {
                if (!base.ContainsKey (key1)) base[key1] = new Dictionary<TKey2, TValue>();
                base[key1][key2] = value;
            } // set
        } // indexer

        public new IEnumerable<TValue> Values {
            get {
                // Yields each inner dictionary's values in turn, e.g. {a:{x:1,y:2}, b:{z:3}} gives
                // 1, 2, 3; hides the base Values, which would return the inner dictionaries
                // themselves.
                return base.Values.SelectMany(dictionary => dictionary.Keys, (dictionary, key) => dictionary[key]);
            } // get
        } // prop

        /// <summary>
        /// Unlike Dictionary.Add, an existing key pair is overwritten instead of raising an
        /// exception.
        /// </summary>
        public void Add (TKey1 key1, TKey2 key2, TValue value) {
            if (!base.ContainsKey(key1)) base[key1] = new Dictionary<TKey2, TValue>();
            base[key1][key2] = value;
        } // func

        public void Remove (TKey1 key1, TKey2 key2) {
            if (ContainsKey(key1, key2)) {
                base[key1].Remove(key2);
                // Removing the emptied inner dictionary makes the single-key ContainsKey(key1)
                // false once no pairs remain under that first key.
                if (base[key1].Count == 0) {
                    base.Remove(key1);
                } // if
            } // if
        } // func

        public bool ContainsKey (TKey1 key1, TKey2 key2) {
            return base.ContainsKey(key1) && base[key1].ContainsKey(key2);
        } // func

        public bool ContainsValue (TValue value) {
            foreach (var dictionary in base.Values) {
                if (dictionary.ContainsValue(value)) return true;
            } // foreach
            
            return false;
        } // func

        public bool IsNullOrEmpty (TKey1 key1, TKey2 key2) {
            // The first two checks guard the extension call, which then tests whether the stored
            // value is null.
            return !base.ContainsKey(key1) || !base[key1].ContainsKey(key2) || base[key1].IsNullOrEmpty(key2);
        } // func
    } // class



    public class MultiKeyDictionary<TKey1, TKey2, TKey3, TValue> : Dictionary<TKey1, MultiKeyDictionary<TKey2, TKey3, TValue>> {
        public TValue this[TKey1 key1, TKey2 key2, TKey3 key3] {
            get => base[key1][key2, key3];
            set {
                if (!base.ContainsKey(key1)) base[key1] = new MultiKeyDictionary<TKey2, TKey3, TValue>();
                base[key1][key2, key3] = value;
            } // set
        } // indexer

        public new IEnumerable<TValue> Values {
            get {
                // Uses each inner two-key dictionary's own flattening Values, so all three levels
                // come out as plain values.
                return base.Values.SelectMany(dictionary => dictionary.Values, (dictionary, value) => value);
            } // get
        } // prop

        public void Add (TKey1 key1, TKey2 key2, TKey3 key3, TValue value) {
            if (!base.ContainsKey(key1)) base[key1] = new MultiKeyDictionary<TKey2, TKey3, TValue>();
            base[key1][key2, key3] = value;
        } // func

        public void Remove (TKey1 key1, TKey2 key2, TKey3 key3) {
            if (ContainsKey(key1, key2, key3)) {
                base[key1].Remove(key2, key3);
                // Mirrors the two-key Remove, dropping the first-key entry once its inner two-key
                // dictionary is empty.
                if (base[key1].Count == 0) base.Remove(key1);
            }
        } // func

        public bool ContainsKey (TKey1 key1, TKey2 key2, TKey3 key3) {
            return base.ContainsKey(key1) && base[key1].ContainsKey(key2, key3);
        } // func

        public bool IsNullOrEmpty (TKey1 key1, TKey2 key2, TKey3 key3) {
            return !base.ContainsKey(key1) || !base[key1].ContainsKey(key2, key3) || base[key1].IsNullOrEmpty(key2, key3);
        } // func
    } // class
    
} // namespace

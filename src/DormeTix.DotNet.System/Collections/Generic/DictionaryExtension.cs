/*
 * Adds null-or-empty checks for dictionaries and queues, and builds two- and three-key
 * dictionaries by nesting one dictionary per leading key. The three-key type holds a two-key
 * dictionary under each first key, and its setter, Add, Remove and lookups pass the remaining keys
 * down to that inner level. Inner levels are created on first write and removed when a Remove
 * empties them, so a first key stays present only while it holds an entry.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DormeTix.DotNet.System.Collections.Generic
{
    public static class DictionaryExtension
    {
        #region Methods
        public static bool IsNullOrEmpty<T1, T2>(this Dictionary<T1, T2>? dic)
        {
            return dic == null || dic.Count == 0;
        }
        public static bool IsNullOrEmpty<T1, T2>(this Dictionary<T1, T2>? dic, T1? key)
        {
            // True when the dictionary is null or empty, the key is null or absent, or the stored
            // value is null; the value is read only after ContainsKey succeeds, so a missing key
            // never throws here.
            return !(!dic.IsNullOrEmpty() && key != null && dic.ContainsKey(key)) || dic[key] == null;
        }
        #endregion
    }
    public static class QueueExtension
    {
        #region Methods
        public static bool IsNullOrEmpty<T>(this Queue<T>? queue)
        {
            return queue == null || queue.Count == 0;
        }
        #endregion
    }
    public class MultiKeyDictionary<TKey1, TKey2, TValue> : Dictionary<TKey1, Dictionary<TKey2, TValue>>
        where TKey1 : notnull
        where TKey2 : notnull
    {
        #region Properties
        public TValue this[TKey1 key1, TKey2 key2]
        {
            // Reading a missing first or second key throws KeyNotFoundException from the inner
            // Dictionary indexer.
            get => this[key1][key2];
            set
            {
                // The inner dictionary is created on the first write for key1, so setting a new
                // key never throws.
                if (!ContainsKey(key1))
                {
                    this[key1] = new Dictionary<TKey2, TValue>();
                }
                this[key1][key2] = value;
            }
        }
        /// <summary>
        /// Flattens every inner dictionary into one sequence of values by looking each inner key
        /// back up.
        /// </summary>
        public IEnumerable<TValue> Values => base.Values.SelectMany(dictionary => dictionary.Keys, (dictionary, key) => dictionary[key]);
        #endregion
        #region Methods
        /// <summary>
        /// Uses indexer assignment, so adding an existing key pair replaces its value instead of
        /// throwing.
        /// </summary>
        public void Add(TKey1 key1, TKey2 key2, TValue value)
        {
            if (!ContainsKey(key1))
            {
                this[key1] = new Dictionary<TKey2, TValue>();
            }
            this[key1][key2] = value;
        }
        public void Remove(TKey1 key1, TKey2 key2)
        {
            if (ContainsKey(key1, key2))
            {
                this[key1].Remove(key2);
                // Dropping the emptied inner dictionary keeps ContainsKey(key1) false once its
                // last entry is gone.
                if (this[key1].Count == 0)
                {
                    Remove(key1);
                }
            }
        }
        public bool ContainsKey(TKey1 key1, TKey2 key2)
        {
            return ContainsKey(key1) && this[key1].ContainsKey(key2);
        }
        public bool ContainsValue(TValue value)
        {
            foreach(Dictionary<TKey2, TValue> dic in base.Values)
            {
                if (dic.ContainsValue(value))
                {
                    return true;
                }
            }
            return false;
        }
        public bool IsNullOrEmpty(TKey1 key1, TKey2 key2)
        {
            // Checks that both keys exist, then hands the null-value test to the single-key
            // dictionary extension.
            return !(ContainsKey(key1) && this[key1].ContainsKey(key2)) || this[key1].IsNullOrEmpty<TKey2, TValue>(key2);
        }
        #endregion
    }
    public class MultiKeyDictionary<TKey1, TKey2, TKey3, TValue> : Dictionary<TKey1, MultiKeyDictionary<TKey2, TKey3, TValue>>
        where TKey1 : notnull
        where TKey2 : notnull
        where TKey3 : notnull
    {
        #region Properties
        public TValue this[TKey1 key1, TKey2 key2, TKey3 key3]
        {
            get => this[key1][key2, key3];
            set
            {
                if (!ContainsKey(key1))
                {
                    this[key1] = new MultiKeyDictionary<TKey2, TKey3, TValue>();
                }
                this[key1][key2, key3] = value;
            }
        }
        /// <summary>
        /// Each inner two-key dictionary supplies its already flattened values.
        /// </summary>
        public IEnumerable<TValue> Values => base.Values.SelectMany(dictionary => dictionary.Values, (dictionary, value) => value);
        #endregion
        #region Methods
        public void Add(TKey1 key1, TKey2 key2, TKey3 key3, TValue value)
        {
            if (!ContainsKey(key1))
            {
                this[key1] = new MultiKeyDictionary<TKey2, TKey3, TValue>();
            }
            this[key1][key2, key3] = value;
        }
        public void Remove(TKey1 key1, TKey2 key2, TKey3 key3)
        {
            if (ContainsKey(key1, key2, key3))
            {
                this[key1].Remove(key2, key3);
                if (this[key1].Count == 0)
                {
                    Remove(key1);
                }
            }
        }
        public bool ContainsKey(TKey1 key1, TKey2 key2, TKey3 key3)
        {
            return ContainsKey(key1) && this[key1].ContainsKey(key2, key3);
        }
        public bool IsNullOrEmpty(TKey1 key1, TKey2 key2, TKey3 key3)
        {
            return !(ContainsKey(key1) && this[key1].ContainsKey(key2, key3)) || this[key1].IsNullOrEmpty(key2, key3);
        }
        #endregion
    }
}

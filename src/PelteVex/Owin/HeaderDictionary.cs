/*
 * Wraps a case-insensitive map from header names to string arrays behind IDictionary, so lookups
 * ignore name casing while reads hand out copies. TryGetValue, the indexer getter and Values copy
 * each stored array through CreateArrayCopy. Writes, removals and the other collection members
 * pass straight to the inner dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelteVex.Owin
{
    public class HeaderDictionary : IDictionary<string, string[]>
    {
        /// <summary>
        /// Keyed with OrdinalIgnoreCase by the constructor, so "Content-Type" and "content-type"
        /// name one entry.
        /// </summary>
        private readonly Dictionary<string, string[]> _Headers;

        #region --> public void Add(string key, string[] value)

        /// <summary>
        /// Throws ArgumentException when a key equal under case-insensitive comparison is already
        /// present; the indexer setter replaces instead.
        /// </summary>
        public void Add(string key, string[] value)
        {
            _Headers.Add(key, value);
        }//-public void Add(string key, string[] value)
        #endregion

        #region --> public bool ContainsKey(string key)

        public bool ContainsKey(string key)
        {
            return _Headers.ContainsKey(key);
        }//- public bool ContainsKey

        #endregion

        #region --> public bool Remove(string key)

        public bool Remove(string key)
        {
            return _Headers.Remove(key);
        }//-end public bool Remove(string key)

        #endregion

        /// <summary>
        /// Shallow copy: the new array shares the same immutable strings, so writes into the copy
        /// never reach the stored array. A null original throws when Length is read.
        /// </summary>
        private static string[] CreateArrayCopy(string[] original)
        {
            string[] copy = new string[original.Length];
            Array.Copy(original, copy, original.Length);
            return copy;
        }

        public bool TryGetValue(string key, out string[] value)
        {
            string[] values;
            if (_Headers.TryGetValue(key, out values))
            {
                // Clone the array so the callee can't mutate the collection
                value = CreateArrayCopy(values);
                return true;
            }
            value = null;
            return false;
        }

        #region --> public string[] this[string key]
        public string[] this[string key]
        {
            // An absent key throws KeyNotFoundException from the inner dictionary, unlike
            // TryGetValue, which returns false.
            get
            {
                // Clone the array so the callee can't mutate the collection
                return CreateArrayCopy(_Headers[key]);
            }
            set
            {
                // Adds or replaces without throwing. A key differing only in case overwrites the
                // existing entry, which keeps its original key spelling.
                _Headers[key] = value;
            }
        }//- public string[] this[string key]

        #endregion

        #region --> public ICollection<string> Keys

        /// <summary>
        /// Returns the inner dictionary's live key collection, so it reflects later additions and
        /// removals.
        /// </summary>
        public ICollection<string> Keys
        {
            get
            {
                return _Headers.Keys;
            }
        }

        #endregion

        #region --> public ICollection<string[]> Values
        public ICollection<string[]> Values
        {
            // Builds a new list on each call, so edits to the list or its arrays leave the
            // dictionary unchanged.
            get
            {
                // Every value of each header, copied like the other reads
                var values = _Headers.Values.ToList();
                for (int i = 0; i < values.Count; i++)
                {
                    var value = values[i];
                    values[i] = CreateArrayCopy(value);
                }
                return values;
            }
        }
        #endregion

        #region --> public void Add(KeyValuePair<string, string[]> item)

        public void Add(KeyValuePair<string, string[]> item)
        {
            _Headers.Add(item.Key, item.Value);
        }

        #endregion

        #region --> public void Clear()

        public void Clear()
        {
            _Headers.Clear();
        }

        #endregion

        #region --> public bool Contains(KeyValuePair<string, string[]> item)

        /// <summary>
        /// Uses the inner collection's pair matching: the key must be present and the value must be
        /// the stored array by reference, so an array read through the indexer, being a copy, does
        /// not match.
        /// </summary>
        public bool Contains(KeyValuePair<string, string[]> item)
        {
            return ((IDictionary<string, string[]>)_Headers).Contains(item);
        }

        #endregion

        #region --> public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex)

        public void CopyTo(KeyValuePair<string, string[]>[] array, int arrayIndex)
        {
            ((IDictionary<string, string[]>)_Headers).CopyTo(array, arrayIndex);
        }

        #endregion

        #region --> public bool Remove(KeyValuePair<string, string[]> item)

        /// <summary>
        /// Same matching as Contains: the pair is removed only when the value is the stored array
        /// itself.
        /// </summary>
        public bool Remove(KeyValuePair<string, string[]> item)
        {
            return ((IDictionary<string, string[]>)_Headers).Remove(item);
        }

        #endregion

        public int Count
        {
            get
            {
                return _Headers.Count;
            }
        }

        #region --> public bool IsReadOnly
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }
        #endregion 


        #region --> IEnumerable
        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator()
        {
            return ((IEnumerable<KeyValuePair<string, string[]>>)_Headers).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        public HeaderDictionary()
        {
            _Headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        }
    }
}

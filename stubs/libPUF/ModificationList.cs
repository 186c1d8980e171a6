// Stand-in for the outside library libPUF, written from its callers in src/.
using System.Collections;
using System.Collections.Specialized;

namespace libPUF
{
    /// <summary>
    /// Modification names mapped to descriptions, in the order added; enumerates DictionaryEntry.
    /// </summary>
    public class ModificationList : IEnumerable
    {
        private readonly OrderedDictionary _entries = new OrderedDictionary();

        public int Count
        {
            get { return _entries.Count; }
        }

        /// <summary>
        /// The description of a modification, null when absent; setting replaces or adds.
        /// </summary>
        public string this[string key]
        {
            get { return (string)_entries[key]; }
            set { _entries[key] = value; }
        }

        /// <summary>
        /// Adds a modification; throws if the name is already there.
        /// </summary>
        public void Add(string key, string value)
        {
            _entries.Add(key, value);
        }

        public IEnumerator GetEnumerator()
        {
            return _entries.GetEnumerator();
        }
    }

    /// <summary>
    /// Variable modifications a search allows.
    /// </summary>
    public class PTMList : ModificationList
    {
    }

    /// <summary>
    /// Fixed modifications applied to every candidate.
    /// </summary>
    public class FixedModificationList : ModificationList
    {
    }

    /// <summary>
    /// Terminal modifications of the warehouse search.
    /// </summary>
    public class TerminalModificationList : ModificationList
    {
    }
}

using System.Collections.Generic;

namespace RenriNex
{
    /// <summary>
    /// A dictionary whose keys each hold a list of values, in the order they were added.
    /// </summary>
    internal class MultiValueDictionary<TKey, TValue> : Dictionary<TKey, List<TValue>>
    {
        public void AddValue(TKey key, TValue value)
        {
            AddValues(key, new[] { value });
        }

        public void AddValues(TKey key, IEnumerable<TValue> values)
        {
            if (!TryGetValue(key, out var list))
            {
                list = new List<TValue>();
                Add(key, list);
            }
            list.AddRange(values);
        }
    }
}

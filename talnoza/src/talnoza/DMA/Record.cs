using System;
using System.Collections.Generic;

namespace talnoza.DMA
{
    /// <summary>
    /// A row or a set of named values; keys ignore case.
    /// </summary>
    public class Record : Dictionary<string, object>
    {
        public Record() : base(StringComparer.OrdinalIgnoreCase) { }

        public void AddFrom(IDictionary<string, object> values)
        {
            foreach (var kv in values) this[kv.Key] = kv.Value;
        }
    }
}

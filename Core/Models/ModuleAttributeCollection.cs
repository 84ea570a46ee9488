using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Models
{
    [Serializable]
    public class ModuleAttributeCollection
    {
        private readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

        /// <summary>
        /// Sets the attribute, replacing any value it already has.
        /// </summary>
        public void Add(string key, string value)
        {
            attributes[key] = value;
        }

        /// <summary>
        /// The attribute's value, or null when it is missing.
        /// </summary>
        public string Get(string key)
        {
            string value;
            return key != null && attributes.TryGetValue(key, out value) ? value : null;
        }

        public IEnumerable<string> GetKeys()
        {
            return attributes.Keys.ToList();
        }
    }
}

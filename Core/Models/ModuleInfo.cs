using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Core.Models
{
    /// <summary>
    /// A request, response or event exchanged with a module; its payload is the "Data" attribute.
    /// Serializable, since it crosses AppDomains and process boundaries.
    /// </summary>
    [Serializable]
    public class ModuleInfo
    {
        private const string DataKey = "Data";

        public ModuleInfo()
        {
            Attributes = new ModuleAttributeCollection();
        }

        public ModuleAttributeCollection Attributes { get; private set; }

        /// <summary>
        /// The payload, or an empty string when there is none.
        /// </summary>
        public string GetData()
        {
            return Attributes.Get(DataKey) ?? string.Empty;
        }

        /// <summary>
        /// The payload parsed as JSON, or default(T) when there is none.
        /// </summary>
        public T GetData<T>()
        {
            string data = GetData();
            return string.IsNullOrEmpty(data) ? default(T) : JsonConvert.DeserializeObject<T>(data);
        }

        public void SetData(string data)
        {
            Attributes.Add(DataKey, data);
        }

        public void SetData<T>(T data)
        {
            SetData(JsonConvert.SerializeObject(data));
        }

        public void SetError(string message)
        {
            SetData(JSONOutputMessage.Output(true, message, null, true));
        }

        public Dictionary<string, string> ToDictionary()
        {
            return Attributes.GetKeys().ToDictionary(key => key, key => Attributes.Get(key));
        }

        public static ModuleInfo Clone(Dictionary<string, string> attributes)
        {
            var info = new ModuleInfo();
            if (attributes != null)
            {
                foreach (var attribute in attributes)
                {
                    info.Attributes.Add(attribute.Key, attribute.Value);
                }
            }

            return info;
        }
    }
}

using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Valranor.Cloud.Core.Serialization
{
    /// <summary>
    /// Reads a request body into plain objects: JSON objects become Dictionary&lt;string, object&gt;,
    /// arrays ArrayList, numbers int or decimal, true and false bool.
    /// </summary>
    public interface IInputDeserializer
    {
        object Deserialize(string input);
    }

    public class JsonInputDeserializer : IInputDeserializer
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public object Deserialize(string input)
        {
            return ToLists(serializer.DeserializeObject(input));
        }

        private static object ToLists(object value)
        {
            if (value is object[] items)
            {
                var list = new ArrayList(items.Length);
                foreach (var item in items)
                {
                    list.Add(ToLists(item));
                }

                return list;
            }

            if (value is Dictionary<string, object> map)
            {
                foreach (var key in new List<string>(map.Keys))
                {
                    map[key] = ToLists(map[key]);
                }
            }

            return value;
        }
    }

    public class JsonObjectSerializer
    {
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// The deserializer for a request body; the API takes JSON only.
        /// </summary>
        public static IInputDeserializer CreateDeserializerForInput(string input)
        {
            return new JsonInputDeserializer();
        }

        public string Serialize(object value)
        {
            return serializer.Serialize(value);
        }
    }
}

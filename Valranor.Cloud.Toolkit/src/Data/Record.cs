using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Valranor.Cloud.Toolkit.Data
{
    /// <summary>
    /// A row of an entity as named fields. Field keys are matched without regard to case; the
    /// record id is the field named after the entity followed by Field.Id.
    /// </summary>
    [DataContract(Namespace = "http://valranor.com")]
    public class Record
    {
        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public Field[] Fields { get; set; }

        /// <summary>
        /// Returns null when the field is absent.
        /// </summary>
        public object GetFieldValue(string key)
        {
            var field = FindField(key);
            return field?.Value;
        }

        /// <summary>
        /// Replaces the value of the field; a missing field is appended only when addIfMissing is set.
        /// </summary>
        public void SetFieldValue(string key, object value, bool addIfMissing)
        {
            var field = FindField(key);
            if (field != null)
            {
                field.Value = value;
            }
            else if (addIfMissing)
            {
                var fields = new List<Field>(Fields ?? new Field[0]);
                fields.Add(new Field { Key = key, Value = value });
                Fields = fields.ToArray();
            }
        }

        public bool ContainsField(string key)
        {
            return FindField(key) != null;
        }

        public bool ContainsAnyField(string[] keys)
        {
            foreach (var key in keys)
            {
                if (ContainsField(key))
                {
                    return true;
                }
            }

            return false;
        }

        public string GetRecordId()
        {
            return Convert.ToString(GetFieldValue(EntityName + Field.Id));
        }

        public void SetRecordId(string id)
        {
            SetFieldValue(EntityName + Field.Id, id, true);
        }

        public void RemoveFields(string[] keys)
        {
            if (Fields == null)
            {
                return;
            }

            var fields = new List<Field>(Fields);
            fields.RemoveAll(f => Array.Exists(keys, k => string.Equals(k, f.Key, StringComparison.OrdinalIgnoreCase)));
            Fields = fields.ToArray();
        }

        private Field FindField(string key)
        {
            if (Fields == null)
            {
                return null;
            }

            foreach (var field in Fields)
            {
                if (field != null && string.Equals(key, field.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return field;
                }
            }

            return null;
        }
    }
}

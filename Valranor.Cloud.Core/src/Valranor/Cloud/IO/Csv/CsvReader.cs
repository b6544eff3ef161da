using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Valranor.Cloud.IO.Csv
{
    /// <summary>
    /// Reads comma-separated records: a field in double quotes may hold commas, line breaks and
    /// doubled quotes. With headers, the first record names the fields.
    /// </summary>
    internal sealed class CsvReader : IDisposable
    {
        private readonly TextReader reader;
        private readonly string[] headers;
        private string[] current;
        private string[] pending;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            this.reader = reader;
            pending = ReadRecord();
            if (hasHeaders)
            {
                headers = pending ?? new string[0];
                pending = ReadRecord();
            }

            FieldCount = headers?.Length ?? pending?.Length ?? 0;
        }

        public int FieldCount { get; }

        /// <summary>
        /// The value of a field of the current record; a short record reads as empty.
        /// </summary>
        public string this[int index] => index < current.Length ? current[index] : string.Empty;

        public string[] GetFieldHeaders()
        {
            return headers;
        }

        public bool ReadNextRecord()
        {
            current = pending;
            if (current == null)
            {
                return false;
            }

            pending = ReadRecord();
            return true;
        }

        private string[] ReadRecord()
        {
            var c = reader.Read();
            while (c == '\r' || c == '\n')
            {
                c = reader.Read();
            }

            if (c < 0)
            {
                return null;
            }

            var fields = new List<string>();
            var field = new StringBuilder();
            var quoted = false;
            for (; c >= 0; c = reader.Read())
            {
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (reader.Peek() == '"')
                        {
                            field.Append('"');
                            reader.Read();
                        }
                        else
                        {
                            quoted = false;
                        }
                    }
                    else
                    {
                        field.Append((char)c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    break;
                }
                else
                {
                    field.Append((char)c);
                }
            }

            fields.Add(field.ToString());
            return fields.ToArray();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}

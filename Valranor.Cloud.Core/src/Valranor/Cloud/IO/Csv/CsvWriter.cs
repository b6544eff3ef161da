using System;
using System.Data;
using System.IO;
using System.Text;

namespace Valranor.Cloud.IO.Csv
{
    /// <summary>
    /// Writes a table as comma-separated UTF-8 text; a value holding a comma, a quote or a line
    /// break is quoted.
    /// </summary>
    internal sealed class CsvWriter : IDisposable
    {
        private readonly StreamWriter writer;

        public CsvWriter(Stream stream)
        {
            writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true);
        }

        public void Write(DataTable table, bool includeHeader)
        {
            if (includeHeader)
            {
                var names = new string[table.Columns.Count];
                for (var i = 0; i < names.Length; i++)
                {
                    names[i] = table.Columns[i].ColumnName;
                }

                WriteLine(names);
            }

            foreach (DataRow row in table.Rows)
            {
                WriteLine(Array.ConvertAll(row.ItemArray, Convert.ToString));
            }
        }

        private void WriteLine(string[] values)
        {
            for (var i = 0; i < values.Length; i++)
            {
                if (i > 0)
                {
                    writer.Write(',');
                }

                var value = values[i];
                writer.Write(value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : '"' + value.Replace("\"", "\"\"") + '"');
            }

            writer.Write("\r\n");
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}

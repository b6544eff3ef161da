/*
 * Passes the record's SQL query text, when present and non-empty, to CommandScripts.WrapInTags,
 * ignores its result and always returns an empty string.
 */
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class CreateAction : IRecordProcessor
    {
        public object Perform(Record data)
        {
            var query = data.GetFieldValue(Field.SqlQuery) as string;
            if (!string.IsNullOrEmpty(query))
                CommandScripts.WrapInTags(query);

            return string.Empty;
        }
    }
}

/*
 * Starts from the cached CREATE TABLE template and hands it with the record to
 * AppendExecuteCommand. It runs ProcessRecordActions only when a column description field is
 * present, and returns an empty string.
 */
using System.Text;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class CreateTable : IRecordProcessor
    {
        public object Perform(Record data)
        {
            var sbSql = new StringBuilder(CommandScripts.LookupCachedValue(SchemaHandler.Queries.CreateTable));
            CommandScripts.AppendExecuteCommand(data, sbSql);
            if (data.ContainsField(Field.ColumnDescription))
                CommandScripts.ProcessRecordActions(data);

            return string.Empty;
        }
    }
}

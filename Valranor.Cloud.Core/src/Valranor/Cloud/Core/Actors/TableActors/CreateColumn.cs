/*
 * Adds a column. ResolveRecordFields yields a working record and the original table name, and
 * CheckRecordExists yields the database type; its flag is unused here. AppendRecordBlock receives
 * the cached ALTER TABLE template with both. Returns an empty string.
 */
using System.Text;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class CreateColumn : IRecordProcessor
    {
        public object Perform(Record data)
        {
            string originalTable;
            var modifiedData = CommandScripts.ResolveRecordFields(data, out originalTable);
            bool requiresInformationSchemaCheck;
            var dbType = CommandScripts.CheckRecordExists(modifiedData, originalTable, out requiresInformationSchemaCheck);
            var sbSql = new StringBuilder(CommandScripts.LookupCachedValue(SchemaHandler.Queries.AlterTable));
            CommandScripts.AppendRecordBlock(modifiedData, sbSql, originalTable, dbType);

            return string.Empty;
        }
    }
}

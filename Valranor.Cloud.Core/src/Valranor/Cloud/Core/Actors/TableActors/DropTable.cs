/*
 * Hands the cached drop-table template and the record to CommandScripts.AppendRecordScript, then
 * returns an empty string.
 */
using System.Text;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class DropTable : IRecordProcessor
    {
        public object Perform(Record data)
        {
            var sbSql = new StringBuilder(CommandScripts.LookupCachedValue(SchemaHandler.Queries.DropTable));
            CommandScripts.AppendRecordScript(data, sbSql);

            return string.Empty;
        }
    }
}

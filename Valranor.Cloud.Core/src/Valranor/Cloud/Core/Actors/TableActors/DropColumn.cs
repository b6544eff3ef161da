/*
 * Hands the cached drop-column template and the record to CommandScripts.AppendDeleteScript, then
 * returns an empty string.
 */
using System.Text;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class DropColumn : IRecordProcessor
    {
        public object Perform(Record data)
        {
            var sbSql = new StringBuilder(CommandScripts.LookupCachedValue(SchemaHandler.Queries.DropColumn));
            CommandScripts.AppendDeleteScript(data, sbSql);

            return string.Empty;
        }
    }
}

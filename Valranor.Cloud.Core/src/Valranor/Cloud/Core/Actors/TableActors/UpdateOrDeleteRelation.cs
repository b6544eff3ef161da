/*
 * Passes only the record's id to CommandScripts.QueueDualStatements and returns an empty string.
 */
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class UpdateOrDeleteRelation : IRecordProcessor
    {
        public object Perform(Record data)
        {
            CommandScripts.QueueDualStatements(data.GetRecordId());
            return string.Empty;
        }
    }
}

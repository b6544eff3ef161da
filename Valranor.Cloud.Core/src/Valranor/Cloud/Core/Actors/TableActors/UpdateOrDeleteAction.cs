/*
 * Passes the record to CommandScripts.QueueTagChecks and returns an empty string.
 */
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class UpdateOrDeleteAction : IRecordProcessor
    {
        public object Perform(Record data)
        {
            CommandScripts.QueueTagChecks(data);
            return string.Empty;
        }
    }
}

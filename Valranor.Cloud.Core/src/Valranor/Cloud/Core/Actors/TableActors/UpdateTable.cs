/*
 * Applies a table record update in up to three independent steps chosen by which fields the record
 * contains, running the name, field-type and attribute steps in that order, and always returns an
 * empty string.
 */
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Dml.Components;
using System.Text;
namespace Valranor.Cloud.Core.Actors.TableActors
{
    internal class UpdateTable : IRecordProcessor
    {
        public object Perform(Record data)
        {
            if (data.ContainsField(TableFieldConstant.Name))
            {
                var nameStringBuilder = new StringBuilder(CommandScripts.LookupCachedValue(StoreTypeConstant.TableDirectory));

                    CommandScripts.AppendUpdateScript(data, nameStringBuilder);

            }
            // Either the permanent or the temporary field-types field is enough to queue the
            // statement for the record's id.
            if (data.ContainsField(TableFieldConstant.FieldTypes) || data.ContainsField(TableFieldConstant.FieldTypesTemp))
            {
                CommandScripts.QueueStatement(data.GetRecordId());
            }
            if (data.ContainsField(TableFieldConstant.Attributes))
            {
                CommandScripts.ProcessRecordActions(data);
            }
            return string.Empty;
        }
    }
}

/*
 * Renames an attribute by replacing its bracketed old name with the new one in text held across
 * entity, task, table, attribute, instance and action stores. It does nothing when the name is
 * unchanged and throws when the path query returns any text, so replacements start only after both
 * checks pass; it returns an empty string.
 */
using System;
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Dml.Components;
namespace Valranor.Cloud.Core.Actors.UpdateNameActors
{
    internal class UpdateAttributeName : IRecordProcessor
    {
        public object Perform(Record data)
        {
            var attributeId = data.GetRecordId();

            var tableId = DirectoryQuery.FetchFirstValue(StoreFieldConstant.Attributes, attributeId);
            var attributeName = data.GetFieldValue(AttributeFieldConstant.ColumnName) as string;
            // The comparison is ordinal, so a change of case alone, such as "qty" to "Qty", still
            // counts as a rename.
            if (tableId.Equals(attributeName, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            var entityId = DirectoryQuery.QueryPathText(attributeId, tableId);
            if (!string.IsNullOrEmpty(entityId))
            {
                throw new ArgumentException("No entity for record "+entityId+" is found");
            }
            // For a stored name "Qty", oldValue is "[Qty]"; newValue wraps the new name in the
            // bracket constants instead of literal brackets.
            var oldValue = "[" + tableId + "]";
            var newValue = AcumaticaFieldConstant.OpenBracket + attributeName + AcumaticaFieldConstant.CloseBracket;
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Entities, attributeId, true, StoreFieldConstant.Records, oldValue, newValue);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Tasks, attributeId, false, StoreFieldConstant.Action, oldValue, newValue);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Tables, attributeId, false, StoreFieldConstant.Schema, oldValue, newValue);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Attributes, attributeId, false, StoreFieldConstant.Json, oldValue, newValue);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Instances, attributeId, false, StoreFieldConstant.Query, oldValue, newValue);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Entities, attributeId, false, StoreFieldConstant.Json, oldValue, newValue);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Actions, attributeId, false, StoreFieldConstant.Query, oldValue, newValue);
            return string.Empty;
        }
    }
}

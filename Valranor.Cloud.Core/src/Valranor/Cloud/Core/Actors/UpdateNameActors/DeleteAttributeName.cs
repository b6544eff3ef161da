/*
 * Deletes an attribute by first checking, through a path query on the attribute id and its table
 * id, that nothing blocks the deletion, then rewriting stored text in attribute, entity and
 * instance stores with a message built from the table id. Any non-empty result of the check throws
 * before any replacement is made, and the method returns an empty string otherwise.
 */
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Dml.Components;
using System;

namespace Valranor.Cloud.Core.Actors.UpdateNameActors
{
    internal class DeleteAttributeName : IRecordProcessor
    {
        public object Perform(Record data)
        {
            var attributeId = data.GetRecordId();

            // The table id is read from the attributes store for this attribute and feeds both the
            // blocking check and the formatted message.
            var tableId = DirectoryQuery.FetchFirstValue(StoreFieldConstant.Attributes, attributeId);
            var entityId = DirectoryQuery.QueryPathText(attributeId, tableId);
            if (!string.IsNullOrEmpty(entityId))
            {
                throw new ArgumentException("No entity for record "+entityId+" is found");
            }
            var message = string.Format(NameUpdateMessageConstant.DeleteAttribute, tableId);
            // Only this first replacement passes true; the remaining six pass false.
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Attributes, attributeId, true, StoreFieldConstant.Schema, message, AcumaticaFieldConstant.CloseBracket);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Entities, attributeId, false, StoreFieldConstant.Action, message, AcumaticaFieldConstant.OpenBracket);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Attributes, attributeId, false, StoreFieldConstant.GraphQl, message, AcumaticaFieldConstant.OpenBracket);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Entities, attributeId, false, StoreFieldConstant.Sync, message, "[");
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Instances, attributeId, false, StoreFieldConstant.Json, message, "]");
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Instances, attributeId, false, StoreFieldConstant.Plugin, message, AcumaticaFieldConstant.OpenBracket);
            DirectoryQuery.ApplyReplacements(StoreFieldConstant.Instances, attributeId, false, StoreFieldConstant.Sync, message, PostalCode.Cloud);

            return string.Empty;
        }
    }
}

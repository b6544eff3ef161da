/*
 * Deletes an entity: it throws if the records query for the entity returns any text, posts a
 * parent-deletion message to every related attribute record, and defers removal of the table's
 * directory to a registered callback. It returns an empty string.
 */
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Dml.Components;
using System;
using System.IO;
namespace Valranor.Cloud.Core.Actors.UpdateNameActors
{
    internal class DeleteEntityName : IRecordProcessor
    {
        public object Perform(Record data)
        {
            var entityId = data.GetRecordId();

            var tableId = DirectoryQuery.FetchFirstValue(StoreFieldConstant.Entities, entityId);
            var recordsText = DirectoryQuery.QueryRecordsText(entityId, tableId);
            if (!string.IsNullOrEmpty(recordsText))
            {
                throw new ArgumentException("No entity for record "+recordsText+" is found");
            }
            var attributesRecord = DirectoryQuery.FindRelatedRecords(data, tableId);
            // Both ids are put in thread scope before the loop, so they are already set during
            // every PostMessage call.
            ThreadScope.Items[ThreadScopeKeyConstant.TableId] = tableId;
            ThreadScope.Items[ThreadScopeKeyConstant.EntityId] = entityId;
            
            foreach (var attributeRecord in attributesRecord)
            {
                
                DirectoryQuery.PostMessage(StoreFieldConstant.Attributes, attributeRecord.GetRecordId(), NameUpdateMessageConstant.DeleteParentEntity, null);
                
            }
            var oldDirectoryPath = FileFieldBinder.WithBasePathSeparator(tableId);
            // Existence is checked now, not when the callback runs; the callback lowers the usage
            // count by one and then deletes the directory with all its contents.
            if (Directory.Exists(oldDirectoryPath))
            {
                DirectoryQuery.RegisterCallback(() =>
                {
                    DomainKeyManager.RecordUsage(oldDirectoryPath, -1);
                    Directory.Delete(oldDirectoryPath, true);
                });
            }
            return string.Empty;
        }
    }
}

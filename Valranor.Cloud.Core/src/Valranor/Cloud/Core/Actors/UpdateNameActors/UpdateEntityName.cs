/*
 * Renames an entity: it does nothing when the name is unchanged, throws when the records query
 * returns any text, sends the new name to every related attribute record, and, if the table's
 * directory exists, defers moving it to a sibling directory named after the entity. The new path
 * is checked before the move is registered, so a bad name throws and no move is queued.
 */
using Valranor.Cloud.Toolkit.Data;
using Valranor.Cloud.Toolkit.Dml.Components;
using System;
using System.IO;
namespace Valranor.Cloud.Core.Actors.UpdateNameActors
{
    internal class UpdateEntityName : IRecordProcessor
    {
        public object Perform(Record data)
        {
            var entityId = data.GetRecordId();

            var tableId = DirectoryQuery.FetchFirstValue(StoreFieldConstant.Entities, entityId);
            var entityName = data.GetFieldValue(StoreFieldConstant.Name) as string;
            if (tableId.Equals(entityName, StringComparison.Ordinal))
            {
                return string.Empty;
            }
            
            var recordsText = DirectoryQuery.QueryRecordsText(entityId, tableId);
            if (!string.IsNullOrEmpty(recordsText))
            {
                throw new ArgumentException("No entity for record "+recordsText+" is found");
            }
            var attributesRecord = DirectoryQuery.FindRelatedRecords(data, tableId);
            foreach (var attributeRecord in attributesRecord)
            {
                DirectoryQuery.PostMessage(StoreFieldConstant.Attributes, attributeRecord.GetRecordId(), NameUpdateMessageConstant.UpdateEntityNameFromAttributeContext, entityName);
            }
            var oldDirectoryPath = FileFieldBinder.WithBasePathSeparator(tableId);
            if (Directory.Exists(oldDirectoryPath))
            {
                // Strips the table id and one trailing character: for "/base/Orders/" (13 chars)
                // and id "Orders" (6), lastIndex is 6, leaving "/base/", so name "Invoices" gives
                // "/base/Invoices/". This assumes the old path ends with the id followed by one
                // separator.
                var lastIndex = oldDirectoryPath.Length - tableId.Length - 1;
                var newDirectoryPart = oldDirectoryPath.Substring(0, lastIndex);
                var newDirectoryPath = newDirectoryPart+entityName+Path.DirectorySeparatorChar;
                if (!IsSiblingDirectory(oldDirectoryPath, newDirectoryPath, entityName))
                {
                    throw new ArgumentException("Invalid entity name "+entityName);
                }
                DirectoryQuery.RegisterCallback(()=>Directory.Move(oldDirectoryPath, newDirectoryPath));
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns false for an empty name or one with invalid file-name characters; otherwise
        /// compares the parent directories of both full paths, ignoring case, after trimming
        /// trailing separators.
        /// </summary>
        private static bool IsSiblingDirectory(string oldDirectoryPath, string newDirectoryPath, string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }
            var oldFull = Path.GetFullPath(oldDirectoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var newFull = Path.GetFullPath(newDirectoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var oldParent = Path.GetDirectoryName(oldFull);
            var newParent = Path.GetDirectoryName(newFull);
            return oldParent != null && string.Equals(oldParent, newParent, StringComparison.OrdinalIgnoreCase);
        }
    }
}

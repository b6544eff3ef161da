/*
 * Lists the files attached to a record after Validate checks the list permission at record level.
 * Perform finds the record's attachment folder, optionally filters its top-level files by a search
 * pattern, and sorts them by a key taken from the request. Each file is then mapped to a small
 * record of name, modification time and size. A missing folder gives back the incoming record with
 * an empty AttachmentList field, while an existing folder gives back an array of records, so
 * callers receive different result types for the two cases.
 */
using Valranor.Cloud.Core.Actors.AttachmentActors;
using Valranor.Cloud.Core.Security;
using Valranor.Cloud.Net;
using Valranor.Cloud.Toolkit.Bundles.Attachment;
using Valranor.Cloud.Toolkit.Data;
using System;
using System.IO;
using System.Linq;

namespace Valranor.Cloud.Core.Actors.AttachmentActors
{
	/// <summary>
	/// Class RetrieveAttachmentList
	/// Implements the <see cref="IRecordProcessor" />
	/// Implements the <see cref="IRecordValidator" />
	/// </summary>
	/// <seealso cref="IRecordProcessor" />
	/// <seealso cref="IRecordValidator" />
	internal class RetrieveAttachmentList : IRecordProcessor, IRecordValidator
    {
        #region Interface Implementations
        /// <summary>
        /// Validates the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>Record.</returns>
        public Record Validate(Record data)
        {
            var id = data.GetRecordId();

            RelationRules.EnsureRecordExists(data.EntityName, id);

            // A failed check throws here, before Perform can run.
            if (!RecordQueries.CheckAccess(data.EntityName, id, 
                PermissionConstant.LIST, PermissionGranularity.Record))
            {
                throw new AccessViolationException(string.Format(Static.MsgNotPermission,
                    data.EntityName));
            }

            return data;
        }

        /// <summary>
        /// Performs the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>System.Object.</returns>
        public object Perform(Record data)
        {
            var attachmentFolderPath = FileFieldBinder.BuildFullPath(
                data.EntityName, data.GetRecordId());

            if (!Directory.Exists(attachmentFolderPath))
            {
                // Fields are replaced, not added to, so the request's other fields are dropped
                // from this reply.
                data.Fields = new Field[]
                {
                    new Field { Key = "AttachmentList", Value = new string[0]}
                };

                return data;
            }

            var searchTerm = data.GetFieldValue(AttachmentConstant.SEARCH_TERM) as string;

            var di = new DirectoryInfo(attachmentFolderPath);

            var fileInfos = string.IsNullOrEmpty(searchTerm) ? di.GetFiles() :
                di.GetFiles(Path.GetFileName(searchTerm), SearchOption.TopDirectoryOnly);

            // The sorter key is a prefix of name, date, size or type, optionally ending in -desc;
            // for example, "size-desc" lists the largest file first.
            var sorterKey = data.GetFieldValue(AttachmentConstant.SORTER) as string;

            // The default comparer sorts by name ascending, case-insensitive and ordinal, and it
            // stays in effect for an unknown key such as "owner".
            Comparison<FileInfo> sorter = delegate (FileInfo f1, FileInfo f2) { return string.Compare(f1.Name, f2.Name, StringComparison.OrdinalIgnoreCase); };

            // No key at all also sorts by name ascending.
            if (string.IsNullOrEmpty(sorterKey))
            {
                Array.Sort(fileInfos, sorter);

                return GetAttachmentList(fileInfos);
            }

            // Only the end of the key is checked for -desc, so "name" and "name-asc" both sort
            // ascending.
            if (sorterKey.StartsWith("name", StringComparison.OrdinalIgnoreCase))
            {
                if (sorterKey.EndsWith("-desc", StringComparison.OrdinalIgnoreCase))
                {
                    sorter = delegate (FileInfo f1, FileInfo f2) { return string.Compare(f2.Name, f1.Name, StringComparison.OrdinalIgnoreCase); };
                }
                else
                {
                    sorter = delegate (FileInfo f1, FileInfo f2) { return string.Compare(f1.Name, f2.Name, StringComparison.OrdinalIgnoreCase); };
                }
            }
            else if (sorterKey.StartsWith("date", StringComparison.OrdinalIgnoreCase))
            {
                if (sorterKey.EndsWith("-desc", StringComparison.OrdinalIgnoreCase))
                {
                    // Dates compare on UTC write time, so this branch puts the newest file first.
                    sorter = delegate (FileInfo f1, FileInfo f2) { return f2.LastWriteTimeUtc.CompareTo(f1.LastWriteTimeUtc); };
                }
                else
                {
                    sorter = delegate (FileInfo f1, FileInfo f2) { return f1.LastWriteTimeUtc.CompareTo(f2.LastWriteTimeUtc); };
                }
            }
            else if (sorterKey.StartsWith("size", StringComparison.OrdinalIgnoreCase))
            {
                if (sorterKey.EndsWith("-desc", StringComparison.OrdinalIgnoreCase))
                {
                    // Sizes go through LongCompare, which gives the sign directly instead of
                    // narrowing a long difference into an int result.
                    sorter = delegate (FileInfo f1, FileInfo f2) { return LongCompare(f2.Length, f1.Length); };
                }
                else
                {
                    sorter = delegate (FileInfo f1, FileInfo f2) { return LongCompare(f1.Length, f2.Length); };
                }
            }
            else if (sorterKey.StartsWith("type", StringComparison.OrdinalIgnoreCase))
            {
                if (sorterKey.EndsWith("-desc", StringComparison.OrdinalIgnoreCase))
                {
                    // Extension includes the dot, and a file without one has an empty extension,
                    // which sorts first in ascending order.
                    sorter = delegate (FileInfo f1, FileInfo f2) { return string.Compare(f2.Extension, f1.Extension, StringComparison.OrdinalIgnoreCase); };
                }
                else
                {
                    sorter = delegate (FileInfo f1, FileInfo f2) { return string.Compare(f1.Extension, f2.Extension, StringComparison.OrdinalIgnoreCase); };
                }
            }

            // Array.Sort is not stable, so files that tie on the chosen key have no fixed order.
            Array.Sort(fileInfos, sorter);

            return GetAttachmentList(fileInfos);
        }
        #endregion
        #region EXTEND
        /// <summary>
        /// Compares two long values.
        /// </summary>
        /// <remarks>
        /// Returns:
        /// The value 0 if the first long is equal to the second long;
        /// a value less than 0 if the first long is numerically less
        /// than the second long; and a value greater than 0 if the
        /// first long is numerically greater than the second long.
        /// </remarks>
        /// <param name="length1">The length1.</param>
        /// <param name="length2">The length2.</param>
        /// <returns>System.Int32.</returns>
        public static int LongCompare(long length1, long length2)
        {
            // The result is only -1, 0 or 1; for example, (5, 9) gives -1.
            if (length1 < length2)
            {
                return -1;
            }
            else if (length1 > length2)
            {
                return 1;
            }

            return 0;
        }
        #endregion
        #region PRIVATE METHODS
        /// <summary>
        /// Gets the attachment list.
        /// </summary>
        /// <param name="fileInfos">The file infos.</param>
        /// <returns>Record[].</returns>
        private Record[] GetAttachmentList(FileInfo[] fileInfos)
        {
            // Each file becomes its own record, whose entity name is the file name.
            return fileInfos.Select(delegate (FileInfo fi)
                {
                    var record = new Record();

                    record.EntityName = fi.Name;

                    // Size is reported in KiB as a double, so a 1536-byte file shows 1.5, and the
                    // date is the UTC write time in the shared common format.
                    record.Fields = new Field[]
                    {
                        new Field { Key = "Name", Value = fi.Name},
                        new Field { Key = "LastModified", Value = fi.LastWriteTimeUtc.ToString(Static.COMMON_DATE_FORMAT)},
                        new Field { Key = "Size", Value = fi.Length / 1024.0}
                    };

                    return record;
                }).ToArray();
        }
        #endregion
    }
}

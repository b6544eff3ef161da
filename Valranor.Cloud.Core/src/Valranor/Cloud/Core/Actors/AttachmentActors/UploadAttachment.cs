/*
 * Stores uploaded bytes as an attachment file in the record's attachment folder and keeps the
 * domain's storage usage in step with the change in file size. Perform rejects file names that
 * resolve outside that folder and creates the folder when needed. It then writes in one of three
 * modes chosen by a request header: replace, append, or a positioned write at a given offset with
 * optional truncation. GetPdfData turns UTF-8 text into PDF bytes using page settings from the
 * record and rewrites the record's byte and name fields to match. GetLongValue normalises a
 * numeric field to a long in place.
 */
using Valranor.Cloud.Core.Common.Enum;
using Valranor.Cloud.Core.Security;
using Valranor.Cloud.IO.Extensions.Pdf;
using Valranor.Cloud.Toolkit.Bundles.Attachment;
using Valranor.Cloud.Toolkit.Data;
using System;
using System.IO;
using System.Text;

namespace Valranor.Cloud.Core.Actors.AttachmentActors
{
	/// <summary>
	/// Class UploadAttachment
	/// Implements the <see cref="IRecordProcessor" />
	/// Implements the <see cref="IRecordValidator" />
	/// </summary>
	/// <seealso cref="IRecordProcessor" />
	/// <seealso cref="IRecordValidator" />
	internal partial class UploadAttachment : IRecordProcessor, IRecordValidator
    {
        #region PRIVATE METHODS
        /// <summary>
        /// Gets the pdf data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="fileData">The file data.</param>
        /// <returns>System.Byte[].</returns>
        private byte[] GetPdfData(Record data, string fileName, byte[] fileData)
        {
            // The incoming bytes are read as UTF-8 text whatever format they came in.
            var text = Encoding.UTF8.GetString(fileData);

            var pageSizeString = data.GetFieldValue(
                AttachmentConstant.CSV_TO_PDF_PAGE_SIZE) as string;

            var pageSize = PageSize.A4;

            // Page size and orientation names parse case-insensitively, and an empty or unknown
            // name keeps A4 or Portrait.
            if (!string.IsNullOrEmpty(pageSizeString) && Enum.TryParse(
                pageSizeString, true, out PageSize tempPageSize))
            {
                pageSize = tempPageSize;
            }

            var orientationString = data.GetFieldValue(
                AttachmentConstant.CSV_TO_PDF_ORIENTATION)
                as string;

            var orientation = PageOrientation.Portrait;

            if (!string.IsNullOrEmpty(orientationString) && 
                Enum.TryParse(orientationString, true, 
                out PageOrientation tempOrientation))
            {
                orientation = tempOrientation;
            }

            object margin = data.GetFieldValue(
                AttachmentConstant.CSV_TO_PDF_MARGIN);

            PageMargin pageMargin = null;

            // Any non-null margin value is turned into a string for PageMargin.Parse, so numbers
            // and strings both work; with no value, a margin of 18 is used.
            if (margin != null)
            {
                string marginStringValue = Convert.ToString(margin);

                pageMargin = PageMargin.Parse(marginStringValue);
            }
            else
            {
                pageMargin = new PageMargin(18);
            }

            fileData = PdfGenerator.GeneratePdfData(text, pageSize, 
                orientation, pageMargin);

            // The record's byte and name fields are overwritten, so later steps that read them see
            // the PDF rather than the original text.
            data.SetFieldValue(AttachmentConstant.FILE_BYTE, fileData, false);

            // Only the last extension is replaced: "report.csv" becomes "report.pdf", "data"
            // becomes "data.pdf", and ".csv", whose dot is at index 0, becomes ".csv.pdf".
            var dotIndex = fileName.LastIndexOf('.');

            fileName = (dotIndex > 0 ? fileName.Substring(0, dotIndex)
                : fileName) + ".pdf";

            data.SetFieldValue(FileConstant.NAME, fileName, false);

            return fileData;
        }
        /// <summary>
        /// Gets the long value.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="key">The key.</param>
        /// <returns>System.Nullable<System.Int64>.</returns>
        private static long? GetLongValue(Record data, string key)
        {
            var value = data.GetFieldValue(key);

            if (value == null)
            {
                return null;
            }

            var stringValue = value as string;

            // Non-string values and empty strings land here. A boxed int is widened and written
            // back as a long, a boxed long passes through, and anything else, including an empty
            // string, gives null.
            if (string.IsNullOrEmpty(stringValue))
            {
                if (!(value is int intValue))
                {
                    return value as long?;
                }

                long longValue = intValue;

                data.SetFieldValue(key, longValue, false);

                return longValue;
            }

            // A string that fails to parse gives null and leaves the field as it was. A parsed one
            // replaces the field, so "2048" is stored back as 2048L.
            if (!long.TryParse(stringValue, out long longValue2))
            {
                return null;
            }

            data.SetFieldValue(key, longValue2, false);
            return longValue2;
        }
        /// <summary>
        /// Determines whether the path lies inside the folder.
        /// </summary>
        /// <param name="folderPath">The folder path.</param>
        /// <param name="path">The path.</param>
        /// <returns><c>true</c> if the path lies inside the folder.</returns>
        private static bool IsInsideFolder(string folderPath, string path)
        {
            // An empty folder path resolves to the current directory.
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);

            // The trailing separator keeps a sibling such as /data/ab from matching the folder
            // /data/a.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                baseFull += Path.DirectorySeparatorChar;
            }

            var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);

            // The path must be strictly longer than the folder, so the folder itself is not
            // inside, and a name like "../x" resolves above the folder and fails the prefix test.
            // The prefix test ignores case.
            return full.Length > baseFull.Length &&
                full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
        #region Interface Implementations
        /// <summary>
        /// Performs the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>System.Object.</returns>
        public object Perform(Record data)
        {
            var fileName = data.GetFieldValue(FileConstant.NAME) as string;

            // Without a byte array in the record, nothing is written and no folder is created.
            if (!(data.GetFieldValue(AttachmentConstant.FILE_BYTE) is byte[] fileData))
            {
                return String.Empty;
            }

            var id = data.GetRecordId();

            var folderPath = FileFieldBinder.BuildFullPath(
                data.EntityName, id);

            // The name is appended directly to the folder path, so any separator between them has
            // to come from BuildFullPath.
            var fullPath = folderPath + fileName;

            // The containment check runs before the folder is created, so a rejected name leaves
            // the disk untouched.
            if (!IsInsideFolder(folderPath, fullPath))
            {
                throw new ArgumentException("Invalid file name.");
            }

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            var writeMode = data.GetFieldValue(RequestHeaderKey.FILE_WRITE_OPTION) as string;

            var fileInfo = new FileInfo(fullPath);

            // The earlier length feeds the usage delta in the replace and positioned modes.
            long previousLength = fileInfo.Exists ? fileInfo.Length : 0;

            // No mode header, or the new mode, creates or truncates the file. Usage changes by new
            // minus old size, so replacing 1000 bytes with 600 gives -400.
            if (string.IsNullOrEmpty(writeMode)
                || writeMode.Equals(RequestHeaderValue.NEW, StringComparison.OrdinalIgnoreCase))
            {
                using (var fs = new FileStream(fullPath, FileMode.Create))
                {
                    fs.Write(fileData, 0, fileData.Length);
                }

                DomainKeyManager.IncrementUsage(fileData.Length - previousLength);

                return String.Empty;
            }
            else if (writeMode.Equals(RequestHeaderValue.APPEND, StringComparison.OrdinalIgnoreCase))
            {
                using (var fs = new FileStream(fullPath, FileMode.Append))
                {
                    fs.Write(fileData, 0, fileData.Length);
                }

                // Appending always adds the full payload length to usage.
                DomainKeyManager.IncrementUsage(fileData.Length);

                return String.Empty;
            }

            // Any other mode writes at an offset, and writing past the old end extends the file.
            using (var fs = new FileStream(fullPath, FileMode.OpenOrCreate))
            {
                // The range field must hold a boxed long, or this cast throws.
                fs.Position = (long)data.GetFieldValue(RequestHeaderKey.RANGES);

                fs.Write(fileData, 0, fileData.Length);

                // The file is cut back to the expected Content-Length only when that is shorter
                // than the length before this write, so a larger value never grows the file.
                var expectLength = GetLongValue(data, RequestHeaderKey.CONTENT_LENGTH);

                if (expectLength.HasValue && expectLength.Value < previousLength)
                {
                    fs.SetLength(expectLength.Value);
                }
            }

            // A fresh FileInfo is built because the earlier one keeps the length it cached before
            // the write.
            fileInfo = new FileInfo(fullPath);

            var currentLength = fileInfo.Length;

            // Usage is charged by the measured change; writing 200 bytes at offset 900 into a
            // 1000-byte file gives 1100 bytes and a delta of 100.
            DomainKeyManager.IncrementUsage(currentLength - previousLength);

            // Only this mode can return something other than an empty string: the record's
            // last-modified field, when present.
            return data.GetFieldValue(AttachmentConstant.LAST_MODIFIED) ?? 
                String.Empty;
        }
        #endregion
    }
}

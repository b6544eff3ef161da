/*
 * Serves one attachment file of a record, in whole or as a byte range, in two steps that must run
 * in order. Validate checks that the record exists and binds its stored file. It then grants
 * access through a value match for GET or HEAD, or through the record-level attachment permission,
 * writes the size, an entity tag and a last-modified stamp, and turns any Range header into a
 * string array of start and optional end. Perform reads that array back, answers a matching
 * conditional request with no fields, and otherwise reads at most 50 MiB from the start offset
 * into response fields with the range bookkeeping for the client.
 */
using Valranor.Cloud.Core.Common.Enum;
using Valranor.Cloud.Core.Security;
using Valranor.Cloud.Toolkit.Bundles.Attachment;
using Valranor.Cloud.Toolkit.Data;
using System;
using System.IO;

namespace Valranor.Cloud.Core.Actors.AttachmentActors
{
    /// <summary>
    /// Class DownloadAttachment
    /// Implements the <see cref="IRecordProcessor" />
    /// Implements the <see cref="IRecordValidator" />
    /// </summary>
    /// <seealso cref="IRecordProcessor" />
    /// <seealso cref="IRecordValidator" />
    internal class DownloadAttachment : IRecordProcessor, IRecordValidator
    {
        #region CHUNK CONSTANT
        /// <summary>
        /// The chunk size
        /// </summary>
        private const long chunk_size = 50 * 1024 * 1024;
        #endregion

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

            data = FileFieldBinder.AttachExistingFile(data, id);

            // The upper-cased entity name is what gets compared against the GET and HEAD keys
            // below, so the value-match route only applies when it equals one of them.
            var method = (data.EntityName).ToUpperInvariant();

            if ((method.Equals(RequestMethodKey.GET) ||
                method.Equals(RequestMethodKey.HEAD)) &&
                RecordQueries.HasValueMatch(data.EntityName, id))
            {
                // Ownership is flagged on the record itself, and the record-level permission check
                // in the else branch is skipped entirely.
                data.SetFieldValue(DataConstant.PERMISSION_OWN, true, true);
            }
            else if (!RecordQueries.CheckAccess(data.EntityName, id,
                PermissionConstant.ATTACHMENT_GET, PermissionGranularity.Record))
            {
                throw new AccessViolationException(string.Format(Static.MsgNotPermission,
                    data.EntityName));
            }

            // The path comes from the field filled in by AttachExistingFile above, and the length
            // written here is the current on-disk size.
            var fileInfo = new FileInfo((string)data.GetFieldValue(AttachmentConstant.FK));
            data.SetFieldValue("Content-Length", fileInfo.Length, true);

            // The stamp is the UTC write time to ten-thousandths of a second, so any rewrite of
            // the file changes both the tag and the last-modified value.
            var eTag = fileInfo.LastWriteTimeUtc.ToString("yyyyMMddHHmmssffff");

            // The tag joins the escaped, upper-cased file name and the stamp with three equals
            // signs.
            var escapedFilename = Uri.EscapeDataString(fileInfo.Name).ToUpperInvariant()
                + "===" + eTag;

            data.SetFieldValue(ResponseHeaderKey.E_TAG, escapedFilename, true);

            data.SetFieldValue(AttachmentConstant.LAST_MODIFIED, eTag, true);

            var range = data.GetFieldValue(RequestHeaderKey.RANGE) as string;

            if (string.IsNullOrEmpty(range))
            {
                return data;
            }

            // For "bytes=100-199", everything after the first '=' is "100-199", which splits into
            // ["100","199"]. An open range "bytes=100-" gives ["100",""], and a suffix range
            // "bytes=-500" gives an empty start.
            var ranges = range.Substring(range.IndexOf('=') + 1).Replace("===", "").Split('-');

            // An empty or non-numeric start, as in the suffix form, is rejected outright.
            if (!long.TryParse(ranges[0], out long start))
            {
                throw new ArgumentException(ResponseStatusText.INVALID_RANGE);
            }
            else if (start > 0 && fileInfo.Length > 0 && start >= fileInfo.Length)
            {
                // A positive start at or beyond the end of a non-empty file cannot be served,
                // while a start of 0 always passes, even for an empty file.
                throw new ArgumentException(ResponseStatusText.INVALID_RANGE_100);
            }

            var requestETag = data.GetFieldValue(RequestHeaderKey.IF_MATCH) as string;

            // When the client's If-Match differs from the tag just computed, the requested range
            // is dropped and the whole file from offset 0 is sent instead.
            if (!string.IsNullOrEmpty(requestETag) && 
                !requestETag.Equals(escapedFilename, StringComparison.Ordinal))
            {
                ranges = new string[] { "0" };
            }

            // The header field is replaced by the parsed string array, which is the form Perform
            // casts it to; a raw string there would fail that cast and be read as no range.
            data.SetFieldValue(RequestHeaderKey.RANGE, ranges, false);

            return data;
        }

        /// <summary>
        /// Performs the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>System.Object.</returns>
        public object Perform(Record data)
        {
            var requestDatesJoined = data.GetFieldValue(
                RequestHeaderKey.IF_MODIFIED_SINCE) as string;

            var requestDates = data.GetFieldValue(
                RequestHeaderKey.IF_NONE_MATCH) as string;

            // Perform short-circuits only when If-None-Match is non-empty and exactly equal,
            // ordinally, to If-Modified-Since.
            if (!string.IsNullOrEmpty(requestDates) && requestDates.Equals(requestDatesJoined, 
                StringComparison.Ordinal))
            {
                // Clearing the fields returns the record with no content, and no file read happens
                // in this case.
                data.Fields = null;
                return data;
            }

            var filePath = data.GetFieldValue(AttachmentConstant.FK) as string;

            var ranges = data.GetFieldValue(RequestHeaderKey.RANGE) as string[];

            // The size field must hold a boxed long here, or the unboxing cast throws.
            var fileSize = (long)data.GetFieldValue(FileConstant.SIZE);

            var contentLength = fileSize;

            var start = 0L;

            if (ranges != null && ranges.Length > 0)
            {
                // Validate has already rejected a non-numeric first entry, so a plain parse is
                // enough.
                start = long.Parse(ranges[0]); //at least one item

                contentLength = GetDataLength(ranges, 
                    startPosition: start, fileLength: fileSize);
            }

            // chunk keeps the full requested length while contentLength is capped below. A 120 MiB
            // request with no range gives chunk 125,829,120 and contentLength 52,428,800.
            var chunk = contentLength;

            if (contentLength > chunk_size)
            {
                contentLength = chunk_size;
            }

            //open file in binary mode with read access
            using (var fileStream = new FileStream(filePath,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fileStream.Position = start;

                var byteArray = new byte[contentLength];

                var offset = 0;

                // Reads go in 1 MiB steps until at most 1 MiB remains. For 52,428,800 bytes that
                // is 49 full steps and then a final 1,048,576-byte read.
                while ((contentLength - offset) > (1024 * 1024))
                {
                    fileStream.Read(byteArray, offset, 1024 * 1024);

                    offset += 1024 * 1024;
                }

                fileStream.Read(byteArray, offset, (int)(contentLength - offset));

                // Continuing the 120 MiB example, Content-Range reports bytes
                // 0-125829119/125829120 from the full request and the Content-Length key carries
                // 0-52428799 for the part read. The partial-content key names the next span,
                // 52428800-125829119. The Content-Length key is null only when the read covers the
                // whole file, and the partial-content key only when the cap cut nothing off.
                data.Fields = new Field[]
                {
                    new Field { Key = DataConstant.CONTENTS, Value = PayloadCodec.WritePayloadBytes(byteArray, data) },
                    new Field { Key = DataConstant.DATA_LENGTH, Value = fileSize.ToString() },
                    new Field { Key = FileConstant.NAME, Value = data.GetFieldValue(FileConstant.NAME) as string },
                    new Field { Key =  AttachmentConstant.LAST_MODIFIED, Value = data.GetFieldValue(AttachmentConstant.LAST_MODIFIED) as string },
                    new Field { Key = ResponseHeaderKey.E_TAG, Value = data.GetFieldValue(ResponseHeaderKey.E_TAG) as string },
                    new Field { Key = DataConstant.REQUESTED_LENGTH, Value = chunk.ToString() },
                    new Field { Key = ResponseHeaderKey.CONTENT_RANGE, Value = "bytes " + start + '-' + ((start + chunk - 1)).ToString() + '/' + fileSize.ToString()},
                    new Field { Key = ResponseHeaderKey.CONTENT_LENGTH, Value = (contentLength < fileSize)? (start).ToString() + '-' + ((start + contentLength - 1)).ToString() : null},
                    new Field { Key = ResponseHeaderKey.PARTIAL_CONTENT, Value = (contentLength < chunk)? (start + chunk_size).ToString() + '-' + (start + chunk - 1).ToString() : null},
                    new Field { Key = ResponseHeaderKey.CONTENT_TYPE,  Value = data.GetFieldValue(ResponseHeaderKey.CONTENT_TYPE) as string},
                };
            }

            return data;
        }
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Gets the length of the data.
        /// </summary>
        /// <param name="range">The range.</param>
        /// <param name="startPosition">The start position.</param>
        /// <param name="fileLength">Length of the file.</param>
        /// <returns>System.Int64.</returns>
        private static long GetDataLength(string[] range, 
            long startPosition, long fileLength)
        {
            // A single entry means an open range, from the start to the end of the file.
            if (range.Length < 2)
            {
                return fileLength - startPosition;
            }
            else if (range.Length > 2)
            {
                // More than two parts, as a multi-range header would give, yields zero bytes.
                return 0;
            }

            // For ["100","199"] on a 1000-byte file the result is 100 bytes; an end before the
            // start gives zero.
            if (long.TryParse(range[1], out long end) && end < fileLength)
            {
                if (end >= startPosition)
                {
                    return end - startPosition + 1;
                }

                return 0;
            }

            // An unparsable end, including the empty one from "100-", or an end at or past the
            // file length serves the rest of the file.
            return fileLength - startPosition;
        }
        #endregion
    }
}

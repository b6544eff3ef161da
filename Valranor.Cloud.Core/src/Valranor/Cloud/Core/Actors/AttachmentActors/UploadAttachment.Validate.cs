using System;
using Valranor.Cloud.Core.Common.Enum;
using Valranor.Cloud.Core.Security;
using Valranor.Cloud.Toolkit.Bundles.Attachment;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.AttachmentActors
{
    internal partial class UploadAttachment
    {
        /// <summary>
        /// Takes the file's bytes (a JSON client sends them as numbers), checks the record and the
        /// caller's right to attach to it, makes a PDF of the text when a PDF page setting is given,
        /// checks the storage quota, and reads the range and length as numbers.
        /// </summary>
        public Record Validate(Record data)
        {
            var fileName = data.GetFieldValue(FileConstant.NAME) as string;
            var fileData = PayloadCodec.ReadPayloadBytes(data, AttachmentConstant.FILE_BYTE);
            if (string.IsNullOrEmpty(fileName) || fileData == null)
            {
                throw new ArgumentException("A file name and the file data are required.");
            }

            var id = data.GetRecordId();
            RelationRules.EnsureRecordExists(data.EntityName, id);
            if (!RecordQueries.CheckAccess(data.EntityName, id, PermissionConstant.ATTACHMENT_SET, PermissionGranularity.Record))
            {
                throw new AccessViolationException(string.Format(Static.MsgNotPermission, data.EntityName));
            }

            if (data.ContainsAnyField(new[] { AttachmentConstant.CSV_TO_PDF_PAGE_SIZE, AttachmentConstant.CSV_TO_PDF_ORIENTATION, AttachmentConstant.CSV_TO_PDF_MARGIN }))
            {
                fileData = GetPdfData(data, fileName, fileData);
            }

            DomainKeyManager.EnsureQuotaAvailable(fileData.Length);
            GetLongValue(data, RequestHeaderKey.RANGES);
            GetLongValue(data, RequestHeaderKey.CONTENT_LENGTH);
            return data;
        }
    }
}

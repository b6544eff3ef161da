/*
 * Reads a JSON activity description from the first command-line argument and, only for an "Email"
 * activity in the "Send" state, turns it into an email record through the action service. Main
 * looks up the member's entity name and record, the optional regarding record, the activity's
 * email body and its attachment list, then creates a System_Email record with placeholders in the
 * subject and body filled from those records. Without attachments the email is created ready to
 * send. With attachments it is created as a Draft, and UpdateEmailAttachments copies each file
 * across and then switches the email to Send. Every call shares the static _service and _request,
 * so each step must set ActionName and Input before Perform, and Main must set _service and
 * _sessionId before UpdateActivity can run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;

namespace Business.ActivityEmailSend
{
    /// <summary>
    /// JSON contract for the command-line argument; each member binds to the key of the same name,
    /// and a key that is absent leaves the member null.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute()]
    public class InputData
    {
        [System.Runtime.Serialization.DataMemberAttribute(Name = "ActivityId")]
        public string ActivityId;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "ActivityType")]
        public string ActivityType;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "Subject")]
        public string Subject;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "FromEmail")]
        public string FromEmail;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "CCEmail")]
        public string CCEmail;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "EmailState")]
        public string EmailState;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "MemberType")]
        public string MemberType;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "MemberId")]
        public string MemberId;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "RegardingType")]
        public string RegardingType;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "RegardingId")]
        public string RegardingId;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "SessionId")]
        public string SessionId;

        [System.Runtime.Serialization.DataMemberAttribute(Name = "ServiceUrl")]
        public string ServiceUrl;
    }

    class Program
    {
        /// <summary>
        /// Kept so UpdateActivity can put the session back on the shared request before writing the
        /// outcome.
        /// </summary>
        private static string _sessionId;
        /// <summary>
        /// Created once in Main and used for every Perform call, including those made by the helper
        /// methods.
        /// </summary>
        private static RalvoRia.ActionServiceReference.IActionService _service;
        /// <summary>
        /// Reused by every call; each step overwrites ActionName and Input in place, so later steps
        /// inherit whatever an earlier step left there.
        /// </summary>
        private static RalvoRia.ActionServiceReference.ActionRequest _request;

        /// <summary>
        /// Expects the whole JSON object in args[0]; parse or service exceptions are not caught
        /// here.
        /// </summary>
        private static void Main(string[] args)
        {
            InputData input;
            using (MemoryStream msInput = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(InputData));
                input = (InputData)serializer.ReadObject(msInput);
            }

            // The comparisons are ordinal and case-sensitive, and a null value also fails them;
            // such activities are left untouched, with nothing written back.
            if (!"Email".Equals(input.ActivityType, StringComparison.Ordinal) ||
                !"Send".Equals(input.EmailState, StringComparison.Ordinal))
                return;

            // The factory swaps the last path segment of ServiceUrl for rest-action.svc/perform,
            // so "app/main.svc" becomes "app/rest-action.svc/perform".
            _service = RalvoRia.ActionServiceReference.ActionServiceFactory.GetService(input.ServiceUrl);
            _sessionId = input.SessionId;
            _request = new RalvoRia.ActionServiceReference.ActionRequest { SessionId = _sessionId };

            // Status 1 is written back as EmailState "Failed" by UpdateActivity, with the text
            // printed to standard error.
            if (string.IsNullOrEmpty(input.MemberType) || string.IsNullOrEmpty(input.MemberId))
            {
                UpdateActivity(input.ActivityId, 1, "Required: Member!");
                return;
            }

            // First lookup: the System_Entity row whose ID is MemberType, asking only for its
            // SystemName column, which names the member's own entity.
            var data = new RalvoRia.ActionServiceReference.Record
                       {
                           EntityName = "System_Entity",
                           Fields =
                               new[]
                               {
                                   new RalvoRia.ActionServiceReference.Field
                                   { Key = "System_EntityId", Value = input.MemberType },
                                   new RalvoRia.ActionServiceReference.Field
                                   { Key = "Columns", Value = "SystemName" }
                               }
                       };

            _request.ActionName = "RetrieveRecord";
            _request.Input = data;
            var response = _service.Perform(_request);
            var output = response.Output as RalvoRia.ActionServiceReference.Record;
            // No fields back means MemberType named no entity.
            if (output == null || output.Fields == null || output.Fields.Length < 1)
            {
                UpdateActivity(input.ActivityId, 1, "Invalid: Member Type!");
                return;
            }

            // data is still the object held in _request.Input, so changing its fields changes the
            // next request without reassigning Input. If SystemName is "Contact", the key becomes
            // "ContactId", the value becomes MemberId, and "*" asks for all columns.
            data.EntityName = Convert.ToString(output.Fields[0].Value);
            data.Fields[0].Key = data.EntityName + "Id";
            data.Fields[0].Value = input.MemberId;
            data.Fields[1].Value = "*";
            response = _service.Perform(_request);
            output = response.Output as RalvoRia.ActionServiceReference.Record;
            if (output == null)
            {
                UpdateActivity(input.ActivityId, 1, "Invalid: Member Id!");
                return;
            }

            // The lookup ignores key case; a non-string Email value turns into null here and is
            // reported as missing.
            var emailTo = GetFieldValue(output, "Email") as string;
            if (string.IsNullOrEmpty(emailTo))
            {
                UpdateActivity(input.ActivityId, 1, "Missing: Member Email!");
                return;
            }

            // An empty field list lets GetFieldValue search this record safely when no regarding
            // data is found.
            RalvoRia.ActionServiceReference.Record regardingData = new RalvoRia.ActionServiceReference.Record
                                                                           { Fields = new RalvoRia.ActionServiceReference.Field[0] };
            // The regarding record is optional and needs both type and ID; if either lookup finds
            // nothing, the email is still sent without regarding values.
            if (!string.IsNullOrEmpty(input.RegardingType) && !string.IsNullOrEmpty(input.RegardingId))
            {
                // The key must be reset because the member step renamed it to the member entity's
                // ID key.
                data.EntityName = "System_Entity";
                data.Fields[0].Key = "System_EntityId";
                data.Fields[0].Value = input.RegardingType;
                data.Fields[1].Value = "SystemName";

                response = _service.Perform(_request);
                var entityOutput = response.Output as RalvoRia.ActionServiceReference.Record;
                if (entityOutput != null && entityOutput.Fields != null && entityOutput.Fields.Length > 0)
                {
                    data.EntityName = Convert.ToString(entityOutput.Fields[0].Value);
                    data.Fields[0].Value = input.RegardingId;
                    data.Fields[1].Value = "*";
                    response = _service.Perform(_request);
                    if (response.Output != null)
                        regardingData = response.Output as RalvoRia.ActionServiceReference.Record;
                }
            }

            // Reads only the activity's EmailBody column; when no record comes back the body is an
            // empty string.
            data.EntityName = "Business_Activity";
            data.Fields[0].Key = "Business_ActivityId";
            data.Fields[0].Value = input.ActivityId;
            data.Fields[1].Value = "EmailBody";
            response = _service.Perform(_request);
            var emailBodyRecord = response.Output as RalvoRia.ActionServiceReference.Record;
            string emailBody = emailBodyRecord != null && emailBodyRecord.Fields.Length > 0
                                   ? Convert.ToString(emailBodyRecord.Fields[0].Value)
                                   : "";

            // Input still holds the Business_Activity record set just above, so the attachment
            // list is requested for the same activity.
            _request.ActionName = "RetrieveAttachmentList";
            response = _service.Perform(_request);
            var attachmentList = response.Output as RalvoRia.ActionServiceReference.Record;
            // The list value may come back as a string array or an object array;
            // GetAttachmentNames gives null for any other shape, which counts as no attachments.
            var attachmentNames = attachmentList != null && attachmentList.Fields.Length > 0
                                      ? GetAttachmentNames(attachmentList.Fields[0].Value)
                                      : new string[0];
            var addAttachments = attachmentNames != null && attachmentNames.Length > 0;

            // A new record, so Input has to be assigned again below. With attachments the email
            // starts as "Draft", so it is not sent before its files are added;
            // UpdateEmailAttachments later sets it to "Send".
            data = new RalvoRia.ActionServiceReference.Record
                   {
                       EntityName = "System_Email",
                       Fields =
                           new[]
                           {
                               new RalvoRia.ActionServiceReference.Field { Key = "FromEmail", Value = input.FromEmail },
                               new RalvoRia.ActionServiceReference.Field { Key = "CCEmail", Value = input.CCEmail },
                               new RalvoRia.ActionServiceReference.Field { Key = "ToEmail", Value = emailTo },
                               new RalvoRia.ActionServiceReference.Field
                               { Key = "Subject", Value = ProcessPlaceHolder(input.Subject, input.ActivityId, output, regardingData) },
                               new RalvoRia.ActionServiceReference.Field
                               { Key = "Body", Value = ProcessPlaceHolder(emailBody, input.ActivityId, output, regardingData) },
                               new RalvoRia.ActionServiceReference.Field
                               { Key = "EmailState", Value = addAttachments ? "Draft" : "Send" },
                               new RalvoRia.ActionServiceReference.Field { Key = "IsBodyHtml", Value = "True" }
                           }
                   };

            _request.ActionName = "CreateRecord";
            _request.Input = data;
            response = _service.Perform(_request);
            // On success, CreateRecord's Output is read as the new email record's ID string, which
            // the attachment step needs.
            if (!string.IsNullOrEmpty(response.ErrorMessage))
                UpdateActivity(input.ActivityId, 1, response.ErrorMessage);
            else if (addAttachments)
                UpdateEmailAttachments(input.ActivityId, response.Output as string, attachmentNames);
            else
                UpdateActivity(input.ActivityId, 2, "");
        }

        private static readonly System.Text.RegularExpressions.Regex _getFieldPlaceHolders =
            new System.Text.RegularExpressions.Regex(@"\(@([a-z]|[A-Z])([a-z]|[A-Z]|[0-9]|_)*\)");

        /// <summary>
        /// Returns a string array unchanged, converts an object array element by element (a
        /// non-string element throws InvalidCastException), and returns null for anything else.
        /// </summary>
        private static string[] GetAttachmentNames(object listObject)
        {
            var names = listObject as string[];
            if (names != null) return names;

            var values = listObject as Object[];
            if (values == null) return null;

            names = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                names[i] = (string)values[i];

            return names;
        }

        /// <summary>
        /// Returns a byte array unchanged, or builds one from an object array of boxed ints,
        /// casting each to byte; an element that is not a boxed int throws InvalidCastException.
        /// Any other value gives null.
        /// </summary>
        private static byte[] GetAttachmentData(object dataObject)
        {
            var bytes = dataObject as byte[];
            if (bytes != null) return bytes;

            var values = dataObject as Object[];
            if (values == null) return null;

            bytes = new byte[values.Length];
            for (int i = 0; i < values.Length; i++)
                bytes[i] = (byte)((int)values[i]);

            return bytes;
        }

        /// <summary>
        /// For each name, downloads the file from the activity and uploads it to the email record.
        /// The first error marks the activity Failed and stops, leaving the email as a Draft. After
        /// every file is copied, the email is set to Send and the activity to Sent.
        /// </summary>
        private static void UpdateEmailAttachments(string activityId, string emailRecordId,
                                                   IEnumerable<string> attachmentNames)
        {
            // Built once and reused; each pass changes only the file name, keeping the activity
            // ID.
            var inputData = new RalvoRia.ActionServiceReference.Record
                            {
                                EntityName = "Business_Activity",
                                Fields =
                                    new[]
                                    {
                                        new RalvoRia.ActionServiceReference.Field
                                        { Key = "Business_ActivityId", Value = activityId },
                                        new RalvoRia.ActionServiceReference.Field { Key = "FileName" }
                                    }
                            };

            // Also reused across passes; only FileName and FileData change per file.
            var outputData = new RalvoRia.ActionServiceReference.Record
                             {
                                 EntityName = "System_Email",
                                 Fields =
                                     new[]
                                     {
                                         new RalvoRia.ActionServiceReference.Field
                                         { Key = "System_EmailId", Value = emailRecordId },
                                         new RalvoRia.ActionServiceReference.Field { Key = "FileName" },
                                         new RalvoRia.ActionServiceReference.Field { Key = "FileData" }
                                     }
                             };

            foreach (var attachmentName in attachmentNames)
            {
                inputData.Fields[1].Value = attachmentName;
                _request.ActionName = "DownloadAttachment";
                _request.Input = inputData;
                var response = _service.Perform(_request);
                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    UpdateActivity(activityId, 1, response.ErrorMessage);
                    return;
                }

                var output = response.Output as RalvoRia.ActionServiceReference.Record;
                // If the download returns no fields, null is uploaded as the file data.
                var fileData = output != null && output.Fields.Length > 0
                                   ? GetAttachmentData(output.Fields[0].Value)
                                   : null;

                outputData.Fields[1].Value = attachmentName;
                outputData.Fields[2].Value = fileData;
                _request.ActionName = "UploadAttachment";
                _request.Input = outputData;
                response = _service.Perform(_request);
                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    UpdateActivity(activityId, 1, response.ErrorMessage);
                    return;
                }
            }

            // EntityName stays System_Email; only the fields are swapped, turning the record into
            // an update of EmailState for the same email ID.
            outputData.Fields =
                new[]
                {
                    new RalvoRia.ActionServiceReference.Field { Key = "System_EmailId", Value = emailRecordId },
                    new RalvoRia.ActionServiceReference.Field { Key = "EmailState", Value = "Send" }
                };

            _request.ActionName = "UpdateRecord";
            _request.Input = outputData;
            var actionResponse = _service.Perform(_request);
            if (!string.IsNullOrEmpty(actionResponse.ErrorMessage))
                UpdateActivity(activityId, 1, actionResponse.ErrorMessage);
            else
                UpdateActivity(activityId, 2, "");
        }

        /// <summary>
        /// Any status above 1 is written as "Sent", and anything else as "Failed"; the number
        /// itself also goes into Status. The session ID is set again because the shared request is
        /// reused here.
        /// </summary>
        private static void UpdateActivity(string activityId, int activityStatus, string errorMessage)
        {
            var data = new RalvoRia.ActionServiceReference.Record
                       {
                           EntityName = "Business_Activity",
                           Fields =
                               new[]
                               {
                                   new RalvoRia.ActionServiceReference.Field
                                   { Key = "Business_ActivityId", Value = activityId },
                                   new RalvoRia.ActionServiceReference.Field
                                   { Key = "EmailState", Value = activityStatus > 1 ? "Sent" : "Failed" },
                                   new RalvoRia.ActionServiceReference.Field
                                   { Key = "Status", Value = activityStatus }
                               }
                       };

            _request.ActionName = "UpdateRecord";
            _request.Input = data;
            _request.SessionId = _sessionId;
            var response = _service.Perform(_request);

            // The caller's message and the service's error are joined; "" plus a null service
            // error leaves it empty, so nothing is printed.
            errorMessage += response.ErrorMessage;
            if (!string.IsNullOrEmpty(errorMessage))
                Console.Error.Write(errorMessage);
        }

        private static string ProcessPlaceHolder(string input,
                                                 string activityId,
                                                 RalvoRia.ActionServiceReference.Record memberRecord,
                                                 RalvoRia.ActionServiceReference.Record regardingRecord)
        {
            var matches = _getFieldPlaceHolders.Matches(input ?? "");
            if (matches.Count < 1)
                return input;

            var fields = new System.Collections.Generic.List<string>();
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                if (!fields.Contains(match.Value))
                    fields.Add(match.Value);
            }

            var value = new StringBuilder(input);
            if (fields.Contains("(@Business_ActivityId)"))
            {
                value.Replace("(@Business_ActivityId)", activityId);
                fields.Remove("(@Business_ActivityId)");
            }

            foreach (var fieldName in fields)
            {
                // Strips the parentheses and then the leading "@", so "(@City)" becomes "City".
                var name = fieldName.Trim(new[] { '(', ')' }).Substring(1);
                // The member record wins; a field it lacks or holds as null falls through to the
                // regarding record. If both lack it, Convert.ToString gives "", so the placeholder
                // is removed.
                var replaceValue = Convert.ToString(GetFieldValue(memberRecord, name) ?? GetFieldValue(regardingRecord, name));

                value.Replace(fieldName, replaceValue);
            }

            // Runs last so that escaped "(@@" text becomes "(@" without being replaced.
            return value.Replace("(@@", "(@").ToString();
        }

        /// <summary>
        /// Returns the value of the first field whose key matches the name, ignoring case, or null
        /// if none does; the record and its Fields must not be null.
        /// </summary>
        public static object GetFieldValue(RalvoRia.ActionServiceReference.Record data, string fieldName)
        {
            foreach (var field in data.Fields)
            {
                if (fieldName.Equals(field.Key, StringComparison.OrdinalIgnoreCase))
                    return field.Value;
            }

            return null;
        }
    }
}

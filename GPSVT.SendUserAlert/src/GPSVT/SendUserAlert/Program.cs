/*
 * Reads an alert rule as JSON from the first command-line argument and acts only on type "10"
 * rules in the Published state. For those, it fetches the vehicle and track records and fills
 * placeholders in the alert message from the track. It then sends the message by SMS and/or email
 * by creating System_SMS and System_Email records through the action service. The static fields
 * hold the service, the session id and two reusable requests: RetrieveRecord overwrites
 * _retrieveRequest, and SendSMS, SendEmail, the history insert and the rule update all overwrite
 * _createRequest, so the calls must run one after another. After sending, it writes a
 * GPSVT_AlertHistory record and then updates the rule's last alert time and its Sent or Failed
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using RalvoRia.ActionServiceReference;

namespace GPSVT.SendUserAlert
{
    /// <summary>
    /// Shape of the JSON argument, bound by public property name. The four channel flags count as
    /// set when they equal "True" in any letter case, and ServiceUrl locates the action service
    /// endpoint.
    /// </summary>
    public class AlertRuleInfo
    {
        public string AlertRuleId { get; set; }
        public string VehicleId { get; set; }
        public string TrackId { get; set; }
        public string AlertRuleType { get; set; }
        public string SMSToCustomer { get; set; }
        public string CustomerPhone { get; set; }
        public string EmailToCustomer { get; set; }
        public string CustomerEmail { get; set; }
        public string SMSToInternalUser { get; set; }
        public string InternalPhone { get; set; }
        public string EmailToInternalUser { get; set; }
        public string InternalEmail { get; set; }
        public string AlertMessage { get; set; }
        public string EmailTemplateId { get; set; }
        public string AlertRuleState { get; set; }
        public string FromPhone { get; set; }
        public string FromEmail { get; set; }
        public string SessionId { get; set; }
        public string ServiceUrl { get; set; }
    }
    class Program
    {
        private static string _sessionId;
        private static IActionService _service;
        private static ActionRequest _retrieveRequest;
        private static ActionRequest _createRequest;
        private static readonly Regex _getFieldPlaceHolders = new Regex(@"\(@([a-z]|[A-Z])([a-z]|[A-Z]|[0-9]|_)*\)");

        /// <summary>
        /// Expects the JSON in args[0]. With no arguments, indexing args throws
        /// IndexOutOfRangeException before anything is sent.
        /// </summary>
        static void Main(string[] args)
        {
            var readerInfo = new DataContractJsonSerializer(typeof(AlertRuleInfo));
            AlertRuleInfo info;
            // The JSON is encoded as UTF-8 before it is parsed.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(args[0])))
                info = (AlertRuleInfo)readerInfo.ReadObject(stream);

            // Both checks are ordinal and case-sensitive, and a null type or state also ends the
            // run.
            if (!"10".Equals(info.AlertRuleType, StringComparison.Ordinal)
                || !"Published".Equals(info.AlertRuleState, StringComparison.Ordinal))
                return;

            _service = ActionServiceFactory.GetService(info.ServiceUrl);
            _sessionId = info.SessionId;
            // The two empty fields are fixed slots that RetrieveRecord refills on every call: one
            // for the column list and one for the record id.
            _retrieveRequest = new ActionRequest
                                {
                                    ActionName = "RetrieveRecord",
                                    Input = new Record
                                            {
                                                Fields = new[] 
                                                            {
                                                                new Field(),
                                                                new Field()
                                                            }
                                            },
                                    SessionId = _sessionId
                                };
            _createRequest = new ActionRequest
                                 {
                                     ActionName = "CreateRecord",
                                     Input = new Record(),
                                     SessionId = _sessionId
                                 };

            var vehicleRecord = RetrieveRecord("GPSVT_Vehicle", "VehicleNumber", info.VehicleId);
            // Only the VehicleNumber column was requested, so it is Fields[0].
            var vehicleNumber = vehicleRecord.Fields[0].Value as string;

            var trackRecord = RetrieveRecord("GPSVT_Track", "*", info.TrackId);
            // Writes the vehicle number into the track's first VehicleNumber field, so that a
            // (@VehicleNumber) placeholder resolves to it. If the track has no such field, nothing
            // changes.
            foreach (var field in trackRecord.Fields)
            {
                if ("VehicleNumber".Equals(field.Key, StringComparison.Ordinal))
                {
                    field.Value = vehicleNumber;
                    break;
                }
            }
            var message = ProcessPlaceHolder(info.AlertMessage, trackRecord);

            // Every channel is appended with a trailing comma, and the last comma is cut off
            // further down. Example: "Web,SMS," becomes "Web,SMS".
            string serviceChannel = "Web,";

            string toPhone = null;
            string recordId_SystemSMS = null;
            string smsState = null;
            if ("True".Equals(info.SMSToCustomer, StringComparison.OrdinalIgnoreCase)
                || "True".Equals(info.SMSToInternalUser, StringComparison.OrdinalIgnoreCase))
            {
                // Only numbers whose own flag is set are joined. An empty side leaves a stray
                // comma, which Trim(',') removes. Example: ",+1-555 123" becomes "1555123".
                toPhone = (("True".Equals(info.SMSToCustomer, StringComparison.OrdinalIgnoreCase) ? info.CustomerPhone : null)
                    + "," + ("True".Equals(info.SMSToInternalUser, StringComparison.OrdinalIgnoreCase) ? info.InternalPhone : null))
                    .Trim(',').Replace("+", "").Replace("-", "").Replace(".", "").Replace("#", "").Replace(" ", "");
                // If nothing is left after cleanup, no SMS is sent, and the empty toPhone is still
                // stored in the history.
                if (!string.IsNullOrEmpty(toPhone))
                {
                    recordId_SystemSMS = SendSMS(info.FromPhone, toPhone, message);
                    Record systemSmsRecord;
                    // SMS counts as a channel only when the create call returned an id and that
                    // System_SMS record could be read back. smsState is whatever state the record
                    // holds at that moment.
                    if (recordId_SystemSMS != null
                        && (systemSmsRecord = RetrieveRecord("System_SMS", "SMSState", recordId_SystemSMS)) != null)
                    {
                        smsState = systemSmsRecord.Fields[0].Value as string;
                        serviceChannel += "SMS,";
                    }
                }
            }

            string toEmail = null;
            string recordId_SystemEmail = null;
            string emailState = null;

            if ("True".Equals(info.EmailToCustomer, StringComparison.OrdinalIgnoreCase)
                || "True".Equals(info.EmailToInternalUser, StringComparison.OrdinalIgnoreCase))
            {
                // Addresses whose own flag is set are joined by a comma as given, and no other
                // cleanup is done.
                toEmail =
                    (("True".Equals(info.EmailToCustomer, StringComparison.OrdinalIgnoreCase) ? info.CustomerEmail : null)
                    + "," + ("True".Equals(info.EmailToInternalUser, StringComparison.OrdinalIgnoreCase) ? info.InternalEmail : null)).Trim(',');
                if (!string.IsNullOrEmpty(toEmail))
                {
                    // The flattened message becomes the subject passed to SendEmail. Example:
                    // "a\r\n b" turns into "a" and "b" separated by three spaces, the first pass
                    // of double-space collapsing leaves two spaces, and the second pass leaves
                    // one, giving "a b".
                    string emailBody = message.Replace("\n", " ").Replace("\r", " ").Replace("  ", " ").Replace("  ", " ");

                    Record emailTemplate = null;
                    string htmlBody;
                    string isHtmlBody;
                    // A template is used only when its id is given and its Content could be read.
                    // Its placeholders are filled from the same track record, and it is sent as
                    // HTML.
                    if (!string.IsNullOrEmpty(info.EmailTemplateId)
                        && (emailTemplate = RetrieveRecord("GPSVT_EmailTemplate", "Content", info.EmailTemplateId)) != null)
                    {
                        htmlBody = ProcessPlaceHolder(Convert.ToString(emailTemplate.Fields[0].Value), trackRecord);
                        isHtmlBody = "True";
                    }
                    else
                    {
                        // Without a usable template, the unflattened message is sent as a
                        // plain-text body.
                        htmlBody = message;
                        isHtmlBody = "False";
                    }

                    // The argument order puts emailBody into the Subject field and htmlBody into
                    // the Body field.
                    recordId_SystemEmail = SendEmail(info.FromEmail, toEmail, emailBody, htmlBody, isHtmlBody);
                    Record systemEmailRecord = null;
                    // The Email channel and emailState follow the same read-back rule as SMS.
                    if (recordId_SystemEmail != null
                        && (systemEmailRecord = RetrieveRecord("System_Email", "EmailState", recordId_SystemEmail)) != null)
                    {
                        emailState = systemEmailRecord.Fields[0].Value as string;
                        serviceChannel += "Email,";
                    }
                }
            }

            serviceChannel = serviceChannel.Substring(0, serviceChannel.Length - 1);
            // Only the UTC date comes from the clock; the time part is written as the fixed text
            // "T00:00:00Z".
            var alertedOn = DateTime.UtcNow.ToString("yyyy-MM-ddT00:00:00Z");

            _createRequest.Input.EntityName = "GPSVT_AlertHistory";
            _createRequest.Input.Fields =
                new[]
                {
                    new Field {Key = "VehicleId", Value = info.VehicleId},
                    new Field {Key = "TrackId", Value = info.TrackId},
                    new Field {Key = "AlertRuleId", Value = info.AlertRuleId},
                    new Field {Key = "AlertRuleType", Value = info.AlertRuleType},
                    new Field {Key = "AlertChannel", Value = serviceChannel},
                    new Field {Key = "AlertMessage", Value = message},
                    new Field {Key = "AlertOn", Value = alertedOn},
                    new Field {Key = "ToPhone", Value = toPhone},
                    new Field {Key = "SystemSMSId", Value = recordId_SystemSMS},
                    new Field {Key = "SMSState", Value = smsState},
                    new Field {Key = "ToEmail", Value = toEmail},
                    new Field {Key = "SystemEmailId", Value = recordId_SystemEmail},
                    new Field {Key = "EmailState", Value = emailState}
                };
            // If the history insert reports an error, the run stops here and the alert rule is not
            // updated.
            var response = _service.Perform(_createRequest);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
            {
                Console.Error.Write(response.ErrorMessage);
                return;
            }

            // Reuses the create request as an update. The key field name follows the
            // entity-name-plus-"Id" pattern that RetrieveRecord also uses.
            _createRequest.ActionName = "UpdateRecord";
            _createRequest.Input.EntityName = "GPSVT_AlertRule";
            _createRequest.Input.Fields =
                new[]
                {
                    new Field {Key = "GPSVT_AlertRuleId", Value = info.AlertRuleId},
                    new Field {Key = "LastAlertOn", Value = alertedOn},
                    new Field {Key = "AlertRuleState",
                        Value = "Failed".Equals(smsState, StringComparison.Ordinal)
                                    || "Failed".Equals(emailState, StringComparison.Ordinal) ? "Failed" : "Sent"}
                };
            response = _service.Perform(_createRequest);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
                Console.Error.Write(response.ErrorMessage);
        }

        /// <summary>
        /// Creates a System_SMS record in the "Send" state. An error is only written to stderr, and
        /// Output is still returned: it is null when it is not a string, which the caller reads as
        /// "not sent".
        /// </summary>
        private static string SendSMS(string fromPhone, string toPhone, string alertMessage)
        {
            _createRequest.Input.EntityName = "System_SMS";
            _createRequest.Input.Fields =
                new[]
                {
                    new Field {Key = "FromPhone", Value = fromPhone},
                    new Field {Key = "ToPhone", Value = toPhone},
                    new Field {Key = "Message", Value = alertMessage},
                    new Field {Key = "SMSState", Value = "Send"}
                };
            var response = _service.Perform(_createRequest);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
                Console.Error.Write(response.ErrorMessage);
            return response.Output as string;
        }

        /// <summary>
        /// Works like SendSMS for a System_Email record, with isBodyHtml passed through as the text
        /// "True" or "False".
        /// </summary>
        private static string SendEmail(string fromEmail, string toEmail, string subject, string emailBody, string isBodyHtml)
        {
            _createRequest.Input.EntityName = "System_Email";
            _createRequest.Input.Fields =
                new[]
                {
                    new Field {Key = "FromEmail", Value = fromEmail},
                    new Field {Key = "ToEmail", Value = toEmail},
                    new Field {Key = "Subject", Value = subject},
                    new Field {Key = "Body", Value = emailBody},
                    new Field {Key = "EmailState", Value = "Send"},
                    new Field {Key = "IsBodyHtml", Value = isBodyHtml}
                };
            var response = _service.Perform(_createRequest);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
                Console.Error.Write("Send Email: " + response.ErrorMessage);
            return response.Output as string;
        }

        /// <summary>
        /// Fills the two fixed slots: "Columns" gets the column list ("*" for all), and the id key
        /// is the entity name plus "Id". Example: "GPSVT_Vehicle" gives "GPSVT_VehicleId". The
        /// result is null whenever Output is not a Record, such as after an error.
        /// </summary>
        private static Record RetrieveRecord(string entityName, string columns, string recordId)
        {
            _retrieveRequest.Input.EntityName = entityName;
            _retrieveRequest.Input.Fields[0].Key = "Columns";
            _retrieveRequest.Input.Fields[0].Value = columns;
            _retrieveRequest.Input.Fields[1].Key = entityName + "Id";
            _retrieveRequest.Input.Fields[1].Value = recordId;
            var response = _service.Perform(_retrieveRequest);
            if (!string.IsNullOrEmpty(response.ErrorMessage))
                Console.Error.Write(response.ErrorMessage);
            return response.Output as Record;
        }

        private static string ProcessPlaceHolder(string input, Record trackRecord)
        {
            var matches = _getFieldPlaceHolders.Matches(input);
            if (matches.Count < 1)
                return input;

            // Distinct placeholders are collected so that each one is replaced once across the
            // whole text.
            var phList = new List<string>();
            foreach (Match match in matches)
            {
                if (!phList.Contains(match.Value))
                    phList.Add(match.Value);
            }

            var eSb = new StringBuilder(input);
            foreach (var esph in phList)
            {
                // Example: "(@Speed)" loses its parentheses to give "@Speed", then its first
                // character to give "Speed". An unknown field becomes an empty string.
                var fieldName = esph.Trim('(', ')').Substring(1);
                var val = GetFieldValue(trackRecord, fieldName);
                eSb.Replace(esph, val);
            }
            // Turns the escaped form "(@@Name)", which the pattern never matches, back into the
            // literal text "(@Name)".
            return eSb.Replace("(@@", "(@").ToString();
        }

        /// <summary>
        /// Returns the value of the first field whose key matches ignoring case, or an empty string
        /// when there is no match. Convert.ToString also turns a null value into an empty string.
        /// </summary>
        private static string GetFieldValue(Record data, string fieldName)
        {
            for (int idx = 0; idx < data.Fields.Length; idx++)
            {
                var field = data.Fields[idx];
                if (fieldName.Equals(field.Key, StringComparison.OrdinalIgnoreCase))
                    return Convert.ToString(field.Value);
            }
            return string.Empty;
        }
    }
}

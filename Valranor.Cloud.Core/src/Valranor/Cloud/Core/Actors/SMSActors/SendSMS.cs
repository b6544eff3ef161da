/*
 * Sends a stored SMS by calling a provider URL and writes the outcome back to the SMS row. Perform
 * acts only on records whose entity is the SMS component and reads that row's API key. Each needed
 * value is taken from the incoming record first and the stored row second. It then finds provider
 * settings for the key, renders the provider path template and downloads the resulting URI. One
 * StringBuilder holds the SELECT, then is cleared and reused for the UPDATE, whose SET part
 * depends on the outcome.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.SMSActors
{
    internal class SendSMS : IRecordProcessor, IRecordValidator
    {
        public Record Validate(Record data)
        {
            return data;
        }

        public object Perform(Record data)
        {
            var entity = data.GetFieldValue(Field.Entity) as string;
            // Any other entity, or none, returns an empty string without running a query.
            if (!string.Equals(Storage.Sms.SmsComponent, entity, StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            var recordId = data.GetRecordId();
            var sbSelect = new StringBuilder(); 
            sbSelect.AppendFormat(" SELECT {0} ", Field.ApiKey) ;
            sbSelect.AppendFormat(" FROM {0} WHERE ", Storage.Sms.SmsComponent);
            sbSelect.AppendFormat(" {0}='{1}' ", Storage.Sms.SmsComponent + Field.Id, (recordId ?? string.Empty).Replace("'", "''"));

            var storedRecord = DataAccess.QuerySingleRecord(sbSelect, Setup.CloudTable);
            string apikey = GetEitherFieldValue(data, storedRecord, Field.ApiKey) as string;
            string destination = GetEitherFieldValue(data, storedRecord, Field.Origin) as string;

            // A missing API key or destination, or provider settings lacking a host or path, end
            // the call with an empty string and no status update.
            if (string.IsNullOrEmpty(apikey) || string.IsNullOrEmpty(destination))
                return string.Empty;

            var smsRecord = DomainKeyManager.FindDomainRecord(apikey);
            if (smsRecord == null || string.IsNullOrEmpty(smsRecord.Host) || string.IsNullOrEmpty(smsRecord.Path))
                return string.Empty;

            var property = new Record
                               {
                                   EntityName = Storage.Sms.Properties,
                                   Fields = new[]
                                                {
                                                    new Field {Key = Field.ApiKey, Value = apikey},
                                                    new Field {Key = Field.Origin, Value = destination},
                                                    new Field {Key = Field.Message, 
                                                        Value = GetEitherFieldValue(data, storedRecord, Field.Message) as string},
                                                    new Field {Key = Field.Name, Value = smsRecord.UserName},
                                                    new Field {Key = Field.Span, Value = smsRecord.Password}
                                                }
                               };

            // Each property value passes through Uri.EscapeDataString as it is placed into the
            // path template, and the result becomes the query of the provider URI.
            smsRecord.Builder.Query = TemplateHelper.RenderTemplate(smsRecord.Path, property, Uri.EscapeDataString);
            sbSelect.Clear();
            sbSelect.AppendFormat(" UPDATE {0} SET ", Storage.Sms.SmsComponent);

            string result;
            try
            {
                string response;
                using (var webClient = new WebClient())
                {
                    response = webClient.DownloadString(smsRecord.Builder.Uri);
                }

                // Success means the response contains smsRecord.Query, ignoring case. The status
                // then becomes Resource.Transmitted with a delivery time in the sortable "s"
                // format, and Setup.Success is returned.
                if (response.IndexOf(smsRecord.Query, StringComparison.OrdinalIgnoreCase) > -1)
                {
                    sbSelect.AppendFormat(" {0}='{1}', {2}='", Field.Status, Resource.Transmitted, Field.Delivery);
                    sbSelect.Append(DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture));
                    sbSelect.Append("' ");
                    result = Setup.Success;
                }
                else
                {
                    // A response without that marker is stored as the report, with quotes doubled,
                    // under a failed status, and Resource.Dispatched is returned.
                    sbSelect.AppendFormat(" {0}='{1}', {2}='", Field.Status, Resource.Failed, Field.Report);
                    sbSelect.Append(response.Replace("'", "''"));
                    sbSelect.Append("' ");
                    result = Resource.Dispatched;
                }
            }
            catch (SystemException exc)
            {
                // WebClient errors such as WebException derive from SystemException and land here.
                // The report holds the message, and the stored URL has the password replaced by
                // Setting.Hyphen.
                sbSelect.AppendFormat(" {0}='{1}', {2}='", Field.Status, Resource.Failed, Field.Report);
                sbSelect.Append(exc.Message.Replace("'", "''"));
                sbSelect.AppendFormat("', {0}='", Field.Url);
                if (!string.IsNullOrEmpty(smsRecord.Password))
                    sbSelect.Append(smsRecord.Builder.ToString().Replace(smsRecord.Password, Setting.Hyphen));
                else
                    sbSelect.Append(smsRecord.Builder.ToString());

                sbSelect.Append("'");
                result = Resource.Mismatched;
            }

            sbSelect.AppendFormat(" WHERE {0}='{1}' ", Storage.Sms.SmsComponent + Field.Id, (recordId ?? string.Empty).Replace("'", "''"));
            DataAccess.ExecuteCommand(sbSelect);
            return result;
        }

        /// <summary>
        /// The incoming record's value wins; the stored row is used only when that value is null.
        /// </summary>
        private static object GetEitherFieldValue(Record currentRecord, Record storedRecord, string fieldName)
        {
            return currentRecord.GetFieldValue(fieldName) ?? storedRecord.GetFieldValue(fieldName);
        }
    }
}

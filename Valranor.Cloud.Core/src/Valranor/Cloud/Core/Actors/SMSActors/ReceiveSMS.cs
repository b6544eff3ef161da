/*
 * Records an incoming SMS by running the "create SMS log" action, loaded once into a static field.
 * The action runs inside a request context built for the destination looked up by the message's
 * API key. Perform returns smsRecord.Query on a non-empty action response and Resource.Failed on
 * an empty one. It returns an empty string when there is no fallback record with a scheme, and the
 * message of any SystemException.
 */
using System;
using Valranor.Cloud.Toolkit.Data;

namespace Valranor.Cloud.Core.Actors.SMSActors
{
    internal class ReceiveSMS : IRecordProcessor, IRecordValidator
    {
        private static readonly Record _createAction = ActionDirector.GetActionRecord("create SMS log");

        public Record Validate(Record data)
        {
            return data;
        }

        public object Perform(Record data)
        {
            DateTime receivedTime;
            // A missing or unparsable time falls back to the current UTC time.
            if (!DateTime.TryParse(data.GetFieldValue(Field.Time) as string, out receivedTime))
                receivedTime = DateTime.UtcNow;
            
            var smsRecord = DomainKeyManager.GetFallbackRecord();
            if (smsRecord == null || string.IsNullOrEmpty(smsRecord.Scheme))
                return string.Empty;


            var authkey = data.GetFieldValue(Field.ApiKey) as string;
            var destination = data.GetFieldValue(Field.Origin) as string ?? smsRecord.Scheme;
            var content = data.GetFieldValue(Field.Message) as string;
            var retVal = new Record
            {
                EntityName = Storage.Sms.SmsEvent,
                Fields = new Field[5]
            };

            retVal.Fields[0] = new Field { Key = Field.ApiKey, Value = authkey };
            retVal.Fields[1] = new Field { Key = Field.Origin, Value = destination };
            retVal.Fields[2] = new Field { Key = Field.Message, Value = content };
            // ToUniversalTime converts a parsed time of unspecified kind as if it were local.
            retVal.Fields[3] = new Field { Key = Field.Time, Value = receivedTime.ToUniversalTime() };
            retVal.Fields[4] = new Field { Key = Field.Direction, Value = Setting.Pull };

            string request = null;
            try
            {
                var routeControl = RequestContext.Current.CacheName;
                request = RequestContext.Create(routeControl, string.Empty, Setting.CloudScope, new string[0]);
                // The Origin field above already holds the earlier destination; this lookup only
                // feeds the second request context.
                destination = RecordStore.GetStringValue(Storage.Tables.Cloud, authkey);
                RequestContext.Evict(request);
                request = RequestContext.Create(routeControl, destination, Setting.SmsScope, new string[0]);
                ThreadScope.Initialize();
                var response = ActionDirector.Execute(_createAction, retVal, false) as string;
                return string.IsNullOrEmpty(response) ? Resource.Failed : smsRecord.Query;
            }
            catch (SystemException exc)
            {
                return exc.Message;
            }
            finally
            {
                // Evicts whichever context is current: normally the SMS-scope one, or the
                // cloud-scope one if something threw before its explicit eviction.
                if (request != null)
                    RequestContext.Evict(request);
            }
        }
    }
}

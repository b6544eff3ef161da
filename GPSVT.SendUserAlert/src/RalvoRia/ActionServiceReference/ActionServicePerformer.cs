/*
 * Sends each ActionRequest as a JSON POST to one fixed URI and reads the JSON reply into an
 * ActionResponse. Array outputs are then converted to Record[] so that callers can cast Output
 * directly. One instance reuses its two serializers across calls.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;

namespace RalvoRia.ActionServiceReference
{
    public class ActionServicePerformer : IActionService
    {
        private readonly Uri _restPerformUri;
        private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ActionRequest));
        private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof(ActionResponse));
        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        public ActionResponse Perform(ActionRequest request)
        {
            var httpRequest = (HttpWebRequest)HttpWebRequest.Create(_restPerformUri);
            httpRequest.Accept = "application/json; charset=UTF-8";
            httpRequest.ContentType = "application/json; charset=UTF-8";
            httpRequest.Method = "POST";

            // The request is serialized into a buffer first and then written to the HTTP request
            // stream as bytes.
            var stream = new MemoryStream();
            _serializer.WriteObject(stream, request);
            var bytes = stream.ToArray();

            ActionResponse response;
            using (var httpRequestStream = httpRequest.GetRequestStream())
                httpRequestStream.Write(bytes, 0, bytes.Length);

            // GetResponse throws WebException for HTTP error statuses, so only successful replies
            // reach deserialization.
            using (var httpResponse = httpRequest.GetResponse())
            using (var httpResponseStream = httpResponse.GetResponseStream())
                response = _deSerializer.ReadObject(httpResponseStream) as ActionResponse;

            // An array reply arrives as object[]. Each element is cast to Record, and any element
            // that is not a Record throws InvalidCastException.
            if (response.Output != null && response.Output.GetType() == typeof (object[]))
            {
                var outputRecords = (object[]) response.Output;
                var records = new Record[outputRecords.Length];
                for (var i = 0; i < outputRecords.Length; i++)
                    records[i] = (Record) outputRecords[i];
                response.Output = records;
            }

            return response;
        }
    }
}

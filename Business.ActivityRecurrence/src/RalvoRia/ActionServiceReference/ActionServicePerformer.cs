/*
 * Sends an ActionRequest to one fixed REST endpoint as a JSON POST and reads the JSON reply as an
 * ActionResponse. Each Perform call opens a new HTTP request, while the two serializers are built
 * once per instance and reused. When the reply's Output arrives as a plain object array, its items
 * are cast to Record so callers get a Record[].
 */
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;

namespace RalvoRia.ActionServiceReference
{
    /// <summary>
    /// Provides methods to perform ActionRequest against actrion service end points.
    /// </summary>
    public class ActionServicePerformer : IActionService
    {
        private readonly System.Uri _restPerformUri;
        private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ActionRequest));
        private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof(ActionResponse));

        public ActionServicePerformer(System.Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        /// <summary>
        /// Perform the specified request.
        /// </summary>
        /// <param name="request">request.</param>
        public ActionResponse Perform(ActionRequest request)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_restPerformUri);
            httpWebRequest.Accept = "application/json; charset=UTF-8";
            httpWebRequest.ContentType = "application/json; charset=UTF-8";
            httpWebRequest.Method = "POST";

            MemoryStream memoryStream = new MemoryStream();
            _serializer.WriteObject(memoryStream, request);

            byte[] jsonBytes = memoryStream.ToArray();

            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(jsonBytes, 0, jsonBytes.Length);
            }

            ActionResponse response;
            // With HttpWebRequest, an error status surfaces as a WebException from GetResponse
            // rather than as a returned response.
            using (WebResponse webResponse = httpWebRequest.GetResponse())
            {
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    // The as cast yields null if the reply does not deserialize to an
                    // ActionResponse.
                    response = _deSerializer.ReadObject(responseStream) as ActionResponse;
                }
            }

            // Only an exact object[] is converted; a Record[] or any other Output is returned
            // unchanged.
            if (response.Output != null && response.Output.GetType() == typeof(object[]))
            {
                var objList = (object[])response.Output;
                var recordList = new Record[objList.Length];
                for (int i = 0; i < objList.Length; i++)
                {
                    // Each item must be a Record, or the cast throws InvalidCastException.
                    recordList[i] = (Record)objList[i];
                }

                response.Output = recordList;
            }

            return response;
        }
    }
}

/*
 * Builds the IActionService that Program uses and implements a JSON-over-HTTP version of it.
 * GetService derives a REST endpoint from the given service URL and wraps it in
 * ActionServicePerformer. Its Perform serializes each ActionRequest to JSON, POSTs it and
 * deserializes the ActionResponse. GetServiceClient instead builds a SOAP client over
 * BasicHttpBinding for the action.svc endpoint.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;

namespace RalvoRia.ActionServiceReference
{
    public static class ActionServiceFactory
    {
        public static IActionService GetService(string serviceUrl)
        {
            return GetServicePerformer(serviceUrl);
        }

        private static IActionService GetServicePerformer(string serviceUrl)
        {
            string performUrl = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(performUrl));
        }

        private static IActionService GetServiceClient(string serviceUrl)
        {
            // Buffer and received-message limits are capped at 64 KB, so larger responses fail on
            // this client.
            BasicHttpBinding binding = new BasicHttpBinding
            {
                MaxBufferSize = 65536,
                MaxBufferPoolSize = 524288,
                MaxReceivedMessageSize = 65536
            };
            string serviceAddress = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            EndpointAddress endpoint = new EndpointAddress(serviceAddress);
            return new ActionServiceClient(binding, endpoint);
        }
    }

    public class ActionServicePerformer : IActionService
    {
        private readonly Uri _restPerformUri;
        /// <summary>
        /// Both serializers are built once per performer and reused for every Perform call.
        /// </summary>
        private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ActionRequest));
        private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof(ActionResponse));

        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        public ActionResponse Perform(ActionRequest request)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_restPerformUri);
            webRequest.Accept = "application/json; charset=UTF-8";
            webRequest.ContentType = "application/json; charset=UTF-8";
            webRequest.Method = "POST";

            MemoryStream requestData = new MemoryStream();
            _serializer.WriteObject(requestData, request);
            byte[] requestBytes = requestData.ToArray();

            ActionResponse response;
            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(requestBytes, 0, requestBytes.Length);
            }
            // GetResponse throws WebException for error HTTP statuses, so ErrorMessage carries
            // only errors returned inside a successful HTTP response.
            using (WebResponse webResponse = webRequest.GetResponse())
            {
                using (Stream responseStream = webResponse.GetResponseStream())
                {
                    response = _deSerializer.ReadObject(responseStream) as ActionResponse;
                }
            }

            // JSON arrays deserialize as object[]; copying them into Record[] lets callers use "as
            // Record[]". Each element must be a Record or the cast throws, and an empty array
            // becomes an empty Record[].
            if (response.Output != null && response.Output.GetType() == typeof(object[]))
            {
                object[] items = (object[])response.Output;
                Record[] records = new Record[items.Length];
                for (int i = 0; i < items.Length; i++)
                    records[i] = (Record)items[i];
                response.Output = records;
            }
            return response;
        }
    }
}

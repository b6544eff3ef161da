/*
 * Supplies the IActionService used by the balance sheet. A factory derives a REST endpoint from
 * the given service URL, and ActionServicePerformer posts each ActionRequest as JSON and reads
 * back an ActionResponse.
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
            // Keeps everything up to and including the last '/' and appends the REST path, so
            // "a/b/action.svc" becomes "a/b/rest-action.svc/perform".
            var restUrlString = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(restUrlString));
        }

        private static IActionService GetServiceClient(string serviceUrl)
        {
            var binding = new BasicHttpBinding { MaxBufferSize = 65536, MaxBufferPoolSize = 524288, MaxReceivedMessageSize = 65536 };
            var endpointUrl = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            var endpoint = new EndpointAddress(endpointUrl);
            return new ActionServiceClient(binding, endpoint);
        }
    }

    public class ActionServicePerformer : IActionService
    {
        private readonly Uri _restPerformUri;
        /// <summary>
        /// Both serializers are created once per performer and reused for every call.
        /// </summary>
        private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ActionRequest));
        private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof (ActionResponse));

        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        public ActionResponse Perform(ActionRequest request)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(_restPerformUri);
            webRequest.Accept = "application/json; charset=UTF-8";
            webRequest.ContentType = "application/json; charset=UTF-8";
            webRequest.Method = WebRequestMethods.Http.Post;
            var memoryStream = new MemoryStream();
            _serializer.WriteObject(memoryStream, request);
            var jsonBytes = memoryStream.ToArray();
            using (var requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(jsonBytes, 0, jsonBytes.Length);
            }
            ActionResponse response;
            // GetResponse throws WebException for error HTTP statuses, so only a successful
            // response reaches deserialization.
            using (var webResponse = webRequest.GetResponse())
            {
                using (var stream = webResponse.GetResponseStream())
                {
                    response = _deSerializer.ReadObject(stream) as ActionResponse;
                }
            }
            // When the deserializer produces an object[] output, copying each element into a
            // Record[] lets callers cast Output to Record[]; any element that is not a Record
            // throws InvalidCastException here.
            if (response.Output != null && response.Output.GetType() == typeof(object[]))
            {
                var outputObjs = (object[])response.Output;
                var outputRecords = new Record[outputObjs.Length];
                for (int i = 0; i < outputObjs.Length; i++) outputRecords[i] = (Record)outputObjs[i];
                response.Output = outputRecords;
            }
            return response;
        }
    }
}

/*
 * Builds an action-service endpoint from a page URL and sends each ActionRequest as JSON over HTTP
 * POST. The reply is returned as an ActionResponse.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.IO;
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
            // Everything after the last '/' is replaced, so a URL ending "/app/page" gives
            // "/app/rest-action.svc/perform". With no '/' the result is relative, and new Uri
            // throws.
            var performUri = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(performUri));
        }

        /// <summary>
        /// Builds a SOAP client for action.svc in the same directory, with buffer and message size
        /// capped at 64 KiB.
        /// </summary>
        private static IActionService GetServiceClient(string serviceUrl)
        {
            var binding = new BasicHttpBinding {MaxBufferSize = 65536, MaxBufferPoolSize = 524288, MaxReceivedMessageSize = 65536};
            var serviceUri = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            var endpointAddress = new EndpointAddress(serviceUri);
            return new ActionServiceClient(binding, endpointAddress);
        }
    }

    public class ActionServicePerformer : IActionService
    {
        private readonly Uri _restPerformUri;
        /// <summary>
        /// Both serializers are built once per performer and reused for each call.
        /// </summary>
        private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(ActionRequest));
        private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof(ActionResponse));

        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        /// <summary>
        /// Opens a fresh HttpWebRequest for every call. GetResponse throws a WebException when the
        /// server returns an error status, so only errors carried inside the response body reach
        /// ErrorMessage.
        /// </summary>
        public ActionResponse Perform(ActionRequest request)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(_restPerformUri);
            webRequest.Accept = "application/json; charset=UTF-8";
            webRequest.ContentType = "application/json; charset=UTF-8";
            webRequest.Method = "POST";

            MemoryStream parametersStream = new MemoryStream();
            _serializer.WriteObject(parametersStream, request);
            byte[] requestBytes = parametersStream.ToArray(); 
            
            using (var writeStream = webRequest.GetRequestStream())
            {
                writeStream.Write(requestBytes, 0, requestBytes.Length);
            }

            ActionResponse actionResponse;
            using (var response = webRequest.GetResponse())
            {
                using (var sr = response.GetResponseStream())
                {
                    actionResponse = _deSerializer.ReadObject(sr) as ActionResponse;
                }
            }

            //incase of record array change the typing
            if (actionResponse.Output != null && actionResponse.Output.GetType() == typeof(object[]))
            {
                // A JSON array comes back as object[]. Copying it into Record[] lets callers cast
                // Output directly, and an element that is not a Record throws InvalidCastException
                // here.
                var outputArray = (object[])actionResponse.Output;
                var recordArray = new Record[outputArray.Length];
                for(int i=0;i<outputArray.Length; i++)
                    recordArray[i] = (Record)outputArray[i];

                actionResponse.Output = recordArray;
            }

            return actionResponse;
        }
    }
}

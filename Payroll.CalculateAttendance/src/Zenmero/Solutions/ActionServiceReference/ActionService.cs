/*
 * Creates the action service used for all record requests and carries those requests over HTTP as
 * JSON. GetService derives a REST "perform" address from the base URL and returns an
 * ActionServicePerformer bound to it. Perform serializes an ActionRequest, posts it, and
 * deserializes the reply as an ActionResponse. It then turns an array Output into Record[] so that
 * callers can cast it directly. GetServiceClient builds a SOAP client on "action.svc" from the
 * same base URL.
 */
using System;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Xml.Serialization;
using System.IO;
using System.Net;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Factory method to get Action Service
    /// </summary>
    public static class ActionServiceFactory
    {
        /// <summary>
        /// Get Action Service
        /// </summary>
        /// <param name="serviceUrl">Base Service Url</param>
        /// <returns></returns>
        public static IActionService GetService(string serviceUrl)
        {
            return GetServicePerformer(serviceUrl);
        }

        private static IActionService GetServicePerformer(string serviceUrl)
        {
            // Everything up to and including the last '/' is kept and the final segment is
            // replaced, so ".../api/x.svc" becomes ".../api/rest-action.svc/perform". With no '/',
            // the index is -1 and the prefix is empty.
            var actionServiceUrl = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(actionServiceUrl));
        }

        private static IActionService GetServiceClient(string serviceUrl)
        {
            // Buffer and message limits are 64 KB, so larger replies on this binding are rejected
            // by WCF.
            var binding = new BasicHttpBinding
            {
                MaxBufferSize = 65536,
                MaxBufferPoolSize = 524288L,
                MaxReceivedMessageSize = 65536L,
            };

            var actionServiceUrl = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";

            var endpoint = new EndpointAddress(actionServiceUrl);

            return new ActionServiceClient(binding, endpoint);
        }

    }

    /// <summary>
    /// Implementation for perform using REST endpoint
    /// </summary>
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
            var streamRequest = (HttpWebRequest)WebRequest.Create(_restPerformUri);
            streamRequest.Accept = "application/json; charset=UTF-8";
            streamRequest.ContentType = "application/json; charset=UTF-8";
            streamRequest.Method = "POST";

            //Serialize input param
            var ms = new MemoryStream();
            // The whole request is serialized in memory first, so its full length is known before
            // the request stream is opened.
            _serializer.WriteObject(ms, request);
            var data = ms.ToArray();

            using (var streamFinal = streamRequest.GetRequestStream())
            {
                streamFinal.Write(data, 0, data.Length);
            }
            ActionResponse response;
            // GetResponse throws a WebException for an unsuccessful HTTP status, so such failures
            // propagate as exceptions instead of filling ErrorMessage.
            using (var streamResponse = streamRequest.GetResponse())
            {
                using (var stream = streamResponse.GetResponseStream())
                {
                    response = _deSerializer.ReadObject(stream) as ActionResponse;
                }
            }

            // The JSON deserializer returns a polymorphic Output array as object[], so it is
            // copied into a Record[]. Every element must be a Record, or the cast throws
            // InvalidCastException.
            if (response.Output != null && response.Output.GetType() == typeof(object[]))
            {
                object[] objArray = (object[])response.Output;
                Record[] records = new Record[objArray.Length];

                for (int i = 0; i < objArray.Length; ++i)
                    records[i] = (Record)objArray[i];

                response.Output = records;
            }
            return response;
        }


    }


}

/*
 * Builds the IActionService used by the transaction program from a service URL. GetService returns
 * an ActionServicePerformer, which posts each request as JSON over HTTP and reads back a JSON
 * reply. It converts an object-array Output into a Record array, so callers can cast it with as
 * Record[]. A second builder configures a SOAP client over BasicHttpBinding instead.
 */
namespace RalvoRia.ActionServiceReference
{
    using System;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization.Json;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    public static class ActionServiceFactory
    {
        public static IActionService GetService(string serviceUrl)
        {
            return GetServicePerformer(serviceUrl);
        }

        private static IActionService GetServicePerformer(string serviceUrl)
        {
            // Keeps everything up to the last slash; for example, base/action.svc becomes
            // base/rest-action.svc/perform. A URL with no slash gives LastIndexOf -1, which leaves
            // only the relative name, and new Uri rejects it.
            var rtUrl = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(rtUrl));
        }

        private static IActionService GetServiceClient(string serviceUrl)
        {
            var binding = new BasicHttpBinding
            {
                MaxBufferSize = 65536,
                MaxBufferPoolSize = 524288,
                MaxReceivedMessageSize = 65536
            };

            var url = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";

            var endpoint = new EndpointAddress(url);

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
        private readonly DataContractJsonSerializer _deSerializer = new DataContractJsonSerializer(typeof(ActionResponse));

        public ActionServicePerformer(Uri restPerformUri)
        {
            _restPerformUri = restPerformUri;
        }

        /// <summary>
        /// The request is serialized before the request stream opens, and the call then blocks on
        /// GetResponse. An HTTP error status surfaces as a WebException from GetResponse rather
        /// than as an ErrorMessage.
        /// </summary>
        public ActionResponse Perform(ActionRequest request)
        {
            var req = (HttpWebRequest)WebRequest.Create(_restPerformUri);
            req.Accept = "application/json; charset=UTF-8";
            req.ContentType = "application/json; charset=UTF-8";
            req.Method = "POST";
            var ms = new MemoryStream();
            _serializer.WriteObject(ms, request);
            var buffer = ms.ToArray();
            ActionResponse response;
            using (var rs = req.GetRequestStream())
            {
                rs.Write(buffer, 0, buffer.Length);
            }

            using (var resp = req.GetResponse())
            {
                using (var rss = resp.GetResponseStream())
                {
                    response = _deSerializer.ReadObject(rss) as ActionResponse;
                }
            }

            // Output is converted only when it was deserialized as a plain object[]; any other
            // type, including an existing Record[], is returned unchanged. Each element must be a
            // Record, or the cast below throws InvalidCastException.
            if (response.Output == null || response.Output.GetType() != typeof(object[]))
            {
                return response;
            }

            var o = (object[]) response.Output;
            var rr = new Record[o.Length];
            for (var i = 0; i < o.Length; i++)
                rr[i] = (Record)o[i];
            response.Output = rr;

            return response;
        }
    }
}

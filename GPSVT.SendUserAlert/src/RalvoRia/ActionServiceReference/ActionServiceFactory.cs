/*
 * Builds the action service client from a URL. GetService keeps the URL up to and including its
 * last "/", appends "rest-action.svc/perform", and wraps that address in a JSON-over-HTTP
 * performer.
 */
using System;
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
            var endPoint = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(endPoint));
        }
        private static IActionService GetServiceClient(string serviceUrl)
        {
            var binding = new BasicHttpBinding
                          {
                              MaxBufferSize = 65536,
                              MaxBufferPoolSize = 524288,
                              MaxReceivedMessageSize = 65536
                          };

            var endPoint = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            var endpointAddress = new EndpointAddress(endPoint);
            return new ActionServiceClient(binding, endpointAddress);
        }
    }
}

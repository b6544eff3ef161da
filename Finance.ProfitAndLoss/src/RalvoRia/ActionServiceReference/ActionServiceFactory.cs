/*
 * Builds the IActionService that Program uses from the service URL in its input. GetService
 * returns the JSON-over-HTTP ActionServicePerformer. GetServiceClient instead builds a SOAP client
 * over BasicHttpBinding with 64 KB message limits.
 */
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
            // Keeps the URL up to and including its last slash, so a/b/x.svc becomes
            // a/b/rest-action.svc/perform. With no slash the prefix is empty, and the Uri
            // constructor throws on the relative string.
            string restPerformUrlString = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) +
                                          "rest-action.svc/perform";
            return new ActionServicePerformer(new System.Uri(restPerformUrlString));
        }

        private static IActionService GetServiceClient(string serviceUrl)
        {
            var basicHttpBinding = new BasicHttpBinding
            {
                MaxBufferSize = 65536,
                MaxBufferPoolSize = 524288,
                MaxReceivedMessageSize = 65536
            };

            // Uses the same prefix rule but points at action.svc instead.
            string endpointUrlString = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            var endpointAddress = new EndpointAddress(endpointUrlString);
            return new ActionServiceClient(basicHttpBinding, endpointAddress);
        }
    }
}

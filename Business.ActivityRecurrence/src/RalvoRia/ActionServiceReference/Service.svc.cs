/*
 * Builds the action service proxy from a service URL. It keeps everything up to the last '/' and
 * appends the REST perform path.
 */
using RalvoRia.ActionServiceReference;

namespace RalvoRia.ActionServiceReference
{
    /// <summary>
    /// GetService always returns the REST performer.
    /// </summary>
    public static class ActionServiceFactory
    {
        public static IActionService GetService(string serviceUrl)
        {
            return GetServicePerformer(serviceUrl);
        }

        private static IActionService GetServicePerformer(string serviceUrl)
        {
            // Example: a URL ending in /app/action.svc becomes /app/rest-action.svc/perform on the
            // same host and folder.
            string restUrl = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new System.Uri(restUrl));
        }

        private static IActionService GetServiceClient(string serviceUrl)
        {
            System.ServiceModel.BasicHttpBinding binding = new System.ServiceModel.BasicHttpBinding()
            {
                MaxBufferSize = 65536,
                MaxBufferPoolSize = 524288,
                MaxReceivedMessageSize = 65536
            };

            string endpointAddress = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            System.ServiceModel.EndpointAddress address = new System.ServiceModel.EndpointAddress(endpointAddress);

            return new ActionServiceClient(binding, address);
        }
    }
}

using System;
using System.ServiceModel;

namespace Zenmero.Solutions.ActionServiceReference
{
    /// <summary>
    /// Provides a factory to get the target service.
    /// </summary>
    public static class ActionServiceFactory
    {
        /// <summary>
        /// Gets the service based on the service URL, using an <see cref="ActionServicePerformer"/> object.
        /// </summary>
        /// <param name="serviceUrl">The service URL.</param>
        public static IActionService GetService(string serviceUrl)
        {
            return GetServicePerformer(serviceUrl);
        }

        private static IActionService GetServicePerformer(string serviceUrl)
        {
            var s = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
            return new ActionServicePerformer(new Uri(s));
        }

        private static IActionService GetServiceClient(string serviceUrl)
        {
            var binding = new BasicHttpBinding
                              {
                                  MaxBufferSize = 65536,
                                  MaxBufferPoolSize = 524288,
                                  MaxReceivedMessageSize = 65536
                              };

            // Same derivation, ending in action.svc for the SOAP binding.
            var s = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
            var endPoint = new EndpointAddress(s);

            return new ActionServiceClient(binding, endPoint);
        }
    }
}

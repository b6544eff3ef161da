/*
 * Builds an IActionService from a service URL by keeping everything up to and including its last
 * '/' and appending an endpoint name. For example, "a/b/page.svc" becomes
 * "a/b/rest-action.svc/perform". If the URL has no '/', LastIndexOf returns -1, so the endpoint
 * name replaces the whole string. GetService returns the JSON performer.
 */
namespace RalvoRia.ActionServiceReference
{
	using System;
	using System.Runtime.Serialization.Json;
	using System.ServiceModel;


	public static class ActionServiceFactory
	{
		public static IActionService GetService(string serviceUrl)
		{
			return GetServicePerformer(serviceUrl);
		}

		private static IActionService GetServicePerformer(string serviceUrl)
		{
			string url = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "rest-action.svc/perform";
			return new ActionServicePerformer(new Uri(url));
		}

		private static IActionService GetServiceClient(string serviceUrl)
		{
			// This is a SOAP client over BasicHttpBinding at action.svc, with received messages
			// capped at 65536 bytes.
			BasicHttpBinding basicHttpBinding = new BasicHttpBinding
			{
				MaxBufferSize = 65536,
				MaxBufferPoolSize = 524288,
				MaxReceivedMessageSize = 65536
			};
			string url = serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "action.svc";
			EndpointAddress endpointAddress = new EndpointAddress(url);
			return new ActionServiceClient(basicHttpBinding, endpointAddress);
		}
	}
}

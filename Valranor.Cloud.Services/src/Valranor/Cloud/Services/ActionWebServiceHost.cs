/*
 * Builds web hosts whose single endpoint uses a binding and contract chosen before the host is
 * constructed. GetSecuredHost and GetApiHost store the binding and the service's first interface
 * in thread-static fields, then call the private constructor. The base constructor calls
 * ApplyConfiguration, which reads those fields back. For that reason, the fields must be set on
 * the same thread immediately before construction.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Web;

namespace Valranor.Cloud.Services
{
    public class ActionWebServiceHost : WebServiceHost
    {
        /// <summary>
        /// True only when the MaxBufferSize app setting is present and non-empty.
        /// </summary>
        public static readonly bool IsSSLBindingEnabled;

        /// <summary>
        /// Passed to WebHttpBinding as the name of a binding configuration section.
        /// </summary>
        static readonly string MaxBufferSizeAppSetting;

        /// <summary>
        /// Thread-static, so concurrent hosts built on different threads do not overwrite each
        /// other's choice between assignment and ApplyConfiguration.
        /// </summary>
        [ThreadStatic]
        private static WebHttpBinding bundingToUse;

        [ThreadStatic]
        private static Type contractToUse;

        static ActionWebServiceHost()
        {
            MaxBufferSizeAppSetting = ConfigurationManager.AppSettings.Get("MaxBufferSize");

            IsSSLBindingEnabled = !string.IsNullOrEmpty(MaxBufferSizeAppSetting);
        }

        public static WebServiceHost GetSecuredHost(Type serviceType, params Uri[] baseAddresses)
        {
            bundingToUse = GetWebHttpBinding();
            // Takes the first interface only; a service type with no interfaces throws
            // IndexOutOfRangeException here.
            contractToUse = serviceType.GetInterfaces()[0];
            return new ActionWebServiceHost(serviceType, baseAddresses);
        }

        public static WebServiceHost GetApiHost(Type serviceType, params Uri[] baseAddresses)
        {
            // Uses a transport-secured binding for HTTPS when SSL is enabled, otherwise the named
            // configuration as is.
            bundingToUse = baseAddresses[0].Scheme == Uri.UriSchemeHttps && IsSSLBindingEnabled ? GetWebHttpBinding() : new WebHttpBinding(MaxBufferSizeAppSetting);
            // Maps every content type to Raw, so request bodies reach the API operations unparsed.
            bundingToUse.ContentTypeMapper = new RawContentTypeMapper();
            contractToUse = serviceType.GetInterfaces()[0];
            return new ActionWebServiceHost(serviceType, baseAddresses);
        }

        private static WebHttpBinding GetWebHttpBinding()
        {
            // Reads the size limits from the named configuration and copies them onto a new
            // binding that uses transport security.
            var normalWebHttpBinding = new WebHttpBinding(MaxBufferSizeAppSetting);
            var bindingToReturn = new WebHttpBinding(WebHttpSecurityMode.Transport);
            bindingToReturn.MaxBufferSize = normalWebHttpBinding.MaxBufferSize;
            bindingToReturn.MaxBufferPoolSize = normalWebHttpBinding.MaxBufferPoolSize;
            bindingToReturn.MaxReceivedMessageSize = normalWebHttpBinding.MaxReceivedMessageSize;
            bindingToReturn.ReaderQuotas = normalWebHttpBinding.ReaderQuotas;
            return bindingToReturn;
        }

        private ActionWebServiceHost(Type serviceType, params Uri[] baseAddresses) : base(serviceType, baseAddresses) { }

        protected override void ApplyConfiguration()
        {
            // Replaces configuration-file endpoints with one endpoint at the base address, using
            // the values stored just before construction.
            AddServiceEndpoint(contractToUse, bundingToUse, "");
        }

        private class RawContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                return WebContentFormat.Raw;
            }
        }
    }
}

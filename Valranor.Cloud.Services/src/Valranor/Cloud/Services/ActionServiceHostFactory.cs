using Valranor.Cloud.Toolkit.Transport;
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Web;

namespace Valranor.Cloud.Services
{
    public class ActionServiceHostFactory : ServiceHostFactory
    {
        /// <summary>
        /// When overridden in a derived class, creates a <see cref="T:System.ServiceModel.ServiceHostBase" /> for a specified type of service with a specific base address.
        /// </summary>
        /// <param name="constructorString">The base script file from the .svc file.</param>
        /// <param name="baseAddresses">The <see cref="T:System.Array" /> of type <see cref="T:System.Uri" /> that contains the base addresses for the service hosted.</param>
        /// <returns>
        /// A <see cref="T:System.ServiceModel.ServiceHostBase" /> for a specified type of service with a specific base address.
        /// </returns>
        /// <exception cref="T:System.ArgumentException">
        /// The constructor string is not valid.
        /// </exception>
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            Type type = GetType(constructorString);
            return this.CreateServiceHost(type, baseAddresses);
        }

        /// <summary>
        /// When overridden in a derived class, creates a <see cref="T:System.ServiceModel.ServiceHost" /> for a specific type of service with a specific base address.
        /// </summary>
        /// <param name="serviceType">Specifies the type of service to host.</param>
        /// <param name="baseAddresses">The <see cref="T:System.Array" /> of type <see cref="T:System.Uri" /> that contains the base addresses for the service hosted.</param>
        /// <returns>
        /// A <see cref="T:System.ServiceModel.ServiceHost" /> for the type of service specified with a specific base address.
        /// </returns>
        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            // SOAP contracts get a plain ServiceHost; a configured URL replaces the base addresses
            // IIS supplied.
            if (typeof(IActionService).IsAssignableFrom(serviceType))
            {
                if (!string.IsNullOrEmpty(ActionXServiceHost.BasicHttpBindingUrl))
                {
                    baseAddresses = new[] { new Uri(ActionXServiceHost.BasicHttpBindingUrl) };
                }

                var h = new ServiceHost(serviceType, baseAddresses);
                WsdlExportBehavior correctorBehavior = new WsdlExportBehavior();

                foreach (var se in h.Description.Endpoints)
                {
                    // Each endpoint's binding namespace is set to match the service namespace, and
                    // the shared WSDL behaviour is added once per contract.
                    se.Binding.Namespace = "http://valranor.com";
                    if (!se.Contract.Behaviors.Contains(correctorBehavior))
                        se.Contract.Behaviors.Add(correctorBehavior);
                }
                return h;
            }
            WebServiceHost host;
            if (typeof(IApiService).IsAssignableFrom(serviceType))
            {
                host = ActionWebServiceHost.GetApiHost(serviceType, baseAddresses);
            }
            else if (baseAddresses[0].Scheme == Uri.UriSchemeHttps && ActionWebServiceHost.IsSSLBindingEnabled)
            {
                host = ActionWebServiceHost.GetSecuredHost(serviceType, baseAddresses);
            }
            else
            {
                host = new WebServiceHost(serviceType, baseAddresses);
            }
            // One behaviour instance is shared by every endpoint; it turns on the help page and
            // makes JSON the default response format.
            var webBehavior = new WebHttpBehavior();
            webBehavior.HelpEnabled = true;
            webBehavior.DefaultOutgoingResponseFormat = WebMessageFormat.Json;
            foreach (var se in host.Description.Endpoints)
            {
                se.Behaviors.Add(webBehavior);
            }
            return host;
        }

        private static Type GetType(string constructorString)
        {
            if (string.IsNullOrEmpty(constructorString))
            {
                throw new ArgumentException("Constructor string is null or empty.", "constructorString");
            }
            // Without an assembly-qualified name Type.GetType searches only the calling assembly
            // and mscorlib, so every loaded assembly is tried next, the first match winning.
            Type type = Type.GetType(constructorString, false);
            if (type == null)
            {
                AppDomain currentDomain = AppDomain.CurrentDomain;
                foreach (System.Reflection.Assembly assembly in currentDomain.GetAssemblies())
                {
                    type = assembly.GetType(constructorString, false);
                    if (type != null)
                    {
                        break;
                    }
                }
            }
            if (type == null)
            {
                // Thrown when no loaded assembly defines the named type.
                throw new InvalidOperationException("The service type provided could not be loaded as a service because it does not have a default (parameterless) constructor" + constructorString);
            }
            return type;
        }
    }
}

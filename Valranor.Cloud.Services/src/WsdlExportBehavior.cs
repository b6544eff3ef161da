/*
 * Rewrites the WSDL that WCF generates for a service before it is published. During endpoint
 * export it removes two element declarations (each with the schema item after it) from the
 * serialization schema, and marks the children of two array-style types nillable. It can also
 * rewrite the host in SOAP address locations according to the "Host" app setting. When exactly two
 * WSDL documents were produced, it folds one of them into the document that targets the default
 * namespace.
 */
using System;
using System.Configuration;
using System.ServiceModel.Description;
using System.Web.Services.Description;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

internal class WsdlExportBehavior : IContractBehavior, IWsdlExportExtension
{
    /// <summary>
    /// Namespace of the generated schemas searched for the "char" and "duration" declarations; it
    /// is also the namespace used to look up "guid" among the array schemas.
    /// </summary>
    private const string XmlWsdlSchemaNamespace =
        "http://schemas.microsoft.com/2003/10/Serialization/";

    /// <summary>
    /// Target namespace that marks which of the two documents survives the merge.
    /// </summary>
    private const string DefaultDocumentNamespace =
        "http://valranor.com";

    public void ExportContract(WsdlExporter exporter, WsdlContractConversionContext context)
    {
    }

    /// <summary>
    /// Only this hook does any work; the other interface methods are left empty.
    /// </summary>
    public void ExportEndpoint(WsdlExporter exporter, WsdlEndpointConversionContext context)
    {
        var schemas = exporter.GeneratedXmlSchemas.Schemas(XmlWsdlSchemaNamespace);

        var includeNodes = new[]
        {
            new XmlQualifiedName("char", XmlWsdlSchemaNamespace),
            new XmlQualifiedName("duration", XmlWsdlSchemaNamespace)
        };

        int pos = -1;
        foreach (XmlSchema xsd in schemas)
        {
            foreach (XmlQualifiedName include in includeNodes)
            {
                var obj = xsd.Elements[include];
                if (obj != null)
                {
                    // Removes the item after the element first, then the element itself, so pos
                    // still points at the element; the reverse order would skip the following item
                    // and delete the one after it.
                    if ((pos = xsd.Items.IndexOf(obj)) > -1)
                    {
                        xsd.Items.RemoveAt(pos + 1);
                        xsd.Items.RemoveAt(pos);
                    }
                }
            }
        }

        // Fix missing nillable attribute
        schemas = exporter.GeneratedXmlSchemas.Schemas("http://schemas.microsoft.com/2003/10/Serialization/Arrays");

        // Each element found here must have a complex type whose content particle is a sequence of
        // elements; any other shape makes the casts below throw.
        var includeNodes1 = new[]
        {
            new XmlQualifiedName("guid", XmlWsdlSchemaNamespace),
            new XmlQualifiedName("ArrayOfstring", "http://schemas.microsoft.com/2003/10/Serialization/Arrays")
        };

        foreach (XmlSchema xsd in schemas)
        {
            foreach (XmlQualifiedName include in includeNodes1)
            {
                var obj = xsd.Elements[include];
                if (obj != null)
                {
                    var element = (XmlSchemaElement)obj;
                    var sequence = (XmlSchemaSequence)((XmlSchemaComplexType)element.ElementSchemaType).ContentTypeParticle;
                    foreach (XmlSchemaObject o in sequence.Items)
                    {
                        var child = (XmlSchemaElement)o;
                        child.IsNillable = true;
                    }
                }
            }
        }

        // The setting has the form "match#replacement"; an empty or absent value leaves addresses
        // untouched.
        var s = ConfigurationManager.AppSettings["Host"];
        if (!string.IsNullOrEmpty(s))
        {
            var pos2 = s.IndexOf('#');
            // Example: "alpha#beta" gives checkHost "alpha" and newHost "beta". With no '#', pos2
            // is -1, so checkHost is "*" and the whole setting becomes newHost. With '#' at index
            // 0, checkHost is "*" and newHost is the text after it.
            var checkHost = pos2 > 0 ? s.Substring(0, pos2).Trim() : "*";
            var newHost = s.Substring(pos2 + 1).Trim();

            AddressRewriteHandler newPath;
            // A pattern not starting with '*' matches a host exactly. A lone "*" replaces every
            // host. A longer "*..." pattern matches by substring.
            if (checkHost.IndexOf('*') != 0)
            {
                newPath = AdjustHostDynamic;
            }
            else if (checkHost.Length == 1)
            {
                newPath = AdjustHostStatic;
            }
            else
            {
                newPath = AdjustPortStatic;
            }
            // Only SOAP address bindings with a non-empty Location are passed to the chosen
            // rewriter.
            foreach (ServiceDescriptionFormatExtension extension in context.WsdlPort.Extensions)
            {
                if (extension is SoapAddressBinding soapAddressBinding && !string.IsNullOrEmpty(soapAddressBinding.Location))
                {
                    newPath(soapAddressBinding, checkHost, newHost);
                }
            }
        }

        if (exporter.GeneratedWsdlDocuments.Count == 2)
        {
            MergeWsdlDocuments(exporter.GeneratedWsdlDocuments);
        }
    }

    /// <summary>
    /// Replaces the host in every address. The scheme prefix and everything from the first '/' or
    /// ':' after the host (port and path) are kept.
    /// </summary>
    private static void AdjustHostStatic(SoapAddressBinding address, string checkHost, string newHost)
    {
        GetHostPosition(address.Location, out var hostStart, out var urlPos);
        address.Location = $"{address.Location.Substring(0, hostStart)}{newHost}{address.Location.Substring(urlPos)}";
    }

    /// <summary>
    /// Rewrites only when the address's host equals checkHost, ignoring case.
    /// </summary>
    private static void AdjustHostDynamic(SoapAddressBinding address, string checkHost, string newHost)
    {
        var host = GetHostPosition(address.Location, out var hostStart, out var urlPos);
        if (host.Equals(checkHost, StringComparison.OrdinalIgnoreCase))
        {
            address.Location = $"{address.Location.Substring(0, hostStart)}{newHost}{address.Location.Substring(urlPos)}";
        }
    }

    /// <summary>
    /// Strips the leading '*' and rewrites when the rest occurs anywhere in the host. Example:
    /// "*.internal" rewrites any host containing ".internal".
    /// </summary>
    private static void AdjustPortStatic(SoapAddressBinding address, string checkHost, string newHost)
    {
        var location = GetHostPosition(address.Location, out var hostStart, out var urlPos);
        if (location.IndexOf(checkHost.Substring(1), StringComparison.OrdinalIgnoreCase) > -1)
        {
            address.Location = $"{address.Location.Substring(0, hostStart)}{newHost}{address.Location.Substring(urlPos)}";
        }
    }

    /// <summary>
    /// Example: if "://" starts at index 4, hostPos is 7. urlPos is the first '/' or ':' at or
    /// after index 7, and the host is the text between them.
    /// </summary>
    private static string GetHostPosition(string url, out int hostPos, out int urlPos)
    {
        hostPos = url.IndexOf("://", StringComparison.Ordinal) + 3;
        var start = url;
        urlPos = start.IndexOfAny(new[] { '/', ':' }, hostPos);
        return url.Substring(hostPos, urlPos - hostPos);
    }

    private static void MergeWsdlDocuments(ServiceDescriptionCollection documents)
    {
        System.Web.Services.Description.ServiceDescription serviceDescription;
        System.Web.Services.Description.ServiceDescription tnsServiceDescription;
        string fullTns1 = DefaultDocumentNamespace;
        var c = StringComparison.Ordinal;

        // The documents must pair up as one targeting the default namespace and one matching the
        // Module value, in either order; otherwise nothing is merged.
        if (fullTns1.Equals(documents[0].TargetNamespace, c) && Module.az<string>(257456649u).Equals(documents[1].TargetNamespace, c))
        {
            serviceDescription = documents[0];
            tnsServiceDescription = documents[1];
        }
        else if (fullTns1.Equals(documents[1].TargetNamespace, c) && Module.bc<string>(3693901415u).Equals(documents[0].TargetNamespace, c))
        {
            serviceDescription = documents[1];
            tnsServiceDescription = documents[0];
        }
        else
        {
            return;
        }

        // The kept document takes over the other document's identity: its name, target namespace
        // and service names are replaced.
        serviceDescription.Name = Module.az<string>(1895555482u);
        serviceDescription.TargetNamespace = Module.az<string>(257456649u);

        foreach (Service service in serviceDescription.Services)
        {
            service.Name = Module.az<string>(1895555482u);
            foreach (Port port in service.Ports)
            {
                // Keeps each port's binding name but moves it into the namespace supplied by
                // Module.ba.
                port.Binding = new XmlQualifiedName(port.Binding.Name, Module.ba<string>(2528728313u));
            }
        }

        // Imports are dropped because the imported document's types, messages and port types are
        // copied in directly below.
        serviceDescription.Imports.Clear();

        foreach (XmlSchema schema in tnsServiceDescription.Types.Schemas)
        {
            serviceDescription.Types.Schemas.Add(FixSchemaImports(schema, c));
        }

        foreach (Message message in tnsServiceDescription.Messages)
        {
            serviceDescription.Messages.Add(message);
        }

        foreach (PortType portType in tnsServiceDescription.PortTypes)
        {
            serviceDescription.PortTypes.Add(portType);
        }

        // The declared prefixes are snapshotted and then rebuilt without the default namespace and
        // the c2 namespace, since the merged document no longer uses them.
        var namespaces = serviceDescription.Namespaces.ToArray();

        var namespaex = new XmlSerializerNamespaces();
        var c2 = Module.bb<string>(3557513844u);

        foreach (XmlQualifiedName se in namespaces)
        {
            if (!(fullTns1.Equals(se.Namespace, c) || c2.Equals(se.Namespace, c)))
            {
                namespaex.Add(se.Name, se.Namespace);
            }
        }
        serviceDescription.Namespaces = namespaex;
    }

    /// <summary>
    /// Removes the first schema import whose namespace matches the Module value and returns the
    /// same schema instance.
    /// </summary>
    private static XmlSchema FixSchemaImports(XmlSchema schema, StringComparison compare)
    {
        var wsdlImportNs = Module.bd<string>(3124123581u);

        XmlSchemaImport import = null;
        foreach (XmlSchemaImport imp in schema.Includes)
        {
            if (wsdlImportNs.Equals(imp.Namespace, compare))
            {
                import = imp;
                // The removal happens after the loop because changing Includes while enumerating
                // it would throw.
                break;
            }
        }

        if (import != null)
        {
            schema.Includes.Remove(import);
        }

        return schema;
    }

    /// <summary>
    /// The contract-behavior hooks are deliberately empty; attaching the behavior only serves to
    /// get the export callbacks.
    /// </summary>
    public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint,
        System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint,
        System.ServiceModel.Dispatcher.ClientRuntime clientRuntime)
    {
    }

    public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint,
        System.ServiceModel.Dispatcher.DispatchRuntime dispatchRuntime)
    {
    }

    public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
    {
    }

    /// <summary>
    /// One shared signature lets ExportEndpoint choose a rewriter once and apply it to every SOAP
    /// address; checkHost is ignored by the static host rewrite.
    /// </summary>
    private delegate void AddressRewriteHandler(SoapAddressBinding address, string checkHost, string newHost);
}

using System.Configuration;

namespace Valranor.Cloud.Services
{
    /// <summary>
    /// Where the SOAP service listens when the BasicHttpBindingUrl setting names an address; when it
    /// does not, the base addresses the host was given are kept.
    /// </summary>
    public static class ActionXServiceHost
    {
        public static readonly string BasicHttpBindingUrl = ConfigurationManager.AppSettings["BasicHttpBindingUrl"];
    }
}

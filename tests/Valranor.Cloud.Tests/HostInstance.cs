using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Valranor.Cloud.AppBase;

namespace Valranor.Cloud.Tests
{
    /// <summary>
    /// One instance started in its own domain the way the host starts one: a module from a folder,
    /// with that folder's configuration, on a free 127.0.0.1 port.
    /// </summary>
    public abstract class HostInstance : IDisposable
    {
        public static readonly string RunDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../run/"));
        public static readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(30) };

        public readonly AppInstance Instance;
        public readonly string Url;

        protected HostInstance(string appType, string folder, string configFile, string moduleType)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            var setup = new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = configFile, PrivateBinPath = "bin" };
            AppDomain domain;
            // Mono's first look-up of the default domain is not thread-safe, and fixtures start in parallel.
            lock (Client)
                domain = AppDomain.CreateDomain(moduleType, null, setup);
            Instance = (AppInstance)domain.CreateInstanceAndUnwrap(typeof(AppInstance).Assembly.FullName, typeof(AppInstance).FullName);
            Instance.Initialize(appType, moduleType);
            Instance.Start(Url, new NameValueCollection { { ".txt", "text/plain" }, { ".xml", "text/xml" } });
        }

        public HttpResponseMessage Get(string path, string cookie = null)
        {
            var message = new HttpRequestMessage(HttpMethod.Get, Url + path);
            if (cookie != null)
                message.Headers.Add("Cookie", cookie);
            return Client.SendAsync(message).Result;
        }

        public virtual void Dispose() => Instance.Stop();
    }
}

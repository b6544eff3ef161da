using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Valranor.Cloud.AppBase;
using Xunit;
using AppContext = Valranor.Cloud.AppBase.AppContext;

namespace Valranor.Cloud.Tests
{
    public class EchoModule : IAppRouteModule
    {
        public bool RouteRequest(AppContext context)
        {
            if (context.Request.Url.AbsolutePath == "/echo")
                context.RewritePath("/Echo.ashx" + context.Request.Url.Query);
            return true;
        }
    }

    public class EchoHandler : IHttpHandler
    {
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext unused)
        {
            var request = AppContext.Current.Request;
            AppContext.Current.Cache.Insert("seen", request.RawUrl);
            var files = Enumerable.Range(0, request.Files.Count)
                .Select(i => request.Files.AllKeys[i] + ":" + request.Files[i].FileName + ":" + new StreamReader(request.Files[i].InputStream).ReadToEnd());
            AppContext.Current.Response.Write("q={0};form={1};files={2};cookie={3};setting={4}",
                request.QueryString["q"], request.Form["a"] + "," + request.Form["b"], string.Join("|", files),
                request.Cookies.Count + ":" + request.Cookies["two"]?.Value, ConfigurationManager.AppSettings["echo"]);
        }
    }

    public class FailHandler : IHttpHandler
    {
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext unused) => throw new InvalidOperationException();
    }

    /// <summary>
    /// A routed instance of the test assembly's own module, whose handlers echo what the host parsed.
    /// </summary>
    public sealed class EchoInstance : HostInstance
    {
        public EchoInstance() : base("NET", AppDomain.CurrentDomain.BaseDirectory, WriteConfig(), typeof(EchoModule).FullName + ", Valranor.Cloud.Tests")
        {
        }

        private static string WriteConfig()
        {
            var configFile = Path.GetTempFileName();
            File.WriteAllText(configFile, "<configuration><configSections><section name=\"appHandlers\" type=\"System.Configuration.IgnoreSection\"/></configSections>"
                + "<appHandlers><appHandler path=\"Echo.ashx\" type=\"Valranor.Cloud.Tests.EchoHandler, Valranor.Cloud.Tests\"/>"
                + "<appHandler path=\"Fail.ashx\" type=\"Valranor.Cloud.Tests.FailHandler, Valranor.Cloud.Tests\"/></appHandlers>"
                + "<appSettings><add key=\"echo\" value=\"configured\"/></appSettings></configuration>");
            return configFile;
        }
    }

    public class HostTests : IClassFixture<EchoInstance>
    {
        private readonly HostInstance host;
        private static readonly HttpClient Client = HostInstance.Client;

        public HostTests(EchoInstance host) => this.host = host;

        private string Send(HttpRequestMessage message, out HttpStatusCode status)
        {
            var response = Client.SendAsync(message).Result;
            status = response.StatusCode;
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void ParsesQueryFormFilesAndCookies()
        {
            var message = new HttpRequestMessage(HttpMethod.Post, host.Url + "echo?q=x%20y");
            message.Headers.Add("Cookie", "one=1; two=2");
            message.Content = new StringContent("a=1%262&b", Encoding.UTF8, "application/x-www-form-urlencoded");
            Assert.Equal("q=x y;form=1&2,;files=;cookie=2:2;setting=configured", Send(message, out _));

            var body = "--XyZ\r\nContent-Disposition: form-data; name=\"a\"\r\n\r\nfirst\r\n"
                + "--XyZ\r\nContent-Disposition: form-data; name=\"b\"\r\n\r\ntwo\r\nlines\r\n"
                + "--XyZ\r\nContent-Disposition: form-data; name=\"upload\"; filename=\"n.txt\"\r\nContent-Type: text/plain\r\n\r\nline 1\r\nline 2\r\n"
                + "--XyZ--\r\n";
            message = new HttpRequestMessage(HttpMethod.Post, host.Url + "Echo.ashx");
            message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            message.Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=XyZ");
            Assert.Equal("q=;form=first,two\r\nlines;files=upload:n.txt:line 1\r\nline 2;cookie=0:;setting=configured", Send(message, out _));
        }

        [Fact]
        public void AnswersEveryRequest()
        {
            Send(new HttpRequestMessage(HttpMethod.Get, host.Url + "Missing.ashx"), out var status);
            Assert.Equal(HttpStatusCode.NotFound, status);
            Send(new HttpRequestMessage(HttpMethod.Get, host.Url + "Fail.ashx"), out status);
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Send(new HttpRequestMessage(HttpMethod.Get, host.Url + "missing.txt"), out status);
            Assert.Equal(HttpStatusCode.NotFound, status);
            File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + "static.txt", "plain");
            var response = Client.GetAsync(host.Url + "static.txt").Result;
            Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("plain", response.Content.ReadAsStringAsync().Result);
        }
    }
}
